/*
 * Fills the holes in a square image in place: a pixel is a hole where its weight is zero or below,
 * and holes take their values from coarser copies of the image. The first pass builds a pyramid by
 * halving the image again and again, each time taking the weighted average of every 2×2 block,
 * until it is one pixel. The second pass walks back up the pyramid from the coarsest level. At
 * each level it blends the bilinearly sampled coarser values into every pixel whose weight is
 * below 1.
 */
using System;
using System.Collections.Generic;

namespace NorroRia;

/// <summary>
/// UV画像の空洞（データがない画素）を、周辺のデータから埋める。<br/>
/// 各レベルを「有効」か「穴」かで追跡する push-pull 方式——
/// 画像を2分の1ずつに縮めながら <c>RGBを重みの合計で割る</c> 縮小と、
/// 1つ手前のレベルを <c>修正前の値と新しい値を重みで合成</c> しながら広げる。
/// 重みの累積で穴が有効になった値はそのままで、その輪郭の画素は周囲の値と滑らかにつながる。
/// </summary>
public static class PullPush
{
    /// <summary>
    /// 穴（<paramref name="weights"/> が0以下の画素）を周辺の値で埋める。
    /// </summary>
    /// <param name="values">色・座標などの値（<paramref name="size"/>×<paramref name="size"/>×<paramref name="channels"/> の配列。結果もここへ書き込まれる）</param>
    /// <param name="weights">重み（<paramref name="size"/>×<paramref name="size"/> の配列）</param>
    /// <param name="size">画像の辺（2のべき乗でなくてもよい）</param>
    /// <param name="channels">値の成分数（RGBなら3、座標なら3）</param>
    public static void Fill(float[] values, float[] weights, int size, int channels)
    {
        // The weights array holds one value per pixel, while values holds channels floats per
        // pixel in row-major order.
        if (values.Length != size * size * channels || weights.Length != size * size)
            throw new ArgumentException($"配列の長さが合わない（size={size}, channels={channels}）。");

        // push
        var values_ = new List<float[]> { values };
        // Level 0 is the caller's own arrays, so the pull pass writes the result straight into
        // values and weights.
        var weights_ = new List<float[]> { weights };
        var sizes = new List<int> { size };
        while (sizes[^1] > 1)
        {
            var s = sizes[^1];
            // The size rounds up when halved, so 5 becomes 3 and then 2 and then 1; a size of 0 or
            // 1 builds no coarser level and leaves the data unchanged.
            var s_ = (s + 1) / 2;
            var currentValues = values_[^1];
            var currentWeights = weights_[^1];
            var nValues = new float[s_ * s_ * channels];
            var nWeights = new float[s_ * s_];
            for (var y = 0; y < s; y++)
                for (var x = 0; x < s; x++)
                {
                    var i = y * s + x;
                    // Holes add nothing to the sums, so a coarse pixel covering only holes keeps
                    // weight 0.
                    if (currentWeights[i] <= 0) continue;
                    // Each 2×2 block feeds one coarse pixel; on an odd size the last row and
                    // column map alone, as with x=4 when s=5 going to column 2.
                    var j = y / 2 * s_ + x / 2;
                    nWeights[j] += currentWeights[i];
                    for (var c = 0; c < channels; c++)
                        nValues[j * channels + c] += currentValues[i * channels + c] * currentWeights[i];
                }
            for (var i = 0; i < nWeights.Length; i++)
            {
                if (nWeights[i] <= 0) continue;
                // Dividing turns the weighted sums into a weighted mean; zero-weight pixels stay 0
                // and are skipped to avoid dividing by zero.
                for (var c = 0; c < channels; c++) nValues[i * channels + c] /= nWeights[i];
                // The weight is capped at 1, so a block with weights 1, 1, 0 and 0 gets weight 1,
                // while a block holding a single 0.3 keeps 0.3.
                nWeights[i] = Math.Min(1, nWeights[i]);
            }
            values_.Add(nValues);
            weights_.Add(nWeights);
            sizes.Add(s_);
        }

        // pull
        for (var level = sizes.Count - 2; level >= 0; level--)
        {
            var s = sizes[level];
            var sLower = sizes[level + 1];
            var currentValues = values_[level];
            var currentWeights = weights_[level];
            var lowerValues = values_[level + 1];
            for (var y = 0; y < s; y++)
                for (var x = 0; x < s; x++)
                {
                    var i = y * s + x;
                    // Fully valid pixels keep their values; the coarser level was already filled
                    // in the previous step, so its samples hold no holes, except at the one-pixel
                    // top level, which stays 0 if every input weight was 0.
                    if (currentWeights[i] >= 1) continue;
                    // Maps the pixel centre onto the coarser grid, so x=3 gives 3.5/2−0.5 = 1.25,
                    // which means ix=1 and dx=0.25; at x=0 the value −0.25 is clamped to 0.
                    var tx = Math.Clamp((x + 0.5) / 2 - 0.5, 0, sLower - 1);
                    var ty = Math.Clamp((y + 0.5) / 2 - 0.5, 0, sLower - 1);
                    var ix = (int)tx;
                    var iy = (int)ty;
                    // On the last coarse row or column the neighbour is clamped to the same pixel,
                    // so the bilinear sample stays in bounds.
                    var ix1 = Math.Min(ix + 1, sLower - 1);
                    var iy1 = Math.Min(iy + 1, sLower - 1);
                    var dx = (float)(tx - ix);
                    var dy = (float)(ty - iy);
                    for (var c = 0; c < channels; c++)
                    {
                        var a11 = lowerValues[(iy * sLower + ix) * channels + c];
                        var a10 = lowerValues[(iy * sLower + ix1) * channels + c];
                        var a01 = lowerValues[(iy1 * sLower + ix) * channels + c];
                        var a00 = lowerValues[(iy1 * sLower + ix1) * channels + c];
                        var px = a11 * (1 - dx) + a10 * dx;
                        var py = a01 * (1 - dx) + a00 * dx;
                        var newValue = px * (1 - dy) + py * dy;
                        // A partly valid pixel keeps its share of its own value: weight 0.3 gives
                        // 0.3 × old + 0.7 × interpolated.
                        currentValues[i * channels + c] =
                            currentValues[i * channels + c] * Math.Max(0f, currentWeights[i]) +
                            newValue * (1 - Math.Max(0f, currentWeights[i]));
                    }
                    // Every pixel at this level now counts as valid, so the weights array passed
                    // by the caller ends up filled with 1s.
                    currentWeights[i] = 1;
                }
        }
    }
}
