/*
 * Handles the scene list panel. Opening the list pauses playback and puts the panel in place of
 * the scene controls. Each rebuild draws the selected scene's buttons and the exported ZIP list
 * from shared fields: `_scenesSel`, `_scenesZipSel`, `_scenesArmed` and the single message tuple
 * `_scenesMsg`. Duplicate and rename change scene folders through `SceneArchive`, update those
 * fields, report through `ScenesSay` or `ShowScenesProblem`, and end by rebuilding the panel.
 * `AdoptSavedSceneAsync` resolves a saved scene again against the live player, and only if that
 * succeeds does it replace the player and clear the per-scene UI overrides.
 */
using NorroRia.Billing;
using NorroRia.Localization;
using NorroRia.Motion;
using NorroRia.Rbfx;
using NorroRia.Storage;
using NorroRia.Ui;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using SceneV1 = NorroRia.Motion.ScenePlayer.Scene;
using Colors = Microsoft.Maui.Graphics.Colors;
using Grid = Microsoft.Maui.Controls.Grid;

namespace NorroRia.Pages;

public partial class DemoPage : RbfxHostPage
{
    /// <summary>保存した場面を、いま流れている配役で解決し直す</summary>
    async Task AdoptSavedSceneAsync(SceneV1 scene)
    {
        // Without a live player there is nothing to resolve against, so the saved scene is
        // ignored.
        if (_player == null) return;
        // 口の動きはクリップ単位ではなく id 単位で引き直す
        var lips = _player.Lips.ToDictionary(l => l.clip.Id, l => l.envelope, StringComparer.Ordinal);
        scene = scene with { Audio = [.. scene.Audio.Select(a =>
        {
            var saved = a.Lipsync;
            // Only viseme lip sync saved without its track is filled in; any other audio entry is
            // kept exactly as saved.
            if (saved == null || !saved.IsVisemes || saved.Track != null) return a;
            var track = _player.Lips.FirstOrDefault(l => l.clip.Id == a.Id).clip?.Lipsync;
            // The live track is borrowed only when it exists and came from the same file, so a
            // clip whose lip file changed keeps its trackless saved entry.
            if (track is not { Track: not null } || track.File != saved.File) return a;
            return a with { Lipsync = saved with { Track = track.Track } };
        })] };
        // Resolution uses the same motions, morph names, lip envelopes and visemes as the live
        // player, so the result matches what is playing now.
        var player = ScenePlayer.Resolve(scene, _motions, await LoadGroupPriorityAsync(),
            _scene.MorphNames, 0, lips, await PoseTableForAsync(scene), _player.Visemes);
        // Any problem stops here, before anything is replaced, so current playback stays intact;
        // only the count and the first problem are logged.
        if (player.Problems.Count > 0)
        {
            Log($@"[Save] 注: 保存した場面を解決し直すと問題 {player.Problems.Count} 件（{player.Problems[0]}）。いまの再生はそのまま");
            return;
        }

        // The animator is prepared with the new player before it replaces `_player`.
        await _animator.PrepareAsync(player, _motions, clearOld: true);
        _player = player;
        SyncSounds(player.Source);
        // Clearing these UI overrides lets the saved scene's own set, view, lights, place and
        // caption style apply again.
        _uiSet = null;
        _uiView = null;
        _uiLights = null;
        _uiLightBrightness = null;
        _uiLightWarmth = null;
        _uiPlace = null;
        ResetFloorPlanEdits();
        _uiCaptionStyle = null;
        RefreshCaptionButton();
        // The first actor's place becomes the scene place; a scene with no actors leaves it null.
        _scenePlace = scene.Actors.FirstOrDefault()?.Place;
        _sceneSetRef = scene.Set;
        // Read after `_scenePlace` is set and `_uiPlace` is cleared, so `EffectivePlace` reflects
        // the adopted scene.
        _scene.ActorPlace = EffectivePlace;
        // The pose is applied at the current clock, so the picture matches the new player at once.
        _animator.Apply(player.Evaluate(_clock));
        _scene.ApplyBodyPoseNow();
        // Stage set problems are only logged; they do not undo the adoption.
        foreach (var p in await ApplyStageSetAsync(scene))
            Log("[Save] 開き直した注: " + p);
        // The remembered cut and pose belong to the old player, so they are dropped before the
        // camera is placed for the new one.
        _cameraFollowsScene = true;
        _lastCut = null;
        _lastScenePose = null;
        UpdateSceneCamera(player.Evaluate(_clock));
        UpdateViewPick();
        UpdatePlaceControls();
    }

    async void OnOpenScenesClicked(object? sender, EventArgs e)
    {
        // `ScenePickBlocks` can refuse the action; otherwise the running task is kept in `_uiTask`
        // while it is awaited.
        if (ScenePickBlocks("作品の一覧")) return;
        await (_uiTask = OpenScenesPanelAsync());
    }

    async Task OpenScenesPanelAsync()
    {
        // A direct open returns to the scene controls; only a caller that sets this flag
        // afterwards gets sent home.
        _scenesBackHome = false;
        // Playback is stopped and the button reset because the list replaces the playback
        // controls.
        _running = false;
        PauseAudio();
        PlayButton.Text = Str.Common_Play;
        // The list opens with the current UI scene preselected.
        _scenesSel = _uiSceneId;
        _scenesZipSel = null;
        _scenesArmed = null;
        _scenesLimit = 20;
        // Resetting the message aims it at the scene area with no text, so nothing stale is drawn.
        _scenesMsg = (null, null, "scene");
        // 同じ置き場に２つのパネルは重ならない
        SceneControls.IsVisible = false;
        ExportSection.IsVisible = false;
        ScenesPanel.IsVisible = true;
        ScenesProblems.IsVisible = false;
        ScenesStatus.Text = Str.Scenes_Hint;
        LogScenes("一覧を開く", "", true, "");
        await BuildScenesListAsync();
    }

    /// <summary>一覧の「戻る」：ホームから来たときはホームへ戻る</summary>
    void OnScenesBackButtonClicked(object? sender, EventArgs e)
    {
        // Read first, because `OnScenesBackClicked` resets the flag to false.
        var home = _scenesBackHome;
        OnScenesBackClicked(sender, e);
        if (home)
        {
            Log("[Scenes] 一覧の「戻る」：ホームから来たのでホームへ戻る");
            OnBackHomeClicked(sender, e);
        }
    }

    void OnScenesBackClicked(object? sender, EventArgs e)
    {
        _scenesBackHome = false;
        ScenesPanel.IsVisible = false;
        SceneControls.IsVisible = true;
        ExportSection.IsVisible = true;
        LogScenes("一覧を閉じる", "", true, "");
        // Buttons are refreshed once the controls are visible again.
        UpdateButtons();
    }

    /// <summary>
    /// For example, 12.34 seconds formats as "12.3" with the invariant culture, using the "about"
    /// wording when the length is approximate.
    /// </summary>
    static string LengthText(SceneArchive.Entry e) => e.LengthSeconds is { } sec
        ? (e.LengthApprox ? Str.Scenes_LengthAbout(sec.ToString("0.0", Inv)) : Str.Scenes_Length(sec.ToString("0.0", Inv)))
        : Str.Scenes_LengthNone;

    /// <summary>
    /// An entry with no `UpdatedAt` is shown as a bundled, unchanged scene.
    /// </summary>
    static string UpdatedText(SceneArchive.Entry e) => e.UpdatedAt is { } at
        ? at.ToString("M/d HH:mm", Inv) : Str.Scenes_BundledUnchanged;

    /// <summary>一覧の押しボタン。danger なら危険色で描く</summary>
    Button MakeScenesButton(string text, string id, Func<Task> act, bool danger = false)
    {
        var b = new Button { Text = text, FontSize = 12, Padding = new Thickness(4, 4), LineBreakMode = LineBreakMode.WordWrap, AutomationId = id };
        if (danger) { b.BackgroundColor = Theme.Danger; b.TextColor = Colors.White; }
        // Each click checks `ScenePickBlocks` with the button id again and stores the task in
        // `_uiTask` before awaiting it, as `OnOpenScenesClicked` does.
        b.Clicked += async (_, _) =>
        {
            if (ScenePickBlocks(id)) return;
            _uiTask = act();
            await _uiTask;
        };
        return b;
    }

    void BuildSelectedScene()
    {
        ScenesSelected.Children.Clear();
        // If the selected id is no longer among the entries, the section stays empty and hidden.
        var entry = _scenesEntries.FirstOrDefault(s => s.Id == _scenesSel);
        ScenesSelected.IsVisible = entry != null;
        if (entry == null) return;
        ScenesSelected.Children.Add(new Label { Text = entry.Bundled ? Str.Scenes_SelectedBundled(entry.Id) : Str.Scenes_Selected(entry.Id), FontSize = 12, FontAttributes = FontAttributes.Bold, LineBreakMode = LineBreakMode.WordWrap });

        var grid = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) }, ColumnSpacing = 6, RowSpacing = 6 };
        grid.Add(MakeScenesButton(Str.Rail_Open, "scenes_open", async () => await ScenesOpenAsync(entry.Id)), 0, 0);
        grid.Add(MakeScenesButton(TL(Str.Scenes_Duplicate, Feature.CreateScene), "scenes_dup", TA(Feature.CreateScene, () => ScenesDuplicateAsync(entry))), 0, 1);
        grid.Add(MakeScenesButton(Str.Scenes_ExportZip, "scenes_export", async () => await ScenesExportAsync(entry)), 1, 0);
        // Bundled scenes get no delete button. The label changes to the confirm text only while
        // `_scenesArmed` holds this entry's id.
        if (!entry.Bundled)
            grid.Add(MakeScenesButton(_scenesArmed == entry.Id ? Str.Scenes_DeleteConfirm : Str.Scenes_Delete, "scenes_delete",
                async () => await ScenesDeleteAsync(entry.Id), danger: true), 1, 1);
        grid.Add(MakeScenesButton(TL(Str.Pres_MakePack, Feature.PresPackage), "scenes_pres_pack",
            TA(Feature.PresPackage, () => PresMakePackAsync(entry))), 2, 0);
        // The toggle is written to preferences as soon as it is flipped.
        grid.Add(MakeScenesButton(TL(_presSplitActors ? Str.Pres_SplitActorsOn : Str.Pres_SplitActorsOff, Feature.PresPackage), "scenes_pres_split",
            TA(Feature.PresPackage, () => { _presSplitActors = !_presSplitActors; Preferences.Default.Set(PresOptsSplitKey, _presSplitActors); LogScenes("配役を分ける", entry.Id, true, _presSplitActors ? "する" : "しない"); return Task.CompletedTask; })), 2, 1);
        grid.Add(MakeScenesButton(Str.Pres_FallbackStarter(_presFallback ?? Str.Pres_FallbackAuto), "scenes_pres_fallback", async () =>
        {
            // `left` is the first fallback choice that some motion starts with, or else the first
            // choice; an empty choice list would throw here.
            var left = _presFallbackChoices.FirstOrDefault(k => _motions.Any(m => m.StartPose == k))
                       ?? _presFallbackChoices[0];
            LogScenes("代わりの発表台詞", entry.Id, true, left);
            var pick = await PickFromListAsync(Str.Pres_FallbackTitle, [Str.Pres_FallbackAuto,
                .. _presFallbackChoices.Select(k => $@"{left}（{Str.Motions_MotionLook(_motions.FirstOrDefault(m => m.StartPose == k)?.Name ?? Str.Pres_FallbackUnknown)}）")]);
            // Dismissing the picker leaves the setting unchanged.
            if (pick == null) return;
            var label = pick == Str.Pres_FallbackAuto ? Str.Pres_FallbackAuto : pick[..^(Str.Motions_MotionLook(_motions.FirstOrDefault(m => m.StartPose == left)?.Name ?? Str.Pres_FallbackUnknown).Length + 3)];
            _presFallback = pick == Str.Pres_FallbackAuto ? null : left;
            // Choosing auto removes the stored preference instead of saving a value.
            if (_presFallback != null) Preferences.Default.Set(PresOptsFallbackKey, left); else Preferences.Default.Remove(PresOptsFallbackKey);
            LogScenes("代わりの発表台詞", label, true, "");
        }), 3, 0);
        ScenesSelected.Children.Add(grid);

        if (!entry.Bundled)
        {
            // The rename field exists only for saved scenes, and it is kept in a field so
            // `ScenesRenameAsync` can read and restore its text.
            _scenesNameEntry = new Entry { Text = entry.Id, FontSize = 12, Placeholder = Str.Scenes_NewName, AutomationId = "scenes_name", ClearButtonVisibility = ClearButtonVisibility.WhileEditing };
            ScenesSelected.Children.Add(new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Auto) }, ColumnSpacing = 6, Children = { _scenesNameEntry } });
            ((Grid)ScenesSelected.Children[^1]).Add(MakeScenesButton(Str.Scenes_Rename, "scenes_rename", async () =>
            {
                // Null text becomes empty and surrounding spaces are trimmed before the name is
                // checked.
                await ScenesRenameAsync(entry.Id, (_scenesNameEntry.Text ?? "").Trim());
            }), 1, 0);
        }
        else _scenesNameEntry = null;
        // Messages aimed at the "scene" area are drawn under the selected scene.
        foreach (var message in ScenesMessageViews("scene")) ScenesSelected.Children.Add(message);
    }

    void BuildZipList()
    {
        ScenesZipList.Children.Clear();
        ScenesZipSelected.Children.Clear();
        // A missing archive folder gives an empty list; files are ordered newest first by last
        // write time.
        var files = Directory.Exists(SceneArchive.ArchivesDir)
            ? Directory.EnumerateFiles(SceneArchive.ArchivesDir, "*.zip").Select(f => new FileInfo(f)).OrderByDescending(f => f.LastWriteTime).ToList()
            : [];
        // The selection is dropped if its file has disappeared since the last build.
        if (_scenesZipSel != null && files.All(f => f.FullName != _scenesZipSel)) _scenesZipSel = null;
        if (files.Count == 0)
            ScenesZipList.Children.Add(new Label { Text = Str.Scenes_NoZip, FontSize = 11, Opacity = 0.75 });
        foreach (var f in files)
        {
            var chosen = f.FullName == _scenesZipSel;
            var choice = new Button
            {
                Text = $"{(chosen ? "▶ " : "")}{f.Name}\n{f.Length / 1024.0 / 1024.0:0.0}MB・{f.LastWriteTime:M/d HH:mm}",
                FontSize = 11,
                Padding = new Thickness(6, 3),
                LineBreakMode = LineBreakMode.WordWrap,
                AutomationId = "scenes_zip_" + f.Name,
                BackgroundColor = Theme.ChipBg(chosen),
                TextColor = Theme.ChipText(chosen),
            };
            // The path is copied into a local so each button's handler captures its own file.
            var path = f.FullName;
            choice.Clicked += (_, _) =>
            {
                // Choosing a file disarms any pending delete and points an empty message at the
                // ZIP area; only the ZIP list is redrawn, not the whole panel.
                _scenesZipSel = path; _scenesArmed = null;
                _scenesMsg = (null, null, ScenesMsgZip);
                LogScenes("ZIP を選ぶ", Path.GetFileName(path), true, "");
                BuildZipList();
            };
            ScenesZipList.Children.Add(choice);
        }
        ScenesZipSelected.IsVisible = _scenesZipSel != null;
        if (_scenesZipSel is not { } sel) return;
        var grid = new Grid { ColumnDefinitions = { new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star), new ColumnDefinition(GridLength.Star) }, ColumnSpacing = 6 };
        grid.Add(MakeScenesButton(Str.Scenes_Import, "scenes_import", () => ScenesImportAsync(sel)), 0, 0);
        grid.Add(MakeScenesButton(Str.Export_Share, "scenes_share", () => ScenesShareAsync(sel)), 1, 0);
        // ZIP deletion uses the same armed two-press label as scene deletion, keyed by the file
        // path.
        grid.Add(MakeScenesButton(_scenesArmed == sel ? Str.Scenes_DeleteConfirmShort : Str.Scenes_Delete, "scenes_zip_delete",
            () => ScenesZipDeleteAsync(sel), danger: true), 2, 0);
        ScenesZipSelected.Children.Add(grid);
        foreach (var message in ScenesMessageViews(ScenesMsgZip)) ScenesZipSelected.Children.Add(message);
    }

    void ShowScenesProblem(string? text, string where = "scene")
    {
        // Passing null clears and hides the problem label.
        ScenesProblems.Text = text ?? "";
        ScenesProblems.IsVisible = !string.IsNullOrEmpty(text);
        // The previous spoken text is kept in the tuple, so a problem replaces it on screen only
        // because problems take precedence when drawn.
        _scenesMsg = (_scenesMsg.Said, text, where);
    }

    void ScenesSay(string text, string where = "scene")
    {
        ScenesStatus.Text = text;
        // Saying something clears the problem both in the tuple and on the label.
        _scenesMsg = (text, null, where);
        ScenesProblems.IsVisible = false;
    }

    /// <summary>その置き場に向けた知らせ（問題があれば問題、なければ言ったこと）を描く</summary>
    IEnumerable<View> ScenesMessageViews(string where)
    {
        // Only messages aimed at this area are drawn; a non-empty problem wins over spoken text,
        // and empty strings draw nothing.
        if (_scenesMsg.Where != where) yield break;
        if (_scenesMsg.Problem is { Length: > 0 } problem)
            yield return new Label { Text = problem, FontSize = 12, TextColor = Theme.DangerText, LineBreakMode = LineBreakMode.WordWrap, AutomationId = "scenes_problem_" + where };
        else if (_scenesMsg.Said is { Length: > 0 } said)
            yield return new Label { Text = said, FontSize = 12, LineBreakMode = LineBreakMode.WordWrap, AutomationId = "scenes_said_" + where };
    }

    async Task SelectSceneRowAsync(string id)
    {
        _scenesSel = id;
        // Selecting a row also makes it the current UI scene id.
        _uiSceneId = id;
        _scenesArmed = null;
        ShowScenesProblem(null);
        _scenesMsg = (null, null, "scene");
        LogScenes("選ぶ", id, true, "");
        await BuildScenesListAsync();
    }

    async Task ScenesOpenAsync(string id)
    {
        LogScenes("開く", id, true, "");
        _uiSceneId = id;
        // The list is closed before the scene opens.
        OnScenesBackClicked(null, EventArgs.Empty);   // 開けば自分のパネルに戻る
        await OpenSceneAsync(id);
    }

    async Task ScenesDuplicateAsync(SceneArchive.Entry entry)
    {
        try
        {
            // `FreeName` derives an unused name from the id plus the "_複製" suffix, checked against
            // the bundled ids.
            var name = SceneArchive.FreeName(entry.Id + "_複製", BundledSceneIds, "");
            if (entry.Bundled)
            {
                // 同梱の場は、見ずに複製しては空のコピーになる。中身を写してから複製する
                await EnsureSceneFileAsync(entry.Id);
                await EnsureBundledAudioAsync(entry.Id);
            }
            // The copy runs after bundled content has been written out, so the new folder holds
            // the scene and its audio.
            SceneArchive.CopySceneFolder(SceneArchive.SceneDir(entry.Id), SceneArchive.SceneDir(name));
            LogScenes("複製", entry.Id, true, name);
            _scenesSel = name;
            _uiSceneId = name;
            _scenesArmed = null;
            ShowScenesProblem(null);
            ScenesSay(Str.Scenes_Duplicated(entry.Id, name));
        }
        catch (Exception ex)
        {
            // On failure the selection stays where it was and the error is shown as a problem; the
            // panel is rebuilt in either case.
            LogScenes("複製", entry.Id, false, ex.Message);
            ShowScenesProblem(Str.Scenes_DuplicateFailed(ex.Message));
        }
        await BuildScenesListAsync();
    }

    async Task ScenesRenameAsync(string id, string name)
    {
        if (SceneArchive.CheckName(name, BundledSceneIds, id) is { } refused)
        {
            var reason = SceneArchive.NameProblemText(refused, name);
            LogScenes("名前を付ける", id, false, name + "：" + reason);
            ShowScenesProblem(Str.Scenes_RenameRefused(reason));
            // 描き直しても入力中の名は残す
            var kept = _scenesNameEntry?.Text;
            // `BuildSelectedScene` creates a new name field filled with the old id, hence the save
            // and restore around it; the panel is not rebuilt on refusal.
            BuildSelectedScene();
            if (_scenesNameEntry != null) _scenesNameEntry.Text = kept;
            return;
        }
        if (name == id) { ShowScenesProblem(null); return; }   // 名が変わらないのは誤りではない
        try
        {
            var from = SceneArchive.SceneDir(id);
            var to = SceneArchive.SceneDir(name);
            // Captured before the move, while `_openSceneId` still names the old folder.
            var wasOpen = _openSceneId == id;
            // For example, renaming "Intro" to "intro" moves Intro to a unique `.rename_` folder
            // and then to intro.
            if (string.Equals(id, name, StringComparison.OrdinalIgnoreCase))
            {
                // 大文字小文字だけ違うときは、同じ場所を指している：一度よそへ移してから戻す
                var staging = SceneArchive.SceneDir($".rename_{Guid.NewGuid():N}");
                Directory.Move(from, staging);
                Directory.Move(staging, to);
            }
            else Directory.Move(from, to);
            if (wasOpen)        // 開いている場の印も、また開くときの先も、新しい場所へ
            {
                _openSceneId = name;
                _requestedSceneId = name;
                // The edit history moves with the scene only when it belongs to the renamed scene.
                if (_editHistorySceneId == id)
                {
                    _editHistorySceneId = name;
                    _editHistory?.MoveTo(to);
                }
            }
            LogScenes("名前を付ける", id, true, name);
            _scenesSel = name;
            _uiSceneId = name;
            _scenesArmed = null;
            ScenesSay(Str.Scenes_Renamed(id, name));
        }
        catch (Exception ex)
        {
            LogScenes("名前を付ける", id, false, ex.Message);
            ShowScenesProblem(Str.Scenes_RenameFailed(ex.Message));
        }
        // The panel is rebuilt after both success and failure.
        await BuildScenesListAsync();
    }
}
