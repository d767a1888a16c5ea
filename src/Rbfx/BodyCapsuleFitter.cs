/*
 * Fits capsule and box collision shapes to a point cloud by cutting it into equal bands along Y
 * and splitting each band's points into side-by-side clusters along X. Fit finds the overall
 * bounds, bins every vertex into a band, then sorts and sweeps each band and hands each large
 * enough cluster's X/Z bounds to AddCapsule, which appends one shape pair to the shared result
 * list. The order of the result follows bands from bottom to top, and within a band from left to
 * right.
 */
using RbfxMauiHost.Native;

namespace NorroRia.Rbfx;

/// <summary>
/// Fits horizontal capsules over a humanoid mesh's vertices for the ragdoll
/// "body" group.
///
/// The mesh is cut into <c>slices</c> equal horizontal bands along Y. Each
/// band's vertices are sorted by X and split into connected components
/// wherever the gap between consecutive X values exceeds
/// <c>gapFraction</c> of the mesh's total width (max X - min X across all
/// vertices passed in, not the band alone). Every component with at least
/// <c>minClusterPoints</c> vertices yields one capsule plus a box, both
/// sized from the component's X/Z bounding rectangle and centered at the
/// band's center height.
/// </summary>
internal static class BodyCapsuleFitter
{
    /// <summary>
    /// Start and End are the capsule's line ends; they are equal when the shape is a sphere.
    /// BoxCenter is always the midpoint of Start and End.
    /// </summary>
    internal readonly record struct BodyCapsule(
        RbfxVector3 Start,
        RbfxVector3 End,
        float Radius,
        RbfxVector3 BoxCenter,
        RbfxVector3 BoxSize);

    /// <summary>
    /// Returns one capsule per connected component found in each horizontal
    /// band. Components with fewer than <paramref name="minClusterPoints"/>
    /// vertices are dropped. Returns an empty list when there are no
    /// vertices, <paramref name="slices"/> is below 1, or the mesh has no
    /// height.
    /// </summary>
    internal static List<BodyCapsule> Fit(
        IReadOnlyList<RbfxVector3> verts,
        int slices = 40,
        float gapFraction = 0.05f,
        int minClusterPoints = 4)
    {
        var result = new List<BodyCapsule>();
        if (verts.Count == 0 || slices < 1) return result;

        float yMin = verts[0].Y;
        float yMax = verts[0].Y;
        float xMin = verts[0].X;
        float xMax = verts[0].X;
        foreach (var v in verts)
        {
            // The else-if is sound because both bounds start at the first vertex, so no value can
            // fall below the minimum and above the maximum at once.
            if (v.Y < yMin) yMin = v.Y; else if (v.Y > yMax) yMax = v.Y;
            if (v.X < xMin) xMin = v.X; else if (v.X > xMax) xMax = v.X;
        }
        float yRange = yMax - yMin;
        // A flat mesh is rejected here because a zero range would make dy zero and the binning
        // division below meaningless.
        if (yRange < 1e-6f) return result;
        float dy = yRange / slices;
        // The gap threshold is a fraction of the mesh's total width (max X
        // - min X across every vertex passed in, not the slice alone).
        float totalWidth = xMax - xMin;
        // The floor keeps the threshold positive on a mesh with no width, so gaps of up to 0.00001
        // never start a new cluster.
        float gapThreshold = MathF.Max(0.00001f, totalWidth * gapFraction);

        // Bin mesh vertices by which horizontal slice they fall into, so each
        // slice is grouped into connected components on its own.
        var bins = new List<(float X, float Z)>[slices];
        for (int i = 0; i < slices; i++) bins[i] = [];
        foreach (var v in verts)
        {
            // Example: Y from 0 to 2 with 40 slices gives dy 0.05; a vertex at Y = 2 computes
            // index 40 and is clamped into the top band 39.
            int idx = (int)((v.Y - yMin) / dy);
            if (idx < 0) idx = 0; else if (idx >= slices) idx = slices - 1;
            bins[idx].Add((v.X, v.Z));
        }

        for (int i = 0; i < slices; i++)
        {
            var bin = bins[i];
            if (bin.Count == 0) continue;

            // Sort the slice's points by X and sweep left to right, starting
            // a new component wherever the gap between consecutive X values
            // exceeds the threshold.
            bin.Sort((a, b) => a.X.CompareTo(b.X));
            // Center height of this slice.
            float yHalf = yMin + (i + 0.5f) * dy;

            int compStart = 0;
            // Looping one past the end lets the final component close without a separate step
            // after the loop.
            for (int j = 1; j <= bin.Count; j++)
            {
                // The bounds check comes first so bin[j] is never read when j equals the count.
                bool splitHere = j == bin.Count
                              || (bin[j].X - bin[j - 1].X) > gapThreshold;
                if (!splitHere) continue;

                // The component covers indices compStart through j - 1. Example: splits at j = 3
                // and j = 7 yield components of 3 and 4 points.
                int compCount = j - compStart;
                if (compCount >= minClusterPoints)
                {
                    // Bounding rectangle of the component's (X,Z).
                    float xmn = bin[compStart].X, xmx = bin[compStart].X;
                    float zmn = bin[compStart].Z, zmx = bin[compStart].Z;

                    for (int k = compStart + 1; k < j; k++)
                    {
                        var v = bin[k];
                        if (v.X < xmn) xmn = v.X; else if (v.X > xmx) xmx = v.X;
                        if (v.Z < zmn) zmn = v.Z; else if (v.Z > zmx) zmx = v.Z;
                    }

                    AddCapsule(result, xmn, xmx, zmn, zmx, yHalf, dy);
                }

                // Reset even when the component was too small, so dropped points never join the
                // next cluster.
                compStart = j;
            }
        }

        return result;
    }

    /// <summary>
    /// Builds one capsule + box pair from one component's X/Z bounding
    /// rectangle at band center height <paramref name="cy"/>. The box spans
    /// the rectangle (at least 0.001 on X and Z) and is <paramref name="dy"/>
    /// tall.
    /// </summary>
    private static void AddCapsule(
        List<BodyCapsule> result,
        float xmn, float xmx, float zmn, float zmx,
        float cy, float dy)
    {
        float halfX = (xmx - xmn) * 0.5f;
        float halfZ = (zmx - zmn) * 0.5f;
        float cx = (xmn + xmx) * 0.5f;
        float cz = (zmn + zmx) * 0.5f;
        var box = new RbfxVector3(
            MathF.Max(2f * halfX, 0.001f),
            dy,
            MathF.Max(2f * halfZ, 0.001f));
        RbfxVector3 a, b;
        float rad;
        // Example: halfX 0.3 and halfZ 0.1 give dh 0.2, so the ends sit at cx ± 0.2 with radius
        // 0.1, and the capsule's full length of 0.6 matches the cluster's width.
        if (halfX > halfZ)
        {
            // Wider along X than Z: the capsule's line runs along X and its
            // radius is the Z half-extent.
            float dh = halfX - halfZ;
            a = new RbfxVector3(cx - dh, cy, cz);
            b = new RbfxVector3(cx + dh, cy, cz);
            // The radius floor keeps a cluster that is flat in Z from producing a zero-radius
            // capsule.
            rad = MathF.Max(0.0001f, halfZ);
        }
        else
        {
            // Not wider along X: the capsule collapses to a sphere at the
            // component's center with the larger half-extent as radius.
            a = new RbfxVector3(cx, cy, cz);
            b = a;
            rad = MathF.Max(0.0001f, MathF.Max(halfX, halfZ));
        }

        result.Add(new BodyCapsule(a, b, rad, new RbfxVector3(cx, cy, cz), box));
    }
}
