namespace NorroRia.Appearance;

/// <summary>
/// A garter-belt decoration: a horizontal belt band plus a few straps at the given angles.
/// <see cref="HideUnderCloth"/> controls whether the parts are hidden under the cloth.
/// </summary>
public sealed record GarterSpec(
    HeightBound BeltTop,
    double BeltHeightCm,
    double BeltLiftCm,
    HeightBound StrapBottom,
    double StrapWidthCm,
    double StrapLiftCm,
    double[] StrapAnglesDeg,
    bool HideUnderCloth = true);
