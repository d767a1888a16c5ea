/*
 * Opens the scene named by ATOI_SCENE, or the default, and evaluates the main player plus each
 * distinct crowd player at every 0.01 s step for both lead offsets. Each time is evaluated
 * forward, then again in reverse, and mismatches are counted. The first-pass weights go to
 * morphs.csv before the viseme and save checks run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NorroRia.Motion;
using NorroRia.Rbfx;

namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
    /// <summary>口の形のトラックの中身を書き出して確かめる。</summary>
    private async Task LipDumpAsync()
    {
        Log("[LipDump] ===== 口のトラックの書き出し 開始 =====");
        try
        {
            // 主人公に加えて、群衆の役者も同じように並べる。
            var sceneEnv = Environment.GetEnvironmentVariable("ATOI_SCENE");
            var scene = sceneEnv is { Length: > 0 } ? sceneEnv : "idol_chorus";
            var sw = Stopwatch.StartNew();
            if (!await OpenSceneAsync(scene) || _player == null) { Log($"[LipDump] 場面を開けなかった: {StatusLabel.Text}"); return; }
            Log($"[LipDump] 場面を開いた {sw.Elapsed.TotalSeconds:0.0}秒");

            var actors = new List<ScenePlayer> { _player };
            // ReferenceEquals drops the main player if the crowd also holds it, so no actor is
            // sampled twice.
            actors.AddRange(_crowd.Select(c => c.Player).Where(p => !ReferenceEquals(p, _player)));

            var envDir = Environment.GetEnvironmentVariable("ATOI_LIPDUMP_OUT");
            var outDir = envDir is { Length: > 0 } ? Directory.CreateDirectory(envDir).FullName : FreshShotDirectory("atoi_demo_lipdump");
            var inv = CultureInfo.InvariantCulture;

            // 0 秒を含めて 0.01 刻み
            const double step = 0.01;
            // The epsilon keeps a length such as 2.0 s from flooring to 199. The count is 200 + 1
            // = 201, covering both 0 and the end.
            var count = (int)Math.Floor(_player.LengthSeconds / step + 1e-9) + 1;
            var deltaSettings = new[] { 0.0, 1.0 / 30 };
            var csv = new List<string> { "actor,t_s,lead_s,morph,weight" };
            long changed = 0, comparisons = 0;
            foreach (var p in actors)
            {
                foreach (var lead in deltaSettings)
                {
                    // 同じ時刻を逆順でもう一度評価して、重みが同じに返るかを数える。
                    var first = new Dictionary<string, double>[count];
                    for (var i = 0; i < count; i++)
                        first[i] = new Dictionary<string, double>(p.Evaluate(i * step, lead).Morphs, StringComparer.Ordinal);
                    // Reverse order means each time is reached after different prior evaluations,
                    // which exposes any dependence on evaluation history.
                    for (var i = count - 1; i >= 0; i--)
                    {
                        var second = p.Evaluate(i * step, lead).Morphs;
                        foreach (var (morph, weight) in first[i])
                        {
                            comparisons++;
                            // Comparing raw bits treats NaN as equal to itself and 0.0 as
                            // different from -0.0. A morph missing from the second pass counts as
                            // a change.
                            if (!second.TryGetValue(morph, out var b) || BitConverter.DoubleToInt64Bits(b) != BitConverter.DoubleToInt64Bits(weight)) changed++;
                        }
                        // Morphs that appear only in the second pass are caught only here, as one
                        // change per time.
                        if (second.Count != first[i].Count) changed++;
                    }
                    // Ordinal key order and the "R" format make rows stable and round-trippable.
                    for (var i = 0; i < count; i++)
                        foreach (var (morph, weight) in first[i].OrderBy(x => x.Key, StringComparer.Ordinal))
                            csv.Add($"{p.ActorId},{(i * step).ToString("0.00", inv)},{lead.ToString("0.0000", inv)},{morph},{weight.ToString("R", inv)}");
                }
            }
            await File.WriteAllLinesAsync(Path.Combine(outDir, "morphs.csv"), csv);
            // Subtracting one excludes the header row.
            Log($"[LipDump] {actors.Count} 人 × {count} 時刻 × 前倒し {deltaSettings.Length} つ：重み {comparisons} 個、2 回目との差 {changed}（0 が出口）。{outDir}/morphs.csv（{csv.Count - 1} 行）");
            // The follow-ups run only after the CSV is written. An exception anywhere skips the
            // rest and is logged below.
            await LipDumpVisemesAsync(outDir, actors);
            await LipDumpSaveCheckAsync(scene);
        }
        catch (Exception ex)
        {
            Log($"[LipDump] 例外: {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
        }
        finally { Log("[LipDump] ===== 口のトラックの書き出し 終了 ====="); }
    }
}
