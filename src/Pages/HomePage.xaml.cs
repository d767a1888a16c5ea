/*
 * Runs the home page's import sheet and a built-in help-tip check. Each sheet is a bottom sheet of
 * buttons whose clicks store a choice string and close the sheet; the caller then switches on that
 * string to import a zip, open a presentation, borrow, or go to a screen after a lock check. A zip
 * import copies a picked file into the archives folder and passes it to SceneArchive.ImportAsync
 * with the motion library and scanned wigs. A second sheet then shows what arrived and what is
 * missing, and can open the scene. The help check walks several screens in a fixed order, waits on
 * flags and TaskCompletionSources that DemoPage completes, and records each verdict through
 * HelpTip.
 */
using System.Diagnostics;
using System.Text.Json;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;
using Font = Microsoft.Maui.Font;
using NorroRia.Audio;
using NorroRia.Billing;
using NorroRia.Localization;
using NorroRia.Motion;
using NorroRia.Rbfx;
using NorroRia.Storage;
using NorroRia.Studio;
using NorroRia.Ui;

namespace NorroRia.Pages;

public partial class HomePage : ContentPage
{
    static int _ibNg, _ibOk, _ibClip, _impNg, _impOk, _impClip, _learnNg, _learnOk, _learnClip, _studioNg, _studioClip;
    static int _infoShown, _infoEmpty, _tplBackNg, _upOk, _upNg;
    static double _upTrialGapMs;
    static double _upMaxGapMs;
    static long _upLastBeat;
    static bool _upDone;
    static HashSet<string>? _upOnly;
    static string? _u9Asked;
    /// <summary>
    /// Cleared before each check navigation; while it is true, ShowImportSheetAsync returns without
    /// opening.
    /// </summary>
    bool _moving;
    static bool _checkStarted;
    int _cols;
    internal static Func<string, Task>? PresPromptImportForCheck;
    static int _ppOk, _ppNg;
    static bool _ppSheetShot;

    /// <summary>
    /// Steps run strictly in sequence, and each waits for its screen before checking it, so a step
    /// that never finishes is judged failed and the run goes on to the next.
    /// </summary>
    async Task HelpCheckAsync()
    {
        var all = Stopwatch.StartNew();
        // Set before any navigation so every demo page opened during the run sees it.
        DemoPage.NoArForCheck = true;
        await Task.Delay(2500);
        // Cleared after the settle delay so the summary counts only this run's verdicts.
        HelpTip.ResetCheck();
        try
        {
            // In race mode the home and makeup checks are skipped and the run starts with the
            // tailor screen.
            if (!DemoPage.HelpRaceOn)
            {
                await HelpTip.CheckOneAsync(this, "HomeImport", "スタジオの「取り込む」", null, 44, "sheet");
                await HelpTip.CheckOneAsync(this, "HomePresOpen", "スタジオの「受け取ったプレゼンを開く」", null, 44, "sheet");

                await Shell.Current.GoToAsync("//makeup");
                // Polls until the makeup page reports it is prepared; the cast on the next line
                // also guards against the shell having moved elsewhere meanwhile.
                var mkOpen = await HelpTip.WaitAsync(() => Shell.Current.CurrentPage is MakeupPage mp && mp.PreparedForCheck, 120);
                if (mkOpen && Shell.Current.CurrentPage is MakeupPage mk)
                {
                    await Task.Delay(1500);
                    mk.ShowTabForCheckByName("brush");
                    await Task.Delay(1200);
                    await HelpTip.CheckOneAsync(mk, "MakeupLayers", "メイクの頁の筆のタブ", null, 44, "inline");
                }
                else { HelpTip.Judge(false, "MakeupLayers：メイクの頁が 2 分で開かない"); }
                await Shell.Current.GoToAsync("//home");
                await Task.Delay(2500);
            }

            // The completion source is handed to DemoPage before navigating, so a start signalled
            // during the navigation cannot be missed.
            var tailor = new TaskCompletionSource<string>();
            DemoPage.TailorStarted = tailor;
            _moving = false;
            DemoPage.PendingStartTick = Stopwatch.GetTimestamp();
            DemoPage.PendingStart = "actor:sample_a1";
            await DemoPage.GoWithPendingAsync("ヘルプの確かめ 仕立て");
            // 600000 ms is ten minutes. Reading Result is only reached once the task won the race,
            // so it never blocks; the screen also has to report a result starting with the
            // expected marker.
            if (await Task.WhenAny(tailor.Task, Task.Delay(600000)) == tailor.Task
                && DemoPage.Instance is { } d1 && tailor.Task.Result.StartsWith("開いた", StringComparison.Ordinal))
            {
                await HelpTip.WaitAsync(() => d1.TailorReadyForCheck, 60);
                await Task.Delay(1000);
                await d1.HelpCheckTailorAsync();
                d1.PressBackHome();
                await Task.Delay(3000);
            }
            else
            {
                // On timeout the task is still incomplete, so the fixed timeout text is reported
                // instead of a result.
                HelpTip.Judge(false, "仕立ての画面が開かない：" + (tailor.Task.IsCompleted ? tailor.Task.Result : "10 分待った"));
            }

            await Shell.Current.GoToAsync("//home");
            await Task.Delay(2500);
            var opened = new TaskCompletionSource<string>();
            DemoPage.StudioStarted = opened;
            _moving = false;
            // Unlike the tailor step, this uses the normal GoAsync route and any completed start
            // is accepted.
            await GoAsync("talk:sample:demo_narrated");
            if (await Task.WhenAny(opened.Task, Task.Delay(600000)) == opened.Task
                && DemoPage.Instance is { } d2)
            {
                await HelpTip.WaitAsync(() => d2.SceneReadyForCheck("demo_narrated"), 120);
                await Task.Delay(1500);
                await d2.HelpCheckSceneAsync();
                d2.PressBackHome();
                await Task.Delay(2500);
            }
            else
            {
                HelpTip.Judge(false, "見本の芝居 demo_narrated が 10 分で開かない");
            }
        }
        catch (Exception ex)
        {
            // Any exception ends the remaining steps and is recorded as one failure with its full
            // text.
            HelpTip.Judge(false, $"例外で止まった：{ex}");
        }
        finally
        {
            // Closes a leftover sheet because ShowImportSheetAsync refuses to open while one is
            // open.
            if (BottomSheet.IsOpen) { await BottomSheet.CloseAsync(); }
            HelpTip.Summary(all);
        }
    }

    /// <summary>
    /// Only these two autorun values let WorksAsync list archives marked check-only.
    /// </summary>
    static bool ImportShowsCheckOnly =>
        Environment.GetEnvironmentVariable("ATOI_AUTORUN") is "studio-import" or "import-back";

    static bool BringSongAvailable => true;

    static string? BringSongUnavailableText => null;

    private async void OnImportClicked(object sender, EventArgs e) => await ShowImportSheetAsync();

    /// <summary>
    /// The click handler records the choice and closes the sheet, which ends the caller's await on
    /// BottomSheet.ShowAsync. A disabled button is still tappable but does nothing, is dimmed to
    /// 0.45 opacity, and shows why on a second line. Every button is added to _sheetButtons so the
    /// sheet can log their automation ids.
    /// </summary>
    Microsoft.Maui.Controls.Button SheetButton(string text, string aid,
        Func<Task>? then, Action<string> choose, string choice, bool enabled = true, string? why = null)
    {
        var b = new Microsoft.Maui.Controls.Button { Text = why == null ? text : text + "\n" + why, FontSize = 14, Padding = new Microsoft.Maui.Thickness(10, 6), MinimumHeightRequest = 44, LineBreakMode = Microsoft.Maui.LineBreakMode.WordWrap };
        b.AutomationId = aid;
        b.Opacity = enabled ? 1 : 0.45;
        b.Clicked += async (_, _) =>
        {
            if (!enabled) { return; }
            choose(choice);
            await BottomSheet.CloseAsync();
        };
        _sheetButtons.Add(b);
        return b;
    }

    static Microsoft.Maui.Controls.Label SheetHead(string text) =>
        new() { Text = text, FontSize = 13, FontAttributes = Microsoft.Maui.Controls.FontAttributes.Bold, TextColor = Theme.Muted,
            Margin = new Microsoft.Maui.Thickness(0, 6, 0, 0) };

    static Microsoft.Maui.Controls.Label SheetText(string text, Microsoft.Maui.Graphics.Color? color = null) =>
        new() { Text = text, FontSize = 13, LineBreakMode = Microsoft.Maui.LineBreakMode.WordWrap, TextColor = color ?? Theme.Ink };

    /// <summary>
    /// Newest first by write time; a missing folder yields an empty list rather than an error.
    /// </summary>
    static List<FileInfo> ArchiveFiles()
    {
        if (!Directory.Exists(SceneArchive.ArchivesDir)) { return new List<FileInfo>(); }
        return Directory.EnumerateFiles(SceneArchive.ArchivesDir, "*.zip")
            .Select(f => new FileInfo(f)).OrderByDescending(f => f.LastWriteTime).ToList();
    }

    internal async Task ShowImportSheetAsync()
    {
        // Prevents a second sheet from stacking on an open one or opening during a navigation.
        if (_moving || BottomSheet.IsOpen) { return; }

        // Captured by the local Choose; it stays null if the sheet is dismissed without a button.
        string? chosen = null;
        _sheetButtons.Clear();
        void Choose(string c) => chosen = c;

        var body = new Microsoft.Maui.Controls.VerticalStackLayout { Spacing = 8 };
        body.Children.Add(SheetHead(Str.Import_HeadWhole));
        body.Children.Add(SheetButton(Str.Import_PickZip, "import_zip_pick", null, Choose, "zip:pick"));
        // Only the five most recent archives get a row.
        var archives = ArchiveFiles().Take(5).ToList();
        if (archives.Count == 0) { body.Children.Add(SheetText(Str.Import_NoZips, Theme.Muted)); }
        foreach (var f in archives)
        {
            // The size is shown in megabytes: 3,145,728 bytes / 1,048,576 = "3.0". The choice
            // carries the full path after a "zip:" prefix.
            body.Children.Add(SheetButton(Str.Import_ZipRow(f.Name, f.LastWriteTime.ToString("M/d HH:mm", Inv), (f.Length / 1_048_576.0).ToString("0.0", Inv)),
                "import_zip_" + Path.GetFileNameWithoutExtension(f.Name), null, Choose, "zip:" + f.FullName));
        }
        body.Children.Add(SheetButton(Str.Import_PresOpen, "import_pres", null, Choose, "pres"));

        body.Children.Add(SheetHead(Str.Import_HeadBorrow));
        body.Children.Add(SheetButton(Str.Import_Borrow, "import_borrow", null, Choose, "borrow"));

        body.Children.Add(SheetHead(Str.Import_HeadOutside));
        body.Children.Add(SheetButton(Str.Import_Script, "import_script", null, Choose, "script"));
        body.Children.Add(SheetButton(Str.Import_Song, "import_song", null, Choose, "song", BringSongAvailable, BringSongUnavailableText));
        body.Children.Add(SheetButton(Str.Import_Record, "import_record", null, Choose, "record"));
        // Always disabled, with the later-notice text.
        body.Children.Add(SheetButton(Str.Import_Video, "import_video", null, Choose, "video", false, Str.Import_Later));

        Log($"[Import] 板：ボタン {_sheetButtons.Count}（{string.Join("／", _sheetButtons.Select(b => b.AutomationId))}）・ZIP {archives.Count}");

        await BottomSheet.ShowAsync(this, Str.Import_SheetTitle, body);
        if (chosen == null) { return; }
        Log("[Import] 選んだ：" + chosen);

        switch (chosen)
        {
            case "zip:pick":
                await PickZipAndImportAsync();
                break;
            case "pres":
                await ShowPresOpenSheetAsync();
                break;
            case "borrow":
                await BorrowFlowAsync();
                break;
            case "script":
                // Only the outside items (script, song, record) pass through the tier lock; zip,
                // presentation and borrow do not.
                if (await LockedHereAsync("talk:script")) { break; }
                await GoAsync("talk:script"); break;
            case "song":
                if (await LockedHereAsync("song:bring")) { break; }
                await GoAsync("song:bring");
                break;
            case "record":
                if (await LockedHereAsync("talk:record")) { break; }
                await RecordFlowAsync();
                break;
            default:
                // Strips the four-character "zip:" prefix, so "zip:/a/b.zip" imports "/a/b.zip".
                if (chosen.StartsWith("zip:", StringComparison.Ordinal)) { await ImportZipAsync(chosen[4..]); }
                break;
        }
    }

    /// <summary>外から持つものだけ錠を見に行く</summary>
    async Task<bool> LockedHereAsync(string start)
    {
        // LockedStart yields the locked feature name, or null when the start is allowed.
        if (DemoPage.LockedStart(start) is not { } feature) { return false; }
        Log($"[Import] 錠 {feature}：{start} へは移らない");
        await TierLock.ShowAsync(this, feature);
        return true;
    }

    async Task PickZipAndImportAsync()
    {
        try
        {
            var pick = await FilePicker.Default.PickAsync(new PickOptions { PickerTitle = Str.Scenes_PickZipTitle });
            if (pick == null) { return; }
            var name = Path.GetFileName(pick.FileName);
            // The extension check ignores case, so ".ZIP" is accepted.
            if (!name.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            {
                await Dialogs.AlertAsync(this, Str.Import_SheetTitle, Str.Scenes_PickZipOnly, Str.Common_Close);
                return;
            }
            Directory.CreateDirectory(SceneArchive.ArchivesDir);
            var dst = Path.Combine(SceneArchive.ArchivesDir, name);
            // Never overwrites an existing archive: if a.zip exists it tries a_2.zip, then
            // a_3.zip, and so on.
            for (var suffix = 2; File.Exists(dst); suffix++)
            {
                dst = Path.Combine(SceneArchive.ArchivesDir, $"{Path.GetFileNameWithoutExtension(name)}_{suffix}.zip");
            }
            // Both streams are disposed before ImportZipAsync runs, so the copy is complete and
            // closed when it is read.
            await using (var src = await pick.OpenReadAsync())
            await using (var out_ = File.Create(dst))
            {
                await src.CopyToAsync(out_);
            }
            Log("[Import] ファイルを選んだ：" + name + " → " + Path.GetFileName(dst));
            await ImportZipAsync(dst);
        }
        catch (Exception e)
        {
            Log("[Import] NG ファイルを選べない：" + e.Message);
            await Dialogs.AlertAsync(this, Str.Import_SheetTitle, Str.Import_Failed(e.Message), Str.Common_Close);
        }
    }

    internal SceneArchive.ImportResult? LastImport { get; private set; }

    internal string? LastImportGenre { get; private set; }

    /// <summary>
    /// Fills LastImport and LastImportGenre, shows a result sheet, and navigates to the scene only
    /// if the user taps open.
    /// </summary>
    internal async Task ImportZipAsync(string zip)
    {
        var sw = Stopwatch.StartNew();
        SceneArchive.ImportResult r;
        try
        {
            var library = await MotionLibrary.LoadAllAsync();
            // The wig scan runs on a background thread.
            var wigs = await Task.Run(SceneAssembler.ScanWigs);
            r = await SceneArchive.ImportAsync(zip, library, wigs, DemoPage.BundledScenes);
        }
        catch (Exception e)
        {
            Log("[Import] NG ZIP を読み込めない " + Path.GetFileName(zip) + "：" + e.Message);
            await Dialogs.AlertAsync(this, Str.Import_SheetTitle, Str.Import_Failed(e.Message), Str.Common_Close);
            return;
        }
        // Stored before the refusal check, so a refused import is still available as LastImport.
        LastImport = r;
        // A null SceneId means the archive was refused; a null Refusal is shown as an empty
        // reason.
        if (r.SceneId == null)
        {
            Log("[Import] ZIP を断った " + Path.GetFileName(zip) + "：" + r.Refusal);
            await Dialogs.AlertAsync(this, Str.Import_SheetTitle, Str.Import_Refused(r.Refusal ?? ""), Str.Common_Close);
            return;
        }

        // This read is outside the try, so an exception here propagates to the caller instead of
        // producing an alert.
        var json = await File.ReadAllTextAsync(Path.Combine(SceneArchive.SceneDir(r.SceneId), "scene.json"));
        // byMark tells whether the genre was written in the json or inferred from its content,
        // which the log records.
        var genre = StudioCatalog.GenreOfJson(json, out var byMark);
        LastImportGenre = genre;
        Log($"[Import] 読み込んだ {Path.GetFileName(zip)} → {r.SceneId}：ジャンル {genre}（{(byMark ? "書いてある" : "中身で")}）"
            + $"・ファイル {r.Files}・手元に無い物 {r.Missing?.Count ?? 0}（{string.Join("・", (r.Missing ?? Array.Empty<(string, string)>()).Select(m => m.Item1 + "/" + m.Item2))}）・{sw.ElapsedMilliseconds} ms");
        // The continue list is refreshed before the result sheet so it already includes the new
        // scene.
        await RefreshContinueAsync();

        _sheetButtons.Clear();
        var act = (string?)null;
        void Act(string c) => act = c;
        var body = new Microsoft.Maui.Controls.VerticalStackLayout { Spacing = 6 };
        body.Children.Add(SheetText(Str.Import_ResultName(r.SceneId)));
        body.Children.Add(SheetText(Str.Import_ResultGenre(StudioCatalog.Find(genre)?.Name.Value ?? genre)));
        body.Children.Add(SheetText(Str.Import_ResultFiles(r.Files), Theme.Muted));
        if (r.Missing is { Count: > 0 })
        {
            body.Children.Add(SheetHead(Str.Import_MissingHead));
            // Each missing item is a (kind, name) pair; KindName turns the kind into a label.
            foreach (var (kind, name) in r.Missing) { body.Children.Add(SheetText(Str.Import_MissingRow(KindName(kind), name))); }
        }
        body.Children.Add(SheetText(Str.Import_NoSignature, Theme.Muted));
        // Missing notes are left out here because the missing list above already shows them.
        var rest = r.Notes.Where(n => n.Kind != SceneArchive.ImportNoteKind.Missing).ToList();
        if (rest.Count > 0)
        {
            body.Children.Add(SheetHead(Str.Import_OtherNotes));
            foreach (var n in rest) { body.Children.Add(SheetText(n.Text, Theme.Muted)); }
        }
        body.Children.Add(SheetButton(Str.Import_Open, "import_result_open", null, Act, "open"));
        body.Children.Add(SheetButton(Str.Common_Close, "import_result_close", null, Act, "close"));

        await BottomSheet.ShowAsync(this, Str.Import_ResultTitle, body);
        // The route is genre, "scene", then id: genre "talk" and id "abc" give "talk:scene:abc".
        if (act == "open") { await GoAsync(genre + ":scene:" + r.SceneId); }
    }

    /// <summary>
    /// Any kind not listed gets the generic other label.
    /// </summary>
    static string KindName(string kind) => kind switch
    {
        "motion" => Str.Import_KindMotion,
        "set" => Str.Import_KindSet,
        "wig" => Str.Import_KindWig,
        "body" => Str.Import_KindBody,
        _ => Str.Import_KindOther
    };

    /// <summary>
    /// Lists imported works only: bundled scenes are always dropped, and check-only ones are kept
    /// only when ImportShowsCheckOnly is true.
    /// </summary>
    async Task<List<SceneArchive.Entry>> WorksAsync()
    {
        var all = (await SceneArchive.ListAsync(DemoPage.BundledScenes)).Item1;
        var check = ImportShowsCheckOnly;
        return all.Where(e => !e.Bundled && (check || !e.CheckOnly)).ToList();
    }
}
