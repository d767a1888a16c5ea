/*
 * Runs the whole fit in stages. It first gathers the frames that have an image and fits the first
 * frame from a rest-pose guess, trying three scale starts. It then solves every frame in order,
 * starting each one from the previous result and pulling it toward that result. Optional passes
 * refine the sequence after that: a bridge prior with refit, a global solve, windowed arm-contact
 * solves, neighbour-average sweeps, or per-frame arm-only contact solves whose changes fade onto
 * nearby frames. Every pass overwrites the shared list sol in place, and the camera chosen on the
 * first frame (camUsed) is reused unchanged by all later steps. A final Fk per frame produces the
 * bone quaternions, root location, hand rotations, point positions and RMS reprojection error.
 */
using System.Diagnostics;
namespace NorroRia.Motion.VideoFit;

public sealed partial class BodyFit
{
    /// <summary>
    /// 전체 풀이. 결과는 프레임별 본 쿼터니언을 담은 <see cref="Result"/>.
    /// </summary>
    public Result Solve()
    {
        var t0 = Stopwatch.StartNew();
        // This single Work is passed to every Fk and Residuals call below, so positions read from
        // w.Bp are cloned before the next call reuses it.
        var w = new Work(_nb, 33);

        // ── 데이터 로드: 감지 있는 프레임만 ──
        int fa = (int)(_opt.From * _video.Fps), fb = (int)(_opt.To * _video.Fps);
        int fe = fb != 0 ? fb : _video.Frames.Count;
        var frames = new List<Frame>();
        // Frames without an image are skipped, so list positions used by later passes count only
        // the kept frames.
        for (int i = fa; i < fe; i++)
            if (_video.Frames[i].Image != null) frames.Add(MakeFrame(i));

        // 가림 뼈 프레임 목록(좌/우)
        _opt.BehindFrames = frames.SelectMany(f => f.Behind.Select(b => (f.J, b.pj == 15 ? "L" : "R"))).ToList();

        // 원근 보정: 시야각에서 초점거리, 주점 V = H/2
        _perspF = double.IsNaN(_opt.PerspFovDeg)
            ? 0
            : _video.Height / 2.0 / Math.Tan(_opt.PerspFovDeg / 2.0 * Math.PI / 180);
        // _perspF, computed just above, is a pixel focal length from the vertical field of view:
        // for a 1080 px height and 60°, it is 540/tan30° ≈ 935. It stays 0 when the FOV is NaN.
        // The principal point sits at mid-height.
        _perspV0 = _video.Height / 2.0;
        // Only the first kept frame sets the scale, camera and start pose. If no frame in range
        // has an image, this indexing throws.
        var fr0 = frames[0];
        // rest 자세(모든 각도 0) FK 로 골반 Y 기준값
        Fk(new double[_nv], w);
        var gt = w.Bp.Select(p => (double[])p.Clone()).ToArray();
        _perspHipY0 = (gt[23][1] + gt[24][1]) / 2;

        // 루트 시작값: 골반 중심·키 기준(상체 구동 모드면 어깨 중심·어깨 폭 기준)
        var o0 = fr0.Obs.ToDictionary(o => o.I, o => (o.X, o.Y));
        // s0 is pixels per model unit. ax is reused: first as a 2D span, then as the horizontal
        // anchor in pixels.
        double s0, ax, midv, hipz;
        if (_opt.UpperStart)
        {
            ax = o0[11].X - o0[12].X; double ay = o0[11].Y - o0[12].Y;
            // The scale is the observed 2D distance between points 11 and 12 over their 3D rest
            // distance; for example, 120 px / 0.4 gives 300.
            s0 = Math.Sqrt(ax * ax + ay * ay) / VfMath.Norm3(gt[11][0] - gt[12][0], gt[11][1] - gt[12][1], gt[11][2] - gt[12][2]);
            ax = (o0[11].X + o0[12].X) / 2; midv = (o0[11].Y + o0[12].Y) / 2;
            hipz = (gt[11][2] + gt[12][2]) / 2;
        }
        else
        {
            ax = o0[0].X - (o0[27].X + o0[28].X) / 2; double ay = o0[0].Y - (o0[27].Y + o0[28].Y) / 2;
            // Height is measured along rest Z, matching the projection v = camV − s·z used in the
            // output. For example, 600 px over a Z span of 1.7 gives s0 ≈ 353.
            s0 = Math.Sqrt(ax * ax + ay * ay) / (gt[0][2] - (gt[27][2] + gt[28][2]) / 2);
            ax = (o0[23].X + o0[24].X) / 2; midv = (o0[23].Y + o0[24].Y) / 2;
            hipz = (gt[23][2] + gt[24][2]) / 2;
        }
        // The horizontal principal point is the image centre.
        double cu = _video.Width / 2.0;
        var x0 = new double[_nv];
        // Only the first root_t component is set: the anchor's pixel offset from centre in model
        // units. For example, (1100 − 960)/350 = 0.4.
        x0[_sl["root_t"].Item1] = (ax - cu) / s0;
        double[]? best = null; double bestF = double.PositiveInfinity;
        // 마지막 변수 = 스케일 배율, 범위 0.7~1.4
        var rlo = _lo.Append(0.7).ToArray();
        var rhi = _hi.Append(1.4).ToArray();
        _opt.SolTrace?.Invoke("bp0", gt.ToList());
        _opt.SolTrace?.Invoke("x0", new List<double[]> { x0, new[] { s0, cu, midv, hipz } });
        _opt.SolTrace?.Invoke("r0", new List<double[]> { Residuals(x0, fr0, new[] { s0, cu, midv + s0 * hipz }, null, w, 0.4, 1.0, null, false) });
        // 스케일 배율 3개 다중 출발점
        foreach (double zm in new[] { 0.95, 1.0, 1.05 })
        {
            // x[..^1] strips the multiplier before Residuals sees the pose. The v offset midv +
            // s·hipz makes a rest-height anchor land on midv: with s 300, hipz 0.9 and midv 600,
            // the offset is 870 and 870 − 270 = 600.
            var (xs, fs) = Lm(x => Residuals(x[..^1], fr0, new[] { s0 * x[^1], cu, midv + s0 * x[^1] * hipz }, null, w, _opt.Theta),
                                        x0.Append(zm).ToArray(), 80, rlo, rhi);
            _opt.SolTrace?.Invoke("first" + zm, new List<double[]> { xs, new[] { fs } });
            // The lowest cost over the three starts wins, and a tie keeps the earlier start.
            if (best == null || fs < bestF) { best = xs; bestF = fs; }
        }
        // The camera is fixed here from the winning multiplier and is never re-estimated by the
        // later passes.
        var camUsed = new[] { s0 * best![^1], cu, midv + s0 * best[^1] * hipz };
        if (_opt.HandRotWrap) WrapHandRot(best);

        // x0root drops the multiplier and then carries each frame's result forward as the next
        // frame's start.
        var x0root = best![..^1];
        var sol = new List<double[]>();
        var terrs = new List<double>();
        for (int ti = 0; ti < frames.Count; ti++)
        {
            var fr = frames[ti];
            // The previous frame's solution is passed as a prior; the first frame has none.
            double[]? xprev = ti == 0 ? null : sol[^1];
            // 직전 프레임 해로 warm-start
            var (x, f) = Lm(xx => Residuals(xx, fr, null, xprev, w, _opt.Theta),
                ti > 0 ? x0root : best[..^1], 40, _lo, _hi);
            // This is assigned before the extrapolation check, so the next frame starts from this
            // result even when an extrapolated solution replaces x.
            x0root = x;
            // ── 외삽 출발점: 잔차가 최근 중앙값의 3배를 넘으면(또는 항상) 선형 외삽 값에서
            //    다시 풀어 더 나은 쪽을 채택 ──
            if (_opt.Extrapolate && ti >= 2 && terrs.Count >= 3
                && (_opt.ExtrapolateAll || f > 3 * VfMath.Median(terrs.Skip(Math.Max(0, terrs.Count - 10)).ToArray())))
            {
                // A retry needs at least two earlier solutions and three costs. The threshold uses
                // the median of up to the last ten costs: a median of 0.2 retries when f > 0.6.
                _opt.ExtrapolateTried++;
                var xp = new double[_nv];
                // Linear extrapolation per variable is 2·x[t−1] − x[t−2]; for example, 0.3 then
                // 0.5 gives 0.7. The start is unclamped, and Lm receives the bounds.
                for (int i = 0; i < _nv; i++) xp[i] = 2 * sol[ti - 1][i] - sol[ti - 2][i];
                var (xx2, f2) = Lm(v => Residuals(v, fr, null, xprev, w, _opt.Theta), xp, 40, _lo, _hi);
                // The extrapolated result is kept only if its cost is strictly lower, and the
                // counters record how often that happens.
                if (f2 < f) { _opt.ExtrapolateTaken++; _opt.ExtrapolateTakenFrames.Add(fr.J); x = xx2;  f = f2; }
            }
            if (_opt.HandRotWrap) WrapHandRot(x);
            terrs.Add(f);
            // sol stores a copy, so later in-place edits to sol entries don't alias x0root.
            sol.Add((double[])x.Clone());
        }
        Trace("forward", frames, sol, camUsed);

        // ── 브리지 구속 후 재맞춤 ──
        if (_opt.Bridge)
        {
            // BridgeRefit then re-solves the frames in order, each started from and pulled toward
            // the already-refit previous frame, so changes carry forward; frame 0 starts from
            // itself.
            BridgePrior(frames, sol, w);
            Trace("bridge", frames, sol, camUsed);
            if (_opt.BridgeRefit)
                for (int ri = 0; ri < frames.Count; ri++)
                {
                    var fr = frames[ri];
                    double[]? xpv = ri == 0 ? null : sol[ri - 1];
                    sol[ri] = Lm(x => Residuals(x, fr, null, xpv, w, _opt.Theta),
                                 ri > 0 ? sol[ri - 1] : sol[0], 40, _lo, _hi).x;
                }
        }
        // ── 팔 접촉: 전역 풀이에 가중치로 넣거나, 별도 패스로 푼다 ──
        var camT = _opt.Contact;
        // Both modes require Global and Mode "arm", and they exclude each other: when both flags
        // are set, the separate pass wins. With Mode "arm" and neither mode active, the per-frame
        // contact step further down runs instead.
        bool armPass = _opt.Global && _opt.ContactArmPass && camT != null && camT.Mode == "arm";
        bool armInGlob = _opt.Global && _opt.ContactInGlobal && camT != null && camT.Mode == "arm" && !armPass;
        // Only positive weights are appended. ContactW lives on the frame objects, so the added
        // weights stay in place for every later solve of those frames.
        if (armInGlob)
            foreach (var (sd, ws) in ArmContactWeights(frames, camT!, true))
                for (int i = 0; i < frames.Count; i++)
                    if (ws[i] > 0) frames[i].ContactW.Add((sd, ws[i]));
        if (_opt.Global)
        {
            // GlobalSolve works over all frames and rewrites sol using the fixed camera.
            GlobalSolve(frames, sol, camUsed, w);
            Trace("global", frames, sol, camUsed);
        }
        // ── 팔 접촉 2차 패스: 접촉 근처 프레임의 팔 자유도만 풀고 나머지는 고정 ──
        if (armPass)
        {
            int armPad = _opt.ContactArmPassPad;
            // With ContactArmPassSides set, the left and right arms get separate passes; otherwise
            // one pass handles both.
            foreach (var passSides in _opt.ContactArmPassSides ? new[] { new[] { "L" }, new[] { "R" } }
                                                               : new[] { new[] { "L", "R" } })
            {
                // A null fk[k] means frame k has no free variables in this pass; otherwise it
                // holds the arm variable indices free in that frame.
                var fk = new HashSet<int>[frames.Count];
                foreach (var (sd, ws) in ArmContactWeights(frames, camT!, _opt.ContactArmPassFade)
                                        .Where(p => passSides.Contains(p.Item1)))
                {
                    for (int i = 0; i < frames.Count; i++)
                        if (ws[i] > 0) frames[i].ContactW.Add((sd, ws[i]));
                    // If a side has weights but no contact frames, Min on the empty list throws
                    // when pad is not negative.
                    var cideal = Enumerable.Range(0, frames.Count).Where(i => frames[i].ContactArm.Contains(sd)).ToList();
                    // For example, with pad 3 and a contact at frame 10, frames 7–13 get that
                    // arm's variables.
                    for (int k = 0; k < frames.Count; k++)
                        // 접촉 프레임에서 ±pad 안(pad < 0 이면 전부)의 프레임에 팔 자유도 부여
                        if (armPad < 0 || cideal.Min(q => Math.Abs(q - k)) <= armPad)
                            (fk[k] ??= new HashSet<int>()).UnionWith(_armIdx[sd]);
                }
                var swArm = System.Diagnostics.Stopwatch.StartNew();
                // 자유 프레임 뒤 4프레임 안에 또 자유 프레임이 있으면 한 구간으로 묶고,
                // 앞뒤 2프레임을 고정 여유로 붙여 부분 전역 풀이
                int jj = 0;
                // In an example with free frames 5, 6 and 9, the gap after 6 is within four
                // frames, so the run grows to 5–9 and is padded to 3–11.
                while (jj < frames.Count)
                {
                    if (fk[jj] == null) { jj++; continue; }
                    int j2 = jj;
                    while (j2 + 1 < frames.Count
                           && (fk[j2 + 1] != null
                               || Enumerable.Range(j2 + 1, Math.Min(4, frames.Count - j2 - 1))
                                            .Any(q => fk[q] != null))) j2++;
                    int lo2 = Math.Max(0, jj - 2), hi2 = Math.Min(frames.Count - 1, j2 + 2);
                    // GetRange copies the list, not the arrays, so the entries GlobalSolve leaves
                    // in subSol are copied back into sol afterwards.
                    var subSol = sol.GetRange(lo2, hi2 - lo2 + 1);
                    // The matching slice of fk tells GlobalSolve which variables are free in each
                    // frame; padding frames have null entries.
                    GlobalSolve(frames.GetRange(lo2, hi2 - lo2 + 1), subSol, camUsed, w,
                                fk[lo2..(hi2 + 1)]);
                    for (int j3 = lo2; j3 <= hi2; j3++) sol[j3] = subSol[j3 - lo2];
                    jj = j2 + 1;
                }
                // The time accumulates across sides and across calls.
                _opt.ContactPassMs += swArm.Elapsed.TotalMilliseconds;
            }
            Trace("contact", frames, sol, camUsed);
        }
        // ── 이웃 평균 스윕 — 전역 풀이에서는 생략 ──
        for (int sw = 0; sw < (_opt.Global ? 0 : _opt.Sweeps); sw++)
        {
            // Sweeps update in place, so frame i is pulled toward an already-updated frame i−1 and
            // the not-yet-updated frame i+1.
            for (int i = 0; i < frames.Count; i++)
            {
                var nb = new List<double[]>();
                if (i - 1 >= 0) nb.Add(sol[i - 1]);
                if (i + 1 < sol.Count) nb.Add(sol[i + 1]);
                var xm = new double[_nv];
                for (int d = 0; d < _nv; d++) { double s = 0; foreach (var v in nb) s += v[d]; xm[d] = s / nb.Count; }
                var fr = frames[i];
                sol[i] = Lm(x => Residuals(x, fr, null, xm, w, _opt.Theta),
                            sol[i], 20, _lo, _hi).x;
            }
        }
        // ── 팔 접촉 보정 — 접촉 프레임마다 그 팔만 1프레임 국소 풀이 ──
        if (camT != null && camT.Mode == "arm" && !armInGlob && !armPass)
        {
            // preSol snapshots the solutions before the contact fixes so that each fix can be
            // measured as a delta for fading.
            var preSol = sol.Select(v => (double[])v.Clone()).ToList();
            for (int k = 0; k < frames.Count; k++)
            {
                var fr = frames[k];
                foreach (var sd in fr.ContactArm)
                {
                    // Only that arm's variables are solved. The wrapper copies bas and overwrites
                    // the arm entries, so the rest of the pose stays at its current value.
                    var idx = ArmIdx(sd);
                    var bas = (double[])sol[k].Clone();
                    var nb = new List<double[]>();
                    if (k - 1 >= 0) nb.Add(sol[k - 1]);
                    if (k + 1 < sol.Count) nb.Add(sol[k + 1]);
                    var xm = new double[_nv];
                    // Neighbours come from sol as it is being edited, so frame k−1 may already
                    // include its own correction.
                    for (int d = 0; d < _nv; d++) xm[d] = nb.Sum(v => v[d]) / nb.Count;
                    var side = new List<string> { sd };
                    var xr = Lm(v =>
                                {
                                    var xf = (double[])bas.Clone();
                                    for (int q = 0; q < idx.Length; q++) xf[idx[q]] = v[q];
                                    return Residuals(xf, fr, null, xm, w, _opt.Theta, 1.0, side);
                                },
                                idx.Select(i => bas[i]).ToArray(), 40,
                                idx.Select(i => _lo[i]).ToArray(), idx.Select(i => _hi[i]).ToArray()).x;
                    // The solved arm values are written back into frame k only.
                    for (int q = 0; q < idx.Length; q++) sol[k][idx[q]] = xr[q];
                }
            }
            if (camT.Fade > 0)
            {
                // 접촉 프레임의 보정량(보정 후 − 보정 전)을 가장 가까운 접촉에서 ±Fade 프레임까지
                // 코사인 가중으로 이웃 비접촉 프레임에 번지게 한다
                var armDelta = new Dictionary<(string s, int k), (int[] idx, double[] d)>();
                var faded = new List<(int j, string sd)>();
                for (int k = 0; k < frames.Count; k++)
                    foreach (var sd in frames[k].ContactArm)
                    {
                        var idx = ArmIdx(sd);
                        // Each delta is the corrected value minus the snapshot, over that arm's
                        // indices.
                        armDelta[(sd, k)] = (idx, idx.Select(i => sol[k][i] - preSol[k][i]).ToArray());
                    }
                foreach (var sd in new[] { "L", "R" })
                {
                    var ks = armDelta.Keys.Where(q => q.s == sd).Select(q => q.k).Order().ToList();
                    for (int k = 0; k < frames.Count; k++)
                    {
                        if (frames[k].ContactArm.Contains(sd) || ks.Count == 0) continue;
                        // ks is ascending and the comparison is strict, so on a tie the earlier
                        // contact frame supplies the delta.
                        int near = ks[0];
                        foreach (var c in ks)
                            if (Math.Abs(c - k) < Math.Abs(near - k)) near = c;
                        int dist = Math.Abs(near - k);
                        if (dist > camT.Fade) continue;
                        var (idx, dlt) = armDelta[(sd, near)];
                        // The cosine weight falls with distance: for Fade 3, distance 1 gives
                        // ≈0.854 and distance 3 gives ≈0.146. Results are clamped to the variable
                        // bounds.
                        double wt = 0.5 * (1.0 + VfDetMath.Cos(Math.PI * dist / (camT.Fade + 1)));
                        for (int q = 0; q < idx.Length; q++)
                            sol[k][idx[q]] = Math.Clamp(sol[k][idx[q]] + wt * dlt[q], _lo[idx[q]], _hi[idx[q]]);
                        faded.Add((k, sd));
                    }
                }
                // ── 번진 프레임 재맞춤(clear/mesh) — 그 팔만 1프레임 국소 ──
                if (_opt.ClearOn || _opt.MeshOn)
                    foreach (var (j, sd) in faded)
                    {
                        // Faded frames are visited side by side in frame order, and each one is
                        // pulled toward the current mean of its neighbours.
                        var idx = ArmIdx(sd);
                        var bas = (double[])sol[j].Clone();
                        var xm = new double[_nv];
                        var nb = new List<double[]>();
                        if (j - 1 >= 0) nb.Add(sol[j - 1]);
                        if (j + 1 < sol.Count) nb.Add(sol[j + 1]);
                        for (int d = 0; d < _nv; d++)
                            xm[d] = nb.Sum(v => v[d]) / nb.Count;
                        var fr = frames[j];
                        var xr = Lm(v =>
                                    {
                                        var xf = (double[])bas.Clone();
                                        for (int q = 0; q < idx.Length; q++) xf[idx[q]] = v[q];
                                        return Residuals(xf, fr, null, xm, w, _opt.Theta);
                                    },
                                    idx.Select(i => bas[i]).ToArray(), 20,
                                    idx.Select(i => _lo[i]).ToArray(), idx.Select(i => _hi[i]).ToArray()).x;
                        for (int q = 0; q < idx.Length; q++) sol[j][idx[q]] = xr[q];
                    }
            }
        }
        // From here on, sol is final.
        Trace("final", frames, sol, camUsed);
        // ── 출력 ── 프레임별 본 쿼터니언
        var res = new Result { Fps = _video.Fps, Cam = camUsed, Floor0 = Floor0 };
        // Root's rest matrix is read in blocks of four: entries 0, 4 and 8 form the first row used
        // for RootLoc.
        var rest0 = _rest[_bi["Root"]];
        for (int fi = 0; fi < frames.Count; fi++)
        {
            var fr = frames[fi];
            var x = sol[fi];
            // This pass calls Fk once per frame, so the w values read below belong to this frame.
            Fk(x, w);
            double res2 = 0;
            // camr is the per-frame camera that CamAt builds from camUsed and the posed points.
            // Its projection is u = c1 + c0·x and v = c2 − c0·z.
            var camr = CamAt(camUsed, w.Bp);
            foreach (var (j, ox, oy, _) in fr.Obs)
            {
                var p = w.Bp[j];
                double u = camr[1] + camr[0] * p[0], v = camr[2] - camr[0] * p[2];
                // Each error is a percentage of fr.Hpx, so 5 px against 500 px is 1%. Res2dPct is
                // the RMS of these percentages.
                double pct = Math.Sqrt(VfDetMath.Pow(u - ox, 2) + VfDetMath.Pow(v - oy, 2)) / fr.Hpx * 100;
                res2 += pct * pct;
            }
            var fres = new FrameResult { T = fr.T, X = (double[])x.Clone(),
                Res2dPct = Math.Sqrt(res2 / fr.Obs.Count), Cam = (double[])camr.Clone() };
            foreach (var n in new[] { "Root", "Spine2", "Spine1", "Spine", "Head1", "Head" }
                .Concat(new[] { "L", "R" }.SelectMany(s => new[] { "Upper_arm_" + s, "Lower_arm_" + s,
                    "Middle_bone1_" + s, "Thigh_" + s, "Shin_" + s, "Foot1_" + s })))
                fres.Quat[n] = Quat(w.Rb[_bi[n]]);
            // The clavicle bone's name comes from ClavicleBone, with the side suffix added.
            if (ClavicleOn)
                foreach (var s in new[] { "L", "R" })
                {
                    var en = _opt.ClavicleBone + "_" + s;
                    fres.Quat[en] = Quat(w.Rb[_bi[en]]);
                }
            // root_t 를 Root 의 rest 회전으로 옮긴 위치
            int t0r = _sl["root_t"].Item1;
            // RootLoc is the rest matrix applied to root_t: row r uses entries r, r+4 and r+8.
            fres.RootLoc = new[] { rest0[0] * x[t0r] + rest0[4] * x[t0r + 1] + rest0[8] * x[t0r + 2],
                                   rest0[1] * x[t0r] + rest0[5] * x[t0r + 1] + rest0[9] * x[t0r + 2],
                                   rest0[2] * x[t0r] + rest0[6] * x[t0r + 1] + rest0[10] * x[t0r + 2] };
            foreach (var s in new[] { "L", "R" })
            {
                // Entry (r, c) of mrel is the dot product of the first three values of W's r-th
                // block of four with those of Ra's c-th block.
                var W = w.W[_bi["Middle_bone1_" + s]]; var Ra = _rest[_bi["Middle_bone1_" + s]];
                var mrel = new double[9];
                for (int r = 0; r < 3; r++) for (int c = 0; c < 3; c++)
                    mrel[r * 3 + c] = W[r * 4] * Ra[c * 4] + W[r * 4 + 1] * Ra[c * 4 + 1] + W[r * 4 + 2] * Ra[c * 4 + 2];
                fres.HandRot[s] = mrel;
            }
            // 관측 지점의 월드 좌표
            foreach (var (i, _, _) in _pts)
                fres.Points[i] = (double[])w.Bp[i].Clone();
            res.Frames.Add(fres);
        }
        // The elapsed time covers the entire solve, including the output loop.
        res.SolveSeconds = t0.Elapsed.TotalSeconds;
        return res;
    }
}
