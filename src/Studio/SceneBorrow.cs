/*
 * Builds a new scene.json for the scene being edited by mixing chosen parts of another scene's
 * JSON into it, then writes it to disk. Compose works out which parts can be taken, pulling in Set
 * or Camera when Content needs them, and calls Build to make the merged object. WhyNot and Compose
 * use trial Builds to test whether the result would play. ApplyAsync keeps the old scene.json as
 * the single undo copy, copies the source's files for Content, and writes the new scene last.
 * UndoAsync puts that copy back once.
 */
using System.Diagnostics;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using NorroRia.Localization;
using NorroRia.Motion;
using NorroRia.Pages;
using NorroRia.Storage;

namespace NorroRia.Studio;

/// <summary>
/// 他の作品を読んで、**今の作品の一部を置き換える**。状況＝セットと照明。表現＝衣装・表情・声。演出＝出演者と動き。進め方＝工程。
///
/// 戻すは一度だけ（`borrow_undo.json`）。
/// </summary>
public static partial class SceneBorrow
{
    /// <summary>
    /// Holds a copy of scene.json taken just before each apply; every apply overwrites it, so only
    /// one step can be undone.
    /// </summary>
    public const string UndoFile = "borrow_undo.json";

    /// <summary>
    /// The set keys are always copied or removed together. The look keys are copied per actor.
    /// </summary>
    static readonly string[] SetKeys = ["set", "set_overrides", "lights"];
    static readonly string[] LookKeys = ["appearance", "voice"];
    /// <summary>
    /// Compared only against the first segment of each source file's relative path, so these
    /// top-level entries are never copied into the target folder.
    /// </summary>
    static readonly string[] NoCopy = ["scene.json", "history", "edit_log.tsv", "borrow_undo.json"];
    static readonly JsonDocumentOptions ReadOptions = new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
    static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// Throws when the text is valid JSON but its top level is not an object, such as an array or
    /// null.
    /// </summary>
    public static JsonObject Parse(string json) =>
        JsonNode.Parse(json, documentOptions: ReadOptions) as JsonObject
        ?? throw new FormatException("作品のファイルが JSON の物でない");

    /// <summary>
    /// Any value not listed, including Content, gets the content label.
    /// </summary>
    public static string PartName(Part p) => p switch
    {
        Part.Set => Str.Import_PartSet,         // 状況＝置いてある物・照明
        Part.Actors => Str.Import_PartActors,    // 表現＝衣装・表情・声
        Part.Camera => Str.Import_PartCamera,    // 演出＝出演者と動き
        _ => Str.Import_PartContent,             // 進め方＝工程
    };

    /// <summary>セットに縛られた作品か（出と窓の指定、または座る場所を持つ役がある）。</summary>
    public static bool IsSetBound(JsonObject root) =>
        DemoPage.WantsBlocking(root.ToJsonString()) ||
        ((root["actors"] as JsonArray)?.OfType<JsonObject>().Any(a => a["place"] is JsonObject p && p.ContainsKey("sit")) ?? false);

    /// <summary>
    /// Counts only object entries, so a missing or non-array "actors" counts as 0.
    /// </summary>
    static int ActorCount(JsonObject root) => (root["actors"] as JsonArray)?.OfType<JsonObject>().Count() ?? 0;

    /// <summary>この部分は、編集している今の作品に渡せない理由（渡せるなら null）。</summary>
    public static string? WhyNot(Part p, JsonObject target, JsonObject source)
    {
        // The first matching arm wins. A Set request whose source has no "set" reports that before
        // the target's set-bound check is reached.
        string? why = p switch
        {
            Part.Set when !source.ContainsKey("set") => Str.Import_NoSetInSource,
            Part.Set when IsSetBound(target) => Str.Import_TargetSetBound,
            Part.Actors when ActorCount(source) == 0 || ActorCount(target) == 0 => Str.Import_NoActors,
            Part.Camera when source["camera"] is not JsonArray a || a.Count == 0 => Str.Import_NoCamera,
            Part.Content when ActorCount(source) == 0 => Str.Import_NoActors,
            _ => null,
        };
        // Content skips the trial build because its result starts from the source; Compose checks
        // that case itself.
        if (why != null || p == Part.Content) return why;
        // 渡したあとで噛み合いもみる。
        var c = Build(target, source, [p], [], []);
        return !Parses(c) ? Str.Import_TimingMismatch : ActorsPresent(c) ? null : Str.Import_CameraMissingActor;
    }

    /// <summary>単独で読める作品か。</summary>
    static bool Readable(JsonObject root) => Parses(root) && ActorsPresent(root);
    static bool Parses(JsonObject root)
    {
        // Any exception from the player counts as unreadable.
        try { _ = ScenePlayer.Parse(root.ToJsonString()); return true; }
        catch { return false; }
    }

    static bool ActorsPresent(JsonObject root)
    {
        HashSet<string?> ids = (root["actors"] as JsonArray)?.OfType<JsonObject>().Select(x => x["id"]?.GetValue<string>()).Where(x => x != null).ToHashSet() ?? [];
        // "all" and "singer" (whoever sings, ScenePlayer.CameraSinger) always pass. A camera with no
        // actor references passes, since All over an empty sequence is true.
        return CameraActors(root["camera"]).All(x => x == "all" || x == ScenePlayer.CameraSinger || ids.Contains(x));
    }

    /// <summary>カメラの指示から指している役の id。入れ子も辿る。</summary>
    static IEnumerable<string> CameraActors(JsonNode? n)
    {
        // Walks depth first. For [{"actor":"a"},{"shots":[{"actor":"b"}]}] it yields "a" then "b".
        // An "actor" value that is not a string is searched like any other node.
        switch (n)
        {
            case JsonArray a: foreach (var x in a) foreach (var one in CameraActors(x)) yield return one; break;
            case JsonObject o:
                foreach (var (k, v) in o)
                {
                    if (k == "actor" && v is JsonValue jv && jv.TryGetValue<string>(out var s)) yield return s;
                    else foreach (var one in CameraActors(v)) yield return one;
                }
                break;
        }
    }

    /// <summary>工程を渡すときにセットも要る作品か。</summary>
    public static bool ContentNeedsSet(JsonObject source) => IsSetBound(source) && source.ContainsKey("set");

    /// <summary>
    /// The returned Parts list holds only what was actually taken, sorted by enum order; Notes
    /// explains anything added or dropped.
    /// </summary>
    public static Composed Compose(JsonObject target, JsonObject source, IReadOnlyCollection<Part> parts)
    {
        var notes = new List<string>();
        var done = new List<Part>();
        // セットに縛られた作品の工程を渡すなら、セットも渡す。
        var want = new HashSet<Part>(parts);
        // The set is added only when the source has one, since a set-bound scene's blocking refers
        // to it.
        if (want.Contains(Part.Content) && ContentNeedsSet(source) && !want.Contains(Part.Set))
        { want.Add(Part.Set); notes.Add(Str.Import_ContentBringsSet); }
        // Loops over a snapshot because parts are removed inside the loop. When Content is also
        // taken, Set checks only that the source has a set: the target's own set binding does not
        // matter, because the result starts from the source.
        foreach (var p in want.ToList())        // 渡せないものは理由を書いて落とす
            if ((p == Part.Set && want.Contains(Part.Content) ? (source.ContainsKey("set") ? null : Str.Import_NoSetInSource)
                : WhyNot(p, target, source)) is string why) { want.Remove(p); notes.Add(PartName(p) + "：" + why); }
        // Gets the real notes list, so Build's actor-count notes are kept from this pass.
        var c = Build(target, source, want, notes, done);
        // 工程だけでは読める作品にならなければ、演出も渡す。
        if (want.Contains(Part.Content) && !want.Contains(Part.Camera) && !Readable(c)
            && source["camera"] is JsonArray cam && cam.Count > 0)
        {
            // The rebuild passes a fresh notes list so notes from the first pass are not added
            // again, and clears done so no part is listed twice.
            want.Add(Part.Camera);
            notes.Add(Str.Import_ContentBringsCamera);
            done.Clear();
            c = Build(target, source, want, [], done);
        }
        using var doc = JsonDocument.Parse(c.ToJsonString());
        // Genre is read from the merged result, not from either input.
        var genre = StudioCatalog.GenreOf(doc.RootElement, out _);
        return new(Reorder(c), [.. done.OrderBy(p => p)], notes, genre);
    }

    /// <summary>渡す。工程を渡すなら元の作品を土台に、そうでなければ今の作品を土台にする。</summary>
    static JsonObject Build(JsonObject target, JsonObject source, HashSet<Part> want, List<string> notes, List<Part> done)
    {
        // With Content the source is the base and the target's parts are laid over it; otherwise
        // the target is the base and the source's parts are laid over it.
        JsonObject c;
        if (want.Contains(Part.Content))
        {
            c = (JsonObject)source.DeepClone();
            c.Remove("check_only");
            // Without keepWhenMissing, set keys the target lacks are removed from the result, so
            // none of the source's set is left behind.
            if (!want.Contains(Part.Set)) CopyKeys(target, c, SetKeys);
            if (!want.Contains(Part.Camera)) CopyKeys(target, c, ["camera"]);
            if (!want.Contains(Part.Actors) && c["actors"] is JsonArray cA && target["actors"] is JsonArray tA)
            {
                var src = tA.OfType<JsonObject>().ToList();
                var dst = cA.OfType<JsonObject>().ToList();
                // Actors are matched by position. With 3 target actors and 2 source actors, only
                // the first two receive the target's looks. A look key missing on one side leaves
                // the source's value.
                for (var i = 0; i < Math.Min(src.Count, dst.Count); i++) CopyKeys(src[i], dst[i], LookKeys, keepWhenMissing: true);
            }
            if (ActorCount(target) != ActorCount(source)) notes.Add(Str.Import_ContentActorCount(ActorCount(target), ActorCount(source)));
            // ジャンルは、持ってきた物がやっている方にする。
            using (var sourceDoc = JsonDocument.Parse(source.ToJsonString())) c["genre"] = StudioCatalog.GenreOf(sourceDoc.RootElement, out _);
            done.Add(Part.Content);
            // Parts laid in from the target are not listed; only the parts taken from the source
            // are.
            foreach (var p in new Part[] { Part.Set, Part.Actors, Part.Camera }) if (want.Contains(p)) done.Add(p);
        }
        else    // 今の作品に、選んだ部分だけを写す
        {
            c = (JsonObject)target.DeepClone();
            if (want.Contains(Part.Set)) { CopyKeys(source, c, SetKeys); done.Add(Part.Set); }
            if (want.Contains(Part.Camera)) { CopyKeys(source, c, ["camera"]); done.Add(Part.Camera); }
            // Actors count as done only when both scenes have an "actors" array.
            if (want.Contains(Part.Actors) && c["actors"] is JsonArray tA && source["actors"] is JsonArray sA)
            {
                var src = sA.OfType<JsonObject>().ToList();
                var dst = tA.OfType<JsonObject>().ToList();
                for (var i = 0; i < Math.Min(src.Count, dst.Count); i++) CopyKeys(src[i], dst[i], LookKeys, keepWhenMissing: true);
                // Example: a source with 4 actors and a target with 2 copies looks to 2 actors and
                // notes the 4, 2 and 2.
                if (src.Count != dst.Count) notes.Add(Str.Import_ActorCount(src.Count, dst.Count, Math.Min(src.Count, dst.Count)));
                done.Add(Part.Actors);
            }
        }
        return c;
    }

    /// <summary>鍵を写す。元に無い鍵は消す（keepWhenMissing なら残す）。</summary>
    static void CopyKeys(JsonObject from, JsonObject to, IEnumerable<string> keys, bool keepWhenMissing = false)
    {
        // Values are deep-cloned because a JsonNode can belong to only one parent.
        foreach (var k in keys)
            if (from.TryGetPropertyValue(k, out var v)) to[k] = v?.DeepClone();
            else if (!keepWhenMissing) to.Remove(k);
    }

    /// <summary>出来た物を決まった鍵の並びにする。</summary>
    static JsonObject Reorder(JsonObject root)
    {
        // Known keys come first in this order; any other keys follow in their original order.
        string[] order = ["schema", "genre", "length_s", "set", "set_overrides", "lights", "audio",
            "actors", "camera"];
        var d = new JsonObject();
        foreach (var k in order.Where(root.ContainsKey)) d[k] = root[k]?.DeepClone();
        // ToList takes a snapshot before the loop.
        foreach (var (k, v) in root.Where(kv => !order.Contains(kv.Key)).ToList()) d[k] = v?.DeepClone();
        return d;
    }

    public sealed record Composed(JsonObject Root, IReadOnlyList<Part> Parts, IReadOnlyList<string> Notes, string Genre);

    /// <summary>現在の作品を置き換える。まず元の形を一度だけ戻れるように取ってから、渡す物を渡す。</summary>
    public static async Task<Applied> ApplyAsync(string targetId, string sourceDir, IReadOnlyCollection<Part> parts)
    {
        // Times the whole apply for the Ms field.
        var sw = Stopwatch.StartNew();
        var targetDir = SceneArchive.SceneDir(targetId);
        var targetFile = Path.Combine(targetDir, "scene.json");

        var target = Parse(await File.ReadAllTextAsync(targetFile));
        var c = Compose(target, Parse(await File.ReadAllTextAsync(Path.Combine(sourceDir, "scene.json"))), parts);
        // Nothing could be taken, so it fails with the joined reasons before touching any file.
        if (c.Parts.Count == 0) throw new InvalidOperationException(c.Notes.Count > 0 ? string.Join(" / ", c.Notes) : Str.Import_NothingToBorrow);

        var json = c.Root.ToJsonString(WriteOptions) + "\n";
        // Throws here before any file is changed, so a scene the player cannot read is never saved
        // and the undo copy stays as it was.
        _ = ScenePlayer.Parse(json);                                // 書く前に通す。通らなければ置かない

        // The undo copy is taken before assets are copied and scene.json is written. Undo restores
        // only scene.json, not copied files.
        File.Copy(targetFile, Path.Combine(targetDir, UndoFile), overwrite: true);
        var files = 0;
        // Files are copied only for Content, and never when the source and target resolve to the
        // same folder.
        if (c.Parts.Contains(Part.Content) && Path.GetFullPath(sourceDir) != Path.GetFullPath(targetDir))
        {
            foreach (var f in Directory.EnumerateFiles(sourceDir, "*", SearchOption.AllDirectories))
            {
                var rel = Path.GetRelativePath(sourceDir, f);
                // "history/a.json" is skipped because its first segment is "history"; a deeper
                // folder with the same name is still copied.
                if (NoCopy.Contains(rel.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)[0])) continue;
                var to = Path.Combine(targetDir, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(to)!);
                File.Copy(f, to, overwrite: true);
                files++;
            }
        }
        // The scene file is written last, after all assets are in place.
        await File.WriteAllTextAsync(targetFile, json);
        return new(targetId, c.Parts, c.Notes, c.Genre, files, sw.ElapsedMilliseconds);
    }

    /// <summary>戻す＝最後に置いたときの状態に戻る（一度ぶん）。戻したら目印は使い切る。</summary>
    public static async Task<bool> UndoAsync(string targetId)
    {
        var dir = SceneArchive.SceneDir(targetId);
        var undo = Path.Combine(dir, UndoFile);
        // Returns false when no undo copy exists.
        if (!File.Exists(undo)) return false;
        File.Copy(undo, Path.Combine(dir, "scene.json"), overwrite: true);
        // Deleting the copy means a second undo returns false.
        File.Delete(undo);
        // Keeps the method async without real asynchronous work.
        await Task.CompletedTask;
        return true;
    }

    public static bool CanUndo(string targetId) => File.Exists(Path.Combine(SceneArchive.SceneDir(targetId), UndoFile));

    /// <summary>
    /// FilesCopied is 0 unless Content was copied from a different folder.
    /// </summary>
    public sealed record Applied(string TargetId, IReadOnlyList<Part> Parts, IReadOnlyList<string> Notes, string Genre, int FilesCopied, long Ms);
    /// <summary>
    /// Declaration order sets the order of the returned Parts lists.
    /// </summary>
    public enum Part { Set, Actors, Camera, Content }
}
