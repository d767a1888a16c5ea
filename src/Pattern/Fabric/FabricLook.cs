/*
 * Holds one fabric look in the recipe JSON shape, read and written by System.Text.Json through the
 * property names shown. Clone gives a copy whose colour array and one-piece layout are not shared
 * with the original. EffectiveScaleCm resolves a zero scale through FabricCatalog defaults, and
 * Key flattens every setting, including that resolved scale, into one pipe-joined string whose
 * changes signal a redraw.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Nodes;

namespace NorroRia.Pattern.Fabric;

/// <summary>
/// Fabric appearance as stored in the recipe JSON
/// (material / pattern / colors / scale_cm / angle_deg / offset_x_cm / offset_y_cm / mirror / image / image_mode / one_point).
/// </summary>
public sealed class FabricLook
{
    [JsonPropertyName("material")]
    public string Material { get; set; } = "cotton";
    [JsonPropertyName("pattern")]
    public string Pattern { get; set; } = "solid";
    /// <summary>
    /// Starts as three null slots; Key writes each null as an empty string, so an untouched look
    /// contributes ",," for its colours.
    /// </summary>
    [JsonPropertyName("colors")]
    public string[] Colors { get; set; } = new string[3];

    // ── Placement ──
    /// <summary>Pattern cell size in cm. 0 = use the default.</summary>
    [JsonPropertyName("scale_cm")]
    public double ScaleCm { get; set; }
    [JsonPropertyName("angle_deg")]
    public double AngleDeg { get; set; }

    /// <summary>Horizontal offset of the pattern origin in cm.</summary>
    [JsonPropertyName("offset_x_cm")]
    public double OffsetXCm { get; set; }

    /// <summary>Vertical offset of the pattern origin in cm.</summary>
    [JsonPropertyName("offset_y_cm")]
    public double OffsetYCm { get; set; }

    /// <summary>True = the pattern is mirrored.</summary>
    [JsonPropertyName("mirror")]
    public bool Mirror { get; set; }

    // ── Image patterns ──
    /// <summary>UserPatternStore name of the image. null = no image.</summary>
    [JsonPropertyName("image")]
    public string? Image { get; set; }

    /// <summary>"tile" (tile) / "single" (one piece).</summary>
    [JsonPropertyName("image_mode")]
    public string? ImageMode { get; set; }

    /// <summary>
    /// Only the exact value "single" counts; null, "tile" or any other text means tiled.
    /// </summary>
    [JsonIgnore] public bool ImageSingle => ImageMode == "single";

    /// <summary>Layout of the one-piece image. null = not placed yet.</summary>
    [JsonPropertyName("one_point")]
    public FabricOnePoint? OnePoint { get; set; }

    /// <summary>Returns a deep copy.</summary>
    public FabricLook Clone()
    {
        // MemberwiseClone shares the array and OnePoint references, so the next two lines replace
        // them; without this, editing the copy's colours or layout would change the original.
        FabricLook copy = (FabricLook)MemberwiseClone();
        copy.Colors = (string[])Colors.Clone();
        copy.OnePoint = OnePoint?.Clone();
        return copy;
    }

    /// <summary>Effective pattern scale in cm (preferring the set value,
    /// falling back to image or catalog defaults).</summary>
    public double EffectiveScaleCm => ScaleCm > 0
        ? ScaleCm
        : Pattern == FabricCatalog.ImagePattern
            ? FabricCatalog.ImageDefaultScaleCm(ImageSingle)
            : FabricCatalog.PatternOf(Pattern)?.ScaleCm ?? 4.0;

    /// <summary>Composite key for change detection (material, pattern, colors,
    /// placement, mirror, image and one-piece layout).</summary>
    public string Key
    {
        // Numbers use the invariant culture so the separator stays a dot in any locale, and are
        // cut to the shown precision, so smaller changes give the same key: angles 10.01 and 10.04
        // both become "10", and offset 2.50 becomes "2.5". A zero scale and an explicit scale
        // equal to its default also give the same key.
        get
        {
            // Read once so the null test and the formatted fields use the same object.
            FabricOnePoint? op = OnePoint;
            return string.Join('|',
                Material,
                Pattern,
                string.Join(",", Colors.Select(c => c ?? "")),
                EffectiveScaleCm.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture),
                AngleDeg.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture),
                OffsetXCm.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
                OffsetYCm.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
                Mirror ? "m" : "c",
                Image ?? "",
                ImageMode ?? "",
                // The one-piece layout is part of the key, so the image is regenerated when it changes.
                op != null ? FormattableString.Invariant($"{op.Image}@{op.XCm:0.##},{op.YCm:0.##},{op.SizeCm:0.##},{op.AngleDeg:0.#}") : "");
        }
    }
}
