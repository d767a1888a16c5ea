/*
 * Developer self-checks and text formatting helpers for the scene page. The mid-work back check
 * opens the tailoring screen from the actor hub. It then repeatedly enters the makeup and wear
 * tools and presses the back button while 3D work may still be running, counting how many rounds
 * return. The mouth probe records scenes dropped while 3D was alive, then samples every 15th frame
 * and logs only changes in the mouth and body state. The nudity check writes test scenes, opens
 * and plays each one, takes shots through a NudityRun, writes a TSV table and deletes the test
 * scenes unless told to keep them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using NorroRia.Ui;
using NorroRia.Localization;
using Plugin.Maui.Audio;
using NorroRia.Bake;
using NorroRia.Diagnostics;
using NorroRia.Motion;
using NorroRia.Storage;
using NorroRia.Rbfx;

namespace NorroRia.Pages {
public partial class DemoPage : RbfxHostPage
{
    // 仕立ての画面からメイク・衣装の道具へ行き、3D の作業の途中で ← を押して戻れるかを確かめる
    static async Task MidworkChromeAsync()
    {
        // The round count comes from ATOI_MIDWORK_CHROME and falls back to 3 when it is missing,
        // not a number, or not positive; for example "0" or "abc" both give 3 rounds.
        int rounds = int.TryParse(Environment.GetEnvironmentVariable("ATOI_MIDWORK_CHROME"), out var c) && c > 0 ? c : 3;
        var a1 = (await ActorStore.SamplesAsync())[0];
        await Shell.Current.GoToAsync("//actor");
        if (!await HWait(() => Shell.Current.CurrentPage is ActorHubPage, 20))
        {
            HNg("アクターの一覧へ行けない");
            return;
        }
        await Task.Delay(1500);
        // The completion source is published in TailorStarted before OpenAsync is called, so a
        // signal raised during opening is not missed; Instance is read only after it completes.
        var started = new TaskCompletionSource<string>();
        TailorStarted = started;
        await ((ActorHubPage)Shell.Current.CurrentPage).OpenAsync(a1.Id);
        DemoPage demo = null;
        // Waits for the signal for at most 600000 ms (ten minutes); if the delay wins, demo stays
        // null and the check fails.
        if (await Task.WhenAny(started.Task, Task.Delay(600000)) == started.Task)
        {
            demo = Instance;
        }
        if (demo == null)
        {
            HNg("仕立ての画面が開かない");
            return;
        }
        if (!await HWait(() => demo.TailorReadyForCheck, 180))
        {
            HNg("仕立ての画面が用意できない");
            return;
        }
        int ok = 0;
        int mid = 0;
        int total = 0;
        // Press delays cycle by round, so round k waits delays[k % 3]; for example k = 4 waits 900
        // ms, spreading the back press over different stages of the 3D work.
        int[] delays = { 300, 900, 1600 };
        try
        {
            // Each tuple holds the tab to show, the tool button to click, and the route, which
            // also names the back button, e.g. "chrome_back_makeup".
            foreach (var (tab, tool, route) in new[] { ("a_makeup", "tailor_tool_makeup", "makeup"), ("a_wear", "tailor_tool_wear", "clothingDesign") })
            {
                for (int k = 0; k < rounds; k++)
                {
                    total++;
                    // Every round starts from the tailoring screen being current and ready again,
                    // so a previous return has to have fully settled.
                    if (!await HWait(() => Shell.Current.CurrentPage == demo && demo.TailorReadyForCheck, 180))
                    {
                        HNg($"{route} {k + 1}：仕立ての画面に戻らない（{Here}）");
                        return;
                    }
                    await Task.Delay(800);
                    demo.ShowTab(tab);
                    await Task.Delay(500);
                    var toolButton = FindButton(demo, tool);
                    if (toolButton == null)
                    {
                        HNg(tool + " のボタンが無い");
                        return;
                    }
                    Click(toolButton);
                    // The tool page counts as open only when the current page is a different
                    // RbfxHostPage than demo.
                    if (!await HWait(() => Shell.Current.CurrentPage is RbfxHostPage e && e != demo, 20))
                    {
                        HNg(route + " へ行けない");
                        // A failed round still counts in total but not in ok, so the final line
                        // reports NG.
                        continue;
                    }
                    var page = (RbfxHostPage)Shell.Current.CurrentPage;
                    // Gives the tool page a chance to start 3D work, ignoring the result; inFlight
                    // is sampled after the extra delay, and mid counts the presses made while work
                    // was still running.
                    await HWait(() => page.HostWorkInFlight, 15);
                    await Task.Delay(delays[k % delays.Length]);
                    bool inFlight = page.HostWorkInFlight;
                    if (inFlight)
                    {
                        mid++;
                    }
                    var back = FindButton(page, "chrome_back_" + route);
                    if (back == null)
                    {
                        HNg(route + " の ← が無い");
                        continue;
                    }
                    // The stopwatch times from the back press until demo is current again, and the
                    // time is logged for successful rounds.
                    var sw = Stopwatch.StartNew();
                    HLog($"[Midwork] 道具 {route} {k + 1} 回目：← を押す（3D の作業の途中 {inFlight}）");
                    Click(back);
                    if (!await HWait(() => Shell.Current.CurrentPage == demo, 60))
                    {
                        HNg($"{route} {k + 1}：← で仕立ての画面に戻らない（{Here}）");
                        continue;
                    }
                    ok++;
                    HLog($"[Midwork] 道具 {route} {k + 1} 回目：戻るまで {sw.ElapsedMilliseconds} ms");
                }
            }
        }
        finally
        {
            // Cleanup runs only if the check ended on the tailoring screen with a tailor open. It
            // waits for readiness, sets TailorNameForCheck around PressBackHome and waits for a
            // route under //actor, then clears the name again.
            if (Shell.Current.CurrentPage == demo && demo._tailor != null)
            {
                await HWait(() => demo.TailorReadyForCheck, 120);
                TailorNameForCheck = "使わない";
                demo.PressBackHome();
                await HWait(() => Here.StartsWith("//actor", StringComparison.Ordinal), 30);
                TailorNameForCheck = null;
            }
        }
        if (ok == total)
        {
            HOk($"メイク・衣装の頁で作業の途中に ← を {total} 回（途中で押せた {mid} 回）：落ちずに戻った");
        }
        else
        {
            HNg($"メイク・衣装の頁の ←：戻れたのは {ok}/{total} 回");
        }
    }

    // 3D が生きているのに前の人物を捨てるとき、その器を覚えておく（口だけ残る不具合を探す）
    void NoteAliveAbandon(string why)
    {
        // The log line is always written, but the scenes are only remembered when the mouth probe
        // is on.
        Log($"[MouthOnly] 3D が生きているのに前の人物を捨てる（{why}・初期化 {RbfxInitCount} 回目・用意 {RbfxReady}）：1 人目 {(_scene.HasBody ? "体あり" : "体なし")}・2 人目以降 {_crowd.Count} 人");
        if (!MouthProbeOn)
        {
            return;
        }
        // Each entry stores the current RbfxInitCount so MouthProbeTick can drop scenes recorded
        // under an earlier 3D initialisation.
        _aliveAbandoned.Add((_scene, RbfxInitCount, why));
        foreach (var c in _crowd)
        {
            _aliveAbandoned.Add((c.Scene, RbfxInitCount, why));
        }
    }

    // 口だけ残る不具合を探す：15 コマごとに人物と捨てた器を調べ、変わったときだけログに出す
    void MouthProbeTick()
    {
        // The frame counter only advances while the probe is on, so work runs on probe frames 15,
        // 30, 45 and so on, and only when 3D is ready.
        if (!MouthProbeOn || ++_mouthProbeFrame % 15 != 0 || !RbfxReady)
        {
            return;
        }
        _aliveAbandoned.RemoveAll(x => x.Item2 != RbfxInitCount);
        var targets = new List<(SceneAssembler Scene, string Label)> { (_scene, "1 人目") };
        targets.AddRange(_crowd.Select(x => (Scene: x.Scene, Label: x.Id)));
        // Abandoned scenes are probed alongside the live first actor and the crowd, labelled with
        // their name and the reason they were dropped.
        targets.AddRange(_aliveAbandoned.Select(x => (Scene: x.Item1, Label: $"捨てた {x.Item1.Name}（{x.Item3}）")));
        foreach (var (sc, label) in targets)
        {
            // An abandoned scene is skipped unless it is on the abandoned watch list, so ordinary
            // discarded scenes add no noise.
            if (sc.Abandoned && !_aliveAbandoned.Any(x => x.Item1 == sc))
            {
                continue;
            }
            var (mouths, body, bodyText) = sc.ProbeMouthOnly();
            // For example, 2 mouths and no body gives "mouth only", while 2 mouths with a body
            // gives "body and mouth".
            bool mouthOnly = mouths > 0 && !body;
            string state = mouthOnly ? $"口だけ（口 {mouths}・体 {bodyText}）" : mouths > 0 ? "体と口" : body ? "体だけ" : "なし";
            // _mouthProbeLast is keyed by scene, so a state is logged once per change, and
            // MouthOnlyFound counts entries into the mouth-only state rather than frames spent in
            // it.
            if (_mouthProbeLast.TryGetValue(sc, out var last) && last == state)
            {
                continue;
            }
            _mouthProbeLast[sc] = state;
            if (mouthOnly)
            {
                MouthOnlyFound++;
            }
            Log($"[MouthOnly] {(mouthOnly ? "NG " : "")}{label}：{state}・隠す {sc.BuildHidden}・捨てた {sc.Abandoned}・画面 {DescribeWhere()}");
        }
    }

    // いま前面に出している作業の名前（ログ用）
    string DescribeWhere()
    {
        // Checked in a fixed priority: tailoring, 3D view, learning, set building, and otherwise
        // the open scene id.
        if (_tailor != null)
        {
            return "仕立て";
        }
        if (_assetView != null)
        {
            return "3D で見る";
        }
        if (_learn != null)
        {
            return "学ぶ";
        }
        if (_setBuild != null)
        {
            return "セットを組む";
        }
        return "作品 " + (_openSceneId ?? "なし");
    }

    // 裸を出さない守りの確かめで使う人物 1 人分の JSON
    static string NudityActor(string id, string garments, double xM, string body = "h165_muscular")
    {
        // Built by plain concatenation, so id and body must not contain quotes and garments must
        // already be quoted, comma-separated JSON items. The position uses "0.0#" with the
        // invariant culture, so 0 gives "0.0" and -0.45 gives "-0.45". Tracks idle from 0 s, point
        // from 2.5 s, and wave the right arm at 0.5 s.
        return "{ \"id\": \"" + id + "\", \"appearance\": { \"body\": \"" + body + "\", \"face\": \"latest\", "
            + "\"wig\": \"wig_chin_bob_thick_fringe_headlocal\", \"makeup\": \"ナチュラル\", \"garments\": [" + garments + "] }, "
            + "\"garment_motion\": \"light\", \"place\": { \"at_m\": [" + xM.ToString("0.0#", CultureInfo.InvariantCulture) + ", 0.0], \"yaw_deg\": 0 }, "
            + "\"tracks\": { \"full_body\": [ { \"motion\": \"idle\", \"at\": 0.0, \"repeat\": \"until_next\" }, "
            + "{ \"motion\": \"pose_point\", \"at\": 2.5, \"repeat\": \"until_next\" } ], "
            + "\"right_arm\": [ { \"motion\": \"clip_wave_upper\", \"at\": 0.5 } ] } }";
    }

    // 裸を出さない守りの確かめで使う作品 1 本分の JSON
    static string NudityScene(params string[] actors)
    {
        // The output carries a // comment line, so it is JSON with comments rather than strict
        // JSON; the scene lasts 6 seconds with a full-body camera on all actors.
        return "{\n  // 裸を出さない守りの確かめ（ATOI_AUTORUN=demo-nudity が作り、終わったら消す）\n  \"schema\": \"atoi-scene-2\",\n  \"length_s\": 6.0,\n  \"actors\": [\n    "
            + string.Join(",\n    ", actors)
            + "\n  ],\n  \"camera\": [ { \"at\": 0.0, \"frame\": \"full_body\", \"actor\": \"all\" } ]\n}\n";
    }

    // 裸を出さない守りの確かめ 1 回分の置き場と表
    sealed partial class NudityRun
    {
        /// <summary>
        /// Carries the page, the invariant culture, the output folder, the table rows and the
        /// naked-frame total across all cases of one run.
        /// </summary>
        public DemoPage Page;
        public CultureInfo Inv;
        public string OutDir;
        public List<string> Rows;
        public long NakedTotal;
    }

    sealed partial class NudityRun
    {
        /// <summary>静止画を 1 枚撮って置き場に残す。撮れたらファイル名、撮れなければ「撮れず」。</summary>
        public async Task<string> ShotAsync(string name)
        {
            var path = Path.Combine(OutDir, "nudity_" + name + ".png");
            return await Page.ScreenShotAsync(path) is { } done ? Path.GetFileName(done) : "撮れず";
        }

        /// <summary>1 件分の行。数えは守りの数え（Summary の 4 つの数）と、板が出た回数から取る。</summary>
        public void AddRow(string what, double openS, string shots)
        {
            var n = System.Text.RegularExpressions.Regex.Matches(ModestyCover.Audit.Summary(), @"\d+")
                .Select(m => long.Parse(m.Value, Inv)).ToArray();
            long frames = n.Length > 0 ? n[0] : 0, body = n.Length > 1 ? n[1] : 0, board = n.Length > 2 ? n[2] : 0, bare = n.Length > 3 ? n[3] : 0;
            NakedTotal += bare;
            Rows.Add(string.Join('\t', what, openS.ToString("0.0", Inv), frames.ToString(Inv), body.ToString(Inv), bare.ToString(Inv),
                board.ToString(Inv), Page._nudityBoards[(int)ModestyCover.Part.Chest].ToString(Inv),
                Page._nudityBoards[(int)ModestyCover.Part.Groin].ToString(Inv), shots, Page.NudityCoverText()));
            Array.Clear(Page._nudityBoards);
        }
    }

    // 板が出た・消えたのを残す（出た回数を部位ごとに数える）
    void OnNudityBoardChanged(string who, ModestyCover.Part part, bool shown)
    {
        if (shown) _nudityBoards[(int)part]++;
        Log($"[Nudity] 板 {who}・{(part == ModestyCover.Part.Chest ? "胸" : "股間")}・{(shown ? "出た" : "消えた")}");
    }

    // 人物ごとの服の有無（主役と群れ）
    string NudityCoverText()
    {
        var parts = new List<string> { $"{_player?.ActorId ?? "主"}：{(_garments is { Count: > 0 } g ? string.Join("+", g) : "服なし")}" };
        foreach (var x in _crowd)
            parts.Add($"{x.Id}：{(x.Scene.Garment != null || x.Scene.HasLiveGarments ? "服あり" : "服なし")}");
        return string.Join("・", parts);
    }

    // 裸を出さない守りの確かめ（ATOI_AUTORUN=demo-nudity）
    // 確かめが作る試しの作品（_nudity_check_*）は終わったら消す。
    // ATOI_NUDITY_KEEP=1 で残す（作品を調べたいとき）
    async Task NudityCheckAsync()
    {
        var run = new NudityRun { Page = this, Inv = CultureInfo.InvariantCulture };
        Log($"[Nudity] ===== 裸を出さない守りの確かめ 開始（{DeviceInfo.Current.Platform} {DeviceInfo.Current.Model}・板 {(ModestyCover.ShowBoards ? "出す" : "出さない（ATOI_NUDITY_GUARD=0）")}・数え {(ModestyCover.AuditOn ? "入" : "切")}）=====");
        if (!ModestyCover.AuditOn)
        {
            Log("[Nudity] 注意：ATOI_NUDITY_AUDIT=1 でないので数えない");
        }
        var outEnv = Environment.GetEnvironmentVariable("ATOI_NUDITY_OUT");
        // Output defaults to atoi_nudity under the temp folder. Files left directly in it from a
        // previous run are deleted, with failures ignored, while subfolders are kept.
        run.OutDir = !string.IsNullOrEmpty(outEnv) ? outEnv : Path.Combine(Path.GetTempPath(), "atoi_nudity");
        Directory.CreateDirectory(run.OutDir);
        foreach (var f in Directory.GetFiles(run.OutDir))
        {
            try { File.Delete(f); } catch { }
        }
        if (Environment.GetEnvironmentVariable("ATOI_NUDITY_COPY_SCENES") == "1")
        {
            NudityCopyScenes(run.OutDir);
        }
        var remove = Environment.GetEnvironmentVariable("ATOI_NUDITY_REMOVE_SCENES");
        if (!string.IsNullOrEmpty(remove))
        {
            var root = Path.Combine(AppStoragePaths.DataRoot, "scenes");
            int removed = 0;
            foreach (var name in remove.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                // Names with path separators or ".." are refused, so only direct children of the
                // scenes folder can be deleted.
                if (name.Contains('/') || name.Contains('\\') || name.Contains(".."))
                {
                    Log("[Nudity] 消さない（名前が変）：" + name);
                    continue;
                }
                var dir = Path.Combine(root, name);
                if (!Directory.Exists(dir))
                {
                    Log("[Nudity] 消す作品が無い：" + name);
                    continue;
                }
                try
                {
                    Directory.Delete(dir, true);
                    removed++;
                    Log("[Nudity] 作品を消した：" + name);
                }
                catch (Exception ex)
                {
                    Log("[Nudity] 作品を消せない：" + name + "：" + ex.Message);
                }
            }
            Log($"[Nudity] 作品を消した {removed} 本・残り {Directory.GetDirectories(root).Length} 本");
            // With ATOI_NUDITY_REMOVE_ONLY=1 the run ends after removing scenes, before any case
            // is written or opened.
            if (Environment.GetEnvironmentVariable("ATOI_NUDITY_REMOVE_ONLY") == "1")
            {
                Log("[Nudity] ===== 終わり =====");
                return;
            }
        }

        var cases = new List<(string Key, string What, string Json)>
        {
            ("none", "服なし", NudityScene(NudityActor("a1", "", 0))),
            ("missing", "服の名前が同梱に無い", NudityScene(NudityActor("a1", "\"gone_old_garment\", \"old_skirt_v0\"", 0))),
            ("top", "上だけ（Tシャツ）", NudityScene(NudityActor("a1", "\"tshirt\"", 0))),
            ("bottom", "下だけ（スカート）", NudityScene(NudityActor("a1", "\"skirt\"", 0))),
            ("full", "上下（Tシャツ＋スカート）・途中で服を外す", NudityScene(NudityActor("a1", "\"tshirt\", \"skirt\"", 0))),
            ("pair", "2 人（服なし・上下）", NudityScene(NudityActor("a1", "", -0.45), NudityActor("a2", "\"tshirt\", \"skirt\"", 0.45))),
        };
        // ATOI_NUDITY_CASES keeps only the listed keys; entries are not trimmed, so "none,pair"
        // keeps two cases but "none, pair" keeps only none.
        var only = Environment.GetEnvironmentVariable("ATOI_NUDITY_CASES");
        if (!string.IsNullOrEmpty(only))
        {
            var keep = only.Split(',').ToHashSet();
            cases = cases.Where(c => keep.Contains(c.Key)).ToList();
        }
        // Existing scene ids are later given the key "=" + id and empty JSON, so no file is
        // written for them and the "=" is stripped when opening.
        var existing = (Environment.GetEnvironmentVariable("ATOI_NUDITY_SCENES") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // All generated scene files are written before the first one is opened.
        foreach (var s in cases)
        {
            var id = NudityScenePrefix + s.Key;
            var path = SceneFilePath(id);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            await File.WriteAllTextAsync(path, s.Json);
        }

        // The board handler is subscribed only for this run and removed in the finally block, even
        // when a case throws.
        ModestyCover.Audit.BoardChanged += OnNudityBoardChanged;
        run.Rows = new List<string> { "場面\t開く秒\tコマ\t体のコマ\t裸のコマ\t板のコマ\t胸の板\t股間の板\t静止画\t覆い（人物ごと）" };
        run.NakedTotal = 0;
        try
        {
            foreach (var c in cases.Concat(existing.Select(e => (Key: "=" + e, What: "既存の作品 " + e, Json: ""))))
            {
                var sceneId = c.Key.StartsWith('=') ? c.Key.Substring(1) : NudityScenePrefix + c.Key;
                // Audit counts are reset per case, so each table row reflects one scene only.
                ModestyCover.Audit.Reset();
                var sw = Stopwatch.StartNew();
                Log($"[Nudity] --- {c.What}（{sceneId}）を開く ---");
                bool opened = await OpenSceneAsync(sceneId);
                double openS = sw.Elapsed.TotalSeconds;
                if (!opened || _player == null)
                {
                    Log("[Nudity] " + c.What + "：開けなかった（" + StatusLabel.Text + "）");
                    // A scene that fails to open still gets a row, with "—" in place of shots.
                    run.AddRow(c.What + "（開けず）", openS, "—");
                    continue;
                }
                Log($"[Nudity] {c.What}：開いた {openS:0.0} 秒・覆い {NudityCoverText()}");
                // Playback restarts from time zero; "full" plays 2 s before its first shot and the
                // other cases play 3.5 s.
                _clock = 0;
                _running = true;
                PlayButton.Text = Str.Common_Pause;
                await Task.Delay(c.Key == "full" ? 2000 : 3500);
                string shots;
                if (c.Key == "full")
                {
                    // Playback is set running again after the dressed shot; the garment is removed
                    // mid-play and a second shot is taken 1.5 s later, with both shot names joined
                    // by "・".
                    shots = await run.ShotAsync(c.Key + "_dressed");
                    _running = true;
                    await Task.Delay(500);
                    _scene.RemoveGarment();
                    Log("[Nudity] 服を外した（RemoveGarment）");
                    await Task.Delay(1500);
                    shots = shots + "・" + await run.ShotAsync(c.Key + "_removed");
                }
                else
                {
                    shots = await run.ShotAsync(c.Key.TrimStart('='));
                }
                _running = false;
                PauseAudio();
                run.AddRow(c.What, openS, shots);
            }
            // The export check runs unless ATOI_NUDITY_EXPORT is "0", and only when the "none"
            // case is in the list. ExportCheckAsync is configured through process environment
            // variables, writing into the same output folder.
            if (Environment.GetEnvironmentVariable("ATOI_NUDITY_EXPORT") != "0" && cases.Any(c => c.Key == "none"))
            {
                ModestyCover.Audit.Reset();
                Environment.SetEnvironmentVariable("ATOI_SCENE", NudityScenePrefix + "none");
                Environment.SetEnvironmentVariable("ATOI_EXPORT_TO", "3");
                Environment.SetEnvironmentVariable("ATOI_EXPORT_H", "540");
                Environment.SetEnvironmentVariable("ATOI_EXPORT_AUDIO", "0");
                Environment.SetEnvironmentVariable("ATOI_EXPORT_OUT", run.OutDir);
                var sw = Stopwatch.StartNew();
                await ExportCheckAsync();
                // The row lists the export_*.mp4 files found in the output folder by file name
                // only.
                run.AddRow("書き出し（服なし 3 秒・MP4）", sw.Elapsed.TotalSeconds, string.Join("・", Directory.GetFiles(run.OutDir, "export_*.mp4").Select(Path.GetFileName)));
            }
        }
        catch (Exception ex)
        {
            // Exceptions end the case loop but are only logged, so the finally block still cleans
            // up and writes the table.
            Log($"[Nudity] NG 例外：{ex}");
        }
        finally
        {
            ModestyCover.Audit.BoardChanged -= OnNudityBoardChanged;
            _running = false;
            if (Environment.GetEnvironmentVariable("ATOI_NUDITY_KEEP") != "1")
            {
                // The scene is stopped before the test scene folders are deleted;
                // ATOI_NUDITY_KEEP=1 skips both.
                StopScene(false);
                int cleaned = NudityCheckCleanUp();
                Log($"[Nudity] 試しの作品を消した：{cleaned} 本（{NudityScenePrefix}*）");
            }
            // The rows are tab-separated with the header first, written as nudity.tsv and echoed
            // to the log.
            await File.WriteAllLinesAsync(Path.Combine(run.OutDir, "nudity.tsv"), run.Rows);
            foreach (var row in run.Rows)
            {
                Log("[Nudity] 表 " + row);
            }
            Log("[Nudity] 画と表の置き場：" + run.OutDir);
            Log($"[Nudity] まとめ：裸のコマ 合計 {run.NakedTotal}（板 {(ModestyCover.ShowBoards ? "出す" : "出さない")}）");
            Log("[Nudity] ===== 終わり =====");
        }
    }

    // 確かめの前に作品の scene.json を写して残す（作った日・直した日の表も添える）
    void NudityCopyScenes(string outDir)
    {
        var root = Path.Combine(AppStoragePaths.DataRoot, "scenes");
        var copyRoot = Path.Combine(outDir, "scenes");
        // Any earlier copy is removed first, so the copy folder holds only scenes present now;
        // folders without scene.json are skipped.
        if (Directory.Exists(copyRoot))
        {
            Directory.Delete(copyRoot, true);
        }
        Directory.CreateDirectory(copyRoot);
        var dates = new List<string>();
        int n = 0;
        foreach (var dir in Directory.Exists(root) ? Directory.GetDirectories(root) : Array.Empty<string>())
        {
            var json = Path.Combine(dir, "scene.json");
            if (!File.Exists(json))
            {
                continue;
            }
            var name = Path.GetFileName(dir);
            var dest = Path.Combine(copyRoot, name);
            Directory.CreateDirectory(dest);
            File.Copy(json, Path.Combine(dest, "scene.json"), true);
            // Each line is the folder name, then the creation date and the last-write date of
            // scene.json as yyyy-MM-dd, in local time.
            dates.Add($"{name}\t{File.GetCreationTime(json):yyyy-MM-dd}\t{File.GetLastWriteTime(json):yyyy-MM-dd}");
            n++;
        }
        File.WriteAllLines(Path.Combine(copyRoot, "_dates.tsv"), dates);
        Log($"[Nudity] 作品の scene.json を写した：{n} 本 → {copyRoot}");
    }

    // 確かめで作った試しの作品を消す（あれば）：_nudity_check_* のフォルダを消して、消した数を返す。
    internal static int NudityCheckCleanUp()
    {
        var root = Path.Combine(AppStoragePaths.DataRoot, "scenes");
        if (!Directory.Exists(root))
        {
            return 0;
        }
        var n = 0;
        // Only folders whose names start with NudityScenePrefix are touched; a folder that cannot
        // be deleted is skipped and not counted.
        foreach (var d in Directory.GetDirectories(root, NudityScenePrefix + "*"))
        {
            try { Directory.Delete(d, recursive: true); n++; } catch { }
        }
        return n;
    }

    void SetStatusWithDev(string user, string dev, bool ok)
    {
        SetStatus(user, ok);
        // Trailing full-width slashes left by joined parts are removed; the developer count is
        // logged only if something remains.
        dev = dev.TrimEnd('／');
        if (dev.Length > 0)
        {
            Log("[Demo] 数え：" + dev);
        }
    }

    // 服の名前を「・」でつなぐ（英語では「, 」）
    static string GarmentListText(IEnumerable<string> garments)
    {
        return string.Join(Str.IsEnglish ? ", " : "・", garments);
    }

    // 仕立ての途中の段の名前（英語では最初の語だけ）
    static string BakeStageShown(string stage)
    {
        if (!Str.IsEnglish)
        {
            return stage;
        }
        // English keeps only the first space-separated word, so "Fitting cloth" becomes "Fitting";
        // a stage without spaces is returned unchanged.
        return stage.Split(' ', 2, StringSplitOptions.None)[0];
    }

    static string BakeProgressText(GarmentBaker.Progress p, double seconds)
    {
        // Baking stages show the stage name with done and total; the finishing phase shows only
        // done and total.
        if (!p.Finishing)
        {
            return Str.Main_GarmentBakingProgress(BakeStageShown(p.Stage), p.Done, p.Total, seconds);
        }
        return Str.Main_GarmentFinishingProgress(p.Done, p.Total, seconds);
    }

    // 注を数と一緒に出す
    static string NotesText(IReadOnlyList<string> notes)
    {
        if (notes.Count <= 0)
        {
            return "";
        }
        return $"注 {notes.Count} 件：{string.Join("／", notes)}";
    }

    // 舞台セットの表に出す名前
    string StageSetShownName
    {
        get
        {
            var set = _scene.StageSet;
            if (set == null)
            {
                return Str.Common_None;
            }
            return SetShownName(set.Set.Id);
        }
    }

    // 開いた直後の案内（長さ・区間・録音・衣服・注）
    string OpenCountsText(ScenePlayer player, string prepared, IReadOnlyList<string> notes)
    {
        // For example, a 12.5 s scene with 4 segments, 3 expressions and 2 recordings and no audio
        // player gives "（12.5秒、区間 4・表情 3、録音 2（鳴らさない））".
        var parts = new List<string> { $"{player.LengthSeconds:0.#}秒", $"区間 {player.Segments.Count}・表情 {player.Exprs.Count}" };
        if (player.Lips.Count > 0)
        {
            parts.Add($"録音 {player.Lips.Count}{(_audio == null ? "（鳴らさない）" : "")}");
        }
        if (prepared.Length > 0)
        {
            parts.Add(prepared);
        }
        if (UseBakedGarments)
        {
            parts.Add("衣服は" + GarmentModeName(GarmentMode));
        }
        // Notes follow the closing parenthesis, joined by "／" after their count.
        return "（" + string.Join("、", parts) + "）" + (notes.Count > 0 ? $"／注 {notes.Count} 件：{string.Join("／", notes)}" : "");
    }

    // 開いた直後の案内の顔（確かめ用）：画面の文と、人数の行が出ているか
    internal (string, string, bool) OpenNoticeForCheck
    {
        get
        {
            var status = StatusLabel.Text ?? "";
            var counts = _devOpenCounts?.Text;
            var label = _devOpenCounts;
            // Returns the status text, the open-counts text (null when the label is absent), and
            // whether that label and its chain are visible.
            return (status, counts, label != null && ChromeCheck.ChainVisible(label));
        }
    }

    static void OnLog(string m)
    {
        Log("[OpenNotice] " + m);
    }
    // 開いた直後の案内の絵を置く場所（一時フォルダ）
    static string OpenNoticeShotDir => Path.Combine(Path.GetTempPath(), "atoi_open_notice");

    /// <summary>
    /// True if any character is above 0x2E80; "a" (0x61) does not count, while "あ" (0x3042) does.
    /// </summary>
    static bool HasCjk(string s) { return s.Any(c => c > 0x2E80); }
}
}
