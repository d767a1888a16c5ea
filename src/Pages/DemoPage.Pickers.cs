/*
 * Handles the picker buttons that cycle body, makeup, wig, items and garment mode, and keeps their
 * labels current. The lists use index 0 for "none" and index i for entry i−1, so each cycle wraps
 * through count + 1 positions. Without a body, a click only moves the selection. With a body, the
 * Switch… methods re-apply the choice and return success, elapsed time and a description for the
 * status line. UpdateButtons rewrites every picker label and the top name in one place.
 */
using System.Diagnostics;
using NorroRia.Appearance;
using NorroRia.Localization;
using NorroRia.Motion;
using NorroRia.Presentation;
using NorroRia.Rbfx;
using NorroRia.Storage;
using NorroRia.Studio;
using NorroRia.Utilities;
using Microsoft.Maui.Controls;
using Microsoft.Maui.ApplicationModel;
using Plugin.Maui.Audio;
using SixLabors.Fonts;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Drawing;
using SixLabors.ImageSharp.Drawing.Processing;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace NorroRia.Pages;

public partial class DemoPage
{
    /// メイク（保存の新しい順）とカツラを読み直す。0 = なし
    private void RescanAppearances()
    {
        // Newest saved makeup comes first.
        _makeups = MakeupSettingStore.List()
            .OrderByDescending(m => m.ModifiedAt).ToList();
        // Index 1 selects that newest entry when any exist; 0 means none.
        _makeupIndex = _makeups.Count > 0 ? 1 : 0;
        _wigFiles = SceneAssembler.ScanWigs(); _wigIndex = _wigFiles.Length > 0 ? 1 : 0;
        UpdateButtons();
    }
    /// <summary>
    /// The index is one past the list position, because 0 is reserved for none.
    /// </summary>
    private MakeupSettingStore.SettingEntry? SelectedMakeup => _makeupIndex <= 0 ? null : _makeups[_makeupIndex - 1];
    private string? SelectedWig => _wigIndex <= 0 ? null : _wigFiles[_wigIndex - 1];

    /// 上欄の名（学習・仕立て・素材・セット作りの順に見て、どれも無ければ場面名）
    private void RefreshTopName()
    {
        // The first active editor wins; while any editor is pending the name is blank rather than
        // the scene name.
        TopSceneName.Text = _learn is { } ln ? ln.Name.Value
            : _tailor is { } tr ? tr.Name + (tr.Dirty ? " ＊" : "")
            : _assetView is { } av ? av.Name.Value
            : (_setBuild is { } tb ? tb.Name + (SetBuildDirty ? " ＊" : "")
               : ((_setBuildPending || _tailorPending || _assetPending || _learnPending) ? ""
               : ShownSceneName(_uiSceneId)));
    }

    private void UpdateButtons()
    {
        BodyCycleButton.Text = Str.Cycle_Body(BodyMeshLoader.Patterns[_bodyIndex].BodyId);
        MakeupCycleButton.Text = Str.Cycle_Makeup(SelectedMakeup is { } m ? MakeupName(m) : Str.Common_None);
        WigCycleButton.Text = Str.Cycle_Wig(SelectedWig is { } w ? Path.GetFileNameWithoutExtension(w) : Str.Common_None);
        GarmentModeButton.Text = Str.Cycle_GarmentMode(GarmentModeName(GarmentMode), GarmentModeSource);
        ItemsCycleButton.Text = Str.Cycle_Items(ItemsLabel);
        SceneCycleButton.Text = Str.Cycle_Scene(ShownSceneName(_uiSceneId));
        RefreshTopName();
        SetCycleButton.Text = Str.Cycle_Set(StageSetLabel);
        LightsCycleButton.Text = Str.Light_CycleButton(LightsLabel);
        UpdatePicks();
        UpdatePlaceControls();
        UpdateExportButtons();
        // Editing needs a player, an open scene id and its JSON, and is refused for scenes that
        // were received.
        EditButton.IsEnabled = _player != null && _openSceneId != null && _openSceneJson != null && !PresPack.IsReceived(_openSceneId);
    }

    private string ItemsLabel =>
        _items.Count == 0 ? Str.Common_None : string.Join("＋", _items.Select(i => ItemLabel(AppearanceItem.IdOf(i))));

    private async void OnCycleItemsClicked(object? sender, EventArgs e)
    {
        var ids = (IReadOnlyList<string>?)_catalog?.Ids ?? Array.Empty<string>();
        // 0 = なし → 項目1 → … → 項目N → なし。
        int cur = _items.Count == 1 ? ids.ToList().IndexOf(AppearanceItem.IdOf(_items[0])) + 1 : 0;
        int next = (cur + 1) % (ids.Count + 1);
        _items = next == 0 ? Array.Empty<JsonNode>() : [JsonValue.Create(ids[next - 1])!];
        UpdateButtons();
        // Without a body or player, only the selection and the label change.
        if (!_scene.HasBody || _player == null) return;
        var sw = Stopwatch.StartNew();
        var (ok, what) = await SwitchItemsAsync();
        SetStatus(ok ? Str.Pick_ItemsSwitched(sw.ElapsedMilliseconds, what) : Str.Pick_ItemsSwitchFailed(what), ok: ok);
    }

    /// 着せ方を順に切り替える（なし → light → baked → なし）
    private async void OnCycleGarmentModeClicked(object? sender, EventArgs e)
        => await SwitchGarmentModeAsync(_uiGarmentMode switch
        {
            null => "light",
            "light" => "baked",
            _ => null,
        });

    /// 着せ方を切り替え、必要なら開いている場面で着せ直す。着せ直せなければ false
    private async Task<bool> SwitchGarmentModeAsync(string? uiMode)
    {
        // The mode is stored and shown first, so the label updates even when no re-dress follows.
        _uiGarmentMode = uiMode;
        UpdateButtons();
        var player = _player;
        // Returns true without re-dressing when no scene is open, baked garments are off, or the
        // requested mode is already shown.
        if (player is null || _openSceneId is null || _openSceneJson is null
            || !UseBakedGarments || GarmentMode == _shownGarmentMode) return true;
        double clock = _clock;
        _running = false;                // 着せ直す間は止める
        PlayButton.Text = Str.Common_Play;
        GarmentModeButton.IsEnabled = OpenSceneButton.IsEnabled = false;
        try
        {
            var sw = Stopwatch.StartNew();
            // On failure playback stays stopped; the finally re-enables both buttons either way.
            if (!await DressPrimaryAsync(_openSceneId, _openSceneJson, player))
                return false;
            // Player and clock are written back to the values captured before dressing, and the
            // cut is cleared.
            _player = player;
            _clock = clock;
            _lastCut = null;
            SetStatus(Str.Main_GarmentModeSwitched(GarmentModeName(GarmentMode), sw.Elapsed.TotalSeconds, clock),
                ok: true);
            return true;
        }
        finally { GarmentModeButton.IsEnabled = OpenSceneButton.IsEnabled = true; }
    }

    private void OnCycleBodyClicked(object? sender, EventArgs e)
    {
        // Wraps to the first body pattern after the last.
        _bodyIndex = (_bodyIndex + 1) % BodyMeshLoader.Patterns.Count;
        UpdateButtons();
    }

    /// 化粧を次へ切り替える。体があれば付け直して結果を出す
    private async void OnCycleMakeupClicked(object? sender, EventArgs e)
    {
        // For example, with 2 makeups the index runs 0 → 1 → 2 → 0.
        int next = (_makeupIndex + 1) % (_makeups.Count + 1);
        if (!_scene.HasBody) { _makeupIndex = next; UpdateButtons(); return; }   // 体が無ければ選びだけ進める
        // The body is reloaded unless ATOI_MAKEUP_FACEONLY is exactly "1".
        var (ok, ms, what) = await SwitchMakeupAsync(next, reloadBody: !MakeupFaceOnly);
        SetStatus(ok ? Str.Pick_MakeupSwitched(ms, what) : Str.Pick_MakeupSwitchFailed(what), ok: ok);
    }

    private async void OnCycleWigClicked(object? sender, EventArgs e)
    {
        int next = (_wigIndex + 1) % (_wigFiles.Length + 1);
        if (!_scene.HasBody) { _wigIndex = next; UpdateButtons(); return; }      // 体が無ければ選びだけ進める
        var (ok, ms, what) = await SwitchWigAsync(next);
        SetStatus(ok ? Str.Pick_WigSwitched(ms, what) : Str.Pick_WigSwitchFailed(what), ok: ok);
    }

    /// 調査用（ATOI_MAKEUP_FACEONLY=1）：化粧の切り替えで体を読み直さない
    private static bool MakeupFaceOnly =>
        string.Equals(Environment.GetEnvironmentVariable("ATOI_MAKEUP_FACEONLY"), "1", StringComparison.Ordinal);

    private FaceDataStore.FaceData CurrentFace()
    {
        // Newest capture first.
        var all = FaceDataStore.List().OrderByDescending(f => f.CapturedAt).ToList();
        // ATOI_FACE_ID で指定した顔（ID の頭文字か表示名）を優先する
        string? wanted = Environment.GetEnvironmentVariable("ATOI_FACE_ID");
        // An id prefix matches case-insensitively; the display name must match exactly.
        if (!string.IsNullOrEmpty(wanted))
            if (all.FirstOrDefault(f => f.FaceId.StartsWith(wanted, StringComparison.OrdinalIgnoreCase)
                    || f.DisplayName == wanted) is { } f0) return f0;
        // 選んである顔、無ければ最新
        if (_faceId is { } sel && all.FirstOrDefault(f => f.FaceId == sel) is { } picked) return picked;
        return FaceDataStore.Latest(all);
    }

    /// 着物の色だけを替える
    private (bool Ok, string What) SwitchGarmentColors(IReadOnlyDictionary<string, (float R, float G, float B)> colors)
    {
        _primaryColors = colors;
        using (OpSpans.Measure("衣服の色（材質の値）"))
        {
            // The colour callback reads _primaryColors, which must be assigned first.
            int swapped = _scene.SetGarmentColors(id => ColorFor(id, _primaryColors));
            return (swapped > 0, $"材質 {swapped} 個の色を替えた");   // 一つでも替えたなら成功
        }
    }

    /// カツラを付け替える（なしなら外す）
    private async Task<(bool Ok, long Ms, string What)> SwitchWigAsync(int wigIndex)
    {
        _wigIndex = wigIndex; UpdateButtons();
        var sw = Stopwatch.StartNew();
        // None removes the wig and reports success at once.
        if (SelectedWig is not { } wigPath) { _scene.RemoveWig(); return (true, sw.ElapsedMilliseconds, Str.Pick_NoWig); }
        // The span lasts until the method returns, so it covers the awaited attach.
        using var wigSpan = OpSpans.Measure("カツラを付ける");
        var (ok, what) = await _scene.AttachWigAsync(wigPath);
        return (ok, sw.ElapsedMilliseconds, what);
    }

    private async void OnAssembleClicked(object? sender, EventArgs e)
    {
        await AssembleAsync();
    }
}
