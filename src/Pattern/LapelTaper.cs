/*
 * Gives the width factor at a collar position f: 1 in the middle, rising linearly from TipRatio at
 * each end across a band Fraction wide.
 */
using System;

namespace NorroRia.Pattern;

/// <summary>
/// 襟の両端を細くする指定。両端から同じ幅の帯で、同じ比まで狭くする。
/// </summary>
/// <param name="Fraction">両端から狭める帯の幅（f の割合）。</param>
/// <param name="TipRatio">端での横幅の比（0.30＝もとの30%の横幅、1＝狭めない）。</param>
public sealed record LapelTaper(double Fraction, double TipRatio)
{
    /// <summary>端での横幅の比の既定値。</summary>
    public const double DefaultTipRatio = 0.30;

    /// <summary>位置 f（0..1）での横幅の比（1.0＝もとの横幅、TipRatio＝端）。
    /// 両端から Fraction の帯の中で TipRatio から 1.0 まで広がり、内側は 1.0。</summary>
    public double ScaleAt(double f)
    {
        // A Fraction at or below 1e-9 would divide by zero below, so it returns full width.
        if (Fraction <= 1e-9) return 1.0;   // 帯の幅が 0 なら細くしない
        double fromEdge = f < Fraction ? f / Fraction : 1.0;                 // 左端から帯の内側まで 0→1
        double fromTip = f > 1.0 - Fraction ? (1.0 - f) / Fraction : 1.0;    // 右端から帯の内側まで 0→1
        double w = Math.Clamp(Math.Min(fromEdge, fromTip), 0.0, 1.0);
        // With Fraction 0.2 and TipRatio 0.3, f = 0.05 gives w = 0.25 and a factor of 0.3 + 0.7 ×
        // 0.25 = 0.475.
        return w >= 1.0 ? 1.0 : TipRatio + (1.0 - TipRatio) * w;            // 内側はもとの幅
    }
}
