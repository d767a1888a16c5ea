/*
 * Checks whether moving the scene placement away from the origin carries everything with it. It
 * runs two passes: one with a yawed test placement and one with the same placement with yaw
 * zeroed. Each pass takes snapshots at three clip times, first at the origin and then at the
 * placement. It maps each origin snapshot through the placement and records the worst distance to
 * the moved one for each part, and for camera, lights, ground shadow and toe heading. Each pass
 * writes one log line and, when a directory is given, saves stills. Shared UI placement and aspect
 * state are changed throughout and restored at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Threading.Tasks;
using NorroRia.Motion;

namespace NorroRia.Pages;

public partial class DemoPage
{
    // 置き場所を原点から動かしたとき、部位・カメラ・灯・接地影・つま先の向きが一緒に付いてくるかを
    // 幾つかの時刻で比べて記録する。dir があれば見比べ用の静止画も書き出す
    private async Task CheckPlaceFollowAsync(string bodyId, string? dir)
    {
        // A placement parsed from the environment variable wins; when parsing yields null, the
        // built-in test placement is used.
        var testPlace = ParsePlaceEnv(Environment.GetEnvironmentVariable("ATOI_SET_PLACE_TEST"))
                        ?? new ScenePlayer.Place(0.6f, -0.4f, 30f);
        var savedPlace = _uiPlace;
        // The three sample times scale with clip length; for a 12 s clip they are 0, 6 and 9.96 s.
        double[] times = { 0d, _player.LengthSeconds * 0.5, _player.LengthSeconds * 0.83 };
        // Fixed 16:9 framing gives the snapshots and the 1280×720 stills one shared aspect; it is
        // cleared in finally.
        _frameAspectOverride = 16f / 9f;

        // Passed to SaveAspectStillAsync; it turns camera following on, drops the remembered cut
        // and refreshes the camera from an evaluation at time zero.
        void FollowCamera()
        {
            _cameraFollowsScene = true;
            _lastCut = null;
            UpdateSceneCamera(_player.Evaluate(_clock, 0d, null, 0d, 1d, 0d));
        }

        try
        {
            // The second pass uses the same offset with yaw zeroed, so pure translation is
            // measured apart from rotation.
            var flat = testPlace with { YawDeg = 0f };
            foreach (var place in new[] { testPlace, flat })
            {
                var snaps0 = new List<FollowSnap>();
                var snaps1 = new List<FollowSnap>();

                // Origin snapshots come first, because every error below maps them through the
                // placement and compares them with the moved snapshot at the same index.
                _uiPlace = ScenePlayer.Place.Origin;
                ApplyPlaceNow(false);
                foreach (var time in times) snaps0.Add(await FollowSnapAsync(time));

                _uiPlace = place;
                ApplyPlaceNow(false);
                foreach (var time in times) snaps1.Add(await FollowSnapAsync(time));

                var partErr = new SortedDictionary<string, double>(StringComparer.Ordinal);
                double camErr = 0d, lightErr = 0d, shadowErr = 0d, toeErr = 0d;
                for (int i = 0; i < times.Length; i++)
                {
                    var a = snaps0[i];
                    var b = snaps1[i];
                    foreach (var (part, pts0) in a.Parts)
                    {
                        // A missing part yields a default tuple whose points are null, so it falls
                        // into the NaN branch; Math.Max then keeps NaN for that part at later
                        // times.
                        var pts1 = b.Parts.FirstOrDefault(x => x.Item1 == part).Item2;
                        if (pts1 == null || pts1.Length != pts0.Length)
                        {
                            partErr[part] = double.NaN;
                            continue;
                        }
                        double d = 0d;
                        for (int k = 0; k < pts0.Length; k++)
                            d = Math.Max(d, Vector3.Distance(MoveByPlace(pts0[k], place), pts1[k]));
                        partErr[part] = Math.Max(partErr.GetValueOrDefault(part), d);
                    }

                    // Camera and lights are checked against translation only, so the placement's
                    // yaw is not applied to them.
                    var shift = new Vector3(place.XM, 0f, place.ZM);
                    camErr = Math.Max(camErr, Math.Max(
                        Vector3.Distance(a.Camera.Position + shift, b.Camera.Position),
                        Vector3.Distance(a.Camera.Look + shift, b.Camera.Look)) * Cm);

                    // Lights are compared in pairs up to the shorter list; the shift is scaled by
                    // Cm before it is added, whereas the camera distance is scaled afterwards.
                    for (int k = 0; k < Math.Min(a.Lights.Count, b.Lights.Count); k++)
                        lightErr = Math.Max(lightErr, Vector3.Distance(a.Lights[k] + shift * Cm, b.Lights[k]));

                    if (a.Shadow is { } sa && b.Shadow is { } sb)
                    {
                        // The shadow position is moved by the placement, while its third and
                        // fourth values are compared unmoved by absolute difference.
                        var moved = MoveByPlace(new Vector3(sa.Item1, 0f, sa.Item2), place);
                        shadowErr = Math.Max(shadowErr, Math.Max(
                            Vector2.Distance(new Vector2(moved.X, moved.Z), new Vector2(sb.Item1, sb.Item2)),
                            Math.Max(Math.Abs(sa.Item3 - sb.Item3), Math.Abs(sa.Item4 - sb.Item4))));
                    }

                    if (a.Toe is float toe0 && b.Toe is float toe1)
                    {
                        // Toe heading should drop by the yaw, and the difference is wrapped into
                        // ±180: with toe0 10, yaw 30 and toe1 340, expected is −20 and the
                        // difference of 360 wraps to 0.
                        float expected = toe0 - place.YawDeg;
                        float diff = toe1 - expected;
                        while (diff > 180f) diff -= 360f;
                        while (diff < -180f) diff += 360f;
                        toeErr = Math.Max(toeErr, Math.Abs(diff));
                    }
                }

                double feetErr = 0d;
                foreach (var snap in snaps1.Concat(snaps0))
                {
                    // The board centre is the mean of its four corners and is compared on X/Z with
                    // the feet midpoint, in both origin and moved snapshots.
                    var board = snap.Parts.FirstOrDefault(x => x.Item1 == "接地影の板").Item2;
                    if (board != null && board.Length == 4 && snap.Feet is Vector2 feet)
                    {
                        var center = (board[0] + board[1] + board[2] + board[3]) / 4f;
                        feetErr = Math.Max(feetErr, Vector2.Distance(new Vector2(center.X, center.Z), feet));
                    }
                }

                Log(string.Format(Inv, "[Place] {0}：付いてくるか 原点 → {1}（{2} 時刻）：", bodyId, place, times.Length)
                    + string.Join("・", partErr.Select(kv => string.Format(Inv, "{0} {1:0.0000}", kv.Key, kv.Value)))
                    + string.Format(Inv,
                        "・接地影 {0:0.0000}cm・カメラ {1:0.0000}cm（平行移動だけ）・灯の節 {2:0.0000}cm（{3} 個、平行移動だけ）・つま先の向き {4:0.000}°（期待との差）・影の板の中心と足の真ん中 最大 {5:0.0}cm",
                        shadowErr, camErr, lightErr, snaps0[0].Lights.Count, toeErr, feetErr));

                // A placement without yaw saves an origin/moved pair of stills; a yawed one saves
                // one follow still plus feet and face shots with following off.
                if (dir != null && Math.Abs(place.YawDeg) < 0.001f)
                {
                    foreach (var (tag, shotPlace) in new[] { ("origin", ScenePlayer.Place.Origin), ("moved", place) })
                    {
                        _uiPlace = shotPlace;
                        ApplyPlaceNow(false);
                        await SaveAspectStillAsync(dir, $"{bodyId}_{_scene.StageSet?.Set.Id ?? "none"}_follow_{tag}",
                            1280, 720, FollowCamera);
                    }
                }

                if (dir != null && Math.Abs(place.YawDeg) > 0.001f)
                {
                    _uiPlace = place;
                    ApplyPlaceNow(false);
                    await SaveAspectStillAsync(dir, $"{bodyId}_{_scene.StageSet?.Set.Id ?? "none"}_follow_yaw{place.YawDeg:0}",
                        1280, 720, FollowCamera);
                    _cameraFollowsScene = false;
                    foreach (var (shot, yaw, pitch) in new[] { ("feet", 0f, 60f), ("face", 0f, 0f) })
                    {
                        await SaveShotAsync(dir, $"{bodyId}_{_scene.StageSet?.Set.Id ?? "none"}_follow_yaw{place.YawDeg:0}_{shot}",
                            shot, yaw, pitch);
                    }
                }
            }
        }
        finally
        {
            // Runs even when a snapshot or save throws; it clears the aspect override and
            // reapplies the placement saved on entry.
            _frameAspectOverride = null;
            _uiPlace = savedPlace;
            ApplyPlaceNow(false);
        }
    }
}
