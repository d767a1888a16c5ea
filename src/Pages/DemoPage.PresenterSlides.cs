/*
 * Drives slide turning in the demo page. Presenter commands from remotes, on-screen buttons and
 * taps arrive through PresenterInput.Received at OnPresenterCommand, which either steps live
 * slides or moves the scene clock with PresenterNext or PresenterPrevious. In manual mode,
 * PresenterCheckWait clamps the clock to a wait point before a cue, and PresenterHold then counts
 * held seconds instead of letting time advance. ResumeFromWait releases the hold, and
 * EvaluateNowCore blends back over 0.3 seconds. The fields _clock, _slideWait, _resumeAt,
 * _blendFrom and _holdSeconds carry this state between calls, and PresenterReset clears them
 * together.
 */
namespace NorroRia.Pages;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NorroRia.Localization;
using NorroRia.Media;
using NorroRia.Motion;
using NorroRia.Presentation;
using NorroRia.Rbfx;
using NorroRia.Storage;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Media;
using RbfxMauiHost.Native;

public partial class DemoPage : RbfxHostPage
{
    // The slides turn by time, by the next/previous input (Presenter remotes included), or by the
    // viewer's tap, and the wait point holds the scene until the next command.

    static void PackLog(string m) => Log($"[PresPack] {m}");

    /// <summary>トレース用：いま開いている場面の ID（空ならまだ開いていない）。</summary>
    internal string OpenSceneIdForCheck => _openSceneId;

    /// <summary>
    /// True only when the environment variable holds exactly "1"; an absent or different value
    /// gives false.
    /// </summary>
    static bool PresAutoConfirm =>
        Environment.GetEnvironmentVariable("EVSALIA_PACK_AUTOCONFIRM") == "1";

    /// <summary>
    /// 着信したリンク文字列を解釈する。ライブのリンク・PC のリンク・発表のリンクをそれぞれの道へ渡す。
    /// </summary>
    internal static void HandleIncomingLink(string text, string via = null)
    {
        // Order matters: live links are tested first, then PC links, and only text that neither
        // accepts is parsed as a presentation link. Each handled kind returns at once, so it is
        // never routed twice.
        if (NorroRia.Presentation.LiveLink.IsLive(text)) { HandleLiveLink(text, via ?? "リンク", true); return; }
        if (NorroRia.Billing.PhoneLink.IsPcLink(text)) { HandlePcLink(text, via); return; }
        var (link, why) = PresLink.TryParse(text, false);
        PackLog($"リンクを受けた：{text} → {(link == null ? "使えない（" + why + "）" : link.PackUrl.AbsoluteUri)}"
            + (via == null ? "" : $"（{via}・{link?.Form ?? "-"}）"));
        // Unparseable text has already been logged with its reason, and is dropped here.
        if (link == null) return;
        // 画面の読み込みは待たずに返す。
        MainThread.BeginInvokeOnMainThread(async () =>
        {
            // This runs after HandleIncomingLink has returned, so a failure cannot reach the
            // caller; it is caught and logged instead.
            try { await OpenFromOutsideAsync(link); }
            catch (Exception e) { PackLog($"リンクを開けなかった：{e}"); }
        });
    }

    void PreparePresenter(ScenePlayer.Scene scene)
    {
        // Any wait or blend left from the previous scene is cleared first, so it cannot freeze or
        // bend the new one.
        PresenterReset();
        _slideManual = scene.Presentation?.Manual == true;
        // The flag keeps the static event from getting a second handler when more scenes are
        // prepared, which would turn each command into two steps.
        if (!_presenterSubscribed)
        {
            PresenterInput.Received += OnPresenterCommand;
            _presenterSubscribed = true;
        }
        // 手で待つめくりが台詞（印の区間）の途中に来るなら、記録に書く。
        if (_slidePlate is { Count: > 0 })
        {
            var markers = scene.Markers;
            foreach (var c in _slidePlate.Cues.Where(c => ScenePlayer.WaitsAt(c, scene.Presentation, true)))
            {
                // This is the time the player actually stops for the cue: its start minus
                // WaitLeadSeconds, the same value PresenterCheckWait uses.
                var grace = c.Start!.Value - WaitLeadSeconds;
                foreach (var (tag, start) in markers)
                {
                    // A span is a tag paired with tag + "/end"; a tag without an end marker is not
                    // a span. For example, "line1" at 3.0 and "line1/end" at 5.0 with grace 4.0 is
                    // logged. The 1e-6 margins keep a wait exactly on an edge from counting, and
                    // tags starting with "slides/" are never reported.
                    if (!markers.TryGetValue(tag + "/end", out var end)) continue;
                    if (start < grace - 1e-6 && grace < end - 1e-6 && !tag.StartsWith("slides/", StringComparison.Ordinal))
                    {
                        Log(string.Create(SlidesInv, $"[Slides] 注: {c.Index} 枚目のめくり（{c.Start:0.00} 秒）は台詞の途中（{tag} {start:0.00}〜{end:0.00} 秒）で待つ"));
                        // Only the first overlapping span is reported for each cue.
                        break;
                    }
                }
            }
        }
        UpdateSlideControls();
        Log("[Slides] めくり：" + (_slideManual ? "手で（めくりの所で待つ）" : "時刻で")
            + "・めくり方の既定 " + (scene.Presentation?.Transition?.ToString() ?? "cut"));
    }

    void UpdateSlideControls()
    {
        // The controls show only with a player and at least one slide. They hide while live slides
        // are on, and prev/next appear only in manual mode.
        var shown = _slidePlate is { Count: > 0 } && _player != null;
        SlideControls.IsVisible = shown && !_liveSlidesOn;
        SlidePrevButton.IsVisible = SlideNextButton.IsVisible = shown && _slideManual;
        SlideManualButton.Text = _slideManual ? Str.Slides_AdvanceManual : Str.Slides_AdvanceTime;
        _slideCountShown = null;
        // In time mode, remotes and taps are switched off, because input is active only when
        // turning by hand or with live slides on.
        var active = shown && (_slideManual || _liveSlidesOn);
        PresenterInput.Active = active;
        // The tap recognizer is added once and removed when inactive, so repeated calls neither
        // stack taps nor leave a stale one.
        if (active && _slideTap == null)
        {
            _slideTap = new TapGestureRecognizer();
            _slideTap.Tapped += (_, _) => PresenterInput.Raise(PresenterInput.Command.Next, "tap");
            Demo3DSurface.GestureRecognizers.Add(_slideTap);
        }
        else if (!active && _slideTap != null)
        {
            Demo3DSurface.GestureRecognizers.Remove(_slideTap);
            _slideTap = null;
        }
    }

    void OnSlidePrevClicked(object sender, EventArgs e) => PresenterInput.Raise(PresenterInput.Command.Previous, "button");
    void OnSlideNextClicked(object sender, EventArgs e) => PresenterInput.Raise(PresenterInput.Command.Next, "button");

    /// <summary>
    /// 送り／戻りの命令。ライブのスライドならそちらを送り、場面のスライドはスライドがあるときだけ動く。
    /// </summary>
    void OnPresenterCommand(PresenterInput.Command c, string source)
    {
        // Live slides take every command before the scene checks: Next becomes +1, anything else
        // -1.
        if (_liveSlidesOn) { LiveSlideStep(c == PresenterInput.Command.Next ? 1 : -1, source, PresenterInput.RaisedTicks); return; }
        if (_player is null || _slidePlate is not { Count: > 0 }) return;
        _presenterLog?.Add($"{c}:{source}");
        if (c == PresenterInput.Command.Next) PresenterNext(source);
        else PresenterPrevious(source);
    }

    /// <summary>送る／戻る枚数の根拠：めくりの印を時刻どおりに並べたもの。</summary>
    List<ScenePlayer.SlideCue> PresenterCues()
        => _slidePlate?.Cues.OrderBy(c => c.Start).ToList() ?? new();

    /// <summary>
    /// 「次へ」：待っていれば続きを流す。止まっていれば流しだす。流れていれば次のめくりか
    /// 映像の止まる所へ飛ぶ。この先にどちらもなければ、もう送るものがない。
    /// </summary>
    void PresenterNext(string source)
    {
        var p = _player!;
        // A pending wait is released first, then a stopped player is started, and only a running
        // one jumps ahead.
        if (_slideWait != null) { ResumeFromWait(source); return; }
        if (!_running)
        {
            // 終わりの手前まで来ていれば動かさない。
            if (_clock >= p.LengthSeconds - WaitLeadSeconds) return;
            StartRunning();
            Log(string.Create(SlidesInv, $"[Slides] 次へ（{source}）：{_clock:0.000} 秒から流す"));
            return;
        }
        // The 1e-6 margin skips a cue starting exactly at the clock, so Next pressed on a cue goes
        // to the following one.
        var next = PresenterCues().FirstOrDefault(x => x.Start > _clock + 1e-6);
        // The video stop is looked for only up to the next cue, or with no limit when there is
        // none; a stop that is found is preferred over the cue start.
        var videoStop = VideoNextStop(_clock, next?.Start ?? double.PositiveInfinity);
        if (next == null && videoStop == null)
        {
            Log($"[Slides] 次へ（{source}）：最後のスライド（終わりまで流す）");
            return;
        }
        var from = _clock;
        PauseAudio();
        // The pose at the old clock is kept, and _resumeAt is set to the new clock, so
        // EvaluateNowCore blends from that pose for 0.3 s instead of snapping.
        _blendFrom = _player.BaseFromAt(from);
        _blendFromElapsed0 = 0;
        _holdSeconds = 0;
        _clock = videoStop?.Item1 ?? next!.Start!.Value;
        _resumeAt = _clock;
        _lastCut = null;
        Log(string.Create(SlidesInv, $"[Slides] 次へ（{source}）：流れている間に {from:0.000} → {_clock:0.000} 秒（"
            + $"{videoStop?.Item2 ?? $"{next!.Index} 枚目のめくり"}）へ飛んだ"));
        if (videoStop != null) UpdateVideoSlides();
    }

    /// <summary>待っている所から続きを流す。</summary>
    void ResumeFromWait(string source)
    {
        var wait = _slideWait!;
        _slideWait = null;
        // The clock goes to the cue start itself, past the lead gap where the wait happened, so
        // the slide turns at once.
        _clock = wait.Start!.Value;
        _resumeAt = _clock;
        var phase = _player!.BaseLoopCycleAt(_clock);
        var held = _holdSeconds;
        // Held time is wrapped into the loop cycle and centred on zero, so at most half a cycle
        // must be undone. For example, phase 1.0 and held 2.7 give 0.7, which is over 0.5, so the
        // offset becomes -0.3. With no positive phase, the value is left as it is.
        if (phase > 0)
        {
            _holdSeconds %= phase;
            if (_holdSeconds > phase / 2) _holdSeconds -= phase;
        }
        // With no pose to blend from, EvaluateNowCore eases the phase offset out instead.
        _blendFrom = null;
        if (!_running) StartRunning();
        // 待った間の足拍子の位相のずれを 0.3 秒で戻す。
        Log(string.Create(SlidesInv, $"[Slides] 次へ（{source}）：{wait.Index} 枚目をめくって続きを流す（{held:0.00} 秒待った。"
            + $"位相のずれ {_holdSeconds:+0.00;-0.00} 秒を {0.3:0.0} 秒で戻す）"));
    }

    /// <summary>
    /// 「前へ」：いまのめくりの頭へ戻る。直前のめくりから 1 秒未満で待っていなければ、その前のめくりへ戻る。
    /// 戻ると止める。
    /// </summary>
    void PresenterPrevious(string source)
    {
        var cues = PresenterCues();
        int idx = ScenePlayer.SlideIndexAt(cues, _clock);
        // With cues at 10 and 20, and idx on the 20 cue, a clock of 20.4 that is not waiting goes
        // back to 10, while 25 goes back to 20. With no cue, idx below 0 gives 0.
        var target = idx >= 0 ? cues[idx].Start!.Value : 0;
        // 直前のめくりから 1 秒未満で待っていなければ、その前のめくりに戻る。
        if (idx >= 0 && _clock - target < 1 && _slideWait == null)
            target = idx > 0 ? cues[idx - 1].Start!.Value : 0;
        // Going back always clears wait and blend state and stops playback.
        PresenterReset();
        _running = false;
        PauseAudio();
        PlayButton.Text = Str.Common_Play;
        _clock = target;
        _lastCut = null;
        Log(string.Create(SlidesInv, $"[Slides] 前へ（{source}）：{target:0.000} 秒（{(idx < 0 ? "始まり" : $"{ScenePlayer.SlideIndexAt(cues, target) + 1} 枚目の頭")}）へ戻って止めた"));
    }

    void StartRunning()
    {
        _cameraFollowsScene = true;
        _lastCut = null;
        _running = true;
        PlayButton.Text = Str.Common_Pause;
    }

    /// <summary>待ち点で止まっている間は時刻を進めず、待った秒を数える。</summary>
    bool PresenterHold(double dt)
    {
        // Returning true tells the caller not to advance the clock. The held seconds later feed
        // the phase offset.
        if (_slideWait == null) return false;
        _holdSeconds += dt;
        return true;
    }

    /// <summary>
    /// 手でめくるとき：時刻を進めたところで待ち点を越えていれば、待ち点に戻って止まる。
    /// </summary>
    void PresenterCheckWait(double before)
    {
        if (!_slideManual || _slideWait != null || _player is null
            || _slidePlate is not { Count: > 0 }) return;
        var presentation = _player.Source.Presentation;
        foreach (var c in PresenterCues())
        {
            if (!ScenePlayer.WaitsAt(c, presentation, true)) continue;
            var at = c.Start!.Value - WaitLeadSeconds;
            // This fires only when this step crossed the wait time from before it. A resumed clock
            // at the cue start is already past, so the cue is not caught again. Example: wait at
            // 9.8, before 9.75, clock 9.81 clamps to 9.8.
            if (before < at - 1e-9 && _clock >= at)
            {
                _clock = at;
                _slideWait = c;
                _blendFrom = null;
                _holdSeconds = 0;
                // NaN marks that no blend is running.
                _resumeAt = double.NaN;
                PauseAudio();
                Log(string.Create(SlidesInv, $"[Slides] 待つ：{c.Index} 枚目のめくりの手前（{at:0.000} 秒）で止まった。次へでめくる"));
                return;
            }
        }
    }

    /// <summary>いまの形を評価する。骨の動きを測っている間は、層の様子も残す。</summary>
    ScenePlayer.Frame EvaluateNow()
    {
        var f = EvaluateNowCore();
        // Layer summaries are built only while a probe runs, to feed the motion log.
        if (_motionProbe != null) _lastFrameLayers = f.Layers
            .Select(l => string.Create(SlidesInv, $"{l.Motion}@{l.Layer}({l.Time:0.00},{l.Weight:0.00})")).ToArray();
        return f;
    }

    /// <summary>
    /// 待っているときは待ち点に据え、続けた直後の 0.3 秒は離れた形か位相のずれからつなぎ、
    /// ほかは時刻どおりに評価する。
    /// </summary>
    ScenePlayer.Frame EvaluateNowCore()
    {
        var p = _player!;
        // While waiting, the clock stays at the wait point and the held seconds go in as the last
        // argument.
        if (_slideWait != null) return p.Evaluate(_clock, 0, null, 0, 1, _holdSeconds);
        if (!double.IsNaN(_resumeAt))
        {
            var elapsed = _clock - _resumeAt;
            var t = elapsed / 0.3;
            // The blend ends after 0.3 s, when the clock went backwards, or when paused; its state
            // is then cleared and the frame is evaluated normally.
            if (t >= 1 || t < -1e-6 || !_running)
            {
                _resumeAt = double.NaN;
                _blendFrom = null;
                _holdSeconds = 0;
            }
            else if (_blendFrom is { } from)
            {
                // The blend weight t rises from 0 to 1 over 0.3 s; elapsed is clamped to zero or
                // more.
                return p.Evaluate(_clock, 0, from, _blendFromElapsed0 + System.Math.Max(0, elapsed), System.Math.Max(0, t), 0);
            }
            else
            {
                var s = System.Math.Clamp(t, 0, 1);
                // The offset eases out by smoothstep: at s = 0.5, half of it remains, and at s = 1
                // none remains.
                return p.Evaluate(_clock, 0, null, 0, 1, _holdSeconds * (1 - s * s * (3 - 2 * s)));
            }
        }
        return p.Evaluate(_clock, 0, null, 0, 1, 0);
    }

    /// <summary>待ちとつなぎを解く。</summary>
    void PresenterReset()
    {
        _slideWait = null;
        _holdSeconds = 0;
        _resumeAt = double.NaN;
        _blendFrom = null;
        _blendFromElapsed0 = 0;
    }

    /// <summary>
    /// 最後のスライドでの再生の列、めくりの Popup、場面の一覧の振り分けを確かめる。
    /// </summary>
    async Task HintCheckLastAndPopupAsync(string dir, Action<bool, string> hint)
    {
        // 最後のスライドで、枚数が n / n になり、▶ が薄れる。
        var cues = PresenterCues();
        // cues[^1] needs at least one cue. The clock goes half a second past the last cue, but no
        // later than half a second before the end.
        _clock = System.Math.Min(_player!.LengthSeconds - 0.5, cues[^1].Start!.Value + 0.5);
        _lastCut = null;
        await Task.Delay(200);
        hint(SlideCountLabel.Text == Str.Slides_Count(cues.Count, cues.Count) && SlideNextButton.Opacity < 0.5,
            $"最後のスライドの枚数「{SlideCountLabel.Text}」・▶ の濃さ {SlideNextButton.Opacity:0.0}（薄いはず）");
        await SaveViewShotAsync(TransportRow, Path.Combine(dir, "再生の列_最後のスライド.png"));

        // めくりの Popup：3D に重ならず、選ばずに閉じたら、めくりは変わらない。
        bool manualBefore = _slideManual;
        var popup = ShowSlideAdvancePopupAsync();
        // This polls up to 40 times at 50 ms for the popup content to get a height.
        for (int i = 0; i < 40 && !(_slideAdvancePopup?.Content?.Height > 0); i++) await Task.Delay(50);
        await Task.Delay(512);
        if (_slideAdvancePopup is { Content: View pc } pop)
        {
            var popupRect = BoundsInWindow(pc);
            var surface = BoundsInWindow(Demo3DSurface);
            bool overlap = popupRect.IntersectsWith(surface);
            hint(!overlap, $"めくりの Popup は 3D に重ならない（Popup {popupRect}・3D {surface}）");
            await SaveViewShotAsync(pc, Path.Combine(dir, "めくりのPopup.png"));
            await NorroRia.Ui.PopupClose.SafeAsync(pop);
        }
        else hint(false, "めくりの Popup が開かない");
        // The popup task is awaited either way, before checking that closing without a choice left
        // _slideManual unchanged.
        await popup;
        hint(_slideManual == manualBefore, "Popup を選ばずに閉じたら、めくりは変わらない");

        // 一覧の振り分け：確かめ用の場面と、つづきから開ける 2 本（pres_mem_ で始まらない）。
        var memos = (await SceneArchive.ListAsync(BundledSceneIds, 200)).Entries;
        var memoChecks = memos.Where(e => e.CheckOnly).Select(e => e.Id).ToList();
        // These are the first two entries that are neither bundled nor check-only; the check
        // passes only if none starts with pres_mem_.
        var reopenable = memos.Where(e => !e.Bundled && !e.CheckOnly).Take(2).Select(e => e.Id).ToList();
        hint(!reopenable.Any(id => id.StartsWith("pres_mem_", StringComparison.Ordinal)),
            $"確かめ用の場面 {memoChecks.Count} 本（{string.Join("・", memoChecks.Take(6))}）"
            + $"・つづきからの 2 本 {string.Join("・", reopenable)}");
    }

    /// <summary>画を撮って PNG に保存する。</summary>
    async Task SaveViewShotAsync(VisualElement v, string path)
    {
        try
        {
            var shot = await v.CaptureAsync();
            // A null capture and any exception are logged and skipped, so a failed shot never
            // stops the check run.
            if (shot == null) { Log("[Slides] 画を撮れない：" + Path.GetFileName(path)); return; }
            await using var s = await shot.OpenReadAsync(ScreenshotFormat.Png, 100);
            await using var f = File.Create(path);
            await s.CopyToAsync(f);
            Log("[Slides] 画 " + path);
        }
        catch (Exception ex) { Log("[Slides] 画を撮れない（" + ex.Message + "）：" + path); }
    }

    /// <summary>
    /// めくれる場面で骨の動きを 1 コマ分ずつ測る。2 cm を超えて動いた骨があれば、
    /// 最大の骨と動いた量を記録へ書く。
    /// </summary>
    void PresenterProbeTick(double dt)
    {
        var probe = _motionProbe;
        // Nothing is measured without both a probe and a body.
        if (probe is null || !_scene.HasBody) return;
        var now = new Dictionary<string, RbfxVector3>(StringComparer.Ordinal);
        double mostCm = 0;
        string mostBone = "";
        foreach (var (bone, node) in _scene.BoneNodes)
        {
            // A bone whose position read returns nonzero is left out of the snapshot, so on the
            // next frame it has nothing to be measured against.
            if (RbfxBridge.NodeGetWorldPosition(node, out var p) != 0) continue;
            now[bone] = p;
            if (probe.Last == null || !probe.Last.TryGetValue(bone, out var before)) continue;
            double dx = p.X - before.X, dy = p.Y - before.Y, dz = p.Z - before.Z;
            // Example: a move of (3, 4, 0) gives 5, logged as centimetres.
            double cm = System.Math.Sqrt(dx * dx + dy * dy + dz * dz);
            if (cm > mostCm) { mostCm = cm; mostBone = bone; }
        }
        if (probe.Last != null && mostCm > 2.0 && MotionLogOn)
            Log(string.Create(SlidesInv, $"[Slides] 骨の動き 1 コマ {mostCm:0.00}cm（{mostBone}）・場面 {_clock:0.000} 秒"
                + $"・待ち {(_slideWait == null ? "なし" : "中")}"
                + $"・つなぎ {(double.IsNaN(_resumeAt) ? "なし" : $"{(_clock - _resumeAt) / 0.3:0.00}")}" + $"・層 {string.Join("・", _lastFrameLayers)}"));
        // The first frame only stores a snapshot; statistics build up from the second frame on.
        if (probe.Last != null)
        {
            probe.MaxCm = System.Math.Max(probe.MaxCm, mostCm);
            probe.SumCm += mostCm;
            probe.Seconds += dt;
            probe.Frames++;
            // The dt guard avoids dividing by a near-zero step.
            if (dt > 0.0001) probe.MaxSpeed = System.Math.Max(probe.MaxSpeed, mostCm / dt);
        }
        probe.Last = now;
    }
}
