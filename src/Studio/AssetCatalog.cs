/*
 * The asset shelf behind the assets page: the bundled catalogue studio/assets.json (sets, props,
 * outfits, hair, makeup, items, lights, motions and sounds with their names, tags, uses, price,
 * size, version, thumbnail, source and per-kind detail), the installed downloads from
 * AssetDownloads, and the user's My Sets from MySetStore. LoadAsync reads the bundled file once and
 * merges the rest; RefreshMine rereads only the My Sets. Parse turns bad fields into Problems and
 * keeps what it can, like StudioCatalog. The text helpers give the labels the page shows.
 */
using System.Globalization;
using System.Text.Json;
using NorroRia.Localization;
using NorroRia.Storage;

namespace NorroRia.Studio;

/// <summary>アセットの目録（同梱・落とした物・マイセット）。</summary>
public static class AssetCatalog
{
    /// <summary>
    /// Parse compares the catalogue's schema field with this string; a mismatch is only reported as
    /// a problem, and the assets are still read.
    /// </summary>
    public const string Schema = "atoi-asset-catalog-1";
    public const string CatalogPath = "studio/assets.json";

    /// <summary>種類の並び（チップの順）。</summary>
    public static readonly string[] Kinds = ["set", "prop", "outfit", "hair", "makeup", "item", "light", "motion", "sound"];

    /// <summary>作者・出どころ。Redistribute は再配布してよいか（書いていなければ null）。</summary>
    public sealed record Source(string Kind, string? License = null, bool? Redistribute = null);

    /// <summary>
    /// Sign tells where the asset lives: "bundled", "download" or "mine" (a My Set). Detail holds
    /// the per-kind fields of the catalogue entry.
    /// </summary>
    public sealed record Asset(string Kind, string Id, StudioCatalog.Text Name, string Sign,
        IReadOnlyList<string> Tags, IReadOnlyList<string> Uses, bool Free, bool Bundled, long SizeBytes,
        int Version, string? Thumb, Source Source, JsonElement? Detail = null)
    {
        /// <summary>
        /// Key joins kind and id with a slash, as in "prop/chair"; Merge matches downloads against
        /// bundled entries by it and Find looks assets up by it.
        /// </summary>
        public string Key => Kind + "/" + Id;

        /// <summary>
        /// Flag is true only when Detail is a JSON object whose named property is literally true; a
        /// missing detail or property, or a value such as "true" or 1, gives false.
        /// </summary>
        public bool Flag(string name) =>
            Detail is { ValueKind: JsonValueKind.Object } d && d.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;

        /// <summary>
        /// Num gives 0 for a missing detail, a missing property or a non-number, so a caller cannot
        /// tell an absent value from a real zero.
        /// </summary>
        public double Num(string name) =>
            Detail is { ValueKind: JsonValueKind.Object } d && d.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
                ? v.GetDouble() : 0;

        public string? DetailStr(string name) =>
            Detail is { ValueKind: JsonValueKind.Object } d && d.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() : null;
    }

    /// <summary>
    /// _bundled keeps the parsed bundled entries in file order; OrderOf looks up these exact
    /// instances by reference.
    /// </summary>
    static IReadOnlyList<Asset> _bundled = [];
    /// <summary>
    /// _all is rebuilt by Merge on every LoadAsync call, and _mine by every RefreshMine call.
    /// </summary>
    static IReadOnlyList<Asset> _all = [];
    static IReadOnlyList<Asset> _mine = [];
    /// <summary>
    /// Stays empty until the bundled file parses, and TagName then falls back to raw tag ids.
    /// </summary>
    static Dictionary<string, StudioCatalog.Text> _tags = new(StringComparer.Ordinal);
    /// <summary>
    /// Once set, this task is never cleared, so the bundled file is read at most once per process,
    /// even when that read ends with only a problem.
    /// </summary>
    static Task? _loading;

    /// <summary>同梱と落とした物（マイセットは入らない）。LoadAsync までは空。</summary>
    public static IReadOnlyList<Asset> All => _all;

    /// <summary>マイセット。</summary>
    public static IReadOnlyList<Asset> Mine => _mine;

    /// <summary>動きの仲間分け（タグの順）。</summary>
    public static IReadOnlyList<string> MotionGroups { get; private set; } = [];

    /// <summary>目録を読んだときの不備。</summary>
    public static IReadOnlyList<string> Problems { get; private set; } = [];

    /// <summary>同梱の目録を（初めの一度だけ）読み、落とした物とマイセットを重ねる。</summary>
    public static async Task<IReadOnlyList<Asset>> LoadAsync()
    {
        // The ??= assigns only on the first call; later calls await the same finished task and go
        // straight on to merging.
        _loading ??= LoadBundledAsync();
        await _loading;
        // Merge and RefreshMine run on every call, so new downloads and My Sets appear even though
        // the bundled file is not reread.
        Merge();
        RefreshMine();
        return _all;
    }

    static async Task LoadBundledAsync()
    {
        try
        {
            // Only IOException and JsonException are caught; then _bundled, _tags and MotionGroups
            // keep their earlier values and Problems holds the single read message.
            await using var s = await FileSystem.OpenAppPackageFileAsync(CatalogPath);
            using var reader = new StreamReader(s);
            // Text that is not valid JSON makes JsonDocument.Parse inside Parse throw
            // JsonException, which lands in the catch below.
            var (list, tags, groups, problems) = Parse(await reader.ReadToEndAsync());
            _bundled = list;
            _tags = tags;
            MotionGroups = groups;
            Problems = problems;
        }
        catch (Exception e) when (e is IOException or JsonException)
        {
            Problems = [CatalogPath + " を読めない：" + e.Message];
        }
        foreach (var p in Problems) Console.WriteLine("[AssetCatalog] " + p);
    }

    /// <summary>同梱の物に、落として入れた物を足す（同じ鍵なら落とした物が勝つ）。</summary>
    static void Merge()
    {
        // Parse skips repeated kind/id pairs, and no kind in Kinds contains a slash, so bundled
        // keys are unique here.
        var byKey = _bundled.ToDictionary(a => a.Key, StringComparer.Ordinal);
        // A download with the same key replaces the bundled entry; the replacement has no uses and
        // Bundled is false.
        foreach (var d in AssetDownloads.AllInstalled)
        {
            // The thumbnail is checked at merge time and is left null when thumb.jpg is not in the
            // download's folder.
            var thumb = System.IO.Path.Combine(d.Dir, "thumb.jpg");
            byKey[d.Key] = new Asset(d.Kind, d.Id, new StudioCatalog.Text(d.NameJa, d.NameEn), "download",
                d.Tags, [], d.Tier != "paid", false, d.Size, d.Version, File.Exists(thumb) ? thumb : null,
                new Source("download"));
        }
        // Sorts by the kind's place in Kinds, then bundled before downloads, then file order. For
        // example, a bundled prop at index 3 comes before any downloaded prop. A kind missing from
        // Kinds gets -1 and sorts first.
        _all = byKey.Values.OrderBy(a => Array.IndexOf(Kinds, a.Kind)).ThenBy(a => a.Sign == "download")
            .ThenBy(a => OrderOf(a)).ToList();
    }

    static int OrderOf(Asset a)
    {
        // Record equality is not used, so a download that replaced a bundled entry is a new
        // instance and gets int.MaxValue, sorting after all bundled ones.
        for (var i = 0; i < _bundled.Count; i++) if (ReferenceEquals(_bundled[i], a)) return i;
        return int.MaxValue;
    }

    /// <summary>マイセットを読み直す。</summary>
    public static void RefreshMine() =>
        _mine = MySetStore.List().Select(m => new Asset("set", m.Id, new StudioCatalog.Text(m.Name, m.Name), "mine",
            [], ["settab"], true, false, m.SizeBytes, m.Version, m.Thumb, new Source("user"))).ToList();

    /// <summary>
    /// Goes by Sign alone, which only RefreshMine sets to "mine".
    /// </summary>
    public static bool IsMine(Asset a) => a.Sign == "mine";

    /// <summary>鍵（kind/id）で探す。同梱・落とした物を先に、無ければマイセット。</summary>
    public static Asset? Find(string key) =>
        _all.FirstOrDefault(a => a.Key == key) ?? _mine.FirstOrDefault(a => a.Key == key);

    /// <summary>JSON から決める部分だけ。</summary>
    public static (List<Asset> List, Dictionary<string, StudioCatalog.Text> Tags, List<string> MotionGroups, List<string> Problems) Parse(string json)
    {
        var problems = new List<string>();
        // S gives "" both for a missing property and for a non-string value, so later checks treat
        // the two alike.
        string S(JsonElement e, string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "") : "";
        // T records one problem for each missing language but still returns the partial name, so
        // the asset is kept.
        StudioCatalog.Text T(JsonElement e, string where)
        {
            if (!e.TryGetProperty("name", out var v) || v.ValueKind != JsonValueKind.Object)
            {
                problems.Add($"{where} の name が無い");
                return new("", "");
            }
            var t = new StudioCatalog.Text(S(v, "ja"), S(v, "en"));
            if (t.Ja.Length == 0) problems.Add($"{where} の name に日本語が無い");
            if (t.En.Length == 0) problems.Add($"{where} の name に英語が無い");
            return t;
        }
        // L silently drops array items that are not strings and gives an empty list when the
        // property is missing.
        List<string> L(JsonElement e, string n) =>
            e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Array
                ? v.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).ToList() : [];

        // The catalogue file may contain comments and trailing commas.
        using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
        var root = doc.RootElement;
        if (!root.TryGetProperty("schema", out var sch) || sch.ValueKind != JsonValueKind.String || sch.GetString() != Schema)
            problems.Add($"schema が {Schema} でない");
        var tags = new Dictionary<string, StudioCatalog.Text>(StringComparer.Ordinal);
        // A tag without ja or en gets empty strings here and no problem is recorded for it.
        if (root.TryGetProperty("tags", out var tg) && tg.ValueKind == JsonValueKind.Object)
            foreach (var p in tg.EnumerateObject())
                tags[p.Name] = new StudioCatalog.Text(S(p.Value, "ja"), S(p.Value, "en"));
        var groups = L(root, "motion_groups");
        // A motion group without a tag name is reported but kept in the returned groups.
        foreach (var g in groups.Where(g => !tags.ContainsKey(g))) problems.Add($"動きの仲間「{g}」の名前が tags に無い");

        var list = new List<Asset>();
        // Without an assets array, the tags and groups read so far are still returned.
        if (!root.TryGetProperty("assets", out var arr) || arr.ValueKind != JsonValueKind.Array)
        {
            problems.Add("assets の並びが無い");
            return (list, tags, groups, problems);
        }
        foreach (var e in arr.EnumerateArray())
        {
            var kind = S(e, "kind");
            var id = S(e, "id");
            var where = kind + "/" + id;
            if (!Kinds.Contains(kind)) { problems.Add($"{where} の種類を知らない"); continue; }
            // Only entries already accepted are compared, so the first of two duplicates wins; the
            // scan is linear for each entry.
            if (id.Length == 0 || list.Any(a => a.Kind == kind && a.Id == id)) { problems.Add($"{where} の id が空か重なっている"); continue; }
            var itemTags = L(e, "tags");
            // A tag with no name is reported but still kept on the asset, and TagName then shows
            // its id.
            foreach (var t in itemTags.Where(t => !tags.ContainsKey(t))) problems.Add($"{where} のタグ「{t}」の名前が無い");
            // With no source object the source is "self"; an empty license becomes null, and
            // redistribute is set only from a JSON true or false.
            var src = e.TryGetProperty("source", out var sv) && sv.ValueKind == JsonValueKind.Object
                ? new Source(S(sv, "kind"), S(sv, "license") is { Length: > 0 } lic ? lic : null,
                    sv.TryGetProperty("redistribute", out var rd) && rd.ValueKind is JsonValueKind.True or JsonValueKind.False ? rd.GetBoolean() : null)
                : new Source("self");
            // A missing size gives 0 and a missing version gives 1.
            var size = e.TryGetProperty("size", out var sz) && sz.TryGetInt64(out var n) ? n : 0;
            var version = e.TryGetProperty("version", out var vv) && vv.TryGetInt32(out var v) ? v : 1;
            // Free is true unless the field is literally false, so a string "false" or a 0 still
            // counts as free.
            var free = !e.TryGetProperty("free", out var fr) || fr.ValueKind != JsonValueKind.False;
            var thumb = S(e, "thumb");
            // Clone copies the element out of the JsonDocument, which is disposed when Parse
            // returns; without the copy, reading Detail later would throw.
            JsonElement? detail = e.TryGetProperty("detail", out var dt) && dt.ValueKind == JsonValueKind.Object ? dt.Clone() : null;
            list.Add(new Asset(kind, id, T(e, where), "bundled", itemTags, L(e, "uses"), free, true, size, version,
                thumb.Length > 0 ? thumb : null, src, detail));
        }
        return (list, tags, groups, problems);
    }

    // ---- 見せる字 ----

    public static string KindName(string kind) => kind switch
    {
        "set" => Str.Assets_KindSet,
        "prop" => Str.Assets_KindProp,
        "outfit" => Str.Assets_KindOutfit,
        "hair" => Str.Assets_KindHair,
        "makeup" => Str.Assets_KindMakeup,
        "item" => Str.Assets_KindItem,
        "light" => Str.Assets_KindLight,
        "motion" => Str.Assets_KindMotion,
        "sound" => Str.Assets_KindSound,
        "myset" => Str.Assets_KindMySet,
        _ => kind,
    };

    /// <summary>記録に出す見出し（名前と種類の id）。</summary>
    public static string KindTitle(string kind) => $"{KindName(kind)}（{kind}）";

    /// <summary>
    /// TagName falls back to the tag id when the tag is unknown or has no Japanese name.
    /// </summary>
    public static string TagName(string tag) => _tags.TryGetValue(tag, out var t) && t.Ja.Length > 0 ? t.Value : tag;

    public static string UseText(string use) => use switch
    {
        "settab" => Str.Assets_UseSetTab,
        "floorplan" => Str.Assets_UseFloorplan,
        "wardrobe" => Str.Assets_UseWardrobe,
        "hair" => Str.Assets_UseHair,
        "makeup" => Str.Assets_UseMakeup,
        "edit_timeline" => Str.Assets_UseEditTimeline,
        "choreo" => Str.Assets_UseChoreo,
        "auto" => Str.Assets_UseAuto,
        "data_only" => Str.Assets_UseDataOnly,
        _ => use,
    };

    public static string SourceText(Source s)
    {
        var who = s.Kind switch
        {
            "self" => Str.Assets_SourceSelf,
            "ai" => Str.Assets_SourceAi,
            "tripo" => Str.Assets_SourceTripo,
            "mixamo" => Str.Assets_SourceMixamo,
            "cc0" => Str.Assets_SourceCc0,
            "user" => Str.Assets_SourceUser,
            "download" => Str.Assets_Downloaded,
            _ => s.Kind,
        };
        // The license, when present, follows the source name in full-width parentheses, as in
        // "who（license）".
        return s.License is { } l ? $"{who}（{l}）" : who;
    }

    /// <summary>大きさ（KB・MB）。</summary>
    public static string SizeText(long bytes) => bytes >= 1024 * 1024
        ? (bytes / 1048576.0).ToString("0.0", CultureInfo.InvariantCulture) + " MB"
        : Math.Max(1, (bytes + 1023) / 1024).ToString(CultureInfo.InvariantCulture) + " KB";

    /// <summary>落とした物の説明（目録に入れた時の文）。無ければ空。</summary>
    public static string DescOf(Asset a) => AssetDownloads.Find(a.Kind, a.Id)?.Desc ?? "";
}
