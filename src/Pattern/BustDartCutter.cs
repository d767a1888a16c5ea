/*
 * Cuts one slit per body side (positive X, then negative X) into a panel mesh. It duplicates the
 * vertices along a path from a boundary vertex to an interior tip and moves the triangles on one
 * side of that path onto the copies. The path comes from an already inserted dart line that ends
 * on that side; otherwise a Dijkstra search runs between an estimated mouth on the boundary and an
 * estimated apex inside. Both sides read the same directed-edge map built from the input
 * triangles, so all triangle rewrites are queued and applied only after both sides are done. A
 * failure on one side is reported as a warning, never thrown, and leaves that side uncut.
 */
namespace NorroRia.Pattern;

/// <summary>
/// バストの切り込みダーツ。脇の縁からダーツ先端（胸の内部）まで、
/// パネルの内部を通る経路に沿ってメッシュを切り開く。
/// </summary>
/// <remarks>
/// 経路はパーツ本体に挿入済みのダーツ線を優先し、無ければ辺の長さに
/// 始点と終点を結ぶ弦からの距離を重み付けして加えた最短経路で求める。
/// </remarks>
public static class BustDartCutter
{
    /// <summary>経路上の頂点を複製し、経路の片側の三角形を複製頂点へ付け替えてメッシュを切り開く</summary>
    /// <param name="underarmZ">脇の高さ（localZ）。ダーツの大きさはここから測る
    /// （乳首は位置が決まっていないのでアンカーにならない）</param>
    /// <param name="dartLines">
    /// パーツ本体に<b>すでに組み込まれているダーツ側辺</b>（頂点ID列）。
    /// 指定した辺から始まる経路だけをダーツとして切る。未指定の場合は従来どおり
    /// 測地線の経路探索で推定する（ダーツが残らなかった旧データの救済）
    /// </param>
    public static BustDartResult Apply(GarmentPanelGeometry panel, BustDartSpec spec,
        double underarmZ, IReadOnlyList<int[]>? dartLines = null)
    {
        // Work on copies so the input panel is never modified. New vertices are appended after the
        // original count, so original indices stay valid throughout.
        var vertices = panel.Vertices.ToList();
        var physics = panel.LocalToPhysics.ToList();
        var triangles = panel.Triangles.Select(t => (int[])t.Clone()).ToArray();

        var boundary = BoundaryVertices(triangles);
        var adjacency = BuildAdjacency(triangles, vertices.Count);

        // 有向辺→その辺を持つ三角形
        var directed = new Dictionary<(int, int), int>(triangles.Length * 3);
        // With consistent winding, each directed edge belongs to exactly one triangle. A repeat is
        // counted and reported, and the first triangle keeps the map entry.
        int duplicateEdges = 0;
        for (int ti = 0; ti < triangles.Length; ti++)
            for (int k = 0; k < 3; k++)
                if (!directed.TryAdd((triangles[ti][k], triangles[ti][(k + 1) % 3]), ti))
                    duplicateEdges++;
        var warnings = new List<string>();
        if (duplicateEdges > 0) warnings.Add($"巻き方向の重複{duplicateEdges}件");

        // Both targets are measured downward from the underarm height in local Z.
        double apexZ = underarmZ - spec.ApexBelowUnderarmM;
        double mouthZ = underarmZ - spec.MouthBelowUnderarmM;

        // physicsId→局所ID（挿入済みダーツ線の頂点IDを引くのに使う）
        var toLocal = new Dictionary<int, int>(panel.LocalToPhysics.Length);
        // TryAdd keeps the first local index when two local vertices share a physics id.
        for (int i = 0; i < panel.LocalToPhysics.Length; i++) toLocal.TryAdd(panel.LocalToPhysics[i], i);

        var cuts = new List<BustDartCut>(2);
        var replacements = new List<(int Tri, int OldVertex, int NewVertex)>();

        // 1 selects vertices with positive X (labelled right in warnings) and -1 those with
        // negative X; a vertex with X exactly 0 belongs to neither side.
        foreach (var side in new[] { 1, -1 })
        {
            int[]? path = null;

            // 第一候補: 挿入済みの辺（パーツ本体に組み込まれているダーツ）
            var inserted = TakeInsertedLine(dartLines, toLocal, vertices, side);
            // When an inserted line is found, the estimated apex and mouth are not computed for
            // this side.
            if (inserted != null) path = inserted;

            // 第二候補: 辺が無かった旧データ。始点/終点を推定して測地線から求める
            if (path == null)
            {
                int apex = FindApex(vertices, boundary, side * spec.ApexFromCenterM, apexZ, side);
                int mouth = FindMouth(vertices, boundary, mouthZ, side);
                if (apex < 0 || mouth < 0)
                {
                    warnings.Add((side > 0 ? "右" : "左") + ": 始点/終点が見つからず切らなかった");
                    continue;
                }
                path = ShortestPath(vertices, adjacency, boundary, mouth, apex);
            }

            if (path == null || path.Length < 2)
            {
                warnings.Add((side > 0 ? "右" : "左") + ": 脇線からダーツ先端へ内部を通る経路が無く切らなかった");
                continue;
            }

            int vA = path[0];
            int vB = path[^1];

            // 断ち位置の複製（先端の頂点は共有したまま）
            var dup = new Dictionary<int, int>(path.Length);
            // The last path vertex, the tip, is not copied. The slit therefore closes at the tip,
            // and the two lips stay joined there.
            for (int i = 0; i < path.Length - 1; i++)
            {
                dup[path[i]] = vertices.Count;
                vertices.Add(vertices[path[i]]);
                physics.Add(physics[path[i]]);
            }

            // 経路の片側の三角形を複製頂点へ付け替える
            var pending = new List<(int Tri, int OldVertex, int NewVertex)>();
            // Requests go only into pending, so a failed side adds nothing to replacements.
            string? failed = CollectSideReplacements(triangles, directed, path, dup, pending,
                mirrored: side < 0);
            if (failed != null)
            {
                warnings.Add((side > 0 ? "右" : "左") + ": " + failed);
                // This side's copies are the last entries appended, so removing path.Length - 1
                // entries from the end undoes exactly them.
                for (int i = 0; i < path.Length - 1; i++) { vertices.RemoveAt(vertices.Count - 1); physics.RemoveAt(physics.Count - 1); }
                continue;
            }

            replacements.AddRange(pending);

            double length = 0;
            // Sums straight edge lengths along the original path vertices; the copies sit at the
            // same positions.
            for (int i = 1; i < path.Length; i++) length += (vertices[path[i]] - vertices[path[i - 1]]).Length();

            // The last array maps each path vertex to its copy, which now belongs to the cut-open
            // side; the tip maps to itself.
            cuts.Add(new BustDartCut(vA, vB, vertices[vA], vertices[vB], path.Length, length,
                path.ToArray(),
                path.Select(v => dup.TryGetValue(v, out var d) ? d : v).ToArray()));
        }

        // 三角形を書き換えるのは、経路の記録（複製）がすべて終わってから
        foreach (var (tri, oldV, newV) in replacements)
            for (int k = 0; k < 3; k++)
                if (triangles[tri][k] == oldV) triangles[tri][k] = newV;

        var patched = new GarmentPanelGeometry(panel.Id, physics.ToArray(), vertices.ToArray(), triangles);

        // Each completed cut adds n-1 vertices and n-1 edges but no triangles, so V - E + F is
        // unchanged. For example, a 4-vertex path adds 3 vertices and 3 edges, and a disc stays at
        // 1. A changed value shows that a cut did not open as a simple slit.
        warnings.Insert(0, $"切り込み{cuts.Count}本 頂点{panel.Vertices.Length}→{vertices.Count} " +
            $"オイラー標数 {EulerCharacteristic(panel.Vertices.Length, panel.Triangles)}→{EulerCharacteristic(vertices.Count, triangles)}" +
            "(円板なら1)");

        return new BustDartResult(patched, cuts, string.Join(" / ", warnings));
    }

    // ---------------- 経路の片側の付け替え ----------------

    /// <summary>
    /// 経路の各頂点（先端を除く）について、経路の片側にある三角形を集め、
    /// その頂点を複製頂点へ付け替える要求を積む。
    /// </summary>
    /// <param name="replacements">付け替え要求（三角形, 元の頂点, 複製頂点）の追加先</param>
    /// <param name="mirrored">左側で、経路の辺の向きを反対に見る場合はtrue</param>
    /// <returns>付け替えられなければ理由の文字列、できればnull</returns>
    private static string? CollectSideReplacements(
        int[][] triangles, Dictionary<(int, int), int> directed,
        int[] path, Dictionary<int, int> duplicates,
        List<(int Tri, int OldVertex, int NewVertex)> replacements, bool mirrored)
    {
        // Undirected path edges act as walls that the fan flood may not cross.
        var pathEdges = new HashSet<(int, int)>();
        for (int i = 1; i < path.Length; i++) pathEdges.Add(Normalize(path[i - 1], path[i]));

        for (int i = 0; i < path.Length - 1; i++)
        {
            int v = path[i];

            // 次の辺(v→path[i+1])と前の辺(path[i-1]→v)を、切る側から持つ三角形
            var seeds = new List<int>(2);
            // Under consistent winding, the triangle that owns a directed edge lies on one fixed
            // side of it. Reversing the edge for the left side takes the triangle on the opposite
            // side, mirroring the choice made on the right.
            var e = mirrored ? (path[i + 1], v) : (v, path[i + 1]);
            if (directed.TryGetValue(e, out var a)) seeds.Add(a);
            // The first vertex (the mouth) has no previous edge, so it is seeded from the next
            // edge only.
            if (i > 0)
            {
                var prev = mirrored ? (v, path[i - 1]) : (path[i - 1], v);
                if (directed.TryGetValue(prev, out var c)) seeds.Add(c);
            }
            // With no triangle owning the edge in the needed direction, there is no side to move,
            // so the whole side is abandoned.
            if (seeds.Count == 0) return $"頂点{v}で経路の辺に接する三角形が無い";

            var fan = FloodFan(triangles, directed, v, seeds[0], pathEdges);
            // Both seeds must fall in one fan around v. If the previous edge's triangle is
            // reachable only across a path edge, the two edges disagree about which side is being
            // cut.
            if (seeds.Count > 1 && !fan.Contains(seeds[1])) return $"頂点{v}で経路の左右が前後の辺で食い違った";

            int copy = duplicates[v];
            foreach (var t in fan) replacements.Add((t, v, copy));
        }
        return null;
    }

    /// <summary>
    /// 頂点vを囲む三角形のうち、経路の辺を越えずにseedから辿れるものを集める
    /// </summary>
    private static HashSet<int> FloodFan(int[][] triangles,
        Dictionary<(int, int), int> directed, int v, int seed,
        HashSet<(int, int)> pathEdges)
    {
        // Each triangle's two edges at v are crossed by looking up the triangle that owns the
        // reversed edge. The walk stops at path edges, and also at boundary edges, which have no
        // reversed owner.
        var set = new HashSet<int> { seed };
        var stack = new Stack<int>();
        stack.Push(seed);
        while (stack.Count > 0)
        {
            var ti = stack.Pop();
            var tri = triangles[ti];
            int k = Array.IndexOf(tri, v);
            if (k < 0) continue;
            foreach (var (ea, eb) in new[] { (v, tri[(k + 1) % 3]), (tri[(k + 2) % 3], v) })
            {
                if (pathEdges.Contains(Normalize(ea, eb))) continue; // 経路の辺は越えない
                if (!directed.TryGetValue((eb, ea), out var next)) continue;
                if (set.Add(next)) stack.Push(next);
            }
        }
        return set;
    }

    // ---------------- 挿入済みのダーツ線 ----------------

    /// <summary>
    /// パーツ本体に挿入済みのダーツ線のうち、終点が指定した側にあるものを
    /// 局所IDの列にして返す。無ければnull。
    /// </summary>
    private static int[]? TakeInsertedLine(IReadOnlyList<int[]>? dartLines,
        Dictionary<int, int> toLocal, List<Vec3> vertices, int side)
    {
        if (dartLines == null) return null;
        foreach (var line in dartLines)
        {
            if (line.Length < 2) continue;
            var local = new int[line.Length];
            bool ok = true;
            for (int i = 0; i < line.Length; i++)
            {
                if (!toLocal.TryGetValue(line[i], out local[i])) { ok = false; break; }
            }
            if (!ok) continue;
            // 終点が指定した側にある線だけを採る
            if (vertices[local[^1]].X * side <= 0) continue;
            return local;
        }
        return null;
    }

    // ---------------- 始点/終点 ----------------

    private static int FindApex(List<Vec3> vertices, HashSet<int> boundary,
        double targetX, double targetZ, int side)
    {
        // Picks the interior vertex on the given side with the smallest squared distance to
        // (targetX, targetZ) in the XZ plane, ignoring Y. Returns -1 if the side has no interior
        // vertex.
        int best = -1;
        double bestDist = double.MaxValue;
        for (int i = 0; i < vertices.Count; i++)
        {
            if (boundary.Contains(i)) continue;                 // 縁の頂点は除く
            if (vertices[i].X * side <= 0) continue;            // 同じ側だけ
            var dx = vertices[i].X - targetX;
            var dz = vertices[i].Z - targetZ;
            var d = dx * dx + dz * dz;
            if (d < bestDist) { bestDist = d; best = i; }
        }
        return best;
    }

    /// <summary>
    /// Among boundary vertices on the side whose Z lies within 0.02 of targetZ, picks the one with
    /// the largest |X|. For example, candidates at |X| 0.10 and 0.14 give the 0.14 one. If none is
    /// that close, it falls back to the vertex with the nearest Z, so it returns -1 only when the
    /// side has no boundary vertex.
    /// </summary>
    private static int FindMouth(List<Vec3> vertices, HashSet<int> boundary, double targetZ, int side)
    {
        int best = -1;
        double bestX = double.MinValue;
        double bestZ = double.MaxValue;
        int nearest = -1;
        foreach (var i in boundary)
        {
            if (vertices[i].X * side <= 0) continue;
            var dz = Math.Abs(vertices[i].Z - targetZ);             // 目標位置のそばだけ
            if (dz < bestZ) { bestZ = dz; nearest = i; }
            if (dz > 0.02) continue;

            var ax = Math.Abs(vertices[i].X);                       // 中心から最も遠い縁
            if (ax > bestX) { bestX = ax; best = i; }
        }
        return best >= 0 ? best : nearest;
    }

    // ---------------- 測地線 ----------------

    /// <summary>
    /// 縁をなぞらずに内部を通る経路として切り込みダーツを求める。
    /// 辺の長さに、始点と終点を結ぶ弦からの距離を重み付けして加えた費用で最短経路を探す。
    /// </summary>
    private static int[]? ShortestPath(List<Vec3> vertices, List<int>[] adjacency,
        HashSet<int> boundary, int from, int to)
    {
        var chordFrom = vertices[from];
        var chord = vertices[to] - chordFrom;
        // A zero-length chord has no direction, which also covers from == to.
        if (chord.Length() < 1e-9) return null;
        var chordDirection = chord.Normalized();

        // 始点と終点を結ぶ弦からの距離
        double OffChord(int o)
        {
            // Perpendicular distance from vertex o to the infinite line through the start along
            // the chord, found by removing the component along the chord direction.
            var d = vertices[o] - chordFrom;
            var along = d.Dot(chordDirection);
            var across = d - new Vec3(chordDirection.X * along,
                chordDirection.Y * along, chordDirection.Z * along);
            return across.Length();
        }

        var dist = new double[vertices.Count];
        var prev = new int[vertices.Count];
        Array.Fill(dist, double.MaxValue);
        Array.Fill(prev, -1);
        dist[from] = 0;

        var queue = new PriorityQueue<int, double>();
        queue.Enqueue(from, 0);

        while (queue.TryDequeue(out var u, out var d0))
        {
            // Skips queue entries whose vertex has been improved since they were queued.
            if (d0 > dist[u] + 1e-12) continue;
            // All costs are non-negative, so the target's distance is final once it is dequeued.
            if (u == to) break;
            foreach (var n in adjacency[u])
            {
                // Boundary vertices other than the target are never entered. The start lies on the
                // boundary but is only left, never entered.
                if (n != to && boundary.Contains(n)) continue; // 切り込みは端点以外をなぞらない
                // Example with the default weight 3: an edge of length 0.01 to a neighbour 0.005
                // off the chord costs 0.01 + 3 × 0.005 = 0.025. Paths that bow away from the chord
                // therefore cost more.
                var cost = (vertices[n] - vertices[u]).Length() + StraightnessWeight * OffChord(n);
                var nd = d0 + cost;
                if (nd >= dist[n]) continue;

                dist[n] = nd;
                prev[n] = u;
                queue.Enqueue(n, nd);
            }
        }

        // The target's predecessor stays -1 when the search never reached it.
        if (prev[to] < 0) return null;

        var path = new List<int>();
        // The walk ends at the start, whose predecessor is -1.
        for (int v = to; v >= 0; v = prev[v]) path.Add(v);
        path.Reverse();
        return path.ToArray();
    }

    // ---------------- 補助 ----------------

    private static HashSet<int> BoundaryVertices(int[][] triangles)
    {
        // An undirected edge used by exactly one triangle is a boundary edge, and both of its ends
        // count as boundary vertices.
        var edgeCount = new Dictionary<(int, int), int>();
        foreach (var tri in triangles)
            for (int k = 0; k < 3; k++)
            {
                var e = Normalize(tri[k], tri[(k + 1) % 3]);
                edgeCount[e] = edgeCount.TryGetValue(e, out var c) ? c + 1 : 1;
            }
        var set = new HashSet<int>();
        foreach (var kv in edgeCount)
            if (kv.Value == 1) { set.Add(kv.Key.Item1); set.Add(kv.Key.Item2); }
        return set;
    }

    /// <summary>
    /// 三角形の辺から、頂点ごとの隣接頂点リスト（無向、重複なし）を作る。
    /// </summary>
    private static List<int>[] BuildAdjacency(int[][] triangles, int vertexCount)
    {
        var adj = new List<int>[vertexCount];
        for (int i = 0; i < vertexCount; i++) adj[i] = new List<int>();
        var seen = new HashSet<(int, int)>();
        foreach (var tri in triangles)
            for (int k = 0; k < 3; k++)
            {
                var a = tri[k]; var b = tri[(k + 1) % 3];
                // Interior edges appear in two triangles; deduplicating them lists each neighbour
                // only once.
                if (!seen.Add(Normalize(a, b))) continue;
                adj[a].Add(b); adj[b].Add(a);
            }
        return adj;
    }

    private static int EulerCharacteristic(int vertexCount, int[][] triangles)
    {
        var edges = new HashSet<(int, int)>();
        foreach (var tri in triangles)
            for (int k = 0; k < 3; k++)
                edges.Add(Normalize(tri[k], tri[(k + 1) % 3]));
        // V - E + F, where V is the whole vertex count, including any vertex no triangle uses.
        return vertexCount - edges.Count + triangles.Length;
    }

    /// <summary>
    /// Orders the pair so that (a, b) and (b, a) give the same key.
    /// </summary>
    private static (int, int) Normalize(int a, int b) => a < b ? (a, b) : (b, a);

    /// <summary>経路を弦へ寄せる重み。弦からの距離に掛けて辺の費用に加える</summary>
    public static double StraightnessWeight = 3.0;
}
