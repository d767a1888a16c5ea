/*
 * Scene ZIPs and presentation packs in the app's data folder on the host's Essentials defaults:
 * a scene exported to a ZIP and imported again under a free name, ZIPs with entries outside the
 * scene refused, the scene name rules; a presentation pack exported, refused unsigned or with a
 * signature that does not fit it, and installed when the check only notes.
 */
using System.IO.Compression;
using System.Text.Json.Nodes;
using NorroRia.Presentation;
using NorroRia.Storage;
using Xunit;

namespace NorroRia.Tests;

public class ArchiveTests
{
    /// <summary>
    /// Kept as one exact string, because the import check compares the restored scene.json to it
    /// character for character.
    /// </summary>
    const string SceneJson = """{ "schema": "atoi-scene-1", "length_s": 4, "actors": [ { "id": "a1", "tracks": {} } ] }""";

    /// <summary>
    /// xUnit makes a new instance for each test, so this start call runs before every test in the
    /// class.
    /// </summary>
    public ArchiveTests() => VideoTests.Start();

    /// <summary>
    /// The random eight-hex suffix keeps ids apart in the shared data folder. borrow_undo.json is
    /// written only so the export can be shown to leave it out.
    /// </summary>
    static string NewScene(string prefix)
    {
        var id = prefix + Guid.NewGuid().ToString("N")[..8];
        Directory.CreateDirectory(SceneArchive.SceneDir(id));
        File.WriteAllText(Path.Combine(SceneArchive.SceneDir(id), "scene.json"), SceneJson);
        File.WriteAllText(Path.Combine(SceneArchive.SceneDir(id), "borrow_undo.json"), "{}");
        return id;
    }

    [Fact]
    public async Task A_scene_goes_out_to_a_zip_and_comes_back_under_a_free_name()
    {
        var id = NewScene("zip_");
        // The passed time becomes the file name's stamp as yyyyMMdd_HHmmss digits after the scene
        // id.
        var export = await SceneArchive.ExportAsync(id, [], [], new DateTime(2026, 1, 2, 3, 4, 5), "test");
        Assert.EndsWith($"scene_{id}_20260102_030405.zip", export.ZipPath);
        using (var zip = ZipFile.OpenRead(export.ZipPath))
        {
            Assert.Equal(SceneArchive.Format, (string?)JsonNode.Parse(zip.GetEntry("manifest.json")!.Open())!["format"]);
            Assert.NotNull(zip.GetEntry("scene/scene.json"));
            // What only the device keeps stays out.
            Assert.Null(zip.GetEntry("scene/borrow_undo.json"));
        }

        // The exported scene still exists, so the import cannot reuse its id and takes the first
        // free suffix, "_2", leaving a Renamed note.
        var back = await SceneArchive.ImportAsync(export.ZipPath, [], [], ["bundled_one"]);
        Assert.Null(back.Refusal);
        Assert.Equal(id + "_2", back.SceneId);
        Assert.Contains(back.Notes, n => n.Kind == SceneArchive.ImportNoteKind.Renamed);
        Assert.Equal(SceneJson, File.ReadAllText(Path.Combine(SceneArchive.SceneDir(back.SceneId!), "scene.json")));

        // An entry outside the scene, or of no known kind, refuses the whole ZIP before anything is written.
        foreach (var bad in new[] { "scene/../../evil.txt", "other/x.txt", "private/faces/f1" })
        {
            // Each bad entry is added to a fresh copy of the good export, so only that one entry
            // decides the refusal.
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".zip");
            File.Copy(export.ZipPath, path);
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Update)) zip.CreateEntry(bad);
            var r = await SceneArchive.ImportAsync(path, [], [], []);
            Assert.Null(r.SceneId);
            Assert.NotNull(r.Refusal);
            File.Delete(path);
        }
        // The id and id_2 are both taken, so "_3" is the next free name; its absence shows none of
        // the refused imports wrote a scene.
        Assert.False(SceneArchive.Exists(id + "_3"));
    }

    /// <summary>
    /// Each case breaks one rule and expects that problem. "Bundled_One" against "bundled_one"
    /// shows the bundled check ignores case, and the 41-character name is past the length limit.
    /// </summary>
    [Theory]
    [InlineData("", SceneArchive.NameProblem.Empty)]
    [InlineData(" talk", SceneArchive.NameProblem.EdgeSpace)]
    [InlineData(".hidden", SceneArchive.NameProblem.StartsWithDot)]
    [InlineData("~temp", SceneArchive.NameProblem.StartsWithTilde)]
    [InlineData("a/b", SceneArchive.NameProblem.BadChars)]
    [InlineData("a\tb", SceneArchive.NameProblem.ControlChars)]
    [InlineData("Bundled_One", SceneArchive.NameProblem.Bundled)]
    [InlineData("12345678901234567890123456789012345678901", SceneArchive.NameProblem.TooLong)]
    public void Scene_names_that_break_a_rule_are_refused(string name, SceneArchive.NameProblem problem) =>
        Assert.Equal(problem, SceneArchive.CheckName(name, ["bundled_one"], null));

    [Fact]
    public void A_taken_name_is_refused_except_for_the_scene_itself_and_a_free_one_is_found()
    {
        var id = NewScene("name_");
        // The upper-cased id still counts as taken, so the match ignores case. Passing the id as
        // the third argument exempts the scene itself, and FreeName adds "_2" with the given
        // separator.
        Assert.Equal(SceneArchive.NameProblem.Exists, SceneArchive.CheckName(id.ToUpperInvariant(), [], null));
        Assert.Null(SceneArchive.CheckName(id, [], id));
        Assert.Equal(id + "_2", SceneArchive.FreeName(id, [], "_"));
    }

    /// <summary>
    /// Builds a certificate object with the fields a signature chain carries and a validity window
    /// around the test's run. The issuer links each one to the next in the chain.
    /// </summary>
    static JsonObject Cert(string id, string kind, string issuer) => new()
    {
        ["format"] = PresSign.CertFormat, ["id"] = id, ["kind"] = kind, ["name"] = kind,
        ["public_key"] = Convert.ToBase64String(new byte[32]), ["not_before"] = "2020-01-01T00:00:00Z",
        ["not_after"] = "2099-01-01T00:00:00Z", ["issuer"] = issuer, ["signature"] = Convert.ToBase64String(new byte[64]),
    };

    /// <summary>
    /// The signature is written into a temp copy, so the exported pack itself stays unsigned for
    /// the later steps of the test.
    /// </summary>
    static string WithSignature(string zipPath, string manifestSha)
    {
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".zip");
        File.Copy(zipPath, path);
        var sig = new JsonObject
        {
            ["format"] = PresSign.SigFormat, ["manifest_sha256"] = manifestSha, ["signer"] = "org1",
            ["signed_at"] = "2026-01-01T00:00:00Z", ["expires"] = "2098-01-01T00:00:00Z",
            ["signature"] = Convert.ToBase64String(new byte[64]),
            // An intermediate from a root that is no root of the app.
            ["chain"] = new JsonArray(Cert("org1", "org", "mid1"), Cert("mid1", "intermediate", "not-a-root")),
        };
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Update))
        using (var w = new StreamWriter(zip.CreateEntry(PresSign.SignatureFileName).Open()))
            w.Write(sig.ToJsonString());
        return path;
    }

    [Fact]
    public async Task A_pack_is_refused_unsigned_or_with_a_signature_that_does_not_fit_and_installed_when_only_checked()
    {
        var id = NewScene("pres_");
        var pack = await PresPack.ExportAsync(id, [], [], DateTime.Now, "test", title: "Pack test");
        string manifestSha;
        using (var zip = ZipFile.OpenRead(pack.ZipPath))
        {
            using var m = new MemoryStream();
            zip.GetEntry("manifest.json")!.Open().CopyTo(m);
            // The manifest is hashed from its stored bytes as lowercase hex, the form a
            // signature's manifest_sha256 is compared against.
            manifestSha = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(m.ToArray())).ToLowerInvariant();
            Assert.Equal("Pack test", (string?)JsonNode.Parse(m.ToArray())!["title"]);
            Assert.Null(zip.GetEntry(PresSign.SignatureFileName));
        }
        // The URL given here is what Find looks the pack up by after an install.
        var source = new PresPack.SourceInfo($"https://packs.test/{id}.zip", $"https://packs.test/{id}.zip", null, null, pack.Bytes, DateTimeOffset.UtcNow);

        // Refusals come in order: no signature file, then a manifest hash that does not match,
        // then, with the right hash, a chain whose root the app does not hold. Find returning null
        // shows a refused pack is not installed.
        var r = await PresPack.VerifyAndInstallAsync(pack.ZipPath, source, [], []);
        Assert.Equal("unsigned", r.Refused?.Code);
        r = await PresPack.VerifyAndInstallAsync(WithSignature(pack.ZipPath, new string('0', 64)), source, [], []);
        Assert.Equal("sig_mismatch", r.Refused?.Code);
        r = await PresPack.VerifyAndInstallAsync(WithSignature(pack.ZipPath, manifestSha), source, [], []);
        Assert.Equal("sig_chain", r.Refused?.Code);
        Assert.Contains("not-a-root", r.Refused!.Message);
        Assert.Null(PresPack.Find(new Uri(source.Url)));

        // With the check set to only note (the code's own switch, set by this test alone), the pack is placed.
        PresSign.ModeOverride = PresSign.Mode.Check;
        try
        {
            r = await PresPack.VerifyAndInstallAsync(pack.ZipPath, source, [], []);
        }
        finally { PresSign.ModeOverride = null; }
        // In check mode the unsigned pack installs, its title comes from the manifest, the missing
        // signature becomes a note, and the scene is stored and findable by its URL.
        Assert.Null(r.Refused);
        Assert.Equal("Pack test", r.Title);
        Assert.Contains(r.Notes, n => n.Contains("unsigned"));
        Assert.Equal(SceneJson, File.ReadAllText(Path.Combine(SceneArchive.SceneDir(r.SceneId!), "scene.json")));
        Assert.NotNull(PresPack.Find(new Uri(source.Url)));
    }
}
