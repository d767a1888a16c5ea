// Tests of the string catalogue behind Str: texts and placed values, every member's text and placeholders,
// the language choice and PickName.
using System.Globalization;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using NorroRia.Localization;
using Xunit;

namespace NorroRia.Tests;

public class StrTests
{
    [Fact]
    public void CatalogueGivesEnglishTextsAndPlacesTheValues()
    {
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        Assert.Equal("Cancel", Str.Common_Cancel);
        Assert.Equal("Renamed \"intro\" to \"intro_2\".", Str.Scenes_Renamed("intro", "intro_2"));
        Assert.Equal("Body switched to Slender (1.3 s).", Str.Pick_BodySwitched(1.26, "Slender"));
        // A key with no text comes back as itself, and Format then has nothing to fill.
        Assert.Equal("No_Such_Key", Str.Get("No_Such_Key"));
        Assert.Equal("No_Such_Key", Str.Format("No_Such_Key", 1));
    }

    [Fact]
    public void EveryMemberHasATextWithExactlyThePlaceholdersItPasses()
    {
        var holes = new Regex(@"\{(\d+)(?:,-?\d+)?(?::[^{}]*)?\}");
        var props = typeof(Str).GetProperties(BindingFlags.Public | BindingFlags.Static).Where(p => p.PropertyType == typeof(string)).ToList();
        var methods = typeof(Str).GetMethods(BindingFlags.Public | BindingFlags.Static)
            .Where(m => m.ReturnType == typeof(string) && !m.IsSpecialName && m.Name is not (nameof(Str.Get) or nameof(Str.Format) or nameof(Str.PickName)))
            .ToList();
        Assert.True(props.Count + methods.Count > 2000);
        foreach (var p in props)
        {
            var text = (string)p.GetValue(null)!;
            Assert.True(text != p.Name, $"{p.Name} has no text");
            Assert.False(holes.IsMatch(text), $"{p.Name} is read by Get but has a placeholder: {text}");
        }
        foreach (var m in methods)
        {
            var n = m.GetParameters().Length;
            var raw = Str.Get(m.Name);
            Assert.True(raw != m.Name, $"{m.Name} has no text");
            var used = holes.Matches(raw.Replace("{{", "").Replace("}}", "")).Select(x => int.Parse(x.Groups[1].Value)).Distinct().Order();
            Assert.True(used.SequenceEqual(Enumerable.Range(0, n)), $"{m.Name} passes {n} values but its text is: {raw}");
            var args = Enumerable.Range(0, n).Select(i => (object)$"<v{i}>").ToArray();
            var shown = (string)m.Invoke(null, args)!;
            Assert.All(args, a => Assert.Contains((string)a, shown));
        }
    }

    [Fact]
    public void LanguageIsTheOverrideWhenValidElseTheOsLanguage()
    {
        _ = Str.Culture; // the screen language is fixed before the variables below change
        var detect = typeof(Str).GetMethod("Detect", BindingFlags.NonPublic | BindingFlags.Static)!;
        string Lang(string? env, string os)
        {
            var keep = (Environment.GetEnvironmentVariable("EVSALIA_UI_LANG"), Environment.GetEnvironmentVariable("LANGUAGE"));
            try
            {
                Environment.SetEnvironmentVariable("EVSALIA_UI_LANG", env);
                Environment.SetEnvironmentVariable("LANGUAGE", os);
                return ((CultureInfo)detect.Invoke(null, null)!).Name;
            }
            finally
            {
                Environment.SetEnvironmentVariable("EVSALIA_UI_LANG", keep.Item1);
                Environment.SetEnvironmentVariable("LANGUAGE", keep.Item2);
            }
        }
        Assert.Equal("ja", Lang("ja", "en_US.UTF-8"));
        Assert.Equal("en", Lang("en", "ja_JP.UTF-8"));
        Assert.Equal("ja", Lang("EN", "ja_JP.UTF-8"));
        Assert.Equal("en", Lang(null, "fr_FR.UTF-8"));
    }

    [Fact]
    public void PickNameFollowsTheScreenLanguageAndSkipsEmptySides()
    {
        var both = JsonNode.Parse("""{"ja":"あ","en":"A"}""");
        Assert.Equal(Str.IsEnglish ? "A" : "あ", Str.PickName(both));
        Assert.Equal("あ", Str.PickName(JsonNode.Parse("""{"ja":"あ","en":""}""")));
        Assert.Equal("fb", Str.PickName(JsonNode.Parse("""{"ja":"","en":3}"""), "fb"));
        Assert.Equal("", Str.PickName(JsonValue.Create(""), "fb"));
        Assert.Equal("fb", Str.PickName(JsonValue.Create(3), "fb"));
        Assert.Null(Str.PickName(null));
    }
}
