/*
 * Builds the makeup editor's pick tab and its per-part tabs, whose controls rewrite the layers of
 * the current setting. Every edit replaces _setting with a copied record that holds a new layer
 * collection, then marks the look unsaved and schedules a preview. Each tab builder adds its
 * Refresh closure to _refreshers, so the page can redraw every panel from _setting after a look is
 * loaded or a layer is added. A per-tab quiet flag keeps Refresh's own writes to the controls from
 * being handled as user edits.
 */
using System.Diagnostics;
using System.Text.Json;

using Microsoft.Maui.Media;

using NorroRia.Billing;
using NorroRia.Localization;
using NorroRia.Motion;
using NorroRia.Rbfx;
using NorroRia.Storage;
using NorroRia.Ui;

namespace NorroRia.Pages;

public partial class MakeupPage : RbfxHostPage, IChromePage
{
    private async Task PickSettingAsync(string? settingId)  // settingId == null は「新しいメイクを作る」
    {
        // When SkipPromptsForCheck is true, unsaved changes are dropped without asking. Otherwise
        // the load goes ahead only if the discard choice is picked, and any other answer leaves
        // the current look untouched.
        if (_dirty && SkipPromptsForCheck == false)
            if (await Dialogs.ActionSheetAsync(this, Str.Tailor_UnsavedTitle, Str.Tailor_Cancel,
                    Str.Makeup_DiscardAndSwitch) != Str.Makeup_DiscardAndSwitch) return;
        LoadSetting(settingId);
        Console.WriteLine($"[MakeupPage] メイクを選んだ：{_displayName}（{settingId ?? "新しい"}）");
        // The preview is only scheduled once the page is prepared, but the setting is loaded in
        // either case.
        if (_prepared) SchedulePreview();
    }

    /// <summary>
    /// A setting can hold several layers of one type, so this returns every matching position in
    /// list order. For example, types [lip, blush, lip] with "lip" give [0, 2].
    /// </summary>
    private List<int> IndexesOf(string type) =>
        _setting.Layers.Select((l, i) => (l, i)).Where(x => x.l.Type == type).Select(x => x.i).ToList();

    private MakeupLayer? FirstOf(string type) => _setting.Layers.FirstOrDefault(l => l.Type == type);

    /// <summary>
    /// Applies the edit to every layer of the type, not only the first. When no layer matches,
    /// nothing is marked dirty and no preview is scheduled. The layers are copied to a new array
    /// before editing, so the old collection is never changed in place.
    /// </summary>
    private void EditPart(string type, Func<MakeupLayer, MakeupLayer> edit)
    {
        var idx = IndexesOf(type);
        if (idx.Count == 0) return;
        var ls = _setting.Layers.ToArray();
        foreach (int i in idx) ls[i] = edit(ls[i]);
        _setting = _setting with { Layers = ls };
        MarkDirty();
        SchedulePreview();
    }

    private void SetPartEnabled(string type, bool on)
    {
        // If the part already has layers, the switch only flips Enabled on all of them. A new
        // layer is created only when switching a part on that has none.
        if (IndexesOf(type).Count > 0) { EditPart(type, l => l with { Enabled = on }); return; }
        if (!on) return;  // 層のない部位を「オフにする」は何もしない
        // The new layer starts from the part's default values and gets an id that no existing
        // layer uses.
        InsertLayer(DefaultLayer(type, UniqueLayerId(type)));
        Console.WriteLine($"[MakeupPage] 部位 {type} の層を足した（層 {_setting.Layers.Count}）");
    }

    /// <summary>
    /// Tries the bare type first, then appends 2, 3 and so on. For example, with "blush" and
    /// "blush2" taken, it returns "blush3". The comparison is ordinal, so ids that differ only by
    /// case count as different.
    /// </summary>
    private string UniqueLayerId(string type)
    {
        var used = _setting.Layers.Select(l => l.Id).ToHashSet(StringComparer.Ordinal);
        if (used.Contains(type) == false) return type;
        for (int n = 2; ; n++) if (used.Contains($"{type}{n}") == false) return $"{type}{n}";
    }

    // 置き場：LayerOrder で同じかより下にある層のうち、いちばん後ろの層のすぐ後ろ
    private int InsertLayer(MakeupLayer layer)
    {
        // A type missing from LayerOrder gets rank -1, so no layer can qualify and the new layer
        // goes to index 0. Existing layers whose type is missing never move the spot. Example:
        // existing ranks [0, 2, 1] and a new rank of 1 give at = 1, then stay at 1, then become 3,
        // so the layer goes last, after the rank-2 layer.
        int rank = Array.IndexOf(LayerOrder, layer.Type);
        var ls = _setting.Layers.ToList();
        int at = 0;
        for (int i = 0; i < ls.Count; i++)
        {
            int r = Array.IndexOf(LayerOrder, ls[i].Type);
            if (r >= 0 && r <= rank) at = i + 1;
        }
        ls.Insert(at, layer);
        _setting = _setting with { Layers = ls };
        if (_layerIndex >= at) _layerIndex++;  // つまんでいる層より前が増えたら、つまみの番号もずらす
        MarkDirty(); SchedulePreview(); RefreshPanels();
        // Returns the index where the layer was inserted.
        return at;
    }

    /// <summary>
    /// The button is only visible when the page was opened from the tailor flow. A click stops if
    /// BeforeBackAsync returns false. Otherwise it sets OpenItemPanelOnReturn before navigating, so
    /// the page it returns to can open that panel, and goes to ActorChildReturn, falling back to
    /// "actor".
    /// </summary>
    private Button LashShortcut()
    {
        var button = new Button { Text = Str.Makeup_LashShortcut, FontSize = 13, Padding = new Thickness(12, 6),
            MinimumHeightRequest = 44, AutomationId = "makeup_lash_shortcut",
            LineBreakMode = LineBreakMode.WordWrap, IsVisible = _fromTailor };
        button.Clicked += async (_, _) =>
        {
            if (await BeforeBackAsync() == false) return;
            DemoPage.OpenItemPanelOnReturn = "lashes_natural";
            Console.WriteLine("[MakeupPage] つけまつ毛を選ぶ：仕立ての画面へ戻って板を開く");
            await AppChrome.GoAsync(AppChrome.ActorChildReturn ?? "actor");
        };
        return _lashShortcut = button;
    }

    /// <summary>
    /// Stays null until the eyes tab has been built, and then holds the most recently built button.
    /// </summary>
    internal Button? LashShortcutForCheck => _lashShortcut;

    /// <summary>
    /// All the tab's controls act on the part in current, which starts as parts[0], so parts must
    /// not be empty. The part chips only appear when there is more than one part to choose from.
    /// The controls are handed to a PartEditor, which fills them from the setting and writes the
    /// user's edits back.
    /// </summary>
    private View BuildPartTab(string tabId, PartDef[] parts)
    {
        var box = new VerticalStackLayout { Spacing = 8 };
        if (tabId == "eyes") box.Add(LashShortcut());

        ChipRow? chips = null;
        if (parts.Length > 1)
        {
            chips = new ChipRow { Title = Str.Makeup_Part };
            chips.SetItems(parts.Select(p => new PickItem(p.Type, p.Name())).ToList());
            box.Add(chips);
        }

        var name = new Label { FontSize = 16, FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center };
        var onSwitch = new Microsoft.Maui.Controls.Switch { VerticalOptions = LayoutOptions.Center, AutomationId = "makeup_on_" + tabId };
        var onLabel = new Label { FontSize = 12, TextColor = Theme.Muted, VerticalOptions = LayoutOptions.Center };
        var head = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 6,
        };
        head.Add(name, 0, 0); head.Add(onLabel, 1, 0); head.Add(onSwitch, 2, 0);
        box.Add(head);

        var missing = new Label { Text = Str.Makeup_PartMissing, FontSize = 12,
            TextColor = Theme.Muted, LineBreakMode = LineBreakMode.WordWrap };
        box.Add(missing);

        var swatches = new SwatchRow { Title = Str.Makeup_Color };
        box.Add(swatches);

        // Opacity is stored as 0 to 1, saturation as 0 to 2 and brightness as 0.5 to 1.5. Feather
        // is stored in whole units; the editor sets its maximum from the part's FeatherMax.
        (View opRow, Slider op, Label opText) = SliderRow(Str.Makeup_Opacity, 0, 1, "makeup_opacity_" + tabId);
        (View ftRow, Slider ft, Label ftText) = SliderRow(Str.Makeup_Feather, 0, 100, "makeup_feather_" + tabId);
        (View satRow, Slider sat, Label satText) = SliderRow(Str.Makeup_Saturation, 0.0, 2.0, "makeup_saturation_" + tabId);
        (View briRow, Slider bri, Label briText) = SliderRow(Str.Makeup_Brightness, 0.5, 1.5, "makeup_brightness_" + tabId);
        box.Add(opRow);
        box.Add(ftRow);
        box.Add(satRow);
        box.Add(briRow);

        var bodySwitch = new Microsoft.Maui.Controls.Switch { VerticalOptions = LayoutOptions.Center, AutomationId = "makeup_tobody_" + tabId };
        var bodyRow = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) },
            ColumnSpacing = 6,
        };
        bodyRow.Add(new Label { Text = Str.Makeup_ToBody, FontSize = 14, VerticalOptions = LayoutOptions.Center,
            LineBreakMode = LineBreakMode.WordWrap }, 0, 0);
        bodyRow.Add(bodySwitch, 1, 0);
        var bodyNote = new Label { Text = Str.Makeup_ToBodyNote, FontSize = 11, TextColor = Theme.Muted,
            LineBreakMode = LineBreakMode.WordWrap };
        box.Add(bodyRow);
        box.Add(bodyNote);

        var editor = new PartEditor
        {
            page = this, parts = parts, current = parts[0],
            name = name, chips = chips, onSwitch = onSwitch, onLabel = onLabel, missing = missing,
            swatches = swatches,
            opacityRow = opRow, featherRow = ftRow, satRow = satRow, briRow = briRow,
            bodyRow = bodyRow, bodyNote = bodyNote,
            opacity = op, opacityText = opText, feather = ft, featherText = ftText,
            sat = sat, satText = satText, bri = bri, briText = briText, bodySwitch = bodySwitch,
        };
        if (chips != null) chips.Picked += editor.Select;
        onSwitch.Toggled += editor.OnEnabledToggled;
        swatches.Picked += editor.OnColorPicked;
        op.ValueChanged += editor.OnOpacityChanged;
        ft.ValueChanged += editor.OnFeatherChanged;
        sat.ValueChanged += editor.OnSaturationChanged;
        bri.ValueChanged += editor.OnBrightnessChanged;
        bodySwitch.Toggled += editor.OnBodyToggled;
        // Registering the editor lets a page-wide redraw re-read the part after a new look is
        // loaded or a layer is inserted.
        _refreshers.Add(editor.Refresh);
        editor.Refresh();
        return box;
    }

    /// <summary>
    /// Returns the row to add to the layout, the slider, and the label that the tab uses to show
    /// the slider's value.
    /// </summary>
    private static (View Row, Slider Slider, Label Text) SliderRow(string title, double min, double max, string id)
    {
        var label = new Label { Text = title, FontSize = 13 };
        var slider = new Slider { Minimum = min, Maximum = max, AutomationId = id,
            MinimumHeightRequest = 40 };
        var stack = new VerticalStackLayout { Spacing = 0 };
        stack.Children.Add(label);
        stack.Children.Add(slider);
        return (stack, slider, label);
    }

    // --- 選ぶ ---
    private View BuildPickTab()
    {
        // The sample row and the user's own row both load the picked id through PickSettingAsync.
        // That task is not awaited, so the handler returns before any unsaved-changes prompt is
        // answered.
        var v = new VerticalStackLayout { Spacing = 10 };
        _sampleCards = new CardRow { Title = Str.Makeup_Samples };
        _sampleCards.Picked += id => PickSettingAsync(id);
        _mineCards = new CardRow { Title = Str.Makeup_Mine };
        _mineCards.Picked += id => PickSettingAsync(id);
        _mineEmpty = new Label { Text = Str.Makeup_MineEmpty, FontSize = 12,
            TextColor = Theme.Muted, LineBreakMode = LineBreakMode.WordWrap };
        var fresh = new Button { Text = Str.Makeup_New, FontSize = 14, MinimumHeightRequest = 44,
            LineBreakMode = LineBreakMode.WordWrap, AutomationId = "makeup_new" };
        // Passing null starts a new look, after the same unsaved-changes check.
        fresh.Clicked += async (_, _) => await PickSettingAsync(null);
        var saveAs = new Button { Text = Str.Makeup_SaveAs, FontSize = 14, MinimumHeightRequest = 44,
            LineBreakMode = LineBreakMode.WordWrap, AutomationId = "makeup_save_as" };
        saveAs.Clicked += async (_, _) => await SaveAsync(asNew: true);
        var row = new Grid
        {
            ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) },
            ColumnSpacing = 8,
        };
        row.Add(fresh, 0, 0); row.Add(saveAs, 1, 0);

        void Refresh()
        {
            // Stored settings whose id is in _sampleIds are shown as samples, sorted ordinally by
            // display name and labelled from _sampleInfo. Every other setting counts as the user's
            // own.
            var all = MakeupSettingStore.List();
            _sampleCards!.SetItems(all.Where(s => _sampleIds.Contains(s.SettingId))
                .OrderBy(s => _sampleInfo.TryGetValue(s.SettingId, out var d) ? d.Item1 : s.Name, StringComparer.Ordinal)
                .Select(s => new PickItem(s.SettingId, _sampleInfo[s.SettingId].Item1, _sampleInfo[s.SettingId].Item2)).ToList());
            var mine = all.Where(s => _sampleIds.Contains(s.SettingId) == false).ToList();
            _mineCards!.SetItems(mine.Select(s => new PickItem(s.SettingId, s.Name)).ToList());
            // Exactly one of the user's card row and the empty-list note is visible at a time.
            _mineCards.IsVisible = mine.Count > 0;
            _mineEmpty!.IsVisible = mine.Count == 0;
            _sampleCards.Activate(); _mineCards.Activate();
            // The current setting id is passed to both rows, and it can only appear in one of
            // them.
            _sampleCards.Select(_setting.SettingId);
            _mineCards.Select(_setting.SettingId);
        }
        v.Add(_sampleCards);
        v.Add(_mineCards);
        v.Add(_mineEmpty);
        v.Add(row);
        _refreshers.Add(Refresh);
        Refresh();
        return v;
    }
}
