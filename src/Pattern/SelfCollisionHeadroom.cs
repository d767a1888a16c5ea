/*
 * Estimates how thick cloth can be before parts of a mesh that are not close neighbours push on
 * each other. It finds the smallest gap, either between two vertices or between a vertex and a
 * triangle, whose ends are not joined by a path of two or fewer edges. Both measurements build the
 * same undirected edge adjacency from the triangle list. Each takes the average edge length times
 * three as a grid cell size, buckets geometry into a hash grid and compares only against the 27
 * surrounding cells. Describe runs the vertex measurement and formats one diagnostic line against
 * a given thickness.
 */
namespace NorroRia.Pattern;

/// <summary>
/// 布メッシュの頂点間隔から、自己交差判定に対する「厚みの上限」を出す。
/// <para>
/// 接続先でも接続先の接続先でもない頂点対（3ホップ先以降）の最小間隔が厚みより小さいと、
/// 隣り合うだけの布が互いを押し合う。
/// </para>
/// </summary>
public static class SelfCollisionHeadroom
{
    /// <summary>
    /// 3ホップ先（接続先が存在しない最近の頂点対）までを除いた最小頂点間隔を返す。
    /// 探索は3D距離で行う。
    /// </summary>
    public static (double MeasuredM, bool Found, double SearchRadiusM, int PlaceA, int PlaceB)
        Measure(
            IReadOnlyList<Vec3> vertices,
            IReadOnlyList<int[]> triangles,
            double? searchRadiusM = null)
    {
        // Fewer than two vertices or no triangles cannot yield a pair, so the not-found result
        // comes back with zero distances and indices -1.
        int n = vertices.Count;
        if (n < 2 || triangles.Count == 0)
            return (0, false, 0, -1, -1);

        // 接続先の存在しない3ホップ先の対だけを見る（0=自身, 1=接続先, 2=接続先の接続先は除く）。
        var adj = new HashSet<int>[n];
        for (int i = 0; i < n; i++) adj[i] = new();
        double sumEdge = 0;
        int edges = 0;
        // Each triangle edge is recorded in both directions; index pairs that are out of range or
        // degenerate (a == b) are ignored.
        foreach (var t in triangles)
        for (int e = 0; e < 3; e++)
        {
            int a = t[e], b = t[(e + 1) % 3];
            if (a < 0 || b < 0 || a >= n || b >= n || a == b) continue;
            // Length is added only when a→b is new; a neighbouring triangle walking the same edge
            // as b→a finds it already present in adj[b], so each undirected edge is counted once.
            if (adj[a].Add(b)) { sumEdge += (vertices[b] - vertices[a]).Length(); edges++; }
            adj[b].Add(a);
        }
        if (edges == 0) return (0, false, 0, -1, -1);

        // By default three average edges: a mean edge of 1 cm gives a 3 cm search radius and 3 cm
        // grid cells.
        double radius = searchRadiusM ?? (sumEdge / edges) * 3.0;
        // A zero or negative radius (all edges of zero length, or a non-positive override) cannot
        // size grid cells, so it reports not found.
        if (radius <= 1e-9) return (0, false, 0, -1, -1);

        // 探索半径Rの格子ハッシュに積み、各頂点の格子近傍だけ見る
        // （全対だと頂点数が増えたとき二乗で重すぎる）
        var grid = new Dictionary<(int, int, int), List<int>>();
        (int, int, int) Cell(Vec3 v) => (
            (int)Math.Floor(v.X / radius),
            (int)Math.Floor(v.Y / radius),
            (int)Math.Floor(v.Z / radius));
        // Cells are exactly one radius wide, so any pair closer than the radius sits in the same
        // or an adjacent cell and the 3×3×3 scan below cannot miss it.
        for (int i = 0; i < n; i++)
        {
            var c = Cell(vertices[i]);
            if (!grid.TryGetValue(c, out var list)) grid[c] = list = new List<int>();
            list.Add(i);
        }

        double best = double.PositiveInfinity;
        int bestA = -1, bestB = -1;
        var skip = new HashSet<int>();

        for (int i = 0; i < n; i++)
        {
            // 自身・接続先・接続先の接続先は飛ばす
            skip.Clear();
            skip.Add(i);
            // On a strip 0-1-2-3, vertex 0 skips 0, 1 and 2, so 3 is its first candidate.
            foreach (int x in adj[i]) { skip.Add(x); foreach (int y in adj[x]) skip.Add(y); }
            var (cx, cy, cz) = Cell(vertices[i]);

            for (int dx = -1; dx <= 1; dx++)
            for (int dy = -1; dy <= 1; dy++)
            for (int dz = -1; dz <= 1; dz++)
            {
                if (!grid.TryGetValue((cx + dx, cy + dy, cz + dz), out var nbrs)) continue;
                foreach (int j in nbrs)
                {
                    // j <= i visits each unordered pair once, from its lower index.
                    if (j <= i || skip.Contains(j)) continue;
                    double d = (vertices[j] - vertices[i]).Length();
                    if (d < best) { best = d; bestA = i; bestB = j; }
                }
            }
        }

        // When nothing qualifies, MeasuredM carries the search radius rather than 0, because every
        // qualifying pair must then be at least that far apart.
        return double.IsPositiveInfinity(best)
            ? (radius, false, radius, -1, -1)
            : (best, true, radius, bestA, bestB);
    }

    /// <summary>
    /// 頂点↔三角形の最小距離。2ホップ以内の頂点を含む三角形は対象外とする。
    /// 頂点・三角形はそれぞれフィルタで絞り込める。
    /// </summary>
    public static (double MeasuredM, bool Found, int VertexIndex, int TriangleIndex)
        MeasurePointTriangle(
            IReadOnlyList<Vec3> vertices,
            IReadOnlyList<int[]> triangles,
            Func<int, bool> vertexFilter = null,
            Func<int, bool> triangleFilter = null)
    {
        int n = vertices.Count;
        // At least three vertices are needed for any triangle; adjacency and the cell size are
        // built as in Measure, but the radius here cannot be overridden.
        if (n < 3 || triangles.Count == 0) return (0, false, -1, -1);

        var adj = new HashSet<int>[n];
        for (int i = 0; i < n; i++) adj[i] = new();
        double sumEdge = 0;
        int edges = 0;
        foreach (var t in triangles)
        for (int e = 0; e < 3; e++)
        {
            int a = t[e], b = t[(e + 1) % 3];
            if (a < 0 || b < 0 || a >= n || b >= n || a == b) continue;
            if (adj[a].Add(b)) { sumEdge += (vertices[b] - vertices[a]).Length(); edges++; }
            adj[b].Add(a);
        }
        if (edges == 0) return (0, false, -1, -1);
        double radius = (sumEdge / edges) * 3.0;

        // 三角形ごとの軸平行包を格子に積む
        var grid = new Dictionary<(int, int, int), List<int>>();
        (int, int, int) Cell(Vec3 v) => (
            (int)Math.Floor(v.X / radius),
            (int)Math.Floor(v.Y / radius),
            (int)Math.Floor(v.Z / radius));
        // Each triangle is stored in every cell its axis-aligned bounding box overlaps, so a large
        // triangle can be met from several cells; triangles rejected by the filter are never
        // stored.
        for (int t = 0; t < triangles.Count; t++)
        {
            if (triangleFilter != null && !triangleFilter(t)) continue;
            var p = vertices[triangles[t][0]];
            var q = vertices[triangles[t][1]];
            var r = vertices[triangles[t][2]];
            var lo = Cell(new Vec3(Math.Min(p.X, Math.Min(q.X, r.X)),
                                   Math.Min(p.Y, Math.Min(q.Y, r.Y)),
                                   Math.Min(p.Z, Math.Min(q.Z, r.Z))));
            var hi = Cell(new Vec3(Math.Max(p.X, Math.Max(q.X, r.X)),
                                   Math.Max(p.Y, Math.Max(q.Y, r.Y)),
                                   Math.Max(p.Z, Math.Max(q.Z, r.Z))));
            for (int z = lo.Item3; z <= hi.Item3; z++)
            for (int y = lo.Item2; y <= hi.Item2; y++)
            for (int x = lo.Item1; x <= hi.Item1; x++)
            {
                if (!grid.TryGetValue((x, y, z), out var list)) grid[(x, y, z)] = list = new List<int>();
                list.Add(t);
            }
        }

        double best = double.PositiveInfinity;
        int bestV = -1, bestT = -1;
        var skip = new HashSet<int>();

        for (int v = 0; v < n; v++)
        {
            // The two filters let a caller test only chosen vertices against only chosen
            // triangles.
            if (vertexFilter != null && !vertexFilter(v)) continue;
            // 2ホップ以内の頂点を含む三角形は除く
            skip.Clear();
            skip.Add(v);
            foreach (int x in adj[v]) { skip.Add(x); foreach (int y in adj[x]) skip.Add(y); }
            var (cx, cy, cz) = Cell(vertices[v]);
            for (int dx = -1; dx <= 1; dx++)
            for (int dy = -1; dy <= 1; dy++)
            for (int dz = -1; dz <= 1; dz++)
            {
                if (!grid.TryGetValue((cx + dx, cy + dy, cz + dz), out var list)) continue;
                // A triangle stored in several neighbouring cells may be tested more than once for
                // the same vertex, which only repeats a minimum comparison.
                foreach (int t in list)
                {
                    var tri = triangles[t];
                    // A triangle is dropped if any corner lies within two edges of v, which also
                    // removes every triangle v itself belongs to.
                    if (skip.Contains(tri[0]) || skip.Contains(tri[1]) || skip.Contains(tri[2])) continue;
                    double d = (ClosestPointOnTriangle(vertices[v], vertices[tri[0]],
                                                       vertices[tri[1]], vertices[tri[2]]) - vertices[v]).Length();
                    if (d < best) { best = d; bestV = v; bestT = t; }
                }
            }
        }

        // As in Measure, a failed search returns the grid cell size in MeasuredM.
        return double.IsPositiveInfinity(best)
            ? (radius, false, -1, -1)
            : (best, true, bestV, bestT);
    }

    /// <summary>三角形上の最近接点（Ericson 『Real-Time Collision Detection』5.1.5）。</summary>
    public static Vec3 ClosestPointOnTriangle(Vec3 p, Vec3 a, Vec3 b, Vec3 c)
    {
        // Finds which feature of the triangle is nearest p from dot products of the edges with the
        // vectors to p. It checks each corner first, then each edge, and otherwise projects onto
        // the interior.
        var ab = b - a;
        var ac = c - a;
        var ap = p - a;
        double d1 = ab.Dot(ap);
        double d2 = ac.Dot(ap);
        // d1 and d2 both non-positive mean p lies behind a along both edges, so corner a is
        // nearest.
        if (d1 <= 0 && d2 <= 0) return a;
        var bp = p - b;
        double d3 = ab.Dot(bp);
        double d4 = ac.Dot(bp);
        if (d3 >= 0 && d4 <= d3) return b;
        double vc = d1 * d4 - d3 * d2;
        // vc is a scaled barycentric weight for c; when it is non-positive and p projects between
        // a and b, the point is on edge ab at t = d1/(d1-d3), e.g. d1 = 1 and d3 = -3 give t =
        // 0.25.
        if (vc <= 0 && d1 >= 0 && d3 <= 0)
        {
            double t = d1 / (d1 - d3);
            return new Vec3(a.X + ab.X * t, a.Y + ab.Y * t, a.Z + ab.Z * t);
        }
        var cp = p - c;
        double d5 = ab.Dot(cp);
        double d6 = ac.Dot(cp);
        if (d6 >= 0 && d5 <= d6) return c;
        double vb = d5 * d2 - d1 * d6;
        if (vb <= 0 && d2 >= 0 && d6 <= 0)
        {
            double t = d2 / (d2 - d6);
            return new Vec3(a.X + ac.X * t, a.Y + ac.Y * t, a.Z + ac.Z * t);
        }
        double va = d3 * d6 - d5 * d4;
        // For edge bc, d4-d3 and d5-d6 are the projections along b→c from each end.
        if (va <= 0 && (d4 - d3) >= 0 && (d5 - d6) >= 0)
        {
            double t = (d4 - d3) / ((d4 - d3) + (d5 - d6));
            return new Vec3(b.X + (c.X - b.X) * t, b.Y + (c.Y - b.Y) * t, b.Z + (c.Z - b.Z) * t);
        }
        // Inside the triangle, va, vb and vc divided by their sum are the barycentric coordinates
        // of p's projection.
        double den = 1.0 / (va + vb + vc);
        double v = vb * den, w = vc * den;
        return new Vec3(a.X + ab.X * v + ac.X * w, a.Y + ab.Y * v + ac.Y * w, a.Z + ab.Z * v + ac.Z * w);
    }

    /// <summary>診断行の1行ぶんの説明。</summary>
    public static string Describe(
        IReadOnlyList<Vec3> vertices,
        IReadOnlyList<int[]> triangles,
        double thicknessM)
    {
        // A search radius of 0 only comes from the early exits, so an unusable mesh is told apart
        // from the case where no pair lies within the radius.
        var (measuredM, found, searchRadiusM, _, _) = Measure(vertices, triangles);
        if (searchRadiusM <= 0)
            return "厚みの上限: 測定できず（メッシュが空）";
        // Values are printed in centimetres; a thickness equal to the measured gap already counts
        // as exceeding it.
        return found
            ? $"厚みの上限（3ホップ先の最小間隔）={measuredM * 100:F2}cm に対して厚み{thicknessM * 100:F2}cm"
              + (thicknessM >= measuredM ? " → **超えている。隣り合うだけの布が押し合う**" : " → 余裕あり")
            : $"厚みの上限: 3ホップ先の頂点は探索半径{searchRadiusM * 100:F2}cm内に無い（上限はこれより広い）";
    }
}
