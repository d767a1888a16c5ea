/*
 * Arranges this page's controls from orientation, full view and the active work mode, starts work
 * requested from the home screen, and leaves that work or the page on back. StartFromHomeAsync
 * picks a mode from the request's prefix and tears down other modes' state along the way, and
 * ApplyLayout then reads those same fields (_tailor, _assetView, _learn, _setBuild and their
 * pending flags) to decide what is shown. The on-screen back button and the system back key both
 * go through OnBackHomeClicked, which leaves the first active mode it finds and navigates home
 * only when none is active.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using NorroRia.Motion;
using Microsoft.Maui.Controls;

namespace NorroRia.Pages;

public partial class DemoPage : global::NorroRia.Rbfx.RbfxHostPage
{
    /// <summary>
    /// Only code inside this class can set it.
    /// </summary>
    internal static DemoPage Instance { get; private set; }

    internal static IReadOnlyList<string> BundledScenes => BundledSceneIds;

    /// 向き・全面表示・作業中の状態から、上の帯・下の札・横の列・操作の場所の見え方を決める。
    private void ApplyLayout()
    {
        // A size that isn't positive means the page hasn't been measured yet, so orientation is
        // left alone and only the visibility rules below run.
        if (Width > 0 && Height > 0)
        {
            bool wantLandscape = WantLandscape();
            if (_landscape != wantLandscape)
            {
                // A null _landscape means no orientation has been applied yet, so the first
                // application isn't counted: portrait then one flip to landscape gives a count of
                // 1, not 2.
                bool first = !_landscape.HasValue;
                _landscape = wantLandscape;
                if (!first)
                {
                    _orientationSwitches++;
                }
                ApplyOrientation(wantLandscape);
                Log($"[Layout] {(wantLandscape ? "横へ" : "縦へ")}：ページ {Width:0}×{Height:0}・3D {Demo3DSurface.Width:0}×{Demo3DSurface.Height:0}（切り替えたときの値。並べ直しはこの後）{(first ? "・初め" : $"・{_orientationSwitches} 回目")}");
            }
        }

        // AR mode has its own layout and skips every rule below.
        if (_arMode)
        {
            ApplyArLayout();
            return;
        }

        bool controlsHidden = !SceneControls.IsVisible;
        bool landscape = Landscape;
        if (landscape)
        {
            ApplyLandscapeInsets();
        }

        // The side rail replaces the bars only in landscape full view with controls shown;
        // portrait full view shows neither, so the tab bar hides there.
        bool rail = landscape && _fullView && !controlsHidden;
        bool bars = !controlsHidden && (!_fullView || landscape) && !rail;

        TopBar.IsVisible = !rail;
        TabBar.IsVisible = bars;
        TabBar.IsEnabled = SceneControls.IsEnabled;
        TabSceneButton.IsVisible = bars;
        TabExportButton.IsVisible = bars;
        TabSceneButton.IsEnabled = SceneControls.IsEnabled;
        TabExportButton.IsEnabled = SceneControls.IsEnabled;

        // Pending flags count too, so the layout changes as soon as a request is queued, before
        // its mode object exists.
        bool building = _tailor != null || _tailorPending || _setBuild != null || _setBuildPending;
        bool viewing = _assetView != null || _assetPending || _learn != null || _learnPending;
        if (building || viewing)
        {
            TabSceneButton.IsVisible = false;
            TabExportButton.IsVisible = false;
        }
        // Viewing hides the whole tab bar, while building keeps it but swaps the scene and export
        // tabs for the save button.
        if (viewing)
        {
            TabBar.IsVisible = false;
        }

        TailorSaveButton.IsVisible = building && bars;
        if (_tailorSaveHelp != null)
        {
            _tailorSaveHelp.IsVisible = _tailor != null || _tailorPending;
        }
        TailorSaveButton.IsEnabled = SceneControls.IsEnabled;

        BackHomeButton.IsVisible = bars;
        // Disabled while _leaving is set, so a second press can't start another leave.
        BackHomeButton.IsEnabled = SceneControls.IsEnabled && !_leaving;

        TransportRow.IsVisible = !controlsHidden && !rail && !building && !viewing;
        TransportRow.IsEnabled = SceneControls.IsEnabled;

        FullViewButton.IsEnabled = true;
        // In landscape the button always reads Hide; in portrait it toggles between Restore and
        // Full View.
        FullViewButton.Text = landscape
            ? NorroRia.Localization.Str.Common_Hide
            : _fullView ? NorroRia.Localization.Str.Common_Restore : NorroRia.Localization.Str.Demo_FullView;

        // In portrait full view the operation area stays only when the controls are hidden.
        OpArea.IsVisible = !rail && (!_fullView || landscape || controlsHidden);
        RailBar.IsVisible = rail;
        RailBar.IsEnabled = SceneControls.IsEnabled;

        // The first column's width is rewritten only when the rail state changes, tracked in
        // _appliedCollapsed.
        if (landscape && rail != _appliedCollapsed)
        {
            _appliedCollapsed = rail;
            RootGrid.ColumnDefinitions[0].Width = new Microsoft.Maui.GridLength(rail ? RailWidth : SideColumnWidth);
        }

        if (!landscape && Height > 0)
        {
            // Portrait gives the operation area 30% of the page height, or 50% with controls
            // hidden, never below OpHeightMin: a height of 800 gives 240 or 400. Changes under
            // half a unit are ignored to avoid needless re-layout.
            double opHeight = Math.Max(OpHeightMin, Math.Round(Height * (controlsHidden ? 0.5 : 0.3)));
            if (Math.Abs(opHeight - _appliedOpHeight) > 0.5)
            {
                _appliedOpHeight = opHeight;
                OpScroll.HeightRequest = opHeight;
            }
        }

        ((Microsoft.Maui.IView)RootGrid).InvalidateMeasure();
        LivePreviewLayout();
    }

    /// 頼みを持ったままこの頁へ行く。行けなかったら、その間に変わっていない頼みだけを取り下げる。
    internal static async Task<bool> GoWithPendingAsync(string from)
    {
        // The requests are read before the awaited navigation; on failure each is cleared only if
        // still the same value, so a newer request made meanwhile survives.
        string start = PendingStart;
        string tryKey = PendingTry;
        if (await NorroRia.Ui.ShellNav.GoAsync("//demo", from))
        {
            return true;
        }
        if (PendingStart == start)
        {
            PendingStart = null;
        }
        if (PendingTry == tryKey)
        {
            PendingTry = null;
        }
        return false;
    }

    private async void OnBackHomeClicked(object sender, EventArgs e)
    {
        // Modes are checked in a fixed order and only the first active one is left, so one press
        // leaves one level.
        if (_faceVisit != null)
        {
            await LeaveFaceVisitAsync();
            return;
        }
        if (_learn != null)
        {
            await LeaveLearnAsync();
            return;
        }
        if (_tailor != null)
        {
            await LeaveTailorAsync();
            return;
        }
        if (_assetView != null)
        {
            await LeaveAssetPreviewAsync();
            return;
        }
        if (_setBuild != null)
        {
            await LeaveSetBuildAsync();
            return;
        }
        // A queued but unstarted mode returns to its source page: tailoring opened from assets
        // goes to assets, other tailoring to the actor page, and asset or set requests to assets.
        if (LeaveGateOn && (_assetPending || _setBuildPending || _tailorPending))
        {
            await LeavePendingAsync(_tailorPending ? (_tailorFromAssets ? "//assets" : "//actor") : "//assets");
            return;
        }
        if (!await StopWorkBeforeLeaveAsync("作品の頁の ←"))
        {
            return;
        }
        try
        {
            // Playback, audio and the record panel are stopped before navigating; the finally
            // block calls EndLeave even if navigation throws.
            if (_running)
            {
                OnStopClicked(null, EventArgs.Empty);
            }
            PauseAudio();
            if (RecordPanel.IsVisible)
            {
                await CloseRecordPanelAsync(false);
            }
            await NorroRia.Ui.ShellNav.GoAsync("//home", "作品の頁の ←");
        }
        finally
        {
            EndLeave();
        }
    }

    /// <summary>
    /// Goes through the button's controller so the Clicked event fires as on a real tap.
    /// </summary>
    internal void PressBackHome()
    {
        ((IButtonController)BackHomeButton).SendClicked();
    }

    protected override bool OnBackButtonPressed()
    {
        // Always returns true, consuming the key so the system never pops the page itself; it acts
        // only when the on-screen button is enabled.
        Log("[Demo] OS の戻る：" + (BackHomeButton.IsEnabled ? "← と同じ道" : "← が灰色なので何もしない"));
        if (BackHomeButton.IsEnabled)
        {
            OnBackHomeClicked(BackHomeButton, EventArgs.Empty);
        }
        return true;
    }

    /// ホームからの頼みを、その頭（set:/asset:/actor:/learn:/scene: ほか）で振り分けて始める。
    private async Task StartFromHomeAsync(string start)
    {
        // Face visits and lessons are dropped for every request, including a new lesson.
        DropFaceVisit("別の頼み「" + start + "」");
        if (_learn != null)
        {
            _learn = null;
            _learnTicket++;
            _learnTailorKeep = null;
            ApplyLearnUi(false);
        }

        // Each prefix check follows the teardown of the modes checked before it, so an asset
        // request clears set building but leaves _tailor, which is only cleared further down.
        if (start.StartsWith("set:", StringComparison.Ordinal))
        {
            await StartSetBuildAsync(start);
            return;
        }
        if (_setBuild != null)
        {
            _setBuild = null;
            _uiSet = null;
            ResetFloorPlanEdits();
            if (_planShown)
            {
                _planSetDirty = false;
                await SetPlanModeAsync(false);
            }
            ApplySetBuildUi(false);
        }
        // Runs for every request except set requests, which return above.
        await RefreshSetCatalogIfChangedAsync();

        if (start.StartsWith("asset:", StringComparison.Ordinal))
        {
            await StartAssetPreviewAsync(start);
            return;
        }
        if (_assetView != null)
        {
            _assetView = null;
            ApplyAssetPreviewUi(false);
        }

        if (start.StartsWith("actor:", StringComparison.Ordinal))
        {
            await StartTailorAsync(start);
            return;
        }
        if (_tailor != null)
        {
            _tailor = null;
            await ApplyTailorUiAsync(false);
        }

        if (start.StartsWith("learn:", StringComparison.Ordinal))
        {
            await StartLearnAsync(start);
            return;
        }
        // Any other prefixed request except scene goes to the studio path; plain words and scene
        // requests fall through to the sample switch.
        if (start.Contains(':') && !start.StartsWith("scene:", StringComparison.Ordinal))
        {
            await StartFromStudioAsync(start);
            return;
        }

        await ApplyStudioCardAsync(null);

        string sceneId;
        string tab;
        string action = null;
        string label = null;
        string garment = null;
        // A scene-prefixed request such as scene:abc opens abc on the scene tab, and an unknown
        // plain word opens demo_narrated.
        switch (start)
        {
            case "sing":
                sceneId = "idol_chorus";
                tab = "start";
                action = NorroRia.Localization.Str.Layout_StartSingAction;
                label = NorroRia.Localization.Str.Layout_StartSingLabel;
                break;
            case "talk":
                sceneId = "demo_narrated";
                tab = "start";
                action = NorroRia.Localization.Str.Layout_StartTalkAction;
                label = NorroRia.Localization.Str.Layout_StartTalkLabel;
                garment = "light";
                break;
            case "look":
                sceneId = "demo_narrated";
                tab = "look";
                garment = "light";
                break;
            default:
                sceneId = start.StartsWith("scene:", StringComparison.Ordinal) ? start.Substring(6) : "demo_narrated";
                tab = "scene";
                break;
        }
        await StartSceneFromHomeAsync(start, sceneId, tab, action, label, garment, start);
    }

    /// 見本を開いて再生し、押してから再生までの経緯を SampleStarted へ返す。
    private async Task StartSceneFromHomeAsync(string start, string sceneId, string tab, string action, string label, string garment, string startKind)
    {
        _startKind = startKind;
        _uiGarmentMode = garment;
        _uiSceneId = sceneId;
        UpdateButtons();
        StartLabel.Text = label ?? "";
        StartActionButton.Text = action ?? "";
        ShowTab(tab);
        _startGaveUp = false;

        // The open sequence number taken before opening lets OpenGaveUp tell a superseded open
        // from a failed one.
        int seqBefore = _openSeq;
        // After more than one 3D init, the scene is reopened through the restore path with the
        // requested id and the clock reset to zero.
        if (RbfxInitCount > 1)
        {
            _requestedSceneId = sceneId;
            _clock = 0;
            await RestoreAfterReinitAsync(null);
        }
        else
        {
            await OpenSceneAsync(sceneId);
        }

        // No player, or a different scene open, means the start didn't happen; SampleStarted is
        // completed either way, and TrySetResult ignores a second result.
        if (_player == null || _openSceneId != sceneId)
        {
            if (OpenGaveUp(seqBefore, null))
            {
                _startGaveUp = true;
                Log("[Home] 見本「" + sceneId + "」を開く途中で頁が別の作品へ移ったのでやめた（NG ではない）");
                SampleStarted?.TrySetResult("やめた");
                return;
            }
            Log("[Home] NG 見本を開けない：" + StatusLabel.Text);
            SampleStarted?.TrySetResult("開けない");
            return;
        }

        _clock = 0;
        if (!_running)
        {
            OnPlayClicked(null, EventArgs.Empty);
        }
        // Waits at most 100 × 50 ms, about 5 seconds, for the clock to pass 0.05, then reports
        // anyway.
        for (int i = 0; i < 100 && _clock <= 0.05; i++)
        {
            await Task.Delay(50);
        }

        // Stopwatch ticks since PendingStartTick divided by Frequency give seconds: 3 × Frequency
        // ticks gives 3.0.
        double seconds = (double)(System.Diagnostics.Stopwatch.GetTimestamp() - PendingStartTick) / System.Diagnostics.Stopwatch.Frequency;
        string report = $"押してから再生まで {seconds:0.0} 秒・3D の初期化 {RbfxInitCount} 回目・{NorroRia.Utilities.ProcessMemory.Describe()}";
        Log("[Home] 見本「" + sceneId + "」：" + report);
        SampleStarted?.TrySetResult(report);
    }

    private async void OnStartActionClicked(object sender, EventArgs e)
    {
        // Only sing and talk have a start action; the task goes into _uiTask before it is awaited,
        // so it is recorded while still running.
        if (_startKind == "sing")
        {
            Task task = BringSongFromPickerAsync();
            _uiTask = task;
            await task;
        }
        else if (_startKind == "talk")
        {
            Task task = OpenTemplatePanelAsync();
            _uiTask = task;
            await task;
        }
    }

    /// <summary>
    /// Depth-first and pre-order: each child is yielded before its own descendants, through nested
    /// iterators one per level.
    /// </summary>
    private static IEnumerable<Element> LayoutDescendants(Element element)
    {
        foreach (Element child in ((IElementController)element).LogicalChildren)
        {
            yield return child;
            foreach (Element descendant in LayoutDescendants(child))
            {
                yield return descendant;
            }
        }
    }

    /// 自分から親へたどって、見えない要素が一つもなければ true。
    private static bool ChainVisible(VisualElement v)
    {
        // The walk ends at the first parent that isn't a VisualElement or is null, and reaching it
        // counts as visible.
        for (Element node = v; node is VisualElement visual; node = node.Parent)
        {
            if (!visual.IsVisible)
            {
                return false;
            }
        }
        return true;
    }
}
