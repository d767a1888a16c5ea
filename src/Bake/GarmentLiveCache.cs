/*
 * Keeps fitted garment results on the device in one folder per body, set and key under the app's
 * library storage, so a later run can open them instead of fitting again. Save writes into a
 * sibling ".tmp" folder, reads it back and compares it with what was written, and only then swaps
 * it into place. TryLoad returns null for any missing, unreadable or mismatched entry, so the
 * caller rebuilds. PurgeStale runs at most once per process and deletes entries whose meta.json
 * versions differ from the current ones. All three report through an optional log callback and
 * catch their own exceptions.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

using NorroRia.Storage;
using NorroRia.Utilities;

namespace NorroRia.Bake;

/// <summary>
/// 服の「場面ごとの控え」。
///
/// <para>
/// 指定された場面に向けて仕上げた結果を端末の中の箱に置いておき、次からは
/// それを開くだけにする。箱は体・組・鍵ごとに分ける。
/// </para>
///
/// <para>
/// 焼き方の版が今と違う箱は、起動して最初に掃くときに消す。
/// </para>
/// </summary>
public static class GarmentLiveCache
{
    /// <summary>端末で作った控えの出どころ。</summary>
    public const string Verdict = "端末で作った控え（検査なし）";

    /// <summary>
    /// 既定で使う。出荷品の読み込みが止められているとき、出荷品を作っている
    /// 間、<c>EVSALIA_GARMENT_LIVE_CACHE=0</c> のときは使わない。
    /// </summary>
    public static bool Enabled =>
        GarmentAssets.Enabled && !GarmentAssets.Building &&
        Environment.GetEnvironmentVariable("EVSALIA_GARMENT_LIVE_CACHE") != "0";

    /// <summary><c>EVSALIA_GARMENT_ASSETS=skip</c> のとき真。</summary>
    public static bool SkipAssets =>
        Environment.GetEnvironmentVariable("EVSALIA_GARMENT_ASSETS") == "skip";

    public static string Root => Path.Combine(AppStoragePaths.Library, "garment_live_cache");

    /// <summary>
    /// 出荷品の鍵と焼き方の鍵から作る 16 桁の鍵。
    /// </summary>
    public static string Key(string assetKey, string bakeKey) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(assetKey + "|" + bakeKey)))
            .Substring(0, 16).ToLowerInvariant();

    /// <summary>体・組・鍵ごとの箱。</summary>
    public static string Dir(string bodyId, string set, string key) =>
        Path.Combine(Root, bodyId, set, key);

    /// <summary>
    /// Shared by every caller of PurgeStale; together with _purged it makes the scan run at most
    /// once per process.
    /// </summary>
    static readonly object PurgeLock = new();
    static bool _purged;

    /// <summary>
    /// 版の合わない箱を掃く。1 回の起動で最初の一度だけ走る。
    /// </summary>
    public static void PurgeStale(Action<string>? log)
    {
        // The flag is set before scanning, so concurrent callers return at once even while the
        // first scan is still running, and a scan that fails part way is not retried in the same
        // process.
        lock (PurgeLock) { if (_purged) return; _purged = true; }

        if (!Directory.Exists(Root)) return;
        var keep = 0; var dropped = 0; var freed = 0L;
        // Walks exactly three levels (body, set, key) to reach entry folders; ToList takes the
        // whole listing before any folder is deleted inside the loop.
        foreach (var dir in Directory.EnumerateDirectories(Root)
                     .SelectMany(Directory.EnumerateDirectories)
                     .SelectMany(Directory.EnumerateDirectories).ToList())
        {
            // A missing or unparsable meta.json leaves meta null, so that entry is treated as
            // stale and deleted.
            GarmentAssets.Meta? meta = null;
            try { meta = JsonSerializer.Deserialize<GarmentAssets.Meta>(File.ReadAllText(Path.Combine(dir, "meta.json"))); }
            catch (Exception) { }
            // All three version strings must equal the current values; if any one differs the
            // entry is deleted.
            if (meta != null && meta.BakeVersion == "bake-2026-10-07j" && meta.LightVersion == "light-2026-10-23a"
                && meta.AssetsVersion == "garment-assets-2026-10-23a") { keep++; continue; }
            try
            {
                // Sizes are taken before deleting and only from files directly inside the entry
                // folder, not from its subfolders.
                freed += Directory.EnumerateFiles(dir).Sum(f => new FileInfo(f).Length);
                Directory.Delete(dir, recursive: true);
                dropped++;
            }
            catch (Exception ex)
            {
                // A folder that cannot be deleted is logged and the scan continues with the next
                // one.
                log?.Invoke($"[Assets] 場面ごとの控えを消せない（{dir}：{ex.GetType().Name}）");
            }
        }
        // Integer division, so 1500 freed bytes are reported as 1KB.
        log?.Invoke($"[Assets] 場面ごとの控え：版が今と違う {dropped} 件を消した（{freed / 1024}KB）・残り {keep} 件");
    }

    /// <summary>控えを読む。無い・読めない・鍵が違うときはまとめて null（作り直す）。</summary>
    public static GarmentAssets.Loaded? TryLoad(string bodyId, string set, string key, Action<string>? log)
    {
        var dir = Dir(bodyId, set, key);
        // A cheap existence check so an entry that was never written returns null without trying
        // to load it.
        if (!File.Exists(Path.Combine(dir, "meta.json"))) return null;
        try
        {
            var loaded = GarmentAssets.LoadFromDir(dir, log);
            // Also rejects a folder whose stored key differs from the requested one, which can
            // happen because the folder name is only a 16-digit hash prefix.
            if (loaded == null || loaded.Meta.Key != key) return null;
            return loaded;
        }
        catch (Exception ex)
        {
            log?.Invoke($"[Assets] {bodyId}/{set}：場面ごとの控えを読めない（{ex.GetType().Name}: {ex.Message}）。作り直す");
            return null;
        }
    }

    /// <summary>
    /// 控えに書く。一時の箱に書いてからそのまま読み返して比べ、違えば書いた
    /// ものを消して書かない。同じなら一時の箱を本来の箱と入れ替える。
    /// </summary>
    public static bool Save(string bodyId, string set, string key,
        LightGarments.LivePlan plan, bool[] hidden, GarmentAssets.Meta meta, Action<string>? log)
    {
        var sw = Stopwatch.StartNew();
        var dir = Dir(bodyId, set, key);
        var tmp = dir + ".tmp";
        try
        {
            // Clears a temporary folder left by an earlier save that failed part way.
            if (Directory.Exists(tmp)) Directory.Delete(tmp, recursive: true);
            var written = GarmentAssets.Save(tmp, plan, hidden, meta);
            var loaded = GarmentAssets.LoadFromDir(tmp, null);
            // Serializes the read-back plan again and compares it byte for byte with the bytes
            // just written, then compares the hidden flags element by element; any difference
            // discards the write.
            if (loaded == null || ObjectGraphFile.Write(loaded.Plan, 16384).Bytes.AsSpan().SequenceEqual(
                    written.Bytes.AsSpan()) == false
                || !loaded.Hidden.AsSpan().SequenceEqual(hidden.AsSpan()))
            {
                Directory.Delete(tmp, recursive: true);
                log?.Invoke($"[Assets] {bodyId}/{set}：場面ごとの控えの読み返しが違う。書かない");
                return false;
            }
            // The old entry is removed first because Directory.Move fails when the destination
            // exists; until the move finishes, TryLoad finds no entry and returns null.
            if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
            Directory.Move(tmp, dir);
            log?.Invoke($"[Assets] {bodyId}/{set}：場面ごとの控えに書いた {written.Bytes.Length / 1024}KB" +
                $"（場面 {meta.Scene}・鍵 {key}・読み返し 一致・{sw.Elapsed.TotalMilliseconds:0}ms）");
            return true;
        }
        catch (Exception ex)
        {
            log?.Invoke($"[Assets] {bodyId}/{set}：場面ごとの控えを書けない（{ex.GetType().Name}: {ex.Message}）");
            // Best-effort cleanup of the temporary folder; a failure here is ignored so the method
            // still returns false.
            try { if (Directory.Exists(tmp)) Directory.Delete(tmp, recursive: true); } catch (Exception) { }
            return false;
        }
    }
}
