/*
 * Runs instead of the save and scene steps when ATOI_ACTOR_ONLY is arms. It reopens samples from
 * the list and compares each sample's scene counts (animated, static, nodes and root names) with
 * the first count taken, counting any difference as a possible leftover. It then opens one sample
 * and steps the spin clock to probe whether the hands are drawn and outside the body. It repeats
 * that probe for each outfit in a list and also takes a count after each outfit.
 */
using NorroRia.Storage;
using Microsoft.Maui.Controls;

namespace NorroRia.Pages;

public sealed partial class ActorHubPage
{
    // 見本を開き直して 3D の数が増えないか（消し忘れ）と、衣服ごとに腕が胴に刺さらないかを見る（ATOI_ACTOR_ONLY=arms）
    private async Task ArmsAndLeftoversAsync(DemoPage demo, string dir)
    {
        var before = new Dictionary<string, DemoPage.SceneCensus>(StringComparer.Ordinal);
        var leftovers = 0;
        var armNg = 0;
        // census compares a scene count with the first one stored for the same key; the first call
        // for a key only stores it and logs it.
        Action<DemoPage, string, string> census = (d, what, key) =>
        {
            // Static and Nodes are reduced by the DressWarm roots counted on the unfiltered list,
            // because inside the with expression c still refers to the original record.
            var c = d.CensusForCheck();
            // ドレス角は確認専用の都合で動く物なので、消し忘れの数に入れない
            c = c with
            {
                Roots = c.Roots.Where(r => !r.Contains("DressWarm", StringComparison.Ordinal)).ToList(),
                Static = c.Static - c.Roots.Count(r => r.Contains("DressWarm", StringComparison.Ordinal)),
                Nodes = c.Nodes - c.Roots.Count(r => r.Contains("DressWarm", StringComparison.Ordinal))
            };
            if (before.TryGetValue(key, out var was))
            {
                if (was.Animated != c.Animated || was.Static != c.Static || was.Nodes != c.Nodes
                    || !was.Roots.SequenceEqual(c.Roots))
                {
                    leftovers++;
                    // Roots present before but missing now, and roots that are new, are listed to
                    // show what differs.
                    var gone = was.Roots.Except(c.Roots).ToList();
                    var came = c.Roots.Except(was.Roots).ToList();
                    Ng($"消し忘れの見込み：{what} を開き直すと数が違う（前 {was.Key} → 今 {c.Key}／増えた根 {string.Join(" ", came)}／減った根 {string.Join(" ", gone)}）");
                }
                else Log($"[ActorCheck] OK 数え上げ {what}：前と同じ（{c.Key}）");
            }
            else { before[key] = c; Log($"[ActorCheck] 数え上げ {what}：{c}"); }
        };
        async Task SwingAsync(DemoPage d, string what)
        {
            var spin = DemoPage.TailorSpinSecondsForCheck;
            var n = 0;
            var bad = 0;
            string? first = null;
            // The spin is sampled every 1.5 s, so a 6-second spin gives times 0, 1.5, 3 and 4.5.
            for (var t = 0.0; t < spin; t += 1.5)
            {
                d.SetClockForCheck(t);
                await Task.Delay(30);
                var arms = d.ProbeArmsForCheck();
                // With no skinning the swing ends at once without being counted as a failure.
                if (arms == null) { Log($"[ActorCheck] {what}：体のスキニングが無い（腕を確かめられない）"); return; }
                if (!arms.Measurable) { Log($"[ActorCheck] {what} {t:0.0} 秒：骨が読めず測れない（{arms}）"); continue; }
                n++;
                if (arms.HandsHidden || arms.HandsInside) { bad++; first ??= $"{t:0.0} 秒：{arms}"; }
                if (t == 0) Log($"[ActorCheck] 腕 {what} 0 秒：{arms}");
            }
            if (bad > 0)
            {
                armNg++;
                Ng($"腕 {what}：{bad}/{n} の時刻で、手の肌を描かない・手が胴の中（最初 {first}）");
            }
            else Log($"[ActorCheck] OK 腕 {what}：{n} の時刻で手の肌は描いていて胴の外");
            // Four captures are taken at quarter turns and named 000, 090, 180 and 270.
            for (var k = 0; k < 4; k++)
            {
                var j = spin * k / 4.0;
                var jpg = await d.CaptureSquareForCheck(480, j);
                if (jpg != null) await File.WriteAllBytesAsync(Path.Combine(dir, $"arms_{what}_{k * 90:000}.jpg"), jpg);
            }
        }
        census(demo, Samples[0].Name, Samples[0].Id);
        // This visits indices 1, 2, 1, 0. The second visit to 1 and the visit to 0 are compared
        // with the earlier counts for those samples, while the first visits to 1 and 2 only store
        // baselines.
        var samples = new[] { 1, 2, 1, 0 }; // ソラ・ミウ・ソラ・見本 a1
        foreach (var pick in samples)
        {
            var s = Samples[pick % Samples.Count];
            demo.PressBackHome();
            if (!await WaitAsync(() => Where.StartsWith("//actor", StringComparison.Ordinal), 15))
            { Ng("← で一覧に戻らない：" + Where); return; }
            await Task.Delay(1200);
            var d = await OpenTailorForCheckAsync(s.Id);
            if (d == null) return;
            demo = d;
            census(demo, s.Name, s.Id);
        }
        // もう一度戻してから、今度はソラを開いて腕を見る
        demo.PressBackHome();
        await WaitAsync(() => Where.StartsWith("//actor", StringComparison.Ordinal), 15);
        await Task.Delay(1200);
        // It falls back to Samples[1] when sample_a2 is absent.
        var sora = Samples.FirstOrDefault(x => x.Id == "sample_a2") ?? Samples[1];
        var open = await OpenTailorForCheckAsync(sora.Id);
        if (open == null) return;
        demo = open;
        await SwingAsync(demo, "ソラ_見本");
        // 衣服を替えて測る（ATOI_ARMS_OUTFITS で差し替えられる）
        var outfits = (Environment.GetEnvironmentVariable("ATOI_ARMS_OUTFITS") ?? "tshirt,tshirt+skirt,frill_dress,tshirt")
            .Split(',', StringSplitOptions.RemoveEmptyEntries);
        demo.ShowTabForCheck("a_wear");
        await Task.Delay(900);
        // The default list ends with tshirt again, so the census for that last outfit is compared
        // with the first tshirt count.
        foreach (var outfit in outfits)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            if (!demo.PressPickForCheck("outfit", outfit))
            {
                Ng("衣服「" + outfit + "」のカードが無い（" +
                    string.Join(",", demo.RowForCheck("outfit")?.Items.Select(x => x.Id).Take(20) ?? []) + "）");
                continue;
            }
            await Task.Delay(200);
            if (!await WaitAsync(() => !demo.BusyForCheck, 300)) Ng("衣服 " + outfit + "：5 分で当て終わらない");
            await Task.Delay(600);
            Log($"[ActorCheck] 衣服 {outfit} を当てた {sw.Elapsed.TotalSeconds:0.0} 秒・{demo.StatusForCheck}");
            census(demo, "ソラ+" + outfit, "sora+" + outfit);
            await SwingAsync(demo, "ソラ_" + outfit.Replace('+', '_'));
        }
        Log($"[ActorCheck] 腕と消し忘れ：消し忘れの見込み {leftovers}・腕の NG {armNg}");
    }
}
