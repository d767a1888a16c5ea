/*
 * Checks the scene import flow from end to end and deletes everything it made afterwards. It
 * confirms that the import sheet offers the expected buttons. It then exports a copy of a narrated
 * demo scene to ZIP, adds a manifest asset that does not exist locally, imports the ZIP back and
 * inspects the result sheet. Next it borrows parts from bundled scenes (undo, set and actors,
 * content, camera, the sitting rules through Compose) and places a generated WAV into a record
 * scene. The `scenes` and `zips` lists grow as items are created, and the `finally` block deletes
 * exactly those. Results are read from `LastImport`, `LastBorrow` and `LastPartsOff` after each
 * action.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json.Nodes;
using NorroRia.Localization;
using NorroRia.Motion;
using NorroRia.Rbfx;
using NorroRia.Storage;
using NorroRia.Studio;
using NorroRia.Ui;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;

namespace NorroRia.Pages;

public partial class HomePage
{
    /// <summary>
    /// Every check reports through `ImpOk` or `ImpNg`. An early return after a sheet fails to
    /// appear still reaches the `finally` cleanup.
    /// </summary>
    async Task ImportCheckAsync()
    {
        // Old PNG shots are removed first, so the shot folder holds only this run's images.
        var shotDir = ImportShotDir;
        Directory.CreateDirectory(shotDir);
        foreach (var old in Directory.GetFiles(shotDir, "*.png")) File.Delete(old);
        DemoPage.NoArForCheck = true;
        await Task.Delay(2500);
        // The stamp makes scene ids unique per run: 14:03:07 gives "imp_talk_140307". Two runs
        // started in the same second would produce the same ids.
        var stamp = DateTime.Now.ToString("HHmmss");
        Log($"[ImportCheck] ===== 開始：言葉 {(Str.IsEnglish ? "en" : "ja")}・頁 {Width:0}×{Height:0} =====");
        // Ids and paths are added right after each item is created, so cleanup deletes only what
        // this run made.
        var scenes = new List<string>();
        var zips = new List<string>();
        try
        {
            // The import row must be visible and at least 44 units tall to pass.
            ImpOk(ImportButton.IsVisible && ImportButton.Height >= 44d,
                $"スタジオの頁に取り込むの行：見える {ImportButton.IsVisible}・高さ {ImportButton.Height:0}");
            _impClip += ChromeCheck.LogClipped(this, "スタジオ", "[ImportCheck]", null);
            // The sheet task is started but not awaited. `SheetShownAsync` waits up to 6000 ms for
            // the sheet to appear, and the task is awaited only after the sheet has been closed.
            var sheetTask = ShowImportSheetAsync();
            if (!await SheetShownAsync(6000))
            {
                ImpNg("取り込むの板が出ない");
                return;
            }
            var ids = _sheetButtons.Select(b => b.AutomationId).ToList();
            // The check passes if all seven ids are present. Extra buttons do not fail it.
            ImpOk(new[] { "import_zip_pick", "import_pres", "import_borrow", "import_script", "import_song", "import_record", "import_video" }.All(ids.Contains),
                $"取り込むの板のボタン {ids.Count}：{string.Join("／", ids)}");
            var songBtn = SheetBtn("import_song");
            // An opacity below 1 counts as greyed out. The song button must match
            // `BringSongAvailable`, while the video button must always be greyed.
            var songOn = songBtn != null && songBtn.Opacity >= 1;
            var videoBtn = SheetBtn("import_video");
            var videoGrey = videoBtn != null && videoBtn.Opacity < 1;
            ImpOk(songOn == BringSongAvailable && videoGrey,
                $"外で作った物：曲 {(songOn ? "押せる" : "灰色")}（{(BringSongAvailable ? "押せる" : "灰色")} のはず）・動画 {(videoGrey ? "灰色" : "押せる")}");
            await LookAndShot("sheet_import", "取り込むの板");
            // The sheet is closed before its task is awaited, and the short pause lets the next
            // sheet open from a settled page.
            await BottomSheet.CloseAsync();
            await sheetTask;
            await Task.Delay(600);

            // 書き出した ZIP の manifest に、手元に無い動きを 1 つ足す
            var talkId = await MakeCheckCopyAsync("demo_narrated", "imp_talk_" + stamp, null);
            scenes.Add(talkId);
            var motions = await MotionLibrary.LoadAllAsync();
            var wigs = await Task.Run(SceneAssembler.ScanWigs);
            var export = await SceneArchive.ExportAsync(talkId, motions, wigs, DateTime.Now, "check");
            zips.Add(export.ZipPath);
            // Update mode lets the manifest be replaced inside the existing archive instead of
            // rebuilding the whole ZIP.
            using (var zip = ZipFile.Open(export.ZipPath, ZipArchiveMode.Update))
            {
                var entry = zip.GetEntry("manifest.json")!;
                JsonObject manifest;
                // The read stream is disposed before `Delete`, because the entry cannot be deleted
                // while it is still open.
                using (var stream = entry.Open())
                    manifest = (JsonObject)JsonNode.Parse(stream)!;
                (manifest["assets"] as JsonArray)?.Add(new JsonObject
                {
                    ["kind"] = "motion",
                    ["id"] = "no_such_motion_check",
                    ["version"] = "x",
                });
                // The old entry is deleted before a new one with the same name is created, so the
                // archive never holds two manifest entries.
                entry.Delete();
                // The writer is disposed at the end of the block, before the archive itself, so
                // the new manifest is flushed into the ZIP.
                using var writer = new StreamWriter(zip.CreateEntry("manifest.json").Open());
                await writer.WriteAsync(manifest.ToJsonString());
            }
            Log($"[ImportCheck] 書き出した {Path.GetFileName(export.ZipPath)}：{export.Files} ファイル（manifest に無い動きを 1 つ足した）");

            // Measures the time from reopening the sheet until the import result is logged.
            var watch = Stopwatch.StartNew();
            sheetTask = ShowImportSheetAsync();
            if (!await SheetShownAsync(6000))
            {
                ImpNg("取り込むの板が出ない（2 回目）");
                return;
            }
            // Cleared so that the poll below can only see the result of this import.
            LastImport = null;
            // The button id comes from the ZIP name without its extension, so "scene_x.zip" gives
            // "import_zip_scene_x".
            if (!await PressAsync("import_zip_" + Path.GetFileNameWithoutExtension(export.ZipPath)))
            {
                await BottomSheet.CloseAsync();
                return;
            }
            // Polls every 200 ms for up to 30 s for the import result, then waits up to 20 s for
            // the result sheet.
            var wait = Stopwatch.StartNew();
            while (LastImport == null && wait.ElapsedMilliseconds < 30000L) await Task.Delay(200);
            if (LastImport == null || !await SheetShownAsync(20000))
            {
                ImpNg("読み込んだ後の板が出ない");
                return;
            }
            var imported = LastImport;
            // The imported scene joins the cleanup list before any check can return.
            if (imported?.SceneId is string importedId) scenes.Add(importedId);
            var missingMotion = imported?.Missing?.Any(m => m.Item2 == "no_such_motion_check") ?? false;
            // The original scene still exists, so the import is expected under `talkId` plus "_2",
            // as in "imp_talk_140307_2". The genre must be "talk", and the missing list must name
            // the injected motion as its second item.
            ImpOk(imported?.SceneId == talkId + "_2" && LastImportGenre == "talk" && missingMotion,
                $"ZIP を読み込んだ：{imported?.SceneId ?? "—"}（{talkId}_2 のはず）・ジャンル {LastImportGenre}・手元に無い物 " +
                $"{string.Join("・", (imported?.Missing ?? Array.Empty<(string, string)>()).Select(m => $"{m.Item1}:{m.Item2}"))}・{watch.ElapsedMilliseconds} ms");
            // Collects the text of every label on the result sheet, or an empty list if no body is
            // shown.
            var labels = BottomSheet.CurrentBody?.GetVisualTreeDescendants().OfType<Label>().Select(l => l.Text).ToList()
                ?? new List<string>();
            var missingNote = Str.Zip_NoteMissing(Str.Import_KindMotion, "no_such_motion_check");
            // Passes only if the sheet shows labels and none of them is the generic missing-motion
            // note. In English, no label may contain a character from U+3040 to U+9FFF (kana and
            // CJK ideographs); null texts are skipped.
            ImpOk(labels.Count > 0 && !labels.Contains(missingNote) &&
                (!Str.IsEnglish || labels.All(s => s == null || !s.Any(c => c >= '\u3040' && c <= '\u9fff'))),
                "読み込んだ後の板の字：" + string.Join("｜", labels));
            await LookAndShot("sheet_import_result", "読み込んだ後の板");
            // A fresh completion source is set before opening, so this opening's studio start is
            // not confused with an earlier one.
            DemoPage.StudioStarted = new TaskCompletionSource<string>();
            if (await PressAsync("import_result_open") && imported?.SceneId is string openedId)
            {
                await sheetTask;
                await OpenedAndBackAsync(openedId, "読み込んだ作品", 600000);
            }

            // 借りて元へ戻す：ファイルが借りる前とバイトで同じ
            var chorusDir = await DemoPage.EnsureBundledSceneDirAsync("idol_chorus");
            var source = SceneBorrow.Parse(await File.ReadAllTextAsync(Path.Combine(chorusDir, "scene.json")));
            var talkFile = Path.Combine(SceneArchive.SceneDir(talkId), "scene.json");
            var talkBytes = await File.ReadAllBytesAsync(talkFile);
            var talkBefore = SceneBorrow.Parse(await File.ReadAllTextAsync(talkFile));
            // In "undo" mode the borrow is reverted. The camera must be offered greyed, only Set
            // and Actors may be borrowed, and afterwards the file must match byte for byte with
            // nothing left to undo.
            if (await BorrowForCheckAsync(talkId, new[] { "set", "actors", "camera" }, "undo", "idol_chorus"))
            {
                ImpOk(LastPartsOff.TryGetValue(SceneBorrow.Part.Camera, out var cameraOff) &&
                    LastBorrow.Parts.SequenceEqual(new[] { SceneBorrow.Part.Set, SceneBorrow.Part.Actors }),
                    "曲の小節で動くカメラは灰色：" + (cameraOff ?? "灰色でない") + "・借りた " + string.Join(",", LastBorrow.Parts));
                var bytesAfter = await File.ReadAllBytesAsync(talkFile);
                var sameBytes = bytesAfter.AsSpan().SequenceEqual(talkBytes);
                ImpOk(sameBytes && !SceneBorrow.CanUndo(talkId),
                    $"借りる前に戻した：ファイルが借りる前とバイトで同じ {sameBytes}（{bytesAfter.Length}／{talkBytes.Length} バイト）");
            }

            // セット・アクターを借りる（カメラは灰色）
            var quartetDir = await DemoPage.EnsureBundledSceneDirAsync("idol_quartet");
            var quartet = SceneBorrow.Parse(await File.ReadAllTextAsync(Path.Combine(quartetDir, "scene.json")));
            // In "open" mode the borrow stays. From here `source` is the quartet scene, and the
            // comparisons below use it.
            if (await BorrowForCheckAsync(talkId, new[] { "set", "actors", "camera" }, "open", "idol_quartet"))
            {
                source = quartet;
                var after = SceneBorrow.Parse(await File.ReadAllTextAsync(talkFile));
                var actor0 = (after["actors"] as JsonArray)?[0] as JsonObject;
                var sourceActor0 = (source["actors"] as JsonArray)?[0] as JsonObject;
                var cameraGrey = LastPartsOff.TryGetValue(SceneBorrow.Part.Camera, out var cameraNote);
                var sameLook = J(actor0?["appearance"]) == J(sourceActor0?["appearance"]);
                var sameCamera = J(after["camera"]) == J(talkBefore["camera"]);
                var sameAudio = J(after["audio"]) == J(talkBefore["audio"]);
                // Set and set overrides must come from the source, while camera and audio keep
                // their values from before borrowing. The first actor must take the source's
                // appearance, and exactly one actor must remain.
                var borrowedOk = J(after["set"]) == J(source["set"]) &&
                    J(after["set_overrides"]) == J(source["set_overrides"]) &&
                    sameCamera && cameraGrey && sameLook && sameAudio &&
                    (after["actors"] as JsonArray)?.Count == 1 &&
                    LastBorrow.Parts.SequenceEqual(new[] { SceneBorrow.Part.Set, SceneBorrow.Part.Actors });
                ImpOk(borrowedOk,
                    $"セット・アクターを借りた（カメラは 3 人目を写すので灰色：{cameraNote ?? "灰色でない"}）：セット {J(after["set"])}" +
                    $"・1 人目の外見 {(sameLook ? "元と同じ" : "違う")}・カメラ {(sameCamera ? "先のまま" : "変わった")}" +
                    $"・録音とセリフ {(sameAudio ? "先のまま" : "変わった")}・人数 {(after["actors"] as JsonArray)?.Count}" +
                    $"・注 {string.Join(" / ", LastBorrow.Notes)}");
                await OpenedAndBackAsync(talkId, "セットとアクターを借りた作品", 600000);
            }

            // 中身を借りる
            source = SceneBorrow.Parse(await File.ReadAllTextAsync(Path.Combine(chorusDir, "scene.json")));
            var contentId = await MakeCheckCopyAsync("demo_narrated", "imp_content_" + stamp, null);
            scenes.Add(contentId);
            var contentFile = Path.Combine(SceneArchive.SceneDir(contentId), "scene.json");
            var contentBefore = SceneBorrow.Parse(await File.ReadAllTextAsync(contentFile));
            if (await BorrowForCheckAsync(contentId, new[] { "content" }, "open", "idol_chorus"))
            {
                var borrowed = SceneBorrow.Parse(await File.ReadAllTextAsync(contentFile));
                var acts = (borrowed["actors"] as JsonArray)?.OfType<JsonObject>().ToList() ?? new List<JsonObject>();
                var srcActs = (source["actors"] as JsonArray)?.OfType<JsonObject>().ToList() ?? new List<JsonObject>();
                var ownActor0 = (contentBefore["actors"] as JsonArray)?[0] as JsonObject;
                // Expects four actors: the first keeps its own appearance and actors 1 to 3 take
                // the source's. The `i < srcActs.Count` test stops an index error when the source
                // has fewer actors.
                var looks = acts.Count == 4 &&
                    J(acts[0]["appearance"]) == J(ownActor0?["appearance"]) &&
                    Enumerable.Range(1, 3).All(i => i < srcActs.Count && J(acts[i]["appearance"]) == J(srcActs[i]["appearance"]));
                // The song's mix file must have been copied into the scene folder, the genre must
                // become "song", and the presence of a set must not change.
                var mix = File.Exists(Path.Combine(SceneArchive.SceneDir(contentId), "idol_chorus.mix.wav"));
                var sameSet = (borrowed["set"] == null) == (contentBefore["set"] == null);
                ImpOk(looks && mix && borrowed["genre"]?.GetValue<string>() == "song" && LastBorrow.Genre == "song" &&
                    J(borrowed["song"]) == J(source["song"]) && sameSet,
                    $"中身を借りた：人数 {acts.Count}・外見 {(looks ? "先の 1 人目＋元の 2〜4 人目" : "違う")}・ジャンル {borrowed["genre"]}" +
                    $"・曲の録音 {(mix ? "ある" : "無い")}・セットは先のまま {sameSet}・写したファイル {LastBorrow.FilesCopied}" +
                    $"・注 {string.Join(" / ", LastBorrow.Notes)}");
                await OpenedAndBackAsync(contentId, "中身を借りた作品", 600000);
            }

            // カメラだけを借りる
            if (await BorrowForCheckAsync(contentId, new[] { "camera" }, "open", "idol_quartet"))
            {
                var withCamera = SceneBorrow.Parse(await File.ReadAllTextAsync(contentFile));
                var sameCamera = J(withCamera["camera"]) == J(quartet["camera"]);
                ImpOk(sameCamera && LastBorrow.Parts.SequenceEqual(new[] { SceneBorrow.Part.Camera }) && withCamera["song"] != null,
                    $"カメラを借りた：カメラ {(sameCamera ? "元と同じ" : "違う")}・曲は先のまま {withCamera["song"] != null}" +
                    $"・注 {string.Join(" / ", LastBorrow.Notes)}");
                await OpenedAndBackAsync(contentId, "カメラを借りた作品", 600000);
            }

            // 座る作品を先にすると、セットは借りられない
            var sitId = await MakeCheckCopyAsync("demo_narrated", "imp_sit_" + stamp, root =>
            {
                if ((root["actors"] as JsonArray)?[0] is JsonObject first)
                    first["place"] = new JsonObject { ["sit"] = "chair/seat" };
            });
            scenes.Add(sitId);
            var pickTask = PickPartsAndBorrowAsync(sitId, "idol_chorus", true);
            if (await SheetShownAsync(6000))
            {
                ImpOk(LastPartsOff.ContainsKey(SceneBorrow.Part.Set) && !LastPartsOff.ContainsKey(SceneBorrow.Part.Content),
                    "座る作品を先に：灰色 " + string.Join("・", LastPartsOff.Select(kv => $"{kv.Key}:{kv.Value}")));
                await LookAndShot("sheet_parts_sit", "部品の板（座る作品）");
                await BottomSheet.CloseAsync();
            }
            else
            {
                ImpNg("部品の板が出ない（座る作品）");
            }
            // Awaited only after the sheet is closed, so the pick flow has ended before the next
            // steps.
            await pickTask;

            // Cloned so the seating change does not alter `source`. Borrowing only Content from a
            // seated source must bring the Set along with it.
            var sitting = (JsonObject)source.DeepClone();
            if ((sitting["actors"] as JsonArray)?[0] is JsonObject sitter)
                sitter["place"] = new JsonObject { ["sit"] = "chair/seat" };
            var withSet = SceneBorrow.Compose(talkBefore, sitting, new[] { SceneBorrow.Part.Content });
            ImpOk(withSet.Parts.Contains(SceneBorrow.Part.Set) && J(withSet.Root["set"]) == J(sitting["set"]),
                "座る作品の中身を借りるとセットも一緒：部品 " + string.Join(",", withSet.Parts) + "・注 " + string.Join(" / ", withSet.Notes));
            // A source with no set, camera or actors yields no parts and one note for each of the
            // three requested parts.
            var nothing = SceneBorrow.Compose(talkBefore,
                new JsonObject { ["schema"] = "atoi-scene-2", ["actors"] = new JsonArray() },
                new[] { SceneBorrow.Part.Set, SceneBorrow.Part.Camera, SceneBorrow.Part.Content });
            ImpOk(nothing.Parts.Count == 0 && nothing.Notes.Count == 3,
                $"借りる物が無い元：部品 {nothing.Parts.Count}・注 {string.Join(" / ", nothing.Notes)}");

            // 録音を作品に入れる
            var recId = await MakeCheckCopyAsync("demo_record", "imp_rec_" + stamp, null);
            scenes.Add(recId);
            // Only the "demo_record" copy may accept a recording. The scene that borrowed song
            // content must refuse one.
            ImpOk(RecordableForCheck(recId) && !RecordableForCheck(contentId),
                $"録音を入れられる作品：{recId} {RecordableForCheck(recId)}・中身を借りた作品 {RecordableForCheck(contentId)}");
            var wavPath = Path.Combine(FileSystem.CacheDirectory, "import_check.wav");
            // A 3-second tone is written, and the environment variable points the record page at
            // it until it is cleared below.
            WriteToneWav(wavPath, 3d);
            Environment.SetEnvironmentVariable("ATOI_IMPORT_WAV", wavPath);
            var started = new TaskCompletionSource<string>();
            DemoPage.StudioStarted = started;
            await GoAsync("talk:record:" + recId);
            // Waits up to 120 s for the studio start. Success needs the result message, plus a
            // `narration.wav` that is byte-identical to the generated file.
            var finished = await Task.WhenAny(started.Task, Task.Delay(120000));
            var narration = Path.Combine(SceneArchive.SceneDir(recId), "narration.wav");
            ImpOk(finished == started.Task && started.Task.Result.Contains("録音を置いた") && File.Exists(narration) &&
                File.ReadAllBytes(narration).AsSpan().SequenceEqual(File.ReadAllBytes(wavPath)),
                "録音を作品に入れた：" + (finished == started.Task ? started.Task.Result : "2 分で終わらない") + "・ファイル " +
                (File.Exists(narration)
                    ? "置いた WAV と同じ " + File.ReadAllBytes(narration).AsSpan().SequenceEqual(File.ReadAllBytes(wavPath))
                    : "無い"));
            Environment.SetEnvironmentVariable("ATOI_IMPORT_WAV", null);
            // When a demo page exists, the record panel is captured and its back button is clicked
            // directly. The check then waits up to 5 s for the home page, and `PressBackHome` is
            // the fallback.
            var demo = DemoPage.Instance;
            if (demo != null)
            {
                await SaveShot(demo.Content, ImportShotDir, "open_record");
                await RecordPanelLanguageAsync(demo);
                ((IButtonController)demo.RecordBackButtonForCheck).SendClicked();
                await WaitUntil(() => ShellWhere().Contains("home", StringComparison.Ordinal), 5000);
                ImpOk(ShellWhere().Contains("home", StringComparison.Ordinal) && !demo.RecordPanelOpenForCheck,
                    "録音の区画の「戻る」：頁 " + ShellWhere() + "（ホームのはず）・区画 " + (demo.RecordPanelOpenForCheck ? "出たまま" : "閉じた"));
                if (!ShellWhere().Contains("home", StringComparison.Ordinal)) demo.PressBackHome();
            }
            await Task.Delay(2500);
        }
        finally
        {
            // Runs even after an early return. Each scene folder is deleted recursively, and a
            // failure is logged without stopping the loop.
            foreach (var id in scenes)
            {
                try
                {
                    if (Directory.Exists(SceneArchive.SceneDir(id)))
                        Directory.Delete(SceneArchive.SceneDir(id), true);
                }
                catch (Exception ex)
                {
                    Log("[ImportCheck] 消せない " + id + "：" + ex.Message);
                }
            }
            foreach (var zipPath in zips)
            {
                // ZIP deletion errors are ignored.
                try { File.Delete(zipPath); } catch { }
            }
            Log($"[ImportCheck] 片付けた：作品 {scenes.Count}（{string.Join("・", scenes)}）・ZIP {zips.Count}");
            await RefreshContinueAsync();
        }
        // Not reached if an exception leaves the `try` block, because only the `finally` code runs
        // then.
        Log("[ImportCheck] 画の置き場：" + shotDir);
    }
}
