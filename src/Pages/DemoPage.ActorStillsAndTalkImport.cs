/*
 * Test and tooling hooks for the studio page. They report which buttons show and press picker
 * buttons from code, shoot square stills of sample actors and outfits, import a multi-speaker
 * script into a scene behind a confirm popup, and log memory. The still-shooting path shares
 * _tailor, _tailorFrame and the export fields with the page's normal tailor and export code.
 * ActorStillsAsync swaps those fields per shot and clears them when done. CaptureSquareAsync saves
 * and restores the export settings around each capture. TalkImportCheckAsync feeds
 * TalkImportAsync, which waits on ShowTalkResultAsync before writing anything.
 */
using System.IO;
using System.Linq;
using System.Text;
using SixLabors.ImageSharp;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using CommunityToolkit.Maui.Extensions;
using NorroRia.Localization;
using NorroRia.Media;
using NorroRia.Motion;
using NorroRia.Rbfx;
using NorroRia.Pattern;
using NorroRia.Storage;
using NorroRia.Ui;
using NorroRia.Utilities;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace NorroRia.Pages;

public partial class DemoPage : NorroRia.Rbfx.RbfxHostPage
{
    /// <summary>試験。仕立ての保存の釦だけが出ていて、書き出し・場面の札が隠れているか。</summary>
    internal bool SaveButtonShownForCheck => TailorSaveButton.IsVisible && !TabExportButton.IsVisible && !TabSceneButton.IsVisible;

    /// <summary>出来栄えの名の文字（試験）。</summary>
    internal string TopNameForCheck => TopSceneName.Text;

    /// <summary>試着の人を選び直す（試験）。</summary>
    internal void SetPickActorForCheck(int i)
    {
        // The index is stored without a range check, and UpdatePicks then redraws the pick rows
        // for that actor.
        _pickActor = i;
        UpdatePicks();
    }

    /// <summary>試験の節の名で書き換え札を引く。</summary>
    internal PickRow RowForCheck(string name) => name switch
    {
        "face" => _faceCards,
        "makeup" => MakeupCards,
        "wig" => WigCards,
        "haircolor" => _hairColorRow,
        "outfit" => _outfitCards,
        "items" => ItemCards,
        "body" => BodyCards,
        "actorpick" => ActorPickCards,
        var s when s.StartsWith("gcolor:", StringComparison.Ordinal) =>
            _garmentColorBox?.Children.OfType<VerticalStackLayout>().SelectMany(b => b.Children.OfType<SwatchRow>())
                .FirstOrDefault(r => r.ClassId == s["gcolor:".Length..]),
        var s when s.StartsWith("gmat:", StringComparison.Ordinal) =>
            _garmentColorBox?.Children.OfType<VerticalStackLayout>().SelectMany(b => b.Children.OfType<CardRow>())
                .FirstOrDefault(r => r.ClassId == "mat:" + s["gmat:".Length..]),
        var s when s.StartsWith("gpat:", StringComparison.Ordinal) =>
            _garmentColorBox?.Children.OfType<VerticalStackLayout>().SelectMany(b => b.Children.OfType<CardRow>())
                .FirstOrDefault(r => r.ClassId == "pat:" + s["gpat:".Length..]),
        _ => null,
    };

    /// <summary>節の名と札の id で、その釦を押す（試験）。</summary>
    internal bool PressPickForCheck(string row, string id)
    {
        // RowForCheck gives null for an unknown name, or for the g-prefixed names while
        // _garmentColorBox is null, so every later step uses ?. and the method returns false.
        var r = RowForCheck(row);
        // The row is activated before its button is looked up by id.
        r?.Activate();
        var b = r?.ButtonOf(id);
        if (b == null) return false;
        ((IButtonController)b).SendClicked();
        return true;
    }

    /// <summary>見本の人の全身・顔と、衣服の静止画を一時フォルダへ撮って置く。</summary>
    private async Task ActorStillsAsync()
    {
        // Files go to a fixed folder under the temp path; a file with the same name is
        // overwritten, and other files are left in place.
        string dir = Path.Combine(Path.GetTempPath(), "atoi_actor_stills");
        Directory.CreateDirectory(dir);
        Log($"[ActorStills] ===== 開始 → {dir} =====");

        // samples[0] seeds the tailor state, so an empty sample list throws here.
        var samples = await ActorStore.SamplesAsync();
        _tailor = new TailorState { Name = "stills", Look = (JsonObject)samples[0].Appearance.DeepClone() };
        // force: true rebuilds the tailor UI once before the loop, and the garment mode is then
        // fixed to "light" for every shot.
        await ApplyTailorUiAsync(on: true);
        _uiGarmentMode = "light";

        foreach (var s in samples)
        {
            // DeepClone keeps edits to _tailor.Look away from the sample's own Appearance.
            _tailor.Look = (JsonObject)s.Appearance.DeepClone();
            // A null frame gives the full-body shot; "head" is set later for the face shot.
            _tailorFrame = null;
            // A sample that cannot be opened is logged and skipped, and so is its face shot.
            if (!await ReopenTailorAsync($"見本 {s.Id}")) { Log($"[ActorStills] NG {s.Id} を開けない"); continue; }
            // A fixed 1.5 s pause precedes every capture in this method.
            await Task.Delay(1500);
            var jpg = await CaptureTailorThumbAsync();
            if (jpg != null)
            {
                await File.WriteAllBytesAsync(Path.Combine(dir, s.Id.Replace("sample_", "sample_") + ".jpg"), jpg);
                Log($"[ActorStills] OK {s.Id} 全身 {jpg.Length / 1024} KB");
            }
            _tailorFrame = "head";
            if (await ReopenTailorAsync($"見本 {s.Id} の顔"))
            {
                await Task.Delay(1500);
                // A sample whose Appearance lacks "face" throws here.
                string face = s.Appearance["face"]!.GetValue<string>();
                var fj = await CaptureSquareAsync(256);
                if (fj != null)
                {
                    // Face files are named by face id, so two samples sharing a face overwrite
                    // each other and the last one wins.
                    await File.WriteAllBytesAsync(Path.Combine(dir, $"face_{face}.jpg"), fj);
                    Log($"[ActorStills] OK 顔 {face}");
                }
            }
        }
        _tailorFrame = null;

        var first = samples[0];
        // Outfits are all shot on the first sample's body; a body missing from the map yields an
        // empty list and no outfit shots.
        string body = first.Appearance["body"]!.GetValue<string>();
        var byBody = await OutfitsByBodyAsync();
        foreach (string face in byBody.GetValueOrDefault(body) ?? new List<string>())
        {
            _tailor.Look = (JsonObject)first.Appearance.DeepClone();
            // The key is split into recipe ids, so "a+b" becomes garments ["a","b"].
            _tailor.Look["garments"] = new JsonArray(face.Split('+').Select(g => (JsonNode)g).ToArray());
            // Garment colours and items are removed, so the shot carries none of the first
            // sample's colours or items.
            _tailor.Look.Remove("garment_colors");
            _tailor.Look.Remove("items");
            // 下衣を含む物は全身で撮り、上半身だけの装いは上半身の枠で撮る。
            bool lower = false;
            foreach (string g in face.Split('+'))
            {
                var (rec, _) = await GarmentRecipeCatalog.LoadByRecipeIdAsync(g);
                // Once any garment has a skirt or pants module, |= keeps lower true.
                lower |= rec.Modules.Any(m => m == "skirt" || m == "pants");
            }
            _tailorFrame = lower ? null : "upper_body";
            if (!await ReopenTailorAsync($"衣服 {face}")) continue;
            await Task.Delay(1500);
            // Upper-body shots keep only the top 0.78 of the frame; full-body shots keep it all.
            var sj = await CaptureSquareAsync(256, 0d, lower ? 1d : 0.78);
            if (sj != null)
            {
                await File.WriteAllBytesAsync(Path.Combine(dir, $"outfit_{face}.jpg"), sj);
                Log($"[ActorStills] OK 衣服 {face}" + (lower ? "" : "（上半身だけ）"));
            }
        }
        _tailorFrame = null;
        // Clearing _tailor ends the still session.
        _tailor = null;
        Log("[ActorStills] ===== 終わり =====");
    }


    /// <summary>
    /// 試着の像を正方の JPEG に撮る。
    /// keepTop が 1 未満なら、上から其の割合の正方を切り出してから縮める。
    /// </summary>
    private async Task<byte[]?> CaptureSquareAsync(int size, double t = 0, double keepTop = 1)
    {
        // The four export settings are saved as a tuple, and finally restores them on success, on
        // a null return and on an exception.
        var keep = (_exportAspect, _exportWatermark, _exportQuality, _exportGreen);
        try
        {
            _exportAspect = ExportAspect.Square;
            _exportWatermark = false;
            _exportQuality = ExportQuality.Fast720;
            _exportGreen = false;
            // _clock is set to t but is not among the restored fields.
            _clock = t;
            string? path = await CaptureStillAsync();
            // With no still path the result is null, and the settings are still restored.
            if (path == null) return null;
            using var img = SixLabors.ImageSharp.Image.Load(path);
            if (keepTop < 1)
            {
                // For a 720×720 frame with keepTop 0.78, s = round(561.6) = 562, so the crop is
                // 562×562 starting at x = 79, y = 0.
                int s = (int)Math.Round(Math.Min(img.Width, img.Height) * keepTop);
                // The crop is centred horizontally and anchored to the top edge.
                var rect = new SixLabors.ImageSharp.Rectangle((img.Width - s) / 2, 0, s, s);
                img.Mutate(x => x.Crop(rect));
            }
            img.Mutate(x => x.Resize(size, size));
            using var ms = new MemoryStream();
            // The still is encoded as JPEG at quality 85 into memory, so the caller gets bytes
            // rather than a file.
            img.SaveAsJpeg(ms, new SixLabors.ImageSharp.Formats.Jpeg.JpegEncoder { Quality = 85 });
            // The still from CaptureStillAsync is deleted once its bytes are encoded.
            File.Delete(path);
            return ms.ToArray();
        }
        finally { (_exportAspect, _exportWatermark, _exportQuality, _exportGreen) = keep; }
    }



    /// <summary>取り出した物が、取り込む相手の台本かを見る（板の仕掛けや道具の台本を出して置けない為）。</summary>
    private static async Task<bool> IsTalkScriptFileAsync(string path, string name)
    {
        // Only IOException becomes false; anything else thrown propagates to the caller.
        try { return TalkScript.IsTalkScript(PresScript.LoadAnswer(await File.ReadAllTextAsync(path), name).Script); }
        catch (IOException) { return false; }
    }

    /// <summary>
    /// 台本の取り込み（何人もの芝居の台本から場面）。
    /// 結果を Popup で見せ、「作る」が押されたら場面を書いて開く。
    /// </summary>
    private async Task<bool> TalkImportAsync(string scriptPath, string scriptName, string id, bool auto)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        string json = await File.ReadAllTextAsync(scriptPath);
        // A non-null answer.Error means the script could not be read; it becomes the failure, and
        // no conversion runs.
        var answer = PresScript.LoadAnswer(json, scriptName);
        TalkScript.Result? result = null;
        string? failure = answer.Error;
        if (failure == null)
        {
            // json is reused for the bundled base scene text, parsed as JSON with comments.
            json = await TalkScript.ReadBundledBaseAsync();
            var baseScene = (JsonObject)PresScript.ReadJsonc(json);
            var (info, infoError) = await PresScript.LoadSetInfoAsync(baseScene);
            // Without set info the failure is infoError and result stays null, so the popup can
            // offer no Create button.
            if (info == null) failure = infoError;
            else result = await Task.Run(() => TalkScript.Convert((JsonObject)answer.Script!, baseScene, info));
        }
        Log($"[TalkUI] 検査 {sw.Elapsed.TotalMilliseconds:0} ms：台本「{result?.Title ?? "?"}」・取り出し {answer.How ?? "なし"}・読めない {failure ?? "なし"}・問題 {result?.Problems.Count ?? 0}・注 {result?.Notes.Count ?? 0}");
        foreach (string p in result?.Problems ?? System.Array.Empty<string>()) Log("[TalkUI] 問題: " + p);
        foreach (string note in result?.Notes ?? System.Array.Empty<string>()) Log("[TalkUI] 注: " + note);
        // Closing the popup without pressing Create returns false before any file is touched.
        if (!await ShowTalkResultAsync(answer, result, failure, auto)) return false;
        var scene = result?.Scene;
        if (scene == null) return false;
        // 出来上がった場面。同じ名の場面が在れば中身を消して置き直す。
        string dir = Path.GetDirectoryName(SceneFilePath(id))!;
        // Only top-level files in the scene folder are deleted; subfolders stay.
        if (Directory.Exists(dir)) foreach (var f in Directory.GetFiles(dir)) File.Delete(f);
        Directory.CreateDirectory(dir);
        // Automatic runs mark the scene check_only.
        if (auto) scene["check_only"] = true;
        await File.WriteAllTextAsync(SceneFilePath(id), TalkScript.SceneFileText(scene, scriptName, result!.Title));
        StampStudioGenre(id, "talk");
        Log($"[TalkUI] 場面「{id}」を置いた（{dir}）→ 開く");
        StatusLabel.Text = Str.Script_Created(id);
        // The new id becomes the current scene before UpdateButtons, and the open result becomes
        // the import result.
        _uiSceneId = id;
        UpdateButtons();
        return await OpenSceneAsync(id);
    }

    /// <summary>取り込みの結果の一枚。「作る」が押されたかを返す。</summary>
    private async Task<bool> ShowTalkResultAsync(PresScript.Answer answer, TalkScript.Result? r, string? failure, bool auto)
    {
        // Only the Create button or the automatic path sets this.
        bool create = false;
        var popup = new CommunityToolkit.Maui.Views.Popup
        {
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.End,
            Padding = 8,
        };
        var body = new VerticalStackLayout { Spacing = 4 };
        // all gathers every shown line so the full popup text can be logged.
        var all = new StringBuilder();
        void Line(string text, bool red = false, bool head = false)
        {
            all.AppendLine(text);
            body.Children.Add(new Label
            {
                Text = text,
                FontSize = 15,
                TextColor = red ? Ui.Theme.DangerText : Ui.Theme.Muted,
                FontAttributes = head ? FontAttributes.Bold : FontAttributes.None,
            });
        }
        Line(Str.Script_ResultTitle(r?.Title ?? ""), head: true);
        // ok, meaning a scene was produced, decides whether Create appears and whether the other
        // button reads Cancel or Close.
        bool ok = r?.Scene != null;
        // A failure hides problems and notes, which are only listed when reading succeeded.
        if (failure != null) Line(Str.Script_LoadFailed(failure), red: true);
        else if (r != null)
        {
            if (answer.How != null) Line(Str.Script_Extracted);
            if (ok) Line(Str.Talk_Summary(r.Actors, r.Lines));
            if (r.Problems.Count > 0)
            {
                Line(Str.Script_ProblemsHead(r.Problems.Count), red: true, head: true);
                Line(Str.Script_DetailsInJapanese);
                foreach (string p in r.Problems) Line("・" + p, red: true);
            }
            if (r.Notes.Count > 0)
            {
                Line(Str.Script_NotesHead(r.Notes.Count), head: true);
                // The details line appears once: under problems if there are any, otherwise under
                // notes.
                if (r.Problems.Count == 0) Line(Str.Script_DetailsInJapanese);
                foreach (string note in r.Notes) Line("・" + note);
            }
            else if (ok) Line(Str.Script_NoNotes);
        }
        // 作る・閉じるの釦（自動確認は AutomationId で探す）
        var row = new HorizontalStackLayout { Spacing = 8 };
        if (ok)
        {
            var create_b = new Button { Text = Str.Script_Create, FontSize = 13, Padding = new Thickness(8, 4), BackgroundColor = Ui.Theme.Accent, TextColor = Ui.Theme.OnAccent };
            create_b.AutomationId = "script_create";
            // The flag is set before the close starts, so it is already true when the awaited
            // popup task completes.
            create_b.Clicked += (_, _) => { create = true; _ = PopupClose.SafeAsync(popup); };
            row.Children.Add(create_b);
        }
        var close = new Button { Text = ok ? Str.Common_Cancel : Str.Common_Close, FontSize = 15, Padding = new Thickness(6, 4) };
        close.AutomationId = "script_close";
        close.Clicked += (_, _) => _ = PopupClose.SafeAsync(popup);
        row.Children.Add(close);
        // The star row lets the message list scroll while the auto row keeps the buttons visible.
        popup.Content = new Grid
        {
            RowDefinitions = { new(GridLength.Star), new(GridLength.Auto) },
            RowSpacing = 6,
            Children = { new ScrollView { Content = body } },
        };
        ((Grid)popup.Content).Add(row, row: 1);
        FitPopupToOpArea(popup);
        Log($"[TalkUI] 結果の Popup：作れる {ok}・字 {all.Length}\n{all.ToString().TrimEnd()}");
        // The show task is kept and awaited last, so the automatic path can act while the popup is
        // open.
        var shown = this.ShowPopupAsync(popup, new CommunityToolkit.Maui.PopupOptions
        {
            PageOverlayColor = Colors.Transparent,
            CanBeDismissedByTappingOutsideOfPopup = true,
            Shadow = null,
        });
        if (auto)
        {
            // 自動確認：Popup が出るのを待ち、少し見せてから「作る」または「閉じる」に当たる事を為る。
            for (int i = 0; i < 100 && popup.Parent == null; i++) await Task.Delay(50);
            // After waiting up to 100 × 50 ms for the popup to get a parent, the hold time comes
            // from ATOI_SCRIPT_HOLD_MS, and a non-integer value falls back to 1200 ms.
            await Task.Delay(int.TryParse(ScriptEnv("ATOI_SCRIPT_HOLD_MS", "1200"), out var ms) ? ms : 1200);
            Log($"[TalkUI] 自動確認：Popup は出ていた {popup.Parent != null}・{(ok ? "作って開く" : "閉じる")}を押す");
            if (ok) create = true;
            // The automatic path closes the popup itself; Create is chosen only when a scene
            // exists.
            await PopupClose.SafeAsync(popup);
        }
        // Returning only after the popup task completes means the choice is final.
        await shown;
        return create;
    }

    /// <summary>環境変数 ATOI_SCRIPT_FILE の台本を取り込む試験（場面の id は ATOI_SCRIPT_ID）。</summary>
    private async Task TalkImportCheckAsync()
    {
        Log("[TalkImport] ===== 何人もの芝居の台本から場面 開始 =====");
        try
        {
            // An empty ATOI_SCRIPT_FILE reaches File.Exists, fails it and is logged as missing.
            string file = ResolveInputPath(ScriptEnv("ATOI_SCRIPT_FILE", ""));
            string id = ScriptEnv("ATOI_SCRIPT_ID", "talk_script_import");
            if (!File.Exists(file)) { Log("[TalkImport] NG 台本が無い：" + file); return; }
            // 渡された台本を取り込み用の書き場へ写して使う
            string tmp = Path.Combine(ShotRoot, ".script_pick");
            if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
            Directory.CreateDirectory(tmp);
            // The copy keeps the lowercased extension, so "Play.JSON" becomes "script.json", while
            // the original file name is still passed as the script name.
            string pick = Path.Combine(tmp, "script" + Path.GetExtension(file).ToLowerInvariant());
            File.Copy(file, pick);
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Memory is read before the import so the final log shows the before and after values.
            string memBefore = ProcessMemory.Split();
            bool ok;
            try { ok = await TalkImportAsync(pick, Path.GetFileName(file), id, auto: true); }
            finally { if (Directory.Exists(tmp)) Directory.Delete(tmp, true); }
            Log($"[TalkImport] 開けた {ok}・{sw.Elapsed.TotalSeconds:0.0} 秒（合成 {_speechSynthRuns} 回）・状態「{StatusLabel.Text}」・メモリ 前 {memBefore} → 後 {ProcessMemory.Split()}");
            if (ok && ScriptEnv("ATOI_TALK_EXPORT", "0") == "1")
            {
                // ATOI_SCENE is how ExportCheckAsync is told which scene to export.
                Environment.SetEnvironmentVariable("ATOI_SCENE", id);
                await ExportCheckAsync();
            }
        }
        catch (Exception e) { Log($"[TalkImport] NG {e.GetType().Name}: {e.Message}\n{e.StackTrace}"); }
        Log("[TalkImport] ===== 終了 =====");
    }

    /// <summary>
    /// プロセスと管理ヒープと資源の置き場の量を Log へ出す。
    /// ATOI_TEMPLATE_MEM_RELEASE=1 なら ImageSharp の溜め置きを手放した後の量も出す。
    /// </summary>
    private void LogTemplateMemory(string when)
    {
        // Collecting, waiting for finalizers and collecting again also reclaims objects freed by
        // finalizers before the read.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();
        var (ws, priv) = ProcessMemory.Read();
        // Invariant culture keeps the decimal point fixed, and dividing by 1048576 turns heap
        // bytes into MB.
        Log(string.Format(System.Globalization.CultureInfo.InvariantCulture, "[TemplateMem] {0}：プロセス いま {1:0}MB・最大 {2:0}MB／管理ヒープ {3:0.0}MB／資源の置き場 {4:0.0}MB", when, ws, priv, GC.GetTotalMemory(false) / 1048576.0, _scene.ResourceCacheMb()));
        if (System.Environment.GetEnvironmentVariable("ATOI_TEMPLATE_MEM_RELEASE") == "1")
        {
            // The default allocator's pooled buffers are released, so the second reading shows
            // memory without ImageSharp's retained pool.
            SixLabors.ImageSharp.Configuration.Default.MemoryAllocator.ReleaseRetainedResources();
            GC.Collect(); GC.WaitForPendingFinalizers();
            var (wsAfter, _) = ProcessMemory.Read();
            // The {2:+0;-0} format always shows a sign, so 412 after 450 logs "-38MB".
            Log(string.Format(System.Globalization.CultureInfo.InvariantCulture, "[TemplateMem] {0}：ImageSharp の溜め置きを手放した後 {1:0}MB（{2:+0;-0}MB）", when, wsAfter, wsAfter - ws));
        }
    }
}
