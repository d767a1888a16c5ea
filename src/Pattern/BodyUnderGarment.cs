/*
 * Decides which body triangles a fitted garment hides. Find first counts how many garment
 * triangles share each edge. Edges used only once form the garment's border, and their vertices
 * become edge vertices unless they are listed in notEdge. These vertices are joined into connected
 * loops, and a loop far to the side or the highest remaining loop gets a smaller margin. Each
 * garment vertex then gets its distance to the nearest edge, and each body vertex is projected
 * onto the cloth and hidden when it is near the cloth, far enough inside the border and not poking
 * out through it.
 */
using System.Collections.Concurrent;
using System.Globalization;

namespace NorroRia.Pattern;

/// <summary>
/// 服を着せたとき、服に隠れる素体の三角形を見つける。
///
/// 判定は頂点ごとに 3 つの条件の交わりで行う：
///  1. 布の面まで maxGapCm 以内であること
///  2. 布の縁から edgeMarginCm 以上内側にあること
///     （体の中心から横に離れた縁の塊＝袖口は <see cref="CuffMarginCm"/>、
///     それ以外で一番高い縁の塊は neckMarginCm まで基準を下げる）
///  3. 素体の法線で見て、布が <see cref="InsideToleranceCm"/> を超えて体の内側にないこと
///
/// 3 頂点とも隠れる三角形を隠す。
/// </summary>
public static class BodyUnderGarment
{
    /// <summary>布が体の面より内側にあっても、この量（cm）までは「服の下」と見る。</summary>
    static readonly double InsideToleranceCm = double.TryParse(
        Environment.GetEnvironmentVariable("ATOI_HIDE_INSIDE"),
        CultureInfo.InvariantCulture, out var v) ? v : 2.0;

    /// <summary>
    /// 袖口（体の中心から横に離れた縁の塊）で使う縁の基準（cm）。
    /// </summary>
    static readonly double CuffMarginCm = double.TryParse(
        Environment.GetEnvironmentVariable("ATOI_HIDE_CUFFMARGIN"),
        CultureInfo.InvariantCulture, out var c) ? c : 2.0;

    /// <summary>体の中心から横にこれ以上離れた縁の塊を袖口と見る。</summary>
    const double CuffLateralCm = 15.0;

    /// <summary>診断用メッセージ。ATOI_DEBUG_BODYVERT に挙げた頂点の判定を残す。</summary>
    public static readonly ConcurrentBag<string> Debug = new();

    /// <summary>
    /// 服に隠れる素体の三角形の印と数。
    /// <see cref="HiddenTriangle"/> だけを素体に返し、<see cref="Hidden"/> と <see cref="Total"/> はメモに出す数。
    /// </summary>
    public sealed record Result(
        bool[] HiddenTriangle,
        int Hidden,
        int Total,
        string Note);

    /// <param name="body">着させる素体の頂点</param>
    /// <param name="bodyIndices">素体の面（3 頂点ずつ）</param>
    /// <param name="garment">着させた布の頂点</param>
    /// <param name="garmentTriangles">布の面（頂点番号 3 つずつ）</param>
    /// <param name="maxGapCm">布の面まで測る距離の上限</param>
    /// <param name="edgeMarginCm">布の縁から何 cm 以上内側を隠すか</param>
    /// <param name="notEdge">縁として扱わない布の頂点</param>
    /// <param name="neckMarginCm">横にない縁の塊のうち一番高い塊で使う縁の基準</param>
    public static Result Find(Vec3[] body, uint[] bodyIndices, Vec3[] garment, int[][] garmentTriangles,
        double maxGapCm = 8.0, double edgeMarginCm = 5.0, IReadOnlySet<int>? notEdge = null,
        double? neckMarginCm = null)
    {

        // 着せた布の縁の線：出ている（面が 1 つしかない）辺の頂点
        var count = new Dictionary<(int, int), int>();
        // Each edge key stores the smaller index first, so two triangles that share an edge in
        // opposite winding add to the same count.
        foreach (var t in garmentTriangles)
            for (int k = 0; k < 3; k++)
            {
                int a = t[k], b = t[(k + 1) % 3];
                var key = a < b ? (a, b) : (b, a);
                count[key] = count.GetValueOrDefault(key) + 1;
            }
        // An edge counted once lies on the open border, while a seam shared by two triangles
        // counts 2 and is dropped. The vertices are deduplicated because each border vertex
        // touches two border edges.
        var edge = count.Where(e => e.Value == 1).SelectMany(e => new[] { e.Key.Item1, e.Key.Item2 })
            .Distinct().Where(v => notEdge is null || !notEdge.Contains(v)).ToArray();

        // 縁の頂点ごとの基準の上乗せ：縁の塊ごとに、袖口と首まわりは基準を下げる。
        var edgeMargin = new Dictionary<int, double>();
        // The loops are only needed when some margin is below edgeMarginCm. A null neckMarginCm
        // compares false, so in that case only the cuff margin can enable this block.
        if (CuffMarginCm < edgeMarginCm || neckMarginCm < edgeMarginCm)
        if (edge.Length > 0)
        {
            // 縁の頂点を出ている辺でつなげて、つながりの塊に分ける
            var parent = edge.ToDictionary(v => v, v => v);
            // Union-find root lookup with path halving: each step points x at its grandparent,
            // which keeps later lookups short.
            int Root(int x)
            {
                while (parent[x] != x) { parent[x] = parent[parent[x]]; x = parent[x]; }
                return x;
            }
            foreach (var p in count.Where(e => e.Value == 1))
            {
                // Both ends are checked because a border vertex removed through notEdge has no
                // entry in parent, and the indexer would throw for it.
                if (parent.ContainsKey(p.Key.Item1) && parent.ContainsKey(p.Key.Item2))
                {
                    var a = Root(p.Key.Item1); var b = Root(p.Key.Item2);
                    if (a != b) parent[a] = b;
                }
            }
            // The body's mean X is the centre line. A loop whose mean X is at least CuffLateralCm
            // away, for example 20 cm off centre, counts as a cuff.
            double avgX = body.Average(p => p.X);
            IGrouping<int, int>? chestGroup = null;
            double chestBestZ = double.MinValue;
            foreach (var group in edge.GroupBy(Root))
            {
                // 体の中心から横に離れた塊は袖口
                if (Math.Abs(group.Average(b => garment[b].X) - avgX) >= CuffLateralCm)
                {
                    // The cuff margin applies only when it is smaller than edgeMarginCm. Lateral
                    // loops never take part in the neck choice either way.
                    if (CuffMarginCm < edgeMarginCm)
                        foreach (var v in group) edgeMargin[v] = edgeMarginCm - CuffMarginCm; // 基準 5 cm と差し引いて縁の基準に足す
                }
                else
                {
                    // Height is read from Y. Among the loops that are not lateral, the one with
                    // the largest mean Y wins, and chestBestZ starts at MinValue so the first loop
                    // always replaces it.
                    double z = group.Average(b => garment[b].Y);
                    if (z > chestBestZ) { chestBestZ = z; chestGroup = group; }
                }
            }
            // 横にない塊のうち一番高い塊は、縁の基準を neckMarginCm まで下げる。
            if (neckMarginCm < edgeMarginCm && chestGroup is { } chest)
                foreach (var v in chest) edgeMargin[v] = edgeMarginCm - neckMarginCm.Value;
        }

        // 布の各頂点から一番近い縁の頂点までの距離（基準の上乗せ込み）。
        var gapCm = new double[garment.Length];
        var gapEdge = new int[garment.Length];
        // Every garment vertex is compared with every edge vertex, so the cost grows with garment
        // size times border size.
        for (int n = 0; n < garment.Length; n++)
        {
            double bestCm = double.MaxValue;
            int bestEdge = -1;
            foreach (var e in edge)
            {
                var d = garment[n] - garment[e];
                // 縁の頂点までの直線距離に、その縁の基準の上乗せを足す
                var cm = Math.Sqrt(d.Dot(d)) + edgeMargin.GetValueOrDefault(e);
                if (cm < bestCm) { bestCm = cm; bestEdge = e; }
            }
            // 縁が一つも取れないときは、どこも縁から遠いと見る
            gapCm[n] = edge.Length > 0 ? bestCm : double.MaxValue;
            // bestEdge stays -1 when there are no edges, and the trace output checks for this
            // before indexing garment.
            gapEdge[n] = bestEdge;
        }

        // 布の面の探索用の格子と、素体の頂点の法線
        var garmentIndices = garmentTriangles.SelectMany(t => t.Select(i => (uint)i)).ToArray();
        var garmentSkin = new MeshSurfaceGrid(garment, garmentIndices);
        // These normals come from the body mesh and are indexed by body vertex in the outward test
        // below.
        var garmentNormals = GarmentPenetrationMeter.VertexNormals(body, bodyIndices);

        // 隠れる頂点：布に maxGapCm 以内かつ布の縁から十分内側にある頂点
        var hiddenVertex = new bool[body.Length];
        int hiddenVertices = 0;
        // Comma-separated body vertex numbers to trace into Debug. A missing variable gives an
        // empty set, and an entry that is not an integer makes int.Parse throw.
        var debugSet = (Environment.GetEnvironmentVariable("ATOI_DEBUG_BODYVERT") ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToHashSet();
        for (int n = 0; n < body.Length; n++)
        {
            var p = body[n];
            // before holds the barycentric weights of the closest point in triangle tri, and a
            // negative tri means no triangle was found.
            garmentSkin.ClosestPoint(p, maxGapCm, out var tri, out var before, out var cm);
            // 一番近い面が maxGapCm を超えている → 布から離れている
            if (tri < 0 || cm > maxGapCm) { if (debugSet.Contains(n)) Debug.Add($"#{n} 布まで {(tri < 0 ? "なし" : cm.ToString("0.00"))}→隠れない"); continue; }

            // 最寄りの布の点での縁までの距離を重心座標で補間する
            int gaTri = (int)garmentIndices[tri * 3];
            int gbTri = (int)garmentIndices[tri * 3 + 1];
            int gcTri = (int)garmentIndices[tri * 3 + 2];
            // For example, weights 0.5, 0.25 and 0.25 over corner distances 4, 8 and 8 cm give 6
            // cm, which passes a 5 cm margin.
            double edgeCm = gapCm[gaTri] * before.X + gapCm[gbTri] * before.Y + gapCm[gcTri] * before.Z;
            var closest = new Vec3(
                garment[gaTri].X * before.X + garment[gbTri].X * before.Y + garment[gcTri].X * before.Z,
                garment[gaTri].Y * before.X + garment[gbTri].Y * before.Y + garment[gcTri].Y * before.Z,
                garment[gaTri].Z * before.X + garment[gbTri].Z * before.Y + garment[gcTri].Z * before.Z);
            if (debugSet.Contains(n))
                Debug.Add($"#{n} 布まで {cm:0.00}・縁まで {edgeCm:0.00}（布 #{gaTri} の最寄りの縁 #{gapEdge[gaTri]}{(gapEdge[gaTri] >= 0 ? $" x{garment[gapEdge[gaTri]].X:0.0} y{garment[gapEdge[gaTri]].Y:0.0} z{garment[gapEdge[gaTri]].Z:0.0}" : "")}）・外側 {(closest - p).Dot(garmentNormals[n]):0.00}・最寄りの布の点 y{closest.Y:0.0}");

            // 縁までの距離が基準に満たない頂点は隠さない
            if (edgeCm < edgeMarginCm) continue;
            // 布が素体の法線で見て許容より内側にある = 体が布の外に出ているので隠さない
            if ((closest - p).Dot(garmentNormals[n]) < -InsideToleranceCm) continue;
            hiddenVertex[n] = true;
            hiddenVertices++;
        }

        // 三角形の全部が隠れている
        var hiddenTriangle = new bool[bodyIndices.Length / 3];
        int hiddenTriangles = 0;
        {
            // Trace output only: lists every triangle that touches a traced vertex, with the state
            // of its three corners. It does not change the result.
            foreach (var n in debugSet)
                for (int t = 0; t < bodyIndices.Length / 3; t++)
                    if (bodyIndices[t * 3] == n || bodyIndices[t * 3 + 1] == n || bodyIndices[t * 3 + 2] == n)
                        Debug.Add($"#{n} の三角形 {t}：" + string.Join("・", Enumerable.Range(0, 3)
                            .Select(k => $"#{bodyIndices[t * 3 + k]} {(hiddenVertex[(int)bodyIndices[t * 3 + k]] ? "隠れる" : "隠れない")}")));
            // A triangle is hidden only when all three of its corners are, so triangles straddling
            // the border stay visible.
            for (int t = 0; t < bodyIndices.Length / 3; t++)
                if (hiddenVertex[(int)bodyIndices[t * 3]] && hiddenVertex[(int)bodyIndices[t * 3 + 1]] && hiddenVertex[(int)bodyIndices[t * 3 + 2]])
                { hiddenTriangle[t] = true; hiddenTriangles++; }
        }

        // The total is bodyIndices.Length / 3, so leftover indices beyond a multiple of three are
        // ignored.
        var note = $"服の下の肌を外す: 三角形 {hiddenTriangles}/{bodyIndices.Length / 3}" +
                   $"（隠れる頂点 {hiddenVertices}、布の縁 {edge.Length} 点から {edgeMarginCm:F1}cm 以上内側、布まで {maxGapCm:F1}cm 以内）";
        return new Result(hiddenTriangle, hiddenTriangles, bodyIndices.Length / 3, note);
    }
}
