/*
 * Builds one tappable card per genre from the studio catalog, lays the cards out in a grid whose
 * column count follows the page width, and overlays an intro badge on cards whose genre has an
 * intro. OnAppearing builds the cards and the learn row only once, but refreshes the continue and
 * recent lists on every appearance. If an environment variable names a check, it then runs that
 * scripted check once. Card taps open the genre's bottom sheet, while badge taps go straight to
 * the intro scene. The U-numbered checks drive the demo page with sheet presses, back presses, tab
 * switches and locked buttons, timing each step and recording a pass or fail before returning
 * home.
 */
using System.Collections.Generic;
using System.Linq;
using NorroRia.Studio;
using NorroRia.Ui;

namespace NorroRia.Pages;

public partial class HomePage : ContentPage
{
    /// <summary>
    /// Created empty with the page and never replaced, so every caller shares the same dictionary
    /// for the page's lifetime.
    /// </summary>
    internal System.Collections.Generic.Dictionary<NorroRia.Studio.SceneBorrow.Part, string> LastPartsOff { get; } = new();

    private readonly NothingPicked _ibPicker = new();

    /// <summary>
    /// Starts empty, so the log line and the U11 loop work before any catalog has loaded. If a load
    /// fails, the previous value is kept.
    /// </summary>
    private IReadOnlyList<StudioCatalog.Genre> _genres = Array.Empty<StudioCatalog.Genre>();
    /// <summary>
    /// Cards are kept in catalog order. An empty list means nothing has been built yet, which makes
    /// OnAppearing try to build again.
    /// </summary>
    private readonly List<Border> _cards = new();
    private List<NorroRia.Storage.SceneArchive.Entry> _mine = new();

    // 紹介の札（カード ID → View）。
    private readonly Dictionary<string, View> _introBadges = new();

    /// <summary>
    /// U11 waits until this holds at least one button, then looks for a locked button among them.
    /// </summary>
    private readonly List<Button> _sheetButtons = new();

    private readonly List<Button> _presSeenRows = new();

    public HomePage()
    {
        // The scan button is hidden, and the URL button is moved to column 0 and spans two columns
        // so it fills the freed space.
        InitializeComponent();
        HelpTip.Attach(ImportRowTitle, "HomeImport", 44);
        HelpTip.Attach(PresOpenTitle, "HomePresOpen", 44);
        PresScanButton.IsVisible = false;
        Grid.SetColumn(PresUrlButton, 0);
        Grid.SetColumnSpan(PresUrlButton, 2);
    }

    private static string UpShotDir
    {
        get
        {
            var dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "atoi_user_paths");
            // CreateDirectory does nothing if the folder already exists, so each read returns the
            // same temp folder and recreates it if it was removed.
            System.IO.Directory.CreateDirectory(dir);
            return dir;
        }
    }

    private static void Log(string m) => Console.WriteLine(m);

    private static ImageSource Raw(string path)
        => ImageSource.FromStream(async ct => await FileSystem.OpenAppPackageFileAsync(path));

    /// <summary>
    /// This is always false, so the "ar" card is always drawn at 0.45 opacity; its tap handler is
    /// still attached.
    /// </summary>
    internal static bool ArAvailable => false;

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // Clears the moving flag so intro badges respond again after returning to this page.
        _moving = false;
        // A pending link sends the app to the demo page before anything is built, and the return
        // skips the checks.
        if (DemoPage.PendingLink != null)
        {
            await ShellNav.GoAsync("//demo", "ホーム（リンクから起動）");
            return;
        }
        // Build only once. After a failed catalog load _cards stays empty, so the next appearance
        // tries again.
        if (_cards.Count == 0) await BuildCardsAsync();
        if (LearnRow.Children.Count == 0) await BuildLearnRowAsync();
        await RefreshContinueAsync();
        RefreshPresRecent();

        var run = Environment.GetEnvironmentVariable("ATOI_AUTORUN");
        var isCheck = run is "demo-home" or "studio-entry" or "studio-import" or "template-back" or "import-back"
            or "pres-prompt" or "learn-check" or "store-shots" or "user-paths" or "help-check";
        // The flag makes a check start only once, even though the checks keep navigating home and
        // so trigger this method again.
        if (!isCheck || _checkStarted) return;
        _checkStarted = true;
        switch (run)
        {
            case "demo-home": await HomeLoopTestAsync(); break;
            case "store-shots": await StoreShotRunAsync(this); break;
            case "help-check": await HelpCheckAsync(); break;
            case "template-back": await TemplateBackCheckAsync(); break;
            case "pres-prompt": await PresPromptCheckAsync(); break;
            case "studio-import": await StudioImportCheckAsync(); break;
            case "import-back": await ImportBackCheckAsync(); break;
            case "learn-check": await LearnCheckAsync(); break;
            case "user-paths": await UserPathsCheckAsync(); break;
            // Every other name was filtered out by isCheck, so only "studio-entry" reaches this
            // branch.
            default: await StudioEntryCheckAsync(); break;
        }
    }

    protected override bool OnBackButtonPressed()
    {
        // While the sheet is open, back closes the sheet, and returning true stops the page from
        // navigating.
        if (BottomSheet.IsOpen)
        {
            _ = BottomSheet.CloseAsync();
            return true;
        }
        return base.OnBackButtonPressed();
    }

    private async Task BuildCardsAsync()
    {
        try
        {
            _genres = await StudioCatalog.LoadAsync();
        }
        catch (Exception ex)
        {
            // Logs and returns before clearing, so existing cards and badges stay as they were.
            Log("[Studio] NG genres.json を読めない：" + ex.Message);
            return;
        }
        // Both collections are cleared before rebuilding so cards and badges are not duplicated.
        _cards.Clear();
        _introBadges.Clear();
        foreach (var genre in _genres)
        {
            var dimmed = genre.Id == "ar" && !ArAvailable;
            var image = new Image { HeightRequest = 96, Aspect = Aspect.AspectFill, Source = Raw(genre.Image) };
            var stripe = new BoxView { HeightRequest = 3, Color = genre.Color, VerticalOptions = LayoutOptions.Start };
            var glyph = new Label { Text = genre.Glyph, FontFamily = "FluentUI", FontSize = 22, TextColor = genre.Color, VerticalOptions = LayoutOptions.Center };
            var name = new Label { Text = genre.Name.Value, FontSize = 16, FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center, LineBreakMode = LineBreakMode.TailTruncation };
            var title = new HorizontalStackLayout { Spacing = 6, Children = { glyph, name } };
            var desc = new Label { Text = genre.Desc.Value, FontSize = 12, TextColor = Theme.Muted, LineBreakMode = LineBreakMode.WordWrap, MaxLines = 2 };
            var body = new VerticalStackLayout
            {
                Opacity = dimmed ? 0.45 : 1,
                Children =
                {
                    new Grid { Children = { image, stripe } },
                    new VerticalStackLayout { Padding = new Thickness(10, 8, 10, 10), Spacing = 2, Children = { title, desc } },
                },
            };
            // A single auto row lets the badge, added later, share a cell with the body and draw
            // on top of it.
            var content = new Grid { RowDefinitions = { new RowDefinition(GridLength.Auto) }, Children = { body } };
            var card = new Border
            {
                Padding = 0,
                StrokeThickness = 1,
                BackgroundColor = Theme.Surface,
                AutomationId = "studio_card_" + genre.Id,
                Content = content,
            };
            var tap = new TapGestureRecognizer();
            tap.Tapped += async (_, _) => await OpenGenreSheetAsync(genre);
            // The tap is on the body rather than the border, and the badge carries its own tap, so
            // each opens a different target.
            body.GestureRecognizers.Add(tap);
            if (genre.Intro is { } intro)
                content.Add(MakeIntroBadge(genre, intro));
            _cards.Add(card);
        }
        // Resetting _cols forces LayoutCards to rebuild, because it returns early when the column
        // count is unchanged.
        _cols = 0;
        LayoutCards();
        Log($"[Studio] カード {_cards.Count} 枚：{string.Join("・", _genres.Select(g => g.Name.Value))}・紹介の札 {_introBadges.Count}・AR {(ArAvailable ? "使える" : "使えない（薄く出す）")}・問題 {StudioCatalog.Problems.Count}");
    }

    private View MakeIntroBadge(StudioCatalog.Genre g, StudioCatalog.Intro intro)
    {
        var text = new Label
        {
            Text = intro.Seconds > 0 ? NorroRia.Localization.Str.Studio_IntroBadge(intro.Seconds) : NorroRia.Localization.Str.Studio_IntroBadgeNoSec,
            FontSize = 13,
            FontAttributes = FontAttributes.Bold,
            TextColor = Colors.White,
            LineBreakMode = LineBreakMode.NoWrap,
            VerticalOptions = LayoutOptions.Center,
        };
        var pill = new Border
        {
            Padding = new Thickness(10, 5),
            StrokeThickness = 1.5,
            Stroke = g.Color,
            BackgroundColor = Color.FromRgba(12, 13, 16, 219),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 15 },
            VerticalOptions = LayoutOptions.End,
            Content = text,
        };
        // A top margin of 52 plus a height of 44 equals the image's 96, so the badge ends at the
        // image's bottom edge. The pill sits at the bottom of the badge, 6 above that edge.
        var badge = new Grid
        {
            HeightRequest = 44,
            Margin = new Thickness(0, 52, 0, 0),
            Padding = new Thickness(6, 0, 6, 6),
            HorizontalOptions = LayoutOptions.Start,
            VerticalOptions = LayoutOptions.Start,
            BackgroundColor = Colors.Transparent,
            AutomationId = "studio_card_" + g.Id + "_intro",
            Children = { pill },
        };
        SemanticProperties.SetDescription(badge, intro.Name.Value);
        var tap = new TapGestureRecognizer();
        tap.Tapped += async (_, _) => await OpenIntroFromCardAsync(g, intro);
        badge.GestureRecognizers.Add(tap);
        // Keyed by genre id, so a later genre with the same id replaces the earlier badge entry.
        _introBadges[g.Id] = badge;
        return badge;
    }

    private async Task OpenIntroFromCardAsync(StudioCatalog.Genre g, StudioCatalog.Intro intro)
    {
        // Ignored while moving or while a sheet is open, so a badge tap cannot start a second
        // navigation.
        if (_moving || BottomSheet.IsOpen) return;
        Log("[Studio] カード「" + g.Name.Value + "」の札から紹介：" + intro.Scene);
        // The route joins the genre id, "intro" and the scene, for example "talk:intro:x".
        await GoAsync(g.Id + ":intro:" + intro.Scene);
    }

    protected override void OnSizeAllocated(double width, double height)
    {
        base.OnSizeAllocated(width, height);
        // Runs on every resize; LayoutCards only rebuilds when the column count actually changes.
        LayoutCards();
    }

    // 幅を測って列の数を決め、並べ直す。
    private void LayoutCards()
    {
        // Width is 0 or less before the first layout pass; OnSizeAllocated runs this again once a
        // size is known.
        if (_cards.Count == 0 || Width <= 0) return;
        // For example, a width of 400 gives 380 / 172 = 2.2, so 2 columns; 900 gives 5.1, so 5;
        // and 1200 gives 6.9, which is clamped to 5.
        var cols = Math.Clamp((int)((Width - 32 + 12) / 172), 2, 5);
        if (cols == _cols) return;
        _cols = cols;
        CardGrid.Children.Clear();
        CardGrid.ColumnDefinitions.Clear();
        CardGrid.RowDefinitions.Clear();
        for (var c = 0; c < cols; c++)
            CardGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        // Rounds up: 7 cards in 3 columns gives (7 + 2) / 3 = 3 rows.
        var rows = (_cards.Count + cols - 1) / cols;
        for (var r = 0; r < rows; r++)
            CardGrid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        for (var i = 0; i < _cards.Count; i++)
            CardGrid.Add(_cards[i], i % cols, i / cols);
        Log($"[Studio] カードの列 {cols}（頁の幅 {Width:0}）");
    }

    // U8：書き出しの最中に ← と中止を押し、書き出しが止まってホームに着くか見る（押すまでの間 0 / 300 ms）。
    private async Task U8Async()
    {
        // Runs twice, waiting 0 ms and then 300 ms between starting the export and pressing back.
        foreach (var gap in new[] { 0, 300 })
        {
        var r0 = UpBegin();
        var started = new System.Threading.Tasks.TaskCompletionSource<string>();
        // The completion source is set before the press so the start signal cannot be missed.
        DemoPage.StudioStarted = started;
        if (!await UpPressSheetAsync("talk", "sheet_talk_sample_demo_narrated")) { UpJudge(false, "U8：押せない"); continue; }
        // If the studio does not start within 60 s, recover and move on to the next gap.
        if (await Task.WhenAny(started.Task, Task.Delay(60000)) != started.Task)
        { UpJudge(false, "U8：開かない"); await UpRecoverAsync(); continue; }
        await Task.Delay(1000);
        var demo = DemoPage.Instance;
        var export = demo.ExportForCheckAsync();
        await Task.Delay(gap);
        var sw = System.Diagnostics.Stopwatch.StartNew();
        demo.PressBackHome();
        // Back is pressed first and cancel right after, then the export task gets up to 30 s to
        // finish.
        demo.PressExportCancelForCheck();   // 中止を通す
        var done = await Task.WhenAny(export, Task.Delay(30000));

        // Still being on the demo page means back had no effect during export, and only then is
        // back pressed a second time.
        var stayed = UpWhere.Contains("demo");
        UpLog($"U8 {gap} ms：書き出し {(done == export ? $"終わった（{export.Result?.Ok}・{export.Result?.Message}）" : "30 秒で終わらない")}・{demo.ExportStatusForCheck}・書き出しの間の ← は{(stayed ? "効かない（灰色、設計どおり）" : "効いた")}");
        UpJudge(done == export, $"U8 {gap} ms：書き出しが止まった");
        await Task.Delay(500);
        // The stopwatch restarts so the settle time is measured from the second back press.
        sw.Restart();
        if (stayed) demo.PressBackHome();
        await UpSettleAsync($"U8 書き出しの {gap} ms 後に ←・中止・もう一度 ←", r0, "home", sw);
        }
    }

    // U9：アクターの仕立てで衣装を替え、保存しないで ← を押す。
    private async Task U9Async()
    {
        var r0 = UpBegin();
        await NorroRia.Ui.AppChrome.GoAsync("actor");
        if (!await UpWait(() => Microsoft.Maui.Controls.Shell.Current.CurrentPage is ActorHubPage, 5000))
        { UpJudge(false, "U9：アクターの頁へ行けない"); await UpRecoverAsync(); return; }
        await Task.Delay(1500);
        // If the hub cannot open a sample tailor, the check logs a skip and returns home without a
        // judgment.
        if (Microsoft.Maui.Controls.Shell.Current.CurrentPage is not ActorHubPage hub || !hub.OpenFirstSampleTailorForCheck())
        { UpLog("U9：見本のアクターの仕立てを開く口が無い（飛ばす）"); await Microsoft.Maui.Controls.Shell.Current.GoToAsync("//home"); await Task.Delay(1500); return; }
        if (!await UpWait(() => OnDemo, 10000)) { UpJudge(false, "U9：仕立てが開かない"); await UpRecoverAsync(); return; }
        await UpWait(() => DemoPage.Instance?.TailorReadyForCheck == true, 120000);
        var demo = DemoPage.Instance;
        demo.ShowTabForCheck("a_wear");
        await Task.Delay(800);
        // Picks the second item in the outfit row. changed is false if the row is missing, has
        // fewer than two items, or the pick is refused.
        var changed = demo.RowForCheck("outfit") is { } orow && orow.Items.Skip(1).FirstOrDefault() is { } item && demo.PressPickForCheck("outfit", item.Id);
        await Task.Delay(300);
        _u9Asked = null;
        // The hook records the dialog title and answers with the destruction value. The finally
        // block clears it so later dialogs are not answered automatically, even if back throws.
        Dialogs.CheckAnswer = (title, _, destruction) => { _u9Asked = title; return destruction; };
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try { demo.PressBackHome(); await Task.Delay(1500); }
        finally { Dialogs.CheckAnswer = null; }
        UpLog($"U9：替えた {changed}・確かめの窓 {(_u9Asked == null ? "出ない" : $"出た「{_u9Asked}」→ 保存しないで戻る")}");
        // Passes if the actor hub or home is reached within 10 s.
        UpJudge(await UpWait(() => Microsoft.Maui.Controls.Shell.Current.CurrentPage is ActorHubPage || UpWhere.Contains("home"), 10000),
            $"U9 保存せずに ←：アクターの頁かホームに着いた（{UpWhere}・{sw.ElapsedMilliseconds} ms）");
        await Microsoft.Maui.Controls.Shell.Current.GoToAsync("//home");
        await UpSettleAsync("U9 の後", r0, "home");
    }

    // U10：メイク・衣装・ヘアのタブを 100 ms ごとに切り替え、例外が出ないか見る。
    private async Task U10Async()
    {
        var r0 = UpBegin();
        var started = new System.Threading.Tasks.TaskCompletionSource<string>();
        DemoPage.StudioStarted = started;
        if (!await UpPressSheetAsync("talk", "sheet_talk_sample_demo_narrated")) { UpJudge(false, "U10：押せない"); return; }
        if (await Task.WhenAny(started.Task, Task.Delay(60000)) != started.Task) { UpJudge(false, "U10：開かない"); await UpRecoverAsync(); return; }
        var demo = DemoPage.Instance;
        var tabs = new[] { "a_makeup", "a_wear", "a_hair" };
        // Snapshot of the report count; the check passes only if it has not grown and
        // _upTrialGapMs stays under 5000.
        var reports = NorroRia.Diagnostics.AppLog.ReportCount;
        // i % 3 cycles makeup, wear, hair, makeup and so on, giving 10 rounds of the three tabs.
        for (var i = 0; i < 30; i++) { demo.ShowTabForCheck(tabs[i % 3]); await Task.Delay(100); }
        await Task.Delay(1000);
        UpJudge(NorroRia.Diagnostics.AppLog.ReportCount == reports && _upTrialGapMs < 5000,
            $"U10 メイク・衣装・ヘアを 100 ms ごとに 30 回：例外 {NorroRia.Diagnostics.AppLog.ReportCount - reports}・拍の空き {_upTrialGapMs:0} ms");
        var sw = System.Diagnostics.Stopwatch.StartNew();
        demo.PressBackHome();
        await UpSettleAsync("U10 の後の ←", r0, "home", sw);
    }

    // U11：錠の付いた始め方を 50 ms ごとに 4 回押し、案内が 1 回までか見る。案内を出したまま帯で移る。
    private async Task U11Async()
    {
        // Skipped when the tier allows PresCreate and Current is above 0, because locked buttons
        // would then not appear.
        if (NorroRia.Billing.FeatureTiers.Allows(NorroRia.Billing.Feature.PresCreate) && (int)NorroRia.Billing.FeatureTiers.Current > 0)
        {
            UpLog("U11：無償でないので飛ばす（ATOI_TIER=0 で流す）");
            return;
        }
        foreach (var g in _genres)
        {
            var r0 = UpBegin();
            // The sheet is opened without awaiting it. A genre whose sheet is not open with
            // buttons within 3 s is skipped without a log.
            _ = OpenGenreSheetAsync(g);
            if (!await UpWait(() => BottomSheet.IsOpen && _sheetButtons.Count > 0, 3000)) continue;
            await Task.Delay(300);
            // A locked button is recognised by its text starting with the lock sign and a space,
            // compared ordinally.
            var locked = _sheetButtons.FirstOrDefault(b => b.Text?.StartsWith("🔒 ", StringComparison.Ordinal) == true);
            if (locked == null)
            {
                await BottomSheet.CloseAsync();
                await Task.Delay(500);
                UpLog($"U11 {g.Id}：錠の始め方が無い");
                continue;
            }
            var shown0 = NorroRia.Billing.TierLock.ShownCount;
            // Four clicks 50 ms apart; the check passes if TierLock.ShownCount rose by at most
            // one.
            for (var i = 0; i < 4; i++)
            {
                ((IButtonController)locked).SendClicked();
                await Task.Delay(50);
            }
            await Task.Delay(1200);
            var shown = NorroRia.Billing.TierLock.ShownCount - shown0;
            UpJudge(shown <= 1, $"U11 {g.Id} の錠「{locked.AutomationId}」を 50 ms ごとに 4 回：案内 {shown} 回（1 回まで）");
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Navigates away with the prompt still showing, and any popup still open afterwards is
            // closed.
            await NorroRia.Ui.AppChrome.GoAsync("actor");
            await Task.Delay(1000);
            if (NorroRia.Billing.TierLock.Open is { } popup)
            {
                UpLog($"U11 {g.Id}：帯で移った後も案内が出ている → 閉じる");
                await PopupClose.SafeAsync(popup);
            }
            await Microsoft.Maui.Controls.Shell.Current.GoToAsync("//home");
            await UpSettleAsync($"U11 {g.Id} 案内を出したまま帯", r0, "home", sw);
        }
    }

    // U14：開いている途中に OS の戻るでホームに帰るか見る。ATOI_UP_U14_N で回数を振る。
    private async Task U14Async()
    {
        // The count comes from the environment variable, with 10 as the default when it is unset
        // or not an integer; zero or a negative value runs no rounds.
        int n = int.TryParse(Environment.GetEnvironmentVariable("ATOI_UP_U14_N"), out var v) ? v : 10;
        for (int i = 1; i <= n; i++)
        {
            var r0 = UpBegin();
            if (!await UpPressSheetAsync("song", "sheet_song_sample_idol_chorus")) { UpJudge(false, $"U14 {i}：押せない"); continue; }
            await UpWait(() => OnDemo, 10000);
            UpLog($"U14 送って {i}");
            // Each round allows up to 15 s to get back home, and recovers before the next round if
            // it does not.
            if (!await UpWait(() => UpWhere.Contains("home"), 15000)) { UpJudge(false, $"U14 {i}：OS の戻るでホームに戻らない（{UpWhere}）"); await UpRecoverAsync(); continue; }
            await UpSettleAsync($"U14 {i} 開いている途中に OS の戻る", r0, "home");
        }
    }
}
