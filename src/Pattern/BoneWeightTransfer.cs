/*
 * Transfer finds the closest body triangle for each garment vertex through a MeshSurfaceGrid.
 * Accumulate mixes the bone weights of that triangle's three corners by their barycentric share,
 * and the four heaviest bones are kept and rescaled to sum to 1. The results are flat arrays with
 * four slots per vertex, and At reads one vertex back while skipping empty slots.
 */
namespace NorroRia.Pattern;

/// <summary>
/// 素体の骨ウェイトを服の頂点へ写す。
///
/// 服の各頂点に一番近い素体の三角形を探し、その 3 頂点のウェイトを重心座標で混ぜ、
/// 重い順に 4 本まで残して足して 1 になるよう正規化する。
/// </summary>
public static class BoneWeightTransfer
{
    /// <summary>1 頂点に最大 4 本の骨</summary>
    public const int BonesPerVertex = 4;

    public sealed record Options(
        // 遠いとみなす距離（cm）
        double FarDistanceCm = 3.0);

    /// <summary>
    /// All arrays are indexed by garment vertex, and BoneIndices and BoneWeights use a stride of
    /// BonesPerVertex.
    /// </summary>
    public sealed record Result(
        /// <summary>服の頂点ごとに 4 本まで（足りなければ重みが 0 の枠で埋める）</summary>
        int[] BoneIndices,
        /// <summary>正規化済みの 4 つ、足して 1（重みが 0 の枠は 0）</summary>
        float[] BoneWeights,
        /// <summary>一番近い皮膚の三角形までの距離</summary>
        double[] DistanceCm,
        /// <summary>使った素体の三角形（見つからなかった頂点は -1 で、重みはすべて 0）</summary>
        int[] SourceTriangle,
        /// <summary>
        /// 服の頂点ごとに、4 本に入りきらず捨てた重みの割合（0〜1）。
        /// 残した 4 本は足して 1 になるよう正規化し直す。0 ならぴったり収まった。
        /// </summary>
        float[] TruncatedMass)
    {
        public int VertexCount => DistanceCm.Length;

        /// <summary>骨が乗っていて 0 より大きい枠</summary>
        public IEnumerable<(int Bone, float Weight)> At(int v)
        {
            // Slots with zero weight are skipped, so unused slots that still hold bone 0 are never
            // reported.
            for (int k = 0; k < BonesPerVertex; k++)
            {
                var w = BoneWeights[v * BonesPerVertex + k];
                if (w > 0) yield return (BoneIndices[v * BonesPerVertex + k], w);
            }
        }
    }

    /// <summary>
    /// 服の各頂点に、一番近い素体の三角形の骨ウェイトを写す。
    /// （重心座標で補間）
    /// </summary>
    public static Result Transfer(
        BodySeedSkin.Result body, IReadOnlyList<Vec3> garment, Options? options = null)
    {
        options ??= new Options();
        int count = garment.Count;
        var bones = new int[count * BonesPerVertex];
        var weights = new float[count * BonesPerVertex];
        var distance = new double[count];
        var source = new int[count];
        var mass = new float[count];

        var grid = new MeshSurfaceGrid(body.Vertices, body.Indices);
        // Reused for every vertex and cleared each time, so no new dictionary is built per vertex.
        var byBone = new Dictionary<int, float>(16);

        for (int v = 0; v < count; v++)
        {
            var p = garment[v];
            grid.ClosestPoint(p, out int tri, out var b, out double d);
            distance[v] = d;
            source[v] = tri;
            // A vertex with no triangle keeps zero bones and weights and zero truncated mass.
            if (tri < 0) continue;

            byBone.Clear();
            int a = (int)body.Indices[tri * 3];
            int c2 = (int)body.Indices[tri * 3 + 1];
            int c3 = (int)body.Indices[tri * 3 + 2];
            // When the same bone sits on several corners, its weights merge into one entry, so up
            // to 12 corner weights collapse into fewer bones.
            Accumulate(body, a, b.X, byBone);
            Accumulate(body, c2, b.Y, byBone);
            Accumulate(body, c3, b.Z, byBone);

            // 重い順に 4 本まで残し、捨てた重みの割合を記録する
            float total = 0f;
            foreach (var w in byBone.Values) total += w;
            var top = byBone.OrderByDescending(kv => kv.Value).Take(BonesPerVertex).ToArray();
            float kept = 0f;
            foreach (var kv in top) kept += kv.Value;
            // For example, mixed weights 0.5, 0.3, 0.1, 0.06 and 0.04 total 1.0, and keeping four
            // leaves 0.96, so 0.04 is recorded as truncated.
            mass[v] = total > 1e-6f ? (total - kept) / total : 0f;
            // 残した分で足して 1 になるよう正規化する
            for (int k = 0; k < top.Length; k++)
            {
                bones[v * BonesPerVertex + k] = top[k].Key;
                // Continuing the example, 0.5 becomes 0.5/0.96, about 0.52. top can hold fewer
                // than four bones, and the later slots then stay at zero.
                weights[v * BonesPerVertex + k] = kept > 1e-6f ? top[k].Value / kept : 0f;
            }
        }

        return new Result(bones, weights, distance, source, mass);
    }

    static void Accumulate(BodySeedSkin.Result body, int vertex, double share,
        Dictionary<int, float> into)
    {
        // Zero or negative shares add nothing, so a point on a triangle's edge or corner draws
        // only from the corners it touches.
        if (share <= 0) return;
        for (int k = 0; k < BonesPerVertex; k++)
        {
            var w = body.BoneWeights[vertex * BonesPerVertex + k];
            if (w <= 0) continue;
            int bone = body.BoneIndices[vertex * BonesPerVertex + k];
            into.TryGetValue(bone, out float cur);
            // Each body weight is scaled by the corner's share and summed per bone.
            into[bone] = cur + (float)(w * share);
        }
    }
}
