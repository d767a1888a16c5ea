/*
 * Builds the round question-mark help buttons placed beside headings and opens their explanation,
 * and also runs an automated check that taps each button and logs OK or NG results. Make, Row and
 * Attach create a button. A tap goes to OpenAsync, which records LastShownId, ShownCount and
 * LastMode and then shows one of three things: a bottom sheet, a popup on the demo page, or a
 * panel inserted under the heading. The check reads those same static properties to confirm that
 * its simulated tap landed and to learn where the panel went. A check run is ResetCheck, then
 * CheckOneAsync for each id, then Summary, and the counters and checked list are shared across
 * those calls. Help text comes from resource keys built from the id, and manual links come from
 * the Items table.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using NorroRia.Localization;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;

namespace NorroRia.Ui;

/// <summary>
/// 画面の見出しの横に「？」の印を置き、押すと説明の板を開く。
/// あわせて、各印を押して確かめる自動の検査を持つ。
/// </summary>
public static class HelpTip
{
    /// <summary>
    /// Ids passed to CheckOneAsync during the current run, in order and possibly repeated. Summary
    /// compares it against Items to report ids that were never checked.
    /// </summary>
    static readonly List<string> _checked = new List<string>();
    /// <summary>
    /// Matches any character in the kana and CJK ideograph ranges written in the pattern. It is
    /// used to catch Japanese text leaking into the English UI.
    /// </summary>
    static readonly Regex Japanese = new Regex(@"[぀-ヿ一-鿿]");

    /// <summary>環境変数で指定が無い時に「詳しくは」の行を出すか。</summary>
    public const bool ManualPublished = true;

    /// <summary>最後に開いた板の出し方（sheet・popup・inline）。</summary>
    internal static string LastMode { get; private set; } = "";
    /// <summary>印を押した回数。</summary>
    internal static int ShownCount { get; private set; }
    /// <summary>最後に押した印。</summary>
    internal static string LastShownId { get; private set; }
    /// <summary>見出しの真下に開いた板。</summary>
    internal static VerticalStackLayout InlineShown { get; private set; }
    /// <summary>作品の頁に出した板。</summary>
    internal static View? PopupShown;
    /// <summary>
    /// Set by whoever shows the demo-page popup. CloseAsync calls it to dismiss the popup and then
    /// waits for PopupShown to become null.
    /// </summary>
    internal static Func<Task>? ClosePopup;

    static void Log(string m) => Console.WriteLine(m);

    /// <summary>
    /// Records one check result. The result is counted in _ok or _ng for Summary and logged with
    /// the HelpCheck prefix so the run can be filtered from console output.
    /// </summary>
    internal static void Judge(bool pass, string what)
    {
        if (pass) _ok++; else _ng++;
        Log("[HelpCheck] " + (pass ? "OK" : "NG") + " " + what);
    }

    /// <summary>「詳しくは」の行を出すか。環境変数 ATOI_HELP_MANUAL が 1 なら出し、0 なら出さない。</summary>
    public static bool ShowManualLink =>
        Environment.GetEnvironmentVariable("ATOI_HELP_MANUAL") switch { "1" => true, "0" => false, _ => ManualPublished };

    /// <summary>
    /// Subfolder name under the system temp directory. It is passed separately to SaveShot and
    /// combined into ShotDir for cleanup and logging.
    /// </summary>
    internal static string ShotSub => "atoi_help";
    internal static string ShotDir => Path.Combine(Path.GetTempPath(), ShotSub);
    /// <summary>
    /// Result counters for the current check run. _clip holds the total clipped-text count across
    /// all checked panels, not the number of panels with clipping.
    /// </summary>
    static int _ng, _ok, _clip;

    /// <summary>
    /// Must be called before a run so that counters, the checked list and old screenshots do not
    /// carry over. The folder is created first so deleting the PNG files cannot fail on a fresh
    /// machine.
    /// </summary>
    internal static void ResetCheck()
    {
        _ok = _ng = _clip = 0;
        _checked.Clear();
        Directory.CreateDirectory(ShotDir);
        foreach (var f in Directory.GetFiles(ShotDir, "*.png")) File.Delete(f);
        Log("[HelpCheck] ===== 開始：" + DeviceInfo.Platform +
            "・言葉 " + (Str.IsEnglish ? "en" : "ja") +
            "・開発の版の欄 なし（ストアの版）" +
            "・「詳しくは」" + (ShowManualLink ? "出す" : "出さない") + " =====");
    }

    /// <summary>
    /// Polls cond every 100 ms and returns true as soon as it holds. The condition is tested before
    /// any delay, so an already-true condition returns at once. The timeout is tested only after a
    /// failed poll, so the call can overrun seconds by up to one delay.
    /// </summary>
    internal static async Task<bool> WaitAsync(Func<bool> cond, double seconds)
    {
        var sw = Stopwatch.StartNew();
        while (!cond()) { if (sw.Elapsed.TotalSeconds > seconds) return false; await Task.Delay(100); }
        return true;
    }

    /// <summary>
    /// Finds the help button by ClassId rather than AutomationId, because SetId rewrites only
    /// ClassId. The button does not need to be visible to be found.
    /// </summary>
    internal static Button? FindIn(Element scope, string id) =>
        scope.GetVisualTreeDescendants().OfType<Button>().FirstOrDefault(b => b.ClassId == "help_" + id);

    /// <summary>
    /// 一つの印を相手に、見えること・押せる広さ・押すと板が開くこと・板の文・
    /// 「詳しくは」の行・字の欠け・閉じることを確かめる。
    /// </summary>
    internal static async Task CheckOneAsync(Element scope, string id, string where, string? note = null, double hit = 44, string? want = null)
    {
        // Overall timer for this id, reported when the panel is confirmed closed.
        var sw = Stopwatch.StartNew();
        var tag = $"{id}（{where}{(note == null ? "" : "・" + note)}）";
        // Recorded before any failure return, so a missing button still counts as checked in
        // Summary and shows up as an NG instead.
        _checked.Add(id);
        var b = FindIn(scope, id);
        if (b == null) { Judge(false, tag + "：「？」が無い"); return; }
        var vis = b.ChainVisible() && b.Width > 0 && b.Height > 0;
        Judge(vis, tag + $"：「？」が見える（{b.Width:0}×{b.Height:0}）");
        if (!vis) return;
        // A 0.5 tolerance absorbs rounding. For example, a 43.6 × 44 button passes a 44 target.
        Judge(b.Width >= hit - 0.5 && b.Height >= hit - 0.5, tag + $"：押せる所 {b.Width:0}×{b.Height:0}（{hit:0} 以上）");
        var title = Title(id);
        var text = BodyText(id);
        // The check treats the key name itself coming back as a missing resource entry. An empty
        // string also fails.
        Judge(title != "Help_" + id + "_Title" && text != "Help_" + id + "_Body" && title.Length > 0 && text.Length > 0,
            tag + $"：題と文が resx にある（「{title}」）");
        if (Str.IsEnglish)
            Judge(!Japanese.IsMatch(title + text + Str.Help_More), tag + "：英語の画面に日本語が混ざらない");
        // The count is captured before the tap. The wait below then proves that this tap reached
        // OpenAsync, not an earlier one.
        var before = ShownCount;
        Page? page = null;
        // Finds the containing page through the parent chain, the same way OpenAsync does. The
        // result is used for the popup bounds check and the screenshot target.
        for (Element? e = b; e != null; e = e.Parent)
        {
            if (e is Page p) { page = p; break; }
        }
        page ??= Shell.Current?.CurrentPage;
        ((IButtonController)b).SendClicked();
        // LastShownId is compared as well, so an unrelated tap that increments ShownCount does not
        // pass.
        if (!await WaitAsync(() => ShownCount > before && LastShownId == id, 3))
        { Judge(false, tag + "：押しても何も起きない"); return; }
        var mode = LastMode;
        View? body = null;
        // 開くと後から描くので、出るまで待つ。
        var opened = await WaitAsync(() =>
        {
            // Each mode has its own sign that the panel has appeared. The sheet must be open with
            // this id's body, the popup must have a laid-out width, and the inline panel must
            // carry this id's AutomationId.
            View? found = mode switch
            {
                "sheet" => BottomSheet.IsOpen && BottomSheet.CurrentBody?.AutomationId == "help_body_" + id
                    ? BottomSheet.CurrentBody
                    : null,
                "popup" => PopupShown is { Width: > 0 } pp ? pp : null,
                _ => InlineShown is { Width: > 0 } q && q.AutomationId == "help_inline_" + id ? q : null
            };
            // The assignment captures the found panel for later steps even though the lambda only
            // returns a bool.
            return (body = found) != null;
        }, 5);
        // want pins the expected mode. A panel that opens in a different mode still counts as
        // opened, but this judgement fails.
        var modeOk = opened && (want == null || want == mode);
        Judge(modeOk, tag + $"：押すと板が開く（{ModeName(mode)}{(want == null || want == mode ? "" : "、" + ModeName(want) + " のはず")}）");
        // Even on failure the panel is closed, so the next id starts from a clean screen.
        if (!opened || body == null) { await CloseAsync(mode, b); return; }
        // Gives layout and animations time to settle before sizes and positions are measured.
        await Task.Delay(700);
        if (mode == "popup") CheckPopupClear3D(page, tag);
        var kids = body.GetVisualTreeDescendants().OfType<View>().ToList();
        Judge(kids.OfType<Label>().FirstOrDefault(l => l.AutomationId == "help_text_" + id)?.Text == text,
            tag + "：板の文が resx の文と同じ");
        var more = kids.OfType<Button>().FirstOrDefault(x => x.AutomationId == "help_more_" + id);
        if (ShowManualLink)
        {
            // id must be a key of Items here, otherwise the indexer throws when the manual line is
            // enabled.
            var (folder, anchor) = Items[id];
            // Built independently of ManualUrl so that a wrong URL from SheetBody would show up as
            // a mismatch. The path is the folder after an en/ segment for English, with the anchor
            // as the fragment.
            var url = "https://" + ManualHost + "/" + (Str.IsEnglish ? "en/" : "") + "manual/" + folder + "#" + anchor;
            // 住所は目の前の部品の文字で読む。
            var hint = more == null ? null : SemanticProperties.GetHint(more);
            Judge(more != null && more.ChainVisible() && hint == url && more.Text == Str.Help_More,
                tag + $"：「詳しくは」の住所 {hint ?? "（行が無い）"}（{url} のはず）");
            // The 43.5 threshold is the 44 minimum with the same half-point tolerance used for the
            // button.
            if (more != null) Judge(more.Height >= 43.5,
                tag + $"：「詳しくは」の押せる高さ {more.Height:0}（44 以上）");
            // The scroll view measured is the first one found inside the panel's visual tree.
            if (more != null && kids.OfType<ScrollView>().FirstOrDefault() is { Height: > 0 } sc)
            {
                double sum = 0;
                // Adds the Y offsets from the link up to the scroll view to get the link's bottom
                // edge in scroll coordinates. For example, offsets 120 and 30 with a 44 high link
                // give 194, which is compared to the viewport height plus 1. The result is only
                // logged, not judged.
                for (Element? e = more; e != null && e != sc; e = e.Parent)
                    if (e is VisualElement ve) sum += ve.Y;
                sum += more.Height;
                Log($"[HelpCheck] {tag}：「詳しくは」は{(sum <= sc.Height + 1 ? "スクロールせずに見える" : "スクロールすると見える")}（下端 {sum:0}・見える高さ {sc.Height:0}）");
            }
        }
        else Judge(more == null, tag + "：マニュアルが載るまで「詳しくは」の行を出さない（" +
            (more == null ? "出ていない" : "出ている") + "）");
        // Returns the number of clipped text elements found in the panel.
        var clip = ChromeCheck.LogClipped(body, tag, "[HelpCheck]");
        _clip += clip;           // まとめが OK を出す根拠にする——数えていないと NG にならない
        Judge(clip == 0, tag + $"：字の欠け {clip}");
        // The popup is shot on its own. Other modes shoot the whole page content, so the sheet or
        // inline panel appears in context. The file name starts with the running count of checked
        // ids.
        if ((mode == "popup" ? body : (page as ContentPage)?.Content) is VisualElement ve2)
            await ChromeCheck.SaveShot(ve2, ShotSub, $"{_checked.Count:00}_{id}_{(Str.IsEnglish ? "en" : "ja")}");
        await CloseAsync(mode, b);
        // Each mode has its own closed state, matching what CloseAsync waits for.
        var closed = mode switch
        {
            "sheet" => !BottomSheet.IsOpen,
            "popup" => PopupShown == null,
            _ => InlineShown == null
        };
        Judge(closed, tag + $"：閉じた・{sw.Elapsed.TotalSeconds:0.0} 秒");
    }

    /// <summary>
    /// Fails when the demo page cannot report the popup and 3D stage bounds, including when the
    /// page is not a DemoPage.
    /// </summary>
    static void CheckPopupClear3D(Page? page, string tag)
    {
        static string R(Rect r) => $"{r.X:0},{r.Y:0} {r.Width:0}×{r.Height:0}";
        page ??= Shell.Current?.CurrentPage;
        var measured = (page as Pages.DemoPage)?.HelpPopupBoundsForCheck();
        if (measured is not { } m) { Judge(false, tag + "：板と 3D の枠が測れない"); return; }
        // The overlap width is the smaller right edge minus the larger left edge, and a negative
        // value means the two are apart. For example, a sheet from 0 to 400 and a stage from 390
        // to 800 give 10.
        var ox = Math.Min(m.Sheet.Right, m.Stage.Right) -
                 Math.Max(m.Sheet.Left, m.Stage.Left);
        var oy = Math.Min(m.Sheet.Bottom, m.Stage.Bottom) -
                 Math.Max(m.Sheet.Top, m.Stage.Top);
        // Overlap must exceed 1 on both axes, so rectangles that only touch or differ by rounding
        // do not count.
        var overlaps = ox > 1 && oy > 1;
        Judge(!overlaps, tag + $"：板が 3D に重ならない（{(m.Landscape ? "横" : "縦")}・板 {R(m.Sheet)}・3D {R(m.Stage)}{(overlaps ? $"・重なり {Math.Max(0, ox):0}×{Math.Max(0, oy):0}" : "")}）");
        // 縦の画面では、板が 3D の枠の左右に収まり、白い面の右の余白が左の余白より狭くないかを見る。
        if (!m.Landscape)
        {
            // Both margins are NaN when the host surface cannot be measured. The Host null test
            // below then skips the margin rule.
            var skyMarginLeft = m.Host is { } s ? m.Sheet.Left - s.Left : double.NaN;
            var skyMarginRight = m.Host is { } s2 ? s2.Right - m.Sheet.Right : double.NaN;
            // The sheet may extend 1 beyond the stage on each side, and the right margin may be up
            // to 2 narrower than the left. For example, margins of 20 on the left and 10 on the
            // right fail because 10 is less than 18.
            var contained = m.Sheet.Left >= m.Stage.Left - 1 &&
                            m.Sheet.Right <= m.Stage.Right + 1 &&
                            (m.Host is null ||
                             skyMarginRight >= skyMarginLeft - 2);
            Judge(contained, tag + $"：板が左右にはみ出さない（板 {m.Sheet.Left:0}〜{m.Sheet.Right:0}・3D {m.Stage.Left:0}〜{m.Stage.Right:0}・白い面 {(m.Host is { } skyv ? $"{skyv.Left:0}〜{skyv.Right:0}（余白 左 {skyMarginLeft:0}・右 {skyMarginRight:0}）" : "測れない")}）");
        }
    }

    /// <summary>
    /// Readable Japanese names for the log. An unknown mode prints as it is.
    /// </summary>
    static string ModeName(string mode) => mode switch
    {
        "sheet" => "下の板",
        "popup" => "作品の頁の板",
        "inline" => "見出しの下",
        _ => mode
    };

    /// <summary>開いた時と同じ出し方の板を閉じ、閉じるまで待つ。</summary>
    static async Task CloseAsync(string mode, Button from)
    {
        // Closes through the same route the panel was opened by, so each mode's own cleanup runs.
        switch (mode)
        {
            case "sheet":
                await BottomSheet.CloseAsync();
                await WaitAsync(() => !BottomSheet.IsOpen, 5);
                break;
            case "popup":
                if (ClosePopup != null) await ClosePopup();
                await WaitAsync(() => PopupShown == null, 5);
                break;
            default:
                // Taps the button again, so OpenAsync's toggle removes the panel and clears
                // InlineShown.
                if (InlineShown != null) ((IButtonController)from).SendClicked();   // 開いた時と同じ道で畳む
                await WaitAsync(() => InlineShown == null, 3);
                break;
        }
        // Lets the closing animation finish before the next id is tapped.
        await Task.Delay(400);
    }

    /// <summary>
    /// Reports every Items key that was never passed to CheckOneAsync as a single NG.
    /// </summary>
    internal static void Summary(Stopwatch all)
    {
        var missed = Items.Keys.Where(k => !_checked.Contains(k)).ToList();
        if (missed.Count > 0) Judge(false, "確かめていない所：" + string.Join("・", missed));
        // The numerator counts distinct ids, but the list is printed with repeats.
        Log($"[HelpCheck] 確かめた所 {_checked.Distinct().Count()}／{Items.Count}：" + string.Join("・", _checked));
        Log("[HelpCheck] 画の置き場：" + ShotDir);
        Log("[HelpCheck] 「詳しくは」の行：" +
            (ShowManualLink ? "出す" : "出さない（マニュアルが載るまで）") +
            "・ドメイン " + ManualHost);
        // Overall OK needs no NG results and no clipped text, so clipping found in logs-only paths
        // still turns the summary NG.
        Log($"[HelpCheck] {(_ng == 0 && _clip == 0 ? "OK" : "NG")} まとめ：OK {_ok}・NG {_ng}・字の欠け {_clip}・{all.Elapsed.TotalSeconds:0.0} 秒");
        Log("[HelpCheck] ===== 終わり =====");
    }

    /// <summary>マニュアルを置くドメイン。</summary>
    const string ManualHost = "manual-host.example";

    /// <summary>印ごとのマニュアルの章と、その中の目印。</summary>
    public static readonly IReadOnlyDictionary<string, (string, string)> Items = new Dictionary<string, (string, string)>
    {
        // Each key is a help id. The value gives the manual section folder and the fragment anchor
        // used by ManualUrl and by the link check.
        ["HomeImport"] = ("projects", "list"),
        ["HomePresOpen"] = ("presentation", "receive"),
        ["ProjectMenu"] = ("projects", "menu"),
        ["TailorSave"] = ("actors", "tailor"),
        ["TailorFace"] = ("actors", "face"),
        ["WearPatterns"] = ("actors", "wardrobe"),
        ["MakeupLayers"] = ("actors", "makeup"),
        ["SetFloorPlan"] = ("sets", "tab"),
        ["VoiceRecord"] = ("script", "voice"),
        ["EditMotion"] = ("script", "edit"),
        ["SongSingers"] = ("song", "bring"),
        ["PresScript"] = ("presentation", "script"),
        ["PresPackage"] = ("presentation", "share"),
        ["LivePrep"] = ("live", "camera"),
        ["LiveReceive"] = ("live", "send"),
        ["ArFloor"] = ("ar", "start"),
        ["ExportPanel"] = ("export", "video"),
        ["TierLock"] = ("plans", "lock")
    };

    /// <summary>
    /// Weak references, so the registry never keeps removed buttons alive. Access is guarded by
    /// locking the list itself.
    /// </summary>
    static readonly List<WeakReference<Button>> _made = new List<WeakReference<Button>>();

    /// <summary>印のマニュアルの住所。載せる所が無ければ null。</summary>
    public static Uri? ManualUrl(string id)
    {
        // Returns null for ids not in Items. SheetBody then leaves out the manual line.
        if (!Items.TryGetValue(id, out var item)) return null;
        var host = ManualHost;
        if (string.IsNullOrEmpty(host)) return null;
        return new Uri($"https://{host}/{(Str.IsEnglish ? "en/" : "")}manual/{item.Item1}#{item.Item2}");
    }

    /// <summary>
    /// Looks up the resource key with a _Title suffix. CheckOneAsync relies on the exact key format
    /// to detect missing entries.
    /// </summary>
    public static string Title(string id) => Str.Get("Help_" + id + "_Title");

    public static string BodyText(string id) => Str.Get("Help_" + id + "_Body");

    /// <summary>作ったまま生きている印。</summary>
    internal static IEnumerable<Button> MadeButtons()
    {
        // Dead references are pruned first, and the live targets are then yielded.
        lock (_made)
        {
            _made.RemoveAll(w => !w.TryGetTarget(out _));
            foreach (var w in _made)
                if (w.TryGetTarget(out var b)) yield return b;
        }
    }

    /// <summary>「？」の印を作る。丸い面の上に、押せる透明な枠を重ねる。</summary>
    public static Grid Make(string id, out Button button, double hit = 44)
    {
        // The visible circle is 24 across and ignores input, so taps pass through to the
        // transparent button stacked above it in the same cell.
        var face = new Border
        {
            WidthRequest = 24,
            HeightRequest = 24,
            Padding = 0,
            StrokeThickness = 1.2,
            Stroke = Theme.Muted,
            BackgroundColor = Theme.Surface,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.Ellipse(),
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            InputTransparent = true,
            Content = new Label
            {
                Text = "?",
                FontSize = 14,
                FontAttributes = FontAttributes.Bold,
                TextColor = Theme.Muted,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                HorizontalOptions = LayoutOptions.Fill,
                VerticalOptions = LayoutOptions.Fill,
                LineBreakMode = LineBreakMode.NoWrap,
                MaxLines = 1,
                LineHeight = 1,
                InputTransparent = true
            }
        };
        // The button sets both request and minimum sizes to hit, so layout cannot shrink the touch
        // area below the size CheckOneAsync tests.
        var b = new Button
        {
            Text = "",
            BackgroundColor = Colors.Transparent,
            BorderWidth = 0,
            Padding = 0,
            CornerRadius = 0,
            WidthRequest = hit,
            HeightRequest = hit,
            MinimumWidthRequest = hit,
            MinimumHeightRequest = hit,
            AutomationId = "help_" + id,
            ClassId = "help_" + id
        };
        // The screen-reader description names the help topic, so each button is distinguishable.
        SemanticProperties.SetDescription(b, Str.Help_Button + "：" + Title(id));
        // The id is read from ClassId at tap time, so a later SetId changes which help opens.
        b.Clicked += async (_, _) => await OpenAsync(b, IdOf(b));
        lock (_made) _made.Add(new WeakReference<Button>(b));
        button = b;
        // End alignment keeps the button at the right edge of its column.
        var cell = new Grid
        {
            WidthRequest = hit,
            HeightRequest = hit,
            VerticalOptions = LayoutOptions.Center,
            HorizontalOptions = LayoutOptions.End,
            ClassId = "help_cell"
        };
        cell.Add(face);
        cell.Add(b);
        return cell;
    }

    /// <summary>見出しと印を一行に並べる。</summary>
    public static Grid Row(View heading, string id, out Button help, double hit = 44)
    {
        // The heading takes the remaining width in a star column, and the button gets an
        // auto-sized column. The help_row ClassId is how OpenAsync finds the row to open inline
        // help beneath.
        var row = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 4,
            ClassId = "help_row"
        };
        heading.VerticalOptions = LayoutOptions.Center;
        row.Add(heading, 0, 0);
        row.Add(Make(id, out help, hit), 1, 0);
        return row;
    }

    /// <summary>
    /// The same as the full overload, with the button discarded and the default 44 touch size.
    /// </summary>
    public static Grid Row(View heading, string id) => Row(heading, id, out _);

    /// <summary>板の中身：説明の文と、出す時は「詳しくは」の行。</summary>
    internal static VerticalStackLayout SheetBody(string id, out Button? more)
    {
        // The AutomationId and the text label's id are what CheckOneAsync searches for to identify
        // this body and compare its text.
        var body = new VerticalStackLayout { Spacing = 8, AutomationId = "help_body_" + id };
        body.Add(new Label
        {
            Text = BodyText(id),
            FontSize = 14,
            LineBreakMode = LineBreakMode.WordWrap,
            AutomationId = "help_text_" + id
        });
        more = null;
        // The link appears only when the manual line is enabled and the id has a URL.
        if (ShowManualLink && ManualUrl(id) is { } url)
        {
            var link = new Button
            {
                Text = Str.Help_More,
                FontSize = 14,
                Padding = new Thickness(8, 4),
                MinimumHeightRequest = 44,
                HorizontalOptions = LayoutOptions.Start,
                LineBreakMode = LineBreakMode.WordWrap,
                AutomationId = "help_more_" + id
            };
            // The URL is stored as the accessibility hint. CheckOneAsync reads it back to check
            // the address.
            SemanticProperties.SetHint(link, url.ToString());
            // Hidden until an attempt to open the browser fails, and then shows a message with the
            // URL.
            var failed = new Label
            {
                FontSize = 12,
                TextColor = Theme.Muted,
                LineBreakMode = LineBreakMode.WordWrap,
                IsVisible = false
            };
            link.Clicked += async (_, _) =>
            {
                bool opened;
                try
                {
                    // An exception from the browser launch is treated the same as a false result.
                    opened = await Browser.Default.OpenAsync(url, BrowserLaunchMode.External);
                }
                catch (Exception ex)
                {
                    opened = false;
                    Console.WriteLine($"[Help] ブラウザで開けない {url}：{ex.GetType().Name} {ex.Message}");
                }
                Console.WriteLine($"[Help] {id} {url} {(opened ? "開いた" : "開けない")}");
                if (!opened)
                {
                    failed.Text = Str.Settings_OpenFailed(url);
                    failed.IsVisible = true;
                }
            };
            body.Add(link);
            body.Add(failed);
            more = link;
        }
        return body;
    }

    /// <summary>置いてある見出しを、印を並べた行に置き換える。位置・余白・見える見えないは見出しのまま。</summary>
    public static Grid Attach(View heading, string id, double hit = 44)
    {
        // Throws unless the heading already sits in a Layout, because the row must take its place
        // among the parent's children.
        if (heading.Parent is not Layout parent)
            throw new InvalidOperationException("[Help] " + id + "：見出しの親が Layout でない");
        // Grid placement, margin and visibility are saved before removal, then copied to the new
        // row so it occupies the heading's old slot. For a non-Grid parent these are just
        // defaults.
        var index = parent.Children.IndexOf(heading);
        var column = Grid.GetColumn(heading);
        var rowIndex = Grid.GetRow(heading);
        var columnSpan = Grid.GetColumnSpan(heading);
        var rowSpan = Grid.GetRowSpan(heading);
        var margin = heading.Margin;
        var visible = heading.IsVisible;
        parent.RemoveAt(index);
        // The margin moves to the row, so the spacing around the heading is not applied twice.
        heading.Margin = new Thickness(0);
        var row = Row(heading, id, out _, hit);
        row.Margin = margin;
        Grid.SetColumn(row, column);
        Grid.SetRow(row, rowIndex);
        Grid.SetColumnSpan(row, columnSpan);
        Grid.SetRowSpan(row, rowSpan);
        parent.Insert(index, row);
        // Later visibility changes on the heading are mirrored onto the row, so hiding the heading
        // also hides its button.
        heading.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == "IsVisible") row.IsVisible = heading.IsVisible;
        };
        row.IsVisible = visible;
        return row;
    }

    /// <summary>
    /// Strips the 5-character help_ prefix. A ClassId without it is returned unchanged.
    /// </summary>
    internal static string IdOf(Button b) =>
        b.ClassId.StartsWith("help_", StringComparison.Ordinal) ? b.ClassId.Substring(5) : b.ClassId;

    /// <summary>
    /// Updates the id and the spoken description without rebuilding the button.
    /// </summary>
    public static void SetId(Button b, string id)
    {
        b.ClassId = "help_" + id;
        SemanticProperties.SetDescription(b, Str.Help_Button + "：" + Title(id));
    }

    /// <summary>
    /// 印が押された所に合わせて板を開く：画面の枠の中なら下の板、作品の頁なら作品の頁の板、
    /// それ以外（板の中を含む）は見出しの下に開き、もう一度押すと畳む。
    /// </summary>
    internal static async Task OpenAsync(Button from, string id)
    {
        // The id is taken from the button's current ClassId.
        id = IdOf(from);
        Page? page = null;
        var inSheet = false;
        for (Element? e = from; e != null; e = e.Parent)
        {
            // Help tapped inside a toolkit popup or an open bottom sheet is never shown as another
            // sheet or popup, and falls through to the inline path.
            if (e is CommunityToolkit.Maui.Views.Popup) inSheet = true;
            if (e is Page p) { page = p; break; }
        }
        page ??= Shell.Current?.CurrentPage;
        if (BottomSheet.IsOpen) inSheet = true;
        // Recorded before any panel is shown, and even when no place is found below, so the check
        // can tell a tap arrived.
        LastShownId = id;
        ShownCount++;
        // A sheet is used only on a ContentPage whose content is AppChrome and that SheetOk
        // accepts.
        if (!inSheet && page is ContentPage { Content: AppChrome } && SheetOk(page))
        {
            LastMode = "sheet";
            Console.WriteLine("[Help] 板を出す " + id);
            await BottomSheet.ShowAsync(page, Title(id), SheetBody(id, out _), null);
            return;
        }
        if (!inSheet && page is Pages.DemoPage demo)
        {
            LastMode = "popup";
            Console.WriteLine("[Help] 作品の頁の板を出す " + id);
            await demo.ShowHelpPopupAsync(id);
            return;
        }
        Grid? row = null;
        // Finds the nearest enclosing help row, then climbs until reaching an element whose parent
        // is a vertical stack, where the panel can be inserted right after it.
        for (var e = from.Parent; e != null && row == null; e = e.Parent)
            if (e is Grid g && e.ClassId == "help_row") row = g;
        View? anchor = row;
        while (anchor != null && anchor.Parent is not VerticalStackLayout)
            anchor = anchor.Parent as View;
        if (anchor?.Parent is not VerticalStackLayout stack)
        {
            Console.WriteLine("[Help] " + id + "：置き場が無い");
            return;
        }
        Console.WriteLine($"[Help] {id}：頁 {page?.GetType().Name ?? "—"}・中身 {(page as ContentPage)?.Content?.GetType().Name ?? "—"}・板の中 {inSheet}");
        LastMode = "inline";
        // A second tap on the same id finds the open panel and removes it, so the button toggles.
        var open = stack.Children.OfType<VerticalStackLayout>().FirstOrDefault(v => v.AutomationId == "help_inline_" + id);
        if (open != null)
        {
            stack.Remove(open);
            // InlineShown is cleared only if it pointed at this panel, so another id's open panel
            // stays tracked.
            if (InlineShown == open) InlineShown = null;
            Console.WriteLine("[Help] 見出しの下を閉じる " + id);
            return;
        }
        var panel = new VerticalStackLayout
        {
            Spacing = 4,
            Padding = new Thickness(10, 6),
            AutomationId = "help_inline_" + id
        };
        panel.Add(new Label
        {
            Text = Title(id),
            FontSize = 14,
            FontAttributes = FontAttributes.Bold,
            LineBreakMode = LineBreakMode.WordWrap,
            AutomationId = "help_title_" + id
        });
        panel.Add(SheetBody(id, out _));
        // Inserted just below the anchor, so the panel appears directly under its heading.
        stack.Insert(stack.Children.IndexOf(anchor) + 1, panel);
        InlineShown = panel;
        Console.WriteLine("[Help] 見出しの下に開く " + id);
    }

    /// <summary>
    /// Returns false only for RbfxHostPage, which sends help on that page down the popup or inline
    /// path.
    /// </summary>
    static bool SheetOk(Page page) => page is not Rbfx.RbfxHostPage;

    /// <summary>見出しの下に開いた板を親から外す。</summary>
    internal static void CloseInline()
    {
        // Removes the panel only when it is still attached to a layout, but always clears the
        // reference.
        if (InlineShown is { Parent: Layout parent } shown) parent.Remove(shown);
        InlineShown = null;
    }
}
