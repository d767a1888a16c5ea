/*
 * Reads generated panel texture files with their UV range and optional sleeve-cap curve, maps
 * drape panel ids to texture keys, and caches texture paths per pattern parameters and body. On
 * save, it collects render UVs from the drape's cached panels and sector panels, builds binding,
 * UV-layout, mesh and manifest snapshots, and writes them into a new variant folder. The texture
 * set is resolved before anything is written, and PBR assets are written before the JSON files.
 * The manifest is written last, and the saved files are then validated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Numerics;
using NorroRia.Rbfx;
using NorroRia.Pattern;
using Microsoft.Maui.Storage;
using RbfxMauiHost.Native;

namespace NorroRia.Pages;

public partial class ClothingDesignPage
{
    /// <summary>
    /// 生成済みテクスチャファイル群（{textureId}.xml / {textureId}.png / {textureId}.uv.json）を読み込み、
    /// XMLパス・UV範囲・袖山カーブを返す。
    /// ファイルが欠けている、または uvScaleVersion が 2 でなければ null を返す。
    /// </summary>
    private (string, float, float, float, float, SleeveCapCurve?)? TryLoadPatternTexture(string textureId)
    {
        // All three files share one directory and are named after the texture id, so a missing id
        // or a rename affects all of them together.
        string textureDir = PatternTextureDirectory();
        string xmlPath = Path.Combine(textureDir, $"{textureId}.xml");
        string pngPath = Path.Combine(textureDir, $"{textureId}.png");
        string uvPath = Path.Combine(textureDir, $"{textureId}.uv.json");
        // Without the XML or UV file there is nothing to return, so the method fails before any
        // parsing.
        if (!File.Exists(xmlPath) || !File.Exists(uvPath))
        {
            return null;
        }

        // The PNG path is not returned, but a missing or zero-byte PNG still counts as an
        // incomplete texture and yields null.
        if (!File.Exists(pngPath) || new FileInfo(pngPath).Length == 0)
        {
            return null;
        }

        try
        {
            // The document is disposed when the try block ends, so every element read below must
            // stay inside it.
            using var uvDoc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(uvPath));
            var root = uvDoc.RootElement;
            // Only version 2 is accepted. A missing property or any other number yields null, and
            // a non-integer value makes GetInt32 throw, which the catch below also turns into
            // null.
            if (!root.TryGetProperty("uvScaleVersion", out var versionElement) || versionElement.GetInt32() != 2)
            {
                return null;
            }

            SleeveCapCurve? capCurve = null;
            // The cap curve is optional and needs all three of capU, capV and hemV. If any is
            // absent, capCurve stays null and the UV range is still returned.
            if (root.TryGetProperty("capU", out var capUElement)
                && root.TryGetProperty("capV", out var capVElement)
                && root.TryGetProperty("hemV", out var hemVElement))
            {
                var arcU = capUElement.EnumerateArray().Select(element => element.GetDouble()).ToArray();
                var arcV = capVElement.EnumerateArray().Select(element => element.GetDouble()).ToArray();
                // The curve needs at least two points with matching U and V counts. Otherwise it
                // is dropped without error.
                if (arcU.Length >= 2 && arcU.Length == arcV.Length)
                {
                    // Entry 0 stays 0 and each later entry adds the straight-line distance between
                    // consecutive (u, v) points. For example, points (0,0), (3,4), (3,5) give 0,
                    // 5, 6.
                    var cumulativeArcLength = new double[arcU.Length];
                    for (int index = 1; index < arcU.Length; index++)
                    {
                        cumulativeArcLength[index] = cumulativeArcLength[index - 1]
                            + Math.Sqrt((arcU[index] - arcU[index - 1]) * (arcU[index] - arcU[index - 1])
                                + (arcV[index] - arcV[index - 1]) * (arcV[index] - arcV[index - 1]));
                    }

                    // This finds the highest V on the curve. The strict greater-than keeps the
                    // earliest index on ties; in the example V = 0, 4, 5 gives index 2, whose arc
                    // length 6 becomes the cap-top position passed to SleeveCapCurve.
                    int topIndex = 0;
                    for (int index = 1; index < arcV.Length; index++)
                    {
                        if (arcV[index] > arcV[topIndex])
                        {
                            topIndex = index;
                        }
                    }

                    // When the UV file has no cuffRatio, 1.0 is used.
                    double cuffRatio = root.TryGetProperty("cuffRatio", out var cuffRatioElement)
                        ? cuffRatioElement.GetDouble()
                        : 1.0;
                    capCurve = new SleeveCapCurve(
                        arcU,
                        arcV,
                        cumulativeArcLength,
                        cumulativeArcLength[topIndex],
                        hemVElement.GetDouble(),
                        cuffRatio);
                }
            }

            // uMin, uMax, vMin and vMax are required. GetProperty throws when one is missing, and
            // that throw ends in the catch below.
            return (
                xmlPath,
                root.GetProperty("uMin").GetSingle(),
                root.GetProperty("uMax").GetSingle(),
                root.GetProperty("vMin").GetSingle(),
                root.GetProperty("vMax").GetSingle(),
                capCurve);
        }
        catch (Exception)
        {
            // Parse errors, wrong element types and missing keys all return null, the same result
            // as missing files, so callers cannot tell these cases apart.
            return null;
        }
    }

    /// <summary>
    /// ドレープが用いるパネル識別子から、保存テクスチャキーへ写す。
    /// </summary>
    private static string PanelIdToTextureId(PanelId id) => id switch
    {
        PanelId.Front => "front",
        PanelId.FrontLeft => "front_left",
        PanelId.FrontRight => "front_right",
        PanelId.LapelLeft => "lapel_left",
        PanelId.LapelRight => "lapel_right",
        PanelId.Back => "back",
        PanelId.LeftSleeve => "left_sleeve",
        PanelId.RightSleeve => "right_sleeve",
        PanelId.CollarStand => "collar_stand",
        PanelId.CollarFall => "collar_fall",
        PanelId.CollarFallRight => "collar_fall_right",
        PanelId.Skirt => "skirt",
        PanelId.PantsFrontLeft => "pants_front_left",
        PanelId.PantsFrontRight => "pants_front_right",
        PanelId.PantsBackLeft => "pants_back_left",
        PanelId.PantsBackRight => "pants_back_right",
        _ => string.Empty,
    };

    /// <summary>
    /// パネルのテクスチャパスをキャッシュする。型紙パラメータまたは人体が変わった場合は
    /// キャッシュを破棄してから登録する。
    /// </summary>
    private void CachePatternTexture(string panelId, string texturePath, PatternParams pp)
    {
        // A body must be loaded. The throw happens before the cache is touched, so a failed call
        // leaves the cache unchanged.
        string bodyId = _loadedBodyPattern?.BodyId
            ?? throw new InvalidOperationException("人体情報がありません。");
        // The cache belongs to one pattern-parameter set and one body. If either differs (by the
        // != comparison on the params), every cached path is discarded first, so paths from
        // different parameters or bodies never mix.
        if (_patternTextureParams != pp || _patternTextureBodyId != bodyId)
        {
            _patternTexturePaths.Clear();
            _patternTextureParams = pp;
            _patternTextureBodyId = bodyId;
        }

        // Registering the same panel id again replaces the earlier path.
        _patternTexturePaths[panelId] = texturePath;
    }

    /// <summary>
    /// 現在の衣服レシピに必要な保存テクスチャパスを返す。
    /// 必要なファイルが無ければ保存を止める。
    /// </summary>
    private IReadOnlyDictionary<string, string> GetPatternTexturesForSave()
    {
        string textureDirectory = PatternTextureDirectory();
        // Resolve prefers the cached path when that file exists and is non-empty. Otherwise it
        // tries the given file name in the texture directory, and returns an empty string when
        // neither is usable; an empty string marks the texture as missing.
        string Resolve(string key, string fallbackFile)
        {
            if (_patternTexturePaths.TryGetValue(key, out string? cached)
                && File.Exists(cached)
                && new FileInfo(cached).Length > 0)
            {
                return cached;
            }

            string conventionPath = Path.Combine(textureDirectory, fallbackFile);
            return File.Exists(conventionPath) && new FileInfo(conventionPath).Length > 0
                ? conventionPath
                : string.Empty;
        }

        // With no recipe loaded, the id falls back to "tshirt", which takes the final else branch
        // below.
        string recipeId = _viewModel.Recipe?.Id ?? "tshirt";
        var textures = new Dictionary<string, string>(StringComparer.Ordinal);
        if (recipeId == "vest"
            || recipeId == "cardigan"
            || recipeId == "jacket")
        {
            // Vests need only the two front halves and the back; cardigans and jackets add sleeves
            // and collar parts in the nested branch.
            textures["front_left"] = Resolve("front_left", "front_left.png");
            textures["front_right"] = Resolve("front_right", "front_right.png");
            textures["back"] = Resolve("back", "back.png");
            if (recipeId == "cardigan"
                || recipeId == "jacket")
            {
                textures["left_sleeve"] = Resolve("left_sleeve", "left_sleeve.png");
                textures["right_sleeve"] = Resolve("right_sleeve", "right_sleeve.png");
                textures["collar_stand"] = Resolve("collar_stand", "collar_stand.png");
                textures["collar_fall"] = Resolve("collar_fall", "collar_fall.png");
                // The right falling collar has its own cache key, but when it is not cached it
                // falls back to the shared collar_fall.png file.
                textures["collar_fall_right"] = Resolve("collar_fall_right", "collar_fall.png");
            }
        }
        else if (recipeId == "poloshirt")
        {
            textures["front"] = Resolve("front", "front.png");
            textures["back"] = Resolve("back", "back.png");
            textures["left_sleeve"] = Resolve("left_sleeve", "left_sleeve.png");
            textures["right_sleeve"] = Resolve("right_sleeve", "right_sleeve.png");
            textures["collar_stand"] = Resolve("collar_stand", "collar_stand.png");
            textures["collar_fall"] = Resolve("collar_fall", "collar_fall.png");
            textures["placket"] = Resolve("placket", "placket.png");
            textures["pocket"] = Resolve("pocket", "pocket.png");
        }
        else
        {
            textures["front"] = Resolve("front", "front.png");
            textures["back"] = Resolve("back", "back.png");
            // The default branch looks up the left sleeve under the "sleeve" key and sleeve.png.
            string leftSleeveTexture = Resolve("sleeve", "sleeve.png");
            textures["left_sleeve"] = leftSleeveTexture;
            textures["right_sleeve"] = Resolve("right_sleeve", "right_sleeve.png");
            // When no separate right sleeve texture exists, the right sleeve reuses the left
            // sleeve path. If both are missing, both stay empty and the check below fails.
            if (string.IsNullOrWhiteSpace(textures["right_sleeve"]))
            {
                textures["right_sleeve"] = leftSleeveTexture;
            }
        }
        // Applique textures are added only for non-blank ids not already in the set. An applique
        // whose file cannot be found is left out instead of failing the save.
        foreach (AppliquePatchRender render in _appliquePatches ?? Array.Empty<AppliquePatchRender>())
        {
            if (!string.IsNullOrWhiteSpace(render.TextureId)
                && !textures.ContainsKey(render.TextureId))
            {
                string conventionPath = Resolve(render.TextureId, render.TextureId + ".png");
                if (!string.IsNullOrWhiteSpace(conventionPath))
                {
                    textures[render.TextureId] = conventionPath;
                }
            }
        }
        // Any required texture that resolved to an empty string stops the save with a
        // recipe-specific message. Optional applique entries never reach this check, because empty
        // ones were never added.
        if (textures.Values.Any(path => string.IsNullOrWhiteSpace(path)))
        {
            string generateMessage = recipeId == "vest"
                || recipeId == "cardigan"
                || recipeId == "jacket"
                ? "保存前に「型紙を生成」を実行し、front_left/front_right/back"
                    + (recipeId == "cardigan" || recipeId == "jacket"
                        ? "/left_sleeve/right_sleeve/collar_stand/collar_fall"
                        : "")
                    + " のテクスチャを生成してください。"
                : recipeId == "poloshirt"
                    ? "保存前に「型紙を生成」を実行し、front/back/left_sleeve/right_sleeve/collar_stand/collar_fall/placket/pocket のテクスチャを生成してください。"
                    : "保存前に「基本トルソから前身頃生成＋実行」「基本トルソから後ろ見頃生成＋実行」「袖生成（AH測定→袖作図）」を実行してください。";
            // In the save handler this throw lands in its catch and is shown as a status message.
            throw new InvalidOperationException(generateMessage);
        }
        return textures;
    }

    /// <summary>
    /// This is an async void event handler, so only exceptions raised inside its try block become
    /// status messages.
    /// </summary>
    private async void OnSaveDrapeStateClicked(object? sender, EventArgs e)
    {
        // Saving requires a converged simulation, checked before any data is gathered.
        if (!_isClothConverged)
        {
            SetStatus("まだ収束判定が完了していません。収束後に保存できます。");
            return;
        }
        if (_clothParticleBuffer == null || _clothOriginalTriangles == null)
        {
            SetStatus("保存失敗: ドレープ状態がありません。先にドレープを実行してください。");
            return;
        }

        // 生成済みの全パネルからUVを読み込む。
        var savePanels = new List<(PanelId Id, int[] LocalToPhysics, int[][] Triangles, double[] U, double[] V)>();

        // ドレープが実際に参照している render-local UV を使う。
        CachedPanelUv[]? drapeUvs = _drapePanelUvs;
        // Only panels present in both the cached panel list and the render-UV table are saved.
        // Panels with no render UV are skipped.
        if (drapeUvs is { Length: > 0 } && _drapeRenderUvs is not null)
        {
            var renderUvs = _drapeRenderUvs;
            foreach (CachedPanelUv uvInfo in drapeUvs)
            {
                if (!renderUvs.TryGetValue(uvInfo.Id, out (double[] U, double[] V) renderUv))
                {
                    continue;
                }
                // U and V must each have one entry per render vertex in LocalToPhysics. One
                // mismatched panel aborts the whole save, before any folder is created.
                if (renderUv.U.Length != uvInfo.LocalToPhysics.Length
                    || renderUv.V.Length != renderUv.U.Length)
                {
                    SetStatus($"保存失敗: {uvInfo.Id} のUVの長さが頂点数と違います"
                        + $"（{renderUv.U.Length}/{renderUv.V.Length} 対 {uvInfo.LocalToPhysics.Length}）。");
                    return;
                }

                // The index map and triangles are copied into new arrays; the U and V arrays are
                // referenced as they are.
                savePanels.Add((
                    uvInfo.Id,
                    uvInfo.LocalToPhysics.ToArray(),
                    uvInfo.Triangles.Select(triangle => triangle.ToArray()).ToArray(),
                    renderUv.U,
                    renderUv.V));
            }
        }

        // Sector panels supply their own render grid. A null grid means the panel is not saved.
        foreach (SectorPanelMesh panel in _drapeSectorPanels)
        {
            (int[] Map, int[][] Triangles, double[] U, double[] V)? renderGrid = SectorRenderGrid(panel);
            if (renderGrid is { } grid)
            {
                savePanels.Add((panel.Id, grid.Map, grid.Triangles, grid.U, grid.V));
            }
        }

        // When neither source yielded a panel, there is nothing to bind UVs to, so nothing is
        // written.
        if (savePanels.Count == 0)
        {
            SetStatus("保存失敗: パネルのUV情報がありません。ドレープをやり直してください。");
            return;
        }

        try
        {
            if (_loadedBodyPattern is not BodyMeshLoader.BodyPattern loadedPattern)
            {
                SetStatus("保存失敗: 人体情報がありません。人体メッシュを読み込み直してください。");
                return;
            }
            // The native height comes from the body JSON and becomes 0 when it cannot be read. An
            // explicitly loaded target height takes priority, and a result of 0 or less stops the
            // save.
            float nativeHeightCm = BodyMeshLoader.TryGetNativeHeightCm(loadedPattern.JsonPath) ?? 0f;
            float targetHeightCm = _loadedTargetHeightCm ?? nativeHeightCm;
            if (targetHeightCm <= 0)
            {
                SetStatus("保存失敗: target_height_cm を確定できません。");
                return;
            }

            GarmentRecipe recipe = _viewModel.Recipe
                ?? throw new InvalidOperationException("衣服レシピを読み込み直してください。");
            string garmentId = recipe.Id;
            // The "N" format gives 32 hex digits with no hyphens, so each save gets a new folder
            // name. The display name uses local time, while SavedAtUtc below uses UTC.
            string variantId = Guid.NewGuid().ToString("N");
            string displayName = $"{garmentId}_{DateTime.Now:yyyyMMdd-HHmmss}";

            // The folder nests body id, normalized height, garment id and variant id under the
            // user garments root.
            string heightFolder = NormalizeHeightFolder(targetHeightCm);
            string variantDir = Path.Combine(
                NorroRia.Storage.AppStoragePaths.UserGarments,
                loadedPattern.BodyId,
                heightFolder,
                garmentId,
                variantId);
            Directory.CreateDirectory(variantDir);

            PatternParams pp = ReadParams();
            ResolvedParameters resolvedParameters = ReadResolvedParameters();
            // This throws when a required texture is missing; the catch at the end turns that into
            // the status text.
            IReadOnlyDictionary<string, string> patternTextures = GetPatternTexturesForSave();

            // --- スナップショット構築 ---
            var panelSnapshots = savePanels.Select(panel => new GarmentPanelBindingSnapshot
            {
                PanelId = GetSavedPanelId(panel.Id),
                RenderToPhysics = panel.LocalToPhysics,
            }).ToArray();

            // UVs are stored as float [u, v] pairs, with V taken at the same index as U.
            var uvSnapshots = savePanels.Select(panel => new PanelUvSnapshot
            {
                PanelId = GetSavedPanelId(panel.Id),
                RenderToPhysics = panel.LocalToPhysics,
                Triangles = panel.Triangles,
                Uv = panel.U.Select((u, index) => new[] { (float)u, (float)panel.V[index] }).ToArray(),
            }).ToArray();

            // Each applique patch is converted with its texture id, host panel and UV rectangle
            // corners (U0, V0, U1, V1).
            var appliqueSnapshots = (_appliquePatches ?? Array.Empty<AppliquePatchRender>())
                .Select(render => NorroRia.Storage.GarmentAppliqueSnapshotIo.ToSnapshot(
                    render.Patch,
                    render.TextureId,
                    render.HostPanel,
                    render.UvBounds.MinU,
                    render.UvBounds.MinV,
                    render.UvBounds.MaxU,
                    render.UvBounds.MaxV))
                .ToArray();

            // 骨重みを移送する。
            var (boneBindings, boneNote) = TryTransferBoneWeights(loadedPattern, nativeHeightCm, targetHeightCm);

            // The schema version rises with content: 3 when bone bindings were transferred, 2 when
            // there are appliques but no bones, and 1 otherwise. With no appliques, Appliques is
            // written as null instead of an empty array.
            var bindings = new GarmentBindingsSnapshot
            {
                SchemaVersion = boneBindings != null ? 3 : (appliqueSnapshots.Length > 0 ? 2 : 1),
                BindSpace = "model",
                PinnedVertices = _clothPinnedVertices.ToArray(),
                PanelVertexMap = panelSnapshots,
                Appliques = appliqueSnapshots.Length > 0 ? appliqueSnapshots : null,
                BoneBindings = boneBindings,
            };
            var uvLayout = new PanelUvLayoutSnapshot
            {
                SchemaVersion = 1,
                CheckerTileM = 0.05f,
                Panels = uvSnapshots,
            };

            // PBR assets for the resolved textures are written into the variant folder before any
            // JSON file.
            await WritePbrAssetsAsync(variantDir, patternTextures);

            // Each particle position becomes an [x, y, z] array, and only the first three indices
            // of each original triangle are kept.
            var drapedMesh = new DrapedMeshSnapshot
            {
                VerticesCm = _clothParticleBuffer.Select(v => new[] { v.X, v.Y, v.Z }).ToArray(),
                Triangles = _clothOriginalTriangles
                    .Select(t => new[] { t[0], t[1], t[2] })
                    .ToArray(),
            };

            string sourceMeshFileName = loadedPattern.MeshName;
            string jsonPath = loadedPattern.JsonPath;
            // The hash is taken from the body's JSON file, not from the mesh named by MeshName.
            string meshSha = ComputeFileSha256OrEmpty(jsonPath);

            // NaN, or a negative inside count, means the value was not measured. These become null
            // so the manifest records them as absent rather than as numbers.
            float? avgDisp = float.IsNaN(_lastConvergenceAvgDisplacementCm) ? null : _lastConvergenceAvgDisplacementCm;
            float? maxStrain = float.IsNaN(_lastConvergenceMaxStrain) ? null : _lastConvergenceMaxStrain;
            int? insideCount = _lastConvergenceInsideCount >= 0 ? _lastConvergenceInsideCount : null;
            float? maxPenetration = float.IsNaN(_lastConvergenceMaxPenetrationCm) ? null : _lastConvergenceMaxPenetrationCm;

            // The schema versions recorded in the manifest are copied from the bindings and UV
            // layout objects, so they always match the files written below.
            var manifest = new DrapeStateManifest
            {
                SchemaVersion = 1,
                VariantId = variantId,
                DisplayName = displayName,
                BodyId = loadedPattern.BodyId,
                TargetHeightCm = targetHeightCm,
                GarmentId = garmentId,
                SavedAtUtc = DateTime.UtcNow.ToString("O"),
                GarmentRecipeId = recipe.Id,
                GarmentRecipeVersion = recipe.Version,
                ParameterSchemaVersion = recipe.ParameterSchemaVersion,
                ResolvedParameters = resolvedParameters.ToManifestValues(),
                DerivedParameterVersions = new Dictionary<string, int>(StringComparer.Ordinal)
                {
                    ["body_measurements"] = 1,
                },
                SourceMesh = new
                {
                    identifier = sourceMeshFileName,
                    source_path = jsonPath,
                    sha256 = meshSha,
                },
                PatternParams = new
                {
                    clearance_m = pp.ClearanceM,
                    shoulder_angle_deg = pp.ShoulderAngleDeg,
                    shoulder_length_m = pp.ShoulderLengthM,
                    neckline_offset_m = pp.NecklineOffsetM,
                    target_edge_m = pp.TargetEdgeM,
                    x_band_stability_margin_m = pp.XBandStabilityMarginM,
                    front_neckline_drop_ratio = pp.FrontNecklineDropRatio,
                    back_neckline_drop_ratio = pp.BackNecklineDropRatio,
                    sleeve_length_m = pp.SleeveLengthM,
                    sleeve_cap_height_m = pp.SleeveCapHeightM,
                    sleeve_off_upper_m = pp.SleeveOffUpperM,
                    sleeve_off_lower_front_m = pp.SleeveOffLowerFrontM,
                    sleeve_off_lower_back_m = pp.SleeveOffLowerBackM,
                },
                Convergence = new
                {
                    summary = _convergenceLastSummary,
                    avg_displacement_cm = avgDisp,
                    max_strain = maxStrain,
                    inside_count = insideCount,
                    max_penetration_cm = maxPenetration,
                    required_stable_samples = 4,
                    max_samples = ConvergenceMaxSamples,
                    sampled = _convergenceTotalSamples,
                },
                VertexCount = drapedMesh.VerticesCm.Length,
                TriangleCount = drapedMesh.Triangles.Length,
                Stats = new DrapeStateStats { DrapedVertexCount = drapedMesh.VerticesCm.Length },
                Panels = savePanels.Select(panel => GetSavedPanelId(panel.Id)).ToArray(),
                Assets = new DrapeStateAssets
                {
                    BindingsFile = "garment_bindings.json",
                    UvLayoutFile = "panel_uv_layout.json",
                    MaterialsFile = "materials/garment_material.json",
                    PbrDir = "pbr",
                },
                Schemas = new DrapeStateSchemas
                {
                    BindingsSchemaVersion = bindings.SchemaVersion,
                    UvSchemaVersion = uvLayout.SchemaVersion,
                    MaterialSchemaVersion = 1,
                },
            };

            string manifestPath = Path.Combine(variantDir, "manifest.json");
            string drapedMeshPath = Path.Combine(variantDir, "draped_mesh.json");
            string bindingsPath = Path.Combine(variantDir, "garment_bindings.json");
            string uvLayoutPath = Path.Combine(variantDir, "panel_uv_layout.json");

            // Each file has its own stream, disposed before the next one opens. An exception stops
            // the remaining writes, and the manifest, written last, then never appears.
            await using (FileStream drapedMeshFs = File.Create(drapedMeshPath))
            {
                await System.Text.Json.JsonSerializer.SerializeAsync(drapedMeshFs, drapedMesh,
                    new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            }
            await using (FileStream bindingsFs = File.Create(bindingsPath))
            {
                await System.Text.Json.JsonSerializer.SerializeAsync(bindingsFs, bindings,
                    new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            }
            await using (FileStream uvLayoutFs = File.Create(uvLayoutPath))
            {
                await System.Text.Json.JsonSerializer.SerializeAsync(uvLayoutFs, uvLayout,
                    new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            }
            await using (FileStream manifestFs = File.Create(manifestPath))
            {
                await System.Text.Json.JsonSerializer.SerializeAsync(manifestFs, manifest,
                    new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
            }

            // The written files are checked against the panel count, vertex count, appliques and
            // bone bindings used here. The returned text is appended to the success status.
            string savedValidation = await ValidateSavedDrapeAssetsAsync(
                manifestPath,
                bindingsPath,
                uvLayoutPath,
                drapedMeshPath,
                patternTextures,
                savePanels.Count,
                drapedMesh.VerticesCm.Length,
                _appliquePatches ?? Array.Empty<AppliquePatchRender>(),
                boneBindings);

            // The folder is remembered only after writing and validation have both returned.
            _lastSavedVariantDir = variantDir;
            SetStatus($"ドレープ状態を保存しました（パネル{savePanels.Count}枚・頂点{drapedMesh.VerticesCm.Length}{savedValidation}／{boneNote}）: {variantDir}");
        }
        catch (Exception ex)
        {
            // Missing textures, a missing recipe, I/O errors and any exception from validation all
            // end here as a status message.
            SetStatus("ドレープ状態保存に失敗: " + ex.Message);
        }
    }
}
