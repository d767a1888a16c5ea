/*
 * Channel folding for the recogniser and separator inputs: Mid averages the left and right
 * channels sample by sample into one mono channel at the same rate.
 */
namespace NorroRia.Audio;

/// <summary>認識と分離に渡す 1 チャンネルを作る。</summary>
public static class Resample16k
{
    /// <summary>左右の平均（中央）。長さは短い方に合わせる。</summary>
    public static float[] Mid(float[] l, float[] r)
    {
        var n = Math.Min(l.Length, r.Length);
        var m = new float[n];
        for (var i = 0; i < n; i++) m[i] = 0.5f * (l[i] + r[i]);
        return m;
    }
}
