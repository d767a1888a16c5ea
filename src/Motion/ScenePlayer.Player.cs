/*
 * Parses pieces of a scene script held as System.Text.Json elements, such as place, sit, moves,
 * garment motion, motion entries and timing, into records, and turns recorded lines and titles
 * into timed caption cues that fade in and out. ParseAt turns each timing spec into an At record:
 * plain seconds, a marker name, "after previous", or a song bar converted to a marker plus a
 * seconds offset. ParseMoves and ParseEntry both rely on ParseAt. For captions, ResolveCaptions
 * writes script problems and notes into caller-owned lists, and BuildCaptions builds the cue list
 * from LineWindows and CaptionTextOf. CaptionsAt reads the Captions property at playback time, and
 * that property can only be set inside the class.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Text.Json;

namespace NorroRia.Motion;

/// <summary>
/// 台本の場所指定「place」と動き（moves）・時刻（at）を読む。
/// 椅子（sit）は物の鍵の目印の名前だけで引く（越す先と向きは椅子から。at_m・yaw_deg は一緒に書けない）。
/// 字幕は録音の文ごとに出す。
/// </summary>
public sealed partial class ScenePlayer
{
    /// <summary>文の中の空欄「{名前}」を fields の値で埋める。値の無い空欄はそのまま残し、missing に名前を足す。</summary>
    public static string FillFields(
        string text, IReadOnlyDictionary<string, string> fields, ICollection<string> missing = null)
        => Regex.Replace(text, @"\{([^{}\s]+)\}", m =>
        {
            // A null fields map counts as having no values, so every placeholder stays in the
            // text. The pattern matches only braces with no inner brace or whitespace, so "{a b}"
            // is left alone. For example, "Hi {name}" with name=Ann becomes "Hi Ann".
            if (fields != null && fields.TryGetValue(m.Groups[1].Value, out var value))
                return value;
            // A name is added once per occurrence, so one placeholder used twice is listed twice;
            // callers apply Distinct before reporting.
            missing?.Add(m.Groups[1].Value);
            return m.Value;
        });

    private static string ParseSit(JsonElement e)
    {
        // No sit key means the place is not a seat, and the caller gets null.
        if (!e.TryGetProperty("sit", out var k))
            return null;
        // A sit value that is not a string becomes a null key, so it fails the format check below
        // instead of throwing elsewhere. "chair/seat" passes; "chair", "/seat" and "a/b/c" throw.
        string key = k.ValueKind == JsonValueKind.String ? k.GetString() : null;
        var parts = key?.Split('/');
        if (parts == null || parts.Length != 2 || parts[0].Length == 0 || parts[1].Length == 0)
            throw new FormatException("place の sit は \"物の鍵/目印の名前\"（例 \"chair/seat\"）");
        // Even a valid sit is rejected if at_m or yaw_deg is present; the mere presence of the key
        // triggers this, whatever its value.
        if (e.TryGetProperty("at_m", out _) || e.TryGetProperty("yaw_deg", out _))
            throw new FormatException("place の sit は at_m・yaw_deg と一緒に書けない（座る位置と向きは椅子から決まる）");
        return key;
    }

    private static Place ParsePlace(JsonElement e)
    {
        // A missing at_m or yaw_deg leaves its value at 0, so an empty object places the actor at
        // the origin with yaw 0. Values are narrowed from double to float.
        float x = 0, z = 0, yaw = 0;
        if (e.TryGetProperty("at_m", out var at))
        {
            if (at.ValueKind != JsonValueKind.Array || at.GetArrayLength() != 2
                || at[0].ValueKind != JsonValueKind.Number || at[1].ValueKind != JsonValueKind.Number)
                throw new FormatException("place の at_m は [x, z]（m）");
            x = (float)at[0].GetDouble();
            z = (float)at[1].GetDouble();
        }
        if (e.TryGetProperty("yaw_deg", out var a))
        {
            if (a.ValueKind != JsonValueKind.Number) throw new FormatException("place の yaw_deg は数（度）");
            yaw = (float)a.GetDouble();
        }
        return new Place(x, z, yaw);
    }

    private static IReadOnlyList<PlaceMove> ParseMoves(JsonElement e, Song song)
    {
        if (e.ValueKind != JsonValueKind.Array)
            throw new FormatException("moves は [{\"at\": …, \"to_m\": [x, z], \"beats\": N}] の配列");
        var list = new List<PlaceMove>();
        foreach (var m in e.EnumerateArray())
        {
            // Entries with any of these keys are skipped here without any checks, even if they
            // also carry to_m, so this list holds only plain to_m moves.
            if (m.ValueKind == JsonValueKind.Object
                && (m.TryGetProperty("sit", out _) || m.TryGetProperty("stand", out _)
                    || m.TryGetProperty("speed", out _) || m.TryGetProperty("face_deg", out _)
                    || m.TryGetProperty("door", out _) || m.TryGetProperty("to", out _)
                    || m.TryGetProperty("upright", out _)))
                continue;
            if (!m.TryGetProperty("to_m", out var to) || to.ValueKind != JsonValueKind.Array
                || to.GetArrayLength() != 2
                || to[0].ValueKind != JsonValueKind.Number || to[1].ValueKind != JsonValueKind.Number)
                throw new FormatException("moves の to_m は [x, z]（m）");
            // A move without an at starts at 0 seconds.
            var at = m.TryGetProperty("at", out var a) ? ParseAt(a, song) : new At(0, null, false, 0);
            // The optional beats, duration_s and travel values become null when they have the
            // wrong JSON type. No error is raised for them.
            double? beats = m.TryGetProperty("beats", out var f) && f.ValueKind == JsonValueKind.Number
                ? f.GetDouble() : null;
            double? dur = m.TryGetProperty("duration_s", out var g) && g.ValueKind == JsonValueKind.Number
                ? g.GetDouble() : null;
            string travel = m.TryGetProperty("travel", out var h) && h.ValueKind == JsonValueKind.String
                ? h.GetString() : null;
            list.Add(new PlaceMove(at, (float)to[0].GetDouble(), (float)to[1].GetDouble(), beats, dur, travel));
        }
        return list;
    }

    /// <summary>
    /// A string names the garment and sets the segment flag to false. For an object, the default
    /// name is null when "default" is absent, and the flag is true only when "segments" is a
    /// non-empty array.
    /// </summary>
    private static GarmentMotion ParseGarmentMotion(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.String => new GarmentMotion(GarmentName(e), false),
        JsonValueKind.Object => new GarmentMotion(
            e.TryGetProperty("default", out var d) ? GarmentName(d) : null,
            e.TryGetProperty("segments", out var s) && s.ValueKind == JsonValueKind.Array && s.GetArrayLength() > 0),
        _ => throw new FormatException("garment_motion は文字列か {\"default\": …}"),
    };

    private static Entry ParseEntry(JsonElement e, Song song)
    {
        // An entry without an at starts at 0 seconds, the same as a move.
        var at = e.TryGetProperty("at", out var a) ? ParseAt(a, song) : new At(0, null, false, 0);
        string repeatMode = null;
        int? repeatCount = null;
        if (e.TryGetProperty("repeat", out var r))
        {
            // A number in repeat is a count, and any other value is read as a mode string, so only
            // one of repeatCount and repeatMode is ever set.
            if (r.ValueKind == JsonValueKind.Number)
                repeatCount = r.GetInt32();
            else
                repeatMode = r.GetString();
        }
        // over is true only for a JSON true; the string "true" or the number 1 give false.
        bool over = e.TryGetProperty("over", out var o) && o.ValueKind == JsonValueKind.True;
        return new Entry(Str(e, "motion"), Str(e, "expr"), at, repeatMode, repeatCount,
            Num(e, "blend_s"), Num(e, "weight"), Num(e, "duration_s"), Str(e, "side"),
            Num(e, "speed"), Num(e, "intensity"), Num(e, "from_s"), over);
    }

    private static At ParseAt(JsonElement a, Song song)
    {
        if (a.ValueKind == JsonValueKind.Number)
            return new At(a.GetDouble(), null, false, 0);
        if (a.ValueKind == JsonValueKind.Object)
        {
            // offset_s applies to every object form. The forms are checked in order: marker first,
            // then after, then bar, then section.
            double offset = a.TryGetProperty("offset_s", out var off) ? off.GetDouble() : 0;
            if (a.TryGetProperty("marker", out var marker))
                return new At(null, marker.GetString(), false, offset);
            // An after value other than "previous" falls through to the bar and section checks,
            // and to the final error if neither is present.
            if (a.TryGetProperty("after", out var after) && after.GetString() == "previous")
                return new At(null, null, true, offset);
            // A bar key counts as a whole-song bar only when section is absent; next to section it
            // means a bar inside that section.
            if (!a.TryGetProperty("section", out _) && a.TryGetProperty("bar", out var barEl))
            {
                if (song == null)
                    throw new FormatException("at を {\"bar\": N} で書くには最上位に song（テンポと小節）が要る");
                if (barEl.ValueKind != JsonValueKind.Number)
                    throw new FormatException("at の bar は小節の番号（1 始まり）");
                int bar = barEl.GetInt32();
                int beat = a.TryGetProperty("beat", out var beatEl) && beatEl.ValueKind == JsonValueKind.Number
                    ? beatEl.GetInt32() : 1;
                // Bar Bars+1 is allowed so a time can sit right after the last bar. With
                // BeatSeconds 0.5, {"bar":3,"beat":2,"offset_s":0.1} gives marker "<AudioId>/bar3"
                // with offset 0.6.
                if (bar < 1 || bar > song.Bars + 1)
                    throw new FormatException($"at の bar {bar} は song の小節 1〜{song.Bars + 1} の外");
                if (beat < 1 || beat > song.BeatsPerBar)
                    throw new FormatException($"at の beat {beat} は 1〜{song.BeatsPerBar} の外");
                return new At(null, $"{song.AudioId}/bar{bar}", false, (beat - 1) * song.BeatSeconds + offset);
            }
            if (a.TryGetProperty("section", out var sectionEl))
            {
                var sections = song?.Sections;
                if (sections == null)
                    throw new FormatException("at を {\"section\": …} で書くには song に sections が要る");
                string id = sectionEl.GetString();
                var section = sections.FirstOrDefault(x => x.Id == id);
                if (section == null)
                    throw new FormatException($"at の section「{id}」が song の sections に無い（{string.Join("・", sections.Select(x => x.Id))}）");
                int bar = a.TryGetProperty("bar", out var barIn) && barIn.ValueKind == JsonValueKind.Number
                    ? barIn.GetInt32() : 1;
                // A negative bar counts from the section's end. If the section starts at song bar
                // 9 and has 8 bars, bar 1 maps to 9 and bar -1 maps to 9+8-1 = 16. Bar 0 is
                // rejected.
                if (bar == 0 || bar > section.Bars || bar < -section.Bars)
                    throw new FormatException($"at の段落「{id}」の bar {bar} は 1〜{section.Bars}（−1 は最後の小節）の外");
                int songBar = bar > 0 ? section.Bar + bar - 1 : section.Bar + section.Bars + bar;
                int beat = a.TryGetProperty("beat", out var beatEl) && beatEl.ValueKind == JsonValueKind.Number
                    ? beatEl.GetInt32() : 1;
                if (beat < 1 || beat > song.BeatsPerBar)
                    throw new FormatException($"at の beat {beat} は 1〜{song.BeatsPerBar} の外");
                return new At(null, $"{song.AudioId}/bar{songBar}", false, (beat - 1) * song.BeatSeconds + offset);
            }
        }
        throw new FormatException("at は数、{\"marker\": …}、{\"after\": \"previous\"}、{\"bar\": N} か {\"section\": …} のどれか");
    }

    public Scene Source { get; }
    public string ActorId { get; }
    public IReadOnlyList<Segment> Segments { get; }
    public IReadOnlyList<ExprSegment> Exprs { get; }
    public IReadOnlyList<(AudioClip clip, AudioEnvelope envelope)> Lips { get; }

    public void UseVisemes(VisemeMap map) => Visemes = map;

    /// <summary>録音のどれかが口形のくちパクを持つか。</summary>
    public bool HasVisemeLipsync
        => Lips.Any(l => l.clip.Lipsync is { IsVisemes: true });

    /// <summary>場面の出来。台帳に載せるもの。</summary>
    public IReadOnlyList<string> Problems { get; }
    /// <summary>場面の注記。間違いではないので出来に出さない。</summary>
    public IReadOnlyList<string> Notes { get; }

    /// <summary>
    /// Holds VisemeMap.Default until UseVisemes replaces it.
    /// </summary>
    public VisemeMap Visemes { get; private set; } = VisemeMap.Default;

    /// <summary>
    /// Keys are compared ordinally. The dictionary is empty until assigned inside the class.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyList<(double a, double b)>> LipGates { get; private set; }
        = new Dictionary<string, IReadOnlyList<(double a, double b)>>(StringComparer.Ordinal);

    public IReadOnlyList<CaptionCue> Captions { get; private set; } = Array.Empty<CaptionCue>();
    public IReadOnlyList<PlaceSeg> PlacePath { get; private set; } = Array.Empty<PlaceSeg>();
    public IReadOnlyList<GazeSegment> GazeSegments { get; private set; } = Array.Empty<GazeSegment>();

    private ScenePlayer(
        Scene source, string actorId, List<Segment> segments, List<ExprSegment> exprs,
        List<string> problems, List<string> notes, List<(AudioClip clip, AudioEnvelope envelope)> lips)
    {
        Source = source;
        ActorId = actorId;
        Segments = segments;
        Exprs = exprs;
        Problems = problems;
        Notes = notes;
        Lips = lips;
    }

    /// <summary>時刻 t に出ている字幕と濃さ。続いている字幕の間では消し入れしない。</summary>
    public IEnumerable<(CaptionCue cue, double alpha)> CaptionsAt(double t)
    {
        // Each cue covers the half-open span [Start, End), with a 1e-9 tolerance, so a cue ending
        // at t gives way to one starting at t.
        foreach (var c in Captions)
        {
            if (t < c.Start - 1e-9 || t >= c.End - 1e-9)
                continue;
            // Only captions join, and only with another caption whose end meets this start within
            // 1e-6. Titles always fade at both ends. A cue never joins with itself, because every
            // built cue has End greater than Start.
            bool joinedBefore = c.Kind == "caption"
                && Captions.Any(o => o.Kind == "caption" && Math.Abs(o.End - c.Start) < 1e-6);
            bool joinedAfter = c.Kind == "caption"
                && Captions.Any(o => o.Kind == "caption" && Math.Abs(o.Start - c.End) < 1e-6);
            double alpha = 1;
            // Fading is linear over CaptionFadeSeconds at each edge that is not joined; halfway
            // into the fade, alpha is 0.5.
            if (!joinedBefore)
                alpha = Math.Min(alpha, (t - c.Start) / CaptionFadeSeconds);
            if (!joinedAfter)
                alpha = Math.Min(alpha, (c.End - t) / CaptionFadeSeconds);
            // Frames at or below MinWeight are not returned, so a cue shows nothing at exactly its
            // first instant.
            if (alpha > MinWeight)
                yield return (c, Math.Clamp(alpha, 0, 1));
        }
    }

    // 出来を台帳に載せる：字幕の時刻が台本と合っているか・空欄が埋まるか。
    private static void ResolveCaptions(
        Scene scene, IReadOnlyDictionary<string, AudioEnvelope> envelopes,
        List<string> problems, List<string> notes)
    {
        // A null style is not checked; any other value must be listed in CaptionStyles.
        if (scene.CaptionStyle is { } style && Array.IndexOf(CaptionStyles, style) < 0)
            problems.Add($"captions の style「{style}」は分からない（{string.Join("・", CaptionStyles)}）");
        var fields = scene.Template?.Fields;
        foreach (var c in scene.Audio)
        {
            // prev is reset for each recording, so the time-order check compares lines only within
            // one recording, and equal times are allowed.
            double prev = double.NegativeInfinity;
            foreach (var (l, i) in c.Lines.Select((l, i) => (l, i)))
            {
                string where = $"録音「{c.Id}」の台本の {i + 1} 番目（{l.Id}）";
                if (l.Text.Trim().Length == 0)
                    problems.Add($"{where}：文が空");
                double at;
                if (l.At is { } n) at = n;
                else
                {
                    // An untimed line is reported and skipped, so it does not update prev and its
                    // placeholders are not checked.
                    problems.Add($"{where}：時刻が無い（録音がまだ）");
                    continue;
                }
                if (at < prev - 1e-9)
                    problems.Add($"{where}：時刻 {at:0.00} 秒が前の文より早い（台本は時刻順）");
                prev = at;
                var missing = new List<string>();
                FillFields(l.Text, fields, missing);
                // Distinct makes a placeholder repeated within one line appear once in problems.
                foreach (var m in missing.Distinct())
                    problems.Add(where + "：空欄「{" + m + "}」の値が無い（template.fields）");
            }
            // 最後の文の消す時刻が無ければ、録音の長さか 3 秒で間に合わせる
            if (c.Lines.Count > 0 && !scene.Markers.ContainsKey(c.Id + "/end"))
            {
                // When a recording's length is known from its envelope, that length ends the last
                // caption and no note is needed. Only the 3-second fallback is noted.
                if (envelopes == null || !envelopes.ContainsKey(c.Id))
                    notes.Add($"録音「{c.Id}」の最後の文の字幕は、録音が無いので 3 秒で消す");
            }
        }
        // A null Titles list is treated as empty.
        foreach (var (t, i) in (scene.Titles ?? Array.Empty<TitleCue>()).Select((t, i) => (t, i)))
        {
            string where = $"titles の {i + 1} 番目";
            if (Array.IndexOf(TitleKinds, t.Kind) < 0)
                problems.Add($"{where}：kind「{t.Kind}」は分からない（{string.Join("・", TitleKinds)}）");
            if (t.Text.Trim().Length == 0)
                problems.Add($"{where}：text が空");
            // Durations must fall in the range from just above 0 up to 30, so 0 and negative
            // values are flagged.
            if (t.DurationSeconds is <= 0 or > 30)
                problems.Add($"{where}：duration_s {t.DurationSeconds:0.##} は 0〜30 の外");
            var titleMissing = new List<string>();
            FillFields(t.Text, fields, titleMissing);
            foreach (var m in titleMissing.Distinct())
                problems.Add(where + "：空欄「{" + m + "}」の値が無い（template.fields）");
            // Only marker-based title times are checked against scene.Markers; other forms are
            // not.
            if (t.At.Marker is { } sm && !scene.Markers.ContainsKey(sm))
                problems.Add($"{where}：音声の目印「{sm}」が無い");
        }
    }

    /// <summary>字幕の本体。録音の文ごとの窓と titles から作り、始まり順に並べる。</summary>
    internal static List<CaptionCue> BuildCaptions(
        Scene scene, IReadOnlyDictionary<string, AudioEnvelope> envelopes, bool english)
    {
        var list = new List<CaptionCue>();
        var fields = scene.Template?.Fields;
        // The windows here cut a line short at its own end time and apply line shifts, unlike the
        // defaults of LineWindows. Unfilled placeholders stay as literal braces in the caption
        // text.
        foreach (var c in scene.Audio)
            foreach (var (l, s, e) in LineWindows(scene, c, envelopes, useLineEnd: true, shifted: true))
            {
                var (text, lang, fromEnglish) = CaptionTextOf(l.Text, l.TextEn, c.Lang, english);
                list.Add(new CaptionCue("caption", FillFields(text, fields).Trim(), s, e, lang, c.Id + "/" + l.Id));
            }
        // Titles take the language of the first recording, or "ja" if there are no recordings.
        var titleLang = scene.Audio.FirstOrDefault()?.Lang ?? "ja";
        foreach (var (t, i) in (scene.Titles ?? Array.Empty<TitleCue>()).Select((t, i) => (t, i)))
        {
            // Unknown title kinds are dropped without a message here; ResolveCaptions reports
            // them.
            if (Array.IndexOf(TitleKinds, t.Kind) < 0) continue;
            var missing = new List<string>();
            // The missing list is not used after this call.
            double at = ResolveAt(t.At, 0, scene, "", missing);
            // The end is clamped to the scene length. With a 60 s scene, a title at 58 s lasting 5
            // s ends at 60 s, and one at 61 s is dropped because its end is not after its start.
            double e = Math.Min(at + t.DurationSeconds, scene.LengthSeconds);
            if (e <= at) continue;
            var (text, lang, fromEnglish) = CaptionTextOf(t.Text, t.TextEn, titleLang, english);
            list.Add(new CaptionCue(t.Kind, FillFields(text, fields).Trim(), at, e, lang, $"titles/{i + 1}"));
        }
        // OrderBy is stable, so for equal starts the line captions stay ahead of titles.
        return list.OrderBy(c => c.Start).ToList();
    }

    /// <summary>字幕の文と言語を一つに決める：英語で、英語の文があればそれ、無ければもとの文と言語。</summary>
    internal static (string Text, string Lang, bool FromEnglish) CaptionTextOf(
        string text, string textEn, string lang, bool english)
        => english && textEn is { } en ? (en, "en", true) : (text, lang, false);

    /// <summary>字幕の一覧：どこで言っているかと文・言語・英語の文に置き換えたか。</summary>
    internal static List<(string Where, string Text, string Lang, bool Translated)> CaptionTexts(Scene scene, bool english)
    {
        var fields = scene.Template?.Fields;
        var list = new List<(string Where, string Text, string Lang, bool Translated)>();
        // Unlike BuildCaptions, this list includes untimed lines and titles of unknown kind, so it
        // names every text in the script.
        foreach (var c in scene.Audio)
            foreach (var l in c.Lines)
            {
                var (text, lang, fromEnglish) = CaptionTextOf(l.Text, l.TextEn, c.Lang, english);
                list.Add((c.Id + "/" + l.Id, FillFields(text, fields).Trim(), lang, fromEnglish));
            }
        var titleLang = scene.Audio.FirstOrDefault()?.Lang ?? "ja";
        foreach (var (t, i) in (scene.Titles ?? Array.Empty<TitleCue>()).Select((t, i) => (t, i)))
        {
            var (text, lang, fromEnglish) = CaptionTextOf(t.Text, t.TextEn, titleLang, english);
            list.Add(($"titles/{i + 1}", FillFields(text, fields).Trim(), lang, fromEnglish));
        }
        return list;
    }

    /// <summary>録音の文ごとの窓：窓は次の文の始めで切れ、最後の文は消す時刻（無ければ録音の長さ、録音が無ければ最後の文の 3 秒後）まで。場面の終わりは超えない。
    /// useLineEnd なら、文の終わりの時刻が窓の終わりより 4 小節以上前の時だけそこで切る。</summary>
    private static List<(ScriptLine line, double start, double end)> LineWindows(
        Scene scene, AudioClip clip, IReadOnlyDictionary<string, AudioEnvelope> envelopes,
        bool useLineEnd = false, bool shifted = false)
    {
        // Untimed lines have no window. Their order is not sorted, so an out-of-order line gets an
        // end before its start and is dropped below.
        var lines = clip.Lines.Where(l => l.At != null).ToList();
        // The end marker is an absolute time; otherwise the end is measured from clip.At. With
        // clip.At 10, lines at 0 and 2.5, and no marker or envelope, e0 is 10+2.5+3 = 15.5.
        double e0 = scene.Markers.TryGetValue(clip.Id + "/end", out var m) ? m
                    : envelopes != null && envelopes.TryGetValue(clip.Id, out var env)
                        ? clip.At + env.DurationSeconds
                        : lines.Count > 0 ? clip.At + lines[^1].At!.Value + 3.0 : 0.0;
        var list = new List<(ScriptLine, double, double)>();
        for (int i = 0; i < lines.Count; i++)
        {
            double start = clip.At + lines[i].At!.Value + LineShift(lines[i], shifted);
            // The last window lasts at least 0.5 s past its start, even when e0 is earlier.
            double end = i + 1 < lines.Count
                ? clip.At + lines[i + 1].At!.Value + LineShift(lines[i + 1], shifted)
                : Math.Max(e0, start + 0.5);
            // A window starting after the scene ends is clamped to an end before its start and
            // then dropped.
            end = Math.Min(end, scene.LengthSeconds);
            // With BarSeconds 2 (4 bars = 8 s), a window ending at 20 for a line that ends at 10
            // loses 10 s, which is at least 8, so it ends at 10. Without a song the window is
            // never cut.
            if (useLineEnd && lines[i].End is { } le0 && scene.Song is { } song
                && end - (clip.At + le0 + LineShift(lines[i], shifted)) >= 4 * song.BarSeconds - 1e-9)
                end = clip.At + le0 + LineShift(lines[i], shifted);
            if (end > start) list.Add((lines[i], start, end));
        }
        return list;
    }
}
