/*
 * Keeps one TCP connection to a receiver alive, tries candidate hosts, and streams frame lines
 * over it. On each connection it sends a hello with the key and device, requires an ok reply,
 * sends the header line, and then sends the newest frame whenever _sig is released. The single
 * _slot, guarded by _slotLock, holds at most one pending frame; the send loop takes it and clears
 * it, so frames are never queued. A background reader on the same stream answers pings, stores the
 * latest guide and records a stop from the peer. After a drop the loop waits one second and
 * reconnects unless either side has stopped. Start must be called before anything is sent, and
 * StopAsync or DisposeAsync ends the loop.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using NorroRia.Motion.Live;
using static NorroRia.Motion.Live.LivePrep;

namespace NorroRia.LiveNet;

/// <summary>
/// Mac の受信口へフレームを送る土管。切れたらつなぎ直す。
/// 送るのは最新の 1 フレームだけで、待ち行列を持たない。
/// </summary>
public sealed class LiveSender : IAsyncDisposable
{
    private readonly IReadOnlyList<string> _hosts;   // 同じ相手の住所の候補、上から順に
    private readonly string _key, _device, _header;
    private readonly string _name;       // 相手の名前。空なら住所を名乗る
    /// <summary>
    /// Starts as the first candidate. ConnectAnyAsync replaces it with whichever candidate
    /// answered, and later reconnects try that host first.
    /// </summary>
    private string _host;                // 今つながっている住所（つながると決まった順に入る）
    private readonly int _port;
    private readonly object _slotLock = new();   // 送り側のスロット（最新 1 個）だけの排他
    /// <summary>
    /// Holds the frame, its values and its network times. A newer offer replaces an unsent one, and
    /// the slot is cleared on every new connection so a frame from before the drop is not sent.
    /// </summary>
    private (LiveFrame, IReadOnlyDictionary<string, double>, LiveWire.NetTimes)? _slot;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Has no practical upper count. The send loop also wakes every 200 ms, so extra releases only
    /// cause waits that find the slot empty.
    /// </summary>
    private readonly SemaphoreSlim _sig = new(0, int.MaxValue);
    private Task _task = null!;

    public volatile bool Hold;
    /// <summary>いま相手とつながっている。</summary>
    public volatile bool Connected;
    /// <summary>受け側の返事が準備を求めた（つないだときに決まる）。</summary>
    public volatile bool MacPrep;
    /// <summary>直近の合図（読む側は任意のスレッドから）。</summary>
    private Guide? _guide;
    public long Guides;
    public Guide? Guide => Volatile.Read(ref _guide);

    /// <summary>
    /// Of these counters, the loop updates only Sent, Connects and Bytes, and it does so with
    /// Interlocked.
    /// </summary>
    public long Offered, Sent, BoxDropped, Held, NotConnected, Connects, Bytes;
    public double SerializeMsSum;

    /// <summary>つないだときのカウントダウンの秒数。</summary>
    public double CountdownSeconds = 3.0;
    /// <summary>
    /// For example, a drop at 10.0 s and a reconnect at 13.0 s give a gap of 3.0, which is within
    /// 5.0, so there is no countdown. A reconnect at 16.0 s gives a gap of 6.0 and sets HoldUntil
    /// to 16.0 + 3.0 = 19.0.
    /// </summary>
    public double ReCalibGap = 5.0;              // この秒数以内のつなぎ直しではカウントダウンしない

    // HoldUntil=カウントダウンの終わる時刻／PeerStoppedAt=止める合図が来た時刻
    public double HoldUntil = double.NaN, LastConnectAt = double.NaN;
    public double LastDisconnectAt = double.NaN, LastGap = double.NaN;
    public double PeerStoppedAt = double.NaN;

    public string? LastError { get; private set; }
    public Action<string>? Log;
    private volatile Action<string>? _sendLine;  // 送っている間だけ入っている（止める合図の口）
    public volatile string? PeerStopped;         // 相手から止める合図が来た（その名乗り）

    /// <summary>
    /// Set by StopAsync and checked after every connection ends, so the loop returns instead of
    /// reconnecting.
    /// </summary>
    private volatile bool _stopping;             // 自分で止めた（つなぎ直さない）

    public LiveSender(string host, int port, string key, string device, string headerLine)
    { _hosts = new[] { host }; _host = host; _port = port; _key = key; _device = device; _header = headerLine; _name = ""; }
    /// <summary>住所の候補をいくつも持つ（つなぐときに順に当てる）。</summary>
    public LiveSender(IReadOnlyList<string> hosts, int port, string key, string device, string headerLine, string name = "")
    {
        // An empty list is rejected because _host is taken from the first entry.
        if (hosts.Count == 0) throw new ArgumentException("住所の候補が無い", nameof(hosts));
        _hosts = hosts; _host = hosts[0]; _port = port; _key = key; _device = device; _header = headerLine; _name = name;
    }
    /// <summary>
    /// False until Start has run, because _task is still null before then.
    /// </summary>
    public bool Ended => _task?.IsCompleted == true;
    /// <summary>掲示に出す名前（相手の名前が分からないあいだは住所）。</summary>
    public string Name => _name.Length > 0 ? _name : _host;
    public IReadOnlyList<string> Hosts => _hosts;
    /// <summary>「つなげるコード」を解釈する。形が合わないなら null。</summary>
    public static (string Host, int Port, string Key)? ParseTarget(string s)
    {
        var p = s.Split(':');
        return p.Length == 3 && int.TryParse(p[1], out int port) ? (p[0], port, p[2]) : null;
    }
    public string Describe => $"{_host}:{_port}{(_hosts.Count > 1 ? $"（候補 {_hosts.Count}）" : "")}";

    /// <summary>止める合図を（つながっていれば）送り、少し待ってから閉じる。
    /// `by` は止めた側の名乗り。</summary>
    public async Task StopAsync(string by = "phone")
    {
        // Set first, so a drop that happens while the stop line is being sent still does not cause
        // a reconnect.
        _stopping = true;
        if (Connected)
        {
            // Copied to a local because the loop's finally block sets _sendLine to null when the
            // connection ends.
            var send = _sendLine;
            if (send != null)
            {
                try { send(LiveWire.Stop(by)); Log?.Invoke("止めた合図を送った（" + by + "）"); }
                catch (Exception ex) { Log?.Invoke("止めた合図を送れない：" + ex.GetType().Name); }
                // 返事は待たない。切れるのを最大 0.5 秒だけ待つ
                var sw = Stopwatch.StartNew();
                while (Connected && sw.ElapsedMilliseconds < 500) await Task.Delay(20);
            }
        }
        // Cancels the loop and waits for it; the loop's finally block closes the client.
        await DisposeAsync();
    }

    /// <summary>候補が一つか、一度つながった後なら今の住所へ当てる（候補が一つなら 3 秒、
    /// 複数なら 1 秒で打ち切る）。候補が複数でそれが外れたら、全部へ並行に 3 秒当て、
    /// 最初につながったもの以外は捨てる。全部だめなら最後の理由で返す。</summary>
    private async Task<TcpClient> ConnectAnyAsync(CancellationToken ct)
    {
        // Connects > 0 means a candidate has answered before, so a reconnect first tries that
        // remembered host, with only a 1 s limit when there are several candidates.
        if (_hosts.Count == 1 || Connects > 0)
        {
            var single = new TcpClient { NoDelay = true };
            try
            {
                using var cc = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cc.CancelAfter(_hosts.Count == 1 ? 3000 : 1000);
                await single.ConnectAsync(_host, _port, cc.Token);
                return single;
            }
            catch (Exception) when (_hosts.Count > 1 && !ct.IsCancellationRequested) { single.Dispose(); }
            catch { single.Dispose(); throw; }
        }
        using var all = CancellationTokenSource.CreateLinkedTokenSource(ct);
        all.CancelAfter(3000);
        // Each candidate gets its own client and connect task, and all of them share the 3 s
        // limit.
        var tries = _hosts.Select(h => (host: h, client: new TcpClient { NoDelay = true })).ToList();
        var tasks = tries.Select(t => t.client.ConnectAsync(t.host, _port, all.Token).AsTask()).ToList();
        var left = tasks.ToList();
        Exception? last = null;
        while (left.Count > 0)
        {
            var done = await Task.WhenAny(left);
            left.Remove(done);
            // tasks keeps its full length while left shrinks, so this index still matches tries.
            int i = tasks.IndexOf(done);
            if (done.IsCompletedSuccessfully)
            {
                // Cancelling first stops the attempts that are still pending, and then their
                // clients are disposed.
                all.Cancel();
                foreach (var (host, client) in tries) if (client != tries[i].client)
                    { try { client.Dispose(); } catch { } }
                if (_host != tries[i].host) Log?.Invoke($"住所 {tries[i].host} で通った（候補 {string.Join(",", _hosts)}）");
                _host = tries[i].host;
                return tries[i].client;
            }
            // A cancelled or timed-out attempt has no inner exception, so it is recorded as
            // cancellation and reported below as a timeout.
            last = (done.Exception?.InnerException) ?? new OperationCanceledException();
        }
        foreach (var (host, client) in tries) { try { client.Dispose(); } catch { } }
        // Outer cancellation takes priority over the timeout message, so the loop can exit
        // quietly.
        ct.ThrowIfCancellationRequested();
        throw last is OperationCanceledException
            ? new TimeoutException($"どの住所にもつなげない（{string.Join(",", _hosts)}:{_port}、3 秒）")
            : last ?? new IOException("つなげない");
    }

    /// <summary>
    /// Unwrap makes _task complete when Loop finishes, not at Loop's first await.
    /// </summary>
    public void Start() => _task = Task.Factory.StartNew(Loop, TaskCreationOptions.LongRunning).Unwrap();

    /// <summary>
    /// Hands the newest frame (with its stage timings and capture times) to the send loop. The
    /// slot holds one frame, so an unsent one is replaced; frames are only counted while not
    /// connected, and held back while Hold is set or the countdown after connecting runs.
    /// </summary>
    public void Offer(LiveFrame f, IReadOnlyDictionary<string, double> ms, LiveWire.NetTimes net)
    {
        Offered++;
        if (!Connected) { NotConnected++; return; }
        if (Hold || LiveWire.Now < HoldUntil) { Held++; return; }
        lock (_slotLock)
        {
            if (_slot != null) BoxDropped++;
            _slot = (f, ms, net);
        }
        _sig.Release();
    }

    private async Task Loop()
    {
        var ct = _cts.Token;
        while (!ct.IsCancellationRequested)
        {
            TcpClient? client = null;
            try
            {
                client = await ConnectAnyAsync(ct);
                // A link that died without a close stops taking bytes; a write blocked 5 s on the
                // full send buffer throws, and the loop reconnects.
                client.SendTimeout = 5000;
                var s = client.GetStream();
                var rd = new StreamReader(s, new UTF8Encoding(false), false, 4096);
                var w = new StreamWriter(s, new UTF8Encoding(false), 16384) { AutoFlush = false };
                object wl = new();
                // The lock stops pong replies from the reader, frame lines from the send loop and
                // the stop line from StopAsync from interleaving on the shared writer.
                void SendLine(string line) { lock (wl) { w.Write(line); w.Write('\n'); w.Flush(); } }  // 行末は \n 一つ（Bytes の +1 と合う）
                SendLine(LiveWire.Hello(_key, _device));

                using var hello = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The receiver has 5 s to reply to the hello. A missing, closed or non-ok reply
                // fails this attempt, and the loop retries.
                hello.CancelAfter(5000);
                var ack = await rd.ReadLineAsync(hello.Token);
                if (ack == null || !ack.StartsWith("{\"ok\":true", StringComparison.Ordinal)) throw new IOException("受け側が拒んだ：" + ack);
                MacPrep = LiveWire.IsOkPrep(ack);       // 受ける側が準備を求めているか
                SendLine(_header);

                double now = LiveWire.Now;
                // Stays NaN until a disconnect has been recorded.
                LastGap = double.IsNaN(LastDisconnectAt) ? double.NaN : now - LastDisconnectAt;
                LastConnectAt = now;
                if (MacPrep) HoldUntil = double.NaN;     // 準備をするので、保留は出さない
                else if (Connects == 0 || !(LastGap <= ReCalibGap)) HoldUntil = now + CountdownSeconds;
                Interlocked.Increment(ref Connects);
                lock (_slotLock) _slot = null;

                // Published before Connected, so whenever StopAsync sees Connected it also finds a
                // writer.
                _sendLine = SendLine;                   // 止める合図の口（書き込みは排他）
                Connected = true;
                Log?.Invoke($"つながった：{Describe}（{Connects} 回目{(double.IsNaN(LastGap) ? "" : $"・切れていた {LastGap:0.00} 秒")}{(MacPrep ? "・受ける側が準備をする" : "")}）");

                // ping の返事・次の合図・止める合図を背で読む
                using var lc = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // Ends on end of stream, on a stop message, on cancellation or on an exception;
                // the send loop stops when it sees this task complete.
                var readTask = Task.Run(async () =>
                {
                    // The receiver pings every second, so 5 seconds without a line means the link
                    // died without a close; the cancelled read ends this reader.
                    using var idle = CancellationTokenSource.CreateLinkedTokenSource(lc.Token);
                    while (!lc.IsCancellationRequested)
                    {
                        idle.CancelAfter(5000);
                        var l = await rd.ReadLineAsync(idle.Token);
                        if (l == null) break;
                        switch (LiveWire.KindOf(l))
                        {
                            case LiveWire.Kind.Ping:      // 受けた時刻を添えて返す
                                { double tNow = LiveWire.Now;
                                  using var jd = JsonDocument.Parse(l);
                                  double tSent = jd.RootElement.GetProperty("ping").GetDouble();
                                  // Returns the ping's own send time together with the time it was
                                  // received here.
                                  SendLine(LiveWire.Pong(tSent, tNow)); }
                                break;
                            case LiveWire.Kind.Guide:     // 次の合図（前の合図は新しいものに置き換わる）
                                if (LivePrep.ParseGuide(l) is { } g)
                                    { Volatile.Write(ref _guide, g); Interlocked.Increment(ref Guides); }
                                break;
                            case LiveWire.Kind.Stop:      // 止める合図（この後はつなぎ直さない）
                                using (var jd2 = JsonDocument.Parse(l))
                                {
                                    PeerStoppedAt = LiveWire.Now;
                                    PeerStopped = jd2.RootElement.GetProperty("stop").GetString() ?? "mac";
                                    Log?.Invoke("相手が止めた：" + PeerStopped);
                                }
                                // Returning ends the reader, which ends the send loop, and
                                // PeerStopped then prevents a reconnect.
                                return;
                        }
                    }
                }, CancellationToken.None);

                // ループ：最新スロットを一つ持って送る
                while (!ct.IsCancellationRequested && !readTask.IsCompleted)
                {
                    // The 200 ms timeout lets the loop notice that the reader has finished even
                    // when no frame arrives.
                    if (await _sig.WaitAsync(200, ct))
                    {
                        (LiveFrame, IReadOnlyDictionary<string, double>, LiveWire.NetTimes)? item;
                        lock (_slotLock) { item = _slot; _slot = null; }
                        if (item is { } it)
                        {
                            double t0 = LiveWire.Now;
                            string line = LiveRecordWriter.FrameLine(it.Item1, it.Item2);
                            double t1 = LiveWire.Now;
                            // Counts only the time spent serializing the frame, not the time spent
                            // writing it.
                            SerializeMsSum += (t1 - t0) * 1000.0;
                            string full = LiveWire.WithNet(line, it.Item3, t1);   // 送る前に通信の時刻を付ける（記録には付けない）
                            SendLine(full);
                            Interlocked.Increment(ref Sent);
                            // The +1 counts the '\n' that SendLine appends.
                            Interlocked.Add(ref Bytes, full.Length + 1);
                        }
                    }
                }
                lc.Cancel();         // 読む側も止める

                if (PeerStopped != null || _stopping) return;   // 止めたので、再接続はしない
                if (readTask.IsFaulted)
                    throw readTask.Exception?.InnerException ?? readTask.Exception;
                if (!ct.IsCancellationRequested)
                    throw new IOException("受け側が切った");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch (Exception ex)
            { LastError = $"{ex.GetType().Name}: {ex.Message}"; if (Connected || double.IsNaN(LastDisconnectAt)) Log?.Invoke("切れた・つなげない：" + LastError); }
            finally
            {
                // On a real drop the time is always updated. Failed attempts set it only if it is
                // unset, so the gap is measured from when the link was lost.
                if (Connected) LastDisconnectAt = LiveWire.Now;
                else if (double.IsNaN(LastDisconnectAt)) LastDisconnectAt = LiveWire.Now;
                Connected = false;
                // Cleared so StopAsync does not write to a stream that has been closed.
                _sendLine = null;
                try { client?.Dispose(); } catch { }
            }
            if (PeerStopped != null || _stopping) return;       // 相手が止めた／自分で止めた——つなぎ直さない

            // Waits one second before reconnecting; cancellation during the wait ends the loop.
            try { await Task.Delay(1000, ct); }   // つなぎ直す前に 1 秒置く
            catch (OperationCanceledException) { return; }
        }
    }

    public async ValueTask DisposeAsync()
    {
        _cts.Cancel();
        // Errors are swallowed here because the loop has already recorded them in LastError.
        if (_task != null) { try { await _task; } catch { } }
    }
}
