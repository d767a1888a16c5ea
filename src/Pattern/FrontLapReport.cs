/*
 * Measures a simulated front closure from triangles tagged FrontLeft and FrontRight: each panel
 * goes into a spatial grid, and Coverage tests each triangle centroid along its outward normal
 * against the other panel's grid. FrontRight covered by FrontLeft counts as proper lap, and
 * FrontLeft covered by FrontRight counts as reversed order. A scan of vertex X extremes every 5 cm
 * of height gives the real overlap width, and all results become Japanese report lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorroRia.Pattern;

/// <summary>
/// 打ち合わせの中身を採寸で数える。
/// 表の三角形が裏に当たるかで順序を数える。
/// 三角形どうしを総当たりで数えると三角が多い衣装では動かないので、格子に入れて近い所だけ当てる。
/// </summary>
public static class FrontLapReport
{
    /// <summary>
    /// Returns an empty string when the triangle and panel counts differ, when there are no body
    /// vertices, or when either front panel has no triangles.
    /// </summary>
    public static string Measure(IReadOnlyList<Vec3> verts, IReadOnlyList<int[]> tris, IReadOnlyList<PanelId> panels, IReadOnlyList<Vec3> bodyVerts, double lapCm, double? lapTopY = null)
    {
        if (tris.Count != panels.Count || bodyVerts.Count == 0)
        {
            return "";
        }
        // Only the reversed-order pass fills this, from centroids above the lap top; that area
        // stays out of the reversed total and out of its box.
        double aboveHit = 0;
        var dL = new List<int[]>();
        var dR = new List<int[]>();
        for (var i = 0; i < tris.Count; i++)
        {
            if (panels[i] == PanelId.FrontLeft)
            {
                dL.Add(tris[i]);
            }
            else if (panels[i] == PanelId.FrontRight)
            {
                dR.Add(tris[i]);
            }
        }
        if (dL.Count == 0 || dR.Count == 0)
        {
            return "";
        }
        var gL = LayerTuck.BuildTriangleGrid(verts, dL);
        var gR = LayerTuck.BuildTriangleGrid(verts, dR);
        // 三角形どうしの総当たりにしない（三角が多い衣装で違反数えが動かなくなる）。
        // 身体の格子を先にひとつ作り、外向きの判定もそこを通す。
        Dictionary<(int, int, int), List<int>> bodyGrid = LayerTuck.BuildPointGrid(bodyVerts);
        // Start inverted so that an empty box stays recognisable; the box is printed only when its
        // X range has positive width.
        var badX = (double.MaxValue, double.MinValue);
        var badY = (double.MaxValue, double.MinValue);

        (double above, double total) Coverage(List<int[]> from, Dictionary<(int, int, int), List<(Vec3 A, Vec3 B, Vec3 C)>> against, bool markBad = false)
        {
            var above = 0.0;
            var total = 0.0;
            foreach (var t in from)
            {
                if (t.Length < 3 || t[0] >= verts.Count || t[1] >= verts.Count || t[2] >= verts.Count)
                {
                    continue;
                }
                var a = verts[t[0]];
                var b = verts[t[1]];
                var cc = verts[t[2]];
                var area = LayerTuck.TriangleArea(a, b, cc);
                if (area <= 1e-12)
                {
                    continue;
                }
                // Includes triangles later diverted to aboveHit, so they stay in the printed
                // denominator.
                total += area;
                var ctr = new Vec3((a.X + b.X + cc.X) / 3.0, (a.Y + b.Y + cc.Y) / 3.0, (a.Z + b.Z + cc.Z) / 3.0);
                var n = LayerTuck.OutwardNormal(a, b, cc, ctr, bodyVerts, bodyGrid);
                // A triangle with no outward normal, or one the other panel does not cover, adds
                // to total only.
                if (n is not { } nn || !LayerTuck.Covered(against, ctr, nn))
                {
                    continue;
                }
                if (markBad && AboveLapTop(ctr))
                {
                    aboveHit += area;
                    continue;
                }
                above += area;
                if (markBad)
                {
                    badX = (Math.Min(badX.Item1, ctr.X), Math.Max(badX.Item2, ctr.X));
                    badY = (Math.Min(badY.Item1, ctr.Y), Math.Max(badY.Item2, ctr.Y));
                }
            }
            return (above, total);
        }

        bool AboveLapTop(Vec3 g)
        {
            if (lapTopY is { } top)
            {
                return g.Y > top + FrontLapFixer.LapTopMarginCm;
            }
            return false;
        }
        // The second pass swaps the roles, and only it marks the reversed places.
        var bL = Coverage(dR, gL, markBad: false);
        var bR = Coverage(dL, gR, markBad: true);
        // 実際の重なり幅: 左前端と右前端のX方向の距離。
        bool InVertsL(int v) => v < verts.Count;
        bool InVertsR(int v) => v < verts.Count;
        double sMinY = double.MaxValue;
        double sMaxY = double.MinValue;
        foreach (var t in dL)
        {
            foreach (var vi in t)
            {
                if (vi < verts.Count)
                {
                    sMinY = Math.Min(sMinY, verts[vi].Y);
                    sMaxY = Math.Max(sMaxY, verts[vi].Y);
                }
            }
        }
        var widths = new List<string>();
        if (sMaxY > sMinY)
        {
            var lIdx = dL.SelectMany(t => t).Distinct().Where(InVertsL).ToArray();
            var rIdx = dR.SelectMany(t => t).Distinct().Where(InVertsR).ToArray();
            // Steps down from the top of FrontLeft in 5 cm bands of ±1.5 cm, so vertices between
            // bands are ignored and a band lacking either panel gives no entry.
            for (double y0 = sMaxY; y0 >= sMinY; y0 -= 5.0)
            {
                double lx = double.MinValue, rx = double.MaxValue;
                foreach (var i1 in lIdx)
                {
                    if (Math.Abs(verts[i1].Y - y0) <= 1.5)
                    {
                        lx = Math.Max(lx, verts[i1].X);
                    }
                }
                foreach (var i2 in rIdx)
                {
                    if (Math.Abs(verts[i2].Y - y0) <= 1.5)
                    {
                        rx = Math.Min(rx, verts[i2].X);
                    }
                }
                if (lx != double.MinValue && rx != double.MaxValue)
                {
                    // For example, lx 2.0 and rx -1.5 print 3.5, while lx -1.0 and rx 0.5 print an
                    // opening of 1.5; each entry is labelled by its depth below the top.
                    var w = lx - rx; // 正=重なっている、負=開いている
                    widths.Add($"{sMaxY - y0:F0}cm下={(w >= 0 ? $"{w:F1}" : $"開き{-w:F1}")}");
                }
            }
        }
        var widthText = widths.Count > 0 ? $"\n  実際の重なり幅（設計{lapCm:F1}cm）: " + string.Join(" ", widths) : "";
        // Under 1 cm² of covered under-front means no overlap; otherwise reversed area above a
        // quarter of it, such as 60 against 200, flags reversed order.
        var verdict = bL.above < 1 ? "**重なっていない**（設計どおりに裁ってあっても、収束後に離れている）" : bR.above > bL.above * 0.25 ? "**順序が逆の場所が多い**（上前身頃が下前身頃に潜っている）" : "上が下を覆っている";
        var lapText = $"\n打ち合わせ（設計{lapCm:F1}cm）: {verdict}\n  下前身頃のうち上に覆われている={bL.above:F0}cm²／{bL.total:F0}cm²" +
                $"\n  上前身頃のうち下に潜っている（順序が逆）={bR.above:F0}cm²／{bR.total:F0}cm²";
        var reversedText = bR.above > 1 && badX.Item2 > badX.Item1 ? $"\n  逆転の場所（cm）: X {badX.Item1:F1}〜{badX.Item2:F1} / 高さ {badY.Item1:F1}〜{badY.Item2:F1}" : "";
        var aboveTopText = lapTopY is { } topF ? $"\n  区間の上（V字、{topF:F1}cm より上）で光線が右に当たる={aboveHit:F0}cm²（打ち合わせではないので数えない）" : "";
        // Each part begins with a newline, so the result can be appended to a longer report.
        return lapText + reversedText + aboveTopText + widthText;
    }
}
