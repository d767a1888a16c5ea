/*
 * Lays out the pattern drawing and the 3D body in a grid according to the view mode and whether
 * the window is wide, switches the side tabs, and marks the title while the measurements differ
 * from the set last picked or saved. Parameter edits are debounced by half a second and redrawn
 * under the shared `_opGate`, which garment switching also holds, so a redraw and a switch never
 * run together. On appearing it decides which actor to dress and picks the body and garment
 * indices; on disappearing it cancels pending redraws and clears the 3D objects. Measurement sets
 * keep only the values the user changed, plus the fabric design, and picking a set applies them
 * again.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Maui.Controls;
using NorroRia.Ui;
using NorroRia.Localization;
using NorroRia.Rbfx;
using NorroRia.PageModels;
using NorroRia.Pattern;

namespace NorroRia.Pages;

/// <summary>服を設計する Page。型紙と体への着せ替えを並べ、「見る所」で型紙・体・両方を切り替える／
/// 服の種類を選ぶ・寸法を変える・寸法の組を保存して選び直す。</summary>
public partial class ClothingDesignPage : RbfxHostPage, IChromePage
{
    // ---- 並び方（横か縦か） ----
    void PlaceViews()
    {
        // `_wide` is a nullable bool, so nothing is placed until the orientation is known.
        if (_wide is not { } wide) return;
        var mode = CurrentViewMode; // "pattern" | "3d" | "both"
        // "pattern" hides only the 3D view and "3d" hides only the pattern; "both" leaves both
        // flags true.
        bool showPattern = mode != "3d", show3d = mode != "pattern";
        // In "both" each view gets its own cell; otherwise both views share one two-cell area, and
        // the visibility flags below decide which one shows.
        if (wide)
        {
            if (mode == "both") { Put(PatternGraphicsView, 0, 1, 1, 1); Put(Body3DSurface, 0, 2, 1, 1); }
            else { Put(PatternGraphicsView, 0, 1, 1, 2); Put(Body3DSurface, 0, 1, 1, 2); }
        }
        else
        {
            if (mode == "both") { Put(PatternGraphicsView, 0, 0, 1, 1); Put(Body3DSurface, 1, 0, 1, 1); }
            else { Put(PatternGraphicsView, 0, 0, 2, 1); Put(Body3DSurface, 0, 0, 2, 1); }
        }

        // 型紙の場所に写真を置く
        Grid.SetRow(_patternImage!, Grid.GetRow(PatternGraphicsView));
        // The pattern image copies the graphics view's cell and spans, so it always lies exactly
        // over the drawing; this must run after the `Put` calls above.
        Grid.SetColumn(_patternImage!, Grid.GetColumn(PatternGraphicsView));
        Grid.SetRowSpan(_patternImage!, Grid.GetRowSpan(PatternGraphicsView));
        Grid.SetColumnSpan(_patternImage!, Grid.GetColumnSpan(PatternGraphicsView));
        _patternImage!.IsVisible = showPattern;
        PatternGraphicsView.IsVisible = showPattern;
        // 3Ⅾの描き手を止める／動かす（変わらないときは見え方だけ合わせる）
        if (show3d != _3dShown) { _3dShown = show3d; Set3DShown(show3d); }
        else Body3DSurface.IsVisible = show3d;
        // Called only after the 3D surface has its new cell and visibility.
        SyncRenderViewPlacement();

        // The current mode's button is bold at full opacity; the others are dimmed to 0.6.
        foreach (var (key, button) in _viewButtons)
        {
            var current = key == mode;
            button.FontAttributes = current ? FontAttributes.Bold : FontAttributes.None;
            button.Opacity = current ? 1 : 0.6;
        }
        _frontButton.IsEnabled = show3d;                // 見る所が型紙だけの間は体へ向けない
        // When 3D comes back, the paused notice is replaced only if it is still the one shown, so
        // other notices survive; it becomes the stale-3D notice when `_stale3d` is set, otherwise
        // empty.
        if (!show3d) Notice(Str.Cloth_Paused3D);        // 止めている間は、なぜ動かないかを言う
        else if (_notice.Text == Str.Cloth_Paused3D) Notice(_stale3d ? Str.Cloth_Stale3D : "");

        // 型紙を描き直す
        PatternGraphicsView.Invalidate();
        // The drawing is always invalidated, but the raster image is rendered only while the
        // pattern is visible.
        if (showPattern) RenderPatternImage();
    }

    /// <summary>見る所を変える（「型紙だけ」では 3Ⅾを止める）。</summary>
    void SetViewMode(string mode)
    {
        _viewMode = mode;
        // `PlaceViews` does all the work: cells, pausing 3D, notices and the pattern redraw.
        PlaceViews();
        Console.WriteLine("[ClothingPage] 見る所：" + mode);
    }

    // ============================================================= タブ
    void ShowTab(string id)
    {
        _tab = id;
        // Tab views are built on first show and cached, so later visits reuse the same view with
        // its state. `First` throws if `id` is not in `_tabs`.
        if (!_tabViews.TryGetValue(id, out var view))
            _tabViews[id] = view = _tabs.First(t => t.Item1 == id).Item3();
        _tabScroll.Content = view;
        foreach (var (key, button) in _tabButtons)
        {
            var current = key == id;
            button.TextColor = current ? Ui.Theme.Accent : Ui.Theme.Muted;
            button.FontAttributes = current ? FontAttributes.Bold : FontAttributes.None;
        }
        // Runs after the swap so the tab now shown reflects the current values.
        RefreshPanels();
    }
    /// <summary>パネルの表示を、いまの値に合わせて書き換える。</summary>
    void RefreshPanels() { foreach (var refresh in _refreshers) refresh(); }

    /// <summary>つくっている服からタイトルを引き直す。</summary>
    void UpdateTitle()
    {
        var garment = GarmentName(_garmentIndex);
        // An actor name that is null or empty gives the plain garment name; a name such as "A"
        // gives the combined title.
        var title = _target?.Name is { Length: > 0 }
            ? Str.Cloth_TitleWithActor(garment, _target.Name) : garment;
        // The " ＊" suffix appears exactly while `_dirty` is true.
        Title = title + (_dirty ? " ＊" : "");
    }

    /// <summary>変えた印を付けてタイトルに出す。</summary>
    void MarkDirty()
    {
        // Only the first change after a clean state rebuilds the title.
        if (_dirty) return;
        _dirty = true;
        UpdateTitle();
    }

    void Notice(string text)
    {
        _notice.Text = text;
    }

    // ============================================================= 画面

    /// <summary>表示時。開く相手（選ばれたアクター、なければ最初のサンプル）から体型と服を決め、タイトルを整える。
    /// 自動確認の指定があれば、その確認を走らせる。</summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // A fresh source is made on every appearance and completed in `finally`, so anyone waiting
        // is released even when setup throws.
        _targetReady = new TaskCompletionSource<bool>();   // 開く相手が決まったことをテストから見る印
        _prepared = false;          // 準備が済むまで値の変更で描き直さない
        _touch.Reset();             // 持ち越した指を捨てる
        // `OnDisappearing` stops this timer.
        StartProgressTimer();
        try
        {
            // 開く相手（選ばれたアクター。なければ最初のサンプル）
            ActorTarget? target = PendingActor;
            // `PendingActor` is used once: coming back without a new selection falls back to the
            // first sample.
            PendingActor = null;
            if (target == null)
            {
                var actor = (await Storage.ActorStore.SamplesAsync()).FirstOrDefault();
                var appearance = actor?.Appearance;
                // Keeps only non-empty strings from the "garments" array; a missing array gives an
                // empty list. A non-string entry throws and is caught below, which leaves the
                // earlier defaults.
                var garments = (appearance?["garments"] as JsonArray)?
                    .Select(n => n?.GetValue<string>() ?? "").Where(s => s.Length > 0).ToList()
                    ?? new List<string>();
                var name = actor?.Name;
                // Without a "body" value, the first body pattern's id is used.
                var bodyId = appearance?["body"]?.GetValue<string>() ?? NorroRia.Rbfx.BodyMeshLoader.Patterns[0].BodyId;
                target = new ActorTarget(name, bodyId, garments);
            }
            _target = target;
            // An unknown body id falls back to index 0.
            var bodyIndex = NorroRia.Rbfx.BodyMeshLoader.Patterns.ToList().FindIndex(p => p.BodyId == target.BodyId);
            _selectedBodyIndex = bodyIndex >= 0 ? bodyIndex : 0;
            // Takes the first of the actor's garments found in `GarmentChoices`. For ["x", "y"]
            // with "y" at index 3, the indices are -1 and 3, so 3 is picked. Since
            // `FirstOrDefault` returns 0 when nothing matches, no match also means garment 0.
            var pick = target.Garments.Select(g => Array.FindIndex(GarmentChoices, c => c.Key == g)).FirstOrDefault(i => i >= 0);
            _garmentIndex = pick >= 0 ? pick : 0;
            // A newly opened actor starts clean.
            _dirty = false;
            UpdateTitle();
            Notice(Str.Cloth_Preparing);
            Console.WriteLine($"[ClothingPage] 開く：アクター「{target.Name}」・体型 {target.BodyId}・着ている服 {string.Join("+", target.Garments)} → {SelectedRecipeId()}");
        }
        catch (Exception ex) { Console.WriteLine($"[ClothingPage] NG 開く準備：{ex}"); }
        finally { _targetReady.TrySetResult(true); }

        // 自動確認
        if (Environment.GetEnvironmentVariable("ATOI_AUTORUN") == "clothing-page" && !_checkStarted)
        {
            // `_checkStarted` lets at most one automated check start per page instance, even
            // across later appearances. `DispatchAsync` queues the check, so `OnAppearing`
            // finishes first.
            _checkStarted = true;
            _ = Dispatcher.DispatchAsync(RunClothingCheckAsync);
        }
        if (Environment.GetEnvironmentVariable("ATOI_AUTORUN") == "fabric-page" && !_checkStarted)
        {
            _checkStarted = true;
            _ = Dispatcher.DispatchAsync(RunFabricCheckAsync);
        }
        if (Environment.GetEnvironmentVariable("ATOI_AUTORUN") == "user-pattern" && !_checkStarted)
        {
            _checkStarted = true;
            _ = Dispatcher.DispatchAsync(RunUserPatternCheckAsync);
        }
    }

    /// <summary>離れる（指を捨てる・描き直しを止める・動く時計を止める・3Ⅾの服と印を片付ける）。</summary>
    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        _touch.Reset();        // 指を持ち越さない
        _regenCts?.Cancel();   // 走っている型紙の描き直しをここで止める
        _prepareGen++;         // 続けている型紙作りを止める
        _progressTimer?.Stop(); // 離れたあとで動く時計を残さない
        // Scene cleanup runs only once 3D is initialised, and failures are logged so leaving the
        // page never throws.
        try { if (RbfxInitialized) { ClearCloth(); ClearHeldLayers(); ClearCrossSectionNodes(); InvalidateDivisionPointMarkers(); } }
        catch (Exception ex) { Console.WriteLine($"[ClothingPage] 片付けで例外：{ex.Message}"); }
    }

    /// <summary>3Ⅾの場面への手がかりを忘れる。</summary>
    void ForgetSceneHandles()
    {
        // Only resets fields (references to null, collections emptied, flags false); nothing here
        // touches the scene itself.
        _clothStepping = false;
        _clothSim = 0;
        _clothPanels = null;
        _appliquePatches = null;
        _poloGuidePanels = null;
        _clothParticleBuffer = null;
        _heldLayerNodes.Clear();
        _heldClothPanels = Array.Empty<ClothPanelRender>();
        _innerLayer = null;
        _wearOverInnerLayer = false;
        _keepCurrentAsHeldLayer = false;
        _divisionCylinderNodes.Clear();
        _divisionPointsVisible = false;
        _clearanceSectionNodes.Clear();
        _clearanceSectionsVisible = false;
    }

    // ============================================================= 型紙

    /// <summary>選んだ服の型紙を作り直して描く。駒が一つでもできれば true。</summary>
    async Task<bool> RedrawPatternCoreAsync()
    {
        // Times the build, drawing and texture export together.
        var sw = Stopwatch.StartNew();
        try
        {
            // Pieces are built, drawn, exported as textures, and only then is a fabric repaint
            // scheduled.
            var pieces = await BuildSelectedRecipeAsync();
            DrawPatternPieces(pieces);
            await ExportPatternTexturesAsync(pieces);
            ScheduleFabricRepaint(120);
            _lastPatternMs = sw.Elapsed.TotalMilliseconds;
            _patternCount++;
            SetStatus($"{_viewModel.Recipe?.Name ?? "衣服"}型紙を生成しました: {pieces.Length}パネル（{_lastPatternMs:0} ms）");
            // An empty result still updates the status but counts as failure.
            return pieces.Length != 0;
        }
        catch (Exception ex)
        {
            SetStatus("型紙生成に失敗: " + ex.Message);
            Console.WriteLine("[ClothingPage] NG 型紙：" + ex.Message);
            // Failures are turned into a status line and `false`, so callers only check the bool.
            return false;
        }
    }

    /// <summary>値が変わったら、少し待ってから型紙を描き直す（続けて変わったら前の分は捨てる）。</summary>
    void OnParametersChangedUi()
    {
        // `_quietParams` is set while a garment is loading and `_prepared` is false before setup,
        // so value changes made by the code itself never trigger a redraw.
        if (_quietParams || !_prepared) return;
        // Each edit cancels the previous wait. For edits 200 ms apart, only the last survives its
        // 500 ms delay, so the redraw starts 500 ms after the final edit.
        _regenCts?.Cancel();
        var cts = _regenCts = new CancellationTokenSource();
        _ = Dispatcher.DispatchAsync(async () =>
        {
            try { await Task.Delay(500, cts.Token); }
            catch (TaskCanceledException) { return; }
            if (cts.IsCancellationRequested) return;
            // Cancellation is checked again after taking the gate, because a newer edit or a
            // garment switch may have cancelled this one while it waited.
            await _opGate.WaitAsync();
            try
            {
                if (cts.IsCancellationRequested) return;
                var ok = await RedrawPatternCoreAsync();
                // The 3D body no longer matches the pattern whether or not the redraw succeeded.
                _stale3d = true;
                Notice(ok ? (_3dShown ? Str.Cloth_Stale3D : Str.Cloth_PatternUpdated) : Str.Cloth_PatternFailed);
                Console.WriteLine($"[ClothingPage] 型紙を描き直した：{(ok ? "OK" : "NG")}・駒 {_generatedPieces.Length}・{_lastPatternMs:0} ms");
            }
            finally { _opGate.Release(); }
        });
    }

    /// <summary>服の種類を替える（変えた値が残っていれば捨ててよいか確かめる）。</summary>
    async Task PickGarmentAsync(int index)
    {
        // The same garment is skipped only once prepared; before that, picking it still loads it.
        if (index == _garmentIndex && _prepared) return;
        if (_dirty && !SkipPromptsForCheck)
        {
            var answer = await Ui.Dialogs.ActionSheetAsync(this, Str.Tailor_UnsavedTitle, Str.Tailor_Cancel,
                Str.Cloth_DiscardAndSwitch);
            // The card row already shows the new pick, so cancelling selects the current garment
            // again.
            if (answer != Str.Cloth_DiscardAndSwitch)
            {
                _garmentCards.Select(GarmentChoices[_garmentIndex].Key);
                return;
            }
        }
        // The gate is taken after the prompt, so an open dialog never holds it.
        await _opGate.WaitAsync();
        var sw = Stopwatch.StartNew();
        var ok = false;
        try
        {
            // Cancelling makes a queued debounced redraw give up at its checks.
            _regenCts?.Cancel();
            _drapeStoppedByUser = false;
            _garmentIndex = index;
            // The previous garment's fabric results are dropped so they are not reused for the new
            // one.
            _fabric.Clear();
            _fabricDone.Clear();
            // Keeps the parameter changes made while loading from queueing a redraw; `finally`
            // lowers the flag again.
            _quietParams = true;
            Notice(Str.Cloth_Preparing);
            await LoadSelectedRecipeAsync();
            if (_loadedBodyPattern is { } bodyPattern)
                _viewModel.SetSizeOverrides(await GarmentDefaultsLoader.LoadAsync(bodyPattern.BodyId));
            ok = await RedrawPatternCoreAsync();
            // Drapes only when the pattern worked, 3D is shown and initialised. Otherwise
            // `_stale3d = ok`: a good pattern that was not draped is stale, and a failed one
            // leaves nothing to drape.
            if (ok && _3dShown && RbfxInitialized)
            {
                await StartDrapeAsync(false);
                _stale3d = false;
                AfterCloth3DBuilt();
            }
            else _stale3d = ok;
            Notice(!ok ? Str.Cloth_PatternFailed : _stale3d && _3dShown ? Str.Cloth_Stale3D : "");
        }
        catch (Exception ex)
        {
            Console.WriteLine("[ClothingPage] NG 服を替える：" + ex.Message);
            Notice(Str.Cloth_PatternFailed);
        }
        finally
        {
            _quietParams = false;
            _opGate.Release();
        }
        // The page is marked clean even after a failed switch, because the new garment's loaded
        // values are the starting point.
        _dirty = false;
        UpdateTitle();
        RebuildRecipeTabs();
        Console.WriteLine($"[ClothingPage] 服を替えた：{SelectedRecipeId()}・{(ok ? "OK" : "NG")}・駒 {_generatedPieces.Length}・寸法の行 {_sizeEditors.Count}・{sw.ElapsedMilliseconds} ms");
        _lastGarmentMs = sw.ElapsedMilliseconds;
        _garmentPicks++;
    }

    // ============================================================= 寸法の組
    void RefreshPresetChips()
    {
        if (_presetChips == null) return;
        // The first chip has id "" for the standard set; user sets use their name as the id, so
        // names must be unique.
        var items = new List<PickItem> { new PickItem("", Str.Cloth_PresetStandard) };
        items.AddRange(_userPresets.Select(p => new PickItem(p.Name, p.Name)));
        _presetChips.SetItems(items);
        // A null name selects the standard chip.
        _presetChips.Select(_presetName ?? "");
    }

    /// <summary>寸法の組を選ぶ — 組の替えた値と装飾を当て直す（空の id は標準）。</summary>
    void PickPreset(string id)
    {
        var name = id.Length == 0 ? null : id;
        // Starts empty, so the standard set, or a name not found, clears every override.
        var overrides = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        if (name != null)
        {
            var found = _userPresets.FirstOrDefault(p => p.Name == name);
            if (found != null) foreach (var (k, v) in found.Overrides) overrides[k] = v;
        }
        _presetName = name;
        _viewModel.ApplyOverrides(overrides);
        // The standard set, or a set without a fabric, loads a null design.
        LoadFabricDesign(name == null ? null
            : _userPresets.FirstOrDefault(p => p.Name == name)?.Fabric);
        // Picking a set counts as a clean state.
        _dirty = false;
        UpdateTitle();
        RefreshPresetChips();
        RefreshPanels();
        Console.WriteLine($"[ClothingPage] 寸法の組を選んだ：{name ?? "標準"}（替えた値 {overrides.Count}）");
    }

    /// <summary>寸法の組を保存する — いま替えた値と装飾をこの服の組として残す。</summary>
    async Task<bool> SavePresetAsync(bool asNew)
    {
        // With no recipe loaded, nothing is saved.
        if (_viewModel.Recipe is not { } recipe) return false;
        var name = _presetName;
        // Asks for a name when saving as new or when no named set is active; otherwise the current
        // set is overwritten under its name.
        if (asNew || name == null)
        {
            // A set `NameForCheck` skips the dialog.
            name = NameForCheck
                ?? await Ui.Dialogs.PromptAsync(this, Str.Cloth_SaveTitle, Str.Cloth_SaveMessage, Str.Cloth_Save, Str.Tailor_Cancel, placeholder: Str.Cloth_DefaultSetName(GarmentName(_garmentIndex)));
            name = name?.Trim();
            // A cancelled or blank name saves nothing and returns false.
            if (string.IsNullOrWhiteSpace(name)) return false;
        }
        try
        {
            await GarmentUserPresetStore.SaveAsync(new GarmentUserPreset
            {
                Name = name,
                RecipeId = recipe.Id,
                ParameterSchemaVersion = recipe.ParameterSchemaVersion,
                // いま利用者が変えた分だけ
                Overrides = new Dictionary<string, JsonElement>(_viewModel.ExplicitOverrides, StringComparer.Ordinal),
                // いま見ている装飾
                Fabric = FabricDesignJson(),
            });
            // The chip list is reloaded before the new name is selected, so that chip exists.
            await LoadPresetChoicesAsync();
            _presetName = name;
            RefreshPresetChips();
            _dirty = false;
            UpdateTitle();
            Notice(Str.Cloth_Saved(name));
            Console.WriteLine($"[ClothingPage] 寸法の組を保存した：{recipe.Id}「{name}」（替えた値 {_viewModel.ExplicitOverrides.Count}）");
            return true;
        }
        catch (Exception ex) { Notice(Str.Cloth_SaveFailed(ex.Message)); Console.WriteLine($"[ClothingPage] NG 寸法の組を保存できない：{ex}"); return false; }
    }

    /// <summary>
    /// True allows leaving. Dismissing the sheet matches neither choice and keeps the user on the
    /// page.
    /// </summary>
    public async Task<bool> BeforeBackAsync()
    {
        if (!_dirty || SkipPromptsForCheck) return true;
        var answer = await Ui.Dialogs.ActionSheetAsync(this, Str.Tailor_UnsavedTitle, Str.Tailor_Cancel,
            Str.Tailor_DiscardAndBack, Str.Tailor_SaveAndBack);
        // A cancelled or failed save also keeps the user here.
        if (answer == Str.Tailor_SaveAndBack) return await SavePresetAsync(false);
        return answer == Str.Tailor_DiscardAndBack;
    }

    // ============================================================= 「服」タブ
    View BuildGarmentTab()
    {
        var column = new VerticalStackLayout { Spacing = 10 };
        _garmentCards = new CardRow { Title = Str.Cloth_GarmentKinds };
        _garmentCards.SetItems(GarmentChoices.Select((c, i) => new PickItem(c.Key, GarmentName(i), c.Thumb)).ToList());
        _garmentCards.Activate();
        _garmentCards.Picked += id =>
        {
            // Maps the card id to its index; unknown ids are ignored and the switch runs without
            // being awaited.
            var index = Array.FindIndex(GarmentChoices, c => c.Key == id);
            if (index >= 0) _ = PickGarmentAsync(index);
        };
        column.Add(_garmentCards);
        column.Add(new Label { Text = Str.Cloth_Who, FontSize = 12, FontAttributes = FontAttributes.Bold });
        _whoLine = new Label { FontSize = 14, LineBreakMode = LineBreakMode.WordWrap };
        _whoLine.AutomationId = "cloth_who";
        column.Add(_whoLine);
        column.Add(new Label { Text = Str.Cloth_WhoNote, FontSize = 11, TextColor = Ui.Theme.Muted, LineBreakMode = LineBreakMode.WordWrap });

        _presetChips = new ChipRow { Title = Str.Cloth_Presets };
        _presetChips.Picked += PickPreset;
        column.Add(_presetChips);
        column.Add(Btn(Str.Cloth_SaveAs, "cloth_save_as", async (_, _) => await SavePresetAsync(asNew: true)));
        RefreshPresetChips();
        // Each `RefreshPanels` call re-selects the current garment card and rewrites the "who"
        // line.
        _refreshers.Add(() =>
        {
            _garmentCards.Select(GarmentChoices[_garmentIndex].Key);
            RefreshWhoLine();
        });
        return column;
    }

    void RefreshWhoLine()
    {
        // Does nothing before the tab is built or when no body patterns exist.
        if (_whoLine == null || BodyMeshLoader.Patterns.Count == 0) return;
        var pattern = BodyMeshLoader.Patterns[_selectedBodyIndex];
        var gender = _autoBodyGender switch
        {
            "woman" => Str.Cloth_GenderWoman,
            "man" => Str.Cloth_GenderMan,
            _ => Str.Cloth_GenderUnknown,
        };
        // A missing height is shown as "0".
        var height = BodyMeshLoader.TryGetNativeHeightCm(pattern.JsonPath) ?? 0f;
        // "—" stands in when no actor is set.
        _whoLine.Text = Str.Cloth_WhoLine(_target?.Name ?? "—", DemoPage.BodyName(pattern.BodyId), gender, height.ToString("0", CultureInfo.CurrentCulture));
    }

    // ============================================================= 寸法タブ
    View BuildSizeTab()
    {
        var column = new VerticalStackLayout { Spacing = 8 };
        _sizeNote = new Label { Text = Str.Cloth_SizeNote, FontSize = 12, TextColor = Ui.Theme.Muted, LineBreakMode = LineBreakMode.WordWrap };
        column.Add(_sizeNote);
        column.Add(Btn(Str.Cloth_ResetAll, "cloth_reset_all", (_, _) =>
        {
            // Resetting applies an empty override set; only a named set becomes dirty, since the
            // standard set already has no overrides.
            _viewModel.ApplyOverrides(new Dictionary<string, JsonElement>(StringComparer.Ordinal));
            if (_presetName != null) MarkDirty();
            RefreshPanels();
        }));
        _sizeRows = new VerticalStackLayout { Spacing = 4 };
        column.Add(_sizeRows);
        FillSizeRows();
        // Keeps the size rows in step with the values on every `RefreshPanels` call.
        _refreshers.Add(SyncSizeEditors);
        return column;
    }
}
