/*
 * Ring smoothness of a draped skirt grid, for the convergence report. The particles are laid out
 * ring by ring (columns per ring). For each ring the distance of every column point from the
 * vertical ring axis is compared with its moving average over a few neighbours around the ring;
 * the peak-to-peak of that difference is the ring's waviness, and the number of sign changes of
 * the difference, halved, is the rough count of waves.
 */
using NorroRia.Pattern;

namespace NorroRia.Pages;

public partial class ClothingDesignPage
{
    /// <summary>リング1本の波打ち：p-p（m）とおおよその波の数。</summary>
    internal readonly record struct RingSmoothnessStat(int Ring, double DevRangeM, int ApproxWaves);

    internal static class RingSmoothness
    {
        /// <summary>
        /// points はリングごとに columns 個ずつ並ぶ（Z が上、m）。axisX・axisY はリングの中心軸。
        /// window は半径を均す近傍の数（前後を含む）。
        /// </summary>
        internal static RingSmoothnessStat[] MeasureAll(Vec3[] points, int rings, int columns, double axisX, double axisY, int window)
        {
            var stats = new RingSmoothnessStat[Math.Max(0, rings)];
            if (columns <= 0) return stats;
            int half = Math.Max(0, window / 2);
            var radius = new double[columns];
            var dev = new double[columns];
            for (int r = 0; r < rings; r++)
            {
                for (int c = 0; c < columns; c++)
                {
                    var p = points[r * columns + c];
                    radius[c] = Math.Sqrt((p.X - axisX) * (p.X - axisX) + (p.Y - axisY) * (p.Y - axisY));
                }
                double min = double.MaxValue, max = double.MinValue;
                for (int c = 0; c < columns; c++)
                {
                    // リングは閉じているので、近傍は回り込んで取る
                    double sum = 0;
                    for (int k = -half; k <= half; k++)
                        sum += radius[((c + k) % columns + columns) % columns];
                    dev[c] = radius[c] - sum / (2 * half + 1);
                    min = Math.Min(min, dev[c]);
                    max = Math.Max(max, dev[c]);
                }
                int signChanges = 0;
                for (int c = 0; c < columns; c++)
                {
                    double a = dev[c], b = dev[(c + 1) % columns];
                    if ((a < 0 && b >= 0) || (a >= 0 && b < 0)) signChanges++;
                }
                stats[r] = new RingSmoothnessStat(r, max - min, signChanges / 2);
            }
            return stats;
        }
    }
}
