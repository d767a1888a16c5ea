/*
 * Builds the item catalogue once from the app package. LoadAsync reads the items index, opens one
 * JSON file per listed id, checks each definition's schema and id, and keeps them in a dictionary
 * that the instance afterwards only reads. Lookups go through DefinitionOf, and Resolve and Get
 * pass that lookup to AppearanceItem.Resolve, so an id without a definition resolves however that
 * method treats a missing one.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Maui.Storage;

namespace NorroRia.Appearance;

/// <summary>
/// 外見の品目：定義（部材の組み）の目録を、アプリ同梱の資源（<c>appearance/</c>）から読む。
///
/// 問は「どちらが正か」だった——外側が正／定義が正の二択で同じ形を行き来していた。
/// 目録はそれに答える：頭装飾の定義は 資源 にある。アプリはその器と使い方を持つ
/// （<see cref="AppearanceItem"/> が器）。定義が無い品目は、
/// 正当な空集合として none に戻る——静かな判定。
/// </summary>
public sealed class AppearanceItemCatalog
{
    /// <summary>
    /// Keyed ordinally by item id, so ids are case-sensitive; it is filled only by LoadAsync and
    /// never changed afterwards.
    /// </summary>
    private readonly Dictionary<string, JsonObject> _definitions;

    private AppearanceItemCatalog(Dictionary<string, JsonObject> definitions)
        => _definitions = definitions;

    /// <summary>品目 id（索引の順）。</summary>
    public IReadOnlyList<string> Ids => _definitions.Keys.ToList();

    /// <summary>id の定義。無ければ null。</summary>
    public JsonObject? DefinitionOf(string id)
        => _definitions.GetValueOrDefault(id);

    /// <summary>設定上の値（id か 定義の JSON）から器を解決する。</summary>
    public AppearanceItem Resolve(JsonNode reference) => AppearanceItem.Resolve(reference, DefinitionOf);

    /// <summary>id から器を解決する（無い id は none 相当）。</summary>
    public AppearanceItem Get(string id) => Resolve(JsonValue.Create(id)!);

    /// <summary>同梱資源から目録を組み立てる（index.json の品目を読む）。
    /// 索引は硬い前提：同梱資源に在る。</summary>
    public static async Task<AppearanceItemCatalog> LoadAsync()
    {
        var definitions = new Dictionary<string, JsonObject>(StringComparer.Ordinal);
        await using var index = await FileSystem.OpenAppPackageFileAsync("appearance/items/index.json");
        using var doc = await JsonDocument.ParseAsync(index);
        foreach (var entry in doc.RootElement.GetProperty("items").EnumerateArray())
        {
            string id = entry.GetString() ?? "";
            // Null or empty index entries are skipped rather than opening a file named only
            // ".json".
            if (id.Length == 0) continue;
            await using var stream = await FileSystem.OpenAppPackageFileAsync("appearance/items/" + id + ".json");
            // コメント許可・末尾カンマ許可で読む──定義はテキスト資源だから。
            var node = await JsonNode.ParseAsync(stream, null,
                new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            if (node is not JsonObject def) throw new FormatException($"品目 {id} の定義がオブジェクトでない");
            // Both checks run before a definition is stored, so one bad file makes the whole load
            // throw and no partial catalogue is returned; an id listed twice keeps the last
            // definition read.
            if (def["schema"]?.GetValue<string>() != "atoi-item-1")
                throw new FormatException($"品目 {id} の schema が atoi-item-1 でない");
            if (def["id"]?.GetValue<string>() != id)
                throw new FormatException($"品目 {id} の定義の id が合わない（{def["id"]}）");
            definitions[id] = def;
        }
        return new AppearanceItemCatalog(definitions);
    }
}
