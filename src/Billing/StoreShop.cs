/*
 * Wraps a store source (the real store, or an `Override` sample) to list offers, read the current
 * creator and storage subscriptions, buy, restore and fetch the purchase account. Store JSON is
 * parsed into `Offer`, `Sub` and `Status` records. A successful status read is cached in
 * `LastStatus` and announced through `Changed`. Preferences hold the last plan bought per kind,
 * any pending downgrade per kind, the link mark and the server's plan map. `ParseStatus` layers
 * these over the store's entitlements, because period-less entitlements and scheduled downgrades
 * are not always reported by the store itself.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;

namespace NorroRia.Billing;

/// <summary>購読の売り場。商品の一覧、今の購読、買う・復元、購読の番号をまとめる。</summary>
public static class StoreShop
{
    /// <summary>
    /// Returned as the `Status` error when the entitlements JSON has a true `cancelled` flag, so
    /// callers can compare against it.
    /// </summary>
    public const string CancelledError = "cancelled";

    /// <summary>
    /// Preference prefix followed by the kind; holds the id of the last plan bought, which
    /// `Remembered` uses to give a period-less entitlement its period.
    /// </summary>
    const string LastKey = "store_last_bought_";
    /// <summary>
    /// Preference prefix followed by the kind; holds a pending downgrade as "id|value before" or
    /// "id|value before|unix seconds", which `WithRemembered` reads.
    /// </summary>
    const string NextKey = "store_next_";
    const string AccountKey = "store_account";
    const string GoogleLinkKey = "store_google_link";
    const string GooglePlansKey = "store_google_plans";

    /// <summary>
    /// Bumped only when `LearnFromSync` stores a different plan map; `AccountAsync` compares it
    /// before and after its call to decide whether to re-read status.
    /// </summary>
    static int _plansVersion;
    static string? _sampleAccount;

    /// <summary>
    /// A link is accepted only as exactly 26 characters drawn from digits and uppercase letters
    /// without I, L, O and U.
    /// </summary>
    static readonly Regex LinkRe = new("^[0-9A-HJKMNP-TV-Z]{26}$", RegexOptions.CultureInvariant);
    /// <summary>
    /// A timestamped pending downgrade older than this is dropped as stale when renewals are
    /// present.
    /// </summary>
    static readonly TimeSpan AppleNextLag = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Setting this switches to sample mode: the account is kept in memory, and several preference
    /// writes are skipped.
    /// </summary>
    internal static ISource? Override { get; set; }

    static ISource Source => Override ?? Real.Instance;

    /// <summary>
    /// Sample mode is always available, whatever `StoreEntitlements.AppliesHere` says.
    /// </summary>
    public static bool Available => Override != null || StoreEntitlements.AppliesHere;

    public static bool IsSample => Override != null;

    public static bool IsGoogle => Source.IsGoogle;

    public static Status? LastStatus { get; private set; }

    public static event Action? Changed;

    public static string? GoogleLink
    {
        get
        {
            var link = Preferences.Default.Get(GoogleLinkKey, "");
            // A stored value that fails the pattern reads as null, so an empty default never
            // counts as a link.
            return link != null && LinkRe.IsMatch(link) ? link : null;
        }
    }

    public static int GooglePlansVersion => Volatile.Read(ref _plansVersion);

    /// <summary>
    /// Keys the plan map by product id plus the first 16 lowercase hex characters (8 bytes) of the
    /// token's SHA-256, so the raw token is never part of the key.
    /// </summary>
    internal static string TokenPrint(string token) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token))).Substring(0, 16).ToLowerInvariant();

    /// <summary>同期の返事から、つなぎの印と基本プランを覚える。プランが変わった時だけ true。</summary>
    internal static bool LearnFromSync(JsonObject? body)
    {
        // The link is stored even when the plan array is missing, yet the method still returns
        // false then, since only a plan change counts.
        if (body == null) return false;
        if (body["google_link"] is JsonValue lv && lv.TryGetValue<string>(out var link) && LinkRe.IsMatch(link) && link != GoogleLink)
        {
            Preferences.Default.Set(GoogleLinkKey, link);
            Console.WriteLine("[Shop] つなぎの印を覚えた");
        }
        if (body["google_plans"] is not JsonArray plans) return false;
        // Ordinal sorting makes the serialized map stable, so comparing it with the stored string
        // detects real changes only; a repeated key keeps the later entry.
        var map = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var g in plans.OfType<JsonObject>())
        {
            var token = AsString(g["token"]);
            var productId = AsString(g["product_id"]);
            var basePlan = AsString(g["base_plan"]);
            // Entries with an empty token or product, or a base plan other than monthly or yearly,
            // are dropped; an empty array still replaces the stored map with an empty one.
            if (token.Length > 0 && productId.Length > 0 && basePlan is "monthly" or "yearly")
                map[productId + "|" + TokenPrint(token)] = basePlan;
        }
        var json = new JsonObject(map.Select(kv => KeyValuePair.Create(kv.Key, (JsonNode?)JsonValue.Create(kv.Value)))).ToJsonString();
        if (json == Preferences.Default.Get(GooglePlansKey, "")) return false;
        Preferences.Default.Set(GooglePlansKey, json);
        Interlocked.Increment(ref _plansVersion);
        Console.WriteLine("[Shop] 受付の基本プランを覚えた：" + string.Join("・", map.Select(kv => kv.Key.Split('|')[0] + " " + kv.Value)));
        return true;
    }

    static StoreProducts.Item? ServerPlan(StoreProducts.Item googleItem, string productId, string token)
    {
        // An empty token cannot match any stored key, so the lookup is skipped.
        if (token.Length == 0) return null;
        try
        {
            if (JsonNode.Parse(Preferences.Default.Get(GooglePlansKey, "")) is not JsonObject plans
                || plans[productId + "|" + TokenPrint(token)] is not JsonValue v
                || !v.TryGetValue<string>(out var basePlan))
                return null;
            // Underscores in the product id become dots and the base plan is appended, so product
            // "a_b" with "yearly" looks up "a.b.yearly".
            var item = StoreProducts.Find(productId.Replace('_', '.') + "." + basePlan);
            // The found plan is used only if it has a period and matches the entitlement's kind,
            // slots and storage, so the server cannot swap in a different size.
            return item != null && item.Period.Length > 0 && item.Kind == googleItem.Kind
                   && item.Slots == googleItem.Slots && item.StorageGb == googleItem.StorageGb ? item : null;
        }
        catch
        {
            // Any parse failure of the stored map means no server plan.
            return null;
        }
    }

    public static string? KnownAccount
    {
        get
        {
            if (Override != null) return _sampleAccount;
            var account = Preferences.Default.Get(AccountKey, "");
            // An empty stored value reads as null; setting null removes the key instead of storing
            // an empty string.
            return account is { Length: > 0 } ? account : null;
        }
        private set
        {
            if (Override != null)
            {
                _sampleAccount = value;
                return;
            }
            if (value == null) Preferences.Default.Remove(AccountKey);
            else Preferences.Default.Set(AccountKey, value);
        }
    }

    public static async Task<(List<Offer>?, string)> OffersAsync()
    {
        string json;
        try
        {
            json = await Source.ProductsJsonAsync();
        }
        catch (Exception ex)
        {
            // A failing source gives a null list with the exception message as the reason.
            return (null, ex.Message);
        }
        var offers = ParseOffers(json, out var why);
        Console.WriteLine("[Shop] 商品：" + (offers == null ? "読めない " + why : $"{offers.Count} 個"));
        return (offers, why);
    }

    internal static List<Offer>? ParseOffers(string json, out string why)
    {
        why = "";
        try
        {
            if (JsonNode.Parse(json) is not JsonObject root)
            {
                why = "JSON でない";
                return null;
            }
            if (root["error"] is JsonValue err)
            {
                why = err.ToString();
                return null;
            }
            var byId = new Dictionary<string, Offer>();
            // A missing `products` array yields an empty list rather than an error.
            foreach (var p in (root["products"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
            {
                string S(string key) => p[key] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

                var id = S("id");
                var item = StoreProducts.Find(id);
                // Unknown ids, voice items and items without a period are not offered as
                // subscriptions.
                if (item == null || item.Kind == StoreProducts.Kind.Voice || item.Period.Length == 0) continue;
                var trial = 0;
                // A trial counts only for a free_trial intro, and only when eligibility is
                // missing, not a bool, or true; a non-string mode throws and fails the whole
                // parse.
                if (p["intro"] is JsonObject intro && intro["mode"]?.GetValue<string>() == "free_trial"
                    && (p["intro_eligible"] is not JsonValue el || !el.TryGetValue<bool>(out var eligible) || eligible))
                {
                    var period = intro["period"]?.GetValue<string>() ?? "";
                    var count = intro["count"] is JsonValue c && c.TryGetValue<int>(out var n) ? n : 1;
                    trial = Days(period, count);
                }
                var offer = new Offer(id, item, S("name"), S("display_price"), item.Period == "yearly", trial);
                // When an id appears twice, the longer trial wins and the first non-empty price is
                // kept.
                if (byId.TryGetValue(id, out var seen))
                    offer = seen with
                    {
                        TrialDays = Math.Max(seen.TrialDays, trial),
                        DisplayPrice = seen.DisplayPrice.Length > 0 ? seen.DisplayPrice : offer.DisplayPrice
                    };
                byId[id] = offer;
            }
            // Results follow the order of `StoreProducts.All`, not the order in the store's JSON.
            return StoreProducts.All.Where(i => byId.ContainsKey(i.Id)).Select(i => byId[i.Id]).ToList();
        }
        catch (Exception ex)
        {
            why = "JSON を読めない（" + ex.GetType().Name + "）";
            return null;
        }
    }

    /// <summary>「P7D」の形と「1 week」の形の期間を日数にする。読めなければ 0。</summary>
    internal static int Days(string period, int count = 1)
    {
        period = period.Trim();
        int n;
        string unit;
        // Short form: "P7D" gives n=7, unit D, so 7 days; "P1Y2M" fails the integer parse and
        // gives 0.
        if (period.StartsWith('P') && period.Length >= 3)
        {
            if (!int.TryParse(period.Substring(1, period.Length - 2), out n)) return 0;
            unit = period.Substring(period.Length - 1).ToUpperInvariant();
        }
        else
        {
            // Long form needs exactly two words, singular unit: "1 week" gives 7, while "2 weeks"
            // has no matching unit and gives 0.
            var parts = period.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2 || !int.TryParse(parts[0], out n)) return 0;
            unit = parts[1] switch
            {
                "day" => "D",
                "week" => "W",
                "month" => "M",
                "year" => "Y",
                _ => "",
            };
        }
        var perUnit = unit switch
        {
            "D" => 1,
            "W" => 7,
            "M" => 30,
            "Y" => 365,
            _ => 0,
        };
        // Months count as 30 days and years as 365; a count of zero or less is treated as 1, so
        // "P1W" with count 2 gives 14.
        return n * perUnit * Math.Max(1, count);
    }

    public static async Task<Status> StatusAsync(bool sync = false)
    {
        Status st;
        try
        {
            var json = await Source.EntitlementsJsonAsync(sync);
            string? renewals = null;
            try
            {
                // A failed renewals read is only logged and leaves renewals null, which
                // `ParseStatus` treats the same as a source that has none.
                renewals = await Source.RenewalsJsonAsync();
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Shop] 更新の情報を読めない：" + ex.Message);
            }
            st = ParseStatus(json, renewals, DateTimeOffset.UtcNow);
        }
        catch (Exception ex)
        {
            st = new Status(null, null, ex.Message);
        }
        // Only an error-free status replaces `LastStatus` and raises `Changed`, so a failed read
        // keeps the previous snapshot.
        if (st.Error == null)
        {
            LastStatus = st;
            Changed?.Invoke();
        }
        Console.WriteLine("[Shop] 今の購読：" + Describe(st));
        return st;
    }

    internal static string Describe(Status st)
    {
        if (st.Error is { } error) return "読めない " + error;
        var creatorNext = st.Creator?.Next;
        var storageNext = st.Storage?.Next;
        return $"クリエイター {st.Creator?.Id ?? "無し"}"
               + (creatorNext != null ? "（次 " + creatorNext + "）" : "")
               + (st.Creator?.AutoRenew == false ? "（自動更新 切）" : "")
               + $"・置き場 {st.Storage?.Id ?? "無し"}"
               + (storageNext != null ? "（次 " + storageNext + "）" : "")
               + (st.Storage?.AutoRenew == false ? "（自動更新 切）" : "");
    }

    internal static Status ParseStatus(string json, string? renewalsJson, DateTimeOffset now)
    {
        if (JsonNode.Parse(json) is not JsonObject root) return new Status(null, null, "JSON でない");
        // The cancelled flag is checked before the generic error so it reports the fixed
        // `CancelledError` text.
        if (root[CancelledError] is JsonValue cv && cv.TryGetValue<bool>(out var cancelled) && cancelled)
            return new Status(null, null, CancelledError);
        if (root["error"] is JsonValue err) return new Status(null, null, err.ToString());

        var renewals = new Dictionary<string, (bool autoRenew, string? next)>();
        if (renewalsJson != null && JsonNode.Parse(renewalsJson)?["renewals"] is JsonArray list)
        {
            foreach (var m in list.OfType<JsonObject>())
            {
                var pid = m["product_id"]?.GetValue<string>();
                // Rows without a product id or a bool auto-renew flag are ignored.
                if (pid == null || m["will_auto_renew"] is not JsonValue wv || !wv.TryGetValue<bool>(out var willRenew)) continue;
                // 終わった行は、同じ商品の生きた行を上書きしない
                var ended = m["state"]?.GetValue<string>() is "expired" or "revoked";
                // An ended row is skipped when the product already has a row, but a later live row
                // still overwrites an earlier ended one.
                if (ended && renewals.ContainsKey(pid)) continue;
                renewals[pid] = (willRenew,
                    m["next_product"] is JsonValue nv && nv.TryGetValue<string>(out var next) && next.Length > 0 && next != pid ? next : null);
            }
        }

        Sub? creator = null;
        Sub? storage = null;
        foreach (var e in (root["entitlements"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
        {
            string S(string k) => e[k] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
            bool B(string k) => e[k] is JsonValue v && v.TryGetValue<bool>(out var b) && b;
            DateTimeOffset? D(string k) =>
                DateTimeOffset.TryParse(S(k), CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var d) ? d : null;

            var productId = S("product_id");
            // Revoked or upgraded entitlements are skipped, as are those expiring at or before
            // `now`; a missing expiry keeps the entitlement.
            if (D("revoked").HasValue || B("upgraded")) continue;
            if (D("expires") is { } expires && expires <= now) continue;
            var item = StoreProducts.Find(productId);
            if (item == null || item.Kind == StoreProducts.Kind.Voice) continue;
            // A period-less item takes its period from the server plan map first, then from the
            // last plan bought of the same kind and size; the matched id replaces the product id.
            if (item.Period.Length == 0 && (ServerPlan(item, productId, S("token")) ?? Remembered(item)) is { } known)
            {
                productId = known.Id;
                item = known;
            }
            // Auto-renew comes from the renewals row if one exists, else the entitlement's own
            // flag, else it is left unknown.
            bool? autoRenew = renewals.TryGetValue(productId, out var renewal)
                ? renewal.autoRenew
                : e["auto_renewing"] is JsonValue av && av.TryGetValue<bool>(out var ar) ? (bool?)ar : null;
            var sub = new Sub(productId, item, D("expires"), autoRenew,
                renewalsJson != null && renewals.TryGetValue(productId, out var pending) ? pending.next : null,
                B("intro"));
            if (item.Kind == StoreProducts.Kind.Creator)
            {
                // Per kind, the entitlement with the larger `Value` wins; on a tie the first one
                // seen stays.
                if (creator == null || sub.Value > creator.Value) creator = sub;
            }
            else if (storage == null || sub.Value > storage.Value)
            {
                storage = sub;
            }
        }

        var apple = renewalsJson != null;
        // Remembered downgrades are layered on except when renewals are present in sample mode,
        // where the sample's own data is kept as it stands.
        if (!apple || Override == null)
        {
            creator = WithRemembered(creator, StoreProducts.Kind.Creator, apple);
            storage = WithRemembered(storage, StoreProducts.Kind.Storage, apple);
        }
        return new Status(creator, storage, null);
    }

    static StoreProducts.Item? Remembered(StoreProducts.Item googleItem)
    {
        var item = StoreProducts.Find(Preferences.Default.Get(LastKey + googleItem.Kind, ""));
        return item != null && item.Kind == googleItem.Kind && item.Slots == googleItem.Slots
               && item.StorageGb == googleItem.StorageGb ? item : null;
    }

    /// <summary>覚えておいた下げの予約を今の購読に重ねる。古い・済んだ予約は消す。</summary>
    static Sub? WithRemembered(Sub? cur, StoreProducts.Kind kind, bool apple)
    {
        // Nothing saved means the current subscription is returned unchanged.
        var saved = Preferences.Default.Get(NextKey + kind, "");
        if (saved.Length == 0) return cur;
        var parts = saved.Split('|');
        // Only when renewals are present does the timestamp matter; a missing or unparsable one is
        // also stale.
        var stale = apple && (parts.Length < 3 || !long.TryParse(parts[2], out var at)
                              || DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeSeconds(at) > AppleNextLag);
        StoreProducts.Item? next = null;
        var drop = true;
        if (cur != null && parts.Length >= 2)
        {
            next = StoreProducts.Find(parts[0]);
            // The saved plan is kept only if the current value still equals the value at purchase
            // time, the ids differ, and the size differs or (with renewals) the period differs.
            if (next != null && int.TryParse(parts[1], out var was) && was == cur.Value && cur.Id != next.Id
                && (NextValue(next) != cur.Value || apple && cur.Item.Period != next.Period))
                drop = apple && cur.Next != null;
        }
        if (drop || stale)
        {
            Preferences.Default.Remove(NextKey + kind);
            // Example: saved "X|200", then the current value becomes 50 and X's value is 50; the
            // check on 200 fails, so the entry is dropped and X is recorded as last bought,
            // because the downgrade has taken effect.
            if (cur != null && StoreProducts.Find(parts[0]) is { } bought && NextValue(bought) == cur.Value)
                Preferences.Default.Set(LastKey + kind, bought.Id);
            Console.WriteLine($"[Shop] 下げの予約を消した（{kind}：{saved}、今 {cur?.Id ?? "無し"}）");
            return cur;
        }
        // Reached only when `drop` is false, which needs both `cur` and `next` to be non-null;
        // with renewals, auto-renew is shown as on because a plan change is pending.
        return cur! with { Next = next!.Id, AutoRenew = apple ? true : cur.AutoRenew };
    }

    /// <summary>
    /// Same measure as `Sub.Value`: slots for creator plans, gigabytes for storage plans.
    /// </summary>
    static int NextValue(StoreProducts.Item i) => i.Kind != StoreProducts.Kind.Creator ? i.StorageGb : i.Slots;

    public static async Task<(string, string)> PurchaseAsync(string id)
    {
        var want = StoreProducts.Find(id);
        // The status from before the purchase is captured so the new plan can be compared with the
        // old one.
        var before = LastStatus;
        var (status, json) = await Source.PurchaseAsync(id);
        var why = "";
        try
        {
            // A reply that is not JSON, or an error that is not a string, leaves the reason empty.
            why = JsonNode.Parse(json)?["error"]?.GetValue<string>() ?? "";
        }
        catch
        {
        }
        if (status == "success" && want != null)
        {
            var cur = want.Kind == StoreProducts.Kind.Creator ? before?.Creator : before?.Storage;
            if (!Source.IsGoogle)
            {
                // Without Google, a smaller plan, or the same size with a different period, is
                // saved with a timestamp as a pending change; anything else, or sample mode,
                // clears the pending entry.
                if (Override == null && cur != null
                    && (NextValue(want) < cur.Value || NextValue(want) == cur.Value && want.Period != cur.Item.Period))
                    Preferences.Default.Set(NextKey + want.Kind, $"{want.Id}|{cur.Value}|{DateTimeOffset.UtcNow.ToUnixTimeSeconds()}");
                else
                    Preferences.Default.Remove(NextKey + want.Kind);
            }
            else if (cur != null && NextValue(want) < cur.Value)
            {
                // On Google, a smaller plan is saved without a timestamp; staleness is not checked
                // for it, since renewals are absent on that path.
                Preferences.Default.Set(NextKey + want.Kind, $"{want.Id}|{cur.Value}");
            }
            else
            {
                // An upgrade or first purchase on Google becomes the last plan bought, which later
                // gives period-less entitlements their period.
                Preferences.Default.Set(LastKey + want.Kind, want.Id);
                Preferences.Default.Remove(NextKey + want.Kind);
            }
        }
        Console.WriteLine($"[Shop] 買う {id}：{status}{(why.Length > 0 ? "・" + why : "")}");
        // Status is re-read whatever the outcome; the account fetch runs only after success and is
        // not awaited.
        await StatusAsync();
        if (status == "success") _ = AccountAsync();
        return (status, why);
    }

    public static async Task<Status> RestoreAsync()
    {
        // Outside Google the entitlement read is asked to sync.
        var st = await StatusAsync(!Source.IsGoogle);
        // Entitlements are refreshed only for the real source, and only when the status read
        // succeeded.
        if (Override == null && st.Error == null)
            await StoreEntitlements.RefreshAsync("購読の画面の復元", false);
        if (st.Creator != null || st.Storage != null) _ = AccountAsync();
        return st;
    }

    public static async Task<string?> AccountAsync()
    {
        try
        {
            // The plan version is read before the account call, so a plan map learned during it
            // triggers a status re-read and period-less entitlements can be resolved.
            var plans = GooglePlansVersion;
            var account = await Source.AccountAsync();
            if (account != null && account != KnownAccount)
            {
                KnownAccount = account;
                Changed?.Invoke();
            }
            if (GooglePlansVersion != plans) await StatusAsync();
            // Only the first five characters of the account are logged.
            Console.WriteLine("[Shop] 購読の番号：" + (account == null ? "無し" : account.Substring(0, Math.Min(5, account.Length)) + "…"));
            return account;
        }
        catch (Exception ex)
        {
            // Failures are logged and give null; the known account is left unchanged.
            NorroRia.Diagnostics.AppLog.Caught(ex, "StoreShop.Account");
            return null;
        }
    }

    public static Uri ManageUrl => IsGoogle
        ? new Uri("https://play.google.com/store/account/subscriptions?package=" + AppInfo.Current.PackageName)
        : new Uri("https://apps.apple.com/account/subscriptions");

    /// <summary>
    /// Falls back to the store's terms when the site gives no terms link.
    /// </summary>
    public static Uri TermsUrl => NorroRia.Pages.SettingsPage.SiteUrl("terms") ?? StoreTermsUrl;

    public static Uri StoreTermsUrl => IsGoogle
        ? new Uri("https://play.google.com/about/play-terms/")
        : new Uri("https://www.apple.com/legal/internet-services/itunes/dev/stdeula/");

    internal static string AsString(JsonNode? node) =>
        node is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";

    public sealed record Offer(string Id, StoreProducts.Item Item, string Name, string DisplayPrice, bool Yearly, int TrialDays);

    public sealed record Sub(string Id, StoreProducts.Item Item, DateTimeOffset? Expires, bool? AutoRenew, string? Next, bool Trial = false)
    {
        public bool PeriodKnown => Item.Period.Length > 0;

        public bool Yearly => Item.Period == "yearly";

        /// <summary>
        /// Creator plans compare by slots, all others by storage gigabytes; `ParseStatus` and
        /// `WithRemembered` rely on this.
        /// </summary>
        public int Value => Item.Kind != StoreProducts.Kind.Creator ? Item.StorageGb : Item.Slots;
    }

    public sealed record Status(Sub? Creator, Sub? Storage, string? Error)
    {
        /// <summary>
        /// Without a creator subscription the tier is Free, but any storage subscription still adds
        /// its gigabytes.
        /// </summary>
        public Plan Plan => Creator is { } creator
            ? new Plan(Tier.Creator, creator.Item.Slots, Storage?.Item.StorageGb ?? 0)
            : new Plan(Tier.Free, 0, Storage?.Item.StorageGb ?? 0);

        public bool StorageOnly => Creator == null && Storage != null;
    }

    sealed class Real : ISource
    {
        public static readonly Real Instance = new();

        public bool IsGoogle => PlayBilling.Available;

        public Task<string> ProductsJsonAsync() => PlayBilling.Available
            ? PlayBilling.ProductsAsync()
            : Task.Run(() => StoreKitBridge.Products(StoreProducts.AppleIds.Where(i => !i.StartsWith("voice.", StringComparison.Ordinal))));

        public Task<string> EntitlementsJsonAsync(bool sync) => StoreEntitlements.EntitlementsJsonAsync(sync);

        public Task<string?> RenewalsJsonAsync() => PlayBilling.Available
            ? Task.FromResult<string?>(null)
            : Task.Run<string?>(StoreKitBridge.Renewals);

        public Task<(string, string)> PurchaseAsync(string id) => StoreEntitlements.PurchaseAsync(id);

        public async Task<string?> AccountAsync()
        {
            var (_, reply, error) = await Receipt.SyncAsync(default);
            // A missing account in the reply gives null when the error is no_purchase; for any
            // other error the previously known account is kept.
            return reply?.S("account") ?? (error == "no_purchase" ? null : KnownAccount);
        }
    }

    /// <summary>
    /// The data source behind the shop; `Override` swaps in a sample source that returns
    /// store-shaped JSON.
    /// </summary>
    public interface ISource
    {
        bool IsGoogle { get; }
        Task<string> ProductsJsonAsync();
        Task<string> EntitlementsJsonAsync(bool sync);
        Task<string?> RenewalsJsonAsync();
        Task<(string, string)> PurchaseAsync(string id);
        Task<string?> AccountAsync();
    }
}
