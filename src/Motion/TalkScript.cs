// 何人もの芝居の台本ファイル（schema atoi-script-4）を、アプリの中で場面（JSON の木）に写す。
// 欄（台本）: schema / title / title_en / start / cast / lines — lines: actor / text / text_en / pause_s /
// gesture / gesture_delay_s / gaze / gaze_delay_s。
// 振りは gesture_open・point_chest・touch_hair・nod・none、視線は演者の id・down（自分のひざ）・far（正面の遠く）— 別の名は近い語に直すか、無いものとして読む。
// 口は台詞の音声の台本から visemes でつくる。
//
// 聞き手の反応: 行の調子（plain・worry・joy・question・surprise）と長さから、聞き手がうなずいたり、
// 首をかしげたり、笑ったり、驚いたり、心配顔をしたりする。話し手の顔つきも調子に合わせて足す。
// うなずき・首かしげは tracks.head、手の振りは tracks.right_arm / tracks.left_arm、
// 顔つきは tracks.face（始まりに弱い笑顔（0.3・600 秒）を入れる）に書く。
namespace NorroRia.Motion;

using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Encodings.Web;
using System.Text.RegularExpressions;
using Microsoft.Maui.Storage;

/// <summary>何人もの芝居の台本（schema atoi-script-4）を場面に写す。</summary>
public static class TalkScript
{
    /// <summary>
    /// Convert accepts only this exact schema string, and IsTalkScript uses it to recognise these
    /// scripts; scripts marked atoi-script-1, 2 or 3 get their own problem message instead of the
    /// generic one.
    /// </summary>
    public const string Schema = "atoi-script-4";

    /// <summary>アプリに入っているひな形の場面。</summary>
    public const string BasePackagePath = "scripts/talk4_base.scene.json";

    /// <summary>台詞の音声の id（マーカーの頭にも使う）。</summary>
    public const string AudioId = "speech";

    /// <summary>行の間の既定の長さ（台本は 0〜2 ｓで書ける）。</summary>
    private const double DefaultPause = 0.3;

    /// <summary>
    /// Default pause for the first line that survives reading, which need not be script index 0;
    /// the audio cue starts at LeadSeconds plus this line's pause.
    /// </summary>
    private const double FirstPause = 0.5;
    /// <summary>
    /// pause_s is clamped to 0..MaxPause by Clamp, and a note is added when a written value falls
    /// outside the range.
    /// </summary>
    private const double MaxPause = 2.0;

    /// <summary>
    /// Also serves as the extra gap a hand needs before it can be reused.
    /// </summary>
    private const double DefaultGestureDelay = 0.2;
    /// <summary>
    /// Clamp keeps gaze_delay_s between -0.5 and 1, so a written gaze shift can lead the line by at
    /// most half a second.
    /// </summary>
    private const double DefaultGazeDelay = -0.2; // 振り出しと一緒か前に振り向く（台詞の出る 0.2 ｓ前）
    /// <summary>
    /// The first line's estimated window starts here, and the scene length also adds this as an
    /// offset after the audio ends.
    /// </summary>
    public const double LeadSeconds = 1.2; // 最初の台詞までの間
    private const double TailSeconds = 1.2; // 最後の台詞の後

    // 視線の強さ・向き直る時間。
    private const double ListenerStrength = 0.95; // 聞き手の視線の強さ
    /// <summary>
    /// Used together with ListenerStrength on every listener gaze cue, including the ones that
    /// carry the per-listener delays from ListenerDelays.
    /// </summary>
    private const double ListenerBlend = 0.45; // 聞き手が話し手へ向き直る時間
    /// <summary>
    /// Blend time for every gaze cue written on a speaker's own line.
    /// </summary>
    private const double SpeakerBlend = 0.30; // 話し手が見る相手へ向く時間

    // カメラ・うなずき。
    private const double SpeakerAzShare = 0.7; // 話し手の向きのうちカメラが回り込む割合
    /// <summary>
    /// Camera azimuth is the negated seat yaw times SpeakerAzShare, clamped to ±MaxSpeakerAz; a
    /// seat yaw of 90 gives -63, which becomes -55.
    /// </summary>
    private const double MaxSpeakerAz = 55d;
    /// <summary>
    /// With 6, zero-based line indexes 5, 11, 17 and so on cut to the wide shot, except on the
    /// first and last line and when only one person speaks.
    /// </summary>
    private const int WideEvery = 6; // この行数ごとに全身へ引く
    private const double ListenerNodMinSeconds = 3d; // 聞き手がうなずく行の長さの下限
    private const double CameraLead = -0.25; // 台詞より先に切り替える
    /// <summary>
    /// Elevation used on every full-body wide shot, both the opening one and the closing one.
    /// </summary>
    private const double WideElevation = 10d;

    // 振りの名。
    public static readonly string[] GestureIds = ["gesture_open", "point_chest", "touch_hair", "nod", "none"];

    // 手を使う振りと、振りの長さ（秒）。
    private static readonly string[] HandGestures = ["gesture_open", "point_chest", "touch_hair"];

    /// <summary>
    /// These estimated lengths decide how long a hand or the head stays busy; "none" has no entry,
    /// so lookups only happen for real gestures and for "nod".
    /// </summary>
    private static readonly Dictionary<string, double> GestureSeconds = new(StringComparer.Ordinal)
    {
        ["gesture_open"] = 2d,
        ["point_chest"] = 3d,
        ["touch_hair"] = 3d,
        ["nod"] = 1d,
    };

    /// <summary>
    /// Counts non-whitespace characters other than 、。！？, at 0.16 s each on top of 0.5 s; "ありがとう。"
    /// counts 5 characters, giving 0.5 + 0.8 = 1.3 s.
    /// </summary>
    private static double EstimateSeconds(string text) => 0.5 + 0.16 * text.Count(c => !char.IsWhiteSpace(c) && c is not '、' and not '。' and not '！' and not '？');
    /// <summary>
    /// Gaze values that are not actor ids; AttentionTarget turns them into points in front of the
    /// actor's own seat through SelfGazePoint.
    /// </summary>
    public static readonly string[] SelfGazes = ["down", "far"];

    // 台詞の行が読む欄（そのほかの欄は読まない。text_en = 英語の字幕）。
    private static readonly HashSet<string> LineKeys = new(StringComparer.Ordinal)
        { "actor", "text", "text_en", "pause_s", "gesture", "gesture_delay_s", "gaze", "gaze_delay_s" };

    // 台本の読む欄。
    private static readonly HashSet<string> ScriptKeys = new(StringComparer.Ordinal)
        { "schema", "title", "title_en", "start", "cast", "lines" };

    // 話し手へ向き直る聞き手の順送り（秒）。
    private static readonly double[] ListenerDelays = [0.15, 0.35, 0.55];

    // 自分を向く視線の先（右・高さ・前 m）— 自分のひざ／正面の遠く。
    private static readonly Dictionary<string, double[]> SelfGazePoint = new(StringComparer.Ordinal)
    {
        ["down"] = [0.0, 0.5, 0.9],
        ["far"] = [0.7, 1.85, 2.4],
    };

    /// <summary>
    /// Tone checks this list first, so a surprise word wins even when the same line also contains
    /// worry or joy words.
    /// </summary>
    private static readonly string[] SurpriseWords = ["まさか", "びっくり", "うそ", "嘘", "本当に？", "ほんと？", "ほんとに？", "！？", "？！", "?!", "!?"];
    /// <summary>
    /// Checked second, so a line holding both a worry word and a joy word reads as worry.
    /// </summary>
    private static readonly string[] WorryWords = ["不安", "心配", "怖", "こわい", "重い", "重く", "難し", "どうしよう", "ごめん", "悔し", "寂し", "さみし", "迷っ", "迷う", "自信が", "大変", "責任", "困"];
    /// <summary>
    /// Joy also triggers on any full-width or ASCII exclamation mark, but only after the surprise
    /// and worry checks have failed.
    /// </summary>
    private static readonly string[] JoyWords = ["嬉し", "うれし", "楽し", "すごい", "すてき", "素敵", "いいね", "いい考え", "やった", "ありがとう", "大好き", "最高", "わくわく", "かっこいい", "ふふ", "あはは", "笑", "きっと", "大丈夫", "元気"];

    /// <summary>文字列の値を読む（文字列でなければ null）。</summary>
    private static string? Str(JsonNode? n) => n is JsonValue v && v.GetValueKind() == JsonValueKind.String ? v.GetValue<string>() : null;
    /// <summary>
    /// Only JSON numbers count here; a number written as a string returns null, and Clamp then
    /// reports it as not a number and uses the default.
    /// </summary>
    private static double? Num(JsonNode? n) => n is JsonValue v && v.GetValueKind() == JsonValueKind.Number ? v.GetValue<double>() : null;
    /// <summary>
    /// Every time and coordinate written into the scene is rounded to 3 decimals.
    /// </summary>
    private static double R(double v) => Math.Round(v, 3);

    /// <summary>何人もの芝居の台本か（schema で見分ける）。</summary>
    public static bool IsTalkScript(JsonNode? script) => script is JsonObject o && Str(o["schema"]) == Schema;

    /// <summary>アプリに入っているひな形を読む。</summary>
    public static async Task<string> ReadBundledBaseAsync()
    {
        // Reads the template bundled in the app package; the stream and the reader are both
        // disposed when the method returns.
        await using var s = await FileSystem.OpenAppPackageFileAsync(BasePackagePath);
        using var r = new StreamReader(s, Encoding.UTF8);
        return await r.ReadToEndAsync();
    }

    /// <summary>台本 script を、ひな形の場面 baseScene とセット info に合わせて場面の木に写す。</summary>
    public static Result Convert(JsonObject script, JsonObject baseScene, PresScript.SetInfo info)
    {
        // Any entry in problems means Convert returns a null scene; notes only report corrections
        // and summaries, and the scene is still built.
        var problems = new List<string>();
        var notes = new List<string>();

        var title = Str(script["title"])?.Trim();
        // The placeholder used when there is no title is compared again later, so a blank title
        // never produces a title card.
        var titled = title is { Length: > 0 } ? title : "（題名なし）";
        var schema = Str(script["schema"]);
        if (schema != Schema)
        {
            problems.Add(schema is "atoi-script-1" or "atoi-script-2" or "atoi-script-3"
                ? $"schema「{schema}」は一人芝居・プレゼンの台本（この読み込みは {Schema}）"
                : $"schema「{schema ?? "（無い）"}」は {Schema} でない");
            return new(null, problems, notes, titled, 0, 0);
        }
        // 読むのは ScriptKeys の欄だけ。
        foreach (var extra in script.Select(p => p.Key).Where(k => !ScriptKeys.Contains(k)))
            notes.Add($"台本の欄「{extra}」は読まない（{string.Join("・", ScriptKeys)} だけ）");

        // ── 演者（ひな形の演者と、その座る椅子） ──
        var start = Str(script["start"]);
        // Any value other than "seated" is noted but otherwise ignored, because every actor stays
        // seated for the whole scene.
        if (start is not null and not "seated")
            notes.Add($"start「{start}」：この版は座って始まり最後まで座ったまま（seated として読む）");

        var actorNodes = baseScene["actors"] as JsonArray;
        var baseActors = (actorNodes?.OfType<JsonObject>().ToList()) ?? [];
        // Template actors without a string id keep their entry in baseActors, but they are left
        // out of ids and so can never speak or be looked at.
        var ids = baseActors.Select(a => Str(a["id"]) ?? "").Where(s => s.Length > 0).ToList();
        if (ids.Count == 0) { problems.Add("ひな形に演者がいない"); return new(null, problems, notes, titled, 0, 0); }

        // 演者の座る椅子の位置と向き（セットの小道具から）。
        var seats = new Dictionary<string, Seat>(StringComparer.Ordinal);
        // Every actor is checked before the method gives up, so one pass reports all missing
        // chairs together.
        foreach (var a in baseActors)
        {
            var id = Str(a["id"]) ?? "";
            // place.sit must split on '/' into exactly two parts, and the first part is the prop
            // key; "c1/s" gives "c1", while "c1" or "a/b/c" count as no chair.
            var key = Str((a["place"] as JsonObject)?["sit"])?.Split('/') is { Length: 2 } parts ? parts[0] : null;
            if (key is null) { problems.Add($"ひな形の演者 {id} に座る椅子（place.sit）が無い"); continue; }
            // When no prop matches, FirstOrDefault returns a default pair whose Value is null, and
            // that is what the pattern on the next line rejects.
            var prop = info.Props.FirstOrDefault(p => p.Key == key);
            if (prop.Value is not { } p) { problems.Add($"ひな形の演者 {id} の椅子「{key}」がセットに無い"); continue; }
            var at = p["at_m"] as JsonArray;
            // at_m holds x then z; a missing or non-numeric entry becomes 0, and a missing yaw_deg
            // becomes 0 too.
            seats[id] = new Seat(id, key, Num(at?[0]) ?? 0d, Num(at?[1]) ?? 0d, Num(p["yaw_deg"]) ?? 0d);
        }
        // Any seat problem ends the conversion here, after all actors have been checked.
        if (problems.Count > 0) return new(null, problems, notes, titled, 0, 0);

        // ── 台本の演者の名前（ひな形の演者に無ければ読まない） ──
        var names = new Dictionary<string, string>(StringComparer.Ordinal); // id → なまえ
        var byName = new Dictionary<string, string>(StringComparer.Ordinal);  // なまえ → id
        if (script["cast"] is JsonArray castArr)
        {
            foreach (var c in castArr.OfType<JsonObject>())
            {
                var cid = Str(c["actor"]); var nm = Str(c["name"])?.Trim();
                // Entries whose actor is not a template id are skipped with a note; a known actor
                // with a blank name stays unnamed.
                if (cid is null || !ids.Contains(cid)) { notes.Add($"cast の「{cid ?? "?"}」はひな形の演者（{string.Join("・", ids)}）に無いので読まない"); continue; }
                // If two cast entries share a name, the later one takes that name in byName.
                if (nm is { Length: > 0 }) { names[cid] = nm; byName[nm] = cid; }
            }
        }
        else notes.Add("cast が無い（名前なしで読む）");

        // ── 台詞の行 ──
        if (script["lines"] is not JsonArray linesArr || linesArr.Count == 0) { problems.Add("lines が無いか空"); return new(null, problems, notes, titled, 0, 0); }
        var lines = new List<Line>();
        for (var index = 0; index < linesArr.Count; index++)
        {
            var where = $"{index + 1} 行目";
            if (linesArr[index] is not JsonObject row) { notes.Add($"{where}：{{…}} でないので飛ばす"); continue; }
            foreach (var extra in row.Select(p => p.Key).Where(k => !LineKeys.Contains(k)))
                notes.Add($"{where}：欄「{extra}」は読まない");

            // The actor is resolved in this order: exact id, then a cast name, then an id that
            // differs only in letter case; anything else drops the line.
            var actor = Str(row["actor"])?.Trim();
            if (actor is not null && !ids.Contains(actor))
            {
                // 名前なら id に直す（台本の欄 cast）。大文字小文字だけ違う id も受ける
                if (byName.TryGetValue(actor, out var mapped)) { notes.Add($"{where}：actor「{actor}」は名前なので {mapped} として読む"); actor = mapped; }
                else if (ids.FirstOrDefault(x => string.Equals(x, actor, StringComparison.OrdinalIgnoreCase)) is { } loose) actor = loose;
                else actor = null;
            }
            if (actor is null) { notes.Add($"{where}：actor「{Str(row["actor"]) ?? "（無い）"}」が演者（{string.Join("・", ids)}）に無いので、この行を飛ばす"); continue; }

            var text = (Str(row["text"]) ?? "").Trim();
            if (text.Length == 0) { notes.Add($"{where}：台詞が空なので飛ばす"); continue; }
            // This check only warns; the text is kept unchanged.
            if (Regex.IsMatch(text, "[A-Za-zＡ-Ｚａ-ｚ0-9０-９]")) notes.Add($"{where}：英字・数字は読み上げで読み違えるかもしれない（「{Short(text)}」）");

            // The first-pause default applies while no line has been kept yet, so it falls on the
            // first readable line even when earlier rows were skipped.
            var pause = Clamp(where, "pause_s", Num(row["pause_s"]), lines.Count == 0 ? FirstPause : DefaultPause, 0, MaxPause, notes, row.ContainsKey("pause_s"));
            // NormalizeGesture also returns any hand side it finds written in the gesture value,
            // such as a "_left" suffix.
            var gesture = NormalizeGesture(where, Str(row["gesture"]), notes, out var handWanted);
            // A gesture of "none" forces the delay to 0 and never adds a note about
            // gesture_delay_s.
            var gestureDelay = gesture == "none" ? 0d : Clamp(where, "gesture_delay_s", Num(row["gesture_delay_s"]), DefaultGestureDelay, 0, 1, notes, row.ContainsKey("gesture_delay_s"));
            // The previous kept line is passed in so that a missing or unreadable gaze can fall
            // back to looking at the person who spoke last.
            var gaze = NormalizeGaze(where, actor, Str(row["gaze"]), lines.LastOrDefault(), ids, byName, notes);
            var gazeDelay = Clamp(where, "gaze_delay_s", Num(row["gaze_delay_s"]), DefaultGazeDelay, -0.5, 1, notes, row.ContainsKey("gaze_delay_s"));
            var textEn = (Str(row["text_en"]) ?? "").Trim();
            // A requested hand is kept only for hand gestures; HandWritten marks a side the script
            // chose itself, which later steps never move.
            lines.Add(new Line(
                No: index + 1, Actor: actor, Text: text,
                Pause: pause, Gesture: gesture, GestureDelay: gestureDelay, Gaze: gaze, GazeDelay: gazeDelay,
                Hand: HandGestures.Contains(gesture) ? handWanted : null, HandWritten: handWanted is not null && HandGestures.Contains(gesture),
                TextEn: textEn is { Length: > 0 } ? textEn : null));
        }
        if (lines.Count == 0) { problems.Add("読める台詞の行が無い"); return new(null, problems, notes, titled, 0, 0); }

        // Keeps the template's actor order; this order sets the positions on the seating arc and
        // each listener's rank in the gaze delays.
        var speaking = ids.Where(id => lines.Any(l => l.Actor == id)).ToList();
        foreach (var id in ids.Where(id => !speaking.Contains(id)))
            notes.Add($"{id}{NameOf(names, id)} は台詞が無いので場面に出さない（椅子も外す）");
        if (speaking.Count == 1) notes.Add("話すのが 1 人だけ（視線の相手がいない行は自分のひざを見る）");

        // 見る相手がいない（椅子に出さない）行は自分のひざを見る
        foreach (var l in lines.ToList())
            if (l.Gaze is { } g && ids.Contains(g) && !speaking.Contains(g))
            {
                notes.Add($"{l.No} 行目：見る相手 {g} は場面に出ないので、ひざを見る");
                // Records compare by value and No is unique per line, so IndexOf finds this exact
                // line to replace.
                lines[lines.IndexOf(l)] = l with { Gaze = "down" };
            }
        // 台詞が 1 行だけの人は注意だけする（直さない）
        foreach (var (id, count) in speaking.ToDictionary(id => id, id => lines.Count(l => l.Actor == id)))
            if (count < 2) notes.Add($"{id}{NameOf(names, id)} の台詞は {count} 行だけ");

        // ── 椅子（ひな形の talk.circle があれば、話し手だけを弧に並べ直す） ──
        double? spread = null;
        // Rearranging needs center_m with x and z plus radius_m; spread_deg is an object keyed by
        // the speaker count as a string, for example "3".
        if (baseScene["talk"]?["circle"] is JsonObject circle &&
            Num((circle["center_m"] as JsonArray)?[0]) is { } cx && Num((circle["center_m"] as JsonArray)?[1]) is { } cz && Num(circle["radius_m"]) is { } radius)
        {
            var d = Num((circle["spread_deg"] as JsonObject)?[speaking.Count.ToString(CultureInfo.InvariantCulture)]);
            // With a single speaker no spread entry is needed, and that speaker sits at yaw 0.
            if (d is not null || speaking.Count == 1)
            {
                var deg = d ?? 0d;
                for (var k = 0; k < speaking.Count; k++)
                {
                    // The speakers are spread evenly from -deg/2 to +deg/2; with 3 speakers and
                    // 60°, the yaws are -30, 0 and 30.
                    var yaw = speaking.Count == 1 ? 0 : -deg / 2 + k * deg / (speaking.Count - 1);
                    var ang = yaw * Math.PI / 180d; // 0° = 正面（-z）、± = ±x
                    var x = cx + radius * Math.Sin(ang);
                    // With centre (0, 0) and radius 2, yaw 0 gives the seat (0, 2), and yaw 90
                    // gives (2, 0).
                    var z = cz + radius * Math.Cos(ang);
                    seats[speaking[k]] = seats[speaking[k]] with { X = R(x), Z = R(z), YawDeg = R(yaw) };
                }
                // A non-null spread later tells the scene writer to put the moved chairs into
                // set_overrides.
                spread = deg;
            }
        }

        // other が me から見て左にいるか
        bool OnMyLeft(string me, string other) => (seats[other].X - seats[me].X) * seats[me].Right.x + (seats[other].Z - seats[me].Z) * seats[me].Right.z < 0;

        // ── 手を使う振りの手（台本が書いていなければ右手。見る相手が左にいて手を開いて示すときは左手） ──
        var gazed = 0;
        for (var i = 0; i < lines.Count; i++)
        {
            var l = lines[i];
            if (HandGestures.Contains(l.Gesture) && !l.HandWritten)
            {
                // The left hand is chosen only for gesture_open aimed at another speaking actor on
                // the left; gazes of "down" or "far" are not speakers, so they always give the
                // right hand.
                var hand = l.Gesture == "gesture_open" && speaking.Contains(l.Gaze) && l.Gaze != l.Actor && OnMyLeft(l.Actor, l.Gaze) ? "left" : "right";
                if (hand == "left") gazed++;
                lines[i] = l with { Hand = hand };
            }
        }

        // Each line's estimated start is the previous end plus its pause; the first line starts at
        // LeadSeconds with no pause. Example: a 5-character first line runs 1.2–2.5, and the next
        // line with a 0.3 s pause starts at 2.8.
        var lineWindows = new List<(double s, double e)>();
        var tCursor = LeadSeconds;
        foreach (var l in lines)
        {
            tCursor += lineWindows.Count == 0 ? 0 : l.Pause;
            var s = tCursor;
            var e = s + EstimateSeconds(l.Text);
            lineWindows.Add((s, e));
            tCursor = e;
        }

        // Maps each actor and hand to the estimated end and the line number of the last gesture
        // that hand made.
        var handEnd = new Dictionary<(string actor, string hand), (double end, int line)>();
        // These head spans are shared with Reactions through BusyFree and AddBusy, so scripted
        // nods claim their time before any listener reactions are added.
        var head = new Dictionary<string, List<(double from, double to)>>(StringComparer.Ordinal); // 演者ごとの首の動きが埋まる区間
        var headAdds = 0;

        // Free only when every existing span lies at least margin away; with margin 0.3 and a span
        // of 2–3, a start at 3.2 counts as busy.
        bool BusyFree(string actor, double t0, double t1, double margin) =>
            !head.TryGetValue(actor, out var spans) || spans.All(h => t1 + margin <= h.from || t0 >= h.to + margin);

        void AddBusy(string actor, double t0, double t1)
        {
            if (!head.TryGetValue(actor, out var spans)) head[actor] = spans = [];
            spans.Add((t0, t1));
        }

        // Conflicts are settled in line order, so an earlier gesture always keeps its hand and its
        // head time.
        for (var i = 0; i < lines.Count; i++)
        {
            var l = lines[i];
            if (l.Gesture == "none") continue;
            var gs = lineWindows[i].s + l.GestureDelay;

            // その手の前の振りがまだ終わっていないか
            bool HandBusy(string? hand) => handEnd.TryGetValue((l.Actor, hand!), out var until) && gs < until.end + DefaultGestureDelay;

            if (HandGestures.Contains(l.Gesture))
            {
                if (HandBusy(l.Hand))
                {
                    var prior = handEnd[(l.Actor, l.Hand!)];
                    var other = l.Hand == "left" ? "right" : "left";
                    if (!l.HandWritten && !HandBusy(other)) // 台本が手を書いていなければ、空いている反対の手にする
                    {
                        // Switches to the free opposite hand; headAdds counts these switches for
                        // the summary note.
                        lines[i] = l = l with { Hand = other }; headAdds++;
                    }
                    else // 反対の手も使えない — うなずきか振りなしにする
                    {
                        // Falls back to a nod only if the head has no motion within 0.1 s of the
                        // nod; otherwise the line gets no gesture.
                        var fallback = BusyFree(l.Actor, gs, gs + GestureSeconds["nod"], 0.1) ? "nod" : "none";
                        notes.Add($"{l.No} 行目：{l.Actor} の {l.Gesture} は前の手の振り（{prior.line} 行目）の終わりより前に始まりそうなので{(fallback == "nod" ? "うなずき" : "振りなし")}に替えた");
                        lines[i] = l = l with { Gesture = fallback, GestureDelay = fallback == "none" ? 0d : l.GestureDelay, Hand = null };
                        // A line that ends up with no gesture reserves nothing, so it blocks
                        // neither a hand nor the head.
                        if (fallback == "none") continue;
                    }
                }
                if (HandGestures.Contains(l.Gesture))
                {
                    // A hand gesture reserves only its hand; a nod that replaced it falls through
                    // to the head check below.
                    handEnd[(l.Actor, l.Hand!)] = (gs + GestureSeconds[l.Gesture], l.No);
                    continue;
                }
            }
            // Nods are checked with zero margin; if a nod overlaps an earlier nod by the same
            // actor, it is dropped instead of being moved.
            if (!BusyFree(l.Actor, gs, gs + GestureSeconds["nod"], 0))
            {
                notes.Add($"{l.No} 行目：{l.Actor} のうなずきが前のうなずきと重なりそうなので外した");
                lines[i] = l with { Gesture = "none", GestureDelay = 0 };
            }
            else AddBusy(l.Actor, gs, gs + GestureSeconds["nod"]);
        }
        var handLines = lines.Count(l => l.Hand == "left");

        // The marker name s{i+1} matches the id of the i-th entry in the audio script, and the
        // offset counts from the start of that line.
        static JsonObject Marker(int i, double offset) => new() { ["marker"] = $"{AudioId}/s{i + 1}", ["offset_s"] = R(offset) };

        if (handLines > 0) notes.Add($"左手の振り {handLines} 回（見る相手が左にいる手で示す振り {gazed}・右手が塞がっていた {headAdds}・台本が書いた {lines.Count(l => l.Hand == "left" && l.HandWritten)}）");
        // Must run after the gesture loop, because listener reactions may only use head time the
        // scripted nods left free.
        var reactions = Reactions(lines, lineWindows, speaking, OnMyLeft, BusyFree, AddBusy, notes);
        // Works on a deep copy, so baseScene itself is never changed.
        var scene = (JsonObject)baseScene.DeepClone();
        if (spread is { } sp2)
        {
            var so = scene["set_overrides"] as JsonObject ?? new JsonObject();
            var props = so["props"] as JsonObject ?? new JsonObject();
            foreach (var id in speaking)
            {
                var s = seats[id];
                // Starts from the chair the template already overrides if there is one; otherwise
                // a default chair entry is created.
                var chair = (props[s.PropKey] as JsonObject)?.DeepClone() as JsonObject ?? new JsonObject { ["item"] = "chair_wood", ["version"] = 1 };
                chair["at_m"] = new JsonArray(R(s.X), R(s.Z));
                chair["yaw_deg"] = s.YawDeg;
                props[s.PropKey] = chair;
            }
            so["props"] = props;
            scene["set_overrides"] = so;
            // The note appears only when some seats were dropped, because only then does the arc
            // differ from the template's seating.
            if (speaking.Count != ids.Count) notes.Add($"椅子を {speaking.Count} 人の弧（両端の開き {sp2:0}°）に並べ直した");
        }
        // talk.circle is only input for the seating, so it is removed from the output scene.
        scene.Remove("talk");

        var acts = new JsonArray();
        foreach (var a in baseActors.Where(a => speaking.Contains(Str(a["id"]) ?? "")))
            acts.Add(a.DeepClone());
        scene["actors"] = acts;
        if (ids.Except(speaking).Any())
        {
            var so = scene["set_overrides"] as JsonObject ?? new JsonObject();
            var props = so["props"] as JsonObject ?? new JsonObject();
            // Setting a prop to null in set_overrides is what takes the chairs of non-speaking
            // actors out of the set.
            foreach (var id in ids.Except(speaking)) props[seats[id].PropKey] = null;
            so["props"] = props;
            scene["set_overrides"] = so;
        }

        // ── 台詞の音声（最初の台詞は LeadSeconds と最初の間のあと） ──
        var audioCue = new JsonArray { new JsonObject { ["id"] = AudioId, [AudioId] = true, ["at"] = R(LeadSeconds + lines[0].Pause), ["lipsync"] = new JsonObject { ["mode"] = "visemes", ["script"] = AudioId }, ["script"] = new JsonArray(lines.Select((l, i) =>
        {
            var e = new JsonObject { ["id"] = $"s{i + 1}", ["actor"] = l.Actor, ["text"] = l.Text };
            if (l.TextEn is not null) e["text_en"] = l.TextEn;
            // The first entry has no pause_s, because its pause is already included in the cue's
            // start time.
            if (i > 0) e["pause_s"] = R(l.Pause);
            return (JsonNode)e;
        }).ToArray()) } };
        scene["audio"] = audioCue;
        // The scene lasts until the speech audio ends, plus LeadSeconds.
        scene["length_s"] = new JsonObject { ["after_audio"] = AudioId, ["offset_s"] = LeadSeconds };
        if (titled is not "（題名なし）")
        {
            // The title card shows for 2.6 s and appears 0.2 s into the scene.
            var t = new JsonObject { ["kind"] = "name", ["at"] = 0.2, ["duration_s"] = 2.6, ["text"] = titled };
            var titleEn = Str(script["title_en"])?.Trim() is { Length: > 0 } e ? e : null;
            if (titleEn is not null) t["text_en"] = titleEn;
            scene["titles"] = new JsonArray(t);
        }

        // ── 演者ごとの振り・首・顔つき（台詞のマーカーで書く） ──
        foreach (var a in acts.OfType<JsonObject>())
        {
            var id = Str(a["id"]);
            // Keeps any tracks the template actor already has, and only replaces the arm and head
            // tracks when there is something to write.
            var tracks = a["tracks"] as JsonObject ?? new JsonObject();
            var armRight = new JsonArray();
            var armLeft = new JsonArray();
            // Scripted nods and reaction head motions are collected together and then ordered by
            // estimated time, because they share one head track.
            var heads = new List<(double est, JsonObject step)>(); // うなずき・首かしげを見込みの時刻順に並べる
            for (var i = 0; i < lines.Count; i++)
            {
                var l = lines[i];
                if (l.Actor != id || l.Gesture == "none") continue;
                var step = new JsonObject { ["motion"] = l.Gesture, ["at"] = Marker(i, l.GestureDelay) };
                // Nods go to the head track, left-hand gestures go to left_arm with an explicit
                // side, and every other gesture goes to right_arm.
                if (l.Gesture == "nod") heads.Add((lineWindows[i].s + l.GestureDelay, step));
                else if (l.Hand == "left") { step["side"] = "left"; armLeft.Add(step); }
                else armRight.Add(step);
            }
            foreach (var r in reactions.Head.Where(r => r.Actor == id))
            {
                var step = new JsonObject { ["motion"] = r.Motion, ["at"] = Marker(r.Line, r.Offset) };
                // Speed, intensity, repeat and side are written only when they differ from the
                // defaults.
                if (r.Speed != 1) step["speed"] = R(r.Speed);
                if (r.Intensity != 1) step["intensity"] = R(r.Intensity);
                if (r.Repeat > 1) step["repeat"] = r.Repeat;
                if (r.Side is { } side) step["side"] = side;
                heads.Add((r.Est, step));
            }
            var headArr = new JsonArray(heads.OrderBy(x => x.est).Select(x => (JsonNode)x.step).ToArray());
            if (armRight.Count > 0) tracks["right_arm"] = armRight;
            if (armLeft.Count > 0) tracks["left_arm"] = armLeft;
            if (headArr.Count > 0) tracks["head"] = headArr;
            // If the template actor already has a face track, that track is kept as it is and no
            // reaction expressions are added.
            if (!tracks.ContainsKey("face"))
            {
                // A faint smile of weight 0.3 covers 600 s from time 0 as the base expression; the
                // reaction expressions below lie on top of it with over set to true.
                var face = new JsonArray { new JsonObject { ["expr"] = "smile", ["at"] = 0d, ["weight"] = 0.3, ["duration_s"] = 600d } };
                foreach (var f in reactions.Face.Where(f => f.Actor == id).OrderBy(f => f.Est))
                    face.Add(new JsonObject { ["expr"] = f.Expr, ["at"] = Marker(f.Line, f.Offset), ["weight"] = R(f.Weight), ["duration_s"] = R(f.Seconds), ["blend_s"] = R(f.Blend), ["over"] = true });
                tracks["face"] = face;
            }
            a["tracks"] = tracks;
        }

        // 視線の先（演者、または自分のひざ・正面の遠くの点）
        JsonNode AttentionTarget(string actor, string gaze) => SelfGazes.Contains(gaze)
            ? new JsonObject { ["point_m"] = seats[actor].SelfPoint(SelfGazePoint[gaze][0], SelfGazePoint[gaze][1], SelfGazePoint[gaze][2]) }
            : new JsonObject { ["actor"] = gaze };

        // ── 視線（話し手は台本どおり、聞き手は話し手へ少しずつ遅れて向き直る） ──
        foreach (var a in acts.OfType<JsonObject>())
        {
            var id = Str(a["id"]);
            var gazeArr = new JsonArray();
            var firstGaze = lines[0].Actor;
            // At time 0 the first speaker already looks at their first gaze target, and everyone
            // else looks at the first speaker, so nobody has to turn when the scene starts.
            gazeArr.Add(new JsonObject { ["at"] = 0d, ["target"] = id == firstGaze ? AttentionTarget(id, lines[0].Gaze) : new JsonObject { ["actor"] = firstGaze }, ["strength"] = id == firstGaze ? 1 : ListenerStrength, ["blend_s"] = 0d });
            // Remembers whom this actor last turned to, so listeners do not get repeated gaze cues
            // for the same speaker.
            string? prevLooked = null; // いま見ている相手（同じ話し手が続くときは向き直さない）
            for (var i = 0; i < lines.Count; i++)
            {
                var l = lines[i];
                if (l.Actor == id)
                {
                    gazeArr.Add(new JsonObject { ["at"] = Marker(i, l.GazeDelay), ["target"] = AttentionTarget(id, l.Gaze), ["strength"] = 1, ["blend_s"] = SpeakerBlend });
                    prevLooked = l.Gaze;
                }
                else if (prevLooked != l.Actor || i == 0 || lines[i - 1].Actor == id)
                {
                    // 話し手を除いた並びで何人目かによって遅らせる（見られている聞き手はすぐ向く）
                    var rank = speaking.Where(x => x != l.Actor).ToList().IndexOf(id);
                    // The listener being looked at turns after only 0.05 s.
                    var delay = l.Gaze == id ? 0.05 : ListenerDelays[Math.Clamp(rank, 0, ListenerDelays.Length - 1)];
                    gazeArr.Add(new JsonObject { ["at"] = Marker(i, delay), ["target"] = new JsonObject { ["actor"] = l.Actor }, ["strength"] = ListenerStrength, ["blend_s"] = ListenerBlend });
                    prevLooked = l.Actor;
                }
            }
            a["gaze"] = gazeArr;
        }

        // ── カメラ（話し手の上半身へ台詞より先に切り替え、WideEvery 行ごとに全身へ引く） ──
        var camCues = new JsonArray { new JsonObject { ["at"] = 0d, ["frame"] = "full_body", ["actor"] = "all", ["el_deg"] = WideElevation } };
        // Starts at "all" to match the opening wide shot, so a first line that is wide would add
        // no cut.
        var curFrame = "all"; // 全身（引き）
        for (var i = 0; i < lines.Count; i++)
        {
            var l = lines[i];
            var wide = speaking.Count > 1 && i > 0 && i < lines.Count - 1 && i % WideEvery == WideEvery - 1;
            var target = wide ? "all" : l.Actor;
            // Consecutive lines that want the same framing add no cue, so one speaker's run of
            // lines stays on one shot.
            if (target == curFrame) continue;
            // The first cut comes 0.6 s after the first line starts; every later cut comes 0.25 s
            // before its line.
            var frameCue = new JsonObject { ["at"] = Marker(i, i == 0 ? 0.6 : CameraLead) };
            if (wide) { frameCue["frame"] = "full_body"; frameCue["actor"] = "all"; frameCue["el_deg"] = WideElevation; }
            else
            {
                frameCue["frame"] = "upper_body"; frameCue["actor"] = l.Actor;
                // A seat at yaw 30 gives an azimuth of -21; values within 0.5° of zero are left
                // unwritten.
                var azDeg = Math.Clamp(-seats[l.Actor].YawDeg * SpeakerAzShare, -MaxSpeakerAz, MaxSpeakerAz);
                if (Math.Abs(azDeg) > 0.5) frameCue["az_deg"] = R(azDeg);
            }
            camCues.Add(frameCue);
            curFrame = target;
        }
        // Makes the scene end on the wide shot whenever the last cut was a close-up.
        if (curFrame != "all") // 最後の台詞が終わって 0.3 ｓで全身へ戻す
            camCues.Add(new JsonObject { ["at"] = new JsonObject { ["marker"] = "speech/end", ["offset_s"] = 0.3 }, ["frame"] = "full_body", ["actor"] = "all", ["el_deg"] = WideElevation });
        scene["camera"] = camCues;

        // Uses the estimated end of the last line plus TailSeconds, rounded to whole seconds for
        // the summary.
        var totalEst = (int)Math.Round(lineWindows[^1].e + TailSeconds); // 場面の長さの見込み（秒）

        // ── 報告の頭に要約を入れる ──
        notes.Insert(0,
            $"「{titled}」：{speaking.Count} 人（{string.Join("・", speaking.Select(id => id + NameOf(names, id)))}）・{lines.Count} 行・{lines.Sum(l => l.Text.Length)} 字・見込み約 {totalEst} 秒・英語の字幕 {lines.Count(l => l.TextEn is not null)}/{lines.Count} 行");
        // Counts the lines that have no English subtitle; the summary at the top of the notes also
        // reports this count.
        if (lines.Any(l => l.TextEn is null)) notes.Add($"英語の字幕（text_en）が無い行が {lines.Count(l => l.TextEn is null)} 行ある：英語の画面ではその行が日本語の字幕のまま出る（台本に text_en を書く）");
        // Lines and Actors report the kept lines and the speakers who appear, not the raw counts
        // from the script.
        return new Result(scene, problems, notes, titled, lines.Count, speaking.Count);
    }

    /// <summary>写した場面（問題があれば null）と読み込みの報告。</summary>
    public sealed record Result(JsonObject? Scene, IReadOnlyList<string> Problems, IReadOnlyList<string> Notes, string Title, int Lines, int Actors);

    // ── 聞き手・話し手の反応 ──

    /// <summary>行の調子（plain・worry・joy・question・surprise）。</summary>
    internal static string Tone(string text)
    {
        // The checks run in a fixed order of surprise, worry, joy and question; "本当に？すごい！"
        // therefore counts as surprise.
        var t = text.Trim();
        // A line starting with え followed by っ, ー, ？, ！ or 、 also counts as surprise.
        if (SurpriseWords.Any(t.Contains) || Regex.IsMatch(t, "^え[っー？！、]")) return "surprise";
        if (WorryWords.Any(t.Contains)) return "worry";
        if (JoyWords.Any(t.Contains) || t.Contains('！') || t.Contains('!')) return "joy";
        // Question only applies when no surprise, worry or joy cue matched, and it looks only at
        // the end of the line.
        if (t.EndsWith('？') || t.EndsWith('?') || t.EndsWith("かな") || t.EndsWith("かな。")) return "question";
        return "plain";
    }

    /// <summary>首の反応（うなずき・首かしげ）。マーカーは行の番号と、行の始まりからの秒で書く。</summary>
    private sealed record HeadReaction(string Actor, int Line, double Offset, double Est, string Motion, double Speed, double Intensity, int Repeat, string? Side);

    /// <summary>顔つきの反応。</summary>
    private sealed record FaceReaction(string Actor, int Line, double Offset, double Est, string Expr, double Weight, double Seconds, double Blend);

    /// <summary>
    /// The head and face reactions collected by Reactions; Convert turns them into track steps for
    /// each actor.
    /// </summary>
    private sealed record ReactionSet(List<HeadReaction> Head, List<FaceReaction> Face);

    /// <summary>
    /// headFree and headAdd share the per-actor head spans with Convert, so reactions never overlap
    /// scripted nods or one another.
    /// </summary>
    private static ReactionSet Reactions(List<Line> lines, List<(double s, double e)> est, List<string> speaking, Func<string, string, bool> onLeft, Func<string, double, double, double, bool> headFree, Action<string, double, double> headAdd, List<string> notes)
    {
        var head = new List<HeadReaction>();
        var face = new List<FaceReaction>();
        // Sorted so that the summary note always lists the reaction kinds in the same order.
        var counts = new SortedDictionary<string, int>(StringComparer.Ordinal); // 反応の種類 → 回数
        // Counts only nods that were actually added, so when a nod is refused the next plain line
        // tries the same size again.
        var didNod = new Dictionary<string, int>(StringComparer.Ordinal); // 聞き手 → うなずいた回数（交互に大きさを変える）

        void Count(string k) => counts[k] = counts.GetValueOrDefault(k) + 1;

        // 首の反応を足す（ほかの首の動きと重なるときは足さない）。
        bool Sway(string actor, int line, double offset, string motion, double speed, double intensity, int repeat, string? side, string label)
        {
            // A tilt lasts 1.8 s and a nod 1 s; speed divides the length and repeat multiplies it.
            // A nod at speed 1.6 with 2 repeats takes 1.25 s.
            var len = motion == "tilt_head" ? 1.8 : GestureSeconds["nod"];
            var len2 = len / speed * repeat;
            var t = est[line].s + offset;
            // Keeps 0.3 s clear around other head motions; when the head is not free, the reaction
            // is dropped and not counted.
            if (!headFree(actor, t, t + len2, 0.3)) return false;
            headAdd(actor, t, t + len2);
            head.Add(new HeadReaction(actor, line, R(offset), t, motion, speed, intensity, repeat, side));
            Count(label); return true;
        }

        for (var i = 0; i < lines.Count; i++)
        {
            var l = lines[i];
            var dur = est[i].e - est[i].s;
            var tone = Tone(l.Text);
            var listeners = speaking.Where(x => x != l.Actor).ToList();
            // When nobody else speaks there are no reactions at all for that line, including the
            // speaker's own expression.
            if (listeners.Count == 0) continue;
            // Head reactions go only to a listener the speaker is looking at; gazes of "down" or
            // "far" give none.
            var looked = listeners.Contains(l.Gaze) ? l.Gaze : null;
            switch (tone)
            {
                // The tilt ends about 0.7 s after the line when the line is long enough; a 2.0 s
                // line tilts from offset 0.9. The side is the side the speaker is on.
                case "question" when dur >= 1.8 && looked is not null: // 首かしげ（話し手のいる側へ）
                    Sway(looked, i, Math.Max(0.4, dur - 1.1), "tilt_head", 1, 1, 1, onLeft(looked, l.Actor) ? "left" : "right", "首かしげ");
                    break;
                case "joy" when dur >= 2 && looked is not null: // 速い二度うなずき
                    Sway(looked, i, dur * 0.55, "nod", 1.6, 0.7, 2, null, "速い二度うなずき");
                    break;
                case "worry" when dur >= 2.5 && looked is not null: // ゆっくりうなずき
                    Sway(looked, i, dur * 0.5, "nod", 0.7, 1, 1, null, "ゆっくりうなずき");
                    break;
                case "plain" when dur >= ListenerNodMinSeconds && looked is not null: // 大きいうなずきと小さな二度うなずきを交互に
                    var nod = didNod.GetValueOrDefault(looked);
                    // Odd counts give a small double nod and even counts a full nod, so one
                    // listener alternates between them.
                    if (nod % 2 != 0) { if (Sway(looked, i, dur * 0.55, "nod", 1.4, 0.55, 2, null, "小さな二度うなずき")) didNod[looked] = nod + 1; }
                    else if (Sway(looked, i, dur * 0.55, "nod", 1, 1, 1, null, "うなずき")) didNod[looked] = nod + 1;
                    break;
            }
            // On lines of 5 s or more, one listener who is not being looked at also nods faintly
            // at 80% of the line; i % rest.Count rotates which one.
            if (dur >= 5 && tone is not ("surprise" or "question") && listeners.Where(x => x != looked).ToList() is { Count: > 0 } rest)
                Sway(rest[i % rest.Count], i, dur * 0.8, "nod", 1.2, 0.5, 1, null, "ほかの聞き手の小さなうなずき"); // 長い行ではほかの聞き手も小さくうなずく
            foreach (var actor in listeners)
            {
                // The listener being looked at reacts at once; the others wait 0.15 s times (1 +
                // index % 3), so index 1 waits 0.3 s.
                var back = 0.15 * (actor == looked ? 0 : 1 + listeners.IndexOf(actor) % 3); // 見られていない聞き手は少し遅れて
                switch (tone)
                {
                    case "joy":
                        face.Add(new FaceReaction(actor, i, R(dur * 0.45 + back), est[i].s + dur * 0.45 + back, "smile", 0.7, 2.4, 0.5));
                        Count("聞き手の笑顔"); break;
                    case "surprise":
                        face.Add(new FaceReaction(actor, i, R(0.35 + back), est[i].s + 0.35 + back, "surprise", 0.4, 1.4, 0.25));
                        Count("聞き手の驚き"); break;
                    case "worry": // 心配顔 — 弱くゆっくり
                        face.Add(new FaceReaction(actor, i, R(dur * 0.35 + back), est[i].s + dur * 0.35 + back, "angry", 0.15, 2.2, 0.5));
                        Count("聞き手の心配顔"); break;
                    // On a question only the listener being looked at reacts, late in the line.
                    case "question": // 見られている聞き手が目を少し開く
                        if (actor == looked) { face.Add(new FaceReaction(actor, i, R(dur * 0.6), est[i].s + dur * 0.6, "surprise", 0.18, 1.4, 0.4)); Count("聞き手の目を開く"); }
                        break;
                }
            }
            switch (tone)
            {
                case "joy": // 話す人の笑顔
                    // The speaker's smile starts 0.1 s into the line and lasts 90% of the line,
                    // but never less than 1 s.
                    face.Add(new FaceReaction(l.Actor, i, 0.1, est[i].s + 0.1, "smile", 0.6, Math.Max(1, dur * 0.9), 0.4)); Count("話す人の笑顔"); break;
                case "surprise": // 弱い驚き（行の初めから）
                    face.Add(new FaceReaction(l.Actor, i, 0, est[i].s, "surprise", 0.35, 1.2, 0.25)); Count("話す人の驚き"); break;
                case "worry": // 弱い心配顔
                    face.Add(new FaceReaction(l.Actor, i, 0.2, est[i].s + 0.2, "angry", 0.12, Math.Max(1, dur * 0.8), 0.5)); Count("話す人の心配顔"); break;
            }
        }
        // Reports how many lines got each tone and how many reactions of each kind were actually
        // added.
        notes.Add("行の調子（" + string.Join("・", lines.GroupBy(l => Tone(l.Text)).OrderBy(g => g.Key, StringComparer.Ordinal).Select(g => $"{g.Key} {g.Count()}")) + "）から聞き手の反応：" + string.Join("・", counts.Select(c => $"{c.Key} {c.Value}")));
        return new ReactionSet(head, face);
    }

    // ── 読み込みの補助 ──

    private static string NameOf(Dictionary<string, string> names, string id) => names.TryGetValue(id, out var n) ? $"（{n}）" : "";
    /// <summary>
    /// Cuts text to 16 characters plus an ellipsis for notes.
    /// </summary>
    private static string Short(string s) => s.Length > 16 ? s[..16] + "…" : s;

    /// <summary>lo〜hi に収める（書かれていない・数でないときは fallback にして読み込み報告へ）。</summary>
    private static double Clamp(string where, string key, double? v, double fallback, double lo, double hi, List<string> notes, bool written)
    {
        // A missing key falls back quietly; a key that is present but not a number falls back with
        // a note.
        if (v is not { } d) { if (written) notes.Add($"{where}：{key} が数でないので {fallback:0.##} にした"); return fallback; }
        // The 1e-9 tolerance avoids notes for values that sit on a bound; a pause_s of 3 becomes
        // 2.
        if (d < lo - 1e-9 || d > hi + 1e-9) { var d2 = Math.Clamp(d, lo, hi); notes.Add($"{where}：{key} {d:0.##} は {lo:0.##}〜{hi:0.##} の外なので {d2:0.##} にした"); return d2; }
        return d;
    }

    /// <summary>振り gesture を正規化する（手の向きの語は hand に分け、近い語は直して読み込み報告へ）。</summary>
    private static string NormalizeGesture(string where, string? g, List<string> notes, out string? hand)
    {
        hand = null;
        if (g is null) return "none";
        // Lower-cases the value and turns hyphens and spaces into underscores, so "Gesture-Open"
        // becomes "gesture_open".
        var t = g.Trim().ToLowerInvariant().Replace('-', '_').Replace(' ', '_');
        // The first match wins, and the full 左手 and 右手 are tried before 左 and 右;
        // "gesture_open_left" loses "_left" and gives the left hand.
        foreach (var (ja, side) in new[] { ("左手", "left"), ("右手", "right"), ("左", "left"), ("右", "right"), ("_left", "left"), ("left_", "left"), ("_right", "right"), ("right_", "right") })
            if (t.Contains(ja)) { hand = side; t = t.Replace(ja, ""); break; }
        // An "_l" or "_r" suffix counts as a hand only when what remains is a known gesture, as in
        // "touch_hair_r".
        if (hand is null && t.Length > 2 && (t.EndsWith("_l") || t.EndsWith("_r")) && GestureIds.Contains(t[..^2])) { hand = t.EndsWith("_l") ? "left" : "right"; t = t[..^2]; }
        t = t.Trim('_');
        if (GestureIds.Contains(t))
        {
            // A hand written on nod or none is dropped with a note, because those gestures do not
            // use an arm.
            if (hand is not null && !HandGestures.Contains(t)) { notes.Add($"{where}：振り「{g}」の手は {t} には使わない"); hand = null; }
            return t;
        }
        // Matching follows this order, so "point_self" maps to point_chest through "self" before
        // "point" could map it to gesture_open.
        var mapped = t.Contains("nod") || t.Contains("うなず") || t.Contains("頷") ? "nod"
            : t.Contains("chest") || t.Contains("胸") || t.Contains("self") ? "point_chest"
            : t.Contains("hair") || t.Contains("髪") ? "touch_hair"
            : t.Contains("open") || t.Contains("hand") || t.Contains("示") || t.Contains("palm") || t.Contains("point") ? "gesture_open"
            : t is "" or "null" or "no" or "なし" ? "none"
            : null;
        // Every value that is not an exact gesture name gets a note here, even when it maps to
        // "none".
        notes.Add(mapped is null ? $"{where}：振り「{g}」は無い（{string.Join("・", GestureIds)}）ので振りなし" : $"{where}：振り「{g}」は {mapped} として読む");
        return mapped ?? "none";
    }

    /// <summary>
    /// 見る相手 gaze を正規化する — 演者の id のほか自分のひざ（"down"）と正面の遠く（"far"）。
    /// 名前や down・far に近い語は直し、読めないときは前の行の話し手（いなければ down）にして読み込み報告へ。
    /// </summary>
    private static string NormalizeGaze(string where, string actor, string? g, Line? prev, List<string> ids, Dictionary<string, string> byName, List<string> notes)
    {
        var t = g?.Trim();
        // A missing gaze adds no note: the actor looks at the previous speaker when that was
        // someone else, and at their own lap otherwise.
        if (t is null) return prev is { } p && p.Actor != actor ? p.Actor : "down";
        if (ids.Contains(t) || SelfGazes.Contains(t))
        {
            // A speaker cannot look at themselves, so a gaze naming the speaker becomes the same
            // fallback, with a note.
            if (t != actor) return t;
            var fallback = prev is { } pp && pp.Actor != actor ? pp.Actor : "down";
            notes.Add($"{where}：自分（{actor}）は見られないので {fallback} を見る");
            return fallback;
        }
        // A cast name that maps to the speaker is not taken here and falls through to the fuzzy
        // matching below.
        if (byName.TryGetValue(t, out var mapped) && mapped != actor) { notes.Add($"{where}：視線「{t}」は名前なので {mapped} として読む"); return mapped; }
        var lt = t.ToLowerInvariant();
        // "camera" and "audience" always use the fallback; otherwise words like down or lap give
        // "down" and words like far or up give "far".
        var dir = lt is "camera" or "audience" or "カメラ" ? null : (lt.Contains("down") || lt.Contains("lap") || lt.Contains("下") || lt.Contains("ひざ") ? "down" : (lt.Contains("far") || lt.Contains("up") || lt.Contains("遠") || lt.Contains("上") ? "far" : null));
        var fixedDir = dir ?? (prev is { } pq && pq.Actor != actor ? pq.Actor : "down");
        notes.Add($"{where}：視線「{g}」は使えない（演者の鍵・down・far）ので {fixedDir} にした");
        return fixedDir;
    }

    // ── 場面ファイル ──

    /// <summary>場面を、頭に出どころのコメントをつけた JSON の文字にする。</summary>
    public static string SceneFileText(JsonObject scene, string scriptName, string title)
    {
        var sb = new StringBuilder();
        // The output starts with two comment lines before the JSON: the source script and title
        // stamped with the current local time, and a reminder to edit the script or template
        // instead of this file.
        sb.Append("// 何人もの芝居の台本（").Append(Schema).Append("）「").Append(title).Append("」をアプリの中で写した場面（台本 ").Append(scriptName).Append("、").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture)).Append("）。\n")
          .Append("// 手で直さず、台本かひな形（").Append(BasePackagePath).Append("）を直して写し直す。\n");
        sb.Append(scene.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
        sb.Append('\n');
        return sb.ToString();
    }

    /// <summary>演者の座る椅子（位置と向き）。</summary>
    private sealed record Seat(string ActorId, string PropKey, double X, double Z, double YawDeg)
    {
        /// <summary>
        /// Yaw 0 faces (0, -1); yaw 90 faces (-1, 0).
        /// </summary>
        public (double x, double z) Front => (-Math.Sin(YawDeg * Math.PI / 180d), -Math.Cos(YawDeg * Math.PI / 180d)); // yaw 0 は（0, -1）= 正面
        /// <summary>
        /// Yaw 0 gives Right = (-1, 0); yaw 90 gives (0, 1).
        /// </summary>
        public (double x, double z) Right => (-Math.Cos(YawDeg * Math.PI / 180d), Math.Sin(YawDeg * Math.PI / 180d)); // 演者の右
        /// <summary>
        /// Offsets right and forward from the seat; "down" on a seat at (0, 2) with yaw 0 gives the
        /// point (0, 0.5, 1.1).
        /// </summary>
        public JsonArray SelfPoint(double right, double y, double front) => new(R(X + Right.x * right + Front.x * front), R(y), R(Z + Right.z * right + Front.z * front));
    }

    /// <summary>台詞 1 行（台本の lines の 1 行）。</summary>
    private sealed record Line(int No, string Actor, string Text, double Pause, string Gesture, double GestureDelay, string Gaze, double GazeDelay, string? Hand = null, bool HandWritten = false, string? TextEn = null);
}
