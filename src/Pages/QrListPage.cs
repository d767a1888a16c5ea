/*
 * Shows the issued video QR codes in a modal page, with only one instance open at a time.
 * ShowAsync pushes the page and waits until CloseAsync completes _closed. Each time the page
 * appears, LoadAsync fetches the list and rebuilds every section: slot totals, per-organisation
 * counts, the downgrade note, active rows with stop buttons, and stopped rows. StopClickedAsync
 * uses the shared _armed id to turn a stop into two taps, and it redraws through LoadAsync after
 * each tap.
 */
using NorroRia.Localization;
using NorroRia.Ui;
using S = NorroRia.Billing.PackSign;

namespace NorroRia.Pages;

/// <summary>「動画 QR」一覧＋止める。<para>
/// もう出した QR の一覧を取り、使っている数と上限、組ごとの数を出す。
/// 動いている QR は行ごとに止められ（二度押しで確定）、止めた QR は日付と理由を添えて下に並ぶ。
/// </para></summary>
public sealed class QrListPage : ContentPage
{
    /// <summary>いま開いている頁。単一インスタンスの印（閉じると null）。</summary>
    internal static QrListPage? Current { get; private set; }

    // ── 出し口 ──
    /// <summary>取得のたびに増える（読み込み済みの合図）。</summary>
    internal int LoadCount { get; private set; }

    /// <summary>最後の取得結果。</summary>
    internal S.ListResult? Last { get; private set; }

    /// <summary>行ごとの止めボタン（AutomationId = "qr_stop_{QrId}"）。</summary>
    internal readonly Dictionary<string, Button> StopButtons = new();

    // ── 画面 ──
    internal readonly Label StatusLabel = new Label { FontSize = 13, LineBreakMode = LineBreakMode.WordWrap }
        .Id("qr_list_status");
    /// <summary>
    /// Holds the slots-and-used summary and is blanked when loading fails.
    /// </summary>
    private readonly Label _slots = new Label { FontSize = 15, FontAttributes = FontAttributes.Bold }.Id("qr_list_slots");
    private readonly VerticalStackLayout _orgs = new() { Spacing = 2 };
    /// <summary>
    /// Starts hidden. LoadAsync shows it only when the next subscription has fewer slots than are
    /// in use.
    /// </summary>
    private readonly Label _down = new Label
    { FontSize = 13, LineBreakMode = LineBreakMode.WordWrap, TextColor = Theme.DangerText, IsVisible = false }
        .Id("qr_list_down");
    private readonly VerticalStackLayout _active = new VerticalStackLayout { Spacing = 6 }.Id("qr_list_active");
    private readonly VerticalStackLayout _stopped = new VerticalStackLayout { Spacing = 4 }.Id("qr_list_stopped");
    /// <summary>
    /// Stays hidden until at least one stopped row is added, so an empty stopped section has no
    /// heading.
    /// </summary>
    private readonly Label _stoppedHead = new()
    {
        Text = Str.QrList_StoppedHead,
        FontSize = 13, FontAttributes = FontAttributes.Bold, TextColor = Theme.Muted, IsVisible = false,
        Margin = new Thickness(0, 10, 0, 0),
    };

    /// <summary>止める確認待ちの QR。<para>一度目の押下で確認の文言に変わり、二度目で止める。
    /// 押したら行を描き直す</para></summary>
    private string? _armed;

    /// <summary>
    /// ShowAsync awaits this after the push, so Current stays set for the whole time the page is
    /// open.
    /// </summary>
    private readonly TaskCompletionSource _closed = new();

    public QrListPage()
    {
        Title = Str.QrList_Title;

        var close = new Button { Text = Str.Common_Close, FontSize = 14 }.Id("qr_list_close");
        close.Clicked += async (_, _) => await CloseAsync();

        Content = new ScrollView { Content = new VerticalStackLayout
        {
            Padding = new Thickness(18, 16),
            Spacing = 10,
            Children =
            {
                new Label { Text = Str.QrList_Title, FontSize = 20, FontAttributes = FontAttributes.Bold },
                new Label { Text = Str.QrList_Intro, FontSize = 13, TextColor = Theme.Muted, LineBreakMode = LineBreakMode.WordWrap },
                _slots, _orgs, _down, StatusLabel, _active, _stoppedHead, _stopped,
                close,
            },
        } };
    }

    // ── 単一インスタンス ──
    public static async Task ShowAsync(INavigation nav)
    {
        // 二度重ねて開かない。
        if (Current is not null) return;
        var p = new QrListPage();
        Current = p;
        // Current is set before the push. The finally block clears it even if the push throws, so
        // a failed open does not block later opens.
        try { await nav.PushModalAsync(p); await p._closed.Task; }
        finally { Current = null; }
    }

    public static Task OpenAsync()
    {
        var cur = Shell.Current?.CurrentPage;
        // When there is no current Shell page, nothing opens and the returned task is already
        // complete.
        return cur is null ? Task.CompletedTask : ShowAsync(cur.Navigation);
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();
        // Runs without being awaited and reloads on every appearance, so the list is fresh after
        // returning from a page shown above it.
        _ = LoadAsync();
    }

    protected override bool OnBackButtonPressed()
    {
        // The system back button closes through CloseAsync so that _closed completes.
        _ = CloseAsync();
        return true;
    }

    /// <summary>二度閉じても、上に別の頁があっても、余計なモーダルを閉じない。</summary>
    internal async Task CloseAsync()
    {
        // With the guard off, the page pops whatever modal is on top and completes _closed, with
        // no stack checks.
        if (!PopupClose.GuardOn) { try { await Navigation.PopModalAsync(); } catch (Exception ex) { Diagnostics.AppLog.Caught(ex, "QrListPage.Close"); } _closed.TrySetResult(); return; }
        if (_closing) { Console.WriteLine("[QrList] 閉じている途中なので何もしない（2 回目の閉じる）"); return; }
        var stack = Navigation.ModalStack;
        // If the page is already off the stack, _closed is still completed so that ShowAsync can
        // finish and clear Current.
        if (!stack.Contains(this))
        { Console.WriteLine("[QrList] もう閉じている"); _closed.TrySetResult(); return; }
        // The page pops only when it is topmost, because PopModalAsync would otherwise remove the
        // page above it. In that case it returns without completing _closed.
        if (stack[stack.Count - 1] != this)
        { Console.WriteLine($"[QrList] 上に別の頁があるので閉じない（{stack[stack.Count - 1].GetType().Name}）"); return; }
        // This flag is set before the await, so a second tap during the pop animation returns
        // early.
        _closing = true;
        try { await Navigation.PopModalAsync(); } catch (Exception ex) { Diagnostics.AppLog.Caught(ex, "QrListPage.Close"); }
        // TrySetResult ignores a repeated completion, so the several paths that finish _closed
        // cannot throw.
        _closed.TrySetResult();
    }

    private bool _closing;

    // ── 描く ──
    private static string Day(DateTimeOffset? t) =>
        t is { } d ? d.ToLocalTime().ToString(Str.IsEnglish ? "MMM d, yyyy" : "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : "—";

    /// <summary>行の名。ラベル、なければ保存した名、どちらもなければ QR の ID から作る名。</summary>
    internal static string NameOf(S.QrRow r) => r.Label ?? Billing.PackSign.Store.LabelOf(r.QrId) ?? Str.QrList_NoName(r.QrId);

    /// <summary>応答のコード → その人の言葉。</summary>
    internal static string Why(string code) => code switch
    {
        "offline" => Str.PackSign_WhyOffline,
        "not_creator" or "no_account" => Str.PackSign_WhyNotCreator,
        "no_link" => Str.PackSign_WhyNoLink,
        "review" => Str.PackSign_WhyReview,
        _ => Str.PackSign_WhyOther(code),
    };

    /// <summary>
    /// Clears every container and StopButtons before rebuilding, so no button from an earlier load
    /// remains. LoadCount rises on both the failure and success paths.
    /// </summary>
    internal async Task LoadAsync()
    {
        StatusLabel.Text = Str.QrList_Loading;
        StatusLabel.TextColor = Theme.Muted;
        var r = await S.ListAsync();
        Last = r;
        _active.Children.Clear(); _stopped.Children.Clear(); _orgs.Children.Clear();
        StopButtons.Clear();
        _stoppedHead.IsVisible = false;

        if (!r.Ok)
        {
            StatusLabel.Text = Str.QrList_Failed(Why(r.Code));
            StatusLabel.TextColor = Theme.DangerText;
            _slots.Text = "";
            LoadCount++;
            return;
        }

        StatusLabel.Text = "";
        _slots.Text = Str.QrList_Slots(r.Slots, r.Used);
        // A null Orgs list is treated as empty.
        foreach (var o in r.Orgs ?? System.Array.Empty<S.Org>())
            _orgs.Children.Add(new Label { Text = Str.QrList_Org(o.Name, o.Slots, o.Used), FontSize = 13 });

        // 次の定期購入の上限が、いま使っている数より少ないときだけ知らせる。
        var next = Billing.StoreProducts.Find(Billing.StoreShop.LastStatus?.Creator?.Next);
        // For example, if the next subscription has 3 slots and 5 are used, the note shows. With 5
        // slots and 5 used it stays hidden, because the test is strictly less-than. A product that
        // is unknown or not a subscription also keeps it hidden.
        _down.IsVisible = next is { Kind: Billing.StoreProducts.Kind.Creator } nx && nx.Slots < r.Used;
        if (_down.IsVisible) _down.Text = Str.QrList_DownNote(next!.Slots, r.Used);

        var rows = r.Rows ?? System.Array.Empty<S.QrRow>();
        // The empty message depends on all rows, stopped ones included. If every row is stopped,
        // the active area has neither rows nor this message.
        if (rows.Count == 0)
            _active.Children.Add(new Label { Text = Str.QrList_Empty, FontSize = 13, TextColor = Theme.Muted, LineBreakMode = LineBreakMode.WordWrap });

        // Active rows are listed oldest first.
        foreach (var q in rows.Where(x => x.Stopped is null).OrderBy(x => x.Created))
        {
            // A pool such as "org:7" is matched to the organisation whose Id is "7". If there is
            // no match, where is null and the name is shown without a suffix.
            var where = q.Pool.StartsWith("org:", StringComparison.Ordinal) ? r.Orgs?.FirstOrDefault(o => "org:" + o.Id == q.Pool)?.Name : null;
            var grid = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }, ColumnSpacing = 8 };
            var name = new Label
            {
                Text = Str.QrList_Row(NameOf(q) + (where is null ? "" : $"（{where}）"), Day(q.Created), Day(q.SigExpires)),
                FontSize = 13, LineBreakMode = LineBreakMode.WordWrap,
            }.Id("qr_row_" + q.QrId);
            name.VerticalOptions = LayoutOptions.Center;
            grid.Add(name, 0, 0);

            // Only the armed row shows the confirm text in danger colours.
            var stop = new Button
            {
                Text = _armed == q.QrId ? Str.QrList_StopConfirm : Str.QrList_Stop,
                FontSize = 13, Padding = new Thickness(10, 4),
                BackgroundColor = _armed == q.QrId ? Theme.DangerText : null,
                TextColor = _armed == q.QrId ? Colors.White : null,
            }.Id("qr_stop_" + q.QrId);
            var id = q.QrId;
            stop.Clicked += async (_, _) => await StopClickedAsync(id);
            // The indexer overwrites, so with a duplicate QrId only the last button is kept.
            StopButtons[id] = stop;
            grid.Add(stop, 1, 0);
            _active.Children.Add(grid);
        }

        // Stopped rows are listed newest first.
        foreach (var q in rows.Where(x => x.Stopped is not null).OrderByDescending(x => x.Stopped))
        {
            _stoppedHead.IsVisible = true;
            // Any reason other than "slots", null included, is shown as the user reason.
            var why = q.StoppedReason == "slots" ? Str.QrList_ReasonSlots : Str.QrList_ReasonUser;
            _stopped.Children.Add(new Label
            {
                Text = Str.QrList_RowStopped(NameOf(q), Day(q.Stopped), why),
                FontSize = 12, TextColor = Theme.Muted, LineBreakMode = LineBreakMode.WordWrap,
            }.Id("qr_stopped_" + q.QrId));
        }
        LoadCount++;
    }

    /// <summary>止める（二度押しで確定）。</summary>
    internal async Task StopClickedAsync(string qrId)
    {
        // The first tap arms this id and redraws. A tap on another row moves the arm to that row
        // instead of stopping anything.
        if (_armed != qrId) { _armed = qrId; await LoadAsync(); return; }
        // The id is disarmed before the call, so the redraw that follows shows a normal stop
        // button.
        _armed = null;
        var (ok, code) = await S.StopAsync(qrId);
        // The reload comes before the status is set because a successful LoadAsync blanks
        // StatusLabel. Setting it afterwards keeps the result message visible.
        await LoadAsync();
        StatusLabel.Text = ok ? Str.QrList_Stopped : Str.QrList_Failed(Why(code));
        StatusLabel.TextColor = ok ? Theme.Ink : Theme.DangerText;
    }
}
