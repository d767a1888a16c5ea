/*
 * Rebuilds the camera setup for the current stage and returns readable notes about anything that
 * does not fit. Views are reloaded from the stage set. The main actor and every crowd member are
 * posed at time zero so their anchors can be measured, and those anchors drive the per-aspect fit
 * logging, composition checks, slide-move previews and occlusion sampling. Afterwards every actor
 * is posed again at the current clock, so the visible scene ends as it began. CompositionAspects
 * supplies the ratios to check, and CutPose chooses between the player's camera and a resolved
 * cut.
 */
using NorroRia.Localization;
using NorroRia.Media;
using NorroRia.Motion;
using static NorroRia.Motion.ScenePlayer;
using static NorroRia.Motion.SceneCamera;
using NorroRia.Rbfx;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using Plugin.Maui.Audio;
using SixLabors.ImageSharp.Formats.Png;
using System.Globalization;
using System.Numerics;
using System.Timers;

namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
    /// <summary>Every point projects inside the picture with <paramref name="margin"/> (a share
    /// of it) to spare; a point behind the camera counts as outside.</summary>
    private static bool PointsInFrame(SceneCamera.Pose pose, IReadOnlyList<Vector3> points, float aspect, float margin) =>
        points.All(p => Project(pose, aspect, p) is { } q
            && q.X >= margin && q.X <= 1 - margin && q.Y >= margin && q.Y <= 1 - margin);

    /// <summary>
    /// Returns the collected notes. Without a player it returns early with only the view and
    /// fit-prop notes, skipping anchor measurement and all cut checks.
    /// </summary>
    private List<string>? PrepareSceneCamera()
    {
        var notes = new List<string>();

        // 視点とその目印を今の舞台から読み直す
        _views = ViewsOf(_scene.StageSet?.Set.Raw, note => notes.Add(Str.Camera_SetNote(note)));
        PropFitPoints = ScreenFitPoints;
        ScreenFaceOf = ScreenFaceFor;
        _slidesMoveNow = null;
        // Traced: inverse with vertical gives 0, inverse alone gives 0.7, otherwise 1.
        FitPropsPullWhenShortFrom = EdgeFitInverse ? (EdgeFitVertical ? 0f : 0.7f) : 1f;
        foreach (var v in _views)
        {
            foreach (var key in v.FitProps ?? Array.Empty<string>())
            {
                // A fit-prop key with no screen fit points only produces a note; the view itself
                // stays in the list.
                if (ScreenFitPoints(key) == null)
                    notes.Add(Str.Camera_SetNote($"視点「{v.Id}」の fit_props「{key}」は画面の物でない（今は画面の物だけ）"));
            }
        }
        // 場面の視点が残ったとき、今の選びを残す
        _lastScenePose = null;
        _lastCut = null;
        // A picked view that the new stage no longer offers is dropped before UpdateViewPick, so
        // the picker never holds a missing id.
        if (_uiView != null && _views.All(v => v.Id != _uiView))
            _uiView = null;
        UpdateViewPick();
        RefreshCaptionButton();

        if (_player == null)
            return notes;

        // 子ども1人を0秒（静止・歩くときの立ち絵）の姿勢へ戻す
        _animator!.Apply(_player.Evaluate(0, 0));
        ApplyScenePlace(_scene, _player, 0);
        _scene.ApplyBodyPoseNow();
        _camAnchors = MeasureAnchors();
        _camAnchorsLiftCm = _scene.ActorLiftCm;   // 目印を測ったときの切りの高さ
        if (_camAnchors is { } anchors)
        {
            foreach (var view in _views.Where(v => v.FitProps is { Count: > 0 }))
            {
                // 比べる横縦比ごとに要る引き戻しを測る
                foreach (var asp in new[] { 16f / 9f, FrameAspect, 4f / 3f, 9f / 16f })
                {
                    var basePose = FitFrame(PlaceView(view, anchors, asp, null).Pose, anchors, asp, view.Fit == "head");
                    var fit = FitView(view, anchors, asp);
                    // Ratio of the fitted camera distance to the base distance; for example, base
                    // 2 and fit 3 give 1.5. The 1e-6 floor keeps a zero base distance from
                    // dividing by zero.
                    var dist = Vector3.Distance(fit.Position, fit.Look) / MathF.Max(1e-6f, Vector3.Distance(basePose.Position, basePose.Look));
                    var pts = view.FitProps.SelectMany(key => ScreenFitPoints(key) ?? Array.Empty<Vector3>()).ToList();
                    var suited = FitPoints(basePose, pts, asp, 0.02f, 8f);
                    // 見切れたかどうかは、格好（枠に角を添わせる調え）以前の姿勢で見る
                    var need = PointsInFrame(suited, pts, asp, 0.02f) ? Vector3.Distance(suited.Position, suited.Look) / MathF.Max(1e-6f, Vector3.Distance(basePose.Position, basePose.Look)) : float.NaN;
                    // Points that Project cannot place are dropped, so the corner ranges cover
                    // only the projectable points.
                    var corners = pts.Select(w => Project(fit, asp, w)).Where(q => q.HasValue).Select(q => q!.Value).ToList();
                    string cornerText = corners.Count > 0
                        ? $"四隅 x {corners.Min(q => q.Item1).ToString("0.000", CultureInfo.InvariantCulture)}〜{corners.Max(q => q.Item1).ToString("0.000", CultureInfo.InvariantCulture)}・y {corners.Min(q => q.Item2).ToString("0.000", CultureInfo.InvariantCulture)}〜{corners.Max(q => q.Item2).ToString("0.000", CultureInfo.InvariantCulture)}"
                        : "点なし";
                    Log($"[Camera] 視点「{view.Id}」の fit_props（{string.Join("・", view.FitProps)}）：横÷縦 {asp.ToString("0.00", CultureInfo.InvariantCulture)} で {dist.ToString("0.000", CultureInfo.InvariantCulture)} 倍（入るのに要る {need.ToString("0.000", CultureInfo.InvariantCulture)} 倍）・{cornerText}・頭の上端の高さ {SafeAreaFor(asp).Top.ToString("0.000", CultureInfo.InvariantCulture)} より下");
                }
            }
        }
        Log($"[Camera] 目印（0 秒の姿勢）：{_camAnchors}／視点 {string.Join("・", _views.Select(v => $"{v.Id}={v.DisplayName}"))}");
        EdgeClassifyViews();
        // Per-actor anchors and occlusion samples belong to the previous stage and are rebuilt
        // here. The main actor is keyed by its ActorId.
        _actorAnchors.Clear();
        _occlusionSampleCache.Clear();
        if (_camAnchors != null)
            _actorAnchors[_player.ActorId] = _camAnchors;

        foreach (var e in _crowd)
        {
            e.Animator.Apply(e.Player.Evaluate(0, 0));
            ApplyScenePlace(e.Scene, e.Player, 0);
            e.Scene.ApplyBodyPoseNow();
            var eAnchors = MeasureAnchors(e.Scene);
            // A crowd member without anchors is left out of the dictionary and reported as a note
            // instead.
            if (eAnchors != null)
            {
                _actorAnchors[e.Id] = eAnchors;
                Log($"[Camera] 目印 {e.Id}（0 秒の姿勢）：{eAnchors}");
            }
            else
                notes.Add(Str.Camera_AnchorsMissing(e.Id));
        }
        foreach (var cut in _player.Source.Camera)
        {
            var vid = cut.View;
            // Cuts with no view are not checked. Only a named view that is absent is reported,
            // together with the available ids.
            if (vid != null && _views.All(v => v.Id != vid))
                notes.Add(Str.Camera_ViewMissing(cut.At, vid, string.Join("・", _views.Select(v => v.Id))));
        }

        if (_camAnchors != null)
            notes.AddRange(CheckComposition(CompositionAspects(), true).Problems);

        if (_camAnchors != null)
        {
            foreach (var cut in _player.Source.Camera.Where(c => c.MoveSeconds > 0))
            {
                // Distinct drops the duplicate ratio when FrameAspect equals 16:9 or 9:16.
                foreach (var asp in new[] { 16f / 9f, FrameAspect, 9f / 16f }.Distinct())
                {
                    var move = _player.SlidesMoveAt(cut, cut.At, _camAnchors, _views, asp, CurrentBackdrop(), out var why);
                    Log(string.Create(CultureInfo.InvariantCulture, $"[Camera] 全面へ寄る {cut.At:0.00}秒（寄る {cut.MoveSeconds:0.##}・溶かす {0.4:0.##}・アクター {0.4:0.##} 秒）横÷縦 {asp:0.00}：") +
                        (move != null ? $"元 {move.Previous.Label} {move.From} → 寄った位置 {move.Fill}"
                                      : $"寄らずに切り替える（{why}）"));
                }
            }
        }

        // 見切れを出さない切り方を選ぶ前に、切り替え点ごとの見え方を取っておく
        PrepareOcclusionSamples(FrameAspect);

        // いまの時刻の姿勢へ戻す
        _animator.Apply(_player.Evaluate(_clock, 0));
        ApplyScenePlace(_scene, _player, _clock);
        _scene.ApplyBodyPoseNow();
        // Crowd members are restored too, because the loop above left them at time zero.
        foreach (var e in _crowd)
        {
            e.Animator.Apply(e.Player.Evaluate(_clock, 0));
            ApplyScenePlace(e.Scene, e.Player, _clock);
            e.Scene.ApplyBodyPoseNow();
        }
        return notes;
    }

    // 寄せ方を調べる姿。書き出しで出す大きさの姿と、出しているいま画面の姿を調べる
    private float[] CompositionAspects()
    {
        // Checks the on-screen ratio and the export frame ratio. For example, a 1920×1080 export
        // size adds about 1.778, and Distinct merges it with an equal screen ratio.
        var (w, h) = VideoExportPlan.SizeOf(_exportAspect, _exportQuality);
        var list = new List<float> { ScreenAspectForCheck, w / (float)h };
        // Setting this variable to "all" also adds 16:9, 1:1 and 9:16.
        if (Environment.GetEnvironmentVariable("EVSALIA_CHECK_ASPECTS") == "all")
            list.AddRange(new[] { 16f / 9f, 1f, 9f / 16f });
        return list.Distinct().ToArray();
    }

    /// <summary>
    /// Portrait screens, with a ratio below 1, are checked as 16:9 instead.
    /// </summary>
    private float ScreenAspectForCheck => ScreenAspect >= 1 ? ScreenAspect : 16f / 9f;

    /// <summary>
    /// With live slides off, the player's camera at time t is used. With them on, the cut is
    /// resolved directly at offset 0.
    /// </summary>
    private SceneCamera.Pose CutPose(CameraCut cut, double t, Anchors anchors, float aspect)
    {
        // ライブの全面へ寄る切り替えが有効なときは切り替えの姿を解く。それ以外はプレイヤーのカメラ
        if (!_liveSlidesOn)
            return _player.CameraAt(t, anchors, _views, aspect, CurrentBackdrop()).Value;
        return Resolve(cut, 0, anchors, _views, aspect, CurrentBackdrop());
    }
}
