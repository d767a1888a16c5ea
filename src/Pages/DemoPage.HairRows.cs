/*
 * What the hair panel's rows read from the tailor look: the level and tone when hair_color is
 * given that way (a preset colour array has neither), the wig adjustments under wig_adjust with
 * their neutral values, and the count of shots kept for comparison. BuildHairRows puts the rows
 * that show them (tone, level, one per adjustment, the compare count) under the hair swatches.
 */
using System.Text.Json.Nodes;
using NorroRia.Localization;
using NorroRia.Rbfx;
using NorroRia.Ui;

namespace NorroRia.Pages;

public partial class DemoPage
{
    /// <summary>かつらの整える値：look の wig_adjust の鍵・何もしない値・表示の形と単位</summary>
    private sealed record AdjustDef(string Key, double Default, string Format, string Unit);

    private static readonly AdjustDef[] AdjustDefs =
    [
        new("up_cm", 0, "0.0", " cm"),
        new("fwd_cm", 0, "0.0", " cm"),
        new("scale", 1, "0.00", ""),
        new("pitch_deg", 0, "0", "°"),
    ];

    /// <summary>hair_color が {level, tone} なら（色味の番号, レベル）、それ以外は null</summary>
    private static (int Tone, double Level)? LevelToneOf(JsonObject look)
    {
        if (look["hair_color"] is not JsonObject hc) return null;
        var level = TailorNum(hc["level"]);
        if (double.IsNaN(level)) return null;
        // A missing tone is the first tone, as HairColorScale.Parse reads it.
        var tone = HairColorScale.ToneIndex((string?)hc["tone"] ?? HairColorScale.Tones[0].Name);
        return tone < 0 ? null : (tone, level);
    }

    /// <summary>整える値。書いていなければ何もしない値</summary>
    private static double AdjustOf(JsonObject look, AdjustDef d)
    {
        var v = TailorNum(look["wig_adjust"]?[d.Key]);
        return double.IsNaN(v) ? d.Default : v;
    }

    /// <summary>見比べに並べた数</summary>
    private void UpdateCompareCount()
    {
        if (_compareCount != null) _compareCount.Text = Str.Hair_CompareCount(_compareShots.Count);
    }

    /// <summary>髪の板の読み取りの行（トーン・明るさ・整える値・見比べの数）を並べる</summary>
    private void BuildHairRows()
    {
        _hairToneRow = new SwatchRow { Title = Str.Tailor_HairColor };
        _hairToneRow.SetItems(HairColorScale.Tones.Select((t, i) => new PickItem($"tone{i}", t.Name, null, null)).ToList());
        SecAHair.Children.Add(_hairToneRow);
        _hairLevelValue = new Label { FontSize = 13, TextColor = Theme.Muted, Text = "—", AutomationId = "hair_level_value" };
        SecAHair.Children.Add(_hairLevelValue);
        foreach (var d in AdjustDefs)
        {
            var value = new Label { FontSize = 13, TextColor = Theme.Muted, AutomationId = "hair_adjust_" + d.Key };
            _adjustValues[d.Key] = value;
            SecAHair.Children.Add(new HorizontalStackLayout { Spacing = 8, Children = { new Label { FontSize = 13, Text = d.Key }, value } });
        }
        _compareCount = new Label { FontSize = 13, TextColor = Theme.Muted, AutomationId = "hair_compare_count" };
        SecAHair.Children.Add(_compareCount);
        UpdateCompareCount();
    }
}
