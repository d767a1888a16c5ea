/*
 * Rebuilds the demo scene after the 3D engine is recreated, and drives every rendered frame. A
 * restore abandons the old scene, bakes and crowd, and waits for in-flight scene work. It then
 * drops the old player and audio and starts a fresh assembler and animator. After that it tries a
 * pending link, falls back to the previously requested scene, or reassembles the current look. The
 * frame handler advances the clock before evaluating the pose. It then applies the pose to the
 * animator, body, garment and crowd, and finally refreshes lighting, slides, shadow and the
 * throttled labels.
 */
using System.Diagnostics;
using NorroRia.Appearance;
using NorroRia.Localization;
using NorroRia.Motion;
using NorroRia.Presentation;
using NorroRia.Rbfx;
using NorroRia.Storage;
using NorroRia.Studio;
using NorroRia.Ui;
using NorroRia.Utilities;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using Plugin.Maui.Audio;
using SixLabors.Fonts;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Drawing;
using SixLabors.ImageSharp.Drawing.Processing;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace NorroRia.Pages;

public partial class DemoPage
{
    /// <summary>3D が作り直された後の、組み立て直し。
    /// 開いた場面が覚えてある場面なら開き直し、見た目の組み立てなら今の見た目で組み直し、どちらでもなければ案内に戻す。
    /// 読み込んでいる間は _restoring を立てておく。</summary>
    private async Task RestoreAfterReinitAsync(PresLink.Parsed? link = null)
    {
        // The flag is cleared in finally, so it drops even when the restore throws.
        _restoring = true;
        try { await RestoreAfterReinitCoreAsync(link); }
        finally { _restoring = false; }
    }

    private async Task RestoreAfterReinitCoreAsync(PresLink.Parsed? link)
    {
        int gen = ++_engineGen; // この先に進むのは最新の読み直しだけ

        // The abandon is noted only when no re-init was pending and the engine is ready; "?" is
        // logged when no scene was requested.
        if (!_reinitPending && RbfxReady) NoteAliveAbandon(_requestedSceneId ?? "?");
        _scene.Abandon();
        if (LeaveBakeStopOn)
        {
            // The scene under construction is abandoned only while LeaveBakeStopOn is set.
            _loadBuilding?.Item2.Abandon();
        }
        StopBakes("3D を作り直した");
        AbandonCrowd("3D を作り直した");
        // 場を組む途中の作業が終わるのを待つ
        for (int i = 0; i < 300 && _opsInFlight > 0; i++) await Task.Delay(100);
        if (Stale(gen)) return; // 新しい読み直しが始まっていたら任せる
        // The wait above gives up after 300 × 100 ms = 30 s and continues even if operations are
        // still in flight; while leaving the page, the restore stops here before anything is torn
        // down.
        if (_leaving && LeaveGateOn) { Log("[Leave] 頁を移る途中なので開き直さない（戻った時の作り直しで開き直す）"); return; }

        // The clock is read before the player is dropped, and is written back only if the scene
        // reopens.
        double clock = _clock; // 再生位置を覚えておく

        _player = null;                // 旧版の再生器を離す
        _lastBakes = null;
        _lastLivePlan = null;
        _running = false;              // 再生を止める
        DisposeAudio();
        _slidePlate?.Abandon();
        ForgetOldEngineHolders();
        _scene = new SceneAssembler("Demo", Log); // まっさらの場面から
        // Clearing this lets OnRbfxFrameCore draw again, since it returns early while the flag is
        // set.
        _oldEngineScene = false;
        _animator = new SceneAnimator(_scene, Log);
        // これから届くリンクを少し待つ
        for (int i = 0; i < 50 && _awaitingOverlayLink && PendingLink == null; i++) await Task.Delay(100);
        if (Stale(gen)) return; // 新しい読み直しが始まっていたら任せる
        // 引数が無ければ保留中のリンクを使う（使ったら消す）
        link ??= PendingLink is { } p ? (PendingLink = null, p).p : null;
        // The link wait above lasts at most 50 × 100 ms = 5 s and ends as soon as a link arrives;
        // a pending link is consumed so a later restore does not open it again.
        string? refused = null;
        if (link is not null)
        {
            string? prevScene = _requestedSceneId; // 開けなかった時に戻す場面
            PresOpenResult result = await OpenPresLinkAsync(link, true);
            // Returns when the link opened, or when a newer restore has started; otherwise the
            // scene id is put back because the open attempt may have changed it.
            if (result.Opened || Stale(gen)) return;
            _requestedSceneId = prevScene;
            // The status text of the refused link is kept so the final status can report it next
            // to the reopened scene.
            refused = StatusLabel.Text;
            PackLog($"リンクを開けなかったので前の場面を開き直す：{prevScene ?? (_requestedBody ? "（組み立て）" : "（なし）")}（{result.Outcome}）");
        }
        string? sceneId = _requestedSceneId;
        if (sceneId != null)
        {
            SetStatus(Str.Main_Reinit3DReopening(ShownSceneName(sceneId)), ok: true);
            if (await OpenSceneAsync(sceneId))
            {
                // Playback resumes from the position captured before teardown.
                _clock = clock;
                if (refused == null)
                    SetStatus(Str.Main_Reinit3DReopened(ShownSceneName(sceneId), clock), ok: true);
                else SetStatus(Str.Pres_RefusedReopened(refused, ShownSceneName(sceneId)), ok: false);
            }
        }
        else if (_requestedBody)
        {
            SetStatus(Str.Main_Reinit3DReassembling, ok: true);
            await AssembleAsync();
            // Skipped when a newer restore has begun, so its status is not overwritten.
            if (refused != null && !Stale(gen)) SetStatus(refused, ok: false);
        }
        else SetStatus(refused ?? Str.Main_Reinit3DPickLook, ok: refused == null);
    }

    /// <summary>
    /// The timestamp is taken before the frame loads, so the recorded frame time includes them; the
    /// finally records it even if the core throws, and only while running with crowd timing
    /// enabled.
    /// </summary>
    protected override void OnRbfxFrame(double dt)
    {
        long opT0 = Stopwatch.GetTimestamp();
        LoadFramesAfterTick();
        SyncProbeTick("play", _clock, dt); // _clock は前フレームの終わり＝このフレームの手前の場面の時
        if (_opsProbe) OpsFrameTick(opT0);
        try { OnRbfxFrameCore(dt); }
        finally
        {
            // フレーム全体と殻の更新時間を測る
            if (_running && _crowdSectionMs != null)
                _onFrameMs.Add((Stopwatch.GetElapsedTime(opT0).TotalMilliseconds, _scene.ShellUpdateMs));
        }
    }

    // 開く間の表の最初のフレームの時刻（Stopwatch のタイムスタンプ）
    private long _loadFramesT0;

    /// <summary>
    /// 前のフレームに描いた物を開く間の表へ一行残す（表を取っている時だけ）。体を描いたのに
    /// 布を描き切っていないフレームを裸とする。開き終えてから数フレームで表を閉じる。
    /// </summary>
    private void LoadFramesAfterTick()
    {
        if (!_loadFramesOn) return;
        if (_loadFrameN == 0) _loadFramesT0 = Stopwatch.GetTimestamp();
        var d = _scene.ProbeDrawn();
        bool bare = d.BodyDrawn && d.Cloth > 0 && d.ClothDrawn < d.Cloth;
        _loadFramePending.Add(string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{_loadFrameN}\t{Stopwatch.GetElapsedTime(_loadFramesT0).TotalMilliseconds:0}\t布 {d.ClothDrawn}/{d.Cloth}\t{_loadFramesScene}\t{(bare ? 1 : 0)}"));
        LoadFramesFinishRows(!d.Hidden);
        if (_loadFramesOpenedFrame >= 0 && _loadFrameN >= _loadFramesOpenedFrame + 5) LoadFramesEnd();
    }

    private void OnRbfxFrameCore(double dt)
    {
        // When the engine's init count changes, old engine holders are forgotten once per new
        // engine.
        if (_framesInit != RbfxInitCount) { _framesInit = RbfxInitCount; ForgetOldEngineHolders(); }
        if (_oldEngineScene) return;          // 作り直し前の器の場面は描かない
        _frameCount++;
        LiveSlidesFrameStart();
        VideoFrameTick();
        if (_planShown) { _planTicksWhileShown++; if (_planShownAtTickStart) _planTicksStartedWhileShown++; }
        if (_recordingPoses) return;  // 骨格の書き出し中は進めない
        // With softBank set, the garment follows after the body pose further down; otherwise it is
        // updated here, before the pose, and lags one frame.
        bool softBank = !GarmentLagsOneFrame;
        if (_running)
            _worstGarmentLagCm = Math.Max(_worstGarmentLagCm, _scene.GarmentLagCm());
        // This also runs without a player or body, so the garment still tracks _clock when nothing
        // is animating.
        if (!softBank || _player == null || !_scene.HasBody)
            _scene.UpdateGarment(_clock);
        if (_player == null || !_scene.HasBody) return;

        // 再生を先に進めてから表示する（フレームレートで速度が変わるのを防ぐ）
        if (_running)
        {
            _frameDts.Add(dt);
            if (_logSounds && dt > 0.05)
                Log(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"[Audio] 間の長いフレーム {dt * 1000:0.0}ms（場面 {_clock:0.000} 秒）"));
            _worstGarmentDiff = Math.Max(_worstGarmentDiff, _scene.BodyGarmentPoseDiff(out var worst));
            double t0 = _clock;
            // While the presenter holds, the clock does not advance; t0 gives the video and the
            // presenter check the time before this step.
            if (!PresenterHold(dt))
            {
                AdvanceClock(dt); VideoClock(t0); PresenterCheckWait(t0);
            }
            // Logs memory whenever the clock crosses a 2-second boundary, e.g. 3.9 → 4.05 gives
            // floor 1 → 2.
            if (Math.Floor(_clock / 2) != Math.Floor(t0 / 2)) Log($"[Mem] 再生 {_clock:0.0}秒：{ProcessMemory.Describe()}");
            // The clock is clamped to the scene length, and playback, audio and the button are
            // switched to stopped together.
            if (_clock >= _player.LengthSeconds) { _clock = _player.LengthSeconds; _running = false; PauseAudio(); PlayButton.Text = Str.Common_Play; Log("[Mem] 再生の終わり：" + ProcessMemory.Describe()); }
        }
        PresActorTick(dt);

        var rawFrame = EvaluateNow();                      // これから作る姿（時刻＝_clock）
        var frame = LiveSlidesFrame(rawFrame);
        BeginGazeFrame(frame);
        _animator.Apply(frame);
        LiveFrameTick();
        LiveCameraTick();
        LiveNetTick();
        ApplyExprHold();
        ApplyScenePlace(_scene, _player, _clock);
        // 声と口の動きの記録
        if (_logLips && _running)
        {
            // The expression comes from the first lip track that has lip-sync, defaulting to
            // "mouthOpen"; Item1? covers the default tuple when none matches.
            string expr = _player.Lips.FirstOrDefault(l => l.Item1.Lipsync != null).Item1?.Lipsync?.Expr ?? "mouthOpen";
            // Audio time is the clip's start offset plus the player position, or NaN before audio
            // has started.
            _lipLog.Add((_wall.Elapsed.TotalSeconds,
                _audio is { } a && _audioStarted ? (_audioClip?.At ?? 0) + a.CurrentPosition : double.NaN,
                _clock, frame.Morphs.GetValueOrDefault(expr), _audio?.IsPlaying == true));
            _lipLogOthers.Add(_crowd.Select(x => x.Player.ExpressionAt(_clock, "mouthOpen")).ToArray());
        }
        // Only one pose application runs per frame: with softBank the garment follows it;
        // otherwise shells, gaze or a live upper body each still need the pose pushed.
        if (softBank)
        {
            _scene.ApplyBodyPoseNow();
            _scene.UpdateGarment(_clock);
        }
        else if (_scene.HasShells)
        {
            _scene.ApplyBodyPoseNow();
            _scene.UpdateShells();
        }
        else if (_scene.HasGaze || _scene.LiveUpper != null)
            _scene.ApplyBodyPoseNow();
        if (_crowd.Count > 0) UpdateCrowd(frame, _clock, 0);
        if (_running && _scene.GarmentDisplayMode == SceneAssembler.GarmentDisplay.Dynamic)
            _garmentUpdateMs.Add(_scene.GarmentUpdateMs);
        if (_running && _scene.HasLiveGarments) { _liveGarmentMs.Add(_scene.LiveGarmentMs); _liveGarmentWriteMs.Add(_scene.LiveGarmentWriteMs); _liveSwayDeg.Add(_scene.LiveSwayDeg); }
        EndGazeFrame(frame);
        RefitUiViewIfAspectChanged();
        if (_running) TraceCamera(_wall.Elapsed.TotalSeconds, dt, _clock, frame);

        UpdateLightingCue(frame.Lights);
        UpdateSlides(LiveSlidesTime(_clock));
        LiveSlidesAfterUpdate();
        UpdateVideoSlides();
        _scene.UpdateGroundShadow();
        if (_motionProbe is not null) PresenterProbeTick(dt);

        if (_running)
        {
            if (_scene.GroundShadowNow is { } sh)
            {
                _shadowUpdateMs.Add(_scene.GroundShadowUpdateMs);
                _shadowTrack = _shadowTrack.With(sh);
            }
        }

        UpdateCaptionPreview();
        UpdateSlideHint();
        UpdateSlideCount();

        _uiAccum += dt;
        // Labels refresh once accumulated dt reaches 0.5 s while running, and every
        // frame while paused.
        if (_uiAccum >= 0.5 || !_running)
        {
            _uiAccum = 0;
            SceneTimeLabel.Text = Str.Main_TimeOfLength(_clock, _player.LengthSeconds);
            UpdateArEnterButton();
            string info = (DevUi.Visible
                ? ((_audio?.IsPlaying == true ? "♪　" : "")
                   + (frame.Layers.Count > 0 ? string.Join("・", frame.Layers.Select(l => l.Motion + (l.Weight < 0.999 ? $"({l.Weight:0.00})" : ""))) + "　" : "")
                   + (frame.Morphs.Count > 0 ? string.Join("・", frame.Morphs.Where(m => m.Value > 0.005).Select(m => $"{m.Key} {m.Value:0.00}")) : ""))
                : "").Trim();
            // A non-breaking space is used so the label never holds an empty string.
            SceneInfoLabel.Text = info.Length > 0 ? info : "\u00A0";
            // The flag brackets the assignment so slider value changes made here can be told apart
            // from user drags.
            _sliderFromCode = true; SceneSlider.Value = _clock; _sliderFromCode = false;
        }

    }
}
