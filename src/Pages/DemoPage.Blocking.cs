/*
 * Opens a scene, pauses it and checks its blocking: first synchronous measurements, then the door
 * and upright checks, then optional stills and an optional timed play-through. Environment
 * variables gate each stage: ATOI_SCENE picks the scene id, ATOI_BLOCKING_SHOTS or
 * ATOI_BLOCKING_TURN_SHOTS set to "0" skip stills, and ATOI_BLOCKING_PLAY set to "1" enables
 * play-through. Every still is taken by writing the page's shared fields _running, _clock,
 * _cameraFollowsScene and _uiView, waiting briefly, then capturing. Each exit path logs the same
 * closing line, so every run is bracketed in the log.
 */
using System.Diagnostics;
using System.Globalization;
using static NorroRia.Motion.Blocking;
using NorroRia.Rbfx;
using NorroRia.Utilities;

namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
    /// <summary>
    /// 段取り（歩く・座る・倒れる・扉・椅子・回る）の確認。場面を開いて測り、要所の画を撮り、
    /// 求められれば通しで再生してフレームの間隔を記録する。
    /// </summary>
    private async Task RunBlockingCheckAsync()
    {
        Log("[Blocking] ===== 段取りの確認 開始 =====");
        var inv = CultureInfo.InvariantCulture;
        var openWatch = Stopwatch.StartNew();
        // On failure, the status label text is logged as the reason before the closing marker.
        if (!await OpenSceneAsync(null))
        {
            Log("[Blocking] NG 場面を開けなかった：" + StatusLabel.Text);
            Log("[Blocking] ===== 段取りの確認 終了 =====");
            return;
        }
        Log(string.Create(inv, $"[Blocking] 開いた {openWatch.Elapsed.TotalSeconds:0.0} 秒／{ProcessMemory.Describe()}"));

        // The local copy keeps the checks and shot planning on one Blocking instance across all
        // the awaits below.
        var blocking = _blocking;
        if (blocking == null || _player == null)
        {
            Log("[Blocking] 段取りの無い場面");
            Log("[Blocking] ===== 段取りの確認 終了 =====");
            return;
        }

        // Playback is paused before measuring; every later shot also clears _running before it
        // sets _clock.
        _running = false;
        await Task.Delay(300);
        // When ATOI_SCENE is unset, DefaultSceneId is used; the id names the shot folder and is
        // passed to DoorCheckAsync.
        var sceneId = Environment.GetEnvironmentVariable("ATOI_SCENE") ?? DefaultSceneId;
        MeasureBlocking(blocking);
        MeasureDoorHands(blocking);
        MeasureUprightHands(blocking);
        await DoorCheckAsync(blocking, sceneId);
        await UprightReturnCheckAsync(blocking);

        // Any value other than "0", including unset, takes stills.
        if (Environment.GetEnvironmentVariable("ATOI_BLOCKING_SHOTS") != "0")
        {
            var shotDir = FreshShotDirectory("atoi_blocking_" + sceneId);
            var moments = new List<(string Name, double Time)>();

            foreach (var seg in blocking.Segs)
            {
                if (seg is Walk walk)
                {
                    // The walking still sits 1 s into the walk, capped at End, but its label uses
                    // the uncapped time: Start 2.0, End 2.6 gives time 2.6 labelled "03.0".
                    moments.Add(($"歩く_{walk.SpeedName}_{walk.Start + 1d:00.0}", Math.Min(walk.End, walk.Start + 1d)));
                    moments.Add(($"着く_{walk.End:00.0}", walk.End + 0.35));
                }
                if (seg is Transition transition)
                {
                    // Midpoint of the transition, e.g. Start 4, End 5 gives 4.5; only sitting down
                    // gets an extra still after End.
                    var middle = (transition.Start + transition.End) / 2d;
                    moments.Add(($"{(transition.SitDown ? "座る途中" : "立つ途中")}_{middle:00.0}", middle));
                    if (transition.SitDown)
                    {
                        moments.Add(($"座った_{transition.End + 0.5:00.0}", transition.End + 0.5));
                    }
                }
            }

            foreach (var fall in blocking.Falls)
            {
                moments.Add(($"倒れる途中_{fall.Start + 0.35:00.0}", fall.Start + 0.35));
                moments.Add(($"倒れた後_{fall.End + 0.3:00.0}", fall.End + 0.3));
            }

            foreach (var door in blocking.Segs.OfType<DoorPass>())
            {
                // Door passes split into reach clips, closing clips, and opening clips with flow
                // or non-flow variants. Missing optional offsets read as 0, so those stills fall
                // at door.Start; a missing CloseEndS falls back to LengthS.
                if (door.Clip.Kind == "reach")
                {
                    moments.Add(($"扉_手を伸ばす_{door.Start + 0.4:00.00}", door.Start + 0.4));
                    moments.Add(($"扉_握った_{door.End:00.00}", door.End));
                }
                else if (door.Clip.Closes)
                {
                    var grip = door.Start + door.Clip.GripS.GetValueOrDefault();
                    var closeStart = door.Start + door.Clip.CloseStartS.GetValueOrDefault();
                    var closeEnd = door.Start + (door.Clip.CloseEndS ?? door.Clip.LengthS);
                    // With AfterPassS, the turn-back is halfway to the grip (Start 10, GripS 1.2
                    // gives 10.6); without it, it is 0.45 s before the pass starts.
                    var turnBack = door.Clip.AfterPassS.HasValue
                        ? door.Start + door.Clip.GripS.GetValueOrDefault() * 0.5
                        : door.Start - 0.45;
                    foreach (var (label, time) in new (string, double)[]
                    {
                        ("閉める_振り返る", turnBack),
                        ("閉める_手を伸ばす", grip - 0.25),
                        ("閉める_閉める途中", (closeStart + closeEnd) / 2d),
                        ("閉める_閉め切る", closeEnd + 0.05),
                        ("閉める_離して下がった", door.End),
                    })
                    {
                        moments.Add(($"扉_{label}_{time:00.00}", time));
                    }
                }
                else
                {
                    var release = door.Start + door.Clip.ReleaseS.GetValueOrDefault();
                    if (door.Clip.IsFlow)
                    {
                        var grip = door.Start + door.Clip.GripS.GetValueOrDefault();
                        var openAt = door.Start + door.Clip.OpenAtS.GetValueOrDefault();
                        // Release-based times are capped at door.End: Start 8, ReleaseS 2.5 and
                        // End 10 put release at 10.5, so the released still is at 10 and the
                        // passing midpoint is 10.
                        foreach (var (label, time) in new (string, double)[]
                        {
                            ("開ける_手を伸ばす", grip - 1.0),
                            ("開ける_握った", grip),
                            ("開ける_開ける途中", (openAt + release) / 2d),
                            ("開ける_離した", Math.Min(door.End, release + 0.05)),
                            ("開ける_通る", (Math.Min(door.End, release) + door.End) / 2d),
                        })
                        {
                            moments.Add(($"扉_{label}_{time:00.00}", time));
                        }
                    }
                    else
                    {
                        // Non-flow stills bracket the release at -0.05 s and +0.4 s, and the later
                        // one is not capped at door.End.
                        foreach (var (label, time) in new (string, double)[]
                        {
                            ("開き始め", door.Start + door.Clip.OpenAtS.GetValueOrDefault() + 0.3),
                            ("離す前", release - 0.05),
                            ("離した後", release + 0.4),
                            ("通る", (release + door.End) / 2d),
                            ("通った", door.End),
                        })
                        {
                            moments.Add(($"扉_{label}_{time:00.00}", time));
                        }
                    }
                }
            }

            // Upright clip offsets are non-nullable and are added to upright.Start.
            foreach (var upright in blocking.Segs.OfType<Upright>())
            {
                var grip = upright.Start + upright.Clip.GripS;
                var riseStart = upright.Start + upright.Clip.RiseStartS;
                var riseEnd = upright.Start + upright.Clip.RiseEndS;
                foreach (var (label, time) in new (string, double)[]
                {
                    ("かがむ", upright.Start + upright.Clip.GripS * 0.5),
                    ("握る", grip + 0.05),
                    ("起こす途中", (riseStart + riseEnd) / 2d),
                    ("戻った後", upright.End + 1.0),
                })
                {
                    moments.Add(($"椅子_{label}_{time:00.00}", time));
                }
            }

            // Only the upper bound is filtered, so stills past the scene length are dropped;
            // sorting makes capture move forward in time, and duplicates are kept.
            moments = moments.Where(x => x.Time <= _player.LengthSeconds).OrderBy(x => x.Time).ToList();

            // Each moment gets room, top and body angles, and door moments add a fourth door
            // angle; the 200 ms wait lets a frame render with the new clock and camera state.
            foreach (var (name, time) in moments)
            {
                _running = false;
                _clock = time;
                _cameraFollowsScene = false;
                _uiView = null;
                await Task.Delay(200);
                await BlockingShotAsync(shotDir, name + "_全体", "room");
                await BlockingShotAsync(shotDir, name + "_上から", "top");
                await BlockingShotAsync(shotDir, name + "_全身", "body");
                if (name.StartsWith("扉_", StringComparison.Ordinal))
                {
                    await BlockingShotAsync(shotDir, name + "_扉", "door");
                }
            }

            var turnShots = 0;
            // Every Turn with a Clip gets its own numbered subfolder of body shots taken every
            // 0.125 s, starting 0.4 s before the turn.
            if (Environment.GetEnvironmentVariable("ATOI_BLOCKING_TURN_SHOTS") != "0")
            {
                var turnNo = 0;
                foreach (var turn in blocking.Segs.OfType<Turn>().Where(x => x.Clip != null))
                {
                    turnNo++;
                    var turnDir = Directory.CreateDirectory(
                        Path.Combine(shotDir, $"回る{turnNo}_{turn.Start:00.00}_{turn.Clip.Motion}")).FullName;
                    var frame = 0;
                    var followed = blocking.Segs.Any(seg => FollowsTurn(turn, seg));
                    // The end point is End plus 0.8 s when FollowsTurn matches some
                    // segment, otherwise plus 1 s; the 1e-06 keeps the last step despite
                    // accumulated rounding, and the scene length also caps it.
                    for (var time = turn.Start - 0.4;
                         time <= turn.End + (followed ? 0.8 : 1.0) + 1e-06
                         && time <= _player.LengthSeconds;
                         time += 0.125)
                    {
                        _running = false;
                        _clock = time;
                        _cameraFollowsScene = false;
                        _uiView = null;
                        await Task.Delay(120);
                        // The invariant culture keeps '.' as the decimal point in file names, e.g.
                        // "05_03.225".
                        await BlockingShotAsync(turnDir, string.Create(inv, $"{frame:00}_{time:00.000}"), "body");
                        turnShots++;
                        frame++;
                    }
                }
            }

            MakeShotsReadable();
            // The count mirrors the capture loops: three per moment, one more per door moment,
            // plus every turn frame.
            Log($"[Blocking] 画 {moments.Count * 3 + moments.Count(x => x.Name.StartsWith("扉_", StringComparison.Ordinal)) + turnShots} 枚：{shotDir}");
        }

        // Play-through runs only when the value is exactly "1".
        if (Environment.GetEnvironmentVariable("ATOI_BLOCKING_PLAY") == "1")
        {
            // Frame data is cleared and the clock is reset to 0 with the camera following the
            // scene, so the statistics cover just this run.
            await WaitFramesAsync(3, 3000);
            _frameDts.Clear();
            _clock = 0d;
            _cameraFollowsScene = true;
            _lastCut = null;
            _uiView = null;
            BeginFrameStats();
            _running = true;
            var playWatch = Stopwatch.StartNew();
            // Polls every 250 ms until _running is false, or until wall time passes four times the
            // scene length plus 30 seconds.
            while (_running && playWatch.Elapsed.TotalSeconds < _player.LengthSeconds * 4d + 30d)
            {
                await Task.Delay(250);
            }
            var (frames, tickAverage, tickP95, tickMax, frameAverage) = EndFrameStats();
            // Frame gaps are compared in seconds, so 0.05 is the 50 ms threshold printed in the
            // log.
            var frameDts = _frameDts.ToArray();
            LogDoorTrace("通しの再生");
            Log(string.Create(inv,
                $"[Blocking] 通し：Tick 平均 {tickAverage:0.00}ms・95%点 {tickP95:0.00}ms・最大 {tickMax:0.00}ms／フレームの間隔の平均 {frameAverage:0.00}ms（{frames} フレーム）／50ms を超えた {frameDts.Count(d => d > 0.05)} 回／{ProcessMemory.Describe()}"));
        }

        Log("[Blocking] ===== 段取りの確認 終了 =====");
    }
}
