/*
 * Reads the bundled licenses/licenses.json, keeps the components listed for PlatformKey, and
 * builds one collapsible Row per component under a heading for each kind in KindOrder. A Row
 * builds its detail views only while it is open, closes any other open row first through the
 * page's OnRowOpening callback, and tears its views down on close. Each licence text goes through
 * Chunks into a TextPager that shows one page at a time. RunCheckAsync drives the running app
 * through Shell and checks the settings rows, every licence row, paging and memory, saving PNG
 * screenshots and counting failures in static counters.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json.Nodes;
using NorroRia.Localization;
using NorroRia.Ui;
using NorroRia.Utilities;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;

namespace NorroRia.Pages;

public sealed partial class LicensesPage : ContentPage
{
    /// <summary>
    /// Writes to standard output only; every check line carries the [LicCheck] prefix so the lines
    /// can be filtered.
    /// </summary>
    private static void Log(string m) => Console.WriteLine(m);
    /// <summary>
    /// Count of NG results. It is static and never reset here, so a second run in the same process
    /// adds to the earlier total.
    /// </summary>
    private static int _ng;
    /// <summary>
    /// Sum of the clipped-text counts that ChromeCheck.LogClipped reports for every screen the
    /// check visits.
    /// </summary>
    private static int _clip;
    private static void Ng(string m) { _ng++; Log($"[LicCheck] NG {m}"); }

    /// <summary>
    /// Screenshots go to a fixed subfolder of the temp directory. CheckCoreAsync deletes its PNGs
    /// at the start, so each run leaves only its own images.
    /// </summary>
    private static string ShotDir => Path.Combine(Path.GetTempPath(), "atoi_licenses");

    /// <summary>
    /// Entry point for the self-check. Any exception from the walk is caught and counted as one NG.
    /// The finally block always prints the folder, the NG and clip totals and the elapsed seconds,
    /// so a run that stops early still ends with a summary.
    /// </summary>
    public static async Task RunCheckAsync()
    {
        var all = Stopwatch.StartNew();
        try
        {
            await CheckCoreAsync();
        }
        catch (Exception e)
        {
            Ng($"例外で止まった：{e}");
        }
        finally
        {
            Log($"[LicCheck] 画の置き場：{ShotDir}");
            Log($"[LicCheck] まとめ：NG {_ng}・字の欠け {_clip}・{all.Elapsed.TotalSeconds:0.0} 秒");
            Log("[LicCheck] ===== 終わり =====");
        }
    }

    /// <summary>
    /// The current Shell route as written, for example starting with //settings or //licenses. It
    /// is used for the navigation checks and in failure messages.
    /// </summary>
    private static string Where => Shell.Current.CurrentState.Location.OriginalString;

    /// <summary>
    /// Polls cond every 100 ms, seconds*10 times, then checks once more. With seconds = 6 that is
    /// 60 polls, about 6 s, before it returns the final result. It never throws on timeout, so each
    /// caller decides whether false counts as a failure.
    /// </summary>
    private static async Task<bool> WaitAsync(Func<bool> cond, int seconds)
    {
        for (int i = 0; i < seconds * 10; i++)
        {
            if (cond()) return true;
            await Task.Delay(100);
        }
        return cond();
    }

    /// <summary>
    /// The steps run in a fixed order because each one relies on the state the last one left: the
    /// settings page shown, the licences page opened from its row, rows loaded, every row opened
    /// and closed, paging tested, then back to settings. An early return skips everything after a
    /// failure that would make the later steps meaningless.
    /// </summary>
    private static async Task CheckCoreAsync()
    {
        Directory.CreateDirectory(ShotDir);
        foreach (var old in Directory.GetFiles(ShotDir, "*.png")) File.Delete(old);
        Log($"[LicCheck] ===== 開始：OS {PlatformKey}・言葉 {(Str.IsEnglish ? "en" : "ja")} =====");
        // These are fixed settle times for start-up and navigation, not waits on a condition.
        await Task.Delay(2500);
        await Shell.Current.GoToAsync("//settings");
        await Task.Delay(1500);
        if (Shell.Current.CurrentPage is not SettingsPage settings)
        {
            Ng($"設定の頁が無い（{Where}）");
            return;
        }
        int settingsClipped = ChromeCheck.LogClipped(settings, "設定", "[LicCheck]", null);
        _clip += settingsClipped;
        // Rows are found by AutomationId, so renaming an id in SettingsPage makes the lookup here
        // return null.
        var go = Find(settings, "settings_licenses");
        if (go == null)
        {
            Ng("設定に「ライセンス」の行が無い");
            return;
        }
        // 44 is the minimum tap-target height checked throughout; the rows themselves request
        // RowMinHeight (48).
        if (go.Height < 44) Ng($"設定の「ライセンス」の押す所の高さ {go.Height:0}＜44");
        Log($"[LicCheck] 設定：字の欠け {settingsClipped}・「ライセンス」の行 {go.Width:0}×{go.Height:0}");

        // Each link row must exist exactly when SettingsPage.SiteUrl gives a URL for it. A null
        // URL means the build has no domain, so a row that appears anyway is an NG. A missing row
        // while a URL exists is also an NG.
        foreach (var (id, by) in new[] { ("settings_support", "support"), ("settings_privacy_policy", "privacy") })
        {
            var link = Find(settings, id);
            var url = SettingsPage.SiteUrl(by);
            if (url == null)
            {
                Log($"[LicCheck] {id}：ドメインが空の組み方なので行は無いはず（{(link == null ? "無い" : "ある")}）");
                if (link != null) Ng($"{id}：ドメインが空なのに行がある");
            }
            else if (link == null)
            {
                Ng($"設定に {id} の行が無い");
            }
            else
            {
                if (link.Height < 44) Ng($"{id} の押す所の高さ {link.Height:0}＜44");
                Log($"[LicCheck] OK {id} {link.Width:0}×{link.Height:0} → {url}");
            }
        }

        // The report row follows the same presence rule, keyed on SettingsPage.ReportMail. When
        // the row is present, the unescaped mail URI must start with the expected recipient and
        // query. It must also contain the localised subject, the report body built with an empty
        // argument, and the app version.
        var report = Find(settings, "settings_report");
        var mail = SettingsPage.ReportMail();
        if (mail == null)
        {
            Log($"[LicCheck] settings_report：ドメインが空の組み方なので行は無いはず（{(report == null ? "無い" : "ある")}）");
            if (report != null) Ng("settings_report：ドメインが空なのに行がある");
        }
        else if (report == null)
        {
            Ng("設定に settings_report（問題を報告）の行が無い");
        }
        else
        {
            if (report.Height < 44) Ng($"settings_report の押す所の高さ {report.Height:0}＜44");
            var text = Uri.UnescapeDataString(mail.OriginalString);
            bool to = text.StartsWith("mailto:" + SettingsPage.ReportAddress + "?", StringComparison.Ordinal);
            bool subject = text.Contains("subject=" + Str.Settings_ReportSubject, StringComparison.Ordinal);
            bool body = text.Contains(Str.Settings_ReportBody(""), StringComparison.Ordinal)
                && text.Contains(AppInfo.Current.VersionString, StringComparison.Ordinal);
            if (!(to & subject & body))
                Ng($"settings_report のメールの形（宛先 {to}・件名 {subject}・本文 {body}）：{text}");
            else
                Log($"[LicCheck] OK settings_report {report.Width:0}×{report.Height:0} → {mail.OriginalString.Substring(0, mail.OriginalString.IndexOf('?'))}・本文 {text.Length} 字");
            // Newlines are shown as ⏎ so the whole mail body fits on one log line.
            Log("[LicCheck] 報告のメール：" + text.Replace("\n", "⏎"));
            // Tapping the report row really opens the mail app, so this only happens when
            // ATOI_REPORT_OPEN is 1. The 4 s delay leaves time to look.
            if (Environment.GetEnvironmentVariable("ATOI_REPORT_OPEN") == "1")
            {
                ((IButtonController)report).SendClicked();
                Log("[LicCheck] settings_report を押した（メールのアプリが開いたかは目で見る）");
                await Task.Delay(4000);
            }
        }

        await Save(settings, "settings");
        ((IButtonController)go).SendClicked();
        // The tap must move the route to //licenses within 6 s. The page instance is awaited
        // separately because the route can change before CurrentPage does.
        if (!await WaitAsync(() => Where.StartsWith("//licenses", StringComparison.Ordinal), 6))
        {
            Ng($"ライセンスの頁へ移らない（{Where}）");
            return;
        }
        Log("[LicCheck] OK 「ライセンス」を押して → " + Where);
        await WaitAsync(() => Shell.Current.CurrentPage is LicensesPage, 6);
        if (Shell.Current.CurrentPage is not LicensesPage page)
        {
            Ng("ライセンスの頁が無い");
            return;
        }
        var load = Stopwatch.StartNew();
        // Loaded turns true once OnAppearing's load ends, even when the load fails. A failed load
        // therefore passes this wait and is then caught by the zero-row check.
        if (!await WaitAsync(() => page.Loaded, 15))
        {
            Ng("読み込みが終わらない");
            return;
        }
        await Task.Delay(800);
        Log($"[LicCheck] 読み込み {load.ElapsedMilliseconds} ms（押してから）・題「{page.Title}」");
        if (page.Rows.Count == 0)
        {
            Ng("行が 0");
            return;
        }
        // ExpectedCount is -1 when licenses.json has no count for this platform, so in that case a
        // mismatch is always reported.
        if (page.Rows.Count != page.ExpectedCount)
            Ng($"行の数 {page.Rows.Count} が licenses.json の数 {page.ExpectedCount} と違う");
        else
            Log($"[LicCheck] OK 行の数 {page.Rows.Count}（licenses.json と同じ）");

        // Only the first five short rows are named, to keep the message short.
        var low = page.Rows.Where(r => r.Hit.Height < 44).ToList();
        if (low.Count > 0)
            Ng($"押す所の高さが 44 未満の行 {low.Count}：{string.Join("・", low.Take(5).Select(r => $"{r.Name} {r.Hit.Height:0}"))}");
        Log($"[LicCheck] 押す所の高さ：最小 {page.Rows.Min(r => r.Hit.Height):0}・最大 {page.Rows.Max(r => r.Hit.Height):0}");
        int listClipped = ChromeCheck.LogClipped(page, "一覧", "[LicCheck]", null);
        _clip += listClipped;
        Log($"[LicCheck] 一覧の字の欠け {listClipped}");
        await Save(page, "list");

        // Baseline once the list is shown. Item1 is logged as the current MB and Item2 as the peak
        // since start-up; later growth is measured against this Item1.
        var mem0 = ProcessMemory.Read();
        Log($"[LicCheck] メモリ 一覧を出した時：いま {mem0.Item1:0}MB・起動からの最大 {mem0.Item2:0}MB");
        long slowMs = 0;
        string slowName = "";
        int labels = 0;
        double memMax = mem0.Item1;
        // Every row is opened and then closed. Toggle is synchronous, so IsOpen can be checked
        // right after the simulated tap, but the detail height needs a wait for layout. The first
        // row gets a longer 600 ms settle, which also counts toward the slowest time.
        for (int i = 0; i < page.Rows.Count; i++)
        {
            var r = page.Rows[i];
            var sw = Stopwatch.StartNew();
            ((IButtonController)r.Hit).SendClicked();
            if (!r.IsOpen)
            {
                Ng($"{r.Name}：押しても開かない");
                continue;
            }
            await WaitAsync(() => r.Detail.Height > 0, 5);
            await Task.Delay(i == 0 ? 600 : 60);
            sw.Stop();
            if (sw.ElapsedMilliseconds > slowMs)
            {
                slowMs = sw.ElapsedMilliseconds;
                slowName = r.Name;
            }
            if (r.TextLabels == 0) Ng($"{r.Name}：本文が無い");
            // Build adds exactly one text Label per TextPager, so the two counts must match, and
            // no single page may exceed PageChars.
            if (r.TextLabels != r.Pagers.Count) Ng($"{r.Name}：本文の Label {r.TextLabels} 枚が本文の数 {r.Pagers.Count} と違う");
            if (r.Pagers.Any(pg => pg.Text.Text.Length > PageChars)) Ng($"{r.Name}：1 頁が {PageChars} 字を超える");
            labels += r.TextLabels;
            memMax = Math.Max(memMax, ProcessMemory.Read().Item1);
            _clip += ChromeCheck.LogClipped(r.Detail, r.Name, "[LicCheck]", null);
            // Only the first opened row is scrolled to and saved, as open0.
            if (i == 0)
            {
                await page.Scroll.ScrollToAsync(r.View, ScrollToPosition.Start, false);
                await Task.Delay(300);
                await Save(page, "open0");
            }
            ((IButtonController)r.Hit).SendClicked();
            // The second tap must close the row, and Close must have emptied Detail and reset
            // TextLabels. Anything left over would mean views stay alive after closing.
            if (r.IsOpen) Ng($"{r.Name}：もう一度押しても閉じない");
            if (r.Detail.Children.Count > 0 || r.TextLabels > 0)
                Ng($"{r.Name}：閉じても作った物が残る（{r.Detail.Children.Count}）");
            await Task.Delay(20);
        }
        Log($"[LicCheck] 全部の行を開いて閉じた：{page.Rows.Count} 行・本文の Label {labels} 枚・いちばん遅い {slowName} {slowMs} ms");

        // Opening row 1 while row 0 is open must close row 0 through OnRowOpening, so at most one
        // row is ever open. This test needs at least two rows.
        if (page.Rows.Count >= 2)
        {
            var first = page.Rows[0];
            var second = page.Rows[1];
            ((IButtonController)first.Hit).SendClicked();
            ((IButtonController)second.Hit).SendClicked();
            await Task.Delay(200);
            if (first.IsOpen || first.Detail.Children.Count > 0)
                Ng($"行 1 を開いても行 0（{first.Name}）が閉じない");
            else if (!second.IsOpen)
                Ng($"行 1（{second.Name}）が開かない");
            else
                Log($"[LicCheck] OK 開ける行は 1 つ：{second.Name} を開くと {first.Name} が閉じた");
            // Row 1 is closed again so the paging test starts with every row closed.
            if (second.IsOpen) ((IButtonController)second.Hit).SendClicked();
        }

        // The row with the most licence characters (TextChars) is the one most likely to have a
        // multi-page text, and its pager with the most pages is tested. No pager with two or more
        // pages and Prev/Next buttons counts as an NG.
        var longRow = page.Rows.OrderByDescending(r => r.TextChars).First();
        ((IButtonController)longRow.Hit).SendClicked();
        await WaitAsync(() => longRow.Detail.Height > 0, 5);
        var pager = longRow.Pagers.OrderByDescending(pg => pg.Count).FirstOrDefault();
        if (pager == null || pager.Count < 2 || pager.Next == null || pager.Prev == null)
        {
            Ng($"{longRow.Name}（{longRow.TextChars} 字）：めくりが無い");
        }
        else
        {
            var sw = Stopwatch.StartNew();
            if (pager.Prev.IsEnabled) Ng("1 頁目で「前へ」が押せる");
            await page.Scroll.ScrollToAsync(pager.Bar, ScrollToPosition.Center, false);
            await Task.Delay(300);
            await Save(page, "pager");
            int barClipped = ChromeCheck.LogClipped(pager.Bar, "めくりの帯", "[LicCheck]", null);
            _clip += barClipped;
            int bad = 0;
            // Taps Next Count-1 times; after tap c the pager must be on page c and show
            // PageText(c). Every 20 taps it yields briefly and samples memory. With 5 pages it
            // taps 4 times and visits pages 1 to 4.
            for (int c = 1; c < pager.Count; c++)
            {
                ((IButtonController)pager.Next).SendClicked();
                if (pager.Page != c || pager.Text.Text != pager.PageText(c)) bad++;
                if (c % 20 == 0)
                {
                    await Task.Delay(30);
                    memMax = Math.Max(memMax, ProcessMemory.Read().Item1);
                }
            }
            if (pager.Next.IsEnabled) Ng("最後の頁で「次へ」が押せる");
            await Task.Delay(300);
            await page.Scroll.ScrollToAsync(pager.Bar, ScrollToPosition.Center, false);
            await Task.Delay(300);
            await Save(page, "pager_last");
            memMax = Math.Max(memMax, ProcessMemory.Read().Item1);
            ((IButtonController)pager.Prev).SendClicked();
            // One Prev tap from the last page must land on Count-2. The loop then taps Prev until
            // page 0 or until Prev is disabled, and page 0 must show PageText(0) again. Each
            // mismatch adds one to bad.
            if (pager.Page != pager.Count - 2) bad++;
            while (pager.Page > 0 && pager.Prev.IsEnabled)
                ((IButtonController)pager.Prev).SendClicked();
            if (pager.Page != 0 || pager.Text.Text != pager.PageText(0)) bad++;
            // Total characters over all pages with newlines removed; it is used only in the log
            // line.
            var joined = string.Concat(Enumerable.Range(0, pager.Count).Select(pager.PageText).Select(t => t.Replace("\n", "")));
            if (bad > 0)
                Ng($"{longRow.Name}：めくりの頁が合わない {bad} 回");
            else
                Log($"[LicCheck] OK めくり：{longRow.Name} の本文 {pager.Count} 頁を最後までめくって戻した（{sw.ElapsedMilliseconds} ms・頁の字の合計 {joined.Length} 字・帯の字の欠け {barClipped}）");
        }
        if (longRow.IsOpen) ((IButtonController)longRow.Hit).SendClicked();

        await Task.Delay(500);
        var mem1 = ProcessMemory.Read();
        // Growth is the highest reading seen during the walk or now, minus the list baseline, and
        // over 400 MB is an NG. For example, a baseline of 300 and a peak of 550 gives 250, which
        // passes.
        double grew = Math.Max(memMax, mem1.Item1) - mem0.Item1;
        Log($"[LicCheck] メモリ 全部を開いて閉じてめくった後：いま {mem1.Item1:0}MB・途中の最大 {memMax:0}MB・一覧の時からの増え {grew:0}MB・起動からの最大 {mem1.Item2:0}MB");
        if (grew > 400) Ng($"メモリが一覧の時から {grew:0}MB 増えた（400MB 超）");
        // Collects, runs finalizers, then collects again so objects freed by finalizers are
        // reclaimed too. This reading is only logged, never judged.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();
        await Task.Delay(1000);
        var mem2 = ProcessMemory.Read();
        Log($"[LicCheck] メモリ GC の後：いま {mem2.Item1:0}MB（一覧の時から {mem2.Item1 - mem0.Item1:+0;-0}MB）");

        var back = Find(page, "chrome_back_licenses");
        if (back == null)
        {
            Ng("← が無い");
            return;
        }
        ((IButtonController)back).SendClicked();
        if (!await WaitAsync(() => Where.StartsWith("//settings", StringComparison.Ordinal), 6))
            Ng($"← で設定へ戻らない（{Where}）");
        else
            Log("[LicCheck] OK ← → " + Where);

        // Searches the visual tree for the first Button with the given AutomationId and returns
        // null when there is none.
        static Button? Find(IVisualTreeElement root, string id)
            => root.GetVisualTreeDescendants().OfType<Button>().FirstOrDefault(x => x.AutomationId == id);
    }

    /// <summary>
    /// Captures page.Content rather than the window, so Shell chrome outside the content is not in
    /// the image. Failures are only logged, so screenshots never add to the NG count.
    /// </summary>
    private static async Task Save(ContentPage page, string name)
    {
        try
        {
            var view = page.Content;
            var shot = view != null ? await Microsoft.Maui.ViewExtensions.CaptureAsync(view) : null;
            if (shot != null)
            {
                await using var s = await shot.OpenReadAsync(ScreenshotFormat.Png, 100);
                await using var f = File.Create(Path.Combine(ShotDir, name + ".png"));
                await s.CopyToAsync(f);
            }
        }
        catch (Exception e)
        {
            Log($"[LicCheck] {name}：画を撮れない {e.Message}");
        }
    }

    /// <summary>
    /// Upper bound on characters per licence page. Chunks keeps every page within it, and the check
    /// verifies this.
    /// </summary>
    public const int PageChars = 1500;

    // 1 行の高さの底
    public const double RowMinHeight = 48;

    /// <summary>
    /// Matched against each component's platforms array and the counts object in licenses.json.
    /// </summary>
    public static string PlatformKey => "maccatalyst";

    private readonly VerticalStackLayout _list;

    private readonly Label _count;
    private bool _loaded;

    /// <summary>
    /// Content and Scroll hold the same ScrollView, so the check can scroll to rows and pager bars
    /// through Scroll.
    /// </summary>
    public LicensesPage()
    {

        Content = Scroll = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = new Thickness(FormTheme.PageMargin, 16),
                Spacing = FormTheme.StackSpacing,
                Children =
                {
                    (_count = new Label { FontSize = 12.8, TextColor = Theme.Muted, Margin = new Thickness(4, 0, 4, 4) }),
                    (_list = new VerticalStackLayout { Spacing = 8 }),
                },
            },
        };
    }

    /// <summary>
    /// Rows in display order; Row.Index equals the position here. Both the check and OnRowOpening
    /// walk this list.
    /// </summary>
    internal readonly List<Row> Rows = new();

    internal ScrollView Scroll { get; }

    internal int ExpectedCount { get; private set; } // licenses.json の数

    internal bool Loaded => _loaded;

    /// <summary>
    /// Loads only once. _loaded is set in finally even when loading throws, so appearing again
    /// never rebuilds the list or adds duplicate rows. A failure leaves the failure text in _count.
    /// Because the method is async void, exceptions must be caught here.
    /// </summary>
    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (_loaded) return;
        try
        {
            await LoadAsync();
        }
        catch (Exception e)
        {
            Console.WriteLine($"[Licenses] 読めない：{e}");
            _count.Text = Str.Licenses_LoadFailed;
        }
        finally
        {
            _loaded = true;
        }
    }

    private async Task LoadAsync()
    {
        var sw = Stopwatch.StartNew();
        JsonNode? root;
        // A missing texts object or components array throws InvalidDataException, which
        // OnAppearing turns into the failure message.
        using (var s = await FileSystem.OpenAppPackageFileAsync("licenses/licenses.json"))
            root = await JsonNode.ParseAsync(s);
        var texts = root?["texts"]?.AsObject() ?? throw new InvalidDataException("texts が無い");
        var all = root?["components"]?.AsArray() ?? throw new InvalidDataException("components が無い");
        // この系統への道具だけ出す
        var items = all.OfType<JsonObject>().Where(c => c["platforms"]?.AsArray().Any(p => (string?)p == PlatformKey) == true).ToList();
        ExpectedCount = (int?)root?["counts"]?[PlatformKey] ?? -1;
        // The count label counts every component for this platform, before grouping by kind.
        _count.Text = Str.Licenses_Count(items.Count);
        // 区分の順で並べ、見出しを入れる
        foreach (var kind in KindOrder)
        {
            var group = items.Where(c => (string?)c["kind"] == kind).ToList();
            if (group.Count == 0) continue;
            _list.Add(new Label
            {
                Text = Str.Get("Licenses_Kind_" + kind), FontSize = 14, FontAttributes = FontAttributes.Bold,
                TextColor = Theme.Muted, Margin = new Thickness(4, 12, 4, 0),
            });
            foreach (var c in group)
            {
                var row = new Row(c, texts, Rows.Count, OnRowOpening);
                Rows.Add(row);
                _list.Add(row.View);
            }
        }
        Console.WriteLine($"[Licenses] {PlatformKey}：{items.Count} 件（licenses.json の数 {ExpectedCount}）・{sw.ElapsedMilliseconds} ms");
    }

    // 押した行を開く時は開いている行を閉じる
    private void OnRowOpening(Row opening)
    {
        foreach (var r in Rows)
            if (!ReferenceEquals(r, opening) && r.IsOpen) r.Close();
    }

    /// <summary>
    /// An object is read as a language map that prefers the current language's key, then falls back
    /// to "ja", then to an empty string. A plain value is converted with ToString, and null or an
    /// array gives an empty string.
    /// </summary>
    internal static string Loc(JsonNode? n)
        => n is JsonObject o
            ? (string?)o[Str.IsEnglish ? "en" : "ja"] ?? (string?)o["ja"] ?? ""
            : (n is JsonValue v ? v.ToString() : "");

    /// <summary>
    /// Splits a text into pages of at most PageChars characters without breaking paragraphs that
    /// fit. It first builds units, each with the separator that goes before it, then packs them
    /// greedily. Paragraphs of 1000 and 600 give 1000 + 2 + 600 = 1602 &gt; 1500, so they become
    /// two pages.
    /// </summary>
    internal static IEnumerable<string> Chunks(string body)
    {
        var units = new List<(string Text, string Gap)>(); // 文・空行・改行の印
        foreach (var para in body.Split("\n\n"))
        {
            if (para.Length <= PageChars)
            {
                units.Add((para, "\n\n"));
                continue;
            }
            // A longer paragraph is cut per line, and each line into slices of PageChars. The
            // first slice of the paragraph gets a blank-line gap, the first slice of each later
            // line a newline, and continuation slices none. A 3200-character line gives 1500, 1500
            // and 200. The i == 0 test still adds one unit for an empty line.
            bool first = true;
            foreach (var line in para.Split('\n'))
                for (int i = 0; i == 0 || i < line.Length; i += PageChars)
                {
                    units.Add((line.Substring(i, Math.Min(PageChars, line.Length - i)), first ? "\n\n" : i == 0 ? "\n" : ""));
                    first = false;
                }
        }
        var sb = new StringBuilder();
        foreach (var (text, sep) in units)
        {
            // A new page starts when the separator plus the unit would go past PageChars, and the
            // separator is dropped at the start of a page. Every unit is at most PageChars, so
            // every page is too.
            if (sb.Length > 0 && sb.Length + sep.Length + text.Length > PageChars)
            {
                yield return sb.ToString();
                sb.Clear();
            }
            if (sb.Length > 0) sb.Append(sep);
            sb.Append(text);
        }
        // An empty body yields no pages; TextPager then shows a single empty page.
        if (sb.Length > 0) yield return sb.ToString();
    }

    private static readonly string[] KindOrder = ["runtime", "nuget", "native", "model", "voice", "font"];

    /// <summary>
    /// One component: a header covered by a transparent button, plus a detail stack that holds
    /// views only while the row is open.
    /// </summary>
    internal sealed class Row
    {
        private readonly JsonObject _c, _texts;
        private readonly Action<Row> _opening;
        private readonly VerticalStackLayout _detail;
        private readonly Label _chevron;
        public Border View { get; }
        public Button Hit { get; }
        public VerticalStackLayout Detail => _detail;
        public string Name { get; }
        public int Index { get; }
        /// <summary>
        /// The open state is the detail's visibility, so Toggle and Close keep the two in step.
        /// </summary>
        public bool IsOpen => _detail.IsVisible;
        public int TextLabels { get; private set; }
        public List<TextPager> Pagers { get; } = new();

        // 開く文の字の数
        public int TextChars { get; }

        public Row(JsonObject c, JsonObject texts, int index, Action<Row> opening)
        {
            _c = c;
            _texts = texts;
            _opening = opening;
            Index = index;
            Name = Loc(c["name"]);
            // Computed once, without opening the row, so the check can pick the longest row.
            TextChars = TextKeys().Sum(k => ((string?)_texts[k])?.Length ?? 0);
            var version = Loc(c["version"]);
            var license = Loc(c["license"]);
            var authors = Loc(c["authors"]);
            int group = (int?)c["group"] ?? 0;

            var head = new Grid
            {
                ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
                ColumnSpacing = 8, Padding = new Thickness(14, 10),
                MinimumHeightRequest = RowMinHeight,
            };
            var titles = new VerticalStackLayout { Spacing = 2, InputTransparent = true };
            // A collapsed name ending in ".*" with more than one member gets its count appended,
            // so "Foo.*" with group 3 shows "Foo.* (3)".
            var name = group > 1 && Name.EndsWith(".*", StringComparison.Ordinal) ? $"{Name} ({group})" : Name; // 畳んだ系は数を添える
            titles.Add(new Label { Text = name, FontSize = 16, FontAttributes = FontAttributes.Bold, LineBreakMode = LineBreakMode.WordWrap });
            // Version and licence share one line joined by " · ", with empty parts left out. An
            // empty result adds no label.
            var sub = string.Join(" · ", new[] { version, license }.Where(x => !string.IsNullOrEmpty(x)));
            if (sub.Length > 0) titles.Add(new Label { Text = sub, FontSize = 13, LineBreakMode = LineBreakMode.WordWrap });
            if (authors.Length > 0) titles.Add(new Label { Text = authors, FontSize = 12, TextColor = Theme.Muted, LineBreakMode = LineBreakMode.WordWrap });
            head.Add(titles, 0, 0);
            // Toggle and Close swap this glyph. The labels are InputTransparent so taps fall
            // through to Hit.
            _chevron = new Label { Text = "\uF2A4", FontFamily = "FluentUI", FontSize = 20, TextColor = Theme.Muted, VerticalOptions = LayoutOptions.Center, InputTransparent = true };
            head.Add(_chevron, 1, 0);

            // Hit is added last and spans both columns, so it covers the header and takes every
            // tap on it. Its AutomationId and semantic description let the check and screen
            // readers find it.
            Hit = new Button { BackgroundColor = Colors.Transparent, Text = "", BorderWidth = 0, Padding = 0, CornerRadius = 0, MinimumHeightRequest = RowMinHeight };
            Hit.AutomationId = $"licenses_row_{index}";
            SemanticProperties.SetDescription(Hit, Name);
            Hit.Clicked += (_, _) => Toggle();
            head.Add(Hit, 0, 0);
            Grid.SetColumnSpan(Hit, 2);

            _detail = new VerticalStackLayout { Spacing = 6, IsVisible = false, Padding = new Thickness(14, 0, 14, 12) };

            var col = new VerticalStackLayout { Spacing = 0 };
            col.Add(head);
            col.Add(_detail);
            View = new Border { Content = col, Padding = 0, BackgroundColor = Theme.Surface, Stroke = Theme.Line, StrokeThickness = 1, StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 } };
        }

        /// <summary>
        /// These are the keys from the component's texts array that also exist in the shared texts
        /// object; a missing array gives none.
        /// </summary>
        private IEnumerable<string> TextKeys()
            => (_c["texts"]?.AsArray().Select(k => (string?)k) ?? Enumerable.Empty<string?>())
                .Where(k => k != null && _texts[k] != null)
                .Select(k => k!);

        /// <summary>
        /// Opening calls the page callback first, so other rows close before this one builds its
        /// views.
        /// </summary>
        public void Toggle()
        {
            if (IsOpen) Close();
            else { _opening(this); Build(); _detail.IsVisible = true; _chevron.Text = "\uF2B7"; }
        }

        /// <summary>
        /// Disconnects the handlers of every detail view before clearing the detail. It also resets
        /// Pagers and TextLabels, which the check verifies after each close.
        /// </summary>
        public void Close()
        {
            _detail.IsVisible = false;
            _chevron.Text = "\uF2A4";
            foreach (var v in _detail.Children.ToList()) DisposeView(v);
            _detail.Clear();
            Pagers.Clear();
            TextLabels = 0;
        }

        /// <summary>
        /// Recurses into layouts so nested labels and pager buttons also lose their handlers.
        /// </summary>
        private static void DisposeView(IView v)
        {
            if (v is Layout l)
                foreach (var child in l.Children.ToList()) DisposeView(child);
            v.Handler?.DisconnectHandler();
        }

        /// <summary>
        /// Clears first so a rebuild never duplicates content. It then adds the note, the package
        /// heading and list, and for each text a divider, its page label and, when there are
        /// several pages, the pager bar.
        /// </summary>
        private void Build()
        {
            _detail.Clear();
            Pagers.Clear();
            TextLabels = 0;
            var note = Loc(_c["note"]);
            if (note != null && note.Length > 0)
                _detail.Add(new Label { Text = note, FontSize = 12, TextColor = Theme.Muted, LineBreakMode = LineBreakMode.WordWrap });
            var pkgs = _c["packages"]?.AsArray();
            if (pkgs is { Count: > 0 })
            {
                _detail.Add(new Label { Text = Str.Licenses_Packages(pkgs.Count), FontSize = 13, FontAttributes = FontAttributes.Bold, TextColor = Theme.Muted });
                _detail.Add(new Label
                {
                    Text = string.Join("\n", pkgs.Select(p => (string?)p)), FontSize = 12, LineBreakMode = LineBreakMode.WordWrap,
                });
            }
            // 本文：頁ごとに切って出す
            foreach (var key in TextKeys())
            {
                var text = (string?)_texts[key];
                _detail.Add(new BoxView { HeightRequest = 1, Color = Theme.Line, BackgroundColor = Theme.Line, Margin = new Thickness(0, 4) });
                // The id combines the row index and the pager position; row 3's second text is
                // licenses_text_3_1.
                var pager = new TextPager(Chunks(text!).ToList(), $"licenses_text_{Index}_{Pagers.Count}");
                Pagers.Add(pager);
                _detail.Add(pager.Text);
                TextLabels++;
                if (pager.Bar != null) _detail.Add(pager.Bar);
            }
        }
    }

    /// <summary>
    /// Shows one page of a text in Text. Prev, Next and Bar are created only when there are at
    /// least two pages and stay null otherwise, which Build and Show check for.
    /// </summary>
    internal sealed class TextPager
    {
        private readonly List<string> _pages;
        private readonly Label _pos;
        public Label Text { get; }
        public Grid Bar { get; }
        public Button Prev { get; }
        public Button Next { get; }
        public int Page { get; private set; }

        public int Count => _pages.Count;
        public string PageText(int i) => _pages[i];

        public TextPager(List<string> pages, string id)
        {
            // An empty list becomes one empty page, so Count is at least 1 and page 0 always
            // exists.
            _pages = pages.Count > 0 ? pages : [""];
            Text = new Label { Text = _pages[0], FontSize = 12, LineBreakMode = LineBreakMode.WordWrap, TextColor = Theme.Ink, AutomationId = id };
            _pos = new Label { FontSize = 13, TextColor = Theme.Muted, HorizontalTextAlignment = TextAlignment.Center, VerticalOptions = LayoutOptions.Center, AutomationId = id + "_pos" };
            if (_pages.Count < 2) return;
            Prev = PagerButton(Str.Licenses_PagePrev, id + "_prev", -1);
            Next = PagerButton(Str.Licenses_PageNext, id + "_next", +1);
            Bar = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }, ColumnSpacing = 8, Margin = new Thickness(0, 4, 0, 0) };
            Bar.Add(Prev, 0, 0);
            Bar.Add(_pos, 1, 0);
            Bar.Add(Next, 2, 0);
            // Sets the position label and button states for page 0. With a single page the
            // position label is never filled or shown.
            Show(0);
        }

        private Button PagerButton(string text, string id, int step)
        {
            var b = new Button
            {
                Text = text, FontSize = 14, MinimumHeightRequest = RowMinHeight, MinimumWidthRequest = 88, Padding = new Thickness(12, 0), CornerRadius = 8,
                BackgroundColor = Theme.Surface, TextColor = Theme.Ink, BorderColor = Theme.Line, BorderWidth = 1,
            };
            b.AutomationId = id;
            // Buttons step relative to the current page, and Show clamps the result, so repeated
            // taps stay in range.
            b.Clicked += (_, _) => Show(Page + step);
            return b;
        }

        public void Show(int page)
        {
            // Show(7) with 5 pages shows page 4. The label then reads Page+1 of Count, and each
            // button is enabled only when a neighbouring page exists.
            Page = Math.Clamp(page, 0, _pages.Count - 1);
            Text.Text = _pages[Page];
            _pos.Text = Str.Licenses_PageOf(Page + 1, _pages.Count);
            if (Prev != null) Prev.IsEnabled = Page > 0;
            if (Next != null) Next.IsEnabled = Page < _pages.Count - 1;
        }
    }
}
