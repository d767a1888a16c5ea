/*
 * Moves the orbit camera for this page and checks what it frames. User moves are trimmed by a
 * binary search so the backdrop's edges stay out of the frame. View presets are cycled, placed,
 * and placed again when the frame aspect changes. Every camera cut is projected at several aspect
 * ratios to check head, feet and group framing against the safe area, and stills can be captured
 * at a chosen aspect. The methods share `_uiView`, `_cameraFollowsScene`, `_uiViewAspect` and
 * `_frameAspectOverride`, and convert poses through `ToM`/`ToCm` and the `Cm` factor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorroRia.Motion;
using NorroRia.Rbfx;
using RbfxMauiHost.Native;

namespace NorroRia.Pages
{
    public partial class DemoPage : RbfxHostPage
    {
        /// <summary>シーンの人の正面の向き（度）。腕の付け根が取れない時は null。</summary>
        private float? FacingAzimuthDeg(SceneAssembler scene = null)
        {
            // When no scene is passed, the page's current `_scene` is used.
            scene ??= _scene;
            // 向きは腕の並び（左腕→右腕）に水平に直交する方向から決める。
            if (!scene.BoneNodes.TryGetValue("Upper_arm_L", out ulong L) ||
                !scene.BoneNodes.TryGetValue("Upper_arm_R", out ulong R)) return null;
            if (RbfxBridge.NodeGetWorldPosition(L, out var pl) != 0 ||
                RbfxBridge.NodeGetWorldPosition(R, out var pr) != 0) return null;
            // `d` is the horizontal vector from the right upper arm to the left one, with height
            // dropped, so a raised or lowered arm does not tilt the result.
            var d = new System.Numerics.Vector3(pl.X - pr.X, 0, pl.Z - pr.Z);
            // Crossing `(dx,0,dz)` with +Y gives `(-dz,0,dx)`, a horizontal perpendicular.
            // Example: left arm at x=0.2 and right at x=-0.2 with equal z gives `d=(0.4,0,0)` and
            // `f=(0,0,0.4)`.
            var f = System.Numerics.Vector3.Cross(d, System.Numerics.Vector3.UnitY);
            // Arms that nearly coincide horizontally give no usable direction, so null is returned
            // rather than an arbitrary angle.
            if (f.Length() < 1e-3f) return null;
            // Azimuth is measured with 0° toward -Z, in degrees within (-180, 180]. The example
            // above gives `atan2(0, -0.4)` = 180°.
            return MathF.Atan2(f.X, -f.Z) * 180f / MathF.PI;
        }

        // ── UI からの移動・取得 ───────────────────────────────────────
        /// <summary>探さず、すぐ適用。</summary>
        private void ApplyPose(SceneCamera.Pose p, float dAz = 0, float dEl = 0)
        {
            // The pose distance is scaled by `Cm` into the orbit's units. The same radius feeds
            // both the perspective setup and the orbit placement.
            float r = p.Distance * Cm;
            SetCameraPerspective(r);
            SetOrbitTarget(ToCm(p.Look), r, p.AzimuthDeg + dAz, p.ElevationDeg + dEl);
            // Records the pose as it was actually applied, read back from the orbit rather than
            // taken from `p`, so the offsets `dAz`/`dEl` are included.
            _edgeAppliedPose = CurrentPose();
            BeforeScreenRender();
        }

        private SceneCamera.Pose CurrentPose()
        {
            // This is the inverse of `ApplyPose`'s conversion: the center goes through `ToM` and
            // the distance is divided by `Cm`.
            var (az, el) = OrbitAngles;
            return SceneCamera.FromOrbit(ToM(OrbitCenter), OrbitDistance / Cm, az, el);
        }

        /// <summary>UI からのカメラ移動。背景の端が映るなら、映らないところまで
        /// 二分探索で動かして止め、止めた理由をバーに出す。</summary>
        private void TryMoveCamera(float dAz, float dEl, float zoom)
        {
            // Does nothing until the orbit camera exists.
            if (!OrbitReady) return;
            var (az, el) = OrbitAngles;
            var look = ToM(OrbitCenter);
            var dist = OrbitDistance / Cm;
            var bd = CurrentBackdrop();
            // With no backdrop there are no edges to avoid, so the move is applied whole.
            if (bd == null) { OrbitCamera(dAz, dEl, zoom); return; }
            var aspect = FrameAspect;
            // `now` is the coverage before moving. `At` is a local function, so calling it before
            // its declaration is valid.
            var now = SceneCamera.CheckBackdrop(bd, At(0), aspect);
            // `At(s)` is the fraction `s` of the requested move. Angles scale linearly, zoom
            // scales geometrically, and elevation is clamped to ±85°. Example: zoom 1.21 at s=0.5
            // multiplies distance by 1.1.
            SceneCamera.Pose At(float s) => SceneCamera.FromOrbit(look,
                dist * MathF.Pow(zoom, s), az + dAz * s, Math.Clamp(el + dEl * s, -85f, 85f));
            bool Ok(float s)
            {
                var c = SceneCamera.CheckBackdrop(bd, At(s), aspect);
                // If an edge already shows, any step that does not enlarge the uncovered fraction
                // is allowed, so the user can still move out of a bad pose. Otherwise the step
                // must show no edge.
                return !now.Ok ? c.MissFraction <= now.MissFraction + 1e-6f : c.Ok;
            }
            // The full move passes. `ShowCameraLimit(null)` leaves the status bar untouched.
            if (Ok(1f)) { OrbitCamera(dAz, dEl, zoom); ShowCameraLimit(null); return; }
            // `Ok(0)` always holds under both rules, so `lo` stays a passing fraction and `hi` a
            // failing one.
            float lo = 0f, hi = 1f;
            // Fourteen halvings narrow the boundary to 1/16384 of the move.
            for (int i = 0; i < 14; i++)
            {
                float m = (lo + hi) / 2;
                if (Ok(m)) lo = m; else hi = m;
            }
            // Steps of 0.1% of the move or less are not applied. Zoom is raised to `lo` to match
            // how `At` interpolates.
            if (lo > 1e-3f) OrbitCamera(dAz * lo, dEl * lo, MathF.Pow(zoom, lo));
            // The reason reported comes from the first failing pose `hi`, not from the pose
            // actually applied.
            var pose = At(hi);
            var cov = SceneCamera.CheckBackdrop(bd, pose, aspect);
            // A zoom factor above 1 reports a zoom-out limit, a pure elevation change a move
            // limit, and anything else an orbit limit.
            ShowCameraLimit(zoom > 1f ? Localization.Str.Camera_LimitZoomOut(bd.WidthLabelM, cov.Reason)
                : (dEl != 0 && dAz == 0) ? Localization.Str.Camera_LimitMove(bd.WidthLabelM, cov.Reason)
                : Localization.Str.Camera_LimitOrbit(bd.WidthLabelM, cov.Reason));
            Log($"[Camera] 止めた：{dAz:+0;-0}°・倍率 {zoom:0.00} の {lo:0.00} まで動かした。いま {CurrentPose()}／先 {cov}");
        }

        /// <summary>止めた理由をバーに出す。理由が無い時は触らない。</summary>
        private void ShowCameraLimit(string message) { if (message != null) SetStatus(message, false); }

        /// <summary>縦横比が変わったら、選んでいた視点を当て直す。</summary>
        private void RefitUiViewIfAspectChanged()
        {
            // Refits only when a UI view preset, rather than the scene, drives the camera, and
            // only when refitting is enabled.
            if (_cameraFollowsScene || _uiView == null || !UiViewRefitOn) return;
            // A NaN aspect means the view was never placed, so it is always applied. Otherwise
            // changes within 1e-4 are ignored.
            if (!float.IsNaN(_uiViewAspect)
                && Math.Abs(FrameAspect - _uiViewAspect) <= 1e-4f) return;
            Log(string.Create(Inv, $"[Camera] 視点「{_uiView}」を縦横比 {_uiViewAspect:0.000} → {FrameAspect:0.000} で当て直す"));
            ApplyUiView();
        }

        /// <summary>視点バーに出す名前。</summary>
        private string ViewLabel {
            get {
                // A null view stands for the scene's own camera. An id with no matching preset
                // falls back to the raw id.
                if (_uiView == null) return Localization.Str.Cycle_ViewAsScene;
                var v = _views.FirstOrDefault(v => v.Id == _uiView);
                return Localization.Str.Camera_ViewLabel(v?.DisplayName ?? _uiView);
            }
        }

        private void OnCycleViewClicked(object sender, EventArgs e)
        {
            // The list starts with null, the scene view, so cycling wraps from the last preset
            // back to the scene camera.
            var order = new List<string> { null };
            order.AddRange(_views.Select(v => v.Id));
            // An id not in the list gives -1 and lands on index 0, the scene view. Example: with 3
            // presets, from index 3 `(3+1)%4 = 0`.
            var i = order.IndexOf(_uiView);
            _uiView = order[(i + 1) % order.Count];
            UpdateViewPick();
            ApplyUiView();
        }

        /// <summary>視点を当てる。null（シーン視点）ならシーン側のカメラに戻す。</summary>
        private void ApplyUiView()
        {
            if (_uiView == null)
            {
                // Clearing `_lastCut` and `_lastScenePose` before re-evaluating the player at
                // `_clock` hands the camera back to the scene.
                _cameraFollowsScene = true;
                _lastCut = null; _lastScenePose = null;
                if (_player != null) UpdateSceneCamera(_player.Evaluate(_clock));
                else FrameCamera(0, 0);
                return;
            }
            var view = _views.FirstOrDefault(v => v.Id == _uiView);
            var a = AnchorsNow;
            // With an unknown preset or no anchors, nothing changes, including whether the camera
            // follows the scene.
            if (view == null || a == null) return;
            _cameraFollowsScene = false;
            // Stores the aspect that the placement used, for `RefitUiViewIfAspectChanged` to
            // compare against.
            _uiViewAspect = FrameAspect;
            var (pose, note) = SceneCamera.PlaceView(view, a, FrameAspect, CurrentBackdrop());
            ApplyPose(pose);
            if (note != null) SetStatus(Localization.Str.Camera_ViewNote(view.DisplayName, note), true);
        }

        /// <summary>
        /// For every cut in time order and every aspect, projects head tops at sampled times, then
        /// feet or horizontal extent at the cut start, then backdrop coverage. Returns the issues,
        /// one summary line per cut and aspect, and the number of checks made.
        /// </summary>
        private CompositionResult CheckComposition(IEnumerable<float> aspects, bool log)
        {
            var issues = new List<string>(); var okLines = new List<string>();
            // Without a player or camera anchors, an empty result with zero checks is returned.
            if (_player == null || _camAnchors == null) return new CompositionResult(issues, okLines, 0);
            var a = _camAnchors;
            var C = System.Globalization.CultureInfo.InvariantCulture;
            var cuts = _player.Source.Camera.OrderBy(c => c.At).ToList();
            var bd = CurrentBackdrop();
            var checks = 0;
            var headTops = new SortedDictionary<double, System.Numerics.Vector3>();
            SceneCamera.Pose ResolvePose(ScenePlayer.CameraCut c, double t, SceneCamera.Anchors an, float asp)
                => SceneCamera.Resolve(c, ScenePlayer.ZoomProgress(c, t), an, _views, asp, bd);
            System.Numerics.Vector3 HeadTop(double t) => HeadTopAt(t, headTops, a);
            for (int k = 0; k < cuts.Count; k++)
            {
                var cut = cuts[k];
                // A cut lasts until the next cut starts. The last cut lasts until the end of the
                // clip.
                double cutTo = k + 1 < cuts.Count ? cuts[k + 1].At : _player.LengthSeconds;
                // 頭は 0.5 秒ごと、ズームするカットは終端も見る。
                var times = new List<double>();
                // Example: a cut from 2.0 to 3.2 s is sampled at 2.0, 2.5 and 3.0. The end point
                // itself is excluded.
                for (double t = cut.At; t < cutTo - 1e-6; t += 0.5) times.Add(Math.Round(t, 3));
                // The zoom end is clamped to the cut's end and may repeat a time that was already
                // sampled.
                if (cut.Zoom != null) times.Add(Math.Min(cutTo, cut.At + cut.DurationSeconds));
                // A missing frame counts as `full_body`, and a cut with a view preset always
                // counts as a person cut.
                bool personCut = cut.View != null || (cut.Frame ?? "full_body") == "full_body";
                var (anchorsAt, sceneAt) = AnchorsForCut(cut, null);
                // Falls back to `_camAnchors` when the cut resolves no anchors of its own.
                var ca = anchorsAt ?? a;
                // 全員（アクター＋エキストラ）を撮るカットでは、エキストラも見る。
                bool groupCut = cut.ActorId == "all" && _crowd.Count > 0;
                // Group cuts add each extra in the group shot. A cut resolved in another scene
                // lists that scene's anchors as the only "other" point set.
                var others = groupCut ? _crowd.Where(HasActorAnchors).Select(ActorAnchorsOf).ToList()
                    : (sceneAt == null || sceneAt == _scene) ? new List<SceneCamera.Anchors>() : new List<SceneCamera.Anchors> { ca };
                // `scene` decides whether the page's own character's head and feet are included.
                var scene = groupCut || sceneAt == null || sceneAt == _scene;
                foreach (var aspect in aspects)
                {
                    checks++;
                    var safe = SceneCamera.SafeAreaFor(aspect);
                    var scope = cut.ActorId != null
                        ? Localization.Str.Camera_CutWhereActor(cut.At, CutName(cut), cut.ActorId, SceneCamera.AspectName(aspect))
                        : Localization.Str.Camera_CutWhere(cut.At, CutName(cut), SceneCamera.AspectName(aspect));
                    var lens = new List<string>();
                    // `worst` is the smallest projected y, the highest head point, with 0 at the
                    // frame top.
                    double worst = double.MaxValue, worstAt = cut.At;
                    bool behind = false;
                    var startNote = SceneCamera.ResolveWithNote(cut, 0, ca, _views, aspect, bd).Item2;
                    var endNote = cut.Zoom != null ? SceneCamera.ResolveWithNote(cut, 1, ca, _views, aspect, bd).Item2 : null;
                    // The start and end notes are merged so that an identical note is listed once.
                    foreach (var n in new[] { startNote, endNote }.Where(n => n != null).Distinct()) lens.Add(n);

                    // 頭の上端のうち、いちばん上に出るところ。
                    foreach (var t in times)
                    {
                        var pose = ResolvePose(cut, t, ca, aspect);
                        var g = new List<System.Numerics.Vector3>();
                        if (scene) g.Add(HeadTop(t));
                        g.AddRange(others.Select(o => o.HeadTop));
                        foreach (var p in g)
                        {
                            var v = SceneCamera.Project(pose, aspect, p);
                            // A null projection means the point is behind the camera.
                            if (v == null) behind = true;
                            else if (v.Value.Item2 < worst) { worst = v.Value.Item2; worstAt = t; }
                        }
                    }
                    // Precedence is: behind the camera, then cut by the top edge, then inside the
                    // top safe band. For example, `worst = -0.03` reports a 3% cut at `worstAt`.
                    if (behind) lens.Add(Localization.Str.Camera_HeadBehind);
                    else if (worst < 0) lens.Add(Localization.Str.Camera_HeadCutTop(-worst * 100, worstAt));
                    else if (worst < safe.Top) lens.Add(Localization.Str.Camera_HeadInSafeTop(safe.Top * 100, worst * 100, worstAt));

                    double feetY = double.NaN;
                    string scoreSide = "";
                    // In a tight vertical group only the faces' horizontal extent is checked.
                    // `feetY` stays NaN, so the summary omits feet.
                    if (personCut && groupCut && TightVerticalGroup(aspect))
                    {
                        // 縦に詰まった全員のカットは、顔が左右の端に収まるかだけを見る。
                        var sp = ResolvePose(cut, cut.At, ca, aspect);
                        float left = float.MaxValue, right = float.MinValue;
                        foreach (var p in FacePoints(null))
                        {
                            if (SceneCamera.Project(sp, aspect, p) is { } v)
                            {
                                left = Math.Min(left, v.Item1);
                                right = Math.Max(right, v.Item1);
                            }
                        }
                        // A tolerance of 0.005 beyond the left and right safe margins is allowed
                        // before reporting.
                        if (left < safe.Left - 0.005f || right > 1f - safe.Right + 0.005f)
                            lens.Add(Localization.Str.Camera_FacesOutSide(left * 100, (1f - right) * 100, safe.Left * 100));
                        scoreSide = string.Format(C, "・{0} 人の顔 左 {1:0.0}%〜右 {2:0.0}%（足元は切ってよい）",
                            others.Count + (scene ? 1 : 0), left * 100, (1f - right) * 100);
                    }
                    else if (personCut)
                    {
                        // Feet and group width are checked only at the cut start, not at the zoom
                        // end.
                        var sp = ResolvePose(cut, cut.At, ca, aspect);
                        var feet = new List<System.Numerics.Vector3>();
                        if (scene) feet.Add(a.Base);
                        feet.AddRange(others.Select(o => o.Base));
                        foreach (var p in feet)
                        {
                            if (SceneCamera.Project(sp, aspect, p) is not { } v) continue;
                            // `feetY` keeps the lowest foot, which is the largest y.
                            if (double.IsNaN(feetY) || v.Item2 > feetY) feetY = v.Item2;
                            // y above 1 is below the frame. Between `1 - safe.Bottom` and 1 the
                            // foot is inside the bottom safe band.
                            if (v.Item2 > 1f) lens.Add(Localization.Str.Camera_FeetCutBottom((v.Item2 - 1f) * 100));
                            else if (v.Item2 > 1f - safe.Bottom) lens.Add(Localization.Str.Camera_FeetNearBottom((1f - v.Item2) * 100, safe.Bottom * 100));
                        }
                        if (groupCut)
                        {
                            float left = float.MaxValue, right = float.MinValue;
                            foreach (var p in GroupPoints(null))
                            {
                                if (SceneCamera.Project(sp, aspect, p) is { } v)
                                {
                                    left = Math.Min(left, v.Item1);
                                    right = Math.Max(right, v.Item1);
                                }
                            }
                            if (left < safe.Left - 0.005f || right > 1f - safe.Right + 0.005f)
                                lens.Add(Localization.Str.Camera_GroupOutSide(left * 100, (1f - right) * 100, safe.Left * 100));
                            scoreSide = string.Format(C, "・{0} 人 左 {1:0.0}%〜右 {2:0.0}%",
                                others.Count + (scene ? 1 : 0), left * 100, (1f - right) * 100);
                        }
                    }

                    // 背景の端は、カットの始めとズームの終端で見る。
                    string backdrop = "";
                    // Backdrop coverage is checked at the cut start, and also at the zoom end for
                    // zoom cuts.
                    if (bd != null)
                    {
                        var at = cut.Zoom == null ? new[] { cut.At } : new[] { cut.At, Math.Min(cutTo, cut.At + cut.DurationSeconds) };
                        foreach (var t in at)
                        {
                            var cov = SceneCamera.CheckBackdrop(bd, ResolvePose(cut, t, ca, aspect), aspect);
                            if (!cov.Ok) lens.Add(Localization.Str.Camera_BackdropAt(cov, t));
                            // The summary label reflects the last time checked, the zoom end when
                            // there is one.
                            backdrop = cov.Ok ? "端なし" : "端あり";
                        }
                    }
                    // The summary line shows the pose at the cut start.
                    var ep = ResolvePose(cut, cut.At, ca, aspect);
                    okLines.Add(string.Format(C, "{0}：頭の上端 上から {1:0.0}%{2}{3}・{4}／{5}",
                        scope, worst * 100,
                        double.IsNaN(feetY) ? "" : string.Format(C, "・足元 下から {0:0.0}%", (1 - feetY) * 100),
                        scoreSide, bd == null ? "背景なし" : backdrop, ep));
                    // Each issue is prefixed with the cut, actor and aspect it belongs to.
                    foreach (var l in lens) issues.Add(Localization.Str.Actor_Labeled(scope, l));
                }
            }
            if (log)
            {
                foreach (var o in okLines) Log("[Camera] 構図 " + o);
                Log(issues.Count > 0
                    ? $"[Camera] 構図チェック：{issues.Count} 件\n  " + string.Join("\n  ", issues)
                    : $"[Camera] 構図チェック：切り替え {cuts.Count} つ × 縦横比 {aspects.Count()} 通り、問題なし" + (bd == null ? "（背景なし）" : "（" + bd.Describe() + "）"));
            }
            // `checks` counts one per cut and aspect pair, not per sampled time.
            return new CompositionResult(issues, okLines, checks);
        }

        private string CutName(ScenePlayer.CameraCut c)
        {
            // A preset cut shows the preset's display name, or its id when no preset matches.
            // Otherwise it shows the frame label.
            var viewName = c.View != null
                ? Localization.Str.Camera_CutView(_views.FirstOrDefault(x => x.Id == c.View)?.DisplayName ?? c.View)
                : FrameLabel(c.Frame);
            if (c.Zoom == null) return viewName;
            // Any zoom value other than "in" is described as a zoom out.
            bool zoomIn = c.Zoom == "in";
            return c.ZoomTo is string view2
                ? (!zoomIn ? Localization.Str.Camera_CutZoomOutTo(viewName, FrameLabel(view2), c.DurationSeconds) : Localization.Str.Camera_CutZoomInTo(viewName, FrameLabel(view2), c.DurationSeconds))
                : (!zoomIn ? Localization.Str.Camera_CutZoomOut(viewName, c.DurationSeconds) : Localization.Str.Camera_CutZoomIn(viewName, c.DurationSeconds));
        }

        private string DescribeCameraNow(float aspect)
        {
            var p = CurrentPose();
            var bd = CurrentBackdrop();
            var a = AnchorsNow;
            string text = "";
            if (a != null)
            {
                // 頭の上端は、頭のボーンの位置から測る。取れない時はアンカーの値。
                System.Numerics.Vector3 head = RbfxBridge.NodeGetWorldPosition(_scene.HeadNode, out var hw) == 0
                    ? ToM(hw) + new System.Numerics.Vector3(0, a.HeadTopAboveHead, 0) : a.HeadTop;
                var hp = SceneCamera.Project(p, aspect, head);
                var bf = SceneCamera.Project(p, aspect, a.Base);
                var hc = SceneCamera.Project(p, aspect, a.Base + new System.Numerics.Vector3(0, a.Hips, 0));
                // Points that fail to project become NaN in the text instead of stopping it.
                text = string.Format(Inv, "頭の上端 上から {0:0.0}%・足元 下から {1:0.0}%・頭の上端〜腰 {2:0.0}%",
                    (hp?.Item2 ?? double.NaN) * 100, (1 - (bf?.Item2 ?? double.NaN)) * 100,
                    ((hc?.Item2 ?? double.NaN) - (hp?.Item2 ?? double.NaN)) * 100);
            }
            return $"{SceneCamera.AspectName(aspect)}：{(bd == null ? "背景なし" : SceneCamera.CheckBackdrop(bd, p, aspect).ToString())}・{text}／{p}";
        }

        /// <summary>指定の縦横比でカメラを置き、静止画を 1 枚保存する（音声なし）。</summary>
        private async System.Threading.Tasks.Task SaveAspectStillAsync(string dir, string label, int w, int h, Action placeCamera)
        {
            // Overriding the frame aspect makes `placeCamera` and `FrameAspect` use w/h. Stopping
            // scene-follow keeps the scene from moving the camera after it is placed.
            _frameAspectOverride = (float)w / h;
            _cameraFollowsScene = false;
            placeCamera();
            Log("[Camera] 画 " + label + "：" + DescribeCameraNow((float)w / h));
            var opts = new VideoExportOptions { Width = w, Height = h, Fps = 30, Watermark = false, WithAudio = false };
            // 口の形は先読みせず、静止画の時刻で作る。
            var source = new ExportFrameSource(this) { LipsyncLeadSeconds = 0 };
            // The frame loop stays paused during capture. The `finally` block resumes it and
            // clears the aspect override even when capture throws.
            PauseFrameLoop();
            try
            {
                var result = await VideoExporter.CaptureStillAsync(
                    opts, source, _clock, System.IO.Path.Combine(dir, label + ".png"), Log);
                // A failed capture is logged, not thrown.
                if (!result.Ok) Log("[Camera] NG 静止画 " + label + "：" + result.Message);
            }
            finally { ResumeFrameLoop(); _frameAspectOverride = null; }
        }
    }
}
