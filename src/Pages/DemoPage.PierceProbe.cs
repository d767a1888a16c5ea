/*
 * Runs a piercing diagnostic: it opens a scene, pauses playback, records the poses and hands them
 * to PierceCheck on a background task together with the baked skirt or dress. Results go to the
 * log and, when EVSALIA_PIERCE_OUT is set, to a summary file. Each baked garment then gets its
 * own report, and a bake check runs unless it is switched off. Unless shots are disabled, it moves
 * the clock to the worst moment of each kind and to any listed times, and saves close-ups from
 * three directions plus a scene-camera frame. Exceptions are logged, and the closing log line is
 * always written.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using NorroRia.Bake;
using NorroRia.Pattern;
using NorroRia.Rbfx;
using Microsoft.Maui.Controls;
using RbfxMauiHost.Native;
using Pose = NorroRia.Motion.SceneCamera.Pose;

namespace NorroRia.Pages;

public partial class DemoPage
{
    /// <summary>
    /// 貫通の確認。場面を開き、焼いたスカート・ワンピースについて姿勢を辿って貫通を数え、報告へ書く。
    /// <c>EVSALIA_PIERCE_OUT</c> があれば要約をそのファイルへ書き、<c>EVSALIA_PIERCE_SHOTS=0</c> でなければ
    /// 最も深い・最も多い時刻（と <c>EVSALIA_PIERCE_TIMES</c> の時刻）の画を撮る。
    /// </summary>
    private async Task RunPierceProbeAsync()
    {
        // Invariant culture keeps '.' as the decimal mark in log lines and shot names, and makes
        // EVSALIA_PIERCE_TIMES parse the same in every locale.
        var inv = CultureInfo.InvariantCulture;
        Log("[Pierce] ===== 貫通の確認 開始 =====");
        try
        {
            var sw = Stopwatch.StartNew();
            if (!await OpenSceneAsync()) { Log($"[Pierce] NG 場面を開けなかった：{StatusLabel.Text}"); return; }
            Log(string.Create(inv, $"[Pierce] 開いた {sw.Elapsed.TotalSeconds:0.0} 秒・体型 {_scene.Pattern?.BodyId}・衣服 {string.Join("+", _garments)}・{ModeLabel}"));
            var skin = _scene.BodySkin;
            if (skin is null || _player is null) { Log("[Pierce] NG 体のスキニングか場面が無い"); return; }

            // 再生を止めて落ち着かせてから取りにかかる
            _running = false; await Task.Delay(300);
            // Takes the first bake key that is "skirt" or a dress; if several match, key order
            // decides, and only that garment feeds PierceCheck.Run.
            var skirtId = _lastBakes is null ? null : _lastBakes.Keys.FirstOrDefault(id => id == "skirt" || GarmentKinds.IsDress(id));
            if (_lastBakes is null || skirtId is null) { Log("[Pierce] 焼いたスカート・ワンピースが無い（軽いの場面か、スカートを着ていない）"); return; }
            var poses = RecordPoses(PoseLeadInFrames);
            // Resets the animator to the player's pose at time 0 and pushes it to the body at
            // once, so the check starts from a known pose.
            _animator.Apply(_player.Evaluate(0, 0, null, 0, 1, 0));
            _scene.ApplyBodyPoseNow();
            var bake = _lastBakes[skirtId];
            var hidden = _lastHiddenBody;
            var t0 = Stopwatch.StartNew();
            // The sampling step defaults to 2 when the variable is unset or not an integer; any
            // parsed value, including 0 or a negative number, is passed on unchanged.
            int every = int.TryParse(Environment.GetEnvironmentVariable("EVSALIA_PIERCE_EVERY"), out var e) ? e : 2;
            var res = await Task.Run(() => PierceCheck.Run(poses, skin, skirtId, bake, hidden, every));
            foreach (var line in res.Lines) Log($"[Pierce] {line}");
            // The hidden-skin count is the number of true entries in the mask, or 0 when there is
            // no mask.
            Log(string.Create(inv, $"[Pierce] 数えた {t0.Elapsed.TotalSeconds:0.0} 秒、隠した肌 {(hidden is null ? 0 : hidden.Count(h => h))} 枚"));
            var outPath = Environment.GetEnvironmentVariable("EVSALIA_PIERCE_OUT");
            if (!string.IsNullOrEmpty(outPath)) File.WriteAllText(outPath, res.Summary);

            // 焼いた衣服ごとの報告
            foreach (var (gid, b) in _lastBakes) Log($"[Pierce] {await Task.Run(() => PierceCheck.RunV2(b, $"花{gid}"))}");

            // The bake check runs unless the variable is exactly "0", so an unset variable leaves
            // it on.
            if (Environment.GetEnvironmentVariable("EVSALIA_PIERCE_BAKECHECK") != "0") {
                var bl = BakeLayers(_garments, _lastBakes);
                var chk = await Task.Run(() => BakeCheck.Measure(skin, poses, bl, every, null, hidden));
                // Describe joins its parts with a full-width slash; each part gets its own log
                // line.
                foreach (var part in BakeCheck.Describe(chk, poses.LeadIn, poses.Dt).Split('／')) Log($"[Pierce] 前からの検査 {part}");
            }

            // Returning here still runs the finally block and its closing log line.
            if (Environment.GetEnvironmentVariable("EVSALIA_PIERCE_SHOTS") == "0") return;   // 画は要らない
            var dir = FreshShotDirectory("evsalia_pierce_" + (Environment.GetEnvironmentVariable("EVSALIA_SCENE") ?? DefaultSceneId));
            // 撮るもの：種類ごとの最も深い時刻と最も多い時刻
            var shots = new List<(string tag, double t, Vector3? m, string? focus)>();
            foreach (var kv in res.WorstByKind) {
                // The fourth element f is the frame of the deepest piercing and the sixth element
                // m is its point; f < 0 means that kind has no such frame.
                var (_, _, _, f, _, m) = kv.Value;
                if (f < 0) continue;
                // Converts the frame to clip seconds by subtracting the lead-in. With LeadIn 30
                // and Dt 0.05, frame 90 gives 3.00 s.
                double t = (f - poses.LeadIn) * poses.Dt;
                shots.Add((string.Create(inv, $"{kv.Key}_最深_{t:00.00}"), t, m, null));
                // Item1 is the frame with the most piercings; it is shot only when it differs from
                // the deepest frame. It has no point, so it focuses on hand or shin bones instead.
                if (kv.Value.Item1 >= 0 && kv.Value.Item1 != f) {
                    double tMost = (kv.Value.Item1 - poses.LeadIn) * poses.Dt;
                    shots.Add((string.Create(inv, $"{kv.Key}_最多_{tMost:00.00}"), tMost, null, kv.Key == "手が内へ" ? "Middle_bone1" : "Shin"));
                }
            }
            var times = Environment.GetEnvironmentVariable("EVSALIA_PIERCE_TIMES");
            if (!string.IsNullOrEmpty(times))
                foreach (var ts in times.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
                    if (double.TryParse(ts, NumberStyles.Float, inv, out var tv)) { shots.Add((string.Create(inv, $"指定_手_{tv:00.00}"), tv, null, "Middle_bone1")); shots.Add((string.Create(inv, $"指定_膝_{tv:00.00}"), tv, null, "Shin")); }
            // Only an upper bound is applied: times past the clip length are skipped.
            foreach (var (tag, t, m, focus) in shots.Where(s => s.t <= _player.LengthSeconds))
            {
                // Stops playback, sets the clock to t and detaches the camera from the scene; the
                // 250 ms wait gives the scene time to show that moment.
                _running = false; _clock = t;
                _cameraFollowsScene = false; _uiView = null;
                await Task.Delay(250);
                // If the shifted anchors are missing, the current anchors are used; cam stays null
                // when neither is available.
                var anch = Shifted(_player.ActorId, _camAnchors, t) ?? AnchorsNow;
                var cam = anch is null ? null : (NorroRia.Motion.SceneCamera.Pose?)_player.CameraAt(t, anch, _views, FrameAspect, CurrentBackdrop());
                // 寄って撮る位置と名前
                var shotSpots = new List<(string label, Vector3 p)>();
                // A recorded point in app centimetres is converted to world metres and gets an
                // empty label.
                if (m is { } mw && AppCmToWorldM(mw) is { } mm) shotSpots.Add(("", mm));
                if (focus is not null)
                    foreach (var side in new[] { "_L", "_R" }) {
                        var bone = focus + side;
                        // A bone is added only when it exists and the native call returns 0.
                        if (_scene.BoneNodes.TryGetValue(bone, out ulong bn)
                            && RbfxBridge.NodeGetWorldPosition(bn, out var rp) == 0)
                            shotSpots.Add((side == "_L" ? "_右" : "_左", new Vector3(rp.X, rp.Y, rp.Z) / Cm));
                    }
                foreach (var (bl, bz) in shotSpots) {
                    // The camera's viewing axis is used when a camera pose exists; otherwise a
                    // fixed fallback direction applies. side is that axis turned a quarter turn
                    // about Y in the horizontal plane.
                    var dir3 = cam is { } cc ? Vector3.Normalize(cc.Position - cc.Look) : new Vector3(0, ArScaleMin, 1);
                    var side = Vector3.Normalize(new Vector3(dir3.Z, 0, -dir3.X));
                    var views = new (string v, Vector3 d)[]
                    {
                        ("寄る",   dir3),
                        ("横から", Vector3.Normalize(side + new Vector3(0, 0.15f, 0))),
                        ("逆の横から", Vector3.Normalize(-side + new Vector3(0, 0.15f, 0))),
                    };
                    foreach (var (vn, vd) in views) {
                        // Places the camera 0.55 units out from the spot along the view direction,
                        // looking at the spot.
                        ApplyPose(new NorroRia.Motion.SceneCamera.Pose(bz + vd * 0.55f, bz), 0, 0);
                        await Task.Delay(512);
                        SaveShot(dir, $"{tag}{bl}_{vn}");
                    }
                }


                // A scene-camera frame is saved only when a camera pose was found for t.
                if (cam is { } cp) {
                    ApplyPose(cp, 0, 0);
                    await Task.Delay(512);
                    SaveShot(dir, $"{tag}_場面のカメラ");
                }
            }
            MakeShotsReadable();
            Log($"[Pierce] 画：{dir}");
        }
        catch (Exception ex) { Log($"[Pierce] 例外 {ex}"); }
        finally { Log("[Pierce] ===== 貫通の確認 終了 ====="); }
    }
}
