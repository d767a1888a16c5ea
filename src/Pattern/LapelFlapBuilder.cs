/*
 * Builds lapel pieces from the two front panels of a jacket mesh. Build fits a straight break line
 * x = m·z + c from the break point to the neck point. It snaps front-only vertices lying within
 * 1.5 mm of the break or fold line onto that line, then clips both front panels along the two
 * lines through FrontOpeningCutter. It keeps the front triangles lying between the lines and
 * mirrors each one across the break line with LineFrame.Src, which takes the height from the
 * nearest front surface vertex. The result is one LapelShape per front panel plus a diagnostics
 * string; the snapping step writes into the caller's verts list.
 */
using System;
using System.Collections.Generic;

namespace NorroRia.Pattern;

/// <summary>
/// ラペルの片の形状。前身頃の返し線より外側を、返し線で折り返して身頃の面上に下ろしたもの。
/// </summary>
public sealed record LapelShape(
    PanelId HostPanel,
    Vec3[] Positions,
    int[][] Triangles,
    int[] SourceVertex)
{
    /// <summary>頂点ごとの「返し線からの後退量」（m）。</summary>
    public double[] FoldDistanceM { get; init; } = System.Array.Empty<double>();

    /// <summary>頂点ごとの持ち上げ量（m）。0 はその頂点を持ち上げない。</summary>
    public double[] LiftM { get; init; } = System.Array.Empty<double>();

    /// <summary>ゴージポイント（ラペルのえぐれ線の先端）。</summary>
    public Vec3 GorgePoint { get; init; }

    /// <summary>**折止り点**（返し線の止まった先）。</summary>
    public Vec3 BreakPoint { get; init; }

    /// <summary>**肩先ポイント**（ラペルの先端）。</summary>
    public Vec3 TipPoint { get; init; }

    /// <summary>肩先ポイントが載る**この片の三角形**（-1 = 特定できず）。</summary>
    public int TipTri { get; init; } = -1;

    /// <summary><see cref="TipTri"/> の三角形での重心座標の重み（w0 + w1 + w2 = 1）。</summary>
    public double TipW0 { get; init; }
    public double TipW1 { get; init; }
    public double TipW2 { get; init; }
}

/// <summary>前身頃のラペル部分を返し線で折り返した片を作る。</summary>
public static class LapelFlapBuilder
{
    /// <summary>はぎ上端の押し戻し量（m）。</summary>
    public static double LiftM = 0.006;

    /// <summary>
    /// halfWidthM and npXM are unsigned x offsets of the break and neck points; the left panel
    /// reuses the same line with x negated.
    /// </summary>
    public static LapelShape[] Build(List<Vec3> verts, List<int[]> tris, List<PanelId> panels,
                                     double halfWidthM, double breakZ, double npZ, double npXM, double widthM,
                                     out string diagnostics)
    {
        var q = new LineFrame();
        q.breakZ = breakZ;
        q.npZ = npZ;
        q.widthM = widthM;
        q.verts = verts;
        diagnostics = string.Empty;
        // A near-zero width, or a neck point not above the break point, returns no shapes with
        // empty diagnostics; this also keeps the slope division from dividing by zero.
        if (q.widthM <= 1e-9 || q.npZ <= q.breakZ + 1e-6) return Array.Empty<LapelShape>();
        // **返り止まり→ネックポイントは「直線」**（返し線 x = m·z + c）。
        q.m = (npXM - halfWidthM) / (q.npZ - q.breakZ);
        q.c = halfWidthM - q.m * q.breakZ;
        // 前身頃だけに属する頂点を集める（他のパネルと共有する頂点は動かさない）。
        var bp = new HashSet<int>();     // 前身頃以外の頂点
        // Holds vertex indices, not triangle indices; after ExceptWith only vertices used by front
        // triangles alone remain, so snapping never moves a vertex shared with another panel.
        var lapelTris = new HashSet<int>();
        for (int i = 0; i < tris.Count; i++)
        {
            bool isLapel = panels[i] == PanelId.FrontLeft || panels[i] == PanelId.FrontRight;
            foreach (int vi in tris[i]) if (isLapel) lapelTris.Add(vi); else bp.Add(vi);
        }
        lapelTris.ExceptWith(bp);
        // 返し線・折り線のごく近くにある頂点を線上へ寄せる。
        int moved = 0;
        foreach (int vi in lapelTris)
        {
            var v = q.verts[vi];
            double sgn = v.X >= 0 ? 1.0 : -1.0;
            double ax = sgn * v.X;
            // The test uses |x|, so one check serves both sides; a vertex moves to the first line
            // within 1.5 mm and keeps its Y and Z; outside the break–neck span Perim is 0, so both
            // lines coincide.
            foreach (double nLine in new[] { q.BreakX(v.Z), q.FoldX(v.Z) })
                if (Math.Abs(ax - nLine) <= 1.5e-3 && ax != nLine)
                { q.verts[vi] = new Vec3(sgn * nLine, v.Y, v.Z); moved++; break; }
        }
        // 返し線と折り線で、左右の前身頃の三角形を切る。
        int clippedBySeam = FrontOpeningCutter.ClipBySurface(q.verts, tris, panels, q.BreakX, PanelId.FrontRight, double.NegativeInfinity, double.PositiveInfinity)
                           + FrontOpeningCutter.ClipBySurface(q.verts, tris, panels, q.BreakXLeft, PanelId.FrontLeft, double.NegativeInfinity, double.PositiveInfinity)
                           + FrontOpeningCutter.ClipBySurface(q.verts, tris, panels, q.FoldX, PanelId.FrontRight, double.NegativeInfinity, double.PositiveInfinity)
                           + FrontOpeningCutter.ClipBySurface(q.verts, tris, panels, q.FoldXLeft, PanelId.FrontLeft, double.NegativeInfinity, double.PositiveInfinity);
        // 外向きは平均高さで判定する。
        double avgY = 0.0;
        int cntY = 0;
        foreach (int[] tr in tris) foreach (int vi in tr) { avgY += q.verts[vi].Y; cntY++; }
        double avgTop = cntY > 0 ? avgY / cntY : 0.0;
        double frontAvg = 0.0;
        int cntFront = 0;
        for (int i = 0; i < tris.Count; i++)
        {
            if (panels[i] != PanelId.FrontLeft && panels[i] != PanelId.FrontRight) continue;
            foreach (int vi in tris[i]) { frontAvg += q.verts[vi].Y; cntFront++; }
        }
        // outward is −1 when the front panels sit lower in Y than the whole mesh on average;
        // otherwise it is 1, which includes the case with no front triangles.
        double outward = cntFront > 0 && frontAvg / cntFront < avgTop ? -1.0 : 1.0;
        Console.WriteLine($"  ラペルの外向き: 全体の平均Y={avgTop * 100:F2}cm 前身頃の平均Y={(cntFront > 0 ? frontAvg / cntFront : 0.0) * 100:F2}cm → outward={outward:F0}");
        // 返り止まり〜ネックポイントの間で、返し線の外側・ラペル幅の内側にある三角形を集める。
        var front = new List<int>();
        for (int i = 0; i < tris.Count; i++)
        {
            PanelId pn = panels[i];
            if (pn != PanelId.FrontLeft && pn != PanelId.FrontRight) continue;
            int[] tr = tris[i];
            double cz = q.verts[tr[0]].Z + q.verts[tr[1]].Z + q.verts[tr[2]].Z;
            double zc = cz / 3.0;
            if (zc < q.breakZ - 1e-9 || zc > q.npZ + 1e-9) continue;   // 返り止まり〜ネックポイントの間
            // The centroid's mean signed distance must be negative and no deeper than the lapel
            // width at the centroid height, which keeps the region between the fold line and the
            // break line; for example, widthM 0.08 at tC 0.5 allows down to −0.0508 m.
            double pSeg = (q.DistToBreak(pn, q.verts[tr[0]]) + q.DistToBreak(pn, q.verts[tr[1]]) + q.DistToBreak(pn, q.verts[tr[2]])) / 3.0;
            if (pSeg > -1e-9 || pSeg < -q.Perim(zc)) continue;
            front.Add(i);
        }
        // With nothing to copy, diagnostics still reports the slope, the break and neck offsets
        // and the clip and snap counts.
        if (front.Count == 0)
        {
            diagnostics = $"複製する三角形が無い（返り線 傾き{q.m:F3} 返り止まり{halfWidthM * 100:F1}cm→ネックポイント{npXM * 100:F1}cm" +
                          $"、幅{q.widthM * 100:F1}cm、切った{clippedBySeam}・寄せた{moved}）";
            return Array.Empty<LapelShape>();
        }

        // 前身頃の表面の頂点（折り返した頂点の高さを取る先）。
        q.surfaceVerts = new List<int>();
        {
            // Each front vertex is listed once, in first-seen order; Src scans this whole list for
            // every newly mirrored vertex.
            HashSet<int> seenSurface = new HashSet<int>();
            for (int i = 0; i < tris.Count; i++)
                if (panels[i] == PanelId.FrontLeft || panels[i] == PanelId.FrontRight)
                    foreach (int vi in tris[i]) if (seenSurface.Add(vi)) q.surfaceVerts.Add(vi);
        }

        // ---- 展開形を左右の前身頃の面上に折り返して下ろす --------------------
        var shapes = new List<LapelShape>();
        foreach (PanelId host in new[] { PanelId.FrontLeft, PanelId.FrontRight })
        {
            // Maps a mesh vertex to its index in this piece, so triangles that share a vertex also
            // share its mirrored copy; the map is rebuilt for each host.
            var local = new Dictionary<int, int>();
            var pos = new List<Vec3>();
            var src = new List<int>();
            var tri = new List<int[]>();
            foreach (int ti in front)
            {
                if (panels[ti] != host) continue;
                int[] t = tris[ti];
                int a = q.Src(t[0], host, local, pos, src);
                int b = q.Src(t[1], host, local, pos, src);
                int c = q.Src(t[2], host, local, pos, src);
                // Skips triangles that repeat a mesh vertex index.
                if (a == b || b == c || a == c) continue;
                // The winding is reversed to a, c, b because a reflection flips triangle
                // orientation.
                tri.Add(new[] { a, c, b });
            }
            // A host with no selected triangles yields no shape, so the result holds zero, one or
            // two pieces.
            if (tri.Count == 0) continue;
            shapes.Add(new LapelShape(host, pos.ToArray(), tri.ToArray(), src.ToArray()));
        }

        // 返し線から最も離れた頂点の距離（実際のラペル幅）。
        double maxDist = 0.0;
        foreach (LapelShape sh in shapes)
        {
            foreach (Vec3 np in sh.Positions)
            {
                double ax = np.X >= 0 ? np.X : -np.X;
                // A reflection keeps each point's distance to the mirror line, so this is the
                // largest perpendicular distance of the selected vertices from the break line,
                // which is the width actually reached.
                maxDist = Math.Max(maxDist, Math.Abs(ax - (q.m * np.Z + q.c)) / Math.Sqrt(1.0 + q.m * q.m));
            }
        }

        diagnostics = $"返り線 返り止まり{halfWidthM * 100:F1}cm→ネックポイント{npXM * 100:F1}cm" +
                      $"（傾き{q.m:F3}）／{shapes.Count}枚・三角形{System.Linq.Enumerable.Sum(shapes, sh => sh.Triangles.Length)}枚" +
                      $"／**幅は最大{maxDist * 100:F1}cm**（指定{q.widthM * 100:F1}cm）／切った{clippedBySeam}・寄せた{moved}";
        return shapes.ToArray();
    }

    /// <summary>返し線の式と、折り返しに使う頂点・寸法。</summary>
    sealed class LineFrame
    {
        /// <summary>
        /// Break line in the x–z plane on the positive-x side; the left panel uses its mirror
        /// image.
        /// </summary>
        public double m, c;                 // 返し線 x = m·z + c
        public double breakZ, npZ, widthM;
        public List<Vec3> verts;
        public List<int> surfaceVerts;      // 前身頃の表面の頂点

        public double BreakX(double z) => m * z + c;

        // 返し線からのラペル幅：返り止まりで 0、全体の 0.787 の位置で最大、ネックポイントで 0 に戻る。
        public double Perim(double zC)
        {
            // tC is clamped, so the width is 0 outside breakZ..npZ and peaks at widthM when tC is
            // 0.787; for example, widthM 0.08 gives 0.08·0.5/0.787 ≈ 0.0508 m at tC 0.5 and
            // 0.08·0.1/0.213 ≈ 0.0376 m at tC 0.9.
            double tC = Math.Clamp((zC - breakZ) / (npZ - breakZ), 0, 1);
            return widthM * (tC <= 0.787 ? tC / 0.787
                : (1 - tC) / (1 - 0.787));
        }
        /// <summary>
        /// A horizontal offset Δx lies Δx/√(1+m²) from the line x = m·z + c, so shifting x by
        /// Perim·√(1+m²) places the fold line at perpendicular distance Perim.
        /// </summary>
        public double FoldX(double z) => m * z + c - Perim(z) * Math.Sqrt(1.0 + m * m);
        public double BreakXLeft(double z) => -BreakX(z);
        public double FoldXLeft(double z) => -FoldX(z);

        // 返し線からの符号付き距離（左身頃は x を反転）。
        public double DistToBreak(PanelId id, Vec3 p) =>
            ((id == PanelId.FrontLeft ? -p.X : p.X) - (m * p.Z + c)) / Math.Sqrt(1.0 + m * m);

        // 頂点を返し線で鏡映し、高さは前身頃の表面で最も近い頂点から取る。
        public int Src(int v, PanelId host, Dictionary<int, int> local, List<Vec3> pos, List<int> src)
        {
            // Returns the cached index when this vertex was already mirrored for this host.
            if (local.TryGetValue(v, out int found)) return found;
            Vec3 p0 = verts[v];
            double sg = host == PanelId.FrontLeft ? -1.0 : 1.0;
            double ax = sg * p0.X;
            // g is the line residual divided by |n|² for the normal n = (1, −m), and subtracting
            // 2g·n reflects the point; for example, m 0, c 0.10 and ax 0.08 give g −0.02 and rx
            // 0.12, with z unchanged.
            double g = (ax - m * p0.Z - c) / (1.0 + m * m);
            double rx = ax - 2.0 * g;
            double rz = p0.Z + 2.0 * g * m;
            double y = p0.Y;
            double best = double.MaxValue;
            // Linear scan over the front surface vertices by XZ distance only, with x restored to
            // the host's sign; if the list is empty, the original Y is kept.
            foreach (int o in surfaceVerts)
            {
                Vec3 sp = verts[o];
                double dx = sp.X - sg * rx;
                double dz = sp.Z - rz;
                double d2 = dx * dx + dz * dz;
                if (d2 < best)
                {
                    best = d2;
                    y = sp.Y;
                }
            }
            // Appends the mirrored point and its source vertex at the same index, so Positions and
            // SourceVertex stay parallel.
            int idx = pos.Count;
            pos.Add(new Vec3(sg * rx, y, rz));
            src.Add(v);
            local[v] = idx;
            return idx;
        }
    }
}
