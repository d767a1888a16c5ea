/*
 * Declares fabric materials, palette colors and pattern definitions as immutable records, plus a
 * mutable one-point image whose properties map to snake_case JSON names.
 */
using System.Text.Json.Serialization;

namespace NorroRia.Pattern.Fabric;

/// <summary>
/// 布の材質。粗さ・織り・強さ・糸の太さ・明るさの係数。
/// </summary>
public sealed record FabricMaterial(string Id, string NameKey, float Roughness, WeaveKind Weave, float Strength, float ThreadMm, float Lighten = 0f);

/// <summary>柄パレット 1 色。<see cref="RelativeToFirst"/> は色1基準の明度差。</summary>
public readonly record struct PaletteColor(string? Hex, float RelativeToFirst = 0f)
{
    /// <summary>
    /// Of gives a fixed color; Darker stores no hex, only a shade offset from the first color.
    /// </summary>
    public static PaletteColor Of(string hex) => new(hex, 0f);
    public static PaletteColor Darker(float k) => new(null, k);
}

/// <summary>1 枚の布柄の定義。柄と既定の色セットを持つ。</summary>
public sealed record FabricPatternDef(string Id, string NameKey, double ScaleCm, int ColorCount, PaletteColor[] Defaults, int TilePx = 256)
{
    /// <summary>画面の言語での柄の名前。</summary>
    public string Name => NorroRia.Localization.Str.Get(NameKey);
}

/// <summary>
/// 布に配置するワンポイント画像 1 点（画像・大きさ・位置・角度）。
/// </summary>
public sealed class FabricOnePoint
{
    [JsonPropertyName("image")] public string Image { get; set; } = "";              // 例: "fabric_01.png"
    /// <summary>
    /// A new one-point image defaults to 8 cm.
    /// </summary>
    [JsonPropertyName("size_cm")] public double SizeCm { get; set; } = 8.0;
    [JsonPropertyName("x_cm")] public double XCm { get; set; }
    [JsonPropertyName("y_cm")] public double YCm { get; set; }
    [JsonPropertyName("angle_deg")] public double AngleDeg { get; set; }
    /// <summary>
    /// A memberwise copy gives an independent copy, because every property is a string or a double.
    /// </summary>
    public FabricOnePoint Clone() => (FabricOnePoint)MemberwiseClone();
}
