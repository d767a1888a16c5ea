/*
 * Converts between sRGB and linear light with the piecewise sRGB curve. Linear values are rounded
 * back to the nearest byte using 255 midpoint thresholds and a 1024-entry table of starting
 * guesses.
 */
namespace NorroRia;

/// <summary>
/// sRGB と線形輝度の変換表。
/// </summary>
public static class SrgbTable
{
    /// <summary>byte→線形輝度。</summary>
    public static readonly float[] ByteToLinear = BuildByteToLinear();

    // byte k と k+1 の境目(k+0.5)の線形輝度。255個。
    private static readonly float[] s_threshold = BuildThresholds();
    // LinearToByte の初期値。sqrt(線形輝度)を1024段に分けた表。
    private const int GuessCount = 1024;
    /// <summary>
    /// This must stay below s_threshold, because static initializers run in textual order and
    /// BuildGuess reads s_threshold.
    /// </summary>
    private static readonly byte[] s_guess = BuildGuess();

    // sRGB(0..1)→線形。画面側で色の話をするときの標準。
    public static float SrgbToLinear(float c) =>
        c <= 0.04045f ? c / 12.92f : MathF.Pow((c + 0.055f) / 1.055f, 2.4f);

    public static float LinearToSrgb(float c) =>
        c <= 0.0031308f ? c * 12.92f : 1.055f * MathF.Pow(MathF.Max(c, 0f), 1f / 2.4f) - 0.055f;

    /// <summary>線形輝度→byte。</summary>
    public static byte LinearToByte(float linear)
    {
        if (linear <= s_threshold[0])   return 0;
        if (linear > s_threshold[254]) return 255;
        // The walk corrects the guess until s_threshold[k-1] < linear <= s_threshold[k]; for 0.25
        // the guess index is 511 and the walk ends at byte 137.
        int guess = (int)(MathF.Sqrt(linear) * 1023f);
        byte k = s_guess[Math.Clamp(guess, 0, GuessCount - 1)];
        while (k > 0 && linear <= s_threshold[k - 1]) k--;
        while (k < 255 && linear > s_threshold[k]) k++;
        return k;
    }

    private static float[] BuildByteToLinear()
    {
        var t = new float[256];
        for (int i = 0; i < 256; i++)
            t[i] = SrgbToLinear(i / 255f);
        return t;
    }

    private static float[] BuildThresholds()
    {
        var t = new float[255];
        for (int i = 0; i < 255; i++)
            t[i] = SrgbToLinear((i + 0.5f) / 255f);
        return t;
    }

    private static byte[] BuildGuess()
    {
        var guess = new byte[GuessCount];
        float[] threshold = s_threshold;
        for (int q = 0; q < GuessCount; q++)
        {
            // The square of q/1023 is the lowest linear value that falls into bucket q, and k
            // counts the thresholds that lie below it.
            float s = q / 1023f;
            float l = s * s;
            byte k = 0;
            while (k < 255 && l > threshold[k]) k++;
            guess[q] = k;
        }
        return guess;
    }
}
