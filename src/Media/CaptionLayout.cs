/*
 * Turns a caption cue into positioned overlay bitmaps for export. Render takes the display text
 * and wraps it twice: first into chunks about two lines wide, then into lines no wider than the
 * line limit. It groups the lines into pages of MaxLines, draws each page with Draw and anchors it
 * from CaptionBottom, NameBottom or mid-frame. Wrap builds on Tokens for its units, CanBreak for
 * the rules on which characters may start or end a line, BreakPenalty for break cost and the
 * protected gaps of NoSplitWords. The class keeps no state beyond constants and one shared
 * DrawingOptions.
 */
using NorroRia.Motion;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Drawing;
using SixLabors.ImageSharp.Drawing.Processing;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using CaptionCue = NorroRia.Motion.ScenePlayer.CaptionCue;

namespace NorroRia.Media;

/// <summary>Caption layout for export: line breaking and placement are decided here, and the
/// result is baked into overlay bitmaps that the composite draws at their final positions.</summary>
public static class CaptionLayout
{
    /// <summary>Lines per caption page.</summary>
    public const int MaxLines = 2;

    /// <summary>Never starts a line (closers, small kana, trailing punctuation).</summary>
    private const string NoStart = "、。，．,.・：；:;？！?!ゝゞヽヾー〜～）)］]｝}」』】〕〉》”’ぁぃぅぇぉっゃゅょゎァィゥェォッャュョヮヵヶ…‥%％";
    /// <summary>Never ends a line (openers).</summary>
    private const string NoEnd = "（(［[｛{「『【〔〈《“‘";
    /// <summary>
    /// BreakPenalty returns -3 when the previous token ends in one of these, and ClassOf files them
    /// as punctuation.
    /// </summary>
    private const string GoodBreakAfter = "、。！？!?，,";
    /// <summary>
    /// A break after one of these hiragana is cheaper: 1.2 instead of 3 before hiragana, and 0
    /// instead of 0.8 before kanji, katakana or Latin.
    /// </summary>
    private const string Particles = "はをがにでともへやね";
    /// <summary>
    /// Wrap finds every occurrence of these words, ignoring case, and adds 6 to the cost of any
    /// break strictly inside one; breaks at a word's edges stay free.
    /// </summary>
    private static readonly string[] NoSplitWords =
    {
        "ありがとう", "ございます", "ございました", "ください", "いただき", "いただけ",
        "よろしく", "おねがい", "こんにちは", "こんばんは", "おはよう", "いらっしゃい",
        "みなさん", "みなさま", "きょう", "あした", "これから", "ぜひ", "でした", "ました", "します", "です", "ます",
    };

    /// <summary>Caption font size: round(min(w,h)·0.06), 360x640 → 22.</summary>
    public static float CaptionPx(int w, int h)
        => MathF.Round(Math.Min(w, h) * 0.06f);

    /// <summary>
    /// Portrait only when strictly taller, so a square frame counts as landscape.
    /// </summary>
    public static bool IsVertical(int w, int h) => h > w;

    /// <summary>Bottom edge of the caption stack: 25% above the frame bottom in portrait,
    /// 8% in landscape.</summary>
    public static int CaptionBottom(int w, int h)
        => (int)Math.Round(h * (1d - (IsVertical(w, h) ? 0.25 : 0.08)));

    /// <summary>Bottom of the name line: CaptionBottom minus a full two-line stack and half a line.</summary>
    public static int NameBottom(int w, int h)
    {
        float px = CaptionPx(w, h);
        float lineH = px * 1.32f, padY = px * 0.16f;
        // Line height 1.32·px and padding 0.16·px match Draw's outline style. For 360x640: px 22,
        // stack 58.08 + 7.04 = 65.12, CaptionBottom round(640·0.75) = 480, so the result is
        // round(480 − 65.12 − 11) = 404.
        float stack = lineH * MaxLines + padY * 2f;
        return (int)Math.Round(CaptionBottom(w, h) - stack - px * 0.5f);
    }

    // ---------- tokenizer ----------

    /// <summary>Ja: one token per text element, with runs of ASCII letters, digits, ' and - kept whole.
    /// En: space-separated words with a single " " token between them.</summary>
    public static List<string> Tokens(string text, string lang)
    {
        var tokens = new List<string>();
        // An "en" prefix (any case) selects word splitting; every other language goes through text
        // elements.
        if (lang.StartsWith("en", StringComparison.OrdinalIgnoreCase))
        {
            // Empty entries are dropped, so runs of spaces collapse to one separator; tabs and
            // other whitespace stay inside words.
            foreach (var w in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            {
                // The lone " " tokens give Wrap break points between words, and Join's Trim
                // removes them at line edges.
                if (tokens.Count > 0) tokens.Add(" ");
                tokens.Add(w);
            }
            return tokens;
        }

        var run = new System.Text.StringBuilder();
        // Text elements keep surrogate pairs and combining sequences in one token.
        var enumerator = System.Globalization.StringInfo.GetTextElementEnumerator(text);
        while (enumerator.MoveNext())
        {
            string element = (string)enumerator.Current;
            bool ascii = element.Length == 1 && element[0] < 128;
            // For example "Hello世界" gives "Hello", "世", "界"; an ASCII space is not a letter, so it
            // closes the run and becomes its own token.
            if (ascii && (char.IsLetterOrDigit(element[0]) || element[0] is '\'' or '-')) run.Append(element);
            else
            {
                if (run.Length > 0) { tokens.Add(run.ToString()); run.Clear(); }
                tokens.Add(element);
            }
        }
        // Flushes a run that reaches the end of the text.
        if (run.Length > 0) tokens.Add(run.ToString());
        return tokens;
    }

    /// <summary>Wrap by measured advance. Each break is chosen among the allowed break points by the
    /// distance from an even split (in average token widths) plus the break penalty, with an extra
    /// penalty for splitting inside a no-split word; trailing hanging punctuation may overflow.</summary>
    public static List<string> Wrap(string text, string lang, float maxWidth, Func<string, float> measure)
    {
        List<string> tokens = Tokens(text, lang);
        if (tokens.Count == 0) return new List<string>();
        // A line's width is taken as the sum of its token widths, so spacing between adjacent
        // tokens is not measured.
        float[] widths = tokens.Select(measure).ToArray();
        var offsets = new int[tokens.Count + 1];
        // offsets[b] is the character position where token b starts in whole, which lets the loop
        // look up protectedGap for a break before token b.
        for (int i = 0; i < tokens.Count; i++) offsets[i + 1] = offsets[i] + tokens[i].Length;
        string whole = string.Concat(tokens);
        // protectedGap[g] marks the gap before character g; only positions at+1 through at+len−1
        // are set, so a word's outer edges stay breakable.
        bool[] protectedGap = new bool[whole.Length + 1];
        foreach (string word in NoSplitWords)
        {
            int at = whole.IndexOf(word, StringComparison.OrdinalIgnoreCase);
            while (at >= 0)
            {
                for (int g = at + 1; g < at + word.Length; g++) protectedGap[g] = true;
                // Restarting at at+1 also finds overlapping occurrences.
                at = whole.IndexOf(word, at + 1, StringComparison.OrdinalIgnoreCase);
            }
        }

        var lines = new List<string>();
        int start = 0;
        while (start < tokens.Count)
        {
            float remaining = 0;
            for (int i = start; i < tokens.Count; i++) remaining += widths[i];
            // A trailing hanging comma or full stop does not count toward the number of lines
            // needed.
            float measured = remaining - (Hangs(tokens[^1]) ? widths[^1] : 0f);
            // The 0.001 slack keeps float error from adding a line. Example: measured 450,
            // maxWidth 200 gives ceil(2.249) = 3.
            int need = Math.Max(1, (int)Math.Ceiling(measured / maxWidth - 0.001));
            if (need == 1) { lines.Add(Join(tokens, start, tokens.Count)); break; }

            // ideal is the even per-line share of the rest; pitch is the mean nonzero token width
            // over the whole text (1 if all are zero), and it turns a width gap into token units.
            float ideal = remaining / need;
            float pitch = widths.Where(x => x > 0).DefaultIfEmpty(1).Average();
            int best = -1;
            float bestCost = float.MaxValue;
            // Fallback candidates are breaks that would force an extra line; their score favours
            // longer first lines and cheap break penalties.
            int fallback = -1;
            float fallbackCost = float.MaxValue;
            float width = 0;
            for (int b = start + 1; b < tokens.Count; b++)
            {
                width += widths[b - 1];
                // A hanging punctuation token may push the line past maxWidth (0.5 px tolerance)
                // as long as the line fits without it.
                bool hang = Hangs(tokens[b - 1]) && width - widths[b - 1] <= maxWidth + 0.5f;
                // Widths only grow as b advances, so the first overflow ends the scan.
                if (width > maxWidth + 0.5f && !hang) break;
                if (!CanBreak(tokens, b)) continue;
                // Example: width 160, ideal 150, pitch 20 gives 0.5 plus the break penalty, plus 6
                // inside a protected word.
                float balance = Math.Abs(width - ideal) / pitch + BreakPenalty(tokens[b - 1], tokens[b])
                    + (protectedGap[offsets[b]] ? 6f : 0f);
                // If the text after this break is wider than need−1 full lines, the break would
                // add a line, so it is scored only as a fallback.
                if (remaining - width > (need - 1) * maxWidth + 0.5f)
                {
                    float future = BreakPenalty(tokens[b - 1], tokens[b]) + (protectedGap[offsets[b]] ? 6f : 0f)
                        - width / pitch * 0.5f;
                    if (future < fallbackCost) { fallbackCost = future; fallback = b; }
                }
                else if (balance < bestCost) { bestCost = balance; best = b; }
            }

            if (best < 0) best = fallback;
            // No allowed break fits, so the line takes as many tokens as fit, always at least one,
            // ignoring the start/end rules; a single overlong token gets a line to itself.
            if (best < 0)
            {
                best = start + 1;
                width = widths[start];
                while (best < tokens.Count && width + widths[best] <= maxWidth) width += widths[best++];
            }
            lines.Add(Join(tokens, start, best));
            // Skips separator tokens so the next line does not start with a space.
            start = best;
            while (start < tokens.Count && tokens[start] == " ") start++;
        }
        return lines;
    }

    private enum Cls { Kanji, Hira, Kata, Latin, Punct, Space, Other }

    /// <summary>
    /// Space is tested first; 々 and 〆 count as kanji, U+30A0–U+30FF (which holds ー and ・) as
    /// katakana, and only ASCII letters and digits as Latin.
    /// </summary>
    private static Cls ClassOf(char c) => c switch
    {
        ' ' => Cls.Space,
        '々' or '〆' or >= '\u4e00' and <= '\u9fff' => Cls.Kanji,
        >= '\u3041' and <= '\u309f' => Cls.Hira,
        >= '\u30a0' and <= '\u30ff' => Cls.Kata,
        _ when c < 128 && char.IsLetterOrDigit(c) => Cls.Latin,
        _ when GoodBreakAfter.Contains(c) || char.IsPunctuation(c) => Cls.Punct,
        _ => Cls.Other,
    };

    /// <summary>Cost of breaking between two tokens, from the character kinds on either side of the
    /// break: negative after good break punctuation or at spaces, high inside Latin or katakana runs.</summary>
    public static float BreakPenalty(string prev, string next)
    {
        // An empty token on either side costs nothing.
        if (prev.Length == 0 || next.Length == 0) return 0;
        char tail = prev[^1];
        if (GoodBreakAfter.Contains(tail)) return -3;
        var br = ClassOf(tail);
        var el = ClassOf(next[0]);
        // A space on either side makes the break cheap (−1), which is what lets English wrap
        // mostly at word gaps.
        if (br == Cls.Space || el == Cls.Space) return -1;
        return (br, el) switch
        {
            (Cls.Kanji, Cls.Hira) => 4,
            (Cls.Hira, Cls.Hira) => Particles.Contains(tail) ? 1.2f : 3,
            (Cls.Hira, Cls.Kanji) or (Cls.Hira, Cls.Kata) or (Cls.Hira, Cls.Latin) => Particles.Contains(tail) ? 0 : 0.8f,
            (Cls.Kanji, Cls.Kanji) => 5,
            (Cls.Kata, Cls.Hira) => 2.5f,
            (Cls.Latin, Cls.Latin) or (Cls.Kata, Cls.Kata) => 8,
            _ => 1.5f,
        };
    }

    /// <summary>
    /// Only single-character comma and full-stop tokens hang, a subset of NoStart.
    /// </summary>
    private static bool Hangs(string token) => token.Length == 1 && "、。，．,.".Contains(token[0]);

    private static bool CanBreak(List<string> tokens, int at)
    {
        string next = tokens[at];
        string prev = tokens[at - 1];
        // A break before token at is refused when the next token starts with a NoStart character
        // or the previous one ends with a NoEnd character.
        if (next.Length > 0 && NoStart.Contains(next[0])) return false;
        if (prev.Length > 0 && NoEnd.Contains(prev[^1])) return false;
        return true;
    }

    private static string Join(List<string> tokens, int from, int to)
        => string.Concat(tokens.Skip(from).Take(to - from)).Trim();

    /// <summary>The cue text trimmed; a non-English caption drops one trailing 。.</summary>
    public static string DisplayText(CaptionCue cue)
    {
        string text = cue.Text.Trim();
        // Only "caption" cues lose the trailing 。; name and end cues keep it.
        if (cue.Kind == "caption" && !cue.Lang.StartsWith("en", StringComparison.OrdinalIgnoreCase) && text.EndsWith('。'))
            text = text[..^1];
        return text;
    }

    /// <summary>Wrap the cue into pages of up to MaxLines lines and bake each page as an overlay placed
    /// at its final top-left: names above the caption stack, ends near mid-frame, captions on the stack
    /// bottom. The cue's time span is split across the pages by their character counts.</summary>
    public static List<CaptionOverlay.Placed> Render(CaptionCue cue, string style, SixLabors.Fonts.FontFamily family, int w, int h)
    {
        // Name cues are drawn 1.2× and end cues 1.1× the caption size.
        float px = CaptionPx(w, h) * (cue.Kind == "name" ? 1.2f : cue.Kind == "end" ? 1.1f : 1f);
        var font = family.CreateFont(px);
        // Advances are measured at 1000 units and scaled to px, which keeps fractional widths
        // precise.
        var opts = new SixLabors.Fonts.TextOptions(family.CreateFont(1000));
        // Example: 360 wide, px 22, band caption gives 324 − 19.8 = 304.2 px.
        float maxW = (cue.Kind == "name" ? w * 0.58f : w * 0.9f) - (style == "band" ? px * 0.9f : px * 0.3f);
        float Measure(string s) => s.Length == 0 ? 0f : SixLabors.Fonts.TextMeasurer.MeasureAdvance(s, opts).Width * px / 1000f;
        string text = DisplayText(cue);
        List<List<string>> pages = new();
        // The first pass cuts the text into chunks of about two lines (98% of 2·maxW), so each
        // chunk tends to fill one page; the second pass splits each chunk into lines.
        foreach (string logical in Wrap(text, cue.Lang, maxW * 2f * 0.98f, Measure))
        {
            var lines = Wrap(logical, cue.Lang, maxW, Measure);
            // A chunk that wraps to 3 lines yields one 2-line page and one 1-line page.
            for (var l = 0; l < lines.Count; l += MaxLines)
                pages.Add(lines.Skip(l).Take(MaxLines).ToList());
        }
        // Empty text produces no overlays.
        if (pages.Count == 0) return new();

        // Each page is weighted by its trimmed character count, at least 1.
        var weights = pages.Select(page => (double)Math.Max(1, page.Sum(l => l.Length))).ToList();
        double total = weights.Sum();
        double a = cue.Start;
        var overlays = new List<CaptionOverlay.Placed>();
        for (var page = 0; page < pages.Count; page++)
        {
            // Example: cue 0–6 s with pages of 20 and 10 characters gives 0–4 s and 4–6 s; the
            // last page always ends exactly at End.
            double b = page == pages.Count - 1 ? cue.End : a + (cue.End - cue.Start) * weights[page] / total;
            var (bmp, cw, ch, trim) = Draw(pages[page], style, font, px, Measure, w * 0.9f);
            // Centred horizontally by integer division; top comes from the bottom anchor minus the
            // bitmap height, or centres end cues at 42% of the height.
            int left = (w - cw) / 2;
            int top = cue.Kind switch
            {
                "name" => NameBottom(w, h) - ch,
                "end" => (int)Math.Round(h * 0.42 - ch / 2d),
                _ => CaptionBottom(w, h) - ch,
            };
            // The ink box is shifted into frame coordinates.
            overlays.Add(new(cue, page, a, b, bmp, left, top, cw, ch,
                (trim.x0 + left, trim.y0 + top, trim.x1 + left, trim.y1 + top), pages[page]));
            a = b;
        }
        return overlays;
    }

    /// <summary>A one-line badge drawn on a band, never wrapped.</summary>
    public static (byte[] rgba, int w, int h) RenderBadge(string text, SixLabors.Fonts.FontFamily family, int w, int h, float share = 0.04f)
    {
        // Size is a share of the shorter side, at least 12 px; 360x640 at 0.04 gives round(14.4) =
        // 14.
        float px = MathF.Max(12, MathF.Round(Math.Min(w, h) * share));
        var opts = new SixLabors.Fonts.TextOptions(family.CreateFont(1000));
        float Measure(string s) => s.Length == 0 ? 0f : SixLabors.Fonts.TextMeasurer.MeasureAdvance(s, opts).Width * px / 1000f;
        // Always band style, and the ink box is discarded.
        var (bmp, cw, ch, _) = Draw(new List<string> { text }, "band", family.CreateFont(px), px, Measure, w * 0.9f);
        return (bmp, cw, ch);
    }

    /// <summary>
    /// The nonzero rule fills overlapping glyph contours solid instead of cancelling them.
    /// </summary>
    private static readonly DrawingOptions NonZero = new() { ShapeOptions = new() { IntersectionRule = IntersectionRule.NonZero } };

    /// <summary>Draw each line centred, on a rounded band or with a black outline, and return the
    /// RGBA bitmap, its size and the ink bounding box within it.</summary>
    private static (byte[] rgba, int w, int h, (int x0, int y0, int x1, int y1) trim) Draw(
        List<string> lines, string style, SixLabors.Fonts.Font font, float px, Func<string, float> measure, float maxW)
    {
        float lineH = px * 1.32f, pad = px * 0.16f;
        float longest = lines.Max(measure);
        // Band padding is half of the space left under maxW − 4, clamped to 0.25–0.45·px.
        float padX = style == "band"
            ? Math.Clamp((maxW - 4f - longest) / 2, px * 0.25f, px * 0.45f)
            : pad;
        float padY = style == "band" ? px * 0.22f : pad;
        // Two extra pixels leave a margin around the anti-aliased edge.
        int iw = (int)Math.Ceiling(longest + padX * 2) + 2,
            ih = (int)Math.Ceiling(lineH * lines.Count + padY * 2) + 2;
        using var img = new Image<Rgba32>(iw, ih);
        if (style == "band")
            FillRoundRect(img, 0, 0, iw, ih, px * 0.28f, new Rgba32(0, 0, 0, 150));
        var white = SixLabors.ImageSharp.Color.White;
        // The pen is 2·pad wide and is stroked before the white fill, so about pad of black shows
        // outside each glyph.
        var pen = new SolidPen(new PenOptions(SixLabors.ImageSharp.Color.Black, pad * 2f) { JointStyle = JointStyle.Round, EndCapStyle = EndCapStyle.Round });
        img.Mutate(ctx =>
        {
            for (int i = 0; i < lines.Count; i++)
            {
                float lineW = measure(lines[i]);
                // Centres each line across the bitmap and within its line slot, raised by 0.08·px.
                var opts = new RichTextOptions(font) { Origin = new((iw - lineW) / 2f, padY + i * lineH + (lineH - px) / 2f - px * 0.08f) };
                var paths = TextBuilder.GenerateGlyphs(lines[i], opts);
                if (style != "band") ctx.Draw(NonZero, pen, paths);
                ctx.Fill(NonZero, white, paths);
            }
        });
        // Row-major RGBA, 4 bytes per pixel.
        var px4 = new byte[iw * ih * 4];
        img.CopyPixelDataTo(px4);
        // Ink box: every pixel whose alpha is above 8.
        int x0 = iw, y0 = ih, x1 = -1, y1 = -1;
        // The band's alpha also counts as ink, so in band style the box covers the band.
        for (int y = 0; y < ih; y++)
            for (int x = 0; x < iw; x++)
                if (px4[(y * iw + x) * 4 + 3] > 8)
                {
                    x0 = Math.Min(x0, x); y0 = Math.Min(y0, y);
                    x1 = Math.Max(x1, x); y1 = Math.Max(y1, y);
                }
        // Right and bottom are exclusive; a bitmap with no ink gives the inverted box (iw, ih, 0,
        // 0).
        return (px4, iw, ih, (x0, y0, x1 + 1, y1 + 1));
    }

    /// <summary>
    /// Fills a rounded rectangle, shading each pixel by its distance past the corner radius with a
    /// one-pixel anti-aliased edge.
    /// </summary>
    private static void FillRoundRect(Image<Rgba32> img, int x, int y, int w, int h, float r, Rgba32 c)
    {
        img.ProcessPixelRows(acc =>
        {
            for (int dy = 0; dy < h; dy++)
            {
                var row = acc.GetRowSpan(y + dy);
                for (int dx = 0; dx < w; dx++)
                {
                    // Clamping the pixel centre into the rectangle shrunk by r gives the nearest
                    // core point; interior pixels get distance 0 and full alpha.
                    float cx = Math.Clamp(dx + 0.5f, r, w - r), cy = Math.Clamp(dy + 0.5f, r, h - r);
                    float dist = MathF.Sqrt((dx + 0.5f - cx) * (dx + 0.5f - cx) + (dy + 0.5f - cy) * (dy + 0.5f - cy));
                    float aa = Math.Clamp(r - dist + 0.5f, 0, 1);
                    if (aa <= 0) continue;
                    // Overwrites the pixel instead of blending it.
                    row[x + dx] = new(c.R, c.G, c.B, (byte)(c.A * aa));
                }
            }
        });
    }
}
