/*
 * Shows a titled, horizontally scrolling strip of pickable tiles and keeps one of them
 * highlighted. Subclasses only supply MakeTile, which returns the tile's root view, its tap button
 * and an Apply callback that draws it on or off; PickRow owns building, the Id-to-tile map and
 * selection. SetItems stores a copy and builds at once unless the subclass defers building until
 * Activate. Select works before or after building because each Build reapplies the stored
 * selection. Taps on usable tiles raise Picked with the item Id, while locked tiles open a plan
 * notice and never raise Picked.
 */
using NorroRia.Billing;
using NorroRia.Diagnostics;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;

namespace NorroRia.Ui;

/// <summary>並びに出す選べる一枚</summary>
public sealed record PickItem(
    string Id,
    string Label,
    string? Thumb = null,
    // 今のプランで使えない時に鍵をかける機能
    Feature? Lock = null)
{
    /// <summary>
    /// True only when a Lock is set and FeatureTiers does not allow it, so an item with no Lock is
    /// never locked.
    /// </summary>
    public bool Locked => Lock is { } f && !FeatureTiers.Allows(f);
}

/// <summary>横に回して見る選びの並び</summary>
public abstract class PickRow : VerticalStackLayout
{
    /// <summary>
    /// 見出しの横に説明の印を置く。一度だけ差し替える。
    /// </summary>
    public string? HelpId
    {
        get => _helpId;
        set
        {
            // Only the first non-empty value takes effect; after the swap _title sits inside the
            // row from HelpTip.Row rather than directly in Children, so a second swap could not
            // find it.
            if (_helpId is not null || string.IsNullOrEmpty(value)) return;
            _helpId = value;
            var i = Children.IndexOf(_title);
            Children.RemoveAt(i);
            Children.Insert(i, HelpTip.Row(_title, value));
        }
    }

    private readonly Label _title = new() { FontSize = 12, FontAttributes = FontAttributes.Bold };
    private readonly HorizontalStackLayout _strip = new() { Spacing = 6 };
    private readonly ScrollView _scroll;
    /// <summary>
    /// Maps item Id to its built tile using ordinal comparison; with duplicate Ids the last tile
    /// built wins here, though every tile stays in the strip.
    /// </summary>
    private readonly Dictionary<string, Tile> _tiles = new(StringComparer.Ordinal);
    private IReadOnlyList<PickItem> _items = Array.Empty<PickItem>();
    /// <summary>
    /// Kept even when no tile exists yet, so a later Build can highlight it.
    /// </summary>
    private string? _selected;
    /// <summary>
    /// Set by the first Build; after that SetItems rebuilds at once even in deferred rows.
    /// </summary>
    private bool _built;
    private string? _helpId;

    protected abstract Tile MakeTile(PickItem item);

    /// <summary>true なら Activate まで枚を作らない</summary>
    protected virtual bool DeferBuild => false;

    protected PickRow()
    {
        _scroll = new ScrollView { Orientation = ScrollOrientation.Horizontal, HorizontalScrollBarVisibility = ScrollBarVisibility.Never };
        _scroll.Content = _strip;
        Spacing = 2;
        Children.Add(_title);
        Children.Add(_scroll);
    }

    public string Title { get => _title.Text; set => _title.Text = value; }

    public IReadOnlyList<PickItem> Items => _items;

    public string? Selected => _selected;

    /// <summary>今作られている枚数</summary>
    public int BuiltCount => _tiles.Count;

    /// <summary>
    /// 並んでいる中身を差し替える。
    /// 中身が同じなら行は作り替えない。
    /// </summary>
    public void SetItems(IReadOnlyList<PickItem> items)
    {
        // Records compare by value, so a list with the same Ids, labels, thumbs and locks in the
        // same order skips the rebuild and keeps the scroll position and highlight.
        if (_items.SequenceEqual(items)) return;
        // Copied so later changes to the caller's list do not reach this row.
        _items = items.ToList();
        // A deferred row that has never built only stores the items until Activate.
        if (_built || !DeferBuild) Build();
    }

    /// <summary>まだ作っていなければ並びを作る</summary>
    public void Activate()
    {
        if (!_built) Build();
    }

    /// <summary>作り直す</summary>
    public void Rebuild() => Build();

    private void Build()
    {
        _built = true;
        // Old tiles and their click handlers are dropped together with the strip children and the
        // map.
        _strip.Children.Clear();
        _tiles.Clear();
        foreach (var item in _items)
        {
            // 鍵のかかった枚は表示名にだけ鍵を付ける
            var tile = MakeTile(item.Locked ? item with { Label = "🔒 " + item.Label } : item);
            var id = item.Id;
            // Uses Title as it is at build time: for example, Title "Font" and Id "serif" give
            // pick_Font_serif, and a later Title change shows only after Rebuild.
            tile.Button.AutomationId = "pick_" + Title + "_" + id;
            tile.Button.ClassId = id;
            if (item.Locked)
                // 鍵を押したらプランの案内を出す
                tile.Button.Clicked += (_, _) => TierLock.ShowAsync(Shell.Current?.CurrentPage ?? Application.Current!.Windows[0].Page, item.Lock!.Value);
            else
                tile.Button.Clicked += (_, _) => Picked?.Invoke(id);
            // Restores a selection made by Select before this build.
            tile.Apply(id == _selected);
            _tiles[id] = tile;
            _strip.Children.Add(tile.Root);
        }
    }

    public event Action<string>? Picked;

    /// <summary>選ばれている枚を一つに決める</summary>
    public void Select(string? id)
    {
        // Same id means no redraw and no scroll.
        if (id == _selected) return;
        if (_selected is not null && _tiles.TryGetValue(_selected, out var old)) old.Apply(false);
        _selected = id;
        // If the id has no tile yet, it is only stored and gets drawn on the next Build.
        if (id is not null && _tiles.TryGetValue(id, out var @new))
        {
            @new.Apply(true);
            RevealSelected(@new);
        }
    }

    private void RevealSelected(Tile tile)
    {
        // 未レイアウト（幅 0）なら何もしない
        if (Width <= 0) return;
        // The scroll runs without animation and is not awaited, so only an
        // InvalidOperationException thrown before the task is returned is caught here.
        try { _ = _scroll.ScrollToAsync(tile.Root, ScrollToPosition.MakeVisible, false); }
        catch (InvalidOperationException) { }
    }

    /// <summary>いくつも選べる行で選びを並べる</summary>
    public void SelectMany(IEnumerable<string> ids)
    {
        var on = ids.ToHashSet(StringComparer.Ordinal);
        // Clears the single selection, so a later Build highlights nothing; the multiple highlight
        // lives only on the current tiles.
        _selected = null;
        foreach (var (id, tile) in _tiles) tile.Apply(on.Contains(id));
    }

    /// <summary>一枚のボタンを引く</summary>
    public Button? ButtonOf(string id) => _tiles.TryGetValue(id, out var t) ? t.Button : null;

    public IEnumerable<Button> Buttons => _tiles.Values.Select(t => t.Button);

    /// <summary>
    /// Apply(true) draws the chosen look and Apply(false) the plain one; Root goes into the strip,
    /// and Button takes the taps and the automation id.
    /// </summary>
    protected sealed record Tile(View Root, Button Button, Action<bool> Apply);
}

/// <summary>枚を文字で出す行</summary>
public sealed class ChipRow : PickRow
{
    protected override Tile MakeTile(PickItem item)
    {
        var b = new Button { Text = item.Label, FontSize = 12, Padding = new Thickness(12, 4), MinimumHeightRequest = 44 };
        return new Tile(b, b, on =>
        {
            b.FontAttributes = on ? FontAttributes.Bold : FontAttributes.None;
            // Unselected chips are dimmed to 0.55 opacity.
            b.Opacity = on ? 1 : 0.55;
        });
    }
}

/// <summary>
/// 写真に名をそえて出す行。写真が無ければ名のみ。
/// 絶対パスの写真はファイルから、それ以外はアプリの同梱ファイルから開く。
/// </summary>
public sealed class CardRow : PickRow
{
    public const double CardSize = 76;

    /// <summary>
    /// Cards are built only after Activate, or when SetItems is called after a first build.
    /// </summary>
    protected override bool DeferBuild => true;

    protected override Tile MakeTile(PickItem item)
    {
        var face = new Border
        {
            WidthRequest = CardSize,
            HeightRequest = CardSize,
            StrokeShape = new RoundRectangle { CornerRadius = 8 },
            StrokeThickness = 0,
            BackgroundColor = Theme.Surface2,
        };
        // Without a Thumb the face stays a plain Surface2 square.
        if (item.Thumb is { } asset)
        {
            face.Content = new Image
            {
                Aspect = Aspect.AspectFill,
                WidthRequest = CardSize,
                HeightRequest = CardSize,
                Source = System.IO.Path.IsPathRooted(asset)
                    ? ImageSource.FromStream(() => new MemoryStream(File.ReadAllBytes(asset)))
                    : ImageSource.FromStream(_ => FileSystem.OpenAppPackageFileAsync(asset)),
            };
        }

        var name = new Label { Text = item.Label, FontSize = 11, WidthRequest = CardSize, MaxLines = 2, LineBreakMode = LineBreakMode.TailTruncation, HorizontalTextAlignment = TextAlignment.Center };

        // 押せる面は 44 以上にする
        var b = new Button { BackgroundColor = Microsoft.Maui.Graphics.Colors.Transparent, Text = "", BorderWidth = 0, Padding = 0, MinimumHeightRequest = 44, MinimumWidthRequest = 44 };
        var stack = new Grid { WidthRequest = CardSize, RowSpacing = 2 };
        stack.RowDefinitions.Add(new RowDefinition(CardSize));
        stack.RowDefinitions.Add(new RowDefinition(30));
        stack.Add(face, 0, 0);
        stack.Add(name, 0, 1);
        stack.Add(b);
        Grid.SetRowSpan(b, 2);

        return new Tile(stack, b, on =>
        {
            // A 3-unit accent stroke marks the selection; otherwise there is no stroke.
            face.StrokeThickness = on ? 3 : 0;
            face.Stroke = on ? Theme.Accent : Colors.Transparent;
            name.FontAttributes = on ? FontAttributes.Bold : FontAttributes.None;
        });
    }
}

/// <summary>色を丸で出す行（Thumb は色コード。無ければ「／」）</summary>
public sealed class SwatchRow : PickRow
{
    public const double Size = 40;

    protected override Tile MakeTile(PickItem item)
    {
        var dot = new Border
        {
            WidthRequest = Size,
            HeightRequest = Size,
            HorizontalOptions = LayoutOptions.Center,
            Padding = 0,
            StrokeShape = new RoundRectangle { CornerRadius = 20 },
            StrokeThickness = 1,
            Stroke = Theme.Line,
            BackgroundColor = item.Thumb is { } hex ? Color.FromArgb(hex) : Theme.Surface2,
        };
        // With no colour, a slash is shown on the Surface2 background.
        if (item.Thumb is null)
        {
            dot.Content = new Label
            {
                Text = "／",
                FontSize = 18,
                TextColor = Theme.Muted,
                HorizontalTextAlignment = TextAlignment.Center,
                VerticalTextAlignment = TextAlignment.Center,
                LineBreakMode = LineBreakMode.NoWrap,
            };
        }

        var name = new Label { Text = item.Label, FontSize = 10, WidthRequest = 56, MaxLines = 1, LineBreakMode = LineBreakMode.TailTruncation, HorizontalTextAlignment = TextAlignment.Center, TextColor = Theme.Muted };

        var b = new Button { BackgroundColor = Microsoft.Maui.Graphics.Colors.Transparent, Text = "", BorderWidth = 0, Padding = 0, MinimumHeightRequest = 44, MinimumWidthRequest = 44 };
        var stack = new Grid { WidthRequest = 56, RowSpacing = 2 };
        // The 44 row matches the button's minimum tap height and leaves room around the 40-unit
        // dot.
        stack.RowDefinitions.Add(new RowDefinition(44));
        stack.RowDefinitions.Add(new RowDefinition(16));
        stack.Add(dot, 0, 0);
        stack.Add(name, 0, 1);
        stack.Add(b);
        Grid.SetRowSpan(b, 2);

        return new Tile(stack, b, on =>
        {
            // Selection thickens the stroke from 1 to 3 in accent and darkens the name.
            dot.StrokeThickness = on ? 3 : 1;
            dot.Stroke = on ? Theme.Accent : Theme.Line;
            name.TextColor = on ? Theme.Ink : Theme.Muted;
        });
    }
}
