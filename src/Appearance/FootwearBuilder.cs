/*
 * Turns one garment shell into shoe parts: Apply builds foot frames from the body and landmarks,
 * lengthens and narrows the toe with WarpToe, then builds the sole with BuildSole from that warped
 * upper, so the sole covers the lengthened toe. Both WarpToe and BuildSole assign each upper
 * vertex to its nearest foot frame and cut that foot into cross-sections with SliceFoot.
 * FlareShaft pushes the upper part of a shaft outward along its normals. MergeBoot appends a sole
 * and the reversed rim triangles to the upper, giving one closed shell. Orient chooses the winding
 * of every sole triangle from a wanted facing direction.
 */
using NorroRia.Pattern;

namespace NorroRia.Appearance;

/// <summary>
/// 靴：甲のつま先を前へ延ばして絞り、足ごとに甲を輪切りにして靴底の板を作り、
/// 必要なら甲と靴底を一つの板（*-boot）にまとめる。
///
/// 列挙は足ごとに行う。左右の足を混ぜて数えると合わない。
/// </summary>
public static class FootwearBuilder
{
    /// <summary>足の長さ方向に刻む間隔(cm)。</summary>
    public const double SliceCm = 0.5;

    /// <summary>輪切りのいちばん低い点から靴底の上面までの高さ(cm)。</summary>
    public const double TopInsetCm = 0.1;

    /// <summary>つま先の反り上がりの上限(cm)。いちばん低い輪切りより前は、その高さ＋この値までに抑える。</summary>
    public const double ToeSpringMaxCm = 1.5;


    /// <summary>
    /// 品目の 1 つを靴にする。つま先を延ばす→靴底、の順。
    /// 戻り値は（甲, 靴底）。
    /// </summary>
    public static (BodyShellBuilder.Shell Upper, BodyShellBuilder.Shell Sole) Apply(
        BodyShellBuilder.Shell upper, BodyShellBuilder.WeldedBody body, ShellSpec spec,
        IReadOnlyDictionary<string, Vec3> landmarks)
    {
        // A spec without footwear throws before any geometry is built.
        var fw = spec.Footwear
            ?? throw new ArgumentException($"品目 {upper.ItemId} に footwear が無い");
        var feet = FootFrame.Build(body, landmarks);
        var extended = WarpToe(upper, feet, fw);
        // The sole must be sliced from the warped upper, not the input one; otherwise it would
        // stop short of the extended toe.
        var sole = BuildSole(extended, feet, fw);
        return (extended, sole);
    }

    // === 筒の張り ===

    /// <summary>
    /// 筒の上のほうを法線方向へ広げる。目印 [ShaftSpec.From] の高さ＋[ShaftSpec.FromOffsetCm] から
    /// 筒の上端まで、0 から [ShaftSpec.FlareCm] cm へ割合で押し出す。
    /// 高さは BaseCm で量り、動かすのは RestCm だけ。
    /// </summary>
    public static BodyShellBuilder.Shell FlareShaft(
        BodyShellBuilder.Shell shell, ShaftSpec shaft,
        IReadOnlyDictionary<string, Vec3> landmarks)
    {
        // A zero flare or an empty shell returns the same shell object, with no note added.
        if (shaft.FlareCm == 0 || shell.VertexCount == 0) return shell;

        // A missing landmark throws KeyNotFoundException rather than skipping the flare.
        if (!landmarks.TryGetValue(shaft.From, out var from))
            throw new KeyNotFoundException($"目印「{shaft.From}」が無い");
        var baseY = from.Y + shaft.FromOffsetCm;     // ここから張り出す（下の布は動かさない）
        var topY = shell.BaseCm.Max(p => p.Y);       // ここでいっぱいに広がる
        // If the shell's top is not above the start height, there is no band to spread over, and
        // dividing by the height range would fail, so the shell is returned as is.
        if (topY <= baseY) return shell;

        var results = new Vec3[shell.VertexCount];
        var moved = 0;
        for (var i = 0; i < results.Length; i++)
        {
            var pos = shell.BaseCm[i];
            var n = shell.Normals[i];
            // The push grows linearly from baseY to topY, and the clamp keeps it at 0 below and at
            // FlareCm at the top. Example: baseY 20, topY 30, FlareCm 2, vertex at y 25 gives
            // (25-20)/10 = 0.5, so t = 1 cm.
            var t = shaft.FlareCm * Math.Clamp((pos.Y - baseY) / (topY - baseY), 0, 1);
            if (t > 0) moved++;
            var rest = shell.RestCm[i];
            // Height comes from BaseCm, but the offset is added to the RestCm point and normal at
            // the same index. Vertices with t = 0 keep their rest position exactly.
            results[i] = new Vec3(rest.X + n.X * t, rest.Y + n.Y * t, rest.Z + n.Z * t);
        }
        return shell with { RestCm = results,
            Note = shell.Note + $"／筒の張り y {baseY:F1}cm から上端 {topY:F1}cm へ 0→{shaft.FlareCm:0.##}cm（{moved} 点）" };
    }


    // === つま先：甲の先を、前へ伸ばしながら細くする ===

    /// <summary>
    /// 足の輪切り（長さ方向に刻んだ断面）。T は長さ方向の位置(cm)、UMin/UMax は横の両端、
    /// YLow はその断面のいちばん低い高さ。
    /// </summary>
    private sealed record Slices(double[] T, double[] UMin, double[] UMax, double[] YLow,
                                                               double TMin, double TMax)
    {
        /// <summary>T での幅(cm)。切ってある範囲の外は 0、間は前後の断面を線形補間、両端はその断面のまま。</summary>
        public double WidthAt(double t)
        {
            // A foot with no slices, or a t outside the sliced extent, reports width 0. WarpToe
            // relies on this to drop the width-ratio limit.
            if (T.Length == 0 || t < TMin || t > TMax) return 0;
            // BinarySearch needs T ascending, which SliceFoot guarantees by emitting sections in
            // increasing t.
            var i = Array.BinarySearch(T, t);
            if (i >= 0) return UMax[i] - UMin[i];                   // ちょうど断面の位置
            i = ~i;                                                  // ここから後ろの断面
            // Slices sit half a step inside TMin and TMax, so a t between an end of the extent and
            // the nearest slice takes that end slice's width.
            if (i <= 0) return UMax[0] - UMin[0];
            if (i >= T.Length) return UMax[^1] - UMin[^1];
            // Example: sections at 1 and 2 with widths 4 and 6, and t = 1.25, give a = 0.25 and a
            // width of 4.5.
            var a = (t - T[i - 1]) / Math.Max(1e-9, T[i] - T[i - 1]);
            return (UMax[i - 1] - UMin[i - 1]) * (1 - a) + (UMax[i] - UMin[i]) * a;
        }
    }

    /// <summary>足に属する品目の頂点（<paramref name="maxY"/> 以下）を、足の座標で長さ方向に輪切りにする</summary>
    private static Slices SliceFoot(BodyShellBuilder.Shell upper, FootFrame f,
        FootFrame[] footOf, Vec3[] positions, int[] mine,
        double maxY = double.PositiveInfinity, double sliceCm = SliceCm)
    {
        // Only vertices at or below maxY (the ankle height in both callers) take part in the
        // slicing.
        mine = mine.Where(i => positions[i].Y <= maxY).ToArray();
        if (mine.Length == 0)
            return new Slices([], [], [], [], 0, 0);

        var vertexCount = upper.VertexCount;
        // Sized to the whole shell so it can be indexed by vertex number. Only this foot's
        // vertices are filled, and the edge filter below only ever reads those entries.
        var local = new (double, double, double)[vertexCount];
        foreach (var i in mine) local[i] = f.Local(positions[i]);   // 足の座標へは頂点ごとに一度だけ

        var tMin = mine.Min(i => local[i].Item1);
        var tMax = mine.Max(i => local[i].Item1);

        // 3 頂点ともこの足に属し、`maxY` 以下の三角形の辺だけを集める
        var edges = new List<(int, int)>();
        // Indices are read as a flat triangle list, and a trailing partial triple is ignored.
        for (var t = 0; t + 2 < upper.Indices.Length; t += 3)
        {
            var a = (int) upper.Indices[t];
            var b = (int) upper.Indices[t + 1];
            var c = (int) upper.Indices[t + 2];
            if (footOf[a] != f || footOf[b] != f || footOf[c] != f) continue;
            if (positions[a].Y > maxY || positions[b].Y > maxY || positions[c].Y > maxY) continue;
            // An edge shared by two triangles is added twice. That only doubles its crossing
            // count; the min and max are unchanged.
            edges.Add((a, b)); edges.Add((b, c)); edges.Add((c, a));
        }

        // At least two steps. Example: an extent of 24.3 cm at 0.5 cm gives ceil(48.6) = 49 steps.
        var steps = Math.Max(2, (int) Math.Ceiling((tMax - tMin) / sliceCm));
        var T = new List<double>();
        var umn = new List<double>();
        var umx = new List<double>();
        var ylow = new List<double>();
        for (var i = 0; i < steps; i++)
        {
            // Each section sits at the middle of its step. Example: tMin 0, tMax 10, 20 steps give
            // t = 0.25, 0.75, … 9.75.
            var t = tMin + (tMax - tMin) * (i + 0.5) / steps;
            var umin = double.PositiveInfinity;
            var umax = double.NegativeInfinity;
            var ymin = double.PositiveInfinity;
            var hits = 0;
            foreach (var (a, b) in edges)
            {
                var (ta, ua, ya) = local[a];
                var (tb, ub, yb) = local[b];
                // Skips edges whose ends both lie on the same side of t, and edges with no length
                // along the foot, which would divide by zero. An end exactly at t gives a product
                // of 0 and is kept.
                if ((ta - t) * (tb - t) > 0 || Math.Abs(ta - tb) < 1e-9) continue;
                var s = (t - ta) / (tb - ta);
                var u = ua + (ub - ua) * s;
                var y = ya + (yb - ya) * s;
                umin = Math.Min(umin, u);
                umax = Math.Max(umax, u);
                ymin = Math.Min(ymin, y);
                hits++;
            }
            // A section needs two crossings to have a width. Sections with fewer are dropped, so T
            // can be shorter than steps and have gaps.
            if (hits >= 2)
            {
                T.Add(t);
                umn.Add(umin);
                umx.Add(umax);
                ylow.Add(ymin);
            }
        }

        // TMin and TMax are the vertex extent, not the first and last section positions.
        return new Slices(T.ToArray(), umn.ToArray(), umx.ToArray(), ylow.ToArray(), tMin, tMax);
    }

    /// <summary>
    /// 甲の先を延ばして絞る。[FootwearSpec.ToeFrom] より先で、長さ方向に 0→1 の滑らかな重みを掛けて：
    ///  ・前へ延ばす（足の長さ方向に [FootwearSpec.ToeExtendCm] cm まで）。
    ///  ・横を足の中心線へ寄せる（[FootwearSpec.ToeTaper] の割合まで。ただし延ばした先の
    ///    元の幅との比より細くはしない）。
    /// RestCm と BaseCm の両方に同じ変形を掛ける。
    /// </summary>
    public static BodyShellBuilder.Shell WarpToe(BodyShellBuilder.Shell upper, FootFrame[] feet,
        FootwearSpec fw)
    {
        // With no extension and no taper the upper is returned untouched.
        if (fw.ToeExtendCm <= 0 && fw.ToeTaper <= 0) return upper;
        var vertexCount = upper.VertexCount;
        var footOf = new FootFrame[vertexCount];
        // Each vertex's foot is chosen once, from its BaseCm position. Its rest and base copies
        // are then warped in the same frame.
        for (var i = 0; i < vertexCount; i++) footOf[i] = FootFrame.Nearest(feet, upper.BaseCm[i]);

        // Both maps are keyed by Side, so every frame in feet needs its own Side; a later frame
        // with the same Side would replace the earlier entry.
        var center = new Dictionary<string, double>();     // 足ごとのつま先の横の中心
        var widths = new Dictionary<string, Slices>();     // 足ごとの幅の形(T→端)
        foreach (var f in feet)
        {
            // ToeFrom より先の甲の頂点の横位置の平均を、寄せる先の中心線にする
            var sumY = 0d;
            var count = 0;
            for (var i = 0; i < vertexCount; i++)
            {
                if (footOf[i] != f) continue;
                if (f.TNorm(upper.BaseCm[i]) <= fw.ToeFrom) continue;
                sumY += f.Local(upper.BaseCm[i]).Item2;
                count++;
            }
            // With no vertex past ToeFrom the centerline falls back to 0 in foot coordinates.
            center[f.Side] = count > 0 ? sumY / count : 0;

            // 足首から下の三角形だけで輪切りにする
            var mineIndices = Enumerable.Range(0, vertexCount).Where(i => footOf[i] == f).ToArray();
            // Below 10 vertices the slices stay empty. WidthAt then returns 0 everywhere, and only
            // the ToeTaper term limits narrowing.
            widths[f.Side] = mineIndices.Length >= 10
                ? SliceFoot(upper, f, footOf, upper.BaseCm, mineIndices, f.AnkleCm)
                : new Slices([], [], [], [], 0, 0);
        }

        Vec3 ToeWarp(Vec3 p, FootFrame f)
        {
            var (t, u, y) = f.Local(p);
            // tn is 0 at the frame's T0 and 1 one foot length ahead; the guard avoids dividing by
            // a zero length.
            var tn = (t - f.T0) / Math.Max(1e-6, f.Length);
            if (tn <= fw.ToeFrom) return p;
            var s = Math.Min(1, (tn - fw.ToeFrom) / Math.Max(1e-6, 1 - fw.ToeFrom));
            // Smoothstep on s. Example: ToeFrom 0.7 and tn 0.85 give s = 0.5 and w = 0.25·2 = 0.5;
            // at tn 0.775, s = 0.25 and w ≈ 0.156.
            var w = s * s * (3 - 2 * s);                        // 滑らかな 0→1
            var c = center[f.Side];
            // Example: ToeExtendCm 3 at w 0.5 moves the point 1.5 cm forward along the foot.
            var tOut = t + fw.ToeExtendCm * w;
            var widthHere = widths[f.Side].WidthAt(t);
            var widthThere = widths[f.Side].WidthAt(tOut);
            // Scale is the larger of the taper factor and the ratio of the original width at the
            // new position to the width here, so narrowing never exceeds either limit. Example:
            // taper 0.5 and w 0.5 give 0.75; widths 8 here and 7.2 there give 0.9, so 0.9 wins.
            // Past the sliced extent the ratio is 0, and only the taper applies.
            var scale = Math.Max(1 - fw.ToeTaper * w, widthHere > 1e-6 ? Math.Min(1, widthThere / widthHere) : 0);
            // Only the length and side coordinates change; height y is kept, so the toe is not
            // lifted.
            return f.World(tOut, c + (u - c) * scale, y);
        }

        var restOut = new Vec3[vertexCount];
        var baseOut = new Vec3[vertexCount];
        for (var i = 0; i < vertexCount; i++)
        {
            restOut[i] = ToeWarp(upper.RestCm[i], footOf[i]);
            baseOut[i] = ToeWarp(upper.BaseCm[i], footOf[i]);
        }

        return upper with
        {
            RestCm = restOut,
            BaseCm = baseOut,
            Note = upper.Note + $"／つま先 {fw.ToeFrom:0.##} から 延ばす {fw.ToeExtendCm:0.#}cm・絞り {fw.ToeTaper:0.##}",
        };
    }


    // === 靴底 ===

    /// <summary>
    /// 靴底の板を作る。足ごとに甲（足首より下）を静止位置で輪切りにして、
    ///  ・輪切りの外周を [FootwearSpec.SoleMarginCm] だけ外へ広げた上面
    ///  ・上面から [FootwearSpec.SoleThicknessCm] 下げた下面（ヒールがあればかかとのブロック）
    ///  ・その間の側面（ぎざぎざがあれば [FootwearSpec.TreadHeightCm] の帯と引っ込めた点で分ける）
    /// でできる閉じた板を作る。骨格は各頂点にいちばん近い甲の頂点のものを写す。
    /// </summary>
    public static BodyShellBuilder.Shell BuildSole(BodyShellBuilder.Shell upper, FootFrame[] feet,
        FootwearSpec fw)
    {
        // Three-point moving average read from the unsmoothed source. The end values are kept, and
        // a list of fewer than three values comes back unchanged.
        double[] Smooth(List<double> src)
        {
            var dst = src.ToArray();
            for (var k = 1; k < src.Count - 1; k++) dst[k] = (src[k - 1] + src[k] + src[k + 1]) / 3;
            return dst;
        }

        // The outline holds 2·nb + 2 points: index 0 is the heel center, 1..nb the left side, nb+1
        // the toe center, and nb+2..2·nb+1 the right side in reverse order.
        static int Left(int k) => 1 + k;              // 外周の左側の添え字（0 はかかとの中央）

        var positions = new List<Vec3>();
        var tris = new List<uint>();
        var bone = new List<int>();
        var weight = new List<float>();
        var bodyVertex = new List<int>();
        var tilts = new List<string>();
        var lowest = double.PositiveInfinity;         // 下面のいちばん低い y（足の座標）
        var heelTilts = new List<double>();
        var footOfSlice = new List<(FootFrame F, int P0, int P1)>();      // 足ごとの頂点の区間（傾きの確かめ用）

        var vertexCount = upper.VertexCount;
        var footOf = new FootFrame[vertexCount];
        // Here feet are chosen from RestCm, because the sole is sliced and rigged in rest
        // positions.
        for (var i = 0; i < vertexCount; i++) footOf[i] = FootFrame.Nearest(feet, upper.RestCm[i]);

        foreach (var f in feet)
        {
            var mineIndices = Enumerable.Range(0, vertexCount).Where(i => footOf[i] == f).ToArray();
            if (mineIndices.Length < 10) { tilts.Add($"足 {f.Side}: 甲の頂点が {mineIndices.Length} で靴底を作らない"); continue; }

            // The slice spacing comes from the spec, not the SliceCm default.
            var slices = SliceFoot(upper, f, footOf, upper.RestCm, mineIndices, f.AnkleCm, fw.SliceCm);
            var tMin = slices.TMin;
            var tMax = slices.TMax;
            var T = slices.T.ToList();
            var uminRaw = slices.UMin.ToList();
            var umaxRaw = slices.UMax.ToList();
            var ylowRaw = slices.YLow.ToList();
            var nb = T.Count;
            // A foot with fewer than two sections gets no sole, only a note.
            if (nb < 2) { tilts.Add($"足 {f.Side}: 輪切りが {nb} で靴底を作らない"); continue; }

            var umin = Smooth(uminRaw);
            var umax = Smooth(umaxRaw);
            var ylow = Smooth(ylowRaw);

            // いちばん低い輪切りより後ろは下がらないように、前はつま先の反りを上限で抑える
            var lowIndex = Array.IndexOf(ylow, ylow.Min());
            for (var k = lowIndex - 1; k >= 0; k--) ylow[k] = Math.Min(ylow[k], ylow[k + 1]);
            // Example: smoothed ylow [1.0, 0.6, 0.4, 0.7, 2.5] has its lowest point at index 2.
            // The heel side becomes [0.4, 0.4], and the toe side is capped at 0.4 + 1.5, giving
            // [0.4, 0.4, 0.4, 0.7, 1.9].
            for (var k = lowIndex + 1; k < nb; k++) ylow[k] = Math.Min(ylow[k], ylow[lowIndex] + ToeSpringMaxCm);

            var margin = fw.SoleMarginCm;
            var tanTilt = 0d;
            var tBall = tMin + fw.BallT * (tMax - tMin);
            // Ball and heel-block end are fractions of the sliced extent. Example: extent 0–25 cm,
            // BallT 0.7 and HeelLength 0.3 give 17.5 and 7.5.
            var tHeelEnd = tMin + fw.HeelLength * (tMax - tMin);
            // A step of -1 means no heel block. Otherwise it holds the index of the first of two
            // duplicate sections at the block's front.
            var step = -1;

            // Linear interpolation of the clamped ylow; outside the sections it holds the end
            // values.
            double ylowAt(double t)
            {
                if (t <= T[0]) return ylow[0];
                for (var k = 1; k < nb; k++)
                {
                    if (t <= T[k])
                    {
                        var s = (t - T[k - 1]) / Math.Max(1e-9, T[k] - T[k - 1]);
                        return ylow[k - 1] * (1 - s) + ylow[k] * s;
                    }
                }
                return ylow[nb - 1];
            }

            // 母指球での下面の高さ
            double ballBottom()
            {
                for (var k = 1; k < nb; k++)
                {
                    if (tBall <= T[k])
                    {
                        var s = (tBall - T[k - 1]) / Math.Max(1e-9, T[k] - T[k - 1]);
                        return ylow[k - 1] * (1 - s) + ylow[k] * s + TopInsetCm - fw.SoleThicknessCm;
                    }
                }
                return ylow[nb - 1] + TopInsetCm - fw.SoleThicknessCm;
            }

            // 母指球からかかとへ傾けた下面の線
            double heelLine(double t) => ballBottom() - (tBall - t) * tanTilt;

            // A heel is built only when it is taller than the plain sole.
            if (fw.HeelCm > fw.SoleThicknessCm)
            {
                // かかとを HeelCm・母指球を靴底の厚みにして足が支えられる傾き
                var topBall = ylowAt(tBall) + TopInsetCm - fw.SoleThicknessCm;
                var topHeel = ylowAt(tMin) + TopInsetCm - fw.HeelCm;
                // Example: ylow 0.4 at both ball and heel, TopInset 0.1, thickness 1, HeelCm 4,
                // ball 17.5 cm from tMin. Then topBall = -0.5, topHeel = -3.5, and tanTilt =
                // 3/17.5 ≈ 0.171, so heelLine(tMin) = -3.5.
                tanTilt = (topBall - topHeel) / Math.Max(1e-6, tBall - tMin);
                // ブロックの前端に同じ位置の輪切りを 2 枚差し込んで、段の前面にする
                var kh = T.FindIndex(t => t >= tHeelEnd);
                // kh is 0 when the block ends before the first section and -1 when it ends after
                // the last. In either case no block is built.
                if (kh > 0)
                {
                    var a = (tHeelEnd - T[kh - 1]) / Math.Max(1e-9, T[kh] - T[kh - 1]);
                    double mix(double[] v) => v[kh - 1] * (1 - a) + v[kh] * a;
                    var uminMix = mix(umin);
                    var umaxMix = mix(umax);
                    var lowMix = mix(ylow);
                    // The two sections are inserted at the same position, width and height, and
                    // become indices kh and kh+1. Their only difference is the underside height
                    // that bottomY gives each, which forms the riser.
                    T.InsertRange(kh, [tHeelEnd, tHeelEnd]);   // 長さでは同じ切り目
                    umin = [.. umin.Take(kh), uminMix, uminMix, .. umin.Skip(kh)];
                    umax = [.. umax.Take(kh), umaxMix, umaxMix, .. umax.Skip(kh)];
                    ylow = [.. ylow.Take(kh), lowMix, lowMix, .. ylow.Skip(kh)];
                    nb = nb + 2;
                    step = kh;
                    heelTilts.Add(Math.Atan(tanTilt));
                }
                else
                {
                    // The tilt is reset, and step stays -1, so every underside point uses the flat
                    // thickness.
                    tilts.Add("足 " + f.Side + ": ヒールのブロックの端が輪切りの外で、ヒールを作らない"); tanTilt = 0;
                }
            }

            // 下面の高さ。k < 0 は外周の両端（かかと・つま先の中央）で、t で判断する
            double bottomY(int k, double t, double top)
            {
                if (step < 0) return top - fw.SoleThicknessCm;
                // Sections up to and including step follow the heel line. Later ones take the
                // higher of the flat underside and the heel line. The two outline ends have no
                // section index, so their t decides which rule they take.
                if (k >= 0 ? k <= step : t < tHeelEnd) return heelLine(t);
                return Math.Max(top - fw.SoleThicknessCm, heelLine(t));
            }

            int right(int k) => 2 * nb + 1 - k;    // 外周の右側の添え字（後ろ向きに並ぶ）

            // 外周：かかとの中央 → 左側 → つま先の中央 → 右側
            var ring = new List<(double T, double U, double Y)> { (tMin - margin, (umin[0] + umax[0]) / 2, ylow[0] + TopInsetCm) };
            var bottom = new List<double> { bottomY(-1, tMin - margin, ylow[0] + TopInsetCm) };
            for (var k = 0; k < nb; k++)
            {
                ring.Add((T[k], umin[k] - margin, ylow[k] + TopInsetCm));
                bottom.Add(bottomY(k, T[k], ylow[k] + TopInsetCm));
            }
            ring.Add((tMax + margin, (umin[nb - 1] + umax[nb - 1]) / 2, ylow[nb - 1] + TopInsetCm));
            bottom.Add(bottomY(-1, tMax + margin, ylow[nb - 1] + TopInsetCm));
            for (var k = nb - 1; k >= 0; k--)
            {
                ring.Add((T[k], umax[k] + margin, ylow[k] + TopInsetCm));
                bottom.Add(bottomY(k, T[k], ylow[k] + TopInsetCm));
            }
            var ringCount = ring.Count;
            var toeIndex = nb + 1;

            // Closes a face as a strip: a heel triangle, two triangles per pair of neighbouring
            // sections, then a toe triangle. Orient turns each one toward n.
            void addFace(int bs, Vec3 n, bool top)
            {
                Orient(tris, positions, bs, bs + Left(0), bs + right(0), n);
                for (var k = 0; k + 1 < nb; k++)
                {
                    var nk = n;
                    // The pair at step spans the duplicate sections. On top it has zero area and
                    // is skipped; underneath it is the vertical riser between heel line and flat
                    // sole.
                    if (k == step)
                    {
                        if (top) continue;                       // 上面には段の隙間を作らない
                        nk = new Vec3(f.Dir.X, 0, f.Dir.Z);      // 段の前面は前向き
                    }
                    Orient(tris, positions, bs + Left(k), bs + Left(k + 1), bs + right(k + 1), nk);
                    Orient(tris, positions, bs + Left(k), bs + right(k + 1), bs + right(k), nk);
                }
                Orient(tris, positions, bs + Left(nb - 1), bs + toeIndex, bs + right(nb - 1), n);
            }

            // ぎざぎざ：外周に沿った長さで TreadPitchCm/2 ごとに交互に、点を内側へ引っ込める
            var tread = new (double, double)[ringCount];
            var recessed = 0;
            if (fw.TreadDepthCm > 0)
            {
                var centerT = ring.Average(r => r.T);
                var centerU = ring.Average(r => r.U);
                var run = 0d;
                for (var k = 0; k < ringCount; k++)
                {
                    if (k > 0) run += Math.Sqrt(Math.Pow(ring[k].T - ring[k - 1].T, 2) + Math.Pow(ring[k].U - ring[k - 1].U, 2));
                    // Points alternate between untouched and recessed every half pitch of outline
                    // length. Example: pitch 2 cm leaves runs 0–1 cm untouched, recesses 1–2 cm,
                    // and so on.
                    if ((int) Math.Floor(run / (fw.TreadPitchCm / 2)) % 2 == 0) continue;
                    var prev = ring[(k + ringCount - 1) % ringCount];
                    var next = ring[(k + 1) % ringCount];
                    var dt = next.T - prev.T;
                    var du = next.U - prev.U;
                    var len = Math.Sqrt(dt * dt + du * du);
                    if (len < 1e-9) continue;
                    var nt = -du / len;
                    var nu = dt / len;
                    // The offset runs perpendicular to the chord from the previous to the next
                    // point, flipped if needed to point toward the outline's center, so recessed
                    // points move inward.
                    if (nt * (centerT - ring[k].T) + nu * (centerU - ring[k].U) < 0) { nt = -nt; nu = -nu; }
                    tread[k] = (nt * fw.TreadDepthCm, nu * fw.TreadDepthCm);
                    recessed++;
                }
            }
            // If no point was recessed, the band height is 0 and the side becomes one plain wall.
            var hasTread = recessed > 0;
            var bandHeight = hasTread ? fw.TreadHeightCm : 0;

            // Six rings of ringCount vertices are laid out in a row: top, bottom, wall top, band
            // top outer, band top inner and wall bottom. Walls and faces use separate copies of
            // the same positions, so no vertex is shared between them.
            var topStart = positions.Count;                    // 上面
            foreach (var (t, u, y) in ring) positions.Add(f.World(t, u, y));
            var bottomStart = positions.Count;                 // 下面（引っ込めた点を含む）
            for (var k = 0; k < ringCount; k++)
                positions.Add(f.World(ring[k].T + tread[k].Item1, ring[k].U + tread[k].Item2, bottom[k]));
            var wallTop = positions.Count;                     // 側面の上端
            foreach (var (t, u, y) in ring) positions.Add(f.World(t, u, y));
            var bandTop = positions.Count;                     // 帯の上端（外側）
            for (var k = 0; k < ringCount; k++)
                positions.Add(f.World(ring[k].T, ring[k].U, bottom[k] + bandHeight));
            var bandInner = positions.Count;                   // 帯の上端（引っ込めた点）
            for (var k = 0; k < ringCount; k++)
                positions.Add(f.World(ring[k].T + tread[k].Item1, ring[k].U + tread[k].Item2, bottom[k] + bandHeight));
            var wallBottom = positions.Count;                  // 側面の下端
            for (var k = 0; k < ringCount; k++)
                positions.Add(f.World(ring[k].T + tread[k].Item1, ring[k].U + tread[k].Item2, bottom[k]));

            // lowest is in foot-local height and is compared later to decide the lift.
            lowest = Math.Min(lowest, bottom.Min());
            footOfSlice.Add((f, topStart, positions.Count));

            // Horizontal center of the top outline, used to aim each wall segment outward.
            var center = new Vec3(positions.Skip(topStart).Take(ringCount).Average(p => p.X), 0,
                positions.Skip(topStart).Take(ringCount).Average(p => p.Z));

            addFace(topStart, new Vec3(0, 1, 0), true);
            addFace(bottomStart, new Vec3(0, -1, 0), false);

            for (var k = 0; k < ringCount; k++)
            {
                var k2 = (k + 1) % ringCount;
                // The duplicate sections at the heel step meet at one outline position on each
                // side. A wall there would have no width; the riser on the underside closes that
                // gap.
                if (step >= 0 && ring[k].T == ring[k2].T && ring[k].U == ring[k2].U) continue;   // 段の切り目は前面で閉じてある
                var pa = positions[wallTop + k];
                var pb = positions[wallTop + k2];
                var outward = new Vec3((pa.X + pb.X) / 2 - center.X, 0, (pa.Z + pb.Z) / 2 - center.Z);
                if (!hasTread)
                {
                    Orient(tris, positions, wallTop + k, wallTop + k2, wallBottom + k2, outward);
                    Orient(tris, positions, wallTop + k, wallBottom + k2, wallBottom + k, outward);
                }
                else
                {
                    // With tread, the wall is split into three parts. An outer band comes down
                    // from the top. A downward ledge steps in wherever either end is recessed. The
                    // recessed lower wall then runs to the bottom.
                    Orient(tris, positions, wallTop + k, wallTop + k2, bandTop + k2, outward);
                    Orient(tris, positions, wallTop + k, bandTop + k2, bandTop + k, outward);
                    var inK = tread[k].Item1 != 0 || tread[k].Item2 != 0;
                    var inK2 = tread[k2].Item1 != 0 || tread[k2].Item2 != 0;
                    if (inK || inK2)
                    {
                        var down = new Vec3(0, -1, 0);
                        if (inK2) Orient(tris, positions, bandTop + k, bandTop + k2, bandInner + k2, down);
                        if (inK) Orient(tris, positions, bandTop + k, bandInner + k2, bandInner + k, down);
                    }
                    Orient(tris, positions, bandInner + k, bandInner + k2, wallBottom + k2, outward);
                    Orient(tris, positions, bandInner + k, wallBottom + k2, wallBottom + k, outward);
                }
            }

            // 骨格はいちばん近い甲の頂点（静止位置）から写す
            for (var p = topStart; p < positions.Count; p++)
            {
                var q = positions[p];
                var nearest = mineIndices[0];
                var best = double.PositiveInfinity;
                foreach (var v in mineIndices)
                {
                    var d = upper.RestCm[v] - q;
                    var d2 = d.Dot(upper.RestCm[v] - q);
                    if (d2 < best)
                    {
                        best = d2;
                        nearest = v;
                    }
                }
                for (var j = 0; j < 4; j++)
                {
                    bone.Add(upper.BoneIndices[nearest * 4 + j]);
                    weight.Add(upper.BoneWeights[nearest * 4 + j]);
                }
                bodyVertex.Add(upper.BodyVertexOfShell[nearest]);
            }

            var maxWidth = Enumerable.Range(0, nb).Max(k => umax[k] - umin[k]) + 2 * margin;
            tilts.Add($"足 {f.Side}: 輪切り {nb}・長さ {tMax - tMin + 2 * margin:F1}cm・最大幅 {maxWidth:F1}cm・上面 y{ylow.Min() + TopInsetCm:F2}〜{ylow.Max() + TopInsetCm:F2}"
                + (hasTread ? $"・ぎざぎざ 引っ込めた点 {recessed}/{ringCount}（深さ {fw.TreadDepthCm:0.##}・間隔 {fw.TreadPitchCm:0.#}・帯 {fw.TreadHeightCm:0.#}cm）" : "")
                + (step >= 0 ? $"・ヒール 傾き {Math.Atan(tanTilt) * 180 / Math.PI:F2}°（母指球 t {tBall - tMin:F1}cm・ブロック {tHeelEnd - tMin:F1}cm まで・段 {bottomY(step + 1, tHeelEnd, ylow[step + 1] + TopInsetCm) - heelLine(tHeelEnd):F2}cm）" : ""));
        }

        var solePositions = positions.ToArray();
        var soleTris = tris.ToArray();
        // With no sole vertices the normals stay empty.
        var normals = solePositions.Length != 0 ? GarmentPenetrationMeter.VertexNormals(solePositions, soleTris) : [];
        // Mean heel angle over the feet that got a heel block, in radians.
        var avgTilt = heelTilts.Count > 0 ? heelTilts.Average() : 0;
        var tiltNote = "";
        if (avgTilt != 0 && !double.IsPositiveInfinity(lowest))
        {
            // 足を傾けたときの底の低さを確かめる
            var sin = Math.Sin(avgTilt);
            var cos = Math.Cos(avgTilt);
            var lowestTilted = double.PositiveInfinity;
            var heelLow = double.PositiveInfinity;
            var ballLow = double.PositiveInfinity;
            foreach (var (foot, p0, p1) in footOfSlice)
                for (var p = p0; p < p1; p++)
                {
                    var (t, _, y) = foot.Local(solePositions[p]);
                    // Rotates the foot-local (t, y) point by the heel angle about t = 0 at ankle
                    // height.
                    var yTilted = foot.AnkleCm - t * sin + (y - foot.AnkleCm) * cos;
                    lowestTilted = Math.Min(lowestTilted, yTilted);
                    var tn = foot.TNorm(solePositions[p]);
                    // Heel samples are the rearmost 5% of the foot and ball samples lie within
                    // 0.05 of BallT. If both end near the tilted lowest point, the underside sits
                    // level after tilting.
                    if (tn < 0.05) heelLow = Math.Min(heelLow, yTilted);
                    else if (Math.Abs(tn - fw.BallT) < 0.05) ballLow = Math.Min(ballLow, yTilted);
                }
            tiltNote = $"・ヒール {fw.HeelCm:0.#}cm 足の傾き {avgTilt * 180 / Math.PI:F2}°："
                + $"傾けた後の底のいちばん低い点 y{lowestTilted:F2}（傾ける前 y{lowest:F2}）"
                + $"・かかとの後ろ {heelLow - lowestTilted:F2}cm・母指球 {ballLow - lowestTilted:F2}cm（どちらも 0 付近なら底が水平）";
            // With a heel, the lift is measured on the tilted sole.
            lowest = lowestTilted;
        }
        // Example: lowest -0.8 gives a lift of 0.8 cm, and lowest 0.3 gives 0.
        var lift = double.IsPositiveInfinity(lowest) ? 0 : Math.Max(0, -lowest);   // 底が床より下なら持ち上げる（0＝上げない）
        var feetNote = $"{upper.ItemId}/sole: 靴底 頂点 {solePositions.Length}・三角形 {soleTris.Length / 3}・厚み {fw.SoleThicknessCm:0.#}cm・はみ出し {fw.SoleMarginCm:0.##}cm"
            + $"・底のいちばん低い点 y{(double.IsPositiveInfinity(lowest) ? double.NaN : lowest):F2}→持ち上げ {lift:F2}cm{tiltNote}／{string.Join("／", tilts)}";

        return new BodyShellBuilder.Shell(
            upper.ItemId + "/sole",
            solePositions,
            solePositions,
            normals,
            soleTris,
            bone.ToArray(),
            weight.ToArray(),
            bodyVertex.ToArray(),
            new bool[upper.InRegion.Length],
            new bool[upper.CoveredTriangle.Length],
            0, [], 0,
            feetNote,
            null,
            fw.SoleMaterial,
            lift,
            false,
            avgTilt * 180 / Math.PI,
            false);
    }


    /// <summary>
    /// 靴底と甲の履き口の内側（甲の上端から <paramref name="rimBackCm"/> 以内の三角形を裏返したもの）を
    /// 甲に足して、一つの閉じた板（*-boot）にする。持ち上げとヒールの傾きは靴底のものを使う。
    /// </summary>
    public static BodyShellBuilder.Shell MergeBoot(BodyShellBuilder.Shell upper, BodyShellBuilder.Shell sole,
        double rimBackCm)
    {
        // Copies of the upper's arrays; every appended vertex is numbered after the upper's own.
        var rest = new List<Vec3>(upper.RestCm);
        var basePos = new List<Vec3>(upper.BaseCm);
        var normals = new List<Vec3>(upper.Normals);
        var bi = new List<int>(upper.BoneIndices);
        var bw = new List<float>(upper.BoneWeights);
        var bodyV = new List<int>(upper.BodyVertexOfShell);
        var idx = new List<uint>(upper.Indices);

        // The map gives each source vertex one copy per call. Sole and rim therefore get separate
        // copies, and rim copies never reuse the upper's original vertices.
        void append(BodyShellBuilder.Shell src, IEnumerable<int> triangles, bool reverse)
        {
            var map = new Dictionary<int, int>();

            int vertex(int v)
            {
                if (map.TryGetValue(v, out var j)) return j;
                j = rest.Count;
                map[v] = j;
                rest.Add(src.RestCm[v]);
                basePos.Add(src.BaseCm[v]);
                // A vertex with no stored normal gets an upward one.
                var n = src.Normals.Length > v ? src.Normals[v] : new Vec3(0, 1, 0);
                normals.Add(reverse ? new Vec3(-n.X, -n.Y, -n.Z) : n);
                for (var k = 0; k < 4; k++)
                {
                    bi.Add(src.BoneIndices[v * 4 + k]);
                    bw.Add(src.BoneWeights[v * 4 + k]);
                }
                bodyV.Add(src.BodyVertexOfShell[v]);
                return j;
            }

            foreach (var t in triangles)
            {
                var a = vertex((int) src.Indices[t * 3]);
                var b = vertex((int) src.Indices[t * 3 + 1]);
                var c = vertex((int) src.Indices[t * 3 + 2]);
                idx.Add((uint) a);
                // Reversed triangles swap their last two corners and take negated normals, so the
                // copied rim faces the inside of the boot.
                if (reverse)
                {
                    idx.Add((uint) c);
                    idx.Add((uint) b);
                }
                else
                {
                    idx.Add((uint) b);
                    idx.Add((uint) c);
                }
            }
        }

        append(sole, Enumerable.Range(0, sole.TriangleCount), false);

        // An upper with no vertices gives a top height of 0.
        var yTop = upper.BaseCm.Length != 0 ? upper.BaseCm.Max(p => p.Y) : 0;
        // A rim triangle needs all three corners above yTop - rimBackCm. Example: yTop 40 and
        // rimBackCm 3 keep triangles wholly above 37.
        var rim = Enumerable.Range(0, upper.TriangleCount)
            .Where(t => upper.BaseCm[(int) upper.Indices[t * 3]].Y > yTop - rimBackCm
                && upper.BaseCm[(int) upper.Indices[t * 3 + 1]].Y > yTop - rimBackCm
                && upper.BaseCm[(int) upper.Indices[t * 3 + 2]].Y > yTop - rimBackCm)
            .ToList();
        append(upper, rim, true);

        // Lift and heel tilt come from the sole, and the result is marked as a closed surface.
        return upper with
        {
            RestCm = rest.ToArray(),
            BaseCm = basePos.ToArray(),
            Normals = normals.ToArray(),
            BoneIndices = bi.ToArray(),
            BoneWeights = bw.ToArray(),
            BodyVertexOfShell = bodyV.ToArray(),
            Indices = idx.ToArray(),
            LiftCm = sole.LiftCm,
            ClosedSurface = true,
            HeelTiltDeg = sole.HeelTiltDeg,
            Note = upper.Note + $"／靴底と履き口の内側（上 {rimBackCm:0.#}cm・{rim.Count} 三角形）を 1 つに：頂点 {rest.Count}・三角形 {idx.Count / 3}",
        };
    }

    private static void Orient(List<uint> tris, List<Vec3> p, int a, int b, int c, Vec3 want)
    {
        // 面の向きが want と逆なら、頂点の順を入れ替える
        var n = (p[b] - p[a]).Cross(p[c] - p[a]);
        // A face whose normal is perpendicular to want, or has zero area, keeps its given order.
        if (n.Dot(want) < 0) (b, c) = (c, b);
        tris.Add((uint) a);
        tris.Add((uint) b);
        tris.Add((uint) c);
    }
}
