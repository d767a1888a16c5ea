/*
 * Builds renderable meshes for appliqué patches and welded sector panels, and keeps them in step
 * with the cloth simulation. It also reports cloth diagnostics and drives the two-layer "wear
 * over" workflow. Pattern coordinates become texture UVs in one of two ways: they are stretched
 * over a loaded pattern texture's bounds, or they are tiled as a checker. A pattern material that
 * fails to load falls back to the checker material. Every position update reads from
 * `_clothParticleBuffer`, either through a mapping from render vertex to particle or through
 * appliqué resolution. `_clothWorldScale` converts the captured inner layer between its formal
 * Z-up units and the Y-up display units.
 */
namespace NorroRia.Pages;

using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Linq;
using NorroRia.Pattern;
using NorroRia.Rbfx;
using NorroRia.Storage;
using NorroRia.Ui;
using RbfxMauiHost.Native;

// 服ページ: 体の周りに服をドレープする。

public partial class ClothingDesignPage : RbfxHostPage, IChromePage
{
    // アプリケ 1 枚分の動的メッシュとノードを作り、描画用の記録を返す。
    private AppliquePatchRender CreateAppliqueRender(AppliquePatch patch, string textureId, string hostPanel, List<string> panelDiagParts)
    {
        // The tile size only matters in the checker branch below, when no texture layout loads or
        // its bounds are degenerate.
        float checkerTileM = CheckerTileM(textureId);
        // Flattens the per-triangle index triples into one index buffer with three entries per
        // triangle, so 4 triangles give 12 indices.
        var idx = new uint[patch.Triangles.Length * 3];
        for (int t = 0; t < patch.Triangles.Length; t++)
        {
            idx[t * 3] = (uint)patch.Triangles[t][0];
            idx[t * 3 + 1] = (uint)patch.Triangles[t][1];
            idx[t * 3 + 2] = (uint)patch.Triangles[t][2];
        }
        int count = patch.PatternU.Length;
        var layout = TryLoadPatternTexture(textureId);
        var uvs = new float[count * 2];
        for (int i = 0; i < count; i++)
        {
            // Normalises pattern coordinates into the texture's 0..1 range and flips V. For
            // example, bounds U 0..20 and V 0..40 with a vertex at (5, 10) give UV (0.25, 0.75).
            // Zero-width bounds take the checker branch instead, which avoids dividing by zero.
            if (layout is (_, var minU, var maxU, var minV, var maxV, _) && maxU > minU && maxV > minV)
            {
                uvs[i * 2] = (float)((patch.PatternU[i] - minU) / (maxU - minU));
                uvs[i * 2 + 1] = (float)((maxV - patch.PatternV[i]) / (maxV - minV));

                // Only pieces whose id starts with "lapel" have their UVs clamped into 0..1. Every
                // other piece keeps values that can fall outside the texture.
                if (patch.PieceId.StartsWith("lapel", StringComparison.Ordinal))
                {
                    uvs[i * 2] = Math.Clamp(uvs[i * 2], 0f, 1f);
                    uvs[i * 2 + 1] = Math.Clamp(uvs[i * 2 + 1], 0f, 1f);
                }
            }
            else
            {
                // One UV unit equals one checker tile. V is negated so the tiles run the same way
                // as the flipped V in the texture branch.
                uvs[i * 2] = (float)patch.PatternU[i] / checkerTileM;
                uvs[i * 2 + 1] = -(float)patch.PatternV[i] / checkerTileM;
            }
        }
        // The vertex count comes from PatternU, and `uvs` holds two floats per vertex in the same
        // order.
        var meshResult = RbfxBridge.DynamicMeshCreate((uint)count, idx, out var mesh, uvs);
        if (meshResult != RbfxApiResult.Ok)
        {
            panelDiagParts.Add($"{patch.PieceId}:DynamicMeshCreate失敗");
            // The failure is recorded in the diagnostics, and the method returns null instead of a
            // record, so callers must handle its absence.
            return null!;
        }
        // Creates the node and its static model, attaches the mesh, and enables the node before
        // any material is set.
        RbfxBridge.CreateNode($"Applique_{patch.PieceId}", out var node);
        RbfxBridge.NodeAttachStaticModel(node, out var component);
        RbfxBridge.DynamicMeshAttachToStaticModel(mesh, component);
        RbfxBridge.NodeSetEnabled(node, 1);
        // The layout's first element is its material path. When no layout loaded, the checker
        // material is used from the start.
        string materialPath = layout?.Item1 ?? "Materials/Checker.xml";
        var materialResult = RbfxBridge.StaticModelSetMaterialPath(component, materialPath);
        // The checker is retried only when a pattern material was attempted. If the checker itself
        // failed, the failure code is reported as it stands.
        if (materialResult != RbfxApiResult.Ok && layout != null)
        {
            materialResult = RbfxBridge.StaticModelSetMaterialPath(component, "Materials/Checker.xml");
            materialPath = "Materials/Checker.xml";
        }
        // The note appears only when some vertices were clamped. The farthest clamp is converted
        // from metres to centimetres, so 0.0123 prints as 1.23cm.
        string clampNote = patch.ClampedVertexCount > 0
            ? $" はみ出し{patch.ClampedVertexCount}/{count}(最遠{patch.MaxClampDistanceM * 100:F2}cm)" : string.Empty;
        // "OK(汎用)" marks the checker material and "OK(型紙)" marks the pattern texture. The line
        // also reports the achieved scale and the rotation correction.
        panelDiagParts.Add($"{patch.PieceId}:{(materialResult == RbfxApiResult.Ok
            ? (layout == null || materialPath.EndsWith("Checker.xml", StringComparison.Ordinal) ? "OK(汎用)" : "OK(型紙)")
            : $"マテリアル失敗{materialResult}")} 寸法{patch.AchievedScale:F3}倍 回転補正{patch.LocalRotationDeg:F1}°{clampNote}");
        // UvBounds takes the texture layout's bounds when one loaded. Otherwise it uses the
        // patch's own extent, where Min and Max throw on empty coordinate arrays.
        var bounds = layout is (_, var lMinU, var lMaxU, var lMinV, var lMaxV, _)
            ? ((double)lMinU, (double)lMaxU, (double)lMinV, (double)lMaxV)
            : (patch.PatternU.Min(), patch.PatternU.Max(),
                patch.PatternV.Min(), patch.PatternV.Max());
        // Resolved and RenderBuffer are sized once, one entry per vertex, and are then overwritten
        // in place on every physics sync.
        return new AppliquePatchRender
        {
            Mesh = mesh,
            Node = node,
            Patch = patch,
            TextureId = textureId,
            HostPanel = hostPanel,
            Component = component,
            MaterialPath = materialPath,
            UvBounds = (bounds.Item1, bounds.Item2, bounds.Item3, bounds.Item4),
            Resolved = new Vec3[count],
            RenderBuffer = new RbfxVector3[count],
        };
    }

    /// <summary>
    /// Drops vertices whose V lies above maxV and renumbers the survivors densely. Only triangles
    /// whose three corners all survive are kept. For example, V = [0, 5, 10] with maxV 6 gives
    /// mapping [0, 1, -1], so triangle (0, 1, 2) is removed.
    /// </summary>
    private static PatternPiece TrimPieceAboveV(PatternPiece piece, double maxV)
    {
        var mapping = new int[piece.U.Length];
        var vertices = new List<double>();
        var verticesV = new List<double>();
        for (int i = 0; i < piece.U.Length; i++)
        {
            // The 1e-9 tolerance keeps vertices that sit exactly on the cut despite floating-point
            // noise.
            if (piece.V[i] > maxV + 1e-9)
            {
                mapping[i] = -1;
                continue;
            }
            mapping[i] = vertices.Count;
            vertices.Add(piece.U[i]);
            verticesV.Add(piece.V[i]);
        }

        var tris = new List<int[]>();
        foreach (var tri in piece.Triangles)
        {
            if (mapping[tri[0]] >= 0 && mapping[tri[1]] >= 0 && mapping[tri[2]] >= 0)
            {
                tris.Add([mapping[tri[0]], mapping[tri[1]], mapping[tri[2]]]);
            }
        }

        // If trimming would leave no triangles, the untouched piece is returned rather than an
        // empty one.
        if (tris.Count == 0) return piece;
        // The `with` expression replaces only the geometry and carries every other property of the
        // piece over unchanged.
        return piece with { U = vertices.ToArray(), V = verticesV.ToArray(), Triangles = tris.ToArray() };
    }

    /// <summary>
    /// Converts the float particle positions to Vec3 once, then resolves every patch against that
    /// same source. Each result is narrowed back to float for upload.
    /// </summary>
    private void ResolveAppliquePatches(RbfxVector3[] particles)
    {
        if (_appliquePatches == null || _appliquePatches.Length == 0) return;
        // 作業領域は使い回す（頂点数の配列を毎回確保しない）。
        if (_appliqueSourceScratch == null || _appliqueSourceScratch.Length != particles.Length)
            _appliqueSourceScratch = new Vec3[particles.Length];
        var source = _appliqueSourceScratch;
        for (int i = 0; i < particles.Length; i++)
        {
            source[i] = new Vec3(particles[i].X, particles[i].Y, particles[i].Z);
        }
        foreach (var render in _appliquePatches)
        {
            // Resolve writes into the patch's own Resolved array, which was sized when the render
            // record was created.
            AppliqueBuilder.Resolve(render.Patch, source, 100.0, render.Resolved);
            for (int i = 0; i < render.Resolved.Length; i++)
            {
                render.RenderBuffer[i] = new RbfxVector3
                {
                    X = (float)render.Resolved[i].X,
                    Y = (float)render.Resolved[i].Y,
                    Z = (float)render.Resolved[i].Z
                };
            }
        }
    }

    /// <summary>
    /// Does nothing until both patches and a particle buffer exist. Resolving must run before the
    /// upload, because the upload sends each patch's RenderBuffer.
    /// </summary>
    private void SyncAppliquePatchesFromPhysics()
    {
        if (_appliquePatches == null || _clothParticleBuffer == null) return;
        ResolveAppliquePatches(_clothParticleBuffer);
        foreach (var render in _appliquePatches)
        {
            RbfxBridge.DynamicMeshSetPositions(render.Mesh, render.RenderBuffer);
        }
    }

    // セクターごとの描画用格子。閉じた筒は継ぎ目の列を複製して UV を切り、各頂点は物理粒子の添字を指す。
    private static (int[] Physics, int[][] Tris, double[] U, double[] V)? SectorRenderGrid(SectorPanelMesh sector)
    {
        int rows = sector.Rows;
        int cols = sector.Cols;

        // Grids smaller than 2 rows by 3 columns are rejected, and the caller reports them as too
        // small.
        if (rows < 2 || cols < 3) return null;

        bool closed = sector.IsClosed;
        // A closed tube gets one extra render column whose vertices map back to physics column 0
        // through `c % cols`. With cols = 8 that gives 9 render columns and 8 cells, while an open
        // panel gets 7 cells.
        int renderCols = closed ? cols + 1 : cols;
        int cellColumns = closed ? cols : cols - 1;

        var verts = new int[rows * renderCols];
        for (int r = 0; r < rows; r++)
        {
            for (int c = 0; c < renderCols; c++)
            {
                verts[r * renderCols + c] = sector.PhysicsIndices[r * cols + c % cols];
            }
        }

        // Each cell makes two triangles, so 3 rows by 8 closed columns give 2 × 8 × 2 = 32.
        var outTris = new int[(rows - 1) * cellColumns * 2][];
        int tCount = 0;
        for (int r = 0; r < rows - 1; r++)
        {
            for (int c = 0; c < cellColumns; c++)
            {
                int v0 = r * renderCols + c;
                int v1 = r * renderCols + (c + 1);
                int v2 = (r + 1) * renderCols + c;
                int v3 = (r + 1) * renderCols + (c + 1);
                // Both triangles share the v0–v3 diagonal, and both follow the same winding.
                outTris[tCount++] = [v0, v1, v3];
                outTris[tCount++] = [v0, v3, v2];
            }
        }

        // The pattern arrays are returned as they are. The caller reads them once per render
        // vertex, so they must hold rows × renderCols entries.
        return (verts, outTris, sector.PatternU, sector.PatternV);
    }

    /// <summary>
    /// Creates one dynamic mesh per sector panel. Each sector is placed at its current drape by
    /// copying world positions through the render-to-physics map. The mesh, the map and the
    /// position buffer are kept for later updates, and a failing sector is skipped with a
    /// diagnostic.
    /// </summary>
    private void CreateSectorPanelRenders(
        WeldedGarment garment,
        RbfxVector3[] worldVertices,
        List<ClothPanelRender> clothPanels,
        List<string> panelDiagParts)
    {
        foreach (var sector in garment.SectorPanels)
        {
            var grid = SectorRenderGrid(sector);
            if (grid == null)
            {
                panelDiagParts.Add($"{sector.Id}:格子が小さすぎ({sector.Rows}x{sector.Cols})");
                continue;
            }
            var (gridPhysics, tris, uCm, vCm) = grid.Value;
            int count = gridPhysics.Length;
            var tIdx = new uint[tris.Length * 3];
            int ti = 0;
            foreach (var t in tris)
            {
                tIdx[ti++] = (uint)t[0];
                tIdx[ti++] = (uint)t[1];
                tIdx[ti++] = (uint)t[2];
            }
            // The texture is chosen from the sector's panel id, so sectors of the same panel kind
            // share a layout.
            var layout = TryLoadPatternTexture(PanelIdToTextureId(sector.Id));
            var uvs = new float[count * 2];
            for (int i = 0; i < count; i++)
            {
                double patternU = uCm[i], patternV = vCm[i];
                if (layout is (_, var minU, var maxU, var minV, var maxV, _) && maxU > minU && maxV > minV)
                {
                    uvs[i * 2] = (float)((patternU - minU) / (maxU - minU));
                    uvs[i * 2 + 1] = (float)((maxV - patternV) / (maxV - minV));
                }
                else
                {
                    // This branch uses a fixed 0.05 tile, so a pattern coordinate of 0.1 maps to
                    // UV 2.
                    uvs[i * 2] = (float)patternU / 0.05f;
                    uvs[i * 2 + 1] = -(float)patternV / 0.05f;
                }
            }
            var meshResult = RbfxBridge.DynamicMeshCreate((uint)count, tIdx, out var lscmMesh, uvs);
            if (meshResult != RbfxApiResult.Ok)
            {
                panelDiagParts.Add($"{sector.Id}:DynamicMeshCreate失敗");
                continue;
            }
            RbfxBridge.CreateNode($"LscmGarmentDrape_{sector.Id}", out var lscmNode);
            RbfxBridge.NodeAttachStaticModel(lscmNode, out var lscmComp);
            RbfxBridge.DynamicMeshAttachToStaticModel(lscmMesh, lscmComp);
            // Closed-seam duplicates copy the same physics position, so the seam stays joined
            // while its UVs are split.
            var heldWorld = new RbfxVector3[count];
            for (int i = 0; i < count; i++) heldWorld[i] = worldVertices[gridPhysics[i]];
            RbfxBridge.DynamicMeshSetPositions(lscmMesh, heldWorld);
            RbfxBridge.NodeSetEnabled(lscmNode, 1);
            string matPath = layout?.Item1 ?? "Materials/Checker.xml";
            var matResult = RbfxBridge.StaticModelSetMaterialPath(lscmComp, matPath);
            if (matResult != RbfxApiResult.Ok && layout != null)
            {
                matResult = RbfxBridge.StaticModelSetMaterialPath(lscmComp, "Materials/Checker.xml");
                matPath = "Materials/Checker.xml";
            }
            panelDiagParts.Add($"{sector.Id}:{(matResult == RbfxApiResult.Ok
                ? (layout == null || matPath.EndsWith("Checker.xml", StringComparison.Ordinal) ? "OK(汎用)" : "OK(型紙)")
                : $"マテリアル失敗{matResult}")}");
            clothPanels.Add(new ClothPanelRender
            {
                Mesh = lscmMesh,
                Node = lscmNode,
                Component = lscmComp,
                MaterialPath = matPath,
                Panel = sector.Id,
                RenderToPhysics = gridPhysics,
                RenderBuffer = heldWorld,
            });
        }
    }

    // 最悪ひずみの辺:
    // ひずみ・頂点と併せて辺の状態を記す。静止長が極端に短ければ
    // 「物理で縮めた」ではなく退化辺（メッシュ構築側の異常）と分かる。
    private string DescribeWorstStrainConstraint()
    {
        // On failure it returns the return code and the bridge's last error instead of the
        // description.
        var r = RbfxBridge.ClothGetWorstStrainParticle(_clothSim,
            out var strain, out var a, out var b, out var pa, out var pb, out var rest);
        if (r != RbfxApiResult.Ok)
        {
            return $"取得失敗 rc={r} err={RbfxBridge.GetLastError()}";
        }

        // The current length is measured from the returned endpoint positions and compared with
        // the rest length.
        double dx = pb.X - pa.X, dy = pb.Y - pa.Y, dz = pb.Z - pa.Z;
        double length = Math.Sqrt(dx * dx + dy * dy + dz * dz);
        // 静止長・位置はセンチメートル。
        double restMm = rest * 10.0, lengthMm = length * 10.0;
        // The three cases are checked in order. A rest length under 3mm counts as degenerate.
        // Otherwise, current shorter than rest means compressed, and anything else means
        // stretched. For example, rest 12mm with current 10mm reports 83%.
        string diag = restMm < 3.0
            ? $"退化辺の疑い（静止長{restMm:F2}mm＜標準辺長15mmの2割）→ メッシュ構築側で潰す案件"
            : length < rest
                ? $"静止長は正常。布は**縮んでいる**（静止長の{(lengthMm / restMm) * 100:F0}%）"
                  + " → ひだの寄り・座屈。型紙寸法を大きくしても直らない"
                : $"静止長は正常。布が実際に**伸びている** → 型紙寸法・クリアランス側の案件";
        return $"ひずみ{strain:F3} 頂点{a}-{b} 静止長{restMm:F2}mm→現在{lengthMm:F2}mm "
             + $"位置({pa.X:F1},{pa.Y:F1},{pa.Z:F1})/({pb.X:F1},{pb.Y:F1},{pb.Z:F1}) "
             + $"パネル={DescribePanelOf(a)}/{DescribePanelOf(b)} … {diag}";
    }

    private void DumpSkirtNeighbourhood()
    {
        // Returns the distance between two particles in millimetres, on the assumption that
        // positions are in centimetres.
        double Distance(int left, int right)
        {
            var l = _clothParticleBuffer![left];
            var r = _clothParticleBuffer[right];
            double dx = r.X - l.X, dy = r.Y - l.Y, dz = r.Z - l.Z;
            return Math.Sqrt(dx * dx + dy * dy + dz * dz) * 10.0;
        }

        var gridNullable = _skirtGrid;
        if (!gridNullable.HasValue || _clothParticleBuffer == null) return;
        var grid = gridNullable.Value;
        uint b_idx;
        if (RbfxBridge.ClothGetWorstStrainParticle(_clothSim,
            out _, out var a, out b_idx, out _, out _, out _) != RbfxApiResult.Ok) return;
        int rows = grid.Item1, cols = grid.Item2;
        // Proceeds only if the skirt grid covers the whole particle buffer, so that row and column
        // arithmetic on particle indices is valid.
        if (rows * cols != _clothParticleBuffer.Length) return;
        // For example, particle 37 on a 16-column grid is row 2, column 5.
        int vertexRow = (int)a / cols;
        int vertexColumn = (int)a % cols;

        // Visits from two rows above to three rows below the worst vertex, clipped to the grid.
        for (int row = Math.Max(0, vertexRow - 2); row <= Math.Min(rows - 1, vertexRow + 3); row++)
        {
            double circumference = 0.0;
            // Averages horizontal edge lengths around the full ring. The `(c + 1) % cols` wraps
            // the last column back to the first.
            for (int c = 0; c < cols; c++)
                circumference += Distance(row * cols + c, row * cols + (c + 1) % cols);
            circumference /= cols;
            var horizontal = new List<string>();
            var vertical = new List<string>();
            var heights = new List<string>();
            for (int d = -8; d <= 8; d++)
            {
                // Wraps negative offsets, so column 5 with offset −8 on 16 columns gives ((−3 %
                // 16) + 16) % 16 = 13.
                int column = ((vertexColumn + d) % cols + cols) % cols;
                horizontal.Add($"{Distance(row * cols + column, row * cols + (column + 1) % cols),6:F1}");
                // The last row has no row below it, so a blank placeholder stands in for the
                // vertical distance.
                vertical.Add(row + 1 < rows
                    ? $"{Distance(row * cols + column, (row + 1) * cols + column),6:F1}"
                    : "     -");
                heights.Add($"{_clothParticleBuffer[row * cols + column].Y,6:F1}");
            }
        }
    }

    // 右前身頃だけ色を変える（下に潜る側の前身頃を目で確かめるため）。
    // もう一度押すと元のマテリアルに戻す。
    private void OnTintFrontSidesClicked(object? sender, EventArgs e)
    {
        if (_clothPanels == null || _clothPanels.Length == 0)
        {
            SetStatus("色分けする前身頃がありません（先にドレープしてください）。", []);
            return;
        }
        string dir = Path.Combine(AppStoragePaths.DataRoot, "front_tint");
        int ok = 0, total = 0;
        foreach (var render in _clothPanels)
        {
            // Only FrontRight panels with a live component are touched.
            if (render.Panel != PanelId.FrontRight || render.Component == 0) continue;
            total++;
            // MaterialPath keeps the untinted path, so restoring needs no extra state. A recolour
            // that returns null leaves that panel on its original material.
            var path = _frontSidesTinted
                ? render.MaterialPath
                : LayerRecolor.Recolor(render.MaterialPath, dir) ?? render.MaterialPath;
            if (RbfxBridge.StaticModelSetMaterialPath(render.Component, path) == RbfxApiResult.Ok) ok++;
        }
        // The flag flips even when some panels failed to switch, or when none were found.
        _frontSidesTinted = !_frontSidesTinted;
        var msg = total == 0
            ? "右前身頃が見つかりません（前開きの衣服でのみ使えます）。"
            : _frontSidesTinted
                ? $"右前身頃を色分けしました（{ok}/{total}枚）。**色が変わっている方が下（潜る側）**です。"
                : $"色分けを戻しました（{ok}/{total}枚）。";
        SetStatus(msg, []);
    }

    private void OnWearOverClicked(object? sender, EventArgs e)
    {
        // 内側の層がまだ無ければ、入れた瞬間の状態をいま控える。
        if (_innerLayer == null)
        {
            // Captures the current drape as the inner layer the first time only, and keeps reusing
            // that capture until the mode is turned off.
            CaptureInnerLayer();
        }
        if (_innerLayer == null)
        {
            SetStatus($"重ね着: 内側にする層がありません。\n  理由: {_innerLayerWhyNot}"
                      + $"（収束した={_isClothConverged}、三角形={_drapeGarmentTriangles.Length}、"
                      + $"粒子={_clothParticleBuffer?.Length ?? 0}、倍率={_clothWorldScale:F1}）", []);
            return;
        }

        // The toggle happens only after an inner layer is confirmed to exist.
        _wearOverInnerLayer = !_wearOverInnerLayer;
        if (_wearOverInnerLayer)
        {
            // This flag keeps the current drape on screen as a held layer while the next garment
            // drapes over it.
            _keepCurrentAsHeldLayer = true;
            SetStatus(
                $"重ね着: **入**（内側＝{_innerLayer.Value.Item5}、頂点{_innerLayer.Value.Item1.Length}／胴{_innerLayer.Value.Item3.Length}）。"
                + "\n  内側の色を替えます（白→黄／黒→赤／青→紫／緑→橙）。**外から黄や赤が見えたら、そこは内側が食み出しています。**"
                + "\n  次のドレープは**ゆとりだけ重ね着前提にして、体の上で**収束させます（内側は衝突体にしません）。いまの表示はそのまま残ります。"
                + "\n  衣服を選び直して「ドレープ開始」を押してください。"
                + (_innerLayerWasConverged ? string.Empty : "\n  **注意: 控えた形は収束していません。** 内側の厚みが出ません。"), []);
            return;
        }

        // Turning off clears the held meshes and forgets the captured layer, so the next turn-on
        // captures afresh.
        _keepCurrentAsHeldLayer = false;
        ClearHeldLayers();
        _innerLayer = null;
        SetStatus("重ね着: 切（残していた層を消しました。次のドレープは体の上に直接）。", []);
    }

    // 重ね着の内側層が外側の服から食み出している量を測り、押し込めた頂点は控えた層と表示へ反映する。
    private string MeasureLayerExposure()
    {
        // Returns an empty string whenever there is nothing to measure, so the caller can append
        // the result unconditionally.
        if (!_wearOverInnerLayer || _innerLayer == null || _clothParticleBuffer == null
            || _clothParticleBuffer.Length == 0 || _drapeGarmentTriangles.Length == 0
            || _clothWorldScale <= 1e-6)
        {
            return string.Empty;
        }
        try
        {
            double scale = _clothWorldScale;
            var mesh = _innerLayer.Value;
            // 正式の寸法（Z-up）→表示の座標（Y-up）。
            var profile = new Vec3[mesh.Item1.Length];
            for (int i = 0; i < profile.Length; i++)
            {
                var p = mesh.Item1[i];
                // Formal (x, y, z) becomes display (x·s, z·s, −y·s). With s = 100, (0.1, 0.2, 1.5)
                // becomes (10, 150, −20).
                profile[i] = new Vec3(p.X * scale, p.Z * scale, -p.Y * scale);
            }
            var body = new Vec3[_clothParticleBuffer.Length];
            for (int i = 0; i < body.Length; i++)
            {
                var p = _clothParticleBuffer[i];
                body[i] = new Vec3(p.X, p.Y, p.Z);
            }
            var exposure = LayerExposure.Measure(
                profile, mesh.Item2, mesh.Item3, body, _drapeGarmentTriangles, _clothBodyWorldVertices, mesh.Item4);
            if (exposure == null) return string.Empty;
            string message = $"\n重ね着（内側＝{mesh.Item5}）: {exposure}"
                             + "（袖も含む。前開きの衣服では、開いた前から見えるぶんは正常）";

            // Exposure is measured before tucking. The explanation of what stays exposed is
            // computed after the tuck call, against the same profile array.
            var tuck = LayerTuck.Tuck(
                profile, mesh.Item2, body, _drapeGarmentTriangles, _clothBodyWorldVertices);
            string whyStill = LayerTuck.WhyStillExposed(
                profile, mesh.Item2, mesh.Item4, body, _drapeGarmentTriangles, _clothBodyWorldVertices);
            if (tuck != null && tuck.Moved > 0)
            {
                // 押し込めた形を正式の寸法へ戻して控えた層に残す。
                double toFormal = 1.0 / _clothWorldScale;
                var back = new Vec3[profile.Length];
                for (int i = 0; i < back.Length; i++)
                {
                    var p = profile[i];
                    // This inverts the earlier mapping: display (X, Y, Z) returns to formal (X/s,
                    // −Z/s, Y/s), so (10, 150, −20) gives back (0.1, 0.2, 1.5).
                    back[i] = new Vec3(p.X * toFormal, -p.Z * toFormal, p.Y * toFormal);
                }
                // The converted shape replaces the captured inner layer, so later measurements
                // start from it.
                _innerLayer = (back, mesh.Item2, mesh.Item3, mesh.Item4, mesh.Item5);
                // 表示中の控えた層へ押し込めた形を送り、表示上の最大変位を記す。
                double shown = 0;
                foreach (var render in _heldClothPanels!)
                {
                    for (int i = 0; i < render.RenderToPhysics.Length && i < render.RenderBuffer.Length; i++)
                    {
                        int pointIndex = render.RenderToPhysics[i];
                        // Render vertices whose physics index falls outside the inner layer's
                        // vertex range are left where they are.
                        if (pointIndex < 0 || pointIndex >= profile.Length) continue;
                        var p = profile[pointIndex];
                        var b = render.RenderBuffer[i];
                        double dx = p.X - b.X, dy = p.Y - b.Y, dz = p.Z - b.Z;
                        shown = Math.Max(shown, Math.Sqrt(dx * dx + dy * dy + dz * dz));
                        render.RenderBuffer[i] = new RbfxVector3((float)p.X, (float)p.Y, (float)p.Z);
                    }
                    RbfxBridge.DynamicMeshSetPositions(render.Mesh, render.RenderBuffer);
                }
                // The maximum displacement is measured in display units and multiplied by 10 to
                // report millimetres.
                message += $"\n  {tuck}\n  表示へ送った実変位の最大={shown * 10:F1}mm";
            }

            message += whyStill;
            return message;
        }
        catch (Exception)
        {
            // Any exception yields an empty string, so the status message simply lacks the
            // layering part.
            return string.Empty;
        }
    }

    /// <summary>
    /// Copies the current particle positions so they can be compared later, for example by
    /// ReportVZoneMoves. Returns null when no buffer exists.
    /// </summary>
    private Vec3[]? SnapshotParticles()
    {
        if (_clothParticleBuffer == null) return null;
        var snapshot = new Vec3[_clothParticleBuffer.Length];
        for (int i = 0; i < snapshot.Length; i++)
        {
            var p = _clothParticleBuffer[i];
            snapshot[i] = new Vec3(p.X, p.Y, p.Z);
        }
        return snapshot;
    }

    // 物理粒子 → パネル名。ドレープの三角形のパネルを先に引き、セクターの対応表で上書きする。
    private Dictionary<int, string> BuildVertexPanelNames()
    {
        // Ids that are not listed fall back to the enum name.
        static string Label(PanelId id) => id switch
        {
            PanelId.Front => "前身頃",
            PanelId.FrontLeft => "左前身頃",
            PanelId.FrontRight => "右前身頃",
            PanelId.Back => "後ろ見頃",
            PanelId.LeftSleeve => "左袖",
            PanelId.RightSleeve => "右袖",
            PanelId.CollarStand => "台襟",
            PanelId.CollarFall => "上襟",
            PanelId.CollarFallRight => "上襟(右)",
            _ => id.ToString(),
        };

        var names = new Dictionary<int, string>();
        // The loop is bounded by both arrays. A vertex shared between panels keeps the label of
        // the last triangle that touches it, unless the sector map later overrides it.
        for (int t = 0; t < _drapeGarmentTriangles.Length && t < _drapeTrianglePanels.Length; t++)
        {
            foreach (int vertex in _drapeGarmentTriangles[t])
            {
                names[vertex] = Label(_drapeTrianglePanels[t]);
            }
        }
        if (_sectorPanelByPhysicsIndex != null)
        {
            foreach (var (vertex, panel) in _sectorPanelByPhysicsIndex)
            {
                names[vertex] = Label(panel);
            }
        }
        return names;
    }

    // 打ち合わせ上端より上・中心から 12cm 以内で動いた頂点を、パネル別に数える。
    private void ReportVZoneMoves(string tag, Vec3[]? before)
    {
        try
        {
            // Returns quietly when there is no snapshot or the particle count has changed since it
            // was taken.
            if (before == null || _clothParticleBuffer == null || before.Length != _clothParticleBuffer.Length) return;
            // With no lap top known, the height threshold becomes negative infinity, so the height
            // test passes for every particle.
            double lapTop = LapTopWorldY() ?? double.NegativeInfinity;
            var names = BuildVertexPanelNames();
            var byPanel = new Dictionary<string, (int Count, double MaxCm)>();
            var moves = new List<(double Cm, string Text)>();
            for (int i = 0; i < before.Length; i++)
            {
                var p = _clothParticleBuffer[i];
                double dx = p.X - before[i].X, dy = p.Y - before[i].Y, dz = p.Z - before[i].Z;
                double moved = Math.Sqrt(dx * dx + dy * dy + dz * dz);
                // A particle is skipped if it moved less than the clearance radius, sits at or
                // below the lap top plus its margin, or lies more than 12cm from the centre line.
                if (moved < ClearanceSectionCylinderRadiusCm
                    || p.Y <= lapTop + FrontLapFixer.LapTopMarginCm
                    || Math.Abs(p.X) > 12.0) continue;
                string name = names.TryGetValue(i, out var found) ? found : "?";
                // Keeps a count and the largest move for each panel. For example, (2, 1.5)
                // followed by a 2.0cm move becomes (3, 2.0).
                byPanel[name] = byPanel.TryGetValue(name, out var agg)
                    ? (agg.Count + 1, Math.Max(agg.MaxCm, moved))
                    : (1, moved);
                moves.Add((moved, $"{name}#{i}({p.X:F1},{p.Y:F1},{p.Z:F1}) {moved:F1}cm"));
            }
        }
        catch (Exception)
        {
        }
    }
}
