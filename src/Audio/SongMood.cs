/*
 * Turns one song's beat analysis and its timed lyric lines into mood measures and a calm, mid or
 * intense label. Read walks onset frames from the first beat, the beat grid, per-step band levels,
 * per-beat loudness and the lyric characters, then passes loudness range, high-band share and sung
 * speed to ScoreOf and the score to MoodOf. Describe prints a Result as one invariant-culture
 * line. Quantile sorts a copy and interpolates; Median is its 0.5 case.
 */
using System.Globalization;

namespace NorroRia.Audio;

/// <summary>
/// 曲の雰囲気を 3 本の指標（音量の幅・2kHz 上の割合・歌の字の速さ）で点にし、
/// calm / mid / intense に分ける。
/// </summary>
public static class SongMood
{
    public const string Calm = "calm";
    public const string Mid = "mid";
    public const string Intense = "intense";

    /// <summary>
    /// Each measure votes intense past its Intense bound, calm past its Calm bound, and neither in
    /// between.
    /// </summary>
    public const double DynIntenseDb = 5.1;
    public const double DynCalmDb = 11.8;
    public const double HighIntenseDb = -12.3;
    public const double HighCalmDb = -21.2;
    public const double CpsIntense = 3.01;
    public const double CpsCalm = 2.72;

    public sealed record Result(
        double TempoBpm,
        double OnsetPerSecond,
        double OnsetPerBeat,
        double PulseRatio,     // 拍位置の立ち上がり／全体の平均
        double LowPulseRatio,  // 拍位置の低音／全体の平均
        double CentroidHz,
        double HighShareDb,
        double DynamicDb,      // 90% 点 − 10% 点
        double SungCharsPerSecond,   // 字を数えない言語では NaN
        double ExclaimPerLine,
        int Score,
        string Mood,
        string Lang,
        double SungCharsRaw);

    public static Result Read(SongReader.Result song, IReadOnlyList<(string Text, double Start, double End)> lines)
    {
        var steps = song.Steps;
        // Frames are taken as 100 per second, so a first beat at 1.234 s starts at frame 123; the
        // clamp keeps a late first beat from running past the end.
        const double fps = 100.0; // 100 fps

        // 拍位置を最初の拍からで数える
        int i0 = Math.Clamp((int)(song.FirstBeatSeconds * fps), 0, steps.Onset.Length);
        int n = steps.Onset.Length;

        double onsetSum = 0;
        for (int i = i0; i < n; i++) onsetSum += steps.Onset[i];
        // The floor avoids dividing by zero when no frames remain; onsetSum is then 0, so the rate
        // is 0.
        double durSec = Math.Max(1e-9, (n - i0) / fps);
        double onsetPerSec = onsetSum / durSec;
        // Converts onsets per second into onsets per beat: 4 per second at 120 BPM gives 2 per
        // beat.
        double onsetPerBeat = onsetPerSec * 60.0 / song.Tempo;
        double onsetMean = onsetSum / Math.Max(1, n - i0);

        // 拍との一致度：拍の前後 3 フレームの立ち上がりを足す
        double beatSum = 0;
        int beatCount = 0;
        foreach (var t in song.Grid)
        {
            if (t < song.FirstBeatSeconds - 1e-9) continue;
            int f = (int)Math.Round(t * fps);
            // Each beat sums a 7-frame window; frames off either end are neither added nor
            // counted.
            for (int k = -3; k <= 3; k++)
            {
                int idx = f + k;
                if (idx < 0 || idx >= steps.Onset.Length) continue;
                beatSum += steps.Onset[idx];
                beatCount++;
            }
        }
        // Mean onset near beats over the mean of all frames, so above 1 means onsets cluster on
        // beats; NaN when no window frames or no onset energy.
        double pulseRatio = beatCount > 0 && onsetMean > 0
            ? beatSum / beatCount / onsetMean : double.NaN;

        // 拍位置ごとの低音出力／全体の平均
        double lowMean = steps.Low.Length > 0
            ? steps.Low.Skip(i0).DefaultIfEmpty(0).Average() : double.NaN;
        double lowAtMean = steps.LowAt.Length > 0
            ? steps.LowAt.Skip(song.DownbeatMod4).DefaultIfEmpty(0).Average() : double.NaN;
        // A NaN or zero lowMean fails the test and gives NaN.
        double lowPulseRatio = lowMean > 0 ? lowAtMean / lowMean : double.NaN;

        // 拍位置の重心・2kHz 上のエネルギー
        var edges = steps.BandEdgesHz;
        int bandsN = edges.Length - 1;
        var centroids = new List<double>();
        var highShares = new List<double>();
        for (int i = song.DownbeatMod4; i < steps.Features.Length; i++)
        {
            var row = steps.Features[i];
            double den = 0, numI = 0, denHigh = 0;
            for (int b = 0; b < bandsN; b++)
            {
                if (double.IsNaN(row[b])) continue;
                // Band dB becomes power weighted by bandwidth, placed at the band's geometric
                // centre: 1000–2000 Hz sits at about 1414 Hz. Only bands whose lower edge is at
                // least 2 kHz count as high.
                double p = Math.Pow(10, row[b] / 10.0) * (edges[b + 1] - edges[b]);
                double fc = Math.Sqrt(edges[b] * edges[b + 1]);
                den += p;
                numI += p * fc;
                if (edges[b] >= 2000) denHigh += p;
            }
            // Rows with no usable power are skipped.
            if (den <= 0) continue;
            centroids.Add(numI / den);
            // The tiny floor keeps the log finite when no high band has power.
            highShares.Add(10 * Math.Log10(Math.Max(denHigh, 1e-30) / den));
        }
        double centroidHz = Median(centroids);
        double highShareDb = Median(highShares);

        // 音量の幅：拍ごとの dB の 90% 点 − 10% 点
        var dbs = steps.BeatDb.Skip(song.DownbeatMod4).Where(v => !double.IsNaN(v)).ToList();
        // With no valid beat loudness, both quantiles are NaN, so the range is NaN.
        double dynamicDb = Quantile(dbs, 0.9) - Quantile(dbs, 0.1);

        // 歌詞：歌う字の数・！の数・歌う時間
        int sungChars = 0;
        int exclaims = 0;
        double sungSeconds = 0;
        foreach (var (text, start, end) in lines)
        {
            foreach (char ch in text)
            {
                if (ch == '!' || ch == '！') exclaims++;
                // Whitespace, punctuation and symbols are not sung, so '!' counts only as an
                // exclamation.
                if (!char.IsWhiteSpace(ch) && !char.IsPunctuation(ch) && !char.IsSymbol(ch)) sungChars++;
            }
            if (end > start) sungSeconds += end - start;
        }
        double sungCharsRaw = sungSeconds > 0 ? sungChars / sungSeconds : double.NaN;
        var lang = LyricLanguage.FromLines(lines.Select(l => l.Text));
        // For languages that do not count characters this is NaN, and NaN fails every comparison
        // in ScoreOf, so that measure casts no vote.
        double sungCharsPerSecond = lang.CountSungChars ? sungCharsRaw : double.NaN;
        double exclaimPerLine = lines.Count > 0 ? (double)exclaims / lines.Count : 0;

        int score = ScoreOf(dynamicDb, highShareDb, sungCharsPerSecond);
        return new Result(song.Tempo, onsetPerSec, onsetPerBeat, pulseRatio, lowPulseRatio,
            centroidHz, highShareDb, dynamicDb, sungCharsPerSecond, exclaimPerLine,
            score, MoodOf(score), lang.Code, sungCharsRaw);
    }

    /// <summary>
    /// Score runs from -3 to +3. Range 4 dB votes intense, high share -15 dB votes neither, 2.5
    /// chars/s votes calm: 1 - 1 = 0, which is mid.
    /// </summary>
    public static int ScoreOf(double dynamicDb, double highShareDb, double sungCharsPerSecond)
    {
        int intense = (dynamicDb <= DynIntenseDb ? 1 : 0)
                    + (highShareDb >= HighIntenseDb ? 1 : 0)
                    + (sungCharsPerSecond >= CpsIntense ? 1 : 0);
        int calm = (dynamicDb >= DynCalmDb ? 1 : 0)
                 + (highShareDb <= HighCalmDb ? 1 : 0)
                 + (sungCharsPerSecond <= CpsCalm ? 1 : 0);
        return intense - calm;
    }

    public static string MoodOf(int score) =>
        score >= 2 ? Intense : (score <= -2 ? Calm : Mid);

    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static string Describe(Result r)
    {
        // Index 9, the low-beat ratio, sits after 5. The score always shows its sign. Uncounted
        // sung speed still shows the raw rate.
        return string.Format(Inv,
            "雰囲気 {0}（点 {1:+0;-0;0}）：テンポ {2:0.000}・立ち上がり {3:0.0}/秒・{4:0.00}/拍・拍のはっきりさ {5:0.000}・低音の拍 {9:0.000}・重心 {6:0} Hz・2kHz 上 {7:0.0} dB・音量の幅 {8:0.0} dB・歌の字 {10}・！ {11:0.00}/行・歌詞 {12}",
            r.Mood, r.Score, r.TempoBpm, r.OnsetPerSecond, r.OnsetPerBeat, r.PulseRatio, r.CentroidHz, r.HighShareDb, r.DynamicDb, r.LowPulseRatio,
            double.IsNaN(r.SungCharsPerSecond) && !double.IsNaN(r.SungCharsRaw)
                ? string.Format(Inv, "数えない（{0:0.00}/秒、案 C1）", r.SungCharsRaw)
                : string.Format(Inv, "{0:0.00}/秒", r.SungCharsPerSecond), r.ExclaimPerLine, r.Lang);
    }

    static double Median(List<double> v) => Quantile(v, 0.5);

    static double Quantile(List<double> v, double q)
    {
        if (v.Count == 0) return double.NaN;
        var a = v.OrderBy(x => x).ToArray();
        // Five values at q 0.9 give pos 3.6, so the result is a[3] + 0.6 × (a[4] − a[3]).
        double pos = q * (a.Length - 1);
        int lo = (int)Math.Floor(pos), hi = Math.Min(lo + 1, a.Length - 1);
        return a[lo] + (a[hi] - a[lo]) * (pos - lo);
    }
}
