/*
 * Builds and unpacks the transfer archive that moves saved data between devices. PackAsync writes
 * selected items into a timestamped zip: whole folders for garment and face assets under their
 * prefix, and single files plus any paired PNG flat at the root. UnpackAsync reads each entry,
 * sends it through ResolveDestPath to a local folder, and asks the caller before replacing an
 * existing file. Entries that match no known location are listed in UnpackResult.Unknown.
 */
using System.IO;
using System.IO.Compression;

namespace NorroRia.Storage;

/// <summary>
/// アップロード済みデータの一括ダウンロード/一括アップロード用ヘルパー。
/// バイナリ capture は human-readable なファイル名で誰のデータか分かるので、
/// メタ json を含めない。
/// </summary>
public static class TransferZipHelper
{
    /// <summary>zip (shareArchives) を作って返す。</summary>
    public static async Task<string> PackAsync(IReadOnlyList<DataFileItem> items, CancellationToken ct = default)
    {
        Directory.CreateDirectory(AppStoragePaths.ShareArchives);
        // The name has a timestamp to the second; a numeric suffix is added when that path is
        // already taken.
        var stamp = $"{DateTimeOffset.Now:yyyyMMdd_HHmmss}";
        var zipPath = Path.Combine(
            AppStoragePaths.ShareArchives,
            $"transfer_{stamp}.zip");
        for (var n = 2; File.Exists(zipPath); n++)
            zipPath = Path.Combine(AppStoragePaths.ShareArchives, $"transfer_{stamp}_{n}.zip");
        // The token is only passed to Task.Run, so it can stop the work before it starts but not
        // partway through the loop.
        await Task.Run(() =>
        {
            using var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create);
            // The first item to claim a name wins and later ones are silently left out. Because
            // the comparison ignores case, "A.png" and "a.png" also collide.
            var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase); // エントリ名/パスの重複回避
            foreach (var item in items)
            {
                // ディレクトリ単位資産 (ユーザー仕立服 / フェイスデータ) はディレクトリごと丸ごと含める (相対パスで格納)
                if (TryGetDirectoryKindRoot(item.Kind, out var root, out var prefix))
                {
                    // For directory kinds, FilePath points at a file inside the asset folder, and
                    // everything under that parent folder is packed.
                    var dir = Path.GetDirectoryName(item.FilePath);
                    if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir)) continue;
                    foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
                    {
                        // クラウド側 user_garments/<uuid>/{info.json,files...} / faces/<uuid>/{faceprint.json,files...}
                        var rel = Path.GetRelativePath(root, f).Replace('\\', '/');
                        // Example: root Faces and file Faces/abc/faceprint.json give the entry
                        // "faces/abc/faceprint.json", which ResolveDestPath maps back under Faces.
                        var entry = prefix + rel;
                        if (!used.Add(entry)) continue;
                        archive.CreateEntryFromFile(f, entry);
                    }
                    // Skips the flat-file and pair-PNG steps, so directory kinds never add a
                    // root-level entry.
                    continue;
                }
                if (File.Exists(item.FilePath))
                {
                    // Flat files keep only their name; on unpack the name's prefix alone decides
                    // where they go.
                    var name = Path.GetFileName(item.FilePath);
                    if (used.Add(name))
                        archive.CreateEntryFromFile(item.FilePath, name);
                }

                // ペア .png (テクスチャ / バイナリ capture の pairs_png_url)
                if (item.PairPngPath is { } png && File.Exists(png))
                {
                    var png_name = Path.GetFileName(png);
                    if (used.Add(png_name))
                        archive.CreateEntryFromFile(png, png_name);
                }
            }
        }, ct);
        return zipPath;
    }

    /// <summary>
    /// 展開した zip を各保存先へ振り分ける。衝突時（上書き/残す）は confirmOverwriteAsync で決める。
    /// </summary>
    public static async Task<UnpackResult> UnpackAsync(
        string zipPath,
        Func<string, Task<OverwriteChoice>> confirmOverwriteAsync,
        CancellationToken ct = default)
    {
        var result = new UnpackResult();
        // Stays null until the user picks an All option; after that, every later conflict reuses
        // that choice without asking.
        OverwriteChoice? bulkChoice = null; // AllOverwrite/AllSkip 確定後は問い合わせない
        using var archive = ZipFile.OpenRead(zipPath);
        foreach (var entry in archive.Entries)
        {
            // Cancellation is checked between entries, so files already extracted stay in place.
            if (ct.IsCancellationRequested) break;
            // Folder entries have no file name; their folders are created when their files are extracted.
            if (entry.Name.Length == 0) continue;
            var destPath = ResolveDestPath(entry.FullName, entry.Name);
            if (destPath is null) { result.Unknown.Add(entry.Name); continue; }

            var destDir = Path.GetDirectoryName(destPath);
            if (string.IsNullOrWhiteSpace(destDir)) { result.Unknown.Add(entry.Name); continue; }
            Directory.CreateDirectory(destDir);

            if (File.Exists(destPath))
            {
                // Example: Overwrite for the first conflict, then AllSkip for the second, skips
                // the second and every later conflict without asking again.
                var choice = bulkChoice ?? await confirmOverwriteAsync(entry.Name);
                if (choice == OverwriteChoice.AllSkip) bulkChoice = OverwriteChoice.AllSkip;
                if (choice == OverwriteChoice.Skip || choice == OverwriteChoice.AllSkip)
                { result.Skipped++; continue; }
                if (choice == OverwriteChoice.AllOverwrite) bulkChoice = OverwriteChoice.AllOverwrite;
            }

            // Overwriting is allowed here because either no file existed or the user agreed to
            // replace it.
            entry.ExtractToFile(destPath, overwrite: true);
            result.Saved++;
        }
        return result;
    }

    /// <summary>ディレクトリ単位資産 (ユーザー仕立服 / フェイスデータ) の (ローカル root, zip 内の prefix)</summary>
    public static bool TryGetDirectoryKindRoot(DataKind kind, out string root, out string prefix)
    {
        (root, prefix) = kind switch
        {
            DataKind.UserGarment => (AppStoragePaths.UserGarments, "user_garments/"),
            DataKind.FaceData    => (AppStoragePaths.Faces,       "faces/"),
            _                    => ("", ""),
        };
        // Any other kind gets an empty prefix and returns false.
        return prefix.Length > 0;
    }

    /// <summary>
    /// zip エントリ解凍先を解決する。
    ///  - ディレクトリ単位資産: フルパス (user_garments/..., faces/...) の prefix 一致。パストラバーサル防止付き。
    ///  - ファイル資産: エントリ直下ファイル名の prefix 一致（scene_/fexp_/pose_/neut_/fmesh_/bmesh_）。
    /// </summary>
    private static string? ResolveDestPath(string fullName, string fileName)
    {
        // Entries written with backslashes are matched the same way as entries with forward
        // slashes.
        var fullNameNormalized = fullName.Replace('\\', '/');

        // ディレクトリ単位資産
        foreach (var kind in new[] { DataKind.UserGarment, DataKind.FaceData })
        {
            TryGetDirectoryKindRoot(kind, out var root, out var prefix);
            if (!fullNameNormalized.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;

            var rel = fullNameNormalized[prefix.Length..];
            // Rejects any ".." segment before the path is combined, so an entry cannot climb out
            // of the root.
            if (rel.Split('/').Any(part => part == ".."))
                return null;
            // An empty remainder such as "faces/" alone, an absolute path, or a drive-style colon
            // resolves to nothing.
            if (rel.Length == 0 || rel.StartsWith('/') || rel.Contains(':') || Path.IsPathRooted(rel))
                return null;

            // The trailing separator stops a sibling folder whose name starts the same way from
            // passing the StartsWith check.
            var base_ = (Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)
                         + Path.DirectorySeparatorChar);
            var target = Path.GetFullPath(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)));
            if (!target.StartsWith(base_, StringComparison.OrdinalIgnoreCase))
                return null;
            return target;
        }

        // Scene zips are accepted only at the archive root. The other prefixes test entry.Name, so
        // they match at any depth.
        if (fileName.StartsWith("scene_", StringComparison.OrdinalIgnoreCase) && fileName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
            && !fullNameNormalized.Contains('/'))
            return Path.Combine(SceneArchive.ArchivesDir, fileName);
        if (fileName.StartsWith("fexp_", StringComparison.OrdinalIgnoreCase))
            return Path.Combine(AppStoragePaths.FacialExpressions, fileName);
        if (fileName.StartsWith("pose_", StringComparison.OrdinalIgnoreCase))
            return Path.Combine(AppStoragePaths.PoseCaptures, fileName);
        if (fileName.StartsWith("neut_", StringComparison.OrdinalIgnoreCase))
            return Path.Combine(AppStoragePaths.FaceNeutrals, fileName);
        if (fileName.StartsWith("fmesh_", StringComparison.OrdinalIgnoreCase))
            return Path.Combine(AppStoragePaths.FaceMesh, fileName);
        if (fileName.StartsWith("bmesh_", StringComparison.OrdinalIgnoreCase))
            return Path.Combine(AppStoragePaths.BodyMesh, fileName);
        // The caller records a null result in UnpackResult.Unknown.
        return null; // 不明なファイルはスキップ
    }
}

/// <summary>一括アップロード結果。</summary>
public sealed class UnpackResult
{
    /// <summary>
    /// Counts extracted files, including those that replaced existing ones. Skipped counts only
    /// conflicts the user declined.
    /// </summary>
    public int Saved { get; set; }
    public int Skipped { get; set; }
    public List<string> Unknown { get; } = new();
}
