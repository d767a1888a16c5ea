/*
 * Wraps a content page's existing view in a grid that adds a top bar and, for the four main tabs,
 * a tab strip, leaving the page's own layout untouched. Apply is the entry point: it hides the
 * Shell nav bar and puts an AppChrome in place of the page content. The constructor builds the
 * bars once, and Arrange only moves them between grid cells when the tab page switches between
 * portrait and landscape. Back, settings and tab presses all end in GoAsync, which navigates to an
 * absolute Shell route. Leaving a host page that has background work running first waits for that
 * work, with the frame disabled meanwhile.
 */
using System.Runtime.InteropServices;
using NorroRia.Localization;
using NorroRia.Rbfx;

namespace NorroRia.Ui;

/// <summary>
/// 既存の各 ContentPage の外側に帯を被せて包む枠。枠の中のレイアウトはそのまま。
///
/// - 上の帯：《 でそのページの戻る／タイトル／そのページが載せる操作（TopAction）／歯車（設定へ）。
/// - 主タブのページだけ主タブの帯：縦向きは下の帯、横向きは左の列。
/// </summary>
public sealed class AppChrome : Grid
{
    /// <summary>横向きの左の列の幅。</summary>
    public const double RailWidth = 64;

    /// <summary>上の帯の高さ。</summary>
    public const double TopBarHeight = 52;

    /// <summary>下の帯の高さ。</summary>
    public const double TabBarHeight = 60;

    /// <summary>
    /// Route this frame was built for; it picks the back target, whether tabs appear, and the log
    /// prefix.
    /// </summary>
    private readonly string _route;
    private readonly bool _isTab;
    private readonly View _content;
    private readonly Grid _topBar;
    /// <summary>
    /// Null on every non-tab page, so Arrange and Placement treat those pages as top-bar-only.
    /// </summary>
    private readonly Grid? _tabBar;
    /// <summary>
    /// Kept so HandleOsBack can press the same button and run the same leave logic; it stays null
    /// on main tabs.
    /// </summary>
    private Button? _backButton;
    /// <summary>
    /// Null only until the constructor's first Arrange; after that it records the layout last
    /// applied, so SizeChanged rebuilds only when orientation actually flips.
    /// </summary>
    private bool? _landscape;
    /// <summary>
    /// Set while LeaveAsync waits for host work, so repeated taps during that wait are dropped.
    /// </summary>
    private bool _leaving;

    /// <summary>
    /// When set, children of the actor tab go back here instead of to "actor".
    /// </summary>
    public static string? ActorChildReturn { get; set; }

    public string Placement => _tabBar is null ? "上の帯だけ" : (_landscape == true ? "左の列" : "下の帯");

    public static bool PassingThrough { get; private set; }

    /// <summary>
    /// Updated each time a tab page appears and read when the settings page's back is pressed, so
    /// settings returns to the tab it was opened from; it starts as "home".
    /// </summary>
    public static string LastTabRoute { get; private set; } = "home";

    /// <summary>
    /// Titles are functions so the localized string is read each time it is used, not once at type
    /// load.
    /// </summary>
    public static readonly (string Route, Func<string> Title, string Glyph)[] Tabs =
    {
        ("home", () => Str.Tab_Studio, "\uF850"),
        ("actor", () => Str.Tab_Actor, "\uF5BE"),
        ("assets", () => Str.Tab_Assets, "\uF336"),
        ("dataManagement", () => Str.Tab_Library, "\uF4D3"),
    };

    /// <summary>
    /// Routes treated as children of the actor tab, which go back to the actor tab rather than to
    /// settings.
    /// </summary>
    private static readonly HashSet<string> ActorChildren = new() { "faceLandmarker", "makeup", "hairSet", "clothingDesign" };

    /// <summary>帯を被せないルート（demo と環境変数 EVSALIA_CHROME_BARE のカンマ区切り）。</summary>
    private static readonly HashSet<string> Bare = new HashSet<string> { "demo" }
        .Concat((Environment.GetEnvironmentVariable("EVSALIA_CHROME_BARE") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
        .ToHashSet();

    /// <summary>ページの Content を帯で包む。包めないページ・包み済み・Bare のルートはそのまま返す。</summary>
    public static Page Apply(Page page, string route)
    {
        // A page that is already wrapped is returned as is, so applying twice adds no second
        // frame.
        if (page is not ContentPage contentPage || contentPage.Content is null || contentPage.Content is AppChrome || Bare.Contains(route))
        {
            return page;
        }
        // Pages whose type lives in a CommunityToolkit namespace are never wrapped.
        if (page.GetType().Namespace?.StartsWith("CommunityToolkit.", StringComparison.Ordinal) ?? false)
        {
            return page;
        }
        // The Shell nav bar is hidden because the frame draws its own top bar.
        Shell.SetNavBarIsVisible(contentPage, false);
        contentPage.Content = new AppChrome(contentPage, route, contentPage.Content);
        return page;
    }

    /// <summary>《 の戻り先。主タブは戻りを持たない（null）。</summary>
    private static string? BackRouteOf(string route)
    {
        // Main tabs have no back, so no back button is built for them.
        if (Tabs.Any(t => t.Route == route))
        {
            return null;
        }
        if (ActorChildren.Contains(route))
        {
            return ActorChildReturn ?? "actor";
        }
        // Settings goes back to the last tab shown, e.g. opened from "assets" it returns to
        // "assets".
        if (route == "settings")
        {
            return LastTabRoute;
        }
        // Any other route, including unknown ones, goes back to settings.
        return "settings";
    }

    private AppChrome(ContentPage page, string route, View content)
    {
        _route = route;
        _isTab = Tabs.Any(t => t.Route == route);
        _content = content;
        BackgroundColor = Theme.Bg;
        RowSpacing = 0;
        ColumnSpacing = 0;

        _topBar = BuildTopBar(page, route);
        if (_isTab)
        {
            _tabBar = BuildTabBar(route);
        }

        Children.Add(_topBar);
        Children.Add(_content);
        if (_tabBar is not null)
        {
            Children.Add(_tabBar);
        }

        // Starts in the portrait layout; a landscape tab page is rearranged on its first
        // SizeChanged.
        Arrange(false);

        SizeChanged += (_, _) =>
        {
            // Zero sizes, as seen before layout, are skipped so they cannot force a layout choice.
            if (Width <= 0 || Height <= 0)
            {
                return;
            }
            // Only tab pages use the rail, so non-tab pages always stay false and are never
            // rearranged; an 800×400 tab page gives true, a 400×800 one gives false.
            bool landscape = _isTab && Width > Height;
            if (_landscape != landscape)
            {
                Arrange(landscape);
            }
        };

        if (_isTab)
        {
            // Records the tab on every appearance, not just at construction, so returning to a
            // cached page still updates LastTabRoute.
            page.Appearing += (_, _) => LastTabRoute = route;
        }
    }

    /// <summary>枠全体に層を重ねる。重ねられなかったときは false。</summary>
    public bool AddOverlay(View layer)
    {
        Grid.SetRow(layer, 0);
        Grid.SetColumn(layer, 0);
        // A span of 9 is larger than any grid this frame builds (at most three rows and two
        // columns), so the layer covers the whole frame in either layout.
        Grid.SetRowSpan(layer, 9);
        Grid.SetColumnSpan(layer, 9);
        // Z index 100 keeps the layer above the bars and the content.
        layer.ZIndex = 100;
        try
        {
            Children.Add(layer);
            return true;
        }
        catch (COMException ex)
        {
            string parent = layer.Parent?.GetType().Name ?? "無し";
            bool ownedHere = ReferenceEquals(layer.Parent, this);
            Console.WriteLine($"[Chrome] {_route}：板の層を重ねる所で {ex.GetType().Name} 0x{ex.HResult:X8}・層の今の親 {parent}（この枠 {ownedHere}）・子 {Children.Count}・枠の handler {(Handler is null ? "無し" : "有り")}");
            // If the exception came after the layer was already parented here, the add is treated
            // as done.
            if (ownedHere)
            {
                return true;
            }
            try
            {
                // Otherwise the partly added layer is removed so the frame keeps no stray child,
                // and false tells the caller it was not shown.
                Children.Remove(layer);
            }
            catch (Exception removeEx)
            {
                Console.WriteLine($"[Chrome] {_route}：入らなかった層を外せない（{removeEx.GetType().Name}）");
            }
            return false;
        }
    }

    public void RemoveOverlay(View layer)
    {
        Children.Remove(layer);
    }

    private void Arrange(bool landscape)
    {
        _landscape = landscape;
        // Definitions are rebuilt from scratch because the portrait and landscape layouts differ
        // in both row and column count.
        RowDefinitions.Clear();
        ColumnDefinitions.Clear();

        if (!landscape || _tabBar is null)
        {
            // Portrait: top bar (auto), content (star), then the tab bar (auto) if there is one,
            // all in one column.
            RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            RowDefinitions.Add(new RowDefinition(GridLength.Star));
            if (_tabBar is not null)
            {
                RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            }
            ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));

            Grid.SetRow(_topBar, 0);
            Grid.SetColumn(_topBar, 0);
            Grid.SetRow(_content, 1);
            Grid.SetColumn(_content, 0);
            if (_tabBar is not null)
            {
                Grid.SetRow(_tabBar, 2);
                Grid.SetColumn(_tabBar, 0);
                // The span is reset because landscape set it to 2.
                Grid.SetRowSpan(_tabBar, 1);
                LayTabs(_tabBar, false);
            }
        }
        else
        {
            // Landscape: a 64-wide rail column spans both rows on the left, and the top bar and
            // content shift into the second column.
            RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            RowDefinitions.Add(new RowDefinition(GridLength.Star));
            ColumnDefinitions.Add(new ColumnDefinition(new GridLength(RailWidth)));
            ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));

            Grid.SetRow(_tabBar, 0);
            Grid.SetColumn(_tabBar, 0);
            Grid.SetRowSpan(_tabBar, 2);
            LayTabs(_tabBar, true);

            Grid.SetRow(_topBar, 0);
            Grid.SetColumn(_topBar, 1);
            Grid.SetRow(_content, 1);
            Grid.SetColumn(_content, 1);
        }

        Console.WriteLine("[Chrome] " + _route + "：" + (landscape ? "横（左の列）" : _tabBar is null ? "上の帯だけ" : "縦（下の帯）"));
    }

    private Grid BuildTopBar(ContentPage page, string route)
    {
        var bar = new Grid
        {
            HeightRequest = TopBarHeight,
            Padding = new Thickness(4, 0),
            ColumnSpacing = 4,
            BackgroundColor = Theme.Bg,
        };
        // Columns: back (auto), title (star), the page's own action (auto), settings (auto).
        bar.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        bar.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        bar.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        bar.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));

        string? backRoute = BackRouteOf(route);
        if (backRoute is not null)
        {
            Button back = IconButton("\uF15C", Str.Chrome_Back, "chrome_back_" + route);
            back.Clicked += async (_, _) =>
            {
                // An IChromePage can cancel the back by returning false from BeforeBackAsync.
                if (page is IChromePage chromePage && !await chromePage.BeforeBackAsync())
                {
                    return;
                }
                // The route is looked up again at click time so current values of ActorChildReturn
                // and LastTabRoute are used; "home" is only a fallback.
                await LeaveAsync(page, "←", BackRouteOf(route) ?? "home");
            };
            bar.Add(back, 0, 0);
            _backButton = back;
        }

        if (page is IChromePage chrome && chrome.TopAction is { } action)
        {
            bar.Add(action, 2, 0);
        }

        var title = new Label
        {
            FontSize = 20,
            FontAttributes = FontAttributes.Bold,
            TextColor = Theme.Ink,
            VerticalOptions = LayoutOptions.Center,
            LineBreakMode = LineBreakMode.TailTruncation,
            Margin = new Thickness(backRoute is null ? 12 : 0, 0, 0, 0),
            AutomationId = "chrome_title_" + route,
        };
        if (route == "home")
        {
            title.FontSize = 22;
            var text = new FormattedString();
            text.Spans.Add(new Span { Text = "Pocket", FontFamily = "ZenKakuBold", TextColor = Theme.Ink });
            text.Spans.Add(new Span { Text = "Actor", FontFamily = "ZenKakuBold", TextColor = Theme.Accent });
            title.FormattedText = text;
            SemanticProperties.SetDescription(title, Str.Home_AppTitle);
        }
        else
        {
            // Other pages bind to the page's Title, so later title changes show in the bar.
            title.SetBinding(Label.TextProperty, new Binding("Title", BindingMode.Default, source: page));
        }
        bar.Add(title, 1, 0);

        // The settings page has no settings button, since it would lead to itself.
        if (route != "settings")
        {
            Button settings = IconButton("\uF6AA", Str.Chrome_Settings, "chrome_settings_" + route);
            settings.Clicked += async (_, _) => await LeaveAsync(page, "歯車", "settings");
            bar.Add(settings, 3, 0);
        }

        var line = new BoxView
        {
            HeightRequest = 1,
            Color = Theme.Line,
            BackgroundColor = Theme.Line,
            VerticalOptions = LayoutOptions.End,
            InputTransparent = true,
        };
        // A one-unit line at the bottom of the bar spans all four columns; input passes through it
        // so it never blocks the buttons.
        bar.Add(line, 0, 0);
        Grid.SetColumnSpan(line, 4);

        return bar;
    }

    /// <summary>
    /// Builds a 48×48 icon button with a screen reader description and an AutomationId for UI
    /// tests.
    /// </summary>
    private static Button IconButton(string glyph, string name, string id)
    {
        var button = new Button
        {
            Text = glyph,
            FontFamily = "FluentUI",
            FontSize = 24,
            TextColor = Theme.Ink,
            BackgroundColor = Colors.Transparent,
            WidthRequest = 48,
            HeightRequest = 48,
            Padding = new Thickness(0),
            CornerRadius = 24,
            AutomationId = id,
        };
        SemanticProperties.SetDescription(button, name);
        return button;
    }

    private Grid BuildTabBar(string current)
    {
        // Children are added without positions; LayTabs places them and expects exactly one Grid
        // per tab plus one BoxView line.
        var bar = new Grid { BackgroundColor = Theme.Bg };

        foreach (var tab in Tabs)
        {
            bool selected = tab.Route == current;
            Color color = selected ? Theme.Accent : Theme.Muted;

            var cell = new Grid { RowSpacing = 2, Padding = new Thickness(0, 6) };
            cell.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
            cell.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

            cell.Add(new Label
            {
                Text = tab.Glyph,
                FontFamily = "FluentUI",
                FontSize = 24,
                TextColor = color,
                HorizontalOptions = LayoutOptions.Center,
                LineHeight = 1,
            }, 0, 0);
            // The caption must stay the cell's last Label, since LayTabs finds it that way to
            // change its font size.
            cell.Add(new Label
            {
                Text = tab.Title(),
                FontSize = 11,
                FontAttributes = selected ? FontAttributes.Bold : FontAttributes.None,
                TextColor = color,
                HorizontalOptions = LayoutOptions.Center,
                LineHeight = 1,
                LineBreakMode = LineBreakMode.TailTruncation,
            }, 0, 1);

            // A blank transparent button spans both rows of the cell as the touch target; it is
            // added after the labels so it lies on top of them.
            var hit = new Button
            {
                BackgroundColor = Colors.Transparent,
                Text = "",
                BorderWidth = 0,
                Padding = new Thickness(0),
                CornerRadius = 0,
                MinimumHeightRequest = 48,
                AutomationId = "tab_" + tab.Route,
            };
            SemanticProperties.SetDescription(hit, tab.Title());
            // The route is copied to a local so each handler keeps its own tab's route.
            string route = tab.Route;
            hit.Clicked += async (_, _) =>
            {
                // Pressing the current tab does nothing.
                if (route != current)
                {
                    await GoAsync(route);
                }
            };
            cell.Add(hit, 0, 0);
            Grid.SetRowSpan(hit, 2);

            bar.Children.Add(cell);
        }

        bar.Children.Add(new BoxView { Color = Theme.Line, BackgroundColor = Theme.Line, InputTransparent = true });
        return bar;
    }

    /// <summary>主タブを並べ直す。vertical は左の列（縦に並べる）、そうでなければ下の帯（横に並べる）。</summary>
    private static void LayTabs(Grid bar, bool vertical)
    {
        bar.RowDefinitions.Clear();
        bar.ColumnDefinitions.Clear();

        List<Grid> cells = bar.Children.OfType<Grid>().ToList();
        // Captions shrink to 10 in the narrow rail and are 11 in the bottom bar.
        foreach (Label caption in cells.Select(c => c.Children.OfType<Label>().Last()))
        {
            caption.FontSize = vertical ? 10 : 11;
        }
        BoxView line = bar.Children.OfType<BoxView>().First();

        if (!vertical)
        {
            bar.HeightRequest = TabBarHeight;
            // A value of -1 clears the width request left over from the rail layout.
            bar.WidthRequest = -1;
            // Bottom bar: a one-unit row for the top line, then one star column per tab in a star
            // row.
            bar.RowDefinitions.Add(new RowDefinition(new GridLength(1)));
            bar.RowDefinitions.Add(new RowDefinition(GridLength.Star));
            for (int i = 0; i < cells.Count; i++)
            {
                bar.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
                Grid.SetRow(cells[i], 1);
                Grid.SetColumn(cells[i], i);
            }
            Grid.SetRow(line, 0);
            Grid.SetColumn(line, 0);
            Grid.SetColumnSpan(line, cells.Count);
            Grid.SetRowSpan(line, 1);
            line.HeightRequest = 1;
            line.WidthRequest = -1;
            return;
        }

        bar.HeightRequest = -1;
        bar.WidthRequest = RailWidth;
        // Rail: a star column for cells and a one-unit column on the right for the line; rows are
        // an 8 gap, 72 per tab, then star filler. With four tabs that is six rows, so the line
        // spans cells.Count + 2 = 6.
        bar.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        bar.ColumnDefinitions.Add(new ColumnDefinition(new GridLength(1)));
        bar.RowDefinitions.Add(new RowDefinition(new GridLength(8)));
        for (int i = 0; i < cells.Count; i++)
        {
            bar.RowDefinitions.Add(new RowDefinition(new GridLength(72)));
            Grid.SetRow(cells[i], i + 1);
            Grid.SetColumn(cells[i], 0);
        }
        bar.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        Grid.SetRow(line, 0);
        Grid.SetColumn(line, 1);
        Grid.SetRowSpan(line, cells.Count + 2);
        Grid.SetColumnSpan(line, 1);
        line.HeightRequest = -1;
        line.WidthRequest = 1;
    }

    /// <summary>ページを離れる。ホストの作業中は作業の区切りを待ってから移る（その間は枠を触れなくする）。</summary>
    private async Task LeaveAsync(ContentPage page, string where, string route)
    {
        // Most leaves go straight through; waiting happens only on an RbfxHostPage with work in
        // flight and the leave gate on.
        if (page is not RbfxHostPage host || !host.HostWorkInFlight || !RbfxHostPage.HostLeaveGateOn)
        {
            await GoAsync(route);
            return;
        }
        if (_leaving)
        {
            return;
        }
        _leaving = true;
        // Content and top bar are disabled during the wait; tab buttons call GoAsync directly and
        // do not pass through this method.
        _content.IsEnabled = false;
        _topBar.IsEnabled = false;
        try
        {
            await host.WaitHostWorkBeforeLeaveAsync(where);
            await GoAsync(route);
        }
        finally
        {
            _content.IsEnabled = true;
            _topBar.IsEnabled = true;
            _leaving = false;
        }
    }

    public static Task<bool> GoAsync(string route)
    {
        // Navigation runs through ShellNav.RunAsync with a log label; the "//" prefix makes the
        // Shell route absolute.
        return ShellNav.RunAsync("帯 → //" + route, () => GoInGateAsync(route));
    }

    private static async Task GoInGateAsync(string route)
    {
        await ShellNav.GoCoreAsync("//" + route);
    }

    /// <summary>OS の戻る。《 があればそれを押し、無ければスタジオへ（スタジオ自身では扱わない）。</summary>
    public bool HandleOsBack()
    {
        Button? back = _backButton;
        if (back is not null)
        {
            // When the button is disabled, e.g. during a leave wait, the key is still consumed but
            // nothing happens.
            if (back.IsEnabled)
            {
                ((IButtonController)back).SendClicked();
            }
            return true;
        }
        if (_route == "home")
        {
            // False on the home tab leaves the key to the system.
            return false;
        }
        Console.WriteLine("[Chrome] " + _route + "：OS の戻る → スタジオへ");
        // Other main tabs go home; the navigation is not awaited, so true is returned at once.
        _ = GoAsync("home");
        return true;
    }

    public static string TabTitles()
    {
        // Joins the current localized tab titles with "・".
        return string.Join("・", Tabs.Select(t => t.Title()));
    }
}
