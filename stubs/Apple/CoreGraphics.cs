/*
 * Stands in for Apple's CoreGraphics geometry (CoreGraphics namespace): points, sizes, rects and affine
 * transforms in nfloat, with the few helpers the app calls. The bitmap, image and PDF parts are in
 * CoreGraphics.Imaging.cs.
 */
using System;
using System.Runtime.InteropServices;

namespace CoreGraphics;

/// <summary>
/// Points and sizes compare field by field, and a rect compares its location and size, so two rects
/// covering the same area can be unequal. For example, x 10 with width −4 and x 6 with width 4 both
/// give GetMinX 6, GetMaxX 10 and GetMidX 8, yet == says false because their locations differ.
/// </summary>
public struct CGPoint : IEquatable<CGPoint>
{
    public NFloat X;
    public NFloat Y;

    public CGPoint(NFloat x, NFloat y) { X = x; Y = y; }
    public CGPoint(double x, double y) { X = (NFloat)x; Y = (NFloat)y; }

    public bool Equals(CGPoint o) => X == o.X && Y == o.Y;
    public override bool Equals(object? o) => o is CGPoint p && Equals(p);
    public override int GetHashCode() => HashCode.Combine(X, Y);
    public static bool operator ==(CGPoint a, CGPoint b) => a.Equals(b);
    public static bool operator !=(CGPoint a, CGPoint b) => !a.Equals(b);
    public override string ToString() => $"{{X={X}, Y={Y}}}";
}

public struct CGSize : IEquatable<CGSize>
{
    public NFloat Width;
    public NFloat Height;

    public CGSize(NFloat width, NFloat height) { Width = width; Height = height; }
    public CGSize(double width, double height) { Width = (NFloat)width; Height = (NFloat)height; }

    public bool Equals(CGSize o) => Width == o.Width && Height == o.Height;
    public override bool Equals(object? o) => o is CGSize s && Equals(s);
    public override int GetHashCode() => HashCode.Combine(Width, Height);
    public static bool operator ==(CGSize a, CGSize b) => a.Equals(b);
    public static bool operator !=(CGSize a, CGSize b) => !a.Equals(b);
    public override string ToString() => $"{{Width={Width}, Height={Height}}}";
}

public struct CGRect : IEquatable<CGRect>
{
    public CGPoint Location;
    public CGSize Size;

    public CGRect(NFloat x, NFloat y, NFloat width, NFloat height) { Location = new CGPoint(x, y); Size = new CGSize(width, height); }
    public CGRect(double x, double y, double width, double height) : this((NFloat)x, (NFloat)y, (NFloat)width, (NFloat)height) { }
    public CGRect(CGPoint location, CGSize size) { Location = location; Size = size; }

    public NFloat X { readonly get => Location.X; set => Location.X = value; }
    public NFloat Y { readonly get => Location.Y; set => Location.Y = value; }
    public NFloat Width { readonly get => Size.Width; set => Size.Width = value; }
    public NFloat Height { readonly get => Size.Height; set => Size.Height = value; }
    public readonly NFloat Right => X + Width;
    public readonly NFloat Bottom => Y + Height;

    public readonly NFloat GetMinX() => NFloat.Min(X, X + Width);
    public readonly NFloat GetMaxX() => NFloat.Max(X, X + Width);
    public readonly NFloat GetMinY() => NFloat.Min(Y, Y + Height);
    public readonly NFloat GetMaxY() => NFloat.Max(Y, Y + Height);
    public readonly NFloat GetMidX() => X + Width / 2;
    public readonly NFloat GetMidY() => Y + Height / 2;

    /// <summary>Edges count as inside on the top-left and outside on the bottom-right, as in CGRectContainsPoint.</summary>
    public readonly bool Contains(CGPoint p) => p.X >= GetMinX() && p.X < GetMaxX() && p.Y >= GetMinY() && p.Y < GetMaxY();

    public bool Equals(CGRect o) => Location == o.Location && Size == o.Size;
    public override bool Equals(object? o) => o is CGRect r && Equals(r);
    public override int GetHashCode() => HashCode.Combine(Location, Size);
    public static bool operator ==(CGRect a, CGRect b) => a.Equals(b);
    public static bool operator !=(CGRect a, CGRect b) => !a.Equals(b);
    public override string ToString() => $"{{X={X},Y={Y},Width={Width},Height={Height}}}";
}

/// <summary>[a b 0; c d 0; tx ty 1], as a movie track's preferred transform.</summary>
public struct CGAffineTransform
{
    public NFloat A, B, C, D, Tx, Ty;

    public CGAffineTransform(NFloat a, NFloat b, NFloat c, NFloat d, NFloat tx, NFloat ty)
    {
        A = a; B = b; C = c; D = d; Tx = tx; Ty = ty;
    }
}
