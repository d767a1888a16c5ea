/*
 * Splits a finished garment into drawable parts, each with its own vertices, triangles, pattern
 * UVs and print sizes. Split first files every drawn triangle under a part key: -1 for the bodice,
 * 0 and tier numbers for skirt tiers, 100s and 200s for frills, 300s for ornaments and 400s for
 * puffs. It then measures the perimeters of the physics grid rows and the bodice's centre, height,
 * chest radius and neckline from the A-pose. Last, it renumbers each part's vertices locally,
 * taking UVs from UvOf and doubling vertices where a triangle crosses the seam.
 */
using NorroRia.Pattern;

namespace NorroRia.Bake;

/// <summary>仕上がりを <see cref="DressTextures"/> の部位単位へ割る。
/// 身頃・スカートの段・縁飾り・飾り・パフごとに三角を振り分け、部位ごとの頂点・三角・図柄の UV を作る。
///
/// 部位ごとに図柄の幅（cm）と丈（cm）も持つ。
/// 段は本数を揃えたまま刻むので、裾へ行くほど図柄が広がる。</summary>
public static class GarmentParts
{
    /// <summary>スカートの段で図柄を繰り返す周方向の刻み（cm）。</summary>
    public const float RepeatCm = 8f;

    /// <summary>
    /// draw holds three vertex indices per triangle and apose holds x, y, z per vertex; parts come
    /// out in ascending key order because byPart is sorted, so the bodice (-1) comes first.
    /// </summary>
    public static List<GarmentPart> Split(GarmentBaker.Garment g, uint[] draw, float[] apose)
    {
        var tiers = g.Tiers;
        int bodice = g.Input.BodiceVertexCount;
        // 三角を部位ごとに振り分ける。
        long baseCount = tiers?.BaseCount ?? g.Input.VertexCount;
        var byPart = new SortedDictionary<int, List<int>>();
        bool flaps = tiers is { Puffs.Length: > 0 };   // パフがある布では身頃の端の小三角（袖だけの頂点）は出さない
        for (int t = 0; t < draw.Length / 3; t++)
        {
            // A triangle is dropped if any one of its three corners is a sleeve-only flap vertex.
            if (flaps && (IsFlapVertex(draw[t * 3], g, bodice) || IsFlapVertex(draw[t * 3 + 1], g, bodice) || IsFlapVertex(draw[t * 3 + 2], g, bodice))) continue;
            int p = PartOf(t, draw, tiers, baseCount, bodice);
            (byPart.TryGetValue(p, out var l) ? l : byPart[p] = new()).Add(t);
        }

        var grid = tiers?.Grid ?? g.Input.SkirtGrid;
        int nRows = grid?.Rows ?? 0, cols = grid?.Cols ?? 0;
        // nr is the last row index, kept at least 1 so later divisions by it never divide by zero.
        int nr = Math.Max(1, nRows - 1);
        // 物理の格子：物理頂点が何行何列目か（上の行が勝つ）と、各行の列までの周長（cm — 図柄の周方向の刻みに使う）。
        var rowOf = new Dictionary<int, (int Row, int Col)>();
        // Each row keeps cols + 1 running sums: arc[r, 0] stays 0 and arc[r, cols] is the full
        // perimeter of row r.
        var arc = new double[Math.Max(nRows, 1), cols + 1];
        if (grid != null)
        {
            // Rows run bottom to top, so a physics vertex shared by two rows ends up recorded
            // under the upper one.
            for (int r = nRows - 1; r >= 0; r--)
                for (int c = 0; c < cols; c++) rowOf[grid.PhysicsIndices[r * cols + c]] = (r, c);
            for (int r = 0; r < nRows; r++)
                for (int c = 1; c <= cols; c++)
                {
                    // The pattern grid has cols + 1 points per row, one more than the physics
                    // grid's cols.
                    int i0 = r * (cols + 1) + c - 1, i1 = i0 + 1;
                    double dU = grid.PatternU[i1] - grid.PatternU[i0], dV = grid.PatternV[i1] - grid.PatternV[i0];
                    // Each step is scaled by 100, so dU 0.03 and dV 0.04 give 0.05 × 100 = 5 cm.
                    arc[r, c] = arc[r, c - 1] + Math.Sqrt(dU * dU + dV * dV) * 100;
                }
        }
        double hemCm = tiers?.LengthCm ?? g.Input.SkirtLengthCm;

        // 身頃の中心・上端・下端・胸まわりの半径・襟ぐりの深さ
        float cx = 0, cz = 0, yTop = float.MinValue, yBot = float.MaxValue;
        int n = 0;
        for (int v = 0; v < bodice; v++)
        {
            cx += apose[v * 3]; cz += apose[v * 3 + 2];
            yTop = MathF.Max(yTop, apose[v * 3 + 1]); yBot = MathF.Min(yBot, apose[v * 3 + 1]);
            n++;
        }
        if (n > 0) { cx /= n; cz /= n; }
        var radii = new List<float>();
        for (int v = 0; v < bodice; v++)
            if (MathF.Abs(apose[v * 3 + 1] - (yTop - (yTop - yBot) / 3)) <= 2)
            {
                float dx = apose[v * 3] - cx, dz = apose[v * 3 + 2] - cz;
                radii.Add(MathF.Sqrt(dx * dx + dz * dz));
            }
        radii.Sort();
        // Uses the median radius, or 14 when no vertex lies in the band.
        float radius = radii.Count > 0 ? radii[radii.Count / 2] : 14;
        float neckTop = float.MinValue;
        for (int v = 0; v < bodice; v++)
            if (MathF.Abs(apose[v * 3] - cx) < 1.5f && apose[v * 3 + 2] < cz) neckTop = MathF.Max(neckTop, apose[v * 3 + 1]);
        if (neckTop == float.MinValue) neckTop = yTop - 8;

        var bodiceSpec = new DressTextures.PartSpec(DressTextures.Kind.Bodice, -1,
            LengthCm: yTop - yBot, RadiusCm: radius, NeckDropCm: yTop - neckTop, 0, false);

        var result = new List<GarmentPart>();
        foreach (var (layer, tris) in byPart)
        {
            // The cut flag is part of the key, so one source vertex can have two local copies, one
            // on each side of the seam.
            var locals = new Dictionary<(uint P, bool Cut), int>();   // (頂点, 継ぎ目の向こう側か) → ローカル index
            var idxs = new List<int>();
            var uvs = new List<float>();
            var tri = new uint[tris.Count * 3];

            (float U, float V, float Weight)[] Uv(int t)
            {
                var r = new (float U, float V, float Weight)[3];
                for (int i = 0; i < 3; i++) r[i] = UvOf((int)draw[t * 3 + i], layer, cx, cz, yTop, yBot, apose, tiers, arc, cols, nr, rowOf);
                return r;
            }

            for (int k = 0; k < tris.Count; k++)
            {
                int t = tris[k];
                var uvWeight = Uv(t);
                float wMax = uvWeight.Max(x => x.U);
                for (int c = 0; c < 3; c++)
                {
                    uint src = draw[t * 3 + c];
                    // 継ぎ目をまたぐ三角：三角の最大 U より刻みの半分以上小さい頂点は、
                    // 一周ぶん足した U を持つ別の描画頂点に分ける。
                    bool cut = wMax - uvWeight[c].U > uvWeight[c].Weight * 0.5f;
                    // Example: Weight 10 with U values 9.8, 9.9 and 0.1; for 0.1, 9.9 - 0.1 = 9.8
                    // > 5, so it is cut and gets U 10.1.
                    if (!locals.TryGetValue((src, cut), out int li))
                    {
                        li = idxs.Count; locals[(src, cut)] = li; idxs.Add((int)src);
                        uvs.Add(uvWeight[c].U + (cut ? uvWeight[c].Weight : 0f)); uvs.Add(uvWeight[c].V);
                    }
                    tri[k * 3 + c] = (uint)li;
                }
            }
            // Set when a trim's code is 100 plus this key, which is the frill key of this tier.
            bool hemTrim = tiers?.Trims.Any(t => t.Code == 100 + layer) == true;
            // A tier's print length is its share of the hem: hemCm 60, HemRow 4 and nr 8 give 30
            // cm, while key 0 takes the full length.
            var spec = layer < 0 ? bodiceSpec
                : layer >= 400 ? new DressTextures.PartSpec(DressTextures.Kind.Puff, layer,
                    LengthCm: tiers!.Puffs[layer - 400].LengthCm, RadiusCm: 0, NeckDropCm: 0, tiers.Layers, false)
                : layer >= 300 ? new DressTextures.PartSpec(layer == 302 ? DressTextures.Kind.Pearl : DressTextures.Kind.Ribbon, layer,
                    LengthCm: 0, RadiusCm: 0, NeckDropCm: 0, tiers!.Layers, false)
                : layer >= 100 ? new DressTextures.PartSpec(DressTextures.Kind.Frill, layer,
                    LengthCm: tiers!.TrimOf(idxs[0]).S.WidthCm, RadiusCm: 0, NeckDropCm: 0, tiers.Layers, false)
                : new DressTextures.PartSpec(DressTextures.Kind.Skirt, layer,
                    LengthCm: (float)(hemCm * (layer == 0 ? 1 : (double)tiers!.HemRow[layer] / nr)), RadiusCm: 0, NeckDropCm: 0, tiers?.Layers ?? 0, hemTrim);
            // Frill labels count from one: key 101 becomes the first, 201 the second cuff frill.
            string label = layer == -1 ? "身頃" : layer == 0 ? "下の段"
                : layer == 300 ? "帯" : layer == 301 ? "リボン" : layer == 302 ? "パール"
                : layer >= 400 ? $"パフスリーブ{layer - 400 + 1}"
                : layer >= 200 ? $"袖口の縁飾り{layer - 199}"
                : layer >= 100 ? (layer == 100 ? "下の段の縁飾り" : $"{layer - 100} 枚目の縁飾り")
                : $"段{layer}";
            result.Add(new GarmentPart(label, layer, idxs.ToArray(), tri, uvs.ToArray(), spec));
        }
        return result;
    }

    /// <summary>三角の部位 key：最大の頂点が追加頂点なら <see cref="DressTiers"/> の部位、
    /// 身頃の頂点なら -1、それ以外は 0（下の段）。</summary>
    private static int PartOf(int t, uint[] draw, DressTiers? tiers, long baseCount, int bodice)
    {
        // The highest corner index decides the part, so a triangle that touches any extra vertex
        // goes with that vertex's part.
        uint mx = Math.Max(draw[t * 3], Math.Max(draw[t * 3 + 1], draw[t * 3 + 2]));
        if (tiers != null && mx >= baseCount) return tiers.PartOf((int)mx);
        return mx < bodice ? -1 : 0;
    }

    /// <summary>
    /// A flap vertex belongs to the bodice and is torso-or-sleeve but not torso, so it is
    /// sleeve-only.
    /// </summary>
    private static bool IsFlapVertex(uint v, GarmentBaker.Garment g, long bodice) =>
        v < bodice && g.Input.TorsoOrSleeveVertex[(int)v] && !g.Input.TorsoVertex[(int)v];

    /// <summary>頂点の図柄座標と周方向の刻み。</summary>
    /// <returns>U = 図柄の周方向の連続値・V = 図柄の縦方向・Weight = 周方向の刻みの本数（一周ぶんの U）。</returns>
    static (float U, float V, float Weight) UvOf(int v, int layer, float cx, float cz, float yTop, float yBot,
        float[] apose, DressTiers? tiers, double[,] arc, int cols, int nr, Dictionary<int, (int Row, int Col)> rowOf)
    {
        // θ is 0 toward -Z, giving U 0.5, and ±π toward +Z, giving U 0 or 1; V runs from 0 at the
        // top to 1 at the bottom, and its divisor is at least 1.
        if (layer < 0)   // 身頃：中心のまわりを周方向に回す・刻みは 1
        {
            float dx = apose[v * 3] - cx, dz = apose[v * 3 + 2] - cz;
            float theta = MathF.Atan2(dx, -dz);                 // -Z 方向を 0 とする ±π
            return (0.5f + theta / (2 * MathF.PI), (yTop - apose[v * 3 + 1]) / MathF.Max(1f, yTop - yBot), 1f);
        }
        if (layer >= 400)   // パフ：パフ自身の UV と刻み
        {
            // If no puff holds the vertex, control falls through to the ornament branch, since the
            // key is also at least 300.
            var puff = tiers!.Puffs.FirstOrDefault(p => p.Contains(v));
            if (puff != null) { int k = v - puff.First; return (puff.Uv[k * 2], puff.Uv[k * 2 + 1], puff.TilesU); }
        }
        if (layer >= 300)   // 帯・リボン・パール：一つの小片・向きは縦・刻みは 1
            return (0.5f, tiers!.Ornaments.V(v), 1f);
        if (layer >= 100)   // 縁飾り：キットの UV と刻み（キットにない頂点は段の格子で引く）
        {
            // A vertex that no trim holds goes on to the grid lookup below.
            var trim = tiers?.TrimOf(v);
            if (trim != null) { int k = v - trim.First; return (trim.Uv[k * 2], trim.Uv[k * 2 + 1], trim.TilesU); }
        }
        int vr, vc;
        if (tiers != null && v >= tiers.BaseCount)   // 追加の格子頂点：行・列は DressTiers から引く
        {
            vr = tiers.VertexRow[v - tiers.BaseCount];
            vc = tiers.VertexCol[v - tiers.BaseCount];
        }
        else if (!rowOf.TryGetValue(v, out var rc)) return (0f, 0f, 1f);   // （段に入っていない頂点 — フォールバック）
        else (vr, vc) = rc;
        // The repeat count comes from the tier's bottom row: a 200 cm hem perimeter gives 200 / 8
        // = 25. Each row's U is its fraction along that row × 25, so the count stays the same in
        // every row and the print widens toward the hem.
        int tier = layer % 100;
        int hemRow = tier == 0 ? nr : tiers!.HemRow[tier];
        // 横の刻み：裾の行の周長を RepeatCm ごとに刻んだ本数（少なくとも 1）。
        float w = MathF.Max(1f, MathF.Round((float)arc[hemRow, cols] / RepeatCm));
        // 横 = その行の周長での位置 × 刻みの本数（段の中で本数を揃える）。
        return (arc[vr, cols] > 1e-9 ? (float)(arc[vr, vc] / arc[vr, cols]) * w : 0f, (float)vr / hemRow, w);
    }
}
