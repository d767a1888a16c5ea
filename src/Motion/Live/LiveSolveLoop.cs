/*
 * Runs the solver on one long-running background task, fed by a queue that capture-side threads
 * fill through Post. Queued items are frames, prep/calib marks, or a Start that opens a new
 * session. The loop handles items strictly in order, records raw lines and writes rotation deltas.
 * Each result is published both as Latest and as a light copy in Done. The semaphore count tracks
 * the number of queued items, so Post releases it only when the queue actually grows.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Numerics;
using NorroRia.Motion.VideoFit;

namespace NorroRia.Motion.Live;

/// <summary>
/// 解析スレッド。捕捉フレームを有界キューで受け、上限を超えたら最も古いフレームから捨てる。
/// </summary>
public sealed class LiveSolveLoop : IDisposable
{
    private readonly VideoFitPipeline.Assets _assets;
    private readonly Func<double[], LiveOptions> _options;
    private readonly object _lock = new();
    private readonly LinkedList<Item> _q = new();
    private readonly SemaphoreSlim _sig = new(0);
    private readonly CancellationTokenSource _cts = new();
    private readonly Task _task;
    private LivePrepFeed _feed = new();
    private LiveSolver? _solver;
    private LiveRecordWriter? _rec;
    private StreamWriter? _deltas;
    private Result? _latest;
    private long _seq;

    public LiveSolveLoop(VideoFitPipeline.Assets assets, Func<double[], LiveOptions> options)
    {
        _assets = assets;
        _options = options;
        _task = Task.Factory.StartNew(Loop, TaskCreationOptions.LongRunning);
    }

    /// <summary>キューに置く捕捉フレームの上限。超えたら最も古いフレームを捨てる。</summary>
    public int Cap = 4;

    public int Epoch { get; private set; }
    public long Posted, Dropped, Solved;
    public string? Error { get; private set; }

    /// <summary>解き終えた最新の結果。</summary>
    public Result? Latest => Volatile.Read(ref _latest);

    /// <summary>解いた結果（姿勢・モーフを外した軽量版）を順に積む。</summary>
    public readonly ConcurrentQueue<Result> Done = new();

    /// <summary>捕捉側スレッドからの投入。</summary>
    public void Post(Item it)
    {
        bool shed;
        lock (_lock)
        {
            shed = false;
            // Only frame items count toward Cap, and only frame items are dropped; Start and Mark
            // items are always kept. For example, with Cap 4, four queued frames and one mark, a
            // new frame removes the oldest frame. The queue stays at five items and the semaphore
            // is not released.
            if (it.F != null && _q.Count(x => x.F != null) >= Cap)
                for (var n = _q.First; n != null; n = n.Next)
                    if (n.Value.F != null)
                    {
                        _q.Remove(n);
                        Dropped++;
                        shed = true;
                        break;
                    }

            _q.AddLast(it);
            Posted++;
        }

        if (!shed) _sig.Release();
    }

    /// <summary>記録したファイル（Begin ごとに 1 本）。</summary>
    public readonly List<string> Records = [];

    public sealed class Item
    {
        public LiveFrame? F;
        public string? Raw; // 捕捉側の生行（そのまま記録する）
        public LiveWire.NetTimes? Net;
        public double Recv;
        public Begin? Start; // 非 null なら新規取込（解析側で始める）
        public string? Mark;
    }

    public sealed class Begin
    {
        public string HeaderLine = "";
        public int Width, Height;
        public double Fps;
        public double[]? Intrinsics;

        public string? RecordPath;
        public string? DeltasPath;
        public string? PrepBegin; // 生行
    }

    public sealed class Result
    {
        /// <summary>
        /// Shallow copy without pose, morphs and Stat, for consumers that need only timings and
        /// flags.
        /// </summary>
        public Result Light()
        {
            var r = (Result)MemberwiseClone();
            r.Upper = null;
            r.Morphs = null;
            r.Stat = null;
            return r;
        }

        public long Seq;
        public LiveWire.NetTimes? Net;
        public double Recv, SolveStart, SolveEnd;
        public double StepMs, DeltasMs;
        public double T;
        public bool Calib, Lost;
        public string? LostWhy;
        public int Epoch;
        public IReadOnlyDictionary<string, Quaternion>? Upper;
        public IReadOnlyDictionary<string, double>? Morphs;
        public Result? Stat;
    }

    private void Loop()
    {
        var ct = _cts.Token;
        try
        {
            while (true)
            {
                // Each wait consumes one release from Post, so the queue holds at least one item
                // here.
                _sig.Wait(ct);
                Item it;
                lock (_lock)
                {
                    it = _q.First!.Value;
                    _q.RemoveFirst();
                }

                if (it.Start != null)
                {
                    // A Start closes the previous session's files before opening new ones.
                    // Intrinsics is assumed non-null when passed to the options callback.
                    _rec?.Dispose();
                    _deltas?.Dispose();
                    {
                        _solver = new LiveSolver(_assets, it.Start.Width, it.Start.Height, it.Start.Fps,
                            _options(it.Start.Intrinsics!));
                        _rec = it.Start.RecordPath is { } p ? LiveRecordWriter.OpenRaw(p) : null;
                        _rec?.WriteRaw(it.Start.HeaderLine);
                        _feed = new LivePrepFeed();
                        if (it.Start.PrepBegin is { } pb) { _rec?.WriteRaw(pb); _feed.Mark(pb); }
                        if (it.Start.RecordPath != null) lock (Records) Records.Add(it.Start.RecordPath);
                        _deltas = it.Start.DeltasPath is { } d ? new StreamWriter(d) : null;
                        // Bumping Epoch and clearing Latest stops StepOne from carrying the
                        // previous session's pose or morphs into the new one.
                        Epoch++;
                        Volatile.Write(ref _latest, null);
                        continue;
                    }
                }

                var s = _solver;
                // Items that arrive before any Start, marks included, are discarded without being
                // recorded.
                if (s == null) continue;

                if (it.Mark is { } m)
                {
                    _rec?.WriteRaw(m);
                    var batch = _feed.Mark(m);
                    if (batch != null)
                    {
                        // 準備窓のフレームをまとめて当てとして流す
                        s.BeginPrepCalib();
                        // Every buffered frame is stepped with this mark item's Net and Recv
                        // times, not the times the frame arrived with.
                        foreach (var f in batch.Frames) StepOne(s, f, it.Net, it.Recv);
                        s.EndPrepCalib();
                    }

                    continue;
                }

                if (it.F is null) continue;

                // The raw line is recorded even when the prep feed holds the frame back.
                if (it.Raw != null) _rec?.WriteRaw(it.Raw);

                if (_feed.Frame(it.F)) StepOne(s, it.F, it.Net, it.Recv);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception e)
        {
            // Any other exception ends the loop for good; later posts are still queued but never
            // solved.
            Error = "当て: " + e.GetType().Name + ": " + e.Message;
        }
    }

    /// <summary>準備窓のフレームを溜めている最中か。</summary>
    public bool InPrep => _feed.InPrep;

    private void StepOne(LiveSolver s, LiveFrame f, LiveWire.NetTimes? net, double recv)
    {
        var r = new Result
            { Seq = Interlocked.Increment(ref _seq), Net = net, Recv = recv, SolveStart = LiveWire.Now, T = f.T, Epoch = Epoch };
        var sw = Stopwatch.StartNew();
        var o = s.Step(f);
        r.StepMs = sw.Elapsed.TotalMilliseconds;
        sw.Restart();
        // Calibration steps produce no deltas. Delta arrays are ordered w, x, y, z, because the
        // Quaternion built below takes index 0 as w.
        var d = o.Calib ? null : s.UpperDeltas(o);
        r.DeltasMs = sw.Elapsed.TotalMilliseconds;
        r.Calib = o.Calib;
        r.Lost = o.Lost;
        r.LostWhy = o.LostWhy;
        // 差分が無ければ直前の姿勢を保つ
        r.Upper = d != null
            ? d.ToDictionary(kv => kv.Key, kv => new Quaternion((float)kv.Value[1], (float)kv.Value[2], (float)kv.Value[3], (float)kv.Value[0]))
            : Latest?.Upper;
        var prev = Latest;
        // Morphs fall back to the previous result's values while calibrating or when the face
        // dictionary is empty.
        r.Morphs = !o.Calib && o.Face.Count > 0
            ? new Dictionary<string, double>(o.Face)
            : prev?.Morphs;
        r.SolveEnd = LiveWire.Now;
        if (d != null) _deltas?.WriteLine(LiveRecordWriter.DeltasLine(f.T, o.Lost, d));
        Interlocked.Increment(ref Solved);
        // Latest holds the full result, while Done receives the light copy, which is also kept as
        // Stat.
        r.Stat = r.Light();
        Volatile.Write(ref _latest, r);
        Done.Enqueue(r.Stat);
    }

    public void Dispose()
    {
        _cts.Cancel();
        try
        {
            // Waits at most two seconds for the loop to stop, and swallows exceptions from the
            // wait before closing the files.
            _task.Wait(2000);
        }
        catch
        {
        }

        // A step never writes the record, so it is closed at once and holds every line on return.
        _rec?.Dispose();
        _rec = null;
        if (!_task.IsCompleted)
        {
            // The loop is still inside a step, which may yet write a delta line; close that file
            // once it has stopped.
            _task.ContinueWith(_ => _deltas?.Dispose());
            return;
        }

        _deltas?.Dispose();
        _deltas = null;
    }
}
