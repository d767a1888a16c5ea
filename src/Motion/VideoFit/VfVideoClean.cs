/*
 * Removes hand detections and short stretches of frame data that would mislead the fit, editing
 * the VfVideo in place and returning a count. DropStrayHands judges each frame on its own, in
 * pixel units (x times Width, y times Height). DropFlips compares each frame's world-space
 * shoulder and hip headings, taken from WristAngle, with those of the previous frame. Image and
 * World are never changed.
 */
using System.Text.Json;

namespace NorroRia.Motion.VideoFit;

// フィットの下ごしらえ。検出が拾った局所ゴミを、フィットに食わせる前に落とす。
//
//   DropStrayHands : 手の検出が骨格の同じ側の手首から離れすぎた手と、
//                    肘の方へ折り返した手を落とす。
//   DropFlips      : 肩線と腰線の水平の向きがそろって跳ねた区間の手を落とす。
public static class VfVideoClean
{
    // hands の各手で、手首（点 0）が骨格の同じ側の手首（15 / 16）から、頭の大きさ
    // （鼻から 27/28 の中点までの距離の 1.12 倍）の maxPct % を超えて離れていれば落とす。
    //
    //   elbowFrac : 0 より大きければ、中指の根（点 9）が肘から前腕の長さの
    //               elbowFrac 倍未満にあり、手の向きが前腕から 120° を超えて
    //               折り返している手も落とす。
    public static int DropStrayHands(VfVideo video, double maxPct, double elbowFrac = 0)
    {
        int dropped = 0;
        double w = video.Width, h = video.Height;
        foreach (var fr in video.Frames)
        {
            if (fr.Image == null || fr.Hands.Count == 0) continue;
            var im = fr.Image;
            // Example: if point 0 lies 100 px from the middle of 27 and 28, dist is 112, so with
            // maxPct 50 a hand whose point 0 is more than 56 px from the body wrist is dropped.
            double dist = Math.Sqrt(
                VfDetMath.Pow((im[0][0] - (im[27][0] + im[28][0]) / 2) * w, 2) +
                VfDetMath.Pow((im[0][1] - (im[27][1] + im[28][1]) / 2) * h, 2)) *
                1.12;
            var drop = new List<string>();
            foreach ((var side, var pts) in fr.Hands)
            {
                // Any side name other than "L" is measured against 16 here and against 14 below.
                var wr = im[side == "L" ? 15 : 16];               // 手首座標に合う側の
                if (Math.Sqrt(VfDetMath.Pow((pts[0][0] - wr[0]) * w, 2) +
                              VfDetMath.Pow((pts[0][1] - wr[1]) * h, 2)) >
                    maxPct / 100 * dist)
                {
                    drop.Add(side);
                }
                else if (elbowFrac > 0)
                {
                    var el = im[side == "L" ? 13 : 14];           // その側の肘で測る
                    double el2 = Math.Sqrt(VfDetMath.Pow((wr[0] - el[0]) * w, 2) +
                                           VfDetMath.Pow((wr[1] - el[1]) * h, 2));
                    double m = Math.Sqrt(VfDetMath.Pow((pts[9][0] - el[0]) * w, 2) +
                                         VfDetMath.Pow((pts[9][1] - el[1]) * h, 2));
                    double vx = (pts[9][0] - pts[0][0]) * w, vy = (pts[9][1] - pts[0][1]) * h;
                    double ax = (wr[0] - el[0]) * w, ay = (wr[1] - el[1]) * h;
                    double vn = Math.Sqrt(vx * vx + vy * vy), an = Math.Sqrt(ax * ax + ay * ay);
                    // The cosine of 120° is -0.5, so bend holds when the direction from point 0 to
                    // point 9 turns more than 120° away from the elbow-to-wrist direction;
                    // near-zero vectors never count as bent.
                    bool bend = vn > 1e-9 && an > 1e-9 &&
                        (vx * ax + vy * ay) / (vn * an) < VfDetMath.Cos(2 * Math.PI / 3);
                    if (m < elbowFrac * el2 && bend)
                    {
                        drop.Add(side);
                    }
                }
            }
            // Removal waits until the enumeration of fr.Hands has ended; the count is of hands,
            // not frames.
            foreach (string s in drop)
            {
                // 画素と 3D の両方から落とす
                fr.Hands.RemoveAll(t => t.Item1 == s);
                fr.Hands3d.RemoveAll(t => t.Item1 == s);
                dropped++;
            }
        }
        return dropped;
    }

    // 肩線（11/12）と腰線（23/24）のワールド座標での水平の向きが、ともに jumpDeg を
    // 超えて跳ねたフレームから、肩線の向きが跳ねる前から 90° 以内に戻るまで
    // （最長 1 秒）の手と可視度を落とす。戻らなければ落とさない。
    public static int DropFlips(VfVideo video, double jumpDeg)
    {
        // Wrap puts a difference into [-180, 180): 350 becomes -10 and -190 becomes 170, so a turn
        // across ±180 is not taken for a jump.
        double Wrap(double r) => r - 360.0 * Math.Floor((r + 180.0) / 360.0);

        var frames = video.Frames;
        double?[] LH = frames.Select(f => WristAngle(f, 11, 12)).ToArray();
        double?[] LT = frames.Select(f => WristAngle(f, 23, 24)).ToArray();
        int flipFrames = (int)Math.Round(video.Fps);
        int dropped = 0;
        for (int i = 1; i < frames.Count; i++)
        {
            if (LH[i] == null || LH[i - 1] == null || LT[i] == null || LT[i - 1] == null ||
                Math.Abs(Wrap((double)LH[i]! - (double)LH[i - 1]!)) <= jumpDeg ||
                Math.Abs(Wrap((double)LT[i]! - (double)LT[i - 1]!)) <= jumpDeg)
                continue;
            // 反転。戻りを探して区間を落とす
            int ret = -1;
            // At most flipFrames + 1 frames are checked, starting at i, and frame ret itself is
            // kept. With jumpDeg under 90, frame i can already count as returned, and then nothing
            // is dropped.
            for (int k = i; k < frames.Count && k - i <= flipFrames; k++)
                if (LH[k] != null && Math.Abs(Wrap((double)LH[k]! - (double)LH[i - 1]!)) <= 90)
                { ret = k; break; }
            if (ret < 0) continue;
            for (int k = i; k < ret; k++)
            {
                // Vis values become 0; the count here is of frames.
                if (frames[k].Vis != null) Array.Clear(frames[k].Vis!);
                frames[k].Hands.Clear(); frames[k].Hands3d.Clear();
                dropped++;
            }
            // The loop goes on by comparing frame ret with ret + 1.
            i = ret;
        }
        return dropped;
    }

    /// <summary>
    /// Gives the angle in degrees of the vector from point b to point a in World's x–z plane, from
    /// Atan2 of the z and x differences; it is null when the frame has no World.
    /// </summary>
    internal static double? WristAngle(VfVideo.Frame f, int a, int b)
        => f.World == null ? null : VfDetMath.Atan2(
            f.World[a][2] - f.World[b][2], f.World[a][0] - f.World[b][0]) * 180 / Math.PI;
}
