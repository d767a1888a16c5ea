/*
 * Finds a scene's song lines and moves their authored shifts. The draft is parsed into a mutable
 * tree, and Read picks one clip's script to turn into timed lines. Shift applies a delta to one
 * line or all of them, checks the whole result against the song's bounds and the minimum gap, and
 * rewrites only the moved entries before serialising. SyncLyrics then copies each scene line's
 * shift, by id, into the lyrics file's cues.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorroRia.Audio;

/// <summary>The lyric lines of a scene, by shifted time. They are read from the draft and written
/// back with nothing changed but the shifts.</summary>
///
/// The producer's correction is "a line lands where the audio is": one line's shift_s, written
/// into the scene draft's script.
///
/// The draft is edited in place as a JsonNode tree, so content this class does not touch keeps
/// its shape.
public static class LineTiming
{
    private static readonly JsonSerializerOptions Out = new()
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };
    /// <summary>
    /// Drafts may carry comments and trailing commas; comments are skipped while parsing.
    /// </summary>
    private static readonly JsonDocumentOptions Jsonc = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    /// <param name="Start">Where the line starts, seconds from the scene's start, before its shift.</param>
    /// <param name="Shift">The authored correction, seconds.</param>
    public sealed record Line(
        string ClipId,
        string Id,
        int Index,
        double Start,
        double Shift,
        string Text)
    {
        /// <summary>
        /// The time the line plays; Start 12.0 with Shift -0.3 gives 11.7.
        /// </summary>
        public double Shifted => Start + Shift;
        public string CueId => ClipId + "/" + Id;
    }

    /// <summary>Every song line the scene authors, in spec order.</summary>
    public static List<Line> Read(string sceneJson)
    {
        // Malformed JSON makes Parse throw; only a well-formed non-object root yields an empty
        // list.
        if (JsonNode.Parse(sceneJson, null, Jsonc) is not JsonObject root)
            return [];
        return Read(root, out _);
    }

    private static List<Line> Read(JsonObject root, out JsonArray? script)
    {
        script = null;
        var list = new List<Line>();
        if (root["song"] is not JsonObject song || root["audio"] is not JsonArray audio)
            return list;
        var audioId = song["audio"]?.GetValue<string>() ?? "";
        // Prefers the audio entry named by song.audio that has a script, else the first entry with
        // any script.
        var clip = audio.OfType<JsonObject>().FirstOrDefault(a =>
            a["id"]?.GetValue<string>() == audioId && a["script"] is JsonArray)
            ?? audio.OfType<JsonObject>().FirstOrDefault(a => a["script"] is JsonArray);
        if (clip is null)
            return list;
        script = (JsonArray)clip["script"]!;
        var clipId = clip["id"]?.GetValue<string>() ?? "";
        // The clip's offset, 0 when missing or non-numeric, makes Start relative to the scene
        // rather than the clip.
        var at = clip["at"] is JsonValue av && av.TryGetValue<double>(out var a) ? a : 0.0;
        var n = 0;
        foreach (var s in script.OfType<JsonObject>())
        {
            // Every object is counted, even one without a numeric at; Index is the entry's
            // position in the raw script array, which Shift uses to find its node.
            n++;
            if (s["at"] is JsonValue sv && sv.TryGetValue<double>(out var start))
            {
                var shift = s["shift_s"] is JsonValue hv && hv.TryGetValue<double>(out var h) ? h : 0;
                // An entry without an id gets one from its 1-based position, e.g. the third
                // becomes "s3".
                list.Add(new Line(clipId, s["id"]?.GetValue<string>() ?? $"s{n}", script.IndexOf(s),
                    at + start, shift, s["text"]?.GetValue<string>() ?? ""));
            }
        }
        return list;
    }

    /// <summary>A nudge's new draft, or a refusal with no draft when the scene has no such lines or
    /// the nudge would move a line out of the song or past its neighbour. <paramref name="lineId"/>
    /// null moves every line — the whole-song slide. Lines only ever move together, in time order:
    /// a delta that would drag a line past its neighbour is one gesture asking the lines to trade
    /// places, and they do not.
    ///
    /// Any other draft content round-trips through JsonNode unchanged, so this edits nothing but
    /// the shifts. Lines with no at are skipped.
    /// </summary>
    public static Change Shift(string sceneJson, string? lineId, double delta,
        double lengthSeconds)
    {
        var root = JsonNode.Parse(sceneJson, null, Jsonc)!.AsObject();
        var lines = Read(root, out var script);
        if (script is null || lines.Count == 0)
            return new Change(null, "no_lines");
        // Every line sharing the id moves; an unknown id is refused.
        var pick = lineId is null ? lines : lines.Where(l => l.Id == lineId).ToList();
        if (pick.Count == 0)
            return new Change(null, "no_lines");
        var moving = pick.Select(l => l.Index).ToHashSet();
        // Rounds to milliseconds, so 0.25 + 0.1, computed as 0.35000000000000003, is stored as
        // 0.35.
        var next = lines.Select(l => moving.Contains(l.Index)
            ? l with { Shift = Math.Round(l.Shift + delta, 3, MidpointRounding.AwayFromZero) }
            : l).ToList();
        if (next.Any(l => l.Shifted < 0))
            return new Change(null, "before_start");
        // A length of zero or less skips the end check; a line landing exactly on the length is
        // refused.
        if (lengthSeconds > 0 && next.Any(l => l.Shifted >= lengthSeconds))
            return new Change(null, "after_end");
        // Compares every neighbouring pair in script order, not just moved ones. Lines at 10.0 and
        // 10.25 with +0.2 on the first leave a 0.05 gap and are refused as "order".
        for (var i = 1; i < next.Count; i++)
        {
            if (next[i].Shifted - next[i - 1].Shifted < MinGapSeconds - 1e-9)
                return new Change(null, "order");
        }
        // Only the lines that moved are touched, so every other line keeps its own shift even
        // when the draft spells it with too many decimals to display.
        foreach (var l in next.Where(l => moving.Contains(l.Index)))
        {
            var obj = (JsonObject)script[l.Index]!;
            // A shift under half a millisecond is dropped from the node rather than written as 0.
            if (Math.Abs(l.Shift) < 0.0005)
                obj.Remove("shift_s");
            else
                obj["shift_s"] = l.Shift;
        }
        // Moved counts the picked lines; the draft always ends with a newline.
        return new Change(root.ToJsonString(Out) + "\n", null, pick.Count);
    }

    /// <summary>Lines may not meet or cross; this is the floor between neighbours.</summary>
    public const double MinGapSeconds = 0.1;

    /// <summary>
    /// Exactly one of Json or Refusal is set; Refusal is one of the codes returned above.
    /// </summary>
    public sealed record Change(string? Json, string? Refusal, int Moved = 0)
    {
        public bool Ok => Json is not null;
    }

    /// <summary>Every lyrics.json cue, given the shift its line has in the scene (none when the
    /// scene has no line of that id) — the other place a line's timing is written down. Null when
    /// nothing changed or the lyrics are unreadable.</summary>
    public static string? SyncLyrics(string lyricsJson, string sceneJson)
    {
        JsonObject root;
        try { root = JsonNode.Parse(lyricsJson, null, Jsonc)!.AsObject(); }
        catch (JsonException) { return null; }
        if (root["lines"] is not JsonArray lines)
            return null;
        // Keyed by line id alone, ignoring the clip id.
        var shift = Read(sceneJson).GroupBy(l => l.Id).ToDictionary(g => g.Key, g => g.First().Shift);
        var changed = false;
        foreach (var cue in lines.OfType<JsonObject>())
        {
            var id = cue["id"]?.GetValue<string>() ?? "";
            // A cue with no matching scene line is brought back to zero shift.
            var want = shift.TryGetValue(id, out var s) ? s : 0;
            var have = cue["shift_s"] is JsonValue v && v.TryGetValue<double>(out var h) ? h : 0;
            // The half-millisecond tolerance matches Shift's three-decimal rounding, so equal
            // values are not rewritten.
            if (Math.Abs(want - have) < 0.0005) continue;
            changed = true;
            if (Math.Abs(want) < 0.0005) cue.Remove("shift_s");
            else cue["shift_s"] = want;
        }
        // A trailing newline is kept only if the input had one.
        return changed ? root.ToJsonString(Out) + (lyricsJson.EndsWith('\n') ? "\n" : "") : null;
    }

    /// <summary>"+0.5" / "-1.0" / "±0.0" — seconds, one decimal.</summary>
    public static string Format(double s) =>
        s.ToString("+0.0;-0.0;±0.0", System.Globalization.CultureInfo.InvariantCulture);
}
