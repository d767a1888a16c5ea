/*
 * Plays the scene one frame at a time with the on-screen frame loop paused. On each frame it reads
 * each bone's world rotation to get its turning speed, and in vocab mode it also records world
 * positions. It writes everything to a new output folder and, in vocab mode, re-expands the
 * scene's choreography for review. Finally it compares, for each bone, the fastest turn inside
 * each switch window with that bone's fastest turn elsewhere from 0.5 s onward. Every window must
 * stay at or under 1.1 times that for the check to pass.
 */
using System.Globalization;
using System.Numerics;
using NorroRia.Motion;
using RbfxMauiHost.Native;

namespace NorroRia.Pages;

/// <summary>
/// ブロックの境の検査
///
/// 場面を踊らせ、全身の段が変わる境でポーズが跳ばないかを数値で見る。
/// 境の窓の中で骨ごとに角速度の最大を取り、境以外（0.5 秒以降・窓を除く）の最大と比べる。
/// その比が 1.1 倍以下なら OK とする。
///
/// ATOI_BLOCKS_MODE=vocab では処置の窓で見る。骨の位置、4 人の位置、区間、展開した場面も書き出す。
/// ATOI_BLOCKS_BONES=all ではすべての骨を見る。
///
/// 出力先 … Documents/AToI/atoi_demo_blocks/
///   speeds.csv          骨ごとの角速度 t_s,bone,deg_per_s
///   positions.csv       骨の位置（vocab）
///   positions_all.csv   4 人の手首の位置（vocab）
///   joints_all.csv      4 人の骨の点（vocab）
///   hands_all.csv       4 人の手と指の位置（vocab）
///   segments.csv        区間（vocab）
///   segments_all.csv    4 人の区間（vocab）
///   rest_points.json    判定点（vocab）
///   touch_check.tsv・expanded.scene.json・choreo.tsv・excluded.tsv  展開した場面（vocab）
/// </summary>
public partial class DemoPage
{
    /// <summary>
    /// 場面を踊らせ、骨ごとの角速度（degrees/s）を speeds.csv に書き出す。
    /// ブロックの境（段の替わり目）が踊りの中の動きより急でないかを判定する。
    /// </summary>
    async Task BlocksCheckAsync()
    {
        // Invariant culture keeps the decimal point a dot in every CSV and log number, so the
        // comma separators stay unambiguous on any system locale.
        var inv = CultureInfo.InvariantCulture;
        const double dt = 1.0 / 60;
        Log("[Blocks] ===== ブロックの境の検査 開始 =====");
        // An unset or empty ATOI_SCENE falls back to the default scene name.
        var env = Environment.GetEnvironmentVariable("ATOI_SCENE");
        string sceneName = (env is { Length: > 0 }) ? env : "idol_chorus";

        // On failure nothing is written; the status label text is logged as the only clue.
        if (!await OpenSceneAsync(sceneName))
        {
            Log("[Blocks] 場面を開けなかった: " + StatusLabel.Text);
            return;
        }

        // OpenSceneAsync has just succeeded, so the player is taken as set; the later segment and
        // lip data all come from this one instance.
        var player = _player!;
        bool vocab = Environment.GetEnvironmentVariable("ATOI_BLOCKS_MODE") == "vocab";
        // A song-less scene uses a 0.5 s beat for sizing the vocab windows.
        double beatS = player.Source.Song?.BeatSeconds ?? 0.5;
        var poseNames = _motions.Where(m => m.IsPose).Select(m => m.Name)
                                .ToHashSet(StringComparer.Ordinal);

        // 全身の段の境。ブロックの境は全身の段の境と同じ
        var mainSegs = player.Segments.Where(s => s.Layer == 0)
                                      .OrderBy(s => s.Start).ToList();
        // The first layer-0 segment has no switch before it, so it is skipped. Both bounds and
        // windows use the same Skip(1) order, which lets the final loop pair them by position with
        // Zip.
        var bounds = mainSegs.Skip(1).Select(s => (s.Start, s.FadeIn)).ToList();
        List<(double At, double From, double To)> windows =
            mainSegs.Skip(1).Select(s => VocabWindow(s, beatS, poseNames)).ToList();
        if (!vocab)
        {
            // Outside vocab mode the VocabWindow results are replaced by symmetric windows, from
            // EditWindowPadSeconds before each switch start to the same amount after it.
            windows = bounds.Select(b => (b.Start, b.Start - EditWindowPadSeconds, b.Start + EditWindowPadSeconds)).ToList();
        }
        Log($"[Blocks] 全身の段の境 {bounds.Count} つ：{string.Join("・", mainSegs.Skip(1).Select(b => $"{b.Start:0.00} 秒（{b.Motion}{(b.Mirror ? "・反転" : "")}、入り {b.FadeIn:0.00} 秒）"))}");
        if (vocab)
        {
            Log($"[Blocks] 窓（vocab、1 拍 {beatS:0.###} 秒）：{string.Join("・", windows.Select(w => $"{w.From:0.00}〜{w.To:0.00}"))}");
        }

        string[] keyBones = { "Root", "Head", "Upper_arm_L", "Upper_arm_R",
                              "Index_bone1_L", "Index_bone1_R",
                              "Little_bone1_L", "Little_bone1_R",
                              "Foot1_L", "Foot1_R" };
        var posCsv = new List<string> { "t_s,bone,x,y,z" };
        string[] stepBones = { "Root", "Index_bone1_L", "Index_bone1_R",
                               "Little_bone1_L", "Little_bone1_R" };
        var posCsvAll = new List<string> { "t_s,actor,bone,x,y,z" };
        string[] jointBones = { "Head", "Spine1", "Root",
                                "Lower_arm_L", "Lower_arm_R",
                                "Index_bone1_L", "Index_bone1_R",
                                "Shin_L", "Shin_R",
                                "Foot1_L", "Foot1_R",
                                "Toe_Roll_L", "Toe_Roll_R" };
        var jointCsv = new List<string> { "t_s,actor,bone,x,y,z" };
        string[] handBones = { "Lower_arm_L", "Lower_arm_R",
                               "Index_bone1_L", "Index_bone1_R",
                               "Index_bone2_L", "Index_bone2_R",
                               "Little_bone2_L", "Little_bone2_R",
                               "Middle_bone2_L", "Middle_bone2_R" };
        var handCsv = new List<string> { "t_s,actor,bone,x,y,z" };
        // The lead's rows use the first actor's Id, or "a1" when the scene has no actors.
        string leadId = player.Source.Actors.FirstOrDefault()?.Id ?? "a1";
        // The +1 samples both ends. Example: a 10 s scene gives round(600) + 1 = 601 frames, with
        // t running from 0 to 10.0.
        int frames = (int)Math.Round(player.LengthSeconds / dt) + 1;

        // 見る骨。ATOI_BLOCKS_BONES=all ならすべて
        bool all = Environment.GetEnvironmentVariable("ATOI_BLOCKS_BONES") == "all";
        // With ATOI_BLOCKS_BONES=all every bone node is checked; otherwise only the listed names
        // that exist in BoneNodes are kept.
        var select = _scene.BoneNodes.Keys.Where(n =>
                all ||
                n == "Root" || n == "Head" || n == "Foot1_L" || n == "Foot1_R" ||
                n is "Upper_arm_L" or "Upper_arm_R" or "Neck1" or "Neck2" or "Neck3" or "Chest" ||
                n is "Clavicle_L" or "Clavicle_R" ||
                n is "Lower_arm_L" or "Lower_arm_R" ||
                n is "Index_bone1_L" or "Index_bone1_R");
        // Ordinal sorting gives the same bone order on every run, which makes speeds.csv
        // comparable between runs.
        var bones = select.OrderBy(n => n, StringComparer.Ordinal).ToList();
        Log($"[Blocks] 見る骨 {bones.Count}：{string.Join("・", bones)}");
        // prev holds each bone's last successfully read rotation. On the first frame it is empty,
        // so the earliest speed sample is at t = dt.
        var prev = new Dictionary<string, Quaternion>();
        var speeds = new List<(double T, string Bone, double DegPerS)>();

        // 先に画を止め、図を直に踊らせる
        var src = new ExportFrameSource(this);
        // With the frame loop paused, only this loop moves the scene. The finally block resumes it
        // even if a frame or the file writes throw.
        PauseFrameLoop();
        try
        {
            for (int i = 0; i < frames; i++)
            {
                double t = i * dt;
                // Positions and rotations are read only after both Apply and Tick for time t.
                src.Apply(t);
                src.Tick(dt);
                if (vocab)
                {
                    foreach (var b in keyBones)
                    {
                        if (_scene.BoneNodes.TryGetValue(b, out ulong bn) &&
                            RbfxBridge.NodeGetWorldPosition(bn, out RbfxVector3 bp) == RbfxApiResult.Ok)
                        {
                            // Bones missing from the scene or whose position read fails are
                            // silently left out, so row counts can differ per bone.
                            posCsv.Add(string.Create(inv, $"{t:0.0000},{b},{bp.X:0.00000},{bp.Y:0.00000},{bp.Z:0.00000}"));
                        }
                    }
                }
                // 4 人ぶんの手首
                if (vocab)
                {
                    // The lead is prepended, so its rows come before each crowd member's rows in
                    // every frame.
                    foreach ((string id, Dictionary<string, ulong> nodes) in
                        _crowd.Select(x => (x.Id, x.Scene.BoneNodes)).Prepend((leadId, _scene.BoneNodes)))
                    {
                        foreach (var b in stepBones)
                        {
                            if (nodes.TryGetValue(b, out ulong bn) &&
                                RbfxBridge.NodeGetWorldPosition(bn, out RbfxVector3 bp) == RbfxApiResult.Ok)
                            {
                                posCsvAll.Add(string.Create(inv, $"{t:0.0000},{id},{b},{bp.X:0.00000},{bp.Y:0.00000},{bp.Z:0.00000}"));
                            }
                        }
                    }
                }
                // 4 人ぶんの骨の点
                if (vocab)
                {
                    foreach ((string id, Dictionary<string, ulong> nodes) in
                        _crowd.Select(x => (x.Id, x.Scene.BoneNodes)).Prepend((leadId, _scene.BoneNodes)))
                    {
                        foreach (var b in jointBones)
                        {
                            if (nodes.TryGetValue(b, out ulong bn) &&
                                RbfxBridge.NodeGetWorldPosition(bn, out RbfxVector3 bp) == RbfxApiResult.Ok)
                            {
                                jointCsv.Add(string.Create(inv, $"{t:0.0000},{id},{b},{bp.X:0.00000},{bp.Y:0.00000},{bp.Z:0.00000}"));
                            }
                        }
                    }
                }
                // 4 人ぶんの手と指
                if (vocab)
                {
                    foreach ((string id, Dictionary<string, ulong> nodes) in
                        _crowd.Select(x => (x.Id, x.Scene.BoneNodes)).Prepend((leadId, _scene.BoneNodes)))
                    {
                        foreach (var b in handBones)
                        {
                            if (nodes.TryGetValue(b, out ulong bn) &&
                                RbfxBridge.NodeGetWorldPosition(bn, out RbfxVector3 bp) == RbfxApiResult.Ok)
                            {
                                handCsv.Add(string.Create(inv, $"{t:0.0000},{id},{b},{bp.X:0.00000},{bp.Y:0.00000},{bp.Z:0.00000}"));
                            }
                        }
                    }
                }
                // 前のフレームとの回転の差から角速度を取る
                foreach (var name in bones)
                {
                    ulong node = _scene.BoneNodes[name];
                    // A failed rotation read skips this bone for the frame and leaves prev
                    // unchanged.
                    if (RbfxBridge.NodeGetWorldRotation(node, out RbfxQuaternion q) != RbfxApiResult.Ok)
                    {
                        continue;
                    }
                    var rotation = new Quaternion(q.X, q.Y, q.Z, q.W);
                    if (prev.TryGetValue(name, out Quaternion prior))
                    {
                        // The absolute dot treats q and -q as the same rotation. The clamp keeps
                        // float rounding from pushing Acos outside its domain.
                        var d = Math.Clamp(Math.Abs(Quaternion.Dot(rotation, prior)), 0.0f, 1.0f);
                        // The rotation angle between frames is 2·acos(|dot|). Example: a dot of
                        // 0.99996 gives about 0.00894 rad, so the angle is about 1.025°. Dividing
                        // by 1/60 s gives about 61.5°/s.
                        double angle = 2 * Math.Acos(d) * 180 / Math.PI;
                        speeds.Add((t, name, angle / dt));   // 度／秒
                    }
                    prev[name] = rotation;
                }
                // Yielding every 300 frames (5 s of scene time) lets the UI thread run during long
                // scenes.
                if (i % 300 == 0)
                {
                    await Task.Yield();
                }
            }
        }
        finally
        {
            ResumeFrameLoop();
        }

        string dir = FreshShotDirectory("atoi_demo_blocks");
        await File.WriteAllLinesAsync(Path.Combine(dir, "speeds.csv"),
            new[] { "t_s,bone,deg_per_s" }.Concat(speeds.Select(s => string.Create(inv, $"{s.T:0.0000},{s.Bone},{s.DegPerS:0.00}"))));
        Log("[Blocks] 時系列を " + dir + "/speeds.csv に保存");
        if (vocab)
        {
            await File.WriteAllLinesAsync(Path.Combine(dir, "positions.csv"), posCsv);
            // Segments are sorted by layer, then start, so each track's blocks read in time order.
            await File.WriteAllLinesAsync(Path.Combine(dir, "segments.csv"), new[] { "track,layer,motion,mirror,start_s,end_s,fade_in_s,beat" }
                .Concat(player.Segments.OrderBy(s => s.Layer).ThenBy(s => s.Start)
                    .Select(s => string.Create(inv, $"{s.Track},{s.Layer},{s.Motion},{s.Mirror},{s.Start:0.00},{s.End:0.00},{s.FadeIn:0.00},{s.Beat}"))));
            // The lead's segments come first, then each crowd member's, each in its player's own
            // order.
            await File.WriteAllLinesAsync(Path.Combine(dir, "segments_all.csv"), new[] { "actor,motion,mirror,start_s,end_s,fade_in_s,clip_from_s" }
                .Concat(_crowd.Select(x => (x.Id, x.Player)).Prepend((Id: leadId, Player: player)).SelectMany(item =>
                    item.Player.Segments.Select(s => string.Create(inv, $"{item.Id},{s.Motion},{s.Mirror},{s.Start:0.00},{s.End:0.00},{s.FadeIn:0.00},{s.ClipFrom:0.00}")))));
            await File.WriteAllLinesAsync(Path.Combine(dir, "positions_all.csv"), posCsvAll);
            await File.WriteAllLinesAsync(Path.Combine(dir, "joints_all.csv"), jointCsv);
            await File.WriteAllLinesAsync(Path.Combine(dir, "hands_all.csv"), handCsv);
            await File.WriteAllTextAsync(Path.Combine(dir, "rest_points.json"), RestPointsJson());
            var missing = jointBones.Where(b => !_scene.BoneNodes.ContainsKey(b)).ToList();
            Log($"[Blocks] 4 人の骨の点 {jointBones.Length - missing.Count} 個（つま先 2 を含む）を joints_all.csv に保存{(missing.Count > 0 ? "（無い骨 " + string.Join("・", missing) + "）" : "")}");
            Log("[Blocks] 骨の位置を " + dir + "/positions.csv・4 人の手首を positions_all.csv・区間を segments.csv に保存");
            // The scene text is read and parsed again apart from the player, so the expanded
            // outputs come from the saved file as it now stands.
            string sceneText = await File.ReadAllTextAsync(await EnsureSceneFileAsync(sceneName));
            var expanded = ScenePlayer.Parse(sceneText);
            if (expanded.Choreography is not null)
            {
                var expandedPoses = await PoseTableForAsync(expanded);
                // ToDictionary throws if two lip entries share an actor Id.
                var choreo = ScenePlayer.ExpandChoreo(expanded, _motions,
                    player.Lips.ToDictionary(l => l.Item1.Id, l => l.Item2, StringComparer.Ordinal), expandedPoses);
                await File.WriteAllLinesAsync(Path.Combine(dir, "touch_check.tsv"),
                    ScenePlayer.TouchTable(choreo, _motions, expandedPoses));
                await File.WriteAllTextAsync(Path.Combine(dir, "expanded.scene.json"),
                    ScenePlayer.ExpandedJson(sceneText, choreo));
                await File.WriteAllLinesAsync(Path.Combine(dir, "choreo.tsv"),
                    ScenePlayer.ChoreoTable(choreo));
                await File.WriteAllLinesAsync(Path.Combine(dir, "excluded.tsv"),
                    ScenePlayer.ExclusionTable(choreo));
                // Only notes with this prefix are logged; all the rest stay only in the written
                // tables.
                foreach (string note in choreo.Notes.Where(n => n.StartsWith("触れない検査", StringComparison.Ordinal)))
                {
                    Log("[Blocks] " + note);
                }
                foreach (string problem in choreo.Problems)
                {
                    Log("[Blocks] 展開の問題：" + problem);
                }
                Log($"[Blocks] 展開した場面を {dir}/expanded.scene.json・choreo.tsv に保存（ブロック {choreo.Blocks.Count}・問題 {choreo.Problems.Count}）");
            }
        }

        // 境の検査。境の窓の中の骨ごとの角速度の最大を、境以外（0.5 秒以降・窓を除く）の最大と比べる
        var interior = speeds.Where(s => s.T >= 0.5 && !windows.Any(w => s.T >= w.From && s.T <= w.To)).ToList();
        // First() throws when nothing is left, for example when the scene is shorter than 0.5 s or
        // the windows cover the whole rest.
        var interiorMax = interior.OrderByDescending(s => s.DegPerS).First();
        var outMax = interior.GroupBy(s => s.Bone)
                             .ToDictionary(g => g.Key, g => g.Max(s => s.DegPerS));
        // The four bones that most often turn faster than 1000°/s outside the windows are listed,
        // so the log shows fast motion that the dance itself contains.
        var outliers = interior.Where(s => s.DegPerS > 1000).GroupBy(s => s.Bone)
                               .OrderByDescending(g => g.Count()).Take(4).ToList();
        Log(string.Format(inv,
            "[Blocks] 境以外（0.5 秒〜）：角速度の最大 {0:0}°/s（{1}、{2:0.00} 秒）・骨 {3}・フレーム {4}。踊りそのものの跳び（1000°/s 超）：{5}",
            interiorMax.DegPerS, interiorMax.Bone, interiorMax.T, bones.Count, frames,
            outliers.Count == 0 ? "なし" : string.Join("・", outliers.Select(g => $"{g.Key} {g.Count()} フレーム"))));

        bool passed = true;
        // Each switch start and fade-in is paired with the window at the same position.
        foreach (((double start, double fadeIn), var wnd) in bounds.Zip(windows))
        {
            var edge = speeds.Where(s => s.T >= wnd.From && s.T <= wnd.To).ToList();
            var boneMax = edge.GroupBy(s => s.Bone)
                              .Select(g =>
                              {
                                  double vel = g.Max(s => s.DegPerS);
                                  // A bone with no samples outside the windows gets a baseline of
                                  // 0, which makes its ratio infinite or NaN; either way the
                                  // comparison below fails.
                                  return (Bone: g.Key, Vel: vel, Ratio: vel / outMax.GetValueOrDefault(g.Key));
                              })
                              .OrderByDescending(r => r.Ratio).ToList().First();
            // A sample at t covers the step from t − dt to t, so samples at start and start + dt
            // cover the step into the switch and the one after it. The 1e-6 slack absorbs rounding
            // in i·dt. With no match the default tuple logs 0°/s and "-".
            var frameMax = edge.Where(s => s.T >= start - 1e-6 &&
                                           s.T <= start + dt + 1e-6)
                               .OrderByDescending(s => s.DegPerS).FirstOrDefault();
            // The ratio is the boundary maximum over the baseline maximum. Example: 330°/s against
            // 300°/s gives 1.10, which is OK, while 331°/s gives about 1.103, which is NG.
            bool within = boneMax.Ratio <= 1.1;
            // Any one failing window fails the whole check; with no switches at all, passed stays
            // true.
            passed &= within;
            Log(string.Format(inv,
                "[Blocks] 境 {0:0.00} 秒（窓 {8:0.00}〜{9:0.00}、入り {10:0.000} 秒）：骨ごとの「境の最大／境以外の最大」の最大 {1:0.00}（{2}、{3:0}°/s 対 {4:0}°/s）／境のフレーム {5:0}°/s（{6}）→ {7}",
                start, boneMax.Ratio, boneMax.Bone, boneMax.Vel, outMax.GetValueOrDefault(boneMax.Bone), frameMax.DegPerS, frameMax.Bone ?? "-",
                within ? "OK（1.1 倍以下）" : "NG（1.1 倍を超える）", wnd.From, wnd.To, fadeIn));
        }
        Log("[Blocks] ブロックの境：" + (passed ? "OK（つなぎは踊りの中の動きより急でない）" : "NG"));
        Log("[Blocks] ===== ブロックの境の検査 終了 =====");
    }

    // vocab の窓：切り替えの 1 拍前から、入りが済むまで（動きの段はもう 1 拍、ポーズは入りだけ）
    private static (double At, double From, double To) VocabWindow(ScenePlayer.Segment s, double beatS, HashSet<string> poseNames) =>
        (s.Start, s.Start - beatS, s.Start + s.FadeIn + (poseNames.Contains(s.Motion) ? 0 : beatS));
}
