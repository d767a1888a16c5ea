/*
 * Checks and builds actor bundles: zip archives holding one actor's private face and makeup items
 * plus a manifest.json that lists each file's path, size and SHA-256. VerifyAndInstallAsync runs
 * VerifyCore on a background thread. VerifyCore first matches the archive's length and hash
 * against the scene's Ref. It then vets entry count, names and compression ratios, matches the
 * manifest to the entries one to one, and extracts into a staging folder while re-hashing each
 * file. Only after every check passes are the items moved into the shared store and registered for
 * the scene. WriteAsync builds the same layout from store files, and Starters supplies built-in
 * fallbacks.
 */
namespace NorroRia.Presentation;

using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using NorroRia.Storage;

/// <summary>演者。話者と切り離した共有の持ち物（体・顔・薄化粧を 1 人分）。</summary>
public static partial class PresActor
{
    /// <summary>包みの名札。</summary>
    public const string Format = "atoi-actor-1";

    /// <summary>
    /// Compared with the manifest's min_reader; a bundle that demands a higher number is refused as
    /// newer.
    /// </summary>
    public const int ReaderVersion = 1;

    /// <summary>演者の包みの大きさの天井。</summary>
    public const long MaxBytes = 20L * 1024 * 1024;

    /// <summary>
    /// Cap on the archive's raw entry count, checked before any entry is examined, so directory
    /// entries count too.
    /// </summary>
    public const int MaxEntries = 200;

    /// <summary>手持ちの最小セット。4 人だけ。</summary>
    public static readonly IReadOnlyList<Starter> Starters =
    [
        new("a1", "h165_slender", "ee20cebe518a40f980d8fa8d69828c5e", "f45ad996653d4989968b5716f120ba10"),
        new("a2", "h165_skinny", "114d92b2bcdc49509519ebe21465ea21", "839de5253fce4ec48fe41dd93ee8b048"),
        new("a3", "h165_muscular", "68baf6cc04cc4c73911a8839966baaa3", "dfdb7eb4910844039d2984de6bfc705c"),
        new("a4", "h165_slender", "bbb640b096bd47de9be8916ec8e177ff", "909c61a989934a27affabfad9be831db"),
    ];

    /// <summary>
    /// A null id is never a starter; otherwise true when any starter uses this face id.
    /// </summary>
    public static bool IsStarterFace(string id) =>
        id is not null && Starters.Any(s => s.Face == id);

    public static bool IsStarterMakeup(string id) =>
        id is not null && Starters.Any(s => s.Makeup == id);

    /// <summary>読み込めなかった演者の代わり。指定の id の演者、なければその体の先頭、
    /// それもなければ先頭。</summary>
    public static Starter FallbackFor(string body, string choose = null) =>
        Starters.FirstOrDefault(s => s.Id == choose)
        ?? Starters.FirstOrDefault(s => s.Body == body)
        ?? Starters[0];

    /// <summary>
    /// Ordinal, case-sensitive prefix test on the body name; a null body yields false.
    /// </summary>
    public static bool IsMaleBody(string body) => body?.StartsWith("h184", StringComparison.Ordinal) ?? false;

    public sealed record Starter(string Id, string Body, string Face, string Makeup);

    /// <summary>
    /// Record equality compares Kind, Id and Hash by value, which SamePack's SequenceEqual relies
    /// on.
    /// </summary>
    public sealed record ItemRef(string Kind, string Id, string Hash);

    /// <summary>場面の包みの中にある演者への参照。</summary>
    public sealed record Ref(
        string Actor, string Url, long Size, string Sha256,
        IReadOnlyList<ItemRef> Items, string FallbackFace, string FallbackMakeup);

    /// <summary>2 つの参照が同じ演者の包みを指すか。</summary>
    public static bool SamePack(Ref a, Ref b) =>
        a.Actor == b.Actor && a.Url == b.Url && a.Size == b.Size
        && string.Equals(a.Sha256, b.Sha256, StringComparison.OrdinalIgnoreCase)
        && a.FallbackFace == b.FallbackFace && a.FallbackMakeup == b.FallbackMakeup
        && a.Items.SequenceEqual(b.Items);

    /// <summary>
    /// An empty Items list yields true. The PrivateItem is built only to locate each item's store
    /// directory, so its size is passed as 0.
    /// </summary>
    public static bool HaveAll(Ref r) => r.Items.All(i =>
        Directory.Exists(PresPack.SharedItemDir(new PresPack.PrivateItem(i.Kind, i.Id, i.Hash, 0))));

    /// <summary>包みの URL からの相対参照を解決する。https でなければ null。</summary>
    public static Uri ResolveUrl(Uri packUrl, string url)
    {
        // Relative urls resolve against packUrl, and absolute urls replace it. Any result whose
        // scheme is not https, plain http included, returns null.
        if (!Uri.TryCreate(packUrl, url, out var u) || u.Scheme != Uri.UriSchemeHttps) return null;
        return u;
    }

    public sealed record Outcome(string Code, string Message, long Bytes, long FetchMs, long InstallMs,
                                 int Reused)
    {
        /// <summary>
        /// Both "ok" and "have" count as success; any other code is a failure.
        /// </summary>
        public bool Ok => Code is "ok" or "have";
    }

    /// <summary>演者の包みを検べ、私物を置き場へ据える。
    /// 上書きしない（指紋に届くなら値が同じ）。</summary>
    public static Task<PresPack.Refusal> VerifyAndInstallAsync(string zipPath, Ref r, string sceneKey,
                                                               List<string> notes) =>
        Task.Run(() =>
        {
            // A fresh GUID per call keeps concurrent installs for the same scene out of each
            // other's staging folder; the finally block removes it whatever happens.
            var staging = Path.Combine(PresPack.StagingDir, $"actor_{sceneKey}_{Guid.NewGuid():N}");
            try
            {
                // A refusal returns before any move, so nothing reaches the shared store unless
                // every check passed.
                var (fail, local) = VerifyCore(zipPath, r, staging);
                if (fail is not null) return fail;
                int had = 0;
                lock (PresPack.SharedPrivateLock)
                {
                    foreach (var it in local)
                    {
                        var d = PresPack.SharedItemDir(it);
                        if (Directory.Exists(d)) had++; // 指紋が同じ＝中身が同じ
                        else
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(d));
                            // Moves the already verified staged directory, laid out as
                            // private/kind/id, into place. The parent is created first because
                            // Directory.Move does not create it.
                            try { Directory.Move(Path.Combine(staging, "private", it.Kind, it.Id), d); }
                            catch (IOException) when (Directory.Exists(d)) { had++; } // 指紋が同じ＝中身が同じ
                        }
                    }
                    // Items that were already in the store are registered too, so the scene records
                    // every item it uses.
                    PresPack.AddPrivateItems(sceneKey, local);
                }
                notes.Add($"演者の私物 {local.Count} 個（うち {had} 個は前から置き場にあった）");
                return null;
            }
            catch (Exception e) { return new PresPack.Refusal("actor_error", "演者の包みを読めない（" + e.Message + "）"); }
            finally { try { if (Directory.Exists(staging)) Directory.Delete(staging, true); } catch { } }
        });

    // 演者の包みを検べて場面の包みの記載に突き合わせ、私物を証跡へ
    // 置く。大きさを先に量ってから読み（20MB）、包みの大きさと指紋を記載と合わせ、
    // 目録と内容を 1:1 に、大きさも指紋も合わせて証跡へ取る。置き場には動かさない。
    private static (PresPack.Refusal, List<PresPack.PrivateItem>) VerifyCore(string zipPath, Ref r,
                                                                             string staging)
    {
        // The length is read from the file system before anything is opened, so an oversized file
        // is rejected without reading it.
        var len = new FileInfo(zipPath).Length;
        if (len > MaxBytes) return Refuse("actor_too_big", $"演者の包みが大きすぎます（{len / 1048576.0:0.0}MB、{MaxBytes / 1024 / 1024}MB まで）");
        // The exact length must also match the scene's record, a cheap check made before hashing
        // the whole file.
        if (len != r.Size) return Refuse("actor_size", $"演者の包みの大きさが場面の包みの記載と違います（{len}・記載 {r.Size}）");
        if (PresPack.Sha256(zipPath) != r.Sha256) return Refuse("actor_sha", "演者の包みの中身が場面の包みの記載と違います（置き場で書き換わったか壊れています）");
        ZipArchive z;
        try { z = ZipFile.OpenRead(zipPath); }
        catch (Exception e) { return Refuse("truncated", "演者の包みが壊れています（" + e.Message + "）"); }
        // Disposes the archive on every return path below.
        using var _ = z;
        if (z.Entries.Count > MaxEntries) return Refuse("too_many", $"演者の包みの項目が多すぎます（{z.Entries.Count}、{MaxEntries} まで）");
        // names ignores case, so entries differing only in case are refused as duplicates; entries
        // keeps exact names for matching against the manifest.
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var entries = new Dictionary<string, ZipArchiveEntry>(StringComparer.Ordinal);
        long total = 0;
        foreach (var e in z.Entries)
        {
            var n = e.FullName;
            // Pure directory entries (trailing slash, zero length) are skipped and never need a
            // manifest listing.
            if (n.EndsWith('/') && e.Length == 0) continue;
            var reason = PresPack.BadEntryName(n);
            if (reason is not null) return Refuse("bad_path", $"演者の包みの中に使えない名前の項目があります（{reason}：{n}）");
            if (!names.Add(n)) return Refuse("dup_name", "演者の包みの中に同じ名前の項目が重なっています（" + n + "）");
            var parts = n.Split('/');
            // Only manifest.json and files at least three levels under private/faces or
            // private/makeup_settings pass, e.g. private/faces/<id>/x passes, private/faces/x does
            // not.
            bool ok = n == "manifest.json"
                      || (parts.Length >= 4 && parts[0] == "private" && parts[1] is "faces" or "makeup_settings");
            if (!ok) return Refuse("unknown_entry", "演者の包みの中に知らない項目があります（" + n + "）");
            // 縮め方の不自然な項目は開く前に断る。
            if ((e.CompressedLength == 0 && e.Length > 0) || (e.Length > 0 && e.CompressedLength > 0 &&
                (double)e.Length / e.CompressedLength > 100))
                return Refuse("ratio", "演者の包みの中に縮め方の不自然な項目があります（" + n + "）");
            // Running uncompressed total, capped at 40MB (twice MaxBytes), using the archive's
            // declared sizes; the real bytes are counted again during extraction.
            total += e.Length;
            if (total > 40L * 1024 * 1024) return Refuse("total_big", "演者の包みを開くと大きすぎます");
            entries[n] = e;
        }
        if (!entries.TryGetValue("manifest.json", out var manifestEntry)) return Refuse("no_manifest", "演者の包みに manifest.json がありません");
        JsonObject m;
        try
        {
            using var s = manifestEntry.Open();
            m = JsonNode.Parse(s) as JsonObject ?? throw new FormatException("オブジェクトでない");
        }
        catch (Exception e) { return Refuse("bad_manifest", "演者の包みの manifest.json を読めません（" + e.Message + "）"); }
        // format must be a JSON string equal to Format; a missing or non-string value reads as
        // null and is refused.
        var schemaV = m["format"] as JsonValue;
        var fmt = schemaV is not null && schemaV.TryGetValue<string>(out var sf) ? sf : null;
        if (fmt != Format) return Refuse("actor_format", $"演者の包みではありません（形式 {fmt ?? "なし"}、読めるのは {Format}）");
        var minV = m["min_reader"] as JsonValue;
        // -1 marks an absent or non-integer min_reader.
        var minRead = minV is not null && minV.TryGetValue<int>(out var mr) ? mr : -1;
        if (minRead < 0) return Refuse("bad_manifest", "演者の包みの manifest.json に min_reader がありません");
        if (minRead > ReaderVersion) return Refuse("newer", "この演者の包みは新しい版のアプリで作られています。アプリを更新して下さい");
        if (m["files"] is not JsonArray files) return Refuse("bad_manifest", "演者の包みの manifest.json に files がありません");
        var listed = new Dictionary<string, (long size, string sha)>(StringComparer.Ordinal);
        foreach (var node in files)
        {
            // Each entry needs a string path, an integer size and a 64-character sha256. A wrong
            // JSON type throws from GetValue and surfaces as actor_error through the caller's
            // catch.
            if (node is not JsonObject o || o["path"]?.GetValue<string>() is not { } p || o["size"]?.GetValue<long>() is not { } sz
                || o["sha256"]?.GetValue<string>() is not { } shv || shv.Length != 64)
                return Refuse("bad_manifest", "演者の包みの files の項目が読めません");
            // Hashes are lower-cased so they compare with the lower-case hex computed during
            // extraction.
            if (!listed.TryAdd(p, (sz, shv.ToLowerInvariant()))) return Refuse("bad_manifest", "演者の包みの files に同じ道が 2 回あります（" + p + "）");
        }
        // Together with the next loop this makes entries and listed files match one to one, with
        // manifest.json the only exception.
        foreach (var n in entries.Keys)
            if (n != "manifest.json" && !listed.ContainsKey(n)) return Refuse("unlisted", "演者の包みの中に一覧に無い項目があります（" + n + "）");
        foreach (var (p, (sz, _)) in listed)
        {
            if (!entries.TryGetValue(p, out var e)) return Refuse("missing", "演者の包みの中に一覧の項目がありません（" + p + "）");
            // Declared lengths are checked here; the actually decompressed bytes are checked again
            // while extracting.
            if (e.Length != sz) return Refuse("size_mismatch", "演者の包みの中の項目の大きさが一覧と違います（" + p + "）");
        }
        // total_size must equal the sum of the listed sizes, e.g. files of 100 and 250 bytes need
        // total_size 350.
        if (m["total_size"]?.GetValue<long>() is not { } ts || ts != listed.Values.Sum(v => v.size))
            return Refuse("total_mismatch", "演者の包みの total_size が中身の和と違います");
        var local = PresPack.PrivateItemsFromFiles(listed);
        // Both sides are sorted tuple lists, so the order in the manifest and in the Ref doesn't
        // matter, while duplicates still count.
        var want = r.Items.Select(i => (i.Kind, i.Id, i.Hash)).OrderBy(x => x).ToList();
        var have_ = local.Select(i => (i.Kind, i.Id, i.Hash)).OrderBy(x => x).ToList();
        if (!want.SequenceEqual(have_))
            return Refuse("actor_items", $"演者の包みの私物が場面の包みの記載と違います（記載 {string.Join(",", want.Select(x => $"{x.Kind}/{x.Id[..Math.Min(8, x.Id.Length)]}…{x.Hash[..8]}"))}・中身 {string.Join(",", have_.Select(x => $"{x.Kind}/{x.Id[..Math.Min(8, x.Id.Length)]}…{x.Hash[..8]}"))}）");
        Directory.CreateDirectory(staging);
        // The trailing separator makes the prefix test reject sibling folders whose names merely
        // begin with the staging name.
        var bDir = Path.GetFullPath(staging) + Path.DirectorySeparatorChar;
        foreach (var (p, (sz, sh)) in listed)
        {
            var dest = Path.GetFullPath(Path.Combine(staging, p.Replace('/', Path.DirectorySeparatorChar)));
            if (!dest.StartsWith(bDir, StringComparison.Ordinal)) return Refuse("bad_path", $"演者の包みの中に外を指す項目があります（{p}）");
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            using var h = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
            long got = 0;
            using (var src = entries[p].Open())
            using (var dst = File.Create(dest))
            {
                var buf = new byte[81920];
                int n;
                while ((n = src.Read(buf, 0, buf.Length)) > 0)
                {
                    got += n;
                    // Stops as soon as more bytes arrive than listed, so an entry cannot expand
                    // beyond its declared size however its header reads.
                    if (got > sz) return Refuse("size_mismatch", $"演者の包みの中の項目が一覧より大きく開きます（{p}）");
                    h.AppendData(buf, 0, n);
                    dst.Write(buf, 0, n);
                }
            }
            // Catches streams that end short of the listed size.
            if (got != sz) return Refuse("size_mismatch", $"演者の包みの中の項目の大きさが一覧と違います（{p}）");
            if (Convert.ToHexString(h.GetHashAndReset()).ToLowerInvariant() != sh) return Refuse("hash", $"演者の包みの中身が一覧と違います（{p}）");
        }
        // The files stay in staging; the caller moves them into the store.
        return (null, local);
    }

    /// <summary>置き場のファイルから演者の包みを組み、包みの大きさ・指紋と、
    /// 目録に載せた私物を返す。</summary>
    internal static async Task<(long len, string sha, List<PresPack.PrivateItem> items)> WriteAsync(
        string zipPath, IReadOnlyList<(string entry, string file)> files, string name, DateTime now)
    {
        var listed = new Dictionary<string, (long size, string sha)>(StringComparer.Ordinal);
        var arr = new JsonArray();
        foreach (var (entry, file) in files)
        {
            var len = new FileInfo(file).Length;
            var sha = await Task.Run(() => PresPack.Sha256(file)); // 大きいファイルで幕を止めない
            listed[entry] = (len, sha);
            arr.Add(new JsonObject { ["path"] = entry, ["size"] = len, ["sha256"] = sha });
        }
        var items = PresPack.PrivateItemsFromFiles(listed);
        // VerifyCore reads format, min_reader (1, equal to ReaderVersion), files and total_size;
        // name, created and private are not checked on reading.
        var m = new JsonObject
        {
            ["format"] = Format,
            ["min_reader"] = 1,
            ["name"] = name,
            ["created"] = now.ToString("yyyy-MM-ddTHH:mm:sszzz", System.Globalization.CultureInfo.InvariantCulture),
            ["private"] = new JsonArray(items.Select(i => (JsonNode)new JsonObject
                { ["kind"] = i.Kind, ["id"] = i.Id }).ToArray()),
            ["files"] = arr,
            ["total_size"] = listed.Values.Sum(v => v.size),
        };
        // Written on a background thread. An existing file is deleted first because Create mode
        // will not open an existing file.
        await Task.Run(() =>
        {
            if (File.Exists(zipPath)) File.Delete(zipPath);
            using var z = ZipFile.Open(zipPath, ZipArchiveMode.Create);
            // UTF-8 without a byte-order mark.
            using (var sw = new StreamWriter(z.CreateEntry("manifest.json").Open(), new System.Text.UTF8Encoding(false)))
                sw.Write(SceneArchive.ManifestText(m));
            foreach (var (entry, file) in files) z.CreateEntryFromFile(file, entry);
        });
        var zipLen = new FileInfo(zipPath).Length;
        // The compressed size is only known after writing, so an oversized result is deleted and
        // then throws.
        if (zipLen > MaxBytes) { File.Delete(zipPath); throw new InvalidOperationException(
            $"演者の包みが大きすぎる（{zipLen / 1048576.0:0.0}MB、{MaxBytes / 1024 / 1024}MB まで）"); }
        // The returned length and hash are the values VerifyCore compares with Ref.Size and
        // Ref.Sha256.
        return (zipLen, PresPack.Sha256(zipPath), items);
    }

    /// <summary>
    /// Returns null for missing nodes and non-string values instead of throwing.
    /// </summary>
    internal static string StringOf(JsonNode n) =>
        n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    /// <summary>
    /// Pairs the refusal with a null item list, so callers test only the refusal.
    /// </summary>
    internal static (PresPack.Refusal, List<PresPack.PrivateItem>) Refuse(string code, string msg) =>
        new(new PresPack.Refusal(code, msg), null);
}
