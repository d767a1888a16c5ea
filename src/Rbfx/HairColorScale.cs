/*
 * Turns a hair colour given in JSON into hue in degrees, saturation and value on a 0 to 100 scale,
 * which is the scale SetHairColor takes. Parse accepts either a raw three-number array, returned
 * without clamping, or an object with a level and a named tone, which goes through FromLevelTone.
 * FromLevelTone looks the tone up in Tones and maps the level to brightness and a share of the
 * tone's saturation.
 */
using System.Text.Json;

namespace NorroRia.Rbfx;

/// <summary>
/// 髪の色の指定を色相・彩度・明度に直す.
///
/// 指定の書式は 2 通り：
///
///   照度で指す  {"level": 8, "tone": "ナチュラル"}
///   色で指す    [色相°, 彩度100, 明度100]
/// </summary>
public static class HairColorScale
{
    /// <summary>照度の帯の下端.</summary>
    public const float LevelMin = 4f;

    /// <summary>照度の帯の上端.</summary>
    public const float LevelMax = 20f;

    /// <summary>既定の色（level 8・ナチュラル）.</summary>
    public static (float HueDegrees, float Saturation100, float Value100) Default => FromLevelTone(8f, 0);

    /// <summary>照度と色味から色相・彩度・明度に直す.</summary>
    public static (float HueDegrees, float Saturation100, float Value100) FromLevelTone(float level, int toneIndex)
    {
        // An out-of-range index is clamped to the nearest end, so -1 gives the first tone and 99
        // the last.
        var tone = Tones[Math.Clamp(toneIndex, 0, Tones.Length - 1)];
        // The level is clamped to 4 to 20 and mapped to t in 0 to 1: level 8 gives t = 0.25.
        var t = (Math.Clamp(level, LevelMin, LevelMax) - LevelMin) / (LevelMax - LevelMin);
        // For t = 0.25, t^1.2 ≈ 0.1895, so V ≈ 6 + 16.3 = 22.3; level 4 gives 6 and level 20 gives
        // 92.
        var V = 6f + 86f * MathF.Pow(t, 1.2f);                     // 照度が高いほど明るい
        // Saturation grows from half the tone's value at level 4 to its full value at level 20;
        // level 8 with the first tone gives 40 × 0.625 = 25.
        var S = tone.Saturation * (0.5f + 0.5f * t);               // 照度が高いほど鮮やか
        return (tone.Hue, S, V);
    }

    /// <summary>色味の名 → その番号（無ければ -1）.</summary>
    public static int ToneIndex(string name) =>
        Array.FindIndex(Tones, t => t.Name == name);

    /// <summary>色味の一覧（名前・色相°・彩度）.</summary>
    public static readonly (string Name, float Hue, float Saturation)[] Tones =
    [
        ("ナチュラル",    28f, 40f),
        ("ブラウン",      25f, 50f),
        ("ベージュ",      38f, 30f),
        ("アッシュ",     205f, 14f),
        ("マット",        95f, 26f),
        ("オレンジ",      30f, 70f),
        ("レッド",         6f, 68f),
        ("ピンク",       338f, 50f),
        ("バイオレット", 290f, 40f),
    ];

    /// <summary>
    /// hair_color の値（照度と色味のオブジェクト、または [色相°, 彩度, 明度] の配列）を読む.
    /// </summary>
    public static (float H, float S, float V) Parse(JsonElement e)
    {
        if (e.ValueKind == JsonValueKind.Array)
        {
            // Non-number items become NaN so that the check below rejects them.
            var a = e.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.Number ? (float)x.GetDouble() : float.NaN).ToArray();
            // Exactly three numbers are required; the values themselves are not range-checked
            // here.
            if (a.Length != 3 || a.Any(float.IsNaN))
                throw new FormatException("hair_color の配列は [色相°, 彩度 0〜100, 明度 0〜100] の 3 つの数");
            return (a[0], a[1], a[2]);
        }

        if (e.ValueKind == JsonValueKind.Object)
        {
            if (!e.TryGetProperty("level", out var lv) || lv.ValueKind != JsonValueKind.Number)
                throw new FormatException("hair_color の level（4〜20 の数）が無い");
            // A missing or non-string tone falls back to the first tone's name.
            var toneName = e.TryGetProperty("tone", out var tn) && tn.ValueKind == JsonValueKind.String
                ? tn.GetString()!
                : Tones[0].Name;
            // The lookup is an exact, case-sensitive match, so an unknown name gives -1.
            var ti = ToneIndex(toneName);
            if (ti < 0)
                throw new FormatException($"hair_color の tone「{toneName}」は分からない（{string.Join("・", Tones.Select(t => t.Name))}）");
            // The level is not range-checked here, since FromLevelTone clamps it, so 30 acts as
            // 20.
            return FromLevelTone((float)lv.GetDouble(), ti);
        }

        // Any other JSON kind, such as a string, number or null, is rejected.
        throw new FormatException("hair_color は {\"level\": 4〜20, \"tone\": \"ナチュラル\"} か [色相°, 彩度, 明度]");
    }
}
