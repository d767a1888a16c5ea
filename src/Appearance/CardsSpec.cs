/*
 * Turns an item's cards JSON into a checked card spec and answers the length ratio at any point
 * along a strip. Parse requires at least one line, positive count and a textured material, filling
 * unset sizes with defaults. It sorts the length profile by s, which LengthRatioAt's forward scan
 * depends on.
 */
using System.Text.Json.Nodes;

namespace NorroRia.Appearance;

/// <summary>
/// カードの組。列（CardLine）ごとに目印の線に沿ってカードを並べ，
/// 長さ・幅・曲げ・広げ・浮かせの量と長さの倍率の分布，カードの絵（material.texture）で決まる。
/// </summary>
public sealed record CardsSpec(
    CardLine[] Lines,
    /// <summary>カードの組の枚数</summary>
    int Count,
    double LengthCm, double WidthCm, double CurlDeg, double SplayDeg, double LiftMm,
    /// <summary>長さの倍率 [[s, 倍率], …]（s の昇順）</summary>
    (double S, double Ratio)[] LengthProfile,
    /// <summary>ひとつおきに交差させる</summary>
    bool Crossed,
    ShellMaterial Material)
{
    /// <summary>s における長さの倍率（LengthProfile の点の間を線形補間する）</summary>
    public double LengthRatioAt(double s)
    {
        // An empty length_profile array reaches here as an empty profile and means no scaling.
        if (LengthProfile.Length == 0) return 1;
        // Positions before the first point or after the last take that end point's ratio.
        if (s <= LengthProfile[0].S) return LengthProfile[0].Ratio;
        for (int k = 1; k < LengthProfile.Length; k++)
        {
            if (s <= LengthProfile[k].S)
            {
                double Span = LengthProfile[k].S - LengthProfile[k - 1].S;
                // Equal s values give a zero span, so t is 1 and the later point wins. With
                // profile [(0,1),(1,0.5)] and s 0.4, t is 0.4 and the ratio is 0.8.
                double t = Span > 1e-9 ? (s - LengthProfile[k - 1].S) / Span : 1;
                return LengthProfile[k - 1].Ratio + (LengthProfile[k].Ratio - LengthProfile[k - 1].Ratio) * t;
            }
        }
        return LengthProfile[^1].Ratio;
    }

    public static CardsSpec Parse(string id, JsonObject raw)
    {
        var c = raw["cards"] as JsonObject ?? throw new FormatException($"品目 {id} に cards が無い");
        var lines = (c["lines"] as JsonArray ?? throw new FormatException($"品目 {id} の cards に lines が無い"))
            .Select(n =>
            {
                var o = n as JsonObject ?? throw new FormatException($"品目 {id} の cards.lines は {{name, landmarks, away_from}} の並び");
                var lms = Ints("landmarks");
                if (lms.Length < 2) throw new FormatException($"品目 {id} の cards.lines の landmarks は 2 点以上");
                var awayFrom = Ints("away_from");
                if (awayFrom.Length == 0) throw new FormatException($"品目 {id} の cards.lines に away_from（離れる向きの基準の目印）が無い");
                // An unnamed line is named from its first landmark; landmarks [5,9] give "line5".
                return new CardLine(o["name"]?.GetValue<string>() ?? $"line{lms[0]}", lms, awayFrom);
                // Entries that read as negative, including the -1 default, are dropped, so the
                // length checks count only usable indices.
                int[] Ints(string key) => o[key] is JsonArray ia
                    ? [.. ia.Select(x => (int)ShellSpec.Number(x, -1)).Where(x => x >= 0)] : [];
            })
            .ToArray();
        if (lines.Length == 0) throw new FormatException($"品目 {id} の cards.lines が空");
        // A missing profile becomes the single point (0,1), a constant ratio of 1; extra elements
        // beyond [s, ratio] are ignored.
        var profile = c["length_profile"] is JsonArray lp
            ? lp.Select(k =>
            {
                if (k is not JsonArray a || a.Count < 2)
                    throw new FormatException($"品目 {id} の cards.length_profile は [[s, 倍率], …]");
                return (S: ShellSpec.Number(a[0], 0), R: ShellSpec.Number(a[1], 1));
            }).OrderBy(k => k.S).ToArray()
            : [(0d, 1d)];
        int count = (int)ShellSpec.Number(c["count"], 12);
        if (count <= 0) throw new FormatException($"品目 {id} の cards.count は正の数");
        // The cards material is preferred over the item's, and an empty object lets the texture
        // check below report the absence.
        var material = ShellSpec.ParseMaterial(c["material"] as JsonObject ?? raw["material"] as JsonObject
            ?? new JsonObject());
        if (material.Texture == null) throw new FormatException($"品目 {id} の cards に material.texture（カードの絵）が無い");
        // crossed is true only for a JSON boolean true.
        return new CardsSpec(lines, count, ShellSpec.Number(c["length_cm"], 0.8),
            ShellSpec.Number(c["width_cm"], 0.3), ShellSpec.Number(c["curl_deg"], 40),
            ShellSpec.Number(c["splay_deg"], 0), ShellSpec.Number(c["lift_mm"], 0.3), profile,
            c["crossed"] is JsonValue cr && cr.TryGetValue<bool>(out var x) && x, material);
    }
}
