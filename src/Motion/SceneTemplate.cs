/*
 * Scene templates: bundled scene files with blanks. templates/index.json lists them (id, file,
 * name, description, version, rough length and the blanks with their labels, each in Japanese and
 * English); each template is a scene file whose script lines may hold {field} blanks and whose
 * "template" object holds the id, the version and the default value of every blank. Defaults
 * reads those values and the default script lines; Instantiate writes a scene from a template with
 * the given values and lines, reporting problems instead of throwing; CreateSceneAsync saves that
 * scene as a new folder in the archive, with the template's bundled narration when asked.
 * ToDisplay and FromDisplay turn {field} blanks into {label} for editing and back.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using NorroRia.Storage;

namespace NorroRia.Motion;

/// <summary>場面のひな形（空欄のある同梱の場面）。一覧・既定の値・場面づくり。</summary>
public static class SceneTemplate
{
    /// <summary>ひな形の空欄（id と見出し）。</summary>
    public sealed record Field(string Id, string Label);

    /// <summary>一覧の 1 件。File は同梱のパス（templates/…）。</summary>
    public sealed record Info(string Id, string File, string Name, string Description, int Version,
        double LengthSeconds, IReadOnlyList<Field> Fields);

    /// <summary>ひな形の一覧。</summary>
    public sealed record Catalog(int Version, IReadOnlyList<Info> Templates);

    /// <summary>
    /// Every bundled path starts with this prefix: the index, each template file, and the optional
    /// narration recording that CreateSceneAsync copies.
    /// </summary>
    private const string Folder = "templates/";

    /// <summary>
    /// Bundled index and template files may contain comments and trailing commas, so every template
    /// parse in this class uses these options.
    /// </summary>
    private static readonly JsonDocumentOptions Jsonc = new()
    { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };

    /// <summary>
    /// Matches braces around one or more characters that are neither braces nor whitespace, and
    /// captures the inside as group 1. "{name}" matches with group "name", while "{}" and "{first
    /// name}" do not match.
    /// </summary>
    private static readonly Regex Blank = new(@"\{([^{}\s]+)\}", RegexOptions.Compiled);

    /// <summary>作った場面のフォルダ。</summary>
    public static string SceneDir(string id) => SceneArchive.SceneDir(id);

    /// <summary>一覧を読む。名前・説明・見出しは画面の言語で。</summary>
    public static async Task<Catalog> LoadIndexAsync()
    {
        // The index is read from the app package, not the scene archive.
        var json = await ReadBundledAsync(Folder + "index.json");
        var root = JsonNode.Parse(json, null, Jsonc)!.AsObject();
        // The language is chosen once, so every name, description and label in the returned
        // catalog uses the same language.
        bool en = Localization.Str.IsEnglish;
        var list = new List<Info>();
        foreach (var t in (root["templates"] as JsonArray ?? []).OfType<JsonObject>())
        {
            var id = (string)t["id"]!;
            // A blank with no label in either language shows its id as the label.
            var fields = (t["fields"] as JsonArray ?? []).OfType<JsonObject>()
                .Select(f => new Field((string)f["id"]!, Text(f, "label", en) ?? (string)f["id"]!))
                .ToList();
            // Missing entries get defaults: the file becomes templates/{id}.json, the name becomes
            // the id, the description becomes empty, the version becomes 1 and the length becomes
            // 0.
            list.Add(new Info(id, Folder + ((string?)t["file"] ?? id + ".json"), Text(t, "name", en) ?? id,
                Text(t, "description", en) ?? "", (int?)t["version"] ?? 1, (double?)t["length_s"] ?? 0, fields));
        }
        return new Catalog((int?)root["version"] ?? 1, list);
    }

    /// <summary>ひな形の JSON（一覧に無い id は templates/{id}.json）。</summary>
    public static async Task<string> LoadTemplateJsonAsync(string id)
    {
        // This default path is used when the id is not listed. The index is read again on every
        // call.
        string file = Folder + id + ".json";
        var catalog = await LoadIndexAsync();
        if (catalog.Templates.FirstOrDefault(t => t.Id == id) is { } info) file = info.File;
        return await ReadBundledAsync(file);
    }

    /// <summary>空欄の id → 見出し（文を書き直す欄では {見出し} で見せる）。</summary>
    public static IReadOnlyDictionary<string, string> LabelsOf(Info info)
        => info.Fields.ToDictionary(f => f.Id, f => f.Label, StringComparer.Ordinal);

    /// <summary>ひな形の空欄の既定の値と、台本の既定の文（english なら英語の文があればそれ。null は画面の言語）。</summary>
    public static (Dictionary<string, string>, IReadOnlyList<string>) Defaults(string json, bool? english = null)
    {
        // Defaults does not check its input: a missing template object just gives an empty field
        // map. The lines come from every audio clip's script, in document order.
        var root = JsonNode.Parse(json, null, Jsonc)!.AsObject();
        bool en = english ?? Localization.Str.IsEnglish;
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        if (root["template"]?["fields"] is JsonObject fo)
            foreach (var (k, v) in fo)
                fields[k] = ValueText(v);
        var lines = ScriptLines(root).Select(l => LineText(l, en)).ToList();
        return (fields, lines);
    }

    /// <summary>{id} を {見出し} に（見出しの無い空欄はそのまま）。</summary>
    public static string ToDisplay(string line, IReadOnlyDictionary<string, string>? labels)
        => labels == null ? line : Blank.Replace(line, m => labels.TryGetValue(m.Groups[1].Value, out var l) ? "{" + l + "}" : m.Value);

    /// <summary>{見出し} を {id} に戻す（<see cref="ToDisplay"/> の逆）。</summary>
    public static string FromDisplay(string text, IReadOnlyDictionary<string, string>? labels)
    {
        // With no labels, the text comes back unchanged, which matches ToDisplay.
        if (labels == null) return text;
        var byLabel = new Dictionary<string, string>(StringComparer.Ordinal);
        // TryAdd keeps the first id met when two blanks share a label, so that label always maps
        // back to that one id.
        foreach (var (id, label) in labels) byLabel.TryAdd(label, id);
        return Blank.Replace(text, m => byLabel.TryGetValue(m.Groups[1].Value, out var id) ? "{" + id + "}" : m.Value);
    }

    /// <summary>ひな形から場面の JSON を作る。fields は既定の値に重ね、lines は台本の文を順に置き換える
    /// （english なら英語の文の側）。不備は broken に足し、そのときも作れたところまでを返す。</summary>
    public static string Instantiate(string templateJson, IReadOnlyDictionary<string, string>? fields,
        IReadOnlyList<string>? lines, List<string> broken, IReadOnlyDictionary<string, string>? labels = null,
        bool? english = null)
    {
        var root = JsonNode.Parse(templateJson, null, Jsonc)!.AsObject();
        bool en = english ?? Localization.Str.IsEnglish;
        var tmpl = root["template"] as JsonObject;
        // A missing template object is reported and then replaced with an empty one, so the rest
        // of the method still runs and returns what it could build.
        if (tmpl == null) { broken.Add("ひな形に template が無い"); tmpl = new JsonObject(); root["template"] = tmpl; }
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        // Template defaults are loaded first, and the caller's values then overwrite them.
        if (tmpl["fields"] is JsonObject fo)
            foreach (var (k, v) in fo) values[k] = ValueText(v);
        if (fields != null)
            foreach (var (k, v) in fields)
            {
                // Only blanks that the template declares can be set. An unknown key is reported by
                // its label, if it has one, and skipped.
                if (!values.ContainsKey(k)) { broken.Add($"ひな形に無い空欄「{Name(k, labels)}」"); continue; }
                values[k] = v;
            }

        // ScriptLines returns the live nodes inside root, so assigning to script[i] edits the
        // document that is serialized at the end.
        var script = ScriptLines(root);
        if (lines != null)
        {
            // A count mismatch is reported, but the overlapping lines are still replaced. With 5
            // template lines and 3 given lines, only the first 3 change.
            if (lines.Count != script.Count)
                broken.Add($"文の数が合わない（ひな形 {script.Count}・渡した {lines.Count}）");
            // In English mode, a line that has text_en gets the new text there; every other line
            // gets it in text.
            for (int i = 0; i < Math.Min(lines.Count, script.Count); i++)
                script[i][en && script[i]["text_en"] != null ? "text_en" : "text"] = lines[i];
        }
        // 台本の文の空欄がどれも埋まるか
        var missing = new List<string>();
        foreach (var l in script)
        {
            // The return value of FillFields is discarded, so the script keeps its {field} blanks.
            // Only the names collected in missing are used, and each is reported once.
            ScenePlayer.FillFields((string?)l["text"] ?? "", values, missing);
            // text_en is checked only when it is a JSON value, matching the test in LineText.
            if (l["text_en"] is JsonValue) ScenePlayer.FillFields((string?)l["text_en"] ?? "", values, missing);
        }
        foreach (var m in missing.Distinct())
            broken.Add($"文の空欄「{Name(m, labels)}」がひな形に無い");

        // The merged values replace template.fields, all written as strings. A numeric default of
        // 3 becomes "3" through ValueText.
        var filled = new JsonObject();
        foreach (var (k, v) in values) filled[k] = v;
        tmpl["fields"] = filled;
        return root.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
    }

    /// <summary>ひな形から場面を作って保存し、その id を返す（作れなければ null、理由は problems）。
    /// withNarration なら同梱の試しの録音（templates/{id}.wav があれば）を narration.wav に写す。
    /// body を渡せば出る人みなの体型をそれにする。</summary>
    public static async Task<string?> CreateSceneAsync(string templateId, IReadOnlyDictionary<string, string>? fields,
        IReadOnlyList<string>? lines, bool withNarration, DateTime now, List<string> problems,
        IReadOnlyDictionary<string, string>? labels = null, string? body = null)
    {
        // Any problem from Instantiate stops the method before a folder is created.
        var json = await LoadTemplateJsonAsync(templateId);
        var broken = new List<string>();
        var made = Instantiate(json, fields, lines, broken, labels);
        if (broken.Count > 0) { problems.AddRange(broken); return null; }
        // The body override is applied to this parsed copy. The Parse check below reads made,
        // which is the JSON exactly as Instantiate returned it.
        var root = JsonNode.Parse(made)!.AsObject();
        if (body != null && root["actors"] is JsonArray actors)
            foreach (var a in actors.OfType<JsonObject>())
            {
                // An actor without an appearance object gets a new one, so every actor ends up
                // with the body.
                if (a["appearance"] is not JsonObject ap) a["appearance"] = ap = new JsonObject();
                ap["body"] = body;
            }
        // 読み直して場面として通るか確かめてから書く
        try { ScenePlayer.Parse(made); }
        catch (Exception e) { problems.Add("場面として読めない：" + e.Message); return null; }

        // The id is the template id followed by the given time in yyyyMMdd_HHmmss form, using the
        // invariant culture so the digits do not depend on locale.
        var stem = templateId + "_" + now.ToString("yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture);
        var id = stem;
        // If the folder already exists, _2, _3 and so on are appended until a free folder name is
        // found.
        for (int n = 2; Directory.Exists(SceneDir(id)); n++) id = stem + "_" + n;
        var dir = SceneDir(id);
        Directory.CreateDirectory(dir);
        await File.WriteAllTextAsync(Path.Combine(dir, "scene.json"),
            root.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
        // The narration is copied after scene.json is written. Only FileNotFoundException is
        // caught, so any other failure propagates and leaves the scene folder in place.
        if (withNarration)
        {
            try
            {
                await using var src = await FileSystem.OpenAppPackageFileAsync(Folder + templateId + ".wav");
                await using var dst = File.Create(Path.Combine(dir, "narration.wav"));
                await src.CopyToAsync(dst);
            }
            catch (FileNotFoundException) { } // 試しの録音の無いひな形は録音なしで作る
        }
        // The returned id is the folder name, which can carry a numeric suffix.
        return id;
    }

    // 台本の文（audio の各 script の項目を順に）
    private static List<JsonObject> ScriptLines(JsonObject root)
        => (root["audio"] as JsonArray ?? []).OfType<JsonObject>()
            .SelectMany(a => (a["script"] as JsonArray ?? []).OfType<JsonObject>())
            .ToList();

    /// <summary>
    /// The English text is used only when it is non-blank after trimming. Otherwise text is used,
    /// or an empty string.
    /// </summary>
    private static string LineText(JsonObject l, bool en)
        => en && l["text_en"] is JsonValue ev && ((string?)ev ?? "").Trim().Length > 0 ? (string)ev! : (string?)l["text"] ?? "";

    /// <summary>
    /// Unlike LineText, this does not trim: an English value of spaces is still used. The fallback
    /// can be null when the key is missing.
    /// </summary>
    private static string? Text(JsonObject o, string key, bool en)
        => en && o[key + "_en"] is JsonValue ev && ((string?)ev ?? "").Length > 0 ? (string?)ev : (string?)o[key];

    /// <summary>
    /// A string value is returned raw, without quotes. Any other node returns its JSON text, and a
    /// null node returns an empty string.
    /// </summary>
    private static string ValueText(JsonNode? v)
        => v is JsonValue jv && jv.GetValueKind() == JsonValueKind.String ? jv.GetValue<string>() : v?.ToJsonString() ?? "";

    /// <summary>
    /// Problem messages show a blank by its label when one is given, otherwise by its id.
    /// </summary>
    private static string Name(string id, IReadOnlyDictionary<string, string>? labels)
        => labels != null && labels.TryGetValue(id, out var l) ? l : id;

    /// <summary>
    /// Both the stream and the reader are disposed when the read ends.
    /// </summary>
    private static async Task<string> ReadBundledAsync(string path)
    {
        await using var s = await FileSystem.OpenAppPackageFileAsync(path);
        using var r = new StreamReader(s);
        return await r.ReadToEndAsync();
    }
}
