/*
 * Drives a hair-fitting view over a skinned body. The page loads a body model, finds its Head bone
 * and parents wig and bangs models under it, then turns the bone and nudges the wig so fit and
 * follow-through can be checked. The handles for the body, head bone, wig, bangs and their
 * materials are shared fields, and LoadBody must run before any wig can be attached. The Head rest
 * rotation is read once per body, and every head turn and wig offset is built on it. Colour and
 * sheen reach the wig material through WigAttacher, and only delta-HSV textures take a colour. An
 * environment-driven autorun loads a body, attaches each wig in turn, and either saves screenshots
 * from set camera views or records frame statistics.
 */
using System.Diagnostics;
using System.Globalization;
using NorroRia.Localization;
using NorroRia.Rbfx;
using NorroRia.Storage;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using RbfxMauiHost.Native;

namespace NorroRia.Pages;

/// <summary>
/// カツラ・髪色の確認ページ。
///
/// 人体を AnimatedModel にして Head ボーンへカツラを子ノードとして載せ、
/// 首振りでカツラが追従するかを見る。髪色はカツラ材質の色パラメータで変える。
/// </summary>
[XamlCompilation(XamlCompilationOptions.Compile)]
public partial class HairSetPage : RbfxHostPage
{
    /// <summary>人体（mdl＝Model ルート）のノード</summary>
    private ulong _bodyNodeHandle;

    /// <summary>
    /// AnimatedModel component of the body node; geometry count, vertex bounds and the face
    /// geometry are all read through it.
    /// </summary>
    private ulong _bodyAnimatedModelHandle;

    /// <summary>体の覆い（ページごと）</summary>
    private NorroRia.Rbfx.ModestyCover? _modesty;

    /// <summary>Head ボーンのノード。</summary>
    private ulong _headBoneNodeHandle;

    /// <summary>装着したカツラの StaticModel ノード</summary>
    private ulong _wigNodeHandle;

    /// <summary>
    /// Model component of the current wig; it is zeroed together with the wig node whenever the wig
    /// or the body is replaced.
    /// </summary>
    private ulong _wigModelHandle;

    /// <summary>
    /// Index into BodyMeshLoader.Patterns. The body button cycles it and LoadBody reads it, so a
    /// change takes effect only at the next load.
    /// </summary>
    private int _bodyIndex;
    /// <summary>
    /// Index into _wigFiles; every rescan resets it to 0.
    /// </summary>
    private int _wigIndex;
    /// <summary>
    /// Index into HairTones, set by a tone button; it is clamped only where the tone name is shown.
    /// </summary>
    private int _colorIndex;

    /// <summary>首振り前の Head の世界回転（実行時に読んだ値）。</summary>
    private RbfxQuaternion _headRestWorldRotation;

    /// <summary>
    /// Whether _headRestWorldRotation holds a value read from the current body. LoadBody clears it,
    /// so the next head turn or wig adjust reads the new rest pose.
    /// </summary>
    private bool _headRestCaptured;

    /// <summary>髪色変更対象のカツラ材質ハンドル（0 はカツラ未装着）</summary>
    private ulong _wigMaterialHandle;

    /// <summary>前髪の薄片（_bangs_headlocal.glb があるとき）</summary>
    private ulong _bangsNodeHandle;
    /// <summary>
    /// Bangs model and material handles; they are zeroed with the bangs node when the next wig is
    /// attached.
    /// </summary>
    private ulong _bangsModelHandle;
    private ulong _bangsMaterialHandle;

    /// <summary>
    /// 現在のカツラのテクスチャが ΔHSV（_delta.png）かどうか。
    /// 色を焼き込んだテクスチャのときは色を変えない。
    /// </summary>
    private bool _wigTextureIsDelta;

    /// <summary>現在のカツラ材質に割り当てた拡散テクスチャのパス</summary>
    private string? _wigTexturePath;

    // 髪のレベル（明度）の範囲。
    private const float LevelMin = 4f;
    private const float LevelMax = 20f;

    // ライトの高さ（cm、カメラ基準）の切り替え候補。
    private static readonly float[] LightHeights = { 10f, -8f, 0f, 20f, 30f };
    /// <summary>
    /// Current position in LightHeights. It starts at 0, which is 10 cm, and is ignored while
    /// EVSALIA_LIGHT_HEIGHT parses.
    /// </summary>
    private int _lightHeightIndex;

    /// <summary>ライトの高さの上書き（EVSALIA_LIGHT_HEIGHT=cm）。</summary>
    private static readonly float? s_lightHeightOverride =
        float.TryParse(Environment.GetEnvironmentVariable("EVSALIA_LIGHT_HEIGHT"), NumberStyles.Float,
            CultureInfo.InvariantCulture, out var lightHeight) ? lightHeight : (float?)null;

    /// <summary>カツラを頭の横軸回りに傾ける試験用の角度（EVSALIA_WIG_PITCH=度）。</summary>
    private static readonly float? s_wigPitchDeg =
        float.TryParse(Environment.GetEnvironmentVariable("EVSALIA_WIG_PITCH"), NumberStyles.Float,
            CultureInfo.InvariantCulture, out var wigPitch) ? wigPitch : (float?)null;

    /// <summary>ライトの光量の上書き（EVSALIA_LIGHT_INTENSITY=光量）。</summary>
    private static readonly float? s_lightIntensityOverride =
        float.TryParse(Environment.GetEnvironmentVariable("EVSALIA_LIGHT_INTENSITY"), NumberStyles.Float,
            CultureInfo.InvariantCulture, out var lightIntensity) ? lightIntensity : (float?)null;

    /// <summary>
    /// Full paths of the wig .glb files found by RescanWigFolder, sorted by path, with bangs
    /// companions left out.
    /// </summary>
    private string[] _wigFiles = Array.Empty<string>();

    /// <summary>髪のレベル（明度、4〜20）。</summary>
    private float _hairLevel = 8f;

    /// <summary>髪色ツマミの目盛り。</summary>
    private static (string Name, float Ex, float Ey)[] HairTones => HairColorScale.Tones;

    /// <summary>レベル（明度）とツマミから (Cd, Hue, Multi) を返す。</summary>
    private static (float Cd, float Hue, float Multi) FromLevelTone(float level, int toneIndex)
        => HairColorScale.FromLevelTone(level, toneIndex);

    /// <summary>装着した耳のノード。</summary>
    private readonly List<ulong> _earNodes = new();

    /// <summary>頭幅の倍率（カツラ／前髪／耳の共通）。体を読むたびに再計算する。</summary>
    private float _headWidthScale = 1f;

    /// <summary>髪の艶（1=そのまま。0=艶なし。>1=強く）。</summary>
    private float _hairSheen = 1f;

    /// <summary>true（既定）: 頭を注視する。false: 全身を注視する。</summary>
    private bool _orbitOnHead = true;

    /// <summary>
    /// Body mesh units per metre, 1 or 100 as measured by MeasureUnitsPerMeter. Camera distances,
    /// shot distances and the wig scale are all multiplied by it.
    /// </summary>
    private float _unitsPerMeter = 1f;

    /// <summary>
    /// Last wig .mdl attached, so a body rebuilt with a face can attach the same wig again.
    /// </summary>
    private string? _lastWigMdlPath;
    /// <summary>
    /// Display name of the face last chosen, used only in the autorun log.
    /// </summary>
    private string? _lastFaceDisplayName;

    /// <summary>
    /// Vertical field of view in degrees, used for interactive framing and for shots on landscape
    /// surfaces.
    /// </summary>
    private const float CameraFovYDeg = 40f;

    /// <summary>
    /// Tells the host page which view holds the 3D render.
    /// </summary>
    protected override BoxView RbfxHostSurface => Body3DSurface;

    /// <summary>
    /// Background clear colour as red, green, blue and alpha, each in 0..1.
    /// </summary>
    protected override (float, float, float, float) RbfxClearColor => (0.24f, 0.25f, 0.28f, 1f);

    private void OnCycleLightHeightClicked(object? sender, EventArgs e)
    {
        // Steps through LightHeights and wraps after the last entry: 10, -8, 0, 20, 30, then 10
        // again.
        _lightHeightIndex = (_lightHeightIndex + 1) % LightHeights.Length;
        // The label and status read RbfxLightHeightOffset, so while EVSALIA_LIGHT_HEIGHT is set
        // they keep showing the override.
        LightHeightButton.Text = $"ライト高さ: {RbfxLightHeightOffset:0}cm";
        // Reframes on the current target, which also returns the orbit to the front view.
        if (_orbitOnHead) FrameCameraOnBody(); else FrameCameraOnWholeBody();
        SetStatus(
            $"ライトをカメラより {RbfxLightHeightOffset:0}cm 上に置いた（負の値はカメラより下）。",
            ok: true);
    }

    /// <summary>ライトの高さ（cm）。EVSALIA_LIGHT_HEIGHT があればそれを使う。</summary>
    protected override float RbfxLightHeightOffset =>
        s_lightHeightOverride ?? LightHeights[_lightHeightIndex];

    /// <summary>
    /// Fills the body and tone controls before the 3D side is ready; the wig list is filled only
    /// after rbfx has initialised.
    /// </summary>
    public HairSetPage()
    {
        InitializeComponent();

        UpdateBodyButton();
        BuildColorButtons();

        // Each size change re-evaluates the layout, and ApplyOrientationLayout returns early when
        // nothing it uses has changed.
        SizeChanged += (_, _) => ApplyOrientationLayout();
    }

    /// <summary>操作列の幅。</summary>
    private const double SideColumnWidth = 300;

    /// <summary>縦並びへ入る閾値（操作列を除いた幅÷高さ）。これを下回ると縦並びにする。</summary>
    private const double PortraitEnter = 0.92;

    /// <summary>縦並びの 3D 面の高さ（頁の高さに対する割合）。</summary>
    private const double PortraitSurfaceRatio = 0.55;

    /// <summary>
    /// Null until the first layout, so the first call always applies; true while the 3D view sits
    /// above the controls.
    /// </summary>
    private bool? _portraitLayout;

    /// <summary>
    /// Row height given to the 3D view in portrait. It is -1 in landscape, which also lets the
    /// guard spot a switch between the two.
    /// </summary>
    private double _appliedSurfaceHeight = -1;

    /// <summary>横に広いときは左に操作列・右に 3D、縦長のときは上に 3D・下に操作列。</summary>
    private void ApplyOrientationLayout()
    {
        // Before the first measure the page reports zero size, and no ratio can be formed.
        if (Width <= 0 || Height <= 0) return;
        // Compares the width left for the 3D view, beside the 300-wide column and minus padding
        // and spacing, against the page height. For example, 1200×800 gives 876/784 ≈ 1.12, which
        // is landscape, and 900×900 gives 576/884 ≈ 0.65, which is portrait.
        bool landscape = (Width - SideColumnWidth - 24) / Math.Max(Height - 16, 1) >= PortraitEnter;
        // In portrait the 3D row takes 55% of the page height, rounded; a page 900 high gives 495.
        double surfaceRoom = landscape ? -1 : Math.Round(Height * PortraitSurfaceRatio);
        // The grid is rebuilt only when the orientation flips or the portrait height moves by half
        // a unit or more.
        if (_portraitLayout == !landscape && Math.Abs(surfaceRoom - _appliedSurfaceHeight) < 0.5) return;
        _portraitLayout = !landscape;
        _appliedSurfaceHeight = surfaceRoom;

        // Portrait: one column, with the 3D view in a fixed-height top row and the scrolling
        // controls filling the rest.
        if (!landscape)
        {
            RootGrid.ColumnDefinitions = new ColumnDefinitionCollection(new ColumnDefinition(GridLength.Star));
            RootGrid.RowDefinitions = new RowDefinitionCollection(
                new RowDefinition(new GridLength(_appliedSurfaceHeight)),
                new RowDefinition(GridLength.Star));
            Grid.SetRow(Body3DSurface, 0); Grid.SetColumn(Body3DSurface, 0);
            Grid.SetRow(OpScroll, 1);      Grid.SetColumn(OpScroll, 0);
        }
        else
        {
            // Landscape: one row, with the controls in the 300-wide left column and the 3D view in
            // the remaining width.
            RootGrid.RowDefinitions = new RowDefinitionCollection(new RowDefinition(GridLength.Star));
            RootGrid.ColumnDefinitions = new ColumnDefinitionCollection(
                new ColumnDefinition(new GridLength(SideColumnWidth)),
                new ColumnDefinition(GridLength.Star));
            Grid.SetRow(OpScroll, 0);      Grid.SetColumn(OpScroll, 0);
            Grid.SetRow(Body3DSurface, 0); Grid.SetColumn(Body3DSurface, 1);
        }
        // Forces a new measure with the replaced definitions before the host page's
        // SyncRenderViewPlacement runs.
        RootGrid.InvalidateMeasure();
        SyncRenderViewPlacement();
        Console.WriteLine($"[HairSetPage] 配置 {(landscape ? "横（3D が右）" : $"縦（3D が上、高さ {_appliedSurfaceHeight:0}）")} 頁 {Width:0.##}×{Height:0.##}");
    }

    private void UpdateBodyButton()
    {
        // Shows the BodyId of the selected pattern.
        BodyCycleButton.Text = "体型: " + BodyMeshLoader.Patterns[_bodyIndex].BodyId;
    }

    private void OnCycleBodyClicked(object? sender, EventArgs e)
    {
        // Wraps to the first pattern after the last one; the body itself is not reloaded here.
        _bodyIndex = (_bodyIndex + 1) % BodyMeshLoader.Patterns.Count;
        UpdateBodyButton();
    }

    private void UpdateWigButton()
    {
        // With no wigs found, a dash is shown instead of indexing the empty array.
        WigCycleButton.Text = _wigFiles.Length == 0
            ? "カツラ: —"
            : "カツラ: " + Path.GetFileNameWithoutExtension(_wigFiles[_wigIndex]);
    }

    private void OnCycleWigClicked(object? sender, EventArgs e)
    {
        // There is nothing to cycle when the folder scan found no wigs.
        if (_wigFiles.Length == 0) return;
        _wigIndex = (_wigIndex + 1) % _wigFiles.Length;
        UpdateWigButton();
    }

    private void BuildColorButtons()
    {
        // Clears first, so a second call does not duplicate the tone buttons.
        ColorButtonRow.Clear();
        for (var i = 0; i < HairTones.Length; i++)
        {
            // A per-iteration copy. Without it, every handler would see the loop variable's final
            // value when it runs after the loop.
            var index = i;
            var b = new Button
            {
                Text = HairTones[i].Name,
                FontSize = 11,
                Padding = new Thickness(6, 2),
                MinimumWidthRequest = 0,
            };
            // Choosing a tone applies it at once, together with the current level.
            b.Clicked += (_, _) =>
            {
                _colorIndex = index;
                ApplyWigColor();
            };
            ColorButtonRow.Add(b);
        }
    }

    /// <summary>
    /// Runs after the 3D engine is initialised. It scans for wigs, reports the folders to fill and,
    /// when EVSALIA_AUTORUN asks for hair-shots or hair-bench, queues the batch run.
    /// </summary>
    protected override void OnRbfxInitialized()
    {
        RescanWigFolder();
        SetStatus(
            $"3D初期化完了。体型を選んで「人体メッシュ読込」。カツラの glb はここへ → {string.Join(" / ", WigFolders())}",
            ok: true);

        // Dispatching lets this override return before the long autorun starts.
        if (Environment.GetEnvironmentVariable("EVSALIA_AUTORUN") is "hair-shots" or "hair-bench")
            Dispatcher.Dispatch(async () => await HairShotsAsync());
    }

    private void SetStatus(string message, bool ok)
    {
        StatusLabel.Text = message;
    }

    /// <summary>
    /// Makes sure the selected body's assets and the ear models are present, then builds the body
    /// from the pattern's own seed.
    /// </summary>
    private async void OnLoadBodyClicked(object? sender, EventArgs e)
    {
        if (!RbfxInitialized)
        {
            SetStatus("3Dがまだ初期化されていない。", ok: false);
            return;
        }

        await BodyAssetInstaller.EnsureInstalledAsync(BodyMeshLoader.Patterns[_bodyIndex].BodyId);
        await EarAttacher.EnsureModelsAsync(msg => { });
        LoadBody();
    }

    private async void OnLoadBodyWithFaceClicked(object? sender, EventArgs e)
        => await LoadBodyWithFaceAsync();

    /// <summary>
    /// Builds the selected body with a captured face, textures the face region and attaches the
    /// last wig again. Every failure puts its reason in the status label and returns false, which
    /// the autorun checks.
    /// </summary>
    private async Task<bool> LoadBodyWithFaceAsync()
    {
        if (!RbfxInitialized)
        {
            SetStatus("3Dがまだ初期化されていない。", ok: false);
            return false;
        }

        var wanted = Environment.GetEnvironmentVariable("EVSALIA_FACE_ID");
        // Faces are sorted newest first, so without EVSALIA_FACE_ID the latest capture wins.
        var faces = FaceDataStore.List().OrderByDescending(f => f.CapturedAt).ToList();
        // With EVSALIA_FACE_ID set, the first face wins whose FaceId starts with the value,
        // ignoring case, or whose DisplayName equals it exactly.
        var face = string.IsNullOrWhiteSpace(wanted)
            ? faces.FirstOrDefault()
            : faces.FirstOrDefault(f => f.FaceId.StartsWith(wanted, StringComparison.OrdinalIgnoreCase)
                                        || f.DisplayName == wanted);
        if (face == null)
        {
            SetStatus($"顔データが無い（{AppStoragePaths.Faces}" +
                      $"{(wanted == null ? "" : "、EVSALIA_FACE_ID=" + wanted + " に合うものなし")}）。", ok: false);
            return false;
        }

        var pattern = BodyMeshLoader.Patterns[_bodyIndex];
        _lastFaceDisplayName = face.DisplayName;
        // Disabled for the whole run so a second click cannot start an overlapping load; the
        // finally block turns it back on.
        FaceOnBodyButton.IsEnabled = false;
        try
        {
            await BodyAssetInstaller.EnsureInstalledAsync(pattern.BodyId);
            await EarAttacher.EnsureModelsAsync(msg => { });
            SetStatus($"本人の顔を載せている（{pattern.BodyId} × {face.DisplayName}）…", ok: true);

            // The work folder is emptied on each run, and files that cannot be deleted are left in
            // place.
            var workDir = Path.Combine(FileSystem.CacheDirectory, "hairset_face");
            Directory.CreateDirectory(workDir);
            foreach (var old in Directory.EnumerateFiles(workDir))
            {
                try { File.Delete(old); } catch { }
            }

            // The tick count in the name gives each run its own seed file.
            var seedPath = Path.Combine(workDir, $"{pattern.BodyId}_face_{DateTime.UtcNow.Ticks}.rbfxseed.json");
            var depth = FaceDataStore.LoadDepthScale(face);
            // 平坦化した絵は先に一つだけ作って、後で貼るときにも使い回す。
            var albedoEnv = Environment.GetEnvironmentVariable("EVSALIA_ALBEDO");
            (string Finalized, string Overlay)? albedo = null;
            // The flattened image is made here, before the seed, unless EVSALIA_ALBEDO is 0 or
            // SceneAssembler.FaceAlbedoLazy is set. In the lazy case it is made after the body
            // loads, further down.
            if (albedoEnv != "0" && !SceneAssembler.FaceAlbedoLazy)
            {
                var albedoWatch = Stopwatch.StartNew();
                var regions = await MakeupTextures.LoadRegionTableAsync();
                albedo = await MakeupTextures.EnsureAlbedoAsync(face, regions);
                ShotLog($"[HairSet] 平坦化した絵を体の色の前に用意した（{albedoWatch.ElapsedMilliseconds}ms）");
            }

            // Writes a seed that puts the face onto the pattern's JSON, with depth taken from the
            // face's stored depth scale.
            var result = await FaceOnBody.WriteSeedAsync(
                pattern.JsonPath, face, seedPath, useShape: true,
                new FaceShapeReplacer.Options(FixedRings: 1, BlendRings: 2, FitOnOval: false,
                    DepthScale: depth));

            // LoadBody has already put its own failure in the status label.
            if (!LoadBody(result.SeedPath))
                return false;

            // A negative index means the new AnimatedModel has no face geometry.
            var faceGeometry = FaceOnBody.FindFaceGeometry(_bodyAnimatedModelHandle);
            if (faceGeometry < 0)
            {
                SetStatus("顔のジオメトリが見つからない。", ok: false);
                return false;
            }

            // 既定は平坦化した絵、EVSALIA_ALBEDO=0 で元の絵を貼る。
            string basePath;
            // Unless EVSALIA_ALBEDO is 0, the flattened image is used; the one made earlier is
            // reused, or one is made now.
            if (albedoEnv != "0")
            {
                (string Finalized, string Overlay) flattened = albedo
                    ?? await MakeupTextures.EnsureAlbedoAsync(face,
                        await MakeupTextures.LoadRegionTableAsync());
                basePath = flattened.Finalized;
                ShotLog($"[HairSet] 平坦化した絵を貼る: {flattened.Overlay}");
            }
            else
            {
                basePath = face.BaseTexturePath;
            }
            // The chosen image is copied into the work folder under a fresh name, and that copy is
            // what gets applied.
            var literalFace = Path.Combine(workDir, $"face_{DateTime.UtcNow.Ticks}.png");
            File.Copy(basePath, literalFace, overwrite: true);

            // Vertex colour runs first, and the face texture is applied only if it succeeds;
            // either failure message lands in faceError.
            if (!FaceOnBody.ApplyBodyVertexColor(_bodyAnimatedModelHandle, faceGeometry, workDir, null, out var faceError)
                || !FaceOnBody.ApplyFaceTexture(_bodyAnimatedModelHandle, faceGeometry,
                    literalFace, false, out faceError))
            {
                SetStatus(faceError, ok: false);
                return false;
            }

            // 体を作り直したので、装着していたカツラは付け直す。
            if (_lastWigMdlPath != null && File.Exists(_lastWigMdlPath))
            {
                // LoadBody destroyed the old body node and the wig under it, so the last wig is
                // attached again if its .mdl still exists.
                AttachWig(_lastWigMdlPath);
            }
            SetStatus(
                $"本人の顔を載せた（確認用）：{face.DisplayName}。" +
                (result.FaceShape?.Summary
                 ?? "顔の形は固定のまま（写真のランドマークが無い）") +
                (_lastWigMdlPath == null ? "。次にカツラを装着。" : "。カツラを付け直した。"), ok: true);
            return true;
        }
        catch (Exception exception)
        {
            // Any exception ends the run with false and puts its message in the status label.
            SetStatus($"本人の顔を載せられなかった: {exception.Message}", ok: false);
            return false;
        }
        finally
        {
            FaceOnBodyButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// 人体を読み込んで AnimatedModel にする。
    /// seedPath が null なら体型の元のシード、指定すればそのシード（本人の顔を載せたもの）から作る。
    /// </summary>
    private bool LoadBody(string? seedPath = null)
    {
        // Reads the pattern chosen now, so the body button decides what the next load uses.
        var pattern = BodyMeshLoader.Patterns[_bodyIndex];
        var workDir = Path.Combine(FileSystem.AppDataDirectory, "imports", "rbfxseed");
        SetStatus($"人体メッシュ変換中: {pattern.MeshName}…", ok: true);

        // Converts the seed into an .mdl under AppData/imports/rbfxseed; the pattern's JSON is
        // used when no seed is passed.
        if (!BodyMeshLoader.TryPrepareMdl(seedPath ?? pattern.JsonPath, null, workDir, out var mdlPath, out var loadError))
        {
            SetStatus($"人体読込失敗: {loadError}", ok: false);
            return false;
        }

        // The old modesty cover is removed before its body node goes.
        _modesty?.Destroy();
        _modesty = null;

        // The head bone and wig nodes hang under the body node, so their handles are zeroed when
        // it is destroyed.
        if (RbfxSceneUtilities.IsHandleValid(_bodyNodeHandle))
        {
            RbfxBridge.DestroyNode(_bodyNodeHandle);
            _bodyNodeHandle = 0;
            _headBoneNodeHandle = 0;
            _wigNodeHandle = 0;
            _wigModelHandle = 0;
        }
        // Cleared even when there was no old body, so the next head turn reads the new body's rest
        // rotation.
        _headRestCaptured = false;

        // Creates the node and its AnimatedModel and writes both handles straight into the fields.
        if (!WigAttacher.TryCreateAnimatedBodyNode(
                "HairSetBodyNode", mdlPath, out _bodyNodeHandle, out _bodyAnimatedModelHandle,
                msg => { }))
        {
            SetStatus("人体読込失敗: AnimatedModel を作れなかった。", ok: false);
            return false;
        }
        // The modesty cover is built from the pattern's JSON even when a face seed was loaded.
        _modesty = ModestyCover.ForPage("ヘアセット", _bodyNodeHandle, _bodyAnimatedModelHandle,
            pattern.JsonPath, msg => { });
        BodyMeshLoader.DeleteOlderConversions(mdlPath, "_face_");

        // Without a Head node, wigs and head turns have nothing to attach to, yet the load still
        // counts as a success.
        if (!WigAttacher.TryFindNodeByName(_bodyNodeHandle, "Head", out _headBoneNodeHandle))
            SetStatus("体は出たが 'Head' のノードが見つからない。「ボーン名を出す」で中身を確認すること。", ok: false);
        else
        {
            RbfxBridge.NodeGetWorldPosition(_headBoneNodeHandle, out var headWorld);
            SetStatus(
                $"人体表示: {pattern.MeshName}／Head ノード発見 " +
                $"(world {headWorld.X:F3}, {headWorld.Y:F3}, {headWorld.Z:F3})。次にカツラを選ぶ。",
                ok: true);
        }

        // Measured from the new body's bounds; the wig scale, camera distance and ears all need
        // it.
        _unitsPerMeter = MeasureUnitsPerMeter(pattern.BodyId);
        // Logs the distance from the Head bone to the top of the head in metres, next to
        // WigAttacher.FitHeadTopAboveBoneM. For example, with 100 units per metre, a bounds top of
        // 160 and a head joint at 148 log 0.120 m.
        if (TryGetBodyBounds(out var bodyLo, out var bodyHi)
            && RbfxBridge.NodeGetWorldPosition(_headBoneNodeHandle, out var headJointWorld) == RbfxApiResult.Ok)
        {
            ShotLog(
                $"[HairSetPage] Head ボーンから頭のてっぺんまで {(bodyHi.Y - headJointWorld.Y) / Math.Max(_unitsPerMeter, 0.001f):F3} m" +
                $"（WigAttacher.FitHeadTopAboveBoneM={WigAttacher.FitHeadTopAboveBoneM:F2}）");
        }

        // Head width is measured from the pattern JSON, not the face seed, and turned into the
        // scale that wig, bangs and ears share.
        var headWidthCm = BodyMeshLoader.TryMeasureHeadWidthCm(pattern.JsonPath, "Head");
        _headWidthScale = WigAttacher.HeadWidthScale(headWidthCm);

        // 耳：肌色はシードからサンプリングする。
        _earNodes.Clear();
        // Skin colours are sampled from the seed actually loaded, so a face load samples the face
        // seed.
        var seedSkin = EarAttacher.SampleSkinColors(seedPath ?? pattern.JsonPath, _headWidthScale, msg => ShotLog(msg));
        // The freshly cleared _earNodes is handed to the attach call; ear shift and fit are read
        // from the same seed.
        EarAttacher.TryAttach(_bodyNodeHandle, _unitsPerMeter, _headWidthScale,
            seedSkin, Path.Combine(FileSystem.CacheDirectory, "ears"),_earNodes, msg => ShotLog(msg),
            EarAttacher.ReadEarShiftCm(seedPath ?? pattern.JsonPath, null), null,
            EarAttacher.ReadFit(seedPath ?? pattern.JsonPath, msg => ShotLog(msg)));
        // Frames the head from the front, which also points the orbit back at the head.
        FrameCameraOnBody();
        return true;
    }

    /// <summary>
    /// 人体 mesh の 1m あたりの単位数。体型 ID の身長（h165 など）と比べて
    /// 1m あたり 30 を超えれば cm 単位とみなして 100、そうでなければ 1。
    /// </summary>
    private float MeasureUnitsPerMeter(string bodyId)
    {
        // Falls back to 1.65 m when the id carries no height.
        var heightM = 1.65f;
        // Takes the first 'h' followed by two or three digits: 'h165_muscular' gives 165, so 1.65
        // m.
        var match = System.Text.RegularExpressions.Regex.Match(bodyId, @"h(\d{2,3})");
        if (match.Success && int.TryParse(match.Groups[1].Value, out var cm) && cm > 0)
            heightM = cm / 100f;
        // Without readable bounds, or with a flat mesh, metres are assumed.
        if (!TryGetBodyBounds(out var lo, out var hi)) return 1f;
        var heightUnits = hi.Y - lo.Y;
        if (heightUnits <= 0f) return 1f;
        // More than 30 mesh units per metre means centimetres. A mesh 165 units tall at 1.65 m is
        // 100 per metre and returns 100; one 1.7 units tall is about 1.03 per metre and returns 1.
        if (heightUnits / heightM <= 30f) return 1f;
        return 100f;
    }

    /// <summary>AnimatedModel の全ジオメトリの頂点から外接箱を求める。</summary>
    private bool TryGetBodyBounds(out RbfxVector3 lo, out RbfxVector3 hi)
    {
        // Both outputs start as zero vectors and mean nothing when false is returned.
        lo = default;
        hi = default;
        if (!RbfxSceneUtilities.IsHandleValid(_bodyAnimatedModelHandle)) return false;
        if (RbfxBridge.AnimatedModelGetGeometryCount(_bodyAnimatedModelHandle, out var geometryCount) != RbfxApiResult.Ok
            || geometryCount == 0)
            return false;

        var found = false;
        // A geometry whose mesh data cannot be read is skipped rather than failing the whole box.
        for (uint geometry = 0; geometry < geometryCount; geometry++)
        {
            if (RbfxSceneUtilities.TryGetMeshDataFromAnimatedModel(_bodyAnimatedModelHandle, geometry,
                    out var positions, out _, out _, msg => { }) != RbfxApiResult.Ok)
                continue;

            foreach (var p in positions)
            {
                // The first point sets both corners. After that a coordinate can only be below the
                // low corner or above the high one, which is why else-if is enough.
                if (!found)
                {
                    lo = p;
                    hi = p;
                    found = true;
                    continue;
                }
                if (p.X < lo.X) lo.X = p.X; else if (p.X > hi.X) hi.X = p.X;
                if (p.Y < lo.Y) lo.Y = p.Y; else if (p.Y > hi.Y) hi.Y = p.Y;
                if (p.Z < lo.Z) lo.Z = p.Z; else if (p.Z > hi.Z) hi.Z = p.Z;
            }
        }
        // False only if no geometry gave any position.
        return found;
    }

    /// <summary>Head ボーンを正面から注視する。</summary>
    private void FrameCameraOnBody()
    {
        // Does nothing until a body with a Head node is loaded.
        if (!RbfxSceneUtilities.IsHandleValid(_headBoneNodeHandle)
            || RbfxBridge.NodeGetWorldPosition(_headBoneNodeHandle, out var head) != RbfxApiResult.Ok)
            return;

        _orbitOnHead = true;
        // 0.9 m in mesh units: 90 for centimetre meshes, 0.9 for metre meshes.
        var dist = 0.9f * Math.Max(_unitsPerMeter, 0.001f);
        SetCameraPerspectiveForScene(dist, CameraFovYDeg);
        // Orbit angles go back to zero, facing the front.
        SetOrbitTarget(new RbfxVector3(head.X, head.Y, head.Z), dist, 0f, 0f);
        UpdateOrbitLabel();
    }

    /// <summary>
    /// Buttons step 20° in azimuth and 15° in elevation; ZoomIn passes 0.85 and ZoomOut 1.18 to the
    /// orbit call.
    /// </summary>
    private void OnOrbitLeftClicked(object? sender, EventArgs e) => Orbit(-20f, 0f);
    private void OnOrbitRightClicked(object? sender, EventArgs e) => Orbit(20f, 0f);
    private void OnOrbitUpClicked(object? sender, EventArgs e) => Orbit(0f, 15f);
    private void OnOrbitDownClicked(object? sender, EventArgs e) => Orbit(0f, -15f);
    private void OnZoomInClicked(object? sender, EventArgs e) => Orbit(0f, 0f, zoom: 0.85f);
    private void OnZoomOutClicked(object? sender, EventArgs e) => Orbit(0f, 0f, zoom: 1.18f);

    /// <summary>
    /// Passes the step to the host's orbit, then refreshes the angle label.
    /// </summary>
    private void Orbit(float az, float el, float zoom = 1f)
    {
        OrbitCamera(az, el, zoom);
        UpdateOrbitLabel();
    }

    private void OnOrbitResetClicked(object? sender, EventArgs e)
    {
        // Returns to the front view of whichever target is current.
        if (_orbitOnHead) FrameCameraOnBody(); else FrameCameraOnWholeBody();
    }

    private void OnOrbitTargetClicked(object? sender, EventArgs e)
    {
        // Switches between the head and whole-body targets and reframes at once.
        _orbitOnHead = !_orbitOnHead;
        OrbitTargetButton.Text = _orbitOnHead ? "注視: 頭" : "注視: 全身";
        if (_orbitOnHead) FrameCameraOnBody();
        else FrameCameraOnWholeBody();
    }

    /// <summary>全身が入る距離を置いて、その人を見る。</summary>
    private void FrameCameraOnWholeBody()
    {
        // Needs vertex bounds; without a body nothing changes.
        if (!TryGetBodyBounds(out var lo, out var hi)) return;
        // Aims at the centre of the bounds from 1.3 times the largest extent. A body 165 tall, 50
        // wide and 30 deep gives 165 × 0.5 × 2.6 = 214.5 units.
        var center = new RbfxVector3((lo.X + hi.X) * 0.5f, (lo.Y + hi.Y) * 0.5f, (lo.Z + hi.Z) * 0.5f); var dist = Math.Max(Math.Max(Math.Max(hi.X - lo.X, hi.Y - lo.Y), hi.Z - lo.Z) * 0.5f * 2.6f, 0.001f);
        SetCameraPerspectiveForScene(dist, CameraFovYDeg);
        SetOrbitTarget(center, dist, 0f, 0f);
        UpdateOrbitLabel();
    }

    private void UpdateOrbitLabel()
    {
        var (azimuth, elevation) = OrbitAngles;
        // Wraps the azimuth into 0..360 even when it is negative: -20 gives ((-20 % 360) + 360) %
        // 360 = 340.
        OrbitLabel.Text = $"方位{((azimuth % 360f) + 360f) % 360f:F0}° 仰角{elevation:F0}°";
    }

    /// <summary>
    /// Near and far planes scale with distance, at 1% and 200 times it. A distance of 90 gives 0.9
    /// and 18000, so the ratio stays 1:20000.
    /// </summary>
    private void SetCameraPerspectiveForScene(float dist, float fovYDeg = CameraFovYDeg)
    {
        if (RbfxSceneUtilities.IsHandleValid(MainCameraNodeHandle))
            RbfxBridge.CameraSetPerspective(MainCameraNodeHandle, fovYDeg, dist * 0.01f, dist * 200f);
    }

    // ----- カツラの読込 -----

    /// <summary>カツラの glb を探すフォルダ（無ければ作る）。</summary>
    private static string[] WigFolders()
    {
        // DataRoot and the Wigs folder are both scanned. Creating them means the status message
        // names folders that exist, and a failed create is ignored.
        var folders = new[] { AppStoragePaths.DataRoot, AppStoragePaths.Wigs };
        foreach (var folder in folders)
        {
            try { Directory.CreateDirectory(folder); } catch { }
        }
        return folders;
    }

    private void RescanWigFolder()
    {
        // Collects top-level .glb files from both folders, sorted by full path. Files ending in
        // _bangs_headlocal.glb are left out because AttachBangsCompanion loads them alongside
        // their wig.
        _wigFiles = WigFolders().Where(Directory.Exists)
            .SelectMany(d => Directory.GetFiles(d, "*.glb"))
            .Where(f => !f.EndsWith("_bangs_headlocal.glb", StringComparison.Ordinal))
            .OrderBy(f => f).ToArray();
        // The index is reset because the old position may not exist in the new list.
        _wigIndex = 0;
        UpdateWigButton();
        if (_wigFiles.Length == 0)
        {
            SetStatus($"カツラの glb がありません。ここに置いてください → {string.Join(" / ", WigFolders())}", ok: false);
            return;
        }
        // Only the first file's folder is reported.
        SetStatus(
            $"カツラ {_wigFiles.Length} 件を検出。選んで「カツラ装着」。" +
            $"（{Path.GetDirectoryName(_wigFiles[0])}）", ok: true);
    }

    private void OnRescanWigClicked(object? sender, EventArgs e) => RescanWigFolder();

    /// <summary>
    /// Converts the selected .glb into an .mdl with the same base name next to it, then attaches
    /// that .mdl.
    /// </summary>
    private void OnAttachWigClicked(object? sender, EventArgs e)
    {
        if (_wigFiles.Length == 0)
        {
            SetStatus($"カツラの glb がありません。ここに置いてください → {string.Join(" / ", WigFolders())}", ok: false);
            return;
        }
        if (!RbfxSceneUtilities.IsHandleValid(_bodyNodeHandle))
        {
            SetStatus("先に人体メッシュを読み込むこと。", ok: false);
            return;
        }

        // Clamped so the index cannot go past the list.
        var glb = _wigFiles[Math.Clamp(_wigIndex, 0, _wigFiles.Length - 1)];
        var mdlPath = Path.ChangeExtension(glb, ".mdl");
        try
        {
            SetStatus($"Glb→Model 変換中: {Path.GetFileName(glb)}", ok: true);
            var convertResult = RbfxBridge.ConvertGlbToMdl(glb, mdlPath);
            // Failure is either a non-Ok code or a missing output file.
            if (convertResult != RbfxApiResult.Ok || !File.Exists(mdlPath))
            {
                SetStatus($"Glb→Model 変換失敗 rc={convertResult}, err={RbfxBridge.GetLastError()}", ok: false);
                return;
            }
            AttachWig(mdlPath);
        }
        catch (Exception exception)
        {
            // Exceptions from conversion or attachment end up in the status label.
            SetStatus($"カツラ装着で例外: {exception.Message}", ok: false);
        }
    }

    /// <summary>カツラの mdl を Head ボーンに装着する（前のカツラと前髪は外す）。</summary>
    private void AttachWig(string wigMdlPath)
    {
        // Stored before attaching, so a face reload repeats it even if this attach fails.
        _lastWigMdlPath = wigMdlPath;
        // The old wig and any bangs are removed first, so the head carries at most one of each.
        if (RbfxSceneUtilities.IsHandleValid(_wigNodeHandle))
        {
            RbfxBridge.DestroyNode(_wigNodeHandle);
            _wigNodeHandle = 0;
            _wigModelHandle = 0;
        }
        if (RbfxSceneUtilities.IsHandleValid(_bangsNodeHandle))
        {
            RbfxBridge.DestroyNode(_bangsNodeHandle);
            _bangsNodeHandle = 0;
            _bangsModelHandle = 0;
            _bangsMaterialHandle = 0;
        }

        // _delta.png があれば ΔHSV のテクスチャ、無ければ同名の jpg / png を使う。
        var deltaPath = Path.ChangeExtension(wigMdlPath, null) + "_delta.png";
        string? texturePath = null;
        // Reset each time, so a baked-colour wig that follows a delta wig does not keep the old
        // flag.
        _wigTextureIsDelta = false;
        if (File.Exists(deltaPath))
        {
            texturePath = deltaPath;
            _wigTextureIsDelta = true;
        }
        else
        {
            foreach (var ext in new[] { ".jpg", ".png" })
            {
                var candidate = Path.ChangeExtension(wigMdlPath, ext);
                if (File.Exists(candidate)) { texturePath = candidate; break; }
            }
        }
        // Kept for the message ApplyWigColor shows when the colour cannot change.
        _wigTexturePath = texturePath;

        const string parentBoneName = "Head";

        // Attaches under the Head bone and writes the node, model and material handles straight
        // into the fields.
        if (!WigAttacher.TryAttachWig(_bodyNodeHandle, wigMdlPath, out _wigNodeHandle, out _wigModelHandle, out _wigMaterialHandle,
                parentBoneName, _unitsPerMeter, _headWidthScale, texturePath, _wigTextureIsDelta, msg => { }))
        {
            SetStatus("カツラ装着失敗。ログを確認すること。", ok: false);
            return;
        }
        // Bangs, offsets, colour and sheen follow in that order. ApplyWigAdjust and ApplyWigColor
        // also touch the bangs handles, so the bangs must exist first.
        AttachBangsCompanion(wigMdlPath);
        ApplyWigAdjust();
        ApplyWigColor();
        WigAttacher.SetHairSheen(_wigMaterialHandle, _hairSheen, msg => { });
        SetStatus(
            $"カツラ装着（倍率 {_unitsPerMeter:F0}／頭幅 {_headWidthScale:F3}" +
            $"{(texturePath == null ? "／テクスチャ無し" : "／テクスチャ有り")}）。" +
            "「首を振る」で追従を確認する。",
            ok: true);
    }

    /// <summary>前髪の薄片を、カツラと同じ基準の上に重ねる（_headlocal 呼称のときだけ）。</summary>
    private void AttachBangsCompanion(string wigMdlPath)
    {
        // For .../wig_x_headlocal.mdl the companion is .../wig_x_bangs_headlocal.glb. A wig
        // without the _headlocal suffix, or without that file, gets no bangs.
        var wigPath = Path.ChangeExtension(wigMdlPath, null);
        const string tag = "_headlocal";
        if (!wigPath.EndsWith(tag, StringComparison.Ordinal)) return;
        var bangsGlb = wigPath[..^tag.Length] + "_bangs_headlocal.glb";
        if (!File.Exists(bangsGlb)) return;

        var bangsMdl = Path.ChangeExtension(bangsGlb, ".mdl");
        // If conversion fails, the wig simply stays without bangs.
        if (RbfxBridge.ConvertGlbToMdl(bangsGlb, bangsMdl) != RbfxApiResult.Ok || !File.Exists(bangsMdl)) return;

        var bangsDelta = Path.ChangeExtension(bangsMdl, null) + "_delta.png";
        // The bangs use the same bone, unit scale and head-width scale as the wig, with a delta
        // texture only when one sits next to them.
        WigAttacher.TryAttachWig(_bodyNodeHandle, bangsMdl, out _bangsNodeHandle,
            out _bangsModelHandle, out _bangsMaterialHandle, "Head", _unitsPerMeter, _headWidthScale,
            File.Exists(bangsDelta) ? bangsDelta : null, File.Exists(bangsDelta),
            msg => { });
    }

    private void OnHeadRotationChanged(object? sender, ValueChangedEventArgs e)
    {
        // Runs whenever the yaw slider moves.
        ApplyHeadRotation();
    }

    /// <summary>
    /// Head の静止時（実行時に読んだ世界回転）を土台に、ヨー軸の回転を掛けて首を振る。
    /// </summary>
    private void ApplyHeadRotation()
    {
        if (!RbfxSceneUtilities.IsHandleValid(_headBoneNodeHandle)) return;
        // On first use this reads the rest rotation, before any turn has been applied.
        if (!EnsureHeadRestCaptured()) return;

        var yawDegrees = (float)HeadYawSlider.Value;
        // The label is updated before the rotation is applied.
        HeadYawLabel.Text = $"{yawDegrees:F0}°";

        // A half-angle quaternion about world Y. For 30°, W = cos 15° ≈ 0.966 and Y = sin 15° ≈
        // 0.259.
        var halfRadians = (float)(yawDegrees * Math.PI / 180.0 * 0.5);
        var yawDelta = new RbfxQuaternion
        {
            W = (float)Math.Cos(halfRadians),
            X = 0f,
            Y = (float)Math.Sin(halfRadians),
            Z = 0f,
        };
        // 世界でヨーを掛けてから世界回転として設定する。
        var newWorld = Multiply(yawDelta, _headRestWorldRotation);
        // Always built from the stored rest, not the current rotation, so slider moves do not add
        // up and 0 returns exactly to rest.
        var rotateResult = RbfxBridge.NodeSetWorldRotation(_headBoneNodeHandle, newWorld);
        if (rotateResult != RbfxApiResult.Ok)
            SetStatus($"Head 回転失敗 rc={rotateResult}, err={RbfxBridge.GetLastError()}", ok: false);
    }

    /// <summary>
    /// Hamilton product a × b; read as rotations, b is applied first and then a.
    /// </summary>
    private static RbfxQuaternion Multiply(RbfxQuaternion a, RbfxQuaternion b)
    {
        return new RbfxQuaternion
        {
            W = a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z,
            X = a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
            Y = a.W * b.Y - a.X * b.Z + a.Y * b.W + a.Z * b.X,
            Z = a.W * b.Z + a.X * b.Y - a.Y * b.X + a.Z * b.W,
        };
    }

    /// <summary>カツラを上・左右・前後にずらし、倍率と向きを付ける（頭に対する相対位置・回転）。</summary>
    private void OnWigAdjustChanged(object? sender, ValueChangedEventArgs e) => ApplyWigAdjust();

    /// <summary>
    /// Reads all five sliders and updates the label even with no wig on, then sets rotation,
    /// position and scale on the wig node and, if present, the bangs node. The wig node's transform
    /// is relative to the Head bone, so world directions are first turned into Head-local axes
    /// through the rest rotation.
    /// </summary>
    private void ApplyWigAdjust()
    {
        var upCm = (float)WigUpSlider.Value;
        var sideCm = (float)WigSideSlider.Value;
        var fwdCm = (float)WigFwdSlider.Value;
        var scaleMul = (float)WigScaleSlider.Value;
        var wigYaw = (float)WigYawSlider.Value;
        WigAdjustLabel.Text = $"上下{upCm:F1} / 左右{sideCm:F1} / 前後{fwdCm:F1} cm ×{scaleMul:F2} 向き{wigYaw:F0}°";
        // The axes need the rest rotation; with no wig, or no readable Head, only the label
        // changes.
        if (!RbfxSceneUtilities.IsHandleValid(_wigNodeHandle) || !EnsureHeadRestCaptured()) return;

        // 世界の上・前・右を、静止時の Head のローカル軸に直す。
        RbfxQuaternion inverse = Conjugate(_headRestWorldRotation);
        // For a unit quaternion the conjugate is the inverse, so these are world up, forward (-Z)
        // and right expressed in Head-local space at rest.
        RbfxVector3 up = Rotate(inverse, new RbfxVector3(0f, 1f, 0f));
        RbfxVector3 forward = Rotate(inverse, new RbfxVector3(0f, 0f, -1f));
        RbfxVector3 right = Rotate(inverse, new RbfxVector3(1f, 0f, 0f));

        // A rotation about the Head-local up axis. That axis has unit length, so this is a valid
        // axis-angle quaternion; 90° gives W ≈ 0.707 and the axis scaled by sin 45° ≈ 0.707.
        var halfRadians = (float)(wigYaw * Math.PI / 180.0 * 0.5);
        var sinH = (float)Math.Sin(halfRadians);
        RbfxQuaternion rotation = new()
        {
            W = (float)Math.Cos(halfRadians),
            X = up.X * sinH,
            Y = up.Y * sinH,
            Z = up.Z * sinH,
        };

        // 試験用: EVSALIA_WIG_PITCH（度）で頭の横軸回りにもう一つの回転を足す。
        if (s_wigPitchDeg is { } pitch && pitch != 0f)
        {
            var rad = (float)(pitch * Math.PI / 180.0 * 0.5);
            var sn = (float)Math.Sin(rad);
            var cs = (float)Math.Cos(rad);
            var pitchDeltaLocal = new RbfxQuaternion
            {
                W = cs,
                X = right.X * sn,
                Y = right.Y * sn,
                Z = right.Z * sn,
            };
            rotation = Multiply(rotation, pitchDeltaLocal); // yaw 後に横軸回りを足す
            ShotLog($"[HairSet] 試作 EVSALIA_WIG_PITCH={pitch:0.0}° 右軸(Head ローカル)=({right.X:F2},{right.Y:F2},{right.Z:F2})");
        }

        // The bangs get the same rotation so they stay aligned with the wig.
        RbfxBridge.NodeSetRotation(_wigNodeHandle, rotation);
        if (RbfxSceneUtilities.IsHandleValid(_bangsNodeHandle)) RbfxBridge.NodeSetRotation(_bangsNodeHandle, rotation);

        // Slider values go in unscaled along each axis: up 2 with forward -1 gives 2·up −
        // 1·forward.
        var cmUnit = Math.Max(_unitsPerMeter, 0.001f) * 0.01f;
        var position = new RbfxVector3(
            (up.X * upCm + right.X * sideCm + forward.X * fwdCm) * cmUnit,
            (up.Y * upCm + right.Y * sideCm + forward.Y * fwdCm) * cmUnit,
            (up.Z * upCm + right.Z * sideCm + forward.Z * fwdCm) * cmUnit);
        RbfxBridge.NodeSetPosition(_wigNodeHandle, position);

        // 単位と頭幅の倍率が主、スライダーの倍率（0.85–1.15）は微調整。
        var adjust = _unitsPerMeter * _headWidthScale * scaleMul;
        // Example: 100 units per metre, a head-width scale of 1.02 and a slider of 1.10 give a
        // uniform scale of 112.2.
        RbfxBridge.NodeSetScale(_wigNodeHandle, new RbfxVector3(adjust, adjust, adjust));
        // The bangs get the same offset and scale as the wig.
        if (RbfxSceneUtilities.IsHandleValid(_bangsNodeHandle))
        {
            // 前髪は本体とまったく同じ調整に載せる。
            var bangsPosition = new RbfxVector3(
                (up.X * upCm + right.X * sideCm + forward.X * fwdCm) * cmUnit,
                (up.Y * upCm + right.Y * sideCm + forward.Y * fwdCm) * cmUnit,
                (up.Z * upCm + right.Z * sideCm + forward.Z * fwdCm) * cmUnit);
            RbfxBridge.NodeSetPosition(_bangsNodeHandle, bangsPosition);
            RbfxBridge.NodeSetScale(_bangsNodeHandle, new RbfxVector3(adjust, adjust, adjust));
        }
    }

    /// <summary>首振り前の Head の世界回転を 1 度だけ読んで記録する（土台）。失敗したら false。</summary>
    private bool EnsureHeadRestCaptured()
    {
        // Cached per body; LoadBody clears the flag.
        if (_headRestCaptured) return true;
        if (!RbfxSceneUtilities.IsHandleValid(_headBoneNodeHandle)) return false;

        // Written straight into the field. A failed read leaves the flag false, so the next call
        // tries again.
        var result = RbfxBridge.NodeGetWorldRotation(_headBoneNodeHandle, out _headRestWorldRotation);
        if (result != RbfxApiResult.Ok) return false;

        _headRestCaptured = true;
        return true;
    }

    /// <summary>
    /// Negates the vector part, which for a unit quaternion gives its inverse.
    /// </summary>
    private static RbfxQuaternion Conjugate(RbfxQuaternion q) =>
        new() { W = q.W, X = -q.X, Y = -q.Y, Z = -q.Z };

    /// <summary>
    /// Rotates v by q in the two-cross-product form, which assumes q has unit length.
    /// </summary>
    private static RbfxVector3 Rotate(RbfxQuaternion q, RbfxVector3 v)
    {
        // t = 2(q.xyz × v)、v' = v + w*t + (q.xyz × t)
        var tx = 2f * (q.Y * v.Z - q.Z * v.Y);
        var ty = 2f * (q.Z * v.X - q.X * v.Z);
        var tz = 2f * (q.X * v.Y - q.Y * v.X);
        return new RbfxVector3(
            v.X + q.W * tx + (q.Y * tz - q.Z * ty),
            v.Y + q.W * ty + (q.Z * tx - q.X * tz),
            v.Z + q.W * tz + (q.X * ty - q.Y * tx));
    }

    /// <summary>色ボタン・ツマミの操作で髪色を更新する。</summary>
    private void OnWigColorChanged(object? sender, EventArgs e) => ApplyWigColor();

    /// <summary>
    /// Needs a material and a delta-HSV texture. HairColorScale turns level and tone into Cd, Hue
    /// and Multi, which go to the bangs material and then the wig material. The label shows level
    /// and tone only when the wig write succeeds.
    /// </summary>
    private void ApplyWigColor()
    {
        if (!RbfxSceneUtilities.IsHandleValid(_wigMaterialHandle)) return;
        // A freshly attached wig gets level 8 with tone index 0 unless the controls were moved.
        var (cd, hue, multi) = FromLevelTone(_hairLevel, _colorIndex);
        // Baked-colour textures cannot be recoloured, so nothing is written and the status asks
        // for a delta PNG.
        if (!_wigTextureIsDelta)
        {
            SetStatus("このカツラは色を焼き込んだテクスチャなので、色を変えられない。" +
                      $"{Path.GetFileName(_wigTexturePath)} を ΔHSV の PNG に差し替えること。", ok: false);
            return;
        }
        // The bangs are coloured first, and their result is not checked.
        if (RbfxSceneUtilities.IsHandleValid(_bangsMaterialHandle))
            WigAttacher.SetHairColor(_bangsMaterialHandle, cd, hue, multi, msg => { });

        if (WigAttacher.SetHairColor(_wigMaterialHandle, cd, hue, multi, msg => { }))
        {
            // Clamped so an out-of-range index still names a tone.
            var toneName = HairTones[Math.Clamp(_colorIndex, 0, HairTones.Length - 1)].Name;
            HairLevelLabel.Text = $"レベル {_hairLevel:F0}／{toneName}";
        }
        else
        {
            SetStatus("髪色の変更に失敗。ログを確認すること。", ok: false);
        }
    }

    private void OnHairLevelChanged(object? sender, ValueChangedEventArgs e)
    {
        // The slider spans 4 to 20, like LevelMin and LevelMax. The value is kept unrounded and
        // shown with no decimals.
        _hairLevel = (float)e.NewValue;
        ApplyWigColor();
    }

    private void OnHairSheenChanged(object? sender, ValueChangedEventArgs e)
    {
        // Stored even without a wig on, so the next attach applies it.
        _hairSheen = (float)e.NewValue;
        HairSheenLabel.Text = _hairSheen.ToString("F2");
        if (RbfxSceneUtilities.IsHandleValid(_wigMaterialHandle))
            WigAttacher.SetHairSheen(_wigMaterialHandle, _hairSheen, msg => { });
    }

    private void OnResetHeadClicked(object? sender, EventArgs e)
    {
        // Setting the slider to 0 fires ValueChanged only if the value changes, so the direct call
        // covers a slider already at 0.
        HeadYawSlider.Value = 0;
        ApplyHeadRotation();
    }

    /// <summary>自動撮影の進行ログを標準出力へ流す。</summary>
    private static void ShotLog(string message) => Console.WriteLine(message);

    /// <summary>
    /// 自動撮影（EVSALIA_AUTORUN=hair-shots）と計測（hair-bench）。体を読み、カツラを順に装着して
    /// 各視点の画面を一時フォルダへ保存する（計測ではフレームレートを記録する）。
    /// </summary>
    private async Task HairShotsAsync()
    {
        ShotLog("[HairShots] ===== 開始 =====");
        // Defaults to h165_muscular. An unknown id gives index -1, which Math.Max turns into the
        // first pattern, and the id is then read again so logs and file names show the body
        // actually used.
        var bodyId = Environment.GetEnvironmentVariable("EVSALIA_BODY") ?? "h165_muscular";
        _bodyIndex = Math.Max(0, BodyMeshLoader.Patterns.ToList().FindIndex(p => p.BodyId == bodyId));
        UpdateBodyButton();
        bodyId = BodyMeshLoader.Patterns[_bodyIndex].BodyId;

        // EVSALIA_FACE=1 loads the body with the newest or chosen face.
        var withFace = Environment.GetEnvironmentVariable("EVSALIA_FACE") == "1";
        var sheenTag = "";
        // EVSALIA_SHEEN is stored before any wig goes on, so every attach applies it, and the tag
        // records it in file names: 0.5 gives _艶0.5.
        if (float.TryParse(Environment.GetEnvironmentVariable("EVSALIA_SHEEN"), NumberStyles.Float,
                CultureInfo.InvariantCulture, out var sheen))
        {
            _hairSheen = sheen;
            sheenTag = $"_艶{sheen:F1}";
        }

        await BodyAssetInstaller.EnsureInstalledAsync(bodyId);
        await EarAttacher.EnsureModelsAsync(msg => ShotLog(msg));
        var loaded = withFace ? await LoadBodyWithFaceAsync() : LoadBody();
        // A failed load ends the run and logs the status text that explains it.
        if (!loaded)
        {
            ShotLog("[HairShots] 体を読めなかった: " + StatusLabel.Text);
            return;
        }
        ShotLog(
            $"[HairShots] 体型 {bodyId}／顔 {(withFace ? "本人（" + _lastFaceDisplayName + "）" : "シード")}" +
            $"／頭幅の倍率 {_headWidthScale:F4}／ライト 高さ {RbfxLightHeightOffset:0}cm 明るさ {RbfxLightIntensity:0.00}" +
            $"／絵 {(Environment.GetEnvironmentVariable("EVSALIA_ALBEDO") == "0" ? "焼いたそのまま" : "平坦化")}");

        // EVSALIA_WIGS is a comma-separated list whose entries are trimmed, with empty ones
        // dropped; an empty list means every wig.
        var filter = (Environment.GetEnvironmentVariable("EVSALIA_WIGS") ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Shots go to evsalia_hair_shots in the temp folder.
        var dir = Path.Combine(Path.GetTempPath(), "evsalia_hair_shots");
        var bench = Environment.GetEnvironmentVariable("EVSALIA_AUTORUN") == "hair-bench";
        // The bench measures a no-wig baseline first, before any wig is attached.
        if (bench)
            await BenchAsync("（カツラなし）");
        Directory.CreateDirectory(dir);

        // Putting 'none' in the filter adds a set of shots taken before any wig is attached.
        if (filter.Contains("none"))
        {
            await Task.Delay(800);
            await ShootViewsAsync(dir, bodyId, withFace, "カツラなし");
        }

        for (var wig = 0; wig < _wigFiles.Length; wig++)
        {
            var wigName = Path.GetFileNameWithoutExtension(_wigFiles[wig]).Replace("_headlocal", "");
            // Names are compared without _headlocal, with or without a wig_ prefix: for
            // wig_bob_headlocal.glb, both 'bob' and 'wig_bob' match.
            if (filter.Length != 0 && !filter.Any(f => wigName == "wig_" + f || wigName == f))
                continue;

            _wigIndex = wig;
            UpdateWigButton();
            // Takes the same path as the button; success is judged afterwards by the wig node
            // handle.
            OnAttachWigClicked(null, EventArgs.Empty);
            if (!RbfxSceneUtilities.IsHandleValid(_wigNodeHandle)
                || _lastWigMdlPath != Path.ChangeExtension(_wigFiles[wig], ".mdl"))
            {
                ShotLog("[HairShots] " + wigName + ": 装着できなかった: " + StatusLabel.Text);
                continue;
            }

            // Each wig's tag starts from the sheen tag, and each override below adds its part only
            // when it takes effect.
            var tag = sheenTag;
            if (Environment.GetEnvironmentVariable("EVSALIA_HAIRCROWN") == "0")
            {
                // EVSALIA_HAIRCROWN=0 zeroes the HairCrown shader parameter on the wig material
                // only.
                RbfxBridge.MaterialSetShaderParameterVector4(_wigMaterialHandle, "HairCrown", new RbfxVector4(0f, 0f, 0f, 0f));
                tag += "_接線";
            }

            if (Environment.GetEnvironmentVariable("EVSALIA_HAIRBAKE") is { Length: > 0 } bakeSpec)
            {
                // Expects three invariant-culture numbers separated by commas, such as '1,0.5,2';
                // any other count is ignored.
                var bake = bakeSpec.Split(',').Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();
                if (bake.Length == 3 && WigAttacher.SetHairBake(_wigMaterialHandle, bake[0], bake[1], bake[2]))
                    tag += $"_焼{bake[0]:0.#}-{bake[1]:0.#}-{bake[2]:0.#}";
            }

            if (Environment.GetEnvironmentVariable("EVSALIA_HAIRHSV") is { Length: > 0 } hsvSpec)
            {
                // Three values go straight to SetHairColor as Cd, Hue and Multi, on bangs and wig,
                // without the level and tone.
                var hsv = hsvSpec.Split(',').Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();
                if (hsv.Length == 3 && RbfxSceneUtilities.IsHandleValid(_bangsMaterialHandle))
                    WigAttacher.SetHairColor(_bangsMaterialHandle, hsv[0], hsv[1], hsv[2], null);
                if (hsv.Length == 3 && WigAttacher.SetHairColor(_wigMaterialHandle, hsv[0], hsv[1], hsv[2], null))
                    tag += $"_色{hsv[0]:0}-{hsv[1]:0}-{hsv[2]:0}";
            }

            if (Environment.GetEnvironmentVariable("EVSALIA_HAIRENV") is { Length: > 0 } envSpec)
            {
                var env = envSpec.Split(',').Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();
                // Two or three values are accepted, and a missing third goes in as 0.
                if (env.Length is 2 or 3
                    && RbfxBridge.MaterialSetShaderParameterVector4(_wigMaterialHandle, "HairEnv",
                        new RbfxVector4(env[0], env[1], env.Length > 2 ? env[2] : 0f, 0f)) == RbfxApiResult.Ok)
                {
                    tag += $"_映り込み{env[0]:0.###}-{env[1]:0.##}" + (env.Length > 2 ? $"-影{env[2]:0.##}" : "");
                }
            }

            // A positive EVSALIA_HAIRDIFF sets MatDiffColor to that grey with alpha 1.
            if (float.TryParse(Environment.GetEnvironmentVariable("EVSALIA_HAIRDIFF"), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var diff)
                && diff > 0f
                && RbfxBridge.MaterialSetShaderParameterVector4(_wigMaterialHandle, "MatDiffColor",
                    new RbfxVector4(diff, diff, diff, 1f)) == RbfxApiResult.Ok)
            {
                tag += $"_明るさ{diff:0.##}";
            }

            if (Environment.GetEnvironmentVariable("EVSALIA_HAIRNSIGN") is { Length: > 0 } signSpec)
            {
                // Three signs for SetBakedNormalSign; the tag prints them with explicit signs, so
                // 1,-1,1 gives +1-1+1.
                var sign = signSpec.Split(',').Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();
                if (sign.Length == 3 && WigAttacher.SetBakedNormalSign(_wigMaterialHandle, sign[0], sign[1], sign[2]))
                    tag += $"_符号{sign[0]:+0;-0}{sign[1]:+0;-0}{sign[2]:+0;-0}";
            }

            // A positive EVSALIA_HAIRDEBUG value goes into the X channel of HairDebug.
            if (float.TryParse(Environment.GetEnvironmentVariable("EVSALIA_HAIRDEBUG"), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var debugMode)
                && debugMode > 0f)
            {
                RbfxBridge.MaterialSetShaderParameterVector4(_wigMaterialHandle, "HairDebug", new RbfxVector4(debugMode, 0f, 0f, 0f));
                tag += $"_確認表示{debugMode:F0}";
            }

            // Gives the new wig 800 ms before measuring or shooting.
            await Task.Delay(800);
            if (bench)
                await BenchAsync(wigName);
            else
                await ShootViewsAsync(dir, bodyId, withFace, wigName + tag);
        }

        // Returns to the interactive head framing when the run ends.
        FrameCameraOnBody();
        ShotLog("[HairShots] 画面を " + dir + " に保存した");
        ShotLog("[HairShots] ===== 終了 =====");
        SetStatus("画面の保存が終わった。" + dir, ok: true);
    }

    /// <summary>
    /// フレームレートの計測（EVSALIA_AUTORUN=hair-bench）。カメラを最初の視点に置いて 1 秒待ち、
    /// 5 秒間のフレーム統計とメモリーを記録する。
    /// </summary>
    private async Task BenchAsync(string label)
    {
        // Uses the first default view and ignores EVSALIA_SHOTVIEWS; without a Head position
        // nothing is measured.
        if (RbfxBridge.NodeGetWorldPosition(_headBoneNodeHandle, out var head) != RbfxApiResult.Ok) return;
        // One centimetre in mesh units: 1 for centimetre meshes and 0.01 for metre meshes, so a
        // distance of 90 becomes 90 or 0.9.
        var meter = Math.Max(_unitsPerMeter, 0.001f) * 0.01f;
        var dist = ShotViews[0].Dist * meter;
        SetCameraPerspectiveForScene(dist, CameraFovYDeg);
        SetOrbitTarget(new RbfxVector3(head.X, head.Y + ShotViews[0].OffsetY * meter, head.Z), dist, ShotViews[0].Az, ShotViews[0].El);
        await Task.Delay(1000);

        // After 1 s to settle, frame stats are collected over 5 s.
        BeginFrameStats();
        await Task.Delay(5000);
        var (count, treeMean, tree95, treeMax, meanMs) = EndFrameStats();
        var ws = Environment.WorkingSet;
        // fps is 1000 divided by the mean frame time, so 16.7 ms gives about 59.9. Working set and
        // GC heap are shown in MiB.
        ShotLog(
            $"[HairBench] {label}: フレーム {count}（{1000.0 / Math.Max(meanMs, 1e-3):F1} fps）" +
            $"  Tick 平均 {treeMean:F2}ms  95%点 {tree95:F2}ms  最大 {treeMax:F2}ms" +
            $"  メモリー {ws / 1048576.0:F0}MB  GC {GC.GetTotalMemory(false) / 1048576.0:F0}MB");
    }

    /// <summary>自動撮影の視点（方位・仰角は度、距離と注視点の上げ幅は cm）。</summary>
    private static readonly (string Label, float Az, float El, float Dist, float OffsetY)[] ShotViews =
    {
        ("1正面", 0f, 0f, 90f, 0f),
        ("2斜め", 40f, 0f, 90f, 0f),
        ("3横", 90f, 0f, 90f, 0f),
        ("4背面", 180f, 0f, 90f, 0f),
        ("5真上", 0f, 80f, 90f, 0f),
        ("6見上げ", 20f, -35f, 90f, 0f),
        ("7前髪寄り", 25f, 5f, 40f, 9f),
        ("8耳寄り右", 90f, 0f, 35f, 0f),
        ("9耳寄り左", -90f, 0f, 35f, 0f),
        ("10耳斜め後ろ", 150f, 5f, 40f, 0f),
        ("11少し上から", 0f, 15f, 90f, 0f),
        ("12正面寄り", 0f, 0f, 45f, 0f),
    };

    /// <summary>
    /// 撮影の視点。EVSALIA_SHOTVIEWS=名前:方位:仰角:距離[:上げ幅];… で差し替えられる（無効なら既定）。
    /// </summary>
    private static (string Label, float Az, float El, float Dist, float OffsetY)[] ResolveShotViews()
    {
        // Example: 'front:0:0:90;high:0:30:60:5' gives two views, the second aimed 5 cm above the
        // head joint. Items with fewer than four fields are dropped, and if none remain the
        // defaults are used.
        var spec = Environment.GetEnvironmentVariable("EVSALIA_SHOTVIEWS");
        if (string.IsNullOrWhiteSpace(spec)) return ShotViews;
        var parsed = new List<(string Label, float Az, float El, float Dist, float OffsetY)>();
        foreach (var item in spec.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            var fields = item.Split(':');
            if (fields.Length < 4) continue; // 不正な指定は無視する。
            parsed.Add((fields[0],
                float.Parse(fields[1], CultureInfo.InvariantCulture),
                float.Parse(fields[2], CultureInfo.InvariantCulture),
                float.Parse(fields[3], CultureInfo.InvariantCulture),
                fields.Length > 4 ? float.Parse(fields[4], CultureInfo.InvariantCulture) : 0f));
        }
        return parsed.Count > 0 ? parsed.ToArray() : ShotViews;
    }

    /// <summary>
    /// For each view, aims at the Head joint raised by OffsetY, from the view's distance and
    /// angles, waits 400 ms and saves the frame. The frame is copied into dir under a name built
    /// from body, face mode, label, view and distance.
    /// </summary>
    private async Task ShootViewsAsync(string dir, string bodyId, bool withFace, string label)
    {
        foreach (var view in ResolveShotViews())
        {
            // The Head position is read again for each view; a failed read stops the remaining
            // views.
            if (RbfxBridge.NodeGetWorldPosition(_headBoneNodeHandle, out var head) != RbfxApiResult.Ok) break;
            var meter = Math.Max(_unitsPerMeter, 0.001f) * 0.01f;
            var shotDist = view.Dist * meter;
            // Portrait surfaces get a wider vertical angle from ShotFovYDeg.
            SetCameraPerspectiveForScene(shotDist, ShotFovYDeg());
            SetOrbitTarget(new RbfxVector3(head.X, head.Y + view.OffsetY * meter, head.Z), shotDist, view.Az, view.El);
            await Task.Delay(400);

            // A failed save skips only this view.
            if (RbfxBridge.SaveVisualProof() != RbfxApiResult.Ok)
            {
                ShotLog($"[HairShots] {label} {view.Label}: 画面を保存できなかった err={RbfxBridge.GetLastError()}");
                continue;
            }
            var source = VisualProofPath;
            if (!File.Exists(source)) continue;
            // Overwrites a file of the same name from an earlier run.
            File.Copy(source, Path.Combine(dir,
                $"{bodyId}_{(withFace ? "本人" : "シード")}_{label}_{view.Label}_距離{view.Dist:F0}cm.png"), overwrite: true);
        }
        ShotLog(
            $"[HairShots] {label}: {ResolveShotViews().Length} 視点を保存（3D " +
            $"{Body3DSurface.Width:0.##}×{Body3DSurface.Height:0.##}・縦の画角 {ShotFovYDeg():0.#}°）");
    }

    /// <summary>縦画角 40° がそのまま使える面の縦横比の基準。</summary>
    private const double ShotReferenceAspect = 1.45;

    /// <summary>
    /// 撮影時の縦画角。面が横長なら 40°、縦長なら横の見え方を保つよう縦画角を広げる。
    /// </summary>
    private float ShotFovYDeg()
    {
        var width = Body3DSurface.Width;
        var height = Body3DSurface.Height;
        // Landscape or square surfaces, and a surface not yet sized, keep 40°.
        if (width <= 0 || height <= 0 || width / height >= 1.0) return CameraFovYDeg;
        // Keeps the horizontal view that a surface 1.45 times as wide as tall would have at 40°.
        // For 600×800 (aspect 0.75), 2·atan(tan 20° × 1.45 / 0.75) ≈ 70°.
        return (float)(Math.Atan(Math.Tan(CameraFovYDeg * Math.PI / 360.0) * ShotReferenceAspect / (width / height)) * 360.0 / Math.PI);
    }

    private void OnDumpBonesClicked(object? sender, EventArgs e)
    {
        if (!RbfxSceneUtilities.IsHandleValid(_bodyNodeHandle))
        {
            SetStatus("先に人体メッシュを読み込むこと。", ok: false);
            return;
        }
        var names = WigAttacher.ListDescendantNames(_bodyNodeHandle);
        ShotLog("[HairSetPage] ノード: " + string.Join(", ", names));
        // Looks for a node named exactly Head after trimming spaces.
        var head = names.FirstOrDefault(n => n.Trim().Equals("Head", StringComparison.Ordinal));
        // The status reports the node count, and ok is true only when Head is found.
        SetStatus($"ノード {names.Count} 個をログに出した。" + (head != null ? "Head はある。" : "Head は見つからない。"), ok: head != null);
    }
}
