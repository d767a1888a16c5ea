/*
 * Finds, loads and stores prebuilt garment simulation data for one avatar and garment set.
 * KeyAsync hashes each garment's resolved parameters with ParamHashAsync, and Key folds those
 * hashes into a 16-hex-character key together with the version tags, avatar, body key, set name
 * and plan tag. TryLoadAsync compares that key with meta.json, first in the library directory and
 * then in the app package, and passes the matching plan stream and hidden-flag bytes to Finish,
 * which rebuilds the LivePlan. Save writes the same three files that TryLoadAsync and LoadFromDir
 * read, so a saved directory is found only while the computed key stays equal to the stored one.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using NorroRia.Pattern;
using NorroRia.Storage;
using NorroRia.Utilities;
using static NorroRia.Bake.LightGarments;

namespace NorroRia.Bake;

/// <summary>
/// 前もって作っておいた衣服の資産（アバターと組み合わせごと）。
///
/// 読む順：
///   1. 端末の置き場（鍵が合うときだけ読む）
///   2. 同梱（アプリに入っている資産）
///   3. どちらも合わないときは null（端末で作る）
/// 置き場の中の入れ子は {アバター ID}/{組み合わせ}/plan.bin + body_hidden.bin + meta.json。
/// 作り方が変わったら Version を上げる（鍵が外れ、置いた資産は読まれなくなる）。
/// </summary>
public static class GarmentAssets
{
    /// <summary>作り方の版。変えると鍵が変わり、置いた資産は読まれなくなる。</summary>
    public const string Version = "garment-assets-2026-10-23a";

    /// <summary>環境変数が "0" のときは資産を使わない。</summary>
    public static bool Enabled => Environment.GetEnvironmentVariable("EVSALIA_GARMENT_ASSETS") != "0";

    public static bool Building { get; set; }

    /// <summary>組み合わせの名前。服の並び順 + 段。</summary>
    public static string SetName(IEnumerable<string> garments, Level level)
        => string.Join("+", garments) + "-L" + (int)level;

    /// <summary>組み合わせの名前 + 段の印（空でなければ "_" を挟んで付ける）。</summary>
    public static string SetName(IEnumerable<string> garments, Level level, string stepTag)
        => SetName(garments, level) + (stepTag.Length > 0 ? "_" + stepTag : "");

    /// <summary>端末の置き場の根（AppStoragePaths.Library/garment_assets）。</summary>
    public static string LibraryRoot => Path.Combine(AppStoragePaths.Library, "garment_assets");
    /// <summary>
    /// The set name from SetName is used as the folder name without change, so garment ids joined
    /// with '+' and the '-L' level suffix appear in the path.
    /// </summary>
    public static string LibraryDir(string bodyId, string set)
        => Path.Combine(LibraryRoot, bodyId, set);

    /// <summary>同梱の中の道（garments/prebuilt/{アバター ID}/{組み合わせ}/{ファイル}）。</summary>
    public static string PackagePath(string bodyId, string set, string file)
        => $"garments/prebuilt/{bodyId}/{set}/{file}";

    /// <summary>服の調整（アバターに合わせて解いた値とモジュール）の依存ハッシュ。</summary>
    public static async Task<string> ParamHashAsync(string bodyId, string garmentId,
        IReadOnlyDictionary<string, JsonElement> overrides)
    {
        // The recipe's parameter definitions are resolved for this avatar, using both the caller's
        // overrides and the recipe's own overrides.
        var (recipe, defs) = await GarmentRecipeCatalog.LoadByRecipeIdAsync(garmentId);
        var resolved = await GarmentRecipeCatalog.ResolveForBodyAsync(defs, bodyId, overrides, recipe.Overrides!);
        // Keys are sorted ordinally, so the same values always give the same text whatever the
        // dictionary order. Each line is key=raw JSON, so a value written as 1 and one written as
        // 1.0 hash differently. The module list is appended in recipe order.
        var canon = string.Join("\n", resolved.Values.OrderBy(kv => kv.Key, StringComparer.Ordinal)
                                     .Select(kv => kv.Key + "=" + kv.Value.GetRawText()))
                  + "\n|modules=" + string.Join(",", recipe.Modules);
        // Only the first 12 hex characters (48 bits) of the SHA-256 digest are kept, and they are
        // lowercased.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canon)))[..12].ToLowerInvariant();
    }

    /// <summary>資産の鍵（作り方の版・アバター・躯の姿・服の並びと段・服の調整）。</summary>
    public static string Key(string bodyId, string bodyKey, IReadOnlyList<string> garments, Level level,
                             IReadOnlyList<string> paramHashes)
    {
        // Every input that changes the baked output goes into the key: the two fixed tags,
        // Version, avatar, body key, set name, GarmentBaker.PlanTag, and each garment paired with
        // its parameter hash. Zip stops at the shorter list, so extra hashes are ignored.
        string[] p = { "bake-2026-10-07j", "light-2026-10-23a", Version, bodyId, bodyKey,
                       SetName(garments, level), GarmentBaker.PlanTag(garments),
                       string.Join(",", garments.Zip(paramHashes, (g, h) => g + ":" + h)) };
        // The parts are joined with '|' and hashed, and 16 hex characters (64 bits) are kept.
        // stepTag is not part of the key; it only affects the folder name.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("|", p))))[..16].ToLowerInvariant();
    }

    /// <summary>
    /// The hashes are returned with the key so they can be recorded next to it, for example in
    /// Meta.ParamHashes.
    /// </summary>
    public static async Task<(string Key, string[] Hashes)> KeyAsync(string bodyId, string bodyKey,
        IReadOnlyList<string> garments, Level level, Func<string, IReadOnlyDictionary<string, JsonElement>> overridesOf)
    {
        var hashes = new string[garments.Count];
        // Hashes are computed one after another in garment order, so hashes[i] matches garments[i]
        // for the Zip inside Key.
        for (int i = 0; i < garments.Count; i++) hashes[i] = await ParamHashAsync(bodyId, garments[i], overridesOf(garments[i]));
        return (Key(bodyId, bodyKey, garments, level, hashes), hashes);
    }

    /// <summary>
    /// 資産を読む。順：端末の置き場（鍵が合うとき）→ 同梱（鍵が合うとき）→ null（端末で作る）。
    /// 鍵が違うときはその旨を log に書く。
    /// </summary>
    public static async Task<Loaded?> TryLoadAsync(string bodyId, IReadOnlyList<string> garments, Level level,
                                                    string key, Action<string>? log, string stepTag = "")
    {
        // The set name, including stepTag, selects the folder in both the library and the package.
        string set = SetName(garments, level, stepTag);
        var sw = Stopwatch.StartNew();
        string dir = LibraryDir(bodyId, set);
        // The library copy is used only when its meta.json exists and its key matches. On a
        // mismatch the event is logged and the package is tried next, so a stale local copy never
        // hides a current bundled one.
        try
        {
        if (File.Exists(Path.Combine(dir, "meta.json")))
        {
            var meta = JsonSerializer.Deserialize<Meta>(await File.ReadAllTextAsync(Path.Combine(dir, "meta.json")));
            if (meta != null && meta.Key == key)
            {
                // The plan.bin stream stays open until this method returns, which is after Finish
                // has read it.
                using var ps = File.OpenRead(Path.Combine(dir, "plan.bin"));
                byte[] bodyBytes = File.ReadAllBytes(Path.Combine(dir, "body_hidden.bin"));
                return Finish(ps, bodyBytes, meta, "端末の置き場", sw, log);
            }
            log?.Invoke($"[Assets] {bodyId}/{set}：端末の置き場の資産は鍵が違う（{meta?.Key} ≠ {key}）。古いので読まない");
        }
        }
        catch (Exception e) { log?.Invoke($"[Assets] {bodyId}/{set}：端末の置き場の資産を読めない（{e.GetType().Name}: {e.Message}）"); }
        // meta.json is read from the package first, so plan.bin and body_hidden.bin are opened
        // only when the key matches.
        try
        {
            Meta? meta;
            using (var ms = await Microsoft.Maui.Storage.FileSystem.OpenAppPackageFileAsync(PackagePath(bodyId, set, "meta.json")))
                meta = await JsonSerializer.DeserializeAsync<Meta>(ms);
            // A null or mismatched bundled meta ends the search with null, which means the data is
            // built on the device.
            if (meta == null || meta.Key != key)
            {
                log?.Invoke($"[Assets] {bodyId}/{set}：同梱の資産は鍵が違う（{meta?.Key} ≠ {key}）。古いので読まない");
                return null;
            }

            using var planStream = await Microsoft.Maui.Storage.FileSystem.OpenAppPackageFileAsync(PackagePath(bodyId, set, "plan.bin"));
            byte[] hidden;
            using (var hiddenStream = await Microsoft.Maui.Storage.FileSystem.OpenAppPackageFileAsync(PackagePath(bodyId, set, "body_hidden.bin")))
            {
                // The hidden flags are copied into memory because Finish takes a byte array, while
                // plan.bin is passed on as a stream.
                using var mem = new MemoryStream(); await hiddenStream.CopyToAsync(mem);
                hidden = mem.ToArray();
            }
            return Finish(planStream, hidden, meta, "同梱", sw, log);
        }
        catch (FileNotFoundException) { return null; }          // 同梱していない
        catch (DirectoryNotFoundException) { return null; }     // 同梱の部屋がない
        catch (Exception e) { log?.Invoke($"[Assets] {bodyId}/{set}：同梱の資産を読めない（{e.GetType().Name}: {e.Message}）"); return null; }
    }

    /// <summary>
    /// Any failure while reading or restoring the plan is logged and returned as null, so a corrupt
    /// file falls back to building on the device, just like a missing one.
    /// </summary>
    private static Loaded? Finish(Stream plan, byte[] hidden, Meta meta, string source,
                                   Stopwatch sw, Action<string>? log)
    {
        try
        {
            LivePlan p;
            using (OpSpans.Measure("前もって作った衣服を読む（plan.bin）"))
                p = ObjectGraphFile.Read<LivePlan>(plan, out _);
            // AfterLoad is called on every loaded plan before it leaves this method.
            p.AfterLoad();
            // Each byte becomes one flag: 0 gives false and any other value gives true. For
            // example, bytes 0, 1, 2 give false, true, true.
            var hid = new bool[hidden.Length]; for (int i = 0; i < hid.Length; i++) hid[i] = hidden[i] != 0;
            // ReadMs counts from the moment the caller's stopwatch started, including the
            // meta.json read. PlanBytes comes from meta, not from the stream length.
            return new Loaded(p, hid, meta, source, sw.Elapsed.TotalMilliseconds, meta.PlanBytes);
        }
        catch (Exception e)
        {
            log?.Invoke($"[Assets] {meta.Body}/{meta.Set}：資産を読めない（{e.GetType().Name}: {e.Message}）。端末で作る");
            return null;
        }
    }

    /// <summary>
    /// 鍵の合う資産があるか。端末の置き場に meta.json があればその鍵を、なければ同梱の鍵を見る。
    /// 読めないときは false。
    /// </summary>
    public static async Task<bool> ExistsAsync(string bodyId, IReadOnlyList<string> garments, Level level,
                                                string key, string stepTag)
    {
        string set = SetName(garments, level, stepTag);
        string dir = LibraryDir(bodyId, set);
        // A library meta.json decides the result on its own: if it exists, the package is not
        // checked even when the local key differs. Any read or parse error gives false.
        try
        {
            if (File.Exists(Path.Combine(dir, "meta.json")))
                return JsonSerializer.Deserialize<Meta>(await File.ReadAllTextAsync(Path.Combine(dir, "meta.json")))?.Key == key;
            using var ms = await Microsoft.Maui.Storage.FileSystem.OpenAppPackageFileAsync(PackagePath(bodyId, set, "meta.json"));
            return (await JsonSerializer.DeserializeAsync<Meta>(ms))?.Key == key;
        }
        catch (Exception) { return false; }
    }

    /// <summary>資産を dir に書く（plan.bin・body_hidden.bin・meta.json）。meta の Schema と PlanBytes は書いた中身で埋める。</summary>
    public static ObjectGraphFile.Written Save(string dir, LivePlan plan, bool[] hidden, Meta meta)
    {
        Directory.CreateDirectory(dir);
        // The plan is serialized once into memory, and its bytes and Schema are reused below.
        var written = ObjectGraphFile.Write(plan, 16 * 1024);
        File.WriteAllBytes(Path.Combine(dir, "plan.bin"), written.Bytes);
        // Hidden flags are stored as one byte each, 1 or 0, which is the form Finish reads back.
        File.WriteAllBytes(Path.Combine(dir, "body_hidden.bin"), hidden.Select(x => (byte)(x ? 1 : 0)).ToArray());
        // meta.json is written after both data files, and its Schema and PlanBytes are replaced
        // with the values from this write, whatever the caller passed in.
        File.WriteAllText(Path.Combine(dir, "meta.json"),
            JsonSerializer.Serialize(meta with { Schema = written.Schema, PlanBytes = written.Bytes.Length }, JsonOpts));
        return written;
    }

    /// <summary>dir にある資産を鍵を見ずに読む。</summary>
    public static Loaded? LoadFromDir(string dir, Action<string>? log)
    {
        // Unlike TryLoadAsync, no key is compared, and a missing or null meta.json throws instead
        // of returning null. The directory path becomes the Source.
        var meta = JsonSerializer.Deserialize<Meta>(File.ReadAllText(Path.Combine(dir, "meta.json")))
                   ?? throw new InvalidDataException("meta.json");
        using var ps = File.OpenRead(Path.Combine(dir, "plan.bin"));
        return Finish(ps, File.ReadAllBytes(Path.Combine(dir, "body_hidden.bin")), meta, dir, Stopwatch.StartNew(), log);
    }

    /// <summary>
    /// Used only by Save, so meta.json is written as indented JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true };

    /// <summary>資産の見出し（meta.json）。</summary>
    public sealed record Meta(string Key, string Body, string[] Garments, string Set, int Level,
                              string BakeVersion, string LightVersion, string AssetsVersion, string Schema,
                              string BodyKey, string[] ParamHashes, string Scene, DateTime Created,
                              string BuiltOn, double BuildSeconds, double MsPerFrame, int[] Verts, long PlanBytes,
                              string Checks, string Verdict, string Note,
                              string? Steps = null, string? Metrics = null);

    /// <summary>読んだ資産（読んだ場所と読むのにかかった時間つき）。</summary>
    public sealed record Loaded(LivePlan Plan, bool[] Hidden, Meta Meta, string Source, double ReadMs, long PlanBytes);
}
