/*
 * Holds the set-building mode, the hooks that let checks read and drive it, and an
 * environment-driven voice separation benchmark. StartSetBuildAsync checks the base id against the
 * set catalog, closes other panels and modes, creates a SetBuildState, writes and opens
 * SetBuildSceneId, then starts playback and shows the floor plan. Edits show up through
 * SetBuildDirty, and UpdateSetBuildTop marks the title with an asterisk. SaveSetBuildAsync names a
 * new set, captures a thumbnail with the plan hidden, writes it and then points the state at the
 * saved id. LeaveSetBuildAsync settles unsaved changes, stops work, tears the mode down and
 * navigates back to the assets page.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using NorroRia.Audio;
using NorroRia.Localization;
using NorroRia.Media;
using NorroRia.Motion;
using NorroRia.Rbfx;
using NorroRia.Storage;
using NorroRia.Studio;
using NorroRia.Ui;
using NorroRia.Utilities;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;

namespace NorroRia.Pages;

/// <summary>
/// 「セットを組む」画面。今あるセットを「もと」にして配置・ライト・背景を直し、マイセットとして守る。
/// 入っている間は専用の場面（SetBuildSceneId）を開く。
/// </summary>
public partial class DemoPage
{
    // 環境変数で渡された曲を部品で分けて、かかった時間とメモリを書き残す。
    private async Task SeparateVoiceCheckAsync()
    {
        Log("[SepVoice] ===== 部品で分ける 開始 =====");
        try
        {
            // The spec is either "name=path" or just a path. For example, "song=a/b.wav" gives
            // name "song" and path "a/b.wav", and "clip.wav" gives name "clip". The split is
            // limited to two parts, so any later '=' stays in the path. A relative path is
            // resolved under ShotRoot.
            string spec = Environment.GetEnvironmentVariable("EVSALIA_SEPARATE_WAV") ?? "";
            string[] specParts = spec.Split('=', 2);
            string name = specParts.Length == 2 ? specParts[0] : Path.GetFileNameWithoutExtension(spec);
            string path = specParts.Length == 2 ? specParts[1] : spec;
            if (!Path.IsPathRooted(path))
                path = Path.Combine(ShotRoot, path);
            string voiceEnv = Environment.GetEnvironmentVariable("EVSALIA_SEPARATE_VOICE");
            // The voice defaults to hq_mid. An "hq" prefix selects HighQuality, and a "_mid"
            // suffix downmixes the input to one channel.
            string voice = !string.IsNullOrEmpty(voiceEnv) ? voiceEnv : "hq_mid";
            // The repeat count falls back to 2 when the variable is missing, unparsable, zero or
            // negative.
            int repeat = int.TryParse(Environment.GetEnvironmentVariable("EVSALIA_SEPARATE_REPEAT"), out int r) && r > 0 ? r : 2;
            SoundIsolationVoice.Kind kind = voice.StartsWith("hq", StringComparison.Ordinal)
                ? SoundIsolationVoice.Kind.HighQualityVoice
                : SoundIsolationVoice.Kind.Voice;
            bool mid = voice.EndsWith("_mid", StringComparison.Ordinal);
            string dir = FreshShotDirectory("evsalia_demo_separate");
            if (!File.Exists(path))
            {
                Log($"[SepVoice] NG {name}：{path} が無い");
                return;
            }
            Log($"[SepVoice] {name}・{voice}（{kind}・{(mid ? "1ch" : "2ch")}）・{repeat} 回");
            await Task.Run(() =>
            {
                using var watch = new MemoryWatch(false);
                watch.Stage("分ける前");
                (float[][] stereo, int rate) = Wav16.ReadStereo(path);
                // The frame count comes from channel 0, and channel 1 is read with the same count.
                // The mono downmix averages the two channels, so samples 0.4 and 0.2 become 0.3.
                int frames = stereo[0].Length;
                float[][] input = stereo;
                if (mid)
                {
                    var mono = new float[frames];
                    for (int i = 0; i < frames; i++)
                        mono[i] = 0.5f * (stereo[0][i] + stereo[1][i]);
                    input = new[] { mono };
                }
                var runs = new List<Dictionary<string, object>>();
                for (int run = 0; run < repeat; run++)
                {
                    watch.Stage($"{run + 1} 回目 分ける");
                    // Every repeat separates the same input and writes its own numbered file (r1,
                    // r2, …), so runs can be compared.
                    SoundIsolationVoice.Result result = SoundIsolationVoice.Separate(input, rate, kind);
                    watch.Stage($"{run + 1} 回目 書く");
                    string outPath = Path.Combine(dir, $"{name}.{voice}.r{run + 1}.wav");
                    int clipped = SoundIsolationVoice.WriteWav16(outPath, result.Channels, rate);
                    // Peak is the largest absolute sample over all output channels. The clipped
                    // count comes from WriteWav16.
                    float peak = result.Channels.Max(ch => ch.Max(s => MathF.Abs(s)));
                    Log($"[SepVoice] {run + 1} 回目 分ける {result.RenderMs:0} ms（曲 {(double)frames / rate:0.0} 秒）・遅れ {result.LatencySeconds * 1000d:0.00} ms・Wet {result.WetRead}・種類 {result.SoundRead}・最大 {peak:0.000}・切った標本 {clipped}・未準備 {result.NotReadyCalls}・{MemText()} → {Path.GetFileName(outPath)}");
                    runs.Add(new Dictionary<string, object>
                    {
                        ["render_ms"] = Math.Round(result.RenderMs),
                        ["latency_s"] = result.LatencySeconds,
                        ["wet"] = result.WetRead,
                        ["sound"] = result.SoundRead,
                        ["peak"] = peak,
                        ["clipped"] = clipped,
                        ["not_ready_calls"] = result.NotReadyCalls,
                        ["vocals"] = Path.GetFileName(outPath),
                    });
                    // The result is dropped and the heap is collected, finalized and collected
                    // again, so the next run's memory stage does not start with this run's buffers
                    // still held.
                    result = null;
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect();
                }
                watch.Stage("終わり");
                Thread.Sleep(100);
                List<MemoryWatch.StageRec> stages = watch.Finish();
                foreach (MemoryWatch.StageRec s in stages)
                {
                    // MinAvailMb is non-finite when available memory could not be measured. The
                    // log then leaves it out, and the JSON report stores a text marker instead of
                    // a number.
                    Log($"[SepVoice] メモリ {s.Name}：始め {s.StartMb:0} MB・終わり {s.EndMb:0} MB・最大 {s.MaxMb:0} MB"
                        + (double.IsFinite(s.MinAvailMb) ? $"・残りの最小 {s.MinAvailMb:0} MB" : ""));
                }
                (double nowMb, double lifetimeMaxMb) = ProcessMemory.Read();
                var report = new Dictionary<string, object>
                {
                    ["where"] = $"アプリ demo-separate-voice（{DeviceInfo.Current.Model}・{DeviceInfo.Current.Platform} {DeviceInfo.Current.VersionString}）",
                    ["wav"] = Path.GetFileName(path),
                    ["voice"] = voice,
                    ["seconds_of_audio"] = Math.Round((double)frames / rate, 3),
                    ["runs"] = runs,
                    ["memory_stages"] = stages.Select(s => new Dictionary<string, object>
                    {
                        ["stage"] = s.Name,
                        ["start_mb"] = Math.Round(s.StartMb, 1),
                        ["end_mb"] = Math.Round(s.EndMb, 1),
                        ["max_mb"] = Math.Round(s.MaxMb, 1),
                        ["min_available_mb"] = double.IsFinite(s.MinAvailMb) ? Math.Round(s.MinAvailMb, 1) : "測れない",
                    }).ToList(),
                    ["memory_lifetime_max_mb"] = Math.Round(lifetimeMaxMb, 1),
                    ["memory_end_mb"] = Math.Round(nowMb, 1),
                };
                // The report is written beside the separated files. Relaxed escaping keeps the
                // Japanese text readable in the JSON.
                File.WriteAllText(
                    Path.Combine(dir, name + "." + voice + ".voice.json"),
                    JsonSerializer.Serialize(report, new JsonSerializerOptions
                    {
                        WriteIndented = true,
                        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                    }));
                Log($"[SepVoice] 起動からの最大 {lifetimeMaxMb:0} MB・終わり {nowMb:0} MB");
            });
            // The input is deleted only when the variable is exactly "1", and only after the whole
            // run succeeded. An exception jumps past this to the catch.
            if (Environment.GetEnvironmentVariable("EVSALIA_SEPARATE_DELETE_INPUT") == "1")
            {
                File.Delete(path);
                Log($"[SepVoice] {name}：読んだ曲を消した（残り {(File.Exists(path) ? "あり" : "なし")}）");
            }
            Log("[SepVoice] 書いた所 " + dir + "：" + string.Join(" ", Directory.EnumerateFiles(dir).Select(Path.GetFileName)));
        }
        catch (Exception ex)
        {
            // Any failure is logged and swallowed, so the end marker below is always written.
            Log("[SepVoice] NG " + ex.GetType().Name + ": " + ex.Message);
        }
        Log("[SepVoice] ===== 部品で分ける 終了 =====");
    }

    internal bool PlanShownForCheck => _planShown;

    internal long FramesForCheck => _frameCount;

    internal string PlanDescribeForCheck => _plan?.Describe() ?? "";

    internal void PlanTapWorldForCheck(float x, float z)
    {
        // World x and z are mapped to view coordinates through _planDraw, so the tap follows the
        // same path as a real tap on the plan.
        PlanTapAtView(_planDraw.ToView(new Vector2(x, z)));
    }

    internal PointF PlanViewPointForCheck(float x, float z) => _planDraw.ToView(new Vector2(x, z));

    internal void PlanPickAddForCheck(string itemId)
    {
        PickPlanAddItem(itemId);
    }

    internal void PlanSelectForCheck(string id)
    {
        SelectPlan(id);
    }

    internal string PlanAddBlockForCheck(string itemId)
    {
        return PlanAddBlockReason(itemId);
    }

    internal double PlanAddCardOpacityForCheck(string itemId)
    {
        // Returns -1 when there are no add cards or no card for the item, which keeps it apart
        // from a real opacity.
        return _planAddCards?.ButtonOf(itemId)?.Opacity ?? -1d;
    }

    internal Task PlanShowForCheckAsync(bool on)
    {
        return SetPlanModeAsync(on);
    }

    internal IReadOnlyList<double> PlanHideMsForCheck => _planHideMs;

    internal string UiSetForCheck => _uiSet;

    internal Task<bool> SaveSceneForCheckAsync()
    {
        return SaveSceneAsync();
    }

    internal static string ScenePathForCheck(string id)
    {
        return SceneFilePath(id);
    }

    internal static Task WritePlanCheckSceneForCheckAsync()
    {
        return WritePlanCheckSceneAsync();
    }

    /// <summary>
    /// 平面図の確かめの作品 plan_check を書く：壁のある部屋に演者を一人、真ん中に立たせる。
    /// </summary>
    private static async Task WritePlanCheckSceneAsync()
    {
        var scene = new JsonObject
        {
            ["schema"] = "atoi-scene-2",
            ["check_only"] = true,
            ["length_s"] = 600,
            ["set"] = new JsonObject { ["id"] = "room_plain" },
            ["actors"] = new JsonArray(new JsonObject
            {
                ["id"] = "a1",
                ["appearance"] = new JsonObject { ["body"] = "h165_slender" },
                ["garment_motion"] = "light",
                ["place"] = new JsonObject { ["at_m"] = new JsonArray { 0d, 0d }, ["yaw_deg"] = 0 },
                ["tracks"] = new JsonObject
                {
                    ["full_body"] = new JsonArray(new JsonObject { ["motion"] = "idle", ["at"] = 0d, ["repeat"] = "until_next" }),
                },
            }),
            ["camera"] = new JsonArray(new JsonObject { ["at"] = 0d, ["frame"] = "full_body", ["actor"] = "a1" }),
        };
        var path = SceneFilePath("plan_check");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        await File.WriteAllTextAsync(path, scene.ToJsonString(SceneWriteOptions) + "\n");
    }

    internal IReadOnlyList<PickItem> SetCardItemsForCheck => SetCards.Items;

    internal bool PressSetCardForCheck(string id)
    {
        // SendClicked runs the button's normal click handling. The method returns false when no
        // set card has that id.
        Button button = SetCards.ButtonOf(id);
        if (button == null)
            return false;
        ((IButtonController)button).SendClicked();
        return true;
    }

    /// <summary>
    /// Idle means no pick is running, no operations are in flight and no restore is under way.
    /// </summary>
    internal bool PickIdleForCheck => !_pickBusy && _opsInFlight == 0 && !_restoring;

    internal Dictionary<string, (float, float, float, string)> BuiltPropsForCheck()
    {
        // Keys use ordinal comparison. The map is empty when no stage set has been built.
        return _scene.StageSet?.Props.ToDictionary(
                   p => p.Key,
                   p => (p.Placement.XM, p.Placement.ZM, p.Placement.YawDeg, p.Placement.Size),
                   StringComparer.Ordinal)
               ?? new Dictionary<string, (float, float, float, string)>();
    }

    internal Dictionary<string, (float, float, float, string)> PlanPropsMapForCheck()
    {
        // Plan props report Center.Y in the Z position and the On value in the last slot, so the
        // result can be compared with BuiltPropsForCheck.
        IEnumerable<FloorPlan.Prop> props = _plan?.Props ?? new List<FloorPlan.Prop>();
        return props.ToDictionary(
            p => p.Key,
            p => (p.Center.X, p.Center.Y, p.YawDeg, p.On),
            StringComparer.Ordinal);
    }

    internal async Task<byte[]> Capture3DWideForCheckAsync()
    {
        // The export settings are saved and forced to a fixed landscape, unwatermarked,
        // Standard1080, non-green still. The finally block restores them even when the capture
        // throws. The temporary PNG is deleted once it has been read.
        var keep = (_exportAspect, _exportWatermark, _exportQuality, _exportGreen);
        try
        {
            _exportAspect = ExportAspect.Landscape;
            _exportWatermark = false;
            _exportQuality = ExportQuality.Standard1080;
            _exportGreen = false;
            string png = await CaptureStillAsync();
            if (png == null)
                return null;
            byte[] bytes = await File.ReadAllBytesAsync(png);
            File.Delete(png);
            return bytes;
        }
        finally
        {
            (_exportAspect, _exportWatermark, _exportQuality, _exportGreen) = keep;
        }
    }

    internal string PlanWallForCheck(string key)
    {
        // Returns null when there is no plan, no prop with that key, or no opening on it.
        return _plan?.Props.FirstOrDefault(p => p.Key == key)?.Opening?.Wall;
    }

    internal string PlanSizeForCheck(string key)
    {
        // Reads the raw placements in _planRaw rather than the built plan.
        return _planRaw.TryGetValue(key, out var placement) ? placement.Size : null;
    }

    internal bool SetBuildOn => _setBuild != null;

    internal string SetBuildMineIdForCheck => _setBuild?.MineId;

    internal string SetBuildBaseForCheck => _setBuild?.BaseId;

    internal bool SetBuildDirty
    {
        get
        {
            SetBuildState state = _setBuild;
            // The state counts as dirty when its own flag is set or when plan overrides are
            // pending. It is always false outside set building.
            return state != null && (state.Dirty || _planOverrides.Count > 0);
        }
    }

    /// <summary>
    /// Ready requires the player to be on SetBuildSceneId with no restore, operation or pick
    /// running.
    /// </summary>
    internal bool SetBuildReadyForCheck =>
        _setBuild != null && _player != null && _openSceneId == SetBuildSceneId
        && !_restoring && _opsInFlight == 0 && !_pickBusy;

    private async Task RefreshSetCatalogIfChangedAsync()
    {
        // The catalog is reloaded only when the MySetStore generation has moved since the last
        // call.
        if (_mySetGen == MySetStore.Generation)
            return;
        // A negative stored generation marks the first call. That call only records the generation
        // and does not reload the catalog.
        bool first = _mySetGen < 0;
        _mySetGen = MySetStore.Generation;
        if (first)
            return;
        _setCatalog = await StageSetCatalog.LoadAsync(Log);
        Log("[MySet] セットの一覧を読み直した（マイセットが変わった）");
    }

    private async Task StartSetBuildAsync(string start)
    {
        var sw = Stopwatch.StartNew();
        await RefreshSetCatalogIfChangedAsync();
        // A three-part start such as "x:edit:my_1" edits user set my_1. Any other middle word, as
        // in "x:new:room_a", builds a new set from room_a. Any other shape falls back to building
        // from room_plain.
        string[] parts = start.Split(':');
        bool edit = parts.Length == 3 && parts[1] == "edit";
        string baseId = parts.Length == 3 ? parts[2] : "room_plain";
        // Because && binds tighter than ||, this fails when the base is unknown, or when editing
        // was asked for on a set that is not a user set. The failure clears the pending flag,
        // restores the normal UI and completes SetBuildStarted with the NG text.
        if (!_setCatalog.Contains(baseId) || edit && !_setCatalog.IsUserSet(baseId))
        {
            Log("[SetBuild] NG セット「" + baseId + "」が無い");
            _setBuildPending = false;
            ApplySetBuildUi(false);
            SetStatus(Str.MySet_NotFound(baseId), false);
            SetBuildStarted?.TrySetResult("NG セット「" + baseId + "」が無い");
            return;
        }
        // Template, scenes, tailor and asset preview are all closed, so set building is the only
        // mode open.
        if (TemplatePanel.IsVisible)
            CloseTemplatePanel();
        if (ScenesPanel.IsVisible)
            OnScenesBackClicked(null, EventArgs.Empty);
        if (_tailor != null)
        {
            _tailor = null;
            await ApplyTailorUiAsync(false);
        }
        if (_assetView != null)
        {
            _assetView = null;
            ApplyAssetPreviewUi(false);
        }
        _setBuildPending = false;
        // Editing keeps the saved name. A new set gets a name derived from the base set's shown
        // name.
        string name = edit
            ? MySetStore.Find(baseId)?.Name ?? _setCatalog.DisplayNameOf(baseId)
            : Str.MySet_NewName(SetShownName(baseId));
        // A null MineId marks a set that has never been saved, and SaveSetBuildAsync then asks for
        // a name.
        _setBuild = new SetBuildState { MineId = edit ? baseId : null, BaseId = baseId, Name = name };
        if (_planShown)
        {
            // The plan's set-dirty flag is cleared before the plan is hidden. The plan is shown
            // again only after the set-build scene has opened.
            _planSetDirty = false;
            await SetPlanModeAsync(false);
        }
        ApplySetBuildUi(true);
        // The set-build scene is written before it is opened, so the open loads the chosen base.
        await WriteSetBuildSceneAsync(baseId);
        // The UI set, lights and view selections are cleared, and garment mode is reset to
        // "light", for the new scene.
        _uiSet = null;
        _uiLights = null;
        _uiView = null;
        _uiGarmentMode = "light";
        _uiSceneId = SetBuildSceneId;
        _startKind = "";
        UpdateButtons();
        int seqBefore = _openSeq;
        // After the 3D engine has been initialised more than once, the scene is reached through
        // RestoreAfterReinitAsync with the requested id; otherwise it is opened directly.
        if (RbfxInitCount > 1)
        {
            _requestedSceneId = SetBuildSceneId;
            _clock = 0d;
            await RestoreAfterReinitAsync(null);
        }
        else
        {
            await OpenSceneAsync(SetBuildSceneId);
        }
        // Playback, the set tab and the plan are started only when the player really sits on the
        // set-build scene. The summary and SetBuildStarted are completed either way.
        bool ok = _player != null && _openSceneId == SetBuildSceneId;
        if (ok)
        {
            _clock = 0d;
            if (!_running)
                OnPlayClicked(null, EventArgs.Empty);
            ShowTab("set");
            await SetPlanModeAsync(true);
        }
        UpdateSetBuildTop();
        // Measures seconds since PendingStartTick in Stopwatch ticks, which covers the time from
        // the press to this point.
        double sincePress = (Stopwatch.GetTimestamp() - PendingStartTick) / (double)Stopwatch.Frequency;
        string summary = $"{OpenWord(ok, seqBefore, SetBuildSceneId)} {(edit ? "組み直す" : "新しく作る")}・もと {baseId}「{name}」・押してから {sincePress:0.0} 秒（ここで {sw.Elapsed.TotalSeconds:0.0} 秒）・3D の初期化 {RbfxInitCount} 回目・{ProcessMemory.Describe()}";
        Log("[SetBuild] " + summary);
        SetBuildStarted?.TrySetResult(summary);
    }

    private string SetShownName(string id)
    {
        // The name is looked up in the asset catalog first, then in MySetStore, then from the set
        // catalog's display name.
        return AssetCatalog.Find("set/" + id)?.Name.Value
               ?? MySetStore.Find(id)?.Name
               ?? _setCatalog.DisplayNameOf(id);
    }

    private void ApplySetBuildUi(bool on)
    {
        if (on)
        {
            _studioCard = null;
            _studioGenre = null;
            foreach (Button tab in _tabButtons)
                tab.IsVisible = false;
            // Every tab is hidden, then TabBar is rebuilt with one equal star column each for the
            // set and camera tabs.
            Button[] shown = { TabSetButton, TabCameraButton };
            TabBar.ColumnDefinitions.Clear();
            for (int i = 0; i < shown.Length; i++)
            {
                TabBar.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
                shown[i].IsVisible = true;
                Grid.SetColumn(shown[i], i);
            }
            LiveStartRow.IsVisible = false;
            LiveSlidesPickButton.IsVisible = false;
            FitTabTexts();
            ShowTab("set");
        }
        else
        {
            // Leaving restores the studio tabs and returns to the scene tab.
            ApplyStudioTabs(null);
            ShowTab("scene");
        }
        ApplyLayout();
        UpdateArEnterButton();
        UpdateSetBuildTop();
        Log("[SetBuild] 画面：" + (on ? "セットを組む（タブ セット・カメラ）" : "作品の頁へ戻した"));
    }

    private void UpdateSetBuildTop()
    {
        SetBuildState state = _setBuild;
        if (state == null)
            return;
        // Appends " ＊" while the set has unsaved changes.
        TopSceneName.Text = state.Name + (SetBuildDirty ? " ＊" : "");
    }

    private async Task<bool> LeaveSetBuildAsync()
    {
        // Returns false only when no set build is active. Every other path returns true, including
        // a cancel or a failed save.
        if (_setBuild == null)
            return false;
        // The prompt is skipped when MySetNameForCheck is set. Save leaves only if the save
        // returns an id, discard goes on, and any other choice, such as cancel or dismiss, stays.
        if (SetBuildDirty && MySetNameForCheck == null)
        {
            string choice = await Dialogs.ActionSheetAsync(this, Str.Tailor_UnsavedTitle, Str.Tailor_Cancel, Str.Tailor_DiscardAndBack, new[] { Str.Tailor_SaveAndBack });
            if (choice == Str.Tailor_SaveAndBack)
            {
                if (await SaveSetBuildAsync() == null)
                    return true;
            }
            else if (choice != Str.Tailor_DiscardAndBack)
            {
                return true;
            }
        }
        // Stays when StopWorkBeforeLeaveAsync refuses. EndLeave in the finally block is paired
        // with it whichever way the teardown ends.
        if (!await StopWorkBeforeLeaveAsync("セットを組む画面の ←"))
            return true;
        try
        {
            if (_running)
                OnStopClicked(null, EventArgs.Empty);
            PauseAudio();
            Log("[SetBuild] 戻る：" + (_setBuild?.MineId ?? "新しい物") + " → アセットの頁");
            _planSetDirty = false;
            if (_planShown)
                await SetPlanModeAsync(false);
            // Plan edits are reset before the state is cleared, so SetBuildDirty stops counting
            // leftover overrides.
            ResetFloorPlanEdits();
            _setBuild = null;
            _uiSet = null;
            ApplySetBuildUi(false);
            _uiGarmentMode = null;
            await ShellNav.GoAsync("//assets", "セットを組むの ←");
            return true;
        }
        finally
        {
            EndLeave();
        }
    }

    private async Task<string> AskMySetNameAsync(string initial)
    {
        // A check name bypasses the prompt, which allows up to 24 characters. A blank answer
        // returns null, which callers treat as a cancel; other answers are trimmed.
        string name = MySetNameForCheck
                      ?? await Dialogs.PromptAsync(this, Str.MySet_SaveTitle, Str.MySet_SaveMessage, Str.Tailor_Save, Str.Tailor_Cancel, null, 24, null, initial);
        return string.IsNullOrWhiteSpace(name) ? null : name.Trim();
    }

    private (JsonObject Raw, StageSet Set)? MySetRaw(string name)
    {
        // Resolves the set the player is currently showing, and returns null when it cannot be
        // resolved.
        StageSet set = _setCatalog.Resolve(EffectiveSetRef(_player?.Source)).Item1;
        if (set == null)
            return null;
        // The raw JSON is deep-cloned so the catalog's set is not changed. The new name is written
        // to both ja and en.
        JsonObject raw = set.Raw.DeepClone().AsObject();
        raw["display"] = new JsonObject { ["ja"] = name, ["en"] = name };
        string note = $"「{SetShownName(set.Id)}」（{set.Id} 版{set.Version}）をもとに {DateTime.Now:yyyy-MM-dd HH:mm} に組んだ";
        bool userSet = _setCatalog.IsUserSet(set.Id);
        JsonNode source = raw["source"];
        JsonNode newSource;
        // A built-in string source gets the note with the old source appended. A built-in object
        // source is wrapped under copied_from and original. A user set keeps its existing source,
        // and a set with no source gets just the note.
        if (source is JsonValue value && value.TryGetValue(out string from) && !userSet)
            newSource = note + "。元の出所：" + from;
        else if (source is JsonObject original && !userSet)
            newSource = new JsonObject { ["copied_from"] = note, ["original"] = original.DeepClone() };
        else if (userSet && source != null)
            newSource = source.DeepClone();
        else
            newSource = note;
        raw["source"] = newSource;

        string lightsId = _uiLights;
        // The default lights are overwritten only when the UI has picked a lights id.
        if (!string.IsNullOrEmpty(lightsId))
        {
            JsonObject lights = raw["lights"] as JsonObject ?? new JsonObject();
            lights["default"] = lightsId;
            raw["lights"] = lights;
        }
        StageSetBuilder builder = _scene.StageSet;
        // Horizon and brightness are saved, rounded to three decimals, only when the builder has
        // photo stats and the set has a background object.
        if (builder?.PhotoStats != null && raw["background"] is JsonObject background)
        {
            background["horizon"] = Math.Round((double)builder.Horizon, 3);
            background["brightness"] = Math.Round((double)builder.Brightness, 3);
        }
        return (raw, set);
    }

    private async Task<byte[]> CaptureMySetThumbAsync()
    {
        // The plan is hidden and a few frames are awaited, so the 360-pixel square thumbnail shows
        // the 3D view alone.
        if (_planShown)
            await SetPlanModeAsync(false);
        await WaitFramesAsync(2, 3000);
        try
        {
            return await CaptureSquareAsync(360, _clock, 1d);
        }
        catch (Exception ex)
        {
            // A failed capture returns null, and the save goes on without a thumbnail.
            Log("[MySet] 画を撮れない：" + ex.Message);
            return null;
        }
    }

    internal async Task<string> SaveSetBuildAsync()
    {
        SetBuildState state = _setBuild;
        if (state == null || _player == null)
            return null;
        // Refuses to save while a pick or operation is running, and reports the busy status
        // instead.
        if (_pickBusy || _opsInFlight > 0)
        {
            StatusLabel.Text = Str.Common_BusySwitching;
            return null;
        }
        string name = state.Name;
        // Only a never-saved set asks for a name. Re-saving keeps the current name.
        if (state.MineId == null)
        {
            string asked = await AskMySetNameAsync(name);
            if (asked == null)
                return null;
            name = asked;
        }
        var sw = Stopwatch.StartNew();
        bool wasPlan = _planShown;
        byte[] thumb = await CaptureMySetThumbAsync();
        // For a new set, WriteMySetAsync receives a null MineId. It returns null on failure, which
        // leaves the state untouched.
        string id = await WriteMySetAsync(name, state.MineId, state.BaseId, thumb);
        if (id == null)
        {
            if (wasPlan)
                await SetPlanModeAsync(true);
            return null;
        }
        // Base and mine both move to the saved id, so later saves overwrite this set and do not
        // ask for a name again.
        state.MineId = id;
        state.BaseId = id;
        state.Name = name;
        state.Dirty = false;
        UpdateSetBuildTop();
        if (wasPlan)
            await SetPlanModeAsync(true);
        Log($"[SetBuild] OK 保存した {id}「{name}」{sw.Elapsed.TotalSeconds:0.0} 秒・画 {(thumb == null ? "なし" : $"{thumb.Length / 1024} KB")}");
        return id;
    }
}
