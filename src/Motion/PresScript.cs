/*
 * Checks an AI-written talk script and turns it into a scene by cloning a base scene and filling
 * in its slides, actor tracks, gaze, camera cuts, speech audio and length. LoadAnswer pulls the
 * script JSON out of raw answer text, using ReadJsonc to strip comments and trailing commas.
 * ReadBundledBaseAsync and LoadSetInfoAsync supply the base scene and the set's props and items,
 * reading user data before the app package. Convert checks every slide and line and collects
 * problems, which block output, and notes, which are only hints. It builds the scene only when the
 * problem list is empty. The Py* helpers format values for these messages, and all shared state is
 * static read-only tables.
 */
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Numerics;
using NorroRia.Storage;
using Microsoft.Maui.Storage;

namespace NorroRia.Motion;

// LLM の台本（第 3 版）→ 場面 JSON の変換役。llm/pres_script.py の移植で、Python を入れずに動く / LLM 脚本（第 3 版）→ 场景 JSON 变换器。llm/pres_script.py 的移植，可不装 Python 直接运行。
public static class PresScript
{
    public const string Schema = "atoi-script-3";    // LLM の出力（台本 script）の JSON の規格名 / LLM 输出（台本 script）JSON 的模式名
    /// <summary>アプリが表示する台本（スライド PDF）をシーンに入れる場所。シーン相対。</summary>
    public const string PdfInScene = "slides/deck.pdf";
    /// <summary>規格どおりのひな形（演者と LLM シーンのカメラ）。アプリに同梱する。</summary>
    public const string BasePackagePath = "scripts/pres_base.scene.json";

    /// <summary>
    /// More slides than this is a problem, so no scene is produced.
    /// </summary>
    const int MaxSlides = 30;

    /// <summary>
    /// Default gap before a line that has no pause_s: 0.5 s if the line flips a slide, else 0.25 s.
    /// The first line of a segment never gets one.
    /// </summary>
    const double DefaultPauseS = 0.25;
    const double DefaultPauseSlideS = 0.5;
    /// <summary>
    /// Offset of a slide event from its line marker for pages after 1, so the flip lands 0.3 s
    /// before the line starts.
    /// </summary>
    const double FlipOffsetS = -0.3;            // 印は行の入りに置く / 标记放在行开头
    /// <summary>
    /// A gaze "screen" line without point looks at GlanceSelf for this long, then returns to the
    /// camera; both moves blend over GlanceBlendS.
    /// </summary>
    const double GlanceS = 1.6;                 // 後ろ振りの長さ / 回头的长度
    const double GlanceStrength = 0.9;          // ひな形の出より強く / 比模板的出场更强
    const double GlanceBlendS = 0.35;
    /// <summary>
    /// Also the default gaze_delay_s, so a gaze change starts 0.2 s before the line.
    /// </summary>
    const double CameraLeadS = -0.2;            // カメラは行の入りより前に動く / 相机在行开头之前移动
    const int MinCharsForScreen = 16;           // これより短い行は指す・見る間に次の行が来る / 比这更短的行在指向・注视期间下一行就来了
    /// <summary>
    /// Lines longer than this many code points only get a note.
    /// </summary>
    const int LongLine = 45;

    /// <summary>
    /// Scene length runs this far past the last audio or video end when no closing full-slide shot
    /// is added.
    /// </summary>
    const double TailS = 0.8;                                // 最後の台詞の後にここまで残す / 最后一句话后保留到这里
    /// <summary>
    /// Closing slide_full cut comes 0.3 s after the last line ends and moves over EndMoveS; the
    /// scene then holds EndHoldS after the audio.
    /// </summary>
    const double EndFullAfterS = 0.3;
    const double EndHoldS = 4.3;
    const double EndMoveS = 1.2;
    /// <summary>
    /// Allowed values for gesture, gaze and shot. "none" passes the check but adds no motion.
    /// </summary>
    static readonly string[] GestureIds = ["gesture_open", "point_chest", "touch_hair", "nod", "none"];
    static readonly string[] HandGestures = ["gesture_open", "point_chest", "touch_hair"];    // 手を動かす振り（頭ではない） / 移动手的动作（非头部）
    static readonly string[] Gazes = ["camera", "screen", "down", "far"];
    static readonly string[] Shots = ["wide", "close", "slide_full"];

    /// <summary>
    /// A line with other keys is reported, but its remaining fields are still checked.
    /// </summary>
    static readonly HashSet<string> LineKeys = new(StringComparer.Ordinal)
    {
        "text", "pause_s", "gesture", "gesture_delay_s", "gaze", "gaze_delay_s",
        "slide", "wait", "point", "shot",
    };
    static readonly HashSet<string> ScriptKeys = new(StringComparer.Ordinal)
    {
        "schema", "title", "slides", "lines",
    };

    // gaze の down・far で見る先（演者からの位置） / gaze 的 down・far 注视的位置（相对演员）
    static readonly Dictionary<string, double[]> GazeSelf = new(StringComparer.Ordinal)
    {
        ["down"] = [0.0, 0.3, 1.0],
        ["far"] = [1.5, 1.9, 2.0],
    };
    /// <summary>
    /// Offsets from the anchor (the slide marker on a flip line, else the line marker). The point
    /// pose starts at Hold and returns to idle at Retreat, and gaze goes to the screen at Look and
    /// leaves at Let.
    /// </summary>
    static readonly (double Hold, double Retreat) PointAfterFlip = (0.4, 2.2);
    static readonly (double Hold, double Retreat) PointInLine = (0.1, 1.9);
    static readonly (double Look, double Let) PointGazeAfterFlip = (0.1, 1.8);
    static readonly (double Look, double Let) PointGazeInLine = (0.0, 1.7);

    /// <summary>
    /// Self-relative glance target for gaze "screen"; its x is negated when the pointing side is
    /// "left".
    /// </summary>
    static readonly double[] GlanceSelf = [1.0, 1.45, 0.25];
    // 音声合成が読み違えやすい文字（行の注意の対象）/ 语音合成容易读错的字符（行警告对象）
    static readonly Regex NoteChars = new(
        @"[A-Za-zＡ-Ｚａ-ｚ0-9０-９()（）「」『』…〜~%＆&/＠@#＃]", RegexOptions.CultureInvariant);

    static readonly string[] VideoExts = [".mp4", ".mov", ".m4v"];
    /// <summary>
    /// Same depth limit; StrictDoc parses extracted candidates and PlainDoc parses ReadJsonc
    /// output.
    /// </summary>
    static readonly JsonDocumentOptions StrictDoc = new() { MaxDepth = 256 };
    static readonly JsonDocumentOptions PlainDoc = new() { MaxDepth = 256 };

    /// <summary>
    /// A video must be longer than 0 and at most this many seconds.
    /// </summary>
    const int MaxVideoS = 300;
    /// <summary>
    /// A slide video starts this long after the end of the line that flips to it.
    /// </summary>
    const double VideoAfterLineS = 0.5;
    const double AfterVideoS = 0.5;      // clamp 最短値と一致 / 与 clamp 最短值一致

    /// <summary>動画フォルダ名。アプリが slides/<n>/videos/<file> へ取り込む / 视频文件夹名。应用会导入到 slides/<n>/videos/<file></summary>
    public const string VideoDir = "videos";

    /// <summary>取り出した結果</summary>
    public sealed record Answer(JsonNode? Script, string? How, string? Error);
    /// <summary>セットの材料。アプリが読んで渡す</summary>
    public sealed record SetInfo(
        string Id,
        IReadOnlyList<KeyValuePair<string, JsonObject>> Props,      // 置き方の順。prop の id はキー名 / 置放顺序。prop 的 id 是键名
        IReadOnlyDictionary<string, JsonObject> Items);
    /// <summary>
    /// Scene is null whenever Problems is non-empty; Notes never block the scene.
    /// </summary>
    public sealed record Result(JsonObject? Scene, IReadOnlyList<string> Problems, IReadOnlyList<string> Notes);

    /// <summary>LLM の答えから台本 JSON を取り出す（全体 → ```json の囲み → 最初の { から最後の } の順で試す）/ 从 LLM 回答中取出剧本 JSON（依次尝试全体 → ```json 代码块 → 第一个 { 到最后一个 }）</summary>
    public static Answer LoadAnswer(string text, string fileName = "<台本>")
    {
        // The BOM is dropped first, or the whole-text parse would fail on it.
        if (text.Length > 0 && text[0] == '\uFEFF') text = text[1..];   // BOM / BOM
        // Whole text is tried first as JSONC; only these exception types fall through to
        // extraction. Text that parses but is not an object returns at once with CheckJsonRoot's
        // error.
        try { return CheckJsonRoot(ReadJsonc(text)); } catch (Exception e) when (e is JsonException or FormatException or ArgumentException or InvalidOperationException) { }

        var candidates = new List<string>();
        // Fenced blocks count only if they contain the text "schema". The lazy match with
        // Singleline takes each block up to its next fence.
        foreach (Match m in Regex.Matches(text, "```(?:json|jsonc)?\\s*\\n(.*?)```", RegexOptions.Singleline))
            if (m.Groups[1].Value.Contains("\"schema\"", StringComparison.Ordinal)) candidates.Add(m.Groups[1].Value);
        // The span from the first { to the last } is tried last. If the last } comes before the
        // first {, the candidate is empty and fails to parse.
        var i = text.IndexOf('{');
        var j = text.LastIndexOf('}');
        if (i >= 0 && j >= 0) candidates.Add(j + 1 > i ? text[i..(j + 1)] : "");
        foreach (var cand in candidates)
        {
            try
            {
                // Candidates only lose trailing commas, not comments, and the first that parses
                // wins.
                var node = JsonNode.Parse(StripTrailingCommas(cand), null, StrictDoc);
                return CheckJsonRoot(node, "AI の答えの中の JSON を取り出した（前後の文は捨てた）");
            }
            catch (Exception e) when (e is JsonException or ArgumentException or InvalidOperationException) { }
        }
        return new Answer(null, null, $"中止: {fileName} から台本の JSON を取り出せない（JSON の形が壊れている）");
    }

    /// <summary>
    /// Drops a comma that has only whitespace before a closing bracket, e.g. "[1, 2, ]" becomes
    /// "[1, 2 ]".
    /// </summary>
    static string StripTrailingCommas(string s) => Regex.Replace(s, @",(\s*[}\]])", "$1");

    /// <summary>コメント（//・/* */）と末尾のカンマ付きの JSON を素の JSON 木にする。文字列の中の / と \" の意味は崩さない / 将带注释（//・/* */）和尾随逗号的 JSON 变为普通 JSON 树。不改变字符串中 / 和 \" 的意思</summary>
    public static JsonNode? ReadJsonc(string s)
    {
        var b = new StringBuilder(s.Length);
        int i = 0, n = s.Length;
        bool inStr = false;
        while (i < n)
        {
            char ch = s[i];
            if (inStr)
            {
                b.Append(ch);
                if (ch == '\\')
                {
                    // A backslash as the last character throws FormatException, which LoadAnswer
                    // catches.
                    if (i + 1 >= n) throw new FormatException("文字列の終わりの \\");
                    b.Append(s[i + 1]);           // 対にされた文字はそのまま渡す（\" を閉じる目印と見ない）/ 原样传递配对的字符（不将 \" 视为闭合标记）
                    i++;
                }
                else if (ch == '"') inStr = false;
                i++;
                continue;
            }
            if (ch == '"') { inStr = true; b.Append(ch); i++; continue; }
            // The scan jumps to the newline itself, so the newline is kept and line breaks stay as
            // they were.
            if (string.CompareOrdinal(s, i, "//", 0, 2) == 0)   // 行末まで消す（末尾の \n は残す。書式は変えない）/ 消除到行尾（保留末尾的 \n。不改变格式）
            {
                i = s.IndexOf('\n', i);
                if (i < 0) i = n;
                continue;
            }
            if (string.CompareOrdinal(s, i, "/*", 0, 2) == 0)
            {
                int close = s.IndexOf("*/", i, StringComparison.Ordinal);
                // An unclosed block comment throws instead of swallowing the rest of the text.
                if (close < 0) throw new FormatException("閉じない /*");
                i = close + 2;
                continue;
            }
            b.Append(ch);
            i++;
        }
        // Parse errors are not caught here; callers handle them.
        return JsonNode.Parse(StripTrailingCommas(b.ToString()), null, PlainDoc);
    }

    /// <summary>ひな形の set.id からセットと品目を読み、変換役へ渡す材料にする（ユーザー側＞パッケージの順）/ 根据模板的 set.id 读取组和物品，作为传给转换器的材料（用户侧＞包的顺序）</summary>
    public static async Task<(SetInfo? Info, string? Error)> LoadSetInfoAsync(JsonObject baseScene)
    {
        // set.id must be a JSON string; any other kind counts as missing.
        string? sid = baseScene["set"] is JsonObject so && so["id"] is JsonValue id && id.GetValueKind() == JsonValueKind.String
            ? id.GetValue<string>() : null;
        if (string.IsNullOrEmpty(sid))
            return (null, "中止: ひな形の場面に set.id が無い");
        // The user path is joined with Path.Combine, while the package path always uses forward
        // slashes.
        string? setText = await ReadUserOrPackageAsync(Path.Combine("sets", sid, "set.json"), $"sets/{sid}/set.json");
        if (setText == null)
            return (null, $"中止: セット「{sid}」の set.json が無い");
        var props = new List<KeyValuePair<string, JsonObject>>();
        // Props keep their set.json order, and a non-object prop value becomes an empty object.
        if ((ReadJsonc(setText) as JsonObject)?["props"] is JsonObject ps)
            foreach (var kv in ps) props.Add(new(kv.Key, kv.Value as JsonObject ?? new JsonObject()));
        // In overrides, null removes the prop. An object is merged field by field onto a copy of
        // the existing prop, or onto a new one appended at the end. For example, {"tv": {"at_m":
        // [1,0,0]}} replaces only at_m of "tv".
        if ((baseScene["set_overrides"] as JsonObject)?["props"] is JsonObject over)
            foreach (var (key, val) in over)
            {
                int at = props.FindIndex(x => x.Key == key);
                if (val == null) { if (at >= 0) props.RemoveAt(at); continue; }
                var cur = at >= 0 ? (JsonObject)props[at].Value.DeepClone() : new JsonObject();
                if (val is JsonObject vo) foreach (var (f, v) in vo) cur[f] = v?.DeepClone();   // 直書きはそのまま渡す / 直接书写原样传递
                if (at >= 0) props[at] = new(key, cur); else props.Add(new(key, cur));
            }
        // Items are keyed by the prop key, not the item id. A missing or non-object prop.json
        // gives an empty object, so a screen check on it finds nothing.
        var items = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        foreach (var (key, camel) in props)
        {
            string item = PyStr(camel["item"]);
            string? iText = await ReadUserOrPackageAsync(Path.Combine("props", item, "prop.json"), $"props/{item}/prop.json");
            items[key] = iText == null ? [] : ReadJsonc(iText) as JsonObject ?? [];
        }
        return (new SetInfo(sid, props, items), null);
    }

    // 取材：ユーザーのデータルート＞パッケージの層。なければ null / 取材：用户数据根＞包层。 没有则 null
    static async Task<string?> ReadUserOrPackageAsync(string userRel, string packagePath)
    {
        // A file under the user data root takes precedence over the packaged one.
        string userPath = Path.Combine(AppStoragePaths.DataRoot, userRel);
        if (File.Exists(userPath))
            return await File.ReadAllTextAsync(userPath);
        // Only not-found and IO failures from the package become null; other exceptions propagate.
        try
        {
            await using var s = await FileSystem.OpenAppPackageFileAsync(packagePath);
            using var r = new StreamReader(s, Encoding.UTF8);
            return await r.ReadToEndAsync();
        }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException or IOException)
        {
            return null;                                // 没有 / なし
        }
    }

    /// <summary>
    /// Unlike ReadUserOrPackageAsync, a missing packaged base is not caught here.
    /// </summary>
    public static async Task<string> ReadBundledBaseAsync()
    {
        await using var s = await FileSystem.OpenAppPackageFileAsync(BasePackagePath);
        using var r = new StreamReader(s, Encoding.UTF8);
        return await r.ReadToEndAsync();
    }

    /// <summary>
    /// Validates the script against the set and base, then builds timelines line by line. pdfPages
    /// null skips the page-count check, and videos maps a file name to its duration in seconds.
    /// Returns no scene if any problem was found.
    /// </summary>
    public static Result Convert(JsonObject script, JsonObject baseScene, SetInfo info, int? pdfPages = null, IReadOnlyDictionary<string, double>? videos = null)
    {
        var problems = new List<string>();
        var notes = new List<string>();
        // Unknown top-level keys are reported, but checking goes on so all problems come back
        // together.
        var unknown = script.Select(kv => kv.Key).Where(k => !ScriptKeys.Contains(k)).ToList();
        if (unknown.Count > 0)
            problems.Add(
                $"台本に書けない欄 {PyList(unknown)}（第 3 版は schema・title・slides・lines。動作の行 do と start は書けない）");
        var slides = script["slides"] as JsonArray;
        // A missing slides list becomes empty so the later checks still run.
        if (slides == null || slides.Count == 0) { problems.Add("slides（スライドの並び、[{\"title\": …}, …]）が無い"); slides = new JsonArray(); }
        else if (slides.Count > MaxSlides) problems.Add($"slides が {slides.Count} 枚（{MaxSlides} 枚まで）");
        var videoAudio = new Dictionary<int, (string File, double Dur, bool Audio)>();
        for (int i = 1; i <= slides.Count; i++)
        {
            // Slides are numbered from 1. A slide with the wrong shape skips its video checks.
            if (slides[i - 1] is not JsonObject sl || sl.Any(kv => kv.Key is not ("title" or "video" or "video_audio")))
            { problems.Add($"slides の {i} 枚目は {{\"title\": 文字列}} の形"); continue; }
            if (PyStrip(PyTruthy(sl["title"]) ? PyStr(sl["title"]) : "").Length == 0) notes.Add($"slides の {i} 枚目の題が空");
            if (sl.ContainsKey("video") || sl.ContainsKey("video_audio"))
            {
                // video_audio defaults to true when the key is absent.
                JsonNode? video = sl["video"], vAud = sl.ContainsKey("video_audio") ? sl["video_audio"] : true;
                if (Kind(video) != JsonValueKind.String || PyStrip(video!.GetValue<string>()).Length == 0 || video.GetValue<string>().Contains('/') || video.GetValue<string>().Contains('\\'))
                { problems.Add($"slides の {i} 枚目の video {PyRepr(video)} は動画のファイル名（フォルダを含めない）"); continue; }
                string name = video.GetValue<string>();
                // The extension is compared case-insensitively, so "A.MP4" passes.
                if (!VideoExts.Any(e => name.ToLowerInvariant().EndsWith(e, StringComparison.Ordinal)))
                { problems.Add($"slides の {i} 枚目の動画「{name}」の拡張子は {string.Join("・", VideoExts)} のどれか"); continue; }
                bool audio = true;
                // An invalid video_audio is reported, and audio stays true.
                if (!IsBool(vAud)) { problems.Add($"slides の {i} 枚目の video_audio {PyRepr(vAud)} は true か false"); }
                else audio = vAud!.GetValue<bool>();
                // Only slides that pass every video check enter videoAudio, keyed by slide number.
                // For example, "a.mp4" with 12.5 s on slide 3 gives videoAudio[3] = ("a.mp4",
                // 12.5, true).
                if (videos == null || !videos.TryGetValue(name, out double dur))
                    problems.Add($"slides の {i} 枚目の動画「{name}」のファイルが渡されていない（--video {name}=動画の道）");
                else if (!(dur > 0 && dur <= MaxVideoS))
                    problems.Add(string.Create(CultureInfo.InvariantCulture, $"slides の {i} 枚目の動画「{name}」が {dur:0.0} 秒（0 より長く {MaxVideoS} 秒まで）"));
                else { videoAudio[i] = (name, dur, audio); }
            }
        }
        // The page count is compared only when the caller gave one and slides is non-empty.
        if (pdfPages != null && slides.Count > 0 && pdfPages.Value != slides.Count)
            problems.Add($"PDF のページ数 {pdfPages.Value} と slides の枚数 {slides.Count} が違う（.pptx を直したら台本の slides も直す）");
        var lines = script["lines"] as JsonArray;
        // Missing lines is the only early return; without lines there is nothing to check.
        if (lines == null || lines.Count == 0)
        {
            problems.Add("lines（行の並び）が無い");
            return new Result(null, problems, notes);
        }
        // The screen must be exactly one prop whose item has a "screen" field; zero or several is
        // a problem.
        var names = info.Props.Where(kv => info.Items.TryGetValue(kv.Key, out var it) && it.ContainsKey("screen"))
            .Select(kv => kv.Key).ToList();
        string? screen = names.Count == 1 ? names[0] : null;
        if (screen == null) problems.Add($"セット「{info.Id}」の画面（品目に screen 欄がある物）が 1 つに決まらない（{(names.Count > 0 ? PyList(names) : "なし")}）");
        var actor = baseScene["actors"] is JsonArray acts && acts.Count > 0 ? acts[0] as JsonObject ?? [] : [];
        // The first actor of the base scene speaks, with id "a1" if it has none.
        string actorId = actor.ContainsKey("id") ? PyStr(actor["id"]) : "a1";
        string side = "left";
        var artPlace = actor["place"] as JsonObject ?? [];
        if (screen != null && artPlace["at_m"] is JsonArray aPos)
        {
            var bodyAt = info.Props.First(kv => kv.Key == screen).Value;
            // The pointing side comes from x only. With the screen at x 1.2 and the actor at 0.5,
            // side is "left"; an equal or smaller screen x gives "right". A missing screen at_m
            // counts as 0.
            side = (bodyAt.ContainsKey("at_m") ? Num(bodyAt["at_m"]![0]!) : 0) > Num(aPos[0]!) ? "left" : "right";
            JsonNode? yawN = artPlace.ContainsKey("yaw_deg") ? artPlace["yaw_deg"] : 0;
            if (!IsZeroLike(yawN)) notes.Add($"演者の向き {PyStr(yawN)}° で指す手を x の位置だけで決めた（第 1 版は向き 0° の前提）");
        }

        // Maps a gaze name to a target node: "screen" becomes the screen prop, or plain "camera"
        // when no screen was found, and "down" and "far" become actor-relative positions.
        JsonNode Target(string name) => name switch
        {
            "camera" => (JsonNode)"camera",
            "screen" => screen == null ? "camera" : new JsonObject { ["prop"] = screen },
            _ => new JsonObject { ["self_m"] = Arr(GazeSelf[name]) },
        };

        // segments starts with one "speech" segment. pendHold holds a page whose video must end
        // before the next line, which then opens a new segment.
        var speechLines = new List<JsonObject>();
        var segments = new List<(string Id, List<JsonObject> Lines, int? Hold, double Tail)> { ("speech", speechLines, null, 0.0) };
        int? pendHold = null;
        var slideList = new List<JsonObject>();
        var fullBody = new List<JsonObject>();
        var rightArm = new List<JsonObject>();
        var headBeats = new List<JsonObject>();
        var cameraCuts = new List<JsonObject>();
        var gaze = new List<JsonObject> { new() { ["at"] = 0.0, ["target"] = "camera" } };
        // flip is the last accepted slide number. curShot is the current camera shot, and prevHand
        // is the previous line's hand gesture. camFor is where gaze rests outside a point or
        // glance, and pendPoint records whether the previous line pointed.
        int flip = 0;
        string? curShot = null, prevHand = null, lastMk = null;
        string camFor = "camera";
        bool pendPoint = false, hasWait = false;
        for (int i = 1; i <= lines.Count; i++)
        {
            string where = $"{i} 行目";
            // Lines that are not objects, that hold do, or that have empty text skip the rest of
            // their checks and emit nothing.
            if (lines[i - 1] is not JsonObject ln) { problems.Add($"{where}：行は {{…}} の形"); continue; }
            if (ln.ContainsKey("do")) { problems.Add($"{where}：第 3 版は台詞の行だけ（do は書けない）"); continue; }
            var unknownKeys = ln.Select(kv => kv.Key).Where(k => !LineKeys.Contains(k)).ToList();
            if (unknownKeys.Count > 0) problems.Add($"{where}：行に書けない欄 {PyList(unknownKeys)}（書けるのは {PyList(LineKeys)}）");
            if (Kind(ln["text"]) != JsonValueKind.String || PyStrip(ln["text"]!.GetValue<string>()).Length == 0) { problems.Add($"{where}：text が空"); continue; }
            string text = PyStrip(ln["text"]!.GetValue<string>());
            int n = CodePoints(text);
            bool newSeg = false;
            // A line after a video line opens a new segment that waits for the video. Its id is
            // "speech_" plus the new count, so the first such segment is speech_2.
            if (pendHold != null) { segments.Add(($"speech_{segments.Count + 1}", new List<JsonObject>(), pendHold, AfterVideoS)); pendHold = null; newSeg = true; }
            var segLines = segments[^1].Lines;
            // Line ids count lines in all segments, so they stay unique, e.g. s5. The marker is
            // "segment/line", e.g. "speech_2/s5".
            string lineId = $"s{segments.Sum(c => c.Lines.Count) + 1}";
            string mk = $"{segments[^1].Id}/{lineId}";
            lastMk = mk;
            JsonNode? sl = ln["slide"];
            int? lineFlip = null;
            if (sl != null)
            {
                // slide must be a JSON integer (no dot or exponent) equal to flip + 1. With flip
                // 2, slide 4 is skipped ahead, 2 is a repeat and 1 goes back.
                if (!IsInt(sl, out var flipped)) { problems.Add($"{where}：slide {PyRepr(sl)} は整数（スライドの番号、1 から）"); }
                else if (flipped != flip + 1)
                {
                    string got = flipped > flip + 1 ? "飛んでいる" : flipped == flip ? "同じ番号の 2 回目" : "戻っている";
                    problems.Add($"{where}：slide {flipped.ToString(CultureInfo.InvariantCulture)} は前のめくり（{(flip != 0 ? flip.ToString(CultureInfo.InvariantCulture) : "なし")}）の次の {flip + 1} でない（{got}）");
                }
                else { flip = (int)flipped; lineFlip = flip; }
            }
            else if (i == 1) problems.Add($"{where}：最初の行は \"slide\": 1（1 枚目を出す）");
            bool? wait = null;
            if (ln["wait"] is { } wn)
            { if (!IsBool(wn)) problems.Add($"{where}：wait {PyRepr(wn)} は true か false"); else wait = wn.GetValue<bool>(); }
            // wait is accepted only on a line that flips to page 2 or later, and is otherwise
            // dropped.
            if (wait == true && (lineFlip == null || lineFlip == 1)) { problems.Add($"{where}：wait は slide の 2 枚目からの行だけ（めくる所で待つ）"); wait = null; }
            bool pointV = false;
            if (ln.TryGetPropertyValue("point", out var pv))
            { if (!IsBool(pv)) problems.Add($"{where}：point {PyRepr(pv)} は true か false"); else pointV = pv!.GetValue<bool>(); }
            JsonNode? sh = ln["shot"];
            string? shot = null;
            if (sh != null && !(Kind(sh) == JsonValueKind.String && Shots.Contains(sh.GetValue<string>())))
                problems.Add($"{where}：shot「{PyStr(sh)}」は {string.Join("・", Shots)} のどれか");
            else if (sh != null) shot = sh.GetValue<string>();
            // A line without a valid shot keeps the current shot, and "wide" before any shot is
            // set.
            string cam = shot ?? curShot ?? "wide";
            JsonNode? pz = ln["pause_s"];
            double? pause = null;
            if (pz != null && !(IsNum(pz) && Num(pz) >= 0 && Num(pz) <= 2))
                problems.Add($"{where}：pause_s {PyRepr(pz)} は 0〜2 の数");
            else if (pz != null) pause = Num(pz);
            string gv = "none";
            if (ln.TryGetPropertyValue("gesture", out var gvn))
            {
                if (Kind(gvn) != JsonValueKind.String || !GestureIds.Contains(gvn!.GetValue<string>()))
                { problems.Add($"{where}：gesture「{PyStr(gvn)}」は {string.Join("・", GestureIds)} のどれか"); }
                else { gv = gvn.GetValue<string>(); }
            }
            // The default gesture delay is 0.3 s for a nod and 0.2 s otherwise; an invalid
            // gesture_delay_s falls back to 0.2.
            double motionAfter = gv == "nod" ? 0.3 : 0.2;
            if (ln.TryGetPropertyValue("gesture_delay_s", out var gdv))
            {
                if (!(IsNum(gdv) && Num(gdv!) >= 0 && Num(gdv!) <= 1.0))
                    { problems.Add($"{where}：gesture_delay_s {PyRepr(gdv)} は 0〜1.0 の数"); motionAfter = 0.2; }
                else { motionAfter = Num(gdv!); }
            }
            JsonNode? gz = ln["gaze"];
            string? gazeFor = null;
            if (gz != null)
            {
                if (!(Kind(gz) == JsonValueKind.String && Gazes.Contains(gz.GetValue<string>()))) { problems.Add($"{where}：gaze「{PyStr(gz)}」は {string.Join("・", Gazes)} のどれか"); }
                else { gazeFor = gz.GetValue<string>(); }
            }
            double gazeAfter = CameraLeadS;
            if (ln.TryGetPropertyValue("gaze_delay_s", out var gzv))
            {
                if (!(IsNum(gzv) && Num(gzv!) >= -0.5 && Num(gzv!) <= 1.0))
                    { problems.Add($"{where}：gaze_delay_s {PyRepr(gzv)} は −0.5〜1.0 の数"); gazeAfter = CameraLeadS; }
                else { gazeAfter = Num(gzv!); }
            }
            // A point line must use the wide camera and no hand gesture, and must not follow
            // another point line.
            if (pointV)
            {
                if (HandGestures.Contains(gv)) { problems.Add($"{where}：point の行に手の振り {gv} は置けない（none か nod）"); }
                if (cam != "wide") { problems.Add($"{where}：point の行のカメラは wide（今は {cam}。画面が写っていないと指す先が見えない）"); }
                if (pendPoint) { problems.Add($"{where}：point が続く 2 行にある（指すの 1.8 秒が重なる。1 行あける）"); }
            }
            if (gazeFor == "screen" && cam == "slide_full")
                problems.Add($"{where}：slide_full（全面）の間は gaze「screen」を書けない（セットの画面が隠れる）");
            // Length is counted in code points, so a surrogate pair counts as one character.
            if ((pointV || gazeFor == "screen") && n < MinCharsForScreen)
                problems.Add($"{where}：point・gaze「screen」の行の台詞は {MinCharsForScreen} 字以上（今 {n} 字。指す・見る間に次の行が来る）");
            if (HandGestures.Contains(gv) && prevHand != null)
                problems.Add($"{where}：手の振り {gv} が前の行の {prevHand} に続く（1 行あける。同じ段で重なる）");
            var noteList = NoteChars.Matches(text).Select(m => m.Value).ToList();
            if (noteList.Count > 0) notes.Add($"{where}：台詞に英字・数字・記号がある（音声合成が読み違えるかも）：{text}");
            if (n > LongLine) notes.Add($"{where}：台詞が {n} 字（{LongLine} 字まで。2 行に分けるとめくり・指すが合わせやすい）");
            // A null lineFlip compares false, so this note applies only to lines that flip to page
            // 2 or later.
            if (lineFlip > 1 && !pointV && gazeFor != "screen" && cam != "slide_full")
                notes.Add($"{where}：{lineFlip} 枚目へめくる行で、指す（point）も画面を見る（gaze screen）も無い");
            var line = new JsonObject { ["id"] = lineId, ["actor"] = actorId, ["text"] = text };
            // The first line of a post-video segment gets no pause_s. Its pause sets the segment's
            // offset after video_end instead, at least AfterVideoS: pause 0.2 gives 0.5, pause 1.0
            // gives 1.0. The tuple is a copy, so it is written back.
            if (newSeg)
            {
                var last = segments[^1];
                last.Tail = pause is double ps ? Math.Max(ps, AfterVideoS) : AfterVideoS;
                segments[^1] = last;
            }
            else if (segLines.Count > 0) line["pause_s"] = pause ?? (lineFlip != null ? DefaultPauseSlideS : DefaultPauseS);
            segLines.Add(line);
            if (lineFlip is int page)
            {
                // Page 1 shows at time 0; later pages show at the line marker minus 0.3 s.
                var slideEv = new JsonObject
                {
                    ["at"] = page != 1 ? Marker(mk, FlipOffsetS) : (JsonNode)0.0,
                    ["file"] = PdfInScene, ["page"] = page,
                };
                if (page > 1) { slideEv["wait"] = wait ?? false; hasWait |= wait ?? false; }
                // The video starts 0.5 s after this line ends, and its duration is rounded to 3
                // decimals. pendHold makes the next line start a segment timed from this video's
                // end.
                if (videoAudio.TryGetValue(page, out var va))
                {
                    if (cam == "slide_full") problems.Add($"{where}：動画のスライドへめくる行のカメラは wide か close（slide_full の全面と動画の切り替えが重なる）");
                    slideEv["video"] = new JsonObject
                    {
                        ["file"] = "videos/" + va.File,
                        ["at"] = Marker($"{mk}/end", VideoAfterLineS),
                        ["duration_s"] = PyRound3(va.Dur),
                        ["audio"] = va.Audio,
                    };
                    pendHold = page;
                }
                slideList.Add(slideEv);
            }
            // On a flip line, point and gaze timing is measured from the slide marker "slides/N"
            // rather than the line marker.
            string anchor = lineFlip != null ? $"slides/{lineFlip}" : mk;
            JsonNode CamAt() => i == 1 ? 0.0 : lineFlip != null ? new JsonObject { ["marker"] = anchor } : Marker(mk, CameraLeadS);
            // A cut is considered only when the line names a shot or none has been set yet, and it
            // is added only if the shot changes.
            if (shot != null || curShot == null)
            {
                if (cam != curShot)
                {
                    cameraCuts.Add(cam switch
                    {
                        "wide" => new JsonObject { ["at"] = CamAt(), ["view"] = "pres_wide" },
                        "close" => new JsonObject { ["at"] = CamAt(), ["frame"] = "upper_body", ["actor"] = actorId },
                        _ => new JsonObject { ["at"] = CamAt(), ["frame"] = "slides_full", ["actor"] = actorId, ["side"] = "right" },
                    });
                }
                curShot = cam;
            }
            // Hand gestures go on right_arm and nod goes on head; "none" adds nothing.
            if (HandGestures.Contains(gv))
                rightArm.Add(new JsonObject { ["motion"] = gv, ["at"] = Marker(mk, motionAfter) });
            else if (gv == "nod")
                headBeats.Add(new JsonObject { ["motion"] = "nod", ["at"] = Marker(mk, motionAfter) });
            prevHand = HandGestures.Contains(gv) ? gv : null;
            string camWant = gazeFor ?? camFor;
            // On a flip line the pose starts at slides/N +0.4 and returns to idle at +2.2, while
            // gaze turns to the screen at +0.1 and comes back at +1.8.
            if (pointV)
            {
                var pose = lineFlip != null ? PointAfterFlip : PointInLine;
                var poseGaze = lineFlip != null ? PointGazeAfterFlip : PointGazeInLine;
                fullBody.Add(new JsonObject
                {
                    ["motion"] = "pose_point_side_soft", ["side"] = side,
                    ["at"] = Marker(anchor, pose.Hold), ["repeat"] = "until_next",
                });
                fullBody.Add(new JsonObject
                {
                    ["motion"] = "idle",
                    ["at"] = Marker(anchor, pose.Retreat), ["repeat"] = "until_next",
                });
                gaze.Add(new JsonObject
                {
                    ["at"] = Marker(anchor, poseGaze.Look),
                    ["target"] = Target("screen"),
                });
                // After pointing, gaze returns to the line's gaze, or to where it rested before;
                // "screen" becomes "camera" so it does not stay on the screen.
                string goBack = camWant == "screen" ? "camera" : camWant;
                gaze.Add(new JsonObject {
                    ["at"] = Marker(anchor, poseGaze.Let),
                    ["target"] = Target(goBack) });
                camFor = goBack;
            }
            else if (gazeFor == "screen")
            {
                string aa = lineFlip != null ? anchor : mk;
                double gat = lineFlip != null ? 0.1 : gazeAfter;
                double myaw = side == "left" ? -GlanceSelf[0] : GlanceSelf[0];
                gaze.Add(new JsonObject
                {
                    ["at"] = Marker(aa, gat),
                    ["target"] = new JsonObject { ["self_m"] = Arr([myaw, GlanceSelf[1], GlanceSelf[2]]) },
                    ["strength"] = GlanceStrength, ["blend_s"] = GlanceBlendS,
                });
                gaze.Add(new JsonObject { ["at"] = Marker(aa, PyRound3(gat + GlanceS)), ["target"] = "camera", ["blend_s"] = GlanceBlendS });
                camFor = "camera";
            }
            else if (gazeFor != null && gazeFor != camFor)
            {
                if (i == 1)
                { gaze[0] = new JsonObject { ["at"] = 0.0, ["target"] = Target(gazeFor) }; }
                else { gaze.Add(new JsonObject { ["at"] = Marker(mk, gazeAfter), ["target"] = Target(gazeFor) }); }
                camFor = gazeFor;
            }
            pendPoint = pointV;
        }
        // Unused trailing slides are reported only if no slide or PDF problem exists, so a single
        // cause isn't reported twice.
        if (slides.Count > 0 && flip != 0 && flip != slides.Count && !problems.Any(p => p.StartsWith("slides の", StringComparison.Ordinal) || p.StartsWith("PDF の", StringComparison.Ordinal)))
            problems.Add($"最後のめくりが {flip} 枚目で、slides は {slides.Count} 枚（使わないスライドがある）");
        if (problems.Count > 0) return new Result(null, problems, notes);
        // Work is done on a deep copy, so the caller's base scene is not changed.
        var scene = (JsonObject)baseScene.DeepClone();
        scene["schema"] = "atoi-scene-2";
        var pres = scene["presentation"] is JsonObject oldPres ? (JsonObject)oldPres.DeepClone() : [];
        // One wait anywhere makes the whole presentation advance manually.
        pres["advance"] = hasWait ? "manual" : "time";
        scene["presentation"] = pres;
        // With no waits, wait keys are removed from all slide events.
        if (!hasWait) foreach (var ev in slideList) ev.Remove("wait");
        scene["slides"] = new JsonArray(slideList.Cast<JsonNode?>().ToArray());
        // Base moves are dropped, and only the three rebuilt tracks replace their old versions;
        // other tracks are copied over.
        var act = (JsonObject)scene["actors"]![0]!;
        act.Remove("moves");
        var tracks = new JsonObject();
        if (act["tracks"] is JsonObject old)
            foreach (var (k, v) in old) if (k is not ("right_arm" or "head" or "full_body")) tracks[k] = v?.DeepClone();
        // full_body always starts with idle at 0, so the actor returns to idle before any point.
        tracks["full_body"] = new JsonArray(new JsonNode[]
        {
            new JsonObject { ["motion"] = "idle", ["at"] = 0.0, ["repeat"] = "until_next" }
        }.Concat(fullBody).ToArray());
        if (rightArm.Count > 0) tracks["right_arm"] = new JsonArray(rightArm.Cast<JsonNode?>().ToArray());
        if (headBeats.Count > 0) tracks["head"] = new JsonArray(headBeats.Cast<JsonNode?>().ToArray());
        act["tracks"] = tracks;
        act["gaze"] = new JsonArray(gaze.Cast<JsonNode?>().ToArray());
        // Old speech clips are dropped, meaning speech true or an id like speech, speech_2 or
        // speech2; other clips, including non-objects, are kept after the new segments.
        var oldAudio = scene["audio"] as JsonArray ?? [];
        var others = oldAudio.Where(c => c is not JsonObject o || !IsTrue(o["speech"]) && !Regex.IsMatch(PyStr(o["id"]), @"^speech(_?\d+)?\z")).Select(c => c?.DeepClone()).ToList();
        var speechOut = new List<JsonNode?>();
        // A segment that follows a video starts at that slide's video_end plus its tail offset.
        foreach (var (id, aLines, hold, tail) in segments)
        {
            var seg = new JsonObject { ["id"] = id, ["speech"] = true, ["lipsync"] = new JsonObject { ["mode"] = "visemes" } };
            if (hold != null) seg["at"] = new JsonObject { ["marker"] = $"slides/{hold}/video_end", ["offset_s"] = tail };
            seg["script"] = new JsonArray(aLines.Cast<JsonNode?>().ToArray());
            speechOut.Add(seg);
        }
        scene["audio"] = new JsonArray(speechOut.Concat(others).ToArray());
        // When the last flipped page has no video, the scene ends on a slide_full shot 0.3 s after
        // the last line, moving over 1.2 s. The cut is skipped if the shot is already slide_full.
        bool endExtra = lastMk != null && !videoAudio.ContainsKey(flip);
        if (endExtra && curShot != "slide_full")
        {
            cameraCuts.Add(new JsonObject
            {
                ["at"] = Marker(lastMk + "/end", EndFullAfterS),
                ["frame"] = "slides_full", ["actor"] = actorId, ["side"] = "right", ["move_s"] = EndMoveS,
            });
        }
        scene["camera"] = new JsonArray(cameraCuts.Cast<JsonNode?>().ToArray());
        // If the last flip had a video, the scene ends 0.8 s after that video. Otherwise it ends
        // after the last segment's audio, plus 4.3 s with the closing shot or 0.8 s without it.
        scene["length_s"] = pendHold != null ? new JsonObject { ["after_marker"] = $"slides/{pendHold}/video_end", ["offset_s"] = TailS }
                                            : new JsonObject { ["after_audio"] = segments[^1].Id, ["offset_s"] = endExtra ? EndHoldS : TailS };
        return new Result(scene, problems, notes);
    }

    /// <summary>
    /// Returns null within 3 % of 16:9, about 1.724 to 1.831. Otherwise it returns a hint, naming
    /// A4 landscape near 1.414 or 4:3 near 1.333; for example, 1.60 gets a message with no named
    /// format.
    /// </summary>
    public static string? AspectNote(double aspect)
    {
        if (Math.Abs(aspect - 16.0 / 9) <= 0.03 * 16.0 / 9) return null;
        string hint = Math.Abs(aspect - 1.414) < 0.02 ? "・A4 横" : Math.Abs(aspect - 4.0 / 3) < 0.02 ? "・4:3" : "";
        return string.Create(CultureInfo.InvariantCulture, $"PDF のページが 16:9 でない（横 ÷ 縦 {aspect:0.00}{hint}）。画面では左右か上下に帯が出て、指す手が帯の上に来る。")
            + "PowerPoint・Keynote は「ファイル → 書き出す → PDF」で書き出す（プリントの「PDF として保存」は用紙が A4 になる）";
    }

    /// <summary>
    /// Lists distinct non-blank video names in slide order for the caller to supply durations.
    /// </summary>
    public static List<string> VideoNames(JsonObject script)
    {
        var names = new List<string>();
        if (script["slides"] is JsonArray slides)
            foreach (var s in slides)
                if (s is JsonObject o && Kind(o["video"]) == JsonValueKind.String
                    && PyStrip(o["video"]!.GetValue<string>()) is { Length: > 0 } stripped && !names.Contains(stripped))
                    names.Add(o["video"]!.GetValue<string>());
        return names;
    }

    /// <summary>
    /// Counts for display: timed lines are all lines in speech segments, Pause is slide events with
    /// wait true, and Turns is point poses on full_body. Expects actors[0] to be an object.
    /// </summary>
    public static (int TimedLines, int Flips, string Advance, int Pause, int Turns, int Gazes, int Cameras) Summary(JsonObject scene)
    {
        var act = (JsonObject)scene["actors"]![0]!;
        var aFull = act["tracks"]?["full_body"] is JsonArray af ? af : [];
        var sls = scene["slides"] as JsonArray ?? [];
        var aud = scene["audio"] as JsonArray ?? [];
        return (aud.Where(c => IsTrue(c?["speech"])).Sum(c => c!["script"] is JsonArray a ? a.Count : 0),
                sls.Count, scene["presentation"]?["advance"]?.GetValue<string>() ?? "",
                sls.Count(x => IsTrue(x?["wait"])), aFull.Count(m => m?["motion"]?.GetValue<string>() == "pose_point_side_soft"),
                (act["gaze"] as JsonArray)?.Count ?? 0, (scene["camera"] as JsonArray)?.Count ?? 0);
    }

    /// <summary>場面ファイルの中身。先頭 2 行の注記のすぐ後に本体（JSON）を続ける / 场景文件的内容。开头 2 行注释之后紧接本体（JSON）</summary>
    public static string SceneFileText(JsonObject scene, string scriptName, string title)
    {
        // Newlines in the names are replaced so the header stays exactly two // lines, which
        // ReadJsonc strips when reading the file back.
        string header = $"// 台本から作った場面（アプリの「台本とスライドから作る」が書いた。手で直さず、台本かひな形を直して作り直す）\n"
                      + $"// 台本 {scriptName.Replace("\n", " ")}「{title.Replace("\n", " ")}」・ひな形 {BasePackagePath}\n";
        string body = scene.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
        return header + body + "\n";
    }

    static JsonObject Marker(string marker, double offset) =>
        new() { ["marker"] = marker, ["offset_s"] = offset };
    static JsonArray Arr(double[] v) => new(v.Select(x => (JsonNode)x).ToArray());
    /// <summary>
    /// A missing node reads as Null, so callers can check absent and null keys the same way.
    /// </summary>
    static JsonValueKind Kind(JsonNode? n) => n?.GetValueKind() ?? JsonValueKind.Null;
    static bool IsBool(JsonNode? n) => Kind(n) is JsonValueKind.True or JsonValueKind.False;
    static bool IsTrue(JsonNode? n) => Kind(n) == JsonValueKind.True;
    static bool IsNum(JsonNode? n) => Kind(n) == JsonValueKind.Number;
    /// <summary>
    /// Decides float or integer from the raw JSON text, so 2.0 and 1e0 are not integers.
    /// </summary>
    static bool IsFloatText(JsonNode n) => n.ToJsonString().IndexOfAny(['.', 'e', 'E']) >= 0;
    static bool IsInt(JsonNode n, out BigInteger v)
    {
        v = 0;
        if (!IsNum(n) || IsFloatText(n)) return false;
        // BigInteger lets very long integer literals parse without overflow.
        v = BigInteger.Parse(n.ToJsonString(), CultureInfo.InvariantCulture);
        return true;
    }
    /// <summary>
    /// Values that don't convert directly to double are parsed from their JSON text.
    /// </summary>
    static double Num(JsonNode n) => n is JsonValue v && v.TryGetValue(out double d)
        ? d : double.Parse(n.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture);
    /// <summary>
    /// 0, 0.0 and false count as zero; null and strings do not.
    /// </summary>
    static bool IsZeroLike(JsonNode? n) => Kind(n) switch
    {
        JsonValueKind.Number => Num(n!) == 0,
        JsonValueKind.False => true,
        _ => false,
    };
    /// <summary>
    /// Empty strings, arrays and objects, zero, null and false are falsy; everything else is
    /// truthy.
    /// </summary>
    static bool PyTruthy(JsonNode? n) => Kind(n) switch
    {
        JsonValueKind.Null or JsonValueKind.False or JsonValueKind.Undefined => false,
        JsonValueKind.Number => Num(n!) != 0,
        JsonValueKind.String => n!.GetValue<string>().Length > 0,
        JsonValueKind.Array => ((JsonArray)n!).Count > 0,
        JsonValueKind.Object => ((JsonObject)n!).Count > 0,
        _ => true,
    };
    public static string PyStr(JsonNode? n) => Kind(n) == JsonValueKind.String ? n!.GetValue<string>() : PyRepr(n);   // str() は引用符を付けない / str() 不添加引号
    /// <summary>
    /// Formats a node in repr style: [1, "a"] gives "[1, 'a']" and null gives "None".
    /// </summary>
    public static string PyRepr(JsonNode? n) => Kind(n) switch
    {
        JsonValueKind.Null or JsonValueKind.Undefined => "None",
        JsonValueKind.True => "True", JsonValueKind.False => "False",
        JsonValueKind.String => PyStrRepr(n!.GetValue<string>()),
        JsonValueKind.Number => IsFloatText(n!)
            ? PyFloatRepr(Num(n!)) : BigInteger.Parse(n!.ToJsonString(), CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture),
        JsonValueKind.Array => "[" + string.Join(", ", ((JsonArray)n!).Select(PyRepr)) + "]",
        _ => "{" + string.Join(", ", ((JsonObject)n!).Select(kv => PyStrRepr(kv.Key) + ": " + PyRepr(kv.Value))) + "}",
    };
    /// <summary>
    /// Sorts by code point so the listed order matches across UTF-16 and surrogate pairs.
    /// </summary>
    static string PyList(IEnumerable<string> items) => "[" + string.Join(", ", items.OrderBy(x => x, CodePointComparer.Instance).Select(PyStrRepr)) + "]";
    // repr(str)：可打印字符原样，其余为 \n \t \xNN \uNNNN \UNNNNNNNN / 可打印字符原样，其余为 \n \t \xNN \uNNNN \UNNNNNNNN
    public static string PyStrRepr(string s)
    {
        // Double quotes are used only when the text has a single quote and no double quote.
        char q = s.Contains('\'') && !s.Contains('"') ? '"' : '\'';
        var b = new StringBuilder(s.Length + 2).Append(q);
        foreach (Rune r in s.EnumerateRunes())
        {
            int c = r.Value;
            if (c == '\\') b.Append("\\\\");
            else if (c == q) b.Append('\\').Append(q);
            else if (c == '\t') b.Append("\\t");
            else if (c == '\n') b.Append("\\n");
            else if (c == '\r') b.Append("\\r");
            else if (c is >= 0x20 and < 0x7F) b.Append((char)c);   // SPACE と ~ は可打印 / SPACE 和 ~ 都是可打印
            else if (c < 0x20 || c == 0x7F || !IsPrintable(r))
                b.Append(c <= 0xFF ? $"\\x{c:x2}" : c <= 0xFFFF ? $"\\u{c:x4}" : $"\\U{c:x8}");
            else b.Append(r.ToString());                                                        // 代理対は繋げて出す / 连接代理对后输出
        }
        return b.Append(q).ToString();
    }
    /// <summary>
    /// Controls, format characters, separators (space included), private-use and unassigned code
    /// points are non-printable; ASCII space never reaches here.
    /// </summary>
    static bool IsPrintable(Rune r)
    {
        return Rune.GetUnicodeCategory(r) switch
        {
            UnicodeCategory.Control or UnicodeCategory.Surrogate or UnicodeCategory.Format or UnicodeCategory.LineSeparator or UnicodeCategory.ParagraphSeparator or UnicodeCategory.PrivateUse or UnicodeCategory.OtherNotAssigned or UnicodeCategory.SpaceSeparator => false,
            _ => true,
        };
    }
    /// <summary>
    /// Rounds through 3-decimal text, so 1.7000000000000002 becomes 1.7.
    /// </summary>
    static double PyRound3(double x) => double.Parse(x.ToString("F3", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
    // Python str.strip() の空白 / Python str.strip() 的空白
    public static string PyStrip(string s)
    {
        int start = 0, end = s.Length;
        while (start < end && IsPySpace(s[start])) start++;
        while (end > start && IsPySpace(s[end - 1])) end--;
        return s[start..end];
    }
    /// <summary>
    /// Adds \x1c to \x1f to the characters .NET treats as white space.
    /// </summary>
    static bool IsPySpace(char c) => char.IsWhiteSpace(c) || c is >= '\x1c' and <= '\x1f';   // Python は \x1c〜\x1f も空白とみなす / Python 也把 \x1c〜\x1f 视为空白
    // Python repr(float)：最短の往復表現。指数は ≥16 または <1e-4 のときだけ。-0.0 は -0.0 / Python repr(float)：最短往返表示。指数仅在 ≥16 或 <1e-4 时。-0.0 是 -0.0
    public static string PyFloatRepr(double d)
    {
        if (double.IsNaN(d)) return "nan";
        if (double.IsInfinity(d)) return d > 0 ? "inf" : "-inf";
        if (d == 0.0) return double.IsNegative(d) ? "-0.0" : "0.0";
        string s = Math.Abs(d).ToString("R", CultureInfo.InvariantCulture);
        int e10; string digits;
        int ei = s.IndexOfAny(['E', 'e']);
        string mant = ei >= 0 ? s[..ei] : s;
        int expAdj = ei >= 0 ? int.Parse(s[(ei + 1)..], CultureInfo.InvariantCulture) : 0;
        int dot = mant.IndexOf('.');
        string ip = dot >= 0 ? mant[..dot] : mant, fp = dot >= 0 ? mant[(dot + 1)..] : "";
        digits = (ip + fp).TrimStart('0');
        // lead counts the leading zeros removed, so e10 = 1 - 1 - 4 = -4 for "0.0001" and 3 - 1 -
        // 0 = 2 for "100".
        int lead = (ip + fp).Length - digits.TrimStart('0').Length;
        e10 = ip.Length - 1 - lead + expAdj;
        digits = digits.TrimEnd('0');
        if (digits.Length == 0) digits = "0";
        string sign = d < 0 ? "-" : "";
        if (e10 < -4 || e10 >= 16)
        {
            string mantA = digits.Length == 1 ? digits : digits[0] + "." + digits[1..];
            return $"{sign}{mantA}e{(e10 < 0 ? "-" : "+")}{Math.Abs(e10):00}";
        }
        if (e10 < 0) return sign + "0." + new string('0', -e10 - 1) + digits;
        if (digits.Length <= e10 + 1) return sign + digits + new string('0', e10 + 1 - digits.Length) + ".0";
        return sign + digits[..(e10 + 1)] + "." + digits[(e10 + 1)..];
    }

    /// <summary>
    /// A plain ordinal sort puts surrogate pairs before U+E000 to U+FFFF; this comparer orders by
    /// scalar value, and a prefix sorts first.
    /// </summary>
    sealed class CodePointComparer : IComparer<string>   // ソートは Unicode 字句順（.NET ordinal は UTF-16 単位 / 排序为 Unicode 字典序（.NET ordinal 为 UTF-16 单元序））
    {
        public static readonly CodePointComparer Instance = new();
        public int Compare(string? x, string? y)
        {
            var a = x!.EnumerateRunes().GetEnumerator();
            var b = y!.EnumerateRunes().GetEnumerator();
            while (true)
            {
                bool ha = a.MoveNext(), hb = b.MoveNext();
                if (!ha || !hb) return ha == hb ? 0 : ha ? 1 : -1;
                int c = a.Current.Value.CompareTo(b.Current.Value);
                if (c != 0) return c;
            }
        }
    }

    /// <summary>
    /// Counts runes, so an emoji written as a surrogate pair counts as 1.
    /// </summary>
    public static int CodePoints(string s) { int n = 0; foreach (Rune r in s.EnumerateRunes()) n++; return n; }

    /// <summary>
    /// A non-object root still comes back with its node, along with the error text.
    /// </summary>
    internal static Answer CheckJsonRoot(JsonNode? n, string? how = null) =>
        n is JsonObject ? new Answer(n, how, null) : new Answer(n, how, $"中止: 台本の JSON が {{…}} の形でない");
}
