/*
 * Decides, for every prior frame and body segment, whether the segment's y component keeps the
 * prior's sign or is mirrored. A body scale measured on the rig turns image lengths into in-plane
 * shares, and these fix each segment's y magnitude while the prior supplies its sign. A two-state
 * shortest-path pass per segment then weighs a visibility-weighted mirror cost against the angle
 * turned between consecutive frames.
 */
using System.Text.Json;

namespace NorroRia.Motion.VideoFit;

/// <summary>
/// Chooses, per frame and body segment, whether the prior's depth direction is mirrored: the segment's image direction
/// gives its depth magnitude, a confidence-weighted cost is charged for mirroring, and a DP over time adds the angle
/// between consecutive states as jump cost. Return: mirrored[frame][segment].
/// </summary>
public static class DepthOrder
{
    public static bool[][] Choose(VfVideo video, VfPrior prior, VfRig rig,
        bool lateral = true, double lambda = 1.0)
    {
        var segs = BodyFit.SegsFor(lateral);
        int nPool = prior.Frames.Count;
        double W = video.Width, H = video.Height;

        // Rest-pose position of every rig point, keyed by point index: its offset carried through
        // its bone's MatrixLocal, written by MulPoint into r.
        var rest = new Dictionary<int, double[]>();
        foreach (var (idx, bone, rp) in rig.Points)
        {
            var r = new double[3];
            VfMath.MulPoint(rig.Bones[bone].MatrixLocal, [rp[0], rp[1], rp[2], 1], r);
            rest[idx] = r;
        }
        double[] ankles = Vc(i => rest[i], [27, 28]);
        // Rest-pose distance from point 0 to the mean of points 27 and 28, the reference length
        // that image distances are divided by.
        double rScale = VfMath.Norm3(rest[0][0] - ankles[0], rest[0][1] - ankles[1], rest[0][2] - ankles[2]);

        // image scale per rest-pose unit (nose to ankle midpoint)
        var fits = new List<double>();
        foreach (var f in video.Frames)
        {
            if (f.Image == null || f.Vis[0] < 0.5 || f.Vis[27] < 0.5 || f.Vis[28] < 0.5) continue;
            double mx = (f.Image[27][0] + f.Image[28][0]) / 2 * W, my = (f.Image[27][1] + f.Image[28][1]) / 2 * H;
            fits.Add(Math.Sqrt(VfDetMath.Pow(f.Image[0][0] * W - mx, 2) + VfDetMath.Pow(f.Image[0][1] * H - my, 2)) / rScale);
        }
        // Median pixels per rest unit, e.g. 300 px over rScale 1.5 gives 200; it stays 0 when no
        // frame qualifies, which leaves every mirror cost at 0.
        double divTh = fits.Count > 0 ? VfMath.Median(fits.ToArray()) : 0;

        var be = new bool[nPool][];
        for (int t = 0; t < nPool; t++) be[t] = new bool[segs.Length];
        for (int si = 0; si < segs.Length; si++)
        {
            var (_, pj, dj) = segs[si];
            double[] pr = Vc(i => rest[i], pj);
            double[] dr = Vc(i => rest[i], dj);
            double restLen = VfMath.Norm3(dr[0] - pr[0], dr[1] - pr[1], dr[2] - pr[2]);

            // segment direction per frame and state
            var nx = new double[nPool, 2];
            var ny = new double[nPool, 2];
            var nz = new double[nPool, 2];
            double Ang(int t0, int a, int t1, int b) // angle between the directions of two states
                => VfDetMath.Acos(Math.Clamp(nx[t0, a] * nx[t1, b] + ny[t0, a] * ny[t1, b] + nz[t0, a] * nz[t1, b], -1.0, 1.0));
            var cost = new double[nPool];
            for (int t = 0; t < nPool; t++)
            {
                var P = prior.Frames[t];
                double[] p = Vc(i => P[i], pj), d = Vc(i => P[i], dj);
                double ux = d[0] - p[0], uy = d[1] - p[1], uz = d[2] - p[2];
                double nrm = VfMath.Norm3(ux, uy, uz); ux /= nrm; uy /= nrm; uz /= nrm;
                var f = t < video.Frames.Count ? video.Frames[t] : null;
                double conf = 0;
                // The image is used only when every point of both index sets is at least 0.5
                // visible; conf is then the weakest of those visibilities, and frames past the
                // video's end keep conf 0.
                if (f?.Image != null && divTh > 0 && pj.Concat(dj).All(i => f.Vis[i] >= 0.5))
                {
                    conf = pj.Concat(dj).Min(i => f.Vis[i]);
                    double[] ip = Vc(i => f.Image[i], pj), id = Vc(i => f.Image[i], dj);
                    // Dividing the pixel span by divTh*restLen gives the segment's in-plane share,
                    // e.g. 100 px along x with divTh 200 and restLen 1 gives sx 0.5.
                    double sx = (id[0] - ip[0]) * W / (divTh * restLen), sz = -(id[1] - ip[1]) * H / (divTh * restLen);
                    double sm = Math.Sqrt(sx * sx + sz * sz), depth;
                    if (sm >= 1) { sx /= sm; sz /= sm; depth = 0; }
                    else depth = Math.Sqrt(1 - sm * sm);
                    // The prior supplies only the sign of y: state 0 matches it, state 1 takes the
                    // opposite.
                    double alt = uy >= 0 ? 1 : -1;
                    nx[t, 0] = nx[t, 1] = sx; nz[t, 0] = nz[t, 1] = sz; ny[t, 0] = alt * depth; ny[t, 1] = -alt * depth;
                }
                else { nx[t, 0] = nx[t, 1] = ux; nz[t, 0] = nz[t, 1] = uz; ny[t, 0] = uy; ny[t, 1] = -uy; }
                // Mirroring costs more the more visible the segment is and the more the prior
                // points along y, e.g. conf 0.9 and uy 0.5 give 0.45.
                cost[t] = conf * Math.Abs(uy);
            }

            // DP: state0=keep, state1=mirrored
            var bc = new double[nPool, 2]; var bp = new int[nPool, 2];
            // bc holds the cheapest total cost ending in each state, bp the previous state behind
            // it; strict comparisons keep state 0 on ties.
            bc[0, 0] = 0; bc[0, 1] = cost[0];
            for (int t = 1; t < nPool; t++)
                for (int s = 0; s < 2; s++)
                {
                    double best = double.PositiveInfinity; int bpr = 0;
                    for (int ps = 0; ps < 2; ps++)
                    {
                        double c = bc[t - 1, ps] + lambda * Ang(t - 1, ps, t, s);
                        if (c < best) { best = c; bpr = ps; }
                    }
                    bc[t, s] = best + (s == 1 ? cost[t] : 0); bp[t, s] = bpr;
                }
            int cur = bc[nPool - 1, 1] < bc[nPool - 1, 0] ? 1 : 0;
            for (int t = nPool - 1; t >= 0; t--)
            {
                be[t][si] = cur == 1;
                if (t > 0) cur = bp[t, cur];
            }
        }
        return be;
    }

    /// <summary>
    /// Component-wise mean of the arrays at indices k, accumulated into a 3-vector; shorter arrays
    /// leave the rest at 0, and an empty k returns zeros.
    /// </summary>
    internal static double[] Vc(Func<int, double[]> P, int[] k)
    {
        var c = new double[3];
        foreach (int i in k)
        {
            var p = P(i);
            for (int j = 0; j < p.Length; j++) c[j] += p[j] / k.Length;
        }
        return c;
    }
}
