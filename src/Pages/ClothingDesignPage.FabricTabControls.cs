/*
 * Builds the fabric tab of the clothing design page and applies each user edit to the looks of the
 * targeted pieces. Nearly every control routes through EditLooks, which copies the look of each
 * target id from _fabric (or a default), applies the change, stores it back, marks the design
 * dirty, refreshes the tab, logs the change and calls ScheduleFabricRepaint(300). FabricPieceIds
 * gathers the distinct piece ids from generated pieces, appliqué patches and cloth panels.
 * CurrentLook picks the look the tab shows. The internal ForCheck members expose controls and
 * state to checking code, and ImportForCheck passes through to UserPatternPicker.
 */
using System.Text.Json;
using NorroRia.Billing;
using NorroRia.Pattern;
using NorroRia.Pattern.Fabric;
using NorroRia.Rbfx;
using NorroRia.Ui;
using Colors = Microsoft.Maui.Graphics.Colors;
using Microsoft.Maui.Layouts;
using NorroRia.Localization;
using SixLabors.ImageSharp.PixelFormats;

namespace NorroRia.Pages;

public partial class ClothingDesignPage : RbfxHostPage, IChromePage
{
    internal CardRow FabricMaterialCardsForCheck => _fabMaterialCards;
    internal CardRow FabricPatternCardsForCheck => _fabPatternCards;
    internal ChipRow FabricTargetChipsForCheck => _fabTargetChips;
    internal ChipRow FabricMirrorChipsForCheck => _fabMirrorChips;
    internal ChipRow FabricAngleChipsForCheck => _fabAngleChips;
    internal SwatchRow FabricColor1ForCheck => _fabColor1;
    internal SwatchRow FabricColor2ForCheck => _fabColor2;
    // 描き直しの最中（門が閉じている）か、描き直しを待っている間は忙しい
    internal bool FabricBusyForCheck =>
        _fabricGate.CurrentCount == 0 || (_fabricCts is { IsCancellationRequested: false } && _fabricPending);
    internal ClothingPatternDrawable DrawableForCheck => _drawable;
    internal Image? PatternImageForCheck => _patternImage;
    internal int PatternImageGenForCheck => _patternImageGen;
    internal static string? ImportForCheck
    {
        get => UserPatternPicker.InjectForCheck;
        set => UserPatternPicker.InjectForCheck = value;
    }

    /// <summary>
    /// Samples every seventh pixel (indices 0, 7, 14, …) and folds each packed value into h*31 +
    /// value, letting overflow wrap. An empty array gives 0.
    /// </summary>
    private static long Hash(Rgba32[] px)
    {
        long h = 0;
        for (int i = 0; i < px.Length; i += 7) h = unchecked(h * 31 + px[i].PackedValue);
        return h;
    }

    /// <summary>出力する柄の駒（作った物本体の板＋アップリケ＋服本体の面）。同じ駒は畳む。</summary>
    private List<string> FabricPieceIds()
    {
        // Order matters: generated pieces come first, then appliqué texture ids, then panel
        // texture ids. CurrentLook relies on this order. Null collections count as empty, and
        // empty texture ids are skipped.
        var ids = new List<string>();
        foreach (var p in _generatedPieces) { if (!ids.Contains(p.Id)) ids.Add(p.Id); }
        // 同じ絵のアップリケは畳む
        foreach (var ap in _appliquePatches ?? Array.Empty<AppliquePatchRender>())
            if (ap.TextureId.Length > 0 && !ids.Contains(ap.TextureId)) ids.Add(ap.TextureId);
        // 服本体の面はテクスチャへ畳む
        foreach (var cp in _clothPanels ?? Array.Empty<ClothPanelRender>())
        {
            var tid = PanelIdToTextureId(cp.Panel);
            if (tid.Length > 0 && !ids.Contains(tid)) ids.Add(tid);
        }
        return ids;
    }

    /// <summary>
    /// A missing entry yields a fresh default look, which is not stored in _fabric.
    /// </summary>
    private FabricLook LookFor(string tid) => _fabric.TryGetValue(tid, out var look) ? look : DefaultLook();

    private FabricLook CurrentLook()
    {
        var targets = FabricTargets();
        // When several targets differ, the tab shows the look of the first target in
        // FabricPieceIds order.
        var id = FabricPieceIds().FirstOrDefault(targets.Contains);
        return id is not null ? LookFor(id) : DefaultLook();
    }

    private void EditLooks(Action<FabricLook> edit, string what)
    {
        var ids = FabricTargets();
        foreach (var id in ids)
        {
            // An id with no stored entry starts from DefaultLook and gains an entry here. If there
            // are no targets, nothing is stored, but the steps below still run.
            var l = LookFor(id).Clone();            // 書き換え ⇒ 今の設定の写しを直す
            edit(l);
            _fabric[id] = l;
        }
        // These calls come after storing, so the refreshed tab and the scheduled repaint read the
        // new looks.
        MarkDirty();
        RefreshFabricTab();
        Console.WriteLine($"[ClothingFabric] {what}：駒 {ids.Count}（{string.Join("・", ids)}）");
        ScheduleFabricRepaint(300);
    }

    private static string PieceName(string id)
    {
        // Falls back to the raw id when the lookup returns text that still starts with the key
        // prefix. For example, an untranslated "Fabric_Piece_front" shows as "front".
        var name = Str.Get("Fabric_Piece_" + id);
        return name.StartsWith("Fabric_Piece_", StringComparison.Ordinal) ? id : name;
    }

    private View BuildFabricTab()
    {
        var tab = new VerticalStackLayout { Spacing = 8 };
        tab.Add(new Label { Text = Str.Cloth_FabricNote, FontSize = 12, TextColor = Theme.Muted, LineBreakMode = LineBreakMode.WordWrap });
        _fabTargetChips = new ChipRow { Title = Str.Fabric_Target };
        _fabTargetChips.SetItems(new List<PickItem>
        {
            new("all", Str.Fabric_TargetAll),
            new("body", Str.Fabric_TargetBody),
            new("sleeve", Str.Fabric_TargetSleeve),
        });
        // Changing the target group clears any individually picked pieces before the tab and the
        // outlines are redrawn.
        _fabTargetChips.Picked += id =>
        {
            _fabricTarget = id;
            _fabricPicked.Clear();
            RefreshFabricTab();
            RedrawOutlines();
        };
        tab.Add(_fabTargetChips);
        _fabTargetLine = new Label { FontSize = 12, TextColor = Theme.Muted, LineBreakMode = LineBreakMode.WordWrap, AutomationId = "fab_target_line" };
        tab.Add(_fabTargetLine);
        _fabMaterialCards = new CardRow { Title = Str.Fabric_Material };
        _fabMaterialCards.Picked += id =>
        {
            EditLooks(l => { l.Material = id; }, "素材 " + id);
        };
        tab.Add(_fabMaterialCards);
        _fabPatternCards = new CardRow { Title = Str.Fabric_Pattern };
        _fabPatternCards.Picked += id =>
        {
            // The user-image card starts an import with false, the value the one-point button does
            // not use. A prefixed card id carries the image name after the prefix.
            if (id == UserImageCard) { PickPatternImageAsync(false); return; }
            if (id.StartsWith(UserImagePrefix, StringComparison.Ordinal))
            {
                var name = id[UserImagePrefix.Length..];
                EditLooks(l => SetImage(l, name), "柄 自分の画像 " + name);
                return;
            }
            // A built-in pattern clears any image and image mode and resets the scale to 0.
            EditLooks(l => { l.Pattern = id; l.ScaleCm = 0; l.Image = null; l.ImageMode = null; }, "柄 " + id);
        };
        tab.Add(_fabPatternCards);
        // 絵の貼り方（柄が画像の時だけ効く）
        _fabImageModeChips = new ChipRow { Title = Str.Fabric_ImageMode };
        _fabImageModeChips.SetItems(new List<PickItem>
        {
            new("tile", Str.Fabric_ImageTile),
            new("single", Str.Fabric_ImageSingle),
        });
        _fabImageModeChips.Picked += id => EditLooks(l =>
        {
            // The clone is still stored for pieces that are not image-patterned, so they are
            // rewritten unchanged.
            if (l.Pattern != "image") return;           // 柄が画像ではない駒に入れても効かない
            // "tile" is stored as null, so only "single" is kept explicitly. Scale and offset
            // reset because they mean something different under each mode.
            l.ImageMode = id == "single" ? "single" : null;
            l.ScaleCm = 0; l.OffsetXCm = 0; l.OffsetYCm = 0;
        }, "画像の貼り方 " + id);
        tab.Add(_fabImageModeChips);
        // Each swatch tuple gives the id, a string key for its name and a colour value.
        var swatches = FabricCatalog.Swatches.Select(s => new PickItem(s.Item1, Str.Get(s.Item2), s.Item3)).ToList();
        _fabColor1 = new SwatchRow { Title = Str.Fabric_Color1 };
        _fabColor1.SetItems(swatches);
        // Colour 1 always takes a swatch. Colours 2 and 3 also accept "default", which stores
        // null.
        _fabColor1.Picked += id => EditLooks(l => { l.Colors[0] = HexOf(id); }, "色 1 " + id);
        var withDefault = new List<PickItem> { new("default", Str.Fabric_ColorDefault) };
        withDefault.AddRange(swatches);
        _fabColor2 = new SwatchRow { Title = Str.Fabric_Color2 };
        _fabColor2.SetItems(withDefault);
        _fabColor2.Picked += id => EditLooks(l => { l.Colors[1] = id == "default" ? null : HexOf(id); }, "色 2 " + id);
        _fabColor3 = new SwatchRow { Title = Str.Fabric_Color3 };
        _fabColor3.SetItems(withDefault);
        _fabColor3.Picked += id => EditLooks(l => { l.Colors[2] = id == "default" ? null : HexOf(id); }, "色 3 " + id);
        tab.Add(_fabColor1);
        tab.Add(_fabColor2);
        tab.Add(_fabColor3);
        // 大きさ ― 値を見えるように / ―・＋ は 44pt
        _fabScaleValue = new Label { FontSize = 14, VerticalOptions = LayoutOptions.Center, HorizontalTextAlignment = TextAlignment.Center, WidthRequest = 72, AutomationId = "fab_scale_value" };
        // Steps by ScaleStep of the effective size, rounds to the nearest 0.5 and clamps to
        // 0.5–60. For example, 2.7 minus 0.5 is 2.2, which rounds to 2.0; 3 plus 1 gives 4.
        tab.Add(StepRow(Str.Fabric_Scale, _fabScaleValue, "fab_scale",
            () => EditLooks(l => l.ScaleCm = Math.Max(0.5, Math.Round((l.EffectiveScaleCm - ScaleStep(l.EffectiveScaleCm)) * 2) / 2), "大きさ −"),
            () => EditLooks(l => l.ScaleCm = Math.Min(60, Math.Round((l.EffectiveScaleCm + ScaleStep(l.EffectiveScaleCm)) * 2) / 2), "大きさ ＋")));
        _fabAngleChips = new ChipRow { Title = Str.Fabric_Angle };
        _fabAngleChips.SetItems(new List<PickItem>
        {
            new("0", "0°"), new("45", "45°"), new("90", "90°"),
        });
        // Parsing with the invariant culture keeps the chip ids "0", "45" and "90" independent of
        // the device locale.
        _fabAngleChips.Picked += id => EditLooks(l => l.AngleDeg = double.Parse(id, System.Globalization.CultureInfo.InvariantCulture), "向き " + id + "°");
        tab.Add(_fabAngleChips);
        // 向き ― 値を見えるように / ―・＋ は 44pt
        _fabAngleValue = new Label { FontSize = 14, VerticalOptions = LayoutOptions.Center, HorizontalTextAlignment = TextAlignment.Center, WidthRequest = 72, AutomationId = "fab_angle_value" };
        // 15° steps wrap through NormAngle, so 0 − 15 becomes 345.
        tab.Add(StepRow(Str.Fabric_AngleFree, _fabAngleValue, "fab_angle",
            () => EditLooks(l => l.AngleDeg = NormAngle(l.AngleDeg - 15), "向き −15°"),
            () => EditLooks(l => l.AngleDeg = NormAngle(l.AngleDeg + 15), "向き ＋15°")));
        // ずらし
        _fabOffsetLine = new Label { FontSize = 12, TextColor = Theme.Muted, LineBreakMode = LineBreakMode.WordWrap, AutomationId = "fab_offset_line" };
        tab.Add(_fabOffsetLine);
        // Resets only the offsets and leaves scale and angle as they are.
        tab.Add(Btn(Str.Fabric_OffsetReset, "fab_offset_reset", (_, _) => EditLooks(l =>
            { l.OffsetXCm = 0; l.OffsetYCm = 0; }, "ずらしを元に戻す")));
        _fabMirrorChips = new ChipRow { Title = Str.Fabric_Mirror };
        _fabMirrorChips.SetItems(new List<PickItem>
        {
            new("continue", Str.Fabric_MirrorContinue),
            new("mirror", Str.Fabric_MirrorMirror),
        });
        // Any id other than "mirror" means continue.
        _fabMirrorChips.Picked += id => EditLooks(l => l.Mirror = id == "mirror", "左右の柄 " + id);
        tab.Add(_fabMirrorChips);
        tab.Add(new Label { Text = Str.Fabric_Import, FontSize = 12, FontAttributes = FontAttributes.Bold });
        tab.Add(Btn(Str.Fabric_ImportOnePoint, "fab_import_onepoint", async (_, _) => await PickPatternImageAsync(true)));
        var onePoint = new VerticalStackLayout { Spacing = 6 };
        _fabOnePointLine = new Label { FontSize = 12, TextColor = Theme.Muted, LineBreakMode = LineBreakMode.WordWrap, AutomationId = "fab_onepoint_line" };
        onePoint.Add(_fabOnePointLine);
        // One-point size moves by 1 within 1–40. These rows get a blank value label, so no number
        // is shown for them.
        onePoint.Add(StepRow(Str.Fabric_OnePointSize, new Label(), "fab_op_size",
            () => EditOnePoint(p => p.SizeCm = Math.Max(1, p.SizeCm - 1), "ワンポイント 小さく"),
            () => EditOnePoint(p => p.SizeCm = Math.Min(40, p.SizeCm + 1), "ワンポイント 大きく")));
        onePoint.Add(StepRow(Str.Fabric_OnePointRotate, new Label(), "fab_op_rot",
            () => EditOnePoint(p => p.AngleDeg = NormAngle(p.AngleDeg - 15), "ワンポイント −15°"),
            () => EditOnePoint(p => p.AngleDeg = NormAngle(p.AngleDeg + 15), "ワンポイント ＋15°")));
        // Toggling move mode only flips the flag and refreshes the tab. Nothing is saved or
        // repainted here.
        _fabMoveButton = Btn(Str.Fabric_OnePointMove, "fab_op_move", (_, _) => { _moveOnePoint = !_moveOnePoint; RefreshFabricTab(); });
        onePoint.Add(_fabMoveButton);
        // Removes the one-point logo from every targeted piece through the usual save and repaint
        // path.
        onePoint.Add(Btn(Str.Fabric_OnePointDelete, "fab_op_delete", (_, _) => EditLooks(l => l.OnePoint = null, "ワンポイントを消す")));
        _fabOnePointBox = onePoint;
        tab.Add(onePoint);
        // Registering in _refreshers lets the page refresh this tab along with the others. The
        // immediate refresh fills the controls with current values.
        _refreshers.Add(RefreshFabricTab);
        RefreshFabricTab();
        return tab;
    }
    /// <summary>大きさの刻み。3 cm 未満は 0.5、10 cm 未満は 1、それ以上は 2。</summary>
    private static double ScaleStep(double cm) => cm < 3 ? 0.5 : cm < 10 ? 1 : 2;

    /// <summary>
    /// C# % keeps the sign of the dividend, so a negative remainder is shifted up. For example, −30
    /// becomes 330, 370 becomes 10 and 360 becomes 0.
    /// </summary>
    private static double NormAngle(double a)
    {
        a %= 360;
        return a < 0 ? a + 360 : a;
    }

    /// <summary>
    /// An unknown id makes FirstOrDefault return a default tuple with a null colour, so the fixed
    /// fallback colour is used.
    /// </summary>
    private static string HexOf(string swatchId) =>
        FabricCatalog.Swatches.FirstOrDefault(s => s.Item1 == swatchId).Item3 ?? "#F2F2EE";

    /// <summary>
    /// A stretching name column, then the minus button, the value label and the plus button, each
    /// 44 wide with the row at least 44 high. The automation ids add "_minus" and "_plus" to the
    /// given id.
    /// </summary>
    private View StepRow(string title, Label value, string id, Action minus, Action plus)
    {
        var name = new Label { Text = title, FontSize = 14, VerticalOptions = LayoutOptions.Center, LineBreakMode = LineBreakMode.WordWrap };
        var grid = new Grid { ColumnSpacing = 4, MinimumHeightRequest = 44 };
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        grid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
        var minusButton = new Button { Text = "−", FontSize = 18, WidthRequest = 44, MinimumHeightRequest = 44, Padding = 0, AutomationId = id + "_minus" };
        var plusButton = new Button { Text = "＋", FontSize = 18, WidthRequest = 44, MinimumHeightRequest = 44, Padding = 0, AutomationId = id + "_plus" };
        minusButton.Clicked += (_, _) => minus();
        plusButton.Clicked += (_, _) => plus();
        grid.Add(name, 0, 0);
        grid.Add(minusButton, 1, 0);
        grid.Add(value, 2, 0);
        grid.Add(plusButton, 3, 0);
        return grid;
    }
}
