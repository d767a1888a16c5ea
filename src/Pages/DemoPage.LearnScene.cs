/*
 * Runs a learn scene on the page. StartLearnAsync parses the start key, closes panels, stops any
 * run, may stash the open tailor state, opens and plays the scene, then starts a polling loop that
 * refreshes the title, note and remaining-time line. The learn box is built once and reused; its
 * buttons replay the scene, start the tailor with the scene's actor, or put the stashed tailor
 * back. _learnTicket ties each polling loop to one learn session, so every exit path bumps it, and
 * _learnTailorKeep decides both the primary button's label and where leaving goes.
 */
using System;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using NorroRia.Rbfx;
using NorroRia.Studio;
using NorroRia.Localization;
using NorroRia.Storage;
using NorroRia.Ui;
using NorroRia.Media;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace NorroRia.Pages;

public partial class DemoPage
{
    // スタジオの「学ぶ」タブ／started=learn:<id>：その作品を流し、説明と次の手をそっと添える。
    // 仕立てからも開けるよう、入り口はふたつ：
    //   started=learn:<id>        … スタジオ（タブ学ぶ）から：スタジオへ戻る。
    //   started=learn:<id>:tailor … 仕立てのタブ学ぶから：押した時のアクターの仕立てを残したまま流し、
    //                               「このアクターで試す」で仕立てへ戻す（保存していない仕立ては残す）。
    //                               仕立てが無いまま来たら、スタジオから開いたのと同じ流れをする。
    async Task StartLearnAsync(string start)
    {
        // Times the work inside this method only; the final log reports it next to the time since
        // the press.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // A key like learn:abc:tailor splits into learn, abc and tailor; with only learn present
        // the id is empty.
        var parts = start.Split(':');
        var id = parts.Length > 1 ? parts[1] : "";
        // ":tailor" は仕立てを残して流すという意味。旧い作りのまま動いても、
        // 仕立てが開かないだけで普通の流れになる（仕立てを失うことはしない）。
        var fromTailor = parts.Length > 2 && parts[2] == "tailor" && _tailor != null;
        await LearnCatalog.LoadAsync();
        var e = LearnCatalog.Find(id);
        _learnPending = false;
        // Returns before any panel, run or tailor state is touched, so a bad id changes only the
        // status line and the layout.
        if (e == null)
        {
            // 作品データのない NG でも、待つ側は完了を受け取ってから学ぶ描画へ進める。
            Log($"[Learn] NG「{id}」は learn.json に無い");
            SetStatus(Str.Learn_NotFound(id), false);
            LearnStarted?.TrySetResult($"NG {id} は learn.json に無い");
            ApplyLayout();
            return;
        }
        // Template and scenes panels close and any running playback stops before the learn scene
        // takes over the screen.
        if (TemplatePanel.IsVisible)
        {
            CloseTemplatePanel();
        }
        if (ScenesPanel.IsVisible)
        {
            OnScenesBackClicked(null, EventArgs.Empty);
        }
        if (_running)
        {
            OnStopClicked(null, EventArgs.Empty);
        }
        // 止めた流しが残した音を消してから、同じ音（voice_a など）で学ぶ分を鳴らす。
        PauseAudio();
        // The tailor object and its tab go into _learnTailorKeep and _learnTailorTab; clearing
        // _tailor and applying the tailor UI with false hides the tailor while the scene plays.
        if (fromTailor)
        {
            // まず仕立てで開いている本文を写しに残してから抱える。
            WriteTailorScene();
            _learnTailorKeep = _tailor;
            _learnTailorTab = _tab;
            _tailor = null;
            await ApplyTailorUiAsync(false);
        }
        else
        {
            if (_tailor != null)
            {
                // ":tailor" なしで入った先で仕立てが開いたままのときは、残したまま抜け続けない。
                // 学ぶ画面が始まったら仕立ては閉じる。
                _tailor = null;
                await ApplyTailorUiAsync(false);
            }
            // With both keep fields cleared, the primary button reads as trying the actor and
            // leaving goes back to the studio.
            _learnTailorKeep = null;
            _learnTailorTab = null;
        }

        _learn = e;
        _learnDoneLogged = false;
        ApplyLearnUi(true);
        _uiGarmentMode = "light"; // 制作者の体は出していない（Presenter_Load と同じ見え方にする）
        _uiSceneId = e.Scene;
        _startKind = "";
        UpdateButtons();

        // 誰かが 3D の初期化をやり直した最中（作り直しの道）なら、開き直しに学ぶ作品を頼んで待つ。
        // 自分も開けると、作り直しの開きと重なって 3D を組み直してしまう。
        var seqBefore = _openSeq;
        // seqBefore is taken first so OpenGaveUp and OpenWord can compare against the open
        // sequence afterwards; the reinit branch applies only after more than one 3D init.
        if (RbfxInitCount > 1 && _reinitPending)
        {
            _requestedSceneId = e.Scene;
            _clock = 0; // 開くのが始まる前に針を原点へ
            await RestoreAfterReinitAsync(null);
        }
        else
        {
            await OpenSceneAsync(e.Scene);
        }
        // Counts as opened only if a player exists and the open scene is this entry's, so a stale
        // open that finished with another scene fails here.
        var opened = _player != null && _openSceneId == e.Scene;
        if (opened)
        {
            // The clock is rewound after opening as well, and play is pressed only if nothing is
            // running yet.
            _clock = 0;
            if (!_running)
            {
                OnPlayClicked(null, EventArgs.Empty); // ポッドから流れなくても、学ぶ分は前へ進める
            }
        }
        else if (!OpenGaveUp(seqBefore, e.Scene))
        {
            // やめた開くでも開けたものでもないとき（開けなかった・押した後に遅れて返った古い開く）は、
            // 流さないまま進まないことだけ伝える。やめたときは打ち切り側が状況を伝え終えている。
            SetStatus(Str.Learn_NotFound(e.Name.Value), false);
        }

        UpdateLearnTop();
        // Incrementing the ticket makes any earlier polling loop exit at its next check, because
        // each loop compares its own ticket with _learnTicket; the task is not awaited.
        _ = LearnTickAsync(++_learnTicket);
        // Divides the tick difference since PendingStartTick by Stopwatch.Frequency to get
        // seconds; a difference of 2.5 times Frequency logs 2.5.
        var wait = (System.Diagnostics.Stopwatch.GetTimestamp() - PendingStartTick) / (double)System.Diagnostics.Stopwatch.Frequency;
        var generation = RbfxInitCount;
        var detail = $"{OpenWord(opened, seqBefore, e.Scene)} {e.Id}（{e.Scene}・{(fromTailor ? "仕立てから" : "スタジオから")}）・長さ {(_player?.LengthSeconds ?? 0):0.0} 秒・押してから {wait:0.0} 秒（ここで {sw.Elapsed.TotalSeconds:0.0} 秒）・3D の初期化 {generation} 回目・{Utilities.ProcessMemory.Describe()}";
        Log("[Learn] " + detail);
        // The same detail text completes LearnStarted, so a waiter receives exactly what was
        // logged.
        LearnStarted?.TrySetResult(detail);
    }

    // 学ぶ枠を出す／閉じてスタジオのタブへ戻す。
    void ApplyLearnUi(bool on)
    {
        // On drops the selected studio card and genre and hides the live start controls; off
        // rebuilds the studio tabs and returns to the scene tab. Layout, the AR button and the top
        // line are refreshed either way.
        if (on)
        {
            _studioCard = null;
            _studioGenre = null;
            BuildLearnBox();
            LiveStartRow.IsVisible = false;
            LiveSlidesPickButton.IsVisible = false;
            ShowTab("learn");
        }
        else
        {
            ApplyStudioTabs(null);
            ShowTab("scene");
        }
        ApplyLayout();
        UpdateArEnterButton();
        UpdateLearnTop();
    }

    void BuildLearnBox()
    {
        // Built once; later calls keep the existing labels and buttons, whose texts UpdateLearnTop
        // fills.
        if (_learnBox != null)
        {
            return;
        }
        _learnTitle = new Label { FontSize = 16, FontAttributes = FontAttributes.Bold, LineBreakMode = LineBreakMode.WordWrap };
        _learnNote = new Label { FontSize = 13, TextColor = Theme.Muted, LineBreakMode = LineBreakMode.WordWrap };
        // 残りの秒数か流し終わりを出す行。
        _learnProgress = new Label { FontSize = 13, LineBreakMode = LineBreakMode.WordWrap };
        // No text is set here, because the label depends on whether a tailor state is kept.
        _learnPrimary = new Button { Style = (Style)Application.Current!.Resources["AccentButton"], FontSize = 14, Padding = new Thickness(14, 6), MinimumHeightRequest = 44, LineBreakMode = LineBreakMode.WordWrap, AutomationId = "learn_primary" };
        _learnPrimary.Clicked += async (_, _) => await LearnPrimaryAsync();
        _learnAgain = new Button { Text = Str.Learn_Again, FontSize = 14, Padding = new Thickness(14, 6), MinimumHeightRequest = 44, LineBreakMode = LineBreakMode.WordWrap, AutomationId = "learn_again" };
        _learnAgain.Clicked += (_, _) => LearnAgain();
        // Two equal star columns give the primary and replay buttons half the row each.
        var row = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) }, ColumnSpacing = 8 };
        row.Add(_learnPrimary, 0, 0);
        row.Add(_learnAgain, 1, 0);
        _learnBox = new VerticalStackLayout { Spacing = 6, Children = { _learnTitle, _learnNote, _learnProgress, row } };
        SecLearn.Children.Add(_learnBox);
    }

    void UpdateLearnTop()
    {
        var e = _learn;
        if (e == null)
        {
            return;
        }
        // 上段：何の作品か。
        TopSceneName.Text = e.Name.Value;
        // The top scene name is set even before the box exists; the remaining lines need its
        // labels.
        if (_learnTitle == null)
        {
            return;
        }
        _learnTitle.Text = e.Name.Value;
        _learnNote.Text = Str.Learn_Note(LearnActorName(e));
        // Follows the same field that LearnPrimaryAsync checks to choose its action.
        _learnPrimary.Text = _learnTailorKeep != null ? Str.Learn_BackToTailor : Str.Learn_TryActor;
        UpdateLearnProgress();
    }

    // サンプルから取れたアクター名。取れていなければ id のまま出す。
    string LearnActorName(LearnCatalog.Entry e)
    {
        return _learnActorNames.GetValueOrDefault(e.Actor) ?? e.Actor;
    }

    // 針と作品の長さから、残りの秒数か流し終わりを進みの行へ出す。
    void UpdateLearnProgress()
    {
        if (_learnProgress == null || _learn == null)
        {
            return;
        }
        if (_openSceneId != _learn.Scene)
        {
            _learnProgress.Text = ""; // 作品が開いていない間は出さない
            return;
        }
        // A length of zero, with no player or an empty scene, clears the line instead of counting.
        var length = _player?.LengthSeconds ?? 0;
        // 終わりの WaitLeadSeconds 手前からは流し終わりとして扱う。
        var done = length > 0 && _clock >= length - WaitLeadSeconds;
        // Remaining seconds are rounded up and kept at zero or above: a length of 30 with the
        // clock at 12.3 gives ceil(17.7) = 18.
        _learnProgress.Text = length <= 0 ? "" : done ? Str.Learn_Done : Str.Learn_Remain((int)Math.Max(0, Math.Ceiling(length - _clock)));
        // The end is logged once per run; StartLearnAsync and LearnAgain reset _learnDoneLogged.
        if (done && !_learnDoneLogged)
        {
            _learnDoneLogged = true;
            Log($"[Learn] 最後まで流れた {_learn.Id}（{length:0.0} 秒）");
        }
    }

    async Task LearnTickAsync(int ticket)
    {
        // If loading the sample names throws, the error is swallowed, the note keeps showing raw
        // actor ids and the polling below still runs.
        try
        {
            foreach (var actor in await ActorStore.SamplesAsync())
            {
                _learnActorNames[actor.Id] = actor.Name;
            }
            UpdateLearnTop();
        }
        catch
        {
        }
        // Polls every 250 ms until a newer ticket is issued or the session ends with _learn
        // cleared.
        while (ticket == _learnTicket && _learn != null)
        {
            UpdateLearnProgress();
            await Task.Delay(250);
        }
    }

    void LearnAgain()
    {
        var e = _learn;
        // Needs both an entry and a player; the presenter, audio and clock are reset before play.
        if (e == null || _player == null)
        {
            return;
        }
        PresenterReset();
        PauseAudio();
        _clock = 0;
        _learnDoneLogged = false;
        if (!_running)
        {
            OnPlayClicked(null, EventArgs.Empty);
        }
        Log("[Learn] もう一度 " + e.Id);
    }

    // 仕立てから開けたとき（キーあり）は「このアクターで試す」＝仕立てへ戻る。ふだんは
    // 作品のアクターで仕立てを始め、作品のタブを開く。
    async Task LearnPrimaryAsync()
    {
        var e = _learn;
        if (e == null)
        {
            return;
        }
        // With a kept tailor this button means going back, which LeaveLearnAsync handles
        // completely.
        if (_learnTailorKeep != null)
        {
            await LeaveLearnAsync();
            return;
        }
        if (_running)
        {
            OnStopClicked(null, EventArgs.Empty);
        }
        PauseAudio();
        // Clearing _learn and bumping the ticket stop the polling loop before the tailor takes
        // over.
        _learn = null;
        _learnTicket++;
        ApplyLearnUi(false);
        Log($"[Learn] このアクターで試す：{e.Actor}・タブ {e.Tab}");
        PendingStartTick = System.Diagnostics.Stopwatch.GetTimestamp(); // 仕立てまでの待ちもここで測る
        await StartTailorAsync("actor:" + e.Actor);
        // The scene's tab is shown only if the tailor actually started and the entry names a tab.
        if (_tailor != null && e.Tab is { } tab)
        {
            ShowTab(tab);
        }
    }

    // プレゼンから戻る（仕立てから開いたとき）と、スタジオへ戻る（ふだんの学ぶから開いたとき）。
    // 戻る先は開いたときに残したもので決める：
    //   押した時のアクターの仕立てがあった → 残したものを戻し、仕立てのタブへ戻す。
    //   押した時点で仕立ては開いていなかった → スタジオへ戻す。
    async Task LeaveLearnAsync()
    {
        var e = _learn;
        if (e == null)
        {
            return;
        }
        if (_running)
        {
            OnStopClicked(null, EventArgs.Empty);
        }
        PauseAudio();
        // Keep and tab are copied into locals before the fields are cleared, because the
        // destination and the tab restore still need them.
        var keep = _learnTailorKeep;
        var tab = _learnTailorTab;
        _learn = null;
        _learnTicket++;
        _learnTailorKeep = null;
        _learnTailorTab = null;
        if (keep == null)
        {
            Log($"[Learn] 戻る：{e.Id} → スタジオ");
            ApplyLearnUi(false);
            _uiGarmentMode = null; // ScenesPanel_Back がスタジオの服を重ね直せるよう自分の体を出しておく
            await ShellNav.GoAsync("//home", "見るだけの形の ←");
            return;
        }
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // The same kept object is restored, so its Dirty flag and unsaved edits carry over, as the
        // final log reports.
        _tailor = keep;
        ApplyLearnUi(false);
        await ApplyTailorUiAsync(true);
        _uiGarmentMode = "light"; // 制作者の体は出さない
        _uiSceneId = TailorSceneId;
        UpdateButtons();
        // seqBefore lets the log tell an abandoned reopen from a failed one through OpenGaveUp.
        var seqBefore = _openSeq;
        var opened = await ReopenTailorAsync("プレゼンから戻った");
        if (tab != null)
        {
            ShowTab(tab);
        }
        UpdateButtons();
        Log($"[Learn] 戻る：{e.Id} → 仕立て（タブ {tab}・{(opened ? "開いた" : OpenGaveUp(seqBefore, TailorSceneId) ? "やめた（開く途中で頁を離れたか別の作品へ移った、残作業 58）" : "NG 開けない")}・{sw.Elapsed.TotalSeconds:0.0} 秒・保存していない {(keep.Dirty ? "あり" : "なし")}・3D の初期化 {RbfxInitCount} 回目）");
    }
}
