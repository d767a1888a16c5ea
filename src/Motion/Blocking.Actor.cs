/*
 * Plans the first actor's moves into a timeline and a full_body track. The actor starts where
 * place puts them: standing at at_m, seated on a seat (sit), standing in front of a seat (stand)
 * or in the hall beyond a door (outside). Each move then runs from its at (or when the previous
 * one ends): speed sets the walking speed for the moves after it, to walks to a spot in front of a
 * prop, a wall item, the room centre or a point, face_deg turns on the spot, sit walks to the
 * seat's feet spot, turns and sits (with a hand on a desk when one is named and reachable), stand
 * gets up from the seat, and door walks to the door, reaches for the handle, passes and closes it
 * by hand (or lets it swing shut). Prop events are applied up to each move's start so that fallen
 * props are walked around. Every move gets start and end marks; the track is written to the actor.
 */
using System.Numerics;
using System.Text.Json.Nodes;

namespace NorroRia.Motion;

public static partial class Blocking
{
    private static Timeline PlanActor(JsonObject actor, JsonArray moves, Input input, Func<string, double?> resolveMarker,
        Dictionary<string, double> allMarkers, Dictionary<string, double> markers, List<string> notes, List<string> log,
        Action<Timeline, double, bool> applyPropEvents,
        List<(string key, double t, double atDeg, DoorInfo info, IReadOnlyList<double> waypoints)> doorEvents)
    {
        var e = new Eval
        {
            input = input, markers = markers, allMarkers = allMarkers,
            id = actor["id"]?.GetValue<string>() ?? "a1",
        };
        float scale = input.BodyHeightCm / 165f;
        var place = actor["place"] as JsonObject;
        var (pos, yaw) = ReadPlace(actor) ?? (Vector2.Zero, 0f);
        SeatInfo? seat = null;
        string seatedPose = "pose_sit";
        if (place?["sit"]?.GetValue<string>() is { } sitRef && SeatOf(sitRef, input, scale, notes) is { } s0)
        {
            seat = s0;
            (pos, yaw) = (s0.SitP, s0.Yaw);
        }
        else if (place?["stand"]?.GetValue<string>() is { } standRef && SeatOf(standRef, input, scale, notes) is { } s1)
            (pos, yaw) = (s1.StandP, s1.Yaw);
        else if (place?["outside"]?.GetValue<string>() is { } doorKey)
        {
            var door = input.Doors?.FirstOrDefault(d => d.Key == doorKey);
            if (door is { WallCenter: { } wc, Inward: { } inw })
            {
                // In the hall, an arm's length beyond the wall, facing into the room.
                pos = door.ClampHall(wc - inw * (BodyRadiusM + ApproachLegM));
                yaw = YawOf(inw);
            }
            else notes.Add($"place の outside「{doorKey}」の扉がセットに無い（原点に立つ）");
        }

        var tl = new Timeline { ActorId = e.id, StartP = pos, StartYaw = yaw };
        var track = new Track();
        track.Pose(0, seat != null ? seatedPose : "pose_stand", 0);
        string speedName = "normal";
        var walk = input.Walk with { DistanceM = input.Walk.DistanceM * input.PathScale };

        for (int i = 0; i < moves.Count; i++)
        {
            if (moves[i] is not JsonObject m) continue;
            var where = $"{e.id} の moves の {i + 1} 番目";
            // A move starts at its at, or when the previous one has ended; an earlier at waits.
            double at = m["at"] is { } atNode ? ResolveAt(atNode, resolveMarker, e.tCur, notes, where) ?? e.tCur : e.tCur;
            if (at > e.tCur)
            {
                tl.Segs.Add(new Hold(e.tCur, at, pos, yaw, seat != null));
                e.tCur = at;
            }
            else if (at < e.tCur - 1e-6)
                log.Add(F($"{where}：{at:0.00} 秒は前の動きの途中なので {e.tCur:0.00} 秒から"));
            applyPropEvents(tl, e.tCur, false);
            e.moveNo++;
            e.moveStart = e.tCur;

            if (m["speed"]?.GetValue<string>() is { } sp)
            {
                if (sp is "slow" or "normal" or "fast") speedName = sp;
                else notes.Add($"{where}：speed「{sp}」は slow・normal・fast");
            }
            double mps = SpeedOf(speedName);

            if (seat != null && (m.ContainsKey("to") || m.ContainsKey("door") || m.ContainsKey("face_deg") || m.ContainsKey("sit") || m.ContainsKey("stand")))
            {
                // Anything but staying seated starts by getting up.
                (pos, yaw) = StandUp(tl, track, seat, seatedPose, e.tCur, speedName, log, ref e);
                seat = null;
            }

            if (m["door"] is not null)
            {
                var dp = DoorPlan(m, pos, input, notes);
                if (dp != null) (pos, yaw) = PassDoor(tl, track, dp, pos, yaw, mps, speedName, walk, input, notes, log, doorEvents, ref e);
            }
            else if (m["sit"]?.GetValue<string>() is { } sitTo)
            {
                var s = SeatOf(sitTo, input, scale, notes);
                if (s != null)
                {
                    var all = Obstacles(input, "");
                    PendingFalls(tl, e.tCur, input, all, log);
                    var path = RouteFrom(pos, s.StandP, Obstacles(input, s.Key), input, log, tl, e.tCur);
                    if (PathLength(path) > SpotNearM)
                        e.tCur = AddWalk(tl, track, path, e.tCur, mps, speedName, yaw, walk, log, $"座る {s.Key} の前へ", input, s.Yaw);
                    if (path.Length >= 2 && PathLength(path) > SpotNearM) yaw = YawOf(path[^1] - path[^2]);
                    pos = s.StandP;
                    if (Math.Abs(DeltaYaw(yaw, s.Yaw)) > DoorAtDeg)
                        e.tCur = AddTurn(tl, track, e.tCur, pos, yaw, s.Yaw, mps, speedName, input, log, "座る向きへ");
                    yaw = s.Yaw;
                    string pose = seatedPose;
                    if (m["desk"]?.GetValue<string>() is { } desk)
                    {
                        var (deskPose, why) = DeskHand(s, desk, input, scale);
                        log.Add($"{where}：{why}");
                        if (deskPose != null) pose = deskPose;
                    }
                    double end = e.tCur + SitSeconds;
                    tl.Segs.Add(new Transition(e.tCur, end, pos, s.SitP, yaw, true, s.Key));
                    track.Pose(e.tCur, MidPoseFor(pose), SitSeconds / 2);
                    track.Pose(e.tCur + SitSeconds / 2, pose, SitSeconds / 2);
                    log.Add(F($"{e.tCur:0.00}〜{end:0.00} 秒 {s.Key}/{s.Anchor} に座る（{pose}）"));
                    e.tCur = end;
                    pos = s.SitP;
                    seat = s;
                    seatedPose = pose;
                }
            }
            else if (m["to"] is { } to)
            {
                (Vector2 Pos, float Yaw, string Why)? spot = null;
                if (to is JsonArray xz && xz.Count == 2)
                {
                    var want = new Vector2((float)xz[0]!.GetValue<double>(), (float)xz[1]!.GetValue<double>());
                    var obst = Obstacles(input, "");
                    PendingFalls(tl, e.tCur, input, obst, log);
                    spot = (FreeSpot(want, input, obst, log), m["face_deg"] is JsonValue fd ? (float)fd.GetValue<double>() : yaw, "書いた位置");
                }
                else if (to is JsonValue tv && tv.TryGetValue(out string? key))
                {
                    var obst = Obstacles(input, key);
                    PendingFalls(tl, e.tCur, input, obst, log);
                    spot = SpotOf(key, pos, input, obst, log);
                    if (spot == null) notes.Add($"{where}：to「{key}」は物・壁の物・center のどれでもない");
                }
                if (spot is { } sp2)
                {
                    var all = Obstacles(input, "");
                    PendingFalls(tl, e.tCur, input, all, log);
                    var others = all.ToList();
                    if (OwnerOf(sp2.Pos, ref e) != OwnerOf(pos, ref e))
                        notes.Add($"{where}：行き先は壁の向こう（扉を通る door の動きが要る）");
                    var (line, label) = ApproachSpot(pos, sp2.Pos, sp2.Yaw, all, others, input, tl, e.tCur, log);
                    if (PathLength(line) > 0.01)
                    {
                        e.tCur = AddWalk(tl, track, line, e.tCur, mps, speedName, yaw, walk, log, $"{label}（{sp2.Why}）", input, sp2.Yaw);
                        yaw = line.Length >= 2 ? YawOf(line[^1] - line[^2]) : yaw;
                        pos = line[^1];
                    }
                    if (Math.Abs(DeltaYaw(yaw, sp2.Yaw)) > DoorAtDeg)
                    {
                        e.tCur = AddTurn(tl, track, e.tCur, pos, yaw, sp2.Yaw, mps, speedName, input, log, sp2.Why);
                        yaw = sp2.Yaw;
                    }
                }
            }
            else if (m["face_deg"] is JsonValue fv && fv.TryGetValue(out double faceDeg))
            {
                e.tCur = AddTurn(tl, track, e.tCur, pos, yaw, (float)faceDeg, mps, speedName, input, log, "face_deg");
                yaw = (float)faceDeg;
            }
            else if (m.ContainsKey("upright"))
                notes.Add($"{where}：倒れた物を起こす upright は、倒れた物と起こす振りが揃ったときだけ（今は置かない）");
            FinishMove(ref e);
        }

        tl.MovesEnd = e.tCur;
        // The last pose holds to the scene's end.
        if (input.LengthSeconds > e.tCur) tl.Segs.Add(new Hold(e.tCur, input.LengthSeconds, pos, yaw, seat != null));
        applyPropEvents(tl, double.MaxValue, false);

        var tracks = actor["tracks"] as JsonObject ?? new JsonObject();
        tracks["full_body"] = new JsonArray(track.Items.Select(x => (JsonNode)x).ToArray());
        actor["tracks"] = tracks;
        return tl;
    }

    /// <summary>Gets up from a seat: the body moves from the hip spot to the feet spot.</summary>
    private static (Vector2, float) StandUp(Timeline tl, Track track, SeatInfo seat, string seatedPose, double t, string speedName, List<string> log, ref Eval e)
    {
        double len = StandSeconds(speedName);
        tl.Segs.Add(new Transition(t, t + len, seat.SitP, seat.StandP, seat.Yaw, false, seat.Key));
        track.Pose(t, MidPoseFor(seatedPose), len / 2);
        track.Pose(t + len / 2, "pose_stand", len / 2);
        log.Add(F($"{t:0.00}〜{t + len:0.00} 秒 {seat.Key} から立つ"));
        e.tCur = t + len;
        return (seat.StandP, seat.Yaw);
    }

    /// <summary>Walks to the door's spot, reaches for the handle, passes (the door opening along
    /// the handle's path) and closes it by hand, or lets it swing shut after the pass.</summary>
    private static (Vector2, float) PassDoor(Timeline tl, Track track, DoorPlanInfo dp, Vector2 pos, float yaw, double mps,
        string speedName, WalkCycle walk, Input input, List<string> notes, List<string> log,
        List<(string key, double t, double atDeg, DoorInfo info, IReadOnlyList<double> waypoints)> doorEvents, ref Eval e)
    {
        var key = dp.Door.Key;
        var all = Obstacles(input, "");
        PendingFalls(tl, e.tCur, input, all, log);
        var (path, why) = DoorApproach(pos, dp, all, input, tl, e.tCur, log);
        if (PathLength(path) > 0.01)
        {
            e.tCur = AddWalk(tl, track, path, e.tCur, mps, speedName, yaw, walk, log, $"扉 {key} の前へ（{why}）", input, dp.Yaw);
            yaw = path.Length >= 2 ? YawOf(path[^1] - path[^2]) : yaw;
        }
        pos = dp.P;
        if (Math.Abs(DeltaYaw(yaw, dp.Yaw)) > DoorAtDeg)
            e.tCur = AddTurn(tl, track, e.tCur, pos, yaw, dp.Yaw, mps, speedName, input, log, $"扉 {key} へ");
        yaw = dp.Yaw;

        // Reach for the handle, then pass.
        double t = e.tCur;
        tl.Segs.Add(new DoorPass(t, t + dp.Reach.LengthS, dp.P, dp.Yaw, dp.Reach, key));
        track.Once(t, dp.Reach.Motion, 1, 0.15);
        t += dp.Reach.LengthS;
        var pass = dp.Pass;
        double passStart = t;
        tl.Segs.Add(new DoorPass(t, t + pass.LengthS, dp.P, dp.Yaw, pass, key));
        track.Once(t, pass.Motion, 1, 0.04);
        double openAt = passStart + (pass.GripS ?? pass.OpenAtS ?? 0);
        var openTable = pass.OpenFraction();
        doorEvents.Add((key, openAt, dp.Door.OpenDeg, dp.Door, openTable.Count > 1 ? openTable : null!));
        log.Add(F($"{passStart:0.00} 秒 扉 {key} を{(pass.PassKind == "push" ? "押して" : "引いて")}通る（{pass.Motion}・{dp.Why}）"));
        t = passStart + pass.LengthS;

        var close = HandCloseClip(dp, input, notes, e.id);
        if (close != null)
        {
            double closeStart = passStart + (close.AfterPassS ?? pass.LengthS);
            tl.Segs.Add(new DoorPass(closeStart, closeStart + close.LengthS, dp.P, dp.Yaw, close, key));
            track.Once(closeStart, close.Motion, 1, 0.04);
            var closeTable = close.CloseFraction();
            doorEvents.Add((key, closeStart + (close.CloseStartS ?? 0), 0, dp.Door, closeTable.Count > 1 ? closeTable : null!));
            t = closeStart + close.LengthS;
            var (endP, endYaw) = tl.Segs[^1].At(t);
            track.Pose(t, "pose_stand", 0.2);
            e.tCur = t;
            return (endP, endYaw);
        }
        // Without a closing clip the door swings shut on its own after the pass.
        doorEvents.Add((key, passStart + (pass.CloseAfterS ?? pass.LengthS), 0, dp.Door, null!));
        var (p2, y2) = tl.Segs.OfType<DoorPass>().Last().At(t);
        track.Pose(t, "pose_stand", 0.2);
        e.tCur = t;
        return (p2, y2);
    }
}
