/*
 * Renders PDF pages to RGBA bitmaps with CoreGraphics. PageCount opens the file and refuses
 * encrypted documents that are still locked. RenderPage reopens the file and sizes the bitmap to
 * fit the page inside maxW × maxH, undoing the page's /Rotate. It then draws the page on white.
 * Each call opens its own document, so the calls share no state.
 */
using CoreGraphics;
using Foundation;

namespace NorroRia.Media;

/// <summary>
/// CoreGraphics 版 <see cref="IPdfPageRenderer"/>（<c>CGPDFDocument</c> で描く）。
/// </summary>
public sealed class ApplePdfRenderer : IPdfPageRenderer
{
    public string Name => "CoreGraphics CGPDFDocument";

    public int PageCount(string path)
    {
        using var doc = CGPDFDocument.FromFile(path) ?? throw new IOException("PDF を開けない（壊れているか PDF でない）");
        if (doc.IsEncrypted && !doc.IsUnlocked)
            throw new IOException("鍵の掛かった PDF は読めない");
        return (int)doc.Pages;
    }

    public unsafe PdfPageImage RenderPage(string path, int page, int maxW, int maxH)
    {
        using var doc = CGPDFDocument.FromFile(path) ?? throw new IOException("PDF を開けない（壊れているか PDF でない）");
        // GetPage takes CoreGraphics' 1-based page numbers.
        using var pg = doc.GetPage((nint)page) ?? throw new IOException($"ページ {page} が無い");

        // ページの /Rotate は描画時に相殺する。
        var box = pg.GetBoxRect(CGPDFBox.Crop);
        var rotation = ((pg.RotationAngle % 360) + 360) % 360;
        // Quarter-turn rotations swap the box sides. Example: a 612 × 792 crop box with /Rotate 90
        // fits 792 × 612 into 1000 × 1000 at scale ≈ 1.263, giving a 1000 × 773 bitmap.
        var sideW0 = (double)(rotation % 180 == 0 ? box.Width : box.Height);
        var sideH0 = (double)(rotation % 180 == 0 ? box.Height : box.Width);
        if (!(sideW0 > 0) || !(sideH0 > 0)) throw new IOException($"ページ {page} の大きさが 0");

        var scale = Math.Min(maxW / sideW0, maxH / sideH0);
        var bw = Math.Max(1, (int)Math.Round(sideW0 * scale));
        var bh = Math.Max(1, (int)Math.Round(sideH0 * scale));

        var pixels = new byte[bw * bh * 4];
        fixed (byte* px = pixels)
        using (var color = CGColorSpace.CreateSrgb())
        using (var ctx = new CGBitmapContext((nint)px, bw, bh, 8, bw * 4, color, CGImageAlphaInfo.PremultipliedLast))
        {
            // 白地に描く。
            ctx.SetFillColor(1, 1, 1, 1);
            ctx.FillRect(new CGRect(0, 0, bw, bh));
            ctx.InterpolationQuality = CGInterpolationQuality.High;
            ctx.SetShouldAntialias(true);
            ctx.SetAllowsFontSmoothing(true);

            // The CTM steps act on the drawing in reverse order. The page centre moves to the
            // origin, is scaled, turns back by the rotation, then lands at the bitmap centre.
            ctx.TranslateCTM(bw / 2f, bh / 2f);
            ctx.RotateCTM((float)(-rotation * Math.PI / 180));  // /Rotate 相殺（時計回り）
            ctx.ScaleCTM((nfloat)scale, (nfloat)scale);
            // ページの中心を原点へ
            ctx.TranslateCTM(-box.GetMidX(), -box.GetMidY());
            ctx.ClipToRect(box);
            ctx.DrawPDFPage(pg);
            ctx.Flush();
        }

        // Returns the pixels together with the page's unscaled size after rotation.
        return new PdfPageImage(pixels, bw, bh, (int)Math.Round(sideW0), (int)Math.Round(sideH0));
    }
}
