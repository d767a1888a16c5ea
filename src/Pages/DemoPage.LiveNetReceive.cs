/*
 * Opens a live motion receiver on a port, feeds it into a solve loop, and polls until the loop
 * reports an error or the caller's keep callback returns false. Assets are parsed once and cached
 * in _l1Assets, and the scene must open before the receiver starts. On exit it clears _ln and
 * closes the receiver, either through StopAsync with the recorded stop reason or by disposing it.
 * It then logs how long closing took, disposes the loop and resets the scene and play state. The
 * caller gets the run through onOpened once receiving starts, and again as the return value after
 * closing.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Threading.Tasks;
using NorroRia.LiveNet;
using NorroRia.Localization;
using NorroRia.Motion.Live;
using NorroRia.Motion.VideoFit;
using NorroRia.Rbfx;

namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
    /// <summary>
    /// 生の受け口を開いて解く輪を回し、エラーか keep が偽を返すまで流す。閉じた走りを返す（場面を開けなければ null）。
    /// </summary>
    async Task<LiveNetRun?> RunLiveNetAsync(string key, string outDir, string tag, int port, bool ui,
        Action<LiveNetRun>? onOpened, Func<LiveNetRun, bool> keep)
    {
        var sw = Stopwatch.StartNew();
        // The assets are read only on the first call, and later runs reuse the cached _l1Assets.
        if (_l1Assets == null)
        {
            var rig = await ReadPackageText("videofit/rig_h165_muscular.json");
            var vocab = await ReadPackageText("videofit/vocab_h165_muscular.json");
            var handR = await ReadPackageText("videofit/hand_model_R_h165_muscular.json");
            var handL = await ReadPackageText("videofit/hand_model_L_h165_muscular.json");
            var mesh = await ReadPackageText("videofit/body_mesh_h165_muscular.json");
            var rigdef = await ReadPackageText("bodies/rigdef-1.json");
            _l1Assets = VideoFitPipeline.Assets.FromJson(rig, vocab, handR, handL, mesh, rigdef);
        }
        // Both properties are read and discarded, so any work they do happens here rather than
        // during solving.
        _ = _l1Assets.TorsoField;
        _ = _l1Assets.FaceDepthRig;
        // Any value other than "0" turns this on, and so does an unset variable, because it falls
        // back to "1".
        LiveHandSide.ByArm = EnvOr("EVSALIA_LIVE_HANDSIDE", "1") != "0";

        var sceneId = LiveSceneId();
        // Nothing has started yet, so returning null here needs no cleanup.
        if (!await OpenSceneAsync(sceneId) || _player == null)
        {
            Log("[LiveL3] NG 場面を開けなかった: " + StatusLabel.Text);
            return null;
        }

        _clock = 0;
        _running = true;
        PlayButton.Text = Str.Common_Pause;
        LiveSlidesBegin(false);

        var loop = new LiveSolveLoop(_l1Assets, LiveNetOptions);
        var recv = new LiveReceiver(key, loop, outDir, tag)
        {
            Log = m => Log(L3 + m),
            PrepOn = EnvOr("EVSALIA_LIVE_PREP", "1") != "0",
        };
        // If Start throws, the loop and the play state are undone before rethrowing, so the caller
        // sees the failure.
        try
        {
            recv.Start(port);
        }
        catch
        {
            loop.Dispose();
            LiveSlidesEnd();
            _running = false;
            PlayButton.Text = Str.Common_Play;
            throw;
        }

        LivePrepPlace(LiveGuideLabel);
        LivePrepPlace(LivePrepRedoButton);
        // At most one redo button shows: the panel one when ui is true, the other when it is
        // false, and neither when prep is off.
        LivePrepRedoButton.IsVisible = recv.PrepOn && !ui;
        LivePanelRedoButton.IsVisible = recv.PrepOn && ui;
        _prepShown = null;
        Log(L3 + $"資産と場面 {sw.Elapsed.TotalMilliseconds:0}ms・場面 {sceneId}・置き場 {outDir}");

        var run = new LiveNetRun
        {
            Recv = recv,
            Loop = loop,
            OutDir = outDir,
            Start = LiveWire.Now,
            Ui = ui,
            Key = key,
        };
        _ln = run;
        LiveBoardAttach(run);
        onOpened?.Invoke(run);

        while (true)
        {
            // A stop or an error is noticed at most one delay late: StreamMaxFill with ui,
            // otherwise 100 ms.
            await Task.Delay(ui ? StreamMaxFill : 100);
            // The error check comes before keep, so an error is logged even when keep would also
            // stop.
            var error = loop.Error;
            if (error != null)
            {
                Log("[LiveL3] NG " + error);
                break;
            }
            if (!keep(run)) break;
        }

        _ln = null;
        StreamLiveEnded(run);
        // This is taken before the receiver closes, so it leaves out the closing time.
        var endedAt = LiveWire.Now;
        LiveBoardStopped(run);

        // A set StopBy means an explicit stop whose reason is passed to StopAsync; otherwise the
        // receiver is just disposed.
        if (run.StopBy is { } stopBy)
            await recv.StopAsync(stopBy);
        else
            await recv.DisposeAsync();

        run.ClosedAt = LiveWire.Now;
        // NaN means no stop press was recorded. Times are in seconds, so StopAt 10.2 and ClosedAt
        // 10.45 log 250 ms.
        if (!double.IsNaN(run.StopAt))
        {
            Log(L3 + string.Create(CultureInfo.InvariantCulture,
                $"受け口を閉じた：止めるを押し切ってから {(run.ClosedAt - run.StopAt) * 1000:0} ms（{run.StopBy}）"));
        }
        else if (recv.PeerStopped is { } peer)
        {
            Log(L3 + string.Create(CultureInfo.InvariantCulture,
                $"受け口を閉じた：相手が止めた（{peer}）・{(run.ClosedAt - run.PeerStopSeenAt) * 1000:0} ms"));
        }

        // The loop is disposed only after the receiver that was given it has closed.
        loop.Dispose();
        _scene.LiveUpper = null;
        _scene.LiveMorphs = null;
        _scene.LiveWeight = 1;
        LiveSlidesEnd();
        LivePrepShow(null, false);
        LivePrepRedoButton.IsVisible = false;
        LivePanelRedoButton.IsVisible = false;
        _running = false;
        PlayButton.Text = Str.Common_Play;
        LiveRecvSummary(run, endedAt);
        LiveBoardSummary(run);
        return run;
    }
}
