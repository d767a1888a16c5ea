/*
 * Fills the studio screen's pickers from page state and turns chip and card choices into changes
 * for the main person or a crowd member. UpdatePicks rebuilds every picker from current fields
 * such as _pickActor, _items and the looks. Each Pick…Async handler either stores the choice when
 * no body is built yet, or applies it right away and reports the time taken through SetStatus.
 * RunPick and ScenePickBlocks turn picks away while another operation, a page exit or a 3D rebuild
 * is in progress. Per-actor crowd looks are cached in _crowdLook and written back into the scene
 * JSON by WriteCrowdLooks.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using NorroRia.Appearance;
using NorroRia.Localization;
using NorroRia.Motion;
using NorroRia.Rbfx;
using NorroRia.Storage;
using NorroRia.Ui;
using Microsoft.Maui.Controls;

namespace NorroRia.Pages;

/// <summary>モーション再生・差し替えギャラリー・書き出しの画面。</summary>
public partial class DemoPage : RbfxHostPage
{
    /// <summary>
    /// Chosen camera view id; null selects the "as in scene" chip.
    /// </summary>
    private string? _uiView;

    /// <summary>
    /// Index 0 of _pickActor is the main person and 1..Count are crowd members. An out-of-range
    /// value falls back to 0, so a shrunk crowd never leaves a dangling pick.
    /// </summary>
    private void UpdatePicks()
    {
        var hasCrowd = _crowd.Count > 0;
        if (_pickActor > _crowd.Count) _pickActor = 0;
        ActorChips.IsVisible = hasCrowd;
        // The range includes Count, giving Count+1 chips. With 2 crowd members the keys are
        // "0","1","2", labelled as persons 1, 2 and 3.
        if (hasCrowd) ActorChips.SetItems([.. Enumerable.Range(0, _crowd.Count + 1)
            .Select(i => new PickItem(i.ToString(Inv), Str.Common_PersonN(i + 1)))]);
        ActorChips.Select(_pickActor.ToString(Inv));
        BodyCards.Title = hasCrowd ? Str.Pick_BodyFirstPerson : Str.Pick_Body;
        ItemCards.Title = hasCrowd ? Str.Pick_ItemsFirstPerson : Str.Pick_Items;
        var look = CurrentPickLook();
        BodyCards.SetItems([.. BodyMeshLoader.Patterns.Select(p => new PickItem(p.BodyId, BodyName(p.BodyId), ThumbOf("body_" + p.BodyId)))]);
        BodyCards.Select(BodyMeshLoader.Patterns[_bodyIndex].BodyId);

        MakeupCards.SetItems([new(PickNone, Str.Common_None), ..
            _makeups.Select(m => new PickItem(m.SettingId, MakeupName(m), ThumbOf("makeup_" + m.SettingId)))]);
        MakeupCards.Select(look.Makeup?.SettingId ?? PickNone);
        WigCards.SetItems([new(PickNone, Str.Common_None), ..
            _wigFiles.Select(f => new PickItem(WigStem(f), WigName(f), ThumbOf(WigStem(f))))]);
        WigCards.Select(look.Wig is null ? PickNone : WigStem(look.Wig));
        var ids = _catalog?.Ids ?? [];
        ItemCards.SetItems([new(PickNone, Str.Common_None), ..
            ids.Select(id => new PickItem(id, ItemLabel(id), ThumbOf("item_" + id)))]);
        // No items selects the none card and one item selects its id. More than one item has no
        // matching card, so null is passed.
        ItemCards.Select(_items.Count == 0 ? PickNone : _items.Count == 1 ? AppearanceItem.IdOf(_items[0]) : null);
        GarmentModeChips.Select(_uiGarmentMode ?? PickScene);
        SetCards.SetItems([new(PickScene, Str.Common_AsInScene), new(PickNone, Str.Common_None), ..SetPickItems()]);
        // _uiSet has three states: null means as in scene, an empty string means none, and
        // anything else is a set id.
        SetCards.Select(_uiSet is null ? PickScene : _uiSet == "" ? PickNone : _uiSet);
        LightCards.SetItems([new(PickScene, Str.Common_AsInScene), ..
            LightingPresets.BuiltIn.Select(p => new PickItem(p.Id, LightPresetName(p)))]);
        // Unlike sets, lighting treats null and an empty string the same, because it offers no
        // separate none card.
        LightCards.Select(_uiLights is null or "" ? PickScene : _uiLights);
        UpdateViewPick();
        if (_tailor is not null) UpdateTailorPicks();
    }

    private void UpdateViewPick()
    {
        ViewCycleButton.Text = ViewLabel;
        ViewChips.SetItems([new(PickScene, Str.Common_AsInScene), ..
            _views.Select(v => new PickItem(v.Id, v.DisplayName))]);
        ViewChips.Select(_uiView ?? PickScene);
    }

    /// <summary>
    /// Chip keys are enum names, the length index in invariant culture, and "on"/"off" for the
    /// three toggles.
    /// </summary>
    private void UpdateExportPicks()
    {
        ExportAspectChips.Select(_exportAspect.ToString());
        ExportQualityChips.Select(_exportQuality.ToString());
        ExportLengthChips.Select(_exportLengthIndex.ToString(Inv));
        ExportAudioChips.Select(_exportAudio ? "on" : "off");
        ExportWatermarkChips.Select(_exportWatermark ? "on" : "off");
        ExportBackgroundChips.Select(_exportGreen ? "on" : "off");
    }

    private void OnDetailsClicked(object? sender, EventArgs e)
    {
        DetailsPanel.IsVisible = !DetailsPanel.IsVisible;
        DetailsButton.Text = DetailsPanel.IsVisible ? Str.Demo_DetailsOpen : Str.Demo_DetailsClosed;
    }

    /// <summary>いま差し替えの操作を受けられないか（操作の途中・戻る途中・3D の作り直しの途中）。</summary>
    private bool PickBlocked =>
        _pickBusy || _opsInFlight > 0 || (_leaving && LeaveGateOn)
        || ReinitGateOn && (_reinitPending || _restoring || RbfxInitCount > 0 && !RbfxReady);

    /// <summary>
    /// PickBlocked is false only when no pick, operation, guarded page exit or guarded 3D rebuild
    /// is in progress. A blocked pick only shows a busy status. Accepted work is stored in _uiTask
    /// rather than awaited here.
    /// </summary>
    private void RunPick(Func<Task> act)
    {
        if (PickBlocked)
        {
            StatusLabel.Text = Str.Common_BusySwitching;
            if (_reinitPending || _restoring || !RbfxReady)
                Log($"[Pick] 3D の作り直しの途中なので断った（作り直しの道 {_reinitPending}・開き直し {_restoring}・用意 {RbfxReady}）");
            return;
        }
        _uiTask = RunPickAsync(act);
    }

    private async Task PickItemAsync(string id)
    {
        // The selection becomes either empty or a single JSON string id. When no body or player
        // exists yet, it is only kept.
        _items = id == PickNone ? Array.Empty<JsonNode>() : new JsonNode[] { JsonValue.Create(id)! };
        UpdateButtons();
        if (!_scene.HasBody || _player is null) return;
        var sw = Stopwatch.StartNew();
        var (ok, msg) = await SwitchItemsAsync();
        SetStatus(ok ? Str.Pick_ItemsSwitched(sw.ElapsedMilliseconds, msg) : Str.Pick_ItemsSwitchFailed(msg), ok);
    }

    private async Task PickBodyAsync(string bodyId)
    {
        var index = BodyMeshLoader.Patterns.ToList().FindIndex(p => p.BodyId == bodyId);
        // Unknown body ids are ignored, as is picking the body that is already built.
        if (index < 0 || index == _bodyIndex && _scene.HasBody) return;
        if (_tailor is not null)
        {
            await TailorPickBodyAsync(bodyId);
            return;
        }
        _bodyIndex = index;
        UpdateButtons();
        // Switching body reopens the open scene. The clock and play state are captured first so
        // they can be restored afterwards.
        var sceneId = _openSceneId;
        if (sceneId is null || _player is null)
        {
            await AssembleAsync(null, false);
            return;
        }
        var sw = Stopwatch.StartNew();
        var clock = _clock;
        var running = _running;
        string? note = null;
        // If baked garments are in use but no bake exists for this body and scene, the garment
        // mode drops to "light" and a note is added to the status.
        if (GarmentMode == "baked" && UseBakedGarments && _openSceneJson is { } json && !HasBakeFor(bodyId, sceneId, json))
        {
            _uiGarmentMode = "light";
            note = Str.Pick_BodyNotBakedLight;
        }
        // _keepLook carries the current look into OpenSceneAsync. The finally block clears it even
        // when opening throws.
        _keepLook = new KeepLook(_bodyIndex, _wigIndex, _makeupIndex, _items, _itemsOff);
        bool opened;
        try
        {
            opened = await OpenSceneAsync(sceneId);
        }
        finally
        {
            _keepLook = null;
        }
        if (!opened || _player is not { } player) return;
        // The clock is clamped to the new length. For example, a clock of 12.5 s with a 10 s clip
        // resumes at 10 s.
        _clock = Math.Min(clock, player.LengthSeconds);
        _lastCut = null;
        if (running) OnPlayClicked(null, EventArgs.Empty);
        SetStatus(note is null
            ? Str.Pick_BodySwitched(sw.Elapsed.TotalSeconds, BodyName(bodyId))
            : Str.Pick_BodySwitchedNote(sw.Elapsed.TotalSeconds, BodyName(bodyId), note), true);
    }

    /// <summary>
    /// Blank garment names are ignored. With no garments at all, no bake is needed and the result
    /// is true. Otherwise the bake directory must exist and hold at least one file.
    /// </summary>
    private bool HasBakeFor(string bodyId, string sceneId, string sceneJson)
    {
        var garments = _garments.Where(g => !string.IsNullOrWhiteSpace(g)).ToList();
        if (garments.Count == 0) return true;
        var dir = BakeDirFor(bodyId, sceneId, sceneJson, garments);
        return Directory.Exists(dir) && Directory.EnumerateFiles(dir).Any();
    }

    private async Task PickWigAsync(string id)
    {
        var path = id == PickNone ? null : _wigFiles.FirstOrDefault(f => WigStem(f) == id);
        if (id != PickNone && path is null)
        {
            SetStatus(Str.Pick_WigMissing(id), false);
            return;
        }
        if (_pickActor == 0)
        {
            // Index 0 means no wig, and files are shifted by one. The third file (array index 2)
            // becomes index 3.
            var index = path is null ? 0 : Array.IndexOf(_wigFiles, path) + 1;
            if (!_scene.HasBody)
            {
                _wigIndex = index;
                UpdateButtons();
                return;
            }
            var (ok, ms, msg) = await SwitchWigAsync(index);
            SetStatus(ok ? Str.Pick_WigSwitched(ms, msg) : Str.Pick_WigSwitchFailed(msg), ok);
            return;
        }
        // For a crowd member, the look is read before changing it. The cache is updated only if
        // the change succeeded, and it is flagged Changed so WriteCrowdLooks saves it.
        var x = _crowd[_pickActor - 1];
        var sw = Stopwatch.StartNew();
        var cur = CrowdLookOf(x);
        var message = Str.Pick_NoWig;
        var attached = true;
        if (path is null) x.Scene.RemoveWig();
        else (attached, message) = await x.Scene.AttachWigAsync(path);
        if (attached) _crowdLook[x.Id] = cur with { Wig = path, Changed = true };
        SetStatus(attached
            ? Str.Pick_CrowdWigSwitched(_pickActor + 1, sw.ElapsedMilliseconds, message)
            : Str.Pick_WigSwitchFailed(message), attached);
    }

    private async Task PickMakeupAsync(string id)
    {
        // An id not found among the makeups is treated as none, whereas an unknown wig id is
        // reported as missing.
        var makeup = id == PickNone ? null : _makeups.FirstOrDefault(m => m.SettingId == id);
        if (_pickActor == 0)
        {
            var index = makeup is null ? 0 : _makeups.IndexOf(makeup) + 1;
            if (!_scene.HasBody)
            {
                _makeupIndex = index;
                UpdateButtons();
                return;
            }
            var (ok, ms, msg) = await SwitchMakeupAsync(index, !MakeupFaceOnly);
            SetStatus(ok ? Str.Pick_MakeupSwitched(ms, msg) : Str.Pick_MakeupSwitchFailed(msg), ok);
            return;
        }
        var x = _crowd[_pickActor - 1];
        var (done, elapsed, message) = await SwitchCrowdMakeupAsync(x, makeup);
        SetStatus(done
            ? Str.Pick_CrowdMakeupSwitched(_pickActor + 1, elapsed, message)
            : Str.Pick_MakeupSwitchFailed(message), done);
    }

    /// <summary>
    /// Returns null when no actor arguments are held or no scene actor shares the crowd member's
    /// Id.
    /// </summary>
    private ScenePlayer.Actor? SceneActorOf(ExtraActor x) =>
        _actorsArgs is { } args ? args.Item1.Actors.FirstOrDefault(a => a.Id == x.Id) : null;

    /// <summary>
    /// The first lookup resolves wig and makeup from the scene actor's appearance and caches them
    /// with Changed false. Later lookups return the cached value, even when it came back empty.
    /// </summary>
    private CrowdLook CrowdLookOf(ExtraActor x)
    {
        if (_crowdLook.TryGetValue(x.Id, out var look)) return look;
        var resolved = SceneActorOf(x) is { } actor ? ResolveAppearance(actor.Appearance, null) : null;
        return _crowdLook[x.Id] = new CrowdLook(resolved?.WigPath, resolved?.Makeup, false);
    }

    private CrowdLook CurrentPickLook()
    {
        // Index 0 or an out-of-range index falls back to the main person's selected wig and
        // makeup.
        if (_pickActor <= 0 || _pickActor > _crowd.Count)
            return new CrowdLook(SelectedWig, SelectedMakeup, false);
        return CrowdLookOf(_crowd[_pickActor - 1]);
    }

    private async Task<(bool Ok, long Ms, string Message)> SwitchCrowdMakeupAsync(ExtraActor x, MakeupSettingStore.SettingEntry? makeup)
    {
        var sw = Stopwatch.StartNew();
        if (SceneActorOf(x) is not { } actor)
            return (false, 0, Str.Pick_ActorNotFound);
        var resolved = ResolveAppearance(actor.Appearance, null);
        var cur = CrowdLookOf(x);
        // The crowd member's body is replaced with its resolved pattern and face plus the new
        // makeup. Makeup here goes through a body replacement, not a separate switch.
        var (ok, message, rebuilt) = await x.Scene.ReplaceBodyAsync(resolved.Pattern, resolved.Face, makeup, null);
        if (!ok) return (false, sw.ElapsedMilliseconds, message);
        _crowdLook[x.Id] = cur with { Makeup = makeup, Changed = true };
        // The wig is reattached only when the body was rebuilt and a wig was cached. Shells are
        // then rebuilt and garments updated at the current clock. Shell notes are appended to the
        // message joined by "／".
        if (cur.Wig is { } wig && rebuilt) await x.Scene.AttachWigAsync(wig);
        var notes = new List<string>();
        RebuildCrowdShells(x, notes);
        x.Scene.UpdateGarment(_clock);
        return (true, sw.ElapsedMilliseconds, message + (notes.Count > 0 ? "／" + string.Join("／", notes) : ""));
    }

    /// <summary>群れの人物で見た目を変えた分をシーン JSON の actor へ書き戻す。</summary>
    private void WriteCrowdLooks(JsonObject root)
    {
        // Only actors with an id and a cached look marked Changed are touched. A missing
        // appearance object is created. A look with no wig or no makeup removes that key rather
        // than storing null.
        if (root["actors"] is not JsonArray actors) return;
        foreach (var actor in actors.OfType<JsonObject>())
        {
            var id = actor["id"]?.GetValue<string>();
            if (id is null || !_crowdLook.TryGetValue(id, out var look) || !look.Changed) continue;
            if (actor["appearance"] is not JsonObject appearance)
                actor["appearance"] = appearance = new JsonObject();
            if (look.Wig is { } wig) appearance["wig"] = WigStem(wig);
            else appearance.Remove("wig");
            if (look.Makeup is { } makeup) appearance["makeup"] = makeup.SettingId;
            else appearance.Remove("makeup");
        }
    }

    /// <summary>
    /// Walks from the element up to the root, yielding each type name. For visual elements it adds
    /// position and size rounded to whole numbers, for logging.
    /// </summary>
    private static IEnumerable<string> PopupAncestors(Element e)
    {
        for (Element? x = e; x is not null; x = x.Parent)
            yield return x is VisualElement v
                ? $"{x.GetType().Name} {v.X:0},{v.Y:0} {v.Width:0}×{v.Height:0}"
                : x.GetType().Name;
    }

    /// <summary>
    /// Stores the task in _uiTask before awaiting it, so other code can see the scene pick in
    /// progress.
    /// </summary>
    private async void OnScenePickClicked(object? sender, EventArgs e)
    {
        if (_scenePickInFlight && PopupClose.GuardOn)
        {
            Log("[Pick] 作品を選ぶ板を出している途中なので受けない（作品を選ぶ…）");
            return;
        }
        await (_uiTask = PickSceneAsync());
    }

    /// <summary>
    /// Returns true, and logs the given action, only while the scene picker is open and the popup
    /// guard is on.
    /// </summary>
    private bool ScenePickBlocks(string what)
    {
        if (!_scenePickInFlight || !PopupClose.GuardOn) return false;
        Log("[Pick] 作品を選ぶ板を出している途中なので受けない（" + what + "）");
        return true;
    }
}
