/*
 * Poses every garment for one frame, working in place on the flat xyz arrays in Out, one array per
 * garment. It skins the garments, puffs and puff bases with the bone matrices, then runs hanging
 * bones, sleeve and cuff pushes against the shared arm, tucks between garment pairs, and, for
 * garments with tiers, the tier, puff, leg, hand and ribbon steps. Per-frame Last* counters and
 * timings are reset and then filled as it goes, and StageHook gets a snapshot after each stage
 * when it is set. StageCompare keeps each stage's values or an FNV-1a fingerprint from one run,
 * and checks a later run against them stage by stage in the same order.
 */
using System.Numerics;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Threading;
using static NorroRia.Bake.GarmentBaker;

namespace NorroRia.Bake;

public static partial class LightGarments
{
    public sealed partial class LightLive
    {
        /// <summary>
        /// 骨の行列から一コマ分の衣裳を作る。骨で動かし、揺れ骨、袖、寄せ、段・パフ・縁飾り・リボンの順に処理する。
        /// </summary>
        private void EvaluateCore(float[] M, int mo)
        {
            LivePlan plan = Plan;
            LivePlan.GarmentPlan[] gs = plan.Garments;
            long t0 = Stopwatch.GetTimestamp();
            for (int g = 0; g < gs.Length; g++)
            {
                DressTiers tiers = gs[g].Garment.Tiers;
                // The last argument is -1 when the garment has no tiers or TierSkinAll is set;
                // otherwise it is tiers.BaseCount, the same count later handed to
                // PushOutHandsToward.
                SkinFrame(gs[g].Rest, gs[g].Idx, gs[g].W, M, mo, Out[g], 0, tiers != null && !TierSkinAll ? tiers.BaseCount : -1);
            }
            long t1 = Stopwatch.GetTimestamp();
            for (int g = 0; g < gs.Length; g++)
            {
                // Puff vertices sit inside the garment's own array starting at vertex puff.First,
                // so this pass runs after the garment pass and writes that range at offset
                // First*3.
                foreach (PuffSleeve.Fitted puff in gs[g].Puffs)
                    SkinFrame(puff.Rest, puff.Idx, puff.W, M, mo, Out[g], puff.First * 3, -1);
            }
            for (int g = 0; g < gs.Length; g++)
            {
                float[] baseNow = PuffBaseNow[g];
                if (baseNow == null) continue;
                foreach (PuffSleeve.Fitted puff in gs[g].Puffs)
                    SkinFrame(puff.RestBase, puff.Idx, puff.W, M, mo, baseNow, (puff.First - gs[g].Puffs[0].First) * 3, -1);
            }
            // These counters are built up with += and Max over all garments below, so they must be
            // zeroed before any stage runs.
            LastPuffMoved = 0;
            LastPuffWorstCm = 0f;
            LastPuffSquashed = 0;
            LastPuffSquashMaxCm = 0f;
            LastPuffArmMoved = 0;
            LastPuffArmWorstCm = 0f;
            LastPuffGuarded = 0;
            long t2 = Stopwatch.GetTimestamp();
            if (StageHook != null)
            {
                for (int g = 0; g < gs.Length; g++)
                    Snap("骨で動かす " + gs[g].Id, Out[g]);
            }
            for (int g = 0; g < gs.Length; g++)
            {
                // _hang[g] carries this garment's hanging-bone state from one frame to the next,
                // and Time is passed along with it.
                HangingBones hang = gs[g].Hang;
                if (hang != null)
                    hang.Apply(M, mo, Out[g], _hang[g], Time);
            }
            if (StageHook != null)
            {
                for (int g = 0; g < gs.Length; g++)
                {
                    if (gs[g].Hang != null)
                        Snap("揺れ骨 " + gs[g].Id, Out[g]);
                }
            }
            long t3 = Stopwatch.GetTimestamp();
            LivePlan.ArmPlan arm = plan.Arm;
            if (arm != null && _armNeeded)
            {
                // The arm is skinned once into the shared _arm buffer and reused by every garment
                // below; ElbowFix, when present, supplies the rest pose in place of arm.Rest.
                SkinFrame(ElbowFix?.RestFor(M, mo) ?? arm.Rest, arm.Idx, arm.W, M, mo, _arm, 0, -1);
                for (int g = 0; g < gs.Length; g++)
                {
                    LivePlan.GarmentPlan gp = gs[g];
                    // Garments with puffs are skipped here, because their arms are pushed per puff
                    // in the puff stage using PuffArmPush.
                    if (gp.ArmPush == null || gp.Puffs.Length != 0) continue;
                    if (gp.Shrink != null)
                        SleeveFitFrame(Out[g], gp.Side, gp.Shrink, _arm, 0, arm.Part);
                    gp.ArmPush.Frame(_arm, Out[g], _armWs[g], null, null, null, null);
                    if (gp.Cuff)
                    {
                        // Closing and tucking the cuff can move points back into the arm, so a
                        // second push follows with its own workspace, _armWs2, which leaves the
                        // first push's workspace untouched.
                        CloseCuffFrame(Out[g], gp.Side, _arm, 0, arm.Part, gp.NbS);
                        if (TuckUnderForearm)
                            TuckUnderForearmFrame(Out[g], gp.Side, _arm, 0, arm.Part, gp.NbS, ArmPushCm);
                        gp.ArmPush.Frame(_arm, Out[g], _armWs2[g], null, null, null, null);
                    }
                    if (StageHook != null)
                        Snap("袖 " + gp.Id, Out[g]);
                }
            }
            long t4 = Stopwatch.GetTimestamp();
            // Tucks run in plan order, each pushing the inner garment out of the outer one, so a
            // later tuck sees the result of earlier ones.
            for (int k = 0; k < plan.Tucks.Length; k++)
            {
                LivePlan.TuckStep tuck = plan.Tucks[k];
                // For a radial tuck the inner garment is copied before the push, so RadialFrame
                // can compare the pre-push positions with the pushed ones; its result then
                // replaces the inner array.
                if (tuck.Radial)
                    Array.Copy(Out[tuck.Inner], _pre[k], Out[tuck.Inner].Length);
                tuck.Prep.Frame(Out[tuck.Outer], Out[tuck.Inner], _tuckWs[k], null, null, null, null);
                if (tuck.Radial)
                {
                    float[] radial = RadialFrame(_pre[k], Out[tuck.Inner], Out[tuck.Outer], tuck.CoverTorso, tuck.Nb, 0.2f, tuck.FirstMovable, tuck.AboveCm);
                    Array.Copy(radial, Out[tuck.Inner], radial.Length);
                }
                if (StageHook != null)
                    Snap("寄せる " + gs[tuck.Inner].Id + "→" + gs[tuck.Outer].Id, Out[tuck.Inner]);
            }
            // The smallest squash factor over all garments wins below, so the frame starts at 1
            // with no location.
            LastSquashK = 1f;
            LastSquashAt = "";
            long t5 = Stopwatch.GetTimestamp();
            // These tick totals add up every garment's tier-stage steps and go into StageProf only
            // when StageProfOn is set.
            long tierTicks = 0L, puffTicks = 0L, legTicks = 0L, handTicks = 0L, ornTicks = 0L;
            for (int g = 0; g < gs.Length; g++)
            {
                DressTiers tiers = gs[g].Garment.Tiers;
                if (tiers == null) continue;

                // 段
                long a0 = Stopwatch.GetTimestamp();
                HangingBones hang = gs[g].Hang;
                // HandMode "0" turns off every hand push; otherwise tiers.Frame calls this
                // callback with its points, and the push is spread three steps further only when
                // some point was actually pushed.
                if (hang != null && HangingBones.HandMode != "0")
                {
                    hang.ResetHandCount();
                    HangingBones.State state = _hang[g];
                    float[] tierDisp = _tierDisp[g];
                    bool[] tierMoved = _tierMoved[g];
                    tiers.Frame(Out[g], pts =>
                    {
                        hang.PushOutHandsToward(pts, tiers.BaseCount, tiers.Sources, state, HangingBones.TierHandMarginCm, tierDisp, tierMoved, HangingBones.TierLowExtraCm);
                        if (hang.LastHandPushed > 0)
                            tiers.SpreadHandPush(pts, tierDisp, tierMoved, 3);
                    });
                }
                else
                {
                    tiers.Frame(Out[g], null);
                }
                long a1 = Stopwatch.GetTimestamp();
                tierTicks += a1 - a0;
                if (StageHook != null)
                    Snap("段 " + gs[g].Id, Out[g]);

                // パフ
                TuckInside.Prepared puffPush = gs[g].PuffPush;
                if (puffPush != null)
                {
                    float[] outG = Out[g];
                    float[] body = _puffBody[g];
                    long p0 = Stopwatch.GetTimestamp();
                    LivePlan.ArmPlan puffBody = gs[g].PuffBody;
                    // The body the puff is pushed out of is either skinned from its own plan or
                    // gathered from this garment's vertices through PuffOuterMap.
                    if (puffBody != null)
                    {
                        SkinFrame(puffBody.Rest, puffBody.Idx, puffBody.W, M, mo, body, 0, -1);
                    }
                    else
                    {
                        int[] outerMap = gs[g].PuffOuterMap;
                        for (int k = 0; k < outerMap.Length; k++)
                        {
                            int s = outerMap[k] * 3;
                            body[k * 3] = outG[s];
                            body[k * 3 + 1] = outG[s + 1];
                            body[k * 3 + 2] = outG[s + 2];
                        }
                    }
                    long p1 = Stopwatch.GetTimestamp();
                    int[] map = gs[g].PuffMap;
                    float[] buf = _puffBuf[g];
                    float[] pre = _puffPre[g];
                    // The puff range is saved before any push, because GuardFolds later compares
                    // the pushed result with these positions.
                    if (pre != null)
                        Array.Copy(outG, gs[g].Puffs[0].First * 3, pre, 0, pre.Length);
                    // map lists the garment vertices the puff push works on; they are gathered
                    // into the compact buf so buffer index k stands for garment vertex map[k].
                    for (int k = 0; k < map.Length; k++)
                    {
                        int s = map[k] * 3;
                        buf[k * 3] = outG[s];
                        buf[k * 3 + 1] = outG[s + 1];
                        buf[k * 3 + 2] = outG[s + 2];
                    }
                    Vector3[] dirs = _puffDir[g];
                    if (dirs != null)
                    {
                        foreach (PuffSleeve sleeve in gs[g].Garment.Tiers.Puffs)
                            sleeve.RadialDirs(outG, dirs, sleeve.First - gs[g].Garment.Tiers.Puffs[0].First);
                    }
                    float[] squash = _puffSq[g];
                    if (squash != null)
                    {
                        float[] baseNow = PuffBaseNow[g];
                        if (baseNow != null)
                        {
                            int first = gs[g].Puffs[0].First;
                            int baseCount = baseNow.Length / 3;
                            float gap = gs[g].Garment.Tiers.Puffs[0].GapCm;
                            // Each squash vector is the part of a vertex's offset from its skinned
                            // base that lies beyond the gap. For gap 1 cm and an offset 3 cm long,
                            // f = 1 - 1/3, giving a 2 cm vector along the offset. Vertices within
                            // gap + 0.001 cm, or outside the base range, keep zero.
                            for (int k = 0; k < map.Length; k++)
                            {
                                int v = map[k] - first;
                                squash[k * 3] = squash[k * 3 + 1] = squash[k * 3 + 2] = 0f;
                                if (v < 0 || v >= baseCount) continue;
                                float dx = buf[k * 3] - baseNow[v * 3];
                                float dy = buf[k * 3 + 1] - baseNow[v * 3 + 1];
                                float dz = buf[k * 3 + 2] - baseNow[v * 3 + 2];
                                float len = MathF.Sqrt(dx * dx + dy * dy + dz * dz);
                                if (!(len <= gap + 0.001f))
                                {
                                    float f = 1f - gap / len;
                                    squash[k * 3] = dx * f;
                                    squash[k * 3 + 1] = dy * f;
                                    squash[k * 3 + 2] = dz * f;
                                }
                            }
                        }
                    }
                    long p2 = Stopwatch.GetTimestamp();
                    (int puffMoved, float puffWorst) = puffPush.Frame(_puffBody[g], buf, _puffWs[g], _puffPushed[g], _puffDir[g], _puffSq[g], _puffFirst[g]);
                    long p3 = Stopwatch.GetTimestamp();
                    long armSkinTicks = 0L;
                    long armPushTicks = 0L;
                    bool[] armHit = _puffArmHit[g];
                    // Arm hits are cleared every frame and rebuilt from each arm's push below, and
                    // the fold guard reads them.
                    if (armHit != null)
                        Array.Clear(armHit);
                    LastPuffSquashed += puffPush.LastSquashed;
                    LastPuffSquashMaxCm = MathF.Max(LastPuffSquashMaxCm, puffPush.LastSquashMaxCm);
                    // For each arm, its body is skinned, the subset of buf it affects is gathered
                    // through sub, pushed, and scattered back into buf, so a later arm sees
                    // earlier arms' moves.
                    for (int a = 0; a < gs[g].PuffArmPush.Length; a++)
                    {
                        long s0 = Stopwatch.GetTimestamp();
                        LivePlan.ArmPlan armBody = gs[g].PuffArmBody[a];
                        float[] armPts = _puffArmBody[g][a];
                        SkinFrame(armBody.Rest, armBody.Idx, armBody.W, M, mo, armPts, 0, -1);
                        long s1 = Stopwatch.GetTimestamp();
                        armSkinTicks += s1 - s0;
                        int[] sub = gs[g].PuffArmSub[a];
                        float[] subBuf = _puffArmBuf[g][a];
                        bool[] subHit = _puffArmHitSub[g][a];
                        for (int k = 0; k < sub.Length; k++)
                        {
                            int s = sub[k] * 3;
                            subBuf[k * 3] = buf[s];
                            subBuf[k * 3 + 1] = buf[s + 1];
                            subBuf[k * 3 + 2] = buf[s + 2];
                        }
                        (int armMoved, float armWorst) = gs[g].PuffArmPush[a].Frame(armPts, subBuf, _puffArmWs[g][a], subHit, null, null, null);
                        for (int k = 0; k < sub.Length; k++)
                        {
                            int s = sub[k] * 3;
                            buf[s] = subBuf[k * 3];
                            buf[s + 1] = subBuf[k * 3 + 1];
                            buf[s + 2] = subBuf[k * 3 + 2];
                        }
                        // sub holds buf positions, so hitAll is indexed by map position k, the
                        // same indexing the fold guard uses with firstReach.
                        bool[] hitAll = _puffArmHit[g];
                        if (hitAll != null)
                        {
                            for (int k = 0; k < sub.Length; k++)
                            {
                                if (subHit[k])
                                    hitAll[sub[k]] = true;
                            }
                        }
                        armPushTicks += Stopwatch.GetTimestamp() - s1;
                        LastPuffArmMoved += armMoved;
                        LastPuffArmWorstCm = MathF.Max(LastPuffArmWorstCm, armWorst);
                    }
                    // Only after every push is done does buf go back into the garment array,
                    // through the same map.
                    for (int k = 0; k < map.Length; k++)
                    {
                        int s = map[k] * 3;
                        outG[s] = buf[k * 3];
                        outG[s + 1] = buf[k * 3 + 1];
                        outG[s + 2] = buf[k * 3 + 2];
                    }
                    if (pre != null)
                    {
                        int first0 = gs[g].Puffs[0].First;
                        foreach (PuffSleeve sleeve in gs[g].Garment.Tiers.Puffs)
                        {
                            bool[]? fresh = null;
                            bool[] mark = _puffNew[g];
                            float[] firstReach = _puffFirst[g];
                            bool[] hitAll = _puffArmHit[g];
                            // Marks grid cells of this sleeve whose vertex was pushed at least
                            // PuffFoldGuardOldReachCm on first reach or hit by an arm, and passes
                            // them to GuardFolds as fresh; without all three arrays fresh stays
                            // null.
                            if (mark != null && firstReach != null && hitAll != null)
                            {
                                Array.Clear(mark);
                                float reach = PuffFoldGuardOldReachCm;
                                for (int k = 0; k < map.Length; k++)
                                {
                                    int c = map[k] - sleeve.First;
                                    if (c >= 0 && c < sleeve.GridCount && (firstReach[k] >= reach || hitAll[k]))
                                        mark[c] = true;
                                }
                                bool[]? tmp = _puffNewTmp;
                                // One scratch array is kept and only grown, never shrunk, so it
                                // can be longer than this sleeve's grid.
                                if (tmp == null || tmp.Length < mark.Length)
                                {
                                    tmp = new bool[mark.Length];
                                    _puffNewTmp = tmp;
                                }
                                // Each pass grows the marks by one ring of neighbours. tmp holds
                                // the marks at the start of the pass, so cells marked during a
                                // pass do not spread until the next one.
                                for (int ring = 0; ring < PuffFoldGuardRing; ring++)
                                {
                                    Array.Copy(mark, tmp, sleeve.GridCount);
                                    for (int r = 0; r < sleeve.Rows; r++)
                                    {
                                        for (int c = 0; c < sleeve.Cols; c++)
                                        {
                                            if (!tmp[r * sleeve.Cols + c]) continue;
                                            for (int dr = -1; dr <= 1; dr++)
                                            {
                                                for (int dc = -1; dc <= 1; dc++)
                                                {
                                                    int rr = r + dr;
                                                    if (rr >= 0 && rr < sleeve.Rows)
                                                        mark[rr * sleeve.Cols + (c + dc + sleeve.Cols) % sleeve.Cols] = true;
                                                }
                                            }
                                        }
                                    }
                                }
                                fresh = mark;
                            }
                            // pre starts at the first puff, so each sleeve's offset is taken
                            // relative to first0, as in the skinning of PuffBaseNow.
                            LastPuffGuarded += sleeve.GuardFolds(outG, pre, (sleeve.First - first0) * 3, 60f, PuffFoldGuardMarginDeg, PuffFoldGuard, _puffMark[g], fresh);
                        }
                    }
                    long p4 = Stopwatch.GetTimestamp();
                    // PuffProf slots are body, gather and squash, puff push, arm skinning, arm
                    // pushes, and the rest up to p4, with slot 6 counting calls; Interlocked lets
                    // several evaluations add to the same totals.
                    Interlocked.Add(ref PuffProf[0], p1 - p0);
                    Interlocked.Add(ref PuffProf[1], p2 - p1);
                    Interlocked.Add(ref PuffProf[2], p3 - p2);
                    Interlocked.Add(ref PuffProf[3], armSkinTicks);
                    Interlocked.Add(ref PuffProf[4], armPushTicks);
                    Interlocked.Add(ref PuffProf[5], p4 - p3 - armSkinTicks - armPushTicks);
                    Interlocked.Increment(ref PuffProf[6]);
                    LastPuffMoved += puffMoved;
                    LastPuffWorstCm = Math.Max(LastPuffWorstCm, puffWorst);
                    if (StageHook != null)
                        Snap("パフを体の外へ " + gs[g].Id, Out[g]);
                }
                long a2 = Stopwatch.GetTimestamp();
                puffTicks += a2 - a1;

                // 縁飾りを脚の外へ
                if (hang != null)
                    hang.PushOut(Out[g], tiers.LegReachRange.Item1, tiers.LegReachRange.Item2, _hang[g], TrimLegMarginCm);
                long a3 = Stopwatch.GetTimestamp();
                legTicks += a3 - a2;
                if (StageHook != null)
                    Snap("縁飾りを脚の外へ " + gs[g].Id, Out[g]);

                // 段を手の外へ
                if (hang != null && HangingBones.HandMode != "0")
                {
                    hang.PushOutHands(Out[g], tiers.LegReachRange.Item1, tiers.LegReachRange.Item2, _hang[g], HangingBones.TrimHandMarginCm);
                    if (StageHook != null)
                        Snap("段を手の外へ " + gs[g].Id, Out[g]);
                }
                long a4 = Stopwatch.GetTimestamp();
                handTicks += a4 - a3;

                // リボンを手で縮める
                DressOrnaments orn = tiers.Ornaments;
                if (orn != null && plan.HandGroups.Length != 0 && OrnHands)
                {
                    // _activeHands is cleared for each garment, and a hand's full point set is
                    // skinned and added only when its skinned centre lies within hg.Radius of some
                    // ribbon.
                    _activeHands.Clear();
                    for (int h = 0; h < plan.HandGroups.Length; h++)
                    {
                        LivePlan.HandGroup hg = plan.HandGroups[h];
                        SkinFrame(hg.Center, hg.CIdx, hg.CW, M, mo, _hc, 0, -1);
                        if (orn.NearAnyRibbon(Out[g], _hc[0], _hc[1], _hc[2], hg.Radius))
                        {
                            SkinFrame(hg.Pts.Rest, hg.Pts.Idx, hg.Pts.W, M, mo, _hands[h], 0, -1);
                            _activeHands.Add(_hands[h]);
                        }
                    }
                    float squashK = 1f;
                    string squashAt = "";
                    if (_activeHands.Count > 0)
                        orn.AvoidArms(Out[g], _activeHands, out squashK, out squashAt);
                    // A lower squash factor means more squash, so the frame keeps the smallest and
                    // where it happened.
                    if (squashK < LastSquashK)
                    {
                        LastSquashK = squashK;
                        LastSquashAt = squashAt;
                    }
                    if (StageHook != null)
                        Snap("リボンを手で縮める " + gs[g].Id, Out[g]);
                }
                ornTicks += Stopwatch.GetTimestamp() - a4;
            }
            long t6 = Stopwatch.GetTimestamp();
            if (StageProfOn)
            {
                // The ten spans follow the order of StageProf's first slots, and slot
                // StageNames.Length counts the frames added.
                long[] spans = { t1 - t0, t2 - t1, t3 - t2, t4 - t3, t5 - t4, tierTicks, puffTicks, legTicks, handTicks, ornTicks };
                for (int k = 0; k < spans.Length; k++)
                    Interlocked.Add(ref StageProf[k], spans[k]);
                Interlocked.Increment(ref StageProf[StageNames.Length]);
            }
            string dumpDir = HangingBones.DumpDirForLive;
            // A dump is written only when a dump folder is set and Time is a number. The file is
            // named by Time with three decimals in the invariant culture, so 1.5 gives
            // post_1.500.bin. It holds the garment count, then each garment's id, value count and
            // floats.
            if (dumpDir != null && !double.IsNaN(Time))
            {
                using var writer = new BinaryWriter(File.Create(Path.Combine(dumpDir, "post_" + Time.ToString("0.000", CultureInfo.InvariantCulture) + ".bin")));
                writer.Write(gs.Length);
                for (int g = 0; g < gs.Length; g++)
                {
                    writer.Write(gs[g].Id);
                    writer.Write(Out[g].Length);
                    foreach (float v in Out[g])
                        writer.Write(v);
                }
            }
            LastSkinMs = Stopwatch.GetElapsedTime(t0, t2).TotalMilliseconds;
            LastHangMs = Stopwatch.GetElapsedTime(t2, t3).TotalMilliseconds;
            LastArmMs = Stopwatch.GetElapsedTime(t3, t4).TotalMilliseconds;
            // The tuck time runs to t6, so it also covers every per-garment tier, puff, leg, hand
            // and ribbon step.
            LastTuckMs = Stopwatch.GetElapsedTime(t4, t6).TotalMilliseconds;
            LastMs = Stopwatch.GetElapsedTime(t0, t6).TotalMilliseconds;
        }
    }

    /// <summary>
    /// 工程ごとの結果（値そのもの、または指紋）を記録しておき、別の実行の結果と突き合わせる。
    /// </summary>
    private sealed class StageCompare
    {
        /// <summary>
        /// One cursor serves both _ref and _refHash, so a run is checked with either Compare or
        /// CompareHash, not a mix.
        /// </summary>
        private int _i;
        public int Stages;
        public int DiffStages;
        public int DiffValues;
        public float MaxDiff;
        /// <summary>
        /// First keeps only the first mismatch message; later mismatches still update the counters.
        /// </summary>
        public string? First;

        private readonly List<(string Name, float[] Values)> _ref = new();
        private readonly List<(string Name, ulong Hash)> _refHash = new();

        /// <summary>基準を持って作ったとき、Record・RecordHash は記録せずに基準と突き合わせる。</summary>
        private readonly bool _seeded;

        public StageCompare() { }

        public StageCompare(StageCompare reference)
        {
            _ref.AddRange(reference._ref);
            _refHash.AddRange(reference._refHash);
            _seeded = true;
        }

        public void Record(string name, float[] a)
        {
            if (_seeded) { Compare(name, a); return; }
            // The array is cloned because callers pass Out arrays that later stages change in
            // place.
            _ref.Add((name, (float[])a.Clone()));
        }

        public void RecordHash(string name, float[] a)
        {
            if (_seeded) { CompareHash(name, a); return; }
            _refHash.Add((name, Hash(a)));
        }

        public int RefCount => _ref.Count;

        // FNV-1a（64 bit）
        private static ulong Hash(float[] a)
        {
            ulong h = 1469598103934665603ul;
            foreach (float v in a)
            {
                // Each value's FloatBits is mixed in by XOR and then multiplied, so the
                // fingerprint depends on value order as well as values.
                h ^= (uint)FloatBits(v);
                h *= 1099511628211ul;
            }
            return h;
        }

        public void Compare(string name, float[] a)
        {
            Stages++;
            // Past the end of the reference, every extra stage counts as a differing stage.
            if (_i >= _ref.Count)
            {
                DiffStages++;
                if (First == null)
                    First = "工程が多い（" + name + "）";
                return;
            }
            (string refName, float[] refValues) = _ref[_i++];
            // A name or length mismatch counts the stage as differing without looking at values,
            // and the cursor has already moved on, so later stages still pair by position.
            if (refName != name || refValues.Length != a.Length)
            {
                DiffStages++;
                if (First == null)
                    First = $"工程の並びが違う（{refName} ≠ {name}）";
                return;
            }
            int diff = 0;
            int firstAt = -1;
            float maxDiff = 0f;
            for (int j = 0; j < a.Length; j++)
            {
                // Values are compared through FloatBits rather than ==, so any difference in those
                // bits counts.
                if (FloatBits(a[j]) == FloatBits(refValues[j])) continue;
                diff++;
                if (firstAt < 0)
                    firstAt = j;
                maxDiff = Math.Max(maxDiff, Math.Abs(a[j] - refValues[j]));
            }
            if (diff == 0)
                return;
            DiffStages++;
            DiffValues += diff;
            // A difference involving NaN leaves maxDiff as NaN, which is stored as infinity so
            // MaxDiff stays comparable in later Max calls.
            MaxDiff = Math.Max(MaxDiff, float.IsNaN(maxDiff) ? float.PositiveInfinity : maxDiff);
            if (First == null)
            {
                // firstAt is a flat index, so 7 reports vertex 2 and component y.
                First = string.Format(CultureInfo.InvariantCulture,
                    "{0} の頂点 {1} の {2}：{3:R} ≠ {4:R}（この工程で {5} 個違う・差 最大 {6:0.000000}）",
                    name, firstAt / 3, "xyz"[firstAt % 3], refValues[firstAt], a[firstAt], diff, maxDiff);
            }
        }

        public void CompareHash(string name, float[] a)
        {
            Stages++;
            if (_i >= _refHash.Count)
            {
                DiffStages++;
                if (First == null)
                    First = "工程が多い（" + name + "）";
                return;
            }
            (string refName, ulong refHash) = _refHash[_i++];
            if (refName != name)
            {
                DiffStages++;
                if (First == null)
                    First = $"工程の並びが違う（{refName} ≠ {name}）";
                return;
            }
            // A hash mismatch cannot tell how many values differ, so DiffValues and MaxDiff are
            // left unchanged here.
            if (Hash(a) != refHash)
            {
                DiffStages++;
                if (First == null)
                    First = name + " の指紋が違う";
            }
        }

        /// <summary>同じ記録を持ち、比べた結果は空の新しい比較器。</summary>
        public StageCompare Fresh()
        {
            // The new comparer shares the recorded entries, including the same float arrays, while
            // its cursor and counters start at zero.
            var fresh = new StageCompare();
            fresh._ref.AddRange(_ref);
            fresh._refHash.AddRange(_refHash);
            return fresh;
        }
    }
}
