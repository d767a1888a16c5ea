/*
 * The option tables behind the glasses and false-eyelash panels: frame shapes with their lens
 * size and rim flags, frame colours (a texture name where the colour is a pattern), frame
 * thickness, and lash length, amount and colour. Each key is what the panel stores in the item's
 * style; GlassesRef and LashesRef turn it into the numbers here. PersistEditsAsync writes one
 * panel pick back into the worn item through the tailor look.
 */
using System.Text.Json.Nodes;
using NorroRia.Localization;

namespace NorroRia.Pages;

public partial class DemoPage
{
    /// <summary>めがねの形。レンズの寸法（cm）と角・すぼまり・角の持ち上げ、ハーフリムの印</summary>
    internal sealed record GlassesShape(string Id, Func<string> Name, double W, double H,
        double Square, double Taper, double Lift, bool TopOnly);

    internal static readonly GlassesShape[] GlassesShapes =
    [
        new("round", () => Str.Glasses_ShapeRound, 4.6, 4.4, 0.0, 0.0, 0.0, false),
        new("boston", () => Str.Glasses_ShapeBoston, 4.8, 4.0, 0.3, 0.25, 0.0, false),
        new("wellington", () => Str.Glasses_ShapeWellington, 5.0, 3.8, 0.7, 0.1, 0.0, false),
        new("square", () => Str.Glasses_ShapeSquare, 5.2, 3.4, 0.9, 0.0, 0.0, false),
        new("cateye", () => Str.Glasses_ShapeCatEye, 5.0, 3.6, 0.5, 0.35, 0.4, false),
        new("browline", () => Str.Glasses_ShapeBrowline, 5.0, 3.6, 0.6, 0.15, 0.0, true),
    ];

    /// <summary>枠の色。texture があれば白地に柄、無ければ hex の色</summary>
    internal static readonly (string key, Func<string> name, string hex, double opacity, double roughness, string? texture)[] FrameColors =
    [
        ("black", () => Str.Tailor_ColorBlack, "#1E1E1E", 1.0, 0.4, null),
        ("tortoise", () => Str.Glasses_ColorTortoise, "#6B3E1F", 1.0, 0.3, "tortoise"),
        ("gold", () => Str.Glasses_ColorGold, "#C9A24A", 1.0, 0.25, null),
        ("silver", () => Str.Glasses_ColorSilver, "#B8BCC2", 1.0, 0.25, null),
        ("clear", () => Str.Glasses_ColorClear, "#D8DCE0", 0.35, 0.2, null),
    ];

    /// <summary>枠の太さ。縁（と鼻当て）の半径と、つるの半径（mm）</summary>
    internal static readonly (string key, Func<string> name, double rimMm, double roundMm)[] FrameThickness =
    [
        ("thin", () => Str.Glasses_Thin, 0.5, 0.6),
        ("regular", () => Str.Glasses_Regular, 0.8, 0.9),
        ("thick", () => Str.Glasses_Thick, 1.4, 1.3),
    ];

    /// <summary>まつ毛の長さ。一本の長さ・幅（cm）と交差</summary>
    internal static readonly (string key, Func<string> name, double lengthCm, double widthCm, bool crossed)[] LashLengths =
    [
        ("short", () => Str.Lashes_Short, 0.6, 0.05, false),
        ("regular", () => Str.Lashes_Regular, 0.9, 0.06, false),
        ("long", () => Str.Lashes_Long, 1.2, 0.06, false),
        ("volume", () => Str.Lashes_Volume, 1.1, 0.08, true),
    ];

    /// <summary>まつ毛の本数</summary>
    internal static readonly (string key, Func<string> name, int count)[] LashAmounts =
    [
        ("few", () => Str.Lashes_Few, 24),
        ("regular", () => Str.Lashes_Regular, 40),
        ("many", () => Str.Lashes_Many, 64),
    ];

    /// <summary>まつ毛の色</summary>
    internal static readonly (string key, Func<string> name, string hex)[] LashColors =
    [
        ("black", () => Str.Tailor_HairBlack, "#141414"),
        ("dark_brown", () => Str.Tailor_HairDarkBrown, "#3A2618"),
        ("brown", () => Str.Tailor_HairBrown, "#6A4528"),
        ("blue", () => Str.Tailor_HairBlue, "#23407A"),
    ];

    /// <summary>
    /// Stores one panel pick: the row key is item_&lt;id&gt;_&lt;field&gt;, so the worn item
    /// &lt;id&gt; (LashesItemId for the item_lashes_ rows) gets style[field] = value and is
    /// rebuilt, stored and shown again.
    /// </summary>
    private Task PersistEditsAsync(string row, string value)
    {
        var rest = row["item_".Length..];
        var cut = rest.LastIndexOf('_');
        var id = rest[..cut] is "lashes" ? LashesItemId : rest[..cut];
        var field = rest[(cut + 1)..];
        return TailorRestyleItemAsync(id, st => { st[field] = value; return st; }, field);
    }
}
