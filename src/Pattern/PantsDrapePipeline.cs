/*
 * Turns body measurements and sheet values into a draping input. Options are drafted into panels,
 * the panels are built into a 3D rest shape on a grid, and that shape is repackaged as a
 * WeldedGarment whose triangles are each tagged with one of four pants panels.
 */
using NorroRia.Pattern;

namespace NorroRia.Pattern;

/// <summary>
/// パンツ生成パイプライン。採寸 → 製図 → 休止形状 → ドレープ入力(WeldedGarment)。
/// 三角形は前後左右 4 パネルに割り当てる。
/// </summary>
public static class PantsDrapePipeline
{
    /// <summary>採寸(身体)→ 製図 → 休止形状(3D + 型紙)を生成する。</summary>
    public static (PantsDraft Draft, PantsRestShape RestShape) BuildRestShape(
        BasicTorsoFile body, ResolvedParameters parameters)
    {
        var draft = PantsDrafting.FromBody(body, PantsParameterAdapter.ToOptions(parameters));
        var (legRows, riseRows, columns) = PantsParameterAdapter.ToGrid(parameters);
        // The grid counts shape only the rest mesh, while the draft is returned alongside it for
        // callers that need panel measurements.
        var rest = PantsBuilder.Build(draft, body, legRows, riseRows, columns);
        return (draft, rest);
    }

    /// <summary>休止形状 → ドレープ入力 WeldedGarment。</summary>
    public static WeldedGarment BuildForDrape(BasicTorsoFile body, ResolvedParameters parameters)
    {
        var rest = BuildRestShape(body, parameters).RestShape;
        var idByKey = new Dictionary<string, PanelId>(StringComparer.Ordinal)
        {
            ["front_L"] = PanelId.PantsFrontLeft,
            ["front_R"] = PanelId.PantsFrontRight,
            ["back_L"] = PanelId.PantsBackLeft,
            ["back_R"] = PanelId.PantsBackRight,
        };
        // Every triangle key must be one of the four names in the table, since any other key makes
        // the dictionary lookup throw KeyNotFoundException.
        var trianglePanels = rest.TrianglePanelKeys.Select(key => idByKey[key]).ToArray();
        // Empty collections are passed for the vertex-normal-weight list and both per-panel index
        // maps, so only the vertices, triangles, waist ring and sector panels carry data.
        return new WeldedGarment(
            rest.Vertices,
            rest.Triangles,
            rest.WaistRingIndices,
            Array.Empty<(Vec3 Vertex, Vec3 Normal, double Weight)>(),
            trianglePanels,
            new Dictionary<PanelId, Dictionary<int, (double, double)>>(),
            new Dictionary<PanelId, Dictionary<int, (double, double)>>(),
            rest.SectorPanels());
    }
}
