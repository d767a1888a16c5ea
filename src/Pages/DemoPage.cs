/*
 * Refreshes the item shells on background crowd actors when items are toggled, either by
 * rebuilding every actor or by rebuilding each actor's shells in place. It also turns a stored
 * appearance record into concrete body, face, wig and makeup data, and adds a note for each part
 * it cannot find. The rest handles AR mode. On this platform, entering AR always fails and both
 * diagnostic runs log a failure, but they still write a done.txt marker. The slider, the scale
 * button and the saved preference all go through SetArScale, and a guard flag stops the slider's
 * change event from feeding back into it.
 */
using NorroRia.Rbfx;
using NorroRia.Motion;
using NorroRia.Services;
using NorroRia.Storage;
using NorroRia.Appearance;
using NorroRia.Pattern;
using NorroRia.Ui;
using NorroRia.Localization;
using NorroRia.Billing;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Media;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Dispatching;
using System;
using System.IO;
using System.Net.Sockets;
using System.Linq;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text.Json;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Net.Security;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Globalization;
using System.Reflection.Metadata;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.DependencyInjection;
using System.Security.Cryptography;
using System.IO.Compression;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using QRCoder;
using Plugin.Maui.Audio;
using ImageSourceMaui = Microsoft.Maui.Controls.ImageSource;

namespace NorroRia.Pages;

/// <summary>
/// アプリ内アニメーションデモ。3D はネイティブ Urho3D、2D UI は下層の MAUI。
/// </summary>
public partial class DemoPage : RbfxHostPage
{
    /// <summary>
    /// A first pass checks whether any actor's skin-hiding state would change under the current
    /// item set. If one would, the actors are rebuilt from the saved scene arguments and the method
    /// returns early. Otherwise each actor only has its shells replaced.
    /// </summary>
    private async Task<string> SwitchCrowdItemsAsync()
    {
        var notes = new List<string>();
        bool rebuild = false;
        foreach (var actor in _crowd)
        {
            var skin = actor.Scene.BodySkin;
            if (skin is null)
                continue;
            // When _itemsOff is set, the list is always empty. A null Items list is also treated
            // as empty, so BuildShellsFor never receives null.
            IReadOnlyList<JsonNode> items = _itemsOff ? Array.Empty<JsonNode>() : actor.Items ?? Array.Empty<JsonNode>();
            // The triangle count is the index count divided by three; for example, 3000 indices
            // give 1000 triangles.
            var hidden = HiddenByShells(BuildShellsFor(actor.Scene, items, skin, out _, out _), skin.Indices.Length / 3);
            // The test is true when at least one triangle would be hidden. If that differs from
            // the actor's recorded ShellsHideSkin, the mesh itself must change, so the scan stops
            // at the first mismatch.
            if ((hidden != null && hidden.Any(v => v)) != actor.ShellsHideSkin)
            {
                rebuild = true;
                break;
            }
        }

        // A full rebuild needs the saved _actorsArgs. If they are null, the code falls through to
        // the per-actor loop even when a mismatch was found.
        if (rebuild && _actorsArgs is { } args)
        {
            var (scene, sceneId, sceneJson, envelopes, groupPriority) = args;
            var sw = Stopwatch.StartNew();
            notes.AddRange(await ActorsPassAsync(scene, sceneId, sceneJson, envelopes, groupPriority, keepPlans: true));
            notes.Add(Str.Actor_RebuiltForItems(sw.Elapsed.TotalSeconds, _crowd.Count));
            return string.Join("／", notes);
        }

        foreach (var actor in _crowd)
        {
            if (actor.Scene.BodySkin is null)
                continue;
            // Actors whose shells hide skin are left untouched here and only get a note.
            if (actor.ShellsHideSkin)
            {
                notes.Add(Str.Actor_KeptSkinItems(actor.Id));
                continue;
            }
            int shells = RebuildCrowdShells(actor, notes);
            // The garment is refreshed at the current _clock after its shells are replaced.
            actor.Scene.UpdateGarment(_clock);
            IReadOnlyList<JsonNode> items = _itemsOff ? Array.Empty<JsonNode>() : actor.Items ?? Array.Empty<JsonNode>();
            // Each note lists the item ids joined by "＋", or the "none" text when there are no
            // items, followed by the number of shells.
            notes.Add(Str.Actor_ItemsShells(actor.Id,
                items.Count == 0 ? Str.Common_None : string.Join("＋", items.Select(AppearanceItem.IdOf)),
                shells));
        }
        return string.Join("／", notes);
    }

    /// <summary>
    /// Removes the actor's current shells, builds the new ones and adds shell and card parts,
    /// recording each failure in notes without stopping. Lift and hair hiding are applied last,
    /// using the values BuildShellsFor returned. Returns 0 when the actor has no body skin.
    /// </summary>
    private int RebuildCrowdShells(ExtraActor x, List<string> notes)
    {
        var sc = x.Scene;
        var skin = sc.BodySkin;
        if (skin is null)
            return 0;
        sc.RemoveShells();
        IReadOnlyList<JsonNode> items = _itemsOff ? Array.Empty<JsonNode>() : x.Items ?? Array.Empty<JsonNode>();
        var shells = BuildShellsFor(sc, items, skin, out var hairHide, out var lift);
        // The body pose is ensured before any shell or card part is added.
        sc.EnsureBodyPose();
        foreach (var (item, shell) in shells)
        {
            var (ok, error) = AddShellPart(sc, item, shell);
            if (!ok)
                notes.Add(Str.Actor_IdNg(x.Id, error));
        }
        foreach (var (item, spec) in BuildCards(items))
        {
            var (ok, error) = AddCardsPart(sc, item, spec);
            if (!ok)
                notes.Add(Str.Actor_IdNg(x.Id, error));
        }
        ApplyActorLift(sc, skin, lift);
        sc.SetHairHide(hairHide);
        // The count includes shells whose AddShellPart call failed.
        return shells.Count;
    }

    /// <summary>
    /// Returns null when the dictionary is null or has no entry for the garment.
    /// </summary>
    private static Pattern.Fabric.FabricChoice FabricFor(string garmentId, IReadOnlyDictionary<string, Pattern.Fabric.FabricChoice> fabrics)
        => fabrics != null && fabrics.TryGetValue(garmentId, out var choice) ? choice : null;

    /// <summary>
    /// Returns a completed task at once for a null or empty map. Otherwise it prepares scene tiles
    /// in the cache directory on a pool thread. Distinct prevents a choice shared by several
    /// garments from being prepared twice.
    /// </summary>
    private static Task PrepareFabricTilesAsync(IReadOnlyDictionary<string, Pattern.Fabric.FabricChoice> fabrics)
    {
        if (fabrics == null || fabrics.Count == 0)
            return Task.CompletedTask;
        return Task.Run(() =>
        {
            foreach (var choice in fabrics.Values.Distinct())
                Pattern.Fabric.FabricTiles.EnsureSceneTile(FileSystem.CacheDirectory, choice);
        });
    }

    /// <summary>
    /// Uses the explicit colour if there is one, and otherwise falls back to BakedColor for that
    /// garment id.
    /// </summary>
    private static (float, float, float) ColorFor(string garmentId, IReadOnlyDictionary<string, (float, float, float)> colors)
        => colors != null && colors.TryGetValue(garmentId, out var color) ? color : BakedColor(garmentId);

    private ResolvedAppearance ResolveAppearance(ScenePlayer.Appearance a, string actorId = null)
    {
        var notes = new List<string>();
        // A fallback from PresActorFallback replaces both Face and Makeup before they are looked
        // up below, and its note text is kept.
        if (PresActorFallback(actorId, a.Face, a.Makeup, false) is { } fallback)
        {
            notes.Add(fallback.Item3);
            a = a with { Face = fallback.Item1, Makeup = fallback.Item2 };
        }

        // The first body pattern is the default. An unknown body id keeps that default and adds a
        // note naming both ids.
        var body = BodyMeshLoader.Patterns[0];
        if (a.Body is { } bodyId)
        {
            int index = BodyMeshLoader.Patterns.ToList().FindIndex(p => p.BodyId == bodyId);
            if (index >= 0)
                body = BodyMeshLoader.Patterns[index];
            else
                notes.Add(Str.Actor_BodyMissing(bodyId, body.BodyId));
        }

        // Faces are sorted newest first before being passed to Latest. A null face id or "latest"
        // uses Latest, and an unknown id falls back to Latest with a note.
        var faces = FaceDataStore.List().OrderByDescending(f => f.CapturedAt).ToList();
        var face = FaceDataStore.Latest(faces);
        if (a.Face is { } faceId && faceId != "latest")
        {
            face = faces.FirstOrDefault(f => f.FaceId == faceId);
            if (face is null)
            {
                face = FaceDataStore.Latest(faces);
                notes.Add(Str.Actor_FaceMissing(faceId));
            }
        }

        string wigFile = null;
        if (a.Wig is { } wig)
        {
            // A wig matches on its file name without the extension. If none matches, wigFile stays
            // null and a note is added.
            wigFile = _wigFiles.FirstOrDefault(f => Path.GetFileNameWithoutExtension(f) == wig);
            if (wigFile == null)
                notes.Add(Str.Actor_WigMissing(wig));
        }

        MakeupSettingStore.SettingEntry makeup = null;
        if (a.Makeup is { } makeupKey)
        {
            // Makeup matches on either SettingId or display Name, and the first match wins.
            makeup = _makeups.FirstOrDefault(m => m.SettingId == makeupKey || m.Name == makeupKey);
            if (makeup is null)
                notes.Add(Str.Actor_MakeupMissing(makeupKey));
        }

        // Blank garment ids are dropped. Items are emptied when _itemsOff is set, just as in the
        // crowd methods.
        var garments = a.Garments.Where(g => !string.IsNullOrWhiteSpace(g)).ToList();
        IReadOnlyList<JsonNode> items = _itemsOff ? Array.Empty<JsonNode>() : a.Items;
        return new ResolvedAppearance(body, face, wigFile, makeup, garments, a.GarmentColors, notes,
            a.HairColor, a.WigPitchDeg, items, a.GarmentSteps, a.GarmentFabrics, a.WigOffset);
    }

    private async void OnArCoreNoticeTapped(object sender, TappedEventArgs e)
    {
        await Dialogs.AlertAsync(this, Str.Ar_ArCoreNoticeTitle, Str.Ar_ArCoreNotice, Str.Common_Close);
    }

    /// <summary>
    /// The tag comes from EVSALIA_AR_TAG, defaulting to "arc", and selects the output folder. Old
    /// result files are deleted first so stale results are not read. Only done.txt is written, with
    /// a round-trip ("O") timestamp.
    /// </summary>
    private async Task ArCoreProbeAsync()
    {
        string tag = EnvOr("EVSALIA_AR_TAG", "arc");
        string outDir = Path.Combine(VideoFitRoot(), "evsalia_ar_out", tag);
        Directory.CreateDirectory(outDir);
        foreach (var name in new[] { "done.txt", "error.txt", "summary.txt", "seconds.tsv" })
            File.Delete(Path.Combine(outDir, name));
        Log("[ARC] ===== ARCore の AR の状態の確認 開始 tag=" + tag + " =====");
        await Task.CompletedTask;
        Log("[ARC] NG ARCore の確認は Android だけ");
        await File.WriteAllTextAsync(Path.Combine(outDir, "done.txt"), DateTime.Now.ToString("O"));
    }

    private void ApplyArLayout()
    {
        var columns = RootGrid.ColumnDefinitions;
        // ??= saves the layout only on the first call. A second call before restore therefore
        // cannot overwrite the saved values with the zeroed AR ones.
        _arSavedLayout ??= (RootGrid.Padding,
            columns.Count > 0 ? columns[0].Width : GridLength.Auto,
            RootGrid.SafeAreaEdges,
            RootGrid.RowSpacing,
            RootGrid.ColumnSpacing);
        TopBar.IsVisible = false;
        TabBar.IsVisible = false;
        TransportRow.IsVisible = false;
        OpArea.IsVisible = false;
        RailBar.IsVisible = false;
        RootGrid.Padding = new Thickness(0);
        RootGrid.RowSpacing = 0;
        RootGrid.ColumnSpacing = 0;
        // The first column collapses only in landscape. Its width is saved either way so it can be
        // restored.
        if (Landscape && columns.Count > 0)
            columns[0].Width = new GridLength(0);
        ArControls.IsVisible = true;
    }

    private void RestoreArLayout()
    {
        ArControls.IsVisible = false;
        ArGuideLabel.IsVisible = false;
        // Clearing _arSavedLayout after restoring lets the next ApplyArLayout capture fresh
        // values. ApplyLayout runs even when nothing was saved.
        if (_arSavedLayout is { } saved)
        {
            var (padding, firstColumn, safeArea, rowSpacing, columnSpacing) = saved;
            RootGrid.Padding = padding;
            if (RootGrid.ColumnDefinitions.Count > 0)
                RootGrid.ColumnDefinitions[0].Width = firstColumn;
            RootGrid.SafeAreaEdges = safeArea;
            RootGrid.RowSpacing = rowSpacing;
            RootGrid.ColumnSpacing = columnSpacing;
            _arSavedLayout = null;
        }
        ApplyLayout();
    }

    private void UpdateArEnterButton()
    {
        // Because ArEnterCapable is false, this always hides the button.
        ArEnterButton.IsVisible = ArEnterCapable && !_arMode && _player != null && _tailor == null && _studioCard == "ar";
    }

    private static bool ArEnterCapable => false;

    private async void OnArEnterClicked(object sender, EventArgs e)
    {
        // Does nothing when the tier locks the AR feature.
        if (TierLocked(Feature.Ar))
            return;
        await EnterArModeAsync();
    }

    private void OnArCloseClicked(object sender, EventArgs e) => ExitArMode("閉じる");

    private void OnArReplaceClicked(object sender, EventArgs e) => ArReplaceCenter();

    private void OnArScaleClicked(object sender, EventArgs e) => ArToggleScale();

    private void ArOnDisappearing(object sender, EventArgs e) => ExitArMode("頁を離れた");

    /// <summary>
    /// Only logs that AR needs a rear camera and always returns false, so _arMode is never set
    /// here.
    /// </summary>
    private async Task<bool> EnterArModeAsync()
    {
        await Task.CompletedTask;
        Log(ArM + "AR は iOS・Android だけ（Mac・Windows は背面カメラが無い）");
        return false;
    }

    private void ExitArMode(string why)
    {
        // Does nothing unless AR mode is active, so calling it more than once is harmless.
        if (!_arMode)
            return;
        _arMode = false;
        RestoreArLayout();
        UpdateArEnterButton();
    }

    private void ArReplaceCenter()
    {
    }

    private void ArToggleScale()
    {
    }

    private void SetArScale(float scale, string why, bool save = true)
    {
        // Clamps the scale to ArScaleMin..1.2; for example, 1.5 becomes 1.2.
        scale = Math.Clamp(scale, ArScaleMin, 1.2f);
        // While the flag is set, OnArSizeSliderChanged ignores the ValueChanged event caused by
        // this assignment. The finally block clears the flag even if the assignment throws.
        _arSliderSetting = true;
        try
        {
            if (Math.Abs(ArSizeSlider.Value - scale) > 0.0001)
                ArSizeSlider.Value = scale;
        }
        finally
        {
            _arSliderSetting = false;
        }
        UpdateArScaleTexts(scale);
        // The scale is not saved during EVSALIA_AUTORUN runs, so automated runs leave the user's
        // saved scale alone.
        if (save && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("EVSALIA_AUTORUN")))
            Preferences.Default.Set(ArScalePrefKey, scale);
        // An empty reason means a silent update, which is what live slider movement uses.
        if (why.Length > 0)
            Log(ArM + string.Create(CultureInfo.InvariantCulture,
                $"大きさ → {scale * 100f:0}%（身長 {ArActorHeightCm(scale):0}cm、{why}）"));
    }

    /// <summary>
    /// Returns NaN until camera anchors exist. Otherwise it is the head-top height above the floor,
    /// multiplied by Cm and by the scale.
    /// </summary>
    private float ArActorHeightCm(float scale)
        => _camAnchors is { } anchors ? anchors.HeadTopAboveFloorM * Cm * scale : float.NaN;

    private void UpdateArScaleTexts(float scale)
    {
        // Above 0.5 the button shows the table label, and at 0.5 or below it shows the life-size
        // label.
        ArScaleButton.Text = scale > 0.5f ? Str.Ar_ScaleTable : Str.Ar_ScaleLife;
        float heightCm = ArActorHeightCm(scale);
        // Without anchors the label shows scale times 100 as a percentage. Otherwise it shows the
        // height rounded to a whole number.
        ArSizeLabel.Text = float.IsNaN(heightCm)
            ? $"{scale * 100f:0}%"
            : Str.Ar_SizeHeight(((int)MathF.Round(heightCm)).ToString(CultureInfo.InvariantCulture));
    }

    private void OnArSizeSliderChanged(object sender, ValueChangedEventArgs e)
    {
        if (_arSliderSetting)
            return;
        // While dragging, the scale is applied without saving or logging. Only the end of the drag
        // saves it.
        SetArScale((float)e.NewValue, "", false);
    }

    private void OnArSizeSliderDragCompleted(object sender, EventArgs e)
    {
        SetArScale((float)ArSizeSlider.Value, "スライダー", true);
    }

    private async Task ArModeAutorunAsync()
    {
        // The defaults and clean-up mirror ArCoreProbeAsync, but use the "arm" tag and delete only
        // done.txt and error.txt.
        string tag = EnvOr("EVSALIA_AR_TAG", "arm");
        string outDir = Path.Combine(VideoFitRoot(), "evsalia_ar_out", tag);
        Directory.CreateDirectory(outDir);
        foreach (var name in new[] { "done.txt", "error.txt" })
            File.Delete(Path.Combine(outDir, name));
        Log(ArM + "===== AR の状態の確認 開始 tag=" + tag + " =====");
        try
        {
            await Task.CompletedTask;
            Log(ArM + "NG AR の状態は iOS だけ");
        }
        catch (Exception ex)
        {
            Log(ArM + $"例外: {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}");
        }
        finally
        {
            // The finally block always leaves AR mode and writes done.txt, even after an
            // exception.
            ExitArMode("自動確認の終わり");
            await File.WriteAllTextAsync(Path.Combine(outDir, "done.txt"), DateTime.Now.ToString("O"));
            Log(ArM + "===== AR の状態の確認 終了 =====");
        }
    }
}
