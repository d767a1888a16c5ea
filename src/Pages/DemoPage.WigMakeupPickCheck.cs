/*
 * Exercises a look change on the second performer in the "idol_chorus" scene and checks that
 * nothing else shifts. It first takes two shots with no change between them, so each actor gets a
 * baseline of render noise. It then changes the wig and the makeup, saves, reopens and compares
 * the shots against that baseline. The scene file's earlier bytes are held from the start and
 * written back in the finally block, even after an early return.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.Maui.Controls;
using NorroRia.Rbfx;
using NorroRia.Ui;

namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
    async Task PickWigMakeupAsync(string? dir)
    {
        var path = SceneFilePath("idol_chorus");
        // Null means no scene file existed, so the finally block deletes the file instead of
        // rewriting it.
        byte[]? original = File.Exists(path) ? await File.ReadAllBytesAsync(path) : null;
        try
        {
            if (!await OpenSceneAsync("idol_chorus")) { Log("[Pick] NG 開けない：" + StatusLabel.Text); return; }
            // Stopping playback and pinning the clock at 2 with no last cut means every shot shows
            // the same frame. The same reset is repeated after reopening, so those shots stay
            // comparable.
            _running = false;
            PauseAudio();
            _clock = 2;
            _lastCut = null;
            await Task.Delay(600);
            foreach (var r in LookRows) r.Activate();
            ShowTab("look");
            await Task.Delay(300);
            Log($"[Pick] 人物のチップ：{ActorChips.Items.Count} 個・見える {ChainVisible(ActorChips)}");
            var ids = new List<string> { "a1" };
            ids.AddRange(_crowd.Select(c => c.Id));
            await ShootAsync(dir, "a", 512, "portrait"); await ShootAsync(dir, "b", 512, "portrait");
            // The a and b shots come from an unchanged scene, so each actor's diff here is its
            // noise floor for the later checks.
            var noise = ids.ToDictionary(a => a, a => StillDiff(Path.Combine(dir, "a_" + a + ".png"), Path.Combine(dir, "b_" + a + ".png"), false));
            foreach (var a in ids) Log($"[Pick] 物差し {a}：{DiffText(noise[a])}");

            // 前の画と今の画を人ごとに比べる：替えた人は物差しを越えて変わり、ほかの人は物差しの内に残る
            void CheckKeeps(string prev, string now, string what, string changed)
            {
                foreach (var a in ids)
                {
                    var d = StillDiff(Path.Combine(dir, prev + "_" + a + ".png"), Path.Combine(dir, now + "_" + a + ".png"), false);
                    bool moved = d.Over2 > Math.Max(400, noise[a].Over2 * 4);
                    bool ok = a == changed ? moved : !moved;
                    Log($"[Pick] {(ok ? "OK" : "NG")} {what}を替えた後の {a}（{(a == changed ? "変わるはず" : "残るはず")}）：{DiffText(d)}");
                }
            }

            await PressAsync(ActorChips.ButtonOf("1"), "2 人目");
            Log($"[Pick] 2 人目を選んだ：カツラ {WigCards.Selected}・メイク {MakeupCards.Selected}");
            var before = WigCards.Selected;
            var wg = Environment.GetEnvironmentVariable("ATOI_PICK_WIG");
            // A non-empty ATOI_PICK_WIG picks that wig card by key. Otherwise FirstOther picks a
            // card other than the current one, so the press always changes something.
            var wig = wg != null && wg.Length > 0 ? WigCards.ButtonOf(wg) : FirstOther(WigCards, before, PickNone);
            var sw = Stopwatch.StartNew();
            await PressAsync(wig, "2 人目のカツラ");
            Log($"[Pick] 2 人目のカツラ：{before} → {WigCards.Selected}・{sw.ElapsedMilliseconds}ms・{StatusLabel.Text}");
            await ShootAsync(dir, "wig", 512, "portrait");
            CheckKeeps("a", "wig", "カツラ", "a2");
            var beforeMakeup = MakeupCards.Selected;
            var makeup = FirstOther(MakeupCards, beforeMakeup, PickNone);
            sw.Restart();
            await PressAsync(makeup, "2 人目のメイク");
            Log($"[Pick] 2 人目のメイク：{beforeMakeup} → {MakeupCards.Selected}・{sw.ElapsedMilliseconds}ms・{StatusLabel.Text}");
            await ShootAsync(dir, "makeup", 512, "portrait");
            CheckKeeps("wig", "makeup", "メイク", "a2");
            // These card values are the reference for both the saved JSON and the cards shown
            // after reopening.
            var keptWig = WigCards.Selected;
            var keptMakeup = MakeupCards.Selected;

            // 場面を置いたままで、端末に保存してある場面を読み直して確かめる。
            await PressAsync(SaveSceneButton, "場面を保存");
            // The saved file is found through _openSceneId, the scene that is open now.
            var json = JsonNode.Parse(await File.ReadAllTextAsync(SceneFilePath(_openSceneId)));
            // First throws if no actor has the id a2, and the exception still passes through the
            // finally block.
            var a2 = json!["actors"]!.AsArray().First(x => x!["id"]!.GetValue<string>() == "a2");
            var savedWig = a2!["appearance"]!["wig"]?.GetValue<string>();
            var savedMakeup = a2["appearance"]!["makeup"]?.GetValue<string>();
            Log($"[Pick] {(savedWig == keptWig && savedMakeup == keptMakeup ? "OK" : "NG")} 保存した actors[1]：wig {savedWig}・makeup {savedMakeup}（場面 {_openSceneId}）");
            var savedA1 = json["actors"]!.AsArray().First(x => x!["id"]!.GetValue<string>() == "a1")!["appearance"]!["wig"]?.GetValue<string>();
            Log("[Pick] 保存した actors[0] の wig：" + savedA1);
            var openId = _openSceneId;
            if (!await OpenSceneAsync(openId))
            {
                Log("[Pick] NG 開き直せない：" + StatusLabel.Text);
                return;
            }
            _running = false;
            PauseAudio();
            _clock = 2;
            _lastCut = null;
            await Task.Delay(600);
            await ShootAsync(dir, "reopen", 512, "portrait");
            foreach (var a in ids)
            {
                // For a2 the diff runs with the flag set, which the log labels as excluding the
                // hair. The allOfIt diff compares the same pair of shots without the flag.
                var d = StillDiff(Path.Combine(dir, "makeup_" + a + ".png"), Path.Combine(dir, "reopen_" + a + ".png"), a == "a2");
                var allOfIt = StillDiff(Path.Combine(dir, "makeup_" + a + ".png"), Path.Combine(dir, "reopen_" + a + ".png"), false);
                // The pass limit is the larger of 400 and four times the actor's noise. A noise
                // diff of 50 gives 400, and a noise diff of 150 gives 600.
                Log($"[Pick] {(d.Over2 <= Math.Max(400, noise[a].Over2 * 4) ? "OK" : "NG")} 開き直した後 {a}{(a == "a2" ? "（髪を除く）" : "")}：{DiffText(d)}／全部の差：{DiffText(allOfIt)}");
            }
            await PressAsync(ActorChips.ButtonOf("1"), "2 人目");
            Log($"[Pick] {(WigCards.Selected == keptWig && MakeupCards.Selected == keptMakeup ? "OK" : "NG")} 開き直した後の 2 人目のカード：カツラ {WigCards.Selected}・メイク {MakeupCards.Selected}");
            // Pressing the kept wig again and shooting a2 as a portrait checks whether reapplying
            // the wig matches the reopened result, the first change, or neither.
            await PressAsync(WigCards.ButtonOf(keptWig), "同じカツラを付け直す");
            await ShootAsync(dir, "again_a2", 512, "portrait", "a2");
            Log("[Pick] 付け直した a2 と開き直した a2：" + DiffText(StillDiff(Path.Combine(dir, "again_a2.png"), Path.Combine(dir, "reopen_a2.png"), false)));
            Log("[Pick] 付け直した a2 と最初に変えた a2：" + DiffText(StillDiff(Path.Combine(dir, "again_a2.png"), Path.Combine(dir, "makeup_a2.png"), false)));
            await PressAsync(ActorChips.ButtonOf("0"), "1 人目");
        }
        finally
        {
            // 端末に置いた場面は、前から置いてあったものに戻しておく。
            if (original != null) await File.WriteAllBytesAsync(path, original);
            else if (File.Exists(path)) File.Delete(path);
            // _crowdLook is cleared whether or not the checks finished.
            _crowdLook.Clear();
            Log("[Pick] 端末の場面のファイルを元に戻した");
        }
    }
}
