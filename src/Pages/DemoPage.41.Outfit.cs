/*
 * FallbackOutfitAsync: when an outfit cannot be made for a body, the other outfit that body can
 * wear (from the bundled and workshop outfit lists, which keep only outfits covering the lower
 * body), in the lists' own order. DressedGarmentsAsync keeps the garments when the body's
 * outfit list holds them (or the body has no list), and otherwise dresses the body's first outfit.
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

    /// <summary>体型が着られる組。今の組が体型の一覧に無ければ一覧の最初の組（同じなら同じ一覧をそのまま返す）。</summary>
    private async Task<IReadOnlyList<string>> DressedGarmentsAsync(string bodyId, IReadOnlyList<string> garments,
        IReadOnlyList<JsonNode>? items, string label)
    {
        var map = await OutfitsByBodyAsync();
        string current = string.Join("+", garments.Where(g => !string.IsNullOrWhiteSpace(g)));
        // A body with no outfit list, or no garments at all, keeps what it has.
        if (current.Length == 0 || !map.TryGetValue(bodyId, out var sets) || sets.Count == 0 || sets.Contains(current))
            return garments;
        Log($"[Dress] {label}：衣服 {current} は体型 {bodyId} に着られないので {sets[0]}（小物 {items?.Count ?? 0} はそのまま）");
        return sets[0].Split('+', StringSplitOptions.RemoveEmptyEntries);
    }
}
