/*
 * Runs the live test `reps` times against a peer, and each run is stopped in the mode picked
 * for it: mac (hold from this side), esc (key) or phone (wait for the peer). Each run starts a
 * receive with `LiveRecvUiAsync`, then polls `_ln` and `ln.Recv` until the port is open and
 * connected. It checks that a short hold does not stop the run and measures the time from stop to
 * close. It then checks that the port is closed. Rows collect in `rows` and are written in
 * `finally`, so a partial table is saved even after an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using NorroRia.Media;        // PresenterInput
using NorroRia.Motion.Live;  // LiveWire

namespace NorroRia.Pages;

public partial class DemoPage: NorroRia.Rbfx.RbfxHostPage
{
    // ============================================================
    //  ライブの試しをくり返す（止め方＝mac／phone／esc を順に使う）
    //  mac＝こちらで押して止める／phone＝相手が止めるのを待つ（来なければこちらで止める）
    //  esc＝キーで止める
    //  成功の目安：止めた側が合う・止めてから 1 秒以内に閉じる・閉じた番号につなげない・
    //             1.0 秒の押しで止まらない。一件ごとに表にし、OK の回数を書く。
    // ============================================================
    public async Task LiveUiLoopAsync()
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // These parses run before the `try`, so invalid text throws out of the method and no
        // result files are written.
        int reps = int.Parse(EnvOr("ATOI_LIVE_UI_REPS", "10"), inv);
        double holdAfter = double.Parse(EnvOr("ATOI_LIVE_UI_HOLD_AFTER", "6"), inv);
        double peerWait = double.Parse(EnvOr("ATOI_LIVE_UI_PEER_WAIT", "40"), inv);
        string tag = EnvOr("ATOI_LIVE_TAG", "uiloop");
        var outDir = Path.Combine(VideoFitRoot(), "atoi_live_out", tag);
        Directory.CreateDirectory(outDir);
        // Old outputs are cleared first so a stale `done.txt` from an earlier run cannot be
        // mistaken for this run's finish.
        foreach (var old in new[] { "done.txt", "ui_loop.tsv", "summary.txt" })
            File.Delete(Path.Combine(outDir, old));
        File.Delete(Path.Combine(VideoFitRoot(), "atoi_live_out", "live_link.txt"));
        var rows = new List<string> {
            "回\t止めた側\tつながるまで秒\t短い押しで止まらない\t止めてから閉じるまでms\t閉じた番号につなげない\t結果" };
        int ok = 0;
        var modes = EnvOr("ATOI_LIVE_UI_MODES", "mac,phone").Split(',',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // 映るスライドをファイルから選ぶ
        string sl = Environment.GetEnvironmentVariable("ATOI_LIVE_SLIDES_FILES");
        if (!string.IsNullOrEmpty(sl))
        {
            // Relative entries in the semicolon list are resolved against `VideoFitRoot()`, and
            // rooted ones are kept as they are.
            var (okSl, labelSl) = LiveSlidesFromFiles(
                sl.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(f =>
                Path.IsPathRooted(f) ? f : Path.Combine(VideoFitRoot(), f)).ToList());
            Log(LU + $"スライドを選んだ：{(okSl ? "OK" : "NG")} {LiveSlidesLabel()} {labelSl}");
        }
        Log(LU + $"===== F-1 くり返し 開始：{reps} 回 =====");
        try
        {
        for (int rep = 1; rep <= reps; rep++)
        {
            _liveUiRep = rep;
            // Modes cycle by repetition. With "mac,phone", rep 3 gives (3-1)%2=0, which is mac. An
            // empty list makes the modulo throw, and that is logged by the catch.
            _liveUiRepMode = modes[(rep - 1) % modes.Length];
            string recvKey = Environment.GetEnvironmentVariable("ATOI_LIVE_RECV_KEY");
            double waitFrom = LiveWire.Now;
            // `waitFrom` is taken before the listen starts, so `connectSec` includes the time to
            // open the port as well as the time to connect.
            var listen = LiveRecvUiAsync(recvKey, 0, $"{tag}_{rep:00}");
            // 受け口が開くまで待つ
            var sw = Stopwatch.StartNew();
            // Waits up to 60 s for `_ln` to appear, and stops early if the listen task has already
            // finished.
            while (_ln == null && !listen.IsCompleted && sw.Elapsed.TotalSeconds < 60)
                await Task.Delay(50);
            var ln = _ln;
            if (ln == null)
            {
                rows.Add($"{rep}\t{_liveUiRepMode}\t-\t-\t-\t-\tNG 受け口を開けない");
                // The listen is awaited even on failure, so it has ended before the next
                // repetition.
                await listen;
                continue;
            }
            int port = ln.Recv.Port;
            // 相手がつながるのを待つ
            while (!ln.Recv.Connected && !listen.IsCompleted &&
                   LiveWire.Now - waitFrom < 60)
                await Task.Delay(50);
            double connectSec = LiveWire.Now - waitFrom;
            if (!ln.Recv.Connected)
            {
                // When no peer connects, the run is marked as stopped from this side and then
                // awaited.
                ln.StopAt = LiveWire.Now;
                ln.StopBy = "mac";
                await listen;
                rows.Add($"{rep}\t{_liveUiRepMode}\t-\t-\t-\t-\tNG つながらない");
                continue;
            }
            Log(LU + string.Create(inv, $"{rep} 回目：つながった（{connectSec:0.0} 秒）"));
            await Task.Delay(TimeSpan.FromSeconds(holdAfter));
            string okA = "-";
            if (_liveUiRepMode == "mac")
            {
                // 1.0 秒押し（止まらない）・2.3 秒押し（止まる）
                await LiveStopHold.SimulateHoldAsync(1.0);
                await Task.Delay(500);
                // The run counts as OK only if, 0.5 s after a 1.0 s hold, `_ln` is still set,
                // `StopBy` is still null and the link is still connected.
                okA = _ln != null && ln.StopBy == null && ln.Recv.Connected
                    ? "OK" : "NG";
                await LiveStopHold.SimulateHoldAsync(2.3);
            }
            else if (_liveUiRepMode == "esc")
            {
                // キーで止める：1.0 秒押し（止まらない）・2.3 秒押し（止まる）
                PresenterInput.RaiseEsc(true);
                await Task.Delay(1000);
                PresenterInput.RaiseEsc(false);
                await Task.Delay(500);
                okA = _ln != null && ln.StopBy == null && ln.Recv.Connected
                    ? "OK" : "NG";
                PresenterInput.RaiseEsc(true);
                await Task.Delay(2300);
                PresenterInput.RaiseEsc(false);
            }
            else
            {
                // 相手が止めるのを待つ（最大 peerWait 秒）
                var watch = Stopwatch.StartNew();
                while (!listen.IsCompleted && watch.Elapsed.TotalSeconds < peerWait)
                    await Task.Delay(50);
                if (!listen.IsCompleted)
                {
                    Log(LU + $"{rep} 回目：相手が止めない → こちらで止める");
                    await LiveStopHold.SimulateHoldAsync(2.3);
                }
            }
            var res = await listen;
            // Phone runs measure from `PeerStopSeenAt` and the others from `StopAt`. For example,
            // ClosedAt 12.40 and StopAt 12.10 give 300 ms. A null result gives NaN, which fails
            // the `<= 1000` test.
            double stopMs = res == null ? double.NaN
                : (_liveUiRepMode == "phone" ? (res.ClosedAt - res.PeerStopSeenAt) * 1000.0
                : (res.ClosedAt - res.StopAt) * 1000.0);
            // 閉じた番号にはもう入れない
            bool closed = !await CanConnectAsync(port);
            // If no `StopBy` was recorded, the stop is credited to the phone when the peer
            // stopped, and to "?" otherwise.
            string by = res?.StopBy
                        ?? (res?.Recv.PeerStopped != null ? "phone" : "?");
            // A key stop passes only when it is recorded as a "mac" stop.
            string want = _liveUiRepMode == "esc" ? "mac" : _liveUiRepMode;
            // In phone mode `okA` stays "-", so the short-hold check does not count against the
            // run.
            bool passed = by == want && stopMs <= 1000 && closed && okA != "NG";
            if (passed) ok++;
            rows.Add(string.Create(inv, $"{rep}\t{by}\t{connectSec:0.0}\t{okA}\t{stopMs:0}\t{(closed ? "OK" : "NG")}\t{(passed ? "OK" : "NG")}"));
            Log(LU + $"{rep} 回目：" + rows[^1].Replace('\t', ' '));
            await Task.Delay(2000);
        }
        }
        catch (Exception e) { Log(LU + $"例外: {e}"); }
        finally
        {
            string sum = $"F-1 くり返し {reps} 回・OK {ok} 回" +
                         "（止めた側が合う・止めてから 1 秒以内に閉じる・閉じた番号につなげない・1.0 秒の押しで止まらない）";
            Log(LU + sum);
            File.WriteAllLines(Path.Combine(outDir, "ui_loop.tsv"), rows);
            File.WriteAllLines(Path.Combine(outDir, "summary.txt"), new[] { sum });
            // `done.txt` is written last, so once it exists the table and summary are already
            // complete.
            await File.WriteAllTextAsync(Path.Combine(outDir, "done.txt"), DateTime.Now.ToString("O"));
            Log("[LiveUi] ===== F-1 くり返し 終了 =====");
        }
    }
}
