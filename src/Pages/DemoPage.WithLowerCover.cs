/*
 * WithLowerCover: the items an actor's shells are built from. When the garments the actor wears
 * (as _garmentsWorn recorded them) are known not to cover the lower body, the catalog's lower
 * cover item is added to the list, once; otherwise the caller's list comes back unchanged.
 */
using System.Text.Json.Nodes;
using NorroRia.Appearance;
using NorroRia.Rbfx;

namespace NorroRia.Pages;

public partial class DemoPage
{
    // 下を覆わない服のときに足す品目の id（品目の一覧に定義があるときだけ足す）。
    private const string LowerCoverItemId = "lower_cover";

    /// <summary>殻を作る品目。着ている服が下を覆わないなら、下を覆う品目を足す。</summary>
    private IReadOnlyList<JsonNode> WithLowerCover(SceneAssembler sc, IReadOnlyList<JsonNode> items)
    {
        if (!_garmentsWorn.TryGetValue(sc, out var worn)) return items;
        var garments = worn.Where(g => !string.IsNullOrWhiteSpace(g)).ToList();
        // Without garments the modesty plate covers; with an outfit that covers, nothing is added.
        if (garments.Count == 0 || CoversLower(garments)) return items;
        if (_catalog?.DefinitionOf(LowerCoverItemId) is null) return items;
        if (items.Any(n => AppearanceItem.IdOf(n) == LowerCoverItemId)) return items;
        return [.. items, JsonValue.Create(LowerCoverItemId)!];
    }
}
