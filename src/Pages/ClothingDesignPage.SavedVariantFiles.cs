/*
 * Builds render-side guide meshes for collar pieces by anchoring each pattern vertex to a
 * front-panel vertex of the drape, then writes and checks the files that make up a saved garment
 * variant. Base-colour picks go into _pbrBaseColorSources and are only used when
 * WritePbrAssetsAsync later runs over the panel masks, so picks must come first. Each mask yields
 * base colour, normal and ORM images, and all panels share one material JSON. Saved drape files
 * are read back and compared with the live vertex count, panel count, bone bindings and applique
 * patches, throwing on the first mismatch. Texture sidecars pair each pattern texture with a
 * material XML and a UV-bounds JSON.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
using NorroRia.Pattern;
using NorroRia.Rbfx;
using static NorroRia.Rbfx.BodyMeshLoader;
using NorroRia.Storage;
using NorroRia.Ui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Color = Microsoft.Maui.Graphics.Color;
using Point = Microsoft.Maui.Graphics.Point;
using Image = SixLabors.ImageSharp.Image;
using RbfxMauiHost.Native;
using SixLabors.Fonts;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using IoPath = System.IO.Path;

namespace NorroRia.Pages;

public partial class ClothingDesignPage
{
    /// <summary>
    /// Fills _poloGuidePanels with one render mesh per collar_stand piece and reports problems
    /// through diagnostics rather than exceptions; every early return happens before
    /// _poloGuidePanels is assigned, so it keeps its previous value.
    /// </summary>
    private void TryCreatePoloGuidePanels(
        WeldedGarment garment,
        RbfxVector3[] worldVertices,
        CachedPanelUv[] solvedPanels,
        out string diagnostics)
    {
        diagnostics = string.Empty;
        PatternPiece[] polos = _generatedPieces.Where(piece => piece.Id == "collar_stand").ToArray();
        if (polos.Length == 0) { diagnostics = "ポロガイド: 追加パーツ型紙なし（先に型紙生成が必要）"; return; }
        CachedPanelUv? front = solvedPanels.FirstOrDefault(panel =>
            panel.Id == PanelId.Front);
        if (front is null)
        {
            diagnostics = "ポロガイド: 前身頃パネルが見つからずスキップ";
            return;
        }
        // front.LocalToPhysics and front.Uv are handed to every anchor search below; an empty
        // mapping would leave nothing to anchor to.
        var frontPhysics = front.LocalToPhysics;
        if (frontPhysics.Length == 0)
        {
            diagnostics = "ポロガイド: 前身頃頂点が空のためスキップ";
            return;
        }
        var frontUv = front.Uv;
        var polosList = new List<GuidePanelRender>();
        var log = new List<string>();
        foreach (PatternPiece polo in polos)
        {
            if (polo.U.Length == 0 || polo.Triangles.Length == 0)
            {
                log.Add($"{polo.Id}:empty");
                continue;
            }
            // Flattens triangle triples into the flat index list the native mesh call takes, e.g.
            // triangles [[0,1,2],[2,1,3]] become 0,1,2,2,1,3; the folded builder may replace it
            // with its own indices.
            uint[] polosIndices = new uint[polo.Triangles.Length * 3];
            for (int i = 0; i < polo.Triangles.Length; i++)
            {
                polosIndices[i * 3] = (uint)polo.Triangles[i][0];
                polosIndices[i * 3 + 1] = (uint)polo.Triangles[i][1];
                polosIndices[i * 3 + 2] = (uint)polo.Triangles[i][2];
            }

            RbfxVector3[] buffer;
            int[] anchors;
            RbfxVector3[] offsets; 
            // The specialised builders supply their own vertices, anchors and offsets; when one
            // returns false, or for any other id, the fallback below places each pattern vertex at
            // its nearest front vertex.
            if (polo.Id == "collar_stand"
                && BuildFoldedAndFreeStandPanel(
                    polo,
                    out RbfxVector3[] foldDumb,
                    out int[] foldAnchors,
                    out RbfxVector3[] foldOffsets,
                    out uint[] foldIndices,
                    garment,
                    frontPhysics,
                    frontUv,
                    worldVertices)) { buffer = foldDumb; anchors = foldAnchors; offsets = foldOffsets; polosIndices = foldIndices; }
            else if (polo.Id == "placket"
                && BuildPlacketPanel(
                    polo,
                    out RbfxVector3[] placketDumb,
                    out int[] placketAnchors,
                    out RbfxVector3[] placketOffsets, garment, frontPhysics, frontUv, worldVertices)) { buffer = placketDumb; anchors = placketAnchors; offsets = placketOffsets;}
            else
            {
                buffer = new RbfxVector3[polo.U.Length];
                anchors = new int[polo.U.Length];
                offsets = new RbfxVector3[polo.U.Length];
                // Each vertex copies its anchor's world position and is pushed along Z by the
                // piece's layer depth, so every offset is (0, 0, depth); with depth 0.3, an anchor
                // at (10, 120, 5) gives (10, 120, 5.3).
                float depth = PieceDepthOffset(polo.Id);
                for (int i = 0; i < polo.U.Length; i++)
                {
                    int anchor = NearestFrontPhysicsIndex(polo.U[i], polo.V[i], frontPhysics, frontUv, worldVertices);
                    anchors[i] = anchor;
                    RbfxVector3 c = worldVertices[anchor];
                    var world = new RbfxVector3 { X = c.X, Y = c.Y, Z = c.Z + depth };
                    buffer[i] = world;
                    offsets[i] = new RbfxVector3 { X = world.X - c.X, Y = world.Y - c.Y, Z = world.Z - c.Z };
                }
            }

            // UVs are sized from the final buffer, which can hold more vertices than the pattern
            // when a builder produced it.
            float[] uv = new float[buffer.Length * 2];
            for (int i = 0; i < buffer.Length; i++)
            {
                if (polo.Id == "collar_stand")
                {
                    // collar_stand UVs treat the buffer as vertex pairs: even indices on row 0,
                    // odd on row 1, with U running 0..8 along the pairs. With 10 vertices there
                    // are 5 columns, so vertex 7 is row 1, column 3, U = 3/4 × 8 = 6.
                    int columns = Math.Max(1, buffer.Length / 2);
                    int row = i % 2;
                    int column = i / 2;
                    uv[i * 2] = columns <= 1 ? 0f : (float)column / (columns - 1) * 8f;
                    uv[i * 2 + 1] = row;
                }
                else
                {
                // Other pieces reuse the pattern UV divided by 0.05 with V negated, so U 0.1 maps
                // to 2; buffer indices beyond the pattern reuse its last vertex.
                int source = Math.Min(i, polo.U.Length - 1);
                uv[i * 2] = (float)polo.U[source] / 0.05f;
                uv[i * 2 + 1] = -(float)polo.V[source] / 0.05f;
                }
            }

            // A failed mesh creation only logs and skips this piece; no node is created for it.
            if (RbfxBridge.DynamicMeshCreate((uint)buffer.Length, polosIndices, out ulong meshHandle, uv, false) != RbfxApiResult.Ok)
            {
                log.Add($"{polo.Id}:DynamicMeshCreate失敗");
                continue;
            }
            RbfxBridge.CreateNode("PoloGuide_" + polo.Id, out ulong node);
            RbfxBridge.NodeAttachStaticModel(node, out ulong model);
            RbfxBridge.DynamicMeshAttachToStaticModel(meshHandle, model);
            RbfxBridge.DynamicMeshSetPositions(meshHandle, buffer);
            string assetPath = "Materials/Checker.xml";
            // A material failure is not fatal; its result only appears in the log line.
            RbfxApiResult material = RbfxBridge.StaticModelSetMaterialPath(model, assetPath);
            RbfxBridge.NodeSetEnabled(node, 1);
            // The anchor index range is computed only for the diagnostic line.
            int anchorMin = int.MaxValue;
            int anchorMax = int.MinValue;
            for (int i = 0; i < anchors.Length; i++)
            {
                int a = anchors[i];
                if (a < anchorMin) anchorMin = a;
                if (a > anchorMax) anchorMax = a;
            }

            // Anchors and offsets are stored alongside the render buffer, recording for each
            // vertex which front vertex it follows and how far it sits from it.
            polosList.Add(new GuidePanelRender
            {
                Mesh = meshHandle,
                Node = node,
                AnchorPhysicsIndices = anchors,
                AnchorOffsets = offsets,
                RenderBuffer = buffer,
            });
            log.Add($"{polo.Id}:verts={buffer.Length} tris={polosIndices.Length / 3} anchors=[{anchorMin}..{anchorMax}] {(material == RbfxApiResult.Ok ? "OK" : $"mat失敗{material}")}");
        }
        // Replaced as a whole, holding only the pieces whose mesh was created.
        _poloGuidePanels = polosList.ToArray();
        diagnostics = $"ポロガイド({_poloGuidePanels.Length}): {string.Join(" ", log)}";
    }


    private async void OnSelectPbrBaseColorClicked(object? sender, EventArgs e)
    {
        // Only buttons whose CommandParameter is a string panel id are handled; cancelling the
        // picker gives a null path and changes nothing.
        if (sender is not Button { CommandParameter: string panelId }) return;
        string? path = (await FilePicker.PickAsync(new PickOptions
        {
            PickerTitle = panelId + " のベースカラー画像を選択",
            FileTypes = FilePickerFileType.Images,
        }))?.FullPath;
        if (string.IsNullOrEmpty(path)) return;
        // One pick fills every key the id expands to, so choosing "front" also covers front_left
        // and front_right, the ids that masks are saved under.
        foreach (string key in ExpandPbrPanelKeys(panelId))
            _pbrBaseColorSources[key] = path;
        SetStatus($"{panelId} のベースカラーを選択しました: {IoPath.GetFileName(path)}");
    }


    /// <summary>
    /// Ids not listed map to themselves.
    /// </summary>
    private static string[] ExpandPbrPanelKeys(string panelId) => panelId switch
    {
        "front" => ["front", "front_left", "front_right"],
        "lapel" => ["lapel_left", "lapel_right"],
        _ => [panelId],
    };

    private async Task WritePbrAssetsAsync(
        string variantDir,
        IReadOnlyDictionary<string, string> panelMasks)
    {
        var pbrDir = IoPath.Combine(variantDir, "pbr");
        var materialsDir = IoPath.Combine(variantDir, "materials");
        Directory.CreateDirectory(pbrDir);
        Directory.CreateDirectory(materialsDir);
        var panels = new Dictionary<string, object>(StringComparer.Ordinal);
        foreach (var panelId in panelMasks.Keys)
        {
            var panelDir = IoPath.Combine(pbrDir, panelId);
            Directory.CreateDirectory(panelDir);
            var baseColorPath = IoPath.Combine(panelDir, "base_color.png");
            using (var mask = await Image.LoadAsync<Rgba32>(panelMasks[panelId]))
            {
                var hasSelectedColor = _pbrBaseColorSources.TryGetValue(
                    panelId,
                    out var selectedPath);
                var fabric = FabricForSave(panelId);
                // The fabric is used only when its pixel size equals the mask's; otherwise the
                // user's pick is used, or else the mask image itself serves as the colour.
                var useFabric = fabric is { } fabricPattern
                    && fabricPattern.Width == mask.Width
                    && fabricPattern.Height == mask.Height;
                var colorSourcePath = hasSelectedColor ? selectedPath! : panelMasks[panelId];
                using var colorSource = useFabric
                    ? Image.LoadPixelData<Rgba32>(
                        fabric!.Value.Pixels,
                        fabric.Value.Width,
                        fabric.Value.Height)
                    : await Image.LoadAsync<Rgba32>(colorSourcePath);
                using var color = colorSource.Clone(context =>
                {
                    // Only a user-picked image is mirrored horizontally; fabric and mask sources
                    // are used as they are. Resizing to the mask size lets the pixel loop index
                    // all images alike.
                    if (hasSelectedColor && !useFabric) context.Flip(FlipMode.Horizontal);
                    context.Resize(mask.Width, mask.Height);
                });
                // E.g. fabric Roughness 0.6 gives round(153) = 153; values outside 0..1 clamp to 0
                // or 255.
                var roughness = useFabric
                    ? (byte)Math.Clamp(
                        (int)MathF.Round(fabric!.Value.Roughness * 255f),
                        0,
                        255)
                    : (byte)204;
                using var normal = new Image<Rgba32>(mask.Width, mask.Height);
                using var orm = new Image<Rgba32>(mask.Width, mask.Height);
                for (var y = 0; y < mask.Height; y++)
                    for (var x = 0; x < mask.Width; x++)
                    {
                        // Mask alpha acts as coverage: output alpha = source alpha × coverage /
                        // 255 with integer division, e.g. 200 × 128 / 255 = 100, and uncovered
                        // pixels become transparent in all three images. The normal is flat
                        // (128,128,255) everywhere; the ORM image stores occlusion 255, roughness
                        // in green and metallic 0.
                        var covered = mask[x, y].A;
                        var source = color[x, y];
                        var alpha = (byte)(source.A * covered / 255);
                        color[x, y] = new Rgba32(
                            source.R,
                            source.G,
                            source.B,
                            alpha);
                        normal[x, y] = new Rgba32(
                            (byte)128,
                            (byte)128,
                            (byte)255,
                            alpha);
                        orm[x, y] = new Rgba32(
                            (byte)255,
                            roughness,
                            (byte)0,
                            alpha);
                    }
                await color.SaveAsPngAsync(baseColorPath);
                await normal.SaveAsPngAsync(IoPath.Combine(panelDir, "normal.png"));
                await orm.SaveAsPngAsync(IoPath.Combine(panelDir, "orm.png"));
                // Paths are relative to the materials folder, hence the ../pbr prefix.
                panels[panelId] = new
                {
                    base_color = $"../pbr/{panelId}/base_color.png",
                    normal = $"../pbr/{panelId}/normal.png",
                    orm = $"../pbr/{panelId}/orm.png",
                };
            }
        }
        // panels holds only ids present in panelMasks; picks for ids without a mask are ignored.
        await using var materialFs = File.Create(IoPath.Combine(materialsDir, "garment_material.json"));
        await JsonSerializer.SerializeAsync(
            materialFs,
            new
            {
                schema_version = 1,
                workflow = "metallic_roughness",
                panels,
            },
            new JsonSerializerOptions { WriteIndented = true });
    }

    /// <summary>
    /// Invariant culture keeps '.' as the separator before it is replaced, so 165.5 becomes
    /// "h165_50" in any locale.
    /// </summary>
    private static string NormalizeHeightFolder(float targetHeightCm) =>
        "h" + targetHeightCm.ToString("F2", CultureInfo.InvariantCulture).Replace('.', '_');


    /// <summary>
    /// Returns 64 lowercase hex characters, or an empty string when the path is blank or the file
    /// is missing; read errors propagate.
    /// </summary>
    private static string ComputeFileSha256OrEmpty(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return string.Empty;
        }

        using var stream = File.OpenRead(path);
        using var sha = System.Security.Cryptography.SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(stream)).ToLowerInvariant();
    }


    /// <summary>
    /// Enum values map to the snake_case ids used for saved panels and masks; any other value
    /// throws InvalidOperationException instead of producing a key.
    /// </summary>
    private static string GetSavedPanelId(PanelId panelId)
    {
        return panelId switch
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
            _ => throw new InvalidOperationException($"未対応のパネルIDです: {panelId}"),
        };
    }


    /// <summary>
    /// Checks in order: files exist and are non-empty, manifest version, counts, exact format, bone
    /// bindings, then appliques. Throws FileNotFoundException or InvalidDataException at the first
    /// failure and returns a one-line summary otherwise.
    /// </summary>
    private static async Task<string> ValidateSavedDrapeAssetsAsync(
        string manifestPath,
        string bindingsPath,
        string uvLayoutPath,
        string drapedMeshPath,
        IReadOnlyDictionary<string, string> panelMaskPaths,
        int expectedPanelCount,
        int drapedVertexCount,
        IReadOnlyList<AppliquePatchRender> livePatches,
        GarmentBoneBindingsSnapshot liveBoneBindings)
    {
        foreach (var path in new[]
        {
            manifestPath,
            bindingsPath,
            uvLayoutPath,
            drapedMeshPath,
        }.Concat(panelMaskPaths.Values))
        {
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("保存したドレープ資産が見つかりません。", path);
            }

            if (new FileInfo(path).Length <= 0)
            {
                throw new InvalidDataException($"保存したドレープ資産が空です: {path}");
            }
        }

        await using var stream = File.OpenRead(manifestPath);
        using var document = await JsonDocument.ParseAsync(stream);
        var root = document.RootElement;
        var format = GetString(root, "format");
        var version = GetInt(root, "formatVersion");
        // Versions below 5 are rejected before the stats and panels properties are read.
        if (version < 5)
        {
            throw new InvalidDataException("ドレープ資産の形式が古すぎます。");
        }

        var vertexCount = root.GetProperty("stats").GetProperty("drapedVertexCount").GetInt32();
        var panelCount = root.GetProperty("panels").GetArrayLength();
        if (vertexCount != drapedVertexCount)
        {
            throw new InvalidDataException($"頂点数の保存結果が合いません（ライブ={drapedVertexCount}, 保存={vertexCount}）。");
        }

        if (panelCount != expectedPanelCount)
        {
            throw new InvalidDataException($"パネル数の保存結果が合いません（ライブ={expectedPanelCount}, 保存={panelCount}）。");
        }

        // Even a version of 5 or more must equal CurrentFormatVersion exactly, and the format id
        // must match too.
        if (format != GarmentDrapeSnapshot.FormatId || version != GarmentDrapeSnapshot.CurrentFormatVersion)
        {
            throw new InvalidDataException("ドレープ資産の形式情報が想定外です。");
        }

        await using var bindingsStream = File.OpenRead(bindingsPath);
        var bindings = await JsonSerializer.DeserializeAsync<GarmentBindingsSnapshot>(
            bindingsStream);
        var saved = bindings?.BoneBindings
            ?? throw new InvalidDataException("ドレープ側の結線を読み戻せません。");
        // Validate runs against the live vertex count before the equality test.
        saved.Validate(drapedVertexCount);
        if (saved.DiffAgainst(liveBoneBindings).Length != 0)
        {
            throw new InvalidDataException("保存した骨IDがメモリ上の結線と一致しません。");
        }

        var appliqueSummary = await ValidateSavedAppliquesAsync(
            bindingsPath,
            drapedMeshPath,
            bindings.Appliques,
            livePatches,
            panelMaskPaths.Keys);
        return $"ドレープ資産: {GarmentDrapeSnapshot.RuntimeAssetWalkPath} v{version} / 頂点{vertexCount} / パネル{panelCount}{appliqueSummary}";
    }

  
    /// <summary>
    /// Compares saved applique patches with live ones by resolving both on the saved draped mesh
    /// and reports the largest position difference.
    /// </summary>
    private static async System.Threading.Tasks.Task<string> ValidateSavedAppliquesAsync(
        string bindingsPath,
        string drapedMeshPath,
        GarmentAppliqueSnapshot[]? saved,
        IReadOnlyList<AppliquePatchRender> livePatches,
        IEnumerable<string> savedTextureIds)
    {
        // With no live patches, a non-empty saved list is an error; a null or empty list passes
        // with an empty summary.
        if (livePatches.Count == 0)
        {
            if (saved is { Length: > 0 })
            {
                throw new InvalidDataException(
                    $"当て布が無いのに appliques 節が書かれています。");
            }

            return string.Empty;
        }
        if (saved is null || saved.Length != livePatches.Count)
        {
            throw new InvalidDataException(
                $"当て布の保存数が合いません（画面{livePatches.Count}枚 対 保存{saved?.Length ?? 0}枚）: {bindingsPath}");
        }

        await using var meshStream = File.OpenRead(drapedMeshPath);
        var mesh = await JsonSerializer.DeserializeAsync<DrapedMeshSnapshot>(meshStream)
            ?? throw new InvalidDataException("draped_mesh.json を読み戻せません。");
        var drapedWorld = mesh.VerticesCm.Select(
            v => new Vec3(v[0], v[1], v[2])).ToArray();
        double restoreErr = 0.0;
        int verts = 0;
        foreach (var render in livePatches)
        {
            // Matching is by PieceId; the first saved entry with that id wins, and a missing one
            // throws.
            var s = saved.FirstOrDefault(a => a.PieceId == render.Patch.PieceId)
                ?? throw new InvalidDataException($"当て布 {render.Patch.PieceId} が保存されていません。");
            var patch = GarmentAppliqueSnapshotIo.ToPatch(s);
            if (patch.PatternU.Length != render.Patch.PatternU.Length
                || patch.Triangles.Length != render.Patch.Triangles.Length)
            {
                throw new InvalidDataException(
                    $"当て布 {s.PieceId} の大きさが変わりました"
                    + $"（頂点 {render.Patch.PatternU.Length}→{patch.PatternU.Length} / "
                    + $"三角形 {render.Patch.Triangles.Length}→{patch.Triangles.Length}）。");
            }
            if (s.UvBounds.Length != 4)
            {
                throw new InvalidDataException(
                    $"当て布 {s.PieceId} のUV範囲が4つではありません（{s.UvBounds.Length}個）。");
            }

            var liveWorld = new Vec3[patch.PatternU.Length];
            var savedWorld = new Vec3[render.Patch.PatternU.Length];
            // Both patches are resolved against the same saved draped vertices with the same 100.0
            // argument, so any difference comes from the patch data alone; restoreErr keeps the
            // largest single-vertex distance over all patches.
            AppliqueBuilder.Resolve(patch, drapedWorld, 100.0, liveWorld);
            AppliqueBuilder.Resolve(render.Patch, drapedWorld, 100.0, savedWorld);
            for (int i = 0; i < liveWorld.Length; i++)
            {
                restoreErr = Math.Max(restoreErr, (liveWorld[i] - savedWorld[i]).Length());
            }
            verts += liveWorld.Length;
        }
        var withTextureSet = savedTextureIds.ToHashSet(StringComparer.Ordinal);
        // A patch counts as untextured when its TextureId has no saved mask or its UvBounds pairs
        // are empty ranges (index 1 not above 0, or 3 not above 2); this only adds a note and
        // never throws.
        var untextured = saved.Count(a =>
            !withTextureSet.Contains(a.TextureId)
            || a.UvBounds[1] <= a.UvBounds[0]
            || a.UvBounds[3] <= a.UvBounds[2]);
        var untexturedNote = untextured > 0
            ? $"・**柄の無い当て布{untextured}枚**" : string.Empty;
        return $"・当て布{livePatches.Count}枚 頂点{verts} 復元差{restoreErr:F4}cm{untexturedNote}";
    }


    /// <summary>
    /// One folder per body under AppData/uv_textures; a blank id becomes "_unknown" and characters
    /// invalid in file names become '_'. The folder is created on every call, so callers can write
    /// into it at once.
    /// </summary>
    private string PatternTextureDirectory()
    {
        var bodyId = _loadedBodyPattern?.BodyId ?? string.Empty;
        if (string.IsNullOrWhiteSpace(bodyId))
        {
            bodyId = "_unknown";
        }

        foreach (var invalid in IoPath.GetInvalidFileNameChars())
        {
            bodyId = bodyId.Replace(invalid, '_');
        }

        var dir = IoPath.Combine(Microsoft.Maui.Storage.FileSystem.AppDataDirectory, "uv_textures", bodyId);
        Directory.CreateDirectory(dir);
        return dir;
    }

    
    /// <summary>
    /// Writes &lt;textureId&gt;.xml and &lt;textureId&gt;.uv.json next to the texture file,
    /// replacing any earlier versions.
    /// </summary>
    private void WritePatternTextureSidecars(
        string textureId,
        (string Path, float UMin, float UMax, float VMin, float VMax) tex,
        double[]? patternU = null,
        double[]? patternV = null)
    {
        var dir = IoPath.GetDirectoryName(tex.Path)!;
        var material =
            "<material>\n"
            + "    <technique name=\"Techniques/DiffUnlit.xml\" />\n"
            + $"    <texture unit=\"diffuse\" name=\"{tex.Path}\" />\n"
            + "    <cull value=\"none\" />\n"
            + "</material>\n";
        File.WriteAllText(IoPath.Combine(dir, textureId + ".xml"), material);
        var extra = string.Empty;
        // Sleeve extras are added only when both arrays are given; index i of patternU pairs with
        // index i of patternV.
        if ((textureId == "sleeve" || textureId == "left_sleeve" || textureId == "right_sleeve")
            && patternU is not null && patternV is not null)
        {
            // tip is the vertex with the greatest U, and strict > keeps the first one on ties; its
            // V is taken as the biceps line.
            int tip = 0;
            for (int i = 1; i < patternU.Length; i++)
            {
                if (patternU[i] > patternU[tip])
                {
                    tip = i;
                }
            }

            double bicepsLineV = patternV[tip];
            // Cap points are vertices on or above the biceps line (1e-9 tolerance), grouped by U
            // rounded to 6 decimals, keeping the highest V per group, ordered from largest U down.
            var caps = patternU
                .Select((u, i) => (U: u, V: patternV[i]))
                .Where(p => p.V >= bicepsLineV - 1e-9)
                .GroupBy(p => Math.Round(p.U, 6))
                .Select(g => (U: g.Key, V: g.Max(p => p.V)))
                .OrderByDescending(p => p.U)
                .ToArray();
            if (caps.Length >= 2)
            {
                string capU = string.Join(",", caps.Select(p => p.U.ToString("R", CultureInfo.InvariantCulture)));
                string capV = string.Join(",", caps.Select(p => p.V.ToString("R", CultureInfo.InvariantCulture)));
                // The cuff is made of vertices within 1e-6 of the lowest V, and cuffRatio = cuff
                // width / cap U span: cap U from 0.30 to -0.30 and cuff U from -0.2 to 0.2 give
                // 0.4 / 0.6 ≈ 0.667. Fewer than two cuff points or a zero span give 1.0.
                double hemV = patternV.Min();
                double[] cuffU = patternU.Where((_, i) => Math.Abs(patternV[i] - hemV) < 1e-6).ToArray();
                double cuffFlatLen = caps[0].U - caps[^1].U;
                double cuffRatio = cuffU.Length >= 2 && cuffFlatLen > 1e-9
                    ? (cuffU.Max() - cuffU.Min()) / cuffFlatLen
                    : 1.0;
                extra = $",\"capU\":[{capU}],\"capV\":[{capV}],\"hemV\":{hemV.ToString("R", CultureInfo.InvariantCulture)}"
                    + $",\"cuffRatio\":{cuffRatio.ToString("R", CultureInfo.InvariantCulture)}";
            }
        }

        // uvScaleVersion is always 2; extra stays empty for non-sleeve ids or fewer than two cap
        // points, leaving only the four bounds.
        File.WriteAllText(
            IoPath.Combine(dir, $"{textureId}.uv.json"),
            $"{{\"uvScaleVersion\":{2},\"uMin\":{tex.UMin.ToString("R", CultureInfo.InvariantCulture)},"
            + $"\"uMax\":{tex.UMax.ToString("R", CultureInfo.InvariantCulture)},\"vMin\":{tex.VMin.ToString("R", CultureInfo.InvariantCulture)},\"vMax\":{tex.VMax.ToString("R", CultureInfo.InvariantCulture)}{extra}}}");
    }
}
