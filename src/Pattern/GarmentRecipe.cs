/*
 * Describes one garment recipe for System.Text.Json: its id and display name, version numbers,
 * the parameter modules whose definitions it offers, the pattern components run in pipeline order,
 * and the recipe's own overrides of module defaults.
 */
using System.Text.Json;

namespace NorroRia.Pattern;

public sealed class GarmentRecipe
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public int Version { get; init; } = 1;
    public int ParameterSchemaVersion { get; init; } = 1;
    public string[] Modules { get; init; } = [];
    public string[] Pipeline { get; init; } = [];
    public Dictionary<string, JsonElement> Overrides { get; init; } = new(StringComparer.Ordinal);
}
