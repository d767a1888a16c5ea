/*
 * Builds the floor-plan editing controls and slots them into the existing panel, rebuilds plan
 * props from the scene's placement data, and adds new props where the user taps. Placement data is
 * resolved in two passes: first floor and wall pieces, which fill _planRaw, _planPlaced and
 * _planItems, then pieces resting on another piece, which read their parent from those maps.
 * Adding a piece writes a JSON entry under "props" in _planOverrides, refreshes the plan, and
 * rolls back through the undo stack if the piece does not appear. PlanAddBlockReason is shared by
 * the card list, the card pick and the add itself, so all three refuse the same cases.
 */
using System.Globalization;
using System.Numerics;
using System.Text.Json.Nodes;
using NorroRia.Localization;
using NorroRia.Motion;
using NorroRia.Rbfx;
using NorroRia.Studio;
using NorroRia.Ui;
using Microsoft.Maui;
using Microsoft.Maui.Controls;

namespace NorroRia.Pages;

// 平面図：物を選んで置く・上に載せる・壁に付ける

public partial class DemoPage
{
    private void InitPlanEdit()
    {
        // 「置く物」の分類と札
        _planAddTags = new ChipRow { Title = Str.Plan_AddTitle };

        _planAddCards = new CardRow { Title = "" };
        _planAddTags.Picked += tag =>
        {
            _planAddTag = tag;            // 分類だけ。種類はまだ
            UpdatePlanAddCards();      // 札を出すだけ。種類はまだ
        };
        _planAddCards.Picked += PickPlanAddItem;

        _planMultiButton = PlanButton(Str.Plan_MultiOff, "plan_multi", (_, _) => SetPlanMultiMode(!_planMultiMode));
        _planAllButton = PlanButton(Str.Plan_SelectAll, "plan_all", (_, _) => PlanSelectAll());
        _planNoneButton = PlanButton(Str.Plan_SelectNone, "plan_none", (_, _) => PlanSelectNone());
        _planMultiRow = Row3(_planMultiButton, _planAllButton, _planNoneButton);

        _planSizeChips = new ChipRow { Title = Str.Plan_SizeTitle, IsVisible = false };
        _planSizeChips.SetItems([new("small", Str.Plan_SizeSmall), new("standard", Str.Plan_SizeStandard), new("large", Str.Plan_SizeLarge)]);
        _planSizeChips.Picked += PlanSetSize;
        _planCopyButton = PlanButton(Str.Plan_Copy, "plan_copy", (_, _) => PlanDuplicate());
        _planDeleteButton = PlanButton(Str.Plan_Delete, "plan_delete", (_, _) => PlanDelete());
        _planUndoButton = PlanButton(Str.Plan_Undo, "plan_undo", (_, _) => PlanUndo());
        _planOpRow = Row3(_planCopyButton, _planDeleteButton, _planUndoButton);

        _planSaveMySetButton = PlanButton(Str.MySet_SaveFromWork, "plan_save_myset", async (_, _) =>
        {
            // When the current set build has a MineId it is saved as a new set build, otherwise
            // the work is saved as a my-set; either task is kept in _uiTask and then awaited.
            if (_setBuild?.MineId != null) _uiTask = SaveSetBuildAsNewAsync();
            else _uiTask = SaveMySetFromWorkAsync();
            await _uiTask;
        });

        // 2D/3D で同じ場所。平面図は既存欄の並びを崩さず、画を足す列に3行を入れる
        IList<IView> kids = FloorPlanPanel.Children;
        // Both inserts use the same index, so the later one lands in front of the earlier one,
        // giving tags, cards, then PlanPickChips; e.g. with PlanPickChips at 3, cards go to 3,
        // then tags take 3 and push cards to 4.
        var chosenAt = kids.IndexOf(PlanPickChips);

        kids.Insert(chosenAt, _planAddCards);        // 札
        kids.Insert(chosenAt, _planAddTags);         // 分類
        kids.Insert(kids.IndexOf(PlanTurnRow), _planMultiRow);
        // The turn row's index is read again after the multi row was inserted before it, so the
        // size chips and then the op row end up directly after the turn row, by the same
        // reverse-insert order as above.
        var opRowAt = kids.IndexOf(PlanTurnRow) + 1;

        kids.Insert(opRowAt, _planOpRow);             // 取る/置き方/かたづける
        kids.Insert(opRowAt, _planSizeChips);         // 大きさの段
        kids.Add(_planSaveMySetButton);               // 一緒に行った配置を、1つの続きものとして保存する

        AssetCatalog.LoadAsync(); // 物の札を読み込む
    }

    /// <summary>
    /// The id becomes the button's AutomationId, and the text wraps so long labels fit a third of a
    /// row.
    /// </summary>
    private static Button PlanButton(string text, string id, EventHandler click)
    {
        Button button = new()
        {
            Text = text, FontSize = 15, Padding = new Thickness(4, 4), LineBreakMode = LineBreakMode.WordWrap,
        };

        button.AutomationId = id; // 画面写し・計測の目印
        button.Clicked += click;
        return button;
    }

    /// <summary>
    /// Three equal star columns in a single row, 6 units apart, one view per column.
    /// </summary>
    private static Grid Row3(View a, View b, View c)
    {
        Grid grid = new();

        for (var i = 0; i < 3; i++) grid.ColumnDefinitions.Add(new(GridLength.Star));
        grid.ColumnSpacing = 6;
        grid.Add(a, 0, 0);
        grid.Add(b, 1, 0);
        grid.Add(c, 2, 0);
        return grid;
    }

    /// <summary>
    /// Clears undo history and multi-selection, leaves multi mode and drops any pending piece to
    /// place; the single selection _planSel is not touched here.
    /// </summary>
    private void ResetPlanEditState()
    {
        _planUndo.Clear();
        _planMulti.Clear();
        _planMultiMode = false;
        _planAddItem = null;           // 物を置く指定を捨てる（場面を取り直したとき／こっちに切り替えたとき）
        _planAddCards?.Select(null);   // 札の金枠も消す
    }

    // 場面の配置データから平面図の物を作り直す
    private (StageSet? Set, List<FloorPlan.Prop> List) PlanPropsFromData(string locked)
    {
        // The three maps are cleared before the set is resolved, so even when no set resolves the
        // caller gets them empty along with a null set and an empty list.
        List<FloorPlan.Prop> list;

        _planRaw.Clear();
        _planPlaced.Clear();
        _planItems.Clear();
        list = [];

        (StageSet? set, _) = _setCatalog.Resolve(EffectiveSetRef(_player?.Source));
        if (set == null) return (null, list);
        List<PropCatalog.Resolved> resolved1 = AdjustPropsForScene(_propCatalog.Resolve(set).Item1);
        // Decides below whether a wall piece is shown with a lock reason: only when the background
        // is not a room and the placement names a wall.
        var roomed = set.Background.Kind == "room"; // 壁貼りは壁があるとき

        // 床・壁に直に置く物
        foreach (PropCatalog.Resolved rr in resolved1.Where(r => r.Placement.On == null))
            if (rr.Item.Mount == "wall")
            {
                // A wall piece that cannot be mounted is logged with the reason in why and left
                // out of the plan.
                WallMount.Mounted? m = StageSetBuilder.ResolveMount(set, rr, out var why);

                if (m == null) Log($"[Plan] 物 {rr.Placement.Key} を壁に付けられない：{why}");
                else AddPlanProp(rr, m.Placed, WallMount.ToSymbol(m, rr.Item), roomed || rr.Placement.Wall == null ? null : Str.Plan_LockedOnWall, list, locked);
            }
            else
            {
                // Floor pieces use their placement exactly as stored.
                AddPlanProp(rr, rr.Placement, null, null, list, locked);
            }

        // 2段目：他の物の上に載る物
        foreach (PropCatalog.Resolved rr in resolved1.Where(r => r.Placement.On != null))
        {
            // On has the form "parent/anchor"; the parent must already be placed by the first
            // pass, must not itself rest on something (so only one level of stacking), and must
            // have that anchor, otherwise the piece is logged and skipped.
            var target = rr.Placement.On!.Split('/');

            if (target.Length != 2 || !_planPlaced.TryGetValue(target[0], out StageSet.PropPlacement hit) || _planRaw[target[0]].On != null
                || !_planItems[target[0]].Anchors.TryGetValue(target[1], out Vector3 pt))
            {
                Log($"[Plan] 物 {rr.Placement.Key} の親「{rr.Placement.On}」が無い");
                continue;
            }

            // 親の乗る所から、親の向きで回したずれの位置に置く
            Vector3 at = StageSetBuilder.AnchorWorldM(hit, _planItems[target[0]], pt);
            // The piece's own offset is rotated by the parent's yaw, its yaw is added to the
            // parent's, and its base height is the anchor's height. Example: parent yaw 90° gives
            // cy=0, sy=1, so offset (1, 0) puts it at X = at.X, Z = at.Z − 1.
            var y = hit.YawDeg * MathF.PI / 180f;
            var cy = MathF.Cos(y);
            var sy = MathF.Sin(y);
            StageSet.PropPlacement own = rr.Placement;

            AddPlanProp(rr, own with
            {
                XM = at.X + own.OffsetXM * cy + own.OffsetZM * sy, ZM = at.Z - own.OffsetXM * sy + own.OffsetZM * cy, BaseYM = at.Y, YawDeg = hit.YawDeg + own.YawDeg,
            }, null, null, list, locked);
        }

        // 演技の場所の外にある物は描かない
        if (set.StageSizeM is { } area)
        {
            // Pieces are kept within half the stage size plus a 0.5 m margin, comparing Center.Y
            // against the depth; a 6×4 m stage keeps |x| ≤ 3.5 and |z| ≤ 2.5.
            var (areaW, areaH) = area;
            var hx = areaW / 2 + 0.5f;
            var hz = areaH / 2 + 0.5f;
            var kept = list.Count;

            list.RemoveAll(x => MathF.Abs(x.Center.X) > hx || MathF.Abs(x.Center.Y) > hz);
            if (list.Count != kept) Log($"[Plan] 演技の場所 {areaW:0.#}×{areaH:0.#}m の外の物 {kept - list.Count} 個は描かない");
        }

        return (set, list);
    }

    /// <summary>
    /// Prefers the asset catalog's localized name and falls back to the item's DisplayName.
    /// </summary>
    private static string PropName(PropItem item) => AssetCatalog.Find("prop/" + item.Id)?.Name.Value ?? item.DisplayName;

    // 置ける物の選択肢（「使う場所」に平面図が含まれている物）
    private static IEnumerable<AssetCatalog.Asset> PlanAddable() => AssetCatalog.All.Where(a => a.Kind == "prop" && a.Uses.Contains("floorplan"));

    // 足せない理由（足せるなら null）
    private string? PlanAddBlockReason(string itemId)
    {
        // Checks run in order: no plan open, plan locked, unknown item, wall piece on a plan
        // without walls (hanging openings get their own message), then the cap of 40 pieces
        // counted over every prop on the plan.
        if (_plan == null) return Str.Edit_OpenSceneFirst;
        var locked = PlanLockReason;
        if (locked != null) return locked;
        PropItem? item = _propCatalog.Find(itemId);
        if (item == null) return Str.Plan_ItemMissing;
        if (item.Mount == "wall" && !_plan.Walls)
            return item.Opening?.Kind == "hang" ? Str.Plan_NeedsRoomHang : Str.Plan_NeedsRoom;

        const int planChoosableMax = 40;

        return _plan.Props.Count >= planChoosableMax ? Str.Plan_TooMany(planChoosableMax) : null;
    }

    private void UpdatePlanAddCards()
    {
        if (_planAddCards == null || _planAddTags == null) return;
        var addable = PlanAddable().ToList();
        // Tags from every addable asset, with duplicates removed.
        List<string> tags = [.. addable.SelectMany(a => a.Tags).Distinct()];

        _planAddTags.SetItems([.. new[] { new PickItem("all", Str.Assets_GroupAll) }, .. tags.Select(t => new PickItem(t, AssetCatalog.TagName(t)))]);
        // If the remembered tag no longer exists among the assets, the filter falls back to "all".
        if (_planAddTag != "all" && !tags.Contains(_planAddTag)) _planAddTag = "all";
        _planAddTags.Select(_planAddTag);

        List<AssetCatalog.Asset> shown = [.. addable.Where(a => _planAddTag == "all" || a.Tags.Contains(_planAddTag))];

        _planAddCards.SetItems(shown.Select(a => new PickItem(a.Id, a.Name.Value, a.Thumb)).ToList());
        _planAddCards.Activate();
        // Re-selects the pending piece so its highlight survives the rebuild of the cards.
        _planAddCards.Select(_planAddItem);

        // 足せない札は消さずに薄くする
        foreach (AssetCatalog.Asset a in shown)
        {
            Button? card = _planAddCards.ButtonOf(a.Id);

            // Blocked cards are dimmed to 0.4 but stay tappable, so tapping one shows why it
            // cannot be placed.
            if (card != null) card.Opacity = PlanAddBlockReason(a.Id) == null ? 1 : 0.4;
        }
    }

    // 置く物の札を押した
    private void PickPlanAddItem(string id)
    {
        // A blocked pick clears any pending piece and shows the reason in the status and at the
        // top of the plan status text.
        var block = PlanAddBlockReason(id);

        if (block != null)
        {
            // 置けない物を選んだままにしない
            _planAddItem = null;
            _planAddCards?.Select(null);
            Log($"[Plan] 置けない：{id}（{block}）");
            RefreshPlanView();
            SetStatus(block, false);
            FloorPlanStatus.Text = $"{block}\n{FloorPlanStatus.Text}";
            return;
        }

        // Picking the same card twice cancels placing; picking a new card drops the current
        // selection and multi-selection.
        _planAddItem = _planAddItem == id ? null : id; // もう一度なら、置くのをやめる
        _planAddCards?.Select(_planAddItem);
        if (_planAddItem != null)
        {
            _planMulti.Clear();
            _planSel = null;
        } // 置くときは選択を外す

        Log($"[Plan] 置く物：{_planAddItem ?? "やめた"}");
        RefreshPlanView();
    }

    // 物を場所へ置く：壁／他の物の上／床。出せたらその名前
    internal string? PlanAddAt(string itemId, Vector2 w)
    {
        // Returns the new piece's key, or null when nothing was placed.
        if (_plan == null) return null;
        var block = PlanAddBlockReason(itemId);

        if (block != null)
        {
            SetStatus(block, false);
            return null;
        }

        PropItem? item = _propCatalog.Find(itemId);

        // Undo is pushed before the entry is written, so the PlanUndo call below returns to the
        // state before the add.
        PushPlanUndo();
        var key = NewPropKey(itemId);
        // item cannot be null here, because PlanAddBlockReason already returned a reason for a
        // missing item.
        JsonObject entry = new() { ["item"] = itemId, ["version"] = item!.Version };
        string where;

        // A wall piece goes on the nearest wall, with its position along it rounded to
        // centimetres, and doors default to a left hinge swinging in; if no wall is found it falls
        // through to the branches below.
        if (item.Mount == "wall" && _plan.NearestWall(w) is { } nearest)
        {
            var (wall, along) = nearest;

            entry["wall"] = wall;
            entry["along_m"] = Math.Round(along, 2);
            if (item.Opening?.Kind == "door")
            {
                entry["hinge"] = "left";
                entry["swing"] = "in";
            }

            where = $"壁 {wall} {along:0.00}m";
        }
        else if (PlanIsSmallItem(itemId) && PlanParentAt(w, null) is { } parent)
        {
            // A small piece tapped inside a host's footprint is stored on the host's "top" anchor,
            // with its offset in the host's frame rounded to millimetres.
            Vector2 offset = PlanOffsetOn(parent, w);

            entry["on"] = parent + "/top";
            entry["offset_m"] = new JsonArray(Math.Round(offset.X, 3), Math.Round(offset.Y, 3));
            entry["yaw_deg"] = 0;
            where = parent + " の上";
        }
        else
        {
            // Anything else goes on the floor at the tapped point clamped to the floor, rounded to
            // centimetres.
            Vector2 at = _plan.ClampToFloor(w);

            entry["at_m"] = new JsonArray(Math.Round(at.X, 2), Math.Round(at.Y, 2));
            entry["yaw_deg"] = 0;
            where = string.Create(CultureInfo.InvariantCulture, $"床 ({at.X:0.00},{at.Y:0.00})");
        }

        PlanPropsNode()[key] = entry;
        // The overrides are marked with schema "atoi-set-2" unless the resolved set already
        // declares it.
        if (_setCatalog.Resolve(EffectiveSetRef(_player?.Source)).Item1?.Raw["schema"]?.GetValue<string>() != "atoi-set-2")
            _planOverrides!["schema"] = "atoi-set-2";

        _planSetDirty = true;

        RefreshPlanProps();
        _planAddItem = null; // 続けて当てない
        _planAddCards?.Select(null);

        // Only after the refresh does the plan show whether the piece survived, for example it may
        // be dropped as outside the stage area.
        var placed = _plan.Props.Any(p => p.Key == key);

        Log($"[Plan] 物を足した：{key}（{itemId}）{where}{(placed ? "" : "・NG 平面図に出ない")}");
        if (!placed)
        {
            PlanUndo(); // 出なかったら足す前に戻す
            SetStatus(Str.Plan_CannotPlace(PropName(item)), false);
            return null;
        }

        _planMulti.Clear();
        // The new piece becomes the only selection.
        _planSel = FloorPlan.PropId(key);
        RefreshPlanView();
        return key;
    }

    /// <summary>
    /// Creates an empty "props" object when it is missing, or when the existing value is not an
    /// object.
    /// </summary>
    private JsonObject PlanPropsNode() => (_planOverrides!["props"] as JsonObject) ?? (JsonObject)(_planOverrides!["props"] = new JsonObject())!;

    // 台帳・足した物・場面の物に無い名前を作る（種類_番号）
    private string NewPropKey(string itemId)
    {
        // Keys already in the plan, in the overrides and in the scene's set are all taken; the
        // first free number from 1 is used, so with chair_1 and chair_2 taken the result is
        // chair_3, and with only chair_2 taken it is chair_1.
        HashSet<string> taken = new(_planRaw.Keys, StringComparer.Ordinal);
        JsonObject? added = _planOverrides!["props"] as JsonObject;

        if (added != null)
            foreach (KeyValuePair<string, JsonNode?> p in added)
            {
                var k = p.Key;

                taken.Add(k);
            }

        JsonObject? list = _scene.StageSet?.Set.Raw["props"] as JsonObject;

        if (list != null)
            foreach (KeyValuePair<string, JsonNode?> p in list)
            {
                var k = p.Key;

                taken.Add(k);
            }

        var n = 1;

        while (taken.Contains($"{itemId}_{n}")) n++;
        return $"{itemId}_{n}";
    }

    // 小物か＝素材の名札で決まる
    private static bool PlanIsSmallItem(string itemId) => AssetCatalog.Find("prop/" + itemId) is { Tags: var t } && t.Contains("small");

    /// <summary>
    /// False when the key has no resolved item.
    /// </summary>
    private bool PlanIsSmall(string key) => _planItems.TryGetValue(key, out PropItem? item) && PlanIsSmallItem(item.Id);

    // 台＝小物を受けられる物＝乗る所（top）がある物。その場所にある一番近いもの
    private string? PlanParentAt(Vector2 w, string? except) => _plan?.Props
        .Where(p => p.Key != except && p.On == null && p.Opening == null && p.Locked == null && _planItems.TryGetValue(p.Key, out PropItem? it) && it.Anchors.ContainsKey("top") && FloorPlan.PointInPolygon(w, p.Footprint))
        .OrderBy(p => Vector2.Distance(p.Center, w)).FirstOrDefault()?.Key;

    // 選んだ物を、触った物の上に置けるか
    private bool PlanCanGoOn(string? sel, string? hit)
    {
        // Both ids must carry the "prop:" prefix and differ; the key is the text after those five
        // characters.
        if (sel == null || hit == null || !sel.StartsWith("prop:", StringComparison.Ordinal) || !hit.StartsWith("prop:", StringComparison.Ordinal) || sel == hit) return false;
        var selKey = sel[5..];
        var hitKey = hit[5..];

        // 小物だけが、乗る所のある台に載る
        FloorPlan.Prop? hostProp = PlanIsSmall(selKey) ? _plan?.Props.FirstOrDefault(p => p.Key == hitKey) : null;
        // The host must not rest on another piece, must not be an opening, and its item must have
        // a "top" anchor.
        return hostProp is { On: null, Opening: null } && _planItems.TryGetValue(hostProp.Key, out PropItem? hostItem) && hostItem.Anchors.ContainsKey("top");
    }

    // 台の乗る所から見たずれ（台の向きで戻す）
    private Vector2 PlanOffsetOn(string parentKey, Vector2 w)
    {
        // Undoes the rotation applied when the stacked pieces were built: with yaw 90°, a tap at
        // dx=0, dz=−1 from the anchor gives offset (1, 0), which that build step turns back into
        // the same point.
        StageSet.PropPlacement own = _planPlaced[parentKey];
        Vector3 at = StageSetBuilder.AnchorWorldM(own, _planItems[parentKey], _planItems[parentKey].Anchors["top"]);
        var dx = w.X - at.X;
        var dz = w.Y - at.Z;
        var r = own.YawDeg * MathF.PI / 180f;
        var c = MathF.Cos(r);
        var s = MathF.Sin(r);

        return new(dx * c - dz * s, dx * s + dz * c);
    }
}
