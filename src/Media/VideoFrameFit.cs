/*
 * Turns a still RGBA image into one video frame. RotationFromTransform snaps a transform's angle
 * to the nearest quarter turn, and Rotate puts the pixels upright; for example, (a, b) = (0, −1)
 * gives 270. Rect finds the aspect-fit area inside the frame and Fill paints the background. The
 * image is then scaled to the rect size and Blit copies it into place. Scaling uses the
 * fixed-point Scaler unless UseImageSharp selects ResizeImageSharp. All buffers are tightly packed
 * at 4 bytes per pixel, in R, G, B, A order, with no row padding.
 */
using System.Runtime.InteropServices;
using SixLabors.ImageSharp.Processing;

namespace NorroRia.Media;

/// <summary>静止画→1 フレーム分の RGBA（スケーラー）。
/// （<c>ATOI_EXPORT_SCALER=imagesharp</c> で ImageSharp 経路に戻せる）。
///   - 回転（90/180/270）は画素の並び替えだけなので先にやる。</summary>
public static class VideoFrameFit
{
    /// <summary>元の画像（sw×sh）を dw×dh に AspectFit したときの矩形を算出する。</summary>
    public static (int X, int Y, int W, int H) Rect(int sw, int sh, int dw, int dh)
    {
        // Example: 1920×1080 into 1080×1920 gives scale 0.5625, so w = 1080 and h = round(607.5) =
        // 608, for the rect (0, 656, 1080, 608). The clamps keep each side between 1 pixel and the
        // frame size.
        var scale = Math.Min((double)dw / sw, (double)dh / sh);
        var w = Math.Clamp((int)Math.Round(sw * scale), 1, dw);
        var h = Math.Clamp((int)Math.Round(sh * scale), 1, dh);
        return ((dw - w) / 2, (dh - h) / 2, w, h);
    }

    public static void Fill(Span<byte> rgba, byte r, byte g, byte b)
    {
        // Packing R into the low byte makes the little-endian uint store the bytes as R, G, B,
        // 255. Trailing bytes past a multiple of 4 are not touched by the cast span.
        var px = (uint)r | ((uint)g << 8) | ((uint)b << 16) | 0xFF000000u; // RGBA が LE で並ぶ
        MemoryMarshal.Cast<byte, uint>(rgba).Fill(px);
    }

    // --------------- スケール ---------------

    /// <summary>返り値: ATOI_EXPORT_SCALER=imagesharp のとき true。</summary>
    public static bool UseImageSharp =>
        System.Environment.GetEnvironmentVariable("ATOI_EXPORT_SCALER") == "imagesharp";

    /// <summary>ImageSharp（Triangle）で fw×fh に拡縮する。</summary>
    public static void ResizeImageSharp(byte[] src, int sw, int sh, byte[] dst, int fw, int fh)
    {
        // Equal sizes skip the library and copy the bytes straight across. dst must hold at least
        // fw*fh*4 bytes.
        if (sw == fw && sh == fh) { Buffer.BlockCopy(src, 0, dst, 0, fw * fh * 4); return; }
        // WrapMemory treats the first sw*sh*4 bytes of src as the image, in place. Stretch does
        // not keep the aspect ratio, so fw×fh should already match the image's proportions, as
        // Rect's W and H do.
        using var img = SixLabors.ImageSharp.Image.WrapMemory<SixLabors.ImageSharp.PixelFormats.Rgba32>(src.AsMemory(0, sw * sh * 4), sw, sh);
        using var resized = img.Clone(c => c.Resize(new SixLabors.ImageSharp.Processing.ResizeOptions
        {
            Size = new SixLabors.ImageSharp.Size(fw, fh),
            Mode = SixLabors.ImageSharp.Processing.ResizeMode.Stretch,
            Sampler = SixLabors.ImageSharp.Processing.KnownResamplers.Triangle,
        }));
        resized.CopyPixelDataTo(dst.AsSpan(0, fw * fh * 4));
    }

    /// <summary>拡縮済みの画像を、フレーム内の矩形へ行ごとにコピーする。</summary>
    public static void Blit(byte[] fitted, (int X, int Y, int W, int H) rect, byte[] dst, int dw)
    {
        // fitted is read as rect.W pixels per row and written at rect.X, rect.Y into a frame dw
        // pixels wide. The rect must lie inside the frame, which Rect guarantees.
        var row = rect.W * 4;
        for (var y = 0; y < rect.H; y++)
            Buffer.BlockCopy(fitted, y * row, dst, ((rect.Y + y) * dw + rect.X) * 4, row);
    }

    // --------------- 回転 ---------------

    /// <summary>RGBA を 90° 単位で回転する。</summary>
    public static void Rotate(byte[] src, int sw, int sh, int rot, byte[] dst)
    {
        // Both spans cover sw*sh pixels; for 90 and 270 the output is sh wide and sw tall. At 90,
        // source pixel (x, y) lands at row x, column sh−1−y, so the top-left corner moves to the
        // top-right: a clockwise turn.
        var s = MemoryMarshal.Cast<byte, uint>(src.AsSpan(0, sw * sh * 4)); // RGBA 1 画素
        var d = MemoryMarshal.Cast<byte, uint>(dst.AsSpan(0, sw * sh * 4));
        switch (rot)
        {
            case 90: for (var y = 0; y < sh; y++) for (var x = 0; x < sw; x++) d[x * sh + (sh - 1 - y)] = s[y * sw + x]; break;
            case 180: for (var y = 0; y < sh; y++) for (var x = 0; x < sw; x++) d[(sh - 1 - y) * sw + (sw - 1 - x)] = s[y * sw + x]; break;
            case 270: for (var y = 0; y < sh; y++) for (var x = 0; x < sw; x++) d[(sw - 1 - x) * sh + y] = s[y * sw + x]; break;
            // Any other angle, including 0, copies the pixels unchanged.
            default: s.CopyTo(d); break;
        }
    }

    /// <summary>変形行列の (a, b) から回転角を求める。
    /// 返り値は 90° 刻みに丸めた [0,360)
    /// </summary>
    public static int RotationFromTransform(double a, double b) =>
        ((int)Math.Round(Math.Atan2(b, a) * 180 / Math.PI / 90) * 90 % 360 + 360) % 360;

    // --------------- 固定小数点のスケーラー ---------------

    /// <summary>
    /// Triangle（バイリニア相当）のスケーラー。縮小時は広がりを縮小率に合わせる。
    /// アルファは常に 255 で出す。
    /// </summary>
    public sealed class Scaler
    {
        /// <summary>
        /// Weights are fixed point with 14 fractional bits, so One = 16384 stands for 1.0.
        /// </summary>
        private const int Bits = 14;
        private const int One = 1 << Bits;
        private const int Half = One >> 1;

        private readonly int _sw, _sh, _fw, _fh;
        private readonly int _tx, _ty;
        /// <summary>
        /// These are flat tables of source index and weight, with _tx entries per output column.
        /// _yi and _yw hold the same per output row, with _ty entries.
        /// </summary>
        private readonly int[] _xi, _xw;   // 列ごとのタップ（T 本ずつ）
        private readonly int[] _yi, _yw;
        /// <summary>
        /// The same _tmp is used by every Resize call, so two calls running at once on one instance
        /// would overwrite each other's intermediate rows.
        /// </summary>
        private readonly byte[] _tmp;      // 横だけ通したフレーム（高さは sh のまま）

        public Scaler(int sw, int sh, int fw, int fh)
        {
            _sw = sw;
            _sh = sh;
            _fw = fw;
            _fh = fh;
            (_xi, _xw, _tx) = Kernel(sw, fw);
            (_yi, _yw, _ty) = Kernel(sh, fh);
            // _tmp is fw × sh, because the horizontal pass changes only the width.
            _tmp = new byte[fw * sh * 4];
        }

        /// <summary>
        /// 出力 1 画素ごとのタップ（ソース位置と重み）を求める。
        /// ソースを越えたタップは端に寄せ、重みの合計は One にそろえる。
        /// </summary>
        private static (int[] Idx, int[] W, int Taps) Kernel(int src, int dst)
        {
            // Example: src 2, dst 4 gives scale 0.5, fp 1 and three candidate taps. Shrinking 1920
            // to 1080 gives fp ≈ 1.78 and spanFp 5, which widens the triangle so every source
            // pixel contributes.
            var scale = (double)src / dst;          // > 1 が縮小
            var fp = Math.Max(1.0, scale);          // カーネルの広がり
            var spanFp = (int)Math.Ceiling(fp * 2) + 1;

            var rows = new List<(int Idx, int W)>[dst];
            var maxTaps = 1;
            var w = new double[spanFp];
            for (var d = 0; d < dst; d++)
            {
                // Half-pixel alignment maps output pixel centres onto source pixel centres. In the
                // 2→4 case, d = 1 gives center 0.25 and first 0, so sources 0, 1 and 2 get weights
                // 0.75, 0.25 and 0.
                var center = (d + .5) * scale - .5;   // halfpixel
                var first = (int)Math.Floor(center - fp) + 1;

                var sum = 0.0;
                for (var i = 0; i < spanFp; i++)
                {
                    var v = Math.Max(0.0, 1 - Math.Abs(first + i - center) / fp);
                    w[i] = v;
                    sum += v;
                }

                var row = new List<(int Idx, int W)>();
                var total = 0;
                for (var i = 0; i < spanFp; i++)
                {
                    // Weights are scaled to sum to One, and a row that is all zero keeps only its
                    // first tap. For d = 1 above this gives 12288 and 4096, and the zero tap is
                    // dropped.
                    var q = sum > 0 ? (int)Math.Round(w[i] / sum * One) : (i == 0 ? One : 0);
                    if (q == 0) continue;
                    // Taps past either edge clamp to the edge pixel and merge with any entry
                    // already there. For d = 0 (center −0.25), the tap at −1 folds into source 0,
                    // leaving a single tap of 16384.
                    var s = Math.Clamp(first + i, 0, src - 1); // ソースの端に寄せる
                    var at = row.FindIndex(e => e.Idx == s);
                    if (at >= 0) row[at] = (s, row[at].W + q); else row.Add((s, q));
                    total += q;
                }

                // A row with no non-zero tap still gets one entry, so the padding step below can
                // read r[0].
                if (row.Count == 0) row.Add((Math.Clamp((int)Math.Round(center), 0, src - 1), 0));
                var peak = 0;
                for (var i = 1; i < row.Count; i++) if (row[i].W > row[peak].W) peak = i;
                // Rounding leftovers go to the heaviest tap so each row sums to exactly One, which
                // keeps a flat colour flat after scaling.
                row[peak] = (row[peak].Idx, row[peak].W + One - total);

                rows[d] = row;
                maxTaps = Math.Max(maxTaps, row.Count);
            }

            // 最大タップ数にそろえて平たい配列へ（足りない分は重み 0）
            var idx = new int[dst * maxTaps];
            var ws = new int[dst * maxTaps];
            for (var d = 0; d < dst; d++)
                for (var i = 0; i < maxTaps; i++)
                {
                    var r = rows[d];
                    // Short rows are padded with weight 0 at their first index, so every read in
                    // Resize stays inside the source.
                    idx[d * maxTaps + i] = i < r.Count ? r[i].Idx : r[0].Idx;
                    ws[d * maxTaps + i] = i < r.Count ? r[i].W : 0;
                }
            return (idx, ws, maxTaps);
        }

        public unsafe void Resize(byte[] src, byte[] dst)
        {
            // Only an equal-size copy carries the source alpha through; the scaling passes ignore
            // it and write 255.
            if (_sw == _fw && _sh == _fh) { Buffer.BlockCopy(src, 0, dst, 0, _fw * _fh * 4); return; }

            var (sw, fw, tx, ty) = (_sw, _fw, _tx, _ty);
            var (xi, xw, yi, yw) = (_xi, _xw, _yi, _yw);
            var tmp = _tmp;

            // 横（T 本）: ソース 1 行ずつ。
            Parallel.For(0, _sh, y =>
            {
                // Each source row is independent of the others, so rows run in parallel. The
                // arrays are pinned inside each iteration.
                fixed (byte* inP = src, outP = tmp)
                fixed (int* xiP = xi, xwP = xw)
                {
                    var ip = inP + (long)y * sw * 4;
                    var op = outP + (long)y * fw * 4;
                    for (var x = 0; x < fw; x++)
                    {
                        // The sums start at Half, so the shift by Bits rounds to the nearest value
                        // instead of truncating.
                        int r = Half, g = Half, b = Half;
                        var ti = xiP + x * tx;
                        var ki = xwP + x * tx;
                        for (var t = 0; t < tx; t++)
                        {
                            var wgt = ki[t];
                            var p = ip + ti[t] * 4;
                            r += p[0] * wgt; g += p[1] * wgt; b += p[2] * wgt;
                        }
                        var q = op + (long)x * 4;
                        q[0] = Clamp8(r >> Bits);
                        q[1] = Clamp8(g >> Bits);
                        q[2] = Clamp8(b >> Bits);
                        q[3] = 255;
                    }
                }
            });

            // 縦（T 本）: 出力 1 行ずつ。
            var rowBytes = fw * 4;
            // Parallel.For returns only after every row of tmp is filled, and each output row here
            // reads ty of those rows.
            Parallel.For(0, _fh, oy =>
            {
                fixed (byte* inP = tmp, outP = dst)
                fixed (int* yiP = yi, ywP = yw)
                {
                    var ti = yiP + oy * ty;
                    var ki = ywP + oy * ty;
                    var op = outP + (long)oy * rowBytes;
                    // Two taps, as in enlarging, take an unrolled path with the two source rows
                    // and weights loaded once.
                    if (ty == 2)
                    {
                        // 2 タップの場合の近道。
                        var l0 = inP + ti[0] * (long)rowBytes;
                        var l1 = inP + ti[1] * (long)rowBytes;
                        var k0 = ki[0];
                        var k1 = ki[1];
                        for (var i = 0; i < rowBytes; i += 4)
                        {
                            // + binds tighter than >>, so this is (sum + Half) >> Bits, the same
                            // rounding as the general loop.
                            op[i + 0] = Clamp8(l0[i + 0] * k0 + l1[i + 0] * k1 + Half >> Bits);
                            op[i + 1] = Clamp8(l0[i + 1] * k0 + l1[i + 1] * k1 + Half >> Bits);
                            op[i + 2] = Clamp8(l0[i + 2] * k0 + l1[i + 2] * k1 + Half >> Bits);
                            op[i + 3] = 255;
                        }
                        return;
                    }

                    for (var i = 0; i < rowBytes; i += 4)
                    {
                        int r = Half, g = Half, b = Half;
                        for (var t = 0; t < ty; t++)
                        {
                            var wgt = ki[t];
                            var p = inP + ti[t] * (long)rowBytes + i;
                            r += p[0] * wgt; g += p[1] * wgt; b += p[2] * wgt;
                        }
                        op[i + 0] = Clamp8(r >> Bits);
                        op[i + 1] = Clamp8(g >> Bits);
                        op[i + 2] = Clamp8(b >> Bits);
                        op[i + 3] = 255;
                    }
                }
            });
        }

        /// <summary>
        /// Clamps a rounded sum into the byte range 0..255.
        /// </summary>
        private static byte Clamp8(int v) => (byte)(v < 0 ? 0 : v > 255 ? 255 : v);
    }
}
