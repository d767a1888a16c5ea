/*
 * Stands in for SixLabors.ImageSharp.Drawing.TextBuilder: lays the text out with SixLabors.Fonts
 * and collects each glyph's outline, with quadratic and cubic curves flattened into short lines,
 * as closed polygons placed at the options' origin.
 */
using System.Numerics;
using SixLabors.Fonts;
using SixLabors.ImageSharp.Drawing.Processing;

namespace SixLabors.ImageSharp.Drawing;

/// <summary>Turns text into glyph outlines.</summary>
public static class TextBuilder
{
    public static PathCollection GenerateGlyphs(string text, RichTextOptions textOptions)
    {
        var outlines = new GlyphOutlines();
        TextRenderer.RenderTextTo(outlines, text, textOptions);
        return new PathCollection(outlines.Contours);
    }

    /// <summary>Receives the glyph outlines from the text renderer.</summary>
    sealed class GlyphOutlines : IGlyphRenderer
    {
        /// <summary>Length in pixels of one line of a flattened curve, at most.</summary>
        const float CurveStep = 1.5f;

        public readonly List<PointF[]> Contours = new();
        readonly List<PointF> _figure = new();
        Vector2 _last;

        public void BeginText(in FontRectangle bounds) { }
        public void EndText() { }
        public bool BeginGlyph(in FontRectangle bounds, in GlyphRendererParameters parameters) => true;
        public void EndGlyph() { }
        public TextDecorations EnabledDecorations() => TextDecorations.None;
        public void SetDecoration(TextDecorations textDecorations, Vector2 start, Vector2 end, float thickness) { }

        public void BeginFigure() => _figure.Clear();

        public void MoveTo(Vector2 point)
        {
            Close();
            Add(point);
        }

        public void LineTo(Vector2 point) => Add(point);

        public void QuadraticBezierTo(Vector2 control, Vector2 point)
        {
            var from = _last;
            int n = Steps(Vector2.Distance(from, control) + Vector2.Distance(control, point));
            for (int i = 1; i <= n; i++)
            {
                float t = (float)i / n, u = 1 - t;
                Add(u * u * from + 2 * u * t * control + t * t * point);
            }
        }

        public void CubicBezierTo(Vector2 control1, Vector2 control2, Vector2 point)
        {
            var from = _last;
            int n = Steps(Vector2.Distance(from, control1) + Vector2.Distance(control1, control2) + Vector2.Distance(control2, point));
            for (int i = 1; i <= n; i++)
            {
                float t = (float)i / n, u = 1 - t;
                Add(u * u * u * from + 3 * u * u * t * control1 + 3 * u * t * t * control2 + t * t * t * point);
            }
        }

        public void EndFigure() => Close();

        static int Steps(float length) => Math.Clamp((int)MathF.Ceiling(length / CurveStep), 1, 64);

        void Add(Vector2 p)
        {
            _figure.Add(new PointF(p.X, p.Y));
            _last = p;
        }

        /// <summary>Keeps the figure so far as one closed polygon, if it encloses anything.</summary>
        void Close()
        {
            if (_figure.Count >= 3) Contours.Add(_figure.ToArray());
            _figure.Clear();
        }
    }
}
