/*
 * Builds trim geometry for boot uppers. For each foot it slices the upper shell at set heights and
 * drops the part of each slice near the front lacing. The remaining arc becomes a strap band, with
 * a buckle at its most outward point and a bow a set distance along it. It then builds a two-sided
 * wavy cuff on the longest open rim. All geometry collects in per-part Mesh buffers whose vertices
 * copy the skin data returned by surface projection, and ToShell turns each buffer into a shell at
 * the end.
 */
using NorroRia.Pattern;

namespace NorroRia.Appearance;

/// <summary>
/// 紐ブーツの 足首へ ベルトを巻き、バックルと 結び目のリボンを付ける／すそには スカラップのフリル。
/// ベルトは さね（編み上げの列）の上を 切り開いた 足首の切り口の帯。
/// 切り口は 三角形の各辺が 高さを過ぎるところを ひろう方式。
/// 出力は 体骨格に結んだ Shell だから 動きに追随する。
/// </summary>
public static class BootTrimBuilder
{
    static Vec3 Add(Vec3 a, Vec3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    static Vec3 Mul(Vec3 a, double k) => new(a.X * k, a.Y * k, a.Z * k);
    static Vec3 Lerp(Vec3 a, Vec3 b, double t) =>
        new(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, a.Z + (b.Z - a.Z) * t);

    /// <summary>接面に平行な 方向。</summary>
    static Vec3 Tangent(Vec3 v, Vec3 n)
    {
        // Removes the component of v along n, leaving its projection onto the plane whose normal
        // is n.
        var t = v - Mul(n, v.Dot(n));
        // A vector parallel to n leaves a near-zero result, which is returned unnormalized rather
        // than divided by its tiny length.
        return t.Length() > 1e-9 ? t.Normalized() : t;
    }

    /// <summary>造り。<paramref name="upper"/> は まだ 足首＋すそのフリルの無い 上半の Shell。</summary>
    public static Parts Build(
        string itemId, BodyShellBuilder.Shell upper, BodyShellBuilder.WeldedBody body,
        BootTrimSpec spec, double lacingColumnCm,
        IReadOnlyDictionary<string, Vec3> landmarks)
    {
        var frames = FootFrame.Build(body, landmarks);
        var footOf = new FootFrame[upper.VertexCount];
        // Each upper vertex is given the foot frame nearest its BaseCm position, so a triangle
        // counts for a foot only when all three corners map to that same frame.
        for (int v = 0; v < upper.VertexCount; v++) footOf[v] = FootFrame.Nearest(frames, upper.BaseCm[v]);

        var straps = new Mesh();
        var buckles = new Mesh();
        var bows = new Mesh();
        var cuff = new Mesh();
        var lines = new List<string>();

        foreach (var f in frames) // 足ごと（左右で別の足）
        {
            var side = f.Side;
            // A foot lacking either the heel or toe landmark is reported in the note and skipped
            // entirely.
            if (!landmarks.TryGetValue("Foot_back_" + side, out var heel)
                || !landmarks.TryGetValue("Toe_" + side, out var toe)) { lines.Add("足 " + side + ": 目印が無い"); continue; }

            // この足の上半
            var footTri = Enumerable.Range(0, upper.TriangleCount)
                .Where(t => footOf[upper.Indices[t * 3]] == f && footOf[upper.Indices[t * 3 + 1]] == f && footOf[upper.Indices[t * 3 + 2]] == f).ToArray();
            // A foot with no triangles of its own adds nothing, not even a note line.
            if (footTri.Length == 0) continue;
            var surface = new LacingBuilder.Surface(upper, footTri);

            // Forward is the heel-to-toe direction flattened to the horizontal plane, so foot
            // pitch does not tilt it.
            var fwd = new Vec3(toe.X - heel.X, 0, toe.Z - heel.Z).Normalized();
            var footVerts = footTri
                .SelectMany(t => new[] { (int)upper.Indices[t * 3], (int)upper.Indices[t * 3 + 1], (int)upper.Indices[t * 3 + 2] })
                .Distinct().ToArray();
            // Straps span from 1 cm above the heel landmark up to the highest vertex of this
            // foot's upper.
            double topY = footVerts.Max(i => upper.BaseCm[i].Y);
            double bottomY = heel.Y + 1;
            // The sign of the mean X picks the foot's outer side; if it is exactly 0, Math.Sign
            // gives 0 and outward reduces to forward alone.
            double meanX = footVerts.Average(i => upper.BaseCm[i].X);
            // 外：足の側（X の符号）へ 寄せ、前へも 少し
            var outward = Add(Mul(new Vec3(Math.Sign(meanX), 0, 0), 0.95), Mul(fwd, 0.2)).Normalized();

            // World up serves both as the slicing axis and as the reference for which way strap
            // and buckle faces count as upward.
            var nrm = new Vec3(0, 1, 0);
            var done = new List<string>();

            foreach (var (yFrac, strapW) in spec.StrapsAt)
            {
                // 足首から 上端までを yFrac で 分けた 高さの 切り口
                var yCut = bottomY + Math.Clamp(yFrac, 0, 1) * (topY - bottomY);
                var loop = Section(upper, footTri, yCut);
                // Fewer than 6 section points is treated as too coarse for a strap, and only the
                // note records it.
                if (loop.Count < 6) { done.Add($"ベルト {yFrac:0.##}: 切り口 {loop.Count} 点"); continue; }
                var c = new Vec3(loop.Average(p => p.X), yCut, loop.Average(p => p.Z));

                // いちばん前（さね側）の点から 周を 測る
                int k0 = Enumerable.Range(0, loop.Count).OrderByDescending(i => (loop[i] - c).Dot(fwd)).First();
                var zs = new double[loop.Count + 1];
                // zs[k] is the arc length from k0 to the k-th point walking the loop in order, and
                // zs[loop.Count] includes the closing segment back to k0, so it is the full
                // perimeter.
                for (int k = 1; k <= loop.Count; k++) zs[k] = zs[k - 1] + (loop[(k0 + k) % loop.Count] - loop[(k0 + k - 1) % loop.Count]).Length();
                double total = zs[loop.Count];

                // さね（編み上げの列）から 0.6cm 外までは 帯を 切る
                var kept = new List<(Vec3 P, double S)>();
                double cut = lacingColumnCm + 0.6;
                for (int k = 0; k < loop.Count; k++)
                {
                    // A point is kept only if its shorter arc distance to k0, in either direction,
                    // exceeds the cut. Example: lacing 1.0 gives cut 1.6, and with total 24 only
                    // points with S between 1.6 and 22.4 survive, which leaves an open band around
                    // the back.
                    if (Math.Min(zs[k], total - zs[k]) > cut)
                        kept.Add((loop[(k0 + k) % loop.Count], zs[k]));
                }
                if (kept.Count < 3) { done.Add($"ベルト {yFrac:0.##}: 残る点 {kept.Count}"); continue; }

                // 各点に 4 頂点：浮かせた 上下と 肌寄りの 上下（幅 strapW）
                var baseIdx = straps.P.Count;
                var loopPts = new List<Vec3>();
                foreach (var (p, _) in kept)
                {
                    // Each kept point is snapped to the surface, which also supplies the local
                    // normal and the skin data.
                    var (sp, n0, _) = surface.Project(p);
                    // Up projected into the surface plane points up the leg along the skin, so
                    // +strapW/2 along it marks the upper edge and -strapW/2 the lower edge.
                    var tg = Tangent(nrm, n0);
                    var (ar, arN, arSkin) = surface.Project(Add(sp, Mul(tg, strapW / 2)));
                    var (al, alN, alSkin) = surface.Project(Add(sp, Mul(tg, -strapW / 2)));
                    // Vertex order per kept point is: upper lifted, lower lifted, upper near skin,
                    // lower near skin. The quad indices below depend on this stride of 4.
                    straps.Add(Add(ar, Mul(arN, spec.StrapLiftCm)), arSkin);
                    straps.Add(Add(al, Mul(alN, spec.StrapLiftCm)), alSkin);
                    // The inner pair sits 0.02 cm off the surface instead of on it.
                    straps.Add(Add(ar, Mul(arN, 0.02)), arSkin);
                    straps.Add(Add(al, Mul(alN, 0.02)), alSkin);
                    loopPts.Add(n0);
                }
                // Quads join consecutive kept points only, so the band stays open across the
                // lacing gap. It has an outer face and two edge faces but no face toward the skin.
                for (int y = 0; y + 1 < kept.Count; y++)
                {
                    var a = baseIdx + y * 4; var b = a + 4;
                    straps.Quad(a, b, b + 1, a + 1, loopPts[y]);              // 外の面
                    straps.Quad(a + 2, b + 2, b, a, nrm);                     // 上の縁
                    straps.Quad(a + 1, b + 1, b + 3, a + 3, Mul(nrm, -1.0)); // 下の縁
                }

                // バックルは 外（outward）へ いちばん出た点に
                int bk = Enumerable.Range(0, kept.Count).OrderByDescending(k => (kept[k].P - c).Dot(outward)).First();
                var (bp, bn, bSkin) = surface.Project(kept[bk].P);
                // The strap direction at the buckle comes from its two neighbours, clamped at the
                // ends of the band. The buckle's width axis follows the strap, and its height axis
                // is the normal crossed with it, flipped to point up.
                var bu = Tangent(kept[Math.Min(kept.Count - 1, bk + 1)].P - kept[Math.Max(0, bk - 1)].P, bn);
                var bv = bn.Cross(bu).Normalized();
                if (bv.Dot(nrm) < 0) bv = Mul(bv, -1.0);
                AddBuckle(buckles, Add(bp, Mul(bn, spec.StrapLiftCm)), bu, bv, bn, spec, bSkin);

                // リボンは バックルから 帯にそって BowOffsetCm 離す（近すぎるなら 逆向きへ）
                double bs = kept[bk].S;
                // From a buckle in the first half of the perimeter, the bow target is first placed
                // toward smaller arc length, otherwise toward larger.
                double dir = bs < total / 2 ? -1 : 1;
                int NearestAt(double target) =>
                    Enumerable.Range(0, kept.Count).OrderBy(k => Math.Abs(kept[k].S - target)).First();
                int wk = NearestAt(bs + dir * spec.BowOffsetCm);
                // If the nearest kept point lands within 80% of the offset, the band ran out that
                // way, so the opposite direction is tried. Example: offset 3, buckle S 5, band
                // starting at S 3 gives a distance of 2 < 2.4, so the target becomes S 8.
                if (Math.Abs(kept[wk].S - bs) < spec.BowOffsetCm * 0.8) wk = NearestAt(bs - dir * spec.BowOffsetCm);
                var (wp, wn, wSkin) = surface.Project(kept[wk].P);
                var wu = Tangent(kept[Math.Min(kept.Count - 1, wk + 1)].P - kept[Math.Max(0, wk - 1)].P, wn);
                var wv = wn.Cross(wu).Normalized();
                if (wv.Dot(nrm) < 0) wv = Mul(wv, -1.0);
                // The bow floats BowLiftCm above the strap's outer face and is scaled by
                // BowSizeCm.
                AddBow(bows, Add(wp, Mul(wn, spec.StrapLiftCm + spec.BowLiftCm)), wu, wv, wn, spec.BowSizeCm, wSkin);

                done.Add($"ベルト {yFrac:0.##}（y {yCut:F1}・周 {total:F1}cm・帯 {kept.Count} 点）");
            }

            // すそのスカラップ
            if (spec.CuffHeightCm > 0)
            {
                // The rim is resampled at 0.5 cm spacing, so the wave phase is measured along
                // nearly even steps. An empty rim comes back empty and fails the 6-point check.
                var loop2 = Resample(RimLoop(upper, footTri), 0.5);
                if (loop2.Count >= 6)
                {
                    double cm = 0;
                    var bi = cuff.P.Count;
                    for (int k = 0; k < loop2.Count; k++)
                    {
                        if (k > 0) cm += (loop2[k] - loop2[k - 1]).Length();
                        var (sp, n0, skin) = surface.Project(loop2[k]);
                        // 波は 正弦
                        var wgt = Math.Sin(2 * Math.PI * cm / spec.CuffWaveCm);
                        for (int r = 0; r < 3; r++)
                        {
                            // Three rings at t = 0, 0.5 and 1 go from the rim to the cuff top. The
                            // normal offset is 0.15 plus flare times t² plus amplitude times t
                            // times the wave. Example: with flare 1, amplitude 0.5 and a wave
                            // crest, the top ring sits 1.65 cm out and the full cuff height up.
                            double t = r / 2.0;
                            var p = Add(
                                Add(sp, Mul(n0,
                                    0.15 + spec.CuffFlareCm * t * t
                                    + spec.CuffAmpCm * t * wgt)),
                                Mul(nrm, t * spec.CuffHeightCm));
                            cuff.Add(p, skin);
                        }
                    }
                    var n = loop2.Count;
                    for (int k = 0; k < n; k++)
                    {
                        // Wrapping k2 to 0 closes the cuff ring, unlike the open straps.
                        int k2 = (k + 1) % n;
                        var (_, n0, _) = surface.Project(loop2[k]);
                        for (int r = 0; r + 1 < 3; r++)
                            cuff.Quad(bi + k * 3 + r, bi + k2 * 3 + r, bi + k2 * 3 + r + 1, bi + k * 3 + r + 1, n0);
                    }
                    // 裏面：同じ点を もう一度 置いて 内向きに 張る
                    var bi2 = cuff.P.Count;
                    // The back face duplicates every front vertex with the same four bone indices,
                    // weights and body vertex, because each vertex's skin data sits at offset v2*4
                    // in Bi and Bw.
                    for (int v2 = bi; v2 < bi2; v2++)
                        cuff.Add(cuff.P[v2], (cuff.Bi.GetRange(v2 * 4, 4).ToArray(), cuff.Bw.GetRange(v2 * 4, 4).ToArray(), cuff.BodyV[v2]));
                    for (int k = 0; k < n; k++)
                    {
                        int k2 = (k + 1) % n;
                        var (_, n0, _) = surface.Project(loop2[k]);
                        for (int r = 0; r + 1 < 3; r++)
                            cuff.Quad(bi2 + k * 3 + r, bi2 + k2 * 3 + r, bi2 + k2 * 3 + r + 1, bi2 + k * 3 + r + 1, Mul(n0, -1.0));
                    }
                    // The stated perimeter is point count times the 0.5 cm step, not a measured
                    // length.
                    done.Add($"フリル 周 {n * 0.5:F0}cm");
                }
            }

            lines.Add("足 " + side + ": " + string.Join("・", done));
        }

        // The note gathers vertex counts per part plus one line per foot listing each strap's
        // height, perimeter and kept points, or why it was skipped.
        var note = $"{itemId} の飾り：ベルト 頂点 {straps.P.Count}・バックル {buckles.P.Count}・リボン {bows.P.Count}・フリル {cuff.P.Count}／{string.Join("／", lines)}";
        return new Parts(
            ToShell("straps", straps, null),
            ToShell("buckles", buckles, null),
            ToShell("bows", bows, spec.BowMaterial),
            ToShell("cuff", cuff, null),
            note);

        // Rest and base positions both get the built positions. Normals are computed only for
        // non-empty meshes, and the region and coverage flag arrays are sized from the upper shell
        // but left all false.
        BodyShellBuilder.Shell ToShell(string suffix, Mesh m, ShellMaterial? material)
        {
            var pos = m.P.ToArray();
            var tri = m.T.ToArray();
            var normals = pos.Length != 0 ? GarmentPenetrationMeter.VertexNormals(pos, tri) : Array.Empty<Vec3>();
            return new BodyShellBuilder.Shell(
                itemId + "/" + suffix, pos, pos, normals, tri,
                m.Bi.ToArray(), m.Bw.ToArray(), m.BodyV.ToArray(),
                new bool[upper.InRegion.Length], new bool[upper.CoveredTriangle.Length],
                0, Array.Empty<double>(), 0,
                $"{itemId}/{suffix}: 頂点 {pos.Length}・三角形 {tri.Length / 3}",
                null, material, 0.0, true, 0.0, false);
        }
    }

    /// <summary>バックル：外枠と内枠の 表・背へつなぐ 側面・中央の ピン。</summary>
    static void AddBuckle(Mesh m, Vec3 c, Vec3 u, Vec3 v, Vec3 nrm, BootTrimSpec spec, (int[] b, float[] w, int bodyV) skin)
    {
        // Local buckle coordinates: a along the strap, b2 across it, z off the surface from the
        // given centre.
        Vec3 At(double a, double b2, double z) => Add(Add(Add(c, Mul(u, a)), Mul(v, b2)), Mul(nrm, z));
        var w = spec.BuckleWidthCm / 2; var hH = spec.BuckleHeightCm / 2;
        var bar = spec.BuckleBarCm; var lift = spec.BuckleLiftCm;
        // 外枠・内枠・背面の枠
        var outer = new[] { At(-w, -hH, lift), At(w, -hH, lift), At(w, hH, lift), At(-w, hH, lift) };
        // The inner frame is inset by the bar width on all sides, so the face between outer and
        // inner forms a rim bar-thick. The back frame sits at z 0 to close the sides down to the
        // strap.
        var inner = new[] { At(-w + bar, -hH + bar, lift), At(w - bar, -hH + bar, lift), At(w - bar, hH - bar, lift), At(-w + bar, hH - bar, lift) };
        var back = new[] { At(-w, -hH, 0), At(w, -hH, 0), At(w, hH, 0), At(-w, hH, 0) };

        var io = m.P.Count; foreach (var p in outer) m.Add(p, skin);
        var ii = m.P.Count; foreach (var p in inner) m.Add(p, skin);
        var ib = m.P.Count; foreach (var p in back) m.Add(p, skin);

        for (int k = 0; k < 4; k++)
        {
            int k2 = (k + 1) % 4;
            m.Quad(io + k, io + k2, ii + k2, ii + k, nrm); // 表
            // Each side quad is told to face from the centre toward its edge midpoint, flattened
            // into the face plane.
            var out1 = Lerp(outer[k], outer[k2], 0.5) - c;
            out1 -= Mul(nrm, out1.Dot(nrm));                // 側面の 外向き
            m.Quad(ib + k, ib + k2, io + k2, io + k, out1);
        }

        // 中央の ピン
        var ring = lift * 1.3;
        var hW = bar * 0.5;
        var hi = m.P.Count;
        m.Add(At(-hW, -hH + bar, ring), skin); m.Add(At(hW, -hH + bar, ring), skin);
        m.Add(At(hW, hH - bar, ring), skin); m.Add(At(-hW, hH - bar, ring), skin);
        m.Quad(hi, hi + 1, hi + 2, hi + 3, nrm);
    }

    /// <summary>結び目のリボン（2つの輪と垂れ帯と 結び目）。</summary>
    static void AddBow(Mesh m, Vec3 c, Vec3 u, Vec3 v, Vec3 nrm, double size, (int[] b, float[] w, int bodyV) skin)
    {
        // All bow coordinates are fractions of size, measured from the bow centre in the strap and
        // upward directions.
        Vec3 At(double a, double b2, double z) => Add(Add(Add(c, Mul(u, a * size)), Mul(v, b2 * size)), Mul(nrm, z * size));
        foreach (var sgn in new[] { -1.0, 1.0 })
        {
            // Each loop is a fan of 10 triangles from a hub placed near the knot, slightly raised
            // at z 0.10.
            var ib0 = m.Add(At(sgn * 0.26, 0.02, 0.10), skin);
            var base0 = m.P.Count;
            for (int k = 0; k <= 10; k++)
            {
                // θ sweeps 95% of a half-turn, from -0.475π to 0.475π. At θ 0, x reaches sgn·(0.06
                // + 0.30 + 0.15) = 0.51.
                var th = (k / 10.0 - 0.5) * Math.PI * 0.95;
                var rr = 0.30;
                var zz = 0.20;
                var x = sgn * (0.06 + rr * (1 + Math.Cos(th)) * 0.5 + rr * 0.5 * Math.Cos(th));
                var y = zz * Math.Sin(th) + 0.04;
                // The first and last rim points are pulled in (x·0.3, y·0.35) so each lobe pinches
                // back toward the knot.
                m.Add(At(x * (k == 0 || k == 10 ? 0.3 : 1.0), y * (k == 0 || k == 10 ? 0.35 : 1.0), 0.03), skin);
            }
            for (int k = 0; k < 10; k++) m.Tri(ib0, base0 + k, base0 + k + 1, nrm);
            // 垂れ帯（角のある 台形）
            var lo = m.P.Count;
            // The tail is a quad running down and outward, ending near y -0.46.
            m.Add(At(sgn * 0.02, -0.04, 0.05), skin); m.Add(At(sgn * 0.12, -0.02, 0.05), skin);
            m.Add(At(sgn * 0.30, -0.42, 0.02), skin); m.Add(At(sgn * 0.17, -0.46, 0.02), skin);
            m.Quad(lo, lo + 1, lo + 2, lo + 3, nrm);
        }
        var hi = m.P.Count; // 結び目
        // The knot quad sits highest, at z 0.12, above the loops and hubs. A bow totals 36
        // vertices.
        m.Add(At(-0.08, -0.07, 0.12), skin); m.Add(At(0.08, -0.07, 0.12), skin);
        m.Add(At(0.08, 0.09, 0.12), skin); m.Add(At(-0.08, 0.09, 0.12), skin);
        m.Quad(hi, hi + 1, hi + 2, hi + 3, nrm);
    }

    /// <summary>切り口。Y が <paramref name="y"/> を過ぎるところを ひろう 三角形の辺を つなぐ。
    /// いちばん長い つながりを選ぶ。</summary>
    internal static List<Vec3> Section(BodyShellBuilder.Shell s, int[] tris, double y)
    {
        // Keys are edges stored with the smaller vertex first. Each crossing edge's interpolated
        // point is computed once and shared by both triangles that meet on it.
        var point = new Dictionary<(int, int), Vec3>();
        var adj = new Dictionary<(int, int), List<(int, int)>>();
        (int, int) Key(int a, int b)
        {
            var key = a < b ? (a, b) : (b, a);
            if (!point.ContainsKey(key))
            {
                var (i, j) = key;
                // A key is only made for an edge whose ends lie on opposite sides of y, so the two
                // Y values differ and the ratio lies between 0 and 1.
                var ty = (s.RestCm[i].Y - y) / (s.RestCm[i].Y - s.RestCm[j].Y);
                point[key] = Lerp(s.RestCm[i], s.RestCm[j], ty);
                adj[key] = new List<(int, int)>();
            }
            return key;
        }
        foreach (var t in tris)
        {
            int[] tv = { (int)s.Indices[t * 3], (int)s.Indices[t * 3 + 1], (int)s.Indices[t * 3 + 2] };
            var xs = new List<(int, int)>();
            for (int k = 0; k < 3; k++)
            {
                int a = tv[k], b = tv[(k + 1) % 3];
                // A vertex exactly at y counts as above. A triangle the plane passes through has
                // exactly two crossing edges, which get linked.
                if ((s.RestCm[a].Y < y) != (s.RestCm[b].Y < y)) xs.Add(Key(a, b));
            }
            // Triangles with no crossing edge add nothing.
            if (xs.Count == 2) { adj[xs[0]].Add(xs[1]); adj[xs[1]].Add(xs[0]); }
        }
        var seen = new HashSet<(int, int)>();
        var best = new List<Vec3>();
        foreach (var k0 in adj.Keys.OrderBy(k => adj[k].Count == 1 ? 0 : 1))
        {
            if (seen.Contains(k0)) continue;
            var loop = new List<Vec3>();
            var k = k0;
            while (true)
            {
                seen.Add(k); loop.Add(point[k]);
                // The walk follows any unseen neighbour. A closed ring is visited once without
                // repeating its start, and an open chain is walked from one of its ends.
                var next = adj[k].FirstOrDefault(x => !seen.Contains(x));
                // A real key always has its first index smaller than its second, so (0, 0) can
                // only mean no neighbour was found.
                if (next == default) break;
                k = next;
            }
            // Only the chain with the most points is returned; an empty result means the plane
            // missed every triangle.
            if (loop.Count > best.Count) best = loop;
        }
        return best;
    }

    /// <summary>すその縁。
    /// 三角形の辺のうち 境界辺（1つの三角形にしか接しない辺）から たどり、いちばん長い 縁を返す。</summary>
    static List<Vec3> RimLoop(BodyShellBuilder.Shell s, int[] tris)
    {
        var edgeCount = new Dictionary<(int, int), int>();
        foreach (var t in tris)
            for (int k = 0; k < 3; k++)
            {
                int a = (int)s.Indices[t * 3 + k], b = (int)s.Indices[t * 3 + (k + 1) % 3];
                var key = a < b ? (a, b) : (b, a);
                // Counts how many of the given triangles use each undirected edge; an edge with a
                // count of 1 lies on the open border.
                edgeCount[key] = edgeCount.GetValueOrDefault(key) + 1;
            }
        var adjacent = new Dictionary<int, List<int>>();
        foreach (var (key, count) in edgeCount)
        {
            if (count != 1) continue;
            if (!adjacent.TryGetValue(key.Item1, out var a1)) adjacent[key.Item1] = a1 = new List<int>();
            if (!adjacent.TryGetValue(key.Item2, out var a2)) adjacent[key.Item2] = a2 = new List<int>();
            a1.Add(key.Item2); a2.Add(key.Item1);
        }
        var seen = new HashSet<int>();
        var best = new List<Vec3>();
        foreach (var start in adjacent.Keys)
        {
            if (seen.Contains(start)) continue;
            var loop = new List<Vec3>();
            var v = start;
            while (true)
            {
                seen.Add(v);
                loop.Add(s.RestCm[v]);
                // Border vertices are walked the same way as in Section, with -1 marking a dead
                // end.
                var next = adjacent[v].FirstOrDefault(x => !seen.Contains(x), -1);
                if (next < 0) break;
                v = next;
            }
            // Of all border chains, the one with the most vertices is chosen, whichever opening
            // that is.
            if (loop.Count > best.Count) best = loop;
        }
        return best;
    }

    /// <summary>輪を 長さで等分する（少なくとも 6 点）。</summary>
    internal static List<Vec3> Resample(List<Vec3> loop, double stepCm)
    {
        // Loops of fewer than 3 points come back unchanged, so the 6-point minimum holds only for
        // longer input.
        if (loop.Count < 3) return loop;
        // Appending the first point makes the closing segment part of the length and the sampling.
        var closed = new List<Vec3>(loop) { loop[0] };
        double len = 0;
        for (int i = 1; i < closed.Count; i++) len += (closed[i] - closed[i - 1]).Length();
        // Example: a 23.7 cm loop at 0.5 cm steps gives round(47.4) = 47 points. The last point
        // lands just before the start, so the closing gap equals the others.
        var n = Math.Max(6, (int)Math.Round(len / stepCm));
        var output = new List<Vec3>(n);
        int seg = 1; double zSeg = 0;
        for (int i = 0; i < n; i++)
        {
            double target = len * i / n;
            // seg advances until the target falls inside segment seg-1 to seg. zSeg holds the
            // length before that segment, and targets increase, so the pointer never moves back.
            while (seg < closed.Count - 1 && zSeg + (closed[seg] - closed[seg - 1]).Length() < target)
            { zSeg += (closed[seg] - closed[seg - 1]).Length(); seg++; }
            double d = (closed[seg] - closed[seg - 1]).Length();
            // A zero-length segment takes its start point to avoid dividing by zero.
            output.Add(Lerp(closed[seg - 1], closed[seg], d > 1e-9 ? (target - zSeg) / d : 0));
        }
        return output;
    }

    /// <summary>b を a につなぐ（骨格は 同じ）。</summary>
    public static BodyShellBuilder.Shell Append(BodyShellBuilder.Shell a, BodyShellBuilder.Shell b)
    {
        // An empty b returns a as is, including its Uv and note.
        if (b.VertexCount == 0) return a;
        // b's indices shift by a's vertex count so they point at b's vertices after concatenation.
        // The bone indices are copied unchanged, which assumes both shells share one skeleton.
        var off = (uint)a.VertexCount;
        return a with
        {
            RestCm = a.RestCm.Concat(b.RestCm).ToArray(),
            BaseCm = a.BaseCm.Concat(b.BaseCm).ToArray(),
            Normals = a.Normals.Concat(b.Normals).ToArray(),
            Indices = a.Indices.Concat(b.Indices.Select(i => i + off)).ToArray(),
            BoneIndices = a.BoneIndices.Concat(b.BoneIndices).ToArray(),
            BoneWeights = a.BoneWeights.Concat(b.BoneWeights).ToArray(),
            BodyVertexOfShell = a.BodyVertexOfShell.Concat(b.BodyVertexOfShell).ToArray(),
            Uv = null,
            Note = a.Note + "／" + b.ItemId.Split('/').Last() + " を足した（頂点 " + b.VertexCount + "）"
        };
    }

    /// <summary>飾りの 4 部品と 説明。</summary>
    public sealed record Parts(
        BodyShellBuilder.Shell Straps,
        BodyShellBuilder.Shell Buckles,
        BodyShellBuilder.Shell Bows,
        BodyShellBuilder.Shell Cuff,
        string Note);

    /// <summary>頂点・三角形・骨の重みを ためる。</summary>
    sealed class Mesh
    {
        public readonly List<Vec3> P = new();
        public readonly List<uint> T = new();
        public readonly List<int> Bi = new();
        public readonly List<float> Bw = new();
        public readonly List<int> BodyV = new();
        /// <summary>
        /// The skin tuple must supply at least four bone indices and four weights. Only the first
        /// four are stored, in fixed slots of 4 per vertex, and the new vertex index is returned.
        /// </summary>
        public int Add(Vec3 p, (int[] b, float[] w, int bodyV) skin)
        {
            P.Add(p);
            for (int k = 0; k < 4; k++) { Bi.Add(skin.b[k]); Bw.Add(skin.w[k]); }
            BodyV.Add(skin.bodyV);
            return P.Count - 1;
        }
        /// <summary><paramref name="want"/> の向きへ 表が向くよう 三角形を向ける。</summary>
        public void Tri(int a, int b, int c, Vec3 want)
        { var n = (P[b] - P[a]).Cross(P[c] - P[a]); if (n.Dot(want) < 0) (b, c) = (c, b); T.Add((uint)a); T.Add((uint)b); T.Add((uint)c); }

        /// <summary>
        /// The quad splits along the a-c diagonal. Each half is oriented separately, so corners
        /// only need to go around the quad in order.
        /// </summary>
        public void Quad(int a, int b, int c, int d, Vec3 want) { Tri(a, b, c, want); Tri(a, c, d, want); }
    }
}
