/*
 * Builds a top-down FloorPlan model from the current scene, hands it to the plan drawable, and
 * turns taps and buttons into selection, placement and wall edits. The model takes in the set and
 * its props (built from data), the main actor and the crowd, the camera's view on the floor, room
 * lamps and walk paths. Edits go through undo first, then into JSON overrides under
 * _planOverrides["props"]. The props are rebuilt from those overrides, and RefreshPlanView
 * redraws. _plan, _planSel and _planMulti are shared by every method here, and most of them return
 * early until RebuildPlan has set _plan.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using NorroRia.Localization;
using NorroRia.Motion;
using static NorroRia.Motion.Blocking;
using NorroRia.Rbfx;
using NorroRia.Ui;

namespace NorroRia.Pages;

public partial class DemoPage : NorroRia.Rbfx.RbfxHostPage
{
    // 平面図を今のシーンから組み直す
    private void RebuildPlan()
    {
        var stage = _scene.StageSet;
        var lockReason = PlanLockReason;
        // セットと家具・小物を中身から起こす。無ければ今のシーンのセット
        var (built, propsFromData) = PlanPropsFromData(lockReason);
        // A set built from data takes priority; the stage's own set is used only when nothing was
        // built.
        var set = built ?? stage?.Set;
        (System.Numerics.Vector2 Min, System.Numerics.Vector2 Max)? floor = null;
        // The acting area is centred on the origin, so an area of (6, 4) gives a floor from
        // (-3,-2) to (3,2).
        if (set?.StageSizeM is { } area)
            floor = (new System.Numerics.Vector2(-area.Item1 / 2f, -area.Item2 / 2f),
                     new System.Numerics.Vector2(area.Item1 / 2f, area.Item2 / 2f));
        bool walls = set?.Background.Room is not null;
        var actors = new List<FloorPlan.Actor>();
        if (_scene.HasBody)
        {
            var p = _scene.ActorPlace;
            // The main actor counts as seated while a sit place is set or the blocking reports a
            // seat at the current clock time.
            bool seated = _sitPlace is not null || (_blocking?.SeatedAt(_clock) ?? false);
            // Index 0 is the main actor and crowd members take i + 1. PlanName later adds 1 for
            // display, so "actor:0" reads as person 1.
            actors.Add(new FloorPlan.Actor(0, _player?.ActorId ?? "a1",
                new System.Numerics.Vector2(p.XM, p.ZM), p.YawDeg, seated, lockReason));
        }
        for (int i = 0; i < _crowd.Count; i++)
        {
            var p = _crowd[i].Scene.ActorPlace;
            // Crowd members are always drawn standing.
            actors.Add(new FloorPlan.Actor(i + 1, _crowd[i].Id,
                new System.Numerics.Vector2(p.XM, p.ZM), p.YawDeg, false, lockReason));
        }
        // 見ている向き（カメラを上から見る・視野は横画角）
        FloorPlan.Camera? fcam = null;
        if (OrbitReady)
        {
            var pose = CurrentPose();
            // Turns the 40° vertical view into the half-angle of the horizontal view for the frame
            // aspect. At aspect 16/9 it is atan(tan 20° × 1.778) ≈ 32.9°, and at aspect 1 it is
            // 20°.
            var fov = MathF.Atan(MathF.Tan(40f * MathF.PI / 360f) * FrameAspect) * 180f / MathF.PI;
            fcam = new FloorPlan.Camera(
                new System.Numerics.Vector2(pose.Position.X, pose.Position.Z),
                new System.Numerics.Vector2(pose.Look.X, pose.Look.Z), fov);
        }
        // 光（部屋の灯り）
        var lamps = (_scene.Lights?.RoomLampsPlaced ?? Array.Empty<(string id,
                        System.Numerics.Vector3 pos, bool roomFixed)>())
            .Select(l => new FloorPlan.Lamp(l.id,
                new System.Numerics.Vector2(l.pos.X, l.pos.Z), l.roomFixed)).ToList();
        // しるべ（動線）：今の演技の歩く道すじ
        var paths = _blocking?.Segs.OfType<Walk>()
            .Select(w => w.Path).ToList() ?? new List<System.Numerics.Vector2[]>();
        // RoomResizable needs walls and no lock. Cyclorama is filled only for a "cyclorama"
        // background, and PhotoWall only for "photo_wall" when a stage exists, using the wall
        // width (Item1).
        _plan = new FloorPlan
        {
            SetName = set?.DisplayName ?? Str.Common_None,
            Floor = floor,
            Walls = walls,
            RoomResizable = walls && lockReason is null,
            Cyclorama = set?.Background.Kind == "cyclorama"
                ? (set.Background.DistanceM, set.Background.ArcDeg) : null,
            PhotoWall = set?.Background.Kind == "photo_wall" && stage is not null
                ? (stage.WallDistanceM, stage.WallSizeM.Item1) : null,
            Props = propsFromData,
            Actors = actors,
            Cam = fcam,
            Lamps = lamps,
            Paths = paths,
            TimeS = _clock
        };
        Log($"[Plan] 描いた物：{_plan.Describe()}");
        RefreshPlanView();
    }

    // 家具・小物の形だけ書き直す
    private void RefreshPlanProps()
    {
        // Does nothing until RebuildPlan has made a model. It also never redraws, so callers
        // follow it with RefreshPlanView.
        if (_plan is null) return;
        var (set, props) = PlanPropsFromData(PlanLockReason);
        // The props list is refilled in place, and WithFloor passes that same list on to the new
        // model.
        _plan.Props.Clear();
        _plan.Props.AddRange(props);
        // If the set has no acting area, the previous floor stays.
        if (set?.StageSizeM is { } area)
            _plan = WithFloor(_plan, (
                new System.Numerics.Vector2(-area.Item1 / 2f, -area.Item2 / 2f),
                new System.Numerics.Vector2(area.Item1 / 2f, area.Item2 / 2f)));
    }

    // 壁の窓の値を直し、家具・小物を書き直す
    private void SetWallOverride(string key, Action<JsonObject> write)
    {
        // Creates the "props" object and the per-key entry on first use, lets the caller write
        // into it, then stores both back.
        var props = _planOverrides["props"] as JsonObject ?? new JsonObject();
        var d = props[key] as JsonObject ?? new JsonObject();
        write(d);
        props[key] = d;
        _planOverrides["props"] = props;
        // The flag is set on every wall edit.
        _planSetDirty = true;   // 保存時にセット側へ書く
        RefreshPlanProps();
    }

    // 壁付きの物の値を一つ直す（sill_m は数値）
    internal void SetWallOption(string field, string value)
    {
        var p = _plan?.Props.FirstOrDefault(p => FloorPlan.PropId(p.Key) == _planSel);
        // Only a selected, unlocked prop with an opening can take a wall option.
        if (p is null || p.Locked is not null || p.Opening is null) return;
        // The undo snapshot is taken before the override changes, so undo restores the old value.
        PushPlanUndo();
        SetWallOverride(p.Key, o =>
        {
            // sill_m is stored as a number rounded to two decimals, for example "0.8734" becomes
            // 0.87. Every other field is stored as text.
            if (field == "sill_m") o["sill_m"] = Math.Round(double.Parse(value,
                System.Globalization.CultureInfo.InvariantCulture), 2);
            else o[field] = value;
        });
        Log($"[Plan] 物 {p.Key} の {field} → {value}");
        RefreshPlanView();
    }

    /// <summary>
    /// Maps wall keys to localized names, and any other key reads as none.
    /// </summary>
    private string WallName(string wall) => wall switch
    {
        "+z" => Str.Plan_WallBack, "-z" => Str.Plan_WallFront,
        "+x" => Str.Plan_WallRight, "-x" => Str.Plan_WallLeft, _ => Str.Common_None
    };
    /// <summary>
    /// Reads a JSON value as double, float or int, in that order. A missing or non-numeric node
    /// gives 0.
    /// </summary>
    private static float Num(JsonNode? n) => n is JsonValue v && v.TryGetValue(out double d) ? (float)d
        : n is JsonValue f && f.TryGetValue(out float s) ? s
        : n is JsonValue i && i.TryGetValue(out int k) ? k : 0;
    /// <summary>
    /// Copies the model with only Floor replaced. All lists are shared with the old model, not
    /// copied.
    /// </summary>
    private static FloorPlan WithFloor(FloorPlan m, (System.Numerics.Vector2 Min, System.Numerics.Vector2 Max) floor) =>
        new()
        {
            SetName = m.SetName, Floor = floor, Walls = m.Walls, RoomResizable = m.RoomResizable, Cyclorama = m.Cyclorama,
            PhotoWall = m.PhotoWall,
            Props = m.Props, Actors = m.Actors, Cam = m.Cam, Lamps = m.Lamps, Paths = m.Paths, TimeS = m.TimeS
        };

    private void RefreshPlanView()
    {
        if (_plan is null) return;
        _planDraw.Model = _plan;
        _planDraw.Selected = _planSel;
        _planDraw.MultiSelected = _planMulti;
        // Overlaps are recomputed from the model on every refresh.
        _planDraw.Overlaps = _plan.Overlaps();
        FloorPlanView.Invalidate();
        UpdatePlanPanel();   // 選ばれている物の寸法・向きを出す
    }

    // 平面図で選んでいるものを言葉にする
    private string PlanName(string id)
    {
        // "room" is named as a room when walls exist, otherwise as the floor.
        if (id == "room") return _plan?.Walls == true ? Str.Plan_Room : Str.Plan_Floor;
        if (id.StartsWith("prop:", StringComparison.Ordinal))
            return _plan?.Props.FirstOrDefault(p => FloorPlan.PropId(p.Key) == id)?.Name ?? id;
        // Skips the six-character "actor:" prefix and shows the index plus one.
        if (id.StartsWith("actor:", StringComparison.Ordinal)) return Str.Common_PersonN(int.Parse(
            id[6..], System.Globalization.CultureInfo.InvariantCulture) + 1);
        return id;
    }

    private string DescribePlanSel(string id)
    {
        if (_plan is null) return "";
        // Width is the X span and depth the Y span, so (-3,-2)–(3,2) reads as 6 × 4.
        if (id == "room" && _plan.Floor is { } fr)
            return Str.Plan_DescRoom(PlanName(id),
                fr.Item2.X - fr.Item1.X, fr.Item2.Y - fr.Item1.Y);
        var p = _plan.Props.FirstOrDefault(p => FloorPlan.PropId(p.Key) == id);
        // Props on a wall are described by wall and distance along it, before the general position
        // form.
        if (p?.Opening is { Wall: { } w } ob)
            return Str.Plan_DescWall(p.Name, WallName(w), ob.AlongM);
        if (p is not null)
            return Str.Plan_DescAt(p.Name, p.Center.X, p.Center.Y, p.YawDeg);
        // Looks for a prop first, then an actor, and otherwise falls back to the raw id.
        var a = _plan.Actors.FirstOrDefault(a => FloorPlan.ActorId(a.Index) == id);
        if (a is not null)
            return Str.Plan_DescAt(PlanName(id), a.P.X, a.P.Y, a.YawDeg);
        return id;
    }

    // 選んでいる物を扱えるか／なぜ扱えないか
    private (string? Locked, bool Movable) PlanSelState()
    {
        var sel = _planSel;
        if (_plan is null || sel is null) return (null, false);
        if (sel == "room")
            return (_plan.Walls && !_plan.RoomResizable ? PlanLockReason : null, false);
        var p = _plan.Props.FirstOrDefault(p => FloorPlan.PropId(p.Key) == sel);
        // Props and actors are movable exactly when they carry no lock reason.
        if (p is not null) return (p.Locked, p.Locked is null);
        var a = _plan.Actors.FirstOrDefault(a => FloorPlan.ActorId(a.Index) == sel);
        if (a is not null) return (a.Locked, a.Locked is null);
        return (null, false);
    }

    // 選ぶ（複数選択モードなら足したり外したり）
    internal void SelectPlan(string? id)
    {
        // In multi mode, prop ids toggle membership. Any other id clears the multi selection and
        // becomes the single selection.
        if (_planMultiMode && id is not null && id.StartsWith("prop:", StringComparison.Ordinal)) { TogglePlanMulti(id); return; }
        _planMulti.Clear();
        _planSel = id;
        Log("[Plan] 選んだ：" + (id is null ? "なし" : $"{id}（{PlanName(id)}）"));
        RefreshPlanView();
    }

    // 平面図を押したとき
    internal void PlanTapAtView(PointF p)
    {
        // Taps that don't map to floor coordinates are ignored.
        if (_plan is null || _planDraw.ToWorld(p) is not { } floor) return;
        // Tap slop is converted from points to metres, with the scale kept at least 1. For
        // example, 12 pt at 100 pt/m is 0.12 m.
        string? hit = _plan.Hit(floor, PlanTapSlopPt /
            MathF.Max(1f, _planDraw.PointsPerMeter));
        Log(string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"[Plan] 押した：画面 ({p.X:0},{p.Y:0}) → 床 ({floor.X:0.000},{floor.Y:0.000})・当たり {hit ?? "なし"}"));
        // Order of precedence: add-item mode, then multi mode, then place or reselect.
        if (_planAddItem is { } add) { PlanAddAt(add, floor); return; }
        if (_planMultiMode) { PlanMultiTap(floor, hit); return; }   // 複数選択モード：足す／外す
        // 選んでいる物が動かせて：床・部屋・載せられる物の上なら置く。それ以外は選び替え
        if (PlanSelState().Movable
            && (hit is null || hit == "room" || PlanCanGoOn(_planSel, hit)))
            PlanPlaceAt(floor);
        else if (hit is not null) SelectPlan(hit);
    }

    // 置く（床の外は床へ寄せる）
    internal void PlanPlaceAt(System.Numerics.Vector2 w)
    {
        var sel = _planSel;
        if (_plan is null || sel is null) return;
        // The clamped point is used for floor positions, while the furniture and wall lookups use
        // the raw tap point w.
        var floor = _plan.ClampToFloor(w);  // 床の外は寄せる
        // Undo is pushed only for props, never for actor moves.
        if (sel.StartsWith("prop:", StringComparison.Ordinal)) PushPlanUndo();
        var prop = _plan.Props.FirstOrDefault(p => FloorPlan.PropId(p.Key) == sel);
        if (prop is not null && prop.Locked is null && prop.Opening is null)
        {
            // 小物は下の家具の上へ置く
            if (PlanIsSmall(prop.Key))
            {
                // A small prop tapped over furniture is set on that furniture instead of on the
                // floor.
                var onto = PlanParentAt(w, prop.Key);
                if (onto is not null) { SetOnOverride(prop.Key, onto, w); RefreshPlanView(); return; }
            }
            // 何かの上に載っている物は、押した床へ下ろす
            if (prop.On is not null)
            {
                SetFloorOverride(prop.Key, new System.Numerics.Vector2(
                    MathF.Round(floor.X, 2), MathF.Round(floor.Y, 2)),
                    PlanRelYaw(prop.Key));
                Log($"[Plan] 物 {prop.Key} を床へ下ろした");
                RefreshPlanView();
                return;
            }
        }
        // The same prop lookup again. Props with an opening skipped the block above and are
        // handled here.
        var wallProp = _plan.Props.FirstOrDefault(p => FloorPlan.PropId(p.Key) == sel);
        // 壁に付いた物は、押した先に近い壁へ付け替える
        if (wallProp is not null && wallProp.Locked is null && wallProp.Opening?.Wall is not null)
        {
            // When no nearest wall is found, the wall prop falls through to plain floor placement
            // below.
            if (_plan.NearestWall(w) is { } nw)
            {
                var before = wallProp.Opening;
                SetWallOverride(wallProp.Key, o =>
                {
                    o["wall"] = nw.Item1; o["along_m"] = Math.Round(nw.Item2, 2);
                });
                // Props are read again after the override has rebuilt them, so the log shows the
                // wall and distance actually stored.
                var ob = _plan.Props.First(p => p.Key == wallProp.Key).Opening!;
                Log(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                    $"[Plan] 物 {wallProp.Key} を壁に付けた：{before.Wall} {before.AlongM:0.00}m → " +
                    $"{ob.Wall} {ob.AlongM:0.00}m（押した {nw.Item1} {nw.Item2:0.00}m）"));
                RefreshPlanView();
                return;
            }
        }
        if (prop is not null && prop.Locked is null)
        {
            // Positions are rounded to centimetres before they are stored.
            floor = new System.Numerics.Vector2(MathF.Round(floor.X, 2), MathF.Round(floor.Y, 2));
            SetFloorOverride(prop.Key, floor, prop.YawDeg);
            Log(string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"[Plan] 物 {prop.Key} を置いた：({prop.Center.X:0.00},{prop.Center.Y:0.00}) → ({floor.X:0.00},{floor.Y:0.00})"));
        }
        else if (_plan.Actors.FirstOrDefault(a => FloorPlan.ActorId(a.Index) == sel) is { Locked: null } ac)
            MovePlanActor(ac, floor, ac.YawDeg);
        RefreshPlanView();
    }

    // 平面図：選んでいる物を左／右へ 15° 回す
    void OnPlanTurnLeftClicked(object? sender, EventArgs e) =>
        RunWhenReachReady("平面図 左へ 15°", () => PlanTurn(15f));
    void OnPlanTurnRightClicked(object? sender, EventArgs e) =>
        RunWhenReachReady("平面図 右へ 15°", () => PlanTurn(-15f));
}
