/*
 * Bake copies the face texture's RGBA bytes once and uses the ring's centroid as its inward
 * reference. It averages SampleAt over every ring point to get a base skin tone. Each output
 * column is mapped to a point interpolated along the closed ring, and each row reads colour
 * further inward and is smooth-stepped toward the base tone. The top row's colours give the
 * seam-unevenness figure returned with the texture and summary.
 */
using System.Numerics;

using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace NorroRia;

/// <summary>
/// 顔のテクスチャから、襟へおろす肌の色の地図（帯の形のテクスチャ）を焼く仕事。
/// </summary>
public static class HeadCollarTextureBaker
{
    public sealed record Options(
        // どれだけの幅を平均して、その位置の肌の色を決めるか（1024px 幅を基準にしたピクセル）。
        // テクスチャの幅に合わせて拡縮する。
        float SampleRadius = 6f,

        // どれだけ内側から読み始めるか（UV の単位）。
        float SampleInsetUv = 0.02f,

        // 内向きに読む奥行（cm）。下の行ほど深く読む。
        float GrainDepthCm = 4f,

        // 1cm あたりの UV。
        float UvPerCm = 0.048f
    );

    public sealed record Result(
        /// <summary>焼いた肌色の地図。</summary>
        Image<Rgba32> Texture,

        /// <summary>輪に沿ってとれた平均の肌色。取れないときは既定の肌色。</summary>
        Vector3 BaseSkin,

        /// <summary>継ぎ目の行（輪に接する行）の色のばらつき。</summary>
        float ColourSpreadAlongRing,

        /// <summary>記録への報告文</summary>
        string Summary
    );

    /// <summary>
    /// 輪の線（頭の横断面の輪の UV の列）に沿って、内側の肌の色を取って焼く。
    /// </summary>
    /// <param name="faceTexture">顔のテクスチャ。</param>
    /// <param name="ringUv">輪の線の点の、UV（0〜1。左上が原点）。輪に沿った順。</param>
    /// <param name="width">焼く地図の幅。輪の周りの分。</param>
    /// <param name="height">焼く地図の高さ。輪から内へ読む深さの分。</param>
    public static Result Bake(Image<Rgba32> faceTexture, IReadOnlyList<Vector2> ringUv, int width, int height, Options options)
    {
        // At least three ring points are required; shorter lists are rejected before any pixel
        // work.
        if (ringUv.Count < 3)
            throw new ArgumentException($"輪の点が少なすぎる（{ringUv.Count}）。");

        int size = faceTexture.Width;
        var pixels = new byte[size * faceTexture.Height * 4];
        // The buffer holds width×height×4 bytes in RGBA order, which SampleAt indexes directly
        // with the texture's width as row stride.
        faceTexture.CopyPixelDataTo(pixels);

        // 内向きを決める参照：輪の重心。
        var centroid = Vector2.Zero;
        foreach (var point in ringUv) centroid += point;
        centroid /= ringUv.Count;

        // 平均をとる半径（ピクセル）。
        int r = Math.Max(1, (int)MathF.Round(options.SampleRadius * size / 1024f));

        // 素の肌色。輪の各点でとった色を平均する。
        var baseSkin = Vector3.Zero;
        int baseCount = 0;
        foreach (var point in ringUv)
        {
            var color = SampleAt(pixels, size, faceTexture.Height, point, r);
            if (color is not Vector3 sample) continue;

            baseSkin += sample;
            baseCount++;
        }
        // Ring points whose whole window is transparent or off-image add nothing; if every point
        // fails, a fixed fallback tone is used.
        baseSkin = baseCount == 0 ? new Vector3(200f, 152f, 122f) : baseSkin / baseCount;

        var baked = new byte[width * height * 4];
        var spread = new List<Vector3>();

        for (int u = 0; u < width; u++)
        {
            // その列が輪のどこに当たるか。列は、輪を 1 周（width 列）に広げた順。
            float along = (u + 0.5f) / width * ringUv.Count;
            int a = (int)MathF.Floor(along) % ringUv.Count;
            int b = (a + 1) % ringUv.Count;
            var frac = along - MathF.Floor(along);

            var onRing = Vector2.Lerp(ringUv[a], ringUv[b], frac);
            var inward = Vector2.Normalize(centroid - onRing);
            // A ring point lying on the centroid normalises to NaN; a zero direction then makes
            // every row of that column sample the ring point itself.
            if (!float.IsFinite(inward.X) || !float.IsFinite(inward.Y)) inward = Vector2.Zero;

            for (int v = 0; v < height; v++)
            {
                // 上ほど輪寄り。端（v=0）が輪
                float t = (v + 0.5f) / height;   // 0=輪、1=下端
                // With the defaults, depth grows from 0.02 UV near the seam toward 0.02 + 4×0.048
                // = 0.212 UV at the bottom row.
                float depth = options.SampleInsetUv + t * options.GrainDepthCm * options.UvPerCm;
                var from = onRing + inward * depth;
                var color = SampleAt(pixels, size, faceTexture.Height, from, r);

                var grain = color ?? baseSkin;

                // Only the seam row feeds the spread measure.
                if (v == 0) spread.Add(grain);

                // 下の行ほど素の肌色へ寄せる。
                float blend = t * t * (3f - 2f * t);
                var pixel = Vector3.Lerp(grain, baseSkin, blend);
                int i = (v * width + u) * 4;
                baked[i] = (byte)Math.Clamp(MathF.Round(pixel.X), 0f, 255f);
                baked[i + 1] = (byte)Math.Clamp(MathF.Round(pixel.Y), 0f, 255f);
                baked[i + 2] = (byte)Math.Clamp(MathF.Round(pixel.Z), 0f, 255f);
                baked[i + 3] = 255;
            }
        }

        // 継ぎ目の行の色がどれだけ散らばっているか（標準偏差）。
        float spreadValue = 0f;
        if (spread.Count > 0)
        {
            var mean = Vector3.Zero;
            foreach (var point in spread) mean += point;
            mean /= spread.Count;
            double variance = 0;
            // Spread is the root-mean-square RGB distance from the seam row's mean colour, in
            // 0–255 channel units.
            foreach (var point in spread) variance += (point - mean).LengthSquared();
            spreadValue = (float)Math.Sqrt(variance / spread.Count);
        }

        var image = SixLabors.ImageSharp.Image.LoadPixelData<Rgba32>(baked, width, height);
        var summary = $"襟の地図: {width}×{height}、輪の {ringUv.Count} 点に沿って内側 {options.GrainDepthCm:F0}cm を写した" +
                      $"（素の肌色 RGB({baseSkin.X:F0},{baseSkin.Y:F0},{baseSkin.Z:F0})、" +
                      $"継ぎ目の行の色のばらつき {spreadValue:F1}）";

        return new Result(image, baseSkin, spreadValue, summary);
    }

    /// <summary>
    /// UV の点の周りの 2r+1 ピクセルの範囲で、透明でないピクセルの平均。そのようなピクセルが無いときは null を返す。
    /// </summary>
    private static Vector3? SampleAt(byte[] pixels, int width, int height, Vector2 uv, int radius)
    {
        int cx = (int)MathF.Round(uv.X * width);
        // The window may extend past the image edges; those pixels are clipped in the loop below.
        int cy = (int)MathF.Round(uv.Y * height);

        double sr = 0, sg = 0, sb = 0;
        int count = 0;

        for (int y = cy - radius; y <= cy + radius; y++)
        {
            for (int x = cx - radius; x <= cx + radius; x++)
            {
                if (x < 0 || y < 0 || x >= width || y >= height) continue;

                int i = (y * width + x) * 4;
                // Skipping alpha-0 pixels keeps transparent background from pulling the average
                // toward its stored colour.
                if (pixels[i + 3] == 0) continue;          // 透明なピクセルは入れない

                sr += pixels[i];
                sg += pixels[i + 1];
                sb += pixels[i + 2];
                count++;
            }
        }

        // Returning null lets callers substitute their own fallback, such as the base skin tone.
        if (count == 0) return null;

        return new Vector3((float)(sr / count), (float)(sg / count), (float)(sb / count));
    }
}
