/*
 * Reads back the saved drape manifest, bindings and UV layout and throws InvalidDataException on
 * the first mismatch it finds. The manifest's asset names and schema version are checked first,
 * then the panel counts, whether every draped vertex is covered by some panel, the appliques, the
 * bone weights against the live weights, and finally the PBR textures of each masked panel. Each
 * check runs only after the ones before it pass. The summary begins with the applique check's
 * result and grows as later checks pass.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Threading.Tasks;
using NorroRia.Pattern;
using NorroRia.Rbfx;
using NorroRia.Ui;
using RbfxMauiHost.Native;
using SixLabors.ImageSharp.PixelFormats;
using ImageSharpImage = SixLabors.ImageSharp.Image;

namespace NorroRia.Pages;

public partial class ClothingDesignPage : RbfxHostPage, IChromePage
{
    /// <summary>
    /// 保存したドレープ資産（マニフェスト・バインディング・UV配置・PBRテクスチャ）を読み戻し，
    /// 互いに食い違いがないかを確かめる。問題がなければ確認結果の要約を返す。
    /// </summary>
    private static async Task<string> VerifySavedDrapeAssetsAsync(
        string manifestPath,
        string bindingsPath,
        string uvLayoutPath,
        int expectedPanelCount,
        int drapedVertexCount,
        string drapedMeshPath,
        IReadOnlyList<AppliquePatchRender> livePatches,
        IReadOnlyDictionary<string, string> panelMaskPaths,
        GarmentBoneBindingsSnapshot liveBoneBindings)
    {
        // The three JSON files are read one after another, and each stream stays open until the
        // method returns.
        await using var manifestStream = File.OpenRead(manifestPath);
        var manifest = await JsonSerializer.DeserializeAsync<DrapeStateManifest>(manifestStream);

        await using var bindingsStream = File.OpenRead(bindingsPath);
        var bindings = await JsonSerializer.DeserializeAsync<GarmentBindingsSnapshot>(bindingsStream);

        await using var uvLayoutStream = File.OpenRead(uvLayoutPath);
        var uvLayout = await JsonSerializer.DeserializeAsync<PanelUvLayoutSnapshot>(uvLayoutStream);

        // A null manifest makes the first comparison true, so it throws. Otherwise the recorded
        // file names must match these exact relative paths, and both files must hold one entry per
        // expected panel.
        if (manifest?.Assets.BindingsFile != "garment_bindings.json"
            || manifest.Assets.UvLayoutFile != "panel_uv_layout.json"
            || manifest.Assets.MaterialsFile != "materials/garment_material.json"
            || manifest.Assets.PbrDir != "pbr"
            || manifest.Schemas.MaterialSchemaVersion != 1
            || bindings == null
            || uvLayout == null
            || bindings.PanelVertexMap.Length != expectedPanelCount
            || uvLayout.Panels.Length != expectedPanelCount)
        {
            throw new InvalidDataException("保存したドレープ資産の読み戻し検証に失敗しました。");
        }

        // どのパネルにも載っていないドレープ頂点がないかを数える
        var covered = new bool[drapedVertexCount];
        foreach (PanelUvSnapshot panel in uvLayout.Panels)
        {
            // RenderToPhysics and Uv must pair one to one, since each render vertex has one UV.
            if (panel.RenderToPhysics.Length != panel.Uv.Length)
            {
                throw new InvalidDataException(
                    $"{panel.PanelId} の頂点数とUV数が一致しません" +
                    $"（{panel.RenderToPhysics.Length} 対 {panel.Uv.Length}）。");
            }

            foreach (int physicsIndex in panel.RenderToPhysics)
            {
                // The uint cast rejects negative indices and indices at or past the vertex count
                // in one comparison. With 100 vertices, -1 becomes 4294967295 and is skipped
                // without an error.
                if ((uint)physicsIndex < (uint)drapedVertexCount)
                {
                    covered[physicsIndex] = true;
                }
            }
        }

        // With 100 draped vertices of which 98 were hit, uncovered is 2 and saving fails. A vertex
        // count of 0 always passes.
        int uncovered = covered.Count(flag => !flag);
        if (uncovered > 0)
        {
            throw new InvalidDataException(
                $"ドレープメッシュの{uncovered}頂点がどのパネルにも載っていません（全{drapedVertexCount}頂点）。");
        }

        // The panel IDs passed here are the mask dictionary's keys, the same set used for the
        // texture checks below.
        string summary = await ValidateSavedAppliquesAsync(
            bindingsPath, drapedMeshPath, bindings.Appliques, livePatches, panelMaskPaths.Keys);

        // Bone weights are checked only when live weights exist; saved bones alone are not
        // checked.
        if (liveBoneBindings != null)
        {
            GarmentBoneBindingsSnapshot savedBones = bindings.BoneBindings;
            if (savedBones == null)
            {
                throw new InvalidDataException("bone_bindings を書いたのに読み戻せません。");
            }

            // The saved weights must pass IsUsable for this vertex count before they are compared.
            if (!savedBones.IsUsable(drapedVertexCount, out string reason))
            {
                throw new InvalidDataException("読み戻した bone_bindings が使えません: " + reason);
            }

            // An empty diff string means the round trip matched.
            string diff = savedBones.DiffAgainst(liveBoneBindings);
            if (diff.Length > 0)
            {
                throw new InvalidDataException("bone_bindings の保存の往復で差が出ました: " + diff);
            }

            summary += $"・ボーンウェイトの往復差0（{savedBones.VertexCount}点×4本）";
        }

        // PBRテクスチャ3枚の寸法と外形マスク（アルファ）が揃っているかを確かめる
        foreach (string panelId in panelMaskPaths.Keys)
        {
            // The textures are looked up under pbr/<panelId> beside the manifest.
            string pbrDir = Path.Combine(Path.GetDirectoryName(manifestPath), "pbr", panelId);
            using var baseColor = await ImageSharpImage.LoadAsync<Rgba32>(Path.Combine(pbrDir, "base_color.png"));
            using var normal = await ImageSharpImage.LoadAsync<Rgba32>(Path.Combine(pbrDir, "normal.png"));
            using var orm = await ImageSharpImage.LoadAsync<Rgba32>(Path.Combine(pbrDir, "orm.png"));

            // All three images must be the same size, because the pixel loop indexes normal and
            // orm with the base color's bounds.
            if (baseColor.Width != normal.Width || baseColor.Height != normal.Height
                || baseColor.Width != orm.Width || baseColor.Height != orm.Height)
            {
                throw new InvalidDataException(panelId + " のPBRテクスチャ寸法が一致しません。");
            }

            for (int y = 0; y < baseColor.Height; y++)
            {
                for (int x = 0; x < baseColor.Width; x++)
                {
                    // Alpha must match at every pixel, so all three maps share one outline; the
                    // first mismatch throws.
                    if (baseColor[x, y].A != normal[x, y].A || baseColor[x, y].A != orm[x, y].A)
                    {
                        throw new InvalidDataException(panelId + " のPBRテクスチャの外形マスクが一致しません。");
                    }
                }
            }
        }

        return summary;
    }
}
