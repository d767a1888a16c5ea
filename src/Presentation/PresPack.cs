/*
 * Packs a scene into a zip whose generated manifest lists every file with its size and SHA-256,
 * and can move face and makeup files into separate performer zips. Exports that break the limits
 * below are refused, and the zip is not kept. Receiving runs VerifyAndInstallAsync. VerifyCore
 * checks the zip against the same limits, the file list, the hashes, the signature, scene
 * references, images, PDFs and required assets, extracting into a staging folder. The install step
 * then moves the scene into place and each private item into a shared store keyed by kind and
 * content hash. Shared folders survive only while some received folder's private.json names their
 * kind and hash, so installing, deleting and CollectSharedPrivate must stay in step.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using NorroRia.Diagnostics;
using NorroRia.Motion;
using NorroRia.Storage;
using SixLabors.ImageSharp;

namespace NorroRia.Presentation;

/// <summary>
/// 受け取った「プレゼン（発表の場面）」の包み。
/// 受け取った物は <c>ATOI_DIR/received/{key}/</c> に置き、場面は
/// <c>scenes/~r_{key}</c> で開く。
/// </summary>
public static partial class PresPack
{
    /// <summary>プレゼンの包みの形式の名（受け取る側が最初に見る）。</summary>
    public const string Format = "atoi-pres-1";
    /// <summary>この版が読める形式の版。上がったら min_reader を見る。</summary>
    public const int ReaderVersion = 1;

    /// <summary>
    /// Each received pack gets a child folder named by its key. Children whose names start with '_'
    /// (staging, shared store) are skipped by every enumeration here.
    /// </summary>
    public static string ReceivedDir => Path.Combine(AppStoragePaths.DataRoot, "received");

    /// <summary>書き出した包みの置き場。</summary>
    public static string PacksDir => Path.Combine(AppStoragePaths.DataRoot, "pres_packs");

    /// <summary>受け取る前の落とし場。受け取った時は置き場に動かす。</summary>
    public static string StagingDir => Path.Combine(ReceivedDir, "_staging");
    public static string PartialDir => Path.Combine(ReceivedDir, "_partial");
    /// <summary>
    /// 受け取った物の間で共有する私物（演者・化粧・入れ物・型紙）。
    /// <c>received/_private/{kind}/{hash}/{id}/</c> に一つずつ置く。同じ物は一つにして、包みの数だけ
    /// 写さない。hash は私物の中身の一覧の印（<see cref="PrivateItemsFromFiles"/>）。
    /// 掃除は受け取った物を全部たどってから（<see cref="CollectSharedPrivate"/>）。
    /// </summary>
    public static string SharedPrivateDir => Path.Combine(ReceivedDir, "_private");

    /// <summary>
    /// Held while private items are moved into the shared store and named in private.json, and
    /// while the store is collected.
    /// </summary>
    internal static readonly object SharedPrivateLock = new();

    /// <summary>私物の種類（置き場・受付の棚・scene_id の __private/ と同じ）。</summary>
    public static readonly string[] PrivateKinds = { "faces", "makeup_settings", "sets", "user_patterns" };

    /// <summary>開いている受け取った場面の key（受け取った物でなければ null）。</summary>
    static string? _activeKey;
    /// <summary>
    /// Name of the mark file left in a received folder while its scene is being opened. If the
    /// previous run crashed, SweepBroken discards any folder still holding the mark.
    /// </summary>
    public const string OpeningMarkName = "opening";
    /// <summary>
    /// Starts at 0 and is set to 1 by the first SweepBroken in this process. Interlocked.Exchange
    /// makes every later or concurrent call return at once.
    /// </summary>
    static int _swept;

    /// <summary>
    /// Keeps a key only for ids with the "~r_" prefix, so "~r_abc" stores "abc" while a local scene
    /// id stores null, and ActivePrivateItems then returns an empty list.
    /// </summary>
    public static void SetActiveScene(string? sceneId)
        => _activeKey = IsReceived(sceneId) ? KeyOfScene(sceneId!) : null;

    /// <summary>
    /// Clears marks in every received folder first, so at most one folder carries the mark. The
    /// mark holds the process id and the UTC time, and SweepBroken quotes this text in its reason.
    /// Any IO error is swallowed so that opening a scene never fails because of the mark.
    /// </summary>
    public static void MarkOpening(string key)
    {
        try
        {
            ClearOpening();
            var dir = Path.Combine(ReceivedDir, key);
            // Writes only into an existing received folder, so an unknown key never creates a
            // stray folder.
            if (Directory.Exists(dir))
                File.WriteAllText(Path.Combine(dir, OpeningMarkName),
                    $"{Environment.ProcessId} {DateTime.UtcNow:o}");
        }
        catch { }
    }

    /// <summary>
    /// Looks in every child folder, including the '_' ones, and the first IO error silently ends
    /// the loop.
    /// </summary>
    public static void ClearOpening()
    {
        try
        {
            if (!Directory.Exists(ReceivedDir)) return;
            foreach (var d in Directory.EnumerateDirectories(ReceivedDir))
            {
                var m = Path.Combine(d, OpeningMarkName);
                if (File.Exists(m)) File.Delete(m);
            }
        }
        catch { }
    }

    /// <summary>開いている場面（受け取った物）の私物。</summary>
    public static IReadOnlyList<string> ActivePrivateItems(string kind)
    {
        // Reads the static field once, so a concurrent SetActiveScene cannot change it between the
        // null check and the lookup.
        var key = _activeKey;
        return key == null ? Array.Empty<string>() : PrivateItemsOf(key, kind);
    }

    /// <summary>ある受け取った物の私物の置き場所（共有の物を先に）。</summary>
    public static IReadOnlyList<string> PrivateItemsOf(string key, string kind)
    {
        // Items from the shared store come first, in private.json order, and only when their
        // folder still exists. Folders under this pack's own private/{kind} follow in ordinal
        // order.
        var result = new List<string>();
        // 受け取った物の間で共有している物（_private/）を先に
        foreach (var it in ReadPrivateList(key).Where(i => i.Kind == kind))
        {
            var shared = SharedItemDir(it);
            if (Directory.Exists(shared)) result.Add(shared);
        }
        // 包みの中の私物
        var dir = Path.Combine(ReceivedDir, key, "private", kind);
        if (Directory.Exists(dir))
            result.AddRange(Directory.EnumerateDirectories(dir)
                .OrderBy(x => x, StringComparer.Ordinal));
        return result;
    }

    /// <summary>私物を共有の置き場に納める位置（同じ hash のものは一つ）。</summary>
    public static string SharedItemDir(PrivateItem it)
        => Path.Combine(SharedPrivateDir, it.Kind, it.Hash, it.Id);

    /// <summary>
    /// 受け取った物の私物の目録（private.json）を書く。
    /// 項目ごと：私物の kind・ID・中身の印・大きさ。
    /// </summary>
    internal static void WritePrivateList(string recvDir, IEnumerable<PrivateItem> items)
    {
        // Replaces private.json completely from the given items. An empty sequence writes an empty
        // items array, and CollectSharedPrivate then treats the pack as using nothing in the
        // shared store.
        var doc = new JsonObject
        {
            ["items"] = new JsonArray(items.Select(i => (JsonNode)new JsonObject
            {
                ["kind"] = i.Kind, ["id"] = i.Id, ["hash"] = i.Hash, ["size"] = i.Size,
            })
            .ToArray()),
        };
        // Uses SceneArchive.ManifestText for the text and UTF-8 without a byte-order mark.
        File.WriteAllText(Path.Combine(recvDir, PrivateListFileName),
            NorroRia.Storage.SceneArchive.ManifestText(doc), new UTF8Encoding(false));
    }

    /// <summary>
    /// Merges without duplicates: an item is appended only when no entry has the same kind, id and
    /// hash. An item with the same id but a new hash is kept next to the old one. Nothing is
    /// written when the received folder does not exist.
    /// </summary>
    public static void AddPrivateItems(string key, IEnumerable<PrivateItem> items)
    {
        var dir = Path.Combine(ReceivedDir, key);
        if (!Directory.Exists(dir)) return;
        var list = ReadPrivateList(key);
        foreach (var it in items)
            if (!list.Any(x => x.Kind == it.Kind && x.Id == it.Id && x.Hash == it.Hash)) list.Add(it);
        WritePrivateList(dir, list);
    }

    /// <summary>
    /// Builds one PrivateItem per private/{kind}/{id}/ group of listed paths. Paths with fewer than
    /// four segments or an unknown kind are ignored. For each group, the lines "rest\tsize\tsha\n"
    /// are sorted ordinally, prefixed with the kind and a newline, and hashed with SHA-256; the
    /// first 32 hex digits are kept. The hash therefore depends on kind, relative paths, sizes and
    /// contents, not on the id or the zip order. For example, private/faces/f1/a.png of 10 bytes
    /// yields the line "a.png\t10\t&lt;sha&gt;\n".
    /// </summary>
    internal static List<PrivateItem> PrivateItemsFromFiles(
        IReadOnlyDictionary<string, (long Size, string Sha256)> listed)
    {
        // Sorted by kind, then id, so the returned list and private.json always come out in the
        // same order.
        var byGroup = new SortedDictionary<(string Kind, string Id), List<string>>();
        foreach (var (zipPath, (size, sha)) in listed)
        {
            var parts = zipPath.Split('/');
            if (parts.Length < 4 || parts[0] != "private" || !PrivateKinds.Contains(parts[1])) continue;
            var rest = string.Join('/', parts.Skip(3));
            if (!byGroup.TryGetValue((parts[1], parts[2]), out var files))
                byGroup[(parts[1], parts[2])] = files = new List<string>();
            // Invariant culture keeps the size digits the same on every locale, so equal contents
            // give equal hashes on all devices.
            files.Add(string.Create(CultureInfo.InvariantCulture, $"{rest}\t{size}\t{sha}\n"));
        }
        var items = new List<PrivateItem>();
        foreach (var ((kind, id), lines) in byGroup)
        {
            lines.Sort(StringComparer.Ordinal);
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(kind + "\n" + string.Concat(lines)))).ToLowerInvariant()[..32];
            // Size is the sum of every listed path under the group's prefix, including files in
            // deeper subfolders.
            long total = 0;
            foreach (var (zip, (size, _)) in listed)
                if (zip.StartsWith($"private/{kind}/{id}/", StringComparison.Ordinal)) total += size;
            items.Add(new PrivateItem(kind, id, hash, total));
        }
        return items;
    }

    /// <summary>共有の私物の置き場から、置いている包みに使われなくなった物を捨てる。</summary>
    public static int CollectSharedPrivate()
    {
        // First gathers every kind/hash named by any received folder's private.json, then deletes
        // each hash folder in the store that nobody names.
        lock (SharedPrivateLock)
        {
            if (!Directory.Exists(SharedPrivateDir)) return 0;
            var used = new HashSet<string>(StringComparer.Ordinal);
            if (Directory.Exists(ReceivedDir))
                foreach (var d in Directory.EnumerateDirectories(ReceivedDir))
                {
                    var key = Path.GetFileName(d);
                    if (key.StartsWith('_')) continue;  // 受付・落とし場
                    foreach (var it in ReadPrivateList(key))
                        used.Add(it.Kind + "/" + it.Hash);
                }
            int removed = 0;
            foreach (var kindDir in Directory.EnumerateDirectories(SharedPrivateDir))
            {
                foreach (var hashDir in Directory.EnumerateDirectories(kindDir))
                {
                    if (used.Contains(Path.GetFileName(kindDir) + "/" + Path.GetFileName(hashDir))) continue;
                    // A folder that cannot be deleted is neither counted nor retried until the next
                    // call.
                    try { Directory.Delete(hashDir, true); removed++; } catch { }
                }
                // Removes the kind folder once it is empty. Errors are ignored, because another pack
                // may be writing there.
                try { if (!Directory.EnumerateFileSystemEntries(kindDir).Any()) Directory.Delete(kindDir); }
                catch { }
            }
            return removed;
        }
    }

    /// <summary>受け取った物の使っている量（場面の中身＋私物。共有の私物は一つで数える）。</summary>
    public static long UsedBytes(IEnumerable<Received> packs)
    {
        // Each pack's Bytes (its manifest total_size) includes its private files. These are
        // subtracted, and each kind/hash is added once at the end. Example: two 100 MB packs
        // sharing a 40 MB face count as 60 + 60 + 40 = 160 MB. Math.Max keeps a pack from going
        // below zero when its list sizes exceed its total.
        long total = 0;
        var shared = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (var p in packs)
        {
            var items = ReadPrivateList(p.Key);
            total += Math.Max(0, p.Bytes - items.Sum(i => i.Size));
            foreach (var it in items) shared[it.Kind + "/" + it.Hash] = it.Size;
        }
        return total + shared.Values.Sum();
    }

    /// <summary>受け取った物の私物の目録の名。</summary>
    public const string PrivateListFileName = "private.json";
    /// <summary>受け取った場面の scene_id の頭。</summary>
    public const string ReceivedPrefix = "~r_";

    /// <summary>包みの大きさ・中身の上限（書き出しと受け取りで同じ）。</summary>
    public const long MaxPackBytes     = 300L * 1024 * 1024;
    /// <summary>
    /// Sum of the uncompressed sizes of all entries; MaxPackBytes limits the zip file itself.
    /// </summary>
    public const long MaxTotalBytes    = 400L * 1024 * 1024;
    /// <summary>
    /// Counts zip entries, manifest.json included; the export check adds one for it.
    /// </summary>
    public const int  MaxEntries       = 2000;
    /// <summary>
    /// Uncompressed size divided by compressed size for a single entry. For example, 10 MB stored
    /// in 50 KB is a ratio of 200 and is refused.
    /// </summary>
    public const double MaxRatio       = 100.0;
    /// <summary>
    /// Applies to both manifest.json and scene/scene.json when receiving.
    /// </summary>
    public const long MaxSceneJsonBytes = 2L * 1024 * 1024;
    public const int  MaxImageSide     = 8192;
    public const int  MaxPdfPages      = 300;
    public const int  MaxPathLength    = 200;
    public const int  MaxPathDepth     = 8;

    /// <summary>受け取った物の置き場の使う量の上限（最近使っていない物から捨てる）。</summary>
    public const long MaxReceivedBytes = 2048L * 1024 * 1024;

    /// <summary>署名のファイルの上限。</summary>
    const long MaxSignatureBytes = 64 * 1024;

    // --- 場面の包みを受け取る ---

    public static string KeyOf(Uri url)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url.AbsoluteUri))).Substring(0, 16).ToLowerInvariant();

    /// <summary>
    /// A key is 16 lowercase hex digits from SHA-256 of the absolute URL. The same URL therefore
    /// always maps to the same folder and scene id, and installing it again replaces the earlier
    /// copy.
    /// </summary>
    public static string SceneIdOf(string key) => ReceivedPrefix + key;
    /// <summary>
    /// Null-safe: a null id gives false.
    /// </summary>
    public static bool IsReceived(string? sceneId) => sceneId?.StartsWith(ReceivedPrefix, StringComparison.Ordinal) == true;
    /// <summary>
    /// Does not check the prefix; callers pass ids for which IsReceived is true.
    /// </summary>
    public static string KeyOfScene(string sceneId) => sceneId[ReceivedPrefix.Length..];

    /// <summary>私物一つ（種類・ID・中身の印・大きさ）。</summary>
    public sealed record PrivateItem(string Kind, string Id, string Hash, long Size);

    /// <summary>書き出した包みの結果。</summary>
    public sealed record ExportResult(string ZipPath, int Files, long Bytes, long TotalBytes,
        IReadOnlyList<string> Private, IReadOnlyList<string> Notes, bool HasFace,
        IReadOnlyList<string>? ActorZips = null);

    /// <summary>受け取れない理由（符号と文）。</summary>
    public sealed record Refusal(string Code, string Message);

    /// <summary>受け取りの結果。受け取れなかった時は <see cref="Refused"/> がある。</summary>
    public sealed record InstallResult(string? SceneId, Refusal? Refused, string? Title, long TotalBytes,
        int Files, IReadOnlyList<string> Notes, long Ms);

    /// <summary>包みを落としてきた元。</summary>
    public sealed record SourceInfo(string Url, string FinalUrl, string? ETag, string? LastModified,
        long Bytes, DateTimeOffset FetchedAt);

    /// <summary>
    /// Result returned by VerifyCore. Refused is null on success, and Private then holds the items
    /// built from the file list.
    /// </summary>
    sealed record CoreResult(Refusal? Refused, string? Title, long Total, int Files,
        IReadOnlyList<PrivateItem>? Private = null);

    /// <summary>受け取った物一つ。</summary>
    public sealed record Received(string Key, string SceneId, string Title, SourceInfo Source,
        long Bytes, DateTime LastOpened);

    // --- 包みを作る（作れるかを先に確かめる。作れなければ包みを残さない）---

    /// <summary>
    /// 場面を書き出す（中身・計画・Zip 化）。<paramref name="splitActors"/> の時は
    /// 見本でない顔ごとに演者の包みも別に作る。
    /// </summary>
    public static async Task<ExportResult> ExportAsync(string sceneId,
        IReadOnlyList<MotionLibrary.Info> library, IReadOnlyList<string> wigFiles, DateTime now, string device,
        string? title = null, bool splitActors = false, string? fallback = null,
        bool includeSource = false, string? scenarioSourceZip = null)
    {
        // Steps: take SceneArchive's plan, drop left-out files, refuse device-only motions and
        // unsynthesised speech, extend the manifest, optionally split performer packs, list and
        // hash the files, check the limits, write the zip, then check its size.
        var plan = await NorroRia.Storage.SceneArchive.PlanExportAsync(sceneId, library, wigFiles, now, device);
        // 顔の元の写真（front.png）は包みに入れない。
        var packFiles = plan.Files.Where(f => !IsLeftOut(f.Entry)).ToList();
        // 台本の元（scenarioSourceZip）は includeSource のときだけ場面の中（scene/source/）に入れる。
        if (includeSource && scenarioSourceZip != null) packFiles.Add(("scene/source/" + Path.GetFileName(scenarioSourceZip), scenarioSourceZip));
        // 端末で作った動き（user_motions）は包みに入らない。
        if (plan.ExternalMotions.Count > 0)
            throw new InvalidOperationException("端末で作った動き（" + string.Join("・", plan.ExternalMotions) + "）は包みに入らないので、包みにできない");
        var scene = plan.Scene;
        // 台詞があるのに合成した音声（speech/*.speech.json）が無ければ包みにできない。
        var speechDir = Path.Combine(NorroRia.Storage.SceneArchive.SceneDir(sceneId), "speech");
        // Reads scene.json straight from the scene folder rather than from the plan. Speech files
        // are required only when HasSpeech finds spoken lines.
        if (HasSpeech(await File.ReadAllTextAsync(Path.Combine(NorroRia.Storage.SceneArchive.SceneDir(sceneId), "scene.json"))))
        {
            if (!Directory.Exists(speechDir) || !Directory.EnumerateFiles(speechDir, "*.speech.json").Any())
                throw new InvalidOperationException("台詞がまだ合成されていない（場面を一度開いてから）");
        }

        // Works on a deep clone, so the plan's own manifest is never changed by the fields added
        // below.
        var manifest = (JsonObject)plan.Manifest.DeepClone();
        manifest["format"] = Format;
        manifest["min_reader"] = ReaderVersion;
        // An empty or whitespace title falls back to the scene id.
        manifest["title"] = string.IsNullOrWhiteSpace(title) ? sceneId : title;
        manifest["lang"] = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
        if (scene.LengthSeconds > 0) manifest["length_s"] = Math.Round(scene.LengthSeconds, 2);
        manifest["credits"] = new JsonArray(Credits(sceneId).Select(c => (JsonNode)c).ToArray());

        Directory.CreateDirectory(PacksDir);
        // Names are pres_{scene}_{time}.zip. When the name is taken, _2, _3 and so on are tried in
        // turn until a free name is found.
        var stem = "pres_" + sceneId + "_" + now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
        var zipPath = Path.Combine(PacksDir, stem + ".zip");
        var baseStem = stem;
        for (int n = 2; File.Exists(zipPath); n++)
        {
            stem = $"{baseStem}_{n}";
            zipPath = Path.Combine(PacksDir, stem + ".zip");
        }

        var notes = new List<string>(plan.Notes);
        var actorZips = new List<string>();
        JsonArray? packs = null;
        // 演者だけの包みを別にする（顔ごと）。
        if (splitActors)
        {
            packs = new JsonArray();
            // Maps a face id to its pack descriptor, so actors with the same face share a single
            // performer zip.
            var byFace = new Dictionary<string, JsonObject>(StringComparer.Ordinal);  // 顔ごとに1つ
            foreach (var actor in scene.Actors)
            {
                var face = actor.Appearance.Face;
                // Actors without a face, with "latest", or with a starter face stay inside the
                // main pack.
                if (face == null || face == "latest" || PresActor.IsStarterFace(face)) continue;
                var facePrefix = $"private/faces/{face}/";
                // A face's files leave packFiles once its zip is written. A later actor with that
                // face therefore passes here only through the byFace entry.
                if (!packFiles.Any(f => f.Entry.StartsWith(facePrefix, StringComparison.Ordinal))
                    && !byFace.ContainsKey(face)) continue;
                var fb = PresActor.FallbackFor(actor.Appearance.Body, fallback);
                if (PresActor.IsMaleBody(actor.Appearance.Body))
                    notes.Add(actor.Id + " は男性の体型ですが、男性の見本の顔はまだ無いので、既定の演者は女性の見本の顔（" + fb.Id + "）です");
                JsonObject? info;
                if (!byFace.TryGetValue(face, out info))
                {
                    // Holds the folder name of the actor's makeup setting, matched by setting id
                    // or name. It is null for a starter makeup, no makeup, or no match, and then
                    // only face files go to the performer zip.
                    var mkSetting = actor.Appearance.Makeup is { } mk && !PresActor.IsStarterMakeup(mk)
                        ? NorroRia.Storage.MakeupSettingStore.List().FirstOrDefault(x => x.SettingId == mk || x.Name == mk)
                            ?.DirectoryPath is { } d ? Path.GetFileName(d) : null
                        : null;
                    var take = packFiles
                        .Where(f => f.Entry.StartsWith(facePrefix, StringComparison.Ordinal)
                                    || (mkSetting != null && f.Entry.StartsWith($"private/makeup_settings/{mkSetting}/", StringComparison.Ordinal)))
                        .ToList();
                    // The zip takes the id of the first actor using the face, and the other actors
                    // with that face reuse it.
                    var actorZip = Path.Combine(PacksDir, stem + "_actor_" + actor.Id + ".zip");
                    var (size, sha, aitems) = await PresActor.WriteAsync(actorZip, take,
                        (title ?? sceneId) + " " + actor.Id, now);
                    // Files moved into the performer zip leave the main pack, so they are neither
                    // listed, counted nor zipped twice.
                    packFiles = packFiles.Except(take).ToList();  // 演者の包みを同梱のリストから除く
                    actorZips.Add(actorZip);
                    info = new JsonObject
                    {
                        ["url"] = Path.GetFileName(actorZip), ["size"] = size, ["sha256"] = sha,
                        ["items"] = new JsonArray(aitems.Select(i => (JsonNode)new JsonObject
                        {
                            ["kind"] = i.Kind, ["id"] = i.Id, ["hash"] = i.Hash,
                        })
                        .ToArray()),  // 取り込む物の印
                    };
                    byFace[face] = info;
                    // 同梱の私物から抜く（包みごとに二つ繰り返さない）
                    if (manifest["private"] is JsonArray pk)
                        foreach (var o in pk.OfType<JsonObject>()
                            .Where(o => aitems.Any(i => o["kind"]?.GetValue<string>() == i.Kind
                                                        && o["id"]?.GetValue<string>() == i.Id)).ToList())
                            pk.Remove(o);
                }
                // 演者の包みが要る物の目録（既定の演者は見本の人物の顔・見本の化粧で遣る）
                var use = (JsonObject)info.DeepClone();
                // Each actor gets its own clone with its id and fallback, so one performer zip may
                // be listed once per actor.
                use["actor"] = actor.Id;
                use["fallback"] = new JsonObject
                {
                    ["face"] = fb.Face, ["makeup"] = fb.Makeup, ["starter"] = fb.Id,
                };
                packs.Add(use);
            }
            if (packs is { Count: > 0 }) manifest["actor_packs"] = packs;
            else notes.Add("演者は見本の人物なので、演者の包みは作らない（同梱）");
        }

        // 中身の一覧（生成した manifest を除く）を載せる
        var files = new JsonArray();
        // Counts only the files still in the main pack, after the performer files were removed,
        // matching what the receiver sums from the list.
        long total = 0;
        foreach (var (z, file) in packFiles)
        {
            var fi = new FileInfo(file);
            total += fi.Length;
            files.Add(new JsonObject
            {
                ["path"] = z, ["size"] = fi.Length,
                ["sha256"] = await Task.Run(() => Sha256(file)),
            });
        }
        manifest["files"] = files;
        manifest["total_size"] = total;
        // The +1 is manifest.json, which is added to the zip but not to the list. This matches the
        // receiver counting every zip entry.
        if (packFiles.Count + 1 > MaxEntries || total > MaxTotalBytes)
            foreach (var a in actorZips) File.Delete(a);
        if (packFiles.Count + 1 > MaxEntries) throw new InvalidOperationException($"項目が多すぎる（{packFiles.Count}、{MaxEntries} まで）");
        if (total > MaxTotalBytes) throw new InvalidOperationException($"大きすぎる（{total / 1048576.0:0.0}MB、{MaxTotalBytes >> 20}MB まで）");

        await Task.Run(() =>
        {
            using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
            // manifest.json is written first, as UTF-8 without a byte-order mark, and the listed
            // files follow under their zip paths.
            using (var w = new StreamWriter(zip.CreateEntry("manifest.json").Open(), new UTF8Encoding(false)))
                w.Write(NorroRia.Storage.SceneArchive.ManifestText(manifest));
            foreach (var (z, file) in packFiles) zip.CreateEntryFromFile(file, z);
        });

        // 出来た包みの大きさを確かめる（上限を越えたら包みを残さない）。
        var packBytes = new FileInfo(zipPath).Length;
        // The compressed zip can still exceed the pack limit after the uncompressed check passes.
        // It is then deleted, so no oversized pack is left behind.
        if (packBytes > MaxPackBytes)
        {
            File.Delete(zipPath);
            foreach (var a in actorZips) File.Delete(a);
            throw new InvalidOperationException($"包みが大きすぎる（{packBytes / 1048576.0:0.0}MB、{MaxPackBytes >> 20}MB まで）");
        }
        // HasFace is taken from the plan's private list, so it also reports faces that were moved
        // into performer zips.
        return new ExportResult(zipPath, packFiles.Count, packBytes, total, plan.Private, notes,
            plan.Private.Any(p => p.StartsWith("faces/", StringComparison.Ordinal)), actorZips);
    }

    /// <summary>包みに入れない物（顔の元の写真 <c>private/faces/{id}/source/front.png</c>）。</summary>
    public static bool IsLeftOut(string entry)
    {
        // Matches exactly private/faces/{id}/source/front.png, with the file name compared
        // case-insensitively. For example, "private/faces/a1/source/FRONT.PNG" is left out, while
        // a deeper path is kept.
        var parts = entry.Split('/');
        return parts.Length == 5 && parts[0] == "private" && parts[1] == "faces" && parts[3] == "source"
            && string.Equals(parts[4], "front.png", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>台詞を含むか（場面の骨組に audio の台詞があるか。合成の有無は見ない）。</summary>
    public static bool HasSpeech(string sceneJson)
    {
        // Parses leniently, skipping comments and allowing trailing commas. The result is true
        // only when an object in "audio" has "speech" set to the boolean true. Any parse error
        // gives false, so the export then does not ask for synthesised speech.
        try
        {
            var a = (JsonNode.Parse(sceneJson, null,
                    new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true })
                as JsonObject)?["audio"] as JsonArray;
            return a != null && a.OfType<JsonObject>()
                .Any(o => o["speech"] is JsonValue v && v.TryGetValue<bool>(out var b) && b);
        }
        catch { return false; }
    }

    /// <summary>台詞の合成音声の出典（speech/*.speech.json の credit を「・」で分けて並べる）。</summary>
    static IEnumerable<string> Credits(string sceneId)
    {
        // Collects the credit text of every speech file, splits it on '・', trims each part and
        // drops empty ones. A sorted set removes duplicates and gives a stable order. Unreadable
        // files are skipped.
        var dir = Path.Combine(NorroRia.Storage.SceneArchive.SceneDir(sceneId), "speech");
        if (!Directory.Exists(dir)) return Array.Empty<string>();
        var set = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var f in Directory.EnumerateFiles(dir, "*.speech.json"))
        {
            try
            {
                var credit = JsonNode.Parse(File.ReadAllText(f))?["credit"]?.GetValue<string>();
                if (!string.IsNullOrEmpty(credit))
                    foreach (var c in credit.Split('・', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                        set.Add(c);
            }
            catch { }
        }
        return set;
    }

    /// <summary>
    /// Hashes the stream without loading the whole file and returns lowercase hex, the form
    /// compared against the manifest when receiving.
    /// </summary>
    internal static string Sha256(string path)
    {
        using var fs = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
    }

    // --- 包みを受け取る ---

    /// <summary>
    /// 包みを確かめて、置き場に置く。場面は開かない。
    /// <paramref name="stagingOnly"/> の時は確かめるだけで置かない。
    /// </summary>
    public static async Task<InstallResult> VerifyAndInstallAsync(string zipPath, SourceInfo source,
        IReadOnlyList<MotionLibrary.Info> library, IReadOnlyList<string> wigFiles, bool stagingOnly = false)
    {
        var sw = Stopwatch.StartNew();
        // The key comes from the original URL, not the final one, so redirects do not change where
        // a pack is installed.
        var key = KeyOf(new Uri(source.Url));
        // The GUID gives each call its own staging folder, so two installs of the same URL never
        // extract into the same place.
        var staging = Path.Combine(StagingDir, $"{key}_{Guid.NewGuid():N}");
        var notes = new List<string>();
        // Every refusal carries the notes gathered so far and the elapsed time. SceneId is null,
        // which is how callers tell a refusal apart.
        InstallResult Fail(string code, string msg)
            => new InstallResult(null, new Refusal(code, msg), null, 0, 0, notes, sw.ElapsedMilliseconds);
        try
        {
            var current = await PresSignCurrent.AskForZipAsync(zipPath);
            if (current != null && current.Asked) notes.Add("今の署名を受付に聞いた：" + current.Note);
            // Verification and extraction run on the thread pool. Nothing outside staging changes
            // until it passes.
            var core = await Task.Run(() => VerifyCore(zipPath, staging, library, wigFiles, notes, current));
            if (core.Refused is { } refused) return Fail(refused.Code, refused.Message);
            // A check-only call returns before anything is moved; the finally block still removes
            // staging.
            if (stagingOnly)
                return new InstallResult(null, null, core.Title, core.Total, core.Files, notes, sw.ElapsedMilliseconds);

            var sceneDir = NorroRia.Storage.SceneArchive.SceneDir(SceneIdOf(key));
            var recvDir = Path.Combine(ReceivedDir, key);
            // A previous install from the same URL is removed completely before the move.
            if (Directory.Exists(sceneDir)) Directory.Delete(sceneDir, true);
            if (Directory.Exists(recvDir)) Directory.Delete(recvDir, true);
            Directory.CreateDirectory(NorroRia.Storage.SceneArchive.ScenesDir);
            Directory.CreateDirectory(recvDir);
            Directory.Move(Path.Combine(staging, "scene"), sceneDir);

            // 私物は共有の置き場に（同じ物が既にあれば写さない）
            lock (SharedPrivateLock)
            {
                var items = core.Private ?? Array.Empty<PrivateItem>();
                int reused = 0;
                foreach (var it in items)
                {
                    var dest = SharedItemDir(it);
                    // When the store already holds this kind, hash and id, the staged copy is not
                    // moved and is deleted with staging; the count goes into a note.
                    if (Directory.Exists(dest)) { reused++; continue; }
                    Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                    Directory.Move(Path.Combine(staging, "private", it.Kind, it.Id), dest);
                }
                if (items.Count > 0)
                    notes.Add($"私物 {items.Count} 個のうち {reused} 個は前に受け取った物を使う（写さない）");

                File.Move(Path.Combine(staging, "manifest.json"), Path.Combine(recvDir, "manifest.json"));
                if (File.Exists(Path.Combine(staging, "signature.json")))
                    File.Move(Path.Combine(staging, "signature.json"), Path.Combine(recvDir, "signature.json"));
                // The list names every item, reused ones included, so CollectSharedPrivate keeps their
                // shared folders.
                WritePrivateList(recvDir, items);
                WriteSource(recvDir, source);
                PresSignCurrent.Remember(recvDir, current);
                // Runs after the new list is written, so folders used only by a replaced install of
                // this key are now removed.
                CollectSharedPrivate();
            }
            return new InstallResult(SceneIdOf(key), null, core.Title, core.Total, core.Files, notes, sw.ElapsedMilliseconds);
        }
        catch (Exception ex)
        {
            // Any IO or parse exception becomes an "error" refusal instead of being thrown to the
            // caller.
            return Fail("error", "包みを読めない（" + ex.Message + "）");
        }
        finally
        {
            // Staging is always removed, whether the install succeeded, was refused or failed.
            try { if (Directory.Exists(staging)) Directory.Delete(staging, true); } catch { }
        }
    }

    static CoreResult Refuse(string code, string msg)
        => new CoreResult(new Refusal(code, msg), null, 0, 0, null);

    /// <summary>
    /// 包みの確かめ（大きさ・項目・一覧・中身の印・署名・場面の指す物・画像と PDF・要る素材）。
    /// 通った物は <paramref name="staging"/> に開く。<paramref name="current"/> は受付に聞いた今の署名。
    /// </summary>
    static CoreResult VerifyCore(string zipPath, string staging, IReadOnlyList<MotionLibrary.Info> library,
        IReadOnlyList<string> wigFiles, List<string> notes, PresSignCurrent.Answer? current = null)
    {
        // The checks run from cheapest to dearest: file size, entry headers, manifest, file list,
        // signature, then extraction with hashing, scene, media and assets. The first failure
        // returns a refusal.
        var zipBytes = new FileInfo(zipPath).Length;
        if (zipBytes > MaxPackBytes)
            return Refuse("too_big", $"包みが大きすぎます（{zipBytes / 1048576.0:0.0}MB、{MaxPackBytes >> 20}MB まで）");
        ZipArchive zip;
        try { zip = ZipFile.OpenRead(zipPath); }
        catch (Exception ex)
        {
            // A zip that cannot be opened, for example a cut-off download, is reported as
            // truncated.
            return Refuse("truncated", "包みが壊れているか途中で切れています。もう一度落として下さい（" + ex.Message + "）");
        }
        using (zip)
        {
            if (zip.Entries.Count > MaxEntries)
                return Refuse("too_many", $"包みの項目が多すぎます（{zip.Entries.Count}、{MaxEntries} まで）");

            // Names are compared case-insensitively, so two entries differing only in case are
            // refused as duplicates; they would land on one file on a case-insensitive file
            // system.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long expanded = 0;
            var entries = new Dictionary<string, ZipArchiveEntry>(StringComparer.Ordinal);
            foreach (var e in zip.Entries)
            {
                var name = e.FullName;
                // Directory entries have no content and are neither counted nor listed.
                if (name.EndsWith('/') && e.Length == 0) continue;  // フォルダの項目
                var bad = BadEntryName(name);
                if (bad != null)
                    return Refuse("bad_path", $"包みの中に使えない名前の項目があります（{bad}：{name}）");
                if (!names.Add(name))
                    return Refuse("dup_name", "包みの中に同じ名前の項目が重なっています（" + name + "）");
                var parts = name.Split('/');
                // Only manifest.json, signature.json, files under scene/, and files under
                // private/{known kind}/{id}/ are allowed.
                var known = name == "manifest.json" || name == "signature.json"
                    || (parts.Length >= 2 && parts[0] == "scene")
                    || (parts.Length >= 4 && parts[0] == "private" && PrivateKinds.Contains(parts[1]));
                if (!known)
                    return Refuse("unknown_entry", "包みの中に知らない項目があります（" + name + "）");
                if (e.Length > 0 && e.CompressedLength > 0 && (double)e.Length / e.CompressedLength > MaxRatio)
                    return Refuse("ratio", $"包みの中に縮め方の不自然な項目があります（{name}、{(double)e.Length / e.CompressedLength:0} 倍）");
                // A non-empty entry that claims zero compressed bytes cannot be checked by ratio,
                // so it is refused outright.
                if (e.CompressedLength == 0 && e.Length > 0)
                    return Refuse("ratio", "包みの中に縮め方の不自然な項目があります（" + name + "）");
                // Headers can understate sizes, so the sum is only an early check; the real byte
                // counts are enforced during extraction.
                expanded += e.Length;
                if (expanded > MaxTotalBytes)
                    return Refuse("total_big", $"包みを開くと大きすぎます（{MaxTotalBytes >> 20}MB まで）");
                entries[name] = e;
            }

            if (!entries.TryGetValue("manifest.json", out var manifestEntry))
                return Refuse("no_manifest", "包みに manifest.json がありません（プレゼンの包みではありません）");
            if (manifestEntry.Length > MaxSceneJsonBytes)
                return Refuse("manifest_big", "manifest.json が大きすぎます");
            JsonObject manifest;
            try
            {
                using var s = manifestEntry.Open();
                manifest = JsonNode.Parse(s) as JsonObject ?? throw new FormatException("オブジェクトでない");
            }
            catch (Exception ex)
            {
                return Refuse("bad_manifest", "manifest.json を読めません（" + ex.Message + "）");
            }

            var format = manifest["format"] is JsonValue fv && fv.TryGetValue<string>(out var fs) ? fs : null;
            if (format != Format)
                return Refuse("format", $"プレゼンの包みではありません（形式 {format ?? "なし"}、読めるのは {Format}）");
            // A missing or non-integer min_reader becomes -1 and is refused. A value above
            // ReaderVersion means a newer app made the pack.
            var minReader = manifest["min_reader"] is JsonValue mv && mv.TryGetValue<int>(out var mr) ? mr : -1;
            if (minReader < 0)
                return Refuse("bad_manifest", "manifest.json に min_reader がありません");
            if (minReader > ReaderVersion)
                return Refuse("newer", "この包みは新しい版のアプリで作られています。アプリを更新して下さい");
            if (manifest["files"] is not JsonArray fileList)
                return Refuse("bad_manifest", "manifest.json に files がありません");

            var listed = new Dictionary<string, (long Size, string Sha256)>(StringComparer.Ordinal);
            foreach (var node in fileList)
            {
                // Each list item needs a string path, an integer size and a 64-character sha256.
                // The hash is lowercased so it matches the hex produced while extracting.
                if (node is not JsonObject o
                    || o["path"]?.GetValue<string>() is not { } path
                    || o["size"]?.GetValue<long>() is not { } size
                    || o["sha256"]?.GetValue<string>() is not { Length: 64 } sha)
                    return Refuse("bad_manifest", "manifest.json の files の項目が読めません");
                if (!listed.TryAdd(path, (size, sha.ToLowerInvariant())))
                    return Refuse("bad_manifest", "manifest.json の files に同じ道が 2 回あります（" + path + "）");
            }
            // The zip must match the list both ways: no unlisted entries other than manifest and
            // signature, and no listed file missing or with a different size.
            foreach (var name in entries.Keys)
                if (name != "manifest.json" && name != "signature.json" && !listed.ContainsKey(name))
                    return Refuse("unlisted", "包みの中に一覧に無い項目があります（" + name + "）");
            foreach (var (path, (size, _)) in listed)
            {
                if (!entries.TryGetValue(path, out var e))
                    return Refuse("missing", "包みの中に一覧の項目がありません（" + path + "）");
                if (e.Length != size)
                    return Refuse("size_mismatch", "包みの中の項目の大きさが一覧と違います（" + path + "）");
            }
            var total = listed.Values.Sum(v => v.Size);
            // The declared total_size must equal the sum of the listed sizes exactly. UsedBytes
            // and List rely on this number.
            if (manifest["total_size"]?.GetValue<long>() is not { } declared || declared != total)
                return Refuse("total_mismatch", "manifest.json の total_size が中身の和と違います");
            if (!entries.TryGetValue("scene/scene.json", out var sceneEntry))
                return Refuse("no_scene", "包みに場面（scene/scene.json）がありません");
            if (sceneEntry.Length > MaxSceneJsonBytes)
                return Refuse("scene_big", $"場面のファイルが大きすぎます（{MaxSceneJsonBytes >> 20}MB まで）");

            // 署名
            var mode = PresSign.CurrentMode;
            // Signature checks run unless signing is off. In Require mode a failure refuses the
            // pack; in the other modes it only adds a note.
            if (mode != PresSign.Mode.Off)
            {
                // Copies the raw manifest bytes, so the signature is checked against exactly what
                // is in the zip rather than a re-serialised form.
                byte[] manifestBytes;
                using (var ms = new MemoryStream())
                {
                    using (var s = manifestEntry.Open()) s.CopyTo(ms);
                    manifestBytes = ms.ToArray();
                }
                byte[]? sigBytes = null;
                if (entries.TryGetValue("signature.json", out var sigEntry))
                {
                    if (sigEntry.Length > MaxSignatureBytes)
                        return Refuse("sig_format", "署名のファイルが大きすぎます");
                    using var sigMs = new MemoryStream();
                    using (var s = sigEntry.Open()) s.CopyTo(sigMs);
                    sigBytes = sigMs.ToArray();
                }
                // A fresh signature from the current answer replaces the signature packed in the
                // zip.
                if (current?.Fresh is { } fresh) sigBytes = fresh;
                var verdict = PresSign.Verify(manifestBytes, sigBytes, PresSign.Now);
                // Revocation is considered only when the signature itself passed, so a failed
                // signature yields its own refusal rather than the revocation.
                if (verdict.Refused == null && current?.Revoked is { } revoked)
                {
                    var stopped = PresSign.StoppedRefusal(revoked);
                    if (mode == PresSign.Mode.Require) return Refuse(stopped.Code, stopped.Message);
                    notes.Add("署名（確かめるだけ）：" + stopped.Code + "・" + stopped.Message);
                }
                if (verdict.Refused is { } r)
                {
                    if (mode == PresSign.Mode.Require) return Refuse(r.Code, r.Message);
                    notes.Add("署名（確かめるだけ）：通らない " + r.Code + "・" + r.Message);
                }
                else notes.Add("署名：" + verdict.Info.Text);
            }

            // 落とし場に開きながら大きさと中身の印を確かめる
            Directory.CreateDirectory(staging);
            // The root ends in a separator, so a sibling such as "_staging/abc2" never passes as
            // being inside "_staging/abc".
            var root = Path.GetFullPath(staging) + Path.DirectorySeparatorChar;
            foreach (var (path, (size, sha)) in listed)
            {
                // The full path is resolved before the check, so "..", rooted or other odd paths
                // are refused even if BadEntryName let them through.
                var dest = Path.GetFullPath(Path.Combine(staging, path.Replace('/', Path.DirectorySeparatorChar)));
                if (!dest.StartsWith(root, StringComparison.Ordinal))
                    return Refuse("bad_path", "包みの中に外を指す項目があります（" + path + "）");
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                long written = 0;
                using (var src = entries[path].Open())
                using (var dst = File.Create(dest))
                {
                    var buf = new byte[81920];
                    int n;
                    while ((n = src.Read(buf, 0, buf.Length)) > 0)
                    {
                        written += n;
                        // Counts the bytes actually inflated instead of trusting the header.
                        // Extraction stops as soon as an entry exceeds its listed size, so output
                        // never grows past the list.
                        if (written > size)
                            return Refuse("size_mismatch", "包みの中の項目が一覧より大きく開きます（" + path + "）");
                        hash.AppendData(buf, 0, n);
                        dst.Write(buf, 0, n);
                    }
                }
                if (written != size)
                    return Refuse("size_mismatch", "包みの中の項目の大きさが一覧と違います（" + path + "）");
                // The hash covers exactly the bytes written to staging, so what gets installed is
                // what the manifest lists.
                if (Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant() != sha)
                    return Refuse("hash", "包みの中身が一覧と違います（" + path + "）。置き場で書き換わったか壊れています");
            }
            using (var dst = File.Create(Path.Combine(staging, "manifest.json")))
            using (var src = manifestEntry.Open())
                src.CopyTo(dst);
            // Staging keeps the fresh signature if there is one. Otherwise it keeps the packed
            // signature, only within the size limit.
            if (current?.Fresh is { } freshSig)
                File.WriteAllBytes(Path.Combine(staging, "signature.json"), freshSig);
            else if (entries.TryGetValue("signature.json", out var sigFile) && sigFile.Length <= MaxSignatureBytes)
            {
                using var dst = File.Create(Path.Combine(staging, "signature.json"));
                using var src = sigFile.Open();
                src.CopyTo(dst);
            }

            // 場面が読めるか・場面が指すファイルが包みにあるか
            var sceneJson = File.ReadAllText(Path.Combine(staging, "scene", "scene.json"));
            // ScenePlayer.Parse must accept the scene. It is then parsed a second time, leniently,
            // as a node tree for the reference walk.
            try { ScenePlayer.Parse(sceneJson); }
            catch (Exception ex) { return Refuse("bad_scene", "場面を読めません（" + ex.Message + "）"); }
            JsonNode? sceneNode;
            try
            {
                sceneNode = JsonNode.Parse(sceneJson, null,
                    new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            }
            catch (Exception ex) { return Refuse("bad_scene", "場面を読めません（" + ex.Message + "）"); }
            // Every file reference must be a valid entry name and must be listed under scene/. For
            // example, "slides/1.png" needs "scene/slides/1.png".
            foreach (var (where, reference) in FileRefs(sceneNode))
            {
                var bad = BadEntryName(reference);
                if (bad != null)
                    return Refuse("scene_path", $"場面が包みの外を指しています（{where}：{reference}、{bad}）");
                if (!listed.ContainsKey("scene/" + reference))
                    return Refuse("scene_missing", $"場面が指すファイルが包みにありません（{where}：{reference}）");
            }

            // 画像の大きさ・PDF のページ数
            foreach (var path in listed.Keys)
            {
                var full = Path.Combine(staging, path.Replace('/', Path.DirectorySeparatorChar));
                var ext = Path.GetExtension(path).ToLowerInvariant();
                // ImageSharp.Identify reads only the header, and width and height are each limited
                // to MaxImageSide.
                if (ext is ".png" or ".jpg" or ".jpeg" or ".gif" or ".bmp" or ".tga" or ".webp")
                {
                    try
                    {
                        var info = SixLabors.ImageSharp.Image.Identify(full);
                        if (info.Width > MaxImageSide || info.Height > MaxImageSide)
                            return Refuse("image_big", $"画像が大きすぎます（{path}：{info.Width}×{info.Height}、{MaxImageSide} 画素四方まで）");
                    }
                    catch (Exception ex) when (path.StartsWith("scene/slides/", StringComparison.Ordinal)
                        || (path.StartsWith("scene/", StringComparison.Ordinal) && !path.StartsWith("scene/speech/", StringComparison.Ordinal)))
                    {
                        return Refuse("bad_image", $"画像を読めません（{path}：{ex.Message}）");
                    }
                    catch { }
                    continue;
                }
                // A PDF whose page count cannot be read (null) is accepted.
                if (ext == ".pdf" && PdfPageCount(full) is { } pages && pages > MaxPdfPages)
                    return Refuse("pdf_pages", $"PDF のページが多すぎます（{path}：{pages} ページ、{MaxPdfPages} まで）");
            }

            // 包みが要る素材がこの端末にあるか
            if (manifest["assets"] is JsonArray assets)
                foreach (var a in assets.OfType<JsonObject>())
                {
                    var kind = a["kind"]?.GetValue<string>() ?? "";
                    var id = a["id"]?.GetValue<string>() ?? "";
                    var present = kind switch
                    {
                        "motion" => library.Any(m => m.Name == id),
                        "wig" => wigFiles.Any(x => Path.GetFileNameWithoutExtension(x) == id),
                        "body" => NorroRia.Rbfx.BodyMeshLoader.Patterns.Any(b => b.BodyId == id),
                        _ => true,
                    };
                    if (present) continue;
                    var what = kind switch { "motion" => "動き", "wig" => "カツラ", "body" => "体型", _ => kind };
                    return Refuse("asset_missing", a["download"] is null
                        ? $"この包みに要る{what}「{id}」がこの端末にありません。アプリを更新して下さい"
                        : $"この包みに要る{what}「{id}」はダウンロードで入る物で、この端末にありません。アセットの頁で入れて下さい");
                }

            var title = manifest["title"]?.GetValue<string>();
            if (manifest["private"] is JsonArray priv && priv.Count > 0)
                notes.Add("私物 " + string.Join("・", priv.OfType<JsonObject>().Select(o => $"{o["kind"]}/{o["id"]}")));
            if (entries.ContainsKey("signature.json") && mode == PresSign.Mode.Off)
                notes.Add("signature.json は読まない（ATOI_PRES_SIGN=off、P-6）");
            // Success returns the title, the total and the file count, plus the private items
            // whose hashes decide reuse in the shared store.
            return new CoreResult(null, title, total, listed.Count, PrivateItemsFromFiles(listed));
        }
    }

    /// <summary>場面の骨組の中でファイルを指す値（file・.song の lyrics）を、その場所と共に並べる。</summary>
    static IEnumerable<(string Where, string Ref)> FileRefs(JsonNode? node, string path = "")
    {
        // Walks the tree depth-first and builds a path for each value. For example,
        // {"audio":[{"file":"a.wav"}]} yields (".audio[].file", "a.wav"). lyrics counts only when
        // its parent key is "song": {"song":{"lyrics":"l.txt"}} yields (".song.lyrics", "l.txt").
        // Empty strings are ignored.
        if (node is JsonObject obj)
        {
            foreach (var (k, v) in obj)
            {
                if (v is JsonValue val && val.TryGetValue<string>(out var s) && s.Length > 0
                    && (k == "file" || (k == "lyrics" && path.EndsWith(".song", StringComparison.Ordinal))))
                    yield return (path + "." + k, s);
                foreach (var r in FileRefs(v, path + "." + k)) yield return r;
            }
        }
        else if (node is JsonArray arr)
        {
            foreach (var item in arr)
                foreach (var r in FileRefs(item, path + "[]")) yield return r;
        }
    }

    /// <summary>PDF のページ数（/Type /Page を数える。読めなければ null）。</summary>
    static int? PdfPageCount(string path)
    {
        try
        {
            // Latin-1 maps every byte to exactly one char, so any binary file can be scanned as
            // text.
            var text = Encoding.Latin1.GetString(File.ReadAllBytes(path));
            int count = 0;
            int i = 0;
            while ((i = text.IndexOf("/Type", i, StringComparison.Ordinal)) >= 0)
            {
                int j = i + 5;
                while (j < text.Length && (text[j] == ' ' || text[j] == '\r' || text[j] == '\n')) j++;
                // Counts "/Type", then optional spaces, CR or LF, then "/Page" not followed by a
                // letter. "/Type /Page" counts, while "/Type /Pages" (the page tree) does not.
                if (string.CompareOrdinal(text, j, "/Page", 0, 5) == 0
                    && (j + 5 >= text.Length || !char.IsLetter(text[j + 5])))
                    count++;
                // Restarting after the "/Type" token and its spaces always moves forward, so the
                // scan ends.
                i = j;
            }
            return count;
        }
        catch { return null; }
    }

    static void WriteSource(string recvDir, SourceInfo s)
    {
        // fetched_at keeps its UTC offset, and List reads it back with DateTimeOffset.Parse.
        var doc = new JsonObject
        {
            ["url"] = s.Url, ["final_url"] = s.FinalUrl, ["etag"] = s.ETag, ["last_modified"] = s.LastModified,
            ["bytes"] = s.Bytes,
            ["fetched_at"] = s.FetchedAt.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture),
        };
        File.WriteAllText(Path.Combine(recvDir, "source.json"),
            NorroRia.Storage.SceneArchive.ManifestText(doc), new UTF8Encoding(false));
    }

    /// <summary>ある URL から受け取った物があれば、それ。</summary>
    public static Received? Find(Uri url) => List().FirstOrDefault(r => r.Key == KeyOf(url));

    // --- 受け取った物を置き場から降ろす ---

    /// <summary>
    /// 壊れた受け取った物を捨てる（起動ごとに一度）。前の起動が開いている間に落ちた物と、
    /// source.json・manifest.json・scene.json が読めない物。
    /// </summary>
    public static List<(string Key, string Reason)> SweepBroken(Action<string>? log = null)
    {
        // A received folder is removed if it still holds the opening mark after a crashed run, or
        // if source.json, manifest.json or its scene.json cannot be read or parsed.
        var swept = new List<(string Key, string Reason)>();
        if (Interlocked.Exchange(ref _swept, 1) == 1 || !Directory.Exists(ReceivedDir)) return swept;
        // Read once, before the loop, so every folder is judged against the same previous run.
        var crashed = AppLog.PreviousRunCrashed;
        foreach (var d in Directory.EnumerateDirectories(ReceivedDir).ToList())
        {
            var key = Path.GetFileName(d);
            if (key.StartsWith('_')) continue;
            string? reason = null;
            var mark = Path.Combine(d, OpeningMarkName);
            if (File.Exists(mark))
            {
                if (crashed)
                    reason = "前の起動がこの包みを開いている間に落ちた（" + File.ReadAllText(mark).Trim() + "）";
                else
                {
                    // After a normal run a leftover mark is only deleted; the folder then still
                    // goes through the readability checks.
                    try { File.Delete(mark); } catch { }
                }
            }
            if (reason == null)
            {
                try
                {
                    JsonNode.Parse(File.ReadAllText(Path.Combine(d, "source.json")));
                    JsonNode.Parse(File.ReadAllText(Path.Combine(d, "manifest.json")));
                    JsonNode.Parse(File.ReadAllText(Path.Combine(NorroRia.Storage.SceneArchive.SceneDir(SceneIdOf(key)), "scene.json")), null,
                        new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
                }
                catch (Exception ex)
                {
                    reason = $"読めない（{ex.GetType().Name}：{ex.Message}）";
                }
            }
            if (reason == null) continue;
            try
            {
                // Delete also removes the scene folder and collects unused shared items. A failure
                // is logged, and the folder is tried again on the next launch.
                Delete(key);
                swept.Add((key, reason));
                log?.Invoke("[PresPack] 包み " + key + " を捨てた：" + reason);
            }
            catch (Exception ex)
            {
                log?.Invoke($"[PresPack] 包み {key} を捨てられない：{ex.Message}（{reason}）");
            }
        }
        return swept;
    }

    /// <summary>受け取った物の一覧（最近開いた順）。</summary>
    public static List<Received> List()
    {
        // Calls SweepBroken each time, but the sweep does its work only on the first call in a
        // process.
        SweepBroken(Console.WriteLine);
        var result = new List<Received>();
        if (!Directory.Exists(ReceivedDir)) return result;
        foreach (var d in Directory.EnumerateDirectories(ReceivedDir))
        {
            var key = Path.GetFileName(d);
            if (key.StartsWith('_')) continue;
            var sceneDir = NorroRia.Storage.SceneArchive.SceneDir(SceneIdOf(key));
            try
            {
                var src = JsonNode.Parse(File.ReadAllText(Path.Combine(d, "source.json")))!;
                var man = JsonNode.Parse(File.ReadAllText(Path.Combine(d, "manifest.json")))!;
                // A received folder without its scene.json is skipped but not deleted.
                if (!File.Exists(Path.Combine(sceneDir, "scene.json"))) continue;
                var source = new SourceInfo(src["url"]!.GetValue<string>(),
                    src["final_url"]?.GetValue<string>() ?? "",
                    src["etag"]?.GetValue<string>(), src["last_modified"]?.GetValue<string>(),
                    src["bytes"]?.GetValue<long>() ?? 0,
                    DateTimeOffset.Parse(src["fetched_at"]!.GetValue<string>(), CultureInfo.InvariantCulture));
                var opened = Path.Combine(d, "opened");
                // Uses the write time of the "opened" file written by MarkOpened, falling back to
                // the fetch time. Both are local times, so they sort together.
                var lastOpened = File.Exists(opened) ? File.GetLastWriteTime(opened) : source.FetchedAt.LocalDateTime;
                result.Add(new Received(key, SceneIdOf(key), man["title"]?.GetValue<string>() ?? key, source,
                    man["total_size"]?.GetValue<long>() ?? 0, lastOpened));
            }
            catch { }
        }
        // Newest first. Folders whose source.json or manifest.json cannot be read are silently
        // left out by the catch above.
        return result.OrderByDescending(r => r.LastOpened).ToList();
    }

    public static void MarkOpened(string key)
    {
        var dir = Path.Combine(ReceivedDir, key);
        if (!Directory.Exists(dir)) return;
        // Only the file's write time is read back, by List; its content is the same moment in
        // round-trip form.
        File.WriteAllText(Path.Combine(dir, "opened"), DateTime.Now.ToString("o", CultureInfo.InvariantCulture));
    }

    public static void Delete(string key)
    {
        // Removes the scene and the received folder, then drops shared private items that no
        // remaining pack names.
        var sceneDir = NorroRia.Storage.SceneArchive.SceneDir(SceneIdOf(key));
        if (Directory.Exists(sceneDir)) Directory.Delete(sceneDir, true);
        var recvDir = Path.Combine(ReceivedDir, key);
        if (Directory.Exists(recvDir)) Directory.Delete(recvDir, true);
        CollectSharedPrivate();
    }

    /// <summary>使う量が上限を越えていれば、最近開いていない物から捨てる（<paramref name="keep"/> は残す）。</summary>
    public static List<string> Trim(string? keep)
    {
        // Works through packs from least to most recently opened, deleting until usage is within
        // MaxReceivedBytes.
        var removed = new List<string>();
        var packs = List();
        foreach (var p in packs.OrderBy(r => r.LastOpened).ToList())
        {
            // Usage is recomputed after every deletion, because a freed shared item may now be
            // counted or not. Example: with a 2048 MB limit and 2300 MB used, deleting a 300 MB
            // pack stops the loop.
            if (UsedBytes(packs) <= MaxReceivedBytes) break;
            // The pack named by keep is never removed, even when it is the oldest.
            if (p.Key == keep) continue;
            Delete(p.Key);
            packs.Remove(p);
            removed.Add(p.Key);
        }
        return removed;
    }

    /// <summary>
    /// Removes the whole staging root, including folders of any install still running, and ignores
    /// IO errors.
    /// </summary>
    public static void CleanStaging()
    {
        try
        {
            if (Directory.Exists(StagingDir)) Directory.Delete(StagingDir, true);
        }
        catch { }
    }
}
