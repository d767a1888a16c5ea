/*
 * Binds a native 3D engine to a MAUI page's surface view on Mac Catalyst and drives it with a
 * dispatcher-paced frame loop. Page load tries to initialize: it loads the engine and bridge
 * libraries, calls Init, attaches the surface's UIView, then finds or creates a main camera. If
 * any step fails, it retries every 32 ms. Each frame syncs the view rect, measures a clamped
 * delta, ticks the engine, runs subclass hooks and queues the next frame. Camera placement goes
 * through an orbit (center, distance, azimuth, elevation) that also moves a point light following
 * the camera. Shutdown is deferred while a tick is running, and process exit stops the shared
 * engine only once for all loaded hosts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using NorroRia.Platforms.MacCatalyst;
using CoreGraphics;
using RbfxMauiHost.Native;
using Foundation;
using Microsoft.Maui.Controls;
using UIKit;

namespace NorroRia.Rbfx;

/// <summary>
/// Apple 向けで、rbfx の共有ライブラリを読み、ページの面にエンジンを付けてコマを回す。
/// </summary>
public abstract class RbfxHostPage : ContentPage
{
    /// <summary>
    /// When false, WaitHostWorkBeforeLeaveAsync returns 0 at once without waiting.
    /// </summary>
    public static readonly bool HostLeaveGateOn;

    /// <summary>
    /// Delta used on the first frame after the clock starts or resets, and whenever the measured
    /// gap is not positive; other gaps are clamped between the next two limits.
    /// </summary>
    private const double DefaultDeltaSeconds = 1.0 / 60.0;
    private const double MinDeltaSeconds = 1.0 / 240.0;
    private const double MaxDeltaSeconds = 0.25;
    /// <summary>
    /// Mode flags for dlopen of the engine library: lazy binding, and global so its symbols are
    /// visible to libraries loaded after it; the values are those defined on Apple platforms.
    /// </summary>
    private const int RtldLazy = 0x1;
    private const int RtldGlobal = 0x8;
    /// <summary>
    /// Relative aspect difference (0.5%) that SyncCameraAspect accepts as already matching the
    /// surface.
    /// </summary>
    private const float CameraAspectTolerance = 0.005f;
    /// <summary>
    /// Number of frames in which SyncCameraAspect keeps re-applying perspective after the surface
    /// size or the camera changes.
    /// </summary>
    private const int CameraAspectRetryFrames = 90;

    /// <summary>
    /// True only between a successful TryInitialize and an unload or process-exit shutdown; it
    /// gates the frame loop and init retries.
    /// </summary>
    private bool initialized_;
    /// <summary>
    /// Set when a resize or tick returns a non-transient error; this stops both the frame loop and
    /// init retries until the page is loaded again.
    /// </summary>
    private bool fatalError_;
    private bool initRetryScheduled_;
    /// <summary>
    /// Ensures at most one OnFrame is queued at a time; OnFrame clears it first so that it can
    /// queue the next one.
    /// </summary>
    private bool frameTickScheduled_;
    private bool resizePending_;
    private uint pendingWidth_;
    private uint pendingHeight_;
    private ulong attachedSurface_;
    private int externalViewRectFailureCount_;
    private int transientFrameErrorCount_;
    private readonly Stopwatch frameStopwatch_ = new();
    private bool frameTimeInitialized_;
    private double lastFrameTimestampSec_;
    private ulong mainCameraNodeHandle_;
    private ulong mainCameraLightNodeHandle_;
    private ulong mainCameraLightHandle_;
    private RbfxVector3 orbitCenter_;
    private float orbitDistance_ = 3;
    private float orbitAzimuthDeg_;
    private float orbitElevationDeg_;
    private bool orbitReady_;
    private RbfxVector3? lastCameraPos_;
    private RbfxVector3? lastCameraTarget_;
    /// <summary>
    /// True only while RbfxBridge.Tick runs; unload and process-exit shutdown check it so the
    /// engine is never shut down from inside its own tick.
    /// </summary>
    private bool inTick_;
    /// <summary>
    /// Set by an unload that happened during a tick; TickGuarded shuts the engine down as soon as
    /// the tick returns.
    /// </summary>
    private bool shutdownPending_;
    private bool inWindowSync_;
    private bool engineSuspended_;
    private bool frameLoopPaused_;
    private float? captureAspect_;
    internal static readonly string EdgeFitMode;
    private int cameraAspectRetry_;
    private ulong cameraAspectCamera_;
    private static readonly bool CameraAspectSyncOn;
    private static readonly bool MacViewRectScaleOn;

    static RbfxHostPage()
    {
        // The host's switches are read once: ATOI_HOST_LEAVE_GATE=0 and ATOI_MAC_VIEW_RECT_SCALE=0
        // turn those off, and ATOI_EDGE_FIT names how the camera follows the surface ("none" stops it).
        HostLeaveGateOn = Environment.GetEnvironmentVariable("ATOI_HOST_LEAVE_GATE") != "0";
        EdgeFitMode = Environment.GetEnvironmentVariable("ATOI_EDGE_FIT") is { Length: > 0 } mode ? mode : "aspect";
        CameraAspectSyncOn = EdgeFitMode != "none";
        MacViewRectScaleOn = Environment.GetEnvironmentVariable("ATOI_MAC_VIEW_RECT_SCALE") != "0";
    }
    /// <summary>
    /// Surface size and camera last seen by SyncCameraAspect; -1 makes the first call treat them as
    /// changed and start the retry budget.
    /// </summary>
    private double cameraAspectSurfaceW_ = -1.0;
    private double cameraAspectSurfaceH_ = -1.0;
    /// <summary>
    /// NaN fails every comparison, so the "unchanged since last apply" check cannot match until a
    /// value has been stored.
    /// </summary>
    private float cameraAspectLastApplied_ = float.NaN;

    /// <summary>
    /// Every host page currently loaded; RbfxBridge is called statically, so ShutdownForProcessExit
    /// stops the engine once for all of them.
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<RbfxHostPage> LoadedHosts = new();

    /// <summary>
    /// The engine's lifetime follows the page: Loaded starts initialization and the frame loop,
    /// Unloaded tears them down.
    /// </summary>
    protected RbfxHostPage()
    {
        Loaded += (_, _) => OnHostLoaded();
        Unloaded += (_, _) => OnHostUnloaded();
    }

    [DllImport("libdl", EntryPoint = "dlopen")]
    private static extern IntPtr DlOpen(string path, int flags);

    public static string VisualProofPath =>
        System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents", "RbfxMauiHost", "rbfx_visual_proof_latest.png");

    public static bool AnyHostLoaded => LoadedHosts.Count > 0;

    /// <summary>
    /// With the test variable set to "1", nothing is stopped. Otherwise every initialized host that
    /// is not mid-tick is marked uninitialized so its loop stops. Shutdown is called only for the
    /// first such host, since all hosts share the one bridge.
    /// </summary>
    internal static void ShutdownForProcessExit(string why)
    {
        if (Environment.GetEnvironmentVariable("ATOI_TEST_NO_EXIT_SHUTDOWN") == "1")
        {
            Console.WriteLine("[RbfxHost] 終わる前に止めない（ATOI_TEST_NO_EXIT_SHUTDOWN、" + why + "）");
            return;
        }
        var shutdown = false;
        // Iterates over a copy so changes to LoadedHosts during the loop cannot break the
        // enumeration.
        foreach (var h in System.Linq.Enumerable.ToArray(LoadedHosts))
        {
            if (!h.initialized_)
            {
                continue;
            }
            // A host inside Tick is skipped entirely and keeps its flags; its tick finishes and
            // its loop continues.
            if (h.inTick_)
            {
                Console.WriteLine($"[RbfxHost] {h.GetType().Name} 終わる前に止めない（Tick の中、{why}）");
                continue;
            }
            h.initialized_ = false;
            h.frameTickScheduled_ = false;
            h.shutdownPending_ = false;
            if (!shutdown)
            {
                Console.WriteLine($"[RbfxHost] {h.GetType().Name} 終わる前にエンジンを止める（{why}）");
                h.ShutdownEngine();
                shutdown = true;
            }
        }
    }

    /// <summary>
    /// Registers the page. It then initializes at once if the surface is ready; otherwise it falls
    /// back to the 32 ms retry loop until TryInitialize succeeds.
    /// </summary>
    private void OnHostLoaded()
    {
        LoadedHosts.Add(this);
        Console.WriteLine($"[RbfxHost] {GetType().Name} Loaded（エンジン {(initialized_ ? "動いている" : "止まっている")}）");
        if (inWindowSync_)
        {
            Console.WriteLine($"[RbfxHost] {GetType().Name} 子の窓を動かす途中に Loaded（残作業 57：窓の大きさの見張りが回したコマの中の見込み）");
        }

        // Clearing the fatal flag lets a page that failed before try again after being shown
        // again.
        fatalError_ = false;
        HostRuntimeState.Attach(this);
        // Takes the current suspended state so a page loaded while suspended does not start
        // ticking.
        engineSuspended_ = HostRuntimeState.EngineSuspended;
        if (TryInitialize())
        {
            ScheduleNextFrame();
            return;
        }
        ScheduleInitRetry();
    }

    /// <summary>
    /// Clears every per-attachment counter, clock and scene handle so the next load starts fresh.
    /// Orbit parameters are kept. The engine is stopped here, or after the running tick when unload
    /// happens during one.
    /// </summary>
    private void OnHostUnloaded()
    {
        LoadedHosts.Remove(this);
        HostRuntimeState.Detach(this);
        initRetryScheduled_ = false;
        frameTickScheduled_ = false;
        resizePending_ = false;
        attachedSurface_ = 0;
        externalViewRectFailureCount_ = 0;
        transientFrameErrorCount_ = 0;
        frameTimeInitialized_ = false;
        lastFrameTimestampSec_ = 0;
        frameStopwatch_.Reset();
        // Handles belong to the engine being stopped; they are cleared so the next init finds or
        // creates the camera and light again.
        mainCameraNodeHandle_ = 0;
        mainCameraLightNodeHandle_ = 0;
        mainCameraLightHandle_ = 0;
        lastCameraPos_ = null;
        lastCameraTarget_ = null;
        var hadEngine = initialized_;
        Console.WriteLine($"[RbfxHost] {GetType().Name} Unloaded（エンジン {(hadEngine ? (inTick_ ? "Tick の後で止める" : "止める") : "動いていない")}）");
        if (inWindowSync_)
        {
            Console.WriteLine($"[RbfxHost] {GetType().Name} 子の窓を動かす途中に Unloaded（残作業 57：窓の大きさの見張りが回したコマの中の見込み）");
        }

        // Cleared before shutdown so any OnFrame or retry already queued returns without touching
        // the engine.
        initialized_ = false;

        if (!hadEngine)
        {
            return;
        }

        if (inTick_)
        {
            // Tick の中で終わらせない：Tick の終わりで止める。
            shutdownPending_ = true;
        }
        else
        {
            ShutdownEngine();
        }
    }

    private int hostWork_;

    protected abstract BoxView RbfxHostSurface { get; }

    /// <summary>
    /// Number of open HostWork scopes; read with Volatile since scopes may be disposed on other
    /// threads.
    /// </summary>
    public bool HostWorkInFlight => System.Threading.Volatile.Read(ref hostWork_) > 0;

    /// <summary>
    /// Usage is using (HostWork()) { ... }; the counter goes up here and down once when the scope
    /// is disposed.
    /// </summary>
    protected IDisposable HostWork()
    {
        System.Threading.Interlocked.Increment(ref hostWork_);
        return new HostWorkScope(this);
    }

    /// <summary>
    /// Disposal is made idempotent: the Exchange on _done lets only the first Dispose decrement, so
    /// disposing twice cannot drive the counter below the real number of open scopes.
    /// </summary>
    private sealed class HostWorkScope : IDisposable
    {
        private RbfxHostPage _page;
        private int _done;
        public HostWorkScope(RbfxHostPage page) => _page = page;
        public void Dispose()
        {
            if (System.Threading.Interlocked.Exchange(ref _done, 1) == 0)
            {
                System.Threading.Interlocked.Decrement(ref _page.hostWork_);
            }
        }
    }

    /// <summary>
    /// Polls every 30 ms until no host work is open or 30 seconds pass, then returns the
    /// milliseconds waited. It returns 0 when the gate is off or nothing is open.
    /// </summary>
    public async System.Threading.Tasks.Task<long> WaitHostWorkBeforeLeaveAsync(
        string where)
    {
        if (!HostLeaveGateOn || !HostWorkInFlight)
        {
            return 0;
        }
        var sw = Stopwatch.StartNew();
        Console.WriteLine($"[Leave] {GetType().Name}・{where}：3D の作業の途中なので終わるのを待ってから移る");
        while (HostWorkInFlight && sw.Elapsed.TotalSeconds < 30)
        {
            await System.Threading.Tasks.Task.Delay(30);
        }
        Console.WriteLine($"[Leave] {GetType().Name}・{where}：{(HostWorkInFlight ? "30 秒待っても終わらないまま移る" : "終わった")} {sw.ElapsedMilliseconds} ms");
        return sw.ElapsedMilliseconds;
    }

    /// <summary>
    /// Incremented on every engine start and every shutdown, so a value captured earlier differs
    /// after any restart.
    /// </summary>
    internal static int EngineGeneration { get; private set; }

    /// <summary>
    /// The generation is bumped before the call, so it changes even if Shutdown throws; exceptions
    /// are swallowed so teardown paths never fail.
    /// </summary>
    private void ShutdownEngine()
    {
        EngineGeneration++;
        try
        {
            RbfxBridge.Shutdown();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Wraps the native tick. The pre-tick call's errors are ignored, inTick_ is set only for the
    /// duration of Tick (reset even on exception), and a shutdown requested during the tick is done
    /// right after. stopped tells the caller the engine is gone.
    /// </summary>
    private RbfxApiResult TickGuarded(double dt, out bool stopped)
    {
        try
        {
            NorroRia.Platforms.MacCatalyst.ModestyCover.BeforeTick();
        }
        catch (Exception)
        {
        }
        inTick_ = true;
        RbfxApiResult rc;
        try
        {
            rc = RbfxBridge.Tick(dt);
        }
        finally
        {
            inTick_ = false;
        }
        // Read after inTick_ is cleared, so an unload during the tick is always seen here.
        stopped = shutdownPending_;
        if (stopped)
        {
            shutdownPending_ = false;
            ShutdownEngine();
        }
        return rc;
    }

    protected virtual void OnRbfxInitialized()
    {
    }

    // Tick の時間と一コマの間隔を数える仕掛け。
    private readonly List<double> frameStatsTickMs_ = new();
    private readonly List<double> frameStatsDeltaMs_ = new();

    /// <summary>
    /// Starts recording tick durations and frame deltas in OnFrame until EndFrameStats is called;
    /// earlier samples are discarded.
    /// </summary>
    protected void BeginFrameStats()
    {
        frameStatsTickMs_.Clear();
        frameStatsDeltaMs_.Clear();
        frameStatsActive_ = true;
    }

    /// <summary>
    /// Returns count, mean tick, 95th percentile, max tick and mean delta in milliseconds, or all
    /// zeros if no frame was recorded. The percentile is the sorted value at floor(count*0.95),
    /// capped at the last index. With 100 samples that is index 95; with 10 samples it is index 9,
    /// the max.
    /// </summary>
    protected (int count, double avgMs, double p95Ms, double maxMs, double avgDeltaMs) EndFrameStats()
    {
        frameStatsActive_ = false;
        if (frameStatsTickMs_.Count == 0)
        {
            return (0, 0, 0, 0, 0);
        }
        var sorted = new List<double>(frameStatsTickMs_);
        sorted.Sort();
        double sum = 0;
        foreach (var x in sorted)
        {
            sum += x;
        }
        var avg = sum / sorted.Count;
        var idx = (int)Math.Min(sorted.Count - 1, Math.Floor(sorted.Count * 0.95));
        double deltaSum = 0;
        foreach (var x in frameStatsDeltaMs_)
        {
            deltaSum += x;
        }
        var avgDelta = deltaSum / Math.Max(1, frameStatsDeltaMs_.Count);
        return (sorted.Count, avg, sorted[idx], sorted[sorted.Count - 1], avgDelta);
    }

    /// <summary>
    /// Summarizes the recorded ticks without ending recording. Percentiles use the same floor index
    /// as EndFrameStats, and the over-threshold shares count values strictly above 12, 16 and 20
    /// ms.
    /// </summary>
    protected string DescribeTickDistribution()
    {
        if (frameStatsTickMs_.Count == 0)
        {
            return "Tick の分布：無し";
        }
        var s = new List<double>(frameStatsTickMs_);
        s.Sort();
        double P(double q) => s[(int)Math.Min(s.Count - 1, Math.Floor(s.Count * q))];
        double Over(double ms)
        {
            var k = 0;
            foreach (var x in s)
            {
                if (x > ms) k++;
            }
            return 100.0 * k / s.Count;
        }
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        return string.Format(inv, "Tick の分布（{0} フレーム）：50%点 {1:0.00}・75%点 {2:0.00}・90%点 {3:0.00}・95%点 {4:0.00}・99%点 {5:0.00}ms／12ms 超え {6:0.0}%・16ms 超え {7:0.0}%・20ms 超え {8:0.0}%",
            s.Count, P(0.5), P(0.75), P(0.90), P(0.95), P(0.99), Over(12), Over(16), Over(20));
    }

    internal virtual void OnRbfxPointerInput(RbfxPointerEvent e)
    {
    }

    protected virtual void OnRbfxFrame(double dt)
    {
    }

    protected virtual void OnBeforeRbfxTick()
    {
    }

    protected virtual void OnRbfxStatus(string message, bool ok)
    {
    }

    protected virtual (float R, float G, float B, float A) RbfxClearColor => (0.72f, 0.94f, 0.96f, 1f);

    protected virtual float RbfxLightIntensity => 1.2f;

    protected virtual float RbfxLightHeightOffset => 30.0f;

    protected virtual bool RbfxLightOn => true;

    protected virtual (float R, float G, float B) RbfxLightColor => (1.0f, 1.0f, 1.0f);

    /// <summary>
    /// By default the light sits the height offset above the camera. With the camera at (0,0,-3.9)
    /// and offset 30, it is at (0,30,-3.9).
    /// </summary>
    private protected virtual RbfxVector3 RbfxLightPosition(RbfxVector3 cameraPos, RbfxVector3 focusTarget)
        => new RbfxVector3(cameraPos.X, cameraPos.Y + RbfxLightHeightOffset, cameraPos.Z);

    /// <summary>
    /// Reapplies the light's settings at the last camera pose. Use it after a light property
    /// override changes; it does nothing before any camera pose was stored.
    /// </summary>
    protected void RefreshCameraFollowLight()
    {
        if (lastCameraPos_ is { } pos && lastCameraTarget_ is { } target)
        {
            SyncCameraFollowLight(pos, target);
        }
    }

    /// <summary>
    /// Does nothing until a main camera node exists. Otherwise it positions the camera, aims it
    /// with +Y up and moves the follow light to match.
    /// </summary>
    internal void SetCamera(RbfxVector3 position, RbfxVector3 target)
    {
        if (!RbfxSceneUtilities.IsHandleValid(mainCameraNodeHandle_))
        {
            return;
        }
        RbfxBridge.NodeSetPosition(mainCameraNodeHandle_, position);
        RbfxBridge.NodeLookAt(mainCameraNodeHandle_, target, new RbfxVector3(0, 1, 0));
        SyncCameraFollowLight(position, target);
    }

    /// <summary>
    /// モデル全体を画面に入れる距離へカメラを置き直す。
    /// </summary>
    internal void FrameCameraOnStaticModel(ulong staticModelHandle)
    {
        if (!RbfxSceneUtilities.IsHandleValid(mainCameraNodeHandle_))
        {
            return;
        }

        // If the model has no readable mesh positions, a fixed default view at 40° is used
        // instead, and the orbit is left unchanged.
        if (!RbfxSceneUtilities.IsHandleValid(staticModelHandle) ||
            RbfxSceneUtilities.TryGetMeshDataFromStaticModel(staticModelHandle, 0, out var positions, out _, out _, _ => { }) != RbfxApiResult.Ok ||
            positions.Count == 0)
        {
            SetCameraPerspective(40f, 0.01f, 200f);
            SetCamera(new RbfxVector3(0.0f, 0.9f, -3.6f), new RbfxVector3(0.0f, 0.9f, 0.0f));
            return;
        }

        var minX = positions[0].X;
        var minY = positions[0].Y;
        var minZ = positions[0].Z;
        var maxX = minX;
        var maxY = minY;
        var maxZ = minZ;
        // min and max both start at the first point, so a coordinate can never be below min and
        // above max at once; else-if is enough.
        for (var i = 1; i < positions.Count; i++)
        {
            var p = positions[i];
            if (p.X < minX) minX = p.X; else if (p.X > maxX) maxX = p.X;
            if (p.Y < minY) minY = p.Y; else if (p.Y > maxY) maxY = p.Y;
            if (p.Z < minZ) minZ = p.Z; else if (p.Z > maxZ) maxZ = p.Z;
        }

        var center = new RbfxVector3((minX + maxX) * 0.5f, (minY + maxY) * 0.5f, (minZ + maxZ) * 0.5f);
        var ex = maxX - minX;
        var ey = maxY - minY;
        var ez = maxZ - minZ;
        // Radius is half the box diagonal, at least 0.001. A 2×2×1 box gives diagonal 3, radius
        // 1.5, camera distance 3.9, near 0.0075 and far 60.
        var radius = Math.Max(0.001f, 0.5f * (float)Math.Sqrt(ex * ex + ey * ey + ez * ez));
        var distance = radius * 2.6f;

        SetCameraPerspective(40.0f, Math.Max(0.001f, radius * 0.005f), radius * 40.0f);
        // Resets the angles so the view starts from straight in front of the model center.
        orbitCenter_ = center;
        orbitDistance_ = distance;
        orbitAzimuthDeg_ = 0f;
        orbitElevationDeg_ = 0f;
        orbitReady_ = true;
        ApplyOrbit();
    }

    /// <summary>
    /// Distance is kept at least 0.001 and elevation within ±85°, the same limits OrbitCamera uses.
    /// </summary>
    internal void SetOrbitTarget(RbfxVector3 center, float distance, float azimuthDeg = 0f, float elevationDeg = 0f)
    {
        orbitCenter_ = center;
        orbitDistance_ = Math.Max(distance, 0.001f);
        orbitAzimuthDeg_ = azimuthDeg;
        // Staying short of ±90° keeps the view direction from becoming parallel to the +Y up
        // vector SetCamera passes to LookAt.
        orbitElevationDeg_ = Math.Clamp(elevationDeg, -85f, 85f);
        orbitReady_ = true;
        ApplyOrbit();
    }

    internal (float azimuth, float elevation) OrbitAngles => (orbitAzimuthDeg_, orbitElevationDeg_);

    internal float OrbitDistance => orbitDistance_;

    internal RbfxVector3 OrbitCenter => orbitCenter_;

    internal bool OrbitReady => orbitReady_;

    /// <summary>
    /// Ignored until an orbit has been set, so the default distance of 3 is never used on its own.
    /// </summary>
    internal void MoveOrbitTarget(RbfxVector3 center)
    {
        if (!orbitReady_)
        {
            return;
        }
        orbitCenter_ = center;
        ApplyOrbit();
    }

    /// <summary>
    /// Angles are added to the current ones. Zoom multiplies the distance, and a factor of 0 or
    /// less leaves it unchanged. For example, 0.5 halves a distance of 4 to 2, within the range
    /// 0.001 to 1e9.
    /// </summary>
    internal void OrbitCamera(float deltaAzimuthDeg, float deltaElevationDeg, float zoomFactor = 1f)
    {
        if (!orbitReady_)
        {
            return;
        }
        orbitAzimuthDeg_ += deltaAzimuthDeg;
        orbitElevationDeg_ = Math.Clamp(orbitElevationDeg_ + deltaElevationDeg, -85f, 85f);
        if (zoomFactor > 0f)
        {
            orbitDistance_ = Math.Clamp(orbitDistance_ * zoomFactor, 0.001f, 1e9f);
        }
        ApplyOrbit();
    }

    /// <summary>
    /// Spherical to Cartesian around the center. At 0°,0° the camera is at center - Z*distance; at
    /// azimuth 90° it is at center + X*distance; at elevation 30° it rises by distance*sin30 =
    /// distance/2.
    /// </summary>
    private void ApplyOrbit()
    {
        var azRad = orbitAzimuthDeg_ * MathF.PI / 180.0f;
        var elRad = orbitElevationDeg_ * MathF.PI / 180.0f;
        var cosEl = (float)Math.Cos(elRad);
        var camPos = new RbfxVector3(
            orbitCenter_.X + orbitDistance_ * cosEl * (float)Math.Sin(azRad),
            orbitCenter_.Y + orbitDistance_ * (float)Math.Sin(elRad),
            orbitCenter_.Z - orbitDistance_ * cosEl * (float)Math.Cos(azRad)
        );
        SetCamera(camPos, orbitCenter_);
    }

    private void SetCameraPerspective(float fovDeg, float near, float far)
    {
        if (RbfxSceneUtilities.IsHandleValid(mainCameraNodeHandle_))
        {
            RbfxBridge.CameraSetPerspective(mainCameraNodeHandle_, fovDeg, near, far);
        }
    }

    /// <summary>
    /// Queues a single retry 32 ms later. The callback re-checks the state because the page may
    /// have initialized or failed meanwhile, then either starts the frame loop or queues another
    /// retry.
    /// </summary>
    private void ScheduleInitRetry()
    {
        if (initRetryScheduled_ || fatalError_ || initialized_)
        {
            return;
        }

        initRetryScheduled_ = true;
        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(32), () =>
        {
            initRetryScheduled_ = false;
            if (fatalError_ || initialized_)
            {
                return;
            }

            if (TryInitialize())
            {
                ScheduleNextFrame();
            }
            else
            {
                ScheduleInitRetry();
            }
        });
    }

    private long frameStartTimestamp_;

    /// <summary>
    /// Head waits the remainder of the interval measured from the frame's start; AfterTick waits a
    /// full interval after the frame work; Fps30 is like Head with a 33 ms interval.
    /// </summary>
    public enum FramePacingMode { Head, AfterTick, Fps30 }
    public static FramePacingMode FramePacing { get; set; } = FramePacingMode.Head;
    private static TimeSpan FrameInterval => FramePacing == FramePacingMode.Fps30 ? TimeSpan.FromMilliseconds(33) : TimeSpan.FromMilliseconds(16);

    private void ScheduleNextFrame()
    {
        if (frameTickScheduled_ || fatalError_ || !initialized_)
        {
            return;
        }

        frameTickScheduled_ = true;
        // In Head mode, if a frame's work took 10 ms, the next frame waits 16 - 10 = 6 ms. Before
        // the first OnFrame the start stamp is 0, so the remainder is negative and the 1 ms floor
        // applies.
        var undone = FramePacing == FramePacingMode.AfterTick
            ? FrameInterval
            : FrameInterval - Stopwatch.GetElapsedTime(frameStartTimestamp_);
        var wait = undone > TimeSpan.FromMilliseconds(1) ? undone : TimeSpan.FromMilliseconds(1);
        Dispatcher.DispatchDelayed(wait, OnFrame);
    }

    /// <summary>
    /// Returns false, and lets the caller retry, until the surface has a platform UIView with
    /// positive bounds inside a window. It then loads the libraries, calls Init and attaches the
    /// view; if attaching fails, the engine just started is shut down. On success it starts the
    /// clock, readies the camera and places it at a default pose.
    /// </summary>
    private bool TryInitialize()
    {
        if (initialized_ || fatalError_)
        {
            return initialized_;
        }
        // No new init while a tick runs or a deferred shutdown is still due, so a shutdown cannot
        // follow a fresh init.
        if (inTick_ || shutdownPending_)
        {
            return false;
        }

        float scale = 1.0f;
        if (RbfxHostSurface.Handler?.PlatformView is not UIView view)
        {
            return false;
        }

        var bounds = view.Bounds;
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            return false;
        }

        var viewHandle = view.Handle;
        var nativeView = (nint)viewHandle;
        if (nativeView == IntPtr.Zero)
        {
            return false;
        }

        var window = view.Window;
        if (window is null)
        {
            return false;
        }

        scale = (float)(window.Screen?.Scale ?? 1.0f);
        // Size is in points, rounded and at least 1. Bounds of 799.6×450.2 give 800×450; the
        // screen scale is passed separately when attaching.
        var width = (uint)Math.Max(1.0, Math.Round(bounds.Width));
        var height = (uint)Math.Max(1.0, Math.Round(bounds.Height));
        var flags = 0u;

        var init = new RbfxInitParams
        {
            StructSize = (uint)Marshal.SizeOf<RbfxInitParams>(),
            AbiVersion = RbfxBridge.GetAbiVersion(),
            NativeWindow = nativeView,
            Width = width,
            Height = height,
            ClearR = RbfxClearColor.R,
            ClearG = RbfxClearColor.G,
            ClearB = RbfxClearColor.B,
            ClearA = RbfxClearColor.A,
            Flags = flags,
        };

        var mainBundle = NSBundle.MainBundle.BundlePath;
        var resourcesPath = System.IO.Path.Combine(mainBundle, "Contents", "Resources");
        var bridgePath = System.IO.Path.Combine(resourcesPath, "librbfx_maui_bridge.dylib");
        var rbfxPath = System.IO.Path.Combine(resourcesPath, "libUrho3D.dylib");

        // The engine library is opened first with global symbol visibility so it is already loaded
        // when the bridge is loaded; a missing file or failed dlopen is not treated as an error
        // here.
        if (System.IO.File.Exists(rbfxPath))
        {
            _ = DlOpen(rbfxPath, RtldLazy | RtldGlobal);
        }

        // A missing bridge library or a load failure makes this attempt fail, and the retry loop
        // tries again.
        if (System.IO.File.Exists(bridgePath))
        {
            try
            {
                NativeLibrary.Load(bridgePath);
            }
            catch (Exception)
            {
                return false;
            }
        }
        else
        {
            return false;
        }

        var rc = RbfxBridge.Init(ref init);
        if (rc != RbfxApiResult.Ok)
        {
            return false;
        }

        if (!TryAttachExternalView(nativeView, width, height, scale))
        {
            try
            {
                RbfxBridge.Shutdown();
            }
            catch (Exception)
            {
            }
            return false;
        }

        // Set before the camera calls below because the scene helpers run against the now-running
        // engine.
        initialized_ = true;
        EngineGeneration++;
        RbfxBridgeFreshness.CheckOnce();
        StartFrameClock();
        EnsureMainCameraReady();
        SetCamera(new RbfxVector3(0.0f, 1.0f, 4.0f), new RbfxVector3(0.0f, 0.9f, 0.0f));

        // Counts successful inits of this page, including re-inits after unload and load.
        RbfxInitCount++;
        try
        {
            OnRbfxInitialized();
        }
        catch (Exception)
        {
        }
        return true;
    }

    protected int RbfxInitCount { get; private set; }

    protected bool RbfxInitialized => initialized_;

    protected bool RbfxReady => initialized_;
    protected void SyncRenderViewPlacement()
    {
    }

    protected ulong MainCameraNodeHandle => mainCameraNodeHandle_;

    /// <summary>
    /// Only sets the flag; the next OnFrame returns without queuing another, which ends the loop.
    /// </summary>
    internal void PauseFrameLoop()
    {
        frameLoopPaused_ = true;
    }

    /// <summary>
    /// Resetting the frame time makes the first delta after a pause 1/60 s rather than the pause
    /// length.
    /// </summary>
    internal void ResumeFrameLoop()
    {
        if (!frameLoopPaused_)
        {
            return;
        }
        frameLoopPaused_ = false;
        frameTimeInitialized_ = false;
        ScheduleNextFrame();
    }

    internal bool FrameLoopPaused => frameLoopPaused_;

    internal float? CaptureAspect => captureAspect_;

    /// <summary>
    /// Null until the surface has been laid out larger than 1×1; the negated comparisons also
    /// reject NaN.
    /// </summary>
    internal float? DisplayRenderAspect
    {
        get
        {
            var width = RbfxHostSurface.Width;
            var height = RbfxHostSurface.Height;
            if (!(width > 1.0) || !(height > 1.0))
            {
                return null;
            }
            return (float)(width / height);
        }
    }

    /// <summary>
    /// NaN, zero, negative or values of 0.05 and below are stored as null; 0.03 becomes null and
    /// 1.5 is kept.
    /// </summary>
    internal void SetCaptureAspect(float? aspect)
    {
        if (aspect is { } value && (float.IsNaN(value) || value <= 0.05f))
        {
            aspect = null;
        }
        captureAspect_ = aspect;
    }

    /// <summary>
    /// Ticks once outside the frame loop: no pacing, no stats, and BeforeScreenRender runs before
    /// the tick here but after it in OnFrame. Returns InvalidState when there is no running engine
    /// or it is suspended.
    /// </summary>
    internal RbfxApiResult TickOnce(double dt)
    {
        if (fatalError_ || !initialized_ || engineSuspended_)
        {
            return RbfxApiResult.InvalidState;
        }
        try
        {
            BeforeScreenRender();
        }
        catch (Exception)
        {
        }
        var rc = TickGuarded(dt, out _);
        AfterScreenTick();
        return rc;
    }

    protected virtual void AfterScreenTick()
    {
    }

    protected virtual void BeforeScreenRender()
    {
    }

    /// <summary>Writes a preview scene for one catalog asset; a page that previews assets does it.</summary>
    protected virtual Task RenderAssetPreviewAsync(NorroRia.Studio.AssetCatalog.Asset asset, DemoMode? mode = null, IReadOnlyList<string>? arguments = null) => Task.CompletedTask;

    /// <summary>Waits until the engine has ticked the given number of frames; a page that waits for them does it.</summary>
    protected virtual Task WaitForFirstDrawAsync(int frames) => Task.CompletedTask;

    internal bool EngineSuspended => engineSuspended_;

    internal int EngineSuspendCount { get; private set; }

    /// <summary>
    /// Repeated calls with the same value do nothing. Suspending only counts and sets the flag, so
    /// OnFrame stops rescheduling. Resuming restarts the loop with a fresh delta unless it is
    /// paused.
    /// </summary>
    internal void SetEngineSuspended(bool suspended)
    {
        if (engineSuspended_ == suspended)
        {
            return;
        }
        engineSuspended_ = suspended;
        if (suspended)
        {
            EngineSuspendCount++;
            return;
        }
        RefreshAndroidHostSurface("lifecycle-resume");
        if (initialized_ && !fatalError_ && !frameLoopPaused_)
        {
            frameTimeInitialized_ = false;
            ScheduleNextFrame();
        }
    }

    internal void RefreshAndroidHostSurface(string reason)
    {
    }

    internal void HandleAndroidSurfaceDestroyed()
    {
    }

    private void StartFrameClock()
    {
        frameStopwatch_.Reset();
        frameStopwatch_.Start();
        frameTimeInitialized_ = false;
        lastFrameTimestampSec_ = 0.0;
        transientFrameErrorCount_ = 0;
    }

    /// <summary>
    /// Results treated as temporary: the frame loop keeps running and tries again instead of
    /// marking the page fatal.
    /// </summary>
    private static bool IsTransientFrameResult(RbfxApiResult rc) =>
        rc is RbfxApiResult.InvalidState
            or RbfxApiResult.SurfaceNotAttached
            or RbfxApiResult.SurfaceLost
            or RbfxApiResult.Suspended
            or RbfxApiResult.RebindRequired;

    /// <summary>
    /// The first call after a clock reset returns 1/60 s and only records the time. Later gaps are
    /// clamped to 1/240 s to 0.25 s, so a 0.5 s stall counts as 0.25 s and a 1 ms gap as about 4.17
    /// ms.
    /// </summary>
    private double GetFrameDeltaSeconds()
    {
        if (!frameStopwatch_.IsRunning)
        {
            return DefaultDeltaSeconds;
        }

        var elapsedSec = frameStopwatch_.Elapsed.TotalSeconds;
        if (!frameTimeInitialized_)
        {
            frameTimeInitialized_ = true;
            lastFrameTimestampSec_ = elapsedSec;
            return DefaultDeltaSeconds;
        }

        var raw = elapsedSec - lastFrameTimestampSec_;
        lastFrameTimestampSec_ = elapsedSec;
        if (raw <= 0.0)
        {
            return DefaultDeltaSeconds;
        }

        return Math.Clamp(raw, MinDeltaSeconds, MaxDeltaSeconds);
    }

    /// <summary>
    /// One frame: rect sync, pending resize, delta, pre-tick hook, tick, stats, per-frame hooks,
    /// aspect sync, render hooks, then the next frame is queued. Each early return that does not
    /// queue a frame stops the loop until something calls ScheduleNextFrame again.
    /// </summary>
    private void OnFrame()
    {
        // Cleared first so that ScheduleNextFrame at the end, or on the transient path, can queue
        // again.
        frameTickScheduled_ = false;
        // Stamped before any early return; Head pacing subtracts the time spent since here.
        frameStartTimestamp_ = Stopwatch.GetTimestamp();
        if (fatalError_ || !initialized_)
        {
            return;
        }
        if (engineSuspended_)
        {
            return;
        }
        if (frameLoopPaused_)
        {
            return;
        }

        // Runs every frame before the tick so the engine renders into the surface's current window
        // position.
        SyncAppleExternalViewRect("frame");

        // A resize that fails transiently keeps resizePending_ set, so it is tried again next
        // frame. Any other failure marks the page fatal.
        if (resizePending_)
        {
            var rcResize = RbfxBridge.Resize(pendingWidth_, pendingHeight_);
            if (rcResize != RbfxApiResult.Ok)
            {
                if (IsTransientFrameResult(rcResize))
                {
                    ScheduleInitRetry();
                    ScheduleNextFrame();
                }
                else
                {
                    fatalError_ = true;
                }
                return;
            }
            resizePending_ = false;
        }

        var dt = GetFrameDeltaSeconds();

        try
        {
            OnBeforeRbfxTick();
        }
        catch (Exception)
        {
        }

        var tickStart = Stopwatch.GetTimestamp();
        // When the tick ended with a deferred shutdown, the engine is gone: no stats, no hooks, no
        // next frame.
        var rc = TickGuarded(dt, out var tickStopped);
        if (tickStopped)
        {
            return;
        }
        if (frameStatsActive_)
        {
            // Tick time is measured without the earlier steps; delta is stored in milliseconds to
            // match.
            frameStatsTickMs_.Add(Stopwatch.GetElapsedTime(tickStart).TotalMilliseconds);
            frameStatsDeltaMs_.Add(dt * 1000.0);
        }
        // A transient result keeps the loop running; any other error stops it for good until the
        // next load.
        if (rc != RbfxApiResult.Ok)
        {
            if (IsTransientFrameResult(rc))
            {
                ScheduleInitRetry();
                ScheduleNextFrame();
                return;
            }
            fatalError_ = true;
            return;
        }

        transientFrameErrorCount_ = 0;
        TickedFrames++;
        LastTickMs = Stopwatch.GetElapsedTime(tickStart).TotalMilliseconds;

        try
        {
            OnRbfxFrame(dt);
        }
        catch (Exception)
        {
        }

        // Runs after the frame hook so any camera change the subclass made this frame is included.
        SyncCameraAspect();

        try
        {
            BeforeScreenRender();
        }
        catch (Exception)
        {
        }

        try
        {
            AfterScreenTick();
        }
        catch (Exception)
        {
        }

        ScheduleNextFrame();
    }

    internal static long TickedFrames { get; private set; }
    internal static double LastTickMs { get; private set; }
    bool frameStatsActive_;

    internal int CameraAspectResyncCount { get; private set; }

    /// <summary>
    /// When enabled, it compares the camera's viewport aspect with the surface's width/height. A
    /// mismatch above 0.5% re-issues the camera's own perspective values, at most once per frame,
    /// for up to 90 frames after a size or camera change.
    /// </summary>
    private void SyncCameraAspect()
    {
        if (!CameraAspectSyncOn || !RbfxSceneUtilities.IsHandleValid(mainCameraNodeHandle_))
        {
            return;
        }

        var surfaceW = RbfxHostSurface.Width;
        var surfaceH = RbfxHostSurface.Height;
        if (surfaceW <= 1.0 || surfaceH <= 1.0)
        {
            return;
        }

        // A new surface size or camera restarts the 90-frame budget.
        if (surfaceW != cameraAspectSurfaceW_ || surfaceH != cameraAspectSurfaceH_ || cameraAspectCamera_ != mainCameraNodeHandle_)
        {
            cameraAspectSurfaceW_ = surfaceW;
            cameraAspectSurfaceH_ = surfaceH;
            cameraAspectCamera_ = mainCameraNodeHandle_;
            cameraAspectRetry_ = CameraAspectRetryFrames;
        }

        if (RbfxBridge.CameraGetViewportLayoutSnapshot(mainCameraNodeHandle_, out var snapshot) != RbfxApiResult.Ok)
        {
            return;
        }
        if (snapshot.IsOrthographic != 0 || snapshot.Aspect <= 0f || snapshot.FovYDeg <= 0f)
        {
            return;
        }

        var surfaceAspect = (float)(surfaceW / surfaceH);
        // Relative test: a 1600×900 surface is 1.778; a camera aspect of 1.7 is off by 4.4% and is
        // re-applied, while 1.775 is within 0.5% and counts as in sync.
        if (MathF.Abs(snapshot.Aspect / surfaceAspect - 1f) <= CameraAspectTolerance)
        {
            cameraAspectRetry_ = 0;
            cameraAspectLastApplied_ = snapshot.Aspect;
            return;
        }

        // Once the budget is spent, it retries only when the camera's aspect has changed since the
        // last applied value. A mismatch that re-applying cannot fix then no longer causes a call
        // every frame.
        if (cameraAspectRetry_ <= 0 && MathF.Abs(snapshot.Aspect - cameraAspectLastApplied_) <= 0.0001f)
        {
            return;
        }
        if (cameraAspectRetry_ > 0)
        {
            cameraAspectRetry_--;
        }

        if (RbfxBridge.CameraSetPerspective(mainCameraNodeHandle_, snapshot.FovYDeg, snapshot.NearClip, snapshot.FarClip) != RbfxApiResult.Ok)
        {
            return;
        }

        // Reads the aspect back after re-applying; if that read fails, the snapshot value is
        // assumed.
        var applied = RbfxBridge.CameraGetViewportAspect(mainCameraNodeHandle_, out var viewportAspect) == RbfxApiResult.Ok
            ? viewportAspect
            : snapshot.Aspect;
        cameraAspectLastApplied_ = applied;
        // Counts only re-applies that actually changed the viewport aspect.
        if (MathF.Abs(applied - snapshot.Aspect) > 0.0001f)
        {
            CameraAspectResyncCount++;
        }
    }

    /// <summary>
    /// Describes the surface's UIView to the bridge, with width and height at least 1 and the
    /// screen scale. On success, the surface id is stored in attachedSurface_.
    /// </summary>
    private bool TryAttachExternalView(nint nativeWindowHandle, uint width, uint height, float scaleFactor)
    {
        if (nativeWindowHandle == IntPtr.Zero)
        {
            return false;
        }

        var desc = new RbfxExternalViewDesc
        {
            StructSize = (uint)Marshal.SizeOf<RbfxExternalViewDesc>(),
            AbiVersion = RbfxBridge.GetAbiVersion(),
            ViewKind = RbfxNativeViewKind.UiView,
            Flags = 0,
            PrimaryHandle = nativeWindowHandle,
            SecondaryHandle = IntPtr.Zero,
            Width = Math.Max(1u, width),
            Height = Math.Max(1u, height),
            ScaleFactor = scaleFactor,
        };

        return RbfxBridge.AttachExternalView(ref desc, out attachedSurface_) == RbfxApiResult.Ok;
    }

    /// <summary>
    /// Sends the surface's frame, in window coordinates, to the bridge along with the window size
    /// and scale. It returns quietly while the view has no window or no size. Failed sends are
    /// counted and the count is reset on the next success.
    /// </summary>
    private void SyncAppleExternalViewRect(string reason)
    {
        if (RbfxHostSurface.Handler?.PlatformView is not UIView view)
        {
            return;
        }

        var window = view.Window;
        if (window is null)
        {
            return;
        }

        var bounds = view.Bounds;
        if (bounds.Width <= 0 || bounds.Height <= 0)
        {
            return;
        }

        // The surface's bounds are converted from its own space into window space, so x and y give
        // its offset within the window.
        var rectInWindow = view.ConvertRectToView(bounds, window);
        var x = (float)rectInWindow.X;
        var y = (float)rectInWindow.Y;
        var w = (float)rectInWindow.Width;
        var h = (float)rectInWindow.Height;
        var scale = (float)(window.Screen?.Scale ?? 1.0f);
        var windowW = (float)window.Bounds.Width;
        var windowH = (float)window.Bounds.Height;
        if (w <= 0f || h <= 0f)
        {
            return;
        }

        // When scaling is on and a parent content size is known, the rect and window size are
        // mapped to it. With a window 800 wide and parent 1600, sx is 2, so x 100 becomes 200 and
        // w 400 becomes 800.
        var parent = MacViewRectScaleOn ? OverlayWindow.ParentContentBounds : default(OverlayWindow.Rect);
        if (parent.W > 0.0 && parent.H > 0.0 && windowW > 0f && windowH > 0f)
        {
            var sx = (float)(parent.W / windowW);
            var sy = (float)(parent.H / windowH);
            x *= sx;
            w *= sx;
            y *= sy;
            h *= sy;
            windowW = (float)parent.W;
            windowH = (float)parent.H;
        }

        if (RbfxBridge.SetExternalViewRect(x, y, w, h, scale, windowW, windowH) == RbfxApiResult.Ok)
        {
            externalViewRectFailureCount_ = 0;
            return;
        }

        externalViewRectFailureCount_++;
    }

    /// <summary>
    /// Reuses a valid stored handle, then the engine's current main camera, and only then creates a
    /// node and makes it the main camera. A node that cannot be made main is not stored.
    /// </summary>
    private RbfxApiResult EnsureMainCameraReady()
    {
        if (RbfxSceneUtilities.IsHandleValid(mainCameraNodeHandle_))
        {
            return RbfxApiResult.Ok;
        }

        if (RbfxBridge.CameraGetMainNode(out var existing) == RbfxApiResult.Ok && RbfxSceneUtilities.IsHandleValid(existing))
        {
            mainCameraNodeHandle_ = existing;
            return RbfxApiResult.Ok;
        }

        var rcCreate = RbfxBridge.CreateCameraNode("ManagedMainCamera", out var cameraNode);
        if (rcCreate != RbfxApiResult.Ok || !RbfxSceneUtilities.IsHandleValid(cameraNode))
        {
            return rcCreate;
        }

        var rcMain = RbfxBridge.SetMainCamera(cameraNode);
        if (rcMain != RbfxApiResult.Ok)
        {
            return rcMain;
        }

        mainCameraNodeHandle_ = cameraNode;
        return RbfxApiResult.Ok;
    }

    /// <summary>
    /// Creates the follow light once: a node with an attached point light without shadows. If
    /// attaching the light fails, the new node is destroyed so no empty node is left behind.
    /// </summary>
    private RbfxApiResult EnsureCameraFollowLightReady()
    {
        if (RbfxSceneUtilities.IsHandleValid(mainCameraLightNodeHandle_) && RbfxSceneUtilities.IsHandleValid(mainCameraLightHandle_))
        {
            return RbfxApiResult.Ok;
        }

        var rcNode = RbfxBridge.CreateNode("ManagedCameraFollowLight", out var lightNode);
        if (rcNode != RbfxApiResult.Ok || !RbfxSceneUtilities.IsHandleValid(lightNode))
        {
            return rcNode;
        }

        var rcLight = RbfxBridge.NodeAttachLight(lightNode, out var light);
        if (rcLight != RbfxApiResult.Ok || !RbfxSceneUtilities.IsHandleValid(light))
        {
            RbfxBridge.DestroyNode(lightNode);
            return rcLight;
        }

        // Initial values only; SyncCameraFollowLight sets range, intensity and color again on
        // every camera move.
        RbfxBridge.LightSetType(light, RbfxLightType.Point);
        RbfxBridge.LightSetColor(light, new RbfxVector3(1.0f, 1.0f, 1.0f));
        RbfxBridge.LightSetIntensity(light, RbfxLightIntensity);
        RbfxBridge.LightSetRange(light, 200.0f);
        RbfxBridge.LightSetCastShadows(light, false);
        mainCameraLightNodeHandle_ = lightNode;
        mainCameraLightHandle_ = light;
        return RbfxApiResult.Ok;
    }

    /// <summary>
    /// Stores the pose for RefreshCameraFollowLight and enables or disables the light node. When
    /// the light is on, it places the light, points it at the target and sets the range to at least
    /// 2.5 times its distance from the target.
    /// </summary>
    private void SyncCameraFollowLight(RbfxVector3 cameraPos, RbfxVector3 focusTarget)
    {
        if (EnsureCameraFollowLightReady() != RbfxApiResult.Ok)
        {
            return;
        }
        if (!RbfxSceneUtilities.IsHandleValid(mainCameraLightNodeHandle_))
        {
            return;
        }

        // Stored only once the light exists, so RefreshCameraFollowLight has nothing to do until
        // then.
        lastCameraPos_ = cameraPos;
        lastCameraTarget_ = focusTarget;
        var lightOn = RbfxLightOn;
        RbfxBridge.NodeSetEnabled(mainCameraLightNodeHandle_, lightOn ? 1 : 0);
        if (!lightOn)
        {
            return;
        }

        var lightPos = RbfxLightPosition(cameraPos, focusTarget);
        var dx = lightPos.X - focusTarget.X;
        var dy = lightPos.Y - focusTarget.Y;
        var dz = lightPos.Z - focusTarget.Z;
        var distance = MathF.Sqrt(dx * dx + dy * dy + dz * dz);
        // A light 30.25 from the target needs 75.6, so the 200 minimum applies; a light 100 away
        // gets 250.
        RbfxBridge.LightSetRange(mainCameraLightHandle_, MathF.Max(200.0f, distance * 2.5f));
        RbfxBridge.LightSetIntensity(mainCameraLightHandle_, RbfxLightIntensity);
        var (r, g, b) = RbfxLightColor;
        RbfxBridge.LightSetColor(mainCameraLightHandle_, new RbfxVector3(r, g, b));
        RbfxBridge.NodeSetPosition(mainCameraLightNodeHandle_, lightPos);
        RbfxBridge.NodeLookAt(mainCameraLightNodeHandle_, focusTarget, new RbfxVector3(0, 1, 0));
    }

    /// <summary>
    /// 3D の窓を見せる・隠す。隠している間はコマを回さず、また見せれば回し直す。
    /// </summary>
    internal void Set3DShown(bool shown)
    {
        // Pausing before hiding means no frame runs against the hidden surface; resuming only
        // after both views are shown again means the first frame sees them visible.
        if (!shown)
        {
            PauseFrameLoop();
        }
        RbfxHostSurface.IsVisible = shown;
        NorroRia.Platforms.MacCatalyst.OverlayWindow.SetShown(shown);
        if (shown)
        {
            ResumeFrameLoop();
        }
    }

    internal bool EngineSuspendedNow => engineSuspended_;
}
