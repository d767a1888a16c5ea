/*
 * Builds the makeup page's controls and switches them between a side-by-side arrangement and a
 * stacked arrangement as the page resizes. BuildUi creates the view bar, one button per tab, and a
 * single scroll area whose content ShowTab swaps; each tab's view is built on first use and then
 * cached. It also wires touch gestures to painting and zoom. OnAppearing picks the actor to show,
 * either a pending one or the first sample, then loads catalog sample info and the saved makeup
 * setting, and always completes _targetReady so that waiters continue even after a failure.
 * OnDisappearing bumps _prepareGen so that in-flight actor preparation is discarded.
 */
using System.Text.Json.Nodes;
using NorroRia.Localization;
using NorroRia.Rbfx;
using NorroRia.Storage;
using NorroRia.Studio;
using NorroRia.Ui;
using Microsoft.Maui.Graphics;

namespace NorroRia.Pages;

/// <summary>
/// MakeupPage のレイアウト構築。
/// </summary>
public partial class MakeupPage : RbfxHostPage, IChromePage
{
    /// <summary>種類ごとの初期レイヤー（既定値）。</summary>
    static MakeupLayer DefaultLayer(string type, string id) => type switch
    {
        "overallTone" => new()
        {
            Id = id, Type = type,
            Saturation = 1f, Brightness = 1f, Opacity = 1f, ApplyToBody = true,
        },
        "eyeshadow" => new()
        {
            Id = id, Type = type, Color = "#9A6B8C", Opacity = 0.35f,
            Blend = "multiply", Feather = 24f,
        },
        "eyeliner" => new()
        {
            Id = id, Type = type, Color = "#4B2E32", Opacity = 0.85f, Feather = 3f,
            Line = new() { Width = 6f, InnerScale = 0f, OuterScale = 1.6f, Extend = 0.08f, LiftDeg = 12f },
        },
        "underEye" => new()
        {
            Id = id, Type = type, Color = "#F6D8D3", Opacity = 0.24f, Feather = 6f,
            Line = new() { Width = 12f, InnerScale = 1f, OuterScale = 1f, Start = 0.20f, End = 0.80f },
        },
        "eyebrow" => new()
        {
            Id = id, Type = type, Color = "#4A3528", Opacity = 0.45f,
            Blend = "multiply", Feather = 6f,
        },
        "blush" => new()
        {
            Id = id, Type = type, Color = "#E88A8A", Opacity = 0.18f, Feather = 40f,
            Scale = [0.7f, 0.7f],
        },
        "lipstick" => new()
        {
            Id = id, Type = type, Color = "#B0304A", Opacity = 0.45f,
            Blend = "multiply", Feather = 12f,
        },
        "gloss" => new()
        {
            Id = id, Type = type, Color = "#FFFFFF", Opacity = 1f, Feather = 21f,
            Gloss = new() { Target = "specular", Width = 0.5f, Center = 0.45f, Height = 0.45f, Upper = 0.5f, Power = 40f },
        },
        "glitter" => new()
        {
            Id = id, Type = type, Color = "#FFF6E8", Opacity = 0.3f,
            Glitter = new() { Target = "paint" },
        },
        _ => new()
        {
            Id = id, Type = "stroke", Color = "#B0304A", Opacity = 0.45f,
            Blend = "multiply", Feather = 8f,
        },
    };

    /// <summary>
    /// Calls ApplyLayout before ShowTab, so the grid is arranged before the first tab's content and
    /// panels are built and refreshed.
    /// </summary>
    void BuildUi()
    {
        Instance = this;
        _saveButton = new Button
        {
            Text = Str.Makeup_Save, FontSize = 14, Padding = new Thickness(12, 4),
            MinimumHeightRequest = 40, VerticalOptions = LayoutOptions.Center, AutomationId = "makeup_save",
        };
        _saveButton.Clicked += async (_, _) => await SaveAsync(false);
        _frontButton = SmallButton(Str.Makeup_Front, "makeup_front", (_, _) => FrameCameraOnHead());
        _bareButton = SmallButton(Str.Makeup_CompareBare, "makeup_bare", async (_, _) => await ToggleBareFaceAsync());
        _notice = new Label
        {
            FontSize = 12, TextColor = Theme.Muted, VerticalOptions = LayoutOptions.Center,
            LineBreakMode = LineBreakMode.WordWrap, AutomationId = "makeup_notice",
        };
        _viewBar = new Grid
        {
            Padding = new Thickness(8, 4), ColumnSpacing = 6, BackgroundColor = Theme.Bg,
        };
        // The order of this list fixes the left-to-right column order, and the notice label always
        // takes the column after the last button.
        List<View> viewViews =
        [
            _frontButton, _bareButton,
            BuildHairButton(),
            BuildLightButton(),
        ];
        // ズームボタン（WinUI のみ）
        if (DeviceInfo.Current.Platform == DevicePlatform.WinUI)
        {
            // The two factors are not exact reciprocals: 0.85 × 1.18 ≈ 1.003, so one zoom-in
            // followed by one zoom-out returns almost, but not exactly, to the start.
            viewViews.Add(SmallButton(Str.Makeup_ZoomIn, "makeup_zoom_in", (_, _) => Zoom(0.85)));
            viewViews.Add(SmallButton(Str.Makeup_ZoomOut, "makeup_zoom_out", (_, _) => Zoom(1.18)));
        }
        for (int i = 0; i < viewViews.Count; i++)
        {
            // Auto columns size each button to its own text.
            _viewBar.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            _viewBar.Add(viewViews[i], column: i);
        }
        // The single Star column gives the notice all remaining width, and its WordWrap mode lets
        // long messages wrap instead of pushing the buttons aside.
        _viewBar.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        _viewBar.Add(_notice, column: viewViews.Count);

        _tabScroll = new ScrollView { Padding = new Thickness(12, 8, 12, 12) };
        // ShowTab only ever replaces _tabScroll.Content, so this panel and its scroll view persist
        // across tab switches.
        _panel = new Grid { BackgroundColor = Theme.Bg, Children = { _tabScroll } };

        _tabBar = new Grid
        {
            BackgroundColor = Theme.Surface, HeightRequest = 52, ColumnSpacing = 0,
        };
        // Each entry holds an id, a function that reads the label text, and a builder that ShowTab
        // runs only the first time the tab is shown; part tabs pass their id and part list to the
        // shared BuildPartTab.
        _tabs.Add(("pick", () => Str.Makeup_TabPick, BuildPickTab));
        _tabs.Add(("base", () => Str.Makeup_TabBase, () => BuildPartTab("base", BaseParts)));
        _tabs.Add(("eyes",  () => Str.Makeup_TabEyes,  () => BuildPartTab("eyes",  EyeParts)));
        _tabs.Add(("brow",  () => Str.Makeup_TabBrow,  () => BuildPartTab("brow",  BrowParts)));
        _tabs.Add(("cheek", () => Str.Makeup_TabCheek, () => BuildPartTab("cheek", CheekParts)));
        _tabs.Add(("lips",  () => Str.Makeup_TabLips,  () => BuildPartTab("lips",  LipParts)));
        _tabs.Add(("brush", () => Str.Makeup_TabBrush, BuildBrushTab));
        for (int i = 0; i < _tabs.Count; i++)
        {
            (string id, Func<string> textFn, _) = _tabs[i];
            _tabBar.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            Button button = new()
            {
                Text = textFn(), FontSize = 13, Padding = new Thickness(2, 0),
                CornerRadius = 0, BorderWidth = 0, BackgroundColor = Colors.Transparent,
                TextColor = Theme.Muted, LineBreakMode = LineBreakMode.NoWrap,
                MinimumHeightRequest = 48, AutomationId = $"makeup_tab_{id}",
            };
            string tabId = id;
            button.Clicked += (_, _) => ShowTab(tabId);
            if (id == "dev") { DevUi.Mark(button); }
            _tabButtons[id] = button;
            _tabBar.Add(button, column: i);
        }
        // Column width changes with the bar width, so labels are refitted on every resize.
        _tabBar.SizeChanged += (_, _) => FitTabTexts();
        DevUi.Changed += () =>
        {
            // If the dev tab becomes hidden while it is active, the page falls back to the pick
            // tab; the visible count may also have changed, so the labels are refitted too.
            if (!DevUi.Visible && _tab == "dev") { ShowTab("pick"); }
            FitTabTexts();
        };

        // These are added without a row or column; ApplyLayout assigns their positions.
        RootGrid.Children.Add(_viewBar);
        RootGrid.Children.Add(_panel);
        RootGrid.Children.Add(_tabBar);

        SizeChanged += (_, _) => ApplyLayout();
        // ApplyLayout returns without doing anything while the page has no size yet; the
        // SizeChanged handler registered above does the real arrangement once the page is
        // measured.
        ApplyLayout();

        Body3DSurface.AutomationId = "makeup_surface";
        _touch.Attach(Body3DSurface);
        _touch.Began += OnTouchBegan;
        _touch.Dragged += OnTouchDragged;
        _touch.Ended += OnTouchEnded;
        _touch.Cancelled += EndStroke;
        // A positive pinch factor is inverted, so spreading two fingers to f = 2 calls Zoom(0.5),
        // the same direction as the zoom-in button.
        _touch.Pinched += f => { if (f > 0) { Zoom(1 / f); } };
        // The wheel delta is turned into an exponential factor and clamped: d = 10 gives about
        // 0.905, d = 120 gives exp(-1.2) ≈ 0.30 clamped to 0.8, and d = -120 gives about 3.32
        // clamped to 1.25.
        _touch.Wheel += d => Zoom(Math.Clamp(Math.Exp(-d * 0.01), 0.8, 1.25));

        // Showing the pick tab builds its content and refreshes all panels; UpdateTitle then shows
        // the name with no unsaved marker.
        ShowTab("pick");
        UpdateTitle();
    }

    static Button SmallButton(string text, string id, EventHandler h)
    {
        // Shared style for the view-bar buttons; NoWrap keeps each label on one line.
        Button b = new()
        {
            Text = text, FontSize = 13, Padding = new Thickness(10, 2), MinimumHeightRequest = 40,
            LineBreakMode = LineBreakMode.NoWrap, AutomationId = id,
        };
        b.Clicked += h;
        return b;
    }

    /// <summary>
    /// 下タブバーのラベルを、全タブ同じサイズで 1 行に収まる最大のサイズにし、
    /// 見えるタブだけで列を詰めて並べ直す。
    /// </summary>
    void FitTabTexts()
    {
        // The bar has no width before its first layout, and visible would be zero if every tab is
        // hidden, so both cases exit to avoid dividing by zero.
        if (_tabBar.Width <= 0) { return; }
        int visible = _tabButtons.Values.Count(b => b.IsVisible);
        if (visible == 0) { return; }
        // Example: a 390-wide bar with 7 visible tabs gives colW ≈ 55.7, so the starting size is
        // 13.
        double colW = _tabBar.Width / visible;
        double size = colW >= 64 ? 14 : colW >= 52 ? 13 : 12;
        // Only buttons that have a handler can be measured, so buttons not yet realized do not
        // block shrinking.
        List<Button> buttons = [.. _tabButtons.Values.Where(b => b.IsVisible && b.Handler != null)];
        // Each candidate size is tried on every button by measuring at that size and then
        // restoring the old size; the size drops by 0.5 until all labels fit within colW - 1. The
        // loop stops at 10 even if a label still does not fit.
        while (size > 10 && buttons.Any(b =>
        {
            double old = b.FontSize;
            b.FontSize = size;
            double w = ((IView)b).Measure(double.PositiveInfinity, double.PositiveInfinity).Width;
            b.FontSize = old;
            return w > colW - 1;
        }))
        {
            size -= 0.5;
        }
        int col = 0;
        // Columns are rebuilt from scratch so that only visible tabs take space; every button,
        // hidden or not, gets the same font size so a tab shown again later matches the others.
        _tabBar.ColumnDefinitions.Clear();
        // 可視タブの列を詰めて並べ直す
        foreach ((string id, _, _) in _tabs)
        {
            Button button = _tabButtons[id];
            button.FontSize = size;
            if (!button.IsVisible) { continue; }
            _tabBar.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            // Visible buttons receive consecutive columns in _tabs order, closing the gaps left by
            // hidden ones.
            Grid.SetColumn(button, col++);
        }
    }

    /// <summary>
    /// 横長では左に操作パネル・右に 3D ビュー、縦長では上から 3D ビュー / ビュー操作 /
    /// パネル / タブバーの配置に切り替える。
    /// </summary>
    void ApplyLayout()
    {
        // Spans are reset to 1 so that no placement from the other arrangement carries over.
        void Put(View v, int row, int col)
        {
            Grid.SetRow(v, row);
            Grid.SetColumn(v, col);
            Grid.SetRowSpan(v, 1);
            Grid.SetColumnSpan(v, 1);
        }

        if (Width <= 0 || Height <= 0) { return; }
        // Wide mode needs at least 700 width and landscape proportions: 800×600 is wide, while
        // 650×400 and 1000×1200 are stacked.
        bool wide = Width >= 700 && Width > Height;
        // The grid is rebuilt only when the mode flips, so ordinary resizes within one mode skip
        // this work.
        if (_wide == wide) { return; }
        _wide = wide;
        RootGrid.RowDefinitions.Clear();
        RootGrid.ColumnDefinitions.Clear();
        if (!wide)
        {
            RootGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            // The two Star rows give the 3D view and the control panel equal shares of the height
            // left after the two Auto bars.
            RootGrid.RowDefinitions.Add(new RowDefinition(new GridLength(1, GridUnitType.Star)));   // 3D
            RootGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));   // ビュー操作
            RootGrid.RowDefinitions.Add(new RowDefinition(new GridLength(1, GridUnitType.Star)));   // 操作
            RootGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));   // タブ
            Put(Body3DSurface, row: 0, col: 0);
            Put(_viewBar, row: 1, col: 0);
            Put(_panel, row: 2, col: 0);
            Put(_tabBar, row: 3, col: 0);
        }
        else
        {
            // In wide mode the control column is fixed at 380 and the 3D view takes the rest of
            // the width.
            RootGrid.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(380)));
            RootGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
            RootGrid.RowDefinitions.Add(new RowDefinition(new GridLength(1, GridUnitType.Star)));   // 操作／3D
            RootGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));                        // タブ／ビュー操作
            Put(_panel, row: 0, col: 0);
            Put(_tabBar, row: 1, col: 0);
            Put(Body3DSurface, row: 0, col: 1);
            Put(_viewBar, row: 1, col: 1);
        }

        Console.WriteLine($"[MakeupPage] 配置：{(wide ? "広い（左に操作・右に 3D）" : "縦（3D が上・操作が下）")}・頁 {Width:0}×{Height:0}");
        // Called after every rearrangement so the render view follows the 3D surface's new cell.
        SyncRenderViewPlacement();
    }

    /// <summary>
    /// タブを切り替える。タブの中身は初回に作って使い回す。
    /// </summary>
    void ShowTab(string id)
    {
        // 塗りモードは塗りタブを離れたら解く
        if (_tab == "brush" && id != "brush" && _brushMode) { SetBrushMode(false); }
        // The brush-mode check above has to read the previous _tab, so _tab is overwritten only
        // after it.
        _tab = id;
        if (!_tabViews.TryGetValue(id, out View? content))
        {
            // The light tab is not in _tabs and has its own builder; any other id must be in
            // _tabs, or First throws.
            content = id == LightTabId ? BuildLightTab()
                : _tabs.First(t => t.Item1 == id).Item3();
            _tabViews[id] = content;
        }
        _tabScroll.Content = content;
        // Only the active tab is drawn in the accent color and in bold.
        foreach (var (tabId, b) in _tabButtons)
        {
            bool active = tabId == id;
            b.TextColor = active ? Theme.Accent : Theme.Muted;
            b.FontAttributes = active ? FontAttributes.Bold : FontAttributes.None;
        }
        MarkLightButton();
        RefreshPanels();
    }

    /// <summary>全部の調整板を記録どおりに描き直す。</summary>
    void RefreshPanels()
    {
        // Each registered refresher redraws one adjustment panel from the current setting.
        foreach (Action refresh in _refreshers) { refresh(); }
    }

    void UpdateTitle()
    {
        // An empty display name falls back to the generic makeup title, and the ＊ suffix marks
        // unsaved changes.
        Title = (_displayName.Length > 0 ? _displayName : Str.Shell_Makeup)
            + (_dirty ? " ＊" : "");
    }

    void MarkDirty()
    {
        // The title is rebuilt only on the first change after a load or save.
        if (!_dirty) { _dirty = true; UpdateTitle(); }
    }

    void Notice(string text)
    {
        _notice.Text = text;
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // A fresh completion source is created on every appearance; the finally block completes it
        // whether the preparation succeeds or throws.
        _targetReady = new TaskCompletionSource<bool>();
        _prepared = false;
        _touch.Reset();
        ResetLightOnOpen();
        try
        {
            // 見本（顔・メイク・ヘア）を読む前に、初めての起動でも配布物から照らしておく。
            await StarterAssets.EnsureInstalledAsync(m => Console.WriteLine(m));
            ActorTarget? target = PendingActor;
            PendingActor = null;
            // The lash shortcut is shown only when an actor was handed in.
            _fromTailor = target != null;
            if (_lashShortcut != null) { _lashShortcut.IsVisible = _fromTailor; }
            if (target == null)
            {
                // With no pending actor, the first sample is used; if there are no samples, every
                // field is null and the body falls back to the first pattern's BodyId.
                ActorStore.Actor? first = (await ActorStore.SamplesAsync()).FirstOrDefault();
                JsonObject? looks = first?.Appearance;
                string? name = first?.Name;
                string body = looks?["body"]?.GetValue<string>() ?? BodyMeshLoader.Patterns[0].BodyId;
                string? face = looks?["face"]?.GetValue<string>();
                string? makeup = looks?["makeup"]?.GetValue<string>();
                string? wig = looks?["wig"]?.GetValue<string>();
                // Hair color is kept as raw JSON text, not read as a string value.
                string? hairColor = looks?["hair_color"]?.ToJsonString();
                target = new ActorTarget(name, body, face, makeup, wig, hairColor);
            }
            _target = target;
            await LoadSampleInfoAsync();
            LoadSetting(target.MakeupId);
            Notice(Str.Makeup_Preparing);
            // Only the first 8 characters of the face id are logged, and a dash is shown when
            // there is none.
            Console.WriteLine($"[MakeupPage] 開く：アクター「{target.Name}」・体型 {target.BodyId}・顔 {target.FaceId?[..Math.Min(8, target.FaceId.Length)] ?? "—"}・メイク {_displayName}（{(_isSample ? "見本" : "自分の")}）・ヘア {target.Wig ?? ("なし→既定 " + DefaultWigFor(target.BodyId))}");
        }
        catch (Exception e) { Console.WriteLine($"[MakeupPage] NG 開く準備：{e}"); }
        finally { _targetReady.TrySetResult(true); }
        // _checkStarted makes each autorun check start at most once for this page instance; the
        // check is dispatched rather than awaited, so OnAppearing returns first.
        if (Environment.GetEnvironmentVariable("EVSALIA_AUTORUN") == "makeup-page" && !_checkStarted)
        {
            _checkStarted = true;
            _ = Dispatcher.DispatchAsync(RunMakeupCheckAsync);
        }
        if (Environment.GetEnvironmentVariable("EVSALIA_AUTORUN") == "makeup-light" && !_checkStarted)
        {
            _checkStarted = true;
            _ = Dispatcher.DispatchAsync(RunMakeupLightCheckAsync);
        }
    }

    /// <summary>画面を外れたら、ドラッグ中だった状態を破棄し、進行中の準備を無効にする。</summary>
    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _touch.Reset();
        _previewCts?.Cancel();
        // Work already running compares against the new generation value and stops.
        _prepareGen++;  // 進行中のアクターの準備は途中で捨てる
    }

    /// <summary>
    /// 内蔵カタログから見本のメイク（自分のもの以外）の id・名前・サムネイルを読む。
    /// </summary>
    static async Task LoadSampleInfoAsync()
    {
        // Sample info is stored in static fields, so it is loaded once and shared by all page
        // instances; an empty result is retried on the next call.
        if (_sampleInfo.Count > 0)
        {
            return;
        }
        try
        {
            foreach (AssetCatalog.Asset a in (await AssetCatalog.LoadAsync())
                .Where(a => a.Kind == "makeup" && !AssetCatalog.IsMine(a)))
            {
                _sampleIds.Add(a.Id);
                _sampleInfo[a.Id] = (a.Name.Value, a.Thumb);
            }
            return;
        }
        catch (Exception e)
        {
            Console.WriteLine($"[MakeupPage] 目録を読めない：{e.Message}");
        }
    }

    void LoadSetting(string settingId)
    {
        // The setting list is re-read on every load, so settings saved since the last load are
        // found.
        _settings = MakeupSettingStore.List();
        // A null id, or an id that is not in the list, produces a new default setting.
        MakeupSettingStore.SettingEntry? entry = settingId == null ? null
            : _settings.FirstOrDefault(s => s.SettingId == settingId);
        // Strokes and their undo history are cleared before loading, so nothing from the previous
        // setting survives.
        _strokes.Clear();
        _strokeUndo.Clear();
        if (entry != null)
        {
            try
            {
                _setting = MakeupSettingStore.Load(entry);
                foreach ((string area, byte[] bytes) in MakeupSettingStore.LoadStrokes(entry, _setting))
                {
                    _strokes[area] = bytes;
                }
            }
            catch (Exception e)
            {
                Console.WriteLine($"[MakeupPage] NG メイクを読めない {settingId}：{e.Message}");
                // On a load failure, entry is cleared so the default setting is not marked as a
                // sample and its own name is shown.
                _setting = MakeupSetting.CreateDefault(Str.Makeup_NewName);
                entry = null;
            }
        }
        else
        {
            _setting = MakeupSetting.CreateDefault(Str.Makeup_NewName);
        }
        _isSample = entry != null && _sampleIds.Contains(entry.SettingId);
        // Catalog samples show their catalog name; any other setting shows its stored name.
        _displayName = entry is not null && _sampleInfo.TryGetValue(entry.SettingId, out var info)
            ? info.Item1 : _setting.Name;
        // Example: layers [overallTone, stroke, blush] select index 1; with no stroke layer, index
        // 0 is selected.
        int firstStroke = _setting.Layers.ToList().FindIndex(l => l.Type == "stroke");
        _layerIndex = firstStroke >= 0 ? firstStroke : 0;  // 最初の塗りレイヤーを選ぶ
        // A fresh load starts clean and with makeup shown, and the panels are then redrawn to
        // match.
        _dirty = false;
        _bareFace = false;
        UpdateTitle();
        RefreshPanels();
    }
}
