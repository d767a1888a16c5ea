/*
 * Loads a packaged JSON table of per-garment sizing axes and steps plus per-outfit step limits,
 * then turns a selection (axis FullId → step id) into the steps actually applied.
 * EnsureLoadedAsync must run first: AxesOf, OutfitOf and everything built on them read Current and
 * see no axes while it is null. Resolve is the core: Tag, Describe, OverridesFor and ToScene all
 * filter or format its result. Enumerate lists every allowed selection for an outfit, and
 * ParseScene and ToScene convert selections to and from a scene's nested garment_steps object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.Maui.Storage;

namespace NorroRia.Bake;

/// <summary>
/// 服の1着ずつの段の表（garments/steps.json）。
/// 既定の段は何もしない（素の出力）。
/// </summary>
public static class GarmentSteps
{
    /// <summary>アプリのパッケージから読んだ表。未読なら null</summary>
    public static Table? Current { get; private set; }

    /// <summary>AppPackage の garments/steps.json を読む。2回目以降はキャッシュを返す</summary>
    /// <remarks>表が読めなくても止まらない。段は無いものとして扱う</remarks>
    public static async Task<Table?> EnsureLoadedAsync(Action<string>? log = null)
    {
        // Only a successful load is cached, so after a failure every later call tries the file
        // again.
        if (Current != null) return Current;
        try
        {
            using var stream = await FileSystem.OpenAppPackageFileAsync("garments/steps.json");
            // Comments and trailing commas are accepted, so the packaged file may be
            // hand-annotated.
            using var doc = await JsonDocument.ParseAsync(stream,
                new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            // Current is assigned only if Parse returns; any FormatException it throws goes to the
            // catch below and leaves Current null.
            Current = Parse(doc.RootElement);
            log?.Invoke($"[Steps] 段の表を読んだ：軸 {Current.Axes.Sum(a => a.Value.Count)}"
                      + $"（{string.Join("・", Current.Axes.SelectMany(a => a.Value).Select(a => $"{a.FullId} {a.Steps.Count} 段"))}）"
                      + $"・組 {Current.Outfits.Count}");
        }
        catch (Exception ex)
        {
            // Any failure, whether a missing file, bad JSON or a Parse check, ends up here and is
            // only logged.
            log?.Invoke($"[Steps] 段の表を読めない（{ex.GetType().Name}: {ex.Message}）。段は無いものとして扱う");
        }
        return Current;
    }

    /// <summary>garments/steps.json を読む</summary>
    public static Table Parse(JsonElement root)
    {
        // Garment names and all later ids compare ordinally, so "Shirt" and "shirt" are different
        // garments.
        var axes = new Dictionary<string, IReadOnlyList<Axis>>(StringComparer.Ordinal);
        if (root.TryGetProperty("garments", out var gs))
            foreach (var g in gs.EnumerateObject())
            {
                var list = new List<Axis>();
                foreach (var a in g.Value.GetProperty("axes").EnumerateArray())
                {
                    var steps = a.GetProperty("steps").EnumerateArray()
                        .Select(s => new Step(
                            s.GetProperty("id").GetString()!,
                            s.TryGetProperty("label", out var l) ? l.GetString() ?? "" : "",
                            s.GetProperty("value").Clone()))
                        .ToList();
                    // Req returns null for a missing or non-string property; default falls back to
                    // the first step, so an axis with no steps and no default fails at steps[0].
                    var axis = new Axis(g.Name,
                        Req("id", a), Req("label", a) ?? "", Req("key", a), Req("unit", a),
                        steps, Req("default", a) ?? steps[0].Id, Req("defaultLayered", a));
                    // Later code relies on this: Resolve uses Find(...)! on whichever default
                    // applies.
                    if (axis.Find(axis.Default) == null || (axis.DefaultLayered is { } d0 && axis.Find(d0) == null))
                        throw new FormatException($"steps.json の {axis.FullId}：既定の段が段の中に無い");
                    // Find returns the first match, so a repeated id would hide the later step.
                    if (steps.Select(s => s.Id).Distinct().Count() != steps.Count)
                        throw new FormatException($"steps.json の {axis.FullId}：段の id が重なっている");
                    // Dot and underscore are excluded too, so a step id cannot contain the "." of
                    // a FullId or Tag's "_" separator.
                    if (steps.Any(s => !s.Id.All(ch => char.IsAsciiLetterOrDigit(ch) || ch == '-')))
                        throw new FormatException($"steps.json の {axis.FullId}：段の id は英数字と - だけ（置き場の名前に入る）");
                    list.Add(axis);
                }
                axes[g.Name] = list;

                // Local helper; it reads only its arguments and captures nothing from the loop.
                string? Req(string n, JsonElement a) =>
                    a.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            }

        var outfits = new List<Outfit>();
        if (root.TryGetProperty("outfits", out var os))
            foreach (var o in os.EnumerateArray())
            {
                // Outfit garment names are not checked against the garments section.
                var gg = o.GetProperty("garments").EnumerateArray().Select(x => x.GetString()!).ToList();
                var allowed = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
                if (o.TryGetProperty("steps", out var ss))
                    foreach (var p in ss.EnumerateObject())
                    {
                        var ids = p.Value.EnumerateArray().Select(x => x.GetString()!).ToList();
                        // Axes are looked up across all garments, not only the outfit's own;
                        // garments are fully parsed first, so JSON section order does not matter.
                        var ax = axes.Values.SelectMany(x => x).FirstOrDefault(x => x.FullId == p.Name)
                            ?? throw new FormatException($"steps.json の組 {string.Join("+", gg)}：軸 {p.Name} が無い");
                        // Every listed step must exist on the axis; the axis default does not have
                        // to be in the list.
                        if (ids.FirstOrDefault(id => ax.Find(id) == null) is { } bad)
                            throw new FormatException($"steps.json の組 {string.Join("+", gg)}：{p.Name} に段 {bad} が無い");
                        allowed[p.Name] = ids;
                    }
                outfits.Add(new Outfit(gg, allowed));
            }

        return new Table(axes, outfits);
    }

    /// <summary>服の軸（服ごと）。見つからなければ空</summary>
    public static IReadOnlyList<Axis> AxesOf(string garment) =>
        Current?.Axes.TryGetValue(garment, out var a) == true ? a : Array.Empty<Axis>();

    /// <summary>garments から組を引く。並びに依らない</summary>
    public static Outfit? OutfitOf(IReadOnlyList<string> garments) =>
        Current?.Outfits.FirstOrDefault(o =>
            o.Garments.Count == garments.Count && !o.Garments.Except(garments).Any());

    /// <summary>組ごとの既定。2着以上の組で defaultLayered があればそれを使う</summary>
    public static string DefaultStep(Axis axis, IReadOnlyList<string> garments) =>
        garments.Count > 1 && axis.DefaultLayered is { } d ? d : axis.Default;

    /// <summary>軸に置ける段（組の row から。無ければ軸の全段）</summary>
    public static IReadOnlyList<string> AllowedSteps(Axis axis, IReadOnlyList<string> garments) =>
        OutfitOf(garments)?.AllowedSteps.TryGetValue(axis.FullId, out var a) == true
            ? a : axis.Steps.Select(s => s.Id).ToList();

    /// <summary>服（組）ごと・軸ごとの、出す段と由来（defaulted）</summary>
    /// <param name="notes">段が効かず既定に落ちた理由（しずかに変えない）</param>
    public static List<(Axis Axis, Step Step, bool Defaulted)> Resolve(
        IReadOnlyList<string> garments, IReadOnlyDictionary<string, string>? selection, List<string>? notes = null)
    {
        // Rows come in the order of garments, then each garment's axes in JSON order.
        var list = new List<(Axis, Step, bool)>();
        foreach (var g in garments)
            foreach (var ax in AxesOf(g))
            {
                // Example: ["shirt","coat"] uses shirt's defaultLayered when it has one, while
                // ["shirt"] alone always uses default.
                var def = DefaultStep(ax, garments);
                var id = def;
                // An axis missing from selection, or a selection equal to the default, gives the
                // default and no note.
                if (selection != null && selection.TryGetValue(ax.FullId, out var want) && want != def)
                {
                    // An unknown step and a step the outfit disallows both fall back to the
                    // default, each with its own note; the default itself is used even if the
                    // outfit list omits it.
                    if (ax.Find(want) == null)
                        notes?.Add($"{ax.FullId} に段「{want}」が無い（既定 {def}）");
                    else if (!AllowedSteps(ax, garments).Contains(want))
                        notes?.Add($"{string.Join("+", garments)} では {ax.FullId}={want} を選べない（既定 {def}）");
                    else id = want;
                }
                // Safe to dereference: id is either a default checked in Parse or a want that Find
                // just found.
                list.Add((ax, ax.Find(id)!, id == def));
            }
        return list;
    }

    /// <summary>服ごとの上書き（軸の key に書く値そのまま）。既定の軸は書かない</summary>
    public static Dictionary<string, JsonElement>? OverridesFor(
        string garment, IReadOnlyList<string> garments, IReadOnlyDictionary<string, string>? selection)
    {
        // Stays null when every axis of this garment is at its default.
        Dictionary<string, JsonElement>? o = null;
        // Resolve covers the whole outfit, because defaults and allowed steps depend on it; this
        // keeps only rows for one garment, so a garment not in garments yields null.
        foreach (var r in Resolve(garments, selection).Where(r => r.Axis.Garment == garment && !r.Defaulted))
            (o ??= new(StringComparer.Ordinal))[r.Axis.Key] = r.Step.Value;
        // Two axes of one garment sharing a Key would leave only the later value.
        return o;
    }

    /// <summary>表示名に付く id（既定の軸は付けない）</summary>
    public static string Tag(IReadOnlyList<string> garments, IReadOnlyDictionary<string, string>? selection) =>
        string.Join("_", Resolve(garments, selection).Where(r => !r.Defaulted).Select(r => r.Axis.FullId + "-" + r.Step.Id));

    /// <summary>見た目表の列の説明</summary>
    public static string Describe(IReadOnlyList<string> garments, IReadOnlyDictionary<string, string>? selection) =>
        string.Join("・", Resolve(garments, selection).Select(r =>
            $"{r.Axis.FullId} {r.Step.Id}（{r.Step.Value.GetRawText()}{r.Axis.Unit}）{(r.Defaulted ? "" : "★")}"));

    /// <summary>置ける段の組み合わせをすべて並べる（軸ごとに既定の段を先に）</summary>
    public static List<Dictionary<string, string>> Enumerate(IReadOnlyList<string> garments)
    {
        // Axis order follows garments, so with no axes the single empty selection below is
        // returned.
        var axes = garments.SelectMany(AxesOf).ToList();
        // Seeded with one empty map so the first axis multiplies one row.
        var sels = new List<Dictionary<string, string>> { new(StringComparer.Ordinal) };
        foreach (var ax in axes)
        {
            var allowed = AllowedSteps(ax, garments);
            var def = DefaultStep(ax, garments);
            // 既定を先にする
            var ordered = allowed.Contains(def) ? allowed.OrderBy(id => id == def ? 0 : 1).ToList() : allowed.ToList();
            // Cross product: axes with 3 and 2 allowed steps give 3×2 = 6 maps, each listing every
            // axis; when all defaults are allowed, the first map is all defaults.
            sels = sels.SelectMany(sel => ordered.Select(id => new Dictionary<string, string>(sel, StringComparer.Ordinal)
                { [ax.FullId] = id })).ToList();
        }
        return sels;
    }

    /// <summary>シーンの garment_steps。null はレシピの既定</summary>
    public static Dictionary<string, string>? ParseScene(JsonElement appearance)
    {
        // A missing or non-object garment_steps returns null, but an empty object returns an empty
        // map.
        if (appearance.ValueKind != JsonValueKind.Object || !appearance.TryGetProperty("garment_steps", out var gs)
            || gs.ValueKind != JsonValueKind.Object) return null;
        var dict = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var g in gs.EnumerateObject())
        {
            // Each garment entry must itself be an object of axis id → step id.
            if (g.Value.ValueKind != JsonValueKind.Object)
                throw new FormatException($"garment_steps の「{g.Name}」は {{\"軸\": \"段\"}} で書く");
            // Keys are garment.axis, the same form as Axis.FullId; GetString returns null only for
            // JSON null, which is rejected here, and throws on other non-string values.
            foreach (var a in g.Value.EnumerateObject())
                dict[$"{g.Name}.{a.Name}"] = a.Value.GetString() ?? throw new FormatException($"garment_steps の {g.Name}.{a.Name} は段の id（文字列）");
        }
        return dict;
    }

    /// <summary>シーンに書く形。既定の軸は書かない。既定なら何も書かない</summary>
    public static JsonObject? ToScene(IReadOnlyList<string> garments, IReadOnlyDictionary<string, string>? selection)
    {
        // Null when every axis is at its default, so nothing is written to the scene.
        JsonObject? o = null;
        foreach (var r in Resolve(garments, selection).Where(r => !r.Defaulted))
        {
            o ??= new JsonObject();
            // The per-garment object is created the first time that garment has a non-default
            // axis.
            if (o[r.Axis.Garment] is not JsonObject sub)
                o[r.Axis.Garment] = sub = new JsonObject();
            // Written as garment → axis id → step id, the shape ParseScene reads back into FullId
            // keys.
            sub[r.Axis.Id] = r.Step.Id;
        }
        return o;
    }

    /// <summary>1段。value は上書きに書く値そのまま</summary>
    public sealed record Step(string Id, string Label, JsonElement Value);

    /// <summary>1つの軸。Key は上書きの軸名（shoulder_width 等）</summary>
    public sealed record Axis(string Garment, string Id, string Label, string Key, string Unit,
        IReadOnlyList<Step> Steps, string Default, string? DefaultLayered)
    {
        /// <summary>
        /// This "garment.axis" form is the key in selections, in outfit step lists and in
        /// ParseScene output.
        /// </summary>
        public string FullId => $"{Garment}.{Id}";
        /// <summary>
        /// Matches ids exactly and returns null when none matches.
        /// </summary>
        public Step? Find(string id) => Steps.FirstOrDefault(s => s.Id == id);
    }

    /// <summary>組の行。置ける段は組ごと（軸の FullId → 段の id）</summary>
    public sealed record Outfit(IReadOnlyList<string> Garments, IReadOnlyDictionary<string, IReadOnlyList<string>> AllowedSteps)
    {
        /// <summary>
        /// Same "+" join used in Parse errors and Resolve notes.
        /// </summary>
        public string Name => string.Join("+", Garments);
    }

    /// <summary>garments / outfits の表。JSON の並びをそのままにする</summary>
    public sealed record Table(IReadOnlyDictionary<string, IReadOnlyList<Axis>> Axes,
        IReadOnlyList<Outfit> Outfits);
}
