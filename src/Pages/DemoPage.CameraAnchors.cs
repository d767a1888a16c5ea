/*
 * Measures camera anchors for each actor in meters from engine node positions, and picks which
 * anchors each camera cut frames. MeasureAnchors reads the feet, head top, thigh height and wig
 * excess. Shifted moves a set of anchors along the actor's blocking path at time t, and
 * AnchorsForCut, AllAnchors, FitGroup and TightGroupFit build the single-actor or group framing
 * from them. CurrentBackdrop and the screen helpers turn the stage set into geometry for framing.
 * CamRepeatCheck recomputes one cut's pose on the calling thread, a worker thread and four
 * parallel slots, and compares each result with a baseline.
 */
using System.Globalization;
using System.Text;
using System.Threading.Tasks;
using NorroRia.Motion;
using NorroRia.Rbfx;
using RbfxMauiHost.Native;
using static RbfxMauiHost.Native.RbfxSceneUtilities;

namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
    /// <summary>量某位演員（預設主角）的錨（公尺）：Base＝腳底；頭頂高、大腿根高、假髮頂超出頭頂的量都從腳底量起。</summary>
    private SceneCamera.Anchors? MeasureAnchors(SceneAssembler? scene = null)
    {
        scene ??= _scene;
        // Without a body or a valid head node there is nothing to measure, so the caller gets
        // null.
        if (!scene.HasBody || !RbfxSceneUtilities.IsHandleValid(scene.HeadNode)) return null;
        // A nonzero bridge return counts as failure, and any failed read makes the whole
        // measurement null.
        if (RbfxBridge.NodeGetWorldPosition(scene.BodyNode, out var b) != 0 ||
            RbfxBridge.NodeGetWorldPosition(scene.HeadNode, out var h) != 0) return null;
        var bodyM = ToM(b);
        // The feet sit ActorLiftCm below the body node, so the lift is converted with Cm and
        // subtracted.
        var baseY = bodyM.Y - (float)scene.ActorLiftCm / Cm;          // 腳底高度（公尺）
        // chestY stays NaN when neither thigh bone can be read.
        float chestY = float.NaN; int nt = 0; float sumT = 0;
        foreach (var b2 in new[] { "Thigh_L", "Thigh_R" })            // 左右大腿根部高度
            if (scene.BoneNodes.TryGetValue(b2, out var bn) &&
                RbfxBridge.NodeGetWorldPosition(bn, out var tp) == 0) { sumT += tp.Y / Cm; nt++; }
        // Averages the thigh heights that could be read and measures them from the feet. Example:
        // thighs at 0.90 and 0.92 with baseY 0.02 give 0.89.
        if (nt > 0) chestY = sumT / nt - baseY;                       // 腳底到大腿根部的高度
        // Only the Y of headTop is used later: the head height above the feet.
        var headTop = b with { Y = h.Y / Cm - baseY };
        float wigUpper = float.NaN;
        if (WigTopAboveFloorM(baseY, scene) is float wt)              // 假髮真實頂端（距腳底）
            wigUpper = (wt - (h.Y / Cm - baseY));                     // 超出頭頂的量
        // Base keeps the body node's X and Z but takes the feet height as Y.
        return new SceneCamera.Anchors(bodyM with { Y = baseY }, headTop.Y, chestY, wigUpper);
    }

    // 每顆鏡頭“綁”到的 actor，或合成一組群像錨——取景時用的是該 actor 的錨。
    private (SceneCamera.Anchors?, SceneAssembler?) AnchorsForCut(ScenePlayer.CameraCut cut, double? t = null)
    {
        // 有視角又有走位 → 用房間錨
        if (cut.View is { } && BlockingMoves && _camAnchors is { } cam)
            return (RoomAnchors(cam), _scene);
        // Falls back to the main actor's anchors when the cut names no one, names the main actor,
        // has no player or has no crowd.
        if (cut.ActorId == null || _player == null || cut.ActorId == _player.ActorId || _crowd.Count == 0)
            return new(Shifted(_player?.ActorId, _camAnchors, t), _scene);
        if (cut.ActorId == "all")                                      // 群像
        {
            var all = AllAnchors(t);
            // The group uses no single assembler, so null is returned with it. If no anchors were
            // found, the main actor is used instead.
            return new(all.Count > 0 ? SceneCamera.GroupAnchors(all) : Shifted(_player!.ActorId, _camAnchors, t), null);
        }
        var c = _crowd.FirstOrDefault(x => x.Id == cut.ActorId);       // 綁到別人
        // An actor id that matches no crowd member falls back to the main actor.
        if (c == null) return new(Shifted(_player!.ActorId, _camAnchors, t), _scene);
        // Cached anchors are preferred. Otherwise that crowd member's scene is measured live.
        return new(Shifted(c.Id, _actorAnchors.TryGetValue(c.Id, out var a) ? a : MeasureAnchors(c.Scene), t), c.Scene);
    }

    // 群像（actor＝all）才套：把全員塞進畫面；直幅畫面改用較緊的取景。
    private Motion.SceneCamera.Pose FitGroup(ScenePlayer.CameraCut cut, Motion.SceneCamera.Pose pose, float aspect, double? t = null)
    {
        // Only group cuts with a crowd are refitted. Every other pose is returned unchanged.
        if (cut.ActorId != "all" || _crowd.Count == 0) return pose;

        var pts = GroupPoints(t);
        var pose2 = Motion.SceneCamera.FitPoints(pose, pts, aspect, null, 4f);        // 全員塞進畫面
        if (!TightVerticalGroup(aspect)) return pose2;
        // TightGroupFit also returns its three distances, but only the pose is kept here.
        return TightGroupFit(pose, pose2, aspect, t).Item1;
    }

    // 直幅畫面：不硬把全員全身塞進來——取原距離與全員距離的中點往後推，但至少讓每張臉都入鏡。
    private (Motion.SceneCamera.Pose, float, float, float) TightGroupFit(
        Motion.SceneCamera.Pose pose, Motion.SceneCamera.Pose all, float aspect, double? t)
    {
        float before = pose.Distance;
        float allDist = all.Distance;

        var faces = FacePoints(t);
        var face = Motion.SceneCamera.FitPoints(pose, faces, aspect, null, 4f);   // 容得下全部臉的距離
        // Example: before 4 and allDist 8 give a midpoint of 6. If the faces need 7, the distance
        // becomes 7.
        float distance = MathF.Max(before + 0.5f * (allDist - before), face.Distance);

        // Scales the camera's offset from the look point, so the direction and the look point stay
        // the same.
        var position = pose.Look + (pose.Position - pose.Look) * (distance / before);
        // Keeps the camera at least 0.05 above the floor after it is pushed back.
        if (position.Y < 0.05f) position = new System.Numerics.Vector3(position.X, 0.05f, position.Z);
        return (new Motion.SceneCamera.Pose(position, pose.Look), before, allDist, face.Distance);
    }

    // 直幅畫面才用緊取景；環境變數 ATOI_GROUP_FIT=old 回舊行為。
    private static bool TightVerticalGroup(float aspect)
        => aspect < 1f && Environment.GetEnvironmentVariable("ATOI_GROUP_FIT") != "old";

    /// <summary>臉部評比點（公尺）：每位演員的頭與頭頂各往左右推 FaceHalfWidthM。</summary>
    private List<System.Numerics.Vector3> FacePoints(double? t = null)
    {
        var faces = new List<System.Numerics.Vector3>();
        foreach (var a in AllAnchors(t))
            foreach (var x in new[] { -FaceHalfWidthM, FaceHalfWidthM })
            {
                // Each actor gives four points: head and head top, each pushed left and right.
                faces.Add(a.Head + new System.Numerics.Vector3(x, 0, 0));
                faces.Add(a.HeadTop + new System.Numerics.Vector3(x, 0, 0));
            }
        return faces;
    }

    private List<SceneCamera.Anchors> AllAnchors(double? t = null)
    {
        var all = new List<Motion.SceneCamera.Anchors>();
        // The main actor comes first and is skipped when its anchors are null.
        var m = Shifted(_player?.ActorId, _camAnchors, t);
        if (m != null) all.Add(m);
        foreach (var c in _crowd)
            if (_actorAnchors.TryGetValue(c.Id, out var a)) all.Add(Shifted(c.Id, a, t));
        return all;
    }

    /// <summary>房間錨：視角固定在房間裡，人走動時不跟著平移——腳底移到房間中央的地板（XZ 為 0），高度照原錨。</summary>
    private static Motion.SceneCamera.Anchors RoomAnchors(Motion.SceneCamera.Anchors a) =>
        a with { Base = new System.Numerics.Vector3(0, a.Base.Y, 0) };

    /// <summary>錨隨演員走動：演員有走位計畫時，把錨整組平移「時刻 t 的站位 − 開頭站位」（只 XZ）。
    /// 主角與每位群演都適用；錨、時刻、演員或站位缺一就原錨照回。</summary>
    private Motion.SceneCamera.Anchors? Shifted(string? actorId, Motion.SceneCamera.Anchors? a, double? t)
    {
        // With no anchors, no time or no actor, the anchors come back as they were.
        if (a == null || t is not double tt || actorId == null) return a;
        var pl = _player?.ActorId == actorId ? _player
               : _crowd.FirstOrDefault(c => c.Id == actorId)?.Player;
        // Both the position at t and the starting position are needed. If either is missing, no
        // shift is made.
        if (pl?.PlaceAt(tt) is not { } at || pl.PlaceAt(0) is not { } at0) return a;
        // Only X and Z move. Example: start (1,0) and position at t (3,2) give a shift of (2,0,2).
        var d = new System.Numerics.Vector3(at.XM - at0.XM, 0, at.ZM - at0.ZM);
        return a with { Base = a.Base + d };
    }

    /// <summary>有沒有人會走動：主角或任一群演有走位計畫，或 BlockingMoves。</summary>
    private bool AnyPlaceMoves => (_player?.PlacePath.Count ?? 0) > 0 || BlockingMoves || _crowd.Any(x => x.Player.PlacePath.Count > 0);

    /// <summary>群像取景的評比點（公尺）：每位演員的腳底與頭頂各往左右推 GroupHalfWidthM。</summary>
    private List<System.Numerics.Vector3> GroupPoints(double? t = null)
    {
        var pts = new List<System.Numerics.Vector3>();
        foreach (var a in AllAnchors(t))
            foreach (var x in new[] { -GroupHalfWidthM, GroupHalfWidthM })
            {
                // Feet and head top, each pushed out by GroupHalfWidthM on both sides, bound the
                // group framing.
                pts.Add(a.Base + new System.Numerics.Vector3(x, 0, 0));
                pts.Add(a.HeadTop + new System.Numerics.Vector3(x, 0, 0));
            }
        return pts;
    }

    // 同一鏡頭重算相機姿態：本執行緒、背景執行緒、平行各跑一次，把結果串成一行。
    private string CamRepeatCheck(ScenePlayer.CameraCut cut, double t, SceneCamera.Anchors anchors, float aspect, SceneCamera.Pose pose0)
    {
        // Every run reads the same captured inputs from the probe, so any difference can only come
        // from the computation itself.
        var probe = new RepeatProbe
        {
            T = t,
            Anchors = anchors,
            Aspect = aspect,
            Pose0 = pose0,
            Player = _player,
            Views = _views,
            Backdrop = CurrentBackdrop(),
            Points = cut.ActorId == "all" && _crowd.Count > 0 ? GroupPoints() : null,
        };
        // Baseline is the key of the pose being checked, and every rerun is compared with it.
        probe.Baseline = PoseKey(probe.Pose0);
        // Invariant culture with the R format writes the numbers the same way on any locale, at
        // full precision.
        var sb = new StringBuilder(string.Format(CultureInfo.InvariantCulture,
            "位置 ({0:R},{1:R},{2:R}) 注視 ({3:R},{4:R},{5:R})：",
            probe.Pose0.Position.X, probe.Pose0.Position.Y, probe.Pose0.Position.Z,
            probe.Pose0.Look.X, probe.Pose0.Look.Y, probe.Pose0.Look.Z));
        sb.Append(probe.Run("", CamRepeat));
        // Result blocks the calling thread until the worker's run finishes.
        sb.Append("／").Append(Task.Run<string>(probe.RunOnWorker).Result);
        // Each parallel index writes only its own slot, so the four runs never share a result
        // cell.
        probe.Results = new string[4];
        Parallel.For(0, 4, probe.RunSlot);
        foreach (var r in probe.Results)
            sb.Append("／").Append(r);
        return sb.ToString();
    }

    /// <summary>假髮網格最高點距腳底的高度（公尺）；沒掛假髮或量不到回 null。</summary>
    private float? WigTopAboveFloorM(float floorY, SceneAssembler? scene = null)
    {
        scene ??= _scene;
        // No wig node or no wig model means null.
        if (!RbfxSceneUtilities.IsHandleValid(scene.WigNode) || scene.WigModel == 0) return null;
        // The mesh must come back with a zero status and at least one vertex.
        if (RbfxSceneUtilities.TryGetMeshDataFromStaticModel(scene.WigModel, 0u, out var verts, out _, out _, _ => { }) != 0 ||
            verts.Count == 0) return null;
        if (RbfxBridge.NodeGetWorldPosition(scene.WigNode, out var pos) != 0 ||
            RbfxBridge.NodeGetWorldRotation(scene.WigNode, out var rot) != 0 ||
            RbfxBridge.NodeGetWorldScale(scene.WigNode, out var scale) != 0) return null;
        var q = new System.Numerics.Quaternion(rot.X, rot.Y, rot.Z, rot.W);
        float top = float.MinValue;
        foreach (var v in verts)
        {
            // Each vertex is scaled, then rotated. Only its height matters, so only the node's Y
            // position is added.
            float y = System.Numerics.Vector3.Transform(
                new System.Numerics.Vector3(v.X * scale.X, v.Y * scale.Y, v.Z * scale.Z), q).Y + pos.Y;
            if (y > top) top = y;
        }
        // Example: a top of 1.80 after dividing by Cm, with floorY 0.02, gives 1.78.
        return top / Cm - floorY;
    }

    /// <summary>
    /// Uses the cached anchors when they exist, and otherwise measures the main actor now.
    /// </summary>
    private SceneCamera.Anchors? AnchorsNow => _camAnchors ?? MeasureAnchors();

    /// <summary>目前可見的背景（環形幕或照片牆）換成相機取景用的幾何；沒布景或隱藏時回 null。</summary>
    private SceneCamera.Backdrop? CurrentBackdrop()
    {
        var builder = _scene.StageSet;
        if (builder == null || !builder.Visible) return null;
        var set = builder.Set;
        // Without a floor, both half sizes are zero.
        float floorHalfX = set.HasFloor ? set.Floor.SizeXm / 2f : 0f;
        float floorHalfZ = set.HasFloor ? set.Floor.SizeZm / 2f : 0f;
        return set.Background.Kind switch
        {
            "cyclorama" => new SceneCamera.Backdrop("cyclorama", set.Background.DistanceM, set.Background.ArcDeg,
                set.Background.HeightM, 0f, 0f, 0f, 0f, floorHalfX, floorHalfZ),
            "photo_wall" => new SceneCamera.Backdrop("photo_wall", 0f, 0f, 0f, builder.WallDistanceM,
                builder.WallSizeM.Item1 / 2f, -builder.Horizon * builder.WallSizeM.Item2,
                builder.WallSizeM.Item2 * (1f - builder.Horizon) + builder.WallExtendTopM, floorHalfX, floorHalfZ),
            _ => null,
        };
    }

    /// <summary>某塊螢幕（含邊框）的四個角（公尺），給取景用；找不到回 null。</summary>
    private IReadOnlyList<System.Numerics.Vector3>? ScreenFitPoints(string key)
    {
        var screen = _scene.StageSet?.Screens.FirstOrDefault(s => s.Key == key);
        if (screen == null) return null;
        var normal = System.Numerics.Vector3.Normalize(screen.NormalM);
        // right is up crossed with the normal. A near-vertical normal makes that almost zero, so
        // UnitX is used instead.
        var right = System.Numerics.Vector3.Cross(System.Numerics.Vector3.UnitY, normal);
        right = right.LengthSquared() < 1e-6f ? System.Numerics.Vector3.UnitX : System.Numerics.Vector3.Normalize(right);
        // up is rebuilt from the normal and right, so the three axes are at right angles.
        var up = System.Numerics.Vector3.Normalize(System.Numerics.Vector3.Cross(normal, right));
        // The bezel widens each half size, so the frame around the screen is fitted too.
        float halfW = screen.WidthM / 2f + ScreenBezelM;
        float halfH = screen.HeightM / 2f + ScreenBezelM;
        return new[]
        {
            screen.CenterM + right * halfW + up * halfH,
            screen.CenterM - right * halfW + up * halfH,
            screen.CenterM + right * halfW - up * halfH,
            screen.CenterM - right * halfW - up * halfH,
        };
    }

    /// <summary>指定螢幕（找不到就第一塊）的位置與朝向；背景被強制隱藏或沒有螢幕時回 null。</summary>
    private SceneCamera.ScreenFace? ScreenFaceFor(string? key)
    {
        if (_backdropForcedHidden || _scene.StageSet?.Screens is not { Count: > 0 } screens) return null;
        // A null key or one that matches no screen falls back to the first screen.
        var screen = (key != null ? screens.FirstOrDefault(s => s.Key == key) : null) ?? screens[0];
        return new SceneCamera.ScreenFace(screen.Key, screen.CenterM, screen.NormalM, screen.WidthM, screen.HeightM);
    }

    /// <summary>有運鏡的鏡頭才算投影片跟鏡；即時投影片開著、沒有播放器或錨時回 null。</summary>
    private SceneCamera.SlidesMove? SlidesMoveFor(ScenePlayer.CameraCut cut, double t)
    {
        if (_liveSlidesOn || _player == null || cut.MoveSeconds <= 0) return null;
        // The time is passed only when someone moves, so still scenes use their anchors as they
        // are.
        var a = AnchorsForCut(cut, AnyPlaceMoves ? t : null).Item1;
        if (a == null) return null;
        return _player.SlidesMoveAt(cut, t, a, _views, FrameAspect, CurrentBackdrop());
    }

    /// <summary>CamRepeatCheck 重算時共用的輸入與結果。</summary>
    private sealed partial class RepeatProbe
    {
        public double T;
        public SceneCamera.Anchors Anchors;
        public float Aspect;
        public SceneCamera.Pose Pose0;
        public ScenePlayer? Player;
        public IReadOnlyList<SceneCamera.View> Views;
        public SceneCamera.Backdrop? Backdrop;
        public List<System.Numerics.Vector3>? Points;
        /// <summary>
        /// The key of Pose0. Run counts every rerun whose key is different from it.
        /// </summary>
        public string Baseline;
        /// <summary>
        /// Filled by RunSlot, one entry for each parallel index.
        /// </summary>
        public string[] Results;

        /// <summary>重算 n 回（至少 1 回），和基準比；回「label n 回 同じ」或不同的次數與第一個不同的姿態。</summary>
        public string Run(string label, int n)
        {
            // A count of zero or less still gives one run.
            int times = Math.Max(1, n), differ = 0;
            string? first = null;
            for (int i = 0; i < times; i++)
            {
                var key = PoseKey(Compute());
                // Only the first differing key is kept for the report. Later ones are only
                // counted.
                if (key != Baseline) { differ++; first ??= key; }
            }
            return label + times + " 回 " + (differ == 0 ? "同じ" : $"違う {differ} 回（{first}）");
        }

        /// <summary>背景執行緒上重算。</summary>
        public string RunOnWorker() => Run("背景 ", CamRepeat);

        /// <summary>平行的第 i 格。</summary>
        public void RunSlot(int i) => Results[i] = Run($"並列 {i} ", CamRepeat);

        // 同一時刻、同一組錨與視角再算一次鏡頭；群像再把全員塞進畫面
        private SceneCamera.Pose Compute()
        {
            // Without a player, the original pose is used as the result.
            var pose = Player?.CameraAt(T, Anchors, Views, Aspect, Backdrop) ?? Pose0;
            // Group probes fit the pose to the captured points with the same call that FitGroup
            // uses.
            return Points is { Count: > 0 } pts ? SceneCamera.FitPoints(pose, pts, Aspect, null, 4f) : pose;
        }
    }
}
