/*
 * Sends the device's subscription receipts to the receipt service and turns its answer into a
 * ticket. SyncAsync gathers either Google tokens or non-revoked Apple JWS strings, posts them
 * through PostAsync to account/sync, and parses the signed ticket from the reply. PostAsync
 * resolves its path against BaseUrl and folds transport failures into a Reply with Status 0. Reply
 * wraps the status, the parsed JSON body and any error text, and WithTicket attaches a returned
 * ticket and signature to another request body.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using NorroRia.Diagnostics;
using NorroRia.Presentation;

namespace NorroRia.Billing;

/// <summary>
/// 端末がストアから受け取った購読の印を、受付（<c>account/sync</c>）へ運ぶ。
/// </summary>
public static class Receipt
{
    /// <summary>本番の受付。</summary>
    public const string DefaultBase = "https://receipt.backend.example/v1/";

    /// <summary>account/sync に添える形式名。</summary>
    public const string SyncFormat = "evsalia-account-sync-1";

    /// <summary>
    /// 行き先＝環境変数 <c>EVSALIA_RECEIPT_BASE</c>・無ければ
    /// <see cref="DefaultBase"/>。末端の「/」はここで足す。
    /// </summary>
    public static Uri BaseUrl
    {
        get
        {
            var r = Environment.GetEnvironmentVariable("EVSALIA_RECEIPT_BASE");
            var b = r is { Length: > 0 } ? r : DefaultBase;
            // Without the trailing slash, new Uri(base, "account/sync") would replace the base's
            // last path segment instead of appending to it.
            return new Uri(b.EndsWith('/') ? b : b + "/"); // 末端の「/」——ここで足す
        }
    }

    /// <summary>
    /// POST して Reply を返す。繋がらない・時間切れは Status 0 と Error。
    /// 呼び手の取り消しだけは投げる。既定の時間切れは 30 秒。
    /// </summary>
    public static async Task<Reply> PostAsync(string path, JsonObject body,
        CancellationToken ct = default, TimeSpan? timeout = null)
    {
        try
        {
            // The linked source lets the timeout cancel the request while still honouring the
            // caller's token; only a caller cancellation is rethrown below, so a timeout becomes
            // Status 0.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(timeout ?? TimeSpan.FromSeconds(30));
            var u = new Uri(BaseUrl, path);
            using var req = new HttpRequestMessage(HttpMethod.Post, u)
            {
                Content = new StringContent(body.ToJsonString(), Encoding.UTF8),
            };
            req.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json")
            { CharSet = "utf-8" };
            req.Headers.UserAgent.ParseAdd("PocketActor-Receipt/1.0");
            using var resp = await PresFetch.Client.SendAsync(req, cts.Token);
            var text = await resp.Content.ReadAsStringAsync(cts.Token);
            JsonObject body2 = null;
            // A non-JSON or non-object body leaves Body null, but the status code is still
            // returned.
            try { body2 = JsonNode.Parse(text) as JsonObject; } catch { }
            return new Reply((int)resp.StatusCode, body2, null);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception e) { return new Reply(0, null, PresFetch.Inner(e)); }
    }

    /// <summary>
    /// 端末の購読の印（Apple の JWS・Google の token）を集めて受付へ送り、
    /// 署名付きの券を受け取る。印が無ければ送らず "no_purchase"。
    /// 受付が拒んだら reason にその code を返す。
    /// </summary>
    public static async Task<(PhoneTicket ticket, Reply reply, string reason)> SyncAsync(
        CancellationToken ct = default)
    {
        var apple = new JsonArray();
        var google = new JsonArray();
        // Play and Apple are exclusive branches: while Play is unavailable the Google array stays
        // empty, and only Apple entitlements can be sent.
        if (PlayBilling.Available)
        {
            try
            {
                foreach (var (token, product) in await PlayBilling.TokensAsync())
                    google.Add(new JsonObject
                    {
                        ["token"] = token, ["product_id"] = product,
                    });
            }
            catch (Exception e) { AppLog.Caught(e, "Receipt.Sync.Play"); }
        }
        else if (StoreEntitlements.AppliesHere)
        {
            try
            {
                // A null parse result counts as no entitlements, and empty or revoked JWS entries
                // are skipped; a failure is logged and leaves whatever was added so far.
                foreach (var ent in StoreProducts.ParseEntitlements(
                    await Task.Run(StoreKitBridge.Entitlements, ct), out _) ?? [])
                    if (ent.Jws.Length > 0 && !ent.Revoked) apple.Add(ent.Jws);
            }
            catch (Exception e) { AppLog.Caught(e, "Receipt.Sync"); }
        }
        if (apple.Count + google.Count == 0)
        {
            Console.WriteLine("[PcLink] 購読の印が無い（この端末で確かめられる購読が無い）");
            return (null, null, "no_purchase");
        }
        var r = await PostAsync("account/sync", new JsonObject
        {
            ["format"] = SyncFormat,
            ["device"] = TierTicket.DeviceId,
            ["apple"] = apple,
            ["google"] = google,
        }, ct);
        Console.WriteLine($"[PcLink] account/sync：{(r.Error != null ? "繋がらない " + r.Error : $"{r.Status} {r.Code}")}・印 {apple.Count + google.Count} 個");
        // Any non-Ok reply, including an unreachable service, returns the service's code, the HTTP
        // status or "offline" as the reason.
        if (!r.Ok) return (null, r, r.Code);
        if (google.Count > 0) StoreShop.LearnFromSync(r.Body);

        var ticketBySign = r.S("ticket");
        var sig = (r.Body?["signature"] as JsonObject);
        // A reply lacking a ticket or signature is reported by whether it carries an account
        // field: no account gives "no_account", otherwise "no_ticket".
        if (ticketBySign == null || sig == null)
        {
            return (null, r, r.Body?["account"] == null ? "no_account" : "no_ticket");
        }
        // The ticket string is parsed locally; on failure TierTicket.Parse's own reason is
        // returned, and success returns an empty reason.
        var tkt = TierTicket.Parse(Encoding.UTF8.GetBytes(ticketBySign), out var why);
        if (tkt == null) return (null, r, why);
        return (new PhoneTicket(ticketBySign, sig, tkt.Account, (int)tkt.Plan.Tier, tkt.Plan.PresSlots,
            tkt.Expires), r, "");
    }

    /// <summary>
    /// o に受付の券（ticket）と署名（signature）を足して返す。
    /// </summary>
    public static JsonObject WithTicket(this JsonObject o, string ticket, JsonObject signature)
    {
        o["ticket"] = ticket;
        o["signature"] = signature.DeepClone(); // JsonNode は親を一つしか持てないので写しを置く
        return o;
    }

    /// <summary>受付が返した署名付きの券。</summary>
    public sealed record PhoneTicket(string Ticket, JsonObject Signature, string Account,
        int Tier, int Slots, DateTimeOffset Expires);

    /// <summary>受付の答え。Status 0＝届く前に切れた。</summary>
    public sealed record Reply(int Status, JsonObject Body, string Error)
    {
        /// <summary>
        /// Ok needs all three: no transport error, HTTP 200 and a boolean ok of true in the body;
        /// e.g. status 200 with "ok": "true" as a string is not Ok.
        /// </summary>
        public bool Ok => Error == null && Status == 200
            && (Body?["ok"] as JsonValue)?.TryGetValue(out bool o) == true && o;
        /// <summary>
        /// 受付の code。無ければ Status、届かなかったら "offline"。
        /// </summary>
        public string Code => Body?["code"]?.GetValue<string>() ?? (Error == null ? Status.ToString() : "offline");
        /// <summary>
        /// Message falls back to the transport error, then to an empty string.
        /// </summary>
        public string Message => Body?["message"]?.GetValue<string>() ?? Error ?? "";
        public string S(string k) => (Body?[k] as JsonValue)?.TryGetValue(out string v) == true ? v : null;
        public int? I(string k) => (Body?[k] as JsonValue)?.TryGetValue(out int v) == true ? v : null;
    }
}
