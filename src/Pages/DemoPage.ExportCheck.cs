/*
 * Exports the opened scene to MP4 using settings read from environment variables. It can repeat
 * the export and compare each run's per-frame pixel hashes with the first run's. For each run it
 * can collect face positions (LogFaces appends rows to _faceLog) and camera rows, then writes them
 * as CSV next to the video, together with a frame log. It also builds the list of video-slide
 * segments to embed, produces the estimate line about those slides, and re-applies held
 * facial-expression weights every frame. A few internal properties expose face-visit state for
 * checks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using NorroRia.Localization;
using NorroRia.Media;
using NorroRia.Motion;
using NorroRia.Rbfx;
using NorroRia.Ui;
using NorroRia.Utilities;
using RbfxHostPage = NorroRia.Rbfx.RbfxHostPage;
using RbfxVector3 = RbfxMauiHost.Native.RbfxVector3;
using RbfxBridge = RbfxMauiHost.Native.RbfxBridge;
using RbfxSceneUtilities = RbfxMauiHost.Native.RbfxSceneUtilities;
using Microsoft.Maui.Controls;

namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
    /// <summary>
    /// 1 コマごとに、各役者の頭の天辺と頭が画面のどこに写るかを 1 行ずつ顔のログに足す。
    /// </summary>
    private void LogFaces(ScenePlayer.Frame frame, double t)
    {
        var inv = CultureInfo.InvariantCulture;
        float aspect = FrameAspect;
        var safe = SceneCamera.SafeAreaFor(aspect);
        SceneCamera.Pose pose = CurrentPose();
        // The view direction crossed with world up gives a horizontal axis across the picture. The
        // two side samples below are offset along this axis to measure the head's width on screen.
        var chinToTop = Vector3.Normalize(Vector3.Cross(
            Vector3.Normalize(pose.Look - pose.Position), Vector3.UnitY));
        // The main actor comes first and falls back to the id "a1" when there is no player. Crowd
        // actors without an entry in _actorAnchors get a null anchor and are skipped by the loop.
        var targets = new List<(string Id, SceneAssembler Scene, SceneCamera.Anchors? Anc)>
        {
            (_player?.ActorId ?? "a1", _scene, _camAnchors),
        };
        foreach (var e in _crowd)
        {
            targets.Add((e.Id, e.Scene, _actorAnchors.GetValueOrDefault(e.Id)));
        }
        foreach (var (id, s, anc) in targets)
        {
            // その人のカメラの目印がまだ据わっていないときは測らない。
            if (anc == null || !RbfxSceneUtilities.IsHandleValid(s.HeadNode)) continue;
            // An actor whose head position cannot be read produces no row for this frame.
            if (RbfxBridge.NodeGetWorldPosition(s.HeadNode, out var hw) != RbfxMauiHost.Native.RbfxApiResult.Ok) continue;
            var head = ToM(hw);

            // The top of the head is the head node raised along world Y by the anchor's
            // HeadTopAboveHead.
            var top = head + new Vector3(0, anc.HeadTopAboveHead, 0);

            // The four samples are the top, the head, and two points 0.08 units either side of
            // their midpoint. Each is projected to nullable screen coordinates.
            var pts = new[]
            {
                top, head,
                (top + head) / 2 - chinToTop * 0.08f,
                (top + head) / 2 + chinToTop * 0.08f,
            }.Select(p => SceneCamera.Project(pose, aspect, p)).ToArray();

            // A row counts as inside only if every sample projected and lies within the safe
            // margins. For example, with Left and Right at 0.05, X must lie between 0.05 and 0.95.
            bool inSafe = pts.All(q => q is { } v
                && v.X >= safe.Left && v.X <= 1 - safe.Right
                && v.Y >= safe.Top && v.Y <= 1 - safe.Bottom);
            // The horizontal extent uses only samples that projected, and becomes NaN when none
            // did.
            float left = pts.Where(q => q != null).Select(q => q!.Value.X).DefaultIfEmpty(float.NaN).Min();
            float right = pts.Where(q => q != null).Select(q => q!.Value.X).DefaultIfEmpty(float.NaN).Max();
            var topPt = pts[0] ?? (float.NaN, float.NaN);
            var chinPt = pts[1] ?? (float.NaN, float.NaN);
            // The invariant culture keeps a decimal point in every number, and the columns follow
            // the header set when _faceLog is created. The cut actor is empty when the frame has
            // no camera.
            _faceLog.Add(string.Create(inv,
                $"{t:0.0000},{frame.Camera?.ActorId ?? ""},{id},{topPt.X:0.0000},{topPt.Y:0.0000},{chinPt.X:0.0000},{chinPt.Y:0.0000},{left:0.0000},{right:0.0000},{(inSafe ? 1 : 0)}"));
        }

    }

    /// <summary>
    /// 開いている場面を動画に書き出す。出力の形・長さ・検査の有無は環境変数で決める。
    /// ATOI_EXPORT_REPEAT が 2 以上なら同じ書き出しを繰り返し、1 回目と画素の検査値を比べる。
    /// </summary>
    private async Task ExportCheckAsync()
    {
        Log("[Export] ===== 動画の書き出し 開始 =====");
        // The watch reset here is paired with EdgeWatchSummary at the end, so the summary only
        // covers this export.
        EdgeWatchReset();
        var inv = CultureInfo.InvariantCulture;
        string sceneId = Env("ATOI_SCENE", "demo_narrated");
        Log("[Export] 起動直後：" + ProcessMemory.Describe());
        var swOpen = Stopwatch.StartNew();
        if (!await OpenSceneAsync(sceneId))
        {
            Log("[Export] NG 場面を開けなかった: " + StatusLabel.Text);
            return;
        }
        Log($"[Export] 場面を開いた {swOpen.Elapsed.TotalSeconds:0.0}秒（衣服 {string.Join("+", _garments)}・{ModeLabel}）：{ProcessMemory.Describe()}");
        // Audio and the running flag are stopped before any frames are rendered for export.
        PauseAudio();
        _running = false;

        string aspect = Env("ATOI_EXPORT_ASPECT", "9:16");
        int shortSide = int.Parse(Env("ATOI_EXPORT_H", "1080"), inv);
        // The number is the short side. With 1080, "16:9" gives 1920×1080 and any other value,
        // including "9:16", gives 1080×1920. Integer division truncates, so 1000 gives 1777.
        var (w, h) = aspect switch
        {
            "1:1" => (shortSide, shortSide),
            "16:9" => (shortSide * 16 / 9, shortSide),
            _ => (shortSide, shortSide * 16 / 9),
        };
        var o = new VideoExportOptions
        {
            Width = w,
            Height = h,
            Fps = int.Parse(Env("ATOI_EXPORT_FPS", "30"), inv),
            FromSeconds = double.Parse(Env("ATOI_EXPORT_FROM", "0"), inv),
        };
        // The end time can never exceed the scene length, and it defaults to that length.
        o.ToSeconds = Math.Min(_player.LengthSeconds, double.Parse(Env("ATOI_EXPORT_TO", _player.LengthSeconds.ToString(inv)), inv));
        // Each flag is on only when its variable is exactly "1".
        o.Watermark = Env("ATOI_EXPORT_WATERMARK", "1") == "1";
        o.WithAudio = Env("ATOI_EXPORT_AUDIO", "1") == "1";
        o.GreenBack = Env("ATOI_EXPORT_GREEN", "0") == "1";
        o.VideoBitrate = VideoExportOptions.BitrateFor(shortSide);
        o.DoubleTickCheckEvery = int.Parse(Env("ATOI_EXPORT_DOUBLE_TICK_CHECK", "0"), inv);
        string dump = Env("ATOI_EXPORT_DUMP_FRAMES", "");
        // A comma list of frame indices such as "0,30,60". An empty value disables dumping, and a
        // non-integer entry throws.
        o.DumpFrames = dump is { Length: > 0 }
            ? dump.Split(',').Select(x => int.Parse(x, inv)).ToHashSet()
            : null;
        o.VideoSegments = BuildExportVideoSegments();
        Log("[Export] 動画のスライドの区間：" + (o.VideoSegments is { } segs
            ? string.Join("・", segs.Select(x => string.Create(inv,
                $"{x.SlideIndex} 枚目 {x.Label} {x.Start:0.000}〜{x.End:0.000} 秒・音 {(x.Audio ? x.Volume.ToString("0.##", inv) : "なし")}")))
            : ExportVideoOff ? "入れない（ATOI_EXPORT_VIDEO=0）" : "無し"));
        o.Captions = await BuildCaptionOverlayAsync(o.Width, o.Height);
        string lipLead = Env("ATOI_EXPORT_LIP_LEAD_MS", "");
        // The value is given in milliseconds. Without it, the lead is one frame, which is about 33
        // ms at 30 fps.
        o.LipsyncLeadSeconds = lipLead is { Length: > 0 } ? double.Parse(lipLead, inv) / 1000 : 1.0 / o.Fps;
        int repeat = int.Parse(Env("ATOI_EXPORT_REPEAT", "1"), inv);

        string dir;
        try
        {
            string outDir = Env("ATOI_EXPORT_OUT", "");
            // A given folder is created if missing; otherwise a fresh folder is made. Any failure
            // is logged and ends the export before audio is prepared.
            dir = outDir is { Length: > 0 } ? Directory.CreateDirectory(outDir).FullName : FreshShotDirectory("atoi_demo_export");
        }
        catch (Exception ex)
        {
            Log("[Export] NG 出力先を作れない（" + ex.Message + "）。サンドボックスの外（$TMPDIR の外）は書けない");
            return;
        }

        // Audio and the frame source are prepared once and shared by every run.
        short[] pcm = await PrepareExportAudioAsync(o, sceneId);
        SetupExportHold(o, dir);
        var source = new ExportFrameSource(this) { LipsyncLeadSeconds = o.LipsyncLeadSeconds };
        _cameraFollowsScene = true;
        List<ulong>? firstHashes = null;
        for (int run = 1; run <= repeat; run++)
        {
            // Each run gets its own encoder, which the finally block disposes.
            var encoder = VideoEncoders.Create();
            if (encoder == null)
            {
                Log("[Export] NG この OS のエンコーダが登録されていない");
                return;
            }
            // For example "9x16_1080p_run2", which keeps each run's files apart in one folder.
            string tag = $"{aspect.Replace(':', 'x')}_{shortSide}p_run{run}";
            o.OutputPath = Path.Combine(dir, "export_" + tag + ".mp4");
            o.ThumbnailPath = Path.Combine(dir, "thumb_" + tag + ".png");
            if (o.DumpFrames != null)
            {
                o.DumpDir = Directory.CreateDirectory(Path.Combine(dir, "dump_" + tag)).FullName;
            }
            // The truth file is written only during the first run.
            source.Truth = run == 1 && Env("ATOI_EXPORT_TRUTH", "0") == "1"
                ? new StreamWriter(Path.Combine(dir, "truth.jsonl"))
                : null;
            _lastCut = null;
            // The header line is counted in the list, which is why the later row counts subtract
            // one.
            _faceLog = Environment.GetEnvironmentVariable("ATOI_FACE_LOG") == "1"
                ? new List<string> { "t_s,cut_actor,actor,top_x,top_y,chin_x,chin_y,min_x,max_x,in" }
                : null;
            _camTrace = CameraTraceOn ? new List<string> { CameraTraceHeader } : null;
            Log($"[Export] {run}/{repeat}：{w}×{h}・{o.Fps}fps・{o.FromSeconds:0.##}〜{o.ToSeconds:0.##}秒・透かし {(o.Watermark ? "入" : "切")}・音声 {(pcm != null ? "有" : "無")}・口の前倒し {o.LipsyncLeadSeconds * 1000:0}ms・グリーンバック {(o.GreenBack ? "入" : "切")}・{encoder.Name} → {o.OutputPath}");
            StopVideoNow("書き出し");
            // The finally block resumes the frame loop even if the export throws.
            PauseFrameLoop();
            VideoExporter.Outcome outcome;
            try
            {
                ProcessMemory.Activity = "書き出し";
                outcome = await VideoExporter.ExportAsync(o, source, encoder, pcm, null, CancellationToken.None, Log);
            }
            finally
            {
                ResumeFrameLoop();
                encoder.Dispose();
                if (source.Truth is { } truth)
                {
                    truth.Dispose();
                    source.Truth = null;
                    Log("[Export] 正解（骨と表情）を " + dir + "/truth.jsonl に");
                }
            }
            // A failed run ends the whole method, so later runs and the closing summary are
            // skipped.
            if (!outcome.Ok || outcome.Stats == null)
            {
                Log("[Export] NG " + outcome.Message);
                return;
            }
            var st = outcome.Stats;
            Log("[Export] " + outcome.Message);
            LogExportStats(o, st);
            if (st.DoubleTickChecked > 0)
            {
                Log($"[Export] 2 回描く検査：{st.DoubleTickChecked} 回のうち画素が変わった {st.DoubleTickChanged} 回");
            }
            if (_faceLog is { } fl)
            {
                await File.WriteAllLinesAsync(Path.Combine(dir, "faces_" + tag + ".csv"), fl);
                Log($"[Export] 顔の点（決まり.md「9:16 の全員のカットを詰める」）を faces_{tag}.csv に {fl.Count - 1} 行");
                _faceLog = null;
            }
            if (_camTrace is { } ct)
            {
                await File.WriteAllLinesAsync(Path.Combine(dir, "camera_" + tag + ".csv"), ct);
                Log($"[Export] カメラの毎コマを camera_{tag}.csv に {ct.Count - 1} 行");
                _camTrace = null;
            }
            // A frame with no matching entry in the video frame log gets -1 in video_frame.
            var vfl = st.VideoFrameLog;
            await File.WriteAllLinesAsync(Path.Combine(dir, "frames_" + tag + ".csv"),
                new[] { "index,t_s,hash,mouth,video_frame" }.Concat(st.FrameLog.Select((f, k) => string.Create(inv,
                    $"{f.Item1},{f.Item2:0.0000},{f.Item3:X16},{f.Item4:0.0000},{(vfl != null && k < vfl.Count ? vfl[k] : -1)}"))));
            var hashes = st.FrameLog.Select(f => f.Item3).ToList();
            if (firstHashes == null)
            {
                firstHashes = hashes;
            }
            else
            {
                // Hashes are compared pairwise up to the shorter run. A full match also requires
                // both runs to have the same number of frames.
                int same = hashes.Zip(firstHashes, (a, b) => a == b ? 1 : 0).Sum();
                bool allSame = same == hashes.Count && hashes.Count == firstHashes.Count;
                Log($"[Export] 決定性（1 回目と {run} 回目の画素の検査値）：一致 {same}／{Math.Min(hashes.Count, firstHashes.Count)} フレーム{(allSame ? "（全フレーム一致）" : "（NG 差がある）")}");
            }
        }
        if (SkirtGapWhy)
        {
            await SkinShowWhyAsync();
        }
        LogDoorTrace("書き出し");
        await Task.Delay(1500);
        EdgeWatchSummary("書き出し");
        Log("[Export] ===== 動画の書き出し 終了 =====");
    }

    /// <summary>ATOI_EXPORT_VIDEO=0 なら、動画のスライドを書き出しに入れない。</summary>
    private static bool ExportVideoOff => Environment.GetEnvironmentVariable("ATOI_EXPORT_VIDEO") == "0";

    /// <summary>書き出しに入れる動画のスライドの区間。入れるものが無ければ null。</summary>
    private List<ExportVideoSegment>? BuildExportVideoSegments()
    {
        // Segments are left out when disabled, when clip readers are unavailable, when there is no
        // non-empty slide plate, or when no scene id is recorded for video.
        if (ExportVideoOff || !VideoClipReaders.Available) return null;
        var plate = _slidePlate;
        if (plate == null || plate.Count <= 0 || _openedSceneIdForVideo.Length == 0) return null;
        // Only cues with a start time and a positive duration are kept, ordered by start time.
        var segs = plate.Cues
            .Where(c => c.Video?.Start != null && c.Video.Duration > 0)
            .Select(c => new ExportVideoSegment(c.Index, VideoPath(c), Path.GetFileName(c.Video!.File),
                c.Video.Start!.Value, c.Video.Duration, c.Video.Audio, c.Video.Volume))
            .OrderBy(s => s.Start)
            .ToList();
        return segs.Count > 0 ? segs : null;
    }

    /// <summary>書き出しの見積もりに出す、動画のスライドについての 1 行。動画のスライドが無ければ null。</summary>
    private string? ExportVideoEstimateLine()
    {
        // No line is produced when no cue has video. Cues that have video but yield no segments
        // produce the not-included message.
        if (_slidePlate == null || !_slidePlate.Cues.Any(c => c.Video != null)) return null;
        var segs = BuildExportVideoSegments();
        if (segs == null) return Str.Export_VideoSlidesNotIncluded;
        return Str.Export_VideoSlidesIncluded(segs.Count, segs.Sum(s => s.Duration));
    }

    /// <summary>
    /// ATOI_EXPORT_HOLD のフレーム（"0,30,60" のようなカンマ区切り）で書き出しを止め、その時の画を dir に
    /// 残してから続ける。空なら止めない。
    /// </summary>
    private void SetupExportHold(VideoExportOptions o, string dir)
    {
        var inv = CultureInfo.InvariantCulture;
        string hold = Env("ATOI_EXPORT_HOLD", "");
        if (hold.Length == 0) { o.HoldFrames = null; o.OnHoldAsync = null; return; }
        o.HoldFrames = hold.Split(',').Select(x => int.Parse(x, inv)).ToHashSet();
        o.OnHoldAsync = async (frame, t) =>
        {
            var path = await ScreenShotAsync(Path.Combine(dir, string.Create(inv, $"hold_{frame:D5}.png")));
            Log(string.Create(inv, $"[Export] {frame} フレーム（{t:0.000} 秒）で止めた：{(path is null ? "画を撮れない" : Path.GetFileName(path))}"));
        };
    }

    /// <summary>扉の計測（扉の開きを 1 行ずつ）を label を付けてログに出し、空にする。</summary>
    private void LogDoorTrace(string label)
    {
        if (_doorTrace is not { Count: > 0 } rows) { Log($"[Door] {label}：扉の計測なし"); return; }
        Log($"[Door] {label}：扉の計測 {rows.Count} 行");
        foreach (var r in rows) Log("[Door] " + r);
        rows.Clear();
    }

    /// <summary>止めている表情の重みを、対象の役者（無ければ主役）の体に毎コマかけ直す。</summary>
    private void ApplyExprHold()
    {
        // Nothing is applied without a hold or when the target has no body.
        var target = _exprTarget ?? _scene;
        if (_exprHold is not { } hold || !target.HasBody) return;
        foreach (var (name, weight) in hold)
        {
            FaceMorphWeights.Set(target.BodyModel, target.MorphNames, name, weight);
        }
    }

    internal bool FaceVisitOn => _faceVisit != null;

    internal string? FaceVisitSceneForCheck => _faceVisit?.Scene;

    internal string? FaceVisitFaceForCheck => _faceVisit?.FaceId;

    internal string FirstActorFaceForCheck => _faceId;

    /// <summary>
    /// A button is listed only if it is visible itself and ChromeCheck.ChainVisible also holds for
    /// it.
    /// </summary>
    internal IReadOnlyList<Button> FaceVisitButtonsForCheck =>
        _faceVisitButtons.Where(b => b.IsVisible && ChromeCheck.ChainVisible(b)).ToList();
}
