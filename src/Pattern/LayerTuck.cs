/*
 * Keeps an inner garment layer under an outer one. Coordinates are centimetres throughout. Points
 * and triangles are bucketed into a 3 cm grid; Nearest gives the distance to the closest point in
 * the 27 cells around a query (6 when none is there); OutwardNormal picks the side of a triangle
 * that faces away from the body; Covered casts a ray up to 30 cm from a point along a normal and
 * reports whether it meets a triangle of the grid. Tuck pulls the points of uncovered inner
 * triangles toward the body until they sit a margin inside the outer layer, and WhyStillExposed
 * sorts what is still uncovered by cause and panel.
 */
namespace NorroRia.Pattern;

/// <summary>
/// The two public passes follow the same sequence. They grid the body points and the outer
/// triangles, find each inner triangle's outward side from the body, cast a ray from its centroid,
/// and treat a triangle with no hit as exposed. Tuck then moves points in place, while
/// WhyStillExposed only measures area. The grids are rebuilt on every call and nothing is kept
/// between calls.
/// </summary>
public static class LayerTuck
{
    private const double CellCm = 3.0;   // 格子のセルの幅
    private const double BandCm = 1.0;   // 外向きを決める試験点の距離
    private const double RayCm = 30.0;   // 覆いを探す光線の長さ
    /// <summary>外側の層より内へ入れる余白 [cm]。</summary>
    public const double MarginCm = 0.3;
    /// <summary>体から離しておく最小の距離 [cm]。</summary>
    public const double BodyGapCm = 0.2;

    /// <summary>押し込みの結果。</summary>
    public sealed record TuckResult(int Moved, double MaxMoveCm, int Exposed);

    /// <summary>
    /// Floor keeps negative coordinates in their own cells: -0.5 maps to cell -1, not 0.
    /// </summary>
    public static int Cell(double v) => (int)Math.Floor(v / CellCm);

    /// <summary>
    /// Each point index goes into exactly one cell. With 3 cm cells, x = 5.9 falls in cell 1 and x
    /// = 6.0 in cell 2.
    /// </summary>
    public static Dictionary<(int, int, int), List<int>> BuildPointGrid(IReadOnlyList<Vec3> points)
    {
        var g = new Dictionary<(int, int, int), List<int>>();
        for (int i = 0; i < points.Count; i++)
        {
            var c = (Cell(points[i].X), Cell(points[i].Y), Cell(points[i].Z));
            if (!g.TryGetValue(c, out var list)) g[c] = list = [];
            list.Add(i);
        }
        return g;
    }

    /// <summary>各三角形を、その外接箱が触れる全てのセルに入れる。</summary>
    public static Dictionary<(int, int, int), List<(Vec3 A, Vec3 B, Vec3 C)>> BuildTriangleGrid(
        IReadOnlyList<Vec3> verts, IEnumerable<int[]> triangles)
    {
        // A triangle is added to every cell its bounding box covers. X from 0 to 7 covers cells 0
        // to 2, so a large triangle lands in many lists. Triangles with an out-of-range index are
        // skipped.
        var grid = new Dictionary<(int, int, int), List<(Vec3 A, Vec3 B, Vec3 C)>>();
        foreach (var t in triangles)
        {
            if (t.Length < 3 || t[0] >= verts.Count || t[1] >= verts.Count || t[2] >= verts.Count) continue;
            var a = verts[t[0]]; var b = verts[t[1]]; var c = verts[t[2]];
            int x0 = Cell(Math.Min(a.X, Math.Min(b.X, c.X))), x1 = Cell(Math.Max(a.X, Math.Max(b.X, c.X)));
            int y0 = Cell(Math.Min(a.Y, Math.Min(b.Y, c.Y))), y1 = Cell(Math.Max(a.Y, Math.Max(b.Y, c.Y)));
            int z0 = Cell(Math.Min(a.Z, Math.Min(b.Z, c.Z))), z1 = Cell(Math.Max(a.Z, Math.Max(b.Z, c.Z)));
            for (int x = x0; x <= x1; x++)
                for (int y = y0; y <= y1; y++)
                    for (int z = z0; z <= z1; z++)
                    {
                        var key = (x, y, z);
                        if (!grid.TryGetValue(key, out var list)) grid[key] = list = [];
                        list.Add((a, b, c));
                    }
        }
        return grid;
    }

    /// <summary>周りの 27 セルで一番近い点までの距離。見つからなければ 6。</summary>
    public static double Nearest(Vec3 p, IReadOnlyList<Vec3> verts, Dictionary<(int, int, int), List<int>> grid)
    {
        int i = NearestIndex(p, verts, grid);
        // 6 is a sentinel meaning that no point was found in the 27 cells. A found point can
        // itself lie more than 6 cm away.
        return i < 0 ? 6 : (verts[i] - p).Length();
    }

    /// <summary>
    /// 一番近い点の番号（無ければ -1）。周りの 27 セルから始め、shells 殻まで外へ広げて探す。
    /// </summary>
    private static int NearestIndex(Vec3 p, IReadOnlyList<Vec3> verts, Dictionary<(int, int, int), List<int>> grid, int shells = 1)
    {
        int cx = Cell(p.X), cy = Cell(p.Y), cz = Cell(p.Z);
        double best = double.MaxValue;
        int bestIndex = -1;
        for (int shell = 1; shell <= shells && bestIndex < 0; shell++)
            for (int dx = -shell; dx <= shell; dx++)
                for (int dy = -shell; dy <= shell; dy++)
                    for (int dz = -shell; dz <= shell; dz++)
                    {
                        // Shell 1 scans the whole 3×3×3 block. Each later shell scans only the
                        // cells at exactly that Chebyshev distance. The search stops after the
                        // first shell that holds any point, so it returns the closest point of
                        // that shell.
                        if (shell > 1 && Math.Max(Math.Abs(dx), Math.Max(Math.Abs(dy), Math.Abs(dz))) != shell) continue;
                        if (!grid.TryGetValue((cx + dx, cy + dy, cz + dz), out var list)) continue;
                        foreach (int vi in list)
                        {
                            double d2 = (verts[vi] - p).LengthSquared();
                            if (d2 < best) { best = d2; bestIndex = vi; }
                        }
                    }
        return bestIndex;
    }

    public static double TriangleArea(Vec3 a, Vec3 b, Vec3 c) => 0.5 * (b - a).Cross(c - a).Length();

    /// <summary>
    /// 三角形の面に垂直な2つの方向のうち、人体から遠いほう＝外向き。体が無いときは巻きの法線。
    /// </summary>
    public static Vec3? OutwardNormal(Vec3 a, Vec3 b, Vec3 c, Vec3 centroid,
        IReadOnlyList<Vec3>? bodyVerts, Dictionary<(int, int, int), List<int>>? bodyGrid)
    {
        Vec3 n = (b - a).Cross(c - a);
        double len = n.Length();
        if (len < 1e-12) return null;
        n /= len;
        if (bodyVerts == null || bodyGrid == null || bodyVerts.Count == 0) return n;
        // Test points 1 cm to either side of the centroid are compared. The side whose test point
        // lies farther from the body is outward, and a tie keeps n. A degenerate triangle returns
        // null, and callers skip it.
        double dPlus = Nearest(centroid + n * BandCm, bodyVerts, bodyGrid);
        double dMinus = Nearest(centroid - n * BandCm, bodyVerts, bodyGrid);
        return dPlus >= dMinus ? n : -n;
    }

    /// <summary>点から法線の向きへ 30cm まで光線を出し、格子の三角形に当たれば覆われている。</summary>
    public static bool Covered(Dictionary<(int, int, int), List<(Vec3 A, Vec3 B, Vec3 C)>> grid, Vec3 origin, Vec3 normal)
    {
        var visited = new HashSet<(int, int, int)>();
        // The ray is sampled every 1.5 cm from 0 to 30 cm, which is 21 samples. Each cell's
        // triangles are tested only once. A hit counts only when t > 1e-3, so a surface touching
        // the origin does not cover it.
        for (double s = 0; s <= RayCm; s += CellCm / 2)
        {
            var q = (Cell(origin.X + normal.X * s), Cell(origin.Y + normal.Y * s), Cell(origin.Z + normal.Z * s));
            if (!visited.Add(q) || !grid.TryGetValue(q, out var candidates)) continue;
            foreach (var tri in candidates)
                if (RayHitsTriangle(origin, normal, tri.A, tri.B, tri.C) is double t && t > 1e-3) return true;
        }
        return false;
    }

    /// <summary>
    /// 外側の層に覆われない内側の三角形の点を、体へ向けて外側の層より <see cref="MarginCm"/> 内へ引く。
    /// <paramref name="innerVerts"/> をその場で書き換える。
    /// </summary>
    public static TuckResult? Tuck(Vec3[] innerVerts, IReadOnlyList<int[]> innerTriangles,
        IReadOnlyList<Vec3> outerVerts, IReadOnlyList<int[]> outerTriangles, IReadOnlyList<Vec3>? bodyVerts)
    {
        // Returns null when either layer has no vertices or triangles. Without a body, exposure is
        // still counted but no point is moved.
        if (innerVerts.Length == 0 || innerTriangles.Count == 0 || outerVerts.Count == 0 || outerTriangles.Count == 0) return null;
        var bodyGrid = bodyVerts is { Count: > 0 } ? BuildPointGrid(bodyVerts) : null;
        var outerTris = BuildTriangleGrid(outerVerts, outerTriangles);
        var toMove = new HashSet<int>();
        int exposed = 0;
        foreach (var t in innerTriangles)
        {
            if (t.Length < 3 || t.Any(k => k >= innerVerts.Length)) continue;
            Vec3 a = innerVerts[t[0]], b = innerVerts[t[1]], c = innerVerts[t[2]];
            var centroid = (a + b + c) / 3.0;
            if (OutwardNormal(a, b, c, centroid, bodyVerts, bodyGrid) is not { } n) continue;
            if (Covered(outerTris, centroid, n)) continue;
            exposed++;
            // Points are only collected during detection, so every triangle is tested against the
            // original positions. A point shared by several exposed triangles is moved once.
            foreach (int k in t) toMove.Add(k);
        }
        int moved = 0;
        double maxMove = 0;
        if (bodyVerts is not { Count: > 0 } || bodyGrid is null) return new TuckResult(0, 0, exposed);
        foreach (int k in toMove)
        {
            Vec3 p = innerVerts[k];
            // 体の点から p へ向かう光線が外の層に当たる距離より、MarginCm 手前まで引く。
            int bi = NearestIndex(p, bodyVerts, bodyGrid, 10);
            if (bi < 0) continue;
            Vec3 bodyPoint = bodyVerts[bi];
            Vec3 d = p - bodyPoint;
            double dIn = d.Length();
            if (dIn < 1e-9) continue;
            d /= dIn;
            if (FirstHit(outerTris, bodyPoint, d) is not double dOut) continue;
            // For example, a body-to-point distance of 5 cm with the outer layer at 4 cm gives a
            // target of 3.7, so the point moves 1.3 cm inward. With the outer layer at 0.4 cm the
            // target is held at 0.2. A point already at or inside its target stays where it is.
            double want = Math.Max(BodyGapCm, dOut - MarginCm);
            if (dIn <= want) continue;
            Vec3 np = bodyPoint + d * want;
            maxMove = Math.Max(maxMove, (np - p).Length());
            innerVerts[k] = np;
            moved++;
        }
        return new TuckResult(moved, maxMove, exposed);
    }

    /// <summary>
    /// 押し込んだ後もまだ見える内側の三角形を、わけ（外側の層が近くに無い／外側の層より外にいる）と
    /// 型紙ごとに数える。見えるものが無ければ空文字。
    /// </summary>
    public static string WhyStillExposed(IReadOnlyList<Vec3> innerVerts, IReadOnlyList<int[]> innerTriangles,
        IReadOnlyList<PanelId>? innerPanels, IReadOnlyList<Vec3> outerVerts, IReadOnlyList<int[]> outerTriangles,
        IReadOnlyList<Vec3>? bodyVerts)
    {
        if (innerVerts.Count == 0 || innerTriangles.Count == 0 || outerVerts.Count == 0 || outerTriangles.Count == 0) return string.Empty;
        var bodyGrid = bodyVerts is { Count: > 0 } ? BuildPointGrid(bodyVerts) : null;
        var outerGrid = BuildPointGrid(outerVerts);
        var outerTris = BuildTriangleGrid(outerVerts, outerTriangles);
        double noOuterCm2 = 0, outsideCm2 = 0;
        var byPanel = new Dictionary<string, double>(StringComparer.Ordinal);
        for (int i = 0; i < innerTriangles.Count; i++)
        {
            var t = innerTriangles[i];
            if (t.Length < 3 || t.Any(k => k >= innerVerts.Count)) continue;
            Vec3 a = innerVerts[t[0]], b = innerVerts[t[1]], c = innerVerts[t[2]];
            double area = TriangleArea(a, b, c);
            if (area <= 1e-12) continue;
            var centroid = (a + b + c) / 3.0;
            if (OutwardNormal(a, b, c, centroid, bodyVerts, bodyGrid) is not { } n) continue;
            if (Covered(outerTris, centroid, n)) continue;
            // 近くに外側の層の点があるのに覆われない＝外側の層より外へ出ている。
            if (Nearest(centroid, outerVerts, outerGrid) < 6) outsideCm2 += area; else noOuterCm2 += area;
            // Triangles with no panel list, or with an index past its end, are grouped under "?".
            string panel = innerPanels != null && i < innerPanels.Count ? innerPanels[i].ToString() : "?";
            byPanel[panel] = byPanel.GetValueOrDefault(panel) + area;
        }
        if (noOuterCm2 + outsideCm2 <= 0) return string.Empty;
        // Panels are listed by exposed area, largest first, with no decimals.
        return $"まだ見える内側の層: 外側の層が近くに無い {noOuterCm2:F1}cm²・外側の層より外 {outsideCm2:F1}cm²（"
            + string.Join(" ", byPanel.OrderByDescending(kv => kv.Value).Select(kv => $"{kv.Key}={kv.Value:F0}cm²")) + "）";
    }

    /// <summary>光線が格子の三角形に最初に当たる距離（RayCm まで）。当たらなければ null。</summary>
    private static double? FirstHit(Dictionary<(int, int, int), List<(Vec3 A, Vec3 B, Vec3 C)>> grid, Vec3 origin, Vec3 dir)
    {
        double? best = null;
        var visited = new HashSet<(int, int, int)>();
        for (double s = 0; s <= RayCm; s += CellCm / 2)
        {
            var q = (Cell(origin.X + dir.X * s), Cell(origin.Y + dir.Y * s), Cell(origin.Z + dir.Z * s));
            if (!visited.Add(q) || !grid.TryGetValue(q, out var candidates)) continue;
            foreach (var tri in candidates)
                if (RayHitsTriangle(origin, dir, tri.A, tri.B, tri.C) is double t && t > 1e-3 && (best is null || t < best)) best = t;
            // Marching continues after a hit because triangles from cells further along the ray
            // can lie nearer. It stops once the best hit is more than one cell behind the current
            // sample. For example, with best = 4 it stops at s = 7.5.
            if (best is double b && b < s - CellCm) break;
        }
        return best;
    }

    /// <summary>光線と三角形の交差（Möller–Trumbore法）。当たれば光線上の距離を返す。</summary>
    private static double? RayHitsTriangle(Vec3 o, Vec3 d, Vec3 a, Vec3 b, Vec3 c)
    {
        Vec3 e1 = b - a, e2 = c - a;
        Vec3 p = d.Cross(e2);
        double det = e1.Dot(p);
        // A near-zero determinant means the ray runs parallel to the triangle's plane.
        if (Math.Abs(det) < 1e-12) return null;
        double inv = 1 / det;
        Vec3 tv = o - a;
        double u = tv.Dot(p) * inv;
        // The 1e-6 tolerance on the barycentric coordinates lets a ray through a shared edge hit
        // one of the two triangles.
        if (u < -1e-6 || u > 1 + 1e-6) return null;
        Vec3 q = tv.Cross(e1);
        double v = d.Dot(q) * inv;
        if (v < -1e-6 || u + v > 1 + 1e-6) return null;
        // t is in units of d. Covered and FirstHit pass unit directions, so t is in cm. A negative
        // t is a hit behind the origin and is removed by the callers' t > 1e-3 check.
        return e2.Dot(q) * inv;
    }
}
