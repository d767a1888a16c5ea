/*
 * Runs a developer check that replays recorded script-to-scene cases through PresScript and
 * compares each result with its recorded answer. It reads every *.case.json in the cases folder in
 * ordinal order, re-extracts the script from any recorded answer text, then converts the script
 * against its base set and compares problems, notes and the canonical scene. Set info is loaded
 * once per distinct set and override pair and cached. Every line goes to the debug output and to a
 * report buffer, which is written to report.txt, followed by done.txt to mark the run as finished.
 */
using NorroRia.Localization;
using NorroRia.Motion;
using System.Text;
using System.Text.Json.Nodes;

namespace NorroRia.Pages;

public partial class DemoPage
{
    // ── 台本の確かめ──答えの記録と付き合わせる ──

    private static async Task RunScriptCheckAsync()
    {
        string root = VvCheckRoot("pres_script");
        var report = new StringBuilder();
        // ok and ng count single checks; per-case results go to same and diff and are only added
        // in after the loop.
        int ok = 0, ng = 0;
        void Say(string t)
        {
            report.AppendLine(t);
            System.Diagnostics.Debug.WriteLine(t);
        }
        void Check(bool good, string what)
        {
            if (!good) { Say($"NG {what}"); ng++; }
            else { Say($"OK {what}"); ok++; }
        }
        try
        {
            // ── 答え——問い（台本）と節の記録 ──
            string cases = Path.Combine(root, "cases");
            // A missing cases folder gives an empty list instead of throwing, which later becomes
            // one NG check.
            var files = Directory.Exists(cases)
                ? Directory.GetFiles(cases, "*.case.json").OrderBy(x => x, StringComparer.Ordinal).ToList()
                : new List<string>();
            Say($"答え {files.Count} 個（{cases}）");
            // 写しの基にする材料（base.scene.json）は台本の一部——アプリの中の同梱のひな形と
            // 1 バイトまで合うこと。
            string baseText = await PresScript.ReadBundledBaseAsync();
            string baseFile = Path.Combine(cases, "base.scene.json");
            // If the base file is absent, no check is counted at all.
            if (File.Exists(baseFile)) Check(baseText == await File.ReadAllTextAsync(baseFile),
                "同梱のひな形が Tools/StageSet/scripts/pres_base/base.scene.json と同じ");
            // The key is the JSON text of set and set_overrides, so cases sharing both reuse one
            // SetInfo; a null result is cached too, so its note appears only on the first case
            // with that key.
            var sets = new Dictionary<string, PresScript.SetInfo?>(StringComparer.Ordinal);
            int same = 0, diff = 0;
            var swAll = System.Diagnostics.Stopwatch.StartNew();
            double convertMs = 0;
            foreach (var file in files)
            {
                string text = await File.ReadAllTextAsync(file);
                JsonObject root2 = JsonNode.Parse(text)!.AsObject();
                string name = root2["name"]!.GetValue<string>();
                var problems = new List<string>();
                // 答えの問い——問いの答えの文から台本を取り出し、how・error・台本が記録と合うかを
                // 確かめる。取り出した台本が違えば台本の話として記録する。
                JsonNode? wantText = root2["script"];
                // With answer text, the script comes from parsing it; a non-null Error clears
                // wantText so no conversion runs for that case.
                if (root2["answer_text"] is JsonValue ansVal)
                {
                    var ans = PresScript.LoadAnswer(ansVal.GetValue<string>(), "<台本>");
                    if (Q(root2["how"]) != ans.How) problems.Add($"how「{ans.How}」≠「{Q(root2["how"])}」");
                    if (Q(root2["error"]) != ans.Error) problems.Add($"error「{ans.Error}」≠「{Q(root2["error"])}」");
                    if (Canon(ans.Script) != Canon(wantText)) problems.Add("取り出した台本が違う：" + T(Canon(ans.Script)));
                    wantText = ans.Error == null ? ans.Script : null;
                }
                if (wantText is JsonObject script && root2["base"] is JsonObject baseNode)
                {
                    // A missing part adds nothing, so a base with only set gives a key like
                    // "{…}|".
                    string key = baseNode["set"]?.ToJsonString()
                        + "|" + baseNode["set_overrides"]?.ToJsonString();
                    if (!sets.TryGetValue(key, out var setInfo))
                    {
                        var (info, note) = await PresScript.LoadSetInfoAsync(baseNode);
                        if (note != null) problems.Add("セット：" + note);
                        sets[key] = setInfo = info;
                    }
                    if (setInfo != null)
                    {
                        JsonValue? pagesNode = root2["pages"] as JsonValue;
                        int? pages = pagesNode == null ? null : pagesNode.GetValue<int>();
                        // Only the Convert call adds to convertMs; swAll also covers reading and
                        // comparing.
                        var t0 = swAll.Elapsed;
                        JsonObject? vdObj = root2["videos"] as JsonObject;
                        Dictionary<string, double>? videoDur = vdObj == null ? null
                            : vdObj.ToDictionary(kv => kv.Key, kv => kv.Value!.GetValue<double>());
                        PresScript.Result mine = PresScript.Convert(
                            (JsonObject)script.DeepClone(), (JsonObject)baseNode.DeepClone(), setInfo, pages, videoDur);
                        convertMs += (swAll.Elapsed - t0).TotalMilliseconds;
                        // A case with a base must hold problems and notes arrays; if one is
                        // missing, the null-forgiving Select throws and the outer catch ends the
                        // run.
                        var pythonProblems = (root2["problems"] as JsonArray)!.Select(x => x!.GetValue<string>()).ToList();
                        var pythonNotes = (root2["notes"] as JsonArray)!.Select(x => x!.GetValue<string>()).ToList();
                        // Both lists must match in content and in order.
                        if (!pythonProblems.SequenceEqual(mine.Problems))
                            problems.Add($"問題 C# [{string.Join(" / ", mine.Problems)}] ≠ Python [{string.Join(" / ", pythonProblems)}]");
                        if (!pythonNotes.SequenceEqual(mine.Notes))
                            problems.Add($"注 C# [{string.Join(" / ", mine.Notes)}] ≠ Python [{string.Join(" / ", pythonNotes)}]");
                        string a = Canon(mine.Scene), b = Canon(root2["scene"]);
                        // Shorten cuts the two canonical texts down for the report line.
                        if (a != b) problems.Add($"場面が違う：{Shorten(a, b)}");
                        // Only cases named with this prefix get the parse check and summary
                        // counts, which go straight into ok and ng.
                        if (mine.Scene != null && name.StartsWith("壊していない", StringComparison.Ordinal))
                        {
                            string outText = PresScript.SceneFileText(mine.Scene, "answer_claude.md", "経費の申請のしかた");
                            try { var s = ScenePlayer.Parse(outText);
                                Check(true, $"写した場面を ScenePlayer.Parse で読めた（スライド {s.Slides?.Count ?? 0} 枚）"); }
                            catch (Exception ex) { Check(false, "写した場面を ScenePlayer.Parse で読めない：" + ex.Message); }
                            var (my, pg, turn, stop, beh, look, cam) = PresScript.Summary(mine.Scene);
                            Say($"   数：台詞 {my} 行・スライド {pg} 枚（めくり：{turn}、待つ所 {stop}）・指す {beh}・視線 {look}・カメラ {cam}");
                        }
                    }
                }
                else if (wantText != null && root2["error"] == null && root2["answer_text"] == null)
                    problems.Add("ひな形が無い");
                // Each case adds exactly one to same or diff; any problem at all makes it a
                // difference.
                if (problems.Count == 0) same++; else diff++;
                Say($"{(problems.Count == 0 ? "OK" : "NG")} {Path.GetFileName(file)} {name}{(problems.Count == 0 ? "" : "：" + string.Join("・", problems))}");
            }
            // An empty case set fails the run, so a missing dump cannot pass as OK.
            if (files.Count == 0) Check(false, "答えが無い（check_script_v3.py --dump を先に）");
            ok += same; ng += diff;
            Say(FormattableString.Invariant($"── 全部で {files.Count} 個：同じ {same}・違う {diff}（写し {convertMs:0.0}ms・全体 {swAll.Elapsed.TotalMilliseconds:0}ms）"));
        }
        catch (Exception ex)
        {
            // An exception, such as malformed case JSON, stops the loop; same and diff counted so
            // far are not added, because the line that adds them is skipped.
            Check(false, $"確かめが落ちた {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
        }
        Say($"OK {ok}・NG {ng}");
        Say(ng == 0 ? "結果 OK" : "結果 NG");
        // The folder may not exist yet when no cases were found, so it is created before writing.
        Directory.CreateDirectory(root);
        await File.WriteAllTextAsync(Path.Combine(root, "report.txt"), report.ToString());
        // done.txt is written after report.txt, so its presence means the report is complete; the
        // value is local time in round-trip format.
        await File.WriteAllTextAsync(Path.Combine(root, "done.txt"), DateTime.Now.ToString("O"));
    }
}
