/*
 * Sets up the floor plan surface and its option chips, wiring each pick to the handler that
 * changes mode, room size or a wall option. It also lays the plan over the 3D surface and clears
 * plan edits.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using NorroRia.Localization;
using NorroRia.Storage;
using NorroRia.Ui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;

namespace NorroRia.Pages;

public partial class DemoPage
{
    // 間取りの面と選ぶ欄を用意する
    void InitFloorPlan()
    {
        FloorPlanView.Drawable = _planDraw;
        var tap = new TapGestureRecognizer();
        // The tap position is taken relative to FloorPlanView, and a null position is ignored.
        tap.Tapped += (_, e) => { var p = e.GetPosition(FloorPlanView); if (p is not null) PlanTapAtView(new PointF((float)p.Value.X, (float)p.Value.Y)); };
        FloorPlanView.GestureRecognizers.Add(tap);
        PlanModeChips.SetItems(new[] { new PickItem("3d", Str.Plan_Mode3D), new PickItem("plan", Str.Plan_ModePlan) });
        PlanModeChips.Select("3d");
        // The task is discarded, so the chip handler does not wait for the mode switch to finish.
        PlanModeChips.Picked += id => _ = SetPlanModeAsync(id == "plan");
        InitPlanEdit();
        PlanPickChips.Picked += SelectPlan;
        // Chip ids are values formatted by F and parsed back below with the invariant culture, so
        // F's output has to parse that way.
        RoomWidthChips.SetItems(RoomWidths.Select(w => new PickItem(F(w), Str.Plan_Meters(w))).ToList());
        RoomDepthChips.SetItems(RoomDepths.Select(d => new PickItem(F(d), Str.Plan_Meters(d))).ToList());
        DoorHingeChips.SetItems(new[] { new PickItem("left", Str.Plan_HingeLeft), new PickItem("right", Str.Plan_HingeRight) });
        DoorSwingChips.SetItems(new[] { new PickItem("in", Str.Plan_SwingIn), new PickItem("out", Str.Plan_SwingOut) });
        WindowSillChips.SetItems(WindowSills.Select(v => new PickItem(F(v), Str.Plan_Meters(v))).ToList());
        DoorHingeChips.Picked += id => SetWallOption("hinge", id);
        DoorSwingChips.Picked += id => SetWallOption("swing", id);
        WindowSillChips.Picked += id => SetWallOption("sill_m", id);
        // Width and depth change one at a time, passing null for the other side.
        RoomWidthChips.Picked += id => SetRoomSize(float.Parse(id, System.Globalization.CultureInfo.InvariantCulture), null);
        RoomDepthChips.Picked += id => SetRoomSize(null, float.Parse(id, System.Globalization.CultureInfo.InvariantCulture));
    }

    // 選ぶ欄の id にする数（不変の書式、要らない 0 は付けない）
    static string F(float v) => v.ToString("0.##", Inv);

    // 部屋の広さを変える（null の辺は今の床のまま）
    void SetRoomSize(float? w, float? l)
    {
        // Only a room the set lets resize takes a new size; the size goes into the overrides the
        // way the set file writes it (background.room.size_m).
        if (_plan?.Floor is not { } fr || (_plan.Walls && !_plan.RoomResizable)) return;
        float nw = w ?? fr.Item2.X - fr.Item1.X, nl = l ?? fr.Item2.Y - fr.Item1.Y;
        PushPlanUndo();
        var bg = _planOverrides["background"] as JsonObject ?? new JsonObject();
        var room = bg["room"] as JsonObject ?? new JsonObject();
        room["size_m"] = new JsonArray(nw, nl);
        bg["room"] = room;
        _planOverrides["background"] = bg;
        _planSetDirty = true;
        Log($"[Plan] 部屋の広さ → {F(nw)}×{F(nl)}m");
        RefreshPlanProps();
        RefreshPlanView();
    }

    // 間取りの面を 3D の面と同じ場所・余白に置く
    void SyncPlanPlacement()
    {
        // Copying row, column, spans and margin lays the plan exactly over the 3D surface. Call
        // this again whenever that surface moves.
        Grid.SetRow(FloorPlanView, Grid.GetRow(Demo3DSurface));
        Grid.SetColumn(FloorPlanView, Grid.GetColumn(Demo3DSurface));
        Grid.SetRowSpan(FloorPlanView, Grid.GetRowSpan(Demo3DSurface));
        Grid.SetColumnSpan(FloorPlanView, Grid.GetColumnSpan(Demo3DSurface));
        FloorPlanView.Margin = Demo3DSurface.Margin;
    }

    void ResetFloorPlanEdits()
    {
        // A new overrides dictionary replaces the old one, and then the rest of the plan edit
        // state is cleared.
        _planOverrides = new();
        _planCrowdPlaces.Clear();
        _planSetDirty = false;
        _planSel = null;
        ResetPlanEditState();
    }
}
