/*
 * The page's fixed numbers, ids and switches, and the static hand-over state other pages read and
 * write: the pending start request and link, the completion sources a waiting check receives the
 * outcome through, and the name a check gives a tailored actor. Each number is named for its main
 * use; where one serves several places its value fits all of them.
 */
using System.Globalization;

namespace NorroRia.Pages;

public partial class DemoPage
{
    // ---- 頁の外から渡される頼み ----
    internal static string? PendingStart;
    internal static long PendingStartTick;
    internal static string? PendingTry;
    internal static NorroRia.Presentation.PresLink.Parsed? PendingLink;
    internal static TaskCompletionSource<string>? StudioStarted;
    internal static TaskCompletionSource<string>? TailorStarted;
    internal static TaskCompletionSource<string>? SampleStarted;
    internal static TaskCompletionSource<string>? LearnStarted;
    internal static string? TailorNameForCheck;

    // ---- 書式 ----
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly CultureInfo SlidesInv = CultureInfo.InvariantCulture;
    private static readonly CultureInfo VideoInv = CultureInfo.InvariantCulture;

    // ---- 記録の頭 ----
    private const string LS = "[LiveSlides] ";
    private const string LU = "[LiveUi] ";
    private const string LVD = "[LiveVideo] ";
    private const string L3 = "[L3] ";
    private const string ArM = "[AR] ";

    // ---- 場面・品の id ----
    internal const string DefaultSceneId = "demo_narrated";
    internal const string TailorSceneId = "tailor";
    private const string LiveSlidesSceneId = "live_slides";
    private const string NudityScenePrefix = "nudity_";
    private const string PickNone = "none";
    private const string PickScene = "scene";
    private const string GlassesItemId = "glasses";
    private const string LashesItemId = "lashes";

    // ---- 数 ----
    /// <summary>1 m の cm</summary>
    private const float Cm = 100f;
    private const float PlaceStepM = 0.25f;
    private const double ReachChunkMs = 15;
    private const double WaitLeadSeconds = 0.2;
    private const double LiveSlidesFaceDeg = 10;
    private const double PopupBottomAllowance = 30;
    private const int LoadFramesMaxImages = 512;
    private const int LoadFramesTail = 40;
    private const double OcclusionSampleStepS = 0.5;
    private const int StreamMaxFill = 32;
    private const int EdgeWatchFrames = 10;
    private const double TailorSpinSeconds = 8;
    private const int RecordSampleRate = 48000;
    private const float PlanTapSlopPt = 12f;
    private const float PlanCopyShiftWallM = 0.5f;
    private const double FloorMb = 300;
    private const int VideoTickMs = 16;
    private const double StartTimeoutSeconds = 2;
    private const int ShotWaitMs = 500;
    private const double OpHeightMin = 160;
    private const double SideColumnWidth = 320;
    private const double RailWidth = 64;
    private const double LiveNetGone = 1.0;
    private const float FullPlateBehindM = 1.0f;
    private const double EditWindowPadSeconds = 0.5;
    private const int CharsPerSecondSlow = 6;
    private const float ArScaleMin = 0.5f;
    private const string ArScalePrefKey = "ar_scale";
    private const double MobileLandscapeMin = 0.8;
    private const float ScreenBezelM = 0.02f;
    private const float GroupHalfWidthM = 0.35f;
    private const float FaceHalfWidthM = 0.12f;
    private const double DipHalfSeconds = 0.3;

    // ---- 切り替え ----
    private const bool LeaveGateOn = true;
    private const bool ReinitGateOn = true;
    private const bool LeaveBakeStopOn = true;
    private const bool UiViewRefitOn = true;
    private const bool VideoHideAtStart = false;
    private const bool BlockingMoves = false;
    private const bool SeatLowerSceneWide = false;
    private const bool EdgeFitVertical = false;
    private const bool EdgeFitInverse = false;
    private const bool MouthProbeOn = false;
    private const bool SyncProbeOn = false;
    private const bool MotionLogOn = false;
    private const bool CameraTraceOn = false;
    private const bool SkirtGapWhy = false;
    private const bool SkirtGapCloth = false;
    private const int RigidRepeat = 0;
    private const int CamRepeat = 0;
}
