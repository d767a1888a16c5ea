/*
 * Scalar re-implementations of the Vector3 dot, length, distance, normalize, cross and
 * quaternion-transform operations, each working directly on the X, Y and Z fields. SelfCheck
 * compares every one with the System.Numerics result bit for bit over seeded random inputs. Each
 * operation counts its mismatches on its own, and the report gives one example for each operation
 * that had a mismatch. The methods keep no state, so they can be called in any order and from any
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace NorroRia.Utilities;

/// <summary>
/// <see cref="System.Numerics.Vector3"/> のスカラー実装。
/// Vector3 は演算が Vector&lt;float&gt; を経由し、要素持ちスカラーでは要素ごとの演算子より遅い。
/// <para>
/// Transform の算法・順序は BCnEncoder 2.2.1 の元実装と同一（四元数を展開しない形。
/// 展開すると ±0.0 の符号が変わるため）。<br />
/// 結果の突き合わせは <see cref="SelfCheck"/> 参照。<br />
/// 既知の差分：Length と Distance は MathF.Sqrt で、Vector3 側とは最終 1bit 程度の差が出うるが、
/// 実用上は変化しない。
/// </para>
/// </summary>
internal static class ScalarVector3
{
    public static float Dot(Vector3 a, Vector3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    public static float LengthSquared(Vector3 a) => a.X * a.X + a.Y * a.Y + a.Z * a.Z;

    public static float Length(Vector3 a) => MathF.Sqrt(a.X * a.X + a.Y * a.Y + a.Z * a.Z);

    public static float DistanceSquared(Vector3 a, Vector3 b)
    {
        float dx = a.X - b.X;
        float dy = a.Y - b.Y;
        float dz = a.Z - b.Z;
        return dx * dx + dy * dy + dz * dz;
    }

    public static float Distance(Vector3 a, Vector3 b)
    {
        float dx = a.X - b.X;
        float dy = a.Y - b.Y;
        float dz = a.Z - b.Z;
        return MathF.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    public static Vector3 Normalize(Vector3 a)
    {
        // A zero vector gives len 0, so every component becomes 0/0, which is NaN.
        float len = MathF.Sqrt(a.X * a.X + a.Y * a.Y + a.Z * a.Z);
        return new Vector3(a.X / len, a.Y / len, a.Z / len);
    }

    public static Vector3 Cross(Vector3 a, Vector3 b) => new(
        a.Y * b.Z - a.Z * b.Y,
        a.Z * b.X - a.X * b.Z,
        a.X * b.Y - a.Y * b.X);

    public static Vector3 Transform(Vector3 v, Quaternion q)
    {
        // The product is conjugate, then the point quaternion (v, 1), then q; the vector part of
        // the result is the rotated v.
        Quaternion conjugateQuaternion = Quaternion.Conjugate(q);

        // For a unit quaternion, a rotation matrix is defined as:
        // | 1-2(y2+z2)  2(xy - zw)    2(xz + yw)   |
        // | 2(xy + zw)  1-2(x2 + z2)  2(yz - xw)   |
        // | 2(xz - yw)  2(yz + xw)    1-2(x2+y2)   |
        // The conversion implemented here is equivalent of multiplying input quaternion
        // with conjugate of the unit quaternion.
        Quaternion temp = Quaternion.Concatenate(conjugateQuaternion,
            new Quaternion(v.X, v.Y, v.Z, 1.0f));
        // With W = 1 the extra term is q times its conjugate, which is purely scalar. So X, Y and
        // Z are unchanged by it, and for a non-unit q they come out scaled by the squared norm of
        // q.
        Quaternion result = Quaternion.Concatenate(temp, q);
        // W is dropped; only the vector part is returned.
        return new Vector3(result.X, result.Y, result.Z);
    }

    /// <summary>Vector3 の各演算が元と厳密に同じ結果か。ランダム値で突き合わせ、演算ごとの不一致数を返す。</summary>
    public static string SelfCheck(int samples = 200000, int seed = 20261019)
    {
        // Next(-3, 4) yields an exponent from -3 to 3, so magnitudes span several scales; for
        // example, 0.5 with exponent -3 gives 0.0005.
        static float RandomFloat(Random rnd)
            => (float)((rnd.NextDouble() * 2 - 1) * Math.Pow(10, rnd.Next(-3, 4)));   // -1e3〜1e3

        static Vector3 Rv(Random rnd) => new(RandomFloat(rnd), RandomFloat(rnd), RandomFloat(rnd));

        // Compares raw bits, so +0 and -0 count as different and identical NaN bit patterns count
        // as equal.
        static bool Same(float x, float y) => BitConverter.SingleToInt32Bits(x) == BitConverter.SingleToInt32Bits(y);

        static bool SameV(Vector3 p, Vector3 q) => Same(p.X, q.X) && Same(p.Y, q.Y) && Same(p.Z, q.Z);

        var rnd = new Random(seed);
        var bad = new Dictionary<string, int>();
        var ex = new Dictionary<string, string>();
        // TryAdd registers every operation with count 0, so operations with no mismatches still
        // appear in the report. Only the first failure's text is kept as the example.
        void Add(string name, bool ok, Func<string> what)
        {
            bad.TryAdd(name, 0);
            if (ok) return;
            bad[name]++;
            ex.TryAdd(name, what());
        }

        for (int i = 0; i < samples; i++)
        {
            // Random draws happen in a fixed order, so the same seed and sample count always
            // reproduce the same inputs.
            Vector3 a = Rv(rnd), b = Rv(rnd);

            Add("Dot", Same(Vector3.Dot(a, b), Dot(a, b)),
                () => $"{Vector3.Dot(a, b):R}≠{Dot(a, b):R}");
            Add("LengthSquared", Same(a.LengthSquared(), LengthSquared(a)),
                () => $"{a.LengthSquared():R}≠{LengthSquared(a):R}");
            Add("Length", Same(a.Length(), Length(a)), () => $"{a.Length():R}≠{Length(a):R}");
            Add("Distance", Same(Vector3.Distance(a, b), Distance(a, b)),
                () => $"{Vector3.Distance(a, b):R}≠{Distance(a, b):R}");
            Add("DistanceSquared", Same(Vector3.DistanceSquared(a, b), DistanceSquared(a, b)),
                () => $"{Vector3.DistanceSquared(a, b):R}≠{DistanceSquared(a, b):R}");
            Add("Normalize", SameV(Vector3.Normalize(a), Normalize(a)), () => $"{Vector3.Normalize(a)}≠{Normalize(a)}");
            Add("Cross", SameV(Vector3.Cross(a, b), Cross(a, b)), () => $"{Vector3.Cross(a, b)}≠{Cross(a, b)}");

            // Normalized, so this case checks pure rotations.
            Quaternion q = Quaternion.Normalize(new Quaternion(RandomFloat(rnd), RandomFloat(rnd),
                RandomFloat(rnd), RandomFloat(rnd)));
            Add("Transform（単位の四元数）", SameV(Vector3.Transform(a, q), Transform(a, q)),
                () => $"{Vector3.Transform(a, q)}≠{Transform(a, q)}");
            // Not normalized, so this case also checks the scaled results.
            Quaternion q2 = new(RandomFloat(rnd), RandomFloat(rnd), RandomFloat(rnd), RandomFloat(rnd));
            Add("Transform（単位でない）", SameV(Vector3.Transform(a, q2), Transform(a, q2)),
                () => $"{Vector3.Transform(a, q2)}≠{Transform(a, q2)}");
        }

        // Produces entries such as "Dot 0/200000" joined with "・", with the first mismatch
        // appended in parentheses when there was one.
        return string.Join("・", bad.Select(kv => $"{kv.Key} {kv.Value}/{samples}{(ex.TryGetValue(kv.Key, out var e) ? "（例 " + e + "）" : "")}"));
    }
}
