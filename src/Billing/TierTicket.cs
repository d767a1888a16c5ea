/*
 * Reads, verifies and stores a signed, time-limited tier ticket kept as two files in the app data
 * billing folder. Load reads both files and passes the bytes to Check. Check applies a size cap,
 * verifies the detached signature with PresSign before any parsing, lets Parse turn the JSON into
 * a Ticket, and then tests expiry, device and kind. Save runs the same Check on incoming text
 * before writing anything, and Remove deletes both files. Every refusal returns null and puts a
 * readable reason in why. Because ReviewEntryTest is false, AppliesHere reduces to IsPc, so
 * tickets are only looked at on Windows and Mac Catalyst.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using NorroRia.Presentation;

namespace NorroRia.Billing;

/// <summary>
/// 期限付きの段の札。検算抽出器が置いた札と署名を読み、署名・期限・機材・種類を確かめる
/// （読むだけで、置くのは <see cref="Save"/> で検算が通った物だけ）。
/// 開くのは「パソコン」の版に限る（<see cref="AppliesHere"/>）。
/// </summary>
public static partial class TierTicket
{
    public const string Format = "atoi-tier-ticket-1";  // 段が一つだった時代の形式（読むのだけ）
    public const string Format2 = "atoi-tier-ticket-2";  // 段と枠を分けた形式
    public const string SigFormat = "atoi-tier-sig-1";
    public const string HashField = "ticket_sha256";
    /// <summary>
    /// Applied to the ticket bytes in Check before the signature is verified.
    /// </summary>
    public const int MaxBytes = 16 * 1024;   // 抽出器の板と同じ

    private static string? _device;   // 相方の個体名（読んだ後の写し）

    /// <summary>この版が札を見に行くか（パソコンの版）。</summary>
    public static bool AppliesHere => IsPc || ReviewEntryTest;

    /// <summary>プロセスの説明がパソコンか（Windows・Mac Catalyst）。</summary>
    public static bool IsPc => OperatingSystem.IsWindows() || OperatingSystem.IsMacCatalyst();

    /// <summary>札の OS 欄と同じ綴りのパソコンの OS 名（<c>"windows"</c> / <c>"mac"</c>、それ以外は空）。</summary>
    public static string PcOs => OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacCatalyst() ? "mac" : "";

    /// <summary>審査用の入口は切ってある。</summary>
    private static bool ReviewEntryTest => false;

    /// <summary>この版が受け取れる札の種類か。</summary>
    internal static bool KindAppliesHere(Ticket t, out string why)
    {
        why = "";
        // A "pc" ticket needs a PC build and an Os field that matches PcOs exactly, so a ticket
        // with os "mac" is refused on Windows with the other-OS reason.
        if (t.Kind == "pc")   // 機材ごとの札
        {
            if (!IsPc) { why = "PC の札はパソコンだけ"; return false; }
            if (t.Os != PcOs) { why = $"ほかの OS の PC の札（{t.Os}）"; return false; }
            return true;
        }
        // A "review" ticket is accepted only on Windows. Any other kind, including the empty
        // string from a missing field, is refused with the kind named in why.
        if (t.Kind == "review" && (OperatingSystem.IsWindows() || ReviewEntryTest)) return true;
        why = t.Kind == "review" ? "審査用の札は Windows だけ" : $"この版では使わない札（{t.Kind}）";
        return false;
    }

    private static string Dir => Path.Combine(Microsoft.Maui.Storage.FileSystem.AppDataDirectory, "billing");
    internal static string TicketPath => Path.Combine(Dir, "ticket.json");
    internal static string SigPath => Path.Combine(Dir, "ticket.sig.json");
    internal static string DevicePath => Path.Combine(Dir, "device_id");   // 札の相方

    /// <summary>回帰テスト用に、相方の個体名を再読みさせる。</summary>
    internal static void ForgetDeviceForCheck() => _device = null;

    /// <summary>置いた札（の写し）を見る。どれかが欠けたり、どれかで切れていたら無い（＝規定のまま）。</summary>
    public static Ticket? Load(DateTimeOffset now, out string why)
    {
        why = "";
        if (!AppliesHere) { why = "この版では札を見ない"; return null; }
        try
        {
            // Both files must exist; a ticket without its signature, or a signature without its
            // ticket, counts as no ticket.
            if (!File.Exists(TicketPath) || !File.Exists(SigPath))
            {
                why = "札が無い";
                return null;
            }
            var bytes = File.ReadAllBytes(TicketPath);
            var sig = File.ReadAllBytes(SigPath);
            return Check(bytes, sig, now, out why);
        }
        catch (Exception ex)
        {
            // A read or check exception becomes a refusal that names only the exception type.
            why = "札を読めない（" + ex.GetType().Name + "）";
            return null;
        }
    }

    /// <summary>バイトと署名を渡されたら、署名を確かめてから札を解き、期限・機材・種類を確かめる。</summary>
    public static Ticket? Check(byte[] bytes, byte[] sig, DateTimeOffset now, out string why)
    {
        why = "";
        // Oversized input is refused before any signature or JSON work is done.
        if (bytes.Length > MaxBytes) { why = "札が大きすぎる"; return null; }
        // The signature is verified over the raw bytes before Parse runs, so content that fails
        // verification is never parsed; the result's Info supplies the signature expiry used
        // below.
        var verified = PresSign.VerifyDetached(SigFormat, HashField, "札", bytes, sig, now);
        var refusal = verified.Refused;
        if (refusal is not null) { why = $"署名が通らない（{refusal.Code}：{refusal.Message}）"; return null; }
        var t = Parse(bytes, out why);
        if (t is null) return null;
        // A ticket may not outlive its signature: if the ticket expires after the signature's own
        // expiry, it is refused even when both are still current.
        if (t.Expires > verified.Info.Expires) { why = "札の期限が署名の期限より後"; return null; }
        // Because the test is >=, the exact expiry instant already counts as expired.
        if (now >= t.Expires) { why = $"札の期限が切れた（{t.Expires:yyyy-MM-dd HH:mm}Z）"; return null; }
        // The ticket's Device must match DeviceId exactly, including case.
        if (!string.Equals(t.Device, DeviceId, StringComparison.Ordinal)) { why = "札はほかの PC の物"; return null; }
        if (!KindAppliesHere(t, out why)) return null;
        return t;
    }

    /// <summary>札の本文を読む。
    /// 一の字（<see cref="Format"/>）は段の番号から<see cref="Plan"/>を写し、二の字（<see cref="Format2"/>）は
    /// 段・枠・置き場を読む。</summary>
    internal static Ticket? Parse(byte[] bytes, out string why)
    {
        why = "";
        JsonObject? o;
        // Invalid JSON and a top-level value that is not an object both end here.
        try { o = JsonNode.Parse(bytes) as JsonObject ?? throw new FormatException(); }
        catch { why = "札の形が違う"; return null; }
        string S(string n) => (o![n] as JsonValue)?.TryGetValue<string>(out var v) == true ? v! : "";
        int? I(string n) => (o![n] as JsonValue)?.TryGetValue<int>(out var v) == true ? v : (int?)null;
        if (S("format") is not (Format or Format2)) { why = $"札の形式が違う（{S("format")}）"; return null; }
        // expires must be a UTC time in exactly this seconds-precision form ending in Z; anything
        // else is refused.
        if (!DateTimeOffset.TryParseExact(S("expires"), "yyyy-MM-dd'T'HH:mm:ss'Z'",
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var exp))
        { why = "札の期限の形が違う"; return null; }
        // issued is optional: if it is missing or malformed, iss keeps its default value and
        // parsing continues.
        DateTimeOffset.TryParseExact(S("issued"), "yyyy-MM-dd'T'HH:mm:ss'Z'",
            System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var iss);
        if (S("format") == Format)
        {
            // Format 1 keeps the raw tier number as LegacyTier and takes its Plan from
            // Plan.FromLegacy; a number that FromLegacy does not map is refused.
            if (I("tier") is not int tr || Plan.FromLegacy(tr) is not Plan fromLegacy) { why = "札の段が違う"; return null; }
            return new Ticket(fromLegacy, tr, S("kind"), S("device"), S("review_id"), iss, exp);
        }
        // Format 2 needs tier 0 or 1 and integer slots, org_slots and storage_gb; if any one is
        // missing, the ticket is refused.
        if (I("tier") is int t2 && t2 is 0 or 1 && I("slots") is int pc && I("org_slots") is int ios && I("storage_gb") is int st) { } else { why = "札の段・枠・置き場が無い"; return null; }
        // slots must be 0..4 and org_slots 0..10000. Tier 1 must come with at least one slot and
        // tier 0 with none, so tier 1 with slots 0 is refused.
        if (pc < 0 || pc > 4 || ios < 0 || ios > 10000 || (t2 == 1) != pc >= 1) { why = "札の枠の数が違う"; return null; }
        // Creator gets slots plus org_slots capped at 10000 (for example, 2 and 5 give 7), and
        // Free gets 0; storage_gb passes through unchanged and Plan.IsValid then judges it.
        var plan = t2 == 1 ? new Plan(Tier.Creator, Math.Min(pc + ios, 10000), st) : new Plan(Tier.Free, 0, st);
        if (!plan.IsValid) { why = "札の置き場の大きさが違う"; return null; }
        var acc = S("account");
        // The account must be PA- followed by two hyphen-separated groups of four digits or
        // capital letters, excluding I, L, O and U.
        if (!System.Text.RegularExpressions.Regex.IsMatch(acc, "^PA-[0-9A-HJKMNP-TV-Z]{4}-[0-9A-HJKMNP-TV-Z]{4}$")) { why = "札の購読の番号の形が違う"; return null; }
        // Format 2 tickets carry LegacyTier -1 and an empty ReviewId.
        return new Ticket(plan, -1, S("kind"), S("device"), "", iss, exp, Format2, acc, S("os"));
    }

    /// <summary>検算が通った本文と署名を置く（一時ファイルへ書いてから差し替える）。</summary>
    public static Ticket? Save(string ticketText, string sigJson, DateTimeOffset now, out string why)
    {
        var bytes = Encoding.UTF8.GetBytes(ticketText);
        var sig = Encoding.UTF8.GetBytes(sigJson);
        // The same Check that Load uses runs first, so text that would fail on reading is never
        // written.
        var t = Check(bytes, sig, now, out why);
        if (t is null) return null;
        try
        {
            Directory.CreateDirectory(Dir);
            // Both files are written to .tmp names first, so a partly written file never sits at
            // the final path; each is then moved over the old one.
            File.WriteAllBytes(TicketPath + ".tmp", bytes);
            File.WriteAllBytes(SigPath + ".tmp", sig);
            File.Move(TicketPath + ".tmp", TicketPath, overwrite: true);
            File.Move(SigPath + ".tmp", SigPath, overwrite: true);
            return t;
        }
        catch (Exception ex)
        {
            why = "札を置けない（" + ex.GetType().Name + "）";
            return null;
        }
    }

    /// <summary>消す。無いことは、そのままでよいこと（どちらも）。</summary>
    public static void Remove()
    {
        foreach (var p in new[] { TicketPath, SigPath })
        {
            // Each delete is attempted on its own and its failure is ignored, so one stuck file
            // does not stop the other from being removed.
            try { File.Delete(p); } catch { }
        }
    }

    /// <summary>読み解いた札の本文。</summary>
    public sealed record Ticket(
        Plan Plan, int LegacyTier, string Kind, string Device, string ReviewId, DateTimeOffset Issued, DateTimeOffset Expires, string Format = TierTicket.Format,
        string Account = "", string Os = "");
}
