/*
 * The final parameter values of one garment, keyed by parameter key (ordinal) and kept as raw
 * JSON. GetNumber/GetBool read one value; without a fallback a missing or mistyped key throws,
 * with one the fallback is returned. ToManifestValues copies the values for a saved manifest.
 */
using System.Text.Json;

namespace NorroRia.Pattern;

public sealed class ResolvedParameters
{
    public ResolvedParameters(IReadOnlyDictionary<string, JsonElement> values)
    {
        Values = new Dictionary<string, JsonElement>(values, StringComparer.Ordinal);
    }

    public IReadOnlyDictionary<string, JsonElement> Values { get; }

    public double GetNumber(string key)
    {
        if (Values.TryGetValue(key, out JsonElement e) && e.ValueKind == JsonValueKind.Number) return e.GetDouble();
        throw new KeyNotFoundException($"数値パラメータ '{key}' がありません。");
    }

    public double GetNumber(string key, double fallback) =>
        Values.TryGetValue(key, out JsonElement e) && e.ValueKind == JsonValueKind.Number ? e.GetDouble() : fallback;

    public bool GetBool(string key, bool fallback) =>
        Values.TryGetValue(key, out JsonElement e)
            ? e.ValueKind switch { JsonValueKind.True => true, JsonValueKind.False => false, _ => fallback }
            : fallback;

    public Dictionary<string, object> ToManifestValues()
    {
        var d = new Dictionary<string, object>(StringComparer.Ordinal);
        foreach (var (k, v) in Values) d[k] = v.Clone();
        return d;
    }
}
