/*
 * Builds and keeps a catalogue of stage set definitions as raw JSON, each keyed by id and paired
 * with the folder it came from (null for bundled sets). LoadAsync fills the catalogue once from
 * bundled, downloaded, pack and device folders. Resolve turns a scene's reference plus overrides
 * into a parsed StageSet and warnings. The save and overwrite methods write set.json and update
 * the same dictionary, so later Resolve and DefinitionOf calls see the new entries.
 * MaterializeAsync gives a readable file path for a set's asset, copying bundled assets into a
 * versioned cache.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using NorroRia.Localization;
using NorroRia.Presentation;
using NorroRia.Services;
using NorroRia.Storage;
using NorroRia.Utilities;
using Microsoft.Maui.Graphics;

namespace NorroRia.Motion;

public sealed class StageSetCatalog
{
    /// <summary>
    /// Keyed by set id with ordinal comparison; a null UserDir marks a bundled set, which the edit,
    /// overwrite and forget methods refuse to touch.
    /// </summary>
    private readonly Dictionary<string, (JsonObject Raw, string? UserDir)> _definitions;

    private StageSetCatalog(Dictionary<string, (JsonObject, string?)> definitions)
    {
        _definitions = definitions;
    }

    /// <summary>
    /// Returns a new list each call, so callers can keep it while the catalogue later gains or
    /// loses entries.
    /// </summary>
    public IReadOnlyList<string> Ids => _definitions.Keys.ToList();

    public bool Contains(string id) => _definitions.ContainsKey(id);

    /// <summary>
    /// Falls back to the raw id when the id is unknown or its definition has no "display" object.
    /// </summary>
    public string DisplayNameOf(string id)
    {
        if (!_definitions.TryGetValue(id, out var definition) ||
            definition.Raw["display"] is not JsonObject display)
        {
            return id;
        }
        return Str.PickName(display, id);
    }

    /// <summary>
    /// Builds a fresh instance per access, so adding sets to one empty catalogue never affects
    /// another.
    /// </summary>
    public static StageSetCatalog Empty => new(
        new Dictionary<string, (JsonObject, string?)>(StringComparer.Ordinal));

    /// <summary>
    /// 撮影セットの一覧を用意する。見つかった順に同じ id を丸ごと上書きする:
    /// （1）アプリに同梱された組、（2）ダウンロードした組（版が同梱より新しい物だけ）、
    /// （3）有効なパックの組と、端末のセットフォルダの組（後のものが優先）。
    /// </summary>
    public static async Task<StageSetCatalog> LoadAsync(Action<string>? log = null)
    {
        var definitions = new Dictionary<string, (JsonObject, string?)>(StringComparer.Ordinal);
        // The same lenient options apply to all three sources, so comments and trailing commas are
        // accepted in every set.json.
        var opts = new JsonDocumentOptions
        {
            CommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        };

        // 同梱の組
        try
        {
            using var index = await FileSystem.OpenAppPackageFileAsync("sets/index.json");
            using var doc = await JsonDocument.ParseAsync(index, opts);
            // The index's "sets" array holds plain id strings, and each id names its folder under
            // "sets/".
            foreach (var e in doc.RootElement.GetProperty("sets").EnumerateArray())
            {
                var id = e.GetString() ?? "";
                if (id.Length == 0)
                {
                    continue;
                }
                try
                {
                    using var stream = await FileSystem.OpenAppPackageFileAsync("sets/" + id + "/set.json");
                    if (await JsonNode.ParseAsync(stream, null, opts) is not JsonObject raw)
                    {
                        throw new FormatException("オブジェクトでない");
                    }
                    // A set.json whose own id differs from its folder entry is rejected and
                    // logged, so an id always matches where its assets are read from.
                    if (raw["id"]?.GetValue<string>() != id)
                    {
                        throw new FormatException($"定義の id が合わない（{raw["id"]}）");
                    }
                    definitions[id] = (raw, null);
                }
                catch (Exception ex)
                {
                    log?.Invoke($"[Set] 同梱のセット {id} を読めない: {ex.Message}");
                }
            }
        }
        catch (Exception ex)
        {
            // If the index itself cannot be read, no bundled sets load, but downloaded and device
            // sets still do.
            log?.Invoke("[Set] 同梱のセットの一覧を読めない: " + ex.Message);
        }

        // ダウンロードで入ったセットが版で新しければ、それを選ぶ。
        foreach (var m in AssetDownloads.InstalledOf("set"))
        {
            try
            {
                if (JsonNode.Parse(await File.ReadAllTextAsync(Path.Combine(m.Dir, "set.json")), null, opts) is not JsonObject raw ||
                    raw["id"]?.GetValue<string>() != m.Id)
                {
                    throw new FormatException("id が合わない");
                }
                // Picks the version to beat: an earlier entry's integer version, 1 if that entry
                // has no readable version, or 0 if the id is new. With bundled version 3, a
                // download at version 3 is skipped and one at version 4 replaces it; with no
                // bundled entry, any download of version 1 or more wins.
                var becomes = definitions.TryGetValue(m.Id, out var had)
                    && had.Item1["version"] is JsonValue v && v.TryGetValue<int>(out var existing)
                    ? existing
                    : definitions.ContainsKey(m.Id) ? 1 : 0;
                if (becomes >= m.Version)
                {
                    log?.Invoke($"[Set] ダウンロードのセット {m.Id} 版 {m.Version} より同梱（版 {becomes}）が新しいので同梱を使う");
                    continue;
                }
                definitions[m.Id] = (raw, m.Dir);
            }
            catch (Exception ex)
            {
                log?.Invoke($"[Set] NG ダウンロードのセット {m.Id} を読めない: {ex.Message}");
            }
        }

        // パックの組と端末のセットフォルダの組。
        var privateDirs = PresPack.ActivePrivateItems("sets");
        // Device folders are sorted by ordinal name so that, when two folders declare the same id,
        // the later one wins the same way on every load.
        var rootDirs = Directory.Exists(AppStoragePaths.Sets) ?
            Directory.EnumerateDirectories(AppStoragePaths.Sets).OrderBy(d => d, StringComparer.Ordinal) :
            Enumerable.Empty<string>();
        // パックの組のあとに端末の組を並べるので、同じ id は端末の組が上書きする。
        foreach (var directory in privateDirs.Concat(rootDirs))
        {
            var path = Path.Combine(directory, "set.json");
            if (!File.Exists(path))
            {
                continue;
            }
            try
            {
                if (JsonNode.Parse(await File.ReadAllTextAsync(path), null, opts) is not JsonObject raw)
                {
                    throw new FormatException("オブジェクトでない");
                }
                // A set.json without an id takes its folder name as the id. Unlike downloads,
                // these entries replace earlier ones whatever their version.
                var id = raw["id"]?.GetValue<string>() ?? Path.GetFileName(directory);
                definitions[id] = (raw, directory);
            }
            catch (Exception ex)
            {
                log?.Invoke($"[Set] 端末のセット {path} を読めない: {ex.Message}");
            }
        }

        return new StageSetCatalog(definitions);
    }

    /// <summary>
    /// 場面が参照するセットの定義に上書きを重ねて、開くセットにする。
    /// 無いときや壊れているときは null を返し、背景は単色になる。
    /// </summary>
    public (StageSet? Set, List<string> Warnings) Resolve(StageSet.Ref reference)
    {
        var warnings = new List<string>();
        // A missing reference is not an error: it gives no set and no warnings.
        if (reference == null)
        {
            return (null, warnings);
        }
        if (!_definitions.TryGetValue(reference.Id, out var definition))
        {
            warnings.Add($"撮影セット「{reference.Id}」がこの端末に無い。単色の背景で開く");
            return (null, warnings);
        }

        // Overrides are merged into a deep copy, so one scene's overrides never change the stored
        // definition that other scenes resolve.
        var merged = (JsonObject)definition.Raw.DeepClone();
        if (reference.Overrides is { } overrides)
        {
            StageSet.DeepMerge(merged, overrides);
        }

        StageSet set;
        try
        {
            set = StageSet.Parse(merged, definition.UserDir);
        }
        catch (Exception ex)
        {
            warnings.Add($"撮影セット「{reference.Id}」を読めない（{ex.Message}）。単色の背景で開く");
            return (null, warnings);
        }

        // A version mismatch only warns; the current definition is still returned.
        if (reference.Version is { } refVersion && refVersion != set.Version)
        {
            warnings.Add($"撮影セット「{set.DisplayName}」が更新されている（場面は版{refVersion}、いまは版{set.Version}。見た目が変わることがある）");
        }
        // Validation problems discard the set, like a parse failure, so the caller falls back to a
        // plain background.
        var problems = StageSet.Validate(set);
        if (problems.Count > 0)
        {
            warnings.Add($"撮影セット「{set.DisplayName}」の中身に問題（{string.Join("／", problems)}）。単色の背景で開く");
            return (null, warnings);
        }
        return (set, warnings);
    }

    /// <summary>
    /// 取り込んだ壁の写真から、ユーザーのセットを作る。
    /// 場所は端末のセットフォルダの下（`photo_<日時>`）。版は 1 から。
    /// </summary>
    public async Task<(StageSet set, WallPhotoImporter.Result import)> CreatePhotoSetAsync(
        string sourcePhoto, string? displayName = null)
    {
        var now = DateTime.Now;
        // The id comes from local time to the second. Another set created in the same second gets
        // the suffix _2, then _3 and so on, until the folder name is free.
        var id = $"photo_{now:yyyyMMdd_HHmmss}";
        var dir = Path.Combine(AppStoragePaths.Sets, id);
        for (var dup = 2; Directory.Exists(dir); dup++)
        {
            id = $"photo_{now:yyyyMMdd_HHmmss}_{dup}";
            dir = Path.Combine(AppStoragePaths.Sets, id);
        }

        // The photo is imported as wall.jpg inside the new folder before set.json is written, and
        // the background entry refers to it by that name.
        var import = await WallPhotoImporter.ImportAsync(sourcePhoto, Path.Combine(dir, "wall.jpg"));

        var raw = new JsonObject
        {
            ["schema"] = "atoi-set-1",
            ["id"] = id,
            ["version"] = 1,
            ["display"] = new JsonObject
            {
                ["ja"] = displayName ?? $"写真の壁（{now:M/d HH:mm}）",
                ["en"] = displayName ?? $"Photo wall ({now:M/d HH:mm})",
            },
            ["floor"] = new JsonObject
            {
                ["kind"] = "plane",
                ["size_m"] = new JsonArray { 8, 8 },
                ["color"] = "photo",
            },
            ["background"] = new JsonObject
            {
                ["kind"] = "photo_wall",
                ["photo"] = "wall.jpg",
                ["distance_m"] = "auto",
                ["width_m"] = 6f,
                ["height_m"] = 3d,
                ["horizon"] = 0.25f,
                ["brightness"] = 1d,
                ["ambient_from_photo"] = 0.3f,
            },
        };

        // The definition is written, then registered under the new id, so it can be resolved at
        // once without reloading.
        await File.WriteAllTextAsync(Path.Combine(dir, "set.json"), raw.ToJsonString(StageSet.WriteOptions));
        _definitions[id] = (raw, dir);
        // The set is parsed from a clone so that parsing never touches the stored raw definition.
        return (StageSet.Parse((JsonObject)raw.DeepClone(), dir), import);
    }

    /// <summary>
    /// 端末のフォルダにあるセットの定義をその場で書き換えて保存する。
    /// 同梱のセットや無い id は触らず false を返す。
    /// </summary>
    public async Task<bool> UpdateUserSetAsync(string id, Action<JsonObject> mutate)
    {
        if (!_definitions.TryGetValue(id, out var definition) || definition.UserDir == null)
        {
            return false;
        }
        // The delegate edits the stored object itself, and the version is left unchanged. Later
        // Resolve and DefinitionOf calls see the edit.
        mutate(definition.Raw);
        await AtomicFile.WriteAllTextAsync(
            Path.Combine(definition.UserDir, "set.json"),
            definition.Raw.ToJsonString(StageSet.WriteOptions));
        return true;
    }

    /// <summary>そのセットが端末のフォルダにあるセットかどうか（同梱のセットでない）。</summary>
    public bool IsUserSet(string id) =>
        _definitions.TryGetValue(id, out var definition) && definition.UserDir != null;

    /// <summary>
    /// 端末のフォルダにあるセットを、同じ id のまま版を上げて上書き保存する。
    /// 同梱のセットや無い id では false を返す。
    /// </summary>
    public async Task<bool> OverwriteUserSetAsync(string id, JsonObject raw)
    {
        if (!_definitions.TryGetValue(id, out var definition) || definition.UserDir == null)
        {
            return false;
        }
        // The new version is the stored integer version plus one. For example, 4 becomes 5, and a
        // missing or non-integer version counts as 1, giving 2.
        var version = (definition.Raw["version"] is JsonValue existing && existing.TryGetValue<int>(out var v) ? v : 1) + 1;
        // The caller's object is cloned, so later edits to it do not reach the stored definition.
        var next = (JsonObject)raw.DeepClone();
        // Only "atoi-set-2" is kept. Any other or missing schema is set to "atoi-set-1".
        if (next["schema"]?.GetValue<string>() != "atoi-set-2")
        {
            next["schema"] = "atoi-set-1";
        }
        next["id"] = id;
        next["version"] = version;
        await AtomicFile.WriteAllTextAsync(
            Path.Combine(definition.UserDir, "set.json"),
            next.ToJsonString(StageSet.WriteOptions));
        // The folder stays the same, so existing assets in it remain valid for the new definition.
        _definitions[id] = (next, definition.UserDir);
        return true;
    }

    /// <summary>端末のフォルダにあるセットを一覧から外す（ファイルは消さない）。</summary>
    public void Forget(string id)
    {
        // Only user sets are removed. Bundled ids stay listed, and the folder remains on disk
        // until the next LoadAsync reads it again.
        if (_definitions.TryGetValue(id, out var definition) && definition.UserDir != null)
        {
            _definitions.Remove(id);
        }
    }

    /// <summary>セットのフォルダ。同梱のセットや無い id では null。</summary>
    public string? UserDirOf(string id) =>
        _definitions.TryGetValue(id, out var definition) ? definition.UserDir : null;

    /// <summary>セットの定義の写しを返す。無い id では null。</summary>
    public JsonObject? DefinitionOf(string id) =>
        _definitions.TryGetValue(id, out var definition) ? (JsonObject)definition.Raw.DeepClone() : null;

    /// <summary>
    /// 定義と添えるファイルを、新しい id（`set_<日時>`）のユーザーセットとして
    /// 端末のセットフォルダの下に保存する。版は 1 から。
    /// </summary>
    /// <param name="fromDirectory">元のセットのフォルダ。あればその props フォルダも写す。</param>
    public async Task<string> SaveUserSetAsync(
        JsonObject raw, IReadOnlyDictionary<string, string> files, string? fromDirectory = null)
    {
        var now = DateTime.Now;
        var id = $"set_{now:yyyyMMdd_HHmmss}";
        var dir = Path.Combine(AppStoragePaths.Sets, id);
        // Same-second collisions get a numeric suffix, as in CreatePhotoSetAsync.
        for (var dup = 2; Directory.Exists(dir); dup++)
        {
            id = $"set_{now:yyyyMMdd_HHmmss}_{dup}";
            dir = Path.Combine(AppStoragePaths.Sets, id);
        }

        Directory.CreateDirectory(dir);
        // Each key is the file name inside the new folder and each value is a source path;
        // existing files are overwritten.
        foreach (var (name, sourcePath) in files)
        {
            File.Copy(sourcePath, Path.Combine(dir, name), true);
            // 統計と .xml の添えがあれば一緒に写す。
            if (File.Exists(sourcePath + ".stats.json"))
            {
                File.Copy(sourcePath + ".stats.json", Path.Combine(dir, name + ".stats.json"), true);
            }
            // The .xml companion keeps its source name. A key "room.glb" from "/src/a.glb" copies
            // to "room.glb" and "room.glb.stats.json" but to "a.xml".
            var companion = Path.ChangeExtension(sourcePath, ".xml");
            if (File.Exists(companion))
            {
                File.Copy(companion, Path.Combine(dir, Path.GetFileName(companion)), true);
            }
        }
        if (fromDirectory is not null)
        {
            var sourcePropsDir = Path.Combine(fromDirectory, "props");
            if (Directory.Exists(sourcePropsDir))
            {
                CopyDirectory(sourcePropsDir, Path.Combine(dir, "props"));
            }
        }

        // The caller's raw object is changed in place and stored without cloning, so it becomes
        // the catalogue's definition.
        if (raw["schema"]?.GetValue<string>() != "atoi-set-2")
        {
            raw["schema"] = "atoi-set-1";
        }
        raw["id"] = id;
        raw["version"] = 1;
        await File.WriteAllTextAsync(Path.Combine(dir, "set.json"), raw.ToJsonString(StageSet.WriteOptions));
        _definitions[id] = (raw, dir);
        return id;
    }

    /// <summary>
    /// Copies files and subfolders recursively, overwriting files that already exist at the target.
    /// </summary>
    private static void CopyDirectory(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var file in Directory.EnumerateFiles(from))
        {
            File.Copy(file, Path.Combine(to, Path.GetFileName(file)), true);
        }
        foreach (var sub in Directory.EnumerateDirectories(from))
        {
            CopyDirectory(sub, Path.Combine(to, Path.GetFileName(sub)));
        }
    }

    /// <summary>
    /// 組の中の素材を、ファイルとして読めるパスにして返す。
    /// フォルダのある組はそのファイルをそのまま使い、同梱の組はキャッシュに写して返す。
    /// 読めないときは null。
    /// </summary>
    public static async Task<string?> MaterializeAsync(StageSet set, string fileName)
    {
        if (string.IsNullOrEmpty(fileName))
        {
            return null;
        }
        // A set with a folder is read straight from disk. A missing file gives null and is never
        // looked up in the package.
        if (set.Directory is { } directory)
        {
            var onDisk = Path.Combine(directory, fileName);
            return File.Exists(onDisk) ? onDisk : null;
        }

        // The cache path includes the set version, so a newer bundled version is copied fresh and
        // never served an older cached file.
        var cacheDir = Path.Combine(FileSystem.CacheDirectory, "sets", set.Id, $"v{set.Version}");
        Directory.CreateDirectory(cacheDir);
        var target = Path.Combine(cacheDir, fileName);
        // A file already in the cache is returned without copying again, and its stats file is not
        // checked.
        if (File.Exists(target))
        {
            return target;
        }
        try
        {
            // The copy goes to a separate .part path first, so the existence check above finds the
            // target only after Commit has run.
            var part = AtomicFile.TempPath(target, ".part");
            using (var src = await FileSystem.OpenAppPackageFileAsync("sets/" + set.Id + "/" + fileName))
            using (var dst = File.Create(part))
            {
                await src.CopyToAsync(dst);
            }
            AtomicFile.Commit(part, target);
        }
        catch
        {
            // Any failure to open or copy the asset, including a missing package file, gives null.
            return null;
        }
        // 統計の添えがあれば一緒に写す。
        try
        {
            // The stats file is copied only right after a fresh copy of the main asset, and a
            // failure here leaves the main asset in place.
            using var src = await FileSystem.OpenAppPackageFileAsync(
                $"sets/{set.Id}/{fileName}.stats.json");
            using var dst = File.Create(target + ".stats.json");
            await src.CopyToAsync(dst);
        }
        catch
        {
            // 添えは無くてもよい。
        }
        return target;
    }
}
