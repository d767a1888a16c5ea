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

    /// <summary>
    /// 間取りで人を動かす：主役は画面の立ち位置、ほかの人は並びの置き直しに書き、今の時刻の姿へ当てる。位置は
    /// 床の中へ寄せ、センチと度に丸める。
    /// </summary>
    private void MovePlanActor(FloorPlan.Actor ac, System.Numerics.Vector2 floor, float yawDeg)
    {
        var at = _plan.ClampToFloor(floor);
        var place = new ScenePlayer.Place(MathF.Round(at.X, 2), MathF.Round(at.Y, 2), MathF.Round(yawDeg));
        if (ac.Id == _player?.ActorId)
        {
            _uiPlace = place;
            ApplyPlaceNow(true);
        }
        else
        {
            _planCrowdPlaces[ac.Index] = place;
            if (_crowd.FirstOrDefault(x => x.Id == ac.Id) is { } c)
            {
                c.Player.PlaceOverride = _ => place;
                ApplyScenePlace(c.Scene, c.Player, _clock);
            }
        }
        Log(string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"[Plan] 人 {ac.Id} を置いた：({ac.P.X:0.00},{ac.P.Y:0.00}) → {place}"));
    }
}
