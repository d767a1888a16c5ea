/*
 * Receives live pose over the network, feeds the latest frame to the scene each tick and writes
 * logs and summaries. LiveRecvCheckAsync reads its settings from the environment and runs the
 * receive loop. LiveNetTick runs per frame on the shared _ln run: it updates calibration, tracks
 * drop-outs and the blend weight, then hands pose, morphs and weight to _scene. The board methods
 * work on the shared _lb state. LiveBoardStopped bumps its revision and publishes the stop.
 * LiveBoardSummary then detaches it and writes board.tsv and a summary line.
 */
using System.Text;
using Microsoft.Maui.Controls;
using NorroRia.Localization;
using NorroRia.LiveNet;
using NorroRia.Motion.Live;

namespace NorroRia.Pages;

public partial class DemoPage
{
    /// <summary>
    /// Adds the stop fields to the board's stored core JSON, or to an empty object if it does not
    /// parse. It bumps the revision, records the revision time and publishes the result. A later
    /// summary sees the final revision count.
    /// </summary>
    void LiveBoardStopped(LiveNetRun run)
    {
        var b = _lb; if (b is null) return;
        System.Text.Json.Nodes.JsonObject o;
        try { o = System.Text.Json.Nodes.JsonNode.Parse(b.Core) as System.Text.Json.Nodes.JsonObject ?? new System.Text.Json.Nodes.JsonObject(); }
        catch (System.Text.Json.JsonException) { o = new System.Text.Json.Nodes.JsonObject(); }
        o["live"] = "stopped"; o["stoppedBy"] = run.StopBy ?? run.Recv.PeerStopped ?? ""; o["stoppedByDevice"] = b.StoppedBy;
        o["stream"] = StreamStateName();
        b.Rev++; b.RevAt[b.Rev] = LiveWire.Now; o["rev"] = b.Rev; o["since"] = -1;
        b.Core = o.ToJsonString();
        run.Recv.PublishState(o.ToJsonString());
        Log(LB + $"状態 rev {b.Rev}：stopped（{o["stoppedBy"]}）");
    }


    void LiveBoardSummary(LiveNetRun run)
    {
        // Esc is no longer routed to the stop hold once the run is summarised.
        Media.PresenterInput.EscActive = false;     // 終わったら握りを返す

        // Formats one latency list as count, median, 95th percentile and maximum in invariant
        // culture. An empty list gives the "none" text rather than NaN values.
        string Q(List<double> v)
        {
            if (v.Count == 0) return "なし";
            var q = LatencyQuantiles(v);
            return string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{v.Count} 回 中央 {q.Med:0.0}・95% {q.P95:0.0}・最大 {q.Max:0.0} ms");
        }

        // Clearing _lb first means later board calls find null and return, so the summary is
        // written once.
        var b = _lb; if (b is null) return; _lb = null;
        var r = run.Recv;
        string line;
        // The row and timing lists are read under the Rows lock, the same lock object that guards
        // the rows.
        lock (b.Rows)
        {
            line = $"F 板 つないだ {r.BoardAccepted} 回・拒んだ {r.BoardRejected}・命令 {r.BoardCmds}（効かせた {b.Applied}・効かない {b.Ignored}・送り直し {r.BoardDups}）・押す→効いた {Q(b.PressToApply)}・状態が替わって板が描くまで {Q(b.Drawn)}（1 秒超 {b.Drawn.Count(x => x > 1000)}）・状態 rev {b.Rev}";
            // A failed file write is swallowed so that the summary line is still logged.
            try { File.WriteAllLines(Path.Combine(run.OutDir, "board.tsv"), b.Rows); } catch { }
        }
        Log(L3 + line);
        try { File.AppendAllLines(Path.Combine(run.OutDir, "summary.txt"), new[] { line }); } catch { }
    }


    /// <summary>
    /// Presenter・リモコンの Esc を 停止の握りへ渡す
    /// </summary>
    void OnPresenterEsc(bool down)
    {
        // Key events are ignored unless receive mode is active and the live panel is showing.
        if (_liveUiMode != LiveUiMode.Recv || !LivePanel.IsVisible) return;     // ライブのとき だけ使う
        Log("[LiveUi] Esc を" + (down ? "押した" : "離した"));
        if (down) LiveStopHold.PressExternal();
        else LiveStopHold.ReleaseExternal();
    }

    async Task LiveCameraCheckAsync()
    {
        Log(L2 + "===== ライブ L-2 開始 =====");
        try
        {
            Log(L2 + "NG この端末にはアプリの中の姿勢の検出が無い（Android・iOS だけ）");
        }
        catch (Exception e)
        {
            Log(L2 + $"例外: {e.GetType().Name}: {e.Message}\n{e.StackTrace}");
        }
        finally
        {
            Log(L2 + "===== ライブ L-2 終了 =====");
        }
    }

    async void OnLiveCameraClicked(object sender, EventArgs e)
    {
        if (TierLocked(NorroRia.Billing.Feature.Live)) return;
        StatusLabel.Text = Str.Live_Unavailable;
        await Task.CompletedTask;
    }

    void LiveCameraTick() { }

    void LiveCameraInitUi() { }

    static LiveOptions LiveNetOptions(double[] intrinsics)
    {
        string Env(string n, string d)
        {
            var v = Environment.GetEnvironmentVariable(n);
            return string.IsNullOrEmpty(v) ? d : v;
        }

        // Touch is on only for the exact value "1". The other switches are on for anything except
        // "0", so an empty or unset variable falls back to "1".
        var o = new LiveOptions { Touch = Env("ATOI_LIVE_TOUCH", "1") == "1" };
        // With ATOI_LIVE_RAY=0, null intrinsics are passed instead of the caller's array.
        o.Intrinsics = Env("ATOI_LIVE_RAY", "1") != "0" ? intrinsics : null;
        o.UpperWorld = Env("ATOI_LIVE_WORLD", "1") != "0";
        o.HandFlip = Env("ATOI_LIVE_HANDFLIP", "1") != "0";
        o.WithL3Env();
        var arm = Env("ATOI_LIVE_ARM", "1");
        // ARM values "1" and "2" set the same options. Any other value leaves ArmOrder and
        // ArmArmCm unchanged.
        if (arm == "1" || arm == "2")
        {
            o.ArmOrder = true;
            o.ArmArmCm = 4.0;
        }
        return o;
    }

    /// <summary>
    /// Drops non-finite values and sorts the rest, then picks ranks by index. With 10 values, the
    /// median is a[5] and the 95% rank is min(9, 9) = a[9]. With 100 values, they are a[50] and
    /// a[95]. With no finite input, all three are NaN.
    /// </summary>
    static (double Med, double P95, double Max) LatencyQuantiles(IEnumerable<double> src)
    {
        var a = src.Where(x => double.IsFinite(x)).OrderBy(x => x).ToArray();
        if (a.Length == 0) return (double.NaN, double.NaN, double.NaN);
        return (a[a.Length / 2], a[Math.Min(a.Length - 1, (int)(a.Length * 0.95))], a[a.Length - 1]);
    }

    async Task LiveRecvCheckAsync()
    {
        var culture = System.Globalization.CultureInfo.InvariantCulture;
        Log(L3 + "===== ライブ L-3 受ける 開始 =====");
        var tag = EnvOr("ATOI_LIVE_TAG", "recv");
        var outDir = Path.Combine(VideoFitRoot(), "atoi_live_out", tag);
        Directory.CreateDirectory(outDir);
        // Old done and error markers are removed before the run, so done.txt only ever marks this
        // run's end.
        foreach (var f in new[] { "done.txt", "error.txt" })
            File.Delete(Path.Combine(outDir, f));
        try
        {
            var secs = double.Parse(EnvOr("ATOI_LIVE_SECONDS", "120"), culture);
            var endIdle = double.Parse(EnvOr("ATOI_LIVE_RECV_END_IDLE", "0"), culture);
            // With no key set, 4 random bytes become an 8-character lowercase hex key.
            var key = EnvOr("ATOI_LIVE_RECV_KEY", Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(4)).ToLowerInvariant());
            var port = int.Parse(EnvOr("ATOI_LIVE_RECV_PORT", "0"), culture);
            // The default "nan" makes the later comparison always false, so the redo only fires
            // when a number is set.
            var redoAt = double.Parse(EnvOr("ATOI_LIVE_PREP_REDO_AT", "nan"), culture);
            var slideEvery = double.Parse(EnvOr("ATOI_LIVE_SLIDES_AUTO_S", "0"), culture);
            var slideNext = double.NaN;
            var slideDir = 1;
            var play = System.Diagnostics.Stopwatch.StartNew();
            await RunLiveNetAsync(tag: tag, outDir: outDir, key: key, port: port, ui: false, keep: run =>
            {
                var recv = run.Recv;
                // The first callback returns false to stop: once the time limit passes, or once
                // the link has been down longer than endIdle after a connection.
                if (play.Elapsed.TotalSeconds >= secs) return false;
                if (endIdle > 0 && run.HadConnection && !recv.Connected && LiveWire.Now - run.LastConnectedAt > endIdle)
                {
                    Log(L3 + $"切れて {endIdle:0} 秒たったので終える");
                    return false;
                }
                // Fires once, when the time since the first connection passes redoAt; resetting
                // redoAt to NaN disarms it.
                if (double.IsFinite(run.FirstConnectedAt) && LiveWire.Now - run.FirstConnectedAt > redoAt)
                {
                    redoAt = double.NaN;
                    recv.RedoPrep();
                    Log(L3 + "自動確認：「準備をやり直す」を押した");
                }
                // The timer starts on the first calibrated tick with slides on. Each step then
                // advances slideNext by one interval, so late ticks do not add drift.
                if (slideEvery > 0 && _liveSlidesOn && run.Calibrated)
                {
                    if (double.IsNaN(slideNext)) slideNext = LiveWire.Now + slideEvery;
                    else if (LiveWire.Now >= slideNext)
                    {
                        slideNext += slideEvery;
                        // Paging runs back and forth: it turns backward at the last page and
                        // forward again at page 1.
                        if (_liveSlidePage >= _liveSlideCount) slideDir = -1;
                        else if (_liveSlidePage <= 1) slideDir = 1;
                        Media.PresenterInput.Raise(slideDir > 0 ? Media.PresenterInput.Command.Next : Media.PresenterInput.Command.Previous, "auto");
                    }
                }
                return true;
            }, onOpened: run =>
            {
                // Logs a ready-made ATOI_LIVE_SEND value for every local address, using the bound
                // port and key.
                foreach (var addr in LiveReceiver.LocalAddresses())
                    Log(L3 + $"送り先の指定：ATOI_LIVE_SEND={addr}:{run.Recv.Port}:{key}");
            });
        }
        catch (Exception e)
        {
            Log(L3 + $"例外: {e.GetType().Name}: {e.Message}\n{e.StackTrace}");
        }
        finally
        {
            // Clearing _ln makes LiveNetTick return early from now on. done.txt is written even
            // after an exception.
            _ln = null;
            await File.WriteAllTextAsync(Path.Combine(outDir, "done.txt"), DateTime.Now.ToString("O"));
            Log(L3 + "===== ライブ L-3 受ける 終了 =====");
        }
    }


    void LiveNetTick()
    {
        var run = _ln; if (run is null) return;
        var now = LiveWire.Now;
        var culture = System.Globalization.CultureInfo.InvariantCulture;
        run.Ticks.Add(now);
        NorroRia.Diagnostics.StallProbe.Frame(now);
        // A frame taken on one tick has its latency recorded on the next. That entry holds the
        // frame's stat, the apply time and the next tick's time.
        if (run.Pending is { } lp)
        {
            run.Lat.Add((lp.Item1.Stat ?? lp.Item1, lp.Item2, now));
            run.Pending = null;
        }
        if (_scene.LiveUpper is not null) run.WriteMs.Add(_scene.LiveWriteMs);
        var recv = run.Recv;
        // While the link is up, each tick refreshes LastConnectedAt. FirstConnectedAt is set only
        // once.
        if (recv.Connected) { run.LastConnectedAt = now; run.HadConnection = true; if (double.IsNaN(run.FirstConnectedAt)) run.FirstConnectedAt = now; }
        var prep = recv.Prep;
        LivePrepShow(prep?.Current, false);
        LiveBoardTick(run);

        // 迎えを覚え直した・持っている当ては（別のカメラの座標だった）捨てる
        if (run.Loop.Epoch != run.Epoch)
        { run.Epoch = run.Loop.Epoch; if (run.Calibrated) Log(L3 + "当てを作り直した：校正し直す"); run.Calibrated = false; }
        var last = run.Loop.Latest;

        // Only a new sequence number is applied. The first frame that is neither calibrating nor
        // lost marks the run calibrated, and CalibratedAt is kept from the first time.
        if (last is not null && last.Seq != run.AppliedSeq)
        {
            run.AppliedSeq = last.Seq;
            run.Pending = (last, now);
            if (!last.Calib && !last.Lost && !run.Calibrated)
            { run.Calibrated = true; if (double.IsNaN(run.CalibratedAt)) run.CalibratedAt = now; Log(L3 + string.Create(culture, $"校正が終わった：当てに入る（{now - run.Start:0.00} 秒）")); }
        }

        // The feed counts as gone when the link is down, nothing has been received yet, or the
        // last frame is older than LiveNetGone.
        var gone = !recv.Connected || double.IsNaN(recv.LastRecv) || now - recv.LastRecv > LiveNetGone;
        // A change is logged and stored only after a connection has been seen and a frame
        // received. Until then, Gone keeps its old value.
        if (gone != run.Gone && run.HadConnection && !double.IsNaN(recv.LastRecv))
        {
            if (gone) { run.GoneSince = now; Log(L3 + string.Create(culture, $"切れた（{now - run.Start:0.00} 秒・最後のコマから {(double.IsNaN(recv.LastRecv) ? double.NaN : (now - recv.LastRecv) * 1000.0):0} ms・つなぎ {(recv.Connected ? "あり" : "なし")}）")); }
            else Log(L3 + string.Create(culture, $"戻った（{now - run.Start:0.00} 秒・切れていた {now - run.GoneSince:0.00} 秒・重み {run.Weight.W:0.00} から）"));
            run.Gone = gone;
        }

        var calibLost = gone || last == null || last.Lost;
        // A lost reason is reported only for a calibrated run whose latest frame is not a
        // calibration frame. Otherwise it is null, which logs as "found".
        var why = run.Calibrated && last != null && !last.Calib ? last.LostWhy : null;
        if (why != run.LostWhy) { Log(L3 + string.Create(culture, $"{(why == null ? "見つかった" : "見失い")}（わけ {run.LostWhy ?? "-"} → {why ?? "-"}・{now - run.Start:0.00} 秒・重み {run.Weight.W:0.00}）")); run.LostWhy = why; }

        // The weight takes in calibration and loss state each tick and is passed to the scene with
        // the latest pose and morphs. A null frame clears both.
        var w = run.Weight.Update(now, run.Calibrated, calibLost);

        _scene.LiveUpper = last?.Upper;
        _scene.LiveMorphs = last?.Morphs;
        _scene.LiveWeight = w;
        run.WeightRows.Add(string.Create(culture, $"{now - run.Start:0.0000}\t{w:0.0000}\t{(calibLost ? 1 : 0)}\t{(gone ? 1 : 0)}\t{(recv.Connected ? 1 : 0)}\t{(run.Calibrated ? 1 : 0)}\t{last?.Seq ?? 0}"));

        // The status text is refreshed at most every 0.5 s. The frame and tick rates are counts
        // over the last 2 s divided by 2, so 60 ticks give 30 per second.
        if (now - run.StatusAt > 0.5)
        {
            run.StatusAt = now;
            var recent = run.Ticks.Count(t => t > now - 2.0);
            var rps = run.Lat.Count(x => x.Item3 > now - 2.0) / 2.0;
            StatusLabel.Text = !recv.Connected ? Str.Live_RecvWaiting(recv.Port)
                : recv.HoldPrep ? Str.LiveBoard_RecvHold(recv.Device)
                : prep is { Finished: false } && !run.Calibrated ? Str.Live_RecvPrep(recv.Device)
                : !run.Calibrated ? Str.Live_RecvCalib(recv.Device)
                : Str.Live_RecvStatus(recv.Device, rps, recent / 2.0);
            if (run.Ui) LiveRecvPanelTick(run);
        }
    }
}
