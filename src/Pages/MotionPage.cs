/*
 * Diagnostic routines that drive a loaded body through poses and clips, photograph it into
 * temporary folders, and log measurements. Each routine first needs LoadBodyAsync to succeed and
 * looks up clips through M, returning the body to "pose_stand" between steps. Shots go through
 * EarsShots and PoseShots, which orbit the camera, wait and copy the visual proof image. The
 * routines also share state: _orbitWhole is set before shooting, and PoseShotsAsync replaces
 * entries in _motions, _importedAni and _retargeted. Environment variables choose sources,
 * angles, camera distance and whether joint positions are logged.
 */
using System.Globalization;
using NorroRia.Motion;
using NorroRia.Rbfx;
using RbfxMauiHost.Native;

namespace NorroRia.Pages;

public partial class MotionPage : RbfxHostPage
{
    // 耳うごきと口うごきの見てみ場。
    // 直立と、身のこなしのクリップの途中 4 コマを左右から写す
    private async Task EarsMotionCheckAsync()
    {
        Log("[EarsCheck] ===== 開始 =====");
        if (!await LoadBodyAsync()) { Log("[EarsCheck] 人体を読めず"); return; }
        var dir = Path.Combine(Path.GetTempPath(), "evsalia_motion_ears");
        // The folder is emptied on every run, so only this run's images remain.
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        Directory.CreateDirectory(dir);
        // The shots' count only advances on a successful copy, so file prefixes stay contiguous
        // even when a capture fails.
        var shots = new EarsShots { Page = this, Dir = dir };
        async Task Shot(string label, float azimuth) => await shots.ShootAsync(label, azimuth);
        var stand = M("pose_stand");
        // Returns without logging when "pose_stand" is missing, unlike the other missing-clip
        // cases.
        if (stand is null) return;
        _orbitWhole = false;
        await PlayMotionAsync(stand, 0f); await Wait(0.5);
        // 基準になる直立
        await Shot("直立", 60f); await Shot("直立", -60f);
        // 身のこなしのクリップを 1/5 ずつ進めて写す。clip_wave には表情（口開け・笑み）を重ねる
        foreach (var (name, expr) in new[] { ("test_twist", false), ("clip_bob", false), ("clip_wave", true) })
        {
            var clip = M(name);
            if (clip is null) { Log($"[EarsCheck] {name} が無い"); continue; }
            await WarmUpAsync(clip);
            await PlayMotionAsync(clip);
            if (expr)
            {
                FaceMorphWeights.Set(_scene.BodyModel, _scene.MorphNames, "mouthOpen", 1f);
                FaceMorphWeights.Set(_scene.BodyModel, _scene.MorphNames, "smile", 0.5f);
            }
            // Each of the four waits is a fifth of the clip, so the steps aim at 1/5, 2/5, 3/5 and
            // 4/5 of its length. Odd k shoots from 60° and even k from -60°, so the views
            // alternate sides.
            for (var k = 1; k <= 4; k++)
            {
                await Wait(clip.LengthSeconds / 5f);
                await Shot($"{name}{(expr ? "_表情" : "")}_{k}", k % 2 == 1 ? 60f : -60f);
            }
            // The morphs are cleared after every clip, including clips that never set them, so no
            // expression carries into the next one.
            FaceMorphWeights.Set(_scene.BodyModel, _scene.MorphNames, "mouthOpen", 0f);
            FaceMorphWeights.Set(_scene.BodyModel, _scene.MorphNames, "smile", 0f);
            await PlayMotionAsync(stand, 0f); await Wait(0.4);
        }
        Log($"[EarsCheck] {shots.Count} 枚を {dir} に保存");
        Log("[EarsCheck] ===== 終了 =====");
    }

    // ポーズを何方向かから撮って一時フォルダに保存する。
    // 同梱のクリップ（EVSALIA_POSE_NAMES）か、EVSALIA_POSE_DIR の .ani（横に .motion.json が要る）を使う
    private async Task PoseShotsAsync()
    {
        Log("[PoseShots] ===== 開始 =====");
        var src = Environment.GetEnvironmentVariable("EVSALIA_POSE_DIR");
        var bundled = (Environment.GetEnvironmentVariable("EVSALIA_POSE_NAMES") ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries);
        // The source folder is only required when no bundled names are given. If any bundled name
        // is set, EVSALIA_POSE_DIR is ignored entirely.
        if (bundled.Length == 0)
            if (string.IsNullOrEmpty(src) || !Directory.Exists(src)) { Log($"[PoseShots] EVSALIA_POSE_DIR が無い（{src}）"); return; }
        if (!await LoadBodyAsync()) { Log("[PoseShots] 人体を読めず"); return; }
        var dir = Path.Combine(Path.GetTempPath(), "evsalia_pose_shots");
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        Directory.CreateDirectory(dir);
        var stand = M("pose_stand");
        if (stand is null) { Log("[PoseShots] pose_stand が無い"); return; }
        _orbitWhole = true;
        // Only the exact value "1" turns on close-up framing; without it, Shot takes only the
        // wide shot.
        var close = Environment.GetEnvironmentVariable("EVSALIA_POSE_CLOSE") == "1";
        // 寄りの半径（EVSALIA_POSE_CLOSE_M）。既定は 1.3
        var closeMeters = float.TryParse(Environment.GetEnvironmentVariable("EVSALIA_POSE_CLOSE_M"),
            NumberStyles.Float, CultureInfo.InvariantCulture, out var cm) ? cm : 1.3f;
        // 寄りの高さ（EVSALIA_POSE_CLOSE_AT=whole で 0.85 m。既定は指定なし）
        float? closeHeight = Environment.GetEnvironmentVariable("EVSALIA_POSE_CLOSE_AT") == "whole" ? 0.85f : null;
        var azEnv = Environment.GetEnvironmentVariable("EVSALIA_POSE_AZ");
        var azimuths = (string.IsNullOrEmpty(azEnv) ? new[] { 0f, 90f, -90f }
            : azEnv.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(v => float.Parse(v, CultureInfo.InvariantCulture))).ToArray();
        await PlayMotionAsync(stand, 0f); await Wait(0.5);
        var shots = new PoseShots { Page = this, Dir = dir, Close = close, CloseMeters = closeMeters, CloseHeight = closeHeight };
        async Task Shot(string name, float az)
        {
            // Every character that is not a letter or digit becomes '_', so a name like "a b.c" is
            // saved as "a_b_c".
            var nm = string.Concat(name.Select(c => char.IsLetterOrDigit(c) ? c : '_'));
            // A failed snap ends only that shot, so the remaining angles and poses still run.
            await shots.ShootPoseAsync(nm, az);
        }
        // The reference pose is shot from 0° only, whatever azimuths are configured.
        await Shot("pose_stand", 0f);
        foreach (var bm in bundled)
        {
            var info = M(bm);
            if (info is null) { Log($"[PoseShots] 同梱に {bm} が無い"); continue; }
            await PlayMotionAsync(info, 0f); await Wait(0.6);
            LogArmJoints(info.Name);
            foreach (var az in azimuths) await Shot(info.Name, az);
            Log($"[PoseShots] {info.Name}（同梱）を撮った");
        }
        var aniFiles = Array.Empty<string>();
        if (bundled.Length == 0)
        {
            // Subfolders are searched as well. The src! is justified because this branch only runs
            // when the earlier check confirmed the folder exists.
            try { aniFiles = Directory.GetFiles(src!, "*.ani", SearchOption.AllDirectories); }
            catch (Exception ex)
            {
                Log($"[PoseShots] {src} を読めない（{ex.GetType().Name}）。アプリの入れ物の中へ写して渡す");
                return;
            }
        }
        // Ordinal sorting keeps the shot order the same across runs and machines.
        foreach (var aniFile in aniFiles.OrderBy(p => p, StringComparer.Ordinal))
        {
            // ChangeExtension with null strips ".ani", so "walk.ani" pairs with
            // "walk.motion.json".
            var aniFile2 = Path.ChangeExtension(aniFile, null) + ".motion.json";
            if (!File.Exists(aniFile2)) { Log($"[PoseShots] {aniFile2} が無い"); continue; }
            var info = MotionLibrary.Parse(File.ReadAllText(aniFile2));
            // The clip is registered under its parsed name, and any _retargeted entry for that
            // name is dropped. Any earlier _motions entry with the same name is replaced, and the
            // new one goes at the end of the list.
            _importedAni[info.Name] = aniFile;
            _retargeted.Remove(info.Name);
            _motions = _motions.Where(m => m.Name != info.Name).Append(info).ToList();
            await PlayMotionAsync(info, 0f); await Wait(0.6);
            LogArmJoints(info.Name);
            foreach (var az in azimuths) await Shot(info.Name, az);
            Log($"[PoseShots] {info.Name}（{aniFile}）を撮った");
        }
        await PlayMotionAsync(stand, 0f);
        // The count is every file in the folder, including the "pose_stand" shot.
        Log($"[PoseShots] {Directory.GetFiles(dir).Length} 枚を {dir} に保存");
        Log("[PoseShots] ===== 終了 =====");
    }

    private void LogArmJoints(string label)
    {
        // Does nothing unless EVSALIA_POSE_JOINTS is exactly "1".
        if (Environment.GetEnvironmentVariable("EVSALIA_POSE_JOINTS") != "1") return;
        var parts = new List<string>();
        foreach (var side in new[] { "L", "R" })
            foreach (var part in new[] { "Upper_arm", "Lower_arm", "Lower_arm_twist", "Lower_arm_twist2",
                "Thumb_bone1", "Thumb_bone2", "Thumb_bone3",
                "Index_bone1", "Index_bone2", "Index_bone3", "Index_bone4",
                "Middle_bone1", "Middle_bone2", "Middle_bone3", "Middle_bone4",
                "Ring_bone1", "Ring_bone2", "Ring_bone3", "Ring_bone4",
                "Little_bone1", "Little_bone2", "Little_bone3", "Little_bone4" })
            {
                var name = part + "_" + side;
                // Bones that are absent from BoneNodes, or whose NodeGetWorldPosition call returns
                // non-zero, are skipped silently.
                if (_scene.BoneNodes.TryGetValue(name, out var h) && RbfxBridge.NodeGetWorldPosition(h, out var p) == 0)
                    parts.Add(FormattableString.Invariant($"\"{name}\":[{p.X:F3},{p.Y:F3},{p.Z:F3}]"));
            }
        // The doubled braces print literal braces, giving a JSON-like object such as
        // {"Upper_arm_L":[0.120,1.400,0.010],...} with invariant three-decimal numbers.
        Log($"[PoseJoints] {label} {{{string.Join(",", parts)}}}");
    }

    // 取り込みの確認：見本の歩きを人体に取り込み、腕の振りと腰の動きを測る
    private async Task ImportCheckAsync()
    {
        Log("[MotionCheck] ===== 取り込みの確認 開始 =====");
        // 自作の ani（EVSALIA_IMPORT_CLIP に取り込む .ani のフルパス）
        var importClip = Environment.GetEnvironmentVariable("EVSALIA_IMPORT_CLIP");
        // A custom clip path takes over the whole check, skipping the sample import and the
        // walk-and-wave check.
        if (!string.IsNullOrEmpty(importClip)) { await ImportClipCheckAsync(importClip); return; }

        // 取り込み元は EVSALIA_IMPORT_SOURCE で切り替え（既定はカチュー、"mutant" で酷箱）
        var human = Environment.GetEnvironmentVariable("EVSALIA_IMPORT_SOURCE") != "mutant";
        var name = human ? "clip_walk_human" : "clip_walk_mutant";
        var ok = human
            ? await ImportSampleAsync("Models/Kachujin", "Kachujin_Walk", "", HumanSourceModel, name, false)
            : await ImportSampleAsync("Models/Mutant", "Mutant_Walk", "Mutant:", SampleSourceModel, name, false);
        if (!ok) { Log("[MotionCheck] 取り込めなかった"); return; }
        if (!await LoadBodyAsync()) return;
        AttachWig();

        var watch = new[] { "Root", "Head", "Wig", "Lower_arm_L", "Lower_arm_R", "Upper_arm_L", "Upper_arm_R",
                            "Index_bone1_L", "Index_bone1_R", "Foot1_L", "Foot1_R" };

        var stand = M("pose_stand");
        if (stand is not null)
        {
            await PlayMotionAsync(stand, 0f); await Wait(0.5);
            var walk = M(name);
            if (walk is not null)
            {
                // Root motion is checked before warm-up and tracing, so the trace only records the
                // normal playback.
                await CheckRootMotionAsync(walk, stand, watch);
                await WarmUpAsync(walk);
                StartTrace(watch);
                await PlayMotionAsync(walk, 0f);
                // The extra 0.3 s lets the trace run past the clip's end, so the last frames are
                // recorded.
                await Wait(walk.LengthSeconds + 0.3);
                var trace = StopTrace();

                // 腕が体の前後に振れているか
                foreach (var lower in new[] { "Lower_arm_L", "Lower_arm_R" })
                {
                    // Subtracting the Root Z on each frame removes forward travel, leaving only
                    // the arm's swing relative to the hips.
                    var rel = trace.Where(x => x.P.ContainsKey(lower)).Select(x => x.P[lower].Z - x.P["Root"].Z).ToList();
                    Log($"[MotionCheck] 取り込んだ歩き {lower}: 腰から見た前後の振り幅 {rel.Max() - rel.Min():F1}cm");
                }
                var np = trace.Select(x => x.P["Root"].Y).ToList();
                var lat = trace.Select(x => x.P["Root"].X).ToList();
                var fwd = trace.Select(x => x.P["Root"].Z).ToList();
                // Forward travel is printed as max minus min, so it is always zero or positive.
                Log($"[MotionCheck] 取り込んだ歩き 腰: 上下の振れ {np.Max() - np.Min():F1}cm 左右の振れ {lat.Max() - lat.Min():F1}cm 前進 {fwd.Max() - fwd.Min():F1}cm");
                await PlayMotionAsync(stand, 0.4f);
            }
        }

        // Runs even when "pose_stand" or the imported walk could not be found.
        await CheckWalkAndWaveAsync();
        Log("[MotionCheck] ===== 取り込みの確認 終了 =====");
        SetStatus("取り込みの確認が終わった。", true);
    }
}
