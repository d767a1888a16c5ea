/*
 * Loads the garment recipe picked by index and the user presets saved for it, then runs the recipe
 * off the UI thread to build pattern pieces, which are drawn, exported as textures and draped in
 * the 3D preview. The built pieces are cached in _generatedPieces until a parameter change empties
 * the cache. Every recipe load or parameter change also resets the convergence state, which hides
 * the save button until the drape settles again. A recipe must be loaded before pieces can be
 * built, and recipe loads run one at a time behind _recipeLoadGate.
 */
namespace NorroRia.Pages;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using NorroRia.PageModels;
using NorroRia.Pattern;
using NorroRia.Pattern.Fabric;
using NorroRia.Rbfx;
using NorroRia.Ui;

public partial class ClothingDesignPage : NorroRia.Rbfx.RbfxHostPage, NorroRia.Ui.IChromePage
{
    readonly Dictionary<string, FabricLook> _fabric = new Dictionary<string, FabricLook>(StringComparer.Ordinal);
    string _fabricTarget = "all";
    readonly HashSet<string> _fabricPicked = new HashSet<string>(StringComparer.Ordinal);
    readonly Dictionary<string, FabricDone> _fabricDone = new Dictionary<string, FabricDone>(StringComparer.Ordinal);
    readonly SemaphoreSlim _fabricGate = new SemaphoreSlim(1, 1);
    (CancellationTokenSource, Task) _fabFill = (null, Task.CompletedTask);
    readonly Dictionary<string, (DateTime, int, int, byte[])> _maskCache = new Dictionary<string, (DateTime, int, int, byte[])>(StringComparer.Ordinal);
    /// <summary>
    /// Maps a piece id to the (U, V) offset that PieceOutlines adds to every outline point; a piece
    /// with no entry here is left out of the outlines.
    /// </summary>
    readonly Dictionary<string, (double, double)> _pieceLayout = new Dictionary<string, (double, double)>(StringComparer.Ordinal);
    readonly SurfaceTouch _touch = new SurfaceTouch();
    readonly Dictionary<string, Button> _viewButtons = new Dictionary<string, Button>(StringComparer.Ordinal);
    readonly List<(string, Func<string>, Func<View>)> _tabs = new List<(string, Func<string>, Func<View>)>();
    readonly Dictionary<string, View> _tabViews = new Dictionary<string, View>(StringComparer.Ordinal);
    readonly Dictionary<string, Button> _tabButtons = new Dictionary<string, Button>(StringComparer.Ordinal);
    readonly List<Action> _refreshers = new List<Action>();
    string _tab = "garment";
    bool _3dShown = true;
    TaskCompletionSource<bool> _targetReady = new TaskCompletionSource<bool>();
    readonly SemaphoreSlim _opGate = new SemaphoreSlim(1, 1);
    readonly System.Diagnostics.Stopwatch _drapeClock = new System.Diagnostics.Stopwatch();
    readonly Dictionary<string, (Entry, Switch)> _sizeEditors = new Dictionary<string, (Entry, Switch)>(StringComparer.Ordinal);
    readonly List<string> _upatNumbers = new List<string>();
    /// <summary>
    /// Created once and reused for every build; BuildSelectedRecipeAsync calls it on a worker
    /// thread through Task.Run.
    /// </summary>
    readonly GarmentRecipeRunner _recipeRunner = GarmentRecipeRunner.CreateDefaultRunner();
    /// <summary>
    /// Holds only presets whose recipe id and parameter schema version both match the loaded
    /// recipe, as filtered in LoadPresetChoicesAsync.
    /// </summary>
    readonly List<GarmentUserPreset> _userPresets = new List<GarmentUserPreset>();
    readonly ClothingDesignPageModel _viewModel = new ClothingDesignPageModel();
    /// <summary>
    /// An empty array means nothing has been built for the current design values, and
    /// OnUpdatePreviewClicked rebuilds in that case.
    /// </summary>
    PatternPiece[] _generatedPieces = Array.Empty<PatternPiece>();
    readonly ClothingPatternDrawable _drawable = new ClothingPatternDrawable();
    readonly Dictionary<string, string> _pbrBaseColorSources = new Dictionary<string, string>(StringComparer.Ordinal);
    string _autoBodyGender = string.Empty;
    /// <summary>
    /// One-slot semaphore, so a second recipe load waits until the first has finished.
    /// </summary>
    readonly SemaphoreSlim _recipeLoadGate = new SemaphoreSlim(1, 1);
    string _lastNecklineRatioDiagnostic = string.Empty;
    string _lastGuideDiagnostic = string.Empty;
    readonly Dictionary<string, List<(double, double)[]>> _frontGuideRoll = new Dictionary<string, List<(double, double)[]>>(StringComparer.Ordinal);
    readonly Dictionary<string, List<(double, double)>> _frontGuideButtons = new Dictionary<string, List<(double, double)>>(StringComparer.Ordinal);
    readonly Dictionary<string, List<(double, double)[]>> _frontGuideOutline = new Dictionary<string, List<(double, double)[]>>(StringComparer.Ordinal);
    readonly Dictionary<string, List<(double, double)[]>> _frontGuideLapel = new Dictionary<string, List<(double, double)[]>>(StringComparer.Ordinal);
    string _frontGuideSource = "?";
    readonly Dictionary<string, double> _frontGuideUvPerM = new Dictionary<string, double>(StringComparer.Ordinal);
    float _modestyScale = 1f;
    ulong[] _crossSectionHandles = Array.Empty<ulong>();
    bool _bodyVisible = true;
    bool _clothVisible = true;
    int[] _clothPinnedVertices = Array.Empty<int>();
    SectorPanelMesh[] _drapeSectorPanels = Array.Empty<SectorPanelMesh>();
    CollarGorgeAnchor[] _drapeCollarGorgeAnchors = Array.Empty<CollarGorgeAnchor>();
    LapelShape[] _drapeLapels = Array.Empty<LapelShape>();
    Vec3[] _clothBodyWorldVertices = Array.Empty<Vec3>();
    int[][] _drapeGarmentTriangles = Array.Empty<int[]>();
    PanelId[] _drapeTrianglePanels = Array.Empty<PanelId>();
    (int, int)[] _drapeLapPairs = Array.Empty<(int, int)>();
    int[] _drapeButtonVertices = Array.Empty<int>();
    double _drapeLapClearanceCm = 0.55;
    readonly List<(ulong, ulong, ulong, string)> _heldLayerNodes = new List<(ulong, ulong, ulong, string)>();
    ClothPanelRender[] _heldClothPanels = Array.Empty<ClothPanelRender>();
    string _dressStage2Note = string.Empty;
    readonly System.Diagnostics.Stopwatch _clothWallClock = new System.Diagnostics.Stopwatch();
    /// <summary>
    /// NaN, PositiveInfinity and the -1 count in these fields mean no measurement yet;
    /// ResetConvergenceState restores exactly these values.
    /// </summary>
    float _convergenceNetDisplacementCm = float.NaN;
    float _convergenceQuietestMovingAvgCm = float.PositiveInfinity;
    readonly Dictionary<string, string> _patternTexturePaths = new Dictionary<string, string>(StringComparer.Ordinal);
    /// <summary>
    /// These queues are cleared together with their running sums on reset, so each moving average
    /// starts from an empty window.
    /// </summary>
    readonly Queue<float> _convergenceDispHistory = new Queue<float>();
    readonly Queue<float> _convergenceStrainHistory = new Queue<float>();
    string _convergenceLastSummary = "収束状況: 未開始";
    float _lastConvergenceAvgDisplacementCm = float.NaN;
    float _lastConvergenceMaxStrain = float.NaN;
    int _lastConvergenceInsideCount = -1;
    float _lastConvergenceMaxPenetrationCm = float.NaN;
    float _clothWorldScale = 1f;
    string _innerLayerWhyNot = "まだ一度も収束していません";
    readonly List<ulong> _divisionCylinderNodes = new List<ulong>();
    readonly List<ulong> _clearanceSectionNodes = new List<ulong>();

    public ClothingDesignPage()
    {
        InitializeComponent();
        BindingContext = _viewModel;
        PatternGraphicsView.Drawable = _drawable;
        SurfaceSnap.Attach(Body3DSurface, "衣装の頁", Console.WriteLine);
        BuildUi();
        // The handler invalidates first, so the UI refresh that follows already sees the emptied
        // piece cache and the reset convergence label.
        _viewModel.ParametersChanged += (_, _) =>
        {
            InvalidateDesignState();
            OnParametersChangedUi();
        };
        // Puts the convergence label into its initial text and hides the save button before any
        // drape has run.
        ResetConvergenceState();
        // The body display is only updated when BodyMeshLoader already has patterns loaded.
        if (BodyMeshLoader.Patterns.Count > 0)
        {
            UpdateBodyDisplayAsync();
        }
    }

    /// <summary>
    /// In short mode only the summary is shown. In detailed mode the blank details are dropped and
    /// the rest are joined by newlines, so SetStatus("A", "", "B") shows "A" then "B" on two lines.
    /// </summary>
    private void SetStatus(string summary, params string[] details)
    {
        if (!ShowDetailedCheckOutput)
        {
            StatusLabel.Text = summary;
            return;
        }

        IEnumerable<string> extraLines = details.Where(s => !string.IsNullOrWhiteSpace(s));
        StatusLabel.Text = string.Join("\n", new[] { summary }.Concat(extraLines));
    }

    /// <summary>収束したと言わない表示は、まだ収束していない扱い。</summary>
    private void UpdateConvergenceUi(string text) => UpdateConvergenceUi(text, false);

    /// <summary>
    /// 収束判定の表示と「この形」ボタンの有効状態をまとめて更新する。
    /// </summary>
    private void UpdateConvergenceUi(string text, bool isConverged)
    {
        ConvergenceStatusLabel.Text = text;
        // The save button is both shown and enabled only while the drape is reported as converged.
        SaveDrapeStateButton.IsVisible = isConverged;
        SaveDrapeStateButton.IsEnabled = isConverged;
        OnConvergenceUiChanged(isConverged);
    }

    /// <summary>
    /// 着せ付け・型紙生成の開始時に呼ぶ。
    /// </summary>
    private void ResetConvergenceState(string reasonText = "収束状況: 未開始")
    {
        // Every counter, history window, peak value and timer is cleared, so a new drape or
        // pattern is never judged against samples from the previous one.
        _isClothConverged = false;
        _convergenceSampleCounter = 0;
        _convergenceStableSamples = 0;
        _convergenceTotalSamples = 0;
        _convergenceDispHistory.Clear();
        _convergenceStrainHistory.Clear();
        _convergenceDispHistorySum = 0f;
        _convergenceStrainHistorySum = 0f;
        // Drops the stored positions, so the next sample has no earlier frame to compare against.
        _convergencePreviousPositions = null;
        _convergencePeakDisplacementCm = 0f;
        // MIN の初期値は最大値にしておくと、最初に観測した値が必ず MIN になる
        _convergenceQuietestMovingAvgCm = float.PositiveInfinity;
        _convergencePlateauSamples = 0;
        _clothSimulatedSeconds = 0.0;
        _clothWallClock.Reset();
        _clothStepMsTotal = 0.0;
        _clothStepCount = 0;
        _convergenceHistory = null;
        _convergenceHistoryWrite = 0;
        _convergenceHistoryFilled = 0;
        // ここで "0" を入れてしまうと既定テクスチャの型紙から計った 0 と先入観込みで読んでしまうので NaN。
        _convergenceNetDisplacementCm = float.NaN;
        _convergenceLastSummary = reasonText;
        _lastConvergenceAvgDisplacementCm = float.NaN;
        _lastConvergenceMaxStrain = float.NaN;
        _lastConvergenceInsideCount = -1;
        _lastConvergenceMaxPenetrationCm = float.NaN;

        // Always ends unconverged, which hides and disables the save button.
        UpdateConvergenceUi(reasonText, isConverged: false);
    }

    private async Task LoadSelectedRecipeAsync()
    {
        // The gate is taken before the try, so the finally releases only a slot this call actually
        // holds.
        await _recipeLoadGate.WaitAsync();
        // The id is read after the gate is acquired, so a queued load uses the selection as it
        // stands when that load runs.
        string recipeId = SelectedRecipeId();
        try
        {
            await _viewModel.LoadRecipeAsync(recipeId);
            await LoadPresetChoicesAsync();
            // Convergence is reset only after both the recipe and its presets have loaded; on
            // failure the message goes to the status and the exception is not rethrown.
            ResetConvergenceState("収束状況: レシピを読み込みました");
            SetStatus((_viewModel.Recipe?.Name ?? recipeId) + "レシピを読み込みました。パラメータを設定して「型紙を生成」を実行してください。");
        }
        catch (Exception ex)
        {
            SetStatus("衣服レシピの読み込みに失敗: " + ex.Message);
        }
        finally
        {
            _recipeLoadGate.Release();
        }
    }

    private string SelectedRecipeId()
    {
        // An index outside the choice list falls back to the first choice, so -1 yields
        // GarmentChoices[0].Item2.
        int index = _garmentIndex;
        if (index < 0 || index >= GarmentChoices.Length)
        {
            return GarmentChoices[0].Item2;
        }
        return GarmentChoices[index].Item2;
    }

    private async Task LoadPresetChoicesAsync()
    {
        // When no recipe is loaded, the list stays empty and the chips are refreshed with no
        // presets.
        _userPresets.Clear();
        if (_viewModel.Recipe != null)
        {
            IReadOnlyList<GarmentUserPreset> storedPresets = await GarmentUserPresetStore.LoadAsync();
            // Matching on the schema version as well as the id keeps out presets whose parameters
            // were saved under a different parameter layout.
            _userPresets.AddRange(storedPresets.Where(item =>
                item.RecipeId == _viewModel.Recipe.Id
                && item.ParameterSchemaVersion == _viewModel.Recipe.ParameterSchemaVersion));
        }
        // Clears the selected preset name before the chips are redrawn.
        _presetName = null;
        RefreshPresetChips();
    }

    private void InvalidateDesignState()
    {
        _generatedPieces = Array.Empty<PatternPiece>();
        ResetConvergenceState("収束状況: 設計値の変更により未開始");
    }

    /// <summary>
    /// Every exception is caught here, so none escape this event handler; the finally re-enables
    /// the buttons even when generation fails.
    /// </summary>
    private async void OnGeneratePatternClicked(object sender, EventArgs e)
    {
        try
        {
            SetButtonsEnabled(false);
            PatternPiece[] pieces = await BuildSelectedRecipeAsync();
            DrawPatternPieces(pieces);
            await ExportPatternTexturesAsync(pieces);
            // The status reports the panel count plus the neckline and front-guide diagnostics
            // written during the build.
            SetStatus($"{_viewModel.Recipe?.Name ?? "衣服"}型紙を生成しました: {pieces.Length}パネル"
                + $"\n{_lastNecklineRatioDiagnostic}\n{_lastGuideDiagnostic}");
        }
        catch (Exception ex)
        {
            SetStatus("型紙生成に失敗: " + ex.Message);
        }
        finally
        {
            SetButtonsEnabled(true);
        }
    }

    private async void OnUpdatePreviewClicked(object sender, EventArgs e)
    {
        try
        {
            // Only builds when no pieces are cached. Unlike the generate button, this path leaves
            // the buttons enabled and exports no textures.
            if (_generatedPieces.Length == 0)
            {
                DrawPatternPieces(await BuildSelectedRecipeAsync());
            }
            await StartDrapeAsync(false);
        }
        catch (Exception ex)
        {
            SetStatus("3Dプレビュー更新に失敗: " + ex.Message);
        }
    }

    private async Task<PatternPiece[]> BuildSelectedRecipeAsync()
    {
        // Throws when no recipe is loaded; both callers catch this and show it in the status.
        GarmentRecipe recipe = _viewModel.Recipe ?? throw new InvalidOperationException("衣服レシピを読み込んでください。");
        BasicTorsoFile torso = await LoadBasicTorsoAsync();
        ResolvedParameters parameters = ReadResolvedParameters();

        // Cleared first, so a recipe without T-shirt torso parameters shows no stale neckline
        // ratios.
        _lastNecklineRatioDiagnostic = string.Empty;
        if (HasTShirtTorsoParameters)
        {
            PatternParams patternParams = TShirtPatternParamsAdapter.ToPatternParams(parameters);
            bool frontOverridden = _viewModel.ExplicitOverrides.ContainsKey("neckline.dropFront");
            bool backOverridden = _viewModel.ExplicitOverrides.ContainsKey("neckline.dropBack");
            // Shows both drop ratios to four decimals and marks each side whose value came from an
            // explicit override rather than from the derived value.
            _lastNecklineRatioDiagnostic =
                $"適用中の襟下がり比率: 前={patternParams.FrontNecklineDropRatio:F4}{(frontOverridden ? "(手動上書き)" : "")} "
                + $"後={patternParams.BackNecklineDropRatio:F4}{(backOverridden ? "(手動上書き)" : "")}";
        }

        // The runner works on a worker thread so the UI stays responsive; the result is then
        // copied into the array that serves as the piece cache.
        PatternBuildResult result = await Task.Run(() => _recipeRunner.Run(recipe, torso, parameters));
        _generatedPieces = result.Pieces.ToArray();

        WeldedGarment garment = result.Garment;
        if (garment is not null)
        {
            var guideNotes = new List<string>();
            // Front-opening guides are built only when the runner returned a welded garment;
            // otherwise the guide diagnostic records that none was available.
            BuildFrontOpeningGuidesFromPieces(garment, _generatedPieces, guideNotes);
            _lastGuideDiagnostic = string.Join(" ", guideNotes);
        }
        else
        {
            _lastGuideDiagnostic = "前開きの下描き:型紙側の衣服が取れず";
        }

        return _generatedPieces;
    }

    private List<(string, double[])> PieceOutlines(IReadOnlyList<PatternPiece> pieces)
    {
        var outlines = new List<(string, double[])>();
        foreach (PatternPiece piece in pieces)
        {
            if (!_pieceLayout.TryGetValue(piece.Id, out (double, double) offset))
            {
                continue;
            }

            // Each edge is stored as (smaller, larger) index, so a shared edge is counted once
            // from each of its triangles. With triangles (0,1,2) and (2,1,3), edge (1,2) counts 2
            // and the other four edges count 1.
            var edgeUseCounts = new Dictionary<(int, int), int>();
            foreach (int[] triangle in piece.Triangles)
            {
                for (int corner = 0; corner < 3; corner++)
                {
                    int start = triangle[corner];
                    int end = triangle[(corner + 1) % 3];
                    (int, int) edge = start < end ? (start, end) : (end, start);
                    edgeUseCounts[edge] = edgeUseCounts.GetValueOrDefault(edge) + 1;
                }
            }

            var segments = new List<double>();
            foreach (KeyValuePair<(int, int), int> entry in edgeUseCounts)
            {
                // Only edges used by exactly one triangle lie on the piece boundary; interior
                // edges count 2 and are skipped.
                if (entry.Value != 1)
                {
                    continue;
                }

                int start = entry.Key.Item1;
                int end = entry.Key.Item2;
                // Each boundary segment adds four numbers, start U, start V, end U and end V, all
                // shifted by the piece's layout offset. The segments follow dictionary order and
                // are not chained into a path.
                segments.Add(piece.U[start] + offset.Item1);
                segments.Add(piece.V[start] + offset.Item2);
                segments.Add(piece.U[end] + offset.Item1);
                segments.Add(piece.V[end] + offset.Item2);
            }

            outlines.Add((piece.Id, segments.ToArray()));
        }
        return outlines;
    }
}
