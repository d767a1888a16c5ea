/*
 * Turns a style object picked on the item panels into ref JSON for glasses and eyelashes, and
 * builds those panels so that each pick writes into that same style object and persists it. Also
 * refreshes the hair panel's tone, level and adjustment readouts, and runs an automated hair-panel
 * check. The check presses panel rows by AutomationId and waits until the tailor reports ready. It
 * saves page and 3D captures into _hshots, scores changes with a sampled pixel diff, and counts OK
 * and NG results in shared static counters. Camera follow stays off after FreezeForCheck until
 * ThawForCheck turns it back on.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using NorroRia.Rbfx;
using NorroRia.Services;
using Microsoft.Maui.Controls.Shapes;
using NorroRia.Ui;

namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
    /// <summary>板「めがね」の ref。板が触るところだけ ref に持つ</summary>
    internal static JsonNode GlassesRef(JsonObject style)
    {
        // An empty style yields only the bare item id as a JSON string, not an object, so callers
        // must accept both forms; LookItem returns null for the string form.
        if (style.Count == 0) return JsonValue.Create(GlassesItemId)!;          // なし
        // Each part object is filled only by style keys that match a table entry; missing or
        // unknown keys leave it empty, and empty parts are dropped below.
        var lens = new JsonObject();
        var rim = new JsonObject();
        var bridge = new JsonObject();
        var temple = new JsonObject();
        var o = new JsonObject { ["id"] = GlassesItemId };
        // Shape is matched by Id, so a missing or unknown shape leaves lens geometry and the rim
        // flags unset.
        var sh = GlassesShapes.FirstOrDefault(s => s.Id == (string?)style["shape"]);
        if (sh is not null)
        {
            lens["width_cm"] = sh.W;
            lens["height_cm"] = sh.H;
            lens["squareness"] = sh.Square;
            lens["taper"] = sh.Taper;
            lens["corner_lift_cm"] = sh.Lift;
            rim["top_only"] = sh.TopOnly;
            rim["top_scale"] = sh.TopOnly ? 1.6 : 1.0;                          // ハーフ＝上半分へひく
        }
        // レンズの質感。clear は透ける・sun はスモーク
        if ((string?)style["lens"] is { } lensMat)
            lens["material"] = lensMat == "sun"
                ? new JsonObject { ["color"] = new JsonArray(0.1, 0.1, 0.12), ["opacity"] = 0.78, ["roughness"] = 0.15 }
                : new JsonObject { ["color"] = new JsonArray(0.82, 0.88, 0.96), ["opacity"] = 0.14, ["roughness"] = 0.3 };
        // FindIndex gives -1 when no thickness key matches, which skips the block; the rim radius
        // is reused for the bridge, and the round radius goes to the temple.
        var th = Array.FindIndex(FrameThickness, x => x.key == (string?)style["thickness"]);
        if (th >= 0)
        {
            rim["radius_mm"] = FrameThickness[th].rimMm;
            bridge["radius_mm"] = FrameThickness[th].rimMm;
            temple["radius_mm"] = FrameThickness[th].roundMm;
        }
        // フレームの色と質感。マテリアルを丸ごと代入する。質感は色ごとの texture 名
        var fr = Array.FindIndex(FrameColors, x => x.key == (string?)style["color"]);
        if (fr >= 0)
        {
            var c = FrameColors[fr];
            // The material goes on the item root, not inside glasses. A color entry with a texture
            // gets a white base color plus the texture name and a fixed 3 cm repeat; otherwise the
            // hex color is used directly.
            o["material"] = c.texture is null
                ? new JsonObject { ["color"] = Rgb(c.hex), ["opacity"] = c.opacity, ["roughness"] = c.roughness }
                : new JsonObject
                {
                    ["color"] = new JsonArray(1.0, 1.0, 1.0),
                    ["opacity"] = c.opacity, ["roughness"] = c.roughness,
                    ["texture"] = c.texture, ["repeat_cm"] = 3.0
                };
        }
        // Only non-empty parts are attached, e.g. a style holding just a color key produces id,
        // material and style but no glasses object.
        var glasses = new JsonObject();
        if (lens.Count > 0) glasses["lens"] = lens;
        if (rim.Count > 0) glasses["rim"] = rim;
        if (bridge.Count > 0) glasses["bridge"] = bridge;
        if (temple.Count > 0) glasses["temple"] = temple;
        if (glasses.Count > 0) o["glasses"] = glasses;
        // A JsonNode can have only one parent, so attaching style itself would tie this ref to the
        // live panel object; the clone freezes the picks as they are now.
        o["style"] = style.DeepClone();                                           // 編集板の値を裏地に置いておく
        return o;
    }

    /// <summary>
    /// Each row's callback changes the passed style in place, then persists the pick under the row
    /// key; the save task is discarded, so the panel never waits for it.
    /// </summary>
    Microsoft.Maui.Controls.View GlassesPanel(JsonObject style)
    {
        var box = PanelBox();
        box.Add(Chips(NorroRia.Localization.Str.Item_Shape, GlassesShapes.Select(s => (s.Id, s.Name())), (string?)style["shape"],
            "item_glasses_shape", k => { style["shape"] = k; _ = PersistEditsAsync("item_glasses_shape", k); }));
        // The panel shows clear when no lens is set, but GlassesRef writes no lens material until
        // a lens key is actually picked.
        box.Add(Chips(NorroRia.Localization.Str.Glasses_Lens, [("clear", NorroRia.Localization.Str.Glasses_LensClear), ("sun", NorroRia.Localization.Str.Glasses_LensSun)], (string?)style["lens"] ?? "clear",
            "item_glasses_lens", k => { style["lens"] = k; _ = PersistEditsAsync("item_glasses_lens", k); }));
        box.Add(Swatches(NorroRia.Localization.Str.Glasses_Frame, FrameColors.Select(c => (c.key, c.name(), c.hex)), (string?)style["color"],
            "item_glasses_color", k => { style["color"] = k; _ = PersistEditsAsync("item_glasses_color", k); }));
        box.Add(Chips(NorroRia.Localization.Str.Glasses_Thickness, FrameThickness.Select(x => (x.key, x.name())), (string?)style["thickness"],
            "item_glasses_thickness", k => { style["thickness"] = k; _ = PersistEditsAsync("item_glasses_thickness", k); }));
        return box;
    }
    /// <summary>まつ毛の ref。長さ・本数・色を cards に持つ</summary>
    internal static JsonNode LashesRef(JsonObject style)
    {
        // Same empty-style rule as GlassesRef: only the bare id string is returned.
        if (style.Count == 0) return JsonValue.Create(LashesItemId)!;           // なし
        var cards = new JsonObject();
        // One length entry sets length, width and crossed together; an unknown key sets none of
        // them.
        var li = Array.FindIndex(LashLengths, x => x.key == (string?)style["length"]);
        if (li >= 0) { cards["length_cm"] = LashLengths[li].lengthCm; cards["width_cm"] = LashLengths[li].widthCm; cards["crossed"] = LashLengths[li].crossed; }
        var ai = Array.FindIndex(LashAmounts, x => x.key == (string?)style["amount"]);
        if (ai >= 0) cards["count"] = LashAmounts[ai].count;
        var ci = Array.FindIndex(LashColors, x => x.key == (string?)style["color"]);
        if (ci >= 0) cards["material"] = new JsonObject { ["color"] = Rgb(LashColors[ci].hex) };
        var o = new JsonObject { ["id"] = LashesItemId };
        if (cards.Count > 0) o["cards"] = cards;
        o["style"] = style.DeepClone();                                           // 編集板の値を裏地に置いておく
        return o;
    }

    /// <summary>
    /// Rows show regular, black and regular when a key is absent, but these defaults reach style
    /// only once picked, so LashesRef skips them until then.
    /// </summary>
    Microsoft.Maui.Controls.View LashesPanel(JsonObject style)
    {
        var box = PanelBox();
        box.Add(Chips(NorroRia.Localization.Str.Lashes_Length, LashLengths.Select(x => (x.key, x.name())), (string?)style["length"] ?? "regular",
            "item_lashes_length", k => { style["length"] = k; _ = PersistEditsAsync("item_lashes_length", k); }));
        box.Add(Swatches(NorroRia.Localization.Str.Item_Color, LashColors.Select(c => (c.key, c.name(), c.hex)), (string?)style["color"] ?? "black",
            "item_lashes_color", k => { style["color"] = k; _ = PersistEditsAsync("item_lashes_color", k); }));
        box.Add(Chips(NorroRia.Localization.Str.Lashes_Amount, LashAmounts.Select(x => (x.key, x.name())), (string?)style["amount"] ?? "regular",
            "item_lashes_amount", k => { style["amount"] = k; _ = PersistEditsAsync("item_lashes_amount", k); }));
        return box;
    }

    /// <summary>髪の板の行（トーン・明るさ・調整値）を look に合わせ、並べた数も更新する</summary>
    void UpdateHairRows(JsonObject look)
    {
        // LevelToneOf gives a tone and level pair or nothing; with nothing, the tone row clears
        // its selection and the level shows a dash.
        var toneAt = LevelToneOf(look);
        _hairToneRow?.Select(toneAt is (var n, _) ? $"tone{n}" : null);
        if (_hairLevelValue is not null) _hairLevelValue.Text = toneAt is (_, var l) ? l.ToString("0", Inv) : "—";
        // Only adjustments that have a label in _adjustValues are updated, formatted with Inv,
        // each def's format and its unit.
        foreach (var d in AdjustDefs)
            if (_adjustValues.TryGetValue(d.Key, out var lbl)) lbl.Text = AdjustOf(look, d).ToString(d.Format, Inv) + d.Unit;
        UpdateCompareCount();
    }

    // ---- 髪の板の自動点検。ゆする動作を端まで通して、結果と前後の画を _hshots へ置く。
    // NG はログへ目立てて出す。
    static void HLog(string m) => Console.WriteLine(m);
    /// <summary>
    /// The counters are static, so every check on every page instance adds to the same totals.
    /// </summary>
    static void HNg(string m) { _hng++; HLog("[HairCheck] NG " + m); }
    static void HOk(string m) { _hok++; HLog("[HairCheck] OK " + m); }

    /// <summary>
    /// Polls every 200 ms until cond holds or time runs out, then tests once more so a condition
    /// met during the last delay still counts; with seconds at zero it makes only that final test.
    /// </summary>
    static async Task<bool> HWait(Func<bool> cond, double seconds)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (sw.Elapsed.TotalSeconds < seconds)
        {
            if (cond()) return true;
            await Task.Delay(200);
        }
        return cond();
    }

    /// <summary>点検の間は再生を止めてカメラを固定する</summary>
    void FreezeForCheck(string frame, float az, float el = 4f)
    {
        // Playback stops only if it is running, and camera follow is switched off before the cut
        // is placed.
        if (_running) OnStopClicked(null, EventArgs.Empty);
        _cameraFollowsScene = false;
        FrameCut(frame, az, el);
    }

    /// <summary>カメラの固定を解いて再生を戻す</summary>
    void ThawForCheck()
    {
        // Clearing _lastCut drops the fixed cut; playback restarts only when stopped and a player
        // exists.
        _cameraFollowsScene = true;
        _lastCut = null;
        if (!_running && _player is not null) OnPlayClicked(null, EventArgs.Empty);
    }

    /// <summary>ページの中身の画を _hshots へ置く（name.png）</summary>
    static async Task HShot(Microsoft.Maui.Controls.Page page, string name)
    {
        try
        {
            // Only a ContentPage whose content is a VisualElement is captured; other pages or a
            // null capture write and log nothing.
            if ((page as Microsoft.Maui.Controls.ContentPage)?.Content is Microsoft.Maui.Controls.VisualElement content
                && await Microsoft.Maui.ViewExtensions.CaptureAsync(content) is { } shot)
            {
                await using var s = await shot.OpenReadAsync(Microsoft.Maui.Media.ScreenshotFormat.Png, 100);
                // A null _hshots throws here and lands in the catch below; an existing file of the
                // same name is overwritten.
                await using var f = File.Create(System.IO.Path.Combine(_hshots!, name + ".png"));
                await s.CopyToAsync(f);
            }
        }
        catch (Exception e) { HLog("[HairCheck] 画を撮れない " + name + "：" + e.Message); }
    }

    /// <summary>人形の画像を _hshots へ置く（name_3d.png）と、前の画との差（0〜1）を返す。
    /// 待つ長さ（waitMs）は呼び手が置く</summary>
    static async Task<(string path, double diff)> H3D(string name, string? prev, int waitMs = 500, int threshold = 24)
    {
        await Task.Delay(waitMs);
        var shot = System.IO.Path.Combine(_hshots!, name + "_3d.png");
        try
        {
            // The proof image is copied only when the save call returns zero and the file exists;
            // otherwise the shot path may be absent.
            if ((int)RbfxMauiHost.Native.RbfxBridge.SaveVisualProof() == 0 && File.Exists(RbfxHostPage.VisualProofPath))
                File.Copy(RbfxHostPage.VisualProofPath, shot, true);
        }
        catch (Exception e) { HLog("[HairCheck] 3D の画を撮れない " + name + "：" + e.Message); }
        // NaN means no comparison was made: no previous image, or either file missing.
        if (prev is null || !File.Exists(prev) || !File.Exists(shot)) return (shot, double.NaN);
        return (shot, HDiff(prev, shot, threshold));
    }

    static double HDiff(string a, string b, int threshold = 24)
    {
        try
        {
            using var ia = SixLabors.ImageSharp.Image.Load<SixLabors.ImageSharp.PixelFormats.Rgba32>(a);
            using var ib = SixLabors.ImageSharp.Image.Load<SixLabors.ImageSharp.PixelFormats.Rgba32>(b);
            // Images of different sizes count as fully different.
            if (ia.Width != ib.Width || ia.Height != ib.Height) return 1.0;
            int differ = 0, total = 0;
            // Every second pixel in each direction is sampled, a quarter of the image. A pixel
            // differs when its summed RGB difference exceeds threshold, e.g. 10+10+5=25 counts at
            // the default 24; alpha is ignored.
            for (int y = 0; y < ia.Height; y += 2)
                for (int x = 0; x < ia.Width; x += 2)
                {
                    var pa = ia[x, y];
                    var pb = ib[x, y];
                    total++;
                    if (Math.Abs(pa.R - pb.R) + Math.Abs(pa.G - pb.G) + Math.Abs(pa.B - pb.B) > threshold) differ++;
                }
            // Gives the share of sampled pixels that differ, 0 to 1; a load failure returns NaN.
            return total == 0 ? 0 : (double)differ / total;
        }
        catch { return double.NaN; }
    }

    /// <summary>
    /// Logged time covers the press, the fixed delay and the wait, and is logged even when
    /// readiness times out and false is returned.
    /// </summary>
    async Task<bool> PickWait(Action press, string what, double seconds = 120.0)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        press();
        await Task.Delay(300);                                                     // 板の行を引く間
        var ok = await HWait(() => TailorReadyForCheck, seconds);
        HLog($"[HairCheck] {what}（{sw.ElapsedMilliseconds} ms）");
        return ok;
    }

    /// <summary>
    /// Depth-first over visual children, returning the first match; a matching Button's own
    /// children are not searched.
    /// </summary>
    static Microsoft.Maui.Controls.Button? FindButton(Microsoft.Maui.Controls.Element root, string automationId)
    {
        if (root is Microsoft.Maui.Controls.Button b && b.AutomationId == automationId) return b;
        if (root is Microsoft.Maui.IVisualTreeElement v)
            foreach (var c in v.GetVisualChildren().OfType<Microsoft.Maui.Controls.Element>())
            { var f = FindButton(c, automationId); if (f is not null) return f; }
        return null;
    }

    /// <summary>板の行（AutomationId で）を探す</summary>
    static NorroRia.Ui.PickRow? FindRow(Microsoft.Maui.Controls.Element root, string automationId)
    {
        // Same depth-first search as FindButton, but for PickRow.
        if (root is NorroRia.Ui.PickRow r && r.AutomationId == automationId) return r;
        if (root is Microsoft.Maui.IVisualTreeElement v)
            foreach (var c in v.GetVisualChildren().OfType<Microsoft.Maui.Controls.Element>())
            { var f = FindRow(c, automationId); if (f is not null) return f; }
        return null;
    }

    /// <summary>
    /// Raises Clicked through IButtonController, so the button's Clicked handlers run without a
    /// real tap.
    /// </summary>
    static void Click(Microsoft.Maui.Controls.Button b) => ((Microsoft.Maui.Controls.IButtonController)b).SendClicked();

    /// <summary>開いている小物の板（試験）。出ていなければ null。</summary>
    internal Microsoft.Maui.Controls.Element? ItemPanelBodyForCheck => _itemPanel;

    /// <summary>アイテム板の行（ra_&lt;行&gt;）を引いて目のボタン（＝値）を押す。行は開いて引く</summary>
    async Task<bool> PanelPick(string rowId, string id)
    {
        // A missing panel, row or button each logs NG and returns false before anything is
        // pressed.
        var panel = ItemPanelBodyForCheck;
        var r = panel is null ? null : FindRow(panel, rowId);
        if (r is null) { HNg("板に行 " + rowId + " が無い"); return false; }
        // Activate runs before ButtonOf so the row is open when its button is looked up.
        r.Activate();
        var b = r.ButtonOf(id);
        if (b is null) { HNg($"行 {rowId} に {id} が無い"); return false; }
        return await PickWait(() => { Click(b); }, $"板 {rowId} を {id} に");
    }

    /// <summary>ルックの item の値（dict のときだけ）</summary>
    JsonObject? LookItem(string id)
        => ItemRefOf(TailorLookForCheck, id) as JsonObject;
}
