/*
 * Builds two skinned meshes for a worn shoe, one of eyelet rings and one of laces with a bow,
 * working one foot at a time. Build assigns each shoe vertex to its nearest foot frame and keeps
 * only the triangles that lie wholly on that foot. FrontLine then cuts those triangles with the
 * plane through the knee, heel and toe landmarks and returns the cut as a polyline. Build walks
 * that line by arc length, and at each step Surface.Project places points on the shoe and blends
 * their skin from the triangle they land on. Everything is appended to shared Mesh accumulators,
 * which Finish turns into shells whose description carries the per-foot notes.
 */
using NorroRia.Pattern;

namespace NorroRia.Appearance;

/// <summary>
/// 履いている靴の甲に、はとめとひもを建てる。
///
/// 足ごとに、膝・かかと・つま先の目印を通る面で靴の表面を切り、その切り口を前面の
/// 中心線（<see cref="FrontLine"/>）とする。中心線を距離で等分し、左右へ振った点を
/// 表面に落として、はとめの段とする。段と段をひもで交差に結び、最初の段の上に
/// 蝶結びを置く。
/// </summary>
public static class LacingBuilder
{
    /// <summary>
    /// Ring centres sit this far out along the surface normal, so the rings lie just above the shoe
    /// surface.
    /// </summary>
    public const double EyeletLiftCm = 0.04;
    /// <summary>
    /// Extra height for the second strand of each crossing, so the two strands of an X lie at
    /// different heights.
    /// </summary>
    public const double CrossLiftCm = 0.07;
    // ひもの断面の山の高さ。
    public const double RidgeCm = 0.15;

    static Vec3 Add(Vec3 a, Vec3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    static Vec3 Mul(Vec3 a, double k) => new(a.X * k, a.Y * k, a.Z * k);
    /// <summary>
    /// The parameter t is not clamped here; t=0 gives a and t=1 gives b.
    /// </summary>
    static Vec3 Lerp(Vec3 a, Vec3 b, double t) => new(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, a.Z + (b.Z - a.Z) * t);

    /// <summary>点から三角形に下ろした垂線の足と、頂点の重み。</summary>
    static (Vec3 Q, double Wa, double Wb, double Wc) ClosestOnTriangle(Vec3 p, Vec3 a, Vec3 b, Vec3 c)
    {
        // Voronoi-region test that checks vertex A, vertex B, edge AB, vertex C, edge AC, edge BC
        // and then the interior. The weights it returns always sum to 1.
        var ab = b - a; var ac = c - a; var ap = p - a;
        var d1 = ab.Dot(ap); var d2 = ac.Dot(ap);
        // Both dot products are non-positive, so p lies behind a on both edges and a is nearest,
        // with weights (1,0,0).
        if (d1 <= 0 && d2 <= 0) return (a, 1, 0, 0);
        var bp = p - b;
        var d3 = ab.Dot(bp); var d4 = ac.Dot(bp);
        if (d3 >= 0 && d4 <= d3) return (b, 0, 1, 0);
        var vc = d1 * d4 - d3 * d2;
        // Edge AB region, where v is the fraction along AB. For example, d1=2 and d3=-2 give
        // v=0.5, the midpoint, with weights (0.5,0.5,0).
        if (vc <= 0 && d1 >= 0 && d3 <= 0) { var v = d1 / (d1 - d3); return (Add(a, Mul(ab, v)), 1 - v, v, 0); }
        var cp = p - c;
        var d5 = ab.Dot(cp); var d6 = ac.Dot(cp);
        if (d6 >= 0 && d5 <= d6) return (c, 0, 0, 1);
        var vb = d5 * d2 - d1 * d6;
        if (vb <= 0 && d2 >= 0 && d6 <= 0) { var w = d2 / (d2 - d6); return (Add(a, Mul(ac, w)), 1 - w, 0, w); }
        var va = d3 * d6 - d5 * d4;
        // Edge BC region, where w runs from b (0) to c (1).
        if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0) { var w = (d4 - d3) / (d4 - d3 + (d5 - d6)); return (Add(b, Mul(c - b, w)), 0, 1 - w, w); }
        // Interior case, where the barycentric weights come from the area-like terms va, vb and vc
        // divided by their sum.
        var den = 1.0 / (va + vb + vc);
        var (v2, w2) = (vb * den, vc * den);
        return (Add(a, Add(Mul(ab, v2), Mul(ac, w2))), 1 - v2 - w2, v2, w2);
    }

    /// <summary>
    /// はとめ・ひもを建てる。<paramref name="upper"/> は着ている靴、
    /// <paramref name="body"/> は人形、<paramref name="landmarks"/> は人形の目印
    /// （膝・かかと・つま先）。目印が無い足は飛ばす。
    /// </summary>
    public static (BodyShellBuilder.Shell Eyelets, BodyShellBuilder.Shell Laces) Build(string itemId, BodyShellBuilder.Shell upper, BodyShellBuilder.WeldedBody body, LacingSpec spec, IReadOnlyDictionary<string, Vec3> landmarks)
    {
        var feet = FootFrame.Build(body, landmarks);   // 両足ぶん
        var eyelets = new Mesh();                      // はとめ
        var laces = new Mesh();                        // ひも
        // Notes from both feet are gathered here and end up in the description of both returned
        // shells.
        var notes = new List<string>();
        // 靴の頂点の1つひとつをどの足の物にするか（どちらの足に近いか）。
        int upperCount = upper.VertexCount;
        var footOf = new FootFrame[upperCount];
        // Each vertex is assigned by its BaseCm position, while the cut and the projections below
        // use RestCm.
        for (int v = 0; v < upperCount; v++) footOf[v] = FootFrame.Nearest(feet, upper.BaseCm[v]);
        foreach (var f in feet)                        // 両足ぶん建てる
        {
            // The landmark keys are the prefix followed by the side, as in "Knee_" + side.
            var side = f.Side;
            // 目印が無い足は飛ばす。
            if (!landmarks.TryGetValue("Knee_" + side, out var kneeL) || !landmarks.TryGetValue("Foot_back_" + side, out var heelL) || !landmarks.TryGetValue("Toe_" + side, out var toeL))
            {
                // The other foot is still built when this one is skipped.
                notes.Add("足 " + side + ": 目印が無い");
                continue;
            }
            // 三頂点とも、この足の物である三角形。
            var onFoot = Enumerable.Range(0, upper.TriangleCount).Where(t =>
                ReferenceEquals(footOf[(int)upper.Indices[t * 3]], f) && ReferenceEquals(footOf[(int)upper.Indices[t * 3 + 1]], f) && ReferenceEquals(footOf[(int)upper.Indices[t * 3 + 2]], f)).ToArray();
            // FrontLine receives only this foot's triangles, so the cutting plane cannot pick up
            // the other shoe.
            var line = FrontLine(upper, onFoot, kneeL, heelL, toeL, f, spec.EndT, out var lineNote);
            if (line.Count < 2) { notes.Add("足 " + side + $": 中心線が取れない（{lineNote}）"); continue; }
            // Every projection for this foot searches only this foot's triangles.
            var surface = new Surface(upper, onFoot);

            // 中心線の弧長。
            var arc = new double[line.Count];
            // Cumulative length where arc[0]=0. Points 1 cm apart give the values 0, 1, 2 and so
            // on.
            for (int i = 1; i < line.Count; i++) arc[i] = arc[i - 1] + (line[i] - line[i - 1]).Length();
            (Vec3 P, Vec3 T) PointAndTangent(double s)
            {
                // BinarySearch returns the complement of the first larger index when there is no
                // exact hit. The clamp keeps the segment i-1..i valid. For arc {0,1,2} and s=1.5,
                // it gives i=2 and u=0.5, the midpoint of points 1 and 2.
                int i = Array.BinarySearch(arc, s); if (i < 0) i = ~i; i = Math.Clamp(i, 1, line.Count - 1);
                double seg = arc[i] - arc[i - 1];
                // A zero-length segment from duplicate points gives u=0 rather than a division by
                // zero. Values of s beyond either end clamp to an endpoint.
                double u = seg > 1e-9 ? (s - arc[i - 1]) / seg : 0;
                return (Lerp(line[i - 1], line[i], Math.Clamp(u, 0, 1)), (line[i] - line[i - 1]).Normalized());
            }

            // はとめの段：中心線を一定の間隔で取り、左右へ振って表面に落とす。
            var eyeletPairs = new List<(Vec3 A, Vec3 B, Vec3 NA, Vec3 NB, Vec3 Q, Vec3 N, Vec3 Bn, Vec3 T, (int[], float[], int) SA, (int[], float[], int) SB, (int[], float[], int) SN)>();
            // The 1e-6 keeps a station that lands exactly on the end. For a 6 cm line with start 1
            // and pitch 1.5, the stations are s = 1, 2.5, 4 and 5.5, which makes four rows.
            for (double s = spec.StartBelowTopCm; s <= arc[^1] + 1e-6; s += spec.PitchCm)
            {
                var (pt, t) = PointAndTangent(s);
                var (qn, n, skN) = surface.Project(pt);
                // The cross product n × t runs across the front of the shoe, so offsetting by
                // ±ColumnCm along it gives the A and B sides of the row.
                var bn = n.Cross(t); bn = bn.Normalized();
                // The offset is a straight step, so it is projected again to bring the eyelet back
                // onto the surface where the shoe curves away.
                var (qa, na, skA) = surface.Project(Add(qn, Mul(bn, spec.ColumnCm)));
                var (qb, nb, skB) = surface.Project(Add(qn, Mul(bn, -spec.ColumnCm)));
                eyeletPairs.Add((qa, qb, na, nb, qn, n, bn, t, skA, skB, skN));
            }
            // Crossing needs at least two rows, and this check runs before any geometry is added
            // for the foot.
            if (eyeletPairs.Count < 2) { notes.Add($"足 {side}: はとめの段が {eyeletPairs.Count}"); continue; }

            // はとめの輪。表面の向きに合わせて平らな環を作る。
            int eyeletSides = spec.EyeletSegments;
            // Each row yields two rings, one at A and one at B, both skinned like their projected
            // point.
            foreach (var ep in eyeletPairs)
            {
                foreach (var (A, N, sk) in new[] { (ep.A, ep.NA, ep.SA), (ep.B, ep.NB, ep.SB) })
                {
                    var c = Add(A, Mul(N, EyeletLiftCm));
                    // The tangent with its normal component removed and e2 = N × e1 together span
                    // the plane of the surface at the eyelet.
                    var e1 = ep.T - Mul(N, ep.T.Dot(N)); e1 = e1.Normalized();
                    var e2 = N.Cross(e1); e2 = e2.Normalized();
                    int ring = eyelets.P.Count;
                    // The inner radius is floored at 0.02, so a ring width larger than the radius
                    // never collapses the hole. For example, a radius of 0.2 and a ring width of
                    // 0.25 give an inner radius of 0.02.
                    double rOut = spec.EyeletRadiusCm, rIn = Math.Max(0.02, spec.EyeletRadiusCm - spec.EyeletRingCm);
                    for (int k = 0; k < eyeletSides; k++)
                    {
                        double a = 2 * Math.PI * k / eyeletSides;
                        var dir = Add(Mul(e1, Math.Cos(a)), Mul(e2, Math.Sin(a)));
                        // Vertices are interleaved, with the outer one at ring+2k and the inner
                        // one at ring+2k+1.
                        eyelets.Add(Add(c, Mul(dir, rOut)), sk);
                        eyelets.Add(Add(c, Mul(dir, rIn)), sk);
                    }
                    for (int k = 0; k < eyeletSides; k++)
                    {
                        // The modulo joins the last quad back to the first.
                        int a0 = ring + k * 2, a1 = a0 + 1, b0 = ring + ((k + 1) % eyeletSides) * 2, b1 = b0 + 1;
                        eyelets.Tri(a0, b0, b1, N);
                        eyelets.Tri(a0, b1, a1, N);
                    }
                }
            }

            // ひも。表面に沿って4点で渡し、断面は左右と山の3点。
            void Lace(Vec3 from, Vec3 to, double lift)
            {
                // Four stations at t = 0, 1/3, 2/3 and 1 are each projected, and the cross-section
                // at each is a left edge, a ridge and a right edge.
                var dir = (to - from).Normalized();
                int start = laces.P.Count;
                for (int e = 0; e < 4; e++)
                {
                    var (q, n, sk) = surface.Project(Lerp(from, to, e / 3.0));
                    var across = n.Cross(dir).Normalized();
                    var c = Add(q, Mul(n, lift));
                    laces.Add(Add(c, Mul(across, spec.LaceWidthCm / 2)), sk);
                    // The ridge is raised by RidgeCm along the normal, which gives the lace a
                    // tent-shaped cross-section.
                    laces.Add(Add(c, Mul(n, RidgeCm)), sk);
                    laces.Add(Add(c, Mul(across, -spec.LaceWidthCm / 2)), sk);
                }
                for (int i = 0; i + 1 < 4; i++)
                {
                    // Station i starts at start+3i. Each span joins two neighbouring stations with
                    // a left-to-ridge quad and a ridge-to-right quad.
                    int a0 = start + i * 3, a1 = a0 + 1, a2 = a0 + 2, n0 = a0 + 3, n1 = a0 + 4, n2 = a0 + 5;
                    // Each span faces along the surface normal at its midpoint.
                    var want = surface.Project(Lerp(from, to, (i + 0.5) / 3)).N;
                    laces.Tri(a0, n0, n1, want);
                    laces.Tri(a0, n1, a1, want);
                    laces.Tri(a1, n1, n2, want);
                    laces.Tri(a1, n2, a2, want);
                }
            }
            // 段と段の交差。
            for (int k = 0; k + 1 < eyeletPairs.Count; k++)
            {
                // Row k's A side joins row k+1's B side, and row k's B side joins row k+1's A
                // side, forming an X. With n rows this gives 2(n−1) crossings plus the closing
                // bar, so 4 rows make 7 laces, as reported in the note.
                Lace(eyeletPairs[k].A, eyeletPairs[k + 1].B, spec.LaceLiftCm);
                Lace(eyeletPairs[k].B, eyeletPairs[k + 1].A, spec.LaceLiftCm + CrossLiftCm);
            }
            // 最後の段は、その段の左右を結ぶ。
            Lace(eyeletPairs[^1].A, eyeletPairs[^1].B, spec.LaceLiftCm);
            // 蝶結び、最初の段の上に置く。
            const int bowSegments = 12;
            {
                var bp = eyeletPairs[0];
                // The knot point sits above the lace height plus the ridge, so the bow clears the
                // laces beneath it.
                var nPt = Add(bp.Q, Mul(bp.N, spec.LaceLiftCm + 0.14 + RidgeCm));
                foreach (int sgn in new[] { -1, 1 })
                {
                    // The loop centre is shifted 0.45 × BowLoopCm to one side. Since cos(a+π) = −1
                    // at j=0, the loop starts and ends exactly at nPt.
                    var loft = Add(nPt, Mul(bp.Bn, sgn * spec.BowLoopCm * 0.45));
                    int b0 = laces.P.Count;
                    // The loop runs to j = bowSegments inclusive, so 13 positions are made and the
                    // last repeats the first, closing the ribbon without a modulo.
                    for (int j = 0; j <= bowSegments; j++)
                    {
                        double a = 2 * Math.PI * j / bowSegments;
                        // This is an ellipse with a half-width of 0.45 × BowLoopCm across and 0.22
                        // × BowLoopCm along the tangent.
                        var c = Add(loft, Add(Mul(bp.Bn, sgn * Math.Cos(a + Math.PI) * spec.BowLoopCm * 0.45), Mul(bp.T, Math.Sin(a) * spec.BowLoopCm * 0.22)));
                        laces.Add(Add(c, Mul(bp.N, spec.LaceWidthCm / 2)), bp.SN);
                        // The ribbon's width runs along N, with its lower edge raised by 0.05.
                        // Every bow vertex uses the centre skin SN, so the bow follows the row's
                        // centre.
                        laces.Add(Add(c, Mul(bp.N, -spec.LaceWidthCm / 2 + 0.05)), bp.SN);
                    }
                    for (int j = 0; j < bowSegments; j++)
                    {
                        int a0 = b0 + j * 2, a1 = a0 + 1, b1 = a0 + 2, b2 = a0 + 3;
                        // The facing direction points from the loop centre to the vertex, with its
                        // N component removed.
                        var n0 = laces.P[a0] - loft; n0 -= Mul(bp.N, n0.Dot(bp.N));   // 環の外向き
                        laces.Tri(a0, b1, b2, n0);
                        laces.Tri(a0, b2, a1, n0);
                    }
                    int p0 = laces.P.Count;
                    // The loop vertices are duplicated to make a second face with inward facing,
                    // so the loop shows from both sides.
                    for (int j = b0; j < p0; j++) laces.Add(laces.P[j], bp.SN);
                    for (int j = 0; j < bowSegments; j++)
                    {
                        int a0 = p0 + j * 2, a1 = a0 + 1, b1 = a0 + 2, b2 = a0 + 3;
                        var n0 = loft - laces.P[a0]; n0 -= Mul(bp.N, n0.Dot(bp.N));   // 環の内向き（裏面）
                        laces.Tri(a0, b1, b2, n0);
                        laces.Tri(a0, b2, a1, n0);
                    }
                    // 垂れ。
                    b0 = laces.P.Count;
                    const int tSegments = 6;
                    for (int j = 0; j < tSegments; j++)
                    {
                        double u = j / (double)(tSegments - 1);
                        // The tail runs along the tangent by up to BowTailCm and moves outward
                        // from 0.3 to 1.5 cm as u goes from 0 to 1.
                        var c = Add(nPt, Add(Mul(bp.T, u * spec.BowTailCm), Mul(bp.Bn, sgn * (0.3 + 1.2 * u))));
                        laces.Add(Add(c, Mul(bp.Bn, spec.LaceWidthCm / 2)), bp.SN);
                        laces.Add(Add(c, Mul(bp.Bn, -spec.LaceWidthCm / 2)), bp.SN);
                    }
                    for (int j = 0; j + 1 < tSegments; j++)
                    {
                        int a0 = b0 + j * 2, a1 = a0 + 1, b1 = a0 + 2, b2 = a0 + 3;
                        laces.Tri(a0, b1, b2, bp.N); laces.Tri(a0, b2, a1, bp.N);
                    }
                }
            }

            notes.Add($"足 {side}: 中心線 {arc[^1]:F1}cm（{lineNote}）・はとめ {eyeletPairs.Count} 段×2・ひも {2 * (eyeletPairs.Count - 1) + 1} 本");
        }

        // The shells are built only after both feet are done, so their notes describe both feet.
        return (Finish("eyelets", eyelets, spec.EyeletMaterial), Finish("laces", laces, spec.LaceMaterial));

        // Positions are passed as both base and rest arrays. The flag arrays are sized from upper
        // but left all false.
        BodyShellBuilder.Shell Finish(string suffix, Mesh m, ShellMaterial material)
        {
            var pos = m.P.ToArray(); var tri = m.T.ToArray();
            // An empty mesh, for example when both feet were skipped, gets an empty normal array
            // instead of a VertexNormals call.
            var nrm = pos.Length > 0 ? GarmentPenetrationMeter.VertexNormals(pos, tri) : Array.Empty<Vec3>();
            return new BodyShellBuilder.Shell(itemId + "/" + suffix, pos, pos, nrm, tri,
                m.Bi.ToArray(), m.Bw.ToArray(), m.BodyV.ToArray(),
                new bool[upper.InRegion.Length], new bool[upper.CoveredTriangle.Length], 0, Array.Empty<double>(), 0,
                $"{itemId}/{suffix}: 頂点 {pos.Length}・三角形 {tri.Length / 3}／{string.Join("／", notes)}",
                null, material, 0, false, 0, false);
        }
    }

    /// <summary>
    /// 靴の表面を膝・かかと・つま先を通る面で切り、前寄りの端から切り口をたどった線。
    /// <paramref name="endT"/> を越えて足首の高さより下へ来たところで止める。
    /// </summary>
    static List<Vec3> FrontLine(BodyShellBuilder.Shell s, int[] tris, Vec3 knee, Vec3 back, Vec3 toe, FootFrame foot, double endT, out string note)
    {
        // This is the unit normal of the plane through heel, knee and toe, so Side returns a
        // signed distance from that plane.
        var nrm = (knee - back).Cross(toe - back).Normalized();
        var d0 = nrm.Dot(back);
        double Side(int i) => nrm.Dot(s.RestCm[i]) - d0;
        var point = new Dictionary<(int, int), Vec3>();               // 切り口の点を辺に捉える
        var adj = new Dictionary<(int, int), List<(int, int)>>();     // 切り口の線を点に捉える
        (int, int) Edge(int a, int b)
        {
            // The ordered key makes the edge shared by two triangles map to one cut point, which
            // links the triangles into a chain.
            var key = a < b ? (a, b) : (b, a);
            if (!point.ContainsKey(key))
            {
                // Edge is only called when the signs differ, so sa−sb is never zero. For example,
                // sa=1 and sb=−3 give u=0.25.
                double sa = Side(key.Item1), sb = Side(key.Item2), u = sa / (sa - sb);
                point[key] = Lerp(s.RestCm[key.Item1], s.RestCm[key.Item2], u);
                adj[key] = new();
            }
            return key;
        }
        foreach (int t in tris)
        {
            var ix = new[] { (int)s.Indices[t * 3], (int)s.Indices[t * 3 + 1], (int)s.Indices[t * 3 + 2] };
            var cross = new List<(int, int)>();
            for (int k = 0; k < 3; k++)
            {
                int a = ix[k], b = ix[(k + 1) % 3];
                // A vertex exactly on the plane counts as the non-negative side.
                if ((Side(a) < 0) != (Side(b) < 0)) cross.Add(Edge(a, b));
            }
            // A triangle crossed by the plane has two crossing edges, and linking them builds the
            // adjacency graph of the cut.
            if (cross.Count == 2) { adj[cross[0]].Add(cross[1]); adj[cross[1]].Add(cross[0]); }
        }
        // A point with only one link is where the cut leaves the foot's triangle set.
        var ends = adj.Where(kv => kv.Value.Count == 1).Select(kv => kv.Key).ToList();    // 切り口の線の端。
        // A cut made only of closed loops has no ends, and the empty result makes Build skip the
        // foot.
        if (ends.Count == 0) { note = $"切り口 {point.Count} 点・端なし"; return new(); }
        var fwd = new Vec3(toe.X - back.X, 0, toe.Z - back.Z).Normalized();
        // This picks the end furthest forward along the horizontal heel-to-toe direction, with
        // 0.01 per cm of height as a small bias.
        var top = ends.OrderByDescending(e => (point[e] - back).Dot(fwd) + point[e].Y * 0.01).First();
        var line = new List<Vec3> { point[top] };
        var cur = top;
        var seen = new HashSet<(int, int)> { top };
        while (true)
        {
            // A real key always has two different vertices, so (0,0) can only be FirstOrDefault's
            // default, which means no unseen neighbour is left.
            var (Item1, Item2) = adj[cur].FirstOrDefault(x => !seen.Contains(x));
            if (Item1 == 0 && Item2 == 0) break;
            seen.Add((Item1, Item2)); line.Add(point[(Item1, Item2)]); cur = (Item1, Item2);
            // The walk stops only once foot.TNorm has reached endT and the point is below AnkleCm.
            // Otherwise it runs to the end of the chain.
            if (foot.TNorm(point[(Item1, Item2)]) >= endT) { double y = point[(Item1, Item2)].Y; if (y < foot.AnkleCm) break; }   // endT を越えて足首の高さより下へ来たら止める。
        }
        note = $"切り口 {point.Count} 点・端 {ends.Count}・上端 y{line[0].Y:F1}・下端 y{line[^1].Y:F1}（t {foot.TNorm(line[^1]):F2}）";
        return line;
    }

    /// <summary>
    /// Per-vertex data is four bone indices, four weights and one body vertex, so Bi and Bw grow by
    /// four for each point.
    /// </summary>
    sealed class Mesh
    {
        public readonly List<Vec3> P = new(); public readonly List<uint> T = new(); public readonly List<int> Bi = new(); public readonly List<float> Bw = new(); public readonly List<int> BodyV = new();
        /// <summary>
        /// Returns the new vertex index. The skin arrays must hold at least four entries.
        /// </summary>
        public int Add(Vec3 p, (int[] Bi, float[] Bw, int BodyVertex) sk) { P.Add(p); for (int k = 0; k < 4; k++) { Bi.Add(sk.Bi[k]); Bw.Add(sk.Bw[k]); } BodyV.Add(sk.BodyVertex); return P.Count - 1; }
        /// <summary>
        /// The want vector is used only for its sign: b and c are swapped when the geometric normal
        /// points away from it.
        /// </summary>
        public void Tri(int a, int b, int c, Vec3 want) { var n = (P[b] - P[a]).Cross(P[c] - P[a]); if (n.Dot(want) < 0) (b, c) = (c, b); T.Add((uint)a); T.Add((uint)b); T.Add((uint)c); }
    }

    /// <summary>
    /// 靴の表面の一部（片足ぶんの三角形）への最近点の問い合わせ。
    /// </summary>
    internal sealed class Surface
    {
        readonly BodyShellBuilder.Shell _s;
        readonly int[] _tris;
        public Surface(BodyShellBuilder.Shell s, IEnumerable<int> tris) { _s = s; _tris = tris.ToArray(); }
        /// <summary>表面の最近点、その三角形の法線、置く物のスキン（骨の重みと人形の頂点）。</summary>
        public (Vec3 Q, Vec3 N, (int[] Bi, float[] Bw, int BodyVertex) Skin) Project(Vec3 q)
        {
            // Every query scans all the triangles, so its cost grows with the size of the foot's
            // triangle set.
            double best = double.PositiveInfinity; int bt = -1; Vec3 bestQ = q;
            double bwA = 0, bwB = 0, bwC = 0;
            foreach (int t in _tris)
            {
                var a = _s.RestCm[(int)_s.Indices[t * 3]]; var b = _s.RestCm[(int)_s.Indices[t * 3 + 1]]; var c = _s.RestCm[(int)_s.Indices[t * 3 + 2]];
                var (cp, wa, wb, wc) = ClosestOnTriangle(q, a, b, c);
                var dd = (cp - q).Dot(cp - q);
                if (dd < best) { best = dd; bt = t; bestQ = cp; bwA = wa; bwB = wb; bwC = wc; }
            }
            int ta = (int)_s.Indices[bt * 3], tb = (int)_s.Indices[bt * 3 + 1], tc = (int)_s.Indices[bt * 3 + 2];
            // The normal follows the chosen triangle's winding in rest position.
            var nrm = (_s.RestCm[tb] - _s.RestCm[ta]).Cross(_s.RestCm[tc] - _s.RestCm[ta]).Normalized();
            // スキン：三頂点の骨の重みを重心座標で混ぜ、重い順に4本。
            var w = new Dictionary<int, float>(12);
            foreach (var (k, wk) in new[] { (ta, bwA), (tb, bwB), (tc, bwC) })
                for (int j = 0; j < 4; j++)
                {
                    // Each bone's weight is scaled by its vertex's barycentric weight, so a bone
                    // shared by several vertices accumulates.
                    float add = _s.BoneWeights[k * 4 + j] * (float)wk;
                    if (add > 0) w[_s.BoneIndices[k * 4 + j]] = w.GetValueOrDefault(_s.BoneIndices[k * 4 + j]) + add;
                }
            // The four heaviest bones are kept and renormalised to sum to 1. For weights .5, .3,
            // .1, .06 and .04, the first becomes about .52. Unused slots stay as index 0 with
            // weight 0.
            var top = w.OrderByDescending(kv => kv.Value).Take(4).ToArray();
            float sum = top.Sum(kv => kv.Value);
            var bi = new int[4]; var bw4 = new float[4];
            for (int k = 0; k < top.Length; k++) { bi[k] = top[k].Key; bw4[k] = sum > 0 ? top[k].Value / sum : 0; }
            // The body vertex comes from the corner with the largest barycentric weight, with ties
            // going to the earlier corner.
            int body = _s.BodyVertexOfShell[bwA >= bwB && bwA >= bwC ? ta : bwB >= bwC ? tb : tc];
            return (bestQ, nrm, (bi, bw4, body));
        }
    }
}
