/*
 * Cuts a lapel wedge out of each front panel of a triangle mesh by working in that panel's
 * flattened pattern (UV) plane. Apply copies one panel's triangles into a local mesh and flattens
 * it with LscmSolver. It then finds the break point 22, point ① and point A in UV, enlarges the
 * purple triangle about ① into a cut triangle, subtracts that from every triangle with Subtract
 * and KeepSide, and re-triangulates what is left with EarClip. New cut points are welded to nearby
 * vertices through a 1 µm grid key or appended to verts. Removed triangles leave tris and panels
 * together, and Compact finally renumbers every vertex, so every returned index set is remapped to
 * match. Diagnostics go to the console and the diagnostics string, and SVG previews are written
 * when an environment variable names a path.
 */
namespace NorroRia.Pattern;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// 前身頃の型紙にラペルを作図する。返り止まり(22)・①・折り返した点Aで作る紫の三角形を
/// ①から広げた三角形で前身頃のメッシュを切り抜き、残った部分を三角形に割り直す。
/// </summary>
public static class LapelDraft
{
    /// <summary>返り止まり(22)から①へ向かう返り線の上で、ラペルの先端を出す位置の割合。</summary>
    public const double PeakFraction = 0.787;
    /// <summary>基準の前丈でのラペル幅（m）。</summary>
    public const double DrcosLapelWidthM = 0.0844;
    /// <summary>ラペル幅の基準になる前丈（m）。ラペル幅は前丈に比例させる。</summary>
    public const double DrcosNpToHemM = 0.691;
    /// <summary>切り口の点を既存の頂点に寄せる距離（m）。</summary>
    public const double SnapM = 0.001;
    /// <summary>22を脇の頂点へ寄せる距離、および短辺とみなす長さ（m）。</summary>
    public const double RollSnapM = 0.003;

    /// <summary>
    /// ラペルを作る。前身頃（左右）ごとに型紙へ展開し、紫の三角形を広げた三角形で
    /// メッシュを切り、切り口を三角形に割り直して tris / panels に戻す。
    /// </summary>
    public static LapelShape[] Apply(List<Vec3> verts, List<int[]> tris, List<PanelId> panels,
        (double X, double Z) rollTopLeft, (double X, double Z) rollBottomLeft, double frontHeightM,
        double frontOpeningWidthM, double lapM, PatternParams parameters,
        out HashSet<int> rollEdgeVertices, out int[] remap,
        out Dictionary<PanelId, Dictionary<int, (double U, double V)>> panelUv, out string diagnostics)
    {
        // One entry per panel, joined at the end. An empty list means neither panel was drafted.
        var diag = new List<string>();
        var shapes = new List<LapelShape>();
        // Holds global indices from before compaction. The out parameter is reassigned to the
        // remapped set after both panels are done.
        var rollEdge = new HashSet<int>();
        rollEdgeVertices = rollEdge;
        var uvByPanel = new Dictionary<PanelId, Dictionary<int, (double U, double V)>>();
        panelUv = uvByPanel;
        // Starts as the identity only so the out parameter is assigned. It is replaced by the map
        // from Compact after both panels.
        remap = Identity(verts.Count);
        // ラペル幅は前丈に比例させる
        var lapelWidth = DrcosLapelWidthM * Math.Max(0.01, frontHeightM) / DrcosNpToHemM;

        // The solver gets the pattern parameters once, before either panel is solved.
        LscmSolver.Configure(parameters);
        // The left panel uses the roll-line X as given. The right panel negates it with sgn = -1,
        // so one set of left-side inputs serves both panels.
        foreach (var (id, sgn) in new[] { (PanelId.FrontLeft, +1.0), (PanelId.FrontRight, -1.0) })
        {
            // localOf maps a global vertex to its local index and lv holds local positions. lt
            // holds the local triangles, and srcTri holds each local triangle's index in tris, so
            // a cut triangle can later be removed from the global lists.
            var localOf = new Dictionary<int, int>();
            var lv = new List<Vec3>();
            var lt = new List<int[]>();
            var srcTri = new List<int>();
            for (var ti = 0; ti < tris.Count; ti++)
                if (panels[ti] == id)
                {
                    var gt = tris[ti];
                    var loc = new int[3];
                    for (var k = 0; k < 3; k++)
                    {
                        // A global vertex gets a local index the first time it is met, so vertices
                        // shared by triangles stay shared in the local mesh.
                        if (!localOf.TryGetValue(gt[k], out var l)) { l = lv.Count; localOf[gt[k]] = l; lv.Add(verts[gt[k]]); }
                        loc[k] = l;
                    }
                    lt.Add(loc); srcTri.Add(ti);
                }
            // Panels with fewer than 16 triangles are reported and skipped, and their triangles
            // stay as they are.
            if (lt.Count < 16) { diag.Add($"{id}: 三角形が少なく展開できず({lt.Count})"); continue; }
            var toGlobal = new int[lv.Count];
            // Inverse of localOf: turns a local index back into a global one.
            foreach (var kv in localOf) toGlobal[kv.Value] = kv.Key;
            LscmResult uv;
            try
            {
                // The flattening is pinned with what FrontOpeningCutter.PinPlaneX gives for this
                // panel, opening width and lap.
                uv = LscmSolver.Solve(lv.ToArray(), lt.ToArray(), FrontOpeningCutter.PinPlaneX(id, frontOpeningWidthM, lapM));
            }
            catch (Exception ex)
            {
                // Any exception skips only this panel. The other panel is still processed.
                diag.Add($"{id}: 展開に失敗({ex.GetType().Name})");
                continue;
            }

            // 3Dの面積と型紙の面積の比 = 型紙の尺度（面積なので平方根）
            double area3 = 0, area2 = 0;
            foreach (var a in lt)
            {
                // Half the length of the cross product of two edges is the triangle's 3D area.
                var p0 = lv[a[0]]; var ab = lv[a[1]] - p0; var ac = lv[a[2]] - p0;
                var cx = ab.Y * ac.Z - ab.Z * ac.Y; var cy = ab.Z * ac.X - ab.X * ac.Z; var cz = ab.X * ac.Y - ab.Y * ac.X;
                area3 += 0.5 * Math.Sqrt(cx * cx + cy * cy + cz * cz);
                // Half the absolute 2D cross product (shoelace) gives the same triangle's area in
                // UV.
                area2 += 0.5 * Math.Abs((uv.U[a[1]] - uv.U[a[0]]) * (uv.V[a[2]] - uv.V[a[0]]) - (uv.U[a[2]] - uv.U[a[0]]) * (uv.V[a[1]] - uv.V[a[0]]));
            }
            // scale converts metres to UV units. If the UV areas sum to 4 times the 3D areas,
            // scale is 2, and a 3 mm tolerance becomes 0.006 UV units. A zero 3D area falls back
            // to 1.
            var scale = area3 > 1e-12 ? Math.Sqrt(area2 / area3) : 1.0;

            // ToUv places the roll-line ends by X and Z only, since Y is 0 and useY is false. For
            // the right panel, X is negated.
            var p22 = ToUv(lv, lt, uv, new Vec3(sgn * rollBottomLeft.X, 0, rollBottomLeft.Z), false);   // 返り止まり
            var pTop = ToUv(lv, lt, uv, new Vec3(sgn * rollTopLeft.X, 0, rollTopLeft.Z), false);         // 肩先

            // 肩先に最も近い頂点
            var topIdx = -1; var topD2 = double.MaxValue;
            // Nearest local vertex to the shoulder point, measured in the XZ plane only.
            for (var i = 0; i < lv.Count; i++)
            {
                var dx = lv[i].X - sgn * rollTopLeft.X; var dz = lv[i].Z - rollTopLeft.Z;
                var d2 = dx * dx + dz * dz;
                if (d2 < topD2) { topD2 = d2; topIdx = i; }
            }

            // 肩先から外形を中心側へ歩き、返り線(22→肩先)から離れる手前の点を①とする
            var npIdx = -1; double npDist = 0, nextDist = 0;
            if (topIdx >= 0)
            {
                // Maps each vertex to its neighbours along edges used by exactly one triangle,
                // that is, the panel outline.
                var boundary = BoundaryNeighbours(EdgeCounts(lt));
                var rollDir = pTop - p22;
                var rollLen = rollDir.Length;
                // Perpendicular distance in UV from a vertex to the line through 22 and the
                // shoulder point. A roll line of zero length gives 0.
                double DistFromRoll(int local)
                {
                    if (rollLen < 1e-12) return 0;
                    var r = new P2(uv.U[local], uv.V[local]) - p22;
                    return Math.Abs(r.U * rollDir.V - r.V * rollDir.U) / rollLen;
                }
                // 5 mm expressed in UV units.
                var tol = 0.005 * scale;
                var prev = topIdx; var cur = -1;
                // The first step goes to the outline neighbour with the smallest |X|, which is the
                // one nearest the centre front.
                if (boundary.TryGetValue(topIdx, out var firstNbs))
                {
                    var bestX = double.MaxValue;
                    foreach (var nb in firstNbs)
                        if (Math.Abs(lv[nb].X) < bestX) { bestX = Math.Abs(lv[nb].X); cur = nb; }
                }
                npIdx = topIdx;
                // Each step moves to the neighbour it did not come from. The walk stops at the
                // first vertex farther than tol from the roll line, after 60 steps, or at a dead
                // end. The last vertex within tol becomes ①. Example with tol 0.005: distances
                // 0.001, 0.003 and 0.008 make the second vertex ①, and nextDist becomes 0.008.
                for (var step = 0; step < 60 && cur >= 0; step++)
                {
                    var d = DistFromRoll(cur);
                    if (d > tol) { nextDist = d; break; }
                    npIdx = cur; npDist = d;
                    var next = -1;
                    if (boundary.TryGetValue(cur, out var nbs))
                        foreach (var nb in nbs) if (nb != prev) { next = nb; break; }
                    prev = cur; cur = next;
                }
            }
            // Falls back to the shoulder point when no vertex was chosen.
            var pNp = npIdx >= 0 ? new P2(uv.U[npIdx], uv.V[npIdx]) : pTop;
            var topNote = npIdx < 0
                ? "★①が取れず肩先を使った"
                : $"①(X{lv[npIdx].X * 100:F1},Z{lv[npIdx].Z * 100:F1}／返り線から{npDist / scale * 100:F2}cm、次の点は{nextDist / scale * 100:F2}cm)";

            // 22のすぐ脇に頂点があればそこへ寄せる
            var snapNote = string.Empty;
            // Search radius is 3 mm in UV. snapD shrinks as closer vertices are found, so the
            // nearest one wins. ① is excluded so the roll line cannot collapse.
            var snapIdx = -1; var snapD = RollSnapM * scale;
            for (var i = 0; i < lv.Count; i++)
            {
                if (i == npIdx) continue;
                var d = (new P2(uv.U[i], uv.V[i]) - p22).Length;
                if (d < snapD) { snapD = d; snapIdx = i; }
            }
            if (snapIdx >= 0)
            {
                snapNote = $"／22を{snapD / scale * 1000:F1}mm脇の頂点(X{lv[snapIdx].X * 100:F1},Z{lv[snapIdx].Z * 100:F1})へ寄せた";
                // Moving 22 onto an existing vertex lets the cut start exactly there instead of
                // creating a sliver beside it.
                p22 = new P2(uv.U[snapIdx], uv.V[snapIdx]);
            }

            // Runs from 22 to ①. The peak, the roll-line test and the cut scaling are all measured
            // along it.
            var axis = pNp - p22;
            var axisLen = axis.Length;
            // 22 and ① coincide, so no direction exists and the panel is skipped.
            if (axisLen < 1e-9) { diag.Add($"{id}: 返り止まりと肩先が同じ点"); continue; }

            // 返り線の法線は、22の5cm上で3cm外側へ出た点の側へ向ける
            var normal = new P2(axis.V / axisLen, -axis.U / axisLen);
            // The lapel peak sits 78.7% of the way from 22 to ①.
            var peak = p22 + axis * PeakFraction;
            // frac is the share of the roll line's Z span that 5 cm represents, and xAt
            // interpolates the roll-line X at that height. Example: top Z 0.45 and bottom Z 0.20
            // give frac 0.2.
            var frac = 0.05 / Math.Max(1e-9, rollTopLeft.Z - rollBottomLeft.Z);
            var xAt = rollBottomLeft.X + (rollTopLeft.X - rollBottomLeft.X) * frac;
            var probe = ToUv(lv, lt, uv, new Vec3(sgn * (xAt + 0.03), 0, rollBottomLeft.Z + 0.05), false);
            // A negative dot product means the probe lies on the other side, so the normal is
            // reversed to point toward it.
            if ((probe.U - p22.U) * normal.U + (probe.V - p22.V) * normal.V < 0) normal *= -1;
            // The lapel width is converted from metres to UV units before A is offset from the
            // peak.
            var pA = peak + normal * (lapelWidth * scale);
            var purple = new[] { p22, pA, pNp };

            // 紫の三角形を①を中心に広げ、くさびに入る頂点が収まる大きさ（5%増し）で切る
            var kCut = 1.0;
            // Each vertex is written relative to ① in the basis (eA, e22) by Cramer's rule. Here
            // wa and w22 are its coefficients on those edges.
            var eA = pA - pNp; var e22 = p22 - pNp;
            var det = eA.U * e22.V - eA.V * e22.U;
            if (Math.Abs(det) > 1e-300)
                for (var i = 0; i < lv.Count; i++)
                {
                    var r = new P2(uv.U[i], uv.V[i]) - pNp;
                    var wa = (r.U * e22.V - r.V * e22.U) / det;
                    var w22 = (eA.U * r.V - eA.V * r.U) / det;
                    // A vertex in the wedge at ① (both coefficients non-negative) with wa + w22 >
                    // 1 lies beyond the 22–A side. kCut grows to the largest such sum so every
                    // wedge vertex falls inside the scaled triangle. Example: wa 0.6 and w22 0.7
                    // give 1.3, and then 1.365 after the margin.
                    if (wa >= 0 && w22 >= 0) kCut = Math.Max(kCut, wa + w22);
                }
            // Adds a 5% margin and never goes below the purple triangle itself.
            kCut = Math.Max(1, kCut * 1.05);
            // ① stays fixed while the corners at 22 and A are pushed outward by kCut.
            var cutTri = new[] { pNp + (p22 - pNp) * kCut, pNp + (pA - pNp) * kCut, pNp };

            var removed = new HashSet<int>();
            var added = new List<int[]>();
            var weld = new Dictionary<(long, long, long), int>();
            // Every panel vertex is registered under its global index, so a cut point landing on
            // an existing position reuses that vertex instead of duplicating it.
            for (var i = 0; i < lv.Count; i++) WeldPut(weld, lv[i], toGlobal[i]);
            int erased = 0, cutCount = 0, degenerateCount = 0;
            var keptTris = new List<(double, double)[]>();
            var uvOut = new Dictionary<int, (double U, double V)>();
            var rollPts = new List<Vec3>();
            var seenEdges = new HashSet<(int, int)>();
            var cutEdges = new List<(Pt A, Pt B)>();
            // SnapM converted to UV units.
            var snapUv = SnapM * scale;

            // Existing vertices keep their index. New points are welded to a registered vertex or
            // appended to verts.
            int GlobalOf(Pt q) => q.Global >= 0 ? q.Global : WeldGet(weld, verts, q.P);
            // True when the point is within snapUv of the 22–① line and its projection lies
            // between 22 and kCut times the axis.
            bool OnRollLine(P2 q)
            {
                var r = q - p22;
                var s = (r.U * axis.U + r.V * axis.V) / (axisLen * axisLen);
                return Math.Abs(r.U * axis.V - r.V * axis.U) / axisLen <= snapUv && s >= -1e-9 && s <= kCut + 1e-9;
            }
            // Labels vertices that were not in the panel before the cut as new.
            string VertexLabel(int g) => $"v{g}{(localOf.ContainsKey(g) ? "" : "(新)")}(X{verts[g].X * 100:F1},Z{verts[g].Z * 100:F1})";
            // Classifies a cut point for the short-edge report: an existing vertex, a corner of
            // the cut triangle, or the nearest side of the purple triangle.
            string EdgeKind(Pt q)
            {
                if (q.Global >= 0 && localOf.ContainsKey(q.Global)) return "既存";
                // Mask 0 means the point lies strictly inside the source triangle, which only a
                // corner of the cut triangle can do.
                if (q.Mask == 0) return "紫の頂点";
                double Dist(P2 from, P2 to)
                {
                    var seg = to - from; var rel = q.Uv - from;
                    var s = Math.Clamp((rel.U * seg.U + rel.V * seg.V) / Math.Max(1e-300, seg.U * seg.U + seg.V * seg.V), 0.0, 1.0);
                    return (rel - seg * s).Length;
                }
                // On a tie the roll line is chosen first, then the gorge side.
                var toRoll = Dist(p22, pNp); var toGorge = Dist(pA, pNp); var toEdge = Dist(p22, pA);
                var min = Math.Min(toRoll, Math.Min(toGorge, toEdge));
                return min == toRoll ? "返り線" : min == toGorge ? "ゴージ辺" : "22–A辺";
            }

            for (var fi = 0; fi < lt.Count; fi++)
            {
                var src = lt[fi];
                var tri = new Pt[3];
                for (var k = 0; k < 3; k++)
                    tri[k] = new Pt(new P2(uv.U[src[k]], uv.V[src[k]]), toGlobal[src[k]], lv[src[k]], 0);
                var pieces = Subtract(tri, cutTri, snapUv, RollSnapM * scale, out var wholeInside, out var untouched, out var flipped, out var degenerate);
                if (degenerate) degenerateCount++;
                // A triangle with no overlap, or one Subtract could not resolve, is kept exactly
                // as it was and is not removed from tris.
                if (untouched)
                {
                    for (var k = 0; k < 3; k++) uvOut[tri[k].Global] = (tri[k].Uv.U, tri[k].Uv.V);
                    keptTris.Add(new[] { (tri[0].Uv.U, tri[0].Uv.V), (tri[1].Uv.U, tri[1].Uv.V), (tri[2].Uv.U, tri[2].Uv.V) });
                    continue;
                }
                // Every overlapping triangle is removed from the global lists and replaced only by
                // the pieces left over.
                removed.Add(srcTri[fi]);
                if (wholeInside) { erased++; continue; }
                cutCount++;
                foreach (var piece in pieces)
                {
                    // Resolving ids here may append new vertices to verts.
                    var ids = piece.Select(GlobalOf).ToArray();
                    for (var h = 0; h < ids.Length; h++) uvOut[ids[h]] = (piece[h].Uv.U, piece[h].Uv.V);
                    // Roll-line points are stored as positions and turned into indices only after
                    // tris has been rewritten.
                    foreach (var q in piece) if (OnRollLine(q.Uv)) rollPts.Add(q.P);
                    foreach (var ear in EarClip(piece))
                    {
                        int ga = ids[ear[0]], gb = ids[ear[1]], gc = ids[ear[2]];
                        // Skips ears that collapse after welding merges two of their corners, or
                        // that have almost no area.
                        if (ga == gb || gb == gc || gc == ga || Math.Abs(Side(piece[ear[0]].Uv, piece[ear[1]].Uv, piece[ear[2]].Uv)) < 1e-18) continue;
                        keptTris.Add(new[] { (piece[ear[0]].Uv.U, piece[ear[0]].Uv.V), (piece[ear[1]].Uv.U, piece[ear[1]].Uv.V), (piece[ear[2]].Uv.U, piece[ear[2]].Uv.V) });
                        // Pieces are counter-clockwise in UV. flipped puts back the source
                        // triangle's winding.
                        added.Add(flipped ? new[] { ga, gc, gb } : new[] { ga, gb, gc });
                        for (var h = 0; h < 3; h++)
                        {
                            int u0 = ids[ear[h]], u1 = ids[ear[(h + 1) % 3]];
                            // Each undirected edge is recorded once, so shared piece edges are not
                            // counted twice.
                            if (seenEdges.Add(u0 < u1 ? (u0, u1) : (u1, u0)))
                                cutEdges.Add((piece[ear[h]], piece[ear[(h + 1) % 3]]));
                        }
                    }
                }
            }
            if (degenerateCount > 0)
                Console.WriteLine($"  ★{id}: 紫との交わりが退化していて切らなかった三角形 {degenerateCount}枚");

            // Measure receives the kept triangles and the purple triangle, both in the UV from
            // before the cut, together with scale. Its result is printed.
            Console.WriteLine("  **紫の中に残った三角形（判定の座標系＝切る前の型紙）**: " +
                LapelGuideCheck.Measure(id, keptTris, new (double, double)[] { (pA.U, pA.V), (p22.U, p22.V), (pNp.U, pNp.V) }, scale, out _));

            // 切り口にできた短い辺を種類ごとに数える
            var shortTol = RollSnapM * scale;
            var kinds = new Dictionary<string, int>();
            var samples = new List<(double Mm, string Text)>();
            foreach (var (ea, eb) in cutEdges)
            {
                var len = (ea.Uv - eb.Uv).Length;
                if (len >= shortTol) continue;
                var ka = EdgeKind(ea); var kb = EdgeKind(eb);
                // The pair of kinds is ordered so that A–B and B–A are counted under one key.
                var kindKey = string.CompareOrdinal(ka, kb) <= 0 ? ka + "–" + kb : kb + "–" + ka;
                kinds[kindKey] = kinds.TryGetValue(kindKey, out var cnt) ? cnt + 1 : 1;
                var mid = (ea.Uv + eb.Uv) * 0.5;
                var from22 = (mid - p22).Length / scale * 100;
                var fromNp = (mid - pNp).Length / scale * 100;
                // Lengths are reported in mm (divided by scale, times 1000), and distances from 22
                // and ① in cm.
                samples.Add((len / scale * 1000, $"{len / scale * 1000:F2}mm {kindKey} 22から{from22:F1}cm ①から{fromNp:F1}cm"));
            }
            var originalShort = 0;
            var seenOrig = new HashSet<(int, int)>();
            foreach (var a in lt)
                for (var k = 0; k < 3; k++)
                {
                    int va = a[k], vb = a[(k + 1) % 3];
                    // For comparison, short edges of the panel before the cut are counted from 3D
                    // lengths in metres.
                    if (seenOrig.Add(va < vb ? (va, vb) : (vb, va)) && (lv[va] - lv[vb]).Length() < RollSnapM) originalShort++;
                }
            Console.WriteLine($"  **{id} 切り口の短辺(<3mm) {samples.Count}本**（切る前の前身頃にもともと{originalShort}本）: " +
                string.Join(" ", kinds.OrderByDescending(kv => kv.Value).Select(kv => $"{kv.Key}={kv.Value}")) +
                " ｜ 例: " + string.Join(" / ", samples.OrderBy(r => r.Mm).Take(12).Select(r => r.Text)));

            // Removing the highest indices first keeps the lower indices valid, and removing from
            // both lists keeps tris and panels aligned.
            foreach (var ti in removed.OrderByDescending(x => x)) { tris.RemoveAt(ti); panels.RemoveAt(ti); }
            foreach (var t in added) { tris.Add(t); panels.Add(id); }
            // Welding resolves each stored position to the vertex registered at it. Roll points
            // that cannot be resolved are dropped.
            foreach (var p in rollPts)
            {
                var g = WeldGet(weld, verts, p);
                if (g >= 0) rollEdge.Add(g);
            }

            // 切ったあとに小さな穴（外形の短い輪）が残っていないか調べる
            var afterEdges = EdgeCounts(tris.Where((_, index) => panels[index] == id));
            var afterAdj = BoundaryNeighbours(afterEdges);
            var visited = new HashSet<int>();
            var holes = new List<string>();
            // Each connected group of outline vertices is one loop. Loops of up to 4 vertices are
            // reported as holes.
            foreach (var start in afterAdj.Keys)
            {
                if (!visited.Add(start)) continue;
                var comp = new List<int> { start };
                var stack = new Stack<int>();
                stack.Push(start);
                while (stack.Count > 0)
                    foreach (var nb in afterAdj[stack.Pop()])
                        if (visited.Add(nb)) { comp.Add(nb); stack.Push(nb); }
                if (comp.Count > 4) continue;
                var existing = comp.Where(localOf.ContainsKey).ToList();
                var note = string.Empty;
                // Inside a small loop, an edge between two vertices from before the cut that is
                // still used by only one triangle is reported as uncut, a T-junction.
                if (existing.Count >= 2)
                    for (var x = 0; x < existing.Count; x++)
                        for (var y = x + 1; y < existing.Count; y++)
                        {
                            var pair = existing[x] < existing[y] ? (existing[x], existing[y]) : (existing[y], existing[x]);
                            if (afterEdges.TryGetValue(pair, out var c) && c == 1)
                                note += $" 辺v{existing[x]}–v{existing[y]}は切られずに残っている(T字)";
                        }
                holes.Add($"{comp.Count}点[{string.Join(" ", comp.Select(VertexLabel))}]{note}");
            }
            if (holes.Count > 0)
                Console.WriteLine($"  ★{id} 切ったあとの穴 {holes.Count}個: " + string.Join(" ／ ", holes));

            // 肩先から外形を中心側へ歩いた襟ぐりの鎖（切る前の型紙）
            var origAdj = BoundaryNeighbours(EdgeCounts(lt));
            var chain = new List<int>();
            if (topIdx >= 0 && origAdj.ContainsKey(topIdx))
            {
                var walk = -1; var bestX = double.MaxValue;
                foreach (var nb in origAdj[topIdx])
                    if (Math.Abs(lv[nb].X) < bestX) { bestX = Math.Abs(lv[nb].X); walk = nb; }
                var prevV = topIdx;
                chain.Add(topIdx);
                // Walks from the shoulder vertex toward the centre while |X| does not grow (with
                // 1e-9 slack), for at most 200 steps.
                for (var step = 0; step < 200 && walk >= 0; step++)
                {
                    if (Math.Abs(lv[walk].X) > Math.Abs(lv[prevV].X) + 1e-9) break;
                    chain.Add(walk);
                    var next = -1;
                    if (origAdj.TryGetValue(walk, out var nbs))
                        foreach (var nb in nbs) if (nb != prevV) { next = nb; break; }
                    prevV = walk; walk = next;
                }
            }
            // The sign of the cut triangle's winding makes the inside test work for either
            // orientation, with the boundary counting as inside.
            var cutSgn = Math.Sign(Side(cutTri[0], cutTri[1], cutTri[2]));
            var chainNotes = new List<string>();
            foreach (var v in chain)
            {
                var pv = new P2(uv.U[v], uv.V[v]);
                var inside = Side(cutTri[0], cutTri[1], pv) * cutSgn >= 0 && Side(cutTri[1], cutTri[2], pv) * cutSgn >= 0 && Side(cutTri[2], cutTri[0], pv) * cutSgn >= 0;
                // The sign tells which side of the 22–① line each chain vertex lies on.
                var side = Side(p22, pNp, pv);
                chainNotes.Add($"(X{lv[v].X * 100:F1},Z{lv[v].Z * 100:F1}){(inside ? "★紫の中" : "外")}/返り線の側{(side >= 0 ? "+" : "-")}");
            }
            Console.WriteLine($"  **{id} 襟ぐりの鎖**: " + string.Join(" ", chainNotes));
            // The SVG is written only when this environment variable is set to a non-empty path.
            var svgPath = Environment.GetEnvironmentVariable("BENCH_LAPELSVG");
            if (!string.IsNullOrEmpty(svgPath))
                WriteDraftSvg(svgPath, id, lv, lt, uv, purple, cutTri, p22, pNp, chain);

            // Chain length is summed in 3D metres. The surviving length counts only segments whose
            // two ends are still used by this panel's triangles.
            var chainLen = 0.0;
            for (var k = 1; k < chain.Count; k++) chainLen += (lv[chain[k]] - lv[chain[k - 1]]).Length();
            var stillUsed = new HashSet<int>();
            for (var ti = 0; ti < tris.Count; ti++)
                if (panels[ti] == id)
                    foreach (var g in tris[ti]) stillUsed.Add(g);
            var alive = chain.Count(v => stillUsed.Contains(toGlobal[v]));
            var aliveLen = 0.0;
            for (var k = 1; k < chain.Count; k++)
                if (stillUsed.Contains(toGlobal[chain[k]]) && stillUsed.Contains(toGlobal[chain[k - 1]]))
                    aliveLen += (lv[chain[k]] - lv[chain[k - 1]]).Length();

            // A folded over the roll line: pA reflected across the line through 22 and ①.
            var tipUv = Mirror(pA, p22, pNp);
            var breakPt = ToWorld(lv, lt, uv, p22);
            var gorgePt = ToWorld(lv, lt, uv, pNp);
            var tipPt = ToWorld(lv, lt, uv, tipUv);
            // Panel vertices lying under the folded lapel triangle (22, folded A, ①), converted to
            // global indices.
            var sources = VerticesInTriangle(lv, uv, new[] { p22, tipUv, pNp }).Select(v => toGlobal[v]).ToArray();
            // The shape carries no geometry of its own, only its three 3D points and the source
            // vertices.
            shapes.Add(new LapelShape(id, Array.Empty<Vec3>(), Array.Empty<int[]>(), sources) { BreakPoint = breakPt, GorgePoint = gorgePt, TipPoint = tipPt });
            // Holds UV only for the global indices written while this panel was processed.
            uvByPanel[id] = uvOut;
            diag.Add($"{id}: 紫で消した{erased}枚・切った{cutCount}枚（消す三角形は紫の{kCut:F2}倍）／返り線の上端{topNote} ／**襟ぐり（肩先から歩いた鎖） {chain.Count}点{chainLen * 100:F2}cm" +
                     $" → 生存{alive}点{aliveLen * 100:F2}cm**" +
                     $" ／ラペル幅{lapelWidth * 100:F2}cm" +
                     $"（型紙の尺度{scale:F3}）／22(X{breakPt.X * 100:F1},Z{breakPt.Z * 100:F1})" +
                     $" NP(X{gorgePt.X * 100:F1},Z{gorgePt.Z * 100:F1})" +
                     $" 折り返したA(X{tipPt.X * 100:F1},Z{tipPt.Z * 100:F1}) 当て布の取り元{sources.Length}点{snapNote}");
        }

        // 使われなくなった頂点を詰め、番号を付け直す
        var map = Compact(verts, tris);
        // Compact drops vertices no triangle uses and rewrites verts and tris in place.
        remap = map;
        // Indices out of range or dropped by Compact map to -1 and are then filtered out.
        int Remap(int v) => v >= 0 && v < map.Length ? map[v] : -1;
        rollEdgeVertices = new HashSet<int>(rollEdge.Select(Remap).Where(v => v >= 0));
        foreach (var panel in uvByPanel.Keys.ToArray())
        {
            var remapped = new Dictionary<int, (double U, double V)>(uvByPanel[panel].Count);
            foreach (var (g, p) in uvByPanel[panel])
                if (g >= 0 && g < map.Length && map[g] >= 0) remapped[map[g]] = p;
            uvByPanel[panel] = remapped;
        }
        for (var i = 0; i < shapes.Count; i++)
            shapes[i] = shapes[i] with { SourceVertex = shapes[i].SourceVertex.Select(Remap).Where(v => v >= 0).ToArray() };
        // With no diagnostic entries, the text reports that the lapel could not be drafted.
        diagnostics = "ラペルを型紙で作図: " + (diag.Count == 0 ? "★できず" : string.Join(" ｜ ", diag));
        return shapes.ToArray();
    }

    /// <summary>
    /// Writes one SVG of a panel's UV layout from before the cut: mesh, outline, purple triangle,
    /// cut triangle, roll line, and the neckline chain coloured by whether each vertex lies in the
    /// cut triangle.
    /// </summary>
    static void WriteDraftSvg(string path, PanelId id, List<Vec3> lv, List<int[]> lt, LscmResult uv,
        P2[] purple, P2[] cutTri, P2 p22, P2 pTop, List<int> chain)
    {
        // lo/hi bound U and lv2/hv bound V over the mesh and both triangles.
        double lo = double.MaxValue, hi = double.MinValue, lv2 = double.MaxValue, hv = double.MinValue;
        void Grow(P2 v) { lo = Math.Min(lo, v.U); hi = Math.Max(hi, v.U); lv2 = Math.Min(lv2, v.V); hv = Math.Max(hv, v.V); }
        for (var i = 0; i < lv.Count; i++) Grow(new P2(uv.U[i], uv.V[i]));
        foreach (var v in purple) Grow(v); foreach (var v in cutTri) Grow(v);
        // A layout with no U extent writes nothing.
        if (hi <= lo) return;
        // One uniform scale makes the larger extent 900 px. Y is flipped so that V grows upward,
        // with a 25 px margin.
        var sc = 900 / Math.Max(hi - lo, hv - lv2);
        double X(P2 v) => 25 + (v.U - lo) * sc;
        double Y(P2 v) => 925 - (v.V - lv2) * sc;
        P2 At(int i) => new(uv.U[i], uv.V[i]);
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("<svg xmlns='http://www.w3.org/2000/svg' width='950' height='980' viewBox='0 0 950 980'>");
        sb.AppendLine("<rect width='950' height='980' fill='white'/>");
        foreach (var t in lt)
            sb.AppendLine($"<polygon points='{X(At(t[0])):F1},{Y(At(t[0])):F1} {X(At(t[1])):F1},{Y(At(t[1])):F1} {X(At(t[2])):F1},{Y(At(t[2])):F1}' fill='none' stroke='#9cf' stroke-width='0.4'/>");
        // Edges used by one triangle form the outline and are drawn thick and black.
        var edges = new Dictionary<(int, int), int>();
        foreach (var t in lt)
            for (var k = 0; k < 3; k++)
            {
                var a = t[k]; var b = t[(k + 1) % 3];
                var key = a < b ? (a, b) : (b, a);
                edges[key] = edges.TryGetValue(key, out var c) ? c + 1 : 1;
            }
        foreach (var (edge, c) in edges) if (c == 1)
            {
                var (a, b) = edge;
                sb.AppendLine($"<line x1='{X(At(a)):F1}' y1='{Y(At(a)):F1}' x2='{X(At(b)):F1}' y2='{Y(At(b)):F1}' stroke='#111' stroke-width='2'/>");
            }
        sb.AppendLine($"<polygon points='{X(purple[0]):F1},{Y(purple[0]):F1} {X(purple[1]):F1},{Y(purple[1]):F1} {X(purple[2]):F1},{Y(purple[2]):F1}' fill='#a0f' fill-opacity='0.30' stroke='#606' stroke-width='1.5'/>");
        sb.AppendLine($"<polygon points='{X(cutTri[0]):F1},{Y(cutTri[0]):F1} {X(cutTri[1]):F1},{Y(cutTri[1]):F1} {X(cutTri[2]):F1},{Y(cutTri[2]):F1}' fill='none' stroke='#63c' stroke-width='6'/>");
        // The roll line is drawn from 22 to the point passed as pTop, which Apply passes as ①.
        sb.AppendLine($"<line x1='{X(p22):F1}' y1='{Y(p22):F1}' x2='{X(pTop):F1}' y2='{Y(pTop):F1}' " +
                      $"stroke='#fd0' stroke-width='4'/>");
        // The winding sign makes In work for either orientation, and points on a side count as
        // inside.
        var sgn = Math.Sign(Side(cutTri[0], cutTri[1], cutTri[2]));
        bool In(P2 v) => Side(cutTri[0], cutTri[1], v) * sgn >= 0 && Side(cutTri[1], cutTri[2], v) * sgn >= 0 && Side(cutTri[2], cutTri[0], v) * sgn >= 0;
        for (var k = 0; k + 1 < chain.Count; k++)
        {
            var a = At(chain[k]); var b = At(chain[k + 1]);
            var into = In(a) || In(b);   // 端のどちらかが消す三角形の中なら赤
            sb.AppendLine($"<line x1='{X(a):F1}' y1='{Y(a):F1}' x2='{X(b):F1}' y2='{Y(b):F1}' " +
                          $"stroke='{(into ? "#e00" : "#0a0")}' stroke-width='5'/>");
        }
        for (var k = 0; k < chain.Count; k++)
        {
            var v = At(chain[k]);
            sb.AppendLine($"<circle cx='{X(v):F1}' cy='{Y(v):F1}' r='4' fill='{(In(v) ? "#e00" : "#0a0")}' " + // 赤＝消す三角形の中、緑＝外
                          $"stroke='#000' stroke-width='0.8'/>");
            sb.AppendLine($"<text x='{X(v) + 7:F1}' y='{Y(v) - 6:F1}' font-size='13'>" +
                          $"(X{lv[chain[k]].X * 100:F1},Z{lv[chain[k]].Z * 100:F1})</text>");
        }
        sb.AppendLine($"<text x='25' y='958' font-size='17'>" +
                      $"{id}（切る前の型紙＝判定の座標系）　黒=外形　黄=返り線(返り止まり→①)　紫=ラペルの三角形　太い紫=消す三角形　" +
                      $"<tspan fill='#0a0'>緑=襟ぐりで紫の外</tspan>　<tspan fill='#e00'>赤=襟ぐりだが紫の中</tspan></text>");
        sb.AppendLine("</svg>");
        // Example: path out.svg for FrontLeft becomes out_FrontLeft.svg. A path without .svg just
        // gets the suffix appended.
        var file = path.EndsWith(".svg", StringComparison.OrdinalIgnoreCase)
            ? path[..^4] + "_" + id + ".svg" : path + "_" + id + ".svg";
        // A failed write is only reported on the console. The drafting itself is not affected.
        try { System.IO.File.WriteAllText(file, sb.ToString()); Console.WriteLine("  ラペル作図の図: " + file); }
        catch (Exception ex) { Console.WriteLine("  ラペル作図の図を書けず: " + ex.GetType().Name); }
    }

    /// <summary>
    /// Twice the signed area of a, b, p. It is positive when p lies to the left of a→b, meaning
    /// counter-clockwise order.
    /// </summary>
    static double Side(P2 a, P2 b, P2 p) => (b.U - a.U) * (p.V - a.V) - (b.V - a.V) * (p.U - a.U);

    /// <summary>多角形 poly のうち、直線 a→b の sgn 側を残す。</summary>
    static List<Pt> KeepSide(List<Pt> poly, P2 a, P2 b, double sgn)
    {
        // Clips a polygon against one line, one edge at a time. Points on the line are kept, and
        // each edge that crosses the line adds the crossing point.
        var r = new List<Pt>(poly.Count + 2);
        for (var i = 0; i < poly.Count; i++) {
            var q = poly[i]; var s = poly[(i + 1) % poly.Count];
            var c1 = Side(a, b, q.Uv) * sgn; var c2 = Side(a, b, s.Uv) * sgn;
            if (c1 >= 0) r.Add(q);
            if (c1 >= 0 != c2 >= 0) {
                // Fraction along q→s where the side value reaches zero. Example: c1 = 2 and c2 =
                // -1 give t = 2/3.
                var t = c1 / (c1 - c2);
                // Crossing points are new (Global -1), and their position is interpolated in both
                // UV and 3D. The mask keeps only the triangle edges both ends share, so a crossing
                // on a triangle side stays marked with that side.
                r.Add(new Pt(new P2(q.Uv.U + (s.Uv.U - q.Uv.U) * t, q.Uv.V + (s.Uv.V - q.Uv.V) * t), -1,
                    new Vec3(q.P.X + (s.P.X - q.P.X) * t, q.P.Y + (s.P.Y - q.P.Y) * t, q.P.Z + (s.P.Z - q.P.Z) * t), q.Mask & s.Mask));
            }
        }
        return r;
    }

    static bool SamePt(Pt a, Pt b, double tol)
    {
        // Two existing vertices match only by index, even if they coincide in UV.
        if (a.Global >= 0 && b.Global >= 0) return a.Global == b.Global;
        return (a.Uv - b.Uv).Length <= tol;
    }

    static double DistToSegment(P2 p, P2 a, P2 b)
    {
        var ab = b - a; var ap = p - a;
        var len2 = ab.U * ab.U + ab.V * ab.V;
        // A zero-length segment measures the distance to a.
        var s = len2 < 1e-300 ? 0 : Math.Clamp((ap.U * ab.U + ap.V * ab.V) / len2, 0.0, 1.0);
        return (ap - ab * s).Length;
    }

    /// <summary>三角形 tri から三角形 clip と重なる部分を取り除き、残りの多角形を返す。</summary>
    static List<List<Pt>> Subtract(Pt[] tri, P2[] clip, double snapUv, double snapLineUv,
        out bool wholeInside, out bool untouched, out bool flip, out bool degenerate)
    {
        // untouched means keep the source triangle. wholeInside means erase it. flip reports that
        // it was clockwise in UV. degenerate marks overlaps that could not be split.
        wholeInside = untouched = flip = degenerate = false;
        var result = new List<List<Pt>>();
        var A = 0.5 * Side(tri[0].Uv, tri[1].Uv, tri[2].Uv);
        // Corners are reordered counter-clockwise so that all later side tests and pieces share
        // one orientation.
        flip = A < 0;
        // A triangle with almost no area is kept unchanged.
        if (Math.Abs(A) < 1e-30) { untouched = true; return result; }

        Pt[] t =
            flip
                ? new[] { tri[0], tri[2], tri[1] }
                : new[] { tri[0], tri[1], tri[2] };
        // Edge i runs from t[i] to t[i+1], so vertex k lies on edges k and k-1. Example: t[0] gets
        // mask 0b101, for edges 0 and 2.
        for (var k = 0; k < 3; k++) t[k].Mask = (1 << k) | (1 << (k + 2) % 3);
        A = Math.Abs(A);

        var sgnClip = Math.Sign(Side(clip[0], clip[1], clip[2]));
        // A flat clip triangle overlaps nothing.
        if (sgnClip == 0) { untouched = true; return result; }

        var rest = new List<Pt>(t);
        var n = 0;

        bool InsideClip(P2 q)
        {
            for (var e = 0; e < 3; e++)
                if (Side(clip[e], clip[(e + 1) % 3], q) * sgnClip < 0) return false;
            return true;
        }
        // 三角形の外周上の位置（頂点 i なら i、辺 i 上なら i〜i+1）
        double SOf(Pt q)
        {
            // Perimeter position of a point: vertex i maps to i, and a point on edge i maps to i
            // plus its fraction along it, so the middle of edge 1 is 1.5. Interior points (mask 0)
            // return -1.
            if (q.Global >= 0)
                for (var i = 0; i < 3; i++) if (q.Global == t[i].Global) return i;
            for (var i = 0; i < 3; i++) if (q.Mask == t[i].Mask) return i;
            for (var i = 0; i < 3; i++)
                if ((q.Mask & (1 << i)) != 0)
                {
                    var u = t[(i + 1) % 3].Uv - t[i].Uv; var v = q.Uv - t[i].Uv;
                    var s = (v.U * u.U + v.V * u.V) / Math.Max(1e-300, u.U * u.U + u.V * u.V);
                    return i + Math.Clamp(s, 0, 1);
                }
            return -1;
        }
        // The segment from rest[k] to the next point lies on a triangle side when both ends share
        // an edge bit.
        bool OnT(int k) => (rest[k].Mask & rest[(k + 1) % n].Mask) != 0;

        // 三角形と clip の共通部分
        for (var e = 0; e < 3; e++)
        {
            // Clipping by each clip side in turn leaves the intersection. Fewer than 3 points
            // means no overlap.
            rest = KeepSide(rest, clip[e], clip[(e + 1) % 3], sgnClip);
            if (rest.Count < 3) { untouched = true; return result; }
        }

        // 新しくできた点を clip の外にある三角形の頂点へ寄せる
        for (var i = 0; i < rest.Count; i++)
        {
            // Only crossing points are moved. Existing vertices stay where they are.
            if (rest[i].Global >= 0) continue;
            int p = -1; var bd = double.MaxValue;
            for (var j = 0; j < 3; j++)
            {
                if (InsideClip(t[j].Uv)) continue;
                var dist = (rest[i].Uv - t[j].Uv).Length;
                // Snaps to the nearest triangle vertex that lies outside the clip and within
                // snapUv.
                if (dist <= snapUv && dist < bd) { p = j; bd = dist; }
            }
            // 寄せ先が無ければ、いちばん近い clip の辺の近くにある辺の端点へ寄せる
            if (p < 0 && rest[i].Mask != 0)
            {
                // Fallback for points on a triangle side: find the clip side nearest to the point.
                var best = 0; var bestD = double.MaxValue;
                for (var e = 0; e < 3; e++)
                {
                    var d = DistToSegment(rest[i].Uv, clip[e], clip[(e + 1) % 3]);
                    if (d < bestD) { bestD = d; best = e; }
                }
                for (var c = 0; c < 3; c++)
                {
                    if ((rest[i].Mask & (1 << c)) == 0) continue;
                    foreach (var cand in new[] { c, (c + 1) % 3 })
                    {
                        if (InsideClip(t[cand].Uv)) continue;
                        // A candidate must be an end of an edge the point lies on, lie outside the
                        // clip, and lie within snapLineUv of that clip side. Its distance to the
                        // point is not limited here.
                        if (DistToSegment(t[cand].Uv, clip[best], clip[(best + 1) % 3]) > snapLineUv) continue;
                        var dist = (rest[i].Uv - t[cand].Uv).Length;
                        if (dist < bd) { p = cand; bd = dist; }
                    }
                }
            }
            // The snapped point takes the vertex's index and full mask.
            if (p >= 0) rest[i] = t[p];
        }

        // 重なった点をまとめる
        var snap = snapUv * SnapM;
        var compact = new List<Pt>();
        foreach (var p in rest)
            if (compact.Count > 0 && SamePt(compact[^1], p, snap))
            {
                // The merged point keeps the existing vertex if one exists and takes the union of
                // masks, so it stays on every side either point was on.
                var keep = compact[^1].Global >= 0 ? compact[^1] : p; keep.Mask = compact[^1].Mask | p.Mask; compact[^1] = keep;
            }
            else compact.Add(p);
        // Also merges the last point with the first, because the polygon is closed.
        while (compact.Count > 1 && SamePt(compact[0], compact[^1], snap))
        {
            var keep = compact[0].Global >= 0 ? compact[0] : compact[^1]; keep.Mask = compact[0].Mask | compact[^1].Mask;
            compact[0] = keep; compact.RemoveAt(compact.Count - 1);
        }
        rest = compact;
        var aRest = 0.0;
        // Fan sum of the intersection's signed area, positive for counter-clockwise order.
        for (var i = 1; i + 1 < rest.Count; i++) aRest += 0.5 * Side(rest[0].Uv, rest[i].Uv, rest[i + 1].Uv);
        // An empty or negligible overlap keeps the triangle.
        if (rest.Count < 3 || aRest <= A * 1e-9) { untouched = true; return result; }
        // An overlap of almost the whole area erases the triangle.
        if (aRest >= A * 0.999999999) { wholeInside = true; return result; }

        // 共通部分のうち三角形の辺に乗らない部分 = 切り口
        n = rest.Count;
        // start is the first point where the incoming segment lies on a triangle side and the
        // outgoing one does not, that is, where the cut leaves the perimeter.
        var start = -1;
        for (var i = 0; i < n; i++)
            if (OnT((i + n - 1) % n) && !OnT(i)) { start = i; break; }
        // With no such point, the overlap cannot be split, so the triangle is kept and flagged.
        if (start < 0) { untouched = true; degenerate = true; return result; }

        var pieces = new List<List<Pt>>();
        List<Pt>? cur = null;
        // Collects each run of consecutive segments off the perimeter. A run ends at a point on
        // the perimeter (SOf ≥ 0). Clip corners inside the triangle (SOf -1) continue it.
        for (var k = 0; k < n; k++)
        {
            var idx = (start + k) % n;
            if (OnT(idx)) { if (cur is not null) { pieces.Add(cur); cur = null; } continue; }
            cur ??= new List<Pt> { rest[idx] };
            var q = rest[(idx + 1) % n]; cur.Add(q);
            if (SOf(q) >= 0) { pieces.Add(cur); cur = null; }
        }
        if (cur is not null) pieces.Add(cur);

        foreach (var piece in pieces)
        {
            var s0 = SOf(piece[0]); var s1 = SOf(piece[^1]);
            // If any run has an end that cannot be placed, or closes on itself, all pieces are
            // dropped and the triangle is kept and flagged.
            if (s0 < 0 || s1 < 0 || SamePt(piece[0], piece[^1], snap)) { untouched = true; degenerate = true; return new List<List<Pt>>(); }
            // Perimeter distance going forward from the run's start to its end. Example: s0 = 0.5
            // and s1 = 2.25 give span 1.75, so vertices 1 (f = 0.5) and 2 (f = 1.5) are added.
            var span = ((s1 - s0) % 3 + 3) % 3;
            var poly = new List<Pt> { piece[0] };
            var vs = new List<(double, int)>();
            for (var v = 0; v < 3; v++)
            {
                var f = ((v - s0) % 3 + 3) % 3;
                if (f > 1e-9 && f < span - 1e-9) vs.Add((f, v));
            }
            foreach (var (_, v) in vs.OrderBy(x => x.Item1)) poly.Add(t[v]);
            poly.Add(piece[^1]);
            // The run is appended backwards to close the polygon, which leaves it
            // counter-clockwise like t.
            for (var k2 = piece.Count - 2; k2 >= 1; k2--) poly.Add(piece[k2]);
            if (poly.Count >= 3) result.Add(poly);
        }
        return result;
    }

    /// <summary>
    /// Triangulates a counter-clockwise polygon by clipping convex ears that contain no other
    /// vertex. It stops when no ear is found or after 1000 rounds, then fans whatever is left from
    /// its first index. Returns indices into poly.
    /// </summary>
    static List<int[]> EarClip(List<Pt> poly)
    {
        static bool InTri(P2 m, P2 n, P2 o, P2 p)
        {
            var a = Side(m, n, p); var b = Side(n, o, p); var c = Side(o, m, p);
            return a >= 0 && b >= 0 && c >= 0;
        }
        var idx = new List<int>(Enumerable.Range(0, poly.Count));
        var tris = new List<int[]>();
        int guard = 0;
        while (idx.Count > 3 && guard++ < 1000)
        {
            var cut = false;
            for (var k = 0; k < idx.Count; k++)
            {
                var a = idx[(k + idx.Count - 1) % idx.Count]; var b = idx[k]; var c = idx[(k + 1) % idx.Count];
                // Reflex or straight corners cannot be ears.
                if (Side(poly[a].Uv, poly[b].Uv, poly[c].Uv) <= 0) continue;
                var ok = true;
                foreach (var q in idx) if (q != a && q != b && q != c && InTri(poly[a].Uv, poly[b].Uv, poly[c].Uv, poly[q].Uv)) { ok = false; break; }
                if (ok) { tris.Add(new[] { a, b, c }); idx.RemoveAt(k); cut = true; break; }
            }
            if (!cut) break;
        }
        for (var i = 1; i + 1 < idx.Count; i++) tris.Add(new[] { idx[0], idx[i], idx[i + 1] });
        return tris;
    }

    /// <summary>
    /// Reflects p across the line through a and b. If a and b coincide, p is returned unchanged.
    /// </summary>
    static P2 Mirror(P2 p, P2 a, P2 b)
    {
        var d = b - a; var len2 = d.U * d.U + d.V * d.V;
        if (len2 < 1e-18) return p;
        var ap = p - a; var s = (ap.U * d.U + ap.V * d.V) / len2;
        var foot = a + d * s;
        return foot + (foot - p);
    }

    /// <summary>3Dの点 q を、展開した平面上の位置に変換する（重心座標で内外判定）</summary>
    static P2 ToUv(List<Vec3> lv, List<int[]> lt, LscmResult uv, Vec3 q, bool useY)
    {
        // Barycentric weights in the XZ plane. err is how far the point lies outside a triangle.
        // The first triangle containing the point ends the search; otherwise the least-outside
        // triangle is extrapolated. If every triangle is flat, (0, 0) is returned.
        var bestErr = double.MaxValue; var bu = 0.0; var bv = 0.0;
        for (var t = 0; t < lt.Count; t++)
        {
            var a = lt[t];
            var A = lv[a[0]]; var B = lv[a[1]]; var C = lv[a[2]];
            var den = (B.Z - C.Z) * (A.X - C.X) + (C.X - B.X) * (A.Z - C.Z);
            if (Math.Abs(den) < 1e-14) continue;
            var w0 = ((B.Z - C.Z) * (q.X - C.X) + (C.X - B.X) * (q.Z - C.Z)) / den;
            var w1 = ((C.Z - A.Z) * (q.X - C.X) + (A.X - C.X) * (q.Z - C.Z)) / den;
            var w2 = 1 - w0 - w1;
            var err = Math.Max(0, -Math.Min(w0, Math.Min(w1, w2)));
            if (useY) err += Math.Abs(A.Y * w0 + B.Y * w1 + C.Y * w2 - q.Y);
            if (err < bestErr) { bestErr = err; bu = uv.U[a[0]] * w0 + uv.U[a[1]] * w1 + uv.U[a[2]] * w2; bv = uv.V[a[0]] * w0 + uv.V[a[1]] * w1 + uv.V[a[2]] * w2; if (err <= 0) break; }
        }
        return new P2(bu, bv);
    }

    /// <summary>展開した平面の点 p を、3Dの点に変換する</summary>
    static Vec3 ToWorld(List<Vec3> lv, List<int[]> lt, LscmResult uv, P2 p)
    {
        // Same search as ToUv, but with barycentric weights in UV, mapped back to 3D.
        var best = double.MaxValue; var bp = new Vec3();
        for (var t = 0; t < lt.Count; t++)
        {
            var a = lt[t];
            var u0 = uv.U[a[0]]; var v0 = uv.V[a[0]];
            var u1 = uv.U[a[1]]; var v1 = uv.V[a[1]];
            var u2 = uv.U[a[2]]; var v2 = uv.V[a[2]];
            var den = (v1 - v2) * (u0 - u2) + (u2 - u1) * (v0 - v2);
            if (Math.Abs(den) < 1e-18) continue;
            var w0 = ((v1 - v2) * (p.U - u2) + (u2 - u1) * (p.V - v2)) / den;
            var w1 = ((v2 - v0) * (p.U - u2) + (u0 - u2) * (p.V - v2)) / den;
            var w2 = 1 - w0 - w1;
            var err = Math.Max(0, -Math.Min(w0, Math.Min(w1, w2)));
            if (err < best) { best = err; bp = new Vec3(lv[a[0]].X * w0 + lv[a[1]].X * w1 + lv[a[2]].X * w2, lv[a[0]].Y * w0 + lv[a[1]].Y * w1 + lv[a[2]].Y * w2, lv[a[0]].Z * w0 + lv[a[1]].Z * w1 + lv[a[2]].Z * w2); if (err <= 0) break; }
        }
        return bp;
    }

    /// <summary>展開した平面で三角形 tri の中（辺の上を含む）にある頂点。</summary>
    static List<int> VerticesInTriangle(List<Vec3> lv, LscmResult uv, P2[] tri)
    {
        var result = new List<int>();
        // Either winding works, and vertices on a side count as inside. A flat triangle returns
        // nothing.
        var sgn = Math.Sign(Side(tri[0], tri[1], tri[2]));
        if (sgn == 0) return result;
        for (var i = 0; i < lv.Count; i++)
        {
            var q = new P2(uv.U[i], uv.V[i]);
            if (Side(tri[0], tri[1], q) * sgn >= 0 && Side(tri[1], tri[2], q) * sgn >= 0 && Side(tri[2], tri[0], q) * sgn >= 0)
                result.Add(i);
        }
        return result;
    }

    /// <summary>三角形群の辺ごとの使用回数。</summary>
    static Dictionary<(int, int), int> EdgeCounts(IEnumerable<int[]> tris)
    {
        // A count of 1 marks an outline edge and 2 an interior edge. The key is ordered so both
        // directions meet.
        var counts = new Dictionary<(int, int), int>();
        foreach (var t in tris)
            for (var k = 0; k < 3; k++)
            {
                int a = t[k], b = t[(k + 1) % 3];
                var key = a < b ? (a, b) : (b, a);
                counts[key] = counts.TryGetValue(key, out var c) ? c + 1 : 1;
            }
        return counts;
    }

    /// <summary>外形の辺（1回しか使われない辺）でつながる隣の頂点。</summary>
    static Dictionary<int, List<int>> BoundaryNeighbours(Dictionary<(int, int), int> counts)
    {
        // On a clean outline each vertex gets two neighbours. A pinch point gets more, and the
        // walks in Apply then take the first one found.
        var adj = new Dictionary<int, List<int>>();
        foreach (var ((a, b), c) in counts)
        {
            if (c != 1) continue;
            if (!adj.TryGetValue(a, out var la)) adj[a] = la = new List<int>();
            if (!adj.TryGetValue(b, out var lb)) adj[b] = lb = new List<int>();
            la.Add(b); lb.Add(a);
        }
        return adj;
    }

    /// <summary>1µm 格子に丸めた座標のキー。</summary>
    static (long, long, long) Key(Vec3 p) =>
        ((long)Math.Round(p.X / 1e-6), (long)Math.Round(p.Y / 1e-6), (long)Math.Round(p.Z / 1e-6));

    /// <summary>
    /// A second vertex in the same cell overwrites the first.
    /// </summary>
    static void WeldPut(Dictionary<(long, long, long), int> map, Vec3 p, int index) => map[Key(p)] = index;

    /// <summary>近くの登録済みの頂点を返す。無ければ verts に足して登録する。</summary>
    static int WeldGet(Dictionary<(long, long, long), int> map, List<Vec3> verts, Vec3 p)
    {
        // Checks the 27 surrounding cells and returns the first registered index found, not the
        // nearest. Points about 1.5 µm apart per axis can therefore merge.
        var key = Key(p);
        for (var dx = -1L; dx <= 1; dx++)
            for (var dy = -1L; dy <= 1; dy++)
                for (var dz = -1L; dz <= 1; dz++)
                    if (map.TryGetValue((key.Item1 + dx, key.Item2 + dy, key.Item3 + dz), out var found))
                        return found;
        // Nothing is near, so the point becomes a new global vertex.
        var index = verts.Count;
        verts.Add(p);
        map[key] = index;
        return index;
    }

    static int[] Identity(int n)
    {
        var map = new int[n];
        for (var i = 0; i < n; i++) map[i] = i;
        return map;
    }

    /// <summary>三角形に使われていない頂点を取り除き、古い番号→新しい番号（消えたものは -1）を返す。</summary>
    static int[] Compact(List<Vec3> verts, List<int[]> tris)
    {
        // Example: with five vertices and vertex 2 unused, map becomes [0, 1, -1, 2, 3].
        var used = new bool[verts.Count];
        foreach (var t in tris)
            foreach (var g in t) used[g] = true;
        var map = new int[verts.Count];
        var kept = new List<Vec3>(verts.Count);
        for (var i = 0; i < verts.Count; i++)
        {
            if (!used[i]) { map[i] = -1; continue; }
            map[i] = kept.Count;
            kept.Add(verts[i]);
        }
        // tris is renumbered in place, so callers must use the returned map for any index they
        // stored before.
        foreach (var t in tris)
            for (var k = 0; k < 3; k++) t[k] = map[t[k]];
        verts.Clear();
        verts.AddRange(kept);
        return map;
    }

    /// <summary>
    /// Immutable 2D vector in the flattened pattern plane.
    /// </summary>
    readonly struct P2
    {
        public readonly double U;
        public readonly double V;
        public P2(double u, double v) { U = u; V = v; }
        public static P2 operator -(P2 a, P2 b) => new(a.U - b.U, a.V - b.V);
        public static P2 operator +(P2 a, P2 b) => new(a.U + b.U, a.V + b.V);
        public static P2 operator *(P2 a, double k) => new(a.U * k, a.V * k);
        public double Length => Math.Sqrt(U * U + V * V);
    }

    /// <summary>切り抜きで使う点。Global は元の頂点番号（新しい点は -1）、Mask は乗っている三角形の辺。</summary>
    struct Pt
    {
        public P2 Uv;
        public int Global;
        public Vec3 P;
        /// <summary>
        /// Bit i is set when the point lies on source edge t[i]→t[i+1]. A mask of 0 means the point
        /// lies inside the triangle.
        /// </summary>
        public int Mask;
        public Pt(P2 uv, int globalIndex, Vec3 p, int mask)
        {
            Uv = uv;
            Global = globalIndex;
            P = p;
            Mask = mask;
        }
    }
}
