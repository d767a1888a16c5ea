/*
 * Builds the chest pocket as a grid mesh beside centre front, with its top edge at a set height
 * above the lowest armhole point of the front piece. The raw offsets go into "polo.pocket.anchor"
 * first and the computed bounds into "polo.pocket.layout". The height is found by fitting V
 * against the 3D Z of nearby front vertices, with cruder fallbacks when data is missing.
 */
namespace NorroRia.Pattern;

// ポケット（ブラウス準拠）：前身頃の前中心から内端までの距離と、腕ぐり下端からの高さで配置する格子メッシュ。
internal sealed class PoloPocketComponent : PoloRectComponentBase
{
    public override string Id => "pocket";
    protected override string PieceId => "pocket";
    protected override string Label => "ポケット";
    protected override string WidthKey => "pocket.width";
    protected override string HeightKey => "pocket.height";

    public override PatternBuildResult Build(BasicTorsoFile body, ResolvedParameters parameters, PatternBuildContext context)
    {
        var width = parameters.GetNumber("pocket.width") / 100.0;
        var height = parameters.GetNumber("pocket.height") / 100.0;
        // A negative bulge is clamped to zero, but the other values are used as given.
        var bulge = Math.Max(0.0, parameters.GetNumber("pocket.bottomBulge") / 100.0);
        var aboveUnderarm = parameters.GetNumber("pocket.topAboveUnderarm") / 100.0;
        var halfGap = parameters.GetNumber("pocket.cfToInnerEdgeX") / 100.0;

        // 配置の基準値（腕ぐり下端からの高さと前中心からの距離）を保存する
        context.Set("polo.pocket.anchor", new PoloPocketAnchor(
            TopAboveUnderarmM: aboveUnderarm,
            CfToInnerEdgeXM: halfGap));

        var frontU = CenterFrontU(context, width);
        // The pocket lies on the lower-U side of centre front: its higher-U edge sits halfGap from
        // frontU, and the pocket extends width further down in U. Example: frontU 0, gap 0.05 and
        // width 0.12 give right −0.05 and left −0.17.
        var outerLeft = frontU - halfGap;
        var outerRight = outerLeft - width;
        var left = outerRight;
        var right = outerLeft;
        var topV = TopVAboveUnderarm(context, left, right, aboveUnderarm, height);
        var bottomV = topV - height;

        var (U, V, F) = BuildPocketGrid(left, right, topV, bottomV, bulge, PoloGuideTargetEdgeM);

        context.Set("polo.pocket.layout", new PoloPocketLayout(
            CenterFrontU: frontU,
            PocketLeftU: left,
            PocketTopV: topV,
            PocketRightU: right,
            PocketBottomV: bottomV));

        var anchors = new Dictionary<string, (double U, double V)>(StringComparer.Ordinal) { ["placement"] = (left, topV) };
        var piece = new PatternPiece(
            PieceId,
            Label,
            Array.Empty<Vec3>(),
            F,
            U,
            V,
            new Dictionary<string, int[]>(),
            anchors,
            null);
        return new PatternBuildResult([piece]);
    }

    private static double CenterFrontU(PatternBuildContext context, double width)
    {
        if (!context.TryGet<PatternPiece>("front", out var front) || front is null || front.U.Length == 0)
        {
            // Without a front piece, the pocket width itself is used as the centre-front U.
            return width;
        }

        if (front.UvAnchors is not null && front.UvAnchors.TryGetValue("neckCenter", out var neckCenter))
        {
            return neckCenter.U;
        }

        // Without a neck-centre anchor, the midpoint of the front's U range is used instead.
        return (front.U.Min() + front.U.Max()) / 2;
    }

    // [uLo, uHi] の範囲にあり Z が目標高さに近い前身頃頂点から、Z→V の一次近似で目標高さの V を求める。
    // 点が足りなければ Z が最も近い頂点の V を使う。前身頃や腕ぐりが無い場合は V 最大値 -18cm、
    // 前身頃そのものが無ければポケットの高さを返す。
    private static double TopVAboveUnderarm(PatternBuildContext context, double uLo, double uHi, double aboveUnderarmM, double height)
    {
        if (!context.TryGet<PatternPiece>("front", out var front) || front is null || front.U.Length == 0 || front.Vertices.Length != front.U.Length
            || !front.Connections.TryGetValue("armhole", out var armhole) || armhole.Length == 0)
        {
            // When front is null, front?.U.Length > 0 is false, so that case returns the pocket
            // height. A front whose vertices don't match its U array, or that has no armhole, gets
            // 0.18 below its highest V.
            return front?.U.Length > 0 ? front.V.Max() - 0.18 : height;
        }

        // 腕ぐり下端：腕ぐり頂点の Z 最小
        var thCenterZ = double.MaxValue;
        // The lowest Z among the armhole vertices is taken as the underarm height.
        foreach (var idx in armhole)
        {
            if (front.Vertices[idx].Z < thCenterZ)
            {
                thCenterZ = front.Vertices[idx].Z;
            }
        }

        // ポケット上端の目標 Z
        var target = thCenterZ + aboveUnderarmM;
        // The tolerance takes the values 0.03, 0.06 and 0.12. The first band that holds at least
        // five vertices in the U range decides the result.
        for (var tolerance = 0.03; tolerance <= 0.12; tolerance *= 2)
        {
            var xs = 0.0;
            var ys = 0.0;
            var xx = 0.0;
            var xy = 0.0;
            var count = 0;

            for (var i = 0; i < front.U.Length; i++)
            {
                if (front.U[i] < uLo || front.U[i] > uHi)
                {
                    continue;
                }

                var z = front.Vertices[i].Z;
                if (Math.Abs(z - target) > tolerance)
                {
                    continue;
                }

                xs += z;
                ys += front.V[i];
                xx += z * z;
                xy += z * front.V[i];
                count++;
            }

            if (count < 5)
            {
                continue;
            }

            // This is a least-squares fit of V against Z. det is near zero only when all selected
            // Z values coincide, and then the mean V is returned.
            var det = count * xx - xs * xs;
            if (Math.Abs(det) < 1e-18)
            {
                return ys / count;
            }

            var slope = (count * xy - xs * ys) / det;
            // The result is the intercept plus slope times target. For example, points (Z 1.20, V
            // 0.40) and (Z 1.30, V 0.50) give slope 1 and intercept −0.8, so a target of 1.25
            // yields V 0.45.
            return (ys - slope * xs) / count + slope * target;
        }

        // When no band held five points, the vertex with the nearest Z anywhere on the front is
        // used, ignoring the U range.
        var nearestIdx = 0;
        var bestDist = double.MaxValue;
        for (var i = 0; i < front.U.Length; i++)
        {
            var d = Math.Abs(front.Vertices[i].Z - target);
            if (d < bestDist)
            {
                bestDist = d;
                nearestIdx = i;
            }
        }

        return front.V[nearestIdx];
    }
}

// ポケット配置の基準値
internal sealed record PoloPocketAnchor(double TopAboveUnderarmM, double CfToInnerEdgeXM);
