/*
 * Plays a scene from start to end while the frame loop records sound rows, then writes those rows
 * to a CSV. It logs frame timing, each recording's first sounding frame against its planned start,
 * and how the clock master moved between recordings. Playback is then paused, and step checks run
 * through RunAudioCheckStepAsync, each with a setup action and a play time in seconds. The fields
 * _running, _logSounds, _clock, _soundLog and _frameDts are shared with the frame loop.
 */
using System.Diagnostics;
using System.Globalization;

namespace NorroRia.Pages;

public partial class DemoPage
{
    /// <summary>
    /// 録音の確認。場面を開いて通しで鳴らし、鳴り始めた時刻を記録と突き合わせる。
    /// そのあと飛ぶ・止めて再開・録音の終わりをまたぐ・扉の音・重なり・巻き戻しを試す。
    /// </summary>
    private async Task RunAudioCheckAsync()
    {
        // Invariant culture keeps decimal points as dots in the logged numbers on any machine
        // locale.
        var inv = CultureInfo.InvariantCulture;
        Log("[AudioCheck] ===== 録音の確認 開始 =====");
        var openWatch = Stopwatch.StartNew();
        if (!await OpenSceneAsync(null))
        {
            Log("[AudioCheck] NG 場面を開けなかった：" + StatusLabel.Text);
            Log("[AudioCheck] ===== 録音の確認 終了 =====");
            return;
        }

        Log(string.Create(inv,
            $"[AudioCheck] 開いた {openWatch.Elapsed.TotalSeconds:0.0} 秒・長さ {_player.LengthSeconds:0.00} 秒・鳴らす録音 {_sounds.Count} 本"));
        foreach (var sound in _sounds)
        {
            Log(string.Create(inv,
                $"[AudioCheck]   {sound.Clip.Id,-22} {sound.Clip.At,7:0.000}〜{sound.End,7:0.000} 秒（{sound.Duration:0.000} 秒）{sound.Clip.File}"));
        }

        // This check comes after the listing, so the header is still logged when the list is
        // empty.
        if (_sounds.Count == 0)
        {
            Log("[AudioCheck] NG 鳴らす録音が無い（ATOI_NO_AUDIO か、部品を作れなかった）");
            Log("[AudioCheck] ===== 録音の確認 終了 =====");
            return;
        }

        // 通し：頭から最後まで鳴らして、フレームごとに記録する
        _running = false;
        _cameraFollowsScene = true;
        _lastCut = null;
        _uiView = null;
        await WaitFramesAsync(3, 3000);

        // The buffers are cleared, the clock is zeroed and audio is paused before _running is set,
        // so the first recorded frame starts at scene time 0.
        _soundLog.Clear();
        _logSounds = true;
        _clock = 0d;
        PauseAudio();
        _frameDts.Clear();
        var wallStart = _wall.Elapsed.TotalSeconds;
        _running = true;
        var runWatch = Stopwatch.StartNew();
        // Waits for the frame loop to clear _running, with a cap of twice the length plus 20 s;
        // for example, a 30 s scene gives up after 80 s.
        while (_running && runWatch.Elapsed.TotalSeconds < _player.LengthSeconds * 2d + 20d)
            await Task.Delay(100);

        // Takes a snapshot copy, so the CSV and the reports read a fixed list while _logSounds is
        // still on.
        var log = _soundLog.ToList();
        var shotDir = FreshShotDirectory("atoi_audio_check");
        await File.WriteAllLinesAsync(Path.Combine(shotDir, "sounds.csv"),
            new[] { "clock_s,id,lag_ms,master" }.Concat(log.Select(r => FormatSoundRow(inv, r))));
        Log("[AudioCheck] フレームごとの記録：" + Path.Combine(shotDir, "sounds.csv"));

        ReportAudioCheck(inv, "通し", 0d, log, _wall.Elapsed.TotalSeconds - wallStart);

        var frameDts = _frameDts.ToList();
        if (frameDts.Count > 0)
        {
            Log(string.Create(inv,
                $"[AudioCheck]   フレーム {frameDts.Count}・平均 {frameDts.Average() * 1000d:0.0}ms・最大 {frameDts.Max() * 1000d:0.0}ms・50ms 超え {frameDts.Count(d => d > 0.05)} 回"));
        }

        // 録音ごとに、鳴っていた最初のフレーム
        foreach (var sound in _sounds)
        {
            // When the id never appears, FirstOrDefault yields a default tuple whose Item2 is
            // null. For example, a clip at 2.000 s first heard at 2.016 s logs +16ms.
            var first = log.FirstOrDefault(r => r.Item2 == sound.Clip.Id);
            Log(first.Item2 != null
                ? string.Create(inv,
                    $"[AudioCheck]   {sound.Clip.Id,-22} 鳴っていた最初のフレーム 場面 {first.Item1:0.000} 秒（at との差 {(first.Item1 - sound.Clip.At) * 1000d:+0;-0}ms）")
                : "[AudioCheck]   NG " + sound.Clip.Id + " が通しで鳴らなかった");
        }

        // 時計の親がどの録音からどの録音へ移ったか
        string? lastMaster = null;
        var masters = new List<string>();
        foreach (var row in log.Where(r => r.Item4))
        {
            if (row.Item2 != lastMaster)
            {
                masters.Add(string.Create(inv, $"{row.Item2}@{row.Item1:0.00}"));
                lastMaster = row.Item2;
            }
        }
        Log("[AudioCheck]   時計の親の移り：" + string.Join(" → ", masters));

        _running = false;
        PauseAudio();

        var speech = _sounds.Where(s => s.Clip.Id.StartsWith("speech", StringComparison.Ordinal)).ToList();
        var others = _sounds.Where(s => !s.Clip.Id.StartsWith("speech", StringComparison.Ordinal)).ToList();

        // Two speech recordings are needed because these steps jump to the second one and then
        // back to the first.
        if (speech.Count >= 2)
        {
            var second = speech[1];
            await RunAudioCheckStepAsync(inv, "飛んで再生（" + second.Clip.Id + " の 1.0 秒目へ）",
                SeekPastStart(second), 1.5);
            await RunAudioCheckStepAsync(inv, "一時停止から再開", null, 1.5);
            await RunAudioCheckStepAsync(inv, "後ろへ飛んで再生（" + speech[0].Clip.Id + " の 1.0 秒目へ）",
                SeekPastStart(speech[0]), 1.5);
            await RunAudioCheckStepAsync(inv, "録音の終わりをまたぐ（" + second.Clip.Id + " の終わりの 0.6 秒前から）",
                SeekNearEnd(second), 1.5);
        }

        // The first non-speech clip whose id ends in "_sfx" is used. The offset -0.3 starts 0.3 s
        // before it, going by the label.
        var door = others.FirstOrDefault(x => x.Clip.Id.EndsWith("_sfx", StringComparison.Ordinal));
        if (door != null)
        {
            await RunAudioCheckStepAsync(inv, "扉の音の前から（" + door.Clip.Id + " の 0.3 秒前）",
                SeekBeforeStart(door), 1d);
            await RunAudioCheckStepAsync(inv, "扉の音の途中へ飛ぶ（" + door.Clip.Id + " の 0.2 秒目）",
                SeekIntoGap(door), 1d);
        }

        var overlap = others.SelectMany(x => OverlapsWith(speech, x)).FirstOrDefault();
        // A default tuple with a null Item1 means no overlap was found.
        if (overlap.Item1 != null)
        {
            await RunAudioCheckStepAsync(inv, $"重なり（{overlap.Item2.Clip.Id} と {overlap.Item1.Clip.Id}）",
                SeekBeforeOverlap(overlap), 2d);
        }
        else
        {
            Log("[AudioCheck] 台詞と扉の音が重なる所は無い");
        }

        await RunAudioCheckStepAsync(inv, "巻き戻して再生", RewindAction(), 1d);

        // Sound logging stays on afterwards only when ATOI_AUDIO_TRACE is exactly "1".
        _logSounds = Environment.GetEnvironmentVariable("ATOI_AUDIO_TRACE") == "1";
        _running = false;
        PauseAudio();
        Log("[AudioCheck] ===== 録音の確認 終了 =====");
    }
}
