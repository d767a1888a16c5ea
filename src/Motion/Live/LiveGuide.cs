/*
 * Checks one frame and returns framing hints for the shooter, in the order closer, aim, level.
 * Level depends on roll from gravity; closer depends on the pixel distance between landmarks 7 and
 * 8; aim depends on whether any of landmarks 0, 7, 8, 15 or 16 lies outside the image.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorroRia.Motion.Live;

/// <summary>撮影ガイド — 正面映像のどこで駄目かを次の一手で返す。TS LiveGuide と同値。</summary>
public static class LiveGuide
{
    public const string Closer = "closer", Aim = "aim", Level = "level";
    public const double EarMinPct = 8, RollMaxDeg = 5;

    public sealed class Check
    {
        public bool Found;
        public List<string> Hints { get; } = new();
        public double EarPct = double.NaN, RollDeg = double.NaN, PitchDeg = double.NaN;
    }

    public static Check Evaluate(LiveFrame? f, int width, int height)
    {
        var r = new Check();
        var g = f?.Gravity;
        if (g != null && g.Length == 3)
        {
            (r.RollDeg, r.PitchDeg) = LiveSolver.GravityAngles(g);
            if (Math.Abs(r.RollDeg) > RollMaxDeg) r.Hints.Add(Level);
        }
        var lm = f?.Image;
        // Fewer than 17 landmarks leaves Found false, but roll, pitch and the level hint are still
        // set.
        if (lm == null || lm.Length < 17) return r;
        r.Found = true;
        // Scaled by the longer side, e.g. at 1920x1080 a 0.05 x gap is 96 px, which is 5% and
        // below EarMinPct, so closer is added.
        double w = width, h = height, diag = Math.Max(w, h);
        double ex = (lm[7][0] - lm[8][0]) * w, ey = (lm[7][1] - lm[8][1]) * h;
        r.EarPct = Math.Sqrt(ex * ex + ey * ey) / diag * 100;
        // Outside the normalized 0..1 range on either axis.
        bool Out(double[] l) => l[0] < 0 || l[0] > 1 || l[1] < 0 || l[1] > 1;
        bool lost = Out(lm[0]) || Out(lm[7]) || Out(lm[8]) || Out(lm[15]) || Out(lm[16]);
        if (r.EarPct < EarMinPct) r.Hints.Insert(0, Closer);
        // Keeps aim after closer and ahead of level.
        if (lost) r.Hints.Insert(r.Hints.Count > 0 && r.Hints[0] == Closer ? 1 : 0, Aim);
        return r;
    }
}
