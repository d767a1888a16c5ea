/*
 * Tells whether a file copied out of the app package is still the bundled version. The packaged
 * list bundled_copies.json maps each tracked key (a package path, or starter/ plus a ZIP entry) to
 * the content hashes of its versions, newest first. A copy is Current when it matches the newest,
 * Old when it matches an earlier one (untouched, so it may be replaced), Changed when it matches
 * none (the user edited it), Unlisted when the key is not tracked and Missing when there is no
 * copy. Hashes are the first 16 hex digits of SHA-256 with CR bytes dropped, like
 * scenes/history.txt. A ZIP's fingerprint is the hash of the packaged ZIP itself.
 */
using System.Security.Cryptography;
using System.Text.Json;
using NorroRia.Utilities;
using Microsoft.Maui.Storage;

namespace NorroRia.Storage;

/// <summary>配布物から写したファイルが、配布物のどの版のままか。</summary>
public static class BundledCopies
{
    public enum State { Missing, Current, Old, Changed, Unlisted }

    public const string ListPath = "bundled_copies.json";

    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static Dictionary<string, string[]>? _list;
    private static readonly Dictionary<string, string?> Fingerprints = new(StringComparer.Ordinal);

    /// <summary>見本の ZIP の項目の鍵。</summary>
    public static string StarterKey(string entry) => "starter/" + entry;

    /// <summary>中身の印（CR を除いた SHA-256 の頭 16 桁）。</summary>
    internal static string Hash(byte[] b) =>
        Convert.ToHexString(SHA256.HashData(b.Where(x => x != 13).ToArray()))[..16].ToLowerInvariant();

    private static async Task<Dictionary<string, string[]>> ListAsync()
    {
        await Gate.WaitAsync();
        try
        {
            if (_list != null) return _list;
            var map = new Dictionary<string, string[]>(StringComparer.Ordinal);
            try
            {
                await using var s = await FileSystem.OpenAppPackageFileAsync(ListPath);
                using var doc = await JsonDocument.ParseAsync(s);
                foreach (var p in doc.RootElement.EnumerateObject())
                    if (p.Value.ValueKind == JsonValueKind.Array)
                        map[p.Name] = p.Value.EnumerateArray().Select(x => x.GetString() ?? "").Where(x => x.Length > 0).ToArray();
            }
            catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException or JsonException or InvalidOperationException)
            {
                // Without the list nothing is tracked, so every copy reads as Unlisted and is kept.
            }
            return _list = map;
        }
        finally { Gate.Release(); }
    }

    /// <summary>写し <paramref name="path"/> が鍵 <paramref name="key"/> の配布物のどの版か。</summary>
    public static async Task<State> StateAsync(string key, string path)
    {
        if (!File.Exists(path)) return State.Missing;
        var list = await ListAsync();
        if (!list.TryGetValue(key, out var versions) || versions.Length == 0) return State.Unlisted;
        var h = Hash(await File.ReadAllBytesAsync(path));
        if (h == versions[0]) return State.Current;
        return versions.Contains(h, StringComparer.Ordinal) ? State.Old : State.Changed;
    }

    /// <summary>配布物の ZIP の今の印。配布物に無ければ null。</summary>
    public static async Task<string?> NowFingerprintAsync(string zipKey)
    {
        lock (Fingerprints)
            if (Fingerprints.TryGetValue(zipKey, out var known)) return known;
        string? fp;
        try
        {
            await using var s = await FileSystem.OpenAppPackageFileAsync(zipKey);
            using var ms = new MemoryStream();
            await s.CopyToAsync(ms);
            fp = Hash(ms.ToArray());
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException) { fp = null; }
        lock (Fingerprints) Fingerprints[zipKey] = fp;
        return fp;
    }

    /// <summary>同梱の場面の写し（scene.json）が今の同梱の版か。</summary>
    public static async Task<bool> SceneIsCurrentAsync(string sceneId, string path) =>
        await StateAsync("scenes/" + sceneId + ".scene.json", path) == State.Current;

    /// <summary>写しが前の版のまま（手を入れていない）なら、配布物の今の版に入れ替える。入れ替えたら true。</summary>
    public static async Task<bool> RefreshIfOldAsync(string key, string path, Action<string>? log)
    {
        if (await StateAsync(key, path) != State.Old) return false;
        var tmp = AtomicFile.TempPath(path, ".part");
        await using (var src = await FileSystem.OpenAppPackageFileAsync(key))
        await using (var dst = File.Create(tmp))
            await src.CopyToAsync(dst);
        AtomicFile.Commit(tmp, path);
        log?.Invoke($"[Bundled] {key} の写しが前の版のままなので、今の版に入れ替えた");
        return true;
    }
}
