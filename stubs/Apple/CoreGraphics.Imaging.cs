/*
 * Stands in for CoreGraphics' bitmaps and images (CoreGraphics namespace): a bitmap context drawing
 * into the caller's 8-bit, 4-byte pixel memory (RGBA, ARGB or BGRA; straight, premultiplied or
 * skipped alpha) with CG's bottom-left origin, fills, image drawing through ImageSharp's
 * resamplers, a current transform, and PDF pages (see CGPDFDocument). Images are kept as straight
 * RGBA in ImageSharp.
 */
using System;
using System.Numerics;
using System.Runtime.InteropServices;
using Foundation;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using SixLabors.ImageSharp.Processing.Processors.Transforms;

namespace CoreGraphics;

public enum CGImageAlphaInfo : uint
{
    None,
    PremultipliedLast,
    PremultipliedFirst,
    Last,
    First,
    NoneSkipLast,
    NoneSkipFirst,
    Only,
}

[Flags]
public enum CGBitmapFlags : uint
{
    None = 0,
    PremultipliedLast = 1,
    PremultipliedFirst = 2,
    Last = 3,
    First = 4,
    NoneSkipLast = 5,
    NoneSkipFirst = 6,
    Only = 7,
    AlphaInfoMask = 0x1F,
    FloatComponents = 1 << 8,
    ByteOrderMask = 0x7000,
    ByteOrderDefault = 0,
    ByteOrder16Little = 1 << 12,
    ByteOrder32Little = 2 << 12,
    ByteOrder16Big = 3 << 12,
    ByteOrder32Big = 4 << 12,
}

public enum CGColorRenderingIntent
{
    Default,
    AbsoluteColorimetric,
    RelativeColorimetric,
    Perceptual,
    Saturation,
}

public enum CGInterpolationQuality
{
    Default,
    None,
    Low,
    High,
    Medium,
}

public class CGColorSpace : NSObject
{
    CGColorSpace() { }

    /// <summary>
    /// Every color space made here is the same empty object, and the image and bitmap constructors
    /// ignore their colorSpace argument, so pixels pass through as plain 8-bit values with no color
    /// conversion, unlike CoreGraphics.
    /// </summary>
    public static CGColorSpace CreateSrgb() => new();
}

/// <summary>Where the four bytes of a pixel sit and how its alpha is kept.</summary>
readonly struct PixelLayout
{
    public readonly int R, G, B, A;
    public readonly bool Premultiplied, HasAlpha;

    public PixelLayout(CGBitmapFlags flags)
    {
        var alpha = (CGImageAlphaInfo)((uint)flags & (uint)CGBitmapFlags.AlphaInfoMask);
        var order = flags & CGBitmapFlags.ByteOrderMask;
        bool first = alpha is CGImageAlphaInfo.PremultipliedFirst or CGImageAlphaInfo.First or CGImageAlphaInfo.NoneSkipFirst;
        Premultiplied = alpha is CGImageAlphaInfo.PremultipliedFirst or CGImageAlphaInfo.PremultipliedLast;
        HasAlpha = alpha is not (CGImageAlphaInfo.None or CGImageAlphaInfo.NoneSkipFirst or CGImageAlphaInfo.NoneSkipLast);
        // In memory order: big-endian (and the default) keeps the named order, 32-bit little reverses it.
        int[] idx = first ? new[] { 1, 2, 3, 0 } : new[] { 0, 1, 2, 3 };
        if (order == CGBitmapFlags.ByteOrder32Little) for (int i = 0; i < 4; i++) idx[i] = 3 - idx[i];
        R = idx[0]; G = idx[1]; B = idx[2]; A = idx[3];
    }

    public Rgba32 Read(ReadOnlySpan<byte> p)
    {
        byte a = HasAlpha ? p[A] : (byte)255;
        if (!Premultiplied || a == 255 || a == 0) return new Rgba32(p[R], p[G], p[B], a);
        return new Rgba32(Un(p[R], a), Un(p[G], a), Un(p[B], a), a);
    }

    public void Write(Span<byte> p, Rgba32 c)
    {
        if (Premultiplied && c.A != 255)
        {
            p[R] = Pre(c.R, c.A); p[G] = Pre(c.G, c.A); p[B] = Pre(c.B, c.A);
        }
        else
        {
            p[R] = c.R; p[G] = c.G; p[B] = c.B;
        }
        p[A] = HasAlpha ? c.A : (byte)255;
    }

    static byte Un(byte v, byte a) => (byte)Math.Min(255, (v * 255 + a / 2) / a);
    static byte Pre(byte v, byte a) => (byte)((v * a + 127) / 255);
}

public class CGDataProvider : NSObject
{
    /// <summary>Copies the bytes now; the caller keeps its memory.</summary>
    public CGDataProvider(IntPtr memoryBlock, int size, bool ownBuffer)
    {
        // ownBuffer is ignored and the memory is never freed here, and writes made to the block
        // after this call don't reach the image, whereas .NET for iOS wraps the block itself and
        // frees it when ownBuffer is true.
        Bytes = new byte[size];
        Marshal.Copy(memoryBlock, Bytes, 0, size);
    }

    internal byte[] Bytes { get; }
}

public class CGImage : NSObject
{
    internal CGImage(Image<Rgba32> pixels) => Pixels = pixels;

    public CGImage(int width, int height, int bitsPerComponent, int bitsPerPixel, int bytesPerRow,
        CGColorSpace? colorSpace, CGBitmapFlags bitmapFlags, CGDataProvider? provider, NFloat[]? decode,
        bool shouldInterpolate, CGColorRenderingIntent intent)
    {
        // Other depths, or no data provider, throw here, though CoreGraphics accepts other depths;
        // decode, shouldInterpolate, intent and colorSpace take no part in reading the pixels.
        if (bitsPerComponent != 8 || bitsPerPixel != 32 || provider is null)
            throw new NotSupportedException("only 8-bit, 4-byte pixels from a data provider");
        var layout = new PixelLayout(bitmapFlags);
        var bytes = provider.Bytes;
        Pixels = new Image<Rgba32>(width, height);
        Pixels.ProcessPixelRows(rows =>
        {
            for (int y = 0; y < height; y++)
            {
                var row = rows.GetRowSpan(y);
                for (int x = 0; x < width; x++)
                    row[x] = layout.Read(bytes.AsSpan(y * bytesPerRow + x * 4, 4));
            }
        });
    }

    internal Image<Rgba32> Pixels { get; }

    public nint Width => Pixels.Width;
    public nint Height => Pixels.Height;

    protected override void Dispose(bool disposing)
    {
        if (disposing) Pixels.Dispose();
        base.Dispose(disposing);
    }
}

public class CGContext : NSObject
{
    protected Matrix3x2 Ctm = Matrix3x2.Identity;
    protected CGRect? Clip;
    protected Rgba32 Fill = new(0, 0, 0, 255);

    public CGInterpolationQuality InterpolationQuality { get; set; }

    public void TranslateCTM(NFloat tx, NFloat ty) => Ctm = Matrix3x2.CreateTranslation((float)tx, (float)ty) * Ctm;
    public void ScaleCTM(NFloat sx, NFloat sy) => Ctm = Matrix3x2.CreateScale((float)sx, (float)sy) * Ctm;
    public void RotateCTM(NFloat angle) => Ctm = Matrix3x2.CreateRotation((float)angle) * Ctm;

    public void SetFillColor(NFloat red, NFloat green, NFloat blue, NFloat alpha)
        => Fill = new Rgba32((float)red, (float)green, (float)blue, (float)alpha);

    /// <summary>
    /// Both switches do nothing: fills, clips and drawn images land on whole rounded pixels with no
    /// edge antialiasing, where CoreGraphics antialiases edges by default.
    /// </summary>
    public void SetShouldAntialias(bool shouldAntialias) { }
    public void SetAllowsFontSmoothing(bool allows) { }

    /// <summary>Narrows drawing to the rect (in current user space) as placed by the current transform.</summary>
    public void ClipToRect(CGRect rect)
    {
        var r = DeviceRect(rect);
        // Under a rotated transform the clip becomes the axis-aligned bounds of the turned rect,
        // where CoreGraphics clips to the turned rect itself.
        Clip = Clip is { } c ? Intersect(c, r) : r;
    }

    public void Flush() { }

    protected CGRect DeviceRect(CGRect r)
    {
        Span<Vector2> p = stackalloc Vector2[]
        {
            Vector2.Transform(new((float)r.X, (float)r.Y), Ctm),
            Vector2.Transform(new((float)r.Right, (float)r.Y), Ctm),
            Vector2.Transform(new((float)r.X, (float)r.Bottom), Ctm),
            Vector2.Transform(new((float)r.Right, (float)r.Bottom), Ctm),
        };
        float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
        foreach (var v in p) { x0 = Math.Min(x0, v.X); y0 = Math.Min(y0, v.Y); x1 = Math.Max(x1, v.X); y1 = Math.Max(y1, v.Y); }
        return new CGRect(x0, y0, x1 - x0, y1 - y0);
    }

    protected static CGRect Intersect(CGRect a, CGRect b)
    {
        var x0 = Math.Max((double)a.X, (double)b.X);
        var y0 = Math.Max((double)a.Y, (double)b.Y);
        var x1 = Math.Min((double)a.Right, (double)b.Right);
        var y1 = Math.Min((double)a.Bottom, (double)b.Bottom);
        return new CGRect(x0, y0, Math.Max(0, x1 - x0), Math.Max(0, y1 - y0));
    }
}

/// <summary>Draws into the caller's pixel memory; row 0 of memory is the top, CG's y runs up from the bottom.</summary>
public class CGBitmapContext : CGContext
{
    readonly IntPtr _data;
    readonly int _width, _height, _bytesPerRow;
    readonly PixelLayout _layout;

    public CGBitmapContext(IntPtr data, nint width, nint height, nint bitsPerComponent, nint bytesPerRow, CGColorSpace? colorSpace, CGImageAlphaInfo bitmapInfo)
        : this(data, width, height, bitsPerComponent, bytesPerRow, colorSpace, (CGBitmapFlags)bitmapInfo) { }

    public CGBitmapContext(IntPtr data, nint width, nint height, nint bitsPerComponent, nint bytesPerRow, CGColorSpace? colorSpace, CGBitmapFlags bitmapInfo)
    {
        // A null data pointer throws here, where CoreGraphics allocates and owns the bitmap memory
        // itself; component depths other than 8 throw too.
        if (bitsPerComponent != 8 || bytesPerRow < width * 4 || data == IntPtr.Zero)
            throw new NotSupportedException("only caller-owned 8-bit, 4-byte pixels");
        _data = data;
        _width = (int)width;
        _height = (int)height;
        _bytesPerRow = (int)bytesPerRow;
        _layout = new PixelLayout(bitmapInfo);
    }

    unsafe Span<byte> Pixel(int x, int row) => new((byte*)_data + row * _bytesPerRow + x * 4, 4);

    /// <summary>The device rect as whole pixels: columns x0..x1 and memory rows top..bottom, within the bitmap and clip.</summary>
    (int X0, int Row0, int X1, int Row1) Cover(CGRect device)
    {
        if (Clip is { } c) device = Intersect(device, c);
        int x0 = Math.Max(0, (int)Math.Round((double)device.X)), x1 = Math.Min(_width, (int)Math.Round((double)device.Right));
        int row0 = Math.Max(0, _height - (int)Math.Round((double)device.Bottom)), row1 = Math.Min(_height, _height - (int)Math.Round((double)device.Y));
        return (x0, row0, x1, row1);
    }

    public void FillRect(CGRect rect)
    {
        var (x0, r0, x1, r1) = Cover(DeviceRect(rect));
        for (int row = r0; row < r1; row++)
            for (int x = x0; x < x1; x++)
                Blend(x, row, Fill);
    }

    void Blend(int x, int row, Rgba32 src)
    {
        var p = Pixel(x, row);
        if (src.A == 255) { _layout.Write(p, src); return; }
        if (src.A == 0) return;
        var dst = _layout.Read(p);
        float sa = src.A / 255f, da = dst.A / 255f, oa = sa + da * (1 - sa);
        byte Mix(byte s, byte d) => (byte)Math.Clamp(Math.Round((s * sa + d * da * (1 - sa)) / oa), 0, 255);
        _layout.Write(p, new Rgba32(Mix(src.R, dst.R), Mix(src.G, dst.G), Mix(src.B, dst.B), (byte)Math.Round(oa * 255)));
    }

    IResampler Resampler => InterpolationQuality switch
    {
        CGInterpolationQuality.None => KnownResamplers.NearestNeighbor,
        CGInterpolationQuality.Low => KnownResamplers.Triangle,
        CGInterpolationQuality.High => KnownResamplers.Bicubic,
        _ => KnownResamplers.Triangle,
    };

    /// <summary>Draws the image stretched over the rect (placed by the current transform, without rotation).</summary>
    public void DrawImage(CGRect rect, CGImage image) => Draw(DeviceRect(rect), image.Pixels);

    internal void Draw(CGRect device, Image<Rgba32> pixels)
    {
        int w = Math.Max(1, (int)Math.Round((double)device.Width)), h = Math.Max(1, (int)Math.Round((double)device.Height));
        using var sized = pixels.Width == w && pixels.Height == h ? pixels.Clone() : pixels.Clone(c => c.Resize(w, h, Resampler));
        int left = (int)Math.Round((double)device.X), top = _height - (int)Math.Round((double)device.Bottom);
        var (x0, r0, x1, r1) = Cover(device);
        sized.ProcessPixelRows(rows =>
        {
            for (int row = r0; row < r1; row++)
            {
                var src = rows.GetRowSpan(row - top);
                for (int x = x0; x < x1; x++) Blend(x, row, src[x - left]);
            }
        });
    }

    /// <summary>Draws a PDF page's crop box in the current user space (PDF units, y up), through Docnet's PDFium.</summary>
    public void DrawPDFPage(CGPDFPage page)
    {
        var box = page.GetBoxRect(CGPDFBox.Crop);
        // Device size of one PDF unit along each axis of the page, whatever the turn.
        var ux = Vector2.TransformNormal(Vector2.UnitX, Ctm).Length();
        var uy = Vector2.TransformNormal(Vector2.UnitY, Ctm).Length();
        int w = Math.Max(1, (int)Math.Round((double)box.Width * ux)), h = Math.Max(1, (int)Math.Round((double)box.Height * uy));
        using var upright = page.Render(w, h);
        // A quarter turn of the transform turns the page's pixels with it.
        var x = Vector2.TransformNormal(Vector2.UnitX, Ctm);
        var angle = Math.Atan2(x.Y, x.X) * 180 / Math.PI;
        // Any other angle is snapped to the nearest quarter turn, so a page turned by 30 degrees
        // is drawn as if turned by 0, unlike CoreGraphics, which draws it at the true angle.
        var quarter = (int)Math.Round(angle / 90.0) & 3;
        // CG's y runs up; turning counter-clockwise in CG is clockwise on the top-down bitmap.
        if (quarter != 0) upright.Mutate(c => c.Rotate(quarter switch { 1 => RotateMode.Rotate270, 2 => RotateMode.Rotate180, _ => RotateMode.Rotate90 }));
        Draw(DeviceRect(box), upright);
    }
}
