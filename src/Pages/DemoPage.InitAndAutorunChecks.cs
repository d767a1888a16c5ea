using System.Text.Json;
using NorroRia.Appearance;
using static NorroRia.Audio.VoicevoxCore;
using NorroRia.Motion;
using NorroRia.Rbfx;
using static NorroRia.Rbfx.SceneAssembler;
using NorroRia.Storage;
using NorroRia.Studio;
using Microsoft.Maui.Storage;
using Plugin.Maui.Audio;

namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
    internal string SpeechCreditForCheck { get; private set; } = "";
    internal string SceneInfoForCheck => (SceneInfoLabel.Text ?? "").Replace('\u00A0', ' ').Trim();
    internal bool SceneInfoRowKeptForCheck => SceneInfoLabel.IsVisible && SceneInfoLabel.Height > 0;
    private static bool OtherLanguageBundled(SceneArchive.Entry e) => e.Bundled && OtherLanguageBundledId(e.Id);
    private static bool OtherLanguageBundledId(string id)
    {
        if (Localization.Str.IsEnglish)
            return !id.EndsWith("_en", StringComparison.Ordinal) && BundledSceneIds.Contains(id + "_en");
        return id.EndsWith("_en", StringComparison.Ordinal) && BundledSceneIds.Contains(id[..^3]);
    }
    private static IAudioPlayer CreateFilePlayer(string path, out Stream source)
    {
        source = null;
        return AudioManager.Current.CreatePlayer(path);
    }

    /// <summary>話し声（鳴らす部品と、いま読み出している素材）。</summary>
    private IAudioPlayer _audio => _sounds.Count > 0 ? _sounds[0].Player : null;
    private ScenePlayer.AudioClip _audioClip => _sounds.Count > 0 ? _sounds[0].Clip : null;
    private bool _audioStarted => _sounds.Count > 0 && _sounds[0].Started;
    /// <summary>音を切る確かめ用。</summary>
    private static bool AudioMuted => Environment.GetEnvironmentVariable("ATOI_NO_AUDIO") == "1";
    private static bool GarmentLagsOneFrame => Environment.GetEnvironmentVariable("ATOI_GARMENT_LAG") == "1";
    /// <summary>照合用だけ、図を従来の本体多角形（スキンメッシュ）で形作る（回帰）。</summary>
    private static GarmentDisplay GarmentDisplayMode => Environment.GetEnvironmentVariable("ATOI_GARMENT_DISPLAY") == "skinned" ? GarmentDisplay.Skinned : GarmentDisplay.Dynamic;

    protected override BoxView RbfxHostSurface => Demo3DSurface;

    protected override (float R, float G, float B, float A) RbfxClearColor => (0.24f, 0.25f, 0.28f, 1f);

    protected override float RbfxLightHeightOffset => 30f;

    private static void Log(string message) => Console.WriteLine(message);

    private void SetStatus(string message, bool ok)
    {
        StatusLabel.Text = message;
        Log("[Demo] " + (ok ? "": "NG: ") + message);
    }

    protected override async void OnRbfxInitialized()
    {
        _reinitPending = RbfxInitCount > 1;
        try { await OnRbfxInitializedCoreAsync(); }
        finally { _reinitPending = false; UpdateButtons(); }
    }
    private async Task OnRbfxInitializedCoreAsync()
    {
        _initPathAt = RbfxInitCount;
        await LoadThumbIndexAsync();
        RescanAppearances();
        try
        {
            _catalog = await AppearanceItemCatalog.LoadAsync();
            await using var rig = await FileSystem.OpenAppPackageFileAsync("bodies/rigdef-1.json");
            _rigdef = (await JsonDocument.ParseAsync(rig)).RootElement.Clone();
            Log("[Demo] 品目の一覧：" + string.Join("・", _catalog.Ids));
        }
        catch (Exception e) { Log("[Demo] 品目の一覧を読めなかった: " + e.Message); }
        try
        {
            _setCatalog = await StageSetCatalog.LoadAsync(Log);
            Log("[Demo] 撮影セットの一覧：" + string.Join("・", _setCatalog.Ids));
            _propCatalog = await PropCatalog.LoadAsync(Log);
            Log("[Demo] 物の品目の一覧：" + string.Join("・", _propCatalog.Ids));
            await AssetCatalog.LoadAsync();
            _mySetGen = MySetStore.Generation;
        }
        catch (Exception e) { Log("[Demo] 撮影セットの一覧を読めなかった: " + e.Message); }
        UpdateButtons();

        // 品目の上書き（自動検査用）
        var ov = Environment.GetEnvironmentVariable("ATOI_ITEMS");
        if (ov != null) _overrideItems = ov.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(id => (System.Text.Json.Nodes.JsonNode)System.Text.Json.Nodes.JsonValue.Create(id)!).ToList();
        var ovJson = Environment.GetEnvironmentVariable("ATOI_ITEMS_JSON");
        if (ovJson != null && ovJson.Length > 0) { try { _overrideItems = System.Text.Json.Nodes.JsonNode.Parse(ovJson)!.AsArray().Select(n => n!.DeepClone()).ToList(); } catch (Exception e) { Log("[Demo] ATOI_ITEMS_JSON を読めない: " + e.Message); } }

        // 動きの一覧を読む。失敗しても先へ進む。
        if (RbfxInitCount > 1 && _motions.Count > 0) Log($"[Demo] 動きの一覧 {_motions.Count} 本は前のを使う（作り直し {RbfxInitCount} 回目）");
        else try
        {
            var libSw = System.Diagnostics.Stopwatch.StartNew();
            _motions = await MotionLibrary.LoadAllAsync();
            _dlGen = AssetDownloads.Generation;
            Log($"[Demo] 動きの一覧 {_motions.Count} 本を読んだ {libSw.Elapsed.TotalMilliseconds:0} ms（5-59 (3)）");
            // 確かめ用のスイッチ：刻みを使わない
            var noBeat = Environment.GetEnvironmentVariable("ATOI_BEAT_WARP");
            if (noBeat == "off" || noBeat == "0") _motions = _motions.Select(m => m with { Beat = null }).ToList();
        }
        catch (Exception e) { SetStatus(Localization.Str.Main_MotionListLoadFailed(e.Message), false); }

        if (RbfxInitCount > 1 && int.TryParse(Environment.GetEnvironmentVariable("ATOI_SLOW_REINIT_MS"), out var slowMs) && slowMs > 0)
        { Log($"[Demo] 作り直しの道を {slowMs} ms 遅らせる（ATOI_SLOW_REINIT_MS）"); await Task.Delay(slowMs); }

        _linkCheckedAtInit = RbfxInitCount;
        if (PendingLink is { } link) { PendingLink = null; if (RbfxInitCount > 1) await RestoreAfterReinitAsync(link); else await OpenPresLinkAsync(link, true); return; }
        if (PendingStart is { } first) { PendingStart = null; await StartFromHomeAsync(first); return; }
        if (RbfxInitCount > 1) { await RestoreAfterReinitAsync(); return; }
        SetStatus(Localization.Str.Main_Ready3D, true);
        await ApplyAutorunOrientationAsync();
        var autorun = Environment.GetEnvironmentVariable("ATOI_AUTORUN");
        switch (autorun)
        {
            case "demo": await AutoCheckAsync(); break;
            case "demo-scene": await SceneCheckAsync(); break;
            case "demo-exposure": await ExposureCheckAsync(); break;
            case "demo-posetrack": await PoseTrackAsync(); break;
            case "demo-video": await VideoFramesAsync(); break;
            case "demo-bake": await BakeCheckAsync(); break;
            case "demo-bake-batch": await BakeBatchAsync(); break;
            case "demo-garment-assets": await GarmentAssetBuildAsync(); break;
            case "demo-dress-textures": await DressTextureBuildAsync(); break;
            case "demo-garment-switch": await GarmentSwitchCheckAsync(); break;
            case "demo-memory": await MemoryCheckAsync(); break;
            case "demo-power": await PowerCheckAsync(); break;
            case "demo-restart": await RunRestartDemoAsync(); break;
            case "demo-appearance": await AppearanceSwitchCheckAsync(); break;
            case "demo-shell": await ShellCheckAsync(); break;
            case "demo-lipsync": await LipsyncCheckAsync(); break;
            case "demo-vv-synth": await VoicevoxSynthCheckAsync(); break;
            case "demo-vv-open": await VoicevoxOpenCheckAsync(); break;
            case "demo-script": await RunScriptCheckAsync(); break;
            case "demo-script-import": await ScriptImportCheckAsync(); break;
            case "demo-talk-import": await TalkImportCheckAsync(); break;
            case "demo-vv-mem": await VoicevoxMemCheckAsync(); break;
            case "demo-vv-clean": VoicevoxCheckCleanUp(); break;
            case "demo-lipdump": await LipDumpAsync(); break;
            case "demo-audio": await RunAudioCheckAsync(); break;
            case "demo-expr": await ExpressionShotsAsync(); break;
            case "demo-export": await ExportCheckAsync(); break;
            case "demo-live": await LiveL1DiagAsync(); break;
            case "demo-live-camera": await LiveCameraCheckAsync(); break;
            case "demo-live-recv": await LiveRecvCheckAsync(); break;
            case "demo-live-slides": await LiveSlidesShowcaseAsync(); break;
            case "demo-live-prep-text": await RunLivePrepTextAsync(); break;
            case "demo-live-board": await LiveBoardCheckAsync(); break;
            case "demo-live-stream": await StreamTestAsync(); break;
            case "demo-stream-leak": StreamLeakScanCheck(); break;
            case "demo-stream-key": StreamKeyStoreCheck(); break;
            case "demo-live-ui": await LiveUiLoopAsync(); break;
            case "demo-slides": await CheckSlidesAsync(); break;
            case "demo-ar-probe": await ArProbeAsync(); break;
            case "demo-ar": await ArModeAutorunAsync(); break;
            case "demo-arcore-probe": await ArCoreProbeAsync(); break;
            case "demo-ar-math": await ArMathCheckAsync(); break;
            case "demo-pres-pack": await RunPresPackCheckAsync(); break;
            case "demo-pres-sign": await PresSignCheckAsync(); break;
            case "demo-pres-actor": await RunActorChecksAsync(); break;
            case "demo-pres-edge": await RunPresenterEdgeAsync(); break;
            case "demo-video-slides": await VideoCheckAsync(); break;
            case "demo-export-ui": await DevExportThroughUiAsync(); break;
            case "demo-set": await StageSetCheckAsync(); break;
            case "demo-outdoor-probe": await OutdoorProbeAsync(); break;
            case "demo-outdoor-set": await OutdoorSetCheckAsync(); break;
            case "demo-outdoor-meadow": await OutdoorMeadowCheckAsync(); break;
            case "demo-outdoor-forest": await OutdoorForestCheckAsync(); break;
            case "demo-blocking": await RunBlockingCheckAsync(); break;
            case "demo-pierce": await RunPierceProbeAsync(); break;
            case "demo-captions": await CaptionCheckAsync(); break;
            case "demo-caption-preview": await CaptionPreviewCheckAsync(); break;
            case "demo-caption-lang": await RunCaptionLanguageCheckAsync(); break;
            case "demo-record": await RecordCheckAsync(); break;
            case "demo-template": await RunTemplateCheckAsync(); break;
            case "demo-template-ui": await RunTemplateFlowUiCheckAsync(); break;
            case "demo-crowd": await CrowdProbeAsync(); break;
            case "demo-blocks": await BlocksCheckAsync(); break;
            case "demo-path": await RunPathCheckAsync(); break;
            case "demo-gaze": await RunGazeCheckAsync(); break;
            case "demo-edit": await EditCheckAsync(); break;
            case "demo-edit-ui": await EditUiCheckAsync(); break;
            case "demo-edit-tempo": await EditTempoCheckAsync(); break;
            case "demo-edit-mem": await EditMemCheckAsync(); break;
            case "demo-scenes-ui": await ScenesUiCheckAsync(); break;
            case "demo-choreo": await ChoreoCheckAsync(); break;
            case "demo-light-live": await LightLiveCheckAsync(); break;
            case "demo-ears": await EarHeightCheckAsync(); break;
            case "demo-ops": await OpsCheckAsync(); break;
            case "demo-videofit": await VideoFitCheckAsync(); break;
            case "demo-open-ui": await OpenLikeButtonAsync(); break;
            case "demo-jacket-hands": await JacketHandsCheckAsync(); break;
            case "demo-open-notice": await OpenNoticeCheckAsync(); break;
            case "demo-nudity": await NudityCheckAsync(); break;
            case "demo-song-read": await SongReadCheckAsync(); break;
            case "demo-separate": await SeparateCheckAsync(); break;
            case "demo-separate-voice": await SeparateVoiceCheckAsync(); break;
            case "demo-song-lines": await SongLinesCheckAsync(); break;
            case "demo-bring-song": await BringSongCheckAsync(); break;
            case "demo-song-decode": await SongDecodeCheckAsync(); break;
            case "demo-song-line-timing": await LineTimingCheckAsync(); break;
            case "demo-whisper-pack": await WhisperPackCheckAsync(); break;
            case "demo-bring-pick": await BringPickCheckAsync(); break;
            case "demo-bring-combo": await RunComboCheckAsync(); break;
            case "demo-ui-walk": await UiWalkCheckAsync(); break;
            case "demo-floorplan": await FloorPlanCheckAsync(); break;
            case "demo-aspect": await AspectCheckAsync(); break;
            case "demo-ui-look": await UiLookAsync(); break;
#if TESTMODE
            case "demo-thumbs": await RunThumbShootAsync(); break;
#endif
            case "demo-actor-stills": await ActorStillsAsync(); break;
            case "demo-tshirt-arms": await TshirtArmsCheckAsync(); break;
            case "demo-learn-stills": await LearnStillsAsync(); break;
            case "demo-asset-stills": await AssetStillsAsync(); break;
            case "demo-studio-stills": await StudioStillsAsync(); break;
            case "demo-pick": await PickCheckAsync(); break;
            case "demo-collar": await CollarStillsAsync(); break;
        }
    }
    private bool Stale(int gen) => gen != _engineGen;

    // ---- ATOI_AUTORUN の確かめ（場面を開いて、名のとおりに測る・撮る） ----

    /// <summary>場面を開き、再生を止めて時刻 t の姿勢にする。開けなければ NG を残して false。</summary>
    private async Task<bool> OpenPinnedAsync(string tag, double t, string? sceneId = null)
    {
        if (!await OpenSceneAsync(sceneId))
        {
            Log($"[{tag}] NG 場面を開けなかった：{StatusLabel.Text}");
            return false;
        }
        _running = false;
        PauseAudio();
        _clock = t;
        _lastCut = null;
        await Task.Delay(600);
        return true;
    }

    /// <summary>demo-set：場面を開き、いまの立ち位置の確かめ（ATOI_SET_* の通しも）を走らせる。</summary>
    private async Task StageSetCheckAsync()
    {
        Log("[Place] ===== 立ち位置の確かめ 開始 =====");
        if (await OpenPinnedAsync("Place", 0))
            await PlaceChecksAsync(FreshShotDirectory("atoi_set"), _scene.Pattern?.BodyId ?? "");
        Log("[Place] ===== 終わり =====");
    }

    /// <summary>demo-floorplan：壁に付けた戸と窓の確かめ（F12〜F16）を画の置き場を作って走らせる。</summary>
    private Task FloorPlanCheckAsync() => PcInspectDoorWindow(FreshShotDirectory("atoi_floorplan"));

    /// <summary>
    /// demo-aspect：横縦比ごとに、0.5 秒おきのカメラで主役の頭の上端が画の中に入るかを数える。
    /// </summary>
    private async Task AspectCheckAsync()
    {
        Log("[Aspect] ===== 横縦比ごとの収まり 開始 =====");
        if (!await OpenPinnedAsync("Aspect", 0)) return;
        if (_player is null || _camAnchors is not { } anchors) { Log("[Aspect] NG 目印が測れない"); return; }
        foreach (var asp in new[] { 16f / 9f, 4f / 3f, 1f, 9f / 16f })
        {
            int ok = 0, ng = 0;
            for (double t = 0; t <= _player.LengthSeconds; t += 0.5)
            {
                if (_player.CameraAt(t, anchors, _views, asp, CurrentBackdrop()) is not { } pose) continue;
                if (PointsInFrame(pose, new[] { anchors.HeadTop }, asp, 0f)) ok++;
                else
                {
                    ng++;
                    Log(string.Create(Inv, $"[Aspect] NG {SceneCamera.AspectName(asp)} {t:0.0} 秒：頭の上端が画の外"));
                }
            }
            Log($"[Aspect] {(ng == 0 ? "OK" : "NG")} {SceneCamera.AspectName(asp)}：入った {ok}・外 {ng}");
        }
        Log("[Aspect] ===== 終わり =====");
    }

    /// <summary>demo-collar：襟まわりの寄りの画を四方から撮る。</summary>
    private async Task CollarStillsAsync()
    {
        Log("[Collar] ===== 襟の画 開始 =====");
        if (!await OpenPinnedAsync("Collar", 1.0)) return;
        string dir = FreshShotDirectory("atoi_collar");
        foreach (var az in new[] { 0f, 45f, 90f, 180f })
            await SaveShotAsync(dir, string.Create(Inv, $"collar_{az:0}"), "close", az);
        Log("[Collar] 画の置き場：" + dir);
        Log("[Collar] ===== 終わり =====");
    }

    /// <summary>demo-expr：置ける表情ごとに顔へ止めて、顔の寄りを撮る（初めに素の顔）。</summary>
    private async Task ExpressionShotsAsync()
    {
        Log("[Expr] ===== 表情の画 開始 =====");
        if (!await OpenPinnedAsync("Expr", 1.0)) return;
        string dir = FreshShotDirectory("atoi_expr");
        await SaveShotAsync(dir, "expr_none", "head", 0f);
        try
        {
            foreach (var expr in SceneEdit.PlaceableExprs)
            {
                if (!_scene.MorphNames.Contains(expr)) { Log($"[Expr] NG 体に表情 {expr} が無い"); continue; }
                _exprHold = new Dictionary<string, float> { [expr] = 1f };
                ApplyExprHold();
                await Task.Delay(300);
                await SaveShotAsync(dir, "expr_" + expr, "head", 0f);
            }
        }
        finally { _exprHold = null; }
        Log("[Expr] 画の置き場：" + dir);
        Log("[Expr] ===== 終わり =====");
    }

    /// <summary>
    /// demo-exposure：0.5 秒おき（ATOI_EXPOSURE_STEP）に姿勢を止め、肌の見え（前腕と手を除く）を量って表にする。
    /// </summary>
    private async Task ExposureCheckAsync()
    {
        Log("[Exposure] ===== 肌の見え 開始 =====");
        if (!await OpenPinnedAsync("Exposure", 0) || _player is null) return;
        double step = double.TryParse(Env("ATOI_EXPOSURE_STEP", "0.5"), System.Globalization.NumberStyles.Float, Inv, out var st) && st > 0 ? st : 0.5;
        var rows = new List<string> { "t\texposed_px\tgarment_px\tratio" };
        int max = 0; double maxAt = 0;
        for (double t = 0; t <= _player.LengthSeconds; t += step)
        {
            _clock = t;
            await Task.Delay(200);
            if (MeasureExposure(480, true) is not { } r) continue;
            rows.Add(string.Create(Inv, $"{t:0.00}\t{r.ExposedPixels}\t{r.GarmentPixels}\t{r.ExposedRatio:0.0000}"));
            if (r.ExposedPixels > max) { max = r.ExposedPixels; maxAt = t; }
        }
        string dir = FreshShotDirectory("atoi_exposure");
        await File.WriteAllLinesAsync(Path.Combine(dir, "exposure.tsv"), rows);
        Log(string.Create(Inv, $"[Exposure] {rows.Count - 1} 時刻・いちばん見えた {max} 画素（{maxAt:0.00} 秒）→ {dir}"));
        Log("[Exposure] ===== 終わり =====");
    }

    /// <summary>demo-pres-sign：ATOI_PRES_SIGN_LINK の発表の包みを開き、署名の判定（受けたか断ったか）を残す。</summary>
    private async Task PresSignCheckAsync()
    {
        Log("[PresSign] ===== 包みの署名 開始 =====");
        string link = Env("ATOI_PRES_SIGN_LINK", "");
        if (link.Length == 0) { Log("[PresSign] NG ATOI_PRES_SIGN_LINK が無い"); return; }
        var r = await OpenPresLinkAsync(link);
        Log($"[PresSign] {r.Outcome}・{r.Code}・{r.Message}（{r.Ms} ms）");
        Log("[PresSign] ===== 終わり =====");
    }

    /// <summary>屋外のセット setId で場面を開き、メモリと画を残す。</summary>
    private async Task OutdoorSetStillsAsync(string tag, string setId)
    {
        Log($"[Outdoor] ===== {tag}（{setId}） 開始 =====");
        _setCatalog = await Motion.StageSetCatalog.LoadAsync(Log);
        _uiSet = setId;
        if (await OpenPinnedAsync("Outdoor", 1.0))
        {
            Log("[Outdoor] 開いた：" + Utilities.ProcessMemory.Describe());
            string dir = FreshShotDirectory("atoi_" + tag);
            foreach (var az in new[] { 0f, 90f, 180f, 270f })
                await SaveShotAsync(dir, string.Create(Inv, $"{tag}_{az:0}"), "wide", az);
            Log("[Outdoor] 画の置き場：" + dir);
        }
        Log("[Outdoor] ===== 終わり =====");
    }

    /// <summary>demo-outdoor-set：ATOI_OUTDOOR_SET の屋外のセット（既定は試しのセット）。</summary>
    private Task OutdoorSetCheckAsync() => OutdoorSetStillsAsync("outdoor_set", Env("ATOI_OUTDOOR_SET", ProbeSetId));

    /// <summary>demo-outdoor-meadow：草原のセット。</summary>
    private Task OutdoorMeadowCheckAsync() => OutdoorSetStillsAsync("outdoor_meadow", "outdoor_meadow");

    /// <summary>demo-outdoor-forest：森のセット。</summary>
    private Task OutdoorForestCheckAsync() => OutdoorSetStillsAsync("outdoor_forest", "outdoor_forest");

    /// <summary>AR の確かめの置き場（evsalia_ar_out/tag）を空けて、ここでは AR が無いことを残し、done.txt で閉じる。</summary>
    private async Task ArHostOnlyCheckAsync(string head, string defaultTag, string what)
    {
        string tag = Env("EVSALIA_AR_TAG", defaultTag);
        string outDir = Path.Combine(VideoFitRoot(), "evsalia_ar_out", tag);
        Directory.CreateDirectory(outDir);
        foreach (var name in new[] { "done.txt", "error.txt", "summary.txt" })
            File.Delete(Path.Combine(outDir, name));
        Log(head + $"===== {what} 開始 tag=" + tag + " =====");
        Log(head + $"NG {what}は iOS だけ");
        await File.WriteAllTextAsync(Path.Combine(outDir, "done.txt"), DateTime.Now.ToString("O"));
        Log(head + $"===== {what} 終了 =====");
    }

    /// <summary>demo-ar-probe：AR の試し。</summary>
    private Task ArProbeAsync() => ArHostOnlyCheckAsync("[ARP] ", "arp", "AR の試し");

    /// <summary>demo-ar-math：AR の置き方の計算の確かめ。</summary>
    private Task ArMathCheckAsync() => ArHostOnlyCheckAsync("[ARMath] ", "armath", "AR の置き方の計算の確かめ");

    /// <summary>
    /// demo-ops：見た目の操作を 1 つずつ量る（場面を開く・化粧をかけ直す・髪の色）。行は ops.tsv に、
    /// ATOI_OPS_SHOTS=1 なら操作ごとの画も残す。
    /// </summary>
    private async Task OpsCheckAsync()
    {
        Log("[Ops] ===== 操作の時間 開始 =====");
        var b = new OpsRun { page = this, dir = FreshShotDirectory("atoi_ops"), shots = Env("ATOI_OPS_SHOTS", "0") == "1" };
        _opsProbe = true;
        try
        {
            var open = await b.RunOpAsync(b.OpenSceneOpAsync, "scene", Env("ATOI_SCENE", DefaultSceneId), "開く");
            if (open.Ok)
            {
                await b.RunOpAsync(b.MakeupOpAsync, "makeup", "化粧", "今の化粧をかけ直す");
                await b.RunOpAsync(b.HairColorOpAsync, "color", "髪の色", "明るさ 10・色味 7");
            }
        }
        finally { _opsProbe = false; }
        var lines = new List<string> { "kind\tname\tcondition\tok\top_ms\tshown_ms\tmax_stall_ms\tmem_before\tmem_after\tmem_peak\ttop\tnote" };
        lines.AddRange(b.rows.Select(r => string.Join('\t', r.Kind, r.Name, r.Condition, r.Ok ? "1" : "0",
            r.OpMs.ToString("0", Inv), r.ShownMs.ToString("0", Inv), r.MaxStallMs.ToString("0", Inv),
            r.MemBefore.ToString("0", Inv), r.MemAfter.ToString("0", Inv), r.MemPeak.ToString("0", Inv), r.Top, r.Note)));
        await File.WriteAllLinesAsync(Path.Combine(b.dir, "ops.tsv"), lines);
        Log($"[Ops] {b.rows.Count} 操作・NG {b.rows.Count(r => !r.Ok)} → {b.dir}");
        Log("[Ops] ===== 終わり =====");
    }

    /// <summary>
    /// demo-jacket-hands：上着の場面（ATOI_SCENE）を開いて流し、開いた時・流し始め・1 秒ごと（ATOI_JH_SECONDS
    /// 秒まで）の手の骨と描いた布を残す。
    /// </summary>
    private async Task JacketHandsCheckAsync()
    {
        JhLog("===== 上着と手 開始 =====");
        if (!await OpenSceneAsync()) { JhLog("NG 場面を開けなかった：" + StatusLabel.Text); return; }
        HandBones("開いた");
        JhDraw("開いた");
        int seconds = int.TryParse(Env("ATOI_JH_SECONDS", "5"), out var n) && n > 0 ? n : 5;
        _clock = 0;
        _running = true;
        for (int k = 0; k <= seconds; k++)
        {
            string when = k == 0 ? "流し始め" : $"{k} 秒";
            HandBones(when);
            JhDraw(when);
            await Task.Delay(1000);
        }
        _running = false;
        PauseAudio();
        JhLog("===== 終わり =====");
    }

    /// <summary>
    /// demo-bring-song：ATOI_SONG（と ATOI_LYRICS）から曲の場面を組み、段ごとの時間とメモリを残す。
    /// ATOI_BRING_FROM_BAR・ATOI_BRING_BARS で小節を選び、ATOI_BRING_CANCEL_S 秒でやめる。
    /// </summary>
    private async Task BringSongCheckAsync()
    {
        Log("[BringSong] ===== 曲を持ち込む 開始 =====");
        string song = Env("ATOI_SONG", ""), lyr = Env("ATOI_LYRICS", "");
        if (song.Length == 0 || !File.Exists(song)) { Log("[BringSong] NG 曲が無い（ATOI_SONG）"); return; }
        string id = Env("ATOI_BRING_ID", "bring_song_check");
        int? fromBar = int.TryParse(Env("ATOI_BRING_FROM_BAR", ""), out var fb) ? fb : null;
        int? bars = int.TryParse(Env("ATOI_BRING_BARS", ""), out var nb) ? nb : null;
        using var cancelCts = new CancellationTokenSource();
        if (double.TryParse(Env("ATOI_BRING_CANCEL_S", ""), System.Globalization.NumberStyles.Float, Inv, out var cancelAt) && cancelAt > 0)
            cancelCts.CancelAfter(TimeSpan.FromSeconds(cancelAt));
        var swAll = System.Diagnostics.Stopwatch.StartNew();
        BringSongOutcome outcome;
        using (var mem = new MemoryWatch(false))
        {
            try
            {
                outcome = await Task.Run(() => BringSongWithStagesAsync(song, lyr, id, fromBar, bars, mem, swAll, null, cancelCts));
            }
            catch (OperationCanceledException) { LogBringSongCancelled(cancelAt); return; }
            foreach (var st in mem.Finish())
                Log($"[BringSong] メモリ {st.Name}：{st.StartMb:0}→{st.EndMb:0} MB（最大 {st.MaxMb:0} MB）");
        }
        foreach (var (step, ms) in outcome.Timings)
            Log($"[BringSong] {step} {ms:0} ms");
        Log(outcome.Stopped is null
            ? $"[BringSong] OK 場面 {outcome.SceneId}（{swAll.Elapsed.TotalSeconds:0.0} 秒）"
            : $"[BringSong] NG {outcome.Stopped}：{outcome.StoppedDetail}");
        Log("[BringSong] ===== 終わり =====");
    }

    /// <summary>
    /// demo-asset-stills：目録の品（ATOI_ASSETS でカンマ区切りに絞る）をひとつずつ見るだけの場面に組んで開き、
    /// 全身の画を撮る。
    /// </summary>
    private async Task AssetStillsAsync()
    {
        Log("[Asset] ===== 品の画 開始 =====");
        await AssetCatalog.LoadAsync();
        var only = Env("ATOI_ASSETS", "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet();
        string dir = FreshShotDirectory("atoi_asset_stills");
        int ok = 0, ng = 0;
        foreach (var a in AssetCatalog.All.Where(x => only.Count == 0 || only.Contains(x.Key)))
        {
            await RenderAssetPreviewAsync(a);
            if (!await OpenPinnedAsync("Asset", 1.0, AssetPreviewSceneId)) { ng++; continue; }
            await SaveShotAsync(dir, "asset_" + a.Key, "full_body", 0f);
            ok++;
        }
        Log($"[Asset] 撮った {ok}・開けない {ng} → {dir}");
        Log("[Asset] ===== 終わり =====");
    }

    /// <summary>demo-bring-pick：曲と歌詞を選ぶ画面から曲の場面を作る道を通し、できたか・かかった時間・開いた場面を残す。</summary>
    private async Task BringPickCheckAsync()
    {
        Log("[BringSongPick] ===== 選んで持ち込む 開始 =====");
        var sw = System.Diagnostics.Stopwatch.StartNew();
        bool made = await BringSongFromPickerAsync();
        Log($"[BringSongPick] {(made ? "OK 作って開いた " + _openSceneId : "NG 作らなかった（" + StatusLabel.Text + "）")}（{sw.Elapsed.TotalSeconds:0.0} 秒）");
        Log("[BringSongPick] ===== 終わり =====");
    }

    /// <summary>
    /// demo-dress-textures：場面（ATOI_SCENE）を開き、段のある服の部位の布地をパッケージから写さずに描き直して、
    /// パッケージへ入れる置き場（ATOI_DRESS_TEX_OUT、無ければ新しい置き場）へ写す。
    /// </summary>
    private async Task DressTextureBuildAsync()
    {
        Log("[DressTex] ===== 服の布地を作る 開始（" + NorroRia.Bake.DressTextures.Version + "） =====");
        if (!await OpenSceneAsync()) { Log("[DressTex] NG 場面を開けなかった：" + StatusLabel.Text); return; }
        if (_lastLivePlan is not { } plan) { Log("[DressTex] NG 服の計画が無い（軽いの服でない）"); return; }
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var files = await PrepareLiveTexturesAsync(plan, fromPackage: false);
        string outDir = Env("ATOI_DRESS_TEX_OUT", "");
        outDir = outDir.Length > 0 ? Directory.CreateDirectory(outDir).FullName : FreshShotDirectory("atoi_dress_tex");
        int copied = 0;
        foreach (var (file, white) in files)
            foreach (var f in new[] { file, white })
            {
                if (string.IsNullOrEmpty(f) || !File.Exists(f)) continue;
                File.Copy(f, Path.Combine(outDir, Path.GetFileName(f)), true);
                copied++;
            }
        Log($"[DressTex] 部位 {files.Count}・写したファイル {copied}（{sw.Elapsed.TotalSeconds:0.0} 秒）→ {outDir}");
        Log("[DressTex] ===== 終わり =====");
    }

    /// <summary>
    /// demo-videofit：映像の当て（ATOI_VIDEOFIT_IN、相対の名は一時の置き場の atoi_videofit_in の下）を読み、体に当てた
    /// 動きを .ani に書いて、段ごとの時間と手の回数を残す。
    /// </summary>
    private async Task VideoFitCheckAsync()
    {
        Log("[VideoFit] ===== 映像から動きを当てる 開始 =====");
        string input = Env("ATOI_VIDEOFIT_IN", "");
        if (input.Length > 0 && !Path.IsPathRooted(input)) input = Path.Combine(VideoFitRoot(), "atoi_videofit_in", input);
        if (input.Length == 0 || !File.Exists(input)) { Log($"[VideoFit] NG 映像の当てが無い（ATOI_VIDEOFIT_IN={input}）"); return; }
        var sw = System.Diagnostics.Stopwatch.StartNew();
        _l1Assets ??= Motion.VideoFit.VideoFitPipeline.Assets.FromJson(
            await ReadPackageText("videofit/rig_h165_muscular.json"),
            await ReadPackageText("videofit/vocab_h165_muscular.json"),
            await ReadPackageText("videofit/hand_model_R_h165_muscular.json"),
            await ReadPackageText("videofit/hand_model_L_h165_muscular.json"),
            await ReadPackageText("videofit/body_mesh_h165_muscular.json"),
            await ReadPackageText("bodies/rigdef-1.json"));
        var assets = _l1Assets;
        string name = Path.GetFileNameWithoutExtension(input);
        var video = Motion.VideoFit.VfVideo.Load(input);
        var result = await Task.Run(() => Motion.VideoFit.VideoFitPipeline.Run(video, assets, name));
        string outDir = FreshShotDirectory("atoi_videofit");
        string ani = Path.Combine(outDir, name + ".ani");
        result.Ani.Write(ani);
        Log("[VideoFit] 段ごと：" + string.Join("・", result.Ms.Select(kv => string.Create(Inv, $"{kv.Key} {kv.Value:0}"))));
        Log(string.Create(Inv, $"[VideoFit] OK {name}：後ろに回った手 {result.BehindFrames.Count} 回・{sw.Elapsed.TotalSeconds:0.0} 秒 → {ani}"));
        Log("[VideoFit] ===== 終わり =====");
    }
}
