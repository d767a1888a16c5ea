/*
 * Builds a text report on a triangle mesh in three passes. The first pass walks every triangle to
 * collect unique undirected edges with their lengths and use counts, and to find degenerate
 * triangles. The second walks the triangles again to find repeated directed edges. The third
 * hashes vertices into a grid to find close pairs that no edge joins. All state is local to one
 * Check call, and metre values are printed as millimetres.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace NorroRia.Pattern;

/// <summary>
/// 頂点座標＋三角形インデックスのメッシュが「作ってよい形か」を数えて報告する門番。
///
/// 断面や面が張れているかを見るだけでは、三角形どうしの隣接の記録（面の向き・辺の共有）の誤りは拾えない。
/// だから隣接の健全性を数えて可視化する。
///
/// 判定項目:
///  - 短辺（既定3mm未満）
///  - 退化三角形（面積≈0）
///  - 同じ向きの辺を2枚が共有（=面の向きが逆の隣接）
///  - 辺の隣接三角形数が3枚以上（非多様体）
///  - 辺で直結していない異頂点で距離ほぼ0（溶接し損ね）
/// </summary>
public static class MeshQualityChecker
{
    /// <param name="stageName">どの段・どの試行の出力か（ログの先頭に付く）</param>
    /// <param name="verts">0始まりの頂点列（頂点Nの座標 = verts[N]）</param>
    /// <param name="tris">長さ3の整数配列の列（三角形1枚=頂点3つの0始まり添字）</param>
    /// <param name="shortEdgeThresholdM">これより短い辺を「短辺」として報告する（m単位・既定3mm）</param>
    /// <param name="nearVertexThresholdM">これより近い異頂点ペアを報告（m単位・既定3mm）</param>
    /// <param name="reportTopN">本文に列記する上限</param>
    public static string Check(
        string stageName,
        IReadOnlyList<Vec3> verts,
        IReadOnlyList<int[]> tris,
        double shortEdgeThresholdM = 0.003,
        double nearVertexThresholdM = 0.003,
        int reportTopN = 8)
    {
        var edgeLen = new Dictionary<(int, int), double>();           // 一意辺 → 長さ
        var edgeTriCount = new Dictionary<(int, int), int>();          // 辺 → その辺を使う三角形数（向きを問わない合計）
        var sameDir = new List<(int, int)>();                            // 同じ向きの辺を2枚が共有（向きが逆の隣接が無い）
        var seenDir = new HashSet<(int, int)>();

        // Keys store the smaller index first so both directions of an edge share one entry; the
        // length is computed only on first sight, while the count rises on every use.
        void NotePair(int a, int b)
        {
            var key = a < b ? (a, b) : (b, a);
            if (!edgeLen.ContainsKey(key)) edgeLen[key] = (verts[a] - verts[b]).Length();
            edgeTriCount[key] = edgeTriCount.TryGetValue(key, out var c) ? c + 1 : 1;
        }

        var degenerate = new List<int>();
        for (int i = 0; i < tris.Count; i++)
        {
            var t = tris[i];
            NotePair(t[0], t[1]);
            NotePair(t[1], t[2]);
            NotePair(t[2], t[0]);
            // The cross product's length is twice the triangle's area, so this flags areas below
            // 5e-13 square units, including any triangle with a repeated vertex index.
            var n2 = (verts[t[1]] - verts[t[0]]).Cross(verts[t[2]] - verts[t[0]]);
            if (n2.Length() < 1e-12) degenerate.Add(i);
        }

        foreach (var t in tris)
        {
            for (int k = 0; k < 3; k++)
            {
                int a = t[k], b = t[(k + 1) % 3];
                // A repeated index inside one triangle forms no directed edge, so it is skipped
                // here, although NotePair has already recorded it as a zero-length edge.
                if (a == b) continue;
                // Add returns false on the second and later sightings, so a directed edge used by
                // n triangles adds n-1 entries.
                if (!seenDir.Add((a, b))) sameDir.Add((a, b));
            }
        }

        // Holds every unique edge sorted ascending by length, which the min, median and max below
        // index into; byLen keeps that order, so listed short edges come out shortest first.
        var shortEdges = edgeLen.Select(kv => (A: kv.Key.Item1, B: kv.Key.Item2, L: kv.Value)).OrderBy(e => e.L).ToList();
        var byLen = shortEdges.Where(e => e.L < shortEdgeThresholdM).ToList();
        // A count of 1 (only one triangle uses the edge) or 2 (two faces joined) passes; every
        // other count is reported.
        var cornerEdges = edgeTriCount.Where(kv => kv.Value != 1 && kv.Value != 2).ToList();

        // 全ペアを数え上げず、空間格子で近い頂点ペアを先に絞る。
        var isAdjacent = new HashSet<(int, int)>(edgeLen.Keys);
        // The cell is at least the threshold, so two points closer than it differ by at most one
        // cell per axis and are found by scanning the 27 cells around a vertex; the 1e-6 floor
        // keeps a zero threshold from dividing by zero.
        double cell = Math.Max(nearVertexThresholdM, 1e-6);
        var cellMap = new Dictionary<(long, long, long), List<int>>();
        for (int i = 0; i < verts.Count; i++)
        {
            var key = Bucket(verts[i], cell);
            if (!cellMap.TryGetValue(key, out var bucket)) cellMap[key] = bucket = new List<int>();
            bucket.Add(i);
        }
        var near = new List<(int, int, double)>();
        var seenPair = new HashSet<(int, int)>();
        for (int i = 0; i < verts.Count; i++)
        {
            var base0 = Bucket(verts[i], cell);
            for (long dx = -1; dx <= 1; dx++)
                for (long dy = -1; dy <= 1; dy++)
                    for (long dz = -1; dz <= 1; dz++)
                    {
                        if (!cellMap.TryGetValue((base0.Item1 + dx, base0.Item2 + dy, base0.Item3 + dz), out var bucket)) continue;
                        foreach (var j in bucket)
                        {
                            // Taking only j greater than i tests each unordered pair once and
                            // keeps the tuple in the smaller-first form that isAdjacent's keys
                            // use.
                            if (j <= i) continue;
                            if (!seenPair.Add((i, j))) continue;
                            var d = (verts[i] - verts[j]).Length();
                            if (d >= nearVertexThresholdM) continue;
                            if (isAdjacent.Contains((i, j))) continue;   // 辺を共有する正当な隣接
                            near.Add((i, j, d));
                        }
                    }
        }
        near.Sort((a, b) => a.Item3.CompareTo(b.Item3));

        var report = new StringBuilder();
        report.AppendLine($"[MeshQualityChecker:{stageName}] 頂点数={verts.Count} 三角形数={tris.Count} 一意辺数={shortEdges.Count}");
        if (shortEdges.Count > 0)
        {
            double min = shortEdges[0].L * 1000.0;
            double max = shortEdges[shortEdges.Count - 1].L * 1000.0;
            // Index Count/2 gives the upper of the two middle edges for an even count, e.g. index
            // 2 of 4.
            double med = shortEdges[shortEdges.Count / 2].L * 1000.0;
            report.AppendLine($"  辺長: min={min:F3}mm median={med:F3}mm max={max:F3}mm");
        }
        report.AppendLine($"  短辺(<{shortEdgeThresholdM * 1000.0:F1}mm): {byLen.Count}件");
        foreach (var e in byLen.Take(reportTopN))
        {
            report.AppendLine($"    v{e.A}{verts[e.A]} - v{e.B}{verts[e.B]} 長さ={e.L * 1000.0:F4}mm");
        }
        report.AppendLine($"  退化三角形(面積≈0): {degenerate.Count}件" + (degenerate.Count > 0 ? " tri#" + string.Join(",", degenerate.Take(reportTopN)) : ""));
        report.AppendLine($"  面の向きが逆の隣接(同じ有向辺を2枚が共有): {sameDir.Count}件" + (sameDir.Count > 0 ? "  ★衝突体に使えない・表裏を覚える判定が嘘になる" : ""));
        foreach (var e in sameDir.Take(reportTopN))
        {
            var (a, b) = e;
            report.AppendLine($"    v{a}→v{b} を2枚が同じ向きで使っている");
        }
        report.AppendLine($"  辺の隣接三角形数異常(0枚 or 3枚以上): {cornerEdges.Count}件");
        foreach (var kv in cornerEdges.Take(reportTopN))
        {
            report.AppendLine($"    v{kv.Key.Item1}-v{kv.Key.Item2} 隣接{kv.Value}枚");
        }
        report.AppendLine($"  近接だが非直結の頂点ペア(<{nearVertexThresholdM * 1000.0:F1}mm): {near.Count}件");
        foreach (var e in near.Take(reportTopN))
        {
            var (i, j, dist) = e;
            report.AppendLine($"    v{i}{verts[i]} - v{j}{verts[j]} 距離={dist * 1000.0:F4}mm");
        }

        return report.ToString();
    }

    private static (long, long, long) Bucket(Vec3 v, double cell)
    {
        // Floor keeps negative coordinates in their own cells: with a 0.003 cell, X = -0.001 maps
        // to -1, not 0.
        return ((long)Math.Floor(v.X / cell), (long)Math.Floor(v.Y / cell), (long)Math.Floor(v.Z / cell));
    }
}
