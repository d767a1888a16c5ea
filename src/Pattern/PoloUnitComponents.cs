/*
 * Builds the polo shirt's extra pieces as flat triangle grids in pattern space. The rectangle base
 * turns two cm parameters into a grid of about 1 cm cells for the placket and the pocket. The
 * collar component reads the neckline lengths stored by neckline-recut and derives the attach-line
 * length from the gorge, the front neck width or the lapel drop. It then builds a stand and two
 * fall halves as annular sectors whose front ends are trimmed by opening and end-cut functions,
 * and writes collar measurements back to the context.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorroRia.Pattern;

/// <summary>
/// 幅と高さのパラメータから長方形の格子を作る型紙部品の基底。
/// </summary>
internal abstract class PoloRectComponentBase : IPatternComponent
{
    /// <summary>格子の目標辺長（m）。</summary>
    protected const double PoloGuideTargetEdgeM = 0.01;

    /// <inheritdoc/>
    public abstract string Id { get; }

    /// <summary>
    /// Subclasses supply the piece id and label and the parameter keys for width and height, both
    /// in cm.
    /// </summary>
    protected abstract string PieceId { get; }

    protected abstract string Label { get; }

    protected abstract string WidthKey { get; }

    protected abstract string HeightKey { get; }

    /// <inheritdoc/>
    public virtual PatternBuildResult Build(
        BasicTorsoFile body,
        ResolvedParameters parameters,
        PatternBuildContext context)
    {
        // Parameters are in cm and the grid is in m, so 4.5 cm becomes 0.045 m.
        double widthM = parameters.GetNumber(WidthKey) / 100.0;
        double heightM = parameters.GetNumber(HeightKey) / 100.0;
        (double[] u, double[] v, int[][] triangles) = BuildRectGrid(0.0, widthM, 0.0, heightM, PoloGuideTargetEdgeM);
        // Flat pieces carry no 3D vertices and no named vertex groups.
        PatternPiece piece = new(
            PieceId,
            Label,
            [],
            triangles,
            u,
            v,
            new Dictionary<string, int[]>(),
            null,
            null);
        return new PatternBuildResult([piece]);
    }

    /// <summary>下段と上段の二つの長方形格子を縦に積み、一つの頂点列にまとめる。</summary>
    protected static (double[] U, double[] V, int[][] Triangles) StackRectGrids(
        double leftU, double rightU, double bottomV, double middleV, double topV, double targetEdgeM)
    {
        (double[] lowerU, double[] lowerV, int[][] lowerTriangles) =
            BuildRectGrid(leftU, rightU, bottomV, middleV, targetEdgeM);
        (double[] upperU, double[] upperV, int[][] upperTriangles) =
            BuildRectGrid(leftU, rightU, middleV, topV, targetEdgeM);
        // Upper triangle indices are shifted past the lower vertices: a lower grid of 2 by 2 cells
        // has 9 vertices, so upper index 0 becomes 9. The row at middleV is stored twice, once per
        // grid, so the halves share no vertex.
        int offset = lowerU.Length;
        double[] u = lowerU.Concat(upperU).ToArray();
        double[] v = lowerV.Concat(upperV).ToArray();
        int[][] triangles = lowerTriangles
            .Concat(upperTriangles.Select(tri => new[] { tri[0] + offset, tri[1] + offset, tri[2] + offset }))
            .ToArray();
        return (u, v, triangles);
    }

    /// <summary>目標辺長で分割した長方形の三角形格子を作る。</summary>
    protected static (double[] U, double[] V, int[][] Triangles) BuildRectGrid(
        double leftU, double rightU, double bottomV, double topV, double targetEdgeM)
    {
        // The 1e-6 m floor avoids division by zero, and each axis gets at least one cell, so a
        // zero width still yields a degenerate one-cell strip.
        double edge = Math.Max(targetEdgeM, 1e-6);
        // For example, 0.045 m at 0.01 m gives ceil(4.5) = 5 cells and 6 vertices per row, so
        // cells come out at or below the target.
        int nx = Math.Max(1, (int)Math.Ceiling(Math.Abs(rightU - leftU) / edge));
        // Row-major indexing in which each row holds nx + 1 vertices.
        int Idx(int x, int y) => y * (nx + 1) + x;

        int ny = Math.Max(1, (int)Math.Ceiling(Math.Abs(topV - bottomV) / edge));
        var u = new double[(nx + 1) * (ny + 1)];
        var v = new double[(nx + 1) * (ny + 1)];
        for (int y = 0; y <= ny; y++)
        {
            // Rows are spaced evenly as span divided by count, not by the target edge.
            double vv = bottomV + (topV - bottomV) * (y / (double)ny);
            for (int x = 0; x <= nx; x++)
            {
                int k = Idx(x, y);
                u[k] = leftU + (rightU - leftU) * (x / (double)nx);
                v[k] = vv;
            }
        }

        var triangles = new List<int[]>(nx * ny * 2);
        for (int y = 0; y < ny; y++)
        {
            for (int x = 0; x < nx; x++)
            {
                int p00 = Idx(x, y);
                int p10 = Idx(x + 1, y);
                int p01 = Idx(x, y + 1);
                int p11 = Idx(x + 1, y + 1);
                // Each cell is split along its p00–p11 diagonal into two triangles with the same
                // winding.
                triangles.Add([p00, p10, p11]);
                triangles.Add([p00, p11, p01]);
            }
        }

        return (u, v, triangles.ToArray());
    }

    /// <summary>
    /// 上端から下端へ向かう格子を作り、下端の行だけ中央を <paramref name="bottomBulgeM"/> だけ
    /// 下へ膨らませる（両端 0・中央最大の三角形状）。
    /// </summary>
    protected static (double[] U, double[] V, int[][] Triangles) BuildPocketGrid(
        double leftU, double rightU, double topV, double bottomV, double bottomBulgeM, double targetEdgeM)
    {
        // At least two cells per axis, so the bottom row always has a vertex at its middle, where
        // the bulge peaks.
        double edge = Math.Max(targetEdgeM, 1e-6);
        int nx = Math.Max(2, (int)Math.Ceiling(Math.Abs(rightU - leftU) / edge));
        int Idx(int x, int y) => y * (nx + 1) + x;

        int ny = Math.Max(2, (int)Math.Ceiling(Math.Abs(topV - bottomV) / edge));
        var u = new double[(nx + 1) * (ny + 1)];
        var v = new double[(nx + 1) * (ny + 1)];
        for (int y = 0; y <= ny; y++)
        {
            // Row 0 lies on topV and row ny on bottomV.
            double vv = topV + (bottomV - topV) * (y / (double)ny);
            bool isBottom = y == ny;
            for (int x = 0; x <= nx; x++)
            {
                double t = x / (double)nx;
                int k = Idx(x, y);
                u[k] = leftU + (rightU - leftU) * t;
                // The bulge is a tent over t: full at t = 0.5 and zero at both corners; with nx =
                // 4, t = 0.25 gets half the bulge.
                double bulge = isBottom ? bottomBulgeM * (1.0 - Math.Abs(2.0 * t - 1.0)) : 0.0;
                // Subtracting moves bottom-row points toward lower V, while interior rows stay
                // straight.
                v[k] = vv - bulge;
            }
        }

        var triangles = new List<int[]>(nx * ny * 2);
        for (int y = 0; y < ny; y++)
        {
            for (int x = 0; x < nx; x++)
            {
                int p00 = Idx(x, y);
                int p10 = Idx(x + 1, y);
                int p01 = Idx(x, y + 1);
                int p11 = Idx(x + 1, y + 1);
                triangles.Add([p00, p10, p11]);
                triangles.Add([p00, p11, p01]);
            }
        }

        return (u, v, triangles.ToArray());
    }
}

/// <summary>
/// ポロシャツの衿（台襟と左右の上襟）の部品。
/// 前後の衿ぐり長とゴージから付け線長を決め、台襟・上襟の扇形を作る。
/// </summary>
internal sealed class PoloCollarComponent : IPatternComponent
{
    /// <inheritdoc/>
    public string Id => "collar";

    /// <inheritdoc/>
    public PatternBuildResult Build(
        BasicTorsoFile body,
        ResolvedParameters parameters,
        PatternBuildContext context)
    {
        // These lengths exist only if neckline-recut ran earlier; a zero sum also means that step
        // found no shoulder anchors.
        if (!context.TryGet<double>("neckline.front_length", out double frontArc)
            || !context.TryGet<double>("neckline.back_length", out double backArc)
            || frontArc + backArc < 1e-6)
        {
            throw new InvalidOperationException(
                "衿部品の生成には neckline-recut が先行して実行されている必要があります。");
        }

        // Negative cm inputs are clamped to 0.
        double frontOpeningM = Math.Max(0.0, parameters.GetNumber("collar.frontOpeningCm") / 100.0);
        double lapelDropM = Math.Max(0.0, parameters.GetNumber("lapel.drop", 0.0) / 100.0);
        // A lapped front opening turns off the lapel drop.
        if (parameters.GetNumber("frontOpening.lap", 0.0) > 0.0) lapelDropM = 0.0;

        double neckWidthM = Math.Max(0.0, parameters.GetNumber("collar.frontNeckCm", 0.0) / 100.0);
        double goreInnerM = Math.Max(0.0, parameters.GetNumber("collar.gorgeCm", 0.0) / 100.0);
        double notchWidthM = Math.Max(0.0, parameters.GetNumber("collar.notchWidthCm", 0.0) / 100.0);
        double goreOuterM = goreInnerM;

        // 付け線長: 前衿ぐりの実測があればそれ、無ければ固定の前衿ぐり幅、どちらも無ければ衿ぐり全体で数える。
        context.TryGet<double>("neckline.front_to_gorge_length", out double frontToGorgeM);
        // With backArc 0.16 m and gorge 0.02 m, a measured front of 0.20 m gives 0.16 + 0.20 +
        // 0.04 = 0.40 m. With no measurement, a front neck width of 0.06 m gives 0.16 + 2·0.08 =
        // 0.32 m. Otherwise the result is both arcs plus twice the lapel drop.
        double attachLengthM = frontToGorgeM > 1e-9
            ? backArc + frontToGorgeM + 2.0 * goreOuterM
            : neckWidthM > 1e-9
                ? backArc + 2.0 * (neckWidthM + goreOuterM)
                : frontArc + backArc + 2.0 * lapelDropM;
        // Only logs; the text follows the same branch chosen above.
        Console.WriteLine($"  襟の付け線長（型紙側）: {attachLengthM * 100:F1}cm" + (frontToGorgeM > 1e-9
            ? $"（**前衿ぐりの実測（左右計）{frontToGorgeM * 100:F2}**＋ゴージ{goreOuterM * 100:F1}×2"
              + $"＋後{backArc * 100:F1}／固定値なら{neckWidthM * 100:F1}×2だった）"
            : neckWidthM > 1e-9
                ? $"（前衿ぐり{neckWidthM * 100:F1}×2＋ゴージ{goreOuterM * 100:F1}×2＋後{backArc * 100:F1}／襟ぐり全体は前{frontArc * 100:F1}なのでネックポイントで止めた）"
                : $"（前{frontArc * 100:F1}＋後{backArc * 100:F1}"
                  + (lapelDropM > 0.0 ? $"＋ラペル2×{lapelDropM * 100:F1}" : "＋ラペル無し")
                  + "）"));

        double standWidthM = parameters.GetNumber("collar.standWidthCm") / 100.0;
        double fallWidthM = parameters.GetNumber("collar.fallWidthCm") / 100.0;
        double foldRatio = parameters.GetNumber("collar.foldRatio");
        double edgeRatio = parameters.GetNumber("collar.edgeRatio");
        // Fold and edge lengths are ratios of the attach line taken before the gorges are removed.
        double foldLengthM = attachLengthM * foldRatio;
        double edgeLengthM = attachLengthM * edgeRatio;

        // Two gorge lengths come off each line, and floors of 1 cm and 5 mm keep the sector
        // lengths positive.
        double innerLengthM = Math.Max(0.01, attachLengthM - 2.0 * goreInnerM);
        double foldLengthForCollarM = Math.Max(0.005, foldLengthM - 2.0 * goreInnerM);
        double edgeLengthForCollarM = Math.Max(0.005, edgeLengthM - 2.0 * goreInnerM);
        // The share of the attach length taken by one gorge, or 0 when the attach length is 0.
        double gorgeFraction = attachLengthM > 1e-9 ? goreInnerM / attachLengthM : 0.0;
        // The stand opening is limited to the range from 0 to the front opening.
        double standOpeningM = Math.Clamp(
            parameters.GetNumber("collar.standFrontOpeningCm", 0.0) / 100.0, 0.0, frontOpeningM);

        // 上襟の先端の細り: ゴージがあればノッチ幅の比、ラペルだけなら 0.3。
        double collarWidthM = standWidthM + fallWidthM;
        // With a gorge, the span is gorge / attach and the tip ratio is notch / collar width
        // clamped to [0.05, 1], e.g. 0.03 / 0.07 ≈ 0.43. With only a lapel, the span is lapel /
        // attach and the ratio 0.3; otherwise there is no taper.
        LapelTaper? fallTaper = goreInnerM > 1e-9 && attachLengthM > 1e-9 && collarWidthM > 1e-9
            ? new LapelTaper(goreOuterM / attachLengthM, Math.Clamp(notchWidthM / collarWidthM, 0.05, 1.0))
            : lapelDropM > 1e-9 && attachLengthM > 1e-9
                ? new LapelTaper(lapelDropM / attachLengthM, 0.3)
                : null;

        // 台襟の高さを前端で落とす指定があれば、台襟だけ別の細りにする。
        double standTipRatio = Math.Clamp(parameters.GetNumber("collar.standTipRatio", 1.0), 0.0, 1.0);
        // Half the measured front over the attach line, clamped to [0.02, 0.45]; for example, 0.20
        // / 2 / 0.40 = 0.25.
        double standTipSpan = frontToGorgeM > 1e-9 && attachLengthM > 1e-9
            ? Math.Clamp(frontToGorgeM / 2.0 / attachLengthM, 0.02, 0.45)
            : 0.0;
        // Without a measured front, or with a tip ratio of 1, the stand reuses the same taper
        // instance as the fall.
        LapelTaper? standTaper = standTipRatio < 0.999999999 && standTipSpan > 1e-9
            ? new LapelTaper(standTipSpan, standTipRatio)
            : fallTaper;
        // Logs only when a separate stand taper was made; two nulls count as the same.
        if (!ReferenceEquals(standTaper, fallTaper))
        {
            Console.WriteLine($"  **台襟の高さを前端で落とす**: 端で{standTipRatio * 100:F0}%"
                + $"（付け線の{standTipSpan * 100:F1}%＝{standTipSpan * attachLengthM * 100:F1}cmかけて戻す）"
                + $"／台襟幅{standWidthM * 100:F1}cm → 端で{standWidthM * standTipRatio * 100:F1}cm");
        }

        PatternPiece stand = BuildAnnularSector(
            "collar_stand", "台襟",
            CollarSector.FromArcs(innerLengthM, foldLengthForCollarM, standWidthM, true) with
            {
                Taper = standTaper,
                GorgeM = goreInnerM,
                GorgeFraction = gorgeFraction,
            },
            StandHalfOpeningAt);
        // One sector serves both fall halves: the left takes s in [0, 0.5] and the right [0.5, 1],
        // shifted in U by twice the larger radius, or the longer arc when that is shorter (a flat
        // sector's radius is huge), plus 2 cm so the two pieces do not overlap.
        CollarSector fallSector = CollarSector.FromArcs(edgeLengthForCollarM, foldLengthForCollarM, fallWidthM, false) with
        {
            Taper = fallTaper,
            GorgeM = goreInnerM,
            GorgeFraction = gorgeFraction,
        };

        // 襟の終端を直角から傾けて切る。
        double tiltRad = parameters.GetNumber("collar.gorgeAngleDeg", 0.0) * Math.PI / 180.0;
        // Without a notch width, the full collar width is used as the cut edge.
        double endWidthM = notchWidthM > 1e-9 ? notchWidthM : collarWidthM;
        // Only a positive tilt is logged, while EndCutAt uses tiltRad as given.
        if (tiltRad > 1e-9)
        {
            Console.WriteLine($"  襟の終端を斜めに切った: 直角から{tiltRad * 180.0 / Math.PI:F1}度"
                + $"（付け線となす角{90.0 - tiltRad * 180.0 / Math.PI:F1}度）／外端で{CollarSpec.EndCutM(1.0, endWidthM, tiltRad) * 100:F2}cm手前へ");
        }

        // 上襟は左右に分け、右側は左側と重ならないよう U 方向へずらして置く。
        PatternPiece[] falls =
        [
            BuildAnnularSector("collar_fall", "上襟(左)", fallSector, FallOpeningAt, 0.0, 0.5),
            BuildAnnularSector("collar_fall_right", "上襟(右)", fallSector, FallOpeningAt, 0.5, 1.0,
                Math.Min(2.0 * Math.Max(fallSector.RInner, fallSector.ROuter), Math.Max(fallSector.OuterArcM, fallSector.InnerArcM)) + 0.02),
        ];

        // Stored for components later in the same pipeline.
        context.Set("polo.collar.attachLengthM", attachLengthM);
        context.Set("polo.collar.frontOpeningM", frontOpeningM);
        context.Set("polo.collar.foldLengthM", foldLengthM);
        context.Set("polo.collar.standWidthM", standWidthM);
        return new PatternBuildResult([stand, .. falls]);

        // 上襟の前端の開き（付け線長に対する比）。幅方向に台襟の開きから前の開きへ変わる。
        double FallHalfOpeningAt(double h)
        {
            // The !(x > 1e-9) form also rejects NaN. The opening runs linearly from the stand
            // opening at h = 0 to the front opening at h = 1, is halved and divided by the attach
            // length: 0.02 and 0.06 at h = 0.5 give 0.04, halved to 0.02, over 0.40 = 0.05.
            if (!(attachLengthM > 1e-9) || !(frontOpeningM > 1e-9)) return 0.0;
            return Math.Min(0.45,
                0.5 * (standOpeningM + (frontOpeningM - standOpeningM) * Math.Clamp(h, 0.0, 1.0)) / attachLengthM);
        }

        // 台襟の前端の開き（幅方向に一定）。
        double StandHalfOpeningAt(double h)
        {
            // The result is the same for every row.
            if (!(attachLengthM > 1e-9) || !(standOpeningM > 1e-9)) return 0.0;
            return Math.Min(0.45, 0.5 * standOpeningM / attachLengthM);
        }

        // 終端の斜め切りで削る量（付け線長に対する比）。
        double EndCutAt(double s)
        {
            if (!(attachLengthM > 1e-9)) return 0.0;
            return Math.Min(0.45, CollarSpec.EndCutM(s, endWidthM, tiltRad) / attachLengthM);
        }

        // Capped at 0.45, so the usable range 1 − 2h never drops below 0.1.
        double FallOpeningAt(double s) => Math.Min(0.45, FallHalfOpeningAt(s) + EndCutAt(s));
    }

    /// <summary>
    /// 扇形の <paramref name="fFrom"/>〜<paramref name="fTo"/> の範囲を、両端の開きを除いて
    /// 約 1 cm 間隔の格子に分割した型紙パーツを作る。
    /// </summary>
    private static PatternPiece BuildAnnularSector(
        string id, string label, CollarSector sector,
        Func<double, double> halfOpeningAt,
        double fFrom = 0.0, double fTo = 1.0,
        double offsetU = 0.0)
    {
        // The cell count along the length follows the longer arc over the covered fraction at
        // about 1 cm per cell, with at least 4.
        int nt = Math.Max(4, (int)Math.Ceiling(Math.Max(sector.OuterArcM, sector.InnerArcM) * (fTo - fFrom) / 0.01));
        int Idx(int ti, int ri) => ri * (nt + 1) + ti;

        int ny = Math.Max(2, (int)Math.Ceiling(sector.WidthM / 0.01));
        var u = new double[(nt + 1) * (ny + 1)];
        var v = new double[(nt + 1) * (ny + 1)];
        for (int ri = 0; ri <= ny; ri++)
        {
            double v2 = ri / (double)ny;
            // The opening function receives the row's fraction across the width, so each row is
            // trimmed by its own amount.
            double h = Math.Clamp(halfOpeningAt(v2), 0.0, 0.45);
            // Maps [fFrom, fTo] into the usable [h, 1 − h], trimming both ends by h; for the right
            // half with h = 0.05, s runs from 0.5 to 0.95. Since fFrom = 0.5 always maps to s =
            // 0.5, both halves meet at the centre whatever h is.
            double sFrom = h + (1.0 - 2.0 * h) * fFrom;
            double sTo = h + (1.0 - 2.0 * h) * fTo;
            for (int ti = 0; ti <= nt; ti++)
            {
                var uvr = sector.Uv(sFrom + (sTo - sFrom) * (ti / (double)nt), v2);
                u[Idx(ti, ri)] = uvr.Item1 + offsetU;
                v[Idx(ti, ri)] = uvr.Item2;
            }
        }

        // Uses the same two-triangles-per-cell split as the rectangle grids.
        var cellTriangles =
            from ry in Enumerable.Range(0, ny)
            from rx in Enumerable.Range(0, nt)
            let p00 = Idx(rx, ry)
            let p10 = Idx(rx + 1, ry)
            let p01 = Idx(rx, ry + 1)
            let p11 = Idx(rx + 1, ry + 1)
            from tri in new[] { new[] { p00, p10, p11 }, new[] { p00, p11, p01 } }
            select tri;
        var tris = cellTriangles.ToArray();

        // The sector is kept on the piece together with its grid.
        return new PatternPiece(id, label, [], tris, u, v, new Dictionary<string, int[]>(), null, sector);
    }
}
