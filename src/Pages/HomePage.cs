/*
 * Runs the home page's import flows and their self-check. PickOneAsync shows a sheet of grouped
 * work rows and returns the tapped id once the sheet closes. BorrowFlowAsync uses it twice, first
 * for the target work and then for the source (the user's own work or a bundled sample), and hands
 * both to PickPartsAndBorrowAsync. That method shows part chips, then BorrowAsync applies the
 * chosen parts and offers open, undo or close. Each sheet refills _sheetButtons, and its choice is
 * read from variables that button callbacks set before ShowAsync returns. The check swaps the file
 * picker, makes a throwaway copy work, runs a free or creator branch, then restores the picker and
 * deletes every copy.
 */
using System.Linq;
using System.Collections.Generic;
using NorroRia.Diagnostics;
using NorroRia.Motion;
using NorroRia.Studio;
using NorroRia.Ui;

namespace NorroRia.Pages;

/// <summary>取り込む板の手続き（作品を選ぶ・部品を借りる・録音する作品を選ぶ）。</summary>
public partial class HomePage
{
    /// <summary>取り込むにあたり：作品をひとつ選ばせる板（組ごとに見出し＋作品の行）。</summary>
    private async Task<string?> PickOneAsync(string title, string hint,
        IEnumerable<(string group, IReadOnlyList<(string id, string name)> rows)> groups, string aidPrefix)
    {
        _sheetButtons.Clear();
        // Stays null when the sheet closes without a row tapped, so callers treat null as a
        // cancel.
        string? chosen = null;
        var body = new VerticalStackLayout { Spacing = 8 };
        body.Children.Add(SheetText(hint));
        var n = 0;
        foreach (var g in groups)
        {
            // Empty groups get no heading, and n counts only real rows, so the danger-coloured
            // no-works text appears only when every group is empty.
            if (g.rows.Count == 0) continue;
            body.Children.Add(SheetHead(g.group));
            foreach (var (id, name) in g.rows)
            {
                // The AutomationId joins the prefix and the work id, so work w1 under prefix
                // borrow_target becomes borrow_target_w1.
                body.Children.Add(SheetButton(name, $"{aidPrefix}_{id}",
                    null, c => chosen = c, id));
                n++;
            }
        }
        if (n == 0) body.Children.Add(SheetText(Localization.Str.Import_NoWorks, Theme.DangerText));
        Log($"[Import] 板「{title}」：{n} 行");
        // chosen is read only after the sheet closes; if several rows were tapped, the last
        // assignment wins.
        await BottomSheet.ShowAsync(this, title, body);
        return chosen;
    }

    /// <summary>作品の行の言葉（ジャンルの名｜行）。</summary>
    private static string WorkText(Storage.SceneArchive.Entry e)
    {
        // A genre missing from the catalog gives no prefix, so the row text stands alone;
        // otherwise the result is "GenreName｜row".
        var ge = StudioCatalog.Find(e.Genre);
        return (ge is null ? "" : ge.Name.Value + "｜") + RowText(e);
    }

    private async Task BorrowFlowAsync()
    {
        var works = await WorksAsync();
        // Only the user's first 12 works are offered as the target, so a sample can never be a
        // target.
        var target = await PickOneAsync(Localization.Str.Import_PickTarget,
            Localization.Str.Import_PickTargetHint,
            [(Localization.Str.Import_SourceMine,
              works.Take(12).Select(e => (e.Id, WorkText(e))).ToList())], "borrow_target");
        if (target is null) return;

        var genres = await StudioCatalog.LoadAsync();
        // A scene listed under several genres is kept once, and DistinctBy keeps the first
        // occurrence, so its label carries the first genre's name.
        var samples = genres.SelectMany(g => g.Samples.Select(s => (s.Scene, g.Name.Value + "｜" + s.Name.Value)))
            .DistinctBy(s => s.Scene).ToList();
        // The target is excluded before Take(12), so a work cannot borrow from itself, and a 13th
        // work can appear here when the target was among the first 12.
        var source = await PickOneAsync(Localization.Str.Import_PickSource,
            Localization.Str.Import_PickSourceHint(target),
            [(Localization.Str.Import_SourceMine, works.Where(e => e.Id != target).Take(12)
                .Select(e => (e.Id, WorkText(e))).ToList()),
             (Localization.Str.Import_SourceSamples, samples)], "borrow_source");
        if (source is null) return;
        // The bundled flag is true when the chosen id matches a sample scene id, which decides
        // where SourceDirAsync looks for the source.
        await PickPartsAndBorrowAsync(target, source, samples.Any(s => s.Item1 == source));
    }

    /// <summary>取り込むにあたり：元の作品を開く場所。サンプルは開く前に用意する。</summary>
    private static async Task<string> SourceDirAsync(string source, bool bundled) =>
        bundled ? await DemoPage.EnsureBundledSceneDirAsync(source) : Storage.SceneArchive.SceneDir(source);

    /// <summary>最後に借りた結果（借りられなかったときは null）。</summary>
    internal Studio.SceneBorrow.Applied? LastBorrow { get; private set; }

    /// <summary>部品を選ぶ板 → 借りる → 結果の板。</summary>
    internal async Task PickPartsAndBorrowAsync(string target, string source, bool bundled)
    {
        string sourceDir;
        JsonObjectPair pair;
        try
        {
            // The source directory is resolved first because bundled samples must be prepared
            // before their scene.json exists; the target is always read from the archive.
            sourceDir = await SourceDirAsync(source, bundled);
            // Both scene.json files are parsed up front, so any read or parse failure falls to the
            // catch, shows an alert and never shows the parts sheet.
            pair = new JsonObjectPair(
                SceneBorrow.Parse(
                    await File.ReadAllTextAsync(Path.Combine(Storage.SceneArchive.SceneDir(target), "scene.json"))),
                SceneBorrow.Parse(
                    await File.ReadAllTextAsync(Path.Combine(sourceDir, "scene.json"))),
                sourceDir);
        }
        catch (Exception e)
        {
            Log($"[Import] NG 作品を読めない（先 {target}・元 {source}）：{e.Message}");
            await Dialogs.AlertAsync(this, Localization.Str.Import_PickParts,
                Localization.Str.Import_BorrowFailed(e.Message), Localization.Str.Common_Close);
            return;
        }

        // on holds the toggled parts, and LastPartsOff is cleared so it lists only the parts
        // greyed on this sheet.
        var on = new HashSet<SceneBorrow.Part>();
        LastPartsOff.Clear();
        _sheetButtons.Clear();
        var go = false;
        var body = new VerticalStackLayout { Spacing = 8 };
        body.Children.Add(SheetText(Localization.Str.Import_PickPartsHint(await SourceNameAsync(source), target)));
        // その部品を借りられないときは、理由を添えて灰色にする。
        var chips = new Dictionary<SceneBorrow.Part, Button>();
        var note = SheetText("", Theme.Muted);
        // The chip handlers capture this variable but only run after the sheet is shown, which
        // happens after doIt is assigned below.
        Button doIt = null!;
        foreach (var p in new[] { SceneBorrow.Part.Set, SceneBorrow.Part.Actors, SceneBorrow.Part.Camera, SceneBorrow.Part.Content })
        {
            // WhyNot returns null for a part that can be borrowed; otherwise its reason goes on a
            // second line, the chip is dimmed to 0.45 and the reason is kept in LastPartsOff.
            var why = SceneBorrow.WhyNot(p, pair.Target, pair.Source);
            var b = new Button { Text = why is null ? SceneBorrow.PartName(p) : SceneBorrow.PartName(p) + "\n" + why,
                FontSize = 14, Padding = new Thickness(12, 6), MinimumHeightRequest = 44,
                LineBreakMode = LineBreakMode.WordWrap };
            // This gives ids such as borrow_part_actors.
            b.AutomationId = "borrow_part_" + p.ToString().ToLowerInvariant();
            b.BackgroundColor = Theme.ChipBg(false);
            b.TextColor = Theme.ChipText(false);
            b.Opacity = why is null ? 1 : 0.45;
            if (why is not null) LastPartsOff[p] = why;
            b.Clicked += (_, _) =>
            {
                if (why is not null) return;
                // Remove returns true only when the part was already on, so one handler toggles it
                // off or on and sets the matching colours.
                if (on.Remove(p)) { b.BackgroundColor = Theme.ChipBg(false); b.TextColor = Theme.ChipText(false); }
                else { on.Add(p); b.BackgroundColor = Theme.Accent; b.TextColor = Colors.White; }
                doIt.Opacity = on.Count == 0 ? 0.45 : 1;
                // The lost list is recomputed for the whole selection against the target after
                // every tap, and the note is visible only while that list is non-empty.
                var lost = SceneBorrow.Lost(on, pair.Target);
                note.Text = lost.Count > 0 ? Localization.Str.Import_WarnLost(string.Join("・", lost)) : "";
                note.IsVisible = lost.Count > 0;
            };
            chips[p] = b;
            _sheetButtons.Add(b);
            body.Children.Add(b);
        }
        body.Children.Add(note);
        doIt = new Button { Text = Localization.Str.Import_DoBorrow,
            FontSize = 15, Padding = new Thickness(12, 6), MinimumHeightRequest = 44 };
        doIt.AutomationId = "borrow_do";
        doIt.Style = (Style)Application.Current!.Resources["AccentButton"];
        doIt.Opacity = 0.45;        // 部品がひとつもなければ押せない
        // go is set only by this button, so closing the sheet any other way leaves it false.
        doIt.Clicked += async (_, _) => { go = true; await BottomSheet.CloseAsync(); };
        _sheetButtons.Add(doIt);
        body.Children.Add(doIt);
        Log($"[Import] 部品の板：先 {target}・元 {source}（{(bundled ? "サンプル" : "自分の作品")}）・灰色 {LastPartsOff.Count}（{string.Join("・", LastPartsOff.Select(kv => $"{kv.Key}={kv.Value}"))}）");
        await BottomSheet.ShowAsync(this, Localization.Str.Import_PickParts, body);
        // Opacity does not block taps, so borrowing also requires at least one selected part.
        if (!go || on.Count == 0) return;
        // The resolved source directory is passed rather than the id, so bundled samples are
        // copied from their prepared directory.
        await BorrowAsync(target, pair.SourceDir, source, on);
    }

    /// <summary>
    /// A sample's display name is used when the id matches a sample scene; otherwise the raw id is
    /// shown.
    /// </summary>
    private static async Task<string> SourceNameAsync(string source) =>
        (await StudioCatalog.LoadAsync()).SelectMany(g => g.Samples).FirstOrDefault(s => s.Scene == source)?.Name.Value
        ?? source;

    internal async Task BorrowAsync(string target, string sourceDir, string source, IReadOnlyCollection<SceneBorrow.Part> parts)
    {
        SceneBorrow.Applied result;
        try { result = await SceneBorrow.ApplyAsync(target, sourceDir, parts); }
        catch (Exception e)
        {
            Log($"[Import] NG 借りられない（先 {target}・元 {source}・{string.Join(",", parts)}）：{e.Message}");
            // Clearing LastBorrow keeps a failed attempt from leaving an earlier result visible.
            LastBorrow = null;
            await Dialogs.AlertAsync(this, Localization.Str.Import_PickParts,
                Localization.Str.Import_BorrowFailed(e.Message), Localization.Str.Common_Close);
            return;
        }
        LastBorrow = result;
        Log($"[Import] 借りた：元 {source} → 先 {target}・部品 {string.Join(",", result.Parts)}・ジャンル {result.Genre}・写したファイル {result.FilesCopied}・注 {string.Join(" / ", result.Notes)}・{result.Ms} ms");
        // The continue list is refreshed right after a successful apply, before the result sheet
        // opens.
        await RefreshContinueAsync();

        // 結果の板：開く／取り消す／閉じる。役者か中身を借りた作品は、開くときに一度だけ軽く開く。
        _sheetButtons.Clear();
        // A null value after the sheet closes acts like close, and nothing further happens.
        string? act = null;
        var body = new VerticalStackLayout { Spacing = 6 };
        body.Children.Add(SheetText(Localization.Str.Import_Borrowed(
            string.Join("・", result.Parts.Select(SceneBorrow.PartName).ToArray()), await SourceNameAsync(source), target)));
        // The copied-files line appears only when at least one file was copied.
        if (result.FilesCopied > 0)
            body.Children.Add(SheetText(Localization.Str.Import_FilesCopied(result.FilesCopied), Theme.Muted));
        foreach (var n in result.Notes) body.Children.Add(SheetText(n, Theme.Muted));
        body.Children.Add(SheetButton(Localization.Str.Import_Open, "borrow_result_open", null, c => act = c, "open"));
        body.Children.Add(SheetButton(Localization.Str.Import_Undo, "borrow_result_undo", null, c => act = c, "undo"));
        body.Children.Add(SheetButton(Localization.Str.Common_Close, "borrow_result_close", null, c => act = c, "close"));
        await BottomSheet.ShowAsync(this, Localization.Str.Import_BorrowedTitle, body);
        if (act == "open")
        {
            if (result.Parts.Contains(SceneBorrow.Part.Actors) || result.Parts.Contains(SceneBorrow.Part.Content))
                DemoPage.OpenLightOnce = target;
            // The route joins genre, scene and target id, so genre g and work w1 give
            // "g:scene:w1".
            await GoAsync(result.Genre + ":scene:" + target);
        }
        else if (act == "undo")
        {
            // UndoAsync returns false when there is no backup to restore; the list is refreshed
            // either way, and only a failure shows the alert.
            var un = await SceneBorrow.UndoAsync(target);
            Log($"[Import] 借りる前に戻した {target}：{(un ? "OK" : "NG 控えが無い")}");
            await RefreshContinueAsync();
            if (!un) await Dialogs.AlertAsync(this, Localization.Str.Import_BorrowedTitle,
                Localization.Str.Import_BorrowFailed("borrow_undo.json"), Localization.Str.Common_Close);
        }
    }

    /// <summary>録音できる作品か：台本つきの音があり、どの行にもまだ時刻が付いていない。</summary>
    private static bool Recordable(string sceneId)
    {
        try
        {
            // Only the first audio clip that has lines is checked; a missing or unparsable file
            // makes the work not recordable through the catch.
            var clip = ScenePlayer.Parse(File.ReadAllText(Path.Combine(Storage.SceneArchive.SceneDir(sceneId), "scene.json")))
                .Audio.FirstOrDefault(a => a.Lines.Count > 0);
            return clip is not null && clip.File.Length > 0 && clip.Lines.All(l => !l.At.HasValue);
        }
        catch { return false; }
    }

    /// <summary>録音する作品を選ばせて、録音の画面へ行く。</summary>
    private async Task RecordFlowAsync()
    {
        // Recordable filters before Take(12), so up to 12 recordable works are listed, and each
        // one's scene.json is read synchronously.
        var works = (await WorksAsync()).Where(e => Recordable(e.Id)).Take(12).ToList();
        if (works.Count == 0)
        {
            await Dialogs.AlertAsync(this, Localization.Str.Import_Record,
                Localization.Str.Import_NoRecordWorks, Localization.Str.Common_Close);
            return;
        }
        var target = await PickOneAsync(Localization.Str.Import_PickRecordTarget,
            Localization.Str.Import_PickRecordHint,
            [(Localization.Str.Import_SourceMine,
              works.Select(e => (e.Id, WorkText(e))).ToList())], "record_target");
        if (target is null) return;
        // target always comes from works, so First finds its genre for the record route.
        await GoAsync(works.First(e => e.Id == target).Genre + ":record:" + target);
    }

    internal static bool RecordableForCheck(string sceneId) => Recordable(sceneId);
}

/// <summary>取り込む 逆行のかくにん。順に走り、ログに結果を出す。</summary>
public partial class HomePage
{
    /// <summary>
    /// The counters are static and feed the summary logged at the end of ImportBackCheckAsync.
    /// </summary>
    private static void IbJudge(bool ok, string m)
    { if (ok) _ibOk++; else _ibNg++; Log("[ImportBack] " + (ok ? "OK" : "NG") + " " + m); }

    /// <summary>いま つづきからを出している画面（作品の部屋に入っていない）。</summary>
    private bool IbAtHome => Shell.Current?.CurrentPage == this && ShellWhere().Contains("home", StringComparison.Ordinal);

    /// <summary>いま 作品の部屋にいるか（DemoPage が立っているとき）。</summary>
    private static bool IbAtDemo => DemoPage.Instance is { } p && Shell.Current?.CurrentPage == p;

    /// <summary>RBFx の初期化の回数（作品の部屋が無ければ 0）。</summary>
    private static int IbInits => DemoPage.Instance?.RbfxInitCountForCheck ?? 0;

    /// <summary>保存地にある作品の名。</summary>
    private static HashSet<string> IbScenes() =>
        Directory.Exists(Storage.SceneArchive.ScenesDir)
            ? Directory.GetDirectories(Storage.SceneArchive.ScenesDir).Select(d => Path.GetFileName(d)).ToHashSet()
            : [];

    private async Task ImportBackCheckAsync()
    {
        // real stays null until the picker is captured, and the finally block restores the picker
        // only when it was captured.
        IFilePicker? real = null;
        var made = new List<string>();
        try
        {
            DemoPage.NoArForCheck = true;      // かくにんの間は AR を始めない
            await Task.Delay(2500);

            // The run counts as free when the PresCreate feature is not allowed, and this chooses
            // the branch below.
            var free = !Billing.FeatureTiers.Allows(Billing.Feature.PresCreate);
            Log($"[ImportBack] ===== 開始：言葉 {(Localization.Str.IsEnglish ? "en" : "ja")}・{DeviceInfo.Platform}・{(free ? "無償" : "クリエイター")}（{Billing.FeatureTiers.Source}）・頁 {Width:0}×{Height:0} =====");
            real = FilePicker.Default;                       // 元の窓。終わりに戻す
            MonkeyWorkspace.SwapFilePicker(_ibPicker);
            // A failed swap returns before any copy work is made; the finally block still restores
            // the saved picker.
            if (!ReferenceEquals(FilePicker.Default, _ibPicker)) { IbJudge(false, "ファイルを選ぶ窓を差し替えられない（OS の窓で止まるので始めない）"); return; }

            // The copy id is time-stamped, for example imp_back_143015 at 14:30:15, and is added
            // to made at once so the finally block deletes it even if later steps throw.
            var prep = await MakeCheckCopyAsync("demo_record", $"imp_back_{DateTime.Now:HHmmss}");
            made.Add(prep);

            if (free)
            {
                await IbFreeAsync();
            }
            else
                await IbCreatorAsync(prep, made);
        }
        catch (Exception e) { IbJudge(false, $"例外で止まった：{e}"); }
        finally
        {
            DemoPage.NoArForCheck = false;
            if (real is not null)
            {
                MonkeyWorkspace.SwapFilePicker(real);
                IbJudge(ReferenceEquals(FilePicker.Default, real), $"ファイルを選ぶ窓を元に戻した（差し替えの間に {_ibPicker.Count} 回）");
            }
            // Each deletion has its own try, so one failure is judged NG and the remaining copies
            // are still removed.
            foreach (var id in made)
                try { if (Directory.Exists(Storage.SceneArchive.SceneDir(id))) Directory.Delete(Storage.SceneArchive.SceneDir(id), true); }
                catch (Exception e) { IbJudge(false, "確かめの作品を消せない " + id + "：" + e.Message); }
            // The remaining count re-checks each directory after deletion and is 0 when every copy
            // is gone.
            Log($"[ImportBack] 片付けた：作品 {made.Count}（{string.Join("・", made)}）・残り {made.Count(id => Directory.Exists(Storage.SceneArchive.SceneDir(id)))}");
            try { await RefreshContinueAsync(); } catch (Exception e) { Log("[ImportBack] つづきからを並べ直せない：" + e.Message); }   // かくにんの残りであって、いまの判定は付けない
        }

        // The summary is logged after cleanup, so it includes the picker-restore judgement and any
        // deletion failures.
        Log($"[ImportBack] まとめ：OK {_ibOk}・NG {_ibNg}・字の欠け {_ibClip}");
        Log("[ImportBack] ===== 終わり =====");
    }

    /// <summary>画の名をログに残し、ATOI_IMPORT_LOOK_MS があればその間 待つ。</summary>
    private static async Task IbLook(string name)
    {
        Log("[ImportBack] 画 " + name);
        // A missing, non-numeric or non-positive value means no wait, and only the screen name is
        // logged.
        if (int.TryParse(System.Environment.GetEnvironmentVariable("ATOI_IMPORT_LOOK_MS"), out var ms) && ms > 0)
            await Task.Delay(ms);
    }
}
