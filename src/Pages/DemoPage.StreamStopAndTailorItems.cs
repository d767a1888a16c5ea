/*
 * Stops a live stream, switches garment layering steps, adds tailor items and changes garment
 * fabrics for the demo page. Each handler works from a local copy of its page field and returns
 * early when that field is null. The step switch refuses before touching any state if the steps
 * fail to resolve, or, in light mode, if the prebuilt assets are missing. The tailor handlers
 * build a new item list or fabric choice and pass it to a shared apply call that redraws the
 * outfit and sets a status label.
 */
using System.Globalization;
using NorroRia.Appearance;
using NorroRia.Bake;
using NorroRia.Localization;
using NorroRia.LiveStream;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics.Platform;
using Microsoft.Maui.Storage;
using NorroRia.Motion;
using NorroRia.Motion.Live;
using NorroRia.Pattern.Fabric;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Drawing.Processing;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.Processing;
using NorroRia.Rbfx;
using NorroRia.Utilities;
using NorroRia.Ui;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorroRia.Pages;

public partial class DemoPage
{
    /// <summary>送りを止め、止めるまでの時間を記し、後始末をしてから終わりを知らせる</summary>
    private async Task StopStreamAsync(string why)
    {
        // The handler works on a local copy of the session. With no stream it returns without
        // logging or cleanup.
        var session = _stream;
        if (session == null) return;
        var culture = CultureInfo.InvariantCulture;
        // stopAt is taken before awaiting the stop, so the close time is now minus stopAt. For
        // example, stopAt 12.3 and now 12.5 log as 200 ms.
        var stopAt = LiveWire.Now;
        Log("[Stream] 送りを止める：" + why);
        await session.StopAsync();
        var now = LiveWire.Now;
        // A NaN timestamp prints as NaN rather than a false difference. The invariant culture
        // keeps the decimal point fixed. For example, a press at 10.0 with now at 12.5 logs 2.50
        // seconds.
        Log(LST + string.Create(culture,
            $"送りを止めた：止めるを押してから {(double.IsNaN(_streamStopPressedAt) ? double.NaN : now - _streamStopPressedAt):0.00} 秒（終わりの画 {(double.IsNaN(_streamEndAt) ? double.NaN : stopAt - _streamEndAt):0.00} 秒・閉じるまで {(now - stopAt) * 1000.0:0} ms）・壁の時計 {DateTime.Now:HH:mm:ss.fff}"));
        // Cleanup runs only after the stop has finished, and the ended banner follows with the
        // local wall time.
        await StreamCleanupAsync("止めた");
        StreamTop(Str.Stream_Ended(DateTime.Now.ToString("HH:mm:ss", culture)), "#2E7D32", 30);
    }

    /// <summary>段の組を替えて着せ直す。軽さで前もって作った資産が要る時は、無ければ替えない</summary>
    private async Task<(bool, string)> ApplyGarmentStepsAsync(IReadOnlyDictionary<string, string> steps)
    {
        // A scene, its JSON, a player and a pattern are all needed. Without them nothing changes
        // and a reason is returned.
        if (_openSceneId is not { } sceneId || _openSceneJson is not { } sceneJson || _player is not { } player ||
            _scene.Pattern is not { } pattern)
            return (false, "場面が開いていない");
        await GarmentSteps.EnsureLoadedAsync(Log);
        // Blank garment ids are dropped so that resolving, the tag and the asset check all use the
        // same list.
        var garments = _garments.Where(g => !string.IsNullOrWhiteSpace(g)).ToList();
        var problems = new List<string>();
        GarmentSteps.Resolve(garments, steps, problems);
        // Any resolve problem aborts before the stored steps change.
        if (problems.Count > 0)
            return (false, string.Join("・", problems) + "。替えない");
        var tag = GarmentSteps.Tag(garments, steps);
        // The asset check runs only in light mode without prebake, with assets enabled and a known
        // body key. Otherwise dressing proceeds directly.
        if (LightMode && !LightPrebake && GarmentAssets.Enabled && _lastBodyKey is { } bodyKey)
        {
            using (OpSpans.Measure("段の組の資産があるか"))
            {
                var (key, _) = await GarmentAssets.KeyAsync(pattern.BodyId, bodyKey, garments, LightLevel,
                    g => OverridesFor(g, garments, steps));
                if (!await GarmentAssets.ExistsAsync(pattern.BodyId, garments, LightLevel, key, tag))
                    return (false, $"前もって作っていない段の組（{GarmentAssets.SetName(garments, LightLevel, tag)}・鍵 {key}）。替えない");
            }
        }
        // The new steps are stored before dressing and restored if dressing fails. A failed switch
        // reports the status label text.
        var previousSteps = _garmentSteps;
        _garmentSteps = steps;
        var ok = await DressPrimaryAsync(sceneId, sceneJson, player, null);
        _player = player;
        if (!ok)
            _garmentSteps = previousSteps;
        return (ok, ok ? GarmentSteps.Describe(garments, steps) : StatusLabel.Text);
    }

    /// <summary>仕立てに品を付ける（帽子は前の帽子と替え、その山の形を引き継ぐ）。付いていれば品の窓を出すだけ</summary>
    private async Task AddTailorItemAsync(string id)
    {
        var tailor = _tailor;
        if (tailor == null) return;
        var items = TailorItems(tailor);
        // An item already in the list is not added again, but its panel is still shown.
        if (items.FindIndex(n => AppearanceItem.IdOf(n) == id) < 0)
        {
            JsonNode? item = JsonValue.Create(id);
            if (MemoryExtensions.Contains(HatIds, id))
            {
                // Only one hat is kept: the old one is removed. Its crown parts are deep-cloned
                // because a JsonNode that already has a parent cannot be attached to a second
                // tree.
                var hatIndex = items.FindIndex(n => MemoryExtensions.Contains(HatIds, AppearanceItem.IdOf(n)));
                if (hatIndex >= 0)
                {
                    var style = (items[hatIndex] as JsonObject)?["style"] as JsonObject;
                    items.RemoveAt(hatIndex);
                    if (style?["parts"]?["crown"] is JsonObject crown)
                    {
                        item = HatRef(id, new JsonObject
                        {
                            ["parts"] = new JsonObject
                            {
                                ["crown"] = crown.DeepClone()
                            }
                        });
                    }
                }
            }
            // Without a copied crown, the item is a bare id string.
            items.Add(item);
            await TailorSetItemsAsync(tailor, items, id + " を付けた");
        }
        await ShowItemPanelForAsync(id);
    }

    /// <summary>服の生地の素材か柄を替える。柄を指さず画像の柄なら画像はそのまま</summary>
    private async Task SetTailorFabricAsync(string garment, string? pattern, string? material)
    {
        var tailor = _tailor;
        if (tailor == null) return;
        var current = FabricOfLook(tailor.Look, garment);
        // An image fabric with no pattern given keeps its image, so pattern null and material
        // "silk" gives the same image in silk. Any other case builds a fresh choice that falls
        // back to cotton and solid.
        var choice = pattern == null && current != null && current.IsImage
            ? current with { Material = material ?? current.Material }
            : new FabricChoice(material ?? current?.Material ?? "cotton", pattern ?? current?.Pattern ?? "solid", null);
        await ApplyTailorFabricAsync(garment, choice,
            material != null
                ? Str.Tailor_GarmentMaterial(GarmentName(garment))
                : Str.Tailor_GarmentPattern(GarmentName(garment)));
    }

    /// <summary>服の柄を画像にする。名が無ければ画像を選んで取り込む</summary>
    private async Task SetTailorPatternImageAsync(string garment, string? name)
    {
        var tailor = _tailor;
        if (tailor == null) return;
        // A null name opens the picker. Cancelling returns with no change.
        if (name == null)
        {
            var picked = await UserPatternPicker.PickAndImportAsync(this, s => SetStatus(s, false), "仕立て・" + garment);
            if (picked == null) return;
            LastTailorImportForCheck = picked;
            name = picked.Import.Name;
        }
        var current = FabricOfLook(tailor.Look, garment);
        // An existing image fabric keeps its other fields. Otherwise a new image fabric keeps the
        // current material or uses cotton.
        var choice = current != null && current.IsImage
            ? current with { Image = name }
            : new FabricChoice(current?.Material ?? "cotton", "image", name, false);
        await ApplyTailorFabricAsync(garment, choice, Str.Tailor_GarmentPattern(GarmentName(garment)));
        RefillPatternRows();
    }
}
