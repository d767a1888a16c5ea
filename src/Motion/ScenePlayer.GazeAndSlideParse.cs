/*
 * Reads the gaze, presentation and slide sections of a parsed scene script into records,
 * collecting readable problem messages instead of failing, except for a few structural slide
 * errors that throw. ResolveGaze walks each actor's gaze entries in order with a time cursor and
 * checks each one, producing segments sorted by start time. GazeAt later blends between the last
 * two segments reached at a time. ParseSlides resolves each slide time against a markers
 * dictionary that it also writes into, so a slide or video can refer only to markers defined
 * before it. VideoProblem checks one slide's video against its neighbours and the scene length,
 * and VideoAt finds the slide whose video covers a time.
 */
using System.Globalization;
using System.Text.Json;

namespace NorroRia.Motion;

public sealed partial class ScenePlayer
{
    /// <summary>
    /// Failing entries add a message to problems and are skipped, so the returned list holds only
    /// accepted entries, sorted by start; a null gaze list yields an empty list.
    /// </summary>
    private static List<GazeSegment> ResolveGaze(Actor actor, Scene scene, List<string> problems)
    {
        var segments = new List<GazeSegment>();
        var entries = actor.Gaze;
        if (entries is null)
            return segments;
        // With no song, one beat counts as 0.5 s; the beat is the default blend length below.
        var beat = scene.Song?.BeatSeconds ?? 0.5;
        var cursor = 0.0;
        foreach (var (entry, index) in entries.Select((e, i) => (e, i)))
        {
            var from = $"視線（gaze）の {index + 1} 番目";
            // The cursor moves before the error checks, so an entry that is later rejected still
            // sets the reference time for the entry after it.
            var at = ResolveAt(entry.At, cursor, scene, from, problems);
            cursor = at;
            if (entry.Error is { } bad)
            {
                problems.Add($"{from}：{bad}");
                continue;
            }
            var target = entry.Target;
            // 視線の向かい先が役者なら、自分ではなく登場人物の誰かであること。
            if (target.Kind == GazeActor)
            {
                if (target.ActorId == actor.Id)
                {
                    problems.Add($"{from}：自分（{actor.Id}）は見られない");
                    continue;
                }
                // A target actor must be another scene actor; the message lists every actor id to
                // help correct the entry.
                if (scene.Actors.All(x => x.Id != target.ActorId))
                {
                    problems.Add($"{from}：actor「{target.ActorId}」が登場人物に無い（{string.Join("・", scene.Actors.Select(x => x.Id))}）");
                    continue;
                }
            }
            // Strength defaults to 0.5 and must lie in 0 to 1 inclusive; NaN fails neither
            // comparison and is kept.
            var strength = entry.Strength ?? 0.5;
            if (strength is < 0 or > 1)
            {
                problems.Add($"{from}：strength {strength.ToString(CultureInfo.InvariantCulture)} は 0〜1 の外");
                continue;
            }
            // なめらかに切り替わる長さは、指定が無ければ 1 拍（beat_s）。
            var blend = entry.BlendSeconds ?? beat;
            if (blend < 0)
            {
                problems.Add($"{from}：blend_s は 0 以上");
                continue;
            }
            // An out-of-range time is reported but not skipped, so that segment is still added.
            if (at < 0 || at > scene.LengthSeconds)
                problems.Add($"{from}：at {at:0.##} 秒が場面の長さ {scene.LengthSeconds:0.##} 秒の外");
            // 前の項目より手前に戻れるのは目印（marker）で指定したときだけ
            if (segments.Count > 0 && at < segments[^1].Start - 1e-9 && entry.At.Marker is null)
            {
                problems.Add($"{from}：前の項目（{segments[^1].Start:0.##} 秒）より前");
                continue;
            }
            // そこ（と重なる先）の視線はここからの視線に置き換える
            while (segments.Count > 0 && segments[^1].Start > at + 1e-9)
                segments.RemoveAt(segments.Count - 1);
            // A none target always stores strength 0, so blending toward it fades the strength
            // out.
            segments.Add(new GazeSegment(at, target, target.IsNone ? 0 : strength, blend));
        }
        return segments;
    }

    /// <summary>
    /// 場面の時刻 <paramref name="t"/> の視線（前の向きから今の向きへ、切り替えの長さでなめらかに移る）。
    /// まだ視線の項目が無いか、前も今も向かい先が無い（none）ときは null。
    /// </summary>
    public GazeState? GazeAt(double t)
    {
        // Linear scan for the last segment started by t; this relies on ResolveGaze keeping starts
        // in order. Before the first start, j stays -1.
        var j = -1;
        for (var i = 0; i < GazeSegments.Count; i++)
            if (GazeSegments[i].Start <= t + 1e-9) j = i;
        if (j < 0)
            return null;
        var segment = GazeSegments[j];
        var none = new GazeTarget(GazeNone, null, 0.0, 0, 0);
        // The first segment blends in from a none target of strength 0 starting at the same time.
        var from = j > 0 ? GazeSegments[j - 1] : new GazeSegment(segment.Start, none, 0, 0);
        // Blend progress: with start 2 s, blend 0.5 s and t 2.25 s, Smooth gets 0.5. A zero blend
        // jumps straight to the new target.
        var k = segment.BlendSeconds > 0 ? Smooth((t - segment.Start) / segment.BlendSeconds) : 1.0;
        // 前も今も向かい先が無いなら視線は無い。
        if (segment.Target.IsNone && from.Target.IsNone)
            return null;
        return new GazeState(from.Target, from.Strength, segment.Target, segment.Strength, k);
    }

    /// <summary>
    /// レイヤーごとの動きの視線の強さ（<paramref name="gazeOf"/>、0〜1）から、視線の足し算に掛ける比を求める。
    /// レイヤー 0 の重みは 1 からレイヤー 1 の最大の重みを引いたもの。強さが 1 以上の動きは比を変えない。
    /// </summary>
    public static double MotionGazeFactor(IReadOnlyList<LayerState> layers, Func<string, double> gazeOf)
    {
        // Amplitude is the largest layer-1 weight, or 0 when there is no layer-1 state.
        var amplitude = layers.Where(l => l.Layer == 1).Select(l => l.Weight).DefaultIfEmpty(0).Max();
        var factor = 1.0;
        foreach (var state in layers)
        {
            var amount = gazeOf(state.Motion);
            if (amount >= 1)
                continue;
            // Layer 0 uses the share left after layer 1. Example: layer 1 has weight 0.6 and
            // amount 0.5, giving a factor of 0.7. Layer 0 then has weight 0.4 and amount 0, giving
            // 0.7 × 0.6 = 0.42.
            var weight = state.Layer == 0 ? 1 - amplitude : state.Weight;
            factor *= 1 - Math.Clamp(weight, 0, 1) * (1 - amount);
        }
        return factor;
    }

    /// <summary>場面のめくり方の長さの初期値（秒）。cut と分からない種類は 0。</summary>
    public static double DefaultTransitionSeconds(string type) => type switch
    {
        TransitionDissolve => 0.4,
        TransitionFade => 0.6,
        _ => 0.0,
    };

    /// <summary>
    /// A missing or null presentation gives null. Any other bad input gives a spec that falls back
    /// to time advance and no transition, and carries its problems.
    /// </summary>
    private static PresentationSpec? ParsePresentation(JsonElement root)
    {
        if (!root.TryGetProperty("presentation", out var element) || element.ValueKind == JsonValueKind.Null)
            return null;
        var problems = new List<string>();
        if (element.ValueKind != JsonValueKind.Object)
        {
            problems.Add("presentation はオブジェクト（{\"advance\": …, \"transition\": …}）で書く");
            return new PresentationSpec(AdvanceTime, null, problems);
        }
        var advance = AdvanceTime;
        if (element.TryGetProperty("advance", out var a))
        {
            // A non-string advance value reports its raw JSON text, because there is no string to
            // quote.
            var value = a.ValueKind == JsonValueKind.String ? a.GetString() : null;
            if (value is AdvanceTime or AdvanceManual)
                advance = value;
            else
                problems.Add($"presentation.advance「{value ?? a.ToString()}」は分からない（time・manual）。time にする");
        }
        SlideTransition? transition = null;
        if (element.TryGetProperty("transition", out var t))
        {
            // A rejected transition leaves transition null, which the message describes as a cut.
            var (parsed, message) = ParseTransition(t);
            if (message is not null)
                problems.Add($"presentation.transition：{message}。cut にする");
            else
                transition = parsed;
        }
        return new PresentationSpec(advance, transition, problems);
    }

    /// <summary>めくり方の書き方：cut のような名前、または { "type": "dissolve", "duration_s": 0.4 }。</summary>
    private static (SlideTransition? Value, string? Error) ParseTransition(JsonElement e)
    {
        // Accepts a bare type name or an object. An object without a string type leaves type null
        // and is rejected below.
        string? type = null;
        double? seconds = null;
        if (e.ValueKind == JsonValueKind.String)
            type = e.GetString();
        else if (e.ValueKind == JsonValueKind.Object)
        {
            if (e.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String)
                type = t.GetString();
            // A non-numeric duration_s is rejected at once, before the type is even checked.
            if (e.TryGetProperty("duration_s", out var d))
            {
                if (d.ValueKind == JsonValueKind.Number)
                    seconds = d.GetDouble();
                else
                    return (null, "duration_s は秒の数");
            }
        }
        else
        {
            return (null, "transition は種類の名前（cut・dissolve・fade）か {\"type\", \"duration_s\"}");
        }
        if (type is null || Array.IndexOf(TransitionTypes, type) < 0)
            return (null, $"めくり方「{type}」は分からない（{string.Join("・", TransitionTypes)}）");
        // A cut ignores any duration_s.
        if (type == TransitionCut)
            return (SlideTransition.Cut, null);
        // Example: {"type":"fade"} takes 0.6 s. A duration_s of 0.01 or 6 is rejected by the 0.05
        // to 5 s range.
        var value = seconds ?? DefaultTransitionSeconds(type);
        if (value is < 0.05 or > 5.0)
            return (null, $"めくりの長さ duration_s {value.ToString("0.##", CultureInfo.InvariantCulture)} 秒は 0.05〜5 の外");
        return (new SlideTransition(type, value), null);
    }

    /// <summary>
    /// A slides value that is not an array, or an entry that is not an object, throws
    /// FormatException. Other faults keep only the first problem (via ??=) on the cue, and the cue
    /// is still added.
    /// </summary>
    private static List<SlideCue>? ParseSlides(JsonElement root, Dictionary<string, double> markers, Song song)
    {
        if (!root.TryGetProperty("slides", out var element) || element.ValueKind == JsonValueKind.Null)
            return null;
        if (element.ValueKind != JsonValueKind.Array)
            throw new FormatException("slides はめくりの並び（[{\"at\": …, \"file\": …, \"page\": …}]）で書く");
        var cues = new List<SlideCue>();
        var usedIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var e in element.EnumerateArray())
        {
            // Every entry that does not throw is added, so number is its 1-based position in the
            // array.
            var number = cues.Count + 1;
            if (e.ValueKind != JsonValueKind.Object)
                throw new FormatException($"slides の {number} 番目はオブジェクト（{{\"at\", \"file\", \"page\"}}）で書く");
            string? problem = null;
            var file = Str("file") ?? "";
            if (file.Length == 0)
                problem = "file（場面のフォルダからのファイル）が無い";
            int? page = null;
            if (e.TryGetProperty("page", out var pg))
            {
                if (pg.ValueKind == JsonValueKind.Number && pg.TryGetInt32(out var n))
                    page = n;
                else problem ??= "page はページの番号（1 から）";
            }
            var id = Str("id");
            if (id is { Length: 0 })
                id = null;
            // Because of short-circuiting, an id containing '/' is never put in usedIds. For a
            // duplicate, the first slide keeps the id and later ones lose it.
            if (id is not null && (id.Contains('/') || !usedIds.Add(id)))
            {
                problem ??= id.Contains('/') ? $"id「{id}」に / は使えない" : $"id「{id}」が重なっている";
                id = null; // 使えない id は無かったことにする
            }
            At at;
            try
            {
                // A missing at, or one that ParseAt rejects, falls back to time 0; a rejected at
                // also records the message.
                at = e.TryGetProperty("at", out var a) ? ParseAt(a, song) : new At(0, null, false, 0);
            }
            catch (FormatException ex)
            {
                at = new At(0, null, false, 0);
                problem ??= ex.Message;
            }
            double? marker = null;
            // marker stays null when no time can be fixed, and such a slide adds no marker entry.
            if (at.AfterPrevious)
                problem ??= "めくりの at は数・{\"marker\": …}・{\"bar\": N}（after は使えない）";
            else if (at.Seconds is { } s)
                marker = s + at.Offset;
            else if (at.Marker is { } m)
            {
                // Only markers defined before this slide (or passed in) are found here.
                if (markers.TryGetValue(m, out var when))
                    marker = when + at.Offset;
                else problem ??= $"目印「{m}」が無い";
            }
            SlideTransition? transition = null;
            if (e.TryGetProperty("transition", out var tr))
            {
                var (parsed, message) = ParseTransition(tr);
                if (message is not null)
                    problem ??= message;
                else
                    transition = parsed;
            }
            bool? wait = null;
            if (e.TryGetProperty("wait", out var w))
            {
                if (w.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    wait = w.GetBoolean();
                else problem ??= "wait は true か false";
            }
            var cue = new SlideCue(number, id, at, marker, file, page, Str("screen"), problem, transition, wait, null);
            // The slide's own start is stored under its marker key, replacing any earlier value
            // with the same key.
            if (marker is { } when_)
                markers[cue.Marker] = when_;
            // 動画：めくりの上に重ねて流す動画。始まりと終わりの時刻を目印に足す。
            if (e.TryGetProperty("video", out var vid) && vid.ValueKind != JsonValueKind.Null)
            {
                // The slide's start becomes the video's default start.
                var video = ParseVideo(vid, marker, markers, song);
                cue = cue with { Video = video };
                // Video start and end markers exist only when the start is known. A missing
                // duration counts as 0, so both markers then share one time.
                if (video.Start is { } vs)
                {
                    markers[cue.VideoMarker] = vs; // 動画を流し始める印
                    markers[cue.VideoEndMarker] = vs + video.Duration; // と終わり
                }
            }
            cues.Add(cue);

            // Returns null for an absent or non-string property.
            string? Str(string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        }
        return cues;
    }

    /// <summary>動画の読み方。場面のめくりの上に重ねて流す動画の置き方。</summary>
    private static SlideVideo ParseVideo(JsonElement v, double? cueStart, Dictionary<string, double> markers, Song song)
    {
        // A non-object video gives an empty record carrying only the error.
        if (v.ValueKind != JsonValueKind.Object)
            return new SlideVideo("", new At(0, null, false, 0), null, 0, true, 1, "video は {\"file\", \"duration_s\", …} で書く");
        string? problem = null;
        var file = v.TryGetProperty("file", out var f) && f.ValueKind == JsonValueKind.String ? f.GetString() ?? "" : "";
        if (file.Length == 0)
            problem = "video の file（場面のフォルダからの動画）が無い";
        double? seconds = null;
        // duration_s is required; audio defaults to true and volume to 1, and volume must lie in 0
        // to 1.
        if (v.TryGetProperty("duration_s", out var d) && d.ValueKind == JsonValueKind.Number)
            seconds = d.GetDouble();
        else problem ??= "video の duration_s（再生する長さの秒）が無い";
        var audio = true;
        if (v.TryGetProperty("audio", out var a))
        {
            if (a.ValueKind is JsonValueKind.True or JsonValueKind.False)
                audio = a.GetBoolean();
            else problem ??= "video の audio は true か false";
        }
        double volume = 1;
        if (v.TryGetProperty("volume", out var vo))
        {
            if (vo.ValueKind == JsonValueKind.Number && vo.GetDouble() is >= 0 and <= 1)
                volume = vo.GetDouble();
            else problem ??= "video の volume は 0〜1 の数";
        }
        // 流し始める時刻 — at の書き方はめくりの at と同じ（数・{"bar": N}・{"marker": "名前"}。after は使えない）。省略したらめくりの時刻。
        var at = new At(0, null, false, 0);
        // This stays null when the slide's own time could not be fixed.
        double? start = cueStart;
        if (v.TryGetProperty("at", out var vAt))
        {
            try
            {
                at = ParseAt(vAt, song);
                if (at.AfterPrevious)
                {
                    problem ??= "video の at は数・{\"marker\": …}（after は使えない）";
                    start = null;
                }
                else if (at.Seconds is { } s)
                    start = s + at.Offset;
                else if (at.Marker is { } m)
                    start = markers.TryGetValue(m, out var when) ? when + at.Offset : null;
                // The missing-marker message is kept only if no earlier problem was recorded.
                if (start is null && at.Marker is { } miss && !at.AfterPrevious && problem is null)
                    problem = $"video の at の目印「{miss}」が無い";
            }
            catch (FormatException ex)
            {
                problem ??= "video の at：" + ex.Message;
                start = null;
            }
        }
        return new SlideVideo(file, at, start, seconds ?? 0, audio, volume, problem);
    }

    /// <summary>めくりの動画の問題（ファイル・長さ・始まりと終わりの時刻）。無いなら null。
    /// <paramref name="unsupported"/> が null でなければそれを返す。</summary>
    public static string? VideoProblem(SlideCue c, SlideCue? next, string sceneDir, double lengthSeconds, string? unsupported)
    {
        // Checks run in a fixed order and the first failure is returned: parse error, unsupported,
        // path, extension, file on disk, duration, start, then the three time bounds.
        var v = c.Video;
        if (v is null)
            return null;
        if (v.Error is { } bad)
            return bad;
        if (unsupported is not null)
            return unsupported;
        var ext = Path.GetExtension(v.File).ToLowerInvariant();
        // Rooted paths and '..' segments are rejected before the disk is touched; both separators
        // are split so either style is caught.
        if (Path.IsPathRooted(v.File) || v.File.Split('/', '\\').Contains(".."))
            return "動画の file は場面のフォルダの中（.. と絶対パスは使えない）";
        if (Array.IndexOf(VideoExtensions, ext) < 0)
            return "動画の拡張子が違う（流せるのは " + string.Join("・", VideoExtensions) + "）";
        if (!File.Exists(Path.Combine(sceneDir, v.File)))
            return "動画のファイル " + v.File + " が無い";
        if (v.Duration <= 0 || v.Duration > MaxVideoSeconds)
            return $"動画の duration_s {v.Duration.ToString("0.##", CultureInfo.InvariantCulture)} 秒は 0 より大きく {MaxVideoSeconds.ToString("0", CultureInfo.InvariantCulture)} 秒まで";
        if (v.Start is not { } s)
            return "動画の始まりの時刻が決まらない";
        // Times within 1e-6 s count as equal. Example: with the next slide at 20 s, a video ending
        // at 21 s is reported.
        if (c.Start is { } ws && s < ws - 1e-6)
            return $"動画の始まり {s.ToString("0.##", CultureInfo.InvariantCulture)} 秒がめくり（{ws.ToString("0.##", CultureInfo.InvariantCulture)} 秒）より前";
        if (next?.Start is { } we && v.End > we + 1e-6)
            return $"動画の終わり {v.End.ToString("0.##", CultureInfo.InvariantCulture)} 秒が次のめくり（{we.ToString("0.##", CultureInfo.InvariantCulture)} 秒）より後";
        if (v.End > lengthSeconds + 1e-6)
            return $"動画の終わり {v.End.ToString("0.##", CultureInfo.InvariantCulture)} 秒が場面の長さ {lengthSeconds.ToString("0.##", CultureInfo.InvariantCulture)} 秒の外";
        return null;
    }

    /// <summary>場面を流す時刻 <paramref name="t"/> で動画が流れているめくり（無いなら null）。</summary>
    public static SlideCue? VideoAt(IEnumerable<SlideCue> cues, double t) =>
        cues.FirstOrDefault(c => c.Video is { } v && v.Contains(t));
}
