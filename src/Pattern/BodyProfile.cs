/*
 * Holds a body's descriptive fields and native height, read from each body's packaged
 * bodyProfile.json and cached per body id for the lifetime of the process.
 */
using System.Text.Json;

namespace NorroRia.Pattern;

/// <summary>身体仕様。JSON のキーは大小文字を区別しない。</summary>
public sealed class BodyProfile {
    public string BodyId { get; init; } = string.Empty;

    public string MeshName { get; init; } = string.Empty;

    public string Gender { get; init; } = string.Empty;

    public string BodyShape { get; init; } = string.Empty;

    public string Resolution { get; init; } = string.Empty;

    /// <summary>モデル本来の身長(cm)。</summary>
    public double NativeHeightCm { get; init; }
}

/// <summary>同梱の身体仕様を読む。</summary>
public static class BodyProfileLoader {
    /// <summary>
    /// Keyed by the exact body id with ordinal comparison; a null entry marks a body that failed to
    /// load, so later calls return null without reopening the file.
    /// </summary>
    private static readonly Dictionary<string, BodyProfile?> _cache = new(StringComparer.Ordinal);

    private static readonly JsonSerializerOptions _options = new() {
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>読めなかったら null。</summary>
    public static async Task<BodyProfile?> LoadAsync(string bodyId) {
        if (_cache.TryGetValue(bodyId, out var cached)) {
            return cached;
        }
        try {
            // The package path is built directly from bodyId, so the id must match the folder name
            // exactly.
            await using var stream = await FileSystem.OpenAppPackageFileAsync($"bodies/{bodyId}/bodyProfile.json");
            var profile = await JsonSerializer.DeserializeAsync<BodyProfile>(stream, _options);
            // A file holding the JSON literal null deserializes to null and is cached the same way
            // as a failure.
            _cache[bodyId] = profile;
            return profile;
        } catch {
            // 失敗も記録して再試行しない。
            _cache[bodyId] = null;
            return null;
        }
    }
}
