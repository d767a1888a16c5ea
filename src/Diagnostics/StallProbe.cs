/*
 * Records moments when the app stalls and, when measuring stops, writes them as a time-sorted
 * table. While running, a high-priority thread measures how late a 1 ms sleep wakes, and a second
 * thread sums GC pause time and collection counts each second. An EventListener turns runtime GC
 * events into rows, and callers report render callbacks through Frame or other rows through Add.
 * All of these push into one concurrent queue, which Stop drains into a tab-separated file and the
 * log. Nothing is measured unless ATOI_STALL_PROBE is 1, and rows are kept only between Start and
 * Stop.
 */
#nullable enable
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.Tracing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace NorroRia.Diagnostics;

/// <summary>
/// 「カクカク」の装置。描画の隙間・起きるスレッドの遅れ・GC の止めを行にためて、止めた時に表へ書く。
///
/// 撮れるのは三つ。描画コールバックの隙間、1 ms 寝たスレッドの起きの遅れ、GC の止め（1 秒ごとの合計と、出来事ごと）。
///
/// 起こし：環境変数の ATOI_STALL_PROBE を 1 にして起動する。
/// </summary>
public static class StallProbe
{
    /// <summary>ATOI_STALL_PROBE が 1 の時だけ測る。</summary>
    public static readonly bool On = Environment.GetEnvironmentVariable("ATOI_STALL_PROBE") == "1";

    /// <summary>
    /// Wall is in stopwatch seconds, the same scale as the origin, and Ms is the length of the
    /// stall that began at Wall.
    /// </summary>
    private readonly record struct Row(string Kind, double Wall, double Ms, string Detail);

    private static readonly ConcurrentQueue<Row> _rows = new();
    /// <summary>
    /// Marked volatile so the two loop threads and the listener see the false set by Stop and stop
    /// adding.
    /// </summary>
    private static volatile bool _running;
    private static Thread? _wake, _sec;
    private static GcListener? _gc;
    private static double _origin = double.NaN;  // 表の t=0 にするタイマーの目盛り
    /// <summary>
    /// The UTC time and stopwatch reading captured together at Start let UtcToWall place event
    /// timestamps on the stopwatch scale.
    /// </summary>
    private static DateTime _baseUtc;
    private static double _baseWall;
    /// <summary>
    /// NaN means no frame has been seen yet, so the first Frame after Start only records its time.
    /// </summary>
    private static double _lastFrame = double.NaN;
    private static double Wall => Stopwatch.GetTimestamp() / (double)Stopwatch.Frequency;

    // 起きるスレッドで測る「寝た時刻の遅れ」。回数と最大の遅れ。
    private static long _wakeLoops;
    private static double _wakeMaxMs;

    /// <summary>計測を始める。originWall＝表の t=0 にするタイマーの目盛り。</summary>
    public static void Start(double originWall)
    {
        if (!On) return;
        // Empties rows left from an earlier run before a new one begins.
        while (_rows.TryDequeue(out _)) { }
        _origin = originWall; _lastFrame = double.NaN; _wakeLoops = 0; _wakeMaxMs = 0; Interlocked.Exchange(ref GcListener.Seen, 0);
        _baseUtc = DateTime.UtcNow; _baseWall = Wall;
        _running = true;

        _wake = new Thread(WakeLoop) { IsBackground = true, Name = "stall-wake", Priority = ThreadPriority.Highest };
        _wake.Start();

        _sec = new Thread(SecLoop) { IsBackground = true, Name = "stall-sec" };
        _sec.Start();

        // A listener that cannot be created is recorded as a row rather than failing Start, and
        // the other measurements keep running.
        try { _gc = new GcListener(); } catch (Exception e) { Add("GC止め", Wall, 0, "EventListener を作れない：" + e.Message); }
    }

    public static void Add(string kind, double wall, double ms, string detail = "")
    {
        if (!On || !_running) return;
        _rows.Enqueue(new Row(kind, wall, ms, detail));
    }

    /// <summary>描画コールバックの隙間が長く開いたか。</summary>
    public static void Frame(double now)
    {
        if (!On || !_running) return;
        if (!double.IsNaN(_lastFrame))
        {
            // Example: frames at 10.000 s and 10.120 s give a 120 ms gap, above the 50 ms
            // threshold, and the row is stamped 10.000, where the gap began.
            var gap = (now - _lastFrame) * 1000;
            if (gap > 50) _rows.Enqueue(new Row("描画", _lastFrame, gap, ""));
        }
        _lastFrame = now;
    }

    private static void WakeLoop()
    {
        while (_running)
        {
            long t0 = Stopwatch.GetTimestamp();
            Thread.Sleep(1);
            // Lateness is the elapsed time minus the 1 ms asked for; e.g. 25 ms elapsed gives 24
            // ms late, which reaches the 20 ms threshold.
            double late = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency - 1.0;
            _wakeLoops++;
            if (late > _wakeMaxMs) _wakeMaxMs = late;
            // The row is stamped at the intended wake time, t0 plus 1 ms.
            if (late >= 20) _rows.Enqueue(new Row("起き", t0 / (double)Stopwatch.Frequency + 0.001, late, ""));
        }
    }

    private static void SecLoop()
    {
        // Pause time and collection counts are running totals, so each pass compares against the
        // previous pass and reports only the difference.
        var p0 = GC.GetTotalPauseDuration();
        int c0 = GC.CollectionCount(0), c1 = GC.CollectionCount(1), c2 = GC.CollectionCount(2);
        double w0 = Wall;
        while (_running)
        {
            Thread.Sleep(1000);
            var p = GC.GetTotalPauseDuration();
            int d0 = GC.CollectionCount(0), d1 = GC.CollectionCount(1), d2 = GC.CollectionCount(2);
            double w = Wall;
            var ms = (p - p0).TotalMilliseconds;
            // A second with no pause time and no new collection adds no row; a row that is added
            // is stamped at the start of that second.
            if (ms > 0 || d0 != c0 || d1 != c1 || d2 != c2)
                _rows.Enqueue(new Row("GC秒", w0, ms, string.Create(CultureInfo.InvariantCulture, $"この 1 秒の止め合計 {ms:0.00} ms・回数 世代0 +{d0 - c0}・世代1 +{d1 - c1}・世代2 +{d2 - c2}")));
            p0 = p; c0 = d0; c1 = d1; c2 = d2; w0 = w;
        }
    }

    /// <summary>止める。集めた行を時刻順に並べ、表を書き、log に流す。</summary>
    public static void Stop(Action<string> log)
    {
        if (!On || !_running) return;
        _running = false;
        // The second thread sleeps 1000 ms between checks, so it gets the longer join wait to
        // notice that _running is false.
        _wake?.Join(500); _sec?.Join(1500);
        try { _gc?.Dispose(); } catch { }
        _gc = null;

        var inv = CultureInfo.InvariantCulture;
        // Rows arrive from several threads in queue order, so they are sorted by Wall before
        // writing.
        var rows = _rows.ToArray().OrderBy(r => r.Wall).ToList();
        var sb = new StringBuilder("t\t種類\t長さms\t終わりt\t中身\n");
        foreach (var r in rows)
        {
            var st = r.Wall - _origin;
            // Example: Wall 12.5 with origin 10 and Ms 120 writes t 2.5000 and end 2.6200.
            sb.Append($"{st.ToString("0.0000", inv)}\t{r.Kind}\t{r.Ms.ToString("0.00", inv)}\t{(st + r.Ms / 1000.0).ToString("0.0000", inv)}\t{r.Detail}\n");
        }
        // An empty or missing ATOI_LIVE_TAG names the file stall_run.tsv.
        var tag = Environment.GetEnvironmentVariable("ATOI_LIVE_TAG"); var trial = tag is { Length: > 0 } ? tag : "run";
        var outDir = Path.Combine(Path.GetTempPath(), "atoi_live_out");
        var path = Path.Combine(outDir, $"stall_{trial}.tsv");
        // A failed write is only logged; the summary and the rows still go to log.
        try { Directory.CreateDirectory(outDir); File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false)); }
        catch (Exception e) { log("[Stall] 表を書けない：" + e.Message); }

        var byKind = string.Join("・", rows.GroupBy(r => r.Kind).Select(g => $"{g.Key} {g.Count()}（最大 {g.Max(x => x.Ms):0.0} ms）"));
        log($"[Stall] まとめ：{byKind}・起きるスレッド {_wakeLoops} 回・その遅れ 最大 {_wakeMaxMs:0.0} ms・GC の出来事 {GcListener.Seen} 件・表 {path}");
        foreach (var r in rows) log($"[Stall] {(r.Wall - _origin).ToString("0.0000", inv)}\t{r.Kind}\t{r.Ms.ToString("0.00", inv)}\t{r.Detail}");
    }

    /// <summary>時刻 → timer の目盛りの秒。</summary>
    private static double UtcToWall(DateTime ts)
    {
        // Local times are converted to UTC; UTC and unspecified kinds are used as they are.
        var u = ts.Kind == DateTimeKind.Local ? ts.ToUniversalTime() : ts;
        // Example: an event 0.25 s after the UTC base maps to _baseWall plus 0.25.
        return _baseWall + (u - _baseUtc).TotalSeconds;
    }

    // ── EventSource の聞き耳：ランタイムの Microsoft-Windows-DotNETRuntime を GC のキーワードだけで購読し、
    //    GC の始め（番号・世代・理由・種類）と、全スレッドを止めてから動かし直すまでの長さを行にする。
    private sealed class GcListener : EventListener
    {
        public static int Seen;
        private double _suspendAt = double.NaN;
        private string _suspendReason = "";
        private string _gcInfo = "";
        protected override void OnEventSourceCreated(EventSource source)
        {
            if (source.Name == "Microsoft-Windows-DotNETRuntime")
                EnableEvents(source, EventLevel.Informational, (EventKeywords)1L); // GC だけ
        }
        /// <summary>
        /// Returns "?" when the payload lacks the named field, so a missing field does not throw.
        /// </summary>
        private static string P(EventWrittenEventArgs e, string name)
            => e.PayloadNames is not null && e.Payload is not null
               && e.PayloadNames.IndexOf(name) is int i && i >= 0 && i < e.Payload.Count
                ? Convert.ToString(e.Payload[i], CultureInfo.InvariantCulture) ?? "?" : "?";
        protected override void OnEventWritten(EventWrittenEventArgs e)
        {
            // Events that arrive after Stop are neither counted nor queued.
            if (!_running) return;
            Interlocked.Increment(ref Seen);
            var wall = UtcToWall(e.TimeStamp);
            switch (e.EventId)
            {
                case 1: // GCStart
                    _gcInfo += $"GC #{P(e, "Count")} 世代 {P(e, "Depth")}・理由 {P(e, "Reason")}・種類 {P(e, "Type")}；";
                    // Outside a suspension, a start becomes its own row at once. Inside one, it is
                    // kept in _gcInfo and joined to the pause row.
                    if (double.IsNaN(_suspendAt)) { _rows.Enqueue(new Row("GC始め", wall, 0, _gcInfo)); _gcInfo = ""; } // 止めの外の始めは 1 行にする
                    // 止めの中の始めは「GC止め」の行に括る
                    break;
                case 9: // GCSuspendEEBegin：全スレッドを止める
                    // A new suspension clears text from earlier starts, so the pause row lists
                    // only the starts that fall within it.
                    _suspendAt = wall; _suspendReason = P(e, "Reason"); _gcInfo = "";
                    break;
                case 3: // GCRestartEEEnd：動かし直した
                    // A restart with no recorded suspension adds nothing. Example: a suspension at
                    // 5.000 and a restart at 5.008 give an 8 ms pause row stamped 5.000.
                    if (!double.IsNaN(_suspendAt))
                    {
                        _rows.Enqueue(new Row("GC止め", _suspendAt, (wall - _suspendAt) * 1000,
                                              "止めの理由 " + _suspendReason + "・" + _gcInfo));
                        _suspendAt = double.NaN; _gcInfo = "";
                    }
                    break;
            }
        }
    }
}
