/*
 * The tag rules of the motion catalogue. A motion's tags may name at most one value on each axis
 * (strength, length, category); other tags, such as the keys chained poses are given, pass
 * through. Info.Category is the motion's category-axis tag, which the scene editor lists by.
 */
using System.Text.Json;

namespace NorroRia.Motion;

public static partial class MotionLibrary
{
    /// <summary>The motion's tags after checking that no axis is named twice; a breach names the motion.</summary>
    private static IReadOnlyList<string>? CheckTagAxes(IReadOnlyList<string>? tags, JsonElement r)
    {
        if (tags == null) return null;
        foreach (var (axis, values) in new[] { ("強さ", TagStrengths), ("長さ", TagLengths), ("分類", TagCategories) })
        {
            var hit = tags.Where(t => values.Contains(t, StringComparer.Ordinal)).Distinct(StringComparer.Ordinal).ToList();
            if (hit.Count > 1)
                throw new InvalidDataException($"{(r.TryGetProperty("name", out var n) ? n.GetString() : "?")} の tags の{axis}は 1 つだけ（{string.Join("・", hit)}）");
        }
        return tags;
    }

    public sealed partial record Info
    {
        /// <summary>The category-axis tag, or null for a motion without one.</summary>
        public string? Category => Tags?.FirstOrDefault(t => TagCategories.Contains(t, StringComparer.Ordinal));
    }
}
