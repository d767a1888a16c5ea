/*
 * Defines the nested records that ScenePlayer uses for a scripted performance: the timing anchor
 * for each script entry, the entry itself with its optional repeat, blend, weight and speed
 * settings, and the hit found when two points come too close, which can format itself as a
 * one-line summary.
 */
namespace NorroRia.Motion;

public sealed partial class ScenePlayer
{
    private sealed partial record ExpandMemoEntry
    {
    }

    /// <summary>
    /// Records a close contact between PointA and PointB at time T, measured as Cm, within the span
    /// From to To, along with the block on each side.
    /// </summary>
    private sealed record TouchHit(
        double T, string A, string B, string PointA, string PointB, double Cm,
        ChoreoBlock BlockA, ChoreoBlock BlockB, double From, double To)
    {
        public string Describe()
        {
            // InvariantCulture keeps a dot as the decimal separator whatever the device locale, so
            // From 8.5 and To 9 always print as 8.50〜9.00. When a block is null, its motion prints
            // as なし.
            return string.Format(
                System.Globalization.CultureInfo.InvariantCulture,
                "{0:0.00}〜{1:0.00} 秒 {2} と {3} が {4:0.0}cm（{5:0.00} 秒・{6} 対 {7}・{8} 対 {9}）",
                From, To, A, B, Cm, T, PointA, PointB,
                BlockA?.Motion ?? "なし", BlockB?.Motion ?? "なし");
        }
    };

    /// <summary>
    /// JSON の "at" 欄
    /// { "seconds": 8.5, "marker": "chorus", "afterPrevious": false, "offset": 0.25 }
    /// </summary>
    public sealed record At(double? Seconds, string Marker, bool AfterPrevious, double Offset);

    /// <summary>
    /// 表情の台本 1 件
    /// </summary>
    public sealed partial record Entry(
        string Motion, string Expr, At At, string Repeat, int? RepeatCount,
        double? BlendSeconds, double? Weight, double? DurationSeconds,
        string Side = null, double? Speed = null, double? Intensity = null,
        double? FromSeconds = null, bool Over = false);
}
