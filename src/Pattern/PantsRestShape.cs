/*
 * Holds the resting trousers mesh, plus one grid of vertex indices and a matching pattern-UV grid
 * per panel key. EdgeLengthReport compares each grid edge's 3D length with its UV length, first by
 * direction and band over all panels, then as totals along fixed lines of front_L. SectorPanels
 * flattens the four panel grids row-major into SectorPanelMesh values. Both methods index every
 * grid as Rows×Cols and expect PanelGrids and PanelUv to share keys.
 */
namespace NorroRia.Pattern;

/// <summary>
/// ズボンの静止形状：静止メッシュと、パネルごとの格子・型紙UVを保持する。
///
/// <see cref="PanelGrids"/> は各パネルの格子点の頂点番号、<see cref="PanelUv"/> は同じ格子点の型紙座標。
/// 辺長の差は型紙と3D表面上の長さの差で、布の静止ひずみになる（<see cref="EdgeLengthReport"/>）。
/// </summary>
public sealed record PantsRestShape(
    Vec3[] Vertices,
    int[][] Triangles,
    string[] TrianglePanelKeys,
    int[] WaistRingIndices,
    IReadOnlyDictionary<string, int[,]> PanelGrids,
    IReadOnlyDictionary<string, (double U, double V)[,]> PanelUv,
    int Rows,
    int Cols,
    int CrotchRow,
    string Diagnostics)
{
    /// <summary>型紙と3Dの辺長差（Diagnostics向け）。</summary>
    public string EdgeLengthReport()
    {
        // With CrotchRow 10, row 9 is leg, row 10 is the crotch row and row 11 is rise; an edge is
        // banded by its starting row only.
        string Band(int r) => r < CrotchRow ? "脚" : r == CrotchRow ? "股の行" : "股上";

        // 格子方向（列・行・斜め）と方向帯ごとに平均と最大の歪みを並べる。
        var bands = new[] { ("列(周)", 0, 1), ("行(丈)", 1, 0), ("斜め", 1, 1) };
        // These strings must match Band's return values exactly, because rows are filtered by
        // string comparison.
        var bandNames = new[] { "脚", "股の行", "股上" };
        var rows = new List<string>();
        foreach (var (label, dr, dc) in bands)
        {
            foreach (var band in bandNames)
            {
                double maxRel = 0, sumRel = 0;
                var count = 0;
                var worst = "";
                foreach (var (key, grid) in PanelGrids)
                {
                    var uv = PanelUv[key];
                    // The bounds r + dr < Rows and c + dc < Cols keep the neighbouring grid point
                    // inside the grid for every direction.
                    for (var r = 0; r + dr < Rows; r++)
                    {
                        if (Band(r) != band)
                        {
                            continue;
                        }

                        for (var c = 0; c + dc < Cols; c++)
                        {
                            // Grid points that share one vertex form a collapsed edge with no 3D
                            // length, so they are skipped.
                            if (grid[r, c] == grid[r + dr, c + dc])
                            {
                                continue;
                            }

                            var d3 = (Vertices[grid[r + dr, c + dc]] - Vertices[grid[r, c]]).Length();
                            var (u0, v0) = uv[r, c];
                            var (u1, v1) = uv[r + dr, c + dc];
                            var du = Math.Sqrt((u1 - u0) * (u1 - u0) + (v1 - v0) * (v1 - v0));
                            // Zero-length pattern edges are skipped so the relative error never
                            // divides by zero.
                            if (du < 1e-9)
                            {
                                continue;
                            }

                            // Error is measured against the pattern length: a 10.0mm pattern edge
                            // that is 10.5mm in 3D gives 0.05, shown as 5.00%.
                            var rel = Math.Abs(d3 - du) / du;
                            sumRel += rel;
                            count++;
                            if (rel > maxRel)
                            {
                                maxRel = rel;
                                // Column 0 is labelled inner leg/crotch curve, and an edge ending
                                // in the last column is labelled side seam.
                                var frag = c == 0 ? "内股/股ぐり" : c + dc == Cols - 1 ? "脇線" : $"列{c}";
                                worst = $"{key} 行{r} {frag} 型紙{du * 1000:F1}mm→3D{d3 * 1000:F1}mm";
                            }
                        }
                    }
                }

                // Direction-band pairs with no measured edges add no report row.
                if (count == 0)
                {
                    continue;
                }

                rows.Add($"    {label,-6}{band,-6} 平均{sumRel / count * 100,6:F2}% 最大{maxRel * 100,6:F2}%  {worst}");
            }
        }

        // 線に沿った合計（脇・内股線・股ぐり・ウエスト・裾）。差はそのまま布の静止ひずみになる。
        var lines = new (string Name, string Key, int Dr, int Dc, int R0, int C0, int N)[]
        {
            ("脇線", "front_L", 1, 0, 0, Cols - 1, Rows - 1),
            ("内股線", "front_L", 1, 0, 0, 0, CrotchRow),
            ("股ぐり", "front_L", 1, 0, CrotchRow, 0, Rows - 1 - CrotchRow),
            ("裾", "front_L", 0, 1, 0, 0, Cols - 1),
            ("ウエスト", "front_L", 0, 1, Rows - 1, 0, Cols - 1),
        };
        // Each line walks n consecutive edges from (R0, C0), stepping by (Dr, Dc). The side seam,
        // for example, starts at row 0 in the last column and climbs Rows-1 edges to the waist.
        foreach (var (name, key, dr, dc, r0, c0, n) in lines)
        {
            var grid = PanelGrids[key];
            var uv = PanelUv[key];
            double d3 = 0, du = 0;
            for (var k = 0; k < n; k++)
            {
                var r = r0 + (dr * k);
                var c = c0 + (dc * k);
                d3 += (Vertices[grid[r + dr, c + dc]] - Vertices[grid[r, c]]).Length();
                var (u0, v0) = uv[r, c];
                var (u1, v1) = uv[r + dr, c + dc];
                du += Math.Sqrt((u1 - u0) * (u1 - u0) + (v1 - v0) * (v1 - v0));
            }

            // Totals are scaled by 100 for the cm label; the percentage is signed, so a positive
            // value means the 3D line is longer than the pattern.
            rows.Add($"    通し {name,-5} 型紙{du * 100,6:F1}cm → 3D{d3 * 100,6:F1}cm  {(d3 - du) / du * 100,6:F1}%");
        }

        return "  型紙と3Dの辺長差（差はそのまま布の初期ひずみになる）\n" + string.Join("\n", rows);
    }

    /// <summary>
    /// 前左右・後左右の扇形パネル。
    /// </summary>
    public SectorPanelMesh[] SectorPanels()
    {
        // All four keys must exist in both PanelGrids and PanelUv, or the indexers below throw
        // KeyNotFoundException.
        var map = new Dictionary<string, PanelId>(StringComparer.Ordinal)
        {
            ["front_L"] = PanelId.PantsFrontLeft,
            ["front_R"] = PanelId.PantsFrontRight,
            ["back_L"] = PanelId.PantsBackLeft,
            ["back_R"] = PanelId.PantsBackRight,
        };
        var panels = new List<SectorPanelMesh>(map.Count);
        foreach (var (panelKey, panelId) in map)
        {
            var grid = PanelGrids[panelKey];
            var uv = PanelUv[panelKey];
            // Arrays are flattened row-major at r*Cols+c; with Cols 8, row 2 column 3 lands at 19.
            var indices = new int[Rows * Cols];
            var pu = new double[Rows * Cols];
            var pv = new double[Rows * Cols];
            for (var r = 0; r < Rows; r++)
            {
                for (var c = 0; c < Cols; c++)
                {
                    indices[(r * Cols) + c] = grid[r, c];
                    pu[(r * Cols) + c] = uv[r, c].U;
                    pv[(r * Cols) + c] = uv[r, c].V;
                }
            }

            panels.Add(new SectorPanelMesh(panelId, Rows, Cols, indices, pu, pv) { IsClosed = false });
        }

        return panels.ToArray();
    }
}
