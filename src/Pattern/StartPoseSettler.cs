/*
 * Solves sparse least-squares problems with Jacobi-preconditioned conjugate gradients on the
 * normal equations. It also pushes a garment's start vertices out of a body mesh. The settler
 * clones the start vertices and collects each mesh edge once, with its length taken from the rest
 * mesh. It puts the body triangles into a uniform grid, then alternates push-out passes against
 * the grid with edge-length relaxation, and ends with one more push-out. Pinned vertices never
 * move. The grid's LastNormal is state that each ClosestPoint call writes and the caller reads
 * straight after it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorroRia.Pattern;

/// <summary>共役勾配ソルバー。</summary>
public static class ConjugateGradientSolver
{
    /// <summary>最小二乗 min |A·x − b|² を正規方程式 AᵀA·x = Aᵀb で解く（対角前処理付き）。</summary>
    public static double[] SolveNormalEquations(SparseMatrix a, double[] b, int maxIterations = 5000, double tolerance = 1e-6)
    {
        // n is the number of unknowns (the columns of A); rhs is Aᵀb, and diag holds the diagonal
        // of AᵀA for the preconditioner.
        var n = a.ColCount;
        var rhs = a.TransposeMultiply(b);
        var diag = a.NormalEquationsDiagonal();
        var invDiag = new double[n];
        // Zero or near-zero diagonal entries, such as empty columns, get a factor of 1 instead of
        // a huge reciprocal, so the preconditioner stays finite.
        for (var i = 0; i < n; i++) invDiag[i] = diag[i] > 1e-14 ? 1.0 / diag[i] : 1.0;

        // With x starting at zero, the first residual is simply Aᵀb.
        var x = new double[n];
        var rr = (double[])rhs.Clone();
        var z = ApplyPreconditioner(rr, invDiag);
        var p = (double[])z.Clone();
        var rz = Dot(rr, z);
        var rhsNorm = Math.Sqrt(Dot(rhs, rhs));
        // The stop threshold is relative to |Aᵀb|, e.g. tolerance 1e-6 and rhsNorm 250 give
        // 2.5e-4; the 1e-30 floor keeps it positive, so an all-zero right side stops after one
        // step with x still zero.
        var tol = tolerance * Math.Max(rhsNorm, 1e-30);

        for (var iter = 0; iter < maxIterations; iter++)
        {
            // AᵀA·p is computed as two sparse products, so AᵀA itself is never built.
            var ap = a.TransposeMultiply(a.Multiply(p));
            var pap = Dot(p, ap);
            // The clamp keeps the division finite when pᵀAᵀAp is zero, as happens when p is all
            // zeros.
            var alpha = rz / Math.Max(pap, 1e-300);
            for (var i = 0; i < n; i++)
            {
                x[i] += alpha * p[i];
                rr[i] -= alpha * ap[i];
            }

            // The test uses the unpreconditioned residual after x is updated; if maxIterations
            // runs out, the last iterate is returned with no signal.
            if (Math.Sqrt(Dot(rr, rr)) < tol) break;

            z = ApplyPreconditioner(rr, invDiag);
            var rzNew = Dot(rr, z);
            // Beta is the ratio of new to old rᵀz, which keeps each new direction conjugate to
            // earlier ones under AᵀA.
            var beta = rzNew / rz;
            for (var i = 0; i < n; i++) p[i] = z[i] + beta * p[i];
            rz = rzNew;
        }

        return x;
    }

    /// <summary>
    /// Jacobi step: scales each residual entry by its reciprocal diagonal into a new array.
    /// </summary>
    private static double[] ApplyPreconditioner(double[] r, double[] invDiag)
    {
        var z = new double[r.Length];
        for (var i = 0; i < r.Length; i++) z[i] = r[i] * invDiag[i];
        return z;
    }

    /// <summary>
    /// Loops over a's length, so b must be at least as long.
    /// </summary>
    private static double Dot(double[] a, double[] b)
    {
        double s = 0;
        for (var i = 0; i < a.Length; i++) s += a[i] * b[i];
        return s;
    }
}

/// <summary>
/// 開始姿勢を身体から離して整える：押し出しと辺長の緩和を反復し、最後にもう一度押し出す。
/// </summary>
public static class StartPoseSettler
{
    /// <summary>身体と各開始頂点の距離 ≥ marginCm になるよう開始頂点を押し戻し、restVerticesCm の辺長で緩和する。</summary>
    public static (Vec3[]? Start, string Summary) Settle(
        Vec3[] restVerticesCm, Vec3[] startVerticesCm, int[][] triangles,
        IReadOnlyCollection<int> pinned, Vec3[] bodyVerticesCm, uint[] bodyIndices,
        double marginCm, int iterations = 8, int relaxPasses = 12)
    {
        // When the margin is effectively zero, no full body triangle exists, or there are no start
        // vertices, the caller's own array is returned, not a copy.
        if (marginCm <= 1e-9 || bodyIndices.Length < 3 || startVerticesCm.Length == 0)
            return (startVerticesCm, "開始姿勢の整定: そのまま（マージン0、または人体なし）");

        // Works on a copy so startVerticesCm stays intact for the final movement measurement.
        var start = (Vec3[])startVerticesCm.Clone();
        var pin = new bool[start.Length];
        // The unsigned cast rejects negative and too-large pin indices in a single comparison.
        foreach (var i in pinned) if ((uint)i < (uint)start.Length) pin[i] = true;

        // Each edge is stored with its smaller index first, so an edge shared by two triangles is
        // relaxed once; triangle (5,2,9) yields (2,5), (2,9) and (5,9).
        var edges = new HashSet<(int, int)>();
        foreach (var triangle in triangles)
            for (var k = 0; k < 3; k++)
            {
                var i = triangle[k];
                var j = triangle[(k + 1) % 3];
                edges.Add(i < j ? (i, j) : (j, i));
            }
        var edgeArray = edges.ToArray();
        // Target lengths come from the rest mesh, not the start pose, so relaxation pulls edges
        // back to their seam lengths; the indices must be valid in both arrays.
        var restLength = new double[edgeArray.Length];
        for (var e = 0; e < edgeArray.Length; e++)
            restLength[e] = (restVerticesCm[edgeArray[e].Item1] - restVerticesCm[edgeArray[e].Item2]).Length();

        // Cell size is twice the margin but at least 2 cm: margin 0.5 gives 2, margin 3 gives 6.
        var grid = new BodyTriangleGrid(bodyVerticesCm, bodyIndices, Math.Max(2.0, marginCm * 2.0));
        var maxPushed = 0;
        var maxPushCm = 0.0;

        for (var iter = 0; iter < iterations; iter++)
        {
            var pushedThisIter = 0;
            for (var v = 0; v < start.Length; v++)
            {
                if (pin[v]) continue;
                // The search radius equals the margin, so a vertex with no triangle that near is
                // left alone.
                if (!grid.ClosestPoint(start[v], marginCm, out var closest, out var dist)) continue;
                if (dist >= marginCm) continue;
                var dir = start[v] - closest;
                var len = dir.Length();
                var inside = dir.X * grid.LastNormal.X + dir.Y * grid.LastNormal.Y + dir.Z * grid.LastNormal.Z < 0;
                if (inside) dir = closest - start[v];
                // A vertex lying on the surface has no usable offset direction, so the nearest
                // triangle's normal is used instead; a degenerate normal skips the vertex.
                if (len < 1e-6)
                {
                    dir = grid.LastNormal;
                    len = dir.Length();
                    if (len < 1e-9) continue;
                }
                // Moves exactly up to the margin: margin 1 cm and distance 0.3 cm push the vertex
                // 0.7 cm.
                var push = inside ? marginCm + dist : marginCm - dist;
                start[v] = new Vec3(start[v].X + dir.X / len * push, start[v].Y + dir.Y / len * push, start[v].Z + dir.Z / len * push);
                pushedThisIter++;
                maxPushCm = Math.Max(maxPushCm, push);
            }

            // maxPushed is the largest count in any single iteration, not the number of distinct
            // vertices ever pushed.
            maxPushed = Math.Max(maxPushed, pushedThisIter);
            // An empty first iteration does not stop the loop, so relaxation always runs at least
            // once.
            if (pushedThisIter == 0 && iter > 0) break;

            // Edges are corrected in place one after another, so later edges already see earlier
            // moves.
            for (var pass = 0; pass < relaxPasses; pass++)
                for (var e = 0; e < edgeArray.Length; e++)
                {
                    var (i, j) = edgeArray[e];
                    if (pin[i] && pin[j]) continue;
                    var d = start[j] - start[i];
                    var len = d.Length();
                    if (len < 1e-9 || restLength[e] < 1e-9) continue;
                    // Example: length 12 and rest 10 give 1/6; with both ends free, each end moves
                    // one twelfth of d, 1 cm each, leaving the edge at 10.
                    var correction = (len - restLength[e]) / len;
                    // A pinned end gets weight zero, so the free end takes the whole correction.
                    var wi = pin[i] ? 0.0 : 1.0;
                    var wj = pin[j] ? 0.0 : 1.0;
                    var sum = wi + wj;
                    if (sum < 1e-9) continue;
                    var ci = wi / sum;
                    var cj = wj / sum;
                    start[i] = new Vec3(start[i].X + d.X * correction * ci, start[i].Y + d.Y * correction * ci, start[i].Z + d.Z * correction * ci);
                    start[j] = new Vec3(start[j].X - d.X * correction * cj, start[j].Y - d.Y * correction * cj, start[j].Z - d.Z * correction * cj);
                }
        }

        // 緩和で身体にめり込んだ頂点を最後にもう一度押し出す
        for (var v = 0; v < start.Length; v++)
        {
            if (pin[v]) continue;
            if (!grid.ClosestPoint(start[v], marginCm, out var closest, out var dist)) continue;
            if (dist >= marginCm) continue;
            var dir = start[v] - closest;
            var len = dir.Length();
            var inside = dir.X * grid.LastNormal.X + dir.Y * grid.LastNormal.Y + dir.Z * grid.LastNormal.Z < 0;
            if (inside) dir = closest - start[v];
            if (len < 1e-6)
            {
                dir = grid.LastNormal;
                len = dir.Length();
                if (len < 1e-9) continue;
            }
            var push = inside ? marginCm + dist : marginCm - dist;
            start[v] = new Vec3(start[v].X + dir.X / len * push, start[v].Y + dir.Y / len * push, start[v].Z + dir.Z / len * push);
        }

        var maxMove = 0.0;
        // Measured against the caller's original positions, so it includes relaxation drift and
        // the final push.
        for (var i = 0; i < start.Length; i++) maxMove = Math.Max(maxMove, (start[i] - startVerticesCm[i]).Length());
        // Reports the configured iteration count, even when the loop stopped early.
        return (start, $"開始姿勢の整定: {iterations}巡×緩和{relaxPasses}回、押し出した頂点={maxPushed}/{start.Length}（最大押し出し{maxPushCm:F2}cm、最大移動{maxMove:F2}cm、マージン{marginCm:F2}cm）");
    }

    /// <summary>身体三角形の簡易格子。最近点・法線を求める。</summary>
    private sealed class BodyTriangleGrid
    {
        private readonly Vec3[] _v;
        private readonly uint[] _idx;
        private readonly double _cell;
        /// <summary>
        /// Maps integer cell coordinates to triangle start offsets into _idx.
        /// </summary>
        private readonly Dictionary<(int, int, int), List<int>> _buckets = new();
        /// <summary>
        /// Unit normal of the nearest triangle found by the latest ClosestPoint, or zero for a
        /// degenerate triangle; it changes only when a closer triangle is found.
        /// </summary>
        public Vec3 LastNormal { get; private set; }

        public BodyTriangleGrid(Vec3[] vertices, uint[] indices, double cell)
        {
            _v = vertices;
            _idx = indices;
            _cell = cell;
            // Steps over index triples and ignores a trailing incomplete one; each triangle is
            // added to every cell its bounding box touches.
            for (var t = 0; t + 2 < indices.Length; t += 3)
            {
                var a = vertices[(int)indices[t]];
                var b = vertices[(int)indices[t + 1]];
                var c = vertices[(int)indices[t + 2]];
                var minX = Cell(Math.Min(a.X, Math.Min(b.X, c.X)));
                var maxX = Cell(Math.Max(a.X, Math.Max(b.X, c.X)));
                var minY = Cell(Math.Min(a.Y, Math.Min(b.Y, c.Y)));
                var maxY = Cell(Math.Max(a.Y, Math.Max(b.Y, c.Y)));
                var minZ = Cell(Math.Min(a.Z, Math.Min(b.Z, c.Z)));
                var maxZ = Cell(Math.Max(a.Z, Math.Max(b.Z, c.Z)));
                for (var x = minX; x <= maxX; x++)
                    for (var y = minY; y <= maxY; y++)
                        for (var z = minZ; z <= maxZ; z++)
                        {
                            if (!_buckets.TryGetValue((x, y, z), out var list)) _buckets[(x, y, z)] = list = new List<int>();
                            list.Add(t);
                        }
            }
        }

        /// <summary>
        /// Floor rather than truncation maps negative coordinates correctly: with cell 2, -0.5 goes
        /// to -1, not 0.
        /// </summary>
        private int Cell(double v) => (int)Math.Floor(v / _cell);

        public bool ClosestPoint(Vec3 p, double radius, out Vec3 closest, out double distance)
        {
            closest = default;
            distance = double.MaxValue;
            // Scans a cube of cells that reaches radius on each side; radius 0.5 and cell 2 give
            // rCell 1, so 27 cells are checked.
            var rCell = (int)Math.Ceiling(radius / _cell);
            var cx = Cell(p.X);
            var cy = Cell(p.Y);
            var cz = Cell(p.Z);
            var found = false;
            for (var x = cx - rCell; x <= cx + rCell; x++)
                for (var y = cy - rCell; y <= cy + rCell; y++)
                    for (var z = cz - rCell; z <= cz + rCell; z++)
                    {
                        if (!_buckets.TryGetValue((x, y, z), out var list)) continue;
                        foreach (var t in list)
                        {
                            var a = _v[(int)_idx[t]];
                            var b = _v[(int)_idx[t + 1]];
                            var c = _v[(int)_idx[t + 2]];
                            var cp = ClosestOnTriangle(p, a, b, c);
                            var d = (cp - p).Length();
                            // Only a strictly closer hit replaces the current one, so a triangle
                            // found again from another cell changes nothing.
                            if (d >= distance) continue;
                            distance = d;
                            closest = cp;
                            found = true;
                            var n = Cross(b - a, c - a);
                            var nl = n.Length();
                            LastNormal = nl > 1e-12 ? new Vec3(n.X / nl, n.Y / nl, n.Z / nl) : default;
                        }
                    }
            // True if any triangle lies in the scanned cells; the distance can still exceed
            // radius, which callers check themselves.
            return found;
        }

        private static Vec3 Cross(Vec3 u, Vec3 w) =>
            new(u.Y * w.Z - u.Z * w.Y, u.Z * w.X - u.X * w.Z, u.X * w.Y - u.Y * w.X);

        // 三角形上の最近点（頂点・辺・面の領域判定）
        private static Vec3 ClosestOnTriangle(Vec3 p, Vec3 a, Vec3 b, Vec3 c)
        {
            var ab = b - a;
            var ac = c - a;
            var ap = p - a;
            var d1 = Dot(ab, ap);
            var d2 = Dot(ac, ap);
            // Each early return tests whether p lies in a vertex or edge region; only the face
            // region reaches the end.
            if (d1 <= 0 && d2 <= 0) return a;

            var bp = p - b;
            var d3 = Dot(ab, bp);
            var d4 = Dot(ac, bp);
            if (d3 >= 0 && d4 <= d3) return b;

            var vc = d1 * d4 - d3 * d2;
            if (vc <= 0 && d1 >= 0 && d3 <= 0)
            {
                var v = d1 / (d1 - d3);
                return Lerp(a, b, v);
            }

            var cp = p - c;
            var d5 = Dot(ab, cp);
            var d6 = Dot(ac, cp);
            if (d6 >= 0 && d5 <= d6) return c;

            var vb = d5 * d2 - d1 * d6;
            if (vb <= 0 && d2 >= 0 && d6 <= 0)
            {
                var w = d2 / (d2 - d6);
                return Lerp(a, c, w);
            }

            var va = d3 * d6 - d5 * d4;
            if (va <= 0 && (d4 - d3) >= 0 && (d5 - d6) >= 0)
            {
                var w = (d4 - d3) / ((d4 - d3) + (d5 - d6));
                return Lerp(b, c, w);
            }

            // In the face region, vb and vc over their sum give the barycentric weights of b and
            // c.
            var denom = 1.0 / (va + vb + vc);
            var vv = vb * denom;
            var ww = vc * denom;
            return new Vec3(a.X + ab.X * vv + ac.X * ww, a.Y + ab.Y * vv + ac.Y * ww, a.Z + ab.Z * vv + ac.Z * ww);
        }

        private static double Dot(Vec3 u, Vec3 w) => u.X * w.X + u.Y * w.Y + u.Z * w.Z;
        private static Vec3 Lerp(Vec3 u, Vec3 w, double t) => new(u.X + (w.X - u.X) * t, u.Y + (w.Y - u.Y) * t, u.Z + (w.Z - u.Z) * t);
    }
}
