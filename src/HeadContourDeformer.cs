/*
 * Bends a head mesh so it follows displacements placed on an outer contour ring, and estimates how
 * far the ear top should be raised from facial landmarks. Apply welds coincident corners into
 * shared vertices and asks ShiftAt for one displacement per vertex. It moves every corner of that
 * vertex by the same amount, corrects normals from area-weighted face normals, and measures
 * flipped faces and edge stretch. The ear helpers are separate: EarTopTargetY finds a target
 * height from landmarks, and EarRaiseEstimateCm compares it with an estimate taken from the head
 * top. Two environment variables can tune or disable this.
 */
namespace NorroRia;

/// <summary>
/// 外周フレームの輪に乗せた変位を、近くにある頭の表面の頂点へ距離に応じて減衰させながら移し、
/// 外周と頭の表面のあいだに段差ができないようにする。
/// </summary>
public static class HeadContourDeformer
{
    /// <summary>耳の付け根の位置のオフセット（cm）。</summary>
    public static readonly System.Numerics.Vector3 EarRootOffsetCm = new(6.65f, -13.66f, 0.38f);

    /// <summary>外周の点から頂点までの距離が <c>RadiusCm</c> を超えていたら動かさない。</summary>
    public sealed record Options(float RadiusCm = 5.0f, float WeldToleranceCm = 0.001f);

    /// <summary>まぶたの上側の線のランドマーク。</summary>
    public static readonly int[] UpperLidLandmarks = [159, 386];

    /// <summary>眉尻のランドマーク。</summary>
    public static readonly int[] BrowTailLandmarks = [70, 300];

    /// <summary>まぶたの上の線を上げるときの基準点 t。0 でまぶたの上の線そのまま、1 で眉尻の線。</summary>
    public static float EarTopTargetT
    {
        get
        {
            // Parsing uses the invariant culture, so "0.5" always means one half. A missing or
            // unparsable value gives 0, which keeps the target on the upper-lid line.
            return float.TryParse(System.Environment.GetEnvironmentVariable("ATOI_EAR_TOP_T"), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : 0f;
        }
    }

    /// <summary>環境変数が "0" のときだけ無効になる。</summary>
    public static bool EarRaiseOn
    {
        get
        {
            // An unset variable or any text other than exactly "0" leaves the raise enabled.
            return System.Environment.GetEnvironmentVariable("ATOI_EAR_RAISE") != "0";
        }
    }

    /// <summary>
    /// まぶたの上の線と眉尻の線の平均の高さを <see cref="EarTopTargetT"/> で補間した y。
    /// ランドマークが一つでも取れなければ null。
    /// </summary>
    public static float? EarTopTargetY(Func<int, System.Numerics.Vector3?> landmark)
    {
        // Each Y is divided by the array length as it is added, so the sum ends as the mean. The
        // first missing landmark returns null at once, so a partial average is never used.
        var lidY = 0f;
        foreach (var i in UpperLidLandmarks)
        {
            var p = landmark(i);
            if (p is not { } pi)
            {
                return null;
            }

            lidY += pi.Y / UpperLidLandmarks.Length;
        }

        var browY = 0f;
        foreach (var i in BrowTailLandmarks)
        {
            var p = landmark(i);
            if (p is not { } pi)
            {
                return null;
            }

            browY += pi.Y / BrowTailLandmarks.Length;
        }

        // Linear interpolation between the two means: with lidY 2, browY 4 and t 0.5 the result is
        // 3. A t above 1 or below 0 extrapolates past either line.
        return lidY + (EarTopTargetT * (browY - lidY));
    }

    /// <summary>
    /// 顔の三角形の角の位置から、ランドマーク番号ごとに同じ番号を持つ角の平均位置を求めて基準点を決める。
    /// 位置の数が三角形の角の数と合わなければ null。
    /// </summary>
    public static float? EarTopTargetY(float[] facePositions)
    {
        // facePositions holds three floats per triangle corner, in the same order as
        // TriangleIndices. The length test compares the number of corners, not the number of
        // landmarks.
        var tri = FaceMeshTopology.TriangleIndices.ToArray();
        if (facePositions.Length / 3 != tri.Length)
        {
            return null;
        }

        // The callback averages every corner that carries landmark number l, because a landmark
        // shared by several triangles appears once per corner. Each lookup scans the whole corner
        // list.
        return EarTopTargetY(l =>
        {
            var sum = System.Numerics.Vector3.Zero;
            var count = 0;
            for (var c = 0; c < tri.Length; c++)
            {
                if (tri[c] == l)
                {
                    sum += new System.Numerics.Vector3(
                        facePositions[(c * 3)],
                        facePositions[(c * 3) + 1],
                        facePositions[(c * 3) + 2]
                    );
                    count++;
                }
            }

            // A landmark number that no corner uses yields null, and that makes the whole target
            // null.
            return count > 0 ? sum / count : null;
        });
    }

    /// <summary>頭頂から耳の上端までの高さの差（cm、頭の幅の倍率をかけて使う）。</summary>
    public const float EarTopFromHeadTopCm = -10.52f;

    /// <summary>
    /// 目標の y と、頭頂から見積もった耳の上端の y との差。無効のときや目標が無いときは 0。
    /// </summary>
    public static float EarRaiseEstimateCm(float headTopY, float headWidthScale, float? targetY)
    {
        // Example: headTopY 20, headWidthScale 1 and target 12 give an ear top estimate of 20 -
        // 10.52 = 9.48 and a raise of 2.52. The result is 0 when the raise is disabled or the
        // target is null.
        return EarRaiseOn && targetY is { } t ? t - (headTopY + (EarTopFromHeadTopCm * headWidthScale)) : 0f;
    }

    /// <summary>外周の点の変位を近くの頂点へ移し、法線も変位に合わせて直す。</summary>
    /// <param name="ovalSeed">外周の点（元の位置）。</param>
    /// <param name="ovalShift">各点に乗せる変位。</param>
    public static Result Apply(float[] positions, float[] normals, int[] indices,
        System.Numerics.Vector3[] ovalSeed, System.Numerics.Vector3[] ovalShift, System.Numerics.Vector3? earRootPos, System.Numerics.Vector3? earRootNeg, Options options)
    {
        // The input arrays are only read; the method returns new position and normal arrays in the
        // same per-corner layout.
        if (positions.Length != normals.Length)
        {
            throw new System.ArgumentException("positions と normals の長さが違う。");
        }
        if (ovalSeed.Length != ovalShift.Length)
        {
            throw new System.ArgumentException("外周の点と変位の数が違う。");
        }

        // Each corner is three consecutive floats, and the values in indices refer to these
        // corners.
        var corner = new System.Numerics.Vector3[positions.Length / 3];
        for (var i = 0; i < corner.Length; i++)
        {
            corner[i] = new System.Numerics.Vector3(positions[(i * 3)], positions[(i * 3) + 1], positions[(i * 3) + 2]);
        }

        // (1) 角を格子に量子化して、同じ位置どうしを一つにまとめる。
        var id = new System.Collections.Generic.Dictionary<(long, long, long), int>();
        var cornerToId = new int[corner.Length];
        var ids = new System.Collections.Generic.List<System.Numerics.Vector3>();
        for (var i = 0; i < corner.Length; i++)
        {
            // Corners that round to the same grid cell share one vertex id, so corners split for
            // seams or hard normals move together.
            var key = Quantize(corner[i], options.WeldToleranceCm);
            if (!id.TryGetValue(key, out var v))
            {
                v = ids.Count;
                id[key] = v;
                // The first corner seen in a cell stands for the vertex, and the displacement is
                // evaluated at that position.
                ids.Add(corner[i]);
            }
            cornerToId[i] = v;
        }

        // (2) 位置ごとの変位。
        var shift = new System.Numerics.Vector3[ids.Count];
        var known = new bool[ids.Count];
        var seamCorners = 0;
        for (var v = 0; v < ids.Count; v++)
        {
            // The displacement is computed once per welded vertex, so all of its corners get
            // exactly the same shift and no cracks open.
            var s = ShiftAt(ids[v], ovalSeed, ovalShift, options, out var seam);
            if (s is not null)
            {
                shift[v] = s.Value;
                known[v] = true;
                if (seam)
                {
                    // This counts corners, not vertices: a seam vertex shared by three corners
                    // adds 3. Each seam vertex scans the whole map.
                    seamCorners += cornerToId.Count(c => c == v);
                }
            }
        }

        // (3) 角をずらす。面の並びはそのまま。
        var cornerShifted = (System.Numerics.Vector3[])corner.Clone();
        var movedCorners = 0;
        var maxShift = 0f;
        for (var i = 0; i < corner.Length; i++)
        {
            var v = cornerToId[i];
            if (!known[v])
            {
                continue;
            }
            // Each corner keeps its own original position plus the shared shift; it is not snapped
            // to the representative.
            cornerShifted[i] = corner[i] + shift[v];
            movedCorners++;
            maxShift = System.MathF.Max(maxShift, shift[v].Length());
        }

        // Both normal sets use the same topology and welding, so their difference reflects only
        // the movement.
        var normalBefore = AreaWeightedNormals(corner, cornerToId, ids.Count, indices);
        var normalAfter = AreaWeightedNormals(cornerShifted, cornerToId, ids.Count, indices);

        // (4) 出力。法線には面積重み法線の変化ぶんを足して直す。
        var outPositions = new float[positions.Length];
        var outNormals = new float[normals.Length];
        for (var i = 0; i < corner.Length; i++)
        {
            var p = cornerShifted[i];
            outPositions[(i * 3)] = p.X;
            outPositions[(i * 3) + 1] = p.Y;
            outPositions[(i * 3) + 2] = p.Z;

            var n = new System.Numerics.Vector3(normals[(i * 3)], normals[(i * 3) + 1], normals[(i * 3) + 2]);
            var v = cornerToId[i];
            if (known[v])
            {
                // Only the change in the smoothed normal is added, and the corner's own normal is
                // kept as the base. This keeps per-corner hard-edge normals distinct. Corners
                // whose vertex did not move keep their normal unchanged, even next to moved faces.
                var dn = normalAfter[v] - normalBefore[v];
                var adjusted = n + dn;
                // If the sum nearly cancels to zero, the original normal is kept so that Normalize
                // does not produce NaN.
                if (adjusted.LengthSquared() > 1e-12f)
                {
                    n = System.Numerics.Vector3.Normalize(adjusted);
                }
            }
            outNormals[(i * 3)] = n.X;
            outNormals[(i * 3) + 1] = n.Y;
            outNormals[(i * 3) + 2] = n.Z;
        }

        // (5) 評価（動いた角を含む面の裏返りと、ずらす前と比べた辺の長さの比）。
        var flipped = 0;
        var edgeMin = float.MaxValue;
        var edgeMax = 0f;
        for (var t = 0; t + 2 < indices.Length; t += 3)
        {
            var a = indices[t];
            var b = indices[t + 1];
            var c = indices[t + 2];
            // Only faces that touch at least one moved vertex are measured.
            if (!known[cornerToId[a]] && !known[cornerToId[b]] && !known[cornerToId[c]])
            {
                continue;
            }

            var before = System.Numerics.Vector3.Cross(corner[b] - corner[a], corner[c] - corner[a]);
            var after = System.Numerics.Vector3.Cross(cornerShifted[b] - cornerShifted[a], cornerShifted[c] - cornerShifted[a]);
            // A face counts as flipped when its normal turns more than 90 degrees. Faces that are
            // degenerate before or after the move are not counted.
            if (before.LengthSquared() > 0f && after.LengthSquared() > 0f && System.Numerics.Vector3.Dot(before, after) < 0f)
            {
                flipped++;
            }

            foreach (var (p, q) in new[] { (a, b), (b, c), (c, a) })
            {
                var l0 = System.Numerics.Vector3.Distance(corner[p], corner[q]);
                // Edges of near-zero original length are skipped so the ratio does not blow up.
                if (l0 <= 1e-6f)
                {
                    continue;
                }
                var ratio = System.Numerics.Vector3.Distance(cornerShifted[p], cornerShifted[q]) / l0;
                edgeMin = System.MathF.Min(edgeMin, ratio);
                edgeMax = System.MathF.Max(edgeMax, ratio);
            }
        }
        // When no edge was measured, both ratios are reported as 1 (unchanged).
        if (edgeMin == float.MaxValue)
        {
            edgeMin = 1f;
            edgeMax = 1f;
        }

        // (6) 左右の耳の付け根に乗る変位。
        var earShiftPos = earRootPos is { } ep ? ShiftAt(ep, ovalSeed, ovalShift, options, out _) ?? System.Numerics.Vector3.Zero : System.Numerics.Vector3.Zero;
        var earShiftNeg = earRootNeg is { } en ? ShiftAt(en, ovalSeed, ovalShift, options, out _) ?? System.Numerics.Vector3.Zero : System.Numerics.Vector3.Zero;

        var moved = known.Count(m => m);
        // Lengths are in cm, and multiplying by 10 reports them in mm.
        var summary = $"頭の追従: 継ぎ目 {seamCorners}角、動かした頂点 {moved}（{movedCorners}角、半径 {options.RadiusCm:F0}cm）、最大 {maxShift * 10f:F1}mm、" +
            $"裏返り{flipped}、辺の伸び {edgeMin:F2}〜{edgeMax:F2}倍、耳の付け根のずれ pos {earShiftPos.Length() * 10f:F1}mm／neg {earShiftNeg.Length() * 10f:F1}mm";
        return new Result(outPositions, outNormals, seamCorners, moved, movedCorners, flipped, edgeMin, edgeMax, maxShift * 10f,
            earShiftPos, earShiftNeg, summary);
    }

    /// <summary>
    /// MaxShiftMm is already converted to mm. The ear shifts stay as vectors in cm.
    /// </summary>
    public sealed record Result(
        float[] Positions,
        float[] Normals,
        int SeamCorners,
        int MovedVertices,
        int MovedCorners,
        int FlippedTriangles,
        float EdgeRatioMin,
        float EdgeRatioMax,
        float MaxShiftMm,
        System.Numerics.Vector3 EarShiftPos,
        System.Numerics.Vector3 EarShiftNeg,
        string Summary);

    /// <summary>
    /// 点 p での変位。最も近い外周の点が半径より遠ければ null。その点との距離が溶接の許容以内なら、
    /// その点の変位をそのまま返し <paramref name="isSeam"/> を <c>true</c> にする。
    /// </summary>
    public static System.Numerics.Vector3? ShiftAt(System.Numerics.Vector3 p, System.Numerics.Vector3[] ovalSeed, System.Numerics.Vector3[] ovalShift, Options options, out bool isSeam)
    {
        isSeam = false;
        float nearest = float.MaxValue;
        var nearestIndex = -1;
        // With an empty ring, nearest stays at float.MaxValue, which exceeds any finite radius, so
        // null is returned.
        for (var i = 0; i < ovalSeed.Length; i++)
        {
            var dist = System.Numerics.Vector3.Distance(p, ovalSeed[i]);
            if (dist < nearest)
            {
                nearest = dist;
                nearestIndex = i;
            }
        }
        if (nearest > options.RadiusCm)
        {
            return null;
        }
        // A point lying on the ring takes that point's shift unchanged, which makes the surface
        // meet the ring exactly.
        if (nearest <= options.WeldToleranceCm)
        {
            isSeam = true;
            return ovalShift[nearestIndex];
        }

        var sum = System.Numerics.Vector3.Zero;
        var weightSum = 0f;
        // All ring points contribute, not only those within the radius, so the blended shift
        // changes smoothly along the ring.
        for (var i = 0; i < ovalSeed.Length; i++)
        {
            var d2 = System.Numerics.Vector3.DistanceSquared(p, ovalSeed[i]);
            // The floor keeps a point almost on a ring point from dividing by zero.
            var w = 1f / System.MathF.Max(d2, 1e-8f);
            sum += ovalShift[i] * w;
            weightSum += w;
        }
        var weighted = sum / weightSum;
        // 距離の 2 乗の逆数で重み付けした変位を、最も近い外周の点からの距離に応じて滑らかに減衰させる。
        var falloff = 1f - SmoothStep(nearest / options.RadiusCm);
        // Example with radius 5: nearest 2.5 gives a falloff of 1 - 0.5 = 0.5, and nearest 1 gives
        // 1 - 0.104 = 0.896. At the radius the falloff is 0, so it meets the null cutoff without a
        // step.
        return weighted * falloff;
    }

    private static System.Numerics.Vector3[] AreaWeightedNormals(System.Numerics.Vector3[] corner, int[] cornerToId,
        int idCount, int[] indices)
    {
        var accum = new System.Numerics.Vector3[idCount];
        for (var t = 0; t + 2 < indices.Length; t += 3)
        {
            var a = indices[t];
            var b = indices[t + 1];
            var c = indices[t + 2];
            var cross = System.Numerics.Vector3.Cross(corner[b] - corner[a], corner[c] - corner[a]);
            // The cross product's length is twice the triangle area, so adding the raw cross
            // products weights larger faces more. Adding to welded ids joins split corners into
            // one normal.
            accum[cornerToId[a]] += cross;
            accum[cornerToId[b]] += cross;
            accum[cornerToId[c]] += cross;
        }
        // Vertices with no faces, or whose face normals cancel, keep a zero vector rather than
        // NaN.
        return accum.Select(n => n.LengthSquared() > 0f ? System.Numerics.Vector3.Normalize(n) : n).ToArray();
    }

    private static (long, long, long) Quantize(System.Numerics.Vector3 p, float tolerance)
    {
        // Example: with tolerance 0.001, x = 1.2344 becomes 1234.4, which rounds to cell 1234.
        return ((long)System.MathF.Round(p.X / tolerance), (long)System.MathF.Round(p.Y / tolerance), (long)System.MathF.Round(p.Z / tolerance));
    }

    private static float SmoothStep(float x)
    {
        var clamped = System.Math.Clamp(x, 0f, 1f);
        // This is 3x² − 2x³: 0 at 0, 1 at 1, with zero slope at both ends, so the falloff starts
        // and ends flat.
        return (clamped * clamped) * (3f - (2f * clamped));
    }
}
