/*
 * Reads the performer references of a received pack: the actor_packs list of its manifest, each
 * with the actor id, the performer zip's URL (relative to the pack), size, SHA-256, the private
 * items it brings and the starter face and makeup used until it is installed. Entries missing a
 * field are skipped.
 */
namespace NorroRia.Presentation;

using System.Text.Json;
using System.Text.Json.Nodes;

public static partial class PresActor
{
    /// <summary>受け取った包み（key）の manifest にある演者への参照。無い・読めない時は空。</summary>
    public static List<Ref> RefsOf(string key)
    {
        var list = new List<Ref>();
        var path = Path.Combine(PresPack.ReceivedDir, key, "manifest.json");
        if (!File.Exists(path)) return list;
        try
        {
            if (JsonNode.Parse(File.ReadAllText(path))?["actor_packs"] is not JsonArray packs) return list;
            foreach (var o in packs.OfType<JsonObject>())
            {
                var actor = o["actor"]?.GetValue<string>();
                var url = o["url"]?.GetValue<string>();
                var sha = o["sha256"]?.GetValue<string>();
                if (actor is null || url is null || sha is null || o["size"] is not JsonValue sv || !sv.TryGetValue<long>(out var size))
                    continue;
                var items = (o["items"] as JsonArray ?? []).OfType<JsonObject>()
                    .Select(i => new ItemRef(i["kind"]?.GetValue<string>() ?? "", i["id"]?.GetValue<string>() ?? "", i["hash"]?.GetValue<string>() ?? ""))
                    .Where(i => i.Kind.Length > 0 && i.Id.Length > 0 && i.Hash.Length > 0)
                    .ToList();
                var fb = o["fallback"] as JsonObject;
                list.Add(new Ref(actor, url, size, sha, items,
                    fb?["face"]?.GetValue<string>() ?? "", fb?["makeup"]?.GetValue<string>() ?? ""));
            }
        }
        catch (Exception ex) when (ex is JsonException or IOException or InvalidOperationException or FormatException) { }
        return list;
    }
}
