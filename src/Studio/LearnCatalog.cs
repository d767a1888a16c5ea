/*
 * Reads the bundled lesson file once through Parse and caches the result, so LoadAsync, Find and
 * ForTab all share one list. Parse turns bad or missing fields into messages and keeps the entry
 * where it can. LoadAsync publishes those messages in Problems and to the console. Find and ForTab
 * only read the cache, so they return null until LoadAsync has finished.
 */
using System.Text.Json;
using NorroRia.Localization;

namespace NorroRia.Studio;

/// <summary>
/// 学ぶ台本。<c>learn.json</c> を読み、どのタブで開き、誰を動かし、
/// 何秒で止めるかを並べる。日本語と英語の台本を持ち、英語の台本があれば
/// 英語のときはそちらを使う。
/// </summary>
public static class LearnCatalog
{
    /// <summary>
    /// Must match the root "schema" value; a mismatch is only reported, and the lessons are still
    /// read.
    /// </summary>
    public const string Schema = "atoi-studio-learn-1";

    public sealed record Entry(
        string Id,
        string SceneJa,
        /// <summary>どの着せ替えタブで開くか（<see cref="KnownTabs"/> のどれか、無ければ null）。</summary>
        string? Tab,
        /// <summary>誰を動かすか。</summary>
        string Actor,
        StudioCatalog.Text Name,
        StudioCatalog.Text Desc,
        string Image,
        /// <summary>止まるまでの秒。</summary>
        int SecondsJa,
        string SceneEn = "",
        int SecondsEn = 0)
    {
        /// <summary>英語で、英語の台本があればそれ。無ければ日本語の台本。</summary>
        public string Scene => Str.IsEnglish && SceneEn.Length > 0 ? SceneEn : SceneJa;

        /// <summary><see cref="Scene"/> と同じ決め方で選んだ秒。</summary>
        public int Seconds => Str.IsEnglish && SceneEn.Length > 0 ? SecondsEn : SecondsJa;
    }

    /// <summary>台本が使うタブ。</summary>
    public static readonly string[] KnownTabs =
        ["a_face", "a_makeup", "a_hair", "a_wear", "a_body"];

    /// <summary>
    /// Set by the first LoadAsync and kept even after a failed read, so a failure is not retried
    /// and later calls get the same empty list.
    /// </summary>
    static IReadOnlyList<Entry>? _list;

    /// <summary>読めたかを画面で出す（<see cref="StudioCatalog.Problems"/> と同じ）。</summary>
    public static IReadOnlyList<string> Problems { get; private set; } = [];

    public static async Task<IReadOnlyList<Entry>> LoadAsync()
    {
        if (_list is not null) return _list;
        try
        {
            await using var s = await FileSystem.OpenAppPackageFileAsync("studio/learn.json");
            using var reader = new StreamReader(s);
            var (list, problems) = Parse(await reader.ReadToEndAsync());
            Problems = problems;
            foreach (var p in problems) Console.WriteLine("[Learn] NG learn.json：" + p);
            return _list = list;
        }
        catch (Exception e)
        {
            // Reached for a missing file or JSON that JsonDocument.Parse rejects; Problems then
            // holds only this message.
            Problems = ["learn.json を読めない：" + e.Message];
            Console.WriteLine("[Learn] NG learn.json を読めない：" + e.Message);
            return _list = [];
        }
    }

    public static Entry? Find(string id) => _list?.FirstOrDefault(e => e.Id == id);
    /// <summary>
    /// Returns the first lesson in file order whose tab matches.
    /// </summary>
    public static Entry? ForTab(string tab) => _list?.FirstOrDefault(e => e.Tab == tab);

    /// <summary>JSON から決める部分だけ。</summary>
    public static (List<Entry> List, List<string> Problems) Parse(string json)
    {
        // Gives "" for a missing key or a non-string value, so a number in place of text counts as
        // empty.
        string S(JsonElement e, string k) =>
            e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString() ?? "" : "";
        var problems = new List<string>();
        // A missing object yields two empty texts and one message, while each empty language adds
        // its own message.
        StudioCatalog.Text T(JsonElement e, string k, string where)
        {
            if (!e.TryGetProperty(k, out var v) || v.ValueKind != JsonValueKind.Object)
            { problems.Add($"{where} の {k} が無い"); return new("", ""); }
            var t = new StudioCatalog.Text(S(v, "ja"), S(v, "en"));
            if (t.Ja.Length == 0) problems.Add($"{where} の {k} に日本語が無い");
            if (t.En.Length == 0) problems.Add($"{where} の {k} に英語が無い");
            return t;
        }
        var list = new List<Entry>();
        using var doc = JsonDocument.Parse(json,
            new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
        var root = doc.RootElement;
        if (!root.TryGetProperty("schema", out var sc) || sc.ValueKind != JsonValueKind.String || sc.GetString() != Schema)
            problems.Add($"schema が {Schema} でない");
        if (!root.TryGetProperty("learn", out var arr) || arr.ValueKind != JsonValueKind.Array)
        { problems.Add("learn の並びが無い"); return (list, problems); }
        foreach (var e in arr.EnumerateArray())
        {
            var id = S(e, "id");
            // The first entry with an id wins and later duplicates are dropped whole; an empty id
            // is dropped too.
            if (id.Length == 0 || list.Any(x => x.Id == id))
            { problems.Add($"id「{id}」が空か重なっている"); continue; }
            var scene = S(e, "scene");
            if (scene.Length == 0) problems.Add($"{id} の scene が無い");
            var tabText = S(e, "tab");
            // An empty tab becomes null, meaning no tab to open; an unknown tab is reported but
            // still kept.
            string? tab = tabText.Length > 0 ? tabText : null;
            if (tab is not null && !KnownTabs.Contains(tab))
                problems.Add($"{id} のタブ「{tab}」を知らない");
            var actor = S(e, "actor");
            if (actor.Length == 0) problems.Add($"{id} の actor が無い");
            // A missing or non-integer value becomes 0, which is reported but kept; for example,
            // 2.5 fails TryGetInt32 and gives 0.
            var secs = e.TryGetProperty("seconds", out var n) && n.ValueKind == JsonValueKind.Number && n.TryGetInt32(out var v) ? v : 0;
            if (secs <= 0) problems.Add($"{id} の seconds が無い");
            var sceneEn = S(e, "scene_en");
            var secsEn = e.TryGetProperty("seconds_en", out var m) && m.ValueKind == JsonValueKind.Number && m.TryGetInt32(out var w) ? w : 0;
            // Required only alongside scene_en, because Seconds reads SecondsEn only in that case.
            if (sceneEn.Length > 0 && secsEn <= 0) problems.Add($"{id} の seconds_en が無い");
            list.Add(new Entry(id, scene, tab, actor,
                T(e, "name", id), T(e, "desc", id), S(e, "image"), secs, sceneEn, secsEn));
        }
        return (list, problems);
    }
}
