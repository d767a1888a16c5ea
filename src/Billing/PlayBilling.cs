/*
 * Translates plan IDs of the form kind.tier.period into Play product and offer pairs, and filters
 * the store catalogue down to the IDs Play sells. Every purchase operation throws
 * PlatformNotSupportedException because Available is false, so callers must check Available first,
 * as Receipt.SyncAsync does.
 */
namespace NorroRia.Billing;

/// <summary>
/// Google Play の購入。この版では使えない（Android だけ）。
/// </summary>
public static class PlayBilling
{
    /// <summary>
    /// 「種別.銘.期間」の製品IDを、Play の「製品ID／価格表のID」へ訳す。
    /// 期間は monthly か yearly、種別は creator（s1〜s4）か storage（5gb・50gb・200gb）。
    /// 訳せないものは null。
    /// </summary>
    public static (string ProductId, string OfferId)? ToGoogle(string appleId)
    {
        var parts = appleId.Split('.');
        // Exactly three dot-separated parts with a monthly or yearly period are required; e.g.
        // "creator.s2.yearly" becomes ("creator_s2", "yearly"), while "creator.s5.monthly" or
        // "storage.5gb" yields null.
        if (parts.Length != 3 || parts[2] is not ("monthly" or "yearly")) return null;
        return parts[0] switch
        {
            "creator" when parts[1] is "s1" or "s2" or "s3" or "s4"
                => ("creator_" + parts[1], parts[2]),
            "storage" when parts[1] is "5gb" or "50gb" or "200gb"
                => ("storage_" + parts[1], parts[2]),
            _ => null,
        };
    }

    /// <summary>
    /// Play が売る製品のID——Voice を除き、名前に「.」を持たないもの。
    /// </summary>
    public static IEnumerable<string> GoogleSubscriptionIds =>
        StoreProducts.All
            .Where(i => i.Kind != StoreProducts.Kind.Voice && !i.Id.Contains('.'))
            .Select(i => i.Id);

    /// <summary>この版では常に偽。</summary>
    public static bool Available => false;

    /// <summary>
    /// Being a property, it builds a fresh exception for each throw.
    /// </summary>
    static Exception None => new PlatformNotSupportedException(
        "この版には Google Play の購入が無い（Android だけ）");

    public static int Changes() => throw None;

    public static Task<string> ProductsAsync() => throw None;

    public static Task<string> EntitlementsAsync() => throw None;

    public static Task<List<(string, string)>> TokensAsync() => throw None;

    public static Task<string> PurchaseAsync(string appleId) => throw None;

    public static Task<int> AcknowledgeLeftAsync() => throw None;
}
