// Tests of the makeup and hair pages' jobs: the makeup page's check and sample looks from the start; the page
// as the program builds it (its tabs, switches, sliders and save) and the classes it calls (the
// composer its preview runs, the face brush); and both pages on the host with the engine stand-in
// (the preview on the head, the brush on the 3D face, bare face, hair, the hair page's try-on).
using System.Numerics;
using Foundation;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Hosting;
using NorroRia.Pages;
using NorroRia.Storage;
using NorroRia.Ui;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using UIKit;
using Point = Microsoft.Maui.Graphics.Point;
using Xunit;

namespace NorroRia.Tests;

/// <summary>
/// Tests here drive MakeupPage three ways: the whole app with an autorun check, the program on the
/// host, and pages built directly by NewPage whose views are found by automation id and driven
/// without a window.
/// </summary>
public class MakeupTests
{
    /// <summary>
    /// Each call installs AppleEssentials with a new MainLoop and then builds a fresh MakeupPage,
    /// so no two tests share a page.
    /// </summary>
    static MakeupPage NewPage()
    {
        AppleEssentials.Install(new MainLoop());
        return new MakeupPage();
    }

    /// <summary>
    /// Single: the automation id must occur exactly once under root, or this throws.
    /// </summary>
    static T Find<T>(View root, string automationId) where T : View =>
        root.GetVisualTreeDescendants().OfType<T>().Single(v => v.AutomationId == automationId);

    /// <summary>
    /// The tab is shown before its view is fetched; the ! holds that showing it created the view.
    /// </summary>
    static View Tab(MakeupPage page, string id)
    {
        page.ShowTabForCheckByName(id);
        return page.TabViewForCheck(id)!;
    }

    /// <summary>
    /// The region table comes from the raw face_regions.json file that FaceTests points to.
    /// </summary>
    static FaceRegionTable Table() => FaceRegionTable.Parse(File.ReadAllText(FaceTests.RawFile("face_regions.json")));

    /// <summary>The page's preview compose on a plain skin: its colour bytes, then its specular bytes if any.</summary>
    static byte[] Compose(MakeupSetting setting, IReadOnlyDictionary<string, byte[]>? strokes = null)
    {
        // A flat 256×256 skin of (210, 170, 150), so any difference between two results comes from
        // the setting or the strokes alone.
        using var skin = new Image<Rgba32>(256, 256, new Rgba32(210, 170, 150, 255));
        var result = MakeupComposer.Compose(skin, Table(), setting, strokes);
        using var composite = result.Composite;
        using var specular = result.Specular;
        // The buffer holds a 256×256 composite at four bytes a pixel.
        var bytes = new byte[256 * 256 * 4];
        composite.CopyPixelDataTo(bytes);
        if (specular == null) return bytes;
        // The specular buffer is sized from its own width, height and bits per pixel; e.g. 256×256
        // at 32 bits would be 262144 bytes.
        var spec = new byte[specular.Width * specular.Height * specular.PixelType.BitsPerPixel / 8];
        specular.CopyPixelDataTo(spec);
        // Colour and specular bytes are joined, so two results are equal only when both parts
        // match.
        return [.. bytes, .. spec];
    }

    [Fact]
    public void TheMakeupPageCheckSavesOverwritesAndSavesAsNewFromTheStart()
    {
        // AppRun starts the whole app with these environment variables set, and the test then
        // reads the app's log lines.
        using var run = new AppRun(("EVSALIA_AUTORUN", "makeup-page"), ("ATOI_AUTORUN", "makeup-page"),
            ("EVSALIA_MAKEUPCHECK_TAILOR", "0"), ("ATOI_MAKEUPCHECK_ROTATE", "0"), ("EVSALIA_MAKEUPCHECK_HAIRDEFAULT", "0"));
        // Waits for the check's closing log line, with a limit of 60, before the app must quit
        // with exit code 0.
        run.WaitFor("[MakeupCheck] ===== 終わり", 60);
        Assert.Equal(0, run.Quit());
        var lines = run.Lines;
        // On a fresh install the page opens on the first sample's face and look.
        Assert.Contains(lines, l => l.StartsWith("[MakeupCheck] OK 直接開いた") && l.Contains("顔 A1・メイク Natural"));
        // Each line is cut at its first full-width '（', so only the text before the detail is
        // compared.
        Assert.Contains("[MakeupCheck] OK 自分のメイクは上書き", lines.Select(l => l.Split('（')[0]));
        Assert.Contains("[MakeupCheck] OK 別の名前で保存は新しい id", lines);
        Assert.Contains("[MakeupCheck] OK 選ぶのタブの「自分のメイク」に出た", lines);
        // Exactly two MakeupPage save lines must carry the "（新しく" detail.
        Assert.Equal(2, lines.Count(l => l.StartsWith("[MakeupPage] OK 保存した") && l.Contains("（新しく")));
        Assert.Contains("[MakeupCheck] 片付け：作ったメイク 2 を消した", lines);
    }

    /// <summary>The looks the sample actors wear ship as samples: the page lists them on its pick tab, none under the user's own.</summary>
    [Fact]
    public void TheSampleActorsLooksAreListedAsSamples()
    {
        // RunProgram runs the script inside the program on the host; the page is reached by the
        // //makeup route and the test waits for its opening log line.
        OnHost.RunProgram(null, "[MakeupTests] listed", async () =>
        {
            var page = await OnHost.GoToAsync<MakeupPage>("//makeup");
            await OnHost.LineAsync("[MakeupPage] 開く");
            // The makeup id from each sample actor's appearance; actors without one are dropped by
            // OfType<string>.
            var looks = (await ActorStore.SamplesAsync()).Select(a => a.Appearance?["makeup"]?.GetValue<string>()).OfType<string>();
            var samples = Tab(page, "pick").GetVisualTreeDescendants().OfType<CardRow>().Single(r => r.Title == NorroRia.Localization.Str.Makeup_Samples);
            // Both lists are sorted before comparing, so order doesn't matter but missing or extra
            // ids do.
            Assert.Equal(looks.Order(), samples.Items.Select(i => i.Id).Order());
        });
    }

    [Fact]
    public async Task ASavedLookKeepsTheEditedPartAndABlankNameCancelsTheSave()
    {
        var page = NewPage();
        // id stays empty until a save succeeds, so the finally block deletes a look only if one
        // was made.
        var id = "";
        try
        {
            ((IButtonController)Find<Button>(Tab(page, "pick"), "makeup_new")).SendClicked();
            Find<Slider>(Tab(page, "lips"), "makeup_opacity_lips").Value = 0.8;
            // Moving a slider marks the page dirty, and the title gains a full-width asterisk.
            Assert.True(page.DirtyForCheck);
            Assert.EndsWith("＊", page.Title);

            // NameForCheck is static and supplies the name a save uses; finally resets it to null
            // so later tests don't inherit it.
            MakeupPage.NameForCheck = "My look";
            // With false the look is saved, and the page then holds the stored id.
            Assert.True(await page.SaveAsync(false));
            id = page.SettingForCheck.SettingId;
            Assert.True(File.Exists(MakeupSettingStore.List().Single(s => s.SettingId == id).SettingPath));
            var stored = MakeupSettingStore.Load(id);
            Assert.Equal("My look", stored.Name);
            // The slider's 0.8 reaches the stored lipstick layer as 0.8f.
            Assert.Equal(0.8f, stored.Layers.Single(l => l.Type == "lipstick").Opacity);
            Assert.False(page.DirtyForCheck);
            Assert.Equal("My look", page.Title);

            // A whitespace-only name counts as blank: the save returns false and the page keeps
            // the id it had.
            MakeupPage.NameForCheck = " ";
            Assert.False(await page.SaveAsync(true));
            Assert.Equal(id, page.SettingForCheck.SettingId);
        }
        finally
        {
            MakeupPage.NameForCheck = null;
            if (id.Length > 0) MakeupSettingStore.Delete(id);
        }
    }

    [Fact]
    public void ALookOfOnesOwnIsChosenWithItsStrokesAndNewStartsAFreshOne()
    {
        var page = NewPage();
        // The default layers plus one stroke layer with the id "stroke"; with copies the record
        // with the new Layers list.
        var look = MakeupSetting.CreateDefault("Chosen") with
        {
            Layers = [.. MakeupSetting.CreateDefault("x").Layers, new MakeupLayer { Id = "stroke", Type = "stroke", Color = "#B0304A", Opacity = 0.5f }],
        };
        // A 1024×1024 one-byte mask in which the 50 bytes from index 1000 are 255, so 50 texels
        // are painted.
        var mask = new byte[1024 * 1024];
        mask.AsSpan(1000, 50).Fill(255);
        // The stroke masks are saved with the setting, keyed by layer id.
        var id = MakeupSettingStore.Save(look, new Dictionary<string, byte[]> { ["stroke"] = mask }).SettingId;
        try
        {
            // The user's row is the one card row holding the saved id; its button picks the look.
            var mine = Tab(page, "pick").GetVisualTreeDescendants().OfType<CardRow>().Single(r => r.Items.Any(i => i.Id == id));
            ((IButtonController)mine.ButtonOf(id)!).SendClicked();
            Assert.Equal(id, page.SettingForCheck.SettingId);
            Assert.Equal("Chosen", page.Title);
            // The mask comes back with the look as 50 painted texels, and picking a look is not an
            // edit, so the page stays clean.
            Assert.Equal(50, page.StrokeTexelsForCheck);
            Assert.False(page.DirtyForCheck);
            Assert.Equal(id, mine.Selected);

            ((IButtonController)Find<Button>(Tab(page, "pick"), "makeup_new")).SendClicked();
            // New clears the id to "" and drops both the stroke layer and its texels.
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
            // A tab has at most one chip row; null means a one-part tab, and the loop then runs
            // once on its type.
            var chips = view.GetVisualTreeDescendants().OfType<ChipRow>().SingleOrDefault();
            foreach (var type in chips?.Items.Select(i => i.Id) ?? [single])
            {
                if (chips != null) ((IButtonController)chips.ButtonOf(type)!).SendClicked();
                var on = Find<Switch>(view, "makeup_on_" + tab);
                on.IsToggled = true;
                // The overall tone is driven by its brightness slider at 1.3; every other part by
                // its opacity slider at 1.
                if (type == "overallTone") Find<Slider>(view, "makeup_brightness_" + tab).Value = 1.3;
                else Find<Slider>(view, "makeup_opacity_" + tab).Value = 1;
                // The preview is composed with the part on and again after switching it off; the
                // two must differ, and every layer of that type must end up disabled.
                var shown = Compose(page.SettingForCheck);
                on.IsToggled = false;
                Assert.All(page.SettingForCheck.Layers.Where(l => l.Type == type), l => Assert.False(l.Enabled));
                Assert.NotEqual(shown, Compose(page.SettingForCheck));
                seen.Add(type);
            }
        }
        // Also pins the chip order and count: the eyes tab gives four types and the lips tab two.
        Assert.Equal(["overallTone", "eyeshadow", "eyeliner", "underEye", "glitter", "eyebrow", "blush", "lipstick", "gloss"], seen);
    }

    [Fact]
    public void AStrokeShowsInThePreviewAndErasingTakesItAway()
    {
        var page = NewPage();
        var brush = Tab(page, "brush");
        Find<Switch>(brush, "makeup_brush_on").IsToggled = true;
        Assert.True(page.BrushOnForCheck);
        // The brush is switched on before this lookup; Single needs exactly one stroke layer in
        // the setting.
        var layer = page.SettingForCheck.Layers.Single(l => l.Type == "stroke");

        // The face as the page reads it from the 3D geometry: one vertex per triangle corner.
        var landmarks = FaceTests.CanonicalLandmarks();
        // TriangleIndices gives the landmark index of each triangle corner; each corner becomes
        // its own vertex with its own UV, so the index list is just 0 to n − 1.
        var corners = FaceMeshTopology.TriangleIndices;
        var positions = corners.Select(i => landmarks[i]).ToList();
        // A corner with no UV in the table gets (0, 0).
        var uvs = corners.Select(i => FaceMeshUvTable.TryGetUv(i, out float u, out float v) ? new Vector2(u, v) : default).ToList();
        var indices = Enumerable.Range(0, corners.Length).ToList();
        // size is the face's width in x; the brush size is 8 % of it for painting and 20 % with
        // full hardness for erasing, both at landmark 50.
        float size = landmarks.Max(p => p.X) - landmarks.Min(p => p.X);

        var mask = new byte[1024 * 1024];
        // ToArray copies the mask before Paint writes into it in place, so the untouched mask's
        // hash can be compared.
        var before = mask.ToArray();
        var bare = Compose(page.SettingForCheck, new Dictionary<string, byte[]> { [layer.Id] = mask });
        var stroke = FaceBrush.Paint(mask, 1024, 1024, positions, uvs, indices, landmarks[50], size * 0.08f);
        Assert.True(stroke.PaintedTexels > 0);
        Assert.NotEqual(bare, Compose(page.SettingForCheck, new Dictionary<string, byte[]> { [layer.Id] = mask }));
        Assert.NotEqual(MakeupSettingIo.ComputeStrokeHash(before), MakeupSettingIo.ComputeStrokeHash(mask));

        FaceBrush.Paint(mask, 1024, 1024, positions, uvs, indices, landmarks[50], size * 0.2f, hardness: 1f, erase: true);
        // The wider, hard erase at the same point clears every texel, and the preview then equals
        // the bare one exactly.
        Assert.All(mask, b => Assert.Equal(0, b));
        Assert.Equal(bare, Compose(page.SettingForCheck, new Dictionary<string, byte[]> { [layer.Id] = mask }));

        // Leaving the brush tab puts the brush down.
        Tab(page, "pick");
        Assert.False(page.BrushOnForCheck);
    }

    [Fact]
    public void TheLightTabSetsAClampedLightAndResetsIt()
    {
        var page = NewPage();
        // The light button sits on the page's bar rather than in a tab, so it is found from
        // page.Content; it is pressed while the lips tab is open.
        var bar = page.Content.GetVisualTreeDescendants().OfType<Button>().Single(b => b.AutomationId == "makeup_light");
        Tab(page, "lips");
        ((IButtonController)bar).SendClicked();
        var light = page.TabViewForCheck("light")!;
        Assert.Equal("light", page.TabForCheck);
        var reset = Find<Button>(light, "makeup_light_reset");
        // Reset is disabled while the light equals its default.
        Assert.False(reset.IsEnabled);

        Find<Slider>(light, "makeup_light_brightness").Value = 1.537;
        Find<Slider>(light, "makeup_light_kelvin").Value = 2700;
        // The stored brightness is 1.55, not the slider's 1.537.
        Assert.Equal(1.55f, page.LightForCheck.Brightness);
        Assert.True(reset.IsEnabled);
        // At 2700 K red is full and blue below 0.7; at 10000 K blue is full and red below 0.9.
        var warm = MakeupPage.KelvinToRgb(page.LightForCheck.Kelvin);
        Assert.True(warm.Item1 == 1f && warm.Item3 < 0.7f);
        var cool = MakeupPage.KelvinToRgb(10000);
        Assert.True(cool.Item3 == 1f && cool.Item1 < 0.9f);
        // Near white the colour snaps to white.
        Find<Slider>(light, "makeup_light_kelvin").Value = 6600;
        Assert.Equal((1f, 1f, 1f), MakeupPage.KelvinToRgb(page.LightForCheck.Kelvin));

        // Each out-of-range field is clamped: brightness 9 to 2, height −90 to LightHeightMinDeg,
        // side 200 to LightSideMaxDeg and 1000 K to LightKelvinMin.
        page.SetLight(new MakeupPage.LightLook(9f, -90f, 200f, 1000f));
        Assert.Equal(new MakeupPage.LightLook(2f, MakeupPage.LightHeightMinDeg, MakeupPage.LightSideMaxDeg, MakeupPage.LightKelvinMin), page.LightForCheck);

        ((IButtonController)reset).SendClicked();
        // Reset restores LightLook.Default, and pressing the bar button again returns to the lips
        // tab the light was opened from.
        Assert.Equal(MakeupPage.LightLook.Default, page.LightForCheck);
        ((IButtonController)bar).SendClicked();
        Assert.Equal("lips", page.TabForCheck);
    }
}

// The makeup and hair pages on the host with the engine stand-in: each starts and shuts down the one
// engine, so they run with the other engine tests, alone.
[Collection(nameof(RbfxSceneTests))]
public class FacePagesOnHostTests
{
    /// <summary>A body seed for the first sample actor's body whose face geometry is the canonical face, one vertex per corner, facing the front camera.</summary>
    static string FaceSeed()
    {
        var landmarks = FaceTests.CanonicalLandmarks();
        var corners = FaceMeshTopology.TriangleIndices;
        // Landmarks are scaled by 30 and moved so that (0.5, 0.4, 0) lands on (0, 152, 0), the
        // Head bone's head; y is flipped, so a larger landmark y goes lower.
        var pos = corners.SelectMany(i => new[] { (landmarks[i].X - 0.5f) * 30f, 152f - (landmarks[i].Y - 0.4f) * 30f, landmarks[i].Z * 30f });
        var uv = corners.SelectMany(i => FaceMeshUvTable.TryGetUv(i, out float u, out float v) ? new[] { u, v } : new[] { 0f, 0f });
        // The invariant culture keeps '.' as the decimal point, so the JSON stays valid under any
        // locale.
        string F(IEnumerable<float> v) => string.Join(",", v.Select(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        // Three bones, a one-triangle body mesh, then the face mesh with positions, UVs and
        // indices 0 to n − 1; the trailing "}}}}" emits the two braces that close face_mesh and
        // the root.
        return """
            {"metadata":{"height_cm":165},
             "skeleton":{"bones":[{"name":"Hips","parent":"","head":[0,90,0]},{"name":"Spine","parent":"Hips","head":[0,110,0]},
               {"name":"Head","parent":"Spine","head":[0,152,0]}]},
             "body_mesh":{"positions":[0,0,0, 1,0,0, 0,1,0],"indices":[0,1,2]},
            """ + $"\"face_mesh\":{{\"positions\":[{F(pos)}],\"uv\":[{F(uv)}],\"indices\":[{string.Join(",", Enumerable.Range(0, corners.Length))}]}}}}";
    }

    /// <summary>
    /// Opens the page in a window on the host with the first sample actor's body (the seed above),
    /// a captured face and the body's default wig (a box model), runs the script once the actor is
    /// prepared, then closes the window and takes the files away.
    /// </summary>
    static void RunPrepared(Func<MakeupPage, Task> script)
    {
        OnHost.Install();
        // The seed replaces the h165_slender pattern's JSON, and the rig definition is copied
        // beside it.
        var seed = NorroRia.Rbfx.BodyMeshLoader.Patterns.Single(p => p.BodyId == "h165_slender").JsonPath;
        Directory.CreateDirectory(Path.GetDirectoryName(seed)!);
        File.WriteAllText(seed, FaceSeed());
        File.Copy(Path.Combine(AppContext.BaseDirectory, "bodies/rigdef-1.json"), Path.Combine(Path.GetDirectoryName(seed)!, "rigdef-1.json"), true);
        // The wig file takes the name DefaultWigFor gives for h165_slender, so the page loads it
        // as that body's default wig.
        var wig = Path.Combine(Directory.CreateDirectory(AppStoragePaths.Wigs).FullName, MakeupPage.DefaultWigFor("h165_slender") + ".glb");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "props/chair_wood/chair_wood.glb"), wig, true);
        var capture = Directory.CreateTempSubdirectory("capture").FullName;
        // The capture gets both files CreateFromCaptureAsync needs, each the same flat skin.
        using (var skin = new Image<Rgba32>(256, 256, new Rgba32(210, 170, 150, 255)))
        {
            skin.SaveAsPng(Path.Combine(capture, "face_texture_front.png"));
            skin.SaveAsPng(Path.Combine(capture, "Front.png"));
        }
        // RunPrepared is synchronous, so the face is made with a blocking wait.
        var face = FaceDataStore.CreateFromCaptureAsync(capture, "Test face").GetAwaiter().GetResult();
        var page = new MakeupPage();
        try
        {
            OnHost.RunPage(page, async () =>
            {
                // Waits up to 200 × 50 ms, about 10 s, for the actor to be prepared before the
                // script runs.
                for (var i = 0; i < 200 && !page.PreparedForCheck; i++) await Task.Delay(50);
                Assert.True(page.PreparedForCheck, "the actor was not prepared");
                await script(page);
            });
        }
        finally
        {
            // The seed, the wig and the face folder are removed even if the script fails.
            File.Delete(seed);
            File.Delete(wig);
            Directory.Delete(face.DirectoryPath, true);
        }
    }

    /// <summary>
    /// First, not Single: on the full page a matching id may occur more than once.
    /// </summary>
    static T Find<T>(View root, string automationId) where T : View =>
        root.GetVisualTreeDescendants().OfType<T>().First(v => v.AutomationId == automationId);

    static void Click(View root, string automationId) => ((IButtonController)Find<Button>(root, automationId)).SendClicked();

    /// <summary>The texture of the newest face material the page put on the head (none: null); materials without a diffuse texture are passed over.</summary>
    static string? FaceTexture() =>
        new DirectoryInfo(MakeupTextures.WorkDirectory()).GetFiles("*.material.xml").OrderBy(f => f.LastWriteTimeUtc)
            .Select(f => System.Xml.Linq.XElement.Load(f.FullName).Elements("texture").FirstOrDefault(t => (string?)t.Attribute("unit") == "diffuse")?.Attribute("name")?.Value)
            .LastOrDefault(n => n != null);

    /// <summary>
    /// Polls up to 100 × 50 ms for a different texture name; on timeout the unchanged name is
    /// returned and the caller's assertion fails.
    /// </summary>
    static async Task<string?> NextFaceTextureAsync(string? before)
    {
        for (var i = 0; i < 100 && FaceTexture() == before; i++) await Task.Delay(50);
        return FaceTexture();
    }

    [Fact]
    public void TheBrushPaintsOnThe3DFaceAndUndoTakesTheStrokeBack()
    {
        // The counts are captured by the script and asserted only after RunPrepared returns.
        int before = -1, painted = -1, undone = -1;
        RunPrepared(async page =>
        {
            page.ShowTabForCheckByName("brush");
            var brush = page.TabViewForCheck("brush")!;
            Find<Switch>(brush, "makeup_brush_on").IsToggled = true;
            Assert.True(page.BrushOnForCheck);
            before = page.StrokeTexelsForCheck;
            // The touch surface is the first BoxView under the panel's parent; the drag runs from
            // its centre 18 points right in six steps of 3 and lifts there.
            var surface = page.PanelForCheck.Parent.GetVisualTreeDescendants().OfType<BoxView>().First();
            var c = new Point(surface.Width / 2, surface.Height / 2);
            page.TouchForCheck.Feed(1, SurfaceTouch.Phase.Down, c);
            for (var i = 1; i <= 6; i++) page.TouchForCheck.Feed(1, SurfaceTouch.Phase.Move, new Point(c.X + i * 3, c.Y));
            page.TouchForCheck.Feed(1, SurfaceTouch.Phase.Up, new Point(c.X + 18, c.Y));
            painted = page.StrokeTexelsForCheck;
            // One undo takes back the whole drag, restoring the count from before it.
            Click(brush, "makeup_brush_undo");
            undone = page.StrokeTexelsForCheck;
            await Task.CompletedTask;
        });
        Assert.True(painted > before, $"painted {before}→{painted}");
        Assert.Equal(before, undone);
    }

    [Fact]
    public void EditingAPartPutsANewPreviewOnTheHeadAndBareFaceShowsTheFaceWithoutMakeup()
    {
        RunPrepared(async page =>
        {
            // The face texture before any edit, possibly null.
            var made = FaceTexture();
            page.ShowTabForCheckByName("lips");
            var opacity = Find<Slider>(page.TabViewForCheck("lips")!, "makeup_opacity_lips");
            opacity.Value = 1;
            var strong = await NextFaceTextureAsync(made);
            // A lips edit writes a new material whose texture file name starts with "preview_".
            Assert.StartsWith("preview_", Path.GetFileName(strong));
            using var strongImage = SixLabors.ImageSharp.Image.Load<Rgba32>(strong!);
            opacity.Value = 0;
            var preview = await NextFaceTextureAsync(strong);
            using var noneImage = SixLabors.ImageSharp.Image.Load<Rgba32>(preview!);
            Assert.Equal((strongImage.Width, strongImage.Height), (noneImage.Width, noneImage.Height));
            // Both previews have the same size, and at least one pixel in the centre column
            // differs between full and zero lipstick opacity.
            Assert.Contains(Enumerable.Range(0, strongImage.Height), y => strongImage[strongImage.Width / 2, y] != noneImage[noneImage.Width / 2, y]);

            // The bare button shows a texture without the preview prefix; pressing it again brings
            // a preview back.
            Click(page.Content, "makeup_bare");
            var bare = await NextFaceTextureAsync(preview);
            Assert.DoesNotContain("preview_", Path.GetFileName(bare));
            Click(page.Content, "makeup_bare");
            Assert.StartsWith("preview_", Path.GetFileName(await NextFaceTextureAsync(bare)));
        });
    }

    [Fact]
    public void AnActorFromTheTailorOpensWithItsLookAndWigAndGetsTheSavedLookBack()
    {
        OnHost.Install();
        var look = MakeupSettingStore.Save(MakeupSetting.CreateDefault("Sora's look")).SettingId;
        // PendingActor is set before RunPrepared builds the page, which then opens with this
        // actor's look and wig; its face id matches no stored face.
        MakeupPage.PendingActor = new MakeupPage.ActorTarget("Sora", "h165_slender", "no-such-face", look, MakeupPage.DefaultWigFor("h165_slender"));
        try
        {
            RunPrepared(async page =>
            {
                Assert.Equal(look, page.SettingForCheck.SettingId);
                Assert.Equal("Sora's look", page.Title);
                Assert.Equal(MakeupPage.DefaultWigFor("h165_slender"), page.WigShownForCheck);
                page.ShowTabForCheckByName("eyes");
                // For this actor the eyes tab shows its lash shortcut.
                Assert.True(page.LashShortcutForCheck!.IsVisible);
                Find<Slider>(page.TabViewForCheck("eyes")!, "makeup_opacity_eyes").Value = 0.5;
                // Saving with false writes over the actor's look id, and TakeSaved hands that id
                // back.
                Assert.True(await page.SaveAsync(false));
                Assert.Equal(look, MakeupPage.TakeSaved());
                Assert.Equal(0.5f, MakeupSettingStore.Load(look).Layers.First(l => l.Type == "eyeshadow").Opacity);
            });
        }
        finally { MakeupSettingStore.Delete(look); }
    }

    [Fact]
    public void TheHairButtonTakesTheWigOffAndPutsItBackOn()
    {
        RunPrepared(async page =>
        {
            var wig = MakeupPage.DefaultWigFor("h165_slender");
            Assert.Equal(wig, page.WigShownForCheck);
            Click(page.Content, "makeup_hair");
            // Polls up to 5 s for the wig to come off; the button text then reads Makeup_HairOn.
            for (var i = 0; i < 100 && page.WigShownForCheck != null; i++) await Task.Delay(50);
            Assert.Null(page.WigShownForCheck);
            Assert.False(page.HairOnForCheck);
            Assert.Equal(NorroRia.Localization.Str.Makeup_HairOn, page.HairButtonForCheck.Text);
            Click(page.Content, "makeup_hair");
            for (var i = 0; i < 100 && page.WigShownForCheck == null; i++) await Task.Delay(50);
            Assert.Equal(wig, page.WigShownForCheck);
            Assert.Equal(NorroRia.Localization.Str.Makeup_HairOff, page.HairButtonForCheck.Text);
        });
    }

    [Fact]
    public void TheHairPageLoadsABodyPutsAWigOnItsHeadAndTintsIt()
    {
        OnHost.Install();
        var wig = Path.Combine(Directory.CreateDirectory(AppStoragePaths.Wigs).FullName, "wig_try_headlocal.glb");
        File.Copy(Path.Combine(AppContext.BaseDirectory, "props/chair_wood/chair_wood.glb"), wig, true);
        // A 4×4 grey PNG named after the wig with a "_delta" suffix is written beside it; the
        // attach status is later checked for its texture note.
        var delta = Path.ChangeExtension(wig, null) + "_delta.png";
        using (var d = new Image<Rgba32>(4, 4, new Rgba32(128, 128, 128, 255))) d.SaveAsPng(delta);
        var page = new HairSetPage();
        // The page's first label serves as its status line.
        string Status() => page.GetVisualTreeDescendants().OfType<Label>().First().Text;
        string loaded = "", attached = "", tinted = "";
        try
        {
            OnHost.RunPage(page, async () =>
            {
                // Each wait allows up to 200 × 50 ms for the status to reach the expected prefix.
                for (var i = 0; i < 200 && !Status().StartsWith("3D初期化完了"); i++) await Task.Delay(50);
                // The bundled wigs are listed too: the wig button steps to the test's own.
                var wigButton = page.FindByName<Button>("WigCycleButton");
                for (var i = 0; i < 10 && wigButton.Text != "カツラ: wig_try_headlocal"; i++) ((IButtonController)wigButton).SendClicked();
                Assert.Equal("カツラ: wig_try_headlocal", wigButton.Text);
                ((IButtonController)page.GetVisualTreeDescendants().OfType<Button>().First(b => b.Text == "人体メッシュ読込")).SendClicked();
                for (var i = 0; i < 200 && !Status().StartsWith("人体表示"); i++) await Task.Delay(50);
                loaded = Status();
                ((IButtonController)page.GetVisualTreeDescendants().OfType<Button>().First(b => b.Text == "カツラ装着")).SendClicked();
                attached = Status();
                // The only slider ranging from 4 to 20 is set to 12, and the level label must then
                // start with 12.
                page.GetVisualTreeDescendants().OfType<Slider>().First(v => v.Minimum == 4 && v.Maximum == 20).Value = 12;
                tinted = page.GetVisualTreeDescendants().OfType<Label>().First(l => l.Text?.StartsWith("レベル") == true).Text;
            });
        }
        finally
        {
            // Deletes every wig_try_ file in the wigs folder, the wig and its delta PNG alike.
            foreach (var f in Directory.GetFiles(AppStoragePaths.Wigs, "wig_try_*")) File.Delete(f);
        }
        // The statuses were captured during the run and are checked after the window has closed.
        Assert.Contains("Head ノード発見", loaded);
        Assert.StartsWith("カツラ装着（", attached);
        Assert.Contains("テクスチャ有り", attached);
        Assert.StartsWith("レベル 12／", tinted);
    }
}

