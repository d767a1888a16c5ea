/*
 * Writes live upper-body rotations and facial morphs over the current pose, scaled by LiveWeight.
 * Each incoming rotation becomes a bone local through the parent's and the bone's rest global
 * rotations. Below full weight it is slerped from the bone's pre-live rotation, which is recovered
 * from _liveWritten when the bone still holds what was written last.
 */
using System.Diagnostics;
using System.Numerics;
using NorroRia.Morph;
using NorroRia.Motion;
using RbfxMauiHost.Native;

namespace NorroRia.Rbfx;

public sealed partial class SceneAssembler
{
    public IReadOnlyDictionary<string, Quaternion>? LiveUpper { get; set; }

    public IReadOnlyDictionary<string, double>? LiveMorphs { get; set; }

    public int LiveBonesWritten { get; private set; }    

    public double LiveWriteMs { get; private set; }

    private static bool SameLiveQ(Quaternion a, Quaternion b) =>
        Math.Abs(a.X - b.X) < 1e-6f && Math.Abs(a.Y - b.Y) < 1e-6f && Math.Abs(a.Z - b.Z) < 1e-6f && Math.Abs(a.W - b.W) < 1e-6f;

    private void ApplyLiveUpper()
    {
        long t0 = Stopwatch.GetTimestamp();
        LiveBonesWritten = 0;
        var w = (float)Math.Clamp(LiveWeight, 0.0, 1.0);
        if (LiveUpper != null)
        {
            foreach (var (name, q) in LiveUpper)
            {
                if (!BoneNodes.TryGetValue(name, out var node) || !Rest.TryGetValue(name, out var r)) continue;
                var local = r.Parent != null && Rest.TryGetValue(r.Parent, out var p)
                    ? Quaternion.Normalize(Quaternion.Inverse(p.Global) * q * r.Global)
                    : Quaternion.Normalize(Quaternion.Inverse(Quaternion.Identity) * q * r.Global);                

                // At w 0.3 the result keeps 70% of the pose under the live one; recording the
                // (base, written) pair makes the next frame blend from the same base, not from its
                // own output.
                if (w < 1f)
                {
                    var live = r.Local;
                    if (RbfxBridge.NodeGetRotation(node, out var cur) == 0)
                    {
                        var read = new Quaternion(cur.X, cur.Y, cur.Z, cur.W);
                        live = _liveWritten.TryGetValue(node, out var p0) && SameLiveQ(read, p0.Set) ? p0.Base : read;
                    }
                    local = Quaternion.Normalize(Quaternion.Slerp(live, local, w));
                    _liveWritten[node] = (live, local);
                }
                else if (_liveWritten.Count > 0 && RbfxBridge.NodeGetRotation(node, out var now) == 0)
                {
                    var read = new Quaternion(now.X, now.Y, now.Z, now.W);
                    _liveWritten[node] = (_liveWritten.TryGetValue(node, out var p0) && SameLiveQ(read, p0.Set) ? p0.Base : read, local);
                }
                else if (RbfxBridge.NodeGetRotation(node, out var now2) == 0)
                {
                    _liveWritten[node] = (new Quaternion(now2.X, now2.Y, now2.Z, now2.W), local);
                }
                RbfxBridge.NodeSetRotation(node, new RbfxQuaternion { X = local.X, Y = local.Y, Z = local.Z, W = local.W });
                LiveBonesWritten++;
            }
        }
        else _liveWritten.Clear();

        if (LiveMorphs is { } exprs && HasBody)
        {
            // Morph weights are scaled by the same clamped weight: 0.8 at LiveWeight 0.5 sets 0.4.
            foreach (var (name, weight) in exprs)
                FaceMorphWeights.Set(BodyModel, MorphNames, name, (float)(weight * w));
        }

        LiveWriteMs = Stopwatch.GetElapsedTime(t0).TotalMilliseconds;
    }
}
