/*
 * Builds the cloth style of a look: one fabric choice per garment id, written as a JSON object
 * whose entries are FabricChoice.ToJson objects, and read back with Parse. New starts from the
 * choices already stored (null for none) and Fabric sets or replaces one garment's choice.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorroRia.Pattern.Fabric;

/// <summary>服ごとの素材と柄をまとめた布の様式（JSON）を組む。</summary>
public sealed class ClothStyleBuilder
{
    private readonly Dictionary<string, FabricChoice> _fabrics = new(StringComparer.Ordinal);

    /// <summary>いまの服ごとの選び（null なら無し）から始める。</summary>
    public static ClothStyleBuilder New(IReadOnlyDictionary<string, FabricChoice>? fabrics)
    {
        var b = new ClothStyleBuilder();
        if (fabrics != null)
            foreach (var (garment, choice) in fabrics) b._fabrics[garment] = choice;
        return b;
    }

    /// <summary>その服の素材と柄を置き換える。</summary>
    public ClothStyleBuilder Fabric(string garment, FabricChoice choice)
    {
        _fabrics[garment] = choice;
        return this;
    }

    /// <summary>{"服 ID": {material, pattern, …}, …} の文字列。</summary>
    public string ToJson()
    {
        var o = new JsonObject();
        foreach (var (garment, choice) in _fabrics) o[garment] = choice.ToJson();
        return o.ToJsonString();
    }

    /// <summary>ToJson の文字列を服ごとの選びに戻す。読めない項目は飛ばす。</summary>
    public static Dictionary<string, FabricChoice> Parse(string json)
    {
        var dict = new Dictionary<string, FabricChoice>(StringComparer.Ordinal);
        using var doc = JsonDocument.Parse(json);
        foreach (var p in doc.RootElement.EnumerateObject())
            if (FabricCatalog.ParseChoice(p.Value) is { } c) dict[p.Name] = c;
        return dict;
    }
}
