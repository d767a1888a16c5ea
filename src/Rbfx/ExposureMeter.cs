/*
 * Measures how much of a garment the body shows through, as seen from one camera. Measure projects
 * both meshes with the same camera transform and rasterizes each into its own nearest-depth
 * buffer, with Rasterize as the shared triangle scan-converter. It then compares the two buffers
 * pixel by pixel. A garment pixel counts as exposed when the body surface there is nearer the
 * camera than the garment by less than the threshold. The result keeps a per-pixel mask plus the
 * counts behind the exposed ratio.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace NorroRia.Rbfx;

/// <summary>
/// 「着衣体型は服に反映できているか」を体積や全長ではなく、見た目で測る。
///
/// カメラから服を見たとき、その画素で身体の表面が服より手前に映り、しかもその差が小さければ、
/// そこは身体が服を突き抜けて露出している。深さで測ると、同じ次元の着衣体型そのものが出す所見になる。
///
/// ラスタライザはエンジンに要らない。投影式から同じ変換を組めば、この寸法では素直な走査線で足りる。
/// </summary>
public static class ExposureMeter
{
    public sealed record Result(int Width, int Height, int ExposedPixels, int GarmentPixels, bool[] Exposed)
    {
        /// <summary>
        /// A view with no garment pixels yields 0 rather than a division by zero.
        /// </summary>
        public double ExposedRatio => GarmentPixels <= 0 ? 0 : (double)ExposedPixels / GarmentPixels;
    }

    /// <param name="body">身体メッシュ頂点（ワールド）</param>
    /// <param name="bodyIndices">身体メッシュの三角形インデックス（三つ組みの列）</param>
    /// <param name="garment">服メッシュ頂点（ワールド）</param>
    /// <param name="garmentTriangles">服メッシュの三角形インデックス（三つ組みの列）</param>
    /// <param name="cameraPosition">カメラのワールド位置</param>
    /// <param name="cameraRotation">カメラの向き（カメラ→ワールドの回転。逆回転でビュー空間に移す）</param>
    /// <param name="fovYDeg">縦の視野角（度）</param>
    /// <param name="aspect">横/縦</param>
    /// <param name="width">深さバッファの横画素</param>
    /// <param name="height">深さバッファの縦画素</param>
    /// <param name="thresholdCm">身体が服より手前にあり、その差がこの距離未満なら露出とみなす</param>
    public static Result Measure(
        IReadOnlyList<Vector3> body, IReadOnlyList<uint> bodyIndices,
        IReadOnlyList<Vector3> garment, IReadOnlyList<int[]> garmentTriangles,
        Vector3 cameraPosition, Quaternion cameraRotation, float fovYDeg, float aspect,
        int width, int height, float thresholdCm = 2f)
    {
        var inverse = Quaternion.Inverse(cameraRotation);
        // Halving the vertical field of view converts it to the half-angle in radians (degrees ×
        // π/360), whose tangent spans the frame from centre to edge.
        var tanY = MathF.Tan(fovYDeg * MathF.PI / 360f);
        var tanX = tanY * aspect;
        Vector3 Project(Vector3 p)
        {
            var v = Vector3.Transform(p - cameraPosition, inverse);
            // Points on or behind the near distance get NaN screen coordinates, and Rasterize then
            // drops every triangle that touches them.
            if (v.Z <= 1e-3f) return new Vector3(float.NaN, float.NaN, v.Z);
            // Maps view X to pixels, with centre at width/2. For example, v = (1, 0, 2) with tanX
            // = 0.5 gives (1/1 + 1) × 0.5 × width = width, the right edge.
            var x = (v.X / (v.Z * tanX) + 1f) * 0.5f * width;
            // Y is flipped, so view-space up becomes a smaller row index and row 0 is the top.
            var y = (1f - v.Y / (v.Z * tanY)) * 0.5f * height;
            return new Vector3(x, y, v.Z);
        }
        (int, int, int) FromFlat(IReadOnlyList<uint> indices, int i) =>
            ((int)indices[i * 3], (int)indices[i * 3 + 1], (int)indices[i * 3 + 2]);
        // The body indices are a flat list read three at a time, while the garment triangles are
        // already grouped as triples.
        var bodyZ = Rasterize(Project, body, bodyIndices.Count / 3, i => FromFlat(bodyIndices, i), width, height);
        var garmentZ = Rasterize(Project, garment, garmentTriangles.Count, i => (garmentTriangles[i][0], garmentTriangles[i][1], garmentTriangles[i][2]), width, height);
        var exposed = new bool[width * height];
        var exposedCount = 0;
        var garmentCount = 0;
        for (var p = 0; p < exposed.Length; p++)
        {
            var bodyDepth = bodyZ[p];
            var garmentDepth = garmentZ[p];
            // Every garment pixel counts toward the denominator, including those with no body
            // behind them.
            if (float.IsFinite(garmentDepth)) garmentCount++;
            // 服の画素にも身体の画素にも映っている
            if (!float.IsFinite(bodyDepth) || !float.IsFinite(garmentDepth)) continue;
            // 身体が服より手前にあり、しかもその差が閾値未満
            if (bodyDepth >= garmentDepth) continue;
            // Depths are view-space distances, so the threshold is in the same units as the vertex
            // positions.
            if (garmentDepth - bodyDepth >= thresholdCm) continue;
            exposed[p] = true;
            exposedCount++;
        }
        return new Result(width, height, exposedCount, garmentCount, exposed);
    }

    /// <summary>距離が近い方を残すだけの三角形ラスタライズ。深さはワールド単位の距離のままにする（1/w で補間）。</summary>
    static float[] Rasterize(
        Func<Vector3, Vector3> project, IReadOnlyList<Vector3> vertices, int triangleCount,
        Func<int, (int a, int b, int c)> triangle, int width, int height)
    {
        var depth = new float[width * height];
        Array.Fill(depth, float.PositiveInfinity);
        // Each vertex is projected once and shared by every triangle that uses it.
        var projected = new Vector3[vertices.Count];
        for (var i = 0; i < vertices.Count; i++) projected[i] = project(vertices[i]);
        for (var t = 0; t < triangleCount; t++)
        {
            var (ia, ib, ic) = triangle(t);
            // The unsigned cast also rejects negative indices, so malformed triangles are skipped
            // instead of throwing.
            if ((uint)ia >= projected.Length || (uint)ib >= projected.Length || (uint)ic >= projected.Length) continue;
            var pa = projected[ia];
            var pb = projected[ib];
            var pc = projected[ic];
            if (!float.IsFinite(pa.X) || !float.IsFinite(pb.X) || !float.IsFinite(pc.X)) continue;
            // This is twice the signed screen-space area. Dividing the edge functions by it
            // normalizes the weights for either winding, so no back-face culling happens.
            var area = (pb.X - pa.X) * (pc.Y - pa.Y) - (pb.Y - pa.Y) * (pc.X - pa.X);
            if (MathF.Abs(area) < 1e-9f) continue;
            var minX = Math.Max(0, (int)MathF.Floor(MathF.Min(pa.X, MathF.Min(pb.X, pc.X))));
            var maxX = Math.Min(width - 1, (int)MathF.Ceiling(MathF.Max(pa.X, MathF.Max(pb.X, pc.X))));
            var minY = Math.Max(0, (int)MathF.Floor(MathF.Min(pa.Y, MathF.Min(pb.Y, pc.Y))));
            var maxY = Math.Min(height - 1, (int)MathF.Ceiling(MathF.Max(pa.Y, MathF.Max(pb.Y, pc.Y))));
            var ra = 1f / pa.Z;
            var rb = 1f / pb.Z;
            var rc = 1f / pc.Z;
            for (var y = minY; y <= maxY; y++)
            {
                var py = y + 0.5f;
                for (var x = minX; x <= maxX; x++)
                {
                    var px = x + 0.5f;
                    var w0 = ((pb.X - px) * (pc.Y - py) - (pb.Y - py) * (pc.X - px)) / area;
                    var w1 = ((pc.X - px) * (pa.Y - py) - (pc.Y - py) * (pa.X - px)) / area;
                    var w2 = 1f - w0 - w1;
                    // A pixel centre is inside the triangle only when all three barycentric
                    // weights are non-negative, so shared edges may be written by both triangles.
                    if (w0 < 0 || w1 < 0 || w2 < 0) continue;
                    // Inverse depth interpolates linearly in screen space. For example, vertices
                    // at z = 2 and z = 4 meet at 1/(0.5/2 + 0.5/4) ≈ 2.67, not 3.
                    var z = 1f / (w0 * ra + w1 * rb + w2 * rc);
                    var index = y * width + x;
                    if (z < depth[index]) depth[index] = z;
                }
            }
        }
        return depth;
    }
}
