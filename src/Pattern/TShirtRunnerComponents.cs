/*
 * Turns the T-shirt torso into flat pattern pieces in three pipeline steps that pass data to each
 * other only through the shared context. The torso step builds the 3D panels and stores them with
 * the params under "built" and "params". The neckline step unfolds each panel with LSCM, recuts
 * the neckline to a depth derived from the shoulder width, and stores the front and back pieces
 * plus the neckline lengths. The sleeve step sizes both sleeves from the armhole lengths, so the
 * order must be torso, then neckline, then sleeve.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorroRia.Pattern;

/// <summary>
/// 現在のT型インタフェースから型紙の身頃部品を作る。
/// 前身頃・後ろ身頃のパネルを構成し、後続の部品のために文脈へ保存する。
/// </summary>
internal sealed class TShirtTorsoComponent : IPatternComponent
{
    /// <inheritdoc/>
    public string Id => "front-back-panel";

    /// <inheritdoc/>
    public PatternBuildResult Build(
        BasicTorsoFile body,
        ResolvedParameters parameters,
        PatternBuildContext context)
    {
        PatternParams p = TShirtPatternParamsAdapter.ToPatternParams(parameters);
        // The solver is configured from these params before neckline-recut calls LscmSolver.Solve
        // for each panel.
        LscmSolver.Configure(p);
        BuiltPanels built = PanelMeshBuilder.Build(body, p);
        context.Set("built", built);
        context.Set("params", p);
        // Emits no pieces; its output reaches later steps only through the context.
        return new PatternBuildResult([]);
    }
}

/// <summary>
/// 前後の身頃を LSCM でパターン平面へ展開し、<see cref="NecklineRecut"/> で衿ぐりを
/// 描き直す。描き直した衿ぐりの長さを文脈へ保存する。
/// </summary>
internal sealed class TShirtNecklineComponent : IPatternComponent
{
    /// <summary>
    /// 後ろ身頃のネックラインは Hermite 曲線の長さ計測（<see cref="ArcLengthHermite"/>）で寸尺を取る。
    /// </summary>
    private const bool BackUseHermiteCurve = true;

    // 前身頃は四分だ円の弧長で計測する。
    private const bool FrontUseHermiteCurve = false;

    /// <inheritdoc/>
    public string Id => "neckline-recut";

    /// <inheritdoc/>
    public PatternBuildResult Build(
        BasicTorsoFile body,
        ResolvedParameters parameters,
        PatternBuildContext context)
    {
        // Requires front-back-panel to have run earlier with the same context.
        BuiltPanels built = context.Get<BuiltPanels>("built");
        PatternParams p = context.Get<PatternParams>("params");

        (PatternPiece front, double frontDropM) = Recut(
            "front", "前身頃",
            built.FrontVertices, built.FrontTriangles,
            p.FrontNecklineDropRatio, built.FrontArmholeVertexIndices,
            FrontUseHermiteCurve,
            built.FrontSnpLeftIndex,
            built.FrontSnpRightIndex);
        (PatternPiece back, double backDropM) = Recut(
            "back", "後ろ身頃",
            built.BackVertices, built.BackTriangles,
            p.BackNecklineDropRatio, built.BackArmholeVertexIndices,
            BackUseHermiteCurve,
            built.BackSnpLeftIndex,
            built.BackSnpRightIndex);

        context.Set("front", front);
        context.Set("back", back);
        // Lengths come from the piece's display anchors and the same drop used for the recut;
        // missing anchors give 0, which the collar component rejects.
        context.Set("neckline.front_length", MeasureNecklineArcLength(
            front.UvAnchors, frontDropM,
            useHermiteCurve: FrontUseHermiteCurve, shoulderAngleDeg: p.ShoulderAngleDeg));
        context.Set("neckline.back_length", MeasureNecklineArcLength(
            back.UvAnchors, backDropM,
            useHermiteCurve: BackUseHermiteCurve, shoulderAngleDeg: p.ShoulderAngleDeg));
        return new PatternBuildResult([front, back]);

        // パネルを展開し、肩幅（左右ネックポイントの U の絶対値の和）に比率を掛けた深さで衿ぐりを描き直す。
        (PatternPiece Piece, double DropM) Recut(
            string id, string label,
            Vec3[] vertices, int[][] triangles,
            double dropRatio, int[] armhole,
            bool useHermiteCurve,
            int snpLeftIdx, int snpRightIdx)
        {
            // Each panel is unfolded separately, so front and back get independent UV frames.
            LscmResult lscm = LscmSolver.Solve(vertices, triangles, null);
            Dictionary<string, (double U, double V)>? shoulders;
            // A negative index means there is no neck point; then no anchors are passed on, and
            // the width falls back to the U extent.
            if (snpLeftIdx < 0 || snpRightIdx < 0)
            {
                shoulders = null;
            }
            else
            {
                shoulders = new Dictionary<string, (double U, double V)>(StringComparer.Ordinal)
                {
                    ["leftShoulder"] = (lscm.U[snpLeftIdx], lscm.V[snpLeftIdx]),
                    ["rightShoulder"] = (lscm.U[snpRightIdx], lscm.V[snpRightIdx]),
                };
            }

            IReadOnlyDictionary<string, (double U, double V)>? anchors = shoulders;
            // With anchors, the width is the sum of |U| at both neck points; for example, U of
            // -0.08 and 0.09 gives 0.17 m, and a drop ratio of 0.5 then gives dropM 0.085. Without
            // anchors the width is max U minus min U, or 0 for an empty mesh.
            double widthM = anchors is not null
                && anchors.TryGetValue("leftShoulder", out (double U, double V) ls)
                && anchors.TryGetValue("rightShoulder", out (double U, double V) rs)
                ? Math.Abs(ls.U) + Math.Abs(rs.U)
                : lscm.U.Length != 0 ? lscm.U.Max() - lscm.U.Min() : 0.0;
            double dropM = dropRatio * widthM;

            (double[] u, double[] v, int[][] recutTriangles) = NecklineRecut.Apply(
                lscm.U, lscm.V, triangles, dropM, useHermiteCurve, vertices, anchors,
                p.ShoulderAngleDeg, snpLeftIdx, snpRightIdx);
            // When BuildDisplayAnchors returns null, the raw shoulder anchors are shown.
            IReadOnlyDictionary<string, (double U, double V)>? displayAnchors =
                NecklineRecut.BuildDisplayAnchors(anchors, dropM, useHermiteCurve) ?? anchors;

            var piece = new PatternPiece(
                id,
                label,
                vertices,
                recutTriangles,
                u,
                v,
                new Dictionary<string, int[]>(StringComparer.Ordinal) { ["armhole"] = armhole },
                displayAnchors,
                null);
            return (piece, dropM);
        }
    }

    /// <summary>
    /// 左右のネックポイントから衿ぐりの長さを求める。Hermite 曲線を使わない場合は
    /// 四分だ円の弧長の和で近似する。
    /// </summary>
    private static double MeasureNecklineArcLength(
        IReadOnlyDictionary<string, (double U, double V)>? uvAnchors,
        double dropM, bool useHermiteCurve, double shoulderAngleDeg)
    {
        // Returns 0 when either neck point is missing or lies within 1e-9 of U = 0, because the
        // half-widths a and b are horizontal distances from the centre line.
        if (uvAnchors is null ||
            !uvAnchors.TryGetValue("leftShoulder", out (double U, double V) lsPt) ||
            !uvAnchors.TryGetValue("rightShoulder", out (double U, double V) rsPt))
        {
            return 0.0;
        }
        double a = Math.Abs(lsPt.U);
        double b = Math.Abs(rsPt.U);
        if (a < 1e-9 || b < 1e-9) return 0.0;
        double lsV = lsPt.V;
        double rsV = rsPt.V;
        // The centre sits the drop below the lower neck point, at least 0.1 mm, so the Hermite
        // curve always has height.
        double centerV = Math.Min(lsV, rsV) - Math.Max(0.0001, dropM);
        if (!useHermiteCurve)
        {
            // Each half is a quarter ellipse whose semi-axes are the half-width and the drop, with
            // the drop floored at 1e-9.
            double ySag = Math.Max(dropM, 1e-9);
            return QuarterEllipseArcLength(a, ySag)
                 + QuarterEllipseArcLength(b, ySag);
        }
        return ArcLengthHermite(a, centerV, lsV, shoulderAngleDeg)
             + ArcLengthHermite(b, centerV, rsV, shoulderAngleDeg);
    }

    /// <summary>半径 a・b の四分だ円の弧長（Ramanujan の近似式）。</summary>
    private static double QuarterEllipseArcLength(double a, double b)
    {
        a = Math.Max(a, 1e-9);
        b = Math.Max(b, 1e-9);
        // With a = b this reduces to a quarter circle: a = b = 0.08 gives (π/4)(0.48 − 0.32) ≈
        // 0.1257 m, which equals π·0.08/2.
        return (Math.PI / 4.0) * (3.0 * (a + b) - Math.Sqrt((3.0 * a + b) * (a + 3.0 * b)));
    }

    /// <summary>
    /// Hermite 曲線の弧長を 120 分割のシンプソン則で数値積分する。
    /// 中心では接線勾配 0、肩端では肩の角度の接線勾配になる。
    /// </summary>
    private static double ArcLengthHermite(double a, double centerV, double endV, double shoulderAngleDeg)
    {
        a = Math.Max(a, 1e-9);
        double slopeEnd = Math.Tan(shoulderAngleDeg * Math.PI / 180.0);

        // S, T and U are the derivatives of the cubic Hermite basis for start value, end value and
        // end tangent; with no start-tangent term, the slope at the centre is 0.
        double S(double y) => 6.0 * y * y - 6.0 * y;
        double T(double y) => -6.0 * y * y + 6.0 * y;
        double U(double y) => 3.0 * y * y - 2.0 * y;
        // Since x = a·s, dy/ds is divided by a; at s = 1 only U is non-zero, so the slope equals
        // tan of the shoulder angle.
        double DyDx(double s) => (S(s) * centerV + T(s) * endV + U(s) * a * slopeEnd) / a;

        double F(double x) { double dy = DyDx(x / a); return Math.Sqrt(1.0 + dy * dy); }
        // Simpson's rule needs an even interval count; interior points are weighted 4 when odd and
        // 2 when even.
        const int H = 120;
        double h = a / H;
        double sum = F(0) + F(a);
        for (int k = 1; k < H; k++) sum += (k % 2 == 0 ? 2.0 : 4.0) * F(k * h);
        return (h / 3.0) * sum;
    }
}

/// <summary>
/// 型紙の袖部品を作る。前後の袖ぐり長は文脈に保存された値を使い、無ければ
/// 身頃の袖ぐり頂点から測る。右袖は左袖と同じ形を使う。
/// </summary>
internal sealed class TShirtSleeveComponent : IPatternComponent
{
    /// <inheritdoc/>
    public string Id => "sleeve";

    /// <inheritdoc/>
    public PatternBuildResult Build(
        BasicTorsoFile body,
        ResolvedParameters parameters,
        PatternBuildContext context)
    {
        BuiltPanels built = context.Get<BuiltPanels>("built");
        PatternParams p = context.Get<PatternParams>("params");
        // A stored armhole length takes priority; otherwise the armhole polyline is measured on
        // the recut front piece, using the built panel's indices into that piece's U and V.
        double frontOpeningM = context.TryGet<double>("armhole.front_length", out double fm)
            ? fm
            : MeasureArmhole(context.Get<PatternPiece>("front").U, context.Get<PatternPiece>("front").V,
                built.FrontArmholeVertexIndices);
        double backOpeningM = context.TryGet<double>("armhole.back_length", out double bm)
            ? bm
            : MeasureArmhole(context.Get<PatternPiece>("back").U, context.Get<PatternPiece>("back").V,
                built.BackArmholeVertexIndices);
        (double[] leftU, double[] leftV, int[][] leftTriangles) =
            SleeveBuilder.Build(frontOpeningM, backOpeningM, p);
        // No 3D vertices are given, because sleeves exist only in pattern space.
        PatternPiece left = new(
            "left_sleeve",
            "左袖",
            [],
            leftTriangles,
            leftU,
            leftV,
            new Dictionary<string, int[]>(),
            null,
            null);
        // The record copy shares the left sleeve's arrays, so both sleeves have one shape and a
        // change to an array shows in both.
        PatternPiece right = left with { Id = "right_sleeve", Label = "右袖" };

        return new PatternBuildResult([left, right]);
    }

    /// <summary>
    /// Sums the straight segments in index order without closing the loop; fewer than two indices
    /// give 0.
    /// </summary>
    private static double MeasureArmhole(
        double[] u,
        double[] v,
        int[] indices)
    {
        double length = 0.0;
        for (int i = 1; i < indices.Length; i++)
        {
            double du = u[indices[i]] - u[indices[i - 1]];
            double dv = v[indices[i]] - v[indices[i - 1]];
            length += Math.Sqrt(du * du + dv * dv);
        }

        return length;
    }
}
