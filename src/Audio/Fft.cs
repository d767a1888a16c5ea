/*
 * Radix-2 complex FFT computed in place on the first n entries of the arrays. The inverse uses the
 * conjugate twiddles and, like the forward transform, applies no scaling; callers scale.
 */
namespace NorroRia.Audio;

/// <summary>基数 2 の FFT（その場で計算・正規化しない）。</summary>
public sealed class Fft
{
    private readonly int _n;
    private readonly int[] _rev;
    private readonly double[] _cos;
    private readonly double[] _sin;

    public Fft(int n)
    {
        int bits = (int)Math.Round(Math.Log2(n));
        if (n < 1 || 1 << bits != n) throw new ArgumentException("FFT の長さは 2 の累乗");
        _n = n;
        _rev = new int[n];
        for (int i = 0; i < n; i++)
        {
            int r = 0;
            for (int b = 0; b < bits; b++) if ((i & (1 << b)) != 0) r |= 1 << (bits - 1 - b);
            _rev[i] = r;
        }
        _cos = new double[Math.Max(1, n / 2)];
        _sin = new double[Math.Max(1, n / 2)];
        for (int i = 0; i < n / 2; i++)
        {
            _cos[i] = Math.Cos(2 * Math.PI * i / n);
            _sin[i] = -Math.Sin(2 * Math.PI * i / n);
        }
    }

    /// <summary>re/im の先頭 n 個を変換する。inverse は e^(+2πi·k/n) で、1/n は掛けない。</summary>
    public void Transform(double[] re, double[] im, bool inverse)
    {
        for (int i = 0; i < _n; i++)
        {
            int j = _rev[i];
            if (j > i)
            {
                (re[i], re[j]) = (re[j], re[i]);
                (im[i], im[j]) = (im[j], im[i]);
            }
        }
        double sign = inverse ? -1 : 1;
        for (int size = 2; size <= _n; size <<= 1)
        {
            int half = size >> 1, step = _n / size;
            for (int start = 0; start < _n; start += size)
            {
                for (int k = 0; k < half; k++)
                {
                    double c = _cos[k * step], s = sign * _sin[k * step];
                    int a = start + k, b = a + half;
                    double tr = re[b] * c - im[b] * s;
                    double ti = re[b] * s + im[b] * c;
                    re[b] = re[a] - tr;
                    im[b] = im[a] - ti;
                    re[a] += tr;
                    im[a] += ti;
                }
            }
        }
    }
}
