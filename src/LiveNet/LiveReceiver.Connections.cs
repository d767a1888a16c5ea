/*
 * The connection handler of the live receiver. Every client first sends a hello line naming the
 * schema, the shared key and its device; a wrong schema or key is refused with a reason and the
 * connection closed. A board (role "board") gets its own writer that drains its outgoing channel,
 * a ping each second for the clock, and its command, drawn and pong lines read back; at most
 * MaxBoards are kept. Anything else is the camera: a newer camera replaces the current one, its
 * header line starts (or keeps) a solve run, and each frame is counted, checked for skipped
 * sequence numbers, fed to the guided prep and posted to the solve loop with its arrival time.
 */
using System.Globalization;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using NorroRia.Motion.Live;

namespace NorroRia.LiveNet;

public sealed partial class LiveReceiver
{
    const double PingSeconds = 1.0;
    const int HelloTimeoutMs = 5000;

    async Task Handle(TcpClient client)
    {
        var remote = client.Client.RemoteEndPoint?.ToString() ?? "?";
        try
        {
            // Turns off Nagle so short lines such as pings and replies go out at once.
            client.NoDelay = true;
            var s = client.GetStream();
            // Reads without BOM detection, with a 4096-byte buffer.
            var rd = new StreamReader(s, new UTF8Encoding(false), false, 4096);
            // Nothing is sent until an explicit Flush.
            var w = new StreamWriter(s, new UTF8Encoding(false), 16384) { AutoFlush = false };
            string? hello;
            // The hello wait ends after 5 s or when the receiver stops. Either raises
            // OperationCanceledException, handled by the catch below.
            using (var hc = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token))
            {
                hc.CancelAfter(HelloTimeoutMs);
                hello = await rd.ReadLineAsync(hc.Token);
            }
            // A null line means the peer closed before saying hello.
            if (hello == null || LiveWire.KindOf(hello) != LiveWire.Kind.Hello)
            {
                Refuse(client, w, remote, "名乗りが無い");
                return;
            }
            string? schema, key, device, role, id;
            using (var d = JsonDocument.Parse(hello))
            {
                var r = d.RootElement;
                // Returns the string value, or null when the field is missing or not a string.
                string? S(string k) => r.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
                schema = S("hello"); key = S("k"); device = S("device"); role = S("role"); id = S("id");
            }
            if (schema != LiveWire.Schema) { Refuse(client, w, remote, $"形式が違う（{schema}）"); return; }
            if (key != _key) { Refuse(client, w, remote, "鍵が違う"); return; }
            // A board without an id is tracked under its remote endpoint text.
            if (role == LiveWire.RoleBoard) await HandleBoard(client, rd, w, remote, device ?? "", id ?? remote);
            else await HandleCamera(client, rd, w, remote, device ?? "");
        }
        catch (Exception e) when (e is OperationCanceledException or IOException or SocketException or ObjectDisposedException or JsonException)
        {
            Ev($"接続 {remote} が終わった：{e.GetType().Name}");
            try { client.Dispose(); } catch { }
        }
    }

    void Refuse(TcpClient client, StreamWriter w, string remote, string why)
    {
        // Counts every refusal, including a full board list.
        Interlocked.Increment(ref Rejected);
        Ev($"拒んだ：{remote}・{why}");
        try
        {
            // Write errors are ignored because the connection is dropped right after.
            w.Write(LiveWire.Ok(false, why));
            w.Write('\n');
            w.Flush();
        }
        catch { }
        try { client.Dispose(); } catch { }
    }

    async Task HandleCamera(TcpClient client, StreamReader rd, StreamWriter w, string remote, string device)
    {
        var me = new Conn { C = client, W = w, Remote = remote };
        Conn? old;
        // The swap happens under the lock, so only one connection is current.
        lock (_lock) { old = _cur; _cur = me; }
        if (old != null)
        {
            // The phone reconnected before the old socket was seen to drop: the newer one wins.
            Ev($"前のカメラ（{old.Remote}）を切って新しい接続を使う");
            // Cancelling the old connection ends its read loop. Its finally then finds _cur is no
            // longer itself and leaves the new one in place.
            old.Cts.Cancel();
            try { old.C.Dispose(); } catch { }
        }
        Interlocked.Increment(ref Accepted);
        Device = device;
        // Resetting the sequence means the new phone's first frame is never counted as a gap.
        _lastSeq = 0;
        me.Send(PrepOn ? LiveWire.OkPrep : LiveWire.Ok(true));
        Connected = true;
        Ev($"カメラがつながった：{device}（{remote}）");

        // Ends on receiver shutdown or when a newer camera replaces this one.
        using var lc = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token, me.Cts.Token);
        // Any send or delay failure ends the ping loop without ending the connection.
        var ping = Task.Run(async () =>
        {
            while (!lc.IsCancellationRequested)
            {
                try
                {
                    me.Send(LiveWire.Ping(LiveWire.Now));
                    await Task.Delay(TimeSpan.FromSeconds(PingSeconds), lc.Token);
                }
                catch { break; }
            }
        });
        string end = "相手が閉じた";
        try
        {
            while (!lc.IsCancellationRequested)
            {
                var line = await rd.ReadLineAsync(lc.Token);
                if (line == null) break;
                var now = LiveWire.Now;
                Interlocked.Add(ref Bytes, line.Length + 1);
                // A pending redo is run when the next camera line arrives, with that line's time.
                if (_redo)
                {
                    _redo = false;
                    RedoNow(now);
                }
                switch (LiveWire.KindOf(line))
                {
                    case LiveWire.Kind.Header:
                        // The gap since the last line decides whether calibration is kept, so
                        // LastRecv moves only after the header is read.
                        OnHeader(line, now);
                        break;
                    case LiveWire.Kind.Frame:
                        OnFrame(line, now, me);
                        break;
                    case LiveWire.Kind.Pong:
                        // Adds a clock sample from the echoed ping time, the phone's time and the
                        // local arrival time.
                        using (var pd = JsonDocument.Parse(line))
                            Clock.Add(pd.RootElement.GetProperty("pong").GetDouble(), pd.RootElement.GetProperty("t").GetDouble(), now);
                        break;
                    case LiveWire.Kind.Stop:
                        using (var sd = JsonDocument.Parse(line))
                            PeerStopped = sd.RootElement.GetProperty("stop").GetString() ?? "phone";
                        Ev("送る側が止めた：" + PeerStopped);
                        end = "止めた合図";
                        LastRecv = now;
                        // Returning still runs the finally, which cleans up as for any other end.
                        return;
                }
                LastRecv = now;
            }
        }
        catch (OperationCanceledException) { end = _stopping ? "こちらで止めた" : "切り替えた"; }
        catch (IOException e) { end = "切れた：" + e.GetType().Name; }
        finally
        {
            lc.Cancel();
            // Ping is awaited so it stops sending before the socket is disposed.
            try { await ping; } catch { }
            lock (_lock)
            {
                // A replacing camera has already taken _cur, so this clears it only if it is still
                // this connection.
                if (_cur == me) _cur = null;
                Connected = _cur != null;
            }
            try { client.Dispose(); } catch { }
            Ev(string.Create(CultureInfo.InvariantCulture, $"カメラの接続が終わった（{end}・受けたコマ {Received}）"));
        }
    }

    /// <summary>Counts the frame, notes skipped sequence numbers, feeds the prep and posts it.</summary>
    void OnFrame(string line, double now, Conn me)
    {
        // Counted before parsing, so unreadable frames are included.
        Interlocked.Increment(ref Received);
        LiveFrame f;
        LiveWire.NetTimes? net;
        try
        {
            // The line is read twice: once as a frame and once for its network times.
            f = LiveRecording.Parse(line);
            using var d = JsonDocument.Parse(line);
            net = LiveWire.ParseNet(d.RootElement);
        }
        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
        {
            Ev("コマを読めない：" + e.Message);
            return;
        }
        if (net is { Seq: > 0 } n)
        {
            // Last 10 then 14 adds one gap and 3 missing. A repeat or a lower number adds nothing
            // but still becomes _lastSeq.
            if (_lastSeq > 0 && n.Seq > _lastSeq + 1)
            {
                SeqGaps++;
                SeqMissing += n.Seq - _lastSeq - 1;
            }
            _lastSeq = n.Seq;
        }
        // Frames go to the prep only while it is on, not held and not finished.
        if (_prep is { } pp && PrepOn && !HoldPrep && !pp.Finished) PrepFeed(pp, f, me);
        // The raw line is stored with the arrival time added.
        _loop.Post(new LiveSolveLoop.Item { F = f, Raw = LiveWire.WithRecv(line, now), Net = net, Recv = now });
    }

    async Task HandleBoard(TcpClient client, StreamReader rd, StreamWriter w, string remote, string device, string id)
    {
        Board b;
        Board? replaced = null;
        lock (_boards)
        {
            // A board with the same id replaces the old one, even when the list is full.
            replaced = _boards.FirstOrDefault(x => x.Id == id);
            if (replaced == null && _boards.Count >= LiveWire.MaxBoards)
            {
                // A null board marks the refusal, which happens outside the lock.
                b = null!;
            }
            else
            {
                if (replaced != null) _boards.Remove(replaced);
                b = new Board { Id = id, Device = device, Remote = remote, C = client, W = w };
                _boards.Add(b);
            }
        }
        if (b == null)
        {
            Refuse(client, w, remote, $"板は {LiveWire.MaxBoards} つまで");
            return;
        }
        if (replaced != null)
        {
            // The old board's finally finds it already removed and raises no disconnect event.
            replaced.Cts.Cancel();
            try { replaced.C.Dispose(); } catch { }
        }
        Interlocked.Increment(ref Accepted);
        // Written before the pump starts, so nothing else writes to the stream yet.
        w.Write(LiveWire.OkBoard);
        w.Write('\n');
        w.Flush();
        // The first queued line is this board's current state.
        b.Out.Writer.TryWrite(StateFor(b));
        Ev($"板がつながった：{device}（{id}・{remote}）");
        BoardChanged?.Invoke(b.Id, b.Device, true);

        using var lc = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token, b.Cts.Token);
        // The only writer of this board's stream: lines leave in the order they were queued.
        var pump = Task.Run(async () =>
        {
            try
            {
                await foreach (var line in b.Out.Reader.ReadAllAsync(lc.Token))
                {
                    w.Write(line);
                    w.Write('\n');
                    w.Flush();
                }
            }
            catch { }
        });
        // Pings go through the channel so the pump stays the only writer.
        var ping = Task.Run(async () =>
        {
            while (!lc.IsCancellationRequested)
            {
                b.Out.Writer.TryWrite(LiveWire.Ping(LiveWire.Now));
                try { await Task.Delay(TimeSpan.FromSeconds(PingSeconds), lc.Token); } catch { break; }
            }
        });
        try
        {
            while (!lc.IsCancellationRequested)
            {
                var line = await rd.ReadLineAsync(lc.Token);
                if (line == null) break;
                var now = LiveWire.Now;
                // Any line, even one that cannot be read, counts as hearing from the board.
                b.LastHeard = now;
                switch (LiveWire.KindOf(line))
                {
                    case LiveWire.Kind.Cmd:
                        // A bad command is logged and the connection stays open.
                        try { OnBoardCmd(b, line, now); }
                        catch (Exception e) when (e is JsonException or KeyNotFoundException or InvalidOperationException)
                        { Ev($"板の命令を読めない（{device}）：{e.Message}"); }
                        break;
                    case LiveWire.Kind.Pong:
                        using (var pd = JsonDocument.Parse(line))
                            b.Clock.Add(pd.RootElement.GetProperty("pong").GetDouble(), pd.RootElement.GetProperty("t").GetDouble(), now);
                        break;
                    case LiveWire.Kind.Drawn:
                        long rev;
                        double t;
                        using (var dd = JsonDocument.Parse(line))
                        {
                            rev = dd.RootElement.GetProperty("drawn").GetInt64();
                            t = dd.RootElement.TryGetProperty("t", out var tk) && tk.ValueKind == JsonValueKind.Number ? tk.GetDouble() : double.NaN;
                        }
                        // The board's time in the local clock, NaN until a ping came back.
                        var at = !double.IsNaN(t) && b.Clock.At(now) is { } off ? t - off.offset : double.NaN;
                        BoardDrawn?.Invoke(b.Id, b.Device, rev, at);
                        break;
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (IOException) { }
        finally
        {
            lc.Cancel();
            try { await Task.WhenAll(pump, ping); } catch { }
            bool mine;
            // False when a newer board with this id has already removed it, so no disconnect event
            // is raised.
            lock (_boards) { mine = _boards.Remove(b); }
            try { client.Dispose(); } catch { }
            Ev($"板が切れた：{device}（{id}）");
            if (mine) BoardChanged?.Invoke(b.Id, b.Device, false);
        }
    }
}
