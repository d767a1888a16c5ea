/*
 * Measures arm clearance against the torso field and against the other arm, and derives per-frame
 * forearm-crossing signs and foot-support flags from 2D keypoints. It also runs bounded live
 * solves for a scale term and for the arm angles, and reads root-frame points, head and hand
 * rotations and a frame result from a pose vector. Every Live method shares one lazily created
 * `_liveWork` buffer, calls Fk on it and then reads `w`. A result read from `w` therefore stays
 * valid only until the next Live call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using static NorroRia.Motion.VideoFit.VfDetMath;
using static NorroRia.Motion.VideoFit.VfMath;

namespace NorroRia.Motion.VideoFit
{
    public sealed partial class BodyFit
    {
        public double HeadSplit { get; init; }
        public bool SpineTwistLow { get; init; }
        public double Floor0 { get; }

        /// <summary>
        /// True whenever `ClavicleSigmaDeg` holds a number; a NaN sigma switches the clavicle term
        /// off.
        /// </summary>
        private bool ClavicleOn => !double.IsNaN(_opt.ClavicleSigmaDeg);

        /// <summary>
        /// Side g = 0 samples keypoints 11, 13 and 15, and g = 1 samples 12, 14 and 16. Each
        /// sample's signed torso distance, minus its radius and times 100, goes into a running
        /// minimum; a side where no sample returns a distance stays at positive infinity. With
        /// `uaOnly` only the upper-arm samples count.
        /// </summary>
        public double[] LiveSurfaceGapCm(double[] x, bool uaOnly)
        {
            if (!_opt.MeshOn) return new[] { double.NaN, double.NaN };
            // The Work buffer is created once and reused by every Live method, so it holds the
            // pose of whichever call ran last.
            var w = _liveWork ?? (_liveWork = new Work(_nb, 33)); var f = _opt.TorsoField;
            Fk(x, w);
            // After Fk, this refills `TorsoInv[k]` for each torso bone as rest matrix times
            // inverse world matrix, in the order of `VfTorsoField.Bones`. SdPosed reads these, so
            // they must be rebuilt after every Fk.
            for (int k = 0; k < VfTorsoField.Bones.Length; k++) { int bi = _bi[VfTorsoField.Bones[k]]; InvRigid(w.W[bi], w.Inv); Mul4(_rest[bi], w.Inv, w.TorsoInv[k]); }
            var outv = new double[2];
            for (int g = 0; g < 2; g++)
            {
                double mn = double.PositiveInfinity;
                // A null from SdPosed skips that sample instead of counting as zero.
                void At(double px, double py, double pz, double rad) { var dv = f.SdPosed(w.TorsoInv, px, py, pz, -1); if (dv is double d) mn = Math.Min(mn, (d - rad) * 100d); }
                var sh = w.Bp[g == 0 ? 11 : 12]; var eb = w.Bp[g == 0 ? 13 : 14]; var wr = w.Bp[g == 0 ? 15 : 16];
                // `u` blends linearly from shoulder (u = 0) to elbow (u = 1); u = 0.5 gives the
                // midpoint of the upper arm.
                foreach (var (u, rad) in MeshUa) At(sh[0] + (eb[0] - sh[0]) * u, sh[1] + (eb[1] - sh[1]) * u, sh[2] + (eb[2] - sh[2]) * u, rad);
                if (!uaOnly)
                {
                    foreach (var (u, rad) in MeshFa) At(eb[0] + (wr[0] - eb[0]) * u, eb[1] + (wr[1] - eb[1]) * u, eb[2] + (wr[2] - eb[2]) * u, rad);
                    // Hand samples start at the matrix elements 3, 7 and 11 of the middle bone and
                    // step along elements 1, 5 and 9 scaled by `_midLen`, so u = 1 reaches the
                    // bone's end.
                    var hb = w.W[_midBone[g]]; double hl = _midLen[g];
                    foreach (var (u, rad) in MeshHand) At(hb[3] + hb[1] * hl * u, hb[7] + hb[5] * hl * u, hb[11] + hb[9] * hl * u, rad);
                }
                outv[g] = mn;
            }
            return outv;
        }

        /// <summary>
        /// Takes the first tuple item of each entry in `Segs`.
        /// </summary>
        internal string[] SegNames => Segs.Select(s => s.Item1).ToArray();
        /// <summary>
        /// Returns the `BaseSegs` array itself when `lateral` is false; otherwise it builds a new
        /// array of the base entries followed by the lateral ones.
        /// </summary>
        internal static (string n, int[] a, int[] z)[] SegsFor(bool lateral)
        {
            if (!lateral) return BaseSegs;
            return BaseSegs.Concat(LateralSegs).ToArray();
        }

        /// <summary>
        /// Cached on first use: maps "L" and "R" to every variable index in that side's `ua_`,
        /// `el_` and `hand_` slices, where each `_sl` entry is (start, count).
        /// </summary>
        private Dictionary<string, HashSet<int>> _armIdx => _armIdxC ?? (_armIdxC = new[] { "L", "R" }.ToDictionary(sd => sd,
            sd => new HashSet<int>(new[] { "ua_" + sd, "el_" + sd, "hand_" + sd }.SelectMany(nm =>
                Enumerable.Range(_sl[nm].Item1, _sl[nm].Item2)))));

        // Per-frame forearm-crossing order: frames whose 2D forearms touch form runs (gaps of up to 2 frames
        // are bridged); each run takes the sign of its summed left-minus-right arm visibility, or 0 when the
        // mean falls below minVis; frames outside any run take the nearest run sign within pad frames.
        private static int[] ArmFrontOrder(VfVideo video, int pad, double minVis = double.NaN)
        {
            // Normalised image keypoints are scaled by the video width and height, so all
            // distances below are in pixels.
            int nf = video.Frames.Count;
            var mark = new bool[nf];
            for (int fi = 0; fi < nf; fi++)
            {
                // Frames without an image stay unmarked and can only be joined to a run by gap
                // bridging.
                var F = video.Frames[fi]; if (F.Image == null) continue;
                double W = video.Width, H = video.Height;
                double[] P(int x) => new[] { F.Image[x][0] * W, F.Image[x][1] * H };
                // The scale is the distance from keypoint 0 to the midpoint of 27 and 28, times
                // 1.12. At a 400 px scale, forearms closer than 20 px count as touching.
                double[] m = P(0); double[] sm = P(27), sf = P(28);
                double ax = m[0] - (sm[0] + sf[0]) / 2, ay = m[1] - (sm[1] + sf[1]) / 2;
                double sh = Math.Sqrt(ax * ax + ay * ay) * 1.12;
                // The 2D segments 13–15 and 14–16 are compared.
                if (Seg2Dist(P(13), P(15), P(14), P(16)) < 0.05 * sh) mark[fi] = true;
            }
            // An unmarked gap of one or two frames between marked frames is filled. For example, T
            // F F T becomes all T, while T F F F T is left as is. A gap that reaches the last
            // frame is never filled.
            for (int fi = 1; fi < nf; fi++)
                if (!mark[fi] && mark[fi - 1]) { int j = fi; while (j < nf && !mark[j]) j++;
                    if (j < nf && j - fi <= 2) for (int k = fi; k < j; k++) mark[k] = true; }
            // `so` holds the per-frame sign; `fz` marks frames of runs rejected by `minVis`, so
            // padding cannot fill them later.
            var so = new int[nf]; var fz = new bool[nf]; int ii = 0;
            while (ii < nf)
            {
                if (!mark[ii]) { ii++; continue; }
                int jj = ii; double vs = 0;
                while (jj < nf && mark[jj]) { var vis = video.Frames[jj].Vis; vs += vis[13] + vis[15] - vis[14] - vis[16]; jj++; }
                // A NaN `minVis` accepts every run. Otherwise the mean per-frame |vs| must reach
                // it: a 4-frame run with vs = 0.8 has mean 0.2.
                bool ok = double.IsNaN(minVis) || Math.Abs(vs) / (jj - ii) >= minVis;
                // A sum of exactly zero resolves to +1.
                for (int k = ii; k < jj; k++) { so[k] = ok ? (vs >= 0 ? 1 : -1) : 0; fz[k] = !ok; } ii = jj;
            }
            if (pad > 0)
            {
                // Padding reads from the snapshot `s`, so filled frames never spread further. When
                // both sides lie at the same distance, the earlier frame wins: with pad = 2 and s
                // = [0, 0, -1], frame 0 takes -1 at distance 2.
                var s = (int[])so.Clone();
                for (int k = 0; k < nf; k++)
                {
                    if (s[k] == 0 && !fz[k]) for (int dd = 1; dd <= pad; dd++)
                    {
                        int o2 = (k - dd >= 0 && s[k - dd] != 0) ? s[k - dd] : (k + dd < nf && s[k + dd] != 0) ? s[k + dd] : 0;
                        if (o2 != 0) { so[k] = o2; break; }
                    }
                }
            }
            return so;
        }

        /// <summary>
        /// Returns 0 when each segment's endpoints lie strictly on opposite sides of the other
        /// segment. Otherwise it returns the smallest of the four endpoint-to-segment distances. A
        /// zero-length segment projects every point onto its start.
        /// </summary>
        private static double Seg2Dist(double[] a0, double[] a1, double[] b0, double[] b1)
        {
            double cr(double[] o, double[] a, double[] b) => (a[0] - o[0]) * (b[1] - o[1]) - (a[1] - o[1]) * (b[0] - o[0]);
            double pd(double[] p, double[] a, double[] b) { double dx = b[0] - a[0], dy = b[1] - a[1], n2 = dx * dx + dy * dy;
                double t = n2 < 1e-12 ? 0 : Math.Clamp(((p[0] - a[0]) * dx + (p[1] - a[1]) * dy) / n2, 0, 1);
                return Math.Sqrt(Pow(a[0] + dx * t - p[0], 2) + Pow(a[1] + dy * t - p[1], 2)); }
            // The products must be strictly negative. Touching or collinear cases fall through to
            // the endpoint distances, which reach 0 where an endpoint lies on the other segment.
            if (cr(a0, a1, b0) * cr(a0, a1, b1) < 0 && cr(b0, b1, a0) * cr(b0, b1, a1) < 0) return 0;
            return Math.Min(Math.Min(pd(a0, b0, b1), pd(a1, b0, b1)), Math.Min(pd(b0, a0, a1), pd(b1, a0, a1)));
        }

        /// <summary>
        /// Converts both bounds from degrees to radians and writes them over every index in the
        /// named slice; for example, 90 becomes π/2.
        /// </summary>
        private void SetRange(string name, double loDeg, double hiDeg)
        {
            var (i, n) = _sl[name];
            for (int k = i; k < i + n; k++) { _lo[k] = loDeg * Math.PI / 180; _hi[k] = hiDeg * Math.PI / 180; }
        }

        // Bone axis expressed in the bone-rest frame.
        private void BoneAxisLocal(VfRig rig, string bone, double[] o)
        {
            var bn = rig.Bones[bone];
            double dx = bn.Tail[0] - bn.Head[0], dy = bn.Tail[1] - bn.Head[1], dz = bn.Tail[2] - bn.Head[2];
            double n = Norm3(dx, dy, dz); dx /= n; dy /= n; dz /= n;
            var R = _rest[_bi[bone]];
            // The unit bone direction is multiplied by the transpose of the rest matrix's upper
            // 3×3, since each output sums down a column (elements 0, 4, 8 for x).
            o[0] = R[0] * dx + R[4] * dy + R[8] * dz;
            o[1] = R[1] * dx + R[5] * dy + R[9] * dz;
            o[2] = R[2] * dx + R[6] * dy + R[10] * dz;
        }

        // Constant-world hinge axis r = unit(bone_axis × target), carried into `bone`'s rest frame.
        private double[] HingeLocal(VfRig rig, string bone, double tx, double ty, double tz)
        {
            var bn = rig.Bones[bone];
            double dx = bn.Tail[0] - bn.Head[0], dy = bn.Tail[1] - bn.Head[1], dz = bn.Tail[2] - bn.Head[2];
            double n = Norm3(dx, dy, dz); dx /= n; dy /= n; dz /= n;
            // The cross product is axis × target. For axis (0,1,0) and target (0,0,1) this gives r
            // = (1,0,0), which is then carried into the rest frame the same way as in
            // BoneAxisLocal.
            double rx = dy * tz - dz * ty, ry = dz * tx - dx * tz, rz = dx * ty - dy * tx;
            double rn = Norm3(rx, ry, rz); rx /= rn; ry /= rn; rz /= rn;
            var R = _rest[_bi[bone]];
            return new[] { R[0] * rx + R[4] * ry + R[8] * rz, R[1] * rx + R[5] * ry + R[9] * rz, R[2] * rx + R[6] * ry + R[10] * rz };
        }

        // ======================================================================
        //   detector-prior windows
        // ======================================================================

        // (nf, 2) per-foot support flags: runs of at least 4 frames where a visible foot barely moves
        // and sits no higher in the image than the other foot.
        private static bool[][] SupportFrames(VfVideo video)
        {
            int nf = video.Frames.Count; double W = video.Width, H = video.Height;
            var sup = Enumerable.Range(0, nf).Select(_ => new bool[2]).ToArray();
            for (int s = 0; s < 2; s++)
            {
                // For s = 0, keypoints 29 and 31 are this foot and 30 and 32 the other; s = 1
                // swaps them.
                int pa = s == 0 ? 29 : 30, pb = s == 0 ? 31 : 32, ja = s == 0 ? 30 : 29, jb = s == 0 ? 32 : 31;
                var mov = new bool[nf];
                for (int i = 1; i < nf; i++)
                {
                    var P = video.Frames[i - 1]; var C = video.Frames[i];
                    // A frame pair with missing data or a foot visibility below 0.5 leaves `mov`
                    // false, which splits any run there.
                    if (P.Image == null || C.Image == null || P.Vis == null || C.Vis == null) continue;
                    if (P.Vis[pa] < 0.5 || P.Vis[pb] < 0.5 || C.Vis[pa] < 0.5 || C.Vis[pb] < 0.5) continue;
                    var Q = C.Image;
                    // This uses the same body scale as ArmFrontOrder, taken from the current
                    // frame.
                    double sx = (Q[0][0] - (Q[27][0] + Q[28][0]) / 2) * W, sy = (Q[0][1] - (Q[27][1] + Q[28][1]) / 2) * H;
                    double sh = Math.Sqrt(sx * sx + sy * sy) * 1.12;
                    double xa = (P.Image[pa][0] + P.Image[pb][0]) / 2 * W, ya = (P.Image[pa][1] + P.Image[pb][1]) / 2 * H;
                    double xc = (Q[pa][0] + Q[pb][0]) / 2 * W, yc = (Q[pa][1] + Q[pb][1]) / 2 * H;
                    double dz = Math.Sqrt((xc - xa) * (xc - xa) + (yc - ya) * (yc - ya));
                    // Image y grows downward, so the larger y is the lower point. With a 400 px
                    // scale, the foot must move under 2 px and sit no more than 12 px above the
                    // other foot.
                    double a0 = Math.Max(Q[pa][1], Q[pb][1]) * H, j0 = Math.Max(Q[ja][1], Q[jb][1]) * H;
                    if (dz < 0.005 * sh && a0 >= j0 - 0.03 * sh) mov[i] = true;
                }
                int k = 0;
                while (k < nf)
                {
                    if (!mov[k]) { k++; continue; }
                    int a = k; while (k < nf && mov[k]) k++;
                    // Runs shorter than 4 frames are dropped. Frame 0 is never flagged because
                    // motion is only tested from frame 1 on.
                    if (k - a >= 4) for (int z = a; z < k; z++) sup[z][s] = true;
                }
            }
            return sup;
        }

        /// <summary>
        /// The free variables plus one extra unknown are solved, with the extra one appended last
        /// and bounded to [0.7, 1.4]. Lm is started three times, with the extra unknown at 0.95,
        /// 1.0 and 1.05, and the run with the lowest returned loss is kept.
        /// </summary>
        public (double[] xOut, double scale, double loss) LiveSolveScaled(LiveInput inp, double[] x0, double s0, double cu, double cv0,
            double zRef, int[] free, int iters, double[] camR = null)
        {
            var w = _liveWork ?? (_liveWork = new Work(_nb, 33));
            var fr = _liveFrame = LiveMakeFrame(inp);
            var full = (double[])x0.Clone();
            double[] V(Func<int, double> a, double b) => free.Select(a).Append(b).ToArray();
            // Each free variable beyond its bound yields one row of sqrt(2000) times the
            // overshoot. For lo = -0.5 and a value of -0.6 the row is about -4.47, giving 20 in
            // the squared sum. A bound at or beyond ±9 is treated as absent.
            double[] Rr(double[] q)
            {
                double[] outp = new double[free.Length + 1];
                for (int k = 0; k < free.Length; k++) { int i = free[k]; double xk = q[k], p = 0;
                    if (_lo[i] > -9.0 && xk < _lo[i]) p += xk - _lo[i]; if (_hi[i] < 9.0 && xk > _hi[i]) p += xk - _hi[i];
                    outp[k] = Math.Sqrt(2000.0) * p; }
                // `full` receives x0 with the free values put in, with its root height (third
                // entry) shifted by `-zRef`, before the image term is evaluated.
                Array.Copy(x0, full, x0.Length); for (int k = 0; k < free.Length; k++) full[free[k]] = q[k]; full[2] -= zRef;
                Fk(full, w);
                // The image term is divided by `_imgW`, which puts it on a width-relative scale
                // next to the bound rows.
                outp[free.Length] = EvalVel2dSw(w.Bp, fr, cu, cv0, s0 * q[free.Length], camR) / _imgW;
                return outp;
            }
            var lov = V(i => _lo[i], 0.7);
            var hiv = V(i => _hi[i], 1.4);
            double[] best = null; double bl = double.PositiveInfinity;
            foreach (double sMul in new[] { 0.95, 1.0, 1.05 })
            {
                var (xb, lb) = Lm(Rr, V(i => x0[i], sMul), iters, lov, hiv, 0);
                if (lb < bl) { bl = lb; best = xb; }
            }
            var xoutFull = (double[])x0.Clone();
            for (int k = 0; k < free.Length; k++) xoutFull[free[k]] = best[k];
            // Entries outside `free` keep their `x0` values; the last solved entry is returned as
            // the scale.
            return (xoutFull, best[best.Length - 1], bl);
        }

        const double kHand = 0.056, kFore = 0.054;

        // Hand-on-arm residual: middle-bone points at 50%/100% against the posed segment bp[12/11]-bp[14/13].
        private double HandOnArmRes(Work w, int sd)
        {
            // Points at 50% and 100% of the middle bone are measured against the posed segment;
            // each distance has `kHand` and 0.015 taken off, and the smaller result is kept.
            var bp = w.Bp; var elb = bp[sd == 0 ? 12 : 11]; var wr = bp[sd == 0 ? 14 : 13];
            var mb = w.W[_midBone[sd]]; double ml = _midLen[sd];
            double bl = double.PositiveInfinity;
            foreach (double f in new[] { 0.5, 1.0 })
            {
                var (d, _) = SegDist(mb[3] + mb[1] * ml * f, mb[7] + mb[5] * ml * f, mb[11] + mb[9] * ml * f, elb, wr);
                bl = Math.Min(bl, d - kHand - 0.015);
            }
            // The residual is zero until the reduced distance exceeds 0.01, then grows by 1 per
            // further 0.01. For d = 0.1: 0.1 - 0.056 - 0.015 = 0.029, then (0.029 - 0.01) / 0.01 =
            // 1.9.
            return Math.Max(0, bl - 0.01) / 0.01;
        }

        /// <summary>
        /// Cached on first use. The order is left ua, el, hand and then right, and it sets which
        /// solver position maps to which pose variable.
        /// </summary>
        private int[] ArmVarIdx() => _armVarIdx ?? (_armVarIdx = new[] { "ua_L", "el_L", "hand_L", "ua_R", "el_R", "hand_R" }
            .SelectMany(g => Enumerable.Range(_sl[g].Item1, _sl[g].Item2)).ToArray());

        /// <summary>Arm-angle phase of the one-take carried solve; returns the solved pose and a
        /// vis-equivalent residual.</summary>
        public (double[] xOut, double l1) LiveFitArms(IReadOnlyDictionary<string, (double[] uv, double[] vis)> P,
            IReadOnlyDictionary<string, (double[] uv, double[] vis)> restP)
        {
            // `x` starts at zero, so every variable outside the arm slices stays zero in the
            // returned pose.
            var w = _liveWork ?? (_liveWork = new Work(_nb, 33)); var x = new double[_nv];
            var free = ArmVarIdx();
            var loc = new Dictionary<string, double[]>();
            foreach (string sd in new[] { "L", "R" })
            {
                // The rest positions of Index_bone2 and Little_bone2 are carried into
                // Middle_bone1's rest frame through the inverse rest matrix, then kept in `loc`.
                var inv = new double[16]; InvRigid(_rest[_bi["Middle_bone1_" + sd]], inv);
                foreach (string nm in new[] { "Index_bone2", "Little_bone2" })
                {
                    var q = new double[3]; var rp = restP[nm + "_" + sd].uv;
                    MulPoint(inv, new[] { rp[0], rp[1], rp[2], 1 }, q); loc[nm + "_" + sd] = q;
                }
            }
            double[] r2(double[] dev)
            {
                var xl = new double[_nv];
                foreach (string sd in new[] { "L", "R" })
                {
                    var mb = w.W[_midBone[sd == "L" ? 0 : 1]];
                    foreach (var (n, vv) in loc)
                        if (n.EndsWith(sd))
                        {
                            var q = new double[3]; var lc = vv;
                            MulPoint(mb, new[] { lc[0], lc[1], lc[2], 1 }, q);
                            xl[_sl["hand_" + sd].Item1 + 1] += Math.PI;
                            void th(double c, double bnd) => xl[_sl["hand_" + sd].Item1 + 1] -= Math.Max(0, c - bnd) / Math.Max(0.01, q[2]);
                            th(0.02, 0.0); th(0.012, 0.006); th(-0.006, -0.012);
                            xl[_sl["hand_" + sd].Item1 + 2] += Math.Max(0, -q[1]) / Math.Max(0.01, q[2]);
                        }
                }
                var rr = new double[_lo.Length + 1];
                foreach (var f in free)
                {
                    // Free variables take the zero start plus the solver's deviation, and their
                    // bound rows are written at the variable's own index in `rr`.
                    xl[f] = x[f] + dev[Array.IndexOf(free, f)];
                    if (_lo[f] > -9) rr[f] = Math.Sqrt(2000) * Math.Min(0, xl[f] - _lo[f]);
                    if (_hi[f] < 9) rr[f] = Math.Sqrt(2000) * Math.Max(0, xl[f] - _hi[f]);
                }
                Rr(xl, P, w, rr); return rr;
            }
            double[] x0 = new double[free.Length], xlo = free.Select(i => _lo[i]).ToArray(), xhi = free.Select(i => _hi[i]).ToArray();
            // The solve starts from zero deviations, runs 200 iterations and is bounded by the
            // free variables' own limits.
            var (xb, _) = Lm(r2, x0, 200, xlo, xhi, 0);
            // Only the first `nr` rows, the total minus the free count, enter the residual:
            // sqrt(sum of squares / (nr / 3)). For example, 30 rows with a sum of 0.9 give
            // sqrt(0.09) = 0.3.
            var f2 = r2(xb); int nr = f2.Length - free.Length; double ss = 0;
            for (int k = 0; k < nr; k++) ss += f2[k] * f2[k];
            for (int k = 0; k < free.Length; k++) x[free[k]] = xb[k];
            return (x, Math.Sqrt(ss / (nr / 3.0))); // vis-equivalent residual (nf rows)
        }

        /// <summary>Closest clearance (cm) of the left forearm and hand against the right forearm and hand.</summary>
        public double LiveArmArmCm(double[] x)
        {
            // Left forearm samples and left hand samples are each measured against the right
            // forearm segment and the right middle-bone segment.
            var w = _liveWork ?? (_liveWork = new Work(_nb, 33));
            Fk(x, w);
            var bp = w.Bp; var elR = bp[14]; var wrR = bp[16];
            var hbR = w.W[_midBone[1]]; double hlR = _midLen[1];
            var h0 = new[] { hbR[3], hbR[7], hbR[11] };
            var h1 = new[] { hbR[3] + hbR[1] * hlR, hbR[7] + hbR[5] * hlR, hbR[11] + hbR[9] * hlR };
            double mn = double.PositiveInfinity;
            void Add(double px, double py, double pz, double rad)
            {
                var (dArm, t) = SegDist(px, py, pz, elR, wrR);
                double dHand = SegDist(px, py, pz, h0, h1).Item1;
                // The forearm radius tapers along the right forearm from `kFore` at t = 0 to 0.029
                // at t = 1. The hand allowance is 0.015. The sample radius comes off both, and the
                // smaller value is kept, so a negative result means overlap.
                mn = Math.Min(mn, Math.Min(dArm - (kFore - 0.024999999999999998 * t), dHand - 0.015) - rad);
            }
            var elL = bp[13]; var wrL = bp[15];
            foreach (var (u, rad) in MeshFa) Add(elL[0] + (wrL[0] - elL[0]) * u, elL[1] + (wrL[1] - elL[1]) * u, elL[2] + (wrL[2] - elL[2]) * u, rad);
            var hbL = w.W[_midBone[0]]; double hlL = _midLen[0];
            foreach (var (u, rad) in MeshHand) Add(hbL[3] + hbL[1] * hlL * u, hbL[7] + hbL[5] * hlL * u, hbL[11] + hbL[9] * hlL * u, rad);
            // Multiplying by 100 turns the minimum into centimetres.
            return mn * 100d;
        }

        /// <summary>Per-side torso-surface gap (cm) of supplied arm points: shoulder, elbow, wrist, hand start, hand end.</summary>
        public double[] LiveSurfaceGapCmArms(double[] x, (double[] sh, double[] el, double[] wr, double[] h0, double[] h1)[] arms)
        {
            // Fk here only sets the torso matrices. The arm points come from the caller, and
            // upper-arm, forearm and hand samples are always all included.
            if (!_opt.MeshOn) return new[] { double.NaN, double.NaN };
            var w = _liveWork ?? (_liveWork = new Work(_nb, 33));
            Fk(x, w); var f = _opt.TorsoField;
            for (int k = 0; k < VfTorsoField.Bones.Length; k++) { int bi = _bi[VfTorsoField.Bones[k]]; InvRigid(w.W[bi], w.Inv); Mul4(_rest[bi], w.Inv, w.TorsoInv[k]); }
            var outv = new double[2];
            for (int g = 0; g < 2; g++)
            {
                double mn = double.PositiveInfinity;
                void At(double[] a, double[] b, double u, double rad)
                {
                    var dv = f.SdPosed(w.TorsoInv, a[0] + (b[0] - a[0]) * u, a[1] + (b[1] - a[1]) * u, a[2] + (b[2] - a[2]) * u, -1);
                    // As in LiveSurfaceGapCm, a null distance skips the sample, and a side with no
                    // distance stays at positive infinity.
                    if (dv is double d) mn = Math.Min(mn, (d - rad) * 100d);
                }
                var (sh, el, wr, h0, h1) = arms[g];
                foreach (var (u, rad) in MeshUa) At(sh, el, u, rad);
                foreach (var (u, rad) in MeshFa) At(el, wr, u, rad);
                foreach (var (u, rad) in MeshHand) At(h0, h1, u, rad);
                outv[g] = mn;
            }
            return outv;
        }

        /// <summary>Unit normal of the hand plane from the four hand anchor points (cross product of the two diagonals).</summary>
        public double[] LiveHandNormal(double[] x, string sd)
        {
            // The four anchors from `_handPts` are posed by the Middle_bone1 world matrix.
            var w = _liveWork ?? (_liveWork = new Work(_nb, 33));
            Fk(x, w);
            var wm = w.W[_bi["Middle_bone1_" + sd]]; var hp = _handPts[sd];
            var lq = new double[4][]; for (int k = 0; k < 4; k++) { lq[k] = new double[3]; MulPoint(wm, hp[k].Item2, lq[k]); }
            var ic = new[] { lq[2][0] - lq[0][0], lq[2][1] - lq[0][1], lq[2][2] - lq[0][2] };
            var dc = new[] { lq[3][0] - lq[1][0], lq[3][1] - lq[1][1], lq[3][2] - lq[1][2] };
            // The normal is diagonal 0→2 crossed with diagonal 1→3, so the anchor order fixes its
            // sign.
            return Unit(ic[1] * dc[2] - ic[2] * dc[1], ic[2] * dc[0] - ic[0] * dc[2], ic[0] * dc[1] - ic[1] * dc[0]);
        }

        /// <summary>Flips the hand twist x[hand_sd..+2]: the hand quaternion times the pure wrist-axis
        /// quaternion, taken in the w &gt;= 0 hemisphere and written back as axis-angle.</summary>
        public void LiveFlipHandTwist(double[] x, string sd)
        {
            // Axis-angle is turned into a unit quaternion from half the angle; angles under 1e-12
            // use the identity.
            int i = _sl["hand_" + sd].Item1; double x0 = x[i], x1 = x[i + 1], x2 = x[i + 2];
            double theta = Math.Sqrt(x0 * x0 + x1 * x1 + x2 * x2);
            double qw = 1, qx = 0, qy = 0, qz = 0;
            if (theta > 1e-12)
            {
                double half = Math.Sin(theta / 2) / theta, c = Math.Cos(theta / 2);
                double ax = x0 * half, ay = x1 * half, az = x2 * half;
                qx = ax; qy = ay; qz = az; qw = c;
            }
            var m = _wristAxis[sd];
            // This is the product q ⊗ (0, m). With x = 0 it gives (0, m), which turns back into
            // angle π, so the slice becomes π·m for a unit m.
            double vw = -(qx * m[0] + qy * m[1] + qz * m[2]), vx = qw * m[0] + (qy * m[2] - qz * m[1]),
                vy = qw * m[1] + (qz * m[0] - qx * m[2]), vz = qw * m[2] + (qx * m[1] - qy * m[0]);
            // Keeping w ≥ 0 limits the written angle to at most π.
            if (vw < 0) { vw = -vw; vx = -vx; vy = -vy; vz = -vz; } // canonical hemisphere (w >= 0)
            double n = Math.Sqrt(vx * vx + vy * vy + vz * vz);
            double ang = 2 * Math.Atan2(n, vw);
            double s = n < 1e-12 ? 0 : ang / n;
            x[i] = vx * s; x[i + 1] = vy * s; x[i + 2] = vz * s;
        }

        public (double bend, double twist) LiveWristBendTwist(double[] x, string sd)
        {
            return WristBendTwist(x, sd);
        }

        public void LiveWrapHands(double[] x)
        {
            WrapHandRot(x);
        }

        /// <summary>Posed keypoint positions of the anchor points, in the Root frame, keyed by keypoint index.</summary>
        public Dictionary<int, double[]> LivePointsRoot(double[] x)
        {
            // Each `_pts` entry's posed point is carried through the inverse Root world matrix. A
            // repeated index overwrites the earlier entry.
            var w = _liveWork ?? (_liveWork = new Work(_nb, 33));
            Fk(x, w);
            var hIn = new double[16]; InvRigid(w.W[_bi["Root"]], hIn);
            var outp = new Dictionary<int, double[]>(_pts.Count);
            foreach (var (bi, _, lp) in _pts)
            {
                var q0 = new double[3]; MulPoint(hIn, new[] { w.Bp[bi][0], w.Bp[bi][1], w.Bp[bi][2], 1 }, q0); outp[bi] = q0;
            }
            return outp;
        }

        /// <summary>Head rotation expressed in the Root frame (row-major 3x3).</summary>
        public double[] LiveHeadInRoot(double[] x)
        {
            var w = _liveWork ?? (_liveWork = new Work(_nb, 33));
            Fk(x, w);
            // Each output entry sums down matching columns, which gives the transposed Root 3×3
            // times the Head 3×3. When Head equals Root with an orthonormal 3×3, the result is the
            // identity.
            var b = w.W[_bi["Root"]]; var h = w.W[_bi["Head"]]; var outp = new double[9];
            for (int i = 0; i < 3; i++) for (int k = 0; k < 3; k++)
                    outp[i * 3 + k] = b[i] * h[k] + b[4 + i] * h[4 + k] + b[8 + i] * h[8 + k];
            return outp;
        }

        /// <summary>Posed origins of the listed bones, in the Root frame, keyed by keypoint index.</summary>
        public Dictionary<int, double[]> LiveJointsRoot(double[] x)
        {
            // Keys 11–16, 23 and 24 follow the keypoint numbering; 100 and 101 hold Head1 and
            // Head.
            var w = _liveWork ?? (_liveWork = new Work(_nb, 33));
            Fk(x, w);
            var hIn = new double[16]; InvRigid(w.W[_bi["Root"]], hIn);
            var outp = new Dictionary<int, double[]>();
            foreach (var (jj, nm) in new[] { (11, "Upper_arm_L"), (12, "Upper_arm_R"), (13, "Lower_arm_L"), (14, "Lower_arm_R"), (15, "Middle_bone1_L"), (16, "Middle_bone1_R"),
                (23, "Thigh_L"), (24, "Thigh_R"), (100, "Head1"), (101, "Head") })
            {
                // A bone origin is read from matrix elements 3, 7 and 11, then carried into the
                // Root frame.
                var Q = w.W[_bi[nm]]; var q0 = new double[3]; MulPoint(hIn, new[] { Q[3], Q[7], Q[11], 1 }, q0); outp[jj] = q0;
            }
            return outp;
        }

        /// <summary>Frame result of Fk(x): bone quaternions, root location and hand rotations relative to rest.</summary>
        public FrameResult LiveFrameResult(double t, double[] x)
        {
            var w = _liveWork ?? (_liveWork = new Work(_nb, 33));
            Fk(x, w);
            // `x` is cloned, so later edits to the caller's vector leave this result unchanged.
            var fr = new FrameResult { T = t, X = (double[])x.Clone() };
            foreach (var nm in new[] { "Root", "Spine2", "Spine1", "Spine", "Head1", "Head" }.Concat(
                                 new[] { "L", "R" }.SelectMany(s => new[] { "Upper_arm_" + s, "Lower_arm_" + s, "Middle_bone1_" + s, "Thigh_" + s, "Shin_" + s, "Foot1_" + s })))
                fr.Quat[nm] = Quat(w.Rb[_bi[nm]]);
            var Rt = _rest[_bi["Root"]]; int iro = _sl["root_t"].Item1;
            // The root translation slice is multiplied by the transpose of the Root rest 3×3, each
            // component summing down a column.
            fr.RootLoc = new[] { Rt[0] * x[iro] + Rt[4] * x[iro + 1] + Rt[8] * x[iro + 2],
                Rt[1] * x[iro] + Rt[5] * x[iro + 1] + Rt[9] * x[iro + 2], Rt[2] * x[iro] + Rt[6] * x[iro + 1] + Rt[10] * x[iro + 2] };
            foreach (var sd in new[] { "L", "R" })
            {
                var A = w.W[_bi["Middle_bone1_" + sd]]; var Bm = _rest[_bi["Middle_bone1_" + sd]];
                var Mat = new double[9];
                // This computes the world 3×3 times the transposed rest 3×3. At the rest pose with
                // an orthonormal 3×3 it gives the identity.
                for (int i = 0; i < 3; i++) for (int k = 0; k < 3; k++)
                        Mat[i * 3 + k] = A[i * 4] * Bm[k * 4] + A[i * 4 + 1] * Bm[k * 4 + 1] + A[i * 4 + 2] * Bm[k * 4 + 2];
                fr.HandRot[sd] = Mat;
            }
            return fr;
        }
    }
}
