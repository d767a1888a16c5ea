/*
 * Builds, once per load or change of outfit, the plan that dresses the avatar each frame, so
 * per-frame work only runs prepared steps. BuildLivePlan gets rest shapes and skin weights,
 * smooths bodice spikes, builds hanging bones, then skins every garment at the first sample frame
 * into an A-pose buffer. Sleeve fitting, cuff closing, tier framing, tucks and hang push-out write
 * into those buffers in that order, and the result becomes each GarmentPlan.APose. Later stages
 * prepare pushes, hand targets and hidden triangles, then time sample frames. Every stage appends
 * to a shared notes list that becomes plan.Note.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using NorroRia.Pattern;
using NorroRia.Utilities;

namespace NorroRia.Bake
{
    public static partial class LightGarments
    {
        /// <summary>
        /// 【計画系の工程】毎フレーム方式の準備。起動・着せ替えのときに 1 回だけ計画を立て、
        /// 実際に着せるときはその計画を毎フレーム働かせるだけにする。
        /// </summary>
        private static async Task<LivePlan> BuildLivePlan(
            IReadOnlyList<GarmentBaker.Garment> garments, Level level, string[] boneNames,
            BodyMesh? body, BodyPoses? samples, IReadOnlyDictionary<string, (Vec3 A, Vec3 B)>? boneAxes,
            Action<string>? log)
        {
            // Runs across the whole build, including the frame timing near the end; its elapsed
            // seconds become plan.BuildSeconds, so the optional checks logged after that are not
            // counted.
            var sw = Stopwatch.StartNew();

            // Measure may hand back null, so every span in this method is closed with a
            // null-conditional Dispose or a using block.
            var opA = OpSpans.Measure("計画：元の形と重み（寄せ・写し）");
            // The rest shapes, skin indices and skin weights come back as dictionaries keyed by
            // GarmentId; skirt, inner, outer and dress are role slots that may each be null and
            // are read by the hang, tuck and hiding stages.
            var (rest, skinIdx, skinW, notes, skirt, inner, outer, dress) = await BuildRestAsync(
                garments, level, boneNames, body);
            opA?.Dispose();
            // Each bone takes 12 floats in a matrix frame, so frame 0 is the first bones * 12
            // floats of samples.Matrices; for example 60 bones give 720 floats.
            int bones = boneNames.Length;
            // With at least one sample frame the first frame is copied out; with no samples the A
            // pose is skinned with identity matrices, so it should equal the rest shape.
            float[] M0 = samples is { Frames: > 0 }
                ? samples.Matrices.AsSpan(0, bones * 12).ToArray()
                : IdentityMatrices(bones);
            // One plan per garment, in the same order as garments, so index i of gps, aPose and
            // garments line up; a GarmentId missing from the skin dictionaries throws here.
            var gps = garments.Select(g => new LivePlan.GarmentPlan
            {
                Id = g.Input.GarmentId, Garment = g, Idx = skinIdx[g.Input.GarmentId],
                W = skinW[g.Input.GarmentId], Rest = rest[g.Input.GarmentId],
                DrawIndices = g.OrientedIndices,
            }).ToArray();

            // Matches by reference because several stages hold Garment objects (dress, inner,
            // outer, skirt) and need their slot in gps; it returns -1 for a garment that is not in
            // the list.
            int IndexOf(GarmentBaker.Garment garment) => Array.FindIndex(gps, p => ReferenceEquals(p.Garment, garment));

            // 身頃の尖りを隣の平均へ直す（BodiceSpikeCm）。計画・重ね順・寄せる対象のどれも直った姿を見る
            if (BodiceSpikeCm > 0)
            {
                // Only garments whose tiers carry puff sleeves are checked for bodice spikes,
                // since those are the ones whose torso rim meets the puffs.
                foreach (var gp in gps)
                {
                    if (gp.Garment.Tiers is not { Puffs: { Length: > 0 } }) continue;
                    // The three arrays are indexed by garment vertex; a vertex counts as a spike
                    // only when rim is set for it and its lap value is above BodiceSpikeCm.
                    var (lap, rim, val) = TorsoLaplacian(gp.Garment, gp.Rest);
                    var bad = Enumerable.Range(0, lap.Length)
                        .Where(i => rim[i] && lap[i] > BodiceSpikeCm)
                        .ToArray();
                    // A garment with no spikes keeps its original Rest array and adds no note.
                    if (bad.Length == 0) continue;
                    // Averages are read from the untouched array and written into a clone, so a
                    // spike never feeds a neighbour's average and the order of the loop does not
                    // change the result.
                    var before = gp.Rest;
                    var rest2 = (float[])before.Clone();
                    var nb = TorsoNeighbours(gp.Garment);
                    foreach (int i in bad)
                    {
                        // Each spike is moved to the plain centroid of its neighbours; with
                        // neighbours at y 10, 12 and 14 it lands at y 12, and x and z are averaged
                        // the same way.
                        float x = 0f, y = 0f, z = 0f;
                        foreach (int j in nb[i]) { x += before[j * 3]; y += before[j * 3 + 1]; z += before[j * 3 + 2]; }
                        rest2[i * 3] = x / nb[i].Length;
                        rest2[i * 3 + 1] = y / nb[i].Length;
                        rest2[i * 3 + 2] = z / nb[i].Length;
                    }
                    // Swapping gp.Rest means hanging bones, sleeve fitting and tucks all start
                    // from the smoothed shape; the rest dictionary returned by BuildRestAsync
                    // still holds the original array.
                    gp.Rest = rest2;
                    // The note lists the val entry of each moved vertex together with the
                    // threshold.
                    notes.Add($"{gp.Id}: 身頃の尖りを隣の平均へ {bad.Length} 点（{string.Join("・", bad.Select(i => val[i].ToString()))}、{BodiceSpikeCm:0.#}cm 超）");
                }
            }

            // 【計画系】揺れ骨を作る
            var spanHang = OpSpans.Measure("計画：揺れ骨");
            // A zero default count switches off hanging bones for every garment, and each Hang
            // then stays null.
            if (HangingBones.DefaultCount > 0)
            {
                foreach (var gp in gps.Where(WantsHangBones))
                {
                    var input = gp.Garment.Input;
                    // BodiceVertexCount is zero for garments without a bodice; only those pass
                    // their pin vertices and get a drop length, and garments with a bodice pass an
                    // empty pin list.
                    int bodice = input.BodiceVertexCount;
                    int[] pins = bodice == 0 ? input.Pins.Select(p => (int)p).ToArray() : Array.Empty<int>();
                    float? drop = null;
                    if (bodice == 0)
                    {
                        // The drop is measured against the outermost top layer present, preferring
                        // outer over inner.
                        var top = outer ?? inner;
                        if (top is not null)
                        {
                            // pinTop is the highest pinned vertex of this garment and torsoBottom
                            // the lowest torso vertex of the top layer; each starts at its
                            // sentinel, so an empty set leaves it unchanged and blocks the drop.
                            float pinTop = float.MinValue, torsoBottom = float.MaxValue;
                            // This lookup goes through the rest dictionary, so it sees the top
                            // layer's shape from BuildRestAsync, before any spike smoothing.
                            var topRest = rest[top.Input.GarmentId];
                            foreach (int p in pins) pinTop = Math.Max(pinTop, gp.Rest[p * 3 + 1]);
                            for (int v = 0; v < top.Input.VertexCount; v++)
                                if (top.Input.TorsoVertex[v]) torsoBottom = Math.Min(torsoBottom, topRest[v * 3 + 1]);
                            // The drop is set only when the pins sit above the torso bottom; pins
                            // at y 92 over a torso bottom at 80 give a drop of 14 (12 plus 2).
                            if (pinTop > float.MinValue && torsoBottom < float.MaxValue && pinTop - torsoBottom > 0f)
                                drop = pinTop - torsoBottom + 2f;
                        }
                    }
                    var tiers = gp.Garment.Tiers;
                    // For tiered garments only the first BaseCount vertices go into the hanging
                    // bones; the tier vertices stored after them are left out.
                    float[] hangRest = tiers is not null ? gp.Rest.AsSpan(0, tiers.BaseCount * 3).ToArray() : gp.Rest;
                    gp.Hang = HangingBones.Build(hangRest, bodice, pins, gp.Idx, gp.W, boneNames, body, boneAxes, -1, drop);
                    // When Build returns null the note records that the garment stays on its bone
                    // weights, and the calls below do nothing because of the null checks.
                    notes.Add(gp.Hang is null
                        ? gp.Id + ": 揺れ骨を作れなかった（骨の重みのまま）"
                        : gp.Id + ": " + gp.Hang.Note + gp.Hang.BuildCheck);
                    // With tiers, the trailing ExtraTriangles.Length entries of DrawIndices are
                    // cut off, so the hanging bones get only the base triangles matching the base
                    // vertices passed to Build.
                    uint[] tris = tiers is not null
                        ? gp.DrawIndices.AsSpan(0, gp.DrawIndices.Length - tiers.ExtraTriangles.Length).ToArray()
                        : gp.DrawIndices;
                    gp.Hang?.SetTriangles(tris);
                    gp.Hang?.DumpTriangles(tris);
                }
            }
            spanHang?.Dispose();

            // One A-pose buffer per garment, sized to the full Rest, so tier and puff vertices
            // beyond the base count have room.
            var aPose = gps.Select(p => new float[p.Rest.Length]).ToArray();
            // Collects, per garment, what the repeat check needs later: the garment index, its
            // hang, the pre-hang copy, the recorder and the first run's largest difference from
            // rest.
            var repeats = new List<(int, HangingBones, float[], HangingBones.Recorder, float)>();
            // Every garment is skinned with the first-frame matrices before any hang runs, because
            // Apply, Frame and the pushes below start from these positions.
            for (int i = 0; i < gps.Length; i++)
                SkinFrame(gps[i].Rest, gps[i].Idx, gps[i].W, M0, 0, aPose[i], 0, -1);

            for (int i = 0; i < gps.Length; i++)
            {
                var hang = gps[i].Hang;
                if (hang is null) continue;
                // A fresh State per garment, so nothing from another garment or a later frame
                // leaks into the A-pose run.
                var state = new HangingBones.State();
                // The copy and the recorder exist only when HangRepeat is on; the copy keeps the
                // skinned positions from before the hang so the run can be replayed later.
                float[]? before = HangRepeat > 0 ? (float[])aPose[i].Clone() : null;
                var rec = HangRepeat > 0 ? new HangingBones.Recorder(524288) : null;
                // The live-evaluation counters and thread identity are snapshotted around Apply
                // only to log whether other evaluations ran at the same time.
                int runningBefore = LiveEvalsRunning;
                long doneBefore = LiveEvalsDone;
                int thread = Environment.CurrentManagedThreadId;
                bool pool = Thread.CurrentThread.IsThreadPoolThread;
                // Rec is a static field, so the recorder is attached only for this one Apply call
                // and detached in finally, even if Apply throws.
                HangingBones.Rec = rec;
                try
                {
                    hang.Apply(M0, 0, aPose[i], state, double.NaN);
                }
                finally
                {
                    HangingBones.Rec = null;
                }
                int runningAfter = LiveEvalsRunning;
                long doneAfter = LiveEvalsDone;
                log?.Invoke($"[HangThread] {gps[i].Id}: 準備の A姿勢の揺れ骨 スレッド {thread}{(pool ? "（プール）" : "")}・走っていた評価 前 {runningBefore}・後 {runningAfter}・その間に終わった評価 {doneAfter - doneBefore}（累計 {doneAfter}）{(HangingBones.SimdChecked <= 0L ? "" : $"・カプセルの軸の元の書き方とスカラー：{HangingBones.SimdMismatch}/{HangingBones.SimdChecked} 回違う（最大 {HangingBones.SimdMaxDiff:R}）")}");
                // firstDiff measures how far the hung A pose moved from rest, logged beside the
                // replay result.
                if (before is not null && rec is not null)
                    repeats.Add((i, hang, before, rec, MaxAbsDiff(aPose[i], gps[i].Rest)));
                var tiers = gps[i].Garment.Tiers;
                if (tiers is not null)
                {
                    // Tier vertices are placed from the hung base first, then PushOut moves them
                    // outside the legs within LegReachRange using the state Apply just filled, so
                    // the order Apply, Frame, PushOut matters.
                    tiers.Frame(aPose[i], null);
                    hang.PushOut(aPose[i], tiers.LegReachRange.Item1, tiers.LegReachRange.Item2, state, TrimLegMarginCm);
                    notes.Add($"{gps[i].Id}: {tiers.Note}／{tiers.TrimNote}／A姿勢 {tiers.Diagnose(aPose[i])}・脚の外へ押した裾の縁飾りの頂点 {hang.LastExtraPushed}（最大 {hang.LastExtraMaxCm:0.00}cm）");
                }
                // When the self-check reports pushed bones or points inside, the note adds a
                // warning that the radius or gap is too large for the A pose.
                notes.Add(gps[i].Id + ": 揺れ骨 A姿勢の自己検査 " + hang.Diag
                    + (hang.LastPushedBones == 0 && hang.LastInside == 0 ? "" : "（A姿勢で押している＝半径か隙間が大きすぎる）"));
            }

            for (int i = 0; i < gps.Length; i++)
            {
                // diff is the largest per-coordinate gap between the prepared A pose and rest,
                // after hang, tiers and push-out; with identity matrices and nothing pushed it
                // stays 0.
                float diff = 0f;
                for (int k = 0; k < aPose[i].Length; k++)
                    diff = Math.Max(diff, Math.Abs(aPose[i][k] - gps[i].Rest[k]));
                notes.Add($"{gps[i].Id}: 先頭フレームと A姿勢の差 最大 {diff:0.000000}cm");
                if (log is not null)
                {
                    var hang = gps[i].Hang;
                    string hangNote = hang is not null ? "・揺れ骨 A姿勢の自己検査 " + hang.Diag : "";
                    // The hang self-check text is cut to its first 160 characters in the log line,
                    // while the notes keep the full text.
                    log($"[LiveCheck] {gps[i].Id}: 先頭フレームと A姿勢の差 最大 {diff:0.000000}cm{(hangNote.Length > 160 ? hangNote.Substring(0, 160) : hangNote)}");
                }
            }

            // The replays run one after another, after all garments have been hung, and each
            // awaits its own check before the next.
            foreach (var (gi, hang, before, rec, firstDiff) in repeats)
            {
                log?.Invoke($"[HangRepeat] {gps[gi].Id}: 元の回 差 最大 {firstDiff:0.000000}・記録 {rec.N} 個／"
                    + await HangRepeatCheckAsync(hang, M0, before, gps[gi].Rest, rec));
            }

            // 【計画系】袖を腕の外へ・パフスリーブ
            var spanArm = OpSpans.Measure("計画：袖とパフの準備");
            // arm, armPose and armMask stay null when there is no body or ArmPushCm is not
            // positive; every sleeve step below then does nothing.
            LivePlan.ArmPlan? arm = null;
            float[]? armPose = null;
            bool[]? armMask = null;
            if (body is not null && ArmPushCm > 0f)
            {
                // map turns body vertex numbers into dense arm numbers, -1 for non-arm vertices;
                // with arm vertices at body indices 5, 9 and 12 they become 0, 1 and 2.
                int nv = body.Xyz.Length / 3;
                var map = new int[nv];
                Array.Fill(map, -1);
                int count = 0;
                for (int v = 0; v < nv; v++)
                    if (body.ArmVertex[v]) map[v] = count++;
                // A body triangle is kept only when all three corners are arm vertices; its
                // corners are stored in the order 0, 2, 1, which reverses its winding relative to
                // body.Indices.
                var tris = new List<uint>();
                for (int t = 0; t < body.Indices.Length / 3; t++)
                {
                    int i0 = map[(int)body.Indices[t * 3]];
                    int i1 = map[(int)body.Indices[t * 3 + 1]];
                    int i2 = map[(int)body.Indices[t * 3 + 2]];
                    if (i0 >= 0 && i1 >= 0 && i2 >= 0)
                    {
                        tris.Add((uint)i0);
                        tris.Add((uint)i2);
                        tris.Add((uint)i1);
                    }
                }
                // Rest positions take 3 floats per vertex, while skin indices and weights take 4
                // slots each, copied in the same dense order.
                var armRest = new float[count * 3];
                var armIdx = new int[count * 4];
                var armW = new float[count * 4];
                for (int v = 0; v < nv; v++)
                {
                    int m = map[v];
                    if (m < 0) continue;
                    Array.Copy(body.Xyz, v * 3, armRest, m * 3, 3);
                    Array.Copy(body.SkinIndices, v * 4, armIdx, m * 4, 4);
                    Array.Copy(body.SkinWeights, v * 4, armW, m * 4, 4);
                }
                // Part stays 0 for every arm vertex unless ArmPart has exactly one entry per body
                // vertex.
                var part = new sbyte[count];
                if (body.ArmPart.Length == nv)
                {
                    for (int v = 0; v < nv; v++)
                        if (map[v] >= 0) part[map[v]] = body.ArmPart[v];
                }
                arm = new LivePlan.ArmPlan { Rest = armRest, Idx = armIdx, W = armW, Tris = tris.ToArray(), Part = part };
                armPose = new float[count * 3];
                // The arm is skinned at the first frame so sleeves are pushed against the posed
                // arm, not the rest arm.
                SkinFrame(armRest, armIdx, armW, M0, 0, armPose, 0, -1);
                armMask = Enumerable.Repeat(true, count).ToArray();
                // centerX is the mean x of all body vertices; sleeve vertices on the lower-x side
                // get side 1 and the rest side 2.
                float centerX = 0f;
                for (int v = 0; v < nv; v++) centerX += body.Xyz[v * 3];
                centerX /= nv;
                // The first sleeved outer garment, if any, is passed to GetsArmPush for each
                // garment, so garments are judged against it.
                var sleevedOuter = garments.FirstOrDefault(IsSleevedOuter);
                foreach (var g in garments.Where(g => GetsArmPush(g, sleevedOuter)))
                {
                    int gi = IndexOf(g);
                    var gp = gps[gi];
                    int vc = g.Input.VertexCount;
                    var sleeve = new bool[vc];
                    int sleeveCount = 0;
                    // A sleeve vertex belongs to the torso-or-sleeve set but not the torso; for
                    // garments that hang free only vertices below BodiceVertexCount qualify, so
                    // their hanging part is never pushed as sleeve.
                    for (int v = 0; v < vc; v++)
                    {
                        if (g.Input.TorsoOrSleeveVertex[v] && !g.Input.TorsoVertex[v]
                            && (!g.Input.HangsFree || v < g.Input.BodiceVertexCount))
                        {
                            sleeve[v] = true;
                            sleeveCount++;
                        }
                    }
                    // A garment with no sleeve vertices gets no Sleeve, Side or ArmPush and is
                    // skipped.
                    if (sleeveCount == 0) continue;
                    gp.Sleeve = sleeve;
                    var gRest = gp.Rest;
                    var side = new sbyte[vc];
                    for (int v = 0; v < vc; v++)
                        if (sleeve[v]) side[v] = (sbyte)(gRest[v * 3] < centerX ? 1 : 2);
                    gp.Side = side;
                    // A negative SleeveFitGapCm switches fitting off, and fitting also needs one
                    // ArmPart entry per body vertex.
                    if (body.ArmPart.Length == nv && SleeveFitGapCm >= 0f)
                    {
                        // The shrink plan comes from the rest shape; SleeveFitFrame then applies
                        // it to this garment's A pose so the arm push starts from the fitted
                        // sleeve.
                        var (shrink, fitNote) = SleeveFitPlan(gRest, side, armRest, part, Neighbours(g.OrientedIndices, vc), g.Input.TorsoVertex);
                        gp.Shrink = shrink;
                        notes.Add(gp.Id + ": 袖を上腕に沿わせる " + fitNote);
                        SleeveFitFrame(aPose[gi], side, shrink, armPose, 0, part);
                    }
                    // The push is prepared against the arm triangles and the first-frame arm pose;
                    // the sleeve mask goes in the slot where the puff push passes its movable
                    // mask.
                    gp.ArmPush = new TuckInside.Prepared(g.OrientedIndices, vc, arm.Tris, count, armPose, armMask,
                        ArmPushCm, 3, ArmReachCm, 100f, sleeve, 12, float.PositiveInfinity, 0, 0.5f, 2);
                    var ws = gp.ArmPush.NewWorkspace();
                    // Runs the push once on the A pose, in place with a new workspace, and keeps
                    // the count and largest distance for the note.
                    var (pushed, maxCm) = gp.ArmPush.Frame(armPose, aPose[gi], ws, null, null, null, null);
                    // Cuffs close only with ArmPart matching the body, CloseCuff on, and either
                    // fitting off or LightCuffWithFit set.
                    if (body.ArmPart.Length == nv && CloseCuff && (SleeveFitGapCm < 0f || LightCuffWithFit))
                    {
                        gp.Cuff = true;
                        // The neighbour lists are kept on the plan so later frames reuse them for
                        // the cuff steps.
                        gp.NbS = Neighbours(g.OrientedIndices, vc);
                        CloseCuffFrame(aPose[gi], side, armPose, 0, part, gp.NbS);
                        if (TuckUnderForearm)
                            TuckUnderForearmFrame(aPose[gi], side, armPose, 0, part, gp.NbS, ArmPushCm);
                        // After closing the cuff and the optional forearm tuck the arm push runs
                        // again on the A pose, and its counts are not kept; the note below reports
                        // the first push.
                        gp.ArmPush.Frame(armPose, aPose[gi], gp.ArmPush.NewWorkspace(), null, null, null, null);
                        notes.Add(gp.Id + ": 袖口を肘の内側で閉じる（毎フレーム）");
                    }
                    notes.Add($"{gp.Id}: 袖を腕の外へ（毎フレーム。A姿勢で {pushed} 点・最大 {maxCm:F2}cm）");
                }
            }

            for (int g = 0; g < gps.Length; g++)
            {
                var tiers = gps[g].Garment.Tiers;
                if (tiers is not { Puffs: { Length: > 0 } }) continue;
                var uppers = new List<float[]>();
                // uppers gets one point set per arm part 3 and 4, taken from the posed arm;
                // without an arm plan it stays empty and FitPuff receives no upper arms.
                if (arm is not null && armPose is not null)
                {
                    foreach (sbyte upperPart in new sbyte[] { 3, 4 })
                    {
                        var pts = new List<float>();
                        for (int v = 0; v < arm.Count; v++)
                        {
                            if (arm.Part[v] != upperPart) continue;
                            pts.Add(armPose[v * 3]);
                            pts.Add(armPose[v * 3 + 1]);
                            pts.Add(armPose[v * 3 + 2]);
                        }
                        if (pts.Count > 0) uppers.Add(pts.ToArray());
                    }
                }
                // Puffs are fitted from the A pose after sleeve fitting, then each fitted puff is
                // skinned at frame 0 into the garment's A pose starting at float First * 3.
                gps[g].Puffs = tiers.Puffs.Select(p => FitPuff(p, gps[g], aPose[g], uppers)).ToArray();
                foreach (var fitted in gps[g].Puffs)
                    SkinFrame(fitted.Rest, fitted.Idx, fitted.W, M0, 0, aPose[g], fitted.First * 3, -1);
                if (PuffDiag)
                {
                    log?.Invoke("[Spike] " + gps[g].Id + ": " + BodiceSpikeNote(gps[g].Garment, gps[g].Rest, aPose[g],
                        tiers.Puffs.SelectMany(PuffSeamVertices).Distinct().ToArray()));
                }
                string puffNote = $"{gps[g].Id}: パフスリーブを袖を沿わせた後の A姿勢から作った（{string.Join("・", tiers.Puffs.Select(p => p.Name))}、上腕 {uppers.Count} 組・骨の重みは付けた布の三角形の 3 頂点を混ぜたもの）";
                // The outward push needs a positive depth and a surface: either the bodice around
                // the armhole or, when that switch is off, the body.
                if (PuffPushCm > 0f && (PuffPushOnBodice || body is not null))
                {
                    var input = gps[g].Garment.Input;
                    int bodice = input.BodiceVertexCount;
                    int surfCount = 0;
                    LivePlan.ArmPlan? puffBody = null;
                    int[] outerMap;
                    uint[] surfTris;
                    float[] surfPose;
                    string surfNote;
                    if (PuffPushOnBodice)
                    {
                        // The bodice surface is built from torso vertices of the bodice lying
                        // within PuffBodiceRadiusCm of any puff seam vertex in the A pose; squared
                        // distances are compared, so a 4 cm radius gives 16.
                        var seam = tiers.Puffs.SelectMany(PuffSeamVertices).Distinct().ToArray();
                        var near = new bool[bodice];
                        var map = new int[bodice];
                        Array.Fill(map, -1);
                        var kept = new List<int>();
                        float r2 = PuffBodiceRadiusCm * PuffBodiceRadiusCm;
                        for (int v = 0; v < bodice; v++)
                        {
                            if (!input.TorsoVertex[v]) continue;
                            foreach (int s in seam)
                            {
                                float dx = aPose[g][v * 3] - aPose[g][s * 3];
                                float dy = aPose[g][v * 3 + 1] - aPose[g][s * 3 + 1];
                                float dz = aPose[g][v * 3 + 2] - aPose[g][s * 3 + 2];
                                if (dx * dx + dy * dy + dz * dz < r2)
                                {
                                    near[v] = true;
                                    break;
                                }
                            }
                        }
                        // Triangles are kept only when all three corners are near bodice vertices;
                        // corners are numbered in first-seen order and stored as 0, 2, 1, which
                        // reverses the winding.
                        var tris = new List<uint>();
                        var oi = gps[g].Garment.OrientedIndices;
                        for (int t = 0; t < oi.Length / 3; t++)
                        {
                            uint i0 = oi[t * 3], i1 = oi[t * 3 + 1], i2 = oi[t * 3 + 2];
                            if (i0 < bodice && i1 < bodice && i2 < bodice && near[i0] && near[i1] && near[i2])
                            {
                                foreach (uint v in new[] { i0, i1, i2 })
                                {
                                    if (map[v] < 0)
                                    {
                                        map[v] = kept.Count;
                                        kept.Add((int)v);
                                    }
                                }
                                tris.Add((uint)map[i0]);
                                tris.Add((uint)map[i2]);
                                tris.Add((uint)map[i1]);
                            }
                        }
                        // outerMap maps each surface vertex back to its garment vertex; this
                        // branch leaves puffBody null and reads the surface pose from the
                        // garment's own A pose.
                        outerMap = kept.ToArray();
                        surfTris = tris.ToArray();
                        surfCount = outerMap.Length;
                        surfPose = new float[surfCount * 3];
                        for (int m = 0; m < surfCount; m++)
                            Array.Copy(aPose[g], outerMap[m] * 3, surfPose, m * 3, 3);
                        surfNote = $"身頃の袖ぐりのまわり（縫い目から {PuffBodiceRadiusCm:0.#}cm）・頂点 {surfCount}・三角形 {surfTris.Length / 3}";
                    }
                    else
                    {
                        // The body branch picks vertices whose heaviest skin weight belongs to a
                        // bone matching PuffPushBones; ties keep the earlier slot because the
                        // comparison is strict.
                        var b = body!;
                        var boneRe = new Regex(PuffPushBones);
                        int nv = b.Xyz.Length / 3;
                        var map = new int[nv];
                        Array.Fill(map, -1);
                        var onBone = new bool[nv];
                        for (int v = 0; v < nv; v++)
                        {
                            int top = 0;
                            for (int k = 1; k < 4; k++)
                                if (b.SkinWeights[v * 4 + k] > b.SkinWeights[v * 4 + top]) top = k;
                            int bone = b.SkinIndices[v * 4 + top];
                            onBone[v] = bone >= 0 && bone < boneNames.Length && boneRe.IsMatch(boneNames[bone]);
                        }
                        // Every corner of a triangle touching a picked vertex is numbered, so the
                        // surface reaches one ring of triangles beyond the matching bones.
                        for (int t = 0; t < b.Indices.Length / 3; t++)
                        {
                            if (!onBone[(int)b.Indices[t * 3]] && !onBone[(int)b.Indices[t * 3 + 1]] && !onBone[(int)b.Indices[t * 3 + 2]]) continue;
                            for (int c = 0; c < 3; c++)
                            {
                                int v = (int)b.Indices[t * 3 + c];
                                if (map[v] < 0) map[v] = surfCount++;
                            }
                        }
                        // The second pass keeps every triangle whose corners are all numbered,
                        // which includes triangles made only of ring vertices, and reverses
                        // winding as in the other surfaces.
                        var tris = new List<uint>();
                        for (int t = 0; t < b.Indices.Length / 3; t++)
                        {
                            int m0 = map[(int)b.Indices[t * 3]];
                            int m1 = map[(int)b.Indices[t * 3 + 1]];
                            int m2 = map[(int)b.Indices[t * 3 + 2]];
                            if (m0 >= 0 && m1 >= 0 && m2 >= 0)
                            {
                                tris.Add((uint)m0);
                                tris.Add((uint)m2);
                                tris.Add((uint)m1);
                            }
                        }
                        var surfRest = new float[surfCount * 3];
                        var surfIdx = new int[surfCount * 4];
                        var surfW = new float[surfCount * 4];
                        for (int v = 0; v < nv; v++)
                        {
                            int m = map[v];
                            if (m < 0) continue;
                            Array.Copy(b.Xyz, v * 3, surfRest, m * 3, 3);
                            Array.Copy(b.SkinIndices, v * 4, surfIdx, m * 4, 4);
                            Array.Copy(b.SkinWeights, v * 4, surfW, m * 4, 4);
                        }
                        // Part is all zeros here, since this surface carries no arm parts.
                        puffBody = new LivePlan.ArmPlan { Rest = surfRest, Idx = surfIdx, W = surfW, Tris = tris.ToArray(), Part = new sbyte[surfCount] };
                        surfPose = new float[surfCount * 3];
                        SkinFrame(surfRest, surfIdx, surfW, M0, 0, surfPose, 0, -1);
                        outerMap = Array.Empty<int>();
                        surfTris = puffBody.Tris;
                        surfNote = $"体（骨 {PuffPushBones}）・頂点 {surfCount}・三角形 {surfTris.Length / 3}";
                    }

                    // sub lists the garment vertices the puff push works on, puffs first and then
                    // puff trims, and back maps a garment vertex to its slot in sub.
                    var trims = tiers.Trims.Where(IsPuffTrim).ToArray();
                    var sub = new List<int>();
                    var back = new Dictionary<int, int>();
                    foreach (var puff in tiers.Puffs)
                    {
                        for (int v = puff.First; v < puff.First + puff.VertexCount; v++)
                        {
                            back[v] = sub.Count;
                            sub.Add(v);
                        }
                    }
                    foreach (var trim in trims)
                    {
                        for (int v = trim.First; v < trim.First + trim.VertexCount; v++)
                        {
                            back[v] = sub.Count;
                            sub.Add(v);
                        }
                    }
                    // Puff and trim triangles are rewritten into sub numbering through back.
                    var subTris = tiers.Puffs.SelectMany(PuffTriangles)
                        .Concat(trims.SelectMany(TrimTriangles))
                        .Select(v => (uint)back[(int)v])
                        .ToArray();
                    int subCount = sub.Count;
                    var movable = new bool[subCount];
                    int movableCount = 0;
                    // The first Cols vertices of each puff grid, its first row, stay fixed, and
                    // rows after it up to GridCount move; with 16 columns and a grid of 160
                    // vertices, 144 move.
                    foreach (var puff in tiers.Puffs)
                    {
                        for (int v = puff.First + puff.Cols; v < puff.First + puff.GridCount; v++)
                        {
                            movable[back[v]] = true;
                            movableCount++;
                        }
                    }
                    // Every trim vertex may move.
                    foreach (var trim in trims)
                    {
                        for (int v = trim.First; v < trim.First + trim.VertexCount; v++)
                        {
                            movable[back[v]] = true;
                            movableCount++;
                        }
                    }
                    gps[g].PuffMap = sub.ToArray();
                    gps[g].PuffBody = puffBody;
                    gps[g].PuffOuterMap = outerMap;
                    gps[g].PuffPush = new TuckInside.Prepared(subTris, subCount, surfTris, surfCount, surfPose,
                        Enumerable.Repeat(true, surfCount).ToArray(), PuffPushCm, 3, PuffReachCm, PuffPushOnBodice ? 1f : 100f,
                        movable, 12, float.PositiveInfinity, PuffSmoothRounds, PuffSmoothLambda, PuffSmoothRing)
                    {
                        SquashReachCm = PuffSquashReachCm,
                        SquashRounds = PuffSquashRounds,
                        SquashLambda = PuffSquashLambda,
                        ProfOut = ChestFrameProf,
                        CellSizeCm = PuffCellCm,
                    };
                    // A per-vertex reach array is built only when row reaches are given, or when
                    // the trim reach is set and differs from PuffReachCm with trims present.
                    if ((PuffTrimReachCm > 0f && PuffTrimReachCm != PuffReachCm && trims.Length != 0) || PuffReachRows.Length != 0)
                    {
                        var reach = new float[subCount];
                        Array.Fill(reach, PuffReachCm);
                        foreach (var puff in tiers.Puffs)
                        {
                            // Row r, from 1 up to the length of PuffReachRows and below puff.Rows,
                            // gets PuffReachRows[r - 1]; with values 1 and 2, row 1 reaches 1 cm,
                            // row 2 reaches 2 cm and later rows keep PuffReachCm.
                            for (int row = 1; row <= PuffReachRows.Length && row < puff.Rows; row++)
                                for (int col = 0; col < puff.Cols; col++)
                                    reach[back[puff.First + row * puff.Cols + col]] = PuffReachRows[row - 1];
                        }
                        // A positive trim reach then overrides every trim vertex.
                        if (PuffTrimReachCm > 0f)
                        {
                            foreach (var trim in trims)
                                for (int v = trim.First; v < trim.First + trim.VertexCount; v++)
                                    reach[back[v]] = PuffTrimReachCm;
                        }
                        gps[g].PuffPush.ReachV = reach;
                    }

                    string armNote = "";
                    // The separate push under the puffs onto the upper arms runs only on the body
                    // surface and needs PuffArmCm above zero.
                    if (PuffArmCm > 0f && !PuffPushOnBodice && body is not null)
                    {
                        var armRe = new Regex(PuffArmBones);
                        int nv = body.Xyz.Length / 3;
                        var pushes = new List<TuckInside.Prepared>();
                        var bodies = new List<LivePlan.ArmPlan>();
                        var parts = new List<string>();
                        var subs = new List<int[]>();
                        // mainBone is the heaviest-weighted bone of each body vertex, computed
                        // once and read for both sides.
                        var mainBone = new int[nv];
                        for (int v = 0; v < nv; v++)
                        {
                            int top = 0;
                            for (int k = 1; k < 4; k++)
                                if (body.SkinWeights[v * 4 + k] > body.SkinWeights[v * 4 + top]) top = k;
                            mainBone[v] = body.SkinIndices[v * 4 + top];
                        }
                        // Converts the angle to radians, so 60 degrees gives about 1.047.
                        float theta = PuffArmThetaDeg * MathF.PI / 180f;
                        // Each side takes vertices whose main bone matches PuffArmBones and whose
                        // name ends in the suffix, compared ordinally; a side with no vertices is
                        // skipped, so the arrays hold zero, one or two entries.
                        foreach (string suffix in new[] { "_L", "_R" })
                        {
                            int count = 0;
                            var map = new int[nv];
                            Array.Fill(map, -1);
                            var on = new bool[nv];
                            for (int v = 0; v < nv; v++)
                            {
                                int bone = mainBone[v];
                                on[v] = bone >= 0 && bone < boneNames.Length && armRe.IsMatch(boneNames[bone])
                                    && boneNames[bone].EndsWith(suffix, StringComparison.Ordinal);
                            }
                            for (int t = 0; t < body.Indices.Length / 3; t++)
                            {
                                if (!on[(int)body.Indices[t * 3]] && !on[(int)body.Indices[t * 3 + 1]] && !on[(int)body.Indices[t * 3 + 2]]) continue;
                                for (int c = 0; c < 3; c++)
                                {
                                    int v = (int)body.Indices[t * 3 + c];
                                    if (map[v] < 0) map[v] = count++;
                                }
                            }
                            if (count == 0) continue;
                            var tris = new List<uint>();
                            for (int t = 0; t < body.Indices.Length / 3; t++)
                            {
                                int m0 = map[(int)body.Indices[t * 3]];
                                int m1 = map[(int)body.Indices[t * 3 + 1]];
                                int m2 = map[(int)body.Indices[t * 3 + 2]];
                                if (m0 >= 0 && m1 >= 0 && m2 >= 0)
                                {
                                    tris.Add((uint)m0);
                                    tris.Add((uint)m2);
                                    tris.Add((uint)m1);
                                }
                            }
                            var sideRest = new float[count * 3];
                            var sideIdx = new int[count * 4];
                            var sideW = new float[count * 4];
                            for (int v = 0; v < nv; v++)
                            {
                                int m = map[v];
                                if (m < 0) continue;
                                Array.Copy(body.Xyz, v * 3, sideRest, m * 3, 3);
                                Array.Copy(body.SkinIndices, v * 4, sideIdx, m * 4, 4);
                                Array.Copy(body.SkinWeights, v * 4, sideW, m * 4, 4);
                            }
                            // The side region is skinned at frame 0 and its centroid is summed in
                            // double.
                            var sidePose = new float[count * 3];
                            SkinFrame(sideRest, sideIdx, sideW, M0, 0, sidePose, 0, -1);
                            double cx = 0d, cy = 0d, cz = 0d;
                            for (int v = 0; v < count; v++)
                            {
                                cx += sidePose[v * 3];
                                cy += sidePose[v * 3 + 1];
                                cz += sidePose[v * 3 + 2];
                            }
                            cx /= count;
                            cy /= count;
                            cz /= count;
                            // The puff whose grid centroid in the A pose lies nearest to the
                            // side's centroid is the one this side pushes.
                            PuffSleeve? nearest = null;
                            double best = double.MaxValue;
                            foreach (var puff in tiers.Puffs)
                            {
                                double px = 0d, py = 0d, pz = 0d;
                                for (int v = puff.First; v < puff.First + puff.GridCount; v++)
                                {
                                    px += aPose[g][v * 3];
                                    py += aPose[g][v * 3 + 1];
                                    pz += aPose[g][v * 3 + 2];
                                }
                                px = px / puff.GridCount - cx;
                                py = py / puff.GridCount - cy;
                                pz = pz / puff.GridCount - cz;
                                double d2 = px * px + py * py + pz * pz;
                                if (d2 < best)
                                {
                                    best = d2;
                                    nearest = puff;
                                }
                            }
                            if (nearest is null) continue;
                            var movA = new bool[subCount];
                            int moved = 0;
                            // Moving vertices are those from row PuffArmFirstRow on whose column
                            // angle has a magnitude of at least theta, so only the lower part of
                            // that puff is pushed.
                            for (int row = PuffArmFirstRow; row < nearest.Rows; row++)
                            {
                                for (int col = 0; col < nearest.Cols; col++)
                                {
                                    if (MathF.Abs(nearest.ThetaOf(col)) >= theta)
                                    {
                                        movA[back[nearest.First + row * nearest.Cols + col]] = true;
                                        moved++;
                                    }
                                }
                            }
                            // The sub-mesh holds every triangle touching a moving vertex, numbered
                            // in first-seen order; its winding is kept, and subMovable marks which
                            // of its vertices may move.
                            var subMap = new int[subCount];
                            Array.Fill(subMap, -1);
                            var subList = new List<int>();
                            var subTri = new List<uint>();
                            for (int t = 0; t < subTris.Length / 3; t++)
                            {
                                uint t0 = subTris[t * 3], t1 = subTris[t * 3 + 1], t2 = subTris[t * 3 + 2];
                                if (!movA[t0] && !movA[t1] && !movA[t2]) continue;
                                foreach (uint v in new[] { t0, t1, t2 })
                                {
                                    if (subMap[v] < 0)
                                    {
                                        subMap[v] = subList.Count;
                                        subList.Add((int)v);
                                    }
                                }
                                subTri.Add((uint)subMap[t0]);
                                subTri.Add((uint)subMap[t1]);
                                subTri.Add((uint)subMap[t2]);
                            }
                            var subMovable = subList.Select(v => movA[v]).ToArray();
                            // A side vertex is close when it lies within PuffArmNearCm of any
                            // moving vertex in the A pose; the search checks every pair.
                            float near2 = PuffArmNearCm * PuffArmNearCm;
                            var close = new bool[count];
                            for (int v = 0; v < count; v++)
                            {
                                foreach (int s in subList)
                                {
                                    if (!movA[s]) continue;
                                    int q = sub[s] * 3;
                                    float dx = sidePose[v * 3] - aPose[g][q];
                                    float dy = sidePose[v * 3 + 1] - aPose[g][q + 1];
                                    float dz = sidePose[v * 3 + 2] - aPose[g][q + 2];
                                    if (dx * dx + dy * dy + dz * dz < near2)
                                    {
                                        close[v] = true;
                                        break;
                                    }
                                }
                            }
                            // Only side triangles touching a close vertex are kept and compacted,
                            // so the arm surface shrinks to the part under the puff.
                            var keep = new int[count];
                            Array.Fill(keep, -1);
                            int keptCount = 0;
                            var keptTris = new List<uint>();
                            for (int t = 0; t < tris.Count / 3; t++)
                            {
                                uint r0 = tris[t * 3], r1 = tris[t * 3 + 1], r2 = tris[t * 3 + 2];
                                if (!close[r0] && !close[r1] && !close[r2]) continue;
                                foreach (uint v in new[] { r0, r1, r2 })
                                    if (keep[v] < 0) keep[v] = keptCount++;
                                keptTris.Add((uint)keep[r0]);
                                keptTris.Add((uint)keep[r1]);
                                keptTris.Add((uint)keep[r2]);
                            }
                            var keptRest = new float[keptCount * 3];
                            var keptIdx = new int[keptCount * 4];
                            var keptW = new float[keptCount * 4];
                            var keptPose = new float[keptCount * 3];
                            for (int v = 0; v < count; v++)
                            {
                                int m = keep[v];
                                if (m < 0) continue;
                                Array.Copy(sideRest, v * 3, keptRest, m * 3, 3);
                                Array.Copy(sideIdx, v * 4, keptIdx, m * 4, 4);
                                Array.Copy(sideW, v * 4, keptW, m * 4, 4);
                                Array.Copy(sidePose, v * 3, keptPose, m * 3, 3);
                            }
                            // bodies, subs and pushes are filled together, so entry k of each
                            // belongs to the same side.
                            var armBody = new LivePlan.ArmPlan { Rest = keptRest, Idx = keptIdx, W = keptW, Tris = keptTris.ToArray(), Part = new sbyte[keptCount] };
                            bodies.Add(armBody);
                            subs.Add(subList.ToArray());
                            pushes.Add(new TuckInside.Prepared(subTri.ToArray(), subList.Count, armBody.Tris, keptCount, keptPose,
                                Enumerable.Repeat(true, keptCount).ToArray(), PuffArmCm, PuffArmSpread, PuffArmReachCm, 100f,
                                subMovable, 12, float.PositiveInfinity, 0, 0.5f, 2)
                            {
                                ProfOut = ArmFrameProf,
                                CellSizeCm = PuffCellCm,
                            });
                            parts.Add($"{nearest.Name} {moved} 点（網 {subList.Count} 点）→上腕{suffix}（三角形 {keptTris.Count / 3}/{tris.Count / 3}）");
                        }
                        gps[g].PuffArmBody = bodies.ToArray();
                        gps[g].PuffArmPush = pushes.ToArray();
                        gps[g].PuffArmSub = subs.ToArray();
                        armNote = $"・袖の下側（|θ| ≥ {PuffArmThetaDeg:0}°・行 {PuffArmFirstRow} から）を上腕（骨 {PuffArmBones}）の外 {PuffArmCm:0.##}cm へ（届く距離 {PuffArmReachCm:0.##}cm・広げる {PuffArmSpread} 回。{string.Join("・", parts)}）";
                    }

                    // The A-pose trial runs on a copy framed by the tiers, so aPose itself is not
                    // changed; the push counts feed only the note.
                    var framed = (float[])aPose[g].Clone();
                    tiers.Frame(framed, null);
                    var subPose = new float[subCount * 3];
                    for (int i = 0; i < subCount; i++)
                        Array.Copy(framed, sub[i] * 3, subPose, i * 3, 3);
                    var (pushed, maxCm) = gps[g].PuffPush.Frame(surfPose, subPose, gps[g].PuffPush.NewWorkspace(), null, null, null, null);
                    int armPushed = 0;
                    float armMax = 0f;
                    // Each arm push gets its body piece skinned at frame 0 and its vertices
                    // gathered from subPose, then written back, so a later side sees the earlier
                    // side's result.
                    for (int k = 0; k < gps[g].PuffArmPush.Length; k++)
                    {
                        var armBody = gps[g].PuffArmBody[k];
                        var bodyPose = new float[armBody.Rest.Length];
                        SkinFrame(armBody.Rest, armBody.Idx, armBody.W, M0, 0, bodyPose, 0, -1);
                        var subIdx = gps[g].PuffArmSub[k];
                        var piece = new float[subIdx.Length * 3];
                        for (int i = 0; i < subIdx.Length; i++)
                            Array.Copy(subPose, subIdx[i] * 3, piece, i * 3, 3);
                        var (n, m) = gps[g].PuffArmPush[k].Frame(bodyPose, piece, gps[g].PuffArmPush[k].NewWorkspace(), null, null, null, null);
                        for (int i = 0; i < subIdx.Length; i++)
                            Array.Copy(piece, i * 3, subPose, subIdx[i] * 3, 3);
                        armPushed += n;
                        armMax = MathF.Max(armMax, m);
                    }
                    // Collects the settings and A-pose counts of both pushes into the note.
                    puffNote = puffNote
                        + (PuffSquashReachCm > 0f
                            ? $"・押す前に膨らみを縮める（探す距離 {PuffSquashReachCm:0.##}cm・広げる {PuffSquashRounds} 回 ×{PuffSquashLambda:0.##}）"
                            : "")
                        + $"・面の外へ押す（{surfNote}・動かせる頂点 {movableCount}・深さ {PuffPushCm:0.##}cm・届く距離 {PuffReachCm:0.##}cm{(PuffReachRows.Length != 0 ? "（付け根に近い行 " + string.Join("・", PuffReachRows.Select(r => r.ToString("0.##"))) + "cm）" : "")}{(PuffTrimReachCm > 0f ? $"（袖口の縁飾り {PuffTrimReachCm:0.##}cm）" : "")}・向き {(PuffRadialPush ? "袖の軸からの放射" : "最寄りの面の法線")}・押した後にならす {PuffSmoothRounds} 回（λ {PuffSmoothLambda:0.##}・{PuffSmoothRing} 周）。A姿勢で {pushed} 点・最大 {maxCm:0.00}cm）"
                        + (armNote.Length > 0 ? $"{armNote}（A姿勢で {armPushed} 点・最大 {armMax:0.00}cm）" : "");
                }
                notes.Add(puffNote);
                log?.Invoke("[Puff] " + puffNote);
                foreach (var puff in tiers.Puffs)
                    log?.Invoke("[Puff] " + puff.Note);
            }
            spanArm?.Dispose();

            // 【計画系】寄せ・飾り・手
            var spanTuck = OpSpans.Measure("計画：寄せ・飾り・手の準備");
            // Tucks are prepared only at level L2 or above, and an environment variable set to "1"
            // switches them off.
            var tucks = new List<LivePlan.TuckStep>();
            if (level >= Level.L2 && Environment.GetEnvironmentVariable("EVSALIA_LIGHT_NOFRAMETUCK") != "1")
            {
                // A dress is tucked under the outer garment's torso and sleeves; the hem limit and
                // the radial flag come from the settings named in the call.
                if (dress is not null && outer is not null)
                {
                    AddTuck(tucks, notes, gps, aPose, dress, outer, outer.Input.TorsoOrSleeveVertex, 1.5f, null,
                        GarmentBaker.TuckHemBelowCm, FrameRadial && DressRadial, dress.Input.BodiceVertexCount, DressAboveCm);
                }
                if (inner is not null && outer is not null)
                {
                    // When the outer garment has sleeves the inner one is tucked under its torso
                    // and sleeves; otherwise only under its torso, with 0.3 instead of 1.5 and the
                    // inner torso vertices passed as well.
                    if (outer.Input.HasSleeves)
                        AddTuck(tucks, notes, gps, aPose, inner, outer, outer.Input.TorsoOrSleeveVertex, 1.5f, null,
                            float.PositiveInfinity, false, 0, null);
                    else
                        AddTuck(tucks, notes, gps, aPose, inner, outer, outer.Input.TorsoVertex, 0.3f, inner.Input.TorsoVertex,
                            float.PositiveInfinity, false, 0, null);
                }
                if (skirt is not null)
                {
                    // A skirt goes under the outer garment or, without one, under the inner; the
                    // radial flag applies only when its id is "skirt".
                    var over = outer ?? inner;
                    if (over is not null)
                        AddTuck(tucks, notes, gps, aPose, skirt, over, over.Input.TorsoVertex, 1.5f, null,
                            GarmentBaker.TuckHemBelowCm, FrameRadial && skirt.Input.GarmentId == "skirt", 0, null);
                }
            }

            // After tucks, tier vertices are placed again from the tucked A pose and pushed out of
            // the legs.
            for (int i = 0; i < gps.Length; i++)
            {
                var tiers = gps[i].Garment.Tiers;
                if (tiers is null) continue;
                tiers.Frame(aPose[i], null);
                var hang = gps[i].Hang;
                if (hang is null) continue;
                var state = new HangingBones.State();
                // Apply runs on a throwaway copy only to fill state for PushOut, so aPose keeps
                // what the tucks and Frame produced.
                var scratch = (float[])aPose[i].Clone();
                hang.Apply(M0, 0, scratch, state, double.NaN);
                hang.PushOut(aPose[i], tiers.LegReachRange.Item1, tiers.LegReachRange.Item2, state, TrimLegMarginCm);
            }

            LivePlan.ArmPlan? hands = null;
            var handGroups = Array.Empty<LivePlan.HandGroup>();
            // Hand targets are built only when a body exists and at least one garment has a
            // ribbon.
            if (body is not null && gps.Any(HasRibbon))
            {
                // A body vertex is picked when its heaviest bone name starts, in any case, with
                // one of these forearm, wrist, hand or finger prefixes.
                var handRe = new Regex("^(Lower_arm|Wrist|Hand|Thumb|Index|Middle|Ring|Little|Palm)", RegexOptions.IgnoreCase);
                var picked = new List<int>();
                for (int v = 0; v < body.Xyz.Length / 3; v++)
                {
                    int top = 0;
                    for (int k = 1; k < 4; k++)
                        if (body.SkinWeights[v * 4 + k] > body.SkinWeights[v * 4 + top]) top = k;
                    int bone = body.SkinIndices[v * 4 + top];
                    if (bone >= 0 && bone < boneNames.Length && handRe.IsMatch(boneNames[bone]))
                        picked.Add(v);
                }
                if (picked.Count > 0)
                {
                    var handRest = new float[picked.Count * 3];
                    var handIdx = new int[picked.Count * 4];
                    var handW = new float[picked.Count * 4];
                    for (int i = 0; i < picked.Count; i++)
                    {
                        Array.Copy(body.Xyz, picked[i] * 3, handRest, i * 3, 3);
                        Array.Copy(body.SkinIndices, picked[i] * 4, handIdx, i * 4, 4);
                        Array.Copy(body.SkinWeights, picked[i] * 4, handW, i * 4, 4);
                    }
                    // hands holds every picked vertex with its skin data; Tris stays empty since
                    // only points are needed.
                    hands = new LivePlan.ArmPlan { Rest = handRest, Idx = handIdx, W = handW, Tris = Array.Empty<uint>(), Part = new sbyte[picked.Count] };
                    // centerX is the mean body x; vertices below it count as the left side.
                    float centerX = 0f;
                    for (int v = 0; v < body.Xyz.Length / 3; v++) centerX += body.Xyz[v * 3];
                    centerX /= body.Xyz.Length / 3;
                    var groups = new List<LivePlan.HandGroup>();
                    // Up to four groups, left and right times forearm and hand; a vertex is a
                    // forearm vertex when its heaviest bone starts with Lower_arm, and empty
                    // groups are skipped.
                    foreach (bool left in new[] { true, false })
                    {
                        foreach (bool forearm in new[] { true, false })
                        {
                            var members = new List<int>();
                            for (int i = 0; i < picked.Count; i++)
                            {
                                int v = picked[i];
                                int top = 0;
                                for (int k = 1; k < 4; k++)
                                    if (body.SkinWeights[v * 4 + k] > body.SkinWeights[v * 4 + top]) top = k;
                                bool isForearm = boneNames[body.SkinIndices[v * 4 + top]].StartsWith("Lower_arm", StringComparison.OrdinalIgnoreCase);
                                if ((body.Xyz[v * 3] < centerX) == left && isForearm == forearm)
                                    members.Add(i);
                            }
                            if (members.Count == 0) continue;
                            // The group centre is the mean rest position; the member nearest to it
                            // gives the centre's skin indices and weights.
                            float cx = 0f, cy = 0f, cz = 0f;
                            foreach (int m in members)
                            {
                                cx += handRest[m * 3];
                                cy += handRest[m * 3 + 1];
                                cz += handRest[m * 3 + 2];
                            }
                            cx /= members.Count;
                            cy /= members.Count;
                            cz /= members.Count;
                            int nearest = members[0];
                            float nearestD = float.MaxValue;
                            float farD = 0f;
                            foreach (int m in members)
                            {
                                float d = (handRest[m * 3] - cx) * (handRest[m * 3] - cx)
                                    + (handRest[m * 3 + 1] - cy) * (handRest[m * 3 + 1] - cy)
                                    + (handRest[m * 3 + 2] - cz) * (handRest[m * 3 + 2] - cz);
                                if (d < nearestD)
                                {
                                    nearestD = d;
                                    nearest = m;
                                }
                                // farD keeps the largest squared distance, so Radius is the
                                // farthest member's distance plus 3; a farthest member at 4 cm
                                // gives 7.
                                farD = MathF.Max(farD, d);
                            }
                            var groupRest = new float[members.Count * 3];
                            var groupIdx = new int[members.Count * 4];
                            var groupW = new float[members.Count * 4];
                            for (int i = 0; i < members.Count; i++)
                            {
                                Array.Copy(handRest, members[i] * 3, groupRest, i * 3, 3);
                                Array.Copy(handIdx, members[i] * 4, groupIdx, i * 4, 4);
                                Array.Copy(handW, members[i] * 4, groupW, i * 4, 4);
                            }
                            groups.Add(new LivePlan.HandGroup
                            {
                                Pts = new LivePlan.ArmPlan { Rest = groupRest, Idx = groupIdx, W = groupW, Tris = Array.Empty<uint>(), Part = new sbyte[members.Count] },
                                Center = new[] { cx, cy, cz },
                                CIdx = handIdx.AsSpan(nearest * 4, 4).ToArray(),
                                CW = handW.AsSpan(nearest * 4, 4).ToArray(),
                                Radius = MathF.Sqrt(farD) + 3f,
                                Name = (left ? "左" : "右") + (forearm ? "の前腕" : "の手"),
                            });
                        }
                    }
                    handGroups = groups.ToArray();
                }
                // The note is added even when no vertex was picked, and then reports 0 points and
                // no groups.
                notes.Add($"リボンを押しつぶす相手（前腕・手首・指が主の体の頂点）{picked.Count} 点・{string.Join("・", handGroups.Select(h => h.Name))}");
            }

            // The plan is built before A poses are stored on it; APoseBakes and the timing below
            // read the plan after this loop.
            var plan = new LivePlan
            {
                Garments = gps, Arm = arm, Hands = hands, HandGroups = handGroups,
                Tucks = tucks.ToArray(), BoneCount = bones,
            };
            for (int i = 0; i < gps.Length; i++)
                gps[i].APose = aPose[i];
            spanTuck?.Dispose();

            // 【計画系】隠れる三角形の判定
            if (level >= Level.L2 && ((dress is not null && outer is not null) || (inner is not null && outer is not null)))
            {
                using (OpSpans.Measure("計画：隠れる三角形の判定（間引いた姿勢）"))
                {
                    Dictionary<string, BakeData> mini;
                    if (samples is { Frames: > 1 })
                    {
                        // Only the dress, inner and outer garments are skinned over the samples,
                        // on a worker thread, and baked per frame for the hiding test.
                        var need = new HashSet<int>();
                        foreach (var g in new[] { dress, inner, outer })
                            if (g is not null) need.Add(IndexOf(g));
                        int S = samples.Frames;
                        var pos = need.ToDictionary(i => i, i => NewSampleBuffer(gps[i], S));
                        await Task.Run(() => SkinSamples(plan, samples, pos, S));
                        mini = need.ToDictionary(i => gps[i].Id, i => SampleBake(gps[i], pos[i], S), StringComparer.Ordinal);
                        notes.Add($"隠れる三角形の判定に間引いた姿勢 {S - 1} フレーム");
                    }
                    else
                    {
                        // Without more than one sample frame, hiding is judged from the A pose
                        // alone, and the note says the result will not match the stored bake.
                        mini = plan.APoseBakes();
                        notes.Add("隠れる三角形の判定は A姿勢だけ（間引いた姿勢が無い。作り置きと一致しない）");
                    }
                    if (dress is not null && outer is not null)
                    {
                        string id = dress.Input.GarmentId;
                        var res = await Task.Run(() => HideUnderDress(id, dress, outer, mini));
                        // The hiding result replaces the dress's draw indices.
                        gps[IndexOf(dress)].DrawIndices = res.Bake.Indices;
                        notes.Add($"{id}: 隠れる部分を外した {res.Hidden} 枚・残り {res.Kept} 枚");
                    }
                    if (inner is not null && outer is not null)
                    {
                        string id = inner.Input.GarmentId;
                        // The inner garment's hiding gets a waist height 2.5 below the highest
                        // settled skirt vertex, so a skirt top at y 100 gives 97.5; with no skirt
                        // it stays null.
                        float? waistY = null;
                        if (skirt is not null)
                        {
                            float top = float.MinValue;
                            var settled = skirt.Settled;
                            for (int v = 0; v < skirt.Input.VertexCount; v++)
                                top = Math.Max(top, settled[v * 3 + 1]);
                            waistY = top - 2.5f;
                        }
                        var res = await Task.Run(() => HideUnderInner(id, inner, outer, mini, waistY));
                        gps[IndexOf(inner)].DrawIndices = res.Bake.Indices;
                        notes.Add($"{id}: 隠れる部分を外した {res.Hidden} 枚・残り {res.Kept} 枚 {res.SleeveNote}");
                    }
                }
            }

            // Lap hiding removes the overlapping band of the right front panel under the buttons.
            if (LapHideUnder && body is not null)
            {
                foreach (var g in garments.Where(UsesLapHide))
                {
                    var gp = gps[IndexOf(g)];
                    var r = gp.Rest;
                    int n = g.Input.VertexCount;
                    // frontX is the mean body x, used as the front centre.
                    double sumX = 0d;
                    for (int v = 0; v < body.Xyz.Length / 3; v++) sumX += body.Xyz[v * 3];
                    float frontX = (float)(sumX / (body.Xyz.Length / 3));
                    // buttonTop is the highest button vertex within the vertex count; with no such
                    // vertex it is NaN and the garment is skipped.
                    float buttonTop = g.Input.ButtonVertices.Where(v => v < n).Select(v => r[v * 3 + 1]).DefaultIfEmpty(float.NaN).Max();
                    if (float.IsNaN(buttonTop)) continue;
                    var hide = new bool[n];
                    for (int t = 0; t < g.Input.LapTriangles.Length; t++)
                    {
                        // Only lap triangles on the FrontRight panel mark vertices, and only
                        // vertices below frontX plus LapHideBeyondCm and below buttonTop plus the
                        // top margin.
                        if (g.Input.LapPanels[t] != PanelId.FrontRight) continue;
                        foreach (int v in g.Input.LapTriangles[t])
                        {
                            if (v < n && r[v * 3] < frontX + LapHideBeyondCm
                                && r[v * 3 + 1] < buttonTop + (float)FrontLapFixer.LapTopMarginCm)
                                hide[v] = true;
                        }
                    }
                    var draw = gp.DrawIndices;
                    var kept = new List<uint>(draw.Length);
                    int hidden = 0;
                    // A triangle is dropped only when all three corners are marked, so triangles
                    // on the band's edge stay drawn.
                    for (int t = 0; t < draw.Length / 3; t++)
                    {
                        if (hide[draw[t * 3]] && hide[draw[t * 3 + 1]] && hide[draw[t * 3 + 2]])
                        {
                            hidden++;
                        }
                        else
                        {
                            kept.Add(draw[t * 3]);
                            kept.Add(draw[t * 3 + 1]);
                            kept.Add(draw[t * 3 + 2]);
                        }
                    }
                    gp.DrawIndices = kept.ToArray();
                    notes.Add($"{gp.Id}: 下前の重なりの帯を描かない {hidden} 枚（前中心 x{frontX:F1}・ボタンの上端 y{buttonTop:F1}）");
                }
            }

            // 1 フレームの時間を測る
            using (OpSpans.Measure("計画：1 フレームの時間を測る"))
            {
                var live = plan.NewLive();
                // Times up to 120 sample frames, or 30 frames with no samples; each total is
                // divided by that count to give milliseconds per frame.
                var timed = samples is { Frames: > 0 } ? samples : null;
                int cnt = timed is not null ? Math.Min(timed.Frames, 120) : 30;
                // The timing runs on a worker thread with a fresh live state from the finished
                // plan, so it measures the steps prepared above.
                var (skin, armMs, tuck, all, hang) = await Task.Run(() => TimeFrames(plan, live, timed, M0, cnt));
                plan.SkinMs = skin / cnt;
                plan.ArmMs = armMs / cnt;
                plan.TuckMs = tuck / cnt;
                plan.MsPerFrame = all / cnt;
                plan.HangMs = hang / cnt;
            }
            plan.BuildSeconds = sw.Elapsed.TotalSeconds;
            plan.Note = string.Join("／", notes);
            // The log line reports the per-frame total as the sum of skinning, hanging bones,
            // sleeves and tucks, measured on one thread for all garments.
            log?.Invoke($"[Light] L{(int)level} 毎フレーム方式の準備 {plan.BuildSeconds:F1} 秒（1 フレーム {plan.MsPerFrame:F2}ms＝骨で動かす {plan.SkinMs:F2}＋揺れ骨 {plan.HangMs:F2}＋袖 {plan.ArmMs:F2}＋寄せる {plan.TuckMs:F2}、1 スレッド・服 {garments.Count} 着の合計）／{plan.Note}");

            // The fingerprint and repeat checks only log results and leave the plan unchanged.
            if (log is not null && LiveFp)
            {
                string ids = string.Join("+", gps.Select(p => p.Id));
                log("[LiveFP] " + ids + ": " + await Task.Run(() => LiveFingerprint(plan, samples, M0)));
            }

            if (log is not null && (LiveRepeat > 0 || PrepRepeat > 0))
            {
                string ids = string.Join("+", gps.Select(p => p.Id));
                if (LiveRepeat > 0)
                    log("[LiveRepeat] " + ids + ": " + await LiveRepeatCheckAsync(plan, samples, M0, LiveRepeat));
                if (PrepRepeat > 0)
                    log("[PrepRepeat] " + ids + ": " + await PrepRepeatCheckAsync(plan, garments, level, boneNames, body, samples, boneAxes, M0, PrepRepeat));
            }
            return plan;
        }
    }
}
