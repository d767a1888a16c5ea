/*
 * The page's fixed numbers, ids and switches, and the static hand-over state other pages read and
 * write: the pending start request and link, the completion sources a waiting check receives the
 * outcome through, and the name a check gives a tailored actor. Each number is named for its main
 * use; where one serves several places its value fits all of them.
 */
using System.Globalization;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace NorroRia.Pages;

public partial class DemoPage
{
    // ---- 頁の外から渡される頼み ----
    internal static string? PendingStart;
    /// <summary>
    /// Like the fields around it, this is static, so a value stored here is shared by every
    /// DemoPage instance and stays until something overwrites or clears it.
    /// </summary>
    internal static long PendingStartTick;
    internal static string? PendingTry;
    internal static NorroRia.Presentation.PresLink.Parsed? PendingLink;
    /// <summary>
    /// A TaskCompletionSource completes only once: SetResult on one already completed throws and
    /// TrySetResult returns false, so each new wait needs a fresh instance assigned here.
    /// </summary>
    internal static TaskCompletionSource<string>? StudioStarted;
    internal static TaskCompletionSource<string>? TailorStarted;
    internal static TaskCompletionSource<string>? SampleStarted;
    internal static TaskCompletionSource<string>? LearnStarted;
    internal static string? TailorNameForCheck;
    /// <summary>ホームで選んだ作品を、1 回だけ明かりの見本つきで開く</summary>
    internal static string? OpenLightOnce;
    /// <summary>化粧の頁から戻ったときに開く品の板</summary>
    internal static string? OpenItemPanelOnReturn;
    /// <summary>点検が見ている品の板（いま開いている品の板）</summary>
    internal static string? ItemPanelForCheck => Instance?._itemPanelFor;

    // ---- 書式 ----
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// All three culture fields hold CultureInfo.InvariantCulture, so whichever one formats or
    /// parses a number, the decimal point is '.' whatever the machine locale.
    /// </summary>
    private static readonly CultureInfo SlidesInv = CultureInfo.InvariantCulture;
    private static readonly CultureInfo VideoInv = CultureInfo.InvariantCulture;

    // ---- 記録の頭 ----
    private const string LS = "[LiveSlides] ";
    /// <summary>
    /// Each log prefix ends in a space, so text appended directly after the bracketed tag stays
    /// separated from it.
    /// </summary>
    private const string LU = "[LiveUi] ";
    private const string LVD = "[LiveVideo] ";
    private const string L3 = "[L3] ";
    private const string ArM = "[AR] ";

    // ---- 場面・品の id ----
    internal const string DefaultSceneId = "demo_narrated";
    /// <summary>
    /// Only this id and TailorSceneId are internal in this group, so other classes in the assembly
    /// can read just these two scene ids.
    /// </summary>
    internal const string TailorSceneId = "tailor";
    private const string LiveSlidesSceneId = "live_slides";
    private const string NudityScenePrefix = "nudity_";
    private const string PickNone = "none";
    private const string PickScene = "scene";
    private const string GlassesItemId = "glasses";
    private const string OsScene = "os_scene";
    private const string OsSetId = "os_set";
    private const string OsTreeId = "os_tree";
    private const string ProbeSetId = "probe_set";
    private const string ProbeTreeId = "probe_tree";
    private const string MdScene = "md_scene";
    private const string MdSetId = "md_set";
    private const string LashesItemId = "lashes_natural";

    // ---- 並び ----
    /// <summary>固定のタブ（ジャンルがタブを決めないとき全部）</summary>
    private static readonly string[] AllTabs = ["look", "set", "camera", "move", "voice", "song", "share"];
    /// <summary>仕立てのタブ</summary>
    private static readonly string[] TailorTabs = ["a_face", "a_makeup", "a_hair", "a_wear", "a_body"];
    /// <summary>歌い手の枠の印</summary>
    private static readonly string[] SingerMarks = ["A", "B", "C", "D", "E"];
    /// <summary>体の ID と表示名の鍵</summary>
    private static readonly Dictionary<string, string> BodyNames = new(StringComparer.Ordinal)
    {
        ["h165_slender"] = "Pick_BodyFemaleSlender",
        ["h165_skinny"] = "Pick_BodyFemaleSkinny",
        ["h165_muscular"] = "Pick_BodyFemaleMuscular",
        ["h184_slender"] = "Pick_BodyMaleSlender",
        ["h184_skinny"] = "Pick_BodyMaleSkinny",
    };
    /// <summary>かつらのファイル名（拡張子なし）と表示名の鍵</summary>
    private static readonly Dictionary<string, string> WigNames = new(StringComparer.Ordinal)
    {
        ["wig_chin_bob_thick_fringe_headlocal"] = "Pick_WigChinBob",
        ["wig_long_wave_fringe_headlocal"] = "Pick_WigLongWave",
        ["wig_medium_layered_seethrough_headlocal"] = "Pick_WigMedium",
        ["wig_twin_tails_headlocal"] = "Pick_WigTwinTails",
        ["wig_medium_loose_wave_headlocal"] = "Pick_WigMediumLooseWave",
        ["wig_long_headlocal"] = "Pick_WigLongStraight",
        ["wig_low_ponytail_headlocal"] = "Pick_WigLowPonytail",
        ["wig_soft_mash_short_headlocal"] = "Pick_WigSoftMash",
    };
    /// <summary>書き出しの長さの選び（秒）</summary>
    private static readonly double[] ExportLengthChoices = [15, 30, 60];
    /// <summary>台詞の時刻をずらす一押し（秒）</summary>
    private static readonly double[] LineTimingSteps = [-0.5, -0.1, 0.1, 0.5];
    /// <summary>開いたときの知らせに出てはいけない、数えの言葉</summary>
    private static readonly string[] CountWords = ["count", "件数", "個数"];
    /// <summary>体ごとの、休みの姿勢の骨の位置（体の節から）</summary>
    private static readonly Dictionary<string, SortedDictionary<string, System.Numerics.Vector3>> RestPointsSeen = new(StringComparer.Ordinal);
    /// <summary>場面のファイルを書く形：字下げし、日本語はそのまま</summary>
    private static readonly JsonSerializerOptions SceneWriteOptions = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    /// <summary>
    /// The header names 17 comma-separated columns, so a row that lines up with it carries 17
    /// values in this order.
    /// </summary>
    private const string CameraTraceHeader = "i,wall,dt,t,cut_at,actor,view,follow,x,y,z,look_x,look_y,look_z,distance,azimuth_deg,elevation_deg";

    // ---- 数 ----
    /// <summary>1 m の cm</summary>
    private const float Cm = 100f;
    /// <summary>
    /// Multiplied by Cm this gives 25, since 0.25 × 100 = 25.
    /// </summary>
    private const float PlaceStepM = 0.25f;
    private const double ReachChunkMs = 15;
    private const double WaitLeadSeconds = 0.2;
    private const double LiveSlidesFaceDeg = 10;
    private const double PopupBottomAllowance = 30;
    private const int LoadFramesMaxImages = 512;
    private const int LoadFramesTail = 40;
    private const double OcclusionSampleStepS = 0.5;
    private const int StreamMaxFill = 30;
    private const int EdgeWatchFrames = 10;
    private const double TailorSpinSeconds = 8;
    /// <summary>
    /// At 48000 per second, half a second holds 24000 samples and one second holds 48000.
    /// </summary>
    private const int RecordSampleRate = 48000;
    private const float PlanTapSlopPt = 12f;
    private const float PlanCopyShiftWallM = 0.5f;
    private const double FloorMb = 300;
    /// <summary>
    /// At 16 ms per tick there are 1000 / 16 = 62.5 ticks in a second.
    /// </summary>
    private const int VideoTickMs = 16;
    /// <summary>
    /// Two seconds is 2000 ms, four times ShotWaitMs.
    /// </summary>
    private const double StartTimeoutSeconds = 2;
    private const int ShotWaitMs = 500;
    /// <summary>胴の太さの半分（背骨の線から手までこれより近ければ通っている）</summary>
    private const float PierceTorsoRadiusM = 0.12f;
    private const double OpHeightMin = 160;
    private const double SideColumnWidth = 320;
    private const double RailWidth = 64;
    private const double LiveNetGone = 1.0;
    private const float FullPlateBehindM = 1.0f;
    private const double EditWindowPadSeconds = 0.5;
    /// <summary>
    /// At 6 characters per second, a 30-character line takes 30 / 6 = 5 seconds.
    /// </summary>
    private const int CharsPerSecondSlow = 6;
    private const float ArScaleMin = 0.5f;
    private const string ArScalePrefKey = "ar_scale";
    private const double MobileLandscapeMin = 0.8;
    private const float ScreenBezelM = 0.02f;
    private const float GroupHalfWidthM = 0.35f;
    private const float FaceHalfWidthM = 0.12f;
    /// <summary>
    /// Being a half, the full span is twice this value, 0.6 seconds.
    /// </summary>
    private const double DipHalfSeconds = 0.3;

    // ---- 切り替え ----
    private const bool LeaveGateOn = true;
    /// <summary>
    /// Every switch here is a const, so changing one means rebuilding. A branch on a false const
    /// has a constant condition and its body never runs.
    /// </summary>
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
    /// <summary>
    /// Both repeat counts are 0, so a loop bounded by either one runs no iterations.
    /// </summary>
    private const int RigidRepeat = 0;
    private const int CamRepeat = 0;
}
