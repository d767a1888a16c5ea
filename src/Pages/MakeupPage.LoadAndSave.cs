/*
 * Drives a makeup page that loads a posed 3D body, finds its face geometry, and saves named makeup
 * settings. When the 3D host reports it is ready, stale node handles are cleared and actor
 * preparation starts. LoadBodyAsync replaces the previous body, fits ears and hair and frames the
 * camera, and it re-checks that the 3D host is still running after every wait. SaveAsync writes
 * _setting together with the stroke buffers, reloads the stored result, and then either rebuilds
 * the body or recomposes the face. BeforeBackAsync uses the _dirty flag to ask whether unsaved
 * changes should be saved or dropped.
 */
using System.Diagnostics;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;
using RbfxMauiHost.Native;
using NorroRia.Localization;
using NorroRia.Rbfx;
using NorroRia.Storage;
using NorroRia.Ui;

namespace NorroRia.Pages;

/// <summary>メイクの頁。3D の顔に化粧を付けて保存する。</summary>
public partial class MakeupPage
{
    private bool _hairOn = true;
    private readonly object _pushLock = new();

    internal string WigPushNoteForCheck { get; private set; } = "";

    private readonly SurfaceTouch _touch = new();

    /// <summary>筆の太さ（cm）。</summary>
    private float _brushRadiusCm = 0.8f;

    /// <summary>筆の取り消し履歴（層 ID と筆の蓄え）。</summary>
    private readonly List<(string Layer, byte[] Data)> _strokeUndo = [];
    private LightLook _light = LightLook.Default;
    private string _tabBeforeLight = "pick";
    /// <summary>
    /// Each tab pairs an id with a label function and a builder for its view; views and buttons are
    /// kept by the same id in the two dictionaries below.
    /// </summary>
    private readonly List<(string Id, Func<string> Label, Func<View> Build)> _tabs = [];
    private readonly Dictionary<string, View> _tabViews = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Button> _tabButtons = new(StringComparer.Ordinal);
    /// <summary>
    /// Actions that copy the current state back into each built panel; tab builders add to this
    /// list.
    /// </summary>
    private readonly List<Action> _refreshers = [];
    private string _tab = "pick";
    private TaskCompletionSource<bool> _targetReady = new();
    private string _displayName = "";
    private readonly List<ulong> _earNodes = [];
    /// <summary>
    /// -1 means no face geometry has been found on the current body.
    /// </summary>
    private int _faceGeometryIndex = -1;
    private List<FaceDataStore.FaceData> _faces = [];
    private FaceShapeReplacer.DepthAdjust _adjust = new(0, 0, 0, 0, 0, 0, 0, 0, null, 0);
    private List<MakeupSettingStore.SettingEntry> _settings = [];
    private MakeupSetting _setting = MakeupSetting.CreateDefault("ナチュラル");
    private bool _useAlbedo = true;
    private bool _useFaceShape = true;
    private int _depthIndex = 1;
    private string _loadedFaceShape = "固定";
    private List<string> _morphNames = [];
    /// <summary>
    /// Pixel buffers for stroke layers, keyed by layer id with ordinal comparison; these are saved
    /// alongside the setting.
    /// </summary>
    private readonly Dictionary<string, byte[]> _strokes = new(StringComparer.Ordinal);

    /// <summary>
    /// The face geometry is identified by having a vertex count equal to this number of triangle
    /// corners.
    /// </summary>
    private static int FaceCornerCount => FaceMeshTopology.TriangleIndices.Length;

    protected override BoxView RbfxHostSurface => Body3DSurface;

    protected override (float, float, float, float) RbfxClearColor => (0.24f, 0.25f, 0.28f, 1f);

    public MakeupPage()
    {
        // Faces are listed before the UI is built, so the panels start with a valid face index.
        InitializeComponent();
        ReloadFaces(null);
        SurfaceSnap.Attach(Body3DSurface, "メイクの頁", m => Console.WriteLine(m));
        BuildUi();
    }

    /// <summary>顔リストを読み直す。<paramref name="selectFaceId"/> の顔を選ぶ。</summary>
    private void ReloadFaces(string? selectFaceId)
    {
        _faces = FaceDataStore.List();
        int want = selectFaceId is null ? -1 : _faces.FindIndex(f => f.FaceId == selectFaceId);
        // A missing or unknown id keeps the current index clamped into range; for example, index 5
        // with 3 faces becomes 2, and an empty list gives 0.
        _faceIndex = want >= 0 ? want : Math.Clamp(_faceIndex, 0, Math.Max(0, _faces.Count - 1));
    }

    private void LoadDepthFromFace(FaceDataStore.FaceData face)
    {
        float depth = FaceDataStore.LoadDepthScale(face);
        // Picks the DepthScales entry nearest the stored depth; MinBy returns the first of equally
        // near values, and IndexOf then finds that entry's position.
        _depthIndex = Array.IndexOf(DepthScales, DepthScales.MinBy(d => Math.Abs(d - depth)));
        _adjust = FaceDataStore.LoadDepthAdjust(face) ?? new FaceShapeReplacer.DepthAdjust(0, 0, 0, 0, 0, 0, 0, 0, null, 0);
    }

    protected override void OnRbfxInitialized()
    {
        // Handles and cached face data from any earlier 3D session are zeroed before preparation
        // starts again, so nothing later acts on them.
        _bodyNodeHandle = 0;
        _bodyAnimatedModelHandle = 0;
        _headBoneNodeHandle = 0;
        ForgetHairNodes();
        _faceGeometryIndex = -1;
        _faceVertices = null;
        SetStatus("3D初期化完了。", true);
        PrepareAsync();
    }

    private void SetStatus(string message, bool ok)
    {
        Console.WriteLine($"[MakeupPage] {(ok ? "" : "NG: ")}{message}");
    }

    /// <summary>人体を読み込んで 3D に置き、顔のジオメトリを探す。<paramref name="seedOverridePath"/> があればその頭型で組む。</summary>
    private async Task<bool> LoadBodyAsync(string? seedOverridePath)
    {
        using var _ = HostWork();
        if (!RbfxInitialized)
        {
            SetStatus("3Dがまだ初期化されていない。", false);
            return false;
        }
        var pattern = BodyMeshLoader.Patterns[_bodyIndex];
        // The mesh conversion writes its output under the app data folder's imports/rbfxseed
        // directory.
        string work = Path.Combine(FileSystem.AppDataDirectory, "imports", "rbfxseed");
        await BodyAssetInstaller.EnsureInstalledAsync(pattern.BodyId);
        // 耳のモデルを用意しておく。
        await EarAttacher.EnsureModelsAsync(_ => { });

        SetStatus($"人体メッシュ変換中: {pattern.MeshName}…", true);
        if (!BodyMeshLoader.TryPrepareMdl(seedOverridePath ?? pattern.JsonPath, null, work,
            out string mdlPath, out string resultMessage, false, false))
        {
            SetStatus($"人体読込失敗: {resultMessage}", false);
            return false;
        }
        // 見せない所を覆う計画を先に求める。
        if (ModestyCover.CoverEnabled)
        {
            // The cover plan runs on a worker thread because it is computed from the seed file
            // before any node exists.
            await Task.Run(() => ModestyCover.PlanForSeed(pattern.JsonPath, Console.WriteLine));
        }
        // 待つあいだに 3D が止まったら、読み込まない。
        if (!RbfxInitialized)
        {
            return false;
        }
        // 覆いを外してから、前の人体を消す。
        _modesty?.Destroy(restoreRoot: false);
        _modesty = null;
        // The old body node is destroyed only if its handle is still valid, and the head bone
        // handle is dropped with it.
        if (RbfxSceneUtilities.IsHandleValid(_bodyNodeHandle))
        {
            RbfxBridge.DestroyNode(_bodyNodeHandle);
            _bodyNodeHandle = 0;
            _headBoneNodeHandle = 0;
        }
        ForgetHairNodes();
        _faceGeometryIndex = -1;
        _loadedFaceShape = "固定";
        // Checked again here because the awaits above can outlast the 3D host.
        if (!RbfxInitialized)
        {
            return false;
        }

        // 骨の付いた人体を作る。
        if (!WigAttacher.TryCreateAnimatedBodyNode("MakeupBodyNode", mdlPath, out _bodyNodeHandle, out _bodyAnimatedModelHandle, _ => { }))
        {
            SetStatus("人体読込失敗: AnimatedModel を作れなかった。", false);
            return false;
        }
        _modesty = ModestyCover.ForPage("メイク", _bodyNodeHandle, _bodyAnimatedModelHandle, pattern.JsonPath, Console.WriteLine);
        // 古い変換結果を消す。
        BodyMeshLoader.DeleteOlderConversions(mdlPath, "_colored_");
        // The head bone handle stays as found; the camera, hair and rest pose below depend on it.
        WigAttacher.TryFindNodeByName(_bodyNodeHandle, "Head", out _headBoneNodeHandle, 12);
        _loadedSeedPath = seedOverridePath ?? pattern.JsonPath;

        // 頭の骨の静止姿勢を覚えておく。
        _wigHeadRest = SkinnedPose.TryNodeRelativeMatrix(_bodyNodeHandle, "Head", out var restOfHead) ? restOfHead : null;
        // 顔のジオメトリをタグに頼らず頂点数から拾う。
        int[] counts = GeometryVertexCounts();
        // Matching is by count alone, so a body with no geometry of exactly FaceCornerCount
        // vertices gets -1 and a failure status, but the body is still shown.
        _faceGeometryIndex = Array.IndexOf(counts, FaceCornerCount);
        string countText = string.Join(", ", counts.Select((c, i) => $"#{i}={c}"));
        if (_faceGeometryIndex < 0)
        {
            SetStatus($"人体表示: {pattern.MeshName}／顔のジオメトリが見つからない"
                      + $"（頂点数 {countText}、顔は {FaceCornerCount} のはず）。", false);
        }
        else
        {
            SetStatus($"人体表示: {pattern.MeshName}／顔=ジオメトリ#{_faceGeometryIndex}（頂点数 {countText}）。"
                      + "「顔にUVテスト画像」で UV を確かめる。", true);
        }

        // 耳を頭幅に合わせて付ける。色は肌から取る。
        _earNodes.Clear();
        // Ears are scaled by the seed's measured head width and coloured from skin sampled from
        // the override seed when one is given.
        float seedHeadWidthScale = WigAttacher.HeadWidthScale(BodyMeshLoader.TryMeasureHeadWidthCm(pattern.JsonPath, "Head"));
        EarAttacher.TryAttach(_bodyNodeHandle, EarUnitsPerMeter, seedHeadWidthScale,
            EarAttacher.SampleSkinColors(seedOverridePath ?? pattern.JsonPath, seedHeadWidthScale, _ => { }),
            MakeupTextures.WorkDirectory(), _earNodes, _ => { }, EarAttacher.ReadEarShiftCm(seedOverridePath ?? pattern.JsonPath, null), null,
            EarAttacher.ReadFit(seedOverridePath ?? pattern.JsonPath, _ => { }));

        await AttachHairAsync();
        RebuildExpressionSliders();
        FrameCameraOnHead();
        // True only when the face geometry was found; ears, hair, expressions and camera are set
        // up either way.
        return _faceGeometryIndex >= 0;
    }

    /// <summary>いまのメイクを保存する。新しく保存するときは名前を聞く。</summary>
    internal async Task<bool> SaveAsync(bool asNew)
    {
        // Saving is refused while the actor is being prepared or body work is in progress.
        if (_preparing || _bodyBusy > 0)
        {
            Notice(Str.Common_BusySwitching);
            return false;
        }
        // A sample or a setting without an id can only be saved as new, and asking for a new save
        // also turns an existing one into a copy.
        bool newOne = asNew || _isSample || string.IsNullOrEmpty(_setting.SettingId);
        string name = _isSample ? _displayName : _setting.Name;
        if (newOne)
        {
            string suggested = _isSample || asNew ? Str.Makeup_CopyName(name) : name;
            string? entered = NameForCheck
                ?? await Dialogs.PromptAsync(this, Str.Makeup_SaveTitle, Str.Makeup_SaveMessage, Str.Makeup_Save, Str.Tailor_Cancel, null, 24, null, suggested);
            // An empty or blank name cancels the save and returns false.
            if (string.IsNullOrWhiteSpace(entered))
            {
                return false;
            }
            name = entered.Trim();
        }
        var sw = Stopwatch.StartNew();
        try
        {
            // An empty SettingId asks the store to create a new entry; otherwise the entry with
            // this id is overwritten.
            var toSave = _setting with { Name = name, SettingId = newOne ? "" : _setting.SettingId };
            var entry = MakeupSettingStore.Save(toSave, _strokes);
            // The stored setting is loaded back so _setting carries the id and data the store
            // assigned.
            _setting = MakeupSettingStore.Load(entry);
            _isSample = false;
            _dirty = false;
            _displayName = _setting.Name;
            _savedForTailor = entry.SettingId;
            UpdateTitle();
            RefreshPanels();
            Notice(Str.Makeup_Saving);
            // A changed body tone key means the body has to be rebuilt; otherwise only the face is
            // composed again.
            bool body = _prepared && BodyToneKey(_setting) != _bodyToneKey;
            if (_prepared)
            {
                if (body)
                {
                    await RebuildBodyAsync(true);
                }
                else
                {
                    await ComposeAndApplyAsync(false, CancellationToken.None);
                }
            }
            Notice(Str.Makeup_Saved(name));
            Console.WriteLine($"[MakeupPage] OK 保存した {entry.SettingId}「{name}」（{(newOne ? "新しく" : "上書き")}・体を{(body ? "作り直した" : "そのまま")}）{sw.Elapsed.TotalSeconds:0.0} 秒 → {entry.DirectoryPath}");
            return true;
        }
        catch (Exception ex)
        {
            Notice(Str.Makeup_SaveFailed(ex.Message));
            Console.WriteLine($"[MakeupPage] NG 保存できない：{ex}");
            return false;
        }
    }

    /// <summary>戻る前に、保存していない変更があれば保存するか捨てるかを聞く。</summary>
    public async Task<bool> BeforeBackAsync()
    {
        // Returns true to let the page close; with no unsaved changes, or when prompts are skipped
        // for checks, it closes at once.
        if (!_dirty || SkipPromptsForCheck)
        {
            return true;
        }
        string? choice = await Dialogs.ActionSheetAsync(this, Str.Tailor_UnsavedTitle, Str.Tailor_Cancel, Str.Tailor_DiscardAndBack, new[] { Str.Tailor_SaveAndBack });
        if (choice == Str.Tailor_SaveAndBack)
        {
            return await SaveAsync(false);
        }
        // Cancelling or dismissing the sheet matches neither option, so the page stays.
        return choice == Str.Tailor_DiscardAndBack;
    }
}
