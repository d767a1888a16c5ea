/*
 * Builds the settings row and the popup card that link a desktop computer through PcLink. The row
 * shows the link state and repaints on PcLink.Changed, and tapping it calls ShowAsync. ShowAsync
 * either shows the linked state at once or starts pairing: PcLink.StartAsync returns a link and
 * check code, which are shown as a QR image, and PcLink.WaitAsync then reports linked, expired or
 * failed. Retry and unlink buttons switch the same card between these states. Open, ShownLink and
 * ShownCheck are static state shared with outside checks, only one card is open at a time, and all
 * three are cleared when the popup ends.
 */
using NorroRia.Billing;
using NorroRia.Diagnostics;
using NorroRia.Localization;
using NorroRia.Storage;
using CommunityToolkit.Maui;
using CommunityToolkit.Maui.Extensions;
using CommunityToolkit.Maui.Views;
using QRCoder;

namespace NorroRia.Ui;

/// <summary>
/// パソコンの席と、席の板。
///
/// 席の板は CommunityToolkit の Popup に出す。
/// 板は QR と《確かめの字》を出し、パソコン側が受け取って繋がれば繋がった形に切り替わる。
/// </summary>
public static class PcConnectCard
{
    /// <summary>いま出ている板（確かめのとき外から畳むための印）</summary>
    internal static Popup? Open { get; private set; }

    /// <summary>いま QR が出ている先の届き先（QR を出した所だけが動く）</summary>
    internal static string? ShownLink { get; private set; }

    /// <summary>いま QR が出ている先の《確かめの字》（開けば立て直すので古いことはない）</summary>
    internal static string? ShownCheck { get; private set; }

    /// <summary>期限の日付を手元の時刻で yyyy-MM-dd にする</summary>
    private static string Day(DateTimeOffset t) =>
        t.ToLocalTime().ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>席には、繋がっていれば繋がっている期限の日付を（別の画面を作り足さず、文だけひらく）</summary>
    public static View SettingsRow(Func<Page?> page)
    {
        var title = new Label { Text = Str.Pc_SettingsTitle, FontSize = 16, LineBreakMode = LineBreakMode.WordWrap };
        var note = new Label { FontSize = 12, TextColor = Theme.Muted, LineBreakMode = LineBreakMode.WordWrap };
        note.AutomationId = "settings_pc_connect_note";

        void Repaint()
        {
            // An active link wins and shows its expiry date; otherwise a recorded lost reason is
            // shown; otherwise the default note.
            var t = PcLink.Active;
            // 繋がりが切れたときは、その訳を出して消えっぱなしにしない
            note.Text = t != null ? Str.Pc_SettingsLinked(Day(t.Expires))
                : PcLink.LostReason != null ? Str.Pc_LostToast(PcLink.LostReason) : Str.Pc_SettingsNote;
        }
        Repaint();
        // Repaint sets a Label's text, so it is dispatched to the main thread whichever thread
        // raises Changed.
        PcLink.Changed += () => MainThread.BeginInvokeOnMainThread(Repaint);

        var grid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 8, Padding = new Thickness(14, 10), MinimumHeightRequest = 48,
        };
        // The text stack and the icon are input-transparent, so taps fall through to the
        // transparent button laid over both columns.
        grid.Add(new VerticalStackLayout { Spacing = 2, InputTransparent = true, Children = { title, note } }, 0, 0);
        grid.Add(new Label
        {
            Text = "\uF2B1",
            FontFamily = "FluentUI", FontSize = 20, TextColor = Theme.Muted,
            VerticalOptions = LayoutOptions.Center, InputTransparent = true,
        }, 1, 0);
        // An empty, transparent Button over the whole row is the tap target and carries the
        // automation id and the screen-reader description.
        var hit = new Button
        {
            BackgroundColor = Colors.Transparent, Text = "", BorderWidth = 0, Padding = 0, CornerRadius = 0,
            MinimumHeightRequest = 48,
        };
        hit.AutomationId = "settings_pc_connect";
        SemanticProperties.SetDescription(hit, Str.Pc_SettingsTitle);
        // The page is looked up at tap time, and a null page makes the tap do nothing.
        hit.Clicked += async (_, _) => { var pg = page(); if (pg != null) await ShowAsync(pg); };
        grid.Add(hit, 0, 0);
        Grid.SetColumnSpan(hit, 2);
        return new Border
        {
            Content = grid, Padding = 0, BackgroundColor = Theme.Surface,
            Stroke = Theme.Line, StrokeThickness = 1,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 },
        };
    }

    public static async Task ShowAsync(Page page)
    {
        // Open is set before the popup is shown and cleared only in the finally, so a second tap
        // while the card is up also returns here.
        if (Open != null) { return; }   // 開いている板があれば重ねない

        var popup = new Popup { Padding = 16, HorizontalOptions = LayoutOptions.Center, VerticalOptions = LayoutOptions.Center };
        // Page width minus 32, clamped to 300–460: a 400-wide page gives 368, a 1000-wide page
        // gives 460, and a 250-wide page gives 300.
        var width = Math.Min(Math.Max(page.Width - 32, 300), 460);

        // Cancelled by Close and again in the finally; the checks after each await then keep late
        // results from touching a closed card.
        var cts = new CancellationTokenSource();

        var card = new VerticalStackLayout
        {
            WidthRequest = width, Spacing = 10, AutomationId = "pc_connect_card",
        };
        var status = new Label { FontSize = 14, LineBreakMode = LineBreakMode.WordWrap };
        status.AutomationId = "pc_connect_status";
        var qr = new Image { WidthRequest = 220, HeightRequest = 220, HorizontalOptions = LayoutOptions.Center, IsVisible = false };
        qr.AutomationId = "pc_connect_qr";
        var check = new Label { FontSize = 22, FontAttributes = FontAttributes.Bold, HorizontalOptions = LayoutOptions.Center, IsVisible = false };
        check.AutomationId = "pc_connect_check";
        var steps = new Label { Text = Str.Pc_CardSteps, FontSize = 13, LineBreakMode = LineBreakMode.WordWrap };
        // 失敗や期限切れのあと、板を閉じずにもう一度繋ぎを始める
        var retry = new Button { Text = Str.Pc_CardRetry, FontSize = 14, IsVisible = false };
        retry.AutomationId = "pc_connect_retry";
        // 繋がっているときだけ出す
        var unlink = new Button { Text = Str.Pc_Unlink, FontSize = 14, IsVisible = false };
        unlink.AutomationId = "pc_connect_unlink";

        async Task StartAsync()
        {
            // 始めるあいだは、やり直しも解くことも出さない
            retry.IsVisible = false;
            unlink.IsVisible = false;
            steps.IsVisible = true;
            status.TextColor = Theme.Ink;
            status.Text = Str.Pc_CardPreparing;
            var (pair, why) = await PcLink.StartAsync(cts.Token);
            // Once cancelled the card may be gone, so nothing more is updated.
            if (cts.IsCancellationRequested) { return; }
            if (pair == null)
            {
                status.TextColor = Theme.DangerText;
                // 届くのに読めなかった表示とは分けて言いわける
                status.Text = why.Error != null ? Str.Pc_Offline : Str.Pc_CardFailed($"{why.Status} {why.Code}");
                retry.IsVisible = true;
                return;
            }
            // ShownLink is set only after the QR is in place, and the progress callback below
            // writes status only while ShownLink still equals this pair's link.
            qr.Source = QrCodeService.GenerateImageSource(pair.Link, 8);
            check.Text = Str.Pc_CardCheck(pair.Check);
            qr.IsVisible = check.IsVisible = true;
            ShownLink = pair.Link;
            ShownCheck = pair.Check;
            Console.WriteLine($"[PcLink] QR を出した：{pair.Link}・確かめの字 {pair.Check}・{pair.Expires:HH:mm:ss}Z まで");
            var (state, t, badWhy) = await PcLink.WaitAsync(pair, left => MainThread.BeginInvokeOnMainThread(() =>
            {
                // Remaining seconds are rounded up to minutes: 61 gives 2, 60 gives 1, and 0 gives
                // 0.
                if (ShownLink == pair.Link) { status.Text = Str.Pc_CardWaiting((left + 59) / 60); }
            }), cts.Token);
            if (cts.IsCancellationRequested) { return; }
            // The outcome is applied on the main thread, the same way the progress callback is.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                switch (state)
                {
                case PcLink.PollState.Linked:
                    Done(t!, true);
                    break;
                case PcLink.PollState.Expired:
                    qr.IsVisible = check.IsVisible = false;
                    ShownLink = null;
                    status.TextColor = Theme.Ink;
                    status.Text = Str.Pc_CardExpired;
                    retry.IsVisible = true;
                    break;
                default:
                    qr.IsVisible = check.IsVisible = false;
                    ShownLink = null;
                    status.TextColor = Theme.DangerText;
                    // The failure reason "offline" gets the offline text; any other reason is
                    // shown inside the generic failure message.
                    status.Text = badWhy == "offline" ? Str.Pc_Offline : Str.Pc_CardFailed(badWhy);
                    retry.IsVisible = true;
                    break;
                }
            });
        }

        // 繋がった形に板を切り替える（新しく繋いだときと、もとから繋がっていたときで文を分ける）
        void Done(TierTicket.Ticket t, bool justNow)
        {
            steps.IsVisible = retry.IsVisible = false;
            qr.IsVisible = check.IsVisible = false;
            ShownCheck = null;
            ShownLink = null;
            unlink.IsVisible = true;
            status.TextColor = Theme.Ink;
            // justNow picks the freshly-linked text; an existing link reuses the settings row's
            // wording.
            status.Text = justNow ? Str.Pc_CardLinked(Day(t.Expires)) : Str.Pc_SettingsLinked(Day(t.Expires));
        }

        // 繋ぎを始める・板を閉じて止まったときは黙って終える
        async Task Pair()
        {
            // Only a cancellation while this card's token is cancelled is swallowed; any other
            // exception, including an unrelated cancellation, goes to AppLog.Caught.
            try
            {
                await StartAsync();
            }
            catch (OperationCanceledException) when (cts.IsCancellationRequested)
            {
                Console.WriteLine("[PcLink] 板を閉じたので問い合わせを止めた");
            }
            catch (Exception ex) { AppLog.Caught(ex, $"{nameof(PcConnectCard)}.Pair"); }
        }

        var note = new Label { Text = Str.Pc_CardNote, FontSize = 12, TextColor = Theme.Muted, LineBreakMode = LineBreakMode.WordWrap };
        var close = new Button { Text = Str.Common_Close, FontSize = 14 };
        close.AutomationId = "pc_connect_close";

        card.Add(new Label { Text = Str.Pc_CardTitle, FontSize = 17, FontAttributes = FontAttributes.Bold });
        card.Add(steps);
        card.Add(qr);
        card.Add(check);
        card.Add(status);
        card.Add(note);
        card.Add(retry);
        card.Add(unlink);
        card.Add(close);

        popup.Content = card;
        // Retry runs the whole pairing again on the same token and replaces the QR and status in
        // place.
        retry.Clicked += async (_, _) => await Pair();
        unlink.Clicked += async (_, _) =>
        {
            // Disabled during the request so repeated taps cannot send overlapping unlink calls;
            // it is re-enabled whatever the outcome.
            unlink.IsEnabled = false;
            var (ok, why) = await PcLink.UnlinkAsync();
            unlink.IsEnabled = true;
            if (!ok)
            {
                status.TextColor = Theme.DangerText;
                status.Text = why == "offline" ? Str.Pc_Offline : Str.Pc_CardFailed(why);
                return;
            }
            // 別の板を畳んで開け直すまでせず、目の前の板が席に戻る
            unlink.IsVisible = false;
            status.TextColor = Theme.Ink;
            status.Text = Str.Pc_Unlinked;
            retry.IsVisible = true;
            // After unlinking, the retry button is relabelled as a start button and reuses Pair to
            // begin a new link on the same card.
            retry.Text = Str.Pc_CardStart;
        };
        // Cancelling before closing stops in-flight polling before the popup goes away.
        close.Clicked += async (_, _) => { cts.Cancel(); await PopupClose.SafeAsync(popup); };

        // Set before showing, so the guard at the top and CloseForCheckAsync see this popup for
        // the whole time ShowPopupAsync is awaited.
        Open = popup;
        // Pair is not awaited, so pairing runs while the popup is displayed, and its exceptions
        // are caught inside Pair.
        if (PcLink.Active is { } active) { Done(active, justNow: false); }
        else { _ = Pair(); }

        try
        {
            // Tapping outside cannot dismiss the card; once the popup ends, however it ends, the
            // finally resets the shared state.
            await page.ShowPopupAsync(popup, new PopupOptions { CanBeDismissedByTappingOutsideOfPopup = false }, CancellationToken.None);
        }
        catch (Exception ex)
        {
            AppLog.Caught(ex, nameof(PcConnectCard));
        }
        finally
        {
            // Runs on every exit, so a close from outside still cancels pairing and leaves Open,
            // ShownCheck and ShownLink null for the next ShowAsync.
            cts.Cancel();
            Open = null;
            ShownCheck = null;
            ShownLink = null;
        }
    }

    /// <summary>確かめのとき、席の板を外から畳む</summary>
    internal static async Task CloseForCheckAsync()
    {
        // Does nothing when no card is open.
        if (Open != null) { await PopupClose.SafeAsync(Open); }
    }
}
