/*
 * Adds three developer checks to the page, driven by environment variables. UiWalkCheckAsync opens
 * each tab and then the set floor plan. On each one it counts undersized, overflowing or
 * 3D-overlapping buttons and clipped text, and saves a PNG of each tab. It then reports buttons
 * that no pass showed and that are not known panel contents, and ends with either a keyboard test
 * or a playback-timing run. ApplyAutorunOrientationAsync sets window size and orientation first,
 * and UiLookAsync plays a scene while pausing on tabs and the scene popup. Simulated clicks rely
 * on the shared _uiTask: it is reset to a completed task before SendClicked and awaited
 * afterwards, so any task the handler stores there is waited for.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NorroRia.Motion;
using NorroRia.Ui;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace NorroRia.Pages;

public partial class DemoPage
{
    /// <summary>
    /// UI の点検。
    /// 7 つの区画を順に開き、見えるボタンごとに 44 未満の高さ、枠やページからのはみ出し、
    /// 3D の領域との重なりを数え、区画ごとの画を撮る。セットの平面図でも数え、
    /// どこからも行けないボタンを挙げる。最後にキーボードを出すか、再生して間隔を測る。
    /// </summary>
    private async Task UiWalkCheckAsync()
    {
        // Screenshots go to a fixed temp folder, and old PNGs are deleted so the folder holds only
        // this run's images.
        string dir = Path.Combine(Path.GetTempPath(), "atoi_ui_walk");
        Directory.CreateDirectory(dir);
        foreach (var f in Directory.GetFiles(dir, "*.png")) File.Delete(f);
        (double w, double h) startWindow = (Window?.Width ?? 0, Window?.Height ?? 0);
        // Set only by the rotation walk; it decides whether the starting window size is restored
        // at the end.
        bool windowChanged = false;
        Log($"[UiWalk] ===== 開始：{(Landscape ? "横" : "縦")}・ページ {Width:0}×{Height:0}・3D {Demo3DSurface.Width:0}×{Demo3DSurface.Height:0}・3D の位置 {BoundsInWindow(Demo3DSurface)}・窓 {Window?.Width:0}×{Window?.Height:0}{SafeAreaText()}{Surface3DInWindowText()} =====");
        // Rows are activated up front so their options exist before any tab is counted.
        foreach (PickRow row in AllPickRows)
            row.Activate(); // 選択肢・セグメントを作らせる
        if (!DetailsPanel.IsVisible)
            OnDetailsClicked(null, EventArgs.Empty); // 詳細の枠を開いておく
        // These buttons are excluded from every count, and the only check on them is that none is
        // ever visible.
        var legacy = LayoutDescendants(LegacyCycleButtons).OfType<Button>().ToHashSet(); // 回すボタンの控え（画面には出さない）
        var all = LayoutDescendants(RootGrid).OfType<Button>().Where(b => !legacy.Contains(b)).ToList();
        Log($"[UiWalk] 回すボタンの控え {legacy.Count} 個（画面には出さない）");
        var seen = new HashSet<Button>();
        var rowsSeen = new HashSet<PickRow>();
        int low = 0, clipTotal = 0;
        foreach (string id in new[] { "scene", "look", "set", "camera", "move", "voice", "export" })
        {
            ShowTab(id);
            // The 500 ms pause lets layout settle before heights and bounds are read.
            await Task.Delay(500);
            // The button list is rebuilt after each tab because ShowTab can create controls. The
            // list from the last tab is the one later used to find unreachable buttons.
            all = LayoutDescendants(RootGrid).OfType<Button>().Where(b => !legacy.Contains(b)).ToList();
            var vis = all.Where(ChainVisible).ToList();
            foreach (PickRow row in AllPickRows.Where(ChainVisible))
                rowsSeen.Add(row); // 行ごとの「作った」と「見えた」を切り分ける
            foreach (var b in vis)
                seen.Add(b);
            // The 43.5 threshold keeps a button laid out at 43.7 from counting as under 44, while
            // 43.4 still counts. Height 0 means not yet laid out, so it is skipped.
            var low2 = vis.Where(b => b.Height > 0 && b.Height < 43.5).ToList();
            low += low2.Count;
            double colH = OpColumn.Height, scrH = OpScroll.Height;
            Log($"[UiWalk] 区画 {id}：見えるボタン {vis.Count}・高さ 44 未満 {low2.Count}{(low2.Count > 0 ? "（" + string.Join("／", low2.Take(4).Select(b => $"{b.Text}={b.Height:0}")) + "）" : "")}・中身の高さ {colH:0}／見える高さ {scrH:0}");
            // Only direct children of OpColumn are checked, and only for a right edge more than 1
            // unit past the column width.
            foreach (var b in vis.Where(b => b.X + b.Width > OpColumn.Width + 1 && b.Parent == OpColumn))
                Log($"[UiWalk] NG はみ出し：{b.Text}"); // 横
            // LogClipped logs clipped text for this section and returns how many it found, which
            // feeds the final total.
            clipTotal += LogClipped("区画 " + id);
            var three = BoundsInWindow(Demo3DSurface);
            foreach (var b in vis.Where(b => b.Width > 0))
            {
                Rect? rb = VisibleBounds(b);
                if (rb is not Rect bb)
                    continue;
                // An overlap counts only if the shared rectangle is over 1 unit in both width and
                // height. A button overlapping the 3D area by 0.5 units is therefore not reported.
                bool hitsThree = bb.IntersectsWith(three) && bb.Intersect(three) is { Width: > 1, Height: > 1 };
                // Only horizontal escape from the page is checked, with a 1-unit tolerance on each
                // side. If a button both overlaps and escapes, the message names the 3D overlap.
                bool outside = bb.Right > Width + 1 || bb.X < -1;
                if (hitsThree || outside)
                    Log($"[UiWalk] NG {(hitsThree ? "3D に重なる" : "ページの外")}：{b.Text}（{bb.X:0},{bb.Y:0} {bb.Width:0}×{bb.Height:0}・3D {three.X:0},{three.Y:0} {three.Width:0}×{three.Height:0}）");
            }

            // Capture errors are logged rather than thrown so the walk goes on to the next tab; a
            // null capture writes no file.
            try
            {
                var shot = await RootGrid.CaptureAsync();
                if (shot is not null)
                {
                    await using var s = await shot.OpenReadAsync();
                    // The file is named after the tab id, so each tab keeps one image per run.
                    await using var f = File.Create(Path.Combine(dir, id + ".png"));
                    await s.CopyToAsync(f);
                    Log($"[UiWalk] 画 {id}：{shot.Width}×{shot.Height}");
                }
            }
            catch (Exception ex)
            {
                Log($"[UiWalk] 画を撮れない {id}: {ex.Message}");
            }
        }
        // セットの平面図を開き、選ぶ物ごとに数える。
        if (_player is null && !await OpenSceneAsync(_uiSceneId))
        {
            Log("[UiWalk] NG 平面図のために場面を開けない：" + StatusLabel.Text);
        }
        // The floor-plan pass runs only with a player and a scene that has a body, so it is
        // skipped when the scene above could not open.
        if (_player is not null && _scene.HasBody)
        {
            ShowTab("set");
            await SetPlanModeAsync(true);
            await Task.Delay(512);
            // The first actor is always checked, and the room is added only when the plan lets it
            // be resized.
            var plans = new List<string? > { FloorPlan.ActorId(0) };
            if (_plan is { RoomResizable: true })
                plans.Add("room");
            foreach (string? p in plans)
            {
                SelectPlan(p);
                await Task.Delay(512);
                // Buttons and rows seen here join the same sets as the tab pass, so controls that
                // appear only with the floor plan are not reported as unreachable.
                var list = LayoutDescendants(RootGrid).OfType<Button>().Where(b => !legacy.Contains(b) && ChainVisible(b)).ToList();
                foreach (var b in list)
                    seen.Add(b);
                foreach (var row in AllPickRows.Where(ChainVisible))
                    rowsSeen.Add(row);
                var low2 = list.Where(b => b.Height > 0 && b.Height < 43.5).ToList();
                low += low2.Count;
                Log($"[UiWalk] 平面図（選んだ物 {p}）：見えるボタン {list.Count}・高さ 44 未満 {low2.Count}・平面図 {FloorPlanView.Width:0}×{FloorPlanView.Height:0}・3D の領域 {Demo3DSurface.Width:0}×{Demo3DSurface.Height:0}");
                clipTotal += LogClipped("平面図 " + p);
                foreach (var b in list.Where(b => b.Width > 0))
                {
                    Rect? rb = VisibleBounds(b);
                    // On the floor plan, only the page's left and right edges are checked, with no
                    // 3D-overlap test.
                    if (rb is Rect bb && (bb.Right > Width + 1 || bb.X < -1))
                        Log($"[UiWalk] NG ページの外：{b.Text}");
                }
            }
            // Closes the plan and returns to the scene tab, so the later steps start from the same
            // view.
            await SetPlanModeAsync(false);
            ShowTab("scene");
            await Task.Delay(300);
        }
        // 枠の中にあって、タブを回っても見えないボタン。
        var panelButtons = LayoutDescendants(SecStart)
            .Concat(LayoutDescendants(SetEditorPanel))
            .Concat(LayoutDescendants(RecordPanel))
            .Concat(LayoutDescendants(TemplatePanel))
            .Concat(LayoutDescendants(TemplateFooter))
            .Concat(LayoutDescendants(ScenesFooter))
            .Concat(LayoutDescendants(EditPanel))
            .Concat(LayoutDescendants(ScenesPanel))
            .OfType<Button>()
            .ToHashSet();
        // 部屋を編集できない plan ではチップが隠れている。編集できない物を無理に数えない。
        if (_plan is not { RoomResizable: true })
        {
            // These chips stay hidden on a plan whose room is not resizable, so they are excluded
            // instead of being reported.
            var roomChips = RoomWidthChips.Buttons.Concat(RoomDepthChips.Buttons).ToList();
            foreach (var b in roomChips)
                panelButtons.Add(b);
            Log($"[UiWalk] 部屋のセットでないので数えない：部屋の幅・奥行のチップ {roomChips.Count}");
        }
        // A hidden tab button is excluded from the unreachable count.
        if (!TabSongButton.IsVisible)
            panelButtons.Add(TabSongButton);
        if (!TabShareButton.IsVisible)
            panelButtons.Add(TabShareButton);
        // Without _tailor, its tab buttons, save button and the five sections cannot be shown, so
        // all of them are excluded.
        if (_tailor is null)
        {
            foreach (var b in TailorTabButtons)
                panelButtons.Add(b);
            panelButtons.Add(TailorSaveButton);
            foreach (var section in new Layout[] { SecAFace, SecAMakeup, SecAHair, SecAWear, SecABody })
                foreach (var b in LayoutDescendants(section).OfType<Button>())
                    panelButtons.Add(b);
        }
        // Rail buttons are always excluded from the unreachable count.
        var railButtonList = LayoutDescendants(RailBar).OfType<Button>().ToHashSet();
        panelButtons.UnionWith(railButtonList);
        if (Landscape)
        {
            // 横では停止・先頭へを出さないので、行けないボタンには数えない。
            panelButtons.Add(StopButton);
            panelButtons.Add(RewindButton);
            Log($"[UiWalk] 横では出さない：停止・先頭へ（見えた {StopButton.IsVisible}・{RewindButton.IsVisible}）");
        }
        // A button is unreachable if it exists under RootGrid, was never visible in any pass, and
        // is not in the excluded set.
        var loose = all.Where(b => !seen.Contains(b) && !panelButtons.Contains(b)).ToList();
        // Zero visible fallback buttons logs OK; any other count logs NG.
        int legacySeen = legacy.Count(ChainVisible);
        Log($"[UiWalk] {(legacySeen == 0 ? "OK" : "NG")} 回すボタンが見えた数 {legacySeen}／{legacy.Count}");
        foreach (PickRow row in AllPickRows)
            Log($"[UiWalk] 行「{row.Title}」：選択肢 {row.Items.Count}・作った {row.BuiltCount}・見えた {(rowsSeen.Contains(row) ? "はい" : "いいえ")}・選んでいる {row.Selected ?? "—"}");
        Log($"[UiWalk] ボタン 合計 {all.Count}（骨格の 7 タブを含む）・タブで見えた {seen.Count}・区画の中 {panelButtons.Count}・行けない {loose.Count}{(loose.Count > 0 ? "（" + string.Join("／", loose.Select(b => b.Text)) + "）" : "")}・44 未満 {low}・字の欠け {clipTotal}");
        ShowTab("scene");
        await Task.Delay(300);
        // The keyboard test runs only when the variable is exactly "1"; otherwise the
        // playback-timing branch runs.
        if (Environment.GetEnvironmentVariable("ATOI_UI_KEYBOARD") == "1")
        {
            // キーボードを出して入力欄の位置を見る。テンプレの枠を開き、
            // 1 つ目を開いて入力欄にフォーカスする。
            _uiTask = Task.CompletedTask;
            ((IButtonController)TemplateButton).SendClicked();
            await _uiTask!;
            // Takes the first button inside TemplateList's child layouts; First() throws if there
            // is none.
            Button remove = TemplateList.Children.OfType<Layout>().SelectMany(l => l.Children.OfType<Button>()).First();
            _uiTask = Task.CompletedTask;
            ((IButtonController)remove).SendClicked();
            await _uiTask!;
            await Task.Delay(800);
            // Focuses the entry of the first template field to raise the on-screen keyboard.
            Entry entry = _tplFieldEntries[0].Item2;
            bool focused = entry.Focus();
            Log($"[UiWalk] キーボードを出す：フォーカス {focused}・入力欄 {BoundsInWindow(entry)}");
            // The keyboard stays up for ATOI_UI_HOLD milliseconds; a missing or non-numeric value
            // gives 20000.
            await Task.Delay(int.TryParse(Environment.GetEnvironmentVariable("ATOI_UI_HOLD"), out int hold) ? hold : /*既定*/ 20000);
            // Logging the bounds again lets them be compared with the pre-keyboard line to see
            // whether the field moved.
            Log($"[UiWalk] キーボードの後：入力欄 {BoundsInWindow(entry)}・ページ {Width:0}×{Height:0}");
            entry.Unfocus();
            await Task.Delay(500);
            _uiTask = Task.CompletedTask;
            ((IButtonController)TemplateBackButton).SendClicked();
            await _uiTask!;
        }
        else if (await OpenSceneAsync(_uiSceneId))
        {
            // Playback restarts from the beginning with an empty frame-time list.
            OnRewindClicked(null, EventArgs.Empty);
            _frameDts.Clear();
            if (!_running)
                OnPlayClicked(null, EventArgs.Empty);
            await Task.Delay(1500);
            // 区画ごとに歩くのは ATOI_UI_PANELS=1 のときだけ。
            if (Environment.GetEnvironmentVariable("ATOI_UI_PANELS") == "1")
                await PanelsWalkAsync(dir);
            // FullViewWalkAsync always runs, while the per-panel walk runs only on request.
            await FullViewWalkAsync();
            if (!_running)
                OnPlayClicked(null, EventArgs.Empty);
            // Clearing again keeps frames from the walks above out of the 12-second sample.
            _frameDts.Clear();
            await Task.Delay(12000); // 定常で測る
            // Frame gaps are converted to milliseconds and sorted ascending. The 95th percentile
            // is frames[floor(n*0.95)], which stays below n for any n ≥ 1; with 700 gaps it is
            // frames[665]. The maximum is the last entry.
            double[] frames = _frameDts.Select(d => d * 1000).OrderBy(x => x).ToArray();
            if (frames.Length > 0)
            {
                Log(
                    string.Format(CultureInfo.InvariantCulture, "[UiWalk] 再生 12 秒（{4}・3D {5:0}×{6:0}）：{0} 間隔・平均 {1:0.0}ms・95% {2:0.0}ms・最大 {3:0.0}ms", frames.Length, frames.Average(), frames[(int)(frames.Length * 0.95)], frames[^1], Landscape ? "横" : "縦", Demo3DSurface.Width, Demo3DSurface.Height));
            }
            if (Environment.GetEnvironmentVariable("ATOI_UI_ROTATE") == "1")
            {
                bool rw = windowChanged;
                // Runs after the measurement, and any reported window change is kept in
                // windowChanged.
                windowChanged = rw | await RotateWalkAsync(); // 記録後に行って記録を汚さない
            }
            OnStopClicked(null, EventArgs.Empty);
        }
        else
        {
            Log("[UiWalk] NG 場面を開けない：" + StatusLabel.Text);
        }
        // Restores the size only if the window changed and a start width was known; Window was
        // null at the start if the width is 0.
        if (windowChanged && startWindow.w > 0)
        {
            SetUiWindowSize(startWindow.w, startWindow.h); // 戻しておく
            await Task.Delay(1500);
            Log($"[UiWalk] 窓を始めの大きさへ戻した：{Window?.Width:0}×{Window?.Height:0}");
        }
        Log($"[UiWalk] 3D の初期化 {RbfxInitCount} 回・縦横の切り替え {_orientationSwitches} 回");
        Log("[UiWalk] ===== 終わり =====");
    }

    /// <summary>
    /// 自動実行の前に窓の大きさ（ATOI_UI_WINDOW=幅x高さ）と
    /// 向き（ATOI_UI_ORIENT=landscape|portrait）を合わせる。
    /// </summary>
    private async Task ApplyAutorunOrientationAsync()
    {
        // Expects "WIDTHxHEIGHT" with a lowercase x, such as "1280x800", parsed in the current
        // culture. Anything else is ignored without a log.
        string? size = Environment.GetEnvironmentVariable("ATOI_UI_WINDOW");
        if (!string.IsNullOrEmpty(size))
        {
            string[] parts = size.Split('x');
            if (parts.Length == 2 && double.TryParse(parts[0], out double ww) && double.TryParse(parts[1], out double wh))
            {
                SetUiWindowSize(ww, wh);
                await Task.Delay(1500);
                Log($"[Layout] 窓を {ww:0}×{wh:0} にした：窓 {Window?.Width:0}×{Window?.Height:0}・ページ {Width:0}×{Height:0}・{(Landscape ? "横" : "縦")}");
            }
        }
        string? orient = Environment.GetEnvironmentVariable("ATOI_UI_ORIENT");
        if (string.IsNullOrEmpty(orient))
            return;
        // Any value other than "landscape" is treated as portrait, and RequestUiOrientation
        // receives true in that case.
        bool wantLand = orient == "landscape";
        RequestUiOrientation(!wantLand);
        // Polls up to 60 times at 100 ms, about 6 s, then waits 1.5 s more; NG is logged if the
        // orientation still does not match.
        for (int i = 0; i < 60 && Landscape != wantLand; i++)
            await Task.Delay(100);
        await Task.Delay(1500);
        Log($"[Layout] {(Landscape == wantLand ? "OK" : "NG")} 向きを頼んだ（{orient}）：{(Landscape ? "横" : "縦")}・ページ {Width:0}×{Height:0}・窓 {Window?.Width:0}×{Window?.Height:0}・3D {Demo3DSurface.Width:0}×{Demo3DSurface.Height:0}");
    }

    /// <summary>
    /// 見た目を眺める。場面を再生したまま区画を順に開けて止め、
    /// 場面の選択のポップアップも開く。
    /// </summary>
    private async Task UiLookAsync()
    {
        // Per-tab hold comes from ATOI_LOOK_MS (default 15000) and the popup hold from
        // ATOI_LOOK_POPUP_MS (default 30000). A non-numeric value falls back to the default.
        int hold = int.TryParse(Environment.GetEnvironmentVariable("ATOI_LOOK_MS"), out int h) ? h : /*既定*/ 15000; // 区画ごと
        int popupHold = int.TryParse(Environment.GetEnvironmentVariable("ATOI_LOOK_POPUP_MS"), out int p) ? p : /*既定*/ 30000;
        _uiGarmentMode = "light";
        if (!await OpenSceneAsync(_uiSceneId))
        {
            Log("[UiLook] NG 場面を開けない：" + StatusLabel.Text);
            return;
        }
        OnRewindClicked(null, EventArgs.Empty);
        if (!_running)
            OnPlayClicked(null, EventArgs.Empty);
        Log($"[UiLook] ===== 開始：{(Landscape ? "横" : "縦")}・ページ {Width:0}×{Height:0}・3D {Demo3DSurface.Width:0}×{Demo3DSurface.Height:0}{SafeAreaText()}{Surface3DInWindowText()} =====");
        // Tabs come from a comma-separated ATOI_LOOK_TABS, with entries trimmed and empty ones
        // dropped; the default is scene, look and set.
        foreach (string id in (Environment.GetEnvironmentVariable("ATOI_LOOK_TABS") ?? "scene,look,set").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            ShowTab(id);
            Log($"[UiLook] 見て：区画 {id}（{hold / 1000} 秒）");
            await Task.Delay(hold);
            // Checked only after each full hold, so _clock can run past 25 during a hold before
            // the rewind.
            if (_clock > 25) // 終わりかけなら先頭へ戻す
                OnRewindClicked(null, EventArgs.Empty);
        }
        ShowTab("scene");
        await Task.Delay(300);
        _uiTask = Task.CompletedTask;
        ((IButtonController)ScenePickButton).SendClicked();
        // The click's task is kept and awaited only after the popup is closed, because it would
        // not finish while the popup is open.
        Task? popupTask = _uiTask;
        // Waits at most 200 × 50 ms = 10 s for the popup to appear.
        for (int i = 0; i < 200 && _scenePopup is null; i++)
            await Task.Delay(50); // Popup が開くのを待つ
        Log($"[UiLook] 見て：場面の Popup（{popupHold / 1000} 秒）");
        // Holds in 1-second steps so the rewind check runs every second; the default 30000 gives
        // 30 steps.
        for (int waited = 0; waited < popupHold; waited += 1000)
        {
            await Task.Delay(1000);
            if (_clock > 25)
                OnRewindClicked(null, EventArgs.Empty);
        }
        // The popup is closed only if it opened; the click's task is awaited afterwards.
        var popup = _scenePopup;
        if (popup is not null)
            await PopupClose.SafeAsync(popup);
        await popupTask!;
        Log("[UiLook] ===== 終わり =====");
    }
}
