/*
 * State of the page's second half: the live replay check (_l1*), the live preview box (_lp*), the
 * remote board and live slides, the YouTube stream run (_stream*), the scenes panel and
 * presentation packs, the crowd and frame timings, the lip log, the light garment plans and the
 * log prefixes those parts write under. Only members that the second half alone uses are here.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Numerics;
using NorroRia.Bake;
using NorroRia.Motion;
using NorroRia.Motion.Live;
using NorroRia.Rbfx;
using NorroRia.Storage;
using NorroRia.Ui;
using NorroRia.LiveStream;
using NorroRia.Motion.VideoFit;
using static NorroRia.Bake.LightGarments;

namespace NorroRia.Pages;

public partial class DemoPage
{
    // ログの頭
    private const string LST = "[LiveStream] ";
    /// <summary>
    /// Each prefix ends in a space, so the text of a log message can follow it directly.
    /// </summary>
    private const string LB = "[LiveBoard] ";
    private const string L2 = "[LiveL2] ";

    // ---- 録画を流して当てる確かめ（L1）----
    private LiveRecording? _l1Rec;
    private LiveOptions? _l1Opt;
    private LiveSolver? _l1;
    private Motion.VideoFit.VideoFitPipeline.Assets? _l1Assets;
    private int _l1Next;
    private int _l1Calib;
    private int _l1Lost;
    private bool _l1Realtime;
    private bool _l1Export;
    private StreamWriter? _l1DeltasOut;
    private readonly List<double> _l1StepMs = new();
    private readonly List<double> _l1PoseMs = new();
    /// <summary>
    /// Each row holds a time, two doubles named Bulge and Del, an index and a LiveMeasures value.
    /// The list is readonly, so its reference never changes, but rows can still be added or
    /// cleared.
    /// </summary>
    private readonly List<(double T, double Bulge, double Del, int Idx, ApplyFit.LiveMeasures M)> _l1Meas = new();

    // ---- 写し（受けた姿勢の小窓）----
    private LivePreviewPlace? _lpPlace;
    private bool _lpClosed;
    private double _lpAspect;
    private Microsoft.Maui.Graphics.Size _lpBox;
    private double _prepBand;

    // ---- 板とライブのスライド ----
    private BoardTrack? _lb;
    /// <summary>
    /// These start as empty strings and an empty array rather than null, so they can be read before
    /// anything is assigned.
    /// </summary>
    private string _liveSlideThumbs = "";
    private string _liveSlideDeck = "";
    private string[] _liveSlideNotes = Array.Empty<string>();

    // ---- 配信 ----
    private bool _streamHidActor;
    private bool _streamEnding;
    private bool _streamStopping;
    private bool _streamCapture;
    /// <summary>
    /// Both start as NaN rather than 0. Any ordered comparison with NaN is false, so a comparison
    /// such as t &gt;= _streamEndAt stays false until a real time is stored.
    /// </summary>
    private double _streamEndAt = double.NaN;
    private double _streamStopPressedAt = double.NaN;
    private double _streamStartedWall;
    private string _streamOutDir = "";
    private long _streamLastSlot = -1;
    private int _streamSlotGaps;
    private int _streamSlotMissing;
    private int _streamReadFails;
    private int _streamFrames;
    private int _streamFilled;
    private readonly List<string> _streamFrameRows = new();
    private readonly List<double> _streamReadMs = new();
    /// <summary>
    /// Null until a source is created. Its Task completes once, when a result is set, and awaiting
    /// it suspends until then.
    /// </summary>
    private TaskCompletionSource<bool>? _streamConfirmTcs;

    // ---- 場面の一覧と発表の束 ----
    private List<SceneArchive.Entry> _scenesEntries = new();
    private (string? Said, string? Problem, string Where) _scenesMsg = (null, null, "scene");
    private Entry? _scenesNameEntry;
    private int _scenesLimit = 20;
    private bool _presSplitActors;
    private string? _presFallback;
    private string? _presUrlText;
    private Entry? _presUrlEntry;
    /// <summary>
    /// A nullable tuple, so the text, image and file are present or absent together.
    /// </summary>
    private (string Text, ImageSource Image, string File)? _presQr;
    private string? _presDiagText;
    private bool _awaitingOverlayLink;

    // ---- 群衆とフレームの時間 ----
    private readonly List<double> _liveGarmentMs = new();
    private readonly List<double> _liveGarmentWriteMs = new();
    private readonly List<float> _liveSwayDeg = new();
    private readonly List<double> _crowdLiveMs = new();
    private readonly List<double> _crowdWriteMs = new();
    private readonly List<(double ApproxMs, double ShellMs)> _onFrameMs = new();
    /// <summary>
    /// CrowdSectionSample is the record struct declared just below. Because it is a value type,
    /// each sample is stored inline in the list rather than as a separate object.
    /// </summary>
    private readonly List<CrowdSectionSample> _crowdSectionMs = new();
    private readonly List<(double ComputeMs, double MainMs, double WallMs)> _crowdShellMs = new();
    private readonly List<(double[] MsArray, int FirstThread)> _crowdPerActorMs = new();

    /// <summary>2 人目以降の 1 フレームの内訳（ms）。</summary>
    private readonly record struct CrowdSectionSample(double SumMs, double PoseMs, double CrafterMs,
        double GarmentMs, double ShellInGarmentMs, double ShadowMs);

    // ---- 口の記録 ----
    private bool _logLips;
    private readonly List<(double Play, double Audio, double T, double Mouth, bool Lit)> _lipLog = new();
    private readonly List<float[]> _lipLogOthers = new();

    // ---- 衣服の計画と焼き ----
    private readonly Dictionary<string, (LivePlan Plan, bool[] Hidden)> _planCache = new();
    private BodyPoses? _lastPoses;
    private BodyPoses? _lastSamples;
    private bool _keepPoses;
    private double _lastBakeSeconds;
    /// <summary>
    /// NaN here, unlike 0, keeps an unset value apart from a real timing of zero.
    /// </summary>
    private double _lastSkinMsPerFrame = double.NaN;
    private List<GarmentBaker.Garment>? _lastPrepared;
    private BodyMesh? _lastBakerBody;
    private string? _lastBodyKey;

    // ---- 写しの窓（続き）----
    private readonly LivePreviewDrawable _lpDraw = new();
    private bool _lpHooked;
    private double _lpInvalidatedAt;
    private double _l1Wall0;
    private double _popupLeft;

    /// <summary>写しの置き場：操作の領域／右下の角／横／浮かせた窓。</summary>
    private enum LivePreviewPlace { Op, Corner, Side, Popup }

    // ---- 配信（続き）----
    /// <summary>配信の画面：始まる前の札／演者／終わりの札。</summary>
    private enum StreamScreen { Soon, Actor, End }
    /// <summary>
    /// With no initializer, this field holds the enum's zero value, which is its first member,
    /// Soon.
    /// </summary>
    private StreamScreen _streamScreen;
    /// <summary>
    /// Nullable, so null stays distinct from every FramePacingMode value.
    /// </summary>
    private FramePacingMode? _streamPacingBefore;
    private (byte[] rgba, int w, int h)? _streamSoonImg;
    private (byte[] rgba, int w, int h)? _streamThanksImg;
    private string? _streamVoiceShown;
    private double _streamUiAt;
    private CancellationTokenSource? _streamTopCts;
    private int _streamCleaning;
    private bool _liveSendStarting;

    // ---- 仕立てと小物 ----
    private string _hatPart = "all";
    private bool _tailorRenaming;
    /// <summary>
    /// Each CardRow maps to one CancellationTokenSource and the Task paired with it, so a row's
    /// entry can be found, cancelled and awaited through that row.
    /// </summary>
    private readonly Dictionary<CardRow, (CancellationTokenSource, Task)> _fabricFills = new();
    private Border? _itemPanel;
    private string? _itemPanelFor;
    private readonly List<(string Path, string Label)> _compareShots = new();
    private Label? _compareCount;
    private Label? _faceVisitNote;
    private float? _frameAspectOverrideValue;
    /// <summary>
    /// These two are internal rather than private, so other types in the same assembly can set
    /// them.
    /// </summary>
    internal bool _testKeepClothHidden;
    internal bool _testAbortBakeOnce;

    // ---- 手の確かめ ----
    private (int, int) _lastCount;
    /// <summary>
    /// new Vector3(float.NaN) sets all three components to NaN. Any difference or distance taken
    /// from such a vector is also NaN, so nothing derived from it can pass for a real position.
    /// </summary>
    private (Vector3, Vector3) _handSnap = (new Vector3(float.NaN), new Vector3(float.NaN));
    /// <summary>一人分の手：中指の先（左・右, cm）と同じ名前のノードの数（左・右）</summary>
    private sealed record HandNow(Vector3 Left, Vector3 Right, int NodesLeft, int NodesRight);

    // ---- 平面図 ----
    private string _planAddTag = "all";
    private readonly Dictionary<string, StageSet.PropPlacement> _planPlaced = new();
    /// <summary>
    /// Values are nullable, so TryGetValue can return true with a null pair. That result is
    /// distinct from a key that was never added.
    /// </summary>
    private readonly Dictionary<string, (Vector3, Vector3)?> _glbBoundsCache = new();
    private Button? _planNoneButton;
    private Button? _planAllButton;
    private int _planTicksWhileShown;
    private int _planTicksStartedWhileShown;
    private bool _planShownAtTickStart;
    private readonly List<double> _planShowMs = new();
    private readonly List<double> _planHideMs = new();

    // ---- 読み込みと群衆 ----
    private string _loadStage = "";
    /// <summary>
    /// ConcurrentDictionary allows reads and updates from several threads at once without an
    /// outside lock.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> _loadExpect = new();
    /// <summary>
    /// ConditionalWeakTable does not keep its SceneAssembler keys alive. Once an assembler is
    /// collected, its list of names goes with it, and no other assembler can see that entry.
    /// </summary>
    private readonly System.Runtime.CompilerServices.ConditionalWeakTable<SceneAssembler, IReadOnlyList<string>> _garmentsWorn = new();
    private int _loadShotN;
    private int _framesInit;
    private int _crowdInit;
    private bool _oldEngineScene;
    private bool _opsProbe;
    private double _uiAccum;
    private readonly List<double> _shadowUpdateMs = new();
    /// <summary>
    /// Starts as the default record with Frames 0, so the first With call seeds every min and max
    /// from that one sample. For example, x 0.5 followed by x -0.2 gives Frames 2, MinX -0.2 and
    /// MaxX 0.5.
    /// </summary>
    private ShadowTrack _shadowTrack;

    /// <summary>再生中の足元の影：コマ数、中心の動いた範囲、濃さの最小と最大。</summary>
    private readonly record struct ShadowTrack(int Frames, float MinX, float MaxX, float MinZ, float MaxZ, float MinOpacity, float MaxOpacity)
    {
        // The shadow is (centre x, centre z, half u, half v, opacity), as SceneAssembler gives it.
        public ShadowTrack With((float, float, float, float, float) s) => Frames == 0
            ? new(1, s.Item1, s.Item1, s.Item2, s.Item2, s.Item5, s.Item5)
            : new(Frames + 1, MathF.Min(MinX, s.Item1), MathF.Max(MaxX, s.Item1), MathF.Min(MinZ, s.Item2), MathF.Max(MaxZ, s.Item2),
                MathF.Min(MinOpacity, s.Item5), MathF.Max(MaxOpacity, s.Item5));
    }

    // ---- カメラが場面を追う ----
    private bool _followClampLogged;
    /// <summary>
    /// Both start as NaN, which compares unequal to every float, including itself, so no first
    /// value can ever equal them.
    /// </summary>
    private float _occlusionLogged = float.NaN;
    private float _occlusionLoggedEl = float.NaN;
    private float _lastFollowDAz;
    private float _lastFollowDEl;
    private float _lastAppliedAspect;

    // ---- 場面の一覧（続き）と発表 ----
    private bool _scenePlaying;
    private bool _presSetsActive;
    private CancellationTokenSource? _presCts;
    private string? _blkPlanLog;
    private List<Blocking.UprightClip>? _blkUprights;

    // ---- 同期の確かめ ----
    private bool _syncWasRunning;
    /// <summary>
    /// A Queue keeps first-in, first-out order, so Dequeue returns the oldest time stored.
    /// </summary>
    private readonly Queue<double> _syncShots = new();

    // ---- 歌い手を選ぶ窓・書き出しの長さ・左の列の移し ----
    private CommunityToolkit.Maui.Views.Popup? _singerPopup;
    private Button? _singerMake;
    /// <summary>
    /// Nullable, so null stays distinct from any length, including zero.
    /// </summary>
    private double? _exportLengthOverride;
    /// <summary>
    /// Keyed by View, so each view has at most one entry. Add throws for a view that is already
    /// present, while the indexer overwrites its entry.
    /// </summary>
    private readonly Dictionary<View, (Layout, int)> _studioMoved = new();
    private LiveFrame? _lpLastFrame;
    private string? _streamLastState;

    // 発表の代わりの演者（選べる見本の id）
    private static readonly string[] _presFallbackChoices = NorroRia.Presentation.PresActor.Starters.Select(s => s.Id).ToArray();

    // ---- 外の確かめが待つ口（TierCheck・AssetHubPage から）----
    internal static TaskCompletionSource<string>? FaceVisitStarted;
    /// <summary>
    /// Static, so one value is shared by every DemoPage instance. A TaskCompletionSource completes
    /// at most once, and later attempts to set a result do not change it.
    /// </summary>
    internal static TaskCompletionSource<string>? SetBuildStarted;
    /// <summary>マイセットの名前を聞かずに使う名前（確かめの間だけ）。</summary>
    internal static string? MySetNameForCheck;

    // ---- カメラの追い（遮りの表と固定の確かめ）----
    private float[]? _occlusionProfile;
    private OcclusionSamples? _occlusionSamples;
    /// <summary>
    /// A start, an end and two flags, held as one nullable tuple so that the whole interval can be
    /// absent.
    /// </summary>
    private (float Start, float End, bool StartFree, bool EndFree)? _occlusionInterval;
    private SceneCamera.Pose? _fixedCamera;
    private List<(double T, SceneCamera.Pose Pose)>? _cameraLog;
    /// <summary>
    /// AssetStillForCheckAsync saves this value, sets it to true for one still, then restores it in
    /// a finally block. Whether it was null, false or true, the earlier value comes back even if
    /// the capture throws.
    /// </summary>
    private bool? _assetStillNoSpin;
}
