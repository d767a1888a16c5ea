/*
 * Fits a flat pattern piece into a garment panel's UV layout and ties each pattern vertex to a
 * panel triangle so the patch follows the garment as it deforms. Build first scales and rotates
 * the pattern about a placement point until the measured local 3D-to-UV similarity stops changing.
 * It then locates every placed vertex in the panel UV, stores garment vertex indices, barycentric
 * weights and a signed lift, and fixes the triangle winding to face away from the body. Resolve
 * later replays those weights against any current vertex array, so only Build needs the UV search.
 */
namespace NorroRia.Pattern;

/// <summary>
/// 当て布を、設計図から外さない"貼り付け情報"に焼き込む。
///
/// <para>型紙を身頃の UV 上で局所の相似変換 (倍率と回転) に合わせて置き、各頂点を
/// 身頃の三角形と重心座標で結びつける。</para>
///
/// <para>結びつけは身頃の変形で変わらないので、呼吸のアニメーションでは
/// <see cref="Resolve"/> で現在の身頃から頂点位置を求め直すだけでよい。</para>
/// </summary>
public static class AppliqueBuilder
{
    /// <summary>
    /// 当て布を身頃から<b>どれだけ離して載せるか</b>の既定値 (m)。
    /// </summary>
    public const double DefaultLiftM = 0.002;

    /// <summary>
    /// 当て布を身頃パネルに焼き込む。型紙を身頃の UV に合わせて置き、各頂点の
    /// 身頃三角形・重み・浮かせ量を求める。
    /// </summary>
    public static AppliquePatch Build(WeldedGarment garment, GarmentPanelGeometry panel, LscmResult panelUv, PatternPiece piece, double liftM = DefaultLiftM)
    {
        // Empty input is rejected up front, because the later Min/Max, Average and triangle scans
        // have nothing to work on.
        if (piece.U.Length == 0 || piece.Triangles.Length == 0)
            throw new ArgumentException($"当て布 {piece.Id} の型紙が空です。", nameof(piece));
        if (panel.Triangles.Length == 0)
            throw new ArgumentException($"身頃パネル {panel.Id} に三角形がありません。", nameof(panel));

        // The per-vertex arrays are parallel, and index i refers to pattern vertex i throughout.
        int n = piece.U.Length;
        var a0 = new int[n];
        var a1 = new int[n];
        var a2 = new int[n];
        var w0 = new double[n];
        var w1 = new double[n];
        var w2 = new double[n];
        var lift = new double[n];
        var onSurface = new Vec3[n];
        // These count vertices that fell outside the panel UV and were snapped to the nearest
        // edge, and record the largest UV distance they moved.
        int clamped = 0;
        double maxClamp = 0;

        // The returned u and v are the pattern coordinates already scaled and rotated into panel
        // UV space.
        var (u, v, localScale, localRotationDeg) = FitFootprint(panel, panelUv, piece);

        for (int i = 0; i < n; i++)
        {
            var loc = LocateInPanel(panel, panelUv, u[i], v[i]);
            var tri = loc.Tri;
            // A positive distance means no panel triangle contained the point, so the weights
            // describe the closest point on an edge instead.
            if (loc.Distance > 0)
            {
                clamped++;
                maxClamp = Math.Max(maxClamp, loc.Distance);
            }

            // Panel triangles use panel-local indices, and LocalToPhysics turns them into garment
            // vertex indices. The anchors can therefore be replayed in Resolve against the whole
            // garment's vertex array.
            int la = panel.LocalToPhysics[tri[0]];
            int lb = panel.LocalToPhysics[tri[1]];
            int lc = panel.LocalToPhysics[tri[2]];
            a0[i] = la;
            a1[i] = lb;
            a2[i] = lc;
            w0[i] = loc.W0;
            w1[i] = loc.W1;
            w2[i] = loc.W2;

            var pA = garment.Vertices[la];
            var pB = garment.Vertices[lb];
            var pC = garment.Vertices[lc];
            // This is the unlifted surface position at build time. It feeds only the winding check
            // and the achieved-scale measurement.
            onSurface[i] = new Vec3(
                pA.X * loc.W0 + pB.X * loc.W1 + pC.X * loc.W2,
                pA.Y * loc.W0 + pB.Y * loc.W1 + pC.Y * loc.W2,
                pA.Z * loc.W0 + pB.Z * loc.W1 + pC.Z * loc.W2);

            // 身頃を体の外側へずらす向き。法線の向きだけで決めると、身頃の裏側で
            // 当て布が身頃の中に潜るので、カプセルの軸からの外向きと比べて決める
            var normal = (pB - pA).Cross(pC - pA);
            var centroid = new Vec3(
                (pA.X + pB.X + pC.X) / 3, (pA.Y + pB.Y + pC.Y) / 3, (pA.Z + pB.Z + pC.Z) / 3);
            // Only the sign is stored. For example, with liftM 0.002, a triangle whose normal
            // points away from the nearest capsule axis gets 0.002, and one facing the axis gets
            // -0.002, so normal×lift always points outward.
            lift[i] = normal.Dot(OutwardFromBody(garment.BodyCapsules, centroid)) >= 0 ? liftM : -liftM;
        }

        // Orientation is judged on the unlifted positions, since lift never changes which way a
        // face points.
        var orientedTriangles = OrientOutward(garment, piece.Triangles, onSurface);

        // The pattern coordinates are cloned, so later edits to the piece do not alter the stored
        // patch.
        return new AppliquePatch(
            piece.Id, orientedTriangles, a0, a1, a2, w0, w1, w2, lift,
            (double[])piece.U.Clone(), (double[])piece.V.Clone(),
            clamped, maxClamp,
            localScale, localRotationDeg,
            MeasureAchievedScale(piece, onSurface));
    }

    /// <summary>
    /// 現在の身頃から当て布の頂点位置を求める。浮かせ量には
    /// <paramref name="liftScale"/> をかける。
    /// </summary>
    public static void Resolve(AppliquePatch patch, Vec3[] vertices, double liftScale, Vec3[] destination)
    {
        // Only the first PatternU.Length slots of destination are written, so a larger buffer is
        // allowed.
        if (destination.Length < patch.PatternU.Length)
            throw new ArgumentException("出力バッファが当て布の頂点数より小さいです。", nameof(destination));
        for (int i = 0; i < patch.PatternU.Length; i++)
        {
            var pA = vertices[patch.Anchor0[i]];
            var pB = vertices[patch.Anchor1[i]];
            var pC = vertices[patch.Anchor2[i]];
            var onSurface = new Vec3(
                pA.X * patch.W0[i] + pB.X * patch.W1[i] + pC.X * patch.W2[i],
                pA.Y * patch.W0[i] + pB.Y * patch.W1[i] + pC.Y * patch.W2[i],
                pA.Z * patch.W0[i] + pB.Z * patch.W1[i] + pC.Z * patch.W2[i]);
            // The normal is recomputed from the current triangle, and the stored sign keeps the
            // offset on the outward side even as the surface moves. For example, a LiftM of 0.002
            // with liftScale 0.5 gives a 1 mm offset.
            var normal = (pB - pA).Cross(pC - pA).Normalized();
            double lift = patch.LiftM[i] * liftScale;
            destination[i] = new Vec3(onSurface.X + normal.X * lift, onSurface.Y + normal.Y * lift, onSurface.Z + normal.Z * lift);
        }
    }

    private static (double[] U, double[] V, double Scale, double AngleDeg) FitFootprint(GarmentPanelGeometry panel, LscmResult panelUv, PatternPiece piece)
    {
        int count = piece.U.Length;
        // The placement anchor stays fixed under Apply, so it is both a pattern coordinate and the
        // UV spot the pattern lands on. Without a "placement" entry, the vertex mean is used.
        double anchorU = piece.UvAnchors != null && piece.UvAnchors.TryGetValue("placement", out var slot)
            ? slot.Item1
            : piece.U.Average();
        double anchorV = piece.UvAnchors != null && piece.UvAnchors.TryGetValue("placement", out var slot2)
            ? slot2.Item2
            : piece.V.Average();

        var u = new double[count];
        var v = new double[count];
        double localScale = 1;
        double localAngle = 0;
        // 置いた範囲で測った局所の相似変換 (倍率と回転) が落ち着くまで、最大 6 回
        // 置き直す。
        for (int pass = 0; pass < 6; pass++)
        {
            // Each pass re-measures the similarity over the area covered by the last placement,
            // because a new scale changes which panel triangles are covered.
            Apply(piece, anchorU, anchorV, localScale, localAngle, u, v);
            var (scale, angle) = MeasureLocalSimilarity(panel, panelUv, u, v);
            // The loop stops once both coefficients change by less than 1e-5, or after six passes
            // even if they have not settled.
            bool settled = Math.Abs(scale - localScale) < 1e-5 && Math.Abs(angle - localAngle) < 1e-5;
            localScale = scale;
            localAngle = angle;
            if (settled)
            {
                break;
            }
        }
        // This reapplication is needed because the last measurement updated localScale and
        // localAngle after u and v were last written.
        Apply(piece, anchorU, anchorV, localScale, localAngle, u, v);
        // localScale and localAngle are the a and b of the matrix [[a,-b],[b,a]], so their
        // magnitude is the UV-per-metre factor. For example, a=0.6 and b=0.8 give a reported scale
        // of 1 and an angle of atan2(0.8,0.6)≈53.13°, while a=2 and b=0 give a scale of 0.5 and an
        // angle of 0.
        double largest = Math.Sqrt(localScale * localScale + localAngle * localAngle);
        return (u, v, largest > 1e-12 ? 1 / largest : 1, Math.Atan2(localAngle, localScale) * 180 / Math.PI);
    }

    private static void Apply(PatternPiece piece, double anchorU, double anchorV, double localScale, double localAngle, double[] u, double[] v)
    {
        for (int i = 0; i < piece.U.Length; i++)
        {
            double rx = piece.U[i] - anchorU;
            double ry = piece.V[i] - anchorV;
            // This rotates and scales the offset from the anchor by the matrix
            // [[localScale,-localAngle],[localAngle,localScale]].
            u[i] = anchorU + localScale * rx - localAngle * ry;
            v[i] = anchorV + localAngle * rx + localScale * ry;
        }
    }

    /// <summary>
    /// 型紙の範囲にある身頃三角形から、立体から UV への局所の相似変換を
    /// 面積重みの平均で求める。
    /// </summary>
    private static (double Scale, double AngleDeg) MeasureLocalSimilarity(
        GarmentPanelGeometry panel, LscmResult panelUv, double[] u, double[] v)
    {
        // The bounding box of the current placement chooses which panel triangles take part. A
        // triangle counts when the mean of its UV corners lies inside the box.
        double localMinU = u.Min();
        double localMaxU = u.Max();
        double localMinV = v.Min();
        double localMaxV = v.Max();
        double sumA = 0, sumB = 0, sumMirrorA = 0, sumMirrorB = 0, wsum = 0;

        void Accumulate(int[] tri)
        {
            var p0 = panel.Vertices[tri[0]];
            var e1 = panel.Vertices[tri[1]] - p0;
            var e2 = panel.Vertices[tri[2]] - p0;
            var cross = e1.Cross(e2);
            // area is the length of the cross product, which is twice the triangle area.
            // Degenerate triangles are skipped.
            double area = cross.Length();
            if (area < 1e-15)
            {
                return;
            }
            cross = new Vec3(cross.X / area, cross.Y / area, cross.Z / area);

            // 三角形の面内の2D軸。Z 軸を面に投影した向きを基準にする
            var t = new Vec3(-cross.Z * cross.X, -cross.Z * cross.Y, 1 - cross.Z * cross.Z);
            // len equals sqrt(1-nz²). Below 0.2, the normal lies within about 11.5° of Z, and the
            // projected axis would be too short to be stable.
            double len = t.Length();
            if (len < 0.2)
            {
                return; // 法線が Z 軸に近く、軸が不安定
            }
            t = new Vec3(t.X / len, t.Y / len, t.Z / len);
            var bTan = cross.Cross(t);

            // The two edges are expressed in the face's 2D frame, with x along bTan and y along t.
            double x1 = e1.Dot(bTan), y1 = e1.Dot(t);
            double x2 = e2.Dot(bTan), y2 = e2.Dot(t);
            double det = x1 * y2 - x2 * y1;
            if (Math.Abs(det) < 1e-18)
            {
                return;
            }
            double du1 = panelUv.U[tri[1]] - panelUv.U[tri[0]];
            double dv1 = panelUv.V[tri[1]] - panelUv.V[tri[0]];
            double du2 = panelUv.U[tri[2]] - panelUv.U[tri[0]];
            double dv2 = panelUv.V[tri[2]] - panelUv.V[tri[0]];
            // Solving the 2×2 system gives the Jacobian [[a,b],[c,d]] that maps face-plane offsets
            // to UV offsets.
            double a = (du1 * y2 - du2 * y1) / det;
            double b = (-du1 * x2 + du2 * x1) / det;
            double c = (dv1 * y2 - dv2 * y1) / det;
            double d = (-dv1 * x2 + dv2 * x1) / det;
            // The weight favours large triangles and down-weights faces that are close to facing
            // Z.
            double w = area * len;
            // (a+d)/2 and (c-b)/2 are the closest rotation-plus-scale to the Jacobian. The mirror
            // sums fit the reflected form.
            sumA += w * (a + d) / 2;
            sumB += w * (c - b) / 2;
            // 鏡像もフィットしておき、呼ぶ側で強く効く方を選ぶ
            sumMirrorA += w * -(a - d) / 2;
            sumMirrorB += w * -(c + b) / 2;
            wsum += w;
        }
        foreach (var tri in panel.Triangles)
        {
            double medianU = (panelUv.U[tri[0]] + panelUv.U[tri[1]] + panelUv.U[tri[2]]) / 3;
            double medianV = (panelUv.V[tri[0]] + panelUv.V[tri[1]] + panelUv.V[tri[2]]) / 3;
            if (medianU < localMinU || medianU > localMaxU || medianV < localMinV || medianV > localMaxV)
            {
                continue;
            }
            Accumulate(tri);
        }
        if (wsum <= 0)
        {
            // 範囲に重心の入る三角形が無いときは、中心に最も近い三角形だけで求める
            Accumulate(LocateInPanel(panel, panelUv, (localMinU + localMaxU) / 2, (localMinV + localMaxV) / 2).Tri);
        }
        // If no triangle contributes, even through the fallback, the identity (1, 0) is returned
        // and the pattern is placed unscaled.
        if (wsum <= 0)
        {
            return (1, 0);
        }
        double sA = sumA / wsum, sB = sumB / wsum, mA = sumMirrorA / wsum, mB = sumMirrorB / wsum;
        // The fit with the larger magnitude wins, and a tie goes to the unmirrored pair. Either
        // pair is returned as the a and b used by Apply.
        return sA * sA + sB * sB >= mA * mA + mB * mB ? (sA, sB) : (mA, mB);
    }

    /// <summary>
    /// Averages the ratio of 3D edge length to pattern edge length. Edges shared by two triangles
    /// are counted twice. For example, a 0.01 pattern edge that becomes 0.0102 on the surface
    /// contributes 1.02.
    /// </summary>
    private static double MeasureAchievedScale(PatternPiece piece, Vec3[] resolved)
    {
        double sum = 0;
        int count = 0;
        foreach (var tri in piece.Triangles)
            for (int e = 0; e < 3; e++)
            {
                int i = tri[e];
                int j = tri[(e + 1) % 3];
                double du = piece.U[i] - piece.U[j];
                double dv = piece.V[i] - piece.V[j];
                double p0 = Math.Sqrt(du * du + dv * dv);
                // Pattern edges shorter than 1e-6 are skipped to avoid dividing by near zero. If
                // every edge is skipped, the result is 1.
                if (p0 < 1e-6)
                    continue;
                sum += (resolved[i] - resolved[j]).Length() / p0;
                count++;
            }
        return count > 0 ? sum / count : 1;
    }

    /// <summary>
    /// Scans the triangles linearly and returns the first UV triangle that contains the point,
    /// edges included. A point on a shared edge therefore goes to the earlier triangle.
    /// </summary>
    private static (int[] Tri, double W0, double W1, double W2, double Distance) LocateInPanel(
        GarmentPanelGeometry panel, LscmResult uv, double u, double v)
    {
        int[]? bestTri = null;
        double bestW0 = 0, bestW1 = 0, bestW2 = 0;
        double bestDist = double.MaxValue;
        foreach (var tri in panel.Triangles)
        {
            double u0 = uv.U[tri[0]], v0 = uv.V[tri[0]];
            double u1 = uv.U[tri[1]], v1 = uv.V[tri[1]];
            double u2 = uv.U[tri[2]], v2 = uv.V[tri[2]];
            // d is twice the signed UV area. Zero-area UV triangles are skipped, and if all
            // triangles are skipped the method throws.
            double d = (v1 - v2) * (u0 - u2) + (u2 - u1) * (v0 - v2);
            if (Math.Abs(d) < 1e-15)
                continue;
            double a = ((v1 - v2) * (u - u2) + (u2 - u1) * (v - v2)) / d;
            double b = ((v2 - v0) * (u - u2) + (u0 - u2) * (v - v2)) / d;
            double c = 1 - a - b;
            // The weights a, b and c belong to tri[0], tri[1] and tri[2], and a zero distance
            // marks an inside hit.
            if (a >= 0 && b >= 0 && c >= 0)
            {
                return (tri, a, b, c, 0);
            }

            // 三角形の外: 最寄りの辺の上の点を取る
            var (wa, wb, wc, dist) = ClosestPointOnTriangle(u, v, u0, v0, u1, v1, u2, v2);
            if (dist < bestDist)
            {
                bestDist = dist;
                bestTri = tri;
                bestW0 = wa;
                bestW1 = wb;
                bestW2 = wc;
            }
        }
        return bestTri is null
            ? throw new InvalidOperationException("身頃パネルに有効な三角形がありません。")
            : (bestTri, bestW0, bestW1, bestW2, bestDist);
    }

    private static (double W0, double W1, double W2, double Distance) ClosestPointOnTriangle(
        double u, double v, double u0, double v0, double u1, double v1, double u2, double v2)
    {
        double bestDistance = double.MaxValue;
        // The point is projected onto each edge clamped to the segment, and the endpoint weights
        // are (1-s, s) with the opposite corner at 0. For example, edge (0,0)-(1,0) with point
        // (0.25,-0.1) gives weights 0.75 and 0.25 at distance 0.1.
        double bestA = 1, bestB = 0, bestC = 0;
        void Edge(double ax, double ay, double bx, double by, int aIndex, int bIndex)
        {
            double dx = bx - ax, dy = by - ay;
            double len2 = dx * dx + dy * dy;
            double s = len2 > 1e-18 ? Math.Clamp(((u - ax) * dx + (v - ay) * dy) / len2, 0, 1) : 0;
            double px = ax + dx * s, py = ay + dy * s;
            double d = Math.Sqrt((u - px) * (u - px) + (v - py) * (v - py));
            // The >= test keeps the earlier edge on ties.
            if (d >= bestDistance) return;
            bestDistance = d;
            var w = new double[3];
            w[aIndex] = 1 - s;
            w[bIndex] = s;
            bestA = w[0]; bestB = w[1]; bestC = w[2];
        }
        Edge(u0, v0, u1, v1, 0, 1);
        Edge(u1, v1, u2, v2, 1, 2);
        Edge(u2, v2, u0, v0, 2, 0);
        return (bestA, bestB, bestC, bestDistance);
    }

    private static int[][] OrientOutward(WeldedGarment garment, int[][] triangles, Vec3[] resolved)
    {
        int outward = 0, inward = 0;
        foreach (var tri in triangles)
        {
            var a = resolved[tri[0]];
            var b = resolved[tri[1]];
            var c = resolved[tri[2]];
            var normal = (b - a).Cross(c - a);
            var centroid = new Vec3((a.X + b.X + c.X) / 3, (a.Y + b.Y + c.Y) / 3, (a.Z + b.Z + c.Z) / 3);
            if (normal.Dot(OutwardFromBody(garment.BodyCapsules, centroid)) >= 0)
            {
                outward++;
            }
            else
            {
                inward++;
            }
        }
        // Each triangle votes by comparing its normal with the outward direction. Winding is
        // reversed for all triangles only when inward votes strictly outnumber outward ones, so a
        // tie keeps the given order.
        bool flip = inward > outward;
        var result = new int[triangles.Length][];
        for (int i = 0; i < triangles.Length; i++)
        {
            var tri = triangles[i];
            // Fresh arrays are always built, so the patch never shares triangle arrays with the
            // piece.
            result[i] = flip ? new[] { tri[0], tri[2], tri[1] } : new[] { tri[0], tri[1], tri[2] };
        }
        return result;
    }

    /// <summary>
    /// 外側の方向。いちばん近い体カプセルの軸から点へ向かうベクトルを返す。<br/>
    /// 身頃は厚さのない曲面なので、面の法線だけでは外側を決められない。
    /// </summary>
    private static Vec3 OutwardFromBody((Vec3 A, Vec3 B, double Radius)[] capsules, Vec3 point)
    {
        var best = new Vec3(0, 0, 0);
        double bestRho = double.MaxValue;
        foreach (var (a, b, radius) in capsules)
        {
            var seg = b - a;
            double seg2 = seg.Dot(seg);
            // Distance is measured to the capsule's axis segment, and the radius does not enter.
            // Only the sign of a dot product with the returned vector is used, so it is not
            // normalized.
            double t = seg2 > 1e-18 ? Math.Clamp((point - a).Dot(seg) / seg2, 0, 1) : 0;
            var proj = new Vec3(a.X + seg.X * t, a.Y + seg.Y * t, a.Z + seg.Z * t);
            var offset = point - proj;
            double rho = offset.Length();
            if (rho < bestRho)
            {
                bestRho = rho;
                best = offset;
            }
        }
        // This throws when there are no capsules or when the point lies within 1e-9 of the nearest
        // axis, since no outward direction exists in either case.
        if (bestRho < double.MaxValue && bestRho > 1e-9)
        {
            return best;
        }
        throw new InvalidOperationException("体衝突カプセルが無いため、当て布を身頃のどちら側へ浮かせるか決められません。");
    }
}
