/*
 * Stores named garment parameter presets as one JSON list in a single file in the app data folder.
 * Each save or delete reads the whole list, changes it in memory and writes the whole file again.
 * A preset is identified by its recipe id plus its name, and names are compared ignoring case.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Maui.Storage;

namespace NorroRia.Pattern;

/// <summary>
/// ユーザーが保存した衣服パラメータのプリセット。
/// </summary>
public sealed class GarmentUserPreset
{
    public string Name { get; init; } = string.Empty;
    public string RecipeId { get; init; } = string.Empty;
    public int ParameterSchemaVersion { get; init; }

    /// <summary>
    /// Values stay as raw JSON elements keyed by parameter name, so any value type can be stored
    /// and read back without a schema.
    /// </summary>
    public Dictionary<string, JsonElement> Overrides { get; init; } = new(StringComparer.Ordinal);

    // 生地設定は不透明なJSON値として保存する
    public JsonElement? Fabric { get; init; }
}

/// <summary>
/// ユーザー保存プリセットの永続化ストア(AppDataDirectory配下)。
/// </summary>
public static class GarmentUserPresetStore
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    private static string FilePath => Path.Combine(FileSystem.AppDataDirectory, "garment_parameter_presets.json");

    public static async Task<IReadOnlyList<GarmentUserPreset>> LoadAsync()
    {
        // With no file yet there are simply no presets, so the first load returns an empty list
        // instead of throwing.
        if (!File.Exists(FilePath))
        {
            return Array.Empty<GarmentUserPreset>();
        }

        await using FileStream stream = File.OpenRead(FilePath);
        // A file that holds JSON null deserializes to null, and this turns it into an empty list.
        return await JsonSerializer.DeserializeAsync<List<GarmentUserPreset>>(stream, JsonOptions)
            ?? new List<GarmentUserPreset>();
    }

    /// <summary>
    /// 同じレシピ+名前のプリセットは上書き保存する(別名にはしない)。
    /// </summary>
    public static async Task SaveAsync(GarmentUserPreset preset)
    {
        // Keeps every preset except one with the same recipe id (exact match) and the same name
        // ignoring case, so the new preset replaces it and goes to the end of the list.
        List<GarmentUserPreset> all = (await LoadAsync())
            .Where(item => item.RecipeId != preset.RecipeId || !item.Name.Equals(preset.Name, StringComparison.OrdinalIgnoreCase))
            .ToList();
        all.Add(preset);

        // The folder must exist before File.Create, which replaces any existing file with the full
        // list.
        Directory.CreateDirectory(FileSystem.AppDataDirectory);
        await using FileStream stream = File.Create(FilePath);
        await JsonSerializer.SerializeAsync(stream, all, JsonOptions);
    }

    public static async Task<bool> DeleteAsync(string recipeId, string name)
    {
        List<GarmentUserPreset> all = (await LoadAsync()).ToList();
        int removed = all.RemoveAll(item => item.RecipeId == recipeId && item.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        // When nothing matched, the file is not touched. When something was removed, the file
        // already exists, because LoadAsync read those presets from it.
        if (removed == 0)
        {
            return false;
        }

        await using FileStream stream = File.Create(FilePath);
        await JsonSerializer.SerializeAsync(stream, all, JsonOptions);
        return true;
    }
}
