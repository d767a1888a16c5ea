/*
 * Builds a lapel fold guide in the garment piece's UV space and measures how much of the mesh
 * falls inside it. BuildGuide maps the break and gorge points to UV and mirrors the tip across the
 * line between them. It returns a three-point purple polygon and the largest distance, in mm, that
 * the piece's boundary strays from that line. That boundary is found by WalkBoundary. Measure
 * takes a purple polygon, such as the one BuildGuide returns, and clips every mesh triangle
 * against it. From the clipped pieces it reports a count, an area in cm² and the deepest
 * penetration in mm.
 */
namespace NorroRia.Pattern;

/// <summary>
/// 襟の折り返し線（紫）の案内をUV上に作り、紫の中に入った三角形の枚数と深さを測る。
/// </summary>
public static class LapelGuideCheck
{
    /// <summary>
    /// 返り止まりと襟ぐりの点を結ぶ折り返し線と、襟先をその線で折り返した点を含む紫の三角形を作る。
    /// 最後の値は、身頃の縁が折り返し線からいちばん離れる量（mm）。
    /// </summary>
    public static ((double, double)[], (double, double)[], bool, double) BuildGuide(
        Func<Vec3, (double, double)> toUv, int[][] tris, IReadOnlyList<Vec3> verts3, double[] u, double[] v,
        Vec3 breakPoint, Vec3 gorgePoint, Vec3 tipPoint)
    {
        var a = toUv(breakPoint);
        var b = toUv(gorgePoint);
        var line = new[] { a, b };
        double dx = b.Item1 - a.Item1;
        double dy = b.Item2 - a.Item2;
        double len2 = (dx * dx) + (dy * dy);
        // When both points land on the same UV spot there is no axis to mirror across. In that
        // case only the line comes back, with an empty polygon and zero bow.
        if (len2 < 1e-18)
        {
            return (line, Array.Empty<(double, double)>(), false, 0);
        }

        // 襟先を折り返し線に対して鏡映する
        var tip = toUv(tipPoint);
        // s is the projection parameter of the tip on line a–b, F = (fx, fy) is the foot of the
        // perpendicular, and the mirrored point is 2F − tip. For example, with a=(0,0), b=(1,0)
        // and tip=(0.3,0.2): s=0.3, F=(0.3,0), folded=(0.3,−0.2).
        double s = (((tip.Item1 - a.Item1) * dx) + ((tip.Item2 - a.Item2) * dy)) / len2;
        double fx = a.Item1 + (dx * s);
        double fy = a.Item2 + (dy * s);
        var folded = ((2 * fx) - tip.Item1, (2 * fy) - tip.Item2);
        double bowMm = BoundaryBowMm(tris, verts3, u, v, breakPoint, gorgePoint, a, b);
        // The folded point comes first in the polygon because Measure fans from the first vertex.
        // With three points that fan is a single triangle.
        return (line, new[] { folded, a, b }, false, bowMm);
    }

    /// <summary>身頃の縁を2点の間で辿り、UVの直線 a–b からいちばん離れる量をmmで返す。</summary>
    private static double BoundaryBowMm(int[][] tris, IReadOnlyList<Vec3> verts3, double[] u, double[] v,
                                        Vec3 from, Vec3 to, (double, double) a, (double, double) b)
    {
        // The snap distance is not needed for the bow and is discarded.
        var path = WalkBoundary(tris, verts3, u, v, from, to, out _);
        // A path of two points has no vertex between its ends, so nothing can bow away from the
        // line.
        if (path.Length < 3)
        {
            return 0;
        }

        double dx = b.Item1 - a.Item1;
        double dy = b.Item2 - a.Item2;
        double len = Math.Sqrt((dx * dx) + (dy * dy));
        if (len < 1e-18)
        {
            return 0;
        }

        // The scale is the UV length of a–b over the 3D distance between the two points. For
        // example, 0.2 UV over 0.1 m gives 2 UV per metre, so a 0.01 UV bow becomes 0.005 m,
        // reported as 5 mm.
        double uvPerM = len / Math.Max(1e-9, (to - from).Length());
        double bow = 0;
        foreach (var p in path)
        {
            // The cross product of (p − a) with (b − a), divided by the length of a–b, is the
            // perpendicular distance from p to the line.
            bow = Math.Max(bow, Math.Abs(((p.Item1 - a.Item1) * dy) - ((p.Item2 - a.Item2) * dx)) / len);
        }

        return bow / Math.Max(1e-9, uvPerM) * 1000.0;
    }

    /// <summary>
    /// メッシュの縁（1枚の三角形にしか属さない辺）を、2点にいちばん近い縁の頂点の間で辿る。
    /// 両回りのうち3D上で短い方の経路をUVで返す。<paramref name="snapMm"/>は吸着した距離。
    /// </summary>
    private static (double, double)[] WalkBoundary(int[][] tris, IReadOnlyList<Vec3> verts3, double[] u, double[] v,
                                                   Vec3 from, Vec3 to, out double snapMm)
    {
        // snapMm stays at MaxValue on every exit taken before the two ends are snapped.
        snapMm = double.MaxValue;
        if (tris.Length == 0 || verts3.Count == 0 || u.Length != verts3.Count)
        {
            return Array.Empty<(double, double)>();
        }

        // Each edge is keyed with its smaller index first, so both windings count as the same
        // edge. An edge used by exactly one triangle lies on the boundary.
        var edgeCount = new Dictionary<(int, int), int>();
        foreach (var t in tris)
        {
            for (int k = 0; k < 3; k++)
            {
                int p = t[k];
                int q = t[(k + 1) % 3];
                var key = p < q ? (p, q) : (q, p);
                edgeCount[key] = edgeCount.TryGetValue(key, out var c) ? c + 1 : 1;
            }
        }

        // Adjacency among boundary vertices only. Each vertex lists the boundary edges that touch
        // it.
        var nbr = new Dictionary<int, List<int>>();
        foreach (var (key, count) in edgeCount)
        {
            if (count == 1)
            {
                if (!nbr.TryGetValue(key.Item1, out var l1))
                {
                    nbr[key.Item1] = l1 = new List<int>();
                }

                if (!nbr.TryGetValue(key.Item2, out var l2))
                {
                    nbr[key.Item2] = l2 = new List<int>();
                }

                l1.Add(key.Item2);
                l2.Add(key.Item1);
            }
        }

        // With fewer than four boundary vertices, no walk is attempted.
        if (nbr.Count < 4)
        {
            return Array.Empty<(double, double)>();
        }

        // A linear scan over the boundary vertices, returning the one closest in 3D. It returns −1
        // only when there are no keys to scan.
        int Nearest(Vec3 q, out double d)
        {
            int best = -1;
            double bestD = double.MaxValue;
            foreach (var k in nbr.Keys)
            {
                double dist = (verts3[k] - q).Length();
                if (dist < bestD)
                {
                    bestD = dist;
                    best = k;
                }
            }

            d = bestD;
            return best;
        }

        int start = Nearest(from, out var dFrom);
        int end = Nearest(to, out var dTo);
        // The snap distance reported is the larger of the two snaps, converted from metres to mm.
        snapMm = Math.Max(dFrom, dTo) * 1000.0;
        // If both points snap to the same boundary vertex, the path would be empty, so nothing is
        // returned.
        if (start < 0 || end < 0 || start == end)
        {
            return Array.Empty<(double, double)>();
        }

        List<int>? bestPath = null;
        double bestLen = double.MaxValue;
        // Each boundary neighbour of start begins one walk, which gives both directions around the
        // boundary.
        foreach (var first in nbr[start])
        {
            var path = new List<int> { start };
            int prev = start;
            int cur = first;
            double len = (verts3[cur] - verts3[start]).Length();
            int guard = 0;
            // The guard caps the steps at nbr.Count + 2, so a boundary loop that never reaches end
            // stops instead of cycling forever.
            while (guard++ < nbr.Count + 2)
            {
                path.Add(cur);
                if (cur == end)
                {
                    break;
                }

                int next = -1;
                // The walk takes the first neighbour other than the vertex it came from. Where
                // more than two boundary edges meet, the list order decides the branch.
                foreach (var n in nbr[cur])
                {
                    if (n != prev)
                    {
                        next = n;
                        break;
                    }
                }

                // At a dead end, cur is set to −1 so that this walk is never accepted.
                if (next < 0)
                {
                    cur = -1;
                    break;
                }

                len += (verts3[next] - verts3[cur]).Length();
                prev = cur;
                cur = next;
            }

            // Of the walks that reach end, the one with the shortest 3D length wins.
            if (cur == end && len < bestLen)
            {
                bestLen = len;
                bestPath = path;
            }
        }

        if (bestPath != null)
        {
            return bestPath.Select(i => (u[i], v[i])).ToArray();
        }

        return Array.Empty<(double, double)>();
    }

    /// <summary>頂点番号の三角形をUVの三角形にして測る（範囲外の頂点を持つ三角形は除く）。</summary>
    public static string Measure(PanelId id, int[][] tris, double[] u, double[] v, (double, double)[] purple,
                                 double uvPerM, out (double, double)[][] insidePolys)
                                 => Measure(id,
                                    tris.Where(t => t[0] < u.Length && t[1] < u.Length && t[2] < u.Length)
                                        .Select(t => new[] { (u[t[0]], v[t[0]]), (u[t[1]], v[t[1]]),
                                                             (u[t[2]], v[t[2]]) }),
                                    purple, uvPerM, out insidePolys);

    /// <summary>
    /// 三角形を紫の多角形で切り抜き、中に入った枚数・面積（cm²）・紫の縁からいちばん深い食い込み（mm）を文にする。
    /// 切り抜いた部分は<paramref name="insidePolys"/>に返す。
    /// </summary>
    public static string Measure(PanelId id, IEnumerable<(double, double)[]> tris, (double, double)[] purple, double uvPerM,
                                 out (double, double)[][] insidePolys)
    {
        var poly = new List<(double, double)[]>();
        insidePolys = Array.Empty<(double, double)[]>();
        // When the scale is too small or purple has fewer than three points, the method returns an
        // empty string and leaves insidePolys empty.
        if (uvPerM <= 1e-9 || purple.Length < 3)
        {
            return string.Empty;
        }

        // 紫の多角形を先頭の点からの扇に分ける
        var fan = new List<(double, double)[]>();
        // Splits the polygon into triangles (p0, ph, ph+1). For n points this gives n − 2 pieces.
        for (int h = 1; h + 1 < purple.Length; h++)
        {
            fan.Add(new[] { purple[0], purple[h], purple[h + 1] });
        }

        // kiken counts input triangles that overlap at all. aSum accumulates their clipped UV
        // area, and maxD holds the largest UV distance from a clipped vertex to the purple
        // outline.
        int kiken = 0;
        double aSum = 0;
        double maxD = 0;
        foreach (var t in tris)
        {
            double area = 0;
            bool any = false;
            foreach (var tri in fan)
            {
                // Multiplying by the sign of the fan piece's own area makes "inside" mean dp ≥ 0
                // for either winding. Zero-area pieces are skipped.
                var s = Math.Sign(SignedArea2(tri[0], tri[1], tri[2]));
                if (s == 0)
                {
                    continue;
                }

                // The triangle is clipped against each of the three edges of the fan piece in
                // turn, keeping the part on the inner side of every edge.
                var cur = new List<(double, double)> { t[0], t[1], t[2] };
                for (int k = 0; k < 3 && cur.Count > 0; k++)
                {
                    var a = tri[k];
                    var b = tri[(k + 1) % 3];
                    var next = new List<(double, double)>();
                    for (int j = 0; j < cur.Count; j++)
                    {
                        var p = cur[j];
                        var q = cur[(j + 1) % cur.Count];
                        var dp = SignedArea2(a, b, p) * s;
                        var dq = SignedArea2(a, b, q) * s;
                        if (dp >= 0)
                        {
                            next.Add(p);
                        }

                        if (dp >= 0 != dq >= 0)
                        {
                            // f is where the edge p–q crosses the clip line. For example, dp=2 and
                            // dq=−1 give f=2/3 of the way from p to q.
                            var f = dp / (dp - dq);
                            next.Add((p.Item1 + ((q.Item1 - p.Item1) * f), p.Item2 + ((q.Item2 - p.Item2) * f)));
                        }
                    }

                    cur = next;
                }

                // Fewer than three vertices left after clipping means there is no area.
                if (cur.Count < 3)
                {
                    continue;
                }

                double a2 = 0;
                for (int j = 0; j < cur.Count; j++)
                {
                    var p = cur[j];
                    var q = cur[(j + 1) % cur.Count];
                    // Shoelace sum. Half of its absolute value is the polygon's area.
                    a2 += (p.Item1 * q.Item2) - (q.Item1 * p.Item2);
                }

                a2 = Math.Abs(a2) * 0.5;
                // Slivers under 1e-14 UV² are ignored so they are neither counted nor drawn.
                if (a2 < 1e-14)
                {
                    continue;
                }

                any = true;
                area += a2;
                poly.Add(cur.ToArray());
                foreach (var p in cur)
                {
                    // Depth is measured only at the clipped piece's vertices, as the distance to
                    // the nearest edge of the purple outline.
                    maxD = Math.Max(maxD, DistToPurple(p, purple));
                }
            }

            if (any)
            {
                // A triangle is counted once, even if it overlaps several fan pieces.
                kiken++;
                aSum += area;
            }
        }

        insidePolys = poly.ToArray();
        if (kiken == 0)
        {
            return $"{id} 紫の中の三角形 0枚";
        }

        // Dividing by uvPerM² gives m², and multiplying by 10000 gives cm². For example, 0.0004
        // UV² at 2 UV per metre is 0.0001 m², which is 1 cm².
        var cm2 = aSum / (uvPerM * uvPerM) * 10000.0;
        return $"{id} 紫の中の三角形 **{kiken}枚**／面積{cm2:F2}cm²／" +
               $"いちばん深い食い込み **{maxD / uvPerM * 1000.0:F1}mm**";
    }

    /// <summary>三角形 a, b, c の符号付き2倍面積。</summary>
    internal static double SignedArea2((double, double) a, (double, double) b, (double, double) c)
                               => ((b.Item1 - a.Item1) * (c.Item2 - a.Item2)) - ((b.Item2 - a.Item2) * (c.Item1 - a.Item1));

    /// <summary>点から紫の閉じた折れ線までの最短距離。</summary>
    private static double DistToPurple((double, double) q, (double, double)[] pr)
    {
        // The polygon is treated as closed: the last point joins the first.
        var best = double.MaxValue;
        for (int i = 0; i < pr.Length; i++)
        {
            var a = pr[i];
            var b = pr[(i + 1) % pr.Length];
            var ex = b.Item1 - a.Item1;
            var ey = b.Item2 - a.Item2;
            var l2 = (ex * ex) + (ey * ey);
            // The projection is clamped to [0,1] so the closest point stays on the segment. A
            // zero-length segment uses its start point.
            var tt = l2 < 1e-18 ? 0 : Math.Clamp((((q.Item1 - a.Item1) * ex) + ((q.Item2 - a.Item2) * ey)) / l2, 0, 1);
            var dx = a.Item1 + (ex * tt) - q.Item1;
            var dy = a.Item2 + (ey * tt) - q.Item2;
            best = Math.Min(best, Math.Sqrt((dx * dx) + (dy * dy)));
        }

        return best;
    }
}
