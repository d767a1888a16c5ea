/*
 * Turns a pairing link into a pair ID and drives the service calls that preview, link, list and
 * unlink computers. Every call first gets a signed ticket through TicketAsync, which keeps one
 * cached ticket in a static field shared by all methods. It then wraps its JSON request with that
 * ticket through Receipt.WithTicket and posts it. Results come back as tuples whose Code is empty
 * on success and carries the service or ticket error code otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace NorroRia.Billing;

public static partial class PhoneLink
{
    public const string LinkFormat = "atoi-pc-link-1";

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this is true on iOS outside Mac Catalyst, or on
    /// Android.
    /// </summary>
    public static bool AppliesHere => OperatingSystem.IsIOS() && !OperatingSystem.IsMacCatalyst()
        || OperatingSystem.IsAndroid();

    /// <summary>`pocketactor://pc?p=P…`（`norroria://pc?p=P…` も受ける）。
    /// P + 10 桁を受ける。</summary>
    [GeneratedRegex("^(?:pocketactor|norroria)://pc/?\\?(?:.*&)?p=(P[0-9A-HJKMNP-TV-Z]{10})(?:&.*)?$", RegexOptions.IgnoreCase)]
    private static partial Regex LinkRe();

    /// <summary>
    /// Returns only the captured ID, "P" plus ten characters, and null for null input or any text
    /// that does not match.
    /// </summary>
    public static string? ParseLink(string? text)
    {
        var m = text is null ? null : LinkRe().Match(text.Trim());
        return m is { Success: true } ? m.Groups[1].Value : null;
    }

    /// <summary>
    /// A looser check than ParseLink: it tells a pc link apart from other text even when its p
    /// value is missing or malformed.
    /// </summary>
    public static bool IsPcLink(string? text) =>
        text is not null && Regex.IsMatch(text.Trim(), "^(?:pocketactor|norroria)://pc(?:/|\\?|$)", RegexOptions.IgnoreCase);

    // 有効なうち（残り 5 分超）は使い回し、切れそうなら取り直す。

    private static Receipt.PhoneTicket? _ticket;

    public static async Task<(Receipt.PhoneTicket? Ticket, string Code)> TicketAsync(bool fresh = false)
    {
        // A cached ticket is reused only while more than five minutes remain before it expires;
        // that path reports an empty code.
        if (!fresh && _ticket is { } t && t.Expires > DateTimeOffset.UtcNow.AddMinutes(5)) return (t, "");
        var (ticket, _, code) = await Receipt.SyncAsync();
        // The result is stored even when it is null, so a failed sync clears the cache and the
        // next call syncs again.
        _ticket = ticket;
        return (ticket, code);
    }

    /// <summary>中身は動かさず、繋いだらどうなるかだけ見る。</summary>
    public sealed record Preview(
        string Os, string OsName, string Check,
        bool Same, bool MoveNeeded, string? TakenLinked,
        int MovesLeft, string? NextMoveAt);

    private static Preview ReadPreview(Receipt.Reply r)
    {
        // With no body this returns null despite the non-nullable type, so callers may receive a
        // null Preview.
        if (r.Body is not { } b) return null!;
        var taken = b["taken"] as JsonObject;
        return new(
            r.S("os") ?? "", r.S("os_name") ?? "", r.S("check") ?? "",
            b["same"]?.GetValue<bool>() ?? false,
            b["move_needed"]?.GetValue<bool>() ?? false,
            taken?["linked"]?.GetValue<string>(),
            r.I("moves_left") ?? 0, r.S("next_move_at"));
    }

    public static async Task<(Preview? Preview, string Code)> PreviewAsync(string pairId)
    {
        var (ticket, code) = await TicketAsync();
        if (ticket is null) return (null, code);
        // Tiers below 1 are refused locally with "not_creator" before any request is sent.
        if (ticket.Tier < 1) return (null, "not_creator");

        var body = Receipt.WithTicket(
            new JsonObject { ["format"] = LinkFormat, ["pair_id"] = pairId, ["dry"] = true },
            ticket.Ticket, ticket.Signature);
        var r = await Receipt.PostAsync("pc/link", body);
        Console.WriteLine($"[PcLink] つなぐ前の中身：{(r.Error is null ? $"{r.Status} {r.Code}・{r.S("os")}・{r.S("check")}・移す {r.Body?["move_needed"]}・あと {r.I("moves_left")} 回" : "繋がらない " + r.Error)}");
        return r.Ok ? (ReadPreview(r), "") : (null, r.Code);
    }

    /// <summary>つなぐ。<paramref name="move"/> が true なら移すことも頼む。</summary>
    public static async Task<(bool Ok, string Code, Preview? Preview, bool Moved)> LinkAsync(
        string pairId, bool move)
    {
        var (ticket, code) = await TicketAsync();
        if (ticket is null) return (false, code, null, false);

        var body = Receipt.WithTicket(
            new JsonObject { ["format"] = LinkFormat, ["pair_id"] = pairId },
            ticket.Ticket, ticket.Signature);
        // The move key is added only when requested, so a plain link sends no move field at all.
        if (move) body["move"] = true;
        var r = await Receipt.PostAsync("pc/link", body);
        Console.WriteLine($"[PcLink] つなぐ（移す {move}）：{(r.Error is null ? $"{r.Status} {r.Code}・{r.S("os")}・移した {r.Body?["moved"]}・あと {r.I("moves_left")} 回" : "繋がらない " + r.Error)}");
        // The preview is read even when the call fails, so a failure can still return fields from
        // an error body.
        return (r.Ok, r.Ok ? "" : r.Code, ReadPreview(r),
            r.Body?["moved"]?.GetValue<bool>() ?? false);
    }

    public sealed record LinkedPc(string Os, string OsName, string? Linked, int MovesUsed, int MovesLeft);

    public static async Task<(List<LinkedPc>? Pcs, string Code)> ListAsync()
    {
        var (ticket, code) = await TicketAsync();
        if (ticket is null) return (null, code);

        var r = await Receipt.PostAsync("pc/list",
            Receipt.WithTicket(new JsonObject(), ticket.Ticket, ticket.Signature));
        // A failed call or a body without a "pcs" array both yield null with the reply's code.
        if (!(r.Ok && r.Body?["pcs"] is JsonArray arr))
            return (null, r.Code);

        // Entries that are not objects are skipped. TryGetValue turns a JSON null or non-string
        // "linked" into null instead of throwing.
        var pcs = arr.OfType<JsonObject>().Select(o => new LinkedPc(
            o["os"]?.GetValue<string>() ?? "", o["os_name"]?.GetValue<string>() ?? "",
            (o["linked"] as JsonValue)?.TryGetValue<string>(out var l) == true ? l : null,
            o["used"]?.GetValue<int>() ?? 0, o["left"]?.GetValue<int>() ?? 0)).ToList();

        Console.WriteLine("[PcLink] つながっている PC：" + string.Join("・", pcs.Select(
            x => $"{x.OsName} {(x.Linked is null ? "なし" : x.Linked)}（移した {x.MovesUsed}）")));
        return (pcs, "");
    }

    public static async Task<(bool Ok, string Code)> UnlinkAsync(string os)
    {
        var (ticket, code) = await TicketAsync();
        if (ticket is null) return (false, code);

        var body = Receipt.WithTicket(
            new JsonObject { ["os"] = os }, ticket.Ticket, ticket.Signature);
        var r = await Receipt.PostAsync("pc/unlink", body);
        Console.WriteLine($"[PcLink] {os} を外す：{(r.Error is null ? $"{r.Status} {r.Code}・{r.I("removed")} 件" : "繋がらない " + r.Error)}");
        return (r.Ok, r.Ok ? "" : r.Code);
    }
}
