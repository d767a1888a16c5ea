/*
 * The state the blocking planner's helpers share while one actor's moves are planned: the input,
 * the marker tables, the actor's id, and the current move's number, start and running time. The
 * walk fit shares the walk cycle and the stop phases it should prefer. Both are passed by ref, so
 * a helper that advances the time or numbers a move does so for the planner too.
 */
namespace NorroRia.Motion;

public static partial class Blocking
{
    private struct Eval
    {
        public Input input;
        /// <summary>Marks produced by planning, written to the output.</summary>
        public Dictionary<string, double> markers;
        /// <summary>Every mark known so far: the input's and the produced ones.</summary>
        public Dictionary<string, double> allMarkers;
        public string id;
        public int moveNo;
        public double moveStart;
        public double tCur;
    }

    private struct WalkEval
    {
        public WalkCycle walk;
        /// <summary>Stop phases to land on first; null to use the cycle's own pass phases.</summary>
        public IReadOnlyList<double>? prefer;
    }

    /// <summary>FitWalk に歩きの周期と止まる周りを渡し、FitWalk が残した値をそれぞれへ戻す。</summary>
    private static (WalkCycle walk, string note) FitWalkCycle(System.Numerics.Vector2[] p, double phase0,
        ref WalkCycle walk, ref IReadOnlyList<double>? prefer)
    {
        var a = new WalkEval { walk = walk, prefer = prefer };
        var r = FitWalk(p, phase0, ref a);
        walk = a.walk; prefer = a.prefer;
        return r;
    }
}
