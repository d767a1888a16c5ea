/*
 * Builds one pose prior for a whole video from its per-frame world landmarks. Frames without world
 * data are filled by interpolation, every coordinate is smoothed over time, and the median axis
 * from the midpoint of landmarks 23–24 to the midpoint of 11–12 is rotated onto +Z. That rotation
 * comes from RotBetween and is applied to all 33 landmarks in every frame. The axis's angle from
 * +Z is returned as TiltDeg.
 */

namespace NorroRia.Motion.VideoFit;

/// <summary>
/// 世界の姿勢の土台。土台になる関節（肩・腰）だけから軸を作り、その軸を上へ向ける回転を全関節に渡す。
/// </summary>
public static class WorldPrior
{
    /// <summary>
    /// 動画全体から 1 つ作る。world の無いコマは補間し、sigma でならし、
    /// cutDeg を超えて肩か腰の向きが跳ぶところではならしを切る。
    /// </summary>
    public static (VfPrior Prior, double TiltDeg) Build(VfVideo video, double sigma = 1.5, double cutDeg = 0.0)
    {
        int n = video.Frames.Count;
        var world = new double[n, 33, 3];
        var have = new List<int>();
        for (int i = 0; i < n; i++)
        {
            // A frame counts only if it has both an image and world landmarks. The source Y and Z
            // are swapped with Y negated, so source -Y becomes the new +Z.
            var wp = video.Frames[i].Image != null ? video.Frames[i].World : null;
            if (wp == null) continue;
            have.Add(i);
            for (int j = 0; j < 33; j++)
            {
                world[i, j, 0] = wp[j][0];
                world[i, j, 1] = wp[j][2];
                world[i, j, 2] = -wp[j][1];
            }
        }
        if (have.Count == 0) throw new InvalidOperationException("world のあるコマが無い");

        var gaps = new double[have.Count];
        for (int i = 0; i < have.Count; i++) gaps[i] = have[i];
        var gv = new double[have.Count];
        for (int j = 0; j < 33; j++) for (int k = 0; k < 3; k++)
        {
            for (int i = 0; i < have.Count; i++) gv[i] = world[have[i], j, k];
            // Every frame, including those that already have data, is rewritten by VfMath.Interp
            // at its own index over the usable frames' indices and values, one coordinate at a
            // time.
            for (int i = 0; i < n; i++) world[i, j, k] = VfMath.Interp(i, gaps, gv);
        }

        var cut = new int[n];
        if (cutDeg > 0)
        {
            // For each pair, the horizontal (X, new Y) direction is compared between consecutive
            // frames. A cosine below cos(cutDeg) marks a jump; for example, cutDeg 30 gives a
            // threshold near 0.866. Vectors shorter than 1e-9 never trigger a jump.
            double cos = VfDetMath.Cos(cutDeg * Math.PI / 180);
            for (int i = 1; i < n; i++)
            {
                bool jump = false;
                foreach (var (p, q) in new[] { (11, 12), (23, 24) })
                {
                    double ax = world[i - 1, p, 0] - world[i - 1, q, 0], az = world[i - 1, p, 1] - world[i - 1, q, 1];
                    double bx = world[i, p, 0] - world[i, q, 0], bz = world[i, p, 1] - world[i, q, 1];
                    double ma = Math.Sqrt(ax * ax + az * az), mb = Math.Sqrt(bx * bx + bz * bz);
                    if (ma > 1e-9 && mb > 1e-9 && (ax * bx + az * bz) / (ma * mb) < cos) jump = true;
                }
                // cut is a running segment number that rises by one at each jump, so frames with
                // equal numbers form one unbroken stretch.
                cut[i] = cut[i - 1] + (jump ? 1 : 0);
            }
        }

        if (sigma > 0)
        {
            // The Gaussian window spans ±ceil(3·sigma) frames. For example, sigma 1.5 gives half =
            // 5, which is 11 weights normalised to sum to 1.
            int half = (int)Math.Ceiling(3f * sigma);
            var w = new double[2 * half + 1];
            double sum = 0;
            for (int d = -half; d <= half; d++) w[d + half] = VfDetMath.Exp(-.5f * (d / sigma) * (d / sigma)) ;
            for (int d = -half; d <= half; d++) sum += w[d + half];
            for (int d = 0; d < w.Length; d++) w[d] /= sum;
            var orig = world;
            world = new double[n, 33, 3];
            for (int i = 0; i < n; i++) for (int j = 0; j < 33; j++) for (int k = 0; k < 3; k++)
            {
                double acc = 0, ws = 0;
                for (int d = -half; d <= half; d++)
                {
                    int t = Math.Clamp(i + d, 0, n - 1);
                    if (cut[t] != cut[i]) continue;
                    acc += w[d + half] * orig[t, j, k];
                    ws += w[d + half];
                }
                // Indices past either end clamp to the first or last frame, so those frames
                // repeat. With cuts, weights from other segments are skipped, so the sum is
                // divided by the weights kept. Without cuts every frame is in segment 0 and the
                // weights already sum to 1.
                world[i, j, k] = cutDeg > 0 ? acc / ws : acc;
            }
        }

        // 土台は肩と腰だけ。
        var sx = new double[n]; var sy = new double[n]; var sz = new double[n];
        for (int i = 0; i < n; i++)
        {
            double x = (world[i, 11, 0] + world[i, 12, 0]) / 2 - (world[i, 23, 0] + world[i, 24, 0]) / 2;
            double y = (world[i, 11, 1] + world[i, 12, 1]) / 2 - (world[i, 23, 1] + world[i, 24, 1]) / 2;
            double z = (world[i, 11, 2] + world[i, 12, 2]) / 2 - (world[i, 23, 2] + world[i, 24, 2]) / 2;
            double nn = VfMath.Norm3(x, y, z);
            sx[i] = x / nn; sy[i] = y / nn; sz[i] = z / nn;
        }

        // The median is taken per component and then renormalised, so a few frames with an odd
        // axis cannot swing the result.
        double ax0 = VfMath.Median(sx), ay0 = VfMath.Median(sy), az0 = VfMath.Median(sz);
        double an = VfMath.Norm3(ax0, ay0, az0);
        ax0 /= an; ay0 /= an; az0 /= an;

        // Because the target is +Z, the tilt is acos of the axis's Z component; for example, az0 =
        // 0.5 gives 60 degrees.
        double tilt = VfDetMath.Acos(Math.Clamp(az0, -1, 1)) * 180 / Math.PI;
        var rot = RotBetween(ax0, ay0, az0, 0, 0, 1);

        var prior = new VfPrior { Fps = video.Fps };
        for (int i = 0; i < n; i++)
        {
            var f = new Dictionary<int, double[]>(33);
            for (int j = 0; j < 33; j++)
            {
                double px = world[i, j, 0], py = world[i, j, 1], pz = world[i, j, 2];
                f[j] = new[] { rot[0] * px + rot[1] * py + rot[2] * pz,
                               rot[3] * px + rot[4] * py + rot[5] * pz,
                               rot[6] * px + rot[7] * py + rot[8] * pz };
            }
            prior.Frames.Add(f);
        }
        return (prior, tilt);
    }

    /// <summary>
    /// Returns the row-major 3×3 rotation that takes direction a onto direction b, built as I +
    /// [v]× + [v]×²/(1+c), where v = a × b and c = a·b.
    /// </summary>
    private static double[] RotBetween(double ax, double ay, double az, double bx, double by, double bz)
    {
        double n = VfMath.Norm3(ax, ay, az); ax /= n; ay /= n; az /= n;
        double n2 = VfMath.Norm3(bx, by, bz); bx /= n2; by /= n2; bz /= n2;
        double vx = ay * bz - az * by, vy = az * bx - ax * bz, vz = ax * by - ay * bx;
        double c = ax * bx + ay * by + az * bz;
        var r = new double[] { 1, 0, 0, 0, 1, 0, 0, 0, 1 };
        // When the cross product is under 1e-9 the identity is returned, which also keeps the
        // division by 1 + c away from zero for opposite vectors.
        if (VfMath.Norm3(vx, vy, vz) < 1e-9) return r;
        var ssc = new double[] { 0, -vz, vy, vz, 0, -vx, -vy, vx, 0 };
        for (int i = 0; i < 3; i++) for (int j = 0; j < 3; j++)
        {
            double p = 0;
            for (int a = 0; a < 3; a++) p += ssc[i * 3 + a] * ssc[a * 3 + j];
            r[i * 3 + j] += ssc[i * 3 + j] + p / (1 + c);
        }
        return r;
    }
}
