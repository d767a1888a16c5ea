/*
 * Finds, keys, loads and writes garment bake results on disk. Key hashes a version tag, the body,
 * the garment list, lead-in, extra and a trimmed scene document, so edits that cannot affect the
 * cloth keep the same key. Dir turns the ids and key into a folder path. Save and SaveMeta delete
 * sibling key folders before writing, so each garment set keeps a single key. TryLoad returns
 * results only when meta.json and every requested garment file exist.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorroRia.Bake;

/// <summary>
/// Garment bakes are addressed by (body, scene, garments, settings-hash);
/// the directory layout is the index.  Scene documents change silently,
/// so the key folds a hash of the scene json in.
/// </summary>
public static class BakeStore
{
    /// <summary>
    /// Precedence runs from RootOverride to the environment folder to the library default; EnvRoot
    /// is read once, when the type initializes.
    /// </summary>
    public static string Root => RootOverride ?? EnvRoot ?? Path.Combine(NorroRia.Storage.AppStoragePaths.Library, "garment_bakes");

    internal static string? RootOverride { get; set; }

    // ATOI_BAKE_ROOT, when set, names a folder under the library that
    // replaces the default bake root
    static readonly string? EnvRoot = Environment.GetEnvironmentVariable("ATOI_BAKE_ROOT") is { Length: > 0 } r
        ? Path.Combine(NorroRia.Storage.AppStoragePaths.Library, r) : null;

    /// <summary>
    /// Sits directly under Root, beside the body folders, so the key sweep in CleanOldKeys never
    /// reaches it.
    /// </summary>
    public static string CacheDir => Path.Combine(Root, "_cache");

    /// <summary>bakeVer: bump when the bake's re-simulation math changes so
    /// old on-disk entries stop being served as hits.</summary>
    public static string Key(string sceneJson, string bodyId,
        IEnumerable<string> garments, int leadIn, string extra = "")
    {
        // Fields are joined with newlines and the garments with commas in the given order, so the
        // same garments listed in a different order produce a different key.
        var raw = string.Join('\n',
            "bake-2026-10-07j", bodyId, string.Join(",", garments), leadIn.ToString(), extra,
            WithoutGarmentMotion(sceneJson));
        // Keeps the first 16 hex characters of the SHA-256 digest, which is 64 bits, in lowercase.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)))[..16].ToLowerInvariant();
    }

    /// <summary>
    /// The scene document with fields that do not affect the cloth bake
    /// removed (garment motion, appearance items, placement, stage setup,
    /// audio language and script text), and rooted sfx file paths reduced
    /// to their file names, so the key does not change with them.
    /// </summary>
    static string WithoutGarmentMotion(string sceneJson)
    {
        // Cheap ordinal substring checks decide whether the document needs parsing at all; drive
        // is true when any of these markers appears anywhere in the text.
        bool drive = sceneJson.Contains("\"atoi-scene-2\"", StringComparison.Ordinal)
            || sceneJson.Contains("\"garment_motion\"", StringComparison.Ordinal)
            || sceneJson.Contains("\"items\"", StringComparison.Ordinal);
        bool sfx = sceneJson.Contains("_sfx\"", StringComparison.Ordinal);
        // When neither marker is present, the raw text is hashed unchanged and the parse is
        // skipped.
        if (!drive && !sfx) return sceneJson;
        try
        {
            // Comments and trailing commas are tolerated here; any other malformed document falls
            // through to the JsonException catch and is hashed raw.
            var doc = JsonNode.Parse(sceneJson, null, new JsonDocumentOptions
                { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            var actors = doc?["actors"]?.AsArray() ?? [];
            foreach (var a in actors)
            {
                (a as JsonObject)?.Remove("garment_motion");
                (a?["appearance"] as JsonObject)?.Remove("items");
                // garment_motion and appearance items are dropped whenever parsing happens, but
                // place is removed only in the drive case.
                if (drive) (a as JsonObject)?.Remove("place");
            }
            if (drive)
            {
                if (doc is JsonObject root)
                    foreach (var field in new[]
                        { "camera", "lights", "set", "set_overrides", "captions", "titles", "template" })
                        root.Remove(field);
            }
            // Always true at this point, since the method returned earlier when both flags were
            // false; script text is removed from every cue.
            if (drive || sfx)
            {
                foreach (var cue in doc?["audio"]?.AsArray() ?? [])
                {
                    if (drive) (cue as JsonObject)?.Remove("lang");
                    foreach (var w in cue?["script"]?.AsArray() ?? [])
                        (w as JsonObject)?.Remove("text");
                }
            }
            // a sfx cue's "file" may be an absolute per-device path; fold it
            // down to the file name so the key matches across machines
            bool sfxBaseFolded = false;
            if (sfx)
            {
                foreach (var cue in doc?["audio"]?.AsArray() ?? [])
                {
                    // Only cues whose id ends in _sfx and whose file is a rooted path are
                    // rewritten, for example /sounds/door.wav becomes door.wav; relative paths
                    // stay as they are.
                    if (cue is not JsonObject { } c) continue;
                    if (c["id"] is not JsonValue idv
                        || !idv.TryGetValue<string>(out var id) || !id.EndsWith("_sfx", StringComparison.Ordinal))
                        continue;
                    if (c["file"] is not JsonValue fv
                        || !fv.TryGetValue<string>(out var file) || !Path.IsPathRooted(file)) continue;
                    c["file"] = Path.GetFileName(file);
                    sfxBaseFolded = true;
                }
            }
            // With only sfx markers and nothing folded, the original text is returned, so a
            // re-serialized form with different whitespace never changes the key. The script-text
            // removal above is discarded in that case.
            if (!drive && !sfxBaseFolded) return sceneJson;
            return doc?.ToJsonString() ?? sceneJson;
        }
        catch (JsonException) { return sceneJson; }
    }

    /// <summary>
    /// For example, body b1, scene s1, garments shirt and skirt, mode preview gives
    /// Root/b1/s1/shirt+skirt@preview/key.
    /// </summary>
    public static string Dir(string bodyId, string sceneId,
        IEnumerable<string> garments, string key, string mode = "")
    {
        // the mode gets its own subtree so bakes of different modes that
        // share a key do not overwrite each other
        return Path.Combine(Root, bodyId, sceneId,
            string.Join('+', garments) + (mode.Length > 0 ? "@" + mode : ""), key);
    }

    public static string BakePath(string dir, string garmentId) => Path.Combine(dir, garmentId + ".bin");

    /// <summary>Load all bake files; null when incomplete (one missing garment
    /// means re-bake — a partial set would desync garments from each other).</summary>
    /// <param name="garments">the garments whose bake files must be present</param>
    public static Dictionary<string, BakeData>? TryLoad(string dir, IReadOnlyList<string> garments)
    {
        // Save writes meta.json after the garment files, so a missing meta.json marks a directory
        // that was never completed.
        if (!File.Exists(Path.Combine(dir, "meta.json"))) return null;
        var result = new Dictionary<string, BakeData>(StringComparer.Ordinal);
        // The first missing file discards everything loaded so far rather than returning a partial
        // set.
        foreach (var g in garments)
        {
            var p = BakePath(dir, g);
            if (!File.Exists(p)) return null;
            result[g] = BakeFile.Read(p);
        }
        return result;
    }

    /// <summary>The body-part half of a bake: which body triangles are hidden
    /// under its garments.  Stored once per directory; null when the file
    /// does not exist.</summary>
    public static bool[]? TryLoadHiddenBody(string dir)
    {
        var p = Path.Combine(dir, "body_hidden.bin");
        // One byte per entry, where any nonzero byte means hidden; this mirrors SaveHiddenBody,
        // which writes 1 or 0.
        return File.Exists(p) ? File.ReadAllBytes(p).Select(b => b != 0).ToArray() : null;
    }

    public static void SaveHiddenBody(string dir, bool[] hidden)
    {
        Directory.CreateDirectory(dir);
        File.WriteAllBytes(Path.Combine(dir, "body_hidden.bin"), hidden.Select(h => (byte)(h ? 1 : 0)).ToArray());
    }

    public static void SaveMeta(string dir, object meta)
    {
        // a changed key strands the old key directories — sweep them like Save does
        CleanOldKeys(dir);
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "meta.json"),
            JsonSerializer.Serialize(meta, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Deletes every sibling of dir, meaning every other key folder under the same garment-set and
    /// mode folder. Paths are compared in full form so dir itself survives even when it was given
    /// as a relative path.
    /// </summary>
    private static void CleanOldKeys(string dir)
    {
        var parent = Path.GetDirectoryName(dir);
        if (parent is null || !Directory.Exists(parent)) return;
        // A folder that cannot be deleted is skipped silently so the save that follows still runs.
        foreach (var sib in Directory.EnumerateDirectories(parent))
            if (!string.Equals(Path.GetFullPath(sib), Path.GetFullPath(dir), StringComparison.Ordinal))
                try { Directory.Delete(sib, recursive: true); } catch { }
    }

    public static void Save(string dir, IReadOnlyDictionary<string, BakeData> bakes, object meta)
    {
        // a new bake replaces what the directory holds, per garment set:
        // scene edits mint a new key and would otherwise strand the
        // previous take's files forever
        CleanOldKeys(dir);
        Directory.CreateDirectory(dir);
        // Garment files are written before meta.json, which is what TryLoad relies on to recognize
        // a finished directory.
        foreach (var (g, b) in bakes) BakeFile.Write(BakePath(dir, g), b);
        File.WriteAllText(Path.Combine(dir, "meta.json"),
            JsonSerializer.Serialize(meta, new JsonSerializerOptions { WriteIndented = true }));
    }
}
