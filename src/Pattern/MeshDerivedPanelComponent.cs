/*
 * Builds the T-shirt bodice pattern pieces from a body mesh. Base panels come from the
 * measurements, a garment mesh is assembled with or without sleeves, bust darts are inserted, and
 * the mesh is split into one or two front panels and a back panel. Each panel is flattened to UV,
 * and UV lengths are summed along the neckline edges, along the armhole edges on the X ≥ 0 side,
 * and along the neckline up to the lapel gorge point. Results are stored in the shared
 * PatternBuildContext under string keys for later components. Panel geometry uses local vertex
 * indices while the neckline and armhole sets use garment indices, so every lookup goes through
 * LocalToPhysics or its inverse map. MeshOrientation separately makes triangle winding agree
 * between neighbours and outward per connected component.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorroRia.Pattern;

/// <summary>
/// Tシャツの身頃を、採寸から作った衣服メッシュを展開して切り出す。
/// メッシュを身頃パネルに分け（<see cref="GarmentPanelSplitter"/>）、LSCM（<see cref="LscmSolver"/>）で
/// 平面へ伸ばして型紙片にする。襟ぐりと袖ぐりの前後の長さも量り、文脈へ置く。
/// </summary>
internal sealed class MeshDerivedPanelComponent : IPatternComponent
{
    public string Id => "front-back-panel-3d";

    /// <summary>
    /// Runs the whole pipeline once per call and returns every piece plus the darted garment. It
    /// throws InvalidOperationException when no back piece was produced or fewer pieces came back
    /// than panels were requested.
    /// </summary>
    public PatternBuildResult Build(BasicTorsoFile body, ResolvedParameters parameters, PatternBuildContext context)
    {
        var pp = TShirtPatternParamsAdapter.ToPatternParams(parameters);

        // まず採寸から素の形を作る。
        var built = PanelMeshBuilder.Build(body, pp);
        // The raw built panels and the converted parameters are stored before the garment is
        // assembled, so later components can read them by key whatever happens afterwards.
        context.Set("built", built);
        context.Set("params", pp);

        // 袖の有無に応じて衣服メッシュを組む。
        var atelierGarment = !pp.HasSleeves
            ? GarmentBuilder.BuildSleeveless(built, body, pp, pp.FrontOpeningWidthM)
            : GarmentBuilder.BuildTShirt(built, body, pp, null, null, null, pp.FrontOpeningWidthM);

        // The darted garment replaces the undarted one from here on, so the split, the neckline
        // and armhole sets, and the stored "garment.pattern_source" all refer to the mesh with
        // darts.
        var darted = DartLineInserter.Insert(atelierGarment, BustDartSpec.Resolve(parameters), pp);
        _ = darted.Diagnostics.Length;
        atelierGarment = darted.Garment;
        context.Set("garment.pattern_source", atelierGarment);

        // 3D展開でパネルを1枚ずつ伸ばす。
        LscmSolver.Configure(pp);
        var splitDart = BustDartSpec.Resolve(parameters);
        // A front opening whose half width is positive splits the front into left and right
        // panels, giving three panels instead of two; the final count check compares against this
        // array's length.
        var panelIds = FrontOpeningCutter.HalfWidthM(pp.FrontOpeningWidthM, pp.FrontOpeningLapM) > 0
            ? new[] { PanelId.FrontLeft, PanelId.FrontRight, PanelId.Back }
            : new[] { PanelId.Front, PanelId.Back };
        var panels = GarmentPanelSplitter.Split(atelierGarment, panelIds, splitDart, out var splitDiag);
        _ = splitDiag.Length;
        var pieces = new List<PatternPiece>(panels.Length);
        // Holds garment (physical) vertex indices, so a panel-local index must be mapped through
        // LocalToPhysics before it is looked up here.
        var neckSet = new HashSet<int>(atelierGarment.NeckBoundaryIndices);
        // Armhole edges are pairs of garment indices and are translated to panel-local indices per
        // panel by ToLocalMap.
        var armholeEdges = GarmentPanelSplitter.ArmholeSeamEdges(atelierGarment);
        PatternPiece? backPiece = null;
        // Front values are accumulated with += across FrontLeft and FrontRight, so with a split
        // front they hold the total of both halves; back values are assigned once from the single
        // back panel.
        double neckFrontLength = 0, neckBackLength = 0, armFront = 0, armBack = 0;
        double gorgeToneFront = 0;
        foreach (var panel in panels)
        {
            // The pin-plane X passed to the solver depends on the panel and the opening width and
            // lap, so each front half is solved with its own value.
            var uv = PanelUvSource.Solve(atelierGarment, panel.Id, panel.Vertices, panel.Triangles, panel.LocalToPhysics,
                FrontOpeningCutter.PinPlaneX(panel.Id, pp.FrontOpeningWidthM, pp.FrontOpeningLapM), out var uvLabel);

            // 診断用に、点のUVと3D位置を書き出す。
            string Show(string lbl, int q) => q >= 0
                ? $"{lbl}=v{panel.LocalToPhysics[q]} UV({uv.U[q]:F4},{uv.V[q]:F4}) 3D(X{panel.Vertices[q].X * 100:F1},Y{panel.Vertices[q].Y * 100:F1},Z{panel.Vertices[q].Z * 100:F1})"
                : $"{lbl}=なし";
            // Boundary edges are computed once per panel in local indices and reused by the
            // neckline measure, the diagnostic walk and the gorge measure.
            var bnd = BoundaryEdges(panel.Triangles);
            // Sums the UV lengths of boundary edges whose two ends both lie on the neckline; for
            // example, one edge from (0, 0) to (0.03, 0.04) adds 0.05.
            var rt = MeasureBoundary(panel, uv, bnd, neckSet);
            if (panel.Id == PanelId.Front || panel.Id == PanelId.FrontLeft || panel.Id == PanelId.FrontRight)
            {
                // 襟ぐり上でVが最小の点と最大の点。
                int topIdx = -1, botIdx = -1;
                // The loop is bounded by both arrays, so a UV result shorter than the vertex map
                // never indexes past its end.
                for (int q = 0; q < panel.LocalToPhysics.Length && q < uv.V.Length; q++)
                    if (neckSet.Contains(panel.LocalToPhysics[q]))
                    {
                        // topIdx ends on the neckline vertex with the smallest V and botIdx on the
                        // one with the largest; both stay -1 when the panel has no neckline
                        // vertex, and Show then prints the "none" label.
                        if (topIdx < 0 || uv.V[q] < uv.V[topIdx]) topIdx = q;
                        if (botIdx < 0 || uv.V[q] > uv.V[botIdx]) botIdx = q;
                    }
                string chainTxt = string.Empty;
                {
                    // Adjacency is built only from boundary edges with both ends on the neckline,
                    // so the walk below stays on the neck edge and cannot leave through interior
                    // edges.
                    var adj = new Dictionary<int, List<int>>();
                    foreach (var e in bnd)
                    {
                        if (!neckSet.Contains(panel.LocalToPhysics[e.a]) || !neckSet.Contains(panel.LocalToPhysics[e.b])) continue;
                        if (!adj.TryGetValue(e.a, out var la)) adj[e.a] = la = new();
                        la.Add(e.b);
                        if (!adj.TryGetValue(e.b, out var lb)) adj[e.b] = lb = new();
                        lb.Add(e.a);
                    }
                    var chain = new List<string>();
                    if (topIdx >= 0 && adj.ContainsKey(topIdx))
                    {
                        // The walk starts at the smallest-V point, never steps straight back to
                        // the previous vertex, and stops at the largest-V point, a dead end, or
                        // after 60 vertices; it only feeds the console output.
                        int cur = topIdx, prev = -1;
                        for (int safety = 0; safety < 60; safety++)
                        {
                            chain.Add($"v{panel.LocalToPhysics[cur]}(U{uv.U[cur]:F3},V{uv.V[cur]:F3}|X{panel.Vertices[cur].X * 100:F1},Z{panel.Vertices[cur].Z * 100:F1})");
                            if (cur == botIdx) break;
                            int nx = -1;
                            if (adj.TryGetValue(cur, out var nbs)) foreach (var m in nbs) if (m != prev) { nx = m; break; }
                            if (nx < 0) break;
                            prev = cur; cur = nx;
                        }
                    }
                    string uvSeen = $"[襟ぐりのUV両端] {panel.Id}: {Show("V最小", topIdx)} ／ {Show("V最大", botIdx)} ／ {chainTxt}"
                        + "\n    [境界の並び 22→肩先] " + string.Join(" ", chain);
                    System.Console.WriteLine("  " + uvSeen);
                    // 襟ぐりの27までの長さを前のパネルだけで量る。
                    {
                        // The gorge length is computed for every front panel and summed, so a
                        // split front adds the left and right lapel lengths; a panel without a
                        // lapel adds 0.
                        double gg = NeckToGorgeUvLength(panel, uv, bnd, neckSet, atelierGarment.Lapels, built, out var wh);
                        gorgeToneFront += gg;
                        if (atelierGarment.Lapels.Length > 0)
                            System.Console.WriteLine($"  {panel.Id} 襟ぐりを27まで測った: {gg * 100:F2}cm（{wh}）");
                    }
                }
            }

            // The chain runs from the lower-Z end of the armhole to the higher-Z end and is stored
            // in the piece under the "armhole" key.
            int[] armChain = ArmholeChain(panel, armholeEdges);
            double armLen = ArmholeUvLength(panel, uv, armholeEdges);

            var (id, label) = PieceNaming(panel.Id);
            // The piece reuses the panel's vertex and triangle arrays together with the solved U
            // and V arrays, indexed by the same local vertex numbers.
            var piece = new PatternPiece(id, label,
                panel.Vertices, panel.Triangles, uv.U, uv.V,
                new Dictionary<string, int[]>(StringComparer.Ordinal) { ["armhole"] = armChain },
                BuildSnpAnchors(panel, uv, built, neckSet));

            pieces.Add(piece);
            // Each piece is also stored in the context under its id ("front", "front_left",
            // "front_right" or "back").
            context.Set(id, piece);
            if (panel.Id == PanelId.Back) { backPiece = piece; neckBackLength = rt; armBack = armLen; }
            else { neckFrontLength += rt; armFront += armLen; }
        }
        // Both checks are needed: a missing back panel and a short panel list each mean the split
        // did not produce the requested set.
        if (backPiece is null || pieces.Count != panelIds.Length)
            throw new InvalidOperationException(
                $"3Dメッシュから身頃を切り出せませんでした（要求{panelIds.Length}枚・取得{pieces.Count}枚）。");

        // Lengths are in UV units; the diagnostics print them multiplied by 100 as centimetres, so
        // they are in metres.
        context.Set("armhole.front_length", armFront);
        context.Set("armhole.back_length", armBack);
        context.Set("neckline.front_length", neckFrontLength);
        context.Set("neckline.back_length", neckBackLength);
        context.Set("neckline.front_to_gorge_length", gorgeToneFront);
        return new PatternBuildResult(pieces) { Garment = atelierGarment };
    }

    /// <summary>
    /// パネルIDから型紙片のIDと名前を決める。
    /// </summary>
    private static (string id, string label) PieceNaming(PanelId id) => id switch
    {
        PanelId.Front => ("front", "前身頃"),
        PanelId.FrontLeft => ("front_left", "左前身頃"),
        PanelId.FrontRight => ("front_right", "右前身頃"),
        PanelId.Back => ("back", "後ろ見頃"),
        _ => throw new InvalidOperationException($"身頃の型紙に対応しないパネルです: {id}"),
    };

    /// <summary>
    /// パネルの境界辺。三角形1枚だけに属する辺を境界とする。
    /// </summary>
    private static List<(int a, int b)> BoundaryEdges(int[][] triangles)
    {
        // Each undirected edge is counted under the key (smaller, larger), so the two directions
        // of the same edge share one counter.
        var edgeCount = new Dictionary<(int, int), int>();
        foreach (var tri in triangles)
            for (int k = 0; k < 3; k++)
            {
                int a = tri[k], b = tri[(k + 1) % 3];
                var key = a < b ? (a, b) : (b, a);
                // For triangles [0,1,2] and [2,1,3], edge (1,2) is counted twice and is interior,
                // while (0,1), (0,2), (1,3) and (2,3) are counted once and are returned as the
                // boundary.
                edgeCount[key] = edgeCount.TryGetValue(key, out int n) ? n + 1 : 1;
            }
        // The returned edges keep the normalized (smaller, larger) order, not the winding
        // direction, and their order follows dictionary enumeration.
        return edgeCount.Where(kv => kv.Value == 1).Select(kv => kv.Key).ToList();
    }

    /// <summary>
    /// 肩先側の襟ぐりの端から27（ラペルのゴージ点）まで、襟ぐりの境界をたどったUV上の長さ。
    /// たどれないときやラペルが無いときは0を返し、理由を <paramref name="why"/> に書く。
    /// </summary>
    private static double NeckToGorgeUvLength(GarmentPanelGeometry panel, LscmResult uv,
        List<(int a, int b)> boundary, HashSet<int> neckLoop, LapelShape[] lapels, BuiltPanels built,
        out string why)
    {
        why = string.Empty;
        // Every early return sets why and returns 0, so callers can always add the result without
        // checking it.
        if (lapels.Length == 0) { why = "ラペルが無い"; return 0.0; }
        // このパネルに付くラペル。
        var lapel = System.Array.Find(lapels, x => x.HostPanel == panel.Id);
        if (lapel == null) { why = $"このパネルのラペルが無い（{string.Join(",", lapels.Select(x => x.HostPanel))}）"; return 0.0; }
        var gorge = lapel.GorgePoint;
        // A gorge point at the origin is treated as unset.
        if (gorge.X == 0 && gorge.Y == 0 && gorge.Z == 0) { why = "27が空"; return 0.0; }

        // 襟ぐりの境界辺から隣接を集める。
        var adj = new Dictionary<int, List<int>>();
        foreach (var e in boundary)
        {
            if (!neckLoop.Contains(panel.LocalToPhysics[e.a]) || !neckLoop.Contains(panel.LocalToPhysics[e.b])) continue;
            if (!adj.TryGetValue(e.a, out var la)) adj[e.a] = la = new();
            la.Add(e.b);
            if (!adj.TryGetValue(e.b, out var lb)) adj[e.b] = lb = new();
            lb.Add(e.a);
        }
        // Fewer than two neckline boundary vertices leave no edge to walk along.
        if (adj.Count < 2) { why = "襟ぐりの境界が取れない"; return 0.0; }

        // FrontRight measures from the +NeckEdgeX end of the neckline and every other panel from
        // the −NeckEdgeX end.
        double half = panel.Id == PanelId.FrontRight ? built.NeckEdgeX : -built.NeckEdgeX;

        // 肩先は、襟ぐりの端（X=half, Z=NeckEdgeZ）にXZで最も近い点。
        int snp = -1;
        double bestSnp = double.MaxValue;
        foreach (int v in adj.Keys)
        {
            var q = panel.Vertices[v];
            // Distance is squared and taken in the XZ plane only, so Y plays no part in choosing
            // the start point.
            double d = (q.X - half) * (q.X - half) + (q.Z - built.NeckEdgeZ) * (q.Z - built.NeckEdgeZ);
            if (d < bestSnp) { bestSnp = d; snp = v; }
        }
        // 終点は27。襟ぐりの端から6cm下までの範囲で最も低い点。
        double coreZ = built.NeckEdgeZ - 0.06;
        // The end is the lowest neckline vertex no more than 6 cm below NeckEdgeZ; with NeckEdgeZ
        // 1.40 and vertices at Z 1.38, 1.35 and 1.30, coreZ is 1.34, 1.30 is excluded, and 1.35 is
        // chosen.
        int end = -1;
        {
            double bestE = double.MaxValue;
            foreach (int v in adj.Keys)
            {
                var q = panel.Vertices[v];
                if (q.Z < coreZ || q.Z >= bestE) continue;
                bestE = q.Z; end = v;
            }
        }
        // A walk needs distinct start and end vertices; snp and end being the same vertex is also
        // reported as a failure.
        if (snp < 0 || end < 0 || snp == end) { why = $"肩先/襟ぐりの終点が取れない snp={snp} end={end}"; return 0.0; }

        // 肩先の隣の点ごとに境界をたどり、27に着いた道のうち最短のものを取る。
        double uvSpan = -1;
        // Each neighbour of the start is tried as the first step, so both directions around the
        // neckline are walked; if one reaches the end in 0.12 and the other returns -1, the result
        // is 0.12.
        foreach (int from in adj[snp])
        {
            double a = WalkToEnd(from);
            if (a >= 0 && (uvSpan < 0 || a < uvSpan)) uvSpan = a;
        }
        why = uvSpan > 0
            ? $"襟ぐりの点{adj.Count} 肩先(X{panel.Vertices[snp].X * 100:F1},Z{panel.Vertices[snp].Z * 100:F1})"
              + $"→27(X{panel.Vertices[end].X * 100:F1},Z{panel.Vertices[end].Z * 100:F1})"
              + $" 27との距離{(panel.Vertices[end] - gorge).Length() * 100:F2}cm"
            : $"たどり着けない（襟ぐりの点{adj.Count}）";
        // A span of exactly 0 is reported the same way as an unreachable end.
        return uvSpan > 0 ? uvSpan : 0.0;

        double WalkToEnd(int from)
        {
            // Seeding seen with the start stops the walk from circling the neckline back to where
            // it began; it ends at the target, at a dead end, or after 5000 steps.
            var seen = new HashSet<int> { snp };
            int cur = snp, prev = -1, node = from;
            double total = 0.0;
            for (int safety = 0; safety < 5000 && node >= 0; safety++)
            {
                // Each step's UV length is added before the target test, so the total includes the
                // final edge into the end vertex.
                total += Math.Sqrt((uv.U[cur] - uv.U[node]) * (uv.U[cur] - uv.U[node]) + (uv.V[cur] - uv.V[node]) * (uv.V[cur] - uv.V[node]));
                prev = cur; cur = node;
                seen.Add(cur);
                if (cur == end) return total;
                node = -1;
                if (!adj.TryGetValue(cur, out var nbs)) break;
                foreach (var m in nbs) if (m != prev && !seen.Contains(m)) { node = m; break; }
            }
            return -1.0;
        }
    }

    /// <summary>
    /// 両端が指定した頂点集合に入る境界辺の、UV上の長さの和。
    /// </summary>
    private static double MeasureBoundary(GarmentPanelGeometry panel, LscmResult uv, List<(int a, int b)> boundary,
        HashSet<int> physicsSet)
    {
        double len = 0;
        foreach (var (a, b) in boundary)
        {
            // Both endpoints must be in the set; an edge with only one neckline end adds nothing.
            if (!physicsSet.Contains(panel.LocalToPhysics[a]) || !physicsSet.Contains(panel.LocalToPhysics[b])) continue;
            len += Math.Sqrt((uv.U[a] - uv.U[b]) * (uv.U[a] - uv.U[b]) + (uv.V[a] - uv.V[b]) * (uv.V[a] - uv.V[b]));
        }
        return len;
    }

    /// <summary>
    /// パネルのX≥0側にある袖ぐり辺の、UV上の長さの和。
    /// </summary>
    private static double ArmholeUvLength(GarmentPanelGeometry panel, LscmResult uv,
        HashSet<(int, int)> armholeEdges)
    {
        var local = ToLocalMap(panel);
        double len = 0;
        foreach (var (va, vb) in armholeEdges)
        {
            // Armhole edges with an endpoint outside this panel are skipped, so each panel sums
            // only its own portion.
            if (!local.TryGetValue(va, out int a) || !local.TryGetValue(vb, out int b)) continue;
            // Side is decided by the edge midpoint: ends at X 0.01 and −0.03 give −0.01 and are
            // skipped, while a midpoint of exactly 0 is kept.
            if (0.5 * (panel.Vertices[a].X + panel.Vertices[b].X) < 0) continue;
            len += Math.Sqrt((uv.U[a] - uv.U[b]) * (uv.U[a] - uv.U[b]) + (uv.V[a] - uv.V[b]) * (uv.V[a] - uv.V[b]));
        }
        return len;
    }

    private static Dictionary<int, int> ToLocalMap(GarmentPanelGeometry panel)
    {
        var local = new Dictionary<int, int>(panel.LocalToPhysics.Length);
        for (int i = 0; i < panel.LocalToPhysics.Length; i++)
            local.TryAdd(panel.LocalToPhysics[i], i);
        return local;
    }

    /// <summary>
    /// パネルのX≥0側の袖ぐり辺を、端点から順にたどった鎖のローカル頂点ID。
    /// 始点のZが終点のZより大きければ向きを逆にする。
    /// </summary>
    private static int[] ArmholeChain(GarmentPanelGeometry panel, HashSet<(int, int)> armholeEdges)
    {
        var local = ToLocalMap(panel);
        var adj = new Dictionary<int, List<int>>();
        foreach (var (va, vb) in armholeEdges)
        {
            if (!local.TryGetValue(va, out int a) || !local.TryGetValue(vb, out int b)) continue;
            if (0.5 * (panel.Vertices[a].X + panel.Vertices[b].X) < 0) continue;
            if (!adj.TryGetValue(a, out var la)) adj[a] = la = new();
            la.Add(b);
            if (!adj.TryGetValue(b, out var lb)) adj[b] = lb = new();
            lb.Add(a);
        }
        // Fewer than two vertices on the X ≥ 0 side means there is no edge to chain, and an empty
        // array is returned.
        if (adj.Count < 2) return Array.Empty<int>();

        // The chain starts at a vertex with one neighbour. With no such vertex, FirstOrDefault
        // yields key 0; that is used when 0 is in the graph, and otherwise the lowest-Z vertex is
        // the start.
        int end = adj.FirstOrDefault(kv => kv.Value.Count == 1).Key;
        if (!adj.ContainsKey(end))
            end = adj.Keys.OrderBy(i => panel.Vertices[i].Z).First();

        var chain = new List<int> { end };
        var seen = new HashSet<int> { end };
        int cur = end;
        while (adj.ContainsKey(cur))
        {
            int next = -1;
            foreach (int nb in adj[cur])
                if (seen.Add(nb)) { next = nb; break; }
            if (next < 0) break;
            chain.Add(next);
            cur = next;
        }
        // With start Z 1.20 and end Z 1.05 the chain is reversed, so it always runs from lower Z
        // to higher Z.
        if (chain.Count >= 2 && panel.Vertices[chain[0]].Z > panel.Vertices[chain[^1]].Z)
            chain.Reverse();
        return chain.ToArray();
    }

    /// <summary>
    /// 形を合わせる基準の印のUV位置。襟ぐりの両端（X=∓NeckEdgeX, Z=NeckEdgeZ）に最も近い点と、
    /// 襟ぐり上で中心線（X=0）に最も近い点を返す。
    /// </summary>
    private static Dictionary<string, (double u, double v)> BuildSnpAnchors(GarmentPanelGeometry panel,
        LscmResult uv, BuiltPanels built, HashSet<int> neckLoop)
    {
        // Searches all panel vertices, not only neckline ones, for the one nearest in XZ to
        // (targetX, NeckEdgeZ).
        int Nearest(double targetX)
        {
            int best = 0;
            double bd = double.MaxValue;
            for (int q = 0; q < panel.Vertices.Length; q++)
            {
                var v = panel.Vertices[q];
                var d = (v.X - targetX) * (v.X - targetX) + (v.Z - built.NeckEdgeZ) * (v.Z - built.NeckEdgeZ);
                if (d < bd) { bd = d; best = q; }
            }
            return best;
        }
        // The −NeckEdgeX end becomes "leftShoulder" and the +NeckEdgeX end "rightShoulder", both
        // as UV positions.
        var p1 = Nearest(-built.NeckEdgeX);
        var p2 = Nearest(built.NeckEdgeX);
        var anchors = new Dictionary<string, (double u, double v)>(StringComparer.Ordinal)
        {
            ["leftShoulder"] = (uv.U[p1], uv.V[p1]),
            ["rightShoulder"] = (uv.U[p2], uv.V[p2]),
        };
        // The neck centre is the neckline vertex with the smallest |X|; when the panel has no
        // neckline vertex, the "neckCenter" anchor is left out.
        int n = -1;
        double best = double.MaxValue;
        for (int q = 0; q < panel.Vertices.Length; q++)
        {
            if (!neckLoop.Contains(panel.LocalToPhysics[q])) continue;
            double d = Math.Abs(panel.Vertices[q].X);
            if (d < best) { best = d; n = q; }
        }
        if (n >= 0) anchors["neckCenter"] = (uv.U[n], uv.V[n]);
        return anchors;
    }
}

/// <summary>
/// Stateless helpers that work on index triangles and reorder vertices only, never adding or
/// removing triangles.
/// </summary>
public static class MeshOrientation
{
    /// <summary>
    /// 三角形の向きを、辺を共有する隣どうしでそろえ、連結成分ごとに符号付き体積が正（外向き）に
    /// なるよう裏返す。並べ直した三角形と診断文字列を返す。
    /// </summary>
    public static (int[][] tris, string diag) Orient(
        System.Collections.Generic.IReadOnlyList<Vec3> vertices,
        System.Collections.Generic.IReadOnlyList<int[]> triangles)
    {
        var T = triangles.Count;
        var o = new int[T][];
        // Each triangle is cloned, so the swaps below leave the caller's arrays untouched and the
        // final count can compare against the input.
        for (int t = 0; t < T; t++) o[t] = (int[])triangles[t].Clone();
        if (T == 0) return (o, "[MeshOrientation] 三角形がありません。");

        // 辺 → 共有する三角形
        var edgeTris = new Dictionary<(int, int), System.Collections.Generic.List<int>>();
        for (int t = 0; t < T; t++)
        {
            var tri = o[t];
            for (int k = 0; k < 3; k++)
            {
                int a = tri[k], b = tri[(k + 1) % 3];
                // Degenerate edges with both ends equal are skipped, both here and in the search,
                // so they never link triangles.
                if (a == b) continue;
                var key = a < b ? (a, b) : (b, a);
                if (!edgeTris.TryGetValue(key, out var l)) edgeTris[key] = l = new(2);
                l.Add(t);
            }
        }

        var comp = new int[T];
        for (int i = 0; i < T; i++) comp[i] = -1;
        int nComp = 0, swaps = 0, blocked = 0;
        var queue = new System.Collections.Generic.Queue<int>();
        // A breadth-first search from each unvisited seed gives every triangle a component id and
        // fixes neighbours to match the winding of the triangle they were reached from.
        for (int seed = 0; seed < T; seed++)
        {
            if (comp[seed] >= 0) continue;
            int cid = nComp++;
            comp[seed] = cid;
            queue.Enqueue(seed);
            while (queue.Count > 0)
            {
                int cur = queue.Dequeue();
                var tri = o[cur];
                for (int k = 0; k < 3; k++)
                {
                    int a = tri[k], b = tri[(k + 1) % 3];
                    if (a == b) continue;
                    var key = a < b ? (a, b) : (b, a);
                    // Swap only reorders a triangle's vertices, so its edge keys still match the
                    // map built above.
                    foreach (int nb in edgeTris[key])
                    {
                        if (nb == cur) continue;
                        if (comp[nb] >= 0)
                        {
                            // 向きが合わない辺は、穴が開いているか非多様体
                            if (Ori(o[nb], a, b)) blocked++;
                            continue;
                        }
                        // 隣が同じ向きで辺(a,b)を持つなら向きが逆なので裏返す。
                        if (Ori(o[nb], a, b)) { Swap(o[nb]); swaps++; }
                        comp[nb] = cid;
                        queue.Enqueue(nb);
                    }
                }
            }
        }

        // 成分ごとに体積（頂点の重心中心）の符号で外向き（+）へ
        var center = new Vec3(vertices.Average(v => v.X), vertices.Average(v => v.Y), vertices.Average(v => v.Z));
        var vol = new double[nComp];
        for (int t = 0; t < T; t++)
        {
            var tri = o[t];
            // Sums the signed tetrahedron volume from the centroid to each triangle,
            // (v0−c)·((v1−c)×(v2−c))/6; a closed, outward-wound component sums to a positive
            // value.
            vol[comp[t]] += (vertices[tri[0]] - center).Dot((vertices[tri[1]] - center).Cross(vertices[tri[2]] - center)) / 6.0;
        }
        int inverted = 0;
        var invComp = new System.Collections.Generic.List<int>();
        for (int c = 0; c < nComp; c++)
        {
            // Only negative volumes are flipped, so a component whose volume is exactly zero keeps
            // its winding.
            if (vol[c] >= 0) continue;
            invComp.Add(c);
            for (int t = 0; t < T; t++) if (comp[t] == c) { Swap(o[t]); inverted++; }
        }

        // 元と並びが変わった三角形を数える。
        int rotated = 0;
        // Compares positions 1 and 2 with the input; a triangle swapped twice matches again and is
        // not counted.
        for (int t = 0; t < T; t++)
            if (o[t][1] != triangles[t][1] || o[t][2] != triangles[t][2]) rotated++;

        var diag = $"[MeshOrientation] 三角形{T} 連結成分{nComp} / " +
                   $"入れ替えた三角形{rotated}（位相をそろえるため{swaps}、外向きへ合わせるため{inverted}）" +
                   (invComp.Count > 0 ? $"、成分ごと裏返した{invComp.Count}件" : "") +
                   (blocked > 0 ? $"、**位相的にそろえられない辺{blocked}件**（非多様体かメビウス帯）" : "");
        return (o, diag);
    }

    /// <summary>
    /// True when the triangle, read cyclically, goes from a directly to b.
    /// </summary>
    internal static bool Ori(int[] tri, int a, int b)
    {
        for (int k = 0; k < 3; k++)
            if (tri[k] == a && tri[(k + 1) % 3] == b) return true;
        return false;
    }

    /// <summary>
    /// Exchanges the second and third vertex, reversing the winding while keeping the first vertex
    /// in place.
    /// </summary>
    internal static void Swap(int[] tri) { var t = tri[1]; tri[1] = tri[2]; tri[2] = t; }
}
