// 壁を見る機（live_board）がライブの受け口へつなぎに行く。
// この機は能動接続しかしない：ライブが終わっても勝手に来ない、終わったら自分は失せる。
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using NorroRia.Motion.Live;

namespace NorroRia.LiveNet;

/// <summary>
/// Keeps one display board linked to a live session server over newline-delimited JSON on TCP. Each
/// attempt races a connection to every candidate host, sends a hello, and requires an ok reply
/// before reading pings, state and page images. Commands wait in _pending under rising sequence
/// numbers: Send writes at once, a 200 ms sweep resends them every second, and a state ack confirms
/// them. After each drop the loop retries after a second, unless it was cancelled, saw a stopped
/// state, or the server is known gone. Start runs it once, and DisposeAsync stops it.
/// </summary>
public sealed class LiveBoardClient : IAsyncDisposable
{
    public string Id { get; }
    public bool StoppedSeen { get; private set; }

    private readonly IReadOnlyList<string> _hosts;
    private readonly int _port;
    private readonly string _key;
    private readonly string _device;
    /// <summary>
    /// The last winning host; ConnectAnyAsync lists it first in the next race.
    /// </summary>
    private string _host;
    private readonly CancellationTokenSource _cts = new();
    private readonly List<Pending> _pending = new();
    private Task? _task;
    /// <summary>
    /// Non-null only between a successful handshake and the end of that connection, so sends while
    /// disconnected are silently dropped.
    /// </summary>
    private volatile Action<string>? _send;
    /// <summary>
    /// Incremented before use, so the first command is 1 and an ack of 0 confirms nothing.
    /// </summary>
    private long _seq;
    public volatile bool Connected;
    public double LastStateAt = double.NaN;
    public long LastAck;
    public long LastRev;
    public int Connects;
    public int Resends;
    public int Fails;
    public volatile string? EndReason;

    public event Action<JsonObject, long>? StateReceived;                 // (状態, ack)
    public event Action<int, string, byte[]>? ImageReceived;              // (ページ番号, 套, 画像)
    public event Action<string, long>? Failed;                            // (何, 番号)
    public event Action<string, long, double>? Acked;                     // (何, 番号, 往復ms)
    /// <summary>
    /// つないだ なら true、切れた なら false。<see cref="Connected"/> の変わり目に
    /// 一度だけ上がる。
    /// </summary>
    public event Action<bool>? ConnectionChanged;
    public System.Action<string>? Log;

    public LiveBoardClient(IReadOnlyList<string> hosts, int port, string key, string device)
    {
        if (hosts.Count == 0) throw new ArgumentException("住所の候補が無い", nameof(hosts));
        _hosts = hosts; _host = hosts[0]; _port = port; _key = key; _device = device;
        // 8 random bytes as 16 lowercase hex characters, sent in every hello so the server sees
        // the same board across reconnects.
        Id = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
    }

    /// <summary>
    /// Loop is async, so StartNew yields a Task&lt;Task&gt;; Unwrap gives the task that ends with
    /// Loop, which DisposeAsync awaits.
    /// </summary>
    public void Start() => _task = Task.Factory.StartNew(Loop, TaskCreationOptions.LongRunning).Unwrap();

    /// <summary>送る粒。番号で引き合わせる：届いたかは状態の ack で分かる。</summary>
    public long Send(string cmd, string? v = null)
    {
        // PressT is the creation time, and the 3-second failure window counts from it, not from
        // the latest send.
        var p = new Pending { Seq = Interlocked.Increment(ref _seq), Cmd = cmd, V = v, PressT = LiveWire.Now };
        lock (_pending) _pending.Add(p);
        // Does nothing while disconnected; the command stays pending for the sweep or the next
        // reconnect.
        TrySend(p);
        return p.Seq;
    }

    /// <summary>自分が何を描いたかを親へ送る。</summary>
    public void ReportDrawn(long rev)
    {
        // Not numbered or tracked: lost if disconnected or if the write fails.
        try { _send?.Invoke(LiveWire.Drawn(rev, LiveWire.Now)); } catch (Exception) { }
    }

    public int PendingCount { get { lock (_pending) return _pending.Count; } }

    void TrySend(Pending p)
    {
        // A local copy, because the loop's cleanup can null _send between the check and the call.
        var s = _send;
        if (s == null || !Connected) return;
        try
        {
            s(LiveWire.Cmd(p.Cmd, p.Seq, p.PressT, p.V));
            // A write that throws leaves Sends and SentAt unchanged, so the next sweep tries
            // again.
            if (p.Sends > 0) Interlocked.Increment(ref Resends);
            p.Sends++;
            p.SentAt = LiveWire.Now;
        }
        catch (Exception e) { Log?.Invoke("命令を送れない：" + e.GetType().Name); }
    }

    void Sweep()
    {
        var now = LiveWire.Now;
        var resend = new List<Pending>();
        var fail = new List<Pending>();
        lock (_pending)
            foreach (var p in _pending.ToList())
            {
                // Example: PressT 10.0 at now 13.1 fails even after three sends; stop never
                // expires. The NaN test is needed because now minus NaN is never ≥ 1.
                if (p.Cmd != "stop" && now - p.PressT > 3) { _pending.Remove(p); fail.Add(p); }
                else if (double.IsNaN(p.SentAt) || now - p.SentAt >= 1) resend.Add(p);
            }
        // Events and writes run after the lock is released, so handlers never run under it.
        foreach (var p in fail)
        {
            Interlocked.Increment(ref Fails);
            Log?.Invoke($"届かなかった：{p.Cmd} seq {p.Seq}（送った {p.Sends} 回）");
            Failed?.Invoke(p.Cmd, p.Seq);
        }
        foreach (var p in resend) TrySend(p);
    }

    void OnState(string line)
    {
        // Malformed JSON throws out to Loop, which drops this connection and reconnects.
        var root = JsonNode.Parse(line) as JsonObject;
        if (root?["state"] is not JsonObject state) return;
        // Missing fields read as 0, which matches no sequence number.
        long ack = (long?)root["ack"] ?? 0, late = (long?)root["late"] ?? 0;
        var now = LiveWire.Now;
        LastStateAt = now; LastAck = ack; LastRev = (long?)state["rev"] ?? 0;
        if ((string?)state["live"] == "stopped") StoppedSeen = true;
        List<Pending> acked;
        // The ack is cumulative: with 4, 5 and 7 pending, ack 5 confirms 4 and 5 and leaves 7.
        lock (_pending) { acked = _pending.Where(p => p.Seq <= ack).ToList(); foreach (var p in acked) _pending.Remove(p); }
        // A confirmed command whose number equals late counts as failed; the others report ms
        // since press, e.g. pressed at 10.0 and acked at 10.25 gives 250.
        foreach (var p in acked)
            if (p.Seq == late)
            {
                Interlocked.Increment(ref Fails);
                Log?.Invoke($"遅いので効かなかった：{p.Cmd} seq {p.Seq}");
                Failed?.Invoke(p.Cmd, p.Seq);
            }
            else Acked?.Invoke(p.Cmd, p.Seq, (now - p.PressT) * 1000);
        StateReceived?.Invoke(state, ack);
    }

    async Task<TcpClient> ConnectAnyAsync(CancellationToken ct)
    {
        using var all = CancellationTokenSource.CreateLinkedTokenSource(ct);
        all.CancelAfter(3000);
        // Connects to every host at once, each with its own TcpClient, under one 3-second budget
        // linked to the caller's token.
        var ha = new List<string> { _host }; ha.AddRange(_hosts.Where(h => h != _host));
        var tries = ha.Select(h => (h, c: new TcpClient { NoDelay = true })).ToList();
        var tasks = tries.Select(p => p.c.ConnectAsync(p.h, _port, all.Token).AsTask()).ToList();
        var left = new List<Task>(tasks);
        int refused = 0;
        while (left.Count > 0)
        {
            var done = await Task.WhenAny(left); left.Remove(done);
            int i = tasks.IndexOf(done);
            // Failures are skipped; only active refusals are counted.
            if (!done.IsCompletedSuccessfully)
            { if (done.Exception?.InnerException is SocketException { SocketErrorCode: SocketError.ConnectionRefused }) refused++; continue; }
            all.Cancel(); // 負けた接続を畳む：片付けない接続が並ぶといつか端が尽きる
            foreach (var (h, c) in tries) if (!ReferenceEquals(c, tries[i].c)) { try { c.Dispose(); } catch (Exception) { } }
            // The first successful connect wins, and IndexOf maps its task back to the host.
            _host = tries[i].h;
            return tries[i].c;
        }
        foreach (var (_, c) in tries) { try { c.Dispose(); } catch (Exception) { } }
        // Cancellation from outside surfaces here, and Loop ignores it quietly.
        ct.ThrowIfCancellationRequested();
        // Only when every host refused, e.g. 3 hosts with 2 refused and 1 timed out gives a
        // TimeoutException instead.
        if (refused == tries.Count) throw new ListenerGoneException();
        throw new TimeoutException($"どの住所にもつなげない（{string.Join(',', _hosts)}:{_port}）");
    }

    async Task Loop()
    {
        // Not awaited: the sweeper outlives reconnects and stops only on cancellation, so pending
        // commands still expire while offline.
        _ = Task.Run(async () =>
        {
            try { while (!_cts.Token.IsCancellationRequested) { Sweep(); try { await Task.Delay(200, _cts.Token); } catch { } } }
            catch (Exception) { }
        });
        while (!_cts.Token.IsCancellationRequested && EndReason == null)
        {
            TcpClient? sock = null;
            // Only a ListenerGoneException after an earlier successful connect ends the loop.
            // Errors log only on a live link or before the first connect. Cleanup raises
            // ConnectionChanged(false) only if Connected was true.
            try
            {
                sock = await ConnectAnyAsync(_cts.Token);
                var ns = sock.GetStream();
                var reader = new StreamReader(ns, new UTF8Encoding(false), false, 65536);
                var w = new StreamWriter(ns, new UTF8Encoding(false), 4096) { AutoFlush = false };
                var wl = new object();
                // The loop's pongs and callers of Send or the sweep write from different threads;
                // the lock keeps each line whole and flushed.
                Action<string> send = line => { lock (wl) { w.Write(line); w.Write('\n'); w.Flush(); } };
                send(LiveWire.HelloBoard(_key, _device, Id));
                using (var cw = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token))
                {
                    cw.CancelAfter(5000);
                    // The handshake reply must arrive within 5 seconds and start exactly with
                    // {"ok":true.
                    var first = await reader.ReadLineAsync(cw.Token);
                    if (first == null || !first.StartsWith("{\"ok\":true", StringComparison.Ordinal))
                    {
                        Log?.Invoke("受ける側が拒んだ：" + first);
                        // A rejection mentioning "boards" ends for good, and break still runs the
                        // cleanup; other rejections retry after a second.
                        if (first != null && first.Contains("\"boards\"", StringComparison.Ordinal)) { EndReason = "boards"; break; }
                        throw new IOException("拒まれた：" + first);
                    }
                }
                // _send is published only after the handshake, so no command precedes the server's
                // ok.
                Connects++; _send = send; Connected = true;
                Log?.Invoke($"つながった：{_host}:{_port}（{Connects} 回目）");
                ConnectionChanged?.Invoke(true);
                // Every unconfirmed command goes out again on the new link, counted as a resend if
                // it was sent before.
                List<Pending> snapshot; lock (_pending) snapshot = _pending.ToList();
                foreach (var p in snapshot) TrySend(p);
                // The server pings every second, so 5 seconds without a line means the link died
                // without a close; the cancelled read drops this connection and the loop reconnects.
                using var idle = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
                while (!_cts.Token.IsCancellationRequested)
                {
                    idle.CancelAfter(5000);
                    var line = await reader.ReadLineAsync(idle.Token);
                    // Null means the server closed the stream; whether to reconnect depends on
                    // StoppedSeen.
                    if (line == null) break;
                    switch (LiveWire.KindOf(line))
                    {
                        case LiveWire.Kind.Ping:
                            var t1 = LiveWire.Now;
                            // The pong echoes the ping value with local receipt time.
                            using (var pd = JsonDocument.Parse(line)) send(LiveWire.Pong(pd.RootElement.GetProperty("ping").GetDouble(), t1));
                            break;
                        case LiveWire.Kind.State: OnState(line); break;
                        case LiveWire.Kind.Img:
                            using (var d = JsonDocument.Parse(line))
                            {
                                var e = d.RootElement;
                                // A missing property throws and drops the connection; a null jpg
                                // string decodes to an empty array.
                                ImageReceived?.Invoke(e.GetProperty("img").GetInt32(), e.GetProperty("deck").GetString() ?? "", Convert.FromBase64String(e.GetProperty("jpg").GetString() ?? ""));
                            }
                            break;
                    }
                }
                if (StoppedSeen) EndReason = "stopped";
            }
            catch (OperationCanceledException) when (_cts.Token.IsCancellationRequested) { }
            catch (ListenerGoneException) when (Connects > 0)
            { Log?.Invoke("受け口が無い：ライブは終わっている"); EndReason = "gone"; break; }
            catch (Exception e) { if (Connected || Connects == 0) Log?.Invoke("切れた・つなげない：" + e.GetType().Name + ": " + e.Message); }
            finally { var was = Connected; Connected = false; _send = null; try { sock?.Dispose(); } catch (Exception) { } if (was) ConnectionChanged?.Invoke(false); }
            // A stopped state ends the loop even when the connection died from an error.
            if (StoppedSeen) { EndReason ??= "stopped"; break; }
            try { await Task.Delay(1000, _cts.Token); } catch (OperationCanceledException) { break; }
        }
        Log?.Invoke("終わった：" + (EndReason ?? "閉じた"));
    }

    sealed class ListenerGoneException : Exception;

    public async ValueTask DisposeAsync()
    {
        // Set before cancelling so Loop's condition fails too; ??= keeps any earlier reason.
        EndReason ??= "closed";
        _cts.Cancel();
        if (_task != null) { try { await _task; } catch (Exception) { } }
    }

    /// <summary>
    /// Invariant culture keeps the numbers the same under any locale.
    /// </summary>
    public string Describe => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{_host}:{_port}・つないだ {Connects} 回・送り直し {Resends}・届かない {Fails}");

    /// <summary>
    /// SentAt stays NaN until the first successful write.
    /// </summary>
    sealed class Pending { public required long Seq; public required string Cmd; public string? V; public double PressT; public int Sends; public double SentAt = double.NaN; }
}
