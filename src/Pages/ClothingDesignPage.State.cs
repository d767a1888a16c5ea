/*
 * State of the clothing design page: the controls that BuildUi and InitializeComponent create, the
 * loaded body and garment, the running cloth simulation and its convergence counters, the fabric
 * tab's rows and the self-check switches. Handles are native rbfx handles stored as ulong values,
 * where 0 means none. Cloth positions are engine-space RbfxVector3 buffers indexed by physics
 * particle; the original mesh arrays keep the garment as it was before stepping.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Dispatching;
using NorroRia.Pattern;
using NorroRia.Rbfx;
using NorroRia.Ui;
using RbfxMauiHost.Native;

namespace NorroRia.Pages;

public partial class ClothingDesignPage : RbfxHostPage, IChromePage
{
    // 画面の部品（InitializeComponent と BuildUi が作る）
    Grid RootGrid;
    GraphicsView PatternGraphicsView;
    BoxView Body3DSurface;
    Label StatusLabel;
    Label ConvergenceStatusLabel;
    Label BodyNameLabel;
    Entry BodyHeightEntry;
    Button GeneratePatternButton;
    Button UpdatePreviewButton;
    Button DrapeGarmentButton;
    Button SaveDrapeStateButton;

    Button _saveButton;
    Button _frontButton;
    Button _stopButton;
    Label _notice;
    Label _progress;
    Label _keepNote;
    Label _whoLine;
    Label _sizeNote;
    Grid _viewBar;
    Grid _tabBar;
    Grid _panel;
    ScrollView _tabScroll;
    Image? _patternImage;
    Switch _showBody;
    Switch _showCloth;
    VerticalStackLayout _sizeRows;
    CardRow _garmentCards;
    ChipRow _presetChips;
    IDispatcherTimer? _progressTimer;

    // 布の欄
    CardRow _fabMaterialCards;
    CardRow _fabPatternCards;
    ChipRow _fabTargetChips;
    ChipRow _fabMirrorChips;
    ChipRow _fabAngleChips;
    ChipRow _fabImageModeChips;
    SwatchRow _fabColor1;
    SwatchRow _fabColor2;
    SwatchRow _fabColor3;
    Label _fabTargetLine;
    Label _fabScaleValue;
    Label _fabAngleValue;
    Label _fabOffsetLine;
    Label _fabOnePointLine;
    Button _fabMoveButton;
    View _fabOnePointBox;
    string? _fabThumbColor;
    bool _moveOnePoint;
    bool _fabricChecker;
    bool _fabricPending;
    CancellationTokenSource? _fabricCts;
    int _fabricRepaints;
    int _fabricSerial;
    double _lastFabricMs;

    // 選んだ人・体・服
    ActorTarget? _target;
    int _garmentIndex;
    int _selectedBodyIndex;
    BodyMeshLoader.BodyPattern? _loadedBodyPattern;
    float? _loadedTargetHeightCm;
    ulong _bodyNodeHandle;
    ulong _bodyStaticModelHandle;
    BasicTorsoFile? _extractedTorso;
    Dictionary<string, double[]>? _extractedBaseEmpties;
    CanonicalTorsoRuntime? _runtimeCanonicalTorso;
    ModestyCover? _modesty;
    ClothPanelRender[]? _modestyPanels;
    int _modestyTick;
    (bool, bool) _modestyLast;

    // 画面の状態
    bool? _wide;
    string? _viewMode;
    bool _prepared;
    bool _preparing;
    int _prepareGen;
    long _prepareStart;
    bool _dirty;
    bool _stale3d;
    bool _quietParams;
    string? _presetName;
    CancellationTokenSource? _regenCts;
    float _frameDistance;
    bool _frontSidesTinted;
    bool _divisionPointsVisible;
    bool _clearanceSectionsVisible;
    int _patternCount;
    int _garmentPicks;
    double _lastPatternMs;
    long _lastGarmentMs;
    string? _lastSavedVariantDir;

    // 型紙の絵とテクスチャ
    int _patternImageGen;
    byte[]? _patternImageBytes;
    PatternParams? _patternTextureParams;
    string? _patternTextureBodyId;
    PatternParams? _cachedPanelUvParams;
    CachedPanelUv[]? _cachedPanelUvs;
    BuiltPanels? _lastBuiltPanels;

    // 布の動き
    ulong _clothSim;
    /// <summary>
    /// StartDrapeAsync fills this with its own copy of the start pose, one entry per physics
    /// particle.
    /// </summary>
    RbfxVector3[]? _clothParticleBuffer;
    /// <summary>
    /// Set to a separate copy of the same start pose, so it still holds that pose if the particle
    /// buffer is changed.
    /// </summary>
    RbfxVector3[]? _clothOriginalVertices;
    /// <summary>
    /// Holds the same triangle arrays as _drapeGarmentTriangles: the oriented triangles when their
    /// count matches, otherwise the plain ones.
    /// </summary>
    int[][]? _clothOriginalTriangles;
    ClothPanelRender[]? _clothPanels;
    AppliquePatchRender[]? _appliquePatches;
    GuidePanelRender[]? _poloGuidePanels;
    Vec3[]? _appliqueSourceScratch;
    /// <summary>
    /// Maps a physics particle index to its sector panel. It is rebuilt on every drape and skips
    /// negative indices.
    /// </summary>
    Dictionary<int, PanelId>? _sectorPanelByPhysicsIndex;
    CachedPanelUv[]? _drapePanelUvs;
    /// <summary>
    /// Raw pattern UVs per panel, before any texture-range scaling.
    /// </summary>
    Dictionary<PanelId, (double[] U, double[] V)>? _drapeRenderUvs;
    /// <summary>
    /// Front lap width in centimetres. It is 0 when the drape had no T-shirt pattern params.
    /// </summary>
    double _drapeLapCm;
    (int, int)? _skirtGrid;
    (double, double)? _skirtRingAxisM;
    /// <summary>
    /// StartDrapeAsync sets this to true only for a simulating drape.
    /// </summary>
    bool _clothStepping;
    /// <summary>
    /// StartDrapeAsync sets this when the recipe has no "torso" module or the drape is a dress
    /// second stage, and gives _clothStrictConvergence the same value.
    /// </summary>
    bool _clothHangsFree;
    bool _clothStrictConvergence;
    bool _drapeStoppedByUser;
    double _clothSimulatedSeconds;
    int _clothStepCount;
    double _clothStepMsTotal;
    /// <summary>
    /// Kept only when the drape was built for the "dress" recipe; any other recipe sets it back to
    /// null.
    /// </summary>
    WeldedGarment? _dressStage1Garment;
    /// <summary>
    /// StartDrapeAsync consumes this and clears it, so a second stage is draped once.
    /// </summary>
    DressStage2? _dressStage2Pending;
    bool _dressStage2Active;

    // 重ね着
    (Vec3[], int[][], int[], PanelId[], string)? _innerLayer;
    bool _innerLayerWasConverged;
    bool _wearOverInnerLayer;
    bool _keepCurrentAsHeldLayer;

    // 収束の判定
    bool _isClothConverged;
    int _convergenceSampleCounter;
    int _convergenceTotalSamples;
    int _convergenceStableSamples;
    int _convergencePlateauSamples;
    float _convergencePeakDisplacementCm;
    float _convergenceDispHistorySum;
    float _convergenceStrainHistorySum;
    RbfxVector3[]? _convergencePreviousPositions;
    RbfxVector3[][]? _convergenceHistory;
    int _convergenceHistoryWrite;
    int _convergenceHistoryFilled;

    const int ConvergenceMaxSamples = 450;
    const int ConvergenceHangingMinSamples = 120;
    const int ConvergenceHangingMaxSamples = 900;
    const float ConvergenceHangingNoProgressCm = 0.05f;
    const float ConvergenceMaxStrainThreshold = 1.5f;
    const float ConvergenceMaxOverStrainRatio = 0.02f;
    const double ConvergenceStrictMaxWallClockSeconds = 90.0;
    const int WorstStrainLogIntervalSamples = 50;
    const float ClearanceSectionCylinderRadiusCm = 0.3f;
    const double NominalInverseSubstepDt = 480.0;

    // 柄の行の「自分の画像」のカードと、保存した画像のカードの頭
    internal const string UserImageCard = NorroRia.Pattern.Fabric.FabricCatalog.ImagePattern;
    internal const string UserImagePrefix = "up:";

    // 確かめ
    internal static string? NameForCheck;
    /// <summary>
    /// Static, so these switches and the counters below are shared by every instance of the page.
    /// </summary>
    internal static bool SkipPromptsForCheck;
    static int _fok, _fng, _fclip;
    static int _uok, _ung;
}
