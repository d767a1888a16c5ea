/*
 * Drives the studio's import, sample and template flows through simulated button presses, then
 * logs a pass or fail line for each step with timings and screenshots. Each step resets the shared
 * DemoPage.StudioStarted completion source before it acts. It then waits for that source, or for
 * polled page state, under a timeout, and judges the results against counters snapshotted
 * beforehand: file-picker count, lock-notice count and the set of scenes. IbGoHomeAsync returns to
 * the studio between steps, so each step starts from the home page with no sheet or lock notice
 * open.
 */
using System.Diagnostics;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using NorroRia.Ui;
using NorroRia.Billing;
using NorroRia.Localization;
using NorroRia.Storage;
using NorroRia.Studio;
using Microsoft.Maui.Controls;
using Path  = System.IO.Path;
using File  = System.IO.File;
using Directory = System.IO.Directory;
using IButtonController = Microsoft.Maui.Controls.IButtonController;

namespace NorroRia.Pages
{
    public partial class HomePage
    {
        /// <summary>
        /// Opens the bundled narrated sample and passes only if the start signal arrived, the demo
        /// page shows that scene with its controls visible, and the recording panel is not open.
        /// </summary>
        private async Task<bool> IbOpenSampleAsync(string what, string shot)
        {
            // The completion source is installed before navigation, so a start signal raised
            // during GoAsync is not missed.
            var tcs = new TaskCompletionSource<string>();
            DemoPage.StudioStarted = tcs;
            var sw = Stopwatch.StartNew();
            await GoAsync("talk:sample:demo_narrated");
            // Waits up to 600000 ms (ten minutes) for the start signal, and whichever task
            // finishes first decides ended.
            var done = await Task.WhenAny(tcs.Task, Task.Delay(600000));
            bool ended = done == tcs.Task;
            // A 1.5 s settle runs before the page's flags are read, whether or not the signal
            // came.
            await Task.Delay(1500);
            DemoPage demo = DemoPage.Instance;
            bool ok = ended && IbAtDemo
                && demo?.OpenSceneIdForCheck == "demo_narrated"
                && demo.SceneChromeForCheck
                && !demo.RecordPanelOpenForCheck;
            IbJudge(ok, $"{what}：作品 {demo?.OpenSceneIdForCheck ?? "—"}（demo_narrated のはず）・録音の区画 {(demo?.RecordPanelOpenForCheck == true ? "出たまま" : "出ていない")}・← と操作 {(demo?.SceneChromeForCheck == true ? "見える" : "見えない")}・{sw.Elapsed.TotalSeconds:0.0} 秒");
            await IbLook(shot);
            return ok;
        }

        /// <summary>
        /// Returns to the studio by closing layers from the top down: first the lock notice, then
        /// the bottom sheet, and only then a back press on the demo page. Each close is followed by
        /// a half-second pause.
        /// </summary>
        private async Task IbGoHomeAsync()
        {
            var lockPopup = TierLock.Open;
            if (lockPopup != null)
            {
                await PopupClose.SafeAsync(lockPopup);
                await Task.Delay(500);
            }
            if (BottomSheet.IsOpen)
            {
                await BottomSheet.CloseAsync();
                await Task.Delay(500);
            }
            // The back press only runs when not already home; if home is still not reached after
            // 10 s, a failure is logged but the method still returns normally.
            if (!IbAtHome)
            {
                DemoPage.Instance?.SendBackButtonPressed();
                await WaitUntil(() => IbAtHome, 10000);
            }
            if (!IbAtHome)
                IbJudge(false, "スタジオへ戻れない（頁 " + ShellWhere() + "）");
            await Task.Delay(1500);
        }

        /// <summary>
        /// Opens the import sheet and presses the row with the given automation id. It returns true
        /// as soon as the row is clicked, without waiting for anything the click starts.
        /// </summary>
        private async Task<bool> IbPressImportRowAsync(string aid, string what)
        {
            ((IButtonController)ImportButton).SendClicked();
            Button row = null;
            if (await SheetShownAsync(6000))
                row = SheetBtn(aid);
            // A missing sheet and a missing row fail the same way, and an open sheet is closed so
            // the next step does not start on top of it.
            if (row == null)
            {
                IbJudge(false, what + "：取り込むの板に " + aid + " が無い");
                if (BottomSheet.IsOpen)
                    await BottomSheet.CloseAsync();
                return false;
            }
            ((IButtonController)row).SendClicked();
            return true;
        }

        /// <summary>
        /// Does nothing when no lock notice is open. Otherwise it collects the visible text, checks
        /// it, and closes the notice through its own close button.
        /// </summary>
        private async Task IbReadAndCloseLockAsync(string what)
        {
            var lockPopup = TierLock.Open;
            if (lockPopup == null)
                return;
            var content = lockPopup.Content;
            IReadOnlyList<Microsoft.Maui.IVisualTreeElement> all =
                content?.GetVisualTreeDescendants() ?? Array.Empty<Microsoft.Maui.IVisualTreeElement>();
            // Keeps only the non-empty Text values of labels and buttons in the notice's visual
            // tree. Other views and null texts drop out through the switch and OfType<string>.
            var texts = all.OfType<View>()
                .Select(v => v switch
                {
                    Label label => label.Text,
                    Button button => button.Text,
                    _ => null
                })
                .OfType<string>()
                .Where(t => t.Length > 0)
                .ToList();
            // Adds any clipped-text findings for the notice body to the shared _ibClip total.
            if (lockPopup.Content is View body)
                _ibClip += ChromeCheck.LogClipped(body, what, "[ImportBack]", null);
            // Passes when at least one text exists and, in English mode, none of the texts contain
            // Japanese; in Japanese mode any non-empty text passes. Newlines become ⏎ so the log
            // entry stays on one line.
            IbJudge(texts.Count > 0 && (!Str.IsEnglish || !texts.Any(HasJapanese)),
                what + "：案内の字「" + string.Join("｜", texts).Replace('\n', '⏎') + "」");
            var close = all.OfType<Button>().FirstOrDefault(b => b.AutomationId == "tier_lock_close");
            if (close != null)
                ((IButtonController)close).SendClicked();
            else
                IbJudge(false, what + "：案内に「閉じる」が無い");
            // Waits up to 5 s for the notice to go, and a notice that is still open afterwards is
            // logged as a separate failure.
            await WaitUntil(() => TierLock.Open == null, 5000);
            if (TierLock.Open != null)
                IbJudge(false, what + "：案内が閉じない");
        }

        /// <summary>
        /// Free-plan sequence: check the locked rows, open the sample, run the locked script-list
        /// check only if the sample opened, then repeat the row check and the sample open after
        /// returning home.
        /// </summary>
        private async Task IbFreeAsync()
        {
            await IbCheckImportLocksAsync("起動の後すぐ", "1");
            if (await IbOpenSampleAsync("無償で見本を開く", "open1"))
                await IbPickListAsync(true);
            await IbGoHomeAsync();
            await IbCheckImportLocksAsync("作品を開いて戻った後", "2");
            await IbOpenSampleAsync("案内を閉じた後に見本を開く", "open2");
            await IbGoHomeAsync();
        }

        /// <summary>
        /// On the already open demo page, presses the "make from script and slides" entry in the
        /// scene picker. With locked it expects exactly one PresCreate lock notice on this page and
        /// no file picker; without it, expects no notice and one picker. Either way the page, the
        /// open scene and the scene set must be unchanged afterwards.
        /// </summary>
        private async Task IbPickListAsync(bool locked)
        {
            string what = "F20 " + (locked ? "無償" : "クリエイター");
            DemoPage d = DemoPage.Instance;
            // Snapshots the open scene before anything changes, so the scene can be compared after
            // the press.
            string scene0 = d.OpenSceneIdForCheck;
            d.ShowTabForCheck("scene");
            await Task.Delay(500);
            ((IButtonController)d.ScenePickButtonForCheck).SendClicked();
            await WaitUntil(() => d.ScenePopupForCheck != null, 10000);
            await Task.Delay(1500);
            var b = d.ScenePickScriptButtonForCheck;
            if (b == null)
            {
                IbJudge(false, what + "：「作品を選ぶ…」の一覧に「台本とスライドから作る」が無い");
                return;
            }
            // The button text must carry the lock mark exactly when the plan is locked.
            IbJudge(TierLock.IsMarked(b.Text) == locked, $"{what}：ボタンの字「{b.Text}」（錠の印が{(locked ? "ある" : "無い")} はず）");
            await IbLook("F20_" + (locked ? "free" : "creator") + "_list");
            // Counter snapshots taken just before the click. The checks below compare deltas, so
            // earlier notices or pickers do not count.
            int shown0 = TierLock.ShownCount;
            int pick0 = _ibPicker.Count;
            var scenes0 = IbScenes();
            ((IButtonController)b).SendClicked();
            // Waits up to 10 s for whichever outcome appears first: a lock notice or a new picker
            // call.
            await WaitUntil(() => TierLock.Open != null || _ibPicker.Count > pick0, 10000);
            await Task.Delay(1500);
            int shown = TierLock.ShownCount - shown0;
            int picks = _ibPicker.Count - pick0;
            bool pressedOk = locked
                ? shown == 1 && TierLock.LastShown == Feature.PresCreate && TierLock.OpenOn == d && picks == 0
                : shown == 0 && picks == 1;
            IbJudge(pressedOk, $"{what}：押した後の案内 {shown} 回（{(locked ? 1 : 0)} のはず）・ファイルの窓 {picks} 回（{(locked ? 0 : 1)} のはず）");
            if (locked)
            {
                await IbLook("F20_free_lock");
                await IbReadAndCloseLockAsync(what);
            }
            await Task.Delay(2000);
            bool afterOk = IbAtDemo && d.OpenSceneIdForCheck == scene0 && d.ScenePopupForCheck == null
                && d.SceneChromeForCheck && IbScenes().SetEquals(scenes0);
            IbJudge(afterOk, $"{what}：その後の頁 {ShellWhere()}（作品の頁のはず）・作品 {d.OpenSceneIdForCheck ?? "—"}（{scene0} のまま のはず）・作品の数 {scenes0.Count}→{IbScenes().Count}");
            await IbLook("F20_" + (locked ? "free" : "creator") + "_after");
        }

        /// <summary>
        /// Creator-plan sequence. It covers the import rows with nothing picked, the unlocked
        /// script list, and three ways to leave the recording panel: its back button after import,
        /// the same after making from a template, and the device back press. Scenes made from
        /// templates are appended to made.
        /// </summary>
        private async Task IbCreatorAsync(string rec, List<string> made)
        {
            await IbPickNothingAsync("起動の後すぐ", "1");
            if (await IbOpenSampleAsync("クリエイターで見本を開く", "open1"))
                await IbPickListAsync(false);
            await IbGoHomeAsync();
            await IbPickNothingAsync("作品を開いて戻った後", "2");
            if (await IbOpenRecordAsync(rec, "F23 取り込む → 録音"))
                await IbRecordBackAsync("F23 取り込む → 録音", "F23_import");
            await IbGoHomeAsync();
            if (await IbMakeFromTemplateAsync(made))
                await IbRecordBackAsync("F23 テンプレートから作った後", "F23_template");
            await IbGoHomeAsync();
            // With the recording panel still open, a device back press must reach the studio and
            // leave the panel closed.
            if (await IbOpenRecordAsync(rec, "F23 区画のまま端末の戻る"))
            {
                DemoPage.Instance.SendBackButtonPressed();
                await WaitUntil(() => IbAtHome, 10000);
                IbJudge(IbAtHome && !DemoPage.Instance.RecordPanelOpenForCheck,
                    "F23 区画のまま端末の戻る：頁 " + ShellWhere() + "（スタジオのはず）・区画 " + (DemoPage.Instance.RecordPanelOpenForCheck ? "出たまま" : "閉じた"));
                await Task.Delay(1500);
            }
            await IbGoHomeAsync();
            await IbOpenSampleAsync("F23 区画のまま出た後に別の作品を開く", "F23_next_scene");
            // The scene opened next may still show the recording panel; if so, its back button is
            // pressed so the final return home starts from a plain scene page.
            var demo = DemoPage.Instance;
            if (demo != null && demo.RecordPanelOpenForCheck)
            {
                ((IButtonController)demo.RecordBackButtonForCheck).SendClicked();
                await Task.Delay(1500);
            }
            await IbGoHomeAsync();
        }

        /// <summary>
        /// For the script and song import rows, expects the file picker to open once and end
        /// without a pick. Afterwards the app must be back at the studio with no lock notice and no
        /// new scene.
        /// </summary>
        private async Task IbPickNothingAsync(string when, string shot)
        {
            foreach (var aid in new[] { "import_script", "import_song" })
            {
                string what = "F22 " + when + "・" + aid;
                int pick0 = _ibPicker.Count;
                int shown0 = TierLock.ShownCount;
                var scenes0 = IbScenes();
                // A fresh completion source per row, because one source can complete only once.
                var tcs = new TaskCompletionSource<string>();
                DemoPage.StudioStarted = tcs;
                var sw = Stopwatch.StartNew();
                // A row that cannot be pressed has already been logged by IbPressImportRowAsync,
                // so the loop moves on to the next id.
                if (!await IbPressImportRowAsync(aid, what))
                    continue;
                // Waits up to 120000 ms (two minutes) for the start signal; on timeout it logs a
                // failure, goes home and skips the remaining checks for this row.
                if (await Task.WhenAny(tcs.Task, Task.Delay(120000)) != tcs.Task)
                {
                    IbJudge(false, what + "：2 分で終わらない（頁 " + ShellWhere() + "）");
                    await IbGoHomeAsync();
                    continue;
                }
                // picked is the time until the start signal, and back is the further time until
                // home shows. For example, 3.2 s then 4.0 s on the stopwatch gives picked 3.2 and
                // back 0.8.
                double picked = sw.Elapsed.TotalSeconds;
                await WaitUntil(() => IbAtHome, 10000);
                double back = sw.Elapsed.TotalSeconds - picked;
                await Task.Delay(2500);
                IbJudge(IbAtHome && _ibPicker.Count == pick0 + 1 && TierLock.ShownCount == shown0 && IbScenes().SetEquals(scenes0),
                    $"{what}：頁 {ShellWhere()}（スタジオのはず）・ファイルの窓 {_ibPicker.Count - pick0} 回（1 のはず）・選ばずに終わるまで {picked:0.0} 秒・そこからスタジオまで {back:0.0} 秒・{tcs.Task.Result}");
                await IbLook($"F22_{shot}_{aid}_after");
                await IbGoHomeAsync();
            }
        }

        /// <summary>
        /// Chooses Record from the import sheet, then the record target named by rec. It passes
        /// when the start signal arrives within two minutes, the demo page shows the recording
        /// panel, and the picker count rose by exactly one.
        /// </summary>
        private async Task<bool> IbOpenRecordAsync(string rec, string what)
        {
            int pick0 = _ibPicker.Count;
            var tcs = new TaskCompletionSource<string>();
            DemoPage.StudioStarted = tcs;
            if (!await IbPressImportRowAsync("import_record", what))
                return false;
            // The target list replaces the import rows in the sheet, so the wait requires the
            // target button and an open sheet together; the lookup below repeats after 800 ms.
            await WaitUntil(() => SheetBtn("record_target_" + rec) != null && BottomSheet.IsOpen, 10000);
            await Task.Delay(800);
            var target = SheetBtn("record_target_" + rec);
            if (target == null)
            {
                IbJudge(false, what + "：入れる先の一覧に " + rec + " が無い");
                return false;
            }
            ((IButtonController)target).SendClicked();
            if (await Task.WhenAny(tcs.Task, Task.Delay(120000)) != tcs.Task)
            {
                IbJudge(false, what + "：2 分で終わらない");
                return false;
            }
            await Task.Delay(1000);
            bool ok = IbAtDemo && DemoPage.Instance.RecordPanelOpenForCheck && _ibPicker.Count == pick0 + 1;
            IbJudge(ok, $"{what}：録音の区画 {((DemoPage.Instance?.RecordPanelOpenForCheck ?? false) ? "出た" : "出ない")}・頁 {ShellWhere()}・ファイルの窓 {_ibPicker.Count - pick0} 回（1 のはず）・{tcs.Task.Result}");
            return ok;
        }

        /// <summary>
        /// Opens the template list, creates a scene from the first template, and records the new
        /// scene's id in made.
        /// </summary>
        private async Task<bool> IbMakeFromTemplateAsync(List<string> made)
        {
            const string what = "F23 テンプレートから作った後";
            var scenes0 = IbScenes();
            var tcs = new TaskCompletionSource<string>();
            DemoPage.StudioStarted = tcs;
            await GoAsync("talk:template");
            if (await Task.WhenAny(tcs.Task, Task.Delay(120000)) != tcs.Task)
            {
                IbJudge(false, what + "：2 分待っても一覧が出ない");
                return false;
            }
            await Task.Delay(1000);
            DemoPage d = DemoPage.Instance;
            var first = d.FirstTemplateButtonForCheck;
            if (first == null)
            {
                IbJudge(false, what + "：一覧にボタンが無い");
                return false;
            }
            ((IButtonController)first).SendClicked();
            await WaitUntil(() => d.TemplateFormOpenForCheck, 5000);
            await Task.Delay(800);
            ((IButtonController)d.TemplateCreateButtonForCheck).SendClicked();
            await WaitUntil(() => d.RecordPanelOpenForCheck, 15000);
            await Task.Delay(800);
            // New scenes are found as the set difference from the snapshot; the check passes only
            // if exactly one appeared and it matches the page's reported template scene.
            var added = IbScenes().Except(scenes0).ToList();
            made.AddRange(added.Where(id => id == d.TemplateMadeSceneForCheck));
            bool ok = d.RecordPanelOpenForCheck && added.Count == 1 && added[0] == d.TemplateMadeSceneForCheck;
            IbJudge(ok, $"{what}：作品 {string.Join("・", added)}・録音の区画 {(d.RecordPanelOpenForCheck ? "出た" : "出ない")}");
            // Returns the recording panel state alone, so the caller runs the panel back check
            // even when the scene-count check failed.
            return d.RecordPanelOpenForCheck;
        }

        /// <summary>
        /// Presses the recording panel's back button and times the trip to the studio. If home
        /// never shows, ms is close to the 8000 ms wait limit.
        /// </summary>
        private async Task IbRecordBackAsync(string what, string shot)
        {
            DemoPage d = DemoPage.Instance;
            await IbLook(shot + "_panel");
            var sw = Stopwatch.StartNew();
            ((IButtonController)d.RecordBackButtonForCheck).SendClicked();
            await WaitUntil(() => IbAtHome, 8000);
            long ms = sw.ElapsedMilliseconds;
            await Task.Delay(2000);
            bool ok = IbAtHome && !d.RecordPanelOpenForCheck;
            IbJudge(ok, $"{what} →「{d.RecordBackButtonForCheck.Text}」：頁 {ShellWhere()}（スタジオのはず）・区画 {(d.RecordPanelOpenForCheck ? "出たまま" : "閉じた")}・{ms} ms");
            await IbLook(shot + "_after");
        }

        /// <summary>
        /// Counts and logs a failure. ImpOk routes failed checks here, so the NG total is kept in
        /// this one place.
        /// </summary>
        private static void ImpNg(string m)
        {
            _impNg++;
            Log("[ImportCheck] NG " + m);
        }

        private static void ImpOk(bool ok, string m)
        {
            if (ok)
            {
                _impOk++;
                Log("[ImportCheck] OK " + m);
                return;
            }
            ImpNg(m);
        }

        private string ImportShotDir => Path.Combine(StudioShotDir, "import");

        /// <summary>
        /// Any exception from the core check is logged as one more NG. This means the summary of
        /// OK, NG and clipped-text counts is always written.
        /// </summary>
        private async Task StudioImportCheckAsync()
        {
            try
            {
                await ImportCheckAsync();
            }
            catch (Exception ex)
            {
                ImpNg($"例外で止まった：{ex}");
            }
            Log($"[ImportCheck] まとめ：OK {_impOk}・NG {_impNg}・字の欠け {_impClip}");
            Log("[ImportCheck] ===== 終わり =====");
        }

        /// <summary>
        /// Polls every 150 ms for an open sheet with a body, then waits another 700 ms before
        /// reporting true. With the default 6000 ms, that makes about 40 polls before it gives up.
        /// </summary>
        private static async Task<bool> SheetShownAsync(int ms = 6000)
        {
            var w = Stopwatch.StartNew();
            while (w.ElapsedMilliseconds < ms)
            {
                if (BottomSheet.IsOpen && BottomSheet.CurrentBody != null)
                {
                    await Task.Delay(700);
                    return true;
                }
                await Task.Delay(150);
            }
            return false;
        }

        /// <summary>
        /// Returns the first collected sheet button with a matching automation id, or null when
        /// there is none.
        /// </summary>
        private Button SheetBtn(string aid) =>
            _sheetButtons.FirstOrDefault(b => b.AutomationId == aid);

        private async Task<bool> PressAsync(string aid)
        {
            var b = SheetBtn(aid);
            if (b == null)
            {
                // The failure line lists every automation id present, so a renamed row shows up in
                // the log.
                ImpNg($"板にボタン {aid} が無い（{string.Join("／", _sheetButtons.Select(x => x.AutomationId))}）");
                return false;
            }
            ((IButtonController)b).SendClicked();
            await Task.Delay(400);
            return true;
        }

        /// <summary>
        /// Counts clipped text in the current sheet body, if there is one, then saves a screenshot
        /// of the whole page.
        /// </summary>
        private async Task LookAndShot(string name, string where)
        {
            var body = BottomSheet.CurrentBody;
            if (body != null)
                _impClip += ChromeCheck.LogClipped(body, where, "[ImportCheck]", null);
            await SaveShot(Content, ImportShotDir, name);
            // An optional pause is taken from ATOI_IMPORT_LOOK_MS; values that do not parse as an
            // integer, or are zero or less, give no pause.
            if (int.TryParse(Environment.GetEnvironmentVariable("ATOI_IMPORT_LOOK_MS"), out var lookMs) && lookMs > 0)
                await Task.Delay(lookMs);
        }

        /// <summary>
        /// Makes a fresh copy of a bundled scene under the folder for id, marks its scene.json with
        /// check_only = true, applies the optional edit last, and returns id.
        /// </summary>
        private static async Task<string> MakeCheckCopyAsync(string bundledId, string id, Action<JsonObject> edit = null)
        {
            string src = await DemoPage.EnsureBundledSceneDirAsync(bundledId);
            string dst = SceneArchive.SceneDir(id);
            // An existing folder is deleted first, so files from an earlier copy cannot survive
            // into this one.
            if (Directory.Exists(dst))
                Directory.Delete(dst, true);
            SceneArchive.CopySceneFolder(src, dst);
            string jsonPath = Path.Combine(dst, "scene.json");
            JsonObject scene = SceneBorrow.Parse(await File.ReadAllTextAsync(jsonPath));
            scene["check_only"] = true;
            edit?.Invoke(scene);
            await File.WriteAllTextAsync(jsonPath, scene.ToJsonString(new JsonSerializerOptions
            {
                WriteIndented = true,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            }) + "\n");
            return id;
        }

        /// <summary>
        /// Renders a node as compact JSON, and a null node as the text null.
        /// </summary>
        private static string J(JsonNode n) => n?.ToJsonString() ?? "null";

        /// <summary>
        /// Polls every 500 ms, up to timeoutMs (600000 ms, ten minutes, by default), for the start
        /// source the caller installed to complete. It then checks that the expected scene is open
        /// and returns home.
        /// </summary>
        private async Task<bool> OpenedAndBackAsync(string sceneId, string what, int timeoutMs = 600000)
        {
            var w = Stopwatch.StartNew();
            while (w.ElapsedMilliseconds < timeoutMs)
            {
                await Task.Delay(500);
                // If the scene id does not yet match once the signal has fired, one extra 1.5 s
                // wait is allowed before the loop ends.
                if (DemoPage.StudioStarted?.Task.IsCompleted ?? false)
                {
                    if (DemoPage.Instance?.OpenSceneIdForCheck != sceneId)
                        await Task.Delay(1500);
                    break;
                }
            }
            var demo = DemoPage.Instance;
            bool ok = demo?.OpenSceneIdForCheck == sceneId;
            ImpOk(ok, $"{what}：作品の頁で開いた {demo?.OpenSceneIdForCheck ?? "—"}（{sceneId} のはず）・{w.Elapsed.TotalSeconds:0.0} 秒・{demo?.StudioStateForCheck}・{((DemoPage.StudioStarted?.Task.IsCompleted ?? false) ? DemoPage.StudioStarted.Task.Result : "—")}");
            if (demo != null)
                await SaveShot(demo.Content, ImportShotDir, "open_" + what);
            demo?.PressBackHome();
            await Task.Delay(2500);
            // A full collection, then pending finalizers, then a second collection, so objects
            // released by finalizers are reclaimed before the next step.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            return ok;
        }
    }
}
