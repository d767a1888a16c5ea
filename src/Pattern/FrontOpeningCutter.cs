/*
 * Geometry of a front opening. HalfWidthM tells whether the front is split at all (an opening
 * width or a lap); PinPlaneX gives each front half the X plane its flattening is pinned on (its
 * centre-front edge); ClipBySurface splits the triangles of one panel along a line x = f(z) so a
 * later step can keep or drop either side cleanly.
 */
namespace NorroRia.Pattern;

public static class FrontOpeningCutter
{
    /// <summary>前の打ち合わせの片側の幅 [m]。0 なら前身頃は 1 枚のまま。</summary>
    public static double HalfWidthM(double frontOpeningWidthM, double lapM) =>
        Math.Max(0.0, frontOpeningWidthM) * 0.5 + Math.Max(0.0, lapM);

    /// <summary>パネルの展開で釘を打つ X 平面。前の左右は前端、そのほかは中心（null）。</summary>
    public static double? PinPlaneX(PanelId id, double frontOpeningWidthM, double lapM)
    {
        if (HalfWidthM(frontOpeningWidthM, lapM) <= 0) return null;
        double edge = Math.Max(0.0, frontOpeningWidthM) * 0.5 - Math.Max(0.0, lapM);
        return id switch
        {
            PanelId.FrontRight => edge,
            PanelId.FrontLeft => -edge,
            _ => null,
        };
    }

    /// <summary>
    /// <paramref name="panel"/> の三角形のうち、線 x = xOfZ(z) をまたぐもの（重心が zMin〜zMax の間）を
    /// 線で切り分ける。切り口の点は verts に足し、元の三角形は置き換える。切った三角形の数を返す。
    /// </summary>
    public static int ClipBySurface(List<Vec3> verts, List<int[]> tris, List<PanelId> panels,
        Func<double, double> xOfZ, PanelId panel, double zMin, double zMax)
    {
        int clipped = 0;
        var cut = new Dictionary<(int, int), int>();
        int Split(int a, int b)
        {
            var key = a < b ? (a, b) : (b, a);
            if (cut.TryGetValue(key, out int k)) return k;
            Vec3 pa = verts[a], pb = verts[b];
            double fa = pa.X - xOfZ(pa.Z), fb = pb.X - xOfZ(pb.Z);
            double t = fa / (fa - fb);
            verts.Add(pa + (pb - pa) * t);
            return cut[key] = verts.Count - 1;
        }
        int count = tris.Count;
        for (int i = 0; i < count; i++)
        {
            if (panels[i] != panel) continue;
            int[] tri = tris[i];
            double zc = (verts[tri[0]].Z + verts[tri[1]].Z + verts[tri[2]].Z) / 3.0;
            if (zc < zMin || zc > zMax) continue;
            var side = tri.Select(v => verts[v].X - xOfZ(verts[v].Z)).ToArray();
            // 線の上に 1 点があり、残り 2 点が両側にあれば、向かいの辺を切って 2 つに分ける。
            int on = Array.FindIndex(side, x => Math.Abs(x) < 1e-12);
            if (on >= 0)
            {
                int p = tri[on], q = tri[(on + 1) % 3], r = tri[(on + 2) % 3];
                double sq = side[(on + 1) % 3], sr = side[(on + 2) % 3];
                if (Math.Abs(sq) < 1e-12 || Math.Abs(sr) < 1e-12 || Math.Sign(sq) == Math.Sign(sr)) continue;
                int qr = Split(q, r);
                tris[i] = [p, q, qr];
                tris.Add([p, qr, r]); panels.Add(panel);
                clipped++;
                continue;
            }
            // 1 点だけが反対側にある三角形を、その点を頂点に 3 つへ分ける。
            int lone = -1;
            for (int e = 0; e < 3; e++)
            {
                double s0 = side[e], s1 = side[(e + 1) % 3], s2 = side[(e + 2) % 3];
                if (Math.Sign(s0) != Math.Sign(s1) && Math.Sign(s0) != Math.Sign(s2)) { lone = e; break; }
            }
            if (lone < 0) continue;
            int a = tri[lone], b = tri[(lone + 1) % 3], c = tri[(lone + 2) % 3];
            int ab = Split(a, b), ac = Split(a, c);
            tris[i] = [a, ab, ac];
            tris.Add([ab, b, c]); panels.Add(panel);
            tris.Add([ab, c, ac]); panels.Add(panel);
            clipped++;
        }
        return clipped;
    }
}
