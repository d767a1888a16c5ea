namespace NorroRia.Pattern;

/// <summary>
/// スカートの休止形状とその始点を1枚ぶん保持する。
/// </summary>
public sealed record SkirtRestShape(
    Vec3[]         Vertices,
    Vec3[]         StartVertices,
    int[][]        Triangles,
    int[]          WaistRingIndices,
    SectorPanelMesh Panel,
    SkirtSector    Sector,
    double         HalfAngleDeg,
    double         NaturalHalfAngleDeg,
    double         CenterXM,
    double         CenterYM,
    double         WaistZM,
    string         Diagnostics);
