/*
 * Pushes mesh vertices out of a seat box in place, working on a flat xyz array and a triangle
 * index list. Push shrinks the box on X and Z and precomputes points along its twelve edges. It
 * then runs Step repeatedly: each Step collects outward pushes for vertices inside the box and for
 * triangles that edge points lie over. Between Steps, the pushes are averaged per vertex, applied,
 * and each vertex's total offset from its start is capped. Only vertices that ended up moved are
 * written back to xyz.
 */
using System.Numerics;

namespace NorroRia.Bake;

/// <summary>
/// Clears a seat box of the fabric caught inside it. Vertices inside the
/// (slightly shrunk) box are pushed out through their nearest face, and
/// triangles that the box's edges pierce are pushed along their normal, over
/// several passes. Each vertex's total movement is capped.
/// </summary>
public static class SeatClear
{
    // The box is shrunk by this much on X and Z before clearing.
    private const float ShrinkCm = 0.45f;
    /// <summary>
    /// This margin is added to every push so points end just past the surface they were pushed
    /// through.
    /// </summary>
    private const float ClearCm = 0.12f;
    // spacing of the samples along the box edges
    private const float StepCm = 0.4f;
    // cap on the total movement of a single vertex
    private const float MaxMoveCm = 3f;
    // edge samples this far or farther in front of a triangle are ignored
    private const float MaxDepthCm = 2.5f;
    private const int MaxIterations = 60;

    /// <summary>
    /// The Before fields come from the first Step and the After fields from the last. Iterations
    /// counts applied passes.
    /// </summary>
    public readonly record struct Result(
        int InsideBefore, int InsideAfter, int CutBefore, int CutAfter,
        int Moved, float MaxMoveCm, int Iterations);

    public static Result Push(float[] xyz, uint[] tris, Vector3 min, Vector3 max)
    {
        // Y is not shrunk, so the top and bottom of the box keep their full extent.
        Vector3 lo = min + new Vector3(ShrinkCm, 0, ShrinkCm);
        Vector3 hi = max - new Vector3(ShrinkCm, 0, ShrinkCm);
        int verts = xyz.Length / 3;
        var p = new Vector3[verts];
        for (int v = 0; v < verts; v++)
            p[v] = new Vector3(xyz[v * 3], xyz[v * 3 + 1], xyz[v * 3 + 2]);
        // The cap is measured from these starting positions, not per pass, so no vertex ever ends
        // more than MaxMoveCm from where it began.
        var origin = (Vector3[])p.Clone();
        var samples = EdgeSamples(lo, hi);
        var move = new Vector3[verts];
        var count = new int[verts];

        // This first Step both records the starting counts and fills move/count for the first
        // pass.
        var (inside0, cut0) = Step(p, tris, lo, hi, samples, move, count);
        int inside = inside0, cut = cut0, it = 0;
        // The loop stops when the last Step found nothing inside or cut, or after 60 passes. The
        // After counts are those of the final Step.
        while (inside + cut > 0 && it < MaxIterations)
        {
            // Jacobi-style: average the accumulated rigid pushes once per
            // pass so vertices moving together do not pile up or separate
            for (int v = 0; v < verts; v++)
            {
                if (count[v] == 0) continue;
                p[v] += move[v] / count[v];
                Vector3 d = p[v] - origin[v];
                float len = d.Length();
                // For example, a total offset of length 4 is scaled back onto the same direction
                // to length 3.
                if (len > MaxMoveCm) p[v] = origin[v] + d * (MaxMoveCm / len);
            }
            it++;
            (inside, cut) = Step(p, tris, lo, hi, samples, move, count);
        }

        int moved = 0; float maxMove = 0;
        for (int v = 0; v < verts; v++)
        {
            float d = (p[v] - origin[v]).Length();
            // Offsets of 0.01 or less are not written back, and the vertex is not counted as
            // moved.
            if (d <= 0.01f) continue;
            moved++;
            maxMove = Math.Max(maxMove, d);
            xyz[v * 3] = p[v].X; xyz[v * 3 + 1] = p[v].Y; xyz[v * 3 + 2] = p[v].Z;
        }
        return new Result(inside0, inside, cut0, cut, moved, maxMove, it);
    }

    /// <summary>
    /// For each axis there are four box edges parallel to it, picked by the two bits of c for the
    /// other two coordinates. segs is at least 2, so both ends of every edge are sampled and each
    /// corner appears once per axis. For example, a 10 cm edge gives (int)(10/0.4)+1 = 26 samples
    /// spaced 0.4 apart.
    /// </summary>
    private static List<Vector3> EdgeSamples(Vector3 lo, Vector3 hi)
    {
        var s = new List<Vector3>();
        for (int axis = 0; axis < 3; axis++)
        {
            int u = (axis + 1) % 3, w = (axis + 2) % 3;
            int segs = Math.Max(2, (int)((hi[axis] - lo[axis]) / StepCm) + 1);
            for (int c = 0; c < 4; c++)
                for (int s0 = 0; s0 < segs; s0++)
                {
                    Vector3 q = Vector3.Zero;
                    q[axis] = lo[axis] + (hi[axis] - lo[axis]) * s0 / (segs - 1);
                    q[u] = (c & 1) != 0 ? hi[u] : lo[u];
                    q[w] = (c & 2) != 0 ? hi[w] : lo[w];
                    s.Add(q);
                }
        }
        return s;
    }

    // Barycentric push: for each triangle that overlaps the box, find the
    // deepest box-edge sample lying over the triangle (in front of its
    // outward normal) and push the triangle's vertices along the normal,
    // weighted by the sample's barycentric coordinates, far enough to end
    // just past it.
    private static (int inside, int cut) Step(
        Vector3[] p, uint[] tris, Vector3 lo, Vector3 hi,
        List<Vector3> samples, Vector3[] move, int[] count)
    {
        // move and count are reused across passes and must start at zero each time.
        Array.Clear(move); Array.Clear(count);
        int inside = 0, cut = 0;
        for (int v = 0; v < p.Length; v++)
        {
            Vector3 q = p[v];
            // Strict comparisons mean a vertex lying exactly on a face does not count as inside.
            if (q.X <= lo.X || q.X >= hi.X || q.Y <= lo.Y || q.Y >= hi.Y ||
                q.Z <= lo.Z || q.Z >= hi.Z) continue;
            inside++;
            // The nearest face is chosen among the top and the four sides; the bottom is never
            // chosen. On ties the earlier face wins, so the top is preferred.
            float depth = hi.Y - q.Y; Vector3 dir = Vector3.UnitY;
            if (hi.X - q.X < depth) { depth = hi.X - q.X; dir = Vector3.UnitX; }
            if (q.X - lo.X < depth) { depth = q.X - lo.X; dir = -Vector3.UnitX; }
            if (hi.Z - q.Z < depth) { depth = hi.Z - q.Z; dir = Vector3.UnitZ; }
            if (q.Z - lo.Z < depth) { depth = q.Z - lo.Z; dir = -Vector3.UnitZ; }
            move[v] += dir * (depth + ClearCm);
            count[v]++;
        }

        Vector3 center = (lo + hi) * 0.5f;
        for (int t = 0; t < tris.Length; t += 3)
        {
            int i0 = (int)tris[t], i1 = (int)tris[t + 1], i2 = (int)tris[t + 2];
            Vector3 pa = p[i0], pb = p[i1], pc = p[i2];
            Vector3 tlo = Vector3.Min(pa, Vector3.Min(pb, pc));
            Vector3 thi = Vector3.Max(pa, Vector3.Max(pb, pc));
            // Triangles whose bounding box misses the box entirely are skipped before any
            // per-sample work.
            if (tlo.X >= hi.X || tlo.Y >= hi.Y || tlo.Z >= hi.Z ||
                thi.X <= lo.X || thi.Y <= lo.Y || thi.Z <= lo.Z) continue;
            Vector3 e1 = pb - pa, e2 = pc - pa;
            Vector3 n = Vector3.Cross(e1, e2);
            float nlen = n.Length();
            // Degenerate triangles with near-zero area have no usable normal and are skipped.
            if (nlen < 1e-6f) continue;
            n /= nlen;
            // The normal is flipped to face away from the box centre, so pushes always go outward.
            if (Vector3.Dot((pa + pb + pc) / 3f - center, n) < 0) n = -n;

            float d00 = Vector3.Dot(e1, e1), d01 = Vector3.Dot(e1, e2),
                  d11 = Vector3.Dot(e2, e2);
            // Gram determinant of the two edges, used to solve for barycentric weights. A
            // near-zero value means the triangle is too thin to solve and it is skipped.
            float denom = d00 * d11 - d01 * d01;
            if (denom < 1e-9f) continue;

            float bestDepth = float.MinValue;
            float bestPa = 0, bestPb = 0, bestPc = 0;
            foreach (var s in samples)
            {
                Vector3 sp = s - pa;
                float depth = Vector3.Dot(sp, n);
                // A sample counts if it lies from 0.06 behind the plane to just under MaxDepthCm
                // in front. Only samples deeper than the current best are examined further.
                if (depth <= -0.06f || depth >= MaxDepthCm || depth <= bestDepth) continue;
                float b0 = Vector3.Dot(sp, e1), b1 = Vector3.Dot(sp, e2);
                float wb = (d11 * b0 - d01 * b1) / denom;
                float wc = (d00 * b1 - d01 * b0) / denom;
                float wa = 1 - wb - wc;
                // The sample must project inside the triangle, with a small tolerance at the
                // edges.
                if (wa < -1e-5f || wb < -1e-5f || wc < -1e-5f) continue;
                bestDepth = depth; bestPa = wa; bestPb = wb; bestPc = wc;
            }
            if (bestDepth == float.MinValue) continue;
            cut++;

            // scale makes the interpolated push at the sample equal depth+ClearCm, since the sum
            // of w times scale times w is scale times the sum of w². For example, at the centroid
            // each weight is 1/3, the sum of w² is 1/3, and depth 1 gives scale 3.36, so each
            // vertex moves 1.12.
            float scale = (bestDepth + ClearCm) / (bestPa * bestPa + bestPb * bestPb + bestPc * bestPc);
            // Vertices with a weight of 0.02 or less get no push and are not counted for this
            // triangle.
            if (bestPa > 0.02f) { move[i0] += n * (scale * bestPa); count[i0]++; }
            if (bestPb > 0.02f) { move[i1] += n * (scale * bestPb); count[i1]++; }
            if (bestPc > 0.02f) { move[i2] += n * (scale * bestPc); count[i2]++; }
        }
        return (inside, cut);
    }
}
