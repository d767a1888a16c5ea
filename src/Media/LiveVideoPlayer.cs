/*
 * Plays a clip against a wall clock. A background thread opens a reader at the current position
 * and decodes frames into a short timestamp-ordered queue a few frames ahead, and callers pull the
 * frame due at a position through TryGetFrame. Play, Pause and Seek only change clock state under
 * one lock. A seek bumps a generation counter, so the thread reopens the reader at the new
 * position and drops frames already in flight. Frame buffers are recycled through a pool under a
 * second lock, and the clip's sound is read whole on a task and added to outgoing 16-bit PCM by
 * clock position.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace NorroRia.Media
{
    /// <summary>
    /// 動画を<b>決まった速さで流す</b>部品。
    /// </summary>
    public sealed class LiveVideoPlayer : IDisposable
    {
        /// <summary>
        /// Number of queued frames with timestamps after the clock position that the decode thread
        /// keeps before it waits.
        /// </summary>
        private const int Ahead = 4;
        /// <summary>音は 48kHz に合わせてある。</summary>
        private const int SampleRate = 48000;

        private Action<string>? _log;

        /// <summary>
        /// The clock runs only while this is set; _wantPlay records a Play that came before the
        /// first frame, and MarkReady turns it into _playing.
        /// </summary>
        private bool _playing;
        private bool _wantPlay;
        /// <summary>
        /// While playing, position is _basePos plus seconds since _baseWall; while stopped it is
        /// _basePos alone.
        /// </summary>
        private double _basePos;
        private double _baseWall;
        /// <summary>
        /// Incremented by every Seek; the decode thread compares it with the generation it opened
        /// to know when to reopen.
        /// </summary>
        private long _seekGen;
        /// <summary>
        /// Set when the reader runs out or fails, so the lookahead reads as full and the thread
        /// only waits.
        /// </summary>
        private bool _decodeDone;
        /// <summary>
        /// Frame kept from before a reopen, so TryGetFrame still has a picture while the new queue
        /// is empty.
        /// </summary>
        private byte[]? _hold;
        /// <summary>
        /// One float per output sample frame, scaled by 32767 when mixed; null until LoadAudio
        /// finishes or if it fails.
        /// </summary>
        private float[]? _audio;
        private readonly Thread _thread;
        private volatile bool _disposed;

        /// <summary>
        /// Counters written only by the decode thread.
        /// </summary>
        public int Decoded;
        public int DecodeFails;

        /// <summary>
        /// Seconds from the high-resolution stopwatch counter, the time base for _baseWall and
        /// PosAt.
        /// </summary>
        public static double Wall => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;

        public string Path { get; }
        public int Width { get; }
        public int Height { get; }
        public double Duration { get; private set; }
        public float Volume { get; }
        public bool WantAudio { get; }

        public VideoClipInfo? Info { get; private set; }
        /// <summary>作れない動画になった理由</summary>
        public string? FailReason { get; private set; }
        public bool Failed => FailReason != null;
        /// <summary>初めの 1 枠が出た</summary>
        public bool Ready { get; private set; }
        /// <summary>
        /// NaN until the first open; later reopens after seeks do not change it.
        /// </summary>
        public double OpenMs { get; private set; } = double.NaN;
        public string AudioNote { get; private set; } = "";

        private readonly object _clk = new();
        /// <summary>
        /// Where both locks are held, _fr is taken before _clk.
        /// </summary>
        private readonly object _fr = new();
        /// <summary>
        /// Ascending by timestamp; each buffer is Width×Height×4 bytes of RGBA at output size.
        /// </summary>
        private readonly List<(double Pts, byte[] Rgba)> _frames = [];
        private readonly Stack<byte[]> _pool = new();
        private readonly AutoResetEvent _wake = new(false);
        /// <summary>
        /// Both lists stop growing at 20000 entries.
        /// </summary>
        public readonly List<double> DecodeMs = new();
        public readonly List<double> ReadMs = new();

        public LiveVideoPlayer(string path, double durationSeconds, bool audio, double volume, int width, int height, Action<string>? log)
        {
            Path = path;
            Duration = durationSeconds;
            WantAudio = audio;
            Volume = (float)Math.Clamp(volume, 0, 1);
            Width = width;
            Height = height;
            _log = log;
            _thread = new Thread(DecodeLoop) { IsBackground = true, Name = "live-video", Priority = ThreadPriority.AboveNormal };
            _thread.Start();
            // Sound loads in parallel with the first decode; until it arrives, MixInto adds
            // nothing.
            if (audio) Task.Run(LoadAudio);
        }

        /// <summary>
        /// A throwing logger is ignored so it cannot stop decoding.
        /// </summary>
        private void Log(string s) { try { _log?.Invoke(s); } catch { } }

        public double PosAt(double wall)
        {
            lock (_clk)
            {
                // Example: playing with _basePos 2, _baseWall 100 and wall 101.5 gives 3.5, then
                // clamped to Duration; a wall earlier than _baseWall counts as no time passed.
                return Math.Clamp(_playing ? _basePos + Math.Max(0, wall - _baseWall) : _basePos, 0, Duration);
            }
        }

        public double Position => PosAt(Wall);
        /// <summary>
        /// Also true while a Play is waiting for the first frame.
        /// </summary>
        public bool Playing { get { lock (_clk) return _playing || _wantPlay; } }
        public bool Ended => Ready && PosAt(Wall) >= Duration - 1e-6;

        public void Play()
        {
            lock (_clk)
            {
                if (_playing) return;
                // Play at the end is refused, so the clock never restarts past Duration.
                if (_basePos >= Duration - 1e-6) return;
                // Before any frame is ready, only the wish is stored, and MarkReady starts the
                // clock so the picture and the clock begin together.
                if (Ready)
                {
                    _playing = true;
                    _baseWall = Wall;
                    return;
                }
                _wantPlay = true;
            }
        }

        public void Pause()
        {
            lock (_clk)
            {
                _wantPlay = false;
                if (!_playing) return;
                // Freezes the elapsed time into _basePos so a later Play resumes from here.
                _basePos = Math.Clamp(_basePos + Math.Max(0, Wall - _baseWall), 0, Duration);
                _playing = false;
            }
        }

        public void Seek(double pos)
        {
            lock (_clk)
            {
                bool wasPlaying = _playing || _wantPlay;
                // Clamping to a millisecond short of Duration keeps Play from being refused after
                // a seek to the end.
                _basePos = Math.Clamp(pos, 0, Math.Max(0, Duration - 0.001));
                _playing = false;
                // The play intent is kept as a wish so playback resumes once the new position has
                // a frame.
                _wantPlay = wasPlaying;
                _seekGen++;
                Ready = false;
            }
            // Wakes the decode thread if it is waiting, so the reopen happens at once.
            _wake.Set();
        }

        /// <summary>
        /// Picks the last queued frame at or before pos, with 0.1 ms tolerance, or the first frame
        /// if all are later, or the held frame if the queue is empty. Example: frames at 1.00, 1.04
        /// and 1.08 with pos 1.05 copy the 1.04 frame and, when consume is set, return the 1.00
        /// buffer to the pool.
        /// </summary>
        public bool TryGetFrame(double pos, byte[] dst, out double pts, bool consume = true)
        {
            pts = double.NaN;
            lock (_fr)
            {
                int idx = -1;
                for (int i = 0; i < _frames.Count; i++)
                {
                    if (!(_frames[i].Pts <= pos + 0.0001)) break;
                    idx = i;
                }
                if (idx < 0)
                {
                    if (_frames.Count == 0)
                    {
                        // A held frame is still copied but pts stays NaN, and false comes only
                        // when there is nothing at all to show.
                        if (_hold == null) return false;
                        Buffer.BlockCopy(_hold, 0, dst, 0, Math.Min(dst.Length, _hold.Length));
                        return true;
                    }
                    idx = 0;
                }
                // Once the new queue has frames, the held picture is no longer needed.
                if (_hold != null)
                {
                    _pool.Push(_hold);
                    _hold = null;
                }
                var frame = _frames[idx].Rgba;
                // Copies at most dst's length, so a smaller dst gets only the leading bytes.
                Buffer.BlockCopy(frame, 0, dst, 0, Math.Min(dst.Length, frame.Length));
                pts = _frames[idx].Pts;
                if (consume && idx > 0)
                {
                    for (int i = 0; i < idx; i++) _pool.Push(_frames[i].Rgba);
                    _frames.RemoveRange(0, idx);
                }
            }
            // Consumed frames may leave room, so the decoder is woken to fill ahead.
            _wake.Set();
            return true;
        }

        private void DecodeLoop()
        {
            var inv = CultureInfo.InvariantCulture;
            IVideoClipReader? reader = null;
            long openedGen = -1;
            byte[]? raw = null;
            byte[]? fitted = null;
            VideoFrameFit.Scaler? scaler = null;
            (int X, int Y, int W, int H) rect = default;
            bool direct = false;
            var sw = new Stopwatch();
            try
            {
                while (!_disposed)
                {
                    long gen;
                    double startPos;
                    lock (_clk)
                    {
                        gen = _seekGen;
                        startPos = _basePos;
                    }

                    // Reopens on a new seek generation; the oldest queued frame becomes the held
                    // picture, and the rest go back to the pool.
                    if (gen != openedGen)
                    {
                        var openSw = Stopwatch.StartNew();
                        reader?.Dispose();
                        reader = null;
                        lock (_fr)
                        {
                            if (_frames.Count > 0)
                            {
                                if (_hold != null) _pool.Push(_hold);
                                _hold = _frames[0].Rgba;
                                _frames.RemoveAt(0);
                            }
                            foreach (var fr in _frames) _pool.Push(fr.Rgba);
                            _frames.Clear();
                            _decodeDone = false;
                        }
                        try
                        {
                            reader = VideoClipReaders.OpenLive(Path, startPos, Width, Height);
                        }
                        catch (Exception ex)
                        {
                            FailReason = ex.Message;
                            Log($"[LiveVideo] NG 開けない：{ex.Message}（{System.IO.Path.GetFileName(Path)}）");
                            // A failed open ends the thread for good and sets FailReason, so
                            // Failed turns true.
                            return;
                        }
                        var info = reader.Info;
                        Info = info;
                        if (info.Width < 2 || info.Height < 2)
                        {
                            FailReason = $"大きさ {info.Width}×{info.Height}";
                            return;
                        }
                        // Duration can only shrink to the clip's real length, never grow.
                        if (info.DurationSeconds > 0 && info.DurationSeconds < Duration) Duration = info.DurationSeconds;
                        // Buffers, the fit rectangle and the scaler are rebuilt only when the
                        // source size changes, so reopens of the same clip reuse them.
                        if (raw == null || raw.Length != info.Width * info.Height * 4)
                        {
                            raw = new byte[info.Width * info.Height * 4];
                            rect = VideoFrameFit.Rect(info.Width, info.Height, Width, Height);
                            fitted = new byte[rect.W * rect.H * 4];
                            scaler = new VideoFrameFit.Scaler(info.Width, info.Height, rect.W, rect.H);
                        }
                        // On Windows, when the source already fills the output exactly, the reader
                        // writes straight into a pooled output buffer and skips scaling and
                        // blitting.
                        direct = OperatingSystem.IsWindows() && info.Width == Width && info.Height == Height
                            && rect.X == 0 && rect.Y == 0 && rect.W == Width && rect.H == Height;
                        openedGen = gen;
                        if (double.IsNaN(OpenMs)) OpenMs = openSw.Elapsed.TotalMilliseconds;
                        Log(string.Create(inv,
                            $"[LiveVideo] 開いた：{System.IO.Path.GetFileName(Path)}・{startPos:0.000} 秒から・{openSw.Elapsed.TotalMilliseconds:0} ms・{info.Note}・表示 {info.Width}×{info.Height}・{info.Fps:0.###} fps・長さ {info.DurationSeconds:0.000} 秒（流す {Duration:0.000} 秒）・音 {(info.HasAudio ? "あり" : "なし")}・収める四角 ({rect.X},{rect.Y}) {rect.W}×{rect.H}"));
                    }

                    double pos = Position;
                    int ahead;
                    lock (_fr)
                    {
                        // Drops the oldest frame only once the next one is already 0.3 s behind
                        // the clock, so at least one frame always stays.
                        while (_frames.Count >= 2 && _frames[1].Pts <= pos - 0.3)
                        {
                            _pool.Push(_frames[0].Rgba);
                            _frames.RemoveAt(0);
                        }
                        ahead = 0;
                        foreach (var fr in _frames)
                        {
                            if (fr.Pts > pos) ahead++;
                        }
                        if (_decodeDone) ahead = int.MaxValue;
                    }
                    if (ahead >= Ahead)
                    {
                        // Waits up to 10 ms or until TryGetFrame, Seek or Dispose signals.
                        _wake.WaitOne(10);
                        continue;
                    }

                    byte[]? dst = null;
                    if (direct)
                    {
                        lock (_fr) dst = _pool.Count > 0 ? _pool.Pop() : NewBlack();
                    }
                    sw.Restart();
                    bool ok;
                    double pts;
                    try
                    {
                        // In direct mode the reader fills the output buffer; otherwise it fills
                        // the source-size buffer that is scaled afterwards.
                        ok = reader!.ReadNext(direct ? dst! : raw!, out pts);
                    }
                    catch (Exception ex)
                    {
                        DecodeFails++;
                        Log($"[LiveVideo] 途中で読めない：{ex.Message}（その先は最後のコマのまま）");
                        ok = false;
                        pts = 0;
                    }
                    // A read failure is treated like the end of the clip: no more frames, and the
                    // last one stays on screen.
                    if (!ok)
                    {
                        lock (_fr)
                        {
                            if (direct) _pool.Push(dst!);
                            _decodeDone = true;
                        }
                        // Even with no frame, a pending Play still starts so the clock and sound
                        // run.
                        MarkReady(openedGen);
                        continue;
                    }

                    // ReadMs covers only the read, while ms below also covers scaling and
                    // blitting.
                    if (ReadMs.Count < 20000) ReadMs.Add(sw.Elapsed.TotalMilliseconds);
                    if (!direct)
                    {
                        lock (_fr) dst = _pool.Count > 0 ? _pool.Pop() : NewBlack();
                        scaler!.Resize(raw!, fitted!);
                        VideoFrameFit.Blit(fitted!, rect, dst, Width);
                    }
                    double ms = sw.Elapsed.TotalMilliseconds;
                    lock (_fr)
                    {
                        lock (_clk)
                        {
                            // A seek arrived during decoding; the frame is discarded, and the loop
                            // reopens at the new position.
                            if (_seekGen != openedGen)
                            {
                                _pool.Push(dst!);
                                continue;
                            }
                        }
                        // Frames up to the start position replace one another, so only the newest
                        // of them stays. Example: reopening at 5.0 and decoding 4.90 then 4.95
                        // keeps only 4.95.
                        while (_frames.Count > 0 && _frames[^1].Pts <= startPos + 0.0001 && pts <= startPos + 0.0001)
                        {
                            _pool.Push(_frames[^1].Rgba);
                            _frames.RemoveAt(_frames.Count - 1);
                        }
                        _frames.Add((pts, dst!));
                    }
                    Decoded++;
                    if (DecodeMs.Count < 20000) DecodeMs.Add(ms);
                    // Ready once a frame at or after the start arrives, or two frames are queued.
                    if (pts >= startPos - 0.0001 || _frames.Count >= 2) MarkReady(openedGen);
                }
            }
            catch (Exception ex)
            {
                // Keeps an earlier reason, such as an open failure, instead of replacing it.
                FailReason ??= ex.Message;
                Log($"[LiveVideo] NG 解くスレッドで例外：{ex.Message}");
            }
            finally
            {
                try { reader?.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// New buffers start black so uncovered borders around a fitted frame stay black.
        /// </summary>
        private byte[] NewBlack()
        {
            var buf = new byte[Width * Height * 4];
            VideoFrameFit.Fill(buf, 0, 0, 0);
            return buf;
        }

        /// <summary>
        /// Calls from an older seek generation are ignored, and only the first call per generation
        /// starts a pending Play.
        /// </summary>
        private void MarkReady(long gen)
        {
            lock (_clk)
            {
                if (gen != _seekGen || Ready) return;
                Ready = true;
                if (_wantPlay)
                {
                    _wantPlay = false;
                    _playing = true;
                    _baseWall = Wall;
                }
            }
        }

        /// <summary>
        /// Any failure leaves _audio null, so the clip plays without sound.
        /// </summary>
        private void LoadAudio()
        {
            try
            {
                var sw = Stopwatch.StartNew();
                var pcm = VideoClipReaders.ReadAudio(Path, SampleRate);
                _audio = pcm;
                AudioNote = pcm != null
                    ? string.Create(CultureInfo.InvariantCulture, $"{pcm.Length / (double)SampleRate:0.00} 秒ぶん・{sw.ElapsedMilliseconds} ms・{VideoClipReaders.LastAudioNote}")
                    : "音の track が無い";
                Log($"[LiveVideo] 音を読んだ：{AudioNote}");
            }
            catch (Exception ex)
            {
                AudioNote = $"読めない：{ex.Message}";
                Log($"[LiveVideo] 音を読めない：{ex.Message}（画だけ流す）");
            }
        }

        /// <summary>
        /// Adds the clip's sound from the clock position at wall into interleaved PCM. Example: pos
        /// 2.5 s starts at sample 120000, and each sample is added to every channel.
        /// </summary>
        public void MixInto(short[] pcm, int frames, int channels, double wall)
        {
            var audio = _audio;
            if (audio == null || !WantAudio || Volume <= 0f) return;
            double pos;
            bool playing;
            lock (_clk)
            {
                playing = _playing;
                // Unlike PosAt there is no clamp, so a wall before _baseWall gives negative
                // indices, which the loop skips.
                pos = _playing ? _basePos + (wall - _baseWall) : _basePos;
            }
            if (!playing) return;
            long start = (long)Math.Round(pos * SampleRate);
            // Sound stops at the shorter of the decoded track and Duration.
            long end = Math.Min(audio.Length, (long)Math.Round(Duration * SampleRate));
            for (int f = 0; f < frames; f++)
            {
                long src = start + f;
                if (src < 0) continue;
                if (src >= end) break;
                float v = audio[src] * Volume * 32767f;
                for (int ch = 0; ch < channels; ch++)
                {
                    int at = f * channels + ch;
                    // The sum saturates to the 16-bit range instead of wrapping.
                    pcm[at] = (short)Math.Clamp(pcm[at] + v, -32768f, 32767f);
                }
            }
        }

        public string Summary()
        {
            var inv = CultureInfo.InvariantCulture;
            // The median is the middle element after sorting, or the upper middle for an even
            // count.
            string decode = DecodeMs.Count != 0
                ? string.Create(inv, $"中央 {DecodeMs.OrderBy(x => x).ElementAt(DecodeMs.Count / 2):0.0}・最大 {DecodeMs.Max():0.0} ms")
                : "なし";
            if (ReadMs.Count > 0)
            {
                decode += string.Create(inv, $"、うち解く 中央 {ReadMs.OrderBy(x => x).ElementAt(ReadMs.Count / 2):0.0}・最大 {ReadMs.Max():0.0} ms");
            }
            return string.Create(inv,
                $"{System.IO.Path.GetFileName(Path)}：解いた {Decoded} 枚（解いて収める {decode}）・読めない {DecodeFails}・開く {OpenMs:0} ms・音 {AudioNote}");
        }

        public void Dispose()
        {
            // Repeated calls do nothing; the flag also ends the decode loop, and the signal cuts
            // its wait short.
            if (_disposed) return;
            _disposed = true;
            _wake.Set();
            // Waits at most two seconds for the decode thread to stop before clearing the queue.
            try { if (_thread.Join(2000)) _wake.Dispose(); } catch { }
            lock (_fr)
            {
                _frames.Clear();
                _pool.Clear();
            }
            _audio = null;
        }
    }
}
