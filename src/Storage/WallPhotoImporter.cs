/*
 * Normalises a photo for use as a wall backdrop and keeps a compact colour profile of it. Import
 * decodes the photo once to full-size RGBA and box-averages it down so the long side is at most
 * MaxLongSide. It then rotates the pixels by the photo's orientation tag, blends the top band
 * toward a median colour, writes a JPEG and summarises the same buffer with
 * WallPhotoStats.FromRgba. The profile is stored at the photo path plus .stats.json, and
 * LoadOrCompute reads it back or rebuilds it from the saved photo. WallPhotoStats keeps up to 64
 * rows of mean RGB and averages them over fractional height ranges.
 */
using System.Runtime.InteropServices;
using CoreGraphics;
using Foundation;
using ImageIO;

namespace NorroRia.Storage;

/// <summary>写真取り込み＋寸法と<see cref="WallPhotoStats">輝度プロファイル</see>の用意。
/// 撮影した実材料を壁の下地として使うための正規化を行う。</summary>
public static class WallPhotoImporter
{
    /// <summary>長辺の上限。15MBの壁紙をそのまま保存しない — 表示にも解析にも要らない。</summary>
    public const int MaxLongSide = 2048;
    private const int StatsW = 32, StatsH = 64;
    private const string StatsSuffix = ".stats.json";
    /// <summary>上端の<b>こちらで</b>作る帯 — 撮り人の写り込みは元画像の何%から始まるか分からない。取り払うしかない。</summary>
    public const float TopSoftenShare = 0.08f;

    /// <summary>
    /// Runs the blocking ImageIO work on the thread pool, and the autorelease pool drains native
    /// objects created on that worker thread.
    /// </summary>
    public static Task<Result> ImportAsync(string source, string target) => Task.Run(() =>
    {
        using var pool = new NSAutoreleasePool();
        return Import(source, target);
    });

    private static unsafe Result Import(string source, string target)
    {
        var dir = Path.GetDirectoryName(target)!;
        Directory.CreateDirectory(dir);
        var sw = System.Diagnostics.Stopwatch.StartNew();

        using var src = CGImageSource.FromUrl(NSUrl.FromFilename(source), new CGImageOptions { ShouldCache = false })
            ?? throw new IOException("写真を開けない: " + Path.GetFileName(source));
        // Orientation comes from the properties of image 0; when the properties or the tag are
        // absent the value stays 1, which Orient treats as no change.
        int orientation = src.GetProperties(0)?.Orientation is { } o ? (int)o : 1;   // 1=向きタグなし
        using var original = src.CreateImage(0, new CGImageOptions { ShouldCache = false })
            ?? throw new IOException("写真を読めない: " + Path.GetFileName(source));
        int w = (int)original.Width, h = (int)original.Height;

        // Zeroed full-size buffer in R, G, B, unused byte order (ByteOrder32Big with
        // NoneSkipLast); drawing into the sRGB context converts the photo to that layout with row
        // 0 at the top.
        byte* decoded = (byte*)NativeMemory.AllocZeroed((nuint)w * (nuint)h * 4);
        using (var cs = CGColorSpace.CreateSrgb())
        using (var ctx = new CGBitmapContext((nint)decoded, w, h, 8, w * 4, cs, CGBitmapFlags.ByteOrder32Big | CGBitmapFlags.NoneSkipLast))
            ctx.DrawImage(new CGRect(0, 0, w, h), original);

        // Never enlarges because scale is capped at 1. For 4032×3024, scale = 2048/4032 ≈ 0.508,
        // giving rw = 2048 and rh = 1536, and Max(1, …) keeps a sliver image at least one pixel
        // wide.
        double scale = Math.Min(1.0, (double)MaxLongSide / Math.Max(w, h));
        int rw = Math.Max(1, (int)Math.Round(w * scale)), rh = Math.Max(1, (int)Math.Round(h * scale));
        byte* sized = (byte*)NativeMemory.Alloc((nuint)rw * (nuint)rh * 4);
        // 90°系は幅と高さが入れ替わる
        bool swap = orientation >= 5;
        // With orientation 6 that example becomes tw = 1536 and th = 2048.
        int tw = swap ? rh : rw, th = swap ? rw : rh;
        byte* rgba = (byte*)NativeMemory.Alloc((nuint)tw * (nuint)th * 4);
        try
        {
            // 縮小は原寸のRGBAから実ピクセル平均で割る
            Downscale(decoded, w, h, sized, rw, rh);
            // The full-size buffer is released as soon as it has been reduced, and it is set to
            // null so finally does not free it a second time.
            NativeMemory.Free(decoded); decoded = null;
            Orient(sized, rw, rh, rgba, tw, th, orientation);
            int dataLen = tw * th * 4;
            // Softening runs after orienting so the band lies along the displayed top edge.
            SoftenTopEdge(new Span<byte>(rgba, dataLen), tw, th);
            double decodeMs = sw.Elapsed.TotalMilliseconds; sw.Restart();

            // The JPEG is encoded straight from rgba; the false argument leaves the memory with
            // this method, and finally frees it after these objects are disposed.
            using (var cs = CGColorSpace.CreateSrgb())
            using (var provider = new CGDataProvider((nint)rgba, dataLen, false))
            using (var image = new CGImage(tw, th, 8, 32, tw * 4, cs, CGBitmapFlags.ByteOrder32Big | CGBitmapFlags.NoneSkipLast,
                provider, null, false, CGColorRenderingIntent.Default))
            {
                using var dest = CGImageDestination.Create(NSUrl.FromFilename(target), "public.jpeg", 1)
                    ?? throw new IOException("JPEG を書けない");
                dest.AddImage(image, new CGImageDestinationOptions { LossyCompressionQuality = 0.90f });
                // Close reports whether the file was written, and a false result becomes an
                // exception so no Result is returned without a JPEG.
                if (!dest.Close())
                    throw new IOException("JPEG を書き終えられない");
            }
            double writeMs = sw.Elapsed.TotalMilliseconds; sw.Restart();
            // The profile is taken from the same downscaled, oriented and softened pixels that
            // went into the JPEG rather than re-read from disk.
            var stats = WallPhotoStats.FromRgba(new ReadOnlySpan<byte>(rgba, dataLen), tw, th, topRowFirst: true, tw, th);
            string note = $"ImageIO {src.TypeIdentifier} {w}×{h} 向き{orientation}";
            // Saving beside target lets LoadOrCompute reuse the profile later.
            Save(stats, target);
            double statsMs = sw.Elapsed.TotalMilliseconds;
            return new Result(target, stats, decodeMs, writeMs, statsMs, new FileInfo(target).Length, note);
        }
        finally { if (decoded != null) NativeMemory.Free(decoded); NativeMemory.Free(sized); NativeMemory.Free(rgba); }
    }

    /// <summary>上端を横方向の中央値で均す（TopSoftenShareの帯、滑らかに）。</summary>
    internal static void SoftenTopEdge(Span<byte> rgba, int w, int h)
    {
        // Band height is 8% of h, at least 2 rows and at most h - 1; for h = 1536 it is 123 rows.
        // Row band, just below the softened area, supplies the per-channel medians.
        int band = Math.Min(h - 1, Math.Max(2, (int)Math.Round(h * TopSoftenShare)));
        var med = new float[3];
        var column = new byte[w];
        int src = band * w * 4;
        for (int c = 0; c < 3; c++)
        {
            for (int x = 0; x < w; x++) column[x] = rgba[src + x * 4 + c];
            Array.Sort(column);
            // Even widths average the two middle values, so med can be fractional.
            med[c] = w % 2 == 1 ? column[w / 2] : (column[w / 2 - 1] + column[w / 2]) * 0.5f;
        }
        for (int y = 0; y < band; y++)
        {
            // u falls from 1 at y = 0 toward 0 at the band's lower edge, and smoothstep turns it
            // into t. Row 0 therefore becomes exactly the median colour and the blend fades out;
            // with band = 123, y = 61 gives u ≈ 0.504 and t ≈ 0.506. Only RGB is changed and alpha
            // is left alone.
            float u = 1f - y / (float)band, t = u * u * (3f - 2f * u);   // y=0から中央値まで滑らかに
            int row = y * w * 4;
            for (int x = 0; x < w; x++)
                for (int c = 0; c < 3; c++)
                {
                    int i = row + x * 4 + c;
                    rgba[i] = (byte)Math.Clamp(Math.Round(rgba[i] + (med[c] - rgba[i]) * t), 0, 255);
                }
        }
    }

    /// <summary>実ピクセルごとの箱平均で縮小する。</summary>
    private static unsafe void Downscale(byte* src, int w, int h, byte* dst, int rw, int rh)
    {
        // Equal sizes, meaning scale 1, are copied unchanged.
        if (rw == w && rh == h)
        { Buffer.MemoryCopy(src, dst, (long)w * h * 4, (long)w * h * 4); return; }
        // Each output row is written by exactly one iteration, so the parallel work never shares
        // destination bytes.
        System.Threading.Tasks.Parallel.For(0, rh, oy =>
        {
            int y0 = (int)((long)oy * h / rh), y1 = Math.Max(y0 + 1, (int)((long)(oy + 1) * h / rh));
            byte* drow = dst + (long)oy * rw * 4;
            for (int ox = 0; ox < rw; ox++)
            {
                // Each source span runs from floor(o·w/rw) to floor((o+1)·w/rw) and is at least
                // one pixel; going from 4032 to 2048 columns the spans are 1 or 2 pixels wide
                // (0..1, 1..3, 3..5, …).
                int x0 = (int)((long)ox * w / rw), x1 = Math.Max(x0 + 1, (int)((long)(ox + 1) * w / rw));
                uint r = 0, g = 0, b = 0; int n = 0;
                for (int y = y0; y < y1; y++)
                {
                    byte* p = src + ((long)y * w + x0) * 4;
                    for (int x = x0; x < x1; x++) { r += *p; g += p[1]; b += p[2]; n++; p += 4; }
                }
                // Adding n/2 before the integer division rounds to the nearest value, and alpha is
                // forced opaque.
                drow[ox * 4 + 0] = (byte)((r + n / 2L) / n);
                drow[ox * 4 + 1] = (byte)((g + n / 2L) / n);
                drow[ox * 4 + 2] = (byte)((b + n / 2L) / n);
                drow[ox * 4 + 3] = 0xFF;
            }
        });
    }

    /// <summary>EXIFの向き(1–8)に正して詰める。</summary>
    private static unsafe void Orient(byte* src, int rw, int rh, byte* dst, int tw, int th, int orientation)
    {
        // Copies whole 32-bit pixels, so the channel order carries over unchanged. For each target
        // pixel the switch picks its source pixel; with orientation 6, target (x, y) reads source
        // (y, rh - 1 - x). Values outside 2–8 copy straight through.
        var s = (uint*)src; var d = (uint*)dst;
        for (int y = 0; y < th; y++)
            for (int x = 0; x < tw; x++)
            {
                var (px, py) = orientation switch
                {
                    2 => (rw - 1 - x, y),
                    3 => (rw - 1 - x, rh - 1 - y),
                    4 => (x, rh - 1 - y),
                    5 => (y, x),
                    6 => (y, rh - 1 - x),
                    7 => (rw - 1 - y, rh - 1 - x),
                    8 => (rw - 1 - y, x),
                    _ => (x, y),
                };
                d[y * tw + x] = s[py * rw + px];
            }
    }

    /// <summary>撮影済みの壁紙から寸法プロファイルを作る（初回のみ、以後は<c>&lt;名前&gt;.stats.json</c>）。</summary>
    public static WallPhotoStats? LoadOrCompute(string photo)
    {
        using var pool = new NSAutoreleasePool();
        string file = photo + StatsSuffix;
        try
        {
            if (File.Exists(file))
            {
                var cached = System.Text.Json.JsonSerializer.Deserialize<WallPhotoStats>(File.ReadAllText(file));
                // A cache that deserialises to null or has no rows is ignored and the profile is
                // rebuilt.
                if (cached?.Rows is { Length: > 0 }) return cached;
            }
        }
        catch { }       // 壊れていたら作り直す
        try
        {
            using var src = CGImageSource.FromUrl(NSUrl.FromFilename(photo), new CGImageOptions { ShouldCache = false });
            using var img = src?.CreateImage(0, new CGImageOptions { ShouldCache = false });
            // Returns null when the photo cannot be opened or decoded, and any later exception
            // also yields null.
            if (img == null) return null;
            var stats = StatsOf(img);
            Save(stats, photo);
            return stats;
        }
        catch { return null; }
    }

    private static void Save(WallPhotoStats stats, string photo)
    {
        try { File.WriteAllText(photo + StatsSuffix, System.Text.Json.JsonSerializer.Serialize(stats)); }
        catch { }       // 置き場がなければ毎回作る
    }

    /// <summary>取り込んだ壁紙から寸法プロファイルを作る。</summary>
    private static unsafe WallPhotoStats StatsOf(CGImage image)
    {
        // Decodes at full stored size with no downscale; photos written by Import already have
        // their long side within MaxLongSide.
        int w = (int)image.Width, h = (int)image.Height;
        var bytes = (nuint)w * (nuint)h * 4;
        byte* buffer = (byte*)NativeMemory.AllocZeroed(bytes);
        try
        {
            using (var cs = CGColorSpace.CreateSrgb())
            using (var ctx = new CGBitmapContext((nint)buffer, w, h, 8, w * 4, cs, CGBitmapFlags.ByteOrder32Big | CGBitmapFlags.NoneSkipLast))
                ctx.DrawImage(new CGRect(0, 0, w, h), image);
            return WallPhotoStats.FromRgba(new ReadOnlySpan<byte>(buffer, (int)bytes), w, h, topRowFirst: true, w, h);
        }
        finally { NativeMemory.Free(buffer); }
    }

    /// <summary>取り込みの結果と所要時間。</summary>
    public record Result(string Path, WallPhotoStats Stats,
        double DecodeMs, double WriteMs, double StatsMs, long Bytes, string Note);
}

/// <summary>壁紙の縦方向の色プロファイル（帯ごとの平均RGBだけ残す）。</summary>
public sealed record WallPhotoStats(int Width, int Height, float[][] Rows)
{
    /// <summary>高さ÷幅（幅が無ければ0.75）。</summary>
    public float Aspect => Width <= 0 ? 0.75f : (float)Height / Width;

    /// <summary>RGBA8から帯ごとの平均色を要約する（幅は64サンプル程度に間引く）。</summary>
    public static WallPhotoStats FromRgba(ReadOnlySpan<byte> rgba, int w, int h, bool topRowFirst, int width, int height)
    {
        // Up to 64 bands of about equal height; images shorter than 64 rows get one band per row.
        const int rows = 64;
        // cols is the sampling stride across a row, not a count, so a width of 2048 gives stride
        // 32 and 64 samples per row.
        int cols = Math.Max(1, w / 64);                        // 幅も64ピクセルまで
        var output = new float[Math.Min(h, rows)][];
        for (int i = 0; i < output.Length; i++)
        {
            int y0 = (int)((long)i * h / output.Length);
            int y1 = Math.Max(y0 + 1, (int)((long)(i + 1) * h / output.Length));
            // About eight rows are sampled per band: for h = 1536 each band spans 24 rows and step
            // = 3.
            int step = Math.Max(1, (y1 - y0) / 8);
            double r = 0, g = 0, b = 0; int n = 0;
            for (int y = y0; y < y1; y += step)
            {
                // With topRowFirst, band i counts from the bottom of the buffer upward, so Rows[0]
                // is the bottom band.
                int py = topRowFirst ? h - 1 - y : y;
                for (int x = 0; x < w; x += cols)
                {
                    int off = (py * w + x) * 4;
                    r += rgba[off]; g += rgba[off + 1]; b += rgba[off + 2]; n++;
                }
            }
            output[i] = [(float)(r / n / 255), (float)(g / n / 255), (float)(b / n / 255)];
        }
        // Width and Height come from the caller's width and height arguments, not from w and h.
        return new(width, height, output);
    }

    /// <summary><paramref name="from"/>〜<paramref name="to"/>（0〜1の割合）の帯の平均色。</summary>
    public (float R, float G, float B) Band(float from, float to)
    {
        int count = Rows.Length;
        // from and to map to row indices a = floor(from·count) and b = ceil(to·count) − 1, both
        // clamped so at least one row is averaged; with 64 rows, 0.25–0.5 covers rows 16–31.
        int a = Math.Clamp((int)Math.Floor(from * count), 0, count - 1);
        int b = Math.Clamp((int)Math.Ceiling(to * count) - 1, a, count - 1);
        double r = 0, g = 0, bl = 0;
        for (int i = a; i <= b; i++) { r += Rows[i][0]; g += Rows[i][1]; bl += Rows[i][2]; }
        int n = b - a + 1;
        return ((float)(r / n), (float)(g / n), (float)(bl / n));
    }

    /// <summary>水平線<paramref name="horizon"/>の少し手前の帯の平均色。</summary>
    public (float R, float G, float B) FloorBand(float horizon)
    {
        // Takes a 0.08 slice ending 0.02 below horizon, with the end never below 0.08; horizon 0.5
        // gives 0.40–0.48, and horizon 0.05 gives 0–0.08.
        float mid = Math.Max(horizon - 0.02f, 0.08f);
        return Band(mid - 0.08f, mid);
    }

    /// <summary>全体の平均（帯に分けない）。</summary>
    public (float R, float G, float B) Average => Band(0, 1);
}
