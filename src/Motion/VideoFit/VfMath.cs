/*
 * Small linear-algebra helpers the fitter shares. Matrices are flat row-major arrays: a 4×4 keeps
 * its translation at [3], [7] and [11], and a 3×3 rotation is nine entries. Rodrigues turns an
 * axis-angle vector into a rotation, R4 packs a rotation and a translation into a 4×4, InvRigid
 * inverts a rigid 4×4 by transposing its rotation, Inverse and Solve do Gauss-Jordan elimination
 * with partial pivoting, and Interp and Median work on plain sample arrays.
 */
namespace NorroRia.Motion.VideoFit;

public static class VfMath
{
    public static double Norm3(double x, double y, double z) => Math.Sqrt(x * x + y * y + z * z);

    public static double[] Identity4() => new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };

    /// <summary>a·b of two row-major 4×4 matrices into a new array.</summary>
    public static double[] Mul4(double[] a, double[] b)
    {
        var r = new double[16];
        Mul4(a, b, r);
        return r;
    }

    /// <summary>a·b into <paramref name="r"/>, which must not be a or b.</summary>
    public static void Mul4(double[] a, double[] b, double[] r)
    {
        for (int i = 0; i < 4; i++)
            for (int j = 0; j < 4; j++)
                r[i * 4 + j] = a[i * 4] * b[j] + a[i * 4 + 1] * b[4 + j] + a[i * 4 + 2] * b[8 + j] + a[i * 4 + 3] * b[12 + j];
    }

    /// <summary>The first three rows of m·p, with p given as (x, y, z, w).</summary>
    public static void MulPoint(double[] m, double[] p, double[] r)
    {
        for (int i = 0; i < 3; i++)
            r[i] = m[i * 4] * p[0] + m[i * 4 + 1] * p[1] + m[i * 4 + 2] * p[2] + m[i * 4 + 3] * p[3];
    }

    /// <summary>Axis-angle vector (unit axis times radians) into a 3×3 rotation.</summary>
    public static void Rodrigues(double rx, double ry, double rz, double[] r)
    {
        double th = Norm3(rx, ry, rz);
        if (th < 1e-12)
        {
            // First order for a tiny angle: I + [ω]×.
            r[0] = 1; r[1] = -rz; r[2] = ry;
            r[3] = rz; r[4] = 1; r[5] = -rx;
            r[6] = -ry; r[7] = rx; r[8] = 1;
            return;
        }
        double kx = rx / th, ky = ry / th, kz = rz / th;
        double c = VfDetMath.Cos(th), s = VfDetMath.Sin(th), v = 1 - c;
        r[0] = c + kx * kx * v; r[1] = kx * ky * v - kz * s; r[2] = kx * kz * v + ky * s;
        r[3] = ky * kx * v + kz * s; r[4] = c + ky * ky * v; r[5] = ky * kz * v - kx * s;
        r[6] = kz * kx * v - ky * s; r[7] = kz * ky * v + kx * s; r[8] = c + kz * kz * v;
    }

    /// <summary>A 3×3 rotation and a translation into a row-major 4×4.</summary>
    public static void R4(double[] rot, double[] r, double tx, double ty, double tz)
    {
        r[0] = rot[0]; r[1] = rot[1]; r[2] = rot[2]; r[3] = tx;
        r[4] = rot[3]; r[5] = rot[4]; r[6] = rot[5]; r[7] = ty;
        r[8] = rot[6]; r[9] = rot[7]; r[10] = rot[8]; r[11] = tz;
        r[12] = 0; r[13] = 0; r[14] = 0; r[15] = 1;
    }

    /// <summary>Inverse of a rigid 4×4 (rotation plus translation): Rᵀ and −Rᵀt.</summary>
    public static void InvRigid(double[] m, double[] r)
    {
        double tx = m[3], ty = m[7], tz = m[11];
        r[0] = m[0]; r[1] = m[4]; r[2] = m[8];
        r[4] = m[1]; r[5] = m[5]; r[6] = m[9];
        r[8] = m[2]; r[9] = m[6]; r[10] = m[10];
        r[3] = -(r[0] * tx + r[1] * ty + r[2] * tz);
        r[7] = -(r[4] * tx + r[5] * ty + r[6] * tz);
        r[11] = -(r[8] * tx + r[9] * ty + r[10] * tz);
        r[12] = 0; r[13] = 0; r[14] = 0; r[15] = 1;
    }

    /// <summary>Inverse of a general n×n matrix into a new array. A singular matrix throws.</summary>
    public static double[] Inverse(double[] m, int n)
    {
        var a = (double[])m.Clone();
        var inv = new double[n * n];
        for (int i = 0; i < n; i++) inv[i * n + i] = 1;
        for (int col = 0; col < n; col++)
        {
            int piv = col;
            for (int r = col + 1; r < n; r++)
                if (Math.Abs(a[r * n + col]) > Math.Abs(a[piv * n + col])) piv = r;
            if (Math.Abs(a[piv * n + col]) < 1e-300) throw new InvalidOperationException("逆行列が無い");
            if (piv != col)
                for (int k = 0; k < n; k++)
                {
                    (a[col * n + k], a[piv * n + k]) = (a[piv * n + k], a[col * n + k]);
                    (inv[col * n + k], inv[piv * n + k]) = (inv[piv * n + k], inv[col * n + k]);
                }
            double d = a[col * n + col];
            for (int k = 0; k < n; k++) { a[col * n + k] /= d; inv[col * n + k] /= d; }
            for (int r = 0; r < n; r++)
            {
                if (r == col) continue;
                double f = a[r * n + col];
                if (f == 0) continue;
                for (int k = 0; k < n; k++) { a[r * n + k] -= f * a[col * n + k]; inv[r * n + k] -= f * inv[col * n + k]; }
            }
        }
        return inv;
    }

    /// <summary>Solves A·x = b for an n×n flat A; x is written over b, and A is used as scratch.
    /// A pivot that vanishes leaves that unknown at 0.</summary>
    public static void Solve(double[] a, double[] b, int n)
    {
        for (int col = 0; col < n; col++)
        {
            int piv = col;
            for (int r = col + 1; r < n; r++)
                if (Math.Abs(a[r * n + col]) > Math.Abs(a[piv * n + col])) piv = r;
            if (piv != col)
            {
                for (int k = 0; k < n; k++) (a[col * n + k], a[piv * n + k]) = (a[piv * n + k], a[col * n + k]);
                (b[col], b[piv]) = (b[piv], b[col]);
            }
            double d = a[col * n + col];
            if (Math.Abs(d) < 1e-300) continue;
            for (int r = col + 1; r < n; r++)
            {
                double f = a[r * n + col] / d;
                if (f == 0) continue;
                for (int k = col; k < n; k++) a[r * n + k] -= f * a[col * n + k];
                b[r] -= f * b[col];
            }
        }
        for (int r = n - 1; r >= 0; r--)
        {
            double d = a[r * n + r];
            double s = b[r];
            for (int k = r + 1; k < n; k++) s -= a[r * n + k] * b[k];
            b[r] = Math.Abs(d) < 1e-300 ? 0 : s / d;
        }
    }

    /// <summary>Piecewise-linear value at x over ascending xs; outside the range the end values hold.</summary>
    public static double Interp(double x, double[] xs, double[] ys)
    {
        int n = xs.Length;
        if (n == 0) return 0;
        if (x <= xs[0]) return ys[0];
        if (x >= xs[n - 1]) return ys[n - 1];
        int lo = 0, hi = n - 1;
        while (hi - lo > 1)
        {
            int mid = (lo + hi) / 2;
            if (xs[mid] <= x) lo = mid; else hi = mid;
        }
        double span = xs[hi] - xs[lo];
        return span <= 0 ? ys[lo] : ys[lo] + (ys[hi] - ys[lo]) * (x - xs[lo]) / span;
    }

    /// <summary>Median of the samples (the mean of the middle two for an even count); 0 when empty.</summary>
    public static double Median(double[] v)
    {
        if (v.Length == 0) return 0;
        var s = (double[])v.Clone();
        Array.Sort(s);
        int m = s.Length / 2;
        return s.Length % 2 == 1 ? s[m] : (s[m - 1] + s[m]) / 2;
    }
}
