/*
 * DressedGarmentsAsync: the garments an actor is dressed in. An outfit that does not cover the
 * lower body is swapped for the other outfit that body can wear (FallbackOutfitAsync); when there
 * is none, or the outfit already covers it, the caller's list comes back as the same instance, so
 * callers can tell a swap by reference.
 */
using System.Text.Json.Nodes;

namespace NorroRia.Pages;

public partial class DemoPage
{
    /// <summary>着せる組。下を覆わない組なら、体型に合う下を覆う別の組に替える。</summary>
    private async Task<IReadOnlyList<string>> DressedGarmentsAsync(string bodyId, IReadOnlyList<string> garments, IReadOnlyList<JsonNode> items, string who)
    {
        var worn = garments.Where(g => !string.IsNullOrWhiteSpace(g)).ToList();
        // No garments at all is left as it is: the modesty plate covers that case.
        if (worn.Count == 0) return garments;
        await EnsureLowerCoverKnownAsync(worn);
        if (CoversLower(worn)) return garments;
        var other = await FallbackOutfitAsync(bodyId, garments);
        if (other is null) return garments;
        Log($"[Dress] {who} 衣服 {string.Join("+", worn)} は下を覆わない（品目 {items.Count}）→ {string.Join("+", other)} で着せる");
        return other;
    }
}
