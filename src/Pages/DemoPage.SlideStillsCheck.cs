/*
 * Runs a slide self-check against one scene, named by ATOI_SCENE or else "pres_intro_5". It saves
 * every cue's page as a PNG, builds a time-sorted list of stills around cue starts, non-cut
 * transitions and full-slide camera moves, and exports each still while logging what every screen
 * shows. It then seeks the cues in reverse and lets the real playback loop run briefly, each time
 * comparing the shown page with the one VisualAt derives from time. For windowed plates it also
 * records frame gaps and load counts. Optional environment switches add presenter checks and a
 * rebuild loop that logs memory.
 */
using System.Diagnostics;
using NorroRia.Media;
using NorroRia.Rbfx;
using NorroRia.Utilities;
using static NorroRia.Motion.ScenePlayer;

namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
    private async Task CheckSlidesAsync()
    {
        Log("[Slides] ===== スライドの確認 開始 =====");
        var name = Environment.GetEnvironmentVariable("ATOI_SCENE") is { Length: > 0 } s ? s : "pres_intro_5";
        try
        {
            // If the scene fails to open, the status label text is logged and the method returns.
            // The finally block still writes the end marker.
            if (!await OpenSceneAsync(name)) { Log($"[Slides] NG 場面を開けなかった: {StatusLabel.Text}"); return; }
            PauseAudio();
            // Stops the running loop so that _clock is moved only by the steps below.
            _running = false;
            var player = _player;
            var plate = _slidePlate;
            var dir = FreshShotDirectory("atoi_demo_slides");
            Log($"[Slides] 画の置き場 {dir}");
            // An empty or missing plate ends the check here, because later steps index
            // plate.Cues[0] and plate.Cues[1].
            if (plate == null || plate.Count == 0) { Log("[Slides] NG めくりが 1 枚も無い"); return; }
            foreach (var sc in _scene.StageSet?.Screens ?? [])
                Log(string.Create(SlidesInv, $"[Slides] 画面 {sc.Key}：面 {sc.WidthM:0.000}×{sc.HeightM:0.000}m・中心 ({sc.CenterM.X:0.000},{sc.CenterM.Y:0.000},{sc.CenterM.Z:0.000})"));
            var folder = Path.GetDirectoryName(SceneFilePath(name))!;
            foreach (var cue in plate.Cues)
            {
                // Each cue's screen is found by key for its aspect and back colour. First throws
                // if a cue names a screen the stage set lacks, and that exception ends up in the
                // catch.
                var r = SlideRenderer.Render(folder, cue,
                    _scene.StageSet!.Screens.First(s => s.Key == cue.Screen).Aspect,
                    _scene.StageSet!.Screens.First(s => s.Key == cue.Screen).Spec.Back,
                    PdfRenderers.Create());
                SlideRenderer.SaveAsPng(r.TgaPath, Path.Combine(dir, $"page_{cue.Index:D2}.png"));
            }
            // Left on through the stills and both playback runs, then switched off again once the
            // windowed logging is done.
            plate.LogSwaps = true;
            // The time after each cue start at which its "after" still is taken, 0.4 s by default.
            // For example, a cue starting at 12.0 with index 3 gives a still at 12.4 named
            // after_03.
            var after = double.TryParse(Environment.GetEnvironmentVariable("ATOI_SLIDES_AFTER"),
                System.Globalization.NumberStyles.Float, SlidesInv, out var aa) ? aa : 0.4;
            // Takes one still 0.3 s before the first cue, clamped at 0. Start!.Value assumes every
            // cue has a start time.
            var shots = new List<(double t, string name)> { (Math.Max(0, plate.Cues[0].Start!.Value - 0.3), "before_1") };
            shots.AddRange(plate.Cues.Select(c => (c.Start!.Value + after, $"after_{c.Index:D2}")));
            // ATOI_SLIDES_STILLS is a comma list of extra times. Entries that don't parse are
            // skipped, and 7.5 becomes a still named t07.50.
            foreach (var extra in (Environment.GetEnvironmentVariable("ATOI_SLIDES_STILLS") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                if (double.TryParse(extra, System.Globalization.NumberStyles.Float, SlidesInv, out var e))
                    shots.Add((e, string.Create(SlidesInv, $"t{e:00.00}")));
            foreach (var cue in plate.Cues)
            {
                // Cuts get no extra stills. Any other transition gets three stills at fixed
                // offsets after the cue start, with the offset written in ms in the name (0.3
                // becomes 300ms).
                var tr = TransitionOf(cue, player.Source.Presentation);
                if (tr == null || tr.Type == "cut") continue;
                foreach (var off in new[] { 0.5, 1.0, 0.3 })
                    shots.Add((cue.Start!.Value + off, string.Create(SlidesInv, $"slide_{cue.Index:D2}_{tr.Type}_{off*1000:000}ms")));
            }
            foreach (var c in player.Source.Camera.Where(c => c.SlidesFull))
            {
                // Every time is clamped to the player length. For At 10 and MoveSeconds 2, move50
                // falls at 11.0 and move_end at 12.02.
                shots.Add((Math.Min(player.LengthSeconds, c.At + c.MoveTotalSeconds + 0.3), string.Create(SlidesInv, $"full_{c.At:00.00}")));
                // 切った直後（カメラが動いている最中）に食われないか
                if (c.MoveSeconds > 0)
                    foreach (var (o, nm) in new[] { (c.MoveSeconds * 0.5, "move50"), (c.MoveSeconds + 0.02, "move_end"),
                        (c.MoveSeconds + 1.0, "dissolve50"), (c.MoveSeconds + 0.4 + 1.0, "reveal50") })
                        shots.Add((Math.Min(player.LengthSeconds, c.At + o), string.Create(SlidesInv, $"full_{c.At:00.00}_{nm}")));
            }
            // Sorting makes the stills export in timeline order, whichever list they came from.
            shots = shots.OrderBy(x => x.t).ToList();
            int w = 1920, h = 1080;
            if (Environment.GetEnvironmentVariable("ATOI_SLIDES_ASPECT") == "9:16") { w = 1080; h = 1920; }
            // 試しの出力サイズ（WxH）。本番と同じ大きさで漏れを確かめるときに。
            var szEnv = Environment.GetEnvironmentVariable("ATOI_SLIDES_STILL_SIZE");
            // A size override applies only when both parts parse and lie in 320..3840. &~1 rounds
            // each part down to even, so 1081x1921 becomes 1080x1920.
            if (szEnv != null && szEnv.Split('x') is { Length: 2 } sz
                && int.TryParse(sz[0], out var szw) && int.TryParse(sz[1], out var szh)
                && szw is >= 320 and <= 3840 && szh is >= 320 and <= 3840)
            { w = szw & ~1; h = szh & ~1; }
            foreach (var (t, name2) in shots)
            {
                var sw = Stopwatch.StartNew();
                var ok = await ExportStillForCheckAsync(Path.Combine(dir, name2 + ".png"), w, h, t, null);
                // On a windowed plate a screen reports its top layer's share at t as a whole
                // percent (0.456 gives 45%). Any other screen reports its shown index, and a
                // null stage set gives an empty list.
                var placed = string.Join("・", _scene.StageSet?.Screens.Select(sc =>
                    plate.Windowed
                        ? $"{sc.Key}=窓（{(int)(plate.VisualAt(sc.Key, t).TopAlpha * 100)}%）"
                        : $"{sc.Key}={plate.ShownIndex(sc.Key)}") ?? Array.Empty<string>());
                Log(string.Create(SlidesInv, $"[Slides] 画 {name2}（{t:0.000} 秒）：{(ok ? "OK" : "NG")}・出ているめくり {placed}・全面 {(plate.FullVisible ? "出ている" : "なし")}・上の板の書き込み {plate.AlphaWrites} 回・{sw.ElapsedMilliseconds} ms"));
            }
            // 逆順に飛んでも、どの画面も正しい頁が出るか
            var order = plate.Cues.Select(c => c.Start!.Value + 0.01).Reverse().ToList();
            // Counts every screen at every seek whose shown index differs from the one expected
            // from time.
            int bad = 0;
            foreach (var tb in order)
            {
                // Seeks from the last cue back to the first, 0.01 s after each start.
                UpdateSlides(tb);
                foreach (var sc in _scene.StageSet!.Screens)
                {
                    var v = plate.VisualAt(sc.Key, tb);
                    var cues = plate.Cues.Where(c => c.Screen == sc.Key).ToList();
                    // A negative Bottom expects 0. Otherwise Bottom indexes only this screen's
                    // cues, so Bottom 2 expects the third such cue's Index.
                    int expected = v.Bottom < 0 ? 0 : cues[v.Bottom].Index;
                    if (plate.ShownIndex(sc.Key) != expected) bad++;
                }
            }
            Log($"[Slides] 逆順に飛んだときのページの食い違い {bad} 件（0 が正しい）");
            // 本物の順で、時刻を自然に流して、出ているめくりが時刻から外れていないか
            if (plate.Cues.Count > 1)
            {
                var lead = Math.Max(0, plate.Cues[1].Start!.Value - 1.0); // 1 秒前から流す（再生で実際に走る道）
                // Manual mode is switched off, the presenter is reset and the cut and clock state
                // are set so the playback path drives the slides. The earlier manual setting is
                // restored once the run ends.
                var was = _slideManual;
                _slideManual = false;
                PresenterReset();
                _clock = lead;
                _cameraFollowsScene = true;
                _lastCut = null;
                _running = true;
                await Task.Delay(2000); // 約 2 秒流す
                _running = false;
                _slideManual = was;
                // Only the first screen is compared, at whatever time the clock reached.
                var now = _clock;
                var sc0 = _scene.StageSet!.Screens[0];
                var v2 = plate.VisualAt(sc0.Key, now);
                var cs = plate.Cues.Where(c => c.Screen == sc0.Key).ToList();
                int exp = v2.Bottom < 0 ? 0 : cs[v2.Bottom].Index;
                int got = plate.ShownIndex(sc0.Key);
                Log(string.Create(SlidesInv, $"[Slides] 再生の道：{lead:0.000}→{now:0.000} 秒を流した・出ているめくり {got}（時刻からは {exp}）{(got == exp ? " OK" : " NG")}"));
            }

            // 発表者の操作の確かめ（ATOI_SLIDES_MANUAL=1 のとき）
            if (Environment.GetEnvironmentVariable("ATOI_SLIDES_MANUAL") == "1")
                await PresenterCheckAsync();

            // 窓の作りを再生の道で流し、コマの間を数で確かめる
            if (plate.Windowed)
            {
                var was2 = _slideManual;
                _slideManual = false;
                PresenterReset();
                // Cleared first so the statistics cover only this run's frame gaps.
                _frameDts.Clear();
                plate.LogSwaps = true;
                // Starts 0.5 s before the second cue, or before the first cue when there is only
                // one.
                _clock = Math.Max(0, plate.Cues[Math.Min(1, plate.Cues.Count - 1)].Start!.Value - 0.5);
                _cameraFollowsScene = true;
                _lastCut = null;
                _running = true;
                await Task.Delay(6000); // 約 6 秒分を流す
                _running = false;
                PauseAudio(); // 音は止める
                _slideManual = was2;
                var dts = _frameDts.ToList();
                // Empty gap lists print 0, because Average and Max would throw on an empty
                // sequence.
                Log(string.Create(SlidesInv, $"[Slides] 窓の作りの再生：{dts.Count} コマ・コマの間 平均 {(dts.Count > 0 ? dts.Average() * 1000 : 0):0.0} ms・最大 {(dts.Count > 0 ? dts.Max() * 1000 : 0):0.0} ms・50ms 超え {dts.Count(d => d > 0.05)} 回（{_clock:0.00} 秒まで）"));
            }
            if (plate.Windowed)
                Log(string.Create(SlidesInv, $"[Slides] 窓の作り：読んだ {plate.WindowLoads} 回・放した {plate.WindowUnloads} 回・1 枚を読む最大 {plate.WindowLoadMaxMs:0.0} ms・いま持っている {plate.LoadedCount} 枚・資源の置き場 {_scene.ResourceCacheMb():0.0}MB・{ProcessMemory.Describe()}"));
            plate.LogSwaps = false;

            // 漏れの確かめ。同じ束を何度も描き直して、描き直しのたびに山に残っていかないかを見る。
            if (int.TryParse(Environment.GetEnvironmentVariable("ATOI_SLIDES_REPEAT"), out var rpt) && rpt > 0)
            {
                // The same source is reused for every rebuild so that memory growth can be
                // compared between rounds.
                var snapshot = player.Source;
                Log($"[Slides] 漏れの確かめ：同じ束を {rpt} 回描き直す（置き場を使わない）。始め {ProcessMemory.Describe()}");
                for (int k = 1; k <= rpt; k++)
                {
                    var se = Stopwatch.StartNew();
                    await LoadSlidesAsync(snapshot, name, player.LengthSeconds, true);
                    // Collecting, waiting for finalizers and collecting again also reclaims
                    // objects freed by finalizers before memory is read.
                    System.GC.Collect(); System.GC.WaitForPendingFinalizers(); System.GC.Collect();
                    var (cur, peak) = ProcessMemory.Read();
                    Log(string.Create(SlidesInv, $"[Slides] 描き直し {k}/{rpt}：{se.ElapsedMilliseconds} ms・いま {cur:0} MB・山 {peak:0} MB・資源の置き場 {_scene.ResourceCacheMb():0.0} MB"));
                }
            }
        }
        catch (Exception ex) { Log($"[Slides] NG 例外: {ex}"); }
        finally { Log("[Slides] ===== スライドの確認 終わり ====="); }
    }

}
