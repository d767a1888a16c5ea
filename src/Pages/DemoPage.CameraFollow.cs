/*
 * Computes and applies the scene camera for each played frame. A cut's framing is fitted to the
 * actors, optionally turned toward the speaker's facing, then swung in azimuth and raised in
 * elevation so that other actors' body capsules do not hide the target. Occlusion is held as
 * per-azimuth profiles of the lowest clear elevation, where NaN marks an azimuth with no clear
 * view. For cuts whose marks move, these profiles are sampled over the cut's time span, closed
 * over time, cached per cut, aspect and backdrop, and blended at the current time. Fields such as
 * _lastCut, _lastScenePose, _occlusionProfile and _occlusionInterval carry state between frames,
 * so a profile is rebuilt only on a cut or aspect change unless per-frame occlusion is on.
 */
using NorroRia.Motion;
using NorroRia.Rbfx;
using RbfxMauiHost.Native;

using System.Diagnostics;
using System.Globalization;
using System.Numerics;

using SceneCamera = NorroRia.Motion.SceneCamera;

namespace NorroRia.Pages;

public partial class DemoPage
{
    /// <summary>
    /// Returns early whenever nothing that affects the pose has changed. Otherwise it hands
    /// ApplyPose the fitted pose together with separate azimuth and elevation offsets, so the
    /// follow, occlusion and spin corrections stay apart from the base framing.
    /// </summary>
    private void UpdateSceneCamera(ScenePlayer.Frame frame)
    {
        if (!_cameraFollowsScene || _player == null) return;
        var cut = frame.Camera;
        if (cut == null) return;

        var aspect = FrameAspect;

        // The fixed pose is built from the camera at time 0 and applied once. While _fixedCamera
        // holds a value, later frames return here without moving the camera.
        if (CameraFixedScale is { } fix)
        {
            // 固定のカメラ：小道具との見えを見るのに、動かさずに引く。
            // 引いたり寄ったりが走っていても、この枚では凍る。
            if (_fixedCamera is not { } p)
            {
                var to = AnchorsForCut(cut, null).Item1;
                if (to == null) return;
                var atPose = _player.CameraAt(0, to, _views, aspect, CurrentBackdrop())!.Value;
                // Keeps the look point and scales the look-to-camera vector, so a factor of 2
                // doubles the distance along the same line of sight and 1 keeps the time-0
                // framing.
                _fixedCamera = new(atPose.Look + (atPose.Position - atPose.Look) * fix, atPose.Look);
                Log($"[Camera] 固定のカメラ（確かめ用、距離 ×{fix:0.##}）：{_fixedCamera}");
                ApplyPose(_fixedCamera.Value);
            }
            return;
        }

        // A different cut object, or an aspect change of more than 0.0001, counts as a cut change;
        // that resets the logged-once flags and forces a fresh occlusion profile below.
        var cutChanged = !ReferenceEquals(cut, _lastCut)
            || MathF.Abs(aspect - _lastAppliedAspect) > 0.0001f;
        var slideMoves = cut.MoveSeconds > 0 && !_liveSlidesOn;
        _slidesMoveNow = slideMoves
            ? SlidesMoveFor(cut, frame.T) : null;
        var follow = cut.Follow == "face";
        var placesMoving = AnyPlaceMoves;
        // 衣装合わせか動きの素材を見ているときは、止めていなければ回す。
        var spinning = _tailor != null || _assetView?.Kind == "motion"
            ? _assetStillNoSpin != true : false;
        // Each condition names a source of per-frame motion: zoom, face follow, moving marks, spin
        // or slide moves. If none holds and the cut is unchanged, the previous pose stays on
        // screen.
        if (!cutChanged && cut.Zoom == null && !follow && !placesMoving && !spinning && !slideMoves)
            return;

        // Recorded before the anchors are looked up, so a cut without anchors still counts as
        // handled and the fallback framing is not redone on later still frames.
        _lastCut = cut;
        _lastAppliedAspect = aspect;

        (SceneCamera.Anchors? Anchors, SceneAssembler? Assembler) at0
            = AnchorsForCut(cut, placesMoving ? frame.T : null);
        SceneCamera.Anchors at;
        if (at0 is { Anchors: { } anchors })
        {
            at = anchors;
        }
        else
        {
            Log("[Camera] 注: 目印が無いので今までの枠で撮る");
            // Falls back to the cut's named framing, or full_body when the cut names none.
            FrameCut(cut.Frame ?? "full_body");
            return;
        }

        if (follow && at0.Assembler is { } asm)
        {
            // 顔を追うなかでは、目印を顔に任せる
            if (FollowAnchors(at, asm) is { } fa) at = fa;
        }

        // 今出ている役者が立つ所を、真ん中に置く（動かしてあるなら動いた先に）
        var pose = FitGroup(cut, CutPose(cut, frame.T, at, aspect),
            aspect, placesMoving ? frame.T : null);

        // 縦いっぱいで写すときは、全員の頭冠まで枠の内側に来ているかを見て、
        // その距離を記録に書く
        if (cutChanged && cut.ActorId == "all" && _crowd.Count > 0 && TightVerticalGroup(aspect))
        {
            // held is the cut pose before FitGroup, so the logged "before" distance is measured
            // without the group fit.
            var held = CutPose(cut, frame.T, at, aspect);
            var (_, before, whole, heads) = TightGroupFit(held,
                SceneCamera.FitPoints(held, GroupPoints(placesMoving ? frame.T : null), aspect, null, 4f), aspect,
                placesMoving ? frame.T : null);
            // The ratio shows how far the fitted distance moved from before toward the all-in
            // distance. It is 0 when the two differ by 1e-4 m or less, which avoids dividing by
            // near zero. The face note appears when heads lies past the halfway point; for
            // example, before 4, whole 6 and heads 5.5 qualifies because 5.5 > 5.
            Log(string.Format(CultureInfo.InvariantCulture,
                "[Camera] {0:0.00}秒 {1}：縦の全員の枠を詰める 前の距離 {2:0.000}m・" +
                "全員が入る {3:0.000}m（引き {4:0.000}m）・顔が入る {5:0.000}m → {6:0.000}m（引き {7:0.000}m、比 {8:0.00}{9}）",
                frame.T,
                cut.Label, before,
                whole, whole - before,
                heads, pose.Distance, pose.Distance - before,
                whole - before > 1e-4f
                    ? (pose.Distance - before) / (whole - before)
                    : 0f,
                heads > before + 0.5f * (whole - before)
                    ? "、顔で決まった" : ""));
        }

        // 調べるとき（ATOI_CAMERA_MOVES_LOG=1）は、目印の床と FitGroup の
        // 入り口を物差しに書く。常用の記録には入れない
        if (placesMoving && Environment.GetEnvironmentVariable("ATOI_CAMERA_MOVES_LOG") == "1"
            && Math.Abs(frame.T * 2 - Math.Round(frame.T * 2)) < 1e-6)
        {
            // The time test limits this log to frames within 1e-6 of a multiple of 0.5 s, such as
            // 3.0 and 3.5 but not 3.25. An empty group logs 0 for every bound.
            var padGroup = GroupPoints(frame.T);
            var held = CutPose(cut, frame.T, at, aspect);
            Log(string.Format(CultureInfo.InvariantCulture,
                "[CamMoves] {0:0.00}秒 目印の床 ({1:0.00},{2:0.00}) 点 x {3:0.00}〜{4:0.00} z {5:0.00}〜{6:0.00}・合わせる前 {7}・後 {8}",
                frame.T, at.Base.X, at.Base.Z,
                padGroup.Count > 0 ? padGroup.Min(v => v.X) : 0f,
                padGroup.Count > 0 ? padGroup.Max(v => v.X) : 0f,
                padGroup.Count > 0 ? padGroup.Min(v => v.Z) : 0f,
                padGroup.Count > 0 ? padGroup.Max(v => v.Z) : 0f,
                held, pose));
        }

        // The repeat check runs once per cut change, not on every frame.
        if (cutChanged && CamRepeat > 0)
            Log($"[CamRepeat] {frame.T:0.00}秒 {cut.Label}：" + CamRepeatCheck(cut, frame.T, at, aspect, pose));

        // 顔を追うカメラは、その人が向く方位に追う
        var dAz = 0f;
        // dAz is wrapped into -180..180 so the camera turns the short way; for example, facing
        // 170° against a framed azimuth of -170° gives 340°, which wraps to -20°.
        if (follow && at0.Assembler is { } asmFace && FacingAzimuthDeg(asmFace) is { } face)
        {
            dAz = face - pose.AzimuthDeg;
            while (dAz > 180f) dAz -= 360f;
            while (dAz < -180f) dAz += 360f;
            var unclamped = dAz;
            // The backdrop clamp can shrink the turn. A change of more than 0.5° counts as
            // clamped, and that is logged only once per cut because _followClampLogged is reset on
            // each cut change.
            dAz = SceneCamera.ClampFollowAzimuth(pose, dAz, CurrentBackdrop(), aspect);
            var clamped = Math.Abs(dAz - unclamped) > 0.5f;
            if (cutChanged)
            {
                _followClampLogged = false;
                Log($"[Camera] {frame.T:0.00}秒 {cut.Label}：顔の向きを追う" +
                    $"（{cut.ActorId ?? _player!.ActorId}、方位 {face:0.0}°、枠の方位 {pose.AzimuthDeg:0.0}°）");
            }
            // 合わせた向きが背景の端に当たったときの印
            if (clamped && !_followClampLogged)
            {
                _followClampLogged = true;
                Log($"[Camera] {frame.T:0.00}秒 {cut.Label}：背景の端が写るので追従の方位を {unclamped:+0.0;-0.0}° → {dAz:+0.0;-0.0}° で止める");
            }
        }

        // Occlusion avoidance runs only for single-actor cuts that have an assembler and at least
        // one crowd member; in "all" cuts every actor is a subject.
        var occluded = at0.Assembler != null
            && cut.ActorId != "all" && _crowd.Count > 0;
        var dEl = 0f;
        if (occluded)
        {
            var targetId = cut.ActorId ?? _player!.ActorId;
            var faceOcc = OccluderCapsules(targetId, placesMoving ? frame.T : null);
            // azW is the azimuth the follow turn asks for; the occlusion step may replace it.
            var azW = pose.AzimuthDeg + dAz;
            // 目印まで動くなら、見る場所もその先を見る
            var atNow = _actorAnchors.GetValueOrDefault(targetId);
            var atLook = Shifted(targetId, atNow, placesMoving ? frame.T : null);
            // The free-elevation profile is measured around the target's shifted floor point at
            // the framed look height, keeping the pose's distance and angles, so it tracks a
            // target walking to a mark. Without anchors for the target, the framed pose is used as
            // is.
            var poseTarget = atLook != null
                ? SceneCamera.FromOrbit(new(atLook.Base.X, pose.Look.Y, atLook.Base.Z),
                    pose.Distance, pose.AzimuthDeg, pose.ElevationDeg)
                : pose;
            // With per-frame occlusion and moving marks, clearing both fields forces the rebuild
            // below on every frame.
            if (OcclusionPerFrame && placesMoving)
            {
                _occlusionProfile = null;
                _occlusionSamples = null;
            }
            if (cutChanged || _occlusionProfile == null)
            {
                // Time-sampled tables are used only for moving marks outside per-frame mode.
                // Combining them keeps an azimuth free only when every sample has a number, at the
                // highest elevation seen.
                _occlusionSamples = placesMoving && !OcclusionPerFrame
                    ? OcclusionSamplesFor(cut, targetId, aspect)
                    : null;
                _occlusionProfile = _occlusionSamples is { } occSamples
                    ? CombineOcclusionSamples(occSamples)
                    : SceneCamera.MinFreeElevationProfile(poseTarget, faceOcc, aspect, 5f, 10f, 30f);
                // The profile's last entry is left out of the mask. Each remaining entry becomes
                // true when its elevation is a number, meaning a clear view exists at that 5°
                // step.
                var bits = _occlusionProfile.Take(_occlusionProfile.Length - 1)
                    .Select(e => !float.IsNaN(e)).ToArray();
                _occlusionInterval = SceneCamera.IntervalFromMask(
                    bits, pose.AzimuthDeg, 5f);
                // Resetting to NaN makes the next occlusion correction log unconditionally.
                _occlusionLogged = float.NaN;
                var (s0, e0, s0free, e0free) = _occlusionInterval.Value;
                if (s0free && !e0free && (cutChanged || !placesMoving))
                {
                    Log($"[Camera] {frame.T:0.00}秒 {cut.Label}（{cut.ActorId}）：遮らない方位の区間（仰角 +30° まで）{s0:+0;-0}°〜{e0:+0;-0}°（基準 {pose.AzimuthDeg:0}°、空き {bits.Count(f => f)}／{bits.Length}）");
                }
            }
            // 近傍に限って、その外はつなげない（マスクと同じわけ）
            var (start, end, startFree, endFree) = _occlusionInterval!.Value;
            // The azimuth is held inside the free interval only when its start is free and its end
            // is not; otherwise the requested azimuth passes through unchanged.
            var newAz = (!startFree || endFree) ? azW
                : SceneCamera.ClampToInterval(azW, start, end, pose.AzimuthDeg);
            // 直した方位のまま上も追う
            var dAzNew = newAz - pose.AzimuthDeg;
            while (dAzNew > 180f) dAzNew -= 360f;
            while (dAzNew < -180f) dAzNew += 360f;
            // With time samples, the minimum elevation is blended for the current frame time
            // rather than taken from the combined worst case over the whole cut.
            var minEl = startFree
                ? SceneCamera.ElevationAt(
                    _occlusionSamples is { } occS ? OcclusionProfileAt(occS, frame.T) : _occlusionProfile!,
                    newAz, 5f)
                : float.NaN;
            // Elevation is only ever raised: a needed elevation below the framed one gives 0.
            if (!float.IsNaN(minEl)) dEl = MathF.Max(0f, minEl - pose.ElevationDeg);
            // A log needs a correction over 0.5°, and then a move of more than 15° in azimuth or
            // 10° in elevation since the last logged values.
            if (Math.Abs(dAzNew - dAz) > 0.5f || dEl > 0.5f)
            {
                // 前の記録から方位 15° か
                // 仰角 10° を超えて動いたときだけ記録する
                if (float.IsNaN(_occlusionLogged)
                    || Math.Abs(dAzNew - _occlusionLogged) > 15f
                    || Math.Abs(dEl - _occlusionLoggedEl) > 10f)
                {
                    _occlusionLogged = dAzNew;
                    _occlusionLoggedEl = dEl;
                    Log($"[Camera] {frame.T:0.00}秒 {cut.Label}（{cut.ActorId}）：他の人物が遮るので方位 {dAz:+0.0;-0.0}° → {dAzNew:+0.0;-0.0}°・仰角 +{dEl:0.0}°");
                }
            }
            // From here dAz carries the occlusion-corrected turn in place of the follow turn.
            dAz = dAzNew;
        }

        // Spin is added after the occlusion step, so the spun azimuth is not checked against
        // occluders.
        if (spinning) dAz += TailorSpinDeg(frame.T); //   衣装合わせのセットの回る速さで

        // applied combines the pose and offsets only for the camera log; ApplyPose below receives
        // them separately.
        var applied = (follow || occluded || spinning)
            ? SceneCamera.FromOrbit(
                pose.Look, pose.Distance, pose.AzimuthDeg + dAz,
                pose.ElevationDeg + dEl)
            : pose;
        // The log gets an entry on every frame that reaches this point, including frames where the
        // pose is not reapplied.
        _cameraLog?.Add((frame.T, applied));
        // 姿勢と追従の差が前の回と同じなら当てなおさない
        if (!cutChanged && _lastScenePose == pose
            && MathF.Abs(dAz - _lastFollowDAz) < 0.0001f
            && MathF.Abs(dEl - _lastFollowDEl) < 0.0001f) return;
        _lastScenePose = pose; _lastFollowDAz = dAz; _lastFollowDEl = dEl;
        ApplyPose(pose, dAz, dEl);
    }

    /// <summary>
    /// Results are cached by cut reference, aspect and backdrop, so a cut is sampled once per
    /// framing setup. A null result is cached too and returned on later calls.
    /// </summary>
    private DemoPage.OcclusionSamples OcclusionSamplesFor(
        ScenePlayer.CameraCut cut, string targetId, float aspect)
    {
        var key = (cut, aspect, CurrentBackdrop());
        if (_occlusionSampleCache.TryGetValue(key, out var cached)) return cached;
        var sw = Stopwatch.StartNew();
        var samples = MovingOcclusionSamples(cut, targetId, aspect);
        _occlusionSampleCache[key] = samples;
        Log(string.Format(CultureInfo.InvariantCulture,
            "[Camera] {0:0.00}秒 {1}（{2}）：遮り避けの表 {3} 個（{4}）を {5:0.0}ms で作った",
            cut.At, cut.Label, targetId, samples?.Times.Length ?? 0,
            SceneCamera.AspectName(aspect), sw.Elapsed.TotalMilliseconds));
        return samples;
    }

    /// <summary>
    /// Builds tables ahead of time for every cut aimed at one actor on stage, either the player's
    /// own actor or a crowd member; a cut with no actor id means the player's actor. It does
    /// nothing under the same conditions in which UpdateSceneCamera would not read the cache.
    /// </summary>
    private void PrepareOcclusionSamples(float aspect)
    {
        if (_player == null || _crowd.Count == 0 || !AnyPlaceMoves || OcclusionPerFrame) return;
        var sw = Stopwatch.StartNew();
        var count = 0;
        foreach (var cut in _player.Source.Camera)
        {
            if (cut.ActorId == "all") continue;
            var targetId = cut.ActorId ?? _player.ActorId;
            if (cut.ActorId != null && cut.ActorId != _player.ActorId
                && _crowd.All(x => x.Id != cut.ActorId)) continue;
            if (_occlusionSampleCache.ContainsKey((cut, aspect, CurrentBackdrop()))) continue;
            OcclusionSamplesFor(cut, targetId, aspect);
            count++;
        }
        if (count > 0)
            Log(string.Format(CultureInfo.InvariantCulture,
                "[Camera] 遮り避けの表を作り置いた：切り替え {0} つ（{1}）{2:0.0}ms",
                count, SceneCamera.AspectName(aspect), sw.Elapsed.TotalMilliseconds));
    }

    /// 写っている時間の行きを追って作った、遮り避けの表（OcclusionSampleStepS 秒
    /// おきに、その時の目印と立ち位置で測る）。
    private DemoPage.OcclusionSamples? MovingOcclusionSamples(
        ScenePlayer.CameraCut cut, string targetId, float aspect)
    {
        var player = _player!;
        var at0 = _actorAnchors.GetValueOrDefault(targetId);
        if (at0 == null) return null;
        // 話す人の目印を切り替えの時刻までずらして、そこからカメラを求める
        var tp = player.CameraAt(cut.At, Shifted(targetId, at0, cut.At), _views, aspect, CurrentBackdrop());
        if (tp == null) return null;
        var pose0 = tp.Value;
        // その時の目印で立つ所を、次の切り替えまで運ぶ
        var end = player.Source.Camera.Where(c => c.At > cut.At + 1e-9).Select(c => c.At)
            .DefaultIfEmpty(player.LengthSeconds).Min();
        // The count rounds up and is at least 1, and each time is clamped to the cut's end, so
        // both ends are sampled. For example, a cut from 2.0 s to 3.1 s with a 0.5 s step gives n
        // = 3 and times 2.0, 2.5, 3.0 and 3.1. The 1e-9 keeps an exact multiple from adding an
        // extra step.
        var n = Math.Max(1, (int)Math.Ceiling((end - cut.At) / OcclusionSampleStepS - 1e-9));
        var times = new double[n + 1];
        var arrays = new float[n + 1][];
        for (int j = 0; j <= n; j++)
        {
            var t = Math.Min(cut.At + j * OcclusionSampleStepS, end);
            var a = Shifted(targetId, at0, t);
            var look = new Vector3(a.Base.X, pose0.Look.Y, a.Base.Z);
            times[j] = t;
            // Each sample keeps the camera distance and angles from the cut start and moves only
            // the look point to the target's mark at that time, with the other actors shifted to
            // the same time.
            arrays[j] = SceneCamera.MinFreeElevationProfile(SceneCamera.FromOrbit(look,
                pose0.Distance, pose0.AzimuthDeg, pose0.ElevationDeg), OccluderCapsules(targetId, t),
                aspect, 5f, 10f, 30f);
        }
        // The closing window m is 10 samples on each side.
        return new(times, arrays, pose0.ElevationDeg,
            CloseOverTime(arrays, 10));
    }

    /// 各時刻の array の上に、前後 m 個の array を重ねる（時間で閉じる）
    private static float[][] CloseOverTime(float[][] profiles, int m)
    {
        // For each azimuth, a max over ±m samples ignoring NaN is followed by a min of those
        // maxima over the same window, and the result never falls below the sample's own value;
        // NaN entries stay NaN. This fills short dips: with m = 1 and values 10, 5, 12, the maxima
        // are 10, 12, 12, so the middle becomes max(5, 10) = 10.
        var nAz = profiles[0].Length;
        var near = new float[profiles.Length][];
        for (int i = 0; i < profiles.Length; i++)
        {
            near[i] = new float[nAz];
            for (int a = 0; a < nAz; a++)
            {
                var hi = float.NaN;
                for (int k = Math.Max(0, i - m);
                     k <= Math.Min(profiles.Length - 1, i + m); k++)
                    if (!float.IsNaN(profiles[k][a]) && (float.IsNaN(hi) || profiles[k][a] > hi))
                        hi = profiles[k][a];
                near[i][a] = hi;
            }
        }
        var closed = new float[profiles.Length][];
        for (int i = 0; i < profiles.Length; i++)
        {
            closed[i] = new float[nAz];
            for (int a = 0; a < nAz; a++)
            {
                if (float.IsNaN(profiles[i][a])) { closed[i][a] = float.NaN; continue; }
                var lo = float.NaN;
                for (int k = Math.Max(0, i - m);
                     k <= Math.Min(profiles.Length - 1, i + m); k++)
                    if (!float.IsNaN(near[k][a]) && (float.IsNaN(lo) || near[k][a] < lo))
                        lo = near[k][a];
                closed[i][a] = MathF.Max(profiles[i][a], lo);
            }
        }
        return closed;
    }

    /// 表のすべての array を一つに重ねたもの
    private static float[] CombineOcclusionSamples(DemoPage.OcclusionSamples s)
    {
        // Cloning leaves the stored first profile unchanged while the copy accumulates. An entry
        // becomes NaN once any sample is NaN there; otherwise the largest elevation wins.
        var first = (float[])s.Profiles[0].Clone();
        foreach (var p in s.Profiles.Skip(1))
            for (int i = 0; i < first.Length; i++)
                first[i] = float.IsNaN(first[i]) || float.IsNaN(p[i]) ? float.NaN
                    : MathF.Max(first[i], p[i]);
        return first;
    }

    /// <summary>
    /// A sample counts fully within one step of t and fades over the following second by smoothstep
    /// toward the base elevation. The highest value wins, the result never drops below the base,
    /// and an azimuth with no sample in reach stays NaN. For example, with a 0.5 s step, base 10°
    /// and 25° at 2.0 s, t = 2.9 gives gap 0.4, w 0.6, weight 0.648 and about 19.7°.
    /// </summary>
    private static float[] OcclusionProfileAt(DemoPage.OcclusionSamples s, double t)
    {
        var n = s.Profiles[0].Length;
        var result = new float[n];
        for (int a = 0; a < n; a++)
        {
            var best = float.NaN;
            for (int k = 0; k < s.Times.Length; k++)
            {
                if (float.IsNaN(s.Closed[k][a])) continue;
                var gap = (float)Math.Max(0, Math.Abs(s.Times[k] - t)
                    - OcclusionSampleStepS);
                if (gap >= 1.0f) continue;
                var w = 1f - gap / 1.0f;
                var v = s.BaseElevationDeg
                    + (s.Closed[k][a] - s.BaseElevationDeg) * w * w * (3f - 2f * w);
                if (float.IsNaN(best) || v > best) best = v;
            }
            result[a] = float.IsNaN(best) ? float.NaN : MathF.Max(best, s.BaseElevationDeg);
        }
        return result;
    }

    /// 写るときに遮る人のカプセル：胴の筋1本（足もとから頭まで、半径 0.4m）
    private List<(Vector3 P0, Vector3 P1, float Radius)> OccluderCapsules(
        string targetId, double? t = null)
    {
        // The target is never its own occluder, and actors whose shifted anchors are missing at
        // time t are left out.
        var list = new List<(Vector3, Vector3, float)>();
        foreach (var (id, at) in _actorAnchors)
        {
            if (id == targetId) continue;
            if (Shifted(id, at, t) is not { } a) continue;
            list.Add((a.Base, a.HeadTop + new Vector3(0, 0.1f, 0), 0.4f));
        }
        return list;
    }

    /// 顔を追うなかでの目印：頭の真下を床の点にして、腿の高さも測る
    private SceneCamera.Anchors? FollowAnchors(SceneCamera.Anchors at0,
        SceneAssembler? scene = null)
    {
        // Without a scene argument, the page's own _scene is used. It returns null when the head
        // node handle is invalid or its position can't be read, and the caller then keeps the
        // cut's anchors.
        scene ??= _scene;
        if (!RbfxSceneUtilities.IsHandleValid(scene.HeadNode)) return null;
        if (RbfxBridge.NodeGetWorldPosition(scene.HeadNode, out var head) != RbfxApiResult.Ok) return null;
        // The floor height stays that of the original anchors, and head and thigh positions are
        // divided by Cm before use. The leg height is the average of whichever thigh bones were
        // read, measured from that floor, or NaN if neither was.
        var spring = at0.Base.Y; var leg = float.NaN; int n = 0; var sum = 0f;
        foreach (var b in new[] { "Thigh_L", "Thigh_R" })
            if (scene.BoneNodes.TryGetValue(b, out var h))
                if (RbfxBridge.NodeGetWorldPosition(h, out var p) == RbfxApiResult.Ok)
                { sum += p.Y / Cm; n++; }
        if (n > 0) leg = sum / n - spring;
        // The new floor point sits under the head at the original floor height, head height is
        // measured from that floor, and the head-top offset is carried over unchanged.
        return new(new(head.X / Cm, spring, head.Z / Cm), head.Y / Cm - spring, leg,
            at0.HeadTopAboveHeadM);
    }
}
