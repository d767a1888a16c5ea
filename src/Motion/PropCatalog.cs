/*
 * Builds an ordinal-keyed map from prop id to either a parsed PropItem or an error message, in
 * three passes: bundled items from the app package (copied into a versioned cache folder first),
 * then downloaded ones, then the user's folders under AppStoragePaths.Props. A broken item stays
 * in the map with its error, so Find returns null for it while Resolve can still say why. For a
 * stage set, LocalItemsOf reads the props the set carries in its own props/ folder and caches them
 * by a stamp. Resolve looks up each placement in the main map first and in those local items
 * second. CheckLocalProps is static and does its own reading, checking names and presence without
 * using the cache.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using NorroRia.Storage;
using NorroRia.Utilities;

namespace NorroRia.Motion;

/// <summary>
/// 物の品目（props/&lt;id&gt;/prop.json）の置き場。同梱（アプリの props/index.json）を
/// 先に読み、次にダウンロードした品目、最後に端末の AppStoragePaths.Props の品目を読む——
/// 同じ id なら端末の方を使う。同梱とダウンロードの両方に同じ id が居たら版の大きい方を使い、
/// 同点は同梱を使う。
/// 品目一つが読めない・検算が合わない時はその品目だけ外し（Find は null）、理由を残す。
/// </summary>
public sealed class PropCatalog
{
    /// <summary>
    /// Each entry holds exactly one of Item or Error: every loader stores (item, null) when
    /// Validate finds no problems and (null, message) otherwise.
    /// </summary>
    private readonly Dictionary<string, (PropItem? Item, string? Error)> _items;
    private PropCatalog(Dictionary<string, (PropItem? Item, string? Error)> items)
    {
        _items = items;
    }

    /// <summary>品目が一つも無い籠（同梱の一覧をまだ読んでいない時）。</summary>
    public static PropCatalog Empty =>
        new(new Dictionary<string, (PropItem? Item, string? Error)>(StringComparer.Ordinal));

    /// <summary>
    /// A new list on each call; it also holds ids whose item failed to load.
    /// </summary>
    public IReadOnlyList<string> Ids => [.. _items.Keys];

    /// <summary>id の品目。無い・読めない時は null。</summary>
    public PropItem? Find(string id)
        => _items.TryGetValue(id, out var e) ? e.Item : null;

    /// <summary>
    /// 同梱・ダウンロード・端末の品目を読む。品目一つの異常はかけて次へ行く（AssetPacks.LoadAsync と同じ）。
    /// </summary>
    public static async Task<PropCatalog> LoadAsync(Action<string>? log = null)
    {
        // The ordinal comparer makes ids match exactly, case included, so Lamp and lamp are
        // separate entries.
        var items = new Dictionary<string, (PropItem? Item, string? Error)>(StringComparer.Ordinal);
        // Every pass uses these same tolerant options: comments are skipped and trailing commas
        // accepted.
        var options = new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
        // The order matters: bundled first, then downloads, which compare versions against the
        // bundled entries, then user folders, which overwrite without any comparison. The bundled
        // count includes only items that passed Validate.
        int bundled = await LoadBundledAsync(items, options, log);

        LoadDownloaded(items, options, log);

        var root = AppStoragePaths.Props;
        // With no user folder, the bundled and downloaded entries are returned as they are.
        if (!Directory.Exists(root))
        {
            log?.Invoke($"[Prop] 物の品目：同梱 {bundled}・端末 0");
            return new PropCatalog(items);
        }

        int user = 0;
        // The folders are sorted ordinally so the load order and the log are the same on every
        // run.
        foreach (var dir in Directory.EnumerateDirectories(root).OrderBy(x => x, StringComparer.Ordinal))
        {
            var json = Path.Combine(dir, "prop.json");
            // A folder without prop.json is skipped entirely and leaves no error entry.
            if (!File.Exists(json)) continue;
            var folder = Path.GetFileName(dir);
            try
            {
                var node = JsonNode.Parse(await File.ReadAllTextAsync(json), documentOptions: options) as JsonObject
                           ?? throw new FormatException("オブジェクトでない");
                var item = PropItem.DropBadSounds(PropItem.Parse(node, dir), log);
                // The folder name must equal the id. A mismatch goes to the catch below, which
                // records the error under the folder name and so replaces any bundled or
                // downloaded item of that name.
                if (item.Id != folder)
                {
                    throw new FormatException($"id（{item.Id}）とフォルダの名前（{folder}）が合わない");
                }
                var problems = PropItem.Validate(item);
                // A user item replaces whatever is stored under its id, even a valid bundled one,
                // and even when it fails Validate itself.
                items[item.Id] = problems.Count == 0
                    ? (item, null)
                    : (null, string.Join("／", problems));
                // The user count includes every folder that parsed, including those with problems.
                user++;
                if (problems.Count > 0)
                {
                    log?.Invoke($"[Prop] 物の品目 {folder} の中身に問題：" + string.Join("／", problems));
                }
            }
            catch (Exception ex)   // 品目の定義が読めない
            {
                items[folder] = (null, ex.Message);
                log?.Invoke($"[Prop] 物の品目 {json} を読めない: " + ex.Message);
            }
        }

        log?.Invoke($"[Prop] 物の品目：同梱 {bundled}・端末 {user}（同じ id は端末の方）");
        return new PropCatalog(items);
    }

    // 同梱の次に、ダウンロードした物を読む——同梱（v1）と重なる id は版の大きい方。

    private static void LoadDownloaded(Dictionary<string, (PropItem? Item, string? Error)> items,
        JsonDocumentOptions options, Action<string>? log)
    {
        int added = 0;
        // d.Id, d.Dir and d.Version come from the download record, and the parsed item's id must
        // equal d.Id.
        foreach (var d in AssetDownloads.InstalledOf("prop"))
        {
            try
            {
                var node = JsonNode.Parse(File.ReadAllText(Path.Combine(d.Dir, "prop.json")), documentOptions: options) as JsonObject
                           ?? throw new FormatException("オブジェクトでない");
                var item = PropItem.DropBadSounds(PropItem.Parse(node, d.Dir), log);
                if (item.Id != d.Id) throw new FormatException($"id（{item.Id}）が合わない");

                // 先に読んだ品目の版が同じか大きければ、そちらを残す

                if (items.TryGetValue(item.Id, out var earlier) && earlier.Item is { } e && e.Version >= d.Version)
                {
                    log?.Invoke($"[Prop] ダウンロードの物 {item.Id} 版 {d.Version} より同梱（版 {e.Version}）が新しいので同梱を使う");
                    continue;
                }
                var probems = PropItem.Validate(item);
                items[item.Id] = probems.Count == 0
                    ? (item, null)
                    : (null, string.Join("／", probems));
                // The added count includes stored downloads whether or not they have problems.
                added++;
            }
            catch (Exception ex)
            {
                // Unlike the other passes, a failing download stores no error entry, so any
                // bundled entry for the id stays.
                log?.Invoke($"[Prop] NG ダウンロードの物 {d.Id} を読めない: {ex.Message}");
            }
        }
        if (added > 0) log?.Invoke($"[Prop] ダウンロードの物 {added}");
    }

    private static async Task<int> LoadBundledAsync(
        Dictionary<string, (PropItem? Item, string? Error)> items,
        JsonDocumentOptions options,
        Action<string>? log)
    {
        // If the index can't be read, nothing bundled is loaded and 0 is returned; the later
        // passes still run.
        var index = new List<string>();
        try
        {
            await using var stream = await Microsoft.Maui.Storage.FileSystem.OpenAppPackageFileAsync("props/index.json");
            using var doc = await JsonDocument.ParseAsync(stream, options: options);
            // A null entry in the props array becomes "" and is dropped along with empty ones.
            index = [.. doc.RootElement.GetProperty("props").EnumerateArray()
                .Select(e => e.GetString() ?? "")
                .Where(s => s.Length > 0)];
        }
        catch (Exception ex) { log?.Invoke("[Prop] 同梱の物の一覧を読めない: " + ex.Message); return 0; }

        int ok = 0;
        // 物の品目のフォルダは props/<id>/
        foreach (var id in index)
        {
            try
            {
                await using var stream = await Microsoft.Maui.Storage.FileSystem.OpenAppPackageFileAsync($"props/{id}/prop.json");
                var node = await JsonNode.ParseAsync(stream, documentOptions: options) as JsonObject
                           ?? throw new FormatException("オブジェクトでない");
                // The id in the definition must equal the index entry, because that entry also
                // names the package folder.
                if (node["id"]?.GetValue<string>() != id)
                    throw new FormatException($"定義の id が合わない（{node["id"]}）");

                // 絵と音はキャッシュの版ごとのフォルダへ写し、そこから読む。
                var version = node["version"] is JsonValue v && v.TryGetValue<int>(out var vi) ? vi : 1;
                // A missing or non-integer version counts as 1. For example, version 3 gives
                // <cache>/props/<id>/v3, so each version gets its own copy.
                var dir = Path.Combine(Microsoft.Maui.Storage.FileSystem.CacheDirectory, "props", id, $"v{version}");
                Directory.CreateDirectory(dir);

                // 絵を写す（既にあれば写さない）

                foreach (var key in new[] { "model", "texture", "normal", "specular" })
                {
                    // Each of the four keys is optional; an absent or empty name skips that file.
                    var file = node[key]?.GetValue<string>();
                    if (string.IsNullOrEmpty(file)) continue;
                    var local = Path.Combine(dir, file);
                    // An image already in the cache folder is not copied again. A failed copy is
                    // not caught here, so it drops the whole item.
                    if (File.Exists(local)) continue;
                    // The copy is written to a temporary .part path and handed to
                    // AtomicFile.Commit only after the using block has closed the write stream.
                    var tmp = AtomicFile.TempPath(local, ".part");
                    await using var src = await Microsoft.Maui.Storage.FileSystem.OpenAppPackageFileAsync($"props/{id}/{file}");
                    await using (var dst = File.Create(tmp))
                    {
                        await src.CopyToAsync(dst);
                    }
                    AtomicFile.Commit(tmp, local);
                }

                // 音を写す（中身が同じなら写さない）

                if (node["sounds"] is JsonObject sounds)
                {
                    foreach (var (_, cue) in sounds)
                    {
                        // A cue is either an object with a file field or a bare string naming the
                        // file; anything else is skipped.
                        var file = cue is JsonObject obj
                            ? obj["file"]?.GetValue<string>()
                            : cue is JsonValue val && val.TryGetValue<string>(out var s) ? s : null;
                        if (string.IsNullOrEmpty(file)) continue;
                        var local = Path.Combine(dir, file);
                        try
                        {
                            await using var src = await Microsoft.Maui.Storage.FileSystem.OpenAppPackageFileAsync($"props/{id}/{file}");
                            // The whole package file is read into memory so it can be compared
                            // with the cached copy.
                            using var ms = new MemoryStream();
                            await src.CopyToAsync(ms);
                            var bytes = ms.ToArray();
                            // The length check comes first, so a file of a different size is
                            // rewritten without being read; equal lengths are then compared byte
                            // by byte.
                            if (File.Exists(local) && new FileInfo(local).Length == bytes.Length &&
                                (await File.ReadAllBytesAsync(local)).AsSpan().SequenceEqual(bytes)) continue;
                            // The cue's file name may include a subfolder, so its directory is
                            // created first.
                            Directory.CreateDirectory(Path.GetDirectoryName(local)!);
                            var tmp = AtomicFile.TempPath(local, ".part");
                            await File.WriteAllBytesAsync(tmp, bytes);
                            AtomicFile.Commit(tmp, local);
                            log?.Invoke($"[Prop] 同梱の物 {id} の音 {file} を写した（{bytes.Length} バイト）");
                        }
                        catch (Exception ex)
                        {
                            // 音が写せない時は音が無いだけ。物は出る。
                            log?.Invoke($"[Prop] 同梱の物 {id} の音 {file} を写せない（音なしで置く）: {ex.Message}");
                        }
                    }
                }

                // The item is parsed with the cache folder as its directory, the role the download
                // and user folders play in the other passes.
                var item = PropItem.DropBadSounds(PropItem.Parse(node, dir), log);
                var problems = PropItem.Validate(item);
                items[item.Id] = problems.Count == 0
                    ? (item, null)
                    : (null, string.Join("／", problems));
                if (problems.Count > 0)
                {
                    log?.Invoke($"[Prop] 同梱の物 {id} の中身に問題：" + string.Join("／", problems));
                }
                else ok++;
            }
            catch (Exception ex)   // この品目だけ外す
            {
                // Any failure, including an image copy, records the error under the index id.
                items[id] = (null, ex.Message);
                log?.Invoke($"[Prop] 同梱の物 {id} を読めない: " + ex.Message);
            }
        }
        // Only items that passed Validate are counted.
        return ok;
    }

    // ---- セットの中の品目 -----------

    /// <summary>セットが抱いている品目（sets/&lt;id&gt;/props/&lt;item&gt;/）のフォルダ名。</summary>
    public const string LocalPropsFolder = "props";

    /// <summary>
    /// セットの中の品目を読んだ結果。フォルダの数と prop.json の更新時刻が変わらない間は
    /// 読み直さずに渡す。
    /// </summary>

    private readonly Dictionary<string, (long Stamp, Dictionary<string, (PropItem? Item, string? Error)> Items)> _localCache = new(StringComparer.Ordinal);

    private Dictionary<string, (PropItem? Item, string? Error)> LocalItemsOf(StageSet set)
    {
        var results = new Dictionary<string, (PropItem? Item, string? Error)>(StringComparer.Ordinal);
        var setDir = set.Directory;
        // When the set has no directory or no props/ folder, an empty map is returned and nothing
        // is cached.
        if (setDir is null) return results;
        var folder = Path.Combine(setDir, LocalPropsFolder);
        if (!Directory.Exists(folder)) return results;
        var dirs = Directory.EnumerateDirectories(folder).OrderBy(x => x, StringComparer.Ordinal).ToList();
        // The stamp is the folder count plus the UTC tick sum of each prop.json's last write time.
        // For example, two folders with ticks 100 and 200 give 2 + 300 = 302. Adding or removing a
        // folder, or rewriting a prop.json, changes it.
        long stamp = dirs.Count;
        foreach (var dir in dirs)
        {
            var p = Path.Combine(dir, "prop.json");
            if (File.Exists(p)) stamp += File.GetLastWriteTimeUtc(p).Ticks;
        }
        // The cache is keyed by the props folder path. On a match the same dictionary instance is
        // returned, so callers must not modify it.
        if (_localCache.TryGetValue(folder, out var cached) && cached.Stamp == stamp) return cached.Items;

        results = new Dictionary<string, (PropItem? Item, string? Error)>(StringComparer.Ordinal);
        var loaded = new List<string>();
        foreach (var dir in dirs)
        {
            var name = Path.GetFileName(dir);
            var (item, error) = ReadLocal(dir);
            // A catalogue id takes precedence: the folder is left out of the result, and Resolve
            // would find the catalogue entry first anyway.
            if (_items.ContainsKey(name))
            {
                Console.WriteLine($"[Prop] セット {set.Id} の中の物 {name} は同じ id の品目が既にあるので、そちらを使う");
                continue;
            }
            results[name] = (item, error);
            if (item is null) Console.WriteLine($"[Prop] セット {set.Id} の中の物 {name} を読めない：{error}");
            else loaded.Add(name);
        }
        // The result is stored even when some items failed, so a broken folder is not read again
        // until the stamp changes.
        _localCache[folder] = (stamp, results);
        Console.WriteLine($"[Prop] セット {set.Id} の中の物 {loaded.Count} 種類：{string.Join("・", loaded)}");
        return results;
    }

    /// <summary>セットの props/&lt;品目&gt;/prop.json を読み、定義・音の二つを済ませて一つの品目にする。</summary>
    private static (PropItem? Item, string? Error) ReadLocal(string dir)
    {
        var jsonPath = Path.Combine(dir, "prop.json");
        var folder = Path.GetFileName(dir);
        try
        {
            if (!File.Exists(jsonPath)) return (null, "prop.json が無い");
            // This method is static and has no access to the load options, so it builds matching
            // ones here.
            var node = JsonNode.Parse(File.ReadAllText(jsonPath),
                           documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true })
                       as JsonObject ?? throw new FormatException("prop.json がオブジェクトでない");
            // DropBadSounds gets no log here, unlike the catalogue passes.
            var item = PropItem.DropBadSounds(PropItem.Parse(node, dir), null);
            // Unlike the user pass, a mismatch is returned as an error instead of thrown.
            if (item.Id != folder) return (null, $"id（{item.Id}）とフォルダの名前（{folder}）が合わない");
            var problems = PropItem.Validate(item);
            return problems.Count == 0 ? (item, null) : (null, string.Join("／", problems));
        }
        catch (Exception ex) { return (null, ex.Message); }
    }

    /// <summary>
    /// セットの props/ の中を品目ごとに読み、id の名前がそのセットから始まるかどうか・
    /// prop.json の値・検算（Validate）を済ませる。セットが置く物のうち、セットの名前で
    /// 始まる品目が props/ に無ければそれも問題に挙げる。
    /// </summary>
    public static List<string> CheckLocalProps(StageSet set, string dir)
    {
        var problems = new List<string>();
        var folder = Path.Combine(dir, LocalPropsFolder);
        var names = new HashSet<string>(StringComparer.Ordinal);
        if (Directory.Exists(folder))
        {
            foreach (var pdir in Directory.EnumerateDirectories(folder).OrderBy(x => x, StringComparer.Ordinal))
            {
                var name = Path.GetFileName(pdir);
                // Every folder must start with the set id and an underscore. For set forest,
                // forest_lamp passes, while lamp is reported and never read.
                if (!name.StartsWith(set.Id + "_", StringComparison.Ordinal))
                {
                    problems.Add($"セットの中の物 {name} の名前が「{set.Id}_」で始まらない");
                    continue;
                }
                // Only folders that read and validate go into names.
                var (item, error) = ReadLocal(pdir);
                if (item is null) problems.Add($"セットの中の物 {name}：{error}");
                else names.Add(name);
            }
        }
        foreach (var pl in set.Props)
        {
            // Only placements using the set prefix are expected in props/; the rest are left to
            // the catalogue. The folder check keeps a folder that already failed from being
            // reported twice.
            if (pl.Item.StartsWith(set.Id + "_", StringComparison.Ordinal) && !names.Contains(pl.Item)
                && !Directory.Exists(Path.Combine(folder, pl.Item)))
            {
                problems.Add($"物「{pl.Key}」の品目 {pl.Item} がセットの {LocalPropsFolder}/ に無い");
            }
        }
        // The catalogue is never consulted, so a prefixed id is required in props/ even when the
        // catalogue holds it.
        return problems;
    }

    /// <summary>
    /// セットの Props を、読み込んだ品目と寄せる。無い・読めない品目なら劇には置かず注意を残す。
    /// 一覧に無い id はそのセットの props/ に抱いている品目から探す。
    /// Version は置いた時の品目の版——今の品目と違えば注意だけ言って置く。
    /// </summary>
    public (List<Resolved> Items, List<string> Problems) Resolve(StageSet set)
    {
        var resolved = new List<Resolved>();
        var problems = new List<string>();

        var local = LocalItemsOf(set);
        foreach (var p in set.Props)
        {
            // The catalogue is searched first, so a local item is used only when the catalogue has
            // no entry for the id at all, not even an error entry.
            if (!_items.TryGetValue(p.Item, out var e) && !local.TryGetValue(p.Item, out e))
            {
                problems.Add($"物「{p.Key}」の品目「{p.Item}」がこの端末に無い。この物なしで開く");
                continue;
            }
            // A broken entry is reported with its stored error, and the placement is skipped.
            if (e.Item is null)
            {
                problems.Add($"物「{p.Key}」の品目「{p.Item}」を読めない（{e.Error}）。この物なしで開く");
                continue;
            }
            // A placement without a version is never warned about. When there is a mismatch, it is
            // only a warning and the item is still placed.
            if (p.Version is int v && v != e.Item.Version)
            {
                problems.Add($"物「{e.Item.DisplayName}」が更新されている（セットは版{v}、いまは版{e.Item.Version}。見た目が変わることがある）");
            }
            resolved.Add(new Resolved(p, e.Item));
        }
        // The resolved list keeps the order of set.Props, minus the skipped placements.
        return (resolved, problems);
    }

    /// <summary>
    /// Pairs a placement with the catalogue or local item it was matched to.
    /// </summary>
    public sealed record Resolved(StageSet.PropPlacement Placement, PropItem Item);
}
