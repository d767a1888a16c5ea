/*
 * Drives an export in fixed order: it checks size and rate, opens an offscreen capture in the
 * native 3D host, opens the encoder and gives it the sliced audio, then loops over frames. For
 * each frame it either copies a decoded video-slide frame or applies time t to the scene, ticks it
 * and reads the RGBA pixels back into one reused buffer; it then draws captions and then the
 * watermark onto those bytes and hands the buffer to the encoder. The finally block ends the
 * capture, restores the aspect and backdrop and cancels an encoder that is still open, so every
 * early return leaves the source as it was. CaptureStillAsync runs the same capture for a single
 * time and writes a PNG. Stage timings, a checksum per frame and sampled memory peaks go into
 * VideoExportStats, and every result is reported as Ok, Cancelled, Suspended or Failed.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using NorroRia.Media;
using NorroRia.Utilities;
using RbfxMauiHost.Native;
using SixLabors.ImageSharp;

namespace NorroRia.Motion;

/// <summary>
/// Everything except the UI page: the 3D host → the encoder → the mp4. The page builds the options.
///
/// The frame gets here as a byte[] from CaptureReadRgba, not an Image.
/// </summary>
internal static class VideoExporter
{
    /// <summary>
    /// Both entry points and FailOrSuspendedAsync return this same text whenever an export stops
    /// because the app went to the background.
    /// </summary>
    public const string SuspendedMessage = "アプリが裏へ回ったので中止した（書き出しの間はこの画面を開いたままにする）";

    /// <summary>
    /// Returns an Outcome instead of throwing. Cancellation becomes Cancelled. A set Suspended
    /// flag, or a SuspendCount that has changed since the start, becomes Suspended. Anything else
    /// becomes Failed. pcm is cut to the From to To span with AudioMixdown.Slice before it reaches
    /// the encoder.
    /// </summary>
    public static async Task<Outcome> ExportAsync(
        VideoExportOptions o,
        IExportFrameSource source,
        IVideoEncoder encoder,
        short[]? pcm,
        IProgress<double>? progress,
        CancellationToken ct,
        Action<string> log)
    {
        var total = Stopwatch.StartNew();
        var w = o.Width;
        var h = o.Height;
        var fps = o.Fps;
        // The minimum of 16 also guarantees that the aspect ratio passed later is always a real
        // number.
        if (w < 16 || h < 16 || fps <= 0) return Outcome.Fail("大きさかフレームレートが不正");

        // The span times fps is floored, and the 1e-6 stops floating-point error from dropping a
        // frame on a span that is an exact multiple. Example: 0 to 10 s at 30 fps gives 300 frames
        // at times 0 up to 299/30, so the end time itself is never rendered.
        var frames = (int)Math.Floor((o.ToSeconds - o.FromSeconds) * fps + 1e-6);
        if (frames <= 0) return Outcome.Fail("長さが 0 以下");

        // There is one list per stage, filled only on 3D frames, so each StageStat covers only
        // frames that went through that stage. encMs also gets entries from video frames.
        var applyMs = new List<double>(frames);
        var renderMs = new List<double>(frames);
        var readMs = new List<double>(frames);
        var wmMs = new List<double>(frames);
        var encMs = new List<double>(frames);
        var capMs = new List<double>(frames);
        // capLog records only changes: a new entry is added when the caption line differs from the
        // last one recorded.
        var capLog = new List<(int frame, double t, int line)>();
        var frameLog = new List<(int frame, double t, ulong hash, double weight)>(frames);
        // Memory is read here, on every 30th frame and after the encoder closes, so this is a
        // sampled peak.
        double peakMb = ProcessMemory.Read().MB;
        var captureBegun = false;
        var encoderBegun = false;
        // dtChecked counts the double-render comparisons that ran; dtChanged counts those whose
        // second render differed.
        var dtChecked = 0;
        var dtChanged = 0;
        double setupSec = 0;
        double b;

        // This is the baseline for FailOrSuspendedAsync. A count that has moved shows a trip to
        // the background even if the app is in front again when a failure is seen.
        var suspendAtStart = source.SuspendCount;

        // Slides that are .mp4 are decoded here and taken where they fall in the timeline, rather than
        // becoming a single 3D frame.
        var feeds = ExportVideoFeed.Plan(o.VideoSegments, w, h, fps, o.FromSeconds, frames, o.GreenBack);
        var videoMs = new List<double>();
        // videoLog stays null when there are no video slides, so the stats then carry no per-frame
        // source list.
        var videoLog = feeds.Count > 0 ? new List<int>(frames) : null; // per-frame: source frame of the video / -1 for 3D

        try
        {
            if (feeds.Count > 0)
                log($"[Export] 動画のスライド {feeds.Count} 本を入れる：" +
                    string.Join("・", feeds.Select(f => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{f.Segment.SlideIndex} 枚目 {f.Segment.Label} {f.Segment.Start:0.000}〜{f.Segment.End:0.000} 秒＝コマ {f.First}〜{f.Last - 1}"))));

            // Green-back clears to opaque green and passes 1u as the last argument; otherwise it
            // clears to opaque black with 0u. The target has the export's size, not the screen's.
            var cb = o.GreenBack
                ? RbfxBridge.CaptureBegin(w, h, 0f, 1f, 0f, 1f, 1u)
                : RbfxBridge.CaptureBegin(w, h, 0f, 0f, 0f, 1f, 0u);
            if (cb != RbfxApiResult.Ok)
                return Outcome.Fail($"描画先を作れない（{cb}：{RbfxBridge.GetLastError()}）");
            captureBegun = true;

            // The finally block passes null to undo this, but only if the capture began.
            source.SetFrameAspect(w > 0 && h > 0 ? (float)w / h : null);
            if (o.GreenBack) source.SetBackdropVisible(false); // the page's dark backdrop is in shot

            encoder.Log = log;
            // Only pass audio if there is any — a silent track is not a saved track.
            var wa = o.WithAudio && pcm is { Length: > 0 };
            // Audio is fixed at 48000 Hz, 1 channel. The log below divides by 48000 to get seconds
            // on the same basis.
            var be = await encoder.BeginAsync(o.OutputPath, w, h, fps, wa, 48000, 1, o.VideoBitrate, ct);
            if (!be.Ok) return Outcome.Fail("エンコーダを開けない：" + be.Error);
            encoderBegun = true;

            if (wa)
            {
                // Only the asked span.
                pcm = AudioMixdown.Slice(pcm!, o.FromSeconds, o.ToSeconds);
                log($"[Export] 音声：{o.FromSeconds:0.##}〜{o.ToSeconds:0.##}秒を切り出し {pcm.Length / 48000d:0.00}秒");
                // All audio is handed over in one call, before any video frame.
                var ba = await encoder.AddAudioAsync(pcm, ct);
                if (!ba.Ok) return Outcome.Fail("音声を渡せない：" + ba.Error);
            }

            // The stamp is made once, not per frame — it belongs to the output, not to the scene.
            var wm = o.Watermark
                ? await Watermark.CreateAsync(w, h, 0.15, 0.6f)
                : null;
            if (wm != null) log($"[Export] 透かし：{wm.Source} {wm.Width}×{wm.Height} 左上 ({wm.Position.X},{wm.Position.Y})");

            // The caption is a second texture drawn onto the same bytes as the watermark, and its
            // rows are clipped to the frame — so its size is checked against this export's here.
            var caps = o.Captions;
            // A caption set built for another size fails the export before anything is rendered.
            if (caps != null && (caps.FrameWidth != w || caps.FrameHeight != h))
                return Outcome.Fail($"字幕の大きさ {caps.FrameWidth}×{caps.FrameHeight} が書き出し {w}×{h} と違う");
            if (caps != null) log($"[Export] 字幕：{caps.Style}・{caps.Items.Count} 枚（作り置き {caps.BuildMs:0}ms）");

            // One RGBA buffer of w*h*4 bytes is overwritten every frame; at 1920×1080 that is
            // 8,294,400 bytes. check gets its own buffer only when checks are on.
            var buffer = new byte[w * h * 4];
            var check = o.DoubleTickCheckEvery > 0 ? new byte[w * h * 4] : null;
            // setupSec covers everything up to here, including opening the encoder and passing the
            // audio.
            setupSec = total.Elapsed.TotalSeconds;
            // dt is always one frame, whatever the wall time, so the scene moves in equal steps.
            var dt = 1.0 / fps;

            var i = 0;
            // i is incremented at the end of both paths. The video path increments and continues,
            // which skips the 3D path.
            while (i < frames)
            {
                // Cancellation throws into the catch that returns Cancelled. Suspension is checked
                // once per frame, before any rendering.
                ct.ThrowIfCancellationRequested();
                if (source.Suspended)
                    return new Outcome(false, SuspendedMessage, null, OutcomeKind.Suspended);
                // t comes from i rather than a running sum, so frame times never drift.
                var t = o.FromSeconds + i / (double)fps;

                // Open the decoder a little ahead of the slide, so its first frame is ready when
                // the slide comes round.
                foreach (var f in feeds)
                    if (!f.Started && t >= f.Segment.Start - 2.0) f.Start();
                // The first feed that covers frame i and is not marked Failed supplies the frame.
                // A failed feed is skipped and the frame is drawn by the 3D path.
                var feed = feeds.FirstOrDefault(f => f.Contains(i) && !f.Failed);
                byte[]? buf3 = null;
                if (feed != null)
                {
                    var v0 = Stopwatch.GetTimestamp();
                    // A null result means no video frame is available for i; the code logs this
                    // and falls through to render this frame in 3D.
                    var vf = await feed.TakeAsync(i, ct);
                    if (vf != null)
                    {
                        var (bytes, coded) = vf.Value;
                        // The decoded bytes are copied into the shared buffer and returned to the
                        // feed at once. Captions and the watermark then change only buffer, never
                        // the feed's array.
                        Buffer.BlockCopy(bytes, 0, buffer, 0, buffer.Length);
                        feed.Return(bytes);
                        videoMs.Add(Ms(v0, Stopwatch.GetTimestamp()));
                        videoLog?.Add(coded);
                        // The hash is taken before the overlays, as on the 3D path, so frameLog
                        // compares raw pictures. The weight is logged as 0 on video frames.
                        var vhash = Checksum(buffer);

                        // Even on a video frame, so the IDs can be sought without decoding the plan again.
                        if (o.DumpFrames is { } dump && o.DumpDir is { } dd && dump.Contains(i))
                            SaveThumbnail(buffer, w, h, Path.Combine(dd, $"f{i:D4}.png"), log);
                        if (caps != null)
                        {
                            var line = caps.Apply(buffer, t);
                            if (capLog.Count == 0 || capLog[^1].line != line) capLog.Add((i, t, line));
                        }
                        wm?.Apply(buffer, w, h);
                        if (i == 0 && o.ThumbnailPath is { Length: > 0 } vtp) SaveThumbnail(buffer, w, h, vtp, log);
                        var v1 = Stopwatch.GetTimestamp();
                        var ve = await encoder.AddFrameAsync(buffer, i, ct);
                        if (!ve.Ok) return await FailOrSuspendedAsync(source, suspendAtStart, $"エンコードに失敗（フレーム {i}）：{ve.Error}");
                        encMs.Add(Ms(v1, Stopwatch.GetTimestamp()));
                        frameLog.Add((i, t, vhash, 0));

                        // Every 10th frame yields so other queued work can run. Every 30th frame
                        // samples memory and reports i/frames; frame 150 of 300 reports 0.5.
                        if (i % 10 == 9) await Task.Yield();
                        if (i % 30 == 0)
                        {
                            peakMb = Math.Max(peakMb, ProcessMemory.Read().MB);
                            progress?.Report((double)i / frames);
                        }
                        i++;
                        continue;
                    }
                    log($"[Export] 動画 {feed.Segment.SlideIndex} 枚目は読めないので、コマ {i}〜{feed.Last - 1} は 3D の代わりの頁で描く（{feed.FailReason}）");
                }
                // -1 marks a 3D frame in videoLog, including a frame that fell back from a video
                // that could not be read.
                videoLog?.Add(-1);

                var a0 = Stopwatch.GetTimestamp();
                // Apply sets the scene state for t and Tick renders it. renderMs spans a1 to r0,
                // which is the Tick.
                source.Apply(t);
                var a1 = Stopwatch.GetTimestamp();

                var tk = source.Tick(dt);
                // Tick failures go through FailOrSuspendedAsync because a render can fail as a
                // result of backgrounding.
                if (tk != RbfxApiResult.Ok)
                    return await FailOrSuspendedAsync(source, suspendAtStart, $"描画に失敗（フレーム {i}、{tk}：{RbfxBridge.GetLastError()}）");
                var r0 = Stopwatch.GetTimestamp();

                // Straight from native memory into buffer — not via Image, not reallocated per frame.
                var rr = RbfxBridge.CaptureReadRgba(buffer, out var gw, out var gh);
                // The readback must also report the capture's exact size, or the frame fails here;
                // this failure is not checked for suspension.
                if (rr != RbfxApiResult.Ok || gw != w || gh != h)
                    return Outcome.Fail($"画素を読み戻せない（フレーム {i}、{rr}：{RbfxBridge.GetLastError()}）");
                var r1 = Stopwatch.GetTimestamp();

                // Same call again, again with dt=1/fps. The drain is what a deviation points at, so
                // count it, and say it happened.
                if (check != null && i % o.DoubleTickCheckEvery == 0)
                {
                    if (source.Tick(dt) == RbfxApiResult.Ok &&
                        RbfxBridge.CaptureReadRgba(check, out _, out _) == RbfxApiResult.Ok)
                    {
                        dtChecked++;
                        if (!buffer.AsSpan().SequenceEqual(check))
                        {
                            dtChanged++;
                            // The difference is counted in pixels, not bytes.
                            log($"[Export] 2 回目の描画で画素が変わった：フレーム {i}（t={t:0.000}）差 {CountDiff(buffer, check)} 画素");
                        }
                    }
                }
                var hash = Checksum(buffer);

                // The 3D image only, before the captions.
                if (o.DumpFrames is { } dump2 && o.DumpDir is { } dd2 && dump2.Contains(i))
                    SaveThumbnail(buffer, w, h, Path.Combine(dd2, $"f{i:D4}.png"), log);
                var c0 = Stopwatch.GetTimestamp();
                // Captions go on before the watermark, so the watermark sits on top of them.
                if (caps != null)
                {
                    var line = caps.Apply(buffer, t);
                    if (capLog.Count == 0 || capLog[^1].line != line) capLog.Add((i, t, line));
                }
                var c1 = Stopwatch.GetTimestamp();
                // The stamp sits over the captions and under the encoder.
                wm?.Apply(buffer, w, h);
                var wt1 = Stopwatch.GetTimestamp();

                // The thumbnail is saved after the overlays, so it matches the first encoded
                // frame.
                if (i == 0 && o.ThumbnailPath is { Length: > 0 } tp)
                    SaveThumbnail(buffer, w, h, tp, log);

                var k0 = Stopwatch.GetTimestamp();
                var er = await encoder.AddFrameAsync(buffer, i, ct);
                if (!er.Ok) return await FailOrSuspendedAsync(source, suspendAtStart, $"エンコードに失敗（フレーム {i}）：{er.Error}");
                var k1 = Stopwatch.GetTimestamp();

                // Timings are added only after the encoder accepted the frame.
                applyMs.Add(Ms(a0, a1));
                renderMs.Add(Ms(a1, r0));
                readMs.Add(Ms(r0, r1));
                wmMs.Add(Ms(c1, wt1));
                capMs.Add(Ms(c0, c1));
                encMs.Add(Ms(k0, k1));

                // The hold runs after the frame is encoded, and the loop waits until OnHoldAsync
                // completes.
                if (o.HoldFrames is { } hold && hold.Contains(i) && o.OnHoldAsync != null)
                    await o.OnHoldAsync(i, t);

                // MouthWeight is read after this frame's render.
                frameLog.Add((i, t, hash, source.MouthWeight));

                if (i % 10 == 9) await Task.Yield();
                if (i % 30 == 0)
                {
                    peakMb = Math.Max(peakMb, ProcessMemory.Read().MB);
                    progress?.Report((double)i / frames);
                    // Every 300th frame also logs time and memory; 300 is a multiple of 30, so
                    // this check only runs inside the 30-frame branch.
                    if (i % 300 == 0)
                        log($"[Export] {i}/{frames} フレーム {total.Elapsed.TotalSeconds:0.0}秒：{ProcessMemory.Describe()}");
                }
                i++;
            }

            log($"[Export] {frames} フレームを全部渡した（{total.Elapsed.TotalSeconds:0.0}秒）→ 閉じる");
            var fin = Stopwatch.StartNew();
            // The time to close the encoder is measured on its own as b and reported separately
            // from setup and frames.
            var bv = await encoder.EndAsync(ct);
            b = fin.Elapsed.TotalSeconds;
            if (!bv.Ok) return await FailOrSuspendedAsync(source, suspendAtStart, "書き切れない：" + bv.Error);
            // Clearing the flag stops the finally block from calling Cancel on an encoder that has
            // already closed.
            encoderBegun = false; // EndAsync closed it

            peakMb = Math.Max(peakMb, ProcessMemory.Read().MB);
            // If no file exists, the size is 0.
            var size = File.Exists(o.OutputPath) ? new FileInfo(o.OutputPath).Length : 0L;

            var notes = new List<string>();
            // Each feed's log lines are written after all frames, not mixed in with the frame
            // logs.
            foreach (var f in feeds)
            {
                foreach (var line in f.LogLines) log(line);
                notes.AddRange(f.Notes);
            }

            // The caption and video-frame stats are null when those features were not used.
            var stats = new VideoExportStats(
                frames, total.Elapsed.TotalSeconds, setupSec, b,
                StageStat.From("当てる", applyMs),
                StageStat.From("描く", renderMs),
                StageStat.From("読み戻す", readMs),
                StageStat.From("透かし", wmMs),
                StageStat.From("エンコード", encMs),
                peakMb, size, frameLog, dtChecked, dtChanged,
                caps == null ? null : StageStat.From("字幕", capMs), capLog,
                feeds.Count > 0 ? StageStat.From("動画のコマ", videoMs) : null, videoLog, notes);
            progress?.Report(1.0);
            return new Outcome(true, $"{frames} フレームを {total.Elapsed.TotalSeconds:0.0} 秒で書いた（{size / 1048576.0:0.0}MB）", stats, OutcomeKind.Ok);
        }
        catch (OperationCanceledException)
        {
            // OperationCanceledException thrown from anywhere inside, including encoder and feed
            // calls, becomes Cancelled.
            return new Outcome(false, "中止した", null, OutcomeKind.Cancelled);
        }
        catch (Exception ex)
        {
            return Outcome.Fail("書き出しの途中で失敗：" + ex.Message);
        }
        finally
        {
            // Cleanup order is encoder, feeds, capture, then the source's aspect and backdrop.
            // Exceptions from Cancel are swallowed so the rest still runs.
            if (encoderBegun) { try { encoder.Cancel(); } catch { } }
            foreach (var f in feeds) f.Dispose();
            if (captureBegun) RbfxBridge.CaptureEnd();
            if (captureBegun) source.SetFrameAspect(null);
            if (captureBegun && o.GreenBack) source.SetBackdropVisible(true);
        }
    }

    /// <summary>
    /// One frame at <paramref name="t"/>, to a PNG. No encoder and no pipe — the same capture as the
    /// video loop, stopped before it, so the file is what a video frame at that moment becomes.
    /// </summary>
    public static async Task<Outcome> CaptureStillAsync(
        VideoExportOptions o, IExportFrameSource source,
        double t, string path, Action<string> log)
    {
        var total = Stopwatch.StartNew();
        var w = o.Width;
        var h = o.Height;
        // Only the size is checked here; fps is raised to at least 1 where it is used.
        if (w < 16 || h < 16) return Outcome.Fail("大きさが不正");
        var captureBegun = false;
        try
        {
            // Same guard the video loop does between frames.
            if (source.Suspended) return new Outcome(false, SuspendedMessage, null, OutcomeKind.Suspended);

            var cb = o.GreenBack
                ? RbfxBridge.CaptureBegin(w, h, 0f, 1f, 0f, 1f, 1u)
                : RbfxBridge.CaptureBegin(w, h, 0f, 0f, 0f, 1f, 0u);
            if (cb != RbfxApiResult.Ok)
                return Outcome.Fail($"描画先を作れない（{cb}：{RbfxBridge.GetLastError()}）");
            captureBegun = true;
            source.SetFrameAspect(w > 0 && h > 0 ? (float)w / h : null);
            if (o.GreenBack) source.SetBackdropVisible(false);

            var wm = o.Watermark
                ? await Watermark.CreateAsync(w, h, 0.15, 0.6f)
                : null;

            var buffer = new byte[w * h * 4];
            var t0 = Stopwatch.GetTimestamp();
            var fromVideo = false;
            // This is a one-frame plan that starts at t, so plan frame 0 is time t, and a video
            // slide covering t wins over the 3D scene.
            var stillFeeds = ExportVideoFeed.Plan(o.VideoSegments, w, h, Math.Max(1, o.Fps), t, 1, o.GreenBack);
            try
            {
                var sf = stillFeeds.FirstOrDefault(f => f.Contains(0));
                // There is no token here, so the decode cannot be cancelled.
                if (sf != null && await sf.TakeAsync(0, CancellationToken.None) is { } svf)
                {
                    Buffer.BlockCopy(svf.Rgba, 0, buffer, 0, buffer.Length);
                    fromVideo = true;
                    log($"[Export] 静止画 t={t:0.000} は動画 {sf.Segment.SlideIndex} 枚目（{sf.Segment.Label}）の元のコマ {svf.Key}");
                }
                foreach (var f in stillFeeds)
                    foreach (var line in f.LogLines) log(line);
            }
            finally { foreach (var f in stillFeeds) f.Dispose(); }
            if (!fromVideo)
            {
                source.Apply(t);
                var tk = source.Tick(1.0 / Math.Max(1, o.Fps));
                // Suspended is checked at once, without the short wait used by
                // FailOrSuspendedAsync.
                if (tk != RbfxApiResult.Ok)
                    return source.Suspended
                        ? new Outcome(false, SuspendedMessage, null, OutcomeKind.Suspended)
                        : Outcome.Fail($"描画に失敗（{tk}：{RbfxBridge.GetLastError()}）");
                var rr = RbfxBridge.CaptureReadRgba(buffer, out var gw, out var gh);
                if (rr != RbfxApiResult.Ok || gw != w || gh != h)
                    return Outcome.Fail($"画素を読み戻せない（{rr}：{RbfxBridge.GetLastError()}）");
            }
            var t1 = Stopwatch.GetTimestamp();
            // Captions are applied without the size check that ExportAsync does.
            o.Captions?.Apply(buffer, t);
            wm?.Apply(buffer, w, h);
            var hash = Checksum(buffer);

            // PNG encoding runs on the thread pool. Unlike SaveThumbnail, a failure here fails the
            // capture through the catch.
            await Task.Run(() =>
            {
                using var img = SixLabors.ImageSharp.Image.LoadPixelData<
                    SixLabors.ImageSharp.PixelFormats.Rgba32>(buffer, w, h);
                img.SaveAsPng(path);
            });
            var size = File.Exists(path) ? new FileInfo(path).Length : 0L;
            log($"[Export] 静止画 t={t:0.000}：{w}×{h}・描く＋読む {Ms(t0, t1):0.0}ms・PNG {Stopwatch.GetElapsedTime(t1).TotalMilliseconds:0}ms・{size / 1048576.0:0.00}MB・検査値 {hash:X16} → {path}");

            // The stage lists are empty and the memory peak is NaN because neither was measured;
            // the single frameLog entry holds the hash and weight.
            var stats = new VideoExportStats(
                1, total.Elapsed.TotalSeconds, 0, 0,
                StageStat.From("当てる", new List<double>()), StageStat.From("描く", new List<double>()),
                StageStat.From("読み戻す", new List<double>()),
                StageStat.From("透かし", new List<double>()),
                StageStat.From("エンコード", new List<double>()),
                double.NaN, size, new List<(int, double, ulong, double)> { (0, t, hash, source.MouthWeight) });
            return new Outcome(true, $"静止画を書いた（{w}×{h}・{size / 1048576.0:0.0}MB・{total.Elapsed.TotalSeconds:0.0}秒）", stats, OutcomeKind.Ok);
        }
        catch (Exception ex)
        {
            return Outcome.Fail("静止画の書き出しに失敗：" + ex.Message);
        }
        finally
        {
            if (captureBegun) RbfxBridge.CaptureEnd();
            if (captureBegun) source.SetFrameAspect(null);
            if (captureBegun && o.GreenBack) source.SetBackdropVisible(true);
        }
    }

    /// <summary>
    /// A failure may be the app going to the background: the flag and the counter are given a
    /// short wait to say so before the failure is reported as one.
    /// </summary>
    private static async Task<Outcome> FailOrSuspendedAsync(
        IExportFrameSource source, int suspendAtStart, string message)
    {
        // The loop waits at most 5 × 50 ms, about 250 ms, and stops early once either the flag or
        // the counter signals a suspension.
        for (var i = 0; i < 5 && !source.Suspended && source.SuspendCount == suspendAtStart; i++)
            await Task.Delay(50);
        return source.Suspended || source.SuspendCount != suspendAtStart
            ? new Outcome(false, SuspendedMessage, null, OutcomeKind.Suspended)
            : Outcome.Fail(message);
    }

    /// <summary>
    /// Converts two Stopwatch timestamps into elapsed milliseconds.
    /// </summary>
    private static double Ms(long a, long b) => Stopwatch.GetElapsedTime(a, b).TotalMilliseconds;

    public static ulong Checksum(ReadOnlySpan<byte> data)
    {
        // The bytes are read as 64-bit words in platform byte order. Fewer than 8 trailing bytes
        // form no word and are left out.
        var words = MemoryMarshal.Cast<byte, ulong>(data);
        ulong sum = 0;
        ulong mix = 0;
        for (var i = 0; i < words.Length; i++)
        {
            // The multiply wraps in unchecked arithmetic. The sum does not depend on word order,
            // but adding i in mix does, so moved pixels change the result.
            sum += words[i] * 11400714819323198485UL;
            mix ^= words[i] + (ulong)i;
        }
        // * binds tighter than ^, so only mix is multiplied before the two are combined.
        return sum ^ mix * 13787848793156543929UL;
    }

    private static int CountDiff(byte[] a, byte[] b)
    {
        var n = 0;
        // Only R, G and B are compared; a difference in alpha alone is not counted.
        for (var i = 0; i + 3 < a.Length; i += 4)
            if (a[i] != b[i] || a[i + 1] != b[i + 1] || a[i + 2] != b[i + 2]) n++;
        return n;
    }

    /// <summary>
    /// Used both for the frame-0 thumbnail and for debug frame dumps.
    /// </summary>
    private static void SaveThumbnail(byte[] rgba, int w, int h, string path, Action<string> log)
    {
        // A bad thumbnail must not fail an export that otherwise succeeded.
        try
        {
            using var img = SixLabors.ImageSharp.Image.LoadPixelData<
                SixLabors.ImageSharp.PixelFormats.Rgba32>(rgba, w, h);
            img.SaveAsPng(path);
        }
        catch (Exception ex) { log("[Export] サムネイルを保存できない: " + ex.Message); }
    }

    /// <summary><see cref="Kind"/> says why: SnapshotFrame must tell Suspended apart from every failure.</summary>
    public sealed record Outcome(
        bool Ok, string Message, VideoExportStats? Stats,
        OutcomeKind Kind = OutcomeKind.Failed)
    {
        /// <summary>
        /// Stats is null and Kind defaults to Failed.
        /// </summary>
        public static Outcome Fail(string message) => new(false, message, null);
    }

    /// <summary>
    /// Ok, Cancelled and Suspended are set explicitly at their return sites; Failed is the default.
    /// </summary>
    public enum OutcomeKind { Ok, Cancelled, Suspended, Failed }
}
