/*
 * Holds the demo page's check and credit helpers. A lip dump saves the scene and logs what was
 * written, then samples each viseme lip clip every 10 ms and writes a CSV comparing the held
 * viseme with the heaviest mouth morph actually shown. Voice credits are gathered from a scene's
 * audio files and speech into shared fields, guarded by a sequence counter, and those fields drive
 * the edit and export labels and the clipboard copy. The temporary speech engine checks run
 * synthesis or repeated scene opens, log memory and ONNX Runtime answers, and leave done.txt as
 * the last file written so an outside watcher knows they ended.
 */
using System.Text;
using System.Text.Json.Nodes;
using NorroRia.Audio;
using NorroRia.Motion;
using NorroRia.Rbfx;
using NorroRia.Storage;
using NorroRia.Utilities;

namespace NorroRia.Pages;

/// <summary>
/// デモ：シーンファイルを読んで RbfxView に配置する。
/// </summary>
public partial class DemoPage : RbfxHostPage
{
    /// <summary>
    /// Exposes the current merged credit list for checks; it is replaced as a whole by
    /// RefreshVoiceCreditsAsync, not edited in place.
    /// </summary>
    internal IReadOnlyList<string>? VoiceCreditsForCheck => _voiceCredits;
    /// <summary>
    /// Paired with VoiceCreditsForCheck; the UI shows credits only when both this table and a
    /// non-empty list are present.
    /// </summary>
    internal Audio.VoiceCredits.Table? VoiceCreditTableForCheck => _voiceCreditTable;

    /// <summary>保存し直して、書かれた録音と声の中身をログに出す（ATOI_LIPDUMP_SAVE=1 のとき）。</summary>
    private async Task LipDumpSaveCheckAsync(string sceneId)
    {
        // Only the exact value "1" turns the dump on; unset or any other value returns at once.
        if (Environment.GetEnvironmentVariable("ATOI_LIPDUMP_SAVE") != "1") return;
        // The scene is saved first so the file read below is the one just written; on failure the
        // status label text explains why and nothing is read.
        if (!await SaveSceneAsync()) { Log("[LipDump] 保存できなかった：" + StatusLabel.Text); return; }
        // The null-forgiving operators assume the saved file has an audio array, a script array
        // per recording and at least one actor; a missing one throws here.
        var node = JsonNode.Parse(
            await File.ReadAllTextAsync(SceneFilePath(sceneId)))!;
        foreach (var a in node["audio"]!.AsArray())
        {
            // Counts script lines that carry an at or an end key, so timing written to disk can be
            // compared with the lip check.
            Log($"[LipDump] 保存した録音 {a!["id"]}：speech={a["speech"]?.ToJsonString() ?? "無い"}・" +
                $"file={a["file"]?.ToJsonString() ?? "無い"}・lipsync={a["lipsync"]?.ToJsonString() ?? "無い"}・" +
                $"markers={a["markers"]?.ToJsonString() ?? "無い"}・at のある行 {a["script"]!.AsArray().Count(l => l!["at"] is not null)}・" +
                $"end のある行 {a["script"]!.AsArray().Count(l => l!["end"] is not null)}");
        }
        // Only the first actor's voice is logged.
        Log("[LipDump] 保存した voice：" + (node["actors"]![0]!["voice"]?.ToJsonString() ?? "無い"));
    }

    /// <summary>顔 ID（null か "latest" なら最新）の顔から口形素の対応を読む。見つからなければ最新の顔。</summary>
    private static VisemeMap VisemeMapForFace(string? faceId)
    {
        // Newest first, so if several entries share a FaceId the newest one wins below.
        var data = FaceDataStore.List().OrderByDescending(f => f.CapturedAt).ToList();
        var face = faceId is null || faceId == "latest" ? null : data.FirstOrDefault(f => f.FaceId == faceId);
        // Covers null, "latest" and an unknown ID alike by falling back to the latest face; if
        // there are no faces, face stays null and a null directory is passed on.
        face ??= FaceDataStore.Latest(data);
        return VisemeMap.ForFaceDirectory(face?.DirectoryPath);
    }

    /// <summary>
    /// Writes visemes_check.csv in dir and logs one summary line per viseme lip clip, counting how
    /// often the heaviest mapped morph matches the morph of the viseme held in the track.
    /// </summary>
    private async Task LipDumpVisemesAsync(string dir, List<ScenePlayer> players)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        var lines = new List<string> { "actor,t_s,held,held_morph,top_morph,top_w,openness,near_boundary" };
        foreach (var player in players)
        foreach (var (clip, _) in player.Lips)
        {
            var ls = clip.Lipsync;
            // Skips clips that aren't viseme lipsync or have no track.
            if (ls is not { IsVisemes: true, Track: { } track }) continue;
            var map = player.Visemes;
            var mapped = new HashSet<string>(map.Morphs, StringComparer.Ordinal); // 能力のキー名で合わせる
            // The 1e-9 guards against float division falling just short: 0.3 / 0.01 is
            // 29.999999999999996, which would floor to 29; with the epsilon it gives 30, and the
            // +1 adds the frame at t = 0, so 0.3 s yields 31 frames.
            var frames = (int)Math.Floor(player.LengthSeconds / 0.01 + 1e-9) + 1;
            int linked = 0, linkedOk = 0, quietFrames = 0, boundary = 0, boundaryOk = 0;
            var miss = new Dictionary<string, int>(StringComparer.Ordinal);
            for (var f = 0; f < frames; f++)
            {
                var s = f * 0.01;
                // Turns scene time into time inside the recording; for s = 1.00, LeadSeconds 0.05
                // and At 0.40 this gives 0.65 s.
                var en = s + ls.LeadSeconds - clip.At;          // 声の中の時刻
                var w = player.Evaluate(s).Morphs;              // その場面で本当に出ている値
                // A moment with no held entry counts as silence.
                var heldState = track.HeldAt(en)?.V ?? "sil";
                var heldMorph = heldState != "sil" && map.Entries.TryGetValue(heldState, out var he) ? he.Item1 : null;
                // Picks the mapped morph with the largest weight, breaking ties by ordinal name so
                // runs are repeatable; with no mapped morph present the default pair has a null
                // key and weight 0.
                var top = w.Where(kv => mapped.Contains(kv.Key))
                    .OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key, StringComparer.Ordinal).FirstOrDefault();
                double open = VisemeMap.Openness(w);
                // A frame is near a boundary when it lies within half the blend time of a viseme
                // change; for a 0.08 s blend that is 40 ms on either side.
                bool near = track.DistanceToBoundary(en) < ls.BlendSeconds / 2;
                // Invariant culture keeps '.' as the decimal point so the CSV columns stay
                // parseable in any locale.
                lines.Add(string.Create(inv, $"{player.ActorId},{s:0.00},{heldState},{heldMorph ?? ""},{top.Key ?? ""},{top.Value:0.0000},{open:0.0000},{(near ? 1 : 0)}"));
                // Quiet frames are set aside first, so they never count as boundary or linked
                // frames.
                if (heldMorph is null || top.Value < 0.02) { quietFrames++; continue; }   // 口がほとんど動いていない
                // Boundary frames are scored apart because the blend between two visemes can
                // rightly show the neighbouring morph there.
                if (near) { boundary++; if (top.Key == heldMorph) boundaryOk++; continue; }
                linked++;
                if (top.Key == heldMorph) linkedOk++;
                else { var k = $"{heldState}→{top.Key}"; miss[k] = miss.GetValueOrDefault(k) + 1; }
            }
            // BlendSeconds * 500 is half the blend in milliseconds (0.08 s gives 40 ms); Math.Max
            // keeps the percentage finite when nothing was linked, and only the six most frequent
            // mismatches are listed.
            Log($"[LipDump] {player.ActorId} 録音 {clip.Id}：10ms ごと {frames} 個のうち 口が動いている所（列が sil でなく、" +
                $"いちばん重い口形素のモーフ 0.02 以上）で境の前後 {ls.BlendSeconds * 500:0}ms の外 {linked} 個、" +
                $"列とモーフの一致 {linkedOk}（{(100.0 * linkedOk / Math.Max(1, linked)):0.0}%）／" +
                $"境の前後 {boundary} 個のうち一致 {boundaryOk}／動いていない {quietFrames} 個" +
                (miss.Count > 0 ? "。外れ " + string.Join("・", miss.OrderByDescending(x => x.Value).Take(6).Select(x => $"{x.Key} {x.Value}")) : ""));
        }
        // Nothing is written when no clip produced a row beyond the header.
        if (lines.Count > 1) await File.WriteAllLinesAsync(Path.Combine(dir, "visemes_check.csv"), lines);
    }

    /// <summary>
    /// Gathers credits from every recorded audio file and from speechCredits, loads the credit
    /// table, then publishes both and refreshes the UI unless a newer call has started meanwhile.
    /// </summary>
    private async Task RefreshVoiceCreditsAsync(string sceneId, ScenePlayer.Scene scene, IEnumerable<string> speechCredits)
    {
        var seq = ++_voiceCreditSeq; // 後から始めた読み込みを前のが追い越して書かないように
        var credits = new List<string>();
        var dir = Path.GetDirectoryName(SceneFilePath(sceneId))!;
        foreach (var a in scene.Audio)
        {
            // Clips with no file name contribute no credits.
            if (a.File.Length == 0) continue;
            credits.AddRange(await Audio.VoiceCredits.ForFileAsync(Path.Combine(dir, a.File)));
        }
        credits.AddRange(speechCredits);
        var table = await Audio.VoiceCredits.LoadAsync();
        // After the awaits, a newer call has already bumped the counter, so this stale result is
        // dropped rather than overwriting a fresher one.
        if (seq != _voiceCreditSeq) return;
        _voiceCreditTable = table;
        _voiceCredits = Audio.VoiceCredits.Merge(credits);
        UpdateVoiceCreditUi();
        Log("[VoiceCredits] " + sceneId + "：" + (_voiceCredits.Count == 0 ? "声のクレジットなし" : string.Join("・", _voiceCredits)));
    }

    // クレジット表示（編集枠・書き出し枠）。
    private void UpdateVoiceCreditUi()
    {
        // Both the credits and the table are needed; otherwise every credit element is hidden and
        // the text cleared.
        var show = _voiceCredits.Count > 0 && _voiceCreditTable is not null;
        var text = show ? Audio.VoiceCredits.DisplayText(_voiceCreditTable!, _voiceCredits) : "";
        VoiceCreditLabel.Text = text;
        VoiceCreditLabel.IsVisible = show;
        ExportCreditLabel.Text = text;
        // The extra note appears only when the table says some listed credit needs rules shown
        // with it.
        ExportCreditNote.IsVisible = show && Audio.VoiceCredits.NeedsRules(_voiceCreditTable!, _voiceCredits);
        ExportCreditBox.IsVisible = show;
    }

    // クレジットをクリップボードへ・状態欄に結果を出す。
    private async void OnExportCopyCreditClicked(object? sender, EventArgs e)
    {
        // With nothing to show, the button does nothing and sets no status.
        if (_voiceCredits.Count == 0 || _voiceCreditTable is null) return;
        // As an async void handler, any exception escaping here could not be observed by a caller,
        // so clipboard failures are caught and shown in the export status instead.
        try
        {
            await Microsoft.Maui.ApplicationModel.DataTransfer.Clipboard.Default.SetTextAsync(
                Audio.VoiceCredits.ClipboardText(_voiceCreditTable, _voiceCredits));
            Log("[VoiceCredits] クレジットを写した：" + string.Join("／", _voiceCredits));
            SetExportStatus(Localization.Str.Export_CreditCopied, true);
        }
        catch (Exception ex) { SetExportStatus(Localization.Str.Export_CreditCopyFailed(ex.Message), false); }
    }

    // ---- voicevox-core の合成経路の一時確かめ。結果は一時フォルダの report.txt と done.txt に書く ----
    private async Task VoicevoxSynthCheckAsync()
    {
        // The folder name gets the ATOI_VV_TAG suffix when that is set.
        var root = VvCheckRoot("vv_t1");
        var report = new System.Text.StringBuilder();
        // Runs off the calling thread; the steps write only to the local report and the log.
        await Task.Run(() =>
        {
            void Say(string s) { report.AppendLine(s); Log(s); }
            // Each step reports its own start and any exception, so a failing step doesn't stop
            // the ones after it.
            void Step(string n, Action runStep)
            {
                Say($"--- {n} 開始 ---");
                try { runStep(); }
                catch (Exception ex) { Say($"{n} NG 例外 " + ex); }
            }
            Step("OpenJTalk 辞書・声モデル", () => Say("準備：" + NorroRia.Audio.VoicevoxCore.EnsureDefaultData()));
            Step("合成", () =>
            {
                // 辞書の用意が済んだときだけ合成する
                if (!NorroRia.Audio.VoicevoxSpeech.IsPrepared) return;
                // Speaker keys come from _voicevoxCore, which must already be set when preparation has
                // succeeded.
                var pieces = NorroRia.Audio.VoicevoxSpeech.Synthesize(new[]
                {
                    new NorroRia.Audio.VoicevoxSpeech.Job("/EK /Wa ど、る、ち", _voicevoxCore!.KeyOf(Audio.CoreSpeakerMap.SpeakerId("esupeakuto"))),
                    new NorroRia.Audio.VoicevoxSpeech.Job("/Wa え、す、ぷら、れ、あく[  え、す。ぷ、っ]と\nど、す。え、す。ぷ[  っと]。るち。きぬて[い、か、る。と]え【-】ど、す", _voicevoxCore.KeyOf(Audio.CoreSpeakerMap.SpeakerId("jgk"))),
                    new NorroRia.Audio.VoicevoxSpeech.Job("/Wa え、す、ぷら、れ、あく[  え、す。ぷ、っ]と\nど、す。え、す。ぷ[  っと]。るち。きぬて[い、か、る。と]え【-】ど、す", _voicevoxCore.KeyOf(Audio.CoreSpeakerMap.SpeakerId("esupeakuto"))),
                });
                Say($"--- 合成 戻り {pieces.Count} 節 ---");
                for (int i = 0; i < pieces.Count; i++)
                {
                    var fname = "vv_synth_ek_" + i + ".wav";
                    // Each returned piece is saved as its own numbered wav so it can be played
                    // back after the run.
                    File.WriteAllBytes(Path.Combine(root, fname), pieces[i].Payload);
                    var frames = NorroRia.Audio.SpeechAnalysis.Analyze(pieces[i].Payload);
                    Say($"--- 合成 {i} A：{pieces[i].Payload.Length} バイト・分析 {frames.Count} 個" +
                        (frames.Count == 0 ? "" : $"・先頭 {frames[0].Time:0.###} 後尾 {frames[^1].Time:0.###}秒") + $"・書いた root={fname} ---");

                    var refSynth = pieces[i].Payload;
                    var qwav = File.ReadAllBytes(Path.Combine(root, fname));
                    // Reading the first four bytes throws if a payload is shorter than that, which
                    // Step reports as NG.
                    Say($"--- 合成 {i} qfile：{qwav.Length} バイト・ref≡qfile {refSynth.SequenceEqual(qwav)}・先頭4 {Encoding.ASCII.GetString(qwav, 0, 4)} ---");
                    var qfiles = NorroRia.Audio.SpeechAnalysis.Analyze(qwav);
                    int nf = NorroRia.Audio.PlanSmoothing.CountLips(frames),
                        nq = NorroRia.Audio.PlanSmoothing.CountLips(qfiles);
                    var nDiffs = new List<string>();
                    // Per-frame comparison is attempted only when both analyses give the same
                    // number of frames.
                    bool identical = refSynth.SequenceEqual(qwav), structOk = frames.Count == qfiles.Count;
                    if (structOk)
                    {
                        for (int k = 0; k < frames.Count; k++)
                        {
                            var a = frames[k]; var b = qfiles[k];
                            // Vowel weights and flags must match exactly, while time, level and
                            // speaking allow a tiny float tolerance.
                            bool same = a.A == b.A && a.I == b.I && a.U == b.U && a.E == b.E && a.O == b.O &&
                                a.Silence.Equals(b.Silence) && a.Breath.Equals(b.Breath) &&
                                Math.Abs(a.Time - b.Time) < 1e-12f && Math.Abs(a.Level - b.Level) < 1e-6f &&
                                Math.Abs(a.Speaking - b.Speaking) < 1e-6f;
                            // Stops after 13 differing frame numbers to keep the report line
                            // short.
                            if (!same) { nDiffs.Add(k + " "); if (nDiffs.Count > 12) break; }
                        }
                    }
                    Say($"--- 合成 {i} ref≡query：{identical}・構造一致 {structOk}・口のある組 {nf} 個 → 雑音除去後 {nq} 個（減らす量 {nf - nq} 個）・違う番 [{string.Concat(nDiffs)}] ---");
                }
            });
        });
        // Written after the background work, so the report holds every step even when some threw.
        File.WriteAllText(Path.Combine(root, "report.txt"), report.ToString());
        // Written last, with a round-trip timestamp, as the sign that the check has finished.
        File.WriteAllText(Path.Combine(root, "done.txt"), DateTime.Now.ToString("O"));
    }

    /// <summary>一時確かめの置き場（ATOI_VV_TAG があれば名前に付ける）。</summary>
    private static string VvCheckRoot(string name)
    {
        var tag = Environment.GetEnvironmentVariable("ATOI_VV_TAG");
        // For name "vv_t1" and tag "a" this gives vv_t1_a under the temp folder; an empty tag is
        // ignored.
        return Path.Combine(VvCheckBase, tag is { Length: > 0 } ? name + "_" + tag : name);
    }

    /// <summary>
    /// All check folders sit straight under the system temp path, which the clean-up scans with the
    /// vv_t* pattern.
    /// </summary>
    private static string VvCheckBase => Path.GetTempPath();

    /// <summary>一時確かめが残した置き場とシーンの写しを消す。</summary>
    private static void VoicevoxCheckCleanUp()
    {
        if (Directory.Exists(VvCheckBase))
        {
            // Deletes recursively every temp folder whose name starts with vv_t, including tagged
            // ones.
            foreach (var d in Directory.GetDirectories(VvCheckBase, "vv_t*")) Directory.Delete(d, true);
        }
        // Going up two levels from a check scene's file reaches the folder holding all scene
        // folders, where the vvt2_ and vvt3_ copies live.
        var scenes = Path.GetDirectoryName(Path.GetDirectoryName(SceneFilePath("vvt3_mem")))!;
        foreach (var pattern in new[] { "vvt2_*", "vvt3_*" })
        {
            foreach (var d in Directory.GetDirectories(scenes, pattern)) Directory.Delete(d, true);
        }
        Log("[VvT3] 確かめの写しを消した");
    }

    // ---- ONNX Runtime の同居の確かめ ----

    /// <summary>アプリにくっついてきている ONNX Runtime を C# から直接呼ぶ。
    /// 版と推論の結果を返す。</summary>
    private static string OrtIdentityCheck()
    {
        // {x} をそのまま返す最小の ONNX を直に書く。
        var model = Convert.FromBase64String("CAg6NwoQCgF4EgF5IghJZGVudGl0eRIBZ1oPCgF4EgoKCAgBEgQKAggBYg8KAXkSCgoICAESBAoCCAFCAhAN");
        // The session is built from the in-memory model bytes and disposed when the method
        // returns.
        using var session = new Microsoft.ML.OnnxRuntime.InferenceSession(model);
        // A one-element tensor of shape [1] holding 0.25, fed under the input name "x".
        var x = new Microsoft.ML.OnnxRuntime.Tensors.DenseTensor<float>(new[] { 0.25f }, new[] { 1 });
        using var r = session.Run(new[] { Microsoft.ML.OnnxRuntime.NamedOnnxValue.CreateFromTensor("x", x) });
        // Returns the runtime's version string and the first output value, so a caller can compare
        // answers taken before and after other native code runs.
        return $"版 {Microsoft.ML.OnnxRuntime.OrtEnv.Instance().GetVersionString()}・推論 {r.First().AsEnumerable<float>().First()}";
    }

    // ---- voicevox-core の合成・開き直しを繰り返して残りのメモリを見る一時確かめ ----
    /// <summary>合成して開く（ATOI_VV_MEM_OPEN=0 なら合成だけ）を ATOI_VV_MEM_RUNS 回（既定 8 回）繰り返し、
    /// 残りが底を切ったら止める。前後で ONNX Runtime が答えを返すかも見る。</summary>
    private async Task VoicevoxMemCheckAsync()
    {
        var root = VvCheckRoot("vv_t3");
        var report = new StringBuilder();
        var reportPath = Path.Combine(root, "report.txt");
        // A missing or non-numeric value gives 8 runs; zero or a negative number skips the loop.
        int runs = int.TryParse(Environment.GetEnvironmentVariable("ATOI_VV_MEM_RUNS"), out var r) ? r : 8;
        // Opening stays on unless the variable is exactly "0".
        bool open = Environment.GetEnvironmentVariable("ATOI_VV_MEM_OPEN") != "0";

        string dir = Path.GetDirectoryName(SceneFilePath("vvt3_mem"))!;
        string speech = Path.Combine(dir, "speech");
        void Say(string s) { report.AppendLine(s); Log(s); }
        // Counts failures: a scene that didn't open, the memory floor being crossed, or an
        // unexpected ONNX answer afterwards.
        int ng = 0;
        // Set for the whole run and cleared in finally, even after an exception.
        s_speechMemProbe = true;
        try
        {
            string mode = open ? "合成して開く" : "合成だけ（3D を開かない）";
            Say($"{mode} を {runs} 回・開始時 {ProcessMemory.Split()}");

            // ONNX Runtime（アプリ内の分）：CORE を使う前
            string before = OrtIdentityCheck();
            Say("ONNX Runtime（アプリの分）CORE を使う前：" + before);

            // The scene template may contain comments and trailing commas; it is re-serialized as
            // strict JSON before being written as the check scene.
            var sceneJson = System.Text.Json.Nodes.JsonNode.Parse(await File.ReadAllTextAsync(Path.Combine(root, "scene.json")), default, new System.Text.Json.JsonDocumentOptions
            { CommentHandling = System.Text.Json.JsonCommentHandling.Skip, AllowTrailingCommas = true })!.ToJsonString();
            // Starts from an empty scene folder so nothing left from an earlier run is reused.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            Directory.CreateDirectory(dir);
            await File.WriteAllTextAsync(SceneFilePath("vvt3_mem"), sceneJson);
            // Throws when the component can't be found, which ends the run as an NG result in the
            // catch below.
            var component = Audio.VoicevoxCore.FindComponentOrThrow();

            // 先に開いた場面を起こしておく（ATOI_VV_MEM_BEFORE のとき）
            if (Environment.GetEnvironmentVariable("ATOI_VV_MEM_BEFORE") is { } prior && prior.Length > 0)
            {
                var k = System.Diagnostics.Stopwatch.StartNew();
                var openedPrior = await OpenSceneAsync(prior);
                Say($"先に開いた場面「{prior}」：開けた {openedPrior}・{k.ElapsedMilliseconds}ms・{ProcessMemory.Split()}");
                if (!openedPrior) ng++;
            }

            for (int i = 1; i <= runs; i++)
            {
                // Removing the speech folder each time forces fresh synthesis rather than reuse of
                // earlier files.
                if (Directory.Exists(speech)) Directory.Delete(speech, true);   // 毎回合成し直させる
                var sw = System.Diagnostics.Stopwatch.StartNew();
                Say($"[{i} 回目] 始める・発熱 {ThermalStateName()}・{ProcessMemory.Split()}");
                if (open)
                {
                    var opened = await OpenSceneAsync("vvt3_mem");
                    if (!opened) ng++;
                    Say($"[{i} 回目] 開けた {opened}・{sw.ElapsedMilliseconds}ms・状態「{StatusLabel.Text}」・{ProcessMemory.Split()}");
                }
                else
                {
                    // Only texts that TryOf turns into a Spoken entry become jobs; the rest are
                    // dropped silently.
                    var written = await Task.Run(
                        () => Audio.VoicevoxSpeech.Synthesize(_speechTexts.Select(NorroRia.Audio.VoicevoxSpeech.TryOf).OfType<NorroRia.Audio.VoicevoxSpeech.Spoken>()
                            .Select(u => new NorroRia.Audio.VoicevoxSpeech.Job(u.Kana, _voicevoxCore!.KeyOf(u.SpeakerId))).ToList()));
                    Say($"[{i} 回目] 結果 {written.Count} 組・{sw.ElapsedMilliseconds}ms");
                }
                ProbeRelease(Say);
                var mb = ProcessMemory.AvailableMb();
                // An unknown reading (NaN) never stops the loop; only a real value under FloorMb
                // counts as NG and ends it early.
                if (!double.IsNaN(mb) && mb < FloorMb) { ng++; Say($"残りが {mb:0}MB で {FloorMb}MB を切ったので止めた"); break; }
            }

            // ONNX Runtime（アプリ内の分）：CORE を使った後
            before = OrtIdentityCheck();
            // The run counts as NG unless the answer text ends with "0.25".
            Say("ONNX Runtime（アプリの分）CORE を使った後：" + before);
            if (!before.EndsWith("0.25", StringComparison.Ordinal)) ng++;

            Say(ng == 0 ? "結果 OK" : $"結果 NG {ng} 件");
        }
        catch (Exception ex) { Say("結果 NG 例外 " + ex); }
        finally
        {
            s_speechMemProbe = false;
            // Clean-up errors go into the report rather than escaping from finally.
            try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch (Exception ex) { Say("後片付けに失敗 " + ex.Message); }
        }
        File.WriteAllText(reportPath, report.ToString());
        // Reached after success or a caught exception alike, so done.txt always marks the end.
        File.WriteAllText(Path.Combine(root, "done.txt"), DateTime.Now.ToString("O"));
    }

    /// <summary>
    /// Returns the system thermal state's enum name for the per-run log line.
    /// </summary>
    private static string ThermalStateName() => Foundation.NSProcessInfo.ProcessInfo.ThermalState.ToString();
}
