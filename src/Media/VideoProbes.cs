/*
 * Holds two export helpers: a settable hook that measures a video's length, and a logo watermark
 * blended onto every exported frame. Platform code assigns VideoProbes.Factory, and DurationAsync
 * forwards to it. When Factory is unset, DurationAsync throws at the call itself rather than
 * through the returned task. Watermark.CreateAsync builds the logo once for a frame size and fixes
 * its top-right position. It loads the packaged PNG, or draws text in a built-in 5×7 font if that
 * fails. Apply then blends those same pixels into each RGBA frame of that size.
 */
using SixLabors.ImageSharp.Processing;

namespace NorroRia.Media;

/// <summary>動画の長さを測る処理の差し込み口。プラットフォームごとに <see cref="Factory"/> を設定する。</summary>
public static class VideoProbes
{
    /// <summary>未設定のときの例外メッセージ。</summary>
    public const string NotYet = "この OS では動画の長さを測れない";

    /// <summary>動画の長さ（秒）を返す処理。</summary>
    public static Func<string, Task<double>>? Factory { get; set; }

    /// <summary>動画の長さ（秒）。</summary>
    public static Task<double> DurationAsync(string path) =>
        Factory is { } f ? f(path) : throw new PlatformNotSupportedException(NotYet);
}

/// <summary>
///   書き出す動画の上に重ねるロゴ（透かし）。
///   アセットの watermark.png を使い、読めなければ文字で描く。
/// </summary>
public sealed class Watermark
{
    /// <summary>
    /// Logo size in pixels; _rgba holds _w*_h unpremultiplied RGBA pixels.
    /// </summary>
    private readonly int _w, _h;
    private readonly byte[] _rgba;
    private readonly int _x, _y;
    /// <summary>
    /// Multiplies the logo's own alpha in Apply, so 0.6 lets at most 60% of the logo colour
    /// through.
    /// </summary>
    private readonly float _opacity;

    /// <summary>透かしの大きさ（画素）。</summary>
    public int Width => _w;
    public int Height => _h;
    public (int X, int Y) Position => (_x, _y);

    /// <summary>透かしの出所（アセット名か文字）。</summary>
    public string Source { get; }

    /// <summary>アセットが無いときに描く文字。</summary>
    public const string TextLogo = "PocketActor";

    /// <summary>
    /// Only CreateAsync builds instances, so pixels and position stay fixed for the frame size they
    /// were made for.
    /// </summary>
    private Watermark(byte[] rgba, int w, int h, int x, int y, float opacity, string source)
    {
        _rgba = rgba; _w = w; _h = h; _x = x; _y = y; _opacity = opacity; Source = source;
    }

    /// <summary>
    ///   フレームの幅に対する比率で大きさを決め、右上に置く。
    ///   縦長のフレームでは上の余白を広く取る。
    /// </summary>
    public static async Task<Watermark> CreateAsync(int frameWidth, int frameHeight, double widthRatio = 0.15, float opacity = .6f)
    {
        // The logo width is a share of the frame width, but at least 16 px; e.g. 1080 × 0.15 =
        // 162.
        var targetW = Math.Max(16, (int)Math.Round(frameWidth * widthRatio));
        byte[]? rgba = null;
        int w = 0, h = 0;
        string source;
        try
        {
            // Any failure here, from a missing asset to an image that cannot be decoded, drops to
            // the text path, so asset problems never escape CreateAsync.
            await using var s = await FileSystem.OpenAppPackageFileAsync("watermark.png");
            using var img = await SixLabors.ImageSharp.Image.LoadAsync<SixLabors.ImageSharp.PixelFormats.Rgba32>(s);
            // The height keeps the image's aspect ratio at the new width and never drops below 1.
            var targetH = Math.Max(1, (int)Math.Round(img.Height * (double)targetW / img.Width));
            img.Mutate(c => c.Resize(targetW, targetH));
            (w, h) = (img.Width, img.Height);
            rgba = new byte[w * h * 4];
            img.CopyPixelDataTo(rgba);
            source = "watermark.png";
        }
        catch
        {
            // アセットが無ければ文字で描く。
            (rgba, w, h) = RenderText(TextLogo, targetW);
            source = "文字（仮）";
        }

        // Margins are fractions of the frame size. Example: a 1080×1920 portrait frame with a 162
        // px logo gives x = round(1080 × 0.95) − 162 = 864 and y = round(1920 × 0.155) = 298.
        var portrait = frameHeight > frameWidth;
        const double marginRight = .05;
        var marginTop = portrait ? .155 : .05;
        var x = (int)Math.Round(frameWidth * (1 - marginRight)) - w;
        var y = (int)Math.Round(frameHeight * marginTop);
        // Positions clamp to 0 when the logo is wider than the space left of the right margin.
        return new Watermark(rgba, w, h, Math.Max(0, x), Math.Max(0, y), opacity, source);
    }

    /// <summary>1 フレームに重ねる。RGB を dst = dst + (fg − dst)·(A·opacity) で合成する。</summary>
    public void Apply(Span<byte> frame, int frameWidth, int frameHeight)
    {
        // frame must be RGBA, frameWidth pixels wide. Logo pixels outside the frame are skipped
        // one at a time, so partial overlap is allowed.
        for (var wy = 0; wy < _h; wy++)
        {
            var fy = _y + wy;
            if (fy < 0 || fy >= frameHeight) continue;
            var srcRow = wy * _w * 4;
            var dstRow = (fy * frameWidth + _x) * 4;
            for (var wx = 0; wx < _w; wx++)
            {
                var fx = _x + wx;
                if (fx < 0 || fx >= frameWidth) continue;
                var si = srcRow + wx * 4;
                var di = dstRow + wx * 4;
                // The effective alpha is the logo alpha times opacity. Fully transparent logo
                // pixels are skipped, and the frame's alpha byte is never changed.
                var a = _rgba[si + 3] / 255f * _opacity;
                if (a <= 0) continue;
                // The cast truncates. Example: frame 0, logo 255, alpha 255 and opacity 0.6 give 0
                // + 255 × 0.6 = 153.
                frame[di + 0] = (byte)(frame[di + 0] + (_rgba[si + 0] - frame[di + 0]) * a);
                frame[di + 1] = (byte)(frame[di + 1] + (_rgba[si + 1] - frame[di + 1]) * a);
                frame[di + 2] = (byte)(frame[di + 2] + (_rgba[si + 2] - frame[di + 2]) * a);
            }
        }
    }

    // --------------- 文字描画 ---------------

    /// <summary>
    /// 5×7 のビットマップ文字を、黒い影 + 白で描く。端末フォントに依存しない。
    /// </summary>
    private static (byte[] Rgba, int W, int H) RenderText(string text, int targetWidth)
    {
        const int Gw = 5, Gh = 7;
        // cell is the pixel size of one font dot. The text takes 5 cells per character, 1 cell
        // between characters and a 1-cell border on each side. Example: 11 characters at
        // targetWidth 162 give 162 / 67 = 2, so the image is 134 × 18.
        var cell = Math.Max(1, targetWidth / (Gw * text.Length + (text.Length - 1) + 2));
        var border = cell;
        var w = Gw * text.Length * cell + (text.Length - 1) * cell + border * 2;
        var h = Gh * cell + border * 2;
        var rgba = new byte[w * h * 4];

        // 影（半透明の黒）→ 本体（白）
        void Put(int x, int y, byte r, byte g, byte b, byte a)
        {
            if (x < 0 || y < 0 || x >= w || y >= h) return;
            var i = (y * w + x) * 4;
            // Opaque writes always land. A translucent write never replaces a pixel that is at
            // least as opaque.
            if (rgba[i + 3] >= a && a < 255) return;
            rgba[i + 0] = r; rgba[i + 1] = g; rgba[i + 2] = b; rgba[i + 3] = a;
        }

        // Each shadow dot sits down and right of its dot by a third of a cell, at least 1 px.
        var off = Math.Max(1, cell / 3);
        // Pass 0 draws every shadow and pass 1 then draws the white body over them, so no shadow
        // covers a neighbouring character.
        for (var pass = 0; pass < 2; pass++)
            for (var ch = 0; ch < text.Length; ch++)
            {
                // Looks up the exact character, then its upper-case form. A character missing from
                // Glyphs leaves its cell empty.
                if (!Glyphs.TryGetValue(text[ch], out var g)
                    && !Glyphs.TryGetValue(char.ToUpperInvariant(text[ch]), out g)) continue;
                for (var row = 0; row < Gh; row++)
                    for (var col = 0; col < Gw; col++)
                    {
                        // Each glyph is 7 strings of 5 characters, where '#' marks a lit dot.
                        if (g[row][col] != '#') continue;
                        // Characters advance by Gw + 1 cells, matching the one-cell gap counted in
                        // the width.
                        var cx = border + (ch * (Gw + 1) + col) * cell;
                        var cy = border + row * cell;
                        for (var dy = 0; dy < cell; dy++)
                            for (var dx = 0; dx < cell; dx++)
                            {
                                if (pass == 0) Put(cx + dx + off, cy + dy + off, 0, 0, 0, 160);
                                else Put(cx + dx, cy + dy, 255, 255, 255, 255);
                            }
                    }
            }

        return (rgba, w, h);
    }

    // 5×7 字形
    private static readonly Dictionary<char, string[]> Glyphs = new()
    {
        ['A'] = [".###.", "#...#", "#...#", "#####", "#...#", "#...#", "#...#"],
        ['T'] = ["#####", "..#..", "..#..", "..#..", "..#..", "..#..", "..#.."],
        ['O'] = [".###.", "#...#", "#...#", "#...#", "#...#", "#...#", ".###."],
        ['I'] = ["#####", "..#..", "..#..", "..#..", "..#..", "..#..", "#####"],
        ['S'] = [".####", "#....", "#....", ".###.", "....#", "....#", "####."],
        ['U'] = ["#...#", "#...#", "#...#", "#...#", "#...#", "#...#", ".###."],
        ['D'] = ["####.", "#...#", "#...#", "#...#", "#...#", "#...#", "####."],
        ['P'] = ["####.", "#...#", "#...#", "####.", "#....", "#....", "#...."],
        ['o'] = [".....", ".....", ".###.", "#...#", "#...#", "#...#", ".###."],
        ['c'] = [".....", ".....", ".###.", "#....", "#....", "#...#", ".###."],
        ['k'] = ["#....", "#....", "#..#.", "#.#..", "##...", "#.#..", "#..#."],
        ['e'] = [".....", ".....", ".###.", "#...#", "#####", "#....", ".###."],
        ['t'] = [".#...", ".#...", "####.", ".#...", ".#...", ".#..#", "..##."],
        ['r'] = [".....", ".....", "#.##.", "##..#", "#....", "#....", "#...."],
        [' '] = [".....", ".....", ".....", ".....", ".....", ".....", "....."],
    };
}
