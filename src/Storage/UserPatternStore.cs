/*
 * Imports user pictures as stored patterns and serves them back by a 16-digit lowercase hex key.
 * ImportAsync runs Import on the thread pool: DecodeApple draws the picture premultiplied,
 * area-averages it down, applies the EXIF orientation and converts it back to straight RGBA.
 * Import then hashes the pixels into the key and writes pattern.png and thumb.png under Root.
 * PathOf, DirOf and ThumbOf resolve a key first in Root and then in active pack items. List and
 * Delete only see directories under Root.
 */
using System.Diagnostics;

namespace NorroRia.Storage;

/// <summary>
/// 自分で描いたパターン (= ユーザー生成テクスチャ) の置き場。
/// 取り込むときに長辺 <see cref="MaxLongSide"/> 以下へ縮めて書き出す。
///
/// 置き場は <c>AppStoragePaths.DataRoot/user_patterns/&lt;key16&gt;/</c>:
/// ・<c>pattern.png</c> ・・・ 解決済 PNG (アルファ保持・長辺 1024 以下)。
/// ・<c>thumb.png</c>   ・・・ 一覧用の中心正方形サムネ (160×160)。
/// </summary>
public static class UserPatternStore
{
    /// <summary>取り込み時の長辺の上限。</summary>
    public const int MaxLongSide = 1024;

    /// <summary>サムネの一辺。</summary>
    public const int ThumbSide = 160;

    /// <summary>
    /// Used both as the directory name under DataRoot and as the item kind asked of PresPack, so a
    /// pack's pattern directories are looked up under the same word.
    /// </summary>
    public const string Kind = "user_patterns";
    public const string FileName = "pattern.png";
    public const string ThumbName = "thumb.png";

    /// <summary>保存先のルート。</summary>
    public static string Root => Path.Combine(AppStoragePaths.DataRoot, Kind);

    /// <summary>辞書キーの 16 桁 hex (小文字) か。</summary>
    public static bool IsValidName(string? name)
        => name is { Length: 16 } &&
           name.All(c => c is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>名前から PNG 実体のパス。無ければ null。</summary>
    public static string? PathOf(string? name)
    {
        // Null or empty input resolves to nothing rather than throwing.
        if (string.IsNullOrEmpty(name)) return null;

        // フルパスならそのまま存在確認だけする。
        if (Path.IsPathRooted(name))
            return File.Exists(name) ? name : null;

        // A name that is not 16 lowercase hex digits never reaches Path.Combine, so only a
        // directory directly under Root or a pack item is looked up.
        if (!IsValidName(name)) return null;

        // The user's own store wins over a pack item with the same key.
        var p = Path.Combine(Root, name, FileName);
        if (File.Exists(p)) return p;

        // system 側に無ければ、有効なパックにある同名ディレクトリを探す。
        foreach (var dir in Presentation.PresPack.ActivePrivateItems(Kind))
            if (Path.GetFileName(dir) == name && File.Exists(Path.Combine(dir, FileName)))
                return Path.Combine(dir, FileName);

        return null;
    }

    /// <summary>名前から自分のパターンのディレクトリ。無ければ null。</summary>
    public static string? DirOf(string? name)
    {
        // Unlike PathOf, a rooted path is rejected here, because IsValidName runs first.
        if (!IsValidName(name)) return null;

        var d = Path.Combine(Root, name!);
        // Falls back to PathOf, which can return a pack directory instead of one under Root.
        if (!File.Exists(Path.Combine(d, FileName)))
        {
            var p = PathOf(name);
            return p == null ? null : Path.GetDirectoryName(p);
        }

        return d;
    }

    /// <summary>
    /// サムネ (<c>thumb.png</c>) のパス。無ければ <c>pattern.png</c> から中心正方形を縮小して起こす。
    /// 失敗したら null。
    /// </summary>
    public static string? ThumbOf(string? name)
    {
        // Works for pack items too, so the thumbnail is written next to whichever pattern.png was
        // found.
        var png = PathOf(name);
        if (png == null) return null;

        var thumb = Path.Combine(Path.GetDirectoryName(png)!, ThumbName);
        if (File.Exists(thumb)) return thumb;

        try
        {
            byte[] px; int w, h;
            // Loaded as Rgba32 so px is straight RGBA, row-major, 4 bytes per pixel, the layout
            // MakeThumb expects.
            using (var img = SixLabors.ImageSharp.Image.Load<SixLabors.ImageSharp.PixelFormats.Rgba32>(png))
            {
                w = img.Width; h = img.Height;
                px = new byte[w * h * 4];
                img.CopyPixelDataTo(px);
            }
            // Written to a .tmp file and then moved, so a reader never sees a half-written
            // thumb.png; overwrite covers another caller having created it meanwhile.
            var tmp = thumb + ".tmp";
            var (tp, tw, th) = MakeThumb(px, w, h);
            WritePng(tp, tw, th, tmp);
            File.Move(tmp, thumb, overwrite: true);
            return thumb;
        }
        catch
        {
            return null;   // サムネは所詮プレビュー。無くても先へ行ける。
        }
    }

    /// <summary>登録順の新しい順に最大 <paramref name="max"/> 件の名前。</summary>
    public static IReadOnlyList<string> List(int max = 12)
    {
        // Before the first import the root does not exist, so the list is empty.
        if (!Directory.Exists(Root)) return Array.Empty<string>();
        // Newest pattern.png write time first, with ties ordered by key for a stable result;
        // Import touches the write time on re-import, which moves that key to the front. A max of
        // zero or less yields an empty list.
        return Directory.EnumerateDirectories(Root)
            .Select(d => (name: Path.GetFileName(d), png: Path.Combine(d, FileName)))
            .Where(x => IsValidName(x.name) && File.Exists(x.png))
            .OrderByDescending(x => File.GetLastWriteTimeUtc(x.png))   // 登録順の正本
            .ThenBy(x => x.name, StringComparer.Ordinal)
            .Take(max).Select(x => x.name).ToList();
    }

    /// <summary>ディレクトリごと捨てる。</summary>
    public static bool Delete(string? name)
    {
        // Only directories under Root are removed; a pack item with the same key returns false.
        if (!IsValidName(name)) return false;
        var d = Path.Combine(Root, name!);
        if (!Directory.Exists(d)) return false;
        Directory.Delete(d, recursive: true);

        // 同名を上げ直したときに旧画像の割付表を参照しないよう、捨てた画像の割付表を一斉に外す。
        NorroRia.Pattern.Fabric.FabricTiles.ForgetImage(Path.Combine(d, FileName));
        return true;
    }

    // ──────────────────────────── 取り込み ────────────────────────────

    /// <summary>画像ファイルを取り込んで自分のパターンとして保存する。</summary>
    public static Task<Result> ImportAsync(string source)
        => Task.Run(() =>
        {
            // スレッドプール上で ImageIO/CoreGraphics を呼ぶので autorelease プールを張る。
            using var pool = new Foundation.NSAutoreleasePool();
            // Exceptions from decoding or writing surface as a faulted Task.
            return Import(source);
        });

    private static Result Import(string source)
    {
        // decodeMs covers DecodeApple only; writeMs covers the alpha scan, hashing and file
        // writes.
        var sw = Stopwatch.StartNew();

        var (raw, w, h, srcW, srcH, note) = Decode(source);
        var decodeMs = sw.Elapsed.TotalMilliseconds;
        sw.Restart();

        var alpha = false;
        // Checks only the alpha bytes (index 3, 7, 11, …) and stops at the first one below 255.
        for (var i = 3; i < raw.Length; i += 4) if (raw[i] < 0xFF) { alpha = true; break; }

        // 内容固定キー。同じ画素でも寸法が違えば別物なので大きさも混ぜる。
        using var hasher = System.Security.Cryptography.IncrementalHash.CreateHash(
            System.Security.Cryptography.HashAlgorithmName.SHA256);
        // Width and height are hashed before the pixels, so a 2×8 and a 4×4 image with identical
        // bytes get different keys.
        hasher.AppendData(BitConverter.GetBytes(w));
        hasher.AppendData(BitConverter.GetBytes(h));
        hasher.AppendData(raw);
        // The key is the first 16 hex digits of the SHA-256, lowercased so that it passes
        // IsValidName.
        var name = Convert.ToHexString(hasher.GetHashAndReset())[..16].ToLowerInvariant();

        var dir = Path.Combine(Root, name);
        var png = Path.Combine(dir, FileName);
        // An existing key is not rewritten; only its write time is refreshed, and Result.Existed
        // reports true.
        var existed = File.Exists(png);

        if (!existed)
        {
            Directory.CreateDirectory(dir);

            // Same .tmp-then-move order as ThumbOf, so pattern.png is either complete or absent.
            var tmp = png + ".tmp";
            WritePng(raw, w, h, tmp);
            File.Move(tmp, png, overwrite: true);

            // サムネは失敗しても本体は残す (後で ThumbOf が再生成する)。
            try
            {
                // The thumbnail is written directly; any failure is swallowed and ThumbOf rebuilds
                // it on demand.
                var (t, tw, th) = MakeThumb(raw, w, h);
                WritePng(t, tw, th, Path.Combine(dir, ThumbName));
            }
            catch
            {
            }
        }
        else
        {
            // 同じ画素を再び入れたら「新しい順」の先頭へ上げる。
            File.SetLastWriteTimeUtc(png, DateTime.UtcNow);
        }

        var writeMs = sw.Elapsed.TotalMilliseconds;

        // Bytes is the size of pattern.png on disk, including when the key already existed.
        return new Result(name, png, w, h, srcW, srcH, alpha, existed, decodeMs, writeMs,
            new FileInfo(png).Length, note);
    }

    /// <summary>取り込み画像をデコードし、向きを直して長辺 <see cref="MaxLongSide"/> 以下の straight RGBA にする。</summary>
    private static (byte[] raw, int w, int h, int srcW, int srcH, string note) Decode(string source)
        => DecodeApple(source);

    /// <summary>長辺が <see cref="MaxLongSide"/> を超えるときだけ面積平均で縮める。</summary>
    private static (byte[] px, int w, int h) Shrink(byte[] px, int w, int h)
    {
        var longSide = Math.Max(w, h);
        if (longSide <= MaxLongSide) return (px, w, h);

        var scale = (double)MaxLongSide / longSide;
        var rw = Math.Max(1, (int)Math.Round(w * scale));
        var rh = Math.Max(1, (int)Math.Round(h * scale));
        return (AreaDownscale(px, w, h, 0, 0, w, h, rw, rh), rw, rh);
    }

    /// <summary>
    /// ImageIO + CoreGraphics でデコードし、premultiplied のまま縮小してから EXIF の向きを当て、
    /// 最後に straight alpha へ戻す。
    /// </summary>
    private static unsafe (byte[] raw, int w, int h, int srcW, int srcH, string note) DecodeApple(string source)
    {
        using var url = Foundation.NSUrl.FromFilename(source);
        using var src = ImageIO.CGImageSource.FromUrl(url,
            new ImageIO.CGImageOptions { ShouldCache = false })
            ?? throw new IOException($"画像を開けない: {Path.GetFileName(source)}");

        // Missing orientation defaults to top-left, which Orient's default arm treats as
        // unchanged.
        var orientation = (int)(src.GetProperties(0, null)?.Orientation ?? CoreImage.CIImageOrientation.TopLeft);

        using var full = src.CreateImage(0, new ImageIO.CGImageOptions { ShouldCache = false })
            ?? throw new IOException($"画像を読めない: {Path.GetFileName(source)}");

        var srcW = (int)full.Width;
        var srcH = (int)full.Height;

        // 全面を premultiplied RGBA8 へ描いてから縮小する。
        var px = (byte*)System.Runtime.InteropServices.NativeMemory.AllocZeroed((nuint)srcW * (nuint)srcH * 4);
        // The zeroed native buffer holds the full-size frame as premultiplied R,G,B,A bytes;
        // uncovered areas stay fully transparent.
        using (var cs = CoreGraphics.CGColorSpace.CreateSrgb())
        using (var ctx = new CoreGraphics.CGBitmapContext((IntPtr)px, srcW, srcH, 8,
            srcW * 4, cs, CoreGraphics.CGBitmapFlags.PremultipliedLast | CoreGraphics.CGBitmapFlags.ByteOrder32Big))
        {
            ctx.DrawImage(new CoreGraphics.CGRect(0, 0, srcW, srcH), full);
        }

        // Capped at 1 so small pictures are never enlarged. Example: 3000×2000 gives scale 0.3413,
        // tw 1024 and th round(682.67) = 683.
        var scale = Math.Min(1d, (double)MaxLongSide / Math.Max(srcW, srcH));
        var tw = Math.Max(1, (int)Math.Round(srcW * scale));
        var th = Math.Max(1, (int)Math.Round(srcH * scale));

        // 向き 5〜8 は縦横が入れ替わる。
        var rot = orientation >= 5;
        var srcSmallW = tw;
        var srcSmallH = th;
        // For orientations 5–8 the output swaps axes, so the 1024×683 example becomes 683×1024.
        var outW = rot ? th : tw;
        var outH = rot ? tw : th;

        // smallPx stays in the stored orientation; outPx is in display orientation.
        var smallPx = new byte[srcSmallW * srcSmallH * 4];
        var outPx = new byte[outW * outH * 4];

        try
        {
            fixed (byte* d = smallPx)
                Downscale(px, srcW, srcH, d, srcSmallW, srcSmallH);
        }
        finally
        {
            // The native full-size buffer is freed even if Downscale throws.
            System.Runtime.InteropServices.NativeMemory.Free(px);
        }

        Orient(smallPx, srcSmallW, srcSmallH, outPx, outW, outH, orientation);

        // premultiplied を straight alpha に戻して PNG へ出す。完全透明は色を 0 に揃える。
        for (var i = 0; i < outPx.Length; i += 4)
        {
            var a = outPx[i + 3];
            // Fully transparent pixels get zero color; opaque ones need no conversion.
            if (a == 0) { outPx[i] = outPx[i + 1] = outPx[i + 2] = 0; continue; }
            if (a == 255) continue;
            // Un-premultiplies with rounding. Example: a = 128 and stored 64 give (16320 + 64) /
            // 128 = 128. Min clamps cases where an averaged channel exceeds its alpha.
            outPx[i] = (byte)Math.Min(255, (outPx[i] * 255 + a / 2) / a);
            outPx[i + 1] = (byte)Math.Min(255, (outPx[i + 1] * 255 + a / 2) / a);
            outPx[i + 2] = (byte)Math.Min(255, (outPx[i + 2] * 255 + a / 2) / a);
        }

        return (outPx, outW, outH, srcW, srcH,
            $"ImageIO {src.TypeIdentifier} {srcW}×{srcH} 向き{orientation}");
    }

    /// <summary>面積平均で rw×rh へ縮小する (4 チャンネルを素直に平均する)。</summary>
    private static unsafe void Downscale(byte* src, int w, int h, byte* dst, int rw, int rh)
    {
        // At equal size the frame is copied unchanged.
        if (rw == w && rh == h)
        {
            Buffer.MemoryCopy(src, dst, (long)w * h * 4, (long)w * h * 4);
            return;
        }
        IntPtr sp = (IntPtr)src, dp = (IntPtr)dst;

        // Each output row is computed independently and writes only its own slice of dst.
        System.Threading.Tasks.Parallel.For(0, rh, oy =>
        {
            var s = (byte*)sp;
            // Output row oy averages source rows [oy·h/rh, (oy+1)·h/rh), at least one row.
            // Example: h = 3000 and rh = 1024 give rows 0–1 for oy 0 and rows 2–4 for oy 1.
            var yLo = (int)((long)oy * h / rh);
            var yHi = Math.Max(yLo + 1, (int)((long)(oy + 1) * h / rh));
            var d = (byte*)(dp + (IntPtr)((long)oy * rw * 4));

            for (var ox = 0; ox < rw; ox++)
            {
                var xLo = (int)((long)ox * w / rw);
                var xHi = Math.Max(xLo + 1, (int)((long)(ox + 1) * w / rw));

                // All four channels are averaged plainly; this is correct here only because the
                // input is premultiplied.
                uint r = 0, g = 0, bb = 0, a = 0;
                var n = 0;
                for (var y = yLo; y < yHi; y++)
                {
                    var p = s + (((long)y * w + xLo) * 4);
                    for (var x = xLo; x < xHi; x++, p += 4)
                    {
                        r += p[0]; g += p[1]; bb += p[2]; a += p[3];
                        n++;
                    }
                }

                d[ox * 4] = (byte)((r + n / 2) / n);
                d[ox * 4 + 1] = (byte)((g + n / 2) / n);
                d[ox * 4 + 2] = (byte)((bb + n / 2) / n);
                d[ox * 4 + 3] = (byte)((a + n / 2) / n);
            }
        });
    }

    /// <summary>回転・ミラー（= EXIF Orientation の値 1〜8）。</summary>
    private static void Orient(byte[] src, int rw, int rh, byte[] dst, int tw, int th, int orientation)
    {
        // Reinterpreting as uint moves each pixel as one 4-byte unit.
        var sw = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, uint>(src);
        var dw = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, uint>(dst.AsSpan());

        for (var oy = 0; oy < th; oy++)
            for (var ox = 0; ox < tw; ox++)
            {
                // Maps each output pixel back to its source pixel; for 5–8, oy picks the source
                // column because the axes swap. Example: orientation 6 with a 4×3 source maps
                // output (0,0) to source (0,2).
                var (sx, sy) = orientation switch
                {
                    2 => (rw - 1 - ox, oy),
                    3 => (rw - 1 - ox, rh - 1 - oy),
                    4 => (ox, rh - 1 - oy),
                    5 => (oy, ox),
                    6 => (oy, rh - 1 - ox),
                    7 => (rw - 1 - oy, rh - 1 - ox),
                    8 => (rw - 1 - oy, ox),
                    _ => (ox, oy),
                };
                dw[oy * tw + ox] = sw[sy * rw + sx];
            }
    }

    /// <summary>中心正方形を <see cref="ThumbSide"/> 以下へ縮小する。</summary>
    private static (byte[] px, int w, int h) MakeThumb(byte[] px, int w, int h)
    {
        // Crops the centered square. Example: 1024×683 gives side 683, offset x 170, output
        // 160×160; a 100×80 image gives an 80×80 output without enlarging.
        var side = Math.Min(w, h);
        var outSide = Math.Min(ThumbSide, side);
        return (AreaDownscale(px, w, h, (w - side) / 2, (h - side) / 2, side, side, outSide, outSide), outSide, outSide);
    }

    /// <summary>指定矩形を面積平均で rw×rh へ。入出力は straight RGBA で、色はアルファで重み付けする。</summary>
    internal static byte[] AreaDownscale(byte[] src, int w, int h, int x0, int y0, int cw, int ch, int rw, int rh)
    {
        var dst = new byte[rw * rh * 4];

        System.Threading.Tasks.Parallel.For(0, rh, oy =>
        {
            // Ranges are offset by the crop origin; the y < h and x < w guards keep reads inside
            // the image.
            var yLo = y0 + (int)((long)oy * ch / rh);
            var yHi = y0 + Math.Max((int)((long)oy * ch / rh) + 1, (int)((long)(oy + 1) * ch / rh));

            for (var ox = 0; ox < rw; ox++)
            {
                var xLo = x0 + (int)((long)ox * cw / rw);
                var xHi = x0 + Math.Max((int)((long)ox * cw / rw) + 1, (int)((long)(ox + 1) * cw / rw));

                long r = 0, g = 0, bb = 0, a = 0;
                var n = 0;
                for (var y = yLo; y < yHi && y < h; y++)
                {
                    var i = ((y * w) + xLo) * 4;
                    for (var x = xLo; x < xHi && x < w; x++, i += 4)
                    {
                        // Color is weighted by alpha so that transparent pixels add no color,
                        // while alpha itself is a plain mean.
                        var aa = src[i + 3];
                        r += src[i] * aa; g += src[i + 1] * aa; bb += src[i + 2] * aa; a += aa; n++;
                    }
                }

                var o = (oy * rw + ox) * 4;
                // An all-transparent cell becomes fully zero, which also avoids dividing by zero.
                if (n == 0 || a == 0) { dst[o] = dst[o + 1] = dst[o + 2] = dst[o + 3] = 0; continue; }

                // Example: (255,0,0,255) and (0,0,255,0) give red 255·255/255 = 255, blue 0, alpha
                // (255 + 1) / 2 = 128.
                dst[o] = (byte)((r + a / 2) / a);
                dst[o + 1] = (byte)((g + a / 2) / a);
                dst[o + 2] = (byte)((bb + a / 2) / a);
                dst[o + 3] = (byte)((a + n / 2) / n);
            }
        });

        return dst;
    }

    /// <summary>straight alpha の RGBA8 を sRGB の PNG へ書く。</summary>
    private static unsafe void WritePng(byte[] rgba, int w, int h, string path)
    {
        // The array stays pinned until the destination is closed, so the pointer given to the
        // provider remains valid through encoding.
        fixed (byte* p = rgba)
        {
            using var cs = CoreGraphics.CGColorSpace.CreateSrgb()!;
            using var prov = new CoreGraphics.CGDataProvider((IntPtr)p, rgba.Length, false)!;
            using var img = new CoreGraphics.CGImage(w, h, 8, 32, w * 4, cs,
                CoreGraphics.CGBitmapFlags.Last | CoreGraphics.CGBitmapFlags.ByteOrder32Big,
                prov, null, false, CoreGraphics.CGColorRenderingIntent.Default)!;

            // "public.png" is the PNG type identifier; Close returning false is turned into an
            // IOException.
            using var dest = ImageIO.CGImageDestination.Create(Foundation.NSUrl.FromFilename(path), "public.png", 1)
                ?? throw new IOException("PNG を書けない");
            dest.AddImage(img);
            if (!dest.Close()) throw new IOException("PNG を書き終えられない");
        }
    }

    /// <summary>取り込みの結果。</summary>
    public sealed record Result(
        string Name, string Path, int Width, int Height,
        int SourceWidth, int SourceHeight, bool HasAlpha, bool Existed, double DecodeMs, double WriteMs, long Bytes, string Note);
}
