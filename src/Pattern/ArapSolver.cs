/*
 * Flattens a triangle mesh into a 2D map that keeps each face as close to rigid as possible,
 * starting from a given u/v layout. Refine builds per-face local frames and cotangent weights once
 * and assembles a weighted edge-difference operator from them. It then alternates a per-face
 * rotation fit with two preconditioned conjugate-gradient solves, one for u and one for v, which
 * share that operator and its diagonal. Afterwards pin1 is moved to the origin, the map is rotated
 * and symmetrized across the X mirror plane, and it is scaled to the mesh's edge length, all by
 * writing in place into the returned arrays.
 */
namespace NorroRia.Pattern;

/// <summary>
/// As-Rigid-As-Possible refinement of a conformal (LSCM) 2D parameterization.
/// </summary>
public static class ArapSolver
{
    /// <summary>
    /// Alternates a local step, which finds the best rotation of each face's flattened
    /// 3D shape onto its current 2D edge vectors, with a cotangent-weighted global
    /// least-squares solve. The result is then rotated about the first pin, mirror pairs
    /// are symmetrized, and the map is rescaled to the mesh's total 3D edge length.
    /// </summary>
    public static (double[] u, double[] v) Refine(
        Vec3[] vertices, int[][] triangles, double[] u0, double[] v0,
        int pin1, int pin2, int iterations)
    {
        int vertexCount = vertices.Length;
        int triangleCount = triangles.Length;
        // Empty input returns the caller's own u0 and v0 arrays rather than copies, and skips
        // alignment and scaling.
        if (vertexCount == 0 || triangleCount == 0)
            return (u0, v0);

        // Per-face local frame (local x along edge 0->1; local y from the face normal).
        // Built once from the original surface.
        var f0 = new double[triangleCount][];
        var f1 = new double[triangleCount][];
        var areaCoef = new double[triangleCount][];
        for (int f = 0; f < triangleCount; f++)
        {
            var tri = triangles[f];
            var p0 = vertices[tri[0]];
            var p1 = vertices[tri[1]];
            var p2 = vertices[tri[2]];
            var ex = (p1 - p0).Normalized();
            var normal = (p1 - p0).Cross(p2 - p0);
            var ey = normal.Normalized().Cross(ex);
            var q2 = p2 - p0;
            // Corner 0 sits at the origin and corner 1 on the local +x axis, so f0 holds the three
            // corners' local x and f1 their local y; only corner 2 can have a nonzero y.
            f0[f] = [0, (p1 - p0).Length(), q2.Dot(ex)];
            f1[f] = [0, 0, q2.Dot(ey)];

            // Cotangent weight of edge c -> c+1, taken at the opposite corner and
            // floored at 0.001 so obtuse faces keep a positive weight.
            areaCoef[f] = new double[3];
            for (int c = 0; c < 3; c++)
            {
                int next = (c + 1) % 3;
                int opposite = (c + 2) % 3;
                // For edge c to c+1, a and b run from the opposite corner to the edge's two ends,
                // and dot over |cross| is the cotangent of the angle there: an equilateral face
                // gives about 0.577 on every edge, while a right angle gives 0 and is lifted to
                // 0.001.
                double ax = f0[f][c] - f0[f][opposite];
                double ay = f1[f][c] - f1[f][opposite];
                double bx = f0[f][next] - f0[f][opposite];
                double by = f1[f][next] - f1[f][opposite];
                double cross = Math.Abs(ax * by - ay * bx);
                double cot = cross > 1e-12 ? (ax * bx + ay * by) / cross : 0.0;
                areaCoef[f][c] = Math.Max(cot, 0.001);
            }
        }

        // Weighted edge-difference operator (3F x V), rows indexed f*3+c.
        var jac = new SparseMatrix(triangleCount * 3, vertexCount);
        for (int f = 0; f < triangleCount; f++)
        {
            var tri = triangles[f];
            for (int c = 0; c < 3; c++)
            {
                double w = Math.Sqrt(areaCoef[f][c]);
                jac.Add(f * 3 + c, tri[c], w);
                jac.Add(f * 3 + c, tri[(c + 1) % 3], -w);
            }
        }
        // Computed once because the operator never changes between iterations; SolveWarm uses its
        // reciprocals as a Jacobi preconditioner.
        var diag = jac.NormalEquationsDiagonal();

        // Working copies keep the caller's u0 and v0 untouched; with zero iterations the result is
        // u0 and v0 aligned and rescaled.
        var u = (double[])u0.Clone();
        var v = (double[])v0.Clone();
        var fitU = new double[triangleCount * 3];
        var fitV = new double[triangleCount * 3];

        for (int iter = 0; iter < iterations; iter++)
        {
            // Local step: best rotation taking each face's local frame onto its
            // current 2D edge vectors.
            for (int f = 0; f < triangleCount; f++)
            {
                var tri = triangles[f];
                double env0x = f0[f][1] - f0[f][0];
                double env0y = f1[f][1] - f1[f][0];
                double env1x = f0[f][2] - f0[f][0];
                double env1y = f1[f][2] - f1[f][0];
                double euv0x = u[tri[1]] - u[tri[0]];
                double euv0y = v[tri[1]] - v[tri[0]];
                double euv1x = u[tri[2]] - u[tri[0]];
                double euv1y = v[tri[2]] - v[tri[0]];
                double det = env0x * env1y - env1x * env0y;
                double cosA, sinA;
                // A face whose local frame has near-zero area defines no linear map, so it keeps
                // the identity rotation.
                if (Math.Abs(det) < 1e-14)
                {
                    cosA = 1.0;
                    sinA = 0.0;
                }
                else
                {
                    double inv = 1.0 / det;
                    // R = L * inv(env), L = [euv0 euv1] (2x2), closed form:
                    double r00 = (euv0x * env1y - euv1x * env0y) * inv;
                    double r01 = (euv1x * env0x - euv0x * env1x) * inv;
                    double r10 = (euv0y * env1y - euv1y * env0y) * inv;
                    double r11 = (euv1y * env0x - euv0y * env1x) * inv;
                    // This is the angle of the rotation nearest the 2x2 map, with scale and shear
                    // dropped: a pure 30 degree rotation has r00 = r11 = cos 30 and r10 = -r01 =
                    // sin 30, so theta is 30 degrees.
                    double theta = Math.Atan2(r10 - r01, r00 + r11);
                    cosA = Math.Cos(theta);
                    sinA = Math.Sin(theta);
                }
                for (int c = 0; c < 3; c++)
                {
                    double w = Math.Sqrt(areaCoef[f][c]);
                    double g0 = f0[f][c] - f0[f][(c + 1) % 3];
                    double g1 = f1[f][c] - f1[f][(c + 1) % 3];
                    // Each target is the face's local edge c to c+1 turned by the fitted angle and
                    // scaled by that row's weight, so the global solve pulls every 2D edge toward
                    // a rotated copy of its 3D shape.
                    fitU[f * 3 + c] = w * (cosA * g0 - sinA * g1);
                    fitV[f * 3 + c] = w * (sinA * g0 + cosA * g1);
                }
            }

            // Global step: weighted least-squares solve, warm-started from the current field.
            u = SolveWarm(jac, fitU, u, diag, maxIterations: 200, tolerance: 1e-8);
            v = SolveWarm(jac, fitV, v, diag, maxIterations: 200, tolerance: 1e-8);
        }

        // Rotate about the first pin and symmetrize mirror pairs.
        AlignToLscmConvention(vertices, u, v, pin1, pin2);

        // Uniform rescale so the total 2D edge length matches the total 3D edge length.
        NormalizeLength(vertices, triangles, u, v);

        return (u, v);
    }

    /// <summary>Conjugate gradient seeded with the current field and reusing the caller's diagonal.</summary>
    private static double[] SolveWarm(
        SparseMatrix jac,
        double[] b,
        double[] x0,
        double[] diag,
        int maxIterations = 200,
        double tolerance = 1e-8)
    {
        int n = jac.ColCount;
        var inv = new double[n];
        // Diagonal entries at or below 1e-14 use 1, so the preconditioner never divides by zero.
        for (int i = 0; i < n; i++)
            inv[i] = diag[i] > 1e-14 ? 1.0 / diag[i] : 1.0;

        var x = (double[])x0.Clone();
        var atb = jac.TransposeMultiply(b);
        // The starting residual is Jᵀb minus JᵀJ x0, so a warm start that already fits leaves
        // little to correct.
        var r = jac.TransposeMultiply(jac.Multiply(x));
        for (int i = 0; i < n; i++)
            r[i] = atb[i] - r[i];

        var z = new double[n];
        for (int i = 0; i < n; i++)
            z[i] = r[i] * inv[i];
        var p = (double[])z.Clone();

        double rz = Dot(r, z);
        // The threshold is relative to the size of Jᵀb; the 1e-30 floor keeps it positive when the
        // right side is all zero.
        double stop = tolerance * Math.Max(Math.Sqrt(Dot(atb, atb)), 1e-30);

        for (int iter = 0; iter < maxIterations; iter++)
        {
            var ap = jac.TransposeMultiply(jac.Multiply(p));
            double pap = Dot(p, ap);
            // The floor on pap avoids division by zero when the search direction has no component
            // the operator sees.
            double alpha = rz / Math.Max(pap, 1e-300);

            for (int i = 0; i < n; i++)
            {
                x[i] += alpha * p[i];
                r[i] -= alpha * ap[i];
            }

            // Convergence is tested before the next direction is built; if maxIterations runs out
            // first, the last iterate is returned anyway.
            if (Math.Sqrt(Dot(r, r)) < stop)
                break;

            for (int i = 0; i < n; i++)
                z[i] = r[i] * inv[i];

            double rzNew = Dot(r, z);
            double beta = rzNew / rz;
            for (int i = 0; i < n; i++)
                p[i] = z[i] + beta * p[i];
            rz = rzNew;
        }

        return x;
    }

    /// <summary>
    /// Moves pin1 to the origin and rotates the map by an angle taken from the
    /// pin1->pin2 chord; then, where the mesh has X-mirrored vertex pairs, orients u
    /// by the +X side and averages each pair (u antisymmetric, v symmetric).
    /// </summary>
    private static void AlignToLscmConvention(
        Vec3[] vertices, double[] u, double[] v, int pin1, int pin2)
    {
        // Rounds to multiples of 1e-5 in the mesh's units, so positions that round to the same
        // multiple share a key.
        static long Quantize(double value) => (long)Math.Round(value * 100000.0);

        int n = vertices.Length;
        // Out-of-range pins, or pins that coincide in the map, leave u and v as solved.
        if (pin1 < 0 || pin2 < 0 || pin1 >= n || pin2 >= n)
            return;

        double tipU = u[pin1];
        double tipV = v[pin1];
        double dx = u[pin2] - tipU;
        double dy = v[pin2] - tipV;
        double chordLength = Math.Sqrt(dx * dx + dy * dy);
        if (chordLength < 1e-12)
            return;

        // The map turns by 90 degrees minus the chord's angle, so pin2 always lands at (0, L), as
        // LscmSolver pins it on the mirror plane: a chord along +u (dx = L, dy = 0) gives cos 0 and
        // sin 1, a quarter turn counter-clockwise.
        double cos = dy / chordLength;
        double sin = dx / chordLength;

        for (int i = 0; i < n; i++)
        {
            double cx = u[i] - tipU;
            double cy = v[i] - tipV;
            u[i] = cos * cx - sin * cy;
            v[i] = sin * cx + cos * cy;
        }

        // Pair every vertex with its X-mirrored twin by exact 3D position, quantized to 1e-5.
        // Coincident vertices are matched in order of occurrence.
        var indicesByQuantizedPosition = new Dictionary<(long X, long Y, long Z), List<int>>(n);
        // Each vertex's rank among vertices with the same key, so duplicated vertices pair rank
        // for rank with the duplicates on the mirrored side.
        var occurrenceIndex = new int[n];
        for (int i = 0; i < n; i++)
        {
            var vertex = vertices[i];
            var key = (Quantize(vertex.X), Quantize(vertex.Y), Quantize(vertex.Z));
            if (!indicesByQuantizedPosition.TryGetValue(key, out var bucket))
                indicesByQuantizedPosition[key] = bucket = new List<int>(1);
            occurrenceIndex[i] = bucket.Count;
            bucket.Add(i);
        }

        double signedVolume = 0.0;
        int paired = 0;
        var mirrorIndices = new int[n];
        for (int i = 0; i < n; i++)
        {
            var vertex = vertices[i];
            var mirrorKey = (Quantize(-vertex.X), Quantize(vertex.Y), Quantize(vertex.Z));
            // A vertex on the X = 0 plane finds its own key at its own rank and pairs with itself;
            // a missing mirror, or a mirror bucket with fewer duplicates, gives -1.
            mirrorIndices[i] = indicesByQuantizedPosition.TryGetValue(mirrorKey, out var mirrorBucket)
                               && occurrenceIndex[i] < mirrorBucket.Count
                ? mirrorBucket[occurrenceIndex[i]]
                : -1;
            // Only pairs clearly off the plane vote, each adding its u with the sign of its X; a
            // negative total means the +X side sits at smaller u.
            if (mirrorIndices[i] >= 0 && Math.Abs(vertex.X) > 1e-6)
            {
                signedVolume += Math.Sign(vertex.X) * u[i];
                paired++;
            }
        }

        // Panels without off-axis mirror pairs keep the rotated layout.
        if (paired == 0)
            return;

        // Orientation: the +X half should ride the larger u.
        if (signedVolume < 0.0)
        {
            for (int i = 0; i < n; i++)
                u[i] = -u[i];
        }

        // Separate arrays let both members of a pair be read before either is overwritten.
        // Example: u values 3 and -2.8 become 2.9 and -2.9, v values 1.0 and 1.2 both become 1.1,
        // and a self-paired plane vertex gets u = 0.
        var symU = new double[n];
        var symV = new double[n];
        for (int i = 0; i < n; i++)
        {
            int mirrorIndex = mirrorIndices[i];
            if (mirrorIndex < 0)
            {
                symU[i] = u[i];
                symV[i] = v[i];
                continue;
            }

            symU[i] = 0.5 * (u[i] - u[mirrorIndex]);
            symV[i] = 0.5 * (v[i] + v[mirrorIndex]);
        }

        Array.Copy(symU, u, n);
        Array.Copy(symV, v, n);
    }

    /// <summary>Uniformly rescales the map so its total edge length matches the mesh's total 3D edge length.</summary>
    private static void NormalizeLength(Vec3[] vertices, int[][] triangles, double[] u, double[] v)
    {
        double totalLength3D = 0.0, totalLength2D = 0.0;
        foreach (var tri in triangles)
        {
            for (int e = 0; e < 3; e++)
            {
                int a = tri[e];
                int b = tri[(e + 1) % 3];
                double len3 = (vertices[a] - vertices[b]).Length();
                // Edges near zero length in 3D are left out of both sums, so coincident vertices
                // do not sway the ratio.
                if (len3 < 1e-9)
                    continue;

                totalLength3D += len3;
                double du = u[a] - u[b];
                double dv = v[a] - v[b];
                totalLength2D += Math.Sqrt(du * du + dv * dv);
            }
        }

        // A collapsed map or mesh is left unscaled.
        if (totalLength2D <= 1e-12 || totalLength3D <= 1e-12)
            return;

        // Example: a 3D total of 120 and a 2D total of 100 give scale 1.2, applied to every
        // vertex.
        double scale = totalLength3D / totalLength2D;
        for (int i = 0; i < u.Length; i++)
        {
            u[i] *= scale;
            v[i] *= scale;
        }
    }

    /// <summary>
    /// Sums over a's length, so b must be at least as long.
    /// </summary>
    private static double Dot(double[] a, double[] b)
    {
        double sum = 0.0;
        for (int i = 0; i < a.Length; i++) sum += a[i] * b[i];
        return sum;
    }
}
