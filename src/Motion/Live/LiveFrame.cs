/*
 * Holds one live tracking sample (pose landmarks, hands, face blends, face matrix, gravity) and
 * converts it to a VfVideo frame for saving.
 */
using System.Collections.Generic;

namespace NorroRia.Motion.Live;

/// <summary>ライブ 1 コマ。Holistic の“方向”なので 1€ 平滑して使う（LiveSolver 側で正規化・リグ適用）。TS LiveFrame と同値。</summary>
public sealed class LiveFrame
{
    public double T;
    public double[][]? Image;                 // 正規化 (x,y 0..1 / z)
    public double[]? Vis;
    public double[][]? World;                 // メートル、原点=両腰中点
    public Dictionary<string, double>? Blend; // ARKit 名 → 0..1（Web 記録の face.blend）
    public double[]? FaceMatrix;              // 列優先 16
    public double[]? Gravity;                 // Web 端末の重力（方向のみ）

    /// <summary>(image, world)。手は後から <see cref="Hands"/> に入れる。</summary>
    public Dictionary<string, (double[][] Image, double[][] World)> Hands { get; } = new();

    /// <summary>
    /// All three pose arrays must be present; a frame with image but no world has no pose.
    /// </summary>
    public bool HasPose => Image != null && Vis != null && World != null;

    /// <summary>NorroRia.Motion.VideoFit.VfVideo の Frame への変換（録画保存用）。手は L, R の順に入れる。</summary>
    public NorroRia.Motion.VideoFit.VfVideo.Frame ToVf()
    {
        // Arrays are assigned by reference, so the saved frame shares them with this one.
        var f = new NorroRia.Motion.VideoFit.VfVideo.Frame { T = T, Image = Image, Vis = Vis, World = World };
        // Only "L" and "R" hands are exported, always L first; other keys are dropped.
        foreach (var s in new[] { "L", "R" })
        {
            if (Hands.TryGetValue(s, out var h)) { f.Hands.Add((s, h.Image)); f.Hands3d.Add((s, h.World)); }
        }
        return f;
    }
}
