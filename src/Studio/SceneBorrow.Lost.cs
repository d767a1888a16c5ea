/*
 * Names what the scene being edited gives up when the chosen parts are borrowed: its set (set,
 * overrides, lights), its actors' looks, its camera, or its own content when the borrowed content
 * becomes the base. Only parts the target actually has are named, in the Part order.
 */
using System.Text.Json.Nodes;

namespace NorroRia.Studio;

public static partial class SceneBorrow
{
    /// <summary>選んだ部分を渡すと、今の作品から消える物の名前。</summary>
    public static List<string> Lost(IReadOnlyCollection<Part> parts, JsonObject target)
    {
        var lost = new List<string>();
        foreach (var p in parts.Distinct().OrderBy(p => p))
        {
            bool has = p switch
            {
                Part.Set => SetKeys.Any(target.ContainsKey),
                Part.Actors => ActorCount(target) > 0 && (target["actors"] as JsonArray)!.OfType<JsonObject>().Any(a => LookKeys.Any(a.ContainsKey)),
                Part.Camera => target["camera"] is JsonArray c && c.Count > 0,
                _ => ActorCount(target) > 0,
            };
            if (has) lost.Add(PartName(p));
        }
        return lost;
    }
}
