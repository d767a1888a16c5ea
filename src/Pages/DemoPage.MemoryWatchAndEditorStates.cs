/*
 * Declares the demo page's private working types. MemoryWatch runs a sampler thread that fills
 * per-stage records under a shared lock; callers end it with Finish, which returns those records,
 * and then Dispose. Two mutable classes hold the set-building and make-up editors' loaded ids,
 * names and dirty flags. Immutable records carry the seating-fit comparison, held-piece pose data,
 * normalized scene snapshots and per-cue timing verdicts.
 */
using System.Text.Json.Nodes;
using NorroRia.Bake;
using NorroRia.Motion;
using NorroRia.Rbfx;
using System.Linq;
using Microsoft.Maui.Controls;

namespace NorroRia.Pages;

/// <summary>
/// Scene, cut, camera, HDRI.
/// </summary>
public partial class DemoPage : RbfxHostPage
{
    // ---- peak-memory watch (instrumentation; only ever on while a profile is running)
    /// <summary>
    /// Samples memory from a background thread. The used heap rides a sawtooth
    /// under GC pressure and a single point reading hides the high-water mark,
    /// so each stage keeps its start, end, peak and lowest available memory.
    /// </summary>
    private sealed partial class MemoryWatch : IDisposable
    {
        public sealed class StageRec
        {
            public string Name = "";
            /// <summary>
            /// MinAvailMb starts at positive infinity, so the first sample's available-memory
            /// reading always becomes the minimum. MaxMb starts at zero, so any positive reading
            /// raises it.
            /// </summary>
            public double StartMb, EndMb, MinAvailMb = double.PositiveInfinity, MaxMb;
            public int Samples;
            public long StartTicks;
        }
        /// <summary>
        /// Sets the stop flag and joins the thread before taking one final Sample, so the closing
        /// reading is recorded without the sampler running alongside it. The stages are copied into
        /// a new list under the lock; the StageRec objects themselves are shared.
        /// </summary>
        public List<StageRec> Finish() { _stop = true; _thread.Join(); Sample(); lock (_lock) return _stages.ToList(); }
        /// <summary>
        /// Joins only while the thread is alive, so calling this after Finish does not wait again.
        /// It takes no final sample.
        /// </summary>
        public void Dispose() { _stop = true; if (_thread.IsAlive) _thread.Join(); }
    }

    /// <summary>What the set-building editor has loaded and its unsaved state.</summary>
    private sealed class SetBuildState
    {
        public string? MineId;
        public string BaseId = "";
        public string Name = "";
        public bool Dirty;
    }

    // ---- wall-mount viability

    // ---- make-up tailoring
    /// <summary>What the editor has loaded: which face, the pattern it derived
    /// from, and the live look being dialled. One face is edited at a time.</summary>
    private sealed class TailorState
    {
        public string? MineId;
        public string? BasedOn;
        /// <summary>
        /// Look starts as an empty object and is never null, so the editor can read and write keys
        /// before any look is loaded.
        /// </summary>
        public JsonObject Look = new();
        public bool Dirty;
        public HashSet<string>? FacesBefore;
        public HashSet<string>? MakeupsBefore;
        public string Name = "";
    }

    /// <summary>One held piece, measured in POSE space. Its boxes were taken
    /// from the BAKED (settled) position; in restA the hand is somewhere else,
    /// so collision tests IK the rest pose back to this and move the boxes.</summary>
    private sealed record HeldPiece(string Id, BakeData Settled, float[] RestA, int[] Idx, float[] W);

    // ---- non-wall scene-chain viability
    /// <summary>Everything the scene diff reads, normalized to plain data so it
    /// never has to touch the doc again.</summary>
    private sealed record SceneSnapshot(List<string> Script,
        SortedDictionary<string, double> Markers, List<string> Captions,
        string CaptionStyle, SortedDictionary<string, string> Fields, double Length);

    /// <summary>One cue's structural verdict.</summary>
    public sealed partial record SyncRow(string Track, string Motion, string Marker,
        double Start, double End, double CueStart, double CueEnd,
        double PeakT, double PeakCm, double OnsetT,
        string? Bone, bool Ok, string? Why);
}
