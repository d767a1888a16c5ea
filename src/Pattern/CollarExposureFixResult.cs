/*
 * Holds collar-stand exposure statistics and formats them as one Japanese summary message.
 */
namespace NorroRia.Pattern;

/// <summary>CollarExposureFix の統計。</summary>
public sealed record CollarExposureFixResult(
    double Before, double After, double Total, int Moved, double MaxMoveCm, double MinBodyGapCm,
    int Lifted = 0, double MaxLiftCm = 0)
{
    public override string ToString()
    {
        // The lift clause appears only when points were lifted; multiplying by 10 turns
        // centimetres into millimetres.
        string lift = Lifted > 0 ? $"／沈んだ上襟{Lifted}点を最大{MaxLiftCm * 10:F1}mm外へ" : string.Empty;
        return $"台襟の露出 {Before:F1}→{After:F1}/{Total:F0}cm²（{After * 100 / Total:F0}%、{Moved}点を最大{MaxMoveCm * 10:F1}mm内側へ、体まで最小{MinBodyGapCm:F2}cm{lift}）";
    }
}
