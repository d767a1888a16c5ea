/*
 * Resamples a 3D polyline into evenly spaced points by walking the chain once with a forward-only
 * segment index and interpolating linearly inside the segment reached. ResampleByArcLength picks a
 * step count from a spacing and hands off to ResampleToFixedCount, which spaces by arc length;
 * ResampleByNormalizedX spaces by the X coordinate and falls back to arc length when both ends
 * share X. Every path returns the input array itself when it cannot resample.
 */
namespace NorroRia.Pattern;

/// <summary>
/// Resampling of sampled 3D polylines for the garment patterns. New points are placed
/// by linear interpolation along the original segments.
/// </summary>
public static class ArcResampling
{
    /// <summary>
    /// Resamples the chain to round(total length / target spacing) equal arc-length
    /// steps (at least one). Input of fewer than two points, or a degenerate
    /// (zero-length) chain, is returned unchanged.
    /// </summary>
    public static Vec3[] ResampleByArcLength(Vec3[] arc, double targetSpacing)
    {
        if (arc.Length < 2)
            return arc;
        double total = TotalLength(arc);
        if (total < 1e-9)
            return arc;
        // Example: a 10-unit chain at spacing 3 rounds 3.33 to 3 steps, giving 4 points at 0,
        // 3.33, 6.67 and 10 along the chain.
        int count = Math.Max(1, (int)Math.Round(total / targetSpacing));
        return ResampleToFixedCount(arc, count);
    }

    /// <summary>
    /// Resamples to count+1 points at equal arc-length steps along the polyline, from
    /// the start point to the end point. Degenerate chains come back unchanged.
    /// </summary>
    public static Vec3[] ResampleToFixedCount(Vec3[] arc, int count)
    {
        int n = arc.Length;
        if (n < 2 || count < 1)
            return arc;

        // cumulative[i] is the distance along the chain to point i, with cumulative[0] = 0.
        var cumulative = new double[n];
        for (int i = 1; i < n; i++)
            cumulative[i] = cumulative[i - 1] + (arc[i] - arc[i - 1]).Length();
        double total = cumulative[cumulative.Length - 1];
        if (total < 1e-9)
            return arc;

        var result = new Vec3[count + 1];
        int segment = 0;
        for (int k = 0; k <= count; k++)
        {
            double targetLength = total * k / count;
            // Targets only grow, so the index never moves back; the cap at n - 2 keeps segment + 1
            // valid, and the last target equals the total, landing at t = 1 so the end point is
            // reproduced.
            while (segment < n - 2 && cumulative[segment + 1] < targetLength)
                segment++;
            double span = cumulative[segment + 1] - cumulative[segment];
            // A zero-length segment gives t = 0, returning its start point.
            double t = span > 1e-12 ? (targetLength - cumulative[segment]) / span : 0.0;
            result[k] = Lerp(arc[segment], arc[segment + 1], t);
        }
        return result;
    }

    /// <summary>
    /// Resamples to count+1 points such that X (the height coordinate) takes equal
    /// steps from the first point's X to the last point's X, rather than equal
    /// arc-length. Falls back to <see cref="ResampleToFixedCount"/> when the X span
    /// is degenerate.
    /// </summary>
    public static Vec3[] ResampleByNormalizedX(Vec3[] arc, int count)
    {
        int n = arc.Length;
        if (n < 2 || count < 1)
            return arc;

        double minX = arc[0].X;
        double maxX = arc[arc.Length - 1].X;
        if (Math.Abs(maxX - minX) < 1e-12)
            return ResampleToFixedCount(arc, count);

        var result = new Vec3[count + 1];
        int segment = 0;
        for (int k = 0; k <= count; k++)
        {
            double targetX = minX + (maxX - minX) * k / count;
            // The scan stops at the first segment whose end X reaches targetX in the direction from
            // start to end, so for a chain whose X runs monotonically, t stays between 0 and 1.
            while (segment < n - 2 && (maxX > minX ? arc[segment + 1].X < targetX : arc[segment + 1].X > targetX))
                segment++;
            double span = arc[segment + 1].X - arc[segment].X;
            double t = Math.Abs(span) > 1e-12 ? (targetX - arc[segment].X) / span : 0.0;
            result[k] = Lerp(arc[segment], arc[segment + 1], t);
        }
        return result;
    }

    private static double TotalLength(Vec3[] arc)
    {
        double sum = 0.0;
        for (int i = 1; i < arc.Length; i++)
            sum += (arc[i] - arc[i - 1]).Length();
        return sum;
    }

    private static Vec3 Lerp(Vec3 a, Vec3 b, double t) =>
        new(a.X + t * (b.X - a.X), a.Y + t * (b.Y - a.Y), a.Z + t * (b.Z - a.Z));
}
