/*
 * Decides which features the running app may use from one resolved plan of tier, presentation
 * slots and storage size. Plan reads plans from text and checks them, and FeatureTiers resolves
 * the current plan once, lazily, from the ATOI_TIER variable, a default, a cached store
 * entitlement and a ticket. The resolved plan stays cached in a static field until Refresh clears
 * it. Export length, short side and watermark are all derived through Allows, which checks a
 * feature against its minimum tier in a fixed table, and ForStart maps a card and its content to
 * the feature that gates starting it.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;

namespace NorroRia.Billing;

/// <summary>
/// <b>機能の表と段</b>を 1 か所にした物。
/// 誰が使えるかをコードの条件式に散らさない。
/// </summary>
public sealed record Plan(Tier Tier, int PresSlots, int StorageGb)
{
    /// <summary>無料の段（枠・置き場なし）。</summary>
    public static readonly Plan Free = new(Tier.Free, 0, 0);
    /// <summary>段 → 枠 → 置き場の順で比べる。</summary>
    public int CompareTo(Plan o)
        => Tier != o.Tier ? Tier.CompareTo(o.Tier)
           : PresSlots != o.PresSlots ? PresSlots.CompareTo(o.PresSlots)
           : StorageGb.CompareTo(o.StorageGb);

    /// <summary>旧 0〜3 を段に読み替える＝0 無料／1 枠 1／2・3 枠 4。</summary>
    public static Plan FromLegacy(int n) => n switch
    {
        0 => Free,
        1 => new Plan(Tier.Creator, 1, 0),
        2 or 3 => new Plan(Tier.Creator, 4, 0),
        _ => null
    };

    /// <summary>
    /// 札（ATOI_TIER など）が読む形＝「段:枠:置き場GB」または旧の「0〜3」。
    /// 読めない／枠・置き場の値が決まりに合わない時は null。
    /// </summary>
    public static Plan Parse(string s)
    {
        // Null, empty or blank text gives null, so the split below always has at least one field
        // to work on.
        if (string.IsNullOrWhiteSpace(s)) return null;
        var parts = s.Trim().Split(':');
        // One field is the legacy form, e.g. "3" becomes Creator with 4 slots; a number outside 0
        // to 3 gives null through FromLegacy.
        if (parts.Length == 1) return int.TryParse(parts[0], out var n) ? FromLegacy(n) : null;
        // Reaching here means at least two fields, so parts[1] exists; four or more fields, or a
        // non-numeric tier or slot count, give null.
        if (parts.Length > 3 || !int.TryParse(parts[0], out var tier)
            || !int.TryParse(parts[1], out var slots)) return null;
        // Storage stays 0 GB when only tier:slots is given.
        var storage = 0;
        if (parts.Length == 3 && !int.TryParse(parts[2], out storage)) return null;
        // The cast accepts any integer, so an undefined tier value is rejected only by IsValid,
        // whose switch returns false for anything but Free and Creator.
        var p = new Plan((Tier)tier, slots, storage);
        return p.IsValid ? p : null;
    }

    /// <summary>無料は枠 0、創る人は枠 1〜10000。置き場は 0 か決まった大きさ。</summary>
    public bool IsValid =>
        Tier switch { Tier.Free => PresSlots == 0, Tier.Creator => PresSlots >= 1 && PresSlots <= FeatureTiers.MaxSlots, _ => false }
        && (StorageGb == 0 || FeatureTiers.StorageSizesGb.Contains(StorageGb));  // 0 は容れ物なし
}

/// <summary>機能 → 何段から たりる。</summary>
public static class FeatureTiers
{
    /// <summary>無料の書き出しの長さ（秒）。</summary>
    public const double FreeExportMaxSeconds = 10;
    /// <summary>有料の書き出しの長さ（秒）。</summary>
    public const double PaidExportMaxSeconds = 600;
    /// <summary>無料の書き出しの短い辺。</summary>
    public const int FreeShortSide = 720;   // 有料＝1080
    /// <summary>有料の書き出しの短い辺。</summary>
    public const int PaidShortSide = 1080;   // 無料＝720
    /// <summary>無料の段で使える見本の役者。</summary>
    public const string FreeSampleActorId = "sample_a1";
    /// <summary>ストアの枠の数の上限。</summary>
    public const int StoreMaxSlots = 4;
    /// <summary>枠の数の上限そのもの。</summary>
    public const int MaxSlots = 10000;
    /// <summary>札の猶予の日数。</summary>
    public const int TicketGraceDays = 30;
    /// <summary>置き場の大きさ（GB）の選べる値。</summary>
    public static readonly IReadOnlyList<int> StorageSizesGb = [5, 50, 200];

    // ── 機能 ⇒ 最小の段 ────────────────────────────────────────
    private static readonly Dictionary<Feature, Tier> MinTier = new Dictionary<Feature, Tier>
    {
        [Feature.Dressup] = Tier.Creator, [Feature.SetAndEdit] = Tier.Creator, [Feature.CreateScene] = Tier.Creator,
        [Feature.FaceAnyActor] = Tier.Creator, [Feature.ExportNoWatermark] = Tier.Creator, [Feature.ExportLong] = Tier.Creator,
        [Feature.Export1080] = Tier.Creator,   // 書き出しの短い辺
        [Feature.GreenBack] = Tier.Creator,
        [Feature.Download] = Tier.Creator,
        [Feature.BringSong] = Tier.Creator,    // わたしの曲を持ってくる
        [Feature.SpeechLocal] = Tier.Creator,
        [Feature.Live] = Tier.Creator, [Feature.Ar] = Tier.Creator,
        [Feature.PresCreate] = Tier.Creator, [Feature.PresPackage] = Tier.Creator, [Feature.PresCloud] = Tier.Creator
    };

    private static Plan _current;

    /// <summary>開発用の既定の段＝創る人・枠 4。</summary>
    public static readonly Plan DevDefault = new(Tier.Creator, 4, 0);

    /// <summary>確かめ用に差し替える既定の段（null なら無料）。</summary>
    internal static Plan DefaultOverride { get; set; }

    /// <summary>
    /// Describe reads Current, so logging it right after clearing the cache resolves the plan again
    /// at once.
    /// </summary>
    public static void Refresh() { _current = null; Console.WriteLine($"[Tier] 段を決め直した：{Describe()}"); }

    public static Plan DefaultPlan => DefaultOverride ?? Plan.Free;
    /// <summary>
    /// Resolve runs on the first read after start or Refresh, and its out values fill _source and
    /// _ticket at the same time as the cached plan.
    /// </summary>
    public static Plan CurrentPlan => _current ??= Resolve(out _source, out _ticket);
    public static Tier Current => CurrentPlan.Tier;
    public static int PresSlots => CurrentPlan.PresSlots;   // 枠
    public static int StorageGb => CurrentPlan.StorageGb;   // 置き場（GB）
    /// <summary>
    /// Source and ActiveTicket read Current first, so Resolve has filled these fields before they
    /// are returned.
    /// </summary>
    private static string _source = "";
    /// <summary>今の段はどこから来たか。</summary>
    public static string Source { get { _ = Current; return _source; } }
    private static TierTicket.Ticket _ticket;
    /// <summary>今の段の出どころになった札（なかったら null）。</summary>
    public static TierTicket.Ticket ActiveTicket { get { _ = Current; return _ticket; } }

    /// <summary>
    /// Each later step replaces the plan only when its plan compares strictly higher than the plan
    /// so far. The highest of default, store entitlement and ticket therefore wins, and a tie keeps
    /// the earlier plan and its source label.
    /// </summary>
    private static Plan Resolve(out string source, out TierTicket.Ticket ticket)
    {
        ticket = null;
        var env = Environment.GetEnvironmentVariable("ATOI_TIER");   // 枠・置き場の容れ物を試せる札
        // A well-formed ATOI_TIER returns before the store and ticket are looked at, even when it
        // is lower than what they would grant.
        if (Plan.Parse(env) is { } parsed) { source = "ATOI_TIER"; return parsed; }
        // Text that is set but cannot be parsed is logged and then ignored.
        if (!string.IsNullOrWhiteSpace(env))
            Console.WriteLine($"[Tier] ATOI_TIER「{env}」の形が違うので使わない（0〜3 か 段:枠:置き場の GB）");
        var def = DefaultPlan;
        source = DefaultOverride is not null ? "確かめの既定" : "ストアの版の既定";
        if (StoreEntitlements.AppliesHere)
        {
            var st = StoreEntitlements.Cached(DateTimeOffset.UtcNow, out var why);
            // Example: with a Free default and a cached entitlement of Creator with 1 slot, the
            // entitlement is higher and becomes the plan. An entitlement equal to the default
            // leaves the default in place.
            if (st is not null && st.CompareTo(def) > 0) { def = st; source = "ストアの権利"; }
            else if (st is null && why != "控えが無い") Console.WriteLine($"[Tier] ストアの権利の控えを使わない：{why}");
        }
        if (TierTicket.AppliesHere)
        {
            var found = TierTicket.Load(DateTimeOffset.UtcNow, out var note);
            // The ticket is compared against the plan as it stands after the store step, and only
            // a winning ticket is exposed through ActiveTicket.
            if (found is not null && found.Plan.CompareTo(def) > 0) { ticket = found; source = found.Kind == "pc" ? "PC の札" : "審査用の札"; def = found.Plan; }
            // A missing ticket is expected and stays silent; any other reason for null is logged.
            if (found is null && note != "札が無い") Console.WriteLine($"[Tier] 札を使わない：{note}");
        }
        return def;
    }

    /// <summary>確かめ用＝段を直接きめる。</summary>
    internal static void OverrideForCheck(Plan plan) => _current = plan;

    /// <summary>機能がたりる最小の段</summary>
    public static Tier Required(Feature f) => MinTier[f];
    /// <summary>今の段で できるか</summary>
    public static bool Allows(Feature f) => Current >= MinTier[f];   // 段の値どうしの大小

    /// <summary>機能 ⇒ 最小の段の表。</summary>
    public static IReadOnlyDictionary<Feature, Tier> Table => MinTier;

    /// <summary>書き出しの長さの上限＝今の段から出す。</summary>
    public static double ExportMaxSeconds => Allows(Feature.ExportLong) ? PaidExportMaxSeconds : FreeExportMaxSeconds;
    /// <summary>書き出しの短い辺＝今の段から出す＝有料の段だけ 1080。</summary>
    public static int MaxShortSide => Allows(Feature.Export1080) ? PaidShortSide : FreeShortSide;
    /// <summary>透かし＝段から出す＝透かしなしの機能が使えない段では付ける。</summary>
    public static bool WatermarkForced => !Allows(Feature.ExportNoWatermark);

    /// <summary>
    /// 始める時に、カードと中身から何の機能かを決める。
    /// null＝段を問わず入れる。
    /// </summary>
    public static Feature? ForStart(string card, string what) => (card, what) switch
    {
        (_, "intro") => null,
        ("ar", _) => Feature.Ar,
        (_, "sample" or "scene" or "") => null,
        ("live", _) => Feature.Live,
        ("talk", _) => Feature.CreateScene,
        ("pres", "open") => null,
        ("pres", "script" or "prompt") => Feature.PresCreate,
        ("pres", _) => Feature.CreateScene,
        ("song", "bring") => Feature.BringSong,
        ("song", _) => Feature.CreateScene,
        _ => null,
    };

    /// <summary>
    /// Every tier other than Creator, including undefined values, is shown with the Free name.
    /// </summary>
    public static string NameOf(Tier t) => t switch
    {
        Tier.Creator => Localization.Str.Tier_Creator,
        _ => Localization.Str.Tier_Free
    };
    /// <summary>
    /// Reading Current here resolves the plan if it is not cached, so calling Describe can run
    /// Resolve as a side effect.
    /// </summary>
    public static string Describe() => $"段 {(int)Current}（{NameOf(Current)}、{Source}）・枠 {PresSlots}・置き場 {StorageGb}GB・書き出し {ExportMaxSeconds:0} 秒まで・短い辺 {MaxShortSide}・透かし {(WatermarkForced ? "固定" : "入り切り")}";
}
