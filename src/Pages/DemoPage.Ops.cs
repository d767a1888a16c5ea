/*
 * Times one styling operation at a time against the shared `page` state. Each op method returns
 * (ok, body) for `RunOpAsync`, which reads memory, resets the frame-gap counters, starts span
 * recording, runs the op and then waits for two more frames. It then logs duration, stalls and
 * spans, appends an `OpRow` to `rows` and can save screenshots. `RunOpAsync` only resets and reads
 * `_opsFrames`, `_opsMaxGapMs` and `_opsGaps`.
 */
using System.Diagnostics;
using NorroRia.Rbfx;
using NorroRia.Utilities;

namespace NorroRia.Pages;

public partial class DemoPage
{
    private sealed partial class OpsRun
    {
        internal async Task<(bool ok, string body)> OpenSceneOpAsync()
            => (await page.OpenSceneAsync(null),
                $"{page._openSceneId}・{page.ModeLabel}・衣服 {string.Join("+", page._garments)}");

        /// <summary>
        /// Concatenates positions in garment order, and a garment returning null adds nothing.
        /// </summary>
        internal float[] GarmentPositions()
            => page._garments.SelectMany(g => page._scene.LiveGarmentPositions(g) ?? Array.Empty<float>()).ToArray();

        internal async Task<(bool ok, string body)> SwitchColorsOpAsync(IReadOnlyDictionary<string, (float, float, float)> colors)
        {
            // Reads positions before the switch and again 50 ms after it, then appends the `DescribeMove`
            // result for both arrays to the body.
            var before = GarmentPositions();
            var (ok, body) = page.SwitchGarmentColors(colors);
            await Task.Delay(50);
            return (ok, string.Concat(body, "・", DescribeMove(before, GarmentPositions())));
        }

        /// <summary>
        /// Returns a one-based index, so 0 means no file name contains the trimmed text; a match at
        /// position 2 gives 3.
        /// </summary>
        internal int WigIndexOf(string n)
            => Array.FindIndex(page._wigFiles, f => Path.GetFileNameWithoutExtension(f).Contains(n.Trim())) + 1;

        internal Task<(bool ok, string body)> HairColorOpAsync()
        {
            // Uses fixed level 10 and tone 7, and the body is always the same label.
            var (r, g, b) = HairColorScale.FromLevelTone(10f, 7);
            return Task.FromResult((WigAttacher.SetHairColor(page._scene.WigMaterial, r, g, b, Log), "HairTargetHSV"));
        }

        internal bool HasDefinition(string id)
            => page._catalog?.DefinitionOf(id) is not null;

        internal async Task<(bool ok, string body)> MakeupOpAsync()
        {
            // Reapplies the current makeup index with the flag true and drops the middle result.
            var (ok, _, body) = await page.SwitchMakeupAsync(page._makeupIndex, true);
            return (ok, body);
        }

        internal async Task<OpRow> RunOpAsync(Func<Task<(bool ok, string body)>> op, string kind, string name, string condition)
        {
            await Task.Delay(512);
            var (memBefore, _) = ProcessMemory.Read();
            // Reset before the op so the stall and gap figures cover only this run.
            page._opsMaxGapMs = 0;
            page._opsLastFrameTs = Stopwatch.GetTimestamp();
            page._opsGaps.Clear();
            OpSpans.Start();
            var sw = Stopwatch.StartNew();

            (bool ok, string body) result;
            try
            {
                // A thrown exception becomes a failed result carrying its message, so a row is
                // still recorded.
                result = await op();
            }
            catch (Exception ex)
            {
                result = (false, ex.Message);
            }

            var opMs = sw.Elapsed.TotalMilliseconds;
            var spans = OpSpans.Stop();
            var frames = page._opsFrames;
            // Polls every 2 ms until two frames pass the count taken at op end, giving up 5000 ms
            // after opMs, so `shownMs` includes this wait.
            while (page._opsFrames < frames + 2 && sw.Elapsed.TotalMilliseconds < opMs + 5000)
                await Task.Delay(2);

            var shownMs = sw.Elapsed.TotalMilliseconds;
            var maxStall = page._opsMaxGapMs;
            var (memAfter, memPeak) = ProcessMemory.Read();
            var top = string.Join("・", OpSpans.Totals(spans, 0).Select(t => $"{t.Item1} {t.Item2:0}ms×{t.Item3}"));
            // Without those two frames the row is NG even if the op succeeded, and the body gets a
            // prefixed note.
            var drawn = page._opsFrames >= frames + 2;
            if (!drawn)
                result.body = "**描画が止まっていた（数えない）**／" + result.body;

            var row = new OpRow(kind, name, condition, result.ok & drawn, opMs, shownMs, maxStall,
                memBefore, memAfter, memPeak, top, result.body);
            Log($"[Ops] {kind}｜{name}（{condition}）：{(result.ok ? "OK" : "NG")} 操作 {opMs:0}ms・画面に出るまで {shownMs:0}ms・最長の止まり {maxStall:0}ms・メモリ {memBefore:0}→{memAfter:0}MB（最大 {memPeak:0}）／{result.body}");
            foreach (var line in OpSpans.Describe(spans))
                Log("[Ops]    " + line);
            // Logs the five longest gaps; end 900 and length 200 give 700 to 900, and spans are
            // looked up at 800.
            foreach (var (end, length) in page._opsGaps.OrderByDescending(g => g.Item2).Take(5))
                Log($"[Ops]    止まり {length:0}ms（{end - length:0}〜{end:0}ms）：{OpSpans.Covering(spans, end - length / 2)}");
            if (page._opsGaps.Count > 0)
                Log($"[Ops]    止まり 100ms 超 {page._opsGaps.Count} 回・合計 {page._opsGaps.Sum(g => g.Item2):0}ms");

            rows.Add(row);
            if (shots)
            {
                // Non-alphanumeric characters become underscores, and the prefix adds the
                // two-digit row count, as in "03_wig_Long_1".
                var slug = string.Concat(name.Select(c => char.IsLetterOrDigit(c) ? c : '_'));
                var prefix = $"{rows.Count:00}_{kind}_{slug}";
                await page.SaveShotAsync(dir, prefix + "_full", "full_body", 0f, 0f);
                // These kinds also get front and 90-degree side upper-body shots.
                if (kind is "face" or "makeup" or "wig" or "item" or "color")
                {
                    await page.SaveShotAsync(dir, prefix + "_upper", "upper_body", 0f, 0f);
                    await page.SaveShotAsync(dir, prefix + "_side", "upper_body", 90f, 0f);
                }
                // Returns the framing to full body after the shots.
                page.FrameCut("full_body", 0f, 0f);
            }
            return row;
        }
    }
}
