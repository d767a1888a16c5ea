/*
 * Reads an optional JSON file bundled with the app for each body id and returns its Overrides map,
 * keeping every result in a static per-id cache. A null result means "use the app defaults" and is
 * cached too. Later calls for the same id return the cached value and never touch the package
 * again. Any failure to open or parse the file becomes that cached null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Maui.Storage;

namespace NorroRia.Pattern;

/// <summary>
/// 体型フォルダの <c>garment_defaults.json</c> を読む。ファイルが無い/読めない体型は
/// <c>null</c>（＝アプリ既定値）。結果はメモリにキャッシュする（体型フォルダは同梱の静的資産）。
/// </summary>
public static class GarmentDefaultsLoader
{
    /// <summary>
    /// Keys are compared ordinally. A stored null means the id was already tried and has no
    /// overrides. TryGetValue tells that apart from an id that was never loaded.
    /// </summary>
    private static readonly Dictionary<string, IReadOnlyDictionary<string, JsonElement>?> s_cache =
        new Dictionary<string, IReadOnlyDictionary<string, JsonElement>?>(StringComparer.Ordinal);

    /// <summary>
    /// Case-insensitive matching lets a JSON key such as "overrides" still bind to the Overrides
    /// property.
    /// </summary>
    private static readonly JsonSerializerOptions s_options = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true,
    };

    /// <summary><paramref name="bodyId"/> の上書き束。無い/読めなければ <c>null</c>。</summary>
    public static async Task<IReadOnlyDictionary<string, JsonElement>?> LoadAsync(string bodyId)
    {
        if (s_cache.TryGetValue(bodyId, out IReadOnlyDictionary<string, JsonElement>? cached))
        {
            return cached;
        }

        try
        {
            using Stream stream =
                await FileSystem.OpenAppPackageFileAsync("bodies/" + bodyId + "/garment_defaults.json");
            GarmentDefaultsFile? file =
                await JsonSerializer.DeserializeAsync<GarmentDefaultsFile>(stream, s_options);
            // The file is null only when the JSON is the literal null, and that case is cached as
            // null as well.
            IReadOnlyDictionary<string, JsonElement>? overrides = file?.Overrides;
            s_cache[bodyId] = overrides;
            return overrides;
        }
        catch
        {
            // ファイルなし・読込失敗はすべて「アプリ既定値」。
            // null をキャッシュするので次回は再試行しない（体型フォルダは再起動なしに変わらない＝実害なし）。
            s_cache[bodyId] = null;
            return null;
        }
    }

    private sealed class GarmentDefaultsFile
    {
        /// <summary>
        /// When the JSON has no Overrides key, this initializer stays in place. The caller then
        /// gets an empty map rather than null.
        /// </summary>
        public Dictionary<string, JsonElement> Overrides { get; init; } = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
    }
}
