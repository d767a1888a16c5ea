/*
 * Builds the garment design screen's controls, arranges them for wide or narrow windows, and turns
 * parameter keys, groups and units into display text. BuildUi creates the buttons, view bar,
 * control panel and bottom tab bar, registers the four tabs, layers the pattern image beneath
 * everything, and wires drag, pinch and wheel input to the 3D camera. ApplyLayout places the view
 * bar, panel and tab bar into RootGrid rows and columns when the page crosses the wide/narrow
 * threshold. FitTabTexts then shrinks the tab captions until they fit the bar. The test hooks only
 * read state, such as busy status, pattern piece sizes, cloth simulation progress and camera
 * orbit.
 */
using NorroRia.Localization;
using NorroRia.Pattern;
using NorroRia.Rbfx;
using NorroRia.Ui;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Path = Microsoft.Maui.Controls.Shapes.Path;
using static NorroRia.Localization.Str;

namespace NorroRia.Pages;

/// <summary>服のデザイン画面。布シムで服を体に着せ、寸法を調整して型紙をつくる。</summary>
public partial class ClothingDesignPage : RbfxHostPage, IChromePage
{
    /// <summary>検査用：保存ボタン。</summary>
    internal Button SaveButtonForCheck => _saveButton;
    /// <summary>検査用：「正面から見る」button.</summary>
    internal Button FrontButtonForCheck => _frontButton;
    /// <summary>検査用：操作中か。</summary>
    internal bool BusyForCheck => _opGate.CurrentCount == 0;
    /// <summary>検査用：最後の型紙生成にかかった時間（ms）。</summary>
    internal double LastPatternMsForCheck => _lastPatternMs;
    /// <summary>検査用：いま生成されている型紙の片数。</summary>
    internal int PieceCountForCheck => _generatedPieces.Length;
    /// <summary>検査用：型紙の片を横に並べた幅（各片の幅の和）と、片の高さの最大。</summary>
    internal (double W, double H) PatternSizeForCheck => _generatedPieces.Length == 0 ? (0d, 0d)
        : (Enumerable.Sum(_generatedPieces, p => p.U.Length == 0 ? 0d : Enumerable.Max(p.U) - Enumerable.Min(p.U)),
           Enumerable.Max(_generatedPieces, p => p.V.Length == 0 ? 0d : Enumerable.Max(p.V) - Enumerable.Min(p.V)));
    /// <summary>検査用：いま出ている寸法の列の数。</summary>
    internal int SizeRowCountForCheck => _sizeEditors.Count;
    /// <summary>検査用：いま出ている寸法の列。</summary>
    internal IReadOnlyDictionary<string, (Entry, Switch)> SizeEditorsForCheck => _sizeEditors;
    /// <summary>検査用：生地の button の数（素材と柄）。</summary>
    internal int FabricButtonCountForCheck =>
        _fabMaterialCards?.Items.Count + _fabPatternCards?.Items.Count ?? 0;
    /// <summary>検査用：選んでいるプリセットの名前。</summary>
    internal string PresetNameForCheck => _presetName;
    /// <summary>検査用：ユーザープリセットの一覧。</summary>
    internal IReadOnlyList<GarmentUserPreset> PresetsForCheck => _userPresets;
    /// <summary>検査用：布のパネルが表示されているか。</summary>
    internal bool ClothShownForCheck => _clothPanels is { Length: > 0 };
    /// <summary>検査用：布シムを進めている最中か。</summary>
    internal bool SteppingForCheck => _clothStepping;
    /// <summary>検査用：布シムが収束したか。</summary>
    internal bool ConvergedForCheck => _isClothConverged;
    /// <summary>検査用：布シムで進めたシミュレーション秒数。</summary>
    internal double SimSecondsForCheck => _clothSimulatedSeconds;
    /// <summary>検査用：最後に保存したバリアントのフォルダ。</summary>
    internal string LastSavedVariantDirForCheck => _lastSavedVariantDir;
    /// <summary>検査用：いま出ている進行表示の文字。</summary>
    internal string ProgressTextForCheck => _progress.Text ?? "";
    /// <summary>検査用：出ている報せ</summary>
    internal string NoticeForCheck => _notice.Text ?? "";
    /// <summary>検査用：カメラの周回角度・傾き・距離。</summary>
    internal (float Angle, float Tilt, float Distance) OrbitForCheck => (OrbitAngles.Item1, OrbitAngles.Item2, OrbitDistance);
    /// <summary>検査用：操作パネル。</summary>
    internal View? PanelForCheck => _panel;
    /// <summary>検査用：タブ id に対応するタブの中身（なければ null）。</summary>
    internal View? TabViewForCheck(string id) => _tabViews.GetValueOrDefault(id);
    /// <summary>検査用：プリセットのチップ行。</summary>
    internal ChipRow PresetChipsForCheck => _presetChips;
    /// <summary>検査用：服の種類のカード行。</summary>
    internal CardRow GarmentCardsForCheck => _garmentCards;

    /// <summary>ユーザーに見せるパラメータか。</summary>
    internal static bool IsUserParameter(ParameterDefinition d) =>
        !d.Advanced && d.Group is not ("ドレープ(布シム)" or "詳細") && !d.Help.Contains("使っていない", StringComparison.Ordinal) &&
        (RatioRowsShown.Contains(d.Key) || d.Type is "bool" or "boolean" || (d.Type == "number" && d.Unit.Length > 0 && d.Unit != "頂点"));

    /// <summary>訳がないものは、そのまま出す。</summary>
    private static string ParamName(ParameterDefinition d)
    {
        // Dots in the key become underscores, so a key such as "a.b" is looked up as "GParam_a_b".
        var text = Str.Get("GParam_" + d.Key.Replace('.', '_'));
        // A result that still starts with the prefix counts as a missing translation, and the
        // definition's own label is shown instead.
        return text.StartsWith("GParam_", StringComparison.Ordinal) ? d.Label : text;
    }
    /// <summary>
    /// Groups with no entry in GroupKeys keep their raw name.
    /// </summary>
    private static string GroupName(string group) =>
        GroupKeys.TryGetValue(group, out var key) ? Str.Get(key) : group;

    /// <summary>
    /// Both degree spellings become the symbol and the four counter words are localised. Any other
    /// unit is shown as it is.
    /// </summary>
    private static string UnitText(string unit) => unit switch
    {
        "deg" or "度" => "°",
        "個" => Str.Get("GUnit_ko"),
        "本" => Str.Get("GUnit_hon"),
        "枚" => Str.Get("GUnit_mai"),
        "倍" => Str.Get("GUnit_bai"),
        _ => unit
    };

    /// <summary>
    /// The index is clamped into the table, so -1 shows the first garment and an index past the end
    /// shows the last, instead of throwing.
    /// </summary>
    private static string GarmentName(int index) => Str.Get(GarmentChoices[Math.Clamp(index, 0, GarmentChoices.Length - 1)].Item1);

    /// <summary>
    /// Creates every control the other methods touch. ApplyLayout, ShowTab and UpdateTitle run only
    /// after the panel and tab bar exist.
    /// </summary>
    private void BuildUi()
    {
        // Set first, so the static Instance points at this page before any handler created below
        // can fire.
        Instance = this;
        StatusLabel = new Label { Text = "未実行", FontSize = 11, TextColor = Theme.Muted, LineBreakMode = LineBreakMode.WordWrap };
        ConvergenceStatusLabel = new Label { Text = "収束状況: 未開始", FontSize = 11, TextColor = Theme.Muted, LineBreakMode = LineBreakMode.WordWrap };
        BodyNameLabel = new Label { Text = "(未選択)", FontSize = 11, VerticalOptions = LayoutOptions.Center };
        BodyHeightEntry = new Entry { Text = "165", Keyboard = Keyboard.Numeric, FontSize = 12, WidthRequest = 70 };

        GeneratePatternButton = Btn("型紙を生成", "cloth_dev_generate", OnGeneratePatternClicked);
        UpdatePreviewButton = Btn(Cloth_Update3D, "cloth_update3d", async (_, _) => await Update3DAsync());
        DrapeGarmentButton = Btn(Cloth_Drape, "cloth_drape", async (_, _) => await DrapeAsync());
        SaveDrapeStateButton = Btn(Cloth_KeepShape, "cloth_keep", async (_, _) => await KeepShapeAsync());
        // Starts hidden. Nothing in this method shows it.
        SaveDrapeStateButton.IsVisible = false;
        _saveButton = new Button { Text = Cloth_Save, FontSize = 14, Padding = new Thickness(12, 4), MinimumHeightRequest = 40, VerticalOptions = LayoutOptions.Center, AutomationId = "cloth_save" };
        _saveButton.Clicked += async (_, _) => await SavePresetAsync(false);

        List<View> viewBits = [];
        // Each view-mode button is stored in _viewButtons under the same id that SetViewMode
        // receives.
        foreach (var (id, label) in new[] { ("3d", Cloth_View3D), ("pattern", Cloth_ViewPattern), ("both", Cloth_ViewBoth) })
        {
            var vid = id;
            var b = SmallButton(label, "cloth_view_" + id, (_, _) => SetViewMode(vid));
            _viewButtons[id] = b;
            viewBits.Add(b);
        }
        viewBits.Add(_frontButton = SmallButton(Cloth_Front, "cloth_front", (_, _) => FrameFront()));
        // Only on WinUI, two extra buttons call Zoom with fixed factors of 0.85 and 1.18.
        if (DeviceInfo.Current.Platform == DevicePlatform.WinUI)
        {
            viewBits.Add(SmallButton(Cloth_ZoomIn, "cloth_zoom_in", (_, _) => Zoom(0.85)));
            viewBits.Add(SmallButton(Cloth_ZoomOut, "cloth_zoom_out", (_, _) => Zoom(1.18)));
        }

        _notice = new Label { FontSize = 12, TextColor = Theme.Muted, VerticalOptions = LayoutOptions.Center, LineBreakMode = LineBreakMode.WordWrap, AutomationId = "cloth_notice" };
        _viewBar = new Grid {
            Padding = new Thickness(8, 4),
            ColumnSpacing = 4,
            BackgroundColor = Theme.Bg,
        };
        // Each button gets an Auto column in order. A final Star column holds _notice, so the
        // notice takes the leftover width and wraps inside it.
        for (int i = 0; i < viewBits.Count; i++) { _viewBar.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto)); _viewBar.Add(viewBits[i], i); }
        _viewBar.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        _viewBar.Add(_notice, viewBits.Count);
        _tabScroll = new ScrollView { Padding = new Thickness(12, 8, 12, 12) };
        _panel = new Grid { BackgroundColor = Theme.Bg, Children = { _tabScroll } };

        // 下のタブ
        _tabBar = new Grid { BackgroundColor = Theme.Surface, HeightRequest = 52, ColumnSpacing = 0 };
        // This order sets the tab column order and the order FitTabTexts walks. Each entry pairs
        // an id, a caption getter and the method that builds the tab's content.
        _tabs.Add(("garment", () => Cloth_TabGarment, BuildGarmentTab));
        _tabs.Add(("size", () => Cloth_TabSize, BuildSizeTab));
        _tabs.Add(("fabric", () => Cloth_TabFabric, BuildFabricTab));
        _tabs.Add(("fit", () => Cloth_TabFit, BuildFitTab));
        _tabs.Add(("dev", () => "開発", BuildDevTab));
        for (int i = 0; i < _tabs.Count; i++)
        {
            var (id, label, _) = _tabs[i];
            _tabBar.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            // The caption getter is called only once here, so the caption is fixed when the page
            // is built.
            var b = new Button { Text = label(), FontSize = 13, Padding = new Thickness(2, 0), CornerRadius = 0, BorderWidth = 0, BackgroundColor = Colors.Transparent, TextColor = Theme.Muted, LineBreakMode = LineBreakMode.NoWrap, MinimumHeightRequest = 48, AutomationId = "cloth_tab_" + id };
            var tid = id;
            b.Clicked += (_, _) => ShowTab(tid);
            // A button whose id is "dev" is marked through DevUi. FitTabTexts later counts only
            // visible buttons.
            if (id == "dev") DevUi.Mark(b);
            _tabButtons[id] = b;
            _tabBar.Add(b, i, 0);
        }
        // Refits whenever the bar's width changes, because the share each tab gets decides the
        // font size.
        _tabBar.SizeChanged += (_, _) => FitTabTexts();
        DevUi.Changed += () =>
        {
            // If the dev tab is hidden while it is current, the page falls back to the garment tab
            // so no hidden tab stays selected.
            if (!DevUi.Visible && _tab == "dev") ShowTab("garment");
            FitTabTexts();
        };
        // 操作バー・パネル・タブを RootGrid に載せ、型紙の絵は最奥に据える。
        RootGrid.Children.Add(_viewBar);
        RootGrid.Children.Add(_panel);
        RootGrid.Children.Add(_tabBar);
        _patternImage = new Image { Aspect = Aspect.Fill, BackgroundColor = Colors.White, AutomationId = "cloth_pattern_image", InputTransparent = true };
        // Inserted at index 0, so the white pattern image is drawn below every other RootGrid
        // child. InputTransparent lets touches reach the views drawn over it.
        RootGrid.Children.Insert(0, _patternImage);
        PatternGraphicsView.BackgroundColor = Colors.Transparent;
        PatternGraphicsView.SizeChanged += (_, _) => RenderPatternImage();
        AttachPatternTouch();
        // Layout reruns on every size change, but ApplyLayout skips the work unless the
        // wide/narrow state flips. The direct call after it returns early while the page has no
        // size.
        SizeChanged += (_, _) => ApplyLayout();
        ApplyLayout();
        // 指でずらして回し、ピンチ・ホイールで寄る・離れる。
        _touch.Attach(Body3DSurface);
        _touch.Dragged += (_, d) =>
        {
            // Drags are ignored until _prepared is set. The horizontal movement is negated and
            // scaled by 0.45, and the vertical movement is scaled by
            // 0.30, giving OrbitCamera's first two arguments.
            if (_prepared) OrbitCamera((float)(-d.X * 0.45), (float)(d.Y * 0.30), 1f);
        };
        _touch.Pinched += f =>
        {
            // A pinch factor of zero or less is dropped, which also avoids dividing by zero. A
            // factor of 2 becomes Zoom(0.5).
            if (f > 0) Zoom(1 / f);
        };
        // The wheel delta becomes exp(-d*0.01), clamped to 0.8–1.25 per event. For example, d = 10
        // gives about 0.905, while d = 100 would give 0.37 and is held at 0.8.
        _touch.Wheel += d => Zoom(Math.Clamp(Math.Exp(-d * 0.01), 0.8, 1.25));
        ShowTab("garment");
        UpdateTitle();
    }

    private static Button SmallButton(string text, string id, EventHandler h)
    {
        var b = new Button { Text = text, FontSize = 13, Padding = new Thickness(10, 2), MinimumHeightRequest = 40, LineBreakMode = LineBreakMode.NoWrap, AutomationId = id };
        b.Clicked += h;
        return b;
    }

    /// <summary>
    /// Unlike SmallButton, these fill the available width, wrap long text and are at least 44 high.
    /// </summary>
    private static Button Btn(string text, string id, EventHandler h)
    {
        var b = new Button { Text = text, FontSize = 14, Padding = new Thickness(12, 6), MinimumHeightRequest = 44, LineBreakMode = LineBreakMode.WordWrap, AutomationId = id, HorizontalOptions = LayoutOptions.Fill };
        b.Clicked += h;
        return b;
    }

    /// <summary>タブの幅に収まるよう文字の大きさを決め、見えているタブだけを列に並べ直す。</summary>
    private void FitTabTexts()
    {
        // Nothing can be fitted before the bar has a width, or when every tab is hidden.
        if (_tabBar.Width <= 0) return;
        int visibleCount = _tabButtons.Values.Count(b => b.IsVisible);
        if (visibleCount == 0) return;
        // Each visible tab gets an equal share. A 300-wide bar with 4 visible tabs gives w = 75,
        // so fitting starts at size 14; w = 60 starts at 13.
        double w = _tabBar.Width / visibleCount;
        double size = w >= 72 ? 14 : w >= 56 ? 13 : 12;
        // Buttons without a handler cannot be measured yet, so they are left out of the test.
        var measurable = _tabButtons.Values.Where(b => b.IsVisible && b.Handler != null).ToList();
        // Lowers the size in 0.5 steps while any measured caption is wider than its share minus
        // one. The loop stops at 10, so captions may still overflow at that size.
        while (size > 10 && measurable.Any(b =>
        {
            // The candidate size is applied only for measuring and the old size is restored at
            // once, so the loop itself leaves the buttons unchanged.
            double old = b.FontSize;
            b.FontSize = size;
            double width = ((IView)b).Measure(double.PositiveInfinity, double.PositiveInfinity).Width;
            b.FontSize = old;
            return width > w - 1;
        }))
        {
            size -= 0.5;
        }
        int col = 0;
        // Columns are rebuilt from scratch. The final size goes to every button, but only visible
        // ones get a column, so visible tabs stay packed in _tabs order.
        _tabBar.ColumnDefinitions.Clear();
        foreach (var (id, _, _) in _tabs)
        {
            var b = _tabButtons[id];
            b.FontSize = size;
            if (b.IsVisible)
            {
                _tabBar.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
                Grid.SetColumn(b, col++);
            }
        }
    }

    /// <summary>
    /// With no explicit mode, wide windows show both views and narrow ones show 3D. Before the
    /// first layout, _wide has no value and counts as narrow.
    /// </summary>
    private string CurrentViewMode => _viewMode ?? (_wide.GetValueOrDefault() ? "both" : "3d");

    /// <summary>横長なら左に操作・右に見る所、縦なら見る所が上・操作が下に並べる。</summary>
    private void ApplyLayout()
    {
        if (Width <= 0 || Height <= 0) return;
        // Wide needs a width of at least 700 and a landscape shape. For example, 1024×768 is wide
        // and 800×1200 is narrow.
        bool wide = Width >= 700 && Width > Height;
        // The grid is rebuilt only when the state flips. On the first call _wide has no value, so
        // the comparison fails and the layout is always built.
        if (_wide == wide) return;
        _wide = wide;
        RootGrid.RowDefinitions.Clear();
        RootGrid.ColumnDefinitions.Clear();
        if (wide)
        {
            // In the wide layout, a fixed 380 column holds the panel above the tab bar. The two
            // star columns to its right form the viewing area, and the view bar spans both of them
            // in the bottom row.
            RootGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(380)));
            RootGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            RootGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            RootGrid.RowDefinitions.Add(new RowDefinition(GridLength.Star));
            RootGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            Put(_panel, 0, 0);
            Put(_tabBar, 1, 0);
            Put(_viewBar, 1, 1, 1, 2);
        }
        else
        {
            RootGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            // In the narrow layout, two half-star rows sit on top, then the view bar, then the
            // panel in a one-star row, then the tab bar. The top two rows together get the same
            // height as the panel.
            RootGrid.RowDefinitions.Add(new RowDefinition(new GridLength(0.5, GridUnitType.Star)));
            RootGrid.RowDefinitions.Add(new RowDefinition(new GridLength(0.5, GridUnitType.Star)));
            RootGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            RootGrid.RowDefinitions.Add(new RowDefinition(new GridLength(1, GridUnitType.Star)));
            RootGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            Put(_viewBar, 2, 0);
            Put(_panel, 3, 0);
            Put(_tabBar, 4, 0);
        }
        Console.WriteLine($"[ClothingPage] 配置：{(wide ? "広い（左に操作・右に見る所）" : "縦（見る所が上・操作が下）")}・頁 {Width:0}×{Height:0}");
        // Called after every switch, once the new rows and columns exist.
        PlaceViews();
    }

    /// <summary>
    /// Spans are always reset and default to 1. Otherwise a span from one layout, such as the view
    /// bar's two columns when wide, would carry into the other.
    /// </summary>
    private static void Put(View v, int row, int col, int rowSpan = 1, int colSpan = 1)
    {
        Grid.SetRow(v, row);
        Grid.SetColumn(v, col);
        Grid.SetRowSpan(v, rowSpan);
        Grid.SetColumnSpan(v, colSpan);
    }
}
