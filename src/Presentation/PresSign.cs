/*
 * Decides whether the bytes of a received package's manifest carry a valid signature and, if so,
 * who signed them. VerifyCore reads signature.json into fields and a two-certificate chain, then
 * checks the SHA-256 of the bytes. It walks issuer to intermediate to a root found by key
 * fingerprint, checks three signatures over newline-joined texts, and tests the validity windows
 * against the given time. Each failure is thrown as the private Bad exception and caught once at
 * the end, so callers always get a Result that holds either an Info or one refusal. IssuerOf and
 * CheckInstalled read the files from the received folder and pass them to Verify; CheckInstalled
 * asks PresSignCurrent about revocation only after the signature passes.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorroRia.Presentation;

// プレゼンの署名：受け取った包みの manifest.json に付いた signature.json を、
// 発行元 ⇐ 中間 ⇐ 根 の数珠つなぎで検算する。端末は根の公開鍵だけを抱え、秘密は持たない。
public static partial class PresSign
{
    /// <summary>
    /// This tag is the first line of every signed text, so a signature made over another format's
    /// text cannot verify here.
    /// </summary>
    public const string SigFormat = "atoi-sig-1";
    public const string CertFormat = "atoi-cert-1";
    public const string SignatureFileName = "signature.json";

    /// <summary>
    /// The grace only loosens the "not yet" checks: a certificate or signature dated 20 hours ahead
    /// of the device clock passes, but one dated 30 hours ahead is refused.
    /// </summary>
    public static readonly TimeSpan NotBeforeGrace = TimeSpan.FromDays(1);
    /// <summary>
    /// Applies only to "service" issuers, whose expires minus signed_at may be at most 367 days;
    /// exactly 367 days passes because the check uses greater-than.
    /// </summary>
    public static readonly TimeSpan ServiceMaxLife = TimeSpan.FromDays(367);
    /// <summary>
    /// Checked before parsing, so an oversized file is refused as sig_format without being read as
    /// JSON.
    /// </summary>
    public const int MaxSignatureBytes = 65536;

    /// <summary>根の公開鍵（base64・32 バイト）。</summary>
    private static readonly string[] ProductionRoots =
    {
        "06KEP8dtEUM2sz4FiLqi+ueHxNhdTC0KSd51Ivx+qzo=",
    };

    internal static readonly string[] RefusalCodes =
        { "unsigned", "sig_format", "sig_mismatch", "sig_chain", "sig_bad", "sig_expired", "sig_not_yet" };

    public enum Mode { Off, Check, Require }

    /// <summary>
    /// When both overrides are null, the mode is Require and the time is the current UTC.
    /// </summary>
    internal static Mode? ModeOverride { get; set; }
    internal static DateTimeOffset? NowOverride { get; set; }

    public static DateTimeOffset Now => NowOverride ?? DateTimeOffset.UtcNow;
    public static Mode CurrentMode => ModeOverride ?? Mode.Require;

    /// <summary>試験根が環境値で与えられているか。</summary>
    public static bool TestRootOn => TestRoot != null;

    /// <summary>
    /// 試験根（任意）：環境値 ATOI_SIGN_TEST_ROOT（base64・32 バイト）が在れば、本番根に加えて
    /// **この鍵の署名も通す**。形が違えば無いものとして扱う。
    /// </summary>
    private static byte[]? TestRoot
    {
        get
        {
            // The variable is read again on every access, so Roots() follows the environment as it
            // stands at each call.
            string? v = Environment.GetEnvironmentVariable("ATOI_SIGN_TEST_ROOT");
            if (string.IsNullOrWhiteSpace(v)) return null;
            // Bad base64, or any length other than 32 bytes, counts as no test root rather than as
            // an error.
            try { byte[] b = Convert.FromBase64String(v.Trim()); return b.Length == 32 ? b : null; }
            catch { return null; }
        }
    }

    /// <summary>
    /// Compares fingerprints, so the id of a test root that differs from every production key
    /// yields false.
    /// </summary>
    internal static bool IsProductionRoot(string rootId) =>
        ProductionRoots.Any(r => KeyId(Convert.FromBase64String(r)) == rootId);

    private static Dictionary<string, byte[]> Roots()
    {
        // Roots are keyed by fingerprint because the chain names its root only through the
        // intermediate's Issuer field.
        var d = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (string r in ProductionRoots)
        {
            byte[] k = Convert.FromBase64String(r);
            d[KeyId(k)] = k;
        }
        byte[]? t = TestRoot;
        // Added after the production keys; an identical key gives the same id, so that entry stays
        // the same.
        if (t != null) d[KeyId(t)] = t;
        return d;
    }

    /// <summary>鍵の指紋：k ＋ 公開鍵の SHA-256 先頭 8 バイトの 16 進（小文字）。</summary>
    public static string KeyId(ReadOnlySpan<byte> publicKey)
    {
        byte[] h = SHA256.HashData(publicKey);
        // The result is "k" followed by 16 lowercase hex digits (the first 8 hash bytes), 17
        // characters in all.
        return "k" + Convert.ToHexString(h)[..16].ToLowerInvariant();
    }

    /// <summary>
    /// Unknown kinds are shown as they stand.
    /// </summary>
    public static string KindName(string kind) => kind switch
    {
        "org" => "法人の契約先",
        "service" => "受付（③④ の購読者）",
        "intermediate" => "中間",
        _ => kind,
    };

    /// <summary>署名欄の書き方（UTC・秒まで・末尾 Z）。</summary>
    public static string Iso(DateTimeOffset t) =>
        t.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    // ---- 署名の本文 ----

    public static string PackSignedText(string manifestSha, string signer, DateTimeOffset signedAt, DateTimeOffset expires)
        => string.Join('\n', SigFormat, "manifest_sha256=" + manifestSha, "signer=" + signer,
            "signed_at=" + Iso(signedAt), "expires=" + Iso(expires));

    /// <summary>
    /// Signers must join exactly these five lines with \n and no trailing newline; any difference
    /// in the text makes the issuer signature fail as sig_bad.
    /// </summary>
    public static string SignedText(string sigFormat, string hashField, string sha, string signer, DateTimeOffset signedAt, DateTimeOffset expires)
        => string.Join('\n', sigFormat, hashField + "=" + sha, "signer=" + signer,
            "signed_at=" + Iso(signedAt), "expires=" + Iso(expires));

    // ---- 検算（受け取った側）----

    private static string Str(JsonObject o, string k, string where)
    {
        // A missing key, or a value that is not a JSON string (such as a number or null), both
        // become sig_format.
        if (o[k] is not JsonValue v || !v.TryGetValue<string>(out string? s))
            throw new Bad("sig_format", where + " に " + k + " がありません");
        // TryGetValue succeeded, so s is set here.
        return s!;
    }

    private static DateTimeOffset Time(JsonObject o, string k, string where)
    {
        string s = Str(o, k, where);
        // Accepts only second precision with a literal Z; fractional seconds or numeric offsets
        // are refused, and the styles leave the offset at zero.
        if (!DateTimeOffset.TryParseExact(s, "yyyy-MM-dd'T'HH:mm:ss'Z'",
            CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var t))
            throw new Bad("sig_format", where + " の " + k + " の形が違います（yyyy-MM-ddTHH:mm:ssZ）");
        return t;
    }

    private static byte[] B64(JsonObject o, string k, int len, string where)
    {
        string s = Str(o, k, where);
        byte[] b;
        try { b = Convert.FromBase64String(s); }
        catch (FormatException) { throw new Bad("sig_format", where + " の " + k + " が base64 ではありません"); }
        // The signature must decode to exactly 64 bytes, for example; base64 of 63 bytes is
        // refused with both lengths in the message.
        if (b.Length != len) throw new Bad("sig_format", $"{where} の {k} の長さが違います（{b.Length} バイト、{len} のはず）");
        return b;
    }

    public sealed record Cert(string Id, string Kind, string Name, byte[] PublicKey,
        DateTimeOffset NotBefore, DateTimeOffset NotAfter, string Issuer, byte[] Signature)
    {
        /// <summary>
        /// This is the text the certificate's issuer signed; Signature is left out, and Iso
        /// rewrites the times at second precision, which matches what Time accepts.
        /// </summary>
        public string SignedText() => string.Join('\n',
            CertFormat, "id=" + Id, "kind=" + Kind, "name=" + Name,
            "public_key=" + Convert.ToBase64String(PublicKey), "not_before=" + Iso(NotBefore),
            "not_after=" + Iso(NotAfter), "issuer=" + Issuer);
    }

    public sealed record Info(string Signer, string Kind, string Name, DateTimeOffset SignedAt,
        DateTimeOffset Expires, string Intermediate, string Root)
    {
        public string Text => $"発行元 {Name}（{KindName(Kind)}・{Signer}）・署名 {Iso(SignedAt)}・期限 {Iso(Expires)}・中間 {Intermediate}・根 {Root}";
    }

    /// <summary>
    /// Every Result built here sets exactly one of Info and Refused.
    /// </summary>
    public sealed record Result(Info? Info, PresPack.Refusal? Refused);

    private sealed class Bad : Exception
    {
        /// <summary>
        /// The code becomes PresPack.Refusal.Code and the message its Message; VerifyCore's final
        /// catch does the conversion.
        /// </summary>
        public Bad(string code, string message) : base(message) => Code = code;
        public string Code { get; }
    }

    /// <summary>
    /// manifest.json の本文と signature.json の本文を照らし、署名が利くかを判る。
    /// 利かなければ Result.Refused に理由を一つ付けて返す。
    /// </summary>
    public static Result Verify(ReadOnlySpan<byte> manifestBytes, byte[]? signatureJson, DateTimeOffset now)
        => VerifyCore(SigFormat, "manifest_sha256", manifestBytes, signatureJson, now);

    /// <summary>manifest 以外の物に付いた署名を検算する（拒む文言の「包み」を what に置き換える）。</summary>
    public static Result VerifyDetached(string sigFormat, string hashField, string what,
        ReadOnlySpan<byte> bytes, byte[]? signatureJson, DateTimeOffset now)
    {
        Result r = VerifyCore(sigFormat, hashField, bytes, signatureJson, now);
        PresPack.Refusal? refused = r.Refused;
        if (refused == null) return r;
        // Replaces every occurrence of 包み in the message but keeps the code, so the English
        // messages from UserMessage do not show what.
        return new Result(null, refused with { Message = refused.Message.Replace("包み", what) });
    }

    private static Result VerifyCore(string sigFormat, string hashField, ReadOnlySpan<byte> manifestBytes, byte[]? signatureJson, DateTimeOffset now)
    {
        // A null signature is answered before the try, with the unsigned code.
        if (signatureJson == null)
            return new Result(null, new PresPack.Refusal("unsigned", "この包みは発行元を確かめられません（署名がありません）"));
        try
        {
            if (signatureJson.Length > MaxSignatureBytes)
                throw new Bad("sig_format", "署名のファイルが大きすぎます");
            JsonObject so;
            // Valid JSON that is not an object, including the literal null, is also refused as
            // sig_format.
            try { so = JsonNode.Parse(signatureJson) as JsonObject ?? throw new Bad("sig_format", "署名のファイルがオブジェクトではありません"); }
            catch (JsonException e) { throw new Bad("sig_format", "署名のファイルを読めません（" + e.Message + "）"); }
            if (Str(so, "format", "署名") != sigFormat)
                throw new Bad("sig_format", $"署名の形式が違います（{Str(so, "format", "署名")}、読めるのは {sigFormat}）");
            string sha = Str(so, hashField, "署名");
            string signer = Str(so, "signer", "署名");
            DateTimeOffset signedAt = Time(so, "signed_at", "署名");
            DateTimeOffset expires = Time(so, "expires", "署名");
            byte[] signature = B64(so, "signature", 64, "署名");
            // The chain holds the issuer first and the intermediate second; the root itself never
            // travels in the file.
            if (so["chain"] is not JsonArray chain || chain.Count != 2)
                throw new Bad("sig_format", "署名の chain は発行元と中間の 2 つのはずです");

            Cert issuerCert = ParseCert(chain[0]!, "発行元の証明書");
            Cert interCert = ParseCert(chain[1]!, "中間の証明書");

            // Lowercase hex is compared as an exact string, so an uppercase hash in the file is
            // refused as a mismatch even when the bytes agree.
            string actual = Convert.ToHexString(SHA256.HashData(manifestBytes)).ToLowerInvariant();
            if (sha != actual)
                throw new Bad("sig_mismatch", "この包みは署名の後に書き換えられています（中身の一覧が署名と違います）");

            // 数珠つなぎ（発行元 ⇐ 中間 ⇐ 根）
            if (issuerCert.Id != signer) throw new Bad("sig_chain", "署名の発行元と証明書が合いません");
            if (issuerCert.Kind != "org" && issuerCert.Kind != "service")
                throw new Bad("sig_chain", "発行元の種類が違います（" + issuerCert.Kind + "）");
            if (interCert.Kind != "intermediate")
                throw new Bad("sig_chain", "中間の証明書の種類が違います（" + interCert.Kind + "）");
            if (issuerCert.Issuer != interCert.Id)
                throw new Bad("sig_chain", "発行元の証明書は、この中間の鍵が出した物ではありません");
            // The root is chosen only by the intermediate's Issuer id; the intermediate's name or
            // kind play no part in finding it.
            if (!Roots().TryGetValue(interCert.Issuer, out byte[]? rootKey))
                throw new Bad("sig_chain", "この包みの発行元を確かめられません（知らない根 " + interCert.Issuer + "）");

            // 署名の検算
            if (!Ed25519Verify.Verify(rootKey, Encoding.UTF8.GetBytes(interCert.SignedText()), interCert.Signature))
                throw new Bad("sig_bad", "中間の証明書の署名が正しくありません");
            // The intermediate key is used only after the root has vouched for the intermediate
            // certificate.
            if (!Ed25519Verify.Verify(interCert.PublicKey, Encoding.UTF8.GetBytes(issuerCert.SignedText()), issuerCert.Signature))
                throw new Bad("sig_bad", "発行元の証明書の署名が正しくありません");
            // The signed text is rebuilt from the parsed fields, so editing any of them, even just
            // the expiry, makes this check fail.
            if (!Ed25519Verify.Verify(issuerCert.PublicKey, Encoding.UTF8.GetBytes(SignedText(sigFormat, hashField, sha, signer, signedAt, expires)), signature))
                throw new Bad("sig_bad", "この包みの署名が正しくありません（偽物か、署名の欄が書き換わっています）");

            // 期間の含有・受付の期限の上限
            if (issuerCert.NotBefore < interCert.NotBefore || issuerCert.NotAfter > interCert.NotAfter)
                throw new Bad("sig_chain", "発行元の証明書の期間が中間の期間からはみ出しています");
            // A package may not outlive its issuer certificate.
            if (expires > issuerCert.NotAfter)
                throw new Bad("sig_chain", "包みの期限が発行元の証明書の期限より後です");
            // The signing time must fall inside the issuer window, and expires must be strictly
            // later than signed_at.
            if (signedAt < issuerCert.NotBefore || signedAt > issuerCert.NotAfter || expires <= signedAt)
                throw new Bad("sig_chain", "署名した日時が発行元の証明書の期間の外です");
            if (issuerCert.Kind == "service" && expires - signedAt > ServiceMaxLife)
                throw new Bad("sig_chain", "受付の署名の期限が長すぎます（作ってから 1 年まで）");

            // 鮮度
            foreach ((Cert c, string where) in new[] { (interCert, "中間の証明書"), (issuerCert, "発行元の証明書") })
            {
                // The intermediate is checked before the issuer, so when both have lapsed the
                // message names the intermediate.
                if (now > c.NotAfter) throw new Bad("sig_expired", $"この包みの期限が切れています（{where}が {Local(c.NotAfter)} まで）。作った人に新しい包みを頼んで下さい");
                // Example: a NotBefore 20 hours after now passes because of the one-day grace.
                if (now + NotBeforeGrace < c.NotBefore) throw new Bad("sig_not_yet", $"この包みはまだ使えません（{where}が {Local(c.NotBefore)} から）。端末の日時を確かめて下さい");
            }
            // Expiry is tested with now strictly after, so the exact expiry second still passes.
            if (now > expires) throw new Bad("sig_expired", "この包みの期限（" + Local(expires) + "）が切れています。作った人に新しい包みを頼んで下さい");
            if (now + NotBeforeGrace < signedAt) throw new Bad("sig_not_yet", "この包みはまだ使えません（" + Local(signedAt) + " に署名）。端末の日時を確かめて下さい");

            // Info records the intermediate id and the root id taken from the intermediate's
            // Issuer field.
            return new Result(new Info(signer, issuerCert.Kind, issuerCert.Name, signedAt, expires,
                interCert.Id, interCert.Issuer), null);
        }
        catch (Bad b) { return new Result(null, new PresPack.Refusal(b.Code, b.Message)); }
    }

    /// <summary>
    /// Times in messages use the device's local zone, whereas signed texts use UTC.
    /// </summary>
    private static string Local(DateTimeOffset t) => t.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

    /// <summary>受け取った包みの発行元（署名が利かない・読めないときは null）。</summary>
    public static Info? IssuerOf(string key)
    {
        try
        {
            string dir = Path.Combine(PresPack.ReceivedDir, key);
            string manifest = Path.Combine(dir, "manifest.json");
            string sig = Path.Combine(dir, SignatureFileName);
            // A missing manifest or signature returns null without logging, just like a failed
            // verification.
            if (!File.Exists(manifest) || !File.Exists(sig)) return null;
            return Verify(File.ReadAllBytes(manifest), File.ReadAllBytes(sig), Now).Info;
        }
        catch (Exception e)
        {
            // Only file or path errors reach here, because Verify returns refusals instead of
            // throwing.
            Console.WriteLine("[PresSign] 発行元を読めない（" + key + "）：" + e.Message);
            return null;
        }
    }

    /// <summary>発行元の表示文言（法人なら名前と期限、受付なら期限だけ）。</summary>
    public static string IssuerText(Info i)
    {
        // English shows a month-name date, other languages the numeric form, both in local time.
        string expires = i.Expires.ToLocalTime().ToString(
            NorroRia.Localization.Str.IsEnglish ? "MMM d, yyyy" : "yyyy-MM-dd", CultureInfo.InvariantCulture);
        // Any kind other than org, including service, gets the text that shows only the expiry.
        if (i.Kind != "org") return NorroRia.Localization.Str.Pres_IssuerService(expires);
        return NorroRia.Localization.Str.Pres_IssuerOrg(i.Name, expires);
    }

    /// <summary>利用者に見せる拒否の文言（英語表示では理由の符丁ごとの訳に替える）。</summary>
    public static string UserMessage(PresPack.Refusal r)
    {
        // Non-English display keeps the detailed message; English replaces it by code, and unknown
        // codes fall back to the message.
        if (!NorroRia.Localization.Str.IsEnglish) return r.Message;
        return r.Code switch
        {
            "unsigned" => NorroRia.Localization.Str.PresSign_Unsigned,
            "sig_format" => NorroRia.Localization.Str.PresSign_Format,
            "sig_mismatch" => NorroRia.Localization.Str.PresSign_Mismatch,
            "sig_chain" => NorroRia.Localization.Str.PresSign_Chain,
            "sig_bad" => NorroRia.Localization.Str.PresSign_Bad,
            "sig_expired" => NorroRia.Localization.Str.PresSign_Expired,
            "sig_not_yet" => NorroRia.Localization.Str.PresSign_NotYet,
            "sig_stopped" => NorroRia.Localization.Str.PresSign_Stopped,
            _ => r.Message,
        };
    }

    /// <summary>
    /// 受け取り済みの包みの署名を確かめ、配布が止められていれば拒む。
    /// 検査が切られていれば null。
    /// </summary>
    public static Result? CheckInstalled(string key)
    {
        // Off returns null, which callers must tell apart from a passing Result.
        if (CurrentMode == Mode.Off) return null;
        string dir = Path.Combine(PresPack.ReceivedDir, key);
        string manifest = Path.Combine(dir, "manifest.json");
        // A missing manifest is refused as sig_format, while a missing signature reaches Verify as
        // null and gives unsigned.
        if (!File.Exists(manifest))
            return new Result(null, new PresPack.Refusal("sig_format", "受け取った包みの manifest がありません"));
        string sig = Path.Combine(dir, SignatureFileName);
        Result r = Verify(File.ReadAllBytes(manifest), File.Exists(sig) ? File.ReadAllBytes(sig) : null, Now);
        if (r.Refused == null)
        {
            // Revocation is consulted only after the signature passes, so a failing signature
            // reports its own reason first.
            string? revoked = PresSignCurrent.RevokedOf(key);
            if (revoked != null) return new Result(null, StoppedRefusal(revoked));
        }
        return r;
    }

    /// <summary>
    /// "replaced" asks the user to reopen from the QR code; any other non-null value reports that
    /// distribution has stopped.
    /// </summary>
    internal static PresPack.Refusal StoppedRefusal(string revoked) =>
        new PresPack.Refusal("sig_stopped", revoked == "replaced"
            ? "作った人がこのプレゼンの中身を替えました。もう一度 QR から開いて下さい"
            : "作った人がこのプレゼンの配布を止めました");
}
