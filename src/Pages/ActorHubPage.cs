/*
 * Shows built-in sample actors and the user's own actors as tappable cards in two grids whose
 * column count follows the page width. RefreshAsync reloads both lists and rebuilds every card
 * view; LayoutCards then places the cards, and it runs again on each size change but re-fills the
 * grids only when the column count changes. A card either opens its actor through OpenAsync, which
 * hands the id to DemoPage and navigates, or shows the tier prompt when the subscription does not
 * allow it. The _opening flag, cleared in OnAppearing, lets only one open run at a time.
 */
using System.Diagnostics;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using NorroRia.Billing;
using NorroRia.Localization;
using NorroRia.Storage;
using NorroRia.Ui;
using NorroRia.Utilities;

namespace NorroRia.Pages;

// アクターの一覧。見本（アプリの中に最初から入っている人）と、自分で作った人。
// 頁の幅に合わせて 2〜8 列に並べ、画が無い札は印を出す。
public sealed partial class ActorHubPage : ContentPage
{
    /// <summary>
    /// A column is added for each CardMinWidth plus CardGap of usable width. Pad is the inset on
    /// each side and also sets the heading font size, and CardGap also sets card padding and corner
    /// radius.
    /// </summary>
    private const double CardMinWidth = 140;
    private const double CardGap = 10;
    private const double Pad = 16;

    private readonly VerticalStackLayout _list;
    private readonly Grid _sampleGrid;
    private readonly Grid _mineGrid;
    private readonly Label _mineEmpty;
    private readonly Label _tierNote;
    private readonly List<View> _sampleCards;
    private readonly List<View> _mineCards;
    /// <summary>
    /// It is -1 before the first layout and 0 after RefreshAsync, and a real count is always 2 to
    /// 8, so the next LayoutCards always rebuilds the grids.
    /// </summary>
    private int _cols = -1;            // 現在の列数
    /// <summary>
    /// It is cleared only on OpenAsync's failure paths and in OnAppearing, so any tap made while an
    /// open is in progress is dropped.
    /// </summary>
    private bool _opening;             // 開きかけの間の二度がけを防ぐ
    internal IReadOnlyList<ActorStore.Actor> Samples { get; private set; } = [];
    internal IReadOnlyList<ActorStore.Actor> Mine { get; private set; } = [];
    internal int Columns => _cols;

    private static Label Heading(string text) => new()
    {
        Text = text, FontSize = 16, FontAttributes = FontAttributes.Bold,
        Margin = new Thickness(0, 8, 0, 0)
    };

    public ActorHubPage()
    {
        Title = Str.Tab_Actor;
        _list = new VerticalStackLayout { Padding = new Thickness(Pad, 12), Spacing = 8 };
        _list.Add(new Label { Text = Str.ActorList_Intro, FontSize = 14,
                              TextColor = Theme.Muted, LineBreakMode = LineBreakMode.WordWrap });
        _sampleCards = new List<View>();
        _mineCards = new List<View>();
        _sampleGrid = new Grid { ColumnSpacing = CardGap, RowSpacing = CardGap };
        _mineGrid = new Grid { ColumnSpacing = CardGap, RowSpacing = CardGap };
        _mineEmpty = new Label { Text = Str.ActorList_MineEmpty, FontSize = 13,
                                 TextColor = Theme.Muted, LineBreakMode = LineBreakMode.WordWrap };
        _list.Add(Heading(Str.ActorList_Samples));
        _list.Add(_sampleGrid);
        // 無償の段では見本の顔だけ使えることを、見本の札の下で言う
        _tierNote = new Label { Text = Str.Tier_FaceSampleOnly, FontSize = 13, AutomationId = "actor_tier_note",
                                TextColor = Theme.Muted, LineBreakMode = LineBreakMode.WordWrap };
        _list.Add(_tierNote);
        _list.Add(Heading(Str.ActorList_Mine));
        _list.Add(_mineEmpty);
        _list.Add(_mineGrid);

        // The detailed tools, one row each; makeup and clothes need the dress-up feature, and the
        // face scan, offered only on iOS and Android, needs FaceAnyActor.
        _list.Add(Heading(Str.ActorList_Tools));
        // 顔を撮る頁は殻が隠しているので、出してから行を置く（隠した頁へは移れない）。
        foreach (var c in Shell.Current?.Items.SelectMany(i => i.Items).SelectMany(s => s.Items)
                     .Where(c => c.Route == "faceLandmarker") ?? []) c.IsVisible = true;
        var scan = DeviceInfo.Current.Platform == DevicePlatform.iOS || DeviceInfo.Current.Platform == DevicePlatform.Android;
        _list.Add(Row("\uF5BE", Str.Shell_FaceCapture, Str.Actor_FaceDesc, "faceLandmarker", scan ? Feature.FaceAnyActor : null));
        _list.Add(Row("\uF5BE", Str.Shell_Makeup, Str.Actor_MakeupDesc, "makeup", Feature.Dressup));
        _list.Add(Row("\uF5BE", Str.Shell_ClothingDesign, Str.Actor_WardrobeDesc, "clothingDesign", Feature.Dressup));
        Content = new ScrollView { Content = _list };
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        if (AppChrome.PassingThrough) return;
        // Coming back to this page means the earlier open has ended, so the guard is released
        // here, because OpenAsync leaves it set when it succeeds.
        _opening = false;
        AppChrome.ActorChildReturn = null;
        await RefreshAsync();
        // _checkStarted is static, so the self-check runs once per process even though the page
        // appears many times.
        if (Environment.GetEnvironmentVariable("ATOI_AUTORUN") == "actor-studio"
            && !_checkStarted) { _checkStarted = true; await ActorCheckAsync(); }
    }

    internal async Task RefreshAsync()
    {
        Samples = await ActorStore.SamplesAsync();
        Mine = ActorStore.ListMine();

        _sampleCards.Clear();
        // The first sample, sample_a1, is the only card never locked; every other sample needs
        // FaceAnyActor.
        foreach (var a in Samples)
            _sampleCards.Add(Card(a.Name, a.Thumb, a.ThumbIsFile, "actor_card_" + a.Id, () => OpenAsync(a.Id),
                lockedBy: a.Id == "sample_a1" ? null : Feature.FaceAnyActor));

        _mineCards.Clear();
        // The "new" card always leads the user's list, so the mine grid always has at least one
        // card even when _mineEmpty is shown.
        _mineCards.Add(Card(Str.ActorList_New, null, false, "actor_card_new", () => OpenAsync("new"),
            "\uF10A", Feature.CreateScene));
        foreach (var a in Mine)
            _mineCards.Add(Card(a.Name, a.Thumb, a.ThumbIsFile, "actor_card_" + a.Id, () => OpenAsync(a.Id),
                lockedBy: Feature.Dressup));

        _mineEmpty.IsVisible = Mine.Count == 0;
        _tierNote.IsVisible = !FeatureTiers.Allows(Feature.FaceAnyActor);
        // Zeroing the count forces LayoutCards to re-fill both grids with the new card lists even
        // when the width has not changed.
        _cols = 0;
        LayoutCards();
        Console.WriteLine($"[ActorList] 見本 {Samples.Count}（画 {Samples.Count(s => s.Thumb != null)}）・自分のアクター {Mine.Count}・列 {_cols}");
    }

    protected override void OnSizeAllocated(double width, double height)
    {
        base.OnSizeAllocated(width, height);
        LayoutCards();
    }

    private void LayoutCards()
    {
        if (Width <= 0) return;
        // The extra CardGap accounts for n cards having only n − 1 gaps. For example, width 800
        // gives (800 − 32 + 10) / 150 = 5.18, so 5 columns, and width 300 gives 1.85, which is
        // clamped up to 2.
        var cols = Math.Clamp((int)((Width - Pad * 2 + CardGap) / (CardMinWidth + CardGap)), 2, 8);
        // Skipping an unchanged count keeps repeated size callbacks from tearing down and
        // re-adding every card.
        if (cols == _cols) return;
        _cols = cols;
        Fill(_sampleGrid, _sampleCards, cols);
        Fill(_mineGrid, _mineCards, cols);
    }

    private static void Fill(Grid grid, List<View> cards, int cols)
    {
        grid.Children.Clear();
        grid.ColumnDefinitions.Clear();
        grid.RowDefinitions.Clear();
        for (var c = 0; c < cols; c++)
            grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        // This is ceiling division: 9 cards in 5 columns gives (9 + 4) / 5 = 2 rows, and card 7
        // lands at column 2, row 1.
        var rows = (cards.Count + cols - 1) / cols;
        for (var r = 0; r < rows; r++)
            grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        for (var i = 0; i < cards.Count; i++)
            grid.Add(cards[i], i % cols, i / cols);
    }

    private View Card(string name, string? thumb, bool thumbIsFile, string automationId, Func<Task> open,
        string? glyph = null, Feature? lockedBy = null)
    {
        // A tier that lacks the feature still shows the card, but adds the padlock to the name and
        // replaces the open action with the tier prompt.
        if (lockedBy is { } lf && !FeatureTiers.Allows(lf))
        {
            name = "🔒 " + name;
            open = () => TierLock.ShowAsync(this, lf);
        }

        View face;
        // thumbIsFile chooses between a path on disk, read whole into memory each time the stream
        // is requested, and a file inside the app package.
        if (thumb != null)
        {
            face = new Image
            {
                Aspect = Aspect.AspectFill,
                HeightRequest = 186,
                Source = thumbIsFile
                    ? ImageSource.FromStream(() => new MemoryStream(File.ReadAllBytes(thumb)))
                    : ImageSource.FromStream(_ => FileSystem.OpenAppPackageFileAsync(thumb))
            };
        }
        else
        {
            // With no image, a glyph stands in: the default glyph in the muted colour, or a
            // supplied glyph in the accent colour.
            face = new Label
            {
                Text = glyph ?? "\uF5BE", FontFamily = "FluentUI", FontSize = 44,
                TextColor = glyph == null ? Theme.Muted : Theme.Accent, HeightRequest = 186,
                HorizontalTextAlignment = TextAlignment.Center, VerticalTextAlignment = TextAlignment.Center,
                BackgroundColor = Theme.Surface2
            };
        }

        var title = new Label
        {
            Text = name, FontSize = 14, FontAttributes = FontAttributes.Bold,
            Padding = new Thickness(CardGap, 6, CardGap, 8), LineBreakMode = LineBreakMode.WordWrap, MaxLines = 2
        };
        var hit = new Button
        {
            BackgroundColor = Colors.Transparent, Text = "", BorderWidth = 0, Padding = 0, CornerRadius = 10,
            AutomationId = automationId
        };
        SemanticProperties.SetDescription(hit, name);
        hit.Clicked += async (_, _) => await open();

        var body = new Grid();
        body.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        body.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        body.Add(face, 0, 0);
        body.Add(title, 0, 1);
        // The transparent button is added last and spans both rows, so it sits above the image and
        // the title and takes every tap on the card.
        body.Add(hit, 0, 0);
        Grid.SetRowSpan(hit, 2);

        var card = new Border
        {
            Content = body, Padding = 0, BackgroundColor = Theme.Surface, Stroke = Theme.Line, StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = 10 }
        };
        // 画の高さは札の幅の 4/3 に合わせる
        card.SizeChanged += (_, _) =>
        {
            // A card 150 wide asks for an image 200 high. The one-unit tolerance keeps rounding
            // jitter from resetting the request and starting another layout pass.
            if (card.Width <= 0) return;
            var h = Math.Round(card.Width * 4 / 3);
            if (Math.Abs(face.HeightRequest - h) > 1) face.HeightRequest = h;
        };
        return card;
    }

    internal async Task OpenAsync(string id)
    {
        // On success _opening stays set until OnAppearing clears it, so the whole trip to the
        // tailoring screen counts as one open.
        if (_opening) return;
        _opening = true;
        DemoPage.PendingStartTick = Stopwatch.GetTimestamp();
        await StarterAssets.EnsureInstalledAsync(m => Console.WriteLine(m));
        // Sample actors also need the sample pack; if that prompt returns false, the guard is
        // cleared so the card can be tapped again.
        if (StarterAssets.SampleActors.Contains(id)
            && !await PackPrompt.EnsureSamplesAsync(this, null, m => Console.WriteLine(m)))
        {
            _opening = false;
            return;
        }
        DemoPage.PendingStart = "actor:" + id;
        // The target reaches DemoPage through PendingStart with an "actor:" prefix, and the guard
        // is released only if navigation reports failure.
        if (!await DemoPage.GoWithPendingAsync("アクターのカード " + id)) _opening = false;
    }

    private View Row(string glyph, string title, string desc, string route, Feature? lockedBy = null)
    {
        // Row builds a tappable line in three columns: a glyph, a title above a description, and a
        // trailing glyph. A locked row shows the tier prompt instead of navigating to //route.
        var locked = lockedBy is { } f && !FeatureTiers.Allows(f);
        if (locked) title = "🔒 " + title;

        var grid = new Grid { ColumnSpacing = 14, Padding = new Thickness(14, 12) };
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        grid.Add(new Label
        {
            Text = glyph, FontFamily = "FluentUI", FontSize = 28, TextColor = Theme.Accent,
            VerticalOptions = LayoutOptions.Center, LineHeight = 1
        }, 0, 0);

        var text = new VerticalStackLayout { Spacing = 2, VerticalOptions = LayoutOptions.Center };
        text.Add(new Label { Text = title, FontSize = 17, FontAttributes = FontAttributes.Bold });
        text.Add(new Label { Text = desc, FontSize = 13, TextColor = Theme.Muted, LineBreakMode = LineBreakMode.WordWrap });
        grid.Add(text, 1, 0);

        grid.Add(new Label
        {
            Text = "\uF2B1", FontFamily = "FluentUI", FontSize = 20, TextColor = Theme.Muted,
            VerticalOptions = LayoutOptions.Center, LineHeight = 1
        }, 2, 0);

        var hit = new Button
        {
            BackgroundColor = Colors.Transparent, Text = "", BorderWidth = 0, Padding = 0, CornerRadius = 10,
            AutomationId = "actor_" + route
        };
        SemanticProperties.SetDescription(hit, title);
        hit.Clicked += async (_, _) =>
        {
            if (locked) await TierLock.ShowAsync(this, lockedBy!.Value);
            else await ShellNav.GoAsync("//" + route, "アクターの頁の行");
        };
        grid.Add(hit, 0, 0);
        Grid.SetColumnSpan(hit, 3);

        return new Border
        {
            Content = grid, Padding = 0, BackgroundColor = Theme.Surface, Stroke = Theme.Line, StrokeThickness = 1,
            StrokeShape = new RoundRectangle { CornerRadius = 10 }
        };
    }
}
