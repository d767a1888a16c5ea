/*
 * Builds the whole settings screen once, in the constructor, as a scrolling vertical stack of
 * bordered cards whose add order is their on-screen order. Optional rows appear only when a
 * billing flag, crash-upload flag or built Uri allows them. Tappable rows come from two builders:
 * InnerRow runs an in-app Func<Task>, while OutRow runs an outside launch returning
 * Func<Task<bool>> and swaps its note for a failure text on false. Two cards stay live after
 * building: the subscription card redraws through a local Refresh hooked to store events, and the
 * crash switch recounts pending files after each toggle.
 */
using NorroRia.Diagnostics;
using NorroRia.Localization;
using NorroRia.Ui;
using Shapes = Microsoft.Maui.Controls.Shapes;

namespace NorroRia.Pages;

public sealed class SettingsPage : ContentPage
{
    /// <summary>
    /// Reads DevUi.Visible on every access rather than caching it, so it always reports that
    /// property's current value.
    /// </summary>
    public static bool DevMenu => DevUi.Visible;

    /// <summary>
    /// Each entry pairs a route string with the label shown for it; the labels are fixed text
    /// rather than Str lookups, so they do not follow the language setting.
    /// </summary>
    static readonly (string Route, string Name)[] DevPages =
    [
        ("motion", "動き"),
        ("rbfxTest", "Rbfx Test"),
        ("facialExpressionCapture", "Facial Expression Capture"),
        ("poseDetection", "Pose Detection"),
        ("hairSet", "ヘアセット"),
    ];

    public SettingsPage()
    {
        Title = Str.Chrome_Settings;
        var stack = new VerticalStackLayout { Padding = new Thickness(16, 12), Spacing = 10 };

        // 課金が使える配布形態だけ、購読の箱を上に出す。使えないときは置かない（扉も枠も出さない）
        if (Billing.StoreShop.Available)
            stack.Add(SubscriptionSection());

        stack.Add(new Label { Text = Str.Settings_About, FontSize = 14, FontAttributes = FontAttributes.Bold, TextColor = Theme.Muted, Margin = new Thickness(4, 0) });

        var about = new VerticalStackLayout { Spacing = 0, Padding = new Thickness(14, 10) };
        about.Add(new Label { Text = Str.Home_AppTitle, FontSize = 18, FontAttributes = FontAttributes.Bold, AutomationId = "settings_app_name" });
        about.Add(new Label { Text = Str.Home_ByLine, FontSize = 13, TextColor = Theme.Muted, AutomationId = "settings_app_by" });
        stack.Add(new Border
        {
            Content = about,
            Padding = new Thickness(0),
            BackgroundColor = Theme.Surface,
            Stroke = Theme.Line,
            StrokeThickness = 1,
            StrokeShape = new Shapes.RoundRectangle { CornerRadius = 10 },
        });

        // English puts ASCII parentheses after a space, Japanese uses full-width parentheses with
        // no space, so version 1.2 build 34 reads "1.2 (34)" or "1.2（34）".
        stack.Add(Item(Str.Settings_Version, Str.IsEnglish
            ? $"{AppInfo.Current.VersionString} ({AppInfo.Current.BuildString})"
            : $"{AppInfo.Current.VersionString}（{AppInfo.Current.BuildString}）"));

        // The row is handed a delegate that returns this page, not the page value itself.
        if (Billing.PcLink.AppliesHere)
            stack.Add(PcConnectCard.SettingsRow(() => this));

        // The phone row opens its page on this page's Navigation stack.
        if (Billing.PhoneLink.AppliesHere)
            stack.Add(InnerRow(Str.Phone_SettingsTitle, Str.Phone_SettingsNote, "settings_phone_pc",
                () => PcConnectPhonePage.ShowAsync(Navigation, null)));

        stack.Add(Item(Str.Settings_Language, Str.Settings_LanguageValue));

        stack.Add(LicensesRow());
        stack.Add(InnerRow(Str.Settings_VoiceCredits, Str.Settings_VoiceCreditsNote, "settings_voice_credits",
            () => VoiceCreditsGuide.ShowAsync(this)));

        // Each outside row is added only when its Uri or address came back non-null; ReportMail
        // and SiteUrl both return null for an empty host, so these rows drop out together.
        var supportMail = ReportMail();
        if (supportMail != null) stack.Add(ReportRow(supportMail));
        var supportPage = SiteUrl("support");
        if (supportPage != null) stack.Add(LinkRow(Str.Settings_Support, Str.Settings_SupportNote, "settings_support", supportPage));

        var privacyUrl = SiteUrl("privacy");
        if (privacyUrl != null) stack.Add(LinkRow(Str.Settings_PrivacyPolicy, Str.Settings_PrivacyPolicyNote, "settings_privacy_policy", privacyUrl));
        var termsUrl = SiteUrl("terms");
        if (termsUrl != null) stack.Add(LinkRow(Str.Settings_Terms, Str.Settings_TermsNote, "settings_terms", termsUrl));

        stack.Add(new Label
        {
            Text = Str.Settings_Fonts,
            FontSize = 12,
            TextColor = Theme.Muted,
            LineBreakMode = LineBreakMode.WordWrap,
            Margin = new Thickness(4, 4),
        });

        // When crash upload is available but StoreAvailable is false, the section goes through
        // DevUi.Mark instead of being added plain.
        var crashOn = CrashUpload.Available;
        if (crashOn)
        {
            var crashSection = CrashSection();
            stack.Add(CrashUpload.StoreAvailable ? crashSection : DevUi.Mark(crashSection));
        }

        Content = new ScrollView { Content = stack };
    }

    /// <summary>
    /// The note is passed as a Label instance, not a string, so Refresh can rewrite its text later;
    /// accountHolder is an empty ContentView whose Content Refresh swaps in or out.
    /// </summary>
    View SubscriptionSection()
    {
        var stack = new VerticalStackLayout { Spacing = 6, AutomationId = "settings_subscription_box" };
        var note = new Label { AutomationId = "settings_subscription_note" };
        stack.Add(InnerRow(Str.Sub_Title, note, "settings_subscription", SubscriptionPage.OpenAsync));

        var accountHolder = new ContentView();
        stack.Add(accountHolder);

        void Refresh()
        {
            note.Text = SubscriptionPage.Summary();
            var account = Billing.StoreShop.KnownAccount;
            var st = Billing.StoreShop.LastStatus;
            // The account card shows only when an account is known, a status is loaded, and that
            // status has a Creator or Storage value; otherwise Content is set to null and the
            // holder stays empty. AccountRow gets a no-op callback here.
            accountHolder.Content = account != null && st != null && (st.Creator != null || st.Storage != null)
                ? new Border
                {
                    Content = SubscriptionPage.AccountRow(account, () => { }),
                    Padding = new Thickness(14, 4, 14, 10),
                    BackgroundColor = Theme.Surface,
                    Stroke = Theme.Line,
                    StrokeThickness = 1,
                    StrokeShape = new Shapes.RoundRectangle { CornerRadius = 10 },
                }
                : null;
        }
        // Runs once right away so the card shows whatever the store already holds before any event
        // fires.
        Refresh();
        // Refresh touches views, so both handlers post it onto the main thread with
        // BeginInvokeOnMainThread instead of calling it directly.
        Billing.StoreShop.Changed += () => MainThread.BeginInvokeOnMainThread(Refresh);
        Billing.StoreEntitlements.Changed += () => MainThread.BeginInvokeOnMainThread(Refresh);
        // With no cached status a fetch is started, but its task is not awaited, so the
        // constructor does not wait for it; any later redraw has to come through the Changed
        // handlers above.
        if (Billing.StoreShop.LastStatus == null) Billing.StoreShop.StatusAsync(false);
        return stack;
    }

    View CrashSection()
    {
        var section = new VerticalStackLayout { Spacing = 4 };
        section.Add(new Label { Text = Str.Settings_Privacy, FontSize = 14, FontAttributes = FontAttributes.Bold, TextColor = Theme.Muted, Margin = new Thickness(4, 12, 4, 0) });

        // The switch starts from the stored consent value.
        var toggle = new Switch { IsToggled = CrashUpload.Consent, AutomationId = "settings_crash_send", VerticalOptions = LayoutOptions.Center };
        var pending = new Label { FontSize = 12, TextColor = Theme.Muted, AutomationId = "settings_crash_pending" };
        void ShowPending() => pending.Text = Str.Crash_Pending(CrashUpload.PendingFileCount());
        // Consent is written the moment the switch flips, and the pending count is read again
        // right after that write.
        toggle.Toggled += (_, e) =>
        {
            CrashUpload.Consent = e.Value;
            ShowPending();
        };

        var row = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 8,
        };
        row.Add(new Label { Text = Str.Crash_Send, FontSize = 15, LineBreakMode = LineBreakMode.WordWrap, VerticalOptions = LayoutOptions.Center }, 0, 0);
        row.Add(toggle, 1, 0);

        var inner = new VerticalStackLayout { Spacing = 4, Padding = new Thickness(14, 8) };
        inner.Add(row);
        inner.Add(new Label { Text = Str.Crash_SendNote, FontSize = 12, TextColor = Theme.Muted, LineBreakMode = LineBreakMode.WordWrap });
        // Called once while building so the pending label has text before the switch is ever
        // touched.
        ShowPending();

        section.Add(new Border
        {
            Content = inner,
            Padding = new Thickness(0),
            BackgroundColor = Theme.Surface,
            Stroke = Theme.Line,
            StrokeThickness = 1,
            StrokeShape = new Shapes.RoundRectangle { CornerRadius = 10 },
            AutomationId = "settings_crash_box",
        });
        return section;
    }

    /// <summary>
    /// Opens the licences screen through the "licenses" route of AppChrome.GoAsync.
    /// </summary>
    static View LicensesRow() =>
        InnerRow(Str.Settings_Licenses, Str.Settings_LicensesNote, "settings_licenses",
            () => AppChrome.GoAsync("licenses"));

    /// <summary>
    /// Wraps the plain note text in a new Label and defers to the Label overload, which does all
    /// the styling.
    /// </summary>
    internal static View InnerRow(string title, string note, string automationId, Func<Task> go) =>
        InnerRow(title, new Label { Text = note }, automationId, go);

    /// <summary>
    /// Overwrites the note's font size, colour and wrapping, so a caller's settings for those are
    /// lost, while its Text and AutomationId stay.
    /// </summary>
    internal static View InnerRow(string title, Label note, string automationId, Func<Task> go)
    {
        var grid = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 8,
            Padding = new Thickness(14, 10),
            MinimumHeightRequest = 48,
        };
        // InputTransparent lets taps on the text pass through to the hit button laid over it.
        var stack = new VerticalStackLayout { Spacing = 2, InputTransparent = true };
        stack.Add(new Label { Text = title, FontSize = 16, LineBreakMode = LineBreakMode.WordWrap });
        note.FontSize = 12;
        note.TextColor = Theme.Muted;
        note.LineBreakMode = LineBreakMode.WordWrap;
        stack.Add(note);
        grid.Add(stack, 0, 0);
        grid.Add(new Label { Text = "\uF2B1", FontFamily = "FluentUI", FontSize = 20, TextColor = Theme.Muted, VerticalOptions = LayoutOptions.Center, InputTransparent = true }, 1, 0);
        // A transparent, textless button spanning both columns is the row's real tap target; it is
        // added last so it sits above the text and glyph, and its 48 minimum height matches the
        // grid's.
        var hit = new Button { BackgroundColor = Colors.Transparent, Text = "", BorderWidth = 0, Padding = new Thickness(0), CornerRadius = 0, MinimumHeightRequest = 48, AutomationId = automationId };
        // The button has no text, so the row title is set as its screen-reader description.
        SemanticProperties.SetDescription(hit, title);
        hit.Clicked += async (_, _) => await go();
        grid.Add(hit, 0, 0);
        Grid.SetColumnSpan(hit, 2);
        return new Border
        {
            Content = grid,
            Padding = new Thickness(0),
            BackgroundColor = Theme.Surface,
            Stroke = Theme.Line,
            StrokeThickness = 1,
            StrokeShape = new Shapes.RoundRectangle { CornerRadius = 10 },
        };
    }

    internal static Uri SiteUrl(string page)
    {
        var host = "app-site.example";
        if (string.IsNullOrEmpty(host)) return null;
        var lang = Str.IsEnglish ? "en/" : "";
        return new Uri($"https://{host}/{lang}{page}");
    }

    /// <summary>
    /// Null only when the host text is empty; ReportRow turns that null into "" for its hint and
    /// failure text.
    /// </summary>
    internal static string ReportAddress =>
        !string.IsNullOrEmpty("app-site.example") ? "support@app-site.example" : null;

    /// <summary>
    /// The body holds app version, build, device maker, model, platform and OS version, joined by "
    /// · " in English or "・" in Japanese; subject and body go through Uri.EscapeDataString so
    /// spaces and punctuation survive in the mailto query.
    /// </summary>
    internal static Uri ReportMail()
    {
        var addr = ReportAddress;
        if (addr == null) return null;
        var body = Str.IsEnglish
            ? $"PocketActor {AppInfo.Current.VersionString} ({AppInfo.Current.BuildString}) · {DeviceInfo.Current.Manufacturer} {DeviceInfo.Current.Model} · {DeviceInfo.Current.Platform} {DeviceInfo.Current.VersionString}"
            : $"PocketActor {AppInfo.Current.VersionString}（{AppInfo.Current.BuildString}）・{DeviceInfo.Current.Manufacturer} {DeviceInfo.Current.Model}・{DeviceInfo.Current.Platform} {DeviceInfo.Current.VersionString}";
        return new Uri($"mailto:{addr}?subject={Uri.EscapeDataString(Str.Settings_ReportSubject)}&body={Uri.EscapeDataString(Str.Settings_ReportBody(body))}");
    }

    /// <summary>
    /// The hint passed on is the support address itself, so screen readers announce where the mail
    /// goes.
    /// </summary>
    static View ReportRow(Uri mail) =>
        OutRow(Str.Settings_Report, Str.Settings_ReportNote, "settings_report", ReportAddress ?? "",
            async () =>
            {
                // Any exception from the launcher is logged and turned into false, so OutRow shows
                // the failure text instead of the tap throwing.
                try { return await Launcher.Default.OpenAsync(mail); }
                catch (Exception ex) { Console.WriteLine("[Settings] メールを開けない：" + ex.GetType().Name + " " + ex.Message); return false; }
            },
            Str.Settings_ReportFailed(ReportAddress ?? ""));

    /// <summary>
    /// The page opens in the external browser; the full URL string becomes the hint, and failures
    /// are logged and turned into false the same way as in ReportRow.
    /// </summary>
    internal static View LinkRow(string title, string note, string automationId, Uri url) =>
        OutRow(title, note, automationId, url.ToString(),
            async () =>
            {
                try { return await Browser.Default.OpenAsync(url, BrowserLaunchMode.External); }
                catch (Exception ex) { Console.WriteLine($"[Settings] ブラウザで開けない {url}：{ex.GetType().Name} {ex.Message}"); return false; }
            },
            Str.Settings_OpenFailed(url));

    /// <summary>外へ開く行の形。開けたときと開けなかったときを同じ案内文の板の中で言う。</summary>
    static View OutRow(string title, string note, string automationId, string hint,
                       Func<Task<bool>> open, string failText)
    {
        var grid = new Grid
        {
            ColumnSpacing = 8,
            Padding = new Thickness(14, 10),
            MinimumHeightRequest = 48,
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
        };
        var stack = new VerticalStackLayout { Spacing = 2, InputTransparent = true };
        stack.Add(new Label { Text = title, FontSize = 16, LineBreakMode = LineBreakMode.WordWrap });
        // The note gets automationId plus "_note" as its own id, so its text can be found whether
        // it shows the note or the failure text.
        var noteLabel = new Label { Text = note, FontSize = 12, TextColor = Theme.Muted, LineBreakMode = LineBreakMode.WordWrap, AutomationId = automationId + "_note" };
        stack.Add(noteLabel);
        grid.Add(stack, 0, 0);
        grid.Add(new Label { Text = "\uF1A3", FontFamily = "FluentUI", FontSize = 18, TextColor = Theme.Muted, VerticalOptions = LayoutOptions.Center, InputTransparent = true }, 1, 0);
        var hit = new Button { BackgroundColor = Colors.Transparent, Text = "", BorderWidth = 0, Padding = new Thickness(0), CornerRadius = 0, MinimumHeightRequest = 48, AutomationId = automationId };
        SemanticProperties.SetDescription(hit, title);
        // Besides the title, the destination (address or URL) is set as the screen-reader hint.
        SemanticProperties.SetHint(hit, hint);
        hit.Clicked += async (_, _) =>
        {
            // Every attempt is logged with the row id, the hint and whether it opened.
            var ok = await open();
            Console.WriteLine($"[Settings] {automationId} {hint} {(ok ? "開いた" : "開けない")}");
            // Only a false result changes the note, and nothing here restores it, so after one
            // failure the failure text stays even if a later tap succeeds.
            if (!ok) noteLabel.Text = failText;
        };
        grid.Add(hit, 0, 0);
        Grid.SetColumnSpan(hit, 2);
        return new Border
        {
            Content = grid,
            Padding = new Thickness(0),
            BackgroundColor = Theme.Surface,
            Stroke = Theme.Line,
            StrokeThickness = 1,
            StrokeShape = new Shapes.RoundRectangle { CornerRadius = 10 },
        };
    }

    /// <summary>
    /// A read-only card with a muted name above its value, and no tap target, unlike the row
    /// builders above.
    /// </summary>
    static View Item(string name, string value)
    {
        var stack = new VerticalStackLayout { Spacing = 2, Padding = new Thickness(14, 10) };
        stack.Add(new Label { Text = name, FontSize = 13, TextColor = Theme.Muted });
        stack.Add(new Label { Text = value, FontSize = 16, LineBreakMode = LineBreakMode.WordWrap });
        return new Border
        {
            Content = stack,
            Padding = new Thickness(0),
            BackgroundColor = Theme.Surface,
            Stroke = Theme.Line,
            StrokeThickness = 1,
            StrokeShape = new Shapes.RoundRectangle { CornerRadius = 10 },
        };
    }
}
