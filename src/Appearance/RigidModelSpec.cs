using System.Collections.Generic;

namespace NorroRia.Appearance;

/// <summary>
/// One GLB model and the head proportions it was blocked out against.
/// </summary>
public sealed record RigidModelSpec(string Glb, double UnitsToCm, double FitHeadWidthCm, string Anchor,
    double[] OffsetCm, Dictionary<string, ShellMaterial> PartMaterials);

/// <summary>
/// How hair is hidden under a fitted style: the hide mode, the crown part and a margin in centimetres.
/// </summary>
public sealed record HairHideSpec(string Mode, string CrownPart, double MarginCm);
