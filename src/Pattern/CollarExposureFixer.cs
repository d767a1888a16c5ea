/*
 * Moves shared vertex positions in a world array so that one sector panel grid (the fall) hides
 * another (the stand), as seen outward from a vertical axis through the stand's first row. Apply
 * runs two bounded passes that both write into world. When garment triangles are given, fall
 * vertices whose grid edges or triangles intersect other garment triangles are first pushed step
 * by step along those triangles' normals, oriented away from the body. Stand vertices of uncovered
 * triangles are then pulled horizontally toward the axis. Height bands and a body cell grid narrow
 * the geometry tests. Exposure is measured before and after the stand pass, and the result reports
 * it with move counts and extremes.
 */
namespace NorroRia.Pattern;

/// <summary>
/// Makes the fall panel cover the collar stand. Fall vertices that pass
/// through other garment panels are first lifted out along the crossed
/// panel's outward normal. Stand vertices under uncovered triangles are then
/// pulled in toward the stand's axis, step by step, as long as they keep the
/// body margin.
/// </summary>
public static partial class CollarExposureFixer
{
    /// <summary>
    /// Edge length of the cubic cells that bin body vertices; NearestBodyDistance only searches the
    /// 3x3x3 cells around a point, so body vertices within this distance along each axis are always
    /// found.
    /// </summary>
    const double BodyCellCm = 2.0;
    /// <summary>
    /// Height of the bands that index garment triangles and edges by Y; a triangle or edge is
    /// listed in every band its Y range touches.
    /// </summary>
    const double PanelBandCm = 1.0;

    /// <summary>
    /// Distance of one move, used by both passes; the pass counts and per-vertex budgets are
    /// derived by dividing by it, so it has to be positive. These static fields are shared by every
    /// caller.
    /// </summary>
    public static double StepCm = 0.1;
    /// <summary>
    /// Per-vertex budget for the stand pass: with the defaults a stand vertex moves at most five
    /// 0.1 cm steps.
    /// </summary>
    public static double MaxMoveCm = 0.5;
    /// <summary>
    /// Smallest nearest-body distance a moved stand vertex may have; moves that would end closer
    /// are not taken.
    /// </summary>
    public static double BodyMarginCm = 1.0;
    /// <summary>
    /// Per-vertex budget for lifting fall vertices out of other garment triangles: twenty 0.1 cm
    /// steps with the defaults.
    /// </summary>
    public static double MaxLiftCm = 2.0;

    /// <summary>
    /// world is changed in place; each mesh maps its row-major grid position r * Cols + c through
    /// PhysicsIndices to an index into world.
    /// </summary>
    public static CollarExposureFixResult? Apply(SectorPanelMesh stand, SectorPanelMesh fall, Vec3[] world,
        IReadOnlyList<Vec3> bodyVertices, IReadOnlyList<int[]>? garmentTriangles = null)
    {
        // Null meshes or an empty world yield null before anything is written.
        if (stand is null || fall is null || world.Length == 0) return null;
        // Both grids need at least two rows and two columns so that at least one quad, and thus
        // two triangles, exists.
        if (stand.Rows < 2 || fall.Rows < 2 || stand.Cols < 2 || fall.Cols < 2) return null;

        // The axis (cx, cz) is the mean X and Z of the stand's row 0; that row never moves, so the
        // axis stays fixed while the stand is pulled toward it.
        double cx = 0, cz = 0;
        for (int c = 0; c < stand.Cols; c++)
        {
            cx += StandAt(0, c).X;
            cz += StandAt(0, c).Z;
        }
        cx /= stand.Cols;
        cz /= stand.Cols;

        BuildFallTriangles(fall, FallAt);
        var grid = BuildBodyGrid(bodyVertices);

        int panelsReconstructed = 0;
        double maxLifted = 0;

        // Garment triangles that touch neither the stand nor the fall.
        if (garmentTriangles is not null && garmentTriangles.Count > 0)
        {
            // Vertex indices of the stand and the fall; any garment triangle touching one of them
            // is left out, so the collar is not tested against itself.
            var skipIdx = new HashSet<int>(stand.PhysicsIndices);
            foreach (int idx in fall.PhysicsIndices) skipIdx.Add(idx);

            var garmentTris = new List<int[]>();
            foreach (var tri in garmentTriangles)
            {
                // Entries with fewer than three indices are dropped as well.
                if (tri.Length >= 3 && !skipIdx.Contains(tri[0]) && !skipIdx.Contains(tri[1]) && !skipIdx.Contains(tri[2]))
                    garmentTris.Add(tri);
            }

            if (garmentTris.Count > 0)
            {
                var panelEdges = BuildPanelEdges(garmentTris);
                var lifted = new Dictionary<int, double>();

                // With the defaults this is 20 + 2 = 22 passes; the per-vertex budget check below
                // stops a vertex after 20 steps, so the extra passes leave slack.
                int maxLiftSteps = (int)Math.Ceiling(MaxLiftCm / StepCm) + 2;
                for (int iter = 0; iter < maxLiftSteps; iter++)
                {
                    var stepBands = BuildPanelBands(garmentTris, world);
                    var edgeBands = BuildPanelEdgeBands(panelEdges, world);

                    // (row, col) → summed offset, so a vertex several crossings
                    // claim moves once along their combined direction.
                    var want = new Dictionary<(int, int), Vec3>();
                    // Sums every direction claimed for a vertex in this pass; two claims with
                    // opposite normals can cancel, and such a vertex is then skipped by the length
                    // check below.
                    void Want(int r, int c, Vec3 o)
                    {
                        if (r <= 0) return; // row 0 never moves
                        want[(r, c)] = want.TryGetValue((r, c), out Vec3 cur)
                            ? new Vec3(cur.X + o.X, cur.Y + o.Y, cur.Z + o.Z)
                            : o;
                    }

                    // Fall grid edges that pass through a panel triangle.
                    for (int r = 0; r < fall.Rows; r++)
                    for (int c = 0; c < fall.Cols; c++)
                    {
                        // Only the right and lower neighbours are visited, so each grid edge is
                        // tested once; edges do not wrap around at the last column.
                        foreach (var (nr, nc) in new[] { (r, c + 1), (r + 1, c) })
                        {
                            if (nr >= fall.Rows || nc >= fall.Cols) continue;
                            Vec3? pNormal = CrossedPanelNormal(stepBands, FallAt(r, c), FallAt(nr, nc), bodyVertices, grid);
                            if (!pNormal.HasValue) continue;
                            Want(r, c, pNormal.Value);
                            Want(nr, nc, pNormal.Value);
                        }
                    }

                    double loY = double.MaxValue, hiY = double.MinValue;
                    for (int r = 0; r < fall.Rows; r++)
                    for (int c = 0; c < fall.Cols; c++)
                    {
                        double pY = FallAt(r, c).Y;
                        if (pY < loY) loY = pY;
                        if (pY > hiY) hiY = pY;
                    }

                    // Fall triangles that a panel edge passes through.
                    for (int r = 0; r + 1 < fall.Rows; r++)
                    for (int c = 0; c + 1 < fall.Cols; c++)
                    {
                        (int r, int c)[] quad =
                        {
                            (r, c), (r, c + 1), (r + 1, c + 1), (r + 1, c),
                        };
                        // Corners in the order of quad, so the pick arrays below name which
                        // corners each triangle uses; the quad is split along the (r, c)–(r + 1, c
                        // + 1) diagonal, as in BuildFallTriangles.
                        Vec3 q0 = FallAt(r, c);
                        Vec3 q1 = FallAt(r, c + 1);
                        Vec3 q2 = FallAt(r + 1, c + 1);
                        Vec3 q3 = FallAt(r + 1, c);

                        foreach (var ((a, b, cc), pick) in new[]
                        {
                            ((q0, q1, q2), new[] { 0, 1, 2 }),
                            ((q0, q2, q3), new[] { 0, 2, 3 }),
                        })
                        {
                            // Catches panel edges that pierce a fall triangle without any fall
                            // grid edge crossing a panel triangle, which the edge scan above
                            // cannot detect.
                            if (!AnyPanelEdgeCrosses(edgeBands, world, loY, hiY, a, b, cc)) continue;
                            Vec3? n = OutwardNormal(a, b, cc, bodyVertices, grid);
                            if (!n.HasValue) continue;
                            foreach (int v in pick)
                            {
                                var (pr, pc) = quad[v];
                                Want(pr, pc, n.Value);
                            }
                        }
                    }

                    // No crossing left anywhere ends the lifting early.
                    if (want.Count == 0) break;

                    bool anyStep = false;
                    foreach (var ((r, c), offRaw) in want)
                    {
                        int flatIdx = fall.PhysicsIndices[r * fall.Cols + c];
                        // A vertex that has already used its MaxLiftCm budget is no longer moved;
                        // the 1e-9 absorbs rounding in the summed steps.
                        if (lifted.TryGetValue(flatIdx, out double already) && already >= MaxLiftCm - 1e-9) continue;

                        Vec3 off = offRaw;
                        // The summed offset is normalised, so a vertex moves exactly StepCm per
                        // pass however many crossings claim it.
                        double len = Math.Sqrt(off.X * off.X + off.Y * off.Y + off.Z * off.Z);
                        if (len < 1e-9) continue;

                        Vec3 p = world[flatIdx];
                        world[flatIdx] = new Vec3(
                            p.X + off.X / len * StepCm,
                            p.Y + off.Y / len * StepCm,
                            p.Z + off.Z / len * StepCm);

                        // lifted counts the distance moved per world index, keyed by index rather
                        // than grid position.
                        lifted[flatIdx] = lifted.TryGetValue(flatIdx, out double cur) ? cur + StepCm : StepCm;
                        maxLifted = Math.Max(maxLifted, lifted[flatIdx]);
                        anyStep = true;
                    }

                    if (!anyStep) break;
                }

                // Number of distinct fall vertices lifted at least once.
                panelsReconstructed = lifted.Count;
                BuildFallTriangles(fall, FallAt);
            }
        }

        // Measured after lifting, so the before value already reflects the moved fall.
        var (exposedBefore, totalArea) = ExposedArea();

        var scaled = new Dictionary<int, double>();
        double maxMove = 0;
        double minClearance = double.MaxValue;

        // With the defaults 5 + 2 = 7 passes; each vertex can take at most five of them.
        int maxSteps = (int)Math.Ceiling(MaxMoveCm / StepCm) + 2;
        for (int step = 0; step < maxSteps; step++)
        {
            // Rebuilt every pass from the current world positions.
            var falls = BuildFallTriangles(fall, FallAt);

            // Stand triangles not covered, sampled at their centroid.
            var need = new HashSet<(int, int)>();
            for (int r = 0; r + 1 < stand.Rows; r++)
            for (int c = 0; c + 1 < stand.Cols; c++)
            {
                (int r, int c)[] quad =
                {
                    (r, c), (r, c + 1), (r + 1, c + 1), (r + 1, c),
                };
                Vec3 q0 = StandAt(r, c);
                Vec3 q1 = StandAt(r, c + 1);
                Vec3 q2 = StandAt(r + 1, c + 1);
                Vec3 q3 = StandAt(r + 1, c);

                foreach (var ((a, b, cc), pick) in new[]
                {
                    ((q0, q1, q2), new[] { 0, 1, 2 }),
                    ((q0, q2, q3), new[] { 0, 2, 3 }),
                })
                {
                    // A triangle counts as covered or exposed as a whole, depending only on its
                    // centroid.
                    if (CoveredAt(falls, cx, cz, Centroid(a, b, cc))) continue;
                    foreach (int v in pick)
                    {
                        var (pr, pc) = quad[v];
                        // Rows 0 and Rows - 1 are filtered out, so with only two rows no stand
                        // vertex can move. The set also keeps a vertex shared by several exposed
                        // triangles to one step per pass.
                        if (pr <= 0 || pr >= stand.Rows - 1) continue; // first and last rows stay put
                        need.Add((pr, pc));
                    }
                }
            }

            // Everything covered ends the loop before any further step.
            if (need.Count == 0) break;

            bool anyMove = false;
            foreach (var (r, c) in need)
            {
                int flatIdx = stand.PhysicsIndices[r * stand.Cols + c];
                // Same budget rule as in lifting: after five 0.1 cm steps (0.5 cm) a vertex is
                // skipped.
                if (scaled.TryGetValue(flatIdx, out double already) && already >= MaxMoveCm - 1e-9) continue;

                Vec3 v = world[flatIdx];
                double vx = v.X - cx;
                double vz = v.Z - cz;
                // h is the vertex's horizontal distance from the axis; Y is never changed by this
                // pass.
                double h = Math.Sqrt(vx * vx + vz * vz);
                if (h < 1e-9) continue;

                double newH = h - StepCm;
                // A vertex is never pulled closer than 0.5 cm to the axis: with h = 0.55 the new
                // distance would be 0.45, so that vertex is skipped.
                if (newH < 0.5) continue;

                // Scales the horizontal offset to the new distance: a vertex at (cx + 3, y, cz +
                // 4) has h = 5 and moves to (cx + 2.94, y, cz + 3.92).
                var moved = new Vec3(
                    cx + vx / h * newH,
                    v.Y,
                    cz + vz / h * newH);

                // Only moves that keep the body margin are taken.
                double clear = NearestBodyDistance(moved, bodyVertices, grid);
                // When no body vertex lies in the 27 cells searched, the distance reported is 2.0,
                // which passes the default 1.0 margin.
                if (clear < BodyMarginCm) continue;

                world[flatIdx] = moved;
                scaled[flatIdx] = scaled.TryGetValue(flatIdx, out double cur) ? cur + StepCm : StepCm;
                maxMove = Math.Max(maxMove, scaled[flatIdx]);
                minClearance = Math.Min(minClearance, clear);
                anyMove = true;
            }

            if (!anyMove) break;
        }

        var (exposedAfter, _) = ExposedArea();
        // This check follows both passes, so world has already been written when null is returned
        // here.
        if (totalArea <= 0) return null;

        // minClearance is NaN when no stand vertex moved; it covers accepted moves only.
        return new CollarExposureFixResult(
            exposedBefore, exposedAfter, totalArea,
            scaled.Count, maxMove, minClearance == double.MaxValue ? double.NaN : minClearance,
            panelsReconstructed, maxLifted);

        // Reads world at call time, so every call sees the positions written so far.
        Vec3 StandAt(int r, int c) => world[stand.PhysicsIndices[r * stand.Cols + c]];

        Vec3 FallAt(int r, int c) => world[fall.PhysicsIndices[r * fall.Cols + c]];

        // Area of stand triangles the fall does not cover, and the stand's total area.
        (double Exposed, double Total) ExposedArea()
        {
            // The stand's quads are split the same way as in the stand pass, and each triangle's
            // full area goes either to the exposed total or not.
            double exposed = 0, total = 0;
            var fallTris = BuildFallTriangles(fall, FallAt);
            for (int r = 0; r + 1 < stand.Rows; r++)
            for (int c = 0; c + 1 < stand.Cols; c++)
            {
                Vec3 q0 = StandAt(r, c);
                Vec3 q1 = StandAt(r, c + 1);
                Vec3 q2 = StandAt(r + 1, c + 1);
                Vec3 q3 = StandAt(r + 1, c);

                foreach (var (a, b, cc) in new[] { (q0, q1, q2), (q0, q2, q3) })
                {
                    double area = TriangleArea(a, b, cc);
                    total += area;
                    if (!CoveredAt(fallTris, cx, cz, Centroid(a, b, cc))) exposed += area;
                }
            }
            return (exposed, total);
        }
    }

    /// <summary>
    /// Mean of the three corners; used as the single sample point of a triangle.
    /// </summary>
    static Vec3 Centroid(Vec3 a, Vec3 b, Vec3 c) =>
        new((a.X + b.X + c.X) / 3, (a.Y + b.Y + c.Y) / 3, (a.Z + b.Z + c.Z) / 3);

    /// <summary>
    /// Half the length of the cross product of two edges.
    /// </summary>
    static double TriangleArea(Vec3 a, Vec3 b, Vec3 c)
    {
        double abx = b.X - a.X, aby = b.Y - a.Y, abz = b.Z - a.Z;
        double acx = c.X - a.X, acy = c.Y - a.Y, acz = c.Z - a.Z;
        double nx = aby * acz - abz * acy;
        double ny = abz * acx - abx * acz;
        double nz = abx * acy - aby * acx;
        return 0.5 * Math.Sqrt(nx * nx + ny * ny + nz * nz);
    }

    /// <summary>Whether the fall hides p from the axis (cx, cz), tested along
    /// a horizontal ray at p's own height.</summary>
    static bool CoveredAt(List<(Vec3 A, Vec3 B, Vec3 C)> falls, double cx, double cz, Vec3 p)
    {
        // Horizontal offset of p from the axis; the ray starts on the axis at p's height and
        // points toward p.
        double dx = p.X - cx, dz = p.Z - cz;
        double r = Math.Sqrt(dx * dx + dz * dz);
        // A point on the axis itself counts as covered.
        if (r < 1e-9) return true;
        // The fall must be hit farther out than p itself, that is, outside the point as seen from
        // the axis.
        return Covered(falls, cx, p.Y, cz, dx / r, dz / r, r);
    }

    static List<(Vec3, Vec3, Vec3)> BuildFallTriangles(SectorPanelMesh fall, Func<int, int, Vec3> F)
    {
        var tris = new List<(Vec3, Vec3, Vec3)>();
        // A closed fall adds one more column of quads that joins the last column to column 0
        // through the modulo below.
        int nc = fall.IsClosed ? fall.Cols : fall.Cols - 1;
        for (int r = 0; r + 1 < fall.Rows; r++)
        for (int c = 0; c < nc; c++)
        {
            // Same diagonal split as the stand quads: (a, b, d) and (a, d, e).
            Vec3 a = F(r, c), b = F(r, (c + 1) % fall.Cols);
            Vec3 d = F(r + 1, (c + 1) % fall.Cols), e = F(r + 1, c);
            tris.Add((a, b, d));
            tris.Add((a, d, e));
        }
        return tris;
    }

    static bool Covered(List<(Vec3 A, Vec3 B, Vec3 C)> falls, double cx, double y, double cz, double ux, double uz, double radius)
    {
        foreach (var (a, b, c) in falls)
        {
            // The ray's height is the point's own height, which is what
            // coverage asks: is the point hidden behind the panel at its height.
            double? t = RayHitsTriangle(cx, y, cz, ux, uz, a, b, c);
            // Hits at or behind the origin are ignored, and the 1e-4 margin keeps a fall triangle
            // lying through the point itself from counting as covering it.
            if (t is > 0 && t.Value > radius + 1e-4) return true;
        }
        return false;
    }

    /// <summary>Moller-Trumbore ray/triangle intersection, t along the ray.</summary>
    static double? RayHitsTriangle(double ox, double oy, double oz, double ux, double uz, Vec3 a, Vec3 b, Vec3 c)
    {
        // e1 and e2 are the triangle edges from a; the solve gives barycentric u, v and distance t
        // along the ray.
        double e1x = b.X - a.X, e1y = b.Y - a.Y, e1z = b.Z - a.Z;
        double e2x = c.X - a.X, e2y = c.Y - a.Y, e2z = c.Z - a.Z;
        // ray direction is (ux, 0, uz)
        double px = 0 * e2z - uz * e2y;
        double py = uz * e2x - ux * e2z;
        double pz = ux * e2y - 0 * e2x;

        double det = e1x * px + e1y * py + e1z * pz;
        // A ray parallel to the triangle's plane has no single hit.
        if (Math.Abs(det) < 1e-12) return null;
        double invDet = 1.0 / det;

        double tx = ox - a.X, ty = oy - a.Y, tz = oz - a.Z;
        double u = (tx * px + ty * py + tz * pz) * invDet;
        // The 1e-6 tolerances let hits on a shared edge count for both neighbouring triangles.
        if (u < -1e-6 || u > 1 + 1e-6) return null;

        double qx = ty * e1z - tz * e1y;
        double qy = tz * e1x - tx * e1z;
        double qz = tx * e1y - ty * e1x;
        double v = (ux * qx + 0 * qy + uz * qz) * invDet;
        if (v < -1e-6 || u + v > 1 + 1e-6) return null;

        // The direction (ux, 0, uz) is unit length, so t is a horizontal distance from the origin;
        // it may be negative, and callers check the sign.
        double t = (e2x * qx + e2y * qy + e2z * qz) * invDet;
        return t;
    }

    /// <summary>Body vertex indices, binned into cubic cells.</summary>
    static Dictionary<(int, int, int), List<int>> BuildBodyGrid(IReadOnlyList<Vec3> body)
    {
        // Maps cell key to the indices of the body vertices inside it.
        var grid = new Dictionary<(int, int, int), List<int>>();
        for (int i = 0; i < body.Count; i++)
        {
            var key = CellOf(body[i]);
            if (!grid.TryGetValue(key, out var list)) grid[key] = list = new();
            list.Add(i);
        }
        return grid;
    }

    /// <summary>
    /// Floor keeps negative coordinates in the right cell: X = -0.5 falls in cell -1, not 0.
    /// </summary>
    static (int, int, int) CellOf(Vec3 p) =>
        ((int)Math.Floor(p.X / BodyCellCm), (int)Math.Floor(p.Y / BodyCellCm), (int)Math.Floor(p.Z / BodyCellCm));

    static double NearestBodyDistance(Vec3 p, IReadOnlyList<Vec3> body, Dictionary<(int, int, int), List<int>> grid)
    {
        // Searches only the point's own cell and its 26 neighbours.
        var (ix, iy, iz) = CellOf(p);
        double best = double.MaxValue;
        for (int dx = -1; dx <= 1; dx++)
        for (int dy = -1; dy <= 1; dy++)
        for (int dz = -1; dz <= 1; dz++)
        {
            if (!grid.TryGetValue((ix + dx, iy + dy, iz + dz), out var list)) continue;
            foreach (int i in list)
            {
                Vec3 v = body[i];
                double d2 = (p.X - v.X) * (p.X - v.X) + (p.Y - v.Y) * (p.Y - v.Y) + (p.Z - v.Z) * (p.Z - v.Z);
                if (d2 < best) best = d2;
            }
        }
        // With no body vertex in those cells, a fixed 2.0 is returned instead of the true
        // distance.
        return best != double.MaxValue ? Math.Sqrt(best) : 2.0;
    }

    // The panel's own triangles, indexed by 1 cm height bands over their full
    // extent.
    static Dictionary<int, List<(Vec3 A, Vec3 B, Vec3 C)>> BuildPanelBands(List<int[]> panelTriangles, Vec3[] world)
    {
        var bands = new Dictionary<int, List<(Vec3, Vec3, Vec3)>>();
        foreach (int[] quad in panelTriangles)
        {
            Vec3 a = world[quad[0]], b = world[quad[1]], c = world[quad[2]];
            // A triangle spanning Y from 2.3 to 4.1 goes into bands 2, 3 and 4, so a lookup in any
            // band its height touches finds it.
            for (int k = (int)Math.Floor(System.Math.Min(a.Y, Math.Min(b.Y, c.Y)) / PanelBandCm); k <= (int)Math.Floor(System.Math.Max(a.Y, Math.Max(b.Y, c.Y)) / PanelBandCm); k++)
            {
                if (!bands.TryGetValue(k, out var list)) bands[k] = list = new();
                list.Add((a, b, c));
            }
        }
        return bands;
    }

    static bool InsidePanel(Dictionary<int, List<(Vec3 A, Vec3 B, Vec3 C)>> bands, Vec3[] world, double cx, double cz, Vec3 p)
    {
        if (!bands.TryGetValue((int)Math.Floor(p.Y / 1.0), out var list)) return false;
        double dx = p.X - cx, dz = p.Z - cz;
        double r = Math.Sqrt(dx * dx + dz * dz);
        if (r < 1e-9) return false;
        double ux = dx / r, uz = dz / r;
        foreach (var (a, b, c) in list)
        {
            double? t = RayHitsTriangle(cx, p.Y, cz, ux, uz, a, b, c);
            if (t is > 0 && t.Value > r + 1e-4) return true;
        }
        return false;
    }

    /// <summary>Unique garment mesh edges (vertex index pairs).</summary>
    static List<(int A, int B)> BuildPanelEdges(List<int[]> panelTriangles)
    {
        var seen = new HashSet<long>();
        var edges = new List<(int, int)>();
        foreach (var tri in panelTriangles)
        {
            for (int e = 0; e < 3; e++)
            {
                int a = tri[e], b = tri[(e + 1) % 3];
                if (a == b) continue;
                // Smaller index in the high 32 bits and larger in the low, so (a, b) and (b, a)
                // share one key and an edge shared by two triangles is kept once, in the
                // orientation seen first.
                long key = ((long)Math.Min(a, b) << 32) | (uint)Math.Max(a, b);
                if (!seen.Add(key)) continue;
                edges.Add((a, b));
            }
        }
        return edges;
    }

    static Dictionary<int, List<(int A, int B)>> BuildPanelEdgeBands(List<(int A, int B)> edges, Vec3[] world)
    {
        var bands = new Dictionary<int, List<(int, int)>>();
        foreach (var (a, b) in edges)
        {
            Vec3 pa = world[a], pb = world[b];
            // Same banding as triangles, using the edge's two endpoint heights.
            for (int k = (int)Math.Floor(System.Math.Min(pa.Y, pb.Y) / PanelBandCm); k <= (int)Math.Floor(System.Math.Max(pa.Y, pb.Y) / PanelBandCm); k++)
            {
                if (!bands.TryGetValue(k, out var list)) bands[k] = list = new();
                list.Add((a, b));
            }
        }
        return bands;
    }

    static bool CrossesAnyPanel(Dictionary<int, List<(Vec3 A, Vec3 B, Vec3 C)>> bands, Vec3 p0, Vec3 p1)
    {
        for (int k = (int)Math.Floor(System.Math.Min(p0.Y, p1.Y) / PanelBandCm); k <= (int)Math.Floor(System.Math.Max(p0.Y, p1.Y) / PanelBandCm); k++)
        {
            if (!bands.TryGetValue(k, out var list)) continue;
            foreach (var (a, b, c) in list)
            {
                if (SegmentCrossesTriangle(p0, p1, a, b, c)) return true;
            }
        }
        return false;
    }

    /// <summary>Whether any panel edge in the triangle's height bands passes
    /// through the triangle.</summary>
    static bool AnyPanelEdgeCrosses(
        Dictionary<int, List<(int A, int B)>> edgeBands, Vec3[] world,
        double loY, double hiY, Vec3 a, Vec3 b, Vec3 c)
    {
        // Only edges listed in the bands the triangle's height range touches are tested.
        int loBand = (int)Math.Floor(System.Math.Min(a.Y, Math.Min(b.Y, c.Y)) / PanelBandCm);
        int hiBand = (int)Math.Floor(System.Math.Max(a.Y, Math.Max(b.Y, c.Y)) / PanelBandCm);
        for (int k = loBand; k <= hiBand; k++)
        {
            if (!edgeBands.TryGetValue(k, out var edges)) continue;
            foreach (var (pi, pj) in edges)
            {
                if (SegmentCrossesTriangle(world[pi], world[pj], a, b, c)) return true;
            }
        }
        return false;
    }

    /// <summary>Segment p0→p1 as a ray, stopping just before p1 (Möller–Trumbore).</summary>
    static bool SegmentCrossesTriangle(Vec3 p0, Vec3 p1, Vec3 a, Vec3 b, Vec3 c)
    {
        // d is the unnormalised segment, so t below is the fraction of the way from p0 to p1.
        double dx = p1.X - p0.X, dy = p1.Y - p0.Y, dz = p1.Z - p0.Z;
        double e1x = b.X - a.X, e1y = b.Y - a.Y, e1z = b.Z - a.Z;
        double e2x = c.X - a.X, e2y = c.Y - a.Y, e2z = c.Z - a.Z;
        double px = dy * e2z - dz * e2y;
        double py = dz * e2x - dx * e2z;
        double pz = dx * e2y - dy * e2x;
        double det = e1x * px + e1y * py + e1z * pz;
        if (Math.Abs(det) < 1e-12) return false;
        double invDet = 1.0 / det;
        double tx = p0.X - a.X, ty = p0.Y - a.Y, tz = p0.Z - a.Z;
        double u = (tx * px + ty * py + tz * pz) * invDet;
        // Barycentric limits have no tolerance here, unlike RayHitsTriangle.
        if (u < 0 || u > 1) return false;
        double qx = ty * e1z - tz * e1y;
        double qy = tz * e1x - tx * e1z;
        double qz = tx * e1y - ty * e1x;
        double v = (dx * qx + dy * qy + dz * qz) * invDet;
        if (v < 0 || u + v > 1) return false;
        double t = (e2x * qx + e2y * qy + e2z * qz) * invDet;
        // Both ends are excluded: a segment that only touches the triangle at p0 or p1 does not
        // count as crossing.
        return t > 0 && t < 1;
    }

    /// <summary>Unit normal of the triangle, turned toward the side where the
    /// body is farther away; null for a degenerate triangle.</summary>
    static Vec3? OutwardNormal(Vec3 a, Vec3 b, Vec3 c, IReadOnlyList<Vec3> body, Dictionary<(int, int, int), List<int>> grid)
    {
        // The cross product of the two edges gives the plane normal, whose direction depends on
        // the corner order.
        double abx = b.X - a.X, aby = b.Y - a.Y, abz = b.Z - a.Z;
        double acx = c.X - a.X, acy = c.Y - a.Y, acz = c.Z - a.Z;
        double nx = aby * acz - abz * acy;
        double ny = abz * acx - abx * acz;
        double nz = abx * acy - aby * acx;
        double len = Math.Sqrt(nx * nx + ny * ny + nz * nz);
        if (len < 1e-9) return null;
        nx /= len;
        ny /= len;
        nz /= len;

        // Probes 0.3 cm to each side of the centroid.
        Vec3 m = Centroid(a, b, c);
        double front = ProbeBodyDistance(new Vec3(m.X + nx * 0.3, m.Y + ny * 0.3, m.Z + nz * 0.3), body, grid);
        double back = ProbeBodyDistance(new Vec3(m.X - nx * 0.3, m.Y - ny * 0.3, m.Z - nz * 0.3), body, grid);
        // The side with the larger body distance wins; on a tie, such as when both probes find no
        // body vertex nearby and both get infinity, the normal is kept in its cross-product direction.
        return front >= back ? new Vec3(nx, ny, nz) : new Vec3(-nx, -ny, -nz);
    }

    /// <summary>Nearest body distance for side probes; infinity when no body vertex lies in the
    /// 27 cells searched.</summary>
    static double ProbeBodyDistance(Vec3 p, IReadOnlyList<Vec3> body, Dictionary<(int, int, int), List<int>> grid)
    {
        var (ix, iy, iz) = CellOf(p);
        for (int dx = -1; dx <= 1; dx++)
        for (int dy = -1; dy <= 1; dy++)
        for (int dz = -1; dz <= 1; dz++)
        {
            if (grid.ContainsKey((ix + dx, iy + dy, iz + dz))) return NearestBodyDistance(p, body, grid);
        }
        return double.PositiveInfinity;
    }

    /// <summary>Outward normal of the first panel triangle the segment
    /// p0→p1 passes through, or null when it crosses none.</summary>
    static Vec3? CrossedPanelNormal(Dictionary<int, List<(Vec3 A, Vec3 B, Vec3 C)>> bands, Vec3 p0, Vec3 p1,
        IReadOnlyList<Vec3> body, Dictionary<(int, int, int), List<int>> grid)
    {
        // Scans the bands covering the segment's height range and stops at the first crossing
        // found, so only that triangle's normal is used.
        for (int k = (int)Math.Floor(System.Math.Min(p0.Y, p1.Y) / PanelBandCm); k <= (int)Math.Floor(System.Math.Max(p0.Y, p1.Y) / PanelBandCm); k++)
        {
            if (!bands.TryGetValue(k, out var list)) continue;
            foreach (var (a, b, c) in list)
            {
                if (SegmentCrossesTriangle(p0, p1, a, b, c)) return OutwardNormal(a, b, c, body, grid);
            }
        }
        return null;
    }
}
