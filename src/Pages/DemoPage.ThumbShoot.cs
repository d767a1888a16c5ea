using NorroRia.Services;
using NorroRia.Rbfx;
using NorroRia.Storage;
using CommunityToolkit.Maui;
using CommunityToolkit.Maui.Storage;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Plugin.Maui.Audio;
using QRCoder;
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

#if MACCATALYST
using UIKit;
#endif

namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
#if TESTMODE
    /// <summary>サムネ自動撮影。ATOI_THUMBS=items|wigs で撮る対象を絞る</summary>
    private async Task RunThumbShootAsync()
    {
        List<JsonNode>? sampleItems = null;
        // 撮影用の場面を同梱の場面の外見から作る（ATOI_THUMB_ACTOR があれば見本のアクターの外見で撮る）
        {
            await using var baseFile = await FileSystem.OpenAppPackageFileAsync("scenes/idol_chorus.scene.json");
            using var baseDoc = await JsonDocument.ParseAsync(baseFile,
                new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            var appearance = JsonNode.Parse(baseDoc.RootElement.GetProperty("actors")[0].GetProperty("appearance").GetRawText())!;
            var sampleId = Environment.GetEnvironmentVariable("ATOI_THUMB_ACTOR");
            if (!string.IsNullOrEmpty(sampleId))
            {
                await using var sampleFile = await FileSystem.OpenAppPackageFileAsync("actors/samples.json");
                using var sampleDoc = await JsonDocument.ParseAsync(sampleFile,
                    new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
                var actor = sampleDoc.RootElement.GetProperty("samples").EnumerateArray()
                    .FirstOrDefault(s => s.GetProperty("id").GetString() == sampleId);
                if (actor.ValueKind != JsonValueKind.Object)
                {
                    Log($"[Thumbs] NG 見本のアクター {sampleId} が無い");
                    return;
                }
                appearance = JsonNode.Parse(actor.GetProperty("appearance").GetRawText())!;
                sampleItems = (appearance["items"] as JsonArray)?.Select(n => n!.DeepClone()).ToList();
                Log($"[Thumbs] 見本のアクター {sampleId} の外見で撮る（品目 {sampleItems?.Count ?? 0}）");
            }
            var tmp = new JsonObject { ["schema"] = "atoi-scene-2", ["length_s"] = LiveSlidesFaceDeg,
                ["set"] = new JsonObject { ["id"] = "studio_white" },
                ["actors"] = new JsonArray(new JsonObject { ["id"] = "a1", ["appearance"] = appearance,
                    ["garment_motion"] = "light", ["tracks"] = new JsonObject { ["full_body"] = new JsonArray(new JsonObject { ["motion"] = "idle", ["at"] = 0.0, ["repeat"] = "until_next" }) } }) };
            var tmpPath = SceneFilePath("thumbs_base");
            Directory.CreateDirectory(Path.GetDirectoryName(tmpPath)!);
            await File.WriteAllTextAsync(tmpPath, tmp.ToJsonString());
        }

        var dir = Path.Combine(Path.GetTempPath(), "atoi_thumbs");
        if (Directory.Exists(dir)) Directory.Delete(dir, true);
        Directory.CreateDirectory(dir);
        var png = Directory.CreateDirectory(Path.Combine(dir, "png")).FullName;
        var t = double.TryParse(Environment.GetEnvironmentVariable("ATOI_THUMB_T"), System.Globalization.NumberStyles.Float,
            Inv, out var tt) ? tt : 2.0;
        Log($"[Thumbs] ===== 開始 姿勢の時刻 {t:0.00} 秒 =====");
        _uiGarmentMode = "light";
        var onlyWigs = Environment.GetEnvironmentVariable("ATOI_THUMBS") == "wigs";
        var onlyItems = Environment.GetEnvironmentVariable("ATOI_THUMBS") == "items";
        // 品目を絞る（ATOI_THUMB_ITEMS=ribbon,necktie）
        var onlyItems2 = (Environment.GetEnvironmentVariable("ATOI_THUMB_ITEMS") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        List<string> wigNames = [];
        List<string> makeupNames = [];
        // 同梱 zip の中身からカツラとメイクの名前を拾う
        {
            await using var zs = await FileSystem.OpenAppPackageFileAsync("starter/starter_assets.zip");
            using var za = new System.IO.Compression.ZipArchive(zs, System.IO.Compression.ZipArchiveMode.Read);
            foreach (var en in za.Entries)
            {
                if (en.FullName.EndsWith("_headlocal.glb", StringComparison.Ordinal) && !en.FullName.Contains('/')
                    && !en.Name.EndsWith("_bangs_headlocal.glb", StringComparison.Ordinal))
                    wigNames.Add(Path.GetFileNameWithoutExtension(en.Name));
                else if (en.FullName.StartsWith("makeup_settings/", StringComparison.Ordinal) && en.Name == "setting.json")
                    makeupNames.Add(en.FullName.Split('/')[1]);
            }
        }
        if (onlyWigs) { wigNames = _wigFiles.Select(WigStem).Distinct().ToList(); makeupNames.Clear(); }
        if (onlyItems) { wigNames.Clear(); makeupNames.Clear(); }
        Log($"[Thumbs] 同梱：カツラ {wigNames.Count}・メイク {makeupNames.Count}・体型 {BodyMeshLoader.Patterns.Count}・品目 {_catalog?.Ids.Count ?? 0}・撮影セット {_setCatalog.Ids.Count}");
        if (!await LoadSceneAsync()) { Log("[Thumbs] NG 場面を開けない：" + StatusLabel.Text); return; }

        var baseItems = _items;
        var baseWigIndex = _wigIndex;
        foreach (var w in wigNames)
        {
            var i = Array.FindIndex(_wigFiles, f => Path.GetFileNameWithoutExtension(f) == w);
            if (i < 0) { Log("[Thumbs] NG カツラ " + w + " が無い"); continue; }
            var (ok, ms, msg) = await SwitchWigAsync(i + 1);
            Log($"[Thumbs] カツラ {w}：{(ok ? "OK" : "NG")} {ms}ms {msg}");
            await ShootAsync(png, w, 256, "portrait");
        }
        await SwitchWigAsync(baseWigIndex);
        if (!onlyWigs)
        {
            foreach (var m in makeupNames)
            {
                var i = _makeups.FindIndex(x => x.Name == m);
                if (i < 0) { Log("[Thumbs] NG メイク " + m + " が無い"); continue; }
                var (ok, ms, msg) = await SwitchMakeupAsync(i + 1, true);
                Log($"[Thumbs] メイク {m}（{_makeups[i].Name}）：{(ok ? "OK" : "NG")} {ms}ms {msg}");
                await ShootAsync(png, "makeup_" + m, 256, "portrait");
            }
            foreach (var id in (_catalog?.Ids ?? Array.Empty<string>()).Where(i => onlyItems2.Length == 0 || onlyItems2.Contains(i)))
            {
                var bare = new[] { "bra_base", "panty_base", "panty" };
                if (sampleItems is null)
                {
                    _items = new JsonNode[] { JsonValue.Create(id)! };
                }
                else
                {
                    var picked = sampleItems.Where(n => bare.Contains(n!["id"]?.GetValue<string>())).Select(n => n.DeepClone()).ToList();
                    if (id == "necktie") picked.Add(JsonValue.Create("shirt_visible")!);
                    picked.Add(JsonValue.Create(id)!);
                    _items = picked.ToArray();
                }
                UpdateButtons();
                var (ok, msg) = await SwitchItemsAsync();
                Log($"[Thumbs] 品目 {id}：{(ok ? "OK" : "NG")} {msg}");
                await ShootAsync(png, "item_" + id, 256, ThumbFrame(id));
            }
            _items = baseItems;
            if (!onlyItems)
            {
                // 体型ごとに撮る
                foreach (var bp in BodyMeshLoader.Patterns)
                {
                    if (!await LoadSceneAsync(bp.BodyId)) { Log($"[Thumbs] NG 体型 {bp.BodyId} で開けない：" + StatusLabel.Text); continue; }
                    Log($"[Thumbs] 体型 {bp.BodyId}：OK");
                    await ShootAsync(png, "body_" + bp.BodyId, 256, "full_body");
                }

                // 撮影セットを通して撮る
                if (!await LoadSceneAsync()) return;
                foreach (var setId in _setCatalog.Ids.Where(i => !_setCatalog.IsUserSet(i)))
                {
                    _uiSet = setId;
                    var extra = await ApplyStageSetAsync(_player.Source);
                    Log($"[Thumbs] 撮影セット {setId}：{_scene.StageSetNote}{(extra.Count > 0 ? "／" + string.Join("／", extra) : "")}");
                    await Task.Delay(800);
                    await ShootAsync(png, "set_" + setId, 256, "full_body");
                }
                _uiSet = null;
            }
        }

        // PNG→JPEG
        long wksJpg = 0; var wksNames = new List<string>();
        foreach (var f in Directory.GetFiles(png, "*.png").OrderBy(x => x, StringComparer.Ordinal))
        {
            var nm = Path.GetFileNameWithoutExtension(f);
            var jp = Path.Combine(dir, nm + ".jpg");
            using (var img = await SixLabors.ImageSharp.Image.LoadAsync<SixLabors.ImageSharp.PixelFormats.Rgb24>(f))
                await img.SaveAsJpegAsync(jp, new SixLabors.ImageSharp.Formats.Jpeg.JpegEncoder { Quality = 82 });
            wksJpg += new FileInfo(jp).Length; wksNames.Add(nm);
        }
        await File.WriteAllTextAsync(Path.Combine(dir, "index.txt"), string.Join("\n", wksNames) + "\n");
        Log($"[Thumbs] {wksNames.Count} 枚・JPEG 合計 {wksJpg / 1024.0:0.0}KB → {dir}");
        Directory.Delete(Path.GetDirectoryName(SceneFilePath("thumbs_base"))!, true);
        Log("[Thumbs] ===== 終わり =====");
    }
#endif
}
