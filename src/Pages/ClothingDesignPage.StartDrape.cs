/*
 * Builds the 3D garment for the loaded body and puts it in the scene as a native cloth. The
 * garment comes from the recipe runner (or from the pending second stage of a dress), its panels
 * get their pattern UVs on the thread pool, and every panel and sector grid becomes one render
 * mesh that follows the physics particles through RenderToPhysics. With simulate set, stepping
 * starts at once and OnRbfxFrame advances it; otherwise the garment only shows at its rest shape.
 * Pattern space (metres, Z up) becomes engine space (centimetres, Y up) through ToEngineVector.
 */
using NorroRia.Pattern;
using NorroRia.Rbfx;
using NorroRia.Ui;
using RbfxMauiHost.Native;

namespace NorroRia.Pages;

public partial class ClothingDesignPage : RbfxHostPage, IChromePage
{
    /// <summary>衣服を作って 3D に置く。simulate なら布を動かし始める。</summary>
    private async Task StartDrapeAsync(bool simulate)
    {
        // Both conditions must hold before anything is touched. On either failure the method only
        // sets a status and returns, so any cloth from an earlier drape stays as it was.
        if (!RbfxInitialized || !RbfxSceneUtilities.IsHandleValid(_bodyStaticModelHandle))
        {
            SetStatus("ドレープできません: 人体が読み込まれていません。");
            return;
        }

        ClearCloth();
        ResetConvergenceState();
        // Collects short notes from every later step. SetStatus receives them at the end with
        // empty strings filtered out, so a step can add "" to report nothing.
        var panelDiagParts = new List<string>();

        // 衣服の形
        DressStage2? stage2 = _dressStage2Pending;
        // The pending second stage is consumed here, so it is used by exactly one drape. The next
        // call builds from the recipe again unless a new stage is set, and _dressStage2Active
        // records which path this drape took.
        _dressStage2Pending = null;
        _dressStage2Active = stage2 != null;
        WeldedGarment garment;
        PatternParams? pp = null;
        var diagnostics = new DrapeDiagnostics { Page = this };
        if (stage2 != null)
        {
            garment = stage2.Garment;
            _dressStage2Note = stage2.Diagnostics;
        }
        else
        {
            // Recipe path. pp is set only when the parameters are T-shirt torso parameters, and
            // that choice later decides how the panel UVs are solved and whether a front lap width
            // exists.
            BasicTorsoFile torso = await LoadBasicTorsoAsync();
            ResolvedParameters parameters = ReadResolvedParameters();
            if (HasTShirtTorsoParameters)
                pp = TShirtPatternParamsAdapter.ToPatternParams(parameters);
            var standSector = _generatedPieces.FirstOrDefault(p => p.Id == "collar_stand")?.Sector;
            var fallSector = _generatedPieces.FirstOrDefault(p => p.Id == "collar_fall")?.Sector;
            // A collar spec is made only when both the collar_stand and collar_fall pieces were
            // generated; if either is missing it stays null.
            diagnostics.CollarSpec = standSector != null && fallSector != null ? new CollarSpec(standSector, fallSector) : null;
            // The right sleeve axis is read from its own joints. Only when that read gives null
            // does it fall back to the left axis mirrored in X.
            Vec3? positiveAxis = diagnostics.SleeveAxis("Shoulder_L", "Elbow_L");
            var context = new DrapeBuildContext
            {
                Torso = torso,
                Inner = _wearOverInnerLayer && _innerLayer is { } inner ? inner : default,
                Pp = pp,
                Parameters = parameters,
                PositiveXSleeveAxis = positiveAxis,
                NegativeXSleeveAxis = diagnostics.SleeveAxis("Shoulder_R", "Elbow_R") ?? MirrorAxisX(positiveAxis),
                Diagnostics = diagnostics,
            };
            // Building the garment runs on the thread pool. When it resumes, the rest of the
            // method assumes it continues on the context that owns the native handles.
            garment = await Task.Run(() => context.BuildGarment());
            _dressStage2Note = string.Empty;
            // The first-stage garment is kept only when the recipe id is "dress"; any other recipe
            // clears it to null.
            _dressStage1Garment = _viewModel.Recipe?.Id == "dress" ? garment : null;
        }
        diagnostics.Garment = garment;

        // 物理の頂点（エンジン空間）
        var start = garment.StartVertices.Length == garment.Vertices.Length ? garment.StartVertices : garment.Vertices;
        var worldVertices = start.Select(ToEngineVector).ToArray();
        int[][] triangles = garment.OrientedTriangles.Length == garment.Triangles.Length ? garment.OrientedTriangles : garment.Triangles;
        // Flattens the triangles into a native index buffer of three entries per triangle. For
        // example, triangle 2 with corners (5, 6, 7) fills indices[6..8].
        var indices = new uint[triangles.Length * 3];
        for (int t = 0; t < triangles.Length; t++)
        {
            indices[t * 3] = (uint)triangles[t][0];
            indices[t * 3 + 1] = (uint)triangles[t][1];
            indices[t * 3 + 2] = (uint)triangles[t][2];
        }
        // The links take their lengths from the garment's own shape; the particles then start at its start pose.
        var created = RbfxBridge.ClothCreateFromMesh(garment.Vertices.Select(ToEngineVector).ToArray(), indices, out ulong sim);
        // On failure _clothSim is not assigned, so no simulation handle from this call is kept.
        if (created != RbfxApiResult.Ok)
        {
            SetStatus($"ドレープ失敗: 布を作れない（{created}）", RbfxBridge.GetLastError());
            return;
        }
        _clothSim = sim;
        RbfxBridge.ClothSetParticlePositions(sim, worldVertices);

        // 体に当たる：人体メッシュと体のカプセル
        if (RbfxSceneUtilities.TryGetMeshDataFromStaticModel(_bodyStaticModelHandle, 0,
                out var bodyVerts, out _, out var bodyIndices, _ => { }) == 0 && bodyVerts.Count > 0)
        {
            // Only the body node's world position is added to each mesh vertex; no rotation or
            // scale is applied. The world copy is kept as Vec3 for later use, with a collider
            // margin of 0.3.
            RbfxBridge.NodeGetWorldPosition(_bodyNodeHandle, out var bodyAt);
            var bodyWorld = bodyVerts.Select(v => new RbfxVector3 { X = v.X + bodyAt.X, Y = v.Y + bodyAt.Y, Z = v.Z + bodyAt.Z }).ToArray();
            RbfxBridge.ClothSetMeshCollider(sim, bodyWorld, bodyIndices.ToArray(), 0.3f);
            _clothBodyWorldVertices = bodyWorld.Select(v => new Vec3(v.X, v.Y, v.Z)).ToArray();
        }
        else
        {
            // Without a readable, non-empty body mesh, the capsules below are the only body
            // colliders, and the stored body vertices become empty.
            _clothBodyWorldVertices = Array.Empty<Vec3>();
            panelDiagParts.Add("人体メッシュを衝突に使えない");
        }
        // Capsule ends go through ToEngineVector, and the radius is converted from metres to
        // centimetres by hand. For example, 0.05 m becomes 5 cm.
        foreach (var (a, b, radius) in garment.BodyCapsules)
            RbfxBridge.ClothAddCapsuleCollider(sim, ToEngineVector(a), ToEngineVector(b), (float)(radius * 100d), out _);

        // 留める頂点（首回り・腰の輪）
        _clothPinnedVertices = garment.NeckBoundaryIndices.Where(i => i >= 0 && i < worldVertices.Length).Distinct().ToArray();
        foreach (int i in _clothPinnedVertices)
            RbfxBridge.ClothSetParticleFixed(sim, (uint)i, true);

        // ドレープの状態
        _clothParticleBuffer = worldVertices.ToArray();
        _clothOriginalVertices = worldVertices.ToArray();
        _clothOriginalTriangles = triangles;
        _drapeGarmentTriangles = triangles;
        _drapeTrianglePanels = garment.TrianglePanels;
        _drapeLapPairs = garment.LapPairs;
        _drapeButtonVertices = garment.ButtonVertices;
        _drapeSectorPanels = garment.SectorPanels;
        _drapeCollarGorgeAnchors = garment.CollarGorgeAnchors;
        _drapeLapels = garment.Lapels;
        // The lap width is stored in centimetres, for example 0.02 m becomes 2 cm. It is 0 when
        // there are no T-shirt pattern params.
        _drapeLapCm = pp is { } p0 ? p0.FrontOpeningLapM * 100d : 0d;
        // Negative physics indices are skipped. If two sectors list the same index, the later
        // sector wins.
        _sectorPanelByPhysicsIndex = new Dictionary<int, PanelId>();
        foreach (var sector in garment.SectorPanels)
            foreach (int i in sector.PhysicsIndices)
                if (i >= 0) _sectorPanelByPhysicsIndex[i] = sector.Id;
        var skirtSector = garment.SectorPanels.FirstOrDefault(s => s.Id == PanelId.Skirt);
        // A skirt grid is recorded only when Rows × Cols equals the whole particle count, meaning
        // the garment is that grid alone. For example, 20 × 40 needs exactly 800 vertices.
        _skirtGrid = skirtSector != null && skirtSector.Rows * skirtSector.Cols == worldVertices.Length
            ? (skirtSector.Rows, skirtSector.Cols) : null;
        _skirtRingAxisM = garment.RingAxisM;

        // 型紙の UV をパネルごとに解く
        var sectorIds = garment.SectorPanels.Select(s => s.Id).ToHashSet();
        var panelIds = garment.TrianglePanels.Distinct().Where(id => !sectorIds.Contains(id)).ToList();
        var split = GarmentPanelSplitter.Split(garment, panelIds);
        CachedPanelUv[] solved;
        // With pattern params, every panel is solved concurrently through the solver. Without
        // them, each panel is solved in turn on one pool task with null params.
        if (pp != null)
        {
            var solver = new PanelUvSolveContext { CurrentPatternParams = pp, Diagnostics = diagnostics };
            solved = await Task.WhenAll(split.Select(solver.SolveAsync));
        }
        else
        {
            solved = await Task.Run(() => split.Select(panel => new CachedPanelUv(panel.Id, panel.LocalToPhysics, panel.Triangles,
                PanelUvSource.Solve(garment, panel.Id, panel.Vertices, panel.Triangles, panel.LocalToPhysics, null, out _))).ToArray());
        }
        _drapePanelUvs = solved;
        _drapeRenderUvs = new Dictionary<PanelId, (double[] U, double[] V)>();

        // パネルごとの描画メッシュ
        var clothPanels = new List<ClothPanelRender>();
        foreach (var panel in solved)
        {
            int count = panel.LocalToPhysics.Length;
            // A panel with no vertices or no triangles gets no render mesh and adds no note.
            if (count == 0 || panel.Triangles.Length == 0) continue;
            var tIdx = new uint[panel.Triangles.Length * 3];
            int ti = 0;
            foreach (var t in panel.Triangles)
            {
                tIdx[ti++] = (uint)t[0];
                tIdx[ti++] = (uint)t[1];
                tIdx[ti++] = (uint)t[2];
            }
            var layout = TryLoadPatternTexture(PanelIdToTextureId(panel.Id));
            var uvs = new float[count * 2];
            for (int i = 0; i < count; i++)
            {
                double patternU = panel.Uv.U[i], patternV = panel.Uv.V[i];
                // When the texture layout has a non-empty U and V range, UVs are scaled to 0..1
                // and V is flipped. For example, U 0.25 in [0, 0.5] gives 0.5, and V 0.25 in [0,
                // 1] gives 0.75. Otherwise the pattern tiles every 0.05 units, so U 0.1 gives 2.
                if (layout is (_, var minU, var maxU, var minV, var maxV, _) && maxU > minU && maxV > minV)
                {
                    uvs[i * 2] = (float)((patternU - minU) / (maxU - minU));
                    uvs[i * 2 + 1] = (float)((maxV - patternV) / (maxV - minV));
                }
                else
                {
                    uvs[i * 2] = (float)patternU / 0.05f;
                    uvs[i * 2 + 1] = -(float)patternV / 0.05f;
                }
            }
            // The raw pattern UVs are stored per panel, not the texture-scaled values written into
            // the mesh.
            _drapeRenderUvs[panel.Id] = (panel.Uv.U, panel.Uv.V);
            var meshResult = RbfxBridge.DynamicMeshCreate((uint)count, tIdx, out var mesh, uvs);
            if (meshResult != RbfxApiResult.Ok)
            {
                panelDiagParts.Add($"{panel.Id}:DynamicMeshCreate失敗");
                continue;
            }
            RbfxBridge.CreateNode($"LscmGarmentDrape_{panel.Id}", out var node);
            RbfxBridge.NodeAttachStaticModel(node, out var component);
            RbfxBridge.DynamicMeshAttachToStaticModel(mesh, component);
            var buffer = new RbfxVector3[count];
            // Each render vertex starts at the physics particle that RenderToPhysics maps it to.
            for (int i = 0; i < count; i++) buffer[i] = worldVertices[panel.LocalToPhysics[i]];
            RbfxBridge.DynamicMeshSetPositions(mesh, buffer);
            RbfxBridge.NodeSetEnabled(node, 1);
            // A layout's material is tried first. Checker is retried only when that layout
            // material failed; without a layout, Checker was already the first choice.
            string matPath = layout?.Item1 ?? "Materials/Checker.xml";
            var matResult = RbfxBridge.StaticModelSetMaterialPath(component, matPath);
            if (matResult != RbfxApiResult.Ok && layout != null)
            {
                matResult = RbfxBridge.StaticModelSetMaterialPath(component, "Materials/Checker.xml");
                matPath = "Materials/Checker.xml";
            }
            panelDiagParts.Add($"{panel.Id}:{(matResult == RbfxApiResult.Ok ? "OK" : $"マテリアル失敗{matResult}")}");
            clothPanels.Add(new ClothPanelRender
            {
                Mesh = mesh,
                Node = node,
                Component = component,
                MaterialPath = matPath,
                Panel = panel.Id,
                RenderToPhysics = panel.LocalToPhysics,
                RenderBuffer = buffer,
            });
        }
        // Sector panels are appended to the same list before it is frozen into _clothPanels, so
        // the later steps see every panel.
        CreateSectorPanelRenders(garment, worldVertices, clothPanels, panelDiagParts);
        _clothPanels = clothPanels.ToArray();

        // 前開きの線・当て布・ポロの追加パーツ
        BuildFrontOpeningGuides(garment, solved, panelDiagParts);
        await CreateAppliquePatchRendersAsync(garment, worldVertices, solved, panelDiagParts);
        // Polo guide panels and their constraints are added only when a collar_stand piece was
        // generated.
        if (_generatedPieces.Any(piece => piece.Id == "collar_stand"))
        {
            TryCreatePoloGuidePanels(garment, worldVertices, solved, out string guideDiag);
            TryApplyPoloGuideConstraints(sim, solved, worldVertices, out string constraintDiag);
            panelDiagParts.Add(guideDiag);
            panelDiagParts.Add(constraintDiag);
        }

        // 見え方を体・布の表示に合わせる
        foreach (var panel in _clothPanels)
            RbfxBridge.NodeSetEnabled(panel.Node, _clothVisible ? 1 : 0);

        // 焼きと同じ判断：胴の部品を持たない型紙とワンピースの段2は吊り下がる布で、厳しい収束まで動かす。
        _clothHangsFree = _viewModel.Recipe is { } recipe && !recipe.Modules.Contains("torso") || stage2 != null;
        _clothStrictConvergence = _clothHangsFree;
        // The timing and step counters restart for every drape, even a static one.
        _clothSimulatedSeconds = 0.0;
        _clothStepCount = 0;
        _clothStepMsTotal = 0.0;
        // Only a simulating drape restarts the wall clock and turns stepping on. Otherwise the
        // cloth stays at its start pose.
        if (simulate)
        {
            _clothWallClock.Restart();
            _clothStepping = true;
        }
        // Reports the recipe id (or "?"), particle and triangle counts, and the number of panel
        // renders, followed by the collected notes.
        SetStatus($"ドレープ: {_viewModel.Recipe?.Id ?? "?"}・頂点 {worldVertices.Length}・面 {triangles.Length}・パネル {_clothPanels.Length}"
            + (simulate ? "（布を動かしています）" : "（静止形）"),
            panelDiagParts.Where(s => s.Length > 0).ToArray());
    }
}
