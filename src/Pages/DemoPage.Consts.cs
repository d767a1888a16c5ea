/*
 * Fixed values of the page's second half: scene ids the checks write and open, preference keys
 * of the stream and presentation panels, the hat list, the chair-back clearances tried for held
 * poses, and the diagnostic switches the checks read from the environment once at start.
 */
namespace NorroRia.Pages;

public partial class DemoPage
{
    // ---- 場面 id ----
    private const string SetBuildSceneId = "set_build";
    private const string PlanDoorScene = "plan_door_check";
    private const string PlanDoorOpenScene = "plan_door_check_open";
    private const string FirstTwelveSceneForCheck = "first12_check";
    private const string AssetPreviewSceneId = "asset_preview";

    // ---- 覚えておく設定の鍵 ----
    private const string StreamMicPref = "stream_mic";
    private const string StreamVoicePref = "live_voice";
    private const string PresOptsSplitKey = "pres_split_actors";
    private const string PresOptsFallbackKey = "pres_fallback";

    /// <summary>場面の一覧で zip の欄に出す知らせの置き場。</summary>
    private const string ScenesMsgZip = "zip";

    /// <summary>板の縮図の長辺（px）。</summary>
    private const int ThumbLong = 320;

    /// <summary>平面図で写しを置く横のずれ（m）。ドアの開きと重みの閾にも同じ値を使う。</summary>
    private const float PlanCopyShiftM = 0.3f;

    // 帽子（小物のカードと形の板に並ぶ順）
    private static readonly string[] HatIds = ["cap", "knit_beanie", "bucket_hat"];

    // ---- 座った姿勢の焼き ----
    private const string HeldVersion = "held-1";
    private const int HeldHoldFrames = 30;
    /// <summary>背もたれとの隙間の候補（cm）。先頭から試す。</summary>
    private static readonly float[] HeldBackClearCandidates = [1.0f, 1.5f, 2.0f, 3.0f];

    private const string L1CalibGuide = "ライブ L-1 校正中：まっすぐ立って腕を下ろしてください";

#if DEBUG
    private const bool IsReleaseBuild = false;
#else
    private const bool IsReleaseBuild = true;
#endif

    // ---- 確かめの切り替え（環境変数、起動時に一度読む）----
    private static bool EnvOn(string name) => Environment.GetEnvironmentVariable(name) == "1";
    private static readonly bool SkinDiag = EnvOn("ATOI_SKIN_DIAG");
    private static readonly bool SkinDiagWhy = EnvOn("ATOI_SKIN_DIAG_WHY");
    private static readonly bool SkirtGapOn = EnvOn("ATOI_SKIRT_GAP");
    private static readonly bool PuffAllActors = EnvOn("ATOI_PUFF_ALL");
    private static readonly bool JhTrace = EnvOn("ATOI_JH_TRACE");
    private static readonly bool CrowdParallel = Environment.GetEnvironmentVariable("ATOI_CROWD_PARALLEL") != "0";
    private static readonly bool CrowdOverlapWrite = Environment.GetEnvironmentVariable("ATOI_CROWD_OVERLAP") != "0";
    private static readonly bool OcclusionPerFrame = EnvOn("ATOI_OCCLUSION_PER_FRAME");
    private static readonly bool SyncNoLod = EnvOn("ATOI_SYNC_NO_LOD");
    private static readonly int SyncSlowMs = int.TryParse(Environment.GetEnvironmentVariable("ATOI_SYNC_SLOW_MS"), out var slow) ? slow : 0;
    private static readonly string? LoadShotsDir = Environment.GetEnvironmentVariable("ATOI_LOAD_SHOTS");
    private static readonly float? CameraFixedScale = float.TryParse(Environment.GetEnvironmentVariable("ATOI_CAMERA_FIXED"),
        System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var fix) ? fix : null;

    // 衣服と帽子の色（先頭の none は色を外す。見本は生地のカタログの色を、名前は画面の言葉で）
    private static readonly (string Id, Func<string> Name, string? Hex)[] GarmentSwatches =
    [
        ("none", () => NorroRia.Localization.Str.Tailor_ColorDefault, null),
        .. NorroRia.Pattern.Fabric.FabricCatalog.Swatches
            .Select(s => (s.Id, (Func<string>)(() => NorroRia.Localization.Str.Get(s.LabelKey)), (string?)s.Hex)),
    ];

    // 帽子の柄（先頭は無地。柄は生地のカタログの柄と素材を使い、デニムとニットは無地の布目）
    private static readonly (string Id, Func<string> Name, string Family, string Pat)[] HatPatterns =
    [
        ("solid", () => NorroRia.Localization.Str.Fabric_PatSolid, "cotton", "solid"),
        ("check", () => NorroRia.Localization.Str.Item_PatCheck, "cotton", "gingham"),
        ("stripe", () => NorroRia.Localization.Str.Item_PatStripe, "knit", "stripe_narrow"),
        ("denim", () => NorroRia.Localization.Str.Item_PatDenim, "denim", "solid"),
        ("knit", () => NorroRia.Localization.Str.Item_PatKnit, "knit", "solid"),
    ];

    // 平面図の部屋の幅・奥行きと窓の下端の高さの選べる値（m）
    private static readonly float[] RoomWidths = [3f, 4f, 5f, 6f, 8f];
    private static readonly float[] RoomDepths = [3f, 4f, 5f, 6f];
    private static readonly float[] WindowSills = [0.3f, 0.6f, 0.9f, 1.2f];

    // 場面の写しを比べるための書き方（字下げあり、日本語はそのまま）
    private static readonly System.Text.Json.JsonSerializerOptions SnapshotJson = new()
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    // ライブの演者の既定の見た目（受けた姿勢の骨組みに合わせた体）
    private const string LiveDefaultAppearanceJson = """{ "body": "h165_muscular" }""";

    /// <summary>同期の確かめで画を撮るのは、主の人の休みからの離れ（cm）がこれに届いてから。</summary>
    private static readonly double SyncShotStep = double.TryParse(Environment.GetEnvironmentVariable("ATOI_SYNC_SHOT_CM"),
        System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var shotCm) ? shotCm : 1.0;

    // 眼鏡の合わせの確かめで付ける表情（名前と、口と笑顔の重み）
    private static readonly (string Tag, Dictionary<string, float> Expr)[] FitExprs =
    [
        ("neutral", new()),
        ("smile", new() { ["smile"] = 1f }),
        ("mouth", new() { ["mouthOpen"] = 1f }),
        ("smile_mouth", new() { ["smile"] = 1f, ["mouthOpen"] = 0.6f }),
    ];
}
