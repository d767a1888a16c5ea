/*
 * Builds a skinned necktie mesh over a body shell: a thin two-layer strip for the blade and a
 * closed block for the knot. Every grid point is found by casting a ray along +Z from z = -80 onto
 * the shell, then pushed out along the front-facing surface normal, with the surface projection
 * supplying bone weights. The nested Mesh collects positions, UVs, skin data and triangles,
 * turning each triangle toward a wanted normal. Twist and WidthAt are local functions that read
 * cx, the rotation terms and len, so they only work once those are set.
 */
using NorroRia.Pattern;

namespace NorroRia.Appearance;

/// <summary>
/// 大剣を型から起こす（結び目の大きな塊と、胸から下がる帯）。
///
/// 結び目（上の幅から下の幅へ変わる塊）と剣（根本から広がり、先で細る薄い帯）を分けて置く。
/// 面は胸の前から殻へ光線を当て、当たった点の法線の向きへ浮かせて張る。
/// 柄は前中心を軸に柄の向きだけ回して貼る。
/// </summary>
public static class NecktieBuilder
{
    private static Vec3 Add(Vec3 a, Vec3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    private static Vec3 Mul(Vec3 a, double k) => new(a.X * k, a.Y * k, a.Z * k);

    /// <summary>o から d の向きに飛ばした光線が、殻の三角形に最初に当たる点（当たらなければ null）。</summary>
    private static Vec3? RayHit(BodyShellBuilder.Shell s, Vec3 o, Vec3 d)
    {
        // Tests every triangle by brute force with the Möller–Trumbore method and keeps the
        // smallest ray parameter.
        double best = double.PositiveInfinity;
        for (int t = 0; t < s.TriangleCount; t++)
        {
            Vec3 p0 = s.RestCm[s.Indices[t * 3]], p1 = s.RestCm[s.Indices[t * 3 + 1]], p2 = s.RestCm[s.Indices[t * 3 + 2]];
            Vec3 e1 = p1 - p0, e2 = p2 - p0;
            Vec3 pv = d.Cross(e2);
            double det = e1.Dot(pv);
            // A near-zero determinant means the ray runs parallel to the triangle's plane.
            if (Math.Abs(det) < 1e-12) continue;
            double inv = 1.0 / det;
            Vec3 tv = o - p0;
            double u = tv.Dot(pv) * inv;
            // u and v are barycentric coordinates; the point lies inside only if u ≥ 0, v ≥ 0 and
            // u + v ≤ 1.
            if (u < 0.0 || u > 1.0) continue;
            Vec3 qv = tv.Cross(e1);
            double v = d.Dot(qv) * inv;
            if (v < 0.0 || u + v > 1.0) continue;
            double trt = e2.Dot(qv) * inv;
            // Hits closer than 1e-6 along d are dropped, so a triangle touching the origin doesn't
            // count.
            if (trt > 1e-6 && trt < best) best = trt;
        }
        // best is measured in lengths of d; with the unit dirIn used by Build it is a distance in
        // cm.
        return double.IsPositiveInfinity(best) ? null : Add(o, Mul(d, best));
    }

    public static BodyShellBuilder.Shell Build(
        string itemId, BodyShellBuilder.Shell baseShell, NecktieSpec spec,
        IReadOnlyDictionary<string, Vec3> landmarks)
    {
        // Any missing landmark (both shoulders, the knot top and the tip) stops the build with
        // KeyNotFoundException.
        Vec3 Need(string name) => landmarks.TryGetValue(name, out var v) ? v
            : throw new KeyNotFoundException($"目印「{name}」が無い");

        // 前中心は左右の肩の目印の中点、結び目と剣先の高さは目印からのずらしで決める。
        double cx = (Need("Shoulder_L").X + Need("Shoulder_R").X) / 2;
        // Example: landmark Y 140 and offset -2 give knotTop 138; a KnotHeightCm of 6 then gives
        // knotBot 132.
        double knotTop = Need(spec.KnotTop.Landmark).Y + spec.KnotTop.OffsetCm;
        double knotBot = knotTop - spec.KnotHeightCm;
        double tipTop = Need(spec.TipAt.Landmark).Y + spec.TipAt.OffsetCm;
        // 殻を「面」にする（当たった点の法線と骨の重みを引く）
        var surface = new LacingBuilder.Surface(baseShell, Enumerable.Range(0, baseShell.TriangleCount));

        var m = new Mesh();
        var notesL = new List<string>();

        // === 柄の向き（前中心を軸に回す）===
        double th = spec.PatternAngleDeg * Math.PI / 180;
        double ca = Math.Cos(th), sa = Math.Sin(th);
        Vec3 dirIn = new(0, 0, 1);                    // 胸の前から殻へ入る向き
        // The blade starts 0.8 cm above the knot bottom so that it tucks under the knot; knotBot
        // 132 and tipTop 90 give len 42.8.
        double len = (knotBot + 0.8) - tipTop;        // 大剣の長さ（結び目の下・剣の先）

        if (len < 5) throw new InvalidOperationException($"大剣が短すぎる（{len:F1}cm）");
        // 帯を長さ方向 n 段・幅方向 6 枡で張る（表 A と、厚みぶん殻寄りの裏 B）
        int n = Math.Max(8, (int)Math.Ceiling(len / spec.StepCm));
        // There are 7 columns for 6 cells across. A sits LiftCm off the surface; B sits LiftCm −
        // ThickCm off it, but never less than 0.05.
        var A = new int[n + 1, 7];
        var B = new int[n + 1, 7];
        var cx0 = new Vec3[n + 1];
        int near = 0;
        for (int i = 0; i <= n; i++)
        {
            double u = len * i / n;            // 上（結び目）から下へ
            double y = knotBot + 0.8 - u;
            // The 0.05 floor keeps the tip rows from folding into one point.
            double w = Math.Max(0.05, WidthAt(u));
            for (int j = 0; j <= 6; j++)
            {
                // j = 0..6 runs from cx − w/2 to cx + w/2.
                double x0 = cx + w * (j / 6.0 - 0.5);

                double yy = y;
                // 胸の前から殻へ光線を当て、外れたら前中心で当て直す
                var p0hit = RayHit(baseShell, new Vec3(x0, yy, -80), dirIn)
                    ?? RayHit(baseShell, new Vec3(cx, yy, -80), dirIn);
                Vec3 surf; Vec3 nrm; (int[] bi, float[] bw, int fi) skin;
                // If the ray misses even at the centre, the vertex is placed at z = 0 facing -Z,
                // and near counts the miss.
                if (p0hit.HasValue)
                { var pr = surface.Project(p0hit.Value); surf = p0hit.Value; skin = pr.Skin;
                  // Flipping to -Z makes the lift move vertices back toward the side the rays came
                  // from.
                  nrm = pr.N.Z > 0 ? Mul(pr.N, -1) : pr.N; }       // 胸（前）向きへ
                else
                { near++; surf = new Vec3(x0, yy, 0); nrm = new Vec3(0, 0, -1); skin = surface.Project(new Vec3(x0, yy, 0)).Skin; }

                // Both layers share the same skin and UV, so the pattern lines up front and back.
                var (uu, vv) = Twist(x0, yy);
                A[i, j] = m.Add(Add(surf, Mul(nrm, spec.LiftCm)), skin, uu, vv);
                B[i, j] = m.Add(Add(surf, Mul(nrm, Math.Max(0.05, spec.LiftCm - spec.ThickCm))), skin, uu, vv);
                // The centre column's normal becomes the wanted facing for every strip quad in row
                // i.
                if (j == 3) cx0[i] = nrm;          // 帯の中心の法線（表の向き）
            }
        }
        for (int i = 0; i < n; i++)
        {
            // Only the A layer gets face quads; each row's cells all use cx0[i] as their facing.
            for (int j = 0; j < 6; j++) m.Quad(A[i, j], A[i, j + 1], A[i + 1, j + 1], A[i + 1, j], cx0[i]);
            // 帯の左右の縁（薄い厚み）
            var side = new Vec3(1, 0, 0);
            // These edge quads join B to A along the left (-X) and right (+X) borders.
            m.Quad(B[i, 0], A[i, 0], A[i + 1, 0], B[i + 1, 0], Mul(side, -1));
            m.Quad(A[i, 6], B[i, 6], B[i + 1, 6], A[i + 1, 6], side);
        }
        notesL.Add($"大剣 y {tipTop:F1}〜{knotBot + 0.8:F1}cm（長さ {len:F1}）・幅 {spec.KnotBottomWidthCm:0.#}→{spec.WidthCm:0.#}cm・剣先 {spec.TipCm:0.#}cm・{n}×6 枡・光線の外れ {(n == n ? near : near)}");

        // 結び目の塊：5×5 の格子を殻から前へ膨らませ、殻寄りの裏と側面・上下でふさぐ
        var bKnot = new int[5, 5];
        var nBack = new int[5, 5];
        var nOfBack = new Vec3[5];
        for (int a2 = 0; a2 <= 4; a2++)
        {
            double f = a2 / 4.0;
            double v = knotTop - spec.KnotHeightCm * f;
            // The width moves linearly from KnotTopWidthCm (f = 0) to KnotBottomWidthCm (f = 1).
            double w = spec.KnotTopWidthCm + (spec.KnotBottomWidthCm - spec.KnotTopWidthCm) * f;
            // The front depth narrows downward with a sine swell: f = 0 gives 0.85·KnotLiftCm, f =
            // 0.5 gives about 0.836·KnotLiftCm, and f = 1 gives 0.595·KnotLiftCm.
            double th2 = spec.KnotLiftCm * (1 - 0.3 * f) * (0.85 + 0.15 * Math.Sin(Math.PI * Math.Min(1, f * 1.3)));
            for (int b = 0; b <= 4; b++)
            {
                double rf = b / 4.0 - 0.5;
                double x0b = cx + w * rf;
                var hit = RayHit(baseShell, new Vec3(x0b, v, -80), dirIn) ?? RayHit(baseShell, new Vec3(cx, v, -80), dirIn);
                // Missed grid points are counted in near and get no vertex; -1 makes Quad skip
                // every quad that uses them.
                if (!hit.HasValue) { near++; bKnot[a2, b] = nBack[a2, b] = -1; continue; }
                var pr = surface.Project(hit.Value);
                Vec3 nk = pr.N.Z > 0 ? Mul(pr.N, -1) : pr.N;
                // The bulge falls off toward the sides: the centre (rf = 0) keeps the full th2,
                // and the edges (rf = ±0.5) keep 0.65·th2.
                double bulge = th2 * (1 - 0.35 * (2 * rf) * (2 * rf));
                var (uu2, vv2) = Twist(x0b, v);
                bKnot[a2, b] = m.Add(Add(hit.Value, Mul(nk, spec.LiftCm + bulge)), pr.Skin, uu2, vv2);
                // The back layer sits just 0.1 cm off the shell, under the front layer at LiftCm +
                // bulge.
                nBack[a2, b] = m.Add(Add(hit.Value, Mul(nk, 0.1)), pr.Skin, uu2, vv2);
                if (b == 2) nOfBack[a2] = nk;
            }
        }
        // zDown points +Y and is the facing for the top cap; the bottom cap uses its negation.
        var zDown = new Vec3(0, 1, 0);
        for (int a4 = 0; a4 < 4; a4++)
        {
            for (int b4 = 0; b4 < 4; b4++)
                m.Quad(bKnot[a4, b4], bKnot[a4, b4 + 1], bKnot[a4 + 1, b4 + 1], bKnot[a4 + 1, b4], nOfBack[a4]);
            m.Quad(nBack[a4, 0], bKnot[a4, 0], bKnot[a4 + 1, 0], nBack[a4 + 1, 0], new Vec3(-1, 0, 0));
            m.Quad(bKnot[a4, 4], nBack[a4, 4], nBack[a4 + 1, 4], bKnot[a4 + 1, 4], new Vec3(1, 0, 0));
        }
        // 結び目の塊の上下をふさぐ
        for (int b5 = 0; b5 < 4; b5++)
        {
            m.Quad(nBack[0, b5], nBack[0, b5 + 1], bKnot[0, b5 + 1], bKnot[0, b5], zDown);           // 上
        }
        for (int b6 = 0; b6 < 4; b6++)
        {
            m.Quad(bKnot[4, b6], bKnot[4, b6 + 1], nBack[4, b6 + 1], nBack[4, b6], Mul(zDown, -1));   // 下
        }
        notesL.Add($"結び目 y {knotBot:F1}〜{knotTop:F1}cm・幅 {spec.KnotTopWidthCm:0.#}→{spec.KnotBottomWidthCm:0.#}cm・前へ {spec.KnotLiftCm:0.#}cm");

        // Vertex normals are computed only when there are vertices.
        var vPos = m.P.ToArray();
        var vIdx = m.T.ToArray();
        var vN = vPos.Length > 0 ? GarmentPenetrationMeter.VertexNormals(vPos, vIdx) : Array.Empty<Vec3>();

        // Rest positions are passed twice, and CoveredTriangle is a new all-false array as long as
        // the base shell's.
        return new BodyShellBuilder.Shell(itemId, vPos, vPos, vN, vIdx,
            m.Bi.ToArray(), m.Bw.ToArray(), m.BodyV.ToArray(),
            baseShell.InRegion, new bool[baseShell.CoveredTriangle.Length],
            0, Array.Empty<double>(), 0,
            $"{itemId}: ネクタイ 頂点 {vPos.Length}・三角形 {vIdx.Length / 3}・前中心 x{cx:F1}（面にした殻 頂点 {baseShell.VertexCount}）・柄の向き {spec.PatternAngleDeg:0}°／{string.Join("／", notesL)}",
            m.Uv.ToArray(), Material: baseShell.Material, 0, true);

        // 柄の出し方：前中心からの横位置と高さを、柄の向きだけ回して UV にする。
        (double, double) Twist(double x, double y)
        {
            // ry is the absolute height, not an offset from the knot; at 90°, (rx, ry) maps to
            // (−ry, rx).
            double rx = x - cx, ry = y;
            return (rx * ca - ry * sa, rx * sa + ry * ca);
        }

        // 帯の幅：根本で結び目の下の幅から始め、広げて剣の幅に、剣の先では尖らせる。
        double WidthAt(double d)
        {
            // Example: len 42.8 and TipCm 8 give tipStart 34.8.
            double tipStart = len - spec.TipCm;
            // t ramps from 0 to 1 over the first WidenAt share of tipStart, with a divisor of at
            // least 1 cm; WidenAt 0.5 gives 17.4, so d = 8.7 gives t = 0.5.
            double t = Math.Clamp(d / Math.Max(1, tipStart * spec.WidenAt), 0, 1);
            double w = spec.KnotBottomWidthCm + (spec.WidthCm - spec.KnotBottomWidthCm) * t;
            // Inside the tip, the width shrinks linearly to 0 at d = len; the caller then raises
            // it to 0.05.
            if (d > tipStart) w *= Math.Max(0, (len - d) / spec.TipCm);
            return w;
        }
    }

    /// <summary>大剣の頂点・面を書き足す入れ物。</summary>
    private sealed class Mesh
    {
        /// <summary>
        /// Per vertex, Uv holds two floats, Bi and Bw hold four each, and BodyV holds one; T holds
        /// three indices per triangle.
        /// </summary>
        public readonly List<Vec3> P = new();
        public readonly List<float> Uv = new();
        public readonly List<uint> T = new();
        public readonly List<int> Bi = new();
        public readonly List<float> Bw = new();
        public readonly List<int> BodyV = new();

        /// <summary>
        /// Returns the new vertex index; the skin arrays need at least four entries.
        /// </summary>
        public int Add(Vec3 p, (int[] bi, float[] bw, int fi) skin, double u, double v)
            { P.Add(p); Uv.Add((float)u); Uv.Add((float)v);
              for (int k = 0; k < 4; k++) { Bi.Add(skin.bi[k]); Bw.Add(skin.bw[k]); } BodyV.Add(skin.fi); return P.Count - 1; }

        public void Tri(int a, int b, int c, Vec3 want)
        {
            var n = (P[b] - P[a]).Cross(P[c] - P[a]);
            // Swaps the winding when the geometric normal points away from want, so faces turn
            // toward it.
            if (n.Dot(want) < 0) (b, c) = (c, b);
            T.Add((uint)a); T.Add((uint)b); T.Add((uint)c);
        }

        /// <summary>
        /// Splits the quad along its a–c diagonal; a quad with a missing (-1) corner is skipped.
        /// </summary>
        public void Quad(int a, int b, int c, int d, Vec3 want) { if (Math.Min(Math.Min(a, b), Math.Min(c, d)) < 0) return; Tri(a, b, c, want); Tri(a, c, d, want); }
    }
}
