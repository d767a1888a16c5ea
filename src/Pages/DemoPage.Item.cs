/*
 * Accessories on the tailor look live as a JSON array under Look["items"], where each entry is
 * either a bare id string or an object with id, parts and style. Every edit starts from the
 * deep-cloned list that TailorItems returns. It is written back through TailorSetItemsAsync, which
 * stores the list, swaps the live preview when it can, and records status, log and timing. A
 * restyle passes a copy of the item's style through a change function, rebuilds the entry by kind,
 * and then rebuilds the option panel from the stored look. The hat panel's shape, part, colour and
 * pattern pickers all feed back into these same paths.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using NorroRia.Appearance;
using NorroRia.Localization;
using NorroRia.Pattern.Fabric;
using NorroRia.Rbfx;
using NorroRia.Ui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;

namespace NorroRia.Pages;

public partial class DemoPage
{
    // アイテム — メイクと小物の付け外しと見た目の変更

    private void CloseItemPanelNow()
    {
        // Clearing both fields before removing the view means a repeated call finds _itemPanel
        // null and returns at once.
        Border? p = _itemPanel;
        if (p == null) { return; }
        _itemPanel = null;
        _itemPanelFor = null;
        OpArea.Children.Remove(p);
    }

    private async Task TailorRemoveItemAsync(string id)
    {
        if (_tailor == null) { return; }
        System.Collections.Generic.List<JsonNode?> items = TailorItems(_tailor);
        // Removes the entry with this id, and when the id is a hat also every other hat entry, so
        // a hat can be taken off whichever shape is worn.
        items.RemoveAll(n => AppearanceItem.IdOf(n) == id ||
                             (System.Array.IndexOf(HatIds, id) >= 0 &&
                              System.Array.IndexOf(HatIds, AppearanceItem.IdOf(n)) >= 0));
        await TailorSetItemsAsync(_tailor, items, id + " を外した");
        CloseItemPanelNow();
    }

    /// <summary>
    /// Only non-null entries are kept, each deep-cloned, so callers can edit the list without
    /// touching Look. A missing or non-array "items" gives an empty list.
    /// </summary>
    private static System.Collections.Generic.List<JsonNode?> TailorItems(TailorState t) =>
        (t.Look["items"] as JsonArray)?.Where(n => n != null).Select(n => n!.DeepClone()).ToList()
        ?? new System.Collections.Generic.List<JsonNode?>();

    private async Task TailorSetItemsAsync(TailorState t, System.Collections.Generic.List<JsonNode?> items, string what)
    {
        System.Diagnostics.Stopwatch sw = System.Diagnostics.Stopwatch.StartNew();
        // Entries are cloned again when stored. An empty list removes the key instead of leaving
        // an empty array.
        if (items.Count > 0) { t.Look["items"] = new JsonArray([.. items.Select(n => n!.DeepClone())]); }
        else { t.Look.Remove("items"); }
        _items = items;
        bool ok = true;
        string err = "";
        // The preview is switched only when a body is loaded and a player exists. Otherwise ok
        // stays true and the change lives only in the look.
        if (_scene.HasBody && _player != null)
        {
            (ok, err) = await SwitchItemsAsync();
        }
        WriteTailorScene();
        MarkTailorDirty();
        SetStatus(ok ? Str.Tailor_Applied(Str.Pick_Items, sw.Elapsed.TotalSeconds) : Str.Tailor_ApplyFailed(err), ok);
        LastItemSwitchMs = sw.ElapsedMilliseconds;
        Log($"[Item] {(ok ? "OK" : "NG")} {what} {sw.ElapsedMilliseconds} ms（今 {string.Join("・", ItemIds(t.Look))}／{err}）");
    }

    /// <summary>最後のアイテム着せ替えに掛かった時間（ms）。失敗でも残す</summary>
    internal long LastItemSwitchMs { get; private set; }

    // ---- 帽子 ----

    private static JsonNode? ItemRefOf(JsonObject look, string id) =>
        (look["items"] as JsonArray)?.FirstOrDefault(n => n != null && AppearanceItem.IdOf(n) == id);

    /// <summary>
    /// Returns a copy of the entry's style, or a new empty object when the entry is a bare id
    /// string or has no style, so callers may change it freely.
    /// </summary>
    private static JsonObject StyleOf(JsonNode? reference) =>
        (((reference as JsonObject)?["style"] as JsonObject)?.DeepClone() as JsonObject) ?? new JsonObject();

    private async Task TailorRestyleItemAsync(string id, Func<JsonObject, JsonObject> change, string what)
    {
        if (_tailor == null) { return; }
        System.Collections.Generic.List<JsonNode?> items = TailorItems(_tailor);
        int i = items.FindIndex(n => AppearanceItem.IdOf(n) == id);
        // An item that isn't worn is left alone, and its panel is not refreshed.
        if (i < 0) { return; }
        JsonObject st = change(StyleOf(items[i]));
        // Any id other than glasses or lashes is rebuilt as a hat.
        items[i] = id == GlassesItemId ? GlassesRef(st) : id == LashesItemId ? LashesRef(st) : HatRef(id, st);
        await TailorSetItemsAsync(_tailor, items, id + " の" + what);
        // The panel is rebuilt after the look is stored, so its pickers show the new selection.
        await ShowItemPanelForAsync(id);
    }

    private async Task ShowItemPanelForAsync(string id)
    {
        if (_tailor == null) { return; }
        JsonObject style = StyleOf(ItemRefOf(_tailor.Look, id));
        View panel = id == GlassesItemId ? GlassesPanel(style)
            : id == LashesItemId ? LashesPanel(style)
            : await HatPanelAsync(id, style);
        await ShowItemPanelAsync(id, ItemLabel(id), panel, true);
    }

    /// <summary>
    /// A result from Str.Get equal to its key counts as no translation. The label then falls back
    /// to the catalog's "name" and finally to the id itself, so an unknown "cap" shows as "cap".
    /// </summary>
    internal string ItemLabel(string id) =>
        Str.Get("Item_" + id) is var t && t != "Item_" + id
            ? t : _catalog?.DefinitionOf(id)?["name"]?.GetValue<string>() ?? id;

    private static VerticalStackLayout PanelBox()
    {
        VerticalStackLayout box = new() { Spacing = 8 };
        box.Children.Add(new Label
        {
            Text = Str.Item_PanelNote,
            FontSize = 11,
            TextColor = Theme.Muted,
            LineBreakMode = LineBreakMode.WordWrap,
        });
        return box;
    }

    private ChipRow Chips(string title, IEnumerable<(string Id, string Name)> items, string selected,
        string auto, Action<string> picked)
    {
        ChipRow r = new() { Title = title, AutomationId = auto };
        r.SetItems(items.Select(x => new PickItem(x.Id, x.Name)).ToList());
        r.Select(selected);
        r.Picked += id => picked(id);
        return r;
    }

    private SwatchRow Swatches(string title, IEnumerable<(string Id, string Hex, string? Skin)> items,
        string selected, string auto, Action<string> picked)
    {
        SwatchRow r = new() { Title = title, AutomationId = auto };
        r.SetItems(items.Select(x => new PickItem(x.Id, x.Hex, x.Skin)).ToList());
        r.Select(selected);
        r.Picked += id => picked(id);
        return r;
    }

    // 帽子のパーツ
    private static string[] HatParts(string hatId) => hatId switch
    {
        "cap" => ["crown", "visor", "button"],
        "knit_beanie" => ["crown", "cuff"],
        "bucket_hat" => ["crown", "brim"],
        _ => ["crown"],
    };

    /// <summary>
    /// Visor and brim share one label, and any unlisted part gets the "all" label.
    /// </summary>
    private static string PartName(string part) => part switch
    {
        "crown" => Str.Item_PartCrown,
        "visor" or "brim" => Str.Item_PartBrim,
        "button" => Str.Item_PartButton,
        "cuff" => Str.Item_PartCuff,
        _ => Str.Item_PartAll,
    };

    // パーツの既定色（カタログのパーツ定義、なければ帽子全体の色）
    private string HatDefaultHex(string hatId, string part)
    {
        // The part's own material colour wins over the hat's overall colour. A missing array or
        // one with fewer than three values gives mid grey #808080.
        JsonArray? rgb = (_catalog?.DefinitionOf(hatId)?["parts"]?[part]?["material"]?["color"] as JsonArray)
                         ?? _catalog?.DefinitionOf(hatId)?["material"]?["color"] as JsonArray;
        return (rgb == null || rgb.Count < 3)
            ? "#808080"
            : FabricCatalog.ToHex(((float)TailorNum(rgb[0]), (float)TailorNum(rgb[1]), (float)TailorNum(rgb[2])));
    }

    /// <summary>指定パーツの内容（ある場合）から style.parts を組み直す</summary>
    private JsonNode HatRef(string hatId, JsonObject style)
    {
        // Only parts that HatParts lists for this shape are read, so parts left over from another
        // shape are dropped from "parts" even though style is copied whole.
        JsonObject parts = new();
        if (style["parts"] is JsonObject sp)
        {
            foreach (string part in HatParts(hatId))
            {
                if (sp[part] is not JsonObject o) { continue; }
                string colorId = o["color"]?.GetValue<string>() ?? "none";
                string patId = o["pattern"]?.GetValue<string>() ?? "solid";
                // An unknown colour id, including the default "none", falls back to the catalog
                // colour for this part.
                string hex = GarmentSwatches.FirstOrDefault(s => s.Id == colorId).Hex ?? HatDefaultHex(hatId, part);
                (string Id, System.Func<string> Name, string Family, string Pat) pat =
                    HatPatterns.FirstOrDefault(p => p.Id == patId);
                // An unknown pattern id falls back to the first HatPatterns entry.
                if (pat.Id == null) { pat = HatPatterns[0]; }

                JsonObject material;
                // Solid parts store the swatch as RGB rounded to four places, the same form that
                // Rgb returns.
                if (pat.Id == "solid")
                {
                    (float R, float G, float B) = FabricCatalog.Hex(hex);
                    material = new JsonObject { ["color"] = new JsonArray(
                        (JsonNode)Math.Round(R, 4), Math.Round(G, 4), Math.Round(B, 4)) };
                }
                else
                {
                    // Patterned parts use a white base colour so the generated texture shows
                    // unchanged. The texture key carries family, pattern and hex, and the repeat
                    // size comes from the pattern definition.
                    FabricPatternDef def = FabricCatalog.PatternOf(pat.Pat) ?? FabricCatalog.Patterns[0];
                    material = new JsonObject
                    {
                        ["color"] = new JsonArray(1.0, 1.0, 1.0),
                        ["texture"] = $"gen:fabric/{pat.Family}/{pat.Pat}/{hex}",
                        ["repeat_cm"] = def.ScaleCm,
                        ["roughness"] = (double)FabricCatalog.MaterialOf(pat.Family).Roughness,
                    };
                }
                parts[part] = new JsonObject { ["material"] = material };
            }
        }
        // When no part yields a material, the entry collapses to the bare id string and its style
        // is not kept.
        return parts.Count == 0
            ? JsonValue.Create(hatId)!
            : new JsonObject { ["id"] = hatId, ["parts"] = parts, ["style"] = style.DeepClone() };
    }

    private async Task<View> HatPanelAsync(string hatId, JsonObject style)
    {
        VerticalStackLayout box = PanelBox();
        CardRow shapes = new() { Title = Str.Item_Shape, AutomationId = "item_hat_shape" };
        shapes.SetItems(HatIds.Select(id => new PickItem(id, _catalog?.DefinitionOf(id)?["name"]?.GetValue<string>() ?? id)).ToList());
        shapes.Activate(); shapes.Select(hatId);
        // Changing shape carries the old hat's style over to the new id. If the old hat isn't in
        // the list, the new one is appended.
        shapes.Picked += async id =>
        {
            if (_tailor == null || id == hatId) { return; }
            System.Collections.Generic.List<JsonNode?> items = TailorItems(_tailor);
            JsonNode hat = HatRef(id, StyleOf(ItemRefOf(_tailor.Look, hatId)));
            int i = items.FindIndex(n => AppearanceItem.IdOf(n) == hatId);
            if (i < 0) { items.Add(hat); } else { items[i] = hat; }
            await TailorSetItemsAsync(_tailor, items, id + " に替えた");
            await ShowItemPanelForAsync(id);
        };
        box.Add(shapes);

        string[] parts = HatParts(hatId);
        // _hatPart is shared across panel rebuilds. It resets to "all" when the current shape
        // lacks it, for example "visor" after switching to bucket_hat.
        if (Array.IndexOf(parts, _hatPart) < 0) { _hatPart = "all"; }
        // Picking a part only changes _hatPart and rebuilds the panel, so the colour and pattern
        // rows then show that part.
        box.Add(Chips(Str.Item_Part, new[] { ("all", Str.Item_PartAll) }.Concat(parts.Select(p => (p, PartName(p)))),
            _hatPart, "item_hat_part", id => { _hatPart = id; _ = ShowItemPanelForAsync(hatId); }));

        // Writes the value into each selected part and creates "parts" and part objects as needed.
        // With "all", every part of this shape gets the same value.
        JsonObject WithPart(JsonObject st, string key, string value)
        {
            if (st["parts"] is not JsonObject sp) { sp = new JsonObject(); st["parts"] = sp; }
            foreach (string part in _hatPart == "all" ? parts : new[] { _hatPart })
            {
                if (sp[part] is not JsonObject o) { o = new JsonObject(); sp[part] = o; }
                o[key] = value;
            }
            return st;
        }

        // With "all" selected, the crown's colour and pattern decide what the pickers show as
        // chosen.
        string at = _hatPart == "all" ? "crown" : _hatPart;
        JsonObject? po = (style["parts"] as JsonObject)?[at] as JsonObject;
        string colorId = po?["color"]?.GetValue<string>() ?? "none";
        string patId = po?["pattern"]?.GetValue<string>() ?? "solid";
        box.Add(Swatches(Str.Item_Color, GarmentSwatches.Select(s => (s.Id, s.Name(), s.Hex)), colorId, "item_hat_color",
            id => _ = TailorRestyleItemAsync(hatId, st => WithPart(st, "color", id), "色")));

        string hex0 = GarmentSwatches.FirstOrDefault(s => s.Id == colorId).Hex ?? HatDefaultHex(hatId, at);
        string baseDir = Microsoft.Maui.Storage.FileSystem.CacheDirectory;
        // Pattern previews are built off the UI thread, each inked in the current colour. When the
        // file that Ensure names doesn't exist, the card falls back to the plain hex colour.
        System.Collections.Generic.List<PickItem> pats = await Task.Run(() =>
        {
            System.Collections.Generic.List<PickItem> list = new()
            {
                new PickItem("solid", Str.Fabric_PatSolid, hex0),
            };
            foreach (var p in HatPatterns.Skip(1))
            {
                string? file = p.Pat == "solid" ? FabricTiles.EnsureMaterialThumb(baseDir, p.Family, hex0) : FabricTiles.EnsurePatternThumb(baseDir, p.Pat, hex0);
                list.Add(new PickItem(p.Id, p.Name(), File.Exists(file) ? new Uri(file).AbsoluteUri : hex0));
            }
            return list;
        });
        CardRow pc = new() { Title = Str.Item_Pattern, AutomationId = "item_hat_pattern" };
        pc.SetItems(pats);
        pc.Activate(); pc.Select(patId);
        // A pattern pick goes through the same WithPart path as colour, so it applies to the part
        // or parts chosen above.
        pc.Picked += id => _ = TailorRestyleItemAsync(hatId, st => WithPart(st, "pattern", id), "柄");
        box.Add(pc);
        return box;
    }

    private static JsonArray Rgb(string hex)
    {
        (float r, float g, float b) = FabricCatalog.Hex(hex);
        return new JsonArray(Math.Round(r, 4), Math.Round(g, 4), Math.Round(b, 4));
    }
}
