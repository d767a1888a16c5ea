namespace NorroRia.Appearance;

/// <summary>
/// Two nose pads that hang from the frame to rest on the nose.
/// WidthCm × HeightCm are the outer dimensions of each pad.
/// GapCm is the gap between the two pads. ArmRadiusMm is how thick the little
/// arm tubes are that hold the pads.
/// ArmAngleDeg is each arm's splay off straight-down (0 = straight vertical).
/// Material picks the visual material.
/// </summary>
public sealed record NosePadSpec(
    double WidthCm, double HeightCm, double GapCm,
    double ArmRadiusMm, double ArmAngleDeg, ShellMaterial Material);
