/*
 * Holds a drafted panel as a closed outline in metres plus named index ranges for boundaries. It
 * finds the horizontal extent at a height by intersecting every outline edge. It finds a seam's
 * length by summing segment lengths over a range.
 */
using System.Numerics;

namespace NorroRia.Pattern;

/// <summary>製図されたパンツのパネル(輪郭・境界区間・各部の幅)。</summary>
public sealed record PantsPanel(string Id, string Label,
    (double X, double Y)[] OutlineM,
    IReadOnlyDictionary<string, (int From, int To)> Boundaries,
    double WaistWidthM, double HipWidthM, double CrotchLineWidthM,
    double KneeWidthM, double HemWidthM, double CrotchExtM, double CreaseUM)
{
    /// <summary>輪郭の高さ v(m)における x の範囲(min/max、辺は線形補間)。</summary>
    public (double Min, double Max) SpanAtV(double v)
    {
        double lo = double.MaxValue, hi = double.MinValue;
        for (int i = 0; i < OutlineM.Length; i++)
        {
            var (x0, v0) = OutlineM[i];
            // The modulo wraps the last point back to the first, so the closing edge is tested
            // too.
            var (x1, v1) = OutlineM[(i + 1) % OutlineM.Length];
            // A horizontal edge has no single crossing, so it counts only when it lies at v, and
            // then both its ends widen the span.
            if (Math.Abs(v1 - v0) < 1e-12)
            {
                if (Math.Abs(v0 - v) < 1e-9)
                { lo = Math.Min(lo, Math.Min(x0, x1)); hi = Math.Max(hi, Math.Max(x0, x1)); }
                continue;
            }
            double t = (v - v0) / (v1 - v0);
            // The tolerance keeps crossings that land exactly on a vertex; for example, edge
            // (0,0)→(2,1) at v=0.5 gives t=0.5 and x=1.
            if (t < -1e-9 || t > 1.0 + 1e-9) continue;
            double x = x0 + ((x1 - x0) * t);
            lo = Math.Min(lo, x); hi = Math.Max(hi, x);
        }
        // If no edge reaches v, lo stays above hi, which means the height lies outside the
        // outline.
        if (lo > hi) throw new InvalidOperationException($"高さ{v:F3}mでパネル '{Id}' の幅が取れません。");
        return (lo, hi);
    }

    public double WidthAtV(double v) { var (lo, hi) = SpanAtV(v); return hi - lo; }

    /// <summary>境界区間 [From,To) の折れ線長(m)。</summary>
    public double BoundaryLengthM(string name)
    {
        var (from, to) = Boundaries[name];
        double s = 0;
        // Sums segments From through To−1, joining points From to To, with no wraparound, so To
        // must be below the point count.
        for (int i = from; i < to; i++)
        {
            var (x0, v0) = OutlineM[i];
            var (x1, v1) = OutlineM[i + 1];
            s += Math.Sqrt(((x1 - x0) * (x1 - x0)) + ((v1 - v0) * (v1 - v0)));
        }
        return s;
    }
}
