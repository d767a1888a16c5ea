/*
 * Repeatedly opens a sample from a sheet on the home page and checks each round against round one.
 * Each round arms a completion source that DemoPage signals, presses the sheet entry and waits. It
 * then reads the scene census and post-collection memory, reports through UpJudge and returns home
 * via UpSettleAsync.
 */
namespace NorroRia.Pages;

using System;
using System.Diagnostics;
using System.Threading.Tasks;
using NorroRia.Utilities;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Handlers.Items;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Handlers;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.Processing;

public partial class HomePage : ContentPage
{
    private async Task UpU7Async()
    {
        // A missing or non-integer variable gives 20 rounds; zero or negative runs none.
        int count = int.TryParse(Environment.GetEnvironmentVariable("ATOI_UP_U7_N"), out int result) ? result : 20;
        double firstMemory = 0.0;
        DemoPage.SceneCensus firstCensus = null;
        for (int round = 1; round <= count; round++)
        {
            int begin = UpBegin();
            TaskCompletionSource<string> studioStarted = new TaskCompletionSource<string>();
            // Set before pressing, so an early signal is not missed.
            DemoPage.StudioStarted = studioStarted;
            if (!await UpPressSheetAsync("song", "sheet_song_sample_male_chorus"))
            {
                UpJudge(pass: false, $"U7 {round}：押せない");
                // Skips the return home too; if round 1 fails here, both baselines stay unset and
                // later rounds fail.
                continue;
            }

            // The delay only bounds the wait; it does not cancel the open.
            Task task = await Task.WhenAny(studioStarted.Task, Task.Delay(120000));
            bool opened = task == studioStarted.Task;
            await Task.Delay(1500);
            DemoPage demoPage = DemoPage.Instance;
            DemoPage.SceneCensus sceneCensus = demoPage?.CensusForCheck();
            // Collecting again after finalizers reclaims what they released before memory is read.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            double item = ProcessMemory.Read().Item1;
            if (round == 1)
            {
                firstMemory = item;
                firstCensus = sceneCensus;
            }
            // A null census on either side fails.
            bool flag = sceneCensus != null && firstCensus != null && sceneCensus.Animated == firstCensus.Animated && sceneCensus.Static == firstCensus.Static && sceneCensus.Nodes == firstCensus.Nodes;
            // Example: 400 MB first, 560 MB now gives +160, which fails.
            bool judgement = (opened && flag) && item - firstMemory <= 150.0;
            UpJudge(judgement, $"U7 {round}/{count}：開いた {(opened ? "はい" : "120 秒で開かない")}・人数 {demoPage?.CrowdCountForCheck + 1}・{sceneCensus?.Key}（1 回目と{(flag ? "同じ" : "違う：" + firstCensus?.Key)}）・メモリ {item:0}MB（1 回目から {item - firstMemory:+0;-0}MB、+150 以内）");
            if (round == count || round == 1)
            {
                await SaveShot(demoPage?.Content, UpShotDir, $"u7_{round:00}");
            }
            // Timing starts before the back press.
            Stopwatch sw = Stopwatch.StartNew();
            demoPage?.PressBackHome();
            await UpSettleAsync($"U7 {round}/{count} 再生中に ←", begin, "home", sw);
        }
    }
}
