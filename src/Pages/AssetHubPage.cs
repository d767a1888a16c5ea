/*
 * Shows the app's built-in assets as a grid of square picture cards, filtered by a kind chip row
 * and, for motions only, a group chip row. It also holds a self-test that runs once per process.
 * Refresh picks the assets into _shown, then LayoutCards works out the column count from the page
 * width and places cached cards. Card builds each tile, and a tap on it opens either the new-set
 * flow or the detail view. OnAppearing reloads the catalog, clears the card cache and rebuilds
 * everything. An environment variable can then start the self-test, which opens previews, takes
 * screenshots and compares display names.
 */
using NorroRia.Studio;
using NorroRia.Ui;

using Colors = Microsoft.Maui.Graphics.Colors;
using Grid = Microsoft.Maui.Controls.Grid;
using Style = Microsoft.Maui.Controls.Style;
using NorroRia.Rbfx;
using NorroRia.Billing;
using NorroRia.Localization;

namespace NorroRia.Pages;

// アプリに入っている品物の 帳場
public sealed partial class AssetHubPage : ContentPage
{
    /// <summary>
    /// Static, so the self-test starts at most once per process even when the page appears again.
    /// Both self-test variants share this flag, so only one of them runs.
    /// </summary>
    static bool _checkStarted;
    /// <summary>
    /// Self-test counters kept across the whole run and printed in the summary.
    /// </summary>
    static int _ng, _clip;

    /// <summary>
    /// Layout sizes in device units. LayoutCards uses the minimum card width and the gap to choose
    /// a column count, and Pad is applied on both sides.
    /// </summary>
    const double CardMinWidth = 110;
    const double CardGap = 8;
    const double Pad = 16;
    const double RowThumbSize = 72;

    readonly VerticalStackLayout _list;
    private readonly VerticalStackLayout _dlRows = new() { Spacing = 6 };
    private readonly Label _dlStatus = new() { FontSize = 13, TextColor = Theme.Muted, LineBreakMode = LineBreakMode.WordWrap };
    readonly Dictionary<string, string> _dlThumbs = new(StringComparer.Ordinal);
    readonly ChipRow _kindChips;
    readonly ChipRow _groupChips;
    readonly Label _summary;
    readonly Grid _grid;
    /// <summary>
    /// Cards are reused by asset key across re-layouts so that resizing does not rebuild every
    /// thumbnail. OnAppearing empties it so that names and thumbnails are rebuilt from the fresh
    /// catalog.
    /// </summary>
    readonly Dictionary<string, View> _cardCache = new(StringComparer.Ordinal);
    List<NorroRia.Studio.AssetCatalog.Asset> _shown = new();
    Border? _dlBox;
    Plugin.Maui.Audio.IAudioPlayer? _sound;
    PreviewSheetState _pv;
    string _kind = "set";
    string _group = "";
    int _cols;
    /// <summary>
    /// The preview-open guard. It is cleared on each appearance and before each self-test open so
    /// that an earlier open that never finished cannot block later ones.
    /// </summary>
    bool _opening;
    private bool _dlBusy;
    private int _dlShownGen = -1;

    internal string KindForCheck => _kind;
    internal string GroupForCheck => _group;
    internal int Columns => _cols;
    internal IReadOnlyList<NorroRia.Studio.AssetCatalog.Asset> ShownForCheck => _shown;
    internal ChipRow KindChipsForCheck => _kindChips;
    internal ChipRow GroupChipsForCheck => _groupChips;
    internal Grid GridForCheck => _grid;

    internal const bool ProductionDownloads = true;

    // 点検用のそなえつけ。ふつうに使うときは 動かない。
    static string ShotDir => Path.Combine(Path.GetTempPath(), "evsalia_assets");
    static void Log(string m) => Console.WriteLine(m);
    static void Ng(string m) { _ng++; Log("[AssetCheck] NG " + m); }
    static string Where => Shell.Current.CurrentState.Location.OriginalString;

    static async Task<bool> WaitAsync(Func<bool> cond, int seconds)
    {
        // Polls every 100 ms, ten times per second requested, then checks once more. With seconds
        // = 0 the condition is checked only once.
        for (int i = 0; i < seconds * 10; i++) { if (cond()) return true; await Task.Delay(100); }
        return cond();
    }

    // このそなえつけは任意。出来なくても ここで落としてはいけない
    async Task AssetCheckAsync()
    {
        // Any exception is counted as one NG and logged instead of escaping, because the self-test
        // must never bring the page down.
        try
        {
            await RunAssetCheckAsync();
        }
        catch (Exception ex)
        {
            Log($"[AssetCheck] NG 例外で止まった：{ex}");
            _ng++;
        }
        finally
        {
            // 調整版の名を、続く点検へ持ち込まない
            DemoPage.TailorNameForCheck = null;
            Log("[AssetCheck] 画の置き場：" + ShotDir);
            Log($"[AssetCheck] まとめ：NG {_ng}・字の欠け {_clip}");
            Log("[AssetCheck] ===== 終わり =====");
        }
    }

    async Task<(DemoPage? demo, double sec)> OpenViewAsync(NorroRia.Studio.AssetCatalog.Asset a)
    {
        var tcs = new TaskCompletionSource<string>();
        // The completion source is registered before the open starts so that DemoPage can report
        // its outcome to this waiter.
        DemoPage.AssetPreviewStarted = tcs;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        _opening = false;
        await OpenPreviewAsync(a);
        // 600000 ms is the ten-minute limit named in the log line.
        if (await Task.WhenAny(tcs.Task, Task.Delay(600000)) != tcs.Task)
        {
            Ng(a.Key + "：10 分待っても 3D で見るが開かない");
            return (null, 0);
        }
        DemoPage.AssetPreviewStarted = null;
        var demo = DemoPage.Instance;
        // The open counts as a success only if a DemoPage instance exists and its reported text
        // starts with the checked prefix. Any other text is logged as the NG reason.
        if (demo is null || !tcs.Task.Result.StartsWith("開いた", StringComparison.Ordinal))
        {
            Ng(a.Key + "：" + tcs.Task.Result);
            return (null, 0);
        }
        await WaitAsync(() => demo.AssetPreviewReadyForCheck, 60);
        // The elapsed time is taken before the 1.2 s settling delay, so that delay is not part of
        // the measured open time.
        double sec = sw.Elapsed.TotalSeconds;
        await Task.Delay(1200);
        return (demo, sec);
    }

    static async Task BackToAssetsAsync(DemoPage demo, string key)
    {
        demo.PressBackHome();
        // Waits up to 15 s for the shell route to start with //assets. After that it checks that
        // the 3D view really turned off.
        if (!await WaitAsync(() => Where.StartsWith("//assets", StringComparison.Ordinal), 15))
            Ng(key + "：← でアセットの頁に戻らない（" + Where + "）");
        if (demo.AssetViewOn) Ng(key + "：戻った後も 3D で見るの形のまま");
        await Task.Delay(1200);
    }

    // 名前の全件比べ：アプリの題と、台帳に入った題が 同じか ちがうかを数えて印す
    static async Task CompareNamesAsync(IReadOnlyList<NorroRia.Studio.AssetCatalog.Asset> all)
    {
        int same = 0, diff = 0;
        // Counts matches and mismatches only. A kind missing from the app is reported through Ng
        // instead and does not count as a difference.
        void Check(NorroRia.Studio.AssetCatalog.Asset a, string? expected, string? actual)
        {
            if (expected == actual) same++;
            else diff++;
        }
        var sets = await NorroRia.Motion.StageSetCatalog.LoadAsync();
        var mover = (await NorroRia.Motion.MotionLibrary.LoadAllAsync())
            .ToDictionary(m => m.Name, StringComparer.Ordinal);
        foreach (var a in all)
        {
            switch (a.Kind)
            {
                case "set":
                    Check(a, sets.DisplayNameOf(a.Id), a.Name.Value); break;
                case "light":
                    var p = NorroRia.Rbfx.LightingPresets.BuiltIn.FirstOrDefault(x => x.Id == a.Id);
                    if (p is null) { Ng(a.Key + "：灯の組がアプリに無い"); break; }
                    Check(a, DemoPage.LightPresetName(p), a.Name.Value); break;
                case "hair":
                    Check(a, DemoPage.WigName(a.Id + ".glb"), a.Name.Value); break;
                case "outfit":
                    Check(a, DemoPage.OutfitName(a.Id), a.Name.Value); break;
                case "motion":
                    if (!mover.TryGetValue(a.Id, out var info)) { Ng(a.Key + "：振りがアプリに無い"); break; }
                    // A motion is compared only when its display names include "ja", and then
                    // against the asset's Ja name. Motions without it are left out of both counts.
                    if (info.Display is { } d && d.ContainsKey("ja"))
                        Check(a, info.DisplayName("ja"), a.Name.Ja);
                    break;
            }
        }
        Log($"[AssetCheck] 名前の比べ：同じ {same}・違う {diff}");
    }

    static async Task Shot(Page page, string dir, string name)
    {
        var t = ShotCore(page, dir, name);
        // The capture gets 5 s. After that it is logged as skipped and the test moves on, though
        // ShotCore itself is not cancelled.
        if (await Task.WhenAny(t, Task.Delay(5000)) != t)
            Log("[AssetCheck] " + name + "：画が 5 秒で撮れない（飛ばす）");
    }
    static async Task ShotCore(Page page, string dir, string name)
    {
        try
        {
            // Only a ContentPage's Content can be captured here. Other pages, or a null capture,
            // write no file.
            var v = (page as ContentPage)?.Content;
            if (v is not null && await v.CaptureAsync() is { } shot)
            {
                await using var s = await shot.OpenReadAsync(Microsoft.Maui.Media.ScreenshotFormat.Png);
                await using var f = File.Create(Path.Combine(dir, name + ".png"));
                await s.CopyToAsync(f);
            }
        }
        catch (Exception ex) { Log("[AssetCheck] " + name + "：画を撮れない " + ex.Message); }
    }

    public AssetHubPage()
    {
        Title = Str.Tab_Assets;
        _list = new VerticalStackLayout { Padding = new Thickness(Pad, 12), Spacing = 8 };
        _list.Add(new Label { Text = Str.Assets_Intro, FontSize = 14,
                              TextColor = Theme.Muted, LineBreakMode = LineBreakMode.WordWrap });
        _list.Add(BuildDownloadBox());
        _kindChips = new ChipRow { Title = "" };
        _groupChips = new ChipRow { Title = "" };
        _summary = new Label { FontSize = 13, TextColor = Theme.Muted, LineBreakMode = LineBreakMode.WordWrap };
        _grid = new Grid { ColumnSpacing = CardGap, RowSpacing = CardGap };
        _list.Add(_kindChips);
        _list.Add(_groupChips);
        _list.Add(_summary);
        _list.Add(_grid);

        // Picking a kind clears the group filter, because groups only apply to motions.
        _kindChips.Picked += id =>
        {
            _kind = id;
            _group = "";
            Refresh();
        };
        _groupChips.Picked += id =>
        {
            // The "all" chip is stored as an empty group, which Refresh reads as no filter.
            _group = id == "all" ? "" : id;
            Refresh();
        };
        Content = new ScrollView { Content = _list };
    }

    protected override async void OnAppearing()
    {
        base.OnAppearing();
        // While the chrome is passing through, the page skips all loading and the self-test.
        if (AppChrome.PassingThrough) return;
        _opening = false;   // 帰ってきたとき、前回の詰めが残っていたら、いつまでも開けないので明ける
        await NorroRia.Studio.AssetCatalog.LoadAsync();
        NorroRia.Studio.AssetCatalog.RefreshMine();
        _cardCache.Clear();
        UpdateKindChips();
        Refresh();
        // Not awaited, so the grid is shown without waiting for the download list.
        RefreshDownloadsAsync(false);
        // 点検用のそなえつけ（いちどだけ）
        if (Environment.GetEnvironmentVariable("EVSALIA_AUTORUN") == "asset-hub" && !_checkStarted)
        {
            _checkStarted = true;
            await AssetCheckAsync();
        }
        if (Environment.GetEnvironmentVariable("EVSALIA_AUTORUN") == "set-builder" && !_checkStarted)
        {
            _checkStarted = true;
            await SetBuilderCheckAsync();
        }
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();
        StopSound();
    }

    void UpdateKindChips()
    {
        // The "myset" chip always comes first. Its count is the user's own sets, and every other
        // chip counts catalog assets of its kind.
        var kinds = new[] { "myset" }.Concat(NorroRia.Studio.AssetCatalog.Kinds);
        _kindChips.SetItems(kinds.Select(k => new PickItem(k,
            $"{NorroRia.Studio.AssetCatalog.KindName(k)} {(k == "myset" ? NorroRia.Studio.AssetCatalog.Mine.Count : NorroRia.Studio.AssetCatalog.All.Count(a => a.Kind == k))}")).ToList());
    }

    internal void ShowKindForCheck(string kind)
    {
        _kind = kind;
        _group = "";
        Refresh();
    }

    internal void Refresh()
    {
        _kindChips.Select(_kind);
        bool motion = _kind == "motion";
        _groupChips.IsVisible = motion;
        if (motion)
        {
            // Group chips list only motion groups that at least one motion asset carries, each
            // with its count. For example, a group tagged on 5 motions appears as its name
            // followed by 5.
            var mine = NorroRia.Studio.AssetCatalog.All.Where(a => a.Kind == "motion").ToList();
            _groupChips.SetItems(new[] { new PickItem("all", Str.Assets_GroupAll) }
                .Concat(NorroRia.Studio.AssetCatalog.MotionGroups
                    .Where(g => mine.Any(a => a.Tags.Contains(g)))
                    .Select(g => new PickItem(g, $"{NorroRia.Studio.AssetCatalog.TagName(g)} {mine.Count(a => a.Tags.Contains(g))}")))
                .ToList());
            // The selection is restored so that the chip row matches _group after SetItems
            // replaces the items.
            _groupChips.Select(_group.Length == 0 ? "all" : _group);
        }
        // For "myset" the new-set placeholder card is always placed first. Other kinds are
        // filtered by kind and, if a group is set, by tag.
        _shown = _kind == "myset"
            ? new[] { NewSetCard }.Concat(NorroRia.Studio.AssetCatalog.Mine).ToList()
            : NorroRia.Studio.AssetCatalog.All.Where(a => a.Kind == _kind
                && (_group.Length == 0 || a.Tags.Contains(_group))).ToList();
        _summary.Text = _kind == "myset"
            ? Str.MySet_Summary(NorroRia.Studio.AssetCatalog.Mine.Count)
            : Str.Assets_Summary(NorroRia.Studio.AssetCatalog.KindName(_kind), _shown.Count);
        // Without this reset, switching to another kind with the same count and the same width
        // would pass the early return in LayoutCards and leave the old cards showing.
        _cols = 0; // 列数を取り直して並べ直す（べつの幅で 1 回取った列数を保たない）
        LayoutCards();
        Console.WriteLine($"[AssetHub] 種類 {_kind}{(_group.Length > 0 ? "・" + _group : "")}：{_shown.Count} 件・列 {_cols}");
    }

    protected override void OnSizeAllocated(double width, double height)
    {
        base.OnSizeAllocated(width, height);
        LayoutCards();
    }

    void LayoutCards()
    {
        // Before the first size allocation Width is not positive, so no layout happens yet.
        // OnSizeAllocated calls this again later.
        if (Width <= 0) return;
        // For example, width 400 gives (400 − 32 + 8) / 118 = 3.18, so 3 columns. Width 200 gives
        // 1.49, which is clamped up to 2, and widths above about 1000 give at most 8.
        int cols = Math.Clamp((int)((Width - Pad * 2 + CardGap) / (CardMinWidth + CardGap)), 2, 8);
        // Skips the rebuild when neither the column count nor the number of cards has changed, for
        // example on a height-only resize.
        if (cols == _cols && _grid.Children.Count == _shown.Count) return;
        _cols = cols;
        _grid.Children.Clear();
        _grid.ColumnDefinitions.Clear();
        _grid.RowDefinitions.Clear();
        for (int i = 0; i < cols; i++) _grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        // This is ceiling division. For example, 7 cards in 3 columns give (7 + 2) / 3 = 3 rows.
        int rows = (_shown.Count + cols - 1) / cols;
        for (int i = 0; i < rows; i++) _grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        for (int i = 0; i < _shown.Count; i++)
        {
            var a = _shown[i];
            if (!_cardCache.TryGetValue(a.Key, out var card)) _cardCache[a.Key] = card = Card(a);
            _grid.Add(card, i % cols, i / cols);
        }
    }

    static Microsoft.Maui.Controls.View Thumb(NorroRia.Studio.AssetCatalog.Asset a, double height)
    {
        // A rooted path is read from disk, and any other path is opened from the app package.
        // Assets without a thumbnail get a glyph label of the same height instead.
        if (a.Thumb is { } src)
            return new Image
            {
                Aspect = Aspect.AspectFill,
                HeightRequest = height,
                Source = Path.IsPathRooted(src)
                    ? ImageSource.FromFile(src)
                    : ImageSource.FromStream(_ => FileSystem.OpenAppPackageFileAsync(src)),
            };
        return new Label
        {
            Text = a == NewSetCard ? "\uF10A" : a.Kind == "sound" ? "\uEB43" : "\uF336",
            FontFamily = "FluentUI",
            FontSize = 40,
            TextColor = Theme.Muted,
            HeightRequest = height,
            HorizontalTextAlignment = TextAlignment.Center,
            VerticalTextAlignment = TextAlignment.Center,
            BackgroundColor = Theme.Surface2,
        };
    }

    Microsoft.Maui.Controls.View Card(NorroRia.Studio.AssetCatalog.Asset a)
    {
        var face = Thumb(a, 120);
        var label = new Label
        {
            Text = a == NewSetCard ? NorroRia.Billing.TierLock.Label(Str.MySet_NewCard, NorroRia.Billing.Feature.SetAndEdit) : a.Name.Value,
            FontSize = 12,
            FontAttributes = FontAttributes.Bold,
            Padding = new Thickness(8, 5, 8, 7),
            LineBreakMode = LineBreakMode.WordWrap,
            MaxLines = 2,
        };
        // The transparent button is added after the face and the label and spans both rows. It
        // sits on top, so a tap anywhere on the card hits it.
        var tapAsset = new Button { AutomationId = "asset_card_" + a.Kind + "_" + a.Id, BackgroundColor = Colors.Transparent, Text = "", BorderWidth = 0, Padding = 0, CornerRadius = 10 };
        SemanticProperties.SetDescription(tapAsset, a == NewSetCard ? Str.MySet_NewCard : a.Name.Value);
        // The new-set card opens its flow only if the tier check for SetAndEdit passes. Any other
        // card opens its detail view.
        tapAsset.Clicked += async (_, _) => { if (a == NewSetCard) { if (TierLock.Check(this, Feature.SetAndEdit)) await ShowNewSetAsync(); } else { await ShowDetailAsync(a); } };
        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));
        grid.Add(face, 0, 0);
        grid.Add(label, 0, 1);
        grid.Add(tapAsset, 0, 0);
        Grid.SetRowSpan(tapAsset, 2);
        var card = new Border
        {
            Content = grid,
            Padding = 0,
            BackgroundColor = Theme.Surface,
            Stroke = Theme.Line,
            StrokeThickness = 1,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = 10 },
        };
        // Sets the thumbnail height to the card's rounded width so the picture stays square as
        // columns change. The 1-unit tolerance avoids setting it again for rounding noise, which
        // would trigger another layout pass.
        card.SizeChanged += (_, _) =>
        {
            if (card.Width <= 0) return;
            double h = Math.Round(card.Width);        // まったく 正方形へ
            if (Math.Abs(face.HeightRequest - h) > 1) face.HeightRequest = h;
        };
        return card;
    }
}
