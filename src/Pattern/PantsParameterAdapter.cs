/*
 * Reads pants sheet values by fixed key and turns them into drafting options and grid division
 * counts. Both methods are pure and read the same keys on every call. The rest-shape pipeline and
 * the pattern component call them side by side.
 */
using NorroRia.Pattern;

namespace NorroRia.Pattern;

/// <summary>ResolvedParameters(Ch.06 のシート値)→ PantsOptions / 格子分割数。</summary>
public static class PantsParameterAdapter
{
    /// <summary>
    /// Each option is copied straight through except the crotch curve segment count, which is
    /// rounded and clamped to at least 2. ToGrid likewise clamps leg and rise rows to at least 2
    /// and columns to at least 4, so a sheet value of 0 still yields a usable grid.
    /// </summary>
    public static PantsOptions ToOptions(ResolvedParameters parameters) => new()
    {
        HemAboveAnkleCm = parameters.GetNumber("pants.hemAboveAnkle"),
        HipAboveCrotchCm = parameters.GetNumber("pants.hipAboveCrotch"),
        HipEaseCm = parameters.GetNumber("pants.hipEase"),
        ThighEaseCm = parameters.GetNumber("pants.thighEase"),
        WaistRatio = parameters.GetNumber("pants.waistRatio"),
        KneeScale = parameters.GetNumber("pants.kneeScale"),
        HemToKneeRatio = parameters.GetNumber("pants.hemToKneeRatio"),
        FrontBackHipShiftCm = parameters.GetNumber("pants.frontBackHipShift"),
        FrontCrotchExtDivisor = parameters.GetNumber("pants.frontCrotchExtDivisor"),
        BackCrotchExtDivisor = parameters.GetNumber("pants.backCrotchExtDivisor"),
        CrotchDropCm = parameters.GetNumber("pants.crotchDrop"),
        CrotchTubeEaseCm = parameters.GetNumber("pants.crotchTubeEase"),
        BackRiseCm = parameters.GetNumber("pants.backRise"),
        CrotchCurveSegments = Math.Max(2, (int)Math.Round(parameters.GetNumber("pants.crotchCurveSegments"))),
    };

    /// <summary>(legRows, riseRows, columns) の格子分割数。</summary>
    public static (int LegRows, int RiseRows, int Columns) ToGrid(ResolvedParameters parameters) =>
        (Math.Max(2, (int)Math.Round(parameters.GetNumber("pants.legRows"))),
         Math.Max(2, (int)Math.Round(parameters.GetNumber("pants.riseRows"))),
         Math.Max(4, (int)Math.Round(parameters.GetNumber("pants.columns"))));
}
