/*
 * Checks where captions and lyrics land for each caption style, aspect and quality read from
 * environment variables, counts the failures, and writes a second self-check that expands a
 * scene's choreography rules into files. CaptionChecksAsync sets the shared fields
 * _uiCaptionStyle, _exportAspect and _exportQuality before building each overlay. It sets _clock
 * before each still capture, and it leaves these fields at the last combination it tried.
 * FaceRectAt poses the live animator and scene at the requested time, so calling it moves the
 * shown character. Overlaps is the strict rectangle test used for every overlap check.
 * ChoreoCheckAsync logs any exception and always logs its end line.
 */
using System.Diagnostics;
using RbfxMauiHost.Native;
using NorroRia.Motion;
using NorroRia.Rbfx;
using static NorroRia.Motion.SceneCamera;
using System.Numerics;

namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
    /// <summary>
    /// 字幕と歌詞の置き場所を、字幕の出し方と動画の形ごとに点検する（左右・上の余白、字幕の下端、
    /// 透かし・同じ時刻に出る物・顔との重なり、出るまでの遅れ、重ねる時間）。NG の数を返す。
    /// </summary>
    private async Task<int> CaptionChecksAsync(string sceneId, bool shots, string outDir)
    {
        // Invariant culture keeps decimal points in the logged times and percentages the same on
        // every locale.
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // The null-forgiving operator adds no check, so a missing player fails at the first member
        // access below.
        var player = _player!;
        Log($"[Captions] 場面 {sceneId}：{player.LengthSeconds:0.00}秒・字幕の出し方 {CaptionStyleNow}・字幕と文字 {player.Captions.Count} 件");

        // 場面の字幕と文字を、順にそのまま書く。
        foreach (var c in player.Captions)
        {
            Log(string.Format(inv, "[Captions]   {0,-7} {1,-16} {2,6:0.00}〜{3,6:0.00}秒 「{4}」", c.Kind, c.Id, c.Start, c.End, c.Text));
        }

        // 出す物が置きたかった場所から外れているか（左右・上・線を越えて下・透かしか
        // ら・もう一つの物）を調べる。画で見る前に大半が見つかるようにする。
        Directory.CreateDirectory(outDir);
        // Counts one per failing item, one per lyric set with missing lines, and one per
        // unbuildable overlay, unmeasurable face or failed still.
        var ng = 0;
        // 出し方の組（ATOI_CAPTION_STYLES）× 形（既定は 9:16・1:1・16:9、
        // ATOI_CHECK_ASPECTS で変える）× 高さ（ATOI_CAPTION_H）
        foreach (var style in Env("ATOI_CAPTION_STYLES", CaptionStyleNow).Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            _uiCaptionStyle = style;
            foreach (var aspectText in Env("ATOI_CHECK_ASPECTS", "9:16,1:1,16:9").Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
            // 作り方は書き出しと同じ（寸法を決める VideoExportPlan 一つに頼る）。
            _exportAspect = NorroRia.Media.VideoExportPlan.ParseAspect(aspectText);
            // Any value other than exactly "720" selects 1080p quality.
            _exportQuality = Env("ATOI_CAPTION_H", "1080") == "720"
                ? NorroRia.Media.ExportQuality.Fast720 : NorroRia.Media.ExportQuality.Standard1080;
            var (w, h) = NorroRia.Media.VideoExportPlan.SizeOf(_exportAspect, _exportQuality);
            // The overlay is built only after style, aspect and quality are assigned; if it is
            // null, one NG is counted and this aspect is skipped.
            var overlay = await BuildCaptionOverlayAsync(w, h);
            if (overlay == null) { Log("[Captions] NG 字幕が作れない"); ng++; continue; }

            // 透かしを置き、その範囲を重なりの点検に使う。
            var fullscreen = h > w;
            var wm = await NorroRia.Media.Watermark.CreateAsync(w, h, 0.15, 0.6f);
            var placed = overlay.Items;
            // 透かし・上・左右の境目を、形でそろえて先に出しておく。
            var bgP = wm.Position;
            (int L, int T, int R, int B) wmR = (bgP.Item1, bgP.Item2, bgP.Item1 + wm.Width, bgP.Item2 + wm.Height);
            var under = fullscreen;
            // Frames taller than wide reserve 15% at the top, others 5%; for example, a height of
            // 1920 gives 288 and a height of 1080 gives 54.
            var topLimit = (int)Math.Round(h * (under ? 0.15 : 0.05));
            var leftLimit = (int)Math.Round(w * 0.05);
            var rightLimit = (int)Math.Round(w * 0.95);
            var captionBottom = NorroRia.Media.CaptionLayout.CaptionBottom(w, h);
            var keyText = $"{style} {aspectText} {w}×{h}";

            foreach (var p in placed)
            {
                var (l, t, r, b) = p.Ink;
                var issues = new List<string>();
                // For a width of 1080, the allowed ink span is 54 to 1026.
                if (l < leftLimit || r > rightLimit)
                    issues.Add($"左右 5% の外（{l}〜{r}、内側 {leftLimit}〜{rightLimit}）");
                if (t < topLimit)
                    issues.Add($"上の安全領域に入る（上端 {t} < {topLimit}）");
                // Only cues of kind "caption" are held to the caption bottom line.
                if (p.Cue.Kind == "caption" && b > captionBottom)
                    issues.Add($"字幕の下端が線を越える（{b} > {captionBottom}）");
                // The check that follows needs the two time spans to overlap strictly. It reports
                // only when q's Id sorts ordinally before p's, so each pair is logged on one item,
                // and two items with the same Id never report each other.
                if (Overlaps((l, t, r, b), wmR))
                    issues.Add($"透かし（{wmR.L},{wmR.T}〜{wmR.R},{wmR.B}）と重なる");
                // 同じ時刻に出る物どうしの重なり（一組につき一度だけ数える）。
                foreach (var q in placed)
                    if (!ReferenceEquals(q, p) && q.Start < p.End && p.Start < q.End
                        && Overlaps(q.Ink, p.Ink) && string.CompareOrdinal(q.Cue.Id, p.Cue.Id) < 0)
                        issues.Add($"同じ時刻に出る「{q.Cue.Id}」と重なる");

                // 始まりから 1/30 秒刻みで見て、実際に見え始めるまでの遅れを測る
                // （1 フレームを超えたら NG）。
                var shownSince = (int)Math.Ceiling(p.Start * 30 - 1e-6);
                // Starts at ceil(Start×30−1e-6), so a start of 1.0 s gives frame 30 and not 31.
                // For Start 1.02 it gives frame 31 (1.0333 s), a delay of about 13 ms. If the item
                // is never visible, the loop runs to the end and the delay is about the whole
                // duration.
                while (shownSince < p.End * 30
                    && overlay.VisibleAt(shownSince / 30.0).All(v => !ReferenceEquals(v.Item1, p)))
                    shownSince++;
                var inMs = (shownSince / 30.0 - p.Start) * 1000;
                // The limit is one frame at 30 fps, about 33.3 ms.
                if (inMs > 1000.0 / 30 + 1e-6) issues.Add($"出るのが {inMs:0}ms 遅い");

                // 出ている間を 0.25 秒ごとに見て、顔と重なれば NG（歌詞の行は注だけで数えない）。
                var isLyric = IsLyricCue(p.Cue.Id);
                var notes = "";
                // Samples from Start every 0.25 s, and stops at the first sample where the ink
                // overlaps the face.
                for (var tt = p.Start; tt < p.End - 1e-6; tt += 0.25)
                {
                    var f = FaceRectAt(player, tt, w, h);
                    if (f is not { } fr || !Overlaps((l, t, r, b), fr)) continue;
                    var text = string.Format(inv, "顔に重なる（{0:0.00} 秒、顔 y {1:0.0}〜{2:0.0}%）", tt, 100.0 * fr.T / h, 100.0 * fr.B / h);
                    // A lyric line only gets a note; it is not added to issues, so it does not
                    // raise the NG count.
                    if (isLyric) { notes = "・注 歌詞の行は" + text + "（数えない）"; break; }
                    issues.Add(text);
                    break;
                }
                // An item counts once, however many issues it has.
                if (issues.Count > 0) ng++;
                // Page 0 has no suffix; later pages show their number counted from 1.
                Log(string.Format(inv, "[Captions] {0} {1}{2} {3:0.00}〜{4:0.00}秒 出る {5:0}ms 後・描いた範囲 x {6}〜{7}（{8:0.0}〜{9:0.0}%）y {10}〜{11}（{12:0.0}〜{13:0.0}%）・{14} 行「{15}」{16}",
                    keyText, p.Cue.Id, p.Page > 0 ? $"#{p.Page + 1}" : "", p.Start, p.End, inMs,
                    l, r, 100.0 * l / w, 100.0 * r / w, t, b, 100.0 * t / h, 100.0 * b / h,
                    p.Lines.Count, string.Join(" / ", p.Lines), (issues.Count == 0 ? " OK" : " NG " + string.Join("・", issues)) + notes));
            }

            // 歌詞の行が、すべて字幕に出るか
            var lyricIds = player.Captions.Where(c => IsLyricCue(c.Id)).Select(c => c.Id).ToList();
            // Skipped when the scene has no lyric cues.
            if (lyricIds.Count > 0)
            {
                var shown = placed.Select(i => i.Cue.Id).Where(IsLyricCue).ToHashSet(StringComparer.Ordinal);
                var missing = lyricIds.Where(id => !shown.Contains(id)).ToList();
                if (missing.Count > 0) ng++;
                Log($"[Captions] {keyText} 歌詞の行：{lyricIds.Count} 行中 {lyricIds.Count - missing.Count} 行が字幕に出る{(missing.Count == 0 ? " OK" : " NG 出ない " + string.Join("・", missing))}");
            }

            // 顔の判定の自己検査：1.5 秒の顔と、元の名前の位置が重なるかを書く
            // （顔が測れなければ NG）
            if (FaceRectAt(player, 1.5, w, h) is { } faceNow)
            {
                // Fractions are cast by truncation; for 1080×1920 this gives (356, 339, 723, 564).
                var raw = ((int)(w * 0.33), (int)(h * 0.177), (int)(w * 0.67), (int)(h * 0.294));
                Log(string.Format(inv, "[Captions] {0} 顔の判定の自己検査：1.5 秒の顔 x {1:0.0}〜{2:0.0}%・y {3:0.0}〜{4:0.0}%、元の名前の位置と{5}",
                    keyText, 100.0 * faceNow.L / w, 100.0 * faceNow.R / w, 100.0 * faceNow.T / h, 100.0 * faceNow.B / h,
                    Overlaps(raw, faceNow) ? "重なる（判定は効いている）" : "重ならない"));
            }
            else
            {
                // Reached when there are no anchors, no camera at 1.5 s, or no head point
                // projects.
                Log("[Captions] NG " + keyText + " 顔の位置が測れない（目印が無い）");
                ng++;
            }

            // 重ねる時間を、場面の長さぶん 1/30 秒ごとに測る
            var buf = new byte[(long)w * h * 4];
            var times = new List<double>();
            // Frame times are f/30 for f below floor(length×30); a 12.5 s scene gives 375 frames.
            var frames = (int)Math.Floor(player.LengthSeconds * 30);
            for (var f = 0; f < frames; f++)
            {
                var t0 = Stopwatch.GetTimestamp();
                overlay.Apply(buf, f / 30.0);
                times.Add(Stopwatch.GetElapsedTime(t0).TotalMilliseconds);
            }
            Log($"[Captions] {keyText} 重ねる時間 {StageStat.From("字幕", times)}（{frames} フレーム）・作り置き {overlay.BuildMs:0}ms・{overlay.Items.Count} 枚");

            // 写して確かめる（それぞれが出ている一瞬）
            if (shots)
            {
                foreach (var p in placed)
                {
                    // The midpoint makes the capture show the item; a span of 2.0–4.0 s gives 3.0
                    // s.
                    _clock = (p.Start + p.End) / 2;
                    var src = await CaptureStillAsync();
                    // A null result logs the status label text, counts NG, and moves on to the
                    // next item.
                    if (src == null) { Log("[Captions] NG 静止画が書けない：" + ExportStatusLabel.Text); ng++; continue; }
                    // ':' becomes 'x' and '/' in the Id becomes '_'; a page suffix is added from
                    // the second page on.
                    var dest = Path.Combine(outDir, $"{style}_{aspectText.Replace(':', 'x')}_{p.Cue.Id.Replace('/', '_')}{(p.Page > 0 ? $"_{p.Page + 1}" : "")}.png");
                    File.Copy(src, dest, overwrite: true);
                }
            }
            }
        }
        Log("[Captions] 画 → " + outDir);
        return ng;
    }

    /// <summary>
    /// 時刻 t の顔の範囲（画素）。その時刻の姿勢を当て、頭の位置から上下・左右・前後の点を
    /// カメラで写して囲む。
    /// </summary>
    private (int L, int T, int R, int B)? FaceRectAt(ScenePlayer player, double t, int w, int h)
    {
        var anchors = _camAnchors;
        if (anchors == null) return null;   // 目印が無ければ顔の位置は測れない
        var aspect = (float)w / h;
        // Applies the evaluated pose, then the body pose, so the head's world position reflects
        // time t.
        _animator!.Apply(player.Evaluate(t, 0, null, 0, 1, 0));
        _scene!.ApplyBodyPoseNow();
        // A return of 0 means the native position was read; otherwise the stored anchor head
        // position is used.
        var head = RbfxBridge.NodeGetWorldPosition(_scene.HeadNode, out var headNow) == 0
            ? ToM(headNow) : anchors.Head;
        var cam = player.CameraAt(t, anchors, _views!, aspect, CurrentBackdrop());
        if (cam == null) return null;
        // Six points frame the head: the top at HeadTopAboveHead, the chin 0.12 below, and ±0.09
        // along x and z. Points that fail to project are dropped.
        var top = head + new System.Numerics.Vector3(0, anchors.HeadTopAboveHead, 0);
        var chin = head - new System.Numerics.Vector3(0, 0.12f, 0);
        var pts = new[] { top, chin,
            head + new System.Numerics.Vector3(0.09f, 0, 0), head - new System.Numerics.Vector3(0.09f, 0, 0),
            head + new System.Numerics.Vector3(0, 0, 0.09f), head - new System.Numerics.Vector3(0, 0, 0.09f) }
            .Select(q => Project(cam.Value, aspect, q)).Where(q => q != null).Select(q => q!.Value).ToList();
        if (pts.Count == 0) return null;
        // Projected values are scaled by w and h and truncated to pixels.
        return ((int)(pts.Min(q => q.Item1) * w), (int)(pts.Min(q => q.Item2) * h),
            (int)(pts.Max(q => q.Item1) * w), (int)(pts.Max(q => q.Item2) * h));
    }

    /// <summary>
    /// Edges that only touch do not count; a.R = 100 and b.L = 100 gives false.
    /// </summary>
    private static bool Overlaps((int L, int T, int R, int B) a, (int L, int T, int R, int B) b)
        => a.L < b.R && b.L < a.R && a.T < b.B && b.T < a.B;

    /// <summary>
    /// 場面（ATOI_SCENE）の振りの決まりを展開し、展開した場面・接触・振り・除外の表と、
    /// 展開と解決の問題・注を書き出す（出し先は ATOI_CHOREO_OUT か新しい撮影フォルダ）。
    /// ATOI_CHOREO_SEED があれば種を差し替える。
    /// </summary>
    private async Task ChoreoCheckAsync()
    {
        Log("[Choreo] ===== 振りの決まりの展開 開始 =====");
        // Every step runs inside the try, so a failure logs the exception type and message, and
        // the finally block still logs the end line.
        try
        {
        var sceneId = Environment.GetEnvironmentVariable("ATOI_SCENE");
        if (string.IsNullOrEmpty(sceneId)) sceneId = "idol_chorus";
        var scenePath = await EnsureSceneFileAsync(sceneId);
        var raw = await File.ReadAllTextAsync(scenePath);
        var scene = ScenePlayer.Parse(raw);
        // Returning here still runs the finally block.
        if (scene.Choreography == null) { Log($"[Choreo] 場面「{sceneId}」に choreo が無い"); return; }
        // The seed is replaced in both the parsed record and the raw JSON, because ExpandedJson
        // later reads raw. A value that is not an integer is ignored.
        if (int.TryParse(Environment.GetEnvironmentVariable("ATOI_CHOREO_SEED"), out var seedOverride))
        {
            scene = scene with { Choreography = scene.Choreography with { Seed = seedOverride } };
            // Comments are skipped and trailing commas allowed; the re-serialized raw text has no
            // comments.
            var node = System.Text.Json.Nodes.JsonNode.Parse(raw, null, new System.Text.Json.JsonDocumentOptions
            {
                CommentHandling = System.Text.Json.JsonCommentHandling.Skip,
                AllowTrailingCommas = true,
            })!;
            node["choreo"]!["seed"] = seedOverride;
            raw = node.ToJsonString();
            Log($"[Choreo] 種を {seedOverride} に");
        }
        var (envelopes, audioNotes) = await LoadAudioAsync(sceneId, scene, null);
        var (viseScene, visemeNotes) = await WithOwnVisemesAsync(sceneId, scene);
        // The scene returned with visemes replaces the parsed one for every step after this.
        scene = viseScene;
        await EnsureChainsAsync(scene);
        foreach (var n in audioNotes.Concat(visemeNotes)) Log("[Choreo] 録音の注: " + n);
        var pose = await PoseTableForAsync(scene);
        var exp = ScenePlayer.ExpandChoreo(scene, _motions!, envelopes, pose);
        var choreoDir = Environment.GetEnvironmentVariable("ATOI_CHOREO_OUT");
        // ATOI_CHOREO_OUT is created if needed; without it a new shot folder is used.
        var dir = !string.IsNullOrEmpty(choreoDir)
            ? Directory.CreateDirectory(choreoDir).FullName
            : FreshShotDirectory("atoi_demo_choreo");
        // The four tables are written before any resolve runs, so they exist even if resolving
        // throws.
        await File.WriteAllLinesAsync(Path.Combine(dir, "touch_check.tsv"), ScenePlayer.TouchTable(exp, _motions!, pose));
        await File.WriteAllTextAsync(Path.Combine(dir, "expanded.scene.json"), ScenePlayer.ExpandedJson(raw, exp));
        await File.WriteAllLinesAsync(Path.Combine(dir, "choreo.tsv"), ScenePlayer.ChoreoTable(exp));
        await File.WriteAllLinesAsync(Path.Combine(dir, "excluded.tsv"), ScenePlayer.ExclusionTable(exp));
        var lines = new List<string>();
        lines.AddRange(exp.Problems.Select(p => "問題: " + p));
        lines.AddRange(exp.Notes.Select(n => "注: " + n));
        // 役ごとに、展開した場面を解決して問題を集める。
        var resolveProblems = 0;
        var groupPriority = await LoadGroupPriorityAsync();
        for (var i = 0; i < exp.Scene.Actors.Count; i++)
        {
            // Each actor index is resolved with the morphs smile and mouthOpen plus the default
            // viseme morphs, without duplicates.
            var y = ScenePlayer.Resolve(exp.Scene, _motions!, groupPriority,
                new[] { "smile", "mouthOpen" }.Concat(VisemeMap.Default.Morphs).Distinct().ToList(), i, envelopes);
            resolveProblems += y.Problems.Count;
            lines.AddRange(y.Problems.Select(p => $"解決の問題（{exp.Scene.Actors[i].Id}）: {p}"));
        }
        // choreo.txt holds expansion problems, then notes, then resolve problems per actor.
        await File.WriteAllLinesAsync(Path.Combine(dir, "choreo.txt"), lines);
        foreach (var l in lines) Log("[Choreo] " + l);
        // Rule ≥ 0 counts as choreo, −1 as hand and −2 as movement; any other negative rule falls
        // in none of the three.
        Log($"[Choreo] ブロック {exp.Blocks.Count}（choreo {exp.Blocks.Count(b => b.Rule >= 0)}・手 {exp.Blocks.Count(b => b.Rule == -1)}・移動の振り {exp.Blocks.Count(b => b.Rule == -2)}）・展開の問題 {exp.Problems.Count}・解決の問題 {resolveProblems}。{dir} に expanded.scene.json・choreo.tsv・choreo.txt");
        }
        catch (Exception e) { Log("[Choreo] 例外: " + e.GetType().Name + ": " + e.Message); }
        finally { Log("[Choreo] ===== 振りの決まりの展開 終了 ====="); }
    }
}
