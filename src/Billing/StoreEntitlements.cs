/*
 * Reads the store's purchase records as JSON, turns them into a Plan, and keeps that plan in a
 * small JSON cache under the app data directory so it can be used until its expiry. RefreshAsync
 * is the central path. It fetches entitlements, parses them through StoreProducts, saves the
 * cache, and compares the result with the previously cached plan to decide whether to refresh
 * feature tiers and raise Changed. Start runs one refresh at launch and then polls the store's
 * change counter every three seconds, and PurchaseAsync refreshes after a successful buy. One
 * semaphore serializes refreshes so that one refresh's read, compare and save never interleave
 * with another's.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using NorroRia.Diagnostics;
using Microsoft.Maui.Storage;

namespace NorroRia.Billing;

/// <summary>
/// All state here is process-wide and shared by every caller: the cache file, the counters, the
/// event and the refresh gate.
/// </summary>
public static class StoreEntitlements
{
    /// <summary>控えの形（store_plan.json）。</summary>
    public const string Format = "evsalia-store-plan-1";

    /// <summary>オフラインのあいだ効かせる日数（3日）。</summary>
    public const int PlayCacheDays = 3;

    /// <summary>この版に売り場が繋がっているか（Apple の実機の版か、Google Play の版か）。</summary>
    public static bool AppliesHere => StoreKitBridge.Available || PlayBilling.Available;

    /// <summary>この端末の売り場の名前（app_store・google_play）。</summary>
    private static string StoreName => PlayBilling.Available ? "google_play" : "app_store";

    /// <summary>この版の売り場から、買い物の記録のJSONを取る。</summary>
    internal static Task<string> EntitlementsJsonAsync(bool sync)
    {
        if (PlayBilling.Available)
        {
            return PlayBilling.EntitlementsAsync();
        }
        // The StoreKit calls are synchronous, so they run on the thread pool; sync chooses Sync
        // over Entitlements.
        return Task.Run(() => sync ? StoreKitBridge.Sync() : StoreKitBridge.Entitlements());
    }

    /// <summary>置いてある控えの棚（ユーザーデータ直下の billing ディレクトリ）。</summary>
    private static string Dir => Path.Combine(FileSystem.AppDataDirectory, "billing");
    internal static string CachePath => Path.Combine(Dir, "store_plan.json");

    /// <summary>
    /// Raised only from RefreshAsync, after FeatureTiers.Refresh, on whichever thread ran the
    /// refresh, which may be a thread-pool thread started by Start.
    /// </summary>
    public static event Action? Changed;

    /// <summary>権利を読んだ回数。</summary>
    internal static int RefreshCount { get; private set; }

    /// <summary>最後に売り場から取った権利のJSON。</summary>
    internal static string LastJson { get; private set; } = "";

    /// <summary>控えの中身。読めない・形が違う・期限が過ぎていたらnull（いまの段に戻す）。</summary>
    public static Plan? Cached(DateTimeOffset now, out string why)
    {
        // why is always assigned so callers can log a reason; it stays empty when a plan is
        // returned.
        why = "";
        try
        {
            if (!File.Exists(CachePath)) { why = "控えが無い"; return null; }
            if (JsonNode.Parse(File.ReadAllText(CachePath)) is not JsonObject o
                || o["format"]?.GetValue<string>() != Format) { why = "控えの形が違う"; return null; }
            // A missing tier, slots or gb key makes the null-forgiving access throw, and the catch
            // reports it as unreadable rather than as the wrong shape.
            var plan = new Plan((Tier)o["tier"]!.GetValue<int>(), o["slots"]!.GetValue<int>(), o["gb"]!.GetValue<int>());
            if (!plan.IsValid) { why = "控えの中身が違う"; return null; }
            // A missing or unparseable until leaves the cache unexpiring; a timestamp without an
            // offset is read as UTC, and the cache lapses at exactly until because the test is now
            // >= until.
            if (o["until"] is JsonValue jv && jv.TryGetValue(out string? us)
                && DateTimeOffset.TryParse(us, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTimeOffset until)
                && now >= until)
            {
                why = $"控えの期限が過ぎた（{until:yyyy-MM-dd HH:mm}Z）";
                return null;
            }
            return plan;
        }
        catch (Exception ex)
        {
            why = "控えを読めない（" + ex.GetType().Name + "）";
            return null;
        }
    }

    internal static void Save(Plan plan, DateTimeOffset? until, DateTimeOffset now)
    {
        try
        {
            // The free plan is never written, and deleting the file makes Cached return null, so
            // callers fall back to Free.
            if (plan == Plan.Free)
            {
                if (File.Exists(CachePath)) { File.Delete(CachePath); }
                return;   // 買い物が無い（返金のあと含む）なら、古い控えを残さない
            }
            Directory.CreateDirectory(Dir);
            var o = new JsonObject
            {
                ["format"] = Format,
                ["tier"] = (int)plan.Tier,
                ["slots"] = plan.PresSlots,
                ["gb"] = plan.StorageGb,
                ["until"] = until?.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
                ["read_at"] = now.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
                ["source"] = StoreName   // 読んできた売り場の名
            };
            // Writing a .tmp file and then moving it over the target means an interrupted write
            // leaves the previous cache rather than a truncated one.
            File.WriteAllText(CachePath + ".tmp", o.ToJsonString());
            File.Move(CachePath + ".tmp", CachePath, overwrite: true);
        }
        catch (Exception ex)
        {
            // The failure is only logged, so the old cache and its old plan stay in place.
            AppLog.Caught(ex, "StoreEntitlements.Save");
        }
    }

    /// <summary>売り場に聞いて（権利を読んで）、段を出す。null = 読めなかった（いまの段のまま）。</summary>
    public static async Task<Plan?> RefreshAsync(string why, bool sync = false)
    {
        if (!AppliesHere) { return null; }
        // The gate is held across the fetch, the compare and the save, so two refreshes cannot
        // both read the same previous plan and both raise Changed.
        await Gate.WaitAsync();
        try
        {
            var raw = await EntitlementsJsonAsync(sync);
            // LastJson and RefreshCount update even when parsing then fails, so they describe the
            // last raw read, not the last good one.
            LastJson = raw;
            RefreshCount++;
            var list = StoreProducts.ParseEntitlements(raw, out string error);
            // Returning before Save leaves the cache untouched, so the current plan stands.
            if (list is null) { Console.WriteLine($"[Store] 権利を読めない（{why}）：{error}"); return null; }
            var now = DateTimeOffset.UtcNow;
            var plan = StoreProducts.PlanOf(list, now, out DateTimeOffset? until);
            // Example: Play reports a paid plan with no expiry at 10:00 UTC, so until becomes
            // 10:00 three days later. Each successful refresh pushes that forward, and going
            // offline keeps the plan for up to three days. App Store plans without an expiry stay
            // unexpiring.
            if (PlayBilling.Available && until is null && plan != Plan.Free) { until = now.AddDays(PlayCacheDays); }
            // previous is read before Save overwrites the file. A missing or expired cache counts
            // as Free, so a paid plan read after expiry raises Changed again.
            var previous = Cached(now, out _) ?? Plan.Free;
            Save(plan, until, now);
            Console.WriteLine($"[Store] 権利を読んだ（{why}）：{list.Count} 件（{string.Join("・", list.Select(e => e.ProductId))}）→ 段 {(int)plan.Tier}・枠 {plan.PresSlots}・置き場 {plan.StorageGb}GB・{(until is { } u ? $"{u:yyyy-MM-dd HH:mm}Z まで" : "期限なし")}");
            if (plan != previous) { FeatureTiers.Refresh(); Changed?.Invoke(); }
            return plan;
        }
        catch (Exception ex)
        {
            AppLog.Caught(ex, "StoreEntitlements.Refresh");
            return null;
        }
        finally { Gate.Release(); }
    }

    /// <summary>
    /// Its count of one makes it a mutex that, unlike lock, can be held across awaits.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>売り場の取引が動いた回数。</summary>
    internal static int ChangeCount()
    {
        if (PlayBilling.Available)
        {
            return PlayBilling.Changes();
        }
        return StoreKitBridge.Changes();
    }

    /// <summary>起動のあと一度＋ストアからの知らせ と、3秒ごとの「知らせが来ていないか」の見張り。</summary>
    public static void Start()
    {
        // Exchange returns the old value, so only the first call sees 0 and starts the loop.
        if (!AppliesHere || Interlocked.Exchange(ref _started, 1) == 1) { return; }
        _ = Task.Run(async () =>
        {
            try
            {
                if (!PlayBilling.Available)
                {
                    StoreKitBridge.StartUpdates();
                }
                await RefreshAsync("起動");
                // The baseline is taken after the launch refresh, so changes counted during that
                // refresh do not start a second one.
                int seen = ChangeCount();
                while (true)
                {
                    await Task.Delay(3000);
                    int n = ChangeCount();
                    // RefreshAsync catches its own errors, so only an exception from ChangeCount
                    // or StartUpdates ends the loop through the outer catch.
                    if (n != seen) { seen = n; await RefreshAsync("ストアの知らせ"); }
                }
            }
            catch (Exception ex)
            {
                AppLog.Caught(ex, "StoreEntitlements.Start");
            }
        });
    }
    private static int _started;

    /// <summary>買う。戻り = {status, json}。通ったら権利を読み直し、Google Play の版では受付へ送ってから取り残しを済ませる。</summary>
    public static async Task<(string status, string json)> PurchaseAsync(string productId)
    {
        if (!AppliesHere) { return ("failed", """{"error":"この版ではストアで買えない"}"""); }
        string r;
        if (PlayBilling.Available)
        {
            r = await PlayBilling.PurchaseAsync(productId);
        }
        else
        {
            r = await Task.Run(() => StoreKitBridge.Purchase(productId));
        }
        string status = "failed";
        // Any parse error or missing status counts as failed, while r is still returned unchanged.
        try { status = JsonNode.Parse(r)?["status"]?.GetValue<string>() ?? "failed"; } catch { }
        Console.WriteLine($"[Store] 買う {productId}：{status}");
        if (status == "success")
        {
            await RefreshAsync("買った");
        }
        if (status == "success" && PlayBilling.Available)
        {
            try
            {
                // Sync errors are logged and do not stop AcknowledgeLeftAsync from running.
                var (_, reply, note) = await Receipt.SyncAsync(default);
                Console.WriteLine($"[Store] 受付へ送った：{reply?.Status.ToString() ?? "-"} {note}");
            }
            catch (Exception ex)
            {
                AppLog.Caught(ex, "StoreEntitlements.Purchase.Sync");
            }
            await PlayBilling.AcknowledgeLeftAsync();
        }
        return (status, r);
    }
}

/// <summary>Apple の土台（StoreKit 2 の橋）。Apple の実機の版以外では Available = false。</summary>
public static class StoreKitBridge
{
    /// <summary>
    /// Always false, so AppliesHere depends only on PlayBilling.Available, and every other member
    /// throws PlatformNotSupportedException when called.
    /// </summary>
    public static bool Available => false;
    /// <summary>
    /// A new exception is built on each access, so each throw carries its own stack trace.
    /// </summary>
    private static Exception None => new PlatformNotSupportedException("この版には StoreKit 2 の橋が無い（iPhone・iPad の実機の版だけ）");

    /// <summary>売り手に聞く。</summary>
    public static string Products(IEnumerable<string> ids) => throw None;

    /// <summary>買う（購入のシートが出る）。</summary>
    public static string Purchase(string productId) => throw None;

    /// <summary>権利を読む。</summary>
    public static string Entitlements() => throw None;

    /// <summary>権利を読む（売り場と同期してから）。</summary>
    public static string Sync() => throw None;

    /// <summary>月額の更新の印。</summary>
    public static string Renewals() => throw None;

    /// <summary>払戻しを出す。</summary>
    public static string Refund(string productId) => throw None;

    /// <summary>取引の知らせの見張りを始める。</summary>
    public static void StartUpdates() => throw None;

    /// <summary>取引が動いたか（起動時から数えて増える）。</summary>
    public static int Changes() => throw None;
}
