/*
 * Fits and stores per-frame body poses. A Levenberg–Marquardt pass refines every frame's
 * coordinate vector at once, and weighted velocity and acceleration penalties link neighbouring
 * frames, so the normal equations form a banded block matrix that block Cholesky solves.
 * BridgePrior rebuilds each frame's segment direction priors and observations from visibility, and
 * pulls poorly seen coordinate blocks toward a Gaussian-weighted average of better-seen frames
 * nearby. GlobalSolve overwrites the shared solution list in place and records its statistics on
 * _opt; an optional per-frame set of free coordinates restricts which entries may move. WriteFit
 * and LoadFit share one JSON layout, WritePoints emits one record per video frame index, and
 * TwistOver and ArmContactWeights supply a twist-limit penalty and per-arm contact weights.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorroRia.Motion.VideoFit;

/// <summary>Per-frame articulated fit: residuals, seed, per-frame LM, KF2D prior, temporal pass.</summary>
public sealed partial class BodyFit {
    /// <summary>
    /// Sums the squared temporal penalties over the whole sequence: each coordinate's
    /// frame-to-frame change scaled by GlobalWv and c[k], plus its second difference scaled by
    /// GlobalWa when that is positive. GlobalSolve accepts steps against this same cost, so it must
    /// stay in step with the normal-equation terms built there. With fewer than two frames it
    /// returns 0.
    /// </summary>
    private double TimeCost(List<double[]> X, double[] c) {
        double s = 0;
        int n = X.Count;
        int nv = _nv;
        for (int i = 0; i + 1 < n; i++) {
            for (int k = 0; k < nv; k++) {
                double d = _opt.GlobalWv * c[k] * (X[i + 1][k] - X[i][k]);
                s += d * d;
            }
        }
        if (_opt.GlobalWa > 0) {
            for (int i = 1; i + 1 < n; i++) {
                for (int k = 0; k < nv; k++) {
                    double d = _opt.GlobalWa * c[k] * (X[i + 1][k] - 2 * X[i][k] + X[i - 1][k]);
                    s += d * d;
                }
            }
        }
        return s;
    }
    /// <summary>
    /// Dense Cholesky of the row-major n-by-n matrix a into lower-triangular L, so that a = L L^T.
    /// Clearing L first leaves its upper triangle zero. Returns false as soon as a pivot is not
    /// positive or is NaN, and GlobalSolve treats that as a rejected damping level.
    /// </summary>
    private static bool Chol(double[] a, double[] L, int n) {
        Array.Clear(L);
        for (int i = 0; i < n; i++) for (int j = 0; j <= i; j++) {
                double s = a[i * n + j];
                for (int k = 0; k < j; k++) s -= L[i * n + k] * L[j * n + k];
                if (i == j) { if (s <= 0 || double.IsNaN(s)) return false; L[i * n + i] = Math.Sqrt(s); }
                else L[i * n + j] = s / L[j * n + j];
            }
        return true;
    }
    /// <summary>
    /// Solves X L^T = T row by row for lower-triangular L, giving X = T L^-T; each entry uses the
    /// entries of the same row already solved to its left.
    /// </summary>
    private static void RightSolveLT(double[] T, double[] L, double[] X, int n) {
        for (int r = 0; r < n; r++) for (int j = 0; j < n; j++) {
                double s = T[r * n + j];
                for (int k = 0; k < j; k++) s -= X[r * n + k] * L[j * n + k];
                X[r * n + j] = s / L[j * n + j];
            }
    }
    /// <summary>
    /// Jointly refines every frame's coordinates with Levenberg–Marquardt, minimising the sum of
    /// fcost over frames plus TimeCost. Per-frame residual Jacobians and the temporal terms form a
    /// banded block system, which is factorised and solved on each iteration. When freeK is given,
    /// frames with a null set are held whole, and in the other frames only the listed coordinates
    /// move. sol is overwritten with the result.
    /// </summary>
    private void GlobalSolve(List<Frame> frames, List<double[]> sol, double[] cam, Work w,
        HashSet<int>[] freeK = null) {
        int n = frames.Count;
        int nv = _nv;
        int ci = _sl["root_t"].Item1;
        var c = new double[nv];
        // Per-coordinate temporal scale: the three root_t entries get 1/0.02 = 50 and all others
        // 1/0.1 = 10, so root translation is smoothed five times harder per unit change.
        for (int k = 0; k < nv; k++) c[k] = 1.0 / (k >= ci && k < ci + 3 ? 0.02 : 0.1);
        // A frame's own cost: the sum of squares of the same residuals the Jacobian is built from.
        double fcost(int i, double[] xi) {
            double s = 0;
            foreach (var v in Residuals(xi, frames[i], cam, null, w, 0.4, 1.0, null, true)) s += v * v;
            return s;
        }
        double wv = _opt.GlobalWv, wa = _opt.GlobalWa;
        // Works on copies so that sol is replaced only at the end.
        var X = sol.Select(v => (double[])v.Clone()).ToList();
        var fc = new double[n];
        for (int i = 0; i < n; i++) fc[i] = fcost(i, X[i]);
        double total = fc.Sum() + TimeCost(X, c);
        _opt.GlobalCost0 = total;
        double lam = 1e-2;
        // Jf, Jf2 and Jf3 hold each frame's diagonal block and its couplings to the next frame and
        // the one after. LL, LOL and LOOL hold the matching blocks of the Cholesky factor, and Tv
        // and Uv are the forward and backward solve vectors.
        var Jf = Enumerable.Range(0, n).Select(i => new double[nv * nv]).ToArray(); // J^T J (+diag later)
        var Jty = Enumerable.Range(0, n).Select(i => new double[nv]).ToArray(); // J^T r
        var Jf2 = Enumerable.Range(0, n).Select(i => new double[nv * nv]).ToArray();
        var Jf3 = Enumerable.Range(0, n).Select(i => new double[nv * nv]).ToArray();
        var LL = Enumerable.Range(0, n).Select(i => new double[nv * nv]).ToArray();
        var LOL = Enumerable.Range(0, n).Select(i => new double[nv * nv]).ToArray();
        var LOOL = Enumerable.Range(0, n).Select(i => new double[nv * nv]).ToArray();
        var H = new double[nv * nv];
        var Wb = new double[nv * nv];
        var Tv = Enumerable.Range(0, n).Select(i => new double[nv]).ToArray();
        var Uv = Enumerable.Range(0, n).Select(i => new double[nv]).ToArray();
        var pert = new double[nv];
        var cols = new double[nv][];
        int iter = 0;
        for (; iter < _opt.GlobalIters; iter++) {
            for (int i = 0; i < n; i++) {
                var free = freeK?[i];
                // A frame with no free set is fully held: its blocks are cleared, and the
                // held-coordinate pass below turns them into identity rows with zero gradient, so
                // its step is zero.
                if (freeK != null && free == null) {
                    Array.Clear(Jf[i]);
                    Array.Clear(Jty[i]);
                    Array.Clear(Jf2[i]);
                    Array.Clear(Jf3[i]);
                    continue;
                }
                // Forward-difference Jacobian: each coordinate is nudged by 1e-4 and the change in
                // the residuals is divided by that step. The cols[k] buffers are reused across
                // frames and are reallocated only when the residual count m changes.
                var a = Residuals(X[i], frames[i], cam, null, w, 0.4, 1.0, null, true);
                int m = a.Length;
                for (int k = 0; k < nv; k++) {
                    if (free != null && !free.Contains(k)) {
                        // Held coordinate: its Jacobian column is zero.
                        var z0 = cols[k];
                        if (z0 != null && z0.Length == m) Array.Clear(z0); else cols[k] = new double[m];
                        continue;
                    }
                    Array.Copy(X[i], pert, nv);
                    pert[k] += 1e-4;
                    var ap = Residuals(pert, frames[i], cam, null, w, 0.4, 1.0, null, true);
                    var z = cols[k];
                    if (z == null || z.Length != m) cols[k] = z = new double[m];
                    for (int t = 0; t < m; t++) z[t] = (ap[t] - a[t]) / 1e-4;
                }
                // Contact frames: only the holding arm's own coordinates feed
                // the contact rows.
                if (_opt.ContactArmOnly && frames[i].ContactW.Count > 0) {
                    var cw = frames[i].ContactW;
                    for (int ci2 = 0; ci2 < cw.Count; ci2++) {
                        // Contact rows sit just ahead of the last 15 residuals, one per contact:
                        // with m = 100 and two contacts they are rows 83 and 84. Columns outside
                        // that arm's coordinate set are zeroed, so only the holding arm responds
                        // to the contact.
                        int slot = m - 15 - cw.Count + ci2;
                        var keep = _armIdx[cw[ci2].Item1];
                        for (int k = 0; k < nv; k++) if (!keep.Contains(k)) cols[k][slot] = 0;
                    }
                }
                // Builds J^T J from its upper triangle and mirrors it, and builds J^T r into Jty.
                // The coupling blocks are cleared so the temporal terms below start from zero on
                // each iteration.
                var ji = Jf[i];
                for (int k = 0; k < nv; k++) {
                    var ck = cols[k];
                    double s2 = 0;
                    for (int t = 0; t < m; t++) s2 += ck[t] * a[t];
                    Jty[i][k] = s2;
                    for (int l = k; l < nv; l++) {
                        var cl = cols[l];
                        double s = 0;
                        for (int t = 0; t < m; t++) s += ck[t] * cl[t];
                        ji[k * nv + l] = s;
                        ji[l * nv + k] = s;
                    }
                }
                Array.Clear(Jf2[i]);
                Array.Clear(Jf3[i]);
            }
            // temporal residuals appended as normal equations
            for (int i = 0; i + 1 < n; i++) for (int k = 0; k < nv; k++) {
                    double dk = wv * c[k];
                    double resv = dk * (X[i + 1][k] - X[i][k]);
                    Jf[i][k * nv + k] += dk * dk; Jf[i + 1][k * nv + k] += dk * dk;
                    Jf2[i][k] -= dk * dk;
                    Jty[i][k] -= dk * resv; Jty[i + 1][k] += dk * resv;
                }
            // The acceleration residual has coefficients 1, -2, 1 on frames i-1, i, i+1. The
            // diagonals gain w2, 4 w2 and w2, the neighbouring couplings gain -2 w2, and the
            // two-apart coupling gains +w2. This makes the system pentadiagonal in blocks, so
            // every wa > 0 guard below must match this one.
            if (wa > 0) for (int i = 1; i + 1 < n; i++) for (int k = 0; k < nv; k++) {
                        double dk = wa * c[k];
                        double resa = dk * (X[i + 1][k] - 2 * X[i][k] + X[i - 1][k]);
                        double w2 = dk * dk;
                        Jf[i - 1][k * nv + k] += w2; Jf[i][k * nv + k] += 4 * w2; Jf[i + 1][k * nv + k] += w2;
                        Jf2[i - 1][k] -= 2 * w2; Jf2[i][k] -= 2 * w2;
                        Jf3[i - 1][k] += w2;
                        Jty[i - 1][k] += dk * resa; Jty[i][k] -= 2 * dk * resa; Jty[i + 1][k] += dk * resa;
                    }
            // held coordinates: confine the system to the freed coordinates
            if (freeK != null) {
                // A held coordinate keeps an identity row, zero gradient and no coupling, so its
                // solved step is exactly zero. Couplings into a later frame where that coordinate
                // is held are dropped as well.
                for (int i = 0; i < n; i++) for (int k = 0; k < nv; k++) {
                        if (i + 1 < n && freeK[i + 1]?.Contains(k) != true) Jf2[i][k] = 0;
                        if (i + 2 < n && freeK[i + 2]?.Contains(k) != true) Jf3[i][k] = 0;
                        if (freeK[i]?.Contains(k) != true) {
                            for (int l2 = 0; l2 < nv; l2++) { Jf[i][k * nv + l2] = 0; Jf[i][l2 * nv + k] = 0; }
                            Jf[i][k * nv + k] = 1; Jty[i][k] = 0; Jf2[i][k] = 0; Jf3[i][k] = 0;
                        }
                    }
            }
            // LM on banded block Cholesky
            bool accepted = false;
            double maxd = 0;
            // Tries up to eight damping levels per iteration. A failed factorisation, or a step
            // that does not lower the total cost, multiplies lam by 4; an accepted step divides it
            // by 3, down to 1e-7. Starting from 1e-2, two rejections followed by an acceptance
            // give 1.6e-1 and then about 5.3e-2.
            for (int att = 0; att < 8; att++) {
                bool ok = true;
                for (int i = 0; i < n && ok; i++) {
                    Array.Copy(Jf[i], H, nv * nv);
                    // Marquardt damping scales each diagonal entry, and the added 1e-6 keeps a
                    // zero diagonal from leaving the block singular.
                    for (int k = 0; k < nv; k++) H[k * nv + k] += lam * (Jf[i][k * nv + k] + 1e-6);
                    // Block Cholesky of the banded system: the diagonal factor LL[i] subtracts the
                    // products of the off-diagonal factors already found for the one or two
                    // previous frames. LOL[i] and LOOL[i] are then the factor blocks that couple
                    // frame i to frames i+1 and i+2.
                    if (i >= 1) SubAAt(H, LOL[i - 1], nv);
                    if (i >= 2 && wa > 0) SubAAt(H, LOOL[i - 2], nv);
                    if (!Chol(H, LL[i], nv)) { ok = false; break; }
                    if (i + 1 < n) {
                        Array.Clear(Wb);
                        for (int k = 0; k < nv; k++) Wb[k * nv + k] = Jf2[i][k];
                        if (i >= 1 && wa > 0) SubABt(Wb, LOOL[i - 1], LOL[i - 1], nv);
                        RightSolveLT(Wb, LL[i], LOL[i], nv);
                    }
                    if (i + 2 < n && wa > 0) {
                        Array.Clear(Wb);
                        for (int k = 0; k < nv; k++) Wb[k * nv + k] = Jf3[i][k];
                        RightSolveLT(Wb, LL[i], LOOL[i], nv);
                    }
                }
                if (ok) {
                    // forward, backward
                    for (int i = 0; i < n; i++) {
                        var t = Tv[i];
                        for (int k = 0; k < nv; k++) t[k] = -Jty[i][k];
                        if (i >= 1) SubMv(t, LOL[i - 1], Tv[i - 1], nv);
                        if (i >= 2 && wa > 0) SubMv(t, LOOL[i - 2], Tv[i - 2], nv);
                        var L = LL[i];
                        for (int r = 0; r < nv; r++) {
                            double s = t[r];
                            for (int q = 0; q < r; q++) s -= L[r * nv + q] * t[q];
                            t[r] = s / L[r * nv + r];
                        }
                    }
                    for (int i = n - 1; i >= 0; i--) {
                        var u = Uv[i];
                        Array.Copy(Tv[i], u, nv);
                        if (i + 1 < n) SubMtv(u, LOL[i], Uv[i + 1], nv);
                        if (i + 2 < n && wa > 0) SubMtv(u, LOOL[i], Uv[i + 2], nv);
                        var L = LL[i];
                        for (int r = nv - 1; r >= 0; r--) {
                            double s = u[r];
                            for (int q = r + 1; q < nv; q++) s -= L[q * nv + r] * u[q];
                            u[r] = s / L[r * nv + r];
                        }
                    }
                    var xnew = new List<double[]>(n);
                    var cst = new double[n];
                    maxd = 0;
                    // New coordinates are clamped to [_lo, _hi], while maxd measures the raw step
                    // before clamping. Fully held frames reuse their old cost instead of calling
                    // fcost again.
                    for (int i = 0; i < n; i++) {
                        var xi = new double[nv];
                        for (int k = 0; k < nv; k++) {
                            xi[k] = Math.Clamp(X[i][k] + Uv[i][k], _lo[k], _hi[k]);
                            maxd = Math.Max(maxd, Math.Abs(Uv[i][k]));
                        }
                        xnew.Add(xi);
                        cst[i] = freeK != null && freeK[i] == null ? fc[i] : fcost(i, xi);
                    }
                    double tn = cst.Sum() + TimeCost(xnew, c);
                    if (tn < total) {
                        X = xnew;
                        fc = cst;
                        total = tn;
                        lam = Math.Max(lam / 3, 1e-7);
                        accepted = true;
                        break;
                    }
                }
                lam *= 4;
            }
            // Stops when no damping level lowered the cost or when the largest step is under 1e-5.
            if (!accepted || maxd < 1e-5) break;
        }
        // The main-pass statistics are written only when every coordinate was free; restricted
        // passes append their iteration count instead.
        if (freeK == null) { _opt.GlobalItersDone = iter; _opt.GlobalCost1 = total; } else _opt.ContactPassIters.Add(iter);
        for (int i = 0; i < n; i++) sol[i] = X[i];
    }
    /// <summary>
    /// M -= A A^T, computing each lower-triangle sum once and writing it to both symmetric entries.
    /// </summary>
    private static void SubAAt(double[] M, double[] A, int n) {
        for (int r = 0; r < n; r++) for (int j = 0; j <= r; j++) {
                double s = 0; for (int k = 0; k < n; k++) s += A[r * n + k] * A[j * n + k];
                M[r * n + j] -= s;
                if (r != j) M[j * n + r] -= s;
            }
    }
    /// <summary>
    /// M -= A B^T for general n-by-n blocks.
    /// </summary>
    private static void SubABt(double[] M, double[] A, double[] B, int n) {
        for (int r = 0; r < n; r++) for (int j = 0; j < n; j++) {
                double s = 0; for (int k = 0; k < n; k++) s += A[r * n + k] * B[j * n + k];
                M[r * n + j] -= s;
            }
    }
    /// <summary>
    /// b -= A v.
    /// </summary>
    private static void SubMv(double[] b, double[] A, double[] v, int n) {
        for (int r = 0; r < n; r++) { double s = 0; for (int k = 0; k < n; k++) s += A[r * n + k] * v[k]; b[r] -= s; }
    }
    /// <summary>
    /// b -= A^T v, built up from the rows of A, each weighted by v[r].
    /// </summary>
    private static void SubMtv(double[] b, double[] A, double[] v, int n) {
        for (int r = 0; r < n; r++) {
            double wr = v[r];
            for (int k = 0; k < n; k++) b[k] -= A[r * n + k] * wr;
        }
    }
    /// <summary>
    /// Maps a visibility score linearly onto 0..1 between VisLo and VisHi, clamped at both ends;
    /// with VisLo 0.3 and VisHi 0.7, a score of 0.5 gives 0.5.
    /// </summary>
    private double Ramp(double v) => Math.Clamp((v - _opt.VisLo) / (_opt.VisHi - _opt.VisLo), 0, 1);
    /// <summary>
    /// Rebuilds each frame's segment direction priors from confidence-weighted deviations of the
    /// current solution. It then blends poorly seen coordinate blocks toward their neighbours and
    /// rebuilds the observation list. Both sol and frames are changed in place, and the cost grows
    /// with the square of the frame count.
    /// </summary>
    private void BridgePrior(List<Frame> frames, List<double[]> sol, Work w) {
        int n = frames.Count;
        int S = Segs.Length;
        var d = new double[n, S, 3];
        var c = new double[n, S];
        for (int i = 0; i < n; i++) {
            // For each frame and segment, d holds the current segment direction from the posed
            // points after Fk minus the frame's prior direction. c holds the ramped minimum
            // visibility over the points at both ends; starting m at 1 caps it at 1.
            Fk(sol[i], w);
            var vis = _video.Frames[frames[i].J].Vis;
            for (int s = 0; s < S; s++) {
                var (_, ca, cb) = Segs[s];
                var p0 = SegPtB(w.Bp, ca);
                var p1 = SegPtB(w.Bp, cb);
                var cur = Unit(p1.Item1 - p0.Item1, p1.Item2 - p0.Item2, p1.Item3 - p0.Item3);
                var pr = frames[i].Prior[s];
                for (int k = 0; k < 3; k++) d[i, s, k] = cur[k] - pr[k];
                double m = 1;
                foreach (int b in ca) m = Math.Min(m, vis[b]);
                foreach (int b in cb) m = Math.Min(m, vis[b]);
                c[i, s] = Ramp(m);
            }
        }
        // Uses a Gaussian kernel over frame distance with sigma BridgeSigma frames. Each new prior
        // is the old prior plus the confidence-weighted mean deviation, renormalised, so well-seen
        // frames pull the prior toward what the solution shows. If no frame carries weight, the
        // old prior stays.
        double h2 = 2 * _opt.BridgeSigma * _opt.BridgeSigma;
        var newD = new double[n][][];
        for (int i = 0; i < n; i++) {
            newD[i] = new double[S][];
            for (int s = 0; s < S; s++) {
                double sw = 0, dx = 0, dy = 0, dz = 0;
                for (int k = 0; k < n; k++) {
                    double g = VfDetMath.Exp(-(i - k) * (i - k) / h2) * c[k, s];
                    sw += g;
                    dx += g * d[k, s, 0];
                    dy += g * d[k, s, 1];
                    dz += g * d[k, s, 2];
                }
                var pr = frames[i].Prior[s];
                newD[i][s] = sw > 1e-300 ? Unit(pr[0] + dx / sw, pr[1] + dy / sw, pr[2] + dz / sw) : pr;
            }
        }
        // Poorly-seen kinematic blocks ride on a blend of their own solution
        // and the dense neighbour average so a brief join is smoothed rather
        // than carried by the decaying temporal term alone.
        {
            // Ties each coordinate block label to the segments whose visibility governs it; a
            // block's confidence is the smallest of theirs.
            List<(string, int[])> groups = new List<(string, int[])> {
                ("root_t", new[] { SegIndex("torso") }), ("root_r", new[] { SegIndex("torso") }),
                ("spine2", new[] { SegIndex("torso") }), ("spine", new[] { SegIndex("torso") }),
                ("head", new[] { SegIndex("head") })
            };
            foreach (var sd in new[] { "L", "R" }) {
                groups.Add(("ua_" + sd, new[] { SegIndex("ua_" + sd) }));
                groups.Add(("el_" + sd, new[] { SegIndex("ua_" + sd), SegIndex("fa_" + sd) }));
                groups.Add(("hand_" + sd, new[] { SegIndex("ua_" + sd), SegIndex("fa_" + sd) }));
                groups.Add(("th_" + sd, new[] { SegIndex("th_" + sd) }));
                groups.Add(("kn_" + sd, new[] { SegIndex("th_" + sd), SegIndex("sh_" + sd) }));
                groups.Add(("ft_" + sd, new[] { SegIndex("th_" + sd), SegIndex("sh_" + sd) }));
                if (ClavicleOn) {
                    groups.Add(("cl_" + sd, new[] { SegIndex("torso") })); }
            }
            // The snapshot b makes the averages read values from before blending, so frames
            // changed earlier in the loop do not feed into later ones.
            var b = sol.Select(v => (double[])v.Clone()).ToList();
            foreach (var gr in groups) {
                var (lbl, idc) = gr;
                var (lo, n2) = _sl[lbl];
                var c2 = new double[n];
                for (int i = 0; i < n; i++) c2[i] = idc.Min(e => c[i, e]);
                for (int i = 0; i < n; i++) {
                    // Fully visible frames keep their values. Other frames take their own value
                    // weighted by c2 plus the neighbour average weighted by 1 - c2. With c2 0.25,
                    // own value 0.4 and average 0.8, the result is 0.1 + 0.6 = 0.7, which is then
                    // clamped to the bounds.
                    if (c2[i] >= 1) continue;
                    double ws = 0;
                    var smooth = new double[n2];
                    for (int k = 0; k < n; k++) {
                        double g = VfDetMath.Exp(-(i - k) * (i - k) / h2) * c2[k];
                        ws += g;
                        for (int q = 0; q < n2; q++) smooth[q] += g * b[k][lo + q];
                    }
                    if (ws <= 1e-300) continue;
                    for (int q = 0; q < n2; q++) sol[i][lo + q] = Math.Clamp(c2[i] * b[i][lo + q]+(1 - c2[i]) * smooth[q] / ws,_lo[lo+q],_hi[lo+q]);
                }
            }
        }
        // refit the soft anchor + visibility masks
        double W = _video.Width, H = _video.Height;
        for (int i = 0; i < n; i++) {
            frames[i].Prior = newD[i];
            var vf = _video.Frames[frames[i].J];
            frames[i].Obs.Clear();
            foreach (int jj in Use) {
                double v = vf.Vis[jj];
                double g = Ramp(v);
                if (g <= 0) continue;
                frames[i].Obs.Add((jj, vf.Image[jj][0] * W, vf.Image[jj][1] * H, Math.Sqrt(v) * g));
            }
        }
    }
    /// <summary>
    /// Converts a row-major 3x3 rotation matrix to a (w, x, y, z) quaternion: magnitudes come from
    /// combinations of the diagonal, and the vector signs come from off-diagonal differences. w is
    /// never negative, and Max(0, ...) keeps rounding from giving a negative square-root argument.
    /// The identity matrix gives (1, 0, 0, 0).
    /// </summary>
    private static double[] Quat(double[] R) {
        double w = Math.Sqrt(Math.Max(0, 1 + R[0] + R[4] + R[8])) / 2;
        double x = Math.CopySign(Math.Sqrt(Math.Max(0, 1 + R[0] - R[4] - R[8])) / 2, R[7] - R[5]);
        double y = Math.CopySign(Math.Sqrt(Math.Max(0, 1 - R[0] + R[4] - R[8])) / 2, R[2] - R[6]);
        double z = Math.CopySign(Math.Sqrt(Math.Max(0, 1 - R[0] - R[4] + R[8])) / 2, R[3] - R[1]);
        return new[] { w, x, y, z };
    }
    /// <summary>
    /// Reads the layout that WriteFit writes; any missing property makes GetProperty throw. Each
    /// hand_rot entry's three row arrays are flattened into nine row-major values, matching how
    /// WriteFit splits them.
    /// </summary>
    public static Result LoadFit(string path) {
        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        var r = doc.RootElement;
        var res = new Result {
            Fps = r.GetProperty("fps").GetDouble(), Cam = VfRig.Vec(r.GetProperty("cam")), Floor0 = r.GetProperty("floor0").GetDouble()
        };
        foreach (var f in r.GetProperty("frames").EnumerateArray()) {
            var fr = new FrameResult {
                T = f.GetProperty("t").GetDouble(), X = VfRig.Vec(f.GetProperty("x")),
                RootLoc = VfRig.Vec(f.GetProperty("root_loc")), Res2dPct = f.GetProperty("res2d_pct").GetDouble()
            };
            foreach (var p in f.GetProperty("quat").EnumerateObject()) fr.Quat[p.Name] = VfRig.Vec(p.Value);
            foreach (var p in f.GetProperty("hand_rot").EnumerateObject())
                fr.HandRot[p.Name] = p.Value.EnumerateArray().SelectMany(VfRig.Vec).ToArray();
            res.Frames.Add(fr);
        }
        return res;
    }
    public static void WriteFit(Result res, string path) {
        // The writer is declared after the stream, so it is disposed and flushed before the file
        // is closed.
        using var fs = File.Create(path);
        using var w = new Utf8JsonWriter(fs);
        w.WriteStartObject();
        w.WriteNumber("fps", res.Fps);
        Arr(w, "cam", res.Cam);
        w.WriteNumber("floor0", res.Floor0);
        w.WriteStartArray("frames");
        foreach (var f in res.Frames) {
            w.WriteStartObject();
            w.WriteNumber("t", f.T);
            Arr(w, "x", f.X);
            w.WriteStartObject("quat");
            foreach (var kv in f.Quat) Arr(w, kv.Key, kv.Value);
            w.WriteEndObject();
            Arr(w, "root_loc", f.RootLoc);
            w.WriteStartObject("hand_rot");
            foreach (var kv in f.HandRot) {
                w.WriteStartArray(kv.Key);
                for (int a = 0; a < 3; a++) {
                    w.WriteStartArray();
                    for (int b = 0; b < 3; b++) w.WriteNumberValue(kv.Value[a * 3 + b]);
                    w.WriteEndArray();
                }
                w.WriteEndArray();
            }
            w.WriteEndObject();
            w.WriteNumber("res2d_pct", f.Res2dPct);
            w.WriteEndObject();
        }
        w.WriteEndArray();
        w.WriteEndObject();
    }
    public static void WritePoints(Result res, string path) {
        // Gapped runs carry an absolute frame number, so a later section's
        // pose cannot imply a wrong timestamp.
        var at = new Dictionary<int, FrameResult>();
        // Keys each fit frame by round(T × Fps), so T 0.5 at 30 fps is frame 15; if two frames
        // round to the same index, the later one wins. An empty Frames list makes Max throw.
        foreach (var fr in res.Frames) at[(int)Math.Round(fr.T * res.Fps)] = fr;
        // The record count is the highest fitted index plus one, so nothing is written after the
        // last fit.
        int n = at.Keys.Max() + 1;
        using var fs = File.Create(path);
        using var w = new Utf8JsonWriter(fs);
        w.WriteStartObject();
        w.WriteNumber("fps", res.Fps);
        w.WriteStartArray("frames");
        FrameResult last = null;
        for (int j = 0; j < n; j++) {
            if (at.TryGetValue(j, out var cur)) last = cur;
            // Gaps repeat the last pose; frames before the first fit are written
            // as null pose so the record stays 1:1 with video frames.
            w.WriteStartObject();
            if (last == null) w.WriteNull("pose");
            else {
                w.WriteStartObject("pose");
                foreach (var kv in last.Points) Arr(w, kv.Key.ToString(), kv.Value);
                w.WriteEndObject();
            }
            // Every record carries an empty hand object.
            w.WriteStartObject("hand");
            w.WriteEndObject();
            w.WriteEndObject();
        }
        w.WriteEndArray();
        w.WriteEndObject();
    }
    /// <summary>
    /// Writes v as a named JSON array of numbers.
    /// </summary>
    private static void Arr(Utf8JsonWriter w, string name, double[] v) {
        w.WriteStartArray(name);
        foreach (var x in v) w.WriteNumberValue(x);
        w.WriteEndArray();
    }
    /// <summary>
    /// Yields a per-frame weight for each side with at least one holding frame. Holding frames get
    /// 1; when fade is set, frames up to ct.Fade away get a raised-cosine fade on the distance d to
    /// the nearest hold, and frames beyond get 0. With Fade 3, d of 1, 2 and 3 give about 0.854,
    /// 0.5 and 0.146. Sides with no holds yield nothing, and results are produced lazily.
    /// </summary>
    private static IEnumerable<(string, double[])> ArmContactWeights(List<Frame> frames, VfContact ct, bool fade = true) {
        foreach (var sd in new[] { "L", "R" }) {
            var holds = Enumerable.Range(0, frames.Count).Where(k => frames[k].ContactArm.Contains(sd)).ToList();
            if (holds.Count == 0) continue;
            var wgt = new double[frames.Count];
            for (int k = 0; k < frames.Count; k++) {
                int d = holds.Min(q => Math.Abs(q - k));
                wgt[k] = d == 0 ? 1 : fade && d <= ct.Fade ? 0.5 * (1 + VfDetMath.Cos(Math.PI * d / (ct.Fade + 1))) : 0;
            }
            yield return (sd, wgt);
        }
    }
    /// <summary>
    /// Reads the axis-angle at v's offset and returns how far its twist about the y axis exceeds
    /// limDeg, in units of TwistSigmaDeg, or zero inside the limit. The twist is 2 atan2 of the
    /// quaternion's y and w parts; flipping signs so that w is not negative keeps it within ±180°.
    /// A pure 60° y rotation with limit 45° and sigma 10° gives 1.5. Near-zero rotations return 0
    /// before the divide by th.
    /// </summary>
    private double TwistOver(double[] x, string v, double limDeg) {
        int o = _sl[v].Item1;
        double rx = x[o], ry = x[o + 1], rz = x[o + 2];
        double th = Math.Sqrt(rx * rx + ry * ry + rz * rz);
        if (th < 1e-12) return 0;
        double cw = VfDetMath.Cos(th / 2), sw = VfDetMath.Sin(th / 2) * ry / th;
        if (cw < 0) { cw = -cw; sw = -sw; }
        double tw = 2 * VfDetMath.Atan2(sw, cw);
        return Math.Max(0, Math.Abs(tw) - limDeg * Math.PI / 180) / (_opt.TwistSigmaDeg * Math.PI / 180);
    }
}
