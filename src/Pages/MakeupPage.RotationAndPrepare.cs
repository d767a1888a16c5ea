/*
 * Runs two checks on the makeup view: a rotation round trip, and preparing the chosen body, face
 * and makeup with a report of time and memory. PrepareAsync waits for the target, then picks the
 * body pattern and reloads faces. It loads the body alone when there are no faces, or face depth
 * plus a rebuilt body otherwise. A generation counter lets a newer call supersede an older one.
 * The finished report is logged and passed to Prepared. CheckRotationAsync flips the orientation,
 * waits for _wide to change, reports the layout, then restores the saved window size.
 */
using System.Diagnostics;
using NorroRia.Localization;
using NorroRia.Rbfx;
using NorroRia.Ui;
using NorroRia.Utilities;

namespace NorroRia.Pages;

public partial class MakeupPage : RbfxHostPage, IChromePage
{
    /// <summary>
    /// 向きを替えて、広い／縦の配置が切り替わるかを確かめ、元の向きに戻す。
    /// </summary>
    private async Task CheckRotationAsync()
    {
        // Setting this variable to "0" skips the whole rotation check.
        if (Environment.GetEnvironmentVariable("ATOI_MAKEUPCHECK_ROTATE") == "0") return;
        Window? window = Application.Current?.Windows.FirstOrDefault();
        (double, double) size = (window?.Width ?? 0d, window?.Height ?? 0d);
        bool wideBefore = _wide.GetValueOrDefault();
        ChromeCheck.RequestOrientation(false, window, null);
        await WaitAsync(() => _wide != wideBefore, 6d);
        // The extra pause lets the layout settle before Width and Height are reported.
        await Task.Delay(1500);
        // An unchanged _wide is logged as a device that cannot rotate, not reported through Ok.
        if (_wide == wideBefore)
            CLog($"[MakeupCheck] 向きを替えても配置が同じ（{(_wide.GetValueOrDefault() ? "広い" : "縦")}・頁 {Width:0}×{Height:0}。この端末は回せない）");
        else
            Ok($"向きを替えた配置：{(_wide.GetValueOrDefault() ? "広い（左に操作）" : "縦（3D が上）")}・頁 {Width:0}×{Height:0}");
        await TabsAsync(_wide.GetValueOrDefault() ? "広い" : "縦長");
        ChromeCheck.RequestOrientation(true, window, size);
        await WaitAsync(() => _wide == wideBefore, 6d);
        await Task.Delay(1500);
    }

    private async Task PrepareAsync()
    {
        using var work = HostWork();
        // An older call that sees gen changed after an await returns without setting _prepared or
        // Prepared.
        int gen = ++_prepareGen;
        await _targetReady.Task;
        // リボーンが動いている画面（初期化済み）でだけ（戻る遷移を挟んだら
        // 古い準備は飛ばす）。
        if (gen != _prepareGen || !RbfxInitialized) return;
        var target = _target;
        if (target == null) return;
        _preparing = true;
        _preparingGen = gen;
        _prepareStart = Stopwatch.GetTimestamp();
        Notice(Str.Makeup_Preparing);
        bool ok = false;
        string what;
        try
        {
            int bodyIndex = BodyMeshLoader.Patterns.ToList()
                .FindIndex(p => p.BodyId == target.BodyId);
            // A BodyId missing from Patterns falls back to pattern 0.
            _bodyIndex = bodyIndex >= 0 ? bodyIndex : 0;
            ReloadFaces(target.FaceId);
            if (_faces.Count == 0)
            {
                ok = await LoadBodyAsync(null);
                what = "顔データが無いので体だけ";
                Notice(Str.Makeup_NoFace);
            }
            else
            {
                LoadDepthFromFace(_faces[_faceIndex]);
                ok = await RebuildBodyAsync(true);
                what = ok ? "体・顔・メイク" : "準備できない";
                Notice(ok ? "" : Str.Makeup_PrepareFailed);
            }
        }
        catch (Exception ex)
        {
            what = "NG " + ex.Message;
            Notice(Str.Makeup_PrepareFailed);
        }
        finally { if (gen == _preparingGen) _preparing = false; }
        // A run superseded by a newer preparing run leaves _preparing to it and publishes nothing.
        if (gen != _prepareGen) return;
        _prepared = ok;
        // Ticks divided by Frequency give seconds: a gap of 3 × Frequency prints "3.0".
        double sec = (double)(Stopwatch.GetTimestamp() - _prepareStart) / Stopwatch.Frequency;
        string detail = $"{(ok ? "OK" : "NG")} 準備 {what}"
            + $"・{sec:0.0} 秒"
            + $"・体型 {BodyMeshLoader.Patterns[_bodyIndex].BodyId}"
            + $"・顔 {(_faces.Count > 0 ? _faces[_faceIndex].DisplayName : "—")}"
            + $"・メイク {_displayName}"
            + $"・{ProcessMemory.Describe()}";
        Console.WriteLine($"[MakeupPage] {detail}");
        // TrySetResult leaves an already completed Prepared unchanged instead of throwing.
        Prepared?.TrySetResult(detail);
    }
}
