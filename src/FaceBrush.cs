/*
 * Paints or erases a soft round brush into a one-byte-per-texel UV mask, measuring the brush in
 * mesh space rather than in UV. Each triangle is first culled with a sphere around its centroid.
 * Its UV bounding box is then scanned, and each texel centre is mapped through barycentric weights
 * back to a surface point. That point is weighted by the falloff. Painting raises texels to the
 * brush value, while erasing subtracts it.
 */
using System.Collections.Generic;
using System.Numerics;

namespace NorroRia;

/// <summary>UV面のブラシを塗る。</summary>
public static class FaceBrush
{
    /// <summary>
    /// PaintedTexels counts texels raised from zero when painting, or nonzero texels reduced when
    /// erasing; Triangles counts triangles with any in-brush texel.
    /// </summary>
    public readonly record struct Stroke(int PaintedTexels, int Triangles, Vector2 CenterUv, float AreaSquareCm);

    /// <summary>
    /// 3D上の領域にブラシをおき、UVマスクへ塗る。戻り値は塗られた量の集計。
    /// </summary>
    public static Stroke Paint(byte[] mask, int width, int height,
        IReadOnlyList<Vector3> positions, IReadOnlyList<Vector2> uvs, IReadOnlyList<int> indices,
        Vector3 center, float radiusCm, float hardness = 0.5f, float strength = 1f, bool erase = false)
    {
        // The mask is row-major, indexed y*width+x.
        if (mask.Length != width * height)
            throw new System.ArgumentException($"マスクの大きさが合わない（{mask.Length} ≠ {width}×{height}）。");
        // A zero radius or strength returns an all-zero stroke and leaves the mask untouched.
        if (radiusCm <= 0f || strength <= 0f) return default;

        int painted = 0, triangleCount = 0;
        double sum = 0, area = 0;
        var centroid = Vector2.Zero;

        // Indices are read in triples, and one or two leftover indices are ignored.
        for (int i = 0; i + 2 < indices.Count; i += 3)
        {
            int ia = indices[i], ib = indices[i + 1], ic = indices[i + 2];
            if (ia >= positions.Count || ib >= positions.Count || ic >= positions.Count) continue;
            var a = positions[ia]; var b = positions[ib]; var cpos = positions[ic];
            // 三角形全体がブラシの外にあれば、画素を走査する前に捨てる
            var gravity = (a + b + cpos) / 3f;
            // reach bounds the triangle from its centroid. If the centroid is more than
            // radiusCm+reach away, no point can fall inside the brush: with reach 1, radius 2 and
            // distance 3.5, the triangle is skipped.
            float reach = System.MathF.Max(System.MathF.Max(Vector3.Distance(gravity, a), Vector3.Distance(gravity, b)), Vector3.Distance(gravity, cpos));
            if (Vector3.Distance(gravity, center) > radiusCm + reach) continue;

            var ua = uvs[ia]; var ub = uvs[ib]; var uc = uvs[ic];
            float minLeft = System.MathF.Min(ua.X, System.MathF.Min(ub.X, uc.X));
            float maxRight = System.MathF.Max(ua.X, System.MathF.Max(ub.X, uc.X));
            float minTop = System.MathF.Min(ua.Y, System.MathF.Min(ub.Y, uc.Y));
            float maxBottom = System.MathF.Max(ua.Y, System.MathF.Max(ub.Y, uc.Y));
            // The box is padded by one texel and clamped to the mask. For example, 0.25 at width
            // 512 gives 127.
            int left = System.Math.Max(0, (int)System.MathF.Floor(minLeft * width) - 1);
            int right = System.Math.Min(width - 1, (int)System.MathF.Ceiling(maxRight * width) + 1);
            int top = System.Math.Max(0, (int)System.MathF.Floor(minTop * height) - 1);
            int bottom = System.Math.Min(height - 1, (int)System.MathF.Ceiling(maxBottom * height) + 1);
            if (right < left || bottom < top) continue;
            // This is twice the signed UV area; near-zero triangles are skipped before dividing by
            // it.
            float area2 = (ub.X - ua.X) * (uc.Y - ua.Y) - (uc.X - ua.X) * (ub.Y - ua.Y);
            if (System.MathF.Abs(area2) < 1e-12f) continue;

            bool touched = false;
            int trianglePixels = 0, trianglePainted = 0;
            float inverseArea2 = 1f / area2;
            for (int y = top; y <= bottom; y++)
                for (int x = left; x <= right; x++)
                {
                    float u = (x + 0.5f) / width;
                    float v = (y + 0.5f) / height;
                    // Dividing by the signed area makes the weights correct for either winding.
                    float beta = ((u - ua.X) * (uc.Y - ua.Y) - (uc.X - ua.X) * (v - ua.Y)) * inverseArea2;
                    float gamma = ((ub.X - ua.X) * (v - ua.Y) - (u - ua.X) * (ub.Y - ua.Y)) * inverseArea2;
                    float alpha = 1f - beta - gamma;
                    // The small tolerance lets texels on a shared edge pass for both neighbouring
                    // triangles.
                    if (alpha < -0.002f || beta < -0.002f || gamma < -0.002f) continue;
                    trianglePixels++;
                    var surface = a * alpha + b * beta + cpos * gamma;
                    float distance = Vector3.Distance(surface, center);
                    if (distance > radiusCm) continue;
                    float amount = Falloff(distance / radiusCm, hardness) * strength;
                    if (amount <= 0f) continue;
                    int pixel = y * width + x;
                    // An amount of 0.5 rounds to 128.
                    byte applied = (byte)System.Math.Clamp(System.MathF.Round(amount * 255f), 0f, 255f);
                    if (applied == 0) continue;
                    if (erase)
                    {
                        if (mask[pixel] == 0) continue;
                        painted++;
                        // Erasing floors at zero, so 100 minus 128 gives 0.
                        mask[pixel] = (byte)System.Math.Max(0, mask[pixel] - applied);
                    }
                    else
                    {
                        if (mask[pixel] == 0) painted++;
                        // Painting keeps the maximum, so repeated dabs never exceed the brush
                        // value.
                        if (applied > mask[pixel]) mask[pixel] = applied;
                    }
                    trianglePainted++;
                    sum += amount;
                    centroid += new Vector2(u, v) * amount;
                    touched = true;
                }
            if (!touched) continue;
            triangleCount++;
            // The triangle's surface area is scaled by its share of in-brush texels, so 2 with 10
            // of 40 gives 0.5.
            float triangleArea = Vector3.Cross(b - a, cpos - a).Length() / 2f;
            if (trianglePixels > 0) area += triangleArea * ((double)trianglePainted / trianglePixels);
        }
        // The centre is weighted by amount and is zero when nothing was applied.
        return new Stroke(painted, triangleCount, sum > 0 ? centroid / (float)sum : Vector2.Zero, (float)area);
    }

    /// <summary>
    /// Returns 1 up to the hardness fraction, then a smoothstep down to 0 at the rim. Hardness is
    /// capped at 0.99 to avoid dividing by zero. With hardness 0.5 and a distance of 0.75, t is 0.5
    /// and the result is 0.5.
    /// </summary>
    private static float Falloff(float normalizedDistance, float hardness)
    {
        float soft = System.Math.Clamp(hardness, 0f, 0.99f);
        if (normalizedDistance <= soft) return 1f;
        if (normalizedDistance >= 1f) return 0f;
        float t = (normalizedDistance - soft) / (1f - soft);
        return 1f - t * t * (3f - 2f * t);
    }
}
