/*
 * Undoes gaze writes and turns gaze targets into positions. Releasing restores each recorded
 * node's pre-gaze Base only where the node still holds exactly what gaze wrote, then forgets every
 * record.
 */
using System.Numerics;
using System.Buffers.Binary;
using NorroRia.Motion;
using NorroRia.Morph;
using RbfxMauiHost.Native;

namespace NorroRia.Rbfx;

public sealed partial class SceneAssembler
{
    /// <summary>解放： 手を放してから見た向きが取り直して書いたものと違うなら触らない（そのときはもう誰かが書いている）。</summary>
    private void ReleaseGaze()
    {
        foreach (var (node, p) in _gazeWritten)
        {
            // A node whose rotation can't be read is skipped, yet the Clear below still drops its
            // record.
            if (RbfxBridge.NodeGetRotation(node, out var now) != 0) continue;
            if (SameQ4(Q4.From(now), p.Set)) RbfxBridge.NodeSetRotation(node, p.Base.ToRbfx());
        }
        _gazeWritten.Clear();
    }

    /// <summary>目標の位置（cm）。none は無し、point は m から cm に直し、ほかは GazeResolve に任せる。</summary>
    private D3? ResolveGazeTarget(NorroRia.Motion.ScenePlayer.GazeTarget t) => t.Kind switch
    {
        "none" => null,
        "point" => new D3(t.X * 100.0, t.Y * 100.0, t.Z * 100.0),
        _ => GazeResolve?.Invoke(t)
    };

}
