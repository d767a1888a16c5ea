/*
 * Renders each caption cue of a scene once into pixel blocks on a worker thread, then composites
 * the blocks active at a given time onto RGBA frames. BuildAsync loads the font, renders the cues
 * through CaptionLayout and keeps the player's CaptionsAt as the visibility query. VisibleAt pairs
 * the cues that query returns with the stored blocks, and Apply blends each pair into the frame.
 * The blocks are fixed to the frame size and style chosen at build time.
 */
using NorroRia.Motion;
using static NorroRia.Motion.ScenePlayer;
using SixLabors.Fonts;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Drawing.Processing;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace NorroRia.Media;

/// <summary>Pre-rendered captions for a scene.
/// <see cref="ScenePlayer.Captions"/> supplies the cues; each one is rendered once, off the calling thread, into <see cref="Placed"/> pixel blocks fit to the frame size.
/// Applying is then a bounded copy per caption per frame carrying its eased alpha; only pixels the text actually covers are visited (see <see cref="Placed.Rows"/>)</summary>
public sealed class CaptionOverlay
{
    public int FrameWidth { get; }
    public int FrameHeight { get; }
    public string Style { get; }
    public IReadOnlyList<Placed> Items { get; }
    public double BuildMs { get; }

    /// <summary>
    /// Returns the cues active at a time with their eased alpha. VisibleAt only filters the
    /// prebuilt blocks by what this returns.
    /// </summary>
    private readonly Func<double, IEnumerable<(CaptionCue Cue, double Alpha)>> _at;

    private CaptionOverlay(int w, int h, string style, List<Placed> items, double buildMs,
        Func<double, IEnumerable<(CaptionCue, double)>> at)
    { FrameWidth = w; FrameHeight = h; Style = style; Items = items; BuildMs = buildMs; _at = at; }

    /// <summary>Render every cue of <paramref name="player"/> for the <paramref name="style"/> preset, fit to <paramref name="w"/>×<paramref name="h"/></summary>
    public static async Task<CaptionOverlay> BuildAsync(ScenePlayer player, string style, int w, int h,
        string? fontPath = null)
    {
        var font = await CaptionFont.GetAsync(fontPath);
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var items = await Task.Run(() =>
        {
            var list = new List<Placed>();
            foreach (var cue in player.Captions)
            {
                // With style "off" only plain captions are dropped. "end" cues still render as
                // "band" and every other kind as "outline".
                if (cue.Kind == "caption" && style == "off") continue;
                // Render may return several blocks for one cue, each with its own Page and time
                // window.
                list.AddRange(CaptionLayout.Render(cue, cue.Kind == "caption" ? style
                    : cue.Kind == "end" ? "band" : "outline", font, w, h));
            }
            return list;
        });
        return new CaptionOverlay(w, h, style, items, sw.Elapsed.TotalMilliseconds, player.CaptionsAt);
    }

    /// <summary>All <see cref="Placed"/> visible at time <paramref name="t"/>, with their eased alpha</summary>
    public IEnumerable<(Placed Item, double Alpha)> VisibleAt(double t)
    {
        foreach (var (cue, alpha) in _at(t))
            foreach (var it in Items)
                if (ReferenceEquals(it.Cue, cue) && t >= it.Start - 1e-9 && t < it.End - 1e-9) yield return (it, alpha);
    }

    /// <summary>Composite every caption visible at <paramref name="t"/> over <paramref name="frame"/> (RGBA, top-down); returns how many items were drawn</summary>
    public int Apply(Span<byte> frame, double t)
    {
        int n = 0;
        foreach (var (it, alpha) in VisibleAt(t)) { Blend(frame, FrameWidth, FrameHeight, it, (float)alpha); n++; }
        return n;
    }

    /// <summary>Source-over with the item's coverage scaled by <paramref name="alpha"/>; rows outside the frame and rows the glyphs don't reach are skipped</summary>
    private static void Blend(Span<byte> frame, int fw, int fh, Placed p, float alpha)
    {
        // Maps alpha to 0..256 with rounding. For example, 0.5 becomes 128, and 1.0 becomes 256 so
        // that coverage equals the pixel's own alpha.
        int a = (int)(Math.Clamp(alpha, 0f, 1f) * 256f + 0.5f);
        var rows = p.Rows;
        var o = p.Rgba;
        for (int yy = 0; yy < p.H; yy++)
        {
            var (x0, x1) = rows[yy];
            // A blank row is stored as (W, 0) and is skipped.
            if (x0 >= x1) continue;
            int y = p.Y + yy; if (y < 0 || y >= fh) continue;
            // Clips columns so frame x stays within 0..fw. A block lying wholly off one side
            // leaves xs ≥ xe, and the inner loop does not run.
            int xs = Math.Max(x0, -p.X), xe = Math.Min(x1, fw - p.X);
            int i = (yy * p.W + xs) * 4, j = (y * fw + p.X + xs) * 4;
            for (int x = xs; x < xe; x++)
            {
                // Coverage in 0..255 is the pixel alpha scaled by the fade.
                int cov = o[i + 3] * a >> 8;
                if (cov != 0)
                {
                    // Moves each channel toward the caption colour by cov/255, with rounding. For
                    // example, 0 toward 255 at cov 128 gives 128. The frame's alpha byte is left
                    // unchanged.
                    frame[j] = (byte)(frame[j] + ((o[i] - frame[j]) * cov + (o[i] >= frame[j] ? 127 : -127)) / 255);
                    frame[j + 1] = (byte)(frame[j + 1] + ((o[i + 1] - frame[j + 1]) * cov + (o[i + 1] >= frame[j + 1] ? 127 : -127)) / 255);
                    frame[j + 2] = (byte)(frame[j + 2] + ((o[i + 2] - frame[j + 2]) * cov + (o[i + 2] >= frame[j + 2] ? 127 : -127)) / 255);
                }
                i += 4; j += 4;
            }
        }
    }

    /// <summary>One rendered caption block: straight-alpha RGBA pixels and their placement in the frame.
    /// <see cref="Rows"/> is the per-row ink extent, computed once from the pixels</summary>
    public sealed record Placed(CaptionCue Cue, int Page, double Start, double End, byte[] Rgba, int X, int Y,
        int W, int H, (int L, int T, int R, int B) Ink, IReadOnlyList<string> Lines)
    {
        /// <summary>Per-row [x0,x1) range of nonzero alpha, x0=W when the row is blank</summary>
        public (int X0, int X1)[] Rows { get; } = RowRanges(Rgba, W, H);

        private static (int, int)[] RowRanges(byte[] rgba, int w, int h)
        {
            var r = new (int, int)[h];
            for (int y = 0; y < h; y++)
            {
                // x1 ends one past the last inked pixel, so a row with no ink keeps (w, 0).
                int x0 = w, x1 = 0;
                for (int x = 0; x < w; x++)
                    if (rgba[(y * w + x) * 4 + 3] != 0) { if (x < x0) x0 = x; x1 = x + 1; }
                r[y] = (x0, x1);
            }
            return r;
        }
    }
}
