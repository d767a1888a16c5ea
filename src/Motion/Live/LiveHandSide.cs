/*
 * Decides which detected hand is left and which is right. With ByArm on, each hand's cost for a
 * side is its distance from that side's arm landmark, relative to arm length, plus how far its
 * direction strays from the arm line; the cheaper assignment wins. With ByArm off, Near just picks
 * the closer wrist landmark. Relabeled applies this to a frame and builds a new frame only when
 * the assignment changes.
 */
using System;
using System.Collections.Generic;

namespace NorroRia.Motion.Live;

/// <summary>
/// 左右を『カメラから見た位置』ではなく体（腕）に対する位置で決める。TS LiveHandSide と同値。
/// </summary>
public static class LiveHandSide
{
    /// <summary>腕の向きと手の向きのずれに掛ける重み。0＝手首の近さだけ。</summary>
    public const double K = 1.0;

    /// <summary>
    /// Global switch; when false, both Assign and Relabeled fall back to nearest-landmark matching
    /// or leave frames unchanged.
    /// </summary>
    public static bool ByArm = true;

    /// <summary>返り値は side（"L"/"R"）→ hands の添字。</summary>
    public static Dictionary<string, int> Assign(double[][] pose, IReadOnlyList<double[][]> hands, double w, double h)
    {
        if (!ByArm) return Near(pose, hands, w, h);
        var r = new Dictionary<string, int>();
        if (hands.Count == 0) return r;
        // Ties go to L.
        if (hands.Count == 1) { r[Cost(pose, hands[0], "L", w, h) <= Cost(pose, hands[0], "R", w, h) ? "L" : "R"] = 0; return r; }
        double a0 = Cost(pose, hands[0], "L", w, h), a1 = Cost(pose, hands[1], "R", w, h);
        double b0 = Cost(pose, hands[0], "R", w, h), b1 = Cost(pose, hands[1], "L", w, h);
        // Only the first two hands are compared; the pairing with the lower total cost wins, and
        // ties give hands[0] to L.
        bool one = a0 + a1 <= b0 + b1;
        r["L"] = one ? 0 : 1; r["R"] = one ? 1 : 0;
        return r;
    }

    /// <summary>
    /// Distances are in normalized units, not scaled by w and h; if two hands pick the same side,
    /// only the nearer one keeps it and the other gets no side.
    /// </summary>
    public static Dictionary<string, int> Near(double[][] pose, IReadOnlyList<double[][]> hands, double w, double h)
    {
        var best = new Dictionary<string, (double D, int Hand)>();
        for (int i = 0; i < hands.Count; i++)
        {
            var wr = hands[i][0];
            double L(int k) => Math.Sqrt(Math.Pow((pose[k][0] - wr[0]), 2) + Math.Pow((pose[k][1] - wr[1]), 2));
            string s = L(15) <= L(16) ? "L" : "R";
            double d = L(s == "L" ? 15 : 16);
            if (!best.TryGetValue(s, out var b) || d < b.D) best[s] = (d, i);
        }
        var r = new Dictionary<string, int>();
        foreach (var (k, v) in best) r[k] = v.Hand;
        return r;
    }

    private static double Cost(double[][] pose, double[][] hand, string sd, double w, double h)
    {
        var sh = pose[sd == "L" ? 13 : 14]; var el = pose[sd == "L" ? 15 : 16]; var wr = hand[0]; var mcp = hand[9];
        // Length between sh and el in pixels, floored at 5% of the longer side so tiny or
        // collapsed arms do not blow up the ratio.
        double up = Math.Max(Math.Sqrt(Math.Pow((sh[0] - el[0]) * w, 2) + Math.Pow((sh[1] - el[1]) * h, 2)), 0.05 * Math.Max(w, h));
        double d = Math.Sqrt(Math.Pow((wr[0] - el[0]) * w, 2) + Math.Pow((wr[1] - el[1]) * h, 2)) / up;
        double ux = (wr[0] - sh[0]) * w, uy = (wr[1] - sh[1]) * h, vx = (mcp[0] - wr[0]) * w, vy = (mcp[1] - wr[1]) * h;
        double nu = Math.Sqrt(ux * ux + uy * uy), nv = Math.Sqrt(vx * vx + vy * vy);
        // Cosine between sh→wrist and wrist→hand landmark 9; degenerate vectors count as 0.
        double axis = nu > 1e-9 && nv > 1e-9 ? (ux * vx + uy * vy) / (nu * nv) : 0;
        // E.g. d 0.5 with a hand aligned to the arm costs 0.5, but pointing back along it costs
        // 2.5.
        return d + K * (1 - axis);
    }

    /// <summary>1 コマの手を腕に合わせて付け直す。付け方が変わらなければ同じインスタンスを返す。</summary>
    public static LiveFrame Relabeled(LiveFrame f, double w, double h)
    {
        if (!ByArm || f.Image == null || f.Hands.Count == 0) return f;
        var side = new List<string>(f.Hands.Keys);
        // Ordinal sort makes the indices passed to Assign the same on every run.
        side.Sort(StringComparer.Ordinal);   // 候補の順を固定
        var datas = new List<(double[][] Img, double[][] Wld)>();
        foreach (var s in side) datas.Add(f.Hands[s]);
        var map = Assign(f.Image, datas.ConvertAll(x => x.Img), w, h);
        // Unchanged only if every side is assigned and each keeps the same image array instance.
        bool same = map.Count == side.Count;
        foreach (var (k, v) in map)
            if (!f.Hands.TryGetValue(k, out var d) || d.Image != datas[v].Img) { same = false; break; }
        if (same) return f;
        // The new frame shares all arrays with the original; only the hand mapping differs.
        var g = new LiveFrame { T = f.T, Image = f.Image, Vis = f.Vis, World = f.World,
            Blend = f.Blend, FaceMatrix = f.FaceMatrix, Gravity = f.Gravity };
        foreach (var (k, v) in map) g.Hands[k] = datas[v];
        return g;
    }
}
