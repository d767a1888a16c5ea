/*
 * The blocking plan's own state beside PlanBlockingAsync: the lift tables it clears before each
 * plan, and SitTargets, the keys of the props the scene's actors sit on.
 */
using System.Text.Json.Nodes;

namespace NorroRia.Pages;

public partial class DemoPage
{
    /// <summary>段取りで物に載った人物の持ち上げ（cm、鍵ごと）。</summary>
    private readonly Dictionary<string, float> _blkLift = new();
    /// <summary>持っている間の持ち上げ（cm、鍵ごと）。</summary>
    private readonly Dictionary<string, float> _blkHoldLift = new();

    /// <summary>
    /// 場面で座る先の物の鍵：人物の place と動きにある「sit」（「物の鍵/目印の名前」）の鍵の側。
    /// 読めない JSON なら空。
    /// </summary>
    private static HashSet<string> SitTargets(string sceneJson)
    {
        var keys = new HashSet<string>(StringComparer.Ordinal);
        JsonNode? root;
        try { root = JsonNode.Parse(sceneJson); }
        catch (System.Text.Json.JsonException) { return keys; }
        void Walk(JsonNode? n)
        {
            switch (n)
            {
                case JsonObject o:
                    foreach (var (name, value) in o)
                    {
                        if (name == "sit" && value is JsonValue v && v.TryGetValue(out string? sit)
                            && sit.Split('/') is { Length: 2 } parts)
                            keys.Add(parts[0]);
                        else Walk(value);
                    }
                    break;
                case JsonArray a:
                    foreach (var x in a) Walk(x);
                    break;
            }
        }
        Walk(root?["actors"]);
        return keys;
    }
}
