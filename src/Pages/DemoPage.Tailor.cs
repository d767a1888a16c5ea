/*
 * Manages the tailor mode of the page. Picking a garment colour, fabric or accessory edits the
 * look JSON held by _tailor, applies the change to the player, rewrites the tailor scene and marks
 * the outfit dirty. Saving takes a square still, cuts it into a 3:4 JPEG thumbnail and stores the
 * look through ActorStore. Renaming writes a stored outfit at once, or only marks an unsaved one
 * dirty. Applying a saved actor rewrites one actor's appearance in the open scene file and reopens
 * the scene. Fabric card rows are refilled through a chain of tasks kept per row, and the ForCheck
 * members expose page state for checks.
 */
using NorroRia.Appearance;
using NorroRia.Billing;
using NorroRia.Diagnostics;
using NorroRia.Localization;
using NorroRia.Media;
using NorroRia.Motion;
using NorroRia.Presentation;
using NorroRia.Pattern.Fabric;
using NorroRia.Rbfx;
using NorroRia.Storage;
using NorroRia.Ui;
using CoreGraphics;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.Storage;
using System.Diagnostics;
using SixLabors.Fonts;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;
using SixLabors.ImageSharp.Drawing.Processing;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.PixelFormats;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using JsonObject = System.Text.Json.Nodes.JsonObject;

using LColor = SixLabors.ImageSharp.Color;
using LJpegEncoder = SixLabors.ImageSharp.Formats.Jpeg.JpegEncoder;
using LRectangle = SixLabors.ImageSharp.Rectangle;

namespace NorroRia.Pages;

public partial class DemoPage
{
    #region テントで染まる服

    /// <summary>
    /// Runs synchronously and returns a completed task. The whole colour map, not just this
    /// garment, is rebuilt and handed to the player on every pick.
    /// </summary>
    private Task TailorPickGarmentColorAsync(string garment, string id)
    {
        var t = _tailor;
        if (t == null) return Task.CompletedTask;
        var sw = Stopwatch.StartNew();

        // First throws if no swatch has this id. A swatch whose Hex is null clears the garment's
        // colour instead of setting one.
        var hex = GarmentSwatches.First(s => s.Id == id).Hex;
        if (t.Look["garment_colors"] is not JsonObject cols)
            t.Look["garment_colors"] = cols = new JsonObject();
        if (hex == null) cols.Remove(garment); else cols[garment] = hex;
        // Dropping the emptied object keeps garment_colors either absent or non-empty, which is
        // the case ColorsOf treats as "no colours" and returns null for.
        if (cols.Count == 0) t.Look.Remove("garment_colors");
        var colors = ColorsOf(t.Look);
        var (ok, why) = SwitchGarmentColors(colors);
        WriteTailorScene();
        MarkTailorDirty();

        // The elapsed time covers the apply step, the scene write and the dirty mark.
        SetStatus(ok ? Str.Tailor_Applied(Str.Tailor_GarmentColor(GarmentName(garment)), sw.Elapsed.TotalSeconds) : Str.Tailor_ApplyFailed(why), ok);
        Log($"[Tailor] {(ok ? "OK" : "NG")} {garment} の色 {id} を当てた {sw.Elapsed.TotalMilliseconds:0} ms（{why}）");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Only frill_dress reports that it has no fabric rows.
    /// </summary>
    private static bool HasFabricRows(string garment) => garment != "frill_dress";

    /// <summary>look の garment_fabrics から、その服の素材と柄。無ければ null。</summary>
    private static FabricChoice FabricOfLook(JsonObject look, string garment) =>
        look["garment_fabrics"] is JsonObject fs && fs[garment] is JsonObject f
            ? FabricCatalog.ParseChoice(JsonDocument.Parse(f.ToJsonString()).RootElement)
            : null;

    /// <summary>look の garment_fabrics を辞書に。無ければ null。</summary>
    private static IReadOnlyDictionary<string, FabricChoice> FabricsOf(JsonObject look)
    {
        // Garments whose entry is not a JSON object are skipped by FabricOfLook. If none is left,
        // the result is null rather than an empty dictionary.
        if (look["garment_fabrics"] is not JsonObject fs || fs.Count == 0) return null;
        var dict = new Dictionary<string, FabricChoice>(StringComparer.Ordinal);
        foreach (var (garment, _) in fs)
        {
            var f = FabricOfLook(look, garment);
            if (f != null) dict[garment] = f;
        }
        return dict.Count > 0 ? dict : null;
    }

    /// <summary>
    /// 素材・柄のカードを描き直す。
    /// 連打されても、前の描き込みが終わってから一度だけ描き直す。
    /// </summary>
    private void StartFabricFill(CardRow row, bool material, string colorHex)
    {
        // Each row keeps (token source, last fill task). A new request cancels the running fill
        // and waits for it to finish, so fills never overlap. Example: three quick taps A, B and
        // C; B cancels A and waits for it, then C cancels B and waits for it, so only C draws the
        // cards.
        var previous = _fabricFills.TryGetValue(row, out var fill) ? fill.Item2 : Task.CompletedTask;
        // When the row has no entry, fill is the default tuple, so there is nothing to cancel.
        fill.Item1?.Cancel();
        var cts = new CancellationTokenSource();
        _fabricFills[row] = (cts, previous);
        var task = FillFabricCardsAsync(row, material, colorHex, previous, cts);
        // The fill may already have finished and removed its entry, or a newer request may own it
        // by now. The task is stored only if this call's token source is still the registered one.
        if (_fabricFills.TryGetValue(row, out var now) && now.Item1 == cts)
            _fabricFills[row] = (cts, task);
    }

    private async Task FillFabricCardsAsync(CardRow row, bool material, string colorHex, Task previous, CancellationTokenSource cts)
    {
        var ct = cts.Token;
        try
        {
            // The earlier fill's outcome is ignored; awaiting it only enforces order.
            try { await previous; } catch { }
            ct.ThrowIfCancellationRequested();
            var cache = FileSystem.CacheDirectory;
            // Used when the garment has no colour, so the thumbnails still get a tint.
            var color = colorHex ?? "#B9C3D6";
            // Thumbnails are built off the UI thread. The token is checked before each item, so a
            // superseded fill stops part-way through the list.
            var items = await Task.Run(() =>
            {
                var list = new List<PickItem>();
                if (material)
                    foreach (var m in FabricCatalog.Materials)
                    {
                        ct.ThrowIfCancellationRequested();
                        list.Add(new PickItem(m.Id, Str.Get(m.NameKey),
                            FabricTiles.EnsureMaterialThumb(cache, m.Id, color)));
                    }
                else
                {
                    foreach (var p in FabricCatalog.Patterns)
                    {
                        ct.ThrowIfCancellationRequested();
                        list.Add(new PickItem(p.Id, Str.Get(p.NameKey), FabricTiles.EnsurePatternThumb(cache, p.Id, color)));
                    }
                    // The pattern row also lists the user's own images after the built-in
                    // patterns.
                    list.AddRange(ClothingDesignPage.UserImageItems(cache));
                }
                return list;
            }, ct);
            ct.ThrowIfCancellationRequested();
            // The old selection is cleared and then set again after the items are replaced, so it
            // is applied to the new cards.
            var selected = row.Selected;
            row.SetItems(items);
            row.Activate();
            if (selected != null)
            {
                row.Select(null);
                row.Select(selected);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            AppLog.Caught(ex, "FillFabricCardsAsync");
            Log("[Tailor] NG 素材・柄の見本を描けない（" + row.ClassId + "）：" + ex.Message);
        }
        finally
        {
            // The entry is removed only if it still belongs to this fill; a newer fill keeps its
            // own.
            if (_fabricFills.TryGetValue(row, out var fill) && fill.Item1 == cts)
                _fabricFills.Remove(row);
            cts.Dispose();
        }
    }

    private async Task TailorPickFabricAsync(string garment, string material, string pattern)
    {
        var t = _tailor;
        if (t == null) return;
        var sw = Stopwatch.StartNew();
        // A pick passes only the material or only the pattern; the other half comes from the
        // garment's stored choice, and an image pattern keeps its image when only the material
        // changes.
        var current = FabricOfLook(t.Look, garment);
        var first = pattern == null && current is { IsImage: true }
            ? current with { Material = material }
            : new FabricChoice(material ?? current?.Material ?? FabricCatalog.DefaultMaterial,
                pattern ?? current?.Pattern ?? FabricCatalog.DefaultPattern);
        // The map is created when the look has no garment_fabrics yet. The default material with
        // the default pattern stores a null node for the garment. Any other choice stores its
        // JSON object.
        if (t.Look["garment_fabrics"] is not JsonObject fs)
            t.Look["garment_fabrics"] = fs = new JsonObject();
        fs[garment] = first is { Material: FabricCatalog.DefaultMaterial, Pattern: FabricCatalog.DefaultPattern }
                ? null
                : first.ToJson();
        var fabrics = FabricsOf(t.Look);

        var (ok, why, largeWait) = await FastBakedClothStyleAsync(
            CheckScene(TailorSceneId), ClothStyleBuilder.New(fabrics).Fabric(garment, first).ToJson());
        var miss = await MissingAssetsAsync();
        // Missing assets turn the result into a failure even when the cloth style was applied.
        if (miss.Count > 0) (ok, why, largeWait) = Fail(Str.Unsupported_MissingAssets(miss));

        WriteTailorScene(); MarkTailorDirty();

        // For frill_dress an extra note is added to the success message.
        var note = garment == "frill_dress" ? " " + Str.Tailor_NoteClothMoves : "";
        SetStatus(ok ? Str.Tailor_Applied(Str.Cloth_Apply, sw.Elapsed.TotalSeconds) + note
                     : Str.Tailor_ApplyFailed(why), ok);
        Log($"[Tailor] {(ok ? "OK" : "NG")} 着せ替え");
    }

    /// <summary>look の garment_colors を辞書に。無ければ null。</summary>
    private static IReadOnlyDictionary<string, (float, float, float)> ColorsOf(JsonObject look)
    {
        // Returns null only when the key is absent or empty. It can still return an empty
        // dictionary when every entry is null or fails to parse.
        if (look["garment_colors"] is not JsonObject cs || cs.Count == 0) return null;
        var dict = new Dictionary<string, (float, float, float)>(StringComparer.Ordinal);
        foreach (var (garment, node) in cs)
        {
            if (node == null) continue;
            if (ScenePlayer.ParseColor(JsonDocument.Parse(node.ToJsonString()).RootElement) is { } c)
                dict[garment] = c;
        }
        return dict;
    }

    /// <summary>
    /// Ids with their own panel are put on when not worn (a hat in place of the one worn), then
    /// their panel opens. PickNone closes the panel
    /// without awaiting it and removes every item. Any other id is toggled: removed if present, or
    /// appended as a plain string value.
    /// </summary>
    private async Task TailorToggleItemAsync(string id)
    {
        var t = _tailor;
        if (t == null) return;
        if (HasItemPanel(id))
        {
            await AddTailorItemAsync(id);
            return;
        }
        if (id == PickNone) CloseItemPanelNow();
        var sw = Stopwatch.StartNew();

        // The nodes are deep-cloned because a JsonNode can have only one parent, and they are
        // added to a new JsonArray below.
        var items = (t.Look["items"] as JsonArray)?.Where(n => n != null).Select(n => n.DeepClone()).ToList()
                    ?? new List<JsonNode>();
        if (id == PickNone) items.Clear();
        else
        {
            // Entries are matched by AppearanceItem.IdOf, so both string and object entries count.
            // Only the first match is removed.
            var i = items.FindIndex(n => AppearanceItem.IdOf(n) == id);
            if (i >= 0) items.RemoveAt(i);
            else items.Add(JsonValue.Create(id));
        }
        // An empty list removes the key instead of storing an empty array.
        if (items.Count > 0) t.Look["items"] = new JsonArray(items.ToArray());
        else t.Look.Remove("items");
        _items = items;

        var ok = true;
        var why = "";
        // Without a body or a player, the look and scene file are still updated, and the change is
        // reported as applied.
        if (_scene.HasBody && _player != null)
            (ok, why) = await SwitchItemsAsync();
        WriteTailorScene();
        MarkTailorDirty();

        SetStatus(ok ? Str.Tailor_Applied(Str.Pick_Items, sw.Elapsed.TotalSeconds) : Str.Tailor_ApplyFailed(why), ok);
        // Whether the item was attached or removed is read back from the new list.
        Log($"[Tailor] {(ok ? "OK" : "NG")} 小物 {id} を{(items.Any(n => AppearanceItem.IdOf(n) == id) ? "付けた" : "外した")} " +
            $"{sw.Elapsed.TotalSeconds:0.00} 秒（今 {string.Join("・", ItemIds(t.Look))}）");
    }

    #endregion
    #region 衣装セット

    /// <summary>
    /// The lock is checked against the set-build feature while a set is being built, and against
    /// the tailor feature otherwise. The save task is stored in _uiTask before it is awaited.
    /// </summary>
    private async void OnTailorSaveClicked(object sender, EventArgs e)
    {
        if (TierLocked(_setBuild != null ? Feature.SetAndEdit : Feature.Dressup)) return;
        if (_setBuild != null)
        {
            var setSaving = SaveSetBuildAsync();
            _uiTask = setSaving;
            await setSaving;
            return;
        }
        var saving = SaveTailorAsync();
        _uiTask = saving;
        await saving;
    }

    /// <summary>
    /// Refuses to save while a pick or other operation is running and returns false. Only an outfit
    /// not yet stored asks for a name, and TailorNameForCheck skips the dialog when it is set.
    /// </summary>
    internal async Task<bool> SaveTailorAsync()
    {
        var t = _tailor;
        if (t == null) return false;
        if (_pickBusy || _opsInFlight > 0) { StatusLabel.Text = Str.Common_BusySwitching; return false; }

        var name = t.Name;
        if (t.MineId == null)
        {
            // For a look based on another actor whose name is not the default new name, the
            // suggested name is the copy form. Otherwise it is the current name.
            var entered = TailorNameForCheck ?? await Dialogs.PromptAsync(this,
                Str.Tailor_SaveTitle, Str.Tailor_SaveMessage,
                Str.Tailor_Save, Str.Tailor_Cancel, null, 24, null,
                t.BasedOn != null && name != Str.Tailor_NewName ? Str.Tailor_CopyName(name) : name);
            // A cancelled or blank name saves nothing.
            if (string.IsNullOrWhiteSpace(entered)) return false;
            name = entered.Trim();
        }

        var sw = Stopwatch.StartNew();
        // The thumbnail may be null; the save still goes ahead without one.
        var thumb = await CaptureTailorThumbAsync();
        var id = t.MineId ?? ActorStore.NewId();
        try
        {
            var a = await ActorStore.SaveAsync(id, name, t.Look, t.BasedOn, thumb);
            // Taking the stored id means later saves overwrite this record instead of creating a
            // new one.
            t.MineId = a.Id;
            t.Name = a.Name;
            t.Dirty = false;
            UpdateTailorPicks();
            SetStatus(Str.Tailor_Saved(a.Name), true);
            Log($"[Tailor] OK 保存した {a.Id}「{a.Name}」{sw.Elapsed.TotalSeconds:0.0} 秒・" +
                $"静止画 {(thumb == null ? "なし" : $"{thumb.Length / 1024} KB")} → {ActorStore.Root}/" +
                $"{a.Id}\n{t.Look.ToJsonString()}");
            return true;
        }
        catch (Exception ex)
        {
            SetStatus(Str.Tailor_SaveFailed(ex.Message), false);
            Log($"[Tailor] NG 保存できない：{ex}");
            return false;
        }
    }

    /// <summary>
    /// Forces square, unwatermarked, Fast720, non-green export settings and resets the clock to 0
    /// for the shot. The finally block restores the settings and restarts playback if the capture
    /// left it stopped. Any failure gives a null thumbnail.
    /// </summary>
    private async Task<byte[]> CaptureTailorThumbAsync()
    {
        var keep = (_exportAspect, _exportWatermark, _exportQuality, _exportGreen);
        var running = _running;
        try
        {
            _exportAspect = ExportAspect.Square; _exportWatermark = false;
            _exportQuality = ExportQuality.Fast720; _exportGreen = false;
            _clock = 0;
            var png = await CaptureStillAsync();
            if (png == null) return null;
            // 3:4 の縦に裁ち、360×480 に縮め、JPEG にして置き場の写しは捨てる。
            return await Task.Run(() =>
            {
                using var img = SixLabors.ImageSharp.Image.Load(png);
                // The crop keeps the full height and a centred width of three quarters of it.
                // Example: a 720×720 still gives w = 540 and x = 90, and the 540×720 cut is then
                // resized to 360×480.
                var w = (int)Math.Round(img.Height * 0.75);
                img.Mutate(x => x.Crop(new LRectangle((img.Width - w) / 2, 0, w, img.Height))
                                   .Resize(360, 480));
                using var ms = new MemoryStream();
                img.SaveAsJpeg(ms, new LJpegEncoder { Quality = 85 });
                try { File.Delete(png); } catch { }
                return ms.ToArray();
            });
        }
        catch (Exception ex)
        {
            Log("[Tailor] 静止画を撮れない：" + ex.Message);
            return null;
        }
        finally
        {
            (_exportAspect, _exportWatermark, _exportQuality, _exportGreen) = keep;
            UpdateExportButtons();
            if (running && !_running) OnPlayClicked(null, EventArgs.Empty);
        }
    }

    /// <summary>
    /// The handler is async void, so every exception is caught here and reported in the status.
    /// _tailorRenaming blocks a second dialog, and this method sets it for the set-build path
    /// itself.
    /// </summary>
    private async void OnTailorNameTapped(object sender, TappedEventArgs e)
    {
        try
        {
            if (_tailorRenaming) return;
            if (_setBuild != null)
            {
                _tailorRenaming = true;
                try
                {
                    await RenameSetBuildAsync();
                    return;
                }
                finally
                {
                    _tailorRenaming = false;
                }
            }
            await RenameTailorAsync();
        }
        catch (Exception ex)
        {
            AppLog.Caught(ex, "OnTailorNameTapped");
            SetStatus(Str.Tailor_SaveFailed(ex.Message), false);
            Log($"[Tailor] NG 名前を変えられない：{ex}");
        }
    }

    /// <summary>
    /// Does nothing if the name is blank or unchanged, or if another outfit became the tailor while
    /// the dialog was open. A stored outfit is written at once with a null thumbnail argument; an
    /// unsaved one is only marked dirty.
    /// </summary>
    private async Task RenameTailorAsync()
    {
        var t = _tailor;
        if (t == null || _tailorRenaming) return;
        _tailorRenaming = true;
        try
        {
            var entered = await Dialogs.PromptAsync(this, Str.Tailor_RenameTitle, null,
                Str.Tailor_Ok, Str.Tailor_Cancel, null, 24, null, t.Name);
            if (string.IsNullOrWhiteSpace(entered) || entered.Trim() == t.Name || _tailor != t) return;
            t.Name = entered.Trim();
            if (t.MineId != null)
            {
                var a = await ActorStore.SaveAsync(t.MineId, t.Name, t.Look, t.BasedOn, null);
                Log($"[Tailor] 名前を変えた {a.Id}「{a.Name}」");
            }
            else t.Dirty = true;
            if (_tailor == t) UpdateTailorPicks();
        }
        finally
        {
            _tailorRenaming = false;
        }
    }

    /// <summary>
    /// Sample actors come first, then the user's own, and no card is left selected.
    /// </summary>
    private async Task UpdateActorPickCardsAsync()
    {
        var actors = (await ActorStore.SamplesAsync()).Concat(ActorStore.ListMine()).ToList();
        ActorPickCards.SetItems(actors.Select(a => new PickItem(a.Id, a.Name, a.Thumb)).ToList());
        ActorPickCards.Select(null);
    }

    /// <summary>
    /// Needs an open scene that was not received. The scene file is read allowing comments and
    /// trailing commas.
    /// </summary>
    internal async Task ApplyActorToSceneAsync(string actorId)
    {
        var sid = _openSceneId;
        if (sid == null || _player == null) { SetStatus(Str.Save_OpenSceneFirst, false); return; }
        if (PresPack.IsReceived(sid)) { SetStatus(Str.Pres_ReceivedViewOnly, false); return; }
        var actor = await ActorStore.FindAsync(actorId);
        if (actor == null) { SetStatus(Str.Tailor_NotFound(actorId), false); return; }

        var sw = Stopwatch.StartNew();
        var path = SceneFilePath(sid);
        var root = JsonNode.Parse(await File.ReadAllTextAsync(path), documentOptions: new JsonDocumentOptions
        {
            CommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        }).AsObject();
        if (root["actors"] is not JsonArray actors || actors.Count == 0)
        {
            SetStatus(Str.Pick_ActorNotFound, false);
            return;
        }
        // _pickActor is clamped into range. Example: _pickActor = 5 with two actors targets index
        // 1, the second actor.
        var i = Math.Clamp(_pickActor, 0, actors.Count - 1);
        JsonNode target = actors[i].AsObject();
        var before = target["appearance"] is JsonObject old ? OutfitKey(old) : "";
        // The stored appearance is cloned so the actor's node keeps its own parent.
        target["appearance"] = actor.Appearance.DeepClone();
        var targetId = target["id"]?.GetValue<string>();
        // Removes that actor's crowd look so the new appearance is used for it.
        if (targetId != null) _crowdLook.Remove(targetId);
        // In baked garment mode, a changed outfit key switches the UI garment mode to light.
        if (GarmentMode == "baked" && OutfitKey(actor.Appearance) != before) _uiGarmentMode = "light";
        await File.WriteAllTextAsync(path, ReorderTopLevel(root).ToJsonString(SceneWriteOptions) + "\n");
        // Only the first actor clears _keepLook.
        if (i == 0) _keepLook = null;

        var ok = await OpenSceneAsync(sid);
        // On failure, whatever status OpenSceneAsync left is reported as the reason.
        SetStatus(ok ? Str.Tailor_ActorApplied(actor.Name, i + 1, sw.Elapsed.TotalSeconds) : Str.Tailor_ApplyFailed(StatusLabel.Text), ok);
        Log($"[Tailor] {(ok ? "OK" : "NG")} 作品「{sid}」の {i + 1} 人目にアクター {actor.Id}「{actor.Name}」を写した " +
            $"{sw.Elapsed.TotalSeconds:0.0} 秒 → {path}");
    }

    /// <summary>
    /// &amp;&amp; binds before ||, so the model spins in tailor mode, or in a motion asset view
    /// without the sit tag. The angle is linear and not wrapped. Example: t = 2 × TailorSpinSeconds
    /// gives 720.
    /// </summary>
    private float TailorSpinDeg(double t)
    {
        if (_tailor != null || _assetView?.Kind == "motion" && !_assetView.Tags.Contains("sit"))
            return (float)(t / TailorSpinSeconds * 360);
        return 0f;
    }

    /// <summary>
    /// Joins the ClassIds of the visible tab buttons in grid-column order.
    /// </summary>
    internal string TailorTabsForCheck =>
        string.Join("・", TailorTabButtons.Where(b => b.IsVisible).OrderBy(b => Grid.GetColumn(b)).Select(b => b.ClassId));

    internal void ShowTabForCheck(string id) => ShowTab(id);

    internal string TabForCheck => _tab;

    internal bool BusyForCheck => _pickBusy || _opsInFlight > 0 || _restoring;

    /// <summary>
    /// Ready means the tailor scene is open with a player, and nothing is restoring, running or
    /// being picked.
    /// </summary>
    internal bool TailorReadyForCheck =>
        _tailor != null && _player != null && _openSceneId == TailorSceneId && !_restoring && _opsInFlight == 0 && !_pickBusy;

    internal bool SceneReadyForCheck(string id) =>
        _player != null && _openSceneId == id && !_restoring && _opsInFlight == 0 && !_pickBusy;

    internal string StatusForCheck => StatusLabel.Text;

    internal int CrowdCountForCheck => _crowd.Count;

    internal IReadOnlyList<(string, string)> LiveFabricKeysForCheck => _scene.LiveFabricKeys;

    #endregion
}
