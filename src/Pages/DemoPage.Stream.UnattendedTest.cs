/*
 * Runs an unattended streaming test driven by settings read through EnvOr. It clears the previous
 * run's evidence in a per-tag folder, then starts the live receiver without awaiting it, and
 * treats the completion of that receiver task as the signal that the run has ended. Depending on
 * the settings it waits for the performer, a fixed delay or a remote board to start streaming.
 * Otherwise it starts the stream itself, fires scripted voice lines and optional forced
 * collections on a stopwatch, then simulates holding the stop control. Every exit path, including
 * early returns and caught exceptions, reaches the finally block, which scans for the stream key
 * and writes done.txt last.
 */
using System.Diagnostics;
using NorroRia.Media;
using NorroRia.Motion.Live;
using NorroRia.Rbfx;
using Microsoft.Maui.Controls;

// DemoPage — Live YouTube streaming and live receiver panel.
namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
    /// <summary>自動（ターミナル専用）— 実機配線の結線試験。
    /// 20 件自動テストと人が振る（Look.Live.TestAsync・bin / Stream.cs）は
    /// 信頼度がまるで違う。次段の結線特定のための試験で、
    /// そのために組む・人の Watch も入ったら格下げ（無差別に置かない）。
    /// このモードでは人の決め手行（配信ボタン）が
    /// 一行も出ない（確認モーダルは鍵を立て直すが隠しモードでは開かない）。
    /// MVFLOW_REC_RUN の同行流儀: M4 更新と RunCatch で確定させ、送信先は差し替える
    /// （通じないキーは "NG …" で名指し、成果物は stream に丸ごと残す）。
    /// 配線（ATOI_STREAM_*・Mono 側の doc_shot_mono サーバで試す）:
    ///   ATOI_STREAM_START = before|after（既定 before・演者が動く前/動き出したあとに始める）
    ///   ATOI_STREAM_VIA   = auto|video|board（既定 auto: 映像を見て始める→カメラ待ち）
    ///   ATOI_STREAM_SECONDS 既定 60（EDT 0:58 の秒）/ ATOI_STREAM_VOICE_SCRIPT 自動の声（例 18:童謡）
    /// 完了時に run 証拠（frames/state TSV は LiveNetRun が書く）＋stream 証拠（leak.txt・
    /// 音声ログ）を doc_shot 側へ出し、最後に done.txt を落とす（check.zsh の終了時刻読みが
    /// 足で待てる。Stream.cs の経験値を反映・57 秒送りきれて切られていた）。</summary>
    [global::System.Diagnostics.CodeAnalysis.SuppressMessage("Performance", "CA1416")]
    private async Task StreamTestAsync()
    {
        string tag = EnvOr("ATOI_LIVE_TAG", "stream");
        // Parsed with the invariant culture, so fractions use a dot. The default of 60 bounds the
        // self-started streaming loop and, in board mode, the wait of seconds plus 120.
        double seconds = double.Parse(EnvOr("ATOI_STREAM_SECONDS", "60"),
                                      System.Globalization.CultureInfo.InvariantCulture);
        string startAt = EnvOr("ATOI_STREAM_START", "before"); // 既定 before
        string outDir = Path.Combine(VideoFitRoot(), "atoi_live_out");
        // The directory must exist before the deletions below: File.Delete tolerates a missing
        // file but throws for a missing directory.
        Directory.CreateDirectory(outDir);
        // 差出し台帳も旧事（同行試験/前の送り計画）を引くので、計画と一緒に消す。
        File.Delete(Path.Combine(outDir, "live_link.txt"));
        string d = Path.Combine(outDir, tag);
        Directory.CreateDirectory(d);
        // Old evidence with the same tag is removed so that no reader mistakes a done.txt or TSV
        // from an earlier run for this one.
        foreach (string f in new[] { "done.txt", "summary.txt",
                                     "stream_frames.tsv", "stream_seconds.tsv", "leak.txt" })
            File.Delete(Path.Combine(d, f));
        Log(LST + $"===== F-4 配信 開始：{seconds:0} 秒・始める {startAt}・送り先 {StreamTestUrl ?? "YouTube（キーの置き場）"} =====");

        // M4 更新を間欠間隔（同行試験 6.8 秒）以下に固める — 音声：口グロが
        // 更新ごとで滑らかさの母数も——各秒目に並ぶ待ちが 6.6 秒まで出ていた
        // （stream_batches.log・試験の旧カーブ 31/sec＝更新待ちの重なり）。
        // 口グロは次の更新までの間 2.2 秒へ = 音声 12 Hz の容器を保つ。
        // 人の live は間欠流儀（MockMio）のままなので触らない。
        _liveUiRep = 1; _liveUiRepMode = "mac";
        _streamConfirmed = true;                 // 隠しモードは確認モーダルを開かない
        // キーの置き場から読んだ鍵（終了時に leak.txt を調べる）
        string? streamKey = StreamTestUrl == null ? StreamParts.Keys?.Get() : null;

        try
        {
            // スライドの指定があれば先に読み込む（; 区切り・相対パスは VideoFitRoot 基準）
            string slidesFiles = EnvOr("ATOI_LIVE_SLIDES_FILES", "");
            if (slidesFiles is { Length: > 0 })
            {
                var (ok, msg) = LiveSlidesFromFiles(slidesFiles.Split(';', StringSplitOptions.RemoveEmptyEntries)
                    .Select(f => Path.IsPathRooted(f) ? f : Path.Combine(VideoFitRoot(), f)).ToList());
                Log(LST + $"スライドを選んだ：{(ok ? "OK" : "NG")} {LiveSlidesLabel()} {msg}");
                LiveSlidesPickButton.Text = LiveSlidesLabel();
            }
            // 受け口を先に開く（送出側が広場の接続中に受け口が無いと NG で落ちる）
            // ＝ 送出側は必ず広場で接続中のあと（あしらい/エコー確認は→bin）。
            var start = LiveRecvUiAsync(Environment.GetEnvironmentVariable("ATOI_LIVE_RECV_KEY"), 0, tag);
            var sw = Stopwatch.StartNew();
            while (_ln == null && !start.IsCompleted && sw.Elapsed.TotalSeconds < 60) await Task.Delay(50);
            var net = _ln;
            // This early return still runs finally, so done.txt is written even when no receiver
            // opened.
            if (net == null) { Log("[Stream] NG 受け口を開けない"); await start; return; }

            // ―― 始める前：演者の動き出し（体の高さ＋マカトン列の長さが見えるあと） ――
            // scene はここまでタイマーでしか進んでいなかった。
            // special も進めて 2.3 秒押す（人がボタンを押したのと同型）。タイムアウトは 2 分。
            if (startAt == "after")
            {
                // sw started before the receiver wait, so the 120 s limit counts from that moment.
                // If the condition is never met the loop breaks, streaming starts anyway, and the
                // elapsed time is logged.
                while (!net.Calibrated || _scene.LiveWeight <= 0.5)
                    if (!start.IsCompleted && sw.Elapsed.TotalSeconds < 120) await Task.Delay(100);
                    else break;
                Log(LST + string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"演者が動き出した（{sw.Elapsed.TotalSeconds:0.0} 秒）→ 配信を始める"));
            }
            // 固定遅延（同行図から工学判定）——見えない条件を待たない。
            // 準備完了の定義「体の高さ＋マカトン列が見える＋50px 床相当」が
            // マカトン以外（法規図=特殊語動作域高 80px・人体図=アクセント核/断音）の声で
            // 品質保証できない恐れ → 見えた瞬間は「開始点だと推測」列に落とし、
            // 固定遅延（条件ごとに計測して実装に数字）へ移行する。
            if (double.TryParse(EnvOr("ATOI_STREAM_WAIT_S", "0"),
                                System.Globalization.NumberStyles.Float,
                                System.Globalization.CultureInfo.InvariantCulture, out double wait) && wait > 0)
            {
                var wsw = Stopwatch.StartNew();
                // For example, ATOI_STREAM_WAIT_S=5 polls every 200 ms until 5 s pass. A
                // non-numeric or non-positive value skips the wait.
                while (wsw.Elapsed.TotalSeconds < wait && !start.IsCompleted)
                    await Task.Delay(200);
                Log(LST + string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"{wait:0} 秒待った（ATOI_STREAM_WAIT_S）→ 配信を始める"));
            }
            if (EnvOr("ATOI_STREAM_VIA", "auto") == "board")
            {
                // 目印入りで始まりを待つ（手の送信＝広場への決め手投下・50 秒で諦める）
                while (!StreamBusy && !start.IsCompleted && sw.Elapsed.TotalSeconds < 50) await Task.Delay(100);
                Log(LST + (StreamBusy ? "リモコンが配信を始めた" : "NG リモコンが配信を始めない"));
                // 目印入りあり/なし共通: 60 秒 + 受領（max 6 秒/人）+ 止める 20 秒 + 窓。余白は広めに。
                var run = Stopwatch.StartNew();
                while (!start.IsCompleted && run.Elapsed.TotalSeconds < seconds + 120) await Task.Delay(200);
                if (!start.IsCompleted) { Log("[Stream] NG リモコンが止めない → 画面で止める");
                    await LiveStopHold.SimulateHoldAsync(2.3); }
            }
            else
            {
                // カメラを待たず押す（押した瞬間に 5 秒ロールが据わる＝ Stream.cs）
                if (!await StreamStartAsync("auto", confirm: false))
                { Log("[Stream] NG 配信を始められない"); net.StopAt = LiveWire.Now; net.StopBy = "mac"; await start; return; }
                // 音声自動：自分の送出の t を針にして声を足す（オーバーレイレーン・画への影響なし——Stream.cs）
                var swv = Stopwatch.StartNew();
                // ついでに声を用意する：録音→登録→画の直前で結合まで＝ストアハウスの反復 GC が
                // 決め手・防護の同期窓を食うのを、食われないうちに済ませる（台 38 ms の根治）。
                // 場合分けで段を変えず常設（budget=0 で告知を足さない＝通常の配信は振る舞い不変）。
                if (EnvOr("ATOI_LIVE_VIDEO_SCRIPT", "0") == "1")
                    await LiveVideoScriptAsync(() => _stream?.AcceptsVideo == true || start.IsCompleted);
                // For example, "18:hello,5:hi" becomes (5,"hi") then (18,"hello") after sorting.
                // Entries without exactly one colon are dropped, and a non-numeric time throws
                // into the catch below.
                var beats = EnvOr("ATOI_STREAM_VOICE_SCRIPT", "").Split(',', StringSplitOptions.RemoveEmptyEntries)
                    .Select(x => x.Split(':')).Where(x => x.Length == 2)
                    .Select(x => (at: double.Parse(x[0], System.Globalization.CultureInfo.InvariantCulture), text: x[1]))
                    .OrderBy(a => a.at).ToList();
                // 間引いた IL GC を宣言した秒で撃つ（Concurrent GC の後段積みを配信の外で消す＝
                // 訪問感じません計測器の足跡点検・frame3708 の 31 ms）。
                // 通常配信は budget=0 で弾をそのまま手前に流す — 場合分けで段を変えず常設
                // （この mac 計測の IL-only が遅送り 93/85 bins を消した — 2026-07-16）。
                double gcEvery = double.TryParse(EnvOr("ATOI_STREAM_GC_EVERY_S", "0"),
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double g) ? g : 0;
                double nextGc = gcEvery;
                while (swv.Elapsed.TotalSeconds < seconds && !start.IsCompleted)
                { await Task.Delay(200);
                    // nextGc advances by a fixed step rather than from the current time. With 10,
                    // collections fire at the first 200 ms tick at or after 10, 20 and 30 s,
                    // without drift.
                    if (gcEvery > 0 && swv.Elapsed.TotalSeconds >= nextGc)
                    { GC.Collect(); GC.WaitForPendingFinalizers(); GC.Collect(); nextGc += gcEvery; } // 宣言した秒に IL-only
                    // Drains every beat whose time has passed, so several beats due within one 200
                    // ms tick all fire, in time order.
                    while (beats.Count > 0 && swv.Elapsed.TotalSeconds >= beats[0].at)
                    { StreamSetVoice(beats[0].text, "自動"); beats.RemoveAt(0); } }
                Log(LST + string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"{swv.Elapsed.TotalSeconds:0} 秒たった → 画面の「止める」を 2 秒押す"));
                // Skipped when the receiver has already finished, since the stop would then have
                // nothing to act on.
                if (!start.IsCompleted) await LiveStopHold.SimulateHoldAsync(2.3);
            }
            // 上限 20 秒で必ず落とす（止め方を間違えない）
            await start;
            var end = Stopwatch.StartNew();
            while (_stream != null && end.Elapsed.TotalSeconds < 20) await Task.Delay(100);
            Log(LST + (_stream == null ? "配信は終わった" : "NG 20 秒たっても配信が終わらない"));
        }
        catch (Exception ex)
        {
            // The exception is logged and not rethrown, so the method completes normally and
            // finally still writes the evidence.
            Log(LST + $"例外: {ex}");
        }
        finally
        {
            // ―― 証拠の echo 確定：Stream.cs が書く leak.txt は消去（Record）で
            // 飲まれて echo に出ない＝ test が特性として弾かない（→bin TestIsProperty）。
            // 落とすたびに開いて読む（mio:// は VideoFitRoot/mio_music に出る）。
            if (streamKey is { Length: > 0 } key) StreamLeakScan(key, d);
            // Written last, holding the local time in round-trip "O" format, so its presence marks
            // that the evidence for this tag is complete.
            await File.WriteAllTextAsync(Path.Combine(d, "done.txt"), DateTime.Now.ToString("O"));
            Log("[Stream] ===== F-4 配信 終了 =====");
        }
    }

    /// <summary>
    /// 動画の頁の自動（ATOI_LIVE_VIDEO_SCRIPT=1）：<paramref name="ready"/> まで待ち、配信が画を受けていれば
    /// 動画のある頁を順に開いて終わりまで流す。
    /// </summary>
    private async Task LiveVideoScriptAsync(Func<bool> ready)
    {
        var sw = Stopwatch.StartNew();
        while (!ready() && sw.Elapsed.TotalSeconds < 60) await Task.Delay(100);
        if (_stream?.AcceptsVideo != true) { Log(LVD + "NG 配信が始まらないので動画を流さない"); return; }
        foreach (var page in _liveVideos.Keys.OrderBy(p => p).ToList())
        {
            LiveVideoOnPage(page, "自動");
            var run = Stopwatch.StartNew();
            while (_lvPlayer is { Ended: false } && run.Elapsed.TotalSeconds < 300) await Task.Delay(200);
            Log(LVD + $"{page} 頁の動画（自動）：" + (_lvPlayer?.Summary() ?? "畳まれた"));
        }
    }
}
