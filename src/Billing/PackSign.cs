/*
 * Gets a remote signature for a package zip's manifest hash, writes it into the zip, and keeps a
 * local map from scenes to their QR codes. SignAsync, ListAsync and StopAsync all send their
 * request through PostWithTicketAsync. That method gets a ticket from TicketAsync, posts the
 * request, and on a first 401 ticket rejection fetches a fresh ticket and posts once more. The
 * phone route caches its store ticket in _phone. The PC route reads whatever ticket PcLink holds
 * and refreshes it when it is stale. Store serialises every read-modify-write of qr_map.json
 * behind one lock.
 */
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using NorroRia.Diagnostics;
using NorroRia.Presentation;

namespace NorroRia.Billing;

/// <summary>
/// 包みに封を押し、その QR に貼る。
///
/// 受付の qr/sign に <b>manifest の sha256</b> と<b>ラベル</b>を送り、```atoi-qr-1``` の署名を貰う。
/// スマートフォンはストアの札で、PC はスマートフォンから譲られた札で頼む。
/// </summary>
public static class PackSign
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public const string QrFormat = "atoi-qr-1";

    /// <summary>ラベルの上限（Rune 数）</summary>
    public const int MaxLabel = 40;

    /// <summary>
    /// Cached store ticket, used only on the phone route; it is cleared when a sync fails or when
    /// ForgetTicket is called.
    /// </summary>
    static Tk _phone;

    // ---- 「つかない」の診断ログ ----
    static void Log(string m) => Console.WriteLine("[PackSign] " + m);

    /// <summary>いまの端末が札を得る経路（ログ用）</summary>
    public static string Route => UsePhoneRoute ? "phone" : "pc";

    static bool UsePhoneRoute => !TierTicket.IsPc;   // PC 以外はストアの札で頼む

    /// <summary>
    /// 札を捨てる。次に要る時に取り直す。
    /// </summary>
    internal static void ForgetTicket() => _phone = null;

    /// <summary>
    /// 受付に添える札を得る。期限まで 5 分を切っていれば（または fresh なら）取り直す。
    /// 得られない時は Tk が null で、Stage にその理由、Detail に画面向けの文言が入る。
    /// </summary>
    static async Task<(Tk Tk, string Stage, string Detail)> TicketAsync(bool fresh, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;
        if (UsePhoneRoute)
        {
            // The cache is reused only while at least five minutes remain, so a ticket expiring in
            // four minutes is fetched again before sending.
            if (!fresh && _phone is { } cached && cached.Expires > now.AddMinutes(5))
                return (cached, "", "");
            var (pt, reply, code) = await Receipt.SyncAsync(ct);
            if (pt == null)
            {
                _phone = null;
                // Transport errors and 5xx replies become the "offline" stage, so the screen can
                // tell a network problem from a missing entitlement.
                if (reply?.Error != null || reply != null && reply.Status >= 500)
                    return (null, "offline", reply.Message);
                // The three purchase-related codes collapse to "not_creator", and other codes pass
                // through unchanged; the detail falls back to the code itself when the reply
                // carries no message.
                return (null, code is "no_purchase" or "no_account" or "no_ticket" ? "not_creator" : code, reply?.Message ?? code);
            }
            return (_phone = new Tk(pt.Ticket, pt.Signature, pt.Expires, "store"), "", "");
        }

        var pc = PcLink.RawPcTicket();
        if (pc == null)
        {
            // With no PC ticket, a loaded review-kind ticket gets its own stage, so a reviewer is
            // not told to link a phone.
            var t = TierTicket.Load(now, out _);
            if (t != null && t.Kind == "review")
                return (null, "review", "審査用の札では受付に署名を頼めない");
            return (null, "no_link", "この PC はスマートフォンとつながっていない");
        }
        // The same five-minute margin as the phone route applies here, and fresh forces a refresh
        // even when the ticket is still valid.
        if (fresh || pc.Value.Item3.Expires <= now.AddMinutes(5))
        {
            var msg = await PcLink.RefreshAsync("包みの署名");
            Log("PC の札を出し直した：" + msg);
            pc = PcLink.RawPcTicket();
            if (pc == null) return (null, "not_creator", msg);
            // After a refresh, a ticket that is still expired counts as offline only when the
            // refresh message starts with the no-connection wording; otherwise the stage is
            // ticket_expired.
            if (pc.Value.Item3.Expires <= now)
                return (null, msg.StartsWith("繋がらない", StringComparison.Ordinal) ? "offline" : "ticket_expired", msg);
        }
        return (new Tk(pc.Value.Item1, pc.Value.Item2, pc.Value.Item3.Expires, "pc"), "", "");
    }

    /// <summary>
    /// 包みの manifest に署名を貰う。
    /// <list type="bullet">
    /// <item>qrId も pool も null → 新しい QR</item>
    /// <item>pool だけ → その pool に新しい QR</item>
    /// <item>qrId → その QR の署名を出し直す</item>
    /// </list>
    /// </summary>
    public static async Task<Result> SignAsync(string manifestSha, string qrId, string label, string pool = null, CancellationToken ct = default)
    {
        var body = new JsonObject
        {
            ["format"] = QrFormat,
            ["manifest_sha256"] = manifestSha,
        };
        // qrId wins over pool, so a re-sign request never carries a pool.
        if (qrId != null) body["qr_id"] = qrId;
        else if (pool != null) body["pool"] = pool;
        // An empty or all-whitespace label is left out of the request entirely, rather than sent
        // empty.
        if (CleanLabel(label) is { } clean) body["label"] = clean;
        // 札の期限が近ければ取り直してから頼む
        var (r, stage, dg) = await PostWithTicketAsync("qr/sign", body, ct);
        Log($"qr/sign（{Route}・{qrId ?? "新しい QR"}）：{ (r == null ? stage + " " + dg : $"{r.Status} {r.Code}・{r.S("qr_id")}・期限 {r.S("expires")}") }");
        if (r == null) return new(stage, dg);                            // 札が要る／札がない／つないでみて答えがない
        // Success needs all three: an Ok reply, a qr_id and a signature object. Created and
        // Replaced are true only when the body holds a literal true.
        if (r.Ok && r.S("qr_id") is { } id && (r.Body?["signature"] as JsonObject) is { } sig)
            return new("", "", id, r.S("pool"), ParseTime(r.S("expires")), sig, Created: r.Body?["created"]?.GetValue<bool>() == true, Replaced: r.Body?["replaced"]?.GetValue<bool>() == true);
        // On failure the caller gets the mapped code, the server message, the qrId it passed, and
        // the slot counts from the reply, so the screen can show how full the quota is.
        return new(CodeOf(r), r.Message, qrId, Slots: r.I("slots") ?? 0, Used: r.I("used") ?? 0);
    }

    /// <summary>
    /// 札を添えて POST。<c>401/ticket</c>／<c>401/ticket_expired</c> が返ったら、札を取り直して 1 回だけやり直す。
    /// </summary>
    static async Task<(Receipt.Reply R, string Stage, string Detail)> PostWithTicketAsync(string path, JsonObject body, CancellationToken ct)
    {
        for (int attempt = 0; attempt < 2; attempt++)
        {
            var (tk, stage, detail) = await TicketAsync(fresh: attempt > 0, ct);
            if (tk == null) return (null, stage, detail);
            // Each attempt attaches the ticket to a deep copy of body, so the retry starts from
            // the body exactly as the caller built it.
            var r = await Receipt.PostAsync(path, Receipt.WithTicket((JsonObject)body.DeepClone(), tk.Text, tk.Sig), ct);
            // Only the first attempt may retry. On the second attempt any reply, even another 401,
            // is returned as is.
            if (r.Status == 401 && attempt == 0 && r.Code is "ticket" or "ticket_expired")
                Log(path + "：札が通らない（" + r.Code + "）→ 取り直して 1 回だけやり直す");
            else return (r, "", "");
        }
        return (null, "ticket", "札を取り直しても通らない");
    }

    /// <summary>
    /// Transport errors, 5xx replies and signing-key failures all map to "offline"; every other
    /// server code is returned to the caller unchanged.
    /// </summary>
    static string CodeOf(Receipt.Reply r) => r.Error != null || r.Status >= 500 || r.Code is "no_sign_key" or "bad_sign_key" or "error" ? "offline" : r.Code;

    /// <summary>
    /// QR に付けるラベルを整える。制御文字を空白にし、MaxLabel（Rune 数）までを書記素単位で切る。
    /// </summary>
    public static string CleanLabel(string s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        // Control characters become spaces rather than being removed, so words on either side of a
        // newline stay apart.
        var t = new string(s.Trim().Select(c => char.IsControl(c) ? ' ' : c).ToArray());   // 制御文字は空白に
        var e = StringInfo.GetTextElementEnumerator(t);
        var b = new StringBuilder();
        int n = 0;
        // The label is cut at whole text elements. With a 39-rune prefix, a following element made
        // of several runes would push past 40, so it is dropped entirely and the loop stops; 45
        // plain letters keep exactly 40.
        while (e.MoveNext() && n < MaxLabel)
        {
            var te = (string)e.Current;
            if (n + te.EnumerateRunes().Count() > MaxLabel) break;
            b.Append(te); n += te.EnumerateRunes().Count();
        }
        // Trimming again removes spaces left at the cut or produced from trailing control
        // characters; a result that ends up empty is returned as null.
        var r = b.ToString().Trim();
        return r.Length > 0 ? r : null;
    }

    /// <summary>受付から、自分の枠・QR・法人の一覧を引く</summary>
    public static async Task<ListResult> ListAsync(CancellationToken ct = default)
    {
        var (r, stage, detail) = await PostWithTicketAsync("qr/list", new JsonObject(), ct);
        if (r == null) return new(stage, detail);
        if (!r.Ok) return new(CodeOf(r), r.Message);
        var rows = new List<QrRow>();
        var qr = r.Body?["qr"] as JsonArray ?? new JsonArray();
        foreach (var n in qr)
        {
            if (n is not JsonObject o) continue;
            var qrId = S(o, "qr_id");
            // Rows without a qr_id are skipped, and a missing pool becomes an empty string, so
            // Pool is never null.
            if (qrId == null) continue;
            rows.Add(new(qrId, S(o, "pool") ?? "", S(o, "label"), ParseTime(S(o, "sig_expires")), ParseTime(S(o, "created")), ParseTime(S(o, "stopped")), S(o, "stopped_reason"),
                Mine: (o["mine"] as JsonValue)?.TryGetValue<bool>(out var m) == true && m));
        }
        var orgs = r.Body?["orgs"] as JsonArray ?? new JsonArray();
        var orgLs = orgs.OfType<JsonObject>().Select(o => new Org(S(o, "id") ?? "", S(o, "name") ?? "", I(o, "slots"), I(o, "used"))).ToList();
        // LastList is replaced only by a successful listing, so a failed call leaves the previous
        // list in place.
        LastList = new("", "", r.I("slots") ?? 0, r.I("used") ?? 0, rows, orgLs);
        Log($"qr/list：枠 {r.I("slots")}・使っている {r.I("used")}・QR {rows.Count} 個（止めていない {rows.Count(x => x.Stopped == null)}）・法人 {orgLs.Count}");
        return LastList;
    }

    /// <summary>最後に引いた一覧</summary>
    public static ListResult LastList { get; private set; }

    /// <summary>QR を止める。止まったら手元の対応表からも外す</summary>
    public static async Task<(bool Ok, string Code)> StopAsync(string qrId, CancellationToken ct = default)
    {
        var (r, stage, detail) = await PostWithTicketAsync("qr/stop", new JsonObject { ["qr_id"] = qrId }, ct);
        Log("qr/stop " + qrId + "：" + (r == null ? stage + " " + detail : $"{r.Status} {r.Code}"));
        if (r == null) return (false, stage);
        // The local map is updated only after the server confirms the stop.
        if (r.Ok) Store.ForgetQr(qrId);
        return (r.Ok, r.Ok ? "" : CodeOf(r));
    }

    static string S(JsonObject o, string k) => o[k] is JsonValue v && v.TryGetValue(out string s) ? s : null;
    /// <summary>
    /// A missing or non-integer field reads as 0, not null.
    /// </summary>
    static int I(JsonObject o, string k) => o[k] is JsonValue v && v.TryGetValue(out int i) ? i : 0;

    /// <summary>
    /// Times without an offset are taken as UTC, and every parsed time is returned in UTC; text
    /// that cannot be parsed gives null.
    /// </summary>
    internal static DateTimeOffset? ParseTime(string s) => DateTimeOffset.TryParse(s, Inv,
        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var t) ? t : null;

    /// <summary>包みの manifest.json の sha256（小文字の 16 進）</summary>
    public static string ManifestSha(string zipPath)
    {
        using var zip = ZipFile.OpenRead(zipPath);
        // A zip without manifest.json throws InvalidDataException instead of returning a hash.
        using var s = (zip.GetEntry("manifest.json") ?? throw new InvalidDataException("包みに manifest.json がありません")).Open();
        return Convert.ToHexString(SHA256.HashData(s)).ToLowerInvariant();
    }

    /// <summary>包みの signature.json を書き換える</summary>
    public static void WriteSignature(string zipPath, JsonObject signature)
    {
        // The signature is written as indented JSON with a trailing newline.
        var bytes = Encoding.UTF8.GetBytes(signature.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) + "\n");
        using var zip = ZipFile.Open(zipPath, ZipArchiveMode.Update);
        // Any old signature.json entry is deleted first, so the zip never ends up holding two
        // entries of that name.
        zip.GetEntry("signature.json")?.Delete();
        using var s = zip.CreateEntry("signature.json", CompressionLevel.Optimal).Open();
        s.Write(bytes);
    }

    /// <summary>包みの manifest と署名を検める</summary>
    public static PresSign.Result VerifyZip(string zipPath, DateTimeOffset now)
    {
        using var zip = ZipFile.OpenRead(zipPath);
        byte[] Read(string n)
        {
            using var e = zip.GetEntry(n).Open();
            using var m = new MemoryStream();
            e.CopyTo(m);
            return m.ToArray();
        }
        // A zip without a signature passes null to PresSign.Verify, which decides how an unsigned
        // package is judged.
        var sig = zip.GetEntry("signature.json") == null ? null : Read("signature.json");
        return PresSign.Verify(Read("manifest.json"), sig, now);
    }

    public sealed record Result(string Code, string Message, string QrId = null, string Pool = null, DateTimeOffset? Expires = null, JsonObject Signature = null, bool Created = false, bool Replaced = false, int Slots = 0, int Used = 0)
    {
        /// <summary>
        /// Code is empty on success; failure constructors always pass a code, so Code is never null
        /// here.
        /// </summary>
        public bool Ok => Code.Length == 0;
    }

    public sealed record QrRow(string QrId, string Pool, string Label, DateTimeOffset? SigExpires, DateTimeOffset? Created, DateTimeOffset? Stopped, string StoppedReason, bool Mine);

    public sealed record Org(string Id, string Name, int Slots, int Used);

    public sealed record ListResult(string Code, string Message, int Slots = 0, int Used = 0, IReadOnlyList<QrRow> Rows = null, IReadOnlyList<Org> Orgs = null)
    {
        public bool Ok => Code.Length == 0;

        /// <summary>
        /// Rows with no stop time count as active; a null Rows gives an empty list.
        /// </summary>
        public IReadOnlyList<QrRow> Active => (Rows ?? Array.Empty<QrRow>()).Where(r => !r.Stopped.HasValue).ToList();
    }

    /// <summary>
    /// Kind is "store" for a phone ticket and "pc" for a ticket passed over from the phone.
    /// </summary>
    sealed record Tk(string Text, JsonObject Sig, DateTimeOffset Expires, string Kind);

    /// <summary>シーンと QR の対応表（qr_map.json）</summary>
    public static class Store
    {
        /// <summary>
        /// Put reads the map through Load while holding this lock, so a read error reaches it
        /// before anything is saved. ForgetQr calls All while already holding this lock, which
        /// works because lock is re-entrant on the same thread.
        /// </summary>
        static readonly object Lock = new();

        static string PathOf => Path.Combine(PresPack.PacksDir, "qr_map.json");

        static List<Item> Load()
        {
            if (!File.Exists(PathOf)) return new List<Item>();
            return JsonSerializer.Deserialize<List<Item>>(File.ReadAllText(PathOf)) ?? new List<Item>();
        }

        public static List<Item> All()
        {
            lock (Lock)
            {
                try
                {
                    // A missing, empty-JSON or unreadable map yields an empty list. A parse error
                    // is logged, never thrown, so callers cannot tell a corrupt map from an empty
                    // one.
                    return Load();
                }
                catch (Exception e)
                {
                    AppLog.Caught(e, "PackSign.Store.All");
                    return new List<Item>();
                }
            }
        }

        /// <summary>
        /// Save takes no lock of its own; it is called only from inside Lock. The map is written to
        /// a .tmp file and then moved over the old one.
        /// </summary>
        static void Save(List<Item> items)
        {
            Directory.CreateDirectory(PresPack.PacksDir);
            File.WriteAllText(PathOf + ".tmp", JsonSerializer.Serialize(items, new JsonSerializerOptions { WriteIndented = true }));
            File.Move(PathOf + ".tmp", PathOf, true);
        }

        public static Item Of(string sceneId) => All().FirstOrDefault(i => i.SceneId == sceneId);

        public static void Put(Item it)
        {
            lock (Lock)
            {
                // Keeps at most one item per scene: any earlier item for the same scene is dropped
                // before the new one is added.
                var items = Load().Where(i => i.SceneId != it.SceneId).ToList();
                items.Add(it);
                Save(items);
            }
        }

        public static void ForgetQr(string qrId)
        {
            lock (Lock)
            {
                var items = All();
                if (!items.Any(i => i.QrId == qrId)) return;
                // The scene's item is kept, with only its QrId cleared; when no item uses qrId,
                // the file is not rewritten.
                Save(items.Select(i => i.QrId == qrId ? i with { QrId = null } : i).ToList());
            }
        }

        public static string LabelOf(string qrId) => All().FirstOrDefault(i => i.QrId == qrId)?.Label;

        public static List<Item> Unsigned() =>
            All().Where(i => !i.Signed && File.Exists(i.ZipPath)).OrderByDescending(i => i.Made).ToList();

        internal static void ClearForCheck()
        {
            lock (Lock)
            {
                // Errors while deleting are ignored, so a missing file is not reported.
                try { File.Delete(PathOf); }
                catch { }
            }
        }

        public sealed record Item(string SceneId, string QrId, string Label, string ZipPath, string ManifestSha, bool Signed, DateTimeOffset? Expires, DateTimeOffset Made, string LastCode);
    }
}
