/*
 * Turns one timeline video segment into a stream of RGBA frames at export size, one for each
 * export frame index in [First, Last). Plan builds feeds sorted by start time and drops any that
 * have no frames in range. Start runs Produce on the thread pool. Produce decodes frames, scales
 * them into a fitted rectangle and writes them into a three-slot bounded channel, blocking while
 * it is full. The consumer calls TakeAsync with consecutive indices from First and hands buffers
 * back through Return so Rent can reuse them. A segment that cannot be read marks the feed Failed,
 * and TakeAsync then yields null.
 */
using System.Diagnostics;
using System.Globalization;
using System.Threading.Channels;
using NorroRia.Media;
using NorroRia.Localization;

// 動画の区間（Web の mediaSegmentsForPackage に出るもの：3D のほかに、動画の使える部分）の中身を、コマごとに持ち出して渡す。

namespace NorroRia.Motion
{
    /// <summary>書き出した動画の区間（コマごとに持ち出して渡すもの）。</summary>
    /// <param name="SlideIndex">頁（slides）の場所の番号。</param>
    /// <param name="Path">動画ファイルの道。</param>
    /// <param name="Label">場面の名前。</param>
    /// <param name="Start">動画の場面の始まりの時（秒）。</param>
    /// <param name="Duration">場面の長さ（秒）＝ duration_s。</param>
    /// <param name="Audio">この場面の音を使うか。</param>
    /// <param name="Volume">音の大きさ。</param>
    public sealed record ExportVideoSegment(int SlideIndex, string Path, string Label, double Start, double Duration,
                                            bool Audio, double Volume)
    {
        /// <summary>
        /// End is exclusive, in the same seconds as Start.
        /// </summary>
        public double End => Start + Duration;
    }

    /// <summary>区間の動画のコマの読みと用意。用意する所と、渡すのを待つ所を分ける。
    /// 用意する所はスレッドプールの 1 本で動かす（置いておく所（3 枚）に空きがあれば、渡すのを待たずに進む）。</summary>
    internal sealed class ExportVideoFeed : IDisposable
    {
        /// <summary>
        /// The bounded channel lets the producer run at most three frames ahead of the consumer,
        /// which caps the memory held in flight.
        /// </summary>
        private const int QueueDepth = 3;  // 置いておく所は 3 枚。
        public const double PreopenSeconds = 2d;

        private readonly int _w, _h, _fps;               // 差し込む大きさ＝全部の頁と同じ大きさ
        public ExportVideoSegment Segment { get; }
        /// <summary>区間の最初のコマ（書き出しのコマの番号）。</summary>
        public int First { get; }
        public int Last => _last;                         // 区間の終わりのコマ（含まない）
        public bool Started => _task != null;
        public bool Failed { get; private set; }          // 読めない
        public string? FailReason { get; private set; }

        private int _last;
        private readonly double _from;                    // 書き出しの始め（秒）
        private readonly (byte R, byte G, byte B) _bar;   // まわりの帯の色（緑か黒）
        private readonly Channel<(int Frame, byte[] Rgba, int Key)> _ch;
        private Task? _task;
        /// <summary>
        /// Buffers handed back by the consumer wait here for Rent; both threads touch it, so every
        /// access locks _gate.
        /// </summary>
        private readonly Stack<byte[]> _pool = new();
        private readonly object _gate = new();
        private readonly CancellationTokenSource _cts = new();
        private (int X, int Y, int W, int H) _rect;       // 動画を収める四角
        public int Produced { get; private set; }
        public List<string> Notes { get; } = new();     // 場面ごとの知らせ
        public List<string> LogLines { get; } = new();  // 記録に残す行
        /// <summary>
        /// Locks because Produce adds lines from its pool thread.
        /// </summary>
        private void Note(string s) { lock (_gate) LogLines.Add(s); }

        public ExportVideoFeed(ExportVideoSegment seg, int width, int height, int fps, double fromSeconds, int frames, bool greenBack)
        {
            Segment = seg; _w = width; _h = height; _fps = fps;
            _from = fromSeconds;
            _bar = greenBack ? ((byte)0, (byte)255, (byte)0) : ((byte)0, (byte)0, (byte)0);   // まわりの帯
            // 区間の始まりと終わりのコマ（書き出しのコマの番号）
            First = Math.Clamp((int)Math.Ceiling((seg.Start - fromSeconds) * fps - 1e-6), 0, frames);
            // Clamping the lower bound to First makes an out-of-range segment come out as Last ==
            // First, which Plan discards.
            _last = Math.Clamp((int)Math.Ceiling((seg.End - fromSeconds) * fps - 1e-6), First, frames);
            // One Produce task writes and one caller of TakeAsync reads, which matches the single
            // reader and writer options.
            _ch = Channel.CreateBounded<(int, byte[], int)>(new BoundedChannelOptions(QueueDepth)
            {
                SingleReader = true, SingleWriter = true
            });
        }

        /// <summary>区間を始まる順に並べ、書き出しの中にコマがあるものだけ残す。</summary>
        public static List<ExportVideoFeed> Plan(IReadOnlyList<ExportVideoSegment>? segments, int width, int height,
                                                 int fps, double fromSeconds, int frames, bool greenBack)
        {
            var list = new List<ExportVideoFeed>();
            if (segments == null) return list;
            foreach (var s in segments.OrderBy(s => s.Start))
            {
                var f = new ExportVideoFeed(s, width, height, fps, fromSeconds, frames, greenBack);
                // Rejected feeds were never started, so Dispose only cancels and completes the
                // channel.
                if (f.Last > f.First) list.Add(f);
                else f.Dispose();
            }
            return list;
        }

        public bool Contains(int frameIndex) => frameIndex >= First && frameIndex < Last;

        public void Start()
        {
            // Repeated calls are harmless; TakeAsync relies on this by calling Start every time.
            if (_task != null) return;
            _task = Task.Run(Produce);
        }

        /// <summary>出番のコマを受け取る。順は決まっているので、別のコマが来たら例外。読めなければ null。</summary>
        public async ValueTask<(byte[] Rgba, int Key)?> TakeAsync(int index, CancellationToken ct)
        {
            if (Failed) return null;
            Start();
            while (await _ch.Reader.WaitToReadAsync(ct).ConfigureAwait(true))
            {
                if (_ch.Reader.TryRead(out var it))
                {
                    // Produce writes frames in ascending order from First, so each index in
                    // [First, Last) must be requested in turn; skipping one throws here.
                    if (it.Frame != index)
                        throw new InvalidOperationException($"動画の区間のコマの順が違う（待ったのは {index}、来たのは {it.Frame}）");
                    return (it.Rgba, it.Key);
                }
            }
            // If Produce failed after sending frames, its task is faulted and the original
            // exception is rethrown here.
            if (_task is { IsFaulted: true } t) throw t.Exception!.GetBaseException();
            // The channel closed early without a recorded failure, for example after cancellation,
            // so the feed is marked short; a reason set earlier by Fail is kept.
            if (!Failed)
            {
                Failed = true;
                FailReason ??= "コマが足りない";
            }
            return null;  // 読み切れなかった印
        }

        /// <summary>
        /// Buffers from the pool are not repainted, since every frame of this feed is copied into
        /// the same _rect.
        /// </summary>
        public void Return(byte[] rgba) { lock (_gate) _pool.Push(rgba); }

        private byte[] Rent()
        {
            lock (_gate) if (_pool.Count > 0) return _pool.Pop();
            // 新しい容れ物はまわりの帯の色で塗っておく。
            var b = new byte[_w * _h * 4];
            VideoFrameFit.Fill(b.AsSpan(), _bar.R, _bar.G, _bar.B);
            return b;
        }

        /// <summary>区間の動画を読み、書き出しの大きさに収めて一枚ずつ渡す。読んだ様子は記録に残す。</summary>
        private void Produce()
        {
            var inv = CultureInfo.InvariantCulture;
            var seg = Segment;
            var ct = _cts.Token;
            var sw = Stopwatch.StartNew();
            var toFrames = new List<double>();   // 元のコマ 1 枚を読むのにかかった時
            var toFit = new List<double>();      // 場所と大きさを直す
            IVideoClipReader? reader = null;
            int readCount = 0;                   // 読めた元のコマの数
            try
            {
                // 区間の最初のコマの時（動画の中の秒）から読み始める
                double from = Math.Max(0, _from + First / (double)_fps - seg.Start);
                try { reader = VideoClipReaders.Open(seg.Path, from); }
                catch (Exception e) { Fail(e.Message); return; }
                var info = reader.Info;
                if (info.Width < 2 || info.Height < 2) { Fail($"大きさ {info.Width}×{info.Height}"); return; }
                _rect = VideoFrameFit.Rect(info.Width, info.Height, _w, _h);  // 置いた所（残りはまわりの帯）
                // raw holds the frame in use and cur receives the one read ahead; they swap
                // instead of copying, so reading ahead never overwrites the current frame.
                var raw = new byte[info.Width * info.Height * 4];
                var cur = new byte[raw.Length];
                var mid = new byte[_rect.W * _rect.H * 4];
                var scaler = VideoFrameFit.UseImageSharp ? null :
                    new VideoFrameFit.Scaler(info.Width, info.Height, _rect.W, _rect.H);  // 大きさを直す仕組み

                double curMoment = 0; bool haveCur = false;
                var swf = Stopwatch.StartNew();
                bool hasMore;
                // Primes cur with the first decoded frame and its time in the clip, curMoment.
                try { hasMore = reader.ReadNext(cur, out curMoment); }
                catch (Exception e) { Fail(e.Message); return; }
                if (!hasMore) { Fail("コマが 1 枚も無い"); return; }
                toFrames.Add(swf.Elapsed.TotalMilliseconds);
                readCount++;
                Note(string.Create(inv, $"[Export] 動画 {seg.SlideIndex} 枚目（{seg.Label}）を開いた：{sw.ElapsedMilliseconds}ms・{info.Note}・"
                    + $"表示 {info.Width}×{info.Height}・回転 {info.Rotation}°・{info.Fps:0.###}fps・長さ {info.DurationSeconds:0.000} 秒（"
                    + $"場面の duration_s {seg.Duration:0.000}）・音 {(info.HasAudio ? "あり" : "なし")}・最初のコマ {curMoment:0.000} 秒（読み始め {from:0.000} 秒）・"
                    + $"収める四角 ({_rect.X},{_rect.Y}) {_rect.W}×{_rect.H}"
                    + $"（{(VideoFrameFit.UseImageSharp ? "ImageSharp" : "C# の双線形")}）"));
                // 本当の長さが duration_s と 0.1 秒より違うときは知らせる。
                if (info.DurationSeconds > 0 && Math.Abs(info.DurationSeconds - seg.Duration) > 0.1)
                {
                    Notes.Add(info.DurationSeconds < seg.Duration
                        ? Str.Export_VideoNoteShorter(seg.Label, info.DurationSeconds, seg.Duration)
                        : Str.Export_VideoNoteLonger(seg.Label, info.DurationSeconds, seg.Duration));
                    Note(string.Create(inv, $"[Export] 動画 {seg.SlideIndex} 枚目：本当の長さ {info.DurationSeconds:0.000} 秒と duration_s {seg.Duration:0.000} 秒が 0.1 秒より違う"));
                }
                // 最初のコマの時から、元の動画でのコマの番号の始まりを出す。
                int fpsSkip = (int)Math.Floor(curMoment * (info.Fps > 0 ? info.Fps : _fps) + 1e-3);
                // swaps starts at −1 because the first swap only moves the primed frame into raw,
                // which gives key = fpsSkip.
                int swaps = -1, lastSent = int.MinValue;
                bool breakSeen = false;
                for (int frame = First; frame < Last; frame++)
                {
                    ct.ThrowIfCancellationRequested();
                    double t = _from + frame / (double)_fps - seg.Start;  // 動画の中で欲しい時
                    // Advances while the read-ahead frame is due by time t, so raw ends up as the
                    // latest frame at or before t; a 15 fps clip at 30 fps export repeats each
                    // frame twice, and a faster clip skips frames.
                    while (hasMore && (!haveCur || curMoment <= t + 1e-6))
                    {
                        (raw, cur) = (cur, raw);
                        double prev = curMoment; haveCur = true; swaps++;
                        swf.Restart();
                        try { hasMore = reader.ReadNext(cur, out curMoment); }
                        catch (Exception e)
                        {
                            // After a read error raw keeps the last good frame, and every
                            // remaining export frame repeats it.
                            hasMore = false;
                            if (!breakSeen)
                            {
                                breakSeen = true;
                                Notes.Add(Str.Export_VideoNoteBroken(seg.Label, prev));
                                Note(string.Create(inv, $"[Export] 動画 {seg.SlideIndex} 枚目：{prev:0.000} 秒の後が読めない（{e.Message}）。その先は最後のコマのまま"));
                            }
                        }
                        if (hasMore) { toFrames.Add(swf.Elapsed.TotalMilliseconds); readCount++; }
                    }
                    // Identifies the source frame and is passed to the consumer with the pixels.
                    int key = fpsSkip + swaps;  // いま使う元のコマの番号
                    var dest = Rent();
                    swf.Restart();
                    // When the key has not changed, mid still holds the scaled image, so only the
                    // copy into dest is done.
                    if (key != lastSent)  // 同じコマはつくり直さない
                    {
                        if (scaler != null) scaler.Resize(raw, mid);
                        else VideoFrameFit.ResizeImageSharp(raw, info.Width, info.Height, mid, _rect.W, _rect.H);
                        lastSent = key;
                    }
                    VideoFrameFit.Blit(mid, _rect, dest, _w);
                    toFit.Add(swf.Elapsed.TotalMilliseconds);
                    // Blocks this pool thread while three frames wait; cancellation ends the wait
                    // with OperationCanceledException, and Dispose completing the channel ends it
                    // with ChannelClosedException, both caught below.
                    _ch.Writer.WriteAsync((frame, dest, key), ct).AsTask().GetAwaiter().GetResult();
                    Produced++;
                }
                Note(string.Create(inv, $"[Export] 動画 {seg.SlideIndex} 枚目：書き出しのコマ {Produced} 枚（{First}〜{Last - 1}）・元のコマを読んだ {readCount} 枚・{StageStat.From("読む", toFrames)}・{StageStat.From("収める", toFit)}"));
            }
            catch (OperationCanceledException) { }
            catch (ChannelClosedException) { }
            catch (Exception e) when (Produced == 0) { Fail(e.Message); }
            catch (Exception e)
            {
                Note($"[Export] 動画 {seg.SlideIndex} 枚目：NG 途中で失敗（{e.Message}）");
                // Once frames have been sent, the error is attached to the channel and the task is
                // faulted by the rethrow, so TakeAsync throws instead of returning null.
                _ch.Writer.TryComplete(e);
                throw;
            }
            finally
            {
                try { reader?.Dispose(); } catch { }
                // Always completes the channel so a waiting TakeAsync wakes; after TryComplete(e)
                // this call does nothing.
                _ch.Writer.TryComplete();
            }
        }

        private void Fail(string why)
        {
            Failed = true;
            FailReason = why;
            // どの動画が、何の理由で読めないかを残す。
            Notes.Add(Str.Export_VideoNoteUnreadable(Segment.Label, why)
                + (Mp4EditList.IsHevc(Mp4EditList.VideoCodec(Segment.Path)) ? Str.Video_HevcHint : ""));
            Note($"[Export] 動画 {Segment.SlideIndex} 枚目（{Segment.Label}）：NG 読めない（{why}）。この区間は 3D の代わりの頁で描く（道 {Segment.Path}）");
        }

        public void Dispose()
        {
            // Cancels first so a blocked write stops, then drops queued frames and waits up to
            // five seconds; task errors are swallowed because they were already logged.
            _cts.Cancel();
            _ch.Writer.TryComplete();
            while (_ch.Reader.TryRead(out _)) { }  // 残ったコマを捨てる
            try { _task?.Wait(5000); } catch { }
            _cts.Dispose();
        }
    }
}
