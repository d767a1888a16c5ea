/*
 * Copies bundled body assets into app storage and rewrites them only when the bundle holds
 * something different or newer. EnsureInstalledAsync first syncs the shared rig definition by byte
 * comparison. It then opens the body's zip and extracts the seed and, if present, the canonical
 * torso, each behind a timestamp check.
 */
using System.IO.Compression;
using NorroRia.Storage;
using Microsoft.Maui.Storage;

namespace NorroRia.Rbfx;

/// <summary>身体アセットを <see cref="AppStoragePaths.BodyMesh"/> へ取り出し、アプリ内ライブラリの
/// <c>canonical_torsos/&lt;body_id&gt;.json</c> も添える。バンドル側が新しければ作り直す。</summary>
public static class BodyAssetInstaller
{
    /// <summary>同梱のリグ定義の置き場所。</summary>
    public static string RigDefinitionPath => Path.Combine(AppStoragePaths.BodyMesh, "rigdef-1.json");

    public static async Task EnsureInstalledAsync(string bodyId)
    {
        await EnsureRigDefinitionAsync();
        string seedTargetPath = Path.Combine(AppStoragePaths.BodyMesh, bodyId, "body_seed.rbfxseed.json");
        Stream archiveStream;
        // A body without a bundled zip is skipped silently, after the rig definition has already
        // been synced.
        try { archiveStream = await FileSystem.OpenAppPackageFileAsync($"bodies/{bodyId}/body_assets.zip"); }
        catch { return; }
        using var _ = archiveStream;
        using var archive = new ZipArchive(archiveStream, ZipArchiveMode.Read);
        // The seed entry is required, and a zip without it throws.
        await ExtractIfNewerAsync(archive.GetEntry("body_seed.rbfxseed.json")
            ?? throw new InvalidOperationException($"body_assets.zip(body_id={bodyId})にbody_seed.rbfxseed.jsonがありません。"), seedTargetPath);
        var canonical = archive.GetEntry("canonical_torso.json");
        if (canonical is not null)
            await ExtractIfNewerAsync(canonical, Path.Combine(CanonicalTorsoDirectory, $"{bodyId}.json"));
    }

    /// <summary>同梱の bodies/rigdef-1.json を <see cref="RigDefinitionPath"/> へ取り出す。<b>内容が同じならそのままにする</b>。</summary>
    private static async Task EnsureRigDefinitionAsync()
    {
        byte[] bundled;
        try
        {
            await using var source = await FileSystem.OpenAppPackageFileAsync("bodies/rigdef-1.json");
            using var memory = new MemoryStream();
            await source.CopyToAsync(memory);
            bundled = memory.ToArray();
        }
        catch { return; }
        string target = RigDefinitionPath;
        // Identical bytes leave the file and its timestamp untouched; a missing bundled file has
        // already returned without touching storage.
        if (File.Exists(target) && (await File.ReadAllBytesAsync(target)).AsSpan().SequenceEqual(bundled)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        await File.WriteAllBytesAsync(target, bundled);
    }

    /// <summary>アプリ内ライブラリ配下の <c>canonical_torsos</c>。</summary>
    private static string CanonicalTorsoDirectory => Path.Combine(AppStoragePaths.Library, "canonical_torsos");

    /// <summary>バンドル側が新しいときだけ取り出し、更新時刻をバンドルに揃える。</summary>
    private static async Task ExtractIfNewerAsync(ZipArchiveEntry entry, string targetPath)
    {
        // The two seconds of slack absorb zip timestamps, which are stored at two-second
        // resolution, so an unchanged entry is not extracted again.
        if (File.Exists(targetPath) && entry.LastWriteTime.UtcDateTime <= File.GetLastWriteTimeUtc(targetPath).AddSeconds(2)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
        await using (var entryStream = entry.Open())
        await using (var outStream = File.Create(targetPath)) await entryStream.CopyToAsync(outStream);
        // Stamping the file with the entry's time makes the next check compare equal, and a local
        // file edited later than the entry's time is not overwritten.
        File.SetLastWriteTimeUtc(targetPath, entry.LastWriteTime.UtcDateTime);
    }
}
