/*
 * The per-frame pieces of the scene loop that the second half holds: the gaze targets of a frame
 * and the crowd's poses. BeginGazeFrame takes every actor's eye position and the camera's
 * position once, before anyone is posed, so each actor that looks at another sees the same frame;
 * the scenes' GazeResolve reads them, and EndGazeFrame drops them so nothing carries into the next
 * frame. UpdateCrowd poses every extra actor at the frame's time the way the main actor is posed.
 */
using NorroRia.Motion;
using NorroRia.Rbfx;
using RbfxMauiHost.Native;

namespace NorroRia.Pages;

public partial class DemoPage
{
    // ---- 視線の標的（人物・カメラ）----
    private readonly Dictionary<string, D3> _gazeEyes = new(StringComparer.Ordinal);
    private D3? _gazeCamera;

    // このフレームの視線の標的を、誰が見ても同じ値になるよう先に取っておく
    private void BeginGazeFrame(ScenePlayer.Frame frame)
    {
        _gazeEyes.Clear();
        _gazeCamera = null;
        // Nobody looks anywhere: nothing to measure this frame.
        if (frame.Gaze == null && !_scene.HasGaze && !_crowd.Any(e => e.Scene.HasGaze)) return;
        if (_player != null && _scene.GazeEyeWorld() is { } main) _gazeEyes[_player.ActorId] = main;
        foreach (var e in _crowd)
            if (e.Scene.GazeEyeWorld() is { } eye) _gazeEyes[e.Id] = eye;
        if (RbfxBridge.NodeGetWorldPosition(MainCameraNodeHandle, out var cam) == RbfxApiResult.Ok) _gazeCamera = new D3(cam.X, cam.Y, cam.Z);
        _scene.GazeResolve ??= ResolveGazeTarget;
        foreach (var e in _crowd) e.Scene.GazeResolve ??= ResolveGazeTarget;
    }

    // 標的の位置：人物はその人の目、カメラはカメラの位置
    private D3? ResolveGazeTarget(ScenePlayer.GazeTarget t) => t.Kind switch
    {
        ScenePlayer.GazeActor => t.ActorId != null && _gazeEyes.TryGetValue(t.ActorId, out var eye) ? eye : null,
        ScenePlayer.GazeCamera => _gazeCamera,
        _ => null,
    };

    // フレームの終わり：取っておいた位置は次のフレームへ持ち越さない
    private void EndGazeFrame(ScenePlayer.Frame frame)
    {
        _gazeEyes.Clear();
        _gazeCamera = null;
    }

    // 2 人目からの人を、その人の台本の t 秒の姿にする（主役と同じ順）
    private void UpdateCrowd(ScenePlayer.Frame frame, double t, double lipsyncLeadSeconds)
    {
        foreach (var e in _crowd)
        {
            e.Animator.Apply(e.Player.Evaluate(t, lipsyncLeadSeconds));
            ApplyScenePlace(e.Scene, e.Player, t);
            e.Scene.ApplyBodyPoseNow();
            e.Scene.UpdateGarment(t);
        }
    }
}
