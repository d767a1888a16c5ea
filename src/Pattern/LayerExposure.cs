/*
 * Estimates how much of an inner garment layer's surface stays visible outside an outer layer, in
 * square centimetres, overall and per pattern piece. Outer triangles are bucketed into a 3 cm grid
 * by their bounding boxes. For each inner triangle, a ray is cast from its centroid along an
 * outward normal, which is chosen with a body-vertex grid when one is available. The grid cells
 * along that ray are tested with a ray–triangle intersection, and a triangle whose ray hits
 * nothing within 30 cm counts as exposed. Areas are summed into a LayerExposureResult.
 */
using System.Text.Json;

namespace NorroRia.Pattern;

/// <summary>
/// 見える着用層の測定の結果。値だけでなく、どの型紙がどれだけ露出したかも持つ。
/// </summary>
public sealed record LayerExposureResult(double ExposedCm2, double TotalCm2, int Triangles,
    IReadOnlyList<(string Panel, double ExposedCm2, double TotalCm2)>? ByPanel = null)
{
    /// <summary>
    /// A zero total area gives 0 rather than dividing by zero.
    /// </summary>
    public double Percent => TotalCm2 > 0 ? ExposedCm2 * 100 / TotalCm2 : 0;

    public override string ToString()
    {
        string s = $"外から見える内側の層: {ExposedCm2:F1}/{TotalCm2:F0}cm²（{Percent:F0}%）";
        if (ByPanel == null || ByPanel.Count == 0) return s;
        var parts = new List<string>();
        foreach (var (panel, exposed, total) in ByPanel)
            if (!(total <= 0)) parts.Add($"{panel}={exposed:F0}/{total:F0}cm²({exposed * 100 / total:F0}%)");
        return s + "\n    内訳: " + string.Join(" ", parts);
    }
}

/// <summary>
/// 見える着用層の測定：内側の層のうち、外側の層に覆われず外から見える面積を測る。
/// </summary>
public static class LayerExposure
{
    /// <summary>
    /// All coordinates here are treated as centimetres, matching these constants and the cm²
    /// results.
    /// </summary>
    private const double BandCm = 1.0;   // 外向きを決める試験点の距離
    private const double CellCm = 3.0;   // 格子のセルの幅

    /// <summary>
    /// 内側の層の各三角形の重心から外向きに光線を出し、外側の層の三角形に当たらなければ
    /// 見えるとする。人体の頂点があれば、人体から遠いほうを外向きとする。
    /// </summary>
    public static LayerExposureResult? Measure(
        IReadOnlyList<Vec3> innerVerts, IReadOnlyList<int[]> innerTriangles,
        IReadOnlyList<int> innerTorsoIndices,
        IReadOnlyList<Vec3> outerVerts, IReadOnlyList<int[]> outerTriangles,
        IReadOnlyList<Vec3>? bodyVerts = null,
        IReadOnlyList<PanelId>? innerTrianglePanels = null)
    {
        // With either layer empty there is nothing to test, so null means no measurement rather
        // than zero exposure.
        if (innerVerts.Count == 0 || innerTriangles.Count == 0
            || outerVerts.Count == 0 || outerTriangles.Count == 0) return null;

        // 人体の頂点の格子
        var bodyGrid = BuildGrid(bodyVerts);

        // 外側の面の格子（三角形→それに触れるセル）
        var grid = new Dictionary<(int, int, int), List<(Vec3 A, Vec3 B, Vec3 C)>>();
        // Each outer triangle is registered in every cell its axis-aligned bounding box touches,
        // so a ray sample in any of those cells finds it; a large triangle can appear in many
        // cells.
        foreach (var t in outerTriangles)
        {
            // Triangles with fewer than three indices, or with an index at or past the vertex
            // count, are skipped.
            if (t.Length < 3 || t[0] >= outerVerts.Count || t[1] >= outerVerts.Count || t[2] >= outerVerts.Count) continue;
            var a = outerVerts[t[0]]; var b = outerVerts[t[1]]; var c = outerVerts[t[2]];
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

        var byPanel = new Dictionary<string, (double Exposed, double Total)>(StringComparer.Ordinal);
        // Per-panel totals are kept only when there is exactly one panel per inner triangle;
        // otherwise ByPanel stays null.
        bool panelMapResolved = innerTrianglePanels != null && innerTrianglePanels.Count == innerTriangles.Count;
        double exposedArea = 0, totalArea = 0;
        int tris = 0;
        for (int i = 0; i < innerTriangles.Count; i++)
        {
            var t = innerTriangles[i];
            if (t.Length < 3 || t[0] >= innerVerts.Count || t[1] >= innerVerts.Count || t[2] >= innerVerts.Count) continue;
            var a = innerVerts[t[0]]; var b = innerVerts[t[1]]; var c = innerVerts[t[2]];
            double area = TriangleArea(a, b, c);
            // Near-zero-area triangles add to neither the total area nor the triangle count.
            if (area <= 1e-12) continue;
            totalArea += area;
            tris++;

            // 法線の向き：人体が分かる時は人体から遠いほうを外向きとする。
            var centroid = new Vec3((a.X + b.X + c.X) / 3, (a.Y + b.Y + c.Y) / 3, (a.Z + b.Z + c.Z) / 3);
            var outward = OutwardNormal(a, b, c, centroid, bodyVerts, bodyGrid);
            // A triangle without a usable normal stays in the total but is counted neither as
            // exposed nor per panel.
            if (outward == null) continue;
            var n = outward.Value;

            bool covered = false;
            var visited = new HashSet<(int, int, int)>();
            // The ray is sampled every 1.5 cm, half a cell, from 0 to 30 cm, giving at most 21
            // samples; visited makes each cell be tested once, and the loop stops at the first
            // covering hit.
            for (double s = 0; s <= 30 && !covered; s += CellCm / 2)
            {
                var q = (Cell(centroid.X + n.X * s), Cell(centroid.Y + n.Y * s), Cell(centroid.Z + n.Z * s));
                if (!visited.Add(q) || !grid.TryGetValue(q, out var candidates)) continue;
                foreach (var tri in candidates)
                {
                    var rayHit = RayHitsTriangle(centroid, n, tri.A, tri.B, tri.C);
                    // Hits behind the centroid, or closer than 1e-3 such as the triangle's own
                    // neighbourhood, do not count as covering.
                    if (rayHit is double tHit && tHit > 1e-3) { covered = true; break; }
                }
            }

            if (!covered) exposedArea += area;

            if (panelMapResolved)
            {
                // PanelName merges left and right pieces under one label, so their areas
                // accumulate in one entry.
                string panel = PanelName(innerTrianglePanels![i]);
                var cur = byPanel.TryGetValue(panel, out var v) ? v : (0, 0);
                byPanel[panel] = (cur.Item1 + (covered ? 0 : area), cur.Item2 + area);
            }
        }
        var breakdown = new List<(string Panel, double ExposedCm2, double TotalCm2)>();
        foreach (var (panel, (exposed, total)) in byPanel) breakdown.Add((panel, exposed, total));
        // Panels are listed with the largest exposed area first.
        breakdown.Sort((x, y) => y.ExposedCm2.CompareTo(x.ExposedCm2));
        // If every triangle was malformed or degenerate, null is returned instead of a zero-area
        // result.
        return tris == 0 ? null : new LayerExposureResult(
            ExposedCm2: exposedArea,
            TotalCm2: totalArea,
            Triangles: tris,
            ByPanel: panelMapResolved ? breakdown : null);
    }

    /// <summary>
    /// Floor keeps negative coordinates in their own cells: -0.5 maps to cell -1, not 0.
    /// </summary>
    private static int Cell(double v) => (int)Math.Floor(v / CellCm);

    /// <summary>
    /// Returns null when there are no body vertices, which makes OutwardNormal fall back to the
    /// winding normal.
    /// </summary>
    private static Dictionary<(int, int, int), List<int>>? BuildGrid(IReadOnlyList<Vec3>? verts)
    {
        if (verts == null || verts.Count == 0) return null;
        var g = new Dictionary<(int, int, int), List<int>>();
        for (int i = 0; i < verts.Count; i++)
        {
            var c = (Cell(verts[i].X), Cell(verts[i].Y), Cell(verts[i].Z));
            if (!g.TryGetValue(c, out var list)) g[c] = list = [];
            list.Add(i);
        }
        return g;
    }

    /// <summary>
    /// 三角形の面に垂直な2つの方向のうち、人体から遠いほう＝外向き。
    /// bodyが無いときは法線をそのまま返す。
    /// </summary>
    private static Vec3? OutwardNormal(Vec3 a, Vec3 b, Vec3 c, Vec3 centroid,
        IReadOnlyList<Vec3>? bodyVerts, Dictionary<(int, int, int), List<int>>? bodyGrid)
    {
        double ux = b.X - a.X, uy = b.Y - a.Y, uz = b.Z - a.Z;
        double vx = c.X - a.X, vy = c.Y - a.Y, vz = c.Z - a.Z;
        // The cross product's direction follows the vertex order a, b, c; that sign is used as-is
        // only when no body is given.
        double nx = uy * vz - uz * vy, ny = uz * vx - ux * vz, nz = ux * vy - uy * vx;
        double len = Math.Sqrt(nx * nx + ny * ny + nz * nz);
        if (len < 1e-12) return null;
        nx /= len; ny /= len; nz /= len;
        if (bodyVerts == null || bodyGrid == null)
            return new Vec3(nx, ny, nz);

        // ±BandCmの2点を試し、人体から遠いほう＝外向き
        var plus = new Vec3(centroid.X + nx * BandCm, centroid.Y + ny * BandCm, centroid.Z + nz * BandCm);
        var minus = new Vec3(centroid.X - nx * BandCm, centroid.Y - ny * BandCm, centroid.Z - nz * BandCm);
        double dPlus = Nearest(plus, bodyVerts, bodyGrid);
        double dMinus = Nearest(minus, bodyVerts, bodyGrid);
        // Ties, including both test points finding no body vertex nearby and getting 6, keep the
        // winding normal.
        return dPlus >= dMinus ? new Vec3(nx, ny, nz) : new Vec3(-nx, -ny, -nz);
    }

    private static double Nearest(Vec3 p, IReadOnlyList<Vec3> verts,
        Dictionary<(int, int, int), List<int>> grid)
    {
        // Only the 27 cells around p are searched, which covers every vertex within 3 cm; when
        // none of them holds a vertex, the distance is reported as 6.
        int cx = Cell(p.X), cy = Cell(p.Y), cz = Cell(p.Z);
        double best = double.MaxValue;
        for (int dx = -1; dx <= 1; dx++)
            for (int dy = -1; dy <= 1; dy++)
                for (int dz = -1; dz <= 1; dz++)
                {
                    if (!grid.TryGetValue((cx + dx, cy + dy, cz + dz), out var list)) continue;
                    foreach (int vi in list)
                    {
                        var v = verts[vi];
                        double d2 = (p.X - v.X) * (p.X - v.X) + (p.Y - v.Y) * (p.Y - v.Y) + (p.Z - v.Z) * (p.Z - v.Z);
                        if (d2 < best) best = d2;
                    }
                }
        return best == double.MaxValue ? 6 : Math.Sqrt(best);
    }

    private static double TriangleArea(Vec3 a, Vec3 b, Vec3 c)
    {
        double ux = b.X - a.X, uy = b.Y - a.Y, uz = b.Z - a.Z;
        double vx = c.X - a.X, vy = c.Y - a.Y, vz = c.Z - a.Z;
        double cx = uy * vz - uz * vy, cy = uz * vx - ux * vz, cz = ux * vy - uy * vx;
        return 0.5 * Math.Sqrt(cx * cx + cy * cy + cz * cz);
    }

    /// <summary>
    /// 光線と三角形の交差（Möller–Trumbore法）。当たれば光線上の距離を返す。
    /// </summary>
    private static double? RayHitsTriangle(Vec3 o, Vec3 d, Vec3 a, Vec3 b, Vec3 c)
    {
        double e1x = b.X - a.X, e1y = b.Y - a.Y, e1z = b.Z - a.Z;
        double e2x = c.X - a.X, e2y = c.Y - a.Y, e2z = c.Z - a.Z;
        double px = d.Y * e2z - d.Z * e2y, py = d.Z * e2x - d.X * e2z, pz = d.X * e2y - d.Y * e2x;
        double det = e1x * px + e1y * py + e1z * pz;
        // A ray parallel to the triangle's plane gives a near-zero determinant and no hit.
        if (Math.Abs(det) < 1e-12) return null;
        double invDet = 1 / det;
        double tx = o.X - a.X, ty = o.Y - a.Y, tz = o.Z - a.Z;
        double u = (tx * px + ty * py + tz * pz) * invDet;
        // The 1e-6 slack on the barycentric bounds lets rays through shared edges and corners
        // still register a hit.
        if (u < -1e-6 || u > 1 + 1e-6) return null;
        double qx = ty * e1z - tz * e1y, qy = tz * e1x - tx * e1z, qz = tx * e1y - ty * e1x;
        double v = (d.X * qx + d.Y * qy + d.Z * qz) * invDet;
        if (v < -1e-6 || u + v > 1 + 1e-6) return null;
        double t = (e2x * qx + e2y * qy + e2z * qz) * invDet;
        // t can be negative for a triangle behind the origin; the caller filters by its sign.
        return t;
    }

    /// <summary>
    /// Panel ids not listed fall back to their enum name.
    /// </summary>
    private static string PanelName(PanelId id) => id switch
    {
        PanelId.Front or PanelId.FrontLeft or PanelId.FrontRight => "前身頃",
        PanelId.Back => "後ろ見頃",
        PanelId.LeftSleeve or PanelId.RightSleeve => "袖",
        PanelId.CollarStand or PanelId.CollarFall or PanelId.CollarFallRight => "襟",
        _ => id.ToString()
    };
}
