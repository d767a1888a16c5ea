/*
 * Runs the whole conversion of a tracked video into an animation through one static Run call. It
 * applies optional cleanup of stray hands and flipped frames, builds a world prior, fits the body
 * per frame under settings copied from Options, chooses hand shapes and builds the animation with
 * ApplyFit. Assets holds the rig, hand vocabulary, hand models, body mesh and rig definition so
 * they are built once and shared across runs; the face-depth rig and torso field are created
 * lazily on first use. BodyFit.Options is both the fit's input and an output channel: Run reads
 * behind frames, arm order, global and extrapolation counters from it after Solve. Timings and
 * counts go into one dictionary that is copied into Result.Ms, and the FpTrace callbacks emit
 * hashes of inputs and stages without changing the result.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;

namespace NorroRia.Motion.VideoFit;

// Video(MediaPipe world) → per-frame fit(전역+접촉) → 손 소스 선택 → ANI.
public sealed class VideoFitPipeline
{
    // 스킨 메쉬(기준 스켈) 기준 자산 — 한 번 빌드해 재사용.
    public sealed class Assets
    {
        /// <summary>
        /// Base rig, used whenever Options.FaceDepth is off; the face-depth rig is derived from it
        /// together with Body.
        /// </summary>
        public required VfRig Rig;
        public required HandSelect.Vocab Vocab;
        public required HandSelect.HandModel HandR;
        public required HandSelect.HandModel HandL;
        public required VfBodyMesh Body;
        public required List<(string, string)> Rigdef;
        /// <summary>
        /// Stays null until TorsoField is first read, so an Assets instance that never enables
        /// MeshClearCm never pays for building the field.
        /// </summary>
        VfTorsoField _torsoField;      // TorsoField — 처음 쓸 때 빌드
        VfRig _faceDepthRig;
        // --face-depth: 얼굴 깊이 확장 리그
        public VfRig FaceDepthRig => _faceDepthRig ??= Rig.WithFaceDepth(Body);
        /// <summary>
        /// The property pattern is also false for a null Options, so a null argument yields the
        /// base Rig. Run gets every rig it needs through this call, so the fit, depth ordering,
        /// finger points and ApplyFit all use the same skeleton.
        /// </summary>
        public VfRig RigFor(Options o) => (o is { FaceDepth: true }) ? FaceDepthRig : Rig;
        public VfTorsoField TorsoField => _torsoField ??= new VfTorsoField(Body);

        /// <summary>
        /// Each string is passed straight to its own parser or constructor. There is no catch here,
        /// so any parse failure propagates and no partial Assets is returned.
        /// </summary>
        public static Assets FromJson(string rig, string vocab, string handR, string handL,
            string body, string rigdef) => new()
        {
            Rig = VfRig.Parse(rig),
            Vocab = HandSelect.Vocab.Parse(vocab),
            HandR = new HandSelect.HandModel(handR),
            HandL = new HandSelect.HandModel(handL),
            Body = new VfBodyMesh(body),
            Rigdef = ApplyFit.ParseRigdef(rigdef),
        };
    }

    /// <summary>
    /// Ani is built from exactly the Fit and Plan stored next to it, so the three can be inspected
    /// together.
    /// </summary>
    public sealed class Result
    {
        public required AniFile Ani;
        public required BodyFit.Result Fit;
        public required HandSelect.Plan Plan;
        /// <summary>
        /// Always holds prior, fit, hands and apply. Other keys appear only when their feature ran,
        /// and some values are counts or a fingerprint rather than milliseconds.
        /// </summary>
        public Dictionary<string, double> Ms { get; } = new();
        /// <summary>
        /// Pairs of frame index and side string; Run stores the fit options' own list here, so it
        /// is the same object the fit filled.
        /// </summary>
        public List<(int, string)> BehindFrames = new();  // p.py session.result["_behind_frames"]
        /// <summary>
        /// Null when the fit produced no arm order; its nonzero entries are what Run counts as
        /// arm_order_frames.
        /// </summary>
        public int[] ArmFront;                            // p.py session.result["_arm_front"] (없으면 null)
    }

    /// <summary>
    /// Many double settings use NaN to mean off or unset, and Run and the fit test them with IsNaN,
    /// so 0 is an active value for those fields.
    /// </summary>
    public sealed class Options
    {
        // 기본값 = p.py VideoFitSession(세션 기본) + 기능 ON/OFF
        public double ClearCm;
        public bool FaceDepth;                       // --face-depth
        public double ClearSurfaceCm = double.NaN;   // None→VideoFitSession 리그 메쉬면 2.0
        /// <summary>
        /// Any non-NaN value, 0 included, hands the torso field to the fit. It is also the only way
        /// finger-out can run, because finger-out reuses this value as its margin.
        /// </summary>
        public double MeshClearCm = double.NaN;      // --mesh-clear-cm — on 이면 토르소 SDF 접촉
        public double BehindCm;                 // --behind-cm <gap>
        public bool BehindShape;                // --behind-shape
        public double PerspFovDeg = double.NaN; // --persp-fov-deg(리그 vfov와 다를 시)
        public VfContact Torso;                 // --contact-torso(지오메서드 무관 지정 가능; p.py가 VideoFitSession에서 얹는 형태)
        public bool DepthOrder;                 // --depth-order
        public double ObsVisMin = 0.5;          // --obs-vis-min
        public bool Bridge;                     // --bridge
        public bool BridgeRefit;                // --bridge-refit(on→overlap 자동)
        public double StrayHandPct;             // --strays(세션 기본) / --stray-hand-frames
        public double StrayHandElbow;           // --stray-hand-elbow
        public double PriorCutDeg;              // WorldPrior 컷오프(도)
        public bool Extrapolate;                // --extrapolate(1.6, 특이값 게이트 포함)
        public bool ExtrapolateAll;             // --extrapolate-all
        public bool UpperStart;                 // --upper-start(Spine2 이후 본만 상체 초기값)
        // 토크 신선도 진단: extrapolate가 실제 채택한 프레임 인덱스(게이트 통과)
        public List<int> ExtrapolateTakenFrames;
        public bool Global;                     // --global
        public double GlobalWv = 0.7;           // --global-wv
        public double GlobalWa;                 // --global-wa
        public double ArmArmCm = double.NaN;    // --arm-arm-cm; NaN→세션 기본("internal")
        public double TwistSpine2Deg = double.NaN;          // --twist-spine2-deg
        public double TwistThighDeg = double.NaN;           // --twist-thigh-deg
        public double ClavicleSigmaDeg = double.NaN;        // --clavicle-sigma-deg(on/off — None/0 off)
        public string ClavicleBone = "Chest1";              // --clavicle-bone
        public double FlipDropDeg = double.NaN;             // --flip-drop <deg>(None→드롭 off)
        public double SupportFootCm = double.NaN;           // --support-foot-cm(None→off, 6 권장)
        public double SupportFlatDeg = double.NaN;          // --support-foot-flat-deg(None/0→필터 off)
        public bool BackFootNoV;                // --back-foot-nov
        /// <summary>
        /// Only takes effect when the constructed BodyFit.Options reports MeshOn; otherwise no
        /// early hand plan or finger points are made.
        /// </summary>
        public bool MeshFingers;                // --mesh-fingers(손 소스 평면화; Body 필요)
        public int MeshUaFwd;
        public double ArmOrderMinVis = double.NaN;          // --arm-order-min-vis(on&&>0 → 해상도 분기)
        public bool ArmOrder;                   // --arm-order
        public int ArmOrderPad;                 // --arm-order-pad
        public bool ArmArmRamp;                 // --arm-arm-ramp
        public bool ContactInGlobal;
        public bool ContactArmOnly;
        public bool ContactArmPass;
        public bool ContactArmPassSides;
        public bool ContactArmPassFade = true;  // --contact-arm-pass-nofade 면 false
        /// <summary>
        /// -1 is the value for no padding given.
        /// </summary>
        public int ContactArmPassPad = -1;      // --contact-arm-pass-pad(.NET Int32=-1 ↔ null)
        public bool FingerOut;                  // session.finger_out
        public int FingerOutSweeps;
        public double FingerOutRampCm = double.NaN;         // --finger-out-ramp(on→mappend)
        public double MeshDistalCm = double.NaN;            // --mesh-distal-cm(on→mp_lo=0.80)
        public double MeshDistalPadS = double.NaN;          // --mesh-distal-pad(on→mp_pad=0.25)
        public bool MeshDistalHand = true;                  // --mesh-distal-pad-unclipped
        /// <summary>
        /// Passed to both hand selections in Run, so the early plan and the final plan apply the
        /// same gate.
        /// </summary>
        public bool ThumbsUpGate;               // 손 선택 게이트
        public double HandPtsW = 0.7;           // --hand-pts-w
        public double HandPrior = double.NaN;   // --hand-prior[-weight]
        public double HandPriorSigma = double.NaN;          // --hand-prior-sigma(>0일 때 targetSigma)
        public double HandPriorMerged = double.NaN;         // --hand-prior-merged(>0일 때 mergedTargetSigma)
        public bool HandPriorDepthOnly;         // --hand-prior-depthonly
        public bool HandPriorNormal;            // --hand-prior-normal
        public string HandPriorSides;           // --hand-prior-sides(null → "both", p.py 기본 "both")
        public bool HandPriorLabelCheck;        // --hand-prior-label-check(wrapped 로테이션 요구)
        public bool HandRotWrap;                // --hand-rot-wrap
        public double HandRange = double.NaN;               // --hand-range(>0일 때 설정)
        public double HandPriorWristGap = double.NaN;       // --hand-prior-wristgap
        public bool HiddenHandShape;            // --hidden-hand-shape
        public double HiddenHandMirror = double.NaN;        // --hidden-hand-mirror
        public double HiddenHandGap = 0.08;     // --hidden-hand-gap
        public double HandMirror = double.NaN;  // --hand-mirror
        public string HandMirrorSide;           // --hand-mirror-side
        public bool HandKnee;                   // --hand-knee
        public double HandSigma = double.NaN;   // --hand-sigma
        public double HandTau = 0.015;          // --hand-tau(0 이하 → off)
        public double HandFill = double.NaN;    // --hand-fill
        public bool HandAvg = true;             // --hand-avg
        public bool HandConf = true;            // --hand-conf
        /// <summary>
        /// Called once, right after Solve, with the same object later stored in Result.Fit, before
        /// any hand selection happens.
        /// </summary>
        public Action<BodyFit.Result> AfterFit;
        // --- 트레이스/진단 훅(결과 무영향) ---
        public Action<string, List<double[]>, BodyFit.StageProbe> StageTrace;
        public Action<string> FpTrace;              // p.py --fp(VF_CORE_FP)
        public Action<int, int, double[], double[], bool> FingerOutTrace;
    }

    public static Result Run(VfVideo video, Assets assets, string animName,
        VfContact contact = null, List<Dictionary<string, double[]>> bonesOut = null,
        Options options = null)
    {
        // With no options the defaults apply, including ObsVisMin 0.5, HandPtsW 0.7 and HandTau
        // 0.015.
        options ??= new Options();
        var ms = new Dictionary<string, double>();
        // One stopwatch is restarted between phases, so each timing entry covers only the time
        // since the previous restart.
        var sw = Stopwatch.StartNew();

        // Zero or negative percentages skip the stray-hand pass entirely, and no stray_hands key
        // is written.
        if (options.StrayHandPct > 0)   // p.py --stray-hand-pct (stray-hand-frames의 퍼센트지정형)
        {
            int nstray = VfVideoClean.DropStrayHands(video, options.StrayHandPct, options.StrayHandElbow);
            ms["stray_hands"] = nstray;
        }
        // Any non-NaN angle, including 0, runs the flip pass. Both cleanup passes run before the
        // prior is built, and only their returned counts are recorded.
        if (!double.IsNaN(options.FlipDropDeg))  // p.py session 기본 --flip-drop 6 (테니스 손바닥↔앞면)
        {
            int ndrop = VfVideoClean.DropFlips(video, options.FlipDropDeg);
            ms["flip_drop"] = ndrop;
        }

        // 입력 해시
        if (options.FpTrace is { } fp0)
            fp0("in\t" + VfFp.Hash(video.Frames.SelectMany(f =>
                (f.Image ?? Array.Empty<double[]>()).Concat(f.World ?? Array.Empty<double[]>())
                    .Append(f.Vis ?? Array.Empty<double>()))));
        // Null landmark arrays are replaced by empty ones, so frames with missing data still hash
        // instead of throwing.
        if (options.FpTrace is { } fph0)
            fph0("hands\t" + VfFp.Hash(video.Frames.SelectMany(f =>
                f.Hands.Concat(f.Hands3d).SelectMany(h => h.Item2))));
        if (options.FpTrace is { } fpD)
            foreach (string ln in VfFp.MathProbe()) fpD(ln);

        // Per-frame input hashes let a divergence between runs be traced to the first frame that
        // differs.
        if (options.FpTrace is { } fpI)
            for (int j = 0; j < video.Frames.Count; j++)
                fpI($"in_frame\t{j}\t" + VfFp.Hash((video.Frames[j].Image ?? Array.Empty<double[]>())
                    .Concat(video.Frames[j].World ?? Array.Empty<double[]>())
                    .Append(video.Frames[j].Vis ?? Array.Empty<double>())));

        // Only the first element of the returned tuple is kept; everything downstream uses this
        // prior.
        var prior = WorldPrior.Build(video, cutDeg: options.PriorCutDeg).Item1;
        // Keys are sorted before hashing so the hash does not depend on dictionary enumeration
        // order.
        if (options.FpTrace is { } fpT)
            for (int j = 0; j < prior.Frames.Count; j++)
                fpT($"prior\t{j}\t" + VfFp.Hash(prior.Frames[j].OrderBy(kv => kv.Key).Select(kv => kv.Value)));
        // This entry also includes the cleanup passes and the input hashing, because the stopwatch
        // was not restarted before them.
        ms["prior"] = sw.Elapsed.TotalMilliseconds;

        // Restarted here, so the next entry recorded, whether torso_field, finger_pts, order or
        // fit, covers only its own phase.
        sw.Restart();
        // --- 세션 기본 전역/제약(unit_motion_moves.py::_build_session + VideoFitSession 겹치는 값) ---
        var opt = new BodyFit.Options
        {
            Contact = contact,
            ClearCm = options.ClearCm,
            ClearSurfaceCm = options.ClearSurfaceCm,
            BehindCm = options.BehindCm,
            Torso = options.Torso,
            Bridge = options.Bridge,
            BridgeRefit = options.BridgeRefit,
            Extrapolate = options.Extrapolate,
            ExtrapolateAll = options.ExtrapolateAll,
            PerspFovDeg = options.PerspFovDeg,
            UpperStart = options.UpperStart,
            ObsVisMin = options.ObsVisMin,
            Global = options.Global,
            GlobalWv = options.GlobalWv,
            GlobalWa = options.GlobalWa,
            ArmArmCm = options.ArmArmCm,
            TwistSpine2Deg = options.TwistSpine2Deg,
            TwistThighDeg = options.TwistThighDeg,
            ClavicleSigmaDeg = options.ClavicleSigmaDeg,
            ClavicleBone = options.ClavicleBone,
            SupportFootCm = options.SupportFootCm,
            SupportFlatDeg = options.SupportFlatDeg,
            BackFootNoV = options.BackFootNoV,
            ArmOrder = options.ArmOrder,
            ArmOrderPad = options.ArmOrderPad,
            ArmArmRamp = options.ArmArmRamp,
            ArmOrderMinVis = options.ArmOrderMinVis,
            MeshUaFwd = options.MeshUaFwd,
            MeshDistalCm = options.MeshDistalCm,
            MeshDistalPadS = options.MeshDistalPadS,
            MeshDistalHand = options.MeshDistalHand,
            StageTrace = options.StageTrace,
            ContactInGlobal = options.ContactInGlobal,
            ContactArmOnly = options.ContactArmOnly,
            ContactArmPass = options.ContactArmPass,
            ContactArmPassFade = options.ContactArmPassFade,
            ContactArmPassPad = options.ContactArmPassPad,
            ContactArmPassSides = options.ContactArmPassSides,
            HandPtsW = options.HandPtsW,
            HandSigma = options.HandSigma,
            HandTau = options.HandTau,
            HandFill = options.HandFill,
            HandAvg = options.HandAvg,
            HandConf = options.HandConf,
            HandKnee = options.HandKnee,
            HandPrior = options.HandPrior,
            HandPriorDepthOnly = options.HandPriorDepthOnly,
            HandPriorSigma = options.HandPriorSigma,
            HandPriorMerged = options.HandPriorMerged,
            HandPriorNormal = options.HandPriorNormal,
            HandPriorSides = options.HandPriorSides,
            HandRange = options.HandRange,
            HandPriorWristGap = options.HandPriorWristGap,
            HandPriorLabelCheck = options.HandPriorLabelCheck,
            HandRotWrap = options.HandRotWrap,
            HiddenHandMirror = options.HiddenHandMirror,
            HiddenHandGap = options.HiddenHandGap,
            HandMirror = options.HandMirror,
            HandMirrorSide = options.HandMirrorSide,
        };
        // --mesh-clear-cm(p.py session.mesh_clear_cm) — None과 NaN은 비활성
        if (!double.IsNaN(options.MeshClearCm))
        {
            // Reading assets.TorsoField here builds the field on first use. Later runs on the same
            // Assets therefore record a much smaller torso_field time.
            opt.MeshClearCm = options.MeshClearCm;
            opt.TorsoField = assets.TorsoField;
            ms["torso_field"] = sw.Elapsed.TotalMilliseconds;
            // The field's fingerprint is stored as a number so a changed mesh or field shows up in
            // the diagnostics.
            ms["torso_field_hash"] = assets.TorsoField.Fingerprint();
            sw.Restart();
        }

        HandSelect.Plan plan0 = null;
        // MeshOn is read from the options object after it has been filled, so it reflects the
        // contact and mesh settings already set.
        if (options.MeshFingers && opt.MeshOn)   // session.mesh_fingers && ARM/UA 손 모델
        {
            // No override list is given, so this plan reflects only the detected hands. Run reuses
            // it later only if no behind or hidden-hand overrides appear.
            plan0 = HandSelect.Select(video, assets.Vocab, assets.HandR, assets.HandL, 5, 4, null, options.ThumbsUpGate);
            var af = new ApplyFit(assets.RigFor(options), assets.Vocab);
            // Produces FingerPts[side][frame]: side 0 takes each plan frame's Item2 as "L", side 1
            // takes Item3 as "R", one entry per plan frame.
            opt.FingerPts = new[] { 0, 1 }
                .Select(sd => plan0.Frames.Select(f => sd == 0 ? f.Item2 : f.Item3)
                    .Select(h => af.FingerPointsLocal(sd == 0 ? "L" : "R", h.Name, h.Adjust)).ToArray())
                .ToArray();
            if (options.FpTrace is { } fpP)
            {
                for (int j = 0; j < plan0.Frames.Count; j++)
                {
                    var (_, h0, h1) = plan0.Frames[j];
                    // Adjust dictionaries are flattened in ordinal key order, so the hash is
                    // stable across runs.
                    fpP($"plan0\t{j}\t{h0.Name}/{h1.Name}\t" + VfFp.Hash(
                        new[] { h0.Adjust, h1.Adjust }.Select(d =>
                            d.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => kv.Value).ToArray())));
                }
                fpP("finger_pts\t" + VfFp.Hash(opt.FingerPts.SelectMany(a => a)
                    .SelectMany(a => a).Select(q => q.Item1.Append(q.Item2).ToArray())));
            }
            ms["finger_pts"] = sw.Elapsed.TotalMilliseconds;
            sw.Restart();
        }
        // p.py unit_motion_moves._depth_order(session.depth_order)
        if (options.DepthOrder)
        {
            // Per-frame arrays of flags handed to the fit; the trace prints them as one string of
            // 0 and 1 characters.
            opt.PriorFlip = DepthOrder.Choose(video, prior, assets.RigFor(options));
            if (options.FpTrace is { } fpF)
                fpF($"order\t{string.Concat(opt.PriorFlip.Select(f => string.Concat(f.Select(b => b ? '1' : '0'))))}");
            ms["order"] = sw.Elapsed.TotalMilliseconds;
            sw.Restart();
        }
        // The per-stage solution hook exists only while tracing, so a run without FpTrace carries
        // no trace callback into the fit.
        if (options.FpTrace is { } fpG)
            opt.SolTrace = (stage, sol) =>
            {
                fpG("stage\t" + stage + "\t" + VfFp.Hash(sol));
                for (int j = 0; j < sol.Count; j++)
                    fpG($"sol\t{stage}\t{j}\t" + VfFp.Hash(new[] { sol[j] }));
            };
        // Solve reads opt and also writes its counters and lists back into it; everything from
        // here on reads those outputs.
        BodyFit.Result fit = new BodyFit(assets.RigFor(options), video, prior, opt).Solve();
        ms["fit"] = sw.Elapsed.TotalMilliseconds;
        options.AfterFit?.Invoke(fit);
        if (options.Global)
        {                       // 진단 메타(p.py stage_stats → apply_fit `_meta`)
            ms["global_iters"] = opt.GlobalItersDone;
            ms["global_cost0"] = opt.GlobalCost0;
            ms["global_cost1"] = opt.GlobalCost1;
        }
        // Counted only when BehindCm is positive, although the list itself is always passed on to
        // Result.
        if (options.BehindCm > 0) ms["behind_frames"] = opt.BehindFrames.Count;
        if (opt.ContactPassIters.Count > 0)
        {
            ms["contact_pass_ms"] = opt.ContactPassMs;
            ms["contact_pass_iters"] = opt.ContactPassIters.Sum();
        }
        // Read before overrides are built, and stored in Result unchanged, including when it is
        // null.
        int[] armFront = opt.ArmFront;
        if (armFront != null)
            ms["arm_order_frames"] = armFront.Count(v => v != 0);
        if (options.Extrapolate)
        {
            ms["extrapolate_tried"] = opt.ExtrapolateTried;
            ms["extrapolate_taken"] = opt.ExtrapolateTaken;
            // Copies the fit's list reference into the caller's Options, so the caller sees
            // exactly the frames the extrapolation gate accepted.
            options.ExtrapolateTakenFrames = opt.ExtrapolateTakenFrames;
        }

        sw.Restart();
        List<(int, string)> overrideList = null;
        // Keeps only behind frames in which fitted points 15 and 16 lie less than 0.15 apart. A
        // frame time is mapped to a video frame index as round(T × Fps): for example, T = 1.5 at
        // 30 fps gives frame 45.
        if (options.BehindShape)   // p.py session.behind_shape
        {
            var near = new HashSet<int>();
            foreach (var fr in fit.Frames)
                if (fr.Points.TryGetValue(15, out var wp) && fr.Points.TryGetValue(16, out var wa)
                    && VfMath.Norm3(wp[0] - wa[0], wp[1] - wa[1], wp[2] - wa[2]) < 0.15)
                    near.Add((int)Math.Round(fr.T * video.Fps));
            // Filtering by membership in the near set keeps the fit's order and drops behind
            // entries for frames where those points are apart.
            overrideList = opt.BehindFrames.Where(b => near.Contains(b.Item1)).ToList();
            ms["behind_shape_frames"] = overrideList.Count;
        }
        if (options.HiddenHandShape)   // p.py session.hidden_hand_shape
        {
            overrideList ??= new List<(int, string)>();
            // The set makes later additions skip any frame-and-side pair already present from the
            // behind-shape step.
            var seen = overrideList.ToHashSet();
            int n = 0;
            for (int i = 0; i < video.Frames.Count; i++)
            {
                var f = video.Frames[i];
                // Only frames with image landmarks and exactly one detected hand can be treated as
                // hiding the other hand.
                if (f.Image == null) continue;
                if (f.Hands.Count != 1) continue;
                var im = f.Image;
                // Image coordinates are scaled by frame width and height so both distances are
                // measured in pixels.
                double aw = video.Width, ah = video.Height;
                double sh = Math.Sqrt(VfDetMath.Pow((im[15][0] - im[16][0]) * aw, 2)
                                      + VfDetMath.Pow((im[15][1] - im[16][1]) * ah, 2));
                // The reference length runs from point 0 to the midpoint of points 27 and 28,
                // times 1.12. For example, with a 500 px reference and a gap of 0.08, the limit is
                // 40 px, so a 30 px separation marks the frame.
                double sw0 = Math.Sqrt(VfDetMath.Pow((im[0][0] - (im[27][0] + im[28][0]) / 2) * aw, 2)
                                       + VfDetMath.Pow((im[0][1] - (im[27][1] + im[28][1]) / 2) * ah, 2)) * 1.12;
                if (sh >= options.HiddenHandGap * sw0) continue;  // 손목 분리 → 가림 아님
                // The override names the side opposite to the single detected hand.
                string other = f.Hands[0].Item1 == "L" ? "R" : "L";
                if (seen.Add((i, other)))                 // 이미 명시된 프레임은 omit
                {
                    overrideList.Add((i, other));
                    n++;
                }
            }
            ms["hidden_shape_frames"] = n;
        }
        // plan0 재사용: behind/hidden 오버라이드가 없을 때만 — 그 외에는 오버라이드를 넣어 새로 선택.
        HandSelect.Plan plan = plan0 != null && overrideList is not { Count: > 0 }
            ? plan0
            : HandSelect.Select(video, assets.Vocab, assets.HandR, assets.HandL, 5, 4, overrideList, options.ThumbsUpGate);
        // When the early plan is reused, this entry is near zero and the selection cost sits in
        // finger_pts. Otherwise it includes a second full selection that uses the overrides.
        ms["hands"] = sw.Elapsed.TotalMilliseconds;

        sw.Restart();
        // 접촉 옵션: 두 손이 모두 잡힌 프레임이 있을 때만
        ApplyFit.TouchOptions touch = null;
        // Touch handling gets the video and body mesh only if at least one frame has two or more
        // hands; otherwise Build receives null.
        if (video.Frames.Any(f => f.Hands.Count >= 2))
            touch = new ApplyFit.TouchOptions { Mp = video, Body = assets.Body };
        ApplyFit.FingerOutOptions fingerOut = null;             // session.finger_out
        // Finger-out needs a non-NaN MeshClearCm because it uses the torso field and takes that
        // value as its margin.
        if (options.FingerOut && !double.IsNaN(options.MeshClearCm))
            fingerOut = new ApplyFit.FingerOutOptions { Field = assets.TorsoField, MarginCm = options.MeshClearCm, Sweeps = options.FingerOutSweeps, RampCm = options.FingerOutRampCm, Trace = options.FingerOutTrace };
        // Build uses the same rig as the fit. bonesOut is passed through, so any caller-supplied
        // list receives per-frame bone data from this call.
        AniFile ani = new ApplyFit(assets.RigFor(options), assets.Vocab)
            .Build(fit, plan, assets.Rigdef, animName, bonesOut: bonesOut, touch: touch, fingerOut: fingerOut);
        // These counters are read after Build, which fills them on the options object it was
        // given.
        if (fingerOut != null) { ms["finger_out_frames"] = fingerOut.Frames; ms["finger_out_ms"] = fingerOut.Ms; }
        ms["apply"] = sw.Elapsed.TotalMilliseconds;

        var result = new Result { Ani = ani, Fit = fit, Plan = plan,
            BehindFrames = opt.BehindFrames, ArmFront = armFront };
        // Result.Ms has no setter, so the collected entries are copied into the dictionary it
        // already owns.
        foreach (var kv in ms) result.Ms[kv.Key] = kv.Value;
        return result;
    }
}
