/*
 * Builds a garter mesh that lies on a base body shell and returns it as a new skinned shell with a
 * text summary. The belt follows a horizontal cross-section through the middle of its height, and
 * each strap follows a smoothed thigh centreline, placed on the surface by a ray cast from
 * outside. Every station is pushed onto the body through `LacingBuilder.Surface.Project`, which
 * also supplies the skin weights copied to each vertex. All pieces are appended to one private
 * `Mesh`, four vertices per station, and their quads are wound to face the wanted direction.
 */
using NorroRia.Pattern;
using static NorroRia.Appearance.BootTrimBuilder;

namespace NorroRia.Appearance;

/// <summary>
/// ガーター＝股付近の帯と、足の後ろを通って下がる吊りひもから成る着衣。
/// </summary>
public static class GarterBuilder
{
    /// <summary>吊りひもの点の間隔（cm）。</summary>
    public const double StrapStepCm = 1.5;
    /// <summary>帯の点の間隔（cm）。</summary>
    public const double BeltStepCm = 1.2;
    public const double TuckCm = 1.0;

    static Vec3 Add(Vec3 a, Vec3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    static Vec3 Sub(Vec3 a, Vec3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    static Vec3 Mul(Vec3 a, double k) => new(a.X * k, a.Y * k, a.Z * k);
    /// <summary>v から n 方向の成分を除いた向き（長さが十分なら正規化）。</summary>
    static Vec3 Tangent(Vec3 v, Vec3 n)
    {
        // Removes the part of v along n, for a unit n; for v = up on a wall facing (0,0,1) the
        // result stays (0,1,0).
        var t = v - Mul(n, v.Dot(n));
        // When v is parallel to n, the remainder is near zero and is returned unnormalized rather
        // than divided by its tiny length.
        return t.Length() > 1e-9 ? t.Normalized() : t;
    }
    /// <summary>横切りの輪郭線（y 指定の面との交線）の点群。</summary>
    static List<Vec3> SectionPoints(BodyShellBuilder.Shell s, double y)
    {
        var pts = new List<Vec3>();
        for (int t = 0; t < s.TriangleCount; t++)
            for (int k = 0; k < 3; k++)
            {
                var a = s.RestCm[(int)s.Indices[t * 3 + k]];
                var b = s.RestCm[(int)s.Indices[t * 3 + (k + 1) % 3]];
                // Keeps only edges that cross the plane; an edge with both ends at the same Y
                // fails this test, so the division below never sees zero.
                if (a.Y < y != b.Y < y)
                {
                    double u = (y - a.Y) / (b.Y - a.Y);
                    // An edge shared by two triangles adds the same point twice, which is harmless
                    // here because callers only take its X/Z extremes.
                    pts.Add(new Vec3(a.X + (b.X - a.X) * u, y, a.Z + (b.Z - a.Z) * u));
                }
            }
        return pts;
    }
    /// <summary>点 o から向き d へ伸ばしたレイが殻の三角形に当たる最も手前の点（当たらなければ null）。</summary>
    static Vec3? RayHit(BodyShellBuilder.Shell s, Vec3 o, Vec3 d)
    {
        double best = double.PositiveInfinity;
        for (int t = 0; t < s.TriangleCount; t++)
        {
            var p0 = s.RestCm[(int)s.Indices[t * 3]];
            var p1 = s.RestCm[(int)s.Indices[t * 3 + 1]];
            var p2 = s.RestCm[(int)s.Indices[t * 3 + 2]];
            var e1 = p1 - p0;
            var e2 = p2 - p0;
            // Möller–Trumbore ray/triangle test: u and v are barycentric coordinates and dist is
            // the ray parameter, in units of d's length.
            var pvec = d.Cross(e2);
            var det = e1.Dot(pvec);
            if (Math.Abs(det) < 1e-12) continue;
            var inv = 1.0 / det;
            var tv = o - p0;
            var u = tv.Dot(pvec) * inv;
            if (u < 0 || u > 1) continue;
            var qvec = tv.Cross(e1);
            var v = d.Dot(qvec) * inv;
            if (v < 0 || u + v > 1) continue;
            var dist = e2.Dot(qvec) * inv;
            // Ignores hits at or behind the origin and keeps the nearest one in front of it.
            if (dist > 1e-6 && dist < best) best = dist;
        }
        return double.IsPositiveInfinity(best) ? null : Add(o, Mul(d, best));
    }

    /// <summary>土台の殻の面に沿わせて帯と吊りひもの殻を作る。</summary>
    public static BodyShellBuilder.Shell Build(string itemId, BodyShellBuilder.Shell baseShell,
        GarterSpec spec, IReadOnlyDictionary<string, Vec3> landmarks)
    {
        Vec3 Lm(string name)
        {
            if (!landmarks.TryGetValue(name, out var v)) throw new KeyNotFoundException("目印「" + name + "」が無い");
            return v;
        }
        // Example: landmark Y 70 with offset −2 gives a top of 68; a BeltHeightCm of 4 then puts
        // the lower edge at 64.
        var beltTopY = Lm(spec.BeltTop.Landmark).Y + spec.BeltTop.OffsetCm;
        var beltY = beltTopY - spec.BeltHeightCm;
        var yStrap = Lm(spec.StrapBottom.Landmark).Y + spec.StrapBottom.OffsetCm;

        var all = Enumerable.Range(0, baseShell.TriangleCount).ToArray();
        // The projection surface uses every triangle of the base shell.
        var surf = new LacingBuilder.Surface(baseShell, all);

        var mesh = new Mesh();
        var report = new List<string>();
        var up = new Vec3(0, 1, 0);

        // ── 帯：帯の高さの中ほどの横切りに沿って一周する二枚板リボン。──
        var ySlice = (beltTopY + beltY) / 2;
        var beltLoop = BootTrimBuilder.Section(baseShell, all, ySlice);
        // With fewer than 6 section points no belt is built, and only the report records why.
        if (beltLoop.Count < 6)
        {
            report.Add("帯：切り口 " + beltLoop.Count + " 点で作らない");
        }
        else
        {
            var belt = BootTrimBuilder.Resample(beltLoop, BeltStepCm);
            // Index of the first belt vertex; each station adds four vertices: outer top, outer
            // bottom, inner top, inner bottom.
            var bi0 = mesh.P.Count;
            var bnScreen = new List<Vec3>();
            double beltLoopLen = 0;
            // Perimeter of the closed loop, including the segment from the last point back to the
            // first.
            for (int i = 0; i < belt.Count; i++) beltLoopLen += (belt[(i + 1) % belt.Count] - belt[i]).Length();
            foreach (var c in belt)
            {
                var (point, normal, _) = surf.Project(c);
                // Vertical direction along the surface at this point, used to set out the belt's
                // height.
                var bn = Tangent(up, normal);
                var (topPoint, topNormal, topSkin) = surf.Project(Add(point, Mul(bn, spec.BeltHeightCm / 2)));
                var (botPoint, botNormal, botSkin) = surf.Project(Add(point, Mul(bn, -spec.BeltHeightCm / 2)));
                mesh.Add(Add(topPoint, Mul(topNormal, spec.BeltLiftCm)), topSkin);
                mesh.Add(Add(botPoint, Mul(botNormal, spec.BeltLiftCm)), botSkin);
                // The inner layer sits 0.02 cm off the skin and the outer layer sits BeltLiftCm
                // off it, so the ribbon has that thickness.
                mesh.Add(Add(topPoint, Mul(topNormal, 0.02)), topSkin);
                mesh.Add(Add(botPoint, Mul(botNormal, 0.02)), botSkin);
                bnScreen.Add(normal);
            }
            for (int i = 0; i < belt.Count; i++)
            {
                // The modulo joins the last station to the first, closing the ring.
                int a = bi0 + i * 4, b = bi0 + (i + 1) % belt.Count * 4;
                mesh.Quad(a, b, b + 1, a + 1, bnScreen[i]);               // 外面（面から離れる向き）
                mesh.Quad(a + 2, b + 2, b, a, up);                        // 上の端
                mesh.Quad(a + 1, b + 1, b + 3, a + 3, Mul(up, -1));       // 下の端
            }
            report.Add($"帯 y {beltY:F1}〜{beltTopY:F1}cm・周 {beltLoopLen:F1}cm・{belt.Count} 点");
        }

        // ── 吊りひも：太ももの面に沿って帯まで上がる二枚板リボン。──
        // 足の向き＝踵から足先（左右の和を水平にしたもの）。
        var back = Add(Sub(Lm("Toe_L"), Lm("Foot_back_L")), Sub(Lm("Toe_R"), Lm("Foot_back_R")));
        // Horizontal heel-to-toe direction averaged over both feet; with Y zeroed it lies flat
        // before normalising.
        back = new Vec3(back.X, 0, back.Z).Normalized();
        int made = 0;
        foreach (var side in new[] { "L", "R" })
        {
            // The knee's X sign picks which half of the body belongs to this leg; if the knee X is
            // exactly 0, sign is 0, the section filter keeps nothing, and the knee fallback is
            // always used.
            double sign = Math.Sign(Lm("Knee_" + side).X);
            var left = new Vec3(sign, 0, 0);                 // 同じ足の外側の横
            var sectY = new Func<double, Vec3>(y =>          // 高さ y の太もも断面の中心
            {
                var loop = SectionPoints(baseShell, y).Where(p => p.X * sign > 0).ToList();
                if (loop.Count < 3) { var kn = Lm("Knee_" + side); return new Vec3(kn.X, y, kn.Z); }
                // Centre of the section's X/Z bounding box, not the mean of its points.
                return new Vec3((loop.Min(p => p.X) + loop.Max(p => p.X)) / 2,
                         y,
                         (loop.Min(p => p.Z) + loop.Max(p => p.Z)) / 2);
            });
            foreach (var ang in spec.StrapAnglesDeg)
            {
                double a = ang * Math.PI / 180;
                // The angle turns the strap from the heel-to-toe direction (0°) toward this leg's
                // outer side (90°).
                var dir = Add(Mul(back, Math.Cos(a)), Mul(left, Math.Sin(a))).Normalized();
                var yEnd = beltY + 1.0;                      // 帯にわずかにかぶせる
                // Example: yStrap 40 and beltY 60 give yEnd 61; 21 / 1.5 = 14, so there are 15
                // evenly spaced stations and never fewer than 3.
                int n = Math.Max(3, (int)Math.Ceiling((yEnd - yStrap) / StrapStepCm) + 1);
                var centers = Enumerable.Range(0, n).Select(k => sectY(yStrap + (yEnd - yStrap) * k / (n - 1))).ToArray();
                // 前後二点ずつの平均で二回なじませる。
                for (int it = 0; it < 2; it++)
                    centers = Enumerable.Range(0, n).Select(k =>
                    {
                        // A window of up to five stations, shortened at the ends; station 0
                        // averages stations 0–2. Only X and Z change, and Y is kept.
                        int lo = Math.Max(0, k - 2), hi = Math.Min(n - 1, k + 2);
                        double sx = 0, sz = 0;
                        for (int q = lo; q <= hi; q++) { sx += centers[q].X; sz += centers[q].Z; }
                        return new Vec3(sx / (hi - lo + 1), centers[k].Y, sz / (hi - lo + 1));
                    }).ToArray();
                // 中心から dir の側の面の点（当たらなければ中心から 5cm 先）を面に寄せる。
                var rails = new List<(Vec3 point, Vec3 normal)>();
                for (int k = 0; k < n; k++)
                {
                    // The ray starts 30 cm outward along dir and points back toward the centre, so
                    // it finds the nearest surface seen from that side.
                    var hit = RayHit(baseShell, Add(centers[k], Mul(dir, 30)), Mul(dir, -1));
                    var onSurface = hit ?? Add(centers[k], Mul(dir, 5));
                    var (point, normal, _) = surf.Project(onSurface);
                    rails.Add((point, normal));
                }
                var bi0 = mesh.P.Count;
                double straplen = 0;
                for (int k = 0; k < n; k++)
                {
                    // Central difference between neighbours, one-sided at the first and last
                    // station.
                    var along = rails[Math.Min(n - 1, k + 1)].point - rails[Math.Max(0, k - 1)].point;
                    if (k > 0) straplen += (rails[k].point - rails[k - 1].point).Length();
                    // Width direction: perpendicular to both the surface normal and the strap's
                    // running direction.
                    var nn = rails[k].normal.Cross(along).Normalized();    // ひもの幅の向き
                    var (p1, n1, s1) = surf.Project(Add(rails[k].point, Mul(nn, spec.StrapWidthCm / 2)));
                    var (p2, n2, s2) = surf.Project(Add(rails[k].point, Mul(nn, -spec.StrapWidthCm / 2)));
                    mesh.Add(Add(p1, Mul(n1, spec.StrapLiftCm)), s1);
                    mesh.Add(Add(p2, Mul(n2, spec.StrapLiftCm)), s2);
                    mesh.Add(Add(p1, Mul(n1, 0.02)), s1);
                    mesh.Add(Add(p2, Mul(n2, 0.02)), s2);
                }
                for (int k = 0; k + 1 < n; k++)
                {
                    int a0 = bi0 + k * 4, a1 = a0 + 4;
                    var dk = rails[k + 1].point - rails[k].point;
                    // Side-wall facing direction for this segment, from the surface normal and the
                    // step to the next station.
                    var nd = rails[k].normal.Cross(dk).Normalized();
                    mesh.Quad(a0, a1, a1 + 1, a0 + 1, rails[k].normal);   // 外面（面から離れる向き）
                    mesh.Quad(a0 + 2, a1 + 2, a1, a0, nd);
                    mesh.Quad(a0 + 1, a1 + 1, a1 + 3, a0 + 3, Mul(nd, -1));
                }
                // 下端を閉じる・法線は下向き。
                mesh.Quad(bi0, bi0 + 1, bi0 + 3, bi0 + 2, Mul(up, -1));
                made++;
                report.Add($"吊りひも {side} {ang:0}°：y {yStrap:F1}〜{yEnd:F1}cm・長さ {straplen:F1}cm");
            }
        }

        var pos = mesh.P.ToArray();
        var tri = mesh.T.ToArray();
        // Vertex normals are computed only when something was built; an empty mesh gets an empty
        // normal array.
        var nrm = pos.Length > 0 ? GarmentPenetrationMeter.VertexNormals(pos, tri) : Array.Empty<Vec3>();
        // The built positions are passed for both position arguments, and a new all-false array
        // the size of the base shell's `CoveredTriangle` is passed in its place.
        return new BodyShellBuilder.Shell(itemId, pos, pos, nrm, tri,
            mesh.Bi.ToArray(), mesh.Bw.ToArray(), mesh.BodyV.ToArray(),
            baseShell.InRegion, new bool[baseShell.CoveredTriangle.Length],
            0, Array.Empty<double>(), 0,
            $"{itemId}: ガーター 頂点 {pos.Length}・三角形 {tri.Length / 3}・吊りひも {made} 本（面にした殻 頂点 {baseShell.VertexCount}）／{string.Join("／", report)}",
            null, baseShell.Material, 0, true, 0, spec.HideUnderCloth);
    }

    /// <summary>
    /// Parallel lists: each vertex adds one entry to P and BodyV and exactly four entries to Bi and
    /// Bw, so skin arrays need at least four entries.
    /// </summary>
    sealed class Mesh
    {
        public readonly List<Vec3> P = new();
        public readonly List<uint> T = new();
        public readonly List<int> Bi = new(), BodyV = new();
        public readonly List<float> Bw = new();
        public int Add(Vec3 p, (int[] bi, float[] bw, int v) skin)
        {
            P.Add(p);
            for (int k = 0; k < 4; k++) { Bi.Add(skin.bi[k]); Bw.Add(skin.bw[k]); }
            BodyV.Add(skin.v);
            return P.Count - 1;
        }
        public void Tri(int a, int b, int c, Vec3 want)
        {
            var n = (P[b] - P[a]).Cross(P[c] - P[a]);
            // Swaps the last two corners when the face normal opposes want, so the winding faces
            // the requested direction.
            if (n.Dot(want) < 0) (b, c) = (c, b);
            T.Add((uint)a); T.Add((uint)b); T.Add((uint)c);
        }
        public void Quad(int a, int b, int c, int d, Vec3 want) { Tri(a, b, c, want); Tri(a, c, d, want); }
    }
}
