/*
 * Runs one live diagnostic pass: it loads a recorded camera take and the body-fitting assets,
 * builds the fitting options from environment switches, opens a scene, and then optionally replays
 * the take in real time and optionally exports it. Both passes begin with LiveL1Reset, and the
 * step and pose timings and the calibration and lost-pose counts logged after each pass come from
 * shared fields. The _l1Realtime and _l1Export flags are raised only for the pass in progress. Any
 * exception is logged, and the finally block always lowers both flags and clears the scene's live
 * overrides.
 */
using System.Diagnostics;
using System.Globalization;
using NorroRia.Localization;
using NorroRia.Media;
using NorroRia.Motion;
using NorroRia.Motion.Live;
using NorroRia.Rbfx;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Storage;

namespace NorroRia.Pages;

public partial class DemoPage {
  /// <summary>
  /// ライブ：記録を読み、写して育つ身体を当てて、実時間で再生し、書き出して量る。
  ///   環境変数：ATOI_LIVE_REC＝記録される .atoilive／
  ///             ATOI_SCENE＝場面の綴じを開く（既定 live_l1_stage）／
  ///             ATOI_EXPORT_TO＝書き出しの長さ・未設定なら記録の長さ／
  ///             ATOI_LIVE_EXPORT＝0 なら書き出しをしない／ATOI_LIVE_TOUCH＝0 ならハートの寄せを当てない／
  ///             ATOI_LIVE_RAY＝0 で当てに写真の座標を渡さない（既定 1）／
  ///             ATOI_LIVE_WORLD＝0 で上半身のだめ押しの世界化を切る／
  ///             ATOI_LIVE_HANDFLIP＝0 で指先の窓合わせを切る／
  ///             ATOI_LIVE_HANDSIDE＝0 で左右の判定を記録側に戻す／
  ///             ATOI_LIVE_ARM＝1 で腕組みの案 1（既定）・2 で案 2／
  ///             ATOI_LIVE_REALTIME＝0 で実時間の再生を切る／
  ///             ATOI_LIVE_DELTAS_OUT＝実時間の刻みごとの骨を書く先／
  ///             ATOI_LIVE_PREVIEW_AT＝写しの置き場／
  ///             ATOI_LIVE_SLIDES_AUTO_S＝実時間の再生中にこの秒数ごとにスライドを送り、端で向きを返す（試験用。0 で切る）。
  /// </summary>
  private async Task LiveL1DiagAsync() {
    Log("[LiveL1] ===== ライブ L-1 その場の当て 開始 =====");
    try {
      var recPath = EnvOr("ATOI_LIVE_REC", "");
      if (recPath.Length == 0 || !File.Exists(recPath)) {
        Log($"[LiveL1] NG 記録が無い（ATOI_LIVE_REC={recPath}）"); return;
      }
      var swLoad = Stopwatch.StartNew();

      // The assets are loaded only on the first run, and later runs reuse the cached set.
      _l1Assets ??= Motion.VideoFit.VideoFitPipeline.Assets.FromJson(
        await ReadPackageText("videofit/rig_h165_muscular.json"),
        await ReadPackageText("videofit/vocab_h165_muscular.json"),
        await ReadPackageText("videofit/hand_model_R_h165_muscular.json"),
        await ReadPackageText("videofit/hand_model_L_h165_muscular.json"),
        await ReadPackageText("videofit/body_mesh_h165_muscular.json"),
        await ReadPackageText("bodies/rigdef-1.json"));
      // Reads TorsoField and FaceDepthRig and discards them, so any work their getters do happens
      // here, inside the swLoad timing logged below.
      _ = _l1Assets.TorsoField;
      _ = _l1Assets.FaceDepthRig;

      _l1Rec = LiveRecording.Load(recPath);
      _l1Opt = new LiveOptions { Touch = EnvOr("ATOI_LIVE_TOUCH", "1") == "1" };
      // 写真の座標で当てる（既定 1）
      _l1Opt.Intrinsics = EnvOr("ATOI_LIVE_RAY", "1") != "0" ? _l1Rec.Intrinsics : null;
      _l1Opt.UpperWorld = EnvOr("ATOI_LIVE_WORLD", "1") != "0"; // 上半身のだめ押し
      _l1Opt.HandFlip = EnvOr("ATOI_LIVE_HANDFLIP", "1") != "0";
      _l1Opt.WithL3Env();
      LiveHandSide.ByArm = EnvOr("ATOI_LIVE_HANDSIDE", "1") != "0";
      var armMode = EnvOr("ATOI_LIVE_ARM", "1");
      // Arm modes "1" and "2" both turn on arm ordering with a 4 cm gap between arms; any other
      // value leaves both settings unset.
      if (armMode == "1" || armMode == "2") {
        _l1Opt.ArmOrder = true;                                         // 前後・腕どうし 4cm
        _l1Opt.ArmArmCm = 4;
      }
      if (armMode == "2") {
        // 案 2 の型は pose_arms_crossed.ani の回転トラックの最初のキーから
        await using var bytes = await FileSystem.OpenAppPackageFileAsync("motions/pose_arms_crossed.ani");
        using var st = new MemoryStream();
        await bytes.CopyToAsync(st);
        // Copying leaves the stream at its end, so it is rewound before AniFile.Read starts
        // parsing.
        st.Position = 0;
        var ani = AniFile.Read(st);
        _l1Opt.CrossPose = true;
        // Keeps the tracks whose Mask has bit value 2 and that have at least one key, mapping each
        // name to its first rotation as W, X, Y, Z; a duplicate track name makes ToDictionary
        // throw into the outer catch.
        _l1Opt.CrossTemplate = ani.Tracks
          .Where(t => (t.Mask & 2) != 0 && t.Keys.Count > 0)
          .ToDictionary(t => t.Name, t => { var q = t.Keys[0].Rotation; return new double[] { q.W, q.X, q.Y, q.Z }; });
      }
      Log($"[LiveL1] ハートの寄せ {(_l1Opt.Touch ? "あり" : "なし")}・腕組み {(armMode == "1" ? "案 1（前後・腕どうし 4cm）" : armMode == "2" ? "案 2（案 1＋型を混ぜる）" : "なし")}");
      // The clip length is the timestamp of the last frame, so an empty recording throws here and
      // is logged by the outer catch.
      var clipDur = _l1Rec.Frames[^1].T;
      if (_l1Rec.PrepCalibEnd >= 0) {
        Log($"[LiveL1] 準備の印 {_l1Rec.PrepMarks.Count} 行・準備のコマ {_l1Rec.PrepFrames.Count}・校正のコマ {_l1Rec.PrepCalibEnd}（{(_l1Rec.Frames.Count > 0 ? _l1Rec.Frames[0].T : double.NaN):0.000}〜 秒）");
      }
      Log($"[LiveL1] 記録 {Path.GetFileName(recPath)}：{_l1Rec.Frames.Count} コマ・{_l1Rec.Fps:0.##}fps・{_l1Rec.Width}×{_l1Rec.Height}・{clipDur:0.00} 秒（資産と記録 {swLoad.Elapsed.TotalMilliseconds:0}ms）");

      var scene = EnvOr("ATOI_SCENE", "live_l1_stage");
      if (!await OpenSceneAsync(scene) || _player is null) {
        Log($"[LiveL1] NG 場面を開けなかった: {StatusLabel.Text}"); return;
      }
      // A scene shorter than the take only produces a warning, and the run continues.
      if (_player.LengthSeconds < clipDur) {
        Log($"[LiveL1] 注意：場面 {_player.LengthSeconds:0.0} 秒が記録 {clipDur:0.0} 秒より短い");
      }
      if (EnvOr("ATOI_LIVE_REALTIME", "1") == "1") {
        // 実時間で当てながら再生する
        LiveL1Reset();
        _frameDts.Clear(); _clock = 0;
        _running = true; PlayButton.Text = Str.Common_Pause;
        if (EnvOr("ATOI_LIVE_DELTAS_OUT", "") is { Length: > 0 } deltasOut)
          _l1DeltasOut = new StreamWriter(deltasOut);
        _l1Wall0 = _wall.Elapsed.TotalSeconds;
        // The preview is shown only when ATOI_LIVE_PREVIEW_AT is non-empty; the aspect ratio uses
        // Math.Max so a zero height cannot divide by zero, e.g. 1280×720 gives about 1.78.
        var lpAtA = Environment.GetEnvironmentVariable("ATOI_LIVE_PREVIEW_AT") is { Length: > 0 };
        if (lpAtA)
          LivePreviewShow(LivePreviewPlaceFromEnv(), (double)_l1Rec.Width / Math.Max(1, _l1Rec.Height),
            false, Str.Live_PreviewCaptionRec(_l1Rec.Width, _l1Rec.Height));
        _l1Realtime = true;
        Log("[LiveL1] 実時間の再生を始めた（校正の間は「位置に着いて正面を見て下さい（1 秒）」）");
        // ATOI_LIVE_SLIDES_AUTO_S＝実時間の再生中に自動でスライドを送る試験（0 で切る）
        var autoSlidesAt = double.Parse(EnvOr("ATOI_LIVE_SLIDES_AUTO_S", "0"), CultureInfo.InvariantCulture);
        var swReal = Stopwatch.StartNew();
        var autoDue = autoSlidesAt;
        var autoDir = 1;
        if (autoSlidesAt > 0) LiveSlidesBegin(phone: false);
        // The loop never advances _l1Next itself; it only waits in 50 ms steps and drives the
        // slides.
        while (_l1Next < _l1Rec.Frames.Count && swReal.Elapsed.TotalSeconds < clipDur + LiveSlidesFaceDeg) {
          await Task.Delay(50);
          if (autoSlidesAt > 0 && _liveSlidesOn && swReal.Elapsed.TotalSeconds >= autoDue) {
            // With a 5 s interval, commands fall due at 5, 10, 15 s and so on; the direction
            // becomes Prev at or past the last page and Next again at or below page 1.
            autoDue += autoSlidesAt;
            if (_liveSlidePage >= _liveSlideCount) autoDir = -1;   // 端で向きを返す
            else if (_liveSlidePage <= 1) autoDir = 1;
            PresenterInput.Raise(autoDir > 0 ? PresenterInput.Command.Next : PresenterInput.Command.Previous, "auto");
          }
        }
        if (autoSlidesAt > 0) LiveSlidesEnd();
        _l1Realtime = false;
        if (_lpPlace is { } lpFinal) { Log($"[LiveL1] 写し：置き場 {lpFinal}・箱 {_lpBox.Width:0}×{_lpBox.Height:0}"); LivePreviewHide(); }
        _l1DeltasOut?.Dispose(); _l1DeltasOut = null;
        _running = false; PlayButton.Text = Str.Common_Play;
        var dts = _frameDts.ToArray();
        Log($"[LiveL1] 実時間：当てたコマ {_l1Next}／{_l1Rec.Frames.Count}（校正 {_l1Calib}・姿勢なし {_l1Lost}）・{swReal.Elapsed.TotalSeconds:0.0} 秒・最後に書いた骨 {_scene.LiveBonesWritten}");
        // The frame rate shown is the inverse of the mean frame interval, e.g. a mean of 0.0167 s
        // is logged as 16.7 ms and 60 fps; with no intervals both values read 0.
        Log($"[LiveL1] 実時間の当て（描画のスレッド）：{L1Stats(_l1StepMs)}／骨の差分へ {L1Stats(_l1PoseMs)}／描画の刻み 平均 {(dts.Length > 0 ? dts.Average() * 1000 : 0):0.0}ms（{(dts.Length > 0 ? 1 / dts.Average() : 0):0} fps 相当）");
        if (_l1 != null)
          Log($"[LiveL1] 校正：大きさ {_l1.Scale:0.0} 画素/m・カメラの傾き {_l1.TiltDeg:0.0}°・Hpx {_l1.Hpx:0}");
      }
      if (EnvOr("ATOI_LIVE_EXPORT", "1") == "1") {
        // Resets again so the export does not start from the state the real-time pass left behind.
        LiveL1Reset();
        // Both variables are set only when absent, so the export length defaults to the take, e.g.
        // 12.5 s becomes "12.5"; they stay set for the rest of the process.
        if (Environment.GetEnvironmentVariable("ATOI_EXPORT_TO") is not { Length: > 0 })
          Environment.SetEnvironmentVariable("ATOI_EXPORT_TO", clipDur.ToString("0.###", CultureInfo.InvariantCulture));
        if (Environment.GetEnvironmentVariable("ATOI_SCENE") is not { Length: > 0 })
          Environment.SetEnvironmentVariable("ATOI_SCENE", scene);
        _l1Export = true;
        // The finally block lowers _l1Export even when the export throws.
        try { await ExportCheckAsync(); } finally { _l1Export = false; }
        Log($"[LiveL1] 書き出しの当て：{L1Stats(_l1StepMs)}／骨の差分へ {L1Stats(_l1PoseMs)}（校正 {_l1Calib}・姿勢なし {_l1Lost}）");
        LiveL1WriteMeasures();
      }
    } catch (Exception ex) {
      Log($"[LiveL1] 例外: {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
    } finally {
      _l1Realtime = false; _l1Export = false;
      _l1DeltasOut?.Dispose(); _l1DeltasOut = null;
      // Clears the scene's live upper-body and morph overrides on every exit, whether the run
      // succeeded, failed or returned early.
      _scene.LiveUpper = null; _scene.LiveMorphs = null;
      Log("[LiveL1] ===== ライブ L-1 その場の当て 終了 =====");
    }
  }
}
