/*
 * Describes a garment module for System.Text.Json: an id, a schema version defaulting to 1, and
 * adjustable parameters, each with a label, a type defaulting to "number", optional numeric bounds
 * and step, choice options, a group and help text.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
namespace NorroRia.Pattern;
public sealed class ParameterDefinition
{
    public string Key { get; init; } = string.Empty;
    public string Label { get; init; } = string.Empty;
    public string Type { get; init; } = "number";
    /// <summary>
    /// Kept as raw JSON so the default can take whatever form the declared Type needs.
    /// </summary>
    public JsonElement Default { get; init; }
    public string Unit { get; init; } = string.Empty;
    public double? Min { get; init; }
    public double? Max { get; init; }
    public double? Step { get; init; }
    public string[] Options { get; init; } = [];
    public string Group { get; init; } = string.Empty;
    public bool Advanced { get; init; }
    public string Help { get; init; } = string.Empty;
}
public sealed class GarmentModule
{
    public int SchemaVersion { get; init; } = 1;
    public string Id { get; init; } = string.Empty;
    public ParameterDefinition[] Parameters { get; init; } = [];
}
