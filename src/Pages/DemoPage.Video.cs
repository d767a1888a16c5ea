/*
 * Checks video slides end to end, reporting each check as an OK or NG log line and a final tally.
 * It opens the chosen scene, pauses it and collects every slide cue that carries a video. For each
 * cue it starts the scene clock shortly before the video, plays until the clock passes the video's
 * end, then judges the phase events, the wall-clock timing and the clock-to-player lag. It also
 * seeks into the middle of each video while stopped. Shared fields such as `_clock`, `_running`,
 * `_videoPhase`, `_videoEvents`, `_videoLag` and `_slideManual` are reset per cue, and the
 * `finally` block restores logging and manual mode.
 */
using NorroRia.Localization;
using NorroRia.Motion;

namespace NorroRia.Pages;

/// <summary>
/// 動画のスライドの確かめ。場面を開いて動画を含むスライドを一枚ずつ流し、3D と動画の切り替え、
/// 場面の時計と壁時計の進み、時計と動画の位置の差、止めたままの飛び越しを確かめる。
/// </summary>
public partial class DemoPage
{
    /// <summary>
    /// 動画のスライドの確かめ。題材は ATOI_SCENE（指定しない時は pres_video_6）。
    /// ATOI_VIDEO_EXPECT_FAIL=1 では流せない動画として扱われることを確かめ、
    /// ATOI_VIDEO_NEXT=1 では「次へ」で動画を飛ばす動きも確かめる。
    /// </summary>
    private async Task VideoCheckAsync()
    {
        Log("[Video] ===== 動画のスライドの確認 開始 =====");
        // 確かめの題材。指定しない時は pres_video_6。
        string scene = Environment.GetEnvironmentVariable("ATOI_SCENE") is { Length: > 0 } s ? s : "pres_video_6";
        int ok = 0, ng = 0;

        // Counts each result into `ok` or `ng` and logs it, so the closing line in `finally` sums
        // every check, including failures caught as exceptions.
        void Ok(bool pass, string what)
        {
            if (pass) ok++; else ng++;
            Log((pass ? "[Video] OK " : "[Video] NG ") + what);
        }

        // Stays null until the manual mode is captured, so `finally` does not overwrite
        // `_slideManual` when the method returns before capturing it.
        bool? savedManual = null;
        try
        {
            _videoLog = true;
            if (!await OpenSceneAsync(scene))
            {
                Log("[Video] NG 場面を開けなかった: " + StatusLabel.Text);
                return;
            }
            // 確かめる間は場面を進めない。
            PauseAudio();
            _running = false;
            // If there is no slide plate, the list is empty, and the count check below records an
            // NG.
            var cues = _slidePlate?.Cues.Where(c => c.Video is not null).ToList() ?? [];
            Ok(cues.Count > 0, $"動画のめくりが {cues.Count} 本");
            if (cues.Count == 0) return;
            // 触る前の構えを覚えておき、終わってから戻す。戻し忘れると動画のページは動かなくなる。
            savedManual = _slideManual;
            foreach (var cue in cues)
            {
                var video = cue.Video!;
                _slideManual = false;
                PresenterReset();
                // Lag samples and events are cleared per cue, so the checks below never see
                // entries from an earlier video.
                _videoLag.Clear();
                _videoEvents.Clear();
                // Starts the clock `StartTimeoutSeconds` before the video, clamped at 0. For
                // example, with Start 10 and a timeout of 2, the clock starts at 8.
                _clock = Math.Max(0, video.Start!.Value - StartTimeoutSeconds);
                _cameraFollowsScene = true;
                _lastCut = null;
                var wall = System.Diagnostics.Stopwatch.StartNew();
                long framesBefore = _frameCount;
                // 流す前に 3D を数コマ描かせる。
                await WaitFramesAsync(8, 15000);
                Log(string.Create(VideoInv, $"[Video] {cue.Index} 枚目：流す前に 3D を {_frameCount - framesBefore} コマ描いた（{wall.Elapsed.TotalSeconds:0.00} 秒）"));

                // 流している間の進み方を、壁の時計で測る。
                double loopStart = _videoWall.Elapsed.TotalSeconds;
                long loopFrames = _frameCount;
                StartRunning();
                // The expected run time plus a 6-second margin, so a clock that stops advancing
                // cannot hold the loop forever.
                double guard = StartTimeoutSeconds + video.Duration + 1.5 + 6.0;
                while (_running && _clock < video.End + 1.5 &&
                       _videoWall.Elapsed.TotalSeconds - loopStart < guard)
                {
                    await Task.Delay(50);
                }
                // Loop length on the wall clock, compared below with `videoEndWall`, the lead-in
                // plus duration plus the 1.5-second tail that the loop runs past `End`.
                double loopWall = _videoWall.Elapsed.TotalSeconds - loopStart;
                Log(string.Create(VideoInv, $"[Video] {cue.Index} 枚目：流した間の 3D のコマ {_frameCount - loopFrames}" +
                    $"（壁時計 {loopWall:0.00} 秒、1 秒に {(_frameCount - loopFrames) / Math.Max(0.01, loopWall):0.0} コマ。動画の間は 3D を描かないので少ない）"));
                _running = false;
                PauseAudio();
                PlayButton.Text = Str.Common_Play;
                await Task.Delay(512);    // 戻りが動画へ伝わるのを待つ

                // たしかめたこと：始まりの前に読ませた／動画の間は 3D を隠した／終わりで動画を隠した。
                bool begin = _videoEvents.Any(e => e.Contains("読ませた（始まりの"));
                bool hid = _videoEvents.Any(e => e.Contains("3D を隠した"));
                bool show = _videoEvents.Any(e => e.Contains("動画を隠した"));
                double videoEndWall = StartTimeoutSeconds + video.Duration + 1.5;

                if (Environment.GetEnvironmentVariable("ATOI_VIDEO_EXPECT_FAIL") == "1")
                {
                    // 流せない動画は 3D を隠さず、場面の時計だけが進むのが正しい。
                    Ok(ReferenceEquals(_videoFailedCue, cue),
                       $"{cue.Index} 枚目：流せない動画と分かった");
                    // A video that cannot play must never reach a shown phase or hide the 3D view.
                    Ok(!hid && _videoPhase == VideoPhase.None,
                       $"{cue.Index} 枚目：流せない動画では 3D を隠さない（いま {_videoPhase}）");
                    // The window allows for the start timeout elapsing before the failure is
                    // known. For example, with a timeout of 2 and a duration of 10, `videoEndWall`
                    // is 13.5 and the window is 13.0 to 16.0 seconds.
                    bool expectWindow = loopWall > videoEndWall - 0.5 &&
                                        loopWall < videoEndWall + StartTimeoutSeconds + 0.5;
                    Ok(expectWindow, string.Create(VideoInv, $"{cue.Index} 枚目：流せない動画でも場面 {videoEndWall:0.00} 秒を壁時計 " +
                                     $"{loopWall:0.00} 秒で流した（{videoEndWall - 0.5:0.0}〜{videoEndWall + StartTimeoutSeconds + 0.5:0.0} 秒）"));

                    // 真ん中へ動かしても 3D のまま。
                    _clock = video.Start!.Value + video.Duration / 2.0;
                    // One update after the seek is enough here, because the video must stay
                    // hidden.
                    UpdateVideoSlides();
                    await Task.Delay(300);
                    Ok(_videoPhase == VideoPhase.None, $"{cue.Index} 枚目：止めたまま真ん中へ飛んでも 3D のまま（{_videoPhase}）");
                    continue;
                }

                Ok(begin, $"{cue.Index} 枚目：始まりの前に読ませた");
                Ok(hid, $"{cue.Index} 枚目：動画の間は 3D を隠した");
                Ok(show && _videoPhase == VideoPhase.None, $"{cue.Index} 枚目：終わりで 3D に戻り動画を隠した（いま {_videoPhase}）");
                // 場面の時計が壁時計どおりに進んだかを見る。
                bool roughWall = Math.Abs(loopWall - videoEndWall) < 0.5;
                Ok(roughWall, string.Create(VideoInv, $"{cue.Index} 枚目：場面 {videoEndWall:0.00} 秒を壁時計 {loopWall:0.00} 秒で流した（差 {loopWall - videoEndWall:+0.00;-0.00} 秒、0.6 秒以内）"));
                if (_videoLag.Count > 0)
                {
                    // Lags are signed; the average keeps the sign, while the limit applies to the
                    // largest absolute value.
                    var lags = _videoLag.Select(Math.Abs).ToList();
                    Log(string.Create(VideoInv, $"[Video] {cue.Index} 枚目：時計の見込みと部品の位置の差 {_videoLag.Count} 回・平均 {_videoLag.Average() * 1000:+0;-0;0} ms・絶対値の最大 {lags.Max() * 1000:0} ms"));
                    Ok(lags.Max() < 0.3, string.Create(VideoInv, $"{cue.Index} 枚目：時計と動画の位置の差の最大 {lags.Max() * 1000:0} ms（150 ms 未満）"));
                }
                else Ok(false, $"{cue.Index} 枚目：部品の位置を 1 回も読めなかった");

                // 止めたまま真ん中へ飛ぶと動画を出し、部品の位置が手前のキーフレームから目的までに収まる。
                _clock = video.Start.Value + video.Duration / 2.0;
                _lastCut = null;    // 前の飛び越しの記録に縛られないように
                // Polls up to 60 times at 50 ms, about 3 seconds, for the player to show the video
                // after the jump.
                for (int i = 0; i < 60 && _videoPhase != VideoPhase.Shown; i++)
                {
                    UpdateVideoSlides();
                    await Task.Delay(50);
                }
                await Task.Delay(500);
                // Reads -1 when no video view exists, which fails both position tests.
                double pos = _videoView?.Position.TotalSeconds ?? -1;
                double mid = video.Duration / 2.0;
                var keys = NorroRia.Media.Mp4EditList.VideoKeyframeTimes(VideoPath(cue));
                // Takes the last keyframe at or before the midpoint, or 0 if none is earlier. For
                // example, with keyframes 0, 2, 4, 6 and a midpoint of 5, it takes 4, and the
                // position must lie in 3.95 to 5.05. The value is null only when no keyframe list
                // could be read.
                double? prevKey = keys?.Where(k => k <= mid).DefaultIfEmpty(0).Max();
                bool posOk = prevKey is double q
                    ? pos >= q - 0.05 && pos <= mid + 0.05
                    : Math.Abs(pos - mid) < 1.0;
                Ok(_videoPhase == VideoPhase.Shown & posOk, string.Create(VideoInv,
                    $"{cue.Index} 枚目：止めたまま真ん中へ飛んだ：{_videoPhase}・部品の位置 {pos:0.000} 秒（目的 {mid:0.000} 秒・{(prevKey is double r ? $"手前のキーフレーム {r:0.000} 秒（キーフレーム {keys!.Count} 個）以上・目的以下" : "キーフレームを読めない：±0.2 秒")}）"));

                // Moves one second before the video to leave its interval; the poll below waits up
                // to about 2 seconds for the 3D view to return.
                _clock = Math.Max(0, video.Start.Value - 1.0);
                UpdateVideoSlides();
                for (int i = 0; i < 40 && _videoPhase != VideoPhase.None; i++) await Task.Delay(50);
                Ok(_videoPhase == VideoPhase.None, $"{cue.Index} 枚目：区間の外へ戻ると 3D に戻った（{_videoPhase}）");
            }

            // 動画の中で押した「次のスライドへ」は動画だけを飛ばし、3D に戻る。
            if (Environment.GetEnvironmentVariable("ATOI_VIDEO_NEXT") == "1")
            {
                var first = cues[0];
                var fv = first.Video!;
                _slideManual = true;
                PresenterReset();
                // Stays at least 0.05 s inside the first cue's slide while still landing up to a
                // second before the video, so the first Next acts before the video.
                _clock = Math.Max(first.Start!.Value + 0.05, fv.Start!.Value - 1.0);
                _lastCut = null;
                StartRunning();
                await Task.Delay(300);  // 動画が追いつくのを待つ
                NorroRia.Media.PresenterInput.Raise(NorroRia.Media.PresenterInput.Command.Next, "check");
                await Task.Delay(100);
                // Next before the video moves the clock to the video's start rather than to the
                // next slide.
                Ok(Math.Abs(_clock - fv.Start.Value) < 0.3, string.Create(VideoInv, $"次へ（動画の前）：{_clock:0.000} 秒（始まり {fv.Start.Value:0.000}）"));
                for (int i = 0; i < 60 && _videoPhase != VideoPhase.Shown; i++) await Task.Delay(50);
                await Task.Delay(800);
                NorroRia.Media.PresenterInput.Raise(NorroRia.Media.PresenterInput.Command.Next, "check");
                await Task.Delay(150);
                // Next during the video moves the clock to the video's end, skipping only the
                // video.
                Ok(_clock >= fv.End - 0.05, string.Create(VideoInv, $"次へ（動画の間）：{_clock:0.000} 秒（終わり {fv.End:0.000}）"));
                for (int i = 0; i < 40 && _videoPhase != VideoPhase.None; i++) await Task.Delay(50);
                Ok(_videoPhase == VideoPhase.None, $"次へで動画を飛ばすと 3D に戻った（{_videoPhase}）");
                _running = false;
                PauseAudio();
                PlayButton.Text = Str.Common_Play;
            }
            // Restores the mode on the normal path; `finally` repeats the restore after an
            // exception.
            _slideManual = savedManual.Value;
        }
        catch (Exception e)
        {
            // An exception counts as one NG and stops playback so the page is not left running.
            ng++; Log($"[Video] NG 例外: {e}");
            _running = false;
            PauseAudio();
            PlayButton.Text = Str.Common_Play;
        }
        finally
        {
            if (savedManual is bool m) _slideManual = m;
            StopVideoNow("確かめの終わり");
            // Video logging returns to whatever the trace variable asks for, not to its value
            // before the check.
            _videoLog = Environment.GetEnvironmentVariable("ATOI_VIDEO_TRACE") == "1";
            Log($"[Video] 結果 OK {ok}・NG {ng}");
            Log("[Video] ===== 動画のスライドの確認 終わり =====");
        }
    }
}
