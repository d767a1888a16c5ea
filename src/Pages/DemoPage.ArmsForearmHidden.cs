/*
 * ForearmHidden: for the arms check of ArmsRun, how many body triangles are hidden now, how many
 * of them lie on the forearms, and how many forearm triangles the cloth's own hidden table holds.
 */
using NorroRia.Pattern;

namespace NorroRia.Pages;

public partial class DemoPage
{
    /// <summary>(前腕で描かない三角形, 描かない三角形の数, 布の表で前腕の三角形)。体が無ければ 0。</summary>
    private (int fore, int holes, int foreShell) ForearmHidden()
    {
        if (_scene.BodySkin is not BodySeedSkin.Result skin) return (0, 0, 0);
        // A vertex is forearm when more than half its weight goes to "Lower_arm…" bones, as in
        // ExcludeForearmsAndHands; a triangle is forearm when all three corners are.
        var foreV = new bool[skin.VertexCount];
        for (int v = 0; v < skin.VertexCount; v++)
        {
            float arm = 0, total = 0;
            for (int s = 0; s < 4; s++)
            {
                float w = skin.BoneWeights[v * 4 + s];
                total += w;
                if (skin.Bones[skin.BoneIndices[v * 4 + s]].Name.StartsWith("Lower_arm", StringComparison.Ordinal))
                    arm += w;
            }
            foreV[v] = total > 0 && arm > 0.5f * total;
        }
        var idx = skin.Indices;
        int fore = 0, holes = 0, foreShell = 0;
        for (int t = 0; t * 3 + 2 < idx.Length; t++)
        {
            bool isFore = foreV[idx[t * 3]] && foreV[idx[t * 3 + 1]] && foreV[idx[t * 3 + 2]];
            bool hidden = _lastHiddenBody is { } hb && t < hb.Length && hb[t];
            if (hidden) holes++;
            if (hidden && isFore) fore++;
            if (isFore && _lastClothHidden is { } ch && t < ch.Length && ch[t]) foreShell++;
        }
        return (fore, holes, foreShell);
    }
}
