/*
 * Holds result and measurement records for the demo page, plus a background watcher that records
 * memory per stage. PresOpenResult unpacks into ten values, and ArmsProbe and SceneCensus build
 * readable summaries. MemoryWatch samples process memory about every 20 ms on a background thread
 * and folds each reading into whichever stage Stage opened last.
 */
using System.Diagnostics;
using NorroRia.Rbfx;
using NorroRia.Presentation;
using NorroRia.Motion;
using NorroRia.Utilities;

namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
    internal sealed partial record PresOpenResult
    {
        /// <summary>
        /// Out parameters follow this order, so positional unpacking must list the ten values the
        /// same way.
        /// </summary>
        public void Deconstruct(out string Outcome, out string Code, out string Message, out string SceneId, out long Ms,
            out PresFetch.Result? Fetch, out PresPack.InstallResult? Install,
            out bool Opened, out bool FromCache, out bool NotModified)
        {
            Outcome = this.Outcome;
            Code = this.Code;
            Message = this.Message;
            SceneId = this.SceneId;
            Ms = this.Ms;
            Fetch = this.Fetch;
            Install = this.Install;
            Opened = this.Opened;
            FromCache = this.FromCache;
            NotModified = this.NotModified;
        }
    }

    internal sealed record ArmsProbe(
        int ForearmTris, int ForearmHidden, int HandTris, int HandHidden,
        double WindingL, double WindingR,
        System.Numerics.Vector3 HandL, System.Numerics.Vector3 HandR,
        string Garments)
    {
        public int HandBones { get; init; }
        public int DeadBones { get; init; }
        /// <summary>
        /// Any unreadable bone makes the probe unmeasurable.
        /// </summary>
        public bool Measurable => DeadBones == 0;
        public bool HandsHidden => HandHidden > 0;
        /// <summary>
        /// Either hand is enough: left winding 0.5 with right 0.0 still counts as inside.
        /// </summary>
        public bool HandsInside => WindingL >= 0.5 || WindingR >= 0.5;
        /// <summary>
        /// Indices 13 and 14 are HandBones and DeadBones, though they come last in the argument
        /// list; the invariant culture keeps the decimal point fixed.
        /// </summary>
        public override string ToString()
            => string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "手の骨 {13} 本・読めない骨 {14}・前腕から先 {0}/{1} 三角形を描かない・手 {2}/{3}・手の巻き数 左 {4:0.00} 右 {5:0.00}・手の位置（体のノードの中 cm）左 ({6:0},{7:0},{8:0}) 右 ({9:0},{10:0},{11:0})・服 {12}",
                ForearmHidden, ForearmTris, HandHidden, HandTris, WindingL, WindingR,
                HandL.X, HandL.Y, HandL.Z, HandR.X, HandR.Y, HandR.Z, Garments, HandBones, DeadBones);
    }

    internal sealed record SceneCensus(int Nodes, int Animated, int Static, List<string> Roots)
    {
        /// <summary>
        /// Roots are left out, so two censuses with equal counts share a key.
        /// </summary>
        public string Key => $"描く物 動く {Animated}・動かない {Static}・ノード {Nodes}";
        public override string ToString() => Key + "・根 " + string.Join(" ", Roots);
    }

    private sealed record ScriptBuild(PresScript.Answer Answer, PresScript.Result Result,
        int? Pages, string Failure, string Title, double Ms);

    private sealed partial class MemoryWatch : IDisposable
    {
        private readonly Thread _thread;
        /// <summary>
        /// Volatile so the sampling loop sees a stop request written from another thread.
        /// </summary>
        private volatile bool _stop;

        private readonly bool _trace;

        private readonly List<StageRec> _stages = new();
        /// <summary>
        /// Guards _stages, which both the sampler thread and Stage callers touch.
        /// </summary>
        private readonly object _lock = new();

        public MemoryWatch(bool trace = false)
        {
            _trace = trace;
            // Runs until _stop is set, sleeping 20 ms between samples; as a background thread it
            // does not keep the process alive.
            _thread = new Thread(() =>
            {
                while (!_stop)
                {
                    Sample();
                    Thread.Sleep(20);
                }
            })
            { IsBackground = true, Name = "MemoryWatch" };
            _thread.Start();
        }

        private void Sample()
        {
            var (cur, _) = ProcessMemory.Read();
            var avail = ProcessMemory.AvailableMb();
            lock (_lock)
            {
                // Readings taken before the first Stage call are dropped.
                if (_stages.Count == 0) return;
                var cur1 = _stages[^1];
                cur1.EndMb = cur;
                cur1.Samples++;
                if (cur > cur1.MaxMb) cur1.MaxMb = cur;
                // A NaN availability compares false, so it never lowers the minimum.
                if (avail < cur1.MinAvailMb) cur1.MinAvailMb = avail;
                // Tracing logs only these two stages, with elapsed milliseconds since the stage
                // began.
                if (_trace && (cur1.Name == "モデルを読む" || cur1.Name == "1 回目 区切り 0"))
                    Log($"[SepTrace] {cur1.Name} +{(Stopwatch.GetTimestamp() - cur1.StartTicks) * 1000.0 / Stopwatch.Frequency:0} ms・いま {cur:0} MB"
                        + (double.IsNaN(avail) ? "" : $"・残り {avail:0} MB"));
            }
        }

        /// <summary>手順・段を進める。前の段はここで閉じる。</summary>
        public void Stage(string name)
        {
            var cur = ProcessMemory.Read().Item1;
            lock (_lock)
            {
                if (_stages.Count > 0)
                {
                    // Closes the previous stage with this reading, raising its peak if needed.
                    _stages[^1].EndMb = cur;
                    if (cur > _stages[^1].MaxMb) _stages[^1].MaxMb = cur;
                }
                // A new stage starts with its start, end and peak all equal to the current
                // reading.
                _stages.Add(new StageRec { Name = name, StartMb = cur, EndMb = cur, MaxMb = cur, StartTicks = Stopwatch.GetTimestamp() });
            }
        }
    }
}
