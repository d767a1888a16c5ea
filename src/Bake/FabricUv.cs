/*
 * Assigns each garment vertex a print coordinate by unrolling cylinders. Torso vertices wrap
 * around a vertical axis through their horizontal centroid, and each sleeve wraps around the main
 * direction of its own point scatter; arc length becomes one coordinate and distance along the
 * axis the other. Vertices are first split into torso and sleeve, and sleeves into left and right.
 * Radii and axes are then measured, hoop coordinates computed per vertex, and every triangle
 * checked for straddling the wrap seam. Corners of a straddling triangle are copied with one ring
 * added, and the placement transform is applied as each output vertex is first emitted.
 */
using static NorroRia.Bake.LightGarments.LivePlan;

namespace NorroRia.Bake;

/// <summary>
/// 柄の貼り方——胴は重心を通る縦軸でまわる円胴、袖は袖ごとの主軸（頂点の散らばりが
/// いちばん大きい向き）でまわる円胴に置く。1 周をまたぐ三角形は頂点を写して継ぎ目を分ける。
/// </summary>
public static class FabricUv
{
    /// <summary>柄を 1 枚で置くか繰り返すかの指示。
    /// Single：柄を 1 枚だけ胴の高さの中ほどに置く。袖には置かない。
    /// PadU / PadV：1 枚置きのとき、余白を柄 1 枚ぶんに対する比で足す。
    /// MirrorU：柄を左右で鏡にして置く。</summary>
    public sealed record Placement(float RepeatUCm, float RepeatVCm, float AngleDeg = 0f,
        float OffsetXCm = 0f, float OffsetYCm = 0f, bool Single = false,
        float PadU = 0f, float PadV = 0f, bool MirrorU = false)
    {
        /// <summary>
        /// Equal repeat in both directions, with no rotation, offset, mirror or padding.
        /// </summary>
        public static Placement Square(float repeatCm) => new(repeatCm, repeatCm);
    }

    /// <summary>各頂点へ柄の座標を付ける。継ぎ目をまたぐ三角形の頂点は写しを作って指し替える。</summary>
    public static Result Build(GarmentPlan gp, float repeatCm) =>
        Build(gp, Placement.Square(repeatCm));

    /// <summary>
    /// Positions are flat x,y,z triples, taken from the A-pose when it has exactly as many entries
    /// as the rest pose, otherwise from the rest pose.
    /// </summary>
    public static Result Build(GarmentPlan gp, Placement place)
    {
        var pos = gp.APose.Length == gp.Rest.Length ? gp.APose : gp.Rest;
        int n = pos.Length / 3;
        var input = gp.Garment.Input;

        // A vertex is sleeve when the side array covers it and holds a nonzero value there;
        // otherwise only when the garment has sleeves and the vertex is flagged torso-or-sleeve
        // but not torso.
        bool Aux(int v) => gp.Side is { } gs && v < gs.Length
            ? gs[v] != 0
            : input.HasSleeves && v < input.TorsoOrSleeveVertex.Length && v < input.TorsoVertex.Length
              && input.TorsoOrSleeveVertex[v] && !input.TorsoVertex[v];

        // ── 左右の分け ────────────────────────────────────────────
        var side = new sbyte[n];
        // Sleeve vertices keep a nonzero side from the side array; the rest stay 0 until the torso
        // centroid below can decide them.
        int sleeve = 0;
        for (int i = 0; i < n; i++)
            if (Aux(i))
            { sleeve++; side[i] = gp.Side is { } g && i < g.Length && g[i] != 0 ? g[i] : (sbyte)0; }

        double cx = 0, cz = 0; int bc = 0;
        float maxY = float.MinValue, minY = float.MaxValue;
        for (int i = 0; i < n; i++)
        {
            bool aux = sleeve > 0 && Aux(i);
            if (aux) continue;
            cx += pos[i * 3]; cz += pos[i * 3 + 2]; bc++;
            maxY = MathF.Max(maxY, pos[i * 3 + 1]);
            minY = MathF.Min(minY, pos[i * 3 + 1]);
        }
        if (bc == 0) { bc = 1; maxY = 0; minY = 0; }  // 0 除算しない（胴が 1 個もない）
        cx /= bc; cz /= bc;

        for (int i = 0; i < n; i++)
        {
            if (!Aux(i) || side[i] != 0) continue;
            // Unlabelled sleeve vertices go to +1 when their x is right of the torso centroid, and
            // to -1 otherwise, including exactly on it.
            side[i] = pos[i * 3] > cx ? (sbyte)1 : (sbyte)-1;
        }

        // ── 胴の半径：重心からの水平距離の中央値 ──
        var torsoR = new List<float>();
        for (int i = 0; i < n; i++)
        {
            if (Aux(i)) continue;
            double dx = pos[i * 3] - cx, dz = pos[i * 3 + 2] - cz;
            torsoR.Add((float)Math.Sqrt(dx * dx + dz * dz));
        }
        torsoR.Sort();
        // For an even count this takes the upper middle value: four distances pick the third
        // smallest. With no torso vertices the radius falls back to 14.
        float radius = torsoR.Count > 0 ? torsoR[torsoR.Count / 2] : 14f;

        // ── 袖の主軸：袖ごとに重心と散らばりの主方向を求め、断面の半径を中央値で取る ──
        var sleeves = new Dictionary<sbyte, (double kx, double ky, double kz, double nx, double ny, double nz,
            double tx, double ty, double tz, double bx, double by, double bz, float r)>();
        foreach (sbyte s in new sbyte[] { -1, 1 })
        {
            var sh = Enumerable.Range(0, n).Where(i => Aux(i) && side[i] == s).ToList();
            // A side with fewer than eight vertices gets no axis, and its vertices are unrolled on
            // the torso cylinder below.
            if (sh.Count < 8) continue;

            double kx = sh.Average(i => (double)pos[i * 3]), ky = sh.Average(i => (double)pos[i * 3 + 1]),
                   kz = sh.Average(i => (double)pos[i * 3 + 2]);
            // The scatter matrix is left unnormalized, since the power iteration rescales its
            // vector on every step anyway.
            double sxx = 0, sxy = 0, sxz = 0, syy = 0, syz = 0, szz = 0;
            foreach (int i in sh)
            {
                double dx = pos[i * 3] - kx, dy = pos[i * 3 + 1] - ky, dz = pos[i * 3 + 2] - kz;
                sxx += dx * dx; sxy += dx * dy; sxz += dx * dz;
                syy += dy * dy; syz += dy * dz; szz += dz * dz;
            }
            // 外へ少し下がる向きから始めて、最大固有ベクトルへ寄せる
            double nx = s, ny = -0.6, nz = 0;
            // Thirty power-iteration steps; if the product vanishes, as when all points coincide,
            // the last direction is kept.
            for (int it = 0; it < 30; it++)
            {
                double ux = sxx * nx + sxy * ny + sxz * nz, uy = sxy * nx + syy * ny + syz * nz,
                       uz = sxz * nx + syz * ny + szz * nz;
                double m = Math.Sqrt(ux * ux + uy * uy + uz * uz);
                if (m < 1e-12) break;
                nx = ux / m; ny = uy / m; nz = uz / m;
            }
            // The eigenvector's sign is arbitrary, so it is turned to point along this side's x
            // sign, making the along-axis coordinate increase outward on both sleeves.
            if (nx * s < 0) { nx = -nx; ny = -ny; nz = -nz; }

            // 断面の基準：上向きを主軸に直交させたもの、と主軸との外積
            double tx = -ny * nx, ty = 1 - ny * ny, tz = -ny * nz;
            double tm = Math.Sqrt(tx * tx + ty * ty + tz * tz);
            if (tm < 1e-9) { tx = 0; ty = 0; tz = 1; tm = 1; }
            tx /= tm; ty /= tm; tz /= tm;
            double bx = ny * tz - nz * ty, by = nz * tx - nx * tz, bz = nx * ty - ny * tx;

            var rs = new List<float>();
            foreach (int i in sh)
            {
                double dx = pos[i * 3] - kx, dy = pos[i * 3 + 1] - ky, dz = pos[i * 3 + 2] - kz;
                double along = dx * nx + dy * ny + dz * nz;
                double px = dx - along * nx, py = dy - along * ny, pz = dz - along * nz;
                rs.Add((float)Math.Sqrt(px * px + py * py + pz * pz));
            }
            rs.Sort();
            sleeves[s] = (kx, ky, kz, nx, ny, nz, tx, ty, tz, bx, by, bz, rs[rs.Count / 2]);
        }

        // ── 頂点ごとの (周方向 cm, 軸方向 cm, 1 周 cm) ──
        var onSleeve = new bool[n];
        var hoop = new (float u, float v, float ring)[n];
        for (int i = 0; i < n; i++)
        {
            if (Aux(i) && sleeves.TryGetValue(side[i], out var axis))
            {
                double dx = pos[i * 3] - axis.kx, dy = pos[i * 3 + 1] - axis.ky, dz = pos[i * 3 + 2] - axis.kz;
                double along = dx * axis.nx + dy * axis.ny + dz * axis.nz;
                double px = dx - along * axis.nx, py = dy - along * axis.ny, pz = dz - along * axis.nz;
                // The angle runs from the up-derived direction toward the cross direction, and
                // multiplying by the side mirrors one sleeve so both run the same way round. u is
                // the arc length at the median radius, v the signed distance from the sleeve
                // centroid.
                double ang = Math.Atan2(px * axis.bx + py * axis.by + pz * axis.bz,
                                        px * axis.tx + py * axis.ty + pz * axis.tz) * side[i];
                hoop[i] = ((float)(ang * axis.r), (float)along, (float)(2 * Math.PI * axis.r));
                onSleeve[i] = true;
            }
            else
            {
                double dx = pos[i * 3] - cx, dz = pos[i * 3 + 2] - cz;
                // The torso angle is zero toward -z from the centroid and jumps from +π to -π
                // toward +z, which is the seam handled below; v counts downward from the highest
                // torso vertex.
                double ang = Math.Atan2(dx, -dz);
                hoop[i] = ((float)(ang * radius), maxY - pos[i * 3 + 1], (float)(2 * Math.PI * radius));
            }
        }

        // ── 置き方 ──
        float midCm = (maxY - minY) * 0.5f;
        float ca = MathF.Cos(place.AngleDeg * MathF.PI / 180f);
        float sa = MathF.Sin(place.AngleDeg * MathF.PI / 180f);
        // Repeats are clamped to half a centimetre so the divisions below stay bounded.
        float ru = Math.Max(0.5f, place.RepeatUCm);
        float rv = Math.Max(0.5f, place.RepeatVCm);

        (float u, float v) OutUv(float xCm, float yCm, bool onSl)
        {
            // (-4,-4) lies well outside the square that the padded single-mode mapping fills.
            if (place.Single & onSl) return (-4f, -4f);   // 1 枚置きでは袖に柄を置かない
            if (place.MirrorU) xCm = -xCm;
            float x = xCm - place.OffsetXCm;
            float y = yCm - place.OffsetYCm - (place.Single ? midCm : 0f);
            // Rotate, then scale by the repeat: at 90° this gives u = y/ru and v = -x/rv.
            float u = (x * ca + y * sa) / ru;
            float v = (-x * sa + y * ca) / rv;
            if (!place.Single) return (u, v);
            // The single tile spans -0.5..0.5 and is shifted into a padded unit square: with PadU
            // 0.25, u -0.5 maps to 0.25/1.5 ≈ 0.167 and +0.5 maps to ≈ 0.833.
            return ((u + 0.5f + place.PadU) / (1f + 2f * place.PadU),
                    (v + 0.5f + place.PadV) / (1f + 2f * place.PadV));
        }

        // ── 継ぎ目の写し ──
        var indices = gp.DrawIndices;
        // Keyed by original vertex and shift, so each vertex yields at most two outputs, emitted
        // in order of first use; vertices no triangle references are not emitted.
        var map = new Dictionary<(uint v, bool b), int>();
        var dup = new List<int>(n + n / 8);
        var uvOut = new List<float>((n + n / 8) * 2);
        var corrected = new uint[indices.Length];
        int mirrored = 0;
        for (int t = 0; t + 2 < indices.Length; t += 3)
        {
            float tm = MathF.Max(hoop[indices[t]].u, MathF.Max(hoop[indices[t + 1]].u, hoop[indices[t + 2]].u));
            float halfRing = MathF.Max(hoop[indices[t]].ring, MathF.Max(hoop[indices[t + 1]].ring, hoop[indices[t + 2]].ring));
            for (int j = 0; j < 3; j++)
            {
                uint v = indices[t + j];
                // A corner more than half a ring below the triangle's largest u is across the
                // seam. With radius 14 the ring is ≈ 87.96, and corners at 43 and -43 differ by 86
                // > 43.98, so -43 is emitted as 44.96.
                bool flip = tm - hoop[v].u > halfRing * 0.5f;   // 半周以上離れたとき、1 周ぶん先の座標で写す
                if (flip) mirrored++;
                if (!map.TryGetValue((v, flip), out var m))
                {
                    m = dup.Count; map[(v, flip)] = m;
                    dup.Add((int)v);
                    var (u, vv) = OutUv(hoop[v].u + (flip ? hoop[v].ring : 0f), hoop[v].v, onSleeve[v]);
                    uvOut.Add(u); uvOut.Add(vv);
                }
                corrected[t + j] = (uint)m;
            }
        }
        // The placement part is added only for a non-default layout and uses invariant culture, so
        // its decimals always print with a period.
        return new Result(dup.ToArray(), corrected, uvOut.ToArray(), $"柄の座標：胴の半径 {radius:0.0}cm・袖 {sleeves.Count} 本・継ぎ目の写し {dup.Count - dup.Distinct().Count()}（頂点 {n}→{dup.Count}）"
            + (place.Single || place.AngleDeg != 0 || place.OffsetXCm != 0 || place.OffsetYCm != 0 || place.RepeatUCm != place.RepeatVCm
                ? FormattableString.Invariant($"・置き方 {(place.Single ? "1 枚" : "繰り返す")} {place.RepeatUCm:0.#}×{place.RepeatVCm:0.#}cm・{place.AngleDeg:0}°・ずらし {place.OffsetXCm:0.#},{place.OffsetYCm:0.#}") : "")
        );
    }

    /// <summary>Map：出力頂点ごとの元の頂点番号（継ぎ目の写しは同じ元を指す）。
    /// Indices：写しへ指し替えた三角形の頂点番号。
    /// Uv：出力頂点ごとの柄の座標。Note：結果の説明。</summary>
    public sealed record Result(int[] Map, uint[] Indices, float[] Uv, string Note);
}
