/*
 * Handles three jobs on the clothing design page: importing fabric images, preparing the body,
 * pattern and 3D drape in order, and running self-check helpers. PrepareAsync bumps _prepareGen on
 * every call and compares it at each checkpoint, so a newer call makes older ones stop early. It
 * waits on _opGate before the heavy steps and releases it in finally. PickPatternImageAsync either
 * applies the image to every look through EditLooks or stores a one-point motif in _fabric, then
 * schedules a repaint. The check helpers wait for _wide or the _fabricRepaints counter to change.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Threading.Tasks;
using NorroRia.Localization;
using NorroRia.Rbfx;
using NorroRia.Services;
using NorroRia.Ui;
using NorroRia.Utilities;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Layouts;
using NorroRia.Pattern;
using NorroRia.Pattern.Fabric;
using Color = Microsoft.Maui.Graphics.Color;

namespace NorroRia.Pages;

public partial class ClothingDesignPage : RbfxHostPage, IChromePage
{
    /// <summary>画像を取り込み、柄として全体に敷くか、ワンポイントとして最初の対象の駒の中央に置く。</summary>
    async Task PickPatternImageAsync(bool onePoint)
    {
        var picked = await UserPatternPicker.PickAndImportAsync(this, Notice, onePoint ? "衣装の頁・ワンポイント" : "衣装の頁・柄");
        if (picked == null)
            return;
        // Kept so checks can inspect the most recent import.
        LastImportForCheck = picked;
        string dest = picked.Import.Name;
        if (!onePoint)
        {
            _fabThumbColor = null;
            EditLooks(fl => SetImage(fl, dest), "画像を柄に（" + dest + "）");
            return;
        }
        var targets = FabricTargets();
        // Takes the first piece, in FabricPieceIds order, that is also a fabric target. If none
        // matches, the image stays imported but nothing is placed.
        string? id = FabricPieceIds().FirstOrDefault(targets.Contains);
        if (id == null)
            return;
        var look = LookFor(id).Clone();
        var (x, y) = PieceCenterCm(id);
        // The motif is centred on the piece at a fixed 8 cm size. The modified clone is then
        // stored under id in _fabric.
        look.OnePoint = new FabricOnePoint { Image = dest, XCm = x, YCm = y, SizeCm = 8 };
        _fabric[id] = look;
        MarkDirty();
        RefreshFabricTab();
        Console.WriteLine($"[ClothingFabric] ワンポイントを置いた：{id}（{x:0.0}, {y:0.0} cm）{dest}");
        ScheduleFabricRepaint(300);
    }

    /// <summary>点検：画面の向きを替えて配置が切り替わるかを確かめ、元の向きに戻す。</summary>
    async Task RotationCheckAsync()
    {
        // Setting this variable to "0" skips the rotation check entirely.
        if (Environment.GetEnvironmentVariable("EVSALIA_CLOTHCHECK_ROTATE") == "0")
            return;
        var window = Application.Current?.Windows.FirstOrDefault();
        // Saved so the final orientation request can restore the window. Without a window both
        // sides are 0.
        var size = (window?.Width ?? 0, window?.Height ?? 0);
        // A null _wide counts as not wide, both here and in later comparisons.
        bool wideBefore = _wide.GetValueOrDefault();
        ChromeCheck.RequestOrientation(false, window, null);
        // Waits for the layout flag to flip, then gives the layout a fixed 1.5 s to settle.
        await WaitAsync(() => _wide.GetValueOrDefault() != wideBefore, 6);
        await Task.Delay(1500);
        // An unchanged layout is only logged, as a device that cannot rotate, rather than reported
        // through Ok.
        if (_wide.GetValueOrDefault() == wideBefore)
            CLog($"[ClothingCheck] 向きを替えても配置が同じ（{(_wide.GetValueOrDefault() ? "広い" : "縦")}・頁 {Width:0}×{Height:0}。この端末は回せない）");
        else
            Ok($"向きを替えた配置：{(_wide.GetValueOrDefault() ? "広い（左に操作・右に見る所）" : "縦（見る所が上）")}・頁 {Width:0}×{Height:0}・見る所 {CurrentViewMode}");
        await TabsAsync(_wide.GetValueOrDefault() ? "広い" : "縦長");
        await ViewModesAsync();
        ChromeCheck.RequestOrientation(true, window, size);
        await WaitAsync(() => _wide.GetValueOrDefault() == wideBefore, 6);
        await Task.Delay(1500);
    }

    /// <summary>人体・型紙・3D の服を順に作る。途中で次の準備が始まったら、そこで止める。</summary>
    async Task PrepareAsync()
    {
        using var work = HostWork();
        // Each later gen != _prepareGen check ends this run once another PrepareAsync has started.
        int gen = ++_prepareGen;
        ForgetSceneHandles();
        ForgetFabricFiles();
        await _targetReady.Task;
        // Returns before taking _opGate, so a stale run or one without a render target never holds
        // the gate.
        if (gen != _prepareGen || !RbfxInitialized || _target == null)
            return;
        await _opGate.WaitAsync();
        _preparing = true;
        _prepareStart = Stopwatch.GetTimestamp();
        Notice(Str.Cloth_Preparing);
        string result = "";
        bool ok = false;
        long bodyMs = 0, patternMs = 0, drapeMs = 0;
        try
        {
            try
            {
                _quietParams = true;
                await UpdateBodyDisplayAsync();
                await LoadSelectedRecipeAsync();
                var sw = Stopwatch.StartNew();
                await LoadBodyAsync(null, "利用者");
                bodyMs = sw.ElapsedMilliseconds;
                // A return inside the try still runs finally, which releases the gate. It also
                // skips the bookkeeping after finally, so Prepared is not signalled.
                if (gen != _prepareGen)
                    return;
                if (!_loadedBodyPattern.HasValue)
                {
                    result = "人体を読めない";
                    Notice(Str.Cloth_PrepareFailed);
                    goto prepareDone;
                }
                _frameDistance = OrbitDistance;
                sw.Restart();
                ok = await RedrawPatternCoreAsync();
                patternMs = sw.ElapsedMilliseconds;
                if (!ok)
                {
                    result = "型紙を作れない";
                    Notice(Str.Cloth_PatternFailed);
                    goto prepareDone;
                }
                if (gen != _prepareGen)
                    return;
                sw.Restart();
                await StartDrapeAsync(false);
                drapeMs = sw.ElapsedMilliseconds;
                _stale3d = false;
                AfterCloth3DBuilt();
                // Success in the end means at least one cloth panel was built.
                ok = _clothPanels != null && _clothPanels.Length > 0;
                result = ok ? "人体・型紙・3D" : "3D の服が出ない";
                Notice(ok ? "" : Str.Cloth_PreviewFailed);
            }
            catch (Exception ex)
            {
                result = "NG " + ex.Message;
                Notice(Str.Cloth_PrepareFailed);
            }
        }
        finally
        {
            _quietParams = false;
            _preparing = false;
            _opGate.Release();
            RebuildRecipeTabs();
        }
        // A superseded run leaves _prepared, _dirty and the Prepared result to the newer run.
        prepareDone:
        if (gen != _prepareGen)
            return;
        _prepared = ok;
        _dirty = false;
        UpdateTitle();
        // Timestamp ticks divided by Frequency give seconds. For example, 3 × Frequency ticks
        // shows as 3.0.
        double seconds = (double)(Stopwatch.GetTimestamp() - _prepareStart) / Stopwatch.Frequency;
        string line = $"{(ok ? "OK" : "NG")} 準備 {result}・{seconds:0.0} 秒（人体 {bodyMs}・型紙 {patternMs}・3D {drapeMs} ms）・体型 {BodyMeshLoader.Patterns[_selectedBodyIndex].BodyId}・服 {SelectedRecipeId()}・駒 {_generatedPieces.Length}・{ProcessMemory.Describe()}";
        Console.WriteLine("[ClothingPage] " + line);
        // TrySetResult makes any later completion of the same source a no-op.
        Prepared?.TrySetResult(line);
    }

    /// <summary>ボタンを押し、生地の描き直しが終わるまで待つ（結果と掛かった ms）。</summary>
    async Task<(bool, long)> PressAndWaitFabricAsync(Button? b)
    {
        if (b == null)
            return (false, 0);
        // The repaint count is read before pressing, so a repaint triggered by the press can be
        // detected against it.
        int before = _fabricRepaints;
        var sw = Stopwatch.StartNew();
        Press(b);
        bool done = await WaitFabricAsync(before, 60);
        return (done, sw.ElapsedMilliseconds);
    }
}
