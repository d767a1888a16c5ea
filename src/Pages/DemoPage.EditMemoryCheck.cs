/*
 * Measures how much time and memory repeated motion-clip swaps cost in a freshly prepared scene.
 * It first copies a one-actor packaged scene into place, or builds a four-actor scene from a
 * template. It then opens the scene and waits for it to settle before taking a memory baseline.
 * Each step applies one edit through ApplyEditAsync and checks that the actor's runner holds a
 * matching segment. It then waits a frame, reads process memory and appends a tab-separated row.
 * The rows are written once after the loop, followed by a summary with the pass verdict.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using NorroRia.Motion;
using NorroRia.Utilities;
using Microsoft.Maui.Storage;

namespace NorroRia.Pages;

public partial class DemoPage
{
    // 置き直しを繰り返し、1 回ごとの時間とメモリを mem.tsv に書き、10 回までの増え方が出口に収まるかを記録する。
    // 環境変数 ATOI_EDIT_REPEAT で回数、ATOI_EDIT_CAST=4 で 4 人の場面にする。
    private async Task RunEditMemoryCheckAsync()
    {
        var inv = CultureInfo.InvariantCulture;
        // Unparsable, zero or negative values fall back to 10, so "25" gives 25 but "0" gives 10.
        int repeat = int.TryParse(Environment.GetEnvironmentVariable("ATOI_EDIT_REPEAT"), out var n) && n > 0 ? n : 10;
        // Only the exact string "4" selects the four-actor scene; any other value, including none,
        // gives one actor.
        int cast = Environment.GetEnvironmentVariable("ATOI_EDIT_CAST") == "4" ? 4 : 1;
        Log($"[EditMem] ===== 置き直しのメモリの確認 開始 =====（{cast} 人・{repeat} 回）");
        string outDir = FreshShotDirectory("atoi_demo_edit_mem");

        string sceneId;
        int entry;
        if (cast == 1)
        {
            sceneId = "f3m_self_intro";
            entry = 0;
            var dir = Path.GetDirectoryName(SceneFilePath(sceneId));
            // Removing the folder first makes every run start from the packaged copies rather than
            // a previously edited scene.
            if (Directory.Exists(dir)) Directory.Delete(dir!, true);
            Directory.CreateDirectory(dir!);
            foreach (var (source, name) in new[]
            {
                ("templates/self_intro/template.scene.json", "scene.json"),
                ("templates/self_intro/narration.wav", "narration.wav"),
            })
            {
                await using var input = await FileSystem.OpenAppPackageFileAsync(source);
                await using var output = File.Create(Path.Combine(dir!, name));
                await input.CopyToAsync(output);
            }
        }
        else
        {
            // Selects which full_body entry is replaced: index 1 here, index 0 in the one-actor
            // scene.
            entry = 1;
            var problems = new List<string>();
            var created = await SceneTemplate.CreateSceneAsync("idol_chorus", null, null, true, DateTime.Now, problems, null, null);
            if (created == null)
            {
                Log("[EditMem] ひな形から作れない: " + string.Join(" / ", problems));
                return;
            }
            sceneId = "f3m_idol";
            var dir = Path.GetDirectoryName(SceneFilePath(sceneId));
            // Directory.Move throws if the destination already exists, so any old folder is
            // removed first.
            if (Directory.Exists(dir)) Directory.Delete(dir!, true);
            Directory.Move(SceneTemplate.SceneDir(created), dir!);
        }

        _uiSceneId = sceneId;
        if (!await OpenSceneAsync(sceneId))
        {
            Log("[EditMem] 場面を開けなかった: " + StatusLabel.Text);
            return;
        }
        // Counts the main player plus every crowd member.
        int actors = 1 + _crowd.Count;
        Log($"[EditMem] 場面 {sceneId}：人物 {actors} 人・長さ {_player.LengthSeconds:0.00} 秒");
        if (actors != cast) Log($"[EditMem] NG 人物が {cast} 人でない（{actors} 人）");

        // The fixed delay and three frames let opening work finish, so the baseline excludes it.
        await Task.Delay(5000);
        await WaitFramesAsync(3, 3000);
        var (baseMb, basePeakMb) = ProcessMemory.Read();
        Log(string.Create(inv, $"[EditMem] 基準（開いて 5 秒の後・最初の操作の前）：いま {baseMb:0}MB・最大 {basePeakMb:0}MB"));

        var rows = new List<string>
        {
            "n\tactor\tmotion\taccepted\top_ms\tresolve_ms\tpose_table_ms\tprepare_ms\tapply_ms\tsave_ms\ttotal_ms\tframe_ms\tmem_mb\tpeak_mb\tdelta_mb\tproblems",
        };
        double maxMb = baseMb, earlyMaxMb = baseMb, lastMb = baseMb;
        int refused = 0;
        var total = Stopwatch.StartNew();
        for (int i = 1; i <= repeat; i++)
        {
            // Actors rotate and each pass flips the clip. With four actors, step 5 gives actor 0,
            // round 2, "clip_wave". With one actor, odd steps give "clip_wave" and even steps give
            // "idle".
            int actor = cast == 1 ? 0 : (i - 1) % cast;
            int round = cast == 1 ? i : (i - 1) / cast + 1;
            string motion = round % 2 == 1 ? (cast == 1 ? "clip_wave" : "idle") : (cast == 1 ? "idle" : "clip_wave");

            var outcome = await ApplyEditAsync(json => SceneEdit.Replace(json, actor, "full_body", entry, motion, _motions, _scene!.MorphNames));
            if (!outcome.Accepted) refused++;

            var frame = Stopwatch.StartNew();
            var times = SceneEdit.EntryTimes(_openSceneJson, actor, "full_body");
            // If the entry index is past the resolved times, start is null and the bar marker
            // lookup below is tried.
            double? start = entry < times.Count ? times[entry] : null;
            if (start is null && _player.Source.Song is { } song)
            {
                var options = new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
                // The start is the marker "{AudioId}/bar{n}" plus offset_s, which defaults to 0.
                // For example, a bar marker at 6.0 s with offset 0.25 gives 6.25 s.
                if (JsonNode.Parse(_openSceneJson, null, options)?["actors"]?[actor]?["tracks"]?["full_body"]?[entry]?["at"] is JsonObject at
                    && at["bar"] is { } bar
                    && _player.Source.Markers.TryGetValue($"{song.AudioId}/bar{bar.GetValue<int>()}", out var barSeconds))
                {
                    start = barSeconds + (at["offset_s"]?.GetValue<double>() ?? 0d);
                }
            }

            string actorId = _player.Source.Actors[actor].Id;
            // Actor 0 is driven by the main player, and the others are found in the crowd by id. A
            // missing match leaves runner null, so placed is false.
            var runner = actor == 0 ? _player : _crowd.FirstOrDefault(x => x.Id == actorId)?.Player;
            // A segment counts only if it has the new motion and starts within 1 ms of the
            // expected time.
            bool placed = runner != null && start is double a0
                && runner.Segments.Any(s => s.Motion == motion && Math.Abs(s.Start - a0) < 1e-3);
            // An edit that was accepted but has no matching segment is counted as refused, which
            // makes the final verdict NG.
            if (outcome.Accepted && !placed)
            {
                refused++;
                Log($"[EditMem] NG {i} 回目：{actorId} の実行器に {motion}（{start:0.00} 秒から）の区間が無い");
            }
            // The clock only jumps when the edit was accepted and a start time is known.
            if (outcome.Accepted && start is double jump) JumpEditClock(jump);

            await WaitFramesAsync(1, 3000);
            // This time spans the segment check, the clock jump and one frame wait.
            double frameMs = frame.Elapsed.TotalMilliseconds;
            var (mb, peakMb) = ProcessMemory.Read();
            maxMb = Math.Max(maxMb, mb);
            lastMb = mb;
            // Only the first ten steps feed the pass limit; later growth only shows in maxMb and
            // lastMb.
            if (i <= 10) earlyMaxMb = Math.Max(earlyMaxMb, mb);

            var timing = outcome.Timing;
            // A refusal message takes precedence over the problems list.
            string problemText = outcome.Refusal ?? string.Join(" / ", outcome.Problems);
            rows.Add(string.Join('\t',
                i.ToString(inv),
                $"a{actor + 1}",
                motion,
                outcome.Accepted ? "1" : "0",
                timing.OpMs.ToString("0.0", inv),
                timing.ResolveMs.ToString("0.0", inv),
                timing.PoseTableMs.ToString("0.0", inv),
                timing.PrepareMs.ToString("0.0", inv),
                timing.ApplyMs.ToString("0.0", inv),
                timing.SaveMs.ToString("0.0", inv),
                timing.TotalMs.ToString("0.0", inv),
                frameMs.ToString("0.0", inv),
                mb.ToString("0", inv),
                peakMb.ToString("0", inv),
                (mb - baseMb).ToString("0", inv),
                problemText));

            // Logs the first ten steps, every tenth step after that, and every refused edit.
            if (i <= 10 || i % 10 == 0 || !outcome.Accepted)
            {
                Log(string.Create(inv,
                    $"[EditMem] {i} 回目 a{actor + 1} → {motion}：{(outcome.Accepted ? "受け入れた" : "NG 置かない")}・計 {timing.TotalMs:0.0}ms（解き直し {timing.ResolveMs:0.0}・姿勢の表 {timing.PoseTableMs:0.0}・載せ直し {timing.PrepareMs:0.0}）・1 コマ {frameMs:0.0}ms・いま {mb:0}MB（基準から {mb - baseMb:+0;-0}）{(problemText.Length > 0 ? "・" + problemText : "")}"));
            }
        }

        // Rows are only written after the loop, so an exception mid-run leaves no file.
        await File.WriteAllLinesAsync(Path.Combine(outDir, "mem.tsv"), rows);
        double processPeakMb = ProcessMemory.Read().Item2;
        // OK requires early growth of at most 100 MB and zero refusals. For example, a 400 MB
        // baseline with a 480 MB early max passes.
        Log(string.Create(inv,
            $"[EditMem] まとめ：{cast} 人・{repeat} 回・受け入れない {refused} 回・{total.Elapsed.TotalSeconds:0.0} 秒・基準 {baseMb:0}MB・10 回までの最大 {earlyMaxMb:0}MB（{earlyMaxMb - baseMb:+0;-0}）・全部の最大 {maxMb:0}MB（{maxMb - baseMb:+0;-0}）・最後 {lastMb:0}MB（{lastMb - baseMb:+0;-0}）・プロセスの最大 {processPeakMb:0}MB・出口（10 回で +100MB 以内）{(earlyMaxMb - baseMb <= 100d && refused == 0 ? "OK" : "NG")}"));
        Log("[EditMem] 出力 " + outDir);
    }
}
