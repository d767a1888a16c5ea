/*
 * Builds the garment-parameter editors and keeps them in step with the view model. It also drives
 * the fit tab's preview, drape, stop and keep-shape actions, and runs a self-check of the
 * user-image pattern flow. Every editor commits through SetValue, which clamps the value, snaps it
 * to the step, formats it and marks the page dirty; SyncSizeEditors pushes model values back to
 * the controls. Update3DAsync and DrapeAsync queue on _opGate, and both redraw the pattern first
 * when no pieces exist; StopDrape does not take the gate and only clears the stepping flag.
 * RefreshFit derives button state, progress text and switch positions from the shared flags, and a
 * 500 ms timer repaints it only while the fit tab is open. RunUserPatternCheckAsync runs its steps
 * in order and, in its finally block, removes the actor, new images and files that the run added.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using NorroRia.Localization;
using NorroRia.PageModels;
using NorroRia.Pattern;
using NorroRia.Rbfx;
using static NorroRia.Rbfx.BodyMeshLoader;
using NorroRia.Storage;
using NorroRia.Ui;
using NorroRia.Utilities;
using RbfxMauiHost.Native;

namespace NorroRia.Pages;

/// <summary>
/// 衣装デザインページの<strong>コードビハインド</strong>（服パラメータの行・着せて形を整える操作・確かめ用チェック）。
/// </summary>
public partial class ClothingDesignPage {

    /// <summary>服パラメータの行をグループ見出し付きで作り直す。</summary>
    private void FillSizeRows() {
        // Returns before clearing anything, so _sizeEditors is only reset when rows are actually
        // rebuilt.
        if (_sizeRows == null) return;
        _sizeRows.Children.Clear();
        // The editor map is cleared along with the rows so that SetValue and SyncSizeEditors never
        // write into controls that have been detached.
        _sizeEditors.Clear();
        // Only definitions accepted by IsUserParameter get a row; SyncSizeEditors still walks
        // every parameter but skips keys that have no editor.
        var rows = _viewModel.Parameters.Where(r => IsUserParameter(r.Definition)).ToList();
        if (rows.Count == 0) {
            _sizeRows.Add(new Label { Text = Str.Cloth_NoParams, FontSize = 13, TextColor = Theme.Muted });
            return;
        }
        // A heading is added each time the group differs from the previous row's group, so rows
        // must arrive grouped to get one heading per group; interleaved groups repeat their
        // headings.
        string group = null;
        foreach (var row in rows) {
            if (row.Definition.Group != group) {
                group = row.Definition.Group;
                _sizeRows.Add(new Label { Text = GroupName(group), FontSize = 13, FontAttributes = FontAttributes.Bold, TextColor = Theme.Accent, Margin = new Thickness(0, 8, 0, 0) });
            }
            _sizeRows.Add(SizeRow(row));
        }
    }

    /// <summary>ラベル＋数値＋−＋（真偽値の項目はスイッチ）。</summary>
    private View SizeRow(GarmentParameterRow row) {
        var def = row.Definition;
        var unit = UnitText(def.Unit);
        var label = new Label { Text = unit.Length > 0 ? Str.Cloth_ParamWithUnit(ParamName(def), unit) : ParamName(def), FontSize = 14, VerticalOptions = LayoutOptions.Center, LineBreakMode = LineBreakMode.WordWrap };
        var g = new Grid { ColumnSpacing = 4, MinimumHeightRequest = 44 };
        g.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        var key = def.Key;
        // Dots become underscores, so key "a.b" gives id "cloth_size_a_b" and buttons
        // "cloth_size_a_b_minus" and "cloth_size_a_b_plus".
        var editorId = "cloth_size_" + key.Replace('.', '_');
        if (row.IsBool) {
            var sw = new Microsoft.Maui.Controls.Switch { IsToggled = row.BoolValue, VerticalOptions = LayoutOptions.Center, AutomationId = editorId };
            // The switch sets the row's bool, which the garment reads, and commits 1 or 0 through
            // SetValue, so the definition's bounds and step rounding apply to it as well.
            sw.Toggled += (_, _) => { row.BoolValue = sw.IsToggled; SetValue(row, sw.IsToggled ? 1 : 0); };
            g.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
            g.Add(label, 0, 0);
            g.Add(sw, 1, 0);
            // Bool rows register only the switch, so SetValue never writes text back for them.
            _sizeEditors[key] = (null, sw);
            return g;
        }
        var entry = new Entry { Text = row.ValueText, Keyboard = Keyboard.Numeric, WidthRequest = 72, FontSize = 14, HorizontalTextAlignment = TextAlignment.Center, VerticalOptions = LayoutOptions.Center, AutomationId = editorId };
        // Both Completed and Unfocused commit; unparseable text falls back to the current
        // NumericValue, and SetValue then rewrites the entry with the stored text.
        entry.Completed += (_, _) => SetValue(row, ParseD(entry.Text, row.NumericValue));
        entry.Unfocused += (_, _) => SetValue(row, ParseD(entry.Text, row.NumericValue));
        var minus = new Button { Text = "−", FontSize = 18, WidthRequest = 44, MinimumHeightRequest = 44, Padding = 0, AutomationId = editorId + "_minus" };
        var plus = new Button { Text = "＋", FontSize = 18, WidthRequest = 44, MinimumHeightRequest = 44, Padding = 0, AutomationId = editorId + "_plus" };
        minus.Clicked += (_, _) => Step(row, -1);
        plus.Clicked += (_, _) => Step(row, 1);
        g.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        g.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        g.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        g.Add(label, 0, 0);
        g.Add(minus, 1, 0);
        g.Add(entry, 2, 0);
        g.Add(plus, 3, 0);
        _sizeEditors[key] = (entry, null);
        // 翻訳に GParamZero_ の説明があれば行の下に出す。
        var zero = "GParamZero_" + key.Replace('.', '_');
        // Str.Get returns the key itself when there is no translation, so the note appears only
        // when the result differs from the key.
        var note = Str.Get(zero);
        if (note != zero) {
            var stack = new VerticalStackLayout { Spacing = 0 };
            stack.Add(g);
            stack.Add(new Label { Text = note, FontSize = 11, TextColor = Theme.Muted, LineBreakMode = LineBreakMode.WordWrap });
            return stack;
        }
        return g;
    }

    /// <summary>Step ずつ値を上げ下げする（刻みが無ければ 0.5）。</summary>
    internal void Step(GarmentParameterRow row, int dir) {
        // A null, zero or negative Step falls back to 0.5.
        var step = row.Definition.Step is > 0 ? row.Definition.Step.Value : 0.5;
        // Reads the displayed ValueText through NumericValue (the invariant default text or the
        // current-culture text), and treats unparseable text as 0, so pressing plus on bad text
        // yields one step before clamping.
        var current = row.NumericValue;
        SetValue(row, current + dir * step);
    }

    private void SetValue(GarmentParameterRow row, double value) {
        var def = row.Definition;
        // The value is clamped to Min/Max first and then snapped to a multiple of the step.
        if (def.Min is { } lo) value = Math.Max(lo, value);
        if (def.Max is { } hi) value = Math.Min(hi, value);
        var step = def.Step is > 0 ? def.Step.Value : 0.5;
        // Example: value 1.3 with step 0.5 gives 2.6, which rounds to 3, giving 1.5; Math.Round's
        // default rounds halves to even, so 1.25 gives 2.5, which rounds to 2, giving 1.0.
        value = Math.Round(value / step) * step;
        // Decimals = ceil(-log10(step)), clamped to 0–4: step 1 gives 0, step 0.5 gives 1, step
        // 0.01 gives 2; the 1e-9 keeps exact powers of ten from rounding up an extra place.
        var decimals = Math.Clamp((int)Math.Ceiling(-Math.Log10(step) - 1e-9), 0, 4);
        var text = value.ToString("F" + decimals, CultureInfo.CurrentCulture);
        // The page is marked dirty only when the formatted text changes, so recommitting the same
        // value or pressing past a bound leaves it clean.
        if (text != row.ValueText) {
            row.ValueText = text;
            MarkDirty();
        }
        // The entry is rewritten even when nothing changed, so rejected or out-of-range typing is
        // replaced by the stored value.
        if (_sizeEditors.TryGetValue(def.Key, out var editors) && editors.Item1 is { } entry)
            entry.Text = row.ValueText;
    }

    /// <summary>画面へ行の値を出す（入力中の欄は触らない）。</summary>
    private void SyncSizeEditors() {
        foreach (var row in _viewModel.Parameters) {
            if (!_sizeEditors.TryGetValue(row.Definition.Key, out var editors)) continue;
            // A focused entry is left alone so typing is not overwritten mid-edit; its text is
            // committed on Unfocused.
            if (editors.Item1 is { } entry && entry.Text != row.ValueText && !entry.IsFocused)
                entry.Text = row.ValueText;
            // Comparing first avoids setting IsToggled needlessly, since each change raises
            // Toggled and commits through SetValue again.
            if (editors.Item2 is { } sw && sw.IsToggled != row.BoolValue)
                sw.IsToggled = row.BoolValue;
        }
    }

    /// <summary>服パラメータの行と布地タブ・プリセットを作り直す。</summary>
    private void RebuildRecipeTabs() {
        FillSizeRows();
        _fabricPicked.Clear();
        // The piece selection was just cleared, so a per-piece target falls back to "all".
        if (_fabricTarget == "piece") _fabricTarget = "all";
        RefreshFabricTab();
        RefreshPresetChips();
        RefreshPanels();
    }

    // ------------------------------------------------------------------
    // 右（編集サイドバー）の「服を着せる」タブ
    // ------------------------------------------------------------------

    private View BuildFitTab() {
        var stack = new VerticalStackLayout { Spacing = 8 };
        stack.Add(UpdatePreviewButton);
        stack.Add(DrapeGarmentButton);
        // _progress also marks that this tab has been built: RefreshFit returns early and
        // OnConvergenceUiChanged skips the refresh while it is null.
        _progress = new Label { Text = Str.Cloth_NotStarted, FontSize = 14, LineBreakMode = LineBreakMode.WordWrap, AutomationId = "cloth_progress" };
        stack.Add(_progress);
        _stopButton = Btn(Str.Cloth_Stop, "cloth_stop", (_, _) => StopDrape());
        stack.Add(_stopButton);
        stack.Add(SaveDrapeStateButton);
        _keepNote = new Label { FontSize = 11, TextColor = Theme.Muted, LineBreakMode = LineBreakMode.WordWrap };
        stack.Add(_keepNote);
        _showBody = new Microsoft.Maui.Controls.Switch { IsToggled = true, AutomationId = "cloth_show_body", VerticalOptions = LayoutOptions.Center };
        // Comparing with _bodyVisible means that RefreshFit setting the switch to match the view
        // does not toggle the body a second time.
        _showBody.Toggled += (_, e) => { if (e.Value != _bodyVisible) OnToggleBodyClicked(this, EventArgs.Empty); };
        _showCloth = new Microsoft.Maui.Controls.Switch { IsToggled = true, AutomationId = "cloth_show_cloth", VerticalOptions = LayoutOptions.Center };
        // With no cloth panels the switch moves without effect, and the next RefreshFit sets it
        // back to _clothVisible.
        _showCloth.Toggled += (_, e) => { if (e.Value != _clothVisible && _clothPanels?.Length > 0) OnToggleClothClicked(this, EventArgs.Empty); };
        stack.Add(SwitchRow(Str.Cloth_ShowBody, _showBody));
        stack.Add(SwitchRow(Str.Cloth_ShowCloth, _showCloth));
        _refreshers.Add(RefreshFit);
        return stack;
    }

    private static View SwitchRow(string text, Microsoft.Maui.Controls.Switch sw) {
        var g = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }, ColumnSpacing = 6, MinimumHeightRequest = 44 };
        g.Add(new Label { Text = text, FontSize = 14, VerticalOptions = LayoutOptions.Center }, 0, 0);
        g.Add(sw, 1, 0);
        return g;
    }

    private void RefreshFit() {
        if (_progress == null) return;
        // Preview and drape stay disabled until the page is prepared and while preparing or
        // draping is under way.
        var busy = _preparing || _clothStepping;
        UpdatePreviewButton.IsEnabled = _prepared && !busy;
        DrapeGarmentButton.IsEnabled = _prepared && !busy;
        _stopButton.IsVisible = _clothStepping;
        // While stepping, the text shows _drapeClock's elapsed seconds rounded to whole seconds;
        // otherwise settled takes priority over stopped, which takes priority over not started.
        if (_clothStepping) _progress.Text = Str.Cloth_Draping(_drapeClock.Elapsed.TotalSeconds.ToString("0", CultureInfo.CurrentCulture));
        // 止めずに収束した着地と、自分で止めた着地は出し分ける。
        else if (_isClothConverged) _progress.Text = Str.Cloth_Settled;
        else if (_drapeStoppedByUser) _progress.Text = Str.Cloth_Stopped;
        else _progress.Text = Str.Cloth_NotStarted;
        // The keep note is only rewritten when a body pattern is loaded; otherwise it keeps its
        // earlier text, and its visibility follows the save button.
        if (_loadedBodyPattern is { } lp)
            _keepNote.Text = Str.Cloth_KeepNote(DemoPage.BodyName(lp.BodyId), GarmentName(_garmentIndex));
        _keepNote.IsVisible = SaveDrapeStateButton.IsVisible;
        // スイッチを今の表示状態に合わせる。
        if (_showBody.IsToggled != _bodyVisible) _showBody.IsToggled = _bodyVisible;
        if (_showCloth.IsToggled != _clothVisible) _showCloth.IsToggled = _clothVisible;
    }

    /// <summary>着せている間の進捗を 0.5 秒間隔で更新する。</summary>
    private void StartProgressTimer() {
        // The timer is created once and reused; removing the handler before adding it keeps
        // repeated starts from stacking duplicate handlers.
        _progressTimer ??= Dispatcher.CreateTimer();
        _progressTimer.Interval = TimeSpan.FromMilliseconds(500);
        _progressTimer.Tick -= OnProgressTick;
        _progressTimer.Tick += OnProgressTick;
        _progressTimer.Start();
    }

    /// <summary>「服を着せる」タブを開いているときだけ進捗を描き直す。</summary>
    private void OnProgressTick(object sender, EventArgs e) {
        if (_tab == "fit") RefreshFit();
    }

    private void OnConvergenceUiChanged(bool converged) {
        // The clock is only stopped while it is running, so the settled notice and log appear once
        // per timed drape.
        if (converged && _drapeClock.IsRunning) {
            _drapeClock.Stop();
            Console.WriteLine($"[ClothingPage] 形が整った：{_drapeClock.Elapsed.TotalSeconds:0} 秒（シミュレーション {_clothSimulatedSeconds:0.0} 秒）");
            Notice(Str.Cloth_Settled);
        }
        if (_progress != null) RefreshFit();
    }

    private async Task Update3DAsync() {
        if (!_prepared) return;
        // Serializes with DrapeAsync; the gate is released in finally even when building fails.
        await _opGate.WaitAsync();
        var sw = Stopwatch.StartNew();
        try {
            _drapeStoppedByUser = false;
            // With no generated pieces the pattern is redrawn first, so there is something to
            // build.
            if (_generatedPieces.Length == 0) await RedrawPatternCoreAsync();
            await StartDrapeAsync(false);
            _stale3d = false;
            AfterCloth3DBuilt();
            // Success is judged by whether any cloth panels exist; on success the empty notice
            // clears an earlier message.
            var ok = _clothPanels?.Length > 0;
            Notice(ok ? "" : Str.Cloth_PreviewFailed);
            Console.WriteLine($"[ClothingPage] 3D を更新：{(ok ? "OK" : "NG")}・{sw.ElapsedMilliseconds} ms");
        } catch (Exception ex) {
            Notice(Str.Cloth_PreviewFailed);
            Console.WriteLine("[ClothingPage] NG 3D を更新：" + ex.Message);
        } finally {
            _opGate.Release();
            RefreshPanels();
        }
    }

    private async Task DrapeAsync() {
        if (!_prepared) return;
        await _opGate.WaitAsync();
        try {
            _drapeStoppedByUser = false;
            if (_generatedPieces.Length == 0) await RedrawPatternCoreAsync();
            // The clock is restarted before StartDrapeAsync, so the logged time includes cloth
            // preparation; it is stopped right away if stepping did not begin.
            _drapeClock.Restart();
            await StartDrapeAsync(true);
            _stale3d = false;
            AfterCloth3DBuilt();
            Notice("");
            Console.WriteLine($"[ClothingPage] 着せて形を整える：始めた（布の準備 {_drapeClock.ElapsedMilliseconds} ms・進む {_clothStepping}）");
            if (!_clothStepping) _drapeClock.Stop();
        } catch (Exception ex) {
            _drapeClock.Stop();
            Notice(Str.Cloth_PreviewFailed);
            Console.WriteLine("[ClothingPage] NG 着せて形を整える：" + ex.Message);
        } finally {
            _opGate.Release();
            RefreshPanels();
        }
    }

    /// <summary>着せて形を整えるのを止める（ゲートは通さない）。</summary>
    private void StopDrape() {
        // Does nothing unless stepping; since it does not wait on _opGate, it can run while
        // another operation holds the gate.
        if (!_clothStepping) return;
        _clothStepping = false;
        _drapeClock.Stop();
        // Makes RefreshFit show the stopped text instead of not started; Update3DAsync and
        // DrapeAsync clear it again.
        _drapeStoppedByUser = true;
        Notice(Str.Cloth_Stopped);
        Console.WriteLine($"[ClothingPage] 止めた：{_drapeClock.Elapsed.TotalSeconds:0} 秒（シミュレーション {_clothSimulatedSeconds:0.0} 秒）");
        RefreshPanels();
    }

    private async Task<bool> KeepShapeAsync() {
        // Only a converged shape can be kept; otherwise it returns false without saving.
        if (!_isClothConverged) return false;
        // Cleared so the result reflects only this save.
        _lastSavedVariantDir = null;
        var before = StatusLabel.Text ?? "";
        OnSaveDrapeStateClicked(this, EventArgs.Empty);
        var sw = Stopwatch.StartNew();
        // Polls StatusLabel every 250 ms for up to 120 s, until the text changes from before and
        // contains either save-status phrase; success is still judged from _lastSavedVariantDir,
        // not from the text.
        while (sw.Elapsed.TotalSeconds < 120) {
            var text = StatusLabel.Text ?? "";
            if (text != before && (text.Contains("保存しました") || text.Contains("失敗"))) break;
            await Task.Delay(250);
        }
        var ok = _lastSavedVariantDir != null;
        Notice(ok ? Str.Cloth_ShapeSaved : Str.Cloth_ShapeSaveFailed);
        Console.WriteLine($"[ClothingPage] 形を残す：{(ok ? "OK" : "NG")}・{sw.ElapsedMilliseconds} ms・{StatusLabel.Text}");
        return ok;
    }

    // --- 共通 ---
    /// <summary>体のモデルに正面からカメラを合わせ、その距離をズームの基準に残す。</summary>
    private void FrameFront() {
        if (!_prepared || !RbfxSceneUtilities.IsHandleValid(_bodyStaticModelHandle)) return;
        FrameCameraOnStaticModel(_bodyStaticModelHandle);
        // The framed distance becomes the reference that Zoom clamps against.
        _frameDistance = OrbitDistance;
    }

    /// <summary>ズーム倍率。距離は正面の距離の 0.25〜2.5 倍に収める。</summary>
    private void Zoom(double factor) {
        if (!_prepared || OrbitDistance <= 0.001f) return;
        // Before any framing, the current distance serves as the reference.
        var near = _frameDistance > 0.001f ? _frameDistance : OrbitDistance;
        // Example: reference 2.0, distance 4.0, factor 1.5 gives 6.0, which is clamped to 5.0, so
        // OrbitCamera receives a ratio of 1.25.
        var target = Math.Clamp(OrbitDistance * factor, near * 0.25, near * 2.5);
        OrbitCamera(0f, 0f, (float)(target / OrbitDistance));
    }

    // ------------------------------------------------------------------
    // UserPatternCheck 用
    // ------------------------------------------------------------------

    private static void ULog(string m) { Console.WriteLine(m); }
    /// <summary>
    /// The counters are static and are not reset by RunUserPatternCheckAsync, so totals carry over
    /// between runs in one process; _upatNumbers is likewise not cleared there.
    /// </summary>
    private static void UNg(string m) { _ung++; ULog("[UserPatternCheck] NG " + m); }
    private static void UOk(string m) { _uok++; ULog("[UserPatternCheck] OK " + m); }
    private void UNum(string m) { _upatNumbers.Add(m); ULog("[UserPatternCheck] 数 " + m); }

    /// <summary>
    /// ユーザー画像から服を作る流れをなぞるチェック。
    /// 終わったら作ったアクターとユーザー画像を片付ける（この確かめの分だけ消す）。
    /// </summary>
    private async Task RunUserPatternCheckAsync() {
        // Set for the whole run and reset in finally, whatever happens.
        SkipPromptsForCheck = true;
        _shots = Path.Combine(Path.GetTempPath(), "evsalia_user_pattern");
        Directory.CreateDirectory(_shots);
        // The folder is emptied so its images and numbers.txt come from this run only.
        foreach (var f in Directory.GetFiles(_shots)) File.Delete(f);
        ULog($"[UserPatternCheck] ===== 開始：言葉 {(Str.IsEnglish ? "en" : "ja")}・{DeviceInfo.Current.Platform} {DeviceInfo.Current.Model} {DeviceInfo.Current.VersionString}・{ProcessMemory.Describe()} =====");
        // Snapshot of the user pattern names that exist beforehand (up to 1000), so cleanup
        // deletes only names added during the check.
        var before = UserPatternStore.List(1000).ToHashSet(StringComparer.Ordinal);
        string actorId = null;
        var cleanup = new List<string>();
        try {
            // The steps run in order; an exception skips the rest, counts as one NG, and cleanup
            // still runs.
            var images = await MakeTestImagesAsync();
            await FabOpenAsync();
            await UClothingAsync(images);
            await UMemoryAsync(images[0]);
            // actorId stays null if an earlier step throws, in which case no actor is deleted.
            actorId = await UTailorAsync(images, cleanup);
        } catch (Exception ex) {
            UNg("例外：" + ex);
        } finally {
            ImportForCheck = null;
            SkipPromptsForCheck = false;
            DemoPage.TailorNameForCheck = null;
            if (actorId != null) {
                try { ActorStore.Delete(actorId); ULog("[UserPatternCheck] 片付け：確かめのアクター " + actorId + " を消した"); }
                catch (Exception ex) { ULog("[UserPatternCheck] 片付けられない " + actorId + "：" + ex.Message); }
            }
            var removedImages = 0;
            foreach (var n in UserPatternStore.List(1000).Where(n => !before.Contains(n)).ToList())
                if (UserPatternStore.Delete(n)) removedImages++;
            // Cleanup paths may be folders, which are deleted recursively, or files; each failure
            // is logged and the rest continue.
            foreach (var p in cleanup) {
                try {
                    if (Directory.Exists(p)) Directory.Delete(p, true);
                    else if (File.Exists(p)) File.Delete(p);
                } catch (Exception ex) { ULog("[UserPatternCheck] 片付けられない " + p + "：" + ex.Message); }
            }
            ULog($"[UserPatternCheck] 片付け：確かめで足した画像 {removedImages}・ZIP と読み込んだ場面 {cleanup.Count}");
            // The numbers are written after cleanup, into the same folder as the images.
            File.WriteAllLines(Path.Combine(_shots, "numbers.txt"), _upatNumbers);
            if (ModestyCover.AuditOn) ULog("[Modesty] 数え（この確かめの間）：" + ModestyCover.Audit.Summary());
            ULog("[UserPatternCheck] 画の置き場：" + _shots);
            ULog($"[UserPatternCheck] まとめ：OK {_uok}・NG {_ung}・{ProcessMemory.Describe()}");
            // The picker opens at the end only when this environment variable is exactly "1".
            if (Environment.GetEnvironmentVariable("EVSALIA_UPAT_OPEN_PICKER") == "1") await UOpenPickerAsync();
            ULog("[UserPatternCheck] ===== 終わり =====");
        }
    }
}
