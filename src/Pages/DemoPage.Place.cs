/*
 * Checks whether a standing spot keeps the performer's feet on the floor, clear of the backdrop,
 * and out of camera framings that show the backdrop edge. It also drives logged test runs built
 * around that check. CheckPlace is the core: it reads the feet at the spot, measures the floor
 * margin and the backdrop gap, then solves every camera cut at every check aspect with the anchors
 * moved to the spot. PlaceChecksAsync poses the performer at time zero, logs one check, and then
 * runs the follow, sweep and set-editor passes when their environment switches are on. The sweep
 * and editor passes change _uiPlace and the camera follow flags, so they put the saved spot back
 * afterward; the sweep does this in a finally block.
 */
using System.Numerics;
using NorroRia.Localization;
using NorroRia.Media;
using NorroRia.Motion;
using NorroRia.Rbfx;
using RbfxMauiHost.Native;
using static NorroRia.Motion.SceneCamera;
using static NorroRia.Motion.ScenePlayer;
using RbfxBridge = RbfxMauiHost.Native.RbfxBridge;

namespace NorroRia.Pages;

/// <summary>
/// 立ち位置の点検・動かせる範囲のスイープ・セット編集の通し確認。
/// </summary>
public partial class DemoPage
{
    /// <summary>
    /// セットにおける立ち位置の「安全確認」。<br/>
    /// 足の点が床からはみ出していないか、背景（ホリゾント／写真の壁）との隙間が足りているか、
    /// 各カメラカットと各縦横比で背景の端が写らないかを調べる。<br/>
    /// 結果：判定と理由、足りない量の合計、床までの余裕、背景までの隙間、端が写るカメラの数。
    /// </summary>
    internal PlaceCheckResult CheckPlace(Place place)
    {
        // Only a visible set is checked. With no set, or a hidden one, the spot passes with zero
        // shortfall, NaN margins and no edge cuts.
        StageSetBuilder? stage = _scene.StageSet is { Visible: true } b ? b : null;
        if (stage is null) return new PlaceCheckResult(true, "", 0f, float.NaN, float.NaN, 0);

        StageSet set = stage.Set;
        // The foot points are read as 2-D: X is sideways and Y is the depth axis, which is how the
        // floor and wall tests below use them.
        var feet = ReachAt(place);
        var reasons = new List<string>();
        // miss adds up every shortfall from the floor, backdrop and camera tests, so it grows the
        // further the spot is from passing.
        float miss = 0;
        float floorMargin = float.NaN, gap = float.NaN;

        if (set.HasFloor)
        {
            // StageSizeM, when it is set, takes the place of the floor mesh size for the bounds.
            var (sx, sz) = set.StageSizeM ?? (set.Floor.SizeXm, set.Floor.SizeZm);
            float hx = sx / 2, hz = sz / 2;
            // The margin is the smallest distance from any foot point to the nearest floor edge,
            // taken per axis. For example, a 4 by 3 m floor has half-sizes 2 and 1.5, so a point
            // at (1.8, -0.5) has a margin of min(0.2, 1.0) = 0.2 m. A negative margin means the
            // spot is off the floor, and its size is added to miss.
            floorMargin = feet.Min(p => MathF.Min(hx - MathF.Abs(p.X), hz - MathF.Abs(p.Y)));
            if (floorMargin < 0)
            {
                reasons.Add(Str.Place_ReasonOffFloor(sx, sz));
                miss += -floorMargin;
            }
        }
        switch (set.Background.Kind)
        {
            case "cyclorama":
                // For a cyclorama, the usable radius ends where the fillet begins: the distance
                // minus the fillet. Only foot points within half the arc angle on either side of
                // straight ahead are compared, measured as Atan2 of X over depth. An arc of 359.9°
                // or more takes every point.
                float corner = set.Background.DistanceM - set.Background.FilletM;
                float half = set.Background.ArcDeg / 2f;
                var behind = feet
                    .Where(p => set.Background.ArcDeg >= 359.9f
                                || MathF.Abs(MathF.Atan2(p.X, p.Y) * 180f / MathF.PI) <= half)
                    .ToList();
                // With no point inside the arc, the gap is infinite and the test passes. Otherwise
                // the gap is the fillet radius minus the distance of the farthest point. Below 5
                // cm, the shortfall to 5 cm is added, so a gap of 0.02 adds 0.03.
                gap = behind.Count == 0 ? float.PositiveInfinity : behind.Min(p => corner - p.Length());
                if (gap < 0.05f)
                {
                    reasons.Add(Str.Place_ReasonCyclorama(gap * Cm, 0.05f * Cm));
                    miss += 0.05f - gap;
                }
                break;
            case "photo_wall":
                // 両足が壁面より手前にいるかを、壁までの距離で見る。
                float wz = stage.WallDistanceM;
                // The gap is the wall distance minus the deepest foot point, with the same 5 cm
                // rule as the cyclorama.
                gap = feet.Min(p => wz - p.Y);
                if (gap < 0.05f)
                {
                    reasons.Add(Str.Place_ReasonPhotoWall(gap * Cm, 0.05f * Cm));
                    miss += 0.05f - gap;
                }
                break;
        }

        // —— カメラ。各カットを各縦横比で解いて、背景の端が写らないかを調べる ——
        int missCount = 0;
        // Camera checks run only when camera anchors exist and a backdrop can be read; otherwise
        // the edge count stays 0.
        Anchors? anchors = _camAnchors;
        Backdrop? vis = anchors is not null ? CurrentBackdrop() : null;
        if (anchors is not null && vis is not null)
        {
            var actor = _scene.ActorPlace;
            // The anchors move by the difference between the checked spot and the actor's current
            // spot, so cuts are solved as if the actor already stood there. Only X and depth
            // shift; height is unchanged.
            var shifted = anchors with { Base = anchors.Base + new Vector3(
                place.XM - actor.XM, 0f, place.ZM - actor.ZM) };
            var cuts = new List<CameraCut>();
            // The cut list comes from the chosen view when one is set, or else from all cuts of
            // the playing source. If neither gives any cut, a single full_body cut is used so at
            // least one framing is checked.
            if (_uiView is not null)
                cuts.Add(new CameraCut(0d, null, null, _uiView, null, 0d,
                    null, null, false, null, 0d, null, null, null, null, null, null, 0d));
            else if (_player is not null)
                cuts.AddRange(_player.Source.Camera);
            if (cuts.Count == 0)
                cuts.Add(new CameraCut(0d, "full_body", null, null, null, 0d,
                    null, null, false, null, 0d, null, null, null, null, null, null, 0d));

            foreach (CameraCut cut in cuts)
            foreach (float a in PlaceCheckAspects)
            {
                // Each cut is solved at time 0 for each aspect; only the pose is kept and the note
                // is dropped.
                SceneCamera.Pose pose = ResolveWithNote(cut, 0d, shifted, _views, a, vis).Item1;
                Coverage r = CheckBackdrop(vis, pose, a);
                if (r.Ok) continue;
                // Every failing cut and aspect pair is counted and adds its miss fraction. Only
                // the first failure adds a reason text, so the reason stays short while EdgeCuts
                // carries the count.
                missCount++;
                miss += r.MissFraction;
                if (missCount == 1)
                    reasons.Add(Str.Place_ReasonCamera(cut.At, CutName(cut), AspectName(a), r.Reason));
            }
        }

        // The spot passes only when no reason was added; the reasons are joined with a middle dot.
        return new PlaceCheckResult(reasons.Count == 0, string.Join("・", reasons),
            miss, floorMargin, gap, missCount);
    }

    /// <summary>
    /// 点検で使う縦横比。表示／16:9／9:16／書き出し（同じ値は 1 つにまとめる）。
    /// </summary>
    private float[] PlaceCheckAspects =>
        new[] { ScreenAspectForCheck, 16f / 9f, 9f / 16f, ExportAspectForCheck }.Distinct().ToArray();

    /// <summary>
    /// Width over height of the export size for the chosen export aspect and quality. The cast to
    /// float keeps the division from truncating.
    /// </summary>
    private float ExportAspectForCheck
    {
        get { var (w, h) = VideoExportPlan.SizeOf(_exportAspect, _exportQuality); return (float)w / h; }
    }

    /// <summary>
    /// つま先の向き（度。0＝正面、＋＝画面の右）。
    /// 両足の足首（Foot1）からつま先（Toe_Roll）への方向を合わせたもので決める。
    /// </summary>
    /// <returns>度。骨が取れないときはヌル。</returns>
    private float? ToeHeadingDeg()
    {
        // Each foot's ankle-to-toe direction is normalized before summing, so both feet weigh the
        // same. A foot whose bones are missing, or whose position read fails, is skipped; null
        // comes only when both feet fail.
        Vector2 f = Vector2.Zero;
        int n = 0;
        foreach ((string ankle, string toe) in new[] { ("Foot1_L", "Toe_Roll_L"), ("Foot1_R", "Toe_Roll_R") })
        {
            if (!_scene.BoneNodes.TryGetValue(ankle, out ulong an)
                || !_scene.BoneNodes.TryGetValue(toe, out ulong tn)) continue;
            if (RbfxBridge.NodeGetWorldPosition(an, out RbfxVector3 A) != 0
                || RbfxBridge.NodeGetWorldPosition(tn, out RbfxVector3 T) != 0) continue;
            f += Vector2.Normalize(new Vector2(T.X - A.X, T.Z - A.Z));
            n++;
        }
        if (n == 0) return null;
        // Atan2(x, -z) makes a summed direction of (0, -1) read 0° and one of (1, 0) read +90°.
        return MathF.Atan2(f.X, -f.Y) * 180f / MathF.PI;
    }

    /// <summary>
    /// いま選んでいる立ち位置を調べ、ログに出す。<br/>
    /// 環境変数で、追随の点検・範囲のスイープ・セット編集の通し確認も走らせる。
    /// </summary>
    private async Task PlaceChecksAsync(string? dir, string bodyId)
    {
        Place place = EffectivePlace;
        // The performer is posed at time 0 and pushed to the bones at once, so CheckPlace and the
        // toe heading read the starting pose rather than the frame last shown.
        _animator.Apply(_player.Evaluate(0d, 0d, default, 0d, 1d, 0d));
        _scene.ApplyBodyPoseNow();
        PlaceCheckResult r = CheckPlace(place);
        Log(string.Format(Inv,
            "[Place] {0}：立ち位置 {1}（{2}）／判定 {3}／床まで {4:0.00}m・背景まで {5:0.00}m・端が写るカメラ {6}／つま先の向き {7:0.0}°（0＝正面、＋＝画面の右）",
            bodyId, place, DescribePlace(place), r.Ok ? "立てる" : "NG " + r.Reason,
            r.FloorMarginM, r.BackdropGapM, r.EdgeCuts, ToeHeadingDeg() ?? float.NaN));
        // Each extra pass runs only when its variable is exactly "1". The passes run in this
        // order, and each is awaited before the next starts.
        if (Environment.GetEnvironmentVariable("ATOI_SET_PLACE_CHECK") == "1")
            await PlaceFollowCheckAsync(dir, bodyId);
        if (Environment.GetEnvironmentVariable("ATOI_SET_PLACE_SWEEP") == "1")
            await PlaceSweepAsync(dir, bodyId);
        if (Environment.GetEnvironmentVariable("ATOI_SET_EDITOR") == "1")
            await SetEditorCheckAsync(dir, bodyId);
    }

    /// <summary>
    /// セットの編集を画面の操作そのもので通した跡をログに残す。<br/>
    /// 立ち位置の刻み・「視点として保存」・「自分のセットとして保存」・保存した視点を選び直したときのカメラの差。
    /// </summary>
    private async Task SetEditorCheckAsync(string? dir, string bodyId)
    {
        // The current user spot is saved so the save steps below run from it again after the step
        // tests have moved it.
        Place? before = _uiPlace;
        // —— 立ち位置の刻み。押し続けて、止まったときはステータスの文字を残す ——
        foreach ((string name, float dx, float dz, float turn) in new[]
        {
            ("右へ", PlaceStepM, 0f, 0f), ("前へ", 0f, -PlaceStepM, 0f), ("向き ◀", 0f, 0f, 15f),
        })
        {
            // Each direction starts from the spot that applies with no user spot. Up to 40 steps
            // are tried, and the spot is logged after each one; at the first refused step, the
            // status text is logged and the loop stops.
            _uiPlace = null;
            ApplyPlaceNow(false);
            var applies = new List<string>();
            for (int i = 0; i < 40; i++)
            {
                bool moved = TryMovePlace(dx, dz, turn);
                applies.Add(DescribePlace(EffectivePlace));
                if (!moved) { applies.Add($"止まった「{StatusLabel.Text}」"); break; }
            }
            Log($"[SetEdit] {bodyId}：「{name}」を押し続けた：{string.Join(" → ", applies)}");
        }

        // —— 同梱のセットの上でそのまま「視点として保存」 ——
        _uiPlace = before;
        ApplyPlaceNow(false);
        OnOpenSetEditorClicked(null, EventArgs.Empty);
        Log($"[SetEdit] 編集を開いた：{SetEditorStatus.Text}／一覧 {SetEditorList.Children.Count} 行");
        // A null id is logged as "nothing added".
        string? vid = await SaveCameraAsViewAsync();
        Log($"[SetEdit] 同梱のセットで「視点として保存」：{(vid is null ? "足さなかった" : "足した！")}／{StatusLabel.Text}");

        // —— 「自分のセットとして保存」 ——
        string? newId = await SaveSetAsUserSetAsync();
        Log($"[SetEdit] 「自分のセットとして保存」：{newId}／{StatusLabel.Text}");

        // —— 保存したカメラと、その視点を選び直した後のカメラを比べる ——
        _cameraFollowsScene = false;
        FrameCut("full_body", -10f, 8f);
        await Task.Delay(300);
        SceneCamera.Pose before_save = CurrentPose();
        string? savedId = await SaveCameraAsViewAsync();
        await Task.Delay(300);
        SceneCamera.Pose after = CurrentPose();
        Log(string.Format(Inv,
            "[SetEdit] 「いまのカメラを視点として保存」：{0}／保存したカメラ {1}／その視点を選び直した後 {2}／差 {3:0.0000}cm",
            savedId, before_save, after,
            (Vector3.Distance(before_save.Position, after.Position) + Vector3.Distance(before_save.Look, after.Look)) * Cm));
        if (newId is not null && _setCatalog.DefinitionOf(newId) is { } definition)
            Log("[SetEdit] 自分のセットの set.json：\n" + definition.ToJsonString(StageSet.WriteOptions));
        // The editor image is copied only when an output folder is given, the bridge returns 0,
        // and the proof file exists. An existing copy is overwritten.
        if (dir is not null && RbfxBridge.SaveVisualProof() == 0
            && File.Exists(RbfxHostPage.VisualProofPath))
            File.Copy(RbfxHostPage.VisualProofPath, Path.Combine(dir, $"{bodyId}_seteditor_view.png"), true);
        OnCloseSetEditorClicked(null, EventArgs.Empty);
    }

    /// <summary>
    /// 足の 4 点（両足首＋両つま先ロール）の水平面での中心。4 点がそろわないときはヌル。
    /// </summary>
    private Vector2? FeetCenter()
    {
        var acc = Vector2.Zero;
        int n = 0;
        foreach (string name in new[] { "Foot1_L", "Foot1_R", "Toe_Roll_L", "Toe_Roll_R" })
        {
            if (!_scene.BoneNodes.TryGetValue(name, out ulong node)) continue;
            if (RbfxBridge.NodeGetWorldPosition(node, out RbfxVector3 p) != 0) continue;
            acc += new Vector2(p.X, p.Z);
            n++;
        }
        // The average is taken only when all four bones were read. Fewer points would pull the
        // centre toward one foot, so a partial read gives null.
        return n == 4 ? acc / 4f : null;
    }

    /// <summary>
    /// 追随カメラで時刻 t の姿を当て、描いた点・カメラ・ライトの位置・接地影・つま先の向き・足の中心を採る。
    /// </summary>
    private async Task<FollowSnap> FollowSnapAsync(double t)
    {
        // Clearing the chosen view, last cut and last pose, and turning follow on, makes the next
        // apply work out the follow camera from nothing.
        _uiView = null;
        _cameraFollowsScene = true;
        _lastCut = null;
        _lastScenePose = null;
        ExportFrameSource src = new(this) { LipsyncLeadSeconds = 0 };
        src.Apply(t);
        await Task.Delay(60);
        // The same time is applied again after a 60 ms wait, so the reads below come after the
        // frame source has run twice.
        src.Apply(t);
        var lights = new List<Vector3>();
        // Light positions are taken only from handles that are still valid and whose world
        // position read succeeds.
        if (_scene.Lights is { } lr)
            foreach (ulong n in lr.Nodes)
                if (RbfxSceneUtilities.IsHandleValid(n) && RbfxBridge.NodeGetWorldPosition(n, out RbfxVector3 p) == 0)
                    lights.Add(new Vector3(p.X, p.Y, p.Z));
        return new FollowSnap(_scene.DrawnWorldPoints(3000), CurrentPose(), lights,
            _scene.GroundShadowNow, ToeHeadingDeg(), FeetCenter());
    }

    /// <summary>点を立ち位置の向きで回し、立ち位置の分（m を cm にして）だけずらす。</summary>
    private static Vector3 MoveByPlace(Vector3 v, Place p)
    {
        // Only the horizontal part is turned by the spot's yaw, and height is kept. The spot's X
        // and depth offsets, scaled by Cm, are then added.
        RbfxQuaternion q = SceneAssembler.PlaceRotation(p.YawDeg);
        Vector3 r = Vector3.Transform(new Vector3(v.X, 0, v.Z), new Quaternion(q.X, q.Y, q.Z, q.W));
        return new Vector3(r.X + p.XM * Cm, v.Y, r.Z + p.ZM * Cm);
    }

    /// <summary>
    /// 原点から左右・前後・向きの各方向へ動かせる範囲と止まる理由をログに出す。<br/>
    /// dir があれば、各方向の範囲の 9 割（向きは 45° まで）に立たせて 16:9・9:16・横からの静止画を撮る。
    /// </summary>
    /// <summary>
    /// 追随の点検：立ち位置を原点・左右・奥・前へ 0.5m 動かし、カメラが追って体（足もとのノード）が
    /// 画面の中に写るかを調べる。撮る先があれば各位置を 16:9 で撮る。終わったら立ち位置を戻す。
    /// </summary>
    private async Task PlaceFollowCheckAsync(string? dir, string bodyId)
    {
        Place? keep = _uiPlace;
        string setId = _scene.StageSet?.Set.Id ?? "none";
        var spots = new (string Tag, Place Place)[]
        {
            ("origin", Place.Origin), ("right", new Place(0.5f, 0f, 0f)), ("left", new Place(-0.5f, 0f, 0f)),
            ("back", new Place(0f, 0.5f, 0f)), ("front", new Place(0f, -0.5f, 0f)),
        };
        int ng = 0;
        try
        {
            foreach ((string tag, Place p) in spots)
            {
                _uiPlace = p;
                _cameraFollowsScene = true;
                _lastCut = null;
                ApplyPlaceNow(false);
                UpdateSceneCamera(_player.Evaluate(_clock, 0d, default, 0d, 1d, 0d));
                await Task.Delay(200);
                // The body counts as followed when its node projects in front of the camera and
                // inside the picture.
                bool ok = RbfxBridge.NodeGetWorldPosition(_scene.BodyNode, out RbfxVector3 b) == 0
                    && RbfxBridge.CameraWorldToScreenPoint(MainCameraNodeHandle, b, 1, 1, out var sp) == RbfxApiResult.Ok
                    && sp.Z > 1f && sp.X is >= 0f and <= 1f && sp.Y is >= 0f and <= 1f;
                if (!ok) ng++;
                Log(string.Format(Inv, "[Place] 追随 {0} {1}：{2}", tag, p, ok ? "体が画面の中" : "NG 体が画面に写らない"));
                if (dir is not null)
                    await SaveAspectStillAsync(dir, $"{bodyId}_{setId}_follow_{tag}_16x9", 1280, 720, () =>
                    {
                        _cameraFollowsScene = true;
                        _lastCut = null;
                        UpdateSceneCamera(_player.Evaluate(_clock, 0d, default, 0d, 1d, 0d));
                    });
            }
            Log(string.Format(Inv, "[Place] 追随の点検 {0}×{1}：{2} 箇所・NG {3}", setId, bodyId, spots.Length, ng));
        }
        finally
        {
            // The user spot is put back even when a shot throws.
            _uiPlace = keep;
            ApplyPlaceNow(false);
        }
    }

    private async Task PlaceSweepAsync(string? dir, string bodyId)
    {
        // The user spot is kept so the finally block can put it back.
        Place? keep = _uiPlace;
        string setId = _scene.StageSet?.Set.Id ?? "none";
        PlaceCheckResult origin = CheckPlace(Place.Origin);
        // Each direction is searched up to 3 m, and each turn up to 180°. Every result pairs a
        // limit with the reason text logged below.
        var (rightM, rightWhy) = SweepLimit(v => new Place(v, 0f, 0f), 3f);
        var (leftM, leftWhy) = SweepLimit(v => new Place(-v, 0f, 0f), 3f);
        var (backM, backWhy) = SweepLimit(v => new Place(0f, v, 0f), 3f);
        var (frontM, frontWhy) = SweepLimit(v => new Place(0f, -v, 0f), 3f);
        var (turnPlus, turnPlusWhy) = SweepLimit(v => new Place(0f, 0f, v), 180f);
        var (turnMinus, turnMinusWhy) = SweepLimit(v => new Place(0f, 0f, -v), 180f);
        Log(string.Format(Inv,
            "[Place] {0}×{1}：原点 {2}／動かせる範囲 左右 −{3:0.00}〜+{4:0.00}m・前後 −{5:0.00}（前）〜+{6:0.00}m（奥）・向き −{7:0}〜+{8:0}°",
            setId, bodyId, origin.Ok ? "立てる" : "NG " + origin.Reason,
            leftM, rightM, frontM, backM, turnMinus, turnPlus));
        Log($"[Place]   止まる理由：右 {rightWhy}／左 {leftWhy}／奥 {backWhy}／前 {frontWhy}／向き＋ {turnPlusWhy}／向き− {turnMinusWhy}");
        if (dir is null) return;

        // Shots stand at 90% of each limit so they sit just inside it; the turn shot uses the plus
        // limit, capped at 45°. A zero limit gives a spot with no offset, which the IsOrigin test
        // skips.
        var shots = new List<(string Tag, Place Place)>
        {
            ("right", new Place(rightM * 0.9f, 0f, 0f)),
            ("left", new Place(-leftM * 0.9f, 0f, 0f)),
            ("front", new Place(0f, -frontM * 0.9f, 0f)),
            ("back", new Place(0f, backM * 0.9f, 0f)),
            ("turn", new Place(0f, 0f, Math.Min(turnPlus, 45f))),
        };
        try
        {
            foreach ((string tag, Place p) in shots)
            {
                if (p.IsOrigin)
                {
                    Log("[Place]   " + tag + "：動かせないので撮らない");
                    continue;
                }
                _uiPlace = p;
                List<string> notes = ApplyPlaceNow(false);
                PlaceCheckResult r = CheckPlace(p);
                (double Cm, double At)? wallGap = await WallGapOverMotionAsync();
                string wallNote = wallGap is { } wg
                    ? string.Format(Inv, "・写真の壁と体の隙間 いちばん狭いとき {0:0.0}cm（{1:0.00}秒）", wg.Cm, wg.At)
                    : "";
                double feetCm = FeetAboveFloorCm().Item1;
                Log(string.Format(Inv,
                    "[Place]   {0} {1}：判定 {2}／構図 {3}{4}・足元 床から {5:+0.00;-0.00}cm",
                    tag, p, r.Ok ? "立てる" : "NG " + r.Reason,
                    notes.Count == 0 ? "問題なし" : string.Join("／", notes), wallNote, feetCm));
                // Both aspect stills turn follow back on and clear the last cut inside the
                // callback, so each size solves its own framing at the current clock.
                await SaveAspectStillAsync(dir, $"{bodyId}_{setId}_place_{tag}_16x9", 1280, 720, () =>
                {
                    _cameraFollowsScene = true;
                    _lastCut = null;
                    UpdateSceneCamera(_player.Evaluate(_clock, 0d, default, 0d, 1d, 0d));
                });
                await SaveAspectStillAsync(dir, $"{bodyId}_{setId}_place_{tag}_9x16", 720, 1280, () =>
                {
                    _cameraFollowsScene = true;
                    _lastCut = null;
                    UpdateSceneCamera(_player.Evaluate(_clock, 0d, default, 0d, 1d, 0d));
                });
                // Follow is switched off so the fixed full_body cut at 90° used for the side shot
                // is not replaced.
                _cameraFollowsScene = false;
                await SaveShotAsync(dir, $"{bodyId}_{setId}_place_{tag}_side", "full_body", 90f, 0f);
            }
        }
        finally
        {
            // The user spot is put back here even when a shot throws.
            _uiPlace = keep;
            ApplyPlaceNow(false);
        }
    }

    /// <summary>
    /// 曲の頭から終わりまで 0.25 秒刻みで姿を当て、写真の壁と体のいちばん狭い隙間（cm）とその時刻（秒）を返す。
    /// 写真の壁がない・再生がないときはヌル。終わったら今の時刻の姿に戻す。
    /// </summary>
    private async Task<(double, double)?> WallGapOverMotionAsync()
    {
        StageSetBuilder? stage = _scene.StageSet;
        // Null comes back unless a set with photo stats and a player both exist.
        if (stage is null || stage.PhotoStats is null || _player is null) return null;
        _scene.EnsureBodyPose();
        double wallCm = stage.WallDistanceM * 100d;
        double worst = double.MaxValue;
        double worstT = 0d;
        // Sampling every 0.25 s starts at time 0 and includes every step up to the length; a 1.1 s
        // clip samples 0, 0.25, 0.5, 0.75 and 1.0.
        for (double t = 0d; t <= _player.LengthSeconds; t += 0.25)
        {
            _animator.Apply(_player.Evaluate(t, 0d, default, 0d, 1d, 0d));
            _scene.ApplyBodyPoseNow();
            Vector3[]? points = _scene.BodyPoseWorld();
            // If body points cannot be read the loop stops, and the result may still be MaxValue
            // at time 0.
            if (points is null) break;
            float front = float.MinValue;
            foreach (Vector3 v in points)
                front = Math.Max(front, v.Z);
            // front is the deepest body point in scene units. Dividing by Cm gives metres, and
            // multiplying by 100 gives cm to match wallCm.
            double gap = wallCm - front / Cm * 100d;
            if (gap < worst)
            {
                worst = gap;
                worstT = t;
            }
        }
        // The pose at the current clock is put back and given 50 ms, so the scene shows the
        // current frame again before the method returns.
        _animator.Apply(_player.Evaluate(_clock, 0d, default, 0d, 1d, 0d));
        _scene.ApplyBodyPoseNow();
        await Task.Delay(50);
        return (worst, worstT);
    }
}
