/*
 * Routes presentation links that arrive from outside and builds the presentation part of the
 * scenes panel. A link arriving before 3D has ever been initialized is parked in PendingLink while
 * the app navigates to //demo; otherwise OpenPresLinkWhenReadyAsync is called after navigating.
 * OpenPresLinkWhenReadyAsync opens at once when 3D is ready, or polls until it is, and gives way
 * when PendingLink is replaced by a newer link. BuildPresSection recreates the whole panel from
 * _presUrlText, _presCts, _presQr and _presDiagText. The open, QR and diagnose actions update
 * those fields and then call it again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using NorroRia.Billing;
using NorroRia.Localization;
using NorroRia.Motion;
using NorroRia.Presentation;
using NorroRia.Rbfx;
using NorroRia.Storage;
using NorroRia.Ui;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
namespace NorroRia.Pages;

/// <summary>シーン画面のうち、プレゼンのリンク・QR・診断・受け取り一覧を扱う部分。</summary>
public partial class DemoPage
{
    /// <summary>PC が出した QR のリンクを受けて、スマートフォンなら接続画面を開く。</summary>
    internal static void HandlePcLink(string text, string via)
    {
        // A null code means the text had the wrong shape. It, and any link received on a PC, is
        // only logged.
        var code = PhoneLink.ParseLink(text);
        PackLog($"PC の QR のリンクを受けた：{code ?? "形が違う"}（{via ?? "リンク"}・{(PhoneLink.AppliesHere ? "スマートフォン" : "PC なので何もしない")}）");
        if (code == null || !PhoneLink.AppliesHere) return;
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            try
            {
                // Waits up to 100 × 100 ms = 10 s for a current page. If none appears, the connect
                // page is not shown.
                for (var i = 0; i < 100 && Shell.Current?.CurrentPage == null; i++) await Task.Delay(100);
                if (Shell.Current?.CurrentPage is { } page) await PcConnectPhonePage.ShowAsync(page.Navigation, code);
            }
            catch (Exception ex) { PackLog("PC の QR を開けなかった：" + ex); }
        });
    }
    /// <summary>プレゼンのリンクを渡された。
    /// 3D 画面ができていたらそのまま開く。
    /// できていなければ 3D 画面へ行き、できたら開く。</summary>
    internal static async Task OpenFromOutsideAsync(NorroRia.Presentation.PresLink.Parsed link)
    {
        // A nonzero init count means the 3D view has been initialized at least once.
        if (Instance is { } page && page.RbfxInitCount > 0)
        {
            await ShellNav.GoAsync("//demo", "プレゼンのリンク");
            await page.OpenPresLinkWhenReadyAsync(link);
        }
        else
        {
            // The link is stored before navigating; nothing here waits for it to open.
            PendingLink = link;
            await ShellNav.GoAsync("//demo", "プレゼンのリンク");
        }
    }
    /// <summary>QR を読み取って、出たリンクをプレゼンとして開く（読取器の上から読む時の入口）。</summary>
    internal async Task ScanThenOpenAsync(Func<Task<string>> scan)
    {
        // The flag covers the whole scan and open, and finally clears it even if either step
        // fails.
        _awaitingOverlayLink = true;
        try
        {
            var text = await scan();
            PackLog("QR を読んだ：" + (text ?? "（なし）"));
            if (text == null) return;
            _presUrlText = text;
            var (link, why) = NorroRia.Presentation.PresLink.TryParse(text, true);
            if (link == null) { ShowScenesProblem(Str.Pres_BadUrl(why), "scene"); return; }
            // Waits 300 ms before checking readiness.
            await OpenPresLinkWhenReadyAsync(link, 300);
        }
        finally { _awaitingOverlayLink = false; }
    }
    /// <summary>作り直しの道が来ているか（今回の作り直しで道に入り、まだリンクを確かめていない）。</summary>
    private bool InitPathRunning => _initPathAt == RbfxInitCount && _linkCheckedAtInit != RbfxInitCount;
    /// <summary>リンクで開く処理を、3D 画面の用意ができたところから行う。
    /// 用意ができていなければ用意ができるまで待つ。
    /// 作り直しの道が来ている時は 2 分待ち、来ていない時は 30 秒で打ち切ってここで開く。</summary>
    internal async Task OpenPresLinkWhenReadyAsync(NorroRia.Presentation.PresLink.Parsed link, int settleMs = 0)
    {
        if (ScenesPanel.IsVisible) OnScenesBackClicked(null, EventArgs.Empty);
        if (settleMs > 0) await Task.Delay(settleMs);
        // Fast path: 3D is ready, no restore is running, and the link check for this init has been
        // done.
        if (RbfxReady && !_restoring && _linkCheckedAtInit == RbfxInitCount) { await OpenPresLinkAsync(link); return; }
        PackLog($"3D の用意を待ってから開く（用意 {RbfxReady}・作り直し {RbfxInitCount} 回・開き直しの最中 {_restoring}）");
        // Publishing the link lets a newer one replace it. The reference checks below then leave,
        // so only the newest link opens.
        PendingLink = link;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // The limit is re-evaluated on every pass: 120 s while the init path is running, 30 s
        // otherwise. If the path stops running at 40 s, the loop ends on the next tick.
        while (sw.ElapsedMilliseconds < (InitPathRunning ? 120000 : 30000))
        {
            await Task.Delay(100);
            if (!ReferenceEquals(PendingLink, link)) return;
            if (RbfxReady && _linkCheckedAtInit == RbfxInitCount && !_restoring) break;
        }
        if (!ReferenceEquals(PendingLink, link)) return;    // 新しいリンクが来た → それを開く待機に譲る
        // Reaching 30 s means the wait timed out, and the link is opened anyway even if 3D is not
        // ready.
        if (sw.ElapsedMilliseconds >= 30000)
            PackLog($"3D の用意を {sw.ElapsedMilliseconds / 1000.0:0.0} 秒待ったが作り直しの道が来ないので、ここで開く（用意 {RbfxReady}・作り直し {RbfxInitCount} 回・道 {_initPathAt}・見た {_linkCheckedAtInit}）");
        // Cleared before opening, so that settle waits no longer see a pending link.
        PendingLink = null;
        await OpenPresLinkAsync(link);
    }
    /// <summary>プレゼンのシーンを有効にし、足場（sets）の目録を要る時に読み直す。受け取ったシーンなら開いた印を付ける。</summary>
    private async Task PresActivateAsync(string sceneId)
    {
        PresPack.SetActiveScene(sceneId);
        PresActorBegin(sceneId);
        var has = PresPack.ActivePrivateItems("sets").Count > 0;
        // The catalog is reloaded when the new scene has sets or the previous one had them.
        // _presSetsActive remembers this, so leaving a scene with sets reloads once and later
        // scenes without sets skip the reload.
        if (has || _presSetsActive)
        {
            _setCatalog = await StageSetCatalog.LoadAsync(Log);
            _presSetsActive = has;
        }
        // Received scenes get both marks; any other scene clears the opening mark.
        if (PresPack.IsReceived(sceneId)) { PresPack.MarkOpened(PresPack.KeyOfScene(sceneId)); PresPack.MarkOpening(PresPack.KeyOfScene(sceneId)); }
        else PresPack.ClearOpening();
    }
    /// <summary>プレゼンの URL 欄・取得・診断・受け取り一覧を置き場の見出しの下へ並べる。</summary>
    private void BuildPresSection()
    {
        var sec = ScenesPresSection;
        sec.Children.Clear();
        sec.Children.Add(HelpTip.Row(new Label { Text = Str.Pres_SectionTitle, FontSize = 12, FontAttributes = FontAttributes.Bold }, "PresPackage"));
        _presUrlEntry = new Entry { Text = _presUrlText, Placeholder = Str.Pres_UrlPlaceholder, FontSize = 12, AutomationId = "pres_url", Keyboard = Keyboard.Url, ClearButtonVisibility = ClearButtonVisibility.WhileEditing };
        _presUrlEntry.TextChanged += (_, e) => _presUrlText = e.NewTextValue;
        sec.Children.Add(_presUrlEntry);
        var row = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) }, ColumnSpacing = 6, RowSpacing = 6 };
        row.Add(MakeScenesButton(Str.Pres_OpenUrl, "pres_open_url", PresOpenFromEntryAsync), 0, 0);
        row.Add(MakeScenesButton(TL(Str.Pres_MakeQr, Feature.PresPackage), "pres_make_qr", TA(Feature.PresPackage, PresMakeQrAsync)), 0, 1);
        row.Add(MakeScenesButton(TL(Str.Pres_Diagnose, Feature.PresPackage), "pres_diag", TA(Feature.PresPackage, PresDiagnoseFromEntryAsync)), 1, 1);
        sec.Children.Add(row);
        // The stop button appears only while a download token exists.
        if (_presCts != null) sec.Children.Add(MakeScenesButton(Str.Pres_StopDownload, "pres_stop", () => { _presCts?.Cancel(); return Task.CompletedTask; }));
        if (_presQr is { } q)
        {
            sec.Children.Add(new Image { Source = q.Image, WidthRequest = 220, HeightRequest = 220, HorizontalOptions = LayoutOptions.Start });
            sec.Children.Add(new Label { Text = NorroRia.Localization.Str.Pres_QrMade(q.Text, q.File), FontSize = 11, LineBreakMode = LineBreakMode.CharacterWrap });
        }
        if (_presDiagText is { } dt)
        {
            sec.Children.Add(new Label { Text = dt, FontSize = 11, LineBreakMode = LineBreakMode.WordWrap });
            sec.Children.Add(MakeScenesButton(Str.Export_Share, "pres_diag_share",
                async () => { await Share.Default.RequestAsync(new ShareTextRequest { Text = dt, Title = Str.Pres_Diagnose }); }));
        }
        AddPackSignRows(sec);
        sec.Children.Add(new Label { Text = Str.Pres_ReceivedTitle, FontSize = 12, FontAttributes = FontAttributes.Bold });
        var got = PresPack.List();
        if (got.Count == 0) sec.Children.Add(new Label { Text = Str.Pres_NoReceived, FontSize = 11, Opacity = 0.75 });
        foreach (var p in got)
        {
            var line = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }, ColumnSpacing = 6 };
            // A source URL that cannot be parsed shows "?" as its host.
            string host; try { host = new Uri(p.Source.Url).Host; } catch { host = "?"; }
            // Sizes are in MiB: 3,145,728 bytes / 1,048,576 gives "3.0".
            var b = new Button
            {
                Text = NorroRia.Localization.Str.Pres_ReceivedRow(p.Title, host, (p.Bytes / 1048576.0).ToString("0.0", Inv), p.Source.FetchedAt.LocalDateTime.ToString("M/d HH:mm", Inv))
                    + (PresSign.IssuerOf(p.Key) is { } iss ? "\n" + PresSign.IssuerText(iss) : ""),
                FontSize = 11, Padding = new Thickness(6, 3), LineBreakMode = LineBreakMode.WordWrap,
                AutomationId = "pres_recv_" + p.Key,
                BackgroundColor = Theme.ChipBg(p.SceneId == _openSceneId),
                TextColor = Theme.ChipText(p.SceneId == _openSceneId),
            };
            // The id and key are copied to locals so that each row's handlers capture their own
            // values.
            var id = p.SceneId;
            b.Clicked += async (_, _) => await (_uiTask = ScenesOpenAsync(id));
            line.Add(b, 0, 0);
            var key = p.Key;
            line.Add(MakeScenesButton(_scenesArmed == "pres:" + key ? Str.Scenes_DeleteConfirmShort : Str.Scenes_Delete, "pres_recv_delete_" + key, async () =>
            {
                // Deleting takes two taps: the first arms the row and rebuilds the section with
                // the confirm label, and the second deletes. Arming another row replaces the armed
                // key.
                if (_scenesArmed != "pres:" + key) { _scenesArmed = "pres:" + key; BuildPresSection(); return; }
                _scenesArmed = null;
                // Forgets the open scene when it is the one being deleted.
                if (_openSceneId == id) _openSceneId = null;
                PresPack.Delete(key);
                PackLog("受け取ったプレゼンを消した：" + key);
                await BuildScenesListAsync();
            }, danger: true), 1, 0);
            sec.Children.Add(line);
        }
    }
    /// <summary>欄に入っている URL をプレゼンとして開く。</summary>
    private Task PresOpenFromEntryAsync() => PresOpenTextAsync(_presUrlText);
    /// <summary>渡されたリンクを読んで、取り出して開く。開けなければ問題を一覧に出す。</summary>
    private async Task PresOpenTextAsync(string text)
    {
        var (link, why) = NorroRia.Presentation.PresLink.TryParse(text, true);
        if (link == null) { ShowScenesProblem(NorroRia.Localization.Str.Pres_BadUrl(why), "scene"); return; }
        BuildPresSection();
        var opened = (await OpenPresLinkAsync(link)).Opened;
        // On failure, the status text that the open left behind is shown as the problem.
        if (opened) OnScenesBackClicked(null, EventArgs.Empty);     // 開いたので一覧へ戻る
        else { ShowScenesProblem(StatusLabel.Text, "scene"); await BuildScenesListAsync(); }
    }
    /// <summary>欄の URL からプレゼンのリンクの QR を作り、置き場へ保存して欄の下に出す。</summary>
    private async Task PresMakeQrAsync()
    {
        var (link, why) = NorroRia.Presentation.PresLink.TryParse(_presUrlText, true);
        if (link == null) { ShowScenesProblem(NorroRia.Localization.Str.Pres_BadUrl(why), "scene"); return; }
        var text = PresLink.Make(link.PackUrl, link.Title);
        var png = QrCodeService.GeneratePngBytes(text, 10);
        Directory.CreateDirectory(PresPack.PacksDir);
        // The file name comes from the pack key, so a QR made again for the same URL overwrites
        // the earlier file.
        var file = Path.Combine(PresPack.PacksDir, "qr_" + PresPack.KeyOf(link.PackUrl) + ".png");
        await File.WriteAllBytesAsync(file, png);
        // The stream factory creates a new MemoryStream on each call, so the image source can be
        // read more than once.
        _presQr = (text, ImageSource.FromStream(() => new MemoryStream(png)), file);
        PackLog("QR を作った：" + text + "・" + file);
        BuildPresSection();
    }
    /// <summary>置き場の診断（欄の URL）。結果は短く出し、詳しい結果は記録に並べ、欄の下から共有できる。</summary>
    private async Task PresDiagnoseFromEntryAsync()
    {
        var (link, why) = NorroRia.Presentation.PresLink.TryParse(_presUrlText, true);
        if (link == null) { ShowScenesProblem(NorroRia.Localization.Str.Pres_BadUrl(why), "scene"); return; }
        // Uses CancellationToken.None, so the stop button cannot cancel a diagnosis.
        var report = await PresDiagnose.RunAsync(link.PackUrl, 0, 0, _motions, _wigFiles, step => ScenesSay(Str.Pres_DiagRunning(step), "scene"), CancellationToken.None);
        _presDiagText = report.Text();
        PackLog("置き場の診断：\n" + _presDiagText);
        ScenesSay(Str.Pres_DiagDone(report.Ng, report.Warn), "scene");
        BuildPresSection();
    }
    /// <summary>シーン一覧の項目からプレゼンパックを作る。</summary>
    private async Task PresMakePackAsync(SceneArchive.Entry e) => await ExportPresScenePackAsync(e.Id, e.Bundled, _presSplitActors, _presFallback);
}
