/*
 * Describes the flat fan of a flared skirt and the geometry for rolling it into a cone. FromWaist
 * sets the inner radius so that the waist arc equals the given circumference. Uv maps fractions
 * across and down the fan to flat coordinates, and the half-angle, slack and Cone members describe
 * the fan rolled into a cone.
 */
namespace NorroRia.Pattern;

/// <summary>
/// 裾広がりスカートを平面へ展開した扇形原図。
///
/// 扇は真の展開座標である。円錐へ丸めたときの自然の半角は
/// <c>asin(θ/2π)</c> で、それより小さい半角で丸めると、半径あたり
/// <c>θ − 2π·sin(半角)</c> の周長が余りになる。
/// </summary>
public sealed record SkirtSector(double RInner, double ROuter, double AngleRad)
{
    public double LengthM => ROuter - RInner;
    public double WaistArcM => RInner * AngleRad;
    public double HemArcM => ROuter * AngleRad;
    public double AngleDeg => AngleRad * 180.0 / Math.PI;

    /// <summary>ウエスト周長と開き角から扇を定める。</summary>
    public static SkirtSector FromWaist(double waistCircumferenceM, double flareAngleDeg, double lengthM)
    {
        // Each input must be above 1e-6, which rules out zero and negative values before the
        // division below.
        if (waistCircumferenceM <= 1e-6)
            throw new ArgumentOutOfRangeException(nameof(waistCircumferenceM), "ウエスト周長が0以下です。");
        if (flareAngleDeg <= 1e-6)
            throw new ArgumentOutOfRangeException(nameof(flareAngleDeg), "中心角が0以下です。");
        if (lengthM <= 1e-6)
            throw new ArgumentOutOfRangeException(nameof(lengthM), "丈が0以下です。");

        double angle = flareAngleDeg * Math.PI / 180.0;
        // The inner radius times the angle equals the circumference. For example, a 0.7 m waist
        // with a 180° flare gives rInner = 0.7/π ≈ 0.223 m, and a 0.6 m length then gives ROuter ≈
        // 0.823 m.
        double rInner = waistCircumferenceM / angle;
        return new SkirtSector(rInner, rInner + lengthM, angle);
    }

    /// <summary>ウエスト上の三角形辺の目標長から、端点も含む周方向分割数を定める。</summary>
    public int AngularSegments(double targetWaistEdgeM)
        => Math.Max(24, (int)Math.Round(WaistArcM / Math.Max(targetWaistEdgeM, 1e-6)));

    /// <summary>(周方向 0..1, 径方向 0..1) → 展開座標 (u, v)。原点は裾の中心。</summary>
    public (double U, double V) Uv(double f, double s)
    {
        double half = AngleRad / 2.0;
        double r = RInner + (ROuter - RInner) * s;
        double a = -half + AngleRad * f;
        // At f = 0.5 and s = 1 the result is (0, 0), the hem's centre. The waist centre lands at
        // (0, LengthM), and v grows toward the waist.
        return (r * Math.Sin(a), ROuter - r * Math.Cos(a));
    }

    /// <summary>円錐へ丸めたときの自然の半角。</summary>
    public double NaturalHalfAngleRad => Math.Asin(Math.Min(1.0, AngleRad / (2.0 * Math.PI)));

    /// <summary>自然の半角を上限角で抑えた半角。</summary>
    public double HalfAngleRad(double maxHalfAngleDeg)
        => Math.Min(NaturalHalfAngleRad, maxHalfAngleDeg * Math.PI / 180.0);

    /// <summary>半角 <paramref name="halfAngleRad"/> で丸めたときの、半径あたりの余りの周長。</summary>
    public double SlackCoefficient(double halfAngleRad)
        => AngleRad - 2.0 * Math.PI * Math.Sin(halfAngleRad);

    /// <summary>
    /// 扇上の半径 <paramref name="rFlat"/> の点を半角 <paramref name="halfAngleRad"/> の円錐へ
    /// 丸めたときの、軸からの距離と上端からの下がり。
    /// </summary>
    public (double OutX, double OutZ) Cone(double rFlat, double halfAngleRad)
        => (rFlat * Math.Sin(halfAngleRad), (rFlat - RInner) * Math.Cos(halfAngleRad));

    /// <summary>周方向 0..1 を、中心からの方位角（rad）へ直す。</summary>
    public static double Azimuth(double f) => (f - 0.5) * 2.0 * Math.PI;
}
