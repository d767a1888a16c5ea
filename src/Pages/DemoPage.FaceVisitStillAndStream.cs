/*
 * Three DemoPage actions live here: opening a store sample scene with the face being tailored put
 * on the first person, writing one still image of the open scene, and starting a stream of the
 * rendered avatar during a live receive session. Each one checks page state first and returns
 * early, with nothing changed, when that state doesn't fit. The face visit stops playback, drops
 * the tailor UI, reopens the scene and then resolves FaceVisitStarted with a timing summary. The
 * stream start builds a StreamConfig from preferences and environment variables, connects the
 * session, and then switches rendering into capture mode.
 */
using System.Diagnostics;
using System.Globalization;
using NorroRia.Audio;
using NorroRia.LiveStream;
using NorroRia.Localization;
using NorroRia.Media;
using NorroRia.Motion;
using NorroRia.Motion.Live;
using NorroRia.Rbfx;
using NorroRia.Studio;
using NorroRia.Utilities;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using RbfxMauiHost.Native;

namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
    /// <summary>仕立て中の顔を 1 人目に付けたまま見本を開いて動かす（保存しない・作品のファイルは書かない）。</summary>
    async Task OpenFaceVisitFromTailorAsync(string card, string scene)
    {
        var tailor = _tailor;
        // An existing face visit or an active _learn blocks a new visit without any message.
        if (tailor == null || _faceVisit != null || _learn != null) return;

        if (_pickBusy || _opsInFlight > 0) { StatusLabel.Text = Str.Common_BusySwitching; return; }
        var sw = Stopwatch.StartNew();
        // PendingStartTick marks the press and is read back at the end to report the seconds since
        // pressing, while sw times only this method.
        PendingStartTick = Stopwatch.GetTimestamp();
        // The face is Look["face"] when it is non-empty and not "latest", otherwise _faceId,
        // otherwise empty; for example, "latest" with _faceId "abc" gives "abc".
        var shown = tailor.Look["face"]?.GetValue<string>() is { Length: > 0 } f && f != "latest"
            ? f : (_faceId ?? "");
        var genres = await StudioCatalog.LoadAsync();
        var pick = genres.FirstOrDefault(g => g.Id == card);
        // The sample's display name is used only when both the card and the scene are found in the
        // catalog; otherwise the raw scene id is shown in messages.
        var scenePinned = pick?.Samples.FirstOrDefault(x => x.Scene == scene)?.Name.Value;
        var target = scenePinned ?? scene;

        if (_running) OnStopClicked(null!, EventArgs.Empty);
        PauseAudio();
        WriteTailorScene();
        // The visit is built while _tailor still holds the tailor, because the next step clears
        // that field.
        _faceVisit = new FaceVisit(scene, shown, tailor, _tab, target);

        _tailor = null;
        await ApplyTailorUiAsync(false);
        await ApplyStudioCardAsync(card);
        _uiGarmentMode = "light";
        _uiSceneId = scene; _startKind = "";
        UpdateButtons();
        ShowTab("export");
        Log($"[FaceVisit] 仕立て → 見本「{scene}」：1 人目の顔を {Short(shown)} にして開く（保存しない・作品のファイルは書かない）");

        _clock = 0;
        // The sequence is taken before opening so that OpenGaveUp and OpenWord can tell whether a
        // later open replaced this one.
        var seq = _openSeq;
        await OpenSceneAsync(scene);
        // Another action during the await can clear the visit, the player or the open scene, so
        // all three are checked again.
        var ok = _faceVisit != null && _player != null && _openSceneId == scene;
        if (ok)
        {
            _clock = 0;
            if (!_running) OnPlayClicked(null!, EventArgs.Empty);
            EditButton.IsEnabled = false;
            ShowTab("export");
            SetStatus(Str.FaceVisit_Opened(target), true);
        }
        else if (!OpenGaveUp(seq, scene))
            SetStatus(Str.FaceVisit_OpenFailed(target), false);

        var pickSec = (Stopwatch.GetTimestamp() - PendingStartTick) / (double)Stopwatch.Frequency;
        var result = $"{OpenWord(ok, seq, scene)} {scene}・1 人目の顔 {Short(_faceId)}（渡した {Short(shown)}）・押してから {pickSec:0.0} 秒（ここで {sw.Elapsed.TotalSeconds:0.0} 秒）・3D の初期化 {RbfxInitCount} 回目・{ProcessMemory.Describe()}";
        Log($"[FaceVisit] {result}");
        // TrySetResult tolerates a source that has already completed.
        FaceVisitStarted?.TrySetResult(result);
    }

    /// <summary>ストア用の 3D の静止画を 1 枚、指定の大きさ（偶数に丸める）で path に書く。</summary>
    internal async Task<bool> TryCaptureStoreStillAsync(int w, int h, string path)
    {
        if (_player == null || _openSceneId == null || _exporting) return false;   // 書いている最中に止めた静止画を撮らない
        // 既定の書き出し設定を使い、大きさだけ偶数に丸める
        var opts = BuildExportOptions();
        // & ~1 clears the lowest bit, rounding odd sizes down: 1081 becomes 1080, while 1080 stays
        // 1080.
        opts.Width = w & ~1; opts.Height = h & ~1;
        opts.Watermark = Billing.FeatureTiers.WatermarkForced;
        opts.Captions = await BuildCaptionOverlayAsync(opts.Width, opts.Height);
        var cap = new ExportFrameSource(this) { LipsyncLeadSeconds = 0 };
        // The camera is made to follow the scene and any previous cut is forgotten before the
        // video stops and the frame is taken.
        _cameraFollowsScene = true;
        _lastCut = null;
        StopVideoNow("ストアの画");
        // この 1 枚の間は枠を描かない
        PauseFrameLoop();
        VideoExporter.Outcome cut;
        try { cut = await VideoExporter.CaptureStillAsync(opts, cap, _clock, path, Log); }
        finally { ResumeFrameLoop(); }
        Log(string.Create(CultureInfo.InvariantCulture,
            $"[StoreShots] 3D の静止画 {opts.Width}×{opts.Height} 時刻 {_clock:0.00}：{(cut.Ok ? "OK" : "NG " + cut.Message)}"));
        return cut.Ok;
    }

    /// <summary>ライブ（受ける）の間に、主役の 3D の絵を配信として流し始める。始められたら true。</summary>
    internal async Task<bool> StreamStartAsync(string via, bool confirm)
    {
        var inv = CultureInfo.InvariantCulture;
        if (StreamBusy)
        {
            Log("[Stream] 始める（" + via + "）：もう配信している");
            return false;
        }
        // Only receive mode yields a run, and a run whose StopBy is set counts as already ending.
        LiveNetRun? run = _liveUiMode == LiveUiMode.Recv ? _ln : null;
        if (run == null || run.StopBy != null)
        {
            Log("[Stream] 始める（" + via + "）：ライブ（受ける）の間だけ");
            return false;
        }
        if (!StreamParts.Available)
        {
            Log("[Stream] この OS では配信の部品がまだ無い");
            return false;
        }

        var testUrl = StreamTestUrl;
        // The stored key is used unless a test URL is set; in that case the key comes from an
        // environment variable, or "test" when it is unset.
        var key = testUrl == null
            ? StreamParts.Keys.Get()
            : Environment.GetEnvironmentVariable("EVSALIA_STREAM_TEST_KEY") ?? "test";
        if (string.IsNullOrEmpty(key))
        {
            StreamTop(Str.Stream_NoKey, "#B71C1C", 0);
            StreamSettingsBox.IsVisible = true;
            StreamKeyStateRefresh();
            Log("[Stream] キーが入っていない");
            return false;
        }

        if (confirm && !_streamConfirmed)
        {
            // The confirmation is asked once per page: after a yes, _streamConfirmed skips it, and
            // a second call made while the dialog is open returns false.
            if (_streamConfirmTcs != null) return false;   // 確認を出している間は二重に出さない
            var go = await StreamConfirmAsync();
            Log("[Stream] 「YouTube に流し始めます」で " + (go ? "始める" : "やめる"));
            if (!go) return false;
            _streamConfirmed = true;
        }
        // This is checked again because a stream may have begun, or the live run may have ended,
        // during the confirmation await.
        if (StreamBusy || _ln == null) return false;

        // The mic is on only when the preference is true and the variable isn't "0"; OpenMic turns
        // false only for "off"; AcceptAnyCert needs a test URL.
        var config = new StreamConfig
        {
            Key = key,
            MicOn = Preferences.Default.Get(StreamMicPref, true) && Environment.GetEnvironmentVariable("EVSALIA_STREAM_MIC") != "0",
            AcceptAnyCert = testUrl != null && Environment.GetEnvironmentVariable("EVSALIA_STREAM_ACCEPT_ANY_CERT") == "1",
            OpenMic = Environment.GetEnvironmentVariable("EVSALIA_STREAM_MIC") != "off"
        };
        // A test URL of "file" leaves Url empty.
        if (testUrl != null) config.Url = testUrl == "file" ? "" : testUrl;
        config.MicDelaySeconds = 0.17;
        if (int.TryParse(Environment.GetEnvironmentVariable("EVSALIA_STREAM_VOICE_EXTRA"), out var extra) && extra >= 0 && extra <= 4096)
            config.VoiceExtraWait = extra;
        // Only 50 to 300 ms is accepted, so 120 gives 0.12 s; any other value keeps 0.17.
        if (int.TryParse(Environment.GetEnvironmentVariable("EVSALIA_STREAM_MIC_DELAY_MS"), out var delayMs) && delayMs >= 50 && delayMs <= 300)
            config.MicDelaySeconds = delayMs / 1000.0;

        // The preference key is the variable name with its first five characters dropped, then
        // lowercased.
        var (semitones, formant, voiceDesc) = VoiceShifter.FromSettings(Environment.GetEnvironmentVariable,
            k => Preferences.Default.Get<string?>(k.Substring(5).ToLowerInvariant(), null));
        config.VoiceSemitones = semitones;
        config.VoiceFormant = formant;
        config.VoiceDesc = voiceDesc;

        // マイクの代わりに WAV を流す（file:パス）
        var micEnv = Environment.GetEnvironmentVariable("EVSALIA_STREAM_MIC");
        if (micEnv != null && micEnv.StartsWith("file:", StringComparison.Ordinal))
        {
            var wav = micEnv.Substring(5);
            // A relative WAV path is resolved under VideoFitRoot, in the same way as the FLV path
            // below.
            if (!Path.IsPathRooted(wav)) wav = Path.Combine(VideoFitRoot(), wav);
            var loop = Environment.GetEnvironmentVariable("EVSALIA_STREAM_MIC_LOOP") == "1";
            // The chunk size falls back to 1024 when the variable is missing or isn't a number.
            var chunk = int.TryParse(Environment.GetEnvironmentVariable("EVSALIA_STREAM_MIC_CHUNK"), out var n) ? n : 1024;
            // Because a factory is stored, each call produces a new FileMicSource.
            config.MicFactory = () => new FileMicSource(wav, loop, chunk);
        }
        var flv = Environment.GetEnvironmentVariable("EVSALIA_STREAM_FLV");
        if (!string.IsNullOrEmpty(flv))
            config.FlvPath = Path.IsPathRooted(flv) ? flv : Path.Combine(VideoFitRoot(), flv);
        key = null;

        var session = new StreamSession(config, m => Log(m));
        _stream = session;
        _streamOutDir = run.OutDir;
        _streamLastSlot = -1;
        // The per-session counters and rows are reset so that the statistics of a new stream begin
        // from zero.
        _streamSlotGaps = _streamSlotMissing = _streamReadFails = _streamFrames = _streamFilled = 0;
        _streamReadMs.Clear();
        _streamFrameRows.Clear();
        _streamFrameRows.Add("slot\t壁の秒\t読むms\t画面\t窓が隠れている");
        _streamEnding = false;
        // NaN means no end time has been set and stop hasn't been pressed yet.
        _streamEndAt = double.NaN;
        _streamStopPressedAt = double.NaN;
        StreamTop(Str.Stream_Starting, "#37474F", 0);
        StreamUiRefresh();
        Log(LST + $"始める（{via}）：{session.SafeUrl}・マイク {(config.MicOn ? "入" : "切")}");

        var sw = Stopwatch.StartNew();
        // On a failed connect the stream field is cleared and the live board is published again,
        // so the UI no longer shows a stream.
        if (!await session.StartAsync())
        {
            StreamTop(Str.Stream_Failed(session.FailReason ?? "?"), "#B71C1C", 0);
            _stream = null;
            StreamUiRefresh();
            if (_ln is { } failedRun) LiveBoardPublish(failedRun, "配信");
            return false;
        }

        // The native capture target has the session's size; if it can't be made, the connected
        // session is stopped again.
        var begin = RbfxBridge.CaptureBegin(session.Width, session.Height, 0f, 0f, 0f, 1f, 0u);
        if (begin != RbfxApiResult.Ok)
        {
            Log(LST + $"NG 描画先を作れない（{begin}：{RbfxBridge.GetLastError()}）→ 送りを止める");
            await session.StopAsync();
            _stream = null;
            StreamTop(Str.Stream_Failed(begin.ToString()), "#B71C1C", 0);
            StreamUiRefresh();
            if (_ln is { } beginRun) LiveBoardPublish(beginRun, "配信");
            return false;
        }

        _streamCapture = true;
        // Frames follow the session's ratio: a 1280×720 session gives about 1.78.
        _frameAspectOverride = (float)session.Width / session.Height;
        PrepareOcclusionSamples((float)session.Width / session.Height);
        HostRuntimeState.KeepRendering = true;
        StreamParts.KeepAwake?.Invoke(true);
        // 配信の間は画面の刻みを 30 fps に揃える（60 を指定したときを除く）
        if (Environment.GetEnvironmentVariable("EVSALIA_STREAM_SCREEN_FPS") != "60" && _streamPacingBefore == null)
        {
            // The earlier pacing is saved only when none is saved yet, so a repeated start doesn't
            // overwrite the mode from before streaming.
            _streamPacingBefore = FramePacing;
            FramePacing = RbfxHostPage.FramePacingMode.Fps30;
            Log(LST + $"画面の刻みを 30 fps に揃えた（前は {_streamPacingBefore}）");
        }
        _streamStartedWall = LiveWire.Now;
        LiveVideoAttachAudio();
        StreamPrepareCaptionsAsync();

        // The screen shows the actor only when the run is calibrated and LiveWeight is above 0.5;
        // otherwise it shows Soon, or End if the run is gone.
        var calibrated = _ln is { Calibrated: true } && _scene.LiveWeight > 0.5;
        StreamSetScreen(_ln == null ? StreamScreen.End : calibrated ? StreamScreen.Actor : StreamScreen.Soon, "始めた");
        Log(LST + string.Create(inv, $"配信を始めた（{via}）：つなぐまで {sw.Elapsed.TotalMilliseconds:0} ms・画面 {_streamScreen}"));
        // The live run stopped while the stream was starting, so the stream is shown as ended
        // right away.
        if (_ln == null) StreamShowEnd("始める間にライブが止まった");
        StreamUiRefresh();
        if (_ln is { } liveRun) LiveBoardPublish(liveRun, "配信");
        return true;
    }
}
