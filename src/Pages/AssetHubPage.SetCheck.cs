/*
 * Runs an end-to-end check of the custom-set flow on the asset hub page, asserting each step with
 * SOk or SNg and logging under the [SetCheck] tag with screenshots in ShotDir. It lists saved
 * sets, opens the base-set sheet and builds a set from room_plain. On the floor plan it tests
 * multi-select moves, turns, copies, deletes and undo, then compares the plan with the built 3D
 * props. It saves the set, uses it in a work, edits and reopens that work, and saves a new set
 * from it. It then overwrites, saves-as and deletes, checks refusals in a room-less studio and the
 * 40-item cap, and times repeated opens. Later steps depend on the id from the first save, and
 * every set id it makes is recorded in _madeSets.
 */
using NorroRia.Localization;
using NorroRia.Storage;
using NorroRia.Studio;
using NorroRia.Ui;
using NorroRia.Utilities;
using Microsoft.Maui;
using Microsoft.Maui.Devices;
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace NorroRia.Pages;

public sealed partial class AssetHubPage
{
    /// <summary>
    /// マイセットを組んで保存し、作品で使い、組み直して別名で保存し、消すまでを順に確かめる。
    /// 結果は [SetCheck] の記録と画に残す。
    /// </summary>
    async Task RunSetCheckAsync()
    {
        string dir = ShotDir;
        Directory.CreateDirectory(dir);
        await Task.Delay(2000);
        // Loads the catalog and refreshes the saved sets so that mineCount reflects what is stored
        // before the grid is rebuilt.
        await AssetCatalog.LoadAsync();
        AssetCatalog.RefreshMine();
        int mineCount = AssetCatalog.Mine.Count;
        Log($"[SetCheck] ===== 開始：言葉 {(Str.IsEnglish ? "en" : "ja")}・{DeviceInfo.Platform} {DeviceInfo.Model} {DeviceInfo.VersionString}・頁 {Width:0}×{Height:0}・マイセット {mineCount} 本 =====");
        // Switches the listing to saved sets with no group filter, then Refresh rebuilds _grid
        // from that state.
        _kind = "myset";
        _group = "";
        _cols = 0;
        Refresh();
        await Task.Delay(1200);
        // The grid should hold one card per saved set plus the "create new" card, so 3 saved sets
        // give 4 children.
        SOk(_grid.Children.Count == mineCount + 1, $"マイセットの一覧：カード {_grid.Children.Count}（「新しく作る」＋{mineCount}）");
        // Adds whatever LogClipped returns to the running _clip tally for this check.
        _clip += ChromeCheck.LogClipped(this, "一覧 マイセット", "[SetCheck]", null);
        await Shot(this, dir, "set_mysets_before");

        // もとにするセットの板
        var newSet = ShowNewSetAsync();
        // ShowNewSetAsync is started but not awaited, so the open sheet can be inspected. Its task
        // is awaited only after CloseAsync.
        if (!await WaitAsync(() => BottomSheet.IsOpen, 5))
            SNg("「新しいセットを作る」の板が出ない");
        await Task.Delay(700);
        // Keeps only the AutomationIds of buttons that start with asset_newset_. If the sheet has
        // no body, the list is empty and the assertion below fails.
        var baseIds = BottomSheet.CurrentBody?.GetVisualTreeDescendants().OfType<Button>()
            .Select(btn => btn.AutomationId)
            .Where(i => i?.StartsWith("asset_newset_") ?? false)
            .ToList() ?? [];
        SOk(baseIds.Contains("asset_newset_room_plain") && baseIds.Count >= 11, $"もとにするセットの板：{baseIds.Count} 個");
        _clip += ChromeCheck.LogClipped(this, "もとにするセットの板", "[SetCheck]", null);
        await Shot(this, dir, "set_pick_base");
        await BottomSheet.CloseAsync();
        // Awaiting here lets the sheet's task finish after the close, before the builder is
        // opened.
        await newSet;

        // セットを組む画面
        var openWatch = Stopwatch.StartNew();
        // The key "set:new:room_plain" opens the builder on a new set based on room_plain. If it
        // returns null, the whole check stops.
        var builder = await OpenBuilderAsync("set:new:room_plain");
        if (builder == null) return;
        Log($"[SetCheck] セットを組む画面まで {openWatch.Elapsed.TotalSeconds:0.0} 秒・平面図 {builder.PlanShownForCheck}・{builder.TopNameForCheck}");
        SOk(builder.PlanShownForCheck, "平面図が先に出る");
        SOk(builder.SaveButtonShownForCheck, "上の帯に「保存」");
        _clip += ChromeCheck.LogClipped(builder, "セットを組む画面", "[SetCheck]", null);
        // Add returns the placed item's key, or null when the placement fails. Later steps skip
        // the items that came back null.
        string? chair1 = Add(builder, "chair_wood", 1.2f, -0.5f);
        string? chair2 = Add(builder, "chair_wood", 1.8f, -0.5f);
        string? mug = Add(builder, "mug_ceramic", -1f, 0.3f);
        string? window = Add(builder, "window_wood", 0.6f, 1.9f);
        string? door = Add(builder, "door_wood", 2.4f, -0.9f);
        string? screen = Add(builder, "screen_stand", -1.6f, -1f);
        // Each map entry holds two plan coordinates (Item1, Item2), a yaw in degrees (Item3) and
        // the surface the item rests on (Item4), which is null on the floor.
        var props = builder.PlanPropsMapForCheck();
        // The mug, dropped at (-1, 0.3), is expected to rest on the desk's top rather than the
        // floor.
        SOk(mug != null && props[mug].Item4 == "desk/top", "マグは机の上：" + (mug != null ? props[mug].Item4 : "—"));
        int cards = builder.PlanAddCardsForCheck?.BuiltCount ?? 0;
        // There must be one add card for each catalog prop whose Uses include "floorplan".
        SOk(cards == AssetCatalog.All.Count(x => x.Kind == "prop" && x.Uses.Contains("floorplan")), $"置く物のカード {cards} 枚（画付き）");
        Log("[SetCheck] 置いた：" + string.Join("・", new[] { chair1, chair2, mug, window, door, screen }) + "／" + builder.PlanDescribeForCheck);
        await Shot(builder, dir, "set_placed");

        // 見る回：人の目で確かめるときだけ止める
        if (int.TryParse(Environment.GetEnvironmentVariable("ATOI_SETCHECK_LOOK_MS"), out int lookMs) && lookMs > 0)
        {
            // This pause runs only when ATOI_SETCHECK_LOOK_MS parses to a positive number, so
            // unattended runs skip it.
            Log($"[SetCheck] 見る回：置いた後の平面図で {lookMs} ms 止める");
            await Task.Delay(lookMs);
            // If the first chair failed to place, the desk is selected instead.
            builder.PlanSelectForCheck("prop:" + (chair1 ?? "desk"));
            builder.SetPlanMultiMode(true);
            if (chair2 != null)
                builder.PlanSelectForCheck("prop:" + chair2);
            Log($"[SetCheck] 見る回：まとめて選んだ形で {lookMs} ms 止める");
            await Task.Delay(lookMs);
            // Leaving multi mode and clearing the selection returns the plan to a known state for
            // the edits below.
            builder.SetPlanMultiMode(false);
            builder.PlanSelectNone();
        }

        // まとめて選ぶ・動かす・回す・写す・消す・戻す
        if (chair1 != null && chair2 != null)
        {
            // Positions before the move are kept so that the shift can be checked as a difference.
            var from1 = props[chair1];
            var from2 = props[chair2];
            builder.PlanSelectNone();
            builder.SetPlanMultiMode(true);
            builder.PlanSelectForCheck(NorroRia.Motion.FloorPlan.PropId(chair1));
            builder.PlanSelectForCheck(NorroRia.Motion.FloorPlan.PropId(chair2));
            SOk(builder.PlanMultiForCheck.Count == 2, $"まとめて選ぶ：{builder.PlanMultiForCheck.Count} 個");
            // The chairs sit at (1.2,-0.5) and (1.8,-0.5), centred on (1.5,-0.5). Moving that
            // centre to the tap at (0.5,1) gives the expected shift of -1 and +1.5 for both
            // chairs.
            builder.PlanTapWorldForCheck(0.5f, 1f);
            props = builder.PlanPropsMapForCheck();
            var to1 = props[chair1];
            var to2 = props[chair2];
            SOk(Near(to1.Item1 - from1.Item1, -1f) && Near(to1.Item2 - from1.Item2, 1.5f)
                    && Near(to2.Item1 - from2.Item1, -1f) && Near(to2.Item2 - from2.Item2, 1.5f),
                $"まとめて動かす：({from1.Item1:0.00},{from1.Item2:0.00})・({from2.Item1:0.00},{from2.Item2:0.00}) → ({to1.Item1:0.00},{to1.Item2:0.00})・({to2.Item1:0.00},{to2.Item2:0.00})");
            // After the move the chairs are at (0.2,1) and (0.8,1) around (0.5,1). A 90° turn
            // about that centre puts both at x 0.5, still 0.6 apart along the other axis.
            builder.PlanTurn(90f);
            props = builder.PlanPropsMapForCheck();
            SOk(Near(props[chair1].Item3, 90f) && Near(props[chair1].Item1, 0.5f) && Near(props[chair2].Item1, 0.5f)
                    && Near(MathF.Abs(props[chair1].Item2 - props[chair2].Item2), 0.6f),
                $"まとめて回す 90°：({props[chair1].Item1:0.00},{props[chair1].Item2:0.00}) {props[chair1].Item3:0}°・({props[chair2].Item1:0.00},{props[chair2].Item2:0.00})");
            int count = props.Count;
            var copies = builder.PlanDuplicate();
            SOk(copies.Count == 2 && builder.PlanPropsMapForCheck().Count == count + 2,
                $"まとめて複製：{string.Join(",", copies)}・物 {builder.PlanPropsMapForCheck().Count}");
            // Deleting right after duplicating must remove exactly the two copies, so the copies
            // must be the selection at this point.
            var gone = builder.PlanDelete();
            SOk(gone.Count == 2 && builder.PlanPropsMapForCheck().Count == count && copies.All(c => gone.Contains(c)),
                "写した 2 つを消す：" + string.Join(",", gone));

            // Single mode is needed before selecting the desk alone, so that the size change
            // affects only the desk.
            builder.SetPlanMultiMode(false);
            builder.PlanSelectForCheck("prop:desk");
            builder.PlanSetSize("large");
            SOk(builder.PlanSizeForCheck("desk") == "large", "机を大きく：" + builder.PlanSizeForCheck("desk"));
            await Task.Delay(1000);
            await Shot(builder, dir, "set_edited");
            // The three undos unwind in reverse order: size, then delete, then duplicate. The
            // earlier move and turn stay in place.
            builder.PlanUndo();
            SOk(builder.PlanSizeForCheck("desk") == "standard", "戻す 1：机の大きさ " + builder.PlanSizeForCheck("desk"));
            builder.PlanUndo();
            SOk(builder.PlanPropsMapForCheck().Count == count + 2, $"戻す 2：消した 2 つが戻る（物 {builder.PlanPropsMapForCheck().Count}）");
            builder.PlanUndo();
            SOk(builder.PlanPropsMapForCheck().Count == count, $"戻す 3：写した 2 つが無くなる（物 {builder.PlanPropsMapForCheck().Count}）");
        }

        // マグを床へ下ろして戻す
        if (mug != null)
        {
            builder.PlanSelectForCheck(NorroRia.Motion.FloorPlan.PropId(mug));
            // Tapping (0,-1.4) with the mug selected moves it off the desk, so Item4 should become
            // null.
            builder.PlanTapWorldForCheck(0f, -1.4f);
            var onFloor = builder.PlanPropsMapForCheck()[mug];
            SOk(onFloor.Item4 == null && Near(onFloor.Item1, 0f) && Near(onFloor.Item2, -1.4f),
                $"マグを床へ下ろす：({onFloor.Item1:0.00},{onFloor.Item2:0.00}) 上 {onFloor.Item4 ?? "なし"}");
            builder.PlanUndo();
            SOk(builder.PlanPropsMapForCheck()[mug].Item4 == "desk/top", "戻すとマグは机の上");
        }

        // 平面図と 3D を突き合わせる
        var planned = builder.PlanPropsMapForCheck();
        // Passing false hides the plan and returns to the 3D view. The short delay lets the scene
        // settle before the built props are read.
        await builder.PlanShowForCheckAsync(false);
        await Task.Delay(800);
        var built = builder.BuiltPropsForCheck();
        int same = 0;
        foreach (var (key, p) in planned)
        {
            // Each planned key must exist in 3D, within 0.001 on both coordinates and within 0.05°
            // of yaw as measured through DeltaYaw.
            if (!built.TryGetValue(key, out var q))
                SNg("3D に " + key + " が無い");
            else if (MathF.Abs(q.Item1 - p.Item1) > 0.001f || MathF.Abs(q.Item2 - p.Item2) > 0.001f || MathF.Abs(DeltaYaw(q.Item3, p.Item3)) > 0.05f)
                SNg($"{key}：平面図 ({p.Item1:0.000},{p.Item2:0.000}) {p.Item3:0.0}° と 3D ({q.Item1:0.000},{q.Item2:0.000}) {q.Item3:0.0}° が違う");
            else
                same++;
        }
        // The counts must also match, so the 3D scene holds no extra items. LastOrDefault logs 0
        // if no hide time was recorded.
        SOk(same == planned.Count && built.Count == planned.Count,
            $"平面図と 3D が同じ：{same}／{planned.Count}（3D {built.Count}）・3D に戻すまで {builder.PlanHideMsForCheck.LastOrDefault():0} ms");
        await Shot(builder, dir, "set_3d");

        // 保存
        DemoPage.MySetNameForCheck = "確かめのセット";
        // The name is placed on DemoPage.MySetNameForCheck just before saving, and the stored set
        // is then expected to carry that name.
        string? id = await builder.SaveSetBuildAsync();
        if (id == null)
        {
            SNg("保存できない：" + builder.StatusForCheck);
            return;
        }
        // Every id the check creates is added to _madeSets.
        _madeSets.Add(id);
        var mine = MySetStore.Find(id);
        // Integer division turns the thumbnail's byte length into whole kilobytes.
        SOk(mine != null && mine.HasHeader && mine.Thumb != null && mine.Name == "確かめのセット",
            $"保存した {id}：見出し {mine?.HasHeader}・画 {(mine?.Thumb is { } thumb ? new FileInfo(thumb).Length / 1024L + " KB" : "なし")}・名前 {mine?.Name}・もと {mine?.BasedOn}");
        SOk(!builder.SetBuildDirty && builder.UiSetForCheck == id, "保存の後：変更なし・今のセット " + builder.UiSetForCheck);
        // The thumbnail is copied into the shot folder, overwriting any copy from an earlier run.
        if (mine?.Thumb is { } thumbPath)
            File.Copy(thumbPath, Path.Combine(dir, "set_thumb.jpg"), true);
        await BackFromBuilderAsync(builder, "保存の後");

        // 一覧と詳しい画面
        _kind = "myset";
        // The card cache is cleared and the saved sets are refreshed, so the grid is rebuilt with
        // the new set.
        _cols = 0;
        AssetCatalog.RefreshMine();
        _cardCache.Clear();
        UpdateKindChips();
        Refresh();
        await Task.Delay(1000);
        // Saved sets appear in the catalog under the "set/" prefix followed by the store id.
        var saved = AssetCatalog.Find("set/" + id);
        SOk(saved != null && _shown.Contains(saved), $"マイセットの一覧に出る（{AssetCatalog.Mine.Count} 本）");
        await Shot(this, dir, "set_mysets_after");
        if (saved != null)
        {
            // Opened without awaiting, in the same way as the new-set sheet, so that its buttons
            // can be read while it is open.
            var detail = ShowDetailAsync(saved);
            await WaitAsync(() => BottomSheet.IsOpen, 5);
            await Task.Delay(700);
            var buttons = BottomSheet.CurrentBody?.GetVisualTreeDescendants().OfType<Button>()
                .Select(btn => btn.AutomationId)
                .ToList() ?? [];
            SOk(buttons.Contains("asset_setbuild") && buttons.Contains("asset_view3d") && buttons.Contains("asset_myset_delete"),
                "マイセットの詳しい画面：" + string.Join("・", buttons));
            _clip += ChromeCheck.LogClipped(this, "詳しい画面 マイセット", "[SetCheck]", null);
            await Shot(this, dir, "set_detail_mine");
            await BottomSheet.CloseAsync();
            await detail;
        }

        // 作品でマイセットを使う
        await DemoPage.WritePlanCheckSceneForCheckAsync();
        // The scene for plan_check is written first, so the work opens with known content.
        const string workName = "plan_check";
        var work = await OpenWorkAsync(workName);
        if (work == null) return;
        work.ShowTabForCheck("set");
        await Task.Delay(1500);
        // The work's set card for the new id must show its thumbnail and the saved name.
        var card = work.SetCardItemsForCheck.FirstOrDefault(i => i.Id == id);
        SOk(card != null && card.Thumb != null && card.Label == "確かめのセット",
            $"作品のセットのカードにマイセット：{card?.Label}・画 {card?.Thumb != null}");
        var plain = work.SetCardItemsForCheck.FirstOrDefault(i => i.Id == "room_plain");
        // A bundled set's card label must match the catalog's name for set/room_plain.
        SOk(plain?.Label == AssetCatalog.Find("set/room_plain")?.Name.Value, "同梱のセットのカードの名前は目録から：" + plain?.Label);
        if (work.PressSetCardForCheck(id))
        {
            await WaitAsync(() => work.UiSetForCheck == id, 30);
            await Task.Delay(1500);
            var rebuilt = work.BuiltPropsForCheck();
            // Only the two plan coordinates are compared here, using Near, and not yaw.
            int matched = planned.Count(kv => rebuilt.TryGetValue(kv.Key, out var r)
                && Near(r.Item1, kv.Value.Item1) && Near(r.Item2, kv.Value.Item2));
            SOk(matched == planned.Count, $"作品でマイセットを選ぶと同じ物が同じ位置：{matched}／{planned.Count}");
        }
        else
        {
            SNg("作品のセットのカードを押せない");
        }

        // 作品の平面図で足して消し、保存して開き直す
        work.PressSetCardForCheck("@scene");
        // Picking "@scene" moves the work off the saved set, and the wait confirms that the switch
        // took effect.
        await WaitAsync(() => work.UiSetForCheck != id, 30);
        await Task.Delay(1000);
        await work.PlanShowForCheckAsync(true);
        await Task.Delay(500);
        string? added = Add(work, "chair_wood", 1.5f, -1f);
        work.PlanSelectForCheck("prop:desk");
        // Deleting the desk also takes the mug resting on it, so both keys are expected in the
        // result.
        var removed = work.PlanDelete();
        SOk(added != null && removed.Contains("desk") && removed.Contains("mug"),
            $"作品の平面図：足した {added}・消した {string.Join(",", removed)}（机の上のマグも）");
        await work.PlanShowForCheckAsync(false);
        await Task.Delay(500);
        SOk(await work.SaveSceneForCheckAsync(), "作品を保存：" + work.StatusForCheck);
        // set_overrides.props should map "desk" to JSON null, marking the removal, and map the
        // added chair to an object. ContainsKey tells a null entry apart from a missing one.
        var overrides = JsonNode.Parse(await File.ReadAllTextAsync(DemoPage.ScenePathForCheck(workName)))!
            .AsObject()["set_overrides"]?["props"] as JsonObject;
        SOk(overrides != null && overrides.ContainsKey("desk") && overrides["desk"] == null && added != null && overrides[added] is JsonObject,
            "保存した set_overrides.props：" + overrides?.ToJsonString());
        // If reopening fails, the check stops here, because the steps below need the reopened
        // plan.
        if (!await work.OpenSceneForCheckAsync(workName))
        {
            SNg(workName + " を開き直せない：" + work.StatusForCheck);
            return;
        }
        // Waits until the reopened scene has built props before showing the plan.
        await WaitAsync(() => work.BuiltPropsForCheck().Count > 0, 60);
        await Task.Delay(1000);
        work.ShowTabForCheck("set");
        await work.PlanShowForCheckAsync(true);
        await Task.Delay(500);
        var reopened = work.PlanPropsMapForCheck();
        SOk(!reopened.ContainsKey("desk") && added != null && reopened.ContainsKey(added), "開き直した平面図：" + string.Join(",", reopened.Keys));

        // 作品から「マイセットとして保存」
        DemoPage.MySetNameForCheck = "作品から作ったセット";
        // Saving from the work uses the name set just before. A null result is reported by the
        // assertion that follows.
        string? fromWork = await work.SaveMySetFromWorkAsync();
        if (fromWork != null)
            _madeSets.Add(fromWork);
        var scene = JsonNode.Parse(await File.ReadAllTextAsync(DemoPage.ScenePathForCheck(workName)))!.AsObject();
        string? sceneSet = scene["set"]?["id"]?.GetValue<string>();
        // After saving, the scene's set.id should point to the new set, and set_overrides.props
        // should be gone because the edits now live in the set.
        SOk(fromWork != null && sceneSet == fromWork && scene["set_overrides"]?["props"] == null,
            $"作品から「マイセットとして保存」：{fromWork}・作品の set {sceneSet}・set_overrides {scene["set_overrides"]?.ToJsonString() ?? "なし"}");
        // An empty id is passed when the save failed, so the lookup still runs.
        SOk(MySetStore.WorksUsing(fromWork ?? "").Contains(workName),
            "マイセットを使う作品：" + string.Join(",", MySetStore.WorksUsing(fromWork ?? "")));
        await work.PlanShowForCheckAsync(false);
        // Returns home and waits until the route no longer contains "demo" before navigating to
        // //assets.
        work.PressBackHome();
        await WaitAsync(() => !Where.Contains("demo"), 20);
        await Task.Delay(1200);
        await Shell.Current.GoToAsync("//assets");
        await Task.Delay(1500);

        // 組み直して上書き・別の名前で保存・消す
        builder = await OpenBuilderAsync("set:edit:" + id);
        // The key "set:edit:" followed by the id reopens the saved set, and the builder must
        // report that id as the one being edited.
        if (builder == null) return;
        SOk(builder.SetBuildMineIdForCheck == id, "組み直す：" + builder.SetBuildMineIdForCheck);
        Add(builder, "chair_wood", -0.5f, -1.2f);
        SOk(builder.SetBuildDirty, "足した後は「＊」");
        string? overwritten = await builder.SaveSetBuildAsync();
        // Overwriting keeps the same id and should raise the stored version to 2.
        SOk(overwritten == id && MySetStore.Find(id)?.Version == 2, $"上書き：{overwritten}・版 {MySetStore.Find(id)?.Version}");
        DemoPage.MySetNameForCheck = "確かめのセット 2";
        // Save-as uses the new name placed just before it and must produce a different id.
        string? copyId = await builder.SaveSetBuildAsNewAsync();
        if (copyId != null)
            _madeSets.Add(copyId);
        SOk(copyId != null && copyId != id && MySetStore.Find(copyId)?.Name == "確かめのセット 2",
            $"別の名前で保存：{copyId}「{MySetStore.Find(copyId ?? "")?.Name}」");
        await BackFromBuilderAsync(builder, "組み直しの後");
        AssetCatalog.RefreshMine();
        var copy = AssetCatalog.Find("set/" + copyId);
        // Deletion must remove the copy both from MySetStore and from the catalog.
        if (copy != null)
            SOk(await DeleteMySetAsync(copy, true) && MySetStore.Find(copyId!) == null && AssetCatalog.Find("set/" + copyId) == null,
                "消す：" + copyId);
        if (fromWork != null)
            Log($"[SetCheck] 消す前の確かめ：{fromWork} を使う作品 {MySetStore.WorksUsing(fromWork).Count} 件");
        await CheckFirstTwelveAsync(dir);

        // 白いスタジオ：部屋の無いセットでの断り
        builder = await OpenBuilderAsync("set:new:studio_white");
        // studio_white has no room, so placing a door or a wall clock is refused with the room
        // messages, and their cards are dimmed to an opacity between 0 and 0.5.
        if (builder == null) return;
        await Task.Delay(500);
        string? doorBlock = builder.PlanAddBlockForCheck("door_wood");
        SOk(doorBlock == Str.Plan_NeedsRoom && builder.PlanAddCardOpacityForCheck("door_wood") is > 0d and < 0.5,
            $"白いスタジオのドア：{doorBlock}・灰色 {builder.PlanAddCardOpacityForCheck("door_wood"):0.0}");
        string? clockBlock = builder.PlanAddBlockForCheck("wall_clock");
        SOk(clockBlock == Str.Plan_NeedsRoomHang && builder.PlanAddCardOpacityForCheck("wall_clock") is > 0d and < 0.5,
            $"白いスタジオの壁の時計：{clockBlock}・灰色 {builder.PlanAddCardOpacityForCheck("wall_clock"):0.0}");
        // With no desk present, the mug must land on the floor, so Item4 is null.
        string? floorMug = Add(builder, "mug_ceramic", 0.5f, -0.5f);
        SOk(floorMug != null && builder.PlanPropsMapForCheck()[floorMug].Item4 == null, "机の無い所のマグは床に置く");
        await Shot(builder, dir, "set_studio");

        // 物 40 個：41 個目を断り、3D に戻す時間と刻みを測る
        if (Environment.GetEnvironmentVariable("ATOI_SETCHECK_SKIP40") != "1")
        {
            // Fills the plan to 40 items with chairs, 8 per row, spaced 0.55 and 0.7 apart. For
            // example, i = 9 gives (-1.45, -1.1). The loop stops early if an add is refused.
            int count40 = builder.PlanPropsMapForCheck().Count;
            for (int i = 0; count40 < 40; i++)
            {
                if (Add(builder, "chair_wood", -2f + i % 8 * 0.55f, -1.8f + i / 8 * 0.7f) == null)
                    break;
                count40 = builder.PlanPropsMapForCheck().Count;
            }
            // Once 40 items are placed, a 41st must be refused with Plan_TooMany(40).
            string? refused = builder.PlanAddBlockForCheck("chair_wood");
            SOk(count40 == 40 && refused == Str.Plan_TooMany(40), $"物 {count40} 個で 41 個目を断る：{refused}");
            var hideWatch = Stopwatch.StartNew();
            await builder.PlanShowForCheckAsync(false);
            Log($"[SetCheck] 物 {count40} 個を組む：3D に戻すまで {hideWatch.ElapsedMilliseconds} ms（{builder.PlanHideMsForCheck.LastOrDefault():0} ms）");
            await Task.Delay(1500);
            long frames = builder.FramesForCheck;
            var fpsWatch = Stopwatch.StartNew();
            await Task.Delay(5000);
            // Frames counted over about 5 seconds give the rate, so 300 frames in 5 s is 60 fps.
            double fps = (builder.FramesForCheck - frames) / fpsWatch.Elapsed.TotalSeconds;
            Log($"[SetCheck] 物 {count40} 個の刻み：{fps:0.0} fps（5 秒）・{ProcessMemory.Describe()}");
            await Shot(builder, dir, "set_40");
            DemoPage.MySetNameForCheck = "check";
        }
        // A name is set before leaving the builder and is cleared afterwards, so later steps start
        // without a pending name.
        DemoPage.MySetNameForCheck = "check";
        await BackFromBuilderAsync(builder, "白いスタジオ");
        DemoPage.MySetNameForCheck = null;

        // 出入りを 3 回くり返して、開く時間と記憶を見る
        for (int round = 1; round <= 3; round++)
        {
            // Each round times how long it takes to open the saved set, then leaves the builder
            // again.
            var roundWatch = Stopwatch.StartNew();
            var again = await OpenBuilderAsync("set:edit:" + id);
            if (again == null) return;
            double openSec = roundWatch.Elapsed.TotalSeconds;
            await BackFromBuilderAsync(again, $"出入り {round}");
            // Collecting twice, with finalizers in between, makes the memory reading reflect only
            // the objects still alive.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            await Task.Delay(500);
            Log($"[SetCheck] 出入り {round} 回目：開くまで {openSec:0.0} 秒・戻った後 {ProcessMemory.Describe()}");
        }

        // Puts the listing back on the "set" kind with no group filter.
        _kind = "set";
        _group = "";
        Refresh();
    }
}
