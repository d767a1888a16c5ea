/*
 * Packs one scene folder, plus the device's own sets, faces, makeup settings and pattern images,
 * into a ZIP, and reads such ZIPs back into new scene folders. It also lists scenes with their
 * length. For export, PlanExportAsync parses scene.json and walks its motions, set, actor
 * appearances and template to build manifest asset entries and a list of private folders.
 * ExportAsync then writes manifest.json followed by the scene/ and private/ entries. ImportAsync
 * checks every entry path and the manifest before writing anything. It then places private folders
 * that are not yet present, extracts the scene under a free name, and compares manifest versions
 * with what the device has. Hash versions are always the first 16 lowercase hex digits of SHA-256,
 * so export and import produce comparable strings.
 */
using System.Globalization;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.IO.Compression;
using System.Security.Cryptography;
using NorroRia.Appearance;
using NorroRia.Localization;
using NorroRia.Motion;
using static NorroRia.Motion.MotionLibrary;
using NorroRia.Pattern.Fabric;
using NorroRia.Studio;
using NorroRia.Rbfx;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;

namespace NorroRia.Storage;

/// <summary>場面を入れた ZIP の書き出しと読み込み（docs/scene_archive.md）。</summary>
/// <remarks>
/// 書き出し：場面のフォルダと、その場面で使ったアセットの版（manifest.json に書く）。撮影セット・顔・
/// メイク・柄の画像は端末の物を private/ に入れる。ダウンロードの動き・セットは入れず版だけ書く。
/// 端末で作った動きは ZIP に入らない。
/// 読み込み：同じ名前の場面があれば別名にする。private/ の物は無ければ置き、あれば中身が同じか違うかを
/// 書く。manifest の版と端末の版を比べ、足りない物・版の違う物を書く。
/// ZIP は形式 <c>atoi-scene-zip-1</c>。
/// </remarks>
public static partial class SceneArchive
{
    /// <summary>manifest の format。これ以外は受け取らない。</summary>
    public const string Format = "atoi-scene-zip-1";

    /// <summary>場面の名前の長さ（字）。</summary>
    public const int MaxNameLength = 40;

    /// <summary>
    /// Each scene lives in its own folder under ScenesDir, named by its id and holding scene.json;
    /// exports are written to ArchivesDir.
    /// </summary>
    public static string ScenesDir => Path.Combine(AppStoragePaths.DataRoot, "scenes");
    public static string ArchivesDir => Path.Combine(AppStoragePaths.DataRoot, "scene_archives");

    /// <summary>
    /// No check is made on the id; ImportAsync only passes names that have gone through FreeName.
    /// </summary>
    public static string SceneDir(string id) => Path.Combine(ScenesDir, id);

    /// <summary>一覧の 1 行。<paramref name="CheckOnly"/>＝scene.json の check_only が true。</summary>
    public sealed record Entry(string Id, bool Bundled, bool Copied, double? LengthSeconds,
        bool LengthApprox, DateTime? UpdatedAt, string? Note, bool CheckOnly = false,
        string Genre = "talk", bool GenreWritten = false)
    {
        /// <summary>scene.json を読めたか（読めなかった行の Note は Scenes_Unreadable で始まる）。</summary>
        public bool ReadOk => Note?.StartsWith(Str.Scenes_Unreadable) != true;
    }

    /// <summary>書き出したもの。</summary>
    public sealed record ExportResult(string ZipPath, int Files, long Bytes,
        IReadOnlyList<string> Assets, IReadOnlyList<string> Private, IReadOnlyList<string> Notes);

    /// <summary>書き出し前の計画。ダイアログで何を入れるか見せてから書く。</summary>
    public sealed record ExportPlan(
        string SceneId, ScenePlayer.Scene Scene, JsonObject Manifest,
        List<(string Entry, string From)> Files, List<string> Notes,
        IReadOnlyList<string> Assets, IReadOnlyList<string> Private,
        IReadOnlyList<string> ExternalMotions);

    /// <summary>読み込みの結果を書く行のしるし。読む頁で自分の欄に置く。</summary>
    public enum ImportNoteKind { Renamed, PatternName, Same, Different, Placed, MissingDownload, Missing, Version }

    /// <summary>
    /// ToString returns only Text, so a list of notes can be shown as plain lines while Kind lets
    /// the page sort them into sections.
    /// </summary>
    public sealed record ImportNote(ImportNoteKind Kind, string Text)
    {
        public override string ToString() => Text;
    }

    /// <summary>読み込んだもの。<paramref name="Refusal"/> が null でなければ置いていない。</summary>
    public sealed record ImportResult(string? SceneId, string? Refusal,
        IReadOnlyList<ImportNote> Notes, int Files,
        IReadOnlyList<(string Kind, string Id)>? Missing = null);

    /// <summary>ユーザーの場面 200 件までの一覧。</summary>
    public static Task<(List<Entry> Entries, int UserCount)> ListAsync(IReadOnlyList<string> bundled) => ListAsync(bundled, 200);

    /// <summary>場面の一覧。ユーザーの場面は新しい順に <paramref name="userLimit"/> 件まで（<paramref name="keep"/> は必ず入れる）、続けて同梱の場面。2 つめはユーザーの場面の数。</summary>
    public static async Task<(List<Entry> Entries, int UserCount)> ListAsync(IReadOnlyList<string> bundled, int userLimit, string? keep = null)
    {
        // Rows come out in two blocks: the selected user scenes first, then every bundled id in
        // the order given.
        var list = new List<Entry>();
        // A user scene is any folder with scene.json that is not a bundled or sample id and does
        // not start with "~r_". Rows are ordered by scene.json write time, newest first, with ties
        // broken by ordinal name so the order is stable.
        var user = Directory.Exists(ScenesDir)
            ? Directory.EnumerateDirectories(ScenesDir)
                .Select(d => (Name: Path.GetFileName(d), Dir: d, Json: Path.Combine(d, "scene.json")))
                .Where(x => !bundled.Contains(x.Name) && !StarterAssets.SampleScenes.Contains(x.Name)
                    && !x.Name.StartsWith("~r_", StringComparison.Ordinal) && File.Exists(x.Json))
                .Select(x => (x.Name, x.Dir, x.Json, Updated: File.GetLastWriteTime(x.Json)))
                .OrderByDescending(x => x.Updated)
                .ThenBy(x => x.Name, StringComparer.Ordinal)
                .ToList()
            : new List<(string Name, string Dir, string Json, DateTime Updated)>();

        // i is the position in the sorted list. With userLimit 2 and keep naming the fifth scene,
        // positions 0, 1 and 4 are described. The returned UserCount still counts every user
        // scene, not only the shown ones.
        foreach (var (i, x) in user.Select((x, i) => (i, x)))
            if (i < userLimit || x.Name == keep)
                list.Add(Describe(x.Name, false, await File.ReadAllTextAsync(x.Json), x.Dir, x.Updated));

        foreach (var id in bundled)
        {
            var path = Path.Combine(SceneDir(id), "scene.json");
            // A bundled scene already copied into ScenesDir is read from there with its folder, so
            // a length rule can measure recorded WAV files.
            if (File.Exists(path))
            {
                list.Add(Describe(id, true, await File.ReadAllTextAsync(path), SceneDir(id), File.GetLastWriteTime(path)));
                continue;
            }
            // Otherwise the JSON comes from the app package. There is no folder, so the entry is
            // marked as not copied and a length rule cannot measure audio.
            string json;
            try
            {
                await using var stream = await FileSystem.OpenAppPackageFileAsync("scenes/" + id + ".scene.json");
                using var reader = new StreamReader(stream);
                json = await reader.ReadToEndAsync();
            }
            catch (Exception ex)
            {
                // A package file that cannot be opened still yields a row carrying the note text,
                // so every bundled id appears in the list.
                list.Add(new Entry(id, true, false, null, false, null, Unreadable(id, ex)));
                continue;
            }
            // DescribeCore sets Copied to true, so the with expression turns it back to false for
            // a scene that exists only in the package.
            list.Add(Describe(id, true, json, null, null) with { Copied = false });
        }
        return (list, user.Count);
    }

    /// <summary>
    /// Genre and check_only are read by their own parses on top of DescribeCore's row, so a scene
    /// ScenePlayer rejects still shows its genre and flag.
    /// </summary>
    private static Entry Describe(string id, bool bundled, string json, string? dir, DateTime? updated)
    {
        var genre = StudioCatalog.GenreOfJson(json, out var written);
        return DescribeCore(id, bundled, json, dir, updated) with { CheckOnly = CheckOnlyOf(json), Genre = genre, GenreWritten = written };
    }

    private static bool CheckOnlyOf(string json)
    {
        try
        {
            // The parse accepts comments and trailing commas. Only a JSON literal true counts, so
            // "true" as a string or 1 gives false, and malformed text gives false as well.
            using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("check_only", out var value)
                && value.ValueKind == JsonValueKind.True;
        }
        catch
        {
            return false;
        }
    }

    private static Entry DescribeCore(string id, bool bundled, string json, string? dir, DateTime? updated)
    {
        try
        {
            var scene = ScenePlayer.Parse(json);
            // A length tied to a marker is only known at playback, so the row carries no length
            // and no note.
            if (scene.Length?.Marker != null)
                return new Entry(id, bundled, true, null, false, updated, null);
            // For a length tied to an audio clip, the length is the clip's start plus the WAV's
            // seconds plus the offset. For example, At 1.5, a 10 s WAV and offset 0.5 give 12.0,
            // marked approximate.
            var rule = scene.Length;
            if (rule != null)
            {
                var clip = scene.Audio.FirstOrDefault(a => a.Id == rule.AudioId);
                var wav = clip == null || dir == null ? null : Path.Combine(dir, clip.File);
                // If there is no folder, no matching clip, or no readable WAV, seconds is null and
                // the note says the length comes after recording.
                var seconds = wav == null || !File.Exists(wav) ? null : WavSeconds(wav);
                var length = seconds is double s ? clip!.At + s + rule.OffsetSeconds : (double?)null;
                return new Entry(id, bundled, true, length, true, updated,
                    seconds == null ? Str.Scenes_LengthAfterRecording : null);
            }
            // Otherwise the scene's fixed length is used, which may itself be null.
            return new Entry(id, bundled, true, scene.LengthSeconds, false, updated, null);
        }
        catch (Exception ex)
        {
            // A scene that fails to parse still gets a row marked as copied, with the unreadable
            // note and no length.
            return new Entry(id, bundled, true, null, false, updated, Unreadable(id, ex));
        }
    }

    /// <summary>
    /// The type and message always go to the console. English UI text leaves the exception message
    /// out, while other languages append it in full-width parentheses.
    /// </summary>
    private static string Unreadable(string id, Exception ex)
    {
        Console.WriteLine($"[Scenes] 一覧：「{id}」を読めない（{ex.GetType().Name}: {ex.Message}）");
        return Str.IsEnglish ? Str.Scenes_Unreadable : Str.Scenes_Unreadable + "（" + ex.Message + "）";
    }

    /// <summary>WAV の長さ（秒）。読めなければ null。</summary>
    public static double? WavSeconds(string path)
    {
        // Walks the RIFF chunk list, remembering the byte rate from "fmt " and returning at the
        // first "data" chunk.
        try
        {
            using var stream = File.OpenRead(path);
            using var reader = new BinaryReader(stream);
            if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "RIFF") return null;
            // Skips the RIFF size field; the real stream length bounds the loop instead.
            reader.ReadUInt32();
            if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "WAVE") return null;
            uint byteRate = 0;
            // The loop continues only while a whole 8-byte chunk header (4-byte tag plus 4-byte
            // size) is left.
            while (stream.Position + 8 <= stream.Length)
            {
                var chunk = Encoding.ASCII.GetString(reader.ReadBytes(4));
                var size = reader.ReadUInt32();
                if (chunk == "fmt ")
                {
                    // In "fmt ", the format tag, channel count and sample rate are skipped to
                    // reach the byte rate. The position then jumps to the declared chunk end, so
                    // longer fmt chunks are also handled.
                    var start = stream.Position;
                    reader.ReadUInt16();
                    reader.ReadUInt16();
                    reader.ReadUInt32();
                    byteRate = reader.ReadUInt32();
                    stream.Position = start + size;
                }
                else if (chunk == "data")
                {
                    // The data size is capped at the bytes actually left in the file, so a
                    // truncated file is measured by what is present. For example, 441000 bytes at
                    // 176400 bytes/s gives 2.5 s. If "data" comes before "fmt ", byteRate is still
                    // 0 and the result is null.
                    return byteRate == 0 ? null : Math.Min((long)size, stream.Length - stream.Position) / (double)byteRate;
                }
                else
                {
                    // Other chunks are skipped along with their pad byte when the size is odd,
                    // because RIFF keeps chunks on even offsets.
                    stream.Position += size + (size & 1u);
                }
            }
            // A file with no data chunk has no length.
            return null;
        }
        catch
        {
            // Any read past the end or I/O failure also gives null rather than an exception.
            return null;
        }
    }

    // 場面の名前

    /// <summary>名前の問題。<see cref="NameProblemText"/> で言葉にする。</summary>
    public enum NameProblem { Empty, EdgeSpace, TooLong, StartsWithDot, StartsWithTilde, BadChars, ControlChars, Bundled, Exists }

    /// <summary>
    /// These characters are joined with spaces into the BadChars message that NameProblemText
    /// shows.
    /// </summary>
    private static readonly char[] BadNameChars = ['/', '\\', ':', '*', '?', '"', '<', '>', '|'];

    /// <summary>場面のフォルダに置く、端末だけの物。ZIP にも複写にも入れない。</summary>
    private static readonly string[] LocalOnly = ["history", "edit_log.tsv", "borrow_undo.json"];

    /// <summary>ZIP の private/ に入れてよい kind。</summary>
    private static readonly string[] PrivateKinds = ["sets", "faces", "makeup_settings", "user_patterns"];

    /// <summary>
    /// Only Bundled and Exists put the name into the message. A value outside the enum throws.
    /// </summary>
    public static string NameProblemText(NameProblem problem, string name) => problem switch
    {
        NameProblem.Empty => Str.Scenes_NameEmpty,
        NameProblem.EdgeSpace => Str.Scenes_NameEdgeSpace,
        NameProblem.TooLong => Str.Scenes_NameTooLong(MaxNameLength),
        NameProblem.StartsWithDot => Str.Scenes_NameStart("."),
        NameProblem.StartsWithTilde => Str.Scenes_NameStart("~"),
        NameProblem.BadChars => Str.Scenes_NameBadChars(string.Join<char>(" ", BadNameChars)),
        NameProblem.ControlChars => Str.Scenes_NameControl,
        NameProblem.Bundled => Str.Scenes_NameBundled(name),
        NameProblem.Exists => Str.Scenes_NameExists(name),
        _ => throw new ArgumentOutOfRangeException(nameof(problem), problem, null),
    };

    /// <summary>
    /// Folder names are compared ignoring case, so "Intro" counts as taken when a folder "intro"
    /// exists. A missing ScenesDir means nothing exists.
    /// </summary>
    public static bool Exists(string name)
    {
        if (!Directory.Exists(ScenesDir)) return false;
        return Directory.EnumerateDirectories(ScenesDir)
            .Any(d => string.Equals(Path.GetFileName(d), name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>名前が使えなければ <c>2</c><c>3</c>…を足したものを返す。使えればそのまま。</summary>
    public static string FreeName(string baseName, IReadOnlyCollection<string> bundled, string sep = "")
    {
        // The base name is tried first, then base + sep + 2, 3 and so on. For example, with sep
        // "_" and "talk" taken, the result is "talk_2". The loop stops only at the first candidate
        // that CheckName accepts.
        if (CheckName(baseName, bundled, null) == null) return baseName;
        for (var n = 2; ; n++)
        {
            var candidate = $"{baseName}{sep}{n}";
            if (CheckName(candidate, bundled, null) == null) return candidate;
        }
    }

    /// <summary>場面のフォルダを複写する（端末だけの物は除く）。</summary>
    public static void CopySceneFolder(string fromDir, string toDir)
    {
        // Every file is copied recursively except those under the local-only top-level entries.
        // File.Copy does not overwrite, so an existing file in toDir makes the copy throw.
        Directory.CreateDirectory(toDir);
        foreach (var file in Directory.EnumerateFiles(fromDir, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(fromDir, file);
            if (IsLocalOnly(rel)) continue;
            var dest = Path.Combine(toDir, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            File.Copy(file, dest);
        }
    }

    private static bool IsLocalOnly(string rel)
    {
        // Only the first path segment is checked, so "history/a.json" is skipped but "sub/history"
        // is kept. Backslashes are turned into slashes first so Windows relative paths split the
        // same way.
        var head = rel.Replace('\\', '/').Split('/')[0];
        return LocalOnly.Contains(head, StringComparer.Ordinal);
    }

    /// <summary>場面を ZIP に書き出す（<see cref="ArchivesDir"/> の中）。</summary>
    public static async Task<ExportResult> ExportAsync(string sceneId, IReadOnlyList<MotionLibrary.Info> library,
        IReadOnlyList<string> wigFiles, DateTime now, string device)
    {
        // The plan is built first, so a missing scene.json throws FileNotFoundException before any
        // folder or ZIP is created.
        var plan = await PlanExportAsync(sceneId, library, wigFiles, now, device);
        Directory.CreateDirectory(ArchivesDir);
        // The stamp comes from the caller's now. If that name already exists, "_2", "_3" and so on
        // are added until a free path is found.
        var stamp = now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
        var zipPath = Path.Combine(ArchivesDir, $"scene_{sceneId}_{stamp}.zip");
        for (var n = 2; File.Exists(zipPath); n++)
            zipPath = Path.Combine(ArchivesDir, $"scene_{sceneId}_{stamp}_{n}.zip");
        await Task.Run(() =>
        {
            using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create);
            // The writer is disposed before any other entry is created, because a ZipArchive in
            // Create mode allows only one open entry stream at a time. The text is UTF-8 without a
            // byte order mark.
            using (var writer = new StreamWriter(zip.CreateEntry("manifest.json").Open(), new UTF8Encoding(false)))
                writer.Write(ManifestText(plan.Manifest));
            foreach (var (entry, from) in plan.Files)
                zip.CreateEntryFromFile(from, entry);
        });
        // Files counts the scene and private files only, not the manifest; Bytes is the size of
        // the finished ZIP on disk.
        return new ExportResult(zipPath, plan.Files.Count, new FileInfo(zipPath).Length, plan.Assets, plan.Private, plan.Notes);
    }

    internal static string ManifestText(JsonObject manifest) =>
        manifest.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }) + "\n";

    /// <summary>書き出しの計画を立てる（まだ書かない）。</summary>
    public static async Task<ExportPlan> PlanExportAsync(string sceneId, IReadOnlyList<MotionLibrary.Info> library,
        IReadOnlyList<string> wigFiles, DateTime now, string device)
    {
        // Nothing is written here; the plan gathers the manifest, the file list and notes for a
        // dialog to show first.
        var dir = SceneDir(sceneId);
        var scenePath = Path.Combine(dir, "scene.json");
        if (!File.Exists(scenePath))
            throw new FileNotFoundException("場面「" + sceneId + "」のファイルが無い");
        var scene = ScenePlayer.Parse(await File.ReadAllTextAsync(scenePath));
        var notes = new List<string>();
        var external = new List<string>();
        var assets = new JsonArray();
        var privates = new List<(string Kind, string Id, string Dir)>();
        // Body, garment and item entries get this app version string as their version, since only
        // the app supplies them.
        var app = $"app {AppInfo.Current.VersionString} ({AppInfo.Current.BuildString})";

        // Appends one manifest asset. A null version is written as JSON null, and "note" appears
        // only when given.
        void AddAsset(string kind, string id, string? version, string? note = null)
        {
            var asset = new JsonObject { ["kind"] = kind, ["id"] = id, ["version"] = version };
            if (note != null) asset["note"] = note;
            assets.Add(asset);
        }

        // Motion names come from every actor's track events plus the choreography, deduplicated
        // and sorted by ordinal so repeated exports list them in the same order.
        var motions = scene.Actors
            .SelectMany(a => a.Tracks)
            .SelectMany(t => t.Value)
            .Select(e => e.Motion)
            .OfType<string>()
            .Concat(ScenePlayer.ChoreoMotionNames(scene, library))
            .Distinct()
            .OrderBy(n => n, StringComparer.Ordinal)
            .ToList();
        foreach (var motion in motions)
        {
            var info = library.FirstOrDefault(i => i.Name == motion);
            // For a downloaded motion, the version is the hash of the .motion.json next to its
            // animation file. The "download" field carries the download number so the receiver is
            // pointed to the downloads page instead of being told the motion is plainly missing.
            if (info?.Downloaded is int downloaded && info.ExternalAniPath is { } downloadedAni)
            {
                var hash = await Task.Run(() => FileHash(Path.Combine(Path.GetDirectoryName(downloadedAni)!, motion + ".motion.json")));
                AddAsset("motion", motion, hash, "ダウンロードの動き（ZIP に入れない）");
                assets[assets.Count - 1]!["download"] = downloaded;
                notes.Add($"動き「{motion}」はダウンロードの物（版 {downloaded}）。ZIP に入れない。受け取る端末でもアセットの頁で入れる");
                continue;
            }
            // A motion made on the device has no version and is also returned in ExternalMotions
            // so the dialog can warn that it stays behind.
            if (info?.ExternalAniPath != null)
            {
                external.Add(motion);
                AddAsset("motion", motion, null, "端末で作った動き（ZIP に入れない）");
                notes.Add("動き「" + motion + "」は端末で作ったもので ZIP に入らない");
            }
            else
            {
                // Everything else, including names the library does not know, is hashed from the
                // app package; if the package lacks the file, the version is null.
                AddAsset("motion", motion, await PackageHashAsync("motions/" + motion + ".motion.json"));
            }
        }

        var set = scene.Set;
        if (set != null)
        {
            // A user set, found by folder name or by the id in its set.json, travels in private/
            // and gets no asset entry.
            var userDir = UserSetDir(set.Id);
            if (userDir != null)
            {
                privates.Add(("sets", Path.GetFileName(userDir), userDir));
            }
            else
            {
                // The bundled set wins when its version is at least the downloaded one. For
                // example, bundled 3 and download 2 gives "3" with no download flag, while bundled
                // 3 and download 4 gives "4" with download = 4.
                var bundledVersion = await BundledSetVersionAsync(set.Id);
                var download = AssetDownloads.Find("set", set.Id);
                if (bundledVersion is int version && (download == null || download.Version <= version))
                {
                    AddAsset("set", set.Id, version.ToString(CultureInfo.InvariantCulture));
                }
                else if (download != null)
                {
                    AddAsset("set", set.Id, download.Version.ToString(CultureInfo.InvariantCulture), "ダウンロードのセット（ZIP に入れない）");
                    assets[assets.Count - 1]!["download"] = download.Version;
                    notes.Add($"撮影セット「{set.Id}」はダウンロードの物（版 {download.Version}）。ZIP に入れない");
                }
                else
                {
                    // With neither a bundled nor a downloaded copy, the set is recorded with a
                    // null version and a note.
                    AddAsset("set", set.Id, null, "端末に無い");
                    notes.Add("撮影セット「" + set.Id + "」が端末に無い");
                }
            }
        }

        foreach (var actor in scene.Actors)
        {
            var look = actor.Appearance;
            // Blank garment ids are skipped; items are recorded by the id that AppearanceItem.IdOf
            // gives.
            if (look.Body is { } body)
                AddAsset("body", body, app);
            foreach (var garment in look.Garments.Where(g => !string.IsNullOrWhiteSpace(g)))
                AddAsset("garment", garment, app);
            foreach (var item in look.Items)
                AddAsset("item", AppearanceItem.IdOf(item), app);

            var wig = look.Wig;
            if (wig != null)
            {
                // A wig is matched by file name without extension, and its version is that file's
                // hash. An unmatched wig gets a null version plus a note.
                var wigFile = wigFiles.FirstOrDefault(x => Path.GetFileNameWithoutExtension(x) == wig);
                var wigHash = wigFile == null ? null : await Task.Run(() => FileHash(wigFile));
                AddAsset("wig", wig, wigHash, wigFile == null ? "端末に無い" : null);
                if (wigFile == null)
                    notes.Add("カツラ「" + wig + "」が端末に無い");
            }

            var face = look.Face;
            // A face of "latest" is not recorded at all. A named face found in FaceDataStore is
            // packed under its folder name.
            if (face != null && face != "latest")
            {
                var faceData = FaceDataStore.List().FirstOrDefault(x => x.FaceId == face);
                if (faceData == null)
                    notes.Add("顔データ「" + face + "」が端末に無い（ZIP に入らない）");
                else
                    privates.Add(("faces", Path.GetFileName(faceData.DirectoryPath), faceData.DirectoryPath));
            }

            var makeup = look.Makeup;
            if (makeup != null)
            {
                // Makeup matches either a setting id or a setting name; the folder name becomes
                // the private id.
                var setting = MakeupSettingStore.List().FirstOrDefault(x => x.SettingId == makeup || x.Name == makeup);
                if (setting == null)
                    notes.Add("メイク「" + makeup + "」が端末に無い（ZIP に入らない）");
                else
                    privates.Add(("makeup_settings", Path.GetFileName(setting.DirectoryPath), setting.DirectoryPath));
            }

            // Only image fabrics are looked at. The private id is the image name itself, not the
            // folder name, so import places it under that name.
            foreach (var fabric in (look.GarmentFabrics?.Values ?? Enumerable.Empty<FabricChoice>()).Where(f => f.IsImage))
            {
                var patternDir = UserPatternStore.DirOf(fabric.Image);
                if (patternDir != null)
                    privates.Add(("user_patterns", fabric.Image, patternDir));
                else
                    notes.Add("柄の画像「" + fabric.Image + "」が端末に無い（ZIP に入らない。開くと無地）");
            }
        }

        // The template is recorded with its own version number, not the app version.
        if (scene.Template is { } template)
            AddAsset("template", template.Id, template.Version.ToString(CultureInfo.InvariantCulture));

        // Several actors can share a face, makeup or pattern, so private folders are reduced to
        // one per kind and id, keeping the first folder found.
        privates = privates.DistinctBy(p => (p.Kind, p.Id)).ToList();

        // created includes the UTC offset; format is what ImportAsync requires to accept the ZIP.
        var manifest = new JsonObject
        {
            ["format"] = Format,
            ["scene"] = sceneId,
            ["created"] = now.ToString("yyyy-MM-ddTHH:mm:sszzz", CultureInfo.InvariantCulture),
            ["device"] = device,
            ["app"] = app,
            ["assets"] = assets,
            ["private"] = new JsonArray(privates
                .Select(p => (JsonNode)new JsonObject { ["kind"] = p.Kind, ["id"] = p.Id })
                .ToArray()),
        };

        // Scene files go under scene/ with forward slashes, sorted by ordinal order so the ZIP
        // layout is reproducible. Local-only entries are left out.
        var files = new List<(string Entry, string From)>();
        foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
        {
            var rel = Path.GetRelativePath(dir, file).Replace('\\', '/');
            if (!IsLocalOnly(rel))
                files.Add(("scene/" + rel, file));
        }
        // Each private folder is packed whole under private/kind/id/, except user_patterns, where
        // only files named pattern.png (at any depth) are taken.
        foreach (var (kind, privateId, from) in privates)
        {
            foreach (var file in Directory.EnumerateFiles(from, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                if (kind == "user_patterns" && Path.GetFileName(file) != "pattern.png") continue;
                files.Add(($"private/{kind}/{privateId}/{Path.GetRelativePath(from, file).Replace('\\', '/')}", file));
            }
        }

        // Summary strings read "kind:id@version"; a null version leaves nothing after the @.
        return new ExportPlan(sceneId, scene, manifest, files, notes,
            assets.Select(x => $"{x!["kind"]}:{x["id"]}@{x["version"]}").ToList(),
            privates.Select(p => p.Kind + "/" + p.Id).ToList(),
            external);
    }

    /// <summary>
    /// Same split as Unreadable: the console always gets the exception, while English text leaves
    /// the detail out.
    /// </summary>
    private static string RefusalWithDetail(string text, Exception ex)
    {
        Console.WriteLine($"[Scenes] ZIP を断った：{text}（{ex.GetType().Name}: {ex.Message}）");
        return Str.IsEnglish ? text : text + "（" + ex.Message + "）";
    }

    /// <summary>ZIP を読み込み、場面を新しい名前で置く。</summary>
    public static async Task<ImportResult> ImportAsync(string zipPath, IReadOnlyList<MotionLibrary.Info> library,
        IReadOnlyList<string> wigFiles, IReadOnlyCollection<string> bundled)
    {
        // The order matters: every entry path is checked and the manifest and scene.json are
        // verified before anything is written. Only then are private folders placed, the scene
        // extracted, and versions compared.
        var notes = new List<ImportNote>();
        var missing = new List<(string Kind, string Id)>();

        void AddNote(ImportNoteKind kind, string text) => notes.Add(new ImportNote(kind, text));

        using var zip = ZipFile.OpenRead(zipPath);

        JsonObject? manifest = null;
        foreach (var entry in zip.Entries)
        {
            // Backslashes are treated as separators so a Windows-style name cannot slip past the
            // segment checks.
            var name = entry.FullName.Replace('\\', '/');
            // Empty directory entries carry no data and are skipped.
            if (name.EndsWith('/') && entry.Length == 0) continue;
            var parts = name.Split('/');
            // Rooted paths, a leading slash, "." or ".." segments, empty segments such as "a//b",
            // and any colon make the whole ZIP refused.
            if (Path.IsPathRooted(name) || name.StartsWith('/')
                || parts.Any(p => p is ".." or "." or "") || name.Contains(':'))
                return new ImportResult(null, Str.Zip_OutsideEntry(entry.FullName), notes, 0);
            // Only three shapes are accepted: manifest.json, scene/<path>, and private/<allowed
            // kind>/<id>/<path>. For example, "private/faces/f1" has three parts and is refused.
            var known = name == "manifest.json"
                || (parts.Length >= 2 && parts[0] == "scene")
                || (parts.Length >= 4 && parts[0] == "private" && PrivateKinds.Contains(parts[1]));
            if (!known)
                return new ImportResult(null, Str.Zip_UnknownEntry(entry.FullName), notes, 0);
            if (name == "manifest.json")
            {
                // A root that is not a JSON object leaves manifest null and ends as "no manifest".
                // If several manifest.json entries exist, the last one read is kept.
                using var stream = entry.Open();
                try
                {
                    manifest = JsonNode.Parse(stream) as JsonObject;
                }
                catch (Exception ex)
                {
                    return new ImportResult(null, RefusalWithDetail(Str.Zip_ManifestUnreadable, ex), notes, 0);
                }
            }
        }

        if (manifest == null)
            return new ImportResult(null, Str.Zip_NoManifest, notes, 0);
        // The format string must match exactly; any other value is refused with both values shown.
        if (manifest["format"]?.GetValue<string>() != Format)
            return new ImportResult(null, Str.Zip_WrongFormat(manifest["format"], Format), notes, 0);

        var sceneEntry = zip.GetEntry("scene/scene.json");
        if (sceneEntry == null)
            return new ImportResult(null, Str.Zip_NoScene, notes, 0);
        string json;
        using (var reader = new StreamReader(sceneEntry.Open()))
            json = await reader.ReadToEndAsync();
        try
        {
            // The parse only checks that the scene is readable; the JSON text itself is extracted
            // unchanged later.
            ScenePlayer.Parse(json);
        }
        catch (Exception ex)
        {
            return new ImportResult(null, RefusalWithDetail(Str.Scenes_Unreadable, ex), notes, 0);
        }

        // The manifest's name is reused unless CheckName finds a problem other than Exists, in
        // which case the default name is used. A clash with a bundled name is left to FreeName,
        // which gets the real bundled list.
        var wanted = manifest["scene"]?.GetValue<string>() ?? "";
        if (CheckName(wanted, Array.Empty<string>(), null) is { } problem && problem != NameProblem.Exists)
            wanted = Str.Zip_DefaultName;
        // The "_" separator turns a taken "intro" into "intro_2", and the rename is reported in
        // the notes.
        var sceneId = FreeName(wanted, bundled, "_");
        if (sceneId != wanted)
            AddNote(ImportNoteKind.Renamed, Str.Zip_NoteRenamed(wanted, sceneId));

        var files = 0;
        // Private files are grouped by "private/kind/id". The check above guarantees at least four
        // segments, so key[1] and key[2] always exist.
        var groups = zip.Entries
            .Where(e => e.FullName.StartsWith("private/", StringComparison.Ordinal) && !e.FullName.EndsWith('/'))
            .GroupBy(e => string.Join('/', e.FullName.Split('/').Take(3)));
        foreach (var group in groups)
        {
            var key = group.Key.Split('/');
            // Pattern folder names must also pass UserPatternStore's own rule; a failing folder is
            // skipped with a note and nothing from it is placed.
            if (key[1] == "user_patterns" && !UserPatternStore.IsValidName(key[2]))
            {
                AddNote(ImportNoteKind.PatternName, Str.Zip_NotePatternName(key[2]));
                continue;
            }
            // The default branch stands for makeup_settings, since only the four private kinds got
            // past the entry check.
            var root = key[1] switch
            {
                "sets" => AppStoragePaths.Sets,
                "faces" => AppStoragePaths.Faces,
                "user_patterns" => UserPatternStore.Root,
                _ => AppStoragePaths.MakeupSettings,
            };
            var label = key[1] switch
            {
                "sets" => Str.Import_KindSet,
                "faces" => Str.Zip_KindFace,
                "user_patterns" => Str.Zip_KindPattern,
                _ => Str.Zip_KindMakeup,
            };
            // An existing folder is never overwritten, only compared. It is "same" only when every
            // ZIP file matches byte for byte and the file counts are equal. So three matching
            // files against a folder of four is "different".
            var target = Path.Combine(root, key[2]);
            if (Directory.Exists(target))
            {
                // The relative path is what follows "private/kind/id/" in the entry name.
                var same = group.All(e => SameBytes(e, Path.Combine(target, e.FullName.Substring(group.Key.Length + 1))))
                    && Directory.EnumerateFiles(target, "*", SearchOption.AllDirectories)
                        .Count(f => key[1] != "user_patterns" || Path.GetFileName(f) == "pattern.png") == group.Count();
                if (same)
                    AddNote(ImportNoteKind.Same, Str.Zip_NoteSame(label, key[2]));
                else
                    AddNote(ImportNoteKind.Different, Str.Zip_NoteDifferent(label, key[2]));
            }
            else
            {
                // A folder not yet on the device is created from the ZIP's files, and each file
                // adds to the count.
                foreach (var entry in group)
                {
                    Extract(entry, target, entry.FullName.Substring(group.Key.Length + 1));
                    files++;
                }
                AddNote(ImportNoteKind.Placed, Str.Zip_NotePlaced(label, key[2]));
            }
        }

        var sceneDir = SceneDir(sceneId);
        foreach (var entry in zip.Entries.Where(e => e.FullName.StartsWith("scene/", StringComparison.Ordinal) && !e.FullName.EndsWith('/')))
        {
            // Scene files land in the freshly chosen folder; Extract does not overwrite, so an
            // existing file would throw.
            Extract(entry, sceneDir, entry.FullName.Substring("scene/".Length));
            files++;
        }

        // Each manifest asset is compared with the device's own copy. have stays null when the
        // device lacks the asset.
        if (manifest["assets"] is JsonArray assets)
        {
            foreach (var asset in assets.OfType<JsonObject>())
            {
                // Missing kind, id or version fields become empty strings. An empty version never
                // produces a version-difference note.
                var kind = asset["kind"]?.GetValue<string>() ?? "";
                var id = asset["id"]?.GetValue<string>() ?? "";
                var version = asset["version"]?.GetValue<string>() ?? "";
                string? have;
                switch (kind)
                {
                    case "motion":
                    {
                        // Mirrors the export's three cases. Downloaded motions are hashed beside
                        // their animation file and bundled ones from the package, while
                        // device-made or unknown motions count as missing.
                        var info = library.FirstOrDefault(i => i.Name == id);
                        if (info == null)
                            have = null;
                        else if (info.Downloaded.HasValue && info.ExternalAniPath is { } downloadedAni)
                            have = await Task.Run(() => FileHash(Path.Combine(Path.GetDirectoryName(downloadedAni)!, id + ".motion.json")));
                        else if (info.ExternalAniPath != null)
                            have = null;
                        else
                            have = await PackageHashAsync("motions/" + id + ".motion.json");
                        break;
                    }
                    case "set":
                    {
                        var download = AssetDownloads.Find("set", id);
                        // A set that was sent as a download is compared by download number when
                        // this device also has it downloaded.
                        if (download != null && asset["download"] != null)
                        {
                            have = download.Version.ToString(CultureInfo.InvariantCulture);
                        }
                        else
                        {
                            // Otherwise the bundled version is tried. A user set, including one
                            // placed from this ZIP a moment ago, counts as having the manifest's
                            // version. Failing both, a download of the set gives its number.
                            have = (await BundledSetVersionAsync(id))?.ToString(CultureInfo.InvariantCulture);
                            if (have == null)
                                have = UserSetDir(id) != null
                                    ? version
                                    : AssetDownloads.Find("set", id)?.Version.ToString(CultureInfo.InvariantCulture);
                        }
                        break;
                    }
                    case "wig":
                    {
                        var wigFile = wigFiles.FirstOrDefault(x => Path.GetFileNameWithoutExtension(x) == id);
                        have = wigFile == null ? null : await Task.Run(() => FileHash(wigFile));
                        break;
                    }
                    case "body":
                        // A known body counts as present at the written version, so a differing
                        // app version is never reported.
                        have = BodyMeshLoader.Patterns.Any(b => b.BodyId == id) ? version : null;
                        break;
                    default:
                        // Garments, items, templates and other kinds are taken as present at the
                        // written version, so they never produce notes.
                        have = version;
                        break;
                }

                var label = kind switch
                {
                    "motion" => Str.Import_KindMotion,
                    "set" => Str.Import_KindSet,
                    "wig" => Str.Import_KindWig,
                    "body" => Str.Import_KindBody,
                    _ => Str.Import_KindOther,
                };
                // A missing asset that was marked as a download is reported with the downloads
                // page title. Both kinds of missing asset also go into the Missing list for the
                // caller.
                if (have == null && asset["download"] != null)
                {
                    AddNote(ImportNoteKind.MissingDownload, Str.Zip_NoteMissingDownload(label, id, Str.Dl_Title));
                    missing.Add((kind, id));
                }
                else if (have == null)
                {
                    AddNote(ImportNoteKind.Missing, Str.Zip_NoteMissing(label, id));
                    missing.Add((kind, id));
                }
                else if (version.Length > 0 && have != version && kind is "motion" or "set" or "wig")
                {
                    // Version differences are reported only for motion, set and wig, and only when
                    // the manifest had a version. For example, a wig hash written as one value and
                    // hashed here as another.
                    AddNote(ImportNoteKind.Version, Str.Zip_NoteVersion(label, id, version, have));
                }
            }
        }

        // A null Refusal tells the caller the scene was placed under sceneId.
        return new ImportResult(sceneId, null, notes, files, missing);
    }

    /// <summary>ZIP の 1 項目を <paramref name="root"/> の中へ出す。外へ出る道は断る。</summary>
    private static void Extract(ZipArchiveEntry entry, string root, string rel)
    {
        // Both paths are made absolute, and the root gets a trailing separator so a sibling such
        // as "scenes/ab" cannot pass as inside "scenes/a". A path that leaves the root throws.
        var dest = Path.GetFullPath(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)));
        var rootFull = Path.GetFullPath(root) + Path.DirectorySeparatorChar;
        if (!dest.StartsWith(rootFull, StringComparison.Ordinal))
            throw new InvalidOperationException(Str.Zip_OutsideEntry(entry.FullName));
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        // Extraction does not overwrite; an existing file at dest throws.
        entry.ExtractToFile(dest, false);
    }

    private static bool SameBytes(ZipArchiveEntry entry, string path)
    {
        // A length mismatch or missing file ends the check before any bytes are read. Otherwise
        // both sides are fully loaded and compared.
        if (!File.Exists(path) || new FileInfo(path).Length != entry.Length) return false;
        using var stream = entry.Open();
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return buffer.ToArray().AsSpan().SequenceEqual(File.ReadAllBytes(path));
    }

    private static string FileHash(string path)
    {
        using var stream = File.OpenRead(path);
        // Keeps 16 hex digits (64 bits) of SHA-256 in lowercase, the same form PackageHashAsync
        // produces, so package and file versions compare directly.
        return Convert.ToHexString(SHA256.HashData(stream)).Substring(0, 16).ToLowerInvariant();
    }

    private static async Task<string?> PackageHashAsync(string packagePath)
    {
        try
        {
            // The whole package file is buffered in memory and hashed. Any failure, such as the
            // file not being in the package, gives null.
            await using var stream = await FileSystem.OpenAppPackageFileAsync(packagePath);
            using var buffer = new MemoryStream();
            await stream.CopyToAsync(buffer);
            return Convert.ToHexString(SHA256.HashData(buffer.ToArray())).Substring(0, 16).ToLowerInvariant();
        }
        catch
        {
            return null;
        }
    }

    private static async Task<int?> BundledSetVersionAsync(string id)
    {
        try
        {
            await using var stream = await FileSystem.OpenAppPackageFileAsync("sets/" + id + "/set.json");
            // Parses set.json leniently, allowing comments and trailing commas.
            var node = await JsonNode.ParseAsync(stream, documentOptions: new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Skip,
                AllowTrailingCommas = true,
            });
            // A bundled set.json without a version counts as version 0; a set missing from the
            // package, or unreadable, gives null.
            return node?["version"]?.GetValue<int>() ?? 0;
        }
        catch
        {
            return null;
        }
    }

    private static string? UserSetDir(string id)
    {
        if (!Directory.Exists(AppStoragePaths.Sets)) return null;
        // Folders without set.json are ignored. A folder matches by its name or by the id inside
        // its set.json, and the first match in enumeration order is returned.
        foreach (var dir in Directory.EnumerateDirectories(AppStoragePaths.Sets))
        {
            var file = Path.Combine(dir, "set.json");
            if (!File.Exists(file)) continue;
            if (Path.GetFileName(dir) == id) return dir;
            // A set.json that fails to parse, or whose id is not a string, is passed over and the
            // search continues.
            try
            {
                var node = JsonNode.Parse(File.ReadAllText(file), documentOptions: new JsonDocumentOptions
                {
                    CommentHandling = JsonCommentHandling.Skip,
                    AllowTrailingCommas = true,
                });
                if (node?["id"]?.GetValue<string>() == id) return dir;
            }
            catch
            {
            }
        }
        return null;
    }
}
