/*
 * Models a collar piece as a ring sector, given by inner and outer radii and one angle. FromArcs
 * builds the sector from two arc lengths and a width, and Uv maps a point to flat pattern
 * coordinates, taking f along the collar and s across it. Uv first narrows the width near the ends
 * through the optional taper and places f on the angle. It can spend an end band on straight
 * extensions along the end tangent.
 */
using System;

namespace NorroRia.Pattern;

/// <summary>
/// 襟の型紙を表す扇形（内周と外周の半径、中心角）。
/// <para>外周の弧と内周の弧は中心角が同じで、半径の差が襟の幅になる。
/// 半径が違う＝弧の長さが違うので、広げた紙は扇になる。</para>
/// </summary>
public sealed record CollarSector(double RInner, double ROuter, double Theta, bool PoleAtTop)
{
    /// <summary>外周の半径と内周の半径の差＝襟の幅。</summary>
    public double WidthM => Math.Abs(ROuter - RInner);

    /// <summary>外周の弧長。</summary>
    public double OuterArcM => ROuter * Theta;

    /// <summary>内周の弧長。</summary>
    public double InnerArcM => RInner * Theta;

    /// <summary>外周の弧長と内周の弧長と幅から扇形を作る。外周が内周より短いときは、
    /// 内周の半径のほうが大きい（反転した）扇にする。</summary>
    public static CollarSector FromArcs(double outerArcM, double innerArcM, double widthM, bool poleAtTop)
    {
        // Equal angles give outer = Rθ and inner = (R−w)θ, so the arc difference is wθ; e.g. arcs
        // 0.45 and 0.40 with width 0.05 give θ = 1 rad, R = 0.45 and an inner radius of 0.40.
        double dArc = outerArcM - innerArcM;
        if (dArc < -1e-9)   // 外周＜内周＝反転した扇
        {
            // The reversed case uses the same relation with the inner arc as the larger one; arcs
            // 0.40 outer and 0.45 inner with width 0.05 give an inner radius of 0.45, an outer
            // radius of 0.40 and θ = 1.
            double r = widthM * innerArcM / (innerArcM - outerArcM);
            return new CollarSector(r, r - widthM, innerArcM / r, poleAtTop);
        }
        // Arcs equal within 1e-9 take the difference as 1e-9, so the radius grows so large that
        // the sector is flat and the inner arc stays equal to the outer one.
        double rOuter = widthM * outerArcM / Math.Max(dArc, 1e-9);
        double rIn = rOuter - widthM;
        // An outer radius near zero takes an angle of π instead of dividing by it.
        double th = rOuter > 1e-9 ? outerArcM / rOuter : Math.PI;
        return new CollarSector(rIn, rOuter, th, poleAtTop);
    }

    /// <summary>外周の半径が内周の半径より小さいか（反転した扇か）。</summary>
    public bool Contracting => ROuter < RInner;

    /// <summary>襟の両端を細くする指定。null なら細くしない。</summary>
    public LapelTaper? Taper { get; init; }

    /// <summary>襟の両端で、扇の外へ伸ばす長さ（m）。</summary>
    public double GorgeM { get; init; }

    /// <summary>f の範囲のうち、両端の延長に充てる割合（0〜0.5 のときだけ効く）。</summary>
    public double GorgeFraction { get; init; }

    /// <summary>扇形の展開図の2D座標（m）。f＝左右方向（0..1）、s＝幅方向（0..1）。
    /// <c>PoleAtTop</c> は、y の基準を外周側に取るか。
    /// </summary>
    public (double X, double Y) Uv(double f, double s)
    {
        double st0 = Taper?.ScaleAt(f) ?? 1.0;   // 両端を細くする＝f によって幅を縮める
        // PoleAtTop keeps s = 1 on the outer arc and pulls the rest toward it, while otherwise s =
        // 0 stays on the inner arc; at a scale of 0.3, s = 0 maps to 0.7 in the first case, and s
        // = 1 maps to 0.3 in the second.
        double t0 = st0 >= 1.0 ? s              // 細くしない→幅はそのまま
            : PoleAtTop ? 1.0 - (1.0 - s) * st0 // 外周側を基準に縮める
            : s * st0;                          // 内周側を基準に縮める
        double r = RInner + (ROuter - RInner) * t0;

        // f を中心角に割り当てる。両端の GorgeFraction の範囲は扇の端から外へ伸ばす延長にする。
        double dEx = 0.0, fSeg = f;
        double gF = GorgeFraction;
        // Extensions apply only when GorgeM is positive and the fraction is strictly between 0 and
        // 0.5; with a fraction of 0.1, f = 0.05 gives fSeg 0 and half of GorgeM outward, and f =
        // 0.5 gives fSeg 0.5.
        if (GorgeM > 1e-9 && gF > 1e-9 && gF < 0.5)
        {
            if (f < gF) { fSeg = 0.0; dEx = -(gF - f) / gF * GorgeM; }   // 左端の延長
            else if (f > 1.0 - gF) { fSeg = 1.0; dEx = (f - (1.0 - gF)) / gF * GorgeM; } // 右端の延長
            else fSeg = (f - gF) / (1.0 - 2.0 * gF); // 延長の内側は扇の全体に割り当てる
        }
        double ang0 = -Theta / 2 + Theta * fSeg;
        double x = r * Math.Sin(ang0);
        // In every branch y is 0 on the reference arc at the centre line and grows to the width
        // toward the other arc.
        double y = PoleAtTop ? (ROuter - r * Math.Cos(ang0))
                             : (Contracting ? (RInner - r * Math.Cos(ang0))   // 反転した扇
                                            : (r * Math.Cos(ang0) - RInner));
        if (dEx != 0.0)   // 端の接線方向へ伸ばす
        {
            // The tangent's sign follows each branch's y convention, so a negative dEx on the left
            // and a positive dEx on the right both push away from the sector.
            double cAng = Math.Cos(ang0), sAng = PoleAtTop ? Math.Sin(ang0) : (Contracting ? Math.Sin(ang0) : -Math.Sin(ang0));
            x += cAng * dEx; y += sAng * dEx;
        }
        return (x, y);
    }
}
