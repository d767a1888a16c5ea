namespace NorroRia.Appearance;

/// <summary>엠보스를 다른 재료로 하는, 위쪽 띠(도식 밑변을 모두 덮음)의 모양.</summary>
/// <param name="HeightCm">높이.</param>
/// <param name="Material">띠와, 그 아래 나머지가 살 재료.</param>
public sealed record TopBandSpec(double HeightCm, ShellMaterial Material);
