/*
 * Lets the phone record a link to a desktop computer read from a QR code, and shows or removes
 * existing links. Whether a QR arrives through ShowAsync or the scan button, it ends up in
 * PrepareAsync. PrepareAsync asks PhoneLink for a preview, stores the accepted pair in
 * _preparedPair and shows at most one of the link or move buttons. DoLinkAsync then sends that
 * stored pair. Nearly every path ends in LoadListAsync, which rebuilds the computer list from the
 * server. The static Current keeps one instance open at a time, and _closed lets ShowAsync wait
 * until CloseAsync runs.
 */
namespace NorroRia.Pages;

using NorroRia.Billing;
using NorroRia.Ui;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Button = Microsoft.Maui.Controls.Button;

/// <summary>
/// スマホに「どの PC とのつながりを記録するか」を選ばせる画面。
/// 設定の「PC とつなぐ」（手動）からも、PC の QR を読んでも同じ画面へ来る。
/// </summary>
public sealed class PcConnectPhonePage : ContentPage
{
    /// <summary>
    /// Set only by ShowAsync while its page is pushed and cleared in its finally block, so a second
    /// QR is sent to the open page's PrepareAsync instead of pushing another modal.
    /// </summary>
    internal static PcConnectPhonePage? Current { get; private set; } // 同じ QR が 2 回来たとき、積まずに前の確認へ戻す

    readonly Label _status;
    readonly Label _confirm;
    readonly Button _link;
    readonly Button _move; // PC を替えて記録する（動かしたうえで置く）
    readonly Button _scan;
    readonly VerticalStackLayout _list;
    /// <summary>
    /// Used once by OnAppearing and cleared there, so when the page reappears after the scanner
    /// closes the preview does not run again.
    /// </summary>
    string? _pair; // 連れて来られた QR（画面が出たときに確かめる）
    /// <summary>
    /// Completed by CloseAsync; ShowAsync awaits it so callers resume only after the page closes,
    /// and TrySetResult ignores a second close.
    /// </summary>
    readonly TaskCompletionSource _closed = new();
    /// <summary>
    /// Pair from the last successful preview; null means nothing is ready, and DoLinkAsync then
    /// returns without a request.
    /// </summary>
    string? _preparedPair;

    public PcConnectPhonePage(string? pair)
    {
        Title = NorroRia.Localization.Str.Phone_SettingsTitle;
        _pair = pair;

        _status = new Label { FontSize = 14, LineBreakMode = LineBreakMode.WordWrap, AutomationId = "phone_pc_status" };
        _confirm = new Label { FontSize = 15, LineBreakMode = LineBreakMode.WordWrap, IsVisible = false, AutomationId = "phone_pc_confirm" };
        _link = new Button { Text = NorroRia.Localization.Str.Phone_Link, FontSize = 15, IsVisible = false, AutomationId = "phone_pc_link" };
        _move = new Button { Text = NorroRia.Localization.Str.Phone_MoveButton, FontSize = 15, IsVisible = false, AutomationId = "phone_pc_move" };
        _scan = new Button { Text = NorroRia.Localization.Str.Phone_Scan, FontSize = 16, AutomationId = "phone_pc_scan" };
        _list = new VerticalStackLayout { Spacing = 6, AutomationId = "phone_pc_list" };

        var close = new Button { Text = NorroRia.Localization.Str.Common_Close, FontSize = 14, AutomationId = "phone_pc_close" };
        close.Clicked += async (_, _) => await CloseAsync();
        _scan.Clicked += async (_, _) => await ScanAsync();
        _link.Clicked += async (_, _) => await DoLinkAsync();
        _move.Clicked += async (_, _) => await DoLinkAsync(move: true);

        Content = new ScrollView
        {
            Content = new VerticalStackLayout
            {
                Padding = new Thickness(18, 16),
                Spacing = 12,
                Children =
                {
                    new Label { Text = NorroRia.Localization.Str.Phone_SettingsTitle, FontSize = 20, FontAttributes = FontAttributes.Bold },
                    new Label { Text = NorroRia.Localization.Str.Phone_Intro, FontSize = 14, LineBreakMode = LineBreakMode.WordWrap },
                    _scan,
                    _confirm,
                    _link,
                    _move,
                    _status,
                    new Label { Text = NorroRia.Localization.Str.Phone_ListTitle, FontSize = 14, FontAttributes = FontAttributes.Bold, TextColor = Theme.Muted, Margin = new Thickness(0, 10, 0, 0) },
                    _list,
                    new Label { Text = NorroRia.Localization.Str.Pc_CardNote, FontSize = 12, TextColor = Theme.Muted, LineBreakMode = LineBreakMode.WordWrap },
                    close,
                },
            },
        };
    }

    /// <summary>この画面を開く（戻るまで待つ）。QR から来たときは pair を渡す。</summary>
    public static async Task ShowAsync(INavigation nav, string? pair)
    {
        var open = Current;
        if (open is not null)
        {
            // With a page already open, a new pair refreshes its confirmation; a null pair from a
            // manual open changes nothing, and this call returns at once without waiting for that
            // page to close.
            if (pair is not null) await open.PrepareAsync(pair);
            return; // いま出している確認へ戻るだけ。2 枚に積まない
        }
        var page = new PcConnectPhonePage(pair);
        Current = page;
        try
        {
            await nav.PushModalAsync(page);
            // Waits for the whole life of the pushed page; the finally clears Current even if the
            // push throws.
            await page._closed.Task;
        }
        finally { Current = null; }
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        if (_pair is { } p)
        {
            _pair = null;
            // The task is not awaited so appearing is not delayed; PrepareAsync loads the list
            // itself, so only the other branch calls LoadListAsync directly.
            _ = PrepareAsync(p);
        }
        else
        {
            _ = LoadListAsync();
        }
    }

    protected override bool OnBackButtonPressed()
    {
        // 戻るボタンや戻る操作でも、閉じるボタンと同じ道で閉じる
        _ = CloseAsync();
        return true;
    }

    internal async Task CloseAsync()
    {
        // A failed pop is logged but _closed is still completed, so ShowAsync never keeps waiting.
        try { await Navigation.PopModalAsync(); } catch (Exception ex) { NorroRia.Diagnostics.AppLog.Caught(ex, "PcConnectPhonePage.Close"); }
        _closed.TrySetResult();
    }

    void Say(string text, bool bad = false)
    {
        _status.Text = text;
        _status.TextColor = bad ? Theme.DangerText : Theme.Ink;
    }

    /// <summary>
    /// Maps a server code to a message; three codes share one text, and any unknown code is placed
    /// into the generic failure text.
    /// </summary>
    static string Why(string code) => code switch
    {
        "no_purchase" or "not_creator" or "no_account" => NorroRia.Localization.Str.Phone_NotCreator,
        "pair" => NorroRia.Localization.Str.Phone_PairGone,
        "offline" => NorroRia.Localization.Str.Pc_Offline,
        _ => NorroRia.Localization.Str.Pc_CardFailed(code),
    };

    /// <summary>
    /// Reads a timestamp as UTC when it has no offset and shows its local calendar day; text that
    /// does not parse is shown as is, and null becomes an empty string.
    /// </summary>
    static string Day(string? iso) => DateTimeOffset.TryParse(iso, System.Globalization.CultureInfo.InvariantCulture,
        System.Globalization.DateTimeStyles.AssumeUniversal, out var d) ? d.ToLocalTime().ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : iso ?? "";

    async Task ScanAsync()
    {
        var text = await QrScannerPage.ScanAsync(this);
        if (text is null) return; // キャンセル
        var pair = NorroRia.Billing.PhoneLink.ParseLink(text);
        // A QR that ParseLink rejects is only reported; any confirmation already on screen stays
        // as it was.
        if (pair is null) { Say(NorroRia.Localization.Str.Phone_BadQr, bad: true); Console.WriteLine("[PcLink] 読んだ QR は PC の QR でない"); return; }
        await PrepareAsync(pair);
    }

    internal async Task PrepareAsync(string pair)
    {
        // Hides every action first so nothing from an older preview can be pressed while the new
        // one is checked.
        _link.IsVisible = _move.IsVisible = _confirm.IsVisible = false;
        Say(NorroRia.Localization.Str.Phone_Checking);
        // 問い合わせて、置けるかを確かめる
        var (p, code) = await NorroRia.Billing.PhoneLink.PreviewAsync(pair);
        // If the preview fails, no button is shown, but the list is still refreshed.
        if (p is null) { Say(Why(code), bad: true); await LoadListAsync(); return; }
        _preparedPair = pair; // 表示に使ったのと同じ QR でつなぐ
        _confirm.IsVisible = true;
        // Cases are tried in order: already linked to this computer; computer held by another link
        // (move button, with that link's day); a counted move; a plain first link. In both counted
        // cases, MovesLeft of 0 keeps the button hidden and shows the next allowed day instead.
        if (p.Same) { _confirm.Text = NorroRia.Localization.Str.Phone_Confirm(p.OsName, p.Check); _link.IsVisible = true; Say(NorroRia.Localization.Str.Phone_SameNote); }
        else if (p.TakenLinked is { } now) { _confirm.Text = NorroRia.Localization.Str.Phone_Move(p.OsName, Day(now), p.MovesLeft, p.Check); if (p.MovesLeft > 0) { _move.IsVisible = true; Say(""); } else Say(NorroRia.Localization.Str.Phone_TooManyMoves(p.OsName, Day(p.NextMoveAt)), bad: true); }
        else if (p.MoveNeeded) { _confirm.Text = NorroRia.Localization.Str.Phone_ConfirmCounted(p.OsName, p.Check, p.MovesLeft); if (p.MovesLeft > 0) { _link.IsVisible = true; Say(""); } else Say(NorroRia.Localization.Str.Phone_TooManyMoves(p.OsName, Day(p.NextMoveAt)), bad: true); }
        else { _confirm.Text = NorroRia.Localization.Str.Phone_Confirm(p.OsName, p.Check); _link.IsVisible = true; Say(""); }
        await LoadListAsync(); // まだ空いている欄も、確認の間に取られていないか
    }

    async Task DoLinkAsync(bool move = false)
    {
        // Only the pair from the last successful preview is sent, never one from a newer scan that
        // failed its check.
        var pair = _preparedPair;
        if (pair is null) return;
        // Both buttons stay disabled during the request so a second tap cannot send a duplicate
        // link.
        _link.IsEnabled = _move.IsEnabled = false;
        // move is true only from the move button, which PrepareAsync shows only when the computer
        // is held by another link.
        var (ok, code, conflict, _) = await NorroRia.Billing.PhoneLink.LinkAsync(pair, move);
        _link.IsEnabled = _move.IsEnabled = true;
        if (ok)
        {
            _confirm.IsVisible = _link.IsVisible = _move.IsVisible = false;
            _preparedPair = null;
            Say(NorroRia.Localization.Str.Phone_Linked(conflict?.OsName ?? ""));
        }
        else if (code == "too_many_moves") { Say(NorroRia.Localization.Str.Phone_TooManyMoves(conflict?.OsName ?? "", Day(conflict?.NextMoveAt)), bad: true); }
        else if (code == "pc_taken") { await PrepareAsync(pair); } // 確認の間に他の PC に取られる → いま誰に置いているかを出し直してから、動かすか決めさせる
        else Say(Why(code), bad: true);
        await LoadListAsync();
    }

    /// <summary>
    /// Result of the last ListAsync call, null when it failed; read by automated checks.
    /// </summary>
    internal List<NorroRia.Billing.PhoneLink.LinkedPc>? LastList { get; private set; }

    async Task LoadListAsync()
    {
        var (list, code) = await NorroRia.Billing.PhoneLink.ListAsync();
        LastList = list;
        // Rows are rebuilt from scratch on every load, so the remove handlers of earlier rows are
        // discarded with them.
        _list.Children.Clear();
        // When the request fails, the reason replaces the rows.
        if (list is null) { _list.Children.Add(new Label { Text = Why(code), FontSize = 13, TextColor = Theme.Muted, LineBreakMode = LineBreakMode.WordWrap }); return; }
        foreach (var p in list)
        {
            var row = new Grid { ColumnDefinitions = { new(GridLength.Star), new(GridLength.Auto) }, ColumnSpacing = 8, Padding = new Thickness(12, 8) };
            row.Add(new Label { Text = p.Linked is null ? NorroRia.Localization.Str.Phone_ListNone(p.OsName) : NorroRia.Localization.Str.Phone_ListRow(p.OsName, Day(p.Linked)), FontSize = 14, LineBreakMode = LineBreakMode.WordWrap, VerticalOptions = LayoutOptions.Center });
            // Only computers with a link day get a remove button, and its AutomationId ends with
            // the Os value so checks can target one row.
            if (p.Linked is not null)
            {
                var rm = new Button { Text = NorroRia.Localization.Str.Phone_Remove, FontSize = 13, AutomationId = "phone_pc_remove_" + p.Os };
                // Copied into locals that the click handler below captures for this row.
                var os = p.Os; var name = p.OsName;
                rm.Clicked += async (_, _) =>
                {
                    // The button is never re-enabled because the reload that follows replaces it.
                    rm.IsEnabled = false;
                    var (ok, code) = await NorroRia.Billing.PhoneLink.UnlinkAsync(os);
                    Say(ok ? NorroRia.Localization.Str.Phone_Removed(name) : Why(code), bad: !ok);
                    await LoadListAsync();
                };
                row.Add(rm, 1, 0);
            }
            _list.Children.Add(new Border { Content = row, Padding = 0, BackgroundColor = Theme.Surface, Stroke = Theme.Line, StrokeThickness = 1, StrokeShape = new RoundRectangle { CornerRadius = 8 } });
        }
    }

    internal void PressForCheck(string automationId)
    {
        var b = automationId switch { "phone_pc_link" => _link, "phone_pc_move" => _move, _ => null };
        // Presses only a button that is visible and enabled, the same state a user could press;
        // otherwise it only logs.
        if (b is not null && b.IsVisible && b.IsEnabled) b.SendClicked();
        else Console.WriteLine($"[PcLink] 押せない：{automationId}（見えない・押せない）");
    }

    /// <summary>
    /// Any id other than these three returns false.
    /// </summary>
    internal bool Visible(string automationId) => automationId switch { "phone_pc_link" => _link.IsVisible, "phone_pc_move" => _move.IsVisible, "phone_pc_confirm" => _confirm.IsVisible, _ => false };
    internal string StatusText => _status.Text ?? "";
    internal string ConfirmText => _confirm.Text ?? "";

    /// <summary>はずす（検問専用）。はずしたあと一覧を出し直す。</summary>
    internal Task RemoveForCheckAsync(string os) => NorroRia.Billing.PhoneLink.UnlinkAsync(os).ContinueWith(_ => MainThread.InvokeOnMainThreadAsync(LoadListAsync)).Unwrap();
}
