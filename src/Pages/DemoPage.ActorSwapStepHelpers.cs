/*
 * Helpers for on-device self-checks of a show page. The main step opens a slow pack so the
 * performer starts as the fallback. It then plays from the start, waits for the real performer to
 * be prepared and committed at the expected moment, and checks frame timing, stalls and memory
 * against fixed limits. The step relies on page state (_actorMoments, _presActorFirst,
 * PresActorLastSwap, _presActorFramesAfter, _clock) and on BeginActorStep running before
 * EndActorStep. Smaller helpers wait for the page to go idle, compute camera-cut edit windows,
 * render caption badges and build the slide-advance choice buttons.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using CommunityToolkit.Maui.Views;
using NorroRia.Media;
using NorroRia.Storage;
using NorroRia.Ui;
using NorroRia.Motion;
using NorroRia.Presentation;
using NorroRia.Localization;
using NorroRia.Rbfx;


namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
    // 自分の退避場所（OK/ の下）へ送る。
    private async Task<PresOpenResult> OpenPresLinkAsync(string path)
    {
        // Places the path under "/ok/" and wraps it as a parsed link with no title and the source
        // "direct".
        return await OpenPresLinkAsync(new PresLink.Parsed(TestPath("/ok/" + path), null, "direct"), true);
    }

    // 遅い置き場で既定の演者から始め、再生中に用意して want の所で替わるかを確かめる
    private async Task RunActorSwapStepAsync(string step, string moment, bool manual, Func<PresActorJob, Task> beforeWait, string want,
        string fallbackFace, string realFace)
    {
        // An unselected step returns before touching any shared state, so BeginActorStep and
        // EndActorStep are both skipped.
        if (!StepSelected(step)) return;
        BeginActorStep();
        // Only the moment under test is allowed for the swap, so job.Moment can later be compared
        // with want.
        _actorMoments = new HashSet<string> { moment };
        var opened = await OpenPresLinkAsync(PackPath("slow"));
        SetSlideManual(manual);
        var job = _presActorFirst;
        // The first check needs four things: the pack opened, a job exists, the job was built with
        // the fallback, and the visible face is the fallback face.
        Check(opened.Opened && job != null && job.UsingFallback && CurrentActorFaceId() == fallbackFace,
            $"{step}：遅い置き場では既定の演者で始まる（顔 {CurrentActorFaceId().Substring(0, 8)}…・既定で組んだ {job?.UsingFallback}）");
        if (job == null)
        {
            EndActorStep();
            SetSlideManual(false);
            return;
        }
        if (step == "camera") await Shot("D_既定の演者");

        // Rewinds to zero so preparation happens while playback runs from the start.
        SeekScene(0);
        // Ends early on success (Prep set) or on either failure (Result not Ok, PrepareFailed), so
        // a failure does not use up the whole wait; the check still demands Prep.
        var prepared = await WaitUntil(() => job.Prep != null || job.Result is { Ok: false } || job.PrepareFailed != null, 60);
        Check(prepared && job.Prep != null, string.Create(CultureInfo.InvariantCulture,
            $"{step}：再生中に揃って用意した（落とす {job.Result?.FetchMs} ms・揃ったのは始めてから {job.ReadyMs} ms・用意 {job.PreparedMs - job.PrepareStartMs} ms・場面 {_clock:0.0} 秒）"));
        // The optional hook runs after preparation and before waiting for the commit, so it can
        // act on the prepared job.
        if (beforeWait != null) await beforeWait(job);

        var committed = await WaitUntil(() => job.Committed, 60);
        Check(committed && job.Moment == want && CurrentActorFaceId() == realFace, string.Create(CultureInfo.InvariantCulture,
            $"{step}：{want} で替えた（替えた所 {job.Moment ?? "替えていない"}・場面 {job.CommitClock:0.000} 秒・この回 {job.CommitFrameMs} ms・暗転 {job.DipAtCommit:0.00}）"));
        // A slide-moment swap must land on a fully dark frame, with the dip at least 0.999.
        if (moment == "slide")
            Check(job.DipAtCommit >= 0.999f, $"{step}：替えたのは真っ黒のコマ（暗転 {job.DipAtCommit:0.00}）");

        // Video moments skip the per-frame swap checks. The wait is for the last swap record to
        // match this moment and for _presActorFramesAfter to go negative. The over-50 ms frame
        // count may exceed the baseline Item10 by at most 2, so a baseline of 3 allows 5.
        if (committed && moment != "video")
        {
            await WaitUntil(() => PresActorLastSwap is { } s && s.Item1 == job.Moment && _presActorFramesAfter < 0, 6);
            if (PresActorLastSwap is { } swap)
            {
                Check(swap.Item8 == 0 && swap.Item9 == 0, $"{step}：混ざったコマ {swap.Item8}・裸や欠け {swap.Item9}");
                Check(swap.Item2 <= 100, $"{step}：差し替えの 1 回 {swap.Item2} ms（100 ms 以下）");
                Check(swap.Item4 <= swap.Item10 + 2, string.Create(CultureInfo.InvariantCulture,
                    $"{step}：前後 2 秒の 50ms 超え {swap.Item4}・一番長い {swap.Item5:0.0}ms（差し替えのコマと次のコマ・用意の間を除く、問 PS131。比べは用意を始める前の 4 秒 {swap.Item10}、問 PS137）"));
            }
        }

        if (committed)
        {
            // Stall and memory figures are read only after the commit window has closed.
            await WaitUntil(() => CommitWindowClosed(job), 3);
            int maxStallFrames;
            double maxStallMs;
            // Android gets looser limits: 450 ms and 20 frames, against 250 ms and 8 frames
            // elsewhere.
            if (DeviceInfo.Platform == DevicePlatform.Android)
            {
                maxStallMs = 450;
                maxStallFrames = 20;
            }
            else
            {
                maxStallMs = 250;
                maxStallFrames = 8;
            }
            // A null PrepStall means no frames were counted during preparation, so it is logged
            // instead of failing a check.
            if (job.PrepStall is { } stall)
                Check(stall.Item2 <= maxStallFrames && stall.Item3 <= maxStallMs, string.Create(CultureInfo.InvariantCulture,
                    $"{step}：用意の間の止まり {stall.Item2} コマ（{stall.Item1} コマ中）・一番長い {stall.Item3:0.0}ms・シード→mdl {job.Prep?.MdlMs} ms（用意の前の 4 秒 {stall.Item5}・{stall.Item6:0.0}ms。目安 {maxStallFrames} コマ以下・{maxStallMs:0} ms 以下）"));
            else
                ActorLog(step + "：用意の間の止まりを数えられなかった（用意の間にコマが流れていない）");

            // The peak is the larger of the maximum during the step and the value after the
            // commit. For example, 600 MB before and a 720 MB peak gives +120 MB, which passes the
            // 150 MB limit.
            var peakMb = Math.Max(job.MemMaxDuring, job.MemAfterCommit.Item1);
            var beforeMb = job.MemBeforePrepare.Item1;
            Check(peakMb - beforeMb <= 150, string.Create(CultureInfo.InvariantCulture,
                $"{step}：メモリ 用意の前 {beforeMb:0}MB・用意から替えた後 2 秒までの一番多い所 {peakMb:0}MB（+{peakMb - beforeMb:0}MB、150MB 以下）・替えた後 {job.MemAfterCommit.Item1:0}MB"));
            // iOS adds an absolute ceiling of 1049 MB on the peak.
            if (DeviceInfo.Platform == DevicePlatform.iOS)
                Check(peakMb <= 1049, string.Create(CultureInfo.InvariantCulture,
                    $"{step}：メモリの一番多い所 {peakMb:0}MB は iPhone 12 の上限 2,098MB の半分（1,049MB）以下"));
        }

        EndActorStep();
        SetSlideManual(false);
        if (step == "camera") await Shot("D_替えた後");
    }

    private static bool HasResult(PresActorJob job) => job.Result != null;

    private static bool HasPrep(PresActorJob job) => job.Prep != null;

    private static bool IsCommitted(PresActorJob job) => job.Committed;

    private static Func<MakeupSettingStore.SettingEntry, bool> SettingIdIs(string id) => m => m.SettingId == id;

    // 復元・初期化・迎え・エンジンの準備が落ち着くまで（最長 60 秒）待ち、さらに quietMs 待つ
    private async Task WaitQuietAsync(int quietMs)
    {
        // Sleeps 500 ms first, then polls every 200 ms while any busy flag holds. After 60 s it
        // stops waiting without an error and still waits quietMs.
        var sw = Stopwatch.StartNew();
        await Task.Delay(500);
        while (sw.ElapsedMilliseconds < 60000
            && (_restoring || InitPathRunning || PendingLink != null || !RbfxReady || _player == null))
            await Task.Delay(200);
        await Task.Delay(quietMs);
    }

    private static string MakePackLink(Uri packUrl, string host, string title = null)
    {
        return PresLink.Make(packUrl, title, host);
    }

    private bool CutFitsProps(ScenePlayer.CameraCut c)
    {
        var view = c.View;
        if (view == null) return false;
        // A null view, an unknown view id, or an empty FitProps list all count as not fitting.
        var props = _views.FirstOrDefault(x => x.Id == view)?.FitProps;
        return props != null && props.Count > 0;
    }

    private static string CutLabel((string, double, ScenePlayer.CameraCut) p)
    {
        return string.Create(CultureInfo.InvariantCulture, $"{p.Item1} {p.Item2:0.00} 秒");
    }

    private IEnumerable<Vector3> FitPointsOrEmpty(string key)
    {
        // Turns a null result into an empty array so callers can enumerate it directly.
        return ScreenFitPoints(key) ?? Array.Empty<Vector3>();
    }

    // カットの編集窓の終わり（動きのあるカットは動き終わり＋余白、次のカットの少し手前まで）
    private double EditWindowEnd(List<ScenePlayer.CameraCut> cuts, ScenePlayer.CameraCut c)
    {
        var index = cuts.IndexOf(c);
        // The last cut's window runs up to the length of the show.
        var next = index + 1 < cuts.Count ? cuts[index + 1].At : _player.LengthSeconds;
        // A moving cut ends at the smaller of At + MoveTotalSeconds + pad and next − 0.05. A still
        // cut ends at the smaller of At + pad and the midpoint. With a pad of 1 s, a still cut at
        // 2.0 with the next cut at 3.0 ends at 2.5.
        if (c.MoveSeconds > 0)
            return Math.Min(c.At + c.MoveTotalSeconds + EditWindowPadSeconds, next - 0.05);
        return Math.Min(c.At + EditWindowPadSeconds, (c.At + next) / 2);
    }

    private static async Task HoldForCaptureAsync(int holdMs, string name)
    {
        // A non-positive hold returns without logging.
        if (holdMs <= 0) return;
        EdgeLog("撮って良い " + name);
        await Task.Delay(holdMs);
    }

    private static (byte[], int, int) RenderCaptionBadge(string text, SixLabors.Fonts.FontFamily family, int w, int h)
    {
        return CaptionLayout.RenderBadge(text, family, w, h, 0.042f);
    }

    private Button MakeSlideAdvanceButton(bool manual, Popup popup, Action<bool> choose)
    {
        // Marks the option that matches the current mode; that option gets the current prefix and
        // the selected chip colours.
        var current = manual == _slideManual;
        var button = new Button
        {
            Text = (current ? Str.Slides_PopupCurrent : "") + (manual ? Str.Slides_PopupManual : Str.Slides_PopupTime),
            FontSize = 15,
            Padding = new Thickness(8, 6),
            LineBreakMode = LineBreakMode.WordWrap,
        };
        // Each option gets its own automation id, so UI tests can tap it.
        button.AutomationId = manual ? "slide_advance_manual" : "slide_advance_time";
        button.BackgroundColor = Theme.ChipBg(current);
        button.TextColor = Theme.ChipText(current);
        button.Clicked += async (_, _) =>
        {
            // The choice is applied before the popup is closed.
            choose(manual);
            await PopupClose.SafeAsync(popup);
        };
        return button;
    }
}
