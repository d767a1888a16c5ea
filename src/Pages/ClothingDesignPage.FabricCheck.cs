/*
 * Drivers of the page's fabric checks (ATOI_AUTORUN fabric-page) and the user-image steps of the
 * user-pattern check. RunFabricCheckAsync opens the fabric tab and then runs the catalogue,
 * placement, save, keep, memory and tailoring steps in order; whatever the steps saved is removed
 * in the finally block. The user-image steps make a few test pictures, apply each one as the
 * pattern of the main piece, and then apply one picture repeatedly to see that resources do not
 * pile up.
 */
using Microsoft.Maui.Devices;
using NorroRia.Localization;
using NorroRia.Pattern;
using NorroRia.Rbfx;
using NorroRia.Ui;
using RbfxMauiHost.Native;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace NorroRia.Pages;

public partial class ClothingDesignPage : RbfxHostPage, IChromePage
{
    // ---------- 布の確かめ ----------
    async Task RunFabricCheckAsync()
    {
        // Set before the try, so the finally block turns it back off whether the steps finish or
        // throw.
        SkipPromptsForCheck = true;
        var presets = new List<(string Id, string Name)>();
        var variants = new List<string>();
        // Screenshots and test images share one folder under the temp path. Only its files are
        // deleted at the start of each run, and the folder is kept afterwards, as the log in the
        // finally block reports.
        _shots = Path.Combine(Path.GetTempPath(), "atoi_fabric_page");
        Directory.CreateDirectory(_shots);
        foreach (var f in Directory.GetFiles(_shots)) File.Delete(f);
        FLog($"[FabricCheck] ===== 開始：言葉 {(Str.IsEnglish ? "en" : "ja")}・{DeviceInfo.Current.Platform} {DeviceInfo.Current.Model} {DeviceInfo.Current.VersionString} =====");
        try
        {
            // The steps run in this fixed order and share page state, so each starts where the
            // previous one left the page. An exception in any step skips the rest and is counted
            // as one failure.
            await FabOpenAsync();
            await FabCatalogAsync();
            await FabPlacementAsync();
            // FabSaveAsync fills presets and FabKeepAsync fills variants, and both lists are read
            // in the finally block for cleanup.
            await FabSaveAsync(presets);
            await FabKeepAsync(variants);
            await FabMemoryAsync();
            await FabTailorAsync();
        }
        catch (Exception e) { FNg("例外：" + e); }
        finally
        {
            // Distinct drops duplicate pairs so each preset is deleted once. A delete that throws
            // is logged and the loop moves on.
            foreach (var (id, name) in presets.Distinct())
            {
                try { await GarmentUserPresetStore.DeleteAsync(id, name); }
                catch (Exception e) { FLog("[FabricCheck] 片付けられない " + name + "：" + e.Message); }
            }
            foreach (var dir in variants.Distinct())
            {
                // Deletes each variant folder with its contents, skipping folders that are already
                // gone.
                try { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
                catch (Exception e) { FLog("[FabricCheck] 片付けられない " + dir + "：" + e.Message); }
            }
            SkipPromptsForCheck = false;
            NameForCheck = null;
            FLog("[FabricCheck] 画の置き場：" + _shots);
            FLog($"[FabricCheck] まとめ：OK {_fok}・NG {_fng}・字の欠け {_fclip}");
            FLog("[FabricCheck] ===== 終わり =====");
        }
    }

    /// <summary>準備が済むのを待ち、布のタブを開いて最初の画を撮る。</summary>
    private async Task FabOpenAsync()
    {
        // If the page never becomes ready, this logs a failure and returns normally, so
        // RunFabricCheckAsync still goes on to the later steps.
        if (!await WaitAsync(() => PreparedForCheck && !BusyForCheck, 600)) { FNg("衣装の頁の準備が済まない"); return; }
        Press(_tabButtons["fabric"]);
        // The result of this wait is ignored. After a timeout the step still continues to the
        // fixed 800 ms pause and the screenshots.
        await WaitAsync(() => _fabPatternCards is { BuiltCount: > 0 } && _fabMaterialCards is { BuiltCount: > 0 }, 30);
        await Task.Delay(800);
        await Shot(this, "01_open");
        // The later steps read 01_open_3d.png from _shots as the baseline for their first 3D
        // difference, and this is the shot named 01_open.
        Shot3D("01_open");
        int pieces = FabricPieceIds().Count;
        // Passes only with at least one fabric piece and the fabric tab current.
        if (pieces > 0 && _tab == "fabric") FOk($"布のタブを開いた：駒 {pieces}・素材のカード {_fabMaterialCards.BuiltCount}・柄のカード {_fabPatternCards.BuiltCount}");
        else FNg($"布のタブ：駒 {pieces}・今のタブ {_tab}");
    }

    /// <summary>確かめに使う画像（正方形・横長・縦長）を作る。</summary>
    private async Task<List<TestImage>> MakeTestImagesAsync()
    {
        var list = new List<TestImage>();
        foreach (var (key, w, h, what) in new[]
        {
            ("square", 512, 512, "正方形の市松"),
            ("wide", 800, 400, "横長の縞"),
            ("tall", 400, 800, "縦長の丸"),
        })
        {
            using var img = new SixLabors.ImageSharp.Image<Rgba32>(w, h);
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // Square is a checkerboard of 64 px cells: at (70, 10), 1 + 0 is odd, so off.
                    // Wide has 50 px bands: y = 120 gives 2, even, so on. Tall is a disc at the
                    // centre with radius w / 3, which is 133 for w = 400.
                    bool on = key switch
                    {
                        "square" => ((x / 64) + (y / 64)) % 2 == 0,
                        "wide" => (y / 50) % 2 == 0,
                        _ => (x - w / 2) * (x - w / 2) + (y - h / 2) * (y - h / 2) < (w / 3) * (w / 3),
                    };
                    // On pixels are red and off pixels pale cream, both fully opaque.
                    img[x, y] = on ? new Rgba32(200, 40, 60, 255) : new Rgba32(250, 240, 200, 255);
                }
            string path = Path.Combine(_shots, "upat_" + key + ".png");
            await img.SaveAsPngAsync(path);
            list.Add(new TestImage(key, path, what));
        }
        UNum($"確かめの画像 {list.Count}");
        return list;
    }

    /// <summary>画像を一つずつ主な駒の柄にして、駒の絵と 3D の画が替わるのを見る。</summary>
    private async Task UClothingAsync(List<TestImage> images)
    {
        // prev3d starts at the opening shot and moves forward after each image, so each 3D
        // difference is against the image applied just before.
        string piece = MainPiece;
        string prev3d = Path.Combine(_shots, "01_open_3d.png");
        foreach (var im in images)
        {
            // The hash and repaint count are read before the press, so the checks below measure
            // only this press.
            long h0 = FabricHashForCheck(piece);
            int g0 = _fabricRepaints;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            ImportForCheck = im.Path;
            var card = _fabPatternCards.ButtonOf(UserImageCard);
            if (card == null) { UNg("柄の行に「自分の画像」が無い"); return; }
            Press(card);
            bool repainted = await WaitFabricAsync(g0, 60);
            var (path3d, d3) = await Shot3DDiff("u_" + im.Key, prev3d);
            string? name = LastImportForCheck?.Import.Name;
            // A pass needs all four: a repaint, an import with a name, the piece's look naming
            // that image, and a changed hash.
            if (repainted && name != null && LookFor(piece).Image == name && FabricHashForCheck(piece) != h0)
                UOk($"衣装・{im.What}：駒の絵が替わった・3D の画の差 {d3:P1}・{sw.ElapsedMilliseconds} ms");
            else
                UNg($"衣装・{im.What}：描き直し {repainted}・画像 {name}・駒の画像 {LookFor(piece).Image}・差 {d3:P2}");
            UNum($"衣装 {im.Key}：{sw.ElapsedMilliseconds} ms・3D の差 {d3:P1}");
            prev3d = path3d;
        }
        ImportForCheck = null;
    }

    /// <summary>同じ画像を 10 回当て直しても、資源の置き場が伸び続けない。</summary>
    private async Task UMemoryAsync(TestImage image)
    {
        // The third out value is the cache size before the loop. The same call after the loop
        // gives the value compared with it.
        RbfxBridge.ResourceCacheReleaseUnused(out _, out _, out ulong base0);
        var sw = System.Diagnostics.Stopwatch.StartNew();
        for (int i = 0; i < 10; i++)
        {
            int g0 = _fabricRepaints;
            ImportForCheck = image.Path;
            if (_fabPatternCards.ButtonOf(UserImageCard) is not { } card) { UNg("柄の行に「自分の画像」が無い"); return; }
            Press(card);
            // The wait result is not checked; only the final cache size decides the outcome.
            await WaitFabricAsync(g0, 60);
        }
        ImportForCheck = null;
        await Task.Delay(800);
        RbfxBridge.ResourceCacheReleaseUnused(out _, out _, out ulong after);
        // Subtracting in double lets a shrinking cache give a negative growth. For example, 100 MB
        // before and 110 MB after gives 10, under the 16 MB limit.
        double growthMb = ((double)after - base0) / (1024.0 * 1024.0);
        if (growthMb < 16.0)
            UOk($"画像を 10 回当てた：資源の置き場 {base0 / 1048576.0:0.0}→{after / 1048576.0:0.0}MB・{sw.Elapsed.TotalSeconds:0.0} 秒");
        else
            UNg($"画像を 10 回当てた：置き場 {growthMb:+0.0}MB");
        // This format shows a sign either way, such as +3.2 or -1.0.
        UNum($"画像 10 回：{growthMb:+0.0;-0.0}MB・{sw.ElapsedMilliseconds} ms");
    }
}
