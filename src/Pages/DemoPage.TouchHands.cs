/*
 * The hand side of TraceTouches: which body vertices belong to one hand and which triangles that
 * hand may touch (every triangle with no vertex on the same arm), and HandAnimationWindow, the
 * signed gap of a hand vertex from the body measured with the column grid's ray crossings.
 */
using System.Numerics;
using NorroRia.Pattern;

namespace NorroRia.Pages;

public partial class DemoPage
{
    /// <summary>
    /// side（"_L" / "_R"）の手の頂点と、その手が触れうる三角形（先頭の添字）を返す。
    /// 頂点はいちばん重い骨で分ける。
    /// </summary>
    private static (int[] hand, int[] tris) HandAndTargets(BodySeedSkin.Result skin, IReadOnlyList<string> names, int nv, uint[] idx, string side)
    {
        var hand = new List<int>();
        var arm = new bool[nv];
        for (int v = 0; v < nv; v++)
        {
            int top = 0;
            for (int s = 1; s < 4; s++)
                if (skin.BoneWeights[v * 4 + s] > skin.BoneWeights[v * 4 + top]) top = s;
            int b = skin.BoneIndices[v * 4 + top];
            string bone = b >= 0 && b < names.Count ? names[b] : "";
            if (!bone.EndsWith(side, StringComparison.Ordinal)) continue;
            bool isHand = bone.StartsWith("Hand", StringComparison.Ordinal) || bone.StartsWith("Wrist", StringComparison.Ordinal)
                || bone.StartsWith("Thumb", StringComparison.Ordinal) || bone.StartsWith("Index", StringComparison.Ordinal)
                || bone.StartsWith("Middle", StringComparison.Ordinal) || bone.StartsWith("Ring", StringComparison.Ordinal)
                || bone.StartsWith("Little", StringComparison.Ordinal) || bone.StartsWith("Pinky", StringComparison.Ordinal);
            if (isHand) hand.Add(v);
            // The hand and the arm that carries it are never a target of that hand.
            if (isHand || bone.Contains("arm", StringComparison.OrdinalIgnoreCase) || bone.StartsWith("Elbow", StringComparison.Ordinal)
                || bone.StartsWith("Shoulder", StringComparison.Ordinal))
                arm[v] = true;
        }
        var tris = new List<int>();
        for (int k = 0; k + 2 < idx.Length; k += 3)
            if (!arm[idx[k]] && !arm[idx[k + 1]] && !arm[idx[k + 2]])
                tris.Add(k);
        return (hand.ToArray(), tris.ToArray());
    }

    /// <summary>手の点と体との、符号付きの隙間（cm）。中なら負。</summary>
    private static class HandAnimationWindow
    {
        /// <summary>
        /// A point is inside when rays both ways along Z cross the surface (nonzero winding).
        /// The gap is found by stepping along the normal, outward from inside or inward from
        /// outside, in tenths of limit; it is clamped to ±limit.
        /// </summary>
        public static double SignedGap(ColumnGrid cols, Vector3 p, Vector3 normal, float limit)
        {
            bool inside = Inside(cols, p);
            float step = limit / 10f;
            for (int i = 1; i <= 10; i++)
            {
                var q = inside ? p + normal * (step * i) : p - normal * (step * i);
                if (Inside(cols, q) != inside)
                    return inside ? -step * i : step * i;
            }
            return inside ? -limit : limit;
        }

        private static bool Inside(ColumnGrid cols, Vector3 p) =>
            cols.Crossings(p.X, p.Y, p.Z, +1) != 0 && cols.Crossings(p.X, p.Y, p.Z, -1) != 0;

        /// <summary>頂点の法線：触れる三角の面の法線の和を正規化したもの。</summary>
        public static Vector3 Normal(Vector3[] v, uint[] idx, int vertex)
        {
            var n = Vector3.Zero;
            for (int k = 0; k + 2 < idx.Length; k += 3)
            {
                if (idx[k] != vertex && idx[k + 1] != vertex && idx[k + 2] != vertex) continue;
                n += Vector3.Cross(v[idx[k + 1]] - v[idx[k]], v[idx[k + 2]] - v[idx[k]]);
            }
            return n.LengthSquared() > 0 ? Vector3.Normalize(n) : Vector3.UnitZ;
        }
    }
}
