/*
 * Stands in for the option types of SixLabors.ImageSharp.Drawing.Processing that the app calls:
 * drawing options with their shape options (the fill rule), the pen options and solid pen, and
 * the text options glyphs are built with.
 */
using SixLabors.Fonts;

namespace SixLabors.ImageSharp.Drawing.Processing;

/// <summary>How shapes are filled.</summary>
public class ShapeOptions
{
    public IntersectionRule IntersectionRule { get; set; } = IntersectionRule.EvenOdd;
}

/// <summary>Options of a fill or a stroke.</summary>
public class DrawingOptions
{
    public ShapeOptions ShapeOptions { get; set; } = new();
}

/// <summary>Colour, width and styles of a pen.</summary>
public class PenOptions
{
    public PenOptions(Color color, float width)
    {
        Color = color;
        Width = width;
    }

    public Color Color { get; }
    public float Width { get; }
    public JointStyle JointStyle { get; set; } = JointStyle.Round;
    public EndCapStyle EndCapStyle { get; set; } = EndCapStyle.Round;
}

/// <summary>A pen of one colour.</summary>
public class SolidPen
{
    public SolidPen(PenOptions options) => Options = options;

    public PenOptions Options { get; }
}

/// <summary>Text layout options for drawing: font, origin and the rest of SixLabors.Fonts' options.</summary>
public class RichTextOptions : TextOptions
{
    public RichTextOptions(Font font) : base(font) { }
}
