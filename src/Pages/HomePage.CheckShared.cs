/*
 * Shared pieces of the home page's self-checks: the invariant culture for file rows, the fixed
 * input of the presentation-prompt check and the preference keys it saves and restores, the waits
 * the user-path checks press back after, the tabs a genre is expected to show in the studio, a
 * file picker that never opens a window and counts its calls, the borrow step the import check
 * drives through the parts sheet and the result sheet, and the pair of scenes a borrow reads.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json.Nodes;
using NorroRia.Studio;
using NorroRia.Ui;

namespace NorroRia.Pages;

public partial class HomePage
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>借りる先と元の scene.json と、元の作品のある場所。</summary>
    sealed record JsonObjectPair(JsonObject Target, JsonObject Source, string SourceDir);

    /// <summary>
    /// 指示文の確認で入れる値。長さ 90 秒・7 枚・画像 2 つ（一覧になる）・動画 1 つ（行に続く）。
    /// </summary>
    static readonly Presentation.PresPrompt.Input PpFull = new(
        "経費の申請のしかた",
        "入社したばかりの社員",
        "90",
        "7",
        "office.jpg：受付の写真\nform.png：申請の画面",
        "apply.mp4：申請の手順の録画");

    /// <summary>指示文の頁が Preferences に書く鍵（"pres_prompt." の後ろ）。</summary>
    static readonly string[] PpKeys = ["ai", "topic", "audience", "seconds", "slides", "images", "videos"];

    /// <summary>U1 で作品を開いてから ← を押すまでの待ち（ms）。</summary>
    static readonly int[] UpDelays = [0, 200, 1500];

    /// <summary>
    /// ジャンルを開いた時に作品の頁が出すはずのタブ（"・" でつなぐ）。タブの無いジャンルと
    /// 知らないジャンルは全部のタブ。
    /// </summary>
    static string ExpectedTabsFor(string genre)
    {
        var g = StudioCatalog.Find(genre);
        return g is null || g.Tabs.Count == 0 ? "look・set・camera・move・voice" : string.Join("・", g.Tabs);
    }

    /// <summary>ファイルを選ぶ窓を開かず、選ばなかった時と同じ結果を返す。呼ばれた数を数える。</summary>
    sealed class NothingPicked : IFilePicker
    {
        int _count;

        public int Count => Volatile.Read(ref _count);

        public Task<FileResult?> PickAsync(PickOptions? options = null)
        {
            Interlocked.Increment(ref _count);
            Log($"[ImportBack] ファイルを選ぶ窓（開かない）：{options?.PickerTitle}");
            return Task.FromResult<FileResult?>(null);
        }

        public Task<IEnumerable<FileResult>> PickMultipleAsync(PickOptions? options = null)
        {
            Interlocked.Increment(ref _count);
            Log($"[ImportBack] ファイルを選ぶ窓（いくつも・開かない）：{options?.PickerTitle}");
            return Task.FromResult<IEnumerable<FileResult>>(Array.Empty<FileResult>());
        }
    }

    /// <summary>
    /// 同梱の作品 <paramref name="source"/> から <paramref name="target"/> へ部品を借りる道を、板を押して通す。
    /// 灰色の部品は押さない。結果の板では <paramref name="act"/>（open・undo・close）を押す。借りられたら true。
    /// </summary>
    private async Task<bool> BorrowForCheckAsync(string target, string[] parts, string act, string source)
    {
        LastBorrow = null;
        var flow = PickPartsAndBorrowAsync(target, source, true);
        if (!await SheetShownAsync(6000))
        {
            ImpNg($"部品の板が出ない（先 {target}・元 {source}）");
            await flow;
            return false;
        }
        foreach (var part in parts)
        {
            var chip = SheetBtn("borrow_part_" + part);
            if (chip is null)
                ImpNg($"部品の板に {part} が無い");
            else if (chip.Opacity >= 1)
            {
                ((IButtonController)chip).SendClicked();
                await Task.Delay(200);
            }
        }
        await LookAndShot($"sheet_parts_{source}_{string.Join("_", parts)}", "部品の板");
        if (!await PressAsync("borrow_do"))
        {
            await BottomSheet.CloseAsync();
            await flow;
            return false;
        }
        // 借りた結果（LastBorrow）と結果の板を待つ
        var wait = Stopwatch.StartNew();
        while (LastBorrow is null && !flow.IsCompleted && wait.ElapsedMilliseconds < 30000) await Task.Delay(200);
        if (LastBorrow is null || !await SheetShownAsync(10000))
        {
            ImpNg($"借りた後の板が出ない（先 {target}・元 {source}・{string.Join(",", parts)}）");
            if (BottomSheet.IsOpen) await BottomSheet.CloseAsync();
            await flow;
            return false;
        }
        await LookAndShot($"sheet_borrowed_{source}_{act}", "借りた後の板");
        // 開く時は、作品の頁が知らせる先を押す前に置く（OpenedAndBackAsync が待つ）
        if (act == "open") DemoPage.StudioStarted = new TaskCompletionSource<string>();
        if (!await PressAsync("borrow_result_" + act))
        {
            await BottomSheet.CloseAsync();
            await flow;
            return false;
        }
        await flow;
        return true;
    }
}
