namespace NorroRia.Appearance;

/// <summary>
/// Sizes for the lacing overlay: a corset-style lace threading eyelet rings, finished
/// with a bow.
/// </summary>
public sealed record LacingSpec(
    double ColumnCm,
    double PitchCm,
    double StartBelowTopCm,
    double EndT,
    double LaceWidthCm,
    double LaceLiftCm,
    ShellMaterial LaceMaterial,
    double EyeletRadiusCm,
    double EyeletRingCm,
    int EyeletSegments,
    ShellMaterial EyeletMaterial,
    double BowLoopCm,
    double BowTailCm);
