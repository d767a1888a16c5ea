/*
 * Defines the JSON shape of an exported root-panel mesh: one front and one back panel, each with
 * an object name, declared counts, vertex coordinate arrays and triangle index arrays, all
 * required when deserialized with System.Text.Json.
 */
using System.Text.Json.Serialization;

namespace NorroRia.Pattern;

/// <summary>
/// ルートパネル型紙の3DメッシュJSON。
/// </summary>
public sealed class PanelMeshFile
{
    [JsonPropertyName("panels")]
    public required PanelMeshPair Panels { get; init; }
}

public sealed class PanelMeshPair
{
    [JsonPropertyName("front")]
    public required PanelMesh Front { get; init; }

    [JsonPropertyName("back")]
    public required PanelMesh Back { get; init; }
}

public sealed class PanelMesh
{
    [JsonPropertyName("object_name")]
    public required string ObjectName { get; init; }

    [JsonPropertyName("vertex_count")]
    public required int VertexCount { get; init; }

    [JsonPropertyName("triangle_count")]
    public required int TriangleCount { get; init; }

    /// <summary>
    /// Each entry holds one vertex's coordinates; nothing here checks the array length against
    /// VertexCount.
    /// </summary>
    [JsonPropertyName("vertices")]
    public required double[][] Vertices { get; init; }

    /// <summary>
    /// Each entry lists indices into Vertices for one triangle.
    /// </summary>
    [JsonPropertyName("triangles")]
    public required int[][] Triangles { get; init; }
}
