/*
 * Stands in for the shape side of SixLabors.ImageSharp.Drawing that the app calls: the fill rule,
 * the pen's joint and end-cap styles, and a collection of closed outlines (flattened to polygons)
 * such as TextBuilder makes from glyphs.
 */
namespace SixLabors.ImageSharp.Drawing;

/// <summary>Which points count as inside where outlines overlap.</summary>
public enum IntersectionRule
{
    /// <summary>Inside where an odd number of outlines enclose the point: overlaps cancel.</summary>
    EvenOdd,
    /// <summary>Inside where the outlines' windings do not sum to zero: overlaps stay filled.</summary>
    NonZero,
}

/// <summary>How a stroke turns at a corner.</summary>
public enum JointStyle
{
    Round,
}

/// <summary>How a stroke ends.</summary>
public enum EndCapStyle
{
    Round,
}

/// <summary>Closed outlines, each flattened to a polygon in pixel coordinates.</summary>
public sealed class PathCollection
{
    internal PathCollection(List<PointF[]> contours) => Contours = contours;

    internal IReadOnlyList<PointF[]> Contours { get; }
}
