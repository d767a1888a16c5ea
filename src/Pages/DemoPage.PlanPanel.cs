/*
 * The floor-plan panel under the plan view follows the selection: the status line describes what
 * is selected (and why it cannot be changed, if it is locked), the turn buttons show for a movable
 * prop or actor, the room size chips for the resizable room, the hinge and swing chips for a door
 * and the sill chips for a window.
 */
using NorroRia.Motion;

namespace NorroRia.Pages;

public partial class DemoPage
{
    private void UpdatePlanPanel()
    {
        var sel = _planSel;
        var (locked, movable) = PlanSelState();
        var kind = sel is null || _plan is null ? null
            : _plan.Props.FirstOrDefault(p => FloorPlan.PropId(p.Key) == sel)?.Opening?.Kind;
        FloorPlanStatus.Text = sel is null ? "" : DescribePlanSel(sel) + (locked is null ? "" : "\n" + locked);
        PlanTurnRow.IsVisible = movable;
        RoomWidthChips.IsVisible = RoomDepthChips.IsVisible = sel == "room" && locked is null && _plan?.RoomResizable == true;
        DoorHingeChips.IsVisible = DoorSwingChips.IsVisible = kind == "door" && locked is null;
        WindowSillChips.IsVisible = kind == "window" && locked is null;
    }
}
