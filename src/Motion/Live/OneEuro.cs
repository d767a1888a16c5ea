/*
 * Adaptive low-pass smoothing for a scalar and for a rotation vector, each instance holding one
 * signal's state. Both smooth the signal's speed at DCut and raise the cutoff above FcMin by Beta
 * times that speed. The rotation filter works on unit quaternions, then emits the rotation-vector
 * form nearest its last output.
 */
namespace NorroRia.Motion.Live;

// Casiez et al. 1€ filter. Low speed → low cutoff → smooth drawing;
// fast motion → high cutoff → faster response.

public sealed class OneEuro
{
    public double FcMin, Beta, DCut;
    private bool _init;
    private double _x, _dx;
    public OneEuro(double fcMin, double beta, double dCut = 1.0)
    { FcMin = fcMin; Beta = beta; DCut = dCut; }

    /// <summary>
    /// dt/(dt + tau) with tau = 1/(2π·fc); fc 1 Hz at dt 1/60 s gives about 0.095.
    /// </summary>
    public static double Alpha(double fc, double dt)
    {
        double a = 1.0 / (2.0 * Math.PI * fc);
        return 1.0 / (1.0 + a / dt);
    }

    public void Reset() => _init = false;

    public double Filter(double x, double dt)
    {
        // The first sample after construction or Reset passes through and seeds the state.
        if (!_init) { _init = true; _x = x; _dx = 0; return x; }
        double a = (x - _x) / dt;
        _dx += Alpha(DCut, dt) * (a - _dx);
        // E.g. FcMin 1, Beta 0.5 and smoothed speed 10 give a 6 Hz cutoff.
        double cut = FcMin + Beta * Math.Abs(_dx);
        _x += Alpha(cut, dt) * (x - _x);
        return _x;
    }
}

public sealed class OneEuroRot
{
    public double FcMin, Beta, DCut;
    private bool _init;
    private double _qw, _qx, _qy, _qz, _speed;
    private double[] _last = new double[3];
    public OneEuroRot(double fcMin, double beta, double dCut = 1.0)
    { FcMin = fcMin; Beta = beta; DCut = dCut; }

    public void Reset() => _init = false;

    public double[] Filter(double[] rv, double dt)
    {
        var (w, x, y, z) = FromVec(rv[0], rv[1], rv[2]);
        if (!_init)
        {
            _init = true;
            _qw = w; _qx = x; _qy = y; _qz = z;
            _speed = 0;
            _last = (double[])rv.Clone();
            return _last;
        }
        // q and -q are the same rotation; matching the state's hemisphere keeps the delta angle at
        // most π.
        if (_qw * w + _qx * x + _qy * y + _qz * z < 0) { w = -w; x = -x; y = -y; z = -z; }

        var (dw, dx, dy, dz) = Mul(_qw, -_qx, -_qy, -_qz, w, x, y, z);   // conj(q_prev) * q
        var d = ToVec(dw, dx, dy, dz);
        double dth = Math.Sqrt(d[0] * d[0] + d[1] * d[1] + d[2] * d[2]);
        _speed += OneEuro.Alpha(DCut, dt) * (dth / dt - _speed);
        double a = OneEuro.Alpha(FcMin + Beta * Math.Abs(_speed), dt);
        // Moves a fraction a of the delta angle about its axis and composes that onto the state.
        var (sw, sx, sy, sz) = FromVec(d[0] * a, d[1] * a, d[2] * a);
        var (qw, qx, qy, qz) = Mul(_qw, _qx, _qy, _qz, sw, sx, sy, sz);
        _qw = qw; _qx = qx; _qy = qy; _qz = qz;
        double n = Math.Sqrt(_qw * _qw + _qx * _qx + _qy * _qy + _qz * _qz);
        _qw /= n; _qx /= n; _qy /= n; _qz /= n;
        var q = ToVec(_qw, _qx, _qy, _qz);

        // Rodrigues vector is periodic in 2πk: q and q·exp(2πk·axis) are the same
        // rotation but 2π apart, which would make the streamed kinematics jump.
        double m = Math.Sqrt(q[0] * q[0] + q[1] * q[1] + q[2] * q[2]);
        if (m > 1e-9)
        {
            // ToVec gives angles in [0, π], so alt points the other way with length 2π - m, e.g.
            // 3.28 for m 3.0.
            var alt = new[]
            {
                q[0] * (m - 2 * Math.PI) / m,
                q[1] * (m - 2 * Math.PI) / m,
                q[2] * (m - 2 * Math.PI) / m,
            };
            double Dist2(double[] a, double[] b)
                => (a[0] - b[0]) * (a[0] - b[0]) + (a[1] - b[1]) * (a[1] - b[1]) + (a[2] - b[2]) * (a[2] - b[2]);
            if (Dist2(alt, _last) < Dist2(q, _last)) q = alt;
        }
        _last = q;
        return q;
    }

    public static (double w, double x, double y, double z) FromVec(double vx, double vy, double vz)
    {
        double th = Math.Sqrt(vx * vx + vy * vy + vz * vz);
        // Near zero angle, returns the first-order form (1, v/2) instead of dividing by th.
        if (th < 1e-12) return (1.0, vx / 2, vy / 2, vz / 2);
        double s = Math.Sin(th / 2) / th;
        return (Math.Cos(th / 2), vx * s, vy * s, vz * s);
    }

    public static double[] ToVec(double w, double x, double y, double z)
    {
        // Forcing w ≥ 0 keeps the Atan2 angle within [0, π].
        if (w < 0) { w = -w; x = -x; y = -y; z = -z; }
        double v = Math.Sqrt(x * x + y * y + z * z);
        if (v < 1e-12) return new[] { 2.0 * x, 2.0 * y, 2.0 * z };
        double th = 2.0 * Math.Atan2(v, w);
        return new[] { x / v * th, y / v * th, z / v * th };
    }

    public static (double w, double x, double y, double z) Mul(
        double aw, double ax, double ay, double az,
        double bw, double bx, double by, double bz)
        => (aw * bw - ax * bx - ay * by - az * bz,
            aw * bx + ax * bw + ay * bz - az * by,
            aw * by - ax * bz + ay * bw + az * bx,
            aw * bz + ax * by - ay * bx + az * bw);
}
