/*
 * Holds a collar as a stand sector and a fall sector with opening, angle and notch settings, and
 * derives the end cut depth and two radius ratios from them.
 */
namespace NorroRia.Pattern;

/// <summary>
/// 襟のパターン。台襟（Stand）と外襟（Fall）の2つの扇形で組む。
/// </summary>
public sealed record CollarSpec(CollarSector Stand, CollarSector Fall)
{
    /// <summary>端の切り込み量（m）。s は 0〜1 に丸め、幅 × s × tan(傾き) を返す。
    /// 傾きか幅が 0 以下なら 0。</summary>
    public static double EndCutM(double s, double endWidthM, double tiltRad)
    {
        if (tiltRad <= 0.000000001 || endWidthM <= 0.000000001)
            return 0;
        // For example, width 0.1 m, s 0.5 and tilt π/4 give 0.1 × 0.5 × 1 = 0.05 m, and an s of
        // 1.7 counts as 1.
        return endWidthM * Math.Clamp(s, 0, 1) * Math.Tan(tiltRad);
    }

    public bool SplitFall { get; init; }

    public double FrontOpeningM { get; init; }

    public double StandFrontOpeningM { get; init; }

    public double GorgeAngleRad { get; init; }

    public double NotchWidthM { get; init; }

    // 台襟の内外の反りの比。
    public double FoldRatio => Stand.ROuter <= 0.000000001 ? 1 : Stand.RInner / Stand.ROuter;
    // 台襟の比に外襟の外内の比を掛けた値。
    public double EdgeRatio => Fall.RInner <= 0.000000001 ? FoldRatio : FoldRatio * Fall.ROuter / Fall.RInner;
}
