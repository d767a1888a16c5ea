// Tests of the makeup page's jobs through the page as the program builds it (its tabs, switches,
// sliders and save) and the classes it calls: the composer its preview runs and the face brush.
using System.Numerics;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using NorroRia.Pages;
using NorroRia.Storage;
using NorroRia.Ui;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace NorroRia.Tests;

public class MakeupTests
{
    static MakeupPage NewPage()
    {
        AppleEssentials.Install(new MainLoop());
        return new MakeupPage();
    }

    static T Find<T>(View root, string automationId) where T : View =>
        root.GetVisualTreeDescendants().OfType<T>().Single(v => v.AutomationId == automationId);

    static View Tab(MakeupPage page, string id)
    {
        page.ShowTabForCheckByName(id);
        return page.TabViewForCheck(id)!;
    }

    static FaceRegionTable Table() => FaceRegionTable.Parse(File.ReadAllText(FaceTests.RawFile("face_regions.json")));

    /// <summary>The page's preview compose on a plain skin: its colour bytes, then its specular bytes if any.</summary>
    static byte[] Compose(MakeupSetting setting, IReadOnlyDictionary<string, byte[]>? strokes = null)
    {
        using var skin = new Image<Rgba32>(256, 256, new Rgba32(210, 170, 150, 255));
        var result = MakeupComposer.Compose(skin, Table(), setting, strokes);
        using var composite = result.Composite;
        using var specular = result.Specular;
        var bytes = new byte[256 * 256 * 4];
        composite.CopyPixelDataTo(bytes);
        if (specular == null) return bytes;
        var spec = new byte[specular.Width * specular.Height * specular.PixelType.BitsPerPixel / 8];
        specular.CopyPixelDataTo(spec);
        return [.. bytes, .. spec];
    }

    [Fact]
    public async Task ALookIsCreatedNamedSavedOverwrittenAndSavedAsNew()
    {
        var page = NewPage();
        var created = new List<string>();
        try
        {
            ((IButtonController)Find<Button>(Tab(page, "pick"), "makeup_new")).SendClicked();
            Find<Slider>(Tab(page, "lips"), "makeup_opacity_lips").Value = 0.8;
            Assert.True(page.DirtyForCheck);
            Assert.EndsWith("＊", page.Title);

            MakeupPage.NameForCheck = "My look";
            Assert.True(await page.SaveAsync(false));
            var id = page.SettingForCheck.SettingId;
            created.Add(id);
            var entry = MakeupSettingStore.List().Single(s => s.SettingId == id);
            Assert.True(File.Exists(entry.SettingPath));
            var stored = MakeupSettingStore.Load(id);
            Assert.Equal("My look", stored.Name);
            Assert.Equal(0.8f, stored.Layers.Single(l => l.Type == "lipstick").Opacity);
            Assert.False(page.DirtyForCheck);
            Assert.Equal("My look", page.Title);
            Assert.Contains(Tab(page, "pick").GetVisualTreeDescendants().OfType<CardRow>().SelectMany(r => r.Items), i => i.Id == id);

            // Saving a look of one's own overwrites it and keeps its name; "save as" makes another.
            Find<Slider>(Tab(page, "brow"), "makeup_opacity_brow").Value = 0.3;
            MakeupPage.NameForCheck = "unused";
            Assert.True(await page.SaveAsync(false));
            Assert.Equal(id, page.SettingForCheck.SettingId);
            Assert.Equal(0.3f, MakeupSettingStore.Load(id).Layers.Single(l => l.Type == "eyebrow").Opacity);
            Assert.Equal("My look", MakeupSettingStore.Load(id).Name);

            MakeupPage.NameForCheck = "My look 2";
            ((IButtonController)Find<Button>(Tab(page, "pick"), "makeup_save_as")).SendClicked();
            Assert.NotEqual(id, page.SettingForCheck.SettingId);
            created.Add(page.SettingForCheck.SettingId);
            Assert.Equal("My look 2", MakeupSettingStore.Load(page.SettingForCheck.SettingId).Name);

            // A blank name cancels the save.
            MakeupPage.NameForCheck = " ";
            ((IButtonController)Find<Button>(Tab(page, "pick"), "makeup_save_as")).SendClicked();
            Assert.Equal(2, MakeupSettingStore.List().Count(s => created.Contains(s.SettingId)));
        }
        finally
        {
            MakeupPage.NameForCheck = null;
            foreach (var id in created) MakeupSettingStore.Delete(id);
        }
    }

    [Fact]
    public void ALookOfOnesOwnIsChosenWithItsStrokesAndNewStartsAFreshOne()
    {
        var page = NewPage();
        var look = MakeupSetting.CreateDefault("Chosen") with
        {
            Layers = [.. MakeupSetting.CreateDefault("x").Layers, new MakeupLayer { Id = "stroke", Type = "stroke", Color = "#B0304A", Opacity = 0.5f }],
        };
        var mask = new byte[1024 * 1024];
        mask.AsSpan(1000, 50).Fill(255);
        var id = MakeupSettingStore.Save(look, new Dictionary<string, byte[]> { ["stroke"] = mask }).SettingId;
        try
        {
            var mine = Tab(page, "pick").GetVisualTreeDescendants().OfType<CardRow>().Single(r => r.Items.Any(i => i.Id == id));
            ((IButtonController)mine.ButtonOf(id)!).SendClicked();
            Assert.Equal(id, page.SettingForCheck.SettingId);
            Assert.Equal("Chosen", page.Title);
            Assert.Equal(50, page.StrokeTexelsForCheck);
            Assert.False(page.DirtyForCheck);
            Assert.Equal(id, mine.Selected);

            ((IButtonController)Find<Button>(Tab(page, "pick"), "makeup_new")).SendClicked();
            Assert.Equal("", page.SettingForCheck.SettingId);
            Assert.Equal(0, page.StrokeTexelsForCheck);
            Assert.DoesNotContain(page.SettingForCheck.Layers, l => l.Type == "stroke");
        }
        finally { MakeupSettingStore.Delete(id); }
    }

    [Fact]
    public void EveryPartTabSwitchesItsPartInThePreview()
    {
        var page = NewPage();
        // A tab of one part shows no part chips.
        var tabs = new[] { ("base", "overallTone"), ("eyes", ""), ("brow", "eyebrow"), ("cheek", "blush"), ("lips", "") };
        var seen = new List<string>();
        foreach (var (tab, single) in tabs)
        {
            var view = Tab(page, tab);
            var chips = view.GetVisualTreeDescendants().OfType<ChipRow>().SingleOrDefault();
            foreach (var type in chips?.Items.Select(i => i.Id) ?? [single])
            {
                if (chips != null) ((IButtonController)chips.ButtonOf(type)!).SendClicked();
                var on = Find<Switch>(view, "makeup_on_" + tab);
                on.IsToggled = true;
                if (type == "overallTone") Find<Slider>(view, "makeup_brightness_" + tab).Value = 1.3;
                else Find<Slider>(view, "makeup_opacity_" + tab).Value = 1;
                var shown = Compose(page.SettingForCheck);
                on.IsToggled = false;
                Assert.All(page.SettingForCheck.Layers.Where(l => l.Type == type), l => Assert.False(l.Enabled));
                Assert.NotEqual(shown, Compose(page.SettingForCheck));
                seen.Add(type);
            }
        }
        Assert.Equal(["overallTone", "eyeshadow", "eyeliner", "underEye", "glitter", "eyebrow", "blush", "lipstick", "gloss"], seen);
    }

    [Fact]
    public void TheBrushPaintsItsStrokeLayerIntoThePreviewAndUndoTakesTheStrokeBack()
    {
        var page = NewPage();
        var brush = Tab(page, "brush");
        Find<Switch>(brush, "makeup_brush_on").IsToggled = true;
        Assert.True(page.BrushOnForCheck);
        var layer = page.SettingForCheck.Layers.Single(l => l.Type == "stroke");

        // The face as the page reads it from the 3D geometry: one vertex per triangle corner.
        var landmarks = FaceTests.CanonicalLandmarks();
        var corners = FaceMeshTopology.TriangleIndices;
        var positions = corners.Select(i => landmarks[i]).ToList();
        var uvs = corners.Select(i => FaceMeshUvTable.TryGetUv(i, out float u, out float v) ? new Vector2(u, v) : default).ToList();
        var indices = Enumerable.Range(0, corners.Length).ToList();
        float size = landmarks.Max(p => p.X) - landmarks.Min(p => p.X);

        var mask = new byte[1024 * 1024];
        var before = mask.ToArray();
        var bare = Compose(page.SettingForCheck, new Dictionary<string, byte[]> { [layer.Id] = mask });
        var stroke = FaceBrush.Paint(mask, 1024, 1024, positions, uvs, indices, landmarks[50], size * 0.08f);
        Assert.True(stroke.PaintedTexels > 0);
        Assert.NotEqual(bare, Compose(page.SettingForCheck, new Dictionary<string, byte[]> { [layer.Id] = mask }));
        Assert.NotEqual(MakeupSettingIo.ComputeStrokeHash(before), MakeupSettingIo.ComputeStrokeHash(mask));

        // Undo puts back the buffer kept at the stroke's start; erasing over the stroke clears it too.
        Assert.Equal(bare, Compose(page.SettingForCheck, new Dictionary<string, byte[]> { [layer.Id] = before }));
        FaceBrush.Paint(mask, 1024, 1024, positions, uvs, indices, landmarks[50], size * 0.2f, hardness: 1f, erase: true);
        Assert.All(mask, b => Assert.Equal(0, b));

        // Leaving the brush tab puts the brush down.
        Tab(page, "pick");
        Assert.False(page.BrushOnForCheck);
    }

    [Fact]
    public void TheLightTabSetsAClampedLightAndResetsIt()
    {
        var page = NewPage();
        var bar = page.Content.GetVisualTreeDescendants().OfType<Button>().Single(b => b.AutomationId == "makeup_light");
        Tab(page, "lips");
        ((IButtonController)bar).SendClicked();
        var light = page.TabViewForCheck("light")!;
        Assert.Equal("light", page.TabForCheck);
        var reset = Find<Button>(light, "makeup_light_reset");
        Assert.False(reset.IsEnabled);

        Find<Slider>(light, "makeup_light_brightness").Value = 1.537;
        Find<Slider>(light, "makeup_light_kelvin").Value = 2700;
        Assert.Equal(1.55f, page.LightForCheck.Brightness);
        Assert.True(reset.IsEnabled);
        var warm = MakeupPage.KelvinToRgb(page.LightForCheck.Kelvin);
        Assert.True(warm.Item1 == 1f && warm.Item3 < 0.7f);
        var cool = MakeupPage.KelvinToRgb(10000);
        Assert.True(cool.Item3 == 1f && cool.Item1 < 0.9f);
        // Near white the colour snaps to white.
        Find<Slider>(light, "makeup_light_kelvin").Value = 6600;
        Assert.Equal((1f, 1f, 1f), MakeupPage.KelvinToRgb(page.LightForCheck.Kelvin));

        page.SetLight(new MakeupPage.LightLook(9f, -90f, 200f, 1000f));
        Assert.Equal(new MakeupPage.LightLook(2f, MakeupPage.LightHeightMinDeg, MakeupPage.LightSideMaxDeg, MakeupPage.LightKelvinMin), page.LightForCheck);

        ((IButtonController)reset).SendClicked();
        Assert.Equal(MakeupPage.LightLook.Default, page.LightForCheck);
        ((IButtonController)bar).SendClicked();
        Assert.Equal("lips", page.TabForCheck);
    }
}
