/*
 * Reads and writes a makeup setting as JSON and its brush masks as PNG, and derives short hashes
 * from both. Parse rebuilds the setting from a JSON tree and fills every absent key with a fixed
 * default. ToJson builds a fresh tree in a fixed key order and leaves out values that Parse would
 * restore as defaults. WriteStroke and ReadStroke move a square single-channel mask to and from a
 * grey, opaque image. ComputeCacheKey hashes the face texture file together with ToJson's exact
 * text, so the key depends on that text staying byte-stable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorroRia;

/// <summary>
/// メイク設定の直列化。作業場がこれを書き、常駐ビューアがこれを読む。
///
/// <para>
/// JSON を自分で組み立てているのは、生成もバイト列も決定的にするため。
/// </para>
/// </summary>
public static class MakeupSettingIo
{
    static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

    /// <summary>設定 JSON をメモリから読む（破損は例外。黙って既定値に倒さない）。</summary>
    public static MakeupSetting Parse(string json)
    {
        // A JSON null root reaches the throw below, while a root of another kind fails earlier,
        // inside AsObject.
        var root = JsonNode.Parse(json)?.AsObject()
                   ?? throw new InvalidDataException("setting.json を読めない。");

        // A missing schemaVersion reads as 0 and is accepted; only versions above 1 are refused.
        int version = root["schemaVersion"]?.GetValue<int>() ?? 0;
        if (version > 1)
        {
            // 古い exe が新しい設定を開く取り違え。パスは添えない。
            throw new InvalidDataException(
                $"メイク設定の版 {version} はこのアプリ（版 {1}）より新しい。");
        }

        var layers = new List<MakeupLayer>();
        // A missing layers key yields no layers, and null entries in the array are skipped rather
        // than becoming empty layers.
        foreach (var node in root["layers"]?.AsArray() ?? new JsonArray())
        {
            var l = node?.AsObject();
            if (l is null) continue;
            // Each absent key falls back to a fixed default, and line, glitter, gloss and
            // cornerFade are created only when their key holds an object. The three colour
            // adjustments stay null when absent, so "leave untouched" stays distinct from 0.
            // Optical is deep-cloned, so the layer owns a detached node instead of one still
            // parented inside this parsed tree.
            var layer = new MakeupLayer
            {
                Id = l["id"]?.GetValue<string>() ?? "",
                Type = l["type"]?.GetValue<string>() ?? "",
                Enabled = l["enabled"]?.GetValue<bool>() ?? true,
                Regions = l["regions"]?.AsArray()?.Select(n => n!.GetValue<string>()).ToArray()
                    ?? Array.Empty<string>(),
                Color = l["color"]?.GetValue<string>(),
                Opacity = l["opacity"]?.GetValue<float>() ?? 1f,
                Blend = l["blend"]?.GetValue<string>() ?? "normal",
                Feather = l["feather"]?.GetValue<float>() ?? 0f,
                Offset = ReadPair(l["offset"]),
                Scale = ReadPair(l["scale"]),
                Rotate = l["rotate"]?.GetValue<float>() ?? 0f,
                Line = l["line"]?.AsObject() is { } li
                    ? new MakeupLine
                    {
                        Width = li["width"]?.GetValue<float>() ?? 3f,
                        InnerScale = li["innerScale"]?.GetValue<float>() ?? 0f,
                        OuterScale = li["outerScale"]?.GetValue<float>() ?? 1.5f,
                        Extend = li["extend"]?.GetValue<float>() ?? 0f,
                        LiftDeg = li["liftDeg"]?.GetValue<float>() ?? 0f,
                        Start = li["start"]?.GetValue<float>() ?? 0f,
                        End = li["end"]?.GetValue<float>() ?? 1f,
                    } : null,
                Glitter = l["glitter"]?.AsObject() is { } g
                    ? new MakeupGlitter
                    {
                        Target = g["target"]?.GetValue<string>() ?? "paint",
                        Upper = g["upper"]?.GetValue<int>() ?? 4,
                        Under = g["under"]?.GetValue<int>() ?? 2,
                        Radius = g["radius"]?.GetValue<float>() ?? 2.5f,
                        UpperFrom = g["upperFrom"]?.GetValue<float>() ?? 3f,
                        UpperTo = g["upperTo"]?.GetValue<float>() ?? 9f,
                        UpperSquash = g["upperSquash"]?.GetValue<float>() ?? 1.8f,
                        Seed = g["seed"]?.GetValue<int>() ?? 1,
                        Power = g["power"]?.GetValue<float>() ?? 40f,
                    } : null,
                Gloss = l["gloss"]?.AsObject() is { } gl
                    ? new MakeupGloss
                    {
                        Target = gl["target"]?.GetValue<string>() ?? "paint",
                        Width = gl["width"]?.GetValue<float>() ?? 0.3f,
                        Center = gl["center"]?.GetValue<float>() ?? 0.45f,
                        Height = gl["height"]?.GetValue<float>() ?? 0.45f,
                        Upper = gl["upper"]?.GetValue<float>() ?? 0.5f,
                        Power = gl["power"]?.GetValue<float>() ?? 40f,
                    } : null,
                CornerFade = l["cornerFade"]?.AsObject() is { } cf
                    ? new MakeupCornerFade
                    {
                        Width = cf["width"]?.GetValue<float>() ?? 0.12f,
                        Min = cf["min"]?.GetValue<float>() ?? 0f,
                    } : null,
                HueShift = l["hueShift"]?.GetValue<float>(),
                Saturation = l["saturation"]?.GetValue<float>(),
                Brightness = l["brightness"]?.GetValue<float>(),
                ApplyToBody = l["applyToBody"]?.GetValue<bool>() ?? false,
                StrokeMask = l["strokeMask"]?.GetValue<string>(),
                StrokeHash = l["strokeHash"]?.GetValue<string>(),
                Optical = l["optical"]?.AsObject()?.DeepClone().AsObject(),
            };
            layers.Add(layer);
        }

        // SchemaVersion keeps the value read from the file, 0 when absent, though ToJson always
        // writes 1.
        return new MakeupSetting
        {
            SchemaVersion = version,
            SettingId = root["settingId"]?.GetValue<string>() ?? "",
            Name = root["name"]?.GetValue<string>() ?? "",
            CreatedOnFaceId = root["createdOnFaceId"]?.GetValue<string>(),
            Layers = layers,
        };
    }

    /// <summary>
    /// Returns null unless the node is an array of at least two elements; extra elements are
    /// ignored, so [1,2,3] reads as (1,2).
    /// </summary>
    internal static float[]? ReadPair(JsonNode? node)
    {
        if (node is not JsonArray a || a.Count < 2) return null;
        return new[] { a[0]!.GetValue<float>(), a[1]!.GetValue<float>() };
    }

    public static MakeupSetting ParseFile(string path) => Parse(File.ReadAllText(path));

    /// <summary>直列化。キーの順と空白は固定（決定的＝バイト列が安定する）。</summary>
    public static string ToJson(MakeupSetting setting)
    {
        var layersOut = new JsonArray();
        foreach (var l in setting.Layers)
        {
            // JsonObject keeps insertion order, so appending keys in code order is what fixes the
            // key order of the output.
            var o = new JsonObject
            {
                ["id"] = l.Id,
                ["type"] = l.Type,
                ["enabled"] = l.Enabled,
            };
            // An empty region list is omitted; Parse turns the missing key back into an empty
            // array.
            if (l.Regions.Count > 0)
                o["regions"] = new JsonArray(l.Regions.Select(r => (JsonNode?)JsonValue.Create(r)).ToArray());
            if (l.Color is not null) o["color"] = l.Color;
            // Opacity and blend are written even when they hold the defaults 1 and "normal".
            o["opacity"] = l.Opacity;
            o["blend"] = l.Blend;
            // Feather and rotate are written only when non-zero, which matches the 0 defaults
            // Parse restores.
            if (l.Feather != 0f) o["feather"] = l.Feather;
            // Only the first two components are written; a null or shorter array is omitted and
            // reads back as null.
            if (l.Offset is { Length: >= 2 })
                o["offset"] = new JsonArray((JsonNode)l.Offset[0], l.Offset[1]);
            if (l.Scale is { Length: >= 2 })
                o["scale"] = new JsonArray((JsonNode)l.Scale[0], l.Scale[1]);
            if (l.Rotate != 0f) o["rotate"] = l.Rotate;

            // Sub-objects are written with every field, so their stored values never rely on
            // Parse's defaults.
            if (l.Line is { } li)
                o["line"] = new JsonObject
                {
                    ["width"] = li.Width, ["innerScale"] = li.InnerScale, ["outerScale"] = li.OuterScale,
                    ["extend"] = li.Extend, ["liftDeg"] = li.LiftDeg,
                    ["start"] = li.Start, ["end"] = li.End,
                };
            if (l.Glitter is { } g)
                o["glitter"] = new JsonObject
                {
                    ["target"] = g.Target, ["upper"] = g.Upper, ["under"] = g.Under, ["radius"] = g.Radius,
                    ["upperFrom"] = g.UpperFrom, ["upperTo"] = g.UpperTo, ["upperSquash"] = g.UpperSquash,
                    ["seed"] = g.Seed, ["power"] = g.Power,
                };
            if (l.Gloss is { } gl)
                o["gloss"] = new JsonObject
                {
                    ["target"] = gl.Target, ["width"] = gl.Width, ["center"] = gl.Center, ["height"] = gl.Height,
                    ["upper"] = gl.Upper, ["power"] = gl.Power,
                };
            if (l.CornerFade is { } cf)
                o["cornerFade"] = new JsonObject { ["width"] = cf.Width, ["min"] = cf.Min };

            // 色調は null が「触らない」。0 とは意味が違う（評価の Skin）。
            if (l.HueShift is { } hu) o["hueShift"] = hu;
            if (l.Saturation is { } sa) o["saturation"] = sa;
            if (l.Brightness is { } br) o["brightness"] = br;
            if (l.ApplyToBody) o["applyToBody"] = true;
            if (l.StrokeMask is not null) o["strokeMask"] = l.StrokeMask;
            if (l.StrokeHash is not null) o["strokeHash"] = l.StrokeHash;
            // A JsonNode can belong to only one parent. Attaching l.Optical directly would tie it
            // to this tree, and a second ToJson call would then fail.
            if (l.Optical is not null) o["optical"] = l.Optical.DeepClone();

            layersOut.Add(o);
        }

        // The root keys follow the same fixed insertion order, with layers added last.
        var root = new JsonObject
        {
            ["schemaVersion"] = 1,
            ["settingId"] = setting.SettingId,
            ["name"] = setting.Name,
        };
        if (setting.CreatedOnFaceId is not null) root["createdOnFaceId"] = setting.CreatedOnFaceId;
        root["layers"] = layersOut;
        return root.ToJsonString(WriteOptions);
    }

    public static void WriteFile(string path, MakeupSetting setting)
    {
        // GetFullPath makes a bare file name resolve to the current directory, instead of
        // producing an empty directory name.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        File.WriteAllText(path, ToJson(setting));
    }

    /// <summary>
    /// 筆のマスクを無彩（赤=緑=青）・不透明の PNG として書く。
    /// </summary>
    public static void WriteStroke(string path, byte[] mask)
    {
        // The mask must be n × n with one byte per pixel. For example, 65536 bytes gives n = 256,
        // while 1000 bytes rounds to n = 32 and is rejected because 32 × 32 = 1024. An empty mask
        // gives n = 0 and is also rejected.
        int n = (int)Math.Round(Math.Sqrt(mask.Length));
        if (n * n != mask.Length || n <= 0)
            throw new ArgumentException($"筆のマスクが正方形でない（{mask.Length} 画素）。");

        // Each mask byte goes into red, green and blue with alpha 255, keeping the mask's row
        // order.
        var data = new byte[mask.Length * 4];
        for (int i = 0; i < mask.Length; i++)
        {
            data[i * 4] = mask[i]; data[i * 4 + 1] = mask[i]; data[i * 4 + 2] = mask[i];
            data[i * 4 + 3] = 255;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        using var img = SixLabors.ImageSharp.Image.LoadPixelData<SixLabors.ImageSharp.PixelFormats.Rgba32>(data, n, n);
        using var fs = File.Create(path);
        // Compression and filtering are pinned here instead of being left to the encoder's
        // defaults.
        img.Save(fs, new SixLabors.ImageSharp.Formats.Png.PngEncoder
        {
            CompressionLevel = SixLabors.ImageSharp.Formats.Png.PngCompressionLevel.NoCompression,
            FilterMethod = SixLabors.ImageSharp.Formats.Png.PngFilterMethod.None,
        });
    }

    /// <summary>
    /// Returns null when the file is absent. Only the red channel is read back, and any image size
    /// is accepted, giving width × height bytes row by row.
    /// </summary>
    public static byte[]? ReadStroke(string path)
    {
        if (!File.Exists(path)) return null;
        using var img = SixLabors.ImageSharp.Image.Load<SixLabors.ImageSharp.PixelFormats.Rgba32>(path);
        var data = new byte[img.Width * img.Height * 4];
        img.CopyPixelDataTo(data);
        var m = new byte[img.Width * img.Height];
        for (int i = 0; i < m.Length; i++) m[i] = data[i * 4];
        return m;
    }

    /// <summary>ストロークマスクの SHA-256 先頭32bit。</summary>
    public static string ComputeStrokeHash(byte[] mask)
    {
        // The hash covers the raw mask bytes, not the PNG, and keeps the first 4 of 32 digest
        // bytes as 8 lowercase hex digits.
        var h = SHA256.HashData(mask);
        return Convert.ToHexString(h, 0, 4).ToLowerInvariant();
    }

    /// <summary>合成キーの一致検査。</summary>
    public static string ComputeCacheKey(string faceTexturePath, MakeupSetting setting)
    {
        // The texture's file bytes are followed by the UTF-8 text "composer-v1\n" and ToJson's
        // output. Any change to either, including JSON key order or indentation, gives a new key.
        // The first 8 digest bytes become 16 lowercase hex digits.
        var tex = File.ReadAllBytes(faceTexturePath);
        var json = System.Text.Encoding.UTF8.GetBytes($"composer-v{1}\n{ToJson(setting)}");
        var buf = new byte[tex.Length + json.Length];
        tex.CopyTo(buf, 0); json.CopyTo(buf, tex.Length);
        var h = SHA256.HashData(buf);
        return Convert.ToHexString(h, 0, 8).ToLowerInvariant();
    }
}
