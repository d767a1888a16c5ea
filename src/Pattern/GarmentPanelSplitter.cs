/*
 * Splits a welded garment mesh into one mesh per requested panel id. Each panel mesh gets its own
 * local vertex indices and a map back to the welded indices. When a bust dart spec is given, the
 * underarm height is taken as the lowest Z on the edges shared by body and sleeve triangles. That
 * height and the Front panel then go to BustDartCutter. Splitting always runs first, so the dart
 * only ever sees the already split Front panel.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorroRia.Pattern;

/// <summary>
/// 溶接済み衣服（頂点を共有する溶接後メッシュ）を<b>パーツごとのメッシュ</b>に分ける。
/// 分けた各パーツが型紙の線の元になる。
/// </summary>
public static class GarmentPanelSplitter
{
    /// <summary><paramref name="garment"/> を <paramref name="panelIds"/> ごとに分け、乳房の形取りを掛ける。</summary>
    public static GarmentPanelGeometry[] Split(
        WeldedGarment garment,
        IReadOnlyList<PanelId> panelIds,
        BustDartSpec? bustDart,
        out string bustDartDiagnostics)
    {
        GarmentPanelGeometry[] panels = Split(garment, panelIds);
        // Diagnostics stay empty when there is no spec, and also when no Front panel is among the
        // split panels.
        bustDartDiagnostics = string.Empty;
        if (bustDart is null)
        {
            return panels;
        }

        double underarmZ = UnderarmZ(garment);
        if (double.IsNaN(underarmZ))
        {
            bustDartDiagnostics = "胸ダーツ: 脇の下の高さを決められず（袖の付いていない衣服）スキップ";
            return panels;
        }

        // Only panels whose Id is Front are replaced by the cut result. If the same Front id was
        // requested twice, the diagnostics hold the last cut.
        for (int i = 0; i < panels.Length; i++)
        {
            // 前身頃だけ形取り。
            if (panels[i].Id == PanelId.Front)
            {
                BustDartResult cut = BustDartCutter.Apply(panels[i], bustDart, underarmZ, garment.BustDartLines);
                panels[i] = cut.Panel;
                bustDartDiagnostics = "胸ダーツ: " + cut.Diagnostics;
            }
        }

        return panels;
    }

    /// <summary>
    /// 脇の下の高さ＝袖の付け根（袖と身頃の継ぎ目）の辺の一番下の高さ。
    /// 袖の付いていない（タンクトップ等の）衣服では <c>NaN</c>。
    /// </summary>
    public static double UnderarmZ(WeldedGarment garment)
    {
        // NaN marks "no seam edge seen yet", so the first edge always sets the value. For example,
        // seam edges with Z values (1.2, 1.3) and (1.1, 1.4) give 1.1.
        double underarmZ = double.NaN;
        foreach ((int a, int b) in ArmholeSeamEdges(garment))
        {
            double lowerZ = Math.Min(garment.Vertices[a].Z, garment.Vertices[b].Z);
            if (double.IsNaN(underarmZ) || lowerZ < underarmZ)
            {
                underarmZ = lowerZ;
            }
        }

        return underarmZ;
    }

    /// <summary>
    /// 袖と前後身頃の継ぎ目の辺（根元頂点 i &lt; j の組）。
    /// 三角形に身頃と袖の両方の頂点が並ぶ辺＝袖と身頃の継ぎ目（溶接で頂点を共有させたもの）。
    /// <see cref="UnderarmZ"/>（脇の高さ）が使う。
    /// </summary>
    public static HashSet<(int A, int B)> ArmholeSeamEdges(WeldedGarment garment)
    {
        static bool IsSleeve(PanelId id) => id == PanelId.LeftSleeve || id == PanelId.RightSleeve;

        // For each undirected edge, this records whether any body triangle uses it and whether any
        // sleeve triangle uses it. Triangles of other panels are ignored.
        var edgeBodyAndSleeve = new Dictionary<(int, int), (bool Body, bool Sleeve)>();
        for (int t = 0; t < garment.Triangles.Length; t++)
        {
            PanelId panel = garment.TrianglePanels[t];
            if (!IsBody(panel) && !IsSleeve(panel))
            {
                continue;
            }

            int[] tri = garment.Triangles[t];
            for (int e = 0; e < 3; e++)
            {
                int i = tri[e];
                int j = tri[(e + 1) % 3];
                (int, int) edge = i < j ? (i, j) : (j, i);
                // When the edge has not been seen yet, seen is the default (false, false).
                edgeBodyAndSleeve.TryGetValue(edge, out (bool Body, bool Sleeve) seen);
                edgeBodyAndSleeve[edge] = (seen.Body || IsBody(panel), seen.Sleeve || IsSleeve(panel));
            }
        }

        // An edge used by both a body triangle and a sleeve triangle can only exist where welding
        // made them share vertices, so it lies on the armhole seam.
        return edgeBodyAndSleeve
            .Where(kv => kv.Value.Body && kv.Value.Sleeve)
            .Select(kv => kv.Key)
            .ToHashSet();
    }

    /// <summary>パーツごとに分ける（ダーツはかけない）。</summary>
    public static GarmentPanelGeometry[] Split(
        WeldedGarment garment, IReadOnlyList<PanelId> panelIds)
    {
        var panels = new List<GarmentPanelGeometry>(panelIds.Count);
        foreach (PanelId panelId in panelIds)
        {
            var indexMap = new Dictionary<int, int>();   // 物理インデックス → パネルローカル
            var localToPhysics = new List<int>();
            var triangles = new List<int[]>();

            for (int t = 0; t < garment.Triangles.Length; t++)
            {
                if (garment.TrianglePanels[t] != panelId)
                {
                    continue;
                }

                int[] src = garment.Triangles[t];
                var tri = new int[3];
                for (int k = 0; k < 3; k++)
                {
                    if (!indexMap.TryGetValue(src[k], out int local))
                    {
                        // Local indices are handed out in order of first appearance. For example,
                        // triangles (7,3,9) and (3,9,12) become (0,1,2) and (1,2,3), with
                        // LocalToPhysics [7,3,9,12].
                        local = localToPhysics.Count;
                        localToPhysics.Add(src[k]);
                        indexMap[src[k]] = local;
                    }

                    tri[k] = local;
                }

                triangles.Add(tri);
            }

            // Panel ids with no triangles are left out. The result can therefore be shorter than
            // panelIds, and its positions need not line up with it.
            if (triangles.Count == 0)
            {
                continue; // パーツに面なし
            }

            panels.Add(new GarmentPanelGeometry(
                panelId,
                localToPhysics.ToArray(),
                localToPhysics.Select(physicsIndex => garment.Vertices[physicsIndex]).ToArray(),
                triangles.ToArray()));
        }

        return panels.ToArray();
    }

    internal static bool IsBody(PanelId id) => PanelIds.IsBody(id);
}

/// <summary>溶接後のメッシュから取り出した1パーツの形（パーツローカル添字）。</summary>
/// <param name="LocalToPhysics">パネルローカル添字 → 溶接後メッシュの物理インデックス。</param>
public sealed record GarmentPanelGeometry(
    PanelId Id,
    int[] LocalToPhysics,
    Vec3[] Vertices,
    int[][] Triangles);
