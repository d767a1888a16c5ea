/*
 * Times nested labeled scopes into one shared list of spans, with each timestamp taken relative to
 * the origin that Start sets. Start clears the list, marks the calling thread as the main one,
 * resets the depth and turns recording on. Each Measure scope takes its depth from the
 * async-flowing counter, raises the counter for scopes nested inside it, and on Dispose restores
 * the counter and appends its span under the lock. Stop returns a sorted copy of the spans, which
 * Covering, Describe and Totals then read.
 */
using System.Diagnostics;
using System.Runtime;

namespace NorroRia.Utilities;

/// <summary>
/// 労務区間。局面計測の言語を、フェーズの内側に延ばしたもの。
///
/// <code>
/// OpSpans.Start();
/// using (OpSpans.Measure("展開")) { ... }
/// var spans = OpSpans.Stop();
/// </code>
///
/// 測らぬ時は Measure が null を返す。using は null を受けて何も為さぬ。
/// </summary>
public static class OpSpans
{
    private static readonly object s_lock = new();
    private static readonly List<Span> s_spans = [];
    private static long s_origin;
    private static volatile bool s_on;
    /// <summary>
    /// AsyncLocal lets each async flow carry its own nesting level, so work on other threads does
    /// not change the depth the caller sees.
    /// </summary>
    private static readonly AsyncLocal<int> s_depth = new();
    /// <summary>The id of the innermost open scope of this async flow (0 outside every scope).</summary>
    private static readonly AsyncLocal<int> s_current = new();
    private static int s_nextId;
    private static int s_mainThread = -1;

    /// <summary>ATOI_GCPROBE=1 のとき、区間の始と終を印し、終ごとに GC を掛ける試みの標。</summary>
    public static readonly bool GcProbe =
        Environment.GetEnvironmentVariable("ATOI_GCPROBE") == "1";

    /// <summary>
    /// 印すのみにて、GC は掛けぬ。ATOI_GCPROBE=2 のとき、区間の始と終を印す標。
    /// </summary>
    public static readonly bool GcMarks =
        Environment.GetEnvironmentVariable("ATOI_GCPROBE") == "2";

    /// <summary>計る中か。</summary>
    public static bool On => s_on;

    /// <summary>途（ラン）の刻に原しつる、今の時。</summary>
    public static double NowMs =>
        (Stopwatch.GetTimestamp() - s_origin) * 1000.0 / Stopwatch.Frequency;

    /// <summary>測を始む。刻の原は此処なり。</summary>
    public static void Start()
    {
        lock (s_lock) s_spans.Clear();
        s_origin = Stopwatch.GetTimestamp();
        s_mainThread = Environment.CurrentManagedThreadId;
        s_depth.Value = 0;
        s_on = true;
    }

    /// <summary>とめて、集めしを出す。生じた順。</summary>
    public static IReadOnlyList<Span> Stop()
    {
        s_on = false;
        // Outer scopes start before inner ones, so this order lists a parent before its children,
        // e.g. a parent at 0 ms before a child at 5 ms.
        lock (s_lock) return s_spans.OrderBy(s => s.StartMs).ToList();
    }

    /// <summary>
    /// 労務区間を測る。測らず、試みの標も無き時は null を返す。
    /// </summary>
    public static IDisposable? Measure(string label) =>
        (s_on || GcProbe || GcMarks) ? new Scope(label) : null;

    private static void ProbeLog(string text) =>
        Console.WriteLine($"[GcProbe] {text}（糸 {Environment.CurrentManagedThreadId}）");

    /// <summary>
    /// atMs の時を覆う区間の名。主の糸の区間を先に、深きを先に選ぶ。無くば「（工程の外）」。
    /// </summary>
    public static string Covering(IReadOnlyList<Span> spans, double atMs) =>
        spans.Where(s => s.StartMs <= atMs && atMs <= s.StartMs + s.Ms)
             .OrderByDescending(s => s.Thread == s_mainThread)
             .ThenByDescending(s => s.Depth)
             .FirstOrDefault().Label ?? "（工程の外）";

    /// <summary>区間を深さで字下げし、時を添えて行にする。裏の糸の区間には「（裏）」を付す。</summary>
    public static IEnumerable<string> Describe(IReadOnlyList<Span> spans) =>
        spans.Select(s => $"{new string('\u3000', s.Depth)}{s.Label} {s.Ms:0}ms" +
                          (s.Thread != s_mainThread ? "（裏）" : ""));

    /// <summary>深さの同じ者を名で一つに合わせ、費やししを高きより。</summary>
    public static IEnumerable<(string Label, double Ms, int N)> Totals(
        IReadOnlyList<Span> spans, int depth) =>
        spans.Where(s => s.Depth == depth)
             .GroupBy(s => s.Label)
             .Select(g => (g.Key, Ms: g.Sum(s => s.Ms), N: g.Count()))
             .OrderByDescending(x => x.Ms);

    /// <param name="Depth">入子の深さ。外なるは 0。</param>
    /// <param name="Id">区間の番（1 より）。</param>
    /// <param name="Parent">包む区間の番。外なるは 0。</param>
    public readonly record struct Span(string Label, int Depth, double StartMs, double Ms, int Thread, int Id = 0, int Parent = 0);

    private sealed class Scope : IDisposable
    {
        private readonly string _label;
        private readonly int _depth;
        private readonly int _id = Interlocked.Increment(ref s_nextId);
        private readonly int _parent = s_current.Value;
        /// <summary>
        /// Field initializers run before the constructor body, so the start time is taken before
        /// the probe log.
        /// </summary>
        private readonly long _start = Stopwatch.GetTimestamp();
        private readonly int _thread = Environment.CurrentManagedThreadId;

        private bool _done;

        public Scope(string label)
        {
            _label = label;
            _depth = s_depth.Value;
            s_depth.Value = _depth + 1;
            s_current.Value = _id;
            if (GcProbe || GcMarks) ProbeLog("始 " + label);
        }

        public void Dispose()
        {
            // Guards against a second Dispose restoring the depth again or adding the span twice.
            if (_done) return;
            _done = true;
            s_depth.Value = _depth;
            s_current.Value = _parent;

            if (GcProbe)
            {
                // ATOI_GCPROBE=1 の間のみ。
                ProbeLog("終 " + _label + "・GC を掛ける");
                GC.Collect(2, GCCollectionMode.Forced, blocking: true);
                ProbeLog("GC 通った " + _label);
            }
            else if (GcMarks)
                ProbeLog("終 " + _label);
            // When only a probe flag is set, or Stop ran before this scope ended, the scope logs
            // but records nothing.
            if (!s_on) return;
            // If the frequency is 1,000,000 ticks per second, a start 2,500 ticks after the origin
            // gives 2.5 ms.
            var start = (_start - s_origin) * 1000.0 / Stopwatch.Frequency;
            var ms = Stopwatch.GetElapsedTime(_start).TotalMilliseconds;
            lock (s_lock) s_spans.Add(new Span(_label, _depth, start, ms, _thread, _id, _parent));
        }
    }
}
