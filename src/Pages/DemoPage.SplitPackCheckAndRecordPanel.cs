/*
 * Holds two parts of the page: a check that a scene package and its performer package can be split
 * and installed apart, and the section narration panel. The check copies a bundled scene, swaps
 * its starter face for a real captured face, and packs it with the performer split out. It reports
 * each outcome through the judge callback and always removes its temporary copy. The panel keeps
 * its state in the _rec fields: scene id, clip, line texts, index, alignment, recorder and player.
 * Recording and picking both end in PlaceRecording, which stores the WAV and analyzes it, and
 * UpdateRecordUi redraws everything from that state.
 */
using CommunityToolkit.Maui.Alerts;
using CommunityToolkit.Maui.Core;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;
using System.Text.Json.Nodes;
using NorroRia.Motion;
using NorroRia.Presentation;
using NorroRia.Rbfx;
using NorroRia.Storage;

namespace NorroRia.Pages;

/// <summary>
/// 演者を分けた包みを確かめる。端末にある見本でない顔で場面を写して包み、
/// 演者の包みが 1 つできること・場面の包みに顔が残らないこと・演者の包みが記載どおりに
/// 置き場へ入ること・場面の包みが確かめを通ること、を判じる。
/// </summary>
public partial class DemoPage
{
    /// <summary>
    /// Each judge call is one pass/fail line with a detail message. The method returns early after
    /// a failed precondition, so later judgments never run on missing data. On success outDir
    /// receives both packages.
    /// </summary>
    private async Task PresPackMakeSplitAsync(Action<bool, string> judge, string outDir)
    {
        // 最後に端末に持った、見本の人物ではない顔。
        var face = FaceDataStore.List()
            .Where(f => !PresActor.IsStarterFace(f.FaceId))
            .OrderByDescending(f => f.CapturedAt)
            .FirstOrDefault();
        if (face is null) { judge(false, "演者を分ける：端末に見本の人物でない顔が無い"); return; }

        // 置き場にある pres_video_6（演者は a1）の写しを作り（history は除く）、
        // 見本の顔を持っている顔にすり替える。
        await EnsureSceneFileAsync("pres_video_6");
        await EnsureBundledAudioAsync("pres_video_6");
        var srcDir = NorroRia.Storage.SceneArchive.SceneDir("pres_video_6");
        var dst = SceneArchive.SceneDir("p5_split_src");
        // A copy left by an earlier run is removed first, because File.Copy below is called
        // without overwrite and would fail on existing files.
        if (Directory.Exists(dst)) Directory.Delete(dst, true);
        foreach (var src in Directory.EnumerateFiles(srcDir, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(srcDir, src);
            // The ordinal prefix test skips every relative path that starts with "history",
            // whether it is a folder or a file.
            if (rel.StartsWith("history", StringComparison.Ordinal)) continue;
            var to = Path.Combine(dst, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(to)!);
            File.Copy(src, to);
        }
        var json = Path.Combine(dst, "scene.json");
        // This is a plain text replace over the whole scene.json, so every occurrence of the first
        // starter's face id is swapped, not only actor fields.
        await File.WriteAllTextAsync(json, (await File.ReadAllTextAsync(json))
            .Replace(PresActor.Starters[0].Face, face.FaceId));
        try
        {
            // A null result means packing failed, and ScenesProblems.Text supplies the reason
            // shown in the judgment.
            var made = await ExportPresScenePackAsync("p5_split_src", false, splitActors: true, fallback: null!);
            if (made is null) { judge(false, "演者を分ける：包みにできなかった（" + ScenesProblems.Text + "）"); return; }
            judge(made.ActorZips is { Count: 1 },
                $"演者を分ける：演者の包みが 1 つ（{string.Join(",", (made.ActorZips ?? Array.Empty<string>()).Select(Path.GetFileName))}・場面の包み {made.Bytes:N0} バイト）");
            // Later steps index ActorZips[0], so they go on only when exactly one performer
            // package was made.
            if (made.ActorZips is not { Count: 1 }) return;

            // 場面の包みに演者の顔が残らず、actor_packs の先頭が a1 で、既定の顔が a1 の見本の顔。
            bool sceneWithoutFace;
            JsonNode? pack0;
            using (var zip = System.IO.Compression.ZipFile.OpenRead(made.ZipPath))
            {
                var m = JsonNode.Parse(zip.GetEntry("manifest.json")!.Open())!;
                // The trailing slash in the prefix limits the test to this face's own folder under
                // private/faces.
                sceneWithoutFace = zip.Entries.All(e => !e.FullName.StartsWith($"private/faces/{face.FaceId}/", StringComparison.Ordinal));
                pack0 = m["actor_packs"]?[0];
                // All three must hold: no face entries, the first actor_packs entry names a1, and
                // its fallback face is the first starter's face.
                judge(sceneWithoutFace && pack0?["actor"]?.GetValue<string>() == "a1"
                    && pack0?["fallback"]?["face"]?.GetValue<string>() == PresActor.Starters[0].Face,
                    "演者を分ける：場面の包みに顔が無く、actor_packs が a1・既定は a1 の顔（" + pack0?.ToJsonString() + "）");
            }

            // 演者の包みは、記載どおりに置き場へ入る。
            var tag = "p5check" + Guid.NewGuid().ToString("N")[..8];
            // A fresh folder under ReceivedDir, named by tag with 8 random hex characters, holds
            // only the scene manifest so that RefsOf(tag) has actor_packs to read, and separate
            // runs never share it.
            var check = Path.Combine(PresPack.ReceivedDir, tag);
            Directory.CreateDirectory(check);
            using (var zip = System.IO.Compression.ZipFile.OpenRead(made.ZipPath))
            using (var dstStream = File.Create(Path.Combine(check, "manifest.json")))
                zip.GetEntry("manifest.json")!.Open().CopyTo(dstStream);
            var refs = PresActor.RefsOf(tag);
            var notes = new List<string>();
            // Unless exactly one reference is read, no install is tried and the result is a no_ref
            // refusal.
            var refusal = refs.Count == 1
                ? await PresActor.VerifyAndInstallAsync(made.ActorZips[0], refs[0], tag, notes)
                : new PresPack.Refusal("no_ref", "actor_packs を読めない");
            // Passes only when there is no refusal and HaveAll reports the reference's content
            // present. The notes filled in during install are added to the message.
            judge(refusal is null && PresActor.HaveAll(refs[0]),
                $"演者を分ける：演者の包みは記載どおりで置き場に入る（{refusal?.Code ?? "通った"}・{string.Join(" / ", notes)}）");
            Directory.Delete(check, true);

            PresPack.CollectSharedPrivate();
            // A null Refused means the scene package passed verification. The source record
            // carries the package size and the current time.
            var r = await PresPack.VerifyAndInstallAsync(made.ZipPath, new PresPack.SourceInfo(
                "https://local.test/p5_split_src", "", null, null, made.Bytes, DateTimeOffset.Now), _motions, _wigFiles, true);
            judge(r.Refused is null, "演者を分ける：場面の包みは確かめを通る（" + (r.Refused?.Code ?? "通った") + "）");
            // Both copies overwrite. The scene package is always named split_app.zip, and the
            // performer package keeps its own file name.
            File.Copy(made.ZipPath, Path.Combine(outDir, "split_app.zip"), true);
            File.Copy(made.ActorZips[0], Path.Combine(outDir, Path.GetFileName(made.ActorZips[0])), true);
        }
        finally
        {
            // If the temporary scene was left marked as open, that mark is cleared, since its
            // folder is deleted next.
            if (_openSceneId == "p5_split_src") _openSceneId = null;
            // Deletion errors are swallowed, so cleanup never replaces an earlier exception or the
            // results already judged.
            try { Directory.Delete(dst, true); } catch { }
        }
    }

    /// <summary>
    /// Adds a fixed prefix so these lines can be picked out of the shared log.
    /// </summary>
    private static void SignLog(string m) => Log($"[PresSign] {m}");

    /// <summary>
    /// The clip's file sits in the same folder as the scene file. This needs _recSceneId and
    /// _recClip set, which is why UpdateRecordUi and playback test _recSceneId first.
    /// </summary>
    private string RecordTargetPath =>
        Path.Combine(Path.GetDirectoryName(SceneFilePath(_recSceneId!))!, _recClip.File);

    /// <summary>
    /// Exposes panel controls so automated checks can press the back button and see whether the
    /// panel is open.
    /// </summary>
    internal Button RecordBackButtonForCheck => RecordBackButton;
    internal bool RecordPanelOpenForCheck => RecordPanel.IsVisible;

    private async void OnOpenRecordClicked(object? sender, EventArgs e)
    {
        // Opens the panel for whichever scene the UI currently has selected.
        await OpenRecordPanelAsync(_uiSceneId);
    }

    /// <summary>区画録音アプリを、指定の場面で開く。開けたら true——進行用。</summary>
    private async Task<bool> OpenRecordPanelAsync(string sceneId)
    {
        // A broken scene only selects the scene and shows the reason. No panel state changes, and
        // false is returned.
        if (await _scene!.SceneUnfitReasonAsync(sceneId) is { } reason)
        {
            _uiSceneId = sceneId;
            SceneUnfit(reason);
            Log($"[Record] 場面(scene_id={sceneId})：場面がこわれている（{reason}）。録れない");
            return false;
        }
        // Only the first recordable clip of the scene is used.
        var clip = _scene.RecordsOf(sceneId).FirstOrDefault();
        if (clip is null) { Log($"[Record] 場面(scene_id={sceneId})：録音できる区画がない"); return false; }
        _recSceneId = sceneId;
        _recClip = clip;
        // The clip's script lines come from _clipTexts, keyed by the clip's file name.
        _recTexts = _clipTexts[clip.File];
        _recIndex = 0;
        // Any alignment from a previous clip is dropped, so no stale start times are shown.
        _recAlign = null;
        RecordSceneName.Text = _scene.OpenScene()?.Name ?? sceneId;
        RecordStatus.Text = "";
        RecordWarn.IsVisible = false;
        RecordPanel.IsVisible = true;
        SceneControls.IsVisible = false;
        ExportSection.IsVisible = false;
        UpdateRecordUi();
        Log($"[Record] 録音アプリを開いた（scene_id={sceneId}・{_recClip.File}・{_recTexts.Count} 文）");
        return true;
    }

    private async void OnCloseRecordClicked(object? sender, EventArgs e)
    {
        // Read before closing, because CloseRecordPanelAsync resets _recBackHome.
        var home = _recBackHome;
        // The close is stored in _uiTask so other code can await the UI work still running.
        await (_uiTask = CloseRecordPanelAsync(open: false));
        if (!home) return;
        // ホームから開いた区画録音アプリだ。戻るはホームへ戻る動作（編集アプリの戻ると同じ）。
        Log("[Record] 区画の「戻る」：ホームから来たのでホームへ戻る");
        OnBackHomeClicked(sender, e);
    }

    private async void OnRecordOpenSceneClicked(object? sender, EventArgs e)
    {
        // open: true reopens the recorded scene once the panel is closed.
        await (_uiTask = CloseRecordPanelAsync(open: true));
    }

    private async Task CloseRecordPanelAsync(bool open)
    {
        _recBackHome = false;   // いつもの戻るを押したら、その場で閉じる動作に戻す
        // A running recording is stopped and placed before the panel hides, so the take is not
        // lost.
        if (_recorder is { IsRecording: true })
            await StopRecordingAsync();                 // 録音中に閉じたら、その場で止めて置く
        StopRecordPlayback();

        RecordPanel.IsVisible = false;
        SceneControls.IsVisible = true;
        ExportSection.IsVisible = true;
        // _recSceneId is not cleared on close, so the scene id is still at hand here.
        var sceneId = _recSceneId;
        UpdateButtons();
        if (open && sceneId is not null)
        {
            _uiSceneId = sceneId;
            // Buttons are refreshed again because _uiSceneId has just changed.
            UpdateButtons();
            await OpenSceneAsync(sceneId);
        }
    }

    /// <summary>
    /// The index stays within 0 to Count-1. With no texts, Next does nothing.
    /// </summary>
    private void OnRecordPrevClicked(object? sender, EventArgs e) { if (_recIndex > 0) _recIndex--; UpdateRecordUi(); }
    private void OnRecordNextClicked(object? sender, EventArgs e) { if (_recIndex < _recTexts.Count - 1) _recIndex++; UpdateRecordUi(); }

    private async void OnRecordToggleClicked(object? sender, EventArgs e)
    {
        // One button both starts and stops, depending on the recorder's state.
        if (_recorder is { IsRecording: true }) await StopRecordingAsync();
        else await StartRecordingAsync();
    }

    /// <summary>
    /// 録音を始める——マイクの権限を確かめ、RecordSampleRate・モノラル・16bit の WAV で録る。
    /// 始められたら true。
    /// </summary>
    private async Task<bool> StartRecordingAsync()
    {
        // Any playback is stopped first, so recording and playback never run at once.
        StopRecordPlayback();
        var status = await Microsoft.Maui.ApplicationModel.Permissions.CheckStatusAsync<Microsoft.Maui.ApplicationModel.Permissions.Microphone>();
        // Permission is requested only when the first check did not return Granted.
        if (status != Microsoft.Maui.ApplicationModel.PermissionStatus.Granted)
            status = await Microsoft.Maui.ApplicationModel.Permissions.RequestAsync<Microsoft.Maui.ApplicationModel.Permissions.Microphone>();
        Log($"[Record] マイクの権限：{status}");
        if (status != Microsoft.Maui.ApplicationModel.PermissionStatus.Granted)
        {
            RecordStatus.Text = Localization.Str.Record_MicDenied;
            return false;
        }
        try
        {
            // The recorder is created once and reused for later takes.
            _recorder ??= Plugin.Maui.Audio.AudioManager.Current.CreateRecorder();
            if (!_recorder.CanRecordAudio)
            {
                RecordStatus.Text = Localization.Str.Record_NoMic;
                return false;
            }
            // Each take goes to a timestamped file in the cache. It reaches the clip's target only
            // after stopping, in PlaceRecording.
            _recTempPath = Path.Combine(FileSystem.CacheDirectory, $"rec_{DateTime.Now:yyyyMMdd_HHmmss}.wav");
            // ThrowIfNotSupported turns an unsupported format into an exception, which the catch
            // below reports.
            var options = new Plugin.Maui.Audio.AudioRecorderOptions
            {
                SampleRate = RecordSampleRate,
                Channels = Plugin.Maui.Audio.ChannelType.Mono,
                BitDepth = Plugin.Maui.Audio.BitDepth.Pcm16bit,
                Encoding = Plugin.Maui.Audio.Encoding.Wav,
                ThrowIfNotSupported = true,
            };
            await _recorder.StartAsync(_recTempPath, options);
            _recWatch.Restart();
            _recIndex = 0;
            RecordStatus.Text = Localization.Str.Record_RecordingHint;
            UpdateRecordUi();
            Log($"[Record] 録り始めた：{_recTempPath}（{RecordSampleRate}Hz モノラル 16bit WAV）");
            Dispatcher.StartTimer(TimeSpan.FromMilliseconds(200), () =>
            {
                if (_recorder is not { IsRecording: true }) return false;
                RecordCurrentIndex.Text = Localization.Str.Record_IndexRecording(_recIndex + 1, _recTexts.Count, _recWatch.Elapsed.TotalSeconds);
                return true;
            });
            return true;
        }
        catch (Exception ex)
        {
            RecordStatus.Text = Localization.Str.Record_StartFailed(ex.Message);
            Log($"[Record] 録り始められなかった: {ex}");
            return false;
        }
    }

    /// <summary>録音を止めて区画の録りに置き、読む。できたら true。</summary>
    private async Task<bool> StopRecordingAsync()
    {
        // Nothing was started, so there is nothing to stop.
        if (_recorder is null || _recTempPath is null) return false;

        try
        {
            await _recorder.StopAsync();
            _recWatch.Stop();
            Log($"[Record] 止めた：{_recWatch.Elapsed.TotalSeconds:0.00} 秒（{new FileInfo(_recTempPath).Length} バイト）");
            // The result depends on whether the take could be read and placed.
            return PlaceRecording(_recTempPath, Localization.Str.Record_WhatRecorded);
        }
        catch (Exception ex)
        {
            RecordStatus.Text = Localization.Str.Record_StopFailed(ex.Message);
            Log($"[Record] 止められなかった: {ex}");
            return false;
        }
        finally
        {
            // The UI is refreshed whether stopping succeeded or failed.
            UpdateRecordUi();
        }
    }


    private async void OnRecordPickWavClicked(object? sender, EventArgs e)
    {
        try
        {
            // WAV だけを選ばせる。
            var result = await Microsoft.Maui.Storage.FilePicker.Default.PickAsync(new Microsoft.Maui.Storage.PickOptions
            {
                PickerTitle = Localization.Str.Record_PickTitle,
                FileTypes = new Microsoft.Maui.Storage.FilePickerFileType(new Dictionary<Microsoft.Maui.Devices.DevicePlatform, IEnumerable<string>>
                {
                    { Microsoft.Maui.Devices.DevicePlatform.iOS, new[] { "com.microsoft.waveform-audio" } },
                    { Microsoft.Maui.Devices.DevicePlatform.MacCatalyst, new[] { "com.microsoft.waveform-audio" } },
                    { Microsoft.Maui.Devices.DevicePlatform.Android, new[] { "audio/wav", "audio/x-wav", "audio/wave" } },
                    { Microsoft.Maui.Devices.DevicePlatform.WinUI, new[] { ".wav" } },
                }),
            });
            // A null result means the picker was cancelled, and the method returns without a UI
            // refresh.
            if (result is null) return;
            var tmp = Path.Combine(FileSystem.CacheDirectory, $"picked_{DateTime.Now:yyyyMMdd_HHmmss}.wav");
            // The picked content is copied into the cache so PlaceRecording always gets a local
            // file path.
            await using (var src = await result.OpenReadAsync())
            await using (var dst = File.Create(tmp))
                await src.CopyToAsync(dst);
            PlaceRecording(tmp, Localization.Str.Record_WhatPicked(result.FileName));
        }
        catch (Exception ex)
        {
            RecordStatus.Text = Localization.Str.Record_PickFailed(ex.Message);
        }
        // Runs after both success and failure of the pick.
        UpdateRecordUi();
    }

    /// <summary>こしらえた WAV を区画の録りに置く——読めたら true。</summary>
    private bool PlaceRecording(string path, string what)
    {
        AudioEnvelope env;
        // The WAV is parsed before anything is copied, so an unreadable file leaves the current
        // take untouched.
        try { env = AudioEnvelope.FromWav(path); }
        catch (Exception ex)
        {
            RecordStatus.Text = Localization.Str.Record_CantReadWav(what, WavErrorText(ex));
            Log($"[Record] {what}を読めない: {ex.Message}");
            return false;
        }
        // Takes under half a second are rejected, and the existing target is kept. For example, a
        // 0.3 s file is refused.
        if (env.DurationSeconds < 0.5) { RecordStatus.Text = Localization.Str.Record_TooShort(what, env.DurationSeconds); return false; }

        // Playback is stopped before the overwrite, because the player may still hold the target
        // open.
        StopRecordPlayback();
        var target = RecordTargetPath;
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        File.Copy(path, target, overwrite: true);
        Log($"[Record] {what}を置いた → {target}：{env.Describe()}");
        // The parsed envelope is passed on so the file is not read twice.
        AnalyzeRecording(target, what, env);
        return true;
    }

    /// <summary>
    /// 区画の録りを読んで文ごとの区切りに照らし合わせ、結果を知らせる。
    /// </summary>
    private void AnalyzeRecording(string path, string what, AudioEnvelope? env = null)
    {
        try
        {
            env ??= AudioEnvelope.FromWav(path);
            // The alignment is kept in _recAlign. Playback following and the per-line start times
            // in UpdateRecordUi both read it.
            _recAlign = ScriptAligner.Align(env.RmsDb, 0.01, _recTexts);
            var r = _recAlign;
            // Invariant culture keeps the decimal point a dot in every locale.
            var inv = System.Globalization.CultureInfo.InvariantCulture;

            // The ratio message leaves out the start count and end time that the split message
            // includes. Notes are joined with a space in English and with nothing otherwise.
            RecordStatus.Text = r.ByRatio
                ? Localization.Str.Record_AnalyzedByRatio(what, env.DurationSeconds.ToString("0.0", inv),
                    env.SampleRate.ToString(inv), env.Channels.ToString(inv), env.BitsPerSample.ToString(inv),
                    r.SpeechDb.ToString("0", inv), r.NoiseDb.ToString("0", inv),
                    string.Join(Localization.Str.IsEnglish ? " " : "", r.Notes.Select(RecordNoteText)))
                : Localization.Str.Record_AnalyzedSplit(what, env.DurationSeconds.ToString("0.0", inv), env.SampleRate.ToString(inv),
                    env.Channels.ToString(inv), env.BitsPerSample.ToString(inv), r.SpeechDb.ToString("0", inv),
                    r.NoiseDb.ToString("0", inv), r.Starts.Length, r.End, string.Join(Localization.Str.IsEnglish ? " " : "", r.Notes.Select(RecordNoteText)));
            Log($"[Record] {what}の区切り：{ScriptAligner.Describe(r)}（縁 {r.EdgeDb:0.0}dBFS）");

            // 声の量：声の所が文に要る目安より短ければ、録り直しを強めに出す。
            var few = FewVoice(r, _recTexts);
            if (few.few)
                Log($"[Record] 声がほとんど入っていない：声の所 {few.span:0.00} 秒・文に要る目安 {few.need:0.0} 秒（{_recTexts.Count} 文）→ 録り直しを強めに出す");
        }
        catch (Exception ex)
        {
            // On failure the alignment is cleared, so no stale start times or warnings remain.
            _recAlign = null;
            RecordStatus.Text = Localization.Str.Record_CantRead(what, WavErrorText(ex));
        }
        UpdateRecordUi();
    }

    /// <summary>
    /// 声がほとんど入っていないか。声の所（最初の声から終わりまで）が文に要る目安より
    /// 短いか、声が無い印がついているとき。
    /// </summary>
    internal static (bool few, double span, double need) FewVoice(ScriptAligner.Result r, IReadOnlyList<string> texts)
    {
        // For each line, bracketed parts (unnested) are removed and the rest is trimmed, then its
        // character count is divided by CharsPerSecondSlow and the results are summed. For
        // example, "Hello [smile] there" becomes "Hello  there", which counts 12 characters.
        double need = texts.Sum(text =>
            System.Text.RegularExpressions.Regex.Replace(text, @"\[[^\[\]]*\]", "").Trim().Length
            / CharsPerSecondSlow);
        // The span is clamped to 0 when End comes before FirstSound.
        double span = Math.Max(0, r.End - r.FirstSound);   // 声の所（最初の声から終わりまで）
        // A Silent note alone is enough, even if the span is long.
        bool few = r.Notes.Any(n => n.Kind == ScriptAligner.NoteKind.Silent) || span < need;
        return (few, span, need);
    }

    /// <summary>つかまりが見つけた印を、世界の言葉で話す。</summary>
    private static string RecordNoteText(ScriptAligner.Note n) => n.Kind switch
    {
        ScriptAligner.NoteKind.Noisy => Localization.Str.Record_NoteNoisy(n.Args[0], n.Args[1], n.Args[2]),
        ScriptAligner.NoteKind.Silent => Localization.Str.Record_NoteSilent(n.Args[0]),
        ScriptAligner.NoteKind.FewPauses => Localization.Str.Record_NoteFewPauses(n.Args[0], n.Args[1], n.Args[2], n.Args[3]),
        _ => Localization.Str.Record_NoteUnevenPace(n.Args[0], n.Args[1], n.Args[2]),
    };

    /// <summary>WAV を読めなかった理由の言葉。</summary>
    private static string WavErrorText(Exception ex) => ex is AudioEnvelope.WavFormatException wf && Localization.Str.IsEnglish
        ? wf.Problem switch
        {
            AudioEnvelope.WavProblem.NotWav => Localization.Str.Record_WavNotWav,
            AudioEnvelope.WavProblem.Broken => Localization.Str.Record_WavBroken,
            _ => Localization.Str.Record_WavUnsupported(wf.Format, wf.Bits),
        }
        : ex.Message;

    /// <summary>
    /// While playing, the same button stops playback.
    /// </summary>
    private void OnRecordPlayClicked(object? sender, EventArgs e)
    {
        if (_recPlayer is { IsPlaying: true })
        {
            StopRecordPlayback();
            UpdateRecordUi();
            return;
        }
        // Without a scene or a take on disk, there is nothing to play.
        if (_recSceneId is null || !File.Exists(RecordTargetPath)) return;
        try
        {
            // The stream is kept so it can be disposed together with the player.
            var player = CreateFilePlayer(RecordTargetPath, out var stream);
            _recPlayer = player;
            _recPlayerSource = stream;
            // The end event is handled on the main thread. The ReferenceEquals test keeps an older
            // player's end event from stopping a newer one.
            player.PlaybackEnded += (_, _) => Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() =>
            {
                if (!ReferenceEquals(_recPlayer, player)) return;
                StopRecordPlayback();
                UpdateRecordUi();
            });
            player.Play();
            // 聞きながら「読む文」を追う——次の文が始まったら、その文へ移る。
            Dispatcher.StartTimer(TimeSpan.FromMilliseconds(100), () =>
            {
                // The timer ends as soon as nothing is playing.
                if (_recPlayer is not { IsPlaying: true } p) return false;
                var r = _recAlign;
                if (r is not null)
                {
                    var i = Array.FindLastIndex(r.Starts, s => s <= p.CurrentPosition + WaitLeadSeconds);
                    if (i >= 0 && i != _recIndex) { _recIndex = i; UpdateRecordUi(); }
                }
                RecordCurrentIndex.Text = Localization.Str.Record_IndexPlaying(_recIndex + 1, _recTexts.Count, p.CurrentPosition);
                return true;
            });
        }
        catch (Exception ex)
        {
            RecordStatus.Text = Localization.Str.Record_PlayFailed(ex.Message);
        }
        UpdateRecordUi();
    }

    private void StopRecordPlayback()
    {
        // The fields are cleared before stopping, so a late PlaybackEnded check sees a different
        // player. Errors from stopping and disposing are ignored.
        var player = _recPlayer;
        var stream = _recPlayerSource;
        _recPlayer = null; _recPlayerSource = null;
        if (player is not null)
        {
            try { player.Stop(); player.Dispose(); } catch { }
        }
        try { stream?.Dispose(); } catch { }
    }

    private void UpdateRecordUi()
    {
        // Nothing is drawn until a scene has been opened in the panel.
        if (_recSceneId is null) return;
        var recording = _recorder is { IsRecording: true };
        var hasFile = File.Exists(RecordTargetPath);
        var playing = _recPlayer is { IsPlaying: true };

        RecordCurrentIndex.Text = recording
            ? Localization.Str.Record_IndexRecording(_recIndex + 1, _recTexts.Count, _recWatch.Elapsed.TotalSeconds)
            : $"{_recIndex + 1} / {_recTexts.Count}";
        // The guard keeps an empty text list from being indexed.
        RecordCurrentText.Text = _recTexts.Count > 0 ? WrapForReading(_recTexts[_recIndex]) : "";
        // The label reads stop while recording, re-record once a take exists, and record
        // otherwise.
        SetButtonText(RecordToggleButton, recording ? Localization.Str.Edit_Stop
            : hasFile ? Localization.Str.Record_Rerecord : Localization.Str.Record_Record);
        RecordPlayButton.IsEnabled = hasFile && !recording;
        SetButtonText(RecordPlayButton, playing ? Localization.Str.Record_StopPlayback : Localization.Str.Record_PlayBack);
        RecordPickButton.IsEnabled = !recording;
        RecordOpenSceneButton.IsEnabled = hasFile && !recording;

        // 声がほとんど入っていなければ、録り直しを促す。
        var fewVoice = !recording && _recAlign is { } rr && FewVoice(rr, _recTexts).few;
        // The warning shows only when not recording and an alignment reports too little voice.
        RecordWarn.Text = fewVoice ? Localization.Str.Record_FewVoice : "";
        RecordWarn.IsVisible = fewVoice;

        RecordPrevButton.IsEnabled = _recIndex > 0;
        RecordNextButton.IsEnabled = _recIndex < _recTexts.Count - 1;

        // The line list is rebuilt on every update, with the current line bold and the others
        // dimmed.
        RecordLines.Children.Clear();
        for (var i = 0; i < _recTexts.Count; i++)
        {
            // A start time is shown only when not recording and the alignment has a start for that
            // line. An ideographic space separates it from the text.
            var start = !recording && _recAlign is { } r && i < r.Starts.Length ? Localization.Str.Record_LineStartAt(r.Starts[i]) + "\u3000" : "";
            RecordLines.Children.Add(new Label
            {
                Text = $"{i + 1}. {start}{_recTexts[i]}",
                FontSize = 17,
                LineBreakMode = LineBreakMode.WordWrap,
                FontAttributes = i == _recIndex ? FontAttributes.Bold : FontAttributes.None,
                Opacity = i == _recIndex ? 1.0 : 0.55,
            });
        }
        // After the lines, the end time of the take is listed when an alignment exists.
        if (!recording && _recAlign is { } rr2)
            RecordLines.Children.Add(new Label { Text = Localization.Str.Record_EndAt(rr2.End), FontSize = 17, Opacity = 0.55 });
    }
}
