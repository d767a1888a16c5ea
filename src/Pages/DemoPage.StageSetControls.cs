/*
 * Builds the chosen backdrop set into the 3D scene and drives the photo-wall, set-cycling and
 * set-editor controls around it. ApplyStageSetAsync is the hub: it resolves the effective set,
 * materializes its files, swaps in prop placements held by sitting plans, hands everything to
 * _scene, then refreshes lighting, shadow, camera, buttons and photo-wall controls, returning the
 * collected notes. Handlers that change the choice, the wall width or the saved views first update
 * _uiSet or the user set's JSON through _setCatalog, then call ApplyStageSetAsync again so the
 * scene matches what is stored. Slider moves adjust the built scene live and are written out only
 * when a drag completes.
 */
using System.Diagnostics;
using System.IO;
using System.Numerics;
using System.Text.Json.Nodes;
using NorroRia.Billing;
using NorroRia.Localization;
using NorroRia.Motion;
using NorroRia.Rbfx;
using NorroRia.Storage;
using NorroRia.Utilities;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;

namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
    // ── ステージのセッアップ ──────────────────────────────────────

    private async Task<List<string>> ApplyStageSetAsync(NorroRia.Motion.ScenePlayer.Scene? scene)
    {
        // Recorded before resolving, so the editor's "as scene" row can name the scene's own set
        // even while the user has picked another.
        _sceneSetRef = scene?.Set;
        var (set, notes) = _setCatalog.Resolve(EffectiveSetRef(scene));
        // Keys compare ordinally; a name listed twice is materialized again and the later path
        // wins.
        var files = new Dictionary<string, string>(StringComparer.Ordinal);
        if (set is not null)
        {
            foreach (var fileName in set.FileNames)
            {
                // Empty names are skipped; the rest are materialized one at a time in the set's
                // order.
                if (!string.IsNullOrEmpty(fileName))
                {
                    files[fileName] = await StageSetCatalog.MaterializeAsync(set, fileName);
                }
            }
        }
        var props = new List<PropCatalog.Resolved>();
        if (set is not null)
        {
            // Prop notes are appended after the set's notes, so the returned list reads set notes,
            // then prop notes, then camera notes.
            var (resolved, propNotes) = _propCatalog.Resolve(set);
            props = AdjustPropsForScene(resolved);
            notes.AddRange(propNotes);
        }
        var sw = Stopwatch.StartNew();
        // The lookup hands back null for any name that was not materialized, since
        // GetValueOrDefault yields null for a missing string key.
        var (ok, message) = _scene.ApplyStageSet(set, name => files.GetValueOrDefault(name), props);
        // A failed build does not throw; it becomes a note, so callers that pass notes.Count == 0
        // to the status see it as not clean.
        if (!ok) { notes.Add(Str.Set_BuildFailed(message)); }
        Log($"[Set] {(ok ? message : "NG " + message)}（{sw.ElapsedMilliseconds}ms）");
        foreach (var note in notes) { Log("[Set] 注: " + note); }
        // These run after ApplyStageSet so they read the newly built set; SyncPhotoWallControls in
        // particular reads _scene.StageSet.
        ApplyLightingNow(true);
        _scene.UpdateGroundShadow();
        notes.AddRange(PrepareSceneCamera());
        UpdateButtons();
        SyncPhotoWallControls();
        UpdateSlides(_clock);
        return notes;
    }

    /// <summary>
    /// Replaces the placement of any prop whose key a sit plan claims: the main sit first, then
    /// each crowd plan, a later plan winning on the same key. Blocking chair sizes are applied last
    /// and change only Size, so a chair that is both sat on and blocking keeps the sit placement
    /// with the blocking size.
    /// </summary>
    private List<PropCatalog.Resolved> AdjustPropsForScene(List<PropCatalog.Resolved> props)
    {
        // Copied to a local so the null check and the lambda see the same instance.
        var sit = _sit;
        if (sit is not null)
        {
            props = props.Select(r => r.Placement.Key == sit.PropKey ? r with { Placement = sit.Placement } : r).ToList();
        }
        foreach (var crowdSit in _crowdSitPlans.Values)
        {
            props = props.Select(r => r.Placement.Key == crowdSit.PropKey ? r with { Placement = crowdSit.Placement } : r).ToList();
        }
        if (_blockingChairSize.Count > 0)
        {
            props = props.Select(r => _blockingChairSize.TryGetValue(r.Placement.Key, out var size)
                ? r with { Placement = r.Placement with { Size = size } }
                : r).ToList();
        }
        return props;
    }

    /// <summary>
    /// Polls every 4 ms until _frameCount has grown by n, or until timeoutMs passes; a timeout
    /// returns quietly with no sign. With n = 2 at count 100 it waits for 102.
    /// </summary>
    private async Task WaitFramesAsync(int n, int timeoutMs = 3000)
    {
        long target = _frameCount + n;
        var sw = Stopwatch.StartNew();
        while (_frameCount < target && sw.ElapsedMilliseconds < timeoutMs)
        {
            await Task.Delay(4);
        }
    }

    private void SyncPhotoWallControls()
    {
        var built = _scene.StageSet;
        // The panel is shown only for sets built from a photo, which carry PhotoStats.
        bool hasPhoto = built?.PhotoStats is not null;
        PhotoWallControls.IsVisible = hasPhoto;
        if (!hasPhoto) { return; }
        // While set, OnPhotoWallSliderChanged skips pushing values back into the scene, so loading
        // the built values does not echo as an adjustment.
        _syncingPhotoSliders = true;
        HorizonSlider.Value = built!.Horizon;
        WallBrightnessSlider.Value = built.Brightness;
        _syncingPhotoSliders = false;
        // Called directly because setting a slider to its current value raises no change event,
        // which would leave the labels stale.
        UpdatePhotoWallLabels();
        // Width controls appear only for user sets, because a width choice is written into the
        // set's stored JSON.
        bool isUserSet = _setCatalog.IsUserSet(built.Set.Id);
        WallWidthButton.IsVisible = isUserSet;
        WallWidthChips.IsVisible = isUserSet;
        float width = built.Set.Background.WidthM;
        // Matches within 0.01 m, so 3.005 finds a 3.0 entry; with no match the default tuple has a
        // null name, giving the "other" label and no chip selected.
        var match = StageSet.PhotoWallWidths.FirstOrDefault(w => Math.Abs(w.Item2 - width) < 0.01f);
        WallWidthButton.Text = Str.Set_WallWidth(match.Item1 ?? Str.Set_WallWidthOther, width, built.WallDistanceM);
        WallWidthChips.Select(match.Item1);
    }

    private async void OnCycleWallWidthClicked(object sender, EventArgs e)
    {
        var built = _scene.StageSet;
        if (built is null || built.PhotoStats is null || !_setCatalog.IsUserSet(built.Set.Id)) { return; }
        var widths = StageSet.PhotoWallWidths;
        // An unlisted width gives index −1, so (−1 + 1) % Length picks the first width; from the
        // last width it wraps to the first.
        int index = Array.FindIndex(widths, w => Math.Abs(w.Item2 - built.Set.Background.WidthM) < 0.01f);
        await ChooseWallWidthAsync(widths[(index + 1) % widths.Length].Item2);
    }

    private async Task ChooseWallWidthAsync(float next)
    {
        var built = _scene.StageSet;
        if (built is null || built.PhotoStats is null || !_setCatalog.IsUserSet(built.Set.Id)) { return; }
        // Read from the built scene before rewriting so the current slider tuning is stored
        // alongside the new width instead of being lost.
        float horizon = built.Horizon;
        float brightness = built.Brightness;
        await _setCatalog.UpdateUserSetAsync(built.Set.Id, raw =>
        {
            if (raw["background"] is JsonObject background)
            {
                background["width_m"] = next;
                background["distance_m"] = "auto";
                // Rounded to three places, so 0.41234 is stored as 0.412.
                background["horizon"] = Math.Round((double)horizon, 3);
                background["brightness"] = Math.Round((double)brightness, 3);
            }
        });
        // Rebuilt after saving so the scene picks up the stored width; a null player passes a null
        // scene through.
        var notes = await ApplyStageSetAsync(_player?.Source);
        SetStatusWithDev(Str.Set_StatusPhotoWall(StageSetShownName), "写真の壁：" + _scene.StageSetNote + "／" + NotesText(notes), notes.Count == 0);
    }

    private void UpdatePhotoWallLabels()
    {
        // The horizon is shown as slider value × 100, so 0.42 reads as 42.
        HorizonLabel.Text = Str.Set_Horizon(HorizonSlider.Value * 100d);
        WallBrightnessLabel.Text = Str.Set_WallBrightness(WallBrightnessSlider.Value);
    }

    private void OnPhotoWallSliderChanged(object sender, ValueChangedEventArgs e)
    {
        UpdatePhotoWallLabels();
        // Labels update even during a sync; only the scene push is suppressed.
        if (_syncingPhotoSliders) { return; }
        _scene.AdjustStageSetPhoto((float)HorizonSlider.Value, (float)WallBrightnessSlider.Value, null);
    }

    /// <summary>
    /// Writing only when a drag ends keeps every slider tick from touching storage.
    /// </summary>
    private async void OnPhotoWallSliderDragCompleted(object sender, EventArgs e)
    {
        await SavePhotoAdjustAsync();
    }

    private async Task SavePhotoAdjustAsync()
    {
        var built = _scene.StageSet;
        if (built is null || built.PhotoStats is null) { return; }
        float horizon = built.Horizon;
        float brightness = built.Brightness;
        // No user-set check here; the returned flag only picks the log wording, and false is
        // logged as a bundled set that is not saved.
        bool saved = await _setCatalog.UpdateUserSetAsync(built.Set.Id, raw =>
        {
            if (raw["background"] is JsonObject background)
            {
                background["horizon"] = Math.Round((double)horizon, 3);
                background["brightness"] = Math.Round((double)brightness, 3);
            }
        });
        var ambient = _scene.AmbientNow;
        // With no ambient reading the log shows a dash.
        string ambientText = ambient is { } a ? $"({a.X:0.000},{a.Y:0.000},{a.Z:0.000})" : "—";
        Log($"[Set] 写真の壁の調整：地平線 {horizon:0.000}・明るさ {brightness:0.000}・床の色 {built.FloorColor}・環境光 {ambientText}（{(saved ? "端末のセットに保存" : "同梱のセットなので保存しない")}）");
    }

    private async void OnPickWallPhotoClicked(object sender, EventArgs e)
    {
        // Resume runs only if PauseFrameLoop returned, so a throwing pause is never paired with a
        // resume.
        bool paused = false;
        FileResult? picked;
        try
        {
            PauseFrameLoop();
            paused = true;
            // Phones use the media picker limited to one photo; other platforms, Mac Catalyst
            // included, use the file picker filtered to images.
            if (DeviceInfo.Platform == DevicePlatform.iOS || DeviceInfo.Platform == DevicePlatform.Android)
            {
                var photos = await MediaPicker.Default.PickPhotosAsync(new MediaPickerOptions
                {
                    SelectionLimit = 1, Title = Str.Set_PickWallPhotoTitle,
                });
                picked = photos?.FirstOrDefault();
            }
            else
            {
                picked = await FilePicker.Default.PickAsync(new PickOptions
                {
                    PickerTitle = Str.Set_PickWallPhotoTitle, FileTypes = FilePickerFileType.Images,
                });
            }
        }
        catch (Exception ex) { SetStatus(Str.Set_PhotoPickFailed(ex.Message), false); return; }
        finally { if (paused) { ResumeFrameLoop(); } }
        // A cancelled picker yields null.
        if (picked is null) { SetStatus(Str.Set_PhotoNotPicked, false); return; }
        var sw = Stopwatch.StartNew();
        string ext = Path.GetExtension(picked.FileName);
        // A fixed cache name, so each pick overwrites the previous copy; a file with no extension
        // is saved as .jpg.
        string temp = Path.Combine(FileSystem.CacheDirectory, "wall_photo_pick" + (string.IsNullOrEmpty(ext) ? ".jpg" : ext));
        try
        {
            await using (var src = await picked.OpenReadAsync())
            {
                await using var dst = File.Create(temp);
                await src.CopyToAsync(dst);
            }
        }
        catch (Exception ex)
        {
            Log($"[Set] NG 写真を取り込めない：{ex}");
            SetStatus(Str.Set_PhotoImportFailed(ex.Message), false);
            return;
        }
        double copyMs = sw.Elapsed.TotalMilliseconds;
        // The file name without extension becomes the title.
        await ImportWallPhotoAsync(temp, copyMs, Path.GetFileNameWithoutExtension(picked.FileName));
    }

    /// <summary>
    /// Returns the milliseconds from pick to the wall appearing, copy time included, or NaN when
    /// the import throws.
    /// </summary>
    private async Task<double> ImportWallPhotoAsync(string localPhoto, double copyMs, string? title)
    {
        // Baselines taken before importing so the log can show how much the photo texture and
        // import added.
        double cache0 = _scene.ResourceCacheMb();
        var mem0 = ProcessMemory.Read();
        var sw = Stopwatch.StartNew();
        SetStatus(Str.Set_PhotoWallMaking, true);
        StageSet set;
        WallPhotoImporter.Result import;
        try
        {
            (set, import) = await _setCatalog.CreatePhotoSetAsync(localPhoto, title == null ? null : "写真の壁：" + title);
        }
        catch (Exception ex)
        {
            Log($"[Set] NG 写真を取り込めない：{ex}");
            SetStatus(Str.Set_PhotoImportFailed(ex.Message), false);
            return double.NaN;
        }
        double importMs = sw.Elapsed.TotalMilliseconds;
        var memImport = ProcessMemory.Read();
        // The new set becomes the user's choice before rebuilding, so the rebuild shows it.
        _uiSet = set.Id;
        var notes = await ApplyStageSetAsync(_player?.Source);
        // Build time is the elapsed time minus the import part: import done at 300 ms and build
        // done at 500 ms gives 200 ms.
        double buildMs = sw.Elapsed.TotalMilliseconds - importMs;
        // Waits up to two frames, capped at 3 s, so the total covers the wall being drawn, not
        // just built.
        await WaitFramesAsync(2, 3000);
        double totalMs = copyMs + sw.Elapsed.TotalMilliseconds;
        var mem1 = ProcessMemory.Read();
        double cache1 = _scene.ResourceCacheMb();
        Log($"[Set] 写真の壁を作った：{set.Id}／{import.Stats.Width}×{import.Stats.Height} {import.Bytes / 1024L}KB（{import.Note}）"
            + $"／写す {copyMs:0}ms・縮小 {import.DecodeMs:0}ms・JPEG {import.WriteMs:0}ms・平均色 {import.StatsMs:0}ms・組む {buildMs:0}ms・描画 2 回まで {totalMs:0}ms（選んでから壁が出るまで）"
            + $"／資源の置き場 {cache0:0.0}→{cache1:0.0}MB（{cache1 - cache0:+0.0;-0.0}MB＝写真のテクスチャ。前のセットの分を除く）"
            + $"／メモリ {mem0.Item1:0}→取り込み後 {memImport.Item1:0}→{mem1.Item1:0}MB（{mem1.Item1 - mem0.Item1:+0;-0}MB、最大 {mem0.Item2:0}→{mem1.Item2:0}MB）");
        SetStatusWithDev(Str.Set_StatusPhotoWall(StageSetShownName), $"写真の壁：{_scene.StageSetNote}（{totalMs / 1000d:0.0}秒）／{NotesText(notes)}", notes.Count == 0);
        return totalMs;
    }

    /// <summary>
    /// Cycles through as-scene (null), no set (""), then each catalog id in order, then back to
    /// null. An empty catalog goes from "" straight to null, and an id no longer in the catalog
    /// also falls back to null.
    /// </summary>
    private async void OnCycleSetClicked(object sender, EventArgs e)
    {
        var ids = _setCatalog.Ids;
        string? current = _uiSet;
        string? next;
        if (current is null)
        {
            next = "";
        }
        else if (current == "")
        {
            next = ids.Count > 0 ? ids[0] : null;
        }
        else
        {
            int index = ids.ToList().IndexOf(current);
            next = index >= 0 && index + 1 < ids.Count ? ids[index + 1] : null;
        }
        _uiSet = next;
        await ApplyChosenSetAsync();
    }

    private async Task ApplyChosenSetAsync()
    {
        UpdateButtons();
        // Buttons reflect the new choice even when no player exists, but the scene is only rebuilt
        // with one.
        if (_player is null) { return; }
        var notes = await ApplyStageSetAsync(_player.Source);
        SetStatusWithDev(Str.Set_StatusSet(StageSetShownName), "セット：" + _scene.StageSetNote + "／" + NotesText(notes), notes.Count == 0);
    }

    /// <summary>
    /// Returns three lowest-point readings: bones and skin are NaN when the pose or skin is
    /// missing, and shells is null when no shell reports a lowest Y. Each adds ActorLiftCm.
    /// </summary>
    private (double, double, double?) FeetAboveFloorCm()
    {
        _scene.EnsureBodyPose();
        double bonesCm = double.NaN;
        double skinCm = double.NaN;
        var pose = _scene.BodyPose;
        if (pose is not null)
        {
            float lowest = float.MaxValue;
            foreach (var point in pose.Evaluate()) { lowest = Math.Min(lowest, point.Y); }
            // Joint Y is divided by Cm and scaled by 100, while skin vertex Y below is used as it
            // stands.
            bonesCm = lowest / Cm * 100d + _scene.ActorLiftCm;
        }
        var skin = _scene.BodySkin;
        if (skin is not null)
        {
            double lowest = double.MaxValue;
            foreach (var vertex in skin.Vertices) { lowest = Math.Min(lowest, vertex.Y); }
            skinCm = lowest + _scene.ActorLiftCm;
        }
        double? shellsCm = null;
        foreach (var id in _scene.ShellIds)
        {
            if (_scene.ShellLowestY(id) is double y)
            {
                // Keeps the minimum over all shells, lift added to each.
                shellsCm = Math.Min(shellsCm ?? double.MaxValue, y + _scene.ActorLiftCm);
            }
        }
        return (bonesCm, skinCm, shellsCm);
    }

    private void OnSetEditorButtonClicked(object sender, EventArgs e)
    {
        // Tier gate applies only to the button, as for saving a view; the checks open the editor directly.
        if (TierLocked(Feature.SetAndEdit)) { return; }
        OnOpenSetEditorClicked(sender, e);
    }

    private void OnOpenSetEditorClicked(object sender, EventArgs e)
    {
        SceneControls.IsVisible = false;
        SetEditorPanel.IsVisible = true;
        RebuildSetEditorList();
    }

    private void OnCloseSetEditorClicked(object sender, EventArgs e)
    {
        SetEditorPanel.IsVisible = false;
        SceneControls.IsVisible = true;
        // The bars come back with the scene controls (the floor plan's layout hid them).
        ApplyLayout();
        UpdateButtons();
    }

    /// <summary>
    /// Rows use the same three-state choice as cycling: null for as-scene, "" for no set, then each
    /// catalog id, with a check mark on the current _uiSet.
    /// </summary>
    private void RebuildSetEditorList()
    {
        SetEditorList.Children.Clear();
        var set = _scene.StageSet?.Set;
        SetEditorStatus.Text = set is null
            ? Str.Set_EditorNowNone
            : _setCatalog.IsUserSet(set.Id)
                ? Str.Set_EditorNowUser(set.DisplayName, set.Id, set.Version, string.Join("・", _views.Select(v => v.DisplayName)))
                : Str.Set_EditorNowBundled(set.DisplayName, set.Id, set.Version, string.Join("・", _views.Select(v => v.DisplayName)));
        AddSetChoice((_uiSet == null ? "✓ " : "") + Str.Set_AsSceneNamed(_sceneSetRef is null ? Str.Common_None : _setCatalog.DisplayNameOf(_sceneSetRef.Id)), null);
        AddSetChoice((_uiSet == "" ? "✓ " : "") + Str.Set_NonePlain, "");
        foreach (var id in _setCatalog.Ids)
        {
            AddSetChoice((_uiSet == id ? "✓ " : "") + (_setCatalog.IsUserSet(id) ? Str.Set_UserSetMark(_setCatalog.DisplayNameOf(id)) : _setCatalog.DisplayNameOf(id)), id);
        }
    }

    private async Task ChooseSetAsync(string? choice)
    {
        _uiSet = choice;
        UpdateButtons();
        if (_player is not null)
        {
            var notes = await ApplyStageSetAsync(_player.Source);
            SetStatusWithDev(Str.Set_StatusSet(StageSetShownName), "セット：" + _scene.StageSetNote + "／" + NotesText(notes), notes.Count == 0);
        }
        // Rebuilt even without a player so the check mark moves to the new choice.
        RebuildSetEditorList();
    }

    private async void OnSaveCameraAsViewClicked(object sender, EventArgs e)
    {
        // Tier gate applies only to the button; SaveCameraAsViewAsync itself does not check it.
        if (TierLocked(Feature.SetAndEdit)) { return; }
        await SaveCameraAsViewAsync();
    }

    /// <summary>
    /// Needs a built user set plus actor anchors and a ready orbit; each failure sets a status and
    /// returns null, otherwise the new view id is returned.
    /// </summary>
    internal async Task<string?> SaveCameraAsViewAsync()
    {
        var built = _scene.StageSet;
        if (built is null)
        {
            SetStatus(Str.Set_NoSetForView, false);
            return null;
        }
        if (!_setCatalog.IsUserSet(built.Set.Id))
        {
            SetStatus(Str.Set_BundledNoView(built.Set.DisplayName), false);
            return null;
        }
        var anchors = AnchorsNow;
        if (anchors is null || !OrbitReady)
        {
            SetStatus(Str.Set_NoActorOrCamera, false);
            return null;
        }
        var current = CurrentPose();
        var fitted = SceneCamera.FitFrame(current, anchors, FrameAspect, false);
        // The camera is kept as it stands unless the fitted pose moves it out to frame the whole
        // body; the increase, multiplied by Cm, is reported when above 0.05.
        var pose = fitted.Distance > current.Distance ? fitted : current;
        float pulled = (pose.Distance - current.Distance) * Cm;
        // Position and look are stored relative to anchors.Base, with look set to "floor".
        Vector3 at = pose.Position - anchors.Base;
        Vector3 off = pose.Look - anchors.Base;
        var taken = _views.Select(v => v.Id).ToHashSet();
        // Takes the first free id: with view_1 and view_3 taken, the new one is view_2.
        int n = 1;
        while (taken.Contains($"view_{n}")) { n++; }
        string vid = $"view_{n}";
        await _setCatalog.UpdateUserSetAsync(built.Set.Id, raw =>
        {
            // Creates the views object when the set has none; the reassignment below attaches that
            // new object to raw.
            var views = raw["views"] as JsonObject ?? new JsonObject();
            views[vid] = new JsonObject
            {
                ["at_m"] = ToJsonArray(at),
                ["look"] = "floor",
                ["look_offset_m"] = ToJsonArray(off),
                ["display"] = $"視点 {n}",
            };
            raw["views"] = views;
        });
        Log($"[SetEdit] 視点を足した：{built.Set.Id} の {vid}（at_m {at}・注視 床から {off}）／{pose}");
        // Rebuilt so the saved view is loaded before _uiView selects it.
        var notes = await ApplyStageSetAsync(_player?.Source);
        _uiView = vid;
        ApplyUiView();
        UpdateViewPick();
        RebuildSetEditorList();
        SetStatus((pulled > 0.05f
                ? Str.Set_ViewSavedPulled($"視点 {n}", built.Set.DisplayName, pulled)
                : Str.Set_ViewSaved($"視点 {n}", built.Set.DisplayName))
            + (notes.Count > 0 ? "／" + string.Join("／", notes) : ""), true);
        return vid;
    }

    private async void OnSaveSetAsUserSetClicked(object sender, EventArgs e)
    {
        var task = SaveMySetFromWorkAsync();
        // The task is stored before awaiting so other code can see the save in progress.
        _uiTask = task;
        await task;
    }
}
