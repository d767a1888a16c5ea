/*
 * Flattens a triangle mesh into 2D coordinates using a least-squares conformal map. Solve first
 * fixes two pin vertices, then builds one pair of sparse equations per triangle, with the pins'
 * known coordinates moved to the right-hand side. It solves the system with the conjugate-gradient
 * solver and rescales the result so the summed 2D edge lengths match the 3D ones. Solve reads the
 * static UseArapRefinement and ArapIterations fields, so Configure must run first for its settings
 * to take effect.
 */
using System;
using System.Linq;

namespace NorroRia.Pattern;

/// <summary>
/// Result of the LSCM solve: per-vertex 2D coordinates plus the pin pair used.
/// </summary>
public sealed record LscmResult(
    double[] U,
    double[] V,
    int PinVertex1,
    int PinVertex2,
    int Iterations);

/// <summary>
/// Least-Squares Conformal Map (Lévy et al. 2002).
///
/// Algorithm:
/// 1. Pin two vertices: the lowest and highest Z on the pin plane X = pinPlaneX,
///    or, if fewer than two vertices lie on it, the two vertices farthest apart
///    starting from the one farthest from the centroid.
/// 2. For each triangle, project its 3 vertices into a local 2D isometric
///    frame. Build a sparse 2*M x 2*N linear system (M triangles, N vertices)
///    from the gradients of the barycentric basis functions.
/// 3. Solve with conjugate gradient on the normal equations.
/// 4. Scale the result uniformly so the total edge length matches the 3D mesh.
/// 5. Optionally refine with ARAP.
/// </summary>
public static class LscmSolver
{
    /// <summary>When true, ARAP refinement is applied after initial LSCM unwrap.</summary>
    public static bool UseArapRefinement;

    /// <summary>
    /// Writes the shared static settings that every later Solve call reads, and always resets
    /// ArapIterations to 2.
    /// </summary>
    public static void Configure(PatternParams parameters)
    {
        UseArapRefinement = parameters.UseArapUnwrap;
        ArapIterations = 2;
    }

    /// <summary>ARAP iterations count.</summary>
    public static int ArapIterations = 2;

    /// <summary>
    /// Each entry of triangles must hold three valid vertex indices. In the fallback branch an
    /// empty vertex array makes the LINQ Average calls throw.
    /// </summary>
    public static LscmResult Solve(Vec3[] vertices, int[][] triangles, double? pinPlaneX = null)
    {
        int n = vertices.Length;
        double axisX = pinPlaneX ?? 0.0;

        // Step 1 — find the vertices lying on the pin plane X = axisX.
        var onAxis = Enumerable.Range(0, n)
            .Where(i => Math.Abs(vertices[i].X - axisX) < 1e-6)
            .ToList();

        int pin1, pin2;
        var pin1Uv = (0.0, 0.0);
        var pin2Uv = (0.0, 0.0);
        // When the pins are found on the plane, pin1 is the lowest Z and pin2 the highest. For
        // example, pins at Z=0 and Z=2 with the same Y give d2=2, so pin2 is placed at (0,2).
        if (onAxis.Count >= 2)
        {
            // Pins on the plane: smallest Z and largest Z
            pin1 = onAxis.OrderBy(i => vertices[i].Z).First();
            pin2 = onAxis.OrderByDescending(i => vertices[i].Z).ThenByDescending(i => i).First();

            var delta2 = vertices[pin2] - vertices[pin1];
            double d2 = delta2.Length();
            pin1Uv = (0.0, 0.0);
            // Pin2 is placed on the V axis at the true 3D distance, so the pin pair keeps its real
            // spacing before any rescale.
            pin2Uv = (0.0, d2);
        }
        else
        {
            // Fallback: the two vertices farthest from centroid
            var centroid = new Vec3(
                vertices.Average(v => v.X),
                vertices.Average(v => v.Y),
                vertices.Average(v => v.Z));
            // Two passes of ArgMax: first the vertex farthest from the centroid, then the vertex
            // farthest from that one, which approximates the widest span of the mesh.
            pin1 = ArgMax(n, i => (vertices[i] - centroid).Length());
            pin2 = ArgMax(n, i => (vertices[i] - vertices[pin1]).Length());

            var delta2 = vertices[pin2] - vertices[pin1];
            double d2 = delta2.Length();
            pin1Uv = (0.0, 0.0);
            // In the fallback branch the pin pair is laid along the U axis instead of V.
            pin2Uv = (d2, 0.0);
        }

        // Step 2 — build the sparse LSCM system.
        int m = triangles.Length;
        // Each triangle contributes two linear equations over 2*n unknowns.
        var A = new SparseMatrix(m * 2, 2 * n);
        var b = new double[m * 2];

        for (int fi = 0; fi < m; fi++)
        {
            var tri = triangles[fi];
            int i0 = tri[0], i1 = tri[1], i2 = tri[2];
            var v0 = vertices[i0]; var v1 = vertices[i1]; var v2 = vertices[i2];

            // Triangle local basis (e1, e2): e1 along edge v0v1, e2 = N x e1
            var e1 = (v1 - v0).Normalized();
            // The unit normal; crossing it with e1 gives an in-plane e2 perpendicular to e1, so
            // (e1, e2) is orthonormal and local lengths equal 3D lengths.
            var t01 = (v1 - v0).Cross(v2 - v0).Normalized();
            var e2 = t01.Cross(e1);

            double x0 = 0;
            double y0 = 0;
            // v0 maps to the origin and v1 onto the positive x axis, which is why y1 is zero.
            double x1 = (v1 - v0).Length();
            double y1 = 0;

            double x2 = (v2 - v0).Dot(e1);
            double y2 = (v2 - v0).Dot(e2);

            // Twice the signed triangle area in the local frame
            double det = (x1 - x0) * (y2 - y0) - (x2 - x0) * (y1 - y0);
            // A skipped triangle leaves its two rows of A and b all zero, so it adds nothing to
            // the least-squares fit.
            if (Math.Abs(det) < 1e-14)
                continue; // degenerate triangle — skip

            // Despite the name, this is the square root of the triangle's area. Each row is scaled
            // by it, so the squared residual is weighted by the true area.
            double area = Math.Sqrt(Math.Abs(det) / 2.0);

            // Gradients of the barycentric basis functions in the local frame.
            double gx0 = (y1 - y2) / det;
            double gx1 = (y2 - y0) / det;
            double gx2 = (y0 - y1) / det;
            double gy0 = (x2 - x1) / det;
            double gy1 = (x0 - x2) / det;
            double gy2 = (x1 - x0) / det;

            // Each triangle owns rows 2*fi and 2*fi+1. The unknown U of vertex vi is column vi,
            // and its V is column n+vi.
            int uRow = fi * 2;
            int vRow = fi * 2 + 1;

            int[] vtxIdx = { i0, i1, i2 };
            double[] gx = { gx0, gx1, gx2 };
            double[] gy = { gy0, gy1, gy2 };

            for (int k = 0; k < 3; k++)
            {
                int vi = vtxIdx[k];
                int colU = vi;
                int colV = n + vi;

                // The U row encodes du/dx - dv/dy, and the V row encodes du/dy + dv/dx. Both are
                // zero for an angle-preserving map.
                double cu2 = area * gx[k];
                double cv2 = -area * gy[k];
                double cv3 = area * gy[k];
                double cu3 = area * gx[k];

                // A pinned vertex's term is known, so it is subtracted into b and its columns in A
                // stay empty.
                if (IsPinned(vi))
                {
                    double pu = GetPinU(vi);
                    double pv = GetPinV(vi);
                    b[uRow] -= (cu2 * pu + cv2 * pv);
                    b[vRow] -= (cv3 * pu + cu3 * pv);
                }
                else
                {
                    A.Add(uRow, colU, cu2);
                    A.Add(uRow, colV, cv2);
                    A.Add(vRow, colU, cv3);
                    A.Add(vRow, colV, cu3);
                }
            }
        }

        // Step 3 — solve via CG.
        var x = ConjugateGradientSolver.SolveNormalEquations(A, b, maxIterations: 5000, tolerance: 1e-6);

        // The pinned columns of A are empty, so the solver's values there carry no meaning and are
        // replaced by the fixed pin coordinates.
        var uOut = new double[n];
        var vOut = new double[n];
        for (int i = 0; i < n; i++)
        {
            if (i == pin1)
            {
                uOut[i] = pin1Uv.Item1; vOut[i] = pin1Uv.Item2;
            }
            else if (i == pin2)
            {
                uOut[i] = pin2Uv.Item1; vOut[i] = pin2Uv.Item2;
            }
            else
            {
                uOut[i] = x[i]; vOut[i] = x[n + i];
            }
        }

        // Step 4 — uniform scale so the total edge length matches the 3D mesh.
        double srcArea = 0, dstArea = 0;
        // Every triangle edge is summed once per triangle for both totals, so edges shared by two
        // triangles count twice on both sides.
        foreach (var tri in triangles)
        {
            for (int k = 0; k < 3; k++)
            {
                int a2 = tri[k], b2 = tri[(k + 1) % 3];
                var delta = vertices[a2] - vertices[b2];
                double len3d = delta.Length();
                if (len3d < 1e-9) continue;
                srcArea += len3d;
                dstArea += Math.Sqrt((uOut[a2] - uOut[b2]) * (uOut[a2] - uOut[b2]) +
                                     (vOut[a2] - vOut[b2]) * (vOut[a2] - vOut[b2]));
            }
        }
        // Both totals must be nonzero, which avoids a division by zero when the solve collapses
        // all points together.
        if (dstArea > 1e-12 && srcArea > 1e-12)
        {
            // For example, 3D edges summing to 10 against 2D edges summing to 5 give scale 2,
            // which doubles every coordinate.
            double scale = srcArea / dstArea;
            for (int i = 0; i < n; i++)
            {
                uOut[i] *= scale; vOut[i] *= scale;
            }
        }

        // Step 5 — ARAP refinement (optional)
        if (UseArapRefinement)
        {
            // After refinement, the Iterations field reports the configured ARAP count. Without
            // refinement it is 0.
            var (uRef, vRef) = ArapSolver.Refine(vertices, triangles, uOut, vOut, pin1, pin2, ArapIterations);
            return new LscmResult(uRef, vRef, pin1, pin2, ArapIterations);
        }

        return new LscmResult(uOut, vOut, pin1, pin2, Iterations: 0);

        bool IsPinned(int vertexIndex) => vertexIndex == pin1 || vertexIndex == pin2;

        double GetPinU(int vertexIndex) => vertexIndex == pin1 ? pin1Uv.Item1 : pin2Uv.Item1;

        double GetPinV(int vertexIndex) => vertexIndex == pin1 ? pin1Uv.Item2 : pin2Uv.Item2;
    }

    /// <summary>
    /// Returns the first index holding the highest score, so ties keep the lowest index. A count of
    /// 0 returns 0.
    /// </summary>
    private static int ArgMax(int count, Func<int, double> score)
    {
        int best = 0;
        double bestScore = double.NegativeInfinity;
        for (int i = 0; i < count; i++)
        {
            double s = score(i);
            if (s > bestScore)
            {
                bestScore = s;
                best = i;
            }
        }
        return best;
    }
}
