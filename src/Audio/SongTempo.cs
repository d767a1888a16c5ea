/*
 * The beat grid of a song scene (its "song" object: tempo, beats per bar, first beat, bars, the
 * audio track and the lyrics file) and the two tempo fixes an editor offers. Double doubles the
 * tempo and the bar numbers. Half halves the tempo and keeps every other beat, starting on the
 * beat phase given (PickHalfPhase chooses it from the recording: the phase whose fast beats carry
 * the stronger bass onsets). The recording itself never moves, so the scene length stays.
 * RetimeLyrics gives each lyrics line its bar and beat on a new grid.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorroRia.Audio;

/// <summary>曲の場面のテンポと小節（倍・半分に直す）。</summary>
public static class SongTempo
{
    /// <summary>半分・倍にしたときに許すテンポ。</summary>
    public const double MinTempo = 30, MaxTempo = 320;

    private static readonly JsonDocumentOptions Jsonc = new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
    private static readonly JsonSerializerOptions Out = new()
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>場面の曲の拍。AudioFile は song.audio の指す音の file、Lyrics は歌詞の時刻ファイル。</summary>
    public sealed record Timing(double Tempo, int BeatsPerBar, double FirstBeatSeconds, int Bars, string? AudioFile, string? Lyrics)
    {
        public double BeatSeconds => 60.0 / Tempo;
    }

    /// <summary>直した結果。Ok なら Json、だめなら Refusal。</summary>
    public sealed record Changed(bool Ok, string Json, string Note, string Refusal);

    /// <summary>場面の曲の拍を読む。曲の場面でなければ null。</summary>
    public static Timing? Read(string sceneJson)
    {
        JsonObject? root;
        try { root = JsonNode.Parse(sceneJson, null, Jsonc) as JsonObject; }
        catch (JsonException) { return null; }
        return root is null ? null : Read(root);
    }

    private static Timing? Read(JsonObject root)
    {
        if (root["song"] is not JsonObject song) return null;
        double tempo = Num(song["tempo"]);
        if (!(tempo > 0)) return null;
        int bpb = (int)Num(song["beats_per_bar"], 4);
        int bars = (int)Num(song["bars"]);
        var audioId = Str(song["audio"]);
        string? file = null;
        if (audioId != null && root["audio"] is JsonArray audio)
            file = audio.OfType<JsonObject>().FirstOrDefault(a => Str(a["id"]) == audioId) is { } clip ? Str(clip["file"]) : null;
        return new Timing(tempo, bpb > 0 ? bpb : 4, Num(song["first_beat_s"]), bars, file, Str(song["lyrics"]));
    }

    private static double Num(JsonNode? n, double fallback = 0) =>
        n is JsonValue v && v.TryGetValue<double>(out var d) ? d : fallback;

    private static string? Str(JsonNode? n) => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;

    /// <summary>
    /// 半分にする拍の位相（0 か 1）を録音から選ぶ。速い拍ごとに低音（約 150 Hz まで）の立ち上がりを測り、
    /// 偶数番目と奇数番目の拍の平均を比べる。Strengths は位相ごとの平均。
    /// </summary>
    public static (int Picked, double[] Strengths) PickHalfPhase(Timing timing, float[] audio, int rate)
    {
        // One-pole low-pass at about 150 Hz, then the energy in 30 ms windows.
        double a = Math.Exp(-2 * Math.PI * 150.0 / rate);
        var low = new float[audio.Length];
        double y = 0;
        for (int i = 0; i < audio.Length; i++) { y = (1 - a) * audio[i] + a * y; low[i] = (float)y; }
        int win = Math.Max(1, (int)(0.03 * rate));
        double Energy(int from)
        {
            double e = 0;
            int s = Math.Max(0, from), t = Math.Min(low.Length, from + win);
            for (int i = s; i < t; i++) e += low[i] * low[i];
            return t > s ? e / (t - s) : 0;
        }
        var sums = new double[2];
        var counts = new int[2];
        double beat = timing.BeatSeconds;
        for (int k = 0; ; k++)
        {
            double t = timing.FirstBeatSeconds + k * beat;
            int at = (int)Math.Round(t * rate);
            if (at >= low.Length) break;
            if (at < 0) continue;
            // Onset: energy just after the beat above the energy just before it.
            double onset = Math.Max(0, Energy(at) - Energy(at - win));
            sums[k % 2] += onset;
            counts[k % 2]++;
        }
        var strengths = new[] { counts[0] > 0 ? sums[0] / counts[0] : 0, counts[1] > 0 ? sums[1] / counts[1] : 0 };
        return (strengths[1] > strengths[0] ? 1 : 0, strengths);
    }

    /// <summary>テンポを半分にする。phase 1 なら 2 拍目から数える（1 拍目をずらす）。</summary>
    public static Changed Half(string sceneJson, int phase) => Change(sceneJson, half: true, phase);

    /// <summary>テンポを倍にする。</summary>
    public static Changed Double(string sceneJson) => Change(sceneJson, half: false, 0);

    private static Changed Change(string sceneJson, bool half, int phase)
    {
        JsonObject? root;
        try { root = JsonNode.Parse(sceneJson, null, Jsonc) as JsonObject; }
        catch (JsonException e) { return new(false, sceneJson, "", "場面を読めない：" + e.Message); }
        if (root is null || Read(root) is not { } t || root["song"] is not JsonObject song)
            return new(false, sceneJson, "", "曲の場面でない");
        double tempo = half ? t.Tempo / 2 : t.Tempo * 2;
        if (tempo < MinTempo || tempo > MaxTempo)
            return new(false, sceneJson, "", string.Create(CultureInfo.InvariantCulture, $"テンポ {tempo:0.###} は {MinTempo}〜{MaxTempo} の外"));
        double first = half && phase % 2 == 1 ? t.FirstBeatSeconds + t.BeatSeconds : t.FirstBeatSeconds;
        int bars = half ? (t.Bars + 1) / 2 : t.Bars * 2;
        song["tempo"] = tempo;
        song["first_beat_s"] = Math.Round(first, 6);
        song["bars"] = bars;
        // Section bars follow the grid: halving joins two bars into one, doubling splits each.
        if (song["sections"] is JsonArray sections)
            foreach (var s in sections.OfType<JsonObject>())
            {
                int bar = (int)Num(s["bar"], 1), n = (int)Num(s["bars"], 1);
                if (half)
                {
                    int nb = (bar - 1) / 2 + 1;
                    int last = (bar + n - 2) / 2 + 1;
                    s["bar"] = nb;
                    s["bars"] = Math.Max(1, last - nb + 1);
                }
                else
                {
                    s["bar"] = (bar - 1) * 2 + 1;
                    s["bars"] = n * 2;
                }
            }
        var note = string.Create(CultureInfo.InvariantCulture,
            $"{t.Tempo:0.###} → {tempo:0.###} BPM・{t.Bars} → {bars} 小節・1 拍目 {t.FirstBeatSeconds:0.####} → {first:0.####} 秒")
            + (half ? $"・位相 {phase % 2}" : "");
        return new(true, root.ToJsonString(Out) + "\n", note, "");
    }

    /// <summary>歌詞の時刻ファイルの拍を新しい拍に合わせる。行に start が無ければ null。</summary>
    public static string? RetimeLyrics(string lyricsJson, Timing timing)
    {
        JsonObject? root;
        try { root = JsonNode.Parse(lyricsJson, null, Jsonc) as JsonObject; }
        catch (JsonException) { return null; }
        if (root?["lines"] is not JsonArray lines) return null;
        var objs = lines.OfType<JsonObject>().ToList();
        if (objs.Count != lines.Count || objs.Any(l => l["start"] is not JsonValue)) return null;
        double beat = timing.BeatSeconds;
        foreach (var l in objs)
        {
            // Times stay; only the bar and beat are read again on the new grid, 1-based.
            double b = (Num(l["start"]) - timing.FirstBeatSeconds) / beat;
            int whole = (int)Math.Floor(b);
            l["bar"] = (int)Math.Floor((double)whole / timing.BeatsPerBar) + 1;
            l["beat"] = Math.Round(b - Math.Floor((double)whole / timing.BeatsPerBar) * timing.BeatsPerBar + 1, 3);
        }
        root["tempo"] = timing.Tempo;
        root["beats_per_bar"] = timing.BeatsPerBar;
        root["bars"] = timing.Bars;
        root["bar_s"] = Math.Round(beat * timing.BeatsPerBar, 6);
        root["first_beat_s"] = timing.FirstBeatSeconds;
        return root.ToJsonString(Out) + (lyricsJson.EndsWith('\n') ? "\n" : "");
    }
}
