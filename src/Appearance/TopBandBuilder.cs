/*
 * Builds a garment in two pieces: a remainder shell whose lower boundary sits one band height
 * below the landmark-based boundary, and a band shell that covers the strip between the original
 * boundary and that lower line, in the band's material. The band is built from the same spec with
 * the band material, then trimmed with ClipBelowY. WrapBand then gives it pattern UVs, adding
 * duplicate vertices along the back seam. The stacking thickness array is copied for each build
 * and merged afterwards. A summary note records counts and a UV stretch check.
 */
using NorroRia.Pattern;
using System;
using System.Collections.Generic;
using System.Linq;
using static NorroRia.Appearance.BodyShellBuilder;
using Shell = NorroRia.Appearance.BodyShellBuilder.Shell;

namespace NorroRia.Appearance;

/// <summary>柄の帯。腰から上を布で包み、骨格も編み込む</summary>
public static class TopBandBuilder
{
    /// <summary>
    /// 帯の殻と、帯の輪を除いた残りの殻を組む。
    /// 残りは帯の高さの分だけ下の境で組む。帯は同じ殻を素材だけ差し替えて作る。
    /// </summary>
    public static (Shell item, Shell top) Build(string itemId, WeldedBody body, ShellSpec spec,
        IReadOnlyDictionary<string, Vec3> landmarks, double[]? stackedCm,
        Pattern.BodySeedSkin.Result? seed, IReadOnlyDictionary<string, (Vec3 Center, Vec3 Axis)> boneAxes)
    {
        // Both the band entry and the lower region boundary are required; a missing one throws
        // with the item id in the message.
        var tb = spec.TopBand ?? throw new ArgumentException($"品目 {itemId} に top_band が無い");
        var hb = spec.Region.Below ?? throw new ArgumentException($"品目 {itemId} の top_band は region.below が要る");
        if (!landmarks.TryGetValue(hb.Landmark, out var lm))
            throw new KeyNotFoundException($"目印「{hb.Landmark}」が無い");

        // 帯の上端は目印からのずれ、下端はそこから帯の高さだけ下。
        double yBandTop = lm.Y + hb.OffsetCm;
        // Example: landmark Y 100, offset 2, height 6 puts the band at 96–102 cm, and the
        // remainder is built with offset −4, so its boundary also falls at 96.
        double yBandBottom = yBandTop - tb.HeightCm;

        // 帯を切った残りの殻は、帯の高さの分だけ下げた境で組む。
        var hbA = hb with { OffsetCm = hb.OffsetCm - tb.HeightCm };
        // The copy is taken before the remainder build runs, so the band build starts from the
        // same stacking values and writes to its own array.
        var stackedItem = stackedCm == null ? null : (double[])stackedCm.Clone();
        var specItem = spec with { Region = spec.Region with { Below = hbA }, TopBand = null };
        var item = BodyShellBuilder.Build(itemId, body, specItem, landmarks, stackedCm);

        // 帯は同じ殻を組んで帯の下端で切る。素材と積み上げだけを帯のものに替える。
        var stackedBand = stackedItem == null ? null : (double[])stackedItem.Clone();
        var specBand = spec with
        {
            Region = spec.Region with { Below = hb },
            Material = tb.Material,
            TopBand = null,
        };
        // Clipping comes before wrapping, so WrapBand's per-side centres and radii are measured
        // only on vertices that remain in the band.
        Shell top = ClipBelowY(BodyShellBuilder.Build(itemId + "/top", body, specBand, landmarks, stackedBand), yBandBottom);

        // 積み上げは、帯の下端より上の頂点で帯の値との大きい方を取る。
        if (stackedCm != null && stackedBand != null)
            for (int v = 0; v < stackedCm.Length; v++)
                if (body.Positions[v].Y >= yBandBottom)
                    stackedCm[v] = Math.Max(stackedCm[v], stackedBand[v]);

        // 柄を巻く。上下は帯の高さ、周りは左右それぞれの周長で tile を送る。
        double repeatBand = Math.Max(0.1, tb.Material.RepeatCm);
        top = WrapBand(top, yBandBottom, tb.HeightCm, repeatBand, out string wrapNote);

        // 目が粗すぎる所が無いかをざっと見る（UV 上の辺の長さ ÷ 殻の辺の長さ）。
        var uvb = top.Uv!;
        double tMin = 0, tMax = 1;
        var ratios = new List<double>();
        // Each triangle contributes its three edges, so shared edges are measured once from each
        // side.
        for (int t = 0; t + 2 < top.Indices.Length; t += 3)
        {
            for (int k = 0; k < 3; k++)
            {
                int a = (int)top.Indices[t + k], c = (int)top.Indices[t + (k + 1) % 3];
                double bp = (top.BaseCm[c] - top.BaseCm[a]).Length();
                // Edges shorter than 0.2 cm are skipped, because dividing by a near-zero length
                // would swamp the statistics.
                if (bp < 0.2) continue;
                double du = uvb[c * 2] - uvb[a * 2];
                // v runs over 0.98 of one repeat across the band height, so dividing by repeat and
                // 0.98 and multiplying by the height turns the v step back into centimetres; u is
                // already in repeat units, which match centimetres of arc.
                double dvCm = (uvb[c * 2 + 1] - uvb[a * 2 + 1]) / repeatBand / 0.98 * tb.HeightCm;
                // A ratio near 1 means the pattern is laid on this edge without stretching; larger
                // or smaller values show stretch or squash.
                ratios.Add(Math.Sqrt(du * du + dvCm * dvCm) / bp);
            }
        }
        ratios.Sort();
        // Percentiles are read from the sorted list by index; with 50 ratios, the median, 10% and
        // 90% values are entries 25, 5 and 45.
        string ratioNote = ratios.Count == 0 ? "辺なし"
            : $"辺の比 中央 {ratios[ratios.Count / 2]:F2}・10% {ratios[ratios.Count / 10]:F2}・90% {ratios[ratios.Count * 9 / 10]:F2}";
        string note = $"{itemId}/top: 殻 頂点 {top.VertexCount}（UV の縫い目の複製を含む）・三角形 {top.TriangleCount}・縁の輪 {top.BoundaryLoops}・帯 y {yBandBottom:F1}〜{yBandTop:F1}cm（{tb.HeightCm:0.#}cm、v {tMin:F2}〜{tMax:F2}）・{wrapNote}・{ratioNote}／柄 1 枚 {repeatBand:0.#}cm";
        // The remainder is returned as built; only the band gets the band material and the note.
        return (item, top with { Material = tb.Material, Note = note });
    }

    // ---- 帯に柄をかける ----
    //
    // 左右それぞれの中心まわりの角度で周方向の UV を、帯の下端からの高さで上下の UV を決める。
    // 周は柄 1 枚の寸法に近い整数枚に割り、後ろの線をまたぐ三角形は頂点を複製して継ぎ目を作る。
    /// <summary>帯の殻に柄の UV をかけ、継ぎ目の頂点を複製して作り直す</summary>
    public static Shell WrapBand(Shell sh, double yBottom, double heightCm, double repeat, out string note)
    {
        int n0 = sh.VertexCount;
        var notes = new List<string>();

        var theta = new double[n0];
        var tilesOf = new double[n0];
        foreach (int side in new[] { -1, 1 })
        {
            // Vertices are split by the sign of X into two legs; vertices exactly on X = 0 go to
            // the right side, so none is left out.
            int[] vs = Enumerable.Range(0, n0).Where(i => Math.Sign(sh.BaseCm[i].X) == side
                                                       || sh.BaseCm[i].X == 0 && side == 1).ToArray();
            if (vs.Length == 0) continue;
            // Each side's centre is the mean X and Z of its vertices, and its radius is the mean
            // distance from that centre in the XZ plane.
            double cx = vs.Average(i => sh.BaseCm[i].X), cz = vs.Average(i => sh.BaseCm[i].Z);
            double r = vs.Average(i => Math.Sqrt((sh.BaseCm[i].X - cx) * (sh.BaseCm[i].X - cx)
                                                 + (sh.BaseCm[i].Z - cz) * (sh.BaseCm[i].Z - cz)));
            // Example: radius 15 cm gives a perimeter of about 94.2 cm; with a 10 cm repeat that
            // rounds to 9 tiles of about 10.47 cm each, and never fewer than 1.
            double perim = 2 * Math.PI * r;
            // 周長に近い整数枚の柄をかける。角度はこの側の中心から測る。
            double tilesD = Math.Max(1, Math.Round(perim / repeat));
            foreach (int v in vs)
            {
                // The angle runs from −π to π and is 0 where the vertex lies at −Z from its side's
                // centre; it jumps from π to −π on the +Z side, which is where the seam falls.
                theta[v] = Math.Atan2(sh.BaseCm[v].X - cx, -(sh.BaseCm[v].Z - cz));
                tilesOf[v] = tilesD;
            }
            notes.Add($"{(side < 0 ? "左" : "右")}脚 半径 {r:F1}cm・周 {perim:F1}cm に柄 {tilesD:0} 枚（1 枚 {perim / tilesD:F2}cm）");
        }

        // 頂点の複製。角度が半周を超えて開く三角形は、負の角度の頂点を 1 周先の複製に替える。
        // 同じ (旧頂点, 周回数) は共用する。
        var copies = new Dictionary<(int, int), int>();
        var basePos = new List<Vec3>(); var rest = new List<Vec3>(); var normals = new List<Vec3>();
        var bodyV = new List<int>(); var boneIdx = new List<int>(); var boneW = new List<float>();
        var uv = new List<float>();
        // Returns the new index for a vertex at a given turn count, creating and caching it on
        // first use, so vertices that no triangle uses are dropped and the rest are renumbered in
        // order of first use.
        int x0(int i, int wrap)
        {
            if (copies.TryGetValue((i, wrap), out int id)) return id;
            id = basePos.Count;
            basePos.Add(sh.BaseCm[i]); rest.Add(sh.RestCm[i]); normals.Add(sh.Normals[i]);
            bodyV.Add(sh.BodyVertexOfShell[i]);
            for (int k = 0; k < 4; k++) { boneIdx.Add(sh.BoneIndices[i * 4 + k]); boneW.Add(sh.BoneWeights[i * 4 + k]); }
            // A copy one turn ahead adds 2π, so its u continues past the seam instead of jumping
            // back.
            double th = theta[i] + wrap * 2 * Math.PI;
            double fy = Math.Clamp((sh.BaseCm[i].Y - yBottom) / heightCm, 0, 1);
            // A full turn spans tiles × repeat in u, a whole number of repeats, so the pattern
            // meets itself at the seam.
            uv.Add((float)(th / (2 * Math.PI) * tilesOf[i] * repeat));
            uv.Add((float)((0.01 + 0.98 * fy) * repeat));             // 上下は帯の高さを 0.01〜0.99 に写して柄の寸法を掛ける
            copies[(i, wrap)] = id;
            return id;
        }
        var idx = new uint[sh.Indices.Length];
        int spanning = 0;
        for (int t = 0; t + 2 < sh.Indices.Length; t += 3)
        {
            int a = (int)sh.Indices[t], b = (int)sh.Indices[t + 1], c = (int)sh.Indices[t + 2];
            double tmin = Math.Min(theta[a], Math.Min(theta[b], theta[c]));
            // A triangle whose angles spread more than half a turn must cross the seam, because no
            // real triangle on the leg spans that wide.
            bool span = Math.Max(theta[a], Math.Max(theta[b], theta[c])) - tmin > Math.PI;
            if (span) spanning++;
            // Only the vertices on the negative side of the seam move to their +2π copy, so the
            // triangle's u values become contiguous.
            idx[t + 0] = (uint)x0(a, span && theta[a] < 0 ? 1 : 0);
            idx[t + 1] = (uint)x0(b, span && theta[b] < 0 ? 1 : 0);
            idx[t + 2] = (uint)x0(c, span && theta[c] < 0 ? 1 : 0);
        }

        note = string.Join("・", notes) + $"・後ろの線をまたぐ三角形 {spanning}";
        // Every per-vertex array is rebuilt from the copies, so all of them keep the same length
        // and order as the new indices.
        return sh with
        {
            RestCm = rest.ToArray(), BaseCm = basePos.ToArray(), Normals = normals.ToArray(), Indices = idx,
            BoneIndices = boneIdx.ToArray(), BoneWeights = boneW.ToArray(),
            BodyVertexOfShell = bodyV.ToArray(),
            Uv = uv.ToArray(),
        };
    }

    /// <summary>指定の高さより下にはみ出した面を、切り口で UV・法線・骨格つきの周回数ごと切る</summary>
    public static Shell ClipBelowY(Shell sh, double yMin)
    {
        int n = sh.VertexCount;
        // keep maps each old vertex to its new index, or −1 until a surviving triangle uses it.
        var keep = new int[n];
        Array.Fill(keep, -1);
        var basePos = new List<Vec3>();
        var normals = new List<Vec3>();
        var offsets = new List<double>();
        var bodyVertex = new List<int>();
        var uvs = new List<float>();
        // UVs are carried only when the array has exactly two values per vertex; otherwise the
        // result has no UV.
        bool hasUv = sh.Uv is { Length: var nu } && nu == n * 2;
        var boneIdx = new List<int>();
        var boneW = new List<float>();
        var cutOf = new Dictionary<(int, int), int>();     // 辺ごとの切り口の頂点
        int cuts = 0;
        var tris = new List<uint>();

        // Copies a kept vertex into the output on first use and returns its new index.
        int x(int i)
        {
            if (keep[i] >= 0) return keep[i];
            keep[i] = basePos.Count;
            basePos.Add(sh.BaseCm[i]);
            normals.Add(sh.Normals[i]);
            offsets.Add(OffsetOf(i));
            bodyVertex.Add(sh.BodyVertexOfShell[i]);
            if (hasUv) { uvs.Add(sh.Uv![i * 2]); uvs.Add(sh.Uv[i * 2 + 1]); }
            for (int k = 0; k < 4; k++) { boneIdx.Add(sh.BoneIndices[i * 4 + k]); boneW.Add(sh.BoneWeights[i * 4 + k]); }
            return keep[i];
        }
        // 殻の厚み（法線方向のずれ）。切り口ではこれを補間する。
        double OffsetOf(int i) => (sh.RestCm[i] - sh.BaseCm[i]).Dot(sh.Normals[i]);
        // Creates the vertex where edge a–b crosses yMin, interpolating position, normal,
        // thickness, UV and bone weights by the same fraction.
        int cut(int a, int b)
        {
            // The key is ordered by index, so the two triangles that share an edge get the same
            // cut vertex and the cut edge stays connected.
            var key = a < b ? (a, b) : (b, a);
            if (cutOf.TryGetValue(key, out int c)) return c;
            var (pA, pB) = (sh.BaseCm[key.Item1], sh.BaseCm[key.Item2]);
            double yA = pA.Y - yMin, yB = pB.Y - yMin;
            // f runs from the first key vertex toward the second; example: heights 2 and −3 above
            // yMin give f = 2/5 = 0.4.
            double f = Math.Clamp(yA / (yA - yB), 0, 1);
            int id = basePos.Count;
            basePos.Add(new Vec3(pA.X + (pB.X - pA.X) * f, pA.Y + (pB.Y - pA.Y) * f, pA.Z + (pB.Z - pA.Z) * f));
            var nA = sh.Normals[key.Item1]; var nB = sh.Normals[key.Item2];
            // The interpolated normal is renormalized, because blending two unit vectors gives a
            // shorter one.
            normals.Add(new Vec3(nA.X + (nB.X - nA.X) * f, nA.Y + (nB.Y - nA.Y) * f, nA.Z + (nB.Z - nA.Z) * f).Normalized());
            double oA = OffsetOf(key.Item1), oB = OffsetOf(key.Item2);
            offsets.Add(oA + (oB - oA) * f);
            if (hasUv)
                for (int k = 0; k < 2; k++)
                    uvs.Add((float)(sh.Uv![key.Item1 * 2 + k] + (sh.Uv[key.Item2 * 2 + k] - sh.Uv[key.Item1 * 2 + k]) * f));
            // 骨格の重みは両端を比で混ぜ、大きい 4 つを取って正規化する。
            var wght = new Dictionary<int, float>(8);
            // Weights for the same bone from both ends are added together, each end scaled by its
            // share of the edge.
            for (int k = 0; k < 4; k++)
            {
                float wa = sh.BoneWeights[key.Item1 * 4 + k] * (float)(1 - f);
                float wb = sh.BoneWeights[key.Item2 * 4 + k] * (float)f;
                if (wa > 0) wght[sh.BoneIndices[key.Item1 * 4 + k]] = wght.GetValueOrDefault(sh.BoneIndices[key.Item1 * 4 + k]) + wa;
                if (wb > 0) wght[sh.BoneIndices[key.Item2 * 4 + k]] = wght.GetValueOrDefault(sh.BoneIndices[key.Item2 * 4 + k]) + wb;
            }
            // Only the four heaviest bones are kept and rescaled to sum to 1; unused slots get
            // bone 0 with weight 0.
            var top4 = wght.OrderByDescending(kv => kv.Value).Take(4).ToArray();
            float sum = top4.Sum(kv => kv.Value);
            for (int k = 0; k < 4; k++)
            {
                boneIdx.Add(k < top4.Length ? top4[k].Key : 0);
                boneW.Add(k < top4.Length && sum > 0 ? top4[k].Value / sum : 0);
            }
            // The cut vertex is tied to whichever end of the edge it lies nearer.
            bodyVertex.Add(f < 0.5 ? sh.BodyVertexOfShell[key.Item1] : sh.BodyVertexOfShell[key.Item2]);
            cutOf[key] = id;
            cuts++;
            return id;
        }

        for (int t = 0; t + 2 < sh.Indices.Length; t += 3)
        {
            var v = new[] { (int)sh.Indices[t], (int)sh.Indices[t + 1], (int)sh.Indices[t + 2] };
            var keptArr = new[] { sh.BaseCm[v[0]].Y >= yMin, sh.BaseCm[v[1]].Y >= yMin, sh.BaseCm[v[2]].Y >= yMin };
            int kept = keptArr.Count(k => k);
            // A triangle lying wholly below yMin is dropped.
            if (kept == 0) continue;
            void tri(int a, int b, int c) { tris.Add((uint)a); tris.Add((uint)b); tris.Add((uint)c); }
            if (kept == 3) { tri(x(v[0]), x(v[1]), x(v[2])); continue; }

            // 切る三角形。残る側の巻きを保ったまま、残る頂点と切られる頂点の間の比で交差点を取る。
            int odd = kept == 1 ? Array.IndexOf(keptArr, true) : (Array.IndexOf(keptArr, false) + 1) % 3;
            // odd is chosen so k0 is the lone kept vertex when one vertex survives, or so k0 and
            // k1 are the kept pair when two do; rotating the vertices this way keeps the original
            // winding.
            int k0 = v[odd], k1 = v[(odd + 1) % 3], k2 = v[(odd + 2) % 3];
            if (kept == 1)
                tri(x(k0), cut(k0, k1), cut(k0, k2));
            else
            {
                // With two kept vertices, the remaining quadrilateral is split into two triangles
                // that share the diagonal p0–q0.
                int p0 = x(k0), p1 = x(k1), q0 = cut(k1, k2), q1 = cut(k0, k2);
                tri(p0, p1, q0); tri(p0, q0, q1);
            }
        }

        // 縁の輪。位置の同じ頂点をまとめ、1 度しか使われない辺を縁として、つながりごとに数える。
        int m = basePos.Count;
        // Rest positions are rebuilt for every vertex as the base position pushed out along the
        // normal by the stored thickness.
        var rest = new Vec3[m];
        for (int i = 0; i < m; i++)
            rest[i] = new Vec3(basePos[i].X + normals[i].X * offsets[i], basePos[i].Y + normals[i].Y * offsets[i], basePos[i].Z + normals[i].Z * offsets[i]);
        // Vertices at exactly the same position are merged for this count, so duplicated seam
        // vertices do not make their edges look like boundaries.
        var posKey = new Dictionary<(double, double, double), int>();
        var canon = new int[m];
        for (int i = 0; i < m; i++)
        {
            var key = (basePos[i].X, basePos[i].Y, basePos[i].Z);
            if (!posKey.TryGetValue(key, out int c)) { c = i; posKey[key] = i; }
            canon[i] = c;
        }
        // Counts how many triangles use each edge between merged vertices; an edge used only once
        // lies on the boundary.
        var edgeUse = new Dictionary<(int, int), int>();
        for (int t = 0; t + 2 < tris.Count; t += 3)
            for (int k = 0; k < 3; k++)
            {
                int a = canon[(int)tris[t + k]], b = canon[(int)tris[t + (k + 1) % 3]];
                var ek = a < b ? (a, b) : (b, a);
                edgeUse[ek] = edgeUse.GetValueOrDefault(ek) + 1;
            }
        var parent = Enumerable.Range(0, m).ToArray();
        var onEdge = new bool[m];
        // Union-find joins the ends of every boundary edge, so each resulting group is one
        // boundary loop.
        foreach (var ((a, b), c) in edgeUse)
            if (c == 1)
            {
                onEdge[a] = onEdge[b] = true;
                int ra = Find(a), rb = Find(b);
                if (ra != rb) parent[ra] = rb;
            }
        var edgeLoops = Enumerable.Range(0, m).Where(i => onEdge[i])
            .GroupBy(Find);
        // Loop heights are the mean rest Y of their vertices, sorted from highest to lowest.
        var heights = edgeLoops.Select(g => g.Average(i => rest[i].Y))
            .OrderByDescending(y => y).ToArray();

        // The triangle coverage flags are reset to all false, and the cut count is added to the
        // input's count.
        return sh with
        {
            RestCm = rest, BaseCm = basePos.ToArray(), Normals = normals.ToArray(),
            Indices = tris.ToArray(), BoneIndices = boneIdx.ToArray(), BoneWeights = boneW.ToArray(),
            BodyVertexOfShell = bodyVertex.ToArray(),
            CoveredTriangle = new bool[sh.CoveredTriangle.Length],
            BoundaryLoops = heights.Length, BoundaryLoopHeightsCm = heights,
            CutVertices = sh.CutVertices + cuts,
            Uv = hasUv ? uvs.ToArray() : null,
        };

        // Find halves the path on each step, pointing each node at its grandparent, so later
        // lookups take fewer steps.
        int Find(int x) { while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; } return x; }
    }
}
