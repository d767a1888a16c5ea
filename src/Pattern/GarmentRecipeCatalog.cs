/*
 * Loads garment recipes and their parameter modules bundled with the app
 * (garments/recipes/{id}.json, garments/modules/{module}.json) and resolves the final parameter
 * values. Resolution layers, later winning: module defaults, recipe overrides, the body's size
 * overrides, a preset, then the user's explicit values. Loaded recipes are cached per id.
 */
using System.Text.Json;
using Microsoft.Maui.Storage;

namespace NorroRia.Pattern;

/// <summary>
/// Loading and resolving are separate steps. LoadByRecipeIdAsync gives the recipe together with the
/// merged parameter definitions, and those definitions are then passed to Resolve or
/// ResolveForBodyAsync along with the override layers. The cache and the semaphore are static and
/// shared by every caller.
/// </summary>
public static class GarmentRecipeCatalog
{
    private static readonly JsonSerializerOptions s_options = new() { PropertyNameCaseInsensitive = true };
    private static readonly Dictionary<string, (GarmentRecipe, ParameterDefinition[])> s_cache = new(StringComparer.Ordinal);
    private static readonly SemaphoreSlim s_gate = new(1, 1);

    /// <summary>レシピと、そのモジュールが定める全パラメータ定義（モジュール順・キーの重複は先勝ち）。</summary>
    public static async Task<(GarmentRecipe Recipe, ParameterDefinition[] Definitions)> LoadByRecipeIdAsync(string recipeId)
    {
        // The semaphore lets only one load run at a time, so callers that overlap do not read the
        // same files twice.
        await s_gate.WaitAsync();
        try
        {
            // Only successful loads reach the cache. A missing recipe or module throws before
            // anything is stored, so the next call tries again.
            if (s_cache.TryGetValue(recipeId, out var cached)) return cached;
            GarmentRecipe recipe = await ReadAsync<GarmentRecipe>("garments/recipes/" + recipeId + ".json")
                ?? throw new InvalidOperationException("衣服レシピがありません: " + recipeId);
            var definitions = new List<ParameterDefinition>();
            var keys = new HashSet<string>(StringComparer.Ordinal);
            foreach (string moduleId in recipe.Modules)
            {
                GarmentModule module = await ReadAsync<GarmentModule>("garments/modules/" + moduleId + ".json")
                    ?? throw new InvalidOperationException("衣服モジュールがありません: " + moduleId);
                // The first module in recipe.Modules that defines a key wins, and the same key in
                // a later module is ignored.
                foreach (var d in module.Parameters)
                    if (keys.Add(d.Key)) definitions.Add(d);
            }
            var result = (recipe, definitions.ToArray());
            s_cache[recipeId] = result;
            return result;
        }
        finally { s_gate.Release(); }
    }

    public static ResolvedParameters Resolve(
        IReadOnlyList<ParameterDefinition> definitions,
        IReadOnlyDictionary<string, JsonElement>? explicitOverrides,
        IReadOnlyDictionary<string, JsonElement>? presetOverrides,
        IReadOnlyDictionary<string, JsonElement>? sizeOverrides,
        IReadOnlyDictionary<string, JsonElement>? recipeOverrides)
    {
        var values = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var d in definitions)
            if (d.Default.ValueKind != JsonValueKind.Undefined) values[d.Key] = d.Default;
        // Later layers overwrite earlier ones. For example, a default of 0.5, a recipe value of
        // 0.6 and an explicit value of 0.7 resolve to 0.7. Override keys are copied as given even
        // when no definition declares them. A definition with an Undefined default stays absent
        // unless some layer sets it.
        foreach (var layer in new[] { recipeOverrides, sizeOverrides, presetOverrides, explicitOverrides })
            if (layer is not null)
                foreach (var (k, v) in layer) values[k] = v;
        return new ResolvedParameters(values);
    }

    /// <summary>体型フォルダの寸法上書きを重ねて解く。</summary>
    public static async Task<ResolvedParameters> ResolveForBodyAsync(
        IReadOnlyList<ParameterDefinition> definitions, string bodyId,
        IReadOnlyDictionary<string, JsonElement>? explicitOverrides,
        IReadOnlyDictionary<string, JsonElement>? recipeOverrides)
    {
        var size = await GarmentDefaultsLoader.LoadAsync(bodyId);
        // No preset layer is used here, so the body's size overrides sit between the recipe and
        // the explicit values.
        return Resolve(definitions, explicitOverrides, null, size, recipeOverrides);
    }

    private static async Task<T?> ReadAsync<T>(string path)
    {
        using Stream stream = await FileSystem.OpenAppPackageFileAsync(path);
        // Property names are matched without regard to case. A file whose JSON is the literal null
        // gives null, which the callers turn into an exception.
        return await JsonSerializer.DeserializeAsync<T>(stream, s_options);
    }
}
