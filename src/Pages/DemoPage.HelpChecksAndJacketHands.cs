/*
 * Runs built-in self-checks on the demo page. It opens tabs, panels and popups one after another
 * and has HelpTip check each help tip and record a verdict. When the ATOI_HELP_RACE environment
 * variable is "1", HelpCheckSceneAsync hands over to race checks. These close popups and modal
 * pages twice, or right after opening them, and pass only if nothing throws, AppLog gets no new
 * report and no modal page is left. The hand checks read finger-bone positions through RbfxBridge
 * into the shared fields _handSnap and _lastCount, which HandsOf then packs up.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using NorroRia.Rbfx;
using NorroRia.Storage;
using NorroRia.Ui;
using NorroRia.Billing;
using NorroRia.Motion;
using NorroRia.Diagnostics;
using RbfxMauiHost.Native;

namespace NorroRia.Pages;

public partial class DemoPage
{
    /// <summary>
    /// Each tab or panel change is followed by a delay so layout is done before a tip is measured;
    /// a step that fails to open still records a failed verdict, so the run always reaches the end.
    /// </summary>
    internal async Task HelpCheckSceneAsync()
    {
        // With the race flag set, only the race checks run and none of the tip checks below.
        if (HelpRaceOn)
        {
            await HelpRaceSceneAsync();
            return;
        }
        ShowTab("scene");
        await Task.Delay(800);
        await HelpTip.CheckOneAsync(this, "ProjectMenu", "作品のタブの「作品を保存」", null, 44d, "popup");
        // The TailorSave button may exist in the top bar here but must not be visible through its
        // parent chain; if the button is not found at all, nothing is judged.
        var tailorSave = HelpTip.FindIn(TopBar, "TailorSave");
        if (tailorSave != null)
        {
            HelpTip.Judge(!ChromeCheck.ChainVisible(tailorSave), "TailorSave：作品の頁（仕立ての外）では上の帯に出ない");
        }
        ShowTab("set");
        await Task.Delay(800);
        await HelpTip.CheckOneAsync(this, "SetFloorPlan", "セットのタブの平面図", null, 44d, "popup");
        ShowTab("export");
        await Task.Delay(1000);
        await HelpTip.CheckOneAsync(this, "ExportPanel", "動画にするの欄", null, 44d, "popup");
        await OpenScenesPanelAsync();
        await Task.Delay(1200);
        await HelpTip.CheckOneAsync(this, "PresPackage", "作品の一覧の「プレゼンを配る」", null, 44d, "popup");
        // Closes the scenes panel so the edit panel opens from the normal page state.
        OnScenesBackClicked(null, EventArgs.Empty);
        await Task.Delay(500);
        if (await OpenEditPanelAsync())
        {
            await Task.Delay(1200);
            await HelpTip.CheckOneAsync(this, "EditMotion", "動きを編集の見出し", null, 44d, "popup");
            OnEditBackClicked(null, EventArgs.Empty);
            await Task.Delay(800);
        }
        else
        {
            // The status label text goes into the verdict to show why the edit panel did not open.
            HelpTip.Judge(false, "EditMotion：動きを編集が開かない（" + StatusLabel.Text + "）");
        }

        // Shows the record panel on its own, so its tip is checked without the scene controls and
        // export section around it.
        SceneControls.IsVisible = false;
        ExportSection.IsVisible = false;
        RecordPanel.IsVisible = true;
        await Task.Delay(800);
        await HelpTip.CheckOneAsync(this, "VoiceRecord", "録音の欄の見出し", "欄だけ出した", 44d, "popup");
        RecordPanel.IsVisible = false;
        SceneControls.IsVisible = true;
        ExportSection.IsVisible = true;
        UpdateButtons();
        await Task.Delay(500);

        // Only groups that were visible are hidden and remembered, so the restore below never
        // shows a group that was already hidden.
        var hidden = new List<View>();
        foreach (View group in new View[] { SceneControls, ExportSection })
        {
            if (group.IsVisible)
            {
                group.IsVisible = false;
                hidden.Add(group);
            }
        }
        foreach (var (mode, id, where) in new (LiveUiMode, string, string)[]
        {
            (LiveUiMode.Recv, "LiveReceive", "ライブ（受ける）の欄"),
            (LiveUiMode.Camera, "LivePrep", "ライブ（カメラ）の欄"),
        })
        {
            LiveUiPanelFor(mode);
            LivePanel.IsVisible = true;
            await Task.Delay(800);
            await HelpTip.CheckOneAsync(this, id, where, "欄だけ出した", 44d, "popup");
            LivePanel.IsVisible = false;
        }
        foreach (View group in hidden)
        {
            group.IsVisible = true;
        }
        // Puts the live panel back to mode None after both modes have been checked.
        LiveUiPanelFor(LiveUiMode.None);
        UpdateButtons();
        await Task.Delay(500);

        // Remembers the AR row's visibility so it is restored exactly, whether it was shown or
        // hidden.
        bool arWas = ArControls.IsVisible;
        ArControls.IsVisible = true;
        await Task.Delay(800);
        await HelpTip.CheckOneAsync(this, "ArFloor", "AR のボタンの並び", "欄だけ出した", 44d, "popup");
        ArControls.IsVisible = arWas;
        await Task.Delay(500);

        // The popup task finishes only when the popup closes, so it is not awaited here; instead
        // the code polls until the content has a laid-out width above zero.
        Task lockShown = TierLock.ShowAsync(this, Feature.PresPackage);
        if (await HelpTip.WaitAsync(() =>
        {
            var content = TierLock.Open?.Content;
            return content != null && content.Width > 0d;
        }, 5d))
        {
            await Task.Delay(600);
            await HelpTip.CheckOneAsync(TierLock.Open, "TierLock", "錠の案内", null, 44d, "inline");
            await PopupClose.SafeAsync(TierLock.Open);
        }
        else
        {
            HelpTip.Judge(false, "TierLock：錠の案内が出ない");
        }
        // Gives the popup task at most 5 seconds to finish after closing, so a close that never
        // completes cannot stall the run.
        await Task.WhenAny(lockShown, Task.Delay(5000));
        await Task.Delay(600);

        Task<List<ActorStore.Actor>> pick = PickSingersAsync(4, new HashSet<int> { 1, 2, 3, 4 });
        if (await HelpTip.WaitAsync(() =>
        {
            var content = _singerPopup?.Content;
            return content != null && content.Width > 0d;
        }, 10d))
        {
            await Task.Delay(800);
            await HelpTip.CheckOneAsync(_singerPopup, "SongSingers", "歌う人を選ぶ", null, 44d, "inline");
            await PopupClose.SafeAsync(_singerPopup);
        }
        else
        {
            HelpTip.Judge(false, "SongSingers：歌う人を選ぶ画面が出ない");
        }
        await Task.WhenAny(pick, Task.Delay(5000));
        await Task.Delay(600);

        // A minimal build from nulls, one "help-check" item and 0 serves only to put the script
        // result popup on screen.
        var build = new ScriptBuild(
            new PresScript.Answer(null, null, null),
            new PresScript.Result(null, new[] { "help-check" }, Array.Empty<string>()),
            null, null, "help-check", 0d);
        Task<bool> result = ShowScriptResultAsync(build, false);
        if (await HelpTip.WaitAsync(() =>
        {
            var content = _scriptPopup?.Content;
            return content != null && content.Width > 0d;
        }, 10d))
        {
            await Task.Delay(800);
            await HelpTip.CheckOneAsync(_scriptPopup, "PresScript", "台本と PDF から作るの結果", null, 44d, "inline");
            await PopupClose.SafeAsync(_scriptPopup);
        }
        else
        {
            HelpTip.Judge(false, "PresScript：結果の板が出ない");
        }
        await Task.WhenAny(result, Task.Delay(5000));
        await Task.Delay(600);
        ShowTab("scene");
    }

    /// <summary>
    /// True only when the variable is exactly "1"; it is read again on every access.
    /// </summary>
    internal static bool HelpRaceOn => Environment.GetEnvironmentVariable("ATOI_HELP_RACE") == "1";

    /// <summary>
    /// Returns the AppLog report count plus the modal stack's page type names joined by "/", so two
    /// open pages show as "A/B".
    /// </summary>
    private string RaceState()
    {
        return $"例外 {AppLog.ReportCount}・積み {string.Join("/", Navigation.ModalStack.Select(p => p.GetType().Name))}";
    }

    /// <summary>
    /// Two close races on the help popup, each judged by no exception, no rise in
    /// AppLog.ReportCount and no leftover modal page.
    /// </summary>
    private async Task HelpRaceTailorAsync()
    {
        HLog($"[HelpRace] ===== 仕立て 始め・守り {(PopupClose.GuardOn ? "あり" : "なし（ATOI_POPUP_GUARD=0）")}・{RaceState()} =====");
        int reportsBefore = AppLog.ReportCount;
        Task shown = ShowHelpPopupAsync("TailorSave");
        bool appeared = await HelpTip.WaitAsync(() =>
        {
            var content = _helpPopup?.Content;
            return content != null && content.Width > 0d;
        }, 10d);
        // pop is set only if the content actually laid out; otherwise case (a) fails without
        // closing anything.
        Popup pop = appeared ? _helpPopup : null;
        if (pop != null)
        {
            await Task.Delay(800);
            Exception caught = null;
            // Starts a direct close and, without awaiting it, closes again through
            // PopupClose.SafeAsync, so the two closes overlap.
            Task outside = pop.CloseAsync(CancellationToken.None);
            try
            {
                await PopupClose.SafeAsync(pop);
            }
            catch (Exception ex)
            {
                caught = ex;
            }
            try
            {
                await outside;
            }
            catch (Exception ex)
            {
                // ??= keeps the first exception, so one from SafeAsync takes priority over one
                // from the direct close.
                caught ??= ex;
            }
            await Task.WhenAny(shown, Task.Delay(3000));
            await Task.Delay(800);
            bool ok = caught == null && _helpPopup == null && AppLog.ReportCount == reportsBefore && Navigation.ModalStack.Count == 0;
            HelpTip.Judge(ok, $"HelpRace (a) 板の外で閉じる途中に「閉じる」：例外 {(caught == null ? "なし" : caught.GetType().Name + ": " + caught.Message)}・板 {(_helpPopup == null ? "閉じた" : "残った")}・溜めた例外 {AppLog.ReportCount - reportsBefore}・{RaceState()}");
        }
        else
        {
            HelpTip.Judge(false, "HelpRace (a) ヘルプの板が出ない");
        }

        reportsBefore = AppLog.ReportCount;
        Exception caughtB = null;
        // Case (b) opens the help popup 50 ms after going home and closes it 160 ms later, while
        // navigation may still be running.
        PressBackHome();
        await Task.Delay(50);
        bool popped = false;
        Task shownB = ShowHelpPopupAsync("TailorSave");
        await Task.Delay(160);
        // If the popup field is still null after 160 ms, nothing is closed and popped stays false.
        Popup popB = _helpPopup;
        if (popB != null)
        {
            popped = true;
            try
            {
                await PopupClose.SafeAsync(popB);
            }
            catch (Exception ex)
            {
                caughtB = ex;
            }
        }
        await Task.WhenAny(shownB, Task.Delay(3000));
        await Task.Delay(2500);
        // Only modal pages whose type name contains "Popup" fail this case; other pages left on
        // the stack do not.
        bool okB = caughtB == null && AppLog.ReportCount == reportsBefore
            && !Navigation.ModalStack.Any(p => p.GetType().Name.Contains("Popup", StringComparison.Ordinal));
        HelpTip.Judge(okB, $"HelpRace (b) ← の直後に「？」→「閉じる」：板を{(popped ? "出した" : "出さなかった")}・例外 {(caughtB == null ? "なし" : caughtB.GetType().Name + ": " + caughtB.Message)}・溜めた例外 {AppLog.ReportCount - reportsBefore}・頁 {Shell.Current?.CurrentState?.Location}・{RaceState()}");
        HLog("[HelpRace] ===== 仕立て 終わり・" + RaceState() + " =====");
    }

    private async Task HelpRaceSceneAsync()
    {
        HLog($"[HelpRace] ===== 作品の頁 始め・守り {(PopupClose.GuardOn ? "あり" : "なし（ATOI_POPUP_GUARD=0）")}・{RaceState()} =====");
        ShowTab("scene");
        await Task.Delay(800);
        int reportsBefore = AppLog.ReportCount;
        // Opens the picker and the scenes list only 60 ms apart, then waits 40 ms before
        // looking for the QR button.
        OnScenePickClicked(ScenePickButton, EventArgs.Empty);
        await Task.Delay(60);
        OnOpenScenesClicked(ScenesButton, EventArgs.Empty);
        await Task.Delay(40);
        // The button is found by AutomationId and pressed through IButtonController, which raises
        // Clicked the way a tap does.
        Button qrButton = ScenesPanel.GetVisualTreeDescendants().OfType<Button>()
            .FirstOrDefault(b => b.AutomationId == "pres_qr_list");
        bool qrPressed = ScenesPanel.IsVisible && qrButton != null;
        if (qrPressed)
        {
            ((IButtonController)qrButton).SendClicked();
        }
        await Task.Delay(1500);
        // Captures the mid-race state before anything is closed, so the verdict shows both the
        // middle and the end.
        string mid = RaceState();
        Exception caught = null;
        try
        {
            QrListPage qrPage = QrListPage.Current;
            if (qrPage != null)
            {
                await qrPage.CloseAsync();
            }
            await Task.Delay(800);
            Popup scenePopup = _scenePopup;
            if (scenePopup != null)
            {
                await PopupClose.SafeAsync(scenePopup);
            }
        }
        catch (Exception ex)
        {
            caught = ex;
        }
        await HelpTip.WaitAsync(() => Navigation.ModalStack.Count == 0, 5d);
        await Task.Delay(800);
        bool ok = caught == null && AppLog.ReportCount == reportsBefore && Navigation.ModalStack.Count == 0 && _scenePopup == null;
        HelpTip.Judge(ok, $"HelpRace (c) 作品を選ぶ… → 作品の一覧 → 配っている QR を 0.15 秒の内に：QR を{(qrPressed ? "押した" : "押せなかった（一覧が出ていない）")}・途中 {mid}・例外 {(caught == null ? "なし" : caught.GetType().Name + ": " + caught.Message)}・溜めた例外 {AppLog.ReportCount - reportsBefore}・後 {RaceState()}");
        if (ScenesPanel.IsVisible)
        {
            OnScenesBackClicked(null, EventArgs.Empty);
        }
        await Task.Delay(800);

        reportsBefore = AppLog.ReportCount;
        Task listTask = QrListPage.ShowAsync(Navigation);
        // Waits until the page is current and also on the modal stack, so the double close acts on
        // a presented page.
        await HelpTip.WaitAsync(() =>
        {
            QrListPage current = QrListPage.Current;
            return current != null && Navigation.ModalStack.Contains(current);
        }, 5d);
        await Task.Delay(1000);
        QrListPage page = QrListPage.Current;
        if (page != null)
        {
            // The second close starts 160 ms after the first, while the first may still be
            // running; both are then awaited.
            Task first = page.CloseAsync();
            await Task.Delay(160);
            await page.CloseAsync();
            await first;
        }
        await Task.WhenAny(listTask, Task.Delay(3000));
        await Task.Delay(800);
        HelpTip.Judge(AppLog.ReportCount == reportsBefore && Navigation.ModalStack.Count == 0 && QrListPage.Current == null,
            $"HelpRace (d) QR の一覧の「閉じる」を 0.16 秒で 2 回：溜めた例外 {AppLog.ReportCount - reportsBefore}・{RaceState()}");
        HLog("[HelpRace] ===== 作品の頁 終わり・" + RaceState() + " =====");
    }

    internal Button ScenePickButtonForCheck => ScenePickButton;

    internal Popup ScenePopupForCheck => _scenePopup;

    /// <summary>
    /// Null when the scene popup or its content is absent, or when no button has the AutomationId
    /// "scene_pick_from_script".
    /// </summary>
    internal Button ScenePickScriptButtonForCheck
    {
        get
        {
            View content = _scenePopup?.Content;
            if (content == null)
            {
                return null;
            }
            return content.GetVisualTreeDescendants().OfType<Button>()
                .FirstOrDefault(b => b.AutomationId == "scene_pick_from_script");
        }
    }

    internal Button TemplateCreateButtonForCheck => TemplateCreateButton;

    internal string TemplateMadeSceneForCheck => _tplFlowSceneId;

    private static void JhLog(string m)
    {
        Log("[JacketHands] " + m);
    }

    private static double Dist(Vector3 a, Vector3 b)
    {
        return (a - b).Length();
    }

    /// <summary>
    /// Labels the main scene a1 and the crowd a2, a3 and so on in list order. _handSnap is saved
    /// and put back so this logging leaves it unchanged, but _lastCount keeps the last scene's
    /// counts.
    /// </summary>
    private void HandBones(string when)
    {
        HandBonesOf(_scene, when + " a1");
        var snap = _handSnap;
        for (int i = 0; i < _crowd.Count; i++)
        {
            HandBonesOf(_crowd[i].Scene, $"{when} a{i + 2}（動きを当て直した回 {_crowd[i].Animator.Replays}）");
        }
        _handSnap = snap;
    }

    private void HandBonesOf(SceneAssembler sc, string when)
    {
        // A nonzero bridge result gives a NaN vector, so a failed read shows as NaN rather than as
        // the origin.
        Vector3 P(ulong node)
        {
            if (RbfxBridge.NodeGetWorldPosition(node, out RbfxVector3 pos) != 0)
            {
                return new Vector3(float.NaN);
            }
            return new Vector3(pos.X, pos.Y, pos.Z);
        }

        // Depth-first walk with an explicit stack, counting the body and its descendants whose
        // name matches exactly. Children are not pushed past depth 40, and a node whose name or
        // children cannot be read adds nothing.
        int Count(string name)
        {
            int found = 0;
            var stack = new Stack<(ulong Node, int Depth)>();
            stack.Push((sc.BodyNode, 0));
            while (stack.Count > 0)
            {
                var (node, depth) = stack.Pop();
                if (RbfxBridge.NodeGetName(node, out string nodeName) == 0 && nodeName == name)
                {
                    found++;
                }
                if (depth < 40 && RbfxBridge.NodeGetChildrenList(node, out List<ulong> children) == 0)
                {
                    foreach (ulong child in children)
                    {
                        stack.Push((child, depth + 1));
                    }
                }
            }
            return found;
        }

        var inv = CultureInfo.InvariantCulture;
        // With no valid body node, both hands become NaN and the counts zero, so HandsOf still
        // gets values to pack.
        if (!RbfxSceneUtilities.IsHandleValid(sc.BodyNode))
        {
            _handSnap = (new Vector3(float.NaN), new Vector3(float.NaN));
            _lastCount = (0, 0);
            JhLog(when + "：体のノードが無い");
            return;
        }
        // Positions are relative to the body: a tip at world (0.1, 1.2, 0.3) with the body at (0,
        // 1, 0) is stored as (0.1, 0.2, 0.3); a bone not found within depth 40 gives NaN.
        Vector3 body = P(sc.BodyNode);
        Vector3 left = WigAttacher.TryFindNodeByName(sc.BodyNode, "Middle_bone4_L", out ulong leftNode, 40) ? P(leftNode) - body : new Vector3(float.NaN);
        Vector3 right = WigAttacher.TryFindNodeByName(sc.BodyNode, "Middle_bone4_R", out ulong rightNode, 40) ? P(rightNode) - body : new Vector3(float.NaN);
        _handSnap = (left, right);
        _lastCount = (Count("Middle_bone4_L"), Count("Middle_bone4_R"));
        // && binds tighter than ||, so the tree dump runs when no left bone was found, or when
        // JhTrace is on and the label has the just-opened marker.
        if (_lastCount.Item1 == 0 || JhTrace && when.Contains("開いた直後", StringComparison.Ordinal))
        {
            List<ulong> kids = RbfxBridge.NodeGetChildrenList(sc.BodyNode, out List<ulong> list) == 0 ? list : new List<ulong>();
            int total = 0;
            var stack = new Stack<(ulong Node, int Depth)>();
            stack.Push((sc.BodyNode, 0));
            while (stack.Count > 0)
            {
                var (node, depth) = stack.Pop();
                // total includes the body node itself, which is why the log prints total - 1 as
                // the number of descendants.
                total++;
                if (depth < 40 && RbfxBridge.NodeGetChildrenList(node, out List<ulong> children) == 0)
                {
                    foreach (ulong child in children)
                    {
                        stack.Push((child, depth + 1));
                    }
                }
            }
            RbfxBridge.NodeGetName(sc.BodyNode, out string bodyName);
            JhLog($"{when}：体のノード {sc.BodyNode}「{bodyName}」の子 {kids.Count}（{string.Join(",", kids.Take(8).Select(k => $"{k}:{NodeNameOf(k)}"))}）・子孫 {total - 1}・BoneNodes {sc.BoneNodes.Count}・Root の骨 {(sc.BoneNodes.TryGetValue("Root", out ulong root) ? $"{root}:{NodeNameOf(root)}" : "無し")}");
        }
        // Invariant culture with one decimal prints 12.34 as 12.3 with a dot whatever the system
        // locale is.
        JhLog(string.Create(inv, $"{when}：中指の先 L ({left.X:0.0},{left.Y:0.0},{left.Z:0.0}) R ({right.X:0.0},{right.Y:0.0},{right.Z:0.0}) cm・同じ名前のノード L {_lastCount.Item1} R {_lastCount.Item2}・時刻 {_clock:0.00}・再生 {_running}"));
    }

    /// <summary>
    /// Unlike HandBones, this leaves _handSnap holding the last scene's values.
    /// </summary>
    private List<HandNow> AllHands(string when)
    {
        var hands = new List<HandNow> { HandsOf(_scene, when + " a1") };
        for (int i = 0; i < _crowd.Count; i++)
        {
            hands.Add(HandsOf(_crowd[i].Scene, $"{when} a{i + 2}"));
        }
        return hands;
    }

    private HandNow HandsOf(SceneAssembler sc, string when)
    {
        // HandBonesOf writes _handSnap and _lastCount, which are read straight back, so the two
        // steps must stay in this order.
        HandBonesOf(sc, when);
        return new HandNow(_handSnap.Item1, _handSnap.Item2, _lastCount.Item1, _lastCount.Item2);
    }

    /// <summary>
    /// Probes only the main scene's drawing; crowd scenes are not logged here.
    /// </summary>
    private void JhDraw(string when)
    {
        SceneAssembler.DrawProbe drawn = _scene.ProbeDrawn();
        var moved = _scene.ProbeBonesMoved();
        JhLog(string.Create(CultureInfo.InvariantCulture, $"{when}：描く 布 {drawn.ClothDrawn}/{drawn.Cloth}・布を書いた回 {drawn.ClothWrites}・書いていない布 {drawn.ClothDrawnUnwritten}・布が古い {drawn.ClothStale}・殻が古い {drawn.ShellStale}・布を書いた後に骨が動いた {moved.Item1:0.0}cm（{moved.Item3}）・殻 {moved.Item2:0.0}cm・体を描く {drawn.BodyDrawn}・肌を切る {drawn.SkinCut}"));
    }
}
