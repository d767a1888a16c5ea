/*
 * Runs scripted motion checks on the loaded characters and writes every measurement to the log.
 * CheckSampleAsync drives the Jack model's walk clip through the animation-controller bridge,
 * reading back time, weight and bone rotation after play, seek, fade-out, fade-in and stop.
 * CheckBodyAsync loads the selected body, attaches the wig, starts from the standing pose, and
 * plays each named clip between StartTrace and StopTrace so the recorded bone positions can be
 * measured afterwards. Clips that move the hips go to CheckRootMotionAsync, which records the body
 * node position first, analyses foot contact, step width and wrist clearance, compares the end
 * pose with standing, and then puts the node back.
 */
using System.Numerics;
using NorroRia.Motion;
using NorroRia.Rbfx;
using RbfxMauiHost.Native;

namespace NorroRia.Pages;

public partial class MotionPage : RbfxHostPage
{
    async Task CheckSampleAsync()
    {
        // If Jack cannot be loaded, the check logs the failure and returns before any controller
        // call is made.
        if (!LoadJack()) { Log("[MotionCheck] 2a Jack を読めず"); return; }
        string q = "Bip01_L_UpperArm"; WigAttacher.TryFindNodeByName(_jackNode, q, out var qn);
        var q0 = ReadProbeRotation(qn);
        var rc = RbfxBridge.AnimationControllerPlay(_jackModel, JackWalk, 0, 1);
        _currentPath = JackWalk; _currentInfo = null;
        await Wait(0.5);
        RbfxBridge.AnimationControllerGetTime(_jackModel, JackWalk, 0, out var t);
        Log($"[MotionCheck] 2a 再生 rc={rc} 0.5秒後の時刻={t:F3} 骨 {q} の回転変化 {AngleBetween(q0, ReadProbeRotation(qn)):F2}°");

        // 明示の時刻合わせ。呼んだ直後に読み戻し、0.2秒後にも読む
        var seek = RbfxBridge.AnimationControllerSetTime(_jackModel, JackWalk, 0, 0.5f);
        // Reading the time straight after SetTime shows whether the seek landed at 0.5, and the
        // read 0.2 seconds later shows whether playback carried on from that point.
        RbfxBridge.AnimationControllerGetTime(_jackModel, JackWalk, 0, out var tSet);
        await Wait(0.2);
        RbfxBridge.AnimationControllerGetTime(_jackModel, JackWalk, 0, out var tLater);
        Log($"[MotionCheck] 2a 時刻指定 rc={seek} 直後の読み戻し={tSet:F3} 0.2秒後={tLater:F3}");

        // フェードアウト(指定の秒数で 0 に落とす)
        var fo = RbfxBridge.AnimationControllerFadeOut(_jackModel, JackWalk, 0, 1.0f);
        // Weight is sampled once in the middle of the 1-second fade and once at 1.2 seconds, after
        // the fade should be complete; the return code of the second read is logged as well.
        await Wait(0.5);
        RbfxBridge.AnimationControllerGetWeightCurrent(_jackModel, JackWalk, 0, out var wHalf);
        await Wait(0.7);
        var rcFo = RbfxBridge.AnimationControllerGetWeightCurrent(_jackModel, JackWalk, 0, out var wGone);
        Log($"[MotionCheck] 2a フェードアウト(1秒) rc={fo} 0.5秒後の重み={wHalf:F2} 1.2秒後の重み={wGone:F2}（rc={rcFo}）");

        // フェードイン(指定の秒数で 1 まで上げる)。いったん重みを 0 にしてから呼ぶ
        var play2 = RbfxBridge.AnimationControllerPlay(_jackModel, JackWalk, 0, 1);
        RbfxBridge.AnimationControllerSetWeight(_jackModel, JackWalk, 0, 0.0f, 0.0f);
        var fi = RbfxBridge.AnimationControllerFadeIn(_jackModel, JackWalk, 0, 1.0f);
        await Wait(0.5);
        RbfxBridge.AnimationControllerGetWeightCurrent(_jackModel, JackWalk, 0, out var wInHalf);
        await Wait(0.7);
        RbfxBridge.AnimationControllerGetWeightCurrent(_jackModel, JackWalk, 0, out var wIn);
        Log($"[MotionCheck] 2a フェードイン(1秒) 再生rc={play2} rc={fi} 0.5秒後の重み={wInHalf:F2} 1.2秒後={wIn:F2}");

        // 停止
        var stop = RbfxBridge.AnimationControllerStop(_jackModel, JackWalk, 0, 0.0f);
        var qa = ReadProbeRotation(qn);
        await Wait(0.3);
        var qb = ReadProbeRotation(qn);
        RbfxBridge.AnimationControllerGetPlayingAnimationCount(_jackModel, out var cnt);
        Log($"[MotionCheck] 2a 停止 rc={stop} 停止後0.3秒の回転変化 {AngleBetween(qa, qb):F2}° 再生中の数={cnt}");
        _currentPath = null;
    }

    /// <summary>
    /// Returns the first library entry whose name matches exactly, case included, or null; callers
    /// skip any clip that is missing, but a missing standing pose ends CheckBodyAsync.
    /// </summary>
    MotionLibrary.Info? M(string name) => _motions.FirstOrDefault(m => m.Name == name);

    async Task CheckBodyAsync(bool full)
    {
        // _bodyIndex must be a valid index into Patterns; the id is read before loading so that
        // the failure message can still name the body.
        var p = BodyMeshLoader.Patterns[_bodyIndex];
        var id = p.BodyId;
        if (!await LoadBodyAsync()) { Log($"[MotionCheck] {id} 人体を読めず"); return; }
        var wig = AttachWig();
        Log($"[MotionCheck] ---- {id}：モーフ={string.Join(",", _scene.MorphNames)} カツラ={wig} 腰の倍率={_scene.RootOffsetScale:F4}");

        // Later code indexes samples directly for Root, the index, lower-arm and upper-arm bones,
        // so these must be present in every sample; Wig, Head and the feet are checked with
        // ContainsKey or TryGetValue first.
        string[] watch = { "Root", "Head", "Wig", "Lower_arm_L", "Lower_arm_R", "Index_bone1_L", "Index_bone1_R",
                           "Upper_arm_L", "Upper_arm_R", "Foot1_L", "Foot1_R" };

        // 起点は直立（半秒）
        var stand = M("pose_stand"); if (stand is null) return;
        await PlayMotionAsync(stand, 0.0f); await Wait(0.5);

        if (full)
        {
            var point = M("pose_point");
            if (point is not null)
            {
                await WarmUpAsync(point);
                StartTrace(watch);
                await PlayMotionAsync(point);
                await Wait(1.0);
                var tr = StopTrace();
                foreach (var b in new[] { "Index_bone1_L", "Index_bone1_R" })
                {
                    var st = Steps(tr, b);
                    Log($"[MotionCheck] 直立→指差し（{PoseFadeSeconds}秒）{b}: 飛びの比 {st.Max:F2}（t={st.MaxT:F2}、{st.MaxDist:F2}cm）1フレームの移動の最大 {st.MaxStep:F2}cm"
                      + $" 始点 {App(tr[0].P[b])} 終点 {App(tr[^1].P[b])}");
                }
                await WarmUpAsync(stand);
                StartTrace(watch);
                await PlayMotionAsync(stand);
                await Wait(1.0);
                var tr2 = StopTrace();
                // Both index bones are measured, and only the larger ratio and the larger step of
                // the two are logged.
                var sL = Steps(tr2, "Index_bone1_R"); var sR = Steps(tr2, "Index_bone1_L");
                Log($"[MotionCheck] 指差し→直立: 飛びの比 {Math.Max(sL.Max, sR.Max):F2} 1フレームの移動の最大 {Math.Max(sL.MaxStep, sR.MaxStep):F2}cm");
            }
        }

        // 手を振る。再生中に表情の重みを入れて読み戻す
        var wave = M("clip_wave");
        if (wave is not null)
        {
            await WarmUpAsync(wave);
            StartTrace(watch);
            await PlayMotionAsync(wave);
            await Wait(1.0);
            // Face weights are set one second into the wave. The readback 0.3 seconds later shows
            // whether playback overwrote them; if mouthOpen is not in MorphNames, got stays at -1
            // and is logged as -1.00.
            var faceSet = FaceMorphWeights.Set(_scene.BodyModel, _scene.MorphNames, "mouthOpen", 1.0f);
            var faceSet2 = FaceMorphWeights.Set(_scene.BodyModel, _scene.MorphNames, "smile", 0.5f);
            await Wait(0.3);
            var iMo = _scene.MorphNames.IndexOf("mouthOpen");
            var got = -1f; if (iMo >= 0) RbfxBridge.AnimatedModelGetMorphWeight(_scene.BodyModel, (uint)iMo, out got);
            Log($"[MotionCheck] 再生中に表情: mouthOpen 設定={faceSet} smile 設定={faceSet2} 0.3秒後の mouthOpen の読み戻し={got:F2}");
            await Wait(1.8);
            var tr = StopTrace();
            // Both weights are reset to 0 after tracing so that later clips start without an
            // expression.
            FaceMorphWeights.Set(_scene.BodyModel, _scene.MorphNames, "mouthOpen", 0f);
            FaceMorphWeights.Set(_scene.BodyModel, _scene.MorphNames, "smile", 0f);
            // Rise is the highest Y over the trace minus the first sample's Y; a sample without
            // the bone counts as float.MinValue and can never be the peak. For example, a first Y
            // of 100 and a peak of 130 give +30, and the hand with the larger rise is chosen.
            var hand = new[] { "Index_bone1_L", "Index_bone1_R" }
                .Select(b => (Bone: b, Rise: tr.Max(x => x.P.TryGetValue(b, out var q) ? q.Y : float.MinValue) - tr[0].P[b].Y, Q: tr[0].P[b]))
                .OrderByDescending(h => h.Rise).First();
            // App X is the negated rbfx X. For example, an rbfx X of 12 gives an app X of -12.0,
            // which the log reports as the person's left hand.
            Log($"[MotionCheck] 手を振る: いちばん上がった手首 {hand.Bone} +{hand.Rise:F1}cm、その手首のアプリ X={-hand.Q.X:+0.0;-0.0}（負＝本人の左）"
              + $" → 振ったのは本人の{(-hand.Q.X < 0 ? "左" : "右")}手（作ったのは本人の右手）");
            // カツラと頭の距離を見る
            if (tr[0].P.ContainsKey("Wig"))
            {
                // Only samples that contain both Wig and Head count; if the minimum and maximum
                // distance stay equal, the wig is moving rigidly with the head.
                var dist = tr.Where(x => x.P.ContainsKey("Wig") && x.P.ContainsKey("Head"))
                            .Select(x => Vector3.Distance(x.P["Wig"], x.P["Head"])).ToList();
                Log($"[MotionCheck] カツラと Head の距離: {dist.Min():F3}〜{dist.Max():F3}cm（変わらなければ頭に付いてきている）");
            }
            var stW = Steps(tr, hand.Bone);
            Log($"[MotionCheck] 手を振る {hand.Bone}: 飛びの比 {stW.Max:F2}（t={stW.MaxT:F2}、{stW.MaxDist:F2}cm）1フレームの移動の最大 {stW.MaxStep:F2}cm");

            // 手を振る の終わりを直立の姿勢と比べる
            await Wait(0.3);
            await CompareWithPoseAsync("手を振る の終了", stand);
        }

        // 腕を上げる
        var raise = M("test_arm_raise");
        if (raise is not null)
        {
            await WarmUpAsync(raise);
            StartTrace(watch);
            await PlayMotionAsync(raise, 0.0f);
            await Wait(1.3);
            var tr = StopTrace();
            // Reports each lower arm's Y change between the first and last traced sample, and the
            // app X of the last sample.
            foreach (var b in new[] { "Lower_arm_L", "Lower_arm_R" })
                Log($"[MotionCheck] 腕を上げる {b}: Y {tr[0].P[b].Y:F1}→{tr[^1].P[b].Y:F1}（+{tr[^1].P[b].Y - tr[0].P[b].Y:F1}） アプリ X={-tr[^1].P[b].X:+0.0;-0.0}");
            await PlayMotionAsync(stand, 0.0f); await Wait(0.3);
        }
        var twist = M("test_twist");
        if (twist is not null)
        {
            await WarmUpAsync(twist);
            StartTrace(watch);
            await PlayMotionAsync(twist, 0.0f);
            await Wait(1.3);
            var tr = StopTrace();
            // Z change from the first to the last sample; a negative value means the arm moved
            // forward, as the log states.
            foreach (var b in new[] { "Upper_arm_L", "Upper_arm_R" })
                Log($"[MotionCheck] ひねる {b}（アプリ X={-tr[0].P[b].X:+0.0;-0.0}）: Z {tr[0].P[b].Z:F1}→{tr[^1].P[b].Z:F1}（{tr[^1].P[b].Z - tr[0].P[b].Z:+0.0;-0.0}、負＝前）");
            await PlayMotionAsync(stand, 0.0f); await Wait(0.3);
        }

        // 腰の移動を伴う動作
        var walk = M("clip_walk_human");
        if (walk is not null) await CheckRootMotionAsync(walk, stand, watch);

        var step = M("test_step");
        if (step is not null) await CheckRootMotionAsync(step, stand, watch);
        var bob = M("clip_bob");
        if (bob is not null) await CheckRootMotionAsync(bob, stand, watch);
    }

    /// <summary>
    /// Expects the trace to be non-empty and every sample to contain Root, since the first, last
    /// and minimum Root values are read without checks.
    /// </summary>
    async Task CheckRootMotionAsync(MotionLibrary.Info clip, MotionLibrary.Info stand, string[] watch)
    {
        await WarmUpAsync(clip);
        RbfxBridge.NodeGetPosition(_scene.BodyNode, out var nodeBefore);
        StartTrace(watch);
        await PlayMotionAsync(clip, 0.0f);
        // Waiting for the clip length plus 0.5 seconds lets the trace cover the whole clip and the
        // moment it ends.
        await Wait(clip.LengthSeconds + 0.5);
        var tr = StopTrace();

        RbfxBridge.NodeGetPosition(_scene.BodyNode, out var nodeAfter);
        var q0 = tr[0].P["Root"]; var q1 = tr[^1].P["Root"];
        var minRoot = tr.Min(x => x.P["Root"].Y);
        Log($"[MotionCheck] {clip.Name}: 腰 {App(q0)}→{App(q1)} 差 z{q1.Z - q0.Z:+0.0;-0.0}（負＝正面へ）いちばん下がった {minRoot - q0.Y:F1}cm"
          + $"／体のノード z{nodeBefore.Z:F1}→{nodeAfter.Z:F1}");
        var stR = Steps(tr, "Root");
        Log($"[MotionCheck] {clip.Name}: 腰の飛びの比 {stR.Max:F2}（t={stR.MaxT:F2}、{stR.MaxDist:F2}cm）1フレームの移動の最大 {stR.MaxStep:F2}cm（終わりで体のノードへ移し替えた所で飛んでいないか）");
        // The dump runs only when the variable is exactly "1" and prints every second sample.
        if (Environment.GetEnvironmentVariable("ATOI_MOTION_DUMP") == "1")
        {
            var sb = new System.Text.StringBuilder($"[MotionDump] {clip.Name} t / 腰z / 足L(y,z) / 足R(y,z)（rbfx の世界、cm）\n");
            for (var i = 0; i < tr.Count; i += 2)
                if (tr[i].P.TryGetValue("Foot1_L", out var fl) && tr[i].P.TryGetValue("Foot1_R", out var fr))
                    sb.AppendLine($"  {tr[i].T:F2} {tr[i].P["Root"].Z,8:F1} {fl.Y,7:F1}{fl.Z,8:F1} {fr.Y,7:F1}{fr.Z,8:F1}");
            Log(sb.ToString());
        }
        foreach (var foot in new[] { "Foot1_L", "Foot1_R" })
        {
            var feet = tr.Where(x => x.P.ContainsKey(foot)).Select(x => x.P[foot]).ToList();
            // A foot with fewer than 3 samples is skipped.
            if (feet.Count < 3) continue;
            // 低い間にどれだけ水平に動いたか
            var footMinY = feet.Min(p => p.Y);
            Vector3? anchorF = null;
            var maxDriftF = 0f; var tStartF = 0f; var tEndF = 0f; var maxDurF = 0f;
            for (var i = 0; i < tr.Count; i++)
            {
                // Samples before 0.35 seconds are ignored, so the blend in from standing is not
                // counted as foot contact.
                if (!tr[i].P.TryGetValue(foot, out var p) || tr[i].T < 0.35) continue;
                // A foot counts as low while it is within 3 cm of its lowest Y. For example, with
                // a lowest Y of 2.0, the anchor at (10, 20) and a later point at (11, 20.5) in X
                // and Z, the horizontal drift is about 1.12 cm.
                if (p.Y < footMinY + 3f)
                {
                    if (anchorF is null) { anchorF = p; tStartF = (float)tr[i].T; }
                    tEndF = (float)tr[i].T;
                    // Clearing the anchor in the else branch means the next low sample restarts
                    // tStartF, so maxDurF keeps only the longest single low stretch.
                    maxDurF = Math.Max(maxDurF, tEndF - tStartF);
                    maxDriftF = Math.Max(maxDriftF, new Vector2(p.X - anchorF.Value.X, p.Z - anchorF.Value.Z).Length());
                }
                else anchorF = null;   // 高さが戻ったので起点を取り直す（足をまた上げて下ろした所を 1 回の接地として扱わない）
            }
            Log($"[MotionCheck] {clip.Name}: {foot}（アプリ X={-feet[0].X:+0.0;-0.0}）が低い間（つなぎの後、いちばん低い {footMinY:F1}cm＋3cm 以内、最長 {maxDurF:F2}秒）の水平移動 最大 {maxDriftF:F2}cm");
        }
        // 接地区間ごとの滑りと上下
        foreach (var c in clip.Contacts)
            foreach (var (t0, t1) in c.Intervals.Where(iv => iv.End - iv.Start > 0.1f))
            {
                // Only contact intervals longer than 0.1 seconds are used, and trace times are
                // compared directly with the interval bounds.
                var inSpan = tr.Where(x => x.T >= t0 && x.T <= t1 && x.P.ContainsKey(c.RbfxBone)).Select(x => x.P[c.RbfxBone]).ToList();
                if (inSpan.Count < 2) continue;
                // Drift is the largest horizontal distance from the first sample in the interval,
                // and span is the vertical range; a negative MaxSlipCm is shown as not measured.
                var drift = inSpan.Max(p => new Vector2(p.X - inSpan[0].X, p.Z - inSpan[0].Z).Length());
                var span = inSpan.Max(p => p.Y) - inSpan.Min(p => p.Y);
                Log($"[MotionCheck] {clip.Name}: 本人の{(c.Foot == "left" ? "左" : "右")}足（{c.RbfxBone}、アプリ X={-inSpan[0].X:+0.0;-0.0}）"
                  + $" 接地 {t0:F2}〜{t1:F2}秒 の滑り {drift:F2}cm 上下 {span:F2}cm（書き出し時 {(c.MaxSlipCm < 0 ? "未測定" : $"{c.MaxSlipCm:F2}cm")}）");
            }
        // 両足首の左右の間隔
        var stepW = tr.Where(x => x.P.ContainsKey("Foot1_L") && x.P.ContainsKey("Foot1_R")).Select(x => MathF.Abs(x.P["Foot1_L"].X - x.P["Foot1_R"].X)).ToList();
        // Width is the absolute X difference between the two ankles in each sample where both are
        // present.
        if (stepW.Count > 0) Log($"[MotionCheck] {clip.Name}: 両足首の左右の間隔 {stepW.Min():F1}〜{stepW.Max():F1}cm");
        // 手首は体の中へ入っていないか
        foreach (var wrist in new[] { "Index_bone1_L", "Index_bone1_R" })
        {
            var pts = tr.Where(x => x.P.ContainsKey(wrist) && x.P.ContainsKey("Root")).ToList();
            if (pts.Count == 0) continue;
            // Horizontal (X, Z) distance from Root to the wrist, with the closest sample reported.
            var dMin = pts.Min(x => new Vector2(x.P[wrist].X - x.P["Root"].X, x.P[wrist].Z - x.P["Root"].Z).Length());
            Log($"[MotionCheck] {clip.Name}: 手首 {wrist} と体の中心の水平距離 いちばん近いとき {dMin:F1}cm（胴の半幅より小さいと体に食い込んでいる）");
        }

        // 終端姿勢と直立を比べる
        await CompareWithPoseAsync(clip.Name + " の終了", stand);

        // Restoring the node position means the next root-motion clip starts from the same place
        // and its before/after readings compare like with like.
        RbfxBridge.NodeSetPosition(_scene.BodyNode, nodeBefore);   // 体のノードを元の位置へ戻す
    }
}
