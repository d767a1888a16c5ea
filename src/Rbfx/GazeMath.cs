/*
 * Double-precision vector (D3) and quaternion (Q4) used by the gaze solver, so that the repeated
 * aim, fractional powers and round trips through the engine's float quaternion do not drift.
 * Q4 converts to and from RbfxQuaternion, whose constructor takes (w, x, y, z).
 */
using System;
using RbfxMauiHost.Native;

namespace NorroRia.Rbfx;

/// <summary>倍精度の 3 次元ベクトル（cm）。</summary>
public readonly record struct D3(double X, double Y, double Z)
{
    public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

    public double Dot(D3 b) => X * b.X + Y * b.Y + Z * b.Z;

    public D3 Cross(D3 b) => new(Y * b.Z - Z * b.Y, Z * b.X - X * b.Z, X * b.Y - Y * b.X);

    /// <summary>長さ 1 にする。長さがほぼ 0 ならそのまま返す。</summary>
    public D3 Normalized()
    {
        var l = Length;
        return l < 1e-12 ? this : new D3(X / l, Y / l, Z / l);
    }

    public static D3 operator +(D3 a, D3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static D3 operator -(D3 a, D3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static D3 operator *(D3 a, double s) => new(a.X * s, a.Y * s, a.Z * s);
}

/// <summary>倍精度の四元数。積は右を先に当てる（a * b は b を回してから a）。</summary>
internal readonly record struct Q4(double W, double X, double Y, double Z)
{
    public static readonly Q4 Identity = new(1, 0, 0, 0);

    public static Q4 From(RbfxQuaternion q) => new(q.W, q.X, q.Y, q.Z);

    public RbfxQuaternion ToRbfx() => new((float)W, (float)X, (float)Y, (float)Z);

    /// <summary>共役（単位四元数なら逆回転）。</summary>
    public Q4 Conj => new(W, -X, -Y, -Z);

    /// <summary>回す角（度、0〜180）。</summary>
    public double AngleDeg => 2.0 * Math.Acos(Math.Clamp(Math.Abs(W), 0.0, 1.0)) * 180.0 / Math.PI;

    public static Q4 operator *(Q4 a, Q4 b) => new(
        a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z,
        a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y,
        a.W * b.Y - a.X * b.Z + a.Y * b.W + a.Z * b.X,
        a.W * b.Z + a.X * b.Y - a.Y * b.X + a.Z * b.W);

    /// <summary>ベクトルを回す。</summary>
    public D3 Rotate(D3 v)
    {
        var u = new D3(X, Y, Z);
        var t = u.Cross(v) * 2.0;
        return v + t * W + u.Cross(t);
    }

    /// <summary>同じ軸のまま角を t 倍にする（短い方の回りで）。</summary>
    public Q4 Pow(double t)
    {
        var q = W < 0 ? new Q4(-W, -X, -Y, -Z) : this;
        var s = Math.Sqrt(q.X * q.X + q.Y * q.Y + q.Z * q.Z);
        if (s < 1e-12) return Identity;
        var half = Math.Atan2(s, q.W) * t;
        var k = Math.Sin(half) / s;
        return new Q4(Math.Cos(half), q.X * k, q.Y * k, q.Z * k);
    }

    /// <summary>向き a を向き b へ最短で回す回転（どちらも長さ 1）。</summary>
    public static Q4 FromTo(D3 a, D3 b)
    {
        var d = Math.Clamp(a.Dot(b), -1.0, 1.0);
        if (d > 1.0 - 1e-12) return Identity;
        if (d < -1.0 + 1e-12)
        {
            // Opposite directions: any axis perpendicular to a gives the half turn.
            var axis = a.Cross(new D3(1, 0, 0));
            if (axis.Length < 1e-6) axis = a.Cross(new D3(0, 1, 0));
            axis = axis.Normalized();
            return new Q4(0, axis.X, axis.Y, axis.Z);
        }
        var c = a.Cross(b);
        var w = 1.0 + d;
        var n = Math.Sqrt(w * w + c.Dot(c));
        return new Q4(w / n, c.X / n, c.Y / n, c.Z / n);
    }
}
