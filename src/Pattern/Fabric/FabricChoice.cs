/*
 * Describes a fabric choice as an immutable record that round-trips through the flat recipe
 * properties: ToJson writes them and FabricCatalog.ParseChoice reads them back. Key stays short
 * for plain choices, e.g. "cotton|solid", but grows to eight fields once an image, one-piece mode
 * or any placement value is set, with tiled choices marked "tile".
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorroRia.Pattern.Fabric;

/// <summary>
/// Fabric appearance choice.
/// The recipe/history stores this as a flat set of extra properties
/// (material / pattern / image / mode / scale_cm / angle_deg / offset_x/y_cm).
/// </summary>
public sealed record FabricChoice(string Material, string Pattern, string? Image = null,
    bool Single = false, double ScaleCm = 0, double AngleDeg = 0,
    double OffsetXCm = 0, double OffsetYCm = 0)
{
    /// <summary>True when this is an image pattern with an image set.</summary>
    public bool IsImage => Pattern == FabricCatalog.ImagePattern && Image != null;

    /// <summary>Plain choices use the short Material|Pattern key; an image or any
    /// placement value adds all fields.</summary>
    public string Key => Image != null || Single || ScaleCm != 0 || AngleDeg != 0 || OffsetXCm != 0 || OffsetYCm != 0
        ? string.Join('|', Material, Pattern, Image ?? "", Single ? FabricCatalog.ImageSingle : "tile",
            ScaleCm.ToString("0.##", CultureInfo.InvariantCulture),
            AngleDeg.ToString("0.#", CultureInfo.InvariantCulture),
            OffsetXCm.ToString("0.##", CultureInfo.InvariantCulture),
            OffsetYCm.ToString("0.##", CultureInfo.InvariantCulture))
        : Material + "|" + Pattern;

    /// <summary>
    /// Unlike FabricLook, the image default needs Image to be set: pattern "image" with no Image
    /// falls through to PatternOf, which has no "image" entry, and gets 4.0.
    /// </summary>
    public double EffectiveScaleCm => ScaleCm > 0
        ? ScaleCm
        : IsImage
            ? FabricCatalog.ImageDefaultScaleCm(Single)
            : FabricCatalog.PatternOf(Pattern)?.ScaleCm ?? 4.0;

    /// <summary>Parameters to be added to the recipe JSON object.</summary>
    public JsonObject ToJson()
    {
        // Material and pattern are always written; every other field is left out at its default,
        // so a plain choice serialises to just these two.
        JsonObject o = new() { ["material"] = Material, ["pattern"] = Pattern };
        if (Image != null) o["image"] = Image;
        if (Single) o["mode"] = FabricCatalog.ImageSingle;
        // Only positive scales are stored; zero or negative means the default.
        if (ScaleCm > 0) o["scale_cm"] = Math.Round(ScaleCm, 2);
        if (AngleDeg != 0) o["angle_deg"] = Math.Round(AngleDeg, 1);
        if (OffsetXCm != 0) o["offset_x_cm"] = Math.Round(OffsetXCm, 2);
        if (OffsetYCm != 0) o["offset_y_cm"] = Math.Round(OffsetYCm, 2);
        return o;
    }
}
