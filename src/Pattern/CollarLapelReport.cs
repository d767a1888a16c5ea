/*
 * Reports how the collar fall meets the front panels, printing distances directly as centimetres.
 * The fall sectors are merged into one open grid, and the front triangles' vertices are pooled.
 * Point grids are built over the front points and the body for LayerTuck.Nearest lookups. A collar
 * vertex within 2 of a front vertex counts as buried when that front vertex lies farther from the
 * body by more than 0.3. End then summarises the first and last columns: the closest gap, which
 * layer is farther out, and the column's length down its rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorroRia.Pattern;

/// <summary>3Dでは見えない数字に換える。</summary>
public static class CollarLapelReport
{
    public static string Measure(IReadOnlyList<Vec3> verts,
                                  IReadOnlyList<int[]> tris,
                                  IReadOnlyList<PanelId> panels,
                                  IReadOnlyList<SectorPanelMesh> sectors,
                                  IReadOnlyList<Vec3> bodyVerts)
    {
        if (bodyVerts.Count == 0) return "\n襟とラペルの接合: 人体の点が無く測れません";
        var fall = SectorPanelMesh.MergeCollarFall(sectors);
        if (fall is null) return $"\n襟とラペルの接合: 上襟の扇がありません（扇{sectors.Count}枚: {string.Join("/", sectors.Select(x => x.Id))}）";
        if (fall.Cols < 2) return $"\n襟とラペルの接合: 上襟の列が{fall.Cols}しかありません";
        if (fall.IsClosed) return "\n襟とラペルの接合: 上襟が閉じた輪なので端がありません";

        var frontVerts = new List<Vec3>();
        // Triangles and panel labels are paired by index, and only the shorter list is walked. A
        // vertex shared by several front triangles is added once per triangle.
        for (int t = 0; t < tris.Count && t < panels.Count; t++)
        {
            if (panels[t] != PanelId.FrontLeft && panels[t] != PanelId.FrontRight) continue;
            foreach (int i in tris[t]) if (i < verts.Count) frontVerts.Add(verts[i]);
        }
        if (frontVerts.Count == 0) return "\n襟とラペルの接合: 前身頃の三角形がありません";
        var fg = LayerTuck.BuildPointGrid(frontVerts);
        var bg = LayerTuck.BuildPointGrid(bodyVerts);

        int buried = 0, shared = 0;
        double worstBury = 0;
        for (int c = 0; c < fall.Cols; c++)
        {
            for (int r = 0; r < fall.Rows; r++)
            {
                int i = r * fall.Cols + c;
                if (i >= fall.PhysicsIndices.Length) continue;
                int v = fall.PhysicsIndices[i];
                if (v < 0 || v >= verts.Count) continue;
                double front = double.MaxValue;
                Vec3 frontPoint = verts[v];
                // A linear scan is used instead of the grid because the nearest front point itself
                // is needed, not only its distance.
                foreach (var fv in frontVerts)
                {
                    double d2 = (fv.X - verts[v].X) * (fv.X - verts[v].X)
                              + (fv.Y - verts[v].Y) * (fv.Y - verts[v].Y)
                              + (fv.Z - verts[v].Z) * (fv.Z - verts[v].Z);
                    if (d2 < front) { front = d2; frontPoint = fv; }
                }
                // Collar vertices more than 2 away from every front vertex are left out of both
                // counts.
                if (Math.Sqrt(front) > 2.0) continue;
                shared++;
                double hereBody = LayerTuck.Nearest(verts[v], bodyVerts, bg);
                double aroundBody = LayerTuck.Nearest(frontPoint, bodyVerts, bg);
                // Positive when the nearest front point is farther from the body than the collar
                // vertex. For example, 1.5 against 1.0 gives 0.5, which passes 0.3 and counts as
                // buried.
                double bury = aroundBody - hereBody;
                if (bury > 0.3) { buried++; worstBury = Math.Max(worstBury, bury); }
            }
        }
        string summary = shared == 0 ? "上襟が前身頃に潜った点: 近くに前身頃が無く測れず"
                                     : $"**上襟が前身頃に潜った点 {buried}/{shared}＝{100.0 * buried / shared:F0}%**"
                                       + $"（最大{worstBury:F1}cm。前身頃から2cm以内の点だけを数えた）";
        return $"\n襟とラペルの接合: 左端 {End(0)}／右端 {End(fall.Cols - 1)}\n  {summary}";

        string End(int col)
        {
            // Keeps the row whose collar vertex is closest to the front panel. body and otherBody
            // are recomputed only on a strictly smaller distance, so on a tie the first row wins.
            double gap = double.MaxValue, body = 0, otherBody = 0;
            for (int r = 0; r < fall.Rows; r++)
            {
                int i = r * fall.Cols + col;
                if (i >= fall.PhysicsIndices.Length) continue;
                int v = fall.PhysicsIndices[i];
                if (v < 0 || v >= verts.Count) continue;
                double d = LayerTuck.Nearest(verts[v], frontVerts, fg);
                if (d >= gap) continue;
                gap = d;
                body = LayerTuck.Nearest(verts[v], bodyVerts, bg);
                double best = double.MaxValue; Vec3 around = verts[v];
                foreach (var fv in frontVerts)
                {
                    double d2 = (fv.X - verts[v].X) * (fv.X - verts[v].X)
                              + (fv.Y - verts[v].Y) * (fv.Y - verts[v].Y)
                              + (fv.Z - verts[v].Z) * (fv.Z - verts[v].Z);
                    if (d2 < best) { best = d2; around = fv; }
                }
                otherBody = LayerTuck.Nearest(around, bodyVerts, bg);
            }
            if (gap == double.MaxValue) return "測れず";
            // 上襟の終端から下へまっすぐ降りる曲線の端の幅。
            double width = 0;
            // Sums segment lengths down the column from row 0. The walk stops at the first invalid
            // index, so only the leading valid stretch is counted.
            for (int r = 1; r < fall.Rows; r++)
            {
                int a = (r - 1) * fall.Cols + col, b = r * fall.Cols + col;
                if (b >= fall.PhysicsIndices.Length) break;
                int va = fall.PhysicsIndices[a], vb = fall.PhysicsIndices[b];
                if (va < 0 || vb < 0 || va >= verts.Count || vb >= verts.Count) break;
                width += Math.Sqrt((verts[va].X - verts[vb].X) * (verts[va].X - verts[vb].X)
                                 + (verts[va].Y - verts[vb].Y) * (verts[va].Y - verts[vb].Y)
                                 + (verts[va].Z - verts[vb].Z) * (verts[va].Z - verts[vb].Z));
            }
            // Differences within ±0.3 read as level; body 2.0 against otherBody 1.5 reads as
            // collar outside.
            string order = body > otherBody + 0.3 ? "**襟が外＝ラペルの上に回り込んでいる**"
                         : body < otherBody - 0.3 ? "襟が内（ラペルの下）"
                         : "同じ高さ";
            return $"隙間{gap:F1}cm／{order}／上襟の終端の幅{width:F1}cm"
                 + $"（体から 襟{body:F1}cm・前身頃{otherBody:F1}cm）";
        }
    }
}
