/*
 * Undoes a left-right mirrored recording by building a new frame. Landmark x values are flipped
 * (1-x for image, -x for world) and paired pose indices are swapped. Hand sides are exchanged,
 * Left and Right blend names are swapped, the face matrix is reflected on x, and gravity x is
 * negated.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorroRia.Motion.Live;

/// <summary>
/// 左右を映した記録を直す（TS LiveMirror と同値）。x を反転し、左右の関節・手・ブレンド名・顔行列・重力を入れ替える。
/// </summary>
public static class LiveMirror
{
    private static readonly int[] PosePair = BuildPair();

    /// <summary>
    /// Index table for 33 landmarks; 0 maps to itself and each listed pair swaps both ways.
    /// </summary>
    private static int[] BuildPair()
    {
        var p = Enumerable.Range(0, 33).ToArray();
        void S(int a, int d) { p[a] = d; p[d] = a; }
        S(1, 4); S(2, 5); S(3, 6); S(7, 8); S(9, 10);
        for (int i = 11; i <= 31; i += 2) S(i, i + 1);
        return p;
    }

    /// <summary>
    /// Each point is cloned, so the input frame is not modified.
    /// </summary>
    private static double[][] FlipPts(double[][] src, bool normalized) =>
        src.Select(q => { var v = (double[])q.Clone(); v[0] = normalized ? 1 - v[0] : -v[0]; return v; }).ToArray();

    public static LiveFrame Mirror(LiveFrame f)
    {
        var g = new LiveFrame { T = f.T };
        if (f.Image != null && f.Vis != null && f.World != null)
        {
            var img = FlipPts(f.Image, true); var wld = FlipPts(f.World, false);
            // Output always has 33 slots; slots past a shorter input stay null or 0.
            g.Image = new double[33][]; g.World = new double[33][]; g.Vis = new double[33];
            for (int i = 0; i < 33 && i < img.Length; i++)
            {
                int j = PosePair[i];
                g.Image[i] = img[j]; g.World[i] = wld[j]; g.Vis[i] = f.Vis[j];
            }
        }
        foreach (var (k, v) in f.Hands)
            g.Hands[k == "L" ? "R" : "L"] = (FlipPts(v.Image, true), FlipPts(v.World, false));   // 手も左右を入れ替えて（＝直す）
        if (f.Blend != null)
        {
            var dict = new Dictionary<string, double>(f.Blend.Count);
            foreach (var (k, v) in f.Blend)
            {
                // Only a trailing Left or Right is swapped; other names pass through.
                string n2 = k.EndsWith("Left") ? k[..^4] + "Right" : k.EndsWith("Right") ? k[..^5] + "Left" : k;
                dict[n2] = v;
            }
            g.Blend = dict;
        }
        if (f.FaceMatrix != null && f.FaceMatrix.Length == 16)
        {
            var m = new double[16];
            for (int c = 0; c < 4; c++) for (int r = 0; r < 4; r++)
                m[c * 4 + r] = ((c == 0) ^ (r == 0) ? -1 : 1) * f.FaceMatrix[c * 4 + r];    // W·M·W
            g.FaceMatrix = m;
        }
        if (f.Gravity != null && f.Gravity.Length == 3) g.Gravity = new[] { -f.Gravity[0], f.Gravity[1], f.Gravity[2] };
        return g;
    }
}
