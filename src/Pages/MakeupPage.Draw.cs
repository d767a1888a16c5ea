/*
 * Gives the makeup page its brush tab and the 3D-face input that paints hand-drawn stroke layers.
 * Touch input becomes stroke painting when brush mode is on and a body is prepared, and face
 * orbiting otherwise. Each stroke layer keeps its pixels in the shared _strokes buffers, keyed by
 * layer id. Every stroke start pushes the layer's buffer onto the shared _strokeUndo stack, and
 * UndoStroke pops from it. Panel controls write changes back into _setting, and a registered
 * refresher copies _setting back into the controls.
 */
using System.Diagnostics;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;
using NorroRia.Localization;
using NorroRia.Rbfx;
using NorroRia.Storage;
using NorroRia.Ui;

namespace NorroRia.Pages;

public partial class MakeupPage
{
    /// <summary>筆タブ。3D の顔に手で描く層を選び、色・太さ・濃さを決める。</summary>
    private View BuildBrushTab()
    {
        var body = new VerticalStackLayout { Spacing = 8 };

        _brushSwitch = new Microsoft.Maui.Controls.Switch { VerticalOptions = LayoutOptions.Center, AutomationId = "makeup_brush_on" };
        var onRow = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }, ColumnSpacing = 6 };
        onRow.Add(HelpTip.Row(new Label { Text = Str.Makeup_BrushOn, FontSize = 16, FontAttributes = FontAttributes.Bold, VerticalOptions = LayoutOptions.Center }, "MakeupLayers"), 0, 0);
        onRow.Add(_brushSwitch, 1, 0);
        body.Add(onRow);
        body.Add(new Label { Text = Str.Makeup_BrushHint, FontSize = 12, TextColor = Theme.Muted, LineBreakMode = LineBreakMode.WordWrap });

        var layers = new ChipRow { Title = Str.Makeup_BrushLayer };
        body.Add(layers);
        var addLayer = new Button { Text = Str.Makeup_BrushAddLayer, FontSize = 13, MinimumHeightRequest = 44, HorizontalOptions = LayoutOptions.Start, Padding = new Thickness(12, 4), AutomationId = "makeup_brush_add" };
        body.Add(addLayer);

        var swatches = new SwatchRow { Title = Str.Makeup_Color };
        body.Add(swatches);

        // Brush size runs from 0.2 to 2.5 cm and opacity from 0 to 1; the refresher clamps stored
        // values into these slider bounds.
        var (sizeRow, size, sizeText) = SliderRow(Str.Makeup_BrushSize, 0.2, 2.5, "makeup_brush_size");
        var (opRow, op, opText) = SliderRow(Str.Makeup_Opacity, 0.0, 1.0, "makeup_brush_opacity");
        body.Add(sizeRow);
        body.Add(opRow);

        var erase = new Microsoft.Maui.Controls.Switch { VerticalOptions = LayoutOptions.Center, AutomationId = "makeup_brush_erase" };
        var eraseRow = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }, ColumnSpacing = 6 };
        eraseRow.Add(new Label { Text = Str.Makeup_BrushErase, FontSize = 14, VerticalOptions = LayoutOptions.Center }, 0, 0);
        eraseRow.Add(erase, 1, 0);
        body.Add(eraseRow);

        var undo = new Button { Text = Str.Makeup_BrushUndo, FontSize = 13, MinimumHeightRequest = 44, HorizontalOptions = LayoutOptions.Start, Padding = new Thickness(12, 4), AutomationId = "makeup_brush_undo" };
        body.Add(undo);

        // The panel fills the controls from _setting and the page's brush state, and its quiet
        // flag keeps those writes from being handled as user edits.
        var panel = new BrushPanel
        {
            page = this, layers = layers, swatches = swatches, opRow = opRow, op = op, opText = opText,
            size = size, sizeText = sizeText, erase = erase, undo = undo,
        };
        _brushSwitch.Toggled += panel.OnBrushToggled;
        layers.Picked += panel.SelectLayer;
        addLayer.Clicked += panel.OnAddClicked;
        swatches.Picked += panel.OnColorPicked;
        op.ValueChanged += panel.OnOpacityChanged;
        size.ValueChanged += panel.OnSizeChanged;
        erase.Toggled += panel.OnEraseToggled;
        undo.Clicked += panel.OnUndoClicked;

        // This refresher is stored in the shared _refreshers list so later panel refreshes resync
        // the tab from _setting; it also runs once right away so the controls start filled.
        _refreshers.Add(panel.Refresh);
        panel.Refresh();
        return body;
    }

    /// <summary>選んでいる手描きの層を書き換える。</summary>
    private void EditCurrentStroke(Func<MakeupLayer, MakeupLayer> edit)
    {
        // Does nothing unless the selected layer is a stroke layer, so brush controls cannot
        // rewrite other layer types.
        if (_layerIndex >= _setting.Layers.Count || _setting.Layers[_layerIndex].Type != "stroke")
        {
            return;
        }
        ReplaceLayer(edit(_setting.Layers[_layerIndex]));
        MarkDirty();
    }

    /// <summary>
    /// 筆の入切。入れたら手描きの層を選ぶ（無ければ足す）。切ったら描きかけの筆を終える。
    /// </summary>
    private void SetBrushMode(bool on)
    {
        // Turning the brush on always ends with a stroke layer selected, either the one already
        // selected or a new one.
        _brushMode = on;
        if (on)
        {
            _uvProbe = false;                 // 描く人のための 3D と、絵柄を確かめる 3D は両立しない
            // 手描きの層でなければ、いちばん上の手描きの層を選ぶ。
            if (_layerIndex >= _setting.Layers.Count || _setting.Layers[_layerIndex].Type != "stroke")
            {
                // FindLastIndex picks the stroke layer with the highest index; AddStrokeLayer runs
                // only when no stroke layer exists at all.
                int top = _setting.Layers.ToList().FindLastIndex(l => l.Type == "stroke");
                if (top >= 0)
                {
                    _layerIndex = top;
                }
                else
                {
                    AddStrokeLayer();
                }
            }
        }
        else if (_pointerPainting)
        {
            // Switching the brush off mid-drag closes the open stroke so it is saved and previewed
            // rather than left pending.
            EndStroke();
        }
        Console.WriteLine($"[MakeupPage] 筆：{(on ? "入" : "切")}");
        RefreshPanels();
    }

    /// <summary>手描きの層を足して選び、筆の蓄えを空で用意する。</summary>
    private void AddStrokeLayer()
    {
        var layer = DefaultLayer("stroke", UniqueLayerId("stroke"));
        _layerIndex = InsertLayer(layer);
        // The new layer gets a zero-filled 512×512×4 byte buffer (1,048,576 bytes) under its id,
        // so painting can start without a lookup miss.
        _strokes[layer.Id] = new byte[512 * 512 * 4];
        SetStatus($"手描きの層を足した（{layer.Id}）。3Dの顔をなぞる。筆の太さ {_brushRadiusCm:0.0}cm。", true);
    }

    /// <summary>いちばん新しい筆を一回だけ取り消す。元の筆へ直し、3D を描きなおさせる。蓄えが無ければ何もしない。</summary>
    private void UndoStroke()
    {
        // One call undoes one entry: an empty stack is a no-op, and undo order follows the single
        // stack across all layers, not per layer.
        if (_strokeUndo.Count == 0)
        {
            return;
        }
        var (layerId, bytes) = _strokeUndo[^1];
        _strokeUndo.RemoveAt(_strokeUndo.Count - 1);
        // The popped buffer replaces the layer's current pixels outright.
        _strokes[layerId] = bytes;

        int idx = _setting.Layers.ToList().FindIndex(l => l.Id == layerId);
        if (idx >= 0)
        {
            var layers = _setting.Layers.ToArray();
            // The layer's StrokeHash is recomputed from the restored bytes so the setting matches
            // the buffer it now describes; a layer that has since been removed keeps only the
            // buffer.
            layers[idx] = layers[idx] with { StrokeHash = MakeupSettingIo.ComputeStrokeHash(bytes) };
            _setting = _setting with { Layers = layers };
        }
        MarkDirty();
        SchedulePreview();
        SetStatus($"筆を1回取り消した（層「{layerId}」、あと {_strokeUndo.Count} 回）。", true);
    }

    /// <summary>描き始め。筆が当たる前の蓄えを取り消し用に積んでから描く。</summary>
    private void OnTouchBegan(Point p)
    {
        // Touches are ignored until brush mode is on and the 3D body is prepared.
        if (!_brushMode || !_prepared)
        {
            return;
        }
        if (_layerIndex < _setting.Layers.Count && _setting.Layers[_layerIndex] is { Type: "stroke" } painting)
        {
            // A stroke layer without a buffer yet (for example, one loaded rather than added here)
            // gets an empty one before its pre-stroke state is pushed for undo.
            if (!_strokes.TryGetValue(painting.Id, out var stored))
            {
                _strokes[painting.Id] = stored = new byte[512 * 512 * 4];
            }
            PushStrokeUndo(painting.Id, stored);
        }
        _pointerPainting = true;
        // No previous point carries over from an earlier stroke into this one.
        _lastPaintPoint = null;
        PaintStep(p);
    }

    private void OnTouchDragged(Point p, Point delta)
    {
        // An open stroke takes every drag, whatever the brush switch now says.
        if (_pointerPainting)
        {
            PaintStep(p);
            return;
        }
        // With the brush on but no stroke open, dragging does nothing; without the brush, a drag
        // orbits the face, for example a delta of (10, 10) turns by -4.5 and 3.0.
        if (_brushMode || !_prepared)
        {
            return;
        }
        // 筆でないときは指で顔を回す。
        Orbit((float)(-delta.X * 0.45), (float)(delta.Y * 0.30), 1f);
    }

    private void OnTouchEnded(Point p, bool tap)
    {
        if (_pointerPainting)
        {
            EndStroke();
            return;
        }
    }

    /// <summary>
    /// 筆を終える。変わったことにして描きなおす。
    /// </summary>
    private void EndStroke()
    {
        // Guarded because both SetBrushMode and OnTouchEnded call this; a second call does
        // nothing, so the dirty mark and preview happen once per stroke.
        if (!_pointerPainting)
        {
            return;
        }
        _pointerPainting = false;
        _lastPaintPoint = null;
        MarkDirty();
        SchedulePreview();
        RefreshPanels();
    }

    /// <summary>寄る／引く。近さは 15〜200 に収める。</summary>
    private void Zoom(double factor)
    {
        if (!_prepared || OrbitDistance <= 0.001f)
        {
            return;
        }
        // The new distance is clamped before being turned back into a ratio for Orbit; for
        // example, at distance 40 a factor of 0.2 would give 8, which clamps to 15, so Orbit
        // receives 15 / 40 = 0.375.
        double distance = Math.Clamp(OrbitDistance * factor, 15, 200);
        Orbit(0f, 0f, (float)(distance / OrbitDistance));
    }

    private async Task ToggleBareFaceAsync()
    {
        using var _ = HostWork();
        if (!_prepared || _faces.Count == 0)
        {
            return;
        }
        // The button text names the view the user can switch to, not the one being shown.
        _bareFace = !_bareFace;
        _bareButton.Text = _bareFace ? Str.Makeup_CompareMade : Str.Makeup_CompareBare;
        if (_bareFace)
        {
            // Any running preview is cancelled first so a late composed result cannot overwrite
            // the bare texture.
            _previewCts?.Cancel();
            // The bare view applies the current face's own texture with no makeup composed on it.
            ApplyFaceTexture(MakeupTextures.CopyForRbfx(await FaceTexturePathAsync(_faces[_faceIndex])), false);
            Notice(Str.Makeup_BareShown);
        }
        else
        {
            Notice("");
            // Leaving the bare view composes the makeup again and waits for it, not cancellable.
            await ComposeAndApplyAsync(true, CancellationToken.None);
        }
    }
}
