/*
 * Listens on a TCP port for one camera connection and any number of remote-control boards. Camera
 * header lines become solve-loop start items and prep runs, and board command lines become
 * filtered BoardCommand events. Accepted clients go to Handle on the thread pool, and frames
 * posted to the shared LiveSolveLoop pass through PrepFeed, which also sends guide lines back to
 * the camera. Board state lives in _boards and _boardSeq, and each board has its own bounded
 * outgoing channel that PublishState and SendImageOnce fill. Start must run first, and StopAsync
 * or DisposeAsync closes the boards, then the listener, then the current connection.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Channels;
using NorroRia.Motion.Live;
using NorroRia.Presentation;

namespace NorroRia.LiveNet;

public sealed partial class LiveReceiver : IAsyncDisposable
{
    /// <summary>
    /// A board not heard from within this many seconds drops out of BoardDevices, but it stays in
    /// _boards and is still counted by BoardCount.
    /// </summary>
    public const double BoardSilentSeconds = 3;
    /// <summary>
    /// A command pressed longer ago than this, measured on the local clock, is refused unless it is
    /// stop.
    /// </summary>
    public const double LateSeconds = 3;

    /// <summary>
    /// BoardCmds and BoardDups are bumped with Interlocked; BoardCmds counts every parsed command,
    /// including duplicates and late ones.
    /// </summary>
    public long BoardCmds, BoardDups, BoardAccepted, BoardRejected;

    readonly List<Board> _boards = [];
    /// <summary>
    /// Holds the highest accepted seq per board id, guarded by locking the dictionary itself. A
    /// missing id reads as 0, so a board's first seq must be positive to be accepted.
    /// </summary>
    readonly Dictionary<string, long> _boardSeq = [];

    /// <summary>
    /// Stamps the line with LiveWire.Now and appends it to Events under a lock on the list. Log
    /// gets only the bare text, without the stamp.
    /// </summary>
    void Ev(string s)
    {
        var l = string.Create(CultureInfo.InvariantCulture, $"{LiveWire.Now:0.000}\t{s}");
        lock (Events) { Events.Add(l); }
        Log?.Invoke(s);
    }

    /// <summary>
    /// Swapped with Volatile so board threads always read a whole body; it starts as an empty JSON
    /// object.
    /// </summary>
    string _stateBody = "{}";
    readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Guards _cur between the connection handler and StopAsync and DisposeAsync.
    /// </summary>
    readonly object _lock = new();

    public string Device { get; private set; } = "";

    /// <summary>
    /// Stays NaN until the first receipt; OnHeader reads NaN as an infinite gap, so the first
    /// header always rebuilds.
    /// </summary>
    public double LastRecv = double.NaN;
    public double LastHeaderAt = double.NaN;

    readonly string _key;
    readonly LiveSolveLoop _loop;
    readonly string _outDir;
    readonly string _tag;
    /// <summary>先の接続が切れてから見出しをもう一度受けるまでの間（秒）。これ以上開いたら
    /// 機が替わった／角度が変わった物として物を作り直す（校正し直す）。</summary>
    public double ReCalibGap = 5;

    public readonly LivePrep.Memory PrepMemory = new();
    public readonly LiveWire.Clock Clock = new();

    public readonly List<string> Events = [];

    TcpListener? _listener;
    Task? _accept;
    Conn? _cur;
    /// <summary>
    /// RedoNow clears this so the next header cannot take the "same header" shortcut.
    /// </summary>
    string? _lastHeaderKey;
    /// <summary>
    /// Counts rebuilds and names the output files: the first run uses the tag as is, the second
    /// uses tag_2.
    /// </summary>
    int _begins;

    public LiveReceiver(string key, LiveSolveLoop loop, string outDir, string tag)
    {
        _key = key;
        _loop = loop;
        _outDir = outDir;
        _tag = tag;
    }

    public sealed record BoardCmd(string BoardId, string Device, string Cmd, string? V, long Seq, double PressAt, double RecvAt);
    public event Action<BoardCmd>? BoardCommand;
    public event Action<string, string, bool>? BoardChanged;
    public event Action<string, string, long, double>? BoardDrawn;

    public Action<string>? Log;
    public int Port { get; private set; }

    public bool PrepOn;
    public volatile bool HoldPrep;
    bool _prepEverStarted;

    public IReadOnlyList<string> BoardDevices
    {
        get
        {
            var now = LiveWire.Now;
            lock (_boards)
            {
                return _boards.Where(b => now - b.LastHeard < BoardSilentSeconds).Select(b => b.Device).ToList();
            }
        }
    }

    public int BoardCount
    {
        get
        {
            lock (_boards) { return _boards.Count; }
        }
    }

    /// <summary>
    /// GetProperty throws when cmd or seq is missing, and that exception reaches the caller. A
    /// missing or non-number t becomes NaN, and a missing or non-string v becomes null. After
    /// parsing, the command is dropped as a duplicate, dropped as late, or raised through
    /// BoardCommand.
    /// </summary>
    void OnBoardCmd(Board me, string line, double now)
    {
        string cmd;
        long seq;
        double t;
        string? v;
        using (var d = JsonDocument.Parse(line))
        {
            var r = d.RootElement;
            cmd = r.GetProperty("cmd").GetString() ?? "";
            seq = r.GetProperty("seq").GetInt64();
            t = r.TryGetProperty("t", out var tk) && tk.ValueKind == JsonValueKind.Number ? tk.GetDouble() : double.NaN;
            v = r.TryGetProperty("v", out var vk) && vk.ValueKind == JsonValueKind.String ? vk.GetString() : null;
        }
        Interlocked.Increment(ref BoardCmds);
        bool dup;
        // The check and the store share one lock so two lines from one board cannot both pass as
        // new. With last = 7, seq 7 or 5 is a duplicate; seq 9 is accepted and stored even if 8
        // never arrived.
        lock (_boardSeq)
        {
            var last = _boardSeq.GetValueOrDefault(me.Id);
            dup = seq <= last;
            if (!dup) _boardSeq[me.Id] = seq;
        }
        if (dup)
        {
            Interlocked.Increment(ref BoardDups);
            Ev(string.Create(CultureInfo.InvariantCulture,
                $"板の命令：{cmd} seq {seq}（{me.Device}）は受けた物の送り直し → 効かせない"));
            // Sending the current state back shows the board that its seq was already taken.
            me.Out.Writer.TryWrite(StateFor(me));
            return;
        }
        // 押した時点は板の時計を手元の時計へ直した物（板の授時が無ければ測らない）
        var pressAt = double.NaN;
        // When the board clock gives an offset, its first item is subtracted from the board time
        // t. With t = 100.0 and offset 40.0, pressAt is 60.0, and at now = 64.5 the 4.5-second gap
        // exceeds LateSeconds. With no offset, pressAt stays NaN and lateness is not checked.
        if (!double.IsNaN(t) && me.Clock.At(now) is { } off) pressAt = t - off.Item1;
        if (cmd != "stop" && !double.IsNaN(pressAt) && now - pressAt > LateSeconds)
        {
            // The late seq is already stored in _boardSeq, so a resend of it counts as a
            // duplicate. Late tells the board which press was refused.
            me.Late = seq;
            Ev(string.Create(CultureInfo.InvariantCulture,
                $"板の命令：{cmd} seq {seq}（{me.Device}）は押してから {now - pressAt:0.00} 秒 → 遅いので効かせない"));
            me.Out.Writer.TryWrite(StateFor(me));
            return;
        }
        BoardCommand?.Invoke(new BoardCmd(me.Id, me.Device, cmd, v, seq, pressAt, now));
    }

    /// <summary>
    /// Combines the shared body with this board's last accepted seq and its last late seq.
    /// </summary>
    string StateFor(Board b)
    {
        long seq;
        lock (_boardSeq) { seq = _boardSeq.GetValueOrDefault(b.Id); }
        var late = b.Late;
        return LiveWire.State(Volatile.Read(ref _stateBody), seq, late);
    }

    /// <summary>
    /// Stores the body before the loop so boards added afterwards also get it from StateFor.
    /// </summary>
    public void PublishState(string body)
    {
        Volatile.Write(ref _stateBody, body);
        lock (_boards)
        {
            foreach (var b in _boards) b.Out.Writer.TryWrite(StateFor(b));
        }
    }

    /// <summary>まだ受けていない板にだけ図を一度送る（同じ key は一度きり）。</summary>
    public void SendImageOnce(string key, Func<string?> line)
    {
        // Targets are picked under the lock. The line is built only when some board still needs
        // the image, and a null result marks nothing, so a later call tries again.
        List<Board> targets;
        lock (_boards) { targets = _boards.Where(b => !b.ImgSent.Contains(key)).ToList(); }
        if (targets.Count == 0) return;
        var text = line();
        if (text == null) return;
        foreach (var b in targets)
        {
            b.ImgSent.Add(key);
            b.Out.Writer.TryWrite(text);
        }
    }

    /// <summary>
    /// Completing each channel stops further writes. Queued lines get up to 300 ms to drain,
    /// checked every 10 ms, and then every board is cancelled and its client disposed regardless.
    /// </summary>
    async Task CloseBoardsAsync()
    {
        List<Board> all;
        lock (_boards) { all = _boards.ToList(); }
        if (all.Count == 0) return;
        foreach (var b in all) b.Out.Writer.TryComplete();
        var sw = Stopwatch.StartNew();
        while (sw.ElapsedMilliseconds < 300 && all.Any(b => b.Out.Reader.Count > 0)) await Task.Delay(10);
        foreach (var b in all)
        {
            b.Cts.Cancel();
            try { b.C.Dispose(); } catch { }
        }
    }

    public LivePrep? Prep => _prep;

    /// <summary>画面のボタン：準備をやり直す。</summary>
    public void RedoPrep() => _redo = true;

    /// <summary>
    /// Returns false unless prep is held for a remote, so a repeated press does nothing. It sets
    /// the same _redo flag as RedoPrep.
    /// </summary>
    public bool StartPrep()
    {
        if (!HoldPrep) return false;
        HoldPrep = false;
        Ev("リモコンの「準備を始める」→ 準備を始める");
        _redo = true;
        return true;
    }

    volatile LivePrep? _prep;
    int _prepLogSeen;
    public int PrepRuns { get; private set; }
    volatile bool _redo;
    string? _lastHeaderLine;

    /// <summary>
    /// With port 0 it tries 8780 through 8784 and keeps the first that binds; a given port gets one
    /// try. If nothing binds, it throws with the last socket error, and the accept loop starts only
    /// after a successful bind.
    /// </summary>
    public void Start(int port = 0)
    {
        Exception? last = null;
        for (var i = 0; i < (port > 0 ? 1 : 5); i++)
        {
            var p = port > 0 ? port : 8780 + i;
            try
            {
                var l = new TcpListener(IPAddress.Any, p);
                l.Start();
                _listener = l;
                Port = p;
                break;
            }
            catch (SocketException e) { last = e; }
        }
        if (_listener == null) throw new InvalidOperationException("受け口を開けない：" + last?.Message);
        _accept = Task.Run(AcceptLoop);
        Ev($"受け口を開いた：番号 {Port}・住所の候補 {string.Join(",", LocalAddresses())}");
    }

    /// <summary>
    /// Each mark returned by Feed is posted to the loop, and log entries beyond _prepLogSeen are
    /// copied out. The guide line goes to the camera only when it changed, and a send failure is
    /// ignored so feeding goes on.
    /// </summary>
    void PrepFeed(LivePrep pp, LiveFrame f, Conn me)
    {
        bool changed;
        foreach (var m in pp.Feed(f, out changed)) _loop.Post(new LiveSolveLoop.Item { Mark = m });
        while (_prepLogSeen < pp.Log.Count)
        {
            Ev("準備：" + pp.Log[_prepLogSeen]);
            _prepLogSeen++;
        }
        if (!changed) return;
        var g = pp.Current;
        Ev(string.Create(CultureInfo.InvariantCulture,
            $"準備の案内：{g.Stage}・{g.Key}{(g.N > 0 ? $"・{g.N}" : "")}（コマ {f.T:0.000}）"));
        try { me.Send(LivePrep.GuideLine(g)); } catch { }
    }

    /// <summary>
    /// Needs a prior header and PrepOn. It clears EarPct and the header key, then replays the last
    /// header as forced.
    /// </summary>
    void RedoNow(double now)
    {
        if (_lastHeaderLine == null || !PrepOn) return;
        PrepMemory.EarPct = double.NaN;
        Ev("準備をやり直す（画面のボタン）");
        _lastHeaderKey = null;
        OnHeader(_lastHeaderLine, now, forced: true);
    }

    /// <summary>
    /// Width, height and fps are required; intrinsics count only when they have exactly four comma
    /// parts, parsed with the invariant culture.
    /// </summary>
    void OnHeader(string line, double now, bool forced = false)
    {
        using var d = System.Text.Json.JsonDocument.Parse(line);
        var r = d.RootElement;
        var width = r.GetProperty("width").GetInt32();
        var height = r.GetProperty("height").GetInt32();
        var fps = r.GetProperty("fps").GetDouble();
        double[]? intr = null;
        if (r.TryGetProperty("intrinsics", out var ik))
        {
            var parts = ik.GetString()?.Split(',');
            if (parts is { Length: 4 }) intr = [.. parts.Select(x => double.Parse(x, CultureInfo.InvariantCulture))];
        }
        // 見出しが前と同じで切れていた時間が短い物は、機が替わった訳ではなく障りがあっただけ：
        // 校正を作り直さない。
        var key = $"{Device}|{width}x{height}|{fps}|{(intr == null ? "" : string.Join(",", intr))}";
        // With ReCalibGap 5 and LastRecv 10.0, a header at 13.0 with the same key keeps
        // calibration, while one at 16.0 rebuilds.
        var gap = double.IsNaN(LastRecv) ? double.PositiveInfinity : now - LastRecv;
        var mirror = r.TryGetProperty("mirror", out var mk) && mk.ValueKind == System.Text.Json.JsonValueKind.String && mk.GetString() == "1";
        if (!forced) LastHeaderAt = now;   // やり直しでは動かさない
        _lastHeaderLine = line;
        if (key == _lastHeaderKey && gap <= ReCalibGap)
        {
            Ev(string.Create(CultureInfo.InvariantCulture,
                $"見出し：前と同じ・切れていた {gap:0.00} 秒 → 校正はそのまま"));
            return;
        }
        _lastHeaderKey = key;
        _begins++;
        var tag = _begins == 1 ? _tag : $"{_tag}_{_begins}";
        var begin = new LiveSolveLoop.Begin
        {
            Width = width, Height = height, Fps = fps, Intrinsics = intr, HeaderLine = line,
            RecordPath = Path.Combine(_outDir, $"{tag}.recv.jsonl"),
            DeltasPath = Path.Combine(_outDir, $"{tag}.deltas.jsonl")
        };
        if (PrepOn)
        {
            // The run number PrepRuns + 1 matches PrepRuns after the increment below.
            begin.PrepBegin = LivePrep.Mark("begin", 0, ",\"run\":" + (PrepRuns + 1).ToString(CultureInfo.InvariantCulture));
            _prepLogSeen = 0;
            _prep = new LivePrep(width, height, mirror, Device, PrepMemory);
            // Holds only for the first prep, never on a forced redo, and only while a board is
            // connected. Once a prep has started unheld, later headers never hold.
            if (!_prepEverStarted && !forced && BoardCount > 0)
            {
                HoldPrep = true;   // リモコンがつながっている：その指で始める
                Ev("リモコンがつながっている → 準備はリモコンの「準備を始める」まで待つ");
            }
            if (!HoldPrep) _prepEverStarted = true;
            // 実測の停の守り（shallow）・空き地と渡し（hint）——準備の始めに渡す
            if (Environment.GetEnvironmentVariable("ATOI_LIVE_PREP_STILL") == "cur") _prep.StillRobust = false;
            if (Environment.GetEnvironmentVariable("ATOI_LIVE_PREP_PLACE") == "0") _prep.PlaceHint = false;
            PrepRuns++;
        }
        // The start item is posted whether or not prep is on.
        _loop.Post(new LiveSolveLoop.Item { Start = begin });
        Ev(string.Create(CultureInfo.InvariantCulture,
            $"見出し：{width}×{height}・{fps}fps・画角 {(intr == null ? "なし" : "あり")}・{(double.IsInfinity(gap) ? "初めて" : $"切れていた {gap:0.00} 秒")} → 当てを作り直す（校正し直す{(PrepOn ? "・準備から" : "")}）・記録 {begin.RecordPath}"));
    }

    /// <summary>
    /// An interface whose name starts with, or whose description contains, any of these is treated
    /// as not physical.
    /// </summary>
    static readonly string[] VirtualPrefixes =
        ["utun", "bridge", "vmnet", "vnic", "awdl", "llw", "anpi", "ppp", "ipsec", "gif", "stf", "tap", "tun",
         "vEthernet", "VirtualBox", "VMware", "Hyper-V"];

    /// <summary>写す先の候補（IP・よい順）。QR に入れて渡す。</summary>
    public static List<string> QrAddresses()
        => Ranked().Where(x => x.Rank < 2).Select(x => x.Ip).Take(6).ToList();

    /// <summary>
    /// Lists every ranked address, including public ones.
    /// </summary>
    public static List<string> LocalAddresses()
        => [.. Ranked().Select(x => x.Ip)];

    /// <summary>
    /// Takes IPv4 addresses only, from interfaces that are up and not loopback. Rank 0 is a private
    /// address on a physical interface, rank 1 is any other private address, and rank 2 is public.
    /// Within a rank, enumeration order is kept. QrAddresses keeps ranks 0 and 1, up to six
    /// addresses.
    /// </summary>
    static List<(string Ip, int Rank)> Ranked()
    {
        var list = new List<(string ip, int rank, int order)>();
        var order = 0;
        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.OperationalStatus != OperationalStatus.Up) continue;
            if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            var physical = ni.NetworkInterfaceType is NetworkInterfaceType.Ethernet or NetworkInterfaceType.FastEthernetT or NetworkInterfaceType.Wireless80211 or NetworkInterfaceType.GigabitEthernet
                && !VirtualPrefixes.Any(p => ni.Name.StartsWith(p, StringComparison.OrdinalIgnoreCase)
                                          || ni.Description.Contains(p, StringComparison.OrdinalIgnoreCase));
            foreach (var ua in ni.GetIPProperties().UnicastAddresses)
            {
                if (ua.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                var priv = LiveLink.IsPrivate(ua.Address);
                list.Add((ua.Address.ToString(), !priv ? 2 : physical ? 0 : 1, order++));
            }
        }
        return [.. list.OrderBy(x => x.rank).ThenBy(x => x.order).Select(x => (x.ip, x.rank))];
    }

    /// <summary>
    /// Sends the stop line and half-closes the send side so the peer sees the end, then waits up to
    /// 500 ms for Connected to drop. With no current connection it disposes at once; a send failure
    /// is only logged.
    /// </summary>
    public async Task StopAsync(string by)
    {
        _stopping = true;
        Conn? me;
        lock (_lock) { me = _cur; }
        if (me != null)
        {
            try
            {
                me.Send(LiveWire.Stop(by));
                me.C.Client.Shutdown(SocketShutdown.Send);
                Ev("止めた合図を送った（" + by + "）");
            }
            catch (Exception e) { Ev("止めた合図を送れない：" + e.GetType().Name); }
            var sw = Stopwatch.StartNew();
            while (Connected && sw.ElapsedMilliseconds < 500) await Task.Delay(20);
        }
        await DisposeAsync();
    }

    /// <summary>止める合図を出したことを言う印（<see cref="StopAsync"/>）。</summary>
    volatile bool _stopping;
    public volatile bool Connected;

    public long Received, Rejected, Accepted, SeqGaps, SeqMissing, Bytes;
    public volatile string? PeerStopped;
    long _lastSeq;

    /// <summary>
    /// Any exception from accepting, including cancellation or a stopped listener, ends the loop.
    /// Each client runs on its own task, which is not awaited.
    /// </summary>
    async Task AcceptLoop()
    {
        var ct = _cts.Token;
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener!.AcceptTcpClientAsync(ct); }
            catch (Exception) { break; }
            _ = Task.Run(() => Handle(client));
        }
    }

    sealed class Board
    {
        public required string Id;
        public required string Device;
        public required string Remote;
        public required TcpClient C;
        public required StreamWriter W;
        /// <summary>
        /// Holds at most 256 lines; when full it drops the oldest, so a slow board loses old lines
        /// instead of blocking publishers.
        /// </summary>
        public readonly Channel<string> Out = Channel.CreateBounded<string>(
            new BoundedChannelOptions(256) { FullMode = BoundedChannelFullMode.DropOldest, SingleReader = true });
        public readonly CancellationTokenSource Cts = new();
        public readonly LiveWire.Clock Clock = new();
        public readonly HashSet<string> ImgSent = [];
        public long Late;
        /// <summary>
        /// Counts from creation, so a new board is listed as heard at once.
        /// </summary>
        public double LastHeard = LiveWire.Now;
    }

    sealed class Conn
    {
        public required TcpClient C;
        public required StreamWriter W;
        public string Remote = "";
        public readonly CancellationTokenSource Cts = new();
        public readonly object WLock = new();
        /// <summary>
        /// WLock keeps guide lines and the stop line from different threads from interleaving; each
        /// line ends in a newline and is flushed at once.
        /// </summary>
        public void Send(string line)
        {
            lock (WLock)
            {
                W.Write(line);
                W.Write('\n');
                W.Flush();
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        // 板を切る → 受付を止める → 今の接続を切る。
        await CloseBoardsAsync();
        _cts.Cancel();
        try { _listener?.Stop(); } catch { }
        Conn? me;
        // _cur is cleared inside the lock so a later StopAsync finds no connection.
        lock (_lock) { me = _cur; _cur = null; }
        if (me != null) try { me.C.Dispose(); } catch { }
        // Exceptions from the accept loop are swallowed, and Connected is set false only after it
        // ends.
        if (_accept is { } accept) { try { await accept; } catch { } }
        Connected = false;
    }
}
