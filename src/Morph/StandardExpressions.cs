/*
 * Reads the bundled expression JSON into a list of name, neutral points, target points and
 * optional extras. Parse picks each expression's neutral from the shared one or from a named one.
 * Points checks each flat coordinate array and packs it into 468 vectors. Extras and Anchors turn
 * the optional fields into extras, or into null when neither is set. A neutral name that is not
 * found, an unknown anchor key or a wrong point count throws InvalidDataException.
 */
using System.Numerics;
using System.Text.Json.Nodes;

namespace NorroRia.Morph;

/// <summary>
/// 標準の表情の静的データ（アプリに同梱した standard_expressions.json）を読む。
/// </summary>
public static class StandardExpressions
{
    public const string AssetFileName = "standard_expressions.json";

    /// <summary>
    /// アプリに同梱した standard_expressions.json の文字列から表情を読む
    /// （landmarks は 468 点 × xyz の平坦な配列）。
    /// </summary>
    public static List<(string Name, Vector3[] Neutral, Vector3[] Target, FaceMorphBuilder.ExpressionExtras? Extras)> Parse(string json)
    {
        var root = JsonNode.Parse(json) ?? throw new InvalidDataException("標準の表情を読めない。");
        // 全表情が共通に使う中立 landmarks
        var neutral = Points(root["neutral"]!["landmarks"]!.AsArray());
        // neutrals は名⇒中立
        var named = (root["neutrals"]?.AsObject() ?? new JsonObject()).ToDictionary(kv => kv.Key, kv => Points(kv.Value!["landmarks"]!.AsArray()));
        return root["expressions"]!.AsArray().Select(e =>
        {
            var name = e!["name"]!.GetValue<string>();
            // 差の中立 = この表情の neutral 名（無ければ共通の中立）
            var neutralName = e["neutral"]?.GetValue<string>();
            // An expression with no neutral field uses the shared neutral. A name that is not
            // among neutrals throws instead of falling back.
            var base_ = neutralName is null ? neutral : named.TryGetValue(neutralName, out var n) ? n : throw new InvalidDataException($"標準の表情「{e["name"]}」の neutral「{neutralName}」が neutrals に無い。");
            return (name, base_, Points(e["landmarks"]!.AsArray()), Extras(e));
        }).ToList();
    }

    /// <summary>オマケは任意。無ければ null。</summary>
    private static FaceMorphBuilder.ExpressionExtras? Extras(JsonNode e)
    {
        var anchors = Anchors(e["anchors"]?.GetValue<string>());
        var forward = e["lip_forward_mm"]?.GetValue<float>() ?? 0;
        // An explicit lip_forward_mm of 0 counts the same as a missing one, so with no anchors the
        // result is null.
        return anchors is not null || forward != 0 ? new FaceMorphBuilder.ExpressionExtras(anchors, forward) : null;
    }

    /// <summary>
    /// オマケの anchors 名⇒頂点列。
    /// </summary>
    private static int[]? Anchors(string? key) => key switch
    {
        null => null,
        "nose_temple_eye" => FaceMorphBuilder.NoseTempleEyeAnchors,
        _ => throw new InvalidDataException($"標準の表情の anchors「{key}」は知らない（nose_temple_eye だけ）。"),
    };

    private static Vector3[] Points(JsonArray array)
    {
        var v = array.Select(n => n!.GetValue<float>()).ToArray();
        // The message divides by 3, so 1401 values are reported as 467 points.
        if (v.Length != 468 * 3) throw new InvalidDataException($"標準の表情の点の数が {v.Length / 3}（468 のはず）。");
        return [.. Enumerable.Range(0, 468).Select(i => new Vector3(v[i * 3], v[i * 3 + 1], v[i * 3 + 2]))];
    }
}
