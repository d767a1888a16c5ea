/*
 * Names the saved drape asset format: the format id and version a saved variant's manifest.json
 * carries, and the order in which the runtime walks a variant's files (manifest first, then the
 * draped mesh, the bindings and the panel UV layout), which the save check reports.
 */
namespace NorroRia.Storage;

/// <summary>保存したドレープ資産（manifest.json と各ファイル）の形式。</summary>
public static class GarmentDrapeSnapshot
{
    /// <summary>manifest の format。これ以外は受け取らない。</summary>
    public const string FormatId = "atoi-garment-drape";

    /// <summary>manifest の formatVersion。5 より前の形式は読まない。</summary>
    public const int CurrentFormatVersion = 5;

    /// <summary>読み込み側がたどるファイルの順。</summary>
    public const string RuntimeAssetWalkPath = "manifest.json → draped_mesh.json → garment_bindings.json → panel_uv_layout.json";
}
