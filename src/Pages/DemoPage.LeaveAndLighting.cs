/*
 * Handles leaving the demo page while background work may still be running, and picks the stage
 * lighting. A leave starts in StopWorkBeforeLeaveAsync, which sets _leaving and disables controls.
 * It then abandons work by bumping _engineGen and raising the cancel flags of bakers registered
 * through Stoppable, and polls for up to 30 seconds. EndLeave must follow, which LeavePendingAsync
 * ensures with finally. Lighting comes from EffectiveLighting in priority order: UI choice, latest
 * timed cue, the set's default, a studio fallback, or none. ApplyLightingNow sends the result to
 * the scene, and SyncLightingControls copies it back into the sliders behind a guard flag.
 */
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using NorroRia.Bake;
using NorroRia.Localization;
using NorroRia.Motion;
using NorroRia.Rbfx;
using NorroRia.Ui;
using NorroRia.Utilities;
using Microsoft.Maui.ApplicationModel;
using RbfxMauiHost.Native;

namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
    /// <summary>
    /// Returns false only when a leave is already under way, telling the caller to do nothing.
    /// Otherwise it returns true, even if work is still running after the 30-second wait.
    /// </summary>
    private async Task<bool> StopWorkBeforeLeaveAsync(string @where)
    {
        if (_leaving)
        {
            StatusLabel.Text = Str.Common_LeavingStopping;
            Log("[Leave] " + @where + "：もう移る途中なので何もしない");
            return false;
        }
        // Set before the gate check so a second call during the wait is refused. It stays set even
        // on the early return below, so callers must still reach EndLeave.
        _leaving = true;
        // Remembered so that EndLeave restores the earlier state instead of forcing the controls
        // on.
        _leaveControlsWas = SceneControls.IsEnabled;
        if (!LeaveGateOn || !WorkInFlight)
            return true;

        var sw = Stopwatch.StartNew();
        SceneControls.IsEnabled = false;
        ApplyLayout();
        SetTailorToolsEnabled(false);
        SetStatus(Str.Common_LeavingStopping, true);
        Log($"[Leave] {@where}：作業の途中（{DescribeWork()}）なので捨てて、止まるのを待ってから移る");
        AbandonWork(@where);
        // Polls every 30 ms. The cap lets navigation go ahead even if some work never notices it
        // was abandoned.
        while (WorkInFlight && sw.Elapsed.TotalSeconds < 30)
            await Task.Delay(30);
        // Keeps the longest wait seen over all leaves, not just the latest one.
        LeaveWaitMaxMsForCheck = Math.Max(LeaveWaitMaxMsForCheck, sw.ElapsedMilliseconds);
        Log($"[Leave] {@where}：{(WorkInFlight ? "30 秒待っても止まらないまま移る（" + DescribeWork() + "）" : "止まった")} {sw.ElapsedMilliseconds} ms");
        return true;
    }

    private async Task LeavePendingAsync(string route)
    {
        // On false another leave owns _leaving, so this returns without EndLeave and leaves that
        // flag alone.
        if (!await StopWorkBeforeLeaveAsync("開く途中の ←（" + route + "）"))
            return;
        try
        {
            if (_running)
                OnStopClicked(null, EventArgs.Empty);
            PauseAudio();
            PendingStart = null;
            // Captured before _tailorPending is cleared just below, otherwise a pending tailor
            // would go unnoticed.
            bool hadTailor = _tailorPending || _tailor != null;
            _assetPending = false;
            _setBuildPending = false;
            _tailorPending = false;
            if (hadTailor)
            {
                _tailor = null;
                AppChrome.ActorChildReturn = null;
                await ApplyTailorUiAsync(false);
            }
            if (_assetView != null)
            {
                _assetView = null;
                ApplyAssetPreviewUi(false);
            }
            if (_setBuild != null)
            {
                _setBuild = null;
                _uiSet = null;
                ApplySetBuildUi(false);
            }
            _tailorFromAssets = false;
            _uiGarmentMode = null;
            Log("[Leave] 開く途中の ← → " + route);
            await ShellNav.GoAsync(route, "開く途中の ←");
        }
        finally
        {
            // Runs even if navigation throws, so the page is never left with controls disabled and
            // _leaving stuck on.
            EndLeave();
        }
    }

    private void EndLeave()
    {
        if (!_leaving)
            return;
        _leaving = false;
        // Only touched while still disabled, so controls that were already off before the leave
        // stay off.
        if (!SceneControls.IsEnabled)
            SceneControls.IsEnabled = _leaveControlsWas;
        SetTailorToolsEnabled(true);
        ApplyLayout();
        UpdateButtons();
    }

    private void AbandonWork(string why)
    {
        // Callbacks capture the generation they started in and compare it through Stale. After
        // this bump, results from the abandoned work are dropped, as ShowBakeProgress does.
        _engineGen++;
        _scene.Abandon();
        foreach (var extra in _crowd)
            extra.Scene.Abandon();
        // Only the second item of the _loadBuilding tuple is abandoned, and only when
        // LeaveBakeStopOn holds.
        if (LeaveBakeStopOn)
            _loadBuilding?.Item2.Abandon();
        StopBakes(why);
        LeaveAbandonCountForCheck++;
        Log($"[Leave] 途中の作業を捨てた（{why}・世代 {_engineGen}）");
    }

    /// <summary>
    /// Holds the baker's Cancel array weakly, so the list never keeps finished bakers alive. Dead
    /// entries are pruned on each registration, and the same baker is returned so a call can be
    /// wrapped inline.
    /// </summary>
    private GarmentBaker Stoppable(GarmentBaker baker)
    {
        _bakeStops.RemoveAll(w => !w.TryGetTarget(out _));
        _bakeStops.Add(new WeakReference<int[]>(baker.Cancel));
        return baker;
    }

    private void StopBakes(string why)
    {
        if (!LeaveBakeStopOn)
            return;
        int stopped = 0;
        foreach (var stop in _bakeStops)
        {
            if (stop.TryGetTarget(out var flag))
            {
                // A volatile write of 1 into element 0, so another thread reading the array sees
                // the stop request. Only arrays still alive are counted.
                Volatile.Write(ref flag[0], 1);
                stopped++;
            }
        }
        // Cleared whether or not targets were alive, so each baker is stopped at most once. Bakers
        // started later must register again through Stoppable.
        _bakeStops.Clear();
        if (stopped > 0)
            Log($"[Leave] 布の計算をやめさせた（{why}・{stopped} 個）");
    }

    private void ShowBakeProgress(int gen, GarmentBaker.Progress p, string text)
    {
        // The generation check runs when the queued action executes. Progress queued before an
        // abandon but run after it is therefore dropped.
        MainThread.BeginInvokeOnMainThread(() =>
        {
            if (LeaveBakeStopOn && Stale(gen))
                return;
            BakeProgressForCheck = p;
            SetStatus(text, true);
        });
    }

    internal GarmentBaker.Progress BakeProgressForCheck { get; set; }

    /// <summary>
    /// Only abandons the work. It neither sets _leaving nor waits for the work to stop.
    /// </summary>
    private void OnDemoUnloadedLeaveGate()
    {
        if (!LeaveGateOn)
            return;
        if (WorkInFlight)
            AbandonWork("頁が外れた");
    }

    private void SetTailorToolsEnabled(bool on)
    {
        foreach (var button in _toolButtons)
            button.IsEnabled = on;
    }

    /// <summary>
    /// With no preset the follow light uses fixed values: intensity 1.8, switched on, white.
    /// </summary>
    protected override float RbfxLightIntensity => _scene.Lights?.Preset == null ? 1.8f : _scene.Lights.FollowSpot.intensity;
    protected override bool RbfxLightOn => _scene.Lights?.Preset == null || _scene.Lights.FollowSpot.handled;
    protected override (float R, float G, float B) RbfxLightColor => _scene.Lights?.Preset == null ? (1f, 1f, 1f) : _scene.Lights.FollowSpot.rgb;

    /// <summary>
    /// A set-specific override for this id wins over the built-in preset, with its warnings logged.
    /// Find may return null, and callers handle that case.
    /// </summary>
    private LightingPresets.Preset ResolvePreset(string id)
    {
        var set = _scene.StageSet?.Set;
        var overrideJson = set?.LightPresetOverride(id);
        if (overrideJson != null)
            return LightingPresets.Override(id, overrideJson, m => Log("[Light] 注: " + m));
        return LightingPresets.Find(id);
    }

    private ScenePlayer.LightCue LightCueAt(double t)
    {
        var cues = _player?.Source.Lights;
        if (cues == null)
            return null;
        // The 1e-9 tolerance lets a cue placed exactly at the current time count despite rounding.
        // For example, with cues at 0, 5 and 10, t = 7 gives the cue at 5, and a time before the
        // first cue gives null.
        return cues.Where(c => c.At <= t + 1e-9).OrderBy(c => c.At).LastOrDefault();
    }

    /// <summary>
    /// _uiLights null means follow the scene, while an empty string means the user chose no preset
    /// at all.
    /// </summary>
    private (string Id, float Brightness, float Warmth, string Source) EffectiveLighting(ScenePlayer.LightCue cue)
    {
        string id, source;
        if (_uiLights == "")
        {
            id = null;
            source = Str.Light_SourceNone;
        }
        else if (_uiLights != null)
        {
            id = _uiLights;
            source = Str.Light_SourceUi;
        }
        else if (cue != null)
        {
            id = cue.Preset;
            source = Str.Light_SourceCue(cue.At);
        }
        else if (_scene.StageSet?.Set.DefaultLights is string setDefault)
        {
            id = setDefault;
            source = Str.Light_SourceSetDefault;
        }
        else if (_scene.StageSet != null)
        {
            id = "bright_studio";
            source = Str.Light_SourceSetDefaultStudio;
        }
        else
        {
            id = null;
            source = Str.Light_SourceNoSet;
        }
        // A UI value wins, then the cue's value, then 1 for brightness and 0 for warmth. A cue's
        // values still apply under a UI preset when no slider override is set.
        float brightness = (float)(_uiLightBrightness ?? cue?.Brightness ?? 1d);
        float warmth = (float)(_uiLightWarmth ?? cue?.Warmth ?? 0d);
        return (id, brightness, warmth, source);
    }

    private void ApplyLightingNow(bool log = true)
    {
        var cue = LightCueAt(_clock);
        _lastLightCue = cue;
        var (id, brightness, warmth, source) = EffectiveLighting(cue);
        LightingPresets.Preset preset = null;
        if (id != null)
        {
            preset = ResolvePreset(id);
            // An unknown id is logged together with the built-in ids and drawn as bright_studio.
            if (preset == null)
            {
                Log($"[Light] 注: 照明の組「{id}」は無い（{string.Join("・", LightingPresets.BuiltIn.Select(p => p.Id))}）。明るいスタジオで描く");
                preset = LightingPresets.Find("bright_studio");
            }
        }
        _lightingSource = source;
        var place = _scene.ActorPlace;
        // Aims at the actor's place scaled by Cm, at a height of 90 plus the actor's lift.
        var target = new RbfxVector3(place.XM * Cm, 90f + (float)_scene.ActorLiftCm, place.ZM * Cm);
        _scene.ApplyLighting(preset, brightness, warmth, target, log);
        if (log && preset == null)
            Log("[Light] 照明の組なし（今まで：既定の平行光＋カメラ追従の点光源＋既定の環境光）");
        RefreshCameraFollowLight();
        SyncLightingControls();
    }

    private void UpdateLightingCue(ScenePlayer.LightCue cue)
    {
        // Compared by reference, so lighting is reapplied only when a different cue object becomes
        // current.
        if (ReferenceEquals(cue, _lastLightCue))
            return;
        ApplyLightingNow(true);
    }

    private string LightsLabel
    {
        get
        {
            var (id, brightness, warmth, _) = EffectiveLighting(LightCueAt(_clock));
            string name;
            if (id != null)
            {
                var preset = ResolvePreset(id);
                name = preset != null ? LightPresetName(preset) : Str.Light_PresetMissing(id);
            }
            else
            {
                name = Str.Light_NoneLegacy;
            }
            // Values are added to the name only when brightness differs from 1, or warmth from 0,
            // by more than 0.005.
            if (Math.Abs(brightness - 1f) > 0.005f || Math.Abs(warmth) > 0.005f)
                name = Str.Light_NameWithValues(name, brightness, WarmthText(warmth));
            // Without a UI choice, the name is marked as coming from the scene.
            return _uiLights != null ? name : Str.Light_AsInScene(name);
        }
    }

    private static string WarmthText(double w)
    {
        if (Math.Abs(w) < 0.005)
            return Str.Light_WarmthZero;
        return w > 0d ? Str.Light_Warm(w) : Str.Light_Cool(-w);
    }

    private void OnCycleLightsClicked(object sender, EventArgs e)
    {
        var ids = LightingPresets.BuiltIn.Select(p => p.Id).ToList();
        // Steps through the built-ins and then back to null, which means follow the scene. With
        // three ids, index 2 gives null, while null, an empty string or an unknown id give IndexOf
        // -1 and so the first preset.
        int index = _uiLights == null ? -1 : ids.IndexOf(_uiLights);
        ChooseLights(index + 1 < ids.Count ? ids[index + 1] : null);
    }

    private void ChooseLights(string id)
    {
        _uiLights = id;
        // Returning to the scene also drops slider overrides, but choosing a preset keeps them.
        if (_uiLights == null)
        {
            _uiLightBrightness = null;
            _uiLightWarmth = null;
        }
        ApplyLightingNow(true);
        UpdateButtons();
        SetStatus(Str.Light_Status(LightsLabel, _lightingSource), true);
    }

    private void SyncLightingControls()
    {
        if (LightBrightnessSlider == null)
            return;
        var (_, brightness, warmth, _) = EffectiveLighting(_lastLightCue);
        // Stops the Value assignments from reaching OnLightSliderChanged and turning scene values
        // into UI overrides.
        _syncingLightSliders = true;
        LightBrightnessSlider.Value = brightness;
        LightWarmthSlider.Value = warmth;
        _syncingLightSliders = false;
        LightBrightnessLabel.Text = Str.Light_Brightness(brightness);
        LightWarmthLabel.Text = WarmthText(warmth);
        LightsCycleButton.Text = Str.Light_CycleButton(LightsLabel);
        LightCards.Select(_uiLights ?? PickScene);
    }

    private void OnLightSliderChanged(object sender, ValueChangedEventArgs e)
    {
        if (_syncingLightSliders)
            return;
        if (sender == LightBrightnessSlider)
            _uiLightBrightness = Math.Round(LightBrightnessSlider.Value, 2);
        else
            _uiLightWarmth = Math.Round(LightWarmthSlider.Value, 2);
        ApplyLightingNow(false);
    }

    private void OnLightSliderDragCompleted(object sender, EventArgs e)
    {
        ApplyLightingNow(true);
    }

    private void SetUiLighting(string id, double? brightness, double? warmth)
    {
        // "none" maps to the empty string, the explicit no-preset state that EffectiveLighting
        // checks first.
        _uiLights = id == "none" ? "" : id;
        _uiLightBrightness = brightness;
        _uiLightWarmth = warmth;
        ApplyLightingNow(true);
        UpdateButtons();
    }

    /// <summary>
    /// Reads comma-separated entries of the form id[:brightness[:warmth]], parsed with the
    /// invariant culture. "all" yields every built-in with no overrides, and a blank value yields
    /// an empty list. For example, "a:1.2:-0.3,b" gives (a, 1.2, -0.3) and (b, null, null), and a
    /// malformed number makes double.Parse throw.
    /// </summary>
    private static List<(string Id, double? Brightness, double? Warmth)> EnvLightingList()
    {
        string spec = Environment.GetEnvironmentVariable("EVSALIA_SET_LIGHTS");
        if (string.IsNullOrWhiteSpace(spec))
            return new();
        if (spec == "all")
            return LightingPresets.BuiltIn.Select(p => (p.Id, (double?)null, (double?)null)).ToList();
        var inv = CultureInfo.InvariantCulture;
        return spec.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(x =>
            {
                var parts = x.Split(':');
                double? brightness = parts.Length > 1 ? double.Parse(parts[1], inv) : null;
                double? warmth = parts.Length > 2 ? double.Parse(parts[2], inv) : null;
                return (parts[0], brightness, warmth);
            })
            .ToList();
    }

    private static string Mem => ProcessMemory.Describe();
}
