/*
 * The face regions read from face_regions.json: each region has a name, a kind and the landmark
 * corner indices of its polygon. Kinds: "polygon" (the default), "disc" (centerUv + radiusUv) and
 * "ring" (the area of the region named by outer less that of the region named by inner).
 * Contains and BoundsUv answer by region name in canonical UV (v up).
 *
 * File form:
 *   { "regions": [ { "name": "lips_outer", "landmarks": [61, 185, ...] },
 *                  { "name": "lips", "kind": "ring", "outer": "lips_outer", "inner": "lips_inner" },
 *                  { "name": "cheek_left", "kind": "disc", "centerUv": [0.75, 0.45], "radiusUv": 0.07 } ] }
 */
using System.Numerics;
using System.Text.Json.Nodes;

namespace NorroRia;

public sealed class FaceRegionTable
{
    private readonly Dictionary<string, FaceRegion> _regions;

    private FaceRegionTable(Dictionary<string, FaceRegion> regions) => _regions = regions;

    /// <summary>Regions by name.</summary>
    public IReadOnlyDictionary<string, FaceRegion> Regions => _regions;

    /// <summary>Reads the table from the text of face_regions.json.</summary>
    public static FaceRegionTable Parse(string json)
    {
        var root = JsonNode.Parse(json) ?? throw new FormatException("face_regions.json is empty");
        var list = root["regions"]?.AsArray() ?? throw new FormatException("face_regions.json has no regions");
        var regions = new Dictionary<string, FaceRegion>(StringComparer.Ordinal);
        foreach (var node in list)
        {
            if (node is null) continue;
            string name = node["name"]?.GetValue<string>() ?? throw new FormatException("a region has no name");
            string kind = node["kind"]?.GetValue<string>() ?? "polygon";
            int[] landmarks = node["landmarks"]?.AsArray().Select(n => n!.GetValue<int>()).ToArray() ?? [];
            Vector2? center = node["centerUv"]?.AsArray() is { Count: 2 } c
                ? new Vector2(c[0]!.GetValue<float>(), c[1]!.GetValue<float>())
                : null;
            float? radius = node["radiusUv"]?.GetValue<float>();
            regions[name] = new FaceRegion(name, kind, landmarks,
                node["outer"]?.GetValue<string>() ?? "exterior",
                node["inner"]?.GetValue<string>() ?? "interior",
                center, radius, node["note"]?.GetValue<string>());
        }
        return new FaceRegionTable(regions);
    }

    /// <summary>
    /// Whether (u, v) lies in the named region. An unknown name, or a ring whose sides are
    /// unknown, contains nothing.
    /// </summary>
    public bool Contains(string name, float u, float v)
    {
        if (!_regions.TryGetValue(name, out var region)) return false;
        switch (region.Kind)
        {
            case "disc" when region.CenterUv is { } c && region.RadiusUv is { } r:
                return Vector2.DistanceSquared(c, new Vector2(u, v)) <= r * r;
            case "ring":
                if (!_regions.ContainsKey(region.Outer) || !_regions.ContainsKey(region.Inner)) return false;
                return Contains(region.Outer, u, v) && !Contains(region.Inner, u, v);
            default:
                return region.ContainsUv(u, v);
        }
    }

    /// <summary>
    /// The named region's UV box (left, top, right, bottom with top the smaller v). A ring has
    /// the box of its outer region; an unknown name gives the empty box (1, 1, 0, 0).
    /// </summary>
    public (float Left, float Top, float Right, float Bottom) BoundsUv(string name)
    {
        if (!_regions.TryGetValue(name, out var region)) return (1f, 1f, 0f, 0f);
        switch (region.Kind)
        {
            case "disc" when region.CenterUv is { } c && region.RadiusUv is { } r:
                return (c.X - r, c.Y - r, c.X + r, c.Y + r);
            case "ring":
                return region.Outer != name ? BoundsUv(region.Outer) : (1f, 1f, 0f, 0f);
            default:
                return region.BoundsUv();
        }
    }
}
