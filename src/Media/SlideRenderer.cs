/*
 * Renders one slide source, either a raster image or a PDF page, into a fixed-size RGBA canvas
 * filled with a background colour. It caches the result as an uncompressed TGA with a
 * clamp-addressing .xml beside it. Render sizes the canvas with CanvasSize and hashes a cache key,
 * returning early on a hit. On a miss it fills the canvas, fits the source into it, composites
 * with Blit and then calls WriteTga. SaveAsPng reads those TGA files back and depends on the exact
 * header and pixel layout that WriteTga produces.
 */
using System.Diagnostics;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using NorroRia.Motion;
using NorroRia.Utilities;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using SK = SixLabors.ImageSharp;

// 置き場のスライドを 1 枚の画像にする。
//
// 画像も PDF も同じ行き着き先に向ける。描いた 1 枚を一度 TGA に書き出し、
// 隣に clamp の指定を書いた .xml を置く。
//
// 大きさは作業する画面の縦横比に合わせて張る。長辺を 1920 に取るので比が保たれて歪まない。
// 3840×1080 のように横にのびた画面なら 1920×540 に収まる。
namespace NorroRia.Media;

public static class SlideRenderer
{
    public const int LongSide = 1920;
    const int Version = 1;   // 上げれば既存のキャッシュは丸ごと作り直しになる

    public static string CacheDir => Path.Combine(Microsoft.Maui.Storage.FileSystem.CacheDirectory,
                                                  "slides");

    /// <summary>作業する画面の縦横比（幅÷高さ）から、絵を描くキャンバスの大きさを決める。</summary>
    public static (int W, int H) CanvasSize(float aspect)
    {
        // Clamping bounds the short side: aspect 10 gives 1920×192 and aspect 0.1 gives 192×1920,
        // and Math.Max keeps that side at least 1.
        aspect = Math.Clamp(aspect, 0.1f, 10f);
        // A 16:9 screen (aspect 1.778) gives 1920×1080, and a 0.5 portrait screen gives 960×1920.
        return aspect >= 1 ? (LongSide, Math.Max(1, (int)Math.Round(LongSide / aspect)))
                           : (Math.Max(1, (int)Math.Round(LongSide * aspect)), LongSide);
    }

    /// <summary>
    /// 1 枚ぶんを描いて TGA に書く。同じファイル・同じページ・同じ大きさ・同じ地色なら作り直さない。
    /// ファイルの更新時刻と長さも鍵に入れるので、書き換えた絵を古いものと取り違えない。
    /// </summary>
    public static Rendered Render(string sceneDir, ScenePlayer.SlideCue cue, float screenAspect,
                                  StageSet.Rgb back, IPdfPageRenderer? pdf, bool force = false)
    {
        var sw = Stopwatch.StartNew();
        var src = Path.Combine(sceneDir, cue.File);
        var info = new FileInfo(src);
        var (cw, ch) = CanvasSize(screenAspect);

        // 版と、絵そのものを変える値だけを鍵にする。
        var key = string.Create(CultureInfo.InvariantCulture,
            $"v{Version}|{info.FullName}|{info.LastWriteTimeUtc.Ticks}|{info.Length}|{cue.Page ?? 0}|{cw}x{ch}" +
            $"|{back.R:0.###},{back.G:0.###},{back.B:0.###}");
        // Only the first 16 hex digits of the SHA-1 are kept, and the file name also carries the
        // slide's base name and page.
        var digest = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(key))).Substring(0, 16).ToLowerInvariant();

        Directory.CreateDirectory(CacheDir);
        var tga = Path.Combine(CacheDir,
            $"{Path.GetFileNameWithoutExtension(cue.File)}_{cue.Page ?? 0}_{digest}.tga");
        // A hit needs both files, and the .xml is written after the TGA, so a TGA left without its
        // .xml is rendered again; force always re-renders, and hits report the source size as 0×0.
        if (!force && File.Exists(tga) && File.Exists(Path.ChangeExtension(tga, ".xml")))
            return new Rendered(tga, cw, ch, sw.Elapsed.TotalMilliseconds, Cached: true, 0, 0, "置き場");

        var bg = ToByte(back.R); var bgG = ToByte(back.G); var bgB = ToByte(back.B);
        // Every pixel starts as the background colour with alpha 255, and Blit only writes RGB, so
        // the output is always fully opaque.
        var canvas = new byte[cw * ch * 4];
        for (var i = 0; i < canvas.Length; i += 4) { canvas[i] = bg; canvas[i + 1] = bgG; canvas[i + 2] = bgB; canvas[i + 3] = 255; }

        int sw0, sh0;
        string via;
        if (cue.IsPdf)
        {
            if (pdf is null) throw new NotSupportedException("この OS では PDF を描けない");
            // 目安の枠を渡す。
            var pg = pdf.RenderPage(src, cue.Page ?? 1, cw, ch);
            // If the page raster comes back larger than the canvas, Blit centres it and crops the
            // overflow.
            Blit(canvas, cw, ch, pg.Rgba, pg.W, pg.H);
            sw0 = pg.PageW; sh0 = pg.PageH; via = pdf.Name;
        }
        else
        {
            using var img = SK.Image.Load<Rgba32>(src);
            // Orienting first means the reported source size and the fit below use the upright
            // dimensions.
            img.Mutate(x => x.AutoOrient());
            sw0 = img.Width; sh0 = img.Height;
            // キャンバスへ Lanczos3 で収める。縦横比はそのまま
            var scale = Math.Min(cw / (double)img.Width, ch / (double)img.Height);
            var tw = Math.Max(1, (int)Math.Round(img.Width * scale));
            var th = Math.Max(1, (int)Math.Round(img.Height * scale));
            if (tw != img.Width || th != img.Height) img.Mutate(x => x.Resize(tw, th, KnownResamplers.Lanczos3));
            var buf = new byte[tw * th * 4];
            img.CopyPixelDataTo(buf);
            Blit(canvas, cw, ch, buf, tw, th);
            via = "ImageSharp";
        }

        WriteTga(tga, canvas, cw, ch);
        return new Rendered(tga, cw, ch, sw.Elapsed.TotalMilliseconds, Cached: false, sw0, sh0, via);
    }

    /// <summary>
    /// Channel values outside 0..1 clamp to 0 or 255, and 0.5 rounds to 128.
    /// </summary>
    static byte ToByte(float v) => (byte)Math.Clamp((int)Math.Round(v * 255), 0, 255);

    /// <summary>中央に置き、はみ出した所は切る。半透明の所は地色と混ぜる。</summary>
    static void Blit(byte[] canvas, int cw, int ch, byte[] rgba, int w, int h)
    {
        // Offsets go negative when the source is larger than the canvas, and those rows and
        // columns are skipped rather than wrapped.
        var ox = (cw - w) / 2; var oy = (ch - h) / 2;
        for (var y = 0; y < h; y++)
        {
            var cy = oy + y; if (cy < 0 || cy >= ch) continue;
            for (var x = 0; x < w; x++)
            {
                var cx = ox + x; if (cx < 0 || cx >= cw) continue;
                var si = (y * w + x) * 4; var di = (cy * cw + cx) * 4;
                // Fully transparent pixels leave the canvas untouched; partial alpha blends with
                // +127 for rounding, so a = 128 with source 255 over 0 gives (32640 + 127) / 255 =
                // 128.
                var a = rgba[si + 3];
                if (a == 255) { canvas[di] = rgba[si]; canvas[di + 1] = rgba[si + 1]; canvas[di + 2] = rgba[si + 2]; }
                else if (a > 0)
                    for (var k = 0; k < 3; k++)
                        canvas[di + k] = (byte)((rgba[si + k] * a + canvas[di + k] * (255 - a) + 127) / 255);
            }
        }
    }

    /// <summary>
    /// 18 byte のヘッダに 32 bit の画素を続けた TGA を書き、隣に clamp の指定を書いた .xml を置く。
    /// </summary>
    static void WriteTga(string path, byte[] rgba, int w, int h)
    {
        // RGBA を TGA の BGRA へ。行は上から（記述子 40 = 上が原点・8 bit のアルファ）。
        var data = new byte[18 + w * h * 4];
        // Image type 2 is uncompressed true-colour, and width and height are stored as 16-bit
        // little-endian, so each side must stay under 65536.
        data[2] = 2; data[12] = (byte)(w & 0xFF); data[13] = (byte)(w >> 8);
        data[14] = (byte)(h & 0xFF); data[15] = (byte)(h >> 8); data[16] = 32; data[17] = 40;
        for (int s = 0, d = 18; s < w * h * 4; s += 4, d += 4)
        {
            data[d] = rgba[s + 2]; data[d + 1] = rgba[s + 1]; data[d + 2] = rgba[s];
            data[d + 3] = rgba[s + 3];
        }
        // The TGA is written under a temporary .part name and only then committed to its final
        // path.
        var part = AtomicFile.TempPath(path, ".part");
        File.WriteAllBytes(part, data); AtomicFile.Commit(part, path);
        File.WriteAllText(Path.ChangeExtension(path, ".xml"),
            "<texture>\n    <address coord=\"u\" mode=\"clamp\" />\n    <address coord=\"v\" mode=\"clamp\" />\n</texture>\n");
    }

    /// <summary>キャッシュした TGA を書き出し用に PNG へ。</summary>
    public static void SaveAsPng(string tga, string png)
    {
        var bytes = File.ReadAllBytes(tga);
        // This assumes the 18-byte header and top-origin BGRA layout written by WriteTga, so other
        // TGA files would be misread.
        var w = bytes[12] | (bytes[13] << 8); var h = bytes[14] | (bytes[15] << 8);
        var rgba = new byte[w * h * 4];
        for (int s = 18, d = 0; d < rgba.Length; s += 4, d += 4)
        { rgba[d] = bytes[s + 2]; rgba[d + 1] = bytes[s + 1]; rgba[d + 2] = bytes[s]; rgba[d + 3] = bytes[s + 3]; }
        using var img = SK.Image.LoadPixelData<Rgba32>(rgba, w, h);
        img.SaveAsPng(png);
    }

    public sealed record Rendered(string TgaPath, int W, int H, double Ms, bool Cached,
                                  int SourceW, int SourceH, string Via);
}
