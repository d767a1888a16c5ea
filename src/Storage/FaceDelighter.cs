/*
 * Takes the shading out of a baked front face texture so it can serve as albedo. Skin is the
 * face_oval region of the face region table minus the lips, eyes and brows, less any pixel that is
 * much darker than the median skin or far from its chroma (hair over the face). The lighting is
 * the skin luminance blurred with SigmaPixels (a masked blur, three box passes), and every pixel
 * is multiplied by median / lighting, clamped to GainMin..GainMax and softened by KeepShading.
 * With FillNonSkin the hair pixels inside the oval are blended into the median skin colour over a
 * FillFeatherPixels edge. Decision shows skin in red, filled pixels in green and feature holes in
 * blue.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace NorroRia.Storage;

/// <summary>正面の素体から陰影を抜いてアルベドにする。</summary>
public static class FaceDelighter
{
    /// <summary>作り方を変えたら上げる（作り置きの鍵に入る）。</summary>
    public const int Version = 1;

    /// <summary>肌に入れない穴（顔の部品）。</summary>
    static readonly string[] Holes = ["lips_outer", "eye_left", "eye_right", "brow_left", "brow_right"];

    /// <summary>
    /// SigmaPixels sets the lighting blur; GainMin and GainMax bound the correction; HairDarkRatio
    /// is the fraction of median luma below which a candidate counts as hair; HairChromaDistance is
    /// measured in (r, g) chromaticity; KeepShading 0 removes all shading and 1 keeps it.
    /// </summary>
    public sealed record Options(
        float SigmaPixels = 24f,
        float GainMin = 0.6f,
        float GainMax = 1.8f,
        bool FillNonSkin = true,
        float FillFeatherPixels = 6f,
        float HairDarkRatio = 0.45f,
        float HairChromaDistance = 0.12f,
        float KeepShading = 0f);

    /// <summary>
    /// GainLow and GainHigh cover oval pixels only, and are both 1 when the oval is empty.
    /// </summary>
    public sealed record Report(int SkinPixels, int FilledPixels, int HolePixels, float MedianLuma, float GainLow, float GainHigh)
    {
        public string Summary => $"肌 {SkinPixels} 画素・埋めた {FilledPixels}・穴 {HolePixels}・肌の明るさ {MedianLuma:0.000}・倍率 {GainLow:0.00}〜{GainHigh:0.00}";
    }

    public sealed record Result(Image<Rgba32> Texture, Image<Rgba32> Decision, Report Report);

    /// <summary>
    /// A plain 2.2 power, not the exact sRGB curve: 128 becomes about 0.22.
    /// </summary>
    static float ToLinear(byte c) => MathF.Pow(c / 255f, 2.2f);
    /// <summary>
    /// Values are clamped to 0..1 first, so a boosted channel saturates at 255.
    /// </summary>
    static byte ToSrgb(float v) => (byte)Math.Clamp(MathF.Round(MathF.Pow(Math.Clamp(v, 0f, 1f), 1f / 2.2f) * 255f), 0, 255);

    public static Result Delight(Image<Rgba32> source, FaceRegionTable table, Options? options = null)
    {
        var o = options ?? new Options();
        // Every per-pixel array below is indexed i = y * w + x, and lin holds three floats per
        // pixel.
        int w = source.Width, h = source.Height, n = w * h;
        var px = new Rgba32[n];
        source.CopyPixelDataTo(px);

        // 部位：楕円の中の肌の候補と、部品の穴
        bool hasOval = table.Regions.ContainsKey("face_oval");
        // Only the feature regions the table actually has are used as holes.
        var holes = Holes.Where(table.Regions.ContainsKey).ToArray();
        var inOval = new bool[n];
        var hole = new bool[n];
        var lin = new float[n * 3];
        var luma = new float[n];
        for (int y = 0; y < h; y++)
        {
            // Regions are tested at pixel centres in normalised u, v; with w = 512, x = 0 gives u
            // ≈ 0.00098.
            float v = (y + 0.5f) / h;
            for (int x = 0; x < w; x++)
            {
                int i = y * w + x;
                float u = (x + 0.5f) / w;
                // Transparent pixels are never candidates; without a face_oval region every opaque
                // pixel is.
                inOval[i] = px[i].A > 0 && (!hasOval || table.Contains("face_oval", u, v));
                // Holes are marked only inside the oval, so the hole count covers oval pixels
                // only.
                if (inOval[i]) foreach (var hn in holes) if (table.Contains(hn, u, v)) { hole[i] = true; break; }
                float r = ToLinear(px[i].R), g = ToLinear(px[i].G), b = ToLinear(px[i].B);
                lin[i * 3] = r; lin[i * 3 + 1] = g; lin[i * 3 + 2] = b;
                // Rec. 709 luma weights applied to the linear values.
                luma[i] = 0.2126f * r + 0.7152f * g + 0.0722f * b;
            }
        }

        // 肌の基準：候補の明るさと色味の中央
        var cand = Enumerable.Range(0, n).Where(i => inOval[i] && !hole[i]).ToArray();
        // Medians over the candidates (oval minus holes); with no candidates Median returns 0.5.
        float medL = Median(cand.Select(i => luma[i]));
        float medCr = Median(cand.Select(i => Chroma(lin, i).R));
        float medCg = Median(cand.Select(i => Chroma(lin, i).G));
        var skin = new float[n];
        var hair = new float[n];
        int skinCount = 0;
        foreach (var i in cand)
        {
            var (cr, cg) = Chroma(lin, i);
            // With medL 0.3 and the default ratio 0.45, a candidate darker than 0.135 counts as
            // hair.
            bool dark = luma[i] < o.HairDarkRatio * medL;
            bool off = MathF.Sqrt((cr - medCr) * (cr - medCr) + (cg - medCg) * (cg - medCg)) > o.HairChromaDistance;
            if (dark || off) hair[i] = 1f;
            else { skin[i] = 1f; skinCount++; }
        }

        // 光：肌だけでぼかした明るさ
        var lumSkin = new float[n];
        // Non-skin pixels contribute zero, so the blurred sum sees skin only.
        for (int i = 0; i < n; i++) lumSkin[i] = luma[i] * skin[i];
        var num = Blur(lumSkin, w, h, o.SigmaPixels);
        // Dividing blur(luma × skin) by blur(skin) gives the mean luma of nearby skin, unaffected
        // by hair, holes or pixels outside the oval.
        var den = Blur(skin, w, h, o.SigmaPixels);
        float keep = Math.Clamp(o.KeepShading, 0f, 1f);
        float gLow = float.MaxValue, gHigh = float.MinValue;
        var gain = new float[n];
        for (int i = 0; i < n; i++)
        {
            // Where almost no skin is near (den ≤ 0.001) the light is taken as medL, which gives a
            // gain of 1.
            float light = den[i] > 1e-3f ? num[i] / den[i] : medL;
            // With medL 0.3 and light 0.15 the ratio is 2.0, clamped to 1.8 by default.
            float gn = light > 1e-5f ? Math.Clamp(medL / light, o.GainMin, o.GainMax) : 1f;
            // KeepShading 0.5 takes the square root, so 1.8 becomes about 1.34.
            gn = MathF.Pow(gn, 1f - keep);
            gain[i] = gn;
            // Pixels outside the oval still get a gain but do not enter the reported range.
            if (inOval[i]) { gLow = Math.Min(gLow, gn); gHigh = Math.Max(gHigh, gn); }
        }
        if (gLow > gHigh) gLow = gHigh = 1f;

        // 髪の埋め：羽根の幅でぼかした重みで、肌の中央の色へ寄せる
        var fill = o.FillNonSkin ? Blur(hair, w, h, Math.Max(0.5f, o.FillFeatherPixels)) : new float[n];
        // The target colour is the median gain-corrected linear skin colour; with no skin pixels
        // each channel is 0.5.
        var medRgb = MedianRgb(lin, cand.Where(i => skin[i] > 0).ToArray(), gain);
        var outPx = new Rgba32[n];
        var dec = new Rgba32[n];
        int filled = 0, holeCount = 0;
        for (int i = 0; i < n; i++)
        {
            float r = lin[i * 3] * gain[i], g = lin[i * 3 + 1] * gain[i], b = lin[i * 3 + 2] * gain[i];
            // Taking the larger of fill and hair means a hair pixel (hair 1) is fully replaced
            // while nearby skin is only partly blended; holes and pixels outside the oval are
            // never filled.
            float f = inOval[i] && !hole[i] ? Math.Clamp(Math.Max(fill[i], hair[i]), 0f, 1f) * (o.FillNonSkin ? 1f : 0f) : 0f;
            if (f > 0f)
            {
                r += (medRgb.R - r) * f; g += (medRgb.G - g) * f; b += (medRgb.B - b) * f;
                // Only hair pixels are counted, not the feathered skin around them.
                if (hair[i] > 0) filled++;
            }
            if (hole[i]) holeCount++;
            // Alpha is copied unchanged.
            outPx[i] = new Rgba32(ToSrgb(r), ToSrgb(g), ToSrgb(b), px[i].A);
            dec[i] = new Rgba32((byte)(skin[i] * 255), (byte)(f * 255), (byte)(hole[i] ? 255 : 0), 255);
        }
        var report = new Report(skinCount, filled, holeCount, medL, gLow, gHigh);
        // New images are built from the arrays; source is not modified.
        return new Result(SixLabors.ImageSharp.Image.LoadPixelData<Rgba32>(outPx, w, h), SixLabors.ImageSharp.Image.LoadPixelData<Rgba32>(dec, w, h), report);
    }

    static (float R, float G) Chroma(float[] lin, int i)
    {
        float s = lin[i * 3] + lin[i * 3 + 1] + lin[i * 3 + 2];
        // A black pixel gets neutral chroma (1/3, 1/3) instead of dividing by zero.
        return s > 1e-6f ? (lin[i * 3] / s, lin[i * 3 + 1] / s) : (1f / 3, 1f / 3);
    }

    static float Median(IEnumerable<float> values)
    {
        var a = values.ToArray();
        if (a.Length == 0) return 0.5f;
        Array.Sort(a);
        // An even count averages the two middle values.
        return a.Length % 2 == 1 ? a[a.Length / 2] : 0.5f * (a[a.Length / 2 - 1] + a[a.Length / 2]);
    }

    static (float R, float G, float B) MedianRgb(float[] lin, int[] idx, float[] gain) =>
        (Median(idx.Select(i => lin[i * 3] * gain[i])), Median(idx.Select(i => lin[i * 3 + 1] * gain[i])),
         Median(idx.Select(i => lin[i * 3 + 2] * gain[i])));

    /// <summary>ガウスに近いぼかし（箱を横・縦に 3 回）。</summary>
    static float[] Blur(float[] src, int w, int h, float sigma)
    {
        // Box radius from sigma: sigma 24 gives (√2305 − 1) / 2 ≈ 23.51, which rounds to 24, a
        // 49-pixel box; sigma 6 gives about 5.52, so 6. The radius is never below 1.
        int r = Math.Max(1, (int)MathF.Round((MathF.Sqrt(4f * sigma * sigma + 1f) - 1f) / 2f));
        // The input is cloned so the masks passed in stay unchanged; a and tmp swap roles on each
        // horizontal and vertical pass.
        var a = (float[])src.Clone();
        var tmp = new float[a.Length];
        for (int pass = 0; pass < 3; pass++)
        {
            BoxH(a, tmp, w, h, r);
            BoxV(tmp, a, w, h, r);
        }
        return a;
    }

    static void BoxH(float[] s, float[] d, int w, int h, int r)
    {
        for (int y = 0; y < h; y++)
        {
            int row = y * w;
            float acc = 0;
            // Seeds the window centred on x = 0; indices past the edge repeat the border pixel.
            for (int x = -r; x <= r; x++) acc += s[row + Math.Clamp(x, 0, w - 1)];
            for (int x = 0; x < w; x++)
            {
                d[row + x] = acc / (2 * r + 1);
                // Sliding sum: add the pixel entering on the right and drop the one leaving on the
                // left, so each row costs O(w) whatever the radius.
                acc += s[row + Math.Min(x + r + 1, w - 1)] - s[row + Math.Max(x - r, 0)];
            }
        }
    }

    static void BoxV(float[] s, float[] d, int w, int h, int r)
    {
        for (int x = 0; x < w; x++)
        {
            float acc = 0;
            // Same as BoxH along a column, with the top and bottom pixels repeated past the edges.
            for (int y = -r; y <= r; y++) acc += s[Math.Clamp(y, 0, h - 1) * w + x];
            for (int y = 0; y < h; y++)
            {
                d[y * w + x] = acc / (2 * r + 1);
                acc += s[Math.Min(y + r + 1, h - 1) * w + x] - s[Math.Max(y - r, 0) * w + x];
            }
        }
    }
}
