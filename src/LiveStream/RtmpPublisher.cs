/*
 * Publishes a live stream over RTMP or RTMPS. ConnectAsync opens TCP (with TLS for rtmps), does
 * the handshake, starts the background read loop, then runs connect, releaseStream/FCPublish,
 * createStream and publish, and returns once the server reports NetStream.Publish.Start. After
 * that, Send frames each media or script message as chunks. All writes go through WriteMessage
 * under one lock, so the caller's threads and the read loop (which sends acknowledgements and
 * pings) never interleave bytes. The read loop resolves pending command replies by transaction
 * number and fills _readError when the connection fails, so Send and ConnectAsync can report it.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace NorroRia.LiveStream;

/// <summary>
/// RTMP/RTMPS の配信（チャンク＋最小の AMF0）。
/// TCP は NoDelay。
/// </summary>
public sealed class RtmpPublisher : IAsyncDisposable
{
    /// <summary>
    /// Outgoing chunk size. The peer is told this value before any command is sent, and
    /// WriteMessage splits bodies at this size.
    /// </summary>
    public const int OutChunkSize = 4096;

    public Action<string>? Log { get; set; }

    /// <summary>安全な URL（鍵を伏せたもの・Log に使う）。</summary>
    public string SafeUrl { get; private set; } = "";

    /// <summary>
    /// The counter is updated with Interlocked from several threads, so the 64-bit read is atomic
    /// too.
    /// </summary>
    public long BytesSent => Interlocked.Read(ref _bytesSent);

    /// <summary>
    /// Null until the read loop stops on an error. After that, Send throws with this text.
    /// </summary>
    public string? ReadError => _readError;

    private const int CsCommand = 3; // command message streams
    private const int CsAudio = 4;
    private const int CsVideo = 6;
    private const int CsSource = 8;

    private TcpClient? _tcp;
    private Stream? _s;
    private readonly object _writeLock = new();
    private long _bytesSent;
    private long _bytesRecv;
    /// <summary>
    /// The acknowledgement window assumed until the peer sends a type 5 message. An ack goes out
    /// after every half window, so the default gives one ack per 1,250,000 received bytes.
    /// </summary>
    private uint _peerWindow = 2500000;
    private long _lastAckSent;
    private int _inChunkSize = 128;
    /// <summary>FCUnpublish などで送る鍵。</summary>
    private string _key = "";
    private readonly CancellationTokenSource _cts = new();
    private uint _streamId;
    /// <summary>
    /// Replies are matched by transaction number. AMF0 numbers are doubles, so the key is a double.
    /// </summary>
    private readonly ConcurrentDictionary<double, TaskCompletionSource<List<object?>>> _pending = new();
    private double _txn;
    private Task? _reader;
    private string? _readError;

    /// <summary>接続（TCP → TLS → 握手 → connect → releaseStream/FCPublish → createStream → publish）。</summary>
    public async Task ConnectAsync(string url, string streamKey, bool acceptAnyCert, CancellationToken ct)
    {
        var u = new Uri(url);
        bool tls = u.Scheme.Equals("rtmps", StringComparison.OrdinalIgnoreCase);
        // A URL without an explicit port uses 443 for rtmps and 1935 for rtmp. The app is the path
        // without slashes.
        int port = u.IsDefaultPort || u.Port <= 0 ? (tls ? 443 : 1935) : u.Port;
        string app = u.AbsolutePath.Trim('/');
        // tcUrl includes the port only when the URL gave one. For example, rtmp with :1936 keeps
        // ":1936", while rtmps without a port adds nothing.
        string tcUrl = $"{u.Scheme}://{u.Host}{(u.IsDefaultPort || u.Port <= 0 ? "" : ":" + port)}/{app}";
        _key = streamKey;
        // The stream key is replaced with *** so that log lines never carry it.
        SafeUrl = tcUrl + "/***";

        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Because writes are synchronous, a blocked Write throws after SendTimeoutMs (5 s) instead
        // of hanging.
        _tcp = new TcpClient { NoDelay = true, SendTimeout = SendTimeoutMs, SendBufferSize = 1 << 20 };
        using (var cc = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            cc.CancelAfter(10_000);
            await _tcp.ConnectAsync(u.Host, port, cc.Token);
        }

        Stream s = _tcp.GetStream();
        double tTcp = sw.Elapsed.TotalMilliseconds;
        if (tls)
        {
            var ssl = new SslStream(_tcp.GetStream(), false,
                acceptAnyCert ? (_, _, _, _) => true : null);
            using (var cc = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                cc.CancelAfter(10_000);
                await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions { TargetHost = u.Host }, cc.Token);
            }
            Log?.Invoke($"[Rtmp] TLS：{ssl.SslProtocol}・{ssl.NegotiatedCipherSuite}" +
                        (acceptAnyCert ? "（自動確認：自前の証明書を受け入れる）" : ""));
            s = ssl;
        }
        _s = s;

        await HandshakeAsync(ct);
        double tHs = sw.Elapsed.TotalMilliseconds;

        // The reader has to run before the first command, because only the reader completes the
        // _pending entries that CommandAsync awaits.
        _reader = Task.Run(ReadLoopAsync);

        // Set Chunk Size (type 1) on the control chunk stream 2. It must come before connect,
        // because every later message is split at 4096 bytes instead of the peer's default 128.
        WriteMessage(2, 0, 1, 0, BE32(OutChunkSize));
        var conn = await CommandAsync("connect", new Amf0Writer().Object(
            ("app", app), ("type", "nonprivate"), ("flashVer", "FMLE/3.0 (compatible; FMSc/1.0)"),
            ("swfUrl", tcUrl), ("tcUrl", tcUrl)), ct);
        if (!IsResult(conn, out var why)) throw new IOException("connect が通らない（" + why + "）");

        Command("releaseStream", w => w.Null().String(_key));
        Command("FCPublish", w => w.Null().String(_key));
        var cs = await CommandAsync("createStream", new Amf0Writer().Null(), ct);
        // A createStream reply has the shape [name, txn, props, streamId]. The new stream id is
        // element 3.
        if (!IsResult(cs, out why) || cs.Count < 4 || cs[3] is not double sid)
            throw new IOException("createStream が通らない（" + why + "）");
        _streamId = (uint)sid;

        // The completion source is created before publish is written, so an onStatus that arrives
        // quickly still finds it.
        _publishStatus = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        var pub = new Amf0Writer().String("publish").Number(++_txn).Null().String(_key).String("live").ToArray();
        // publish is written directly instead of through CommandAsync, because the server answers
        // with onStatus rather than with a _result for this transaction.
        WriteMessage(CsSource, 0, 20, _streamId, pub);
        using (var cc = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            cc.CancelAfter(10_000);
            var st = await _publishStatus.Task.WaitAsync(cc.Token);
            // If the read loop fails, it completes the status with a "closed" text, which ends up
            // here as an IOException.
            if (st != "NetStream.Publish.Start") throw new IOException("publish が通らない（" + st + "）");
        }
        Log?.Invoke(string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"[Rtmp] つないだ：{SafeUrl}・TCP {tTcp:0} ms・握手まで {tHs:0} ms・publish まで {sw.Elapsed.TotalMilliseconds:0} ms・流れの番号 {_streamId}"));
    }
    private TaskCompletionSource<string>? _publishStatus;

    /// <summary>映像（type 9）・音（type 8）・台本（type 18）。tsMs はつないだ時刻からの経過。</summary>
    public void Send(byte type, long tsMs, byte[] body)
    {
        var err = _readError;
        if (err != null) throw new IOException("相手が閉じた：" + err);
        // Video uses chunk stream 6, audio uses 4, and every other type uses 8. A negative
        // timestamp is clamped to 0.
        int cs = type == 9 ? CsVideo : type == 8 ? CsAudio : CsSource;
        WriteMessage(cs, (uint)Math.Max(0, tsMs), type, _streamId, body);
    }

    /// <summary>止める（FCUnpublish・deleteStream を送る。送れなくても閉じる）。</summary>
    public async Task CloseAsync()
    {
        try
        {
            if (_s != null && _readError == null)
            {
                Command("FCUnpublish", w => w.Null().String(_key));
                Command("deleteStream", w => w.Null().Number(_streamId));
                // Both writes have already been flushed. The pause gives the peer a moment to
                // process them before the socket is disposed.
                await Task.Delay(200);
                Log?.Invoke("[Rtmp] FCUnpublish・deleteStream を送った");
            }
        }
        catch (Exception e) { Log?.Invoke("[Rtmp] 止める知らせを送れない：" + e.GetType().Name); }
        await DisposeAsync();
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelling first makes the read loop's exception filter skip recording an error when the
        // disposed stream throws.
        _cts.Cancel();
        try { _s?.Dispose(); } catch { }
        try { _tcp?.Dispose(); } catch { }
        if (_reader != null)
            try { await _reader.WaitAsync(TimeSpan.FromSeconds(2)); } catch { }
        foreach (var p in _pending.Values) p.TrySetCanceled();
        _publishStatus?.TrySetCanceled();
        _key = "";
    }

    #region 握手（C0C1 → S0S1S2 → C2）

    private async Task HandshakeAsync(CancellationToken ct)
    {
        var c0c1 = new byte[1537];
        // C0 is version 3. C1 is the next 1536 bytes: its time and zero fields stay 0, and the
        // rest is random.
        c0c1[0] = 0x03;
        RandomNumberGenerator.Fill(c0c1.AsSpan(9));
        await _s!.WriteAsync(c0c1, ct);
        await _s.FlushAsync(ct);
        var s01 = new byte[1537];
        await ReadExactAsync(s01, ct);
        if (s01[0] != 0x03) throw new IOException($"握手の版が 3 でない（{s01[0]}）");
        // C2 echoes S1, which is the 1536 bytes after S0. S2 is then read and ignored.
        await _s.WriteAsync(s01.AsMemory(1), ct);
        await _s.FlushAsync(ct);
        var s2 = new byte[1536];
        await ReadExactAsync(s2, ct);
    }

    private async Task ReadExactAsync(byte[] b, CancellationToken ct)
    {
        using var cc = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The 10 s limit covers the whole exact read, not each ReadAsync call.
        cc.CancelAfter(10_000);
        int got = 0;
        while (got < b.Length)
        {
            int n = await _s!.ReadAsync(b.AsMemory(got), cc.Token);
            if (n <= 0) throw new IOException("握手の途中で閉じた");
            got += n;
        }
    }

    #endregion

    #region コマンド応答（transaction ID で約束）

    private async Task<List<object?>> CommandAsync(string name, Amf0Writer args, CancellationToken ct)
    {
        double txn = ++_txn;
        var tcs = new TaskCompletionSource<List<object?>>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The entry is registered before the write, so a reply cannot arrive before its waiter
        // exists.
        _pending[txn] = tcs;
        var head = new Amf0Writer().String(name).Number(txn).ToArray();
        var rest = args.ToArray();
        var body = new byte[head.Length + rest.Length];
        head.CopyTo(body, 0);
        rest.CopyTo(body, head.Length);
        WriteMessage(CsCommand, 0, 20, 0, body);
        using var cc = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cc.CancelAfter(10_000);
        try
        {
            return await tcs.Task.WaitAsync(cc.Token);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new IOException(name + " の返事が 10 秒来ない" +
                                  (_readError != null ? "（" + _readError + "）" : ""));
        }
        finally { _pending.TryRemove(txn, out _); }
    }

    /// <summary>
    /// Sends a command without waiting. It uses a transaction number but adds no _pending entry, so
    /// any _result for it is only logged by OnMessage.
    /// </summary>
    private void Command(string name, Action<Amf0Writer> args)
    {
        var w = new Amf0Writer().String(name).Number(++_txn);
        args(w);
        WriteMessage(CsCommand, 0, 20, 0, w.ToArray());
    }

    private static bool IsResult(List<object?> r, out string why)
    {
        // An empty reply gives "空". For example, ["_error", 1, null, {code: C, description: D}]
        // produces "_error：C D".
        why = r.Count > 0 ? r[0] as string ?? "?" : "空";
        if (why == "_result") return true;
        if (r.Count > 3 && r[3] is System.Collections.Generic.Dictionary<string, object?> d)
            why += "：" + d.GetValueOrDefault("code") + " " + d.GetValueOrDefault("description");
        return false;
    }

    #endregion

    #region チャンク送出（fmt 0・拡張時刻対応）

    /// <summary>1 メッセージを送る。tsDelta は送らない（毎回 fmt 0 ＝独立したチャンク）。</summary>
    private void WriteMessage(int cs, uint ts, byte type, uint streamId, ReadOnlySpan<byte> body)
    {
        var s = _s ?? throw new IOException("つないでいない");
        // Timestamps of 0xFFFFFF or more put the marker 0xFFFFFF in the 24-bit field and write the
        // full 32-bit value after the header and after each continuation byte.
        bool ext = ts >= 0xFFFFFF;
        // An empty body still counts as one chunk, so the 12-byte header is sent.
        int chunks = Math.Max((body.Length + OutChunkSize - 1) / OutChunkSize, 1);
        // With a 10000-byte body there are 3 chunks, so the buffer is 12+10000+2 = 10014 bytes.
        // With an extended timestamp it is 12+4+10000+2×5 = 10026.
        var buf = new byte[12 + (ext ? 4 : 0) + body.Length + (chunks - 1) * (1 + (ext ? 4 : 0))];
        int o = 0;
        // Only the one-byte basic header form is written, so chunk stream ids must fit in 2–63.
        // The ids used here are 2, 3, 4, 6 and 8.
        buf[o++] = (byte)(cs & 0x3F);
        uint t24 = ext ? 0xFFFFFF : ts;
        buf[o++] = (byte)(t24 >> 16); buf[o++] = (byte)(t24 >> 8); buf[o++] = (byte)t24;
        buf[o++] = (byte)(body.Length >> 16); buf[o++] = (byte)(body.Length >> 8); buf[o++] = (byte)body.Length;
        buf[o++] = type;
        BinaryPrimitives.WriteUInt32LittleEndian(buf.AsSpan(o), streamId); o += 4; // LE
        if (ext) { BinaryPrimitives.WriteUInt32BigEndian(buf.AsSpan(o), ts); o += 4; }

        int off = 0;
        for (;;)
        {
            int n = Math.Min(OutChunkSize, body.Length - off);
            body.Slice(off, n).CopyTo(buf.AsSpan(o)); o += n; off += n;
            if (off >= body.Length) break;
            // Continuation chunks use fmt 3 (0xC0), which carries no message header and reuses the
            // header of the first chunk.
            buf[o++] = (byte)(0xC0 | (cs & 0x3F));
            if (ext) { BinaryPrimitives.WriteUInt32BigEndian(buf.AsSpan(o), ts); o += 4; }
        }
        // The whole framed message goes out in one locked Write, so messages from caller threads
        // and from the read loop never interleave.
        lock (_writeLock)
        {
            s.Write(buf, 0, o); // 同期で送る
            s.Flush();
        }
        Interlocked.Add(ref _bytesSent, o);
    }

    /// <summary>送りの時間切れ（ms）。</summary>
    private const int SendTimeoutMs = 5000;

    private static byte[] BE32(int v)
    {
        var b = new byte[4];
        BinaryPrimitives.WriteInt32BigEndian(b, v);
        return b;
    }

    #endregion

    #region 受けの手番（types 1・4・5・6・20）

    /// <summary>受けの手番。HandshakeAsync の後に立てる。</summary>
    private async Task ReadLoopAsync()
    {
        var inChunks = new Dictionary<int, InChunk>();
        var one = new byte[1];
        var head = new byte[16];
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                // ---- 基本ヘッダ
                await ReadAsync(one, 1);
                int fmt = one[0] >> 6;
                int cs = one[0] & 0x3F;
                // Two-byte and three-byte ids are offset by 64. For example, the bytes 0x10, 0x01
                // give 64+16+256 = 336.
                if (cs == 0) { await ReadAsync(head, 1); cs = 64 + head[0]; }
                else if (cs == 1) { await ReadAsync(head, 2); cs = 64 + head[0] + head[1] * 256; }
                // State is kept per chunk stream, because fmt 1–3 headers omit fields that must be
                // carried over from earlier chunks.
                if (!inChunks.TryGetValue(cs, out var ch)) inChunks[cs] = ch = new InChunk();
                // ---- メッセージヘッダ
                int mhLen = fmt switch { 0 => 11, 1 => 7, 2 => 3, _ => 0 };
                if (mhLen > 0)
                {
                    await ReadAsync(head, mhLen);
                    uint t24 = (uint)(head[0] << 16 | head[1] << 8 | head[2]);
                    ch.Ext = t24 == 0xFFFFFF;
                    if (fmt <= 1) { ch.Len = (uint)(head[3] << 16 | head[4] << 8 | head[5]); ch.Type = head[6]; }
                    if (fmt == 0) ch.StreamId = BinaryPrimitives.ReadUInt32LittleEndian(head.AsSpan(7)); // LE
                    if (ch.Ext) { await ReadAsync(head, 4); t24 = BinaryPrimitives.ReadUInt32BigEndian(head); }
                    // fmt 0 gives an absolute timestamp, while fmt 1 and 2 add a delta. fmt 3
                    // changes nothing but still consumes the extended timestamp when one is in
                    // use.
                    if (fmt == 0) ch.Ts = t24; else { ch.TsDelta = t24; ch.Ts += t24; }
                }
                else if (ch.Ext) { await ReadAsync(head, 4); }

                // ---- 持ち分（受け取った分・1 チャンク 128 既定）
                ch.Body ??= new MemoryStream((int)Math.Min(ch.Len, 1u << 20));
                // A message is built up over several chunks. For example, with Len 300 and a chunk
                // size of 128, the reads take 128, 128 and then 44 bytes.
                int take = (int)Math.Min((long)_inChunkSize, ch.Len - ch.Body.Length);
                if (take > 0)
                {
                    var part = new byte[take];
                    await ReadAsync(part, take);
                    ch.Body.Write(part, 0, take);
                }
                if (ch.Body.Length >= ch.Len)
                {
                    var msg = ch.Body.ToArray();
                    ch.Body = null;
                    OnMessage(ch.Type, msg);
                }
            }
        }
        catch (Exception e) when (!_cts.IsCancellationRequested)
        {
            _readError = e is IOException or SocketException ? "読めない（" + e.Message + "）" : e.GetType().Name + "：" + e.Message;
            Log?.Invoke("[Rtmp] 返事の読み手が止まった：" + _readError);
            foreach (var p in _pending.Values) p.TrySetException(new IOException(_readError!));
            _publishStatus?.TrySetResult("閉じた（" + _readError + "）");
        }
        catch { }

        async Task ReadAsync(byte[] b, int n)
        {
            int got = 0;
            while (got < n)
            {
                int m = await _s!.ReadAsync(b.AsMemory(got, n - got), _cts.Token);
                if (m <= 0) throw new IOException("相手が閉じた");
                got += m;
            }
            _bytesRecv += n;
            // An Acknowledgement (type 3) is sent each time another half window of bytes has been
            // received. The count is masked to 31 bits.
            if (_bytesRecv - _lastAckSent >= _peerWindow / 2)
            {
                _lastAckSent = _bytesRecv;
                try { WriteMessage(2, 0, 3, 0, BE32((int)(_bytesRecv & 0x7FFFFFFF))); } catch { }
            }
        }
    }

    private void OnMessage(byte type, byte[] msg)
    {
        switch (type)
        {
            // Set Chunk Size from the peer changes how much of each incoming chunk ReadLoopAsync
            // takes.
            case 1 when msg.Length >= 4: _inChunkSize = (int)(BinaryPrimitives.ReadUInt32BigEndian(msg) & 0x7FFFFFFF); break;
            case 5 when msg.Length >= 4: _peerWindow = BinaryPrimitives.ReadUInt32BigEndian(msg); break;
            // When the peer sets its bandwidth (type 6), this client replies with a Window
            // Acknowledgement Size of 2,500,000.
            case 6 when msg.Length >= 4:
                try { WriteMessage(2, 0, 5, 0, BE32(2500000)); } catch { }
                break;
            // A User Control Ping Request (event 6) is answered with event 7 and the same 4-byte
            // timestamp.
            case 4 when msg.Length >= 6 && ((msg[0] << 8) | msg[1]) == 6:
                var pong = new byte[6]; pong[1] = 7; // PingResponse
                Array.Copy(msg, 2, pong, 2, 4);
                try { WriteMessage(2, 0, 4, 0, pong); } catch { }
                break;
            case 20:
                var r = Amf0Reader.ReadAll(msg);
                var name = r.Count > 0 ? r[0] as string : null;
                // Replies whose transaction number is not pending, such as replies to Command,
                // fall through to the log branch.
                if (name is "_result" or "_error" && r.Count > 1 && r[1] is double id && _pending.TryGetValue(id, out var tcs))
                    tcs.TrySetResult(r);
                else if (name == "onStatus" && r.Count > 3 && r[3] is System.Collections.Generic.Dictionary<string, object?> st)
                {
                    var code = st.GetValueOrDefault("code") as string ?? "";
                    Log?.Invoke($"[Rtmp] onStatus：{code}（{st.GetValueOrDefault("level")}）");
                    if (code.StartsWith("NetStream.Publish.", StringComparison.Ordinal))
                        _publishStatus?.TrySetResult(code);
                }
                else if (name is not null and not "onBWDone" and not "onFCPublish")
                    Log?.Invoke("[Rtmp] 命令を受けた：" + name);
                break;
        }
    }

    /// <summary>
    /// Reassembly state for one incoming chunk stream. Body is non-null only while a message is
    /// partly received.
    /// </summary>
    private sealed class InChunk
    {
        public uint Ts, Len, StreamId, TsDelta;
        public byte Type;
        public bool Ext;
        public MemoryStream? Body;
    }

    #endregion
}
