/*
 * Three nested panels keep the makeup page's lighting, per-part and brush controls in step with
 * page state, and they write the user's edits back to it. Each panel holds the page and its own
 * controls. Refresh sets the quiet flag, copies page values into sliders, switches and labels,
 * then clears the flag in finally, so the change handlers those assignments fire return early
 * instead of writing the values back. Handlers round the new value, apply it through the page
 * (SetLight, EditPart, EditCurrentStroke, SetBrushMode), and then either refresh the panel or
 * update only their own label. The panels share page state: _light, _setting.Layers, _layerIndex,
 * the brush radius, erase mode and the stroke undo stack.
 */
using NorroRia.Localization;
using NorroRia.Ui;
using Microsoft.Maui.Controls;

namespace NorroRia.Pages;

public partial class MakeupPage
{
    /// <summary>照明パネル(明るさ/高さ/左右/色温度)の表示と操作。</summary>
    private sealed class LightPanel
    {
        /// <summary>
        /// True only while Refresh runs. Without it, each slider assignment in Refresh would call
        /// back into SetLight and Refresh again.
        /// </summary>
        public bool quiet;
        public MakeupPage page = null!;
        public Slider bright = null!;
        public Slider height = null!;
        public Slider side = null!;
        public Slider kelvin = null!;
        public Label bText = null!;
        public Label hText = null!;
        public Label sText = null!;
        public Label kText = null!;
        public Button reset = null!;

        internal void Refresh()
        {
            quiet = true;
            try
            {
                bright.Value = page._light.Brightness;
                height.Value = page._light.HeightDeg;
                side.Value = page._light.SideDeg;
                kelvin.Value = page._light.Kelvin;
                bText.Text = Str.Makeup_LightBrightnessValue(MathF.Round(page._light.Brightness * 100f));
                hText.Text = HeightText(page._light.HeightDeg);
                sText.Text = SideText(page._light.SideDeg);
                kText.Text = KelvinText(page._light.Kelvin);
                // Reset is enabled only while the look differs from LightLook.Default, so after a
                // reset the button is disabled.
                reset.IsEnabled = page._light != LightLook.Default;
            }
            finally
            {
                quiet = false;
            }
        }

        internal void OnBrightnessChanged(object? sender, ValueChangedEventArgs e)
        {
            if (!quiet)
            {
                // Edits a local look starting from the page's current light and passes it to
                // SetLight, so the other three settings keep their values.
                var look = page._light;
                // Snaps brightness to steps of 0.05: 0.537 × 20 = 10.74, which rounds to 11 and
                // gives 0.55.
                look.Brightness = MathF.Round((float)e.NewValue * 20f) / 20f;
                page.SetLight(look);
                Refresh();
            }
        }

        internal void OnHeightChanged(object? sender, ValueChangedEventArgs e)
        {
            if (!quiet)
            {
                var look = page._light;
                look.HeightDeg = MathF.Round((float)e.NewValue);
                page.SetLight(look);
                Refresh();
            }
        }

        internal void OnSideChanged(object? sender, ValueChangedEventArgs e)
        {
            if (!quiet)
            {
                var look = page._light;
                look.SideDeg = MathF.Round((float)e.NewValue);
                page.SetLight(look);
                Refresh();
            }
        }

        internal void OnKelvinChanged(object? sender, ValueChangedEventArgs e)
        {
            if (quiet)
            {
                return;
            }
            // Rounds the slider value to the nearest whole multiple of 100 before the
            // snap to white below is checked.
            float value = MathF.Round((float)e.NewValue / 100f) * 100f;
            // 白の近く(±150K)は白へ吸着させる。
            if (MathF.Abs(value - LightKelvinWhite) <= 150f)
            {
                value = LightKelvinWhite;
            }
            var look = page._light;
            look.Kelvin = value;
            page.SetLight(look);
            Refresh();
        }

        /// <summary>
        /// Has no quiet check, because Refresh never raises a button click.
        /// </summary>
        internal void OnResetClicked(object? sender, EventArgs e)
        {
            page.SetLight(LightLook.Default);
            Refresh();
            Console.WriteLine("[MakeupPage] 照明を既定に戻した");
        }
    }

    /// <summary>部位ごとのメイク編集(オン/オフ・色・不透明度・ぼかし・彩度・明るさ・体にも適用)。</summary>
    private sealed class PartEditor
    {
        /// <summary>
        /// Same role as in the light panel: suppresses write-back while Refresh fills the controls.
        /// </summary>
        public bool quiet;
        public MakeupPage page = null!;
        /// <summary>
        /// The part being edited. Select replaces it with the matching entry from parts.
        /// </summary>
        public PartDef current = default!;
        public Label name = null!;
        public ChipRow? chips;
        public Switch onSwitch = null!;
        public Label onLabel = null!;
        public Label missing = null!;
        public SwatchRow swatches = null!;
        public View opacityRow = null!;
        public View featherRow = null!;
        public View satRow = null!;
        public View briRow = null!;
        public Grid bodyRow = null!;
        public Label bodyNote = null!;
        public Slider opacity = null!;
        public Label opacityText = null!;
        public Slider feather = null!;
        public Label featherText = null!;
        public Slider sat = null!;
        public Label satText = null!;
        public Slider bri = null!;
        public Label briText = null!;
        public Switch bodySwitch = null!;
        public PartDef[] parts = default!;

        internal void Refresh()
        {
            quiet = true;
            try
            {
                // layer is null when the setting has no layer of this part type. The editor then
                // shows only the missing label.
                var layer = page.FirstOf(current.Type);
                // "overallTone" has no opacity row. It is the only part that shows the saturation,
                // brightness and apply-to-body rows.
                bool isTone = current.Type == "overallTone";
                name.Text = current.Name();
                chips?.Select(current.Type);
                onSwitch.IsToggled = layer?.Enabled ?? false;
                onLabel.Text = layer?.Enabled ?? false ? Str.Makeup_On : Str.Makeup_Off;
                missing.IsVisible = layer is null;
                bool hasLayer = layer is not null;
                swatches.IsVisible = hasLayer && current.HasColor;
                opacityRow.IsVisible = hasLayer && !isTone;
                featherRow.IsVisible = hasLayer && current.HasFeather;
                satRow.IsVisible = briRow.IsVisible = bodyRow.IsVisible = bodyNote.IsVisible = hasLayer && isTone;
                if (layer is null)
                {
                    // Returning inside try still runs finally, so quiet is cleared even when there
                    // is no layer.
                    return;
                }
                if (current.HasColor)
                {
                    // A part type with no entry in Swatches gets an empty list, so the only item
                    // offered is the current colour added below.
                    var colors = MakeupPage.Swatches.TryGetValue(current.Type, out var found) ? found : Array.Empty<string>();
                    var items = colors.Select(h => new PickItem(h, "", h, null)).ToList();
                    var now = layer.Color;
                    // 見本に無い今の色は先頭に足す
                    if (now != null && !colors.Contains(now, StringComparer.OrdinalIgnoreCase))
                    {
                        items.Insert(0, new PickItem(now, Str.Makeup_ColorNow, now, null));
                    }
                    swatches.SetItems(items);
                    // Matches ignoring case, so a stored "#aabbcc" selects the "#AABBCC" swatch. A
                    // null colour selects nothing.
                    swatches.Select(items.FirstOrDefault(i => string.Equals(i.Id, layer.Color, StringComparison.OrdinalIgnoreCase))?.Id);
                }
                // Clamped to the slider's 0–1 range. The label below still shows the unclamped
                // stored value.
                opacity.Value = Math.Clamp(layer.Opacity, 0f, 1f);
                opacityText.Text = $"{Str.Makeup_Opacity} {layer.Opacity:0.00}";
                // Uses 100 when the part gives no FeatherMax, and raises the maximum to the stored
                // feather so that value still fits. For example, FeatherMax 0 with Feather 140
                // gives a maximum of 140.
                feather.Maximum = Math.Max(current.FeatherMax > 0d ? current.FeatherMax : 100d, layer.Feather);
                feather.Value = layer.Feather;
                featherText.Text = $"{Str.Makeup_Feather} {layer.Feather:0}";
                // A null saturation counts as 1 (unchanged) and is clamped to 0–2. Brightness
                // below works the same way with the range 0.5–1.5.
                sat.Value = Math.Clamp(layer.Saturation ?? 1f, 0f, 2f);
                satText.Text = $"{Str.Makeup_Saturation} {(layer.Saturation ?? 1f):0.00}";
                bri.Value = Math.Clamp((double)(layer.Brightness ?? 1f), 0.5, 1.5);
                briText.Text = $"{Str.Makeup_Brightness} {(layer.Brightness ?? 1f):0.00}";
                bodySwitch.IsToggled = layer.ApplyToBody;
            }
            finally
            {
                quiet = false;
            }
        }

        internal void Select(string id)
        {
            // First throws if id matches no entry in parts.
            current = parts.First(p => p.Type == id);
            Refresh();
        }

        internal void OnEnabledToggled(object? sender, ToggledEventArgs e)
        {
            if (quiet)
            {
                return;
            }
            page.SetPartEnabled(current.Type, e.Value);
            // Refreshes so the on/off label and the visibility of the other rows follow the new
            // state.
            Refresh();
        }

        internal void OnColorPicked(string hex)
        {
            // Picking a colour also switches the part on. There is no quiet check because this is
            // called from a swatch pick, not from a control that Refresh sets.
            page.EditPart(current.Type, l => l with { Color = hex, Enabled = true });
            Refresh();
        }

        internal void OnOpacityChanged(object? sender, ValueChangedEventArgs e)
        {
            if (quiet)
            {
                return;
            }
            // Rounds to two places (0.456 becomes 0.46). Only this slider's label is updated; the
            // rest of the editor is not refreshed.
            float v = (float)Math.Round(e.NewValue, 2);
            page.EditPart(current.Type, l => l with { Opacity = v });
            opacityText.Text = $"{Str.Makeup_Opacity} {v:0.00}";
        }

        internal void OnFeatherChanged(object? sender, ValueChangedEventArgs e)
        {
            if (quiet)
            {
                return;
            }
            // Feather is stored in whole units, so 12.6 becomes 13.
            float v = (float)Math.Round(e.NewValue);
            page.EditPart(current.Type, l => l with { Feather = v });
            featherText.Text = $"{Str.Makeup_Feather} {v:0}";
        }

        internal void OnSaturationChanged(object? sender, ValueChangedEventArgs e)
        {
            if (quiet)
            {
                return;
            }
            float v = (float)Math.Round(e.NewValue, 2);
            page.EditPart(current.Type, l => l with { Saturation = v });
            satText.Text = $"{Str.Makeup_Saturation} {v:0.00}";
        }

        internal void OnBrightnessChanged(object? sender, ValueChangedEventArgs e)
        {
            if (quiet)
            {
                return;
            }
            float v = (float)Math.Round(e.NewValue, 2);
            page.EditPart(current.Type, l => l with { Brightness = v });
            briText.Text = $"{Str.Makeup_Brightness} {v:0.00}";
        }

        internal void OnBodyToggled(object? sender, ToggledEventArgs e)
        {
            if (quiet)
            {
                return;
            }
            // Nothing on screen depends on this flag, so no refresh follows.
            page.EditPart(current.Type, l => l with { ApplyToBody = e.Value });
        }
    }

    /// <summary>ブラシ(手描きストローク)パネルの表示と操作。</summary>
    private sealed class BrushPanel
    {
        /// <summary>
        /// Suppresses write-back while Refresh fills the controls, including the page's brush
        /// switch.
        /// </summary>
        public bool quiet;
        public MakeupPage page = null!;
        public ChipRow layers = null!;
        public SwatchRow swatches = null!;
        public View opRow = null!;
        public Slider op = null!;
        public Label opText = null!;
        public Slider size = null!;
        public Label sizeText = null!;
        public Switch erase = null!;
        public Button undo = null!;

        internal void Refresh()
        {
            quiet = true;
            try
            {
                // This switch belongs to the page, so setting it here relies on quiet to stop
                // OnBrushToggled from calling SetBrushMode again.
                page._brushSwitch.IsToggled = page._brushMode;
                var strokes = page._setting.Layers
                    .Select((l, i) => (Layer: l, Index: i))
                    .Where(x => x.Layer.Type == "stroke")
                    .ToList();
                // Chip names number only the stroke layers, starting at 1. A layer that is third
                // in the setting but the second stroke is named as number 2.
                layers.SetItems(strokes
                    .Select((x, n) => new PickItem(x.Layer.Id, Str.Makeup_BrushLayerName(n + 1), null, null))
                    .ToList());
                // The layer chooser is hidden when there is at most one stroke layer.
                layers.IsVisible = strokes.Count > 1;
                // The current stroke exists only when _layerIndex is in range and points at a
                // "stroke" layer. Otherwise the colour and opacity rows are hidden.
                var cur = page._layerIndex < page._setting.Layers.Count && page._setting.Layers[page._layerIndex].Type == "stroke"
                    ? page._setting.Layers[page._layerIndex]
                    : null;
                layers.Select(cur?.Id);
                swatches.IsVisible = opRow.IsVisible = cur is not null;
                if (cur is not null)
                {
                    var colors = MakeupPage.Swatches["stroke"];
                    var items = colors.Select(h => new PickItem(h, "", h, null)).ToList();
                    var now = cur.Color;
                    if (now != null && !colors.Contains(now, StringComparer.OrdinalIgnoreCase))
                    {
                        items.Insert(0, new PickItem(now, Str.Makeup_ColorNow, now, null));
                    }
                    swatches.SetItems(items);
                    swatches.Select(items.FirstOrDefault(i => string.Equals(i.Id, cur.Color, StringComparison.OrdinalIgnoreCase))?.Id);
                    op.Value = Math.Clamp(cur.Opacity, 0f, 1f);
                    opText.Text = $"{Str.Makeup_Opacity} {cur.Opacity:0.00}";
                }
                // Size, erase and undo are shown even when no stroke layer is selected.
                size.Value = page._brushRadiusCm;
                sizeText.Text = Str.Makeup_BrushSizeValue(page._brushRadiusCm);
                erase.IsToggled = page._eraseMode;
                // Undo is enabled only while the page's stroke undo stack holds entries.
                undo.IsEnabled = page._strokeUndo.Count > 0;
            }
            finally
            {
                quiet = false;
            }
        }

        internal void OnBrushToggled(object? sender, ToggledEventArgs e)
        {
            if (!quiet)
            {
                page.SetBrushMode(e.Value);
            }
        }

        internal void SelectLayer(string id)
        {
            // An unknown id leaves _layerIndex unchanged, but the panel is still refreshed.
            int index = page._setting.Layers.ToList().FindIndex(l => l.Id == id);
            if (index >= 0)
            {
                page._layerIndex = index;
            }
            Refresh();
        }

        internal void OnAddClicked(object? sender, EventArgs e)
        {
            // A newly added layer turns brush mode on so the user can paint on it straight away.
            page.AddStrokeLayer();
            page.SetBrushMode(true);
        }

        internal void OnColorPicked(string hex)
        {
            page.EditCurrentStroke(l => l with { Color = hex });
            Refresh();
        }

        internal void OnOpacityChanged(object? sender, ValueChangedEventArgs e)
        {
            if (quiet)
            {
                return;
            }
            float v = (float)Math.Round(e.NewValue, 2);
            page.EditCurrentStroke(l => l with { Opacity = v });
            opText.Text = $"{Str.Makeup_Opacity} {v:0.00}";
        }

        internal void OnSizeChanged(object? sender, ValueChangedEventArgs e)
        {
            if (quiet)
            {
                return;
            }
            // The radius is a page setting, not a layer property, so no layer is edited here.
            page._brushRadiusCm = (float)e.NewValue;
            sizeText.Text = Str.Makeup_BrushSizeValue(page._brushRadiusCm);
        }

        internal void OnEraseToggled(object? sender, ToggledEventArgs e)
        {
            if (!quiet)
            {
                page._eraseMode = e.Value;
            }
        }

        internal void OnUndoClicked(object? sender, EventArgs e)
        {
            // Refreshes afterwards so the undo button turns off once the stack is empty.
            page.UndoStroke();
            Refresh();
        }
    }
}
