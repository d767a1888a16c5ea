/*
 * Sets a 3D model's facial morph weights by name through the engine bridge. Names reads the morph
 * names once, in index order. Set then uses that list to find the target morph and every later
 * morph with the same name. It also rewrites each compound "A*B" morph as the product of its two
 * base weights. The list must come from Names for the same model, so that list positions match
 * morph indices.
 */
using System.Collections.Generic;
using RbfxMauiHost.Native;

namespace NorroRia.Rbfx;

/// <summary>
/// 顔モーフの名前をモデルから引き、重みを書く。
///
/// 複合名のモーフ（「基底A*基底B」）は基底の積として扱い、片方の基底に書いたときに
/// もう片方の基底の現在の重みを掛けて複合モーフにも書く。
/// </summary>
public static class FaceMorphWeights
{
    public static List<string> Names(ulong animatedModelHandle)
    {
        var names = new List<string>();
        // When the count can't be read, an empty list is returned, and every later Set then fails
        // its lookup.
        if (RbfxBridge.AnimatedModelGetMorphCount(animatedModelHandle, out var count) != RbfxApiResult.Ok) return names;
        for (var index = 0u; index < count; index++)
        {
            // An unreadable name becomes an empty string instead of being skipped, which keeps
            // list positions aligned with morph indices.
            names.Add(RbfxBridge.AnimatedModelGetMorphNameByIndex(animatedModelHandle, index, out var name) == RbfxApiResult.Ok ? name ?? "" : "");
        }
        return names;
    }

    /// <summary>
    /// 同じ名前のモーフが 2 つあるモデルでは両方に書く。1 つ目だけに書くと、片方が表示され
    /// 別な方が描画されて、値が食い違ったまま残るためである。複合名
    /// （<c>softSmileHalf*softSmileRightHalf</c>）は基底の積で <c>w_A*w_B</c> に
    /// なるべきものなので、同じモデル内の基底の現在の重みから組み立てる。
    /// </summary>
    public static bool Set(ulong animatedModelHandle, IReadOnlyList<string> names, string name, float weight)
    {
        var index = names.IndexOf(name);
        // Only the first match decides the return value. Writes to duplicates and compounds ignore
        // their results.
        if (index < 0 || RbfxBridge.AnimatedModelSetMorphWeight(animatedModelHandle, (uint)index, weight) != RbfxApiResult.Ok)
        {
            return false;
        }

        for (var duplicate = index + 1; duplicate < names.Count; duplicate++)
        {
            if (names[duplicate] == name) RbfxBridge.AnimatedModelSetMorphWeight(animatedModelHandle, (uint)duplicate, weight);
        }

        for (var compound = 0; compound < names.Count; compound++)
        {
            var text = names[compound];
            var split = text.IndexOf('*');
            if (split < 0) continue;
            // Only the first '*' splits the name, so "A*B*C" pairs A with "B*C".
            var left = text[..split];
            var right = text[(split + 1)..];
            if (left != name && right != name) continue;
            var otherIndex = names.IndexOf(left == name ? right : left);
            if (otherIndex < 0) continue;
            // The other base's current weight is read back, so setting A = 0.5 while B is 0.8
            // writes 0.4 to "A*B".
            if (RbfxBridge.AnimatedModelGetMorphWeight(animatedModelHandle, (uint)otherIndex, out var other) != RbfxApiResult.Ok) continue;
            RbfxBridge.AnimatedModelSetMorphWeight(animatedModelHandle, (uint)compound, weight * other);
        }

        return true;
    }

    /// <summary>
    /// The name list is an IReadOnlyList, which has no IndexOf of its own, so this helper returns
    /// the first exact match or -1.
    /// </summary>
    static int IndexOf(this IReadOnlyList<string> names, string name)
    {
        for (var index = 0; index < names.Count; index++)
        {
            if (names[index] == name) return index;
        }
        return -1;
    }
}
