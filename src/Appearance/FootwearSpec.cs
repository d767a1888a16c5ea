/*
 * Declares three immutable positional records holding footwear, shaft and boot-trim settings. They
 * carry no logic of their own.
 */
namespace NorroRia.Appearance;

/// <summary>
/// Only the last seven parameters have defaults, so callers must always pass the first six in
/// order.
/// </summary>
public sealed record FootwearSpec(
    double ToeFrom,
    double ToeExtendCm,
    double ToeTaper,
    double SoleThicknessCm,
    double SoleMarginCm,
    ShellMaterial SoleMaterial,
    double TreadDepthCm = 0.0,
    double TreadPitchCm = 1.2,
    double TreadHeightCm = 0.8,
    double SliceCm = 0.5,
    double HeelCm = 0.0,
    double HeelLength = 0.27,
    double BallT = 0.7);

/// <summary>
/// Record equality compares FlareCm, From and FromOffsetCm by value.
/// </summary>
public sealed record ShaftSpec(
    double FlareCm,
    string From,
    double FromOffsetCm);

/// <summary>
/// Record equality compares the StrapsAt array by reference, not element by element.
/// </summary>
public sealed record BootTrimSpec(
    (double FracFromTop, double WrapCmOut)[] StrapsAt,
    double StrapLiftCm,
    double BuckleWidthCm,
    double BuckleHeightCm,
    double BuckleBarCm,
    double BuckleLiftCm,
    double BowSizeCm,
    double BowLiftCm,
    double BowOffsetCm,
    ShellMaterial BowMaterial,
    double CuffHeightCm,
    double CuffWaveCm,
    double CuffAmpCm,
    double CuffFlareCm);
