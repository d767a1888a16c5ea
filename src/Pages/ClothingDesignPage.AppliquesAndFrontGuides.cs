/*
 * Places lapel, placket and pocket patches onto the solved front panels and turns each one into a
 * render entry; it also traces front-opening guides (outline loops, roll lines, lapel regions,
 * buttons) in each front piece's UV space. CreateAppliquePatchRendersAsync gathers lapel renders
 * and placket/pocket renders into one shared list. FinishAppliquePatches then publishes that list
 * as _appliquePatches and pushes positions to the meshes. The guide builder clears and refills the
 * _frontGuide* dictionaries, keyed by piece id, and is fed either from draped panels or from
 * pattern pieces through two thin adapters. Failures are caught per piece and reported into
 * panelDiagParts as exception type names instead of aborting the pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using NorroRia.Pattern;
using RbfxMauiHost.Native;
using Plugin.Maui.Audio;

namespace NorroRia.Pages;

public partial class ClothingDesignPage : NorroRia.Rbfx.RbfxHostPage, NorroRia.Ui.IChromePage
{
    // 当て布(ラペル・前立て・ポケット)を前身頃へ貼り、3Dの当て布メッシュを作る。
    private async Task CreateAppliquePatchRendersAsync(
        WeldedGarment garment,
        RbfxVector3[] worldVertices,
        CachedPanelUv[] solvedPanels,
        List<string> panelDiagParts)
    {
        // Cleared up front; every exit below ends in FinishAppliquePatches, which sets it again
        // from created.
        _appliquePatches = null;
        var created = new List<AppliquePatchRender>();
        // The collar measurement runs only when the garment has sector panels; its text goes
        // straight into the diagnostics.
        if (garment.SectorPanels.Length != 0)
        {
            string collarCheck = CollarPatternCheck.Measure(
                garment.Vertices,
                solvedPanels.Select(x => (x.Id, x.LocalToPhysics, x.Uv)).ToArray(),
                garment.SectorPanels,
                garment.Lapels);
            panelDiagParts.Add(collarCheck);
        }
        // Passing created makes the lapel builder append into this list and leave publishing to
        // FinishAppliquePatches.
        await BuildLapelAppliquesAsync(garment, worldVertices, solvedPanels, panelDiagParts, created);

        // Only placket and pocket pieces are handled here; lapels were built above from
        // garment.Lapels.
        var pieces = _generatedPieces.Where(piece => piece.Id is "placket" or "pocket").ToArray();
        if (pieces.Length == 0)
        {
            panelDiagParts.Add("当て布:前立て・ポケットの型紙なし");
            FinishAppliquePatches(created, worldVertices);
            return;
        }
        // Both placket and pocket are placed on the single Front panel; without it, any lapel
        // renders already made are still published.
        var front = solvedPanels.FirstOrDefault(panel => panel.Id == PanelId.Front);
        if (front is null)
        {
            panelDiagParts.Add("当て布:前身頃パネルなし");
            FinishAppliquePatches(created, worldVertices);
            return;
        }
        // Vertex positions are gathered through LocalToPhysics, so index i of the geometry matches
        // index i of front.Uv.
        var frontGeometry = new GarmentPanelGeometry(
            front.Id,
            front.LocalToPhysics,
            front.LocalToPhysics.Select(index => garment.Vertices[index]).ToArray(),
            front.Triangles);
        var collarStand = garment.SectorPanels.FirstOrDefault(panel => panel.Id == PanelId.CollarStand);
        var placket = pieces.FirstOrDefault(piece => piece.Id == "placket");
        var anchors = placket?.UvAnchors;
        // The second value of the "placement" anchor is the neckline V; a missing anchor gives
        // NaN, which makes reachesAboveNeck false and disables trimming.
        double neckV = anchors != null && anchors.TryGetValue("placement", out var anchor) ? anchor.Item2 : double.NaN;
        // 前立てが襟ぐりより上へ伸びていれば、身頃側は襟ぐりで切り、上は台襟へ貼る。
        bool reachesAboveNeck = placket != null && !double.IsNaN(neckV) && placket.V.Max() > neckV + 1e-6;
        foreach (var piece in pieces)
        {
            AppliquePatch patch;
            try
            {
                // Only the placket is trimmed at neckV; pockets always go on whole.
                var source = piece.Id == "placket" && reachesAboveNeck ? TrimPieceAboveV(piece, neckV) : piece;
                patch = AppliqueBuilder.Build(garment, frontGeometry, front.Uv, source, 0.002);
            }
            catch (Exception ex)
            {
                // A failed piece is skipped and the others are still placed.
                panelDiagParts.Add(piece.Id + ":貼り付け失敗(" + ex.GetType().Name + ")");
                continue;
            }
            var render = CreateAppliqueRender(patch, piece.Id, GetSavedPanelId(PanelId.Front), panelDiagParts);
            if (render != null) created.Add(render);
        }
        // The collar-stand part needs all three: a placket, a part above the neckline, and a
        // CollarStand sector panel.
        if (placket != null && reachesAboveNeck && collarStand != null)
        {
            double uMin = placket.U.Min();
            double uMax = placket.U.Max();
            double vMax = placket.V.Max();
            // Receives the placket's U width and U range, plus the V band from the neckline up to
            // the placket top.
            var standPatch = PlacketOnCollarStand.Build(garment, collarStand, uMax - uMin, uMin, uMax, neckV, vMax);
            // A null result is reported as too few columns to place on the stand.
            if (standPatch == null)
            {
                panelDiagParts.Add("前立て(台襟側):列が足りず貼れず");
            }
            else
            {
                // Reuses the "placket" texture id but attaches to the CollarStand's saved panel
                // id.
                var standRender = CreateAppliqueRender(standPatch, "placket", GetSavedPanelId(PanelId.CollarStand), panelDiagParts);
                if (standRender != null) created.Add(standRender);
                // The height is reported in cm; for example vMax 0.62 and neckV 0.55 give (0.07 ×
                // 100) = "7.0cm".
                panelDiagParts.Add($"前立て(台襟側):襟ぐりより上{(vMax - neckV) * 100d:F1}cmを台襟へ");
            }
        }
        FinishAppliquePatches(created, worldVertices);
    }

    private void FinishAppliquePatches(List<ClothingDesignPage.AppliquePatchRender> created, RbfxVector3[] worldVertices)
    {
        // An empty list leaves no patches at all rather than an empty array.
        if (created.Count == 0) { _appliquePatches = null; return; }
        _appliquePatches = created.ToArray();
        // ResolveAppliquePatches runs on the published array before each patch's RenderBuffer is
        // sent to its mesh.
        ResolveAppliquePatches(worldVertices);
        foreach (var p in _appliquePatches)
            RbfxBridge.DynamicMeshSetPositions(p.Mesh, p.RenderBuffer);
    }

    private void BuildFrontOpeningGuides(
        WeldedGarment garment,
        IReadOnlyList<(string Id, PanelId Panel, Vec3[] Verts, int[][] Tris, double[] U, double[] V)> panels,
        List<string> panelDiagParts,
        string source = "?")
    {
        // Everything is cleared so that pieces skipped below keep no guides from an earlier call.
        _frontGuideRoll.Clear();
        _frontGuideButtons.Clear();
        _frontGuideOutline.Clear();
        _frontGuideLapel.Clear();
        _frontGuideUvPerM.Clear();
        _frontGuideSource = source;
        (double LX_top, double Z_top) = garment.RollTopLeftM;
        (double LX_bot, double Z_bot) = garment.RollBottomLeftM;
        // 打ち合せがある時だけ、ラペルの無い駒へ直線の返り線を補う。
        bool hasOpeningEdge = Z_top > Z_bot + 1e-6;
        // These counts feed only the summary line at the end.
        int rollSegs = 0, btnCount = 0, outlineCount = 0;
        var bad = new List<string>();
        foreach (var (id, panel, verts3, tris3d, pu, pv) in panels)
        {
            // Guides are built for the left and right front pieces only.
            if (panel != PanelId.FrontLeft && panel != PanelId.FrontRight) continue;
            // Pieces with no geometry or with a U array not matching the vertices are skipped; the
            // V length is not checked.
            if (verts3.Length == 0 || tris3d.Length == 0 || pu.Length != verts3.Length) continue;
            // Mirrors X for the right piece when the roll points are looked up below.
            double side = panel == PanelId.FrontLeft ? +1.0 : -1.0;
            // 駒の外周 = 1 回しか現れない辺。辺を数えてそれを集める。
            var sharedEdges = new Dictionary<(int, int), int>();
            {
                ReadOnlySpan<int[]> tris = tris3d;
                int ti = 0;
                // Each triangle edge is keyed with the smaller index first, so (7,3) and (3,7)
                // count as the same edge.
                for (; ti < tris.Length; ti++) {
                    var t = tris[ti];
                    for (int e = 0; e < 3; e++)
                    {
                        int a = t[e], b = t[(e + 1) % 3];
                        var key = a < b ? (a, b) : (b, a);
                        sharedEdges[key] = sharedEdges.TryGetValue(key, out int c) ? c + 1 : 1;
                    }
                }
            }
            // Edges counted once are boundary edges; interior edges are shared by two triangles
            // and counted twice.
            var adj = new Dictionary<int, List<int>>();
            foreach (var kv in sharedEdges)
            {
                if (kv.Value != 1) continue;
                var (a, b) = kv.Key;
                if (!adj.TryGetValue(a, out var la)) adj[a] = la = new List<int>();
                if (!adj.TryGetValue(b, out var lb)) adj[b] = lb = new List<int>();
                la.Add(b); lb.Add(a);
            }
            // The seen set is shared across loops, so a boundary vertex belongs to at most one
            // traced loop.
            var seen = new HashSet<int>();
            var loops = new List<(double u, double v)[]>();
            foreach (int start in adj.Keys)
            {
                if (!seen.Add(start)) continue;
                // 外周の辺をたどる。始点へ戻るか行き止まりで終える。
                var loop = new List<int> { start };
                int prev = -1, cur = start;
                while (true)
                {
                    // Picks a neighbour other than the one just left that is either unvisited or
                    // the start; at a vertex with more than two boundary neighbours, the first
                    // match wins.
                    int next = -1;
                    foreach (int n in adj[cur])
                        if (n != prev && (n == start || !seen.Contains(n))) { next = n; break; }
                    if (next < 0 || next == start) break;
                    seen.Add(next); loop.Add(next);
                    prev = cur; cur = next;
                }
                // Loops with fewer than 8 vertices are dropped; kept loops are stored as UV
                // points.
                if (loop.Count >= 8) loops.Add(loop.Select(i => (pu[i], pv[i])).ToArray());
            }
            if (loops.Count > 0) { _frontGuideOutline[id] = loops; outlineCount += loops.Count; }
            var lapelPts = new List<(double u, double v)[]>();
            var lapelCenters = new List<(double u, double v)[]>();
            foreach (var lapel in garment.Lapels)
            {
                // Skips lapels hosted on the other piece and lapels whose break point has both X
                // and Z at zero.
                if (lapel.HostPanel != panel || (lapel.BreakPoint.X == 0 && lapel.BreakPoint.Z == 0)) continue;
                var (upUv, downOfLapel, closed, leftoverMm) = NorroRia.Pattern.LapelGuideCheck.BuildGuide(
                    p => NearestUv(p, verts3, pu, pv), tris3d, verts3, pu, pv,
                    lapel.BreakPoint, lapel.GorgePoint, lapel.TipPoint);
                // A lapel needs at least three centre points to count; otherwise it adds no roll
                // line or lapel region.
                if (downOfLapel.Length >= 3)
                {
                    lapelPts.Add(upUv);
                    lapelCenters.Add(downOfLapel);
                    // UV units per metre: the UV distance between the ends of upUv divided by the
                    // 3D break-to-gorge length, e.g. 0.12 / 0.30 m = 0.4; a zero length gives 0.
                    // With several lapels on one piece, the last one wins.
                    double uv = (lapel.GorgePoint - lapel.BreakPoint).Length() > 1e-9
                        ? Math.Sqrt((upUv[^1].Item1 - upUv[0].Item1) * (upUv[^1].Item1 - upUv[0].Item1) + (upUv[^1].Item2 - upUv[0].Item2) * (upUv[^1].Item2 - upUv[0].Item2)) / (lapel.GorgePoint - lapel.BreakPoint).Length()
                        : 0.0;
                    _frontGuideUvPerM[id] = uv;
                    string check = NorroRia.Pattern.LapelGuideCheck.Measure(
                        panel, tris3d, pu, pv, downOfLapel, uv, out var leftTriangles);
                    // A non-empty check means triangles were left inside the lapel region; the
                    // leftover distance is appended.
                    if (check.Length > 0)
                        bad.Add(check + $"／**返り線の直線から縁が離れている量 {leftoverMm:F1}mm**");
                }
            }
            if (lapelCenters.Count > 0) _frontGuideLapel[id] = lapelCenters;
            // Lapel roll lines take priority; the straight line is used only when no lapel guide
            // was made and the garment has an opening edge.
            if (lapelPts.Count > 0)
            {
                _frontGuideRoll[id] = lapelPts;
                rollSegs += lapelPts.Count;
            }
            else if (hasOpeningEdge)
            {
                // The line runs from the bottom roll point to the top one, each mapped to UV on
                // this piece.
                _frontGuideRoll[id] = new() { new[] { UvAtLeftXZ(side * LX_bot, Z_bot, verts3, pu, pv), UvAtLeftXZ(side * LX_top, Z_top, verts3, pu, pv) } };
                rollSegs += 1;
            }
            // ボタン: garment.ButtonVertices は garment.Vertices の index で来る。
            if (garment.ButtonVertices.Length > 0)
            {
                var btnUvs = new List<(double u, double v)>();
                foreach (int idx in garment.ButtonVertices)
                {
                    // Out-of-range button indices are ignored.
                    if (idx < 0 || idx >= garment.Vertices.Length) continue;
                    var bp = garment.Vertices[idx];
                    // Brute-force nearest vertex of this piece; a button is kept only if some
                    // vertex lies closer than 0.01, so buttons away from the piece are dropped.
                    int best = -1; double bestD = double.MaxValue;
                    for (int i = 0; i < verts3.Length; i++)
                    {
                        double d = (verts3[i] - bp).Length();
                        if (d < bestD) { bestD = d; best = i; }
                    }
                    if (best >= 0 && bestD < 0.01) btnUvs.Add((pu[best], pv[best]));
                }
                if (btnUvs.Count > 0) { _frontGuideButtons[id] = btnUvs; btnCount += btnUvs.Count; }
            }
        }
        // Without an opening edge, only the piece count is reported, even if outlines or buttons
        // were collected.
        panelDiagParts.Add(
            !hasOpeningEdge
                ? $"前開きの下描き:返り線なし（打ち合わせのない衣服。駒{panels.Count}枚）"
                : $"前開きの下描き({source}):返り線{rollSegs}本/外形{outlineCount}本/ボタン{btnCount}個" +
                $"/紫{_frontGuideLapel.Values.Sum(v => v.Count)}枚（ラペルの形{garment.Lapels.Length}枚）");
        // Each leftover-triangle report is joined into one diagnostic line.
        if (bad.Count > 0) panelDiagParts.Add("紫の中に残った三角形: " + string.Join(" ｜ ", bad));
    }

    // ドレープ側の駒 (CachedPanelUv) から
    private void BuildFrontOpeningGuides(
        WeldedGarment garment,
        CachedPanelUv[] solvedPanels,
        List<string> panelDiagParts)
    {
        // Draped panels give positions through LocalToPhysics; the ids are mapped to
        // "front_left"/"front_right" so the keys match the pattern-piece route.
        BuildFrontOpeningGuides(
            garment,
            solvedPanels
                .Where(p => p.Id is PanelId.FrontLeft or PanelId.FrontRight)
                .Select(p =>
                {
                    var verts3 = p.LocalToPhysics.Select(i => garment.Vertices[i]).ToArray();
                    return (p.Id == PanelId.FrontLeft ? "front_left" : "front_right", p.Id, verts3, p.Triangles, p.Uv.U, p.Uv.V);
                })
                .ToArray(),
            panelDiagParts,
            "ドレープ側の駒");
    }

    // 型紙駒 (PatternPiece) から
    private void BuildFrontOpeningGuidesFromPieces(
        WeldedGarment garment,
        IReadOnlyList<PatternPiece> pieces,
        List<string> panelDiagParts)
    {
        // Pattern pieces supply their own vertices, triangles and UVs directly.
        BuildFrontOpeningGuides(
            garment,
            pieces
                .Where(p => p.Id is "front_left" or "front_right")
                .Select(p => (
                    p.Id,
                    p.Id == "front_left" ? PanelId.FrontLeft : PanelId.FrontRight,
                    p.Vertices,
                    p.Triangles,
                    p.U,
                    p.V))
                .ToArray(),
            panelDiagParts,
            "型紙側の駒");
    }

    // ラペルの当て布。into が null なら、作ったものをそのまま貼る。
    private async Task BuildLapelAppliquesAsync(
        WeldedGarment garment,
        RbfxVector3[] worldVertices,
        CachedPanelUv[] solvedPanels,
        List<string> panelDiagParts,
        List<AppliquePatchRender>? into)
    {
        // With no lapels it returns before publishing anything, even in standalone mode.
        if (garment.Lapels.Length == 0)
        {
            panelDiagParts.Add("ラペル:形が無い");
            return;
        }
        var made = into ?? new List<AppliquePatchRender>();
        foreach (var shape in garment.Lapels)
        {
            // Each lapel is placed on the first solved panel matching its host.
            var host = solvedPanels.FirstOrDefault(panel => panel.Id == shape.HostPanel);
            if (host is null)
            {
                panelDiagParts.Add($"ラペル({shape.HostPanel}):貼る前身頃なし");
                continue;
            }
            var geometry = new GarmentPanelGeometry(
                host.Id,
                host.LocalToPhysics,
                host.LocalToPhysics.Select(index => garment.Vertices[index]).ToArray(),
                host.Triangles);
            AppliquePatch patch;
            try
            {
                patch = LapelApplique.Build(garment, geometry, host.Uv, shape);
            }
            catch (Exception ex)
            {
                panelDiagParts.Add($"ラペル({shape.HostPanel}):貼り付け失敗({ex.GetType().Name})");
                continue;
            }
            // The texture id follows the host side: FrontLeft uses LapelLeft, and anything else
            // uses LapelRight.
            string tex = PanelIdToTextureId(shape.HostPanel == PanelId.FrontLeft ? PanelId.LapelLeft : PanelId.LapelRight);
            // The texture is baked before the render is created; a bake failure is only logged and
            // the render is still made.
            await ExportAppliquePatternTextureAsync(tex, patch, panelDiagParts);
            var render = CreateAppliqueRender(patch, tex, GetSavedPanelId(shape.HostPanel), panelDiagParts);
            if (render != null) made.Add(render);
            // Reported as placed even when CreateAppliqueRender returned null.
            panelDiagParts.Add($"ラペル({shape.HostPanel}):三角形{patch.Triangles.Length}枚 貼った");
        }
        // In standalone mode the results are published the same way as in FinishAppliquePatches,
        // but _appliquePatches is replaced only when something was made.
        if (into == null && made.Count > 0)
        {
            _appliquePatches = made.ToArray();
            ResolveAppliquePatches(worldVertices);
            foreach (var p in _appliquePatches)
                RbfxBridge.DynamicMeshSetPositions(p.Mesh, p.RenderBuffer);
        }
    }

    // 当て布の型紙画像(碁盤)を焼いて、横の情報と一緒にキャッシュする。
    private async Task ExportAppliquePatternTextureAsync(string textureId, AppliquePatch patch, List<string> panelDiagParts)
    {
        try
        {
            // Item1 of the result goes to the cache; Items 2 to 5 are reported as the U and V
            // ranges.
            var exported = await ExportCheckerTextureAsync(
                textureId, patch.PatternU, patch.PatternV, patch.Triangles,
                PatternTextureDirectory(), DarkSquareColor(textureId), CheckerTileM(textureId));
            WritePatternTextureSidecars(textureId, exported, null, null);
            CachePatternTexture(textureId, exported.Item1, ReadParams());
            panelDiagParts.Add($"{textureId}:型紙画像 U {exported.Item2:F3}..{exported.Item3:F3} / V {exported.Item4:F3}..{exported.Item5:F3}");
        }
        catch (Exception ex)
        {
            // A failed bake is reported by exception type and does not stop patch creation.
            panelDiagParts.Add(textureId + ":型紙画像を焼けず(" + ex.GetType().Name + ")");
        }
    }
}
