/*
 * Measures, for each collar panel that has gorge anchors, how far the terminal-column vertex of
 * each anchored row sits from its anchor point, and formats the result as one line of text.
 * Anchors are grouped by panel and matched to the sector mesh with the same Id. Each target is the
 * barycentric blend of its triangle's three vertices, weighted by W0–W2. Distances go from model
 * units to centimetres through unitsPerM, and the largest over all rows leads the report. Nothing
 * is modified.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorroRia.Pattern;

/// <summary>スナップの<b>前</b>と<b>後</b>の隙間。後の数字が、つながったかの答え合わせ。</summary>
public static class CollarGorgeGapReport
{
    public static string Measure(
        IReadOnlyList<Vec3> verts,
        IReadOnlyList<int[]> tris,
        IReadOnlyList<SectorPanelMesh> sectors,
        IReadOnlyList<CollarGorgeAnchor> anchors,
        double unitsPerM = 1.0)
    {
        // With unitsPerM 100 one unit is 1 cm; with the default 1.0 one unit is 100 cm.
        var cmPerUnit = 100.0 / unitsPerM;
        if (anchors.Count == 0) return "上襟の終端とゴージ線（収束後）: 貼り先が無く測れません";

        var parts = new List<string>();
        double worst = 0;
        foreach (var group in anchors.GroupBy(a => a.Panel))
        {
            var mesh = sectors.FirstOrDefault(x => x.Id == group.Key);
            if (mesh is null || mesh.Rows < 2 || mesh.Cols < 2)
            {
                parts.Add($"{group.Key}: 格子が無い");
                continue;
            }
            // CollarFall ends at column 0 and every other panel ends at its last column, so a
            // 5-column mesh uses column 4.
            int terminalCol = group.Key == PanelId.CollarFall ? 0 : mesh.Cols - 1;
            var rows = new List<string>();
            foreach (var anchor in group.OrderBy(a => a.Row))
            {
                // Anchors with an out-of-range row or triangle are skipped silently, so that row
                // is simply absent from the list.
                if (anchor.Row < 0 || anchor.Row >= mesh.Rows
                    || anchor.Tri < 0 || anchor.Tri >= tris.Count) continue;
                var tri = tris[anchor.Tri];
                if (tri[0] >= verts.Count || tri[1] >= verts.Count || tri[2] >= verts.Count) continue;
                var a0 = verts[tri[0]]; var a1 = verts[tri[1]]; var a2 = verts[tri[2]];
                var target = new Vec3(
                    a0.X * anchor.W0 + a1.X * anchor.W1 + a2.X * anchor.W2,
                    a0.Y * anchor.W0 + a1.Y * anchor.W1 + a2.Y * anchor.W2,
                    a0.Z * anchor.W0 + a1.Z * anchor.W1 + a2.Z * anchor.W2);
                // The grid is row-major: row 2 of a 5-column mesh at terminal column 4 reads
                // PhysicsIndices[14].
                int v = mesh.PhysicsIndices[anchor.Row * mesh.Cols + terminalCol];
                if (v < 0 || v >= verts.Count) continue;
                var d = new Vec3(verts[v].X - target.X, verts[v].Y - target.Y, verts[v].Z - target.Z);
                double len = d.Length();
                worst = Math.Max(worst, len);
                rows.Add($"行{anchor.Row} {len * cmPerUnit:F1}cm"
                    + $"（襟−狙い X{d.X * cmPerUnit:+0.0;-0.0}・Y{d.Y * cmPerUnit:+0.0;-0.0}・Z{d.Z * cmPerUnit:+0.0;-0.0}）");
            }
            parts.Add($"{group.Key}: {string.Join(" ", rows)}");
        }
        return $"上襟の終端とゴージ線（行ごと。行0＝折り目・最終行＝外端）: 最大{worst * cmPerUnit:F1}cm ｜ "
            + string.Join(" ／ ", parts);
    }
}
