/*
 * Hosts an rbfx scene that shows either the Jack test model or a patterned body assembled by
 * _scene, and plays motion clips on it. Before a clip plays it is adapted to the loaded body's
 * bone lengths, written as a per-body .ani file and cached by motion name; main clips run on layer
 * 0 and overlays on layer 1. OnRbfxFrame drives everything per frame: it ends overlays, samples
 * garment penetration every 0.1 s, traces bones, performs deferred stops and moves the body node
 * along the clip's root path. A body must be loaded before retargeting, because retargeting reads
 * _scene.Rest and _scene.RootOffsetScale.
 */
using System.Numerics;
using NorroRia.Motion;
using NorroRia.Storage;
using RbfxMauiHost.Native;

namespace NorroRia.Pages;

public partial class MotionPage : Rbfx.RbfxHostPage
{
    const string JackModel = "Models/Jack.mdl";
    const string JackWalk = "Models/Jack_Walk.ani";
    const float PoseFadeSeconds = 0.6f;

    /// <summary>
    /// Handles of the Jack node and model; 0 means none, and LoadBodyAsync sets both back to 0
    /// after destroying the node.
    /// </summary>
    ulong _jackNode;
    ulong _jackModel;
    /// <summary>
    /// Log is static, so it can be passed here in a field initializer.
    /// </summary>
    readonly Rbfx.SceneAssembler _scene = new("Motion", Log);

    /// <summary>
    /// Penetration samples, appended every 0.1 s while _penetrationRecording is true;
    /// ResetMotionState clears them.
    /// </summary>
    readonly List<NorroRia.Pattern.GarmentPenetrationMeter.Frame> _penetration = new();
    double _penetrationClock;
    double _penetrationAccum;
    bool _penetrationRecording;
    /// <summary>
    /// Largest body/garment pose difference seen while recording, and the recording clock time it
    /// occurred at (_penetrationWorstSyncT).
    /// </summary>
    double _penetrationWorstSync;
    double _penetrationWorstSyncT;
    /// <summary>
    /// When not null, every stored penetration sample also saves a shot into this directory.
    /// </summary>
    string _penetrationShotDir;
    bool _poseDrifting;
    double _driftClock;
    string[] _wigFiles = Array.Empty<string>();
    int _bodyIndex;
    int _wigIndex;
    bool _orbitWhole = true;     // カメラの狙いを全身にするか・頭にするか
    IReadOnlyList<MotionLibrary.Info> _motions = Array.Empty<MotionLibrary.Info>();
    // 体型（骨長）別に作った ani のパス（動作名 → パス）
    readonly Dictionary<string, string> _retargeted = new();
    /// <summary>
    /// Root path of each motion as (seconds, offset) keys from retargeting. EnsureRetargetedAsync
    /// overwrites the entry whenever it rebuilds that motion.
    /// </summary>
    readonly Dictionary<string, IReadOnlyList<(float, Vector3)>> _rootPaths = new();

    /// <summary>
    /// World position where the current lap of the root path starts; each loop wrap adds one lap's
    /// displacement to it.
    /// </summary>
    RbfxMauiHost.Native.RbfxVector3 _rootBase;
    /// <summary>
    /// Clip time in seconds at the previous frame; a later time that is smaller marks a loop wrap.
    /// </summary>
    float _lastRootTime;
    /// <summary>
    /// Root offset fade: _rootFadeLeft counts down from _rootFadeTotal, and the offset is scaled by
    /// 1 - left/total. With total 0.6 and left 0.45 the scale is 0.25.
    /// </summary>
    float _rootFadeLeft;
    float _rootFadeTotal;
    string _overlayPath;
    MotionLibrary.Info _overlayInfo;
    /// <summary>
    /// Seconds left before a fading overlay is stopped; 0 means no fade-out is in progress.
    /// </summary>
    double _overlayFadeOutLeft;

    // 再生している動き（骨の腰の動き分だけ、ノードを進めて歩かせる）
    string _currentPath;
    MotionLibrary.Info _currentInfo;
    /// <summary>
    /// Layer-0 clip to stop once _stopAfterFadeLeft reaches zero, after its fade has run.
    /// </summary>
    string _stopAfterFadePath;
    double _stopAfterFadeLeft;
    /// <summary>
    /// Makes OnClipEnded fire only once for the clip that is playing.
    /// </summary>
    bool _clipEndHandled;
    /// <summary>
    /// Throttles the time label and log to once per 0.25 s.
    /// </summary>
    double _timeLogAccum;

    // 骨の位置の見取り
    double _traceClock;
    /// <summary>
    /// Time and world positions of the _traceBones, one entry per frame while tracing.
    /// </summary>
    readonly List<(double, Dictionary<string, Vector3>)> _trace = new();
    string[] _traceBones = Array.Empty<string>();

    int _lightIndex;

    protected override BoxView RbfxHostSurface => Motion3DSurface;
    protected override (float R, float G, float B, float A) RbfxClearColor => (0.24f, 0.25f, 0.28f, 1f);
    protected override float RbfxLightIntensity => LightLevels[_lightIndex];
    protected override float RbfxLightHeightOffset => 30f;

    List<JointEdgeCheck> _jointChecks;
    const float JointStretchNg = 1.8f;
    const float JointSqueezeNg = 0.45f;

    void OnCycleLightClicked(object sender, EventArgs e)
    {
        // The modulo wraps the index back to 0 after the last entry of LightLevels.
        _lightIndex = (_lightIndex + 1) % LightLevels.Length;
        LightButton.Text = $"明るさ: ×{RbfxLightIntensity:0.0}";
        FrameCamera();
    }

    IReadOnlyList<MotionImporter.RigBone> _rigBones;
    MotionImporter.TorsoClearance _torsoClearance;
    const string SampleSourceModel = "Models/Mutant/Mutant.mdl";
    const string HumanSourceModel = "Models/Kachujin/Kachujin.mdl";
    readonly Dictionary<string, string> _importedAni = new();   // 動作名 → 取り込んだ .ani のパス

    public MotionPage()
    {
        InitializeComponent();
        UpdateBodyButton();
    }

    static void Log(string message) => Console.WriteLine(message);

    void SetStatus(string message, bool ok)
    {
        StatusLabel.Text = message;
        Log($"[Motion] " + (ok ? "" : "NG: ") + message);
    }

    /// <summary>
    /// The motion list is loaded before any autorun check, so each check sees _motions, which stays
    /// empty if loading failed.
    /// </summary>
    protected override async void OnRbfxInitialized()
    {
        RescanWigs();
        try
        {
            _motions = await MotionLibrary.LoadAllAsync();
            BuildMotionButtons();
            SetStatus($"3D初期化完了。動き {_motions.Count} 本（{string.Join("・", _motions.Select(m => m.Name))}）。", true);
        }
        catch (Exception ex)
        {
            SetStatus("動きの一覧を読めなかった: " + ex.Message, false);
        }
        // Any other value of ATOI_AUTORUN, or no value, runs nothing.
        switch (Environment.GetEnvironmentVariable("ATOI_AUTORUN"))
        {
            case "motion": await AutoCheckAsync(); break;
            case "motion-ears": await EarsMotionCheckAsync(); break;
            case "motion-import": await ImportCheckAsync(); break;
            case "motion-garment": await RunGarmentFollowCheckAsync(); break;
            case "motion-garment-walk": await GarmentWalkProbeAsync(); break;
            case "motion-garment-sleeve": await GarmentSleeveProbeAsync(); break;
            case "motion-pose-shots": await PoseShotsAsync(); break;
        }
    }

    // ---- Jack ----

    void OnLoadJackClicked(object sender, EventArgs e) => LoadJack();

    /// <summary>
    /// DestroyBody runs first, so the patterned body, garment and motion state are cleared even
    /// when Jack already exists. An existing Jack is kept and reported as success.
    /// </summary>
    bool LoadJack()
    {
        DestroyBody();
        if (RbfxSceneUtilities.IsHandleValid(_jackNode)) return true;

        if (!Rbfx.WigAttacher.TryCreateAnimatedBodyNode("MotionJack", JackModel, out _jackNode, out _jackModel, Log))
        {
            SetStatus($"Jack を読めなかった（{JackModel}）。", false);
            return false;
        }
        // The bone count is read only for the status message.
        RbfxBridge.AnimatedModelGetBoneCount(_jackModel, out var bones);
        SetCameraPerspective(3f);
        SetOrbitTarget(new RbfxVector3(0f, 0.9f, 0f), 3f, 0f, 0f);
        SetStatus($"Jack を出した（ボーン {bones}）。「再生」で {JackWalk}。", true);
        return true;
    }

    void OnJackPlayClicked(object sender, EventArgs e)
    {
        if (!LoadJack()) return;
        // Plays on layer 0 with looping on. A null _currentInfo means the frame loop shows the
        // file name and does not move the node along a root path.
        var rc = RbfxBridge.AnimationControllerPlay(_jackModel, JackWalk, 0, 1);
        Report("Play(ループ)", rc);
        if (rc == RbfxApiResult.Ok) { _currentPath = JackWalk; _currentInfo = null; }
    }

    void OnJackStopClicked(object sender, EventArgs e)
        => Report("Stop", RbfxBridge.AnimationControllerStop(_jackModel, JackWalk, 0, 0f));

    void OnJackSetTimeClicked(object sender, EventArgs e)
    {
        // Reading the time back after setting it shows whether the set took effect.
        var rc = RbfxBridge.AnimationControllerSetTime(_jackModel, JackWalk, 0, 0.5f);
        RbfxBridge.AnimationControllerGetTime(_jackModel, JackWalk, 0, out var t);
        Report($"SetTime(0.5) → 読み戻し {t:F3}", rc);
    }

    void OnJackFadeOutClicked(object sender, EventArgs e)
        => Report("FadeOut(1秒)", RbfxBridge.AnimationControllerFadeOut(_jackModel, JackWalk, 0, 1f));

    void OnJackFadeInClicked(object sender, EventArgs e)
        => Report("FadeIn(1秒)", RbfxBridge.AnimationControllerFadeIn(_jackModel, JackWalk, 0, 1f));

    /// <summary>
    /// The bridge's last error is appended only when rc is not Ok.
    /// </summary>
    void Report(string what, RbfxApiResult rc)
        => SetStatus($"{what}: rc={rc}{(rc == RbfxApiResult.Ok ? "" : " err=" + RbfxBridge.GetLastError())}", rc == RbfxApiResult.Ok);

    // ---- 体型 ----

    void UpdateBodyButton() => BodyCycleButton.Text = "体型: " + Rbfx.BodyMeshLoader.Patterns[_bodyIndex].BodyId;

    void OnCycleBodyClicked(object sender, EventArgs e)
    {
        // Wraps to the first pattern after the last one; the body is only rebuilt by
        // LoadBodyAsync.
        _bodyIndex = (_bodyIndex + 1) % Rbfx.BodyMeshLoader.Patterns.Count;
        UpdateBodyButton();
    }

    async void OnLoadBodyClicked(object sender, EventArgs e) => await LoadBodyAsync();

    /// <summary>
    /// The garment is removed before the body it is fitted to.
    /// </summary>
    void DestroyBody()
    {
        RemoveGarment();
        _scene.DestroyBody();
        ResetMotionState();
    }

    /// <summary>
    /// Only the retargeted cache is cleared, because those .ani files are built for one body;
    /// _rootPaths and the overlay fields stay as they are.
    /// </summary>
    void ResetMotionState()
    {
        _penetration.Clear();
        _penetrationRecording = false;
        _retargeted.Clear();
        _currentPath = null;
        _currentInfo = null;
        _stopAfterFadePath = null;
    }

    /// <summary>
    /// Only one figure is shown at a time, so Jack is destroyed before the body loads. The button
    /// stays disabled until the finally block, which keeps repeated taps from starting a second
    /// load.
    /// </summary>
    async Task<bool> LoadBodyAsync()
    {
        if (!RbfxInitialized) { SetStatus("3Dがまだ初期化されていない。", false); return false; }
        if (RbfxSceneUtilities.IsHandleValid(_jackNode))
        {
            RbfxBridge.DestroyNode(_jackNode);
            _jackNode = 0;
            _jackModel = 0;
        }
        var pattern = Rbfx.BodyMeshLoader.Patterns[_bodyIndex];
        LoadBodyButton.IsEnabled = false;
        try
        {
            // Picks the face with the newest CapturedAt, or null when none are stored.
            var face = System.Linq.Enumerable.FirstOrDefault(
                System.Linq.Enumerable.OrderByDescending(FaceDataStore.List(), f => f.CapturedAt));
            // The reference hip height comes from the first motion, or 0 when no motions are
            // loaded. The lambda does the same reset as DestroyBody, without destroying the body.
            var (ok, message) = await _scene.LoadBodyAsync(pattern, face, null,
                System.Linq.Enumerable.FirstOrDefault(_motions)?.ReferenceHipHeightCm ?? 0f,
                () => { RemoveGarment(); ResetMotionState(); },
                m => SetStatus(m, true),
                null,
                null);
            if (!ok) { SetStatus(message, false); return false; }
            // Mouth and smile sliders start from 0 for the new body.
            MouthSlider.Value = 0d; SmileSlider.Value = 0d;
            FrameCamera();
            SetStatus($"人体表示: {pattern.BodyId}／{_scene.FaceNote}／モーフ {string.Join("・", _scene.MorphNames)}／骨 {_scene.Rest.Count}／腰の高さの倍率 {_scene.RootOffsetScale:F3}。ポーズか動作を押す。", true);
            return true;
        }
        catch (Exception ex)
        {
            SetStatus("人体読込で例外: " + ex.Message, false);
            return false;
        }
        finally
        {
            LoadBodyButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Overlay-only motions get no button; they are only used through PlayOverlayAsync together
    /// with a main motion.
    /// </summary>
    void BuildMotionButtons()
    {
        MotionButtons.Clear();
        foreach (var info in _motions)
        {
            if (info.IsOverlay) continue;   // 重ねるだけの型（手を振る等）は、主動作と組んで使う
            var label = info.DisplayName("ja");
            var button = new Button
            {
                Text = label,
                FontSize = 12,
                Padding = new Thickness(6, 3),
                Margin = new Thickness(0, 0, 4, 4)
            };
            // Each lambda captures its own info, because foreach gives a new variable on every
            // pass.
            button.Clicked += async (_, _) => await PlayMotionAsync(info);
            MotionButtons.Add(button);
        }
    }

    /// <summary>動き（ani）を、この体型（骨長）向けに直して .ani に書く。</summary>
    async Task<string> EnsureRetargetedAsync(MotionLibrary.Info info)
    {
        // The cache key is the motion name alone. This is valid only because ResetMotionState
        // clears the cache whenever the body changes.
        if (_retargeted.TryGetValue(info.Name, out var cached)) return cached;
        AniFile source;
        // An imported .ani for the same name takes precedence over the library copy.
        if (_importedAni.TryGetValue(info.Name, out var importedPath))
        {
            using var fs = File.OpenRead(importedPath);
            source = AniFile.Read(fs);
        }
        else
        {
            source = await MotionLibrary.LoadAniAsync(info);
        }
        var result = MotionRetargeter.Retarget(source, _scene.Rest, _scene.RootOffsetScale, info.Name, false);
        var dir = Path.Combine(FileSystem.CacheDirectory, "motion_ani");
        Directory.CreateDirectory(dir);
        // BodyTag in the file name keeps each body's files apart; a rebuild overwrites the same
        // file.
        var outPath = Path.Combine(dir, $"{_scene.BodyTag}_{info.Name}.ani");
        result.Ani.Write(outPath);
        Log($"[Motion] {info.Name} をこの体型に直した: トラック {result.Tracks}"
            + (result.MissingBones.Count > 0 ? $"／体に無い骨 {string.Join(",", result.MissingBones)}" : "")
            + $" → {Path.GetFileName(outPath)}");
        _retargeted[info.Name] = outPath;
        _rootPaths[info.Name] = result.RootPath;
        // Calibration runs only when the path has at least two keys and some key lies more than 1
        // unit from the start in the XZ plane. Y is ignored: a key at (0.3, 5, 1.2) gives about
        // 1.24 and triggers calibration.
        if (result.RootPath.Count > 1 && result.RootPath.Max(k => new Vector2(k.Item2.X, k.Item2.Z).Length()) > 1f)
        {
            await MeasureRootPathAsync(info, outPath);
        }
        return outPath;
    }

    /// <summary>
    /// 上半身の層（1）に動きを重ねる。足の層（0）は変えない。
    /// </summary>
    async Task<bool> PlayOverlayAsync(MotionLibrary.Info info, float fade = 0.3f)
    {
        // Overlays need the patterned body; Jack is not accepted.
        if (!RbfxSceneUtilities.IsHandleValid(_scene.BodyModel))
        {
            SetStatus("先に人体を読むこと。", false);
            return false;
        }
        var path = await EnsureRetargetedAsync(info);
        if (path == null) return false;

        // 前に重ねていた動きを外して、新しい動きを重ねる
        var previous = _overlayPath;
        // The previous overlay is stopped at once on layer 1 (fade 0), even when it is the same
        // path.
        if (previous != null) RbfxBridge.AnimationControllerStop(_scene.BodyModel, previous, 1, 0f);

        var rcp = RbfxBridge.AnimationControllerPlay(_scene.BodyModel, path, 1, info.Loop ? 1 : 0);
        if (rcp != RbfxApiResult.Ok) { Report($"{info.Name} を重ねる", rcp); return false; }
        // The overlay restarts at time 0 with weight 0 and then ramps to 1 over fade, so it blends
        // in instead of popping.
        RbfxBridge.AnimationControllerSetTime(_scene.BodyModel, path, 1, 0f);
        RbfxBridge.AnimationControllerSetWeight(_scene.BodyModel, path, 1, 0f, 0f);
        RbfxBridge.AnimationControllerSetWeight(_scene.BodyModel, path, 1, 1f, fade);
        _overlayPath = path;
        _overlayInfo = info;
        // Cancels any pending fade-out, so the frame loop does not stop the new overlay.
        _overlayFadeOutLeft = 0;
        SetStatus($"{info.Name} を重ねた（層1・{info.Owns?.Count ?? 0} 本の骨）", true);
        return true;
    }

    async void OnWalkAndWaveClicked(object sender, EventArgs e) => await WalkAndWaveAsync();

    /// <summary>歩きながら、上半身で手を振る。</summary>
    async Task<bool> WalkAndWaveAsync()
    {
        var walk = M("clip_walk_human");
        var wave = M("clip_wave_upper");
        if (walk == null || wave == null)
        {
            SetStatus("歩き（clip_walk_human）か上半身の手を振る（clip_wave_upper）が無い。", false);
            return false;
        }
        // The walk is forced to loop and fades in over 0.25 s; without it the wave is not layered.
        if (!await PlayMotionAsync(walk, fadeOverride: 0.25f, loopOverride: true))
            return false;
        await Wait(0.6);
        return await PlayOverlayAsync(wave, 0.3f);
    }

    protected override void OnRbfxFrame(double dt)
    {
        WatchPoseDrift(dt);
        SyncGarmentBones();
        // 重ねた層の寿命を見張る
        {
            // Works on local copies of the overlay fields, because the fade-out branch sets the
            // fields to null.
            var overlay = _overlayPath;
            var overlayInfo = _overlayInfo;
            if (overlay != null && overlayInfo != null && RbfxSceneUtilities.IsHandleValid(_scene.BodyModel))
            {
                // The time read also tests whether the overlay still plays: a non-Ok result starts
                // the fade-out below.
                var rcw = RbfxBridge.AnimationControllerGetTime(_scene.BodyModel, overlay, 1, out var ow);
                if (_overlayFadeOutLeft > 0)
                {
                    _overlayFadeOutLeft -= dt;
                    if (_overlayFadeOutLeft <= 0)
                    {
                        RbfxBridge.AnimationControllerStop(_scene.BodyModel, overlay, 1, 0f);
                        _overlayPath = null;
                        _overlayInfo = null;
                    }
                }
                else if (rcw != RbfxApiResult.Ok || (!overlayInfo.Loop && ow >= 0.999f))
                {
                    // A one-shot overlay at its end (time ≥ 0.999), or one whose time can't be
                    // read, fades to weight 0 over 0.3 s. _overlayFadeOutLeft then stops it 0.3 s
                    // later.
                    RbfxBridge.AnimationControllerSetWeight(_scene.BodyModel, overlay, 1, 0f, 0.3f);
                    _overlayFadeOutLeft = 0.3;
                    Log($"[Motion] 重ね {overlayInfo.Name} が終わったので 0.3秒で抜く");
                }
            }
        }

        // 動作の再生に合わせて、服のめり込み量を測って残す
        if (_penetrationRecording)
        {
            _penetrationClock += dt;
            _penetrationAccum += dt;
            // The accumulator is reset to 0 rather than reduced by 0.1, so leftover time is
            // dropped. At dt 0.016 a sample comes every 7 frames (0.112 s).
            if (_penetrationAccum >= 0.1)
            {
                _penetrationAccum = 0;
                // 身体と服のずれを見て、いちばん大きかった時刻と値を控える
                var sync = BodyGarmentPoseDiffDeg();
                if (sync > _penetrationWorstSync) { _penetrationWorstSync = sync; _penetrationWorstSyncT = _penetrationClock; }
                // A sample counts as synced when the body and garment poses differ by at most 0.5
                // degrees.
                bool synced = sync <= 0.5;
                var signed = MeasureSigned();
                // A null measurement adds no sample, so shot numbers follow the stored sample
                // count with no gaps.
                if (signed != null)
                {
                    _penetration.Add(new(_penetrationClock, signed, synced));
                    var dir = _penetrationShotDir;
                    if (dir != null) SaveShot(dir, _penetration.Count, _penetrationClock, signed, sync);
                }
            }
        }

        // 骨の位置の見取り（世界の座標）
        if (_traceBones.Length > 0)
        {
            // Tracing is not throttled; it runs every frame.
            _traceClock += dt;
            var at = new Dictionary<string, Vector3>();
            foreach (var name in _traceBones)
                if (TryWorld(name, out var p)) at[name] = p;
            _trace.Add((_traceClock, at));
            if (_jointChecks != null) UpdateJointChecks(_traceClock);
        }

        // フェードし終えた動きを止める
        if (_stopAfterFadePath != null)
        {
            _stopAfterFadeLeft -= dt;
            if (_stopAfterFadeLeft <= 0)
            {
                // Stops the clip on layer 0 of the body model, or of Jack when no body is loaded.
                RbfxBridge.AnimationControllerStop(
                    RbfxSceneUtilities.IsHandleValid(_scene.BodyModel) ? _scene.BodyModel : _jackModel,
                    _stopAfterFadePath, 0, 0f);
                _stopAfterFadePath = null;
            }
        }

        // 再生中の動きの時刻と重みを出す
        var active = RbfxSceneUtilities.IsHandleValid(_scene.BodyModel) ? _scene.BodyModel : _jackModel;
        var path = _currentPath;
        if (path != null && RbfxSceneUtilities.IsHandleValid(active))
        {
            // t is normalized time, from 0 to 1 across the clip.
            var rc = RbfxBridge.AnimationControllerGetTime(active, path, 0, out float t);
            _timeLogAccum += dt;
            if (_timeLogAccum >= 0.25)
            {
                _timeLogAccum = 0;
                RbfxBridge.AnimationControllerGetWeightCurrent(active, path, 0, out float w0);

                var name = _currentInfo?.Name ?? Path.GetFileName(path);
                TimeLabel.Text = $"{name} 時刻 {t:F3}（正規化）重み {w0:F2}";
                Log($"[MotionTime] {name} t={t:F3} w={w0:F2}");
            }

            if (rc == RbfxApiResult.Ok)
            {
                // 腰の骨が歩いた分だけ、ノードを進める
                var info = _currentInfo;
                if (info != null && _rootPaths.TryGetValue(info.Name, out var rootPath) && rootPath.Count > 0
                    && RbfxSceneUtilities.IsHandleValid(_scene.BodyNode))
                {
                    // Converts normalized time to seconds: t 0.5 on a 1.2 s clip gives 0.6 s.
                    float seconds = t * info.LengthSeconds;
                    // Time falling back by more than 1 ms on a looping clip means it wrapped. The
                    // last key holds one full lap of travel, so a lap of (0, 0, 1.4) moves the
                    // base from z 0 to z 1.4.
                    if (info.Loop && seconds < _lastRootTime - 0.001f)
                    {
                        // ループで頭に戻ったら、1 周分の進みを足し込む
                        var lap = rootPath[rootPath.Count - 1].Item2;
                        _rootBase = new RbfxVector3(_rootBase.X + lap.X, _rootBase.Y + lap.Y, _rootBase.Z + lap.Z);
                    }
                    _lastRootTime = seconds;
                    var offset = MotionRetargeter.SampleRootPath(rootPath, seconds);
                    if (_rootFadeLeft > 0f)
                    {
                        _rootFadeLeft -= (float)dt;
                        offset *= 1f - Math.Clamp(_rootFadeLeft / MathF.Max(_rootFadeTotal, 0.001f), 0f, 1f);
                    }
                    var position = new RbfxVector3(_rootBase.X + offset.X, _rootBase.Y + offset.Y, _rootBase.Z + offset.Z);
                    RbfxBridge.NodeSetPosition(_scene.BodyNode, position);
                    // The garment node follows the body to the same position.
                    if (RbfxSceneUtilities.IsHandleValid(_scene.GarmentNode))
                        RbfxBridge.NodeSetPosition(_scene.GarmentNode, position);
                    // The camera follows the head only when head mode is on and the head's world
                    // position can be read; otherwise it aims a fixed height above the body
                    // position.
                    if (!_orbitWhole && RbfxSceneUtilities.IsHandleValid(_scene.HeadNode)
                        && RbfxBridge.NodeGetWorldPosition(_scene.HeadNode, out var head) == RbfxApiResult.Ok)
                        MoveOrbitTarget(head);
                    else
                        MoveOrbitTarget(new RbfxVector3(position.X, position.Y + 85f, position.Z));
                }
            }

            // ループしない動作が終わりに達したら、終わりの扱いに回す
            if (_currentInfo is { IsPose: false, Loop: false } live && !_clipEndHandled)
            {
                // A one-shot clip that is not a pose ends at t ≥ 0.999, or when its time can no
                // longer be read.
                if (t >= 0.999f || rc != RbfxApiResult.Ok)
                {
                    _clipEndHandled = true;
                    OnClipEnded(live);
                }
            }
        }
    }

    /// <summary>
    /// A named end pose plays at once with no fade. If EndPose is empty or not found in _motions,
    /// the clip holds on its last frame.
    /// </summary>
    void OnClipEnded(MotionLibrary.Info clip)
    {
        // 終わりの姿勢が決まっていれば、それに切り替える
        if (clip.EndPose is { } poseName)
        {
            var pose = _motions.FirstOrDefault(m => m.Name == poseName);
            if (pose != null)
            {
                // Started without awaiting, so the frame callback is not blocked.
                _ = PlayMotionAsync(pose, fadeOverride: 0f);
                return;
            }
        }
        // 無ければ最後のコマで止めておく
        HoldLastFrameAsync(clip);
    }
}
