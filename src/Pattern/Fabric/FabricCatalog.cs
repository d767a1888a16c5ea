/*
 * Provides fixed lookup tables for materials, patterns and colour swatches, plus the parsing and
 * colour helpers the fabric types rely on. ParseChoice turns a recipe JSON object into a
 * FabricChoice, mapping unknown or malformed values to valid defaults rather than failing. Hex and
 * ToHex convert between "#RRGGBB" strings and float triples in the 0–1 range.
 */
using System.Text.Json;
using NorroRia.Storage;

namespace NorroRia.Pattern.Fabric;

/// <summary>
/// Catalogue of material presets, pattern definitions, color swatches (ids, labels and hex values),
/// and static helpers for reading fabric choices and colors.
/// </summary>
public static class FabricCatalog
{
    /// <summary>Pattern ID for "User image as pattern" (Image + Tile/One piece).</summary>
    public const string ImagePattern = "image";

    /// <summary>Image mode value for "One piece".</summary>
    public const string ImageSingle = "single";

    /// <summary>Default cell size for image patterns (cm). Since it is a photo of one article, it is larger than the built-in pattern.</summary>
    public static double ImageDefaultScaleCm(bool single) => single ? 24 : 12;

    /// <summary>選んでいない服の素材と柄（MaterialOf と ParseChoice が戻る先）。</summary>
    public const string DefaultMaterial = "cotton";
    public const string DefaultPattern = "solid";

    // ---------- Material texture properties ----------
    public static FabricMaterial MaterialOf(string id)
        => Materials.FirstOrDefault(m => m.Id == id) ?? Materials[0];

    /// <summary>
    /// MaterialOf falls back to Materials[0] for any unknown id, and ParseChoice falls back to
    /// "cotton", so cotton must stay first for the two to agree.
    /// </summary>
    public static readonly FabricMaterial[] Materials =
    {
        new("cotton", "Fabric_MatCotton", 0.85f, WeaveKind.Plain,   0.10f, 0.8f),
        new("denim",  "Fabric_MatDenim",  0.90f, WeaveKind.Twill,   0.30f, 1.0f),
        new("knit",   "Fabric_MatKnit",   0.90f, WeaveKind.Knit,    0.22f, 3.2f),
        new("satin",  "Fabric_MatSatin",  0.30f, WeaveKind.Smooth,  0.00f, 1.0f),
        new("silk",   "Fabric_MatSilk",   0.40f, WeaveKind.Silk,    0.05f, 1.6f),
        new("linen",  "Fabric_MatLinen",  0.90f, WeaveKind.Linen,   0.18f, 1.2f),
        new("leather","Fabric_MatLeather",0.55f, WeaveKind.Grain,   0.14f, 1.4f),
        new("velvet", "Fabric_MatVelvet", 0.75f, WeaveKind.Pile,    0.16f, 9.0f),
        new("chiffon","Fabric_MatChiffon",0.60f, WeaveKind.Plain,   0.06f, 0.6f, Lighten: 0.25f),
    };

    // ---------- Pattern Attributes ----------
    public static FabricPatternDef? PatternOf(string id)
        => Patterns.FirstOrDefault(p => p.Id == id);

    /// <summary>
    /// PatternOf returns null for ids not listed here, including the image pattern id, which is why
    /// callers fall back to a 4.0 cm scale and ParseChoice to "solid".
    /// </summary>
    public static readonly FabricPatternDef[] Patterns =
    {
        new("solid",          "Fabric_PatSolid",          4,   1, Array.Empty<PaletteColor>(), 128),
        new("stripe_wide",    "Fabric_PatStripeWide",     4,   2, new[] { PaletteColor.Of("#F2F2EE") }, 256),
        new("stripe_narrow",  "Fabric_PatStripeNarrow",   1,   2, new[] { PaletteColor.Of("#F2F2EE") }, 256),
        new("gingham",        "Fabric_PatGingham",        2,   2, new[] { PaletteColor.Of("#F2F2EE") }, 256),
        new("tartan",         "Fabric_PatTartan",         12,  3, new[] { PaletteColor.Of("#1F2A44"), PaletteColor.Of("#E8C547") }, 512),
        new("dot",            "Fabric_PatDot",            3,   2, new[] { PaletteColor.Of("#F2F2EE") }, 256),
        new("houndstooth",    "Fabric_PatHoundstooth",    1.6, 2, new[] { PaletteColor.Of("#24262B") }, 256),
        new("herringbone",    "Fabric_PatHerringbone",    2,   2, new[] { PaletteColor.Darker(0.55f) }, 256),
        new("floral_small",   "Fabric_PatFloralSmall",    6,   3, new[] { PaletteColor.Of("#F2F2EE"), PaletteColor.Of("#F2C14E") }, 512),
        new("floral_large",   "Fabric_PatFloralLarge",    12,  3, new[] { PaletteColor.Of("#F2A0BC"), PaletteColor.Of("#3E7D5A") }, 512),
        new("camo",           "Fabric_PatCamo",           20,  3, new[] { PaletteColor.Of("#3B4A2F"), PaletteColor.Of("#6B4F33") }, 512),
        new("border",         "Fabric_PatBorder",         4,   2, new[] { PaletteColor.Of("#F2F2EE") }, 256),
    };

    // ---------- Material Color Palette ----------
    /// <summary>Color swatch for material color selection. id = recipe value, key = resx, color = hex.</summary>
    public static readonly (string Id, string LabelKey, string Hex)[] Swatches =
    {
        ("white",    "Tailor_ColorWhite",  "#F2F2EE"),
        ("black",    "Tailor_ColorBlack",  "#24262B"),
        ("navy",     "Tailor_ColorNavy",   "#1F2A44"),
        ("red",      "Tailor_ColorRed",    "#C8283C"),
        ("pink",     "Tailor_ColorPink",   "#F2A0BC"),
        ("yellow",   "Tailor_ColorYellow", "#F2C14E"),
        ("green",    "Tailor_ColorGreen",  "#3E7D5A"),
        ("mint",     "Tailor_ColorMint",   "#A8E0C4"),
        ("sky",      "Tailor_ColorSky",    "#9FCBF0"),
        ("lavender", "Tailor_ColorLavender","#C7B2EC"),
        ("beige",    "Tailor_ColorBeige",  "#D8C3A0"),
        ("brown",    "Fabric_ColorBrown",  "#6B4F33"),
    };

    // ---------- Reading choices ----------

    /// <summary>Reads a FabricChoice from its recipe JSON.
    /// Pattern="image" is handled by the Image branch. Other unknown patterns are solid.</summary>
    public static FabricChoice? ParseChoice(JsonElement v)
    {
        // Arrays, strings, null and other non-object values mean no choice.
        if (v.ValueKind != JsonValueKind.Object) return null;
        string? m = v.TryGetProperty("material", out var jm) && jm.ValueKind == JsonValueKind.String ? jm.GetString() : null;
        string? pat = v.TryGetProperty("pattern", out var jp) && jp.ValueKind == JsonValueKind.String ? jp.GetString() : null;
        // A property of the wrong JSON type counts as missing; either one alone is enough to build
        // a choice.
        if (m == null && pat == null) return null; // No fabric given
        // The null-forgiving operator holds because Any only matches a non-null catalogue id; a
        // missing or unknown material becomes cotton.
        string mat = Materials.Any(x => x.Id == m) ? m! : "cotton";
        if (pat == ImagePattern)
        {
            // An invalid image name falls back to plain fabric.
            string? img = v.TryGetProperty(ImagePattern, out var pi) && pi.ValueKind == JsonValueKind.String ? pi.GetString() : null;
            // A missing or non-string image passes null to the check; a rejected name keeps the
            // material but drops the mode and all placement values.
            if (!UserPatternStore.IsValidName(img)) return new FabricChoice(mat, "solid");
            // Only the exact text "single" selects one piece; any other or missing mode tiles.
            bool single = v.TryGetProperty("mode", out var pm) && pm.ValueKind == JsonValueKind.String && pm.GetString() == ImageSingle;
            // Scale is held to 0–200 with 0 meaning default, e.g. 350 becomes 200; the angle keeps
            // its sign under %, so 725 becomes 5 and -450 becomes -90; offsets are held to ±200
            // cm.
            return new FabricChoice(mat, ImagePattern, img, single,
                Math.Clamp(Num("scale_cm"), 0, 200),
                Num("angle_deg") % 360,
                Math.Clamp(Num("offset_x_cm"), -200, 200),
                Math.Clamp(Num("offset_y_cm"), -200, 200));
        }
        // Non-image patterns carry no image or placement. When only material is given, pat is
        // null, PatternOf matches nothing and the pattern becomes "solid".
        return new FabricChoice(mat, PatternOf(pat!) != null ? pat! : "solid");

        // Missing keys, non-numeric values and non-finite results all read as 0.
        double Num(string key)
            => v.TryGetProperty(key, out var jn) && jn.ValueKind == JsonValueKind.Number && double.IsFinite(jn.GetDouble())
                ? jn.GetDouble()
                : 0;
    }

    /// <summary>#RRGGBB normalised by /255.</summary>
    public static (float, float, float) Hex(string? hex)
    {
        // Accepts only '#' followed by six characters that parse as hexadecimal, so short forms
        // like "#FFF" fall through.
        if (hex is { Length: 7 } && hex[0] == '#'
            && int.TryParse(hex.AsSpan(1), System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out int v))
        {
            // Shift binds tighter than &, so each channel is its own byte; for "#FF8000" v is
            // 0xFF8000, giving (1, 0.502, 0).
            return ((v >> 16 & 255) / 255f, (v >> 8 & 255) / 255f, (v & 255) / 255f);
        }
        // Null or malformed input never throws; it gets this fixed light colour.
        return (0.95f, 0.95f, 0.93f);
    }

    /// <summary>Back to #RRGGBB format.</summary>
    public static string ToHex((float R, float G, float B) c)
    {
        // Values are scaled, rounded and clamped, so out-of-range input saturates: 1.2 gives 306
        // then 255, -0.1 gives 0, and 0.502 gives 128.
        int B8(float x) => Math.Clamp((int)MathF.Round(x * 255), 0, 255);
        // X2 writes two uppercase digits per channel, so ToHex of Hex("#ff8000") returns
        // "#FF8000".
        return $"#{B8(c.R):X2}{B8(c.G):X2}{B8(c.B):X2}";
    }
}
