/*
 * Prepares a performer's body swap once per job, ahead of need. It looks up the face by path and
 * an optional makeup setting, then awaits the scene's preparation with the selected wig. It stamps
 * timing and memory readings on the job. A result is discarded if OpenGen changed during the
 * await. Preparing is always cleared on exit.
 */
using System.Globalization;
using NorroRia.Utilities;
using NorroRia.Rbfx;
using NorroRia.Storage;

namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
    /// <summary>実演モード：演者の顔・化粧・カツラを使った体の差し替えを先に用意しておく</summary>
    private async Task<bool> PrepActorAsync(PresActorJob job)
    {
        // An existing Prep returns at once, so repeated calls do no work.
        if (job.Prep != null) return true;
        var p = _scene.Pattern; if (p == null) return false;
        // Captured before the await so that a reopened scene can be detected afterwards.
        var openGen = job.OpenGen;
        job.Preparing = true;
        job.PrepareStartMs = job.Since.ElapsedMilliseconds;
        job.MemBeforePrepare = ProcessMemory.Read();
        // Seeds the running peak with the starting reading's first item.
        job.MemMaxDuring = job.MemBeforePrepare.Item1;
        job.PrepWallStart = _presActorWall.Elapsed.TotalSeconds;
        var prepSw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            var face = FaceDataStore.List().FirstOrDefault(f => f.FaceId == job.RealFace);
            if (face == null) { job.PrepareFailed = $"演者の顔「{job.RealFace}」が見つからない"; ActorLog($"NG {job.PrepareFailed}"); return false; }
            var mk = job.RealMakeup;
            // A null makeup value means no setting, and the first entry matching either SettingId
            // or Name wins.
            var setting = mk == null
                ? null
                : MakeupSettingStore.List().FirstOrDefault(m => m.SettingId == mk || m.Name == mk);
            var (prep, fail) = await _scene.PrepareBodySwapAsync(p.Value, face, setting, SelectedWig);
            // This is checked before the null result, so a stale attempt is dropped without
            // recording PrepareFailed.
            if (openGen != job.OpenGen) { ActorLog($"{job.Ref.Actor}：用意の途中で場面を開き直したので、この用意は使わない"); return false; }
            if (prep == null) { job.PrepareFailed = fail; ActorLog($"NG 差し替えの用意ができない：{fail}"); return false; }
            job.Prep = prep;
            job.PreparedMs = job.Since.ElapsedMilliseconds;
            job.PrepWallEnd = _presActorWall.Elapsed.TotalSeconds;
            job.MemAfterPrepare = ProcessMemory.Read();
            ActorLog(string.Create(CultureInfo.InvariantCulture, $"{job.Ref.Actor}：差し替えの用意ができた {prepSw.ElapsedMilliseconds} ms（主スレッドのシード→mdl {prep.MdlMs} ms・先に作ったマテリアル {prep.MaterialMs} ms・{prep.FaceNote}・頭の形が変わる {prep.HeadShapeChanges}・カツラの押し出し {prep.WigPush?.Item3 ?? "なし"}）・メモリ {job.MemBeforePrepare.Item1:0}→{job.MemAfterPrepare.Item1:0}MB"));
            return true;
        }
        finally { job.Preparing = false; }
    }
}
