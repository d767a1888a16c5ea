/*
 * Pairs this desktop with an existing paid account and keeps its signed plan ticket current.
 * StartAsync asks the server for a pairing, and WaitAsync polls it until a ticket with its
 * signature arrives, then stores it through TierTicket.Save. Start runs one refresh shortly after
 * launch and then one every RefreshEvery. RefreshAsync replaces the ticket on success and deletes
 * it only when the server says pc_moved or not_creator. All of these paths update the cached
 * _active through SetActive, refresh FeatureTiers and raise Changed, so the UI reads Active again.
 */
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using NorroRia.Diagnostics;

namespace NorroRia.Billing;

/// <summary>
/// PC でもプランを既存アカウントに結ぶ。
/// 端末でログインする画面を作らず、<b>すでにプランを買っている iPhone / iPad に QR を出させて</b>
/// その札を morae 署名の札で受け取る。
///
/// kind / os / device は <b>morae が札の署名に刻む値</b>であり、送り手の主張ではない。
/// </summary>
public static class PcLink
{
    /// <summary>QR の待ちを作るときに送る書式。</summary>
    public const string StartFormat = "atoi-pc-start-1";

    /// <summary>
    /// WaitAsync sleeps this long between polls, so a pairing with 120 seconds left gets about 60
    /// polls.
    /// </summary>
    public static readonly TimeSpan PollEvery = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Start waits this long after each refresh finishes, so the period is twelve hours plus the
    /// time a request takes.
    /// </summary>
    public static readonly TimeSpan RefreshEvery = TimeSpan.FromHours(12);

    /// <summary>PC で動いているときだけ関わる。</summary>
    public static bool AppliesHere => TierTicket.IsPc;

    /// <summary>札が動いた・外れた。UI が自分で見に来る（FeatureTiers と同じ書き方）。</summary>
    public static event Action? Changed;

    /// <summary>
    /// Cache behind Active; it is filled from disk on first read, or set directly by SetActive.
    /// </summary>
    static TierTicket.Ticket? _active;
    static bool _loaded;

    /// <summary>いま効いている PC の札。切れていれば無い＝無料に戻る。</summary>
    public static TierTicket.Ticket? Active
    {
        get
        {
            // The file is read at most once per process; only a ticket whose Kind is "pc" is
            // cached, and any other kind leaves it null.
            if (!_loaded)
            {
                _loaded = true;
                _active = AppliesHere
                    && TierTicket.Load(DateTimeOffset.UtcNow, out _) is { Kind: "pc" } t
                    ? t : null;
            }
            // Expiry is checked on every read, so a ticket that lapses while the app runs stops
            // counting at once, without Changed and without clearing _active.
            return _active is { } a && a.Expires > DateTimeOffset.UtcNow ? a : null;
        }
    }

    /// <summary>出し直しが「外れた」と言った理由（Pc_LostMoved / Pc_LostNotCreator）。次に出すまで見せる。</summary>
    public static string? LostReason { get; private set; }

    /// <summary>
    /// Counts only refreshes that found a local ticket and reached the request step, including
    /// those that later threw.
    /// </summary>
    internal static int RefreshCount { get; private set; }

    /// <summary>実機で見るための言葉。最後の出し直しの結果。</summary>
    internal static string LastRefresh { get; private set; } = "";

    /// <summary>
    /// Setting _loaded here keeps a later Active read from overwriting an in-memory change with the
    /// file's contents.
    /// </summary>
    static void SetActive(TierTicket.Ticket? t)
    {
        _active = t;
        _loaded = true;
    }

    /// <summary>
    /// Allows one RefreshAsync at a time, so the launch refresh and the timer refresh never post
    /// the same ticket at once; UnlinkAsync and WaitAsync do not take it.
    /// </summary>
    static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>
    /// ここで持っている PC の札を、受付に渡せる形にする ── body と signature。
    /// 札が無い・読めない・PC の札でない、のどれかなら何も出さない。
    /// </summary>
    internal static (string Body, JsonObject Signature, TierTicket.Ticket Ticket)? RawPcTicket()
    {
        // The body is parsed from the exact bytes on disk and returned as the same UTF-8 text, so
        // the server gets the signed bytes unchanged; any read or parse failure is logged and
        // yields null.
        try
        {
            if (!File.Exists(TierTicket.TicketPath) || !File.Exists(TierTicket.SigPath)) return null;
            var body = File.ReadAllBytes(TierTicket.TicketPath);
            if (TierTicket.Parse(body, out _) is not { Kind: "pc" } t) return null;
            if (JsonNode.Parse(File.ReadAllText(TierTicket.SigPath)) is not JsonObject sig) return null;
            return (Encoding.UTF8.GetString(body), sig, t);
        }
        catch (Exception ex) { AppLog.Caught(ex, "PcLink.RawPcTicket"); return null; }
    }

    /// <summary>
    /// 札を出し直す ── 署名・期限だけを延ばし、段・枠・kind・os は morae が再計算して刻み直す。
    /// 端末は付いてきた段階を採るだけで、書き換えた段階を送ることは無い。
    /// </summary>
    public static async Task<string> RefreshAsync(string why)
    {
        // Returns before taking Gate, so on other platforms nothing waits or counts.
        if (!AppliesHere) return "pc でない";
        await Gate.WaitAsync();
        var counted = false;
        try
        {
            var raw = RawPcTicket();
            if (raw is null)
            {
                LastRefresh = "PC の札が無い";
                return LastRefresh;
            }
            // Set only after a ticket is found, so the missing-ticket case does not raise
            // RefreshCount.
            counted = true;
            var reply = await Receipt.PostAsync("pc/refresh",
                Receipt.WithTicket(new JsonObject(), raw.Value.Body, raw.Value.Signature));

            if (reply.Error is not null)
            {
                // 繋がらないなら札には触らない。今持っている札はそのまま切れるまで効く。
                LastRefresh = $"繋がらない（{reply.Error}）→ 札は {raw.Value.Ticket.Expires:yyyy-MM-dd HH:mm}Z まで使う";
                Console.WriteLine($"[PcLink] 出し直し（{why}）：{LastRefresh}");
                return LastRefresh;
            }
            // Success needs Ok plus both a ticket string and a signature object; an Ok reply
            // missing either falls through to the Code switch below and keeps the ticket.
            if (reply.Ok && reply.S("ticket") is { } newBody
                && reply.Body?["signature"] is JsonObject newSig)
            {
                // If Save returns null, only LastRefresh records why2; the cached ticket and
                // Changed are left alone.
                var fresh = TierTicket.Save(newBody, newSig.ToJsonString(), DateTimeOffset.UtcNow, out var why2);
                LastRefresh = fresh is null ? $"新しい札を置けない（{why2}）"
                    : $"出し直した（段 {(int)fresh.Plan.Tier}・枠 {fresh.Plan.PresSlots}・{fresh.Expires:yyyy-MM-dd HH:mm}Z まで）";
                Console.WriteLine($"[PcLink] 出し直し（{why}）：{LastRefresh}");
                if (fresh is not null)
                {
                    // Read before SetActive so the comparison is against the old ticket; an
                    // expired or missing old ticket reads as null and always counts as a change.
                    var was = Active;
                    // 段・満了が動いたときだけ知らせる。
                    var changed = was is null || was.Plan != fresh.Plan || was.Expires != fresh.Expires;
                    SetActive(fresh);
                    if (changed) { FeatureTiers.Refresh(); Changed?.Invoke(); }
                }
                return LastRefresh;
            }

            // 受付が「解除」と言った場合だけ札を消す。
            //  ・pc_moved     : 別端末に付け替えた
            //  ・not_creator  : クリエイターであることの確認に失敗
            // それ以外は札を消さない ── 契約の判定は受付に一本化する。
            switch (reply.Code)
            {
                // LostReason stays set after this until a new link or an unlink clears it.
                case "pc_moved":
                case "not_creator":
                    TierTicket.Remove();
                    SetActive(null);
                    LostReason = reply.Code == "pc_moved" ? NorroRia.Localization.Str.Pc_LostMoved
                                                          : NorroRia.Localization.Str.Pc_LostNotCreator;
                    FeatureTiers.Refresh();
                    LastRefresh = $"外れた（{reply.Code}）→ 札を消した・{FeatureTiers.Describe()}";
                    Console.WriteLine($"[PcLink] 出し直し（{why}）：{LastRefresh}");
                    Changed?.Invoke();
                    // 外れた瞬間にここで知らせる。
                    if (OperatingSystem.IsMacCatalyst())
                        _ = Microsoft.Maui.ApplicationModel.MainThread.InvokeOnMainThreadAsync(() =>
                            AppShell.DisplayToastAsync(NorroRia.Localization.Str.Pc_LostToast(LostReason)));
                    return LastRefresh;
                // Any other refusal, such as a server error with an unknown code, leaves the file
                // and Active as they are.
                default:
                    LastRefresh = $"受付が断った（{reply.Status} {reply.Code}）→ 札はそのまま";
                    Console.WriteLine($"[PcLink] 出し直し（{why}）：{LastRefresh}");
                    return LastRefresh;
            }
        }
        catch (Exception ex)
        {
            AppLog.Caught(ex, "PcLink.Refresh");
            LastRefresh = $"失敗（{ex.GetType().Name}）";
            return LastRefresh;
        }
        finally
        {
            // Runs even after an exception, so a counted attempt that threw still counts.
            if (counted) RefreshCount++;
            Gate.Release();
        }
    }

    /// <summary>
    /// Does not take Gate. With no readable PC ticket, it clears local state and reports success
    /// without contacting the server.
    /// </summary>
    public static async Task<(bool ok, string detail)> UnlinkAsync()
    {
        var raw = RawPcTicket();
        if (raw is null)
        {
            // Called even when RawPcTicket returned null because the stored ticket was unreadable
            // or of another kind.
            TierTicket.Remove();
            SetActive(null);
            FeatureTiers.Refresh();
            Changed?.Invoke();
            return (true, "");
        }
        var reply = await Receipt.PostAsync("pc/unlink",
            Receipt.WithTicket(new JsonObject(), raw.Value.Body, raw.Value.Signature));
        // The removed count comes from the reply and is only logged.
        Console.WriteLine($"[PcLink] 外す：{(reply.Error is not null ? $"繋がらない {reply.Error}" : $"{reply.Status} {reply.Code}・{reply.I("removed")} 件")}");
        // 受付が外さなかったなら札は残す。pc_moved（もう別端末に移っている）なら外れたものとして扱う。
        if (!reply.Ok && reply.Code != "pc_moved") return (false, reply.Code);

        // Reached on Ok, or on pc_moved, which counts as already unlinked; unlike the refresh
        // path, it also clears LostReason.
        TierTicket.Remove();
        SetActive(null);
        LostReason = null;
        FeatureTiers.Refresh();
        Changed?.Invoke();
        return (true, "");
    }

    /// <summary>起動のときに着いていた札 ── 出し直した後でも「出したのに消えた」を見分けられるように。</summary>
    internal static bool TicketAtStart { get; private set; }

    /// <summary>起動直後の 1 回がもう済んだか。</summary>
    internal static bool StartupRefreshDone { get; private set; }

    /// <summary>
    /// 0 or 1; Interlocked.Exchange lets only the first Start call go on, even across threads.
    /// </summary>
    static int _started;

    /// <summary>起動時に一度。以降は 12 時間ごと。</summary>
    public static void Start()
    {
        if (!AppliesHere || Interlocked.Exchange(ref _started, 1) == 1) return;
        // Only checks that the ticket file exists, not its kind or expiry.
        TicketAtStart = File.Exists(TierTicket.TicketPath);
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(3));     // 起動の混雑を避ける
                try { await RefreshAsync("起動"); }
                finally { StartupRefreshDone = true; }          // 失敗しても済んだことにする
                // Runs for the life of the process; RefreshAsync catches its own errors, so one
                // failed refresh does not end the loop.
                while (true)
                {
                    await Task.Delay(RefreshEvery);
                    await RefreshAsync("12 時間ごと");
                }
            }
            catch (Exception ex) { AppLog.Caught(ex, "PcLink.Start"); }
        });
    }

    /// <summary>pair/start が返した組 ── 端末が QR に載せる値と、待つための鍵。</summary>
    public sealed record Pair(string PairId, string Check, string Link, DateTimeOffset Expires);

    /// <summary>
    /// The reply is always returned so the caller can show its status. A Pair is built only when
    /// all four fields are present and expires parses; a time with no offset is read as UTC.
    /// </summary>
    public static async Task<(Pair? pair, Receipt.Reply reply)> StartAsync(CancellationToken ct = default)
    {
        var r = await Receipt.PostAsync("pc/start", new JsonObject
        {
            ["format"] = StartFormat,
            ["device"] = TierTicket.DeviceId,
            ["os"] = TierTicket.PcOs,
        }, ct);
        Console.WriteLine("[PcLink] QR の待ちを作る：" + (r.Error is not null ? $"繋がらない {r.Error}" : $"{r.Status} {r.Code}"));
        if (!r.Ok || r.S("pair_id") is not { } pid
            || r.S("check") is not { } check
            || r.S("link") is not { } link
            || !DateTimeOffset.TryParse(r.S("expires"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var exp))
            return (null, r);
        return (new Pair(pid, check, link, exp), r);
    }

    /// <summary>
    /// Waiting is never returned by WaitAsync; the loop only ends on the other three states.
    /// </summary>
    public enum PollState { Waiting, Linked, Expired, Failed }

    /// <summary>
    /// 札が着くまで ／ 待ちが切れるまで ／ 諦めるまで。
    /// expired・失敗のどちらでも端末の中は 1 件も変わっていない。
    /// </summary>
    public static async Task<(PollState state, TierTicket.Ticket? ticket, string detail)> WaitAsync(
        Pair pair, Action<int>? onTick, CancellationToken ct)
    {
        // With 2-second spacing, ten network errors in a row take about 20 seconds plus request
        // time before giving up as offline; any server reply resets the count.
        var consecutiveErrors = 0;
        while (!ct.IsCancellationRequested)
        {
            // Taken before each poll: Expires 90.4 seconds away gives 91. It goes negative once
            // the pairing has passed its expiry, but onTick only ever sees 0 or more.
            var left = (int)Math.Ceiling((pair.Expires - DateTimeOffset.UtcNow).TotalSeconds);
            onTick?.Invoke(Math.Max(0, left));

            var r = await Receipt.PostAsync("pc/poll", new JsonObject
            {
                ["pair_id"] = pair.PairId,
                ["device"] = TierTicket.DeviceId,
            }, ct);

            if (r.Error is not null)
            {
                if (++consecutiveErrors >= 10) return (PollState.Failed, null, "offline");
            }
            else
            {
                consecutiveErrors = 0;
                switch (r.S("state"))
                {
                    // A linked reply without both a ticket string and a signature object falls to
                    // the next case and fails as no_ticket.
                    case "linked" when r.S("ticket") is { } body
                        && (r.Body?["signature"] is JsonObject sig):
                        // 受け取った札は「開く端末が持つ」＝PC に置く。置いたら morae には聞かない。
                        var t = TierTicket.Save(body, sig.ToJsonString(), DateTimeOffset.UtcNow, out var why);
                        Console.WriteLine($"[PcLink] つながった：{(t is null ? $"札を置けない {why}" : $"札を置いた（{t.Kind}・{t.Os}・段 {(int)t.Plan.Tier}・枠 {t.Plan.PresSlots}・{t.Expires:yyyy-MM-dd HH:mm}Z まで・{t.Account}）")}");
                        // A ticket that Save rejects ends pairing as Failed, with Save's reason as
                        // the detail.
                        if (t is null) return (PollState.Failed, null, why);
                        LostReason = null;
                        SetActive(t);
                        FeatureTiers.Refresh();
                        Changed?.Invoke();
                        return (PollState.Linked, t, "");
                    case "linked":
                        return (PollState.Failed, null, "no_ticket");
                    case "expired":
                        Console.WriteLine($"[PcLink] QR の待ちが切れた（{r.S("reason") ?? "時間"}）");
                        return (PollState.Expired, null, r.S("reason") ?? "");
                    case "waiting":
                        break;
                    // An unknown state in an Ok reply keeps waiting; in a failed reply it stops
                    // with the reply's code.
                    default:
                        Console.WriteLine($"[PcLink] 待ちの返り：{r.Status} {r.Code}");
                        if (!r.Ok) return (PollState.Failed, null, r.Code);
                        break;
                }
            }

            // 切れた待ちを叩き続けない。受付の期限と端末の時計のずれ分だけ余分にだけ見る。
            if (left <= -5) return (PollState.Expired, null, "");
            // Cancellation during the delay leaves the loop and reports cancelled, as does
            // cancellation seen by the while check.
            try { await Task.Delay(PollEvery, ct); }
            catch (OperationCanceledException) { break; }
        }
        return (PollState.Failed, null, "cancelled");
    }
}
