/*
 * Keeps prepared body seed and model files in one folder per key under the cache directory, so a
 * later build with the same inputs can copy them back instead of rebuilding. KeyAsync hashes the
 * input files, the packaged data files, the depth scale, the relevant ATOI_ environment variables
 * and BuildId into a short key. TryRestore looks that key up, and Save writes a new entry after a
 * build finishes. Entries are staged in a .tmp folder and checked byte for byte before they are
 * moved into place, and the write time of each entry's meta.json records its last use. The first
 * lookup in a process deletes entries from other builds and leftover .tmp folders, and each save
 * trims the cache to MaxEntries.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NorroRia.Storage;

namespace NorroRia.Rbfx;

/// <summary>
/// 素体の下準備〈seed＋モデル完成形〉の、繰り返し使える控え。
///
/// 同じ素体・顔・色・メイクの組み合わせなら、控えから seed と mdl を取り出して 作り直しを省く。
///
/// 置き場は FileSystem.CacheDirectory 下の body_seed_cache/。
/// OS の清掃で消えてよく、消えたら 作り直す。件数は 上限を超えたら 触った時刻の古い順に始末する。
///
/// 控えのかぎ＝素体の ファイル群 ＋ 顔の ファイル群 ＋ 色の ファイル群 ＋
/// メイクの ファイル群 ＋ アプリ包装の Data ＋ ATOI_* の環境 ＋ 版＋native 目印。
/// ATOI_BODY_CACHE=0 で 使わない（測る用・直し方の切り分け用）。
/// </summary>
public static class BodySeedCache
{
    /// <summary>
    /// Version is the first part of BuildId, so changing it makes every existing entry miss and be
    /// purged.
    /// </summary>
    public const string Version = "bodyseed-2026-11-02a";
    public const int MaxEntries = 16;

    // ファイルのかぎは プロセス内で控える〈サイズと更新時刻が変わったら 計算し直す〉。
    private static readonly Dictionary<string, (long size, long ticksA, string sha)> s_fileHash = new();
    /// <summary>
    /// Package hashes are cached by name with no size or time check, and they are never recomputed
    /// within the process, failed reads included.
    /// </summary>
    private static readonly Dictionary<string, string> s_packageHash = new();
    /// <summary>
    /// HashLock guards the two memo dictionaries only around lookups and stores; hashing runs
    /// outside it, so two threads may hash the same file at once, and the later store wins.
    /// </summary>
    private static readonly object HashLock = new();
    // ここに挙げた ATOI_* は 仕上がりに関係しないので かぎに混ぜない。
    private static readonly HashSet<string> IgnoredEnv = new(StringComparer.Ordinal)
    {
        "ATOI_AUTORUN", "ATOI_OPEN_SPANS", "ATOI_BODY_CACHE", "ATOI_TIER",
    };

    /// <summary>
    /// Only the exact value "0" turns the cache off; an unset variable or any other value leaves it
    /// on.
    /// </summary>
    public static bool Enabled => Environment.GetEnvironmentVariable("ATOI_BODY_CACHE") != "0";

    public static string Root => Path.Combine(Microsoft.Maui.Storage.FileSystem.CacheDirectory, "body_seed_cache");

    // 版＋アセンブリの版＋ネイティブ lib の目印。どれかが変わったら 古い控えは当たらない。
    private static string s_buildId;
    /// <summary>
    /// Computed once per process and then reused; ModuleVersionId differs between builds of the
    /// assembly, so entries written by a different build never match.
    /// </summary>
    public static string BuildId => s_buildId ??= $"{Version}|{typeof(BodySeedCache).Assembly.ManifestModule.ModuleVersionId:N}|{NativeId()}";

    private static string NativeId()
    {
        // Looks in the app base folder and its sibling Resources folder, and skips whichever of
        // them does not exist.
        var dirs = new List<string> { AppContext.BaseDirectory, Path.Combine(AppContext.BaseDirectory, "..", "Resources") };
        var ids = new List<string>();
        foreach (var d in dirs.Where(Directory.Exists))
        {
            // Ordinal sorting keeps the resulting string stable from run to run, whatever order
            // the files are enumerated in.
            foreach (var p in Directory.EnumerateFiles(d).Order(StringComparer.Ordinal))
            {
                var name = Path.GetFileName(p);
                if (!name.Contains("rbfx_maui_bridge", StringComparison.OrdinalIgnoreCase)
                    && !name.Contains("Urho3D", StringComparison.OrdinalIgnoreCase)) continue;
                var fi = new FileInfo(p);
                ids.Add($"{name}:{fi.Length}:{fi.LastWriteTimeUtc.Ticks}");
            }
        }
        // With no matching native file the marker is the fixed text "native-none", so entries
        // still match across runs.
        return ids.Count == 0 ? "native-none" : string.Join(",", ids);
    }

    /// <summary>
    /// Returns the SHA-256 of the file contents as uppercase hex, or "-" when the file is missing,
    /// so an absent input still fills a fixed slot in the key.
    /// </summary>
    public static string FileHash(string path)
    {
        var fi = new FileInfo(path);
        if (!fi.Exists) return "-";
        // A memo hit needs both the same length and the same write ticks; a change in either
        // forces a rehash.
        lock (HashLock)
            if (s_fileHash.TryGetValue(path, out var v) && v.size == fi.Length && v.ticksA == fi.LastWriteTimeUtc.Ticks)
                return v.sha;
        using var fs = File.OpenRead(path);
        var sha = Convert.ToHexString(SHA256.HashData(fs));
        lock (HashLock) s_fileHash[path] = (fi.Length, fi.LastWriteTimeUtc.Ticks, sha);
        return sha;
    }

    /// <summary>アプリ包装に入る Data の中身のかぎ。
    /// Maui.FileSystem.OpenAppPackageFileAsync で読む〈プロセス内メモ・読めなければ "-"〉。</summary>
    private static async Task<string> PackageHashAsync(string name)
    {
        lock (HashLock)
            if (s_packageHash.TryGetValue(name, out var v)) return v;
        string sha;
        try
        {
            await using var src = await Microsoft.Maui.Storage.FileSystem.OpenAppPackageFileAsync(name);
            using var ms = new MemoryStream();
            await src.CopyToAsync(ms);
            sha = Convert.ToHexString(SHA256.HashData(ms.ToArray()));
        }
        catch (Exception) { sha = "-"; }
        // A failed read is cached as "-" as well, so the key keeps that value for the rest of the
        // process.
        lock (HashLock) s_packageHash[name] = sha;
        return sha;
    }

    /// <summary>
    /// かぎ＝版＋素体／顔／色／メイクの ファイル群＋アプリ包装の Data＋深さ＋環境。
    /// 無いファイルは "-" としてかぎに入る。
    /// </summary>
    public static async Task<string> KeyAsync(
        BodyMeshLoader.BodyPattern pattern, FaceDataStore.FaceData face, MakeupSettingStore.SettingEntry makeup,
        string colorTexturePath, float depthScale)
    {
        // アプリ包装に入る Data は 中身を引いて 中身でかぎを作る。
        var packages = new List<string>();
        // These four packaged files are hashed first, on the caller's context, before the
        // remaining work moves to the thread pool.
        foreach (var name in new[] { "face_depth_table.json", "mouth_interior.json", "face_regions.json", "standard_expressions.json" })
            packages.Add($"{name}={await PackageHashAsync(name)}");

        // The synchronous file hashing runs inside Task.Run so that the caller is not blocked by
        // it.
        return await Task.Run(() =>
        {
            var sb = new StringBuilder();
            // BuildId leads the key text, so any build change alters every key.
            sb.Append(BuildId).Append('\n');
            sb.Append("body=").Append(pattern.BodyId).Append(':').Append(FileHash(pattern.JsonPath)).Append('\n');
            sb.Append("rig=").Append(FileHash(BodyAssetInstaller.RigDefinitionPath)).Append('\n');
            sb.Append("face=").Append(face.FaceId).Append('\n');

            var src = Path.Combine(face.DirectoryPath, "source");
            foreach (var p in new[]
            {
                Path.Combine(face.DirectoryPath, "face.json"),
                Path.Combine(src, "front_frontalized.json"),
                Path.Combine(src, "tripo_depth.json"),
            }) sb.Append(Path.GetFileName(p)).Append('=').Append(FileHash(p)).Append('\n');

            // 表情のファイル群も かぎに入れる。
            var exprDir = Path.Combine(face.DirectoryPath, "expressions");
            // Expression files are taken in ordinal order, so the same set always yields the same
            // text; adding, removing or editing one changes the key.
            if (Directory.Exists(exprDir))
                foreach (var p in Directory.EnumerateFiles(exprDir, "*.json").Order(StringComparer.Ordinal))
                    sb.Append("expr/").Append(Path.GetFileName(p)).Append('=').Append(FileHash(p)).Append('\n');

            sb.Append("color=").Append(FileHash(colorTexturePath)).Append('\n');
            // A null makeup writes the fixed line "makeup=-", which stays distinct from a makeup
            // whose setting file is missing, because that case writes "makeup=id:-".
            if (makeup == null) sb.Append("makeup=-\n");
            else
            {
                sb.Append("makeup=").Append(makeup.SettingId).Append(':').Append(FileHash(makeup.SettingPath)).Append('\n');
                // Mask files are collected from all subfolders and recorded by relative path, so
                // moving or renaming a mask changes the key even when its bytes do not.
                if (Directory.Exists(makeup.MasksDirectory))
                    foreach (var p in Directory.EnumerateFiles(makeup.MasksDirectory, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
                        sb.Append("mask/").Append(Path.GetRelativePath(makeup.MasksDirectory, p)).Append('=').Append(FileHash(p)).Append('\n');
            }
            foreach (var p in packages) sb.Append(p).Append('\n');
            // Round-trip formatting with the invariant culture gives the same text for the same
            // float in any locale; for example, 1.5 always becomes "1.5" and never "1,5".
            sb.Append("depth=").Append(depthScale.ToString("R", System.Globalization.CultureInfo.InvariantCulture)).Append('\n');
            var envs = Environment.GetEnvironmentVariables();
            // Only ATOI_ variables outside IgnoredEnv are mixed in, and they are sorted ordinally
            // so their order in the environment does not matter.
            foreach (var key in envs.Keys.OfType<string>().Where(k => k.StartsWith("ATOI_", StringComparison.Ordinal) && !IgnoredEnv.Contains(k)).Order(StringComparer.Ordinal))
                sb.Append("env ").Append(key).Append('=').Append(envs[key]).Append('\n');

            // The key is the first 20 hex characters of the SHA-256, lowercased, which also makes
            // it usable directly as a folder name under Root.
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(sb.ToString()))).Substring(0, 20).ToLowerInvariant();
        });
    }

    private static readonly object PurgeLock = new();
    /// <summary>
    /// s_purged makes PurgeStale run at most once per process.
    /// </summary>
    private static bool s_purged;

    // 版が違う控え・読めない控え・作りかけ〈.tmp〉を 最初の照会で消す。
    private static void PurgeStale(Action<string> log)
    {
        // The flag is set before any deletion, so a purge that throws part way through is not
        // retried in the same process.
        lock (PurgeLock) { if (s_purged) return; s_purged = true; }
        if (!Directory.Exists(Root)) return;
        int n = 0, kept = 0; long bytes = 0;
        foreach (var dir in Directory.EnumerateDirectories(Root).ToList())
        {
            var m = ReadMeta(dir);
            // An entry survives only if its meta is readable and its BuildId matches; a folder
            // ending in .tmp is always removed, even when its meta matches.
            if (m != null && m.BuildId == BuildId && !dir.EndsWith(".tmp", StringComparison.Ordinal)) { kept++; continue; }
            bytes += DeleteDir(dir); n++;
        }
        log?.Invoke($"[BodyCache] 版が今と違う控え {n} 件を消した（{bytes / 1024}KB）・残り {kept} 件");
    }

    /// <summary>
    /// Orders finished entries by the write time of meta.json, newest first, and deletes everything
    /// after the first MaxEntries; with 18 entries, the two least recently touched go. Folders
    /// ending in .tmp are not touched here.
    /// </summary>
    private static void TrimToLimit(Action<string> log)
    {
        // 作った時刻でなく 触った時刻〈meta の更新時刻〉の新しい順に残す。
        foreach (var (dir, _) in Directory.EnumerateDirectories(Root)
                     .Where(d => !d.EndsWith(".tmp", StringComparison.Ordinal))
                     .Select(d => (d, t: File.GetLastWriteTimeUtc(Path.Combine(d, MetaName))))
                     .OrderByDescending(x => x.t).Skip(MaxEntries).ToList())
        { var bytes = DeleteDir(dir); log?.Invoke($"[BodyCache] 上限 {MaxEntries} 件を超えたので古い控えを消した：{Path.GetFileName(dir)}（{bytes / 1024}KB）"); }
    }

    private static long DeleteDir(string dir)
    {
        long bytes = 0;
        // Sums only the files directly inside the folder. Any exception is swallowed, which leaves
        // the folder in place and returns whatever was counted, or 0 if the counting itself
        // failed.
        try { bytes = Directory.EnumerateFiles(dir).Sum(f => new FileInfo(f).Length); Directory.Delete(dir, true); }
        catch (Exception) { /* 消せなくても 続ける */ }
        return bytes;
    }

    private static Meta ReadMeta(string dir)
    {
        // A missing, unreadable or malformed meta.json yields null, which PurgeStale treats as
        // stale and TryRestore treats as a miss.
        try { return JsonSerializer.Deserialize<Meta>(File.ReadAllText(Path.Combine(dir, MetaName))); }
        catch (Exception) { return null; }
    }

    // ── 照会と取り出し ──────────────────────────────────────

    private const string SeedName = "seed.rbfxseed.json";
    private const string MdlName = "body.rbfxseed.mdl";
    private const string MorphsName = "body.body_morphs.json";   // 肘の補正の脇ファイル〈ElbowCorrective.SidecarPath〉
    private const string ElbowName = "elbow.json";               // 肘の補正の形〈ElbowCorrective.ToCacheJson〉
    private const string MetaName = "meta.json";

    /// <summary>控えが あれば 作らずにエンジンへ渡す mdl を返す。外れなら null（普通に作る・落とさない）。</summary>
    public static string TryRestore(string key, string seedOut, string importsDir, Action<string> log)
    {
        PurgeStale(log);
        var dir = Path.Combine(Root, key);
        var meta = ReadMeta(dir);
        // A hit needs meta with the same key and BuildId plus both the seed and the model file;
        // anything less returns null so the caller builds normally.
        if (meta == null || meta.Key != key || meta.BuildId != BuildId
            || !File.Exists(Path.Combine(dir, SeedName)) || !File.Exists(Path.Combine(dir, MdlName))) return null;
        try
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            File.Copy(Path.Combine(dir, SeedName), seedOut, overwrite: true);
            Directory.CreateDirectory(importsDir);
            // The seed is also copied into importsDir under seedOut's file name. For example,
            // seedOut ".../a.rbfxseed.json" with importsDir "/i" gives "/i/a.rbfxseed.json", and
            // the model then lands at "/i/a.rbfxseed.mdl".
            var mdlOut = Path.Combine(importsDir, Path.GetFileName(seedOut));
            File.Copy(Path.Combine(dir, SeedName), mdlOut, overwrite: true);

            BodyMeshLoader.EnsureRigDefinitionBeside(seedOut, importsDir);
            // 肘の脇ファイルは 控えにあれば置き、無ければ 古いものを消す
            var sideR = ElbowCorrective.SidecarPath(mdlOut);
            var shapes = Path.Combine(dir, ElbowName);
            if (File.Exists(Path.Combine(dir, MorphsName))) File.Copy(Path.Combine(dir, MorphsName), sideR, overwrite: true);
            else if (File.Exists(sideR)) File.Delete(sideR);
            var mdlOutPath = Path.ChangeExtension(mdlOut, ".mdl");
            File.Copy(Path.Combine(dir, MdlName), mdlOutPath, overwrite: true);
            var elbowNote = "";
            // Stored elbow shapes are used only when ElbowCorrective is enabled and the stored
            // JSON parses; otherwise the restore still succeeds without them.
            if (ElbowCorrective.Enabled && File.Exists(shapes))
            {
                var applied = ElbowCorrective.FromCacheJson(File.ReadAllText(shapes));
                if (applied != null) { ElbowCorrective.Prime(seedOut, applied); elbowNote = "・肘の補正の形も"; }
            }
            File.SetLastWriteTimeUtc(Path.Combine(dir, MetaName), DateTime.UtcNow); // 触った時刻を残す〈上限で消す順に使う〉
            log?.Invoke($"[BodyCache] 控えから読んだ {key}（{meta.BodyId}・顔 {meta.FaceId}・メイク {meta.MakeupId}、{meta.CreatedUtc.ToLocalTime():MM-dd HH:mm} に作った、{meta.Bytes / 1024}KB{elbowNote}・{sw.Elapsed.TotalMilliseconds:0}ms）");
            return mdlOutPath;
        }
        catch (Exception e) { log?.Invoke($"[BodyCache] 控えを読めない（{e.GetType().Name}: {e.Message}）。作り直す"); return null; }
    }

    // ── 登録 ────────────────────────────────────────────────

    /// <summary>支度を終えたところに呼ぶ。
    /// 書いたら 読み返して 違えば捨てる。</summary>
    public static void Save(string key, string seedPath, string mdlPath,
                            string bodyId, string faceId, string makeupId, Action<string> log)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var dir = Path.Combine(Root, key);
        // Everything is first written to key.tmp, so a crash leaves only a .tmp folder, which the
        // next purge removes, and never a half-filled entry under the real key.
        var tmp = dir + ".tmp";
        try
        {
            Directory.CreateDirectory(Root);
            // A .tmp folder left by an earlier failed save is cleared first, because File.Copy
            // below does not overwrite existing files.
            if (Directory.Exists(tmp)) Directory.Delete(tmp, true);
            Directory.CreateDirectory(tmp);

            // 肘の脇ファイルは あるときだけ 書き出す
            var sideR = ElbowCorrective.SidecarPath(Path.ChangeExtension(mdlPath, ".json"));
            // The seed and the model are always copied; the morphs sidecar is added only when it
            // exists.
            var files = new List<(string src, string name)> { (seedPath, SeedName), (mdlPath, MdlName) };
            if (File.Exists(sideR)) files.Add((sideR, MorphsName));

            long bytes = 0;
            foreach (var (src, name) in files)
            {
                var dst = Path.Combine(tmp, name);
                File.Copy(src, dst);
                // Both files are read fully and compared byte for byte; on any mismatch the
                // staging folder is removed and nothing is cached.
                if (!File.ReadAllBytes(src).AsSpan().SequenceEqual(File.ReadAllBytes(dst)))
                { Directory.Delete(tmp, true); log?.Invoke("[BodyCache] 控えの読み返しが違う（" + name + "）。書かない"); return; }
                bytes += new FileInfo(dst).Length;
            }

            // 肘の補正の形は 読み戻しが一致したものだけ 持ち込む
            if (ElbowCorrective.Enabled && ElbowCorrective.ForSeed(seedPath, out _) is { } ec)
            {
                var js = ec.ToCacheJson();
                // The elbow JSON is kept only if parsing it and serialising it again gives the
                // identical string; otherwise the entry is saved without shapes.
                if (ElbowCorrective.FromCacheJson(js)?.ToCacheJson() == js) { File.WriteAllText(Path.Combine(tmp, ElbowName), js); bytes += Encoding.UTF8.GetByteCount(js); }
                else log?.Invoke("[BodyCache] 肘の補正の形の読み戻しが違う。形は残さない（当たったときは作り直す）");
            }

            var meta = new Meta(key, BuildId, bodyId, faceId, makeupId, DateTime.UtcNow, bytes);
            // meta.json is written last into the staging folder, and its write time then serves as
            // the entry's last-use time.
            File.WriteAllText(Path.Combine(tmp, MetaName), JsonSerializer.Serialize(meta));
            // An existing entry under the same key is deleted first, because Directory.Move fails
            // when the target already exists.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Directory.Move(tmp, dir);

            // Trimming runs after the move, so the new entry counts toward MaxEntries and, being
            // the newest, is kept.
            TrimToLimit(log);
            log?.Invoke($"[BodyCache] 控えに書いた {key}（{bodyId}・顔 {faceId}・メイク {makeupId}、{bytes / 1024}KB・読み返し 一致・{sw.Elapsed.TotalMilliseconds:0}ms）");
        }
        catch (Exception e)
        {
            log?.Invoke($"[BodyCache] 控えを書けない（{e.GetType().Name}: {e.Message}）");
            // Cleanup of the staging folder is best effort; if it fails, the failure is ignored
            // and the leftover .tmp folder falls to the next purge.
            try { if (Directory.Exists(tmp)) Directory.Delete(tmp, true); } catch (Exception) { }
        }
    }

    /// <summary>
    /// Stored as meta.json in each entry. Key and BuildId are checked on restore, Bytes totals the
    /// copied files and the elbow JSON, and the ids and CreatedUtc only feed log text.
    /// </summary>
    public sealed record Meta(string Key, string BuildId, string BodyId, string FaceId, string MakeupId,
                              DateTime CreatedUtc, long Bytes);
}
