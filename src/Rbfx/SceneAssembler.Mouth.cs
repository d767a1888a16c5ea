/*
 * Manages the mouth interior, built as GPU parts that each have their own node, dynamic mesh and
 * material. It reports the teeth centre in world space, probes how many parts are drawn and
 * whether the body is drawn, and tears the parts down.
 */
using System.Numerics;
using NorroRia.Morph;
using NorroRia.Motion;
using RbfxMauiHost.Native;

namespace NorroRia.Rbfx;

public sealed partial class SceneAssembler
{
    /// <summary>口の中（歯）を付けるか。既定で付け、ATOI_TEETH=0 で付けない。</summary>
    public static bool TeethOn => Environment.GetEnvironmentVariable("ATOI_TEETH") != "0";

    public bool HasMouth => _mouth != null;

    public double MouthUpdateMs { get; private set; }

    public float MouthJawDropCm => _mouth?.Parts.JawDropCm ?? 0f;

    public MouthParts? MouthShown => _mouth?.Parts;

    /// <summary>歯の点の真ん中の世界の位置。歯の部品が無いと null。</summary>
    public Vector3? MouthCenterWorld()
    {
        // Only a part with teeth is taken, so count is at least 1 and the average below never
        // divides by zero.
        var part = _mouth?.Gpu.FirstOrDefault(x => x.TeethCount > 0);
        if (part == null || !RbfxSceneUtilities.IsHandleValid(part.Node)) return null;
        var sum = Vector3.Zero;
        int count = part.TeethCount;
        // Teeth points are read as x, y, z triples from TeethFirst and averaged in the part's
        // local space before moving to world.
        for (int i = part.TeethFirst; i < part.TeethFirst + count; i++)
            sum += new Vector3(part.Scratch[i * 3], part.Scratch[i * 3 + 1], part.Scratch[i * 3 + 2]);
        return AppLocalToWorld(part.Node, sum / count);
    }

    /// <summary>見えている口の部品の数と、体が見えているか、その読み取りの結果。</summary>
    public (int, bool, string) ProbeMouthOnly()
    {
        int shown = 0;
        var mouth = _mouth;
        if (mouth != null)
        {
            foreach (var part in mouth.Gpu)
            {
                // A part counts as shown only when its node is valid, its model is set, its view
                // mask is readable and nonzero, and its node is effectively enabled.
                if (RbfxSceneUtilities.IsHandleValid(part.Node) && part.Model != 0
                    && RbfxBridge.StaticModelGetViewMask(part.Model, out var mask) == 0 && mask != 0
                    && RbfxBridge.NodeGetEnabledEffective(part.Node, out var on) == 0 && on != 0)
                    shown++;
            }
        }
        if (!HasBody) return (shown, false, "体なし");
        var maskResult = RbfxBridge.AnimatedModelGetViewMask(BodyModel, out var bodyMask);
        var geometryResult = RbfxBridge.AnimatedModelGetGeometryCount(BodyModel, out var geometries);
        var enabledResult = RbfxBridge.NodeGetEnabledEffective(BodyNode, out var bodyOn);
        bool bodyDrawn = maskResult == 0 && bodyMask != 0 && geometryResult == 0 && geometries > 0 && enabledResult == 0 && bodyOn != 0;
        // Each field shows the value read, with the mask in hex, or the error code when that read
        // failed.
        return (shown, bodyDrawn, $"mask {(maskResult == 0 ? bodyMask.ToString("X") : maskResult.ToString())}・面 {(geometryResult == 0 ? geometries.ToString() : geometryResult.ToString())}・有効 {(enabledResult == 0 ? bodyOn.ToString() : enabledResult.ToString())}");
    }

    private void DestroyMouth()
    {
        var mouth = _mouth;
        if (mouth != null)
        {
            foreach (var part in mouth.Gpu)
            {
                if (RbfxSceneUtilities.IsHandleValid(part.Node)) RbfxBridge.DestroyNode(part.Node);
                if (part.Mesh != 0) RbfxBridge.DynamicMeshRelease(part.Mesh);
                if (RbfxSceneUtilities.IsHandleValid(part.Material)) RbfxBridge.MaterialDestroy(part.Material);
            }
        }
        // The failure flag and the face load are reset together with the parts.
        _mouth = null;
        _mouthFailed = false;
        _mouthFaceLoad = null;
    }
}
