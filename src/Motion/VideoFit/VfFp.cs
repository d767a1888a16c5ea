/*
 * Produces short hex fingerprints of floating-point results so that runs on different devices can
 * be compared bit for bit. Hash feeds the raw bit pattern of every double into one SHA-256.
 * MathProbe evaluates a fixed list of math functions on seeded inputs and reports each function's
 * Hash along with its first three values.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;

namespace NorroRia.Motion.VideoFit;

/// <summary>
/// FP 指紋。同じ端末設定・.NET バージョンで走れば、必ず同じ BIT パターンになる量だけを置く。
/// </summary>
public static class VfFp
{
    /// <summary>
    /// 揃えるための道具 — 基に置いた量を SHA-256 にかけ、先頭 16 桁を返す。
    /// </summary>
    public static string Hash(IEnumerable<double[]> arrays)
    {
        using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        Span<byte> one = stackalloc byte[8];
        foreach (var a in arrays)
        {
            // A null array adds the marker byte 0xff, and each finished array adds 0xfe, so a null
            // array, an empty array, and a split such as [a, b] versus [a][b] all hash
            // differently.
            if (a == null) { h.AppendData(new byte[] { 0xff }); continue; }
            foreach (var x in a)
            {
                // Bit patterns are hashed rather than formatted text, so -0.0 versus 0.0, or a
                // difference in the last bit, changes the result.
                BinaryPrimitives.WriteInt64LittleEndian(one, BitConverter.DoubleToInt64Bits(x));
                h.AppendData(one);
            }
            h.AppendData(new byte[] { 0xfe });
        }
        // Only the first 16 hex characters, which is 64 of the 256 bits, are kept.
        return Convert.ToHexString(h.GetHashAndReset())[..16];
    }

    /// <summary>
    /// 15 関数を固定の乱数引数で評価し、関数ごとの指紋と先頭 3 値を返す。
    /// 定義域も一度も外へ出さない。
    /// </summary>
    public static IEnumerable<string> MathProbe()
    {
        var rng = new Random(12345);
        var xs = new double[20000];
        var ys = new double[20000];
        // Both inputs lie in [-4, 4). The acos, asin, log and pow entries clamp or shift them so
        // that every call stays inside its function's domain.
        for (int i = 0; i < xs.Length; i++) { xs[i] = (rng.NextDouble() - 0.5) * 8; ys[i] = (rng.NextDouble() - 0.5) * 8; }
        var fns = new (string Name, Func<double, double, double> F)[]
        {
            ("sin", (x, _) => Math.Sin(x)),
            ("cos", (x, _) => Math.Cos(x)),
            ("tan", (x, _) => Math.Tan(x)),
            ("atan2", (x, y) => Math.Atan2(y, x)),
            ("acos", (x, _) => Math.Acos(Math.Clamp(x / 4, -1, 1))),
            ("asin", (x, _) => Math.Asin(Math.Clamp(x / 4, -1, 1))),
            ("atan", (x, _) => Math.Atan(x)),
            ("exp", (x, _) => Math.Exp(x)),
            ("log", (x, _) => Math.Log(Math.Abs(x) + 1e-3)),
            ("pow", (x, y) => Math.Pow(Math.Abs(x) + 0.1, y)),
            ("sqrt", (x, _) => Math.Sqrt(Math.Abs(x))),
            ("cbrt", (x, _) => Math.Cbrt(x)),
            ("hypot", (x, y) => Math.Sqrt(x * x + y * y)),
            ("fma?", (x, y) => x * y + x),
            ("tanh", (x, _) => Math.Tanh(x)),
        };
        foreach (var (name, f) in fns)
        {
            var vs = new double[xs.Length];
            for (int i = 0; i < xs.Length; i++) vs[i] = f(xs[i], ys[i]);
            // This is an iterator, so nothing runs until it is enumerated. Each function yields
            // one hash line, then three G17 lines whose text parses back to the same doubles.
            yield return "math\t" + name + "\t" + Hash(new[] { vs });
            for (int i = 0; i < 3; i++) yield return $"mathv\t{name}\t{i}\t" + vs[i].ToString("G17", CultureInfo.InvariantCulture);
        }
    }
}
