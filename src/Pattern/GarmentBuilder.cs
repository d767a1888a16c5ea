/*
 * Welds the built front and back panels into one garment mesh. Vertices that land on the same
 * point (side seams, shoulder seams, the side neck points) become one. A front opening splits the
 * front into FrontLeft and FrontRight along the centre front, dropping the opening gap between
 * them. BuildTShirt then grows a sleeve tube out of each armhole along the sleeve axis (the arm of
 * the T-pose torso when no axis is given) and, with a collar spec, appends the collar on the neck
 * loop. FindBottomBoundaryLoop finds the hem as the lowest closed boundary loop.
 */
namespace NorroRia.Pattern;

/// <summary>
/// Build does the work for both public entry points, in a fixed order. It welds the front vertices
/// and then the back ones through one position map, adds the front triangles (splitting or dropping
/// them at the centre front) and then the back triangles, and collects the neck loop. Sleeves and
/// then the collar are appended to the same vertex, triangle and panel lists, so the three lists
/// keep matching indices. The body capsule is worked out last from the torso cross-sections.
/// FindBottomBoundaryLoop does not use Build and works on any triangle list.
/// </summary>
public static class GarmentBuilder
{
    /// <summary>襟の端の傾きを戻すのにかける列の数。</summary>
    public const int TiltBlendCols = 4;

    /// <summary>溶接の位置の丸め [m]。</summary>
    private const double WeldM = 1e-6;

    /// <summary>
    /// Passes no sleeve axes and no collar. The result holds only the front and back panels (the
    /// front is split when HalfWidthM is positive), empty sleeve maps and an empty sector array.
    /// </summary>
    public static WeldedGarment BuildSleeveless(BuiltPanels built, BasicTorsoFile body, PatternParams p, double frontOpeningWidthM) =>
        Build(built, body, p, null, null, null, frontOpeningWidthM, sleeves: false);

    /// <summary>
    /// A null axis falls back to pure +X or -X inside Build, and a null collar skips the collar
    /// step.
    /// </summary>
    public static WeldedGarment BuildTShirt(BuiltPanels built, BasicTorsoFile body, PatternParams p,
        Vec3? positiveXSleeveAxis, Vec3? negativeXSleeveAxis, CollarSpec? collar, double frontOpeningWidthM) =>
        Build(built, body, p, positiveXSleeveAxis, negativeXSleeveAxis, collar, frontOpeningWidthM, sleeves: true);

    private static WeldedGarment Build(BuiltPanels built, BasicTorsoFile body, PatternParams p,
        Vec3? positiveXSleeveAxis, Vec3? negativeXSleeveAxis, CollarSpec? collar, double frontOpeningWidthM, bool sleeves)
    {
        // tris[i] always belongs to panels[i]; the sleeve and collar steps append to all three
        // lists together, so their indices stay in step.
        var verts = new List<Vec3>();
        var tris = new List<int[]>();
        var panels = new List<PanelId>();
        var byPos = new Dictionary<(long, long, long), int>();
        // Positions are snapped to a 1e-6 m grid. For example, x = 0.1234561 and x = 0.1234564
        // both round to key 123456, so two panel points that meet at a seam share one vertex.
        int Weld(Vec3 v)
        {
            var key = ((long)Math.Round(v.X / WeldM), (long)Math.Round(v.Y / WeldM), (long)Math.Round(v.Z / WeldM));
            if (byPos.TryGetValue(key, out int k)) return k;
            verts.Add(v);
            return byPos[key] = verts.Count - 1;
        }

        // The front is welded before the back, so a seam point on both panels keeps the index the
        // front created, and backMap resolves to that same index.
        int[] frontMap = built.FrontVertices.Select(Weld).ToArray();
        int[] backMap = built.BackVertices.Select(Weld).ToArray();
        // The centre front is the midpoint between the X of the two front side neck points.
        double cx = built.FrontVertices[built.FrontSnpLeftIndex].X * 0.5 + built.FrontVertices[built.FrontSnpRightIndex].X * 0.5;
        // half is only checked for being positive, which decides whether to split. The band that
        // gets dropped uses gap alone. For example, width 0.03 and lap 0.01 give half 0.025 and
        // gap 0.015. Width 0 with lap 0.01 gives gap 0, which splits the front without removing
        // any triangle.
        double half = FrontOpeningCutter.HalfWidthM(frontOpeningWidthM, p.FrontOpeningLapM);
        double gap = Math.Max(0.0, frontOpeningWidthM) * 0.5;
        // 前中心の列は、前が割れるとき左右で別の点にする。
        var leftCopy = new Dictionary<int, int>();
        foreach (int[] t in built.FrontTriangles)
        {
            var c = (built.FrontVertices[t[0]] + built.FrontVertices[t[1]] + built.FrontVertices[t[2]]) / 3.0;
            PanelId id = PanelId.Front;
            int[] tri = [frontMap[t[0]], frontMap[t[1]], frontMap[t[2]]];
            if (half > 0)
            {
                // Drops any triangle whose centroid lies less than gap from the centre front. With
                // gap 0.015, a centroid at cx + 0.01 is dropped and one at cx + 0.02 is kept.
                if (Math.Abs(c.X - cx) < gap) continue;
                id = c.X > cx ? PanelId.FrontRight : PanelId.FrontLeft;
                if (id == PanelId.FrontLeft)
                    for (int e = 0; e < 3; e++)
                    {
                        Vec3 v = built.FrontVertices[t[e]];
                        // Only front vertices lying exactly on the centre front and below the neck
                        // edge get a separate left-side copy. Points at the neck edge keep their
                        // welded index, so the neck loop still runs through one shared point. When
                        // gap is 0, this is what keeps the two front halves from sharing vertices.
                        if (Math.Abs(v.X - cx) > 1e-9 || v.Z >= built.NeckEdgeZ - 1e-9) continue;
                        if (!leftCopy.TryGetValue(tri[e], out int copy))
                        {
                            verts.Add(v);
                            copy = leftCopy[tri[e]] = verts.Count - 1;
                        }
                        tri[e] = copy;
                    }
            }
            tris.Add(tri);
            panels.Add(id);
        }
        foreach (int[] t in built.BackTriangles)
        {
            tris.Add([backMap[t[0]], backMap[t[1]], backMap[t[2]]]);
            panels.Add(PanelId.Back);
        }

        // 衿ぐり：前の SNP（右）→前の衿ぐり→SNP（左）→後ろの衿ぐり→右へ戻る。
        var neck = new List<int>();
        // The loop goes from the right side neck point across the front neckline by falling X,
        // then through the left side neck point and back along the back neckline by rising X.
        neck.Add(frontMap[built.FrontSnpRightIndex]);
        neck.AddRange(built.FrontNecklineMarginVertexIndices.OrderByDescending(k => built.FrontVertices[k].X).Select(k => frontMap[k]));
        neck.Add(frontMap[built.FrontSnpLeftIndex]);
        neck.AddRange(built.BackNecklineMarginVertexIndices.OrderBy(k => built.BackVertices[k].X).Select(k => backMap[k]));
        // Distinct keeps the first occurrence, so a welded index that shows up in both margin
        // lists (for example a side neck point) appears once.
        var neckLoop = neck.Distinct().ToArray();

        var sleeveUv = new Dictionary<PanelId, Dictionary<int, (double U, double V)>>();
        var sleeveCap = new Dictionary<PanelId, Dictionary<int, (double RingParamNorm, double SeamKind)>>();
        if (sleeves && built.FrontArmholeVertexIndices.Length >= 2)
        {
            // The gap between the first two front armhole indices is used as the row stride. The
            // +X armhole is read at those indices (shift 0), and the -X armhole at the same
            // indices plus stride - 1.
            int stride = built.FrontArmholeVertexIndices[1] - built.FrontArmholeVertexIndices[0];
            int cols = stride - 1;
            foreach (int sign in new[] { 1, -1 })
            {
                int shift = sign > 0 ? 0 : cols;
                var loop = new List<int>();
                loop.AddRange(built.FrontArmholeVertexIndices.Select(k => frontMap[k + shift]));
                // The back armhole is taken in reverse, so the ring carries on around from where
                // the front ends.
                loop.AddRange(built.BackArmholeVertexIndices.Reverse().Select(k => backMap[k + shift]));
                var ring = loop.Distinct().ToList();
                // T 字の体なので、既定の袖の向きは真横。
                Vec3 axis = ((sign > 0 ? positiveXSleeveAxis : negativeXSleeveAxis) ?? new Vec3(sign, 0, 0)).Normalized();
                var id = sign > 0 ? PanelId.RightSleeve : PanelId.LeftSleeve;
                AddSleeve(verts, tris, panels, ring, axis, p, id, out var uv, out var cap);
                sleeveUv[id] = uv;
                sleeveCap[id] = cap;
            }
        }

        // The collar runs after the sleeves, so its vertices and triangles come after theirs. It
        // stitches onto the neckLoop indices, which are unchanged by the sleeve step.
        SectorPanelMesh[] sectors = collar is null
            ? []
            : CollarBuilder.Append(verts, tris, panels, neckLoop, collar, p.TargetEdgeM);

        var anchors = body.WarpAnchors;
        double zLow = built.FrontVertices.Min(v => v.Z), zTop = built.NeckEdgeZ;
        // The capsule radius is the smallest cross-section radius at angle π/2, with loop points
        // converted from cm to m. Loops with fewer than 3 points are ignored, and 0.1 m is used
        // when there are no cross-sections.
        double radius = body.CrossSections.Count == 0 ? 0.1
            : body.CrossSections.Min(s => s.LoopPtsCm.Length < 3 ? double.MaxValue
                : BodyRadiusProfile.FromLoop(s.LoopPtsCm.Select(q => (q[0] / 100.0, q[1] / 100.0)).ToArray()).RadiusAt(Math.PI / 2));
        // The capsule stands vertically at the centre-front X and the right shoulder's Y. It
        // reaches from the lowest front Z up to the neck edge minus the radius, and never below
        // its own bottom.
        double cy = built.ShoulderPointRight.Y;
        (Vec3, Vec3, double)[] capsules = [(new Vec3(cx, cy, zLow), new Vec3(cx, cy, Math.Max(zLow, zTop - radius)), radius)];

        // StartVertices gets its own array from a second ToArray, so changing the simulated
        // vertices later leaves the starting positions as they were.
        return new WeldedGarment(verts.ToArray(), tris.ToArray(), neckLoop, capsules, panels.ToArray(),
            sleeveUv, sleeveCap, sectors)
        {
            StartVertices = verts.ToArray(),
        };
    }

    /// <summary>袖ぐりの輪から袖の筒を伸ばす。袖口の周長が無ければ付け根の 0.85 倍に絞る。</summary>
    private static void AddSleeve(List<Vec3> verts, List<int[]> tris, List<PanelId> panels, List<int> ring, Vec3 axis,
        PatternParams p, PanelId id, out Dictionary<int, (double U, double V)> uv,
        out Dictionary<int, (double RingParamNorm, double SeamKind)> cap)
    {
        int n = ring.Count;
        // The ring's centroid is the root of the tube. Every generated row is placed relative to
        // it along the axis.
        var center = ring.Aggregate(new Vec3(0, 0, 0), (a, k) => a + verts[k]) / n;
        // The start radius is the mean distance of the ring points from the axis line through the
        // centroid, with the part along the axis removed.
        double startR = ring.Average(k => ((verts[k] - center) - axis * (verts[k] - center).Dot(axis)).Length());
        // For example, a cuff circumference of 0.3 m gives a radius of about 0.0477 m. Without
        // one, a start radius of 0.06 gives 0.051.
        double cuffR = p.SleeveCuffCircumferenceM > 0 ? p.SleeveCuffCircumferenceM / (2 * Math.PI) : startR * 0.85;
        double length = Math.Max(p.SleeveLengthM, p.TargetEdgeM);
        // For example, a length of 0.2 with an edge of 0.02 gives 10 rows. An edge of 0.002 is
        // raised to 0.004, which gives 50 rows. A length at or below the edge still gives one row.
        int rows = Math.Max(1, (int)Math.Ceiling(length / Math.Max(0.004, p.TargetEdgeM)));
        uv = new Dictionary<int, (double U, double V)>();
        cap = new Dictionary<int, (double RingParamNorm, double SeamKind)>();
        var arc = new double[n + 1];
        // arc[i] is the path length from ring[0] to ring[i]. arc[n] includes the closing edge back
        // to ring[0], so it is the full perimeter used to normalise.
        for (int i = 1; i <= n; i++) arc[i] = arc[i - 1] + (verts[ring[i % n]] - verts[ring[i - 1]]).Length();
        for (int i = 0; i < n; i++)
        {
            uv[ring[i]] = (arc[i], 0.0);
            // The seam kind is 0 on the armhole ring and 1 on every generated row.
            cap[ring[i]] = (arc[i] / Math.Max(1e-12, arc[n]), 0.0);
        }
        int[] prev = ring.ToArray();
        for (int r = 1; r <= rows; r++)
        {
            double t = (double)r / rows;
            // The radius narrows linearly from startR at the armhole (t = 0) to cuffR at the cuff
            // (t = 1).
            double radius = startR + (cuffR - startR) * t;
            var cur = new int[n];
            for (int i = 0; i < n; i++)
            {
                Vec3 d = verts[ring[i]] - center;
                Vec3 radial = d - axis * d.Dot(axis);
                double len = radial.Length();
                // A ring point lying on the axis has no radial direction, so +Z is used instead of
                // dividing by zero.
                Vec3 dir = len > 1e-12 ? radial / len : new Vec3(0, 0, 1);
                verts.Add(center + axis * (length * t) + dir * radius);
                cur[i] = verts.Count - 1;
                // U is scaled by radius / startR, so the flattened width shrinks with the taper. V
                // is the distance already covered along the axis.
                uv[cur[i]] = (arc[i] * radius / Math.Max(1e-12, startR), length * t);
                cap[cur[i]] = (arc[i] / Math.Max(1e-12, arc[n]), 1.0);
            }
            for (int i = 0; i < n; i++)
            {
                // Each quad between the previous and the current row becomes two triangles. Index
                // (i + 1) % n closes the tube, so each row adds n vertices and 2n triangles.
                int a = prev[i], b = prev[(i + 1) % n], c = cur[(i + 1) % n], d = cur[i];
                tris.Add([a, b, c]); panels.Add(id);
                tris.Add([a, c, d]); panels.Add(id);
            }
            prev = cur;
        }
    }

    /// <summary>境界の辺がつくる閉じたループのうち、平均の高さが一番低いもの。無ければ null。</summary>
    public static List<int>? FindBottomBoundaryLoop(IReadOnlyList<Vec3> vertices, IReadOnlyList<int[]> triangles)
    {
        var count = new Dictionary<(int, int), int>();
        foreach (int[] t in triangles)
            for (int e = 0; e < 3; e++)
            {
                int a = t[e], b = t[(e + 1) % 3];
                var key = a < b ? (a, b) : (b, a);
                // An edge used by exactly one triangle is a boundary edge. Interior edges are
                // counted twice.
                count[key] = count.GetValueOrDefault(key) + 1;
            }
        var next = new Dictionary<int, List<int>>();
        foreach (var ((a, b), c) in count)
        {
            if (c != 1) continue;
            (next.TryGetValue(a, out var la) ? la : next[a] = []).Add(b);
            (next.TryGetValue(b, out var lb) ? lb : next[b] = []).Add(a);
        }
        var seen = new HashSet<int>();
        List<int>? best = null;
        double bestZ = double.MaxValue;
        foreach (int start in next.Keys)
        {
            if (seen.Contains(start)) continue;
            var loop = new List<int> { start };
            seen.Add(start);
            int prev = -1, cur = start;
            bool closed = false;
            while (true)
            {
                // The walk moves to a boundary neighbour it has not visited and did not just come
                // from. It may go back to start only after at least three vertices, so a
                // two-vertex back-and-forth never counts as closed.
                int nxt = next[cur].FirstOrDefault(v => v != prev && (!seen.Contains(v) || (v == start && loop.Count > 2)), -1);
                if (nxt < 0) break;
                if (nxt == start) { closed = true; break; }
                loop.Add(nxt);
                seen.Add(nxt);
                prev = cur;
                cur = nxt;
            }
            // Open chains are discarded, but their vertices stay marked as seen.
            if (!closed) continue;
            // The lowest loop is chosen by the mean Z of its vertices. Ties keep the loop found
            // first.
            double z = loop.Average(v => vertices[v].Z);
            if (z < bestZ) { bestZ = z; best = loop; }
        }
        return best;
    }
}
