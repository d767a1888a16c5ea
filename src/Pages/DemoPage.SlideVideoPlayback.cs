/*
 * Shows a slide's video clip in place of the 3D view and keeps the scene clock and the clip in
 * step. A per-frame check looks at the scene clock, and the clip's state moves
 * None→Starting→Shown→Ending. Clips that start within two seconds are loaded ahead of time. One
 * MediaElement is created once and reused; it covers the 3D surface's grid cell. Its events run on
 * the UI thread and set shared flags (opened, playing seen, ended, state), and these flags decide
 * when the 3D view is hidden. While Shown, a dispatcher timer moves the clock from the clip's
 * position; while paused, the clip seeks to follow the clock. A failed clip is remembered and
 * skipped afterwards.
 */
using NorroRia.Localization;
using NorroRia.Media;
using NorroRia.Motion;
using NorroRia.Rbfx;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Core.Primitives;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui;
using Microsoft.Maui.Animations;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
    // 動画の段：None＝出していない、Starting＝読ませて始まりを待つ、Shown＝3D を隠して流している、Ending＝3D を戻して隠す待ち。
    private enum VideoPhase { None, Starting, Shown, Ending }

    // 動画を重ねる箱。ページに一つ。席は 3D と同じ。
    private MediaElement EnsureVideoView()
    {
        // An existing view is reused but placed again on every call, so it keeps matching the
        // surface's current row, column, spans and margin.
        var made = _videoView;
        if (made is not null) { PlaceVideoView(made); return made; }

        // The view starts hidden and never plays by itself; only SeekVideoAsync and
        // SyncVideoPlayback start playback. It must not be input-transparent, or the tap
        // recognizer below would get no taps.
        var view = new MediaElement
        {
            IsVisible = false,
            ShouldAutoPlay = false,
            ShouldShowPlaybackControls = false,
            ShouldKeepScreenOn = true,
            Aspect = Aspect.AspectFit,
            BackgroundColor = Colors.Black,
            InputTransparent = false,
        };
        // Every handler goes through OnVideoUi, so the shared flags change only on the UI thread.
        // Playing counts as "started", Failed goes to failure handling, and any other state gives
        // hiding the 3D view another try.
        view.StateChanged += (_, e) => OnVideoUi(nameof(view.StateChanged), () =>
        {
            _videoState = e.NewState;
            if (e.NewState == MediaElementState.Playing) _videoPlayingSeen = true;
            if (_videoLog || _videoCue is not null)
                VideoNote($"状態 {e.PreviousState}→{e.NewState}（いまの段 {_videoPhase}）");
            if (e.NewState == MediaElementState.Failed)
                MarkVideoFailed("部品が失敗を返した");
            else TryHide3DForVideo();
        });
        // Being opened is the readiness signal while paused. It is also required before
        // SyncVideoPlayback will play or seek.
        view.MediaOpened += (_, _) => OnVideoUi(nameof(view.MediaOpened), () =>
        {
            _videoOpened = true;
            if (_videoLog || _videoCue is not null)
                VideoNote($"開いた：長さ {view.Duration.TotalSeconds:0.000} 秒・{view.MediaWidth}×{view.MediaHeight}");
            TryHide3DForVideo();
        });
        // Once ended, SyncVideoPlayback will not play the clip again, and VideoClock stops
        // following the clip's position.
        view.MediaEnded += (_, _) => OnVideoUi(nameof(view.MediaEnded), () => { _videoEnded = true; VideoNote("部品の終わり（MediaEnded）"); });
        view.MediaFailed += (_, e) => OnVideoUi(nameof(view.MediaFailed), () => MarkVideoFailed(e.ErrorMessage));
        // 動画の上で押すのも 送り。
        var clicked = new TapGestureRecognizer();
        // A tap advances the slides only in manual slide mode; otherwise it does nothing.
        clicked.Tapped += (_, _) => { if (_slideManual) PresenterInput.Raise(PresenterInput.Command.Next, "video_tap"); };
        view.GestureRecognizers.Add(clicked);

        // The view is added only when the surface sits in a Grid. Either way it is cached, so it
        // is never added twice.
        if (Demo3DSurface.Parent is Grid host) host.Children.Add(view);
        _videoView = view;
        PlaceVideoView(view);
        return view;
    }

    /// <summary>
    /// Runs the action inline on the UI thread, or dispatches it there. The off-thread note is
    /// written only once per page.
    /// </summary>
    private void OnVideoUi(string what, System.Action a)
    {
        if (Dispatcher.IsDispatchRequired)
        {
            if (!_videoOffThreadNoted)
            {
                _videoOffThreadNoted = true;
                VideoNote("知らせ " + what + " が UI の外のスレッドから来た（UI へ回す）");
            }
            Dispatcher.Dispatch(a);
            return;
        }
        a();
    }

    // 流している間に位置が始まりから進んだら、流れ始めた印とする。
    private void PollVideoStarted()
    {
        // After "started" is seen, polling stops until BeginVideo clears the flag. Example: seek
        // point 2.40 s, position 2.46 s > 2.45 s, so it counts as started.
        if (_videoPlayingSeen) return;
        var view = _videoView;
        if (view is null || !_running) return;
        try
        {
            if (view.Position.TotalSeconds > _videoStartPos + 0.05)
            {
                _videoPlayingSeen = true;
                if (_videoLog)
                    VideoNote(string.Create(VideoInv, $"位置が進んだ（{view.Position.TotalSeconds:0.000} 秒）＝流れ始めた"));
            }
        }
        catch
        {
            // 位置が読めない間は次の標本を待つ
        }
    }

    /// <summary>
    /// Blames the loaded cue first, then the active one. The same cue is recorded only once, so the
    /// Failed state, MediaFailed and a timeout together give one note. UpdateVideoSlidesCore then
    /// skips that cue, and the slide carries on with 3D.
    /// </summary>
    private void MarkVideoFailed(string why)
    {
        var cue = _videoLoaded ?? _videoCue;
        if (cue is null || ReferenceEquals(cue, _videoFailedCue)) return;
        _videoFailedCue = cue;
        VideoNote($"NG 動画を流せない：{why}。{cue.Index} 枚目の動画は 3D の代わりの頁のまま進める（道 {VideoPath(cue)}）");
        // The HEVC hint is added only when the clip's codec is detected as HEVC.
        StatusLabel.Text = Str.Video_PlayFailed(cue.Video.File, why)
            + (Mp4EditList.IsHevc(Mp4EditList.VideoCodec(VideoPath(cue))) ? Str.Video_HevcHint : "");
        if (_videoPhase is VideoPhase.Starting or VideoPhase.Shown)
            EndVideo("流せない");
    }

    /// <summary>
    /// Copies the surface's margin and grid cell, so the video covers exactly the area the 3D view
    /// uses.
    /// </summary>
    private void PlaceVideoView(MediaElement v)
    {
        var surface = Demo3DSurface;
        v.Margin = surface.Margin;
        Grid.SetRow(v, Grid.GetRow(surface));
        Grid.SetColumn(v, Grid.GetColumn(surface));
        Grid.SetRowSpan(v, Grid.GetRowSpan(surface));
        Grid.SetColumnSpan(v, Grid.GetColumnSpan(surface));
    }

    /// <summary>
    /// If this cue is already loaded, the method returns before resetting the flags, so a preloaded
    /// and opened clip stays opened. Otherwise the flags are cleared before the new source is set,
    /// so the old clip's flags can't carry over.
    /// </summary>
    private void LoadVideo(ScenePlayer.SlideCue cue, string why)
    {
        var view = EnsureVideoView();
        if (ReferenceEquals(_videoLoaded, cue)) return;
        string path = VideoPath(cue);
        _videoOpened = false;
        _videoEnded = false;
        _videoState = MediaElementState.None;
        view.Source = MediaSource.FromFile(path);
        _videoLoaded = cue;
        VideoNote($"読ませた（{why}）：{cue.Index} 枚目 {cue.Video.File}");
    }

    /// <summary>
    /// An exception in a single frame is logged and swallowed, so the frame loop keeps going.
    /// </summary>
    private void UpdateVideoSlides()
    {
        try
        {
            UpdateVideoSlidesCore();
        }
        catch (Exception ex)
        {
            VideoNote("NG 動画のスライドの毎コマで例外：" + ex.GetType().Name + " " + ex.Message);
        }
    }

    private void UpdateVideoSlidesCore()
    {
        // With no slides or player, or while exporting, showing the plan or recording poses, any
        // starting or shown clip is ended.
        var plate = _slidePlate;
        if (plate is null || plate.Count <= 0 || _player is null || _exporting || _planShown || _recordingPoses)
        {
            if (_videoPhase is VideoPhase.Starting or VideoPhase.Shown)
                EndVideo("場面・書き出し・平面図");
            return;
        }

        var cue = ScenePlayer.VideoAt(plate.Cues, _clock);
        // A cue that failed is treated as having no clip, so the 3D view keeps showing.
        if (cue is not null && ReferenceEquals(cue, _videoFailedCue)) cue = null;

        if (cue is null)
        {
            if (_videoPhase is VideoPhase.Starting or VideoPhase.Shown)
                EndVideo("区間の外");
            // 2 秒以内に始まる動画は前もって読ませておく
            var next = plate.Cues
                .Where(c => !ReferenceEquals(c, _videoFailedCue)
                            && c.Video?.Start is double start
                            && start > _clock
                            && start - _clock <= 2.0)
                .OrderBy(c => c.Video.Start)
                .FirstOrDefault();
            // Preloading happens only in phase None, so a clip that is still ending is never
            // swapped out.
            if (next is not null && _videoPhase == VideoPhase.None)
                LoadVideo(next, string.Create(VideoInv, $"始まりの {next.Video.Start - _clock:0.00} 秒前"));
            return;
        }

        // A new cue, or a previous phase of None or Ending, starts playback again; the same cue
        // while Starting or Shown just carries on.
        if (!ReferenceEquals(cue, _videoCue) || _videoPhase is VideoPhase.None or VideoPhase.Ending)
            BeginVideo(cue);
        TryHide3DForVideo();
        SyncVideoPlayback();
    }

    private void BeginVideo(ScenePlayer.SlideCue cue)
    {
        var view = EnsureVideoView();
        // Measured before LoadVideo, and used only in the note.
        bool preloaded = ReferenceEquals(_videoLoaded, cue) && _videoOpened;
        LoadVideo(cue, "範囲に入った");
        _videoCue = cue;
        _videoPhase = VideoPhase.Starting;
        // The start wall time is the base for the start timeout in TryHide3DForVideo and for the
        // milliseconds in Hide3DNow's note.
        _videoStartWall = _videoWall.Elapsed.TotalSeconds;
        // NaN means VideoClock has no position sample yet.
        _videoPosLast = double.NaN;
        _videoEnded = false;
        _videoPlayingSeen = false;

        var video = cue.Video;
        view.ShouldMute = AudioMuted || !video.Audio;
        view.Volume = video.Volume;
        PlaceVideoView(view);
        view.IsVisible = true;

        // The offset into the clip. Example: clock 12.4 with a start of 10.0 seeks to 2.4 s; a
        // clock before the start gives 0.
        double from = Math.Max(0.0, _clock - video.Start.Value);
        _videoStartPos = from;
        VideoNote(string.Create(VideoInv,
            $"始まり：{cue.Index} 枚目 {video.File} の {from:0.000} 秒から（前もって読んで{(preloaded ? "あった" : "いない")}・{(_running ? "流す" : "止めたまま")}{(VideoHideAtStart ? "・すぐ入れ替える" : "")}）"));
        // Not awaited. Play is decided only after the seek finishes, using the state at that
        // moment.
        _ = SeekVideoAsync(from, _running);
        StartVideoTimer();
        // With VideoHideAtStart the 3D view is swapped out at once instead of waiting for
        // readiness.
        if (VideoHideAtStart)
            Hide3DNow("区間に入ったのですぐ入れ替えた");
    }

    private async Task SeekVideoAsync(double seconds, bool play)
    {
        var media = _videoView;
        if (media is null) return;
        try
        {
            // The seek is skipped when both the target and the current position are within 0.02 s
            // of zero.
            if (seconds > 0.02 || media.Position.TotalSeconds > 0.02)
                await media.SeekTo(TimeSpan.FromSeconds(seconds));
            // Checked again after the await, because a pause or EndVideo may have happened during
            // the seek.
            if (play && _running && _videoCue is not null)
                media.Play();
        }
        catch (Exception ex)
        {
            VideoNote("NG 位置を合わせられない：" + ex.Message);
        }
        TryHide3DForVideo();
    }

    // 流している時は流れ始めた印、止めている時は開いた印を見てから 3D を隠す。
    private void TryHide3DForVideo()
    {
        // Only Starting or Shown with a view can hide the 3D view.
        if (_videoPhase is not (VideoPhase.Starting or VideoPhase.Shown) || _videoView is null) return;

        PollVideoStarted();
        // When running, ready means "started" was seen; when paused, it means opened. If not ready
        // after StartTimeoutSeconds, it counts as failed, which ends the clip.
        bool ready = _running ? _videoPlayingSeen : _videoOpened;
        double since = _videoWall.Elapsed.TotalSeconds - _videoStartWall;
        if (!ready)
        {
            if (since > StartTimeoutSeconds)
                MarkVideoFailed(string.Create(VideoInv,
                    $"始まりから {since:0.0} 秒たっても{(_running ? "流れ始めない" : "開かない")}（状態 {_videoState}）"));
            return;
        }

        // Only Starting moves to Shown; a call while Shown changes nothing.
        if (_videoPhase == VideoPhase.Starting)
            Hide3DNow(string.Create(VideoInv, $"状態 {_videoState}・流れ始めた印 {_videoPlayingSeen}"));
    }

    private void Hide3DNow(string why)
    {
        double since = _videoWall.Elapsed.TotalSeconds - _videoStartWall;
        try
        {
            // If hiding throws, the phase stays unchanged, so a later TryHide3DForVideo tries
            // again.
            Set3DShown(false);
        }
        catch (Exception ex)
        {
            VideoNote("NG 3D を隠せない：" + ex.GetType().Name + " " + ex.Message);
            return;
        }
        _videoPhase = VideoPhase.Shown;
        StartVideoTimer();
        VideoNote(string.Create(VideoInv, $"3D を隠した：始まりから {since * 1000.0:0} ms（{why}）"));
    }

    private void SyncVideoPlayback()
    {
        var view = _videoView;
        if (view is null || _videoCue?.Video is not { Start: double start }) return;

        // Playback also waits while a slide wait is active.
        bool play = _running && _slideWait is null;
        var state = _videoState;
        if (play)
        {
            // Plays only a clip that is opened, not ended, and paused or stopped, so it never
            // replays after MediaEnded.
            if ((state is MediaElementState.Paused or MediaElementState.Stopped) && !_videoEnded && _videoOpened)
            {
                view.Play();
                if (_videoLog) VideoNote("流し直した");
            }
        }
        else
        {
            if (state is MediaElementState.Buffering or MediaElementState.Playing)
            {
                view.Pause();
                VideoNote("止めた");
            }
            // 止めている間は位置を時計に合わせる
            double want = _clock - start;
            if (_videoOpened && Math.Abs(view.Position.TotalSeconds - want) > 0.1 && !_videoSeeking)
            {
                _videoSeeking = true;
                _ = view.SeekTo(TimeSpan.FromSeconds(Math.Max(0.0, want)))
                    .ContinueWith(_ => _videoSeeking = false);
            }
        }
    }

    // 流している間は時計を動画の位置に合わせる（位置の標本の間は経った WALL の時で足す）。
    private void VideoClock(double before)
    {
        var video = _videoCue?.Video;
        if (video?.Start is not double start || _videoPhase is VideoPhase.None or VideoPhase.Ending) return;
        var view = _videoView;
        if (view is null) return;
        // Before the clip's start the clock is left alone.
        if (before < start - 1e-9) return;

        double wall = _videoWall.Elapsed.TotalSeconds;
        if (_videoEnded)
        {
            // After the clip ends, the clock keeps the value it advanced to and never goes back.
            _clock = Math.Max(before, _clock);
            return;
        }

        PollVideoStarted();
        if (!_videoPlayingSeen)
        {
            // Until the clip is seen playing, the clock goes back to its value from before this
            // tick, so the scene waits for the video.
            _clock = before;
            return;
        }

        double pos = view.Position.TotalSeconds;
        // Positions come in steps. Each new sample is paired with its wall time, and the expected
        // minus the actual position is added to _videoLag; the first zero sample is left out.
        if (double.IsNaN(_videoPosLast) || Math.Abs(pos - _videoPosLast) > 0.0001)
        {
            if (!double.IsNaN(_videoPosLast) || pos > 0.0001)
            {
                double expected = double.IsNaN(_videoPosLast) ? before : start + _videoPosLast + (wall - _videoPosWall);
                _videoLag.Add(expected - (start + pos));
            }
            _videoPosLast = pos;
            _videoPosWall = wall;
        }

        // Adds the wall time since the last sample. Example: start 10, sample 2.0 at wall 100.00,
        // now 100.03 gives 12.03, clamped between before and the clip's end.
        double fromVideo = start + _videoPosLast + (wall - _videoPosWall);
        _clock = Math.Max(before, Math.Min(fromVideo, video.End));
    }

    private void StartVideoTimer()
    {
        _videoTimer ??= CreateVideoTimer();
        // Resets the tick base, so the first dt counts from now and not from when the timer last
        // stopped.
        _videoTickWall = _videoWall.Elapsed.TotalSeconds;
        if (!_videoTimer.IsRunning)
            _videoTimer.Start();
    }

    private IDispatcherTimer CreateVideoTimer()
    {
        var timer = Dispatcher.CreateTimer();
        timer.Interval = TimeSpan.FromMilliseconds(VideoTickMs);
        timer.IsRepeating = true;
        timer.Tick += (_, _) => VideoTimerTick();
        return timer;
    }

    private void VideoTimerTick()
    {
        double now = _videoWall.Elapsed.TotalSeconds;
        // dt is clamped to 0–0.25 s, so a stalled timer can't move the clock forward by much.
        double dt = Math.Clamp(now - _videoTickWall, 0.0, 0.25);
        _videoTickWall = now;

        // While Starting, the clock does not advance; the tick only tries to hide the 3D view and
        // sync playback.
        if (_videoPhase == VideoPhase.Starting)
        {
            TryHide3DForVideo();
            SyncVideoPlayback();
            return;
        }
        if (_videoPhase != VideoPhase.Shown)
        {
            _videoTimer?.Stop();
            return;
        }

        if (!_videoPlayingSeen || !_videoOpened)
            TryHide3DForVideo();

        if (_running && _player is not null)
        {
            double before = _clock;
            // While the presenter hold is active, the clock and the video follow are skipped.
            if (!PresenterHold(dt))
            {
                AdvanceClock(dt);
                VideoClock(before);
                PresenterCheckWait(before);
            }
            // At the scene's length, the clock is clamped, playback stops and the button goes back
            // to Play.
            if (_clock >= _player.LengthSeconds)
            {
                _clock = _player.LengthSeconds;
                _running = false;
                PauseAudio();
                PlayButton.Text = Str.Common_Play;
            }
        }

        UpdateVideoSlides();
        UpdateSlideCount();

        // 画面の更新は 0.1 秒ごと（止めている時は毎回）
        _videoUiAccum += dt;
        // The label and slider update every 0.1 s while running and on every tick while paused.
        // _sliderFromCode marks the slider change as made by code.
        if ((_videoUiAccum >= 0.1 || !_running) && _player is not null)
        {
            _videoUiAccum = 0;
            SceneTimeLabel.Text = Str.Main_TimeOfLength(_clock, _player.LengthSeconds);
            _sliderFromCode = true;
            SceneSlider.Value = _clock;
            _sliderFromCode = false;
        }
    }

    private void EndVideo(string why)
    {
        var view = _videoView;
        if (view is null)
        {
            _videoPhase = VideoPhase.None;
            _videoCue = null;
            return;
        }
        try { view.Pause(); } catch { }
        _videoTimer?.Stop();

        // If 3D was hidden, it is shown first and the video stays visible. VideoFrameTick finishes
        // the ending after at least 2 frames. A clip that never reached Shown finishes at once.
        bool shown = _videoPhase == VideoPhase.Shown;
        _videoPhase = VideoPhase.Ending;
        _videoEndWall = _videoWall.Elapsed.TotalSeconds;
        _videoEndFrame = _frameCount;
        VideoNote($"終わり（{why}）：{_videoCue?.Index} 枚目・3D を出す");
        _videoCue = null;

        // 3D を隠していたなら先に 3D を戻し、動画は数コマ後に隠す
        if (shown)
        {
            PresActorVideoMoment();
            Set3DShown(true);
            return;
        }
        FinishVideoEnding();
    }

    private void VideoFrameTick()
    {
        // Counts frames from EndVideo, so the video is hidden only after the 3D view has had two
        // frames.
        if (_videoPhase == VideoPhase.Ending && _frameCount - _videoEndFrame >= 2)
            FinishVideoEnding();
    }

    private void FinishVideoEnding()
    {
        var view = _videoView;
        if (view is not null)
        {
            view.IsVisible = false;
            try { view.Stop(); } catch { }
            // The source is cleared only when the loaded clip is the failed one. Clearing
            // _videoLoaded makes the next LoadVideo set the source again.
            if (_videoFailedCue is not null && ReferenceEquals(_videoLoaded, _videoFailedCue))
                view.Source = null;
        }
        _videoPhase = VideoPhase.None;
        _videoLoaded = null;
        _videoOpened = false;
        VideoNote(string.Create(VideoInv,
            $"動画を隠した：3D を出してから {(_videoWall.Elapsed.TotalSeconds - _videoEndWall) * 1000.0:0} ms・{_frameCount - _videoEndFrame} コマ"));
    }

    /// <summary>
    /// Stops at once without the frame delay, always clears the source, and shows the 3D view again
    /// only if it was hidden.
    /// </summary>
    private void StopVideoNow(string why)
    {
        _videoTimer?.Stop();
        bool shown = _videoPhase == VideoPhase.Shown;
        if (_videoPhase != VideoPhase.None)
            VideoNote("片付けた（" + why + "）");
        _videoPhase = VideoPhase.None;
        _videoCue = null;

        var view = _videoView;
        if (view is not null)
        {
            view.IsVisible = false;
            try { view.Stop(); } catch { }
            view.Source = null;
        }
        _videoLoaded = null;
        _videoOpened = false;
        if (shown)
            Set3DShown(true);
    }

    // 次に止まる所：いま流している動画の終わり、なければ次のめくりより前に始まる動画の始まり。
    private (double, string)? VideoNextStop(double clock, double nextFlip)
    {
        var plate = _slidePlate;
        if (plate is null || plate.Count <= 0) return null;

        // Inside a clip, the stop is that clip's end.
        var cue = ScenePlayer.VideoAt(plate.Cues, clock);
        if (cue?.Video is { } video)
            return (video.End, $"{cue.Index} 枚目の動画の終わり");

        // Otherwise it is the earliest clip start strictly between the clock and the next flip.
        // Example: clock 4, next flip 9, clip at 6 gives (6, label); no such clip gives null.
        var next = plate.Cues
            .Where(x => x.Video?.Start is double start
                        && start > clock + 1e-6
                        && start < nextFlip - 1e-6)
            .OrderBy(x => x.Video.Start)
            .FirstOrDefault();
        if (next is not null)
            return (next.Video.Start.Value, $"{next.Index} 枚目の動画の始まり");
        return null;
    }
}
