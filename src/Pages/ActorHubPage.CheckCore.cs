/*
 * Runs the main self-check in a fixed order. It clears old shots and leftover check actors, checks
 * the sample list and card labels, and opens the first sample. It then presses a table of picks
 * and confirms each one reaches the look without rebuilding the 3D, saves under a check name and
 * reads it back, reopens it and round-trips the makeup tool, and cycles through samples to log
 * memory. Finally it applies the saved actor to one-person and two-person scenes and deletes what
 * it made. Failures go through Ng and the run goes on where it can; a failed open or save returns
 * early, so the later steps do not run.
 */
using System.Text.Json.Nodes;
using NorroRia.Localization;
using NorroRia.Storage;
using NorroRia.Studio;
using NorroRia.Ui;
using NorroRia.Utilities;
using Microsoft.Maui.Controls;

namespace NorroRia.Pages;

// 仕立ての画面を一巡し、保存・開き直し・作品への当てはめまで確かめて片付ける。
public sealed partial class ActorHubPage
{
    private async Task ActorCheckCoreAsync()
    {
        var dir = ShotDir;
        Directory.CreateDirectory(dir);
        // Old PNGs are deleted so the folder holds only this run's shots.
        foreach (var f in Directory.GetFiles(dir, "*.png")) File.Delete(f);
        // 使う前に片付ける。前の試験が残した分で「保存した物が一覧に出ない」になりうる
        foreach (var old in ActorStore.ListMine().Where(a => a.Name.StartsWith("自動確認 ", StringComparison.Ordinal)))
            ActorStore.Delete(old.Id);
        // The list is refreshed after the deletions so that Samples, Mine and the column count
        // reflect them before logging.
        await RefreshAsync();
        await Task.Delay(2000);
        Log($"[ActorCheck] ===== 開始：言葉 {(Str.IsEnglish ? "en" : "ja")}・頁 {Width:0}×{Height:0}・見本 {Samples.Count}（画 {Samples.Count(s => s.Thumb != null)}）" +
            $"・自分のアクター {Mine.Count}・列 {_cols} =====");
        var ids = string.Join("・", Samples.Select(s => s.Id));
        // The ids are compared as one joined string, so both the set of sample ids and their order
        // must match.
        const string expected = "sample_a1・sample_a2・sample_a3・sample_a4・sample_m1・sample_m2・sample_m3・sample_m4";
        if (ids != expected)
            Ng($"見本が {Samples.Count} 人：{ids}（{expected} のはず）");
        if (Samples.Any(s => s.Thumb == null))
            Ng("見本の画が無い：" + string.Join("・", Samples.Where(s => s.Thumb == null).Select(s => s.Id)));
        // 画を撮り、文字の欠けを読む。
        _clip += ChromeCheck.LogClipped(this, "一覧", "[ActorCheck]");
        await Shot(this, dir, "list");
        // Samples[0] is opened first, and its stored appearance is the one the opened look must
        // equal.
        var first = Samples[0];
        var demo = await OpenTailorForCheckAsync(first.Id);
        if (demo == null) return;

        // This is the baseline for every pick below: choosing a card must change the look without
        // a new 3D init.
        var initBefore = demo.RbfxInitCountNow;
        if (demo.TailorTabsForCheck != "a_face・a_makeup・a_hair・a_wear・a_body")
            Ng($"仕立ての画面のタブ {demo.TailorTabsForCheck}（a_face・a_makeup・a_hair・a_wear・a_body のはず）");
        if (!demo.SaveButtonShownForCheck)
            Ng("上の帯に「保存」が出ていない（「作品」「動画にする」が出ている）");
        var opened = demo.TailorLookForCheck;
        if (opened == null || !ActorStore.SameAppearance(opened, first.Appearance)) Ng("開いた外見が見本と違う");
        Log("[ActorCheck] 上の帯の名前「" + demo.TopNameForCheck + "」・タブ " + demo.TailorTabsForCheck +
            "・3D の初期化 " + initBefore + " 回目");
        // Built-in makeup ids map to their catalog names. A card fails if its label differs from
        // that name, contains an underscore, or, in English, holds any character at or above
        // U+3000.
        var makeupSamples = AssetCatalog.All.Where(a => a.Kind == "makeup" && !AssetCatalog.IsMine(a))
            .ToDictionary(a => a.Id, a => a.Name.Value);
        var makeupItems = demo.RowForCheck("makeup")?.Items ?? [];
        var makeupHit = makeupItems.Where(i => makeupSamples.ContainsKey(i.Id)).ToList();
        var makeupMiss = makeupHit.Where(i => i.Label != makeupSamples[i.Id] || i.Label.Contains('_')
            || (Str.IsEnglish && i.Label.Any(ch => ch >= 0x3000))).ToList();
        if (makeupHit.Count == 0 || makeupMiss.Count > 0)
            Ng($"メイクの札：見本 {makeupHit.Count} 枚・違う {makeupMiss.Count}（" +
               string.Join("・", makeupMiss.Select(i => i.Label + "≠" + makeupSamples[i.Id])) + "）");
        Log("[ActorCheck] メイクの札 " + makeupItems.Count + " 枚：" + string.Join("・", makeupItems.Select(i => i.Label)));
        // Face ids come from each sample's appearance; ToDictionary throws if two samples share
        // one, and the catch in ActorCheckAsync then ends the run.
        var faceSamples = Samples.ToDictionary(s => (string)s.Appearance["face"]!, s => s.Name);
        var mineFaces = FaceDataStore.List().Where(f => !faceSamples.ContainsKey(f.FaceId))
            .ToDictionary(f => f.FaceId, f => f.DisplayName);
        var faceItems = demo.RowForCheck("face")?.Items ?? [];
        var faceHit = faceItems.Where(i => faceSamples.ContainsKey(i.Id)).ToList();
        var faceMiss = faceHit.Where(i => i.Label != faceSamples[i.Id] || i.Label.Contains('_')
            || (Str.IsEnglish && i.Label.Any(ch => ch >= 0x3000))).ToList();
        // The user's own faces fail only when the card label differs from their display name.
        var faceMine = faceItems.Where(i => mineFaces.TryGetValue(i.Id, out var n) && i.Label != n).ToList();
        if (faceHit.Count == 0 || (faceMiss.Count + faceMine.Count) > 0)
            Ng($"顔の札：見本 {faceHit.Count} 枚・違う {faceMiss.Count + faceMine.Count}（" +
               string.Join("・", faceMiss.Concat(faceMine).Select(i => i.Label)) + "）");
        // Id[..8] logs only the first eight characters, so it needs ids of at least that length.
        Log("[ActorCheck] 顔の札 " + faceItems.Count + " 枚（見本 " + faceHit.Count + "・自分の顔 " + (faceItems.Count - faceHit.Count) + "）：" +
            string.Join("・", faceHit.Select(i => i.Label + "=" + i.Id[..8])));
        // ATOI_ACTOR_ONLY selects a short run: "arms" or "tool" stops after its branch, and the
        // save and scene steps do not run.
        if (Environment.GetEnvironmentVariable("ATOI_ACTOR_ONLY") == "arms")
        { await ArmsAndLeftoversAsync(demo, dir); return; }
        // 詳しい道具への往復だけを確かめる（ATOI_ACTOR_ONLY=tool）
        if (Environment.GetEnvironmentVariable("ATOI_ACTOR_ONLY") == "tool")
        {
            // The look is deep-cloned so the comparison baseline cannot change as the tailoring
            // screen edits its own object.
            await ToolRoundTripAsync(demo, (JsonObject)((JsonNode)demo.TailorLookForCheck!).DeepClone());
            return;
        }
        // Each entry names a tab, a row, the card id to press, and a test that the pressed value
        // reached the look. The face and makeup ids are taken from Samples[1], the second sample.
        var picks = new (string Tab, string Row, string Id, Func<JsonObject, bool> InLook)[]
        {
            ("a_face", "face", ((JsonNode)Samples[1].Appearance)["face"]!.GetValue<string>(),
                l => l["face"]?.GetValue<string>() == (string?)((JsonNode)Samples[1].Appearance)["face"]!.GetValue<string>()),
            ("a_makeup", "makeup", ((JsonNode)Samples[1].Appearance)["makeup"]!.GetValue<string>(),
                l => l["makeup"]?.GetValue<string>() == (string?)((JsonNode)Samples[1].Appearance)["makeup"]!.GetValue<string>()),
            ("a_hair", "wig", "wig_twin_tails_headlocal",
                l => l["wig"]?.GetValue<string>() == "wig_twin_tails_headlocal"),
            ("a_hair", "haircolor", "blue",
                l => l["hair_color"] is JsonArray hc && Math.Abs(hc[0]!.GetValue<double>() - 220) < 0.01),
            ("a_wear", "outfit", "tshirt+skirt",
                l => l["garments"] is JsonArray g && g.Count == 2),
            ("a_wear", "gcolor:tshirt", "navy",
                l => (l["garment_colors"] as JsonObject)?["tshirt"]?.GetValue<string>() == "#1F2A44"),
            ("a_wear", "items", "cap",
                l => (l["items"] as JsonArray)?.Any(n => (n as JsonValue)?.TryGetValue<string>(out var s) == true && s == "cap") == true),
            ("a_body", "body", "h165_skinny",
                l => l["body"]?.GetValue<string>() == "h165_skinny"),
        };
        // Entries are grouped by tab, so each tab is shown, measured for clipping and photographed
        // once, on its first entry.
        string? lastTab = null;
        foreach (var (tab, row, pick, inLook) in picks)
        {
            if (tab != lastTab)
            {
                demo.ShowTabForCheck(tab); lastTab = tab; await Task.Delay(900);
                var got = demo.RowForCheck(row);
                var clipT = ChromeCheck.LogClipped(demo, "タブ " + tab, "[ActorCheck]");
                _clip += clipT;
                Log("[ActorCheck] タブ " + tab + "：行「" + got?.Title + "」の数 " + (got?.Items.Count ?? -1) + "・字の欠け " + clipT);
                await Shot(demo, dir, "tab_" + tab);
            }
            var swTool = System.Diagnostics.Stopwatch.StartNew();
            // A missing card logs the first 12 ids in the row, and the loop moves on to the next
            // entry.
            if (!demo.PressPickForCheck(row, pick))
            {
                Ng(tab + " の行 " + row + " に「" + pick + "」が無い（" +
                    string.Join(",", demo.RowForCheck(row)?.Items.Select(i => i.Id).Take(12) ?? []) + "）");
                continue;
            }
            await Task.Delay(200);
            // The wait allows up to five minutes for the busy flag to clear after the pick.
            var okReplace = await WaitAsync(() => !demo.BusyForCheck, 300);
            if (!okReplace) Ng(row + "=" + pick + "：5 分で当て終わらない");
            await Task.Delay(400);
            var look = demo.TailorLookForCheck;
            var inThere = look != null && inLook(look);
            // Any change in the init count means the pick rebuilt the 3D scene instead of updating
            // it.
            var sameInit = demo.RbfxInitCountNow == initBefore;
            if (!inThere) Ng(row + "=" + pick + "：外見に入っていない（" + demo.TailorLookForCheck?.ToJsonString() + "）・" + demo.StatusForCheck);
            if (!sameInit) Ng(row + "=" + pick + "：3D を作り直した（" + initBefore + "→" + demo.RbfxInitCountNow + "）");
            Log("[ActorCheck] " + (inThere && sameInit ? "OK" : "NG") + " " + tab + " " + row + "=" + pick +
                "：" + swTool.Elapsed.TotalSeconds.ToString("0.00") + " 秒・3D の初期化 " + demo.RbfxInitCountNow +
                " 回目・" + demo.StatusForCheck + "・" + ProcessMemory.Describe());
        }
        await Shot(demo, dir, "after_picks");
        // After the picks, the screen must show the unsaved-changes flag.
        if (!demo.TailorDirtyForCheck) Ng("替えたのに「保存していない」印が無い");

        // The name gets the check prefix plus the time, so the cleanup at the top of the next run
        // can find it.
        DemoPage.TailorNameForCheck = "自動確認 " + DateTime.Now.ToString("HHmmss");
        // The look is cloned before saving, so later comparisons use the look as it was at save
        // time.
        var savedLook = (JsonObject)((JsonNode)demo.TailorLookForCheck!).DeepClone();
        var ok = await demo.SaveTailorAsync();
        var mine = demo.TailorMineIdForCheck;
        if (!ok || mine == null)
        {
            Ng("保存できない：" + demo.StatusForCheck);
            return;
        }
        // The saved actor is read back through ActorStore and compared with that clone, and no
        // folder may appear under the sample's own id.
        var saved = await ActorStore.FindAsync(mine);
        var thumb = Path.Combine(ActorStore.Root, mine, "thumb.jpg");
        if (saved == null || !ActorStore.SameAppearance(saved.Appearance, savedLook))
            Ng("保存した外見を読み戻すと違う：" + saved?.Appearance.ToJsonString());
        if (!File.Exists(thumb)) Ng("静止画 thumb.jpg が無い");
        if (Directory.Exists(Path.Combine(ActorStore.Root, first.Id)))
            Ng("見本の id のフォルダができた（見本は書き換えない）");
        if (demo.TailorDirtyForCheck) Ng("保存したのに「保存していない」印が残る");
        Log("[ActorCheck] " + (saved != null ? "OK" : "NG") + " 保存：" + mine + "「" + saved?.Name + "」" +
            "・静止画 " + (File.Exists(thumb) ? new FileInfo(thumb).Length / 1024 : 0) + " KB・" +
            (saved?.BasedOn is string b ? "もと " + b : "もと無し"));
        // A copy of the thumbnail is added to the screenshots.
        if (File.Exists(thumb)) File.Copy(thumb, Path.Combine(dir, "saved_thumb.jpg"), overwrite: true);

        demo.PressBackHome();
        if (!await WaitAsync(() => Where.StartsWith("//actor", StringComparison.Ordinal), 15))
            Ng("← で一覧に戻らない：" + Where);
        await Task.Delay(1500);
        // Mine is current here because returning to the page runs OnAppearing, which calls
        // RefreshAsync.
        if (!Mine.Any(a => a.Id == mine)) Ng("保存したアクターが一覧に出ない");
        Log($"[ActorCheck] 一覧に戻った：自分のアクター {Mine.Count}（保存した物 {(Mine.Any(a => a.Id == mine) ? "あり" : "なし")}）・{ProcessMemory.Describe()}");
        _clip += ChromeCheck.LogClipped(this, "一覧（保存の後）", "[ActorCheck]");
        await Shot(this, dir, "list_after_save");

        // Reopening the saved actor must give back the look captured before saving.
        demo = await OpenTailorForCheckAsync(mine);
        if (demo == null) return;
        var reopened = demo.TailorLookForCheck;
        if (reopened == null || !ActorStore.SameAppearance(reopened, savedLook))
            Ng("開き直した外見が違う：" + demo.TailorLookForCheck?.ToJsonString());
        else Log("[ActorCheck] OK 開き直して同じ外見・名前「" + demo.TopNameForCheck + "」");
        await Shot(demo, dir, "reopened");
        await ToolRoundTripAsync(demo, savedLook);

        // 見本の仕立てをもう 3 度出入りし、戻った後の使用量を見る
        for (var cycle = 1; cycle <= 3; cycle++)
        {
            var swCycle = System.Diagnostics.Stopwatch.StartNew();
            // cycle % Samples.Count opens samples 1, 2 and 3 when there are at least four. The
            // double collect with a finalizer wait lets the logged memory reflect only what is
            // still reachable.
            demo = await OpenTailorForCheckAsync(Samples[cycle % Samples.Count].Id);
            if (demo == null) return;
            demo.PressBackHome();
            if (!await WaitAsync(() => Where.StartsWith("//actor", StringComparison.Ordinal), 15))
                Ng($"{cycle} 回目：← で一覧に戻らない：{Where}");
            await Task.Delay(1500);
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            await Task.Delay(500);
            Log($"[ActorCheck] 出入り {cycle} 回目：{swCycle.Elapsed.TotalSeconds:0.0} 秒・戻った後 {ProcessMemory.Describe()}");
        }

        // 保存したアクターを 1 人の作品と 2 人の作品に当てはめる
        var subject = await ActorStore.FindAsync(mine);
        // There are two throwaway scenes: one with a single person, and one with two people where
        // the saved actor goes into the second slot.
        var two1 = "actor_apply_check1";
        var two2 = "actor_apply_check2";
        WriteCheckScene(two1, 1);
        WriteCheckScene(two2, 2);
        foreach (var (sceneId, pick) in new[] { (two1, 0), (two2, 1) })
        {
            // Each scene gets a fresh completion source, and the "scene:" prefix plays the same
            // role as "actor:" in OpenAsync.
            DemoPage.SampleStarted = new TaskCompletionSource<string>();
            DemoPage.PendingStartTick = System.Diagnostics.Stopwatch.GetTimestamp();
            DemoPage.PendingStart = "scene:" + sceneId;
            await Shell.Current.GoToAsync("//demo");
            var goresult = await Task.WhenAny(DemoPage.SampleStarted.Task, Task.Delay(600000));
            if (goresult != DemoPage.SampleStarted.Task) { Ng(sceneId + " を 10 分で開けない"); return; }
            var d = DemoPage.Instance!;
            await Task.Delay(1000);
            d.ShowTabForCheck("look");
            await Task.Delay(800);
            // Only the second slot needs the actor picker pointed at another person first.
            if (pick > 0) d.SetPickActorForCheck(pick);
            await Task.Delay(1500);
            var swApply = System.Diagnostics.Stopwatch.StartNew();
            if (!d.PressPickForCheck("actorpick", mine))
            {
                Ng(sceneId + "：「アクターを選ぶ」に " + mine + " が無い（" +
                    string.Join(",", d.RowForCheck("actorpick")?.Items.Select(i => i.Id) ?? []) + "）");
                continue;
            }
            await Task.Delay(300);
            var okApply = await WaitAsync(() => d.SceneReadyForCheck(sceneId), 300);
            if (!okApply) Ng(sceneId + "：5 分で開き直さない");
            // The scene file is read back from disk, so the check covers what was written rather
            // than what the screen shows.
            var json = JsonNode.Parse(File.ReadAllText(Path.Combine(AppStoragePaths.DataRoot, "scenes", sceneId, "scene.json")))!;
            var ch0 = json["actors"]?[pick]?["appearance"] as JsonObject;
            var mineOk = ch0 != null && subject != null && ActorStore.SameAppearance(ch0, subject.Appearance);
            // In the one-person scene there is no other actor to disturb; in the two-person scene
            // the first actor must keep the given wig.
            var others = pick == 0 || (string?)json["actors"]?[0]?["appearance"]?["wig"] == "wig_chin_bob_thick_fringe_headlocal";
            if (!mineOk) Ng(sceneId + "：" + (pick + 1) + " 人目の外見が写っていない：" + ch0?.ToJsonString());
            if (!others) Ng(sceneId + "：1 人目の外見まで変わった");
            Log("[ActorCheck] " + (mineOk && others ? "OK" : "NG") + " 作品「" + sceneId + "」の " + (pick + 1) + " 人目にアクターを写した " +
                swApply.Elapsed.TotalSeconds.ToString("0.0") + " 秒・人数 " + (d.CrowdCountForCheck + 1) + "・" + d.StatusForCheck);
            await Shot(d, dir, "apply_" + sceneId);
            d.PressBackHome();
            // Leaving a scene goes home rather than to the actor list, so the wait is on //home.
            await WaitAsync(() => Where.StartsWith("//home", StringComparison.Ordinal), 15);
            await Task.Delay(1500);
        }
        // 確かめのアクターと作品を片付ける
        ActorStore.Delete(mine);
        // The check actor and both scene folders are deleted, and the run then returns to the
        // list, which refreshes Mine.
        foreach (var sceneId in new[] { two1, two2 })
        {
            var dirPath = Path.Combine(AppStoragePaths.DataRoot, "scenes", sceneId);
            if (Directory.Exists(dirPath)) Directory.Delete(dirPath, true);
        }
        await Shell.Current.GoToAsync("//actor");
        await Task.Delay(1500);
        Log($"[ActorCheck] 片付けた：確かめのアクター・作品 2 つ・自分のアクター {Mine.Count}");
    }
}
