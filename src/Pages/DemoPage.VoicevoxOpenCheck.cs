/*
 * Runs a scripted self-check of opening scenes that need speech synthesis, writing OK/NG lines to
 * a report. It reads scene.json, writes variants of it as test scenes and opens them in turn. The
 * cases cover a first synthesis, a reopen, a deleted WAV, a changed style, an edited line, an
 * Azure voice, a missing engine, an unknown speaker, and opening another scene mid-synthesis. A
 * background loop started before the cases tracks the longest UI-thread stall and each change of
 * the status label. The report and a completion marker are written after cleanup, even when a case
 * throws.
 */
using System.Diagnostics;
using System.Text;
using static NorroRia.Audio.VoicevoxCore;
using NorroRia.Motion;
using NorroRia.Studio;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Storage;
namespace NorroRia.Pages;

public partial class DemoPage
{

    private async Task VoicevoxOpenCheckAsync()
    {
        string root = VvCheckRoot("vv_t2");
        var report = new StringBuilder();
        int ng = 0;
        // Each failed expectation adds one to ng, and the same "OK  " or "NG  " line goes to both
        // the report and the log.
        void Check(bool ok, string what) { if (!ok) ++ng; report.AppendLine((ok ? "OK  " : "NG  ") + what); Log("[VvOpen] " + (ok ? "OK  " : "NG  ") + what); }

        // いちばん長い空白（ミリ秒）
        double maxGapMs = 0;

        Log("[VvOpen] UI スレッドで始めた：" + MainThread.IsMainThread);
        // BeatAsync loops while beating is true, and it keeps appending to shown.
        var beating = true;
        var shown = new List<string>();
        // The loop is started without awaiting so it runs alongside the cases, and the finally
        // block awaits it.
        var beat = BeatAsync();

        try
        {
            DeleteTestScenes();

            // These options let scene.json contain comments and trailing commas.
            var options = new System.Text.Json.JsonDocumentOptions { CommentHandling = System.Text.Json.JsonCommentHandling.Skip, AllowTrailingCommas = true };
            var scene = System.Text.Json.Nodes.JsonNode.Parse(await System.IO.File.ReadAllTextAsync(System.IO.Path.Combine(root, "scene.json"))!, null, options);
            // The real finder is kept so case 6 can put it back after replacing it.
            var findReal = _findVoicevox;
            WriteScene("vvt2_a", scene);

            // 1. speech/ が空（同梱の照合ファイルを除く）→ 合成して開く
            var open1 = await OpenVvAsync("vvt2_a", "1. speech/ が空");
            Check(open1.Ok && open1.Runs == 1 && _openSceneId == "vvt2_a", "speech/ が空の場面が合成されて開いた");
            Check(_openSceneJson?.Contains("speech/speech.", StringComparison.Ordinal) ?? false, "開いた場面に合成の結果が入った");
            Check(SpeechFiles("vvt2_a", "*.speech.json").Count == 1 && SpeechFiles("vvt2_a", "*.wav").Count == 1 && SpeechFiles("vvt2_a", "*.visemes.json").Count == 1, "3 つのファイルが 1 組");
            Check(SpeechFiles("vvt2_a", "*.tmp").Count == 0, "書きかけのファイルが残っていない");
            // The progress check needs at least two distinct statuses, one of them at sentence 2
            // of 3.
            Check(shown.Count >= 2 && shown.Any(s => s == "台詞を合成中 2／3 文"), "進み具合が状態の表示に出た");

            // 2. もう一度開く → 合成しない・出来たものはそのまま
            string wav = SpeechFiles("vvt2_a", "*.wav")[0];
            // The write time proves that the second open leaves the WAV untouched.
            var written = System.IO.File.GetLastWriteTimeUtc(wav);
            var open2 = await OpenVvAsync("vvt2_a", "2. もう一度");
            Check(open2.Ok && open2.Runs == 0, "もう一度開いても合成しない");
            Check(System.IO.File.GetLastWriteTimeUtc(wav) == written, "WAV を書き直していない");

            // 2b. WAV が無い → 作り直して開く
            System.IO.File.Delete(wav);
            var open2b = await OpenVvAsync("vvt2_a", "2b. WAV を消した");
            // The same WAV path must exist again, still with only one speech.json.
            Check(open2b.Ok && open2b.Runs == 1 && System.IO.File.Exists(wav) && SpeechFiles("vvt2_a", "*.speech.json").Count == 1, "WAV が無ければ作り直して開いた");

            // 3. 別の voice にする
            FirstActorVoice(scene)["style"] = "ノーマル";
            WriteScene("vvt2_a", scene);
            var open3 = await OpenVvAsync("vvt2_a", "3. voice を替えた");
            // A new style gives a second result set, so the speech.json count goes from 1 to 2.
            Check(open3.Ok && open3.Runs == 1 && SpeechFiles("vvt2_a", "*.speech.json").Count == 2, "voice を替えると別の結果を作って開いた");

            // 4. 文だけ直す → 作り直して開く
            string meta = SpeechFiles("vvt2_a", "*.speech.json").Where(p => System.IO.File.ReadAllText(p).Contains("\"ノーマル\"", StringComparison.Ordinal)).Single();
            // Single throws unless exactly one result mentions the new style, and rowBefore is
            // kept to compare after the text edit.
            string rowBefore = SecondLineJson(meta);
            FirstAudioScript(scene)[1]!["text"] = "もう少しだけ、私の話を聞いてもらえますか？";
            WriteScene("vvt2_a", scene);
            string wavName = System.Text.Json.Nodes.JsonNode.Parse(System.IO.File.ReadAllText(meta))!["wav"]?.GetValue<string>() ?? "";
            Log($"[VvOpen] ── 4 の前：開いている場面「{_openSceneId}」・鳴らす部品 {(_audio == null ? "なし" : $"あり（鳴っている {_audio.IsPlaying}）")}・録音 {_audioClip?.File}・上書きする WAV {wavName}・音を切る {AudioMuted}");
            var open4 = await OpenVvAsync("vvt2_a", "4. 文を直した");
            // The count stays at 2 because the edited text replaces that result instead of adding
            // one.
            Check(open4.Ok && open4.Runs == 1 && SpeechFiles("vvt2_a", "*.speech.json").Count == 2, "文を直すと作り直して開いた（結果の数は増えない）");
            string rowAfter = SecondLineJson(meta);
            var declAfter = System.Text.Json.Nodes.JsonNode.Parse(rowAfter)!;
            // The changed row must start with the new text and have a different end value.
            Check(rowAfter != rowBefore && declAfter["text"]!.GetValue<string>().StartsWith("もう少しだけ", StringComparison.Ordinal) && declAfter["end"]!.GetValue<double>() != System.Text.Json.Nodes.JsonNode.Parse(rowBefore)!["end"]!.GetValue<double>(), "直した文の長さに合わせて時間割を組み直している");
            // This is the baseline for checking that the failed open in case 7 adds no result.
            int resultsNow = SpeechFiles("vvt2_a", "*.speech.json").Count;

            // 5. Azure の声 → 合成しない・合成に必要なものが無いと説明する
            var azure = scene!.DeepClone();
            // The clone replaces the whole voice of the first actor, so scene itself keeps its
            // VOICEVOX voice.
            azure["actors"]![0]!["voice"] = new System.Text.Json.Nodes.JsonObject { ["engine"] = "azure", ["name"] = "ja-JP-AoiNeural", ["speed"] = 1.0 };
            WriteScene("vvt2_a", azure);
            var open5 = await OpenVvAsync("vvt2_a", "5. Azure の声");
            Check(!open5.Ok && open5.Runs == 0 && StatusLabel.Text.Contains("この voice の合成結果", StringComparison.Ordinal), "Azure の声は合成せず今の問題が出た");

            // 6. VOICEVOX の部品が無い
            var noPart = scene.DeepClone();
            FirstActorVoice(noPart)["style"] = "ささやき";
            WriteScene("vvt2_a", noPart);
            // The finder now returns null, and the finally block restores it even if the open
            // throws.
            _findVoicevox = () => null;
            try
            {
                var open6 = await OpenVvAsync("vvt2_a", "6. 部品が無い");
                Check(!open6.Ok && open6.Runs == 0 && StatusLabel.Text.Contains("この voice の合成結果", StringComparison.Ordinal), "部品が無いときは合成せず今の問題が出た");
            }
            finally { _findVoicevox = findReal; }

            // 7. 話者が同梱に無い → 問題が出て開かない
            var badSpeaker = scene.DeepClone();
            FirstActorVoice(badSpeaker)["speaker"] = "同梱に無い話者";
            WriteScene("vvt2_a", badSpeaker);
            var open7 = await OpenVvAsync("vvt2_a", "7. 同梱に無い話者");
            // Runs is 1 here because synthesis is attempted before it fails.
            Check(!open7.Ok && open7.Runs == 1 && StatusLabel.Text.Contains("台詞を合成できなかった", StringComparison.Ordinal), "同梱に無い話者は問題が出て開かない");
            Check(SpeechFiles("vvt2_a", "*.speech.json").Count == resultsNow, "失敗で結果が増えていない");

            // 8. 合成の途中で別の場面を開く → 中断して後の場面を開く
            WriteScene("vvt2_a", scene);
            var longScene = scene.DeepClone();
            var longBeats = FirstAudioScript(longScene);
            // The loop adds lines s4 to s8, five in all, so 3 + 5 = 8 and progress reads 2／8.
            for (int i = 4; i <= 8; i++) longBeats.Add(new System.Text.Json.Nodes.JsonObject { ["id"] = $"s{i}", ["actor"] = "a1", ["text"] = $"これは途中で止める確かめのための、{i} 番目の長い文です。" });
            WriteScene("vvt2_stop", longScene);
            int runsBefore = _speechSynthRuns;
            maxGapMs = 0; shown.Clear();
            // This open is not awaited so that another scene can be opened while it is
            // synthesizing.
            var stopped = OpenSceneAsync("vvt2_stop");
            // Polls every 5 ms, up to 6000 times, until the long scene reaches its second
            // sentence.
            for (int w = 0; w < 6000 && StatusLabel.Text != "台詞を合成中 2／8 文"; w++) await Task.Delay(5);
            Check(StatusLabel.Text == "台詞を合成中 2／8 文", "止める場面が 2 文目まで進んだ");
            {
                var sw = Stopwatch.StartNew();
                bool openedOther = await OpenSceneAsync("vvt2_a");
                bool stoppedOpened = await stopped;
                Log($"[VvOpen] ── 8. 合成の途中で別の場面：後の場面 {openedOther}・前の場面 {stoppedOpened}・{sw.ElapsedMilliseconds}ms・状態「{StatusLabel.Text}」");
                Check(openedOther && _openSceneId == "vvt2_a" && (StatusLabel.Text.Contains("場面「vvt2_a」を開いた", StringComparison.Ordinal) || StatusLabel.Text.Contains("作品「vvt2_a」を開いた", StringComparison.Ordinal)), "後から開いた場面が開いた");
                // The +1 allows only the interrupted run, so opening vvt2_a must not synthesize.
                Check(!stoppedOpened && _speechSynthRuns == runsBefore + 1, "前の場面は開かず、合成も増えていない");
                // The interrupted scene must leave no files at all, temporary ones included.
                Check(SpeechFiles("vvt2_stop", "*").Count == 0, "前の場面の結果は何も書かれていない");
                Check(OpenSceneButton.IsEnabled, "「開く」ボタンが戻った");
            }

            // 9. 止めた場面を開き直す → 合成して開く
            var open9 = await OpenVvAsync("vvt2_stop", "9. 止めた場面を開き直す");
            Check(open9.Ok && open9.Runs == 1 && SpeechFiles("vvt2_stop", "*.speech.json").Count == 1, "止めた場面を開き直すと合成して開いた");

            Log(ng == 0 ? "[VvOpen] 結果 OK" : $"[VvOpen] 結果 NG {ng} 件");
        }
        catch (Exception e) { Log("[VvOpen] 結果 NG 例外 " + e); }
        finally
        {
            // The loop is stopped and awaited before cleanup, and a cleanup failure is logged
            // rather than thrown.
            beating = false;
            await beat;
            try { DeleteTestScenes(); } catch (Exception e) { Log("[VvOpen] 後片付けに失敗 " + e.Message); }
        }
        System.IO.File.WriteAllText(System.IO.Path.Combine(root, "report.txt"), report.ToString());
        // The "O" format writes a round-trip timestamp as the completion marker.
        System.IO.File.WriteAllText(System.IO.Path.Combine(root, "done.txt"), DateTime.Now.ToString("O"));

        // UI スレッドの空白と状態の表示の移り変わりを、止めるまで見張る
        async Task BeatAsync()
        {
            var sw = Stopwatch.StartNew();
            while (beating)
            {
                double before = sw.Elapsed.TotalMilliseconds;
                await Task.Delay(10);
                // This records how far each 10 ms delay overran; a wait that returns after 35 ms
                // records 25 ms.
                maxGapMs = Math.Max(maxGapMs, sw.Elapsed.TotalMilliseconds - before - 10);
                string text = StatusLabel.Text ?? "";
                // Only changes are kept, so a status that stays the same across samples appears
                // once, and a null label counts as "".
                if (shown.Count == 0 || shown[^1] != text) shown.Add(text);
            }
        }

        // 場面を開き、開けたかと合成した回数を返す
        async Task<(bool Ok, int Runs)> OpenVvAsync(string id, string label)
        {
            int runs = _speechSynthRuns;
            var sw = Stopwatch.StartNew();
            bool ok = await OpenSceneAsync(id);
            Log($"[VvOpen] ── {label}：開けた {ok}・合成 {_speechSynthRuns - runs} 回・{sw.ElapsedMilliseconds}ms・いちばん長い空白 {maxGapMs:0}ms・状態「{StatusLabel.Text}」");
            // The run count is the difference in _speechSynthRuns across the open, so a reused
            // result gives 0.
            return (ok, _speechSynthRuns - runs);
        }
    }
}
