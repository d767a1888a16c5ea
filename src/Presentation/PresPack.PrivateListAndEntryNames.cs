/*
 * The private-item list of a received pack (private.json: kind, id, hash, size per item), read
 * back as PrivateItems, and the entry-name rule that every ZIP entry and every file a scene names
 * must pass before anything is opened: relative, forward slashes only, no empty, "." or ".."
 * segment, no drive colon and no control characters.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorroRia.Presentation;

public static partial class PresPack
{
    /// <summary>受け取った物の私物の目録を読む。無い・読めない時は空。</summary>
    internal static List<PrivateItem> ReadPrivateList(string key)
    {
        var list = new List<PrivateItem>();
        var path = Path.Combine(ReceivedDir, key, PrivateListFileName);
        if (!File.Exists(path)) return list;
        try
        {
            if (JsonNode.Parse(File.ReadAllText(path))?["items"] is not JsonArray items) return list;
            foreach (var n in items.OfType<JsonObject>())
            {
                var kind = n["kind"]?.GetValue<string>();
                var id = n["id"]?.GetValue<string>();
                var hash = n["hash"]?.GetValue<string>();
                // An entry with an unknown kind or a bad id could point outside the shared store,
                // so it is skipped.
                if (kind is null || id is null || hash is null || !PrivateKinds.Contains(kind)) continue;
                if (BadEntryName(id) != null || id.Contains('/') || BadEntryName(hash) != null || hash.Contains('/')) continue;
                list.Add(new PrivateItem(kind, id, hash, n["size"]?.GetValue<long>() ?? 0));
            }
        }
        catch (Exception ex) when (ex is JsonException or IOException or InvalidOperationException or FormatException) { }
        return list;
    }

    /// <summary>包みの項目の名前として使えない理由（使えれば null）。</summary>
    public static string? BadEntryName(string name)
    {
        if (string.IsNullOrEmpty(name)) return "空の名前";
        if (name.Any(char.IsControl)) return "制御文字";
        if (name.Contains('\\')) return "逆斜線";
        if (name.StartsWith('/')) return "絶対の位置";
        if (name.Contains(':')) return "ドライブの印";
        foreach (var seg in name.TrimEnd('/').Split('/'))
        {
            if (seg.Length == 0) return "空の段";
            if (seg is "." or "..") return "上をたどる段";
        }
        return null;
    }
}
