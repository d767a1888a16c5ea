/*
 * The lyric-line tools behind SpeechLines and WhisperLines. ParseLyrics reads the sung lines the
 * way LyricSections.Parse does, so both lists match index for index. WavInfo and ReadStereo16 read
 * PCM WAV bytes. AlignLines matches each line's romanised letters against the recognised tokens'
 * letters (a longest common subsequence) and takes each line's times from the letters it hit;
 * LowRuns, CutFrames, CutWav and CutRatios re-check runs of weak lines on a cut of the recording.
 * LevelsAsTsv and VoiceBlocks turn the voice envelope into sung blocks, and SnapAppleB3C1 snaps the
 * aligned lines to those blocks and spreads the lines that were not heard over the gaps.
 */
using System.Globalization;
using System.Text;

namespace NorroRia.Audio;

/// <summary>歌詞の行を認識の語に当て、声の塊へ寄せる。</summary>
public static class LyricLines
{
    /// <summary>行の字がこの割合以上当たれば、その行の時刻を信じる。</summary>
    public const double GoodRatio = 0.8;
    /// <summary>包絡の 1 標本の長さ（秒）。AudioEnvelope の Level は 0.01 秒ごと。</summary>
    public const double EnvelopeStep = 0.01;
    /// <summary>声があるとみなす包絡の高さ。</summary>
    public const double VoiceLevel = 0.05;
    /// <summary>これより短い声の切れ目はつなぐ（秒）。</summary>
    public const double BlockJoinGap = 0.2;
    /// <summary>これより短い声の塊は捨てる（秒）。</summary>
    public const double BlockMin = 0.1;
    /// <summary>行の端を塊の端へ寄せる距離（秒）。</summary>
    public const double SnapReach = 0.3;
    /// <summary>切り出しの前後に足す余白（秒）。</summary>
    public const double CutPad = 0.5;

    /// <summary>
    /// Index is the line's position in the list ParseLyrics returns, counted from 0, so it matches
    /// the same line's position in LyricSections.Parse's result.
    /// </summary>
    public sealed record LyricLine(int Index, string Text);

    /// <summary>認識の語（ローマ字）と時刻。</summary>
    public sealed record Token(string Latin, double Start, double End);

    /// <summary>当てた行：時刻と当たった字の割合。</summary>
    public readonly record struct LineHit(double Start, double End, double Ratio);

    /// <summary>寄せた行。Start0 は寄せる前の開始。</summary>
    public readonly record struct Snapped(double Start, double Start0, double End);

    /// <summary>声の塊（秒）。</summary>
    public readonly record struct Block(double Start, double End);

    /// <summary>
    /// Holds what AlignLines returns; Lines, NRead and CharTimes each have one entry per line read,
    /// in the same order.
    /// </summary>
    public sealed class Aligned
    {
        /// <summary>
        /// Lines with no hit letter hold times filled in by Spread, with Ratio 0.
        /// </summary>
        public LineHit[] Lines = [];
        /// <summary>行ごとの読みの字数（正規化後）。</summary>
        public int[] NRead = [];
        /// <summary>行ごとの、当たった字の時刻。</summary>
        public double[][] CharTimes = [];
        /// <summary>
        /// NoHitLines counts lines with no hit letter; NAsrChars and NLyricChars are the normalised
        /// letter counts of the recognised tokens and of all lyric lines together.
        /// </summary>
        public int NoHitLines, NAsrChars, NLyricChars;
    }

    // --- 歌詞 ---

    /// <summary>歌う行だけを LyricSections.Parse のとおりに順に拾う（最初の見出し【…】より前と印だけの行は行にしない）。</summary>
    public static List<LyricLine> ParseLyrics(string text) =>
        LyricSections.Parse(text).Lines.Select((l, i) => new LyricLine(i, l.Text)).ToList();

    /// <summary>突き合わせ用：小文字の英字と数字だけにする（空白・記号・アクセントは落とす）。</summary>
    public static string Norm(string s)
    {
        // FormD splits an accented letter into its base letter plus a combining mark, and the
        // filter below drops the mark, so "Café, 2!" becomes "cafe2".
        var d = s.Normalize(NormalizationForm.FormD);
        var b = new StringBuilder(d.Length);
        foreach (var c in d)
        {
            var lc = char.ToLowerInvariant(c);
            // Only ASCII a–z and 0–9 survive, so kana or kanji are dropped entirely and a line
            // with no Latin letters normalises to the empty string.
            if (lc is >= 'a' and <= 'z' or >= '0' and <= '9') b.Append(lc);
        }
        return b.ToString();
    }

    // --- WAV ---

    /// <summary>PCM WAV の data の位置と長さ、チャンネル数、標本の速さ、ビット数。読めなければ FormatException。</summary>
    public static (int DataOffset, int DataLen, int Channels, int Rate, int Bits) WavInfo(byte[] wav)
    {
        // The 12-byte RIFF header must be present before any chunk is walked.
        if (wav.Length < 12 || Encoding.ASCII.GetString(wav, 0, 4) != "RIFF" || Encoding.ASCII.GetString(wav, 8, 4) != "WAVE")
            throw new FormatException("WAV（RIFF/WAVE）ではない");
        int channels = 0, rate = 0, bits = 0, format = 0;
        int p = 12;
        while (p + 8 <= wav.Length)
        {
            var id = Encoding.ASCII.GetString(wav, p, 4);
            // The size is read as a signed 32-bit value, so a size above int.MaxValue reads
            // negative and is rejected on the next line.
            int size = BitConverter.ToInt32(wav, p + 4);
            int body = p + 8;
            if (size < 0) throw new FormatException("WAV の塊の長さが壊れている");
            if (id == "fmt ")
            {
                // The first 16 bytes of fmt hold the format, channel count, rate at +4 and bits at
                // +14; the byte rate and block align between them are not read.
                if (size < 16 || body + 16 > wav.Length) throw new FormatException("WAV の fmt が短い");
                format = BitConverter.ToUInt16(wav, body);
                channels = BitConverter.ToUInt16(wav, body + 2);
                rate = BitConverter.ToInt32(wav, body + 4);
                bits = BitConverter.ToUInt16(wav, body + 14);
                // WAVE_FORMAT_EXTENSIBLE carries the real format in its sub-format GUID.
                if (format == 0xFFFE && size >= 26 && body + 26 <= wav.Length) format = BitConverter.ToUInt16(wav, body + 24);
            }
            else if (id == "data")
            {
                // Without an earlier fmt the frame size is unknown, so data before fmt is
                // rejected.
                if (channels == 0) throw new FormatException("WAV の fmt が data より前に無い");
                if (format != 1) throw new FormatException($"PCM ではない WAV（形式 {format}）");
                if (bits is not (8 or 16 or 24 or 32)) throw new FormatException($"WAV のビット数 {bits} は読めない");
                // A data size running past the file (as streamed recorders leave it) is cut to
                // what is there.
                int len = Math.Min(size, wav.Length - body);
                // The length is cut to whole frames: with 2 channels of 16 bits a frame is 4
                // bytes, so 1003 bytes become 1000.
                return (body, len - len % (channels * bits / 8), channels, rate, bits);
            }
            // Chunks are padded to an even length, so a chunk of size 5 is followed by the next
            // chunk at body + 6.
            p = body + size + (size & 1);
        }
        throw new FormatException("WAV に data が無い");
    }

    /// <summary>16 ビットの WAV を左右の float（-1〜1）にする。1 チャンネルなら左右に同じもの。</summary>
    public static (float[] L, float[] R, int Rate) ReadStereo16(byte[] wav)
    {
        // WavInfo does the header checks, and only 16-bit data is accepted here.
        var (off, len, ch, rate, bits) = WavInfo(wav);
        if (bits != 16) throw new FormatException($"16 ビットではない WAV（{bits} ビット）");
        // Each frame is 2·ch bytes; only the first two channels of each frame are read.
        int frames = len / (2 * ch);
        var l = new float[frames];
        // For mono, R is the very same array as L, so both returned arrays are one object.
        var r = ch == 1 ? l : new float[frames];
        for (int i = 0; i < frames; i++)
        {
            int at = off + i * 2 * ch;
            // Dividing by 32768 maps -32768 to exactly -1 and 32767 to just under 1.
            l[i] = BitConverter.ToInt16(wav, at) / 32768f;
            if (ch > 1) r[i] = BitConverter.ToInt16(wav, at + 2) / 32768f;
        }
        return (l, r, rate);
    }

    // --- 当てる ---

    /// <summary>字ごとの時刻：語の長さを字数で等分する。</summary>
    private static (string Chars, double[] Times) CharStream(IReadOnlyList<Token> tokens)
    {
        // Letter i of a token from s to e with n normalised letters starts at s + (e − s)·i/n;
        // "ka" from 1.0 to 1.4 gives k at 1.0 and a at 1.2, and a token that normalises to empty
        // adds nothing.
        var b = new StringBuilder();
        var t = new List<double>();
        foreach (var tok in tokens)
        {
            var n = Norm(tok.Latin);
            for (int i = 0; i < n.Length; i++)
            {
                b.Append(n[i]);
                t.Add(tok.Start + (tok.End - tok.Start) * i / n.Length);
            }
        }
        return (b.ToString(), t.ToArray());
    }

    /// <summary>
    /// a の各字に、最長共通部分列で当たった b の字の番号（当たらなければ -1）。
    /// </summary>
    private static int[] Lcs(string a, string b)
    {
        // Returns, for each letter of a, the matched index in b; unmatched letters stay -1, as
        // does everything when either string is empty.
        int n = a.Length, m = b.Length;
        var hit = Enumerable.Repeat(-1, n).ToArray();
        if (n == 0 || m == 0) return hit;
        // Direction bits per cell: 1 = match, 2 = up, 0 = left; rows of lengths are kept two at a
        // time.
        var dir = new byte[(long)(n + 1) * (m + 1)];
        var prev = new int[m + 1];
        var cur = new int[m + 1];
        for (int i = 1; i <= n; i++)
        {
            cur[0] = 0;
            for (int j = 1; j <= m; j++)
            {
                long at = (long)i * (m + 1) + j;
                // On a tie between up and left, up is taken, which drops a's letter first.
                if (a[i - 1] == b[j - 1]) { cur[j] = prev[j - 1] + 1; dir[at] = 1; }
                else if (prev[j] >= cur[j - 1]) { cur[j] = prev[j]; dir[at] = 2; }
                else { cur[j] = cur[j - 1]; dir[at] = 0; }
            }
            (prev, cur) = (cur, prev);
        }
        // The walk goes only up and left, so recorded hits rise strictly along a: for a = "abc"
        // and b = "axc" the result is [0, -1, 2].
        for (int i = n, j = m; i > 0 && j > 0;)
        {
            var d = dir[(long)i * (m + 1) + j];
            if (d == 1) { hit[i - 1] = j - 1; i--; j--; }
            else if (d == 2) i--;
            else j--;
        }
        return hit;
    }

    /// <summary>行の読み（ローマ字）を認識の語に当てる。当たらない行は前後の行の間に字数で並べる。</summary>
    public static Aligned AlignLines(IReadOnlyList<string> read, IReadOnlyList<Token> tokens)
    {
        // times and the ends below run parallel to asr, because each walks the tokens through Norm
        // in the same order.
        var (asr, times) = CharStream(tokens);
        var norm = read.Select(Norm).ToArray();
        // One alignment over the whole song keeps the lines in order; line i owns the contiguous
        // slice of all starting at the running offset at.
        var all = string.Concat(norm);
        var hit = Lcs(all, asr);
        // The latest token end closes any run of unfound lines at the end of the song; with no
        // tokens it is 0.
        double end = tokens.Count > 0 ? tokens.Max(t => t.End) : 0;
        var ends = CharEnds(tokens);

        var d = new Aligned
        {
            Lines = new LineHit[read.Count],
            NRead = norm.Select(s => s.Length).ToArray(),
            CharTimes = new double[read.Count][],
            NAsrChars = asr.Length,
            NLyricChars = all.Length,
        };
        int at = 0;
        var found = new bool[read.Count];
        for (int i = 0; i < read.Count; i++)
        {
            // Because hits rise along all, idx[0] is the line's earliest hit letter and idx[^1]
            // its latest.
            var idx = Enumerable.Range(at, norm[i].Length).Select(k => hit[k]).Where(k => k >= 0).ToArray();
            at += norm[i].Length;
            d.CharTimes[i] = idx.Select(k => times[k]).ToArray();
            if (idx.Length == 0) { d.NoHitLines++; continue; }
            found[i] = true;
            // Ratio is hit letters over line letters, so 8 of 10 gives 0.8, which reaches
            // GoodRatio; a line that normalises to empty has no hits and never gets here.
            d.Lines[i] = new LineHit(times[idx[0]], ends[idx[^1]], norm[i].Length == 0 ? 0 : idx.Length / (double)norm[i].Length);
        }
        // Spread must run after every found line has its times, since it reads the neighbours' End
        // and Start.
        Spread(d.Lines, found, d.NRead, end);
        return d;
    }

    /// <summary>字ごとの終わり：同じ語の次の字の開始、語の最後の字は語の終わり。</summary>
    private static double[] CharEnds(IReadOnlyList<Token> tokens)
    {
        // Letter i ends at s + (e − s)·(i + 1)/n, so "ka" from 1.0 to 1.4 ends k at 1.2 and a at
        // 1.4.
        var e = new List<double>();
        foreach (var tok in tokens)
        {
            int n = Norm(tok.Latin).Length;
            for (int i = 0; i < n; i++) e.Add(tok.Start + (tok.End - tok.Start) * (i + 1) / n);
        }
        return e.ToArray();
    }

    /// <summary>時刻の無い行（found が false）を、前後の時刻のある行の間へ字数の比で並べる。割合は 0。</summary>
    private static void Spread(LineHit[] lines, bool[] found, int[] weight, double songEnd)
    {
        int i = 0;
        while (i < lines.Length)
        {
            if (found[i]) { i++; continue; }
            int j = i;
            while (j < lines.Length && !found[j]) j++;
            // Each maximal run of unfound lines spans from the previous line's end (or 0) to the
            // next found line's start (or the song end).
            double a = i > 0 ? lines[i - 1].End : 0;
            double b = j < lines.Length ? lines[j].Start : Math.Max(songEnd, a);
            // If the neighbours overlap, the gap is clamped to zero length and every line in the
            // run sits at a.
            if (b < a) b = a;
            double total = 0;
            // Each weight counts as at least 1, so empty lines still get time: a 6-second gap over
            // weights 0 and 3 gives 1.5 s and 4.5 s.
            for (int k = i; k < j; k++) total += Math.Max(1, weight[k]);
            double t = a;
            for (int k = i; k < j; k++)
            {
                double w = (b - a) * Math.Max(1, weight[k]) / total;
                lines[k] = new LineHit(t, t + w, 0);
                t += w;
            }
            i = j;
        }
    }

    /// <summary>当たりの割合が GoodRatio に届かない行の続き（両端を含む）。</summary>
    public static List<(int P, int Q)> LowRuns(IReadOnlyList<LineHit> lines)
    {
        // Runs are maximal: ratios [0.9, 0.5, 0.0, 0.85, 0.7] give (1, 2) and (4, 4); lines placed
        // by Spread have Ratio 0 and so always fall in a run.
        var runs = new List<(int, int)>();
        int i = 0;
        while (i < lines.Count)
        {
            if (lines[i].Ratio >= GoodRatio) { i++; continue; }
            int j = i;
            while (j + 1 < lines.Count && lines[j + 1].Ratio < GoodRatio) j++;
            runs.Add((i, j));
            i = j + 1;
        }
        return runs;
    }

    /// <summary>録音の標本 ap〜aq（aq は含まない）だけの WAV。</summary>
    public static byte[] CutWav(byte[] wav, int ap, int aq) => SongScene.CutWav(wav, ap, aq - ap, out _, out _);

    /// <summary>
    /// 行 p〜q を聞き直すための切り出し（標本の番号）：前の行の終わりから次の行の開始まで、前後に CutPad 秒を足す。
    /// </summary>
    public static (int Ap, int Aq) CutFrames(IReadOnlyList<LineHit> lines, int p, int q, int totalFrames, int rate)
    {
        // The cut spans the gap around lines p to q; when q is the last line it reaches the end of
        // the recording.
        double a = p > 0 ? lines[p - 1].End : 0;
        double b = q + 1 < lines.Count ? lines[q + 1].Start : totalFrames / (double)rate;
        // Floor and ceiling widen the cut, and clamping keeps ap ≤ aq ≤ totalFrames: at 48000 Hz
        // with a = 10.0 and b = 14.0 this gives 456000 to 696000.
        int ap = Math.Clamp((int)Math.Floor((a - CutPad) * rate), 0, totalFrames);
        int aq = Math.Clamp((int)Math.Ceiling((b + CutPad) * rate), ap, totalFrames);
        return (ap, aq);
    }

    /// <summary>切り出しの認識に行 p〜q の読みを当てた、行ごとの割合。</summary>
    public static Dictionary<int, double> CutRatios(IReadOnlyList<string> read, int p, int q, IReadOnlyList<Token> cutTokens)
    {
        // Only lines p to q are aligned, and each ratio is stored under its line number in the
        // whole song (p + i).
        var part = read.Skip(p).Take(q - p + 1).ToList();
        var a = AlignLines(part, cutTokens);
        var r = new Dictionary<int, double>();
        for (int i = 0; i < part.Count; i++) r[p + i] = a.Lines[i].Ratio;
        return r;
    }

    // --- 声の塊 ---

    /// <summary>包絡の高さを「秒\t高さ」の行にする（見出し付き）。</summary>
    public static string LevelsAsTsv(IReadOnlyList<float> level)
    {
        // The header row fails VoiceBlocks' number parse, so it is skipped there.
        var b = new StringBuilder("t_s\tlevel\n");
        for (int i = 0; i < level.Count; i++)
            b.Append(string.Create(CultureInfo.InvariantCulture, $"{i * EnvelopeStep:0.00}\t{level[i]:0.0000}\n"));
        return b.ToString();
    }

    /// <summary>
    /// Writes the envelope's Level samples to path in the format VoiceBlocks reads.
    /// </summary>
    public static void WriteEnvelopeTsv(string path, Motion.AudioEnvelope envelope) =>
        File.WriteAllText(path, LevelsAsTsv(envelope.Level));

    /// <summary>
    /// 「秒\t高さ」の行から声の塊を作る。VoiceLevel 以上が続く所を塊にし、BlockJoinGap より短い切れ目はつなぎ、
    /// BlockMin より短い塊は捨てる。
    /// </summary>
    public static Block[] VoiceBlocks(string levelsTsv)
    {
        // Rows that do not parse as two numbers, such as the header and the empty piece after the
        // final newline, are skipped.
        var rows = new List<(double T, double L)>();
        foreach (var line in levelsTsv.Split('\n'))
        {
            var c = line.Split('\t');
            if (c.Length < 2) continue;
            if (!double.TryParse(c[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var t)) continue;
            if (!double.TryParse(c[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var l)) continue;
            rows.Add((t, l));
        }
        // The step comes from the first two times (0.00 and 0.01 give 0.01); with fewer than two
        // rows EnvelopeStep is used.
        double step = rows.Count > 1 ? rows[1].T - rows[0].T : EnvelopeStep;
        var raw = new List<Block>();
        int i = 0;
        while (i < rows.Count)
        {
            if (rows[i].L < VoiceLevel) { i++; continue; }
            int j = i;
            while (j + 1 < rows.Count && rows[j + 1].L >= VoiceLevel) j++;
            // A block ends one step after its last loud row, so loud rows from 1.00 to 1.49 give
            // the block 1.00–1.50.
            raw.Add(new Block(rows[i].T, rows[j].T + step));
            i = j + 1;
        }
        var joined = new List<Block>();
        foreach (var b in raw)
        {
            // Blocks 1.0–1.5 and 1.65–2.0 are joined into 1.0–2.0; BlockMin is applied only after
            // joining, so short pieces that were joined survive.
            if (joined.Count > 0 && b.Start - joined[^1].End < BlockJoinGap)
                joined[^1] = joined[^1] with { End = b.End };
            else joined.Add(b);
        }
        return joined.Where(b => b.End - b.Start >= BlockMin).ToArray();
    }

    // --- 寄せる ---

    /// <summary>
    /// 当てた行を声の塊へ寄せる。当たりが GoodRatio 以上の行は、近くの塊の端（SnapReach 以内）へ開始と終わりを寄せる。
    /// 届かない行の続きは前後の寄せた行の間へ字数の比で配る。切り出しで聞き直して当たった行（cutRatio が
    /// GoodRatio 以上）ばかりの続きは、その間の声の塊の上だけに配る。配った行の数を <paramref name="distributed"/> に返す。
    /// </summary>
    public static Snapped[] SnapAppleB3C1(Aligned aligned, IReadOnlyDictionary<int, double> cutRatio,
                                          IReadOnlyList<Block> blocks, out int distributed)
    {
        var lines = aligned.Lines;
        int n = lines.Length;
        var start = new double[n];
        var end = new double[n];
        var good = new bool[n];
        for (int i = 0; i < n; i++)
        {
            // Weak lines keep their aligned times here and are placed in the pass below.
            start[i] = lines[i].Start;
            end[i] = lines[i].End;
            good[i] = lines[i].Ratio >= GoodRatio;
            if (!good[i]) continue;
            // The nearest block edge within reach wins; a start snaps only to a block start and an
            // end only to a block end.
            var s = blocks.Where(b => Math.Abs(b.Start - start[i]) <= SnapReach)
                          .OrderBy(b => Math.Abs(b.Start - start[i])).Select(b => (double?)b.Start).FirstOrDefault();
            // With no block edge within SnapReach the result is null and the time is kept; among
            // equal distances the earlier block wins, since OrderBy keeps the order of equal
            // items.
            var e = blocks.Where(b => Math.Abs(b.End - end[i]) <= SnapReach)
                          .OrderBy(b => Math.Abs(b.End - end[i])).Select(b => (double?)b.End).FirstOrDefault();
            if (s is { } ss) start[i] = ss;
            // The end moves only if the block end lies after the already snapped start.
            if (e is { } ee && ee > start[i]) end[i] = ee;
        }

        distributed = 0;
        int k = 0;
        while (k < n)
        {
            if (good[k]) { k++; continue; }
            int j = k;
            while (j < n && !good[j]) j++;
            // In a leading run, a is the earlier of the run's own start and the first block start;
            // otherwise a is the snapped end of the good line before the run, and b is found the
            // same way at the other end.
            double a = k > 0 ? end[k - 1] : Math.Min(start[k], blocks.Count > 0 ? blocks[0].Start : start[k]);
            double b = j < n ? start[j] : Math.Max(end[j - 1], blocks.Count > 0 ? blocks[^1].End : end[j - 1]);
            if (b < a) b = a;
            // A run counts as heard only if every line in it has a cut ratio of at least
            // GoodRatio; a line missing from cutRatio fails.
            bool heard = Enumerable.Range(k, j - k).All(x => cutRatio.TryGetValue(x, out var r) && r >= GoodRatio);
            // Blocks are clipped to the span from a to b, and only the parts with length left are
            // kept.
            var voiced = heard
                ? blocks.Select(bl => new Block(Math.Max(bl.Start, a), Math.Min(bl.End, b))).Where(bl => bl.End > bl.Start).ToList()
                : [];
            // If no block lies in the span, or the run was not heard, the whole span is used as
            // one block.
            if (voiced.Count == 0) voiced.Add(new Block(a, b));
            double voicedLen = voiced.Sum(v => v.End - v.Start);
            double total = 0;
            // Voiced time is shared by letter count: with blocks 20–21 and 23–24 and lines of 3
            // and 1 letters, the lines get 20.0–23.5 and 23.5–24.0.
            for (int x = k; x < j; x++) total += Math.Max(1, aligned.NRead[x]);
            double pos = 0;
            for (int x = k; x < j; x++)
            {
                double w = voicedLen * Math.Max(1, aligned.NRead[x]) / total;
                start[x] = OnBlocks(voiced, pos);
                end[x] = OnBlocks(voiced, pos + w);
                pos += w;
                distributed++;
            }
            k = j;
        }

        // Starts never run backwards and no line ends before it starts.
        var o = new Snapped[n];
        // last starts at 0, so a negative start is lifted to 0; Start0 keeps the aligned start
        // from before snapping.
        double last = 0;
        for (int i = 0; i < n; i++)
        {
            // Starts 5.0 then 4.8 become 5.0 and 5.0, and each end is raised to at least its
            // start.
            var s = Math.Max(start[i], last);
            var e = Math.Max(end[i], s);
            o[i] = new Snapped(s, lines[i].Start, e);
            last = s;
        }
        return o;
    }

    /// <summary>塊を並べた長さの上の位置 pos を、元の時刻へ戻す。</summary>
    private static double OnBlocks(List<Block> voiced, double pos)
    {
        foreach (var v in voiced)
        {
            var len = v.End - v.Start;
            // A position exactly at a block's length maps to that block's end rather than to the
            // next block's start.
            if (pos <= len + 1e-12) return v.Start + Math.Max(0, pos);
            pos -= len;
        }
        // A position past the summed length maps to the last block's end.
        return voiced[^1].End;
    }
}
