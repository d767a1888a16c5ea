/*
 * Drives scripted checks of the scene editor and builds the song tempo section.
 * EditUiCheckCoreAsync puts a packaged template scene and its narration into a new scene folder,
 * opens it, and presses editor buttons through SendClicked, awaiting _uiTask after each press. It
 * then compares the reopened scene file with the file saved before closing. BuildSongTempo shows
 * tempo buttons only for scenes whose JSON carries tempo data; halving first analyses the
 * recording off the UI thread to pick a beat phase, and the change then goes through EditOpAsync.
 * EditTempoCheckCoreAsync copies an existing scene, presses halve or double, then undo and redo,
 * and checks that redo restores the same bytes.
 */
namespace NorroRia.Pages;

public partial class DemoPage
{
    // ---- 編集画面の確認 ----
    async Task EditUiCheckCoreAsync()
    {
        Log("[EditUI] ===== 編集画面の確認 開始 =====");
        var shotDir = FreshShotDirectory("atoi_demo_edit_ui");
        // ATOI_SCENE（確認する一列）と ATOI_EDIT_TEMPLATE（その一列が何から立ったか・未指定は self_intro）で変わる。
        var sceneId = Environment.GetEnvironmentVariable("ATOI_SCENE") is { Length: > 0 } requestedScene
            ? requestedScene : "f2_self_intro";
        // The template defaults to self_intro and names the packaged folder that both copied files
        // come from, so the scene id and the template can be chosen independently.
        var template = Environment.GetEnvironmentVariable("ATOI_EDIT_TEMPLATE") is { Length: > 0 } requestedTemplate
            ? requestedTemplate : "self_intro";
        // The scene folder is deleted and recreated so each run starts with only the two template
        // files, with no edit log or other leftovers from an earlier run.
        var dir = Path.GetDirectoryName(SceneFilePath(sceneId))!;
        if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
        Directory.CreateDirectory(dir);
        // The packaged template is stored as scene.json beside narration.wav, under the names the
        // scene folder uses.
        foreach (var (res, name) in new[]
        { ($"templates/{template}/template.scene.json", "scene.json"),
          ($"templates/{template}/narration.wav", "narration.wav") })
        {
            await using var rs = await FileSystem.OpenAppPackageFileAsync(res);
            await using var f = File.Create(Path.Combine(dir, name));
            await rs.CopyToAsync(f);
        }
        _uiSceneId = sceneId;
        // On failure the status label is logged along with the end marker, and the method returns
        // before any press, so no screenshots or TSV files are written.
        if (!await OpenSceneAsync(sceneId)) { Log($"[EditUI] 場面を開けなかった: {StatusLabel.Text}"); Log("[EditUI] ===== 編集画面の確認 終了 ====="); return; }
        // ng counts failures: missing or disabled buttons in MatrixTapAsync and a reopened file
        // that differs. ops counts only presses that actually fired.
        int ng = 0;
        int ops = 0;
        // 区画を開いてから戻るまでに使った時間（画を撮る時間を除く）。
        var watch = new System.Diagnostics.Stopwatch();
        // shotWatch accumulates screenshot time across every ShotMatrixAsync call; it is
        // subtracted from watch so the edit time excludes capturing.
        var shotWatch = new System.Diagnostics.Stopwatch();
        // Header of pierce.tsv; MatrixTapAsync appends one row per press with the same five
        // tab-separated columns.
        var pierceRows = new List<string> { "op\twindows\tframes\tseconds\tmarks" };
        watch.Start();
        await MatrixTapAsync(EditButton, "");
        await ShotMatrixAsync(shotDir, "1_開いた");
        (string Seg, string Motion)[] moves =
        { ("s1", "clip_wave"), ("s2", "point_chest"), ("s3", "pose_point_side"),
          ("s4", "pose_thinking"), ("s5", "pose_hands_folded") };
        // Used only to take the screenshot after the first sentence is picked; the post-increment
        // makes the comparison with 0 true just once.
        int firstMotionIndex = 0;
        // Each pair selects a narration sentence by its AutomationId and then presses a motion
        // button, five pairs in order s1 to s5.
        foreach (var (seg, motion) in moves)
        {
            await MatrixTapAsync(Smid("edit_s_narration/" + seg), "文 " + seg);
            if (firstMotionIndex++ == 0)
                await ShotMatrixAsync(shotDir, "2_文を選んだ");
            await MatrixTapAsync(Smid("edit_m_" + motion), "動き " + motion);
        }
        await ShotMatrixAsync(shotDir, "3_5文の後");
        // Looks up the index of the clip_wave block on the full_body track in the current editor
        // JSON, so the block button id edit_b_full_body_{index} matches the block placed above.
        var waveIndex = NorroRia.Motion.SceneEdit.Find(EditJson, 0, "full_body", "clip_wave", null, 0);
        await MatrixTapAsync(Smid($"edit_b_full_body_{waveIndex}"), "ブロック 手を振る");
        await ShotMatrixAsync(shotDir, "4_ブロックを選んだ");
        await MatrixTapAsync(Smid("edit_shift_plus"), "0.5 秒 ▶");
        await MatrixTapAsync(Smid("edit_s_narration/s2"), "文 s2");
        await MatrixTapAsync(Smid("edit_e_surprise"), "表情 驚き");
        await ShotMatrixAsync(shotDir, "5_表情の後");
        // Read from disk before closing; this text is the expected result for the reopen check and
        // is also saved as scene_after.json.
        var beforeClose = await File.ReadAllTextAsync(SceneFilePath(sceneId));
        // The pierce marks are copied to a list now, so later presses cannot change the count
        // logged for the closing state.
        var marksBeforeClose = _pierceMarks.Values.ToList();
        Log($"[EditUI] 閉じる前の貫通の印 {marksBeforeClose.Count}：{string.Join("・", marksBeforeClose)}");
        // The Back button is found by its localized text, not by AutomationId, so this lookup
        // depends on Common_Back matching the button's Text.
        await MatrixTapAsync(EditPanel.GetVisualTreeDescendants().OfType<Button>().FirstOrDefault(b => b.Text == NorroRia.Localization.Str.Common_Back), "戻る");
        // Taken right after Back, so reopening and export are not counted; for example 12.4 s on
        // watch minus 3.1 s of shots gives 9.3 s.
        var editSeconds = watch.Elapsed.TotalSeconds - shotWatch.Elapsed.TotalSeconds;
        // Snapshot, because ops keeps growing with the reopen and export presses below.
        var editOps = ops;
        // 開き直した場面のファイルが閉じる前と同じ形であること。
        await MatrixTapAsync(OpenSceneButton, "");
        // Plain string equality with the pre-close text, so any difference at all, even
        // whitespace, counts as NG.
        var reopenedSame = EditedFileJson(_openSceneJson!) == beforeClose;
        // The problem count prints -1 when there is no player.
        Log($"[EditUI] 開き直した後の場面のファイルの形が閉じる前と{(reopenedSame ? "バイトまで同じ" : "違う（NG）")}・問題 {_player?.Problems.Count ?? -1}");
        if (!reopenedSame) ng++;
        // Times the export press including the wait on _uiTask started by the handler.
        var exportWatch = System.Diagnostics.Stopwatch.StartNew();
        await MatrixTapAsync(ExportButton, "");
        Log($"[EditUI] 動画にする：{exportWatch.Elapsed.TotalSeconds:0.0} 秒・{ExportStatusLabel.Text}");
        File.Copy(Path.Combine(dir, "edit_log.tsv"), Path.Combine(shotDir, "edit_log.tsv"), overwrite: true);
        await File.WriteAllLinesAsync(Path.Combine(shotDir, "pierce.tsv"), pierceRows);
        await File.WriteAllTextAsync(Path.Combine(shotDir, "scene_after.json"), beforeClose);
        Log($"[EditUI] 区画を開いてから戻るまで：押した {editOps} 回・{editSeconds:0.0} 秒（画を撮る時間を除く）・NG {ng}・閉じる前の印 {marksBeforeClose.Count}・メモリ {NorroRia.Utilities.ProcessMemory.Summary()}");
        Log("[EditUI] ===== 編集画面の確認 終了 =====");

        // 編集の板の中のボタンを AutomationId で探す。
        Button? Smid(string id) =>
            EditPanel.GetVisualTreeDescendants().OfType<Button>().FirstOrDefault(b => b.AutomationId == id);

        // 押して、走った仕事が終わるまで待つ。押した数・かかった時間・貫通の印を一行に残す。
        async Task MatrixTapAsync(Button? button, string label)
        {
            // The log name is the label if non-empty, otherwise the button text, otherwise empty.
            string name = label.Length > 0 ? label : button?.Text ?? "";
            // A missing or disabled button is counted as NG and skipped, so the remaining steps
            // still run.
            if (button == null || !button.IsEnabled)
            {
                ng++;
                Log($"[EditUI] NG 押せない：{name}");
                return;
            }
            ops++;
            // Frame count before the press; the difference is the number of frames rendered while
            // the work ran.
            long frames0 = _frameCount;
            var tap = System.Diagnostics.Stopwatch.StartNew();
            // _uiTask is reset to a completed task before the click, so the await below waits on
            // whatever task the handler stores during SendClicked, or returns at once if it stores
            // none.
            _uiTask = Task.CompletedTask;
            ((IButtonController)button).SendClicked();
            await _uiTask;
            // Invariant culture keeps the decimal point a period in the seconds column regardless
            // of device locale.
            pierceRows.Add(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"{name}\t{_pierceMarks.Count}\t{_frameCount - frames0}\t{tap.Elapsed.TotalSeconds:0.000}\t{string.Join(",", _pierceMarks.Values)}"));
        }

        // 画を撮る時間は区画の時間に数えない。
        async Task ShotMatrixAsync(string to, string label)
        {
            // Start and Stop accumulate; the finally keeps the watch stopped even if SaveShotAsync
            // throws, so the subtraction stays correct.
            shotWatch.Start();
            try { await SaveShotAsync(to, label, "full_body", 0f); }
            finally { shotWatch.Stop(); }
        }
    }

    /// <summary>
    /// 曲の場面のテンポと小節。テンポが無い場面には出さない。
    /// </summary>
    void BuildSongTempo()
    {
        // Cleared on every call so a rebuild does not stack duplicate labels and buttons.
        EditSongTempo.Children.Clear();
        // With no open JSON or no tempo data the section is hidden and left empty.
        var timing = _openSceneJson is { } songJson ? NorroRia.Audio.SongTempo.Read(songJson) : null;
        EditSongTempo.IsVisible = timing is not null;
        if (timing is null) return;
        EditSongTempo.Children.Add(new Label
        {
            Text = NorroRia.Localization.Str.Edit_SongTempoTitle,
            FontSize = 13, FontAttributes = FontAttributes.Bold,
        });
        EditSongTempo.Children.Add(new Label
        {
            Text = NorroRia.Localization.Str.Edit_SongTempoNow(timing.Tempo, timing.Bars),
            FontSize = 11, Opacity = 0.75, LineBreakMode = LineBreakMode.WordWrap,
        });
        // Each tuple is label, AutomationId and action; EditTempoCheckCoreAsync finds these
        // buttons by the AutomationIds edit_tempo_half and edit_tempo_double.
        EditSongTempo.Children.Add(ButtonGrid(new (string, string, Func<Task>)[]
        {
            (NorroRia.Localization.Str.Edit_TempoHalf, "edit_tempo_half", () => ChangeTempoAsync(half: true)),
            (NorroRia.Localization.Str.Edit_TempoDouble, "edit_tempo_double", () => ChangeTempoAsync(half: false)),
        }, 2));
    }

    /// <summary>
    /// テンポと小節を倍か半分に替える。半分は拍の位相を録音から選ぶ（録音が無ければ替えない）。
    /// </summary>
    async Task ChangeTempoAsync(bool half)
    {
        // Ignored while another edit is running or no scene is open.
        if (_editBusy || _openSceneId is null || _openSceneJson is null) return;
        var timing = NorroRia.Audio.SongTempo.Read(_openSceneJson);
        if (timing is null) return;
        // Doubling never changes phase, so it stays 0; only halving picks one from the recording.
        var phase = 0;
        if (half)
        {
            // The audio path is relative to the scene folder; ?? "" only keeps Combine valid, and
            // the null case is rejected on the next line.
            var wav = Path.Combine(Path.GetDirectoryName(SceneFilePath(_openSceneId))!, timing.AudioFile ?? "");
            if (timing.AudioFile is null || !File.Exists(wav))
            {
                EditProblems.Text = NorroRia.Localization.Str.Edit_CannotPlace(NorroRia.Localization.Str.Edit_TempoNoAudio(timing.AudioFile ?? "—"));
                EditProblems.IsVisible = true;
                LogEdit("テンポ", "半分", "", "", false, "録音が無い");
                return;
            }
            // The busy flag and disabled panel block other edits during analysis; the finally
            // restores both on success, error or early return.
            _editBusy = true;
            EditPanel.IsEnabled = false;
            EditStatus.Text = NorroRia.Localization.Str.Edit_TempoListening;
            try
            {
                var watch = System.Diagnostics.Stopwatch.StartNew();
                // WAV decoding and phase picking run on a background thread so the UI stays
                // responsive.
                var analysed = await Task.Run(() =>
                {
                    using var stream = File.OpenRead(wav);
                    var (audio, rate, _, _) = NorroRia.Motion.AudioEnvelope.ReadWav(stream);
                    return NorroRia.Audio.SongTempo.PickHalfPhase(timing, audio, rate);
                });
                var (picked, strengths) = analysed;
                phase = picked;
                // Mean strength of the phases not picked; DefaultIfEmpty(0) avoids an exception
                // with a single phase. With strengths 0.8 and 0.2 and pick 0, the mean is 0.2 and
                // the logged ratio is 4.00.
                var others = strengths.Where((_, i) => i != picked).DefaultIfEmpty(0).Average();
                Log(FormattableString.Invariant($"[EditTempo] 速い拍ごとの低音の立ち上がり {string.Join(" ", strengths.Select((s, i) => $"{i}:{s:0.00}"))} → {picked}（他の平均の {(others > 0 ? strengths[picked] / others : 0):0.00} 倍、{watch.ElapsedMilliseconds} ms）"));
            }
            catch (Exception e)
            {
                // On failure the error is shown and logged and no tempo change is applied.
                EditProblems.Text = NorroRia.Localization.Str.Edit_CannotPlace(NorroRia.Localization.Str.Edit_RefuseOpFailed(e.Message));
                EditProblems.IsVisible = true;
                LogEdit("テンポ", "半分", "", "", false, e.Message);
                return;
            }
            finally
            {
                _editBusy = false;
                EditPanel.IsEnabled = true;
            }
        }
        // Filled inside the edit lambda and logged only after the tempo actually changes.
        var note = "";
        // The lambda turns the SongTempo result into a SceneEdit.Result; a refusal becomes
        // Result.No with its reason.
        await EditOpAsync("テンポ", half ? "半分" : "倍",
            FormattableString.Invariant($"{timing.Tempo:0.###} BPM・{timing.Bars} 小節"), "",
            json =>
            {
                var changed = half ? NorroRia.Audio.SongTempo.Half(json, phase) : NorroRia.Audio.SongTempo.Double(json);
                note = changed.Note;
                return changed.Ok ? new NorroRia.Motion.SceneEdit.Result(changed.Json, null)
                                  : NorroRia.Motion.SceneEdit.Result.No(changed.Refusal);
            }, sync: true, select: false);
        // _openSceneJson is read again after the edit; the status and log change only when the
        // tempo moved by more than 1e-9, so a refused edit leaves them alone.
        var after = NorroRia.Audio.SongTempo.Read(_openSceneJson);
        if (after is not null && Math.Abs(after.Tempo - timing.Tempo) > 1e-9)
        {
            EditStatus.Text = NorroRia.Localization.Str.Edit_TempoDone(timing.Tempo, after.Tempo, timing.Bars, after.Bars);
            Log("[EditTempo] " + note);
        }
    }

    /// <summary>
    /// 歌詞の時刻ファイルを、場面の新しいテンポと小節に合わせ直す。
    /// </summary>
    void SyncSongLyricsFile(string? beforeJson, string afterJson)
    {
        // Any exception is logged and swallowed so a lyrics problem does not interrupt the tempo
        // edit.
        try
        {
            // Without previous JSON, before is null and the comparison below is skipped, so the
            // lyrics are always retimed.
            var before = beforeJson is null ? null : NorroRia.Audio.SongTempo.Read(beforeJson);
            var after = NorroRia.Audio.SongTempo.Read(afterJson);
            var lyrics = after?.Lyrics;
            // Nothing to do when the scene names no lyrics file or no scene is open.
            if (string.IsNullOrEmpty(lyrics) || _openSceneId is not { } sceneId) return;
            // 拍の写像が変わったときだけ直す。
            if (before is not null && before.Tempo == after!.Tempo && before.FirstBeatSeconds == after.FirstBeatSeconds
                && before.Bars == after.Bars && before.BeatsPerBar == after.BeatsPerBar) return;
            var path = Path.Combine(Path.GetDirectoryName(SceneFilePath(sceneId))!, lyrics);
            if (!File.Exists(path)) return;
            // RetimeLyrics returns null when the lines are not in the expected shape; the file is
            // then left untouched and that is logged.
            var retimed = NorroRia.Audio.SongTempo.RetimeLyrics(File.ReadAllText(path), after!);
            if (retimed is not null)
            {
                File.WriteAllText(path, retimed);
                Log(FormattableString.Invariant($"[EditTempo] 歌詞の時刻ファイル {lyrics} を {after!.Tempo:0.###} BPM・1 拍目 {after.FirstBeatSeconds:0.####} 秒・{after.Bars} 小節に合わせた"));
            }
            else Log($"[EditTempo] 歌詞の時刻ファイル {lyrics} は行の形が違うので直さない");
        }
        catch (Exception e) { Log($"[EditTempo] 歌詞の時刻ファイルを直せない: {e.Message}"); }
    }

    // ---- テンポの編集の確認 ----
    async Task EditTempoCheckAsync()
    {
        // Exceptions are caught and logged so the end marker is always written.
        try
        {
            await EditTempoCheckCoreAsync();
        }
        catch (Exception e)
        {
            Log($"[EditTempo] 例外: {e}");
        }
        Log("[EditTempo] ===== テンポの編集の確認 終了 =====");
    }

    async Task EditTempoCheckCoreAsync()
    {
        Log("[EditTempo] ===== テンポの編集の確認 開始 =====");
        var from = Environment.GetEnvironmentVariable("ATOI_TEMPO_FROM") is { Length: > 0 } requestedFrom
            ? requestedFrom : "male_sleeve1";
        var id = Environment.GetEnvironmentVariable("ATOI_SCENE") is { Length: > 0 } requestedScene
            ? requestedScene : from + "_tempo";
        // Any value other than exactly "double" runs the halving check.
        var mode = Environment.GetEnvironmentVariable("ATOI_TEMPO_MODE") == "double" ? "double" : "half";
        var srcDir = Path.GetDirectoryName(SceneFilePath(from))!;
        var dstDir = Path.GetDirectoryName(SceneFilePath(id))!;
        if (!Directory.Exists(srcDir)) { Log($"[EditTempo] NG 元の場面 {from} が無い"); return; }
        // The target folder is recreated from scratch before copying so each run starts from the
        // source scene alone.
        if (Directory.Exists(dstDir)) Directory.Delete(dstDir, recursive: true);
        Directory.CreateDirectory(dstDir);
        foreach (var file in Directory.GetFiles(srcDir))
        {
            var name = Path.GetFileName(file);
            // The edit log and dot-files are skipped, so the copy starts without the source's edit
            // history.
            if (name == "edit_log.tsv" || name.StartsWith('.')) continue;
            File.Copy(file, Path.Combine(dstDir, name));
        }
        var shotDir = FreshShotDirectory("atoi_demo_edit_tempo");
        _uiSceneId = id;
        var watch = System.Diagnostics.Stopwatch.StartNew();
        if (!await OpenSceneAsync(id)) { Log($"[EditTempo] NG 場面を開けなかった: {StatusLabel.Text}"); return; }
        Log($"[EditTempo] 場面 {id} を開いた（{watch.Elapsed.TotalSeconds:0.0} 秒、元 {from}）・問題 {_player?.Problems.Count ?? -1}");
        int ng = 0;
        LogTempoTiming("押す前");
        LogLyricsTiming("押す前");
        await MatrixTapAsync(EditButton, "");
        await ShotMatrixAsync(shotDir, "1_開いた");
        await MatrixTapAsync(EditTempoButton(mode == "half" ? "edit_tempo_half" : "edit_tempo_double"),
            mode == "half" ? "テンポを半分に" : "テンポを倍に");
        await ShotMatrixAsync(shotDir, "2_押した後");
        LogTempoTiming("押した後");
        LogLyricsTiming("押した後");
        // Saved right after the press; the redo check compares against this text.
        var afterJson = File.ReadAllText(SceneFilePath(id));
        await MatrixTapAsync(EditUndoButton, "");
        LogTempoTiming("取り消した後");
        LogLyricsTiming("取り消した後");
        await MatrixTapAsync(EditRedoButton, "");
        LogTempoTiming("やり直した後");
        LogLyricsTiming("やり直した後");
        // Undo then redo must give back the exact file text written by the press.
        var redoneSame = File.ReadAllText(SceneFilePath(id)) == afterJson;
        Log("[EditTempo] やり直した後の場面のファイルが押した後と" + (redoneSame ? "バイトまで同じ" : "違う（NG）"));
        if (!redoneSame) ng++;
        // Back is found by its localized text, like in the edit UI check.
        await MatrixTapAsync(EditPanel.GetVisualTreeDescendants().OfType<Button>().FirstOrDefault(b => b.Text == NorroRia.Localization.Str.Common_Back), "戻る");
        if (!await OpenSceneAsync(id))
        {
            Log($"[EditTempo] NG 開き直せなかった: {StatusLabel.Text}");
            ng++;
        }
        else
        {
            Log($"[EditTempo] 開き直した・問題 {_player?.Problems.Count ?? -1}");
            LogTempoTiming("開き直した後");
        }
        // Export runs only when ATOI_TEMPO_EXPORT is exactly "1"; it presses ExportButton
        // directly, so a disabled button is not counted as NG here.
        if (Environment.GetEnvironmentVariable("ATOI_TEMPO_EXPORT") == "1")
        {
            var exportWatch = System.Diagnostics.Stopwatch.StartNew();
            _uiTask = Task.CompletedTask;
            ((IButtonController)ExportButton).SendClicked();
            await _uiTask;
            Log($"[EditTempo] 動画にする：{exportWatch.Elapsed.TotalSeconds:0.0} 秒・{ExportStatusLabel.Text}");
        }
        // Only files that exist are copied to the screenshot folder.
        foreach (var name in new[] { "scene.json", "song.lyrics.json", "edit_log.tsv" })
        {
            if (File.Exists(Path.Combine(dstDir, name)))
                File.Copy(Path.Combine(dstDir, name), Path.Combine(shotDir, name), overwrite: true);
        }
        // This watch runs from the first open, so the total includes screenshots and reopening.
        Log($"[EditTempo] NG {ng}・{watch.Elapsed.TotalSeconds:0.0} 秒・メモリ {NorroRia.Utilities.ProcessMemory.Summary()}");

        // テンポと小節の区画のボタン
        Button? EditTempoButton(string automationId) =>
            EditSongTempo.GetVisualTreeDescendants().OfType<Button>().FirstOrDefault(b => b.AutomationId == automationId);

        // 押して、走った仕事が終わるまで待つ。押せないボタンは NG に数える。
        async Task MatrixTapAsync(Button? button, string label)
        {
            // Unlike the edit UI version, this helper records no press count, frames or pierce
            // marks; it only logs each press.
            string name = label.Length > 0 ? label : button?.Text ?? "";
            if (button == null || !button.IsEnabled)
            {
                ng++;
                Log($"[EditTempo] NG 押せない：{name}");
                return;
            }
            _uiTask = Task.CompletedTask;
            ((IButtonController)button).SendClicked();
            await _uiTask;
            Log($"[EditTempo] 押した：{name}");
        }

        // Screenshot time is not separated here; it counts toward the total time.
        Task ShotMatrixAsync(string to, string label) => SaveShotAsync(to, label, "full_body", 0f);

        // 場面のファイルに書いてあるテンポ・1 拍目・小節
        void LogTempoTiming(string when)
        {
            // Reads the saved file, not _openSceneJson, so the log shows what actually reached
            // disk.
            var t = NorroRia.Audio.SongTempo.Read(File.ReadAllText(SceneFilePath(id)));
            Log(t is null
                ? $"[EditTempo] {when}：テンポが無い"
                : FormattableString.Invariant($"[EditTempo] {when}：{t.Tempo:0.###} BPM・1 拍目 {t.FirstBeatSeconds:0.####} 秒・{t.Bars} 小節・{t.BeatsPerBar} 拍"));
        }

        // 歌詞の時刻ファイルの最初の行（テンポに合わせて直したかを見る）
        void LogLyricsTiming(string when)
        {
            var t = NorroRia.Audio.SongTempo.Read(File.ReadAllText(SceneFilePath(id)));
            // The lyrics file named in the scene is looked up in the copied scene folder.
            var path = t?.Lyrics is { Length: > 0 } lyrics ? Path.Combine(dstDir, lyrics) : null;
            if (path is null || !File.Exists(path)) { Log($"[EditTempo] {when}：歌詞の時刻ファイルが無い"); return; }
            var text = File.ReadAllText(path);
            Log($"[EditTempo] {when}：歌詞の時刻 {text.Length} 字・{Snip(text)}");
        }
    }
}
