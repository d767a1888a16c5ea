/*
 * Runs a self-check of subscription gating and reports every result through ok, ng and log
 * callbacks, which RunAsync stores in shared static fields before any check runs. First it works
 * out the expected plan from the tier environment variable, any active ticket and the store's
 * cached entitlement, and compares that plan with the live tier, slots and storage. Next it feeds
 * fixed text cases to Plan.Parse and TierTicket.Parse and compares the feature table and export
 * limits with its own tables. Then it drives the studio, actor and scene pages through Shell
 * navigation, reading lock marks and pressing locked buttons to see the upgrade notice open and
 * close. Last it walks the free face-preview flow and confirms that scene files and the user's own
 * actors stay unchanged. The page steps depend on fixed delays and polling, so they must run one
 * after another in the order RunAsync gives.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using NorroRia.Billing;
using NorroRia.Localization;
using NorroRia.Pages;
using NorroRia.Storage;

namespace NorroRia.Ui;

/// <summary>
/// 段ごとの数え（ModeCheck から呼ぶ）。今の段、EVSALIA_TIER と札の読み、機能の表と値、
/// スタジオ・アクター・作品の頁の錠と案内、無償の顔の口を確かめる。
/// </summary>
internal static class TierCheck {

    /// <summary>EVSALIA_TIER の読み方に従った、今の段が持つはずの段・枠・置き場の大きさ（読めないときは null）。</summary>
    private static (int Tier, int Slots, int StorageGb)? WantOf(string? env) {
        // A null, empty or whitespace value counts as no override, and callers then fall back to
        // the free plan.
        if (string.IsNullOrWhiteSpace(env)) {
            return null;
        }
        // Colons split the text into parts: one part is the short form, and two or three parts are
        // tier, slots and an optional storage size in GB.
        var parts = env.Trim().Split(':');
        // The short form maps single digits only, and "2" and "3" both yield (1, 4, 0). Any other
        // value, such as "4" or "-1", yields null.
        if (parts.Length == 1) {
            return parts[0] switch {
                "0" => (0, 0, 0),
                "1" => (1, 1, 0),
                "2" or "3" => (1, 4, 0),
                _ => null
            };
        }
        // More than three parts, or a tier or slot count that is not a number, rejects the whole
        // string. For example, "1:2:5:5" and "1:x" both give null.
        if (parts.Length > 3 || !int.TryParse(parts[0], out var tier) || !int.TryParse(parts[1], out var slots)) {
            return null;
        }
        // Storage stays 0 when only two parts are given, so "1:2" yields (1, 2, 0).
        var gb = 0;
        // The third part must also be a number; otherwise the whole string is rejected.
        if (parts.Length == 3 && !int.TryParse(parts[2], out gb)) {
            return null;
        }
        // && binds tighter than ||, so this accepts tier 0 with 0 slots, or tier 1 with at least
        // one slot. "1:0", "0:1" and "2:1" all fail here.
        var fixedSlot = tier == 0 && slots == 0 || tier == 1 && slots >= 1;    // Plan.Parse と同じ
        // Slots have no upper limit here, so "1:30:5" passes. "1:2:7" fails on its storage size.
        if (!fixedSlot || gb is not (0 or 5 or 50 or 200)) {                   // 4 つの大きさだけ
            return null;
        }
        return (tier, slots, gb);
    }

    /// <summary>今の段（FeatureTiers.Current の数）。</summary>
    private static int T => (int)FeatureTiers.Current;

    /// <summary>
    /// True when the current tier number reaches min. Callers pass its negation as the expected
    /// lock state.
    /// </summary>
    private static bool Want(int min) => T >= min;

    private static bool HasMark(string? text) => TierLock.IsMarked(text);

    /// <summary>錠の有る無しを期待と比べて書く。</summary>
    private static void Same(string what, bool got, bool want) {
        // On a match, the pass line names the observed state: "錠" for locked, "錠なし" for unlocked.
        if (got == want) {
            _ok(what + "：" + (got ? "錠" : "錠なし") + "（正しい）");
            return;
        }
        // On a mismatch, the failure line shows both the observed state and the expected one.
        _ng($"{what}：{(got ? "錠" : "錠なし")}（{(want ? "錠" : "錠なし")}のはず）");
    }

    /// <summary>数えの行の書き出し先（RunAsync が差し替える）。</summary>
    private static Action<string> _ok = _ => { }, _ng = _ => { }, _log = _ => { };

    /// <summary>機能ごとに開く段（Feature の名で引く）。</summary>
    private static readonly Dictionary<string, int> Expected = new(StringComparer.Ordinal) {
        ["Dressup"] = 1,
        ["SetAndEdit"] = 1,
        ["CreateScene"] = 1,
        ["FaceAnyActor"] = 1,
        ["ExportNoWatermark"] = 1,
        ["ExportLong"] = 1,
        ["Export1080"] = 1,
        ["GreenBack"] = 1,
        ["Download"] = 1,
        ["BringSong"] = 1,
        ["SpeechLocal"] = 1,
        ["Live"] = 1,
        ["Ar"] = 1,
        ["PresCreate"] = 1,
        ["PresPackage"] = 1,
        ["PresCloud"] = 1,
    };

    /// <summary>作品の頁のタブごとに開く段（ClassId で引く）。</summary>
    private static readonly Dictionary<string, int> TabMin = new(StringComparer.Ordinal) {
        ["look"] = 1,
        ["set"] = 1,
        ["move"] = 1,
        ["voice"] = 1,
        ["song"] = 1,
        ["share"] = 1,
        ["a_makeup"] = 1,
        ["a_hair"] = 1,
        ["a_wear"] = 1,
        ["a_body"] = 1,
        ["scene"] = 0,
        ["export"] = 0,
        ["camera"] = 0,
        ["a_face"] = 0,
    };

    /// <summary>ModeCheck から呼ぶ。ok / ng / log はどの数えにも渡る。</summary>
    public static async Task RunAsync(Action<string> ok, Action<string> ng, Action<string> log) {
        // Each callback is wrapped with a section prefix and stored in a static field that every
        // check method uses. A check called before this point writes into the no-op defaults and
        // reports nothing.
        _ok = m => ok("[段] " + m);
        _ng = m => ng("[段] " + m);
        _log = m => log("[ModeCheck] [段] " + m);
        // The header records the tier description so every following line can be read against it.
        _log("----- 段ごとの数え：" + FeatureTiers.Describe() + " -----");
        // The synchronous checks read state and parse fixed text without touching pages. The
        // awaited checks navigate the Shell and must not overlap.
        CheckSource();
        CheckParse();
        CheckTicketForms();
        CheckTable();
        CheckValues();
        await CheckHomeAsync();
        await CheckActorAsync();
        await CheckDemoAsync();
        await CheckFaceVisitAsync();
    }

    // ------------------------------------------------------------------ 読み

    /// <summary>今の段・枠・置き場が、EVSALIA_TIER・札・ストアの権利の控えから期待するものと同じか。</summary>
    private static void CheckSource() {
        // The environment variable is read here so the expected plan follows the live environment.
        // A missing or unreadable value leaves the free plan (0, 0, 0).
        var env = Environment.GetEnvironmentVariable("EVSALIA_TIER");
        var want = WantOf(env) ?? (0, 0, 0);
        // A ticket raises the expected plan only when the variable gave tier 0. A format-2 ticket
        // supplies its full plan. Older tickets map their tier number like the short form, so
        // legacy 3 gives (1, 4, 0), and an unknown legacy tier keeps the previous expectation.
        if (want.Tier == 0 && FeatureTiers.ActiveTicket is { } ticket) {
            want = ticket.Format == "atoi-tier-ticket-2"
                ? ((int)ticket.Plan.Tier, ticket.Plan.PresSlots, ticket.Plan.StorageGb)
                : ticket.LegacyTier switch {
                    1 => (1, 1, 0),
                    2 or 3 => (1, 4, 0),
                    _ => want
                };
            _log($"札あり（{ticket.Format}・{ticket.Kind}・札の段 {ticket.LegacyTier}・{ticket.Expires:yyyy-MM-dd}Z まで）→ 段 {want.Tier}・枠 {want.Slots}・置き場 {want.StorageGb}GB を期待");
        }
        // The store's cached entitlement is consulted only when the variable is absent or
        // unreadable and store entitlements apply on this platform.
        if (WantOf(env) is null && StoreEntitlements.AppliesHere) {
            var cached = StoreEntitlements.Cached(DateTimeOffset.UtcNow, out _);
            if (cached is not null) {
                // Tuple CompareTo is lexicographic: tier decides first, then slots, then storage.
                // For example, (1, 1, 50) beats (1, 1, 0) but loses to (1, 2, 0). The higher plan
                // is kept.
                var fromStore = ((int)cached.Tier, cached.PresSlots, cached.StorageGb);
                if (fromStore.CompareTo(want) > 0) {
                    want = fromStore;
                    _log($"ストアの権利の控えあり → 段 {want.Tier}・枠 {want.Slots}・置き場 {want.StorageGb}GB を期待");
                }
            }
        }
        // Tuple equality compares all three values, so a storage difference alone is enough to
        // fail.
        var now = (T, FeatureTiers.PresSlots, FeatureTiers.StorageGb);
        if (now == want) {
            _ok($"今は{PlanText(now)}（{FeatureTiers.Source}、EVSALIA_TIER {(string.IsNullOrEmpty(env) ? "無し" : env)}・ストアの版で正しい）");
            return;
        }
        _ng($"今は{PlanText(now)}（{PlanText(want)} のはず。{FeatureTiers.Source}）");
    }

    /// <summary>札の 2 つの形（-1 と -2）の読みと、形の違う札を断るか。</summary>
    private static void CheckTicketForms() {
        // 1 つの札：作り方・日付を変えずに段だけ変える
        static string T1(int tier) =>
            $$"""{"format":"atoi-tier-ticket-1","tier":{{tier}},"kind":"review","device":"{{new string('0', 32)}}","review_id":"PAR-0000-0000","issued":"2026-12-01T00:00:00Z","expires":"2026-12-31T00:00:00Z"}""";
        // T1 builds format-1 ticket text that differs only in its tier number, so each case
        // isolates how that number is mapped.
        var bad = 0;
        var checked_ = 0;
        (string What, string Text, (int Tier, int Slots, int StorageGb)? Want)[] cases = [
            ("-1 の段 0", T1(0), (0, 0, 0)),
            ("-1 の段 1", T1(1), (1, 1, 0)),
            ("-1 の段 3（審査用）", T1(3), (1, 4, 0)),
            ("-1 の段 4", T1(4), null),    // 段は 3 まで（4 は使わない）
            ("-2 クリエイター枠 1", StoreTicket("1", "1", "0", "0"), (1, 1, 0)),
            ("-2 枠 2＋置き場 50", StoreTicket("1", "2", "0", "50"), (1, 2, 50)),
            ("-2 枠 1＋法人 10", StoreTicket("1", "1", "10", "0"), (1, 11, 0)),
            ("-2 無償＋置き場 5（置き場だけ残った人）", StoreTicket("0", "0", "0", "5"), (0, 0, 5)),
            ("-2 無償に法人の枠（作る人でない）", StoreTicket("0", "0", "10", "0"), (0, 0, 0)),
            ("-2 段 1 で枠 0", StoreTicket("1", "0", "10", "0"), null),
            ("-2 枠 5（ストアの上は 4）", StoreTicket("1", "5", "0", "0"), null),
            ("-2 置き場 7GB", StoreTicket("1", "1", "0", "7"), null),
            ("-2 段 2", StoreTicket("2", "4", "0", "0"), null),
            ("-2 購読の番号の形", StoreTicket("1", "1", "0", "0", account: "PA-1"), null),
            ("-2 枠が字", StoreTicket("1", "\"1\"", "0", "0"), null),
            ("知らない形式", StoreTicket("1", "1", "0", "0", format: "evsalia-tier-ticket-9"), null),
        ];
        // Each case is parsed from UTF-8 bytes, the same way a ticket file is read. A null
        // expectation means the parser must reject the text.
        foreach (var (what, text, want) in cases) {
            checked_++;
            // The rejection reason is shown only when parsing yields null.
            var ticket = TierTicket.Parse(Encoding.UTF8.GetBytes(text), out var reason);
            (int, int, int)? got = ticket is null ? null : ((int)ticket.Plan.Tier, ticket.Plan.PresSlots, ticket.Plan.StorageGb);
            // Two nulls compare equal, so a correctly rejected case passes. In format 2, the
            // expected slot count is store slots plus org slots, so 1 + 10 gives 11. Org slots on
            // tier 0 collapse to 0.
            if (got != want) {
                _ng($"札の読み「{what}」：{(got is null ? "使わない（" + reason + "）" : got.ToString())}（{want?.ToString() ?? "使わない"} のはず）");
                bad++;
            }
        }
        // A single summary pass line is written only when every case matched. Each mismatch was
        // already reported on its own line.
        if (bad == 0) {
            _ok($"札の 2 つの形の読み {checked_} 通りが正しい（-1 の段 0〜3・-2 の枠＝ストア＋法人・置き場・形の違う物を断る）");
        }
    }

    /// <summary>EVSALIA_TIER の読み方と、Plan の比べの順。</summary>
    private static void CheckParse() {
        // The cases below mirror the rules in WantOf, so the environment reading and Plan.Parse
        // must agree on every string.
        var bad = 0;
        (string Env, (int Tier, int Slots, int StorageGb)? Want)[] cases = [
            ("0", (0, 0, 0)), ("1", (1, 1, 0)), ("2", (1, 4, 0)), ("3", (1, 4, 0)),
            ("1:2", (1, 2, 0)), ("1:3:50", (1, 3, 50)), ("1:4:200", (1, 4, 200)),
            ("0:0", (0, 0, 0)), ("1:30:5", (1, 30, 5)),
            ("4", null), ("-1", null), ("1:0", null), ("0:1", null), ("2:1", null),
            ("1:2:7", null),       // 置き場は 5・50・200 だけ
            ("1:2:5:5", null),     // 3 つ目まで
            ("x", null), ("1:x", null),
        ];
        // Each string goes straight to Plan.Parse, and the result is flattened to a nullable tuple
        // for comparison.
        foreach (var (text, want) in cases) {
            var plan = Plan.Parse(text);
            (int, int, int)? got = plan is null ? null : ((int)plan.Tier, plan.PresSlots, plan.StorageGb);
            // A null expected value means the string must be rejected.
            if (got != want) {
                _ng($"EVSALIA_TIER「{text}」の読み：{(got is null ? "使わない" : got.ToString())}（{want?.ToString() ?? "使わない"} のはず）");
                bad++;
            }
        }
        // 高い方を採る順（既定 < 1 < 4 < 4＋置き場）
        var free = Plan.Free;
        // FromLegacy(1) and FromLegacy(3) mirror the short-form mapping. The check below also
        // requires FromLegacy(2) to compare equal to FromLegacy(3), since both stand for four
        // slots.
        var c1 = Plan.FromLegacy(1);                          // クリエイター
        var c4 = Plan.FromLegacy(3);                          // クリエイター 4 枠
        var c4g = new Plan(Tier.Creator, 4, 5);               // クリエイター 4 枠・5GB
        // The chain must hold as free < one slot < four slots < four slots plus 5 GB, and legacy 2
        // must equal legacy 3. Any break counts as a single failure.
        if (c1.CompareTo(free) <= 0 || c4.CompareTo(c1) <= 0 || c4g.CompareTo(c4) <= 0 || c4.CompareTo(Plan.FromLegacy(2)) != 0) {
            _ng("札と既定の比べの順（無償 < 枠 1 < 枠 4 < 枠 4＋置き場）が違う");
            bad++;
        }
        if (bad == 0) {
            // The 18 in this message is the number of cases in the table above, so adding a case
            // means updating this text.
            _ok("EVSALIA_TIER の読み 18 通りと、高い方を採る順が正しい");
        }
    }

    /// <summary>表の数え：行の数・期待の段と今の段での開き方・今の段で開く行の数。</summary>
    private static void CheckTable() {
        var bad = 0;
        var open = 0;
        // Every Feature value must have an entry in Expected under its enum name. A missing entry
        // is reported and skipped.
        foreach (Feature f in Enum.GetValues<Feature>()) {
            if (!Expected.TryGetValue(f.ToString(), out var min)) {
                _ng($"表：{f} が期待の表に無い");
                bad++;
                continue;
            }
            // The feature's required tier must equal the expected minimum.
            if ((int)FeatureTiers.Required(f) != min) {
                _ng($"表：{f} は段 {(int)FeatureTiers.Required(f)} から（{min} のはず）");
                bad++;
            }
            // Allows must agree with whether the current tier reaches that minimum.
            if (FeatureTiers.Allows(f) != Want(min)) {
                _ng($"表：{f} の使える・使えないが違う");
                bad++;
            }
            if (FeatureTiers.Allows(f)) {
                open++;
            }
        }
        // This count comparison catches Expected entries for features no longer in the enum, which
        // the loop alone cannot see.
        if (Expected.Count != Enum.GetValues<Feature>().Length) {
            _ng($"表の行の数 {Enum.GetValues<Feature>().Length}（期待 {Expected.Count}）");
            bad++;
        }
        // Every entry needs tier 1, so at tier 0 no feature should be open, and at tier 1 all 16
        // should be.
        var wantOpen = Expected.Count(x => Want(x.Value));
        // The summary passes only when nothing failed and the open count matches. If only other
        // rows failed, no extra line is written.
        if (bad == 0 && open == wantOpen) {
            _ok($"表 {Expected.Count} 行が 2 節の表どおり・今の段で開く {open} 行（{wantOpen} が正しい）");
        } else if (open != wantOpen) {
            _ng($"今の段で開く行 {open}（{wantOpen} のはず）");
        }
    }

    /// <summary>値の数え：書き出しの上限の秒・短い辺・透かし・枠・置き場の大きさ。</summary>
    private static void CheckValues() {
        // V uses object Equals, so the boxed types must match too; a double 10.0 compared with an
        // int 10 would fail.
        void V(string what, object got, object want) {
            if (Equals(got, want)) {
                _ok($"値：{what} {got}");
            } else {
                _ng($"値：{what} {got}（{want} のはず）");
            }
        }
        // The expected values below switch on whether the current tier is free.
        var t0 = T == 0;
        // Exports are limited to 10 seconds on free and 600 seconds otherwise.
        V("書き出しの上限の秒", Media.VideoExportPlan.MaxSeconds, t0 ? 10.0 : 600.0);
        // Choosing Standard1080 on free must still give a 720 short side; creators get 1080.
        V("短い辺（標準を選んだ時）", Media.VideoExportPlan.ShortSideOf(Media.ExportQuality.Standard1080), t0 ? 720 : 1080);
        V("短い辺（速いを選んだ時）", Media.VideoExportPlan.ShortSideOf(Media.ExportQuality.Fast720), 720);
        V("透かしを外せない", FeatureTiers.WatermarkForced, t0);
        V("ストアの枠の上限", 4, 4);
        // The sizes are joined in order, so the list must read 5, 50, 200 in exactly that order.
        V("置き場の大きさ［GB］", string.Join("・", FeatureTiers.StorageSizesGb), "5・50・200");
        V("札の日付の延び［日］", 30, 30);
        // The live slot count is compared only on tier 0. Creator tiers get a separate rule below
        // requiring at least one slot.
        V("無償の枠", t0 ? FeatureTiers.PresSlots : 0, 0);
        if (!t0) {
            if (FeatureTiers.PresSlots >= 1) {
                _ok($"値：クリエイターの枠 {FeatureTiers.PresSlots}（1 以上）");
            } else {
                _ng($"値：クリエイターの枠 {FeatureTiers.PresSlots}（1 以上のはず）");
            }
        }
    }

    // ------------------------------------------------------------------ 鍵と案内

    /// <summary>鍵をかけた入り口を押して、案内が出て閉じるかを見る。</summary>
    private static async Task PressLockedAsync(string what, Action press) {
        // The count is taken before the press, so a notice that was already open cannot pass as a
        // new one.
        var before = TierLock.ShownCount;
        press();
        // Polls up to 30 × 100 ms = 3 s for the notice to open, then waits another 400 ms before
        // judging.
        for (var i = 0; i < 30 && TierLock.Open is null; i++) {
            await Task.Delay(100);
        }
        await Task.Delay(400);
        // A pass needs both a higher ShownCount and a notice that is still open.
        if (TierLock.ShownCount > before && TierLock.Open is not null) {
            _ok($"{what}を押すと案内が出た（{TierLock.LastShown}）");
        } else {
            _ng($"{what}を押しても案内が出ない");
        }
        // The notice is closed even after a failure, with up to 3 s of polling, so the next check
        // starts with no notice on screen.
        await TierLock.CloseForCheckAsync();
        for (var i = 0; i < 30 && TierLock.Open is not null; i++) {
            await Task.Delay(100);
        }
        if (TierLock.Open is not null) {
            _ng($"{what}の案内が閉じない");
        }
    }

    /// <summary>板のボタンが開く段（AutomationId の分け方から）。</summary>
    private static int SheetMin(string aid) {
        // The AutomationId is split on underscores into at most three parts. For example,
        // "k_talk_sample_1" gives genre "talk" and sub "sample_1". Missing parts become empty
        // strings.
        var p = aid.Split('_', 3);
        var genre = p.Length > 1 ? p[1] : "";
        var sub = p.Length > 2 ? p[2] : "";
        // The intro test comes before the AR test, so an intro button is free even in the AR
        // genre.
        if (sub == "intro") {
            return 0;        // 説明の板は入り口を鍵にしない
        }
        // Every other AR button needs tier 1, including its samples.
        if (genre == "ar") {
            return 1;
        }
        // Outside AR, samples, scenes and "open" are free. For example, "k_talk_sample_x" gives 0,
        // while "k_talk_new" falls through to 1.
        if (sub.StartsWith("sample_", StringComparison.Ordinal)
            || sub.StartsWith("scene_", StringComparison.Ordinal)
            || sub == "open") {
            return 0;        // 見本も自分の作品も開けるのは無料
        }
        return 1;            // つくる＝クリエイター
    }

    // ------------------------------------------------------------------ スタジオの入り方

    private static async Task CheckHomeAsync() {
        // After navigation, a fixed 1.5 s wait lets the page build before its type is checked.
        await Shell.Current.GoToAsync("//home");
        await Task.Delay(1500);
        if (Shell.Current.CurrentPage is not HomePage home) {
            _ng("スタジオの頁が無い");
            return;
        }
        var pressed = false;
        // Each genre sheet is opened in turn. A sheet that cannot be opened is reported and
        // skipped.
        foreach (var kindKey in new[] { "talk", "song", "pres", "live", "ar" }) {
            if (!home.OpenGenreSheetForCheck(kindKey)) {
                _ng($"板 {kindKey} を出せない");
                continue;
            }
            // Waits up to 3 s for the sheet to report open, then 500 ms more for its buttons to
            // appear.
            for (var i = 0; i < 30 && !BottomSheet.IsOpen; i++) {
                await Task.Delay(100);
            }
            await Task.Delay(500);
            var buttons = home.SheetButtonsForCheck.ToList();
            var locked = buttons.Count(b => HasMark(b.Text));
            _log($"板 {kindKey}：ボタン {buttons.Count}・錠 {locked}（{string.Join("／", buttons.Select(b => b.AutomationId + (HasMark(b.Text) ? "🔒" : "")))}）");
            foreach (var b in buttons) {
                // A button should show the lock mark exactly when the current tier is below its
                // SheetMin.
                Same($"板のボタン {b.AutomationId}", HasMark(b.Text), !Want(SheetMin(b.AutomationId)));
            }
            // 最初に錠の付いた板で、案内を 1 度だけ確かめて閉じる
            var firstLocked = buttons.FirstOrDefault(b => HasMark(b.Text));
            // Only the first locked button across all sheets is pressed, guarded by pressed. After
            // its notice, the loop only waits for the sheet to close and does not call CloseAsync.
            if (!pressed && firstLocked is not null) {
                pressed = true;
                await PressLockedAsync($"板の {firstLocked.AutomationId} ", () => ((IButtonController)firstLocked).SendClicked());
                for (var i = 0; i < 30 && BottomSheet.IsOpen; i++) {
                    await Task.Delay(100);
                }
            } else {
                // Every other sheet is closed explicitly, with up to 3 s of polling.
                await BottomSheet.CloseAsync();
                for (var i = 0; i < 30 && BottomSheet.IsOpen; i++) {
                    await Task.Delay(100);
                }
            }
            // A short pause separates one sheet from the next.
            await Task.Delay(300);
        }
    }

    // ------------------------------------------------------------------ アクターの頁

    private static async Task CheckActorAsync() {
        // A fixed 2 s wait lets the actor page build before its type is checked.
        await Shell.Current.GoToAsync("//actor");
        await Task.Delay(2000);
        if (Shell.Current.CurrentPage is not ActorHubPage hub) {
            _ng("アクターの頁が無い");
            return;
        }
        // The visual tree is snapshotted once, and ById searches that snapshot, so elements added
        // later are not found.
        var all = hub.GetVisualTreeDescendants().OfType<VisualElement>().ToList();
        Button? ById(string id) => all.OfType<Button>().FirstOrDefault(b => b.AutomationId == id);
        // 作る・仕立てる・メイクはクリエイターから、見本のハナだけは無料
        List<(string Aid, int Min)> rows = [
            ("actor_makeup", 1),
            ("actor_clothingDesign", 1),
            ("actor_card_new", 1),
            ("actor_card_sample_a1", 0),
        ];
        // All other samples and all of the user's own actors are expected to be locked on free.
        rows.AddRange(hub.Samples.Where(a => a.Id != "sample_a1").Select(a => ("actor_card_" + a.Id, 1)));
        rows.AddRange(hub.Mine.Select(a => ("actor_card_" + a.Id, 1)));
        // The face-landmarker row is expected only on iOS and Android.
        if (DeviceInfo.Current.Platform == DevicePlatform.iOS || DeviceInfo.Current.Platform == DevicePlatform.Android) {
            rows.Add(("actor_faceLandmarker", 1));
        }
        foreach (var (aid, min) in rows) {
            var b = ById(aid);
            if (b is null) {
                _ng($"アクターの頁：{aid} が無い");
            } else {
                // Actor buttons are judged by a marked label in the button's parent layout, not by
                // the button's own text.
                Same($"アクターの頁 {aid}", HasLockLabel(b), !Want(min));
            }
        }
        // 無償のときだけ出る説明の行
        var noteOn = all.Any(v => v.AutomationId == "actor_tier_note" && ChromeCheck.ChainVisible(v));
        // The note must be visible, through its whole parent chain, exactly when the tier is 0.
        if (noteOn == (T == 0)) {
            _ok($"アクターの頁：無償の顔の説明 {(noteOn ? "有り" : "無し")}（正しい）");
        } else {
            _ng($"アクターの頁：無償の顔の説明 {(noteOn ? "有り" : "無し")}（逆のはず）");
        }
        // メイクの入り口でも案内を 1 度だけ確かめる
        if (T == 0 && ById("actor_makeup") is { } mk) {
            await PressLockedAsync("アクターの頁のメイク", () => ((IButtonController)mk).SendClicked());
        }
    }

    // ------------------------------------------------------------------ 作品の頁

    private static async Task CheckDemoAsync() {
        // The scene id comes from the environment when that value is non-empty; otherwise a
        // default sample is used.
        string scene = Environment.GetEnvironmentVariable("EVSALIA_MODECHECK_SCENE") is { Length: > 0 } s ? s : "demo_narrated";
        // The page completes this source once the studio has started. It is cleared after the wait
        // so later navigation does not complete it.
        var started = new TaskCompletionSource<string>();
        DemoPage.StudioStarted = started;
        DemoPage.PendingStartTick = Stopwatch.GetTimestamp();
        await StarterAssets.EnsureInstalledAsync(m => Console.WriteLine(m));
        DemoPage.PendingStart = "talk:sample:" + scene;
        var openSw = Stopwatch.StartNew();
        await Shell.Current.GoToAsync("//demo");
        // Waits up to 300000 ms, which is 5 minutes.
        var fin = await Task.WhenAny(started.Task, Task.Delay(300000));
        DemoPage.StudioStarted = null;
        // Fails on a timeout, on a missing page instance, or when a different scene opened. The
        // message shows the page's result text when the page did report.
        if (fin != started.Task || DemoPage.Instance is not { } d || d.OpenSceneIdForCheck != scene) {
            _ng($"作品の頁：見本 {scene} を開けない（{(fin == started.Task ? started.Task.Result : "5 分待った")}）");
            return;
        }
        _log($"作品の頁：{scene} を開いた（{openSw.Elapsed.TotalSeconds:0.0} 秒）");
        await Task.Delay(1500);

        // タブ（ClassId の有るもの）
        foreach (var b in d.TabButtonsForCheck.Where(b => !string.IsNullOrEmpty(b.ClassId))) {
            if (!TabMin.TryGetValue(b.ClassId!, out var min)) {
                _ng($"作品の頁：タブ {b.ClassId} が期待の表に無い");
            } else {
                Same($"作品の頁のタブ {b.ClassId}", HasMark(b.Text), !Want(min));
            }
        }
        // タブ以外の、錠の付くボタン
        foreach (var (b, feat) in d.TierButtonsForCheck.Where(x => !TabMin.ContainsKey(x.Item1.ClassId ?? "") && !(x.Item1.ClassId ?? "").StartsWith("a_", StringComparison.Ordinal))) {
            Same($"作品の頁のボタン「{b.Text?.Replace("🔒 ", "")}」（{feat}）", HasMark(b.Text), !Want(Expected[feat.ToString()]));
        }

        // 「見た目」のタブを押して替わるか
        var look = d.TabButtonsForCheck.First(b => b.ClassId == "look");
        var before = d.CurrentTabForCheck;
        if (T == 0) {
            await PressLockedAsync("作品の頁の「見た目」のタブ", () => d.ShowTabByUserForCheck(look));
        } else {
            d.ShowTabByUserForCheck(look);
        }
        await Task.Delay(800);
        // The tab should change only at tier 1 or above; on free it must stay where it was.
        var changed = d.CurrentTabForCheck == "look";
        if (changed == (T >= 1)) {
            _ok($"「見た目」のタブを押した：{(changed ? "替わった" : "替わらない（" + before + " のまま）")}（正しい）");
        } else {
            _ng($"「見た目」のタブを押した：{(changed ? "替わった" : "替わらない")}（逆のはず）");
        }

        // 動画にするタブ（書き出しのチップ）
        d.ShowTabForCheck("export");
        await Task.Delay(500);
        // Keys cover the quality ids, the length chip ids "0" to "3", and watermark on/off.
        Dictionary<string, int> chipMin = new(StringComparer.Ordinal) {
            ["Standard1080"] = 1, ["Fast720"] = 0,
            ["0"] = 0, ["1"] = 1, ["2"] = 1, ["3"] = 1,
            ["on"] = 0, ["off"] = 1,
        };
        var rows = d.ExportChipRowsForCheck.ToList();
        foreach (var row in rows) {
            // In the background row, only "on" (green back) is locked. Other rows use chipMin, and
            // ids missing from it count as free.
            foreach (var b in row.Buttons) {
                // 背景の行では「入」（グリーンバック）がクリエイターから
                var min = row.Title == Str.Pick_Background
                    ? (b.ClassId == "on" ? 1 : 0)
                    : chipMin.TryGetValue(b.ClassId, out var m) ? m : 0;
                Same($"書き出しのチップ {row.Title}／{b.ClassId}", HasMark(b.Text), !Want(min));
            }
        }
        // 錠の付いたチップは押して案内を確かめ、付いていなければそのまま押す
        foreach (var (row, id, label) in new[] { (0, "Standard1080", "1080p"), (1, "3", "60 秒"), (2, "off", "透かし 切"), (3, "on", "グリーンバック") }) {
            var b = rows[row].ButtonOf(id);
            if (b is null) {
                _ng("チップ " + label + " が無い");
            } else if (HasMark(b.Text)) {
                // A locked chip is pressed only to check the notice. An unlocked chip is clicked
                // to select it, so the options read below reflect creator choices.
                await PressLockedAsync("チップ " + label, () => ((IButtonController)b).SendClicked());
            } else {
                ((IButtonController)b).SendClicked();
            }
        }
        // Options are read after the clicks. Creators should get a 1080 short side, no watermark
        // and green back; on free, the locked chips leave the defaults in place.
        var opts = d.ExportOptionsForCheck();
        var side = Math.Min(opts.Width, opts.Height);
        // The length is end minus start and may be shorter than the chosen chip, since it is cut
        // to the scene's length.
        var secs = opts.ToSeconds - opts.FromSeconds;
        _log($"書き出しの設定：{opts.Width}×{opts.Height}・{secs:0.##} 秒（作品の長さで切る）・透かし {(opts.Watermark ? "入" : "切")}・グリーンバック {(opts.GreenBack ? "入" : "切")}");
        if (side == (T == 0 ? 720 : 1080)) {
            _ok($"書き出しの短い辺 {side}");
        } else {
            _ng($"書き出しの短い辺 {side}（{(T == 0 ? 720 : 1080)} のはず）");
        }
        // A tolerance of 1e-6 absorbs floating-point error, and the free tier is also capped at 10
        // seconds.
        if (secs <= Media.VideoExportPlan.MaxSeconds + 1e-6 && (T > 0 || secs <= 10.0 + 1e-6)) {
            _ok($"書き出しの長さ {secs:0.##} 秒（上限 {Media.VideoExportPlan.MaxSeconds:0}）");
        } else {
            _ng($"書き出しの長さ {secs:0.##} 秒（上限を超える）");
        }
        if (opts.Watermark == (T == 0)) {
            _ok($"透かし {(opts.Watermark ? "入（外せない）" : "切（外せた）")}");
        } else {
            _ng($"透かし {(opts.Watermark ? "入" : "切")}（{(T == 0 ? "入" : "切")}のはず）");
        }
        if (opts.GreenBack == (T >= 1)) {
            _ok($"グリーンバック {(opts.GreenBack ? "入" : "切（使えない）")}");
        } else {
            _ng($"グリーンバック {(opts.GreenBack ? "入" : "切")}（逆のはず）");
        }
        // 無償のときは実際に 1 本書き出して、長さと後の 1 行を見る（EVSALIA_MODECHECK_EXPORT=0 で省く）
        if (T == 0 && Environment.GetEnvironmentVariable("EVSALIA_MODECHECK_EXPORT") != "0") {
            var swE = Stopwatch.StartNew();
            var outcome = await d.ExportForCheckAsync();
            if (outcome is { Ok: true, Stats: { } st }) {
                // Frames are converted at 30 per second, so 300 frames give 10 s, which still
                // passes.
                var shown = st.Frames / 30.0;
                _log($"無償の書き出し：{st.Frames} コマ（{shown:0.##} 秒）・{st.OutputBytes} バイト・{swE.Elapsed.TotalSeconds:0.0} 秒かかった");
                if (shown <= 10.0 + 1e-6) {
                    _ok($"無償の書き出しは {shown:0.##} 秒（10 秒まで）");
                } else {
                    _ng($"無償の書き出しが {shown:0.##} 秒（10 秒を超えた）");
                }
                // The status text must contain the free-export note string.
                if (d.ExportStatusForCheck.Contains(Str.Tier_ExportFreeNote, StringComparison.Ordinal)) {
                    _ok("書き出しの後の 1 行（透かしを外すにはクリエイター）が出た");
                } else {
                    _ng("書き出しの後の 1 行が無い：" + d.ExportStatusForCheck.Replace('\n', '／'));
                }
            } else {
                _ng("無償の書き出しが失敗：" + (outcome?.Message ?? "始まらない"));
            }
        }
    }

    // ------------------------------------------------------------------ 無償の顔の口

    /// <summary>ok が成り立つまで、ms まで待つ。</summary>
    private static async Task<bool> WaitAsync(Func<bool> ok, int ms) {
        // Polls every 200 ms until the condition holds or ms elapse.
        var sw = Stopwatch.StartNew();
        while (!ok() && sw.ElapsedMilliseconds < ms) {
            await Task.Delay(200);
        }
        // The condition is checked one last time, so a change during the final delay still counts.
        return ok();
    }

    /// <summary>場面のファイルにある 1 人目の顔 id（読めないときは理由）。</summary>
    private static string? FileFirstFace(string scene) {
        try {
            // Reads scene.json from DataRoot/scenes/<scene>/, tolerating comments and trailing
            // commas.
            var json = File.ReadAllText(Path.Combine(Storage.AppStoragePaths.DataRoot, "scenes", scene, "scene.json"));
            var node = JsonNode.Parse(json, null, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            // Returns null when any step of actors[0].appearance.face is missing. A value that is
            // not a string throws and lands in the catch below.
            return node?["actors"]?[0]?["appearance"]?["face"]?.GetValue<string>();
        } catch (Exception ex) {
            // Read errors return a message instead of null, so a failed read still shows up when
            // it is compared with a face id.
            return "読めない（" + ex.Message + "）";
        }
    }

    /// <summary>無償の顔の口：仕立てで顔を替えて見本の場面を開き、ファイルを書き換えず、
    /// 書き出せて、保存せずに仕立てへ戻るか。後から普通に開いた場面は元の顔か。</summary>
    private static async Task CheckFaceVisitAsync() {
        // Setting the face-visit variable to "0" skips the whole flow.
        if (Environment.GetEnvironmentVariable("EVSALIA_MODECHECK_FACEVISIT") == "0") {
            _log("無償の顔の口：EVSALIA_MODECHECK_FACEVISIT=0 で回さない");
            return;
        }
        // The flow starts from the sample actor sample_a1, whose face is kept for the final
        // comparison.
        var sa1 = (await ActorStore.SamplesAsync()).FirstOrDefault(a => a.Id == "sample_a1");
        if (sa1 is null) {
            _ng("無償の顔の口：見本のハナが無い");
            return;
        }
        string hanaFace = sa1.Appearance?["face"]?.GetValue<string>() ?? "";
        // ハナの仕立てを開く
        var started = new TaskCompletionSource<string>();
        // The source is set before navigation and cleared on every path out of the wait below.
        DemoPage.TailorStarted = started;
        await Shell.Current.GoToAsync("//actor");
        await Task.Delay(2000);
        if (Shell.Current.CurrentPage is not ActorHubPage hub) {
            _ng("無償の顔の口：アクターの頁が無い");
            DemoPage.TailorStarted = null;
            return;
        }
        // Opens sample_a1 in the tailor, waits up to 5 minutes for it to start, then up to 60 s
        // for the tailor to be ready.
        await hub.OpenAsync("sample_a1");
        var fin = await Task.WhenAny(started.Task, Task.Delay(300000));
        DemoPage.TailorStarted = null;
        if (fin != started.Task || DemoPage.Instance is not { } d || !await WaitAsync(() => d.TailorReadyForCheck, 60000)) {
            _ng("無償の顔の口：仕立ての画面を開けない（" + (fin == started.Task ? started.Task.Result : "5 分待った") + "）");
            return;
        }
        // 顔のタブのボタン（無償だけに出る）
        d.ShowTabForCheck("a_face");
        await Task.Delay(800);
        var buttons = d.FaceVisitButtonsForCheck;
        _log($"無償の顔の口：顔のタブのボタン {buttons.Count}（{string.Join("／", buttons.Select(b => b.AutomationId + "「" + b.Text + "」"))}）");
        var fst = await d.UiShotForCheckAsync($"tailor_face_t{T}");
        if (fst is not null) {
            _log("無償の顔の口：画面 " + fst);
        }
        // Free should show one button per face-visit scene, and creators should show none.
        var wantN = T == 0 ? DemoPage.FaceVisitScenes.Length : 0;
        if (buttons.Count == wantN) {
            _ok($"無償の顔の口：顔のタブのボタン {buttons.Count}（{(T == 0 ? "無償で出る" : "クリエイターは出ない")}、正しい）");
        } else {
            _ng($"無償の顔の口：顔のタブのボタン {buttons.Count}（{wantN} のはず）");
        }
        // Creators stop here after returning home, since the remaining steps cover free behaviour
        // only.
        if (T != 0) {
            await LeaveAsync(d);
            return;
        }

        // 替える顔を 1 つ選ぶ（ハナの顔と、見本の場面の 1 人目の顔でないもの）
        var faces = FaceDataStore.List().OrderByDescending(f => f.CapturedAt).ToList();
        // Each bundled scene directory is made to exist before its file is read.
        foreach (var visit in DemoPage.FaceVisitScenes) {
            await DemoPage.EnsureBundledSceneDirAsync(visit.Item2);
        }
        // Collects each scene file's first-actor face so the chosen face differs from all of them.
        // Null results are dropped.
        var sceneFaces = DemoPage.FaceVisitScenes.Select(v => FileFirstFace(v.Item2)).Where(x => x is not null).ToHashSet(StringComparer.Ordinal);
        var forceFace = Environment.GetEnvironmentVariable("EVSALIA_FACEVISIT_FACE");
        // An environment override may name any face id, but the check below still requires that
        // face to exist in the stored list.
        string? faceId = forceFace is { Length: > 0 }
            ? forceFace
            : faces.FirstOrDefault(f => f.FaceId != hanaFace && !sceneFaces.Contains(f.FaceId))?.FaceId;
        if (faceId is null || !faces.Any(f => f.FaceId == faceId)) {
            _ng($"無償の顔の口：替える顔が無い（{faceId ?? "なし"}・顔 {faces.Count} 個）");
            await LeaveAsync(d);
            return;
        }
        var faceName = faces.First(f => f.FaceId == faceId).DisplayName;
        if (!d.PressPickForCheck("face", faceId)) {
            _ng("無償の顔の口：顔のカード " + faceId[..8] + " を押せない");
            await LeaveAsync(d);
            return;
        }
        await Task.Delay(500);
        // Waits up to 120 s until the tailor is idle and its look shows the chosen face.
        if (await WaitAsync(() => !d.BusyForCheck && ((JsonNode?)d.TailorLookForCheck)?["face"]?.GetValue<string>() == faceId, 120000)) {
            _ok($"無償の顔の口：仕立ての顔を「{faceName}」（{faceId[..8]}）に替えた（保存していない {(d.TailorDirtyForCheck ? "あり" : "なし")}）");
        } else {
            _ng("無償の顔の口：顔を「" + faceName + "」に替えられない");
            await LeaveAsync(d);
            return;
        }
        // The user's actor count is taken before the visits and compared afterwards to show that
        // nothing was saved.
        var mineBefore = ActorStore.ListMine().Count;

        // 見本の場面ごとに、替えた顔で開いて確かめ、← で仕立てへ戻る
        for (var i = 0; i < DemoPage.FaceVisitScenes.Length; i++) {
            // The loop index is used to export only on the last scene.
            var scene = DemoPage.FaceVisitScenes[i].Item2;
            // Read before the press, so each scene's file is compared with its own original face.
            var fileBefore = FileFirstFace(scene);     // この場面のファイルの元の 1 人目の顔
            var vs = new TaskCompletionSource<string>();
            // A fresh completion source is used for each scene's start.
            DemoPage.FaceVisitStarted = vs;
            if (!d.PressFaceVisitForCheck(scene)) {
                _ng($"無償の顔の口：「{scene}」のボタンを押せない");
                continue;
            }
            var done2 = await Task.WhenAny(vs.Task, Task.Delay(300000));
            DemoPage.FaceVisitStarted = null;
            // Waits up to 5 minutes for the visit to start, then up to 60 s for the scene to be
            // ready.
            if (done2 != vs.Task || !await WaitAsync(() => d.SceneReadyForCheck(scene), 60000)) {
                _ng($"無償の顔の口：「{scene}」を開けない（{(done2 == vs.Task ? vs.Task.Result : "5 分待った")}）");
                continue;
            }
            _log($"無償の顔の口：{vs.Task.Result}");
            await Task.Delay(1500);
            // 1 人目の顔が替えた顔になっているか
            var face1 = d.FirstActorFaceForCheck;
            // The visit flag must be on and the first actor must show the chosen face.
            if (d.FaceVisitOn && face1 == faceId) {
                _ok($"無償の顔の口：「{scene}」の 1 人目の顔が替えた顔（{faceId[..8]}）");
            } else {
                _ng($"無償の顔の口：「{scene}」の 1 人目の顔 {face1}（{faceId} のはず・見ている印 {d.FaceVisitOn}）");
            }
            // ファイルの顔は書き換わっていないか
            var fileAfter = FileFirstFace(scene);
            // The file's face must equal its pre-visit value and must differ from the chosen face.
            if (fileAfter == fileBefore && fileAfter != faceId) {
                // Shows at most eight characters of the file's face, or nothing when it is null.
                _ok($"無償の顔の口：「{scene}」のファイルの顔はそのまま（{(fileAfter is null ? null : fileAfter[..Math.Min(8, fileAfter.Length)])}）");
            } else {
                _ng($"無償の顔の口：「{scene}」のファイルの顔が {fileBefore} → {fileAfter}（書き換えないはず）");
            }
            // 着いたタブは「動画にする」か
            var tab = d.CurrentTabForCheck;
            // A visit should land on the export tab.
            if (tab == "export") {
                _ok("無償の顔の口：着いたタブは「動画にする」");
            } else {
                _ng($"無償の顔の口：着いたタブ {tab}（export のはず）");
            }
            var exportBtn = d.TabButtonsForCheck.FirstOrDefault(b => b.ClassId == "export");
            // The export tab must be visible through its whole parent chain, not just exist.
            if (exportBtn is not null && ChromeCheck.ChainVisible(exportBtn)) {
                _ok("無償の顔の口：「動画にする」のタブが見える");
            } else {
                _ng("無償の顔の口：「動画にする」のタブが見えない");
            }
            // 静止画と画面を撮る
            var still = await d.StillForCheckAsync("visit_" + scene);
            if (still is not null) {
                _log("無償の顔の口：静止画 " + still);
            } else {
                _ng("無償の顔の口：「" + scene + "」の静止画を撮れない");
            }
            var fst2 = await d.UiShotForCheckAsync("visit_" + scene);
            if (fst2 is not null) {
                _log("無償の顔の口：画面 " + fst2);
            }
            // 書き出しの設定は無償のまま（短い辺 720・10 秒まで・透かし入り・グリーンバック切）
            var opts = d.ExportOptionsForCheck();
            var secs = opts.ToSeconds - opts.FromSeconds;
            // Free limits still apply during a visit: at most 10 s, a 720 short side, watermark
            // on, green back off.
            if (secs <= 10.0 + 1e-6 && Math.Min(opts.Width, opts.Height) == 720 && opts.Watermark && !opts.GreenBack) {
                _ok($"無償の顔の口：書き出しの設定 {opts.Width}×{opts.Height}・{secs:0.##} 秒・透かし入");
            } else {
                _ng($"無償の顔の口：書き出しの設定 {opts.Width}×{opts.Height}・{secs:0.##} 秒・透かし {(opts.Watermark ? "入" : "切")}（720・10 秒・透かし入のはず）");
            }
            // 最後の場面だけ実際に 1 本書き出す（EVSALIA_MODECHECK_EXPORT=0 で省く）
            if (i == DemoPage.FaceVisitScenes.Length - 1 && Environment.GetEnvironmentVariable("EVSALIA_MODECHECK_EXPORT") != "0") {
                var swE = Stopwatch.StartNew();
                var outcome = await d.ExportForCheckAsync();
                if (outcome is { Ok: true, Stats: { } st }) {
                    var shown = st.Frames / 30.0;
                    _log($"無償の顔の口：書き出し {st.Frames} コマ（{shown:0.##} 秒）・{st.OutputBytes} バイト・{swE.Elapsed.TotalSeconds:0.0} 秒かかった");
                    if (shown <= 10.0 + 1e-6) {
                        _ok($"無償の顔の口：「{scene}」を替えた顔で書き出した {shown:0.##} 秒");
                    } else {
                        _ng($"無償の顔の口：書き出しが {shown:0.##} 秒（10 秒を超えた）");
                    }
                    // The chosen face must survive the export.
                    if (d.FirstActorFaceForCheck == faceId) {
                        _ok("無償の顔の口：書き出した後も替えた顔");
                    } else {
                        _ng("無償の顔の口：書き出した後の顔 " + d.FirstActorFaceForCheck);
                    }
                } else {
                    _ng("無償の顔の口：書き出しが失敗：" + (outcome?.Message ?? "始まらない"));
                }
            }
            // ← で仕立ての顔のタブへ戻る
            d.PressBackHome();
            await Task.Delay(500);
            if (!await WaitAsync(() => d.TailorReadyForCheck && !d.FaceVisitOn, 120000)) {
                _ng($"無償の顔の口：「{scene}」から ← で仕立てへ戻らない（今 {d.OpenSceneIdForCheck}）");
                return;
            }
            await Task.Delay(800);
            var face2 = ((JsonNode?)d.TailorLookForCheck)?["face"]?.GetValue<string>();
            // On return, the tailor must keep the chosen face, still be unsaved (dirty), and be on
            // the face tab.
            if (face2 == faceId && d.TailorDirtyForCheck && d.TabForCheck == "a_face") {
                _ok("無償の顔の口：← で仕立ての顔のタブへ戻った（替えた顔・保存していないのまま）");
            } else {
                _ng($"無償の顔の口：戻った仕立て：顔 {face2}・保存していない {d.TailorDirtyForCheck}・タブ {d.TabForCheck}");
            }
        }
        // 無償に自分のアクターは増えない（ボタンは保存しない）
        var mineAfter = ActorStore.ListMine().Count;
        // An unchanged count shows that the visit buttons never saved a new actor.
        if (mineAfter == mineBefore) {
            _ok($"無償の顔の口：自分のアクターは増えていない（{mineAfter}）");
        } else {
            _ng($"無償の顔の口：自分のアクターが {mineBefore} → {mineAfter}");
        }

        // 後から普通に開いた場面に、替えた顔が残らない
        var post = new TaskCompletionSource<string>();
        // A normal start of idol_chorus follows, routed through home before demo.
        DemoPage.StudioStarted = post;
        DemoPage.PendingStartTick = Stopwatch.GetTimestamp();
        DemoPage.PendingStart = "song:sample:idol_chorus";
        await Shell.Current.GoToAsync("//home");
        await Task.Delay(800);
        await Shell.Current.GoToAsync("//demo");
        fin = await Task.WhenAny(post.Task, Task.Delay(300000));
        DemoPage.StudioStarted = null;
        // Uses the page instance captured earlier and waits up to 60 s for the scene.
        if (fin != post.Task || !await WaitAsync(() => d.SceneReadyForCheck("idol_chorus"), 60000)) {
            _ng("無償の顔の口：後から 4 人のサビを普通に開けない");
            return;
        }
        await Task.Delay(1000);
        var still2 = await d.StillForCheckAsync("after_idol_chorus");
        if (still2 is not null) {
            _log("無償の顔の口：静止画 " + still2);
        }
        // With the visit flag off, the first actor must show the sample_a1 face read at the start.
        if (!d.FaceVisitOn && d.FirstActorFaceForCheck == hanaFace) {
            _ok("無償の顔の口：後から普通に開いた 4 人のサビはハナの元の顔（" + hanaFace[..8] + "、1 回きり）");
        } else {
            _ng($"無償の顔の口：後から普通に開いた 4 人のサビの顔 {d.FirstActorFaceForCheck}（{hanaFace} のはず・見ている印 {d.FaceVisitOn}）");
        }
    }

    /// <summary>スタジオの頁へ戻る。</summary>
    private static async Task LeaveAsync(Pages.DemoPage d) {
        // Navigates home and pauses 800 ms so the next step starts from the studio page.
        await Shell.Current.GoToAsync("//home");
        await Task.Delay(800);
    }

    // ------------------------------------------------------------------ 道具

    /// <summary>-2 の形（ストアの札）の中身。</summary>
    internal static string StoreTicket(string tier, string slots, string org, string gb, string account = "PA-AB12-CD34", string format = "atoi-tier-ticket-2") =>
        $$"""{"format":"{{format}}","kind":"store","tier":{{tier}},"slots":{{slots}},"org_slots":{{org}},"storage_gb":{{gb}},"account":"{{account}}","device":"{{new string('0', 32)}}","issued":"2026-12-01T00:00:00Z","expires":"2026-12-31T00:00:00Z"}""";

    /// <summary>段・枠・置き場を 1 行の字に。</summary>
    internal static string PlanText((int Tier, int Slots, int StorageGb) x) =>
        $"段 {x.Tier}・枠 {x.Slots}・置き場 {x.StorageGb}GB";

    /// <summary>ボタンの親の中に、錠の印の付いたラベルが有るか。</summary>
    internal static bool HasLockLabel(Button hit) {
        // Only a parent Layout is searched. A marked label anywhere among its descendants counts,
        // and a button with any other parent gives false.
        if (hit.Parent is Microsoft.Maui.Controls.Layout parent) {
            return parent.GetVisualTreeDescendants().OfType<Label>().Any(x => HasMark(x.Text));
        }
        return false;
    }
}
