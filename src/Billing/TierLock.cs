/*
 * Gates paid features by subscription tier. Check asks FeatureTiers whether the current tier
 * allows a feature. When it does not, Check fires ShowAsync, which builds one popup card naming
 * the required tier and adds either a subscribe button or a note for builds that cannot buy. Open,
 * _openOn and the test counters are shared static state: Open is set before the popup is awaited,
 * so overlapping calls show only one card, and it is cleared by ShowAsync's finally block or by
 * OnNavigated. Label, IsMarked, OneLine and Stacked convert between the one-line lock prefix and
 * the form with the glyph on its own line; IsMarked tests only the glyph, so it matches both
 * forms.
 */
using CommunityToolkit.Maui;
using CommunityToolkit.Maui.Extensions;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Layouts;

namespace NorroRia.Billing;

/// <summary>
/// 上の段でできることを押したら、どの段が要るかを見せる錠。
/// 足りない段の名前は番台のメタに書いてある（<see cref="NorroRia.Billing.FeatureTiers"/>）。
/// 押した入口で聞く — 中身まで行かせてから止めない。
/// </summary>
public static class TierLock
{
    /// <summary>持たない機能の見出しの前に付く印。</summary>
    public const string Mark = "🔒 ";

    /// <summary>印の図（Mark から空白を除いたもの）。</summary>
    public const string Glyph = "🔒";

    /// <summary>持たない機能なら文章の前に印を付ける。</summary>
    public static string Label(string text, Feature f) => FeatureTiers.Allows(f) ? text : Mark + text;

    /// <summary>この印で始まるか · 一つの画面でどの行に付けたかを数える（TierLockMarksTest）。</summary>
    public static bool IsMarked(string? text) => text?.StartsWith(Glyph, StringComparison.Ordinal) ?? false;

    /// <summary>印と文章を改行で積んだ形を、一行の形に戻す。</summary>
    public static string OneLine(string text) => text.StartsWith(Glyph + "\n", StringComparison.Ordinal)
        ? Mark + text[(Glyph.Length + 1)..] : text;

    /// <summary>一行の形の印を、改行で積んだ形にする（<see cref="OneLine"/> の逆）。</summary>
    public static string Stacked(string text) => text.StartsWith(Mark, StringComparison.Ordinal)
        ? Glyph + "\n" + text[Mark.Length..] : text;

    internal static Popup? Open { get; private set; }   // 表示中の錠（複数起動の race にしない）·テストの読み出し
    internal static Feature? LastShown { get; private set; }   // テスト用：最後に案内した機能
    internal static int ShownCount { get; private set; }   // テスト用：案内した回数

    /// <summary>持つ機能なら真。持たなければ案内を出して偽を返す。</summary>
    public static bool Check(Page page, Feature f)
    {
        // An allowed feature returns true at once, so nothing is logged or counted for it.
        if (FeatureTiers.Allows(f))
        {
            return true;
        }
        if (page is not null)
        {
            // The popup task is discarded, so Check returns false straight away and the caller
            // stops at the entry point; errors while showing are logged inside ShowAsync.
            _ = ShowAsync(page, f);
        }
        return false;
    }

    /// <summary>案内断片を表示。持たない機能にだけ呼ばれる。</summary>
    public static async Task ShowAsync(Page page, Feature f)
    {
        var required = FeatureTiers.Required(f);
        // These are recorded before the already-open test, so a repeated tap while a card is up
        // still updates LastShown and ShownCount even though no second card appears.
        LastShown = f;
        ShownCount++;
        Console.WriteLine($"[Tier] 錠の案内：{f}（{FeatureTiers.NameOf(required)} から、今は {FeatureTiers.NameOf(FeatureTiers.Current)}）");
        if (Open is not null)
        {
            return;
        }
        var popup = new Popup
        {
            Padding = 16,
            HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center,
        };
        var close = new Button { Text = NorroRia.Localization.Str.Common_Close, FontSize = 14 };
        close.AutomationId = "tier_lock_close";
        close.Clicked += async (_, _) => { await NorroRia.Ui.PopupClose.SafeAsync(popup); };
        // The page width minus 32 is clamped to 260..440: a 360-wide page gives 328, a 200-wide
        // page gives 260 and a 1000-wide page gives 440.
        var cardWidth = Math.Min(Math.Max(page.Width - 32, 260), 440);
        popup.Content = new VerticalStackLayout
        {
            WidthRequest = cardWidth,   // 親の一行幅=幅ゼロを継がない
            Spacing = 10, AutomationId = "tier_lock_card",
            Children =
            {
                NorroRia.Ui.HelpTip.Row(new Label { Text = NorroRia.Localization.Str.Tier_LockTitle(FeatureTiers.NameOf(required)), FontSize = 17, FontAttributes = FontAttributes.Bold, LineBreakMode = LineBreakMode.WordWrap }, "TierLock"),
                new Label { Text = Includes(required), FontSize = 13, LineBreakMode = LineBreakMode.WordWrap },
                Below(popup),
                close,
            },
        };
        // Open is set before the await, so a second ShowAsync that arrives while this card is
        // displayed stops at the Open check. _openOn is a weak reference, so holding the host page
        // here does not keep that page alive.
        Open = popup;
        _openOn = new WeakReference<Page>(page);
        try
        {
            await page.ShowPopupAsync(popup, new PopupOptions { CanBeDismissedByTappingOutsideOfPopup = true });   // 枠外タップで閉じる
        }
        catch (Exception ex)
        {
            NorroRia.Diagnostics.AppLog.Caught(ex, "TierLock");   // 案内表示失敗の静かな破棄を明示
        }
        finally
        {
            if (Open == popup) { Open = null; _openOn = null; }   // 自分が開けた分だけを捨てる（重なり開きの race）
        }
    }

    private static WeakReference<Page>? _openOn;   // 案内を開いた頁（抜けたら捨てる）

    // 案内を開いた頁から別の頁へ移ったら、案内を捨てる。
    // 案内の窓がまだ積まれていれば閉じ、積まれていなければ記録だけ捨てる。
    internal static void OnNavigated(Page current, INavigation nav)
    {
        var open = Open;
        // Nothing is done when no card is recorded, when the host page has been collected, or when
        // navigation has landed on the page that opened the card.
        if (open is null || _openOn is null || !_openOn.TryGetTarget(out var host) || ReferenceEquals(host, current))
        {
            return;
        }
        Open = null; _openOn = null;   // 先に捨てる（閉じている間に再判定しない）
        // A modal page whose type is in a CommunityToolkit namespace is taken to mean the popup is
        // still shown; without one, only the record is dropped and no close is attempted.
        if (!nav.ModalStack.Any(m => (m.GetType().Namespace?.StartsWith("CommunityToolkit.", StringComparison.Ordinal) ?? false)))
        {
            Console.WriteLine("[Tier] 頁が移って案内の頁が外れた → 案内を捨てる");
            return;
        }
        Console.WriteLine("[Tier] 頁が移ったので案内を閉じる");
        // This call is not awaited because OnNavigated is synchronous; any failure is absorbed and
        // logged by CloseQuietlyAsync.
        _ = CloseQuietlyAsync(open);
    }

    /// <summary>案内を開いている頁（開いていなければ無い）。</summary>
    internal static Page? OpenOn
        => Open is not null && _openOn is not null && _openOn.TryGetTarget(out var p) ? p : null;

    // 案内を閉じる。閉じられなくても握って記録だけ残す。
    private static async Task CloseQuietlyAsync(Popup p)
    {
        try { await p.CloseAsync(); }
        catch (Exception ex) { Console.WriteLine("[Tier] 案内を閉じられない（握る）：" + ex.GetType().Name); }
    }

    /// <summary>案内の下段：買える版は購読ページへのボタン、買えない版は説明の一行。</summary>
    private static View Below(Popup popup)
    {
        // StoreShop.Available decides whether the lower row is a subscribe button or a plain
        // explanatory label.
        if (!StoreShop.Available)
        {
            // ここから購入を出さない版は、読める一行に降ろす。
            return new Label { Text = NorroRia.Localization.Str.Tier_LockPc, FontSize = 12, TextColor = NorroRia.Ui.Theme.Muted, LineBreakMode = LineBreakMode.WordWrap };
        }
        var btn = new Button { Text = NorroRia.Localization.Str.Sub_OpenPage, FontSize = 14, BackgroundColor = NorroRia.Ui.Theme.Accent, TextColor = NorroRia.Ui.Theme.OnAccent };
        btn.AutomationId = "tier_lock_subscribe";
        btn.Clicked += async (_, _) =>
        {
            // 先に閉じる：このカードは購読ページより上に開いている
            await NorroRia.Ui.PopupClose.SafeAsync(popup);
            await NorroRia.Pages.SubscriptionPage.OpenAsync();
        };
        return btn;
    }

    private static string Includes(Tier t) => NorroRia.Localization.Str.Tier_IncludesCreator;

    /// <summary>回帰テスト用：開いている錠を下げる。</summary>
    internal static async Task CloseForCheckAsync()
    {
        // Open is read once; if nothing is open the method does nothing, and Open itself is
        // cleared by ShowAsync's finally block, not here.
        var p = Open;
        if (p is not null) await NorroRia.Ui.PopupClose.SafeAsync(p);
    }
}
