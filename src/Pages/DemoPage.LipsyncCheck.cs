/*
 * Plays a saved scene through once and measures how closely the character's mouth follows its
 * voice recording. LipsyncCheckAsync resets the shared per-frame buffers (_lipLog, _lipLogOthers,
 * _frameDts) and the _logLips, _running and _clock state. It then waits while the running page
 * fills those buffers, copies them, and works only on the copies. From the copies it writes CSV
 * files, logs clock-versus-audio drift and mouth-peak lags, probes audio jumps, and saves stills
 * at peaks, quiet valleys, a smile and a short frame run. Logging stops before the copies are
 * taken, and playback stops before the probes and shots set _clock themselves.
 */
using System.Diagnostics;
using System.Globalization;
using NorroRia.Motion;
using NorroRia.Rbfx;

namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
    async Task LipsyncCheckAsync()
    {
        Log("[Lipsync] ===== 口パクの確認 開始 =====");
        // ATOI_SCENE picks the scene when it is set and non-empty; otherwise the built-in demo
        // scene is used.
        var sceneId = Environment.GetEnvironmentVariable("ATOI_SCENE") is {Length: >0} id ? id : "demo_narrated";
        var swOpen = Stopwatch.StartNew();
        if (!await OpenSceneAsync(sceneId)) { Log("[Lipsync] 場面を開けなかった: " + StatusLabel.Text); return; }
        Log($"[Lipsync] 場面を開いた {swOpen.Elapsed.TotalSeconds:0.0}秒");
        if (_player == null || _player.Lips.Count == 0) { Log("[Lipsync] NG 場面に録音が無い"); return; }
        // When no clip has lipsync data, FirstOrDefault on the tuple list yields a default tuple
        // with a null clip, so the next line falls back to the first recording.
        var uttered = _player.Lips.FirstOrDefault(l => l.clip.Lipsync != null);
        var (clip, env) = uttered.clip == null ? _player.Lips[0] : uttered;
        var bed = _audioClip;
        if (bed != null && bed.Id != clip.Id)
            Log($"[Lipsync] 鳴らすのは {bed.Id}、口を動かすのは {clip.Id}（別の録音）");
        var expr = clip.Lipsync?.Expr ?? "mouthOpen";
        Log($"[Lipsync] 録音 {clip.Id}（{clip.At:0.00}秒から）：{env.Describe()}");
        var peaks = env.RawPeakTimes(0.5, DipHalfSeconds);
        Log($"[Lipsync] ならす前の山（0.5 以上、150ms 以上離れたもの）{peaks.Count} 個");
        if (_audio == null)
            Log("[Lipsync] 注: 録音を鳴らさない（ATOI_NO_AUDIO か部品の失敗）。時刻は壁時計");
        // Buffers and flags are reset before _running is set, so recording starts from clock 0
        // with paused audio and no stale entries.
        _lipLog.Clear();
        _lipLogOthers.Clear();
        _logLips = true;
        _frameDts.Clear();
        _cameraFollowsScene = true;
        _lastCut = null;
        _clock = 0;
        PauseAudio();
        var wall0 = _wall.Elapsed.TotalSeconds;
        _running = true;
        var sw = Stopwatch.StartNew();
        // Polls every 100 ms until something clears _running or the wall-clock limit of scene
        // length plus 10 seconds passes.
        while (_running && sw.Elapsed.TotalSeconds < _player.LengthSeconds + 10)
            await Task.Delay(100);
        _logLips = false;
        // Logging is switched off first so the buffers are no longer appended to while they are
        // copied.
        var log = _lipLog.ToList();
        var others = _lipLogOthers.ToList();
        var frames = _frameDts.ToList();
        Log($"[Lipsync] 通しで流した：壁時計 {sw.Elapsed.TotalSeconds:0.00}秒で場面の {_clock:0.00}秒まで／フレーム {log.Count}"
            + (frames.Count > 0 ? $"（平均 {frames.Average() * 1000:0.0}ms・最大 {frames.Max() * 1000:0.0}ms）" : ""));
        await LogLipGatesAsync(sceneId, log, others);
        var dir = FreshShotDirectory("atoi_demo_lipsync");
        var inv = CultureInfo.InvariantCulture;
        // Invariant culture keeps dots as decimal separators, so the CSV columns parse the same
        // under any locale.
        await File.WriteAllLinesAsync(Path.Combine(dir, "frames.csv"), new[] {"wall_s,audio_pos_s,clock_s,mouth,playing"}
            .Concat(log.Select(l => string.Format(inv, "{0:F3},{1:F4},{2:F4},{3:F4},{4}", l.Play, l.Audio, l.T, l.Mouth, l.Lit ? 1 : 0))));
        // Each row's time is its sample index times env.Rate.
        await File.WriteAllLinesAsync(Path.Combine(dir, "envelope.csv"), new[] {"t_s,rms_db,raw,level"}
            .Concat(Enumerable.Range(0, env.Level.Count).Select(i =>
                string.Format(inv, "{0:F3},{1:F2},{2:F4},{3:F4}", i * env.Rate, env.RmsDb[i], env.Raw[i], env.Level[i]))));
        // Frames that played but have a NaN audio position are dropped, so every gap and rate
        // below uses a real position.
        var lit = log.Where(l => l.Lit && !double.IsNaN(l.Audio)).ToList();
        if (lit.Count > 0)
        {
            var gaps = lit.Select(l => (l.T - l.Audio) * 1000).ToList();
            Log($"[Lipsync] 録音が鳴っている間 {lit.Count} フレーム：場面の時刻 − 録音の位置 最大 {gaps.Max():0.0}ms・最小 {gaps.Min():0.0}ms（0 なら録音が親。戻る向きには取り込まない）");
            // Keeps entries whose wall time lies more than one second after the first and before
            // the last lit entry, trimming the ends.
            var moved = lit.Where(l => l.Play > lit[0].Play + 1 && l.Play < lit[^1].Play - 1).ToList();
            var first = moved.Count > 1 ? moved[0] : lit[0];
            var last = moved.Count > 1 ? moved[^1] : lit[^1];
            // Audio advance is divided by wall advance, and the 1e-9 floor avoids dividing by
            // zero. Example: audio moving 9.99 s over 10.00 s of wall time gives 0.99900 and -10.0
            // ms.
            var media = (last.Audio - first.Audio) / Math.Max(1e-9, last.Play - first.Play);
            Log($"[Lipsync] 録音の位置は壁時計の {media:0.00000} 倍で進んだ（{last.Play - first.Play:0.00}秒で {(last.Audio - first.Audio - (last.Play - first.Play)) * 1000:+0.0;-0.0}ms。立ち上がりと末尾の 1 秒を除く）");
            var plateau = 0;
            for (var i = 1; i < moved.Count; i++) if (moved[i].Audio <= moved[i - 1].Audio) plateau++;
            var plateauHead = 0;
            // Counts only the leading run of frames whose audio position did not grow, and stops
            // at the first advance.
            for (var i = 1; i < lit.Count && lit[i].Audio <= lit[i - 1].Audio; i++) plateauHead++;
            Log($"[Lipsync] 録音の位置が進まなかったフレーム：途中 {plateau}／{moved.Count}、立ち上がり {plateauHead}");
            var a = log.FirstOrDefault(l => l.Lit);
            var b = lit[^1];
            Log($"[Lipsync] 鳴り始め：壁時計 {a.Play - wall0:0.000}秒・場面 {a.T:0.000}秒／鳴り終わり：壁時計 {b.Play - wall0:0.000}秒・録音の位置 {b.Audio:0.000}秒（長さ {env.DurationSeconds:0.000}秒）");
        }
        else Log("[Lipsync] 録音が鳴っている間のフレームが無い（鳴っていない）");
        var lags = new List<(double Raw, double LagMs)>();
        var track = lit.Count > 0 ? lit : log;
        foreach (var p in peaks)
        {
            var aud = clip.At + p;
            double? tAtAudio = null;
            // Finds the wall time at which the audio position crossed the peak, or the scene clock
            // when there are no lit frames, interpolating between two frames. Example: positions
            // 3.00 and 3.04 at wall 10.00 and 10.04, with a peak at 3.01, give 10.01.
            for (var i = 1; i < track.Count && tAtAudio == null; i++)
            {
                var a0 = lit.Count > 0 ? track[i - 1].Audio : track[i - 1].T;
                var a1 = lit.Count > 0 ? track[i].Audio : track[i].T;
                if (a0 <= aud && a1 > aud) tAtAudio = track[i - 1].Play + (track[i].Play - track[i - 1].Play) * (aud - a0) / (a1 - a0);
            }
            if (tAtAudio == null) continue;
            // Takes the first local mouth maximum from 30 ms before that time to 1 s after
            // it; >= on the left and > on the right make a flat top count at its last frame. A
            // peak at wall 10.05 against 10.01 records +40 ms.
            for (var i = 1; i < log.Count - 1; i++)
                if (log[i].Play >= tAtAudio - 0.03 && log[i].Play <= tAtAudio + 1.0
                    && log[i].Mouth >= log[i - 1].Mouth && log[i].Mouth > log[i + 1].Mouth)
                {
                    lags.Add((p, (log[i].Play - tAtAudio.Value) * 1000));
                    break;
                }
        }
        if (lags.Count > 0)
        {
            // Sorting lets the median and percentiles be read by index.
            var ms = lags.Select(o => o.LagMs).OrderBy(x => x).ToList();
            Log($"[Lipsync] 山 {lags.Count}／{peaks.Count} 個のずれ（口の山の画 − 音の山）：中央値 {ms[ms.Count / 2]:0.0}ms・平均 {ms.Average():0.0}ms・10% {ms[ms.Count / 10]:0.0}ms・90% {ms[ms.Count * 9 / 10]:0.0}ms・最小 {ms[0]:0.0}ms・最大 {ms[^1]:0.0}ms"
                + $"（ならしの遅れ {env.SmoothingLagMs():0}ms＋フレームの刻み。スピーカーと画面の遅れは含まない）");
            foreach (var (raw, lagMs) in lags.Take(10))
                Log($"[Lipsync]   山 {raw:0.00}秒 → {lagMs:+0.0;-0.0}ms");
        }
        else Log("[Lipsync] 山のずれを測れなかった（記録が足りない）");
        // Playback and camera following stop before the jump probes and shots, which set the
        // position themselves.
        _running = false;
        PauseAudio();
        _cameraFollowsScene = false;
        if (_audio != null)
        {
            await ProbeBedJumpAsync("飛んで再生", 2.0);
            await ProbeBedJumpAsync("一時停止から再開");
            await ProbeBedJumpAsync("後ろへ飛んで再生", 20.0);
            await ProbeBedJumpAsync("録音の終わりをまたぐ（27.0 秒から。27.45 秒の後は壁時計）", 27.0);
        }
        var valleys = new List<double>();
        // Collects runs of the level below 0.05 that last at least 0.2 s, counting 0.01 s per
        // sample, and stores each run's midpoint in scene time. Example: samples 100 to 129 below
        // the level give 0.3 s and a midpoint at clip.At + 1.15 s.
        for (var i = 1; i < env.Level.Count - 1; i++)
            if (env.Level[i] < 0.05f)
            {
                var j = i;
                while (j < env.Level.Count && env.Level[j] < 0.05f) j++;
                if ((j - i) * 0.01 >= 0.2) valleys.Add(clip.At + (i + j) / 2.0 * 0.01);
                i = j;
            }
        // The smoothing lag is converted to seconds so that shots land where the smoothed mouth
        // peaks, not where the raw sound peaks.
        var lag = env.SmoothingLagMs() / 1000;
        // step spreads up to four shots across the peak list; with 10 peaks, step is 2 and peaks
        // 0, 2, 4 and 6 are shot.
        int k = 0, step = Math.Max(1, peaks.Count / 4);
        foreach (var p in peaks.Where((_, i) => i % step == 0).Take(4))
        {
            await ShootLipTimeAsync("山", clip.At + p + lag);
            k++;
        }
        foreach (var g in valleys.Take(3))
        {
            await ShootLipTimeAsync("谷", g);
            k++;
        }
        var smileSeg = _player.Exprs.Where(x => x.Expr == "smile" && x.Weight >= 0.5)
            .OrderBy(x => x.Start).FirstOrDefault();
        // Peaks are cast to double? so that no match gives null rather than 0, which could be a
        // real peak time.
        var onSmile = smileSeg == null ? (double?)null : peaks.Select(p => (double?)p).FirstOrDefault(p => p!.Value >= smileSeg.Start && p.Value < smileSeg.End);
        if (onSmile is { } pk)
        {
            await ShootLipTimeAsync("笑顔と口パク", clip.At + pk + lag);
            await ShootLipTimeAsync("笑顔と口パク_横", clip.At + pk + lag, 60);
            k += 2;
        }
        if (peaks.Count > 0)
        {
            // Starts 1 s before the middle peak and advances 1/30
            // seconds per frame.
            var t0 = clip.At + peaks[peaks.Count / 2] - 1.0;
            for (var i = 0; i < 12; i++)
            {
                var t = t0 + i / 30.0;
                _clock = t;
                // The wait lets the page render at the new _clock; the pose is evaluated only to
                // put the mouth morph weight into the file name.
                await Task.Delay(60);
                var pose = _player.Evaluate(t, 0, null, 0, 1);
                await SaveShotAsync(dir, $"連続_{i:D2}_t{t:00.000}_{expr}{pose.Morphs.GetValueOrDefault(expr):0.00}", "head", 0f);
            }
        }
        Log($"[Lipsync] 画面 {k} 枚＋連続 12 枚と記録（frames.csv・envelope.csv）を {dir} に保存");
        // Restores the camera following that was switched off before the probes.
        _cameraFollowsScene = true;
        Log("[Lipsync] ===== 口パクの確認 終了 =====");

        // 飛んでから 1.5 秒流し、録音の位置が場面の時刻についてくるかを見る（飛び先が無ければそのまま再開）。
        async Task ProbeBedJumpAsync(string label, double? to = null)
        {
            if (to is { } at) SeekScene(at);
            double from = _clock;
            _lipLog.Clear();
            _logLips = true;
            _running = true;
            await Task.Delay(1500);
            _running = false;
            _logLips = false;
            PauseAudio();
            var rows = _lipLog.Where(l => !double.IsNaN(l.Audio)).ToList();
            Log(rows.Count == 0
                ? $"[Lipsync] {label}（{from:0.00}秒から）：録音が鳴らなかった"
                : $"[Lipsync] {label}（{from:0.00}秒から）：{rows.Count} フレーム・場面の時刻 − 録音の位置 最大 {rows.Max(l => l.T - l.Audio) * 1000:0.0}ms・最小 {rows.Min(l => l.T - l.Audio) * 1000:0.0}ms");
            await Task.Delay(250);
        }

        // 場面の時刻 t の顔を撮る（名前に口の開きを入れる）。
        async Task ShootLipTimeAsync(string label, double t, float az = 0f)
        {
            _clock = t;
            await Task.Delay(60);
            var pose = _player.Evaluate(t, 0, null, 0, 1);
            await SaveShotAsync(dir, $"{++k:D2}_{label}_t{t:00.000}_{expr}{pose.Morphs.GetValueOrDefault(expr):0.00}", "head", az);
        }
    }

    /// <summary>
    /// Invokes the export-cancel click handler directly, with a null sender and empty event args.
    /// </summary>
    internal void PressExportCancelForCheck() => OnExportCancelClicked(null, EventArgs.Empty);
}
