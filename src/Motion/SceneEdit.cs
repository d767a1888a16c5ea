/*
 * Each public edit parses the scene text into a fresh mutable node tree, changes one actor's track
 * array there, and returns it through Done, or returns a refusal and leaves the input text
 * untouched. Edits aimed at an existing entry first pass through Open, which checks the actor,
 * track and index. Placements build a new entry and let Insert choose its slot by resolved time. A
 * time resolves from a plain number, or from a marker's time in ScenePlayer.Parse(...).Markers
 * plus "offset_s". Entries whose time cannot be resolved ride along with the entry before them
 * when Insert and Reorder keep a track in time order.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorroRia.Motion;

/// <summary>場面の JSON の動きを直す道具。場所や段はここで決める</summary>
public static class SceneEdit
{
    /// <summary>
    /// Track keys that PlaceMotion and PlaceExpr write to; Remove also refuses to empty BodyTrack.
    /// </summary>
    public const string BodyTrack = "full_body";
    public const string FaceTrack = "face";

    /// <summary>元が無い表情（口を開く）は置けない</summary>
    public static readonly string[] PlaceableExprs = { "smile", "surprise", "angry", "eyesClosed" };
    /// <summary>置ける動きの細かさ</summary>
    public static readonly string[] MotionParamKeys = { "speed", "intensity", "repeat", "side" };
    /// <summary>置ける表情の細かさ</summary>
    public static readonly string[] ExprParamKeys = { "weight", "duration_s" };

    /// <summary>置いたときにそえる強さ・時間の既定</summary>
    public const double DefaultExprWeight = 0.5;
    /// <summary>
    /// PlaceExpr rounds both defaults to three decimals before writing them.
    /// </summary>
    public const double DefaultExprSeconds = 2.0;

    /// <summary>一覧に出す分類の順</summary>
    public static readonly string[] CategoryOrder = { "wait", "greeting", "explain", "reaction" };
    /// <summary>
    /// Display labels keyed by the same category names that CategoryOrder sorts.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> CategoryDisplay =
        new Dictionary<string, string>
        {
            ["wait"] = "待機",
            ["greeting"] = "あいさつ",
            ["explain"] = "説明",
            ["reaction"] = "感情・相づち",
        };

    /// <summary>
    /// Includes mouthOpen, which PlaceableExprs leaves out, so it has a label but placing it is
    /// refused.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> ExprDisplay =
        new Dictionary<string, string>
        {
            ["smile"] = "笑顔",
            ["surprise"] = "驚いた顔",
            ["angry"] = "怒った顔",
            ["eyesClosed"] = "目を閉じる",
            ["mouthOpen"] = "口を開く",
        };

    /// <summary>
    /// Covers more track keys than the two this class places on.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> TrackDisplay =
        new Dictionary<string, string>
        {
            ["full_body"] = "全身",
            ["face"] = "表情",
            ["head"] = "首から上",
            ["right_arm"] = "右腕",
            ["left_arm"] = "左腕",
            ["right_hand"] = "右手",
            ["left_hand"] = "左手",
            ["upper_body"] = "上半身",
            ["lower_body"] = "下半身",
        };

    /// <summary>字下げして書き、字は逃がさずにそのまま書く</summary>
    private static readonly JsonSerializerOptions WriteOptions = new()
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>1 足の時刻。絶対時刻か、文の目印からのずれ</summary>
    public sealed record Time(double? Seconds, string? Marker, double Offset)
    {
        /// <summary>
        /// An absolute time carries no marker, and its offset is ignored.
        /// </summary>
        public static Time Abs(double s) => new(s, null, 0);
        /// <summary>
        /// A marker time has no seconds; AtNode writes its offset only when it is nonzero.
        /// </summary>
        public static Time Of(string marker, double offset = 0) => new(null, marker, offset);

        /// <summary>
        /// Abs(1.25) prints "1.25 秒"; Of("m", -0.5) prints "m -0.5 秒"; a zero offset prints the
        /// marker alone.
        /// </summary>
        public override string ToString()
            => Seconds is { } s ? $"{s:0.###} 秒"
                : Marker + (Offset != 0 ? $" {Offset:+0.###;-0.###} 秒" : "");
    }

    /// <summary>直し方の結果。直した JSON か、断った理由</summary>
    public sealed record Result(string? Json, string? Refusal)
    {
        /// <summary>
        /// No always leaves Json null, so Ok is false exactly for refusals.
        /// </summary>
        public bool Ok => Json is not null;
        public static Result No(string why) => new(null, why);
    }

    // ---- 読む ---------------------------------------------------------

    /// <summary>人・段の足の時刻を並びのまま（決まらないものは null）</summary>
    public static List<double?> EntryTimes(string json, int actor, string track)
        => ReadTimes(Parse(json), actor, track);

    /// <summary>置ける動き。分類と英語の表示名があるものだけ、分類の順に</summary>
    public static IReadOnlyList<MotionLibrary.Info> Placeable(IReadOnlyList<MotionLibrary.Info> library)
        => library
            .Where(i => i.Category != null
                     && (i.Display?.ContainsKey("en") ?? false))
            .OrderBy(i => Array.IndexOf(CategoryOrder, i.Category))
            .ThenBy(i => i.Name, StringComparer.Ordinal)
            .ToList();

    /// <summary>置く（意味が合わないときは、何と合わないか答えて置かない）</summary>
    public static Result PlaceMotion(string json, int actor, string motion, Time at,
        IReadOnlyList<MotionLibrary.Info> library,
        IReadOnlyDictionary<string, JsonNode>? args = null)
    {
        // A motion missing from the library, or lacking a category or English display name, is
        // refused here.
        if (Placeable(library).All(i => i.Name != motion))
            return Result.No($"「{motion}」は置ける動きの一覧に無い");
        // The entry is built locally, so a later refusal over a bad argument leaves nothing
        // behind.
        JsonObject node = new() { ["motion"] = motion, ["at"] = AtNode(at) };
        if (args != null)
            foreach ((string key, JsonNode? value) in args)
            {
                // One unknown key refuses the whole placement, whatever keys came before it.
                if (Array.IndexOf(MotionParamKeys, key) < 0)
                    return Result.No($"動きの引数「{key}」は無い（{string.Join("・", MotionParamKeys)}）");
                // Null values are skipped; others are deep-cloned because a JsonNode can belong to
                // only one parent.
                if (value != null) node[key] = value.DeepClone();
            }
        return Insert(json, actor, BodyTrack, node, at);
    }

    /// <summary>置く表情。置いたときにそえる強さ・時間（weight・duration_s）もつける</summary>
    public static Result PlaceExpr(string json, int actor, string expr, Time at,
        IReadOnlyCollection<string> knownExprs,
        double weight = DefaultExprWeight, double duration = DefaultExprSeconds)
    {
        // The expression must be in the fixed list and also in the caller's knownExprs.
        if (Array.IndexOf(PlaceableExprs, expr) < 0 || !knownExprs.Contains(expr))
            return Result.No($"表情「{expr}」は置ける表情の一覧に無い");
        // Weight and duration are rounded to three decimals, so 0.12345 is written as 0.123.
        JsonObject node = new()
        {
            ["expr"] = expr,
            ["at"] = AtNode(at),
            ["weight"] = Round(weight),
            ["duration_s"] = Round(duration),
        };
        return Insert(json, actor, FaceTrack, node, at);
    }

    /// <summary>取る（全身の段の最後の 1 つは取れない — 置き換える）</summary>
    public static Result Remove(string json, int actor, string track, int index)
    {
        if (!Open(json, actor, track, index, out JsonObject root, out JsonArray items, out string why))
            return Result.No(why);
        // A full_body track always keeps at least one entry; Replace is the way to change it.
        if (track == BodyTrack && items.Count == 1)
            return Result.No("全身の段の最後の 1 つは消せない（入れ替える）");
        items.RemoveAt(index);
        // An emptied track loses its key, so a later Open on it reports the track as missing,
        // while Insert recreates it.
        if (items.Count == 0)
            root["actors"]![actor]!["tracks"]!.AsObject().Remove(track);
        return Done(root);
    }

    /// <summary>置いた足の時刻を残して別の動きにする。新しい動きが取らない引数は外す</summary>
    public static Result Replace(string json, int actor, string track, int index, string name,
        IReadOnlyList<MotionLibrary.Info> library, IReadOnlyCollection<string> knownExprs)
    {
        if (!Open(json, actor, track, index, out JsonObject root, out JsonArray items, out string why))
            return Result.No(why);
        // Whether the entry is an expression or a motion depends on its "expr" key, not on the
        // track name.
        JsonObject entry = items[index]!.AsObject();
        if (entry.ContainsKey("expr"))
        {
            if (Array.IndexOf(PlaceableExprs, name) < 0 || !knownExprs.Contains(name))
                return Result.No($"表情「{name}」は置ける表情の一覧に無い");
            entry["expr"] = name;
            return Done(root);
        }
        MotionLibrary.Info? info = Placeable(library).FirstOrDefault(i => i.Name == name);
        if (info == null)
            return Result.No($"「{name}」は置ける動きの一覧に無い");
        entry["motion"] = name;
        // Parameters the new motion does not declare are stripped, so none are left over from the
        // old motion.
        if (info.Params?.Speed == null) entry.Remove("speed");
        if (info.Params?.Intensity == null) entry.Remove("intensity");
        // Only a numeric repeat is removed; a repeat value of another kind stays.
        if (info.Params?.RepeatMax == null
            && entry["repeat"] is JsonValue r && r.TryGetValue(out double _))
            entry.Remove("repeat");
        // side stays only when the new motion's Side has Mirror set to true.
        if (info.Side is not { Mirror: true }) entry.Remove("side");
        return Done(root);
    }

    /// <summary>置いた足をずらす</summary>
    public static Result Shift(string json, int actor, string track, int index, double delta)
    {
        if (!Open(json, actor, track, index, out JsonObject root, out JsonArray items, out string why))
            return Result.No(why);
        JsonObject entry = items[index]!.AsObject();
        switch (entry["at"])
        {
            case JsonValue t when t.TryGetValue(out double s):
                // The tolerance allows landing on exactly 0: for s=1.0, a delta of -1.0 is
                // accepted, but -1.2 is refused.
                if (s + delta < -1e-9)
                    return Result.No(
                        $"{s:0.###} 秒より前にはずらせない（0 秒より前になる）");
                entry["at"] = Round(s + delta);
                break;
            case JsonObject a when a.ContainsKey("marker"):
                // A missing offset counts as 0; for an offset of 0.5 and a delta of -0.5, the
                // result is 0, so the key is removed, the same way AtNode writes it.
                double o = ((a["offset_s"] as JsonValue)?.TryGetValue(out double v) ?? false ? v : 0) + delta;
                if (a["marker"]?.GetValue<string>() is { } mk
                    && ScenePlayer.Parse(json).Markers.TryGetValue(mk, out double mb)
                    && mb + o < -1e-9)
                    return Result.No($"{mb + o:0.##} 秒（0 秒より前）にはずらせない");
                if (Math.Abs(o = Round(o)) < 1e-9)
                    a.Remove("offset_s");
                else
                    a["offset_s"] = o;
                break;
            case JsonObject a when a.ContainsKey("after"):
                // An "after" time depends on the previous entry, so there is no value here to
                // shift.
                return Result.No("「前が終わったら」の項目はずらせない（前の項目をずらす）");
            default:
                return Result.No("この項目の時刻の書き方はずらせない");
        }

        // Times are resolved again after the change, and Reorder moves the shifted entry back into
        // time order.
        List<double?> times = ReadTimes(root, actor, track);
        Reorder(items, times);
        return Done(root);
    }

    /// <summary>足の量を決める項目の値を直す（null ならその項目を取る）</summary>
    public static Result SetParam(string json, int actor, string track, int index,
        string key, JsonNode? value)
    {
        if (!Open(json, actor, track, index, out JsonObject root, out JsonArray items, out string why))
            return Result.No(why);
        JsonObject node = items[index]!.AsObject();
        // The allowed keys follow the entry kind: weight and duration_s for expressions, the
        // motion keys otherwise.
        string[] keys = node.ContainsKey("expr") ? ExprParamKeys : MotionParamKeys;
        if (Array.IndexOf(keys, key) < 0)
            return Result.No($"引数「{key}」は無い（{string.Join("・", keys)}）");
        if (value == null) node.Remove(key);
        else node[key] = value is JsonValue v && v.TryGetValue(out double d) ? Round(d) : value.DeepClone();
        return Done(root);
    }

    /// <summary>動きか表情の段から、その名の nth 番目の足を探す（目印があれば、その目印の足だけ）。無ければ -1</summary>
    public static int Find(string json, int actor, string track, string name,
        string? marker = null, int nth = 0)
    {
        // A missing track answers -1 instead of giving a refusal.
        if (Parse(json)["actors"]?[actor]?["tracks"]?[track] is not JsonArray list)
            return -1;
        int seen = 0;
        for (int i = 0; i < list.Count; i++)
        {
            JsonObject entry = list[i]!.AsObject();
            // An entry's name comes from "motion", or from "expr" when there is no motion.
            string? entryName = entry["motion"]?.GetValue<string>() ?? entry["expr"]?.GetValue<string>();
            if (entryName != name)
                continue;
            // With a marker given, entries at absolute times never match.
            if (marker != null && (entry["at"] as JsonObject)?["marker"]?.GetValue<string>() != marker)
                continue;
            // nth counts matches from 0, so nth=1 returns the index of the second match.
            if (seen++ == nth)
                return i;
        }
        return -1;
    }

    // ---- 中 -----------------------------------------------------------

    private static JsonObject Parse(string json)
        => JsonNode.Parse(json, documentOptions: new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true })!
            .AsObject();

    /// <summary>
    /// The output is indented, keeps Japanese text unescaped, and ends with a newline.
    /// </summary>
    private static Result Done(JsonObject root)
        => new(root.ToJsonString(WriteOptions) + "\n", null);

    /// <summary>
    /// Midpoints round away from zero: 2.0625 becomes 2.063.
    /// </summary>
    private static double Round(double x)
        => Math.Round(x, 3, MidpointRounding.AwayFromZero);

    private static JsonNode? AtNode(Time at)
    {
        if (at.Seconds is { } s)
            return JsonValue.Create(Round(s));
        JsonObject o = new() { ["marker"] = at.Marker };
        if (Math.Abs(at.Offset) > 1e-9) o["offset_s"] = Round(at.Offset);
        return o;
    }

    /// <summary>
    /// Every call parses a fresh tree; the out values are assigned even on failure, and messages
    /// count actors and entries from 1.
    /// </summary>
    private static bool Open(string json, int actor, string track, int index,
        out JsonObject root, out JsonArray items, out string why)
    {
        root = Parse(json);
        items = null!;
        why = "";
        if (root["actors"] is not JsonArray actors || actor < 0 || actor >= actors.Count)
        { why = $"{actor + 1} 人目はいない"; return false; }
        if (actors[actor]?["tracks"]?[track] is not JsonArray list)
        { why = $"段「{track}」は無い"; return false; }
        if (index < 0 || index >= list.Count)
        { why = $"段「{track}」に {index + 1} 番目は無い"; return false; }
        items = list;
        return true;
    }

    /// <summary>時刻の順に足を差し込む</summary>
    private static Result Insert(string json, int actor, string track, JsonObject entry, Time at)
    {
        JsonObject root = Parse(json);
        if (root["actors"] is not JsonArray actors || actor < 0 || actor >= actors.Count)
            return Result.No($"{actor + 1} 人目はいない");
        // Marker times are read once from the original text and passed to ReadTimes, so they are
        // not parsed a second time.
        IReadOnlyDictionary<string, double> markers = ScenePlayer.Parse(json).Markers;
        double sec;
        if (at.Seconds is { } s)
            sec = s;
        else if (at.Marker is { } m && markers.TryGetValue(m, out double base_))
            sec = base_ + at.Offset;
        else
            return Result.No($"文の目印「{at.Marker}」はこの場面に無い");
        // Markers with negative offsets can resolve before 0, and such a time is refused here.
        if (sec < -1e-9) return Result.No($"{sec:0.##} 秒（0 秒より前）には置けない");

        // actors[actor] の tracks[track] —— 無ければ足す
        JsonObject actorObj = actors[actor]!.AsObject();
        // A missing tracks object or track array is created, so a first placement needs no empty
        // track to exist beforehand.
        if (actorObj["tracks"] is not JsonObject tracks)
            actorObj["tracks"] = tracks = [];
        if (tracks[track] is not JsonArray list)
            tracks[track] = list = [];
        // The slot goes after the last entry timed at or before sec, so an equal time goes after
        // existing ones. An unresolved entry right at the current slot also moves it on, so it
        // stays with its predecessor. For times [0, null, 3] and sec=1, k becomes 1, then 2, and
        // the new entry goes at index 2.
        List<double?> times = ReadTimes(root, actor, track, markers);
        int k = 0;
        for (int i = 0; i < list.Count; i++)
            if ((!times[i].HasValue && i > 0 && i == k)
                 || (times[i] is { } t && t <= sec + 1e-9))
                k = i + 1;
        list.Insert(k, entry);
        return Done(root);
    }

    private static List<double?> ReadTimes(JsonObject root, int actor, string track,
        IReadOnlyDictionary<string, double>? markers = null)
    {
        // Without supplied markers, the tree is serialised again so ScenePlayer can read marker
        // times from it.
        markers ??= ScenePlayer.Parse(root.ToJsonString()).Markers;
        List<double?> times = [];
        if (root["actors"]?[actor]?["tracks"]?[track] is not JsonArray arr)
            return times;
        // An entry gets null when its "at" is neither a number nor a known marker, including
        // "after" objects.
        foreach (JsonNode? e in arr)
            times.Add(e?["at"] is JsonValue tv && tv.TryGetValue(out double s) ? s
                : e?["at"] is JsonObject ao && ao["marker"]?.GetValue<string>() is { } m
                   && markers.TryGetValue(m, out double b)
                    ? b + ((ao["offset_s"] as JsonValue)?.TryGetValue(out double off) is true ? off : 0)
                : null);
        return times;
    }

    /// <summary>
    /// Each resolved entry starts a group that also holds the unresolved entries after it. Leading
    /// unresolved entries get negative infinity, so they stay first. The original index breaks
    /// ties, so the sort is stable. Times [2, null, 1] give the order c, a, b.
    /// </summary>
    private static void Reorder(JsonArray items, List<double?> times)
    {
        List<(double Key, int Index, List<JsonNode?> Nodes)> keep =
        [];   // 並びは安定に（同じ時刻の足は並びのまま）
        for (int i = 0; i < items.Count; i++)
            if (!times[i].HasValue && keep.Count > 0)
                keep[^1].Nodes.Add(items[i]);                 // 時刻の決まらない足は前の足につける
            else
                keep.Add((times[i] ?? double.NegativeInfinity, i, [items[i]]));
        List<JsonNode?> order = keep
            .OrderBy(g => g.Key).ThenBy(g => g.Index).SelectMany(g => g.Nodes).ToList();
        // When nothing moves, the array is left as it is.
        if (order.Select((n, i) => ReferenceEquals(n, items[i])).All(x => x))
            return;
        // Clear detaches every node first, so each one can be added back without a parent
        // conflict.
        items.Clear();
        foreach (JsonNode? n in order) items.Add(n);
    }
}
