/*
 * Decides how garments are drawn, runs a scripted check of the demo scene, and records body skin
 * matrices for baking. The garment properties choose between baked and skinned paths and between
 * light and baked modes, from a fallback flag, sitting scenes, the UI pick, environment variables
 * and the scene's label. SceneCheckAsync takes screenshots at scene times by setting the shared
 * _clock and toggling _cameraFollowsScene. It then plays the scene through while frame times
 * collect, re-resolves and re-samples to test determinism, and validates a broken scene.
 * RecordPoses blends nodes from rest into the evaluated motion and copies skin matrices per 60 fps
 * frame, with _recordingPoses raised during the recording.
 */
using System.Diagnostics;
using System.Numerics;
using NorroRia.Bake;
using NorroRia.Localization;
using NorroRia.Motion;
using NorroRia.Rbfx;
using RbfxMauiHost.Native;

namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
    /// <summary>Garments use the baked path unless skinned garment motion was asked for and has not fallen back to the bake.</summary>
    private bool UseBakedGarments => !SkinGarmentsAsked || _skinFellBack;

    /// <summary>
    /// Any of three values asks for skinned garment motion; an unset variable or any other value
    /// keeps the baked path.
    /// </summary>
    private static bool SkinGarmentsAsked =>
        System.Environment.GetEnvironmentVariable("ATOI_GARMENT_MOTION") is "skin" or "skinned" or "dynamic";

    /// <summary>Garment mode for playback: the light fallback first, then sitting scenes (baked),
    /// then the UI pick, the environment variable, the scene's label, and "baked" by default.</summary>
    private string GarmentMode =>
        _dressFallbackLight ? "light" :
        _sceneSits ? "baked" :
        _uiGarmentMode ?? EnvGarmentMode ?? _sceneGarmentMode ?? "baked";

    /// <summary>Where the garment mode comes from, for display.</summary>
    private string GarmentModeSource =>
        _sceneSits ? Str.Main_GarmentSourceSitting :
        _uiGarmentMode is not null ? Str.Main_GarmentSourceUi :
        EnvGarmentMode is not null ? Str.Main_GarmentSourceEnv :
        _sceneGarmentMode is not null ? Str.Common_AsInScene :
        Str.Main_GarmentSourceDefault;

    /// <summary>Garment mode the environment variable specifies, or null when unset or not a known mode.</summary>
    private static string? EnvGarmentMode
    {
        get
        {
            string? v = System.Environment.GetEnvironmentVariable("ATOI_GARMENT_MODE");
            // Only names listed in ScenePlayer.GarmentModes pass, so a misspelt value yields null
            // and GarmentMode falls through to the scene's label or "baked".
            return v is not null && Array.IndexOf(ScenePlayer.GarmentModes, v) >= 0 ? v : null;
        }
    }

    /// <summary>Label of a garment mode for display.</summary>
    private static string GarmentModeName(string mode) =>
        mode == "light" ? Str.Pick_GarmentLight : Str.Pick_GarmentBaked;


    /// <summary>Use the live scheme L1/L2.</summary>
    private bool LightMode => GarmentMode == "light";

    /// <summary>Light garment level: L2 by default, L1 with ATOI_LIGHT_LEVEL=1.</summary>
    private static LightGarments.Level LightLevel =>
        System.Environment.GetEnvironmentVariable("ATOI_LIGHT_LEVEL") == "1" ? LightGarments.Level.L1 : LightGarments.Level.L2;

    /// <summary>Short label of the garment mode, with the light level.</summary>
    private string ModeLabel =>
        LightMode ? $"light-L{(int)LightLevel}" : "baked";

    /// <summary>Flat color per garment kind for the baked display.</summary>
    private static (float R, float G, float B) BakedColor(string garmentId) => garmentId switch
    {
        "skirt" or "pants" => (0.3f, 0.36f, 0.62f),
        "jacket" or "cardigan" or "coat" or "vest" => (0.62f, 0.5f, 0.38f),
        "dress" => (0.55f, 0.33f, 0.45f),
        "frill_dress" => (0.96f, 0.62f, 0.72f),
        "poloshirt" => (0.5f, 0.88f, 0.82f),
        _ => (0.85f, 0.87f, 0.92f)
    };


    /// <summary>
    /// The steps run in a fixed order: open the scene, sample poses, take shots, play through,
    /// re-resolve and re-sample, then check a broken scene. Because the re-resolve step replaces
    /// _player, everything after it uses the new player.
    /// </summary>
    private async Task SceneCheckAsync()
    {
        Log("[SceneCheck] ===== 場面の確認 開始 =====");

        // A failed open returns before _cameraFollowsScene is touched, so the camera setting stays
        // as it was.
        if (!await OpenSceneAsync())
        {
            Log($"[SceneCheck] 場面を開けなかった: {StatusLabel.Text}");
            return;
        }

        // The same times are sampled twice, forward and then reversed, and every one is looked up
        // in both sample sets during the comparison.
        double[] times = [0.5, 2.0, 4.0, 8.5, 11.0, 13.0, 17.5, 20.3, 25.2, 26.2, 27.8, 29.5];
        // With scene camera cuts off, the framing and azimuth passed to SaveShotAsync decide each
        // view.
        _cameraFollowsScene = false;
        var first = await SampleAsync(times);
        string dir = FreshShotDirectory("atoi_demo_scene");
        // Each entry is a scene time, a label used in the file name, a framing name and an azimuth
        // in degrees; several entries share a time to show one pose from different sides.
        var frames = new (double t, string label, string frame, float az)[]
        {
            (0.5, "待機", "full_body", 0f),
            (2.0, "自己紹介の手ぶり", "upper_body", 0f),
            (2.0, "自己紹介の手ぶり", "upper_body", 60f),
            (4.0, "うなずき", "head", 30f),
            (8.5, "胸元を指す", "upper_body", 0f),
            (8.5, "胸元を指す", "upper_body", -60f),
            (8.5, "胸元を指す", "upper_body", 60f),
            (17.5, "髪に触れる", "upper_body", 0f),
            (17.5, "髪に触れる", "upper_body", 60f),
            (17.5, "髪に触れる", "upper_body", -60f),
            (26.2, "お辞儀", "full_body", 90f),
            (26.2, "お辞儀", "full_body", 0f),
            (26.2, "お辞儀_見下ろし", "head", 0f),
            (29.5, "締め", "full_body", 0f),
            // Midpoints of the transitions, where a pop would show.
            (1.25, "手ぶり_上げる途中", "upper_body", 0f),
            (2.8, "手ぶり_下ろす途中", "upper_body", 30f),
            (7.4, "指差し_上げる途中", "upper_body", 0f),
            (7.4, "指差し_上げる途中", "upper_body", -45f),
            (9.6, "指差し_下ろす途中", "upper_body", 0f),
            (17.0, "髪_上げる途中", "upper_body", 0f),
            (17.0, "髪_上げる途中", "upper_body", -45f),
            (19.1, "髪_下ろす途中", "upper_body", 0f),
        };
        // idx numbers the files in list order and ends as the count of saved shots.
        int idx = 0;
        foreach (var (t, label, frame, az) in frames)
        {
            _clock = t;
            // The delay gives the render loop time to show the new _clock before the shot is
            // saved.
            await Task.Delay(100);
            // Example: idx 3 at t 4.0 and azimuth 30 gives "03_t04.0_うなずき_方位30". Only labels
            // containing 見下ろし get a 35° pitch; all others use 0.
            await SaveShotAsync(dir, $"{idx++:D2}_t{t:00.0}_{label}_方位{az:0}", frame, az, el: label.Contains("見下ろし") ? 35f : 0f);
        }

        Log($"[SceneCheck] {idx} 枚を {dir} に保存");

        // Play through for up to 45 seconds and measure the frame times.
        _frameDts.Clear(); _garmentUpdateMs.Clear(); _worstGarmentLagCm = 0; _worstGarmentDiff = 0;
        // The replay count is read before the run so that the log reports only replays that happen
        // during it.
        int replaysBefore = _animator!.Replays;
        _cameraFollowsScene = true; // Bring in the camera for the run.
        // Clearing _lastCut means the run starts with no remembered cut.
        _lastCut = null;
        _clock = 0;
        _running = true;
        // The wait ends when playback clears _running or after 45 wall-clock seconds, whichever
        // comes first.
        var sw = Stopwatch.StartNew();
        while (_running && sw.Elapsed.TotalSeconds < 45) await Task.Delay(100);
        // The frame times are copied once so that the count, average and maximum all come from the
        // same list.
        var dts = _frameDts.ToList();
        // Average and Max are only called on non-empty lists, because LINQ throws on empty
        // sequences. Garment lag is reported only in Dynamic display mode.
        Log($"[SceneCheck] 通しで流した：壁時計 {sw.Elapsed.TotalSeconds:0.00}秒で場面の {_clock:0.00}秒まで／フレーム {dts.Count}"
            + (dts.Count > 0 ? $"（平均 {dts.Average() * 1000:0.0}ms・最大 {dts.Max() * 1000:0.0}ms）" : "")
            + $"／載せ直し {_animator.Replays - replaysBefore} 回／体と衣服の骨の姿勢のずれ 最大 {_worstGarmentDiff:0.000}°"
            + $"／衣服の表示 {_scene.GarmentDisplayMode}"
            + (_scene.GarmentDisplayMode == SceneAssembler.GarmentDisplay.Dynamic ? $"／衣服の遅れ（描いた体との頂点の差）最大 {_worstGarmentLagCm:0.0000}cm" : "")
            + (_garmentUpdateMs.Count > 0 ? $"（頂点の書き換え 平均 {_garmentUpdateMs.Average():0.00}ms・最大 {_garmentUpdateMs.Max():0.00}ms）" : ""));

        // Determinism check: resolve the scene again and sample the same times in reverse order; the poses must match.
        string sceneJson = await File.ReadAllTextAsync(SceneFilePath(DefaultSceneId));
        ScenePlayer.Scene scene = ScenePlayer.Parse(sceneJson);
        // The new player is assigned to _player, so the reverse sampling and the per-time log
        // below use it rather than the one that produced the first samples.
        _player = ScenePlayer.Resolve(scene, _motions!,
            await LoadGroupPriorityAsync(), _scene!.MorphNames, boneNames: await PoseTableForAsync(scene));
        _cameraFollowsScene = false;
        // Sampling in reverse order means any state carried from one evaluation to the next would
        // show up as a difference.
        var second = await SampleAsync(Enumerable.Reverse(times));
        // diffR is the largest quaternion component difference, diffT the largest hip distance,
        // and diffM the largest morph weight difference.
        double diffR = 0, diffT = 0, diffM = 0;
        string where = "";
        foreach (double t in times)
        {
            var (bones1, hip1, morphs1) = first[t];
            var (bones2, hip2, morphs2) = second[t];
            foreach (var (name, q1) in bones1)
            {
                // Bones missing from the second sample are skipped rather than counted as a
                // difference.
                if (!bones2.TryGetValue(name, out var q2)) continue;
                // Example: q1 (0,0,0,1) and q2 (0,0,0,-1) have dot -1, so q2 is negated and every
                // component difference is 0.
                float sign = Quaternion.Dot(q1, q2) < 0 ? -1f : 1f; // q and -q are the same rotation.
                double d = new[] { q1.X - sign * q2.X, q1.Y - sign * q2.Y, q1.Z - sign * q2.Z, q1.W - sign * q2.W }
                    .Max(v => Math.Abs(v));
                if (d > diffR) { diffR = d; where = $"t={t} {name}"; }
            }
            diffT = Math.Max(diffT, Vector3.Distance(hip1, hip2));
            // A morph absent from the second sample counts as weight 0; morphs present only in the
            // second sample are not checked.
            foreach (var (name, w1) in morphs1)
                diffM = Math.Max(diffM, Math.Abs(w1 - morphs2.GetValueOrDefault(name)));
        }
        // The verdict is "same" only when all three maxima are exactly zero, so even the smallest
        // float drift reports a difference.
        Log($"[SceneCheck] 決定的か：{times.Length} 時刻 × 骨 {first[times[0]].bones.Count} 本で、1回目と2回目の差"
            + $" 回転（四元数の成分の差）最大 {diffR:0.#######}（{(where == "" ? "—" : where)}）・腰の位置 最大 {diffT:0.0000}cm・表情の重み 最大 {diffM:0.0000}"
            + $" → {(diffR == 0 && diffT == 0 && diffM == 0 ? "**同じ**" : "**違う**")}");

        foreach (double t in times)
        {
            // The log shows the re-resolved player's layers and morphs at each time, beside the
            // smile weight read back from the second sample (0 when absent).
            var f = _player.Evaluate(t, 0);
            Log($"[SceneCheck] t={t:00.0}: " +
                $"{string.Join("・", f.Layers.Select(l => $"層{l.Layer} {l.Motion} {l.Time:0.00}s 重み{l.Weight:0.00}"))}" +
                $"{(f.Morphs.Count > 0 ? "／" + string.Join("・", f.Morphs.Select(m => $"{m.Key} {m.Value:0.00}")) : "")}" +
                $"／smile の読み戻し {second[t].morphs.GetValueOrDefault("smile"):0.00}");
        }

        // Validation of a deliberately broken scene: unknown motion, unknown marker, a track that doesn't fit the motion, and overlaps.
        var broken = ScenePlayer.Parse(
            """
            { "schema": "atoi-scene-1", "length_s": 10,
              "actors": [ { "id": "a1", "tracks": {
                "full_body": [ { "motion": "idle", "at": 0 }, { "motion": "nod", "at": 2 } ],
                "right_arm": [ { "motion": "point_chest", "at": 1 }, { "motion": "gesture_open", "at": 2 }, { "motion": "bow", "at": 6 } ],
                "left_leg":  [ { "motion": "nod", "at": 1 } ],
                "head":      [ { "motion": "no_such_motion", "at": 1 }, { "motion": "nod", "at": { "marker": "narration/none" } } ],
                "face":      [ { "expr": "wink", "at": 0 } ] } } ] }
            """);
        // No bone-name table is passed here, unlike the resolve above; only the Problems list is
        // used.
        var corrupt = ScenePlayer.Resolve(broken, _motions!,
            await LoadGroupPriorityAsync(), _scene.MorphNames);
        Log($"[SceneCheck] 壊した場面の検証：問題 {corrupt.Problems.Count} 件");
        foreach (string p in corrupt.Problems) Log($"[SceneCheck]   {p}");

        // This restores the camera setting that the play-through had turned on.
        _cameraFollowsScene = true; // Back to what it was.
        Log("[SceneCheck] ===== 場面の確認 終了 =====");
    }


    /// <summary>
    /// The default of 120 frames is used when the variable is unset or not an integer.
    /// </summary>
    private static int PoseLeadInFrames =>
        int.TryParse(Environment.GetEnvironmentVariable("ATOI_POSE_LEADIN"), out int n) ? n : 120;

    /// <summary>
    /// Logs how far the recorded skin matrices of the first frame are from identity.
    /// At the rest pose every bone should have the identity rotation and no translation.
    /// </summary>
    private static void LogRestPoseCheck(SceneAssembler scene, float[] m, int bones, int nodes)
    {
        // worstBone stays -1 when bones is 0.
        float worst = 0;
        float worstMove = 0;
        int worstBone = -1;
        for (int b = 0; b < bones; b++)
        {
            // Each bone takes 12 floats: indices 0–8 are compared with the identity 3×3 (ones at
            // 0, 4 and 8), and 9–11 are read as translation.
            int o = b * 12;
            float rot = 0;
            for (int i = 0; i < 9; i++)
                rot = MathF.Max(rot, MathF.Abs(m[o + i] - (i is 0 or 4 or 8 ? 1f : 0f)));
            // move is the length of the translation part.
            float move = MathF.Sqrt(m[o + 9] * m[o + 9] + m[o + 10] * m[o + 10] + m[o + 11] * m[o + 11]);
            if (rot > worst) { worst = rot; worstBone = b; }
            worstMove = MathF.Max(worstMove, move);
        }
        // The invariant culture keeps '.' as the decimal separator whatever the system locale is.
        Log(string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "[PoseCheck] {0}：記録の先頭（A姿勢）の行列と単位行列の差 回転 最大 {1:0.000000}（骨 {2}）・移動 最大 {3:0.0000}・当てたノード {4}",
            scene.Name, worst, worstBone, worstMove, nodes));
    }

    /// <summary>
    /// Puts every bone node of the scene at its rest pose (local rotation and position).
    /// Bones without a rest are left as they are.
    /// </summary>
    private void PutBodyAtRest(SceneAssembler? scene = null)
    {
        // When no scene is given, the playback scene is used.
        scene ??= _scene!;
        foreach (var (bone, node) in scene.BoneNodes)
        {
            // Bones with no rest entry keep their current pose.
            if (!scene.Rest.TryGetValue(bone, out var rest)) continue;
            RbfxBridge.NodeSetRotation(node, new RbfxQuaternion { X = rest.Local.X, Y = rest.Local.Y, Z = rest.Local.Z, W = rest.Local.W });
            RbfxBridge.NodeSetPosition(node, new RbfxVector3 { X = rest.LocalPosition.X, Y = rest.LocalPosition.Y, Z = rest.LocalPosition.Z });
        }
    }

    /// <summary>Records the body's skin matrices frame by frame: a lead-in that blends from the rest pose into the motion, then the hold.</summary>
    /// <param name="onlyFrames">Null: the lead-in plus the hold. Otherwise one rest frame followed by just these frame numbers of the scene.</param>
    /// <param name="scene">Scene to record (default = the playback scene).</param>
    /// <param name="animator">Animator to drive (default = the playback animator). Pass it with a scene you opened yourself.</param>
    /// <param name="player">Paired with animator.</param>
    /// <param name="holdFrames">Frames after the lead-in, all at scene time 0. Null = the player's whole length, played through.</param>
    /// <returns>The recorded poses together with the bone order.</returns>
    private BodyPoses RecordPoses(int leadIn, IReadOnlyList<int>? onlyFrames = null, SceneAssembler? scene = null,
                                  SceneAnimator? animator = null, ScenePlayer? player = null, int? holdFrames = null)
    {
        scene ??= _scene!;
        animator ??= _animator!;
        player ??= _player!;
        // Recording needs both the body pose and the skin; without them, or without a player, it
        // throws.
        if (scene.BodyPose is not { } pose || scene.BodySkin is not { } skin || player == null)
            throw new InvalidOperationException("体のスキニングか場面が無い");
        // Example: LengthSeconds 30 gives 1800 + 1 = 1801 frames, covering scene times 0 through
        // 30 inclusive.
        int hold = holdFrames ?? (int)Math.Round(player.LengthSeconds / (1.0 / 60)) + 1;
        int bones = skin.Bones.Length;
        // Example: five onlyFrames give 6 samples, while leadIn 120 with hold 1801 gives 1921.
        int samples = onlyFrames != null ? 1 + onlyFrames.Count : leadIn + hold;
        float[] matrices = new float[samples * bones * 12];
        // The previous flag is kept and restored in finally, so a nested or failing call leaves
        // the outer value intact.
        bool wasRecording = _recordingPoses;
        _recordingPoses = true;
        try
        {
            // The time-0 pose is applied and pushed at once so that the node reads below capture
            // it as the blend target.
            animator.Apply(player.Evaluate(0, 0));
            scene.ApplyBodyPoseNow();

            // Blend each node between its rest pose and the just-evaluated pose:
            // quaternion SLERP for the rotation and a linear lerp for the position.
            var target = new List<(ulong Node, Quaternion restR, Vector3 restP, Quaternion actR, Vector3 actP)>();
            // t 0 puts the nodes at rest and t 1 at the captured time-0 pose; Normalize keeps the
            // slerped rotation unit length.
            void SetBlend(double t)
            {
                foreach (var (node, rR, rP, aR, aP) in target)
                {
                    var r = Quaternion.Normalize(Quaternion.Slerp(rR, aR, (float)t));
                    var p = rP + (aP - rP) * (float)t;
                    RbfxBridge.NodeSetRotation(node, new RbfxQuaternion { X = r.X, Y = r.Y, Z = r.Z, W = r.W });
                    RbfxBridge.NodeSetPosition(node, new RbfxVector3 { X = p.X, Y = p.Y, Z = p.Z });
                }
            }
            // Nodes without a rest entry, or whose rotation or position read returns non-zero, are
            // left out of target and are never blended.
            foreach (var (bone, node) in scene.BoneNodes)
            {
                if (!scene.Rest.TryGetValue(bone, out var rest)) continue;
                if (RbfxBridge.NodeGetRotation(node, out var rR) != 0
                    || RbfxBridge.NodeGetPosition(node, out var rP) != 0) continue;
                target.Add((node, rest.Local, rest.LocalPosition, new Quaternion(rR.X, rR.Y, rR.Z, rR.W), new Vector3(rP.X, rP.Y, rP.Z)));
            }
            if (onlyFrames != null)
            {
                // First the rest pose (blend weight 0).
                SetBlend(0);
                // Slot 0 always holds the rest pose in this mode, which is why BodyPoses receives
                // a lead-in of 1.
                Array.Copy(pose.SkinMatricesAppSpace(), 0, matrices, 0, bones * 12);
                LogRestPoseCheck(scene, matrices, bones, target.Count);
                // Then the requested frames at full weight.
                SetBlend(1);
                for (int j = 0; j < onlyFrames.Count; j++)
                {
                    // Frame numbers are at 60 fps: frame 90 is evaluated at 1.5 s.
                    animator.Apply(player.Evaluate(onlyFrames[j] * (1.0 / 60), 0));
                    scene.ApplyBodyPoseNow();
                    Array.Copy(pose.SkinMatricesAppSpace(), 0, matrices, (1 + j) * bones * 12, bones * 12);
                }
            }
            else
            {
                // A smooth ease-in/ease-out blend from the rest pose to the motion for the lead-in frames (smoothstep).
                for (int f = 0; f < leadIn + hold; f++)
                {
                    if (f < leadIn)
                    {
                        // This is smoothstep. Example: with leadIn 120, f 30 gives s 0.25 and a
                        // weight of 0.15625, and f 60 gives 0.5. f 0 is exact rest, and the last
                        // lead-in frame stays just under 1.
                        double s = (double)f / leadIn;
                        SetBlend(s * s * (3.0 - 2.0 * s));
                    }
                    else
                    {
                        // Full weight is set once at the first hold frame; after that
                        // animator.Apply and ApplyBodyPoseNow drive the nodes.
                        if (f == leadIn) SetBlend(1);
                        animator.Apply(player.Evaluate(holdFrames == null ? (f - leadIn) * (1.0 / 60) : 0, 0)); // A fixed hold stays at the start of the motion.
                        scene.ApplyBodyPoseNow();
                    }
                    Array.Copy(pose.SkinMatricesAppSpace(), 0, matrices, f * bones * 12, bones * 12);
                    // Only frame 0 is checked, because it is recorded at blend weight 0 and should
                    // match rest.
                    if (f == 0) LogRestPoseCheck(scene, matrices, bones, target.Count);
                }
            }
        }
        finally
        {
            _recordingPoses = wasRecording;
        }

        // Debug hook: ATOI_BAKE_POSE_NUDGE="seconds,cm" shifts every bone of one frame along x.
        if (onlyFrames == null
            && Environment.GetEnvironmentVariable("ATOI_BAKE_POSE_NUDGE") is { Length: > 0 } nudge
            && nudge.Split(',') is [{ } sAt, { } sZ]
            && double.TryParse(sAt, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double at)
            && float.TryParse(sZ, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out float z))
        {
            // Example: with leadIn 120 and at 1.5, frame is 120 + 90 = 210; frames outside
            // 0..samples-1 are ignored.
            int frame = leadIn + (int)Math.Round(at / (1.0 / 60));
            if (frame >= 0 && frame < samples)
            {
                // Element 9 of each bone's block is its x translation, so every bone of that frame
                // shifts by z.
                for (int b = 0; b < bones; b++)
                    matrices[(frame * bones + b) * 12 + 9] += z;
                Log(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"[Bake] 調べる口：フレーム {frame}（場面 {at:0.000} 秒）の骨を全部 x へ {z:G3}cm ずらした"));
            }
        }

        // The lead-in count is 1 when onlyFrames was given (the rest frame), the frame step is
        // 1/60 s, and bone names follow the skin order.
        return new BodyPoses(matrices, samples, onlyFrames == null ? leadIn : 1, bones,
            1f / 60,
            skin.Bones.Select(b => b.Name).ToArray());
    }

    /// <summary>Frame numbers every <paramref name="every"/> frames over the scene, always ending with the last frame.</summary>
    private List<int> HideSampleFrames(ScenePlayer? player = null, int every = 10)
    {
        // Example: LengthSeconds 30.05 gives count 1804, the loop adds 0, 10 … 1800, and 1803 is
        // appended as the last frame. every must be positive for the loop to advance.
        int count = (int)Math.Round((player ?? _player!).LengthSeconds * 60) + 1;
        var frames = new List<int>();
        for (int f = 0; f < count; f += every)
            frames.Add(f);
        if (frames[frames.Count - 1] != count - 1)
            frames.Add(count - 1);
        return frames;
    }

    /// <summary>
    /// Only the exact value "1" turns pre-baking on.
    /// </summary>
    private static bool LightPrebake => Environment.GetEnvironmentVariable("ATOI_LIGHT_PREBAKE") == "1";

    /// <summary>Bakes to check against: the loaded bakes, otherwise baked from the live plan.</summary>
    private Dictionary<string, BakeData>? BakesForCheck(BodyPoses poses)
    {
        // Loaded bakes win and the poses argument is then unused; the result is null when there
        // are neither bakes nor a live plan.
        if (_lastBakes is { } loaded)
            return loaded;
        return _lastLivePlan?.BakeAll(poses);
    }
}
