/*
 * Renders still images for the learn list. LearnStillsAsync builds a temporary tailor state from
 * sample_a1's look, then lists LearnShot entries for outfits, colors, fabrics, items, makeup and
 * hair; each entry holds a file name, a framing and a change to the look. Each shot goes to
 * LearnStillAsync with a group name and a sample actor, one at a time in list order, and the
 * tailor state and frame are cleared at the end. CaptureLearnStillAsync overrides the export
 * settings for a single capture, returns the PNG bytes and restores the settings even on failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using NorroRia.Media;
using NorroRia.Storage;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using NorroRia.Ui;

namespace NorroRia.Pages;

public partial class DemoPage
{
    // 学ぶ一覧用の静止画を撮る：服の組・色・織り柄・小物、化粧、髪型と髪色を
    // サンプルのアクターに着せて順に撮る。
    async Task LearnStillsAsync()
    {
        // Stills go to a fixed folder under the temp path; CreateDirectory does nothing if it
        // already exists.
        var dir = Path.Combine(Path.GetTempPath(), "evsalia_learn_stills");
        Directory.CreateDirectory(dir);
        Log("[LearnStills] ===== 開始 → " + dir + " =====");
        var samples = await ActorStore.SamplesAsync();
        var run = new LearnStillsRun { Page = this, dir = dir, samples = samples };
        _tailor = new TailorState { Name = "learn-stills", Look = run.LookFor("sample_a1") };
        await ApplyTailorUiAsync(true);
        _uiGarmentMode = "light";
        var ok = 0;
        var ng = 0;
        HashSet<string>? only = Environment.GetEnvironmentVariable("EVSALIA_LEARN_STILLS") is { Length: > 0 } onlyCsv ? onlyCsv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet() : null;
        // sample_a1's body value picks the outfit sets; First throws if that sample is missing.
        var body = samples.First(s => s.Id == "sample_a1").Appearance["body"]!.GetValue<string>();
        var setsBy = await OutfitsByBodyAsync();
        // A body with no sets gives an empty list, so no outfit shots are added.
        var outfits = setsBy.GetValueOrDefault(body) ?? new List<string>();
        Log($"[LearnStills] ハナの体型 {body} の服の組 {outfits.Count}：{string.Join("・", outfits)}");
        var garmentShots = new List<LearnShot>();
        foreach (var set in outfits)
        {
            var gs = set.Split('+');
            // A set key like tshirt+skirt gives the file outfit_tshirt-skirt and the garments
            // tshirt and skirt.
            garmentShots.Add(new LearnShot("outfit_" + set.Replace('+', '-'), "full_body", l =>
            {
                l["garments"] = JsonStrings(gs);
                // frill_dress 以外は服の色を落とし、下の服があればスニーカー、無ければタイツとスニーカーを足す。
                bool hasLower = gs.Any(g => g is "skirt" or "pants" or "dress" or "frill_dress");
                if (set != "frill_dress")
                {
                    l.Remove("garment_colors");
                    l["items"] = hasLower ? JsonStrings(["sneakers"]) : JsonStrings(["tights", "sneakers"]);
                }
            }));
        }
        // 同じシャツとスカートを 4 色に染めた四図。
        foreach (var (file, c) in new[] { ("color_1", new[] { ("tshirt", "#F2F2EE"), ("skirt", "#1F2A44") }), ("color_2", new[] { ("tshirt", "#F2A0BC"), ("skirt", "#F2F2EE") }), ("color_3", new[] { ("tshirt", "#F2C14E"), ("skirt", "#3E7D5A") }), ("color_4", new[] { ("tshirt", "#9FCBF0"), ("skirt", "#C7B2EC") }) })
        {
            // Each tuple pairs a file name with part-to-color pairs for JsonColors; all four shots
            // keep the same garments and sneakers, so only the colors differ.
            garmentShots.Add(new LearnShot(file, "full_body", l =>
            {
                l["garments"] = JsonStrings(["tshirt", "skirt"]);
                l["garment_colors"] = JsonColors(c);
                l["items"] = JsonStrings(["sneakers"]);
            }));
        }
        // 色の上に織り柄を懸けた四図。
        foreach (var (file, c, f) in new[] { ("fabric_1", new[] { ("tshirt", "#F2F2EE"), ("skirt", "#1F2A44") }, new[] { ("tshirt", "cotton", "stripe_narrow"), ("skirt", "denim", "solid") }), ("fabric_2", new[] { ("tshirt", "#F2F2EE"), ("skirt", "#C8283C") }, new[] { ("tshirt", "knit", "solid"), ("skirt", "cotton", "tartan") }), ("fabric_3", new[] { ("tshirt", "#9FCBF0"), ("skirt", "#24262B") }, new[] { ("tshirt", "cotton", "gingham"), ("skirt", "leather", "solid") }), ("fabric_4", new[] { ("tshirt", "#F2F2EE"), ("skirt", "#F2A0BC") }, new[] { ("tshirt", "linen", "dot"), ("skirt", "chiffon", "floral_large") }) })
        {
            // Each part's kind and pattern become one garment_fabrics entry, such as skirt with
            // denim and solid, on top of that shot's colors.
            garmentShots.Add(new LearnShot(file, "full_body", l =>
            {
                l["garments"] = JsonStrings(["tshirt", "skirt"]);
                l["garment_colors"] = JsonColors(c);
                var books = new JsonObject();
                foreach (var (part, kind, pattern) in f)
                {
                    books[part] = JsonFabric(kind, pattern);
                }
                l["garment_fabrics"] = books;
                l["items"] = JsonStrings(["sneakers"]);
            }));
        }
        // 白いシャツと紺のスカートに小物（帽子・眼鏡・靴下・靴）を足した四図。
        var itemSets = new[] { new[] { GlassesItemId, "cap", "socks", "sneakers" }, new[] { "knit_beanie", "tights", "pumps" }, new[] { "bucket_hat", "socks", "sneakers" }, new[] { GlassesItemId, "thigh_highs", "lace_up_boots" } };
        // The file name uses y at once, while the lambda captures its, a fresh local on each pass;
        // capturing the shared loop variable would give every shot the value left after the loop.
        for (var y = 0; y < itemSets.Length; y++)
        {
            var its = itemSets[y];
            garmentShots.Add(new LearnShot($"items_{y + 1}", "full_body", l =>
            {
                l["garments"] = JsonStrings(["tshirt", "skirt"]);
                l["garment_colors"] = JsonColors(new[] { ("tshirt", "#F2F2EE"), ("skirt", "#1F2A44") });
                l["items"] = JsonStrings(its);
            }));
        }
        foreach (var shot in garmentShots)
        {
            await LearnStillAsync("wardrobe", "sample_a1", shot);
        }
        var makeups = new[] { "909c61a989934a27affabfad9be831db", "f45ad996653d4989968b5716f120ba10", "839de5253fce4ec48fe41dd93ee8b048", "dfdb7eb4910844039d2984de6bfc705c", "9b22f3c73ca747e69f8984e0531de4eb" };
        // The first makeup shot removes makeup to give a bare baseline.
        var makeupShots = new List<LearnShot> { new LearnShot("none", "head", l => l.Remove("makeup")) };
        foreach (var m in makeups)
        {
            // The file name keeps only the first six characters of the id, while the full id goes
            // into the look.
            makeupShots.Add(new LearnShot("makeup_" + m[..6], "head", l => l["makeup"] = m));
        }
        foreach (var shot in makeupShots)
        {
            await LearnStillAsync("makeup", "sample_a4", shot);
        }
        foreach (var s in new[] { "sample_a1", "sample_a2", "sample_a3", "sample_a4" })
        {
            // LearnMakeupSame is applied to each of the four samples, giving one head shot per
            // sample named after it.
            await LearnStillAsync("makeup", s, new LearnShot("same_" + s, "head", LearnMakeupSame));
        }
        // 髪型 4 形と髪色 8 色を撮る。
        var hairTargets = new[] { "wig_twin_tails_headlocal", "wig_long_wave_fringe_headlocal", "wig_chin_bob_thick_fringe_headlocal", "wig_medium_layered_seethrough_headlocal" };
        var hairShots = new List<LearnShot>();
        foreach (var h in hairTargets)
        {
            // wig_twin_tails_headlocal becomes the file wig_twin_tails: the prefix is stripped and
            // added back, and the suffix is dropped.
            hairShots.Add(new LearnShot("wig_" + h.Replace("wig_", "").Replace("_headlocal", ""), "upper_body", l => l["wig"] = h));
        }
        foreach (var id in new[] { "black", "brown", "blonde", "silver", "red", "pink", "green", "purple" })
        {
            // First throws if a listed id is not in HairSwatches; the Hsv values are copied into a
            // JSON array for hair_color.
            var hsv = HairSwatches.First(h => h.Id == id).Hsv;
            hairShots.Add(new LearnShot("color_" + id, "upper_body", l => l["hair_color"] = new JsonArray(hsv.Select(x => (JsonNode)x).ToArray())));
        }
        foreach (var shot in hairShots)
        {
            await LearnStillAsync("hair", "sample_a2", shot);
        }
        // Clearing the frame and the tailor after the last shot leaves no tailor state on the
        // page.
        _tailorFrame = null;
        _tailor = null;
        Log($"[LearnStills] ===== 終わり OK {ok}・NG {ng} =====");

        // 一枚撮って、この走りの数を写す。
        async Task LearnStillAsync(string group, string actor, LearnShot shot)
        {
            run.only = only;
            await run.ShootAsync(group, shot, actor);
            ok = run.ok;
            ng = run.ng;
        }
    }

    // 見比べの化粧：四人に同じ化粧を付ける。
    private static readonly Action<JsonObject> LearnMakeupSame = l => l["makeup"] = "909c61a989934a27affabfad9be831db";

    // 学ぶ用の静止画を正方形・透かしなし・720 で撮る。書き出しの設定は撮った後に元へ戻す。
    async Task<byte[]?> CaptureLearnStillAsync()
    {
        // The four export settings are saved as one tuple and restored in finally, so an exception
        // or a null capture still puts them back.
        var keep = (_exportAspect, _exportWatermark, _exportQuality, _exportGreen);
        try
        {
            _exportAspect = ExportAspect.Square;
            _exportWatermark = false;
            _exportQuality = ExportQuality.Fast720;
            _exportGreen = false;
            // Rewinding the clock captures the scene's first moment.
            _clock = 0;
            var png = await CaptureStillAsync();
            if (png == null)
            {
                return null;
            }
            // The capture arrives as a file path; its bytes are read and the file is deleted, so
            // the result lives only in memory.
            var bytes = await File.ReadAllBytesAsync(png);
            File.Delete(png);
            return bytes;
        }
        finally
        {
            (_exportAspect, _exportWatermark, _exportQuality, _exportGreen) = keep;
        }
    }
}
