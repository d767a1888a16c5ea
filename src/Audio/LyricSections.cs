/*
 * Parses headed lyric text into sections and lines, then Build pairs each line with its start and
 * end times on a four-beat grid. From that it assigns each line its singers, bar and beat, and
 * lays out contiguous bar ranges for the sung sections plus any intro, interludes and outro. Parse
 * must run first, because Build expects its start and end lists to match the parsed lines index
 * for index. The JSON, script and TSV writers only read a finished Result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace NorroRia.Audio;

public static partial class LyricSections
{
    /// <summary>
    /// A section's first line counts as a pickup when it starts on or after this 1-based beat of
    /// its bar, so the section head moves to the next bar.
    /// </summary>
    public const double PickupBeat = 2.5;
    /// <summary>
    /// Smallest gap, in bars, for which Build inserts an intro, interlude or outro.
    /// </summary>
    public const int InterludeBars = 4;

    /// <summary>
    /// Lines holds indexes into Parsed.Lines, in sung order.
    /// </summary>
    public sealed record Section(string Kind, string Head, List<int> Lines);

    /// <summary>
    /// Actors is null when neither a mark nor an all-singer heading applies, and Build then chooses
    /// the singer.
    /// </summary>
    public sealed record Line(string Kind, string Text, string[] Actors);

    public sealed class Parsed
    {
        public List<Section> Sections = new();
        public List<Line> Lines = new();
    }

    /// <summary>
    /// Heads are tested in this order, and the first fragment found in the heading text sets the
    /// kind.
    /// </summary>
    static readonly (string Head, string Kind)[] Kinds =
    {
        ("イントロ", "intro"), ("Aメロ", "verse"), ("Bメロ", "pre"),
        ("サビ", "chorus"), ("アウトロ", "outro"),
    };

    static readonly Dictionary<char, string> CircledActors = new()
    { ['①'] = "a1", ['②'] = "a2", ['③'] = "a3", ['④'] = "a4" };

    public static Parsed Parse(string text)
    {
        var p = new Parsed();
        Section? cur = null;
        string[]? curActors = null;

        foreach (var raw in text.Split('\n'))
        {
            var l = raw.Trim();
            if (l.Length == 0) continue;
            var m = Regex.Match(l, @"^【(.+?)】$");
            if (m.Success)
            {
                var head = m.Groups[1].Value;
                string? kind = null;
                foreach (var (h, k) in Kinds)
                    if (head.Contains(h)) { kind = k; break; }
                if (kind == null)
                    throw new FormatException($"段落の見出しが分からない：{head}");
                cur = new Section(kind, head, new List<int>());
                p.Sections.Add(cur);
                // A heading containing 全員 sets every line to "all" until a 〈〉 mark replaces it,
                // while any other heading clears the carried mark.
                curActors = head.Contains("全員") ? new[] { "all" } : null;
                continue;
            }
            // Text before the first heading belongs to no section and is dropped.
            if (cur == null) continue;
            // A mark applies to its own line and to every later line until the next mark or
            // heading, and a mark with no text after it only sets the carried value.
            m = Regex.Match(l, @"^〈(.+?)〉(.*)$");
            if (m.Success)
            {
                curActors = ParseActor(m.Groups[1].Value);
                l = m.Groups[2].Value.Trim();
                if (l.Length == 0) continue;
            }
            // The index is taken before the add, so it equals the new line's position in p.Lines.
            cur.Lines.Add(p.Lines.Count);
            p.Lines.Add(new Line(cur.Kind, l, curActors));
        }
        return p;
    }

    /// <summary>
    /// "all" and any name not in this list give IndexOf -1, so MarkCount counts them as 0.
    /// </summary>
    static readonly string[] Actors = { "a1", "a2", "a3", "a4" };

    /// <summary>歌詞の印のうち一番大きい番号を返す（印が無ければ 0）</summary>
    public static int MarkCount(Parsed p) =>
        p.Lines.Where(l => l.Actors != null).SelectMany(l => l.Actors!)
               .Select(a => Array.IndexOf(Actors, a) + 1).DefaultIfEmpty(0).Max();

    public sealed class OutLine
    {
        public required string Id, Section, Text, Actor;
        public required string[] Actors;
        public double Start, End, Beat;
        public int Bar;
    }

    public sealed class Result
    {
        public double Tempo, FirstBeatSeconds, BarSeconds, LengthSeconds;
        public int Bars;
        public List<OutLine> Lines = new();
        public List<SongReader.Section> Sections = new();
        public List<(string Kind, double Start, double End, int Bar)> Voice = new();
    }

    /// <summary>
    /// 歌詞ファイル（歌詞だけ）＋時刻列＋/tap の拍 から、曲の形を組み立てる
    /// </summary>
    public static Result Build(Parsed p, IReadOnlyList<double> starts, IReadOnlyList<double> ends,
                               double tempo, double firstBeat, int bars, double lengthSeconds,
                               int singers = 4)
    {
        // starts[k] and ends[k] must belong to p.Lines[k], and every section needs a first and
        // last line, because later steps index s.Lines[0] and s.Lines[^1].
        if (starts.Count != p.Lines.Count || ends.Count != p.Lines.Count)
            throw new InvalidDataException(
                $"行の数が違う：歌詞 {p.Lines.Count}・時刻 {starts.Count}／{ends.Count}");
        if (p.Sections.Count == 0 || p.Sections.Any(s => s.Lines.Count == 0))
            throw new InvalidDataException("歌う行の無い段落がある");
        if (singers is < 1 or > 4) throw new ArgumentOutOfRangeException(nameof(singers), singers, "歌う人は 1〜4 人");
        if (MarkCount(p) > singers)
            throw new InvalidDataException($"歌詞の印 {MarkCount(p)} 番が歌う人 {singers} 人より多い");

        // Seconds per four-beat bar, so 120 bpm gives 0.5 s per beat and 2 s per bar.
        double bar = 60.0 / tempo * 4;

        // At 120 bpm with firstBeat 1.0, t = 9.0 gives bt 16, which is bar 5 beat 1. t = 8.0 gives
        // bt 14, which is bar 4 beat 3, and since 3 ≥ 2.5 it returns bar 5.
        int HeadBar(double t)
        {
            double bt = (t - firstBeat) / (60.0 / tempo);
            int b = (int)Math.Floor(bt / 4) + 1;
            bool pickup = PyMod(bt, 4) + 1 >= LyricSections.PickupBeat;
            return b + (pickup ? 1 : 0);
        }

        var r = new Result
        {
            Tempo = tempo, FirstBeatSeconds = firstBeat, BarSeconds = bar,
            Bars = bars, LengthSeconds = lengthSeconds,
        };

        // The counter advances on unmarked chorus lines too. With two singers, unmarked verse,
        // chorus and verse lines therefore get a1, all and a1.
        var actor = 0;
        for (int k = 0; k < p.Lines.Count; k++)
        {
            var ln = p.Lines[k];
            string[] who;
            if (ln.Actors != null)
            {
                who = ln.Actors;
            }
            else
            {
                who = ln.Kind == "chorus"
                      ? new[] { "all" }
                      : new[] { Actors[actor % singers] };
                actor++;
            }
            // Line bar and beat use the plain grid with no pickup shift, so bt 14 gives bar 4 and
            // beat 3.0. Beat always falls in [1, 5).
            double bt = (starts[k] - firstBeat) / (60.0 / tempo);
            r.Lines.Add(new OutLine
            {
                Id = $"l{k + 1}",
                Section = ln.Kind,
                Text = ln.Text,
                Actors = who,
                Actor = who.Length == 1 ? who[0] : "all",
                Start = starts[k],
                End = ends[k],
                Bar = (int)Math.Floor(bt / 4) + 1,
                Beat = Math.Round(PyMod(bt, 4) + 1, 2),
            });
        }

        var spots = new List<(int, string)>();
        int n = p.Sections.Count;
        for (int idx = 0; idx < n; idx++)
        {
            var s = p.Sections[idx];
            // The first section starts at bar 1, so any lead-in bars belong to it.
            int bi = idx == 0 ? 1 : HeadBar(starts[s.Lines[0]]);
            if (idx == 0 && s.Kind != "intro")
            {
                // When the first section isn't an intro and its head is bar 5 or later, bars 1 up
                // to that head become an intro.
                int first = HeadBar(starts[s.Lines[0]]);
                if (first - 1 >= InterludeBars)
                {
                    spots.Add((1, "intro"));
                    bi = first;
                }
            }
            r.Voice.Add((s.Kind, starts[s.Lines[0]], ends[s.Lines[^1]], bi));
            spots.Add((bi, s.Kind));
            if (idx + 1 < n)
            {
                // This is the 1-based bar that holds the section's last end. For example, an end
                // at 9.0 s with firstBeat 1.0 and 2 s bars gives bar 5, so an interlude starts at
                // bar 6 only if the next head is bar 10 or later.
                int endBar = (int)((ends[s.Lines[^1]] - firstBeat) / bar) + 1;
                int nextBar = HeadBar(starts[p.Sections[idx + 1].Lines[0]]);
                if (nextBar - (endBar + 1) >= InterludeBars)
                    spots.Add((endBar + 1, "interlude"));
            }
            else if (s.Kind != "outro")
            {
                // An outro is added only when the last section isn't already one and at least four
                // bars remain after its end bar.
                int endBar = (int)((ends[s.Lines[^1]] - firstBeat) / bar) + 1;
                if (bars - endBar >= InterludeBars)
                    spots.Add((endBar + 1, "outro"));
            }
        }

        // Each spot runs up to the next spot's bar, and the last runs to bars + 1, so the ranges
        // cover bar 1 through bars with no gaps. Ids are numbered per kind, giving names such as
        // verse1 and verse2.
        var seen = new Dictionary<string, int>();
        for (int i = 0; i < spots.Count; i++)
        {
            int end = i + 1 < spots.Count ? spots[i + 1].Item1 : bars + 1;
            var (baru, kind) = spots[i];
            // Two spots on the same bar, or a later spot on an earlier bar, cannot form a range of
            // positive length, so the build fails.
            if (end <= baru)
                throw new InvalidDataException(
                    $"段落を隙間なく並べられない：{kind} の頭 {baru} 小節・次の頭 {end} 小節");
            seen[kind] = seen.GetValueOrDefault(kind) + 1;
            r.Sections.Add(new SongReader.Section($"{kind}{seen[kind]}", kind, baru, end - baru));
        }
        return r;
    }

    /// <summary>
    /// Tempo is rounded to 3 decimals and the first beat to 4 before building, so all bar math and
    /// exported values use the rounded figures.
    /// </summary>
    public static Result FromSong(Parsed p, IReadOnlyList<double> starts, IReadOnlyList<double> ends,
                                  SongReader.Result song, int singers = 4) =>
        Build(p, starts, ends, Math.Round(song.Tempo, 3), Math.Round(song.FirstBeatSeconds, 4),
              song.Bars, song.DurationSeconds, singers);

    /// <summary>
    /// Gives a remainder in [0, m) for positive m, so -1 mod 4 is 3. This keeps the beats of lines
    /// before firstBeat in 1 to below 5.
    /// </summary>
    static double PyMod(double a, double m)
    {
        var x = a % m;
        return x < 0 ? x + m : x;
    }

    static readonly JsonSerializerOptions Opts = new()
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>
    /// sung_from_s and sung_to_s come from the first and last line, which Build guarantees exist. A
    /// null files argument gives a default mix and vocal pair.
    /// </summary>
    public static string LyricsJson(Result r, string source,
        IDictionary<string, string>? files = null) => JsonSerializer.Serialize(new Dictionary<string, object?>
    {
        ["tempo"] = r.Tempo,
        ["beats_per_bar"] = 4,
        ["bars"] = r.Bars,
        ["bar_s"] = Math.Round(r.BarSeconds, 6),
        ["first_beat_s"] = r.FirstBeatSeconds,
        ["length_s"] = Math.Round(r.LengthSeconds, 3),
        ["sung_from_s"] = r.Lines[0].Start,
        ["sung_to_s"] = r.Lines[^1].End,
        ["source"] = source,
        ["files"] = files ?? new Dictionary<string, string>
            { ["mix"] = "song.mix.wav", ["vocal"] = "song.vocal.wav" },
        ["lines"] = r.Lines.Select(l => new Dictionary<string, object?>
        {
            ["id"] = l.Id, ["section"] = l.Section, ["text"] = l.Text,
            ["actor"] = l.Actor, ["actors"] = l.Actors,
            ["start"] = l.Start, ["end"] = l.End,
            ["bar"] = l.Bar, ["beat"] = l.Beat,
        }).ToList(),
    }, Opts);

    /// <summary>
    /// Writes the section bar ranges and names the lyrics file that holds the per-line timing.
    /// </summary>
    public static string SongJson(Result r, string lyricsFile) => JsonSerializer.Serialize(new Dictionary<string, object?>
    {
        ["audio"] = "song",
        ["tempo"] = r.Tempo,
        ["beats_per_bar"] = 4,
        ["first_beat_s"] = r.FirstBeatSeconds,
        ["bars"] = r.Bars,
        ["sections"] = r.Sections.Select(s => new Dictionary<string, object?>
        {
            ["id"] = s.Id, ["kind"] = s.Kind, ["bar"] = s.Bar, ["bars"] = s.Bars,
        }).ToList(),
        ["lyrics"] = lyricsFile,
    }, Opts);

    /// <summary>
    /// Emits one entry per line, keyed by its start time and single actor value.
    /// </summary>
    public static List<Dictionary<string, object?>> Script(Result r) =>
        r.Lines.Select(l => new Dictionary<string, object?>
        {
            ["id"] = l.Id, ["at"] = l.Start, ["text"] = l.Text, ["actor"] = l.Actor,
        }).ToList();

    public static string LinesTsv(Result r)
    {
        // Invariant culture makes times and beats use '.' as the decimal point, whatever the
        // device locale.
        var inv = CultureInfo.InvariantCulture;
        var sb = new StringBuilder("id\t段落\t歌い手（歌詞）\t場面の actor\t始まりs\t終わりs\t小節\t拍\n");
        foreach (var l in r.Lines)
            sb.Append(string.Format(inv, "{0}\t{1}\t{2}\t{3}\t{4:F3}\t{5:F3}\t{6}\t{7}\n",
                l.Id, l.Section, string.Join("・", l.Actors), l.Actor, l.Start, l.End, l.Bar, l.Beat));
        return sb.ToString();
    }
}
