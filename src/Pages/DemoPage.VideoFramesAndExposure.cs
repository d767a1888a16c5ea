/*
 * Captures scene frames and measures dress-to-body contact for a developer page, driven mostly by
 * environment variables. VideoFramesAsync opens the scene and then runs one of three capture
 * modes: stills per wig, actor and azimuth; leg close-ups per person at given times; or timed
 * frame sequences, optionally repeated for each makeup/wig look. Every mode pins scene time by
 * clearing _running and setting _clock before it waits and saves. OrnamentBodyNote reports how
 * deep ornament points sit inside the body. MeasureExposure combines the main camera's pose with
 * body and garment meshes, after ExcludeForearmsAndHands drops arm-only triangles, to measure skin
 * exposure.
 */
using System.Globalization;
using System.IO.Compression;
using System.Runtime.InteropServices;
using NorroRia.Rbfx;
using NorroRia.Motion;
using NorroRia.Pattern;
using NorroRia.Storage;
using Microsoft.Maui.Storage;
using RbfxMauiHost.Native;

namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
    // 場面を開き，指定の時刻・方位・外見ごとに画を連番で保存する
    private async Task VideoFramesAsync()
    {
        Log("[Video] ===== 画面の連番 開始 =====");
        // The body and outfit overrides are set before OpenSceneAsync runs. The outfit value is
        // split on '+', so "a+b" gives two garment names, and empty pieces are dropped.
        var body = Environment.GetEnvironmentVariable("ATOI_VIDEO_BODY");
        if (!string.IsNullOrEmpty(body)) _overrideBody = body;
        var outfit = Environment.GetEnvironmentVariable("ATOI_VIDEO_OUTFIT");
        if (!string.IsNullOrEmpty(outfit)) _overrideGarments = outfit.Split('+', StringSplitOptions.RemoveEmptyEntries);
        if (!await OpenSceneAsync(null))
        {
            // On failure the status label text is logged and nothing is captured.
            Log("[Video] 場面を開けなかった: " + StatusLabel.Text);
            return;
        }
        double fps = EnvDouble("ATOI_VIDEO_FPS", 30);
        double from = EnvDouble("ATOI_VIDEO_FROM", 0);
        // The default end time is the player's length, so _player must exist once the scene has
        // opened.
        double to = EnvDouble("ATOI_VIDEO_TO", _player!.LengthSeconds);
        string? fixedFrame = Environment.GetEnvironmentVariable("ATOI_VIDEO_FRAME");
        float azimuth = (float)EnvDouble("ATOI_VIDEO_AZ", 0);
        // The camera follows the scene only when no fixed frame is named. Otherwise it is framed
        // once at the given azimuth with zero elevation, then the code waits 400 ms.
        _cameraFollowsScene = string.IsNullOrEmpty(fixedFrame);
        _lastCut = null;
        string dir = FreshShotDirectory("atoi_demo_video");
        // Each save writes to VisualProofPath, and that file is then copied into dir under a
        // numbered name.
        string source = RbfxHostPage.VisualProofPath;
        if (!_cameraFollowsScene)
        {
            FrameCut(fixedFrame!, azimuth, 0f);
            await Task.Delay(400);
        }

        // 静止画を方位ごとに（カツラ・人物ごとにも）
        var azs = Environment.GetEnvironmentVariable("ATOI_VIDEO_AZS");
        // Still mode holds time at `from`, loops over wigs, then actors, then azimuth specs, and
        // returns without running the later modes.
        if (!string.IsNullOrEmpty(azs))
        {
            _running = false;
            _clock = from;
            int k = 0;
            var invAz = CultureInfo.InvariantCulture;
            var actorEnv = Environment.GetEnvironmentVariable("ATOI_VIDEO_ACTOR");
            // With no actor list, a single null entry makes the loop run once with no actor. With
            // no wig list, null likewise means the current wig is kept.
            string?[] actorIds = !string.IsNullOrEmpty(actorEnv)
                ? actorEnv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                : new string?[1];
            var wigEnv = Environment.GetEnvironmentVariable("ATOI_VIDEO_WIGS");
            string?[] wigSpecs = !string.IsNullOrEmpty(wigEnv)
                ? wigEnv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                : new string?[1];
            foreach (var wigSpec in wigSpecs)
            {
                string wigTag = "";
                if (wigSpec is not null)
                {
                    // The wig index is 1-based. "-" gives 0 (no wig), a match at array position 2
                    // gives 3, and no match gives -1 + 1 = 0, which the next check skips.
                    int wi = wigSpec == "-" ? 0 : Array.FindIndex(_wigFiles!,
                        f => Path.GetFileNameWithoutExtension(f).Contains(wigSpec, StringComparison.Ordinal)) + 1;
                    if (wigSpec != "-" && wi <= 0)
                    {
                        Log("[Video] カツラ " + wigSpec + " が見つからない");
                        continue;
                    }
                    // After a successful switch, time is reset to `from` and the code waits 600 ms
                    // before shooting.
                    var (ok, ms, note) = await SwitchWigAsync(wi);
                    Log($"[Video] カツラ {wigSpec}：{(ok ? $"{ms}ms" : "NG")}・{note}・押し出し {_scene!.WigPushNote}");
                    if (!ok) continue;
                    _running = false;
                    _clock = from;
                    await Task.Delay(600);
                    // The tag strips "_headlocal" and "wig_" from the file name, or uses "なし" for
                    // no wig, and ends with an underscore.
                    wigTag = (wi > 0 ? Path.GetFileNameWithoutExtension(_wigFiles![wi - 1]).Replace("_headlocal", "").Replace("wig_", "") : "なし") + "_";
                }
                foreach (var actorId in actorIds)
                {
                    _hatActorId = actorId;
                    foreach (var spec in azs.Split(','))
                    {
                        // A spec such as "30:-10" gives azimuth 30 and elevation -10. Without a
                        // colon the elevation is 0. Parsing is invariant-culture, so a non-number
                        // throws.
                        var parts = spec.Split(':');
                        float a = float.Parse(parts[0], invAz);
                        float el = parts.Length > 1 ? float.Parse(parts[1], invAz) : 0f;
                        FrameCut(fixedFrame ?? "full_body", a, el);
                        await Task.Delay(500);
                        // k++ sits inside the file name and runs only when a copy happens, so
                        // numbering stays contiguous even when a save fails.
                        if (RbfxBridge.SaveVisualProof() == RbfxApiResult.Ok && File.Exists(source))
                            File.Copy(source, Path.Combine(dir,
                                $"s_{k++:D3}_{wigTag}{(actorId is null ? "" : actorId + "_")}方位{a:0}_仰角{el:0}.png"), true);
                    }
                }
            }
            // The actor override is cleared so later rendering goes back to the default.
            _hatActorId = null;
            Log($"[Video] {k} 枚を {dir} に保存（{from:0.##} 秒の静止画、方位 {azs}）／{_scene!.BakeNote}");
            Log("[Video] ===== 画面の連番 終了 =====");
            return;
        }

        var inv = CultureInfo.InvariantCulture;
        // 脚の寄り：人物ごとに 6 方向
        if (Environment.GetEnvironmentVariable("ATOI_VIDEO_LEGS") == "1")
        {
            var legTimes = Environment.GetEnvironmentVariable("ATOI_VIDEO_TIMES");
            if (!string.IsNullOrEmpty(legTimes))
            {
                _cameraFollowsScene = false;
                // "a1" always comes first, followed by every crowd member's id.
                var ids = new[] { "a1" }.Concat(_crowd.Select(c => c.Id)).ToList();
                int k = 0;
                // Leg mode runs only when LEGS is "1" and TIMES is non-empty. Otherwise control
                // falls through to the sequence mode below.
                foreach (double t in legTimes.Split(',').Select(s => double.Parse(s, inv)))
                {
                    _running = false;
                    _clock = t;
                    // Each time gets a 1500 ms settle wait before its shots are taken.
                    await Task.Delay(1500);
                    foreach (var id in ids)
                    {
                        foreach (var (a, el, tag) in new[]
                        {
                            (0f, 0f, "front"), (90f, 0f, "az90"), (180f, 0f, "back"),
                            (-90f, 0f, "az-90"), (0f, 25f, "el25"), (0f, -25f, "el-25"),
                        })
                        {
                            // Each person gets six fixed views named like "t03.50_a1_legs_front".
                            // Here k counts requested shots, not confirmed files.
                            await SaveShotAsync(dir, $"t{t.ToString("00.00", inv)}_{id}_legs_{tag}", "legs:" + id, a, el);
                            k++;
                        }
                    }
                }
                Log($"[Video] 脚の寄り {k} 枚を {dir} に保存（人物 {string.Join(",", ids)}）");
                Log("[Video] ===== 画面の連番 終了 =====");
                return;
            }
        }

        var timesEnv = Environment.GetEnvironmentVariable("ATOI_VIDEO_TIMES");
        var times = !string.IsNullOrEmpty(timesEnv)
            ? timesEnv.Split(',').Select(s => double.Parse(s, inv)).ToList()
            : Enumerable.Range(0, (int)Math.Floor((to - from) * fps + 1e-6) + 1).Select(i => from + i / fps).ToList();
        // Explicit times get a 300 ms default wait instead of 60 ms, unless WAIT_MS parses as an
        // integer.
        bool vtNames = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ATOI_VIDEO_TIMES"));
        int waitMs = int.TryParse(Environment.GetEnvironmentVariable("ATOI_VIDEO_WAIT_MS"), out var parsedWait)
            ? parsedWait : vtNames ? 300 : 60;

        // 外見（メイク／カツラ）ごとに連番を撮る
        var looks = Environment.GetEnvironmentVariable("ATOI_VIDEO_LOOKS");
        if (!string.IsNullOrEmpty(looks))
        {
            int k = 0;
            // Looks are separated by ';', and each look is "makeup/wig". The wig part may be "-"
            // or left out to mean no wig.
            foreach (var look in looks.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var parts = look.Split('/');
                // The makeup index is 1-based. It matches a SettingId prefix or an exact Name, and
                // no match gives 0.
                int mi = _makeups!.FindIndex(m => m.SettingId.StartsWith(parts[0], StringComparison.Ordinal) || m.Name == parts[0]) + 1;
                int wi = parts.Length < 2 || parts[1] == "-" ? 0 : Array.FindIndex(_wigFiles!,
                    f => Path.GetFileNameWithoutExtension(f).Contains(parts[1], StringComparison.Ordinal)) + 1;
                // Because && binds tighter than ||, a look is skipped when the makeup is missing,
                // or when a wig was named (not "-") but not found.
                if (mi <= 0 || parts.Length >= 2 && parts[1] != "-" && wi <= 0)
                {
                    Log($"[Video] 外見 {look}：メイクかカツラが見つからない（メイク {mi}・カツラ {wi}）");
                    continue;
                }
                // Makeup is switched only when it differs from the current one. The wig is always
                // switched, even to 0.
                if (mi != _makeupIndex)
                {
                    var (makeupOk, makeupMs, makeupError) = await SwitchMakeupAsync(mi, true);
                    Log("[Video] 外見 " + look + "：メイク " + (makeupOk ? $"{makeupMs}ms" : "NG " + makeupError));
                    if (!makeupOk) continue;
                }
                // A failed wig switch is only logged, and frames are still captured for this look.
                var (wigOk, wigMs, wigError) = await SwitchWigAsync(wi);
                Log("[Video] 外見 " + look + "：カツラ " + (wigOk ? $"{wigMs}ms" : "NG " + wigError));
                _running = false;
                _clock = from;
                await Task.Delay(150);
                if (!_cameraFollowsScene)
                {
                    FrameCut(fixedFrame!, azimuth, 0f);
                    await Task.Delay(400);
                }
                // Each look gets its own folder. Its name holds a running number, the first 8
                // characters of the SettingId and the wig file name, or "なし" for no wig.
                var lookDir = Path.Combine(dir,
                    $"look{k++}_{_makeups[mi - 1].SettingId.Substring(0, 8)}_{(wi > 0 ? Path.GetFileNameWithoutExtension(_wigFiles![wi - 1]) : "なし")}");
                Directory.CreateDirectory(lookDir);
                await SaveVideoFramesAsync(lookDir, "外見 " + look + "：", times, waitMs, vtNames, source, fixedFrame, azimuth);
            }
        }
        else
        {
            await SaveVideoFramesAsync(dir, "", times, waitMs, vtNames, source, fixedFrame, azimuth);
        }
        // After capture, the skin diagnostic runs only when SkinDiagWhy is set.
        if (SkinDiagWhy)
            await SkinShowWhyAsync();
        Log("[Video] ===== 画面の連番 終了 =====");
    }

    private string? OrnamentBodyNote()
    {
        // Returns null when there is no live plan or the body cannot be measured yet; otherwise it
        // returns the notes for every garment joined with "・".
        var plan = _scene!.LivePlan;
        if (plan is null) return null;
        var notes = new List<string>();
        foreach (var g in plan.Garments)
        {
            var ornaments = g.Garment.Tiers?.Ornaments;
            if (ornaments is null) continue;
            var pos = _scene.LiveGarmentPositions(g.Id);
            if (pos is null) continue;                         // まだ衣装から来ていない
            // Ornament vertices occupy indices from..count-1, after the cloth vertices 0..from-1.
            // Positions are flat xyz with x negated, so from=1000 and count=1040 gives 40 points,
            // the first read from pos[3000..3002].
            var (from, count) = ornaments.Range;
            var world = new System.Numerics.Vector3[count - from];
            for (int i = from; i < count; i++)
                world[i - from] = new(-pos[i * 3], pos[i * 3 + 1], pos[i * 3 + 2]);
            // Distances below -0.3 are counted as inside the body; the notes print them in cm.
            var sd = _scene.MeasureSigned(world);
            if (sd is null) return null;                       // 体がまだ — 計量できない
            // 最も深く潜った 1 点について，いちばん近い体頂点の主な骨とそばの布を調べる
            int worstK = -1;
            // Picks the most negative distance below -0.3. When none is that deep, worstK stays -1
            // and the bone report is skipped.
            for (int ii = 0; ii < sd.Length; ii++) if (sd[ii] < -0.3 && (worstK < 0 || sd[ii] < sd[worstK])) worstK = ii;
            if (worstK >= 0 && _scene.BodyPose is { } owned && _scene.BodySkin is { } ownedSkin)
            {
                var ownedBody = owned.Evaluate();
                var worldPoint = world[worstK];
                int nearest = 0;
                float best = float.MaxValue;
                // The nearest posed body vertex is found by brute-force squared distance.
                for (int v = 0; v < ownedBody.Length; v++)
                {
                    float d = System.Numerics.Vector3.DistanceSquared(ownedBody[v], worldPoint);
                    if (d < best) { best = d; nearest = v; }
                }
                int top = 0;
                // Finds the slot with the largest weight among the vertex's four bone slots, so
                // the reported bone is the main influence.
                for (int s = 1; s < 4; s++)
                    if (ownedSkin.BoneWeights[nearest * 4 + s] > ownedSkin.BoneWeights[nearest * 4 + top]) top = s;
                string bone = ownedSkin.Bones[ownedSkin.BoneIndices[nearest * 4 + top]].Name;
                var blanket = new List<System.Numerics.Vector3>();
                // Collects cloth points within 3 cm of the deepest ornament point (squared
                // distance 9) and checks how many of them are also inside the body.
                for (int k = 0; k < from; k++)
                {
                    var point = new System.Numerics.Vector3(-pos[k * 3], pos[k * 3 + 1], pos[k * 3 + 2]);
                    if (System.Numerics.Vector3.DistanceSquared(point, worldPoint) < 9f) blanket.Add(point);
                }
                var blanketSigned = blanket.Count > 0 ? _scene.MeasureSigned(blanket) : null;
                notes.Add($"いちばん深いのは {ornaments.NameOf(from + worstK)} {sd[worstK]:0.00}cm・相手の骨 {bone}・そば 3cm の布 {blanket.Count} 点のうち体の中 {blanketSigned?.Count(x => x < -0.3) ?? 0} 点（最深 {(blanketSigned is { Length: > 0 } ? blanketSigned.Min() : 0):0.00}cm）");
            }
            // Each ornament code is summarised under its label. deepest stays at MaxValue when no
            // vertex has that code, and then no note is added.
            foreach (var (code, name) in new[] { (300, "帯"), (301, "リボン"), (302, "パール") })
            {
                int count300 = 0;
                double deepest = double.MaxValue;
                var names = new SortedSet<string>();
                for (int k = from; k < count; k++)
                {
                    if (ornaments.CodeOf(k) != code) continue;
                    double d = sd[k - from];
                    deepest = Math.Min(deepest, d);
                    if (d < -0.3) { count300++; names.Add(ornaments.NameOf(k)); }
                }
                if (deepest < double.MaxValue)
                    notes.Add($"{name} 体の中 {count300} 点{(names.Count > 0 ? "（" + string.Join("・", names) + "）" : "")}・体との距離の最小 {deepest:0.00}cm");
            }
            // As a control, the bodice vertices 0..bodice-1 are measured. The median is the
            // element at bodice/2 after sorting.
            int bodice = g.Garment.Input.BodiceVertexCount;
            var main = new System.Numerics.Vector3[bodice];
            for (int k = 0; k < bodice; k++) main[k] = new(-pos[k * 3], pos[k * 3 + 1], pos[k * 3 + 2]);
            var sdMain = _scene.MeasureSigned(main);
            if (sdMain is not null)
                notes.Add($"（対照：身頃 体の中 {sdMain.Count(x => x < -0.3)}／{bodice} 点・中央値 {sdMain.OrderBy(x => x).ElementAt(bodice / 2):0.00}cm）");
        }
        return string.Join("・", notes);
    }

    /// <summary>
    /// 前腕と手の骨に主に属する可視スキン頂点だけで組まれた三角形を除く．
    /// </summary>
    private static uint[] ExcludeForearmsAndHands(uint[] indices, BodySeedSkin.Result skin)
    {
        // A vertex counts as arm when more than half its total weight goes to bones named
        // "Lower_arm…" or containing "_bone" plus a digit. Weights of 0.4 arm out of 1.0 keep it,
        // and zero total weight never counts.
        var belongsToArm = new bool[skin.VertexCount];
        for (int v = 0; v < skin.VertexCount; v++)
        {
            float arm = 0, total = 0;
            for (int s = 0; s < 4; s++)
            {
                float w = skin.BoneWeights[v * 4 + s];
                string name = skin.Bones[skin.BoneIndices[v * 4 + s]].Name;
                total += w;
                if (name.StartsWith("Lower_arm", StringComparison.Ordinal)
                    || System.Text.RegularExpressions.Regex.IsMatch(name, @"_bone\d"))
                    arm += w;
            }
            belongsToArm[v] = total > 0 && arm > 0.5f * total;
        }
        var kept = new List<uint>(indices.Length);
        // A triangle is dropped only when all three corners are arm vertices. A trailing
        // incomplete triple is ignored.
        for (int i = 0; i + 2 < indices.Length; i += 3)
            if (!belongsToArm[indices[i]] || !belongsToArm[indices[i + 1]] || !belongsToArm[indices[i + 2]])
            { kept.Add(indices[i]); kept.Add(indices[i + 1]); kept.Add(indices[i + 2]); }
        return kept.ToArray();
    }

    /// <summary>いま映しているカメラから見た体の露出を量る</summary>
    private ExposureMeter.Result? MeasureExposure(int width = 480, bool push = false)
    {
        // Returns null if any pose, skin or garment is missing, or if the camera's world position
        // or rotation cannot be read.
        var bodyPose = _scene!.BodyPose;
        var garmentPose = _scene.GarmentPose;
        var skin = _scene.BodySkin;
        var garment = _scene.Garment;
        if (bodyPose is null || garmentPose is null || skin is null || garment is null) return null;

        if (RbfxBridge.NodeGetWorldPosition(MainCameraNodeHandle, out var camPos) != RbfxApiResult.Ok
            || RbfxBridge.NodeGetWorldRotation(MainCameraNodeHandle, out var camRot) != RbfxApiResult.Ok)
            return null;
        // The aspect ratio comes from the 3D surface and falls back to 1.5 before layout. Width
        // 480 at 1.5 gives height 320, never below 1.
        float aspect = Demo3DSurface.Width > 0 && Demo3DSurface.Height > 0
            ? (float)(Demo3DSurface.Width / Demo3DSurface.Height) : 1.5f;
        int height = Math.Max(1, (int)(width / aspect));
        // With push, the pushed garment is evaluated and falls back to the plain pose. Otherwise
        // the garment shown in the scene is used, with the same fallback.
        var deform = push ? (_scene.EvaluatePushedGarment(0.5, 2)?.Positions
            ?? garmentPose.Evaluate())
            : _scene.GarmentShownRbfx() ?? garmentPose.Evaluate();
        // Body vertices, the filtered visible skin triangles, garment vertices and triangles, and
        // the camera's position and rotation quaternion are passed through unchanged.
        return ExposureMeter.Measure(
            bodyPose.Evaluate(), ExcludeForearmsAndHands(_scene.VisibleBodyIndices(skin.Indices), skin), deform,
            garment.Triangles, new(camPos.X, camPos.Y, camPos.Z),
            new(camRot.X, camRot.Y, camRot.Z, camRot.W), 40f, aspect, width, height, 2f);
    }

}
