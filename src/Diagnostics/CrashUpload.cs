/*
 * Collects diagnostic records from AppLog's outbox directory, groups them by fingerprint, redacts
 * them and posts them in batches to the crash endpoint. It does this only while consent is on, and
 * only for records written after consent was given. Consent lives in Preferences together with its
 * UTC start time. Turning consent on, app start, returning to the foreground and newly reported
 * errors all go through Schedule, which keeps a single pending debounce timer. The delayed task
 * calls SendNowAsync, which holds a one-slot semaphore while ReadPending, BuildReport and
 * PostAsync run batch by batch. Accepted records are deleted and rejected ones are moved aside,
 * while transient failures leave files in place and, for automatic sends, are retried after fixed
 * delays.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using NorroRia.Presentation;
using NorroRia.Storage;
using Microsoft.Maui.Storage;
using Microsoft.Maui.ApplicationModel;

namespace NorroRia.Diagnostics;

/// <summary>
/// 不具合の記録（<see cref="AppLog"/> の <c>outbox/</c> の 1 件 1 件）を、
/// 伏せてから置き場 <c>POST /crash</c> へ送る。<para/>
/// <b>同意が定義上の真ん中。</b> 同意を入れた時刻より前の記録は送らない。
/// 同意が切れている間は<b>何も送らない</b>。
/// </summary>
public static class CrashUpload
{
    /// <summary>箱の形式の名前。受け側が名前で走る道を決める。</summary>
    public const string Format = "atoi-crash-1";

    /// <summary>配る物と同じに、本番ビルドでも切れている間は<b>送らない</b>。</summary>
    public const bool ProductionOn = false;

    /// <summary>一度に送る指紋の数。多い日は何回にも分け、候補は削らない。</summary>
    public const int MaxPerSend = 20;

    /// <summary>1 回に送る記録の上限。</summary>
    public const int MaxBodyBytes = 120 * 1024;

    /// <summary>1 指紋に加える記録欄の長さ。</summary>
    public const int TailLines = 60;

    /// <summary>
    /// Schedule uses these in order after transient failures: 2, then 10, then 30 minutes. Once all
    /// three are used, no further retry is scheduled until a send succeeds and resets the index.
    /// </summary>
    private static readonly TimeSpan[] RetryDelays = { TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(30) };
    /// <summary>
    /// Lets only one SendNowAsync run its batches at a time; a second caller waits for the first to
    /// finish and then reads the outbox again.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>
    /// Set by SendNowAsync's Done helper to the local hour and minute plus the result message; it
    /// stays empty until the first attempt.
    /// </summary>
    public static string LastStatus { get; private set; } = "";

    /// <summary>送り先が用意されているか（<c>ATOI_DL_BASE</c>）。</summary>
    public static bool Available => StoreAvailable;

    /// <summary>置き場が用意されているか（<c>ATOI_DL_BASE</c> が設定されているか）。</summary>
    public static bool StoreAvailable
    {
        get
        {
            // Only checks that the variable is non-empty; its content is not validated here.
            string b = Environment.GetEnvironmentVariable("ATOI_DL_BASE") ?? "";
            return b.Length > 0;
        }
    }

    // ---------- 同意 ----------

    private const string PrefOn = "crash_upload_on";
    private const string PrefSince = "crash_upload_since";

    /// <summary>
    /// 報告を送るかどうか。入れるとその時刻（UTC）を記録し、切ると消す。
    /// </summary>
    public static bool Consent
    {
        // Any failure while reading preferences counts as no consent, so sending stays off.
        get { try { return Preferences.Default.Get(PrefOn, false); } catch { return false; } }
        set
        {
            // Returning early when the value is unchanged keeps the stored start time from moving
            // forward on a repeated true, which would hide records written in between.
            if (value == Consent) { return; }
            try
            {
                Preferences.Default.Set(PrefOn, value);
                // Stored in round-trip "o" format so ConsentSince can parse it back as UTC.
                // Removing it on off makes ConsentSince return null, and ReadPending then counts
                // every record as before consent.
                if (value) { Preferences.Default.Set(PrefSince, DateTime.UtcNow.ToString("o")); }
                else { Preferences.Default.Remove(PrefSince); }
            }
            catch { }
            Console.WriteLine("[CrashUp] 不具合の記録を送る：" + (value ? "入" : "切"));
            // Only turning consent on triggers a send, three seconds later; turning it off
            // schedules nothing.
            if (value) { Schedule(TimeSpan.FromSeconds(3), "同意を入れた"); }
        }
    }

    /// <summary>同意を入れた時刻（この行が無い間は、同意が入っていない）。</summary>
    public static DateTime? ConsentSince
    {
        get
        {
            try
            {
                string s = Preferences.Default.Get("crash_upload_since", "");
                // Returns null when the value is empty or fails to parse, which ReadPending treats
                // the same as no consent.
                return s.Length > 0 && DateTime.TryParse(s, null, DateTimeStyles.RoundtripKind, out DateTime d)
                    ? d.ToUniversalTime() : null;
            }
            catch { return null; }
        }
    }

    /// <summary>送る先。<c>{base}/crash</c> を組み立てるだけで先は持たない。</summary>
    public static Uri Endpoint => new(AssetDownloads.BaseUrl, "crash");

    /// <summary>最後に送った箱の写し（端末に残す・どこにも送らない）。</summary>
    public static string LastSentPath => Path.Combine(AppLog.Dir, "last_sent.json");

    private static string RejectedDir => Path.Combine(AppLog.Dir, "rejected");

    // ---------- 自動で送る（既定は切り） ----------

    private static CancellationTokenSource? _debounce;
    /// <summary>
    /// Index into RetryDelays; it is reset to zero only when a scheduled send reports Sent.
    /// </summary>
    private static int _retry;
    private static bool _started;

    /// <summary>
    /// 自動で送る仕組みを始める。送るのは同意が入っている間だけ（<see cref="Consent"/>）。
    /// </summary>
    public static void Start()
    {
        // Guard so the Reported handler is subscribed once; repeated calls do nothing.
        if (_started) { return; }
        _started = true;
        AppLog.Reported += r =>
        {
            // Each qualifying report restarts the debounce, so a burst of errors produces a single
            // send 60 seconds (or ATOI_CRASH_DEBOUNCE_S) after the last one.
            if (r.Severity < 3) { Schedule(TimeSpan.FromSeconds(EnvSeconds("ATOI_CRASH_DEBOUNCE_S", 60)), "例外を溜めた"); }
        };
        // いま積もっている分は 20 件ずつ何回にも分けて送る。
        Schedule(TimeSpan.FromSeconds(EnvSeconds("ATOI_CRASH_DELAY_S", 20)), "起動");
    }

    /// <summary>前へ出た時。溜まっている記録があれば送る。</summary>
    public static void OnForeground()
    {
        if (!_started) { return; }
        // Does nothing before Start, and skips scheduling when consent is off or the outbox holds
        // no json files.
        if (Consent && PendingFileCount() > 0) { Schedule(TimeSpan.FromSeconds(5), "前へ戻った"); }
    }

    private static double EnvSeconds(string name, double def)
    {
        string s = Environment.GetEnvironmentVariable(name) ?? "";
        // Parsed with the invariant culture; a missing, unparsable or negative value falls back to
        // the default, so "0" means no delay but "-5" uses the default.
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) && d >= 0 ? d : def;
    }

    private static void Schedule(TimeSpan after, string reason)
    {
        if (Environment.GetEnvironmentVariable("ATOI_CRASH_AUTO") == "off") { return; }
        CancellationTokenSource cts = new();
        // Swapping in the new token and cancelling the old one keeps at most one delay pending;
        // the cancelled task returns at its Task.Delay without sending. A send already past its
        // delay is not stopped.
        Interlocked.Exchange(ref _debounce, cts)?.Cancel();
        Task.Run(async () =>
        {
            try { await Task.Delay(after, cts.Token); }
            catch (OperationCanceledException) { return; }
            SendResult r = await SendNowAsync(reason);
            // 届かなかった理由が一時的なもの（繋がらない・置き場の都合）なら、時間を置いて寄せる。
            // 断られた・汚染を見つけた・箱が壊れた は時間を置いても変わらないので、もう送らない。
            if (r.Code is "network" or "server" or "busy" or "rate" && _retry < RetryDelays.Length)
            {
                // Takes the next delay and advances the index. The retry goes through Schedule
                // again, so a newer event arriving meanwhile replaces it.
                Schedule(RetryDelays[_retry++], "もう一度（" + reason + "）");
            }
            else if (r.Sent) { _retry = 0; }
        });
    }

    // ---------- 段②の本文 ----------

    /// <summary>outbox に溜まっている記録の数（同意より前の分も含む）。</summary>
    public static int PendingFileCount()
    {
        // Counts every json file, including ones ReadPending would skip as unreadable or as
        // written before consent.
        try { return Directory.Exists(AppLog.OutboxDir) ? Directory.GetFiles(AppLog.OutboxDir, "*.json").Length : 0; }
        catch { return 0; }
    }

    /// <summary>指紋で寄せた報告（送る前の写し）。</summary>
    public sealed record Group(string Fingerprint, List<string> Files, int Count, int Severity, DateTime First, DateTime Last, JsonObject Latest);

    /// <summary>送った結果。</summary>
    public sealed record SendResult(bool Sent, string Code, string Message, int Groups, int Files, int BeforeConsent, JsonArray? Results, long Ms);

    /// <summary>同意より前を除いた、送る物。読めない物と同意より前を数える。</summary>
    public static List<Group> ReadPending(out int beforeConsent, out int unreadable)
    {
        beforeConsent = unreadable = 0;
        DateTime? since = ConsentSince;
        List<(string File, JsonObject Report, DateTime Utc)> kept = new();
        if (!Directory.Exists(AppLog.OutboxDir)) { return new(); }
        // Ordinal name order makes the scan order the same on every run.
        foreach (string f in Directory.GetFiles(AppLog.OutboxDir, "*.json").OrderBy(f => f, StringComparer.Ordinal))
        {
            try
            {
                // A record is usable only with schema atoi-diag-1 and a 12-character string
                // fingerprint. Anything else, including parse errors caught below, is counted as
                // unreadable and left in the outbox.
                if (JsonNode.Parse(File.ReadAllBytes(f)) is not JsonObject r || r["schema"]?.GetValue<string>() != "atoi-diag-1" ||
                    r["fingerprint"]?.GetValue<string>() is not { Length: 12 }) { unreadable++; continue; }
                // A missing or malformed time_utc throws here and lands in the catch as
                // unreadable.
                DateTime when = DateTime.Parse(r["time_utc"]!.GetValue<string>()!, null, DateTimeStyles.RoundtripKind).ToUniversalTime();
                // 同意が無い・同意より前の記録は送らない。
                if (since is null || when < since.Value) { beforeConsent++; continue; }
                kept.Add((f, r, when));
            }
            catch { unreadable++; }
        }
        // Example: three kept records with fingerprint A and one with B give two groups. A's Count
        // is 3, First and Last are its earliest and latest times, and Latest is its newest record,
        // whose content BuildReport sends.
        return kept.GroupBy(r => r.Report["fingerprint"]!.GetValue<string>())
            .Select(g =>
            {
                List<(string File, JsonObject Report, DateTime Utc)> ordered = g.OrderBy(r => r.Utc).ToList();
                // Uses the highest severity in the group, treating a missing severity as 1.
                int sev = ordered.Max(r => r.Report["severity"]?.GetValue<int>() ?? 1);
                // Groups are ordered by severity descending, then by newest occurrence, so
                // SendNowAsync's batches take the most severe first.
                return new Group(g.Key, ordered.Select(r => r.File).ToList(), ordered.Count, sev, ordered[0].Utc, ordered[^1].Utc, ordered[^1].Report);
            })
            .OrderByDescending(g => g.Severity).ThenByDescending(g => g.Last).ToList();
    }

    /// <summary>1 指紋の本文。</summary>
    public static JsonObject BuildReport(Group g, CrashRedact r, bool slim = false)
    {
        string Cut(string value, int max) => value.Length <= max ? value : value.Substring(0, max);
        JsonObject d = g.Latest;
        string S(string key) => d[key] as JsonValue is JsonValue v && v.TryGetValue(out string? x) ? x : "";
        string Sub(string obj, string key) => d[obj] is JsonObject o && o[key] is JsonValue v && v.TryGetValue(out string? x) ? x : "";
        // id は送り直しても変わらない（指紋と記録の名前の束から作る）
        string files = string.Join("|", g.Files.Select(Path.GetFileName).Order(StringComparer.Ordinal));
        // Hashes the fingerprint and the sorted file names, e.g. "fp|a.json|b.json", and keeps the
        // first 32 hex digits in lower case. Resending the same files gives the same id, while a
        // new file joining the group changes it.
        string id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(g.Fingerprint + "|" + files))).Substring(0, 32).ToLowerInvariant();

        JsonArray frames = new();
        // Takes at most 20 frames; non-string entries are skipped, and each kept frame is redacted
        // and then cut to 300 characters.
        foreach (JsonNode? v in (d["frames"] as JsonArray ?? new JsonArray()).Take(20))
        {
            if (v is JsonValue { } jv && jv.TryGetValue(out string? s)) { frames.Add(Cut(r.Apply(s), 300)); }
        }
        JsonArray tail = new();
        // Takes the last 60 lines, or 20 in slim mode; non-string entries become empty lines
        // rather than being dropped.
        foreach (string s in (d["log_tail"] as JsonArray ?? new JsonArray()).OfType<JsonValue>().Select(v => v.TryGetValue(out string? x) ? x : "").TakeLast(slim ? 20 : TailLines))
        {
            tail.Add(Cut(r.Apply(s), 400));
        }
        JsonObject ctx = new();
        if (d["context"] is JsonObject cobj)
        {
            foreach (KeyValuePair<string, JsonNode?> kv in cobj.Take(16))
            {
                // Only the first 16 context entries are examined. Of those, only string values
                // whose key is 1 to 32 lowercase letters or underscores are copied.
                if (kv.Value is JsonValue { } v && v.TryGetValue(out string? text) && Regex.IsMatch(kv.Key, @"^[a-z_]{1,32}$"))
                {
                    ctx[kv.Key] = Cut(r.Apply(text), 200);
                }
            }
        }
        JsonObject body = new()
        {
            ["fingerprint"] = g.Fingerprint,
            ["report_id"] = id,
            ["count"] = g.Count,
            ["severity"] = g.Severity,
            ["first_utc"] = g.First.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture),
            ["last_utc"] = g.Last.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture),
            ["type"] = Cut(S("type"), 200),
            ["message"] = Cut(r.Apply(S("message")), 2000),
            ["source"] = Cut(S("source"), 80),
            ["where"] = Cut(r.Apply(S("where")), 160),
            ["page"] = Cut(r.Apply((d["context"] as JsonObject)?["page"]?.GetValue<string>() ?? ""), 160),
            ["stack"] = Cut(r.Apply(S("stack")), slim ? 8000 : 16000),
            ["frames"] = frames,
            ["app"] = new JsonObject { ["version"] = Sub("app", "version"), ["build"] = Sub("app", "build"), ["build_id"] = Sub("app", "build_id"), ["channel"] = Sub("app", "channel") },
            ["device"] = new JsonObject { ["platform"] = Sub("device", "platform"), ["os_version"] = Sub("device", "os_version"), ["model"] = Sub("device", "model"), ["idiom"] = Sub("device", "idiom") },
            ["context"] = ctx,
            ["log_tail"] = tail,
        };
        // Memory is included only when current_mb reads as a number, rounded to whole megabytes.
        if (d["memory"] is JsonObject mem && mem["current_mb"] is JsonValue mv && mv.TryGetValue(out double mb))
        {
            body["memory_mb"] = Math.Round(mb);
        }
        return body;
    }

    /// <summary>候補を寄せて送る（件数と上限を守る）。送る間は再入しない。</summary>
    public static async Task<SendResult> SendNowAsync(string reason, CancellationToken ct = default, IEnumerable<string>? extraTerms = null)
    {
        Stopwatch sw = Stopwatch.StartNew();
        SendResult Done(SendResult r)
        {
            // Runs for every outcome, so the status line and console always reflect the latest
            // attempt, including the early no-consent return.
            LastStatus = $"{DateTime.Now:HH:mm} {r.Message}";
            Console.WriteLine($"[CrashUp] {reason}：{(r.Sent ? "送った" : "送らない")} {r.Code}・{r.Message}（指紋 {r.Groups}・ファイル {r.Files}・同意の前 {r.BeforeConsent}・{r.Ms} ms）");
            return r;
        }
        // Checked before taking the gate, so a caller without consent never waits behind a running
        // send.
        if (!Consent) { return Done(new(false, "no_consent", $"同意が切なので送りません（溜まり {PendingFileCount()} 件）", 0, 0, 0, null, 0)); }
        await Gate.WaitAsync(ct);
        // The work runs on the thread pool, and the gate is released in finally even when a batch
        // throws.
        try { return await Task.Run(async () => await SendAllAsync(), CancellationToken.None); }
        finally { Gate.Release(); }

        async Task<SendResult> SendAllAsync()
        {
        List<Group> groups = ReadPending(out int before, out int bad);
        // Even when there is nothing to send, the result still reports how many records were held
        // back as before consent.
        if (groups.Count == 0) { return Done(new(false, "empty", "送る物はありません", 0, 0, before, null, sw.ElapsedMilliseconds)); }
        Uri url = Endpoint;
        // Refuses to post unless the endpoint built from AssetDownloads.BaseUrl is https; the
        // files stay in the outbox.
        if (url.Scheme != Uri.UriSchemeHttps) { return Done(new(false, "http", "送り先が https ではありません", groups.Count, 0, before, null, sw.ElapsedMilliseconds)); }

        string? xd = Environment.GetEnvironmentVariable("ATOI_CRASH_EXTRA_DATA");
        // A relative ATOI_CRASH_EXTRA_DATA path is resolved under AppLog.Dir.
        string[]? dataDirs = xd is { Length: > 0 } ? new[] { Path.IsPathRooted(xd) ? xd : Path.Combine(AppLog.Dir, xd) } : null;
        // One redactor is built per send and shared by all batches, so its Counts keep growing
        // across every report built with it.
        CrashRedact redact = CrashRedact.Build(dataDirs, extraTerms);
        Console.WriteLine($"[CrashUp] 伏せる名前と文 {redact.TermCount} 個を集めた");

        JsonArray all = new();
        int files = 0, sentGroups = 0;
        Queue<Group> queue = new(groups);
        while (queue.Count > 0)
        {
            // 件数と上限を守りながら一緒に送る指紋を集める。束の 1 つ目は上限を越えていても入れる。
            List<(Group Group, JsonObject Report)> batch = new();
            // 64 bytes are reserved for the envelope, and each report adds its size plus one for a
            // separator. Example with 50 KB reports: after the first the total is 51265, the
            // second brings it to 102466, and the third would pass 122880, so the batch holds two.
            int bodyBytes = 64;
            while (queue.Count > 0 && batch.Count < MaxPerSend)
            {
                Group g = queue.Peek();
                // Snapshot of the cumulative counts, so the difference after building gives this
                // report's own redaction numbers.
                Dictionary<string, int> countsBefore = new(redact.Counts);
                JsonObject body = BuildReport(g, redact);
                int size = Encoding.UTF8.GetByteCount(body.ToJsonString());
                // A report over 40 KB is rebuilt in slim mode with a shorter stack and tail. The
                // snapshot is retaken after the first build so the counts cover only the slim
                // body.
                if (size > 40 * 1024) { countsBefore = new(redact.Counts); body = BuildReport(g, redact, slim: true); size = Encoding.UTF8.GetByteCount(body.ToJsonString()); }
                JsonObject red = new();
                foreach (KeyValuePair<string, int> kv in redact.Counts) { red[kv.Key] = kv.Value - countsBefore[kv.Key]; }
                body["redacted"] = red;
                // The first report of a batch is always taken, even if it is larger than
                // MaxBodyBytes. Later reports that do not fit stay in the queue for the next
                // batch.
                if (batch.Count > 0 && bodyBytes + size > MaxBodyBytes) { break; }
                queue.Dequeue();
                batch.Add((g, body));
                bodyBytes += size + 1;
            }
            JsonNode report = new JsonObject { ["format"] = Format, ["reports"] = new JsonArray(batch.Select(b => (JsonNode)b.Report).ToArray()) };
            // Relaxed escaping keeps non-ASCII text readable in both the saved copy and the posted
            // body.
            string text = report.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
            // 送る直前の写しを端末側に残す。
            try { File.WriteAllText(LastSentPath, text); } catch { }
            (int status, JsonObject? resp, string? neterr) = await PostAsync(url, text, ct);
            // A network failure stops the loop. Sent is true if earlier batches were accepted, and
            // the remaining files stay for a later send.
            if (neterr is not null) { return Done(new(sentGroups > 0, "network", $"置き場に繋がりません（{neterr}）。溜めたまま後で送ります", sentGroups, files, before, all, sw.ElapsedMilliseconds)); }
            string code = resp?["code"]?.GetValue<string>() ?? "";
            // Only a 200 carrying a results array counts as accepted; a 200 without one falls
            // through to the server case below.
            if (status == 200 && resp?["results"] is JsonArray res)
            {
                // 受け取られた分の記録を消す。
                foreach ((Group g, JsonObject _) in batch)
                {
                    foreach (string f in g.Files) { TryDelete(f); }
                    files += g.Files.Count;
                }
                // Cloned because a JsonNode can belong to only one parent, and the response array
                // still owns these nodes.
                foreach (JsonNode? v in res) { all.Add(v?.DeepClone()); }
                sentGroups += batch.Count;
                continue;
            }
            // A 400 or 413 moves the batch's files to rejected so they are not sent again, then
            // stops without trying the rest of the queue.
            if (status is 400 or 413)
            {
                Directory.CreateDirectory(RejectedDir);
                foreach ((Group g, JsonObject _) in batch)
                {
                    foreach (string f in g.Files) { try { File.Move(f, Path.Combine(RejectedDir, Path.GetFileName(f)), true); } catch { } }
                }
                try
                {
                    // Keeps the 30 files whose names sort last and deletes the rest.
                    foreach (FileInfo fi in new DirectoryInfo(RejectedDir).GetFiles().OrderByDescending(x => x.Name).Skip(30)) { fi.Delete(); }
                }
                catch { }
                return Done(new(sentGroups > 0, "rejected", $"置き場が断りました（{status} {code}：{resp?["message"]}）。この {batch.Count} 件は送りません", sentGroups, files, before, all, sw.ElapsedMilliseconds));
            }
            // 429 maps to rate, 409 to busy, and any other status to server. Schedule treats all
            // three as transient, and the files are kept.
            return Done(new(sentGroups > 0, status == 429 ? "rate" : status == 409 ? "busy" : "server", $"置き場が {status} {code} を返しました。溜めたまま後で送ります", sentGroups, files, before, all, sw.ElapsedMilliseconds));
        }
        // Reached only when every batch was accepted.
        return Done(new(true, "ok", $"{sentGroups} 件（例外 {files} 回分）を送りました{(bad > 0 ? $"・読めない {bad} 件" : "")}", sentGroups, files, before, all, sw.ElapsedMilliseconds));
        }
    }

    /// <summary>本文を送り、状態と返事を返す。繋がらない時は理由を返す。</summary>
    private static async Task<(int Status, JsonObject? Body, string? NetError)> PostAsync(Uri url, string text, CancellationToken ct)
    {
        // Cancellation by the caller propagates. Any other exception, including the 30-second
        // timeout cancelling the linked token, becomes a status 0 result with a network error
        // message.
        try
        {
            using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(30));
            using HttpRequestMessage req = new(HttpMethod.Post, url) { Content = new StringContent(text, Encoding.UTF8) };
            req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
            req.Headers.UserAgent.ParseAdd("PocketActor-Crash/1.0");
            using HttpResponseMessage resp = await PresFetch.Client.SendAsync(req, timeout.Token);
            string body = await resp.Content.ReadAsStringAsync(timeout.Token);
            JsonObject? j = null;
            // A body that is not a JSON object leaves the parsed reply null, while the status code
            // is still returned.
            try { j = JsonNode.Parse(body) as JsonObject; } catch { }
            return ((int)resp.StatusCode, j, null);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return (0, null, PresFetch.Inner(ex));
        }
    }

    /// <summary>
    /// Errors are ignored; an undeleted file stays in the outbox and is read again on the next
    /// send.
    /// </summary>
    private static void TryDelete(string f) { try { File.Delete(f); } catch { } }
}
