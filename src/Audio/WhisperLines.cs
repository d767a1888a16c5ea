/*
 * Turns raw speech-recognition fragments into timed words and repairs their timings per
 * recognition segment. LoadSegments joins byte fragments into runs and records each segment's
 * span. Words passes the runs through a caller-supplied transliteration and normalization, taking
 * the normalized length as the unit count. Fix regroups the words by the segment index that both
 * outputs share, measures seconds per unit, and rewrites Start and End on the same Word objects.
 * Because Fix looks up every word's Seg in segs, it must get the dictionary from the same
 * LoadSegments call.
 */
using System.Text;

namespace NorroRia.Audio;

/// <summary>
/// Whisper の出力を突合と窓合わせの入力に整え、語の時刻を区ごとに直す。
/// </summary>
public static class WhisperLines
{
    private const double YHead = 4d;
    private const double XSeg = 1.5;
    private const double GapAfter = 1d;
    private const int MinU = 8;
    private const int Fps = 30;

    /// <summary>
    /// Throwing on invalid bytes makes a partial multi-byte character fail to decode, so
    /// LoadSegments keeps buffering instead of emitting replacement characters.
    /// </summary>
    private static readonly UTF8Encoding Strict = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    /// <summary>Decodes strictly; bytes that no later fragment can complete are decoded with replacement characters.</summary>
    private static string Decode(byte[] b, int n)
    {
        try { return Strict.GetString(b, 0, n); }
        catch (ArgumentException) when (!Pending(b, n)) { return Encoding.UTF8.GetString(b, 0, n); }
    }

    /// <summary>True when only an incomplete multi-byte character at the end keeps the bytes from decoding.</summary>
    private static bool Pending(byte[] b, int n)
    {
        for (int k = 1; k <= Math.Min(3, n); k++)
        {
            byte c = b[n - k];
            if (c < 0x80) return false;
            if (c < 0xC0) continue;
            int need = c >= 0xF0 ? 4 : c >= 0xE0 ? 3 : 2;
            if (k >= need) return false;
            try { Strict.GetString(b, 0, n - k); return true; } catch (ArgumentException) { return false; }
        }
        return false;
    }

    public readonly record struct Segment(byte[] Text, long T0Ms, long T1Ms, bool Beg, bool Tt);

    /// <summary>断片を UTF-8 として読める所までつないで語にし、beg/tt の区切りごとに区の時刻を集める。</summary>
    public static (List<Run> runs, Dictionary<int, SegTime> segs) LoadSegments(IReadOnlyList<Segment> src)
    {
        var runs = new List<Run>();
        // Per-segment start and end lists begin with one open segment 0; t0 keeps the first
        // fragment's start and t1 the last fragment's end.
        var t0 = new List<double?> { null };
        var t1 = new List<double?> { null };
        var buf = new MemoryStream();
        long? t0m = null;
        int first = 0, seg = 0;
        foreach (var s in src)
        {
            // The null check stops a Beg right after a Tt from opening a second, empty segment.
            if (s.Beg && t0[seg] != null) { seg++; t0.Add(null); t1.Add(null); }
            t0[seg] ??= s.T0Ms / 1000.0;
            t1[seg] = s.T1Ms / 1000.0;
            // A run takes its start and Seg from its first fragment, even when its bytes finish in
            // a later segment; for example, a character split over 1.00–1.20 s and 1.20–1.40 s
            // becomes one run from 1.00 to 1.40.
            if (t0m == null) { t0m = s.T0Ms; first = seg; }
            buf.Write(s.Text);
            try
            {
                var w = Decode(buf.GetBuffer(), (int)buf.Length).Trim();
                if (w.Length > 0)
                    runs.Add(new Run { Text = w, Start = t0m.Value / 1000.0, End = s.T1Ms / 1000.0, Seg = first });
                // Whitespace-only text still clears the buffer without adding a run; bytes that
                // are still undecodable at the end are dropped.
                buf.SetLength(0);
                t0m = null;
            }
            catch (ArgumentException) { }
            if (s.Tt) { seg++; t0.Add(null); t1.Add(null); }
        }
        var segs = new Dictionary<int, SegTime>();
        // Segments that never received a fragment have no times and are left out.
        for (int i = 0; i < t0.Count; i++)
            if (t0[i] is double a && t1[i] is double b)
                segs[i] = new SegTime(a, b);
        return (runs, segs);
    }

    /// <summary>各 run を latin で写して正規化した語にする。空になったものは捨てる。</summary>
    public static List<Word> Words(IReadOnlyList<Run> runs, Func<string, string> latin)
    {
        var w = new List<Word>();
        foreach (var r in runs)
        {
            var lat = LyricLines.Norm(latin(r.Text));
            if (lat.Length > 0)
                w.Add(new Word { Latin = lat, Start = r.Start, End = r.End, Seg = r.Seg, U = lat.Length });
        }
        return w;
    }

    /// <summary>音節窓が照合に進む粒。</summary>
    public static List<LyricLines.Token> Tokens(IEnumerable<Word> w) =>
        w.Select(x => new LyricLines.Token(x.Latin, x.Start, x.End)).ToList();

    /// <summary>beg/tt の区切りから得た 1 区の時刻。<see cref="WhisperLines.LoadSegments"/> の seg と添字をそろえる。</summary>
    public readonly record struct SegTime(double T0, double T1);

    /// <summary>
    /// Whisper は長い区切りに不要な無音を詰め、同じ時刻に二語を置くことがある。区ごとに理由を決めて語の時刻を割り直す。
    /// 戻りは当てた理由ごとの区の数。
    /// </summary>
    public static Dictionary<string, int> Fix(List<Word> tokens, Dictionary<int, SegTime> segs, LyricLines.LineHit[] lines)
    {
        var bySeg = new Dictionary<int, List<Word>>();
        var order = new List<int>();
        foreach (var t in tokens)
        {
            if (!bySeg.TryGetValue(t.Seg, out var l))
            {
                bySeg[t.Seg] = l = new List<Word>();
                order.Add(t.Seg);
            }
            l.Add(t);
        }

        var d = new Dictionary<int, Info>();
        foreach (var k in order)
        {
            var ks = bySeg[k];
            var s = segs[k];
            // Rate is seconds per unit; Z counts zero-length words.
            int u = ks.Sum(t => t.U), z = ks.Count(t => t.End - t.Start < 1e-6);
            d[k] = new Info { T0 = s.T0, T1 = s.T1, U = u, Z = z, Rate = u > 0 ? (s.T1 - s.T0) / u : 0 };
        }

        static double Median(double[] s) => s.Length == 0 ? 0 : s.Length % 2 == 1 ? s[s.Length / 2] : (s[s.Length / 2 - 1] + s[s.Length / 2]) / 2;
        // The reference rate is the median over segments with at least MinU units and no
        // zero-length words; if there are none it is 0, which turns off 乙 and 丙.
        double med = Median(d.Values.Where(v => v.U >= MinU && v.Z == 0).Select(v => v.Rate).OrderBy(v => v).ToArray());
        var start = lines.Select(x => x.Start).ToArray();
        var start30 = start.Select(s => Math.Round(s * Fps, MidpointRounding.ToEven)).ToArray(); // 行の frame に丸めたものを同時刻の判定に用いる

        var reason = new Dictionary<int, string>();
        for (int i = 0; i < start.Length - 1; i++)
        {
            // For example, starts of 10.00 s and 10.01 s both round to frame 300, so the segment
            // holding the first line's start gets 甲.
            if (start30[i] < start30[i + 1]) continue; // 次の行と同じ frame に重なる行だけ、その開始を含む区を一様に割り直す
            // An exact start match is preferred, then any word whose span covers the line start.
            var w = tokens.FirstOrDefault(t => Math.Abs(t.Start - start[i]) < 1e-9) ?? tokens.FirstOrDefault(t => t.Start <= start[i] && start[i] <= t.End);
            if (w != null) reason[w.Seg] = "甲";
        }

        const double frame = 1.0 / Fps;
        foreach (var k in order)
        {
            if (reason.ContainsKey(k)) continue;
            var v = d[k]; var wk = bySeg[k];
            if (v.U < MinU || med == 0) continue;
            int i = 0;
            while (i < wk.Count && (wk[i].End - wk[i].Start) / Math.Max(1, wk[i].U) >= 4 * med) i++;
            // 乙 needs at least one such word, at least one normal word after them, and a line
            // starting within one frame of the segment start.
            if (i > 0 && i < wk.Count && start.Any(x => Math.Abs(x - v.T0) < frame)) { reason[k] = "乙"; continue; }
            // 丙 needs a line starting inside the segment, a rate of at least XSeg times the
            // median, and at least GapAfter seconds between the segment end and the line after the
            // last inside one.
            int[] inside = Enumerable.Range(0, start.Length).Where(j => v.T0 + frame < start[j] && start[j] < v.T1).ToArray();
            if (inside.Length == 0 || v.Rate < XSeg * med) continue;
            int last = inside[^1];
            if (last + 1 < start.Length && start[last + 1] - v.T1 < GapAfter) continue;
            reason[k] = "丙";
        }

        // 丙は推定の開始が元より遅れる語があれば当てず、数えない。
        var count = new Dictionary<string, int>();
        foreach (var (k, r) in reason)
        {
            var ks = bySeg[k]; var v = d[k]; int at = 0;
            if (r == "甲")
            {
                // For example, T0 2 s, T1 5 s and U 6 give 0.5 s per unit, so a first word of 2
                // units becomes 2.0–3.0.
                double u = (v.T1 - v.T0) / v.U;
                foreach (var t in ks) { t.Start = v.T0 + at * u; at += t.U; t.End = v.T0 + at * u; }
            }
            else if (r == "乙")
            {
                // 長すぎる先頭の語を、続く語の開始から中央値の速さで逆算して詰める。
                int z = 0;
                while ((ks[z].End - ks[z].Start) / Math.Max(1, ks[z].U) >= 4 * med) z++;
                // z always stops inside the list, because 乙 was only chosen when a normal word
                // follows; for example, with med 0.1, right 5.0 and long words of 3 and 2 units,
                // the words become 4.5–4.8 and 4.8–5.0.
                double right = ks[z].Start;
                int left = ks.Take(z).Sum(t => t.U);
                foreach (var t in ks.Take(z))
                {
                    t.Start = Math.Max(v.T0, right - left * med);
                    left -= t.U;
                    t.End = Math.Max(v.T0, right - left * med);
                }
            }
            else
            {
                var est = new List<(double, double)>();
                // The estimates lay the words end to end from T0 at the median rate; for example,
                // T0 3, med 0.2 and units 2 and 3 give 3.0–3.4 and 3.4–4.0.
                foreach (var t in ks) { est.Add((v.T0 + at * med, v.T0 + (at + t.U) * med)); at += t.U; }
                bool regress = false;
                for (int i = 0; i < ks.Count; i++)
                    if (!(est[i].Item1 <= ks[i].Start + 1e-9)) regress = true;
                if (regress) continue;
                for (int i = 0; i < ks.Count; i++) { ks[i].Start = est[i].Item1; ks[i].End = est[i].Item2; }
            }
            // Only segments whose times were rewritten are counted.
            count[r] = count.GetValueOrDefault(r) + 1;
        }
        return count;
    }

    /// <summary>行の開始と終わりをそのまま使う素の窓。</summary>
    public static LyricLines.Snapped[] Lines(LyricLines.Aligned d) =>
        d.Lines.Select(x => new LyricLines.Snapped(x.Start, x.Start, x.End)).ToArray();

    public sealed class Run { public string Text = ""; public double Start, End; public int Seg; }
    /// <summary>
    /// Fix changes Start and End on these objects in place; U is the normalized length and serves
    /// as the unit count.
    /// </summary>
    public sealed class Word { public string Latin = ""; public double Start, End; public int Seg, U; }

    private sealed class Info { public double T0, T1, Rate; public int U, Z; }
}
