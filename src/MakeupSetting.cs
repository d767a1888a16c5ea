/*
 * Records describing a makeup preset: a setting carries a schema version, an id, a name and an
 * ordered list of layers, and each layer names its category with one of the string constants plus
 * color, opacity, blend mode, feather and optional shape data. CreateDefault assembles a
 * five-layer preset. ColorSrgb turns a layer's hex color into 0..1 channel values by calling
 * ParseHexByte once per channel.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorroRia;

/// <summary>
/// メイクの設定。setting.jsonとして保存する。
/// </summary>
public sealed record MakeupSetting
{
    public const int CurrentSchemaVersion = 1;
    public const string FileName = "setting.json";

    /// <summary>
    /// An instance built in code without setting this property carries CurrentSchemaVersion.
    /// </summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public string SettingId { get; init; } = "";
    public string Name { get; init; } = "";

    /// <summary>作成時の表情ID。</summary>
    public string? CreatedOnFaceId { get; init; }

    public IReadOnlyList<MakeupLayer> Layers { get; init; } = Array.Empty<MakeupLayer>();

    /// <summary>既定のメイク設定。</summary>
    public static MakeupSetting CreateDefault(string name = "ナチュラル")
    {
        // The SettingId is left empty. The layer order is tone, shadow, brow, cheek, lip. The tone
        // layer has no Color and adjusts only Saturation and Brightness, applied to the body as
        // well. The blush is scaled by 0.7 on both axes.
        return new MakeupSetting
        {
            SettingId = "",
            Name = name,
            Layers =
            [
                new MakeupLayer { Id = "tone", Type = MakeupLayer.TypeOverallTone,
                    Saturation = 0.95f, Brightness = 1.02f, Opacity = 1.0f, ApplyToBody = true },
                new MakeupLayer { Id = "shadow", Type = MakeupLayer.TypeEyeshadow,
                    Color = "#9A6B8C", Opacity = 0.35f, Blend = MakeupLayer.BlendMultiply, Feather = 24 },
                new MakeupLayer { Id = "brow", Type = MakeupLayer.TypeEyebrow,
                    Color = "#4A3528", Opacity = 0.45f, Blend = MakeupLayer.BlendMultiply, Feather = 6 },
                new MakeupLayer { Id = "cheek", Type = MakeupLayer.TypeBlush,
                    Color = "#E88A8A", Opacity = 0.18f, Blend = MakeupLayer.BlendNormal, Feather = 40,
                    Scale = [0.7f, 0.7f] },
                new MakeupLayer { Id = "lip", Type = MakeupLayer.TypeLipstick,
                    Color = "#B0304A", Opacity = 0.45f, Blend = MakeupLayer.BlendMultiply, Feather = 12 },
            ],
        };
    }
}

/// <summary>メイクの1レイヤ(カテゴリ+Region+Color+Opacity+Blend+Feather)。</summary>
public sealed record MakeupLayer
{
    public const string TypeLipstick = "lipstick";
    public const string TypeBlush = "blush";
    public const string TypeEyeshadow = "eyeshadow";
    public const string TypeEyebrow = "eyebrow";
    public const string TypeOverallTone = "overallTone";
    public const string TypeStroke = "stroke";
    public const string TypeEyeliner = "eyeliner";
    public const string TypeUnderEye = "underEye";
    public const string TypeGloss = "gloss";
    public const string TypeGlitter = "glitter";

    public const string BlendNormal = "normal";
    public const string BlendMultiply = "multiply";

    public string Id { get; init; } = "";
    public string Type { get; init; } = "";
    public bool Enabled { get; init; } = true;
    /// <summary>
    /// This defaults to an empty list rather than null, so callers can enumerate it without a null
    /// check.
    /// </summary>
    public IReadOnlyList<string> Regions { get; init; } = Array.Empty<string>();
    public string? Color { get; init; }
    public float Opacity { get; init; } = 1.0f;
    public string Blend { get; init; } = BlendNormal;
    public float Feather { get; init; }
    public float[]? Offset { get; init; }
    public float[]? Scale { get; init; }
    public float Rotate { get; init; }
    public MakeupLine? Line { get; init; }
    public MakeupCornerFade? CornerFade { get; init; }
    public MakeupGloss? Gloss { get; init; }
    public MakeupGlitter? Glitter { get; init; }
    public float? HueShift { get; init; }
    public float? Saturation { get; init; }
    public float? Brightness { get; init; }
    public bool ApplyToBody { get; init; }

    public string? StrokeMask { get; init; }

    public string? StrokeHash { get; init; }

    /// <summary>
    /// This holds free-form JSON data as a JsonObject rather than as typed properties.
    /// </summary>
    public JsonObject? Optical { get; init; }

    /// <summary>Color(#RRGGBB)を0..1のsRGBに変換する。形式外ならnull。</summary>
    public (float, float, float)? ColorSrgb()
    {
        var color = Color;
        // The color must be at least seven characters long and start with '#'. Any characters
        // after the sixth hex digit are ignored, so "#RRGGBBAA" yields only RGB.
        if (color == null || color.Length < 7 || color[0] != '#'
            || !int.TryParse(color.AsSpan(1, 6), System.Globalization.NumberStyles.AllowHexSpecifier, null, out _))
        {
            return null;
        }
        // For example, "#E88A8A" gives 0xE8=232, 0x8A=138 and 0x8A=138, which is about (0.91,
        // 0.54, 0.54).
        return (ParseHexByte(color, 1), ParseHexByte(color, 3), ParseHexByte(color, 5));
    }

    internal static float ParseHexByte(string s, int at)
    {
        // Each two-character pair is parsed on its own. An invalid pair such as "ZZ" makes only
        // that channel 0; ColorSrgb returns null for such a color before calling this.
        if (!int.TryParse(s.AsSpan(at, 2), System.Globalization.NumberStyles.HexNumber, null, out var value))
        {
            return 0f;
        }
        // Dividing by 255 maps 0..255 onto 0..1, so 0xB0=176 becomes about 0.69.
        return value / 255f;
    }
}

/// <summary>アイラインの形状。</summary>
public sealed record MakeupLine
{
    public float Width { get; init; } = 3.0f;
    public float InnerScale { get; init; }
    public float OuterScale { get; init; } = 1.5f;
    public float Extend { get; init; }
    public float LiftDeg { get; init; }
    public float Start { get; init; }
    public float End { get; init; } = 1.0f;
}
