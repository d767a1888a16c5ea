/*
 * Connects phone remote boards to a live run and keeps them in step with the studio.
 * LiveBoardAttach makes a fresh BoardTrack in _lb and hooks receiver events; every handler runs on
 * the main thread. Commands go through LiveBoardApply, which acts on slides, layout, video, stop,
 * preparation, stream or voice, records latency rows and then republishes. LiveBoardPublish sends
 * a JSON state whose revision rises only when its core part changes, plus current and next slide
 * thumbnails; LiveBoardTick republishes once NextPublish passes. Handlers holding an older track
 * drop their work once _lb has been replaced. LiveL1WriteMeasures separately dumps the collected
 * arm measures to a TSV file and logs summaries.
 */
using NorroRia.Localization;
using NorroRia.LiveNet;
using NorroRia.Media;
using NorroRia.Motion.Live;
using NorroRia.Motion.VideoFit;
using CommunityToolkit.Maui.Core;
using CommunityToolkit.Maui.Views;
using Microsoft.Maui.Layouts;
using System.Text;
using System.Text.Json.Nodes;

namespace NorroRia.Pages;

public partial class DemoPage
{
    /// <summary>
    /// Does nothing when no measures were collected; otherwise writes one TSV row per frame, then
    /// logs counts and per-window summaries.
    /// </summary>
    void LiveL1WriteMeasures()
    {
        if (_l1Meas.Count == 0) return;
        var ci = System.Globalization.CultureInfo.InvariantCulture;
        // Takes frames whose T lies in [a, y], with 1e-6 slack at both ends, and sorts the chosen
        // value. The middle entry is v[Length / 2], the upper one for even counts: for 4 values it
        // is index 2. It reports that entry with the minimum, maximum and frame count, and a plain
        // "none" line for an empty window.
        string Win(double a, double y, Func<ApplyFit.LiveMeasures, double> z, string name)
        {
            var v = _l1Meas.Where(x => x.T >= a - 1e-6 && x.T <= y + 1e-6)
                .Select(x => z(x.M)).OrderBy(x => x).ToArray();
            return v.Length == 0 ? $"{name} 無し"
                : string.Create(ci, $"{name} 中央 {v[v.Length / 2]:0.0}・最小 {v[0]:0.0}・最大 {v[^1]:0.0}cm（{v.Length} コマ）");
        }
        // The header columns must stay in the same order as the fields each row appends below.
        var b = new StringBuilder("t\ttouch_w\tcross_w\tarm_front\ttip_idx_cm\ttip_thumb_cm\tarmarm_cm\tfront\thand_out_L\thand_out_R\thand_on_L\thand_on_R\n");
        // A null Front is written as "-" so every row keeps the same number of columns.
        foreach (var (t, bulge, del, idx, m) in _l1Meas)
            b.Append(string.Create(ci, $"{t:0.###}\t{bulge:0.##}\t{del:0.##}\t{idx}\t{m.TipIdxCm:0.##}\t{m.TipThumbCm:0.##}\t{m.ArmArmCm:0.##}\t{m.Front ?? "-"}\t{m.HandOutCm[0]:0.#}\t{m.HandOutCm[1]:0.#}\t{m.HandOnCm[0]:0.#}\t{m.HandOnCm[1]:0.#}\n"));
        var af = Environment.GetEnvironmentVariable("ATOI_EXPORT_OUT");
        // Goes to the ATOI_EXPORT_OUT directory when set, else the temp directory; source
        // "take3.mov" gives live_measures_take3.tsv, and no recording gives live_measures_rec.tsv.
        var path2 = Path.Combine(
            string.IsNullOrEmpty(af) ? Path.GetTempPath() : af,
            $"live_measures_{Path.GetFileNameWithoutExtension(_l1Rec?.Source ?? "rec")}.tsv");
        // A failed write is only logged; the summary below still runs and names the path.
        try { File.WriteAllText(path2, b.ToString()); }
        catch (Exception ex) { Log($"[LiveL1] 物差しの表を書けなかった: {ex.Message}"); }
        // Frames with positive Bulge, with positive Del, and with arms more than 1 cm past each
        // other.
        var arr = _l1Meas.Count(x => x.Bulge > 0);
        var bg = _l1Meas.Count(x => x.Del > 0);
        var over = _l1Meas.Count(x => x.M.ArmArmCm < -1.0);
        Log($"[LiveL1] 書いた差分の物差し：寄せ {arr} コマ・型 {bg} コマ・腕どうし −1cm 未満 {over} コマ・" +
            $"{Win(1.5, 2.5, m => m.TipIdxCm, "1.5〜2.5 秒の人差し指の先")}・" +
            $"{Win(0.8, 2.6, m => m.ArmArmCm, "0.8〜2.6 秒の腕どうし")}・" +
            $"{Win(0.8, 2.6, m => m.HandOnCm[1], "右手と左の二の腕")}（表 {path2}）");
        // Among frames in the 0.8–2.6 s window that have a Front, counts how many are "R".
        var fr = _l1Meas.Where(x => x.T is >= 0.8 and <= 2.6 && x.M.Front != null).ToList();
        if (fr.Count > 0)
            Log($"[LiveL1] 0.8〜2.6 秒の手前の前腕：右 {fr.Count(x => x.M.Front == "R")}／{fr.Count} コマ");
    }

    /// <summary>
    /// The track created here is captured by every handler. The handlers stay attached to run.Recv,
    /// so a later attach adds more; the ReferenceEquals checks make the older ones inert.
    /// </summary>
    void LiveBoardAttach(LiveNetRun run)
    {
        var t = _lb = new BoardTrack();
        // Queuing onto the main thread keeps all slide and UI state on one thread and applies
        // commands in arrival order.
        run.Recv.BoardCommand += c =>
            MainThread.BeginInvokeOnMainThread(() => LiveBoardApply(run, t, c));
        run.Recv.BoardDrawn += (id, dev, rev, at) =>
            // _lb が替わっていたら数えない。板の時刻が無いときは受けた時刻で数える。
            MainThread.BeginInvokeOnMainThread(() =>
            {
                if (ReferenceEquals(_lb, t) && t.RevAt.TryGetValue(rev, out var sent))
                    t.Drawn.Add(((double.IsNaN(at) ? LiveWire.Now : at) - sent) * 1000d);
            });
        // A board joining or leaving gets the full state at once and has the voice resent.
        run.Recv.BoardChanged += (dev, deck, shown) => MainThread.BeginInvokeOnMainThread(() => { if (ReferenceEquals(_lb, t)) LiveBoardPublish(run, dev); });
        run.Recv.BoardChanged += (dev, deck, shown) => MainThread.BeginInvokeOnMainThread(() => { if (ReferenceEquals(_lb, t)) StreamResendVoice("板・" + dev); });
        // Loaded before the first publish so that state already carries notes and deck.
        LiveSlidesBoardLoad();
        // リモコンが見ているあいだだけ、板は Esc を受け取る。
        PresenterInput.EscActive = run.Ui;
        LiveBoardPublish(run, "開いた");
    }

    /// <summary>スライドのメモと絵を、板が見せられる形に。スライドなしなら何もしない。</summary>
    void LiveSlidesBoardLoad()
    {
        // Reset first, so a skipped or failed load leaves no notes, no deck and an empty thumbs
        // path, which turns off thumbnail sending in LiveBoardPublish.
        _liveSlideNotes = Array.Empty<string>();
        _liveSlideDeck = "";
        _liveSlideThumbs = "";
        if (!_liveSlidesOn || LiveSceneId() != LiveSlidesSceneId) return;
        try
        {
            var doc = JsonNode.Parse(File.ReadAllText(LiveSlidesSelectionPath));
            var ns = doc["notes"] as JsonArray;
            _liveSlideNotes = ns != null ? ns.Select(x => (string)x ?? "").ToArray() : Array.Empty<string>();
            // The deck id is the "deck" field, otherwise a hex hash of "made"; string hashes in
            // .NET can differ between processes, so that fallback holds only within one run.
            _liveSlideDeck = (string)doc["deck"] ?? ((string)doc["made"] ?? "").GetHashCode().ToString("x8", System.Globalization.CultureInfo.InvariantCulture);
            _liveSlideThumbs = Path.Combine(LiveSlidesDir, "thumbs");
            // Only a missing directory triggers thumbnail making; an existing one, even partly
            // filled, is used as it is.
            if (!Directory.Exists(_liveSlideThumbs))   // 焼いてなければ焼く
            {
                // Each entry is a slide file under LiveSlidesDir with an optional page number; a
                // non-numeric "page" counts as none.
                var items = new List<(string Path, int? Page)>();
                using (var src = System.Text.Json.JsonDocument.Parse(
                    File.ReadAllText(SceneFilePath(LiveSlidesSceneId)),
                    new System.Text.Json.JsonDocumentOptions { CommentHandling = System.Text.Json.JsonCommentHandling.Skip, AllowTrailingCommas = true }))
                    foreach (var s in src.RootElement.GetProperty("slides").EnumerateArray())
                        items.Add((Path.Combine(LiveSlidesDir, s.GetProperty("file").GetString() ?? ""),
                            s.TryGetProperty("page", out var pg) && pg.ValueKind == System.Text.Json.JsonValueKind.Number ? pg.GetInt32() : null));
                var dir = _liveSlideThumbs;
                // Runs in the background without being awaited; dir is copied so the task does not
                // read the field later.
                _ = Task.Run(() => LiveSlidesMakeThumbs(items, dir));
            }
            Log(LB + $"板のメモ {_liveSlideNotes.Count(n => n.Length > 0)}/{_liveSlideCount} 頁・束 {_liveSlideDeck}");
        }
        catch (Exception ex) { Log("[LiveBoard] 板のメモ・絵を読めない：" + ex.Message); }
    }

    /// <summary>
    /// Applies one board command, counting it as Applied or Ignored, then logs its timings and
    /// republishes at once.
    /// </summary>
    void LiveBoardApply(LiveNetRun run, BoardTrack t, LiveReceiver.BoardCmd c)
    {
        var now = LiveWire.Now;
        // 板が外れていたら、もう誰も聞いていない。
        if (!ReferenceEquals(_lb, t)) return;
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        string did;
        // PressAt is in seconds and becomes Stopwatch ticks: 12.5 s at 10,000,000 ticks per second
        // gives 125,000,000; NaN becomes 0.
        var pressTicks = double.IsNaN(c.PressAt) ? 0L : (long)(c.PressAt * System.Diagnostics.Stopwatch.Frequency);
        switch (c.Cmd)
        {
            case "next" or "prev":
                if (!_liveSlidesOn) { did = "スライドなし"; t.Ignored++; break; }
                { var before = _liveSlideMoves; LiveSlideStep(c.Cmd == "next" ? 1 : -1, "board", pressTicks);
                  did = _liveSlideMoves != before ? $"頁 {_liveSlidePage}" : "端"; }
                t.Applied++; break;
            case "view":
                if (!_liveSlidesOn) { did = "スライドなし"; t.Ignored++; break; }
                {
                    var before = _liveSlideView;
                    // Any unknown or missing V selects Normal.
                    var v = c.V switch
                    {
                        "actor" => LiveSlideView.Actor,
                        "small" => LiveSlideView.Small,
                        "corner" => LiveSlideView.Corner,
                        _ => LiveSlideView.Normal
                    };
                    SetLiveSlideView(v, "board");
                    did = $"並べ方 {before}→{_liveSlideView}";
                }
                t.Applied++;
                break;
            // The part after "video_" (toggle, back10, head) goes to LiveVideoCommand; with no
            // player the command still reports its result but counts as ignored.
            case "video_toggle" or "video_back10" or "video_head":
                did = LiveVideoCommand(c.Cmd.Substring("video_".Length), "board");
                if (_lvPlayer == null) { t.Ignored++; break; }
                t.Applied++;
                break;
            case "stop":
                // Only the first stop sets StopAt, StopBy and the stopping device; later stops
                // count as applied but change nothing.
                if (run.StopBy == null && double.IsNaN(run.StopAt))
                {
                    run.StopAt = now;
                    run.StopBy = "board";
                    t.StoppedBy = c.Device;
                    LivePanelStatus.Text = Str.Live_Stopping;
                    Log("[LiveL3] リモコン（" + c.Device + "）で止めた");
                }
                did = "止める";
                t.Applied++;
                break;
            case "start_prep":
                // StartPrep returning false means preparation was not waiting to begin.
                did = run.Recv.StartPrep()
                    ? "準備を始める"
                    : "待っていない（準備はもう始まっている・カメラがまだ）";
                Log("[LiveL3] リモコン（" + c.Device + "）の「準備を始める」→ " + did);
                t.Applied++;
                break;
            case "stream_start":
                // Busy is checked before the key; the start is fired without being awaited.
                if (StreamBusy) did = "もう配信している";
                else if (!StreamCanStart) did = "キーが入っていない";
                else { StreamStartAsync("board", false); did = "配信を始める"; }
                Log("[LiveL3] リモコン（" + c.Device + "）の「配信を始める」→ " + did);
                t.Applied++;
                break;
            case "voice":
                // A missing value asks for "none".
                did = StreamSetVoice(c.V ?? "none", "board");
                t.Applied++;
                break;
            case "redo_prep":
                run.Recv.RedoPrep();
                Log("[LiveL3] リモコン（" + c.Device + "）の「準備をやり直す」");
                did = "準備をやり直す";
                t.Applied++;
                break;
            default:
                did = "知らない命令";
                t.Ignored++;
                break;
        }
        // 網・受けてから効くまで・押してから効くまで。
        var netMs = (c.RecvAt - c.PressAt) * 1000;
        var reactMs = (now - c.RecvAt) * 1000;
        var pick2 = (now - c.PressAt) * 1000;
        // Rows and PressToApply are both changed under the Rows lock; a NaN total is left out of
        // PressToApply.
        lock (t.Rows)
        {
            if (!double.IsNaN(pick2)) t.PressToApply.Add(pick2);  // 押してから効くまで
            t.Rows.Add(string.Create(inv, $"命令\t{c.Device}\t{c.Seq}\t{c.Cmd}{(c.V == null ? "" : ":" + c.V)}" +
                $"\t{netMs:0.0}\t{reactMs:0.0}\t{pick2:0.0}\t{did}"));
        }
        Log(LB + string.Create(inv, $"命令 {c.Cmd}{(c.V == null ? "" : ":" + c.V)} seq {c.Seq}（{c.Device}）→ {did}" +
            $"・押す→効いた {pick2:0.0} ms（網 {netMs:0.0}・受けた→効いた {reactMs:0.0}）"));
        // 効いたことをすぐ返す（見回りは 0.25 秒）。
        LiveBoardPublish(run, "命令");
    }

    /// <summary>
    /// Builds and sends the board state; it does nothing when no track is attached.
    /// </summary>
    void LiveBoardPublish(LiveNetRun run, string why)
    {
        var t = _lb;
        if (t == null) return;
        var now = LiveWire.Now;
        var recv = run.Recv;
        var prep = recv.Prep;
        // Checked in priority order: stopping, waiting when never connected, camera lost, hold,
        // preparing, calibrating, and only then live.
        var live = run.StopBy != null || !double.IsNaN(run.StopAt) ? "stopping"
            : !recv.Connected && !run.HadConnection ? "wait"
            : !recv.Connected ? "cam_lost"
            : recv.HoldPrep ? "hold"
            : prep != null && !prep.Finished && !run.Calibrated ? "prep"
            : !run.Calibrated ? "calib" : "live";
        // Set the first time live is seen and never reset here, so "since" counts from that
        // moment.
        if (live == "live" && double.IsNaN(t.StartedAt)) t.StartedAt = now;
        var slideView = _liveSlideView switch
        {
            LiveSlideView.Actor => "actor",
            LiveSlideView.Small => "small",
            LiveSlideView.Corner => "corner",
            _ => "normal"
        };
        var page = _liveSlidesOn ? _liveSlidePage : 0;
        // Page 0 reads the first note; with slides off the note stays empty.
        var nnote = Math.Max(1, page);
        var note = _liveSlidesOn && nnote <= _liveSlideNotes.Length ? _liveSlideNotes[nnote - 1] : "";
        var core = new JsonObject
        {
            ["live"] = live,
            ["machine"] = LiveMachineName(),
            ["cam"] = recv.Device,
            ["camOn"] = recv.Connected,
            ["slides"] = _liveSlidesOn,
            ["slide"] = page
        };
        core["count"] = _liveSlidesOn ? _liveSlideCount : 0;
        core["view"] = slideView;
        core["shown"] = _liveSlidesOn && _liveSlideView != LiveSlideView.Off;
        core["note"] = note;
        core["notePage"] = nnote;
        core["deck"] = _liveSlideDeck;
        core["boards"] = recv.BoardDevices.Count;
        core["stoppedBy"] = run.StopBy ?? recv.PeerStopped ?? "";
        // 待ち受けのときだけ、つなぐ先を載せる。
        core["link"] = live == "wait" ? _liveQrLink : "";
        core["guide"] = live == "prep" ? prep?.Current?.Key ?? "" : "";
        core["n"] = live == "prep" ? prep?.Current?.N ?? 0 : 0;
        core["stream"] = StreamStateName();
        core["streamCan"] = StreamCanStart;
        if (NorroRia.Media.StreamParts.Available)
            core["voice"] = StreamVoiceName();
        // 動画。器具が無いときは載せない。位置（pos）は改版の番号を進めないよう、核から外して後で足す。
        var vid = LiveVideoState();
        // Position is taken out so playback progress alone does not change Core and bump the
        // revision.
        if (vid != null) { var vc = vid.DeepClone().AsObject(); vc.Remove("pos"); core["video"] = vc; }
        var s = core.ToJsonString();
        // The revision and RevAt advance only when the core JSON text differs from the last one
        // sent.
        if (s != t.Core)
        {
            t.Core = s;
            t.Rev++;
            t.RevAt[t.Rev] = now;
            Log(LB + $"状態 rev {t.Rev}（{why}）：{live}・頁 {page}/{
                (_liveSlidesOn ? _liveSlideCount : 0)}・{slideView}・カメラ {
                (recv.Connected ? recv.Device : "なし")}・板 {recv.BoardDevices.Count}/{recv.BoardCount}");
        }
        // These fields are added after the comparison; they change on every publish without
        // raising the revision.
        core["rev"] = t.Rev;
        core["since"] = double.IsNaN(t.StartedAt) ? -1 : Math.Round(now - t.StartedAt, 1);
        core["streamSince"] = StreamSinceSeconds;
        core["streamDrop"] = StreamDropped;
        if (vid != null)
            if (core["video"] is JsonObject q) q["pos"] = vid["pos"]?.DeepClone();
        recv.PublishState(core.ToJsonString());
        // Each publish pushes the next tick publish 0.25 s later.
        t.NextPublish = now + 0.25;
        // Thumbnails are sent only with slides on, a thumbs path set and at least one board
        // present.
        if (_liveSlidesOn && _liveSlideThumbs.Length > 0 && recv.BoardCount > 0)
        {
            // いまの頁と次の頁の絵を届ける。
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            // Page 0 counts as 1, giving pages 1 and 2; on the last page the next one fails the
            // count check and is skipped.
            foreach (var p in new[] { Math.Max(1, page), Math.Max(1, page) + 1 })
                if (p <= _liveSlideCount)
                {
                    var path = Path.Combine(_liveSlideThumbs, p.ToString(inv) + ".jpg");
                    var deck = _liveSlideDeck;
                    // Keyed by deck and page; the JSON is built only when asked for and yields
                    // null when the file is missing or cannot be read.
                    _ = Task.Run(() => recv.SendImageOnce(deck + "/" + p,
                        () => { try { return File.Exists(path)
                            ? "{\"img\":" + p.ToString(inv) + ",\"deck\":\"" + deck + "\",\"jpg\":\"" + Convert.ToBase64String(File.ReadAllBytes(path)) + "\"}"
                            : null; } catch { return null; } }));
                }
        }
    }

    /// <summary>見回り。間が来たら状態を出し直す。</summary>
    void LiveBoardTick(LiveNetRun run)
    {
        var t = _lb;
        // Republishes only once NextPublish has passed, so frequent ticks cost nothing between
        // publishes.
        if (t != null && LiveWire.Now >= t.NextPublish) LiveBoardPublish(run, "見回り");
    }
}
