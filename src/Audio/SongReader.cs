/*
 * Turns a mono sample array into one beat grid with a tempo, a downbeat, a bar count and labelled
 * sections, and writes the result as JSON and tab-separated tables. Read runs in a fixed order: a
 * short-time spectrum gives mel, third-octave and 40–120 Hz energies per 10 ms frame. From these
 * come an onset curve, a global tempo, a dynamic-programming beat track and a straight-line fit
 * that becomes the grid. Per-beat features then feed a novelty curve whose peaks pick the downbeat
 * phase and, rounded to bars, the section cuts. Every intermediate value is kept in Steps so that
 * WriteFiles can dump it for checking.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace NorroRia.Audio;

/// <summary>時間順読み: 曲を 1 拍目から端まで、拍と小節と段落を持つ 1 枚の譜面にする。</summary>
/// <remarks>
/// <para>
/// テンポは <see cref="GlobalGrid"/> で全曲から 1 つ決め、<see cref="DpBeats"/> の追跡に
/// <see cref="LineFit"/> の直線を当てて、全曲に 1 本の拍の格子を作る。
/// </para>
/// <para>
/// 1 拍目は <see cref="Novelty"/> の山の位置と低音帯の頭で 4 通りから選び、
/// 段落の境は山を小節に丸めて引く。
/// </para>
/// <para>段落は <see cref="Kinds"/> の 6 種。</para>
/// </remarks>
public static class SongReader
{
    /// <summary>
    /// Frame hop in seconds; every frame-based array in this class runs at 100 frames per second
    /// because of this value.
    /// </summary>
    public const double HopSeconds = 0.01;
    /// <summary>
    /// Window and FFT length in samples; it must be a power of two or the Fft constructor throws.
    /// </summary>
    public const int Nfft = 2048;
    /// <summary>
    /// Number of mel bands used only for the onset curve.
    /// </summary>
    public const int Mels = 64;
    public const double MelMinHz = 30.0, MelMaxHz = 11000.0;
    /// <summary>
    /// Novelty a peak needs before it becomes a section cut; Read takes it as its bound argument.
    /// </summary>
    public const double DefaultBound = 0.3;
    /// <summary>
    /// Lower novelty limit for a beat to be listed as a peak at all; peaks between this and the cut
    /// bound still vote for the downbeat.
    /// </summary>
    public const double PeakMin = 0.15;
    /// <summary>
    /// Half-width in beats of the checkerboard kernel; Read passes it to Novelty.
    /// </summary>
    public const int NoveltyHalf = 16;

    /// <summary>読み取り結果。拍の並びをそのまま持ち、境・小節・段落はそこから引く。</summary>
    public sealed class Result
    {
        public double Tempo;                 // BPM
        /// <summary>先頭小節が始まる時刻。</summary>
        public double FirstBeatSeconds;
        /// <summary>先頭小節から始まる小節数。</summary>
        public int Bars;
        /// <summary><see cref="Grid"/> の何番目が 1 拍目か（0〜3）。</summary>
        public int DownbeatMod4;
        /// <summary>
        /// Samples divided by sample rate, so it does not depend on the hop rounding.
        /// </summary>
        public double DurationSeconds;

        /// <summary>4/4 固定。</summary>
        public int BeatsPerBar = 4;

        /// <summary>段落。</summary>
        public List<Section> Sections = new();

        /// <summary>拍の時刻（秒）。<c>beats.tsv</c> の格子列と同じ。</summary>
        public double[] Grid = Array.Empty<double>();

        /// <summary>追跡で得た拍列。検査用。</summary>
        public double[] Track = Array.Empty<double>();

        /// <summary>検査用の中間結果（.steps.json）。</summary>
        public Steps Steps = new();

        /// <summary>段階ごとの所要時間（ミリ秒）。図面の <c>stage_ms</c> に入る。</summary>
        public List<(string Name, double Ms)> Timings = new();
    }

    /// <summary>検査用の中間結果。</summary>
    public sealed class Steps
    {
        /// <summary>
        /// Plain fields copied out of Read as it runs; WriteFiles reads them only when a dump
        /// folder is given.
        /// </summary>
        public int SampleRate;
        public int Samples;
        public int Frames;
        public double TempogramBpm;
        public double TempogramOffsetSeconds;
        public double FitSlope;
        public double FitIntercept;
        public double GridOffsetSeconds;
        public double MedianBeatDb;
        /// <summary>
        /// One value per frame, at 100 per second.
        /// </summary>
        public double[] Onset = Array.Empty<double>();
        /// <summary>
        /// Frame-to-frame rise in 40–120 Hz energy, one value per frame.
        /// </summary>
        public double[] Low = Array.Empty<double>();
        public double[] BandEdgesHz = Array.Empty<double>();
        public double[] TempogramRejectedBpm = Array.Empty<double>();
        public double[][] Features = Array.Empty<double[]>();
        /// <summary>
        /// RMS level in dB of the samples between each pair of grid beats, so it holds one value
        /// fewer than Grid.
        /// </summary>
        public double[] BeatDb = Array.Empty<double>();
        public double[] Novelty = Array.Empty<double>();
        /// <summary>
        /// For each grid time, the largest low-band rise over the next five frames, or 0 near the
        /// end.
        /// </summary>
        public double[] LowAt = Array.Empty<double>();
        public int[] Peaks = Array.Empty<int>();
        /// <summary>
        /// For each of the four beat phases, the number of novelty peaks whose beat index falls on
        /// that phase.
        /// </summary>
        public int[] Votes = Array.Empty<int>();
        public double[] Lows = Array.Empty<double>();
        /// <summary>
        /// Zero-based bar indices, counted from the downbeat, where a section starts.
        /// </summary>
        public int[] CutsBar0 = Array.Empty<int>();
        /// <summary>
        /// Zero-based start bar and exclusive end bar of each section.
        /// </summary>
        public (int Bar, int End)[] SectionsBar0 = Array.Empty<(int, int)>();
        public int[] SectionGroup = Array.Empty<int>();
        public double[] SectionLoudDb = Array.Empty<double>();
        public string[] SectionKinds = Array.Empty<string>();
    }

    /// <summary>段落。<c>Bar</c> は 1 始まりの小節番号、<c>Bars</c> は小節数。</summary>
    public sealed record Section(string Id, string Kind, int Bar, int Bars);

    /// <summary>段落の語彙。</summary>
    public static readonly string[] Kinds = { "intro", "verse", "pre", "chorus", "interlude", "outro" };

    // ------------------------------------------------------------------
    //  読む
    // ------------------------------------------------------------------

    /// <summary>音声から 1 枚の譜面にする。</summary>
    public static Result Read(float[] x, int sampleRate, double bound = DefaultBound)
    {
        // Duration is set first so that it is present even before the later stages fill in the
        // rest.
        var res = new Result { DurationSeconds = (double)x.Length / sampleRate };
        // The local function T stores the time since its previous call under a stage name and
        // restarts the clock, so each Timings entry covers one stage only.
        var sw = Stopwatch.StartNew();
        void T(string name)
        {
            res.Timings.Add((name, sw.Elapsed.TotalMilliseconds));
            sw.Restart();
        }

        // --- 1  立ち上がり ----------------------------------------------
        // 偶数丸め。
        int hop = (int)Math.Round(HopSeconds * sampleRate, MidpointRounding.ToEven);
        // Frames are counted from whole hops, so a tail shorter than one hop gets no frame; with
        // hop 441, a 1000-sample input yields 2 frames.
        int nFrames = x.Length / hop;
        int nBin = Nfft / 2 + 1;
        res.Steps.SampleRate = sampleRate;
        res.Steps.Samples = x.Length;
        res.Steps.Frames = nFrames;
        const double fps = 1.0 / HopSeconds;   // 100 刻み/秒
        // Bin spacing in Hz, equal to sampleRate / Nfft; at 44100 Hz this is about 21.53 Hz.
        double binHz = 1.0 / (Nfft * (1.0 / sampleRate));
        // Filters are built once per call and reused for every frame.
        var fb = MelFilterbank(sampleRate, Nfft, Mels, MelMinHz, MelMaxHz);
        var (edges, bands) = ThirdOctaveBands(nBin, binHz);
        res.Steps.BandEdgesHz = edges;
        int nBand = bands.Length;
        // At 44100 Hz this keeps bins 2 to 5 (about 43, 65, 86 and 108 Hz); bin 1 at 21.5 Hz and
        // bin 6 at 129 Hz fall outside.
        var lowBins = Enumerable.Range(0, nBin).Where(k => k * binHz >= 40 && k * binHz < 120).ToArray();

        // Frame-major layouts: element f * Mels + m is mel band m of frame f, and band is laid out
        // the same way with nBand columns.
        var lmel = new double[nFrames * Mels];
        var band = new double[nFrames * nBand];
        var low = new double[nFrames];
        // The Hann values are rounded to float precision before use, and LowOnsetAt rounds them
        // the same way, so both compute the same low-band values.
        var win = Hanning(Nfft).Select(v => (double)(float)v).ToArray();
        var fft = new Fft(Nfft);
        var re = new double[Nfft];
        var im = new double[Nfft];
        var mag = new double[nBin];
        // Tracks the loudest mel value over the whole song; the floor applied after the loop needs
        // it.
        double ampMax = double.NegativeInfinity;
        for (int f = 0; f < nFrames; f++)
        {
            int start = f * hop - Nfft / 2;     // center=True で両側に半窓
            for (int i = 0; i < Nfft; i++)
            {
                int j = start + i;
                // Samples before the start or past the end are read as zero, so the first frame is
                // centred on sample 0 and half of its window is padding.
                re[i] = j >= 0 && j < x.Length ? x[j] * win[i] : 0;
                im[i] = 0;
            }
            fft.Forward(re, im);
            // Only bins 0 to Nfft/2 are kept; for real input the upper half mirrors them.
            for (int k = 0; k < nBin; k++) mag[k] = Math.Sqrt(re[k] * re[k] + im[k] * im[k]);
            for (int m = 0; m < Mels; m++)
            {
                var (lo, w) = fb[m];
                double acc = 0;
                for (int i = 0; i < w.Length; i++) acc += mag[lo + i] * w[i];
                // Mel energy is squared magnitude in dB; the 1e-10 keeps a silent band at -100 dB
                // and avoids the log of zero.
                double e = 10 * Math.Log10(acc * acc + 1e-10);
                lmel[f * Mels + m] = e;
                if (e > ampMax) ampMax = e;
            }
            for (int b = 0; b < nBand; b++)
            {
                double s = 0;
                foreach (int k in bands[b]) s += mag[k];
                // Each third-octave band is the dB of its mean bin magnitude; the 1e-6 floors a
                // silent band at -120 dB.
                band[f * nBand + b] = 20 * Math.Log10(s / bands[b].Length + 1e-6);
            }
            double low_s = 0;
            foreach (int k in lowBins) low_s += mag[k];
            // The low band keeps the raw magnitude sum; BandOnset turns it into dB later.
            low[f] = low_s;
        }
        T("STFT と帯域");
        // Every mel value is floored at 80 dB below the loudest one in the song, so quiet passages
        // cannot make huge flux jumps out of noise.
        for (int i = 0; i < lmel.Length; i++) if (lmel[i] < ampMax - 80) lmel[i] = ampMax - 80;

        // The moving mean behind the onset curve spans fps frames, which is one second.
        double[]? onset = OnsetStrength(lmel, nFrames, Mels, (int)fps);
        res.Steps.Onset = onset;
        T("立ち上がり");

        // --- 2  4/4 — 全曲に 1 本の格子 --------------------------------
        var (tempo, foot, rejected) = GlobalGrid(onset, fps);
        // The tempogram results are stored here only for the dump; the grid itself comes from the
        // tracked beats below.
        res.Steps.TempogramBpm = tempo;
        res.Steps.TempogramOffsetSeconds = foot;
        res.Steps.TempogramRejectedBpm = rejected;
        T("テンポグラム");

        // The tempogram BPM sets the expected spacing of the tracker, and a tightness of 100 keeps
        // the beats close to that spacing.
        double[] track = DpBeats(onset, tempo, fps, tightness: 100);
        res.Track = track;
        T("追跡");

        // 追跡に直線を当て、切片を 1 拍の長さで割った余りを格子の起点にする。
        var (slope, intercept) = LineFit(track);
        // Slope is the fitted seconds per beat and intercept is the fitted time of track beat 0.
        res.Steps.FitSlope = slope;
        res.Steps.FitIntercept = intercept;
        // Despite its name, period holds beats per minute: a slope of 0.5 s gives 120.
        double period = 60.0 / slope;
        // P is the beat length in seconds, taken straight from the fitted slope.
        double P = slope;                                    // 1 拍 = 60/tempo 秒
        // Shifts the intercept by whole beats to the first grid time at or after zero; for P = 0.5
        // and intercept -0.3, floor(-0.6) is -1, so off = 0.2.
        double off = intercept - Math.Floor(intercept / P) * P;
        res.Steps.GridOffsetSeconds = off;

        double dur = (double)x.Length / sampleRate;
        // This count may overshoot by one; the Where on the next line drops any time at or beyond
        // the end.
        int n = (int)((dur - off) / P) + 1;
        // Each grid time is computed as off + i * P, not summed step by step, so rounding error
        // does not build up across the song.
        var grid = Enumerable.Range(0, n).Select(i => off + i * P).Where(t => t < dur).ToArray();
        res.Grid = grid;
        res.Tempo = period;

        // A beat is the span from one grid time to the next, so the last grid time starts no beat.
        int nBeats = grid.Length - 1;
        var F = new double[nBeats][];
        var lowAt = new double[nBeats];
        for (int i = 0; i < nBeats; i++)
        {
            // Frame and sample indices are clamped to the data length because the last grid times
            // can lie in the tail that has no full frame.
            int f0 = Math.Min((int)(grid[i] * fps), nFrames), f1 = Math.Min((int)(grid[i + 1] * fps), nFrames);
            var m = new double[nBand];
            for (int f = f0; f < f1; f++) for (int b = 0; b < nBand; b++) m[b] += band[f * nBand + b];
            // A beat shorter than one frame gets NaN features instead of a division by zero.
            for (int b = 0; b < nBand; b++) m[b] = f1 > f0 ? m[b] / (f1 - f0) : double.NaN;
            F[i] = m;
            // Sample positions are truncated the same way frame positions are, so the RMS covers
            // the same span of time.
            int s0 = Math.Min((int)(grid[i] * sampleRate), x.Length), s1 = Math.Min((int)(grid[i + 1] * sampleRate), x.Length);
            double acc = 0;
            for (int j = s0; j < s1; j++) acc += (double)x[j] * (double)x[j];
            double rms = s1 > s0 ? Math.Sqrt(acc / (s1 - s0)) : double.NaN;
            // The RMS is floored at 1e-9 (-180 dB) before the log, so digital silence does not
            // give minus infinity.
            lowAt[i] = 20 * Math.Log10(Math.Max(rms, 1e-9));
        }
        res.Steps.Features = F;
        res.Steps.BeatDb = lowAt;

        // 境らしさ — 特徴量の自己相似
        double[] nov = Novelty(F, K: NoveltyHalf);
        // Peaks are novelty values that equal the maximum of a five-beat window centred on them
        // and reach PeakMin; the first and last two beats can never be peaks.
        res.Steps.Novelty = nov;
        var peaks = new List<int>();
        for (int i = 2; i < nov.Length - 2; i++)
        {
            double localMax = Math.Max(nov[i - 2], Math.Max(nov[i - 1], Math.Max(nov[i], Math.Max(nov[i + 1], nov[i + 2]))));
            // The test uses equality with the window maximum, so a flat top of equal values yields
            // several adjacent peaks.
            if (nov[i] == localMax && nov[i] >= PeakMin) peaks.Add(i);
        }
        res.Steps.Peaks = peaks.ToArray();
        T("特徴と境らしさ");

        // --- 3  1 拍目の決め ---------------------------------------
        double[] lowD = BandOnset(low);
        // Low-band rises per frame, worked out as in LowOnsetAt.
        res.Steps.Low = lowD;
        // For grid time t, takes the largest rise in frames f0 to f0 + 4 (up to 40 ms after the
        // beat); within five frames of the end it gives 0.
        var lowAtp = grid.Select(t =>
        {
            int f0 = (int)(t * fps);
            if (f0 + 5 >= lowD.Length) return 0.0;
            double m = lowD[f0];
            for (int k = f0 + 1; k < f0 + 5; k++) m = Math.Max(m, lowD[k]);
            return m;
        }).ToArray();
        res.Steps.LowAt = lowAtp;
        // Counts novelty peaks per beat phase: with peaks at beats 9, 13 and 22, phase 1 gets 2
        // votes and phase 2 gets 1.
        var votes = Enumerable.Range(0, 4).Select(m => peaks.Count(i => i % 4 == m)).ToArray();
        // Averages the low-band attack over every fourth grid beat starting at phase m; an empty
        // phase gives NaN.
        var lows = Enumerable.Range(0, 4).Select(m =>
        {
            double acc = 0; int cnt = 0;
            for (int i = m; i < lowAtp.Length; i += 4) { acc += lowAtp[i]; cnt++; }
            return cnt > 0 ? acc / cnt : double.NaN;
        }).ToArray();
        res.Steps.Votes = votes;
        res.Steps.Lows = lows;

        int mod = 0;
        // The phase with the most votes wins; a tie goes to the stronger low-band attack, and if
        // that also ties the lower phase stays.
        for (int m = 1; m < 4; m++) if (votes[m] > votes[mod] || (votes[m] == votes[mod] && lows[m] > lows[mod])) mod = m;
        res.DownbeatMod4 = mod;
        res.FirstBeatSeconds = grid[mod];
        int bars = 0;
        // Counts only complete bars: with 21 grid times and phase 0, bars start at beats 0, 4, 8,
        // 12 and 16, giving 5.
        for (int i0 = mod; i0 < grid.Length - 1; i0 += 4) if (i0 + 4 <= grid.Length - 1) bars++;
        res.Bars = bars;

        // --- 4  小節と段落 -------------------------------------------
        var cuts = new SortedSet<int>();
        // Only peaks at or above bound become cuts; the SortedSet removes duplicates when two
        // peaks round to the same bar and keeps the bars in order.
        foreach (int i in peaks)
        {
            if (nov[i] < bound) continue;
            // Converts the beat index to a bar offset from the downbeat with round-half-to-even:
            // with mod 1, beat 7 gives 1.5, which rounds to 2, and beat 11 gives 2.5, which also
            // rounds to 2.
            int bar = (int)Math.Round((i - mod) / 4.0, MidpointRounding.ToEven);
            if (1 <= bar && bar < bars) cuts.Add(bar);
        }
        res.Steps.CutsBar0 = cuts.ToArray();
        // Bar 0 is always a boundary and bars is the closing one, so the sections cover every bar
        // with no gaps.
        var bounds = new List<int> { 0 };
        bounds.AddRange(cuts);
        var sections = new List<(int Bar, int End)>();
        for (int k = 0; k < bounds.Count; k++)
        {
            int b = bounds[k];
            // Each section ends where the next one starts, and the last ends at the bar count; the
            // e > b test skips an empty range.
            int e = k + 1 < bounds.Count ? bounds[k + 1] : bars;
            if (e > b) sections.Add((b, e));
        }
        res.Steps.SectionsBar0 = sections.ToArray();
        int n1 = sections.Count;

        // 段落ごとの特徴量の平均で、似た段落を同じグループにする
        var meanF = MeanRows(F, 0, F.Length, nBand);
        // Each section is then represented by its mean beat features minus the mean over the whole
        // song, scaled to unit length.
        var feat = new double[n1][];
        for (int k = 0; k < n1; k++)
        {
            var (b, e) = sections[k];
            // Bars are turned back into beat indices from the downbeat; the end is clamped to the
            // number of beats that have features.
            int b0 = mod + 4 * b, b1 = Math.Min(mod + 4 * e, F.Length);
            var v = MeanRows(F, b0, b1, nBand);
            for (int i = 0; i < nBand; i++) v[i] -= meanF[i];
            // The 1e-9 keeps a section equal to the song mean from dividing by zero; its vector
            // stays near zero and never reaches the 0.9 threshold.
            double norm = Math.Sqrt(v.Sum(z => z * z)) + 1e-9;
            feat[k] = v.Select(z => z / norm).ToArray();
        }
        // Every section starts in its own group; a later section joins the group of the first
        // earlier section whose unit vector has a dot product of at least 0.9 with its own, which
        // is a cosine similarity.
        var group = Enumerable.Range(0, n1).ToArray();
        // Because groups are copied from earlier sections, each group id is the index of its first
        // member.
        for (int a = 0; a < n1; a++) for (int b = 0; b < a; b++)
                if (Dot(feat[a], feat[b]) >= 0.9) { group[a] = group[b]; break; }
        var loud = new double[n1];
        for (int k = 0; k < n1; k++)
        {
            var (b, e) = sections[k];
            // Loudness per section is the mean beat RMS dB over its beats, NaN if none.
            int b0 = mod + 4 * b, b1 = Math.Min(mod + 4 * e, lowAt.Length);
            double acc = 0; int cnt = 0;
            for (int i = b0; i < b1; i++) { acc += lowAt[i]; cnt++; }
            loud[k] = cnt > 0 ? acc / cnt : double.NaN;
        }
        res.Steps.SectionGroup = group;
        res.Steps.SectionLoudDb = loud;

        // 種別
        var kinds = new string[n1];
        // The first section is always intro and, when there are two or more, the last is outro;
        // only the sections between them are classified.
        kinds[0] = "intro";
        if (n1 > 1) kinds[n1 - 1] = "outro";
        // The median beat level of the whole song is the reference for the interlude test.
        double loud_med = Median(lowAt);
        int nMid = Math.Max(0, n1 - 2);
        // Indices 1 to n1 - 2; with three or fewer sections this is at most one section, and with
        // two it is empty.
        var members = Enumerable.Range(1, nMid).ToList();
        // Middle sections are collected by group, in order of first appearance.
        var clusters = new List<(int Gid, List<int> Idxs)>();
        foreach (int i in members)
        {
            int at = clusters.FindIndex(t => t.Gid == group[i]);
            if (at < 0) clusters.Add((group[i], new List<int> { i }));
            else clusters[at].Idxs.Add(i);
        }
        // The chorus is the group, among those with two or more middle sections, that has the
        // highest mean loudness; on a tie the earlier group is kept.
        int? chorusGid = null;
        double chorusMean = double.NegativeInfinity;
        foreach (var (gid, idxs) in clusters)
        {
            // A group heard only once can never be the chorus.
            if (idxs.Count < 2) continue;
            double m = idxs.Average(i => loud[i]);
            if (chorusGid is null || m > chorusMean) { chorusGid = gid; chorusMean = m; }
        }
        // The rules are applied in order and each fills only labels still null, so chorus beats
        // interlude, interlude beats pre, and verse takes the rest.
        foreach (int i in members) if (chorusGid is { } cg && group[i] == cg) kinds[i] = "chorus";
        // Quiet means at least 6 dB below the median beat level: with a median of -20 dB, a
        // section at -26 dB or lower is an interlude.
        foreach (int i in members) if (kinds[i] is null && loud[i] <= loud_med - 6) kinds[i] = "interlude";
        // Checks the label of the following section, which is already fixed when that section is a
        // chorus or the outro.
        foreach (int i in members) if (kinds[i] is null && kinds[i + 1] == "chorus") kinds[i] = "pre";
        // Anything left is a verse, so every middle section ends up with a label.
        foreach (int i in members) if (kinds[i] is null) kinds[i] = "verse";

        // Numbers each kind separately in song order, giving ids such as verse1, chorus1, verse2.
        var seen = new Dictionary<string, int>();
        for (int i = 0; i < n1; i++)
        {
            string k = kinds[i];
            seen[k] = seen.GetValueOrDefault(k) + 1;
            // Bars are stored 1-based for output; a section over zero-based bars 4 to 8 becomes
            // bar 5 with 4 bars.
            res.Sections.Add(new Section($"{k}{seen[k]}", k, sections[i].Bar + 1, sections[i].End - sections[i].Bar));
        }
        res.Steps.MedianBeatDb = loud_med;
        // The Select makes a copy of the label array for the dump.
        res.Steps.SectionKinds = kinds.Select(k => k).ToArray();
        T("1 拍目と段落");
        return res;
    }

    // ------------------------------------------------------------------
    //  書く
    // ------------------------------------------------------------------

    public static void WriteFiles(Result r, string outDir, string name, string? dumpDir,
        IDictionary<string, object?>? extra = null)
    {
        // Writes name.song.json and name.beats.tsv to outDir, and writes the dump files to dumpDir
        // only when one is given; numbers use the invariant culture so that decimals always use a
        // dot.
        var inv = CultureInfo.InvariantCulture;
        Directory.CreateDirectory(outDir);

        // Tempo is rounded to 3 decimals and the first beat to 4; the dump writes these values
        // unrounded.
        var meta = new Dictionary<string, object?>
        {
            ["audio"] = "song",
            ["tempo"] = Math.Round(r.Tempo, 3),
            ["beats_per_bar"] = r.BeatsPerBar,
            ["first_beat_s"] = Math.Round(r.FirstBeatSeconds, 4),
            ["bars"] = r.Bars,
            ["sections"] = r.Sections.Select(s => new Dictionary<string, object?>
            {
                ["id"] = s.Id, ["kind"] = s.Kind, ["bar"] = s.Bar, ["bars"] = s.Bars,
            }).ToList(),
        };
        // Starts from a copy of the caller's extra entries; the stage_ms entry is set afterwards
        // and replaces any extra entry with the same key.
        var read = new Dictionary<string, object?>(extra ?? new Dictionary<string, object?>())
        {
            ["stage_ms"] = r.Timings.Select(t => new Dictionary<string, object?>
            { ["name"] = t.Name, ["ms"] = Math.Round(t.Ms, 1) }).ToList(),
        };
        meta["_read_cs"] = read;
        var songJson = new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        File.WriteAllText(Path.Combine(outDir, $"{name}.song.json"), JsonSerializer.Serialize(meta, songJson));

        // 拍ごとに格子の時刻と、いちばん近い追跡の拍を並べる
        var grid = r.Grid;
        // Grid, track and phase are read from the result, so this method needs nothing beyond what
        // Read returned.
        var track = r.Track;
        int mod = r.DownbeatMod4;
        // Columns: beat index, grid time, nearest tracked beat, their difference in milliseconds,
        // bar and beat within the bar.
        var tsv = new StringBuilder("拍\t格子s\t追跡s\t追跡−格子ms\t小節\t拍目\n");
        for (int i = 0; i < grid.Length; i++)
        {
            double t = grid[i];
            int k = 0;
            // Linear search for the tracked beat closest to the grid time; on a tie the earlier
            // one is kept.
            for (int j = 1; j < track.Length; j++) if (Math.Abs(track[j] - t) < Math.Abs(track[k] - t)) k = j;
            // Beats before the downbeat fall in bar 0 or below; with mod 2, beat 0 gives
            // floor(-0.5) + 1 = 0.
            int bar = (int)Math.Floor((i - mod) / 4.0) + 1;
            // The added 4 turns the negative C# remainder into a phase; with mod 2, beat 0 gives
            // (-2 % 4 + 4) % 4 + 1 = 3.
            int beat = ((i - mod) % 4 + 4) % 4 + 1;
            tsv.Append(string.Format(inv, "{0}\t{1:F4}\t{2:F4}\t{3:F1}\t{4}\t{5}\n",
                i, t, track[k], (track[k] - t) * 1000, bar, beat));
        }
        File.WriteAllText(Path.Combine(outDir, $"{name}.beats.tsv"), tsv.ToString());

        // 検査用のファイルは dumpDir を指定したときだけ書く。
        if (dumpDir is null) return;
        // Dump files are written only when a dump folder is given.
        Directory.CreateDirectory(dumpDir);

        var s = r.Steps;
        // G9 prints enough digits for the dumped values to be compared closely with another run.
        string F(double v) => v.ToString("G9", inv);

        // One row per frame; Onset and Low both have one entry per frame, so the same index works
        // for both.
        var tsv2 = new StringBuilder("刻み\tt\t立ち上がり\t低音帯40-120Hz\n");
        // The time column is the frame index times the hop, which is also the frame centre because
        // of the half-window shift in Read.
        for (int i = 0; i < s.Onset.Length; i++) tsv2.Append(string.Format(inv, "{0}\t{1:F2}\t", i, i * HopSeconds)).Append(F(s.Onset[i])).Append('\t').Append(F(s.Low[i])).Append('\n');
        File.WriteAllText(Path.Combine(dumpDir, $"{name}.onset.tsv"), tsv2.ToString());

        tsv2.Clear().Append("番号\t追跡s\n");
        for (int i = 0; i < track.Length; i++) tsv2.Append(i).Append('\t').Append(F(track[i])).Append('\n');
        File.WriteAllText(Path.Combine(dumpDir, $"{name}.track.tsv"), tsv2.ToString());

        // 拍ごとの一覧
        int cols = s.Features.Length > 0 ? s.Features[0].Length : 0;
        // One row per beat with its features; there are as many rows as Features, one fewer than
        // the grid times.
        tsv2.Clear().Append("拍\t格子s\t境らしさ\t拍のdB\t低音帯の頭\t" + string.Join("\t", Enumerable.Range(0, cols).Select(j => $"帯{j}")) + "\n");
        for (int f = 0; f < s.Features.Length; f++)
        {
            // Novelty, BeatDb and LowAt are indexed by beat here; LowAt has one more entry than
            // the rows, and that last entry is not written.
            tsv2.Append(f).Append('\t').Append(F(grid[f])).Append('\t').Append(F(s.Novelty[f])).Append('\t').Append(F(s.BeatDb[f])).Append('\t').Append(F(s.LowAt[f])).Append('\t');
            tsv2.Append(string.Join("\t", s.Features[f].Select(F)));
            tsv2.Append('\n');
        }
        File.WriteAllText(Path.Combine(dumpDir, $"{name}.perbeat.tsv"), tsv2.ToString());

        // Collects the scalar steps of the analysis under fixed keys, with sections as two-element
        // arrays of start bar and exclusive end bar.
        var steps = new Dictionary<string, object?>
        {
            ["sr"] = s.SampleRate,
            ["n_samples"] = s.Samples,
            ["hop_s"] = HopSeconds,
            ["nfft"] = Nfft,
            ["frames"] = s.Frames,
            ["band_edges_hz"] = s.BandEdgesHz,
            ["tempogram_bpm"] = s.TempogramBpm,
            ["tempogram_offset_s"] = s.TempogramOffsetSeconds,
            ["tempogram_rejected_bpm"] = s.TempogramRejectedBpm,
            ["track_beats"] = track.Length,
            ["fit_slope_s"] = s.FitSlope,
            ["fit_intercept_s"] = s.FitIntercept,
            ["bpm"] = r.Tempo,
            ["grid_offset_s"] = s.GridOffsetSeconds,
            ["grid_beats"] = grid.Length,
            ["novelty_peaks"] = s.Peaks,
            ["downbeat_votes"] = s.Votes,
            ["downbeat_low"] = s.Lows,
            ["downbeat_mod4"] = mod,
            ["first_beat_s"] = r.FirstBeatSeconds,
            ["bars"] = r.Bars,
            ["cuts_bar0"] = s.CutsBar0,
            ["sections_bar0"] = s.SectionsBar0.Select(b => new[] { b.Bar, b.End }).ToList(),
            ["section_group"] = s.SectionGroup,
            ["section_loud_db"] = s.SectionLoudDb,
            ["median_beat_db"] = s.MedianBeatDb,
            ["kinds"] = s.SectionKinds,
        };
        File.WriteAllText(Path.Combine(dumpDir, $"{name}.steps.json"), JsonSerializer.Serialize(steps, songJson));
    }

    /// <summary>指定した時刻ごとに、<see cref="Read"/> と同じ求め方で「低音帯の頭」を返す。</summary>
    public static double[] LowOnsetAt(float[] x, int sampleRate, IReadOnlyList<double> times)
    {
        // Fixed at 100, which equals 1 / HopSeconds as used in Read.
        const double fps = 100.0;
        // Frame and bin layout, window rounding and the low-band bin choice all repeat Read, so a
        // time passed here gives the same value as the LowAt entry Read computes for it.
        int hop = (int)Math.Round(HopSeconds * sampleRate, MidpointRounding.ToEven);
        int nFrames = x.Length / hop;
        int nBin = Nfft / 2 + 1;
        double binHz = 1.0 / (Nfft * (1.0 / sampleRate));

        var win = Hanning(Nfft).Select(v => (double)(float)v).ToArray();
        var fft = new Fft(Nfft);
        var re = new double[Nfft]; var im = new double[Nfft];
        var lowBins = Enumerable.Range(0, nBin).Where(k => k * binHz >= 40 && k * binHz < 120).ToArray();
        var lowRaw = new double[nFrames];
        for (int f = 0; f < nFrames; f++)
        {
            int start = f * hop - Nfft / 2;
            for (int i = 0; i < Nfft; i++) { int j = start + i; re[i] = j >= 0 && j < x.Length ? x[j] * win[i] : 0; im[i] = 0; }
            fft.Forward(re, im);
            double acc = 0;
            foreach (int k in lowBins) acc += Math.Sqrt(re[k] * re[k] + im[k] * im[k]);
            lowRaw[f] = acc;
        }
        var lowD = BandOnset(lowRaw);
        return times.Select(t =>
        {
            // Negative times or times within five frames of the end give 0; otherwise the value is
            // the largest rise over the five frames from t.
            int f0 = (int)(t * fps); if (f0 < 0 || f0 + 5 >= lowD.Length) return 0.0;
            double m = lowD[f0]; for (int k = f0 + 1; k < f0 + 5; k++) m = Math.Max(m, lowD[k]);
            return m;
        }).ToArray();
    }

    // ------------------------------------------------------------------
    //  部品
    // ------------------------------------------------------------------

    internal static double[] Hanning(int n)
    {
        // Symmetric Hann window: the n - 1 denominator makes both ends exactly 0; a length of 1
        // would divide by zero, so it returns 1.
        var w = new double[n];
        if (n == 1) { w[0] = 1; return w; }
        for (int i = 0; i < n; i++) w[i] = 0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (n - 1));
        return w;
    }

    /// <summary>
    /// Each filter is returned as its first nonzero bin plus the weights from there on, so a caller
    /// multiplies only over that range, as Read does with mag[lo + i].
    /// </summary>
    internal static (int lo, double[] w)[] MelFilterbank(int sr, int nfft, int nmel, double fmin, double fmax)
    {
        // mel 尺度で nmel + 2 点に区切り、その間を三角に置く。
        double Hz2Mel(double t) => 2595 * Math.Log10(1 + t / 700);
        // These are the mel conversions 2595·log10(1 + f/700) and its inverse.
        double Mel2Hz(double u) => 700 * (Math.Pow(10, u / 2595) - 1);
        // The points lie evenly on the mel scale from fmin to fmax; for 64 filters there are 66
        // points, and filter m uses points m, m+1 and m+2.
        double a = Hz2Mel(fmin), b = Hz2Mel(fmax);
        int nPts = nmel + 2;
        double d = (b - a) / (nPts - 1);
        var hz = new double[nPts];
        // The last point is set to fmax itself instead of a + i·d, so rounding cannot move the top
        // edge.
        for (int i = 0; i < nPts; i++) hz[i] = Mel2Hz(i == nPts - 1 ? b : a + i * d);
        int nBin = nfft / 2 + 1;
        double binHz = 1.0 / (nfft * (1.0 / sr));
        var fb = new (int, double[])[nmel];
        for (int m = 0; m < nmel; m++)
        {
            double lo = hz[m], ce = hz[m + 1], hi = hz[m + 2];
            var w = new double[nBin];
            int first = -1, last = -1;
            for (int k = 0; k < nBin; k++)
            {
                double f = k * binHz;
                // Triangle weight: rises from 0 at lo to 1 at ce and falls back to 0 at hi; bins
                // outside are clamped to 0.
                double v = Math.Max(Math.Min((f - lo) / (ce - lo), (hi - f) / (hi - ce)), 0.0);
                // Weights are rounded to float precision before the zero test and before use.
                w[k] = (float)v;
                if (w[k] != 0) { if (first < 0) first = k; last = k; }
            }
            // A filter with no bin inside its triangle gets start 0 and an empty weight array, so
            // its band energy is 0.
            if (first < 0) { first = 0; last = -1; }
            // Keeps only the run from the first to the last nonzero weight.
            fb[m] = (first, w.Skip(first).Take(last - first + 1).ToArray());
        }
        return fb;
    }

    /// <summary>立ち上がり — flux から <paramref name="k"/> 刻みの移動平均を引く。<paramref name="lmel"/> は刻み×帯。</summary>
    internal static double[] OnsetStrength(double[] lmel, int nfr, int nmel, int k)
    {
        // Flux is the sum over mel bands of positive dB rises from the previous frame; frame 0 has
        // no predecessor and stays 0.
        var flux = new double[nfr];
        for (int f = 1; f < nfr; f++)
        {
            double s = 0;
            for (int m = 0; m < nmel; m++)
            {
                double d = lmel[f * nmel + m] - lmel[(f - 1) * nmel + m];
                if (d > 0) s += d;
            }
            flux[f] = s;
        }
        // Window of k frames: for k = 100 it spans 50 frames before and 49 after the current
        // frame.
        int pre = k / 2, post = k - 1 - pre;
        var cs = new double[nfr + 1];
        for (int i = 0; i < nfr; i++) cs[i + 1] = cs[i] + flux[i];
        var onset = new double[nfr];
        for (int f = 0; f < nfr; f++)
        {
            int a = Math.Max(0, f - pre), b = Math.Min(nfr - 1, f + post);
            // The running sum gives each window total in constant time; it is always divided by k,
            // so near the ends, where fewer frames fit, the mean comes out lower.
            double mean = (cs[b + 1] - cs[a]) / k;
            onset[f] = Math.Max(flux[f] - mean, 0);
        }
        return onset;
    }

    /// <summary>周期化。<paramref name="window"/> は窓の有無を取る。</summary>
    internal static (double[] Mag, double[] Phase) TempoMagPhase(double[] onset, double fps, double[] bpms, bool window = true)
    {
        // Computes one Fourier coefficient per requested BPM on the mean-removed onset curve, so
        // the BPM list can be uneven or very fine.
        int n = onset.Length;
        double mean = onset.Average();
        var win = window ? Hanning(n) : Enumerable.Repeat(1.0, n).ToArray();
        var x = new double[n];
        // Removing the mean keeps the constant part of the curve from leaking into the low tempos;
        // the Hann window smooths the edges of the whole song.
        for (int i = 0; i < n; i++) x[i] = (onset[i] - mean) * win[i];
        var mag = new double[bpms.Length];
        var phase = new double[bpms.Length];
        for (int bi = 0; bi < bpms.Length; bi++)
        {
            double freq = bpms[bi] / 60;
            // Angular frequency in radians per second for this tempo; the sample time is i / fps.
            double w = -2 * Math.PI * freq;
            double c = 0, s = 0;
            for (int i = 0; i < n; i++)
            {
                double ang = w * (i / fps);
                c += x[i] * Math.Cos(ang);
                s += x[i] * Math.Sin(ang);
            }
            mag[bi] = Math.Sqrt(c * c + s * s);
            // Phase of the sum of x·e^(−iωt); GlobalGrid turns it into the time of the first beat.
            phase[bi] = Math.Atan2(s, c);
        }
        return (mag, phase);
    }

    /// <summary>
    /// Values from start by step, stopping before stop, like a half-open range.
    /// </summary>
    internal static double[] Arange(double start, double stop, double step)
    {
        // Count of steps, rounded up: 70 to 200 by 0.25 gives 520 values, the last being 199.75.
        int n = (int)Math.Ceiling((stop - start) / step);
        double s = start + step - start;
        var r = new double[Math.Max(0, n)];
        for (int i = 0; i < r.Length; i++) r[i] = start + i * s;
        return r;
    }

    /// <summary>全曲に 1 本の格子のテンポ（BPM）と、その位相から出した切片（秒）。
    /// <c>Rejected</c> は周期の相関が正でなく退けたテンポ。</summary>
    internal static (double Period, double Offset, double[] Rejected) GlobalGrid(double[] onset, double fps)
    {
        // 70〜200 BPM を 0.25 刻みで粗く読み、選んだテンポの前後 0.5 を 0.005 刻みで細かく読む。
        var bpms = Arange(70, 200, 0.25);
        // The coarse scan covers 520 tempos with the windowed transform.
        var mag = TempoMagPhase(onset, fps, bpms).Mag;
        // The coarse peak is kept only if the onset curve really correlates with itself one beat
        // later; PickRepeatingPeak may pick another peak.
        var (top, rejected) = PickRepeatingPeak(onset, fps, bpms, mag);
        double bpm0 = bpms[top];

        // About 200 tempos in a band of 0.5 BPM on each side of the coarse pick.
        var bpms2 = Arange(bpm0 - 0.5, bpm0 + 0.5, 0.005);
        var mag2 = TempoMagPhase(onset, fps, bpms2).Mag;
        // The fine BPM is the finest-scale maximum; its phase is taken from a separate unwindowed
        // transform at that single tempo.
        double bpm = bpms2[ArgMax(mag2)];

        // No window here, so the phase is measured against the whole curve with equal weight.
        var phase = TempoMagPhase(onset, fps, new[] { bpm }, window: false).Phase;
        double period = 60 / bpm;
        // A phase of −π/2 at 120 BPM gives 0.25 · 0.5 = 0.125 s; PyMod keeps the result within [0,
        // period).
        double foot = PyMod(-phase[0] / (2 * Math.PI) * period, period);  // 位相を秒へ直して周期に落とす
        return (bpm, foot, rejected);
    }

    /// <summary>周期の相関が正のテンポを返す。最大の山が正でなければ局所の山を大きい順に試し、
    /// どれも正でなければ最大の山を返す。</summary>
    private static (int Index, double[] Rejected) PickRepeatingPeak(double[] onset, double fps, double[] bpms, double[] mag)
    {
        // The highest magnitude is accepted at once when the one-beat correlation is positive.
        int top = ArgMax(mag);
        if (PeriodCorrelation(onset, fps, bpms[top]) > 0) return (top, Array.Empty<double>());
        var rejected = new List<double> { bpms[top] };
        // Candidates are other interior local maxima, tried from the largest magnitude down; the
        // end bins are never candidates.
        var local = Enumerable.Range(1, mag.Length - 2)
            .Where(i => i != top && mag[i] >= mag[i - 1] && mag[i] >= mag[i + 1])
            .OrderByDescending(i => mag[i])
            .ToArray();
        foreach (int i in local)
        {
            if (PeriodCorrelation(onset, fps, bpms[i]) > 0) return (i, rejected.ToArray());
            rejected.Add(bpms[i]);
        }
        // When no candidate passes, the global maximum is returned with an empty rejected list.
        return (top, Array.Empty<double>());
    }

    /// <summary>1 拍の周期での自己相関。周期の小数部は隣の刻みと線形に補間する。</summary>
    internal static double PeriodCorrelation(double[] onset, double fps, double bpm)
    {
        double mean = onset.Average();
        // Beat length in frames: 120 BPM at 100 fps gives 50, and 130 BPM gives about 46.15, so
        // lag 46 and fraction 0.15.
        double period = fps * 60 / bpm;
        double frac = period - (int)period;
        int lag = (int)period;
        int n = onset.Length;
        double var = 0, corr = 0, next = 0;
        for (int i = 0; i < n; i++)
        {
            double dx = onset[i] - mean;
            var += dx * dx;
            // Both sums cover only pairs inside the curve, so longer lags sum fewer products.
            if (i + lag < n) corr += dx * (onset[i + lag] - mean);
            if (i + lag + 1 < n) next += dx * (onset[i + lag + 1] - mean);
        }
        // Interpolates between lag and lag + 1 by the fraction and divides by the sum of squares
        // over all frames, so the result is 1 only for an exact repeat.
        return ((1 - frac) * corr + frac * next) / var;
    }

    /// <summary>動的計画法の拍追跡。<paramref name="tightness"/> を大きくするとテンポに沿い、小さくすると立ち上がりへ寄る。
    /// 前の拍は半拍から 2 拍前までの範囲で探す。</summary>
    internal static double[] DpBeats(double[] onset, double bpm, double fps, double tightness = 100)
    {
        // P is the expected spacing of beats in frames and is usually not a whole number.
        double P = fps * 60 / bpm;            // 1 拍の刻み数
        int n = onset.Length;
        double mean = onset.Average();
        // Population standard deviation of the onset curve.
        double sd = Math.Sqrt(onset.Sum(v => (v - mean) * (v - mean)) / n);
        // The onset curve is scaled to unit deviation but not shifted, so every score stays
        // nonnegative and tightness means the same thing for loud and quiet songs.
        var ons = onset.Select(v => v / (sd + 1e-9)).ToArray();
        // Each frame starts with its own scaled onset as the score of a chain that begins there.
        var score = (double[])ons.Clone();
        var back = Enumerable.Repeat(-1, n).ToArray();

        double span = 2 * P;
        // A predecessor can lie from about half a beat to two beats back: at 120 BPM with P = 50,
        // that is 25 to 100 frames.
        int lo = (int)Math.Round(P / 2), hi = (int)Math.Round(span);
        int len = hi - lo + 1;
        var dists = new int[len];
        var pen = new double[len];
        for (int k = 0; k < len; k++)
        {
            // Offsets run from −hi up to −lo, so on equal scores the more distant predecessor is
            // kept.
            dists[k] = -hi + k;
            double r = -dists[k] / P;
            // The penalty is 0 at exactly one beat and grows with the squared log of the ratio, so
            // half a beat and two beats cost the same: about −48 at tightness 100.
            pen[k] = -tightness * Math.Pow(Math.Log(r), 2);
        }
        // Frames before hi cannot reach back far enough and keep their plain onset score and no
        // predecessor.
        for (int i = hi; i < n; i++)
        {
            int bestK = 0; double best = double.NegativeInfinity;
            for (int k = 0; k < len; k++)
            {
                double s = score[i + dists[k]] + pen[k];
                if (s > best) { best = s; bestK = k; }
            }
            // A frame is linked only when the best predecessor plus penalty is positive; otherwise
            // it keeps its own score and starts a new chain.
            if (best > 0) { score[i] = ons[i] + best; back[i] = i + dists[bestK]; }
        }

        // The last beat is the best-scoring frame within the final P + 1 frames; on equal scores
        // the earlier frame is kept.
        int b = Math.Max(0, n - (int)P - 1);
        for (int i = b; i < n; i++) if (score[i] > score[b]) b = i;
        var beats = new List<int> { b };
        while (back[b] >= 0) { b = back[b]; beats.Add(b); }
        beats.Reverse();
        // The chain is followed back to its first frame, reversed into time order and converted
        // from frames to seconds.
        return beats.Select(b => b / fps).ToArray();
    }

    /// <summary>
    /// Least-squares line through the points (i, y[i]): slope and intercept of y against the index.
    /// </summary>
    internal static (double Slope, double Intercept) LineFit(double[] y)
    {
        int n = y.Length;
        double x0 = (n - 1) / 2.0, y0 = y.Average();
        double num = 0, den = 0;
        for (int i = 0; i < n; i++) { num += (i - x0) * (y[i] - y0); den += (i - x0) * (i - x0); }
        // With the index centred at its mean, the slope is the covariance over the variance of the
        // index; intercept is the value at index 0.
        double slope = num / den;
        return (slope, y0 - slope * x0);
    }

    /// <summary>帯域の和を dB にして、前の刻みより増えた分だけを取る。</summary>
    internal static double[] BandOnset(double[] sum)
    {
        int n = sum.Length;
        var db = new double[n];
        double ampMax = double.NegativeInfinity;
        for (int i = 0; i < n; i++)
        {
            // Squaring the sum before 10·log10 gives 20·log10 of the sum; the 1e-10 avoids the log
            // of zero.
            db[i] = 10 * Math.Log10(sum[i] * sum[i] + 1e-10);
            if (db[i] > ampMax) ampMax = db[i];
        }
        // As for the mel values in Read, levels more than 80 dB below the loudest frame are raised
        // to that floor.
        for (int i = 0; i < n; i++) if (db[i] < ampMax - 80) db[i] = ampMax - 80;
        var onset = new double[n];
        // Only rises count; frame 0 and any drop give 0.
        for (int i = 1; i < n; i++) onset[i] = Math.Max(db[i] - db[i - 1], 0);
        return onset;
    }

    /// <summary>
    /// Band edges start at 40 Hz and go up in thirds of an octave; each band lists the FFT bins
    /// whose frequency lies in [lo, hi).
    /// </summary>
    internal static (double[] Edges, int[][] Bands) ThirdOctaveBands(int nbin, double binHz)
    {
        // 40 Hz × 2^(k/3) を 24 点打ち、その間を 23 帯にする。
        var edges = Arange(0, 7.7, 1.0 / 3.0).Select(v => 40.0 * Math.Pow(2, v)).ToArray();
        // Arange(0, 7.7, 1/3) gives 24 exponents, so there are 23 bands, the top edge near
        // 40·2^(23/3) ≈ 8128 Hz.
        var bands = new int[edges.Length - 1][];
        for (int b = 0; b < bands.Length; b++)
        {
            double lo = edges[b], hi = edges[b + 1];
            var idx = Enumerable.Range(0, nbin).Where(k => k * binHz >= lo && k * binHz < hi).ToArray();
            // The lowest bands, such as 40 to 50.4 Hz, are narrower than a bin at about 21.5 Hz;
            // such a band takes the single bin nearest its geometric centre, so two bands can
            // share a bin.
            if (idx.Length == 0)
            {
                double mid = Math.Sqrt(lo * hi);
                int j0 = 0; double d0 = double.PositiveInfinity;
                for (int k = 0; k < nbin; k++)
                {
                    double d = Math.Abs(k * binHz - mid);
                    if (d < d0) { d0 = d; j0 = k; }
                }
                idx = new[] { j0 };
            }
            bands[b] = idx;
        }
        return (edges, bands);
    }

    /// <summary>自己相似行列にチェッカーボード核を当てた境らしさ（0〜1）。</summary>
    internal static double[] Novelty(double[][] F, int K)
    {
        int n = F.Length, dim = n > 0 ? F[0].Length : 0;
        // Each beat vector has the song mean removed and is scaled to unit length, so each cell of
        // the matrix is the cosine similarity of two beats.
        var mean = MeanRows(F, 0, n, dim);
        var G = new double[n][];
        for (int i = 0; i < n; i++)
        {
            var v = new double[dim];
            for (int j = 0; j < dim; j++) v[j] = F[i][j] - mean[j];
            // The 1e-9 keeps a beat equal to the mean from dividing by zero.
            double norm = Math.Sqrt(v.Sum(z => z * z)) + 1e-9;
            for (int j = 0; j < dim; j++) v[j] /= norm;
            G[i] = v;
        }
        var cov = new double[n, n];
        // The full n×n matrix is built, so memory and time grow with the square of the beat count.
        for (int i = 0; i < n; i++) for (int j = 0; j < n; j++)
            cov[i, j] = Dot(G[i], G[j]);
        // The kernel is 2K beats wide and tapered by a Hann window: +1 where both indices fall on
        // the same side of the centre and −1 where they cross, so it scores high where the past is
        // self-similar, the future is self-similar and the two differ.
        var Ktile = Hanning(2 * K);
        var Nc = new double[2 * K, 2 * K];
        // Nc[j, i] is the Hann taper of row j times that of column i, signed by the quadrant.
        for (int j = 0; j < 2 * K; j++) for (int i = 0; i < 2 * K; i++)
            Nc[j, i] = Ktile[j] * Ktile[i] * ((j < K) == (i < K) ? 1 : -1);
        var novelty = new double[n];
        for (int k = 0; k < n; k++)
        {
            double acc = 0;
            for (int m = 0; m < 2 * K; m++)
            {
                int ii = Math.Clamp(k + m - K, 0, n - 1); // 端は端の値で延ばす
                for (int l = 0; l < 2 * K; l++)
                    acc += cov[ii, Math.Clamp(k + l - K, 0, n - 1)] * Nc[m, l];
            }
            // Negative scores are clipped to 0 before scaling.
            novelty[k] = Math.Max(acc, 0);
        }
        double nmax = novelty.Length > 0 ? novelty.Max() : 0.0;
        // Divides by the largest value so the strongest boundary is almost exactly 1; an all-zero
        // curve stays 0.
        for (int i = 0; i < n; i++) novelty[i] /= nmax + 1e-9;
        return novelty;
    }

    /// <summary>
    /// Mean of rows a to b − 1 for each column; an empty range gives NaN.
    /// </summary>
    private static double[] MeanRows(double[][] F, int a, int b, int d)
    {
        var m = new double[d];
        for (int i = a; i < b; i++) for (int j = 0; j < d; j++) m[j] += F[i][j];
        for (int j = 0; j < d; j++) m[j] = b > a ? m[j] / (b - a) : double.NaN;
        return m;
    }

    /// <summary>
    /// Sums over the length of the first array.
    /// </summary>
    private static double Dot(double[] a, double[] b)
    {
        double s = 0;
        for (int i = 0; i < a.Length; i++) s += a[i] * b[i];
        return s;
    }

    /// <summary>
    /// Index of the first largest value; 0 for an empty array.
    /// </summary>
    private static int ArgMax(double[] a)
    {
        int k = 0;
        for (int i = 1; i < a.Length; i++) if (a[i] > a[k]) k = i;
        return k;
    }

    /// <summary>
    /// Remainder with the sign of p: −0.1 mod 0.5 is 0.4, where C# % would give −0.1.
    /// </summary>
    private static double PyMod(double a, double p)
    {
        double r = a % p;
        return r < 0 ? r + p : r;
    }

    /// <summary>
    /// Sorts a copy, so the caller's array keeps its order.
    /// </summary>
    private static double Median(double[] a)
    {
        var s = (double[])a.Clone(); Array.Sort(s);
        int n = s.Length;
        // An even count averages the two middle values; an empty array gives NaN.
        return n == 0 ? double.NaN : n % 2 == 1 ? s[n / 2] : (s[n / 2 - 1] + s[n / 2]) / 2;
    }

    /// <summary>基数 2 の FFT（その場で計算）。</summary>
    private sealed class Fft
    {
        /// <summary>
        /// Length, bit-reversal table and twiddle factors are fixed at construction, so one
        /// instance is reused for every frame of the same length.
        /// </summary>
        private readonly int _n;
        private readonly int[] _rev;
        private readonly double[] _cos;
        private readonly double[] _sin;

        public Fft(int n)
        {
            _n = n;
            // Rejects any length that is not a power of two.
            int bits = (int)Math.Round(Math.Log2(n));
            if (1 << bits != n) throw new ArgumentException("FFT の長さは 2 の累乗");
            _rev = new int[n];
            // _rev[i] is i with its lowest bits bits written in reverse order; for n = 8, index 1
            // (001) maps to 4 (100).
            for (int i = 0; i < n; i++)
            {
                int r = 0;
                for (int b = 0; b < bits; b++) if ((i & (1 << b)) != 0) r |= 1 << (bits - 1 - b);
                _rev[i] = r;
            }
            _cos = new double[n / 2];
            _sin = new double[n / 2];
            // Twiddles for the forward transform, e^(−2πi·k/n), for k below n/2.
            for (int i = 0; i < n / 2; i++)
            {
                _cos[i] = Math.Cos(2 * Math.PI * i / n);
                _sin[i] = -Math.Sin(2 * Math.PI * i / n);
            }
        }

        /// <summary>
        /// Transforms in place with no scaling, so the result holds unnormalized sums, as Read's
        /// magnitudes expect.
        /// </summary>
        public void Forward(double[] re, double[] im)
        {
            // Swaps each pair once, only when j > i, to put the input in bit-reversed order.
            for (int i = 0; i < _n; i++)
            {
                int j = _rev[i];
                if (j > i)
                {
                    (re[i], re[j]) = (re[j], re[i]);
                    (im[i], im[j]) = (im[j], im[i]);
                }
            }
            // Butterfly stages from size 2 up to n; at each stage the twiddle index steps by n /
            // size so that the single table serves every stage.
            for (int size = 2; size <= _n; size <<= 1)
            {
                int half = size >> 1, step = _n / size;
                for (int start = 0; start < _n; start += size)
                {
                    for (int k = 0; k < half; k++)
                    {
                        // The pair a, b is combined into a + W·b and a − W·b, where W is the
                        // twiddle for this position.
                        double c = _cos[k * step], s = _sin[k * step];
                        int a = start + k, b = a + half;
                        double tr = re[b] * c - im[b] * s;
                        double ti = re[b] * s + im[b] * c;
                        re[b] = re[a] - tr;
                        im[b] = im[a] - ti;
                        re[a] += tr;
                        im[a] += ti;
                    }
                }
            }
        }
    }
}
