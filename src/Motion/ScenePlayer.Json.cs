/*
 * Small readers of scene JSON shared by the parsers: a string or number property with a fallback,
 * an optional string, a string list written as one string or as an array, and a float with a
 * default. Each reads only an object's own property and treats any other kind as absent, except
 * the list reader, which refuses an array holding something other than strings. Colours are read
 * as "#rrggbb" or as three numbers in 0–1.
 */
using System.Text.Json;

namespace NorroRia.Motion;

public sealed partial class ScenePlayer
{
    static bool Prop(JsonElement el, string name, out JsonElement v)
    {
        v = default;
        return el.ValueKind == JsonValueKind.Object && el.TryGetProperty(name, out v);
    }

    /// <summary>The string property, or null when it is absent or not a string.</summary>
    static string? Str(JsonElement el, string name)
        => Prop(el, name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>The number property, or null when it is absent or not a number.</summary>
    static double? Num(JsonElement el, string name)
        => Prop(el, name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;

    /// <summary>The number property, or <paramref name="fallback"/>.</summary>
    static double Num(JsonElement el, string name, double fallback) => Num(el, name) ?? fallback;

    /// <summary>Same as <see cref="Str"/>, for the choreo reader.</summary>
    static string? StringProp(JsonElement el, string name) => Str(el, name);

    /// <summary>A list written as one string or as an array of strings; null when absent.</summary>
    static IReadOnlyList<string>? StringListProp(JsonElement el, string name)
    {
        if (!Prop(el, name, out var v) || v.ValueKind == JsonValueKind.Null) return null;
        if (v.ValueKind == JsonValueKind.String) return new[] { v.GetString()! };
        if (v.ValueKind != JsonValueKind.Array)
            throw new FormatException($"{name} は文字列か文字列の列");
        var list = new List<string>();
        foreach (var x in v.EnumerateArray())
        {
            if (x.ValueKind != JsonValueKind.String) throw new FormatException($"{name} の中は文字列だけ");
            list.Add(x.GetString()!);
        }
        return list;
    }

    /// <summary>The number property as a float, or <paramref name="fallback"/>.</summary>
    static float ValueAnd(JsonElement el, string name, float fallback) => (float)(Num(el, name) ?? fallback);

    /// <summary>A garment-motion name: a string, or null for JSON null.</summary>
    static string? GarmentName(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.String => e.GetString(),
        JsonValueKind.Null => null,
        _ => throw new FormatException("garment_motion の名前は文字列"),
    };

    /// <summary>"#rrggbb" or [r, g, b] in 0–1 as a linear colour; null for anything else.</summary>
    public static (float R, float G, float B)? ParseColor(JsonElement e)
    {
        if (e.ValueKind == JsonValueKind.String && e.GetString() is { Length: 7 } hex && hex[0] == '#'
            && int.TryParse(hex.AsSpan(1), System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out var c))
            return (((c >> 16) & 255) / 255f, ((c >> 8) & 255) / 255f, (c & 255) / 255f);
        if (e.ValueKind == JsonValueKind.Array && e.GetArrayLength() == 3)
        {
            var v = new float[3];
            int i = 0;
            foreach (var x in e.EnumerateArray())
            {
                if (x.ValueKind != JsonValueKind.Number) return null;
                var d = x.GetDouble();
                if (d < 0 || d > 1) return null;
                v[i++] = (float)d;
            }
            return (v[0], v[1], v[2]);
        }
        return null;
    }

    /// <summary>How far a line's window moves: its own shift when shifted windows are asked for.</summary>
    static double LineShift(ScriptLine line, bool shifted) => shifted ? line.ShiftSeconds : 0;
}
