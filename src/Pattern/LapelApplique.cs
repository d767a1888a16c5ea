/*
 * Binds a lapel mesh to a front panel of the welded garment, so that each lapel vertex follows one
 * panel triangle through its barycentric weights. Build first asks CutOnPattern to clip the
 * panel's triangles, in LSCM UV space, to the triangle formed by the break, gorge and tip guides.
 * Each welded vertex of that cut already knows its host triangle and weights. If the cut returns
 * null, Build instead projects each vertex of the lapel shape onto the nearest panel triangle. In
 * both paths it rebuilds the position from the garment's vertices, interpolates UV and signs a
 * fixed lift by comparing the face normal with the outward direction from the body capsules.
 */
namespace NorroRia.Pattern;

/// <summary>
/// ラペル形状を溶接済み衣服の前身頃パネルに貼るアップリケを作る。
/// 各頂点は貼り先パネルの三角形と重心ウェイトで結び付け、位置・持ち上げ方向・UVを決める。
/// </summary>
public static class LapelApplique
{
    /// <summary>
    /// Size of the lift given to every vertex. Build only chooses its sign.
    /// </summary>
    public const double LiftM = 0.0005;

    public static AppliquePatch Build(
        WeldedGarment garment,
        GarmentPanelGeometry panel,
        LscmResult panelUv,
        LapelShape shape)
    {
        // Only X and Z are tested, so a guide whose only nonzero component is Y counts as unset
        // here. CutOnPattern tests all three components.
        static bool IsSet(Vec3 guide) => guide.X != 0 || guide.Z != 0;
        bool hasGuide = IsSet(shape.BreakPoint) && IsSet(shape.GorgePoint) && IsSet(shape.TipPoint);
        // && binds tighter than ||, so this throws when the shape has neither positions nor
        // guides, or when the panel has no triangles.
        if (shape.Positions.Length == 0 && !hasGuide || panel.Triangles.Length == 0)
        {
            throw new ArgumentException("ラペルまたは前身頃パネルが空です。", nameof(shape));
        }

        // 物理頂点 -> 貼り先パネルのローカル頂点
        var physicsToLocal = new Dictionary<int, int>(panel.LocalToPhysics.Length);
        for (int local = 0; local < panel.LocalToPhysics.Length; local++)
        {
            // If two local vertices map to the same physical vertex, the later local index is the
            // one kept.
            physicsToLocal[panel.LocalToPhysics[local]] = local;
        }

        // 貼り先パネルのパターン(LSCMのUV)上でラペルを先に切り出す。
        // 切り出せなければ元のラペル形状をそのまま使う
        (Vec3[] pos, int[][] tris, double[] fold, int[] hostTri,
            double[] hw0, double[] hw1, double[] hw2)? onPattern =
            CutOnPattern(panel, panelUv, shape);
        // In the fallback path, shape.SourceVertex is read with the same index, so it must have at
        // least as many entries as shape.Positions.
        Vec3[] sourcePositions = onPattern?.pos ?? shape.Positions;
        int[][] sourceTriangles = onPattern?.tris ?? shape.Triangles;
        int vertexCount = sourcePositions.Length;
        int[] hostA = new int[vertexCount];
        int[] hostB = new int[vertexCount];
        int[] hostC = new int[vertexCount];
        double[] w0 = new double[vertexCount];
        double[] w1 = new double[vertexCount];
        double[] w2 = new double[vertexCount];
        int[] sign = new int[vertexCount];
        double[] lift = new double[vertexCount];
        double[] u = new double[vertexCount];
        double[] v = new double[vertexCount];
        var source = new Vec3[vertexCount];
        int unmatched = 0;
        double worstDistance = 0;
        int uvFallback = 0;

        for (int index = 0; index < vertexCount; index++)
        {
            Vec3 q = sourcePositions[index];

            // パターンカット済みの頂点は、ホスト三角形と重心ウェイトが分かっているので
            // そこから位置・持ち上げ方向・UVを決める
            (Vec3[] pos, int[][] tris, double[] fold, int[] hostTri,
                double[] hw0, double[] hw1, double[] hw2)? cut = onPattern;
            // Weld adds one hostTri entry for each new welded vertex, so hostTri is as long as
            // pos, and every vertex of a cut mesh takes this branch.
            if (cut.HasValue && index < cut.Value.hostTri.Length)
            {
                (Vec3[] pos, int[][] tris, double[] fold, int[] hostTri,
                    double[] hw0, double[] hw1, double[] hw2) p = cut.Value;
                // hostTri holds a local panel triangle index, and LocalToPhysics converts its
                // corners to indices into garment.Vertices.
                int[] tri = panel.Triangles[p.hostTri[index]];
                int ca = panel.LocalToPhysics[tri[0]];
                int cb = panel.LocalToPhysics[tri[1]];
                int cc = panel.LocalToPhysics[tri[2]];
                hostA[index] = ca;
                hostB[index] = cb;
                hostC[index] = cc;
                w0[index] = p.hw0[index];
                w1[index] = p.hw1[index];
                w2[index] = p.hw2[index];

                Vec3 ga = garment.Vertices[ca];
                Vec3 gb = garment.Vertices[cb];
                Vec3 gc = garment.Vertices[cc];
                // The position comes from the garment's current vertices, not from the panel's
                // vertices, so the patch sits on the garment as it is now.
                source[index] = new Vec3(
                    ga.X * w0[index] + gb.X * w1[index] + gc.X * w2[index],
                    ga.Y * w0[index] + gb.Y * w1[index] + gc.Y * w2[index],
                    ga.Z * w0[index] + gb.Z * w1[index] + gc.Z * w2[index]);
                Vec3 cn = (gb - ga).Cross(gc - ga);
                Vec3 cctr = new Vec3((ga.X + gb.X + gc.X) / 3, (ga.Y + gb.Y + gc.Y) / 3, (ga.Z + gb.Z + gc.Z) / 3);
                // A normal perpendicular to the outward direction (dot product 0) still gets +1.
                sign[index] = cn.Dot(Outward(garment.BodyCapsules, cctr)) >= 0 ? 1 : -1;
                lift[index] = LiftM;
                // panelUv is indexed by local vertex. CutOnPattern has already checked that it has
                // one entry per panel vertex.
                u[index] = panelUv.U[tri[0]] * w0[index] + panelUv.U[tri[1]] * w1[index] + panelUv.U[tri[2]] * w2[index];
                v[index] = panelUv.V[tri[0]] * w0[index] + panelUv.V[tri[1]] * w1[index] + panelUv.V[tri[2]] * w2[index];
                continue;
            }

            // Searches every panel triangle for each vertex, measuring distance against the
            // panel's own vertex positions. The host position itself is then taken from
            // garment.Vertices.
            int best = -1;
            double bestDist = double.MaxValue;
            (Vec3 p, double b0, double b1, double b2) bestProjection = default;
            for (int ti = 0; ti < panel.Triangles.Length; ti++)
            {
                int[] tri = panel.Triangles[ti];
                Vec3 pa = panel.Vertices[tri[0]];
                Vec3 pb = panel.Vertices[tri[1]];
                Vec3 pc = panel.Vertices[tri[2]];
                (Vec3 p, double b0, double b1, double b2) = ClosestOnTriangle(q, pa, pb, pc);
                double dist = (p - q).Length();
                if (dist < bestDist)
                {
                    bestDist = dist;
                    best = ti;
                    bestProjection = (p, b0, b1, b2);
                }
            }

            if (best < 0)
            {
                throw new InvalidOperationException("ラペルを貼る三角形が見つかりません。");
            }
            // Vertices more than 1e-9 from the panel surface are counted, and the largest such gap
            // is returned in the patch.
            if (bestDist > 1e-9)
            {
                unmatched++;
                worstDistance = Math.Max(worstDistance, bestDist);
            }

            int[] hostTriangle = panel.Triangles[best];
            hostA[index] = panel.LocalToPhysics[hostTriangle[0]];
            hostB[index] = panel.LocalToPhysics[hostTriangle[1]];
            hostC[index] = panel.LocalToPhysics[hostTriangle[2]];
            w0[index] = bestProjection.b0;
            w1[index] = bestProjection.b1;
            w2[index] = bestProjection.b2;

            // 溶接済み衣服上の位置をホスト三角形の重心ウェイトで求める
            Vec3 ha = garment.Vertices[hostA[index]];
            Vec3 hb = garment.Vertices[hostB[index]];
            Vec3 hc = garment.Vertices[hostC[index]];
            source[index] = new Vec3(
                ha.X * w0[index] + hb.X * w1[index] + hc.X * w2[index],
                ha.Y * w0[index] + hb.Y * w1[index] + hc.Y * w2[index],
                ha.Z * w0[index] + hb.Z * w1[index] + hc.Z * w2[index]);
            Vec3 normal = (hb - ha).Cross(hc - ha);
            Vec3 center = new Vec3((ha.X + hb.X + hc.X) / 3, (ha.Y + hb.Y + hc.Y) / 3, (ha.Z + hb.Z + hc.Z) / 3);
            // 面法線が体の外向きと揃っているかで持ち上げの向きを決める
            lift[index] = LiftM;
            sign[index] = normal.Dot(Outward(garment.BodyCapsules, center)) >= 0 ? 1 : -1;

            // UVは貼り先パネルのLSCMから引く。元頂点が貼り先パネルに属していればそのUVを使う
            if (physicsToLocal.TryGetValue(shape.SourceVertex[index], out int mirrored) && mirrored < panelUv.U.Length)
            {
                // SourceVertex is looked up as a physical index. The length check protects this
                // path, which never went through CutOnPattern's UV length test.
                u[index] = panelUv.U[mirrored];
                v[index] = panelUv.V[mirrored];
            }
            else
            {
                // 属していなければホスト三角形の重心ウェイトでUVを補間する
                uvFallback++;
                // The weights come from ClosestOnTriangle and always sum to 1, so the result is a
                // UV inside the triangle's UV image.
                if (Math.Max(hostTriangle[0], Math.Max(hostTriangle[1], hostTriangle[2]))
                    < Math.Min(panelUv.U.Length, panelUv.V.Length))
                {
                    u[index] = panelUv.U[hostTriangle[0]] * bestProjection.b0
                        + panelUv.U[hostTriangle[1]] * bestProjection.b1
                        + panelUv.U[hostTriangle[2]] * bestProjection.b2;
                    v[index] = panelUv.V[hostTriangle[0]] * bestProjection.b0
                        + panelUv.V[hostTriangle[1]] * bestProjection.b1
                        + panelUv.V[hostTriangle[2]] * bestProjection.b2;
                }
            }
        }

        // 持ち上げ量に向きの符号を付ける
        for (int i = 0; i < vertexCount; i++)
        {
            // Abs turns each lift into a plain size before the sign from the normal test is
            // applied. The sign is always +1 or -1.
            lift[i] = sign[i] * Math.Abs(lift[i]);
        }

        if (uvFallback > 0)
        {
            Console.WriteLine($"  ラペル({shape.HostPanel}): 柄を複製元から引けず貼り先から引いた頂点 {uvFallback}/{vertexCount}");
        }

        // Any host panel other than FrontLeft, including unexpected values, is labelled
        // lapel_right.
        string mode = shape.HostPanel == PanelId.FrontLeft ? "lapel_left" : "lapel_right";

        return new AppliquePatch(
            mode, sourceTriangles, hostA, hostB, hostC, w0, w1, w2, lift, u, v,
            unmatched, worstDistance, 1.0, 0.0, 1.0);
    }

    /// <summary>
    /// ブレーク点・ゴージ点・先端で囲んだ三角形で、貼り先パネルの三角形をUV上でクリップし、
    /// 切り出した片を溶接して1つのメッシュにする。UVやガイドが揃わなければnull。
    /// </summary>
    private static (Vec3[] pos, int[][] tris, double[] fold, int[] hostTri,
     double[] hw0, double[] hw1, double[] hw2)? CutOnPattern(
        GarmentPanelGeometry panel, LscmResult panelUv, LapelShape shape)
    {
        // The clip works in UV space, so it needs exactly one UV per panel vertex. Otherwise Build
        // falls back to projection.
        if (panelUv.U.Length != panel.Vertices.Length)
        {
            return null;
        }

        // A guide with all components zero counts as missing, and there is then no triangle to
        // clip against.
        foreach (Vec3 guide in new[] { shape.BreakPoint, shape.GorgePoint, shape.TipPoint })
        {
            if (guide.X == 0 && guide.Y == 0 && guide.Z == 0)
            {
                return null;
            }
        }

        // ガイド点に最も近いパネル三角形の重心ウェイトでUVを求める
        (double, double) UvForGuide(Vec3 guide)
        {
            // Returns the UV of the guide's projection onto the nearest triangle. Bary clamps the
            // weights, so a guide off the panel takes the UV of the nearest point on that
            // triangle. When distances tie, the first triangle wins.
            double gu = 0, gv = 0, best = double.MaxValue;
            for (int i = 0; i < panel.Triangles.Length; i++)
            {
                int[] t = panel.Triangles[i];
                (Vec3 p, double b0, double b1, double b2) = Bary(
                    panel.Vertices[t[0]], panel.Vertices[t[1]],
                    panel.Vertices[t[2]], guide);
                double distance = (p - guide).Length();
                if (distance < best)
                {
                    best = distance;
                    gu = panelUv.U[t[0]] * b0 + panelUv.U[t[1]] * b1 + panelUv.U[t[2]] * b2;
                    gv = panelUv.V[t[0]] * b0 + panelUv.V[t[1]] * b1 + panelUv.V[t[2]] * b2;
                }
            }
            return (gu, gv);
        }


        (double, double) break_ = UvForGuide(shape.BreakPoint);
        (double, double) gorge = UvForGuide(shape.GorgePoint);
        (double, double) tip = UvForGuide(shape.TipPoint);

        // When apertureReach is 1, headEnd equals break_ and gorgeEnd equals gorge. With 0.5, tip
        // (0,0) and break (2,0) would give headEnd (1,0).
        const double apertureReach = 1.0;
        (double, double) headEnd = (
            tip.Item1 + (break_.Item1 - tip.Item1) * apertureReach,
            tip.Item2 + (break_.Item2 - tip.Item2) * apertureReach);
        (double, double) gorgeEnd = (
            tip.Item1 + (gorge.Item1 - tip.Item1) * apertureReach,
            tip.Item2 + (gorge.Item2 - tip.Item2) * apertureReach);

        // Each sign records which side of an edge the opposite corner lies on. Multiplying by it
        // makes the inside positive for either winding. For example, tip (0,0), headEnd (1,0) and
        // gorgeEnd (0,1) give Qz 1, so the sign is +1.
        double sideBreakGorge = Math.Sign(Qz(tip, headEnd, gorgeEnd));
        double sideBreakTip = Math.Sign(Qz(tip, gorgeEnd, headEnd));
        double sideGorgeTip = Math.Sign(Qz(headEnd, gorgeEnd, tip));
        // A zero sign means the three guide points are collinear in UV, so there is no area to
        // clip to.
        if (sideBreakGorge == 0 || sideBreakTip == 0 || sideGorgeTip == 0)
        {
            return null;
        }

        var pos = new List<Vec3>();
        var tris = new List<int[]>();
        var fold = new List<double>();
        var hostTri = new List<int>();
        var hw0 = new List<double>();
        var hw1 = new List<double>();
        var hw2 = new List<double>();
        // Maps a position rounded to a 1e-6 grid to a welded vertex id, so corners shared by
        // neighbouring triangles become one vertex.
        var weld = new Dictionary<(long, long, long), int>();

        for (int t = 0; t < panel.Triangles.Length; t++)
        {
            int[] tri = panel.Triangles[t];
            // Each corner carries its UV, its panel position and its barycentric weights in
            // triangle t. A corner starts with a unit weight on itself, so clipped points keep
            // weights in their own triangle.
            var corners = new List<(double, double, Vec3 p, double, double, double)>
            {
                (panelUv.U[tri[0]], panelUv.V[tri[0]], panel.Vertices[tri[0]], 1, 0, 0),
                (panelUv.U[tri[1]], panelUv.V[tri[1]], panel.Vertices[tri[1]], 0, 1, 0),
                (panelUv.U[tri[2]], panelUv.V[tri[2]], panel.Vertices[tri[2]], 0, 0, 1)
            };

            // 3本の辺に沿って3回クリップする
            foreach (((double, double) a, (double, double) b, double side) in new[]
            {
                (tip, headEnd, sideBreakGorge),
                (tip, gorgeEnd, sideBreakTip),
                (headEnd, gorgeEnd, sideGorgeTip)
            })
            {
                // Once a clip has removed the whole polygon, the remaining edges have nothing to
                // cut.
                if (corners.Count == 0)
                {
                    break;
                }
                var clipped = new List<(double, double, Vec3 p, double, double, double)>(corners.Count + 2);
                for (int k = 0; k < corners.Count; k++)
                {
                    (double, double, Vec3 p, double, double, double) current = corners[k];
                    (double, double, Vec3 p, double, double, double) nexts = corners[(k + 1) % corners.Count];
                    // Positive or zero means the point is inside the edge or on it, so points on
                    // the edge are kept.
                    double dc = Qz(a, b, (current.Item1, current.Item2)) * side;
                    double dn = Qz(a, b, (nexts.Item1, nexts.Item2)) * side;
                    if (dc >= 0)
                    {
                        clipped.Add(current);
                    }
                    // This edge of the polygon crosses the clip line, so the crossing point is
                    // added.
                    if (dc >= 0 != dn >= 0)
                    {
                        // The signs differ, so dc - dn is not zero. For dc 2 and dn -1, s is 2/3,
                        // and UV, position and weights are all interpolated by that same fraction.
                        double s = dc / (dc - dn);
                        clipped.Add((
                            current.Item1 + (nexts.Item1 - current.Item1) * s,
                            current.Item2 + (nexts.Item2 - current.Item2) * s,
                            new Vec3(
                                current.p.X + (nexts.p.X - current.p.X) * s,
                                current.p.Y + (nexts.p.Y - current.p.Y) * s,
                                current.p.Z + (nexts.p.Z - current.p.Z) * s),
                            current.Item4 + (nexts.Item4 - current.Item4) * s,
                            current.Item5 + (nexts.Item5 - current.Item5) * s,
                            current.Item6 + (nexts.Item6 - current.Item6) * s));
                    }
                }
                // Clipping a convex polygon by a half-plane gives another convex polygon, with at
                // most one extra corner per clip.
                corners = clipped;
            }

            // Fewer than three corners left means this triangle lies outside the lapel, or touches
            // it only at a point or along an edge.
            if (corners.Count < 3)
            {
                continue;
            }

            var ids = new int[corners.Count];
            for (int k = 0; k < corners.Count; k++)
            {
                // Weld calls the callback only when it creates a vertex, and it calls it
                // synchronously. A vertex shared by several triangles therefore keeps the host
                // triangle and weights of the first triangle that produced it.
                int id = Weld(weld, pos, corners[k].p, () =>
                {
                    hostTri.Add(t);
                    hw0.Add(corners[k].Item4);
                    hw1.Add(corners[k].Item5);
                    hw2.Add(corners[k].Item6);
                    // Fold is the UV distance from the break–gorge line: the cross product divided
                    // by the line's length, which is kept from being zero. For break (0,0), gorge
                    // (2,0) and point (1,0.5), it is 1/2 = 0.5.
                    double fd = Math.Abs(Qz(break_, gorge, (corners[k].Item1, corners[k].Item2)))
                        / Math.Max(1e-9, Math.Sqrt(
                            (gorge.Item1 - break_.Item1) * (gorge.Item1 - break_.Item1)
                            + (gorge.Item2 - break_.Item2) * (gorge.Item2 - break_.Item2)));
                    fold.Add(fd);
                });
                ids[k] = id;
            }
            // Builds a fan from corner 0, which works because the clipped polygon is convex.
            // Triangles whose corners were welded together are skipped.
            for (int k = 1; k + 1 < corners.Count; k++)
            {
                if (ids[0] != ids[k] && ids[k] != ids[k + 1] && ids[k + 1] != ids[0])
                {
                    tris.Add(new[] { ids[0], ids[k], ids[k + 1] });
                }
            }
        }

        // Nothing of the panel fell inside the guide triangle, so Build uses the shape's own mesh.
        if (tris.Count == 0)
        {
            return null;
        }
        return (pos.ToArray(), tris.ToArray(), fold.ToArray(), hostTri.ToArray(), hw0.ToArray(), hw1.ToArray(), hw2.ToArray());
    }

    private static int Weld(
        Dictionary<(long, long, long), int> map, List<Vec3> pos, Vec3 p, Action onNew)
    {
        const double eps = 1e-6;
        // Positions are scaled to grid cells of size eps. For example, X 0.0000014 goes to cell 1
        // and X 0.0000016 goes to cell 2.
        long kx = (long)Math.Round(p.X / eps);
        long ky = (long)Math.Round(p.Y / eps);
        long kz = (long)Math.Round(p.Z / eps);
        // Points less than eps apart can round into neighbouring cells, as in that example, so all
        // 27 surrounding cells are searched before the distance check.
        for (long dx = -1; dx <= 1; dx++)
        {
            for (long dy = -1; dy <= 1; dy++)
            {
                for (long dz = -1; dz <= 1; dz++)
                {
                    if (map.TryGetValue((kx + dx, ky + dy, kz + dz), out int found)
                        && (pos[found] - p).Length() < eps)
                    {
                        return found;
                    }
                }
            }
        }
        // The new vertex takes the next index, and the callback fills the parallel lists so they
        // stay the same length as pos.
        int id = pos.Count;
        pos.Add(p);
        onNew();
        map[(kx, ky, kz)] = id;
        return id;
    }

    /// <summary>
    /// 点qを三角形平面へ投影し、重心座標をクランプした点とそのウェイトを返す。
    /// 面積が0に近い三角形は頂点aを返す。
    /// </summary>
    private static (Vec3 p, double b0, double b1, double b2) Bary(
        Vec3 a, Vec3 b, Vec3 c, Vec3 q)
    {
        // Solves for the weights of b and c on the triangle's plane from dot products of the edge
        // vectors, which projects q onto the plane.
        Vec3 ab = b - a, ac = c - a, ap = q - a;
        double d00 = ab.X * ab.X + ab.Y * ab.Y + ab.Z * ab.Z;
        double d01 = ab.X * ac.X + ab.Y * ac.Y + ab.Z * ac.Z;
        double d11 = ac.X * ac.X + ac.Y * ac.Y + ac.Z * ac.Z;
        double d20 = ap.X * ab.X + ap.Y * ab.Y + ap.Z * ab.Z;
        double d21 = ap.X * ac.X + ap.Y * ac.Y + ap.Z * ac.Z;
        double denom = d00 * d11 - d01 * d01;
        // A zero-area triangle has no valid weights, so all the weight goes to a.
        if (Math.Abs(denom) < 1e-18)
        {
            return (a, 1, 0, 0);
        }
        // Each weight is clamped to 0..1, and a sum above 1 is scaled back. For v 0.8 and w 0.6
        // the sum is 1.4, giving v about 0.571, w about 0.429 and a weight of 0 for a.
        double v = Math.Clamp((d11 * d20 - d01 * d21) / denom, 0, 1);
        double w = Math.Clamp((d00 * d21 - d01 * d20) / denom, 0, 1);
        if (v + w > 1)
        {
            double s = v + w;
            v /= s; w /= s;
        }
        return (new Vec3(a.X + ab.X * v + ac.X * w, a.Y + ab.Y * v + ac.Y * w, a.Z + ab.Z * v + ac.Z * w), 1 - v - w, v, w);
    }


    private static Vec3 Add(Vec3 a, Vec3 d, double t) => new Vec3(a.X + d.X * t, a.Y + d.Y * t, a.Z + d.Z * t);

    /// <summary>
    /// Finds the capsule axis segment closest to p and returns the unit direction from that segment
    /// to p. Capsule radii are ignored. With no capsules it returns +Y, and when p lies on the
    /// nearest axis it keeps the previous normal.
    /// </summary>
    private static Vec3 Outward((Vec3 A, Vec3 B, double R)[] capsules, Vec3 p)
    {
        double bestDepth = double.MaxValue;
        var normal = new Vec3(0, 1, 0);
        foreach ((Vec3 a, Vec3 b, _) in capsules)
        {
            Vec3 d = b - a;
            double d2 = d.Dot(d);
            // Clamping t keeps the closest point on the segment between A and B. A zero-length
            // capsule uses A.
            double t = d2 > 1e-12 ? Math.Clamp((p - a).Dot(d) / d2, 0, 1) : 0;
            Vec3 c = Add(a, d, t);
            Vec3 offset = p - c;
            double depth = offset.Length();
            if (depth < bestDepth)
            {
                bestDepth = depth;
                normal = depth > 1e-9 ? offset.Normalized() : normal;
            }
        }
        return normal;
    }

    /// <summary>
    /// Finds the point of the triangle closest to p by testing which region p falls in: each
    /// vertex, then edge ab, edge ac, edge bc, and otherwise the face. The returned weights always
    /// sum to 1.
    /// </summary>
    private static (Vec3 pos, double b0, double b1, double b2) ClosestOnTriangle(Vec3 p, Vec3 a, Vec3 b, Vec3 c)
    {
        Vec3 ab = b - a;
        Vec3 ac = c - a;
        Vec3 ap = p - a;
        double d1 = ab.Dot(ap);
        double d2 = ac.Dot(ap);
        // p lies behind a along both edges, so a is the closest point.
        if (d1 <= 0 && d2 <= 0)
        {
            return (a, 1, 0, 0);
        }

        Vec3 bp = p - b;
        double d3 = ab.Dot(bp);
        double d4 = ac.Dot(bp);
        // p lies beyond b along ab and is not closer toward c, so b is the closest point.
        if (d3 >= 0 && d4 <= d3)
        {
            return (b, 0, 1, 0);
        }

        double vc = d1 * d4 - d3 * d2;
        Vec3 cp;
        double d5, d6, vb, va, den, v;
        // p projects onto edge ab. v is the fraction along ab, so the weight of c is 0.
        if (vc <= 0 && d1 >= 0 && d3 <= 0)
        {
            v = d1 / (d1 - d3);
            return (Add(a, ab, v), 1 - v, v, 0);
        }

        cp = p - c;
        d5 = ab.Dot(cp);
        d6 = ac.Dot(cp);
        // p lies beyond c, so c is the closest point.
        if (d6 >= 0 && d5 <= d6)
        {
            return (c, 0, 0, 1);
        }

        vb = d5 * d2 - d1 * d6;
        // p projects onto edge ac, so the weight of b is 0.
        if (vb <= 0 && d2 >= 0 && d6 <= 0)
        {
            v = d2 / (d2 - d6);
            return (Add(a, ac, v), 1 - v, 0, v);
        }

        va = d3 * d6 - d5 * d4;
        // p projects onto edge bc. v is the fraction from b to c, so the weight of a is 0.
        if (va <= 0 && d4 - d3 >= 0 && d5 - d6 >= 0)
        {
            v = (d4 - d3) / (d4 - d3 + d5 - d6);
            return (Add(b, c - b, v), 0, 1 - v, v);
        }

        // p projects inside the face. The area terms va, vb and vc, divided by their sum, give the
        // weights.
        den = 1 / (va + vb + vc);
        v = vb * den;
        double w = vc * den;
        return (Add(Add(a, ab, v), ac, w), 1 - v - w, v, w);
    }

    /// <summary>(a->b)に対する点pの向き(2次元の外積)。</summary>
    internal static double Qz((double U, double V) a, (double U, double V) b, (double U, double V) p) =>
        (b.U - a.U) * (p.V - a.V) - (b.V - a.V) * (p.U - a.U);

}
