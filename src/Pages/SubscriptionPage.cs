/*
 * Shows the user's subscription and, where this build sells one, the creator plans to buy. The
 * page reads everything through StoreShop: the current status (cached in LastStatus), the offers,
 * and the purchase, restore and account calls. Nothing here grants a plan; a purchase only counts
 * once the store reports it and StoreShop re-reads the status. Where the store is off
 * (StoreShop.Available false), OpenAsync says so in one line instead of opening the page, and the
 * page itself shows the plan and the comparison without any buy button. Summary and AccountRow are
 * shared with the settings page's subscription card.
 */
using NorroRia.Billing;
using NorroRia.Localization;
using NorroRia.Ui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Shapes = Microsoft.Maui.Controls.Shapes;

namespace NorroRia.Pages;

/// <summary>購読の頁。今の購読・比べる表・クリエイターの商品・復元と管理。</summary>
public sealed class SubscriptionPage : ContentPage
{
    static void Log(string m) => Console.WriteLine("[Sub] " + m);

    /// <summary>
    /// Cleared and refilled by every ShowCurrent call: a bold summary line, then one muted detail
    /// line for each subscription that has one.
    /// </summary>
    readonly VerticalStackLayout _current = new() { Spacing = 2 };
    /// <summary>
    /// LoadAsync clears and refills this list on each successful store read. The constructor adds
    /// it to the page only when the store is available.
    /// </summary>
    readonly VerticalStackLayout _offers = new() { Spacing = 8, AutomationId = "sub_offers" };
    /// <summary>
    /// ShowCurrent sets its Content to the account card, or to null so the box disappears.
    /// </summary>
    readonly ContentView _account = new();
    /// <summary>
    /// Stays hidden until ShowStatus gets non-empty text. The constructor adds it to the page only
    /// in the store section.
    /// </summary>
    readonly Label _status = new() { FontSize = 13, TextColor = Theme.Muted, LineBreakMode = LineBreakMode.WordWrap, IsVisible = false, AutomationId = "sub_status" };
    /// <summary>買う・復元の途中は他のボタンを受け付けない。</summary>
    bool _busy;

    /// <summary>
    /// Builds the whole layout once. The store section depends on StoreShop.Available as read here,
    /// so a later change does not add or remove buy controls.
    /// </summary>
    public SubscriptionPage()
    {
        Title = Str.Sub_Title;
        var stack = new VerticalStackLayout { Padding = new Thickness(FormTheme.PageMargin, 12), Spacing = FormTheme.StackSpacing };

        stack.Add(Head(Str.Sub_CurrentHead));
        stack.Add(Card(_current, "sub_current"));
        stack.Add(_account);

        stack.Add(Head(Str.Sub_CompareHead));
        stack.Add(Card(CompareTable(), "sub_compare"));

        if (StoreShop.Available)
        {
            stack.Add(Head(Str.Sub_CreatorHead));
            stack.Add(new Label { Text = Str.Sub_YearlyNote, FontSize = 12, TextColor = Theme.Muted, LineBreakMode = LineBreakMode.WordWrap });
            stack.Add(_offers);
            stack.Add(_status);

            var restore = new Button { Text = Str.Sub_Restore, FontSize = 14, MinimumHeightRequest = 44, AutomationId = "sub_restore" };
            // Restore and reload both go through the _busy guard, so a tap while a purchase,
            // restore or load is running does nothing.
            restore.Clicked += async (_, _) => await RestoreAsync();
            var reload = new Button { Text = Str.Sub_Reload, FontSize = 14, MinimumHeightRequest = 44, AutomationId = "sub_reload" };
            reload.Clicked += async (_, _) => await LoadAsync();
            var row = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) }, ColumnSpacing = 8 };
            row.Add(restore, 0, 0);
            row.Add(reload, 1, 0);
            stack.Add(row);

            // Any store that is not Google is named App Store in the auto-renew note.
            stack.Add(SettingsPage.LinkRow(Str.Sub_Manage, Str.Sub_AutoRenewNote(StoreShop.IsGoogle ? "Google Play" : "App Store"), "sub_manage", StoreShop.ManageUrl));
            stack.Add(SettingsPage.LinkRow(Str.Sub_Terms, StoreShop.TermsUrl.Host, "sub_terms", StoreShop.TermsUrl));
            // The privacy row is added only when SiteUrl returns a non-null address.
            if (SettingsPage.SiteUrl("privacy") is { } privacy)
                stack.Add(SettingsPage.LinkRow(Str.Sub_Privacy, privacy.Host, "sub_privacy", privacy));
        }
        else
        {
            // 売らない版：買う場所は出さず、錠と同じ一行の案内だけ
            stack.Add(new Label { Text = Str.Tier_LockPc, FontSize = 13, TextColor = Theme.Muted, LineBreakMode = LineBreakMode.WordWrap, AutomationId = "sub_not_here" });
        }

        Content = new ScrollView { Content = stack, AutomationId = "sub_scroll" };
        // Draws from the cached status first, so the page has content before the first load. A
        // null cache makes Summary show the loading text.
        ShowCurrent(StoreShop.LastStatus);
        // 店の知らせは頁が出ている間だけ受ける
        Appearing += async (_, _) =>
        {
            // Subscribes on every Appearing and unsubscribes on Disappearing, so the handler is
            // attached once per visible period. Changes raised while the page is hidden are picked
            // up by the LoadAsync that runs here.
            StoreShop.Changed += OnShopChanged;
            await LoadAsync();
        };
        Disappearing += (_, _) => StoreShop.Changed -= OnShopChanged;
    }

    /// <summary>購読の頁を開く。売らない版では開かずに一行で言う。</summary>
    public static async Task OpenAsync()
    {
        // Without a store nothing is pushed. The alert shows only if Shell has a current page;
        // otherwise the call just logs and returns.
        if (!StoreShop.Available)
        {
            Log("この版では購読を扱わない");
            if (Shell.Current?.CurrentPage is { } page)
                await Dialogs.AlertAsync(page, Str.Sub_Title, Str.Tier_LockPc, Str.Common_Close);
            return;
        }
        await AppChrome.GoAsync("subscription");
    }

    /// <summary>今の購読の一行（設定の箱の説明）。まだ読んでいなければ「読んでいる」。</summary>
    public static string Summary()
    {
        // Checks run in order: no cached status, no subscription, storage only, then creator with
        // optional storage. For example, Creator with 3 slots plus a storage plan gives the
        // creator plan name, "・", and the storage label.
        var st = StoreShop.LastStatus;
        // 売らない版では店に購読が無い
        if (st == null) return StoreShop.Available ? Str.Sub_Loading : Str.Sub_PlanFree;
        if (st.Creator == null && st.Storage == null) return Str.Sub_PlanFree;
        if (st.StorageOnly) return Str.Sub_StorageOnly + "・" + Str.Sub_PlanStorage(st.Storage!.Item.StorageGb);
        // Reaching this line with a null Creator would throw. The code relies on StorageOnly being
        // true whenever Creator is null and Storage is not.
        var text = PlanName(st.Creator!.Item);
        if (st.Storage != null) text += "・" + Str.Sub_PlanStorage(st.Storage.Item.StorageGb);
        return text;
    }

    /// <summary>購読の番号の行。写すと <paramref name="copied"/> を呼ぶ。</summary>
    public static View AccountRow(string account, Action copied)
    {
        var stack = new VerticalStackLayout { Spacing = 4 };
        stack.Add(new Label { Text = Str.Sub_Account, FontSize = 13, TextColor = Theme.Muted });
        var grid = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }, ColumnSpacing = 8 };
        // Uses a monospaced font and character wrapping so a long account id can break at any
        // character.
        grid.Add(new Label { Text = account, FontSize = 14, FontFamily = "Menlo", LineBreakMode = LineBreakMode.CharacterWrap, VerticalOptions = LayoutOptions.Center, AutomationId = "sub_account" }, 0, 0);
        var copy = new Button { Text = Str.Sub_Copy, FontSize = 13, MinimumHeightRequest = 44, AutomationId = "sub_account_copy" };
        // On success the button keeps the copied text until the row is rebuilt. A clipboard
        // failure is only logged, and the callback is not called.
        copy.Clicked += async (_, _) =>
        {
            try
            {
                await Clipboard.Default.SetTextAsync(account);
                copy.Text = Str.Sub_Copied;
                copied();
            }
            catch (Exception ex) { Log("番号を写せない：" + ex.Message); }
        };
        grid.Add(copy, 1, 0);
        stack.Add(grid);
        stack.Add(new Label { Text = Str.Sub_AccountNote + "（" + (StoreShop.IsGoogle ? Str.Sub_GoogleAccount : Str.Sub_AppleId) + "）", FontSize = 12, TextColor = Theme.Muted, LineBreakMode = LineBreakMode.WordWrap });
        return stack;
    }

    /// <summary>
    /// An empty Period adds no suffix. Any non-empty value other than "yearly" reads as monthly.
    /// Example: Slots 3 with "yearly" gives the creator name for 3 slots followed by the yearly
    /// label in full-width parentheses.
    /// </summary>
    static string PlanName(StoreProducts.Item item) =>
        Str.Sub_PlanCreator(Str.Sub_SlotsName(item.Slots))
        + (item.Period.Length == 0 ? "" : "（" + (item.Period == "yearly" ? Str.Sub_Yearly : Str.Sub_Monthly) + "）");

    /// <summary>
    /// Changed may be raised off the UI thread, so the redraw is posted to the main thread. It
    /// reads LastStatus when it runs, not when the event fired.
    /// </summary>
    void OnShopChanged() => MainThread.BeginInvokeOnMainThread(() => ShowCurrent(StoreShop.LastStatus));

    /// <summary>状態を読み直し、商品を並べ直す。</summary>
    async Task LoadAsync()
    {
        // A load requested while another call holds _busy is dropped, not queued.
        if (_busy) return;
        // 売らない版は店に問い合わせない
        if (!StoreShop.Available)
        {
            ShowCurrent(StoreShop.LastStatus);
            return;
        }
        _busy = true;
        try
        {
            var st = await StoreShop.StatusAsync();
            // On an error the page keeps showing the cached status and adds the message, then
            // still goes on to read the offers.
            ShowCurrent(st.Error == null ? st : StoreShop.LastStatus);
            if (st.Error != null) ShowStatus(Str.Sub_LoadFailed(st.Error));
            // A placeholder label stays up while OffersAsync runs, and it is cleared before the
            // result is drawn.
            _offers.Clear();
            _offers.Add(new Label { Text = Str.Sub_Loading, FontSize = 13, TextColor = Theme.Muted });
            var (offers, why) = await StoreShop.OffersAsync();
            _offers.Clear();
            // With no offers the failure reason is shown and the method returns early. The account
            // fetch below is skipped, and finally still clears _busy.
            if (offers == null)
            {
                _offers.Add(new Label { Text = Str.Sub_LoadFailed(why), FontSize = 13, TextColor = Theme.DangerText, LineBreakMode = LineBreakMode.WordWrap });
                return;
            }
            // Each offer button is labelled by comparing it with the cached status as it stands
            // after the status read above.
            var cur = StoreShop.LastStatus;
            // 置き場の商品は売っていない間は並べない
            foreach (var o in offers.Where(o => o.Item.Kind == StoreProducts.Kind.Creator || StoreProducts.StorageOnSale))
                _offers.Add(OfferCard(o, cur));
            // The account fetch is not awaited, and this method does not redraw the account box.
            // The box appears only when ShowCurrent runs again.
            if (StoreShop.KnownAccount == null) _ = StoreShop.AccountAsync();
        }
        finally { _busy = false; }
    }

    void ShowCurrent(StoreShop.Status? st)
    {
        _current.Clear();
        // The headline comes from Summary, which reads StoreShop.LastStatus. The detail lines and
        // the account box use st.
        _current.Add(new Label { Text = Summary(), FontSize = 16, FontAttributes = FontAttributes.Bold, LineBreakMode = LineBreakMode.WordWrap, AutomationId = "sub_current_plan" });
        foreach (var s in new[] { st?.Creator, st?.Storage })
            if (s != null && DetailOf(s) is { } line)
                _current.Add(new Label { Text = line, FontSize = 13, TextColor = Theme.Muted, LineBreakMode = LineBreakMode.WordWrap });
        var account = StoreShop.KnownAccount;
        // The account card appears only when an account is known and st holds at least one
        // subscription; otherwise the box is emptied.
        _account.Content = account != null && st != null && (st.Creator != null || st.Storage != null)
            ? Card(AccountRow(account, () => ShowStatus(Str.Sub_Copied)), "sub_account_box")
            : null;
    }

    /// <summary>試用・更新・終わりと、予約した次の商品の一行。</summary>
    static string? DetailOf(StoreShop.Sub s)
    {
        var inv = System.Globalization.CultureInfo.CurrentCulture;
        // Formats the expiry as a short date in the current culture, after converting it to local
        // time.
        string? date = s.Expires?.ToLocalTime().ToString("d", inv);
        // Checks run in order: trial with a date, then auto-renew off (with or without a date),
        // then renews on a date. A trial with no expiry falls through to the later cases, and a
        // renewing plan with no date gives no line.
        string? line = s.Trial && date != null ? Str.Sub_TrialUntilNoPrice(date)
            : s.AutoRenew == false ? (date != null ? Str.Sub_EndsOn(date) : Str.Sub_EndsNoDate)
            : date != null ? Str.Sub_RenewsOn(date) : null;
        // When the reserved next product is known, a next-renewal line is added under any existing
        // line, joined by a newline.
        if (StoreProducts.Find(s.Next) is { } next)
            line = (line == null ? "" : line + "\n") + Str.Sub_NextRenewal + " " + (next.Kind == StoreProducts.Kind.Creator ? PlanName(next) : Str.Sub_PlanStorage(next.StorageGb));
        return line;
    }

    /// <summary>商品ひとつの箱。ボタンの言葉は今の購読との比べで決める。</summary>
    View OfferCard(StoreShop.Offer o, StoreShop.Status? st)
    {
        // Each offer is compared only with the current subscription of its own kind. Creator
        // offers are measured in slots and storage offers in GB, against cur.Value.
        var cur = o.Item.Kind == StoreProducts.Kind.Creator ? st?.Creator : st?.Storage;
        var value = o.Item.Kind == StoreProducts.Kind.Creator ? o.Item.Slots : o.Item.StorageGb;
        var price = o.Yearly ? Str.Sub_PerYear(o.DisplayPrice) : Str.Sub_PerMonth(o.DisplayPrice);
        bool enabled = true;
        string text;
        // Checks run in order: same id (disabled), already reserved as next (disabled), larger
        // value, smaller value, then same value on another period. Example: current 3 slots
        // monthly and offer 3 slots yearly gives the switch-to-yearly text. Only with no current
        // subscription does trial or plain buy text apply, and exactly 7 trial days gets the week
        // wording.
        if (cur?.Id == o.Id) { text = Str.Sub_Current; enabled = false; }
        else if (cur?.Next == o.Id) { text = Str.Sub_Reserved; enabled = false; }
        else if (cur != null && value > cur.Value) text = Str.Sub_Upgrade;
        else if (cur != null && value < cur.Value) text = Str.Sub_Downgrade;
        else if (cur != null) text = o.Yearly ? Str.Sub_SwitchYearly : Str.Sub_SwitchMonthly;
        else if (o.TrialDays == 7) text = Str.Sub_BuyTrialWeek;
        else if (o.TrialDays > 0) text = Str.Sub_BuyTrial(o.DisplayPrice);
        else text = Str.Sub_Buy;

        var stack = new VerticalStackLayout { Spacing = 4 };
        stack.Add(new Label { Text = o.Item.Kind == StoreProducts.Kind.Creator ? PlanName(o.Item) : Str.Sub_PlanStorage(o.Item.StorageGb), FontSize = 15, FontAttributes = FontAttributes.Bold, LineBreakMode = LineBreakMode.WordWrap });
        stack.Add(new Label { Text = price, FontSize = 14 });
        // The trial note is shown only when there is no current subscription of this kind,
        // matching the trial wording on the button.
        if (cur == null && o.TrialDays > 0)
            stack.Add(new Label { Text = Str.Sub_TrialNote(o.DisplayPrice), FontSize = 12, TextColor = Theme.Muted, LineBreakMode = LineBreakMode.WordWrap });
        var buy = new Button { Text = text, FontSize = 14, MinimumHeightRequest = 44, IsEnabled = enabled, AutomationId = "sub_buy_" + o.Id };
        // The accent style is applied only to enabled buttons, and only if the app resources hold
        // a Style under "AccentButton".
        if (enabled && Application.Current?.Resources.TryGetValue("AccentButton", out var style) == true && style is Style s)
            buy.Style = s;
        buy.Clicked += async (_, _) => await BuyAsync(o.Id);
        stack.Add(buy);
        return Card(stack, "sub_offer_" + o.Id);
    }

    async Task BuyAsync(string id)
    {
        if (_busy) return;
        _busy = true;
        ShowStatus(Str.Sub_Buying);
        string result;
        try
        {
            // 買えたかどうかはストアの返事だけで決まる。この頁は段を上げない
            var (status, why) = await StoreShop.PurchaseAsync(id);
            // "success" is reported as done-next when the bought id is now the Next of either
            // cached subscription, meaning it is queued rather than active. Any unrecognised
            // status fails with the store's reason, or with the status itself when the reason is
            // empty.
            result = status switch
            {
                "success" => StoreShop.LastStatus?.Creator?.Next == id || StoreShop.LastStatus?.Storage?.Next == id ? Str.Sub_DoneNext : Str.Sub_Done,
                "pending" => Str.Sub_Pending,
                "cancelled" or "userCancelled" => Str.Sub_Cancelled,
                _ => Str.Sub_Failed(why.Length > 0 ? why : status),
            };
        }
        catch (Exception ex)
        {
            result = Str.Sub_Failed(ex.Message);
        }
        finally { _busy = false; }
        Log($"買う {id}：{result}");
        ShowStatus(result);
        await LoadAsync();
    }

    async Task RestoreAsync()
    {
        if (_busy) return;
        _busy = true;
        try
        {
            var st = await StoreShop.RestoreAsync();
            // A store error and a thrown exception both end with the load-failed wording, and
            // either way the page reloads afterwards.
            ShowStatus(st.Error == null ? Str.Sub_Restored : Str.Sub_LoadFailed(st.Error));
        }
        catch (Exception ex) { ShowStatus(Str.Sub_LoadFailed(ex.Message)); }
        finally { _busy = false; }
        await LoadAsync();
    }

    void ShowStatus(string text)
    {
        _status.Text = text;
        // Passing an empty string hides the label.
        _status.IsVisible = text.Length > 0;
    }

    /// <summary>無償とクリエイターで何が違うか。段の表（FeatureTiers）から引く。</summary>
    static View CompareTable()
    {
        // The feature name takes the free width, and the two tier columns size to their text.
        var grid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 12,
            RowSpacing = 6,
        };
        // Shows yes only when FeatureTiers requires the Free tier for the feature; any other tier
        // shows no. These rows follow the tier table, while the other rows are fixed strings.
        string Free(Feature f) => FeatureTiers.Required(f) == Tier.Free ? Str.Sub_Yes : Str.Sub_No;
        var rows = new (string Name, string Free, string Creator)[]
        {
            (Str.Sub_RowExport, Str.Sub_RowExportFree, Str.Sub_RowExportCreator),
            (Str.Sub_RowDressup, Free(Feature.Dressup), Str.Sub_Yes),
            (Str.Sub_RowSet, Free(Feature.SetAndEdit), Str.Sub_Yes),
            (Str.Sub_RowFace, Str.Sub_RowFaceFree, Str.Sub_Yes),
            (Str.Sub_RowSong, Free(Feature.BringSong), Str.Sub_Yes),
            (Str.Sub_RowLive, Free(Feature.Live), Str.Sub_Yes),
            (Str.Sub_RowPres, Str.Sub_RowPresFree, Str.Sub_RowPresCreator),
        };
        // Row 0 is the header, with column 0 left empty. The data rows below are shifted down by
        // one to make room for it.
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        grid.Add(new Label { Text = Str.Sub_ColFree, FontSize = 12, FontAttributes = FontAttributes.Bold, TextColor = Theme.Muted }, 1, 0);
        grid.Add(new Label { Text = Str.Sub_ColCreator, FontSize = 12, FontAttributes = FontAttributes.Bold, TextColor = Theme.Accent }, 2, 0);
        for (int i = 0; i < rows.Length; i++)
        {
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            grid.Add(new Label { Text = rows[i].Name, FontSize = 13, LineBreakMode = LineBreakMode.WordWrap }, 0, i + 1);
            grid.Add(new Label { Text = rows[i].Free, FontSize = 13, TextColor = Theme.Muted, LineBreakMode = LineBreakMode.WordWrap }, 1, i + 1);
            grid.Add(new Label { Text = rows[i].Creator, FontSize = 13, LineBreakMode = LineBreakMode.WordWrap }, 2, i + 1);
        }
        return grid;
    }

    static Label Head(string text) =>
        new() { Text = text, FontSize = 14, FontAttributes = FontAttributes.Bold, TextColor = Theme.Muted, Margin = new Thickness(4, 8, 4, 0) };

    /// <summary>
    /// Shared frame used for the current plan, the comparison table, the account box and each
    /// offer. The automation id is set on the frame, not on its content.
    /// </summary>
    static Border Card(View content, string automationId) => new()
    {
        Content = content,
        Padding = new Thickness(14, 10),
        BackgroundColor = Theme.Surface,
        Stroke = Theme.Line,
        StrokeThickness = 1,
        StrokeShape = new Shapes.RoundRectangle { CornerRadius = 10 },
        AutomationId = automationId,
    };
}
