/*
 * Keeps the character's standing place (x and z in metres, yaw in degrees) and lets the place
 * buttons nudge it, refusing any part of a move that fails the place check. Before a button's move
 * runs, RunWhenReachReady makes sure the body's reach hull is measured. MeasureReachAsync steps
 * the scene timeline in short main-thread chunks through StepReach to collect skin matrices, then
 * builds a floor-projected convex hull on the thread pool with HullOf. The hull is cached in
 * _reach, keyed by body node and player instance, and ReachAt places it on the floor for a given
 * place. TryMovePlace bisects for the largest passing fraction of a step, then ApplyPlaceNow
 * pushes the place to the scene and realigns camera, light and shadow.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using NorroRia.Diagnostics;
using NorroRia.Localization;
using NorroRia.Motion;
using NorroRia.Rbfx;
using RbfxMauiHost.Native;

namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
    /// <summary>環境変数の置き位置（<c>x:z:向き</c>）を読む。空なら null。</summary>
    private static ScenePlayer.Place? ParsePlaceEnv(string? env)
    {
        // Blank input gives null. Missing z or yaw parts default to 0, so "1.5" gives Place(1.5,
        // 0, 0). Parsing is culture-invariant, so the decimal mark is always '.', and a
        // non-numeric part throws.
        if (string.IsNullOrWhiteSpace(env))
            return null;
        string[] parts = env.Split(':');
        CultureInfo inv = CultureInfo.InvariantCulture;
        return new ScenePlayer.Place(
            float.Parse(parts[0], inv),
            parts.Length > 1 ? float.Parse(parts[1], inv) : 0f,
            parts.Length > 2 ? float.Parse(parts[2], inv) : 0f);
    }

    /// <summary>場面の時刻 <paramref name="t"/> の持ち上げと置き位置を場面へ渡し、場面の毎コマの処理を呼ぶ。</summary>
    private static void ApplyScenePlace(SceneAssembler scene, ScenePlayer? player, double t)
    {
        Func<double, double>? lift = player?.LiftOverride;
        if (lift != null)
        {
            // SitLiftCm is written only when none is set or the new lift differs by more than
            // 1e-6, so frames where the lift has not changed leave it alone.
            if (scene.SitLiftCm is not double current || Math.Abs(current - lift(t)) > 1e-6)
                scene.SitLiftCm = lift(t);
        }
        // The place is assigned only when it differs, and the frame hook runs last, after lift and
        // place are applied.
        if (player?.PlaceAt(t) is ScenePlayer.Place place && place != scene.ActorPlace)
            scene.ActorPlace = place;
        player?.FrameHook?.Invoke(t);
    }

    /// <summary>
    /// _uiPlace having a value means the user moved the character, so the label says "moved";
    /// otherwise it reports the scene's own place.
    /// </summary>
    private string PlaceLabel => _uiPlace.HasValue
        ? Str.Place_LabelMoved(DescribePlace(EffectivePlace))
        : Str.Place_LabelScene(DescribePlace(EffectivePlace));

    /// <summary>
    /// Offsets under 0.0001 m and yaw under 0.001° count as zero. Positive x reads as right,
    /// positive z as back and positive yaw as a left turn, so Place(-0.5, 0, 30) reads as left 0.5
    /// m, zero z, turned left 30.
    /// </summary>
    private static string DescribePlace(ScenePlayer.Place p)
    {
        if (p.IsOrigin)
            return Str.Place_DescCenter;
        string x = Math.Abs(p.XM) < 0.0001f ? Str.Place_DescXZero
            : p.XM > 0f ? Str.Place_DescRightM(p.XM) : Str.Place_DescLeftM(-p.XM);
        string z = Math.Abs(p.ZM) < 0.0001f ? Str.Place_DescZZero
            : p.ZM > 0f ? Str.Place_DescBackM(p.ZM) : Str.Place_DescForwardM(-p.ZM);
        string yaw = Math.Abs(p.YawDeg) < 0.001f ? Str.Camera_Front
            : p.YawDeg > 0f ? Str.Place_DescTurnLeft(p.YawDeg) : Str.Place_DescTurnRight(-p.YawDeg);
        return string.Format(CultureInfo.InvariantCulture, "{0}・{1}・{2}", x, z, yaw);
    }

    /// <summary>いまの置き位置を場面へ渡し、カメラ・照明・影をそろえる。返すのは注意書き。</summary>
    private List<string> ApplyPlaceNow(bool log = true)
    {
        var notes = new List<string>();
        // The old place is kept so the orbit branch can shift the camera centre by exactly the
        // change.
        ScenePlayer.Place before = _scene.ActorPlace;
        ScenePlayer.Place place = EffectivePlace;
        _scene.ActorPlace = place;
        if (log)
            Log($"[Place] 立ち位置 {place}（{(_uiPlace.HasValue ? "画面" : "場面のとおり")}）");
        // Without a body only the label is refreshed, and no notes come back.
        if (!_scene.HasBody)
        {
            UpdatePlaceControls();
            return notes;
        }
        // The follow flag is read before PrepareSceneCamera and set again in the follow branch, so
        // the choice of branch rests on the state from before this call.
        bool follows = _cameraFollowsScene;
        notes.AddRange(PrepareSceneCamera());
        ApplyLightingNow(log);
        _scene.UpdateGroundShadow();
        // The camera is chosen in priority order. A user-chosen view wins. Otherwise a following
        // camera is re-evaluated at _clock with the cut and pose caches cleared. Otherwise the
        // orbit centre is moved by the place change scaled by Cm, keeping yaw, pitch and distance:
        // moving x from 0 to 0.25 shifts the centre x by 0.25*Cm.
        if (_uiView != null)
        {
            ApplyUiView();
        }
        else if (follows && _player != null)
        {
            _cameraFollowsScene = true;
            _lastCut = null;
            _lastScenePose = null;
            UpdateSceneCamera(_player.Evaluate(_clock, 0d, null, 0d, 1d, 0d));
        }
        else if (OrbitReady)
        {
            (float yaw, float pitch) = OrbitAngles;
            RbfxVector3 center = OrbitCenter;
            SetOrbitTarget(
                new RbfxVector3(center.X + (place.XM - before.XM) * Cm, center.Y, center.Z + (place.ZM - before.ZM) * Cm),
                OrbitDistance, yaw, pitch);
        }
        UpdatePlaceControls();
        return notes;
    }

    private void UpdatePlaceControls()
    {
        if (PlaceLabelView == null)
            return;
        PlaceLabelView.Text = PlaceLabel;
    }

    /// <summary>
    /// Steps are PlaceStepM metres along x or z, or 15 degrees of yaw. Negative z is forward,
    /// matching DescribePlace.
    /// </summary>
    private void OnPlaceLeftClicked(object sender, EventArgs e) =>
        RunWhenReachReady("左へ", () => TryMovePlace(-PlaceStepM, 0f, 0f));

    private void OnPlaceRightClicked(object sender, EventArgs e) =>
        RunWhenReachReady("右へ", () => TryMovePlace(PlaceStepM, 0f, 0f));

    private void OnPlaceForwardClicked(object sender, EventArgs e) =>
        RunWhenReachReady("前へ", () => TryMovePlace(0f, -PlaceStepM, 0f));

    private void OnPlaceBackClicked(object sender, EventArgs e) =>
        RunWhenReachReady("後ろへ", () => TryMovePlace(0f, PlaceStepM, 0f));

    private void OnPlaceTurnLeftClicked(object sender, EventArgs e) =>
        RunWhenReachReady("左へ回す", () => TryMovePlace(0f, 0f, 15f));

    private void OnPlaceTurnRightClicked(object sender, EventArgs e) =>
        RunWhenReachReady("右へ回す", () => TryMovePlace(0f, 0f, -15f));

    /// <summary>
    /// Reset drops the user place so EffectivePlace falls back to the scene's, and it skips the
    /// reach wait. The status counts as fine only when there are no notes.
    /// </summary>
    private void OnPlaceResetClicked(object sender, EventArgs e)
    {
        _uiPlace = null;
        List<string> notes = ApplyPlaceNow(true);
        SetStatusWithDev(PlaceLabel ?? "", NotesText(notes), notes.Count == 0);
    }

    /// <summary>置き位置を動かす。行けないところは、行ける所まで（二分探索）で止めて理由を出す。</summary>
    internal bool TryMovePlace(float dx, float dz, float dyaw)
    {
        // Moves are refused with no body or while a sitting place is set.
        if (!_scene.HasBody)
        {
            SetStatus(Str.Place_NeedBody, false);
            return false;
        }
        if (_sitPlace.HasValue)
        {
            SetStatus(Str.Place_SittingNoMove, false);
            return false;
        }
        ScenePlayer.Place now = EffectivePlace;
        // If the current place already fails, a candidate passes as long as its Badness is no
        // worse (within 1e-6), so a character standing outside can still move back toward valid
        // ground.
        PlaceCheckResult nowCheck = CheckPlace(now);

        // At(s) is the place after fraction s of the step, with yaw wrapped into range.
        ScenePlayer.Place At(float s) =>
            new ScenePlayer.Place(now.XM + dx * s, now.ZM + dz * s, NormalizeYaw(now.YawDeg + dyaw * s));

        bool Ok(float s)
        {
            PlaceCheckResult check = CheckPlace(At(s));
            if (!nowCheck.Ok)
                return check.Badness <= nowCheck.Badness + 1e-6f;
            return check.Ok;
        }

        float reached = 1f;
        string? reason = null;
        // When the full step fails, twelve halvings shrink [lo, hi] to 1/4096 of the step; lo is
        // treated as passing and hi as failing. The reason comes from hi, just past the boundary.
        // Example: with a 0.25 m step and a boundary 0.1 m away, reached is about 0.4.
        if (!Ok(1f))
        {
            float lo = 0f;
            float hi = 1f;
            for (int i = 0; i < 12; i++)
            {
                float mid = (lo + hi) / 2f;
                if (Ok(mid))
                    lo = mid;
                else
                    hi = mid;
            }
            reached = lo;
            reason = CheckPlace(At(hi)).Reason;
        }
        // A fraction of 0.001 or less counts as no move, so the place stays put but the reason is
        // still reported.
        if (reached > 0.001f)
        {
            ScenePlayer.Place exact = At(reached);
            // Rounding to centimetres and whole degrees keeps the label tidy. The rounded place is
            // used only if it still passes, or if the start already failed; otherwise the exact
            // bisected place is kept, so rounding cannot push it over the edge.
            var rounded = new ScenePlayer.Place(MathF.Round(exact.XM, 2), MathF.Round(exact.ZM, 2), MathF.Round(exact.YawDeg));
            _uiPlace = CheckPlace(rounded).Ok || !nowCheck.Ok ? rounded : exact;
            ApplyPlaceNow(true);
        }
        if (reason != null)
            SetStatus(dyaw != 0f ? Str.Place_CannotTurn(reason, PlaceLabel) : Str.Place_CannotMove(reason, PlaceLabel), false);
        else
            SetStatus(PlaceLabel, true);
        Log($"[Place] 動かす Δx {dx:+0.00;-0.00}m・Δz {dz:+0.00;-0.00}m・Δ向き {dyaw:+0;-0}° の {reached:0.00} まで → {EffectivePlace}"
            + (reason == null ? "" : "／止めた：" + reason));
        // True only when the whole step was taken.
        return reason == null;
    }

    /// <summary>
    /// Wraps into [-180, 180]; for example 190 becomes -170, and ±180 are left as they are.
    /// </summary>
    private static float NormalizeYaw(float y)
    {
        while (y > 180f)
            y -= 360f;
        while (y < -180f)
            y += 360f;
        return y;
    }

    /// <summary>体が届く範囲が、いまの体と場面について測ってあるか。</summary>
    private bool ReachReady =>
        _reach is { } reach && reach.Item1 == _scene.BodyNode && ReferenceEquals(reach.Item2, _player);

    /// <summary>
    /// Measuring is needed only with a body, no sitting place, a visible stage set and no valid
    /// cache.
    /// </summary>
    private bool PlaceNeedsReach =>
        _scene.HasBody && !_sitPlace.HasValue && _scene.StageSet is { Visible: true } && !ReachReady;

    /// <summary>体が届く範囲を（要るなら）測り終えてから <paramref name="move"/> を行う。</summary>
    private async void RunWhenReachReady(string what, Action move)
    {
        // Being async void, this catches everything itself. A press while a measurement is running
        // is dropped, not queued.
        try
        {
            if (_reachTask != null)
                return;
            if (PlaceNeedsReach)
            {
                await EnsureReachAsync();
                // Checked again after the await: if the body or player changed during measuring,
                // the fresh hull does not match and the move is skipped.
                if (PlaceNeedsReach)
                {
                    Log("[Place] " + what + "：測る途中で場面・体が替わったので動かさない");
                    return;
                }
            }
            move();
        }
        catch (Exception ex)
        {
            AppLog.Caught(ex, "RunWhenReachReady");
            Log($"[Place] NG {what}：{ex}");
            SetStatus(ex.Message, false);
        }
    }

    private Task EnsureReachAsync()
    {
        if (ReachReady || !_scene.HasBody)
            return Task.CompletedTask;
        ReachJob? job = _reachJob;
        // An in-flight task is reused only when its job matches the current body and player;
        // otherwise a new measurement starts.
        if (job != null && job.Body == _scene.BodyNode && ReferenceEquals(job.Player, _player) && _reachTask is { } running)
            return running;
        Task task = MeasureReachAsync();
        if (!task.IsCompleted)
            _reachTask = task;
        return task;
    }

    /// <summary>場面の動きを小分けに主スレッドで進めて姿勢を集め、凸包は裏で作る。</summary>
    private async Task MeasureReachAsync()
    {
        Stopwatch sw = Stopwatch.StartNew();
        _scene.EnsureBodyPose();
        // The job snapshots body, player and pose, so later changes to the scene are detected
        // instead of mixed in.
        var job = new ReachJob { Body = _scene.BodyNode, Player = _player, Pose = _scene.BodyPose };
        _reachJob = job;
        SetPlaceMoveEnabled(false);
        string keepStatus = StatusLabel.Text;
        SetStatus(Str.Place_Measuring, true);
        try
        {
            // Each chunk runs about ReachChunkMs on the main thread, then yields 4 ms so the UI
            // keeps responding. A job that is no longer current is abandoned.
            while (!StepReach(job, ReachChunkMs))
            {
                await Task.Delay(4);
                if (!IsReachJobCurrent(job))
                {
                    Log("[Place] 体が届く範囲：測る途中で場面・体が替わった（捨てた）");
                    return;
                }
            }
            SkinnedPose pose = job.Pose;
            List<Matrix4x4[]> skins = job.Skins;
            Stopwatch bg = Stopwatch.StartNew();
            // Only the pose and the captured matrices go to the pool thread. The result is stored
            // only if the job is still current when the hull returns.
            Vector2[] hull = await Task.Run(() => HullOf(pose, skins));
            double bgMs = bg.Elapsed.TotalMilliseconds;
            if (!IsReachJobCurrent(job))
            {
                Log("[Place] 体が届く範囲：測る途中で場面・体が替わった（捨てた）");
                return;
            }
            _reach = (job.Body, job.Player, hull);
            LogReach(hull, string.Format(CultureInfo.InvariantCulture,
                "姿勢 {0} 個・主スレッド {1:0} ms（{2} 回に分けた）・裏 {3:0} ms・全体 {4:0} ms",
                skins.Count, job.MainMs, job.Chunks, bgMs, sw.Elapsed.TotalMilliseconds));
        }
        finally
        {
            // The shared fields are cleared only if they still belong to this job, so a newer
            // job's task is not wiped. The buttons come back on, and the old status returns only
            // if the measuring text is still showing.
            if (ReferenceEquals(_reachJob, job))
            {
                _reachJob = null;
                _reachTask = null;
            }
            SetPlaceMoveEnabled(true);
            if (StatusLabel.Text == Str.Place_Measuring)
                StatusLabel.Text = keepStatus;
        }
    }

    /// <summary>場面の時刻を 0.25 秒ずつ進めて姿勢を取る。<paramref name="budgetMs"/> を超えたら抜ける。終わったら true。</summary>
    private bool StepReach(ReachJob job, double budgetMs)
    {
        // job.T persists between calls, so each chunk resumes where the last stopped. For a 3 s
        // scene, samples fall at 0, 0.25 … 3.0, giving 13 poses; the 1e-6 lets the endpoint in.
        Stopwatch sw = Stopwatch.StartNew();
        job.Chunks++;
        try
        {
            if (job.Pose == null)
                return true;
            ScenePlayer? player = job.Player;
            if (player == null)
            {
                // With no player there is one pose to take: the current one.
                job.Skins.Add(job.Pose.CaptureSkin());
                return true;
            }
            try
            {
                while (job.T <= player.LengthSeconds + 1e-6)
                {
                    _animator.Apply(player.Evaluate(job.T, 0d, null, 0d, 1d, 0d));
                    _scene.ApplyBodyPoseNow();
                    job.Skins.Add(job.Pose.CaptureSkin());
                    job.T += 0.25;
                    // The budget is checked after each sample, so every chunk captures at least
                    // one pose.
                    if (sw.Elapsed.TotalMilliseconds > budgetMs)
                        break;
                }
            }
            finally
            {
                // The visible pose is restored to the playback time _clock even if sampling
                // throws.
                _animator.Apply(player.Evaluate(_clock, 0d, null, 0d, 1d, 0d));
                _scene.ApplyBodyPoseNow();
            }
            return job.T > player.LengthSeconds + 1e-6;
        }
        finally
        {
            job.MainMs += sw.Elapsed.TotalMilliseconds;
        }
    }

    private static Vector2[] HullOf(SkinnedPose? pose, List<Matrix4x4[]> skins)
    {
        if (pose == null || skins.Count == 0)
            return new[] { Vector2.Zero };
        // Workers are processor count minus one, clamped to between 1 and min(8, skins). With 10
        // cores and 20 skins that gives 8; with 4 cores and 2 skins, 2.
        int parts = Math.Clamp(Environment.ProcessorCount - 1, 1, Math.Min(8, skins.Count));
        var partials = new List<Vector2>[parts];
        // Each worker takes every parts-th skin and folds its hull after each skin; the hull of
        // hulls equals the hull of all points, so acc stays small. Only X and Z are kept, in the
        // body node's space.
        Parallel.For(0, parts, k =>
        {
            var acc = new List<Vector2>();
            for (int i = k; i < skins.Count; i += parts)
            {
                Vector3[] verts = pose.EvaluateWith(skins[i]);
                foreach (Vector3 v in verts)
                    acc.Add(new Vector2(v.X, v.Z));
                List<Vector2> hull = ConvexHull(acc);
                acc.Clear();
                acc.AddRange(hull);
            }
            partials[k] = acc;
        });
        // The partial hulls are merged, and an empty result falls back to the origin as a single
        // point.
        Vector2[] all = ConvexHull(partials.SelectMany(p => p).ToList()).ToArray();
        return all.Length != 0 ? all : new[] { Vector2.Zero };
    }

    private void LogReach(Vector2[] hull, string how)
    {
        Log(string.Format(CultureInfo.InvariantCulture,
            "[Place] 体が届く範囲（場面の動きの間、体のノードの中）：x {0:0.0}〜{1:0.0}・z {2:0.0}〜{3:0.0}cm（凸包 {4} 点）／{5}",
            hull.Min(p => p.X), hull.Max(p => p.X), hull.Min(p => p.Y), hull.Max(p => p.Y), hull.Length, how));
    }

    /// <summary>体が届く範囲（体のノードの中、cm）。まだ測っていなければその場で全部測る。</summary>
    private Vector2[] ReachHull()
    {
        // The fallback measures the whole timeline at once on the calling thread with no budget,
        // and caches the result without touching _reachJob.
        if (ReachReady)
            return _reach!.Value.Item3;
        Stopwatch sw = Stopwatch.StartNew();
        _scene.EnsureBodyPose();
        var job = new ReachJob { Body = _scene.BodyNode, Player = _player, Pose = _scene.BodyPose };
        StepReach(job, double.PositiveInfinity);
        Vector2[] hull = HullOf(job.Pose, job.Skins);
        _reach = (job.Body, job.Player, hull);
        LogReach(hull, string.Format(CultureInfo.InvariantCulture, "姿勢 {0} 個・その場で {1:0} ms", job.Skins.Count, sw.Elapsed.TotalMilliseconds));
        return hull;
    }

    private void SetPlaceMoveEnabled(bool on)
    {
        foreach (View? view in new View?[] { PlaceLeftButton, PlaceForwardButton, PlaceRightButton, PlaceTurnLeftButton, PlaceBackButton, PlaceTurnRightButton, PlanTurnLeftButton, PlanTurnRightButton })
        {
            if (view != null)
                view.IsEnabled = on;
        }
    }

    /// <summary>凸包（Andrew の単調連鎖）。同じ点は1つにまとめ、3点未満ならそのまま返す。</summary>
    private static List<Vector2> ConvexHull(List<Vector2> points)
    {
        // Points are sorted by X then Y, and equal neighbours are collapsed in place. Fewer than
        // three unique points come back as they are.
        Vector2[] pts = points.ToArray();
        Array.Sort(pts, (a, b) => a.X != b.X ? a.X.CompareTo(b.X) : a.Y.CompareTo(b.Y));

        static float Cross(Vector2 o, Vector2 a, Vector2 b) =>
            (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);

        int n = 0;
        for (int i = 0; i < pts.Length; i++)
        {
            if (n == 0 || pts[i] != pts[n - 1])
                pts[n++] = pts[i];
        }
        if (n < 3)
            return pts.Take(n).ToList();
        var hull = new List<Vector2>(64);
        // Pass 0 builds the lower chain left to right and pass 1 the upper chain right to left.
        // Popping on Cross ≤ 0 drops right turns and collinear points. Each pass's last point is
        // removed because it starts the other chain. Four square corners plus the centre yield
        // only the four corners.
        for (int pass = 0; pass < 2; pass++)
        {
            int start = hull.Count;
            for (int i = 0; i < n; i++)
            {
                Vector2 p = pass == 0 ? pts[i] : pts[n - 1 - i];
                while (hull.Count >= start + 2 && Cross(hull[hull.Count - 2], hull[hull.Count - 1], p) <= 0f)
                    hull.RemoveAt(hull.Count - 1);
                hull.Add(p);
            }
            hull.RemoveAt(hull.Count - 1);
        }
        return hull;
    }

    /// <summary>置き位置 <paramref name="place"/> に立ったときの体が届く範囲（床の上、m）。</summary>
    private Vector2[] ReachAt(ScenePlayer.Place place)
    {
        // Hull points are body-node offsets. Each is rotated by the place yaw (the rbfx quaternion
        // copied into System.Numerics), divided by Cm and added to the place, giving floor metres.
        RbfxQuaternion q = SceneAssembler.PlaceRotation(place.YawDeg);
        var rot = new Quaternion(q.X, q.Y, q.Z, q.W);
        return ReachHull().Select(p =>
        {
            Vector3 v = Vector3.Transform(new Vector3(p.X, 0f, p.Y), rot);
            return new Vector2(place.XM + v.X / Cm, place.ZM + v.Z / Cm);
        }).ToArray();
    }
}
