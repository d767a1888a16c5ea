/*
 * Elementary functions that give the same bits on every device. The runtime's Math.Exp, Sin and
 * the rest come from each platform's C library and may differ in the last bit, which VfFp would
 * see as a different fit. These use only IEEE addition, multiplication, division and square root
 * (each correctly rounded everywhere) in a fixed order: argument reduction by exact constants,
 * then a fixed number of series terms.
 */
namespace NorroRia.Motion.VideoFit;

public static class VfDetMath
{
    const double Ln2Hi = 6.93147180369123816490e-01;
    const double Ln2Lo = 1.90821492927058770002e-10;
    const double InvLn2 = 1.44269504088896338700e+00;
    const double PiO2Hi = 1.57079632673412561417e+00;
    const double PiO2Lo = 6.07710050650619224932e-11;
    const double PiO2 = Math.PI / 2;

    public static double Exp(double x)
    {
        if (double.IsNaN(x)) return x;
        if (x > 709.78) return double.PositiveInfinity;
        if (x < -745.2) return 0;
        // x = k·ln2 + r with |r| ≤ ln2/2; ln2 is split so k·Ln2Hi is exact.
        double kd = Math.Round(x * InvLn2);
        double r = (x - kd * Ln2Hi) - kd * Ln2Lo;
        // Taylor series of e^r; 18 terms reach full precision for |r| ≤ 0.35.
        double sum = 1, term = 1;
        for (int i = 1; i <= 18; i++) { term = term * r / i; sum += term; }
        return Math.ScaleB(sum, (int)kd);
    }

    public static double Log(double x)
    {
        if (double.IsNaN(x) || x < 0) return double.NaN;
        if (x == 0) return double.NegativeInfinity;
        if (double.IsPositiveInfinity(x)) return x;
        // x = m·2^e with m in [√½, √2).
        int e = Math.ILogB(x);
        double m = Math.ScaleB(x, -e);
        if (m > 1.4142135623730951) { m /= 2; e++; }
        // ln m = 2·atanh(s), s = (m − 1)/(m + 1), |s| < 0.172.
        double s = (m - 1) / (m + 1), s2 = s * s, sum = 0, p = s;
        for (int i = 1; i <= 41; i += 2) { sum += p / i; p *= s2; }
        return 2 * sum + e * Ln2Hi + e * Ln2Lo;
    }

    public static double Pow(double x, double y)
    {
        if (y == 0) return 1;
        if (double.IsNaN(x) || double.IsNaN(y)) return double.NaN;
        // Whole exponents (the common square) multiply by repeated squaring.
        if (y == Math.Floor(y) && Math.Abs(y) <= 1 << 20)
        {
            long n = (long)Math.Abs(y);
            double b = x, r = 1;
            while (n > 0) { if ((n & 1) != 0) r *= b; b *= b; n >>= 1; }
            return y < 0 ? 1 / r : r;
        }
        if (x == 0) return y > 0 ? 0 : double.PositiveInfinity;
        if (x < 0) return double.NaN;
        return Exp(y * Log(x));
    }

    /// <summary>x reduced to r in [−π/4, π/4] and the quadrant q, x = q·π/2 + r.</summary>
    static double Reduce(double x, out int q)
    {
        double k = Math.Round(x / PiO2);
        q = (int)(((long)k % 4 + 4) % 4);
        return (x - k * PiO2Hi) - k * PiO2Lo;
    }

    static double SinPoly(double r)
    {
        double r2 = r * r, term = r, sum = r;
        for (int i = 1; i <= 10; i++) { term = -term * r2 / ((2 * i) * (2 * i + 1)); sum += term; }
        return sum;
    }

    static double CosPoly(double r)
    {
        double r2 = r * r, term = 1, sum = 1;
        for (int i = 1; i <= 10; i++) { term = -term * r2 / ((2 * i - 1) * (2 * i)); sum += term; }
        return sum;
    }

    public static double Sin(double x)
    {
        if (double.IsNaN(x) || double.IsInfinity(x)) return double.NaN;
        double r = Reduce(x, out int q);
        return q switch { 0 => SinPoly(r), 1 => CosPoly(r), 2 => -SinPoly(r), _ => -CosPoly(r) };
    }

    public static double Cos(double x)
    {
        if (double.IsNaN(x) || double.IsInfinity(x)) return double.NaN;
        double r = Reduce(x, out int q);
        return q switch { 0 => CosPoly(r), 1 => -SinPoly(r), 2 => -CosPoly(r), _ => SinPoly(r) };
    }

    /// <summary>atan for x ≥ 0.</summary>
    static double AtanPos(double x)
    {
        bool inv = x > 1;
        if (inv) x = 1 / x;
        // Two half-angle steps, atan x = 2·atan(x / (1 + √(1 + x²))), bring x under tan(π/16).
        x = x / (1 + Math.Sqrt(1 + x * x));
        x = x / (1 + Math.Sqrt(1 + x * x));
        double x2 = x * x, p = x, sum = 0;
        for (int i = 1; i <= 39; i += 2) { sum += (((i >> 1) & 1) == 0 ? p : -p) / i; p *= x2; }
        sum *= 4;
        return inv ? (PiO2Hi - sum) + PiO2Lo : sum;
    }

    public static double Atan(double x)
    {
        if (double.IsNaN(x)) return x;
        if (double.IsInfinity(x)) return x > 0 ? PiO2 : -PiO2;
        return x < 0 ? -AtanPos(-x) : AtanPos(x);
    }

    public static double Atan2(double y, double x)
    {
        if (double.IsNaN(x) || double.IsNaN(y)) return double.NaN;
        if (x == 0)
        {
            if (y == 0) return double.IsNegative(x) ? (double.IsNegative(y) ? -Math.PI : Math.PI) : y;
            return y > 0 ? PiO2 : -PiO2;
        }
        if (double.IsInfinity(x) || double.IsInfinity(y))
            return Math.Atan2(Math.Sign(y) * (double.IsInfinity(y) ? 1 : 0), Math.Sign(x) * (double.IsInfinity(x) ? 1 : 0));
        double a = AtanPos(Math.Abs(y / x));
        if (x < 0) a = Math.PI - a;
        return double.IsNegative(y) ? -a : a;
    }

    public static double Asin(double x)
    {
        if (double.IsNaN(x) || x > 1 || x < -1) return double.NaN;
        return Atan2(x, Math.Sqrt((1 - x) * (1 + x)));
    }

    public static double Acos(double x)
    {
        if (double.IsNaN(x) || x > 1 || x < -1) return double.NaN;
        return Atan2(Math.Sqrt((1 - x) * (1 + x)), x);
    }
}
