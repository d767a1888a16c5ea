/*
 * Loads the genre list from the bundled JSON once, keeps it in a static field and reports every
 * malformed entry as a problem message instead of stopping. Parse does the reading and checking.
 * Find, SceneName and the records' localized properties read from that cache, so they only return
 * data after LoadAsync has run. GenreOf, GenreOfJson and StampGenre work on saved scene files:
 * they read a valid genre field, or infer one from the song and slides fields, and StampGenre
 * writes the result back into files that lack one.
 */
using System.Text.Json;
using NorroRia.Ui;

namespace NorroRia.Studio;

/// <summary>
/// ジャンルの台帳。genres.json から読む。
/// </summary>
public static class StudioCatalog
{
    /// <summary>
    /// Compared with the file's schema field; a mismatch is reported as a problem, but parsing
    /// still goes on.
    /// </summary>
    public const string Schema = "evsalia-studio-genres-1";

    /// <summary>場面ファイルの genre 欄に書いてよいジャンル。</summary>
    public static readonly string[] GenreIds = [Talk, Song, Pres];

    public const string Talk = "talk";
    public const string Song = "song";
    public const string Pres = "pres";

    /// <summary>
    /// Not in GenreIds, so GenreOf does not accept this value when a scene file's genre field holds
    /// it and falls back to inference.
    /// </summary>
    public const string Live = "live";

    public const string Ar = "ar";

    /// <summary>
    /// genres.json の tabs に書いてよい欄。
    /// </summary>
    public static readonly string[] KnownTabs = ["look", "set", "camera", "move", "voice", "song", "share"];

    /// <summary>
    /// Start ids that Parse accepts without a problem; an unknown id is still kept in the genre's
    /// Starts.
    /// </summary>
    public static readonly string[] KnownStarts =
        ["template", "script", "prompt", "bring", "open", "camera", "send", "board", "recv"];

    /// <summary>
    /// Filled by the first successful LoadAsync and never cleared.
    /// </summary>
    static IReadOnlyList<Genre>? _genres;

    /// <summary>始め方の os 欄と照らすOS名。</summary>
    public static string OsName => "maccatalyst";

    /// <summary>genres.json を読んだときに見つかった不備。</summary>
    public static IReadOnlyList<string> Problems { get; private set; } = [];

    /// <summary>
    /// Later calls return the cached list without reading the file again, so Problems keeps the
    /// messages from the first load.
    /// </summary>
    public static async Task<IReadOnlyList<Genre>> LoadAsync()
    {
        if (_genres is not null) return _genres;
        await using var s = await FileSystem.OpenAppPackageFileAsync("studio/genres.json");
        using var r = new StreamReader(s);
        var (list, problems) = Parse(await r.ReadToEndAsync());
        Problems = problems;
        foreach (var p in problems) Console.WriteLine("[Studio] NG genres.json：" + p);
        return _genres = list;
    }

    /// <summary>
    /// Returns null before LoadAsync has finished, as well as for an unknown id.
    /// </summary>
    public static Genre? Find(string id) => _genres?.FirstOrDefault(g => g.Id == id);

    /// <summary>シーン ID から、intro か見本の名前を返す。読み込み前や見つからない時は null。</summary>
    public static string? SceneName(string? sceneId)
    {
        if (string.IsNullOrEmpty(sceneId) || _genres is null) return null;
        foreach (var g in _genres)
        {
            // Matches either language's intro scene, whatever the current language is; the first
            // genre in file order wins.
            if (g.Intro is { } i && (i.SceneJa == sceneId || i.SceneEn == sceneId)) return i.Name.Value;
            if (g.Samples.FirstOrDefault(x => x.Scene == sceneId) is { } s) return s.Name.Value;
        }
        return null;
    }

    public static (List<Genre> Genres, List<string> Problems) Parse(string json)
    {
        var problems = new List<string>();
        // A missing property or one that is not a string both become an empty string, so later
        // checks only need to test the length.
        string S(JsonElement e, string n) => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "") : "";
        // Records a problem for a missing object or an empty language and still returns a Text, so
        // one bad entry never stops the whole list.
        Text T(JsonElement e, string n, string where)
        {
            if (!e.TryGetProperty(n, out var v) || v.ValueKind != JsonValueKind.Object)
            {
                problems.Add($"{where} の {n} が無い");
                return new("", "");
            }
            var t = new Text(S(v, "ja"), S(v, "en"));
            if (t.Ja.Length == 0) problems.Add($"{where} の {n} に日本語が無い");
            if (t.En.Length == 0) problems.Add($"{where} の {n} に英語が無い");
            return t;
        }
        var list = new List<Genre>();
        // Comments and trailing commas are allowed because the bundled file may be hand-edited.
        using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
        var root = doc.RootElement;
        if (!root.TryGetProperty("schema", out var sch) || sch.ValueKind != JsonValueKind.String || sch.GetString() != Schema)
            problems.Add($"schema が {Schema} でない");
        foreach (var e in root.GetProperty("genres").EnumerateArray())
        {
            var id = S(e, "id");
            var axis = S(e, "axis");
            if (axis is not ("genre" or "output")) problems.Add($"{id} の axis「{axis}」は genre か output");
            var icon = S(e, "icon");
            // An unknown icon is only reported; Genre.Glyph later falls back to the video_clip
            // glyph.
            if (!Glyphs.ContainsKey(icon)) problems.Add($"{id} のアイコン「{icon}」を知らない");
            Color color;
            try { color = Color.FromArgb(S(e, "color")); }
            catch { problems.Add($"{id} の color を読めない"); color = Theme.Accent; }
            var starts = new List<Start>();
            if (e.TryGetProperty("starts", out var sts)) foreach (var x in sts.EnumerateArray())
            {
                var k = S(x, "id");
                if (!KnownStarts.Contains(k)) problems.Add($"{id} の始め方「{k}」を知らない");
                // os を書いてあるなら、それはそのOSで使われるもの。無ければどのOSでも。
                starts.Add(new Start(k, T(x, "name", $"{id}/{k}"),
                    x.TryGetProperty("os", out var o) ? [.. o.EnumerateArray().Select(x => x.GetString() ?? "")] : null));
            }
            var samples = new List<Sample>();
            if (e.TryGetProperty("samples", out var smp)) foreach (var x in smp.EnumerateArray())
                samples.Add(new Sample(S(x, "scene"), S(x, "image"), T(x, "name", $"{id}/{S(x, "scene")}")));
            var tabs = e.TryGetProperty("tabs", out var tabs0) ? tabs0.EnumerateArray().Select(x => x.GetString() ?? "").ToList() : [];
            foreach (var t in tabs.Where(t => !KnownTabs.Contains(t))) problems.Add($"{id} のタブ「{t}」を知らない");
            Intro? intro = null;
            if (e.TryGetProperty("intro", out var ii) && ii.ValueKind == JsonValueKind.Object)
            {
                // A missing or non-number seconds value becomes 0.
                var sec = ii.TryGetProperty("seconds", out var s) && s.ValueKind == JsonValueKind.Number && s.TryGetInt32(out var sv) ? sv : 0;
                var secEn = ii.TryGetProperty("seconds_en", out var se) && se.ValueKind == JsonValueKind.Number && se.TryGetInt32(out var sev) ? sev : 0;
                if (s.ValueKind == JsonValueKind.Number && !s.TryGetInt32(out _)) problems.Add($"{id} の intro の seconds を読めない");
                if (se.ValueKind == JsonValueKind.Number && !se.TryGetInt32(out _)) problems.Add($"{id} の intro の seconds_en を読めない");
                intro = new Intro(S(ii, "scene"), T(ii, "name", $"{id}/intro"), sec, S(ii, "scene_en"), secEn);
                if (intro.SceneJa.Length == 0) problems.Add($"{id} の intro に scene が無い");
                // seconds_en is only required when an English scene is present; a Japanese-only
                // intro may leave it out.
                if (intro.SceneEn.Length > 0 && secEn <= 0) problems.Add($"{id} の intro に seconds_en が無い");
            }
            list.Add(new Genre(id, axis, icon, color, S(e, "image"), T(e, "name", id), T(e, "desc", id), starts, samples, tabs, intro, S(e, "image_en")));
        }
        return (list, problems);
    }

    /// <summary>genres.json の icon 欄の名前から、アイコンの文字へ。</summary>
    static readonly Dictionary<string, string> Glyphs = new(StringComparer.Ordinal)
    {
        ["people_audience"] = "\uF5AE",
        ["music_note_2"] = "\uE855",
        ["presenter"] = "\uF622",
        ["live"] = "\uF4F1",
        ["cube"] = "\uF336",
        ["video_clip"] = "\uF850",
    };

    public sealed record Text(string Ja, string En)
    {
        /// <summary>今の言語で見せる方。訳されていないのは日本語。</summary>
        public string Value => Localization.Str.IsEnglish && En.Length > 0 ? En : Ja;
    }

    public sealed record Start(string Id, Text Name, IReadOnlyList<string>? Os);

    public sealed record Sample(string Scene, string Image, Text Name);

    public sealed record Intro(string SceneJa, Text Name, int SecondsJa = 0, string SceneEn = "", int SecondsEn = 0)
    {
        public string Scene => Localization.Str.IsEnglish && SceneEn.Length > 0 ? SceneEn : SceneJa;
        /// <summary>
        /// Switches on SceneEn, just like Scene, so the seconds always belong to the scene that is
        /// played.
        /// </summary>
        public int Seconds => Localization.Str.IsEnglish && SceneEn.Length > 0 ? SecondsEn : SecondsJa;
    }

    public sealed record Genre(string Id, string Axis, string Icon, Color Color, string ImageJa,
                               Text Name, Text Desc, IReadOnlyList<Start> Starts,
                               IReadOnlyList<Sample> Samples, IReadOnlyList<string> Tabs, Intro? Intro = null, string ImageEn = "")
    {
        /// <summary>今の言語の表紙。訳されていない所は日本語のまま。</summary>
        public string Image => Localization.Str.IsEnglish && ImageEn.Length > 0 ? ImageEn : ImageJa;
        public bool IsOutput => Axis == "output";
        public string Glyph => Glyphs.TryGetValue(Icon, out var g) ? g : Glyphs["video_clip"];
        /// <summary>
        /// A start with no os list is shown on every platform; otherwise the list must contain
        /// OsName.
        /// </summary>
        public IEnumerable<Start> StartsHere => Starts.Where(s => s.Os is null || s.Os.Contains(OsName));
    }

    /// <summary>
    /// 場面 JSON のジャンル。genre 欄があればそれ、無ければ song と slides から推す。
    /// </summary>
    public static string GenreOf(JsonElement root, out bool written)
    {
        written = false;
        // A non-object root, such as an array, is treated as a talk scene.
        if (root.ValueKind != JsonValueKind.Object) return Talk;
        if (root.TryGetProperty("genre", out var g) && g.ValueKind == JsonValueKind.String
            && GenreIds.Contains(g.GetString()))
        {
            // written is true only for one of GenreIds; a field holding "live" or any other string
            // counts as unwritten and the genre is inferred.
            written = true;
            return g.GetString()!;
        }
        // Any song value other than JSON false counts, including null or an empty object. For
        // example, {"song": false, "slides": [1]} falls through and gives pres.
        if (root.TryGetProperty(Song, out var sg) && sg.ValueKind != JsonValueKind.False) return Song;
        if (root.TryGetProperty("slides", out var sl) && sl.ValueKind == JsonValueKind.Array && sl.GetArrayLength() > 0)
            return Pres;
        return Talk;
    }

    public static string GenreOfJson(string json, out bool written)
    {
        // Invalid JSON yields talk with written false, so StampGenre treats it as unstamped and
        // then fails its own re-parse.
        written = false;
        try
        {
            using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            return GenreOf(doc.RootElement, out written);
        }
        catch { return Talk; }
    }

    /// <summary>genre 欄の無い場面ファイルに書き足す。書いたジャンルを返し、書かなかった時は null。</summary>
    public static string? StampGenre(string sceneFile, string? genre)
    {
        if (!File.Exists(sceneFile)) return null;
        var txt = File.ReadAllText(sceneFile);
        var family = GenreOfJson(txt, out var hadOne);
        // A file that already names a valid genre is left untouched.
        if (hadOne) return null;
        // A valid genre passed by the caller wins over the inferred one.
        var g = genre is not null && GenreIds.Contains(genre) ? genre : family;
        var i = txt.IndexOf('{');
        if (i < 0) return null;
        // The field is inserted right after the first '{'. For "{}" this gives "{\n  \"genre\":
        // \"talk\",}", which is only valid because trailing commas are allowed.
        var put = txt[..(i + 1)] + "\n  \"genre\": \"" + g + "\"," + txt[(i + 1)..];
        // The edited text is parsed again before writing; if it fails to parse or its root is not
        // an object, null is returned and the file is not changed.
        try { if (System.Text.Json.Nodes.JsonNode.Parse(put, default, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }) is not System.Text.Json.Nodes.JsonObject) return null; }
        catch { return null; }
        File.WriteAllText(sceneFile, put);
        return g;
    }
}
