/*
 * Fetches, verifies, installs and tracks downloadable assets from a remote store through one
 * static class. Its shared state is the cached installed.json list, the last parsed index and a
 * generation counter. A refresh reads head.json, then the index and its detached signature, checks
 * the signature and the version order, and keeps the result in Last; Rows joins Last with the
 * installed list and gives each asset a State. An install downloads the zip, checks its size and
 * SHA-256, extracts it to staging while matching every file against asset.json, validates the
 * payload by kind, moves the folder into place and only then rewrites installed.json. Refresh,
 * install, uninstall and reset all hold the same one-slot Gate, and preview JPEGs are checked and
 * cached separately by hash.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
using NorroRia.Localization;
using NorroRia.Motion;
using NorroRia.Presentation;
using NorroRia.Utilities;

namespace NorroRia.Storage;

public static class AssetDownloads
{
    /// <summary>
    /// IndexFormat, AssetFormat and InstalledFormat must equal a document's "format" field exactly.
    /// An index or asset.json with any other value is refused, and an installed.json with any other
    /// value reads as an empty list with seen version 0.
    /// </summary>
    public const string IndexFormat = "atoi-dl-index-1";
    public const string SigFormat = "atoi-dl-sig-1";
    public const string AssetFormat = "atoi-dl-asset-1";
    public const string InstalledFormat = "atoi-dl-installed-1";

    /// <summary>
    /// Used only when the ATOI_DL_BASE environment variable is unset or empty; see BaseUrl.
    /// </summary>
    public const string DefaultBase = "https://assets.example/v1/";
    /// <summary>
    /// Only these kinds are accepted from the index, installed, or scanned by CleanUpLeftovers. An
    /// index entry of any other kind is skipped with a note, and the rest of the index is still
    /// used.
    /// </summary>
    public static readonly string[] Kinds = { "motion", "prop", "set" };
    /// <summary>
    /// MaxAssetBytes (64 MiB) caps an entry's declared size and the download. The extracted files
    /// may total up to four times this. MaxIndexBytes (4 MiB) caps the index download.
    /// </summary>
    public const long MaxAssetBytes = 64L * 1024 * 1024;
    public const long MaxIndexBytes = 4L * 1024 * 1024;

    /// <summary>
    /// A thumbnail must be square, 128 to 512 px per side, and at most 64 KiB. Each large image may
    /// be up to 1280 px per side and 256 KiB. At most three large images are allowed, which matches
    /// the [1-3] in PreviewFileRe.
    /// </summary>
    public const int ThumbMinPx = 128, ThumbMaxPx = 512, ThumbMaxBytes = 65536;
    public const int ImageMaxPx = 1280, ImageMaxBytes = 262144;
    public const int MaxImages = 3;

    /// <summary>
    /// Counted in Unicode scalar values (runes), not UTF-16 chars; see CleanDesc.
    /// </summary>
    public const int DescMaxChars = 80;

    /// <summary>
    /// An index "file" must be a relative path of this exact shape. It cannot hold a scheme, a
    /// leading slash or "..", so new Uri(BaseUrl, file) resolves beneath the base folder.
    /// </summary>
    private static readonly Regex FileRe = new(@"^files/[a-z]+/[a-z0-9_]+/v\d+-[0-9a-f]{16}\.zip$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// The head.json "index" key, e.g. index/v000012-0a1b2c3d; ".json" and ".sig.json" are appended
    /// to it to fetch the index and its signature.
    /// </summary>
    private static readonly Regex IndexKeyRe = new(@"^index/v\d{6}-[0-9a-f]{8}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// One to 48 characters, starting with a lowercase letter or digit. The id becomes a folder
    /// name under Root/&lt;kind&gt;.
    /// </summary>
    private static readonly Regex IdRe = new(@"^[a-z0-9][a-z0-9_]{0,47}$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Preview files sit beside their zip: the zip path without ".zip", then /preview/thumb.jpg or
    /// /preview/1.jpg to 3.jpg. Group 1 captures that stem.
    /// </summary>
    private static readonly Regex PreviewFileRe = new(@"^(files/[a-z]+/[a-z0-9_]+/v\d+-[0-9a-f]{16})/preview/(thumb|[1-3])\.jpg$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// One slot, taken by refresh, install, uninstall and reset, so only one of them at a time
    /// reads and rewrites installed.json or the staging folder.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>
    /// Staging lives inside Root, so the final Directory.Move from staging into
    /// Root/&lt;kind&gt;/&lt;id&gt; stays on one volume.
    /// </summary>
    public static string Root => Path.Combine(AppStoragePaths.DataRoot, "downloads");
    private static string Staging => Path.Combine(Root, ".staging");
    private static string InstalledPath => Path.Combine(Root, "installed.json");
    /// <summary>
    /// Part files for downloads go here as top-level files, and the preview cache is a subfolder.
    /// CleanUpLeftovers deletes only the top-level files, so cached previews survive.
    /// </summary>
    private static string PartDir => Path.Combine(FileSystem.CacheDirectory, "downloads");

    /// <summary>
    /// A trailing slash is added because Uri(base, relative) replaces the last segment of a base
    /// without one. A base ending in /v1 would otherwise resolve head.json beside v1 rather than
    /// inside it.
    /// </summary>
    public static Uri BaseUrl
    {
        get
        {
            var b = Environment.GetEnvironmentVariable("ATOI_DL_BASE");
            var s = !string.IsNullOrEmpty(b) ? b : DefaultBase;
            return new Uri(s.EndsWith('/') ? s : s + "/");
        }
    }

    /// <summary>
    /// Raised after install, uninstall, reset and reload, but not after a refresh. For InstallAsync
    /// it runs on a thread-pool thread. Exceptions from handlers are logged and swallowed.
    /// </summary>
    public static event Action? Changed;

    /// <summary>
    /// Generation goes up once per Changed. Last is the index from the last good refresh, or an
    /// empty index when head.json reports version 0. LastError holds the last refresh failure and
    /// is cleared by a good refresh; install failures do not set it.
    /// </summary>
    public static int Generation { get; private set; }
    public static Index? Last { get; private set; }
    public static Outcome? LastError { get; private set; }

    /// <summary>installed.json のキャッシュ。取る度に読み直さないで済むように。
    /// ずれるのは人が中身を直したとき（再起動しないと反映しない）。</summary>
    private static (int Seen, List<Installed> List)? _installed;

    /// <summary>
    /// Returns the cached pair when there is one; otherwise it parses the file once and caches the
    /// result, even an empty one after a read error. Entries are dropped when the kind is unknown,
    /// the version is below 1, dir contains "..", or the folder no longer exists. A dropped entry
    /// is also absent from the next WriteInstalled.
    /// </summary>
    private static (int Seen, List<Installed> List) ReadInstalled()
    {
        if (_installed is { } c) return c;
        var list = new List<Installed>();
        int seen = 0;
        try
        {
            if (File.Exists(InstalledPath)
                && JsonNode.Parse(File.ReadAllText(InstalledPath)) is JsonObject o
                && o["format"]?.GetValue<string>() == InstalledFormat)
            {
                // A missing or non-integer index_seen counts as 0, so any index version is
                // accepted afterwards.
                seen = o["index_seen"] is JsonValue v && v.TryGetValue<int>(out var n) ? n : 0;
                foreach (var a in (o["assets"] as JsonArray ?? new()).OfType<JsonObject>())
                {
                    // Yields "" for a missing or non-string value, so such an entry then fails the
                    // checks below instead of throwing.
                    string Str(string k) => a[k] is JsonValue s && s.TryGetValue<string>(out var t) ? t : "";
                    var ver = a["version"] is JsonValue v1 && v1.TryGetValue<int>(out var n1) ? n1 : 0;
                    var size = a["size"] is JsonValue v2 && v2.TryGetValue<long>(out var n2) ? n2 : 0L;
                    // dir is stored relative to Root with '/' separators (see WriteInstalled) and
                    // is rebuilt here as a platform path under Root.
                    var dir = Path.Combine(Root, Str("dir").Replace('/', Path.DirectorySeparatorChar));
                    if (!Kinds.Contains(Str("kind")) || ver < 1 || Str("dir").Contains("..") || !Directory.Exists(dir)) continue;
                    var tags = (a["tags"] as JsonArray)?.Select(t => t?.GetValue<string>() ?? "").Where(t => t.Length > 0).ToList() ?? new();
                    // An empty tier becomes "free".
                    list.Add(new Installed(Str("kind"), Str("id"), ver, Str("sha256"), dir,
                        Str("tier") is { Length: > 0 } t ? t : "free", Str("name_ja"), Str("name_en"), Str("installed_at"), size, tags,
                        Str("desc_ja"), Str("desc_en")));
                }
            }
        }
        catch (Exception ex) { Console.WriteLine("[AssetDl] NG installed.json を読めない：" + ex.Message); }
        // The cache is replaced only by WriteInstalled, or cleared by ResetForCheckAsync and
        // ReloadForCheck.
        _installed = (seen, list);
        return _installed.Value;
    }

    /// <summary>
    /// Entries are sorted by Key with ordinal comparison, so the file's order does not depend on
    /// install order. dir is written relative to Root with '/' separators, the form ReadInstalled
    /// expects. After the commit, the caller's list instance becomes the cache.
    /// </summary>
    private static void WriteInstalled(int seen, List<Installed> list)
    {
        Directory.CreateDirectory(Root);
        var arr = new JsonArray();
        foreach (var i in list.OrderBy(x => x.Key, StringComparer.Ordinal))
            arr.Add(new JsonObject
            {
                ["kind"] = i.Kind, ["id"] = i.Id, ["version"] = i.Version, ["sha256"] = i.Sha256,
                ["dir"] = Path.GetRelativePath(Root, i.Dir).Replace('\\', '/'), ["tier"] = i.Tier,
                ["name_ja"] = i.NameJa, ["name_en"] = i.NameEn, ["installed_at"] = i.InstalledAt, ["size"] = i.Size,
                ["tags"] = new JsonArray(i.Tags.Select(t => (JsonNode)t).ToArray()),
                ["desc_ja"] = i.DescJa, ["desc_en"] = i.DescEn,
            });
        var root = new JsonObject { ["format"] = InstalledFormat, ["index_seen"] = seen, ["assets"] = arr };
        var tmp = AtomicFile.TempPath(InstalledPath);
        File.WriteAllText(tmp, root.ToJsonString(new JsonSerializerOptions
        { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }) + "\n");
        AtomicFile.Commit(tmp, InstalledPath);
        _installed = (seen, list);
    }

    /// <summary>
    /// Generation is bumped before the handlers run, so a handler already sees the new value.
    /// </summary>
    private static void RaiseChanged()
    {
        Generation++;
        try { Changed?.Invoke(); } catch (Exception ex) { Console.WriteLine("[AssetDl] 知らせの先で失敗：" + ex.Message); }
    }

    public static IReadOnlyList<Installed> AllInstalled => ReadInstalled().List;
    public static IEnumerable<Installed> InstalledOf(string kind) => ReadInstalled().List.Where(a => a.Kind == kind);
    public static Installed? Find(string kind, string id) => ReadInstalled().List.FirstOrDefault(a => a.Kind == kind && a.Id == id);
    public static int SeenVersion => ReadInstalled().Seen;

    /// <summary>作りかけの資産と落としかけを消す。</summary>
    public static int CleanUpLeftovers() => CleanUpLeftovers(parts: true);

    /// <summary>
    /// Deletes every staging subfolder, every version folder under Root/&lt;kind&gt;/&lt;id&gt;
    /// that no installed entry points to, id folders left empty, and, when parts is true, the
    /// top-level files in PartDir. It returns how many items were removed. InstallCoreAsync passes
    /// false because its own verified part file is still in PartDir.
    /// </summary>
    private static int CleanUpLeftovers(bool parts)
    {
        int n = 0;
        try
        {
            if (Directory.Exists(Staging))
                foreach (var d in Directory.GetDirectories(Staging)) { Directory.Delete(d, true); n++; }

            // Paths are compared as full paths with ordinal comparison; installed Dirs are built
            // from Root in the same way as the scanned folders.
            var keep = ReadInstalled().List.Select(a => Path.GetFullPath(a.Dir)).ToHashSet(StringComparer.Ordinal);
            foreach (var kind in Kinds)
            {
                var p = Path.Combine(Root, kind);
                if (!Directory.Exists(p)) continue;
                foreach (var idDir in Directory.GetDirectories(p))
                {
                    foreach (var vDir in Directory.GetDirectories(idDir))
                        if (!keep.Contains(Path.GetFullPath(vDir))) { Directory.Delete(vDir, true); n++; }
                    // Checked only after its version folders are gone, so an id folder whose only
                    // version was stale is removed in the same pass.
                    if (Directory.GetFileSystemEntries(idDir).Length == 0) Directory.Delete(idDir);
                }
            }
            if (parts && Directory.Exists(PartDir))
                foreach (var f in Directory.GetFiles(PartDir)) { File.Delete(f); n++; }
        }
        catch (Exception ex) { Console.WriteLine("[AssetDl] 作りかけを消せない：" + ex.Message); }
        if (n > 0) Console.WriteLine($"[AssetDl] 作りかけの残りを消した：{n} 個");
        return n;
    }

    // エディタ本体の版。目録の min_app と比べる。
    public static string AppVersion =>
        Environment.GetEnvironmentVariable("ATOI_DL_APP_VERSION") is { Length: > 0 } e ? e
        : AppInfo.Current.VersionString;

    /// <summary>1.2 と 1.10 を取り違えないように数値で比べる。</summary>
    public static int CompareVersion(string a, string b)
    {
        // Each dot-separated part parses as a plain non-negative integer; signs, spaces or letters
        // make that part 0, and missing parts also count as 0. Example: "1.10" vs "1.2" gives
        // [1,10] vs [1,2], and 10 > 2 returns positive; "1.0" vs "1" returns 0.
        int[] P(string s) => s.Split('.').Select(x => int.TryParse(x, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : 0).ToArray();
        var pa = P(a); var pb = P(b);
        for (int i = 0; i < Math.Max(pa.Length, pb.Length); i++)
        {
            var c = (i < pa.Length ? pa[i] : 0).CompareTo(i < pb.Length ? pb[i] : 0);
            if (c != 0) return c;
        }
        return 0;
    }

    // ── 目録 ────────────────────────────────────────────────────────

    /// <summary>上限つきで全部読む。目録・署名は小さい物しか上がってこない置き場だから、上限を超えたら
    /// 始めから受けない。</summary>
    private static async Task<byte[]> GetSmallAsync(Uri url, long max, CancellationToken ct)
    {
        // The no-cache request headers ask caches along the way not to serve a stale head.json or
        // index.
        using var resp = (await PresFetch.SendAsync(HttpMethod.Get, url, h =>
        {   // 古い目録の取り違えを避ける。
            h.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
            h.Pragma.ParseAdd("no-cache");
        }, ct)).Resp;
        // Any non-success status becomes FetchRefused "status"; callers turn FetchRefused into a
        // failed Outcome rather than a network error.
        if (!resp.IsSuccessStatusCode)
            throw new PresFetch.FetchRefused("status", $"置き場が {(int)resp.StatusCode} を返しました（{url.AbsolutePath}）");
        // A declared Content-Length over the limit is refused before any body is read.
        if (resp.Content.Headers.ContentLength is { } n && n > max)
            throw new PresFetch.FetchRefused("too_big", "目録が大きすぎます");
        await using var s = await resp.Content.ReadAsStreamAsync(ct);
        using var ms = new MemoryStream();
        var buf = new byte[16 * 1024];
        int g;
        // The count is checked again while reading, because the header can be absent; reading
        // stops as soon as the limit is passed.
        while ((g = await s.ReadAsync(buf, ct)) > 0)
        {
            ms.Write(buf, 0, g);
            if (ms.Length > max) throw new PresFetch.FetchRefused("too_big", "目録が大きすぎます");
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Runs on the thread pool. Task.Run is given CancellationToken.None so the task always starts;
    /// ct is honoured inside.
    /// </summary>
    public static Task<Outcome> RefreshAsync(CancellationToken ct = default)
        => Task.Run(() => RefreshCoreAsync(ct), CancellationToken.None);

    /// <summary>
    /// Order matters: head.json, then the empty-store and rollback checks, then the index and
    /// signature, then signature verification before parsing, then the version match, and only then
    /// Last and index_seen are updated.
    /// </summary>
    private static async Task<Outcome> RefreshCoreAsync(CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        await Gate.WaitAsync(ct);
        try
        {
            var baseUrl = BaseUrl;
            byte[] headBytes;
            // head.json is capped at 1 MiB. An OperationCanceledException not caused by ct is
            // reported as a network or certificate failure instead of being rethrown.
            try { headBytes = await GetSmallAsync(new Uri(baseUrl, "head.json"), 1 << 20, ct); }
            catch (PresFetch.FetchRefused r) { return Fail(r.Code, r.Message, sw); }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                return Fail(PresFetch.IsCertError(ex) ? "cert" : "network", "置き場に繋がりません（" + PresFetch.Inner(ex) + "）", sw);
            }

            JsonObject? doc;
            try { doc = JsonNode.Parse(headBytes) as JsonObject ?? throw new FormatException("オブジェクトでない"); }
            catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException)
            { return Fail("head", "置き場の head.json を読めません（" + ex.Message + "）", sw); }
            // A missing or non-integer version becomes -1 and is refused below as a bad head.
            var version = doc["version"] is JsonValue v0 && v0.TryGetValue<int>(out var v1) ? v1 : -1;

            // Version 0 means an empty store: Last becomes an empty index, no signature is
            // fetched, and index_seen is left as it was.
            if (version == 0)
            {
                Last = new Index(0, "", "", Array.Empty<Entry>(), Array.Empty<string>(), "（空）");
                LastError = null;
                return Outcome.Good("目録は空");
            }
            var key = doc["index"] is JsonValue v2 && v2.TryGetValue<string>(out var k) ? k : "";
            if (version < 1 || !IndexKeyRe.IsMatch(key))
                return Fail("head", "置き場の head.json の形が違います", sw);
            // A version below the recorded index_seen is refused; an equal one is accepted.
            // Example: seen 12 and head 11 gives old_index.
            if (version < SeenVersion)
                return Fail("old_index", $"置き場の目録（版 {version}）が前に見た版（{SeenVersion}）より古いので使いません", sw);

            byte[] indexBytes, sigBytes;
            try
            {
                // The index may be up to 4 MiB and the signature up to 64 KiB.
                indexBytes = await GetSmallAsync(new Uri(baseUrl, key + ".json"), MaxIndexBytes, ct);
                sigBytes = await GetSmallAsync(new Uri(baseUrl, key + ".sig.json"), 1 << 16, ct);
            }
            catch (PresFetch.FetchRefused r) { return Fail(r.Code, r.Message, sw); }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                return Fail(PresFetch.IsCertError(ex) ? "cert" : "network", "置き場に繋がりません（" + PresFetch.Inner(ex) + "）", sw);
            }

            // The raw index bytes go to PresSign.VerifyDetached before anything parses them; a
            // Refused result ends the refresh with its code.
            var vr = PresSign.VerifyDetached(SigFormat, "index_sha256", "目録", indexBytes, sigBytes, PresSign.Now);
            if (vr.Refused is { } refused) return Fail(refused.Code, refused.Message, sw);

            var idx = ParseIndex(indexBytes, out var why);
            if (idx == null) return Fail("index", why!, sw);
            // The index's own version must equal the one head.json announced, so head.json cannot
            // point at an index of a different version.
            if (idx.Version != version) return Fail("index", $"目録の版（{idx.Version}）が head.json（{version}）と合いません", sw);
            // Last is replaced only after every check has passed; a failed refresh leaves the
            // previous Last in place.
            Last = idx with { SignText = vr.Info.Text };
            LastError = null;

            // 見た版の印を上げる。
            var (seenBefore, list) = ReadInstalled();
            // index_seen only ever goes up here; it is written even when nothing is installed, so
            // later refreshes refuse older indexes.
            if (version > seenBefore) WriteInstalled(version, list);

            Console.WriteLine($"[AssetDl] 目録 版 {idx.Version}（{idx.Change}）・{idx.Assets.Count} 件・読み飛ばし {idx.Skipped.Count}・署名 {vr.Info.Text}（{sw.ElapsedMilliseconds} ms）");
            foreach (var s in idx.Skipped) Console.WriteLine("[AssetDl] 読み飛ばし：" + s);
            return Outcome.Good($"目録 版 {idx.Version}・{idx.Assets.Count} 件");
        }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// Records the failure in LastError and logs it with the elapsed time; every refresh failure
    /// goes through here.
    /// </summary>
    private static Outcome Fail(string code, string m, Stopwatch sw)
    {
        LastError = Outcome.Bad(code, m);
        Console.WriteLine($"[AssetDl] 目録 NG {code}：{m}（{sw.ElapsedMilliseconds} ms）");
        return LastError;
    }

    // ── 目録を読む ──────────────────────────────────────────────────

    public static Index? ParseIndex(byte[] bytes, out string? problem)
    {
        // Returns null with a problem only when the bytes are not a JSON object or the format
        // differs. Bad entries are skipped and noted in Skipped. A missing version yields -1,
        // which RefreshCoreAsync then rejects.
        problem = null;
        JsonObject d;
        try { d = JsonNode.Parse(bytes) as JsonObject ?? throw new FormatException("オブジェクトでない"); }
        catch (Exception ex) { problem = "目録を読めません（" + ex.Message + "）"; return null; }

        if (d["format"]?.GetValue<string>() != IndexFormat)
        { problem = $"目録の形式が違います（{d["format"]}、読めるのは {IndexFormat}）"; return null; }
        var version = d["version"] is JsonValue vv && vv.TryGetValue<int>(out var vn) ? vn : -1;

        var assets = new List<Entry>();
        var skipped = new List<string>();
        string S(JsonObject o, string k) => o[k] is JsonValue s && s.TryGetValue<string>(out var t) ? t : "";

        foreach (var node in d["assets"] as JsonArray ?? new())
        {
            if (node is not JsonObject a) continue;
            var kind = S(a, "kind"); var id = S(a, "id");
            // Defaults of 0 and -1 make a missing version or size fail the checks below.
            var ver = a["version"] is JsonValue v1 && v1.TryGetValue<int>(out var v1n) ? v1n : 0;
            var size = a["size"] is JsonValue v2 && v2.TryGetValue<long>(out var v2n) ? v2n : -1;
            // 壊れた見出しで全滅させない。
            if (!Kinds.Contains(kind)) { skipped.Add(kind + "/" + id + "：この版のアプリが知らない種類"); continue; }
            // The sha256 is only length-checked here and lowercased at construction, so uppercase
            // hex still matches the lowercase hash computed at install.
            if (!IdRe.IsMatch(id) || ver < 1 || size <= 0 || size > MaxAssetBytes
                || !FileRe.IsMatch(S(a, "file")) || S(a, "sha256").Length != 64)
            { skipped.Add(kind + "/" + id + "：見出しの形が違う"); continue; }

            var name = a["name"] as JsonObject;
            var tags = (a["tags"] as JsonArray)?.Select(t => t is JsonValue tv && tv.TryGetValue<string>(out var s) ? s : "")
                .Where(t => t.Length > 0).ToList() ?? new();
            // desc は一覧の見出し。無くても前から動いて、あれば言葉の言えるほう。
            var desc = a["desc"] as JsonObject;
            // Descriptions pass through CleanDesc; a missing language gives "".
            string D(string lang) => desc?[lang] is JsonValue v && v.TryGetValue<string>(out var s) ? CleanDesc(s) : "";
            // 画は表示だけ。壊れていたら画だけ読み飛ばす。
            var preview = ParsePreview(a["preview"], S(a, "file"), out var pvIssue);
            if (pvIssue != null) Console.WriteLine($"[AssetDl] 画だけ読み飛ばし {kind}/{id}：{pvIssue}");
            // A missing Japanese name falls back to the id, any tier except "paid" becomes "free",
            // and an empty min_app becomes "1.0".
            assets.Add(new Entry(kind, id, ver,
                name?["ja"]?.GetValue<string>() ?? id, name?["en"]?.GetValue<string>() ?? "",
                S(a, "file"), size, S(a, "sha256").ToLowerInvariant(),
                S(a, "tier") == "paid" ? "paid" : "free",
                S(a, "min_app") is { Length: > 0 } ma ? ma : "1.0",
                tags, S(a, "uploaded"), S(a, "note"), D("ja"), D("en"), preview));
        }

        var ch = d["change"] as JsonObject;
        // The change object is flattened into space-separated key=value text, used only for
        // logging.
        var changeText = ch != null ? string.Join(" ", ch.Select(p => $"{p.Key}={p.Value}")) : "";
        return new Index(version, d["created"]?.GetValue<string>() ?? "", changeText, assets, skipped, "");
    }

    /// <summary>desc は見出しの一行。改行・制御文字は空白にならしてから、決まった文字数で切る。</summary>
    private static string CleanDesc(string s)
    {
        // Every control character, including CR, LF and tab, becomes a space before trimming; runs
        // of spaces are kept.
        var flat = new string(s.Select(c => char.IsControl(c) ? ' ' : c).ToArray()).Trim();
        // Truncates by runes so a surrogate pair is never split. Example: a 100-rune text keeps
        // its first 80.
        var runes = flat.EnumerateRunes().ToList();
        if (runes.Count <= DescMaxChars) return flat;
        return string.Concat(runes.Take(DescMaxChars).Select(r => r.ToString()));
    }

    /// <summary>preview はそろうか無いか。壊れていたら画だけ作らない（壊れた目録で画面が崩れない）。</summary>
    internal static PreviewSet? ParsePreview(JsonNode? node, string zipFile, out string? problem)
    {
        // No preview gives null with no problem. A malformed preview gives null with a problem,
        // and the entry itself is still listed, just without images.
        problem = null;
        if (node is null) return null;
        if (node is not JsonObject o) { problem = "preview がオブジェクトでない"; return null; }
        // Example: files/prop/chair/v3-<16 hex>.zip expects files/prop/chair/v3-<16
        // hex>/preview/thumb.jpg. A file not ending in .zip gives an empty stem, which no preview
        // path can match.
        var stem = zipFile.EndsWith(".zip", StringComparison.Ordinal) ? zipFile[..^4] : "";
        static PreviewFile? One(JsonNode? n, bool thumb, string want, out string? why, string stem)
        {
            why = null;
            if (n is not JsonObject o) { why = want + " がオブジェクトでない"; return null; }
            string S(string k) => o[k] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
            var f = S("file");
            string wantFile = stem + "/preview/" + want + ".jpg";
            var fsz = o["size"] is JsonValue v1 && v1.TryGetValue<long>(out var fs) ? fs : -1L;
            var w = o["w"] is JsonValue v2 && v2.TryGetValue<int>(out var wi) ? wi : 0;
            var h = o["h"] is JsonValue v3 && v3.TryGetValue<int>(out var hi) ? hi : 0;
            var sha = S("sha256");
            // The preview hash must already be 64 lowercase hex digits, which is stricter than the
            // entry's own sha256 check.
            if (f != wantFile || fsz <= 0 || fsz > (thumb ? ThumbMaxBytes : ImageMaxBytes)
                || !SizeOk(w, h, thumb) || sha.Length != 64 || !sha.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f')))
            { why = $"{want} の見出しが縦横・大きさ・形式の決まりから外れている"; return null; }
            return new PreviewFile(f, fsz, sha, w, h);
        }
        var thumb = One(o["thumb"], true, "thumb", out var why1, stem);
        if (thumb == null) { problem = why1; return null; }
        var imgs = new List<PreviewFile>();
        var arr = o["images"] as JsonArray ?? new();
        // More than three images rejects the whole preview, thumbnail included.
        if (arr.Count > MaxImages) { problem = $"大きな画が {arr.Count} 枚（{MaxImages} 枚まで）"; return null; }
        for (int i = 0; i < arr.Count; i++)
        {
            // Images must be named 1.jpg, 2.jpg, 3.jpg in array order.
            var pf = One(arr[i], false, (i + 1).ToString(CultureInfo.InvariantCulture), out var why2, stem);
            if (pf == null) { problem = why2; return null; }
            imgs.Add(pf);
        }
        return new PreviewSet(thumb, imgs);
    }

    /// <summary>
    /// A thumbnail must be square within ThumbMinPx..ThumbMaxPx; other images only need each side
    /// between 1 and ImageMaxPx.
    /// </summary>
    private static bool SizeOk(int w, int h, bool thumb)
        => thumb ? w == h && w >= ThumbMinPx && w <= ThumbMaxPx
                 : w >= 1 && h >= 1 && w <= ImageMaxPx && h <= ImageMaxPx;

    // ── 画のキャッシュ ──────────────────────────────────────────────

    /// <summary>JPEG の見出しから縦横を取る。読めなければ null。
    /// 拡張子だけで信じない。</summary>
    internal static (int W, int H)? JpegSize(ReadOnlySpan<byte> b)
    {
        // The file must start with the JPEG start-of-image marker. The walk then goes segment by
        // segment and returns (width, height) from the first start-of-frame header; the height is
        // stored before the width there.
        if (b.Length < 4 || b[0] != 0xFF || b[1] != 0xD8) return null;
        int i = 2;
        while (i + 4 <= b.Length)
        {
            if (b[i] != 0xFF) return null;          // 途中で食い違ったらそこで止める
            byte m = b[i + 1];
            if (m == 0xFF) { i++; continue; }       // 詰め物は飛ばす
            // These markers stand alone with no length field, so only the two marker bytes are
            // skipped.
            if (m == 0x01 || m == 0xD8 || (m >= 0xD0 && m <= 0xD7)) { i += 2; continue; }
            if (m == 0xD9 || m == 0xDA) return null;  // 縦横より前に終わった
            int seg = (b[i + 2] << 8) | b[i + 3];   // この長さには自分の 2 バイトも入る
            if (seg < 2) return null;               // ゼロ長で籠もらない
            // SOF0〜3・5〜7・9〜B・D〜F（C4・C8・CC は表だから入れない）
            if (m is 0xC0 or 0xC1 or 0xC2 or 0xC3 or 0xC5 or 0xC6 or 0xC7
                or 0xC9 or 0xCA or 0xCB or 0xCD or 0xCE or 0xCF)
                return i + 9 <= b.Length ? ((b[i + 7] << 8) | b[i + 8], (b[i + 5] << 8) | b[i + 6]) : null;
            // Example: FF E0 00 10 gives seg 16, so the walk moves 18 bytes to the next marker.
            i += 2 + seg;
        }
        return null;
    }

    private static string PreviewDir => Path.Combine(PartDir, "previews");

    /// <summary>画を置き場へ取りに行った回数（確かめ用）。</summary>
    internal static int PreviewFetches;

    /// <summary>
    /// At most three preview downloads run at once; cache hits never wait here.
    /// </summary>
    private static readonly SemaphoreSlim PreviewGate = new(3, 3);

    /// <summary>同じ画の取得を 1 本にまとめる。</summary>
    private static readonly Dictionary<string, Task<string?>> PreviewInFlight = new(StringComparer.Ordinal);

    /// <summary>
    /// Concurrent requests for the same hash share one task, so the first caller's thumb flag and
    /// token apply to all of them.
    /// </summary>
    public static Task<string?> GetPreviewAsync(PreviewFile pf, bool thumb, CancellationToken ct = default)
    {
        lock (PreviewInFlight)
        {
            if (PreviewInFlight.TryGetValue(pf.Sha256, out var running)) return running;
            var t = Task.Run(() => GetPreviewCoreAsync(pf, thumb, ct), CancellationToken.None);
            PreviewInFlight[pf.Sha256] = t;
            // The entry is removed when the task ends however it ends, so a null or failed result
            // is not remembered and the next call tries again.
            t.ContinueWith(_ => { lock (PreviewInFlight) PreviewInFlight.Remove(pf.Sha256); }, TaskScheduler.Default);
            return t;
        }
    }

    /// <summary>
    /// Cached under the first 16 hex digits of the hash, so two entries with the same image share
    /// one file.
    /// </summary>
    private static async Task<string?> GetPreviewCoreAsync(PreviewFile pf, bool thumb, CancellationToken ct)
    {
        string path = Path.Combine(PreviewDir, pf.Sha256[..16] + ".jpg");
        try
        {
            // The shape is checked again here because a PreviewFile can reach this method without
            // going through ParsePreview.
            if (!PreviewFileRe.IsMatch(pf.File) || pf.Size <= 0 || pf.Size > (thumb ? ThumbMaxBytes : ImageMaxBytes)
                || !SizeOk(pf.W, pf.H, thumb))
            { Console.WriteLine("[AssetDl] 画 NG 形 " + pf.File); return null; }
            // 帳とちがうかたちで展開されたキャッシュは無視してふたたびといに行く
            if (File.Exists(path))
            {
                // A cached file is used only if its length and hash still match; otherwise it is
                // deleted and fetched again.
                var cached = await File.ReadAllBytesAsync(path, ct);
                if (cached.Length == pf.Size && Convert.ToHexString(SHA256.HashData(cached)).ToLowerInvariant()
                    == pf.Sha256) return path;
                File.Delete(path);
            }

            var url = new Uri(BaseUrl, pf.File);
            if (url.Scheme != Uri.UriSchemeHttps)
            { Console.WriteLine($"[AssetDl] 画 NG https でない {url}"); return null; }

            byte[] body;
            await PreviewGate.WaitAsync(ct);
            // The body is capped at the expected size, so a longer response stops as too_big.
            try { Interlocked.Increment(ref PreviewFetches); body = await GetSmallAsync(url, pf.Size, ct); }
            finally { PreviewGate.Release(); }

            string sha = Convert.ToHexString(SHA256.HashData(body)).ToLowerInvariant();
            if (body.Length != pf.Size || sha != pf.Sha256)
            { Console.WriteLine($"[AssetDl] 画 NG hash {pf.File}：{body.Length} バイト・{sha[..16]}…、" +
                $"目録は {pf.Size} バイト・{pf.Sha256[..16]}…。出さない"); return null; }
            var sz = JpegSize(body);
            // The real JPEG size must equal the index's w and h and still pass SizeOk.
            if (sz is not var (w0, h0) || w0 != pf.W || h0 != pf.H || !SizeOk(w0, h0, thumb))
            { Console.WriteLine($"[AssetDl] 画 NG 縦横 {pf.File}：{(sz is var (ww, hh) ? $"{ww}×{hh}" : "JPEG でない")}" +
                $"（目録 {pf.W}×{pf.H}）。出さない"); return null; }

            Directory.CreateDirectory(PreviewDir);
            // The image is written to .part and then moved over the final name, so a reader of
            // path never sees a half-written image.
            string tmp = path + ".part";
            await File.WriteAllBytesAsync(tmp, body, ct);
            File.Move(tmp, path, true);
            return path;
        }
        catch (PresFetch.FetchRefused r)
        { Console.WriteLine($"[AssetDl] 画 NG {r.Code} {pf.File}：{r.Message}"); return null; }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        { Console.WriteLine("[AssetDl] 画を落とせない " + pf.File + "：" + PresFetch.Inner(ex)); return null; }
    }

    /// <summary>
    /// Deletes the whole preview cache and ignores any error.
    /// </summary>
    internal static void ClearPreviewCacheForCheck()
    { try { if (Directory.Exists(PreviewDir)) Directory.Delete(PreviewDir, true); } catch { } }

    /// <summary>
    /// Tells whether a preview for this hash is in the cache, using the same 16-digit file name as
    /// GetPreviewCoreAsync.
    /// </summary>
    internal static bool PreviewCachedForCheck(string sha256)
        => File.Exists(Path.Combine(PreviewDir, sha256[..16] + ".jpg"));

    /// <summary>目録と入っている物を合わせた行。画は持たない。</summary>
    public static IReadOnlyList<Row> Rows()
    {
        // Order of cases for an index entry: NeedsApp when min_app is above AppVersion and the
        // entry would be new or newer, then Available, Update, OlderInIndex, and, at the same
        // version, Installed only if the hashes match. Example: installed v2, index v3 with
        // min_app 2.0 and app 1.5 gives NeedsApp.
        var rows = new List<Row>();
        var installed = ReadInstalled().List.ToDictionary(a => a.Key, StringComparer.Ordinal);
        var idx = Last;
        foreach (var e in idx?.Assets ?? Array.Empty<Entry>())
        {
            installed.TryGetValue(e.Key, out var here);
            var state = CompareVersion(e.MinApp, AppVersion) > 0 && (here == null || here.Version < e.Version)
                ? State.NeedsApp
                : here == null ? State.Available
                : e.Version > here.Version ? State.Update
                : e.Version < here.Version ? State.OlderInIndex
                : e.Sha256 == here.Sha256 ? State.Installed : State.Update;
            rows.Add(new Row(e.Key, e, here, state));
        }
        // 目録から消えたが入っている物は「取り下げ」。ファイルは勝手に消さない
        if (idx != null)
            foreach (var a in installed.Values.Where(h => idx.Assets.All(e => e.Key != h.Key)))
                rows.Add(new Row(a.Key, null, a, State.Withdrawn));
        else
            foreach (var a in installed.Values) rows.Add(new Row(a.Key, null, a, State.Installed));
        // Sorted by kind/id with ordinal comparison.
        return rows.OrderBy(r => r.Key, StringComparer.Ordinal).ToList();
    }

    // ── 取る・入れる ────────────────────────────────────────────────

    public static Task<Outcome> InstallAsync(Entry e, IProgress<PresFetch.Progress>? progress = null,
        CancellationToken ct = default) => Task.Run(() => InstallCoreAsync(e, progress, ct), CancellationToken.None);

    /// <summary>確かめのための仕掛け：ファイルを移す直前に失敗させる。</summary>
    internal static bool FailBeforeCommitForCheck { get; set; }

    /// <summary>
    /// The kind and min_app checks run before the Gate is taken, so those early returns release
    /// nothing. Everything after is in a try whose finally removes any staging folder and releases
    /// the Gate.
    /// </summary>
    private static async Task<Outcome> InstallCoreAsync(Entry e, IProgress<PresFetch.Progress>? progress,
        CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();
        if (!Kinds.Contains(e.Kind)) return Nope("kind", "この版のアプリが知らない種類です");
        if (CompareVersion(e.MinApp, AppVersion) > 0)
            return Nope("min_app", $"このアセットはアプリの版 {e.MinApp} 以上が要ります（今 {AppVersion}）。アプリを更新して下さい");
        await Gate.WaitAsync(ct);
        string? staging = null;
        // The part file is named by hash prefix, so each asset version has its own file in
        // PartDir.
        var part = Path.Combine(PartDir, e.Sha256[..16] + ".zip");
        try
        {
            Directory.CreateDirectory(PartDir);
            // 上限は目録の大きさ（MaxAssetBytes まで）。
            var r = await PresFetch.DownloadAsync(new Uri(BaseUrl, e.File), part, null, null, progress: progress, ct: ct,
                maxBytes: Math.Min(e.Size, MaxAssetBytes));
            if (r.Outcome != PresFetch.Outcome.Done)
            { DeleteQuietly(); return Nope(r.Code ?? r.Outcome.ToString().ToLowerInvariant(), r.Message ?? "落とせませんでした"); }
            Console.WriteLine($"[AssetDl] 落とした {e.Key} 版 {e.Version}：{r.Bytes} バイト・試し {r.Attempts}・続きから {r.Resumes}・{r.Ms} ms");

            // 大きさと中身の sha で確かめてから開く
            string sha;
            // The whole file is hashed before the zip is opened; a mismatch in size or hash
            // deletes the part file.
            using (var f = File.OpenRead(part))
                sha = Convert.ToHexString(await SHA256.HashDataAsync(f, ct)).ToLowerInvariant();
            var dlSize = new FileInfo(part).Length;
            if (dlSize != e.Size || sha != e.Sha256)
            { DeleteQuietly(); return Nope("hash", $"落とした物が目録と合いません（{dlSize} バイト・SHA-256 {sha[..16]}…、" +
                $"目録は {e.Size} バイト・{e.Sha256[..16]}…）。入れません"); }

            // 前の作りかけをここでも片付ける。
            CleanUpLeftovers(parts: false);
            // A fresh random folder for each install; CleanUpLeftovers clears older ones.
            staging = Path.Combine(Staging, Guid.NewGuid().ToString("N")[..12]);
            Directory.CreateDirectory(staging);
            using (var zip = ZipFile.OpenRead(part))
            {
                // 入っているものが asset.json の files と完全に一致しているか（知らないファイルは無い・足りないのも無い）
                var map = new Dictionary<string, ZipArchiveEntry>(StringComparer.Ordinal);
                // Directory entries are skipped. Every file name must pass SafeName and appear
                // only once, or the install stops.
                foreach (var zentry in zip.Entries)
                {
                    if (zentry.FullName.EndsWith('/')) continue;
                    if (!SafeName(zentry.FullName)) return Nope("zip_name", "ZIP の中に使えない名前があります（" + zentry.FullName + "）");
                    if (!map.TryAdd(zentry.FullName, zentry)) return Nope("zip_dup", "ZIP の中に同じ名前が 2 つあります（" + zentry.FullName + "）");
                }
                if (!map.TryGetValue("asset.json", out var metaEntry)) return Nope("no_asset_json", "ZIP に asset.json がありません");
                JsonObject? meta;
                await using (var ms = metaEntry.Open())
                    meta = JsonNode.Parse(ms) as JsonObject ?? throw new FormatException("asset.json がオブジェクトでない");
                if (meta["format"]?.GetValue<string>() != AssetFormat)
                    return Nope("asset_format", $"asset.json の形式が違います（{meta["format"]}）");
                // asset.json must name the same kind, id and version as the index entry.
                if (meta["kind"]?.GetValue<string>() != e.Kind || meta["id"]?.GetValue<string>() != e.Id ||
                    meta["version"]?.GetValue<int>() != e.Version)
                    return Nope("asset_mismatch", "asset.json の種類・id・版が目録と合いません");
                var listed = ((meta["files"] as JsonArray ?? new()).OfType<JsonObject>()).ToList();
                if (listed.Count == 0) return Nope("files", "asset.json の files が空です");
                // asset.json is put in the set first so it is not flagged as unlisted; it is not
                // hashed itself.
                var listedSet = new HashSet<string>(StringComparer.Ordinal) { "asset.json" };
                long total = 0;
                foreach (var f in listed)
                {
                    var p = f["path"]?.GetValue<string>() ?? "";
                    var size = f["size"]?.GetValue<long>() ?? -1;
                    var fsha = f["sha256"]?.GetValue<string>() ?? "";
                    // A SafeName path has no "..", no leading slash and no backslash, so dest
                    // built from it stays inside staging.
                    if (!SafeName(p) || !map.TryGetValue(p, out var ze))
                        return Nope("missing", "asset.json の " + p + " が ZIP にありません");
                    // Each file's declared size must equal the zip entry's length, and the running
                    // total must stay within 256 MiB.
                    if (ze.Length != size || (total += size) > MaxAssetBytes * 4)
                        return Nope("file_hash", p + " の大きさが asset.json と違います");
                    var dest = Path.Combine(staging, p.Replace('/', Path.DirectorySeparatorChar));
                    Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                    await using var src = ze.Open();
                    await using var outf = File.Create(dest);
                    using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                    // Each file is hashed and written in one pass; the declared hash must be
                    // lowercase hex to match.
                    var buf = new byte[80 * 1024];
                    int n;
                    while ((n = await src.ReadAsync(buf, ct)) > 0)
                    {
                        hash.AppendData(buf, 0, n);
                        await outf.WriteAsync(buf.AsMemory(0, n), ct);
                    }
                    if (Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant() != fsha)
                        return Nope("file_hash", p + " のハッシュが asset.json と違います");
                    listedSet.Add(p);
                }
                // Any zip file not listed in asset.json refuses the install.
                foreach (var name in map.Keys)
                    if (!listedSet.Contains(name)) return Nope("unlisted", "asset.json の files に無い物が ZIP にあります（" + name + "）");
                // asset.json is copied into staging last, after every listed file has passed.
                await using (var src = metaEntry.Open())
                await using (var outf = File.Create(Path.Combine(staging, "asset.json")))
                    await src.CopyToAsync(outf, ct);
            }

            // 入る中身がアプリの決まりに合うか（動きは書式どおり・セットは中の資産も全部揃うか）
            var bad = CheckPayload(e, staging);
            if (bad != null) return Nope("payload", bad);

            // 版の部屋に置いてから印を上げる。
            if (FailBeforeCommitForCheck)
            { FailBeforeCommitForCheck = false; throw new IOException("確かめのためにわざと止めた（移す前）"); }
            // The folder name is v<version>-<first 8 hex of sha>. An existing folder of the same
            // name is replaced.
            var final = Path.Combine(Root, e.Kind, e.Id, $"v{e.Version}-{e.Sha256[..8]}");
            if (Directory.Exists(final)) Directory.Delete(final, true);
            Directory.CreateDirectory(Path.GetDirectoryName(final)!);
            Directory.Move(staging, final);
            // Cleared so the finally does not delete the folder that now lives at final.
            staging = null;

            // 同じ kind/id で版が違う行は前の物。印（installed.json）を直したあとで片付ける。
            var (seen, list) = ReadInstalled();
            // The old record is replaced before its folders are deleted. A crash in between leaves
            // an unreferenced folder, which CleanUpLeftovers removes, rather than a record
            // pointing at nothing.
            var old = list.Where(a => a.Key == e.Key).ToList();
            WriteInstalled(seen, list.Where(a => a.Key != e.Key).Append(new Installed(e.Kind, e.Id, e.Version,
                e.Sha256, final, e.Tier, e.NameJa, e.NameEn, DateTimeOffset.UtcNow.ToString(
                    "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture), e.Size, e.Tags, e.DescJa, e.DescEn)).ToList());
            foreach (var o in old.Where(o => Path.GetFullPath(o.Dir) != Path.GetFullPath(final)))
                try { Directory.Delete(o.Dir, true); } catch { }

            // The part file goes only after a good install, and Changed is raised while the Gate
            // is still held.
            DeleteQuietly(); RaiseChanged();
            Console.WriteLine($"[AssetDl] 入れた {e.Key} 版 {e.Version}{(old.Count > 0 ? $"（前は 版 {old[0].Version}）" : "")}：" +
                $"{Path.GetRelativePath(Root, final)}（{sw.ElapsedMilliseconds} ms）");
            return Outcome.Good(e.Name + " を入れました");
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // A failure, including one after the move, deletes the part file, so the next attempt
            // downloads again.
            DeleteQuietly();
            return Nope("install", "入れられませんでした（" + ex.Message + "）");
        }
        finally
        {
            if (staging != null) try { Directory.Delete(staging, true); } catch { }
            Gate.Release();
        }

        // Logs and wraps the failure; LastError is not touched.
        Outcome Nope(string code, string m) => Bad(e, code, m, sw);
        void DeleteQuietly() { try { File.Delete(part); File.Delete(part + ".json"); } catch { } }
    }

    private static Outcome Bad(Entry e, string code, string m, Stopwatch sw)
    {
        Console.WriteLine($"[AssetDl] 入れない {e.Key} 版 {e.Version}：{code}・{m}（{sw.ElapsedMilliseconds} ms）");
        return Outcome.Bad(code, m);
    }

    /// <summary>
    /// Removes the record first and then the folders, ignoring delete errors; it returns false when
    /// nothing was installed under kind/id.
    /// </summary>
    public static async Task<bool> UninstallAsync(string kind, string id)
    {
        await Gate.WaitAsync();
        try
        {
            var (seen, list) = ReadInstalled();
            var gone = list.Where(x => x.Kind == kind && x.Id == id).ToList();
            if (gone.Count == 0) return false;
            WriteInstalled(seen, list.Except(gone).ToList());
            foreach (var a in gone)
                try { Directory.Delete(a.Dir, true); } catch { }
            RaiseChanged();
            Console.WriteLine("[AssetDl] 外した " + kind + "/" + id);
            return true;
        }
        finally { Gate.Release(); }
    }

    // ── 確かめ（DEBUG）─────────────────────────────────────────────

    internal static async Task ResetForCheckAsync()
    {
        // Deletes Root and PartDir outright and clears every cache under the Gate, so the next
        // read starts from nothing.
        await Gate.WaitAsync();
        try
        {
            if (Directory.Exists(Root)) Directory.Delete(Root, true);
            if (Directory.Exists(PartDir)) Directory.Delete(PartDir, true);
            _installed = null; Last = null; LastError = null;
            RaiseChanged();
        }
        finally { Gate.Release(); }
    }

    internal static void SetSeenForCheck(int seen)
    {
        // Rewrites only index_seen, without taking the Gate.
        var (_, list) = ReadInstalled();
        WriteInstalled(seen, list);
    }

    /// <summary>キャッシュを捨てて installed.json を読み直させる（確かめ用）。</summary>
    internal static void ReloadForCheck()
    {
        // Clearing Last too makes Rows show installed assets only until the next refresh.
        _installed = null; Last = null;
        RaiseChanged();
    }

    /// <summary>
    /// Counts the entries in staging and the top-level files in PartDir.
    /// </summary>
    internal static (int Staging, int Parts) LeftoversForCheck()
        => (Directory.Exists(Staging) ? Directory.GetFileSystemEntries(Staging).Length : 0,
            Directory.Exists(PartDir) ? Directory.GetFiles(PartDir).Length : 0);

    // ── 中に入るとき ────────────────────────────────────────────────

    /// <summary>ZIP の中の名前：絶対パス・\・..・制御文字・Windows が嫌う字を通さない。</summary>
    public static bool SafeName(string name)
    {
        // Rejects empty names, names over 200 chars, a leading '/', any backslash and NUL. Every
        // '/'-separated segment must be non-empty, not "." or "..", and free of control characters
        // and :*?"<>|. Example: "a/../b" and "C:/x" both fail.
        if (name.Length == 0 || name.Length > 200 || name.StartsWith('/') || name.Contains('\\') || name.Contains('\0')) return false;
        return name.Split('/').All(s => s.Length > 0 && s != "." && s != ".." && !s.Any(c => c < 0x20 || ":*?\"<>|".Contains(c)));
    }

    /// <summary>動きは動きの読み込みで、セットはセットの読み込みで通す（書式が違えば入らない）。</summary>
    private static string? CheckPayload(Entry e, string dir)
    {
        // Any exception from a loader becomes a message, so a broken payload fails the install
        // instead of throwing.
        try
        {
            switch (e.Kind)
            {
                case "motion":
                    // A motion needs <id>.motion.json whose name equals the id.
                    var jp = Path.Combine(dir, e.Id + ".motion.json");
                    if (!File.Exists(jp)) return e.Id + ".motion.json がありません";
                    var info = MotionLibrary.Parse(File.ReadAllText(jp));
                    if (info.Name != e.Id) return "motion.json の name（" + info.Name + "）が id と違います";
                    // AniFileName must be a bare file name in the asset folder; AniFile.Read must
                    // then parse it.
                    if (Path.GetFileName(info.AniFileName) != info.AniFileName || !File.Exists(Path.Combine(dir, info.AniFileName)))
                        return "動きのファイル " + info.AniFileName + " がありません";
                    using (var fs = File.OpenRead(Path.Combine(dir, info.AniFileName))) AniFile.Read(fs);
                    return null;
                case "prop":
                    var pp = Path.Combine(dir, "prop.json");
                    if (!File.Exists(pp)) return "prop.json がありません";
                    // Comments and trailing commas are allowed in prop.json, the same options used
                    // for set.json.
                    var node = JsonNode.Parse(File.ReadAllText(pp), null,
                        new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
                    if (node is not JsonObject root) return "prop.json がオブジェクトではありません";
                    var p = PropItem.Parse(root, dir);
                    if (p.Id != e.Id) return "prop.json の id（" + p.Id + "）が違います";
                    // PropItem.Validate messages are joined with "／"; no messages means the
                    // payload passes.
                    return PropItem.Validate(p) is { Count: > 0 } v ? string.Join("／", v) : null;
                case "set":
                    return CheckSetPayload(e.Id, dir);
                default:
                    return "知らない種類";
            }
        }
        catch (Exception ex) { return "中身を読めません（" + ex.Message + "）"; }
    }

    /// <summary>set.json と、そこから参照されるファイル・道具を確かめる。</summary>
    internal static string? CheckSetPayload(string id, string dir)
    {
        try
        {
            // Collects every problem before failing: StageSet.Validate errors, referenced files
            // that are missing or have unsafe names, and PropCatalog.CheckLocalProps results.
            var setPath = Path.Combine(dir, "set.json");
            if (!File.Exists(setPath)) return "set.json がありません";
            var root = JsonNode.Parse(File.ReadAllText(setPath), null,
                new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }) as JsonObject;
            if (root?["id"]?.GetValue<string>() != id) return "set.json の id が違います";
            var set = StageSet.Parse(root, dir);
            var bad = StageSet.Validate(set);
            // Empty file names are skipped; the rest must pass SafeName and exist under dir.
            foreach (var f in set.FileNames)
                if (f is { Length: > 0 } && (!SafeName(f) || !File.Exists(Path.Combine(dir, f.Replace('/', Path.DirectorySeparatorChar)))))
                    bad.Add("セットのファイル " + f + " がありません");
            bad.AddRange(PropCatalog.CheckLocalProps(set, dir));
            return bad.Count == 0 ? null : string.Join("／", bad);
        }
        catch (Exception ex) { return "中身を読めません（" + ex.Message + "）"; }
    }

    /// <summary>
    /// Returns the installed version number as it stands.
    /// </summary>
    public static int VersionOf(Installed a) => a.Version;

    // ── 形 ──────────────────────────────────────────────────────────

    public sealed record PreviewFile(string File, long Size, string Sha256, int W, int H);

    /// <summary>
    /// Thumb is always present; Images holds zero to three entries in 1..3 order.
    /// </summary>
    public sealed record PreviewSet(PreviewFile Thumb, IReadOnlyList<PreviewFile> Images);

    public sealed record Entry(string Kind, string Id, int Version, string NameJa, string NameEn, string File, long Size,
        string Sha256, string Tier, string MinApp, IReadOnlyList<string> Tags, string Uploaded, string Note,
        string DescJa = "", string DescEn = "", PreviewSet? Preview = null)
    {
        /// <summary>
        /// kind/id is the key that joins index entries to installed entries in Rows and
        /// InstallCoreAsync.
        /// </summary>
        public string Key => Kind + "/" + Id;
        /// <summary>
        /// Falls back to the Japanese text when the UI is English but no English text exists.
        /// </summary>
        public string Name => Str.IsEnglish && NameEn.Length > 0 ? NameEn : NameJa;
        public string Desc => Str.IsEnglish && DescEn.Length > 0 ? DescEn : DescJa;
    }

    /// <summary>
    /// Dir is an absolute path under Root, built by ReadInstalled or InstallCoreAsync.
    /// </summary>
    public sealed record Installed(string Kind, string Id, int Version, string Sha256, string Dir, string Tier,
        string NameJa, string NameEn, string InstalledAt, long Size, IReadOnlyList<string> Tags,
        string DescJa = "", string DescEn = "")
    {
        public string Key => Kind + "/" + Id;
        public string Name => Str.IsEnglish && NameEn.Length > 0 ? NameEn : NameJa;
        public string Desc => Str.IsEnglish && DescEn.Length > 0 ? DescEn : DescJa;
        /// <summary>
        /// Checks the disk on every access, so a thumbnail removed from the folder gives null.
        /// </summary>
        public string? ThumbPath => File.Exists(Path.Combine(Dir, "preview", "thumb.jpg"))
            ? Path.Combine(Dir, "preview", "thumb.jpg") : null;
    }

    public sealed record Index(int Version, string Created, string Change, IReadOnlyList<Entry> Assets,
        IReadOnlyList<string> Skipped, string SignText);

    /// <summary>
    /// Entry is null for withdrawn assets and for rows built before any refresh; Here is null when
    /// the asset is not installed.
    /// </summary>
    public sealed record Row(string Key, Entry? Entry, Installed? Here, State State);

    /// <summary>
    /// Code is "ok" on success and a short failure code otherwise.
    /// </summary>
    public sealed record Outcome(bool Ok, string Code, string Message)
    {
        public static Outcome Good(string m) => new(true, "ok", m);
        public static Outcome Bad(string code, string m) => new(false, code, m);
    }

    /// <summary>
    /// Values are fixed explicitly, so reordering the members does not change their numbers.
    /// </summary>
    public enum State
    {
        Available = 0,
        Installed = 1,
        Update = 2,
        OlderInIndex = 3,
        Withdrawn = 4,
        NeedsApp = 5,
    }
}
