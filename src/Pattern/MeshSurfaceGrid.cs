/*
 * Buckets each triangle of an indexed mesh into every cubic cell its bounding box touches, with
 * cell coordinates measured from the mesh's minimum corner. A query starts at the cell holding the
 * point and visits shells of cells one ring wider on each pass. Each triangle not yet seen is
 * projected with ClosestOnTriangle, and the nearest one is kept. The cells are filled once in the
 * constructor and only read afterwards. The vertex and index arrays are held by reference, so
 * later edits to them change what queries project but not which cells list a triangle.
 */
namespace NorroRia.Pattern;

/// <summary>
/// Hash of mesh triangles into fixed-size cm cells so closest-point
/// queries only visit the handful of cells around a sample point
/// instead of every triangle of the mesh.
/// </summary>
public sealed class MeshSurfaceGrid
{
    // Cell size balances density against memory: small enough that a cell
    // holds few triangles (every candidate costs a full triangle
    // projection), large enough that queries find candidates within a
    // handful of cells.
    const double CellCm = 4;

    readonly Vec3[] _v;
    readonly uint[] _idx;
    /// <summary>
    /// Maps cell coordinates to triangle numbers (index offset / 3). A triangle spanning several
    /// cells appears in each of their lists, and cells with no triangle have no entry.
    /// </summary>
    readonly Dictionary<(int, int, int), List<int>> _cells = new();
    readonly double _minX, _minY, _minZ;
    /// <summary>
    /// Set when there are no vertices or fewer than three indices; queries then return the
    /// not-found defaults at once.
    /// </summary>
    readonly bool _empty;

    public MeshSurfaceGrid(Vec3[] vertices, uint[] indices)
    {
        _v = vertices;
        _idx = indices;
        _empty = vertices.Length == 0 || indices.Length < 3;
        if (_empty)
            return;
        _minX = vertices.Min(a => a.X);
        _minY = vertices.Min(a => a.Y);
        _minZ = vertices.Min(a => a.Z);

        // The loop bound stops at the last complete index triple, so one or two leftover indices
        // are ignored.
        for (int t = 0; t * 3 + 2 < indices.Length; t++)
        {
            var a = _v[indices[t * 3]];
            var b = _v[indices[t * 3 + 1]];
            var c = _v[indices[t * 3 + 2]];
            // Example: with minX 0 and an x extent from 3.0 to 9.5, the cells run from
            // floor(0.75)=0 to floor(2.375)=2, so the triangle joins three x columns.
            int x0 = Cell(Math.Min(a.X, Math.Min(b.X, c.X)) - _minX);
            int x1 = Cell(Math.Max(a.X, Math.Max(b.X, c.X)) - _minX);
            int y0 = Cell(Math.Min(a.Y, Math.Min(b.Y, c.Y)) - _minY);
            int y1 = Cell(Math.Max(a.Y, Math.Max(b.Y, c.Y)) - _minY);
            int z0 = Cell(Math.Min(a.Z, Math.Min(b.Z, c.Z)) - _minZ);
            int z1 = Cell(Math.Max(a.Z, Math.Max(b.Z, c.Z)) - _minZ);
            for (int x = x0; x <= x1; x++)
                for (int y = y0; y <= y1; y++)
                    for (int z = z0; z <= z1; z++)
                    {
                        var key = (x, y, z);
                        if (!_cells.TryGetValue(key, out var list))
                            _cells[key] = list = new List<int>(4);
                        list.Add(t);
                    }
        }
    }

    /// <summary>
    /// Floor rather than truncation gives points below the mesh minimum their own cells: an offset
    /// of -1 maps to cell -1, not 0.
    /// </summary>
    static int Cell(double d) => (int)Math.Floor(d / CellCm);

    public void ClosestPoint(Vec3 p, out int triangle, out Vec3 bary, out double distance)
        => ClosestPoint(p, double.MaxValue, out triangle, out bary, out distance);

    /// <summary>
    /// Closest triangle to a world-space point. The search expands ring by
    /// ring of cells and stops once the best candidate is no farther than
    /// the radius already covered, since no unvisited cell can hold a
    /// nearer triangle. Once the covered radius exceeds
    /// <paramref name="maxDistance"/>, the search stops; if the best
    /// candidate is farther than <paramref name="maxDistance"/>, no
    /// triangle (-1) is returned.
    /// </summary>
    public void ClosestPoint(Vec3 p, double maxDistance,
        out int triangle, out Vec3 bary, out double distance)
    {
        // Returned unchanged when nothing is found: triangle -1, first-vertex weights and distance
        // MaxValue.
        triangle = -1;
        bary = new Vec3(1, 0, 0);
        distance = double.MaxValue;
        if (_empty)
            return;
        int cx = Cell(p.X - _minX), cy = Cell(p.Y - _minY), cz = Cell(p.Z - _minZ);

        // A triangle listed in several cells is projected only once per query.
        var seen = new HashSet<int>();
        for (int ring = 0; ring < 64; ring++)
        {
            bool anyCell = false;
            for (int dx = cx - ring; dx <= cx + ring; dx++)
                for (int dy = cy - ring; dy <= cy + ring; dy++)
                    for (int dz = cz - ring; dz <= cz + ring; dz++)
                    {
                        // Past ring 0, only cells on the shell surface are visited, since inner
                        // cells were covered by earlier rings; ring 1 visits 26 cells and ring 2
                        // visits 98.
                        if (ring > 0 && Math.Abs(dx - cx) != ring
                                     && Math.Abs(dy - cy) != ring
                                     && Math.Abs(dz - cz) != ring)
                            continue;
                        if (!_cells.TryGetValue((dx, dy, dz), out var list))
                            continue;
                        anyCell = true;
                        foreach (int t in list)
                        {
                            if (!seen.Add(t)) continue;
                            var q = ClosestOnTriangle(p,
                                _v[_idx[t * 3]], _v[_idx[t * 3 + 1]], _v[_idx[t * 3 + 2]], out var b);
                            double d = (q - p).Length();
                            if (d < distance)
                            {
                                distance = d;
                                triangle = t;
                                bary = b;
                            }
                        }
                    }
            // Example: with 4 cm cells, a best distance of 6 cm ends the search after ring 2 (8
            // cm) but not after ring 1 (4 cm).
            if (triangle >= 0 && distance <= ring * CellCm && distance <= maxDistance)
                return;
            // With maxDistance 10, rings 0 to 2 (up to 8 cm) continue and ring 3 (12 cm) stops,
            // discarding a best candidate farther than 10. With the default MaxValue this never
            // fires, so only the 64-ring cap bounds the search.
            if (ring * CellCm > maxDistance)
            {
                if (distance > maxDistance)
                {
                    triangle = -1;
                    distance = double.MaxValue;
                }
                return;
            }
            // Past 32 rings, a shell without any occupied cell ends the
            // search once a candidate is already in hand.
            if (!anyCell && ring > 32 && triangle >= 0)
                return;
        }
    }

    // Ericson’s closest-point-on-triangle: the nearest point of a triangle
    // to p, returned with its barycentric coordinates.
    static Vec3 ClosestOnTriangle(Vec3 p, Vec3 a, Vec3 b, Vec3 c, out Vec3 bary)
    {
        var ab = b - a;
        var ac = c - a;
        var ap = p - a;
        double d1 = ab.Dot(ap), d2 = ac.Dot(ap);
        // p projects behind both edges leaving a, so a itself is nearest.
        if (d1 <= 0 && d2 <= 0)
        {
            bary = new Vec3(1, 0, 0);
            return a;
        }
        var bp = p - b;
        double d3 = ab.Dot(bp), d4 = ac.Dot(bp);
        if (d3 >= 0 && d4 <= d3)
        {
            bary = new Vec3(0, 1, 0);
            return b;
        }
        // vc serves twice: here it tests the edge-ab region, and at the end it becomes the weight
        // of c.
        double vc = d1 * d4 - d3 * d2;
        if (vc <= 0 && d1 >= 0 && d3 <= 0)
        {
            double v = d1 / (d1 - d3);
            bary = new Vec3(1 - v, v, 0);
            return new Vec3(a.X + ab.X * v, a.Y + ab.Y * v, a.Z + ab.Z * v);
        }
        var cp = p - c;
        double d5 = ab.Dot(cp), d6 = ac.Dot(cp);
        if (d6 >= 0 && d5 <= d6)
        {
            bary = new Vec3(0, 0, 1);
            return c;
        }
        double vb = d5 * d2 - d1 * d6;
        if (vb <= 0 && d2 >= 0 && d6 <= 0)
        {
            double w = d2 / (d2 - d6);
            bary = new Vec3(1 - w, 0, w);
            return new Vec3(a.X + ac.X * w, a.Y + ac.Y * w, a.Z + ac.Z * w);
        }
        double va = d3 * d6 - d5 * d4;
        if (va <= 0 && (d4 - d3) >= 0 && (d5 - d6) >= 0)
        {
            double w = (d4 - d3) / ((d4 - d3) + (d5 - d6));
            bary = new Vec3(0, 1 - w, w);
            return new Vec3(b.X + (c.X - b.X) * w, b.Y + (c.Y - b.Y) * w, b.Z + (c.Z - b.Z) * w);
        }
        // Reaching here means p projects inside the triangle; va, vb and vc are proportional to
        // the sub-areas opposite a, b and c, so scaling them by their sum gives weights that add
        // up to 1.
        double denom = 1.0 / (va + vb + vc);
        double vv = vb * denom, ww = vc * denom;
        bary = new Vec3(1 - vv - ww, vv, ww);
        return new Vec3(a.X + ab.X * vv + ac.X * ww,
                        a.Y + ab.Y * vv + ac.Y * ww,
                        a.Z + ab.Z * vv + ac.Z * ww);
    }
}
