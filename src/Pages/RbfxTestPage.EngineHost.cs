/*
 * Hosts a native rendering engine inside a MAUI page on Mac Catalyst. Once the platform UIView
 * sits in a window with a nonzero size, the page loads the engine and bridge libraries,
 * initializes the bridge with the view handle, size and a clear colour, and attaches the view as
 * the external render surface. Initialization retries every 32 ms on the dispatcher until it
 * succeeds or a fatal error is set, and the frame loop starts only after that. Frame deltas come
 * from a stopwatch that is restarted at init, and the scene is built once by making sure a main
 * camera exists. A separate point-light node can be created for the camera, and unloading clears
 * handles and flags before shutting the bridge down.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Maui.Controls;
using NorroRia.PageModels;
using NorroRia.Ui;
using CommunityToolkit.Maui.Storage;
using CoreGraphics;
using Foundation;
using RbfxMauiHost.Native;
using UIKit;

namespace NorroRia.Pages;

public partial class RbfxTestPage : ContentPage
{
    /// <summary>
    /// Returned instead of a measured delta when the stopwatch is not running, on the first frame
    /// after a clock restart, or when the measured delta is zero or negative.
    /// </summary>
    private const double DefaultDeltaSeconds = 1.0 / 60.0;
    /// <summary>
    /// Lower and upper clamp bounds for measured deltas. A 1 ms gap becomes about 0.00417 s, and a
    /// 2 s stall becomes 0.25 s.
    /// </summary>
    private const double MinDeltaSeconds = 1.0 / 240.0;
    private const double MaxDeltaSeconds = 0.25;
    private const string Step4MdlSourcePath = "/Users/devuser/Library/Containers/com.companyname.rbfxmauihost/Data/Documents/RbfxMauiHost/phase141/Bodybuilder_Woman_Lores.step4.mdl";
    private const string Step4MdlFileName = "Bodybuilder_Woman_Lores.step4.mdl";
    private const string BlendDerivedMdlRootPath = "/Users/devuser/face_landmarker/3DModel";
    private const string BlendDerivedMdlFallbackFolderName = "Bodybuilder_Woman_Lores";
    private const string UserLibraryFolder = "user_library";
    /// <summary>
    /// Defaults for framing a selected model: body geometry index 0, camera 15 m away, raised 0.35
    /// m; the distance also seeds selectedMdlCameraDistanceMeters_.
    /// </summary>
    private const uint SelectedMdlDefaultBodyGeometryIndex = 0;
    private const float SelectedMdlDefaultCameraDistanceMeters = 15f;
    private const float SelectedMdlDefaultCameraHeightOffsetMeters = 0.35f;
    private const float CameraFollowLightHeightOffsetMeters = 30.0f;
    private const float PoseScaleMeters = 1.75f;
    /// <summary>
    /// Combined as 1 | 8 = 9 in the dlopen call; global scope makes the engine's symbols visible to
    /// libraries loaded afterwards, which is why the engine is opened before the bridge.
    /// </summary>
    private const int RtldLazy = 1;
    private const int RtldGlobal = 8;

    /// <summary>
    /// Becomes true only after both bridge Init and external-view attach succeed; fatalError_ stops
    /// both direct init attempts and scheduled retries.
    /// </summary>
    private bool initialized_;
    private bool fatalError_;
    /// <summary>
    /// Ensures at most one delayed retry is pending at a time.
    /// </summary>
    private bool initRetryScheduled_;
    private int initRetryGeneration_;
    private bool frameTickScheduled_;
    private bool resizePending_;
    private uint pendingWidth_;
    private uint pendingHeight_;
    /// <summary>
    /// Set by BuildSceneOnce only once the main camera is ready.
    /// </summary>
    private bool sceneBuilt_;
    private bool sceneBuildWaitingLogged_;
    private bool meshReadbackTestDone_;
    private bool autoLoadStep4Done_;

    /// <summary>
    /// Native handles use 0 for "none"; OnUnloaded zeroes the camera and light handles so they are
    /// looked up or created again after a reload.
    /// </summary>
    private ulong demoNodeHandle_;
    private ulong demoStaticModelHandle_;
    private ulong demoAnimatedModelHandle_;
    private ulong mainCameraNodeHandle_;
    private ulong mainCameraLightNodeHandle_;
    private ulong mainCameraLightHandle_;

    /// <summary>
    /// Receives the surface handle from AttachExternalView and is zeroed on unload.
    /// </summary>
    private ulong attachedSurface_;
    /// <summary>
    /// Counts consecutive SetExternalViewRect failures; any success resets it to 0.
    /// </summary>
    private int externalViewRectFailureCount_ = 0;
    private ulong dynamicMeshTestHandle_;
    private ulong dynamicMeshTestNodeHandle_;
    private ulong dynamicMeshTestComponentHandle_;
    private int dynamicMeshTestUpdateCount_ = 0;

    private ulong clothSimHandle_;
    private ulong clothMeshHandle_;
    private ulong clothNodeHandle_;
    private ulong clothComponentHandle_;
    private RbfxVector3[]? clothParticleBuffer_;
    private bool clothStepping_;
    private ulong clothTetherBoneNodeHandle_;
    private ulong clothCapsuleBoneNodeHandle_;
    private RbfxVector3[]? clothTetherLocalOffsets_;
    private float clothCapsuleHalfLength_;

    private int transientFrameErrorCount_;
    private int initAttemptCount_;
    private int initEarlyReturnLogCount_;

    /// <summary>
    /// Together with the two fields below, drives GetFrameDeltaSeconds: the stopwatch gives elapsed
    /// time and lastFrameTimestampSec_ holds the previous frame's reading.
    /// </summary>
    private readonly Stopwatch frameStopwatch_ = new();
    private bool frameTimeInitialized_;
    private double lastFrameTimestampSec_;

    private ulong jawBoneNodeHandle_;
    private bool jawBoneBaseRotationCaptured_;
    private RbfxQuaternion jawBoneBaseRotation_;
    private int jawMorphIndex_ = -1;
    private string jawMorphName_ = string.Empty;
    private string jawBoneName_ = string.Empty;
    private string headBoneName_ = string.Empty;
    private readonly List<MeshPickerItem> meshPickerItems_ = new();
    private int autoSelectedMeshIndex_ = -1;
    private uint lastAnimatedGeometryCount_;
    private uint lastAnimatedBoneCount_;
    private uint lastAnimatedMorphCount_;
    private string pendingImportPath_ = string.Empty;
    private bool pendingImportArmed_;
    private bool pendingImportIsRbfxCharJson_;
    private string selectedMdlPath_ = string.Empty;
    private bool _posePlaybackActive;
    private NorroRia.Pose.PoseFrameEntry? _currentPoseFrame;
    private Dictionary<string, RbfxVector3> _tPoseWorldPositions = new();
    private Dictionary<string, RbfxQuaternion> _tPoseWorldRotations = new();
    private readonly Dictionary<string, float> _lastUnwrappedRollAngleDeg = new();
    private string selectedMdlDisplayPath_ = string.Empty;
    private float selectedMdlCameraDistanceMeters_ = SelectedMdlDefaultCameraDistanceMeters;
    private uint selectedMdlCameraTargetGeometryIndex_ = 0;
    private float cameraAzimuthDeg_;
    private bool debugDoubleSidedApplied_ = true;
    private List<(string Parent, string Child)> _allBoneSegments = new();
    private Dictionary<string, ulong> _boneNodeHandles = new();
    private (ulong Node, ulong MaterialHandle)[] _skelSegNodes = Array.Empty<(ulong, ulong)>();
    private (ulong Node, ulong MaterialHandle)[] _boneSegNodes = Array.Empty<(ulong, ulong)>();
    private (ulong Node, ulong MaterialHandle)[] _heightRulerNodes = Array.Empty<(ulong, ulong)>();
    private int _poseLastLoggedFrameIdx = -1;
    private bool _skelOverlayEnabled;
    private bool _skelAlignToModel;
    private NorroRia.Pose.PoseSequenceData? _poseSequence;
    private int _poseTestIndex;
    private System.Threading.CancellationTokenSource? _poseAnimCts;
    private RbfxVector3 _normalizedRootPosition = new RbfxVector3(0f, 0f, 0f);
    private RbfxVector3 _tPoseHipMidWorld = new RbfxVector3(0f, 0f, 0f);
    private RbfxVector3 _tPoseShoulderMidWorld = new RbfxVector3(0f, 0f, 0f);
    private int _poseFrameIndex;

    /// <summary>
    /// Static, so the setting is shared by every instance of this page.
    /// </summary>
    private static bool _headFollowsTorsoRatio = true;
    private float? _nativeHeightCm = null;
    private float? _appliedHeightCm;
    private float? _heightRulerWorldUnitsPerCm = null;
    private bool _boneOverlayEnabled;
    private ulong _redCylinderMatHandle;
    private ulong _whiteCylinderMatHandle;

    private bool _heightRulerEnabled;
    private const float HeightRulerBandMeters = 0.1f;
    private const int HeightRulerBandCount = 25;       // 0～2.5 m
    private const float HeightRulerRadiusMeters = 0.025f;
    private const float HeightRulerSideOffsetCm = 20f;

    private int _selectedBodyMeshIndex;

    /// <summary>
    /// Binds dlopen from libdl directly so the RTLD flags can be passed; a zero return means the
    /// library failed to open.
    /// </summary>
    [DllImport("libdl", EntryPoint = "dlopen")]
    private static extern nint DlOpen(string path, int flags);

    /// <summary>
    /// Writes only to standard output.
    /// </summary>
    private static void LogManaged(string message) {
        Console.WriteLine(message);
    }

    /// <summary>
    /// The handlers are wired before the model becomes the binding context, and the selected-path
    /// label is filled in before the page is ever loaded.
    /// </summary>
    public RbfxTestPage(RbfxTestPageModel model) {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        HostSurface.SizeChanged += OnHostSurfaceSizeChanged;
        BindingContext = model;
        UpdateSelectedMdlPathLabel();
    }

    /// <summary>
    /// Only the first column is resized; a grid without column definitions is left untouched.
    /// </summary>
    private void ApplyAdaptiveLayout() {
        if (RootGrid.ColumnDefinitions.Count == 0) {
            return;
        }
        double sidebarWidth = AdaptiveLayout.SidebarWidth(Width, 280, 200, 0.3);
        AdaptiveLayout.ApplyWidth(RootGrid.ColumnDefinitions[0], sidebarWidth);
    }

    /// <summary>
    /// Re-applies the sidebar width on every size allocation, so resizing the window keeps the
    /// layout proportional.
    /// </summary>
    protected override void OnSizeAllocated(double width, double height) {
        base.OnSizeAllocated(width, height);
        ApplyAdaptiveLayout();
    }

    /// <summary>
    /// Clears the fatal flag so a page reloaded after a failure can try again; if init is not yet
    /// possible, the retry loop takes over instead of the frame loop.
    /// </summary>
    private void OnLoaded(object? sender, EventArgs e) {
        ApplyAdaptiveLayout();
        fatalError_ = false;
        meshReadbackTestDone_ = false;
        HostSurface.SizeChanged -= OnHostSurfaceSizeChanged;
        HostSurface.SizeChanged += OnHostSurfaceSizeChanged;
        if (!TryInitialize()) {
            ScheduleInitRetry();
            return;
        }
        ScheduleNextFrame();
    }

    /// <summary>
    /// Resets scheduling, timing and import state, zeroes cached handles, then destroys the scene
    /// while the bridge is still initialized and only afterwards calls Shutdown.
    /// </summary>
    private void OnUnloaded(object? sender, EventArgs e) {
        initRetryGeneration_++;
        initRetryScheduled_ = false;
        frameTickScheduled_ = false;
        sceneBuildWaitingLogged_ = false;
        attachedSurface_ = 0;
        externalViewRectFailureCount_ = 0;
        frameTimeInitialized_ = false;
        lastFrameTimestampSec_ = 0;
        frameStopwatch_.Reset();
        meshReadbackTestDone_ = false;
        autoLoadStep4Done_ = false;
        ResetJawRuntimeState();
        mainCameraNodeHandle_ = 0;
        mainCameraLightNodeHandle_ = 0;
        mainCameraLightHandle_ = 0;
        pendingImportArmed_ = false;
        pendingImportIsRbfxCharJson_ = false;
        pendingImportPath_ = string.Empty;
        DestroySceneIfNeeded();
        if (initialized_) {
            try {
                // Exceptions from Shutdown are swallowed so the rest of unload still runs and
                // initialized_ is still cleared.
                RbfxBridge.Shutdown();
            } catch (Exception) {
            }
            initialized_ = false;
        }
        HostSurface.SizeChanged -= OnHostSurfaceSizeChanged;
    }

    /// <summary>
    /// The callback clears initRetryScheduled_ before trying again, so its own recursive call can
    /// schedule the next attempt; the loop ends only when init succeeds, a fatal error is set, or
    /// unload clears the flag and discards any pending attempt.
    /// </summary>
    private void ScheduleInitRetry() {
        if (initRetryScheduled_ || fatalError_ || initialized_) {
            return;
        }
        initRetryScheduled_ = true;
        int generation = initRetryGeneration_;
        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(32), () => {
            if (generation != initRetryGeneration_) {
                return;
            }
            initRetryScheduled_ = false;
            if (fatalError_ || initialized_) {
                return;
            }
            if (TryInitialize()) {
                ScheduleNextFrame();
                return;
            }
            ScheduleInitRetry();
        });
    }

    /// <summary>
    /// Throttles status updates: attempts 1 to 5 are shown, then only every tenth, such as 10, 20
    /// and 30.
    /// </summary>
    private void LogInitEarlyReturn(string reason) {
        initEarlyReturnLogCount_++;
        if (initEarlyReturnLogCount_ <= 5 || initEarlyReturnLogCount_ % 10 == 0) {
            SetJawStatus($"Init待ち({initEarlyReturnLogCount_}): {reason}", false);
        }
    }

    /// <summary>
    /// Marks the page fatal, which stops init and retries, and shows the stage, result code and the
    /// bridge's last error.
    /// </summary>
    private void SetFatalFrameError(string stage, RbfxApiResult rc) {
        fatalError_ = true;
        string lastError = RbfxBridge.GetLastError();
        string message = $"{stage} failed rc={rc}, err={lastError}";
        SetJawStatus(message, false);
    }

    /// <summary>
    /// Returns the existing state when already initialized or fatal; each readiness check that
    /// fails returns false so the caller can retry later.
    /// </summary>
    private bool TryInitialize() {
        if (initialized_ || fatalError_) {
            return initialized_;
        }
        initAttemptCount_++;
        float scaleFactor = 1f;
        if (HostSurface.Handler?.PlatformView is not UIView view) {
            LogInitEarlyReturn("UIView is not ready");
            return false;
        }
        CGRect bounds = view.Bounds;
        if (bounds.Width <= 0 || bounds.Height <= 0) {
            LogInitEarlyReturn($"UIView bounds invalid w={bounds.Width:F3}, h={bounds.Height:F3}");
            return false;
        }
        nint viewHandle = (nint)view.Handle;
        if (viewHandle == IntPtr.Zero) {
            LogInitEarlyReturn("UIView handle is zero");
            return false;
        }
        UIWindow? window = view.Window;
        if (window is null) {
            LogInitEarlyReturn("UIView.Window is null (not yet in window hierarchy)");
            return false;
        }

        // Screen scale of the hosting window, or 1 when no screen is available.
        scaleFactor = (float)((double?)window.Screen?.Scale ?? 1.0);
        // Bounds are rounded to whole points and floored at 1, since a positive bound below 0.5
        // would otherwise round to 0. For example, 799.6 × 0.4 becomes 800 × 1.
        uint width = (uint)Math.Max(1.0, Math.Round((double)bounds.Width));
        uint height = (uint)Math.Max(1.0, Math.Round((double)bounds.Height));
        uint flags = 0;
        var initParams = new RbfxInitParams {
            StructSize = (uint)Marshal.SizeOf<RbfxInitParams>(),
            AbiVersion = RbfxBridge.GetAbiVersion(),
            NativeWindow = viewHandle,
            Width = width,
            Height = height,
            ClearR = 0.1f,
            ClearG = 0.12f,
            ClearB = 0.16f,
            ClearA = 1f,
            Flags = flags
        };

        // Both libraries are looked up in the app bundle's Contents/Resources folder; only the
        // bridge load decides whether init continues, while the engine result appears only in the
        // status text.
        string resourcesDir = Path.Combine(NSBundle.MainBundle.BundlePath, "Contents", "Resources");
        string bridgePath = Path.Combine(resourcesDir, "librbfx_maui_bridge.dylib");
        string urhoPath = Path.Combine(resourcesDir, "libUrho3D.dylib");
        bool bridgeExists = File.Exists(bridgePath);
        bool urhoExists = File.Exists(urhoPath);
        string urhoStatus = "skip";
        string bridgeStatus = "skip";
        if (urhoExists) {
            urhoStatus = DlOpen(urhoPath, RtldLazy | RtldGlobal) != IntPtr.Zero ? "OK(global)" : "FAIL(dlopen)";
        }
        if (bridgeExists) {
            try {
                NativeLibrary.Load(bridgePath);
                bridgeStatus = "OK";
            } catch (Exception ex) {
                bridgeStatus = "FAIL:" + ex.Message;
            }
        } else {
            bridgeStatus = "NOT_FOUND";
        }
        SetJawStatus("Bridge=" + bridgeStatus + " Urho=" + urhoStatus, bridgeStatus == "OK");
        if (bridgeStatus != "OK") {
            return false;
        }

        SetJawStatus($"Init呼び出し中 size={width}x{height} scale={scaleFactor:F1}", false);
        // A failed Init returns false without setting the fatal flag, so the retry loop calls Init
        // again.
        RbfxApiResult rc = RbfxBridge.Init(ref initParams);
        if (rc != RbfxApiResult.Ok) {
            SetJawStatus($"Init失敗 rc={rc} | {RbfxBridge.GetError()}", false);
            return false;
        }

        SetJawStatus($"AttachExternalView呼び出し中 size={width}x{height}", false);
        // If attach fails, the bridge is shut down again so the next retry starts from an
        // uninitialized native state.
        if (!TryAttachExternalView(viewHandle, width, height, scaleFactor)) {
            SetJawStatus("Attach失敗 | " + RbfxBridge.GetError(), false);
            try {
                RbfxBridge.Shutdown();
            } catch (Exception) {
            }
            return false;
        }

        // The log counter is reset so a later wait shows its first five messages again, and the
        // frame clock starts only after both steps have succeeded.
        initialized_ = true;
        initEarlyReturnLogCount_ = 0;
        SetJawStatus("Init完了 → フレームループ開始", true);
        StartFrameClock();
        return true;
    }

    /// <summary>
    /// After a restart, the first GetFrameDeltaSeconds call returns the default and records the
    /// baseline; the transient-error counter starts from zero.
    /// </summary>
    private void StartFrameClock() {
        frameStopwatch_.Reset();
        frameStopwatch_.Start();
        frameTimeInitialized_ = false;
        lastFrameTimestampSec_ = 0;
        transientFrameErrorCount_ = 0;
    }

    /// <summary>
    /// True only for the five surface or state results listed; Ok and every other code give false.
    /// </summary>
    private static bool IsTransientFrameResult(RbfxApiResult rc) {
        return rc == RbfxApiResult.InvalidState
            || rc == RbfxApiResult.SurfaceNotAttached
            || rc == RbfxApiResult.SurfaceLost
            || rc == RbfxApiResult.Suspended
            || rc == RbfxApiResult.RebindRequired;
    }

    /// <summary>
    /// The baseline is updated even when the delta is clamped. For example, readings of 0.100 and
    /// 0.116 give 0.016, and a jump from 1.0 to 1.5 gives 0.25.
    /// </summary>
    private double GetFrameDeltaSeconds() {
        if (!frameStopwatch_.IsRunning) {
            return DefaultDeltaSeconds;
        }
        double now = frameStopwatch_.Elapsed.TotalSeconds;
        if (!frameTimeInitialized_) {
            frameTimeInitialized_ = true;
            lastFrameTimestampSec_ = now;
            return DefaultDeltaSeconds;
        }
        double delta = now - lastFrameTimestampSec_;
        lastFrameTimestampSec_ = now;
        if (delta <= 0) {
            return DefaultDeltaSeconds;
        }
        return Math.Clamp(delta, MinDeltaSeconds, MaxDeltaSeconds);
    }

    /// <summary>
    /// A zero handle is rejected without calling the bridge, and sizes are floored at 1;
    /// attachedSurface_ is written by the out parameter whatever the result.
    /// </summary>
    private bool TryAttachExternalView(nint nativeWindowHandle, uint width, uint height, float scaleFactor = 1f) {
        if (nativeWindowHandle == IntPtr.Zero) {
            return false;
        }
        var desc = new RbfxExternalViewDesc {
            StructSize = (uint)Marshal.SizeOf<RbfxExternalViewDesc>(),
            AbiVersion = RbfxBridge.GetAbiVersion(),
            ViewKind = GetNativeViewKind(),
            Flags = 0,
            PrimaryHandle = nativeWindowHandle,
            SecondaryHandle = IntPtr.Zero,
            Width = Math.Max(1u, width),
            Height = Math.Max(1u, height),
            ScaleFactor = scaleFactor
        };
        return RbfxBridge.AttachExternalView(ref desc, out attachedSurface_) == RbfxApiResult.Ok;
    }

    /// <summary>
    /// Converts the view's bounds into window coordinates and passes them in points, together with
    /// the screen scale and window size; it returns silently when the view has no window or an
    /// empty size.
    /// </summary>
    private void SyncAppleExternalViewRect(string reason) {
        if (HostSurface.Handler?.PlatformView is not UIView view) {
            return;
        }
        UIWindow? window = view.Window;
        if (window is null) {
            return;
        }
        CGRect bounds = view.Bounds;
        if (bounds.Width <= 0 || bounds.Height <= 0) {
            return;
        }
        CGRect rectInWindow = view.ConvertRectToView(bounds, window);
        float x = (float)rectInWindow.X;
        float y = (float)rectInWindow.Y;
        float width = (float)rectInWindow.Width;
        float height = (float)rectInWindow.Height;
        float scale = (float)((double?)window.Screen?.Scale ?? 1.0);
        float windowWidth = (float)window.Bounds.Width;
        float windowHeight = (float)window.Bounds.Height;
        if (width <= 0f || height <= 0f) {
            return;
        }
        if (RbfxBridge.SetExternalViewRect(x, y, width, height, scale, windowWidth, windowHeight) == RbfxApiResult.Ok) {
            externalViewRectFailureCount_ = 0;
            return;
        }
        externalViewRectFailureCount_++;
    }

    /// <summary>
    /// Always reports a UIView, matching the view handle taken from the platform view.
    /// </summary>
    private static RbfxNativeViewKind GetNativeViewKind() {
        return RbfxNativeViewKind.UiView;
    }

    /// <summary>
    /// Calling it again is harmless; if the camera is not ready, its result is returned and
    /// sceneBuilt_ stays false, so a later call tries again. Jaw state is reset before the scene is
    /// marked built.
    /// </summary>
    private RbfxApiResult BuildSceneOnce() {
        if (sceneBuilt_) {
            return RbfxApiResult.Ok;
        }
        RbfxApiResult cameraResult = EnsureMainCameraReady();
        if (cameraResult != RbfxApiResult.Ok) {
            return cameraResult;
        }
        ResetJawRuntimeState();
        sceneBuilt_ = true;
        sceneBuildWaitingLogged_ = false;
        return RbfxApiResult.Ok;
    }

    /// <summary>
    /// Tries three sources in order: the cached handle, the engine's current main camera, then a
    /// newly created node made the main camera. A new node is cached only after SetMainCamera
    /// succeeds.
    /// </summary>
    private RbfxApiResult EnsureMainCameraReady() {
        if (RbfxSceneUtilities.IsHandleValid(mainCameraNodeHandle_)) {
            return RbfxApiResult.Ok;
        }
        if (RbfxBridge.CameraGetMainNode(out ulong existingCameraNode) == RbfxApiResult.Ok
            && RbfxSceneUtilities.IsHandleValid(existingCameraNode)) {
            mainCameraNodeHandle_ = existingCameraNode;
            return RbfxApiResult.Ok;
        }
        RbfxApiResult createResult = RbfxBridge.CreateCameraNode("ManagedMainCamera", out ulong cameraNode);
        if (createResult != RbfxApiResult.Ok || !RbfxSceneUtilities.IsHandleValid(cameraNode)) {
            return createResult;
        }
        RbfxApiResult setResult = RbfxBridge.SetMainCamera(cameraNode);
        if (setResult != RbfxApiResult.Ok) {
            return setResult;
        }
        mainCameraNodeHandle_ = cameraNode;
        return RbfxApiResult.Ok;
    }

    /// <summary>
    /// Does nothing only when both the node and light handles are valid; otherwise it creates a
    /// fresh node.
    /// </summary>
    private RbfxApiResult EnsureCameraFollowLightReady() {
        if (RbfxSceneUtilities.IsHandleValid(mainCameraLightNodeHandle_) && RbfxSceneUtilities.IsHandleValid(mainCameraLightHandle_)) {
            return RbfxApiResult.Ok;
        }
        RbfxApiResult nodeResult = RbfxBridge.CreateNode("ManagedCameraFollowLight", out ulong lightNode);
        if (nodeResult != RbfxApiResult.Ok || !RbfxSceneUtilities.IsHandleValid(lightNode)) {
            return nodeResult;
        }
        RbfxApiResult lightResult = RbfxBridge.NodeAttachLight(lightNode, out ulong light);
        if (lightResult != RbfxApiResult.Ok || !RbfxSceneUtilities.IsHandleValid(light)) {
            // If the light cannot be attached, the node is destroyed so no empty node is left in
            // the scene.
            RbfxBridge.DestroyNode(lightNode);
            return lightResult;
        }
        // Configured as a white point light with intensity 1.2, range 200 and no shadows; both
        // handles are stored only after configuration, so a half-built light is never cached.
        RbfxBridge.LightSetType(light, RbfxLightType.Point);
        RbfxBridge.LightSetColor(light, new RbfxVector3(1f, 1f, 1f));
        RbfxBridge.LightSetIntensity(light, 1.2f);
        RbfxBridge.LightSetRange(light, 200f);
        RbfxBridge.LightSetCastShadows(light, false);
        mainCameraLightNodeHandle_ = lightNode;
        mainCameraLightHandle_ = light;
        return RbfxApiResult.Ok;
    }
}
