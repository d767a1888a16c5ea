/*
 * Shared state between the native lifecycle and the 3D host page. One page is attached at a time
 * through a weak reference, the surface size and readiness are recorded, and suspend requests are
 * forwarded to the current page. While KeepRendering is set, a suspend is only counted and
 * remembered in HiddenWhileKept, and clearing KeepRendering replays that suspend.
 */
namespace NorroRia;

using NorroRia.Rbfx;

/// <summary>ネーティブ境界で共有する、3D 描画ページとそのサーフェスの状態。</summary>
internal static class HostRuntimeState
{
    private static readonly object Gate = new();
    /// <summary>
    /// Weak so a closed page can be collected without Detach; Current returns null once it is gone.
    /// </summary>
    private static System.WeakReference<RbfxHostPage>? currentPage_;
    private static bool keepRendering_;

    /// <summary>サーフェスが確保済みで描画可能な状態か</summary>
    internal static bool SurfaceReady { get; private set; }
    internal static uint SurfaceWidth { get; private set; }
    internal static uint SurfaceHeight { get; private set; }

    internal static void Attach(RbfxHostPage page)
    {
        lock (Gate)
        {
            currentPage_ = new System.WeakReference<RbfxHostPage>(page);
        }
    }

    internal static void Detach(RbfxHostPage page)
    {
        lock (Gate)
        {
            // Only the attached page may clear itself, so a late Detach from an old page leaves a
            // newer Attach in place.
            if (currentPage_ != null && currentPage_.TryGetTarget(out var p) && ReferenceEquals(p, page))
            {
                currentPage_ = null;
            }
        }
    }

    private static RbfxHostPage? Current()
    {
        lock (Gate) return currentPage_ is { } w && w.TryGetTarget(out var p) ? p : null;
    }

    internal static void ReportSurface(bool ready, int width, int height)
    {
        SurfaceReady = ready;
        // Negative sizes clamp to 0 before the unsigned cast, so width -1 becomes 0 rather than
        // 4294967295.
        SurfaceWidth = (uint)System.Math.Max(0, width);
        SurfaceHeight = (uint)System.Math.Max(0, height);
    }

    internal static void SetEngineSuspended(bool suspended)
    {
        // 配信を走らせている間は、裏に回っても描画を止めない。
        HiddenWhileKept = suspended && KeepRendering;
        if (HiddenWhileKept)
        {
            HiddenWhileKeptCount++;
            System.Console.WriteLine("[Lifecycle] 配信中なので 3D の描画は止めない");
            return;
        }

        // SuspendCount counts only transitions into the suspended state, so repeated suspend calls
        // add one.
        if (suspended && !EngineSuspended) SuspendCount++;
        EngineSuspended = suspended;
        Current()?.SetEngineSuspended(suspended);
    }

    /// <summary>
    /// 配信を走らせている間は裏に回っても描画を止めない。
    /// 外した時に裏に回ったままなら、そこで描画を止める。
    /// </summary>
    internal static bool KeepRendering
    {
        get => keepRendering_;
        set
        {
            keepRendering_ = value;
            // For example, streaming ends while the app is in the background: HiddenWhileKept is
            // cleared first, then SetEngineSuspended(true) really suspends because KeepRendering
            // is now false.
            if (!value && HiddenWhileKept)
            {
                HiddenWhileKept = false;
                SetEngineSuspended(true);
            }
        }
    }

    internal static bool HiddenWhileKept { get; private set; }
    internal static int HiddenWhileKeptCount { get; private set; }
    internal static bool EngineSuspended { get; private set; }
    internal static int SuspendCount { get; private set; }

    /// <summary>
    /// 画面へ戻った時に、現在のページへサーフェスの作り直しを要求します。
    /// </summary>
    internal static void RefreshAndroidHostSurface(string reason)
        => Current()?.RefreshAndroidHostSurface(reason);

    /// <summary>
    /// ホスト（OS）がサーフェスを破棄した通知を、状態と現在のページへ伝えます。
    /// </summary>
    internal static void HandleAndroidSurfaceDestroyed()
    {
        SurfaceReady = false;
        Current()?.HandleAndroidSurfaceDestroyed();
    }
}
