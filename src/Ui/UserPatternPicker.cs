/*
 * Imports one image as a fabric pattern, taken either from the InjectForCheck path or from a
 * platform picker. A picked file is first copied into the cache directory and then passed to
 * UserPatternStore.ImportAsync. PickAndImportAsync reads memory before any work, pauses the host's
 * frame loop only while the picker is open, and restarts the stopwatch after picking so that
 * waiting on the user is not timed. Every failure is logged, calls notice and returns null, while
 * a cancelled pick returns null without a notice.
 */
using Microsoft.Maui.Devices;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;
using NorroRia.Localization;
using NorroRia.Rbfx;
using NorroRia.Storage;
using NorroRia.Utilities;

namespace NorroRia.Ui;

/// <summary>「自分の服を選ぶ」。選んだ一枚を<see cref="UserPatternStore.ImportAsync"/>で<b>そのまま</b>取り込む。</summary>
/// <remarks>
/// <para>選んだファイルは一度アプリのキャッシュへ写し、そこから取り込んで、終わったら消す。</para>
/// <para>取り込みの時間（写す・縮め・書く・全部）とメモリ（前後・最大）をログへ出す。</para>
/// </remarks>
public static class UserPatternPicker
{
    /// <summary>設定されていれば選ぶ画面を開かず、このパスの画像をそのまま取り込む（確認用）。</summary>
    public static string InjectForCheck;

    /// <param name="notice">やれなかったときに呼び元で出す文</param>
    /// <param name="tag">ログの署名(使われたボタン)</param>
    public static async Task<Picked> PickAndImportAsync(RbfxHostPage host, Action<string> notice, string tag)
    {
        // The static field is read once into a local. When it is set, no picker opens, copyMs
        // stays 0 and temp stays null, so the injected file is never deleted.
        var injected = InjectForCheck;
        double copyMs = 0;
        // 取り込みの前後で時間とメモリを量る。
        var (memBefore, peakBefore) = ProcessMemory.Read();
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        string temp = null;
        if (injected == null)
        {
            FileResult picked;
            // Tracks whether PauseFrameLoop actually ran, so the finally resumes the loop only in
            // that case and a null host is never touched.
            var paused = false;
            try
            {
                // 選ぶ画面を出している間はフレームループを止める。
                if (host != null)
                {
                    host.PauseFrameLoop();
                    paused = true;
                }
                Console.WriteLine($"[UserPattern] {tag}：選ぶ画面を開く（{DeviceInfo.Current.Platform}・{(UsesPhotoPicker ? "写真" : "ファイル")}）");
                // On phones the photo list is capped at one. FirstOrDefault yields null for an
                // empty or null list, which is then handled the same way as a cancelled pick.
                picked = UsesPhotoPicker
                    ? (await MediaPicker.Default.PickPhotosAsync(new MediaPickerOptions
                    {
                        SelectionLimit = 1,
                        Title = Str.Fabric_PickImageTitle,
                    }))?.FirstOrDefault()
                    : await FilePicker.Default.PickAsync(new PickOptions
                    {
                        PickerTitle = Str.Fabric_PickImageTitle,
                        FileTypes = FilePickerFileType.Images,
                    });
            }
            catch (Exception e)
            {
                Console.WriteLine($"[UserPattern] NG {tag}：選ぶ画面 {e.Message}");
                notice(Str.Fabric_ImportFailed);
                return null;
            }
            finally
            {
                if (paused) host.ResumeFrameLoop();
            }
            if (picked == null)
            {
                Console.WriteLine($"[UserPattern] {tag}：選ばずに戻った");
                return null; // 選ぶのをやめた＝何も起きていない
            }
            // Restarted so that time spent in the picker is excluded, leaving copyMs to cover only
            // the copy below.
            stopwatch.Restart();
            // アプリの手元（キャッシュ）へ一度だけ丸ごと写してから取り込む。
            var extension = Path.GetExtension(picked.FileName);
            // The cache file name is fixed, so each pick overwrites the previous copy. The picked
            // file's extension is kept, for example photo.png becomes user_pattern_pick.png, and a
            // name with no extension gets .jpg.
            temp = Path.Combine(FileSystem.CacheDirectory, "user_pattern_pick" + (string.IsNullOrEmpty(extension) ? ".jpg" : extension));
            try
            {
                // The using declarations close both streams when this block ends, so the copy is
                // complete and unlocked before ImportAsync opens the file.
                await using var src = await picked.OpenReadAsync();
                await using var dst = File.Create(temp);
                await src.CopyToAsync(dst);
            }
            catch (Exception e)
            {
                Console.WriteLine($"[UserPattern] NG {tag}：写せない {e.Message}");
                notice(Str.Fabric_ImportFailed);
                return null;
            }
            copyMs = stopwatch.Elapsed.TotalMilliseconds;
            injected = temp;
        }
        try
        {
            // The import receives either the injected path or the cache copy, never the picker's
            // own stream.
            var result = await UserPatternStore.ImportAsync(injected);
            var (memAfter, peakAfter) = ProcessMemory.Read();
            var picked2 = new Picked(result, copyMs, stopwatch.Elapsed.TotalMilliseconds,
                memBefore, memAfter, peakBefore, peakAfter);
            Console.WriteLine($"[UserPattern] {tag}：{picked2.Describe()}");
            return picked2;
        }
        catch (Exception e)
        {
            // 読めなかったことを、呼び元が出せる短い文で伝える。
            Console.WriteLine($"[UserPattern] NG {tag}：画像を読めない（{Path.GetFileName(injected)}）{e.Message}");
            notice(Str.Fabric_ImportFailed);
            return null;
        }
        finally
        {
            // Deletes only the cache copy made above. Any error from the delete is swallowed, so
            // it can neither replace the returned result nor mask an earlier failure.
            if (temp != null) { try { File.Delete(temp); } catch { } }
        }
    }

    /// <summary>端末が「写真の一覧」を出すか（＝iOS／Android）。それ以外はファイルを選ぶ画面を出す。</summary>
    public static bool UsesPhotoPicker =>
        DeviceInfo.Platform == DevicePlatform.iOS || DeviceInfo.Platform == DevicePlatform.Android;

    /// <summary>取り込んだ写真一枚の結果。時間は ms、メモリは MB（前後と最大）。</summary>
    public sealed record Picked(UserPatternStore.Result Import, double CopyMs, double TotalMs,
        double MemBeforeMb, double MemAfterMb, double PeakBeforeMb, double PeakAfterMb)
    {
        /// <summary>
        /// Uses the invariant culture so that numbers in the log do not change with the device
        /// locale. The alpha and duplicate markers appear only when those flags are true, and the
        /// size is shown as Import.Bytes divided by 1024.
        /// </summary>
        public string Describe() =>
            string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "画像「{0}」{1}×{2}→{3}×{4}{5}{6}・{7}KB（{8}）／写す {9:0}ms・縮め {10:0}ms・書く {11:0}ms・全部 {12:0}ms／メモリ {13:0}→{14:0}MB（最大 {15:0}→{16:0}MB）",
                Import.Name,
                Import.SourceWidth, Import.SourceHeight, Import.Width, Import.Height,
                Import.HasAlpha ? "・透明あり" : "", Import.Existed ? "・前と同じ画像" : "", Import.Bytes / 1024, Import.Note,
                CopyMs, Import.DecodeMs, Import.WriteMs, TotalMs, MemBeforeMb, MemAfterMb, PeakBeforeMb, PeakAfterMb);
    }
}
