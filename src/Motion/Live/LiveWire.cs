/*
 * Builds and classifies the single-line JSON messages of the live link, and estimates the
 * phone-minus-mac clock offset. Numbers are written through N, so every double parses back exactly
 * and uses a dot whatever the device locale. KindOf routes an incoming line by its opening key.
 * ParseNet reads the timing object that WithNet appends to frames. Clock collects round trips:
 * Ping carries the mac time, Pong echoes it with the phone time, and the arrival time goes to
 * Clock.Add.
 */
using System.Globalization;
using System.Text.Json;

namespace NorroRia.Motion.Live;

public static class LiveWire
{
    public const string Schema   = "atoi-live-net-1";
    public const int    BasePort = 8780;
    public const int    PortTries = 5;
    public const string RoleBoard = "board";
    public const string OkBoard  = "{\"ok\":true,\"board\":1}";
    public const int    MaxBoards = 3;
    public const string OkPrep   = "{\"ok\":true,\"prep\":1}";
    /// <summary>
    /// True for any ok-true line that also carries prep set to 1, so OkPrep passes while OkBoard
    /// and Ok(true) do not.
    /// </summary>
    public static bool IsOkPrep(string okLine)
        => okLine.StartsWith("{\"ok\":true", StringComparison.Ordinal)
           && okLine.Contains("\"prep\":1",  StringComparison.Ordinal);

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Monotonic seconds with an arbitrary origin, so times from two devices only line up after
    /// applying a Clock offset.
    /// </summary>
    public static double Now => (double)System.Diagnostics.Stopwatch.GetTimestamp()
                                      / System.Diagnostics.Stopwatch.Frequency;
    private static string N(double v) => v.ToString("R", Inv);

    public static string Hello(string key, string device)
        => JsonSerializer.Serialize(new Dictionary<string, string>
        { ["hello"] = Schema, ["k"] = key, ["device"] = device });

    public static string HelloBoard(string key, string device, string id)
        => JsonSerializer.Serialize(new Dictionary<string, string>
        { ["hello"] = Schema, ["k"] = key, ["device"] = device, ["role"] = RoleBoard, ["id"] = id });
    /// <summary>
    /// v is added only when non-null; for example Cmd("go", 3, 1.5) yields
    /// {"cmd":"go","seq":3,"t":1.5}.
    /// </summary>
    public static string Cmd(string cmd, long seq, double boardT, string? v = null)
        => "{\"cmd\":\"" + cmd + "\",\"seq\":" + seq.ToString(Inv)
           + ",\"t\":" + N(boardT) + (v == null ? "" : ",\"v\":\"" + v + "\"") + "}";
    public static string Drawn(long rev, double boardT)
        => "{\"drawn\":" + rev.ToString(Inv) + ",\"t\":" + N(boardT) + "}";
    /// <summary>
    /// body is inserted verbatim, so it must already be a JSON value; late is written only when
    /// positive.
    /// </summary>
    public static string State(string body, long ack, long late = 0)
        => "{\"state\":" + body + ",\"ack\":" + ack.ToString(Inv)
           + (late > 0 ? ",\"late\":" + late.ToString(Inv) : "") + "}";

    public static string Ok(bool ok, string? why = null)
        => ok ? "{\"ok\":true}"
              : JsonSerializer.Serialize(new Dictionary<string, object> { ["ok"] = false, ["why"] = why ?? "" });
    public static string Stop(string by)
        => "{\"stop\":\"" + by + "\"}";

    public static string Ping(double macT)
        => "{\"ping\":" + N(macT) + "}";
    public static string Pong(double macT, double phoneT)
        => "{\"pong\":" + N(macT) + ",\"t\":" + N(phoneT) + "}";

    /// <summary>
    /// Drops the last character of frameLine, expected to be its closing brace, then appends net
    /// and closes again; the send time comes from the parameter, not from n.Send.
    /// </summary>
    public static string WithNet(string frameLine, NetTimes n, double send)
        => frameLine[..^1] +
           ",\"net\":{\"seq\":" + n.Seq.ToString(Inv) + ",\"cap\":" + N(n.Cap)
           + ",\"arrive\":" + N(n.Arrive) + ",\"ds\":" + N(n.DetStart)
           + ",\"de\":" + N(n.DetEnd) + ",\"send\":" + N(send) + "}}";

    public static string WithRecv(string line, double recv)
        => line[..^1] + ",\"recv\":" + N(recv) + "}";

    // ---- Which kind of line is this (peek the prefix before parsing) ----
    public enum Kind { Unknown, Hello, Ok, Header, Frame, Ping, Pong, Guide, Stop, Cmd, State, Img, Drawn }
    /// <summary>
    /// Matching is ordinal on the exact opening key, so lines must be compact JSON with the
    /// distinguishing key first; a Pong is not taken for a frame because its t comes second.
    /// </summary>
    public static Kind KindOf(string line)
    {
        if (line.StartsWith("{\"t\":", StringComparison.Ordinal)) return Kind.Frame;
        if (line.StartsWith("{\"ping\":", StringComparison.Ordinal)) return Kind.Ping;
        if (line.StartsWith("{\"pong\":", StringComparison.Ordinal)) return Kind.Pong;
        if (line.StartsWith("{\"schema\":", StringComparison.Ordinal)) return Kind.Header;
        if (line.StartsWith("{\"hello\":", StringComparison.Ordinal)) return Kind.Hello;
        if (line.StartsWith("{\"ok\":", StringComparison.Ordinal)) return Kind.Ok;
        if (line.StartsWith("{\"guide\":", StringComparison.Ordinal)) return Kind.Guide;
        if (line.StartsWith("{\"stop\":", StringComparison.Ordinal)) return Kind.Stop;
        if (line.StartsWith("{\"cmd\":", StringComparison.Ordinal)) return Kind.Cmd;
        if (line.StartsWith("{\"state\":", StringComparison.Ordinal)) return Kind.State;
        if (line.StartsWith("{\"img\":", StringComparison.Ordinal)) return Kind.Img;
        if (line.StartsWith("{\"drawn\":", StringComparison.Ordinal)) return Kind.Drawn;
        return Kind.Unknown;
    }

    public struct NetTimes
    {
        public long Seq;
        public double Cap, Arrive, DetStart, DetEnd, Send;
    }

    /// <summary>
    /// Missing or non-numeric times become NaN and a missing seq becomes 0, so callers must check
    /// for NaN.
    /// </summary>
    public static NetTimes? ParseNet(JsonElement e)
    {
        if (!e.TryGetProperty("net", out var n) || n.ValueKind != JsonValueKind.Object) return null;
        double D(string k) => n.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number
                                ? v.GetDouble() : double.NaN;
        return new NetTimes
        {
            Seq     = n.TryGetProperty("seq", out var s) ? s.GetInt64() : 0,
            Cap     = D("cap"),
            Arrive  = D("arrive"),
            DetStart = D("ds"),
            DetEnd  = D("de"),
            Send    = D("send"),
        };
    }

    // ---- Clock offset: phone = mac + offset, with an error bound. We pick the
    //      lowest-RTT sample; its error is at most rtt/2. ----
    public sealed class Clock
    {
        // (mac t1, rtt, offset). Thread-safe because the answer arrives on the
        // listener thread while the phone asks for it from the UI thread.
        private readonly List<(double, double, double)> _s = new();
        private readonly object _lock = new();
        /// <summary>
        /// t1 is the mac send time, phoneT the phone stamp and t4 the mac arrival; e.g. t1 10.0, t4
        /// 10.2, phoneT 55.3 give rtt 0.2 and offset 55.3 - 10.1 = 45.2.
        /// </summary>
        public void Add(double t1, double phoneT, double t4)
        {
            if (t4 < t1) return;                 // mac clock went backwards
            lock (_lock) _s.Add((t1, t4 - t1, phoneT - (t1 + t4) / 2));
        }
        public int Count { get { lock (_lock) return _s.Count; } }

        // Offset used to convert a frame's timestamp into ours. Uses only samples
        // taken near this instant: a longer-lived link can drift. Falls back to
        // all samples if none are that recent.
        public double Window = 10;   // seconds
        /// <summary>
        /// Keeps samples whose ping time is within Window seconds of macT either side, e.g. macT
        /// 100 keeps t1 from 90 to 110; null only when there are no samples at all.
        /// </summary>
        public (double offset, double rtt)? At(double macT)
        {
            lock (_lock)
            {
                if (_s.Count == 0) return null;
                var near = _s.Where(x => Math.Abs(x.Item1 - macT) <= Window).ToList();
                if (near.Count == 0) near = _s;
                var best = near.MinBy(x => x.Item2);
                return (best.Item3, best.Item2);
            }
        }
        public (double offset, double rtt)? Best()
        {
            lock (_lock)
            {
                if (_s.Count == 0) return null;
                var best = _s.MinBy(x => x.Item2);
                return (best.Item3, best.Item2);
            }
        }
        public double[] Rtts() { lock (_lock) return _s.Select(x => x.Item2).ToArray(); }
        // Spread of the offset estimate over the samples whose RTT is at or
        // below the median, so slow round trips don't dominate the number.
        public double OffsetSpread()
        {
            lock (_lock)
            {
                if (_s.Count < 2) return 0;
                // Sorted element at Count/2, the upper median for even counts: RTTs 0.1, 0.2, 0.3,
                // 0.4 give 0.3 and keep three offsets; keep always holds the minimum-RTT sample,
                // so it is never empty.
                var med = _s.Select(x => x.Item2).OrderBy(x => x).ElementAt(_s.Count / 2);
                var keep = _s.Where(x => x.Item2 <= med).Select(x => x.Item3).ToArray();
                return keep.Max() - keep.Min();
            }
        }
    }
}
