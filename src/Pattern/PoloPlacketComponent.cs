/*
 * Builds the placket as a rectangular grid mesh centred on the front piece's neck-centre U and
 * hanging down from the neck point by the placket length. When a collar stand width is given, a
 * second grid of that height is stacked above the neck point. The resulting bounds go into the
 * context under "polo.placket.layout", and the placement follows the front piece only if "front"
 * was stored in the context before this runs.
 */
using System.Text.Json;

namespace NorroRia.Pattern;

// 前立て（ブラウス準拠）：前身頃の中心線に沿った縦長の長方形ピース。接続辺は無い。
internal sealed class PoloPlacketComponent : PoloRectComponentBase
{
    public override string Id => "placket";
    protected override string PieceId => "placket";
    protected override string Label => "前立て";
    protected override string WidthKey => "placket.width";
    protected override string HeightKey => "placket.length";

    public override PatternBuildResult Build(BasicTorsoFile body, ResolvedParameters parameters, PatternBuildContext context)
    {
        // Parameters are in centimetres; dividing by 100 gives metres, the unit of U and V.
        var width = parameters.GetNumber("placket.width") / 100.0;
        var height = parameters.GetNumber("placket.length") / 100.0;

        var anchor = PlacketAnchor(context, width);
        var u = anchor.U;
        var topV = anchor.TopV;

        // 前中心線に沿う縦長の帯。上端は襟の付け位置（前中心直上）、下端は下に伸びる。
        var left = u - width / 2;
        var right = u + width / 2;
        // Example: width 0.03 at u = 0 gives left −0.015 and right 0.015, and a length of 0.25
        // below topV = 0.4 puts the bottom at 0.15.
        var bottom = topV - height;

        double standWidth;
        // The stand width is optional: a missing, non-numeric or negative value yields 0, and then
        // no stand grid is stacked.
        standWidth = parameters.Values.TryGetValue("collar.standWidthCm", out var sw) && sw.ValueKind == JsonValueKind.Number
            ? Math.Max(0, sw.GetDouble() / 100.0)
            : 0;
        // V0 is the top of the whole piece and equals topV when there is no stand.
        var V0 = topV + standWidth;

        double[] U;
        double[] V;
        int[][] F;
        if (standWidth > 1e-6)
        {
            // 襟台座あり：帯の上に台座分の格子を縦に積む
            var stacked = StackRectGrids(left, right, bottom, topV, V0, PoloGuideTargetEdgeM);
            U = stacked.U;
            V = stacked.V;
            F = stacked.Triangles;
        }
        else
        {
            // 襟台座なし：帯を格子1枚で作る
            var bg = BuildRectGrid(left, right, bottom, topV, PoloGuideTargetEdgeM);
            U = bg.U;
            V = bg.V;
            F = bg.Triangles;
        }

        // TopV stores V0, which includes the stand, while NeckTopV keeps the neck point itself.
        context.Set("polo.placket.layout", new PoloPlacketLayout(
            CenterU: u,
            NeckTopV: topV,
            LeftU: left,
            RightU: right,
            TopV: V0,
            BottomV: bottom));

        var anchors = new Dictionary<string, (double U, double V)>(StringComparer.Ordinal) { ["placement"] = (u, topV) };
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

    // 前中心継目の U 中心と、その直上の襟下の V。
    private static (double U, double TopV) PlacketAnchor(PatternBuildContext context, double width)
    {
        if (!context.TryGet<PatternPiece>("front", out var front) || front is null || front.U.Length == 0)
        {
            // 前身頃が無い単体実行では、U=width/2, V=0 に置く
            return (width / 2, 0);
        }

        if (front.UvAnchors is not null && front.UvAnchors.TryGetValue("neckCenter", out var nc))
        {
            return (nc.U, nc.V);
        }

        // フォールバック：中心線（|U|≤5mm）上で V が最大の点。無ければ U 範囲の中央と V 最大値
        const double onCenter = 0.005; // m 単位
        // double.MinValue means that no centre-line vertex was found, and the check below relies
        // on it staying unchanged.
        var topV = double.MinValue;
        var bestU = 0.0;
        for (var i = 0; i < front.U.Length; i++)
        {
            if (Math.Abs(front.U[i]) <= onCenter && front.V[i] > topV)
            {
                topV = front.V[i];
                bestU = front.U[i];
            }
        }
        if (topV <= double.MinValue)
        {
            topV = front.V.Max();
            bestU = (front.U.Min() + front.U.Max()) / 2;
        }
        return (bestU, topV);
    }
}
