/*
 * Runs on-device checks of the demo page's accessory panels and help sheets, acting through the UI
 * as a user would and then reading back the look JSON and a rendered frame. The accessory checks
 * share one loop: pick an option with PanelPick, read the item through LookItem, render with H3D
 * against the previous shot, and count a pass only when the stored value and the pixel difference
 * both agree. They depend on call order, because GlassesAsync leaves boston, tortoise and clear
 * lenses selected, and ItemsReopenAsync expects those marks to come back. ShowHelpPopupAsync keeps
 * at most one help popup and publishes it through HelpTip while it is open.
 */
using System.IO.Compression;
using System.Net.NetworkInformation;
using System.Text.Json.Nodes;
using NorroRia.Appearance;
using NorroRia.Localization;
using NorroRia.Rbfx;
using NorroRia.Ui;
using CommunityToolkit.Maui;
using CommunityToolkit.Maui.Extensions;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Controls.Shapes;

namespace NorroRia.Pages;

public partial class DemoPage
{
    /// <summary>
    /// Lets checks see the open help popup; it is non-null only while ShowHelpPopupAsync is
    /// awaiting a shown popup.
    /// </summary>
    internal CommunityToolkit.Maui.Views.Popup? HelpPopupForCheck => _helpPopup;

    /// <summary>
    /// Checks that the glasses card opens its panel and that every shape, lens, frame color and
    /// thickness option both writes the expected value into the look and changes the render. Each
    /// H3D call compares against the previous step's shot, so an option that renders the same as
    /// the one before it fails even when its JSON is right.
    /// </summary>
    private async Task GlassesAsync()
    {
        // The head is held at a fixed turn so consecutive shots differ only by the accessory; the
        // same pose is restored at the end so later checks start from it.
        FreezeForCheck("head", -20f, 4f);
        // A null comparison shot makes this a baseline with no glasses, which the first glasses
        // render is compared against.
        var closed = await H3D("07_glasses_none", null, 600, 24);
        ItemCards.Activate();
        if (ItemCards.ButtonOf(GlassesItemId) is not { } card)
        {
            HNg("小物のカードにメガネが無い");
            return;
        }

        await PickWait(() => Click(card), "小物 メガネ", 120d);
        var baseImg = await H3D("07_glasses_default", closed.path, 500, 24);
        // Both conditions must hold: the open panel is the glasses one, and the frame differs from
        // the bare face by more than 0.002, shown by P1 as 0.2%.
        if (ItemPanelForCheck == GlassesItemId && baseImg.diff > 0.002)
        {
            HOk($"メガネ：板が出た・画の差 {baseImg.diff:P1}");
        }
        else
        {
            HNg($"メガネ：板 {ItemPanelForCheck}・差 {baseImg.diff:P2}");
        }

        _hclip += ChromeCheck.LogClipped(this, "小物の板（メガネ）", "[HairCheck]", null);
        await HShot(this, "07_glasses_panel");

        var prev = baseImg.path;
        var ok = 0;
        foreach (var sh in GlassesShapes)
        {
            await PanelPick("item_glasses_shape", sh.Id);
            var lens = LookItem(GlassesItemId)?["glasses"]?["lens"];
            var img = await H3D($"07_shape_{sh.Id}", prev, 500, 24);
            // The width read through TailorNum is compared within 1e-6, not with ==, because it
            // comes back from JSON as a floating-point number.
            if (Math.Abs(TailorNum(lens?["width_cm"]) - sh.W) < 1e-6 && img.diff > 0.001)
            {
                ok++;
            }
            else
            {
                HNg($"メガネの形 {sh.Id}：{lens?.ToJsonString()}・差 {img.diff:P2}");
            }

            // Chaining the shots means each option is judged against the option picked just before
            // it.
            prev = img.path;
        }

        // The summary is written only when every shape passed; failures were already reported one
        // by one inside the loop.
        if (ok == GlassesShapes.Length)
        {
            HOk($"メガネの形 {ok}（ラウンド・ボストン・ウェリントン・スクエア・キャットアイ・ハーフリム）で画が替わる");
        }

        // Shell ids are logged only when the glasses are part of the scene's shell set.
        if (_scene.ShellIds.Contains(GlassesItemId))
        {
            HLog($"[HairCheck] ハーフリムの殻：{string.Join("・", _scene.ShellIds)}");
        }

        await PanelPick("item_glasses_lens", "sun");
        var sun = await H3D("07_lens_sun", prev, 500, 24);
        var sunOpacity = TailorNum(LookItem(GlassesItemId)?["glasses"]?["lens"]?["material"]?["opacity"]);
        // The sun lens preset must set the lens material opacity to 0.78 and visibly change the
        // frame.
        if (Math.Abs(sunOpacity - 0.78) < 1e-6 && sun.diff > 0.002)
        {
            HOk($"サングラス：レンズの不透明度 {sunOpacity}・画の差 {sun.diff:P1}");
        }
        else
        {
            HNg($"サングラス：{sunOpacity}・差 {sun.diff:P2}");
        }

        prev = sun.path;
        ok = 0;
        foreach (var c in FrameColors)
        {
            await PanelPick("item_glasses_color", c.key);
            var mat = LookItem(GlassesItemId)?["material"];
            var img = await H3D($"07_color_{c.key}", prev, 500, 24);
            // A null Pattern means a plain color, so the material must have no texture key;
            // otherwise the texture string must equal the pattern. The lower 0.0005 threshold
            // allows for small color changes.
            if ((c.texture == null ? mat?["texture"] == null : mat?["texture"]?.GetValue<string>() == c.texture)
                && img.diff > 0.0005)
            {
                ok++;
            }
            else
            {
                HNg($"枠の色 {c.key}：{mat?.ToJsonString()}・差 {img.diff:P2}");
            }

            prev = img.path;
        }

        if (ok == FrameColors.Length)
        {
            HOk($"枠の色 {ok}（べっ甲は絵・クリアは半透明）で画が替わる");
        }

        ok = 0;
        foreach (var th in FrameThickness)
        {
            await PanelPick("item_glasses_thickness", th.key);
            var r = TailorNum(LookItem(GlassesItemId)?["glasses"]?["rim"]?["radius_mm"]);
            var img = await H3D($"07_thick_{th.key}", prev, 500, 24);
            if (Math.Abs(r - th.rimMm) < 1e-6 && img.diff > 0.0005)
            {
                ok++;
            }
            else
            {
                HNg($"太さ {th.key}：{r}・差 {img.diff:P2}");
            }

            prev = img.path;
        }

        // The summary needs exactly three passes, matching the three thickness names in its
        // message.
        if (ok == 3)
        {
            HOk("太さ 3（細い・普通・太い）で画が替わる");
        }

        // This combination is left selected on purpose; ItemsReopenAsync checks that boston and
        // tortoise are marked again after reopening, so changing it here means changing that check
        // too.
        await PanelPick("item_glasses_shape", "boston");
        await PanelPick("item_glasses_color", "tortoise");
        await PanelPick("item_glasses_lens", "clear");
        // A front-facing shot of the final glasses, then the turned pose used by the other checks
        // is restored.
        FreezeForCheck("head", 0f, 4f);
        await H3D("07_glasses_tortoise_front", null, 600, 24);
        FreezeForCheck("head", -20f, 4f);
    }

    /// <summary>
    /// Opens the false-eyelash panel and walks every length, color and amount option, requiring
    /// each to land in the item's style with a cards override present. Then it compares two
    /// opposite combinations to confirm the eye area renders differently.
    /// </summary>
    private async Task LashesAsync()
    {
        ItemCards.Activate();
        if (ItemCards.ButtonOf(LashesItemId) is not { } card)
        {
            HNg("小物のカードにつけまつ毛が無い");
            return;
        }

        // Whether lashes were already worn is read before the click only for the log; the check
        // requires them to be worn after it.
        var wearing = ItemIds(TailorLookForCheck).Contains(LashesItemId);
        await PickWait(() => Click(card), "小物 つけまつ毛", 120d);
        if (ItemPanelForCheck == LashesItemId && ItemIds(TailorLookForCheck).Contains(LashesItemId))
        {
            HOk($"つけまつ毛：板が出た（前から付けていた {wearing}）");
        }
        else
        {
            HNg("つけまつ毛：板 " + ItemPanelForCheck);
        }

        FreezeForCheck("head", -8f, 2f);
        var prevImg = await H3D("08_lash_base", null, 600, 24);
        _hclip += ChromeCheck.LogClipped(this, "小物の板（つけまつ毛）", "[HairCheck]", null);
        await HShot(this, "08_lashes_panel");
        var prev = prevImg.path;
        var ok = 0;
        foreach (var row in new[] { "item_lashes_length", "item_lashes_color", "item_lashes_amount" })
        {
            foreach (var id in (row switch
            {
                "item_lashes_length" => LashLengths.Select(x => x.key),
                "item_lashes_color" => LashColors.Select(x => x.key),
                _ => LashAmounts.Select(x => x.key),
            }).ToArray())
            {
                await PanelPick(row, id);
                var cards = LookItem(LashesItemId)?["cards"];
                // row[12..] drops the 12-character "item_lashes_" prefix, so "item_lashes_color"
                // with id "blue" gives the shot name "08_color_blue".
                var img = await H3D("08_" + row[12..] + "_" + id, prev, 400, 24);
                var key = row.EndsWith("length") ? "length" : row.EndsWith("color") ? "color" : "amount";
                // Here only the JSON decides the pass; the image difference is just logged, since
                // a single lash option can change very few pixels.
                if (LookItem(LashesItemId)?["style"]?[key]?.GetValue<string>() == id && cards is not null)
                {
                    ok++;
                }
                else
                {
                    HNg($"つけまつ毛 {key} {id}：{LookItem(LashesItemId)?.ToJsonString()}");
                }

                HLog($"[HairCheck] つけまつ毛 {key} {id}：画の差 {img.diff:P3}");
                prev = img.path;
            }
        }

        // 13 is 4 lengths, 6 colors and 3 amounts, as the message states.
        if (ok == 13)
        {
            HOk("つけまつ毛：長さ 4・色 6・量 3 が外見の上書き（cards）と style に入る");
        }

        await PanelPick("item_lashes_length", "short");
        await PanelPick("item_lashes_color", "black");
        await PanelPick("item_lashes_amount", "few");
        // The two combinations are rendered with the same pose, so a difference above 0.0003 comes
        // from the lashes.
        var a = await H3D("08_lash_short_black_few", null, 500, 24);
        await PanelPick("item_lashes_length", "volume");
        await PanelPick("item_lashes_color", "blue");
        await PanelPick("item_lashes_amount", "many");
        var b = await H3D("08_lash_volume_blue_many", a.path, 500, 24);
        if (b.diff > 0.0003)
        {
            HOk($"短め・黒・少なめ → ボリューム・青・多め で目元の画が替わる（差 {b.diff:P3}）");
        }
        else
        {
            HNg($"つけまつ毛の画の差 {b.diff:P3}");
        }

        FreezeForCheck("head", -20f, 4f);
    }

    /// <summary>
    /// Switches to another outfit of the same body and back, then checks that both accessories are
    /// still among the scene's items, that the glasses are still a shell, and that reopening the
    /// glasses panel marks the current shape and color.
    /// </summary>
    private async Task ItemsReopenAsync()
    {
        var before = (TailorLookForCheck["items"] as JsonArray)?.ToJsonString();
        var outfit = OutfitKey(TailorLookForCheck);
        var byBody = await OutfitsByBodyAsync();
        // Takes the first outfit for the current body that differs from the current one; with no
        // other outfit it falls back to the same key, and the round trip reopens that outfit
        // twice.
        var other = byBody.GetValueOrDefault(TailorLookForCheck["body"]!.GetValue<string>())?.FirstOrDefault(s => s != outfit)
            ?? outfit;
        await PickWait(() => PressPickForCheck("outfit", other), "衣服 " + other + "（開き直し）", 300d);
        await PickWait(() => PressPickForCheck("outfit", outfit), "衣服 " + outfit + "（戻す）", 300d);
        var ids = _items!.Select(AppearanceItem.IdOf).ToList();
        var now = string.Join(",", ids);
        if (ids.Contains(GlassesItemId) && ids.Contains(LashesItemId) && _scene!.ShellIds.Contains(GlassesItemId))
        {
            HOk("開き直しても小物が場面に出る（" + now + "）");
        }
        else
        {
            HNg("開き直し：" + now + "・殻 " + string.Join(",", _scene!.ShellIds));
        }

        // 板を開き直すと、選びの印（いま着けているものに合わせる）も戻る
        ItemCards.Activate();
        if (ItemCards.ButtonOf(GlassesItemId) is { } gc)
        {
            await PickWait(() => Click(gc), "メガネの板を開き直す", 120d);
        }

        // If the panel body is not available, both rows stay null and the check below fails with
        // empty values instead of throwing.
        var gShape = ItemPanelBodyForCheck is { } gBodyShape ? FindRow(gBodyShape, "item_glasses_shape") : null;
        var gColor = ItemPanelBodyForCheck is { } gBodyColor ? FindRow(gBodyColor, "item_glasses_color") : null;
        if (gShape?.Selected == "boston" && gColor?.Selected == "tortoise")
        {
            HOk("板を開き直すと選びの印が戻る（ボストン・べっ甲）");
        }
        else
        {
            HNg("板の印：形 " + gShape?.Selected + "・色 " + gColor?.Selected);
        }

        HLog("[HairCheck] 外見の items：" + before);
        // The panel is closed and given time to go away so the next check starts from a clear
        // screen.
        if (FindButton(this, "item_panel_close") is { } ic)
        {
            Click(ic);
        }

        await Task.Delay(400);
    }

    /// <summary>
    /// Goes to the makeup page, opens its eyes tab, and taps the lash shortcut, expecting to land
    /// back on this page with the lashes panel open.
    /// </summary>
    private async Task LashShortcutAsync()
    {
        // Frozen poses are released before leaving the page.
        ThawForCheck();
        if (FindButton(this, "tailor_tool_makeup") is null)
        {
            ShowTab("a_makeup");
        }

        await Task.Delay(500);
        await GoToToolAsync("makeup");
        if (!await HWait(() => Shell.Current.CurrentPage is MakeupPage, 30d))
        {
            HNg("メイクの頁へ行けない");
            return;
        }

        var mp = (MakeupPage)Shell.Current!.CurrentPage;
        // This wait only lets the makeup page build its controls; its result is not checked.
        await HWait(() => mp.LashShortcutForCheck is not null || mp.TargetForCheck is not null, 30d);

        // 公開メソッドで目元へ寄る
        await Task.Delay(800);
        mp.ShowTabForCheckByName("eyes");
        await HWait(() => mp.LashShortcutForCheck is { } y && y.IsVisible, 30d);
        if (mp.LashShortcutForCheck is not { IsVisible: true } sc)
        {
            HNg("メイクの頁の目元に「つけまつ毛を選ぶ」が出ない");
            return;
        }

        HOk("メイクの頁の目元に「つけまつ毛を選ぶ」が出る（仕立ての画面から来た時）");
        await HShot(mp, "10_makeup_eyes");
        Click(sc);
        // All three must hold within 240 seconds: the page is back, the tailor view is ready, and
        // the lashes panel is the one open.
        if (!await HWait(() => Shell.Current.CurrentPage is DemoPage && TailorReadyForCheck && ItemPanelForCheck == LashesItemId, 240d))
        {
            HNg("仕立ての画面でつけまつ毛の板が開かない（板 " + ItemPanelForCheck + "）");
            return;
        }

        HOk("近道：仕立ての画面に戻ってつけまつ毛の板が開いた（タブ " + TabForCheck + "）");
        await HShot(this, "10_back_lashes_panel");
    }

    // 各見出しの横にヘルプの印を付ける
    private void InitHelp()
    {
        HelpTip.Attach(SaveSceneButton, "ProjectMenu", 44d);
        var saveCell = HelpTip.Attach(TailorSaveButton, "TailorSave", 36d);
        // Attach returns the wrapping container; the help button inside it is found by ClassId and
        // kept.
        _tailorSaveHelp = saveCell.Children.OfType<View>().FirstOrDefault(v => v.ClassId == "help_cell");
        HelpTip.Attach(RecordTitle, "VoiceRecord", 44d);
        HelpTip.Attach(EditTitle, "EditMotion", 44d);
        var liveCell = HelpTip.Attach(LivePanelTitle, "LivePrep", 44d);
        _liveHelp = liveCell.GetVisualTreeDescendants().OfType<Button>()
            .FirstOrDefault(b => b.ClassId.StartsWith("help_", StringComparison.Ordinal));
        // The AR row gets a bare help button from Make, with no title to attach it to.
        ArButtonsRow.Children.Add(HelpTip.Make("ArFloor", out _, 44d));
    }

    // 出ているヘルプの板・3D画面・板の親の窓内の位置と、横向きかの読み番（板が無ければnull）
    internal (Rect Sheet, Rect Stage, Rect? Host, bool Landscape)? HelpPopupBoundsForCheck()
    {
        // A sheet with zero width has not been laid out yet and counts as no sheet.
        if (HelpTip.PopupShown is not { Width: > 0d } shown)
        {
            return null;
        }

        var sheet = BoundsInWindow(shown);
        var stage = BoundsInWindow(Demo3DSurface);
        // Host stays null when the popup has no laid-out parent.
        Rect? host = _helpPopup?.Parent is VisualElement { Width: > 0d } parent ? BoundsInWindow(parent) : null;
        return (sheet, stage, host, Landscape);
    }

    /// <summary>
    /// Shows one help sheet for id as a bottom popup holding a title, a close button and a
    /// scrolling body. It returns at once if a popup is already open or the page is being left.
    /// </summary>
    internal async Task ShowHelpPopupAsync(string id)
    {
        if (_helpPopup is not null)
        {
            return;
        }

        if (PopupClose.GuardOn && (_leaving || !ShownNow))
        {
            Log($"[Help] 頁を離れる途中なので板を出さない {id}（移る途中 {_leaving}・出ている {ShownNow}）");
            return;
        }

        var popup = new CommunityToolkit.Maui.Views.Popup
        {
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.End,
            Padding = new Thickness(10d),
            BackgroundColor = Theme.Surface,
        };
        var title = new Label
        {
            Text = HelpTip.Title(id),
            FontSize = 16d,
            FontAttributes = FontAttributes.Bold,
            LineBreakMode = LineBreakMode.WordWrap,
            VerticalOptions = LayoutOptions.Center,
            AutomationId = "help_title_" + id,
        };
        var body = HelpTip.SheetBody(id, out _);
        var close = new Button
        {
            Text = Str.Common_Close,
            FontSize = 12d,
            Padding = new Thickness(10d, 4d),
            MinimumHeightRequest = 36d,
            VerticalOptions = LayoutOptions.Start,
            AutomationId = "help_close",
        };
        close.Clicked += async (_, _) => await PopupClose.SafeAsync(popup);
        // The popup's size is set before its content is built.
        FitPopupToOpArea(popup);

        var header = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 8d,
        };
        header.Add(title, 0, 0);
        header.Add(close, 1, 0);
        var scroll = new ScrollView { Content = body, AutomationId = "help_scroll" };
        var sheet = new Grid
        {
            RowDefinitions = { new RowDefinition(GridLength.Auto), new RowDefinition(GridLength.Star) },
            RowSpacing = 6d,
            BackgroundColor = Theme.Surface,
        };
        sheet.Add(header, 0, 0);
        sheet.Add(scroll, 0, 1);
        popup.Content = sheet;

        // The popup is published before it is shown so checks and HelpTip can find and close it
        // while the await below is pending.
        _helpPopup = popup;
        HelpTip.PopupShown = sheet;
        HelpTip.ClosePopup = () => PopupClose.SafeAsync(popup);
        try
        {
            // This await lasts until the popup closes, whether by the close button, by ClosePopup,
            // or by a tap outside it.
            await this.ShowPopupAsync(popup, new PopupOptions
            {
                PageOverlayColor = Colors.Transparent,
                CanBeDismissedByTappingOutsideOfPopup = true,
                Shadow = null,
            });
        }
        finally
        {
            // Clearing in finally means a failed show still lets the next ShowHelpPopupAsync call
            // open a popup.
            _helpPopup = null;
            HelpTip.PopupShown = null;
            HelpTip.ClosePopup = null;
        }
    }

    /// <summary>
    /// Race mode hands off entirely; otherwise each tab switch gets 800 ms before its help tip is
    /// checked, and the face tab is left showing.
    /// </summary>
    internal async Task HelpCheckTailorAsync()
    {
        if (HelpRaceOn)
        {
            await HelpRaceTailorAsync();
            return;
        }

        await HelpTip.CheckOneAsync(this, "TailorSave", "仕立ての上の帯の「保存」の横", null, 36d, "popup");
        ShowTab("a_face");
        await Task.Delay(800);
        await HelpTip.CheckOneAsync(this, "TailorFace", "仕立ての顔のタブ", null, 44d, "popup");
        ShowTab("a_wear");
        await Task.Delay(800);
        await HelpTip.CheckOneAsync(this, "WearPatterns", "仕立ての衣装のタブの「型紙から作る」", null, 44d, "popup");
        ShowTab("a_face");
    }
}
