/*
 * Runs a gaze check that opens a scene, steps it by hand at 30 frames per second and measures, for
 * every actor with an active gaze segment, the angle between the face's front direction and the
 * direction to the gaze target. Each face's front direction is found once at rest in the face's
 * own frame, then rebuilt every frame from the skinned landmarks. All eye positions are gathered
 * before any segment is scored, so actor targets see the same frame. Rows go to gaze.tsv, settled
 * worst cases and correction timings go to the log, and optional stills are captured last.
 */
using System.Globalization;
using System.Numerics;
using static System.Numerics.Vector3;
using NorroRia.Appearance;
using NorroRia.Motion;
using NorroRia.Rbfx;
using RbfxMauiHost.Native;

namespace NorroRia.Pages;

/// <summary>
/// DemoPage の一部：視線の検査
///
/// 場面を開いて 1/30 秒ずつ進め、各人形の顔の正面と視線の目標とのずれを測る。
/// 結果は gaze.tsv に書き、指定があれば静止画も撮る。
/// </summary>
public partial class DemoPage
{
    /// <summary>
    /// 視線の検査。ATOI_SCENE（無ければ demo_narrated）を開き、全コマで
    /// 顔の正面と目標の向きの角度・方位・仰角・カメラとのずれを記録する。
    /// ATOI_GAZE_STILLS＝秒のカンマ区切りで静止画、ATOI_GAZE_STILL_SIZE＝幅x高さ。
    /// </summary>
    private async Task RunGazeCheckAsync()
    {
        const double frameStep = 1.0 / 30;
        const double settledTurnDeg = 60;
        var inv = CultureInfo.InvariantCulture;

        Log("[Gaze] ===== 視線の検査 開始 =====");
        var sceneEnv = Environment.GetEnvironmentVariable("ATOI_SCENE");
        var sceneId = sceneEnv is { Length: > 0 } ? sceneEnv : "demo_narrated";
        var body = Environment.GetEnvironmentVariable("ATOI_GAZE_BODY");
        if (body is { Length: > 0 }) _overrideBody = body;
        var garments = Environment.GetEnvironmentVariable("ATOI_GAZE_GARMENTS");
        // The overrides below only affect OpenSceneAsync; the finally block clears them whether or
        // not the scene opens.
        _overrideGarments = garments is { Length: > 0 }
            ? garments.Split(new[] { ',', '+' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            : Array.Empty<string>();

        try
        {
            if (!await OpenSceneAsync(sceneId))
            {
                Log("[Gaze] 場面を開けなかった: " + StatusLabel.Text);
                return;
            }
        }
        finally
        {
            _overrideBody = null;
            _overrideGarments = null;
        }

        var player = _player;
        // The main player comes first, followed by every crowd member; each later step walks this
        // same list.
        var actors = new List<(string Id, SceneAssembler Scene, ScenePlayer Player)>
        {
            (player.ActorId, _scene, player)
        };
        actors.AddRange(_crowd.Select(x => (x.Id, x.Scene, x.Player)));

        // 右目尻・左目尻・額・鼻先
        var landmarks = new[] { 33, 263, 10, 1 };
        var rigs = new Dictionary<string, (FaceCardsRig Rig, Vector3 Local)>();
        foreach (var (id, scene, _) in actors)
        {
            var face = scene.FaceSource;
            // Any actor missing a face source or body pose ends the whole check before anything is
            // written.
            if (face == null || scene.BodyPose == null)
            {
                Log("[Gaze] " + id + "：顔の網か体のスキニングが無い");
                return;
            }
            var rig = new FaceCardsRig(face, landmarks);
            if (rig.Landmarks.Length != landmarks.Length)
            {
                Log("[Gaze] " + id + "：目印が足りない");
                return;
            }
            // Evaluated once with null inputs, the rest state that the log line below reports.
            rig.Evaluate(null, null);
            var (axisX, axisY, axisZ, eyeMid) = FaceFrame(rig);
            var nose = rig.Positions[rig.SlotOf[1]];
            // The front direction is perpendicular to the eye-corner axis and the world up axis.
            // It is flipped when it points away from the nose tip, so it always leans toward the
            // nose.
            var forward = Vector3.Normalize(Vector3.Cross(axisX, Vector3.UnitY));
            if (Dot(forward, nose - eyeMid) < 0f) forward = -forward;
            // Stored as components along the face frame's axes, so later frames can rebuild it
            // from the posed axes without measuring it again.
            rigs[id] = (rig, new Vector3(Dot(forward, axisX), Dot(forward, axisY), Dot(forward, axisZ)));
            Log(string.Create(inv,
                $"[Gaze] {id}：静止の顔の正面（アプリの座標）({forward.X:0.000}, {forward.Y:0.000}, {forward.Z:0.000})・目尻の中ほど ({eyeMid.X:0.0}, {eyeMid.Y:0.0}, {eyeMid.Z:0.0})cm"));
        }

        // About length × 30 frames plus one, so both t = 0 and the last whole frame at or before
        // the scene's end are sampled.
        var frameCount = (int)Math.Floor(player.LengthSeconds / frameStep) + 1;
        var rows = new List<string>
        {
            "t_s\tactor\tseg\ttarget\tafter_blend\tstrength\ts_eff\ttheta_deg\tturn_deg\terr_deg\ttarget_az_deg\ttarget_el_deg\tcam_gap_cm\tgaze_ms"
        };
        var worst = new Dictionary<string, (double Theta, double At, string Target)>();
        var gazeMs = new List<double>();
        var source = new ExportFrameSource(this);
        // An unset variable gives no stills; a value that does not parse as a number throws here,
        // before any frame is stepped.
        var stills = (Environment.GetEnvironmentVariable("ATOI_GAZE_STILLS") ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => double.Parse(s, inv))
            .ToList();

        // The regular frame loop is paused while frames are stepped by hand; the finally block
        // resumes it even if stepping throws.
        PauseFrameLoop();
        try
        {
            for (var frame = 0; frame < frameCount; frame++)
            {
                var t = frame * frameStep;
                source.Apply(t);
                source.Tick(frameStep);

                // When the camera lookup fails, the gap stays NaN and camera targets resolve to
                // null, which makes theta NaN.
                var camGap = double.NaN;
                Vector3? camPos = null;
                if ((int)RbfxBridge.CameraGetMainNode(out var camNode) == 0
                    && (int)RbfxBridge.NodeGetWorldPosition(camNode, out var camWorld) == 0)
                {
                    camPos = new Vector3(camWorld.X, camWorld.Y, camWorld.Z);
                    camGap = Vector3.Distance(CurrentPose().Position * Cm, camPos.Value);
                }

                // Every actor's eye position is collected first, so an "actor" target can read
                // another actor's eye position from this same frame.
                var heads = new Dictionary<string, (Vector3 Eye, Vector3 Face, Vector3 Ahead)>();
                foreach (var (id, scene, _) in actors)
                {
                    var (rig, local) = rigs[id];
                    rig.Evaluate(scene.BodyPose!.SkinMatricesAppSpace(), null);
                    var (axisX, axisY, axisZ, eyeMid) = FaceFrame(rig);
                    var facing = axisX * local.X + axisY * local.Y + axisZ * local.Z;
                    var eye = SceneAssembler.AppLocalToWorld(scene.BodyNode, eyeMid).Value;
                    var faceDir = SceneAssembler.AppLocalToWorld(scene.BodyNode, eyeMid + facing).Value - eye;
                    // The body's local −Z axis mapped to world gives the reference "ahead"
                    // direction that the azimuth is measured from.
                    var ahead = SceneAssembler.AppLocalToWorld(scene.BodyNode, eyeMid - Vector3.UnitZ).Value - eye;
                    heads[id] = (eye, Vector3.Normalize(faceDir), Vector3.Normalize(ahead));
                }

                foreach (var (id, scene, actorPlayer) in actors)
                {
                    if (actorPlayer.GazeAt(t) is null) continue;

                    var seg = -1;
                    // Takes the highest index whose Start is at or before t, with a small
                    // tolerance for frame times. For example, starts 0, 2.0 and 5.0 at t = 3.0
                    // give seg 1.
                    for (var k = 0; k < actorPlayer.GazeSegments.Count; k++)
                        if (actorPlayer.GazeSegments[k].Start <= t + 1e-9) seg = k;
                    var segment = actorPlayer.GazeSegments[seg];
                    // With Start 2.0 and BlendSeconds 0.5, the blend counts as finished from t =
                    // 2.5 on.
                    var afterBlend = t >= segment.Start + segment.BlendSeconds - 1e-9;

                    Vector3? target = segment.Target.Kind switch
                    {
                        "point" => new Vector3((float)(segment.Target.X * 100d), (float)(segment.Target.Y * 100d), (float)(segment.Target.Z * 100d)),
                        "camera" => camPos,
                        "actor" => heads.TryGetValue(segment.Target.ActorId, out var other) ? other.Eye : null,
                        _ => null,
                    };

                    var (eye, faceDir, ahead) = heads[id];
                    var last = scene.GazeLast;
                    var theta = double.NaN;
                    var azimuth = double.NaN;
                    var elevation = double.NaN;
                    if (target is { } aim)
                    {
                        var dir = Vector3.Normalize(aim - eye);
                        // The angle between the face's front direction and the direction to the
                        // target; a dot product of 0.5 gives 60°.
                        theta = Math.Acos(Math.Clamp(Dot(faceDir, dir), -1f, 1f)) * 180 / Math.PI;
                        var side = Vector3.Normalize(Vector3.Cross(Vector3.UnitY, ahead));
                        // Azimuth is signed around the body's ahead direction, and elevation comes
                        // from the world Y part of the target direction.
                        azimuth = Math.Atan2(Dot(dir, side), Dot(dir, ahead)) * 180 / Math.PI;
                        elevation = Math.Asin(Math.Clamp(dir.Y, -1f, 1f)) * 180 / Math.PI;
                    }
                    if (last is { } measured && measured.Item5 > 0d) gazeMs.Add(measured.Item5);

                    // The GazeLast items fill the s_eff, theta_deg, turn_deg and gaze_ms columns,
                    // while the angle measured here fills err_deg.
                    rows.Add(string.Create(inv,
                        $"{t:0.000}\t{id}\t{seg}\t{segment.Target}\t{(afterBlend ? 1 : 0)}\t{segment.Strength:0.###}\t{last?.Item2 ?? 0d:0.000}\t{last?.Item3 ?? double.NaN:0.00}\t{last?.Item4 ?? double.NaN:0.00}\t{theta:0.000}\t{azimuth:0.0}\t{elevation:0.0}\t{camGap:0.000}\t{last?.Item5 ?? 0d:0.0000}"));

                    // Only frames after the blend, at full segment and effective strength, with
                    // GazeLast's angle within 60° and a finite measurement count toward the worst
                    // cases.
                    if (afterBlend && segment.Strength >= 0.999 && last is { } settled
                        && settled.Item2 >= 0.999 && settled.Item3 <= settledTurnDeg && double.IsFinite(theta))
                    {
                        // Worst cases are kept per actor and target kind; the tab in the key
                        // becomes '・' when logged.
                        var key = id + "\t" + segment.Target.Kind;
                        if (!worst.TryGetValue(key, out var prev) || theta > prev.Theta)
                            worst[key] = (theta, t, segment.Target.ToString());
                    }
                }

                // Yields roughly once per simulated second so other queued work can run during a
                // long scene.
                if (frame % 30 == 0) await Task.Yield();
            }
        }
        finally
        {
            ResumeFrameLoop();
        }

        var shotDir = FreshShotDirectory("atoi_demo_gaze");
        await File.WriteAllLinesAsync(Path.Combine(shotDir, "gaze.tsv"), rows);

        foreach (var (key, value) in worst.OrderBy(x => x.Key, StringComparer.Ordinal))
            Log(string.Create(inv,
                $"[Gaze] 入りの後・強さ 1・θ ≤ {settledTurnDeg:0}° のずれの最大 {key.Replace('\t', '・')}：{value.Theta:0.00}°（{value.At:0.000} 秒、{value.Target}）"));

        if (gazeMs.Count > 0)
            Log(string.Create(inv,
                $"[Gaze] 補正の時間 平均 {gazeMs.Average():0.0000}ms・最大 {gazeMs.Max():0.0000}ms（{gazeMs.Count} 回）"));

        if (stills.Count > 0)
        {
            var options = new VideoExportOptions
            {
                Width = 960,
                Height = 540,
                Fps = 30,
                Watermark = false,
                WithAudio = false,
            };
            var size = Environment.GetEnvironmentVariable("ATOI_GAZE_STILL_SIZE");
            // A value such as "1280x720" sets the size; anything that does not split into exactly
            // two parts keeps 960×540, and non-numeric parts throw.
            if (size != null && size.Split('x') is [var width, var height])
            {
                options.Width = int.Parse(width, inv);
                options.Height = int.Parse(height, inv);
            }

            PauseFrameLoop();
            try
            {
                foreach (var at in stills)
                {
                    // Each still uses a fresh frame source with no lipsync lead; a still at 1.5
                    // seconds is saved as still_001.500.png.
                    var outcome = await VideoExporter.CaptureStillAsync(options,
                        new ExportFrameSource(this) { LipsyncLeadSeconds = 0d }, at,
                        Path.Combine(shotDir, string.Create(inv, $"still_{at:000.000}.png")), Log);
                    if (!outcome.Ok) Log($"[Gaze] 静止画 {at} 秒：{outcome.Message}");
                }
            }
            finally
            {
                ResumeFrameLoop();
            }
        }

        Log($"[Gaze] {frameCount} コマ。{shotDir}/gaze.tsv に保存");
        Log("[Gaze] ===== 視線の検査 終了 =====");
    }

    /// <summary>
    /// 顔の枠：目尻から目尻へ X、額へ向かう上を Y（X に直交させる）、その二つの外積を Z、原点は両目尻の中ほど。
    /// </summary>
    private static (Vector3 X, Vector3 Y, Vector3 Z, Vector3 EyeMid) FaceFrame(FaceCardsRig rig)
    {
        // The rig was built on landmarks 33 (right eye corner), 263 (left eye corner) and 10
        // (forehead).
        var right = rig.Positions[rig.SlotOf[33]];
        var left = rig.Positions[rig.SlotOf[263]];
        var brow = rig.Positions[rig.SlotOf[10]];
        var mid = (right + left) / 2f;
        var x = Vector3.Normalize(left - right);
        var up = brow - mid;
        var y = Vector3.Normalize(up - Vector3.Dot(up, x) * x);
        return (x, y, Vector3.Cross(x, y), mid);
    }
}
