/*
 * Runs a scripted self-check of presenter-driven slides. It drives the scene clock and sends
 * simulated Next and Previous commands, and it uses a MotionProbe to sample bone motion so paused
 * and resumed playback can be compared against an unpaused baseline. Results are tallied
 * separately: Check covers the core path and Have covers the hint, counter and smoothness
 * items. The steps share page state and must run in order, because later expectations are computed
 * from where earlier steps left the clock. A finally block restores manual mode.
 */
using System.Globalization;
using NorroRia.Media;
using NorroRia.Motion;
using NorroRia.Rbfx;

namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
    /// <summary>
    /// スライド（待つめくり）の手でめくる道の確かめ：待つ所で止まるか、次へ・前へ、
    /// めくった後の札と枚数、待つ間とつなぎの骨の動き。
    /// </summary>
    private async Task RunSlidesCheckAsync()
    {
        var player = _player;
        var cues = PresenterCues();
        Log("[Slides] ===== 手でめくる道の確かめ =====");
        _slideManual = true; // この道だけ手でめくる：以前開いた場面の手動の状態に引きずられない
        UpdateSlideControls();
        _presenterLog = [];
        _motionProbe = new MotionProbe();
        int ok = 0, ng = 0;
        // Check counts into ok/ng. Have below counts into hok/hng so the hint summary is logged
        // separately.
        void Check(bool pass, string message) { if (pass) ok++; else ng++; Log($"[Slides] {(pass ? "OK" : "NG")} {message}"); }
        int hok = 0, hng = 0;
        void Have(bool pass, string message) { if (pass) hok++; else hng++; Log($"[Slides] {(pass ? "OK(P-2b)" : "NG(P-2b)")} {message}"); }
        string hintDir = FreshShotDirectory("atoi_demo_slides_hint");
        try
        {
            // 待つめくりの手前へ。骨の速さは乗ったこまだけで見るので、
            // この直後の 1 コマ（時刻が飛ぶ）の分は流し始めた後に捨てる。
            var wait = cues.FirstOrDefault(c => c.Wait == true);
            // With no waiting cue nothing else can run. The return still passes through finally,
            // but no summary line is logged.
            if (wait is null) { Log("[Slides] NG 待つめくりが無い"); return; }
            PresenterReset();
            // Playback starts StartTimeoutSeconds before the cue, clamped at 0. After 200 ms the
            // probe is reset and Last is cleared so the frame containing the clock jump is not
            // counted.
            _clock = Math.Max(0, wait.Start!.Value - StartTimeoutSeconds); StartRunning(); await Task.Delay(200);
            _motionProbe.Reset(); _motionProbe.Last = null;
            await Task.Delay(1000);
            double plain = _motionProbe.MaxCm;
            // Gives 0 when the probe recorded no time, so a stalled scene does not divide by zero.
            double plainPerSecond = _motionProbe.Seconds > 0 ? _motionProbe.SumCm / _motionProbe.Seconds : 0;
            Log(string.Create(SlidesInv, $"[Slides] ふだんの再生：1 コマの動きの最大 {plain:0.00}cm・1 秒あたり {plainPerSecond:0.00}cm（{_motionProbe.Frames} コマ）"));

            // 同じ区間を、待たずに流すと 1 コマの動きがどこまで大きくなるか——
            _slideManual = false; // 待たずに流す比べでは手に渡さない
            PresenterReset();
            // With manual mode off, starting exactly at the cue records the unpaused peak speed.
            // This is the reference for the later smoothness limit.
            _clock = wait.Start!.Value; StartRunning(); _motionProbe.Reset(); _motionProbe.Last = null;
            await Task.Delay(700);
            double plainMax = _motionProbe.MaxCm, plainMaxSpeed = _motionProbe.MaxSpeed;
            Log(string.Create(SlidesInv, $"[Slides] 待たずに流した {wait.Start:0.000} 秒から 0.7 秒：1 コマの動きの最大 {plainMax:0.00}cm・速さの最大 {plainMaxSpeed:0}cm/秒"));

            // いまの持ち方：待つめくりの手前で止まり、次へで据えて進む
            _running = false; PauseAudio();
            _slideManual = true;
            PresenterReset(); _clock = Math.Max(0, wait.Start!.Value - 1); StartRunning();
            // Until polls for up to 5 seconds. False means playback never reached a waiting slide.
            bool wasWaiting = await WaitUntil(() => _slideWait is not null, 5);
            // The held clock must sit exactly WaitLeadSeconds before the cue start, within 1e-6,
            // on the same cue found above.
            Check(wasWaiting && _slideWait == wait && Math.Abs(_clock - (wait.Start!.Value - WaitLeadSeconds)) < 0.000001,
                string.Create(SlidesInv, $"待つ所で止まった：{wait.Index} 枚目の手前 {_clock:0.000} 秒（めくり {wait.Start:0.000} 秒）・画面 {string.Join("・", _scene.StageSet.Screens.Select(screen => screen.Key))}"));
            if (wasWaiting)
                await HintCheckWaitingAsync(hintDir, Have);
            // After 1.5 s the clock must be unchanged within 1e-9, while the probe still sees more
            // than 0.05 cm of motion per second.
            double heldClock = _clock;
            _motionProbe.Reset(); _motionProbe.Last = null;
            await Task.Delay(1500);
            double holdPerSecond = _motionProbe.Seconds > 0 ? _motionProbe.SumCm / _motionProbe.Seconds : 0;
            Have(Math.Abs(_clock - heldClock) < 1e-09 && _slideWait is not null,
                string.Create(SlidesInv, $"待つ間は場面の時刻が止まったまま（{_clock:0.000} 秒、待った {_holdSeconds:0.00} 秒）"));
            Have(holdPerSecond > 0.05,
                string.Create(SlidesInv, $"待つ間も骨が動く：1 秒あたり {holdPerSecond:0.00}cm・1 コマの最大 {_motionProbe.MaxCm:0.00}cm（{_motionProbe.Frames} コマ。ふだん {plainPerSecond:0.00}cm）"));
            _motionProbe.Reset();
            PresenterInput.Raise(PresenterInput.Command.Next, "check");
            await Task.Delay(700);
            Check(_slideWait is null && _running && _clock > wait.Start!.Value,
                string.Create(SlidesInv, $"次へでめくって流れた（{_clock:0.000} 秒）・画面 {string.Join("・", _scene.StageSet.Screens.Select(screen => screen.Key))}"));
            Have(_slideHint is null || !_slideHint.Visible, "めくった後は札が隠れた（見えている " + _slideHint?.Visible + "）");
            Have(SlideCountLabel.Text == Localization.Str.Slides_Count(wait.Index, cues.Count), "めくった後の枚数「" + SlideCountLabel.Text + "」（" + wait.Index + " / " + cues.Count + " のはず）");
            // The limit is 1.3 times the unpaused peak plus 30 cm/s. For a 100 cm/s baseline, the
            // continuation may peak at 160 cm/s.
            Have(_motionProbe.MaxSpeed <= plainMaxSpeed * 1.3 + 30, string.Create(SlidesInv, $"続きのつなぎ（0.3 秒）の骨の速さの最大 {_motionProbe.MaxSpeed:0}cm/秒・1 コマの最大 {_motionProbe.MaxCm:0.00}cm（待たずに流した同じ区間 {plainMaxSpeed:0}cm/秒・{plainMax:0.00}cm。速さが 1.3 倍＋30cm/秒まで）"));

            // 流れている間も、次へを押せる：動画の流れを止めず、めくりだけ動く
            var island = cues.FirstOrDefault(c => c.Wait != true);
            if (island is not null)
            {
                _motionProbe.Reset();
                PresenterInput.Raise(PresenterInput.Command.Next, "check"); await Task.Delay(50);
                // After only 50 ms the clock must equal the cue start with playback still running,
                // so Next while running jumps rather than pauses.
                Check(Math.Abs(_clock - island.Start!.Value) < 0.000001 && _running && _slideWait is null,
                    string.Create(SlidesInv, $"流れている間の次へで {island.Index} 枚目のめくり（{island.Start:0.000} 秒）へ飛んだ（いま {_clock:0.000} 秒）"));
                await Task.Delay(600); // つなぎを動かして、飛んだ先のこまでめくりの骨の写し直しが起きないことを見る
                Log(string.Create(SlidesInv, $"[Slides] 飛んだ後のつなぎの 1 コマの動きの最大 {_motionProbe.MaxCm:0.00}cm・速さの最大 {_motionProbe.MaxSpeed:0}cm/秒（ふだん {plain:0.00}cm）"));
            }

            // 前へは一段だけ戻って据える
            double before = _clock; int beforeIndex = NorroRia.Motion.ScenePlayer.SlideIndexAt(cues, _clock);
            PresenterInput.Raise(PresenterInput.Command.Previous, "check"); await Task.Delay(100);
            // Within 1 s of the current slide's start, Previous targets the previous slide's
            // start, with the index clamped at 0. Otherwise it targets the current slide's start.
            // At 12.4 s with the slide at 12.0 s the target is the earlier slide; at 14.0 s it is
            // 12.0 s.
            double expectedPrevious = before - cues[beforeIndex].Start!.Value < 1 ? cues[Math.Max(0, beforeIndex - 1)].Start!.Value : cues[beforeIndex].Start!.Value;
            Check(!_running && Math.Abs(_clock - expectedPrevious) < 0.000001,
                string.Create(SlidesInv, $"前へで {expectedPrevious:0.000} 秒（スライドの頭）へ戻って止まった（前 {before:0.000} 秒）"));

            // 止まった後の次へも、めくって流れる
            PresenterInput.Raise(PresenterInput.Command.Next, "check");
            await Task.Delay(1500);
            Check(_running && _clock > expectedPrevious, string.Create(SlidesInv, $"止まった後の次へで流れた（{_clock:0.000} 秒）"));

            // 本物の受信口から来たキーを通す（ATOI_SLIDES_KEYWAIT の秒数だけ待つ）
            if (double.TryParse(Environment.GetEnvironmentVariable("ATOI_SLIDES_KEYWAIT"), NumberStyles.Float, SlidesInv, out double soak) && soak > 0)
            {
                // This step only runs when ATOI_SLIDES_KEYWAIT parses as a positive number.
                _running = false; PauseAudio(); // 本物のキーを待つ：待つ所の手前へ据えて再生する
                PresenterReset(); _clock = Math.Max(0, wait.Start!.Value - 1); StartRunning();
                bool reached = await WaitUntil(() => _slideWait is not null, 30);
                Log(string.Create(SlidesInv, $"[Slides] 本物のキーを待つ（{soak:0} 秒）：待つ所 {(reached ? $"{_slideWait!.Index} 枚目の手前" : "に来ない")}。いまから入れてよい"));
                // Recording the log length means only commands arriving after the prompt are
                // counted.
                int logBefore = _presenterLog.Count;
                // Waits up to soak seconds. The Check below repeats the condition, so a timeout
                // counts as NG.
                await WaitUntil(() => _presenterLog.Skip(logBefore).Any(x => x.EndsWith(":key", StringComparison.Ordinal)) && _slideWait is null, soak);
                Check(_presenterLog.Skip(logBefore).Any(x => x.EndsWith(":key", StringComparison.Ordinal)) && _slideWait is null,
                    "本物のキーでめくれた（受けた " + string.Join("・", _presenterLog.Skip(logBefore)) + "）");
            }

            _running = false; PauseAudio(); PresenterReset();
            Log($"[Slides] 手でめくる道の確かめ：OK {ok}・NG {ng}（受けた入力 {string.Join("・", _presenterLog)}）");
            // These closing hint checks report through Have, so they are included in the hint
            // totals logged next.
            await HintCheckLastAndPopupAsync(hintDir, Have);
            Log($"[Slides] めくりの分かりやすさ（P-2b）の確かめ：OK {hok}・NG {hng}（画 {hintDir}）");
        }
        finally
        {
            _motionProbe = null;
            _presenterLog = null;
            // Falls back to false when the source has no presentation.
            _slideManual = player.Source.Presentation?.Manual ?? false; // 場面の手動の設定へ戻して道を終える
            UpdateSlideControls();
        }
    }
}
