/*
 * Builds one diagnostic line that compares a collar's pattern pieces with the draped garment.
 * Measure first turns each panel's flattened layout into a map from vertex number to UV. It then
 * measures the collar-stand grid's first and last rows, both on the stand's own pattern
 * coordinates and through the 3D vertex positions, and remeasures the first row on every panel
 * layout. Next it checks how the stand's end vertices and fold-line ends sit against the matching
 * lapel's gorge and roll line, and sums the rows of every collar-fall grid. Each section adds at
 * most one part, and the parts are joined with a bar.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorroRia.Pattern;

/// <summary>
/// <para>襟の<b>型紙</b>を測り、台襟・上襟の線の長さと、ラペルとの位置関係を診断用の1行にまとめる。</para>
/// </summary>
public static class CollarPatternCheck
{
    /// <summary>襟の型紙を測る。診断パネルに出す行（前付き）。</summary>
    public static string Measure(Vec3[] verts,
        IReadOnlyList<(PanelId Id, int[] PanelOrder, LscmResult Layout)> panels,
        SectorPanelMesh[] sectors, LapelShape[] lapels)
    {
        // With no sector grids at all there is nothing to measure, so the method returns this
        // fixed message at once.
        if (sectors.Length == 0) return "襟の型紙の照合: 襟の格子が無い";

        // パネルごとの展開座標（頂点番号→UV）
        var uvByPanel = new List<(PanelId Id, Dictionary<int, (double U, double V)> Uv)>();
        foreach (var (id, panelOrder, lay) in panels)
        {
            // A layout whose U count differs from the panel's vertex order can't be paired index
            // by index, so that panel is left out and none of its edges can count as lying on a
            // panel.
            if (lay.U.Length != panelOrder.Length) continue;
            var d = new Dictionary<int, (double, double)>();
            // The i-th vertex of the order gets the i-th UV; a vertex listed twice keeps the last
            // UV written.
            for (int i = 0; i < panelOrder.Length; i++) d[panelOrder[i]] = (lay.U[i], lay.V[i]);
            uvByPanel.Add((id, d));
        }
        // Only the first grid with the CollarStand id is used; without one, sections one, two and
        // two-b are skipped and only the collar-fall sums can fill the line.
        var stand = Array.Find(sectors, s => s.Id == PanelId.CollarStand);

        var lines = new List<string>();

        // ===== ① 台襟：襟ぐりの線に付ける側の長さ =====
        if (stand is not null && stand.Rows >= 2 && stand.Cols >= 2)
        {
            // 型紙の付け線＝行 0（閉じた格子なら閉じ目込み）。
            // 2D の長さ = PatternU/PatternV / 3D の長さ = 頂点の位置。
            var (len2D, len3D) = NeckEdgeLength(stand, 0, verts);

            // 最下段の行（折り目）の長さ
            var (armLen2D, armLen3D) = NeckEdgeLength(stand, stand.Rows - 1, verts);

            // 同じ行を各パネルの展開図で測った長さと、どのパネルにも載っていない辺の本数
            var (interiorSum, interiorCount, interiorNames) = FindInteriorEdgeLength(stand, 0, uvByPanel);

            // The percent is the stand's pattern length divided by the layout sum, minus one; e.g.
            // 41.00cm against 40.00cm prints +1.00cm and +2.5%. A layout sum under 1e-9 prints 0
            // instead of dividing by zero.
            lines.Add($"**襟ぐり線（ドレープ側の展開） {interiorSum * 100:F2}cm**" +
                      $"（{interiorNames}" +
                      $"{(interiorCount > 0 ? $"／部品をまたぐので数えなかった辺 {interiorCount}本" : "")}" +
                      ") 対 " +
                      $"**台襟の型紙の付け線 {len2D * 100:F2}cm**" +
                      $"（差 {(len2D - interiorSum) * 100:+0.00;-0.00}cm" +
                      $"＝{(interiorSum > 1e-9 ? (len2D / interiorSum - 1) * 100 : 0):+0.0;-0.0}%" +
                      $"／同じ線の3D長 {len3D * 100:F2}cm）");

            lines.Add($"台襟の型紙の折り目 {armLen2D * 100:F2}cm（3D {armLen3D * 100:F2}cm）");
        }

        // ===== ② 台襟の付け線の両端と、ラペルの上端との距離 =====
        if (stand is not null && stand.Cols >= 2 && lapels.Length > 0)
        {
            var tipDists = new List<string>();
            // Only the first and last columns of row 0 are checked, so their vertex number is
            // simply PhysicsIndices at the column index.
            foreach (int ci in new[] { 0, stand.Cols - 1 })
            {
                int phys = stand.PhysicsIndices[ci];
                // A negative or out-of-range vertex number skips that end without any message.
                if (phys < 0 || phys >= verts.Length) continue;
                var tip = verts[phys];
                // The side is chosen by the sign of X: a tip with negative X is matched to the
                // lapel whose HostPanel value is 12, any other tip to 13, and a missing match
                // writes a marker instead of a distance.
                var lap = Array.Find(lapels, x => (int)x.HostPanel == (tip.X < 0 ? 12 : 13));
                if (lap is null) { tipDists.Add($"端{ci}: ★合うラペルが無い"); continue; }
                var gorge = lap.GorgePoint;
                double d = (gorge - tip).Length();
                tipDists.Add($"端{ci} (X{tip.X * 100:F2},Y{tip.Y * 100:F2},Z{tip.Z * 100:F2})" +
                             $"→肩先 (X{gorge.X * 100:F2},Y{gorge.Y * 100:F2},Z{gorge.Z * 100:F2}) **{d * 100:F2}cm**");
            }
            // If both ends were skipped, no part is added.
            if (tipDists.Count > 0) lines.Add("台襟の付け線の端とラペルの上端の距離: " +
                string.Join(" ／ ", tipDists));
        }

        // ===== ②b 襟の折り線の端とラペルの返り線の上端はつながっているか =====
        if (stand is not null && stand.Rows >= 2 && stand.Cols >= 2 && lapels.Length > 0)
        {
            var bL = new List<string>();
            foreach (int ci in new[] { 0, stand.Cols - 1 })
            {
                int row = stand.Rows - 1;              // 襟の折り線＝最下段
                int ePt = stand.PhysicsIndices[row * stand.Cols + ci];                          // 襟の折り線の端
                // The neighbour is one column inward from the end: column 1 for the left end,
                // Cols-2 for the right, so with exactly two columns each end's neighbour is the
                // other end.
                int pPt = stand.PhysicsIndices[row * stand.Cols + (ci == 0 ? 1 : stand.Cols - 2)]; // ひとつ内側の点
                int stT = stand.PhysicsIndices[ci];                                            // 台襟の付け線の端
                if (ePt < 0 || pPt < 0 || stT < 0) continue;
                if (ePt >= verts.Length || pPt >= verts.Length) continue;
                var end = verts[ePt];
                var lap = Array.Find(lapels, x => (int)x.HostPanel == (end.X < 0 ? 12 : 13));
                if (lap is null) { bL.Add($"列{ci}: ★合うラペルが無い"); continue; }
                var gp = lap.GorgePoint;
                double gap = (end - gp).Length();
                // outward runs from the inner neighbour to the end vertex, and gy runs from the
                // lapel's BreakPoint to its GorgePoint; the angle between them is reported.
                var outward = end - verts[pPt];           // 外へ向かう向き
                var gy = gp - lap.BreakPoint;            // 返り線の向き
                double n1 = outward.Length(), n2 = gy.Length();
                // The cosine is clamped to [-1, 1] so rounding can't make Acos return NaN, and a
                // vector shorter than 1e-6 prints a dash; perpendicular vectors give a dot of 0
                // and 90 degrees.
                string turn = n1 > 1e-6 && n2 > 1e-6 ? $"{Math.Acos(Math.Clamp(outward.Dot(gy) / (n1 * n2), -1, 1)) * 180 / Math.PI:F0}度" : "—";
                bL.Add($"列{ci}: 襟の折り線の端 (X{end.X * 100:F2},Y{end.Y * 100:F2},Z{end.Z * 100:F2})" +
                       $" ／ ラペルの返り線の上端＝27 (X{gp.X * 100:F2},Y{gp.Y * 100:F2},Z{gp.Z * 100:F2})" +
                       $" → **離れ {gap * 100:F2}cm**（2本のなす角 {turn}）");
            }
            // Every lapel's roll-line length is listed whatever happened to the ends, so with any
            // lapel present this section always adds its part.
            foreach (var lap in lapels) bL.Add($"{lap.HostPanel} の返り線(22→27) {(lap.GorgePoint - lap.BreakPoint).Length() * 100:F2}cm" +
                "（実物26.27cm）");
            if (bL.Count > 0) lines.Add("**返り線は繋がっているか**（実物では1本の連続した線）: " + string.Join(" ／ ", bL));
        }

        // ===== ③ 上襟：型紙の内側（行 0）と外端（最下段） =====
        double innerSum2D = 0, innerSum3D = 0, outerSum = 0;
        var innerNames = new List<string>();
        foreach (var pan in sectors)
        {
            // Every grid counted as a collar fall and at least 2×2 adds its row 0 and last row to
            // the sums, while only its 2D inner length is named.
            if (!PanelIds.IsCollarFall(pan.Id)) continue;
            if (pan.Rows < 2 || pan.Cols < 2) continue;
            var (innerLen, innerLen3D) = NeckEdgeLength(pan, 0, verts);
            var (outerLen2D, outerLen3D) = NeckEdgeLength(pan, pan.Rows - 1, verts);
            innerSum2D += innerLen;
            innerSum3D += innerLen3D;
            outerSum += outerLen2D;
            innerNames.Add($"{pan.Id} {innerLen * 100:F2}");
        }
        // When no fall grid was measured this part is omitted, and the fixed fallback below is
        // returned only if no section added anything.
        if (innerNames.Count > 0)
            lines.Add($"**上襟の型紙の内側（折り目） {innerSum2D * 100:F2}cm**" +
                      $"（{string.Join("＋", innerNames)}／3D {innerSum3D * 100:F2}cm）" +
                      $"／上襟の型紙の外端 {outerSum * 100:F2}cm");

        // ----- 集約 --------------------------------------------------------
        if (lines.Count != 0)
            return "襟の型紙の照合: " + string.Join(" ｜ ", lines);

        return "襟の型紙の照合: 測れず";
    }

    // ---- ヘルパー -----------------------------------------------------

    /// <summary>格子の1行の長さ。2D の長さ＋3D の長さ。閉じた格子は閉じ目の辺も加える。</summary>
    private static (double Len2D, double Len3D) NeckEdgeLength(SectorPanelMesh pan, int row, Vec3[] verts)
    {
        // A closed grid's pattern rows are read as Cols+1 points, so the 2D walk covers Cols edges
        // including the seam edge, against Cols-1 for an open grid; colsN is also the row stride.
        int colsN = pan.IsClosed ? pan.Cols + 1 : pan.Cols;

        // まず2D
        double sum2D = 0;
        for (int c = 0; c + 1 < colsN; c++)
        {
            int col = row * colsN + c;
            int colNext = row * colsN + c + 1;
            // If the pattern arrays end early, the sum stops there instead of throwing, which
            // gives a partial length.
            if (colNext >= pan.PatternU.Length) break;
            double du = pan.PatternU[col] - pan.PatternU[colNext];
            double dv = pan.PatternV[col] - pan.PatternV[colNext];
            sum2D += Math.Sqrt(du * du + dv * dv);
        }

        // 3D：同じ頂点のペア
        double sum3D = 0;
        int c2 = 0;
        // The 3D walk uses PhysicsIndices with Cols entries per row, and the modulo joins the last
        // column back to column 0 on a closed grid; with Cols 8 the edges are 0-1 through 7-0.
        while (c2 < (pan.IsClosed ? pan.Cols : pan.Cols - 1))
        {
            int i = pan.PhysicsIndices[row * pan.Cols + c2];
            int j = pan.PhysicsIndices[row * pan.Cols + (c2 + 1) % pan.Cols];
            // Edges with a negative or out-of-range vertex number add nothing, so the 3D length
            // can come out shorter than the 2D one.
            if (i >= 0 && j >= 0 && i < verts.Length && j < verts.Length)
                sum3D += (verts[j] - verts[i]).Length();
            c2++;
        }
        return (sum2D, sum3D);
    }

    /// <summary>格子の1行の辺を、各パネルの展開図の上で測って足す（両端の頂点がそのパネルに載っている辺だけ）。
    /// 返り値は 2D の長さの合計、どのパネルにも載っていない辺の本数、パネルごとの長さの一覧。</summary>
    private static (double 合計, int 本数, string 名前一覧) FindInteriorEdgeLength(SectorPanelMesh pan, int row,
        List<(PanelId Id, Dictionary<int, (double U, double V)> Uv)> uvByPanel)
    {
        double sum2D = 0;
        int cnt = 0;
        var names = new List<string>();
        // For each panel, sums only the row edges whose two vertices both have UVs in that panel's
        // layout; an edge found on two layouts is counted in both.
        foreach (var (id, uvDict) in uvByPanel)
        {
            double rowSum = 0;
            int rowCount = 0;
            int c = 0;
            while (c < (pan.IsClosed ? pan.Cols : pan.Cols - 1))
            {
                int i = pan.PhysicsIndices[row * pan.Cols + c];
                int j = pan.PhysicsIndices[row * pan.Cols + (c + 1) % pan.Cols];
                if (uvDict.TryGetValue(i, out var u1) && uvDict.TryGetValue(j, out var u2))
                {
                    double du = u1.U - u2.U;
                    double dv = u1.V - u2.V;
                    rowSum += Math.Sqrt(du * du + dv * dv);
                    rowCount++;
                }
                c++;
            }
            // Panels that hold none of the row's edges are neither summed nor named.
            if (rowCount > 0)
            {
                sum2D += rowSum;
                names.Add($"{id} {rowSum * 100:F2}");
            }
        }

        // どのパネルにも載っていない辺を数える
        int c2 = 0;
        while (c2 < (pan.IsClosed ? pan.Cols : pan.Cols - 1))
        {
            int i = pan.PhysicsIndices[row * pan.Cols + c2];
            int j = pan.PhysicsIndices[row * pan.Cols + (c2 + 1) % pan.Cols];
            // An edge whose ends lie on different panels counts as missing, because both ends must
            // share one layout.
            bool onAnyPanel = uvByPanel.Any(p => p.Uv.ContainsKey(i) && p.Uv.ContainsKey(j));
            if (!onAnyPanel) cnt++;
            c2++;
        }
        return (sum2D, cnt, string.Join("＋", names));
    }
}
