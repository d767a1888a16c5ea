/*
 * Marks bust dart lines on the front panel. It finds the underarm height and flattens the front
 * panel to UV. Then, for the right and then the left side, it picks a mouth vertex on the panel's
 * outer edge and an apex vertex inside the panel. The straight UV segment between them is
 * intersected with every panel edge, and the crossings are sorted along the segment. Each crossing
 * either snaps to an edge end or becomes a new vertex, interpolated in 3D. New vertices are shared
 * through one dictionary keyed by the sorted physical edge. Retriangulation runs once, after both
 * sides are traced, and rebuilds the whole garment from that dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorroRia.Pattern;

/// <summary>
/// ダーツの線を前身頃の面に通す。
///
/// 1. 体の左右それぞれで、脇の下からの高さをもとに口（前身頃の外縁）と先端（内部）の頂点を決める
/// 2. 前身頃を UV に開き、口から先端への直線が辺を横切る所で辺を二つに切る
///    （交点が辺の端に近ければ、点を足さずに端の頂点を使う）
/// 3. 辺を切ったときは、三角形を分割し直した服を返す
/// </summary>
public static class DartLineInserter
{
    /// <summary>線の交点が辺の端からこの割合以内なら、辺の内点を新設しないで端の点を使う。</summary>
    public static double SnapToVertexRatio = 0.3;

    /// <summary>
    /// Each chain lists physical vertex indices from mouth to apex. Diagnostics is empty when there
    /// is nothing to report.
    /// </summary>
    public sealed record Result(WeldedGarment Garment, IReadOnlyList<int[]> Chains, string Diagnostics);

    public static Result Insert(WeldedGarment garment, BustDartSpec? spec, PatternParams parameters)
    {
        if (spec == null)
        {
            return new Result(garment, Array.Empty<int[]>(), string.Empty);
        }
        LscmSolver.Configure(parameters);
        // A NaN height is the signal to stop: mouth and apex heights are both measured down from
        // this value, so nothing can be placed without it.
        double armTop = GarmentPanelSplitter.UnderarmZ(garment);
        if (double.IsNaN(armTop))
        {
            return new Result(garment, Array.Empty<int[]>(), "ダーツの線: 脇の下の高さを決められずスキップ");
        }
        var front = GarmentPanelSplitter.Split(garment, new[] { PanelId.Front }).SingleOrDefault();
        if (front == null)
        {
            return new Result(garment, Array.Empty<int[]>(), "ダーツの線: 前身頃が無くスキップ");
        }
        // The UV arrays and the front panel's vertex and triangle arrays use the panel's local
        // indices. The garment and the chains use physical indices reached through LocalToPhysics.
        var uv = LscmSolver.Solve(front.Vertices, front.Triangles);

        // The boundary holds local indices. The mouth is searched only among them and the apex
        // only outside them.
        var boundary = BoundaryVertices(front.Triangles);
        // This is a growing copy. StraightUvChain appends new points here, so indices at or above
        // garment.Vertices.Length are new.
        var vertices = garment.Vertices.ToList();
        var notes = new List<string>();
        // 辺の頂点組（小さい方が先）→新設した点——隣り合う三角形が同じ分割点を共有する
        var splitOnEdge = new Dictionary<(int, int), int>();
        var chains = new List<int[]>();

        double mouthZ = armTop - spec.MouthBelowUnderarmM;
        double apexZ = armTop - spec.ApexBelowUnderarmM;
        foreach (int side in new[] { 1, -1 }) // 体の右→左
        {
            int mouth = FindMouth(front.Vertices, boundary, mouthZ, side);
            // The apex target X is mirrored by side. For example, ApexFromCenterM 0.09 gives X =
            // 0.09 on the right and −0.09 on the left.
            int apex = FindApex(front.Vertices, boundary, side * spec.ApexFromCenterM, apexZ, side);
            if (mouth < 0 || apex < 0)
            {
                notes.Add((side > 0 ? "右" : "左") + ": 口/先端が見つからず線を通せなかった");
                continue;
            }
            var chain = StraightUvChain(front, uv, vertices, mouth, apex,
                splitOnEdge, notes, side);
            if (chain == null)
            {
                notes.Add((side > 0 ? "右" : "左") + ": UV上の線分から経路を作れなかった");
                continue;
            }
            chains.Add(chain);
        }

        // When no edge was split, every chain lies on existing vertices and the input garment is
        // returned with only its dart lines set.
        if (splitOnEdge.Count == 0)
        {
            var unsplit = chains.Count > 0 ? garment with { BustDartLines = chains.ToArray() } : garment;
            return new Result(unsplit, chains, notes.Count > 0 ? "ダーツの線: " + string.Join(" / ", notes) : string.Empty);
        }

        // All garment triangles are passed, not only the front ones, so any triangle sharing a
        // split edge is cut to match.
        var (triangles, panels) = Retriangulate(garment, vertices, splitOnEdge);
        var result = garment with { Vertices = vertices.ToArray(), Triangles = triangles, TrianglePanels = panels, BustDartLines = chains.ToArray() };
        notes.Insert(0, $"線を通した：頂点{garment.Vertices.Length}→{vertices.Count}（辺の分割{splitOnEdge.Count}本）" +
            $" 三角形{garment.Triangles.Length}→{triangles.Length}");
        return new Result(result, chains, "ダーツの線: " + string.Join(" / ", notes));
    }

    /// <summary>
    /// 口から先端へ、UVで引いた直線を辺と交わる点で切った頂点の列にする。
    /// 交点が辺の端に近ければ端の頂点を使い、そうでなければ辺に新しい点を足す
    /// </summary>
    private static int[]? StraightUvChain(
        GarmentPanelGeometry panel, LscmResult uv, List<Vec3> vertices, int mouth, int apex,
        Dictionary<(int, int), int> splitOnEdge, List<string> notes, int side)
    {
        double ux = uv.U[mouth];
        double uy = uv.V[mouth];
        double dx = uv.U[apex] - ux;
        double dy = uv.V[apex] - uy;
        // A zero-length segment would make every denominator below zero, so the search is
        // abandoned.
        if (Math.Sqrt(dx * dx + dy * dy) < 1e-9)
        {
            return null; // 口と先端が同じ点
        }

        var cuts = new List<(double T, (int A, int B) Edge, double OnEdge)>();
        var seen = new HashSet<(int, int)>();
        foreach (var tri in panel.Triangles)
        {
            for (int k = 0; k < 3; k++)
            {
                int a = tri[k], b = tri[(k + 1) % 3];
                (int A, int B) edge = a < b ? (a, b) : (b, a);
                // Each local edge is tested only once. Edges touching the mouth or apex are
                // skipped because the line passes through their shared end vertex rather than
                // crossing them.
                if (!seen.Add(edge) || edge.A == mouth || edge.B == mouth || edge.A == apex || edge.B == apex)
                {
                    continue; // 口と先端に触れる辺は線の上に乗る——交点を作らず次へ送る
                }
                double ex = uv.U[edge.A], ey = uv.V[edge.A];
                double ox = uv.U[edge.B] - ex, oy = uv.V[edge.B] - ey;
                // This solves mouth + t·d = E + s·o with 2D cross products: denom = d×o, t =
                // ((E−mouth)×o)/denom and s = ((E−mouth)×d)/denom. Parallel edges (denom near 0)
                // are skipped.
                double denom = dx * oy - dy * ox;
                if (Math.Abs(denom) < 1e-15) { continue; }
                double t = ((ex - ux) * oy - (ey - uy) * ox) / denom;
                double s = ((ex - ux) * dy - (ey - uy) * dx) / denom;
                // t is the position along the dart line and must be strictly inside it. s is the
                // position along the edge, measured from local end A, and must be strictly between
                // its ends.
                if (t > 1e-9 && t < 1 - 1e-9 && s > 0 && s < 1)
                {
                    cuts.Add((t, edge, s));
                }
            }
        }
        // Sorting by t orders the crossings from mouth to apex, so consecutive chain points follow
        // the line.
        cuts.Sort((x, y) => x.T.CompareTo(y.T));
        var chain = new List<int> { panel.LocalToPhysics[mouth] };
        foreach (var (_, edge, onEdge) in cuts)
        {
            int pa = panel.LocalToPhysics[edge.A], pb = panel.LocalToPhysics[edge.B];

            // 交点が辺の片方の端のすぐ近くなら、新しい点を足さずにその端の点を使う
            if (onEdge < SnapToVertexRatio)
            {
                AddDistinct(chain, pa);
            }
            else if (onEdge > 1 - SnapToVertexRatio)
            {
                AddDistinct(chain, pb);
            }
            else
            {
                (int, int) physicsEdge = pa < pb ? (pa, pb) : (pb, pa);
                if (!splitOnEdge.TryGetValue(physicsEdge, out int point))
                {
                    // onEdge is measured from pa. If the sorted physical edge starts at pb, the
                    // ratio flips. For example, onEdge 0.4 with pa=12 and pb=7 gives the key
                    // (7,12) and ratio 0.6 from vertex 7.
                    double ratio = physicsEdge.Item1 == pa ? onEdge : 1 - onEdge;
                    var from = vertices[physicsEdge.Item1];
                    var to = vertices[physicsEdge.Item2];
                    point = vertices.Count;
                    vertices.Add(new Vec3(
                        from.X + (to.X - from.X) * ratio,
                        from.Y + (to.Y - from.Y) * ratio,
                        from.Z + (to.Z - from.Z) * ratio));
                    // Storing the point lets the other side's line or a repeated crossing reuse
                    // it. Retriangulate later reads this same key.
                    splitOnEdge[physicsEdge] = point;
                }
                AddDistinct(chain, point);
            }
        }
        AddDistinct(chain, panel.LocalToPhysics[apex]);
        // A chain shorter than two points can only happen when mouth and apex map to the same
        // physical vertex.
        if (chain.Count < 2)
        {
            return null;
        }
        // Lengths are in metres and the note prints them ×100 as centimetres. The path length is
        // never shorter than the straight 3D chord.
        var chord = vertices[chain[^1]] - vertices[chain[0]];
        double chordLength = chord.Length(), lineLength = 0;
        for (int i = 1; i < chain.Count; i++) { lineLength += (vertices[chain[i]] - vertices[chain[i - 1]]).Length(); }
        notes.Add($"{(side > 0 ? "右" : "左")}: {chain.Count}点 経路長{lineLength * 100:F1}cm（3D直線距離{chordLength * 100:F1}cm）");
        return chain.ToArray();
    }

    private static void AddDistinct(List<int> chain, int value)
    {
        // Only a repeat of the last entry is dropped. This happens when two consecutive crossings
        // snap to the same vertex.
        if (chain.Count == 0 || chain[^1] != value) { chain.Add(value); }
    }

    private static (int[][] Triangles, PanelId[] TrianglePanels) Retriangulate(
        WeldedGarment garment, List<Vec3> vertices, Dictionary<(int, int), int> splitOnEdge)
    {
        // The capacity is only an estimate. A triangle split two or three ways adds more than two
        // triangles.
        var triangles = new List<int[]>(garment.Triangles.Length + splitOnEdge.Count * 2);
        var panels = new List<PanelId>(triangles.Capacity);
        void Emit(int a, int b, int c, PanelId panel) { triangles.Add(new[] { a, b, c }); panels.Add(panel); }

        for (int t = 0; t < garment.Triangles.Length; t++)
        {
            var tri = garment.Triangles[t];
            var panel = garment.TrianglePanels[t];
            // 各辺の分割点（なければ -1）
            var split = new int[3];
            int splits = 0;
            for (int k = 0; k < 3; k++)
            {
                int a = tri[k], b = tri[(k + 1) % 3];
                (int, int) edge = a < b ? (a, b) : (b, a);
                // Each split point found here was created by StraightUvChain under the same sorted
                // physical key.
                split[k] = splitOnEdge.TryGetValue(edge, out int p) ? p : -1;
                if (split[k] >= 0) { splits++; }
            }
            switch (splits)
            {
                case 0:
                    Emit(tri[0], tri[1], tri[2], panel);
                    break;
                case 3:
                    // 三辺とも切れた：四つに分ける
                    Emit(tri[0], split[0], split[2], panel);
                    Emit(split[0], tri[1], split[1], panel);
                    Emit(split[2], split[1], tri[2], panel);
                    Emit(split[0], split[1], split[2], panel);
                    break;
                case 1:
                    // 一辺だけ切れた：その辺の対角の頂点から分割点へ線を引いて二分する
                    int k0 = Array.FindIndex(split, x => x >= 0);
                    // B→C is the cut edge and A is opposite it. Emitting A,B,D and A,D,C keeps the
                    // original winding.
                    int A = tri[(k0 + 2) % 3], B = tri[k0], C = tri[(k0 + 1) % 3], D = split[k0];
                    Emit(A, B, D, panel);
                    Emit(A, D, C, panel);
                    break;
                default:
                    // 二辺が切れた：両辺が共有する頂点の角を切り落とし、残る四角形は短い方の対角線で二分する
                    int corner = (Array.FindIndex(split, x => x < 0) + 2) % 3;
                    int cutBefore = split[(corner + 2) % 3], cutAfter = split[corner];
                    Emit(cutBefore, tri[corner], cutAfter, panel);
                    int farBefore = tri[(corner + 2) % 3], farAfter = tri[(corner + 1) % 3];
                    double diagonal0 = (vertices[farBefore] - vertices[cutAfter]).Length();
                    double diagonal1 = (vertices[farAfter] - vertices[cutBefore]).Length();
                    // The quadrilateral farBefore, cutBefore, cutAfter, farAfter is split along
                    // its shorter diagonal. On a tie, the one from farBefore is used.
                    if (diagonal0 <= diagonal1)
                    {
                        Emit(farBefore, cutBefore, cutAfter, panel);
                        Emit(farBefore, cutAfter, farAfter, panel);
                    }
                    else
                    {
                        Emit(farBefore, cutBefore, farAfter, panel);
                        Emit(cutBefore, cutAfter, farAfter, panel);
                    }
                    break;
            }
        }
        return (triangles.ToArray(), panels.ToArray());
    }

    /// <summary>
    /// An edge used by exactly one triangle lies on the outer edge. Both of its endpoints count as
    /// boundary vertices.
    /// </summary>
    private static HashSet<int> BoundaryVertices(int[][] triangles)
    {
        var count = new Dictionary<(int, int), int>();
        foreach (var tri in triangles)
        {
            for (int k = 0; k < 3; k++)
            {
                int a = tri[k], b = tri[(k + 1) % 3];
                (int, int) edge = a < b ? (a, b) : (b, a);
                count[edge] = count.TryGetValue(edge, out int n) ? n + 1 : 1;
            }
        }
        var boundary = new HashSet<int>();
        foreach (var kv in count)
        {
            if (kv.Value == 1)
            {
                boundary.Add(kv.Key.Item1);
                boundary.Add(kv.Key.Item2);
            }
        }
        return boundary;
    }

    /// <summary>
    /// 口：指定の側の外縁の頂点のうち、目標の高さから2センチ以内で体の中心から最も遠いもの。
    /// 該当が無ければ目標の高さに一番近い外縁の頂点
    /// </summary>
    private static int FindMouth(Vec3[] vertices, HashSet<int> boundary, double targetZ, int side)
    {
        int best = -1, alternative = -1;
        double bestX = double.MinValue;
        double bestDistance = double.MaxValue;
        foreach (int idx in boundary)
        {
            // Vertices with X exactly 0 belong to neither side.
            if (vertices[idx].X * side <= 0) { continue; }
            double distanceZ = Math.Abs(vertices[idx].Z - targetZ);
            // The nearest height is tracked over all same-side boundary vertices. It is the
            // fallback when none lies within the 0.02 band.
            if (distanceZ < bestDistance) { bestDistance = distanceZ; alternative = idx; }
            if (distanceZ > 0.02) { continue; }
            double distance = Math.Abs(vertices[idx].X);
            // Within the band, the vertex farthest from the centre line wins. For example, with X
            // of 0.15 and 0.18, the one at 0.18 becomes the mouth.
            if (distance > bestX) { bestX = distance; best = idx; }
        }
        // The result is -1 only when the side has no boundary vertex at all.
        return best >= 0 ? best : alternative;
    }

    /// <summary>
    /// 先端：指定の側の外縁でない頂点のうち、目標の位置（横・高さ）に一番近いもの
    /// </summary>
    private static int FindApex(Vec3[] vertices, HashSet<int> boundary, double targetX, double targetZ, int side)
    {
        int best = -1;
        double bestD = double.MaxValue;
        for (int i = 0; i < vertices.Length; i++)
        {
            if (boundary.Contains(i)) { continue; }
            if (vertices[i].X * side <= 0) { continue; }
            // Distance is measured in the X–Z plane only. Depth (Y) is ignored, and squared
            // distance is enough for comparing.
            double dx = vertices[i].X - targetX, dz = vertices[i].Z - targetZ;
            double distance = dx * dx + dz * dz;
            if (distance < bestD) { bestD = distance; best = i; }
        }
        return best;
    }
}
