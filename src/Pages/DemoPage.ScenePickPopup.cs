/*
 * Lets the user choose a scene from a pop-up list, or switch to creating one from a script, and
 * holds self-checks chosen by environment variables. PickSceneAsync builds the list and shows the
 * pop-up, then acts only after it closes, on whatever the row handlers recorded. The self-checks
 * reach the open pop-up through _scenePopup and _scenePopupRows. They press buttons with
 * PressAsync, take square stills with ShootAsync, and compare stills pixel by pixel with
 * StillDiff. Each comparison is judged against a noise level measured by shooting the same fixed
 * view twice.
 */
using System.Diagnostics;
using System.Numerics;
using NorroRia.Motion;
using NorroRia.Rbfx;
using NorroRia.Storage;
using NorroRia.Ui;
using CommunityToolkit.Maui.Extensions;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Media;
using RbfxMauiHost.Native;
using static NorroRia.Localization.Str;

namespace NorroRia.Pages;

/// <summary>
/// シーンと画質と音声とサイズと字幕を決めて Export する画面。
/// </summary>
public partial class DemoPage : RbfxHostPage
{
    /// <summary>場面を選ぶ小窓。下から出る。閉じた後も描きっぱなしにしない。</summary>
    private async Task PickSceneAsync()
    {
        // Refuses to stack a second pop-up, or to open one while other scene work is counted as
        // running; the status label tells the user instead.
        if (_pickBusy || _opsInFlight > 0)
        {
            StatusLabel.Text = Common_BusySwitching;
            return;
        }

        string? chosen = null;
        bool fromScript = false;
        // Set before any await and cleared in the finally block, so it returns to false even if
        // listing scenes or showing the pop-up throws.
        _scenePickInFlight = true;
        try
        {
            // Only Item1 of the archive result is used. Check-only entries and entries that
            // OtherLanguageBundled matches are hidden, but the scene now open always stays in the
            // list so its mark can be seen.
            List<SceneArchive.Entry> scenes = (await SceneArchive.ListAsync(BundledSceneIds, 200, _uiSceneId))
                .Item1
                .Where(e => (!e.CheckOnly && !OtherLanguageBundled(e)) || e.Id == _openSceneId)
                .ToList();

            VerticalStackLayout rows = new() { Spacing = 4 };
            // Rebuilt on every open, so the self-check reads the rows of the pop-up now showing.
            // It holds only scene rows, in list order, and not the script or close buttons.
            _scenePopupRows = [];

            /* 底に固めず、操作の領域の上端から上に広がる。
             * 場面の一覧は多いため、縦スクロールになる */
            CommunityToolkit.Maui.Views.Popup popup = new()
            {
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.End,
                Padding = 8,
            };

            foreach (SceneArchive.Entry s in scenes)
            {
                // The open scene gets the open mark after its id and the selected chip colours.
                bool open = s.Id == _openSceneId;
                Button b = new()
                {
                    Text = $"{s.Id}{(open ? Pick_SceneOpenMark : "")}\n{LengthText(s)}・{UpdatedText(s)}",
                    FontSize = 11,
                    Padding = new Thickness(6, 3),
                    LineBreakMode = LineBreakMode.WordWrap,
                    ClassId = s.Id,
                    AutomationId = "scene_pick_" + s.Id,
                    BackgroundColor = Theme.ChipBg(open),
                    TextColor = Theme.ChipText(open),
                };
                string id = s.Id;
                // Row handlers only record the choice and close the pop-up. The scene is opened
                // after ShowPopupAsync returns, so the pop-up is already gone when loading starts.
                b.Clicked += async (_, _) => { chosen = id; await PopupClose.SafeAsync(popup); };
                rows.Children.Add(b);
                _scenePopupRows.Add(b);
            }

            Button close = new()
            {
                Text = Common_Close,
                FontSize = 11,
                Padding = new Thickness(6, 4),
            };
            close.Clicked += async (_, _) => await PopupClose.SafeAsync(popup);

            /* いちばん上に、元にした文章から作る行きを置く。 */
            Button scriptButton = new()
            {
                Text = TL(Script_FromScript, Billing.Feature.PresCreate),
                FontSize = 11,
                Padding = new Thickness(6, 4),
                LineBreakMode = LineBreakMode.WordWrap,
                AutomationId = "scene_pick_from_script",
                BackgroundColor = Theme.Accent,
                TextColor = Theme.OnAccent,
            };
            scriptButton.Clicked += async (_, _) => { fromScript = true; await PopupClose.SafeAsync(popup); };
            // Inserted at index 0 after the loop, so it sits above every scene row; because it is
            // not in _scenePopupRows, _scenePopupRows[0] is still the first scene.
            rows.Children.Insert(0, scriptButton);

            FitPopupToOpArea(popup);

            // The scroll list takes the star row and the close button takes the auto row below it,
            // so the button stays visible however many scenes there are. PickPopupCheckAsync
            // relies on close being the only Button placed directly in this grid.
            popup.Content = new Grid
            {
                RowDefinitions = { new RowDefinition(GridLength.Star), new RowDefinition(GridLength.Auto) },
                RowSpacing = 6,
                Children = { new ScrollView { Content = rows }, },
            };
            ((Grid)popup.Content).Add(close, 0, 1);

            // Exposed only while the pop-up is showing, so the self-check can measure it; the
            // finally block sets it back to null.
            _scenePopup = popup;
            Log($"[Pick] 場面の Popup を開く：{scenes.Count} 件・高さ {popup.HeightRequest + _popupChrome:0}（窓 {Window?.Height:0}・ページ {Height:0}・操作の領域の上端 {BoundsInWindow(OpArea).Y:0}・高さ {OpArea.Height:0}・タブ {TabBar.Height:0}）");
            // Returns only when the pop-up closes, by a row, the close button or a tap outside. A
            // tap outside leaves both chosen and fromScript unset, so the method then does nothing
            // more.
            await this.ShowPopupAsync(popup, new CommunityToolkit.Maui.PopupOptions
            {
                PageOverlayColor = Colors.Transparent,
                CanBeDismissedByTappingOutsideOfPopup = true,
                Shadow = null,
            });
        }
        finally
        {
            _scenePopup = null;
            _scenePickInFlight = false;
        }

        // The script path takes priority over a chosen row. When TierLocked reports PresCreate,
        // the method returns without opening anything.
        if (fromScript)
        {
            if (TierLocked(Billing.Feature.PresCreate))
                return;
            await ScriptFromPickerAsync();
            return;
        }
        if (chosen is null)
            return;

        // The id is stored and the buttons are refreshed before loading starts, so the UI already
        // shows the target while OpenSceneAsync runs.
        _uiSceneId = chosen;
        UpdateButtons();
        await OpenSceneAsync(chosen);
    }

    /// <summary>
    /// Builds a new array on each read. The memory check takes the CardRow entries from it to
    /// rebuild them and to count built cards.
    /// </summary>
    private NorroRia.Ui.PickRow[] AllPickRows =>
    [
        ActorChips, BodyCards, MakeupCards, WigCards, ItemCards,
        GarmentModeChips, SetCards, WallWidthChips,
        LightCards, ViewChips, CaptionChips,
        ExportAspectChips, ExportQualityChips, ExportLengthChips,
        ExportAudioChips, ExportWatermarkChips, ExportBackgroundChips,
    ];

    /// <summary>試し切りを撮る。</summary>
    private async Task ShootAsync(string dir, string label, int size, string frame, string? actor = null)
    {
        // The actor is held only for this shot and is cleared after it.
        _hatActorId = actor;
        await Task.Delay(120);
        // Width and height are both size, so every still is square. The "fixed" frame sets a
        // perspective distance and orbits around a point on the Y axis at that distance with zero
        // angles. This gives the same view on every run, so stills can be compared. Any other
        // frame name goes to FrameCut.
        await SaveAspectStillAsync(dir, label, size, size, () =>
        {
            if (frame == "fixed")
            {
                const float d = 178f + 86f;
                SetCameraPerspective(d);
                SetOrbitTarget(new RbfxVector3(0f, 88f, 0f), d, 0f, 0f);
            }
            else
                FrameCut(frame, 0f, 0f);
        });
        _hatActorId = null;
    }

    /// <summary>二つの画の違い。差が 2 を超える画素・最大の差・平均の差。</summary>
    private static (long Over2, int Max, double Mean) StillDiff(string a, string b, bool skipBlue = false)
    {
        using SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.Rgba32> x = SixLabors.ImageSharp.Image.Load<SixLabors.ImageSharp.PixelFormats.Rgba32>(a);
        using SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.Rgba32> y = SixLabors.ImageSharp.Image.Load<SixLabors.ImageSharp.PixelFormats.Rgba32>(b);
        // Images of different size count as wholly different: the largest count, plus 255 for max
        // and mean, so any threshold check fails.
        if (x.Width != y.Width || x.Height != y.Height)
            return (long.MaxValue, 255, 255);
        long over = 0, sum = 0;
        int max = 0;
        for (int j = 0; j < x.Height; j++)
            for (int i = 0; i < x.Width; i++)
            {
                var p = x[i, j];
                var q = y[i, j];
                // With skipBlue, a pixel is skipped when, in either image, blue exceeds red by
                // more than 30.
                if (skipBlue && (p.B > p.R + 30 || q.B > q.R + 30))
                    continue; /* 青い画素は比べない */
                // A pixel's difference is the largest of its three colour channel differences, and
                // alpha is ignored. For example, (10,20,30) against (12,25,30) gives max(2,5,0) =
                // 5, which counts as over 2.
                int m = Math.Max(Math.Abs(p.R - q.R), Math.Max(Math.Abs(p.G - q.G), Math.Abs(p.B - q.B)));
                if (m > 2)
                    over++;
                max = Math.Max(max, m);
                sum += m;
            }
        // The mean divides by every pixel, skipped ones included.
        return (over, max, sum / (double)(x.Width * x.Height));
    }

    private static string StatusHead(string s)
    {
        // Cuts a status text at its first full-width or ASCII opening parenthesis, so texts that
        // differ only in their filled-in details share a head. If the text has no parenthesis, or
        // starts with one, the whole text is returned; "A（x）" gives "A".
        int i = s.IndexOfAny(['（', '(']);
        return i <= 0 ? s : s[..i];
    }

    private static string DiffText((long Over, int Max, double Mean) d)
        => string.Format(Inv, "差が 2 を超える画素 {0}・最大 {1}・平均 {2:0.000}", d.Over, d.Max, d.Mean);

    /// <summary>チップを押して、押したのを待つ。</summary>
    private async Task PressAsync(Button b, string what)
    {
        // A missing button is logged as NG and the check goes on instead of throwing.
        if (b is null)
        {
            Log("[Pick] NG 「" + what + "」のボタンが無い");
            return;
        }
        // _uiTask is reset before the click, so the await below sees only work the click stored
        // there; if nothing is stored, it completes at once. The 300 ms pause then lets the screen
        // settle.
        _uiTask = Task.CompletedTask;
        b.SendClicked();
        await _uiTask;
        await Task.Delay(300);
    }

    /// <summary>
    /// Returns the button of the first item, in row order, that is neither notThis nor listed in
    /// skip. It returns null when no such item exists.
    /// </summary>
    private static Button? FirstOther(PickRow row, string notThis, params string[] skip) =>
        row.Items.Select(i => i.Id).Where(id => id != notThis && !skip.Contains(id)).Select(row.ButtonOf).FirstOrDefault();

    /// <summary>
    /// カードの走査。ATOI_PICK で選ぶ。
    ///  - mem: タブを回し、カードを組み直しても記憶の量が増えない
    ///  - cards: カードやチップを押した画と、その形で開き直した画を比べる
    ///  - actor: 二人目の場面
    ///  - popup: 場面の Popup が収まり、閉じ、行きが動く
    /// </summary>
    private async Task PickCheckAsync()
    {
        // Every run starts from an empty atoi_pick folder, so old stills are never compared.
        string dir = Path.Combine(ShotRoot, "atoi_pick");
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        Directory.CreateDirectory(dir);
        // When ATOI_PICK is unset, mem, cards, actor and popup run, and a1base runs only when
        // named. Names are trimmed and matched exactly, and the checks always run in the order
        // below, whatever order the variable uses.
        var env = Environment.GetEnvironmentVariable("ATOI_PICK") ?? "mem,cards,actor,popup";
        var want = env.Split(',', StringSplitOptions.TrimEntries).ToHashSet();
        Log("[Pick] ===== 開始：" + string.Join(",", want) + " =====");

        if (want.Contains("mem")) await PickMemCheckAsync();
        if (want.Contains("cards")) await PickCardsCheckAsync(dir);
        if (want.Contains("actor")) await PickActorCheckAsync(dir);
        if (want.Contains("popup")) await PickPopupCheckAsync();
        if (want.Contains("a1base")) {
            await PickFirstActorBaseAsync(dir);
        }

        MakeShotsReadable();
        Log("[Pick] ===== 終わり =====");
    }

    /// <summary>タブを回し、カードを組み直しても記憶の量が増えないかの走査。</summary>
    private async Task PickMemCheckAsync()
    {
        var tabs = new[] { "look", "set", "camera", "voice", "export", "scene" };
        Log("[Pick] メモリ 前：" + Utilities.ProcessMemory.Describe());
        var before = Utilities.ProcessMemory.Read();
        // Every tab is visited in both rounds, but the CardRow rows are rebuilt only after round
        // 1, so round 2 shows whether rebuilt cards are released. A GC.Collect and a pause come
        // before each log.
        for (int round = 1; round <= 2; round++)
        {
            foreach (var t in tabs)
            {
                ShowTab(t);
                await Task.Delay(600);
            }
            if (round == 1) foreach (var row in AllPickRows.OfType<CardRow>()) row.Rebuild();
            GC.Collect();
            await Task.Delay(800);
            Log($"[Pick] メモリ {round} 回目の後：{Utilities.ProcessMemory.Describe()}（カード {AllPickRows.OfType<CardRow>().Sum(r => r.BuiltCount)} 枚）");
        }
        var after = Utilities.ProcessMemory.Read();
        // Compares Item1 of the two readings as a signed MB figure; the +30MB pass mark appears
        // only in the log text and is not tested.
        Log($"[Pick] メモリ 増えた {after.Item1 - before.Item1:+0;-0}MB（+30MB 以内で合格）");
    }

    /// <summary>カードの走査。カードやチップを押した画と、その形で開き直した画を比べる。</summary>
    private async Task PickCardsCheckAsync(string dir)
    {
        _uiGarmentMode = "light";
        foreach (var r in LookRows)
            r.Activate();
        // Opens the scene twice in light garment mode with every look row active, and stops if
        // either open fails. The local ReopenAsync also stops playback at clock 1.0, so stills
        // show a still pose.
        if (!await ReopenAsync() || !await ReopenAsync())
            return;

        /* 物差し。同じことを 2 回して、画素がどれだけ動くかを測る */
        await ShootAsync(dir, "base_1", 512, "fixed");
        await ShootAsync(dir, "base_2", 512, "fixed");
        (long Over, int Max, double Mean) noise = StillDiff(Path.Combine(dir, "base_1.png"), Path.Combine(dir, "base_2.png"));
        Log("[Pick] 物差し（同じ画を 2 回）：" + DiffText(noise));

        /* カツラを替える */
        Button? wigPick = FirstOther(WigCards, WigCards.Selected, PickNone);
        string? wigId = wigPick?.ClassId;
        await CardCheck("wig", WigCards, wigPick,
            StatusHead(Pick_WigSwitched(0, "")),
            WigCycleButton, () => _wigIndex > 0);

        /* 化粧を替える */
        Button? makeupPick = FirstOther(MakeupCards, MakeupCards.Selected, PickNone);
        string? makeupId = makeupPick?.ClassId;
        await CardCheck("makeup", MakeupCards, makeupPick,
            StatusHead(Pick_MakeupSwitched(0, "")),
            MakeupCycleButton, () => _makeupIndex > 0);

        /* 身につける物を替える */
        var itemPick = ItemCards.ButtonOf("thigh_highs");
        await CardCheck("item", ItemCards, itemPick,
            StatusHead(Pick_ItemsSwitched(0, "")),
            ItemsCycleButton, () => _items.Count > 0);

        // A fresh open keeps the body check apart from the earlier card checks.
        if (!await ReopenAsync())
            return;

        /* 体型のカードを押した画と、その体型で開いた画を比べる */
        Button bodyPick = BodyCards.ButtonOf("h165_slender");
        Stopwatch sw2 = Stopwatch.StartNew();
        await PressAsync(bodyPick, "body");
        Log($"[Pick] カード body「h165_slender」：{sw2.Elapsed.TotalSeconds:0.0} 秒・体 {_scene.Pattern?.BodyId}・{StatusLabel.Text}");
        // Playback is stopped again at clock 1.0, so the card still shows the same pose as the
        // reopened still.
        _running = false;
        _clock = 1.0;
        _lastCut = null;
        await Task.Delay(500);
        await ShootAsync(dir, "card_body", 512, "fixed");
        // Set only around the reopen, so the scene opens with the body the card chose; it is then
        // cleared.
        _overrideBody = "h165_slender";
        await ReopenAsync();
        _overrideBody = null;
        await ShootAsync(dir, "fresh_body", 512, "fixed");
        (long Over, int Max, double Mean) bodyDiff = StillDiff(Path.Combine(dir, "card_body.png"), Path.Combine(dir, "fresh_body.png"));
        // Passes when the count of pixels over 2 is at most four times the noise count, with a
        // floor of 400. A noise count of 50 gives 400, and 300 gives 1200.
        Log("[Pick] " + (bodyDiff.Over <= Math.Max(400L, noise.Over * 4L) ? "OK" : "NG") + " body カードとその体型で開いた画の差：" + DiffText(bodyDiff));

        /* 画質のチップ */
        await PressAsync(ExportQualityChips.ButtonOf("Fast720"), "画質");
        // Passes when the quality button shows the Fast text; Standard1080 is then pressed to put
        // the quality back.
        Log("[Pick] " + (ExportQualityButton.Text == Export_QualityFast ? "OK" : "NG") + " チップ 画質：" + ExportQualityButton.Text);
        await PressAsync(ExportQualityChips.ButtonOf("Standard1080"), "画質");

        async Task<bool> ReopenAsync()
        {
            if (!await OpenSceneAsync("idol_chorus"))
            {
                Log("[Pick] NG シーンを開けない");
                return false;
            }

            _running = false;
            _clock = 1.0;
            _lastCut = null;
            await Task.Delay(300);
            return true;
        }

        // Presses the card, checks the status and the page's own pick, then compares the card's
        // still with the still of a reopen that keeps the same look.
        async Task CardCheck(string kind, CardRow row, Button? pick, string head, Button cycle, Func<bool> applied)
        {
            if (pick is null)
            {
                Log($"[Pick] NG カード {kind}：替える先が無い");
                return;
            }
            var sw = Stopwatch.StartNew();
            await PressAsync(pick, kind);
            bool ok = (StatusLabel.Text ?? "").StartsWith(head, StringComparison.Ordinal) && applied() && row.Selected == pick.ClassId;
            Log($"[Pick] {(ok ? "OK" : "NG")} カード {kind}「{pick.ClassId}」：{sw.Elapsed.TotalSeconds:0.0} 秒・ボタン「{cycle.Text}」・{StatusLabel.Text}");
            _running = false;
            _clock = 1.0;
            _lastCut = null;
            await Task.Delay(500);
            await ShootAsync(dir, "card_" + kind, 512, "fixed");
            _keepLook = new KeepLook(_bodyIndex, _wigIndex, _makeupIndex, _items, _itemsOff);
            try
            {
                await ReopenAsync();
            }
            finally
            {
                _keepLook = null;
            }
            await ShootAsync(dir, "fresh_" + kind, 512, "fixed");
            (long Over, int Max, double Mean) d = StillDiff(Path.Combine(dir, "card_" + kind + ".png"), Path.Combine(dir, "fresh_" + kind + ".png"));
            Log("[Pick] " + (d.Over <= Math.Max(400L, noise.Over * 4L) ? "OK" : "NG") + $" {kind} カードとその形で開き直した画の差：" + DiffText(d));
        }
    }

    /// <summary>二人目の場面：試着の人を二人目にしてカツラを替えた画と、開き直した画を比べる。</summary>
    private async Task PickActorCheckAsync(string dir)
    {
        if (!await OpenSceneAsync("idol_chorus"))
        {
            Log("[Pick] NG 二人目の場面を開けない");
            return;
        }
        if (_crowd.Count == 0)
        {
            Log("[Pick] NG 二人目がいない");
            return;
        }
        string second = _crowd[0].Id;
        _running = false;
        PauseAudio();
        _clock = 2.0;
        _lastCut = null;
        await Task.Delay(600);
        SetPickActorForCheck(1);
        foreach (var r in LookRows)
            r.Activate();
        Button? wigPick = FirstOther(WigCards, WigCards.Selected, PickNone);
        if (wigPick is null)
        {
            Log("[Pick] NG 二人目のカツラ：替える先が無い");
            SetPickActorForCheck(0);
            return;
        }
        await PressAsync(wigPick, "二人目のカツラ");
        Log($"[Pick] 二人目（{second}）のカツラ「{wigPick.ClassId}」：{StatusLabel.Text}");
        await ShootAsync(dir, "a2_inplace", 768, "portrait", second);
        _keepLook = new KeepLook(_bodyIndex, _wigIndex, _makeupIndex, _items, _itemsOff);
        try
        {
            await OpenSceneAsync("idol_chorus");
        }
        finally
        {
            _keepLook = null;
        }
        _running = false;
        PauseAudio();
        _clock = 2.0;
        _lastCut = null;
        await Task.Delay(600);
        await ShootAsync(dir, "a2_reopen", 768, "portrait", second);
        Log("[Pick] 二人目のカツラをその場で替えた画と、開き直した画の差：" +
            DiffText(StillDiff(Path.Combine(dir, "a2_inplace.png"), Path.Combine(dir, "a2_reopen.png"))));
        SetPickActorForCheck(0);
    }

    /// <summary>1 人目のカツラをその場で替えた画と、開き直した画を比べる。</summary>
    private async Task PickFirstActorBaseAsync(string dir)
    {
        if (!await OpenSceneAsync("idol_chorus"))
            return;

        _running = false;
        PauseAudio();
        _clock = 2.0;
        _lastCut = null;
        await Task.Delay(600);
        foreach (var r in LookRows)
            r.Activate();
        // ATOI_PICK_WIG replaces the default wig id.
        await PressAsync(WigCards.ButtonOf(
            Environment.GetEnvironmentVariable("ATOI_PICK_WIG") ?? "wig_flip_out_bob_headlocal"), "1 人目のカツラ");
        await ShootAsync(dir, "a1base_inplace", 768, "portrait", "a1");
        // Carries the current body, wig, makeup and item choices into the reopen, and is cleared
        // in finally even if the open throws.
        _keepLook = new KeepLook(_bodyIndex, _wigIndex, _makeupIndex, _items, _itemsOff);
        try
        {
            await OpenSceneAsync("idol_chorus");
        }
        finally
        {
            _keepLook = null;
        }
        _running = false;
        PauseAudio();
        _clock = 2.0;
        _lastCut = null;
        await Task.Delay(600);
        await ShootAsync(dir, "a1base_reopen", 768, "portrait", "a1");
        Log("[Pick] 物差し 1 人目：その場で替えた画と開き直した画：" +
            DiffText(StillDiff(Path.Combine(dir, "a1base_inplace.png"), Path.Combine(dir, "a1base_reopen.png"))));
    }

    /// <summary>ポップアップの走査。本文が置き場の高さに収まる・閉まる・行きが動く。</summary>
    private async Task PickPopupCheckAsync()
    {
        // ATOI_PICK_TABS lists tabs to visit first. Each is held for ATOI_PICK_HOLD ms, or 500
        // when that is unset or not a number.
        foreach (var t in (Environment.GetEnvironmentVariable("ATOI_PICK_TABS") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            ShowTab(t);
            await Task.Delay(int.TryParse(Environment.GetEnvironmentVariable("ATOI_PICK_HOLD"), out int ms) ? ms : 500);
        }
        ShowTab("scene");
        await Task.Delay(300);

        _uiTask = Task.CompletedTask;
        ScenePickButton.SendClicked();
        // The task the click left in _uiTask is kept and awaited after closing, since it ends only
        // when the pick flow finishes. WaitUiAsync waits for the pop-up to open.
        Task popupDone = _uiTask;
        await WaitUiAsync(); /* 開くのを待つ */
        if (_scenePopup is null)
        {
            Log("[Pick] NG Popup が開かない");
            return;
        }
        if (int.TryParse(Environment.GetEnvironmentVariable("ATOI_PICK_HOLD"), out int holdMs))
            await Task.Delay(holdMs);

        await Task.Delay(512);
        Grid plane = (Grid)_scenePopup.Content;
        Button close = plane.OfType<Button>().First();
        Log($"[Pick] Popup：行 {_scenePopupRows.Count}・Popup の高さ {_scenePopup.Height:0}・上端 {_scenePopup.Y:0}・親の高さ {(_scenePopup.Parent as VisualElement)?.Height:0}・中身の高さ {plane.Height:0}・幅 {plane.Width:0}・一番上 {_scenePopupRows[0].Text.Replace('\n', ' ')}");
        if (_scenePopup.Parent is VisualElement host)
        {
            /* 横では、白い面が 3D に重ならないかを見る。 */
            Rect p = BoundsInWindow(host);
            Rect trLocal = BoundsInWindow(Demo3DSurface);
            if (Landscape)
            {
                // In landscape, the check passes when the host's right edge is no more than 1 past
                // the left edge of the 3D surface.
                bool overlaps = p.Right > trLocal.X + 1;
                Log($"[Pick] {(overlaps ? "NG" : "OK")} Popup の白い面 x {p.X:0}〜{p.Right:0}（{p.Width:0}×{p.Height:0}）・3D x {trLocal.X:0}〜{trLocal.Right:0}・横・3D に{(overlaps ? "重なる" : "重ならない")}");
            }
            else
                Log($"[Pick] Popup の白い面 {p.X:0},{p.Y:0} {p.Width:0}×{p.Height:0}（Popup のページの中）・3D {trLocal.X:0},{trLocal.Y:0} {trLocal.Width:0}×{trLocal.Height:0}（実演のページの中）・縦");
        }

        /* 閉じる */
        close.SendClicked();
        await popupDone;
        Log("[Pick] 閉じた：Popup " + (_scenePopup is null ? "無し" : "残っている") + "・開いている場面 " + _openSceneId);

        /* 行を押して場面を開く。 */
        _uiGarmentMode = "light";
        _uiTask = Task.CompletedTask;
        ScenePickButton.SendClicked();
        popupDone = _uiTask;
        await WaitUiAsync();
        // Prefers the demo_narrated_aligned row, otherwise the first scene row. The check passes
        // when the open scene equals that row's ClassId once the pick task ends.
        Button target = _scenePopupRows.FirstOrDefault(b => b.ClassId == "demo_narrated_aligned") ?? _scenePopupRows[0];
        string expect = target.ClassId!;
        Stopwatch sw = Stopwatch.StartNew();
        target.SendClicked();
        await popupDone;
        Log($"[Pick] {(_openSceneId == expect ? "OK" : "NG")} 行「{expect}」を押して開いた場面 {_openSceneId}・{sw.Elapsed.TotalSeconds:0.0} 秒・上の帯 {TopSceneName.Text}");
    }

    /// <summary>いまの画を dir に label.png として保存する。</summary>
    private void SaveShot(string dir, string label)
    {
        RbfxApiResult rc = RbfxBridge.SaveVisualProof();
        string file = VisualProofPath;
        if (rc is RbfxApiResult.Ok && File.Exists(file))
        {
            // The proof file replaces any earlier still with the same label and is then deleted,
            // so a later SaveVisualProof leaves no stale file behind.
            File.Copy(file, Path.Combine(dir, label + ".png"), true);
            File.Delete(file);
        } else
        {
            Log($"[Pierce] 画を保存できない：{label}（{rc}）");
        }
    }

    /// <summary>アプリ座標（cm・左右を反転して届ける）を、体の節の向きと位置で世界の座標に移す。</summary>
    private Vector3? AppCmToWorldM(Vector3 appCm)
    {
        // Both the position and the rotation of the body node must be read; if either call fails,
        // null is returned.
        if (RbfxBridge.NodeGetWorldPosition(_scene.BodyNode, out RbfxVector3 w) is not RbfxApiResult.Ok ||
            RbfxBridge.NodeGetWorldRotation(_scene.BodyNode, out RbfxQuaternion r) is not RbfxApiResult.Ok)
            return null;
        var q = new System.Numerics.Quaternion(r.X, r.Y, r.Z, r.W);
        // X is negated to undo the left-right flip of app coordinates. The point is then rotated
        // by the body rotation, offset by the body position, and the sum is divided by Cm.
        var p = new Vector3(-appCm.X, appCm.Y, appCm.Z) * 1f;
        return (System.Numerics.Vector3.Transform(p, q) + new Vector3(w.X, w.Y, w.Z)) / Cm;
    }

    /// <summary>座る所・選んだ所・場面の所の順に、決まっている方を使う。無ければ原点。</summary>
    private ScenePlayer.Place EffectivePlace => _sitPlace ?? _uiPlace ?? _scenePlace ?? ScenePlayer.Place.Origin;
}
