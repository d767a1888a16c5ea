/*
 * One live stream from start to end. StartAsync opens the platform encoder from StreamParts,
 * connects the RTMP publisher (or only writes an FLV file when the URL is empty), sends the
 * metadata and codec headers, and starts the microphone and the audio clock. The page rents RGBA
 * buffers, fills them and submits them with their slot timestamps; a sender thread encodes them in
 * order and the encoder's packets go out as FLV tag bodies. A failed send turns the session to
 * Retry, which reconnects every RetryEverySeconds for RetryForSeconds before it fails. Per-second
 * rows, mic level rows and drop counters are kept for the page's summary files.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using NorroRia.Audio;
using NorroRia.Media;

namespace NorroRia.LiveStream;

/// <summary>配信の 1 回（つなぐ・送る・つなぎ直す・止める）。</summary>
public sealed class StreamSession : IAsyncDisposable
{
    /// <summary>
    /// Starting lasts until StartAsync succeeds, On while sending, Retry while reconnecting after a
    /// failed send, Ending during StopAsync, Failed after a start or reconnect failure, and Ended
    /// once StopAsync completes.
    /// </summary>
    public enum State { Starting, On, Retry, Ending, Failed, Ended }

    /// <summary>一度に貸し出す画の器の数。</summary>
    private const int BufferCount = 4;
    /// <summary>鍵の画（キーフレーム）を強いる間隔（ミリ秒）。</summary>
    private const long KeyEveryMs = 2000;

    private readonly StreamConfig _config;
    private readonly Action<string>? _log;
    /// <summary>
    /// Serializes tag writes to the FLV file and publisher, the publisher swap on reconnect, the
    /// held end frame and the voice shifter.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// The session clock starts once the sinks are open. The audio pacing, the held-frame slot
    /// clock and the per-second rows are all measured on it.
    /// </summary>
    private readonly Stopwatch _clock = new();
    /// <summary>
    /// Holds the RGBA frame buffers that are not rented out; _rented counts the ones that are.
    /// </summary>
    private readonly ConcurrentBag<byte[]> _free = new();
    /// <summary>
    /// One rented buffer can carry several slot timestamps, and it is encoded once per timestamp.
    /// </summary>
    private readonly BlockingCollection<(byte[] Buf, long[] Pts)> _queue = new();
    private readonly CancellationTokenSource _cts = new();
    private int _rented;

    private IStreamEncoder? _encoder;
    private RtmpPublisher? _rtmp;
    private FileStream? _flv;
    private IMicSource? _mic;
    private VoiceShifter? _shifter;
    private Thread? _sender;
    private Task? _audioPump;
    private Task? _retry;
    /// <summary>
    /// Starts negative, so a frame at 0 ms already passes the key-interval test.
    /// </summary>
    private long _lastKeyMs = -KeyEveryMs;
    /// <summary>
    /// SendHeaders sets this, so the first frame after the headers, including after a reconnect, is
    /// a key frame.
    /// </summary>
    private bool _wantKey = true;
    private byte[]? _held;
    private long _heldSlot;
    /// <summary>
    /// Video timestamps must rise strictly; EncodeFrame drops any frame at or before this value.
    /// </summary>
    private long _lastVideoPts = -1;

    // マイクの輪：届いた標本をためて、音の時計が取り出す
    private readonly Queue<short> _ring = new();
    /// <summary>
    /// _micArrived counts frames delivered by the mic. _micShort counts frames a primed audio block
    /// needed but the ring lacked while a mic was open.
    /// </summary>
    private long _micArrived, _micShort;

    /// <summary>
    /// _bytesAtSecond, _secondIndex and _sendMbps carry SecondTick's state from one second's row to
    /// the next.
    /// </summary>
    private long _bytesAtSecond;
    private long _secondIndex;
    private double _sendMbps;

    public StreamSession(StreamConfig config, Action<string>? log)
    {
        _config = config;
        _log = log;
        VoiceDesc = config.VoiceDesc;
        MicOn = config.MicOn;
        SafeUrl = SafeOf(config.Url);
        // A shifter is built only when the voice is not neutral: the semitones are nonzero or the
        // formant is more than 1e-9 away from 1.0.
        if (config.VoiceSemitones != 0 || Math.Abs(config.VoiceFormant - 1.0) > 1e-9)
            _shifter = new VoiceShifter(config.VoiceSemitones, config.VoiceFormant);
    }

    public State Now { get; private set; } = State.Starting;
    public bool Running => Now is State.Starting or State.On or State.Retry;
    public string? FailReason { get; private set; }
    public string SafeUrl { get; private set; }
    public int Width => _config.Width;
    public int Height => _config.Height;
    public int Fps => _config.Fps;
    public bool AcceptsVideo => Now is State.On or State.Retry;
    public bool Holding => _held != null;
    public string VoiceDesc { get; private set; }
    public bool MicOn { get; set; }
    public int ReconnectTries { get; private set; }
    public int VideoDroppedQueue, VideoDroppedOffline, VideoNoBuffer;
    public double SendMbps => _sendMbps;
    public double ElapsedMs => _clock.Elapsed.TotalMilliseconds;

    /// <summary>配信の音へ重ねる音（pcm, frames, channels, wall）。動画の音など。</summary>
    public Action<short[], int, int, double>? AudioOverlay { get; set; }

    /// <summary>秒ごとの記録（送った量・画の数・落とした数）。読むときはこれで lock する。</summary>
    public List<string> SecondRows { get; } = new() { "秒\t状態\t送った KB\tMbps\t画\t落とした" };
    /// <summary>秒ごとのマイクの記録（配信の秒・輪の標本・届いた標本・足りない）。</summary>
    public List<string> MicLevelRows { get; } = new();

    /// <summary>
    /// The current publisher's count plus the FLV file length. A publisher created on reconnect
    /// starts its own count.
    /// </summary>
    private long BytesOut => (_rtmp?.BytesSent ?? 0) + (_flv?.Length ?? 0);
    private int _framesThisSecond, _framesSent;

    private static string SafeOf(string url)
    {
        if (url.Length == 0) return "(ファイルだけ)";
        try
        {
            var u = new Uri(url);
            return $"{u.Scheme}://{u.Host}{(u.IsDefaultPort ? "" : ":" + u.Port)}{u.AbsolutePath.TrimEnd('/')}/***";
        }
        catch (UriFormatException) { return "(読めない URL)"; }
    }

    private void Log(string m) => _log?.Invoke("[StreamSession] " + m);

    // ---------- 始める ----------

    public async Task<bool> StartAsync()
    {
        try
        {
            // Without an encoder from the StreamParts factory, the session fails before it opens
            // any sink.
            _encoder = StreamParts.Encoder?.Invoke();
            if (_encoder is null) return Fail("符号化の部品が無い");
            _encoder.Log = _log;
            var b = _encoder.Begin(Width, Height, Fps, _config.VideoBitrate, _config.SampleRate, _config.Channels, _config.AudioBitrate);
            if (!b.Ok) return Fail("符号化を始められない：" + b.Error);
            // Packets are hooked only after Begin succeeds; each one reaches the sinks through
            // OnPacket and Out.
            _encoder.Packet += OnPacket;

            // The caller's hook runs before the FLV file or the connection is opened.
            if (_config.BeforeSendAsync is { } before) await before();
            if (!string.IsNullOrEmpty(_config.FlvPath))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_config.FlvPath))!);
                _flv = new FileStream(_config.FlvPath, FileMode.Create, FileAccess.Write, FileShare.Read);
                // FLV header: version 1, audio and video present, header size 9, then a zero
                // previous-tag size.
                _flv.Write([(byte)'F', (byte)'L', (byte)'V', 1, 5, 0, 0, 0, 9, 0, 0, 0, 0]);
            }
            // A nonempty URL connects the publisher. An empty URL needs an FLV path, or there is
            // nowhere to write.
            if (_config.Url.Length > 0)
            {
                _rtmp = new RtmpPublisher { Log = _log };
                await _rtmp.ConnectAsync(_config.Url, _config.Key, _config.AcceptAnyCert, _cts.Token);
                SafeUrl = _rtmp.SafeUrl;
            }
            else if (_flv is null) return Fail("送り先が無い（URL も FLV も無い）");

            // The clock starts after connecting, so the connect time does not count towards audio
            // or video timestamps.
            _clock.Start();
            // Each buffer holds one RGBA frame at 4 bytes per pixel, so 1280x720 takes 3,686,400
            // bytes.
            for (int i = 0; i < BufferCount; i++) _free.Add(new byte[Width * Height * 4]);
            // The state turns On before SendHeaders because Out sends to the publisher only in On
            // or Ending.
            Now = State.On;
            SendHeaders();
            _sender = new Thread(SendLoop) { IsBackground = true, Name = "StreamSession.video" };
            _sender.Start();
            await StartMicAsync();
            _audioPump = Task.Run(() => AudioLoopAsync(_cts.Token));
            Log($"始めた：{SafeUrl}・{Width}x{Height}@{Fps}・マイク {(MicOn ? "入" : "切")}・声 {VoiceDesc}");
            return true;
        }
        catch (Exception ex) when (ex is IOException or System.Net.Sockets.SocketException or OperationCanceledException
                                       or UnauthorizedAccessException or System.Security.Authentication.AuthenticationException
                                       or UriFormatException)
        {
            // Only the listed I/O, network, TLS, URI and cancel errors become a Failed state;
            // other exceptions propagate to the caller.
            return Fail(ex.Message);
        }
    }

    private bool Fail(string why)
    {
        FailReason = why;
        Now = State.Failed;
        Log("NG " + why);
        return false;
    }

    private async Task StartMicAsync()
    {
        // With OpenMic off no mic is opened, and the audio loop sends silence apart from any
        // overlay.
        if (!_config.OpenMic) return;
        // The config's factory takes precedence over the platform one from StreamParts.
        _mic = _config.MicFactory?.Invoke() ?? StreamParts.Mic?.Invoke();
        if (_mic is null) { Log("マイクが無い（無音を流す）"); return; }
        _mic.Log = _log;
        _mic.Samples += OnMic;
        var (ok, msg) = await _mic.StartAsync();
        Log($"マイク {_mic.Name}：{(ok ? "始めた" : "NG")} {msg}");
        // A mic that fails to start is unhooked and disposed, and the session goes on with
        // silence.
        if (!ok) { _mic.Samples -= OnMic; _mic.Dispose(); _mic = null; }
    }

    private void OnMic(short[] pcm)
    {
        lock (_ring)
        {
            foreach (var s in pcm) _ring.Enqueue(s);
            // Counts frames, not samples: 960 interleaved stereo samples add 480.
            _micArrived += pcm.Length / Math.Max(1, _config.Channels);
            // The ring keeps at most two seconds, so a mic running ahead of the clock cannot grow
            // without bound.
            int cap = _config.SampleRate * _config.Channels * 2;
            while (_ring.Count > cap) _ring.Dequeue();
        }
    }

    // ---------- 画 ----------

    public bool TryRentBuffer(out byte[] buf)
    {
        // The pool holds BufferCount buffers. When every buffer is rented, the attempt is counted
        // in VideoNoBuffer and the caller gets an empty array.
        if (_free.TryTake(out buf!)) { Interlocked.Increment(ref _rented); return true; }
        VideoNoBuffer++;
        buf = [];
        return false;
    }

    public void ReturnBuffer(byte[] buf)
    {
        // Only buffers of the session's frame size go back to the pool, so the empty array from a
        // failed rent is ignored.
        if (buf.Length != Width * Height * 4) return;
        Interlocked.Decrement(ref _rented);
        _free.Add(buf);
    }

    /// <summary>この画を slot から先の目盛りで繰り返す（終わりの画）。</summary>
    public void HoldFrame(byte[] buf, long fromSlot)
    {
        lock (_gate)
        {
            // The frame is copied so the caller can return its buffer. The copy is repeated for
            // every slot from fromSlot onward.
            _held = (byte[])buf.Clone();
            _heldSlot = fromSlot;
        }
    }

    /// <summary>借りた器の画を、目盛りの時刻 pts（ミリ秒）ごとに送る。器は送った後で戻る。</summary>
    public void SubmitVideo(byte[] buf, long[] pts)
    {
        // During Retry each timestamp counts as one frame dropped offline, and the buffer goes
        // straight back to the pool.
        if (Now == State.Retry) { VideoDroppedOffline += pts.Length; ReturnBuffer(buf); return; }
        if (!AcceptsVideo) { ReturnBuffer(buf); return; }
        // Frames older than MaxQueueSeconds behind the queue are dropped rather than piled up.
        if (_queue.Count > Math.Max(1, (int)(_config.MaxQueueSeconds * Fps)))
        {
            // With MaxQueueSeconds 0.5 at 30 fps the limit is 15 queued items. The dropped count
            // adds one per timestamp in the submission.
            VideoDroppedQueue += pts.Length;
            ReturnBuffer(buf);
            return;
        }
        // Stop may close the queue between the state check and the add.
        try { _queue.Add((buf, pts)); }
        catch (InvalidOperationException) { ReturnBuffer(buf); }
    }

    private void SendLoop()
    {
        try
        {
            // Runs on the sender thread. It ends when the queue is completed and drained, or when
            // the session token is cancelled.
            foreach (var (buf, pts) in _queue.GetConsumingEnumerable(_cts.Token))
            {
                try
                {
                    // The buffer goes back to the pool even if encoding throws.
                    foreach (var t in pts) EncodeFrame(buf, t);
                }
                finally { ReturnBuffer(buf); }
                // A held end frame is repeated on the slot clock until the session ends.
                while (_held != null && !_cts.IsCancellationRequested && _queue.Count == 0)
                {
                    // The slot is the frame index on the session clock: at 30 fps and 2,500 ms
                    // elapsed it is 75, with timestamp 2,500 ms.
                    long slot = (long)Math.Floor(ElapsedMs * Fps / 1000.0);
                    byte[] h;
                    long from;
                    lock (_gate) { h = _held!; from = _heldSlot; }
                    // Slots before the hold point are skipped. A slot already sent is dropped by
                    // EncodeFrame's timestamp check.
                    if (slot >= from) EncodeFrame(h, (long)Math.Round(slot * 1000.0 / Fps));
                    // Sleeps about one frame time (33 ms at 30 fps). The loop leaves as soon as a
                    // new item is queued.
                    Thread.Sleep(Math.Max(1, 1000 / Math.Max(1, Fps)));
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    private void EncodeFrame(byte[] rgba, long ptsMs)
    {
        if (_encoder is null || ptsMs <= _lastVideoPts) return;
        _lastVideoPts = ptsMs;
        // A key frame is forced on request or once 2,000 ms have passed since the last one. After
        // a key at 0 ms, the frame at 2,000 ms is the next key.
        bool key = _wantKey || ptsMs - _lastKeyMs >= KeyEveryMs;
        if (key) { _lastKeyMs = ptsMs; _wantKey = false; }
        var r = _encoder.EncodeVideo(rgba, ptsMs, key);
        // A failed encode is logged and is not counted in the second's frames.
        if (!r.Ok) Log("画の符号化 NG：" + r.Error);
        else Interlocked.Increment(ref _framesThisSecond);
    }

    // ---------- 音 ----------

    public bool SetVoice(double semitones, double formant, string desc)
    {
        // Voice changes are refused once the session has ended or failed.
        if (!Running) return false;
        bool ok;
        lock (_gate)
        {
            // Without a shifter, a new one is created. Otherwise the existing one decides whether
            // the change applies, and VoiceDesc changes only on success.
            if (_shifter is null) { _shifter = new VoiceShifter(semitones, formant); ok = true; }
            else ok = _shifter.SetVoice(semitones, formant);
        }
        if (ok) VoiceDesc = desc;
        return ok;
    }

    private async Task AudioLoopAsync(CancellationToken ct)
    {
        int ch = _config.Channels, rate = _config.SampleRate;
        // Audio goes out in blocks of VoiceShifter.Block frames.
        int block = VoiceShifter.Block;
        long sent = 0;
        // The mic is played MicDelaySeconds late, so short arrival jitter is absorbed by the ring.
        long delay = (long)(_config.MicDelaySeconds * rate);
        // The ring is read only after it has once held the delay's worth of samples. From then on
        // it is drained on every block, even when it runs low.
        bool primed = false;
        while (!ct.IsCancellationRequested)
        {
            // A block leaves once the clock passes its end. For example, a 960-frame block at
            // 48,000 Hz lasts 20 ms, so the third block leaves after 60 ms.
            while ((sent + block) * 1000.0 / rate <= ElapsedMs && !ct.IsCancellationRequested)
            {
                var pcm = new short[block * ch];
                lock (_ring)
                {
                    if (!primed && _ring.Count >= delay * ch) primed = true;
                    if (primed)
                    {
                        int have = Math.Min(_ring.Count, pcm.Length);
                        for (int i = 0; i < have; i++) pcm[i] = _ring.Dequeue();
                        // Missing samples stay zero.
                        if (have < pcm.Length && _mic != null) _micShort += (pcm.Length - have) / ch;
                    }
                }
                // A muted mic still produces blocks: the block is zeroed before the shift and the
                // overlay, so the audio timeline keeps running.
                if (!MicOn) Array.Clear(pcm);
                lock (_gate) _shifter?.Process(pcm, ch);
                AudioOverlay?.Invoke(pcm, block, ch, LiveVideoPlayer.Wall);
                // Timestamps come from the count of frames sent, not from the clock, so they
                // advance by exactly one block each time.
                var r = _encoder!.EncodeAudio(pcm, (long)Math.Round(sent * 1000.0 / rate));
                if (!r.Ok) Log("音の符号化 NG：" + r.Error);
                sent += block;
            }
            // Called after each catch-up pass, about every 10 ms, so the per-second rows come from
            // the audio loop.
            SecondTick();
            try { await Task.Delay(10, ct); } catch (OperationCanceledException) { return; }
        }
    }

    private void SecondTick()
    {
        // At most one row is written per call. A gap of several seconds gives a single row for the
        // latest second.
        long sec = (long)(ElapsedMs / 1000);
        if (sec <= _secondIndex) return;
        _secondIndex = sec;
        long bytes = BytesOut;
        // A reconnect starts a new publisher count, so a second never reads negative.
        long d = Math.Max(0, bytes - _bytesAtSecond);
        _bytesAtSecond = bytes;
        // Converts bytes to megabits: 250,000 bytes in a second give 2.00 Mbps.
        _sendMbps = d * 8 / 1e6;
        // Reads the sender thread's frame count and resets it to zero in one step.
        int frames = Interlocked.Exchange(ref _framesThisSecond, 0);
        _framesSent += frames;
        var inv = CultureInfo.InvariantCulture;
        // Locks SecondRows itself, as readers of the list are told to do.
        lock (SecondRows)
            SecondRows.Add(string.Create(inv, $"{sec}\t{Now}\t{d / 1024.0:0.0}\t{_sendMbps:0.00}\t{frames}\t{VideoDroppedQueue + VideoDroppedOffline + VideoNoBuffer}"));
        lock (_ring)
            MicLevelRows.Add(string.Create(inv, $"{sec}\t{_ring.Count / Math.Max(1, _config.Channels)}\t{_micArrived}\t{_micShort}"));
    }

    // ---------- 包み（FLV のタグ） ----------

    private void SendHeaders()
    {
        // The script tag @setDataFrame/onMetaData. Codec id 7 is AVC and 10 is AAC, and the rates
        // are in kbps, so 4,500,000 bps is written as 4500.
        var meta = new Amf0Writer().String("@setDataFrame").String("onMetaData").Object(
            ("width", Width), ("height", Height), ("framerate", Fps), ("videocodecid", 7),
            ("videodatarate", _config.VideoBitrate / 1000.0), ("audiocodecid", 10),
            ("audiodatarate", _config.AudioBitrate / 1000.0), ("audiosamplerate", _config.SampleRate),
            ("audiosamplesize", 16), ("stereo", _config.Channels == 2)).ToArray();
        // FLV tag type 18 is script data, 9 is video and 8 is audio. All headers use timestamp 0.
        Out(18, 0, meta);
        // AVC sequence header: 0x17 means key frame plus AVC, followed by packet type 0 and a zero
        // composition time.
        if (_encoder?.VideoConfig is { } vc) Out(9, 0, [0x17, 0, 0, 0, 0, .. vc]);
        // AAC sequence header: 0xAF marks AAC as 16-bit stereo, followed by packet type 0.
        if (_encoder?.AudioConfig is { } ac) Out(8, 0, [0xAF, 0, .. ac]);
        // Forces the next frame to be a key frame, so a fresh connection can decode from it.
        _wantKey = true;
    }

    private void OnPacket(StreamPacket p)
    {
        // Media packets use packet type 1. A video frame starts with 0x17 if it is a key frame and
        // 0x27 if not, followed by a zero composition time.
        byte[] body = p.Video
            ? [(byte)(p.Key ? 0x17 : 0x27), 1, 0, 0, 0, .. p.Data]
            : [0xAF, 1, .. p.Data];
        Out(p.Video ? (byte)9 : (byte)8, p.PtsMs, body);
    }

    private void Out(byte type, long tsMs, byte[] body)
    {
        lock (_gate)
        {
            // The FLV file gets every tag, during Retry as well; the publisher gets tags only in
            // On or Ending.
            if (_flv != null) WriteFlvTag(type, tsMs, body);
            if (_rtmp is null || Now is not (State.On or State.Ending)) return;
            // A send error turns the session to Retry. Later packets skip the publisher until the
            // reconnect sets On again.
            try { _rtmp.Send(type, tsMs, body); }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException or System.Net.Sockets.SocketException or InvalidOperationException)
            {
                Log("送れない：" + ex.Message);
                BeginRetry();
            }
        }
    }

    private void WriteFlvTag(byte type, long tsMs, byte[] body)
    {
        Span<byte> h = stackalloc byte[11];
        h[0] = type;
        // The size and the timestamp are 24-bit big-endian, with the timestamp's top 8 bits in the
        // extended byte: 0x01020304 ms is written as 02 03 04 01.
        h[1] = (byte)(body.Length >> 16); h[2] = (byte)(body.Length >> 8); h[3] = (byte)body.Length;
        uint ts = (uint)Math.Max(0, tsMs);
        h[4] = (byte)(ts >> 16); h[5] = (byte)(ts >> 8); h[6] = (byte)ts; h[7] = (byte)(ts >> 24);
        _flv!.Write(h);
        _flv.Write(body);
        Span<byte> prev = stackalloc byte[4];
        // Each tag is followed by its size, including the 11-byte header, so a 100-byte body
        // writes 111.
        BinaryPrimitives.WriteUInt32BigEndian(prev, (uint)(11 + body.Length));
        _flv.Write(prev);
    }

    // ---------- つなぎ直す ----------

    private void BeginRetry()
    {
        // Only a failure while On starts a reconnect task. Failures during Retry or Ending do
        // nothing.
        if (Now != State.On) return;
        Now = State.Retry;
        _retry = Task.Run(RetryLoopAsync);
    }

    private async Task RetryLoopAsync()
    {
        var since = Stopwatch.StartNew();
        var old = _rtmp;
        // The broken publisher is disposed before the first attempt.
        if (old != null) await old.DisposeAsync();
        // Attempts come every RetryEverySeconds until RetryForSeconds have passed. A 2 s interval
        // within 30 s gives at most 15 attempts.
        while (!_cts.IsCancellationRequested && since.Elapsed.TotalSeconds < _config.RetryForSeconds)
        {
            try { await Task.Delay(TimeSpan.FromSeconds(_config.RetryEverySeconds), _cts.Token); }
            catch (OperationCanceledException) { return; }
            ReconnectTries++;
            var p = new RtmpPublisher { Log = _log };
            try
            {
                await p.ConnectAsync(_config.Url, _config.Key, _config.AcceptAnyCert, _cts.Token);
                // The swap and the state change happen together under _gate, so Out never pairs
                // the new publisher with Retry.
                lock (_gate)
                {
                    _rtmp = p;
                    Now = State.On;
                }
                // The new connection gets the metadata and sequence headers again, and a forced
                // key frame.
                SendHeaders();
                Log($"つなぎ直した（{ReconnectTries} 回目）");
                return;
            }
            catch (Exception ex) when (ex is IOException or System.Net.Sockets.SocketException or OperationCanceledException
                                           or System.Security.Authentication.AuthenticationException)
            {
                Log($"つなぎ直せない（{ReconnectTries} 回目）：{ex.Message}");
                await p.DisposeAsync();
            }
        }
        // Fails only if the session is still retrying, so a stop during retry ends as Ended, not
        // Failed.
        if (Now == State.Retry) Fail($"{_config.RetryForSeconds:0} 秒つなぎ直せなかった");
    }

    // ---------- 止める ----------

    public async Task StopAsync()
    {
        if (!Running) return;
        // Ending keeps publisher sends open for the encoder's final packets.
        Now = State.Ending;
        // Clearing the held frame lets the sender's repeat loop exit.
        _held = null;
        if (_mic is { } mic)
        {
            mic.Samples -= OnMic;
            mic.Stop();
        }
        // Completing the queue lets the sender drain the queued frames before the token is
        // cancelled; the join waits up to 2 s.
        _queue.CompleteAdding();
        _sender?.Join(2000);
        // Cancelling stops the audio loop and any reconnect wait.
        _cts.Cancel();
        if (_audioPump != null) try { await _audioPump; } catch (OperationCanceledException) { }
        if (_retry != null) try { await _retry; } catch (OperationCanceledException) { }
        // The encoder's last packets still go out while Ending.
        try { _encoder?.End(); } catch (Exception ex) when (ex is InvalidOperationException or IOException) { Log("符号化を閉じられない：" + ex.Message); }
        if (_rtmp != null) await _rtmp.CloseAsync();
        if (_flv != null) { await _flv.FlushAsync(); _flv.Dispose(); _flv = null; }
        _clock.Stop();
        Now = State.Ended;
        Log("止めた：" + Summary());
    }

    public async ValueTask DisposeAsync()
    {
        if (Running) await StopAsync();
        // The encoder is unhooked and disposed only after the stop has flushed its packets.
        if (_encoder != null) { _encoder.Packet -= OnPacket; _encoder.Dispose(); _encoder = null; }
        _mic?.Dispose();
        _mic = null;
        _queue.Dispose();
    }

    public string Summary()
    {
        var inv = CultureInfo.InvariantCulture;
        // The frame count adds the current second's frames not yet moved into _framesSent.
        return string.Create(inv, $"{SafeUrl}・{Now}・{ElapsedMs / 1000:0.0} 秒・送った {BytesOut / 1048576.0:0.00} MB・画 {_framesSent + _framesThisSecond}・")
            + string.Create(inv, $"落とした 待ち {VideoDroppedQueue}・切れ {VideoDroppedOffline}・器なし {VideoNoBuffer}・つなぎ直し {ReconnectTries}")
            + (_mic != null ? string.Create(inv, $"・マイク 届いた {_micArrived}・足りない {_micShort}") : "")
            + (FailReason != null ? "・理由 " + FailReason : "");
    }

    // ---------- キーの字の漏れ ----------

    /// <summary>roots の下のファイルに key の字が残っていないかを探す。見つかった件数と調べたファイルの数。</summary>
    public static (int Found, int Files) LeakScan(string key, IEnumerable<string> roots)
    {
        // An empty key scans nothing and reports no files.
        if (string.IsNullOrEmpty(key)) return (0, 0);
        var needle = Encoding.UTF8.GetBytes(key);
        int found = 0, files = 0;
        foreach (var root in roots)
        {
            if (!Directory.Exists(root)) continue;
            IEnumerable<string> list;
            try { list = Directory.EnumerateFiles(root, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
            foreach (var f in list)
            {
                byte[] data;
                try
                {
                    // Files over 64 MiB (64 << 20 = 67,108,864 bytes) are skipped and not counted.
                    if (new FileInfo(f).Length > 64L << 20) continue;
                    data = File.ReadAllBytes(f);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { continue; }
                files++;
                int at = 0;
                while (at < data.Length)
                {
                    int i = data.AsSpan(at).IndexOf(needle);
                    if (i < 0) break;
                    found++;
                    // Matches do not overlap, because the search resumes after each hit: the key
                    // "aa" in "aaaa" counts 2.
                    at += i + needle.Length;
                }
            }
        }
        return (found, files);
    }
}
