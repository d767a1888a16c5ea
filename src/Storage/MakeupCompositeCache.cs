/*
 * Stores one composite PNG per face and setting pair in its own folder under the makeup cache,
 * named by a key computed from the face texture path and the setting. TryGet only checks that the
 * keyed file exists, and PutAsync writes the image, deletes older composites and writes a
 * manifest. Clear removes the whole folder. A changed setting or texture gives a new key, so a
 * stale file is never returned but stays on disk until the next PutAsync or Clear.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;

namespace NorroRia.Storage;

/// <summary>合成結果の保存（ファイル寿命で中身が変わらない前提）。</summary>
public static class MakeupCompositeCache
{
    /// <summary>
    /// Written into every manifest as schemaVersion.
    /// </summary>
    public const int SchemaVersion = 1;
    public const string ManifestFileName = "composite.json";

    /// <summary>
    /// One folder per face and setting, named faceId, then an underscore, then settingId.
    /// </summary>
    public static string DirectoryFor(string faceId, string settingId) =>
        Path.Combine(AppStoragePaths.MakeupCache, faceId + "_" + settingId);

    public static string FileNameFor(string key) => "composite_" + key + ".png";

    /// <summary>中身が変わらない前提で置いた合成画像を返す。</summary>
    public static bool TryGet(string faceId, string settingId, string faceTexturePath, MakeupSetting setting,
        out string compositePath)
    {
        compositePath = "";
        // Without the face texture there is no key to look up, so this counts as a miss.
        if (!File.Exists(faceTexturePath)) return false;
        var key = MakeupSettingIo.ComputeCacheKey(faceTexturePath, setting);
        var path = Path.Combine(DirectoryFor(faceId, settingId), FileNameFor(key));
        if (!File.Exists(path)) return false;
        compositePath = path;
        return true;
    }

    /// <summary>古い合成は消す。今回の合成に付く composite_*_spec.* は残す。</summary>
    public static async Task<string> PutAsync(string faceId, string settingId, string faceTexturePath,
        MakeupSetting setting, Image<Rgba32> composite, CancellationToken ct = default)
    {
        var key = MakeupSettingIo.ComputeCacheKey(faceTexturePath, setting);
        var directory = DirectoryFor(faceId, settingId);
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, FileNameFor(key));
        // The new image is saved before anything is deleted, so a failed save leaves the previous
        // composite in place.
        var tempPath = path + ".tmp";
        try { await composite.SaveAsync(tempPath, CachePngEncoder, ct); }
        catch { try { File.Delete(tempPath); } catch { } throw; }
        File.Move(tempPath, path, true);
        // The pattern needs the underscore, so composite.json is never matched and never deleted
        // here.
        foreach (var file in Directory.EnumerateFiles(directory, "composite_*.*"))
        {
            if (string.Equals(file, path, StringComparison.Ordinal)) continue;
            // Only the gloss files of the current key survive; spec files of older keys share the
            // composite_ prefix and are deleted with their images.
            if (Path.GetFileName(file).StartsWith(Path.GetFileNameWithoutExtension(path) + "_spec.", StringComparison.Ordinal)) continue;
            try { File.Delete(file); } catch { }
        }
        var manifest = new JsonObject
        {
            ["schemaVersion"] = SchemaVersion,
            ["faceId"] = faceId,
            ["settingId"] = settingId,
            ["settingName"] = setting.Name,
            ["key"] = key,
            ["composite"] = FileNameFor(key),
            ["createdAt"] = DateTime.UtcNow.ToString("O"),
        };
        // Overwrites the previous manifest, so it always describes the newest composite.
        await File.WriteAllTextAsync(Path.Combine(directory, ManifestFileName), manifest.ToJsonString(new JsonSerializerOptions { WriteIndented = true }), ct);
        return path;
    }

    public static void Clear(string faceId, string settingId)
    {
        var directory = DirectoryFor(faceId, settingId);
        if (Directory.Exists(directory)) Directory.Delete(directory, true);
    }

    /// <summary>圧縮なし優先。</summary>
    private static readonly PngEncoder CachePngEncoder = new() { CompressionLevel = PngCompressionLevel.NoCompression, FilterMethod = PngFilterMethod.None };
}
