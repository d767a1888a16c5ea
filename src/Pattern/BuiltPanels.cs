/*
 * Bundles every output of one panel build into a single immutable value, so mesh data, edge
 * indices and measured points travel together.
 */
namespace NorroRia.Pattern
{
    /// <summary>
    /// Positional record equality compares each array member by reference, so two records holding
    /// separate arrays with identical contents are unequal.
    /// </summary>
    public sealed record BuiltPanels(
        Vec3[] FrontVertices,
        int[][] FrontTriangles,
        Vec3[] BackVertices,
        int[][] BackTriangles,
        string DiagnosticsText,
        int[] FrontArmholeVertexIndices,
        int[] BackArmholeVertexIndices,
        double NeckEdgeX,
        double NeckEdgeZ,
        int FrontSnpLeftIndex,
        int FrontSnpRightIndex,
        int BackSnpLeftIndex,
        int BackSnpRightIndex,
        int[] FrontNecklineMarginVertexIndices,
        int[] BackNecklineMarginVertexIndices,
        Vec3 ShoulderPointRight,
        (Vec3 front, Vec3 back)[] ShoulderOffsetSegments,
        (double sectionZ, (double signed, double physicalClearance)[] clearances)[] ClearanceSections,
        double UnderarmZ,
        Vec3[] ShoulderDividePoints);
}
