/*
 * Streams the rendered stage and manages the broadcast around it. After each render pass,
 * StreamAfterTick works out which frame slot the session's elapsed time has reached. It reads the
 * picture, or takes a video frame, and blends a badge while the actor is hidden. It then submits
 * one buffer stamped for that slot and up to 30 skipped ones. _streamScreen moves from Soon to
 * Actor to End: StreamSetScreen hides or restores the actor, and StreamEndCheck stops the stream 5
 * seconds after End appears. StreamCleanupAsync is the single teardown: it restores scene and
 * pacing, writes summaries, clears the fields and then disposes the session. Alongside sit the
 * status label, key-store and key-leak checks, a per-frame JSON pose writer and the live UI
 * wiring.
 */
using System.Diagnostics;
using System.Globalization;
using System.Numerics;
using System.Text;
using NorroRia.Diagnostics;
using NorroRia.LiveStream;
using NorroRia.Localization;
using NorroRia.Media;
using NorroRia.Motion;
using NorroRia.Motion.Live;
using NorroRia.Rbfx;
using NorroRia.Ui;
using RbfxMauiHost.Native;
using System.Runtime.CompilerServices;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using Microsoft.Maui.Dispatching;

namespace NorroRia.Pages;

public partial class DemoPage
{
    // ---------- 配信ボタン ----------

    private void OnStreamConfirmYesClicked(object? sender, EventArgs e) => StreamConfirmEnd(true);
    private void OnStreamConfirmNoClicked(object? sender, EventArgs e) => StreamConfirmEnd(false);

    /// <summary>
    /// This is an async void handler, so every exception is caught and logged here rather than
    /// escaping to the UI thread.
    /// </summary>
    private async void OnStreamStartClicked(object? sender, EventArgs e)
    {
        // Nothing starts when the Live feature is locked for the current tier.
        if (TierLocked(Billing.Feature.Live)) return;
        try { await StreamStartAsync("mac", confirm: true); }
        catch (Exception ex) { Log($"{LST}始める例外：{ex}"); }
    }

    // ---------- 描き込み ----------

    protected override void AfterScreenTick() => StreamAfterTick();

    /// <summary>本線の 1 周のあと、配信の目盛りに来た画を読んで送る。
    /// 抜けた目盛りは同じ画で埋める（多くて 30 枚）。演者を隠している間は札の字を重ねる。</summary>
    private void StreamAfterTick()
    {
        // Working on a local copy keeps this pass consistent even if cleanup sets _stream to null
        // meanwhile.
        var s = _stream;
        if (s is null || !_streamCapture) return;
        double now = LiveWire.Now;
        // The status label is rebuilt at most every 0.5 seconds, not on every render pass.
        if (now - _streamUiAt > 0.5)
        {
            _streamUiAt = now;
            StreamUiTick(s);
        }
        // Teardown is fire-and-forget. StreamCleanupAsync's interlocked flag turns overlapping
        // calls into no-ops.
        if (s.Now == StreamSession.State.Failed)
        {
            _ = StreamCleanupAsync("切れた");
            return;
        }
        // The Soon screen gives way to the actor once the live run is calibrated and the scene's
        // live weight is above one half.
        if (_streamScreen == StreamScreen.Soon && _ln is { Calibrated: true } && _scene.LiveWeight > 0.5)
            StreamSetScreen(StreamScreen.Actor, "演者が動き出した");
        // When the session is not taking video or is holding a frame, nothing is captured, but the
        // end timer still runs.
        if (!s.AcceptsVideo || s.Holding)
        {
            StreamEndCheck();
            return;
        }

        // Slot example: at 30 fps and 1234 ms elapsed, floor(1234 * 30 / 1000) = floor(37.02) =
        // 37.
        long slot = (long)Math.Floor(s.ElapsedMs * s.Fps / 1000.0);
        // A render pass faster than the stream rate lands in an already-sent slot and is skipped.
        if (slot <= _streamLastSlot) return;
        long first = slot;
        // Gap example: the last slot was 37 and now it is 41, so gaps rises by 1, missing by 3 and
        // first = max(38, 11) = 38. After a long stall (last 10, now 100), first = max(11, 70) =
        // 70, so at most 31 stamps go out.
        if (_streamLastSlot >= 0 && slot > _streamLastSlot + 1)
        {
            _streamSlotGaps++;
            _streamSlotMissing += (int)(slot - _streamLastSlot - 1);
            first = Math.Max(_streamLastSlot + 1, slot - 30);
        }
        // The slot is marked as used before the buffer rent and read. A failure below drops this
        // slot instead of retrying it on the next pass.
        _streamLastSlot = slot;
        if (!s.TryRentBuffer(out var buf)) return;

        long t0 = Stopwatch.GetTimestamp();
        int w = s.Width, h = s.Height;
        // When LiveVideoStreamFrame fills the buffer from video, the stage capture and badge blend
        // are skipped.
        bool video = LiveVideoStreamFrame(s, slot, buf);
        if (!video)
        {
            var r = RbfxBridge.CaptureReadRgba(buf, out w, out h);
            // The rented buffer goes back on any read failure or size mismatch. The post-increment
            // counts every failure, but only the first three are logged.
            if (r != RbfxApiResult.Ok || w != s.Width || h != s.Height)
            {
                s.ReturnBuffer(buf);
                if (_streamReadFails++ < 3) Log($"{LST}画を読めない（{r}：{RbfxBridge.GetLastError()}）");
                return;
            }
            // A badge is blended only on Soon or End screens, and only once StreamCaption has an
            // image.
            if (_streamScreen != StreamScreen.Actor && StreamCaption() is { } cap) StreamBlend(buf, w, h, cap);
        }
        double ms = Stopwatch.GetElapsedTime(t0).TotalMilliseconds;

        // Each covered slot gets a timestamp in ms, rounded. At 30 fps, slot 38 becomes
        // round(1266.67) = 1267. The same buffer carries all of them.
        var pts = new long[slot - first + 1];
        for (long i = first; i <= slot; i++) pts[i - first] = (long)Math.Round(i * 1000.0 / s.Fps);
        // Only the extra copies count as filled, not the slot that was actually read.
        _streamFilled += pts.Length - 1;

        // Once the End screen has been up longer than 0.3 s, this buffer is held from the
        // next slot on. Later passes then take the Holding branch above and only check the end
        // timer.
        if (_streamScreen == StreamScreen.End && !s.Holding && _streamThanksImg.HasValue
            && !double.IsNaN(_streamEndAt) && LiveWire.Now - _streamEndAt > 0.3)
            s.HoldFrame(buf, slot + 1);
        s.SubmitVideo(buf, pts);
        _streamFrames++;

        // The 200000-entry caps bound the memory used by the per-frame statistics and rows.
        if (_streamReadMs.Count < 200000) _streamReadMs.Add(ms);
        // Reads over 50 ms go to StallProbe, with the start time converted from the timestamp to
        // seconds.
        if (ms > 50) StallProbe.Add("配信の画", (double)t0 / Stopwatch.Frequency, ms, "");
        // Each row holds slot, seconds since start, read ms, source (Video or the screen name),
        // and 1 when HiddenWhileKept is true or unknown.
        if (_streamFrameRows.Count < 200000)
            _streamFrameRows.Add(string.Create(CultureInfo.InvariantCulture,
                $"{slot}\t{now - _streamStartedWall:0.000}\t{ms:0.00}\t{(video ? "Video" : _streamScreen.ToString())}\t{(HostRuntimeState.HiddenWhileKept != false ? 1 : 0)}"));
        StreamEndCheck();
    }

    // ---- おわりの画の時計 ----

    /// <summary>終わりの画を出して 5 秒たったら止める</summary>
    private void StreamEndCheck()
    {
        // The stop fires 5 seconds after the End screen appeared. _streamStopping keeps it from
        // being issued twice.
        if (_streamScreen == StreamScreen.End && !double.IsNaN(_streamEndAt)
            && LiveWire.Now - _streamEndAt >= 5 && !_streamStopping)
        {
            _streamStopping = true;
            _ = StopStreamAsync("終わりの画の 5 秒の後");
        }
    }

    /// <summary>いまの画に重ねる札（演者を出している間は無し）</summary>
    private (byte[] Rgba, int W, int H)? StreamCaption() => _streamScreen switch
    {
        StreamScreen.Soon => _streamSoonImg,
        StreamScreen.End => _streamThanksImg,
        _ => null,
    };

    /// <summary>札を横の真ん中・縦 62% の所へ、アルファで重ねる</summary>
    private static void StreamBlend(byte[] dst, int w, int h, (byte[] Rgba, int W, int H) cap)
    {
        // Example for 1280x720 with a 600x100 badge: x0 = 340 and y0 = 446 - 50 = 396, so the
        // badge's centre sits at 62% of the height.
        int x0 = (w - cap.W) / 2;
        int y0 = (int)(h * 0.62) - cap.H / 2;
        for (int cy = 0; cy < cap.H; cy++)
        {
            int y = y0 + cy;
            // Badge rows and columns outside the frame are clipped, so a badge larger than the
            // frame cannot write out of range.
            if (y < 0 || y >= h) continue;
            for (int cx = 0; cx < cap.W; cx++)
            {
                int x = x0 + cx;
                if (x < 0 || x >= w) continue;
                // Both images are row-major RGBA at 4 bytes per pixel. dst must hold at least w *
                // h * 4 bytes.
                int si = (cy * cap.W + cx) * 4;
                int di = (y * w + x) * 4;
                // Only the colour channels are mixed and the destination alpha is left unchanged.
                // Example: badge 255 over 0 at alpha 128 gives (255 * 128) / 255 = 128.
                int alpha = cap.Rgba[si + 3];
                if (alpha == 0) continue;
                for (int k = 0; k < 3; k++)
                    dst[di + k] = (byte)((cap.Rgba[si + k] * alpha + dst[di + k] * (255 - alpha)) / 255);
            }
        }
    }

    private void StreamSetScreen(StreamScreen sc, string why)
    {
        // This returns early only when the screen is unchanged and the actor's hidden state
        // already matches it. A mismatch is corrected even for the same screen.
        if (_streamScreen == sc && (sc == StreamScreen.Actor) == !_streamHidActor) return;
        _streamScreen = sc;
        bool hide = sc != StreamScreen.Actor;
        // The actor is hidden only if the scene was not already hidden, and _streamHidActor
        // records that the stream did it. The stream therefore only ever unhides what it hid
        // itself.
        if (hide && !_streamHidActor && !_scene.BuildHidden)
        {
            _scene.BuildHidden = true;
            _streamHidActor = true;
        }
        else if (!hide && _streamHidActor)
        {
            _scene.BuildHidden = false;
            _streamHidActor = false;
        }
        // Badges are prepared without waiting. The call returns at once when both already exist.
        if (hide) _ = StreamPrepareCaptionsAsync();
        Log($"{LST}配信の画：{sc}（{why}）・演者 {(_streamHidActor ? "隠す" : "出す")}");
    }

    private async Task StreamPrepareCaptionsAsync()
    {
        if (_streamSoonImg.HasValue && _streamThanksImg.HasValue) return;
        try
        {
            var font = await CaptionFont.GetAsync(null);
            // The badge is sized to the session's frame, or to 1280x720 when no session exists.
            int w = _stream?.Width ?? 1280;
            int h = _stream?.Height ?? 720;
            // ??= keeps images already built. After an exception the missing one stays null and is
            // retried on the next non-actor screen.
            _streamSoonImg ??= CaptionLayout.RenderBadge(Str.Stream_Soon, font, w, h, 0.07f);
            _streamThanksImg ??= CaptionLayout.RenderBadge(Str.Stream_Thanks, font, w, h, 0.07f);
        }
        catch (Exception ex) { Log("[Stream] 字の札を作れない：" + ex.Message); }
    }

    /// <summary>ライブが止まったら、止まった時刻を覚えて終わりの画へ</summary>
    private void StreamLiveEnded(LiveNetRun run)
    {
        // Live runs ending while no stream is active are ignored.
        if (!StreamBusy) return;
        // Stop time comes from the local stop time, then the time the peer's stop was seen, then
        // the current time.
        _streamStopPressedAt = !double.IsNaN(run.StopAt) ? run.StopAt
            : !double.IsNaN(run.PeerStopSeenAt) ? run.PeerStopSeenAt
            : LiveWire.Now;
        StreamShowEnd("ライブが止まった（" + (run.StopBy ?? run.Recv.PeerStopped ?? "回しの終わり") + "）");
    }

    private void StreamShowEnd(string why)
    {
        // _streamEnding makes this one-shot per session, and StreamCleanupAsync resets it.
        if (_streamEnding || _stream is null) return;
        _streamEnding = true;
        _streamEndAt = LiveWire.Now;
        StreamSetScreen(StreamScreen.End, why);
        // The 5 shown here matches the 5-second wait in StreamEndCheck.
        StreamTop(Str.Stream_Ending(5.ToString(CultureInfo.InvariantCulture)), "#C62828");
        // A session not taking video (during reconnection) would never show the End screen, so it
        // is stopped at once.
        if (_stream is { AcceptsVideo: false } && !_streamStopping)
        {
            _streamStopping = true;
            _ = StopStreamAsync("つなぎ直しの間に止めた");
        }
    }

    // ---------- 録画と終わり ----------

    /// <summary>あとしまつは 1 回だけ。取り込みを閉じ、演者と画面の刻みを戻し、
    /// まとめを書いてから配信を閉じる。</summary>
    private async Task StreamCleanupAsync(string why)
    {
        // Only one cleanup runs at a time; overlapping calls return immediately. The flag is
        // cleared in finally so a later session can clean up too.
        if (Interlocked.Exchange(ref _streamCleaning, 1) == 1) return;
        try
        {
            var s = _stream;
            // Whether the session failed is read before anything is torn down; it decides the
            // failure message further down.
            bool failed = s?.Now == StreamSession.State.Failed;
            if (_streamCapture)
            {
                RbfxBridge.CaptureEnd();
                _streamCapture = false;
            }
            // The frame-aspect override is kept while an export is running.
            if (!_exporting) _frameAspectOverride = null;
            if (_streamHidActor)
            {
                _scene.BuildHidden = false;
                _streamHidActor = false;
            }
            _streamScreen = StreamScreen.Actor;
            HostRuntimeState.KeepRendering = false;
            StreamParts.KeepAwake?.Invoke(false);
            // This restores the frame pacing saved when the stream started, if one was saved.
            if (_streamPacingBefore is { } pacing)
            {
                RbfxHostPage.FramePacing = pacing;
                _streamPacingBefore = null;
                Log($"{LST}画面の刻みを戻した（{pacing}）");
            }
            if (s is not null)
            {
                // The summary is written before disposal, while the session's counters and rows
                // are still available.
                StreamSummary(s, why);
                s.AudioOverlay = null;
            }
            _streamVideoAudio = false;
            // _stream is cleared before the awaited dispose, so StreamAfterTick and the status
            // code see no stream right away.
            _stream = null;
            _streamEnding = false;
            _streamStopping = false;
            if (failed) StreamTop(Str.Stream_Failed(s?.FailReason ?? "?"), "#B71C1C");
            StreamUiRefresh();
            if (_ln is { } run) LiveBoardPublish(run, "配信");
            if (s is not null) await s.DisposeAsync();
        }
        finally
        {
            Interlocked.Exchange(ref _streamCleaning, 0);
        }
    }

    private void StreamSummary(StreamSession s, string why)
    {
        var ci = CultureInfo.InvariantCulture;
        // LatencyQuantiles's three results are used as median, 95th percentile and maximum read-plus-blend
        // time.
        var (mid, p95, max) = LatencyQuantiles(_streamReadMs);
        var lines = new List<string>
        {
            string.Create(ci, $"S 配信（{why}）：{s.Summary()}"),
            string.Create(ci, $"S 配信の画 読んだ {_streamFrames} 枚・目盛りの抜け {_streamSlotGaps} 回 {_streamSlotMissing} 枚（同じ画で埋めた {_streamFilled} 枚）・読めない {_streamReadFails}・読む＋重ねる 中央 {mid:0.00}・95% {p95:0.00}・最大 {max:0.00} ms・窓が隠れても描き続けた {HostRuntimeState.HiddenWhileKeptCount} 回"),
        };
        foreach (var line in lines) Log(LST + line);
        // With no output folder set, the summary goes to the log only.
        if (_streamOutDir.Length == 0) return;
        try
        {
            Directory.CreateDirectory(_streamOutDir);
            // The summary is appended across sessions, while the frame, second and mic files are
            // overwritten each time.
            System.IO.File.AppendAllLines(Path.Combine(_streamOutDir, "summary.txt"), lines);
            System.IO.File.WriteAllLines(Path.Combine(_streamOutDir, "stream_frames.tsv"), _streamFrameRows);
            // Enumeration is done under the same lock object as the session's list, so it does not
            // overlap with code that also locks that list.
            lock (s.SecondRows)
            {
                System.IO.File.WriteAllLines(Path.Combine(_streamOutDir, "stream_seconds.tsv"), s.SecondRows);
            }
            System.IO.File.WriteAllLines(Path.Combine(_streamOutDir, "mic_levels.tsv"),
                new[] { "配信の秒\t輪の標本\t届いた標本\t足りない" }.Concat(s.MicLevelRows));
        }
        catch (Exception ex) { Log("[Stream] まとめを書けない：" + ex.Message); }
    }

    // ---------- 状態・表示 ----------

    private void StreamUiTick(StreamSession s)
    {
        var ci = CultureInfo.InvariantCulture;
        // While ending, the label keeps the ending message set by StreamShowEnd.
        if (_streamEnding) return;
        switch (s.Now)
        {
            case StreamSession.State.On:
                // Uptime is clamped at zero and shown as m:ss. For example, 125 s reads "2:05".
                var up = TimeSpan.FromSeconds(Math.Max(0, LiveWire.Now - _streamStartedWall));
                StreamTop(Str.Stream_On($"{(int)up.TotalMinutes}:{up.Seconds:00}",
                    s.SendMbps.ToString("0.0", ci),
                    (s.VideoDroppedQueue + s.VideoDroppedOffline + s.VideoNoBuffer).ToString(ci)), "#C62828");
                break;
            case StreamSession.State.Retry:
                // ReconnectTries + 1 shows the number of the attempt now under way.
                StreamTop(Str.Stream_Retry((s.ReconnectTries + 1).ToString(ci)), "#F9A825");
                break;
        }
        string state = StreamStateName();
        // The live board is republished only when the state name changes, not on every tick.
        if (state != _streamLastState)
        {
            _streamLastState = state;
            if (_ln is { } run) LiveBoardPublish(run, "配信");
        }
    }

    /// <summary>
    /// The local ending flag takes precedence over the session's own state.
    /// </summary>
    private string StreamStateName() => _stream is null ? "off"
        : _streamEnding ? "ending"
        : _stream!.Now switch
        {
            StreamSession.State.Starting => "starting",
            StreamSession.State.On => "on",
            StreamSession.State.Retry => "retry",
            StreamSession.State.Ending => "ending",
            StreamSession.State.Failed => "failed",
            StreamSession.State.Ended => "ended",
            _ => "off",
        };

    /// <summary>配信が始まってからの秒（0.1 秒刻み）。回っていなければ -1</summary>
    private double StreamSinceSeconds => (_stream is { Running: true } && !double.IsNaN(_streamStartedWall))
        ? Math.Round(LiveWire.Now - _streamStartedWall, 1) : -1;

    /// <summary>抜けた枚数の合計</summary>
    private int StreamDropped => _stream is null ? 0
        : _stream.VideoDroppedQueue + _stream.VideoDroppedOffline + _stream.VideoNoBuffer;

    private void StreamUiRefresh()
    {
        bool busy = StreamBusy;
        StreamVoiceRefresh();
        // Start and settings stay disabled while a stream is busy.
        StreamStartButton.IsEnabled = !busy;
        StreamStartButton.Opacity = busy ? 0.45 : 1;
        StreamSettingsButton.IsEnabled = !busy;
    }

    /// <summary>ステージの上の字。hideAfter が正なら、その秒の後に隠す（前の隠しは取り消す）。
    /// 配信中は隠さない。</summary>
    private void StreamTop(string text, string color, double hideAfter = 0)
    {
        // Cancelling the earlier timer stops it from hiding text set later.
        _streamTopCts?.Cancel();
        StreamTopLabel.Text = text;
        StreamTopLabel.TextColor = color switch
        {
            "#B71C1C" or "#C62828" => Theme.DangerText,
            "#2E7D32" => Theme.Success,
            "#37474F" => Theme.Muted,
            _ => Color.FromArgb(color),
        };
        StreamTopLabel.IsVisible = true;
        // With zero or negative hideAfter, the text stays until it is replaced.
        if (hideAfter <= 0) return;
        var cts = _streamTopCts = new CancellationTokenSource();
        // The continuation runs on the default scheduler and posts the change to the main thread.
        // Even then the label is hidden only when no stream is busy.
        Task.Delay(TimeSpan.FromSeconds(hideAfter), cts.Token).ContinueWith(t =>
        {
            if (t.IsCanceled) return;
            MainThread.BeginInvokeOnMainThread(() =>
            {
                if (!StreamBusy) StreamTopLabel.IsVisible = false;
            });
        }, TaskScheduler.Default);
    }

    // ---------- キーの確かめ ----------

    /// <summary>キーの字が置き場・設定・足した所のファイルに残っていないかを探し、件数だけを書く</summary>
    private void StreamLeakScan(string key, string outDir)
    {
        // By default the scan covers the live output folder and the user's Library/Preferences
        // folder.
        var roots = new List<string>
        {
            Path.Combine(VideoFitRoot(), "atoi_live_out"),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Preferences"),
        };
        string? extra = Environment.GetEnvironmentVariable("ATOI_STREAM_LEAK_SCAN");
        // Extra folders can come from a semicolon-separated environment variable; empty entries
        // are dropped.
        if (!string.IsNullOrEmpty(extra)) roots.AddRange(extra.Split(';', StringSplitOptions.RemoveEmptyEntries));
        var (found, files) = StreamSession.LeakScan(key, roots);
        // Only file and hit counts are written, never the key. The extra-folder count is
        // everything beyond the two defaults.
        string line = $"④ キーの字を探した：{files} 個のファイル（置き場・設定{(roots.Count > 2 ? $"・ほか {roots.Count - 2} か所" : "")}）・見つかった {found} 件";
        Log(LST + line);
        // Failing to write the leak file is ignored; the result is already in the log.
        try { System.IO.File.WriteAllText(Path.Combine(outDir, "leak.txt"), line + "\n"); }
        catch (Exception) { }
    }

    /// <summary>キーの置き場に書く・読む・消すが通るかを、偽のキーで確かめる</summary>
    private void StreamKeyStoreCheck()
    {
        var keys = StreamParts.Keys;
        if (keys is null)
        {
            Log("[Stream] キーの置き場が無い");
            return;
        }
        // A store that already holds an entry is left untouched, because overwriting it could lose
        // a real key.
        if (keys.Has())
        {
            Log("[Stream] キーの置き場：もう入っている（本物かもしれないので試さない）");
            Log("[Stream] ===== キーの置き場 終了 =====");
            return;
        }
        // The probe is written, read back and cleared, and each step is reported separately. Clear
        // runs even when the write failed.
        const string probe = "dummy-test-key-not-real-0000";
        bool wrote = keys.Set(probe);
        bool read = keys.Get() == probe;
        keys.Clear();
        bool cleared = !keys.Has();
        Log($"{LST}キーの置き場：書く {(wrote ? "OK" : "NG")}・読む {(read ? "OK" : "NG")}・消す {(cleared ? "OK" : "NG")}");
        Log("[Stream] ===== キーの置き場 終了 =====");
    }

    private void StreamLeakScanCheck()
    {
        string root = VideoFitRoot();
        string? tag = Environment.GetEnvironmentVariable("ATOI_LIVE_TAG");
        // The output folder is named after the live tag variable, or "leak" when it is unset.
        string dir = Path.Combine(root, "atoi_live_out", string.IsNullOrEmpty(tag) ? "leak" : tag);
        Directory.CreateDirectory(dir);
        string? key = StreamParts.Keys?.Get();
        if (!string.IsNullOrEmpty(key)) StreamLeakScan(key, dir);
        else Log("[Stream] ④ キーが入っていない（探さない）");
        // done.txt is written with a round-trip timestamp even when no key was found, marking that
        // the check ran.
        System.IO.File.WriteAllText(Path.Combine(dir, "done.txt"), DateTime.Now.ToString("O"));
        Log("[Stream] ===== キーを探す 終了 =====");
    }

    // ---------- ライブの答え合わせ ----------

    /// <summary>体の節から見た骨の位置と向き、モーフの値を 1 行の JSON で書く</summary>
    private void WriteLiveTruth(StreamWriter w, double t, ScenePlayer.Frame frame)
    {
        var ci = CultureInfo.InvariantCulture;
        var scene = _scene;
        // Without the body node's world pose the whole line is skipped.
        if (RbfxBridge.NodeGetWorldPosition(scene.BodyNode, out var bodyPos) != RbfxApiResult.Ok
            || RbfxBridge.NodeGetWorldRotation(scene.BodyNode, out var bodyRot) != RbfxApiResult.Ok) return;
        // The inverse body rotation expresses bones in body space: the offset is rotated by it and
        // the rotation is pre-multiplied.
        var inv = Quaternion.Inverse(new Quaternion(bodyRot.X, bodyRot.Y, bodyRot.Z, bodyRot.W));
        var sb = new StringBuilder(8192);
        sb.Append(ci, $"{{\"t\":{t:0.######},\"bones\":{{");
        bool first = true;
        foreach (var (name, node) in scene.BoneNodes)
        {
            if (RbfxBridge.NodeGetWorldPosition(node, out var p) != RbfxApiResult.Ok
                || RbfxBridge.NodeGetWorldRotation(node, out var r) != RbfxApiResult.Ok) continue;
            var lp = Vector3.Transform(new Vector3(p.X - bodyPos.X, p.Y - bodyPos.Y, p.Z - bodyPos.Z), inv);
            var lr = inv * new Quaternion(r.X, r.Y, r.Z, r.W);
            // Each bone is written as [x, y, z, qx, qy, qz, qw] relative to the body. Bones whose
            // pose cannot be read are left out.
            sb.Append(first ? "" : ",").Append(ci,
                $"\"{name}\":[{lp.X:0.####},{lp.Y:0.####},{lp.Z:0.####},{lr.X:0.######},{lr.Y:0.######},{lr.Z:0.######},{lr.W:0.######}]");
            first = false;
        }
        sb.Append("},\"morphs\":{");
        first = true;
        // Morphs are written in ordinal key order so lines from different frames list them
        // identically.
        foreach (var (name, value) in frame.Morphs.OrderBy(x => x.Key, StringComparer.Ordinal))
        {
            sb.Append(first ? "" : ",").Append(ci, $"\"{name}\":{value:0.######}");
            first = false;
        }
        sb.Append("}}");
        w.WriteLine(sb.ToString());
    }

    // ---------- ライブの画面 ----------

    private bool LiveUiBusy => _liveUiMode != default || _liveRecvUi || _liveSendStarting || _ln is not null || StreamBusy;

    /// <summary>
    /// This is called once to wire the live controls. The handlers are added with +=, so calling it
    /// again would attach them twice.
    /// </summary>
    private void LiveUiInit()
    {
        LiveRecvButton.IsVisible = true;
        LiveSlidesInit();
        StreamUiInit();
        LiveStopHold.SetTexts(Str.Live_StopHold, Str.Live_StopHolding);
        LiveStopHold.Log = m => Log("[LiveUi] 止める：" + m);
        LiveStopHold.Completed += OnLiveStopCompleted;
        // A hold released too early shows the stop hint for two seconds.
        LiveStopHold.TooShort += (_, _) => _ = ShowStopHintAsync();
        PresenterInput.Esc += OnPresenterEsc;
        var tap = new TapGestureRecognizer();
        // Tapping the QR image flips it between large and small.
        tap.Tapped += (_, _) => LiveQrToggle(!_liveQrBig);
        LiveQrImage.GestureRecognizers.Add(tap);
    }

    private async Task ShowStopHintAsync()
    {
        LiveStopHint.IsVisible = true;
        await Task.Delay(2000);
        LiveStopHint.IsVisible = false;
    }
}
