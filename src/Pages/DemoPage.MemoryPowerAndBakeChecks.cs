/*
 * Runs developer diagnostics on the demo page, and each pass first opens the scene through
 * OpenSceneAsync, logging NG with StatusLabel's text and stopping if that fails. The passes drive
 * playback by writing the shared fields _clock, _running, _cameraFollowsScene and _lastCut
 * directly. Frame timing is read through BeginFrameStats and EndFrameStats, which must bracket
 * each measured span. Most passes take their settings from ATOI_* environment variables and fall
 * back to built-in defaults. Body and garment choices are swapped in through _overrideBody and
 * _overrideGarments and cleared in finally blocks, so later scene loads go back to the normal
 * choice. Results go to the log and to files under the temp or app-data directories.
 */
using System.Globalization;
using NorroRia.Rbfx;
using RbfxMauiHost.Native;

namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
    /// <summary>
    /// Plays the scene from the top and takes process-memory readings before opening, after
    /// opening, after playback and as a summary, setting ProcessMemory.Activity to the phase name
    /// before that phase's readings.
    /// </summary>
    private async Task MemoryCheckAsync()
    {
        Log("[Mem] ===== メモリの測定 開始 =====");
        Log("[Mem] 起動直後：" + NorroRia.Utilities.ProcessMemory.Describe());

        var sw = System.Diagnostics.Stopwatch.StartNew();
        if (!await OpenSceneAsync(null))
        {
            Log("[Mem] NG 場面を開けなかった：" + StatusLabel.Text);
            return;
        }
        NorroRia.Utilities.ProcessMemory.Activity = "再生";
        Log($"[Mem] 場面を開いた {sw.Elapsed.TotalSeconds:0.0}秒（衣服 {string.Join("+", _garments)}・{ModeLabel}）：{NorroRia.Utilities.ProcessMemory.Describe()}");
        // 流して終わらせ、続けて終わった後も観察する。
        _frameDts.Clear();
        // Resetting the clock to 0 and clearing _lastCut restarts playback from the beginning, so
        // the whole length is measured; _frameDts was emptied just before, so the figures below
        // cover only this run.
        _clock = 0;
        _cameraFollowsScene = true;
        _lastCut = null;
        BeginFrameStats();
        _running = true;
        PlayButton.Text = NorroRia.Localization.Str.Common_Pause;
        sw.Restart();
        // Polls every 250 ms and stops as soon as _running turns false, or at four times the scene
        // length plus 30 seconds; for a 10 s scene, the cap is 40 s plus that
        // allowance.
        while (_running && sw.Elapsed.TotalSeconds < _player.LengthSeconds * 4 + 30)
            await Task.Delay(250);
        var fs = EndFrameStats();
        Log($"[Mem] Tick：平均 {fs.avgMs:0.00}ms・95%点 {fs.p95Ms:0.00}ms・最大 {fs.maxMs:0.00}ms／フレームの間隔の平均 {fs.avgDeltaMs:0.00}ms（{fs.count} フレーム）");
        var dts = _frameDts.ToArray();
        // Values are multiplied by 1000 to print as ms; with no frames recorded both read NaN,
        // since Average or Max on an empty array would throw.
        double avg = dts.Length > 0 ? dts.Average() * 1000 : double.NaN;
        double worst = dts.Length > 0 ? dts.Max() * 1000 : double.NaN;
        Log($"[Mem] 通しで流した：壁時計 {sw.Elapsed.TotalSeconds:0.0}秒・フレーム {dts.Length}・平均 {avg:0.0}ms・最悪 {worst:0.0}ms／{NorroRia.Utilities.ProcessMemory.Describe()}");

        NorroRia.Utilities.ProcessMemory.Activity = "再生の後";
        Log("[Mem] まとめ：" + NorroRia.Utilities.ProcessMemory.Summary());
        Log("[Mem] ===== メモリの測定 終了 =====");
    }

    /// <summary>電池と発熱をフレームの刻み方ごとに比べる。</summary>
    private async Task PowerCheckAsync()
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        var logPath = Path.Combine(FileSystem.AppDataDirectory, "power_log.txt");
        // Every line also goes to power_log.txt in app data with a clock-time prefix; any write
        // error is swallowed, so file trouble never stops the run.
        void log(string s) { Log(s); try { File.AppendAllText(logPath, DateTime.Now.ToString("HH:mm:ss") + "  " + s + "\n"); } catch (Exception) { } }
        // The default plan alternates aftertick and head, which gives each mode two blocks at
        // different points of the run.
        var plan = (Environment.GetEnvironmentVariable("ATOI_POWER_PLAN") is { Length: > 0 } e
            ? e : "aftertick,head,aftertick,head").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Parsed with the invariant culture, so "2.5" means two and a half minutes on any locale;
        // bad input throws here, before the pacing has been changed.
        var blockMin = Environment.GetEnvironmentVariable("ATOI_POWER_BLOCK_MIN") is { Length: > 0 } f
            ? double.Parse(f, inv) : 5.0;
        // Kept so the finally block can put the pacing mode back.
        var originalPacing = RbfxHostPage.FramePacing;
        log($"[Power] ===== 電池と発熱の比べ 開始（{string.Join(",", plan)}・{blockMin:0.#}分ずつ）=====");
        try { DeviceDisplay.Current.KeepScreenOn = true; } catch (Exception) { }
        try
        {
            if (!await OpenSceneAsync(null)) { log("[Power] NG 場面を開けなかった：" + StatusLabel.Text); return; }
            log($"[Power] 場面を開いた（衣服 {string.Join("+", _garments)}・{ModeLabel}）");
            _cameraFollowsScene = true;
            _lastCut = null;
            _clock = 0;
            _running = true;
            PlayButton.Text = NorroRia.Localization.Str.Common_Pause;
            // 20 s of playback runs before the first block, so the cost of opening the scene is
            // not inside the first block's readings.
            await Task.Delay(TimeSpan.FromSeconds(20));

            foreach (var token in plan)
            {
                // Matching ignores case; any token not recognised, including a typo, runs as Head.
                RbfxHostPage.FramePacing = token.ToLowerInvariant() switch
                {
                    "aftertick" => RbfxHostPage.FramePacingMode.AfterTick,
                    "30" or "fps30" => RbfxHostPage.FramePacingMode.Fps30,
                    _ => RbfxHostPage.FramePacingMode.Head,
                };
                BeginFrameStats();
                var start = await NorroRia.Utilities.PowerProbe.ReadAsync();
                var last = start;
                var sw = System.Diagnostics.Stopwatch.StartNew();
                while (sw.Elapsed.TotalMinutes < blockMin)
                {
                    await Task.Delay(500);
                    if (!_running)   // 終点で止まっていたら戻す（動いているうちは中断しない）
                    {
                        _clock = 0; _lastCut = null; _running = true;
                    }
                    // An interim reading is taken only once the time since block start, minus the
                    // span the last reading already covers (last.Seconds − start.Seconds), reaches
                    // 30 seconds; with the 500 ms poll, readings come no faster
                    // than that.
                    if (sw.Elapsed.TotalSeconds - (last.Seconds - start.Seconds) < 30) continue;
                    var now = await NorroRia.Utilities.PowerProbe.ReadAsync();
                    log($"[Power] {RbfxHostPage.FramePacing} 途中 {sw.Elapsed.TotalSeconds:0}秒：{NorroRia.Utilities.PowerProbe.DescribeDelta(last, now)}");
                    last = now;
                }
                // The block summary uses the start-to-end delta, not a sum of the interim
                // readings.
                var end = await NorroRia.Utilities.PowerProbe.ReadAsync();
                var ft = EndFrameStats();
                log($"[Power] {RbfxHostPage.FramePacing} 区切りのまとめ：フレームの間隔の平均 {ft.avgDeltaMs:0.00}ms（{ft.count} フレーム・Tick 平均 {ft.avgMs:0.00}ms）／{NorroRia.Utilities.PowerProbe.DescribeDelta(start, end)}");
            }
        }
        catch (Exception ex) { log($"[Power] NG {ex}"); }
        finally
        {
            // Runs after an exception or after the early return on a failed open, so playback
            // stops and pacing and screen-on are always put back.
            _running = false;
            RbfxHostPage.FramePacing = originalPacing;
            try { DeviceDisplay.Current.KeepScreenOn = false; } catch (Exception) { }
            log("[Power] ===== 電池と発熱の比べ 終了 =====");
        }
    }

    /// <summary>衣服の動かし方だけを切り替え、骨との時刻のずれが出ないかを画像で見る。</summary>
    private async Task GarmentSwitchCheckAsync()
    {
        var inv = CultureInfo.InvariantCulture;
        Log("[Switch] ===== 衣服の動かし方の切り替え 開始 =====");
        // The output folder is wiped and recreated, so only this run's images remain in it.
        string root = Path.Combine(Path.GetTempPath(), "atoi_garment_switch");
        if (Directory.Exists(root)) Directory.Delete(root, true);
        Directory.CreateDirectory(root);
        var source = RbfxHostPage.VisualProofPath;
        // 服の種類：指定があれば差し替える。
        if (Environment.GetEnvironmentVariable("ATOI_SWITCH_OUTFIT") is { Length: > 0 } so)
            _overrideGarments = so.Split('+', StringSplitOptions.RemoveEmptyEntries);
        try
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            if (!await OpenSceneAsync(null)) { Log("[Switch] NG 場面を開けなかった：" + StatusLabel.Text); return; }
            Log($"[Switch] 場面を開いた {sw.Elapsed.TotalSeconds:0.0}秒：衣服 {string.Join("+", _garments)}・{GarmentModeName(GarmentMode)}（{GarmentModeSource}）");
            // 時刻：何秒の姿を見るか。
            var times = Environment.GetEnvironmentVariable("ATOI_SWITCH_TIMES") is { Length: > 0 } st
                ? st.Split(',').Select(v => double.Parse(v, inv)).ToArray()
                : Enumerable.Range(0, 4).Select(i => i * 0.3).ToArray();
            // 撮る向き   例：ATOI_BATCH_AZS=0,45,90,135,180
            var azs = Environment.GetEnvironmentVariable("ATOI_BATCH_AZS") is { Length: > 0 } sz
                ? sz.Split(',').Select(v => double.Parse(v, inv)).ToArray() : new double[1];
            // With playback stopped and the camera not following, poses change only through the
            // _clock values set here and in ShootAsync.
            // 各時刻に骨を読み、向きごとに画面を撮る。返すのは時刻ごとの骨の行列。
            async Task<Dictionary<double, float[]>> ShootAsync(string label)
            {
                var shots = new Dictionary<double, float[]>();
                foreach (var t in times)
                {
                    _clock = t;
                    await Task.Delay(150);
                    shots[t] = _animator.FinalMatrices();
                    foreach (var az in azs)
                        await SaveShotAsync(root, $"{label}_t{t.ToString("0.00", inv)}_az{az.ToString("0", inv)}", "full_body", (float)az);
                }
                return shots;
            }
            _running = false;
            _cameraFollowsScene = false;
            // Labels start with a step number and then the mode shown: 1 for the starting mode,
            // then 2, 3 and 4 for the three switches. The result is looked up below by each value
            // in times.
            var reference = await ShootAsync("1" + _shownGarmentMode);   // 最初に出していたやり方
            int step = 2;
            foreach (var mode in new string?[] { "light", "baked", null })   // null：場面のとおり
            {
                // The clock is parked at the last sample time, and a 150 ms wait lets that pose
                // settle before the before-snapshot.
                _clock = times.Last();
                await Task.Delay(150);
                var before = _animator.FinalMatrices();   // 切り替えの直前の姿
                sw.Restart();
                var ok = await SwitchGarmentModeAsync(mode);
                var seconds = sw.Elapsed.TotalSeconds;
                await Task.Delay(150);
                // Largest absolute difference between paired elements of FinalMatrices before and
                // after the switch at the same clock; Zip stops at the shorter sequence.
                var atSwitch = before.Zip(_animator.FinalMatrices()).Max(p => Math.Abs(p.First - p.Second));
                var poses = await ShootAsync($"{step++}{_shownGarmentMode}");   // 切り替え後の方式の姿
                // For each sample time (by default 0, 0.3, 0.6 and 0.9 s), takes the largest
                // element difference from the reference shots, then the largest over all times.
                var diff = times.Max(t => reference![t].Zip(poses![t]).Max(p => Math.Abs(p.First - p.Second)));
                Log($"[Switch] {(mode == null ? "場面のとおり" : GarmentModeName(mode))}へ：{(ok ? "OK" : "NG " + StatusLabel.Text)} {seconds:0.0}秒"
                    + $"／出している方式 {_shownGarmentMode}・{ModeLabel}／切り替えの前後の骨の差 {atSwitch:0.000000}（{_clock:0.00}秒）"
                    + $"／最初と同じ時刻の骨の差 最大 {diff:0.000000}（{times.Length} 時刻）");
            }
            Log("[Switch] 画面 → " + root);
        }
        catch (Exception ex) { Log($"[Switch] NG {ex}"); }
        finally
        {
            _overrideGarments = null;
            _cameraFollowsScene = true;
            Log("[Switch] ===== 衣服の動かし方の切り替え 終了 =====");
        }
    }

    /// <summary>組み合わせを順に作り、突き抜けを数え、画像と置き場の大きさを残す。</summary>
    private async Task BakeBatchAsync()
    {
        Log("[Batch] ===== 一括の検証 開始 =====");
        // With no variable set, every body in BodyMeshLoader.Patterns is tried.
        var bodies = Environment.GetEnvironmentVariable("ATOI_BATCH_BODIES") is { Length: > 0 } bb
            ? bb.Split(',', StringSplitOptions.RemoveEmptyEntries)
            : BodyMeshLoader.Patterns.Select(x => x.BodyId).ToArray();
        // 試す服のそろい：たとえば「ATOI_BATCH_OUTFITS=tshirt+skirt;tshirt+jacket+skirt」
        var outfits = (Environment.GetEnvironmentVariable("ATOI_BATCH_OUTFITS") is { Length: > 0 } bo
            ? bo : "tshirt+skirt;tshirt+jacket+skirt").Split(';', StringSplitOptions.RemoveEmptyEntries);
        var inv = CultureInfo.InvariantCulture;
        var times = Environment.GetEnvironmentVariable("ATOI_BATCH_TIMES") is { Length: > 0 } bt
            ? bt.Split(',').Select(v => double.Parse(v.Trim(), inv)).ToArray() : null;   // 指定があれば差し替える
        // 撮る向き（度）
        var azs = (Environment.GetEnvironmentVariable("ATOI_BATCH_AZS") is { Length: > 0 } ba ? ba : "0,-50,180")
            .Split(',').Select(v => float.Parse(v.Trim(), inv)).ToArray();
        // 撮り方の持ち上げ量
        var elev = Environment.GetEnvironmentVariable("ATOI_BATCH_ELEV") is { Length: > 0 } el
            ? float.Parse(el, inv) : 0f;
        // Each cut name is handed to FrameCut, and names other than full_body also appear in the
        // image file names.
        var cuts = (Environment.GetEnvironmentVariable("ATOI_BATCH_CUTS") is { Length: > 0 } cu ? cu : "full_body")
            .Split(',', StringSplitOptions.RemoveEmptyEntries);
        // The folder is not cleared, so summary.tsv keeps adding rows across runs.
        string root = Path.Combine(Path.GetTempPath(), "atoi_bake_batch");
        Directory.CreateDirectory(root);
        string summary = Path.Combine(root, "summary.tsv");
        // 項目が変わったのに前の並びのまま足すと、数字が混ざって読めなくなる。並びを変えたあとは
        // 上がこの列でなければ、合わせて置き換える（前の一覧は残す）。
        if (File.Exists(summary) && !((await File.ReadAllLinesAsync(summary)).FirstOrDefault() ?? "").Contains("\t方式"))
            File.Move(summary, Path.Combine(root, $"summary_old_{DateTime.Now:yyyyMMdd_HHmmss}.tsv"));
        if (!File.Exists(summary))
            await File.WriteAllTextAsync(summary, "時刻\t場面\t体型\t衣服\t結果\t焼き秒\t見張る頂点\t肌_出ている時刻\t肌_調べた時刻\t肌_延べ\t肌_最大\t肌_最大の時刻\t肌_最深cm\t肌_層の間\t肌_場所\t服どうし\t方式\t骨1フレームms\t置き場MB\n");
        string source = RbfxHostPage.VisualProofPath;
        _keepPoses = true;   // 走らせ直しても消さない
        try
        {
            foreach (var body in bodies)
            {
                foreach (var outfit in outfits)
                {
                    var garments = outfit.Split('+', StringSplitOptions.RemoveEmptyEntries);
                    _overrideBody = body;
                    _overrideGarments = garments;
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    string stamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    // A failed open, missing poses, missing body skin or a null from BakesForCheck
                    // all produce an NG row.
                    if (!await OpenSceneAsync(null)             // 体と服は上書きしている
                        || _lastPoses == null || _scene.BodySkin == null || BakesForCheck(_lastPoses) is not { } bakes)
                    {
                        Log($"[Batch] {body} × {outfit}: NG {StatusLabel.Text}");
                        // Tabs and newlines in the status are replaced so the row stays one line.
                        // After five filled columns, 12 tabs put ModeLabel in column 17 (方式), and
                        // the closing two tabs leave columns 18 and 19 empty, matching the
                        // 19-column header.
                        await File.AppendAllTextAsync(summary,
                            $"{stamp}\t{DefaultSceneId}\t{body}\t{outfit}\tNG {StatusLabel.Text.Replace('\t', ' ').Replace('\n', ' ')}"
                            + new string('\t', 12) + ModeLabel + "\t\t\n");
                        continue;
                    }
                    var skin = _scene.BodySkin;
                    var layers = BakeLayers(garments, bakes);
                    var hiddenBody = _lastHiddenBody;
                    var poses = _lastPoses;
                    SetStatus($"突き抜けを数えている（{body} × {outfit}）…", true);
                    // Runs the boundary check on the thread pool over the captured skin, layers
                    // and poses, with EdgeWatchFrames as the watch length.
                    var result = await Task.Run(() => NorroRia.Bake.BakeCheck.Measure(
                        skin, poses, layers, EdgeWatchFrames, hiddenBodyTriangles: hiddenBody));
                    var detail = NorroRia.Bake.BakeCheck.Describe(result, poses.LeadIn, poses.Dt);
                    Log($"[Batch] {body} × {outfit}（{ModeLabel}）: {(_lastBakeSeconds > 0 ? $"作った {_lastBakeSeconds:0} 秒" : "作ってあった")}／{detail}");
                    Log($"[Batch] {body} × {outfit}: 肌が出ていたフレーム数（骨ごと・全 {result.Skin.Frames}）：{result.Skin.FramesByWhere}");
                    Log($"[Batch] {body} × {outfit}: 肌の出方：{NorroRia.Bake.BakeCheck.SkinDetail}");
                    // Writes 19 columns in header order; the ms-per-frame column is left blank
                    // when _lastSkinMsPerFrame is NaN, and the store size comes from
                    // StoreMegabytes.
                    await File.AppendAllTextAsync(summary,
                        string.Join('\t',
                            stamp, DefaultSceneId, body, outfit, "OK", _lastBakeSeconds.ToString("0", inv),
                            result.Watched, result.Skin.FramesWithPoke, result.Skin.Frames, result.Skin.Total, result.Skin.WorstCount,
                            NorroRia.Bake.BakeCheck.WhenText(result.Skin.WorstFrame, poses.LeadIn, poses.Dt), result.Skin.WorstDepthCm.ToString("0.00", inv), result.Skin.BetweenLayers,
                            result.Skin.WorstWhere, string.Join(" | ", result.Cloth.Select(p => $"{p.Cloth}({p.Between.FramesWithPoke})")),
                            ModeLabel, double.IsNaN(_lastSkinMsPerFrame) ? "" : _lastSkinMsPerFrame.ToString("0.00", inv), StoreMegabytes(_lastStoreDir).ToString("0", inv)) + "\n");
                    // For example "B__tshirt+skirt", with "@" and ModeLabel added only in
                    // LightMode, so light-mode runs get their own folder; the folder is wiped
                    // before shooting.
                    string shotDir = Path.Combine(root, body + "__" + outfit + (LightMode ? "@" + ModeLabel : ""));
                    if (Directory.Exists(shotDir)) Directory.Delete(shotDir, true);
                    Directory.CreateDirectory(shotDir);
                    // 撮る時刻：指定があればそれを使い、なければ一周の 6 点（合わせて最悪になる時刻も足す）
                    var shotTimes = new List<double>(times ?? Enumerable.Range(0, 6).Select(i => i * (poses.Frames - poses.LeadIn) * (double)poses.Dt / 6));
                    // The worst frame becomes a time as (WorstFrame − LeadIn) × Dt; for example,
                    // frame 130 with LeadIn 10 and Dt 1/60 gives 2.0 s. A worst frame inside the
                    // lead-in gives a negative time.
                    if (result.Skin.WorstFrame >= 0) shotTimes.Add((result.Skin.WorstFrame - poses.LeadIn) * poses.Dt);
                    _running = false;   // 時刻を 1 つずつ送って撮る
                    _cameraFollowsScene = false;
                    foreach (var cut in cuts)
                    foreach (var a in azs)
                    {
                        // Each cut and azimuth pair is applied once, and then every shot time is
                        // stepped through under it.
                        FrameCut(cut, a, elev);
                        await Task.Delay(512);   // 載せ替えが効く時間
                        foreach (var t in shotTimes)
                        {
                            _clock = t;
                            await Task.Delay(120);
                            // Copies only when SaveVisualProof returns 0 and the file exists,
                            // overwriting. For example, t 2.0 at azimuth −50 with no elevation and
                            // full_body gives "t02.00_az-50.png".
                            if (RbfxBridge.SaveVisualProof() == 0 && File.Exists(source))
                                File.Copy(source, Path.Combine(shotDir,
                                    $"t{t.ToString("00.00", inv)}_az{a:0}" + (elev != 0 ? $"_el{elev:0}" : "") + (cut != "full_body" ? "_" + cut : "") + ".png"), true);
                        }
                    }
                    // The count is shot times × azimuths × cuts.
                    Log($"[Batch] {body} × {outfit}: 画面 {shotTimes.Count * azs.Length * cuts.Length} 枚 → {shotDir}（{sw.Elapsed.TotalSeconds:0} 秒）");
                }
            }
        }
        finally
        {
            // There is no catch, so an exception ends the whole batch after these fields are
            // cleared, and the closing log lines are skipped.
            _keepPoses = false;
            _overrideBody = null;            // 検証の設定。後に持ち越さない。
            _overrideGarments = null;
        }
        Log("[Batch] 一覧: " + summary);
        Log("[Batch] ===== 一括の検証 終了 =====");
    }

    /// <summary>置き場にあるファイルの合計（MB）。置き場が無ければ 0。</summary>
    private static double StoreMegabytes(string dir) =>
        dir != null && Directory.Exists(dir)
            ? new DirectoryInfo(dir).EnumerateFiles().Sum(f => f.Length) / 1048576.0
            : 0;

    /// <summary>
    /// Deleting the bake store when ATOI_BAKE_FORCE is exactly "1" means opening the scene cannot
    /// reuse anything stored there. A failed delete is only logged, and the scene is opened anyway.
    /// </summary>
    private async Task BakeCheckAsync()
    {
        Log("[Bake] ===== 焼き 開始 =====");
        if (Environment.GetEnvironmentVariable("ATOI_BAKE_FORCE") == "1" && Directory.Exists(NorroRia.Bake.BakeStore.Root))
        {
            try { Directory.Delete(NorroRia.Bake.BakeStore.Root, true); }
            catch (Exception ex) { Log("[Bake] 置き場を消せない: " + ex.Message); }
        }
        if (!await OpenSceneAsync(null))
            Log("[Bake] 場面を開けなかった: " + StatusLabel.Text);
        Log("[Bake] ===== 焼き 終了 =====");
    }

    /// <summary>
    /// Records the body pose track twice, checks that it starts at identity and that both
    /// recordings match, and writes the first recording to the temp folder.
    /// </summary>
    private async Task PoseTrackAsync()
    {
        Log("[PoseTrack] ===== 姿勢の書き出し 開始 =====");
        if (!await OpenSceneAsync(null)) { Log("[PoseTrack] 場面を開けなかった: " + StatusLabel.Text); return; }
        if (_scene.BodyPose == null || _scene.BodySkin == null)
        {
            Log("[PoseTrack] 体のスキニングが無い");
            return;
        }
        var bodySkin = _scene.BodySkin;
        var leadIn = PoseLeadInFrames;
        // Frames at 60 per second with both ends counted: a 3.0 s scene gives 180 + 1 = 181
        // frames.
        var frames = (int)Math.Round(_player.LengthSeconds / (1.0 / 60)) + 1;
        // 姿勢を一通り書き出したファイルの中身
        byte[] Record() => PoseFileBytes(leadIn, frames, bodySkin);
        // The flag stays set only across the two recordings and is cleared in finally.
        _recordingPoses = true;
        try
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Record is called twice back to back, and t1 times only the first call.
            var first = Record();
            var t1 = sw.ElapsedMilliseconds;
            var second = Record();

            // 内容が単位行列で始まっていること、2回走らせて同じ値になることを実行時に確かめる。
            double worstIdentity = 0;   // ずれの最大
            // The last (leadIn + frames) × bones × 48 bytes hold the frames, 12 four-byte floats
            // per bone, and counting back from the buffer end skips any bytes before them. For
            // frame 0, values 0, 4 and 8 should be 1 and the rest 0. With 50 bones, a lead-in of
            // 30 and 181 frames, the block is 211 × 50 × 48 = 506400 bytes.
            for (int b = 0; b < bodySkin.Bones.Length; b++)
                for (int i = 0; i < 12; i++)
                {
                    var ideal = i % 4 == 0 ? 1f : 0f;   // 単位行列の対角
                    worstIdentity = Math.Max(worstIdentity, Math.Abs(BitConverter.ToSingle(first, first.Length - (leadIn + frames) * bodySkin.Bones.Length * 48 + (b * 12 + i) * 4) - ideal));
                }
            int valuesPerFrame = bodySkin.Bones.Length * 12, diffFrames = 0, firstDiff = -1, lastDiff = -1;
            double worstDiff = 0; int worstFrame = -1, worstValue = -1;
            for (int f = 0; f < leadIn + frames; f++)
            {
                bool anyDiff = false;
                for (int v = 0; v < valuesPerFrame; v++)
                {
                    // The same offset, derived from first.Length, is read from both buffers, so
                    // both are taken to have the same length.
                    var off = first.Length - (leadIn + frames) * bodySkin.Bones.Length * 48 + (f * valuesPerFrame + v) * 4;
                    var d = Math.Abs(BitConverter.ToSingle(first, off) - BitConverter.ToSingle(second, off));
                    if (d > 0) anyDiff = true;
                    // v / 12 is the bone index: value 30 belongs to bone 2.
                    if (d > worstDiff) { worstDiff = d; worstFrame = f; worstValue = v / 12; }
                }
                // Counts frames with any difference and keeps the first and last such frame index.
                if (anyDiff) { diffFrames++; if (firstDiff < 0) firstDiff = f; lastDiff = f; }
            }
            Log($"[PoseTrack] 2回の差：違うフレーム {diffFrames}／{leadIn + frames}（最初 {firstDiff}・最後 {lastDiff}）、成分の差 最大 {worstDiff:0.0000000}"
                + (worstFrame >= 0 ? $"（フレーム {worstFrame}、骨 {bodySkin.Bones[worstValue].Name}）" : ""));

            string dir = Path.Combine(Path.GetTempPath(), "atoi_posetrack");
            Directory.CreateDirectory(dir);
            // Named after the scene id, and overwritten on every run.
            string path = Path.Combine(dir, DefaultSceneId + ".poses.bin");
            await File.WriteAllBytesAsync(path, first);
            // SequenceEqual compares the whole buffers, including any bytes before the frame
            // block, so it can report a difference that the per-frame comparison did not find.
            Log($"[PoseTrack] {path}：助走 {leadIn}＋場面 {frames} フレーム（1/60 秒刻み）× 骨 {bodySkin.Bones.Length} 本、{first.Length} バイト、書き出し {t1}ms"
                + $"／2回の書き出しは{(first.AsSpan().SequenceEqual(second) ? "**同じ**" : "**違う**")}"
                + $"／先頭のフレームの行列と単位行列の差 最大 {worstIdentity:0.000000}（0 なら A姿勢から始まっている）"
                + $"／載せ直し {_animator.Replays} 回");
        }
        finally { _recordingPoses = false; }
        Log("[PoseTrack] ===== 姿勢の書き出し 終了 =====");
    }
}
