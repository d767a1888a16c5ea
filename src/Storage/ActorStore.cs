/*
 * The actors a user can cast: the bundled samples read from actors/samples.json in the app
 * package, and the user's own actors, one folder each under Root holding actor.json (id, name,
 * appearance, the actor it was based on, when it was saved) and an optional thumb.jpg. Saving
 * writes the JSON through a temporary file; a save without a new picture keeps the old one.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using NorroRia.Utilities;
using Microsoft.Maui.Storage;

namespace NorroRia.Storage;

/// <summary>アクター（見本と自分の）の置き場。</summary>
public static class ActorStore
{
    public const string SamplesPath = "actors/samples.json";
    public const string FileName = "actor.json";
    public const string ThumbFile = "thumb.jpg";

    /// <summary>
    /// Thumb is a package path for samples (ThumbIsFile false) and a file path for the user's own
    /// actors. Sample marks the bundled ones.
    /// </summary>
    public sealed record Actor(string Id, string Name, JsonObject Appearance, string? Thumb, bool ThumbIsFile,
        string? BasedOn, DateTimeOffset Saved, bool Sample = false);

    /// <summary>自分のアクターの置き場。</summary>
    public static string Root => Path.Combine(AppStoragePaths.DataRoot, "actors");

    /// <summary>
    /// Comments are skipped and trailing commas allowed, so hand-edited samples.json and actor.json
    /// still parse; any other malformed text raises JsonException, which both readers catch.
    /// </summary>
    private static readonly JsonDocumentOptions Lenient = new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
    /// <summary>
    /// Null until the first SamplesAsync finishes; SampleNameOfFace reads it directly, so it
    /// answers null before then.
    /// </summary>
    private static List<Actor>? _samples;
    /// <summary>
    /// Lets only one caller at a time load the samples, so concurrent first calls parse the package
    /// file once and later callers get the cached list.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>見本のアクター（配布物の順）。一度読んだら使い回す。</summary>
    public static async Task<List<Actor>> SamplesAsync()
    {
        await Gate.WaitAsync();
        try
        {
            // The same List instance goes to every caller, so a caller that changes it changes
            // what later calls see.
            if (_samples != null) return _samples;
            var list = new List<Actor>();
            try
            {
                await using var s = await FileSystem.OpenAppPackageFileAsync(SamplesPath);
                using var reader = new StreamReader(s);
                var root = JsonNode.Parse(await reader.ReadToEndAsync(), null, Lenient);
                // A missing or non-array "samples" gives an empty sequence, and OfType drops
                // elements that are not objects.
                foreach (var o in (root?["samples"] as JsonArray ?? []).OfType<JsonObject>())
                {
                    var id = o["id"]?.GetValue<string>();
                    // Entries without an id or without an object appearance are skipped; the name
                    // falls back to the id.
                    if (id is null || o["appearance"] is not JsonObject look) continue;
                    // DeepClone detaches the appearance from the parsed tree so each Actor owns
                    // its node; samples get no BasedOn and DateTimeOffset.MinValue as Saved.
                    list.Add(new Actor(id, o["name"]?.GetValue<string>() ?? id, (JsonObject)look.DeepClone(),
                        o["thumb"]?.GetValue<string>(), false, null, DateTimeOffset.MinValue, Sample: true));
                }
            }
            catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException or JsonException)
            {
                // A missing package file or bad JSON is only logged; the empty list is still
                // cached below, so the file is not read again while the app runs.
                Console.WriteLine("[ActorStore] 見本のアクターを読めない：" + ex.Message);
            }
            return _samples = list;
        }
        finally { Gate.Release(); }
    }

    /// <summary>自分のアクター（新しく保存した順）。読めないフォルダは飛ばす。</summary>
    public static List<Actor> ListMine()
    {
        var list = new List<Actor>();
        // No actors folder yet means no actors of one's own, not an error.
        if (!Directory.Exists(Root)) return list;
        foreach (var dir in Directory.EnumerateDirectories(Root))
            if (Read(dir) is { } a) list.Add(a);
        // Newest save first; equal times, such as several MinValue dates from missing "saved"
        // fields, fall back to ordinal id order so the order stays stable.
        return list.OrderByDescending(a => a.Saved).ThenBy(a => a.Id, StringComparer.Ordinal).ToList();
    }

    private static Actor? Read(string dir)
    {
        try
        {
            // A root that is not an object becomes null here and the folder is skipped.
            var o = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, FileName)), null, Lenient) as JsonObject;
            if (o?["appearance"] is not JsonObject look) return null;
            // The id comes from the folder name, not from the "id" field in the file.
            var id = Path.GetFileName(dir);
            var thumb = Path.Combine(dir, ThumbFile);
            // Invariant culture; a timestamp without an offset counts as UTC, and a missing or
            // unparseable one becomes MinValue, which sorts last in ListMine.
            var saved = DateTimeOffset.TryParse(o["saved"]?.GetValue<string>(), System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var t) ? t : DateTimeOffset.MinValue;
            // Thumb is set only when thumb.jpg exists at read time.
            return new Actor(id, o["name"]?.GetValue<string>() ?? id, (JsonObject)look.DeepClone(),
                File.Exists(thumb) ? thumb : null, true, o["based_on"]?.GetValue<string>(), saved);
        }
        catch (Exception ex) when (ex is IOException or JsonException or InvalidOperationException or UnauthorizedAccessException)
        {
            // ListMine skips such a folder, FindAsync returns null and SaveAsync turns it into an
            // IOException.
            return null;
        }
    }

    /// <summary>見本か自分のアクターを id で探す。</summary>
    public static async Task<Actor?> FindAsync(string id)
    {
        // Samples are searched first; DirOf refuses ids starting with "sample_", so those never
        // reach the actors folder.
        var sample = (await SamplesAsync()).FirstOrDefault(a => a.Id == id);
        if (sample != null) return sample;
        var dir = DirOf(id);
        return dir != null && Directory.Exists(dir) ? Read(dir) : null;
    }

    /// <summary>新しいアクターの id。</summary>
    public static string NewId() => "mine_" + Guid.NewGuid().ToString("N")[..12];

    /// <summary>id がフォルダの名として使えれば、その置き場。</summary>
    private static string? DirOf(string id)
    {
        // Separators are checked explicitly because GetInvalidFileNameChars depends on the
        // platform; "." and ".." would resolve to Root or its parent. For example "mine_3f2a9c"
        // gives Root/mine_3f2a9c, while "../x" and "sample_a" give null.
        if (string.IsNullOrEmpty(id) || id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || id.Contains('/') || id.Contains('\\')
            || id is "." or ".." || id.StartsWith("sample_", StringComparison.Ordinal))
            return null;
        return Path.Combine(Root, id);
    }

    /// <summary>自分のアクターを保存する（同じ id なら上書き）。thumb が null なら前の画を残す。</summary>
    public static async Task<Actor> SaveAsync(string id, string name, JsonObject look, string? basedOn, byte[]? thumb)
    {
        // An unusable id throws before any folder is created.
        var dir = DirOf(id) ?? throw new ArgumentException("アクターの id に使えない：" + id, nameof(id));
        Directory.CreateDirectory(dir);
        // "saved" is written as round-trip UTC text that Read parses back; a null basedOn is
        // written as JSON null.
        var doc = new JsonObject
        {
            ["id"] = id,
            ["name"] = name,
            ["appearance"] = look.DeepClone(),
            ["based_on"] = basedOn,
            ["saved"] = DateTimeOffset.UtcNow.ToString("O"),
        };
        var path = Path.Combine(dir, FileName);
        var tmp = AtomicFile.TempPath(path);
        // The JSON is fully written to the temporary path before Commit, so actor.json is not
        // touched while the text is being written.
        await File.WriteAllTextAsync(tmp, doc.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        AtomicFile.Commit(tmp, path);
        // A non-null but empty array still writes a zero-byte thumb.jpg.
        if (thumb != null)
        {
            var tp = Path.Combine(dir, ThumbFile);
            var tt = AtomicFile.TempPath(tp);
            await File.WriteAllBytesAsync(tt, thumb);
            AtomicFile.Commit(tt, tp);
        }
        // Rereading returns the Actor exactly as ListMine and FindAsync would build it, thumb path
        // included.
        return Read(dir) ?? throw new IOException("保存したアクターを読み直せない：" + id);
    }

    /// <summary>自分のアクターを消す（見本は消さない）。</summary>
    public static void Delete(string id)
    {
        var dir = DirOf(id);
        // Sample ids give null from DirOf, so only folders under Root are removed, with their
        // thumbnails; an unknown id does nothing.
        if (dir != null && Directory.Exists(dir)) Directory.Delete(dir, true);
    }

    /// <summary>外見が同じか（項目の順は問わない）。</summary>
    public static bool SameAppearance(JsonNode? a, JsonNode? b) => JsonNode.DeepEquals(a, b);

    /// <summary>この顔を使う見本のアクターの名前（見本を読む前や、見本の顔でなければ null）。</summary>
    public static string? SampleNameOfFace(string faceId) =>
        _samples?.FirstOrDefault(a => a.Appearance["face"] is JsonValue v && v.TryGetValue<string>(out var f) && f == faceId)?.Name;
}
