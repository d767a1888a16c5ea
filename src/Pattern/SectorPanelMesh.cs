/*
 * Joins the collar fall panels into one grid, then pushes collar vertices off the body surface
 * before simulation. Offset gives each collar vertex a rate. It keeps the body triangles that have
 * no collar vertex and the collar triangles whose corners all have a rate. In up to six passes it
 * moves each rated vertex to rate × gapM from the nearest body triangle, then shifts collar
 * triangles that lie closer than gapM to a body vertex. Nearest-triangle searches go through a
 * uniform grid of cells built from the current positions. It returns a moved copy of the vertices
 * and a summary, or an empty array and a reason when it can move nothing.
 */
namespace NorroRia.Pattern;

/// <summary>
/// パネルの格子。格子の1点は型紙の上の1点と、服の上の1点の対応になる。
/// </summary>
/// <param name="Id">パネル。</param>
/// <param name="Rows">行数。</param>
/// <param name="Cols">列数。</param>
/// <param name="PhysicsIndices">服の上の点を引く添字（Rows×Cols）。</param>
/// <param name="PatternU">型紙の上の横の位置（Rows×Cols）。</param>
/// <param name="PatternV">型紙の上の縦の位置（Rows×Cols）。</param>
public sealed record SectorPanelMesh(
    PanelId Id, int Rows, int Cols,
    int[] PhysicsIndices, double[] PatternU, double[] PatternV)
{
    /// <summary>
    /// Defaults to true; the merged fall grid built by MergeCollarFall sets it to false.
    /// </summary>
    public bool IsClosed { get; init; } = true;

    /// <summary>
    /// 外襟のパネルが2枚あれば、重なる境の列を1本にして1枚に合わせる。
    /// 1枚ならそのまま、無ければ null、行数が違えば先の1枚を返す。
    /// </summary>
    public static SectorPanelMesh? MergeCollarFall(IReadOnlyList<SectorPanelMesh> sectors)
    {
        // The panel whose Id is CollarFall is sorted first, so it becomes a and its columns come
        // first in the merged grid; any third fall panel is ignored.
        var falls = sectors.Where(x => PanelIds.IsCollarFall(x.Id))
            .OrderBy(x => x.Id == PanelId.CollarFall ? 0 : 1).ToList();
        if (falls.Count == 0) return null;
        if (falls.Count == 1) return falls[0];
        var a = falls[0]; var b = falls[1];
        // Grids with different row counts cannot be stitched column by column, so only a is kept.
        if (a.Rows != b.Rows) return a;
        // Column 0 of b is taken as the same seam as the last column of a and is dropped, so
        // a.Cols 5 and b.Cols 4 give 8 columns.
        int cols = a.Cols + b.Cols - 1;
        // All three arrays are row-major: entry (r, c) sits at r × cols + c.
        var physicsIndices = new int[a.Rows * cols];
        var u = new double[a.Rows * cols];
        var v = new double[a.Rows * cols];
        for (int r = 0; r < a.Rows; r++)
        {
            for (int c = 0; c < a.Cols; c++)
            {
                physicsIndices[r * cols + c] = a.PhysicsIndices[r * a.Cols + c];
                u[r * cols + c] = a.PatternU[r * a.Cols + c];
                v[r * cols + c] = a.PatternV[r * a.Cols + c];
            }
            // Starting at 1 skips the shared first column of b; b column 1 lands at column a.Cols,
            // which is 5 in the example above.
            for (int c = 1; c < b.Cols; c++)
            {
                int dst = a.Cols + c - 1;
                physicsIndices[r * cols + dst] = b.PhysicsIndices[r * b.Cols + c];
                u[r * cols + dst] = b.PatternU[r * b.Cols + c];
                v[r * cols + dst] = b.PatternV[r * b.Cols + c];
            }
        }
        return new SectorPanelMesh(PanelId.CollarFall, a.Rows, cols, physicsIndices, u, v) { IsClosed = false };
    }
}

/// <summary>
/// 襟の開始姿勢。襟の頂点を身頃の面から gapM だけ離し、身頃の頂点に近すぎる襟の三角形も押し離す。
/// </summary>
public static class CollarStartPose
{
    public static (Vec3[] Vertices, string Summary) Offset(WeldedGarment garment, double gapM)
    {
        var collarPanels = garment.SectorPanels.Where(panel => PanelIds.IsCollar(panel.Id)).ToArray();
        // Prints a distance in centimetres and puts > in front when found is false.
        string Show(double distanceM, bool found)
            => found ? $"{distanceM * 100:F2}cm" : $">{distanceM * 100:F2}cm";

        // A gap at or below 1e-9 m, or a garment with no collar panel, gives an empty array in
        // place of a vertex copy.
        if (gapM <= 0.000000001 || collarPanels.Length == 0)
            return (Array.Empty<Vec3>(), "襟の開始姿勢: そのまま（隙間0、または襟なし）");

        // headroom holds the share of gapM that each garment vertex must keep from the body, and
        // zero means the vertex is never moved. A vertex that appears in several panels or rows
        // keeps the largest rate.
        var headroom = new double[garment.Vertices.Length];
        foreach (var panel in collarPanels)
            for (int r = 0; r < panel.Rows; r++)
            {
                // With 5 stand rows, row 0 gets 0, row 2 gets 0.5 and row 4 gets 1, so row 0 stays
                // where it is; a one-row stand uses 1.
                double rate = panel.Id == PanelId.CollarStand
                    // 台襟は行の位置に応じて 0 から 1 へ離す量を増やす。
                    ? (panel.Rows <= 1 ? 1.0 : r / (double)(panel.Rows - 1))
                    : 1.0; // 外襟は全体を離す。
                for (int c = 0; c < panel.Cols; c++)
                {
                    int vertexIndex = panel.PhysicsIndices[r * panel.Cols + c];
                    // Negative or out-of-range indices are skipped, not thrown on.
                    if (vertexIndex >= 0 && vertexIndex < headroom.Length)
                        headroom[vertexIndex] = Math.Max(headroom[vertexIndex], rate);
                }
            }

        // Marks every collar vertex whatever its rate, so stand vertices with rate zero still
        // count as collar when body triangles are filtered.
        var isCollarVertex = new bool[garment.Vertices.Length];
        foreach (var panel in collarPanels)
            foreach (var vertexIndex in panel.PhysicsIndices)
                if (vertexIndex >= 0 && vertexIndex < isCollarVertex.Length)
                    isCollarVertex[vertexIndex] = true;

        // Only the count of this list is used, to stop early when no body vertex lies outside the
        // collar.
        var body = new List<int>();
        for (int t = 0; t < garment.Triangles.Length; t++)
            if (PanelIds.IsBody(garment.TrianglePanels[t]))
                foreach (var vertexIndex in garment.Triangles[t])
                    if (!isCollarVertex[vertexIndex]) body.Add(vertexIndex);
        if (body.Count == 0)
            return (Array.Empty<Vec3>(), "襟の開始姿勢: 身頃のパネルが無いので離せない");

        var bodyTriangles = new List<int[]>();
        for (int t = 0; t < garment.Triangles.Length; t++)
            if (PanelIds.IsBody(garment.TrianglePanels[t]))
            {
                var corner = garment.Triangles[t];
                // A body triangle that shares any vertex with the collar is left out, so a collar
                // vertex is never measured against a triangle it belongs to.
                if (!isCollarVertex[corner[0]] && !isCollarVertex[corner[1]] && !isCollarVertex[corner[2]])
                    bodyTriangles.Add(corner);
            }
        var collarTriangles = new List<int[]>();
        for (int t = 0; t < garment.Triangles.Length; t++)
            if (PanelIds.IsCollar(garment.TrianglePanels[t]))
            {
                var corner = garment.Triangles[t];
                // Collar triangles that touch a rate-zero vertex are left out, because shifting
                // them would also move vertices that must stay in place.
                if (headroom[corner[0]] > 0.000000001
                    && headroom[corner[1]] > 0.000000001
                    && headroom[corner[2]] > 0.000000001)
                    collarTriangles.Add(corner);
            }
        if (bodyTriangles.Count == 0)
            return (Array.Empty<Vec3>(), "襟の開始姿勢: 身頃の三角形が無いので離せない");
        // Work on a copy; garment.Vertices stays as the reference for counting moved vertices and
        // for the before measurement.
        var updated = (Vec3[])garment.Vertices.Clone();
        // Vertices of body triangles are the points that collar triangles are kept gapM away from
        // in the second half of each pass.
        var pushed = new HashSet<int>();
        for (int t = 0; t < garment.Triangles.Length; t++)
            if (PanelIds.IsBody(garment.TrianglePanels[t]))
                foreach (var vertexIndex in garment.Triangles[t])
                    pushed.Add(vertexIndex);
        var maxMove = 0.0;
        // A later step can bring a moved vertex close to the body again, so passes repeat up to
        // six times or until one pass moves nothing.
        const int Passes = 6;
        int pass;
        for (pass = 0; pass < Passes; pass++)
        {
            bool moved = false;
            // The cell size is at least 0.02 m and at least 4 × gapM.
            var grid = BuildTriangleGrid(updated, bodyTriangles, gapM, out var cell);
            for (int vertexIndex = 0; vertexIndex < updated.Length; vertexIndex++)
            {
                if (headroom[vertexIndex] <= 0.000000001) continue;
                var need = gapM * headroom[vertexIndex];
                // If no body triangle lies in the 27 cells around the vertex, distance is infinity
                // and the vertex is not moved.
                var (distance, closest) = NearestOnTriangles(updated, bodyTriangles, grid, cell, updated[vertexIndex]);
                // Example: gapM 0.004 and rate 0.5 give need 0.002; at distance 0.0005 the vertex
                // moves 0.0015 m straight away from the closest point.
                if (distance >= need) continue;
                var move = Away(updated[vertexIndex], closest, need - distance);
                updated[vertexIndex] = Add(updated[vertexIndex], move);
                maxMove = Math.Max(maxMove, Length(move));
                moved = true;
            }
            if (collarTriangles.Count > 0)
            {
                // Built after the vertex moves above, so the search sees the collar at its current
                // position.
                var collarGrid = BuildTriangleGrid(updated, collarTriangles, gapM, out var collarCell);
                foreach (var vertexIndex in pushed)
                {
                    var (distance, closest) = NearestOnTrianglesIndexed(
                        updated, collarTriangles, collarGrid, collarCell, updated[vertexIndex], out var index);
                    // An index of -1 means no collar triangle was found in the nearby cells.
                    if (index < 0 || distance >= gapM) continue;
                    // The whole triangle moves by one vector, pointing from the body vertex toward
                    // the closest point, by the missing part of gapM.
                    var move = Away(closest, updated[vertexIndex], gapM - distance);
                    foreach (var corner in collarTriangles[index])
                        if (headroom[corner] > 0.000000001)
                            updated[corner] = Add(updated[corner], move);
                    maxMove = Math.Max(maxMove, Length(move));
                    moved = true;
                }
            }
            // A pass with no move means every check already held.
            if (!moved) break;
        }
        // Counts vertices whose final position differs from the input by more than 1e-9 m,
        // whichever step moved them.
        int moved2 = 0;
        for (int i = 0; i < updated.Length; i++)
            if ((updated[i] - garment.Vertices[i]).Length() > 0.000000001) moved2++;
        // Both measurements use the same triangles, so the before and after figures can be
        // compared directly.
        var before = SelfCollisionHeadroom.Measure(garment.Vertices, garment.Triangles);
        var after = SelfCollisionHeadroom.Measure(updated, garment.Triangles);
        var summary = $"襟の開始姿勢: {moved2}頂点を身頃の面から離した"
            + $"（目標{gapM * 100:F2}cm、最大移動{maxMove * 100:F2}cm、{pass + 1}巡。布の寸法は型紙のまま）。"
            + $"厚みの上限（頂点どうし）は {Show(before.Item1, before.Item2)} → {Show(after.Item1, after.Item2)}";
        return (updated, summary);
    }

    private static Vec3 Add(Vec3 a, Vec3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

    private static double Length(Vec3 v) => Math.Sqrt(v.X * v.X + v.Y * v.Y + v.Z * v.Z);

    /// <summary>
    /// Returns a vector of length amount pointing from from toward to; when the two points coincide
    /// within 1e-9 it uses +Z, so a vertex lying on the surface still moves.
    /// </summary>
    private static Vec3 Away(Vec3 to, Vec3 from, double amount)
    {
        var dx = to.X - from.X; var dy = to.Y - from.Y; var dz = to.Z - from.Z;
        var n = Length(new Vec3(dx, dy, dz));
        if (n <= 0.000000001) return new Vec3(0, 0, amount);
        return new Vec3(dx / n * amount, dy / n * amount, dz / n * amount);
    }

    private static Dictionary<(int, int, int), List<int>> BuildTriangleGrid(
        Vec3[] vertices, List<int[]> triangles, double gapM, out double cell)
    {
        // With a cell of at least 4 × gapM, any point within gapM of a triangle lies at most one
        // cell from a cell that the triangle's box covers. This is why the search checks only the
        // 3×3×3 neighbourhood. gapM 0.004 gives 0.02 m, and gapM 0.01 gives 0.04 m.
        cell = Math.Max(gapM * 4, 0.02);
        var grid = new Dictionary<(int, int, int), List<int>>();
        for (int t = 0; t < triangles.Count; t++)
        {
            var a = vertices[triangles[t][0]];
            var b = vertices[triangles[t][1]];
            var c = vertices[triangles[t][2]];
            // Each triangle is listed in every cell its axis-aligned bounding box overlaps, so one
            // triangle can appear in many cells.
            for (int cz = (int)Math.Floor(Math.Min(a.Z, Math.Min(b.Z, c.Z)) / cell);
                 cz <= (int)Math.Floor(Math.Max(a.Z, Math.Max(b.Z, c.Z)) / cell); cz++)
            for (int cy = (int)Math.Floor(Math.Min(a.Y, Math.Min(b.Y, c.Y)) / cell);
                 cy <= (int)Math.Floor(Math.Max(a.Y, Math.Max(b.Y, c.Y)) / cell); cy++)
            for (int cx = (int)Math.Floor(Math.Min(a.X, Math.Min(b.X, c.X)) / cell);
                 cx <= (int)Math.Floor(Math.Max(a.X, Math.Max(b.X, c.X)) / cell); cx++)
            {
                if (!grid.TryGetValue((cx, cy, cz), out var list))
                    grid[(cx, cy, cz)] = list = new List<int>();
                list.Add(t);
            }
        }
        return grid;
    }

    private static (double Distance, Vec3 Closest) NearestOnTriangles(
        Vec3[] vertices, List<int[]> triangles,
        Dictionary<(int, int, int), List<int>> grid, double cell, Vec3 point)
    {
        // Wraps the indexed search and drops the triangle index.
        var (distance, closest) = NearestOnTrianglesIndexed(vertices, triangles, grid, cell, point, out var index);
        return (distance, closest);
    }

    private static (double Distance, Vec3 Closest) NearestOnTrianglesIndexed(
        Vec3[] vertices, List<int[]> triangles,
        Dictionary<(int, int, int), List<int>> grid, double cell, Vec3 point, out int triangleIndex)
    {
        triangleIndex = -1;
        double best = double.PositiveInfinity;
        var bestPoint = point;
        // Uses Floor so that negative coordinates map to cells the same way as in
        // BuildTriangleGrid.
        int cx = (int)Math.Floor(point.X / cell);
        int cy = (int)Math.Floor(point.Y / cell);
        int cz = (int)Math.Floor(point.Z / cell);
        for (int dx = -1; dx <= 1; dx++)
        for (int dy = -1; dy <= 1; dy++)
        for (int dz = -1; dz <= 1; dz++)
        {
            if (!grid.TryGetValue((cx + dx, cy + dy, cz + dz), out var list)) continue;
            foreach (var t in list)
            {
                var closest = SelfCollisionHeadroom.ClosestPointOnTriangle(point,
                    vertices[triangles[t][0]], vertices[triangles[t][1]], vertices[triangles[t][2]]);
                var distance = Length(new Vec3(closest.X - point.X, closest.Y - point.Y, closest.Z - point.Z));
                // A triangle listed in several neighbouring cells is tested again, and strict
                // less-than keeps the first hit on ties.
                if (distance < best)
                {
                    best = distance;
                    bestPoint = closest;
                    triangleIndex = t;
                }
            }
        }
        // When no nearby cell holds a triangle, returns infinity and the query point itself, with
        // triangleIndex -1.
        return (best, bestPoint);
    }
}
