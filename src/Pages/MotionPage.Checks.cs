/*
 * Three developer checks run motion clips on the body model and log what the tracked bones do.
 * ImportClipCheckAsync reads its options from environment variables. It then imports a clip, or
 * reuses a bundled or already-built one. It replays the clip from a standing pose between
 * StartTrace and StopTrace and logs hand, foot and head ranges along with joint reports.
 * CheckWalkAndWaveAsync traces a looped walk alone, returns the body to its starting spot, then
 * traces the walk with the wave layered on and compares the two. CheckThirdLayerAsync runs last in
 * that sequence and times a one-shot little-finger curl on layer 2 over the running walk and wave.
 */
using System.Numerics;
using NorroRia.Motion;
using NorroRia.Rbfx;
using RbfxMauiHost.Native;

namespace NorroRia.Pages;

/// <summary>作った動きを当てて確かめる（取り込みの確認・重ねの確認・3枚目の層の試験）。</summary>
public partial class MotionPage : RbfxHostPage
{
    private async Task ImportClipCheckAsync(string sourceClip)
    {
        // Only a relative clip name is tested for this prefix, and it selects the model folder,
        // bone prefix and source model passed to ImportSampleAsync; a rooted path takes the
        // external branch instead.
        bool mutant = sourceClip.StartsWith("Mutant_", StringComparison.Ordinal);
        bool external = Path.IsPathRooted(sourceClip);
        string externalModel = Environment.GetEnvironmentVariable("ATOI_IMPORT_MODEL") ?? "";
        string externalPrefix = Environment.GetEnvironmentVariable("ATOI_IMPORT_PREFIX") ?? "";
        // A rooted source path needs ATOI_IMPORT_MODEL to name an existing file; an unset variable
        // becomes an empty string, which fails File.Exists and stops the check.
        if (external && !File.Exists(externalModel))
        {
            Log($"[MotionCheck] NG 外部の動きのモデル（ATOI_IMPORT_MODEL）が無い：{externalModel}");
            return;
        }

        // 体型は試したいのを選んで立てる（ATOI_CHECK_BODY）。未指定は今の既定のまま。
        string? checkBody = Environment.GetEnvironmentVariable("ATOI_CHECK_BODY");
        if (checkBody is { Length: > 0 })
        {
            // The body is matched on BodyId. Its position in Patterns becomes _bodyIndex, so an
            // unknown id stops the check before anything loads.
            int idx = BodyMeshLoader.Patterns.ToList()
                .FindIndex(p => p.BodyId == checkBody);
            if (idx < 0)
            {
                Log($"[MotionCheck] NG 体型「{checkBody}」が無い（{string.Join("・", BodyMeshLoader.Patterns.Select(p => p.BodyId))}）");
                return;
            }
            _bodyIndex = idx;
            UpdateBodyButton();
            Log($"[MotionCheck] 検査の体型：{checkBody}");
        }

        // A non-empty ATOI_IMPORT_NAME wins. Otherwise "Kachujin_Walk" becomes "clip_walk", and an
        // external "/data/Run.fbx" becomes "clip_run".
        string name = Environment.GetEnvironmentVariable("ATOI_IMPORT_NAME") is { Length: > 0 } nm
            ? nm
            : "clip_" + (external ? Path.GetFileNameWithoutExtension(sourceClip)
                : sourceClip.Replace("Mutant_", "").Replace("Kachujin_", "")).ToLowerInvariant();
        bool loop = Environment.GetEnvironmentVariable("ATOI_IMPORT_LOOP") == "1";

        // 関節ごとに描く時刻（秒）は MotionImporter 側が持つ
        MotionImporter.DumpFrames.Clear();
        // Seconds are turned into frame numbers at 30 per second, with Math.Round's default
        // rounding to even: 1.25 s gives 37.5, which becomes 38, and 0.5 s gives 15.
        foreach (double s in _jointDumpTimes)
            MotionImporter.DumpFrames.Add((int)Math.Round(s * 30));
        _torsoClearance = null;
        // Clearance is measured unless the variable is exactly "0", so leaving it unset keeps it
        // on; otherwise _torsoClearance stays null.
        if (Environment.GetEnvironmentVariable("ATOI_IMPORT_CLEAR") != "0")
        {
            if (!await LoadBodyAsync()) return;                       // body-node を体型の道具より先に積むと モデルの読み込みが止まる
            _torsoClearance = await MeasureTorsoAsync();
        }

        // 取り込みを飛ばして同梱の既製品を調べる（処理を変えた後に調べ直すとき 取り込みし直さなくてよい）
        string? checkMotion = Environment.GetEnvironmentVariable("ATOI_CHECK_MOTION");
        if (checkMotion is { Length: > 0 })
        {
            // The bundled motion's name replaces the derived one, so the lookup and logs below use
            // it and nothing is imported.
            name = checkMotion;
            Log($"[MotionCheck] 取り込みを飛ばし 同梱の {name} を検査する");
        }
        else if (Environment.GetEnvironmentVariable("ATOI_CHECK_ANI") is { Length: > 0 } checkAni && File.Exists(checkAni))
        {
            // 取り込まずに既に作った .ani を調べる（処理を変えて取り込みし直す前に試すとき）
            string cjson = Path.ChangeExtension(checkAni, null) + ".motion.json";
            // The .ani file must have a matching .motion.json beside it; "walk.ani" looks for
            // "walk.motion.json".
            if (!File.Exists(cjson)) { Log($"[MotionCheck] {cjson} が無い"); return; }
            _importedAni[name] = checkAni;
            _retargeted.Remove(name);
            var mi = MotionLibrary.Parse(File.ReadAllText(cjson));
            // Any motion already listed under this name is dropped before the parsed one is
            // appended, so the name appears only once.
            _motions = _motions!.Where(m => m.Name != name).Append(mi).ToList();
            Log($"[MotionCheck] 取り込みを飛ばし {checkAni} を {name} として検査する");
        }
        else if (!await (external
            ? ImportSampleAsync("", sourceClip, externalPrefix, externalModel, name, loop: loop)
            : ImportSampleAsync(mutant ? "Models/Mutant" : "Models/Kachujin", sourceClip,
                mutant ? "Mutant:" : "", mutant ? SampleSourceModel : HumanSourceModel, name, loop: loop)))
        {
            Log("[MotionCheck] 取り込めなかった");
            return;
        }
        if (!await LoadBodyAsync()) return;
        await Wait(0.3);                                               // 動かす.動き.作る・corrector の組み立てを取り込みの確認に混ぜない

        // 関節の向きを測る区間はホストから確かめる骨に絞る（測った範囲をすべて K に積むため）
        await PrepareJointChecksAsync();

        AttachWig();                                                   // 頭に載せて揺れを見る（わっか・お団子）
        string[] watch =
        [
            "Root", "Head", "Spine1",
            "Upper_arm_L", "Upper_arm_R", "Lower_arm_L", "Lower_arm_R",
            "Index_bone1_L", "Index_bone1_R",                         // 指の動き（握って開く）
            "Foot1_L", "Foot1_R"
        ];
        // Both pose_stand and the clip must be found, or the whole playback section is skipped and
        // only the end lines are logged.
        var stand = M("pose_stand");
        var clip = M(name);
        if (stand != null && clip != null)
        {
            await PlayMotionAsync(stand, fadeOverride: 0f); await Wait(0.5);
            await CheckRootMotionAsync(clip, stand, watch);            // 腰の弧を渡し直した問題（根元の動きがずらし分まで入った）の切り分け

            if (_jointChecks != null)
                foreach (var c in _jointChecks)
                {
                    // Counters are cleared after CheckRootMotionAsync has already played the clip,
                    // so the report below covers only the traced run.
                    c.FrameMax.Clear(); c.OverList.Clear(); c.Frames = c.Under = c.Over = 0;
                    c.MaxRatio = 0f; c.MinRatio = 9f;
                    c.DevMax = c.TwistMax = c.BendMax = 0f;
                    c.Bent = c.TwistOver = c.DevOver = 0;
                }

            await PlayMotionAsync(stand, fadeOverride: 0.3f); await Wait(0.6);
            // The clip is warmed up before StartTrace so that preparation time stays out of the
            // traced samples.
            await WarmUpAsync(clip);
            StartTrace(watch);
            await PlayMotionAsync(clip, fadeOverride: 0f);
            // The extra 0.3 s lets the final frames land inside the trace before it stops.
            await Wait(clip.LengthSeconds + 0.3);
            var trace = StopTrace();

            // 手と指の置き場（胸と腰の中心との距離・腰から見た高さ）
            foreach (var hand in new[] { "Index_bone1_L", "Index_bone1_R" })
            {
                // Samples before t = 0.35 are left out, and so is any sample missing the hand,
                // Spine1 or Root.
                var mid = trace.Where(x => x.T >= 0.35 && x.P.ContainsKey(hand) && x.P.ContainsKey("Spine1") && x.P.ContainsKey("Root")).ToList();
                if (mid.Count == 0) continue;
                // Only X and Z are used here, so these are distances in the ground plane; Y is
                // treated as height throughout.
                float nearChest = mid.Min(x => new Vector2(x.P[hand].X - x.P["Spine1"].X, x.P[hand].Z - x.P["Spine1"].Z).Length());
                float nearWaist = mid.Min(x => new Vector2(x.P[hand].X - x.P["Root"].X, x.P[hand].Z - x.P["Root"].Z).Length());
                // hipMin holds the largest height above Root and hipArm the smallest, so the log
                // prints the range as hipArm to hipMin.
                float hipMin = mid.Max(x => x.P[hand].Y - x.P["Root"].Y);    // 上のほうに来るとき
                float hipArm = mid.Min(x => x.P[hand].Y - x.P["Root"].Y);    // 下のほうに来るとき（腕を振る振幅の見当になる）
                var trough = mid.MinBy(x => new Vector2(x.P[hand].X - x.P["Spine1"].X, x.P[hand].Z - x.P["Spine1"].Z).Length());
                Log($"[MotionCheck] {clip.Name} {hand}: 胸の中心との水平距離の最小 {nearChest:F1}cm（t={trough.T:F2}）・腰との最小 {nearWaist:F1}cm・腰から見た高さ {hipArm:F1}〜{hipMin:F1}cm");
            }

            // 足の高さ（持ち上げる・踏み込む・回す）
            foreach (var foot in new[] { "Foot1_L", "Foot1_R" })
            {
                var ys = trace.Where(x => x.P.ContainsKey(foot)).Select(x => x.P[foot].Y).ToList();
                if (ys.Count > 0) Log($"[MotionCheck] {clip.Name} {foot}: 高さ {ys.Min():F1}〜{ys.Max():F1}cm");
            }

            DumpJointDeltas(clip.Name);
            ReportJointChecks(clip.Name);

            // 頭の高さ（しゃがみの深さ）
            var ysH = trace.Where(x => x.P.ContainsKey("Head")).Select(x => x.P["Head"].Y).ToList();
            if (ysH.Count > 0) Log($"[MotionCheck] {clip.Name} 頭の高さ {ysH.Min():F1}〜{ysH.Max():F1}cm（しゃがみの深さ）");

            await PlayMotionAsync(stand, fadeOverride: 0.4f);
        }
        else Log($"[MotionCheck] 動きが揃っていない（pose_stand か {name}）");

        Log("[MotionCheck] ===== 取り込みの確認 終了 =====");
        SetStatus("取り込みの確認が終わった。", ok: true);
    }

    /// <summary>
    /// 歩きに手を振る動きを重ねて動かし、重ねが腕だけに効いて終わると抜けるかを確かめる。
    /// </summary>
    private async Task CheckWalkAndWaveAsync()
    {
        var walk = M("clip_walk_human");
        var wave = M("clip_wave_upper");
        var stand = M("pose_stand");
        if (walk == null || wave == null || stand == null) { Log("[MotionCheck] 重ねの確認：動きが揃っていない"); return; }
        string[] watch = ["Root", "Head", "Upper_arm_L", "Upper_arm_R", "Lower_arm_L", "Lower_arm_R",
            "Index_bone1_L", "Index_bone1_R", "Spine1", "Foot1_L", "Foot1_R"];

        await WarmUpAsync(walk); await WarmUpAsync(wave);
        await PlayMotionAsync(stand, fadeOverride: 0f); await Wait(0.4);

        // 歩きだけ／重ねた を採る（重ね＝歩き＋ wave_upper の振る手。下半身は歩きだけのままであるべき）
        RbfxVector3 home; RbfxBridge.NodeGetPosition(_scene.BodyNode, out home);
        StartTrace(watch);
        await PlayMotionAsync(walk, fadeOverride: 0.25f, loopOverride: true); await Wait(3.0);
        var walkOnly = StopTrace();
        await PlayMotionAsync(stand, fadeOverride: 0.3f); await Wait(0.6);
        RbfxBridge.NodeSetPosition(_scene.BodyNode, home);            // 同じ歩数を歩かせる前に戻しておく
        StartTrace(watch);
        await WalkAndWaveAsync(); await Wait(4.2);
        var both = StopTrace();
        // The overlay state is read before the standing pose is played again, so it reflects the
        // moment the traced run ended.
        bool overlayStillOn = _overlayPath != null;
        await PlayMotionAsync(stand, fadeOverride: 0.4f);

        // Each call returns a pair from BoneRange for one bone and axis, taken from the walk-only trace
        // and then the layered trace, so the two can be compared.
        var (farL, nearL) = BoneRange(walkOnly, "Index_bone1_L", p => p.Y);
        var (farL2, nearL2) = BoneRange(both, "Index_bone1_L", p => p.Y);
        var (farR, nearR) = BoneRange(walkOnly, "Index_bone1_R", p => p.Y);
        var (farR2, nearR2) = BoneRange(both, "Index_bone1_R", p => p.Y);

        Log($"[MotionCheck] 重ね：振る手の高さ 歩きだけ {farL:F0}〜{nearL:F0}cm → 重ねると {farL2:F0}〜{nearL2:F0}cm");
        Log($"[MotionCheck] 重ね：反対の手の高さ 歩きだけ {farR:F0}〜{nearR:F0}cm → 重ねると {farR2:F0}〜{nearR2:F0}cm（変わらなければ重ねは腕だけに効いている）");

        foreach (var (label, tr) in new[] { ("歩きだけ", walkOnly), ("重ねると", both) })
        {
            var fL = BoneRange(tr, "Foot1_L", p => p.Y); var fR = BoneRange(tr, "Foot1_R", p => p.Y);
            var root = BoneRange(tr, "Root", p => p.Z);
            // The duration comes from the first and last samples. For example, values of 0 and 300
            // cm over a 3 s trace give 100 cm per second.
            double secs = tr[^1].T - tr[0].T;
            var rootSpeed = (root.Item2 - root.Item1) / secs;
            // Steps is called on Spine1 and Upper_arm_L, and the log prints its first and third
            // values for each.
            var spine = Steps(tr, "Spine1"); var arm = Steps(tr, "Upper_arm_L");
            Log($"[MotionCheck] 重ね：{label} 足の高さ L {fL.Item1:F1}〜{fL.Item2:F1}cm／R {fR.Item1:F1}〜{fR.Item2:F1}cm" +
                $"／腰の進む速さ {rootSpeed:F0}cm/秒" +
                $"／継ぎ目の飛び 背骨 {spine.Item1:F2}（{spine.Item3:F2}cm）肩 {arm.Item1:F2}（{arm.Item3:F2}cm）");
        }
        if (Environment.GetEnvironmentVariable("ATOI_MOTION_DUMP") == "1")
        {
            var dump = new System.Text.StringBuilder("[MotionDump] 歩き＋手を振る t / 腰z / 振る手y / 反対の手y\n");
            // Every fourth sample is printed. A row is written only when the left hand is present,
            // but it also reads Root and the right hand from that sample.
            for (int i = 0; i < both.Count; i += 4)
                if (both[i].P.ContainsKey("Index_bone1_L"))
                    dump.AppendLine($"  {both[i].T:F2} {both[i].P["Root"].Z,8:F1} {both[i].P["Index_bone1_L"].Y,7:F1} {both[i].P["Index_bone1_R"].Y,7:F1}");
            Log(dump.ToString());
        }

        // The third-layer test runs between these logs and the tail check. The tail reads only the
        // already captured trace, so the extra playback does not change it.
        await CheckThirdLayerAsync();

        // 重ねは終わるときに抜ける
        var tail = both.Where(x => x.T > both[^1].T - 0.5).ToList();
        var (farTail, nearTail) = tail.Count > 0 ? (tail.Min(x => x.P["Index_bone1_L"].Y), tail.Max(x => x.P["Index_bone1_L"].Y)) : (0, 0);
        Log($"[MotionCheck] 重ね：終わりの 0.5秒の振る手の高さ {farTail:F0}〜{nearTail:F0}cm（歩きだけの {farL:F0}〜{nearL:F0}cm に戻っていれば抜けている）／重ねが残っているか={overlayStillOn}");
    }

    /// <summary>3枚目の層の試験。歩き＋手を振る中に小指の片手だけ丸める。</summary>
    private async Task CheckThirdLayerAsync()
    {
        var walk = M("clip_walk_human");
        var wave = M("clip_wave_upper");
        var little = M("test_little_curl");
        var stand = M("pose_stand");
        if (walk == null || wave == null || little == null || stand == null) { Log("[MotionCheck] 3枚目の層の試験：動きが揃っていない"); return; }
        await WarmUpAsync(walk); await WarmUpAsync(wave);
        // The curl clip is played from the path this returns; a null path ends the test without
        // logging.
        string? littlePath = await EnsureRetargetedAsync(little);
        if (littlePath == null) return;

        await PlayMotionAsync(stand, fadeOverride: 0f); await Wait(0.4);
        // Waiting 1.2 s lets the walk and wave settle before the first LeftHandSpan reading is taken.
        await WalkAndWaveAsync(); await Wait(1.2);
        float before = LeftHandSpan();
        // Layer 2 is the third layer, above the walk and wave, and the clip plays once without
        // looping.
        var rc = RbfxBridge.AnimationControllerPlay(_scene.BodyModel, littlePath, layer: 2, looped: 0);
        RbfxBridge.AnimationControllerSetTime(_scene.BodyModel, littlePath, layer: 2, normalizedTime: 0);
        // The weight is forced to 0 and then faded to 1 over 0.2 s, so the curl blends in from the
        // restarted time 0.
        RbfxBridge.AnimationControllerSetWeight(_scene.BodyModel, littlePath, layer: 2, targetWeight: 0, fadeTime: 0);
        RbfxBridge.AnimationControllerSetWeight(_scene.BodyModel, littlePath, layer: 2, targetWeight: 1, fadeTime: 0.2f);
        await Wait(0.8);
        float curled = LeftHandSpan();
        float waveHandHigh = TryWorld("Index_bone1_L", out var hw) ? hw.Y : -1;
        // Either reading becomes -1 when a bone cannot be found. The right hand is measured as the
        // side the curl is not meant to touch.
        float otherLittle = TryWorld("Little_bone4_R", out var oa) && TryWorld("Index_bone1_R", out var ob)
            ? Vector3.Distance(oa, ob) : -1;
        await Wait(1.0);                                              // 小指が戻って指が離れるのを待つ
        // The layer is stopped with no fade, and the 0.5 s wait comes before the released reading.
        RbfxBridge.AnimationControllerStop(_scene.BodyModel, littlePath, layer: 2, fadeOutSeconds: 0);
        await Wait(0.5);
        float released = LeftHandSpan();
        Log($"[MotionCheck] 3枚目の層（小指だけ・3本の骨）: 小指の先と手首の距離 重ねる前 {before:F1}cm → 重ねて {curled:F1}cm → 外して {released:F1}cm" +
            $"／そのとき振る手の高さ {waveHandHigh:F0}cm（振りは続いている）" +
            $"／反対の手の小指 {otherLittle:F1}cm（触っていない側）" +
            $"／rc={rc}");
    }
}
