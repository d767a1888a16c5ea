/*
 * Parses a body seed JSON stream into vertex positions, index values, named number lists from
 * base_empties and a native height. body_mesh with numeric positions and indices arrays is
 * required, and when it is missing or malformed an InvalidDataException or a JSON error is thrown.
 * base_empties and metadata.height_cm are optional and default to an empty map and 0.
 */
using System.Text.Json;

namespace NorroRia.Pattern;

/// <summary>
/// 身体同梱の .rbfxseed の JSON から体表面メッシュを読む。
/// </summary>
public static class BodySeedMesh {
    /// <summary>
    /// 身体シードの JSON を読む。
    /// </summary>
    /// <param name="seedJson">rbfxseed の JSON。</param>
    public static Result Load(Stream seedJson) {
        // All values are copied into arrays before returning, because the parsed document is
        // disposed when Load ends.
        using var document = JsonDocument.Parse(seedJson);
        var root = document.RootElement;
        if (!root.TryGetProperty("body_mesh", out var mesh)) {
            throw new InvalidDataException("rbfxseed に body_mesh がありません。");
        }
        var positions = ReadDoubleArray(mesh, "positions");
        if (positions.Length % 3 != 0) {
            throw new InvalidDataException("body_mesh.positions の要素数が3の倍数ではありません。");
        }
        // Positions are flat x, y, z triples, so 9 numbers give 3 vertices.
        var vertices = new Vec3[positions.Length / 3];
        for (var i = 0; i < vertices.Length; i++) {
            vertices[i] = new Vec3(positions[i * 3], positions[i * 3 + 1], positions[i * 3 + 2]);
        }
        var rawIndices = ReadDoubleArray(mesh, "indices");
        var indices = new uint[rawIndices.Length];
        for (var i = 0; i < rawIndices.Length; i++) {
            // Each index is read as a double and then cast, so 7.0 becomes 7.
            indices[i] = (uint)rawIndices[i];
        }
        // 名前 → base_empties の数値列。
        var baseEmpties = new Dictionary<string, double[]>(StringComparer.Ordinal);
        if (
            root.TryGetProperty("base_empties", out var emptyChild)
            && emptyChild.ValueKind == JsonValueKind.Object
        ) {
            foreach (var property in emptyChild.EnumerateObject()) {
                // Entries that are not arrays are skipped, and non-numeric items inside an array
                // are dropped, so [1, "a", 2] gives [1, 2].
                if (property.Value.ValueKind == JsonValueKind.Array) {
                    baseEmpties[property.Name] = [
                        .. property.Value.EnumerateArray()
                            .Where(element => element.ValueKind == JsonValueKind.Number)
                            .Select(element => element.GetDouble())
                    ];
                }
            }
        }
        var nativeHeight = 0.0;
        if (
            root.TryGetProperty("metadata", out var metadata)
            && metadata.TryGetProperty("height_cm", out var heightElement)
            && heightElement.ValueKind == JsonValueKind.Number
        ) {
            // A height that is missing or not a number leaves 0.
            nativeHeight = heightElement.GetDouble();
        }
        return new Result(vertices, indices, baseEmpties, nativeHeight);
    }

    private static double[] ReadDoubleArray(JsonElement parent, string name) {
        if (!parent.TryGetProperty(name, out var arrayElement) || arrayElement.ValueKind != JsonValueKind.Array) {
            throw new InvalidDataException($"rbfxseed の body_mesh.{name} がありません。");
        }
        var values = new double[arrayElement.GetArrayLength()];
        var i = 0;
        foreach (var element in arrayElement.EnumerateArray()) {
            // GetDouble throws on a non-numeric element, so unlike base_empties, these arrays must
            // be all numbers.
            values[i++] = element.GetDouble();
        }
        return values;
    }

    /// <param name="BaseEmpties">名前 → base_empties の数値列</param>
    public sealed record Result(
        Vec3[] Vertices,
        uint[] Indices,
        Dictionary<string, double[]> BaseEmpties,
        double NativeHeightCm
    );
}
