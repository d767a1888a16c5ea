/*
 * Checks, before a received pack is installed or opened, whether its bundled signature is still
 * current by posting the SHA-256 of its manifest to the receipt service. AskAsync does the asking
 * and returns an Answer. AskForZipAsync feeds it from a zip before installing, while
 * RefreshInstalledAsync feeds it from an installed folder, swaps in a verified newer signature and
 * calls Remember. Remember and Read share the sig_current.json file in each pack's folder, which
 * holds the last check time and any withdrawal mark; RevokedOf reads that mark. Every failure
 * falls back to the bundled signature.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.IO.Compression;
using NorroRia.Billing;
using NorroRia.Diagnostics;

namespace NorroRia.Presentation;

/// <summary>
/// 受け取った包みの署名の最新性を、受付の版照会（manifest の SHA-256）で確かめる。
/// 受付が新しい署名をくれればそれに替え、作者が止めた／中身を替えた包みは印を記録する。
/// 繋がらない・通らない時は包みの中の署名のまま進む。
/// </summary>
public static class PresSignCurrent
{
    /// <summary>版照会の合図。</summary>
    public const string Format = "evsalia-qr-current-1";

    /// <summary>記録の名前（受け取った包みの置き場の中）。</summary>
    public const string StateFile = "sig_current.json";

    /// <summary>同じ包みを開くたびに受付に出ない：日に一度。</summary>
    public static readonly TimeSpan Every = TimeSpan.FromDays(1);

    /// <summary>受付に聞く時の待ち時間。</summary>
    public static readonly TimeSpan Timeout = TimeSpan.FromSeconds(6);

    private static void Log(string m)
    {
        Console.WriteLine("[PresSign] " + m);
    }

    /// <summary>
    /// manifest の SHA-256 で受付に今の署名を聞く。<paramref name="sig"/> は包みの中の署名 JSON、
    /// <paramref name="manifestBytes"/> は包みの manifest。
    /// </summary>
    public static async Task<Answer> AskAsync(byte[] manifestBytes, byte[]? sig, CancellationToken ct = default)
    {
        // When ShouldAsk refuses, Asked is false, so Remember writes nothing and the next open
        // asks again.
        if (!ShouldAsk(sig, out var why))
            return new Answer(null, null, false, "聞かない（" + why + "）");

        // The hash is sent as 64 lowercase hex characters, so the service matches on the exact
        // manifest bytes.
        var manifestHash = Convert.ToHexString(SHA256.HashData(manifestBytes)).ToLowerInvariant();
        var r = await Receipt.PostAsync("qr/current", new JsonObject
        {
            ["format"] = Format,
            ["manifest_sha256"] = manifestHash,
        }, ct, Timeout);

        // kind matters only below, to tell a replaced pack (a 404 for a service signature) from
        // other 404s.
        var kind = Peek(sig)!.Value.kind; // ShouldAsk で読めている
        // A transport error still counts as asked, so the check time is recorded and
        // RefreshInstalledAsync waits a day before trying again.
        if (r.Error != null)
            return new Answer(null, null, true, "繋がらない（" + r.Error + "）→ 包みの中の署名のまま");

        if (r.Ok && r.Body?["signature"] is JsonObject sigObj)
        {
            // The service's signature is reserialized with a trailing newline. These exact bytes
            // are verified here and later written as signature.json, so what is stored is what was
            // checked.
            var fresh = System.Text.Encoding.UTF8.GetBytes(
                sigObj.ToJsonString() + "\n");
            // A replacement is accepted only if it verifies against this same manifest at the
            // current time; otherwise the bundled one stays.
            var v = PresSign.Verify(manifestBytes, fresh, PresSign.Now);
            if (v.Refused != null)
                return new Answer(null, null, true, "受付の新しい署名が通らない（" + v.Refused.Code + "）→ 包みの中の署名のまま");
            return new Answer(fresh, null, true, $"新しい署名（期限 {PresSign.Iso(v.Info!.Expires)}・{r.S("qr_id")}）");
        }

        if (r.Status == 410 && r.Code == "stopped")
            return new Answer(null, "stopped", true, "作った人が QR を止めた");
        // A 404 means replaced only for service-issued signatures; an org-issued pack getting the
        // same answer falls through and keeps its signature.
        if (r.Status == 404 && r.Code == "unknown" && kind == "service")
            return new Answer(null, "replaced", true, "作った人が中身を替えた前の包み");
        return new Answer(null, null, true, $"受付 {r.Status} {r.Code} → 包みの中の署名のまま");
    }

    /// <summary>署名の chain から発行元の種類と根の発行者を読む。読めない署名は null。</summary>
    internal static (string kind, string issuer)? Peek(byte[]? sig)
    {
        if (sig == null) return null;
        try
        {
            // The chain must hold exactly two entries: kind comes from the first and issuer from
            // the second. Missing fields become empty strings, and ShouldAsk then rejects an empty
            // kind as neither service nor org.
            if (JsonNode.Parse(sig) is not JsonObject o || o["chain"] is not JsonArray c || c.Count != 2) return null;
            return (c[0]?["kind"]?.GetValue<string>() ?? "", c[1]?["issuer"]?.GetValue<string>() ?? "");
        }
        catch { return null; }
    }

    // 検査が off、署名が無い・読めない、発行元が service/org でない、
    // 試しの根なのに受付の住所が本番のまま — のどれかなら聞かない。
    private static bool ShouldAsk(byte[]? sig, out string why)
    {
        why = "";
        if (PresSign.CurrentMode == PresSign.Mode.Off)
        { why = "検査の口が off"; return false; }
        var p = Peek(sig);
        if (p == null) { why = "署名が無い・読めない"; return false; }
        if (p.Value.kind is not ("service" or "org"))
        { why = "発行元の種類 " + p.Value.kind; return false; }
        // A non-production root is asked about only when the receipt base address has been
        // changed, so test-signed packs never reach the default service.
        if (!PresSign.IsProductionRoot(p.Value.issuer) && !ReceiptOverridden)
        { why = "試しの根で、受付の住所が本番のまま"; return false; }
        return true;
    }

    /// <summary>
    /// True whenever Receipt.BaseUrl differs from the built-in address.
    /// </summary>
    private static bool ReceiptOverridden => Receipt.BaseUrl.AbsoluteUri != Receipt.DefaultBase;

    /// <summary>
    /// 置く前に聞く：zip の中の manifest と署名を読んで受付に聞く。
    /// 検査が off の時・manifest が読めない時は null。
    /// </summary>
    public static async Task<Answer?> AskForZipAsync(string zipPath)
    {
        if (PresSign.CurrentMode == PresSign.Mode.Off) return null;
        byte[] manifest;
        byte[]? sig = null;
        try
        {
            using var za = ZipFile.OpenRead(zipPath);
            var me = za.GetEntry("manifest.json");
            // A missing or oversized manifest gives null. A missing or oversized signature only
            // leaves sig null, and AskAsync then answers without asking.
            if (me == null || me.Length > 16777216L) return null;
            manifest = ReadEntry(me);
            var se = za.GetEntry("signature.json");
            if (se != null && se.Length <= 65536L) sig = ReadEntry(se);
        }
        catch { return null; }
        var a = await AskAsync(manifest, sig);
        Log("置く前に今の署名を聞いた：" + a.Note);
        return a;
    }

    internal static byte[] ReadEntry(ZipArchiveEntry e)
    {
        using var s = e.Open();
        using var m = new MemoryStream();
        s.CopyTo(m);
        return m.ToArray();
    }

    /// <summary>
    /// 答えを記録する：<b>いつ聞いたか／作者の撤回</b>（聞かなかった回は何もしない）。
    /// </summary>
    public static void Remember(string recvDir, Answer a)
    {
        // Unasked answers leave the file untouched, so the previous check time still governs the
        // daily limit.
        if (a == null || !a.Asked) return;
        try
        {
            var o = new JsonObject { ["checked"] = PresSign.Iso(PresSign.Now) };
            // A fresh signature clears any withdrawal mark; otherwise the new mark wins, else the
            // stored one carries over. For example, with "stopped" stored, an answer with neither
            // Fresh nor Revoked keeps "stopped", while an answer with Fresh drops it.
            var keep = a.Fresh == null ? a.Revoked ?? Read(recvDir)?["revoked"]?.GetValue<string>() : null;
            if (keep != null) o["revoked"] = keep;
            // A failed write is only logged, so recording never stops installing or opening.
            File.WriteAllText(Path.Combine(recvDir, StateFile), o.ToJsonString());
        }
        catch (Exception e) { AppLog.Caught(e, "PresSignCurrent.Remember"); }
    }

    private static JsonObject? Read(string recvDir)
    {
        try
        {
            var f = Path.Combine(recvDir, StateFile);
            // A missing, unreadable or non-object file all read as null, meaning never checked and
            // not withdrawn.
            return File.Exists(f) ? JsonNode.Parse(File.ReadAllText(f)) as JsonObject : null;
        }
        catch { return null; }
    }

    /// <summary>作者が撤回済みと分かった包みの印（無ければ null）。</summary>
    public static string? RevokedOf(string key) => Read(Path.Combine(PresPack.ReceivedDir, key))?["revoked"]?.GetValue<string>();

    /// <summary>
    /// 開く前に、置いてある包みの署名を受付に聞き直す。新しい署名があれば置き換える。
    /// 一日に一度まで。<paramref name="force"/> なら一日の境を飛ばして聞く。
    /// </summary>
    public static async Task<Answer?> RefreshInstalledAsync(string key, bool force = false)
    {
        var dir = Path.Combine(PresPack.ReceivedDir, key);
        var mf = Path.Combine(dir, "manifest.json");
        var sp = Path.Combine(dir, "signature.json");
        if (PresSign.CurrentMode == PresSign.Mode.Off || !File.Exists(mf)) return null;
        if (!force)
        {
            var last = Read(dir)?["checked"]?.GetValue<string>();
            // A stored time without an offset is taken as UTC. For example, a check 10 hours ago
            // is under Every and skips the request, while one 25 hours ago asks again.
            if (last != null && DateTimeOffset.TryParse(last, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal, out var t)
                && PresSign.Now - t < Every)
                return null; // 今日はもう聞いた
        }
        var manifest = await File.ReadAllBytesAsync(mf);
        var sig = File.Exists(sp) ? await File.ReadAllBytesAsync(sp) : null;
        var a = await AskAsync(manifest, sig);
        if (a.Fresh is { } fresh) // 撤回の印だけ（a.Revoked）は署名を動かさないので保存しない
        {
            // Writing to a .tmp file and then moving it over the old one avoids leaving a
            // half-written signature.json if the write fails.
            await File.WriteAllBytesAsync(sp + ".tmp", fresh); File.Move(sp + ".tmp", sp, true);
        }
        // This runs after the swap, so a check time is recorded only once the new signature is on
        // disk.
        Remember(dir, a);
        Log("開く前に今の署名を聞いた（" + key + "）：" + a.Note);
        return a;
    }

    /// <summary>聞いた答え。封筒・撤回の印・聞いたか・語り。</summary>
    /// <param name="Fresh">受付がくれた、検査を通った封筒（UTF-8 JSON）。null なら手元のをそのまま。</param>
    /// <param name="Revoked">作者が止めた（"stopped"）か中身を替えた（"replaced"）の印。</param>
    /// <param name="Asked">受付に聞きに行った。false（検査が off・署名が無い・聞く種類でない）なら聞いていない。</param>
    public sealed record Answer(byte[]? Fresh, string? Revoked, bool Asked, string Note);
}
