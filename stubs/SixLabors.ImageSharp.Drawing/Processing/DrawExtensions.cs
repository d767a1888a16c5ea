/*
 * Stands in for SixLabors.ImageSharp.Drawing.Processing's Fill and Draw of a path collection. Each
 * builds a coverage mask of the image's size and blends the colour over the pixels by it (source
 * over). A fill samples four sub-rows per pixel row and covers each span exactly across x, by the
 * options' fill rule; a stroke covers every pixel within half the pen's width of an outline, with
 * a one-pixel soft edge, which makes round joints and ends.
 */
using System.Numerics;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using SixLabors.ImageSharp.Processing.Processors;

namespace SixLabors.ImageSharp.Drawing.Processing;

/// <summary>Fills and strokes outlines.</summary>
public static class DrawExtensions
{
    /// <summary>Sub-rows sampled per pixel row when filling.</summary>
    const int SubRows = 4;

    public static IImageProcessingContext Fill(this IImageProcessingContext source, DrawingOptions options, Color color, PathCollection paths)
        => source.ApplyProcessor(new MaskProcessor(color, (w, h) => FillMask(paths.Contours, w, h, options.ShapeOptions.IntersectionRule)));

    public static IImageProcessingContext Draw(this IImageProcessingContext source, DrawingOptions options, SolidPen pen, PathCollection paths)
        => source.ApplyProcessor(new MaskProcessor(pen.Options.Color, (w, h) => StrokeMask(paths.Contours, w, h, pen.Options.Width)));

    /// <summary>Coverage (0–1) of each pixel by the filled polygons.</summary>
    static float[] FillMask(IReadOnlyList<PointF[]> contours, int w, int h, IntersectionRule rule)
    {
        var mask = new float[w * h];
        var crossings = new List<(float X, int Dir)>();
        for (int y = 0; y < h; y++)
        {
            for (int j = 0; j < SubRows; j++)
            {
                float sy = y + (j + 0.5f) / SubRows;
                crossings.Clear();
                foreach (var c in contours)
                    for (int i = 0; i < c.Length; i++)
                    {
                        PointF a = c[i], b = c[(i + 1) % c.Length];
                        if (a.Y == b.Y) continue;
                        bool down = b.Y > a.Y;
                        float top = down ? a.Y : b.Y, bottom = down ? b.Y : a.Y;
                        if (sy < top || sy >= bottom) continue;
                        crossings.Add((a.X + (sy - a.Y) * (b.X - a.X) / (b.Y - a.Y), down ? 1 : -1));
                    }
                if (crossings.Count < 2) continue;
                crossings.Sort((p, q) => p.X.CompareTo(q.X));
                int winding = 0;
                for (int k = 0; k < crossings.Count - 1; k++)
                {
                    winding += crossings[k].Dir;
                    bool inside = rule == IntersectionRule.NonZero ? winding != 0 : (winding & 1) != 0;
                    if (inside) AddSpan(mask.AsSpan(y * w, w), crossings[k].X, crossings[k + 1].X, 1f / SubRows);
                }
            }
        }
        return mask;
    }

    /// <summary>Adds weight times the covered part of each pixel between x0 and x1 to a row.</summary>
    static void AddSpan(Span<float> row, float x0, float x1, float weight)
    {
        x0 = Math.Clamp(x0, 0, row.Length);
        x1 = Math.Clamp(x1, 0, row.Length);
        if (x1 <= x0) return;
        int i0 = (int)x0, i1 = (int)x1;
        if (i0 == i1) { row[i0] += (x1 - x0) * weight; return; }
        row[i0] += (i0 + 1 - x0) * weight;
        for (int i = i0 + 1; i < i1; i++) row[i] += weight;
        if (i1 < row.Length) row[i1] += (x1 - i1) * weight;
    }

    /// <summary>Coverage (0–1) of each pixel by a stroke of the given width along the outlines.</summary>
    static float[] StrokeMask(IReadOnlyList<PointF[]> contours, int w, int h, float width)
    {
        var mask = new float[w * h];
        float half = width / 2;
        foreach (var c in contours)
            for (int i = 0; i < c.Length; i++)
            {
                var a = (Vector2)c[i];
                var b = (Vector2)c[(i + 1) % c.Length];
                int xs = Math.Max(0, (int)MathF.Floor(MathF.Min(a.X, b.X) - half - 1));
                int xe = Math.Min(w - 1, (int)MathF.Ceiling(MathF.Max(a.X, b.X) + half + 1));
                int ys = Math.Max(0, (int)MathF.Floor(MathF.Min(a.Y, b.Y) - half - 1));
                int ye = Math.Min(h - 1, (int)MathF.Ceiling(MathF.Max(a.Y, b.Y) + half + 1));
                var ab = b - a;
                float len2 = ab.LengthSquared();
                for (int y = ys; y <= ye; y++)
                    for (int x = xs; x <= xe; x++)
                    {
                        var p = new Vector2(x + 0.5f, y + 0.5f);
                        float t = len2 > 0 ? Math.Clamp(Vector2.Dot(p - a, ab) / len2, 0, 1) : 0;
                        float d = Vector2.Distance(p, a + t * ab);
                        float cover = Math.Clamp(half + 0.5f - d, 0, 1);
                        ref float m = ref mask[y * w + x];
                        if (cover > m) m = cover;
                    }
            }
        return mask;
    }

    /// <summary>Blends a colour over an image by a coverage mask made for the image's size.</summary>
    sealed class MaskProcessor(Color color, Func<int, int, float[]> makeMask) : IImageProcessor
    {
        public IImageProcessor<TPixel> CreatePixelSpecificProcessor<TPixel>(Configuration configuration, Image<TPixel> source, Rectangle sourceRectangle)
            where TPixel : unmanaged, IPixel<TPixel>
            => new Blend<TPixel>(configuration, source, sourceRectangle, color.ToPixel<RgbaVector>().ToScaledVector4(), makeMask);
    }

    sealed class Blend<TPixel>(Configuration configuration, Image<TPixel> source, Rectangle sourceRectangle, Vector4 color, Func<int, int, float[]> makeMask)
        : ImageProcessor<TPixel>(configuration, source, sourceRectangle)
        where TPixel : unmanaged, IPixel<TPixel>
    {
        protected override void OnFrameApply(ImageFrame<TPixel> frame)
        {
            int w = frame.Width, h = frame.Height;
            var mask = makeMask(w, h);
            frame.ProcessPixelRows(rows =>
            {
                for (int y = 0; y < h; y++)
                {
                    var row = rows.GetRowSpan(y);
                    for (int x = 0; x < w; x++)
                    {
                        float sa = color.W * Math.Min(1f, mask[y * w + x]);
                        if (sa <= 0) continue;
                        var d = row[x].ToScaledVector4();
                        float outA = sa + d.W * (1 - sa);
                        var rgb = (new Vector3(color.X, color.Y, color.Z) * sa + new Vector3(d.X, d.Y, d.Z) * d.W * (1 - sa)) / outA;
                        row[x].FromScaledVector4(new Vector4(rgb, outA));
                    }
                }
            });
        }
    }
}
