namespace NorroRia.Pattern;

/// <summary>
/// ドレスのスカートの型紙。扇（<c>Sector</c>）と分割数（<paramref name="AngularSegments"/> ✕<paramref name="RadialSegments"/>）を持つ。
/// </summary>
public sealed record DressSkirtDraft(
    SkirtSector Sector,
    int AngularSegments,
    int ColumnsPerHemSegment,
    int RadialSegments,
    int PleatCount,
    double BodiceHemPatternM,
    double BodiceHemSpaceM)
{
    /// <summary>スカートの網を一周する列の数＝裾の区間数×区間あたりの列数。</summary>
    public int SkirtColumns => AngularSegments * ColumnsPerHemSegment;
}
