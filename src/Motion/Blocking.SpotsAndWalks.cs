/*
 * Works out an actor's staging and adds it to a shared Timeline. It picks a stand spot in front of
 * a prop, a wall spot or the room centre, and moves that spot off obstacles. It resolves seats and
 * checks whether a hand reaches a desk. SpotOf and FreeSpot give the target, ApproachSpot picks
 * the final stop and the route to it, and AddWalk writes the walk, plus any turn needed first,
 * into the timeline and the animation track. BuildSwings and PendingFalls read and extend the
 * timeline's door angles and falls, so later routing sees doors and fallen props as they stand at
 * a given time. Every decision appends a readable line to the log or notes list passed in.
 */
using System.Numerics;

namespace NorroRia.Motion;

/// <summary>
/// 演技ブロック＝台本の意図（道具・人・どこに立つ・どちらを向く・何をする）から、
/// 目印と机の形を見て足の止まる場所・座る位置・手を置く位置と、振りを割り当てる時刻を計算する。
/// </summary>
public static partial class Blocking
{
    /// <summary>目印の前に立つ足の止まる場所と、そこまでの道を選ぶ。</summary>
    private static (Vector2[] Line, string Label) ApproachSpot(Vector2 pos, Vector2 p, float yaw, List<Vector2[]> all,
        List<Vector2[]> others, Input input, Timeline tl, double t, List<string> log)
    {
        // f points away from where the actor will face at p, so a stop q = p + f·leg makes the
        // last leg q→p run in the facing direction; the turn offsets rotate this back direction.
        Vector2 f = -Facing(yaw);
        // Within 0.5 m, the search is skipped if no other obstacle, grown by 0.224 m, crosses the
        // straight line to p.
        if (Vector2.Distance(pos, p) <= 0.5f &&
            !others.Any(o => SegmentHits(pos, p, Inflate(o, 0.224f))))
        {
            return ([pos, p], "近いのでまっすぐ");
        }
        Vector2[]? best = null;
        double bestLen = double.MaxValue;
        string bestWhy = "";
        List<string>? bestNotes = null;
        // Two leg lengths times nine angles gives 18 candidate stops, ordered from straight-on
        // outward, alternating sides.
        float[] legs = [ApproachLegM, SpotNearM];
        int[] turns = [0, 30, -30, 60, -60, 90, -90, 120, -120];
        foreach (float leg in legs)
        {
            foreach (int t2 in turns)
            {
                Vector2 q = p + Rotate(f, t2) * leg;
                // A stop must be on the floor, clear of every obstacle grown by the body radius,
                // and have a clear last leg past the other obstacles.
                if (!InFloor(q, input)) continue;
                if (all.Any(o => Inside(q, Inflate(o, BodyRadiusM)))) continue;
                if (others.Any(o => SegmentHits(q, p, Inflate(o, 0.224f)))) continue;
                var rn = new List<string>();
                // Each candidate gets its own notes list, so only the winning route's notes reach
                // the log.
                Vector2[] r = RouteFrom(pos, q, all, input, rn, tl, t);
                if (rn.Any(l => l.StartsWith("道が見つからない", StringComparison.Ordinal)))   // 物を通り抜ける道しか無い足の止まる場所は外す
                    continue;
                // The cost is route length plus leg, plus 0.004 per degree of turn (60° adds
                // 0.24), plus twice the shortfall when the shorter leg is used. This favours the
                // full leg and a head-on approach.
                double len = PathLength(r) + leg + Math.Abs(t2) * 0.004 + (ApproachLegM - leg) * 2;
                // A strict comparison keeps the earlier candidate on a tie, so the longer leg and
                // the smaller turn win.
                if (len >= bestLen) { continue; }
                bestLen = len;
                best = r.Append(p).ToArray();
                bestWhy = F($"正面から {t2:+0;-0}° の向きで {leg:0.00}m 入る");
                bestNotes = rn;
            }
        }
        // No candidate passed the filters, so none of the routing notes are logged.
        if (best == null)
        {
            return ([pos, p], "道が見つからないので、まっすぐ（物を通り抜けるかもしれない）");
        }
        log.AddRange(bestNotes!);
        return (best, bestWhy);
    }

    /// <summary>目印の鍵から、立つ位置と向きを返す（物も壁の目印も無いとき null）。</summary>
    private static (Vector2 Pos, float Yaw, string Why)? SpotOf(string key, Vector2 pos, Input input,
        List<Vector2[]> obstacles, List<string> log)
    {
        if (key == "center")
        {
            // The room centre is the middle of the floor's bounding rectangle, with yaw 0.
            Vector2 c = (input.FloorMin + input.FloorMax) / 2;
            return (FreeSpot(c, input, obstacles, log), 0f, "部屋の真ん中で手前を向く");
        }
        var ws = input.WallSpots?.FirstOrDefault(w => w.Key == key);
        if (ws != null)
        {
            // The spot is WallSpotM out along the wall's inward normal. The logged distance is
            // measured after FreeSpot, so it shows any shift.
            Vector2 want = ws.Center + ws.Inward * WallSpotM;     // 壁をなぞった見る位置
            Vector2 p = FreeSpot(want, input, obstacles, log);
            return (p, YawOf(-ws.Inward), F($"壁に付く物の前、壁から {Vector2.Dot(p - ws.Center, ws.Inward):0.00}m で壁を向く"));
        }
        var prop = input.Props.FirstOrDefault(x => x.Key == key);
        if (prop != null)
        {
            // The centre is the plain average of the footprint vertices.
            Vector2 c = prop.Footprint.Aggregate(Vector2.Zero, (a, v) => a + v) / prop.Footprint.Length;
            Vector2 d = pos - c;
            // If the actor stands on the centre, there is no direction to extend, so (0, -1) is
            // used.
            d = d.LengthSquared() < 1e-6f ? new Vector2(0, -1) : Vector2.Normalize(d);
            Vector2[] grown = Inflate(prop.Footprint, BodyRadiusM + 0.15f);
            float dist = 0;
            while (dist < 5 && Inside(c + d * dist, grown)) dist += 0.01f;
            Vector2 p = FreeSpot(c + d * dist, input, obstacles, log);
            return (p, YawOf(c - p), "物の今いる側の前で物を向く");
        }
        return null;
    }

    /// <summary>指定の場所が部屋の外や物の上なら、空いた場所に足をずらす。</summary>
    private static Vector2 FreeSpot(Vector2 want, Input input, List<Vector2[]> obstacles, List<string> log)
    {
        // Clamping to the floor rectangle comes first, so the search starts inside the room.
        Vector2 p = new(Math.Clamp(want.X, input.FloorMin.X, input.FloorMax.X),
            Math.Clamp(want.Y, input.FloorMin.Y, input.FloorMax.Y));
        bool Ok(Vector2 q) => InFloor(q, input) && !obstacles.Any(o => Inside(q, Inflate(o, BodyRadiusM)));
        if (Ok(p)) return p;
        // Up to 30 rings, 0.1 m apart, each with 16 directions 22.5° apart starting at (0, -1).
        // The first free point is taken, so nearer rings win.
        for (int ring = 1; ring <= 30; ring++)
            for (int k = 0; k < 16; k++)
            {
                float a = k * MathF.PI / 8;
                Vector2 q = p + new Vector2(MathF.Sin(a), -MathF.Cos(a)) * (0.1f * ring);
                if (!Ok(q)) continue;
                log.Add(F($"({want.X:0.00}, {want.Y:0.00}) は物に当たるので ({q.X:0.00}, {q.Y:0.00}) に立つ"));
                return q;
            }
        // If every ring is blocked, the clamped point is returned unchanged and nothing is logged.
        return p;
    }

    /// <summary>「物の鍵/目印の名前」の座る指定から、腰と足の位置・向きを返す（見つからないとき null）。</summary>
    private static SeatInfo? SeatOf(string sitRef, Input input, float scale, List<string> notes)
    {
        // The reference must contain exactly one slash, for example "chair/seat"; otherwise a note
        // is added and null is returned.
        string[] parts = sitRef.Split('/');
        if (parts.Length != 2) { notes.Add($"座る指定「{sitRef}」は「物の鍵/目印の名前」"); return null; }
        var prop = input.Props.FirstOrDefault(x => x.Key == parts[0]);
        if (prop == null || !prop.Anchors.TryGetValue(parts[1], out Vector3 a))
        { notes.Add($"座る指定「{sitRef}」：物か目印が無い"); return null; }
        float yaw = prop.SitYawDeg;
        Vector2 f = Facing(yaw);
        // The hip is set HipBackCm (converted to metres) from the anchor's X/Z along the sitting
        // direction. The feet go a further scaled distance the same way.
        Vector2 hip = new Vector2(a.X, a.Z) + f * (input.HipBackCm / 100f);
        Vector2 feet = hip + f * (SitFeetForwardM165 * scale);
        return new SeatInfo(prop.Key, parts[1], hip, feet, yaw, a);
    }

    /// <summary>座った位置から机に手が置けるかを見て、手を置く座り姿勢（置けないとき null）と理由を返す。</summary>
    private static (string? Pose, string Why) DeskHand(SeatInfo seat, string deskKey, Input input, float scale)
    {
        var desk = input.Props.FirstOrDefault(x => x.Key == deskKey);
        if (desk == null)
            return (null, $"机「{deskKey}」がセットに無い");
        // A "top" anchor's height overrides the prop's TopM.
        float top = desk.Anchors.TryGetValue("top", out Vector3 topAnchor) ? topAnchor.Y : desk.TopM;
        float hand = DeskTopM * scale;
        // The hand height expected from body scale must be within tolerance of the desk top. The
        // message says "floats" when the hand would be higher and "sinks" when lower.
        if (Math.Abs(hand - top) > DeskTopToleranceM)
            return (null, F($"手の高さの見込み {hand:0.000}m（{DeskTopM:0.00}m×身長の比 {scale:0.000}）が天板の高さ {top:0.000}m から {DeskTopToleranceM * 100:0}cm より離れている（{(hand > top ? "浮く" : "沈む")}）"));
        Vector2 seatPos = new(seat.SeatW.X, seat.SeatW.Z);
        Vector2 f = Facing(seat.Yaw);
        // side is the facing vector rotated +90°, so sign +1 offsets toward the left-hand pose.
        Vector2 side = new(-f.Y, f.X);
        string why = "";
        // The left hand is tried first. The first hand whose centre lies at least DeskHandMarginM
        // inside the footprint wins, and why records every hand tried.
        foreach ((string pose, float sign) in new[] { ("pose_sit_desk_l", 1f), ("tmp_pose_sit_desk_r", -1f) })
        {
            Vector2 handPos = seatPos + side * (DeskHandFromSeat165.X * scale * sign) + f * (DeskHandFromSeat165.Y * scale);
            float depth = InsideDepth(handPos, desk.Footprint);
            string which = sign > 0 ? "左" : "右";
            why += F($"{which}手の中心 ({handPos.X:0.000}, {handPos.Y:0.000}) は天板の縁から {depth * 100:+0.0;-0.0}cm／");
            if (depth >= DeskHandMarginM)
                return (pose, why + F($"{which}手を置く（{pose}）"));
        }
        return (null, why + F($"どちらの手も天板の縁から {DeskHandMarginM * 100:0}cm 内に入らない（届かない）"));
    }

    /// <summary>座り姿勢に合う、座る途中の姿勢の名前。</summary>
    private static string MidPoseFor(string seatedPose) => seatedPose switch
    {
        "pose_sit_desk_l" => "tmp_sit_mid_desk_l",
        "tmp_pose_sit_desk_r" => "tmp_sit_mid_desk_r",
        _ => "tmp_sit_mid",
    };

    /// <summary>歩きの終わりでの、歩く振りの位相（0〜1）。</summary>
    public static double WalkEndPhase(Walk w)
    {
        // Phase is the start phase plus elapsed clip time over the cycle length. For example,
        // Phase0 0.25, 2 s, speed 1 and a 1.2 s cycle gives 1.917, wrapped to 0.917.
        double p = w.Phase0 + (w.End - w.Start) * w.ClipSpeed / w.Cycle.LengthS;
        double q = p - Math.Floor(p);
        // Fractions above 0.98 are treated as the cycle's start.
        return q > 0.98 ? 0 : q;                            // 周期の終わりは 0 と同じ位置
    }

    /// <summary>向きを変えるのにかかる時間（秒）。</summary>
    private static double TurnTime(float from, float to, double mps)
        => Math.Max(0.35, Math.Abs(DeltaYaw(from, to)) / TurnRate(mps));

    /// <summary>二つの位相が一周の上で近いか。</summary>
    private static bool PhaseNear(double a, double b)
    {
        // The distance wraps around the cycle: 0.99 and 0.005 give 0.985, and 1 − 0.985 = 0.015
        // counts as near.
        double d = Math.Abs(a - b);
        return Math.Min(d, 1 - d) < 0.02;
    }

    /// <summary>道に沿って歩く区間を足し、歩き終わる時刻を返す。
    /// はじめの区間の向きが今の向きと 45° を超えて違うときは、先に向きを変える
    /// （回ってそのまま歩き出せる振りがあり、最初の道が足りればそれを使う）。
    /// </summary>
    private static double AddWalk(Timeline tl, Track track, Vector2[] path, double start, double mps, string speedName,
        float yawBefore, WalkCycle walk, List<string> log, string label, Input input, float? nextYaw = null,
        IReadOnlyList<double>? endPhases = null)
    {
        // Explicit end phases win. Otherwise, a sharp final arrival prefers the start phase of a
        // walk-to-stand turn clip turning the same way.
        IReadOnlyList<double>? prefer = endPhases;
        if (prefer == null && nextYaw.HasValue)
        {
            float yaw2 = nextYaw.Value;
            if (path.Length >= 2)
            {
                float inYaw = DeltaYaw(YawOf(path[^1] - path[^2]), yaw2);
                if (Math.Abs(inYaw) >= TurnClipMinDeg)
                {
                    var sw = input.Turns?.FirstOrDefault(c => c.FromWalk && !c.ToWalk && Math.Sign(c.AngleDeg) == Math.Sign(inYaw));
                    if (sw != null)
                        prefer = [sw.StartPhase];
                }
            }
        }
        // The path needs at least two points; the walk direction comes from its first segment.
        float walkYaw = YawOf(path[1] - path[0]);
        bool sharp = Math.Abs(DeltaYaw(yawBefore, walkYaw)) > 45f;
        TurnClip? goClip = null;
        double clipSpeed = 1;
        double phase0 = 0;
        Vector2[] route = path;
        if (sharp)
        {
            var plan = PredictGoTurn(tl, track, start, yawBefore, walkYaw, speedName, input);
            if (plan != null && plan.EndSpeedMps > 0)
            {
                // A walk-off turn is used only when the first segment exceeds the clip's travel
                // plus GoMinRestM. The path start then moves forward by that travel.
                if (Vector2.Distance(path[0], path[1]) > plan.TravelEnd + GoMinRestM)
                {
                    Vector2[] shifted = new[] { path[0] + Facing(walkYaw) * (float)plan.TravelEnd }.Concat(path.Skip(1)).ToArray();
                    // This fit only supplies the cycle's speed at the turn's end phase; walk and
                    // prefer are passed by ref and may change.
                    WalkCycle cyc = FitWalkCycle(shifted, plan.EndPhase, ref walk, ref prefer).Item1;
                    double ratio = mps / cyc.SpeedMps;
                    double walkEndSpeed = cyc.SlopeAt(plan.EndPhase) * cyc.DistanceM * ratio / cyc.LengthS;
                    double nominal = TurnClipSpeed(speedName);
                    // Clip speed is set so the turn ends at walking speed, clamped to ±15% of
                    // nominal. For example, 1.2 over 1.0 with nominal 1 clamps to 1.15, giving a
                    // logged mismatch of ×1.04.
                    clipSpeed = Math.Clamp(walkEndSpeed / plan.EndSpeedMps, nominal * 0.85, nominal * 1.15);
                    goClip = plan;
                    phase0 = plan.EndPhase;
                    route = shifted;
                    double mismatch = walkEndSpeed / (plan.EndSpeedMps * clipSpeed);
                    if (Math.Abs(mismatch - 1) > 0.01)
                        log.Add(F($"  回ってそのまま歩き出す：振りの終わりの速さ {plan.EndSpeedMps * clipSpeed:0.00}m/秒 → 歩き {walkEndSpeed:0.00}m/秒（×{mismatch:0.00}）"));
                }
                else
                {
                    log.Add(F($"  回ってそのまま歩き出す振り {plan.Motion} は使わない（最初の道 {Vector2.Distance(path[0], path[1]):0.00}m が、振りが運ぶ {plan.TravelEnd:0.00}m＋{GoMinRestM:0.0}m より短い）"));
                }
            }
        }
        (WalkCycle cycle, string cycleNote) = FitWalkCycle(route, phase0, ref walk, ref prefer);
        walk = cycle;
        double clipRatio = mps / walk.SpeedMps;
        if (sharp)
        {
            start = AddTurn(tl, track, start, path[0], yawBefore, walkYaw, mps, speedName, input, log, "歩く向きへ", goClip != null, clipSpeed);
            yawBefore = walkYaw;
            // This relies on AddTurn appending its Turn as the last segment.
            var lastTurn = tl.Segs.LastOrDefault() as Turn;
            if (goClip != null)
            {
                if (lastTurn?.Clip == null || lastTurn.Clip.Motion != goClip.Motion)
                    log.Add(F($"  注：見込んだ振り {goClip.Motion} と違う振りが選ばれた"));
            }
            else if (lastTurn?.Clip != null && lastTurn.Clip.TailS > 0)
            {
                // Without a walk-off clip, the walk starts during the turn's settling tail, scaled
                // by clip speed: 0.3 s at ×1.5 starts 0.2 s early.
                double tail = lastTurn.Clip.TailS / lastTurn.ClipSpeed;
                start -= tail;
                log.Add(F($"  回りの終わりの {tail:0.00} 秒（腰が落ち着く間）から歩き出す"));
            }
        }
        // End is placed as 0 and then filled in from the time at the full path length.
        var w = new Walk(start, 0, route, mps, clipRatio, walk, yawBefore, speedName, phase0, goClip != null);
        double end = w.TimeAtDistance(w.Length);
        w = w with { End = end };
        tl.Segs.Add(w);
        // Blend-in is 0.15 s, or 0.04 s when continuing from a turn. The clip offset of phase0 ×
        // LengthS keeps the stride continuous.
        track.Clip(start, walk.Motion, clipRatio, goClip == null ? 0.15 : 0.04, phase0 * walk.LengthS);
        track.Pose(end + w.BlendOut - 0.003, "pose_stand", w.BlendOut);
        // One step is taken as half a cycle's distance: 3.0 m with a 1.5 m cycle gives about 4
        // steps.
        int steps = (int)Math.Round(w.Length / (walk.DistanceM / 2));
        log.Add(F($"{start:0.00}〜{end:0.00} 秒 歩く（{speedName} {mps:0.00}m/秒・歩きの振りの速さ {clipRatio:0.00} 倍{cycleNote}{(goClip != null ? F($"・回りから続けて位相 {phase0:0.0} から") : "")}）{label}：道 {w.Length:0.00}m・約 {steps} 歩・折れ線 ")
            + string.Join("→", route.Select(p => F($"({p.X:0.00}, {p.Y:0.00})"))));
        // The returned time includes the blend-out, so the next action starts after the stand pose
        // settles.
        return end + w.BlendOut;
    }

    /// <summary>扉の開け閉めの出来事を時刻順に並べて、扉の動きと目印の時刻を足す。</summary>
    private static void BuildSwings(Timeline tl, List<(string Key, double Start, double End, DoorInfo Door, IReadOnlyList<double>? Table)> events,
        Dictionary<string, double>? markers, List<string> notes, List<string> log)
    {
        // Counts swings per door and direction, so repeated markers get a numeric suffix.
        var seen = new Dictionary<string, int>(StringComparer.Ordinal);
        // Sorting by start time lets DoorAngle see earlier swings already added to tl.Swings; key
        // breaks ties deterministically.
        foreach (var e in events.OrderBy(e => e.Start).ThenBy(e => e.Key, StringComparer.Ordinal))
        {
            // An event's End holds the target angle in degrees.
            double angle = tl.DoorAngle(e.Key, e.Start), target = e.End;
            if (Math.Abs(target - angle) < 0.05)
            {
                notes.Add(F($"扉「{e.Key}」の {e.Start:0.00} 秒の{(target > 0 ? "開く" : "閉まる")}は、もう {angle:0.#}° なので何もしない"));
                continue;
            }
            bool closing = target < angle;
            // Duration scales with the share of a full swing, clamped to 0.25–1. For example,
            // OpenS 1.2 and OpenDeg 90 give 0.6 s for a 45° swing and 0.3 s for 10°.
            double dt = (closing ? e.Door.CloseS : e.Door.OpenS) * Math.Clamp(Math.Abs(target - angle) / e.Door.OpenDeg, 0.25, 1);
            bool hasTable = e.Table != null && e.Table.Count > 1;
            // A handle table is sampled at 30 per second: 31 points take 1.0 s.
            if (hasTable)
                dt = (e.Table!.Count - 1) / 30.0;
            var sw = new DoorSwing(e.Key, e.Start, dt, angle, target, closing ? DoorClosePeak : DoorOpenPeak, closing)
            { Table = hasTable ? e.Table : null };
            tl.Swings.Add(sw);
            string kind = closing ? "close" : "open";
            // The first "open" marker is "key/open", the second "key/open2", and so on.
            int k = seen[e.Key + kind] = seen.GetValueOrDefault(e.Key + kind) + 1;
            string num = k == 1 ? "" : k.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // markers is dereferenced whenever an event produces a swing, so callers passing
            // events must pass a dictionary.
            markers![e.Key + "/" + kind + num] = e.Start; markers[e.Key + "/" + (closing ? "closed" : "opened") + num] = e.Start + dt;
            log.Add(sw.ByHand
                ? F($"{e.Start:0.00}〜{e.Start + dt:0.00} 秒 扉 {e.Key} を手で{(closing ? "閉める" : "開ける")} {angle:0.#}° → {target:0.#}°（{dt:0.00} 秒・振りの取っ手の道から {e.Table!.Count} 点）")
                : F($"{e.Start:0.00}〜{e.Start + dt:0.00} 秒 扉 {e.Key} が{(closing ? "閉まる" : "開く")} {angle:0.#}° → {target:0.#}°（{dt:0.00} 秒・速さの山 {sw.Peak:0.00}・最大 {2 * Math.Abs(target - angle) / dt:0}°/秒）"));
        }
    }

    /// <summary>指定の時刻までに倒れてまだ起き上がっていない物の形を、よける物に足す。</summary>
    private static void PendingFalls(Timeline tl, double until, Input input, List<Vector2[]> extra, List<string> log)
    {
        foreach (Fall f in tl.Falls)
        {
            // Only falls started by the given time and not yet risen by then are kept.
            if (f.Start > until) continue;
            if (f.RiseEnd is double rise && rise <= until) continue;
            var prop = input.Props.FirstOrDefault(p => p.Key == f.PropKey);
            if (prop == null) continue;
            Vector2[] foot = FallenFootprint(prop, f);
            // Exact vertex-sequence matching stops repeated calls from adding the same fallen
            // footprint twice.
            if (!extra.Any(e => e.AsSpan().SequenceEqual(foot)))
                extra.Add(foot);
        }
    }
}
