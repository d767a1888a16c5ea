/*
 * Helpers for the dress-up page's developer checks. ArmsRun walks an outfit swap that is cut
 * short, toggles an item and re-picks the outfit, counts hidden body triangles and saves two
 * screenshots at each step. Other members re-apply a garment's image fabric after a cancellable
 * wait, measure head height for camera framing, and run speech synthesis over every scene folder
 * while logging time and memory. Report lines go both to the log and to a StringBuilder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using NorroRia.Rbfx;
using NorroRia.Audio;
using NorroRia.Localization;
using NorroRia.Motion.VideoFit;
using RbfxMauiHost.Native;

namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
    // 上着の組から Tシャツへ替える途中で打ち切り、小物の付け外しと選び直しを挟んで、前腕が描かれなくなっていないかを絵に残す
    sealed class ArmsRun
    {
        readonly DemoPage page;
        readonly string dir, jacket, tshirt;
        /// <summary>
        /// Step numbers the shots and their file names across calls. Bad counts shots where arms
        /// were expected but forearm triangles were still hidden and no "jacket" was worn.
        /// </summary>
        public int Step, Bad;

        public ArmsRun(DemoPage page, string dir, string jacket, string tshirt)
        {
            this.page = page;
            this.dir = dir;
            this.jacket = jacket;
            this.tshirt = tshirt;
        }

        public async Task ShotAsync(string what, bool expectArms)
        {
            Step++;
            // Measuring before the pose settles would count triangles from the previous outfit.
            await Task.Delay(1200); // 姿勢の反映を待つ
            var (fore, holes, foreShell) = page.ForearmHidden();
            // The "jacket" check is an exact match against the garment list, so a jacket of
            // another name does not excuse hidden forearms.
            bool noShirt = expectArms && fore > 0 && !Garments(page._tailor.Look).Contains("jacket");
            if (noShirt) Bad++;
            Log($"[Arms] {Step:00} {what}：衣服 {string.Join("+", Garments(page._tailor.Look))}・小物 {string.Join("・", ItemIds(page._tailor.Look).DefaultIfEmpty("なし"))}・体の描かない三角形 {holes}（うち前腕 {fore}）・布の表の前腕 {foreShell}{(noShirt ? "  NG 上着が無いのに前腕を描かない" : "")}");
            await page.SaveShotAsync(dir, $"{Step:00}_{what}_全身", "full_body", 0f, 0f);
            await page.SaveShotAsync(dir, $"{Step:00}_{what}_上半身", "upper_body", 30f, 0f);
        }

        public async Task SwapAbortedAsync(string label, bool keepOld)
        {
            // The caller's keepOld choice holds for the whole sequence, and it is reset before
            // every return.
            page._testKeepClothHidden = keepOld;
            Log("[Arms] ── " + label + " ──");
            page._tailor.Look["garments"] = new JsonArray(jacket.Split('+').Select(g => (JsonNode)g).ToArray());
            if (!await page.ReopenTailorAsync("上着の組"))
            {
                Log("[Arms] NG 上着の組を開けない");
                page._testKeepClothHidden = false;
                return;
            }
            await ShotAsync(label + "_上着の組", false);
            // The flag is cleared right after the pick, so only this one pick is cut short and the
            // later re-pick completes.
            page._testAbortBakeOnce = true; // 次に付けさせる分が終わる前にやめる
            await page.TailorPickOutfitAsync(tshirt);
            page._testAbortBakeOnce = false;
            // expectArms is false here because the aborted swap may still show the jacket set.
            await ShotAsync(label + "_Tシャツへ替える途中で打ち切った", false);
            await page.TailorToggleItemAsync("socks");
            await ShotAsync(label + "_打ち切りの後に小物を付けた", true);
            await page.TailorToggleItemAsync("socks");
            await ShotAsync(label + "_小物を外した", true);
            // Restoring the jacket set first makes the re-pick another full swap from jacket to
            // T-shirt, not a no-op.
            page._tailor.Look["garments"] = new JsonArray(jacket.Split('+').Select(g => (JsonNode)g).ToArray());
            await page.TailorPickOutfitAsync(tshirt);
            await ShotAsync(label + "_Tシャツを選び直した", true);
            // Each item is toggled an even number of times, so the look ends with the same items
            // it started with.
            await page.TailorToggleItemAsync("socks");
            await ShotAsync(label + "_選び直しの後に小物を付けた", true);
            await page.TailorToggleItemAsync("socks");
            page._testKeepClothHidden = false;
        }
    }

    /// <summary>
    /// Throws KeyNotFoundException when n is not a key.
    /// </summary>
    static int SeedIdOf(Dictionary<string, int> names, string n) => names[n];

    // 体の側で数える。体の描かない三角形のうち、前腕の骨に付いた頂点を持つものを前腕の分とする
    static int ForearmHiddenTris(NorroRia.Pattern.BodySeedSkin.Result bs, HashSet<int> fore, bool[] h, out int all)
    {
        // Picks the bone with the largest of a vertex's four weights. With weights 0.2, 0.5, 0.5,
        // 0 it returns the second slot's bone, because the strict comparison keeps the first of
        // any tie.
        int SeedOf(uint v)
        {
            int s = -1; float wt = -1f;
            for (int c = 0; c < 4; c++)
                if (bs.BoneWeights[v * 4 + c] > wt) { wt = bs.BoneWeights[v * 4 + c]; s = bs.BoneIndices[v * 4 + c]; }
            return s;
        }
        // all is set before the null check so the out value is always assigned.
        all = 0; int n = 0; if (h == null) return 0;
        // Stops at whichever runs out first, the flags or the index triples. A triangle counts as
        // forearm if any one of its three vertices maps to a forearm bone.
        for (int ti = 0; ti < h.Length && ti * 3 + 2 < bs.Indices.Length; ti++)
            if (h[ti]) { all++; if (fore.Contains(SeedOf(bs.Indices[ti * 3])) || fore.Contains(SeedOf(bs.Indices[ti * 3 + 1])) || fore.Contains(SeedOf(bs.Indices[ti * 3 + 2]))) n++; }
        return n;
    }

    static bool IsGarmentImageRow(Microsoft.Maui.Controls.VerticalStackLayout v, string garment) => v.ClassId == "img:" + garment;

    // 画像の置き方を変えてから少し待ち、その間に取り消されなければ布に当て直す
    async Task ApplyGarmentImageLaterAsync(string garment, CancellationTokenSource cts)
    {
        // Only cancellation ends the wait early. A newer change can cancel this one, so only the
        // last change in a burst reaches the fabric.
        try { await Task.Delay(512, cts.Token); }
        catch (TaskCanceledException) { return; }
        Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() => RunPickWhenFreeAsync(async () =>
        {
            // _tailor is read once so that it cannot change between the null check and the use.
            var tailor = _tailor;
            if (tailor != null && FabricOfLook(tailor.Look, garment) is { } fabric)
                await ApplyTailorFabricAsync(garment, fabric, Str.Tailor_GarmentImage(GarmentName(garment)));
            // The count goes up even when no tailor or fabric was found.
            ImageAdjustApplyCount++;
        }, "画像の置き方 " + garment));
    }

    /// <summary>
    /// Uses '\n' rather than the platform newline, so the text is the same on every OS.
    /// </summary>
    static void AppendFitLine(StringBuilder fpSb, string line) => fpSb.Append(line).Append('\n');

    static VideoFitPipeline.Result RunVideoFit(VfVideo video, VideoFitPipeline.Assets assets, string name, VfContact contact, VideoFitPipeline.Options pipeOpt)
        => VideoFitPipeline.Run(video, assets, name, contact, null, pipeOpt);

    static bool IsOtherMotion(NorroRia.Motion.MotionLibrary.Info m, string name) => m.Name != name;

    void RunNotice(Action a, string what)
    {
        // Exceptions are recorded as their type and message and never reach the caller.
        try { a(); }
        catch (Exception e) { VideoNote($"NG 知らせ {what} の中で例外：{e.GetType().Name} {e.Message}"); }
    }

    /// <summary>
    /// The bound is inclusive, so k equal to mid plus WaitLeadSeconds still counts.
    /// </summary>
    static bool WithinWaitLead(double k, double mid) => k <= mid + WaitLeadSeconds;

    // その時刻の姿勢を当てて頭の先の高さを測る。同じ時刻は一度だけ測る
    System.Numerics.Vector3 HeadTopAt(double t, SortedDictionary<double, System.Numerics.Vector3> headTops, NorroRia.Motion.SceneCamera.Anchors a)
    {
        // The cache key is the exact double, so times that differ slightly are measured again.
        if (headTops.TryGetValue(t, out var top)) return top;
        // This poses the animator and the scene at t and leaves them posed there, so callers must
        // restore the pose they need. Applying the body pose before reading the head node is what
        // makes the position reflect t.
        _animator.Apply(_player.Evaluate(t, 0d, null, 0d, 1d, 0d));
        _scene.ApplyBodyPoseNow();
        // If the head node position can't be read, the fixed anchor head top is used instead.
        top = RbfxBridge.NodeGetWorldPosition(_scene.HeadNode, out var p) == 0 ? ToM(p) + new System.Numerics.Vector3(0f, a.HeadTopAboveHead, 0f) : a.HeadTop;
        headTops[t] = top;
        return top;
    }

    bool HasActorAnchors(ExtraActor x) => _actorAnchors.ContainsKey(x.Id);

    /// <summary>
    /// Throws if the actor has no anchors, so check with HasActorAnchors first.
    /// </summary>
    NorroRia.Motion.SceneCamera.Anchors ActorAnchorsOf(ExtraActor x) => _actorAnchors[x.Id];

    NorroRia.Motion.SceneCamera.Pose CameraPoseAt(double t, NorroRia.Motion.ScenePlayer.CameraCut cut, NorroRia.Motion.SceneCamera.Anchors ca, double aspect, NorroRia.Motion.SceneCamera.Backdrop bd)
        => FitGroup(cut, _player.CameraAt(t, ca, _views, (float)aspect, bd).Value, (float)aspect, null);

    static bool IsMapped(KeyValuePair<string, double> kv, HashSet<string> mapped) => mapped.Contains(kv.Key);

    // 音声合成の部品を何回か用意し直して各場面の台詞を書き出し、回ごとに使っている記憶の量を残す
    static void VoicevoxRunsTest(string root, StringBuilder report)
    {
        void note(string s) { Log("[VvT1] " + s); report.AppendLine(s); }
        try
        {
            var component = VoicevoxCore.FindComponent() ?? throw new InvalidOperationException("部品がアプリに無い（Tools/Speech/fetch_voicevox.sh で取ってビルドする）");
            // Only folders containing scene.json count. Ordinal sorting keeps the scene order
            // stable between runs.
            var scenes = Directory.GetDirectories(root).Where(d => File.Exists(Path.Combine(d, "scene.json"))).OrderBy(d => d, StringComparer.Ordinal).ToList();
            note($"場面 {scenes.Count} 本・開始時 {NorroRia.Utilities.ProcessMemory.Summary()}");
            // Defaults to 2 when the variable is missing or unparsable. Zero or a negative value
            // runs nothing yet still reports OK.
            int runs = int.TryParse(Environment.GetEnvironmentVariable("ATOI_VV_RUNS"), out var r) ? r : 2;
            for (int run = 1; run <= runs; run++)
            {
                var sw = System.Diagnostics.Stopwatch.StartNew();
                // Each run builds a new core and writes into its own app{run} folder, so runs
                // don't overwrite each other's output.
                using (var core = new VoicevoxCore(component, note))
                {
                    note($"[{run} 回目] CORE {core.Version} を用意 {sw.ElapsedMilliseconds}ms・{NorroRia.Utilities.ProcessMemory.Summary()}");
                    foreach (var scene in scenes)
                    {
                        // The timer restarts per scene, so each line shows the time elapsed within
                        // its scene.
                        sw.Restart();
                        foreach (var w in VoicevoxSpeech.SynthScene(core, File.ReadAllText(Path.Combine(scene, "scene.json")), Path.Combine(scene, $"app{run}"), note, null, null, null))
                            note($"{Path.GetFileName(scene)}：{w.Wav}・{w.DurationSeconds} 秒・{w.Lines} 文・{sw.ElapsedMilliseconds}ms・{NorroRia.Utilities.ProcessMemory.Summary()}");
                    }
                }
                // The core is disposed before collecting, so the memory figure shows what remains
                // after cleanup.
                GC.Collect();
                note($"[{run} 回目] 片付けた後 {NorroRia.Utilities.ProcessMemory.Summary()}");
            }
            note("結果 OK");
        }
        catch (Exception e)
        {
            // Any failure ends all remaining runs and logs the full exception.
            note("結果 失敗 " + e);
        }
    }

    static void WriteReportLine(StringBuilder report, string reportPath, string s)
    {
        Log("[VvT3] " + s);
        report.AppendLine(s);
        // The whole report is rewritten on every line, so the file is complete up to the last line
        // even if the process stops.
        File.WriteAllText(reportPath, report.ToString());
    }
}
