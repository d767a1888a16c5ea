/*
 * Applies the hold-out state to one solve: every variable HoldOutStep marked as held is set back to
 * the value it had when its hold began (the elbow and hand, and the upper arm too when the elbow
 * has also left the picture) and left out of the variables the solver may move.
 */
namespace NorroRia.Motion.Live;

public sealed partial class LiveSolver
{
    /// <summary>The free bone variables less the held ones, and the start point with the held
    /// variables frozen at their stored values.</summary>
    (int[] vars, double[] seed) HoldApply(VideoFit.BodyFit.LiveInput inp, double[] xPrev, LiveOutput o)
    {
        var seed = (double[])xPrev.Clone();
        if (_heldVars.Length == 0) return (_boneVars, seed);
        var held = new HashSet<int>(_heldVars);
        for (int sd = 0; sd < 2; sd++)
        {
            if (_hold[sd] && _heldX[sd] is { } hx) Freeze(SideVars(sd, false), hx);
            if (_holdUa[sd] && _heldUaX[sd] is { } ux) Freeze(SideVars(sd, true), ux);
        }
        return (_boneVars.Where(v => !held.Contains(v)).ToArray(), seed);

        void Freeze(int[] idx, double[] values)
        {
            for (int k = 0; k < idx.Length && k < values.Length; k++)
                if (held.Contains(idx[k])) seed[idx[k]] = values[k];
        }
    }
}
