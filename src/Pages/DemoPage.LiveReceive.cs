/*
 * Runs the receiving side of a live session on this page. LiveRecvUiAsync makes a key and an
 * output folder, then calls LiveUiEnter to hide the operation column and dim the bars. It waits in
 * RunLiveNetAsync until either side stops, and its finally block calls LiveUiLeave, which
 * restores the hidden views and shows a timed notice. Board links come from a camera scan, an
 * environment variable or an outside handoff; LiveLink parses them and LiveBoardPage opens
 * modally. Slide-page videos are read from a selection file, and a player is started or disposed
 * as the page changes, reusing a preloaded player when it matches the page.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using NorroRia.Localization;
using NorroRia.LiveNet;
using NorroRia.Media;
using NorroRia.Motion.Live;
using NorroRia.Presentation;
using NorroRia.Rbfx;

namespace NorroRia.Pages;

public partial class DemoPage : NorroRia.Rbfx.RbfxHostPage
{
    private void LiveUiEnter(LiveUiMode mode)
    {
        // 開いたままで顔だけ替わる時は、隠した部品もそのまま。切る時だけ戻す
        if (_liveUiMode != LiveUiMode.None)
        {
            // Only the mode and panel look change here. Clearing _liveHidden on a second entry
            // would lose the views that LiveUiLeave must restore.
            _liveUiMode = mode;
            LiveUiPanelFor(mode);
            return;
        }
        _liveUiMode = mode;
        // Cancels a pending ended-notice timer so ShowEndedAsync cannot hide anything during the
        // new session. The label is hidden directly on the next line.
        _liveEndedCts?.Cancel();
        LiveEndedLabel.IsVisible = false;
        // Only views that were visible on entry are recorded, so LiveUiLeave re-shows exactly
        // those and leaves already hidden controls hidden.
        _liveHidden.Clear();
        // 操作の列のうち見えている部品を隠す。ライブの欄は残す
        foreach (View v in OpColumn.Children.OfType<View>())
        {
            // LivePanel sits inside OpColumn, so it must be skipped or it would be hidden with
            // everything else.
            if (ReferenceEquals(v, LivePanel)) continue;
            if (v.IsVisible) { _liveHidden.Add(v); v.IsVisible = false; }
        }
        // 上・タブ・レールの帯は押せなくして薄くする
        foreach (View ui in new View[] { TabBar, TopBar, RailBar })
        {
            ui.IsEnabled = false;
            ui.Opacity    = 0.4;
        }
        LiveUiPanelFor(mode);
        // Clears any hold progress left from the previous session before the panel appears.
        LiveStopHold.Reset();
        LiveStopHint.IsVisible = false;
        LivePanel.IsVisible    = true;
        Log(LU + $"ライブの欄を出した（{mode}）・隠した部品 {_liveHidden.Count}");
    }

    /// <summary>ライブの欄の外見を、しているライブに合わせる。</summary>
    private void LiveUiPanelFor(LiveUiMode mode)
    {
        // Every mode other than Recv and Send falls through to the camera title.
        LivePanelTitle.Text = mode == LiveUiMode.Recv ? Str.Live_PanelRecvTitle
                            : mode == LiveUiMode.Send ? Str.Live_PanelSendTitle
                            :                           Str.Live_PanelCameraTitle;
        // QR と住所の列は受ける側だけ。ヘルプの札も、している方に合わせる
        if (_liveHelp != null)
            Ui.HelpTip.SetId(_liveHelp, mode == LiveUiMode.Recv ? "LiveReceive" : "LivePrep");
        bool recv = mode == LiveUiMode.Recv;
        // LiveRecvUiAsync clears the source before entering, so the image stays hidden until
        // LiveRecvShowQr sets a new one.
        LiveQrImage.IsVisible    = recv && LiveQrImage.Source != null;
        // _liveQrBig is the size state kept by LiveQrToggle, so the hint follows the last size
        // chosen.
        LivePanelHint.IsVisible  = recv && _liveQrBig;
        LivePanelAddr.IsVisible  = recv;
        LivePanelStatus.Text     = "";
        StreamPanelFor(recv);
    }

    /// <summary>ライブの欄を閉じて、隠した部品を戻す。</summary>
    private void LiveUiLeave(string ended)
    {
        // The early return lets the finally block in LiveRecvUiAsync call this unconditionally,
        // and a repeat call neither re-enables the bars twice nor shows a second notice.
        if (_liveUiMode == LiveUiMode.None) return;
        Log(LU + $"ライブの欄を閉じた（{_liveUiMode}）・{ended ?? "（知らせなし）"}");
        _liveUiMode = LiveUiMode.None;
        LivePanel.IsVisible = false;
        // Clearing the source and link means a later LiveUiPanelFor keeps the QR hidden until a
        // new link is generated.
        LiveQrImage.Source   = null;
        LiveQrImage.IsVisible = false;
        _liveQrLink = "";
        foreach (View v in _liveHidden) v.IsVisible = true;
        _liveHidden.Clear();
        foreach (View ui in new View[] { TabBar, TopBar, RailBar })
        {
            ui.IsEnabled = true;
            ui.Opacity    = 1.0;
        }
        // A null or empty text shows no notice; LiveRecvUiAsync passes an empty string when the
        // sender just closed. The task is not awaited.
        if (!string.IsNullOrEmpty(ended)) _ = ShowEndedAsync(ended);
    }

    /// <summary>止まった旨を数秒出す。前のを止めてから出す。</summary>
    private async Task ShowEndedAsync(string text)
    {
        _liveEndedCts?.Cancel();
        // Each call replaces _liveEndedCts, so only the newest notice can hide the label. An older
        // call whose delay is cancelled returns without touching the newer text.
        var cts = _liveEndedCts = new CancellationTokenSource();
        LiveEndedLabel.Text = text;
        LiveEndedLabel.IsVisible = true;
        // The notice stays for 5000 ms, that is five seconds, unless a newer call cancels it.
        try { await Task.Delay(5000, cts.Token); }
        catch (OperationCanceledException) { return; }    // 次のライブが出した。隠さない
        LiveEndedLabel.IsVisible = false;
    }

    /// <summary>止めるの長押しを押し切った。受ける側でライブが動いていれば止めた印を付け、
    /// そうでなければここで欄を閉じる。</summary>
    private async void OnLiveStopCompleted(object sender, EventArgs e)
    {
        // Invariant culture keeps the time text free of locale-specific separators.
        string time = DateTime.Now.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
        LivePanelStatus.Text = Str.Live_Stopping;
        try
        {
            // 受ける側のライブが動いていれば、止めた印だけ付ける
            if (_liveUiMode == LiveUiMode.Recv && _ln is { } recvOut)
            {
                // Setting StopBy makes the continue predicate in LiveRecvUiAsync return false.
                // Because the value is "mac" rather than "board", that method then picks the
                // stopped-here message.
                recvOut.StopAt = LiveWire.Now;
                recvOut.StopBy = "mac";
                Log("[LiveL3] 画面の「ライブを止める」を押し切った");
                return;    // 欄は受ける側の待ちが印を見て閉じる
            }
            // それ以外はここで欄を閉じる
            LiveUiLeave(Str.Live_StoppedHere(time));
        }
        catch (Exception ex) { Log(LU + $"止める誤り：{ex}"); }
        await Task.CompletedTask;
    }

    // 受ける側のライブを始める
    private async void OnLiveRecvClicked(object sender, EventArgs e)
    {
        // The tier check runs first, so a locked feature returns before the busy check writes to
        // the status label.
        if (TierLocked(Billing.Feature.Live)) return;
        // ライブの最中は塞ぐ
        if (LiveUiBusy) { StatusLabel.Text = Str.Live_Busy; return; }
        _streamConfirmed = false;
        // Passing null and 0 makes LiveRecvUiAsync generate a random key and a ui_ tag. The port 0
        // is passed unchanged to RunLiveNetAsync.
        try { await LiveRecvUiAsync(null, 0, null); }
        catch (Exception ex) { Log(L3 + $"例外: {ex}"); }
    }

    /// <summary>受ける側のライブを画面の欄つきで始め、終わるまで待つ。合言葉・番号・札が渡されればそれを使う。</summary>
    private async Task<LiveNetRun?> LiveRecvUiAsync(string? key, int port, string? tag)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        // Stays true for the whole session and is reset in finally, even when an exception
        // escapes.
        _liveRecvUi = true;
        LiveNetRun? run = null;
        string? ended = null;
        try
        {
            // Eight random bytes become a 16-character lowercase hex string.
            key ??= Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(8)).ToLowerInvariant();
            // The zero-padded timestamp runs from the most significant field to the least, so ui_
            // tags sort by time under ordinal comparison. The cleanup below relies on this.
            tag ??= "ui_" + DateTime.Now.ToString("yyyyMMdd_HHmmss", inv);
            string outRoot = Path.Combine(VideoFitRoot(), "evsalia_live_out");
            Directory.CreateDirectory(outRoot);
            // 古いライブの束は保管を食う。名前が時で並ぶから、新しい順に二つは残す
            if (tag.StartsWith("ui_", StringComparison.Ordinal))
            {
                // Sorting descending puts the newest sessions first. The keep set is the two
                // newest plus up to 10 entries whose names end in .jpg; every other
                // ui_* folder is deleted, and delete failures are ignored so a locked folder
                // cannot block the start. Caller-supplied tags skip this cleanup.
                var old = Directory.GetDirectories(outRoot, "ui_*").OrderByDescending(d => d, StringComparer.Ordinal).ToList();
                var keep = old.Take(2).Concat(old.Where(d => Path.GetFileName(d).EndsWith(".jpg", StringComparison.Ordinal))
                                                 .Take(10)).ToHashSet();
                foreach (string d in old.Where(d => !keep.Contains(d)))
                { try { Directory.Delete(d, true); } catch (Exception) { } }
            }
            string outDir = Path.Combine(outRoot, tag);
            Directory.CreateDirectory(outDir);
            Log(L3 + "画面のライブ（受ける）を始める：" + tag);
            LiveQrImage.Source = null;    // 住所が決まるまで QR は出さない
            // The panel is shown before the core wait starts. LiveRecvShowQr is passed as a
            // callback and fills in the QR once the receiver has a port.
            LiveUiEnter(LiveUiMode.Recv);
            // NaN in PeerStopSeenAt means not yet seen, so only the first sighting of PeerStopped
            // is timed.
            run = await RunLiveNetAsync(key, outDir, tag, port, true, LiveRecvShowQr,
                r =>
                {
                    // 相手が止めたのを初めて見た時を覚える
                    if (r.Recv.PeerStopped != null && double.IsNaN(r.PeerStopSeenAt))
                        r.PeerStopSeenAt = LiveWire.Now;
                    return r.StopBy == null && r.Recv.PeerStopped == null;    // 止めた／相手が止めたら待ちを終える
                });
            // The first matching case wins. For example, when StopBy is "mac" and the peer has
            // also stopped, the stopped-here message is chosen over the peer message.
            string hm = DateTime.Now.ToString("HH:mm:ss", inv);
            // run が無い＝始まる前に終わった。理由は状態の文が持つ
            ended = run == null ? StatusLabel.Text
                  : run.StopBy == "board" ? Str.LiveBoard_StoppedByBoard(hm)   // 板が止めた
                  : run.StopBy != null    ? Str.Live_StoppedHere(hm)           // 受ける側が自分で止めた
                  : run.Recv.PeerStopped != null ? Str.Live_StoppedByPhone(hm) // 送る側が止めた
                  : null;                 // 送る側が畳んだ。知らせは出さない
        }
        catch (Exception ex) { Log("[LiveL3] 例外: " + ex.GetType().Name + ": " + ex.Message); ended = ex.Message; }
        finally
        {
            _liveRecvUi = false;
            // LiveUiLeave skips the notice for an empty string, so a null result shows nothing,
            // while an exception message is shown.
            LiveUiLeave(ended ?? "");   // 送る側が畳んだ時は知らせを出さない
        }
        // Null means the session ended before a run existed.
        return run;
    }

    /// <summary>QR と住所を受ける側の欄に出す。QR は大きく出して始める。</summary>
    private void LiveRecvShowQr(LiveNetRun run)
    {
        var addrs = LiveReceiver.QrAddresses();
        string who = LiveMachineName();
        // The link carries the candidate addresses, the receiver port, the key and the machine
        // name. The key is replaced by a placeholder before the link is logged.
        string link = LiveLink.Make(addrs, run.Recv.Port, run.Key, who);
        _liveQrLink = link;
        LiveQrImage.Source = Storage.QrCodeService.GenerateImageSource(link, 8);
        LiveQrToggle(true);    // 大きく出して始める
        LiveQrImage.IsVisible = true;
        LivePanelHint.Text    = Str.Live_RecvQrHint;
        LivePanelAddr.Text    = Str.Live_RecvAddr(who,
                                     addrs.Count == 0 ? "—" : string.Join(", ", addrs), run.Recv.Port);
        LivePanelStatus.Text  = Str.Live_RecvWaitingFor("0:00");
        Log(L3 + $"QR を出した：{link.Replace(run.Key, "<合言葉>")}（{link.Length} 字・住所の候補 {addrs.Count}）");
        if (addrs.Count == 0) Log(L3 + "NG QR に入れる家の中の網の住所が無い（Wi-Fi・有線につながっていない）");
        // 自動の試しの時は、QR の文を記録へ残す
        string? autorun = Environment.GetEnvironmentVariable("EVSALIA_AUTORUN");
        // Only for these two autorun values, one tab-separated line is appended to live_link.txt.
        // The folder already exists because LiveRecvUiAsync created it before this callback runs.
        if (autorun == "demo-live-ui" || autorun == "demo-live-stream")
            File.AppendAllText(Path.Combine(VideoFitRoot(), "evsalia_live_out", "live_link.txt"),
                $"{_liveUiRep}\t{_liveUiRepMode}\t{link}\n");
    }

    /// <summary>QR の大きさを切り替える。大きい時だけ読み方の文を出す。</summary>
    private void LiveQrToggle(bool big)
    {
        _liveQrBig = big;
        // 240 in landscape and 200 in portrait when big, 64 when small.
        int size = big ? (Landscape ? 240 : 200) : 64;   // 大：横幅いっぱいに近く／小：元の大きさ
        LiveQrImage.WidthRequest  = size;
        LiveQrImage.HeightRequest = size;
        // The hint belongs to the receiving panel, so it stays hidden in other modes even at the
        // big size.
        LivePanelHint.IsVisible   = big && _liveUiMode == LiveUiMode.Recv;
    }

    /// <summary>受ける側の欄の中身を新しくする。待ちの長さか状態の文を出し、板がつないでいればその名を
    /// 足す。つながったら QR を畳む。</summary>
    private void LiveRecvPanelTick(LiveNetRun run)
    {
        var r = run.Recv;
        if (!run.HadConnection)
        {
            // Elapsed seconds are clamped at zero and shown as minutes:seconds. For example, 125.7
            // s gives TotalMinutes 2 and Seconds 5, so the text is 2:05.
            var since = TimeSpan.FromSeconds(Math.Max(0, LiveWire.Now - run.Start));
            LivePanelStatus.Text = Str.Live_RecvWaitingFor($"{(int)since.TotalMinutes}:{since.Seconds:00}");
        }
        else
        {
            // Once any connection has happened, the panel mirrors the page status text.
            LivePanelStatus.Text   = StatusLabel.Text;
        }
        // 板がつないでいればその名を、離れたらその旨を足す
        var boards = r.BoardDevices;
        // The lost message appears only if a board was accepted earlier and none is listed now.
        if (boards.Count > 0)
            LivePanelStatus.Text += "\n" + Str.LiveBoard_PanelOn(string.Join("・", boards));
        else if (r.BoardAccepted > 0)
            LivePanelStatus.Text += "\n" + Str.LiveBoard_PanelLost;
        // つながったら QR を一度だけ畳む
        if (r.Connected && !run.QrFolded)
        {
            // QrFolded is kept per run, so later ticks leave the QR size alone after the first
            // fold.
            run.QrFolded = true;
            LiveQrToggle(false);
        }
    }

    private static string LiveMachineName()
    {
        string name;
        // A blank, generic or failing name falls back to Environment.MachineName. The result is
        // cut to 40 characters, so a 52-character name keeps its first 40.
        try { name = DeviceInfo.Current.Name; } catch (Exception) { name = ""; }   // Mac は一般名のことがある
        if (string.IsNullOrWhiteSpace(name) || name == "Mac" || name == "iPad" || name == "iPhone"
            || name == "localhost")
            name = Environment.MachineName;
        if (name.Length > 40) return name[..40];   // 長い名は 40 字で切る
        return name;
    }

    // 送る側のライブ
    private async void OnLiveSendClicked(object sender, EventArgs e)
    {
        if (TierLocked(Billing.Feature.Live)) return;
        // この機では送る側は出さない。スマートフォンで出す
        StatusLabel.Text = Str.Live_OnlyPhone;
        await Task.CompletedTask;
    }

    /// <summary>ライブのリンクを読む。読めなければ理由を出し、読めてもこの機では送る側にならず、
    /// その旨を出す。</summary>
    internal async Task LiveSendFromTextAsync(string text, bool confirm, string via)
    {
        // TryParse returns a target, a reason and a too-new flag. The message order is: a too-new
        // link first, then a recognisable live link with the reason it failed, otherwise a
        // not-a-live-link message.
        var (t, why, tooNew) = LiveLink.TryParse(text);
        if (t == null)
        {
            Log("[LiveUi] ライブのリンクを使えない（" + via + "）：" + why);
            StatusLabel.Text = tooNew ? Str.Live_NewerLiveQr
                             : LiveLink.IsLive(text) ? Str.Live_BadLiveQr(why ?? "")
                             : Str.Live_NotLiveQr;
            return;
        }
        // 読めたリンクもこの機では使わない
        Log("[LiveUi] ライブのリンク（" + via + "）はスマートフォンだけで使う");
        StatusLabel.Text = Str.Live_OnlyPhone;
        await Task.CompletedTask;
    }

    // 板を開く：板が出すリンクの QR を読んで、板の頁を出す
    private async void OnLiveBoardClicked(object sender, EventArgs e)
    {
        if (TierLocked(Billing.Feature.Live)) return;
        if (LiveUiBusy) { StatusLabel.Text = Str.Live_Busy; return; }
        try
        {
            // The permission request is shown only when the camera is not already granted. A
            // refusal ends with a status message.
            if (await Permissions.CheckStatusAsync<Permissions.Camera>() != PermissionStatus.Granted)
                if (await Permissions.RequestAsync<Permissions.Camera>() != PermissionStatus.Granted)
                { StatusLabel.Text = Str.Live_NoCameraPermission; return; }
            var sw = Stopwatch.StartNew();
            string? raw = await QrScannerPage.ScanAsync(this);
            // Only a classification of the scanned text is logged, not the text itself. A null
            // result means nothing was read and ends quietly.
            Log(LU + $"板：QR を読んだ（{sw.Elapsed.TotalSeconds:0.0} 秒）：{(raw == null ? "（なし）" : LiveLink.IsLive(raw) ? "ライブのリンク" : "ライブでない")}");
            if (raw == null) return;
            var (t, why, tooNew) = LiveLink.TryParse(raw);
            if (t == null) { StatusLabel.Text = tooNew ? Str.Live_NewerLiveQr : LiveLink.IsLive(raw) ? Str.Live_BadLiveQr(why ?? "") : Str.Live_NotLiveQr; return; }
            await LiveBoardOpenAsync(t, check: false);
        }
        catch (Exception ex) { Log(LU + $"板の例外: {ex}"); StatusLabel.Text = ex.Message; }
    }

    /// <summary>板の頁を開く。描く側が整うのを少し待ってから出し、check なら確かめを走らせる。</summary>
    private async Task LiveBoardOpenAsync(LiveLink.Target t, bool check)
    {
        await Task.Delay(300);    // 前の画を閉じたばかり。片づけの間を置く
        var sw = Stopwatch.StartNew();
        // Polls every 100 ms for up to 30 seconds until RbfxReady is true and
        // _restoring is false, then opens the page even if the wait timed out.
        while (sw.Elapsed.TotalSeconds < 30 && (!RbfxReady || _restoring))
            await Task.Delay(100);
        Log(LU + $"板を開く：{t.Name}・候補 {string.Join(",", t.Hosts)}・番号 {t.Port}（{t.Form}）");
        var page = new LiveBoardPage(t);
        await Navigation.PushModalAsync(page);
        // Only the environment-driven path passes check as true.
        if (check) await page.RunCheckAsync();
    }

    /// <summary>環境変数のリンクで板の頁を開き、確かめを走らせる。読めなければ記録して終える。</summary>
    private async Task LiveBoardCheckAsync()
    {
        // A missing variable becomes an empty string, which fails to parse and ends after the two
        // log lines.
        var env = Environment.GetEnvironmentVariable("EVSALIA_LIVE_LINK") ?? "";
        var (t, why, tooNew) = LiveLink.TryParse(env);
        if (t == null)
        {
            Log("[LiveBoard] NG リンクを読めない：" + why);
            Log("[LiveBoard] ===== リモコン 終わり =====");
            return;
        }
        await LiveBoardOpenAsync(t, check: true);
    }

    /// <summary>外から渡ったライブのリンクを受ける。記録してからこの頁へ移り、頁が出たらリンクを読ませる。</summary>
    internal static void HandleLiveLink(string text, string via, bool confirm)
    {
        // Static, so it can run before the page exists. The link is logged first, then the work
        // moves to the main thread.
        var (t, why, _) = LiveLink.TryParse(text);
        PackLog("ライブのリンクを受けた（" + via + "）：" + (t == null ? "使えない（" + why + "）"
            : $"{t.Name}・候補 {t.Hosts.Count}・番号 {t.Port}・{t.Form}"));
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            try
            {
                await Ui.ShellNav.GoAsync("//demo", "ライブのリンク");
                var dl = Stopwatch.StartNew();
                // Waits up to 30 seconds for Instance after navigation. If it is
                // still null, the link is dropped after that log.
                while (Instance == null && dl.Elapsed.TotalSeconds < 30)
                    await Task.Delay(100);
                if (Instance is { } pg) await pg.LiveSendFromTextAsync(text, confirm, via);
            }
            catch (Exception ex) { PackLog($"ライブのリンクを開けなかった：{ex}"); }
        });
    }

    /// <summary>ローカルのポートに口があるか（0.5 秒で見切る）。</summary>
    private static async Task<bool> CanConnectAsync(int port)
    {
        using var c = new TcpClient();
        try { using var cts = new CancellationTokenSource(500);
            // A 500 ms token bounds the loopback connect. Any exception, timeout included, gives
            // false, and the client is disposed either way.
            await c.ConnectAsync("127.0.0.1", port, cts.Token); return true; }
        catch (Exception) { return false; }
    }

    // ---- カメラのライブに足す動画 ----

    /// <summary>動画の箱が使う時計（秒）。</summary>
    private static double LvWall
    {
        get => LiveVideoPlayer.Wall;
    }

    /// <summary>いま動画を流している頁か。</summary>
    private bool LiveVideoShowing => _lvPlayer != null;

    /// <summary>動画の表を空にしてから、選びの記録の動画の頁を読み直す。</summary>
    private void LiveVideoLoad(bool phone)
    {
        // All per-session counters and timing lists are reset before the selection is read, even
        // when the guard below then returns.
        LiveVideoStopAll("始め直し");
        _liveVideos.Clear();
        _lvStartMs.Clear();
        _lvEndMs.Clear();
        _lvSlots = _lvSlotsMiss = _lvPlays = _lvPrevShown = 0;
        // This return and the one on a missing videos array both skip the preload at the end.
        if (!_liveSlidesOn || phone || LiveSceneId() != LiveSlidesSceneId) return;
        try
        {
            var doc = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(LiveSlidesSelectionPath));
            if (doc!["videos"] is not System.Text.Json.Nodes.JsonArray vs) return;
            foreach (var n in vs)
            {
                if (n == null) continue;
                // A missing page number becomes 0 and is skipped along with pages outside
                // 1.._liveSlideCount and entries with no file.
                int page = n["page"]?.GetValue<int>() ?? 0;
                string file = n["file"]?.GetValue<string>() ?? "";
                if (page < 1 || page > _liveSlideCount || file.Length == 0) continue;
                // Forward slashes in the stored file name are converted to the local separator
                // before joining with LiveSlidesDir.
                string path = Path.Combine(LiveSlidesDir, file.Replace('/', Path.DirectorySeparatorChar));
                if (!File.Exists(path))
                { Log(LVD + $"{page} 頁の動画 {file} が無い（代わりの頁だけ）"); continue; }
                // Defaults are duration 0, audio on and volume 1.0. A later entry for the same
                // page overwrites the earlier one.
                _liveVideos[page] = new LiveVideoSpec(page, path,
                    n["duration_s"]?.GetValue<double>() ?? 0.0,
                    n["audio"]?.GetValue<bool>() ?? true,
                    n["volume"]?.GetValue<double>() ?? 1.0,
                    file);
            }
            Log(LVD + $"動画の頁 {_liveVideos.Count} 個：{string.Join("・", _liveVideos.Values.OrderBy(x => x.Page).Select(x => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{x.Page} 頁 {x.File} {x.Duration:0.##} 秒{(x.Audio ? "" : "・音なし")}")))}");
        } catch (Exception ex) { Log("[LiveVideo] 動画の頁を読めない：" + ex.Message); }
        LiveVideoPreloadFor(_liveSlidePage);    // 今の頁に合わせて前もって開く
    }

    /// <summary>止まる時の片づけ（出す先の終わり・読みの作り直し・もとの画へ戻る）。</summary>
    private void LiveVideoStopAll(string why)
    {
        // Disposes both the playing and the preloaded players and resets the page and end-time
        // state. The stream audio overlay is cleared only when this code had set it.
        if (_lvPlayer is { } p) { Log($"[LiveVideo] 片付けた（{why}）：" + p.Summary()); p.Dispose(); }
        _lvPlayer = null;
        _lvEnded = false;
        _lvPage = 0;
        _lvEndWall = double.NaN;
        _lvPreload?.Dispose();
        _lvPreload = null;
        _lvPreloadPage = 0;
        if (_streamVideoAudio)    // 動画の音を配信から外す
        {
            if (_stream is { } aov) aov.AudioOverlay = null;
            _streamVideoAudio = false;
        }
        LiveVideoPanelUpdate();
    }

    /// <summary>ライブの終わりに動画のまとめを記録して片付ける。</summary>
    private void LiveVideoEndLive()
    {
        // The summary is logged only when videos were loaded or played. Q gives a fixed none-text
        // for an empty list.
        if (_liveVideos.Count > 0 || _lvPlays > 0)
        {
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            string Q(List<double> v)
            {
                if (v.Count == 0) return "なし";
                var q = LatencyQuantiles(v);
                return string.Create(inv, $"{v.Count} 回 中央 {q.Item1:0.0}・95% {q.Item2:0.0}・最大 {q.Item3:0.0} ms");
            }
            Log(LVD + $"まとめ：動画の頁 {_liveVideos.Count}・流し始めた {_lvPlays} 回・配信の画に出した {_lvSlots} 枚（コマが無く 3D のまま {_lvSlotsMiss}）・押してから配信の画が動画になるまで {Q(_lvStartMs)}・終わりから演者の画まで {Q(_lvEndMs)}・欄の写しを替えた {_lvPrevShown} 回");
        }
        LiveVideoStopAll("ライブの終わり");
        _liveVideos.Clear();
    }

    /// <summary>頁が替わった所で呼ぶ。動画の頁なら箱を流し始め、その頁を離れたら畳む。</summary>
    private void LiveVideoOnPage(int page, string source)
    {
        // 別の頁へ移ったら、いま流している箱を畳む
        if (_lvPlayer != null && _lvPage != page)
        {
            // Leaving the player's page disposes it. Returning to the same page while it is still
            // playing does not restart it, because the start below needs _lvPlayer to be null.
            Log($"[LiveVideo] 動画の頁を離れた（{source}）：" + _lvPlayer.Summary());
            _lvPlayer.Dispose(); _lvPlayer = null;
            _lvEnded = false; _lvEndWall = double.NaN;
        }
        if (_liveVideos.TryGetValue(page, out var vs) && _lvPlayer == null)
        {
            // A preloaded player is reused only if it was opened for this page. A preload for
            // another page is disposed and a new player is built.
            bool preHit = _lvPreload != null && _lvPreloadPage == page;    // 前もって開いた箱があればそれを使う
            var box = preHit ? _lvPreload! : null;
            if (!preHit) { _lvPreload?.Dispose(); box = NewLiveVideoPlayer(vs); }
            _lvPreload = null; _lvPreloadPage = 0;
            _lvPlayer = box; _lvPage = page;
            _lvEnded = false; _lvEndWall = double.NaN;
            // 押した時があればそこから、無ければ今から数える
            _lvPressWall = _liveSlidePressTicks != 0
                ? (double)_liveSlidePressTicks / Stopwatch.Frequency
                : LvWall;
            _lvFirstLogged = false;
            box.Play();
            _lvPlays++;
            Log(LVD + $"{page} 頁の動画を流し始めた（{source}）：{vs.File}・前もって開いて{(preHit ? "あった" : "いない")}・解けて {(box.Ready ? "いる" : "いない")}");
            LiveVideoAttachAudio();
        }
        // Runs on every page change, whether or not a video started, so the preload follows the
        // current page.
        LiveVideoPreloadFor(page);    // この頁に合わせて前もって開く
        LiveVideoPanelUpdate();
    }

    /// <summary>頁の動画の箱を作る。長さは 300 秒まで、大きさは配信に合わせる。</summary>
    private LiveVideoPlayer NewLiveVideoPlayer(LiveVideoSpec spec) =>
        new(spec.Path, Math.Min(spec.Duration > 0 ? spec.Duration : 300, 300), spec.Audio, spec.Volume,
            _stream?.Width ?? 1280, _stream?.Height ?? 720, m => Log(m));
}
