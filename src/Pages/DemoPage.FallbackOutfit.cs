/*
 * FallbackOutfitAsync: when an outfit cannot be made for a body, the other outfit that body can
 * wear (from the bundled and workshop outfit lists, which keep only outfits covering the lower
 * body), in the lists' own order.
 */
using System.Text.Json.Nodes;

namespace NorroRia.Pages;

public partial class DemoPage
{
    /// <summary>体型に合う、下を覆う別の組。体型が無いか、別の組が無ければ null。</summary>
    private static async Task<IReadOnlyList<string>?> FallbackOutfitAsync(string? bodyId, IReadOnlyList<string> garments)
    {
        if (bodyId is null) return null;
        var map = await OutfitsByBodyAsync();
        if (!map.TryGetValue(bodyId, out var sets)) return null;
        string current = string.Join("+", garments.Where(g => !string.IsNullOrWhiteSpace(g)));
        string? other = sets.FirstOrDefault(s => s != current);
        return other?.Split('+', StringSplitOptions.RemoveEmptyEntries);
    }
}
