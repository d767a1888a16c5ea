/*
 * Runs built-in checks that move through the app while scene assembly, 3D setup or garment baking
 * is still underway, and logs each outcome through HOk and HNg. RunMidworkCheckAsync is the entry
 * point. It reads ATOI_MIDWORK, runs the leave, overlap, chrome and bake checks, then writes a
 * summary and a done marker under the Monkey output root. The checks share the static counters
 * behind HOk/HNg and the static Instance, which is the DemoPage currently shown. They poll page
 * and work state with HWait rather than awaiting the work itself. LoadFramesEnd and
 * OpenLikeButtonAsync are per-page helpers for frame-load capture and for opening a scene the way
 * its button does.
 */
using System.Diagnostics;
using Microsoft.Maui.Graphics;
using NorroRia.Audio;
using NorroRia.Bake;
using NorroRia.Studio;
using NorroRia.Rbfx;
using NorroRia.Storage;
using NorroRia.Ui;

namespace NorroRia.Pages;

public partial class DemoPage
{
    // 描いたフレームの表（load_frames.tsv）を書き出し、裸で描いたフレームをまとめて残す
    private void LoadFramesEnd()
    {
        // Both flags are cleared before anything is written, so a second call returns at once and
        // the frame probe stops collecting.
        if (!_loadFramesOn || LoadFramesDir is null) return;
        _loadFramesOn = false;
        SceneAssembler.DrawProbeOn = false;
        LoadFramesFinishRows(false);

        var tsv = Path.Combine(LoadFramesDir, "load_frames.tsv");
        File.WriteAllLines(tsv, _loadFrameRows);

        // Skips the header row and keeps rows whose last column is "1". Those rows are grouped by
        // the pair (column 3, column 2). Each group reports its count and the column-1 values of
        // its first and last rows. For example, three rows sharing both columns with column 1 at
        // 40, 80 and 120 become "… 3 フレーム（40〜120ms）". The range follows file order, not the
        // smallest and largest values.
        var data = _loadFrameRows.Skip(1).Select(r => r.Split('\t')).Where(r => r[^1] == "1").ToList();
        var groups = data.GroupBy(r => (r[3], r[2]))
                         .Select(g => $"{g.Key.Item1}・{g.Key.Item2} {g.Count()} フレーム" +
                                      $"（{g.First()[1]}〜{g.Last()[1]}ms）");
        // The bare-frame count is the number of distinct column-0 values, so several flagged rows
        // for one frame count once.
        Log($"[LoadFrames] {_loadFramesScene}：描いたフレーム {_loadFrameN}・画 {_loadFramesImages} 枚・" +
            $"裸のフレーム {data.Select(r => r[0]).Distinct().Count()}" +
            (data.Count > 0 ? "：" + string.Join("／", groups) : "") + " → " + tsv);
    }

    /// <summary>描いたフレームの表の置き場（ATOI_LOAD_FRAMES）。無いか空なら表を作らない</summary>
    private static string? LoadFramesDir => Env("ATOI_LOAD_FRAMES", "") is { Length: > 0 } d ? d : null;

    /// <summary>
    /// 今のフレームの行を表へ移す。drawn はそのフレームが描き終わったか。描き終わらなかったフレームの行は
    /// 数えずに捨てる
    /// </summary>
    private void LoadFramesFinishRows(bool drawn)
    {
        if (drawn && _loadFramePending.Count > 0)
        {
            _loadFrameRows.AddRange(_loadFramePending);
            _loadFrameN++;
        }
        _loadFramePending.Clear();
    }

    /// <summary>開き直しの途中の別の作品に、前の作品（座る作品）の字が残っているか</summary>
    private static bool Stale(string status) => status.Contains("midwork_bake_sit", StringComparison.Ordinal);

    // 作品のボタンと同じ道で場面を開き、開き終わるのを待って状態を残す
    private async Task OpenLikeButtonAsync()
    {
        Log("[OpenUi] ===== ボタンと同じ道で開く 開始：" + _uiSceneId + " =====");
        // The 100 ms pause after the click gives OnOpenSceneClicked time to set _uiTask. If it is
        // still null, the method only waits and logs. The final 5 s lets the status label settle
        // before it is recorded.
        await Task.Delay(3000);
        OnOpenSceneClicked(null, EventArgs.Empty);
        await Task.Delay(100);
        var ui = _uiTask;
        if (ui is not null) await ui;
        await Task.Delay(5000);
        Log("[OpenUi] ===== ボタンと同じ道で開く 終了：" + StatusLabel.Text + " =====");
    }

    /// <summary>
    /// Keeps the length and replaces each character that is not a letter or digit with '_', so "a
    /// b/c" becomes "a_b_c".
    /// </summary>
    private static string SafeName(string s) => new string(s.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());

    /// <summary>
    /// Falls back to an empty string when there is no shell or location, so the StartsWith checks
    /// below simply fail instead of throwing.
    /// </summary>
    private static string Here => Shell.Current?.CurrentState?.Location?.OriginalString ?? "";

    /// <summary>作る途中を崩す検査を ATOI_MIDWORK に並べた順に走らせ、OK と NG の数をまとめて書き出す。
    /// 走らせた機の名を先頭に置く。</summary>
    internal static async Task RunMidworkCheckAsync()
    {
        // Entries are trimmed and empty ones dropped, so "leave, bake," yields leave and bake. The
        // order of the calls below is fixed whatever order the list uses, and unknown names are
        // ignored.
        var parts = (Environment.GetEnvironmentVariable("ATOI_MIDWORK") ?? "leave,overlap,chrome,bake")
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        HLog($"[Midwork] ===== 開始：{DeviceInfo.Current.Platform} {DeviceInfo.Current.Model} " +
             $"{DeviceInfo.Current.VersionString}・{string.Join(",", parts)}・" +
             $"門 ①{(LeaveGateOn ? "あり" : "なし")} " +
             $"②{(SceneAssembler.WorkDirGate.On ? "あり" : "なし")}" +
             $" 作り直し{(ReinitGateOn ? "あり" : "なし")}" +
             " =====");
        // An exception in one check counts as a single NG and skips the checks after it. The
        // finally block still writes the summary and leaves the workspace.
        try
        {
            await Task.Delay(1500);
            if (parts.Contains("leave")) await MidworkLeaveAsync();
            if (parts.Contains("overlap")) await MidworkOverlapAsync();
            if (parts.Contains("chrome")) await MidworkChromeAsync();
            if (parts.Contains("bake")) await MidworkBakeAsync();
        }
        catch (Exception e) { HNg($"例外：{e}"); }
        finally
        {
            HLog($"[Midwork] まとめ：OK {_hok}・NG {_hng}・" +
                 $"同じ名前の組み立ての重なり {SceneAssembler.WorkDirGate.OverlapCount}・" +
                 $"待った {SceneAssembler.WorkDirGate.WaitedCount}・" +
                 $"口の中の顔メッシュの読み失い {SceneAssembler.MouthLoadFailures}");
            HLog("[Midwork] ===== 終わり =====");
            try
            {
                // The marker folder is named by ATOI_MONKEY_TAG, or "midwork" when that is unset.
                // done.txt is written after summary.txt, so its presence implies the summary
                // exists.
                var tag = Environment.GetEnvironmentVariable("ATOI_MONKEY_TAG") ?? "midwork";
                var dir = Path.Combine(NorroRia.Diagnostics.Monkey.OutRoot(), tag);
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "summary.txt"),
                    $"OK {_hok}・NG {_hng}・重なり {SceneAssembler.WorkDirGate.OverlapCount}・" +
                    $"待った {SceneAssembler.WorkDirGate.WaitedCount}・" +
                    $"口の読み失い {SceneAssembler.MouthLoadFailures}\n");
                File.WriteAllText(Path.Combine(dir, "done.txt"), DateTime.Now.ToString("o"));
            }
            catch (Exception e) { HLog("[Midwork] 終わりの印を書けない：" + e.Message); }
            NorroRia.Diagnostics.MonkeyWorkspace.Leave();
        }
    }

    /// <summary>作る途中でアセットのプレビューを開いては ← で戻る。
    /// 戻る時刻を 0〜3200 ms で振る：組み立ても 3D の初期化も終わる前に戻る時があるように。</summary>
    private static async Task MidworkLeaveAsync()
    {
        // Only a positive integer overrides the default of 12 rounds.
        int rounds = int.TryParse(Environment.GetEnvironmentVariable("ATOI_MIDWORK_ROUNDS"), out var n) && n > 0
            ? n : 12;
        // Round k uses delays[k % 12], so twelve rounds try each delay once. A thirteenth round
        // reuses 0 ms.
        var delays = new[] { 0, 70, 200, 400, 700, 1000, 1400, 1900, 2500, 3200, 120, 900 };
        await Shell.Current.GoToAsync("//assets");
        if (!await HWait(() => Shell.Current.CurrentPage is AssetHubPage, 20))
        { HNg("アセットの頁へ行けない"); return; }
        await Task.Delay(1500);

        // 小物と照明、ポーズの動きを混ぜてプレビューの種にする
        var items = await AssetCatalog.LoadAsync();
        // Takes up to 8 props or lights plus up to 4 pose motions. With an empty pool, k %
        // pool.Count throws, and the caller records that as NG.
        var pool = items.Where(a => a.Kind is "prop" or "light").Take(8)
            .Concat(items.Where(a => a.Kind == "motion" && a.Flag("pose")).Take(4)).ToList();

        int midPress = 0, leftOk = 0, wrongHome = 0;
        for (var k = 0; k < rounds; k++)
        {
            var pick = pool[k % pool.Count];
            var delay = delays[k % delays.Length];
            if (Shell.Current.CurrentPage is not AssetHubPage hub)
            { HNg($"回 {k + 1}：アセットの頁にいない（{Here}）"); return; }
            var sw = Stopwatch.StartNew();

            // ① プレビューを開く ② 作り始めが動くのを待つ ③ 少しずらして ← を押す
            // ④ 戻った直後とそのあとで種類の欄を入れ換える
            await hub.OpenPreviewAsync(pick);
            // If in-flight work is never seen, this is only logged and the round still presses
            // back.
            if (!await HWait(() => Instance is { } m && ReferenceEquals(Shell.Current.CurrentPage, m)
                               && m.WorkInFlightForCheck, 30))
                HLog($"[Midwork] 回 {k + 1} {pick.Key}：作業の途中を捕まえられない（{Here}）");
            var demo = Instance!;
            await Task.Delay(delay);
            // Sampled after the delay, so midPress counts only rounds where the press really
            // landed during work.
            var inFlight = demo.WorkInFlightForCheck;
            if (inFlight) midPress++;
            var pressAt = sw.ElapsedMilliseconds;
            HLog($"[Midwork] 回 {k + 1} {pick.Key}：開いてから {pressAt} ms で ←（作業の途中 {inFlight}・" +
                 $"3D の初期化 {demo.RbfxInitCountForCheck} 回）");
            demo.PressBackHome();
            // Because && binds tighter than ||, this accepts either the asset page or any home
            // location. Landing on home is counted and then recovered from below.
            if (!await HWait(() => Here.StartsWith("//assets") && Shell.Current.CurrentPage is AssetHubPage
                               || Here.StartsWith("//home"), 60))
            { HNg($"回 {k + 1} {pick.Key}：← でアセットの頁に戻らない（{Here}・移る途中 {demo.LeavingForCheck}）"); continue; }
            if (Here.StartsWith("//home"))
            {
                wrongHome++;
                HLog($"[Midwork] 回 {k + 1}：← でホームへ行った（アセットの頁のはず）→ アセットの頁へ移って続ける");
                await Task.Delay(1500);
                await Shell.Current.GoToAsync("//assets");
                if (!await HWait(() => Shell.Current.CurrentPage is AssetHubPage, 20))
                { HNg("アセットの頁へ行けない"); return; }
            }
            // Taken after any detour through home, so the logged return time includes that detour.
            var backAt = sw.ElapsedMilliseconds;
            var back = (AssetHubPage)Shell.Current.CurrentPage;
            await Task.Delay(300);
            // Switches the kind list twice, 60 ms apart, right after returning, then allows 2.5 s
            // to settle before the next round.
            back.ShowKindForCheck("item");
            await Task.Delay(60);
            back.ShowKindForCheck("light");
            await Task.Delay(2500);
            leftOk++;
            HLog($"[Midwork] 回 {k + 1}：戻るまで {backAt - pressAt} ms・" +
                 $"作業を捨てた {demo.LeaveAbandonCountForCheck} 回目まで・待った最大 {demo.LeaveWaitMaxMsForCheck} ms・" +
                 $"{NorroRia.Utilities.ProcessMemory.Describe()}");
        }
        if (wrongHome > 0) HNg($"← でホームへ行った（アセットの頁のはず）{wrongHome} 回");
        // Passes only if every round reached its end. The `continue` on a failed return skips
        // leftOk, and early returns skip this summary entirely.
        if (leftOk == rounds)
            HOk($"組み立ての途中に ← を {rounds} 回（作業の途中で押せた {midPress} 回）：落ちずに戻った");
        else HNg($"← で戻れたのは {leftOk}/{rounds} 回");
    }

    /// <summary>布を作る途中（布を解く途中と仕上げの途中）に ← を押し、すぐホームへ移ること、
    /// 離れた後に布の計算が残らないこと、次に開いた別の作品に前の作品の字が出ないことを見る。
    /// 最後にやめた作品を開き直し、布が最後までできるかを見る。</summary>
    private static async Task MidworkBakeAsync()
    {
        // Rewrites both test scenes on every run: a seated one and a standing one with light
        // garment motion.
        foreach (var (name, sit) in new[] { ("midwork_bake_sit", true), ("midwork_bake_look", false) })
        {
            var dir = Path.Combine(SceneArchive.ScenesDir, name);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "scene.json"), MidworkScene(sit));
        }
        await Shell.Current.GoToAsync("//home");
        await Task.Delay(1500);

        // Points the bake store at an empty cache folder so every bake starts from nothing. The
        // finally block restores the old root even on an early return.
        var keepRoot = BakeStore.RootOverride;
        BakeStore.RootOverride = Path.Combine(FileSystem.CacheDirectory, "midwork_bake");
        try
        {
            if (Directory.Exists(BakeStore.Root)) Directory.Delete(BakeStore.Root, true);
            // 布を解く途中と仕上げの途中の両方
            foreach (var finishing in new[] { false, true })
            {
                var want = finishing ? "仕上げの途中" : "布を解く途中";
                // Clears progress left on the previous page, so a finished value from the last
                // pass cannot be caught again.
                if (Instance is { } previous) previous.BakeProgressForCheck = null;
                if (!await OpenSceneForCheckAsync("midwork_bake_sit")) { HNg(want + "：座る作品を開けない（" + Here + "）"); return; }
                var demo = Instance!;
                var sw0 = Stopwatch.StartNew();
                var caught = false;
                // Polls every 15 ms for up to 900 s. A catch needs a running baker plus the wanted
                // phase: Finishing for the finishing pass, or not finishing with Done above 20 and
                // no "収束" in the stage for the unwinding pass. The loop also ends if the scene
                // becomes ready, which leaves caught false.
                while (sw0.Elapsed.TotalSeconds < 900)
                {
                    var p = demo.BakeProgressForCheck;
                    if ((caught = p is not null && GarmentBaker.RunningForCheck > 0 &&
                        (finishing ? p.Finishing : !p.Finishing && p.Done > 20 && !p.Stage.Contains("収束")))
                        || demo.SceneReadyForCheck("midwork_bake_sit")) break;
                    await Task.Delay(15);
                }
                if (!caught) { HNg($"{want}を捕まえられない（{demo.StatusLabel.Text}・布の計算 {GarmentBaker.RunningForCheck}）"); return; }

                HLog("[Midwork] " + want + "に ←：" + demo.StatusLabel.Text);
                var sw = Stopwatch.StartNew();
                demo.PressBackHome();
                string statusSeen = "";
                // Keeps the last status text seen while the page reports it is leaving, to show
                // what the user saw during the wait.
                while (sw.Elapsed.TotalSeconds < 60 && !Here.StartsWith("//home"))
                {
                    if (demo.LeavingForCheck) statusSeen = demo.StatusLabel.Text ?? "";
                    await Task.Delay(15);
                }
                var sec = sw.Elapsed.TotalSeconds;
                var left = GarmentBaker.RunningForCheck;
                if (!Here.StartsWith("//home")) { HNg(want + $"：← でホームへ移らない（" + Here + "）"); return; }
                // Arrival home must take at most 8 s. The running-baker count was sampled at the
                // moment of arrival.
                if (sec > 8) HNg($"{want}の ←：ホームへ移るまで {sec:0.0} 秒（上限 8 秒）（待つ間の字「{statusSeen}」）");
                else HOk($"{want}の ←：{sec:0.0} 秒でホームへ（待つ間の字「{statusSeen}」）");
                if (left != 0) HNg($"{want}の ←：離れた後も布の計算が {left} 個残っている");
                else HOk(want + "の ←：離れた後の布の計算 0");

                await Task.Delay(700);
                sw.Restart();
                if (!await OpenSceneForCheckAsync("midwork_bake_look")) { HNg(want + "：別の作品を開けない（" + Here + "）"); return; }
                demo = Instance!;
                var stale = "";
                double ready = -1;
                // Runs until 120 s, or 6 s after the scene became ready, whichever comes first.
                // For example, ready at 10.0 s ends the loop at 16.0 s, so late stale text is
                // still caught. Only the first stale status is kept.
                while (sw.Elapsed.TotalSeconds < 120 && (ready < 0 || sw.Elapsed.TotalSeconds < ready + 6))
                {
                    if (stale.Length == 0)
                    {
                        var t = demo.StatusLabel.Text;
                        if (t is not null && Stale(t)) stale = $"{sw.Elapsed.TotalSeconds:0.0} 秒「{t}」";
                    }
                    if (ready < 0 && demo.SceneReadyForCheck("midwork_bake_look")) ready = sw.Elapsed.TotalSeconds;
                    await Task.Delay(50);
                }
                if (ready < 0) { HNg(want + "の後の別の作品が開かない（" + demo.StatusLabel.Text + "）"); return; }
                if (stale.Length == 0) HOk($"{want}の後の別の作品：{ready:0.0} 秒で開き、前の作品の字は出ない");
                else HNg($"{want}の後の別の作品（{ready:0.0} 秒で開いた）に前の作品の字：{stale}");
                demo.PressBackHome();
                if (!await HWait(() => Here.StartsWith("//home"), 40))
                { HNg("別の作品からホームへ戻らない"); return; }
                await Task.Delay(700);
                // 次の捕まえの前に前の布の計算が終わるのを待つ
                if (!await HWait(() => GarmentBaker.RunningForCheck == 0, 900))
                { HNg("前の布の計算が終わらない"); return; }
            }
            // やめた作品を開き直し、布が最後までできるかを見る
            var full = Stopwatch.StartNew();
            if (!await OpenSceneForCheckAsync("midwork_bake_sit")) { HNg("やめた作品を開き直せない"); return; }
            // The seated scene wears two garments, tshirt and skirt, so a complete re-bake is
            // expected to leave exactly two results in _lastBakes.
            if (await HWait(() => Instance!.SceneReadyForCheck("midwork_bake_sit"), 900)
                && Instance!._lastBakes is { Count: 2 })
                HOk($"やめた作品を開き直すと布が最後までできた（{full.Elapsed.TotalSeconds:0} 秒）");
            else HNg("やめた作品を開き直しても布ができない（" + Instance!.StatusLabel.Text + "）");
            Instance!.PressBackHome();
            await HWait(() => Here.StartsWith("//home"), 40);
        }
        finally { BakeStore.RootOverride = keepRoot; }

        // 作品 id を作品の頁で開き始める（頼み「scene:」を持って頁へ行く）。頁が出たら true。
        // 開き終わるのは待たない：布を作る途中を捕まえるため。
        static async Task<bool> OpenSceneForCheckAsync(string id)
        {
            PendingStartTick = Stopwatch.GetTimestamp();
            PendingStart = "scene:" + id;
            return await GoWithPendingAsync("中断の確かめ " + id)
                && await HWait(() => Instance is { } m && ReferenceEquals(Shell.Current.CurrentPage, m), 30);
        }
    }

    /// <summary>
    /// Built by string concatenation. sit=true adds a chair placement and the pose_sit motion, and
    /// false adds light garment motion and idle. Both use the same body and a knee-length skirt.
    /// </summary>
    private static string MidworkScene(bool sit)
        => "{ \"schema\": \"atoi-scene-2\", \"length_s\": 4.0, \"set\": { \"id\": \"room_plain\" }," + "\n" +
           "  \"actors\": [ { \"id\": \"a1\"," + "\n" +
           "    \"appearance\": { \"body\": \"h165_slender\", \"garments\": [\"tshirt\", \"skirt\"], " +
           "\"garment_steps\": { \"skirt\": { \"length\": \"knee\" } } }," + "\n" +
           (sit ? "    \"place\": { \"sit\": \"chair/seat\" }," : "    \"garment_motion\": \"light\",") + "\n" +
           "    \"tracks\": { \"full_body\": [ { \"motion\": \"" + (sit ? "pose_sit" : "idle") + "\", \"at\": 0.0, \"repeat\": \"until_next\" } ] } } ]," + "\n" +
           "  \"camera\": [ { \"at\": 0.0, \"frame\": \"full_body\", \"actor\": \"a1\" } ] }";

    /// <summary>仕立ての画面からメイクの頁へ行き、← で戻って 3D を作り直す途中にメイクを押す。
    /// 同じ名前の組み立ての重なりと口の中の顔メッシュの読み失いが増えないことを見る。</summary>
    private static async Task MidworkOverlapAsync()
    {
        // Only a positive integer overrides the default of 3 rounds.
        var rounds = int.TryParse(Environment.GetEnvironmentVariable("ATOI_MIDWORK_OVERLAP"), out var n) && n > 0
            ? n : 3;
        // Always uses the first sample actor, and an empty sample list throws.
        var sample = (await ActorStore.SamplesAsync())[0];
        await Shell.Current.GoToAsync("//actor");
        if (!await HWait(() => Shell.Current.CurrentPage is ActorHubPage, 20))
        { HNg("アクターの一覧へ行けない"); return; }
        await Task.Delay(1500);
        // The completion source is installed before opening, so the tailor page can complete it.
        // The wait is capped at 600000 ms, and the completed string is logged below.
        var started = new TaskCompletionSource<string>();
        TailorStarted = started;
        await ((ActorHubPage)Shell.Current.CurrentPage).OpenAsync(sample.Id);
        if (await Task.WhenAny(started.Task, Task.Delay(600000)) != started.Task
            || Instance is not { } demo)
        { HNg("仕立ての画面が開かない"); return; }
        if (!await HWait(() => demo.TailorReadyForCheck, 180)) { HNg("仕立ての画面が用意できない"); return; }
        HLog($"[Midwork] 仕立ての画面（{sample.Id}）：" + started.Task.Result);

        // Baselines taken here mean that only increases during these rounds count against the
        // check.
        var over0 = SceneAssembler.WorkDirGate.OverlapCount;
        var mouth0 = SceneAssembler.MouthLoadFailures;
        try
        {
            for (var r = 0; r < rounds; r++) await demo.MidworkOverlapRoundAsync(r + 1);
        }
        finally
        {
            // Leaves the tailor screen only if it is still open. TailorNameForCheck is set for the
            // exit and cleared afterwards.
            if (demo._tailor is not null)
            {
                TailorNameForCheck = "使わない";
                demo.PressBackHome();
                await HWait(() => Here.StartsWith("//actor"), 30);
                TailorNameForCheck = null;
            }
        }
        var moved = SceneAssembler.WorkDirGate.OverlapCount - over0;
        var holes = SceneAssembler.MouthLoadFailures - mouth0;
        if (moved == 0 && holes == 0)
            HOk($"作り直しの途中のメイク無し {rounds} 回：同じ名前の組み立ての重なり 0・口の中の読み失い 0");
        else HNg($"作り直しの途中のメイク無し {rounds} 回：同じ名前の組み立ての重なり {moved}・口の中の読み失い {holes}");
    }

    private async Task MidworkOverlapRoundAsync(int round)
    {
        // A rise above this count later shows that the 3D view was rebuilt after returning from
        // the makeup page.
        var init0 = RbfxInitCount;
        ShowTab("a_makeup");
        await Task.Delay(600);
        var btn = FindButton(this, "tailor_tool_makeup");
        if (btn is null) { HNg("「メイクの頁」のボタンが無い"); return; }
        Click(btn);
        if (!await HWait(() => Shell.Current.CurrentPage is MakeupPage, 20))
        { HNg("メイクの頁へ行けない"); return; }
        await Task.Delay(2500);
        // Chooses the first makeup's setting when the first one is selected and the list is
        // non-empty, and PickNone otherwise.
        var target = _makeupIndex == 0 && _makeups.Count > 0 ? _makeups[0].SettingId : PickNone;
        HLog($"[Midwork] 重なり {round} 回目：メイクの頁 → ← で戻る途中にメイク「{target}」を押す（3D の初期化 {init0} 回）");

        await AppChrome.GoAsync(AppChrome.ActorChildReturn ?? "actor");
        var sw = Stopwatch.StartNew();
        var pressed = 0;
        var accepted = 0;
        // Polls every 25 ms for up to 20 s. It presses only after a new 3D init has happened,
        // while this page is current and the makeup button exists. A press counts as accepted if
        // _pickBusy is set 1 ms later. Without acceptance it keeps pressing only while a restore
        // or rebuild is still pending, since a later press would no longer fall mid-rebuild.
        while (sw.Elapsed.TotalSeconds < 20)
        {
            if (RbfxInitCount > init0 && ReferenceEquals(Shell.Current.CurrentPage, this)
                && RowForCheck("makeup") is { } row && row.ButtonOf(target) is { } b)
            {
                pressed++;
                ((IButtonController)b).SendClicked();
                await Task.Delay(1);
                if (_pickBusy) { accepted++; HLog($"[Midwork] 戻る途中の押しを受け付けた {sw.ElapsedMilliseconds} ms・" +
                    $"開き直し {_restoring}・作り直しの道 {_reinitPending}・用意 {RbfxReady}"); break; }
                if (!_reinitPending && !_restoring) break;
            }
            await Task.Delay(25);
        }
        // Waits for the tailor view to be ready after the new init, then 3 s more before logging
        // the cumulative counters.
        await HWait(() => TailorReadyForCheck && RbfxInitCount > init0, 180);
        await Task.Delay(3000);
        HLog($"[Midwork] 重なり {round} 回目：押した {pressed} 回・受け付けた {accepted} 回・" +
             $"初期化 {init0}→{RbfxInitCount} 回・重なり累計 {SceneAssembler.WorkDirGate.OverlapCount}・" +
             $"待った累計 {SceneAssembler.WorkDirGate.WaitedCount}・口の読み失い累計 {SceneAssembler.MouthLoadFailures}・" +
             $"状態「{StatusForCheck}」");
    }
}
