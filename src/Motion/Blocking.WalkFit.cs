/*
 * Describes prop shapes, walk cycles and the planning input, and holds the walk math used when
 * planning moves. WalkCycle maps walked cycles to progress along the route by interpolating its
 * Progress table. CyclesFor inverts that mapping, and SlopeAt differentiates it. FitWalk uses
 * these to rescale stride so a route ends on a stop phase, and FinishMove records each move's
 * start and end times.
 */
using System.Numerics;

namespace NorroRia.Motion;

public static partial class Blocking {
    public sealed record PropShape(
        string Key,
        string ItemId,
        Vector2[] Footprint,
        float TopM,
        IReadOnlyDictionary<string, Vector3> Anchors,
        IReadOnlyList<(string Label, Vector3 Min, Vector3 Max)> Boxes,
        float BoxYawDeg,
        float SitYawDeg,
        Vector2 Origin);

    public sealed record WalkCycle(
        string Motion,
        double LengthS,
        double DistanceM,
        IReadOnlyList<double> Progress,
        IReadOnlyList<double>? PassPhases = null) {
        public double SpeedMps => DistanceM / LengthS;

        /// <summary>歩いた周り数を、進んだ周り数に直す。
        /// 1 周の中は Progress を線形に補間する（Progress が 2 点未満ならそのまま）。</summary>
        public double Advance(double cycles) {
            // Zero or negative cycles give zero progress before the table is read.
            if (cycles <= 0) return 0;
            var whole = Math.Floor(cycles);
            var frac = cycles - whole;
            if (Progress.Count < 2) return cycles;
            // Progress samples one cycle evenly, so the fraction picks a segment and interpolates
            // within it. With Progress [0, 0.4, 1] and cycles 1.25, f is 0.5 and i is 0, giving 1
            // + 0.2 = 1.2.
            var f = frac * (Progress.Count - 1);
            // Clamping to Count-2 keeps i+1 inside the table.
            var i = Math.Min((int)f, Progress.Count - 2);
            return whole + Progress[i] + (Progress[i + 1] - Progress[i]) * (f - i);
        }

        /// <summary>phase での進みの傾き（1 周あたりの進みの変化を中央差分で求める）</summary>
        public double SlopeAt(double phase) {
            // The step is one sample spacing, so the central difference spans neighbouring table
            // points.
            var dphi = 1.0 / Math.Max(1, Progress.Count - 1);
            var f = phase - Math.Floor(phase);                              // 1 周の中の位置
            // Sampling around 1+f instead of f keeps the lower point above zero, where Advance
            // would clamp to zero and distort the slope.
            return (Advance(1 + f + dphi) - Advance(1 + f - dphi)) / (2 * dphi);
        }

        /// <summary>進みが target に届く周り数（二分探索）</summary>
        public double CyclesFor(double target) {
            if (target <= 0) return 0;
            var lo = 0.0;                                                   // Advance(lo) < target
            var hi = Math.Ceiling(target) + 1;                              // Advance(hi) >= target
            for (var i = 0; i < 60; i++) {
                var m = (lo + hi) / 2;
                if (Advance(m) >= target) hi = m; else lo = m;
            }
            // Returning hi rather than the midpoint guarantees that Advance of the result reaches
            // target. Sixty halvings shrink the bracket far below double precision.
            return hi;
        }
    }

    public sealed partial record Input(
        IReadOnlyList<PropShape> Props,
        Vector2 FloorMin,
        Vector2 FloorMax,
        float BodyHeightCm,
        float HipBackCm,
        WalkCycle Walk,
        IReadOnlyDictionary<string, double> Markers,
        double LengthSeconds,
        IReadOnlyList<TurnClip>? Turns = null,
        IReadOnlyList<DoorInfo>? Doors = null,
        IReadOnlyList<DoorClip>? DoorClips = null,
        IReadOnlyList<WallSpot>? WallSpots = null,
        IReadOnlyList<UprightClip>? Uprights = null,
        float PathScale = 1f);

    public static readonly Vector2 DeskHandFromSeat165 = new(0.595f, 0.229f);

    private static readonly (string Key, float Deg)[] FallDirs = { ("back", 0), ("left", 90), ("right", -90), ("front", 180) };

    /// <summary>p が外側にある扉のうち、p に一番近い扉の印（扉が無ければ null）</summary>
    private static string? OwnerOf(Vector2 p, ref Eval a) {
        var doors = a.input.Doors;
        // Only doors whose IsOutside holds for p are considered, and the nearest wall centre wins.
        // A null Doors list or no match yields null.
        return doors?.Where(d => d.IsOutside(p)).OrderBy(d => Vector2.Distance(p, d.WallCenter!.Value)).FirstOrDefault()?.Key;
    }

    /// <summary>移動の始まり・終わりの印を書いて、ファイルに出す印にも上げる</summary>
    private static void FinishMove(ref Eval a) {
        // The end marker is the current tCur, so this runs once tCur holds the move's end. Writing
        // by indexer overwrites an earlier marker with the same key.
        a.markers[$"{a.id}/move{a.moveNo}/start"] = a.moveStart;
        a.allMarkers[$"{a.id}/move{a.moveNo}/start"] = a.moveStart;
        a.markers[$"{a.id}/move{a.moveNo}/end"] = a.tCur;
        a.allMarkers[$"{a.id}/move{a.moveNo}/end"] = a.tCur;
    }

    /// <summary>止まる周り（prefer、無ければ PassPhases）のうち、ルートの長さに合わせる歩幅の
    /// 伸び縮みが 15% 以内で一番小さい所を探し、その分だけ歩幅を変える。
    /// 見つからなければ歩幅はそのまま。</summary>
    private static (WalkCycle walk, string note) FitWalk(System.Numerics.Vector2[] p, double phase0, ref WalkEval a) {
        var prefer = a.prefer;
        // Without any stop phases there is nothing to land on, so the walk is returned unchanged
        // with an empty note.
        if ((a.walk.PassPhases?.Count ?? 0) <= 0 && prefer == null) return (a.walk, "");
        var target = PathLength(p) / a.walk.DistanceM;                   // 歩く長さを 1 周の距離に直す
        var cycle0 = a.walk.Advance(phase0);
        // natural is how many cycles from phase0 the unscaled walk needs to cover the route.
        var natural = a.walk.CyclesFor(cycle0 + target) - phase0;
        double best = double.NaN;
        var bestErr = 1.0;
        foreach (var list in new[] { prefer, a.walk.PassPhases }) {
            // prefer is searched first. PassPhases is searched only when prefer found nothing,
            // because a found best skips later lists.
            if (list == null || list.Count <= 0 || !double.IsNaN(best)) continue;
            for (var k = 0; k <= Math.Ceiling(natural + phase0) + 1; k++)
                foreach (var ph in list) {
                    // Candidates less than about one cycle past phase0 are skipped, so a chosen
                    // stop is at least one cycle away.
                    var cand = k + ph; if (cand - phase0 < 0.999) continue;
                    // factor is the stride scale that makes progress up to cand cover the route.
                    // For example, a target of 3.0 over 2.8 of progress gives 1.071, which is
                    // inside the limit.
                    var factor = target / (a.walk.Advance(cand) - cycle0);
                    if (Math.Abs(factor - 1) > 0.15) continue;
                    // bestErr holds the factor itself, and the NaN test lets the first candidate
                    // win despite the initial 1.0.
                    if (double.IsNaN(best) || Math.Abs(factor - 1) < Math.Abs(bestErr - 1)) { best = cand; bestErr = factor; }
                }
        }
        if (!double.IsNaN(best)) {
            var scaled = a.walk with { DistanceM = a.walk.DistanceM * bestErr };
            return (scaled, F($"・歩幅 ×{bestErr:0.000}（周り {natural:0.00} → {best - phase0:0.00} で止まる＝振りが止まる所）"));
        }
        return (a.walk, F($"・歩幅はそのまま（周り {natural:0.00}。止まる所に {15d:0}% の伸び縮みで届かない）"));
    }
}
