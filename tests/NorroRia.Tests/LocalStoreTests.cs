/*
 * The device's own stores in the app's data folder on the host's Essentials defaults: faces,
 * makeup settings, My Sets, user patterns and wall photos stored and read back; QR images that
 * decode back to their text (a small reader of versions 1 to 3 here); the bundled genre and lesson
 * catalogues and the rules they are read by; parts of another scene borrowed and undone once, a
 * sample's set borrowed into a copy of the narrated sample, and a song sample's camera into a song
 * copy of the user's.
 */
using System.Text.Json.Nodes;
using NorroRia.Pages;
using NorroRia.Storage;
using NorroRia.Studio;
using SixLabors.ImageSharp;
using Color = SixLabors.ImageSharp.Color;
using Image = SixLabors.ImageSharp.Image;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace NorroRia.Tests;

/// <summary>
/// Each test works in the app's real storage folders, so ids made here take the first eight hex
/// digits of a new GUID and repeated runs don't meet each other's folders.
/// </summary>
public class LocalStoreTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so VideoTests.Start runs before every test in
    /// this class.
    /// </summary>
    public LocalStoreTests() => VideoTests.Start();

    /// <summary>
    /// Writes a w×h PNG filled with one colour into dir and returns its full path; the tests use it
    /// for capture photos, patterns and wall photos.
    /// </summary>
    static string Png(string dir, string name, int w, int h, Rgba32 colour)
    {
        var path = Path.Combine(dir, name);
        using var img = new Image<Rgba32>(w, h, colour);
        img.SaveAsPng(path);
        return path;
    }

    [Fact]
    public async Task Faces_makeup_settings_and_my_sets_are_stored_and_read_back()
    {
        // Both capture files are written here; deleting Front.png below shows that a face can't be
        // made without it.
        var capture = Directory.CreateTempSubdirectory("capture").FullName;
        Png(capture, "face_texture_front.png", 8, 8, Color.Bisque);
        Png(capture, "Front.png", 8, 8, Color.Gray);
        var face = await FaceDataStore.CreateFromCaptureAsync(capture, "Me");
        // Single with a predicate fails if the new face id is listed zero times or more than once.
        var listed = Assert.Single(FaceDataStore.List(), f => f.FaceId == face.FaceId);
        Assert.Equal("Me", listed.DisplayName);
        Assert.True(File.Exists(listed.BaseTexturePath));
        File.Delete(Path.Combine(capture, "Front.png"));
        // ThrowsAsync checks the exact type, so this must be FileNotFoundException itself, not a
        // base or derived type.
        await Assert.ThrowsAsync<FileNotFoundException>(() => FaceDataStore.CreateFromCaptureAsync(capture, "No photo"));

        var setting = NorroRia.MakeupSetting.CreateDefault("Test look");
        var entry = MakeupSettingStore.Save(setting);
        // The id returned by Save is the key for Load, List and Delete below, and its length is
        // pinned at 32 characters.
        Assert.Equal(32, entry.SettingId.Length);
        var loaded = MakeupSettingStore.Load(entry.SettingId);
        Assert.Equal("Test look", loaded.Name);
        // Layers are compared in order as (Id, Color, Opacity) tuples, so a reordered or dropped
        // layer fails as well as a changed one.
        Assert.Equal(setting.Layers.Select(l => (l.Id, l.Color, l.Opacity)), loaded.Layers.Select(l => (l.Id, l.Color, l.Opacity)));
        Assert.Contains(MakeupSettingStore.List(), e => e.SettingId == entry.SettingId);
        MakeupSettingStore.Delete(entry.SettingId);
        Assert.DoesNotContain(MakeupSettingStore.List(), e => e.SettingId == entry.SettingId);

        // A My Set is listed once its set.json is there; the header renames it.
        var id = "myset_" + Guid.NewGuid().ToString("N")[..8];
        // Generation is read before anything is written, so the later check shows that adding the
        // set raised it.
        var generation = MySetStore.Generation;
        // The header carries the display name, the base set id and a byte array; with only the
        // header written, Find still returns null.
        await MySetStore.WriteHeaderAsync(id, "Corner room", "room_plain", [1, 2, 3]);
        Assert.Null(MySetStore.Find(id));
        // The $$ raw string interpolates only {{id}}, leaving single braces as JSON; this file
        // supplies the version 3, while its own display names lose to the header's name.
        File.WriteAllText(Path.Combine(AppStoragePaths.Sets, id, "set.json"), $$"""{ "id": "{{id}}", "version": 3, "display": { "ja": "部屋", "en": "Room" } }""");
        var set = MySetStore.Find(id);
        // Name and BasedOn come from the header, Version from set.json.
        Assert.Equal(("Corner room", 3, "room_plain"), (set.Name, set.Version, set.BasedOn));
        Assert.NotNull(set.Thumb);
        Assert.True(MySetStore.Generation > generation);
        // An id that climbs out of the sets folder is refused with false, and the set is still
        // there for the next line to delete.
        Assert.False(MySetStore.Delete("../" + id));
        Assert.True(MySetStore.Delete(id));
        Assert.Null(MySetStore.Find(id));
    }

    [Fact]
    public async Task User_patterns_and_wall_photos_are_imported_and_read_back()
    {
        var dir = Directory.CreateTempSubdirectory("pictures").FullName;
        var source = Png(dir, "check.png", 64, 32, Color.Teal);
        // The source is an opaque 64×32 PNG, so HasAlpha is expected false, and Existed is false
        // on a first import.
        var first = await UserPatternStore.ImportAsync(source);
        Assert.Equal((64, 32, false, false), (first.Width, first.Height, first.HasAlpha, first.Existed));
        Assert.True(UserPatternStore.IsValidName(first.Name));
        // PathOf on the returned name must give back the same path ImportAsync wrote to.
        Assert.Equal(first.Path, UserPatternStore.PathOf(first.Name));
        Assert.Contains(first.Name, UserPatternStore.List());
        // The same pixels again are the same pattern.
        Assert.True((await UserPatternStore.ImportAsync(source)).Existed);
        // A name with "../" fails the name check, so PathOf returns null rather than a path
        // outside the store.
        Assert.Null(UserPatternStore.PathOf("../" + first.Name));
        Assert.True(UserPatternStore.Delete(first.Name));
        Assert.DoesNotContain(first.Name, UserPatternStore.List());

        // The test never creates the "out" folder, so the import makes the destination folder
        // itself while turning a 40×80 red PNG into the JPEG there.
        var wall = await WallPhotoImporter.ImportAsync(Png(dir, "wall.png", 40, 80, Color.Red), Path.Combine(dir, "out", "wall.jpg"));
        Assert.True(File.Exists(wall.Path));
        // LoadOrCompute gives statistics for the written photo; only that they are non-null is
        // checked.
        var stats = WallPhotoImporter.LoadOrCompute(wall.Path);
        Assert.NotNull(stats);
        // A source that doesn't exist must raise exactly IOException, since ThrowsAsync would
        // reject a FileNotFoundException here.
        await Assert.ThrowsAsync<IOException>(() => WallPhotoImporter.ImportAsync(Path.Combine(dir, "none.png"), Path.Combine(dir, "out", "x.jpg")));
    }

    /// <summary>Reads a QR code of versions 1 to 3 (one block) in byte mode from a PNG with a quiet zone.</summary>
    static string ReadQr(byte[] png, int pixelsPerModule)
    {
        using var img = Image.Load<Rgba32>(png);
        // The width is (n + 8) × pixelsPerModule because of a 4-module quiet zone each side; e.g.
        // 116 px at 4 px per module gives n = 29 − 8 = 21 and version (21 − 17) / 4 = 1, while
        // version 3 is 29 modules.
        int n = img.Width / pixelsPerModule - 8, version = (n - 17) / 4;
        Assert.InRange(version, 1, 3);
        // Samples the centre pixel of module (x, y), shifted past the quiet zone; a red channel
        // below 128 counts as dark.
        bool Dark(int x, int y) => img[(x + 4) * pixelsPerModule + pixelsPerModule / 2, (y + 4) * pixelsPerModule + pixelsPerModule / 2].R < 128;
        int format = 0;
        (int X, int Y)[] at = [(8, 0), (8, 1), (8, 2), (8, 3), (8, 4), (8, 5), (8, 7), (8, 8), (7, 8), (5, 8), (4, 8), (3, 8), (2, 8), (1, 8), (0, 8)];
        // The 15 format bits sit beside the top-left finder and step over the timing module at
        // index 6; at[i] supplies bit i.
        for (int i = 0; i < 15; i++) if (Dark(at[i].X, at[i].Y)) format |= 1 << i;
        // 0x5412 is QR's fixed format mask; after the XOR the top two bits hold the error
        // correction level and the next three the mask pattern.
        format ^= 0x5412;
        Assert.Equal(0, format >> 13);               // level M
        int mask = (format >> 10) & 7;
        // The eight QR data masks indexed by pattern number, with x as column and y as row; a
        // module's bit is flipped where its condition holds.
        Func<int, int, bool>[] masks =
        [
            (x, y) => (x + y) % 2 == 0, (x, y) => y % 2 == 0, (x, y) => x % 3 == 0, (x, y) => (x + y) % 3 == 0,
            (x, y) => (x / 3 + y / 2) % 2 == 0, (x, y) => x * y % 2 + x * y % 3 == 0,
            (x, y) => (x * y % 2 + x * y % 3) % 2 == 0, (x, y) => ((x + y) % 2 + x * y % 3) % 2 == 0,
        ];
        // True for modules that carry no data: the three finders with separators and format areas,
        // the timing row and column 6, and for versions 2 and 3 the single alignment pattern
        // centred at (n − 7, n − 7).
        bool Function(int x, int y) => (x < 9 && y < 9) || (x >= n - 8 && y < 9) || (x < 9 && y >= n - 8) || x == 6 || y == 6
            || (version > 1 && Math.Abs(x - (n - 7)) <= 2 && Math.Abs(y - (n - 7)) <= 2);
        var bits = new List<bool>();
        // Data is read in two-column strips from the right edge, zigzagging up and down; within
        // each row of a strip the right column comes first.
        for (int right = n - 1; right >= 1; right -= 2)
        {
            // Column 6 is the vertical timing line, so the strip that would start there moves to
            // columns 5 and 4 and the remaining strips stay paired.
            if (right == 6) right = 5;
            for (int vert = 0; vert < n; vert++)
                for (int j = 0; j < 2; j++)
                {
                    // ((right + 1) & 2) == 0 marks upward strips: right 20 gives 21 & 2 = 0
                    // (bottom to top), 18 gives 19 & 2 = 2 (top to bottom), and the shifted 5
                    // gives 6 & 2 = 2, keeping the alternation.
                    int x = right - j, y = ((right + 1) & 2) == 0 ? n - 1 - vert : vert;
                    // Only data modules are collected, each unmasked with the chosen pattern.
                    if (!Function(x, y)) bits.Add(Dark(x, y) ^ masks[mask](x, y));
                }
        }
        int p = 0;
        // Take reads count bits from the current position p, most significant bit first.
        int Take(int count) { int v = 0; for (int i = 0; i < count; i++) v = v << 1 | (bits[p++] ? 1 : 0); return v; }
        // Mode indicator 0100 is byte mode; the character count after it is 8 bits wide for
        // versions 1 to 9.
        Assert.Equal(4, Take(4));                    // byte mode
        var bytes = new byte[Take(8)];
        // With a single block the data codewords come first and in order, so no de-interleaving is
        // needed; error correction is never checked, so the image has to be exact.
        for (int i = 0; i < bytes.Length; i++) bytes[i] = (byte)Take(8);
        return System.Text.Encoding.UTF8.GetString(bytes);
    }

    /// <summary>
    /// Generates at 4 pixels per module and reads back at the same scale; the second case carries
    /// '#', '&amp;' and '=' to show byte mode keeps them as written.
    /// </summary>
    [Theory]
    [InlineData("hello")]
    [InlineData("https://pocketactor.app/p#u=a&t=Deck")]
    public void A_qr_image_decodes_back_to_its_text(string text) =>
        Assert.Equal(text, ReadQr(QrCodeService.GeneratePngBytes(text, 4), 4));

    [Fact]
    public async Task The_bundled_genre_and_lesson_catalogues_load_and_bad_entries_are_reported()
    {
        // Problems must be empty after loading, so any bad entry in the bundled catalogue fails
        // here.
        var genres = await StudioCatalog.LoadAsync();
        Assert.Empty(StudioCatalog.Problems);
        // GenreIds must equal the first three loaded genres in order; more genres may follow them.
        Assert.Equal(StudioCatalog.GenreIds, genres.Select(g => g.Id).Take(3));
        Assert.Contains(StudioCatalog.Find(StudioCatalog.Song)!.Starts, s => s.Id == "bring");
        var lessons = await LearnCatalog.LoadAsync();
        Assert.Empty(LearnCatalog.Problems);
        Assert.NotEmpty(lessons);
        // lessons[0] is the first lesson overall, so it is also the first for its tab, and ForTab
        // must return that very instance.
        Assert.Same(lessons[0], LearnCatalog.ForTab(lessons[0].Tab!));
        Assert.All(lessons, l => Assert.Contains(l.Tab, LearnCatalog.KnownTabs));

        // Parse returns the entries together with a list of problem messages instead of throwing;
        // this text has a foreign schema, an empty Japanese name and more.
        var (list, problems) = LearnCatalog.Parse("""{ "schema": "other", "learn": [ { "id": "x", "scene": "s", "tab": "a_nose", "actor": "a1", "seconds": 5, "name": { "ja": "", "en": "X" }, "desc": { "ja": "え", "en": "E" } } ] }""");
        Assert.NotEmpty(problems);
        // The messages are joined with " / " so that a failure shows all of them.
        Assert.True(problems.Count >= 3, string.Join(" / ", problems));
        // A genre whose tab list and start are checked against the known values; at least one
        // problem must come back.
        var (genreList, genreProblems) = StudioCatalog.Parse("""{ "genres": [ { "id": "talk", "tabs": ["look", "dance"], "starts": [ { "id": "teleport" } ] } ] }""");
        Assert.NotEmpty(genreProblems);
    }

    /// <summary>
    /// Writes json as scene.json under the scene's archive folder, creating the folder first, and
    /// returns that folder.
    /// </summary>
    static string Scene(string id, JsonObject json)
    {
        Directory.CreateDirectory(SceneArchive.SceneDir(id));
        File.WriteAllText(Path.Combine(SceneArchive.SceneDir(id), "scene.json"), json.ToJsonString());
        return SceneArchive.SceneDir(id);
    }

    [Fact]
    public async Task Borrowed_camera_cuts_replace_the_scenes_own_and_one_undo_brings_them_back()
    {
        // A minimal scene: 4 seconds, one actor a1 and one camera cut at 0 whose frame is the
        // argument, so target and source differ only there.
        JsonObject Json(string frame) => JsonNode.Parse($$"""
            { "schema": "atoi-scene-1", "length_s": 4, "actors": [ { "id": "a1", "tracks": {} } ],
              "camera": [ { "at": 0, "frame": "{{frame}}", "actor": "a1" } ] }
            """)!.AsObject();
        var target = "borrow_" + Guid.NewGuid().ToString("N")[..8];
        Scene(target, Json("full_body"));
        var sourceDir = Scene(target + "_src", Json("head"));
        // The exact text is kept so that the undo can be checked character for character.
        var before = File.ReadAllText(Path.Combine(SceneArchive.SceneDir(target), "scene.json"));
        Assert.False(SceneBorrow.CanUndo(target));

        // The source has no set to give, and no camera means nothing to borrow.
        Assert.NotNull(SceneBorrow.WhyNot(SceneBorrow.Part.Set, Json("full_body"), Json("head")));
        // The camera can be borrowed because the source has a camera array.
        Assert.Null(SceneBorrow.WhyNot(SceneBorrow.Part.Camera, Json("full_body"), Json("head")));
        var noCamera = Json("head");
        noCamera.Remove("camera");
        Assert.NotNull(SceneBorrow.WhyNot(SceneBorrow.Part.Camera, Json("full_body"), noCamera));

        // ApplyAsync takes the target's id but the source's folder; Parts reports what was
        // actually borrowed.
        var applied = await SceneBorrow.ApplyAsync(target, sourceDir, [SceneBorrow.Part.Camera]);
        Assert.Equal([SceneBorrow.Part.Camera], applied.Parts);
        var now = SceneBorrow.Parse(File.ReadAllText(Path.Combine(SceneArchive.SceneDir(target), "scene.json")));
        Assert.Equal("head", (string?)now["camera"]![0]!["frame"]);
        Assert.True(SceneBorrow.CanUndo(target));

        // One undo restores the file as it was; a second returns false because only one step was
        // kept.
        Assert.True(await SceneBorrow.UndoAsync(target));
        Assert.Equal(before, File.ReadAllText(Path.Combine(SceneArchive.SceneDir(target), "scene.json")));
        Assert.False(await SceneBorrow.UndoAsync(target));
        // The set, which WhyNot refused above, makes ApplyAsync throw InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => SceneBorrow.ApplyAsync(target, sourceDir, [SceneBorrow.Part.Set]));
    }

    [Fact]
    public async Task A_copy_of_the_narrated_sample_takes_the_set_of_a_sample()
    {
        var target = "narrated_" + Guid.NewGuid().ToString("N")[..8];
        // The bundled sample's folder is copied under a fresh id, and the borrow writes to that
        // copy.
        SceneArchive.CopySceneFolder(await DemoPage.EnsureBundledSceneDirAsync("demo_narrated"), SceneArchive.SceneDir(target));
        // idol_chorus gives the set; only the reported Parts is checked.
        var applied = await SceneBorrow.ApplyAsync(target, await DemoPage.EnsureBundledSceneDirAsync("idol_chorus"), [SceneBorrow.Part.Set]);
        Assert.Equal([SceneBorrow.Part.Set], applied.Parts);
    }

    [Fact]
    public async Task A_song_copy_of_the_users_takes_the_camera_of_a_song_sample()
    {
        var target = "my_song_" + Guid.NewGuid().ToString("N")[..8];
        // The user's scene is a copy of the bundled idol_quartet under a new id.
        SceneArchive.CopySceneFolder(await DemoPage.EnsureBundledSceneDirAsync("idol_quartet"), SceneArchive.SceneDir(target));
        // The user's copy frames its first cut otherwise, so the sample's camera is seen to replace it.
        var file = Path.Combine(SceneArchive.SceneDir(target), "scene.json");
        var own = SceneBorrow.Parse(File.ReadAllText(file));
        // Only the first cut's frame changes; the rest of the camera array stays as copied.
        own["camera"]![0]!["frame"] = "full_body";
        File.WriteAllText(file, own.ToJsonString());
        var sourceDir = await DemoPage.EnsureBundledSceneDirAsync("idol_chorus");
        var applied = await SceneBorrow.ApplyAsync(target, sourceDir, [SceneBorrow.Part.Camera]);
        Assert.Equal([SceneBorrow.Part.Camera], applied.Parts);
        JsonNode? Camera(string dir) => SceneBorrow.Parse(File.ReadAllText(Path.Combine(dir, "scene.json")))["camera"];
        // The camera arrays are compared as JSON text, so the whole array must match, not just the
        // first cut.
        Assert.Equal(Camera(sourceDir)!.ToJsonString(), Camera(SceneArchive.SceneDir(target))!.ToJsonString());
    }
}
