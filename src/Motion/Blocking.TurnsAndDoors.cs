/*
 * Builds the turn and door-passage parts of a motion timeline from JSON place data and the clip
 * tables in Input. AddTurn appends Turn or Hold segments to tl.Segs and matching clip items to the
 * track. To overlap a turn with the end of a walk or a stand-up, it may first remove the track's
 * trailing pose_stand item or a short Hold. PredictGoTurn makes a similar clip choice without
 * changing anything. DoorPlan decides push or pull and the hand; its DoorPlanInfo then feeds
 * DoorApproach, HandCloseClip, CloseClipFor and FlowClips. Unusable input is reported as text in
 * the notes or log lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text.Json.Nodes;

namespace NorroRia.Motion
{
    /// <summary>
    /// ロケーション上の人・物・扉の配置から、動きの設計図（タイムライン）を組む純粋ロジック。
    /// </summary>
    public static partial class Blocking
    {
        // ---------------------------------------------------------------
        // 立ち位置
        // ---------------------------------------------------------------

        /// <summary>役の place から立ち位置と向きを読む。座っている役は null。</summary>
        private static (Vector2 pos, float yaw)? ReadPlace(JsonObject actor)
        {
            var place = actor?["place"] as JsonObject;
            // A missing place and a seated place both give null, so callers can tell "no standing
            // position" apart from a real spot.
            if (place == null || place.ContainsKey("sit")) return null;
            float yaw = place["yaw_deg"] is JsonValue yv ? (float)yv.GetValue<double>() : 0f;
            // outside and stand keep the yaw but always report the origin as the position, even if
            // at_m is present.
            if (place.ContainsKey("outside") || place.ContainsKey("stand")) return (Vector2.Zero, yaw);
            var at = place["at_m"] as JsonArray;
            // at_m is used only with exactly two entries (x, y); any other length falls back to
            // the origin.
            var pos = at != null && at.Count == 2
                ? new Vector2((float)at[0].GetValue<double>(), (float)at[1].GetValue<double>())
                : Vector2.Zero;
            return (pos, yaw);
        }

        // ---------------------------------------------------------------
        // 向き変え
        //   角度の表から一番近い振りを選び、歩き終わり・立ち終わりにつなげられるなら
        //   止まらずに回す。振りが無い・角度が小さいときは立ち姿のまま回る。
        // ---------------------------------------------------------------

        private static double AddTurn(Timeline tl, Track track, double start, Vector2 pos, float from, float to,
            double mps, string speedName, Input input, List<string> log, string why, bool go = false, double goSpeed = 1.0)
        {
            float delta = DeltaYaw(from, to);
            // Candidate clips must turn the same way as delta and must not start from a walk. With
            // go set, they must also end in a walk at the requested speed name; otherwise they
            // must end standing.
            var standing = input.Turns?
                .Where(c => Math.Sign(c.AngleDeg) == Math.Sign(delta) && !c.FromWalk && c.ToWalk == go && (!go || c.GoSpeedName == speedName))
                .ToList();

            // Too small a turn, or no candidates, gives a clip-less Turn whose length comes from
            // TurnTime, so the body rotates in its standing pose.
            if (Math.Abs(delta) < TurnClipMinDeg || standing == null || standing.Count == 0)
            {
                double dur = TurnTime(from, to, mps);
                tl.Segs.Add(new Turn(start, start + dur, pos, from, to, null, 1.0, 1.0, null));
                log.Add(F($"{start:0.00}〜{start + dur:0.00} 秒 回る {from:0.#}° → {to:0.#}°（{why}・立ち姿のまま{(Math.Abs(delta) < TurnClipMinDeg ? $"、{TurnClipMinDeg:0}° 未満" : "、回る振りが無い")}）"));
                return start + dur;
            }

            var clip = NearestTurn(standing, delta);
            // The clip is stretched to the wanted angle; for example, delta 60° on a 90° clip
            // gives scale 0.667.
            double scale = delta / clip.AngleDeg;
            double speed = go ? goSpeed : TurnClipSpeed(speedName);
            double len = clip.LengthS / speed;
            string goNote = go
                ? F($"・そのまま歩き出す（終わりは歩きの位相 {clip.EndPhase:0.0}、立ち位置を {clip.TravelEnd:0.00}m 前へ）")
                : "";

            // Overlapping is only tried when the clip has a lead-in before the feet move and the
            // track's last item is the stand pose left by a walk or stand-up.
            if (clip.LeadS > 0.0 && track.Items.Count > 0 && track.Items[^1]["motion"]?.GetValue<string>() == "pose_stand")
            {
                double poseAt = track.Items[^1]["at"].GetValue<double>();
                double poseBlend = track.Items[^1]["blend_s"].GetValue<double>();
                var segs = tl.Segs;

                // 立ち姿の短い待ちが挟まっていれば、その手前の区間を見る
                bool shortHold = segs.Count >= 2 && segs[^1] is Hold hold && !hold.Seated
                    && Math.Abs(hold.End - start) < 1e-6 && Math.Abs(hold.Start - poseAt) < 0.001
                    && start - poseAt <= 0.101;
                var prev = shortHold ? segs[^2] : segs.LastOrDefault();

                string after = null;
                if (prev is Walk w)
                {
                    // A walk counts as just ended when its blend-out finishes exactly at start and
                    // the pose item sits 0.003 s before that point; a short hold in between rules
                    // this case out.
                    if (!shortHold && Math.Abs(w.End + w.BlendOut - start) < 1e-6
                        && Math.Abs(w.End + w.BlendOut - 0.003 - poseAt) < 0.001)
                        after = "歩き終わり";
                }
                else if (prev is Transition tr && !tr.SitDown && Math.Abs(tr.End - poseAt) < 0.001
                    && (shortHold ? Math.Abs(tr.End - segs[^1].Start) < 1e-6 : Math.Abs(tr.End - start) < 1e-6))
                {
                    after = "立ち終わり";
                }

                // 歩きの位相が合う「歩きから回る」振りがあれば止まらずに回す
                if (after == "歩き終わり" && segs[^1] is Walk lastWalk)
                {
                    // The phase of the walk's last step picks from-walk clips whose start phase
                    // lines up, so the feet carry on without a stop.
                    double ph = WalkEndPhase(lastWalk);
                    var fromWalk = input.Turns?
                        .Where(c => c.FromWalk && c.ToWalk == go && (!go || c.GoSpeedName == speedName)
                            && Math.Sign(c.AngleDeg) == Math.Sign(delta) && PhaseNear(c.StartPhase, ph))
                        .ToList();
                    if (fromWalk != null && fromWalk.Count > 0)
                    {
                        var wc = NearestTurn(fromWalk, delta);
                        if (go)
                            goNote = F($"・そのまま歩き出す（終わりは歩きの位相 {wc.EndPhase:0.0}、立ち位置を {wc.TravelEnd:0.00}m 前へ）");
                        double wScale = delta / wc.AngleDeg;
                        double wLen = wc.LengthS / speed;
                        // The stand pose is dropped and the clip starts where that pose's blend
                        // began (poseAt − poseBlend), so the turn replaces the settle into
                        // standing.
                        track.Items.RemoveAt(track.Items.Count - 1);
                        double ws = poseAt - poseBlend;
                        double we = ws + wLen;
                        // Unlike the later branches, the segment itself begins at ws rather than
                        // start.
                        tl.Segs.Add(new Turn(ws, we, pos, from, to, wc, speed, wScale, ws));
                        track.Once(ws, wc.Motion, speed, 0.04);
                        log.Add(F($"{ws:0.00}〜{we:0.00} 秒 回る {from:0.#}° → {to:0.#}°（{why}・歩き終わり（位相 {ph:0.00}）から止まらずに・{wc.Motion} を {speed:0.00} 倍・{wc.Steps} 歩・角度の表 ×{wScale:0.000}{goNote}）"));
                        return we;
                    }
                }

                // This needs the clip's scaled lead-in to cover the pose blend, so the feet only
                // move once the walk has blended out. For example, poseAt 5.003, blend 0.25 and
                // lead 0.3 s at speed 1 give ts 4.753 and feet from 5.053.
                if (after == "歩き終わり" && clip.LeadS / speed >= poseBlend - 1e-6)
                {
                    track.Items.RemoveAt(track.Items.Count - 1);
                    double ts = poseAt - poseBlend;
                    double te = ts + len;
                    tl.Segs.Add(new Turn(start, te, pos, from, to, clip, speed, scale, ts));
                    track.Once(ts, clip.Motion, speed, poseBlend);
                    log.Add(F($"{ts:0.00}〜{te:0.00} 秒 回る {from:0.#}° → {to:0.#}°（{why}・{after}のつなぎ {poseBlend:0.00} 秒から・{clip.Motion} を {speed:0.00} 倍・{clip.Steps} 歩・足は {ts + clip.LeadS / speed:0.00} 秒から・角度の表 ×{scale:0.000}{goNote}）"));
                    return te;
                }

                if (after == "立ち終わり")
                {
                    // The short hold is absorbed: the turn segment starts where the hold did, and
                    // the hold segment is removed.
                    if (shortHold)
                    {
                        start = segs[^1].Start;
                        segs.RemoveAt(segs.Count - 1);
                    }
                    // After a stand-up the pose item is kept, and the clip starts 0.002 s after it
                    // with a fixed 0.05 s blend.
                    double ts = poseAt + 0.002;
                    double te = ts + len;
                    tl.Segs.Add(new Turn(start, te, pos, from, to, clip, speed, scale, ts));
                    track.Once(ts, clip.Motion, speed, 0.05);
                    log.Add(F($"{ts:0.00}〜{te:0.00} 秒 回る {from:0.#}° → {to:0.#}°（{why}・{after}から続けて・{clip.Motion} を {speed:0.00} 倍・{clip.Steps} 歩・足は {ts + clip.LeadS / speed:0.00} 秒から・角度の表 ×{scale:0.000}{goNote}）"));
                    return te;
                }
            }

            // When the track already has an item at or after start, a standing Hold of GoMinRestM
            // is added first so the clip begins after that item.
            if (track.LastAt >= start - 1e-6)
            {
                tl.Segs.Add(new Hold(start, start + GoMinRestM, pos, from, false));
                start += GoMinRestM;
            }
            tl.Segs.Add(new Turn(start, start + len, pos, from, to, clip, speed, scale, null));
            track.Once(start, clip.Motion, speed, 0.05);
            log.Add(F($"{start:0.00}〜{start + len:0.00} 秒 回る {from:0.#}° → {to:0.#}°（{why}・{clip.Motion} を {speed:0.00} 倍・{clip.Steps} 歩{(clip.LeadS > 0.0 ? F($"・足は {start + clip.LeadS / speed:0.00} 秒から") : "")}・角度の表 ×{scale:0.000}{goNote}）"));
            return start + len;
        }

        /// <summary>角度の比が一番 1 に近い振り（同じなら角度の小さい方）。</summary>
        private static TurnClip NearestTurn(IEnumerable<TurnClip> clips, float delta)
        {
            // Ranking uses the absolute log of the angle ratio, so being twice as large and half
            // as large count the same. For delta 60°, clips of 45° (0.29) and 90° (0.41) give the
            // 45° one; ties go to the smaller angle. First() needs a non-empty sequence, which
            // every caller here ensures.
            return clips
                .OrderBy(c => Math.Abs(Math.Log(Math.Abs(delta) / Math.Abs(c.AngleDeg))))
                .ThenBy(c => Math.Abs(c.AngleDeg))
                .First();
        }

        /// <summary>回ってそのまま歩き出すときに使う振りを、置く前に見積もる。</summary>
        private static TurnClip PredictGoTurn(Timeline tl, Track track, double start, float from, float to, string speedName, Input input)
        {
            float delta = DeltaYaw(from, to);
            // Null means no turn clip is expected: the turn is too small, the table is missing, or
            // (below) no standing go clip matches.
            if (Math.Abs(delta) < TurnClipMinDeg || input.Turns == null) return null;

            var standing = input.Turns
                .Where(c => c.ToWalk && !c.FromWalk && c.GoSpeedName == speedName && Math.Sign(c.AngleDeg) == Math.Sign(delta))
                .ToList();
            if (standing.Count == 0) return null;

            // Checks that the last segment is a walk whose blend-out ends at start, with the stand
            // pose placed 0.003 s before that point; only then are phase-matched from-walk clips
            // preferred.
            if (NearestTurn(standing, delta).LeadS > 0.0
                && track.Items.Count > 0 && track.Items[^1]["motion"]?.GetValue<string>() == "pose_stand"
                && tl.Segs.LastOrDefault() is Walk walk && Math.Abs(walk.End + walk.BlendOut - start) < 1e-6
                && Math.Abs(walk.End + walk.BlendOut - 0.003 - track.Items[^1]["at"].GetValue<double>()) < 0.001)
            {
                double ph = WalkEndPhase(walk);
                var fromWalk = input.Turns
                    .Where(c => c.ToWalk && c.FromWalk && c.GoSpeedName == speedName
                        && Math.Sign(c.AngleDeg) == Math.Sign(delta) && PhaseNear(c.StartPhase, ph))
                    .ToList();
                if (fromWalk.Count > 0) return NearestTurn(fromWalk, delta);
            }
            return NearestTurn(standing, delta);
        }

        // ---------------------------------------------------------------
        // 扉を通る
        //   押すか引くかは今いる側から決め（via で指定もできる）、取っ手の側の手で開ける。
        // ---------------------------------------------------------------

        private static DoorPlanInfo DoorPlan(JsonObject mv, Vector2 pos, Input input, List<string> notes)
        {
            string key = mv["door"]?.GetValue<string>() ?? "";
            var door = input.Doors?.FirstOrDefault(d => d.Key == key);
            // A door is usable only with a pivot, free edge and swing direction; without one, the
            // move is dropped and a note says so.
            if (door == null || !door.Pivot.HasValue || !door.FreeEdge.HasValue || !door.SwingDir.HasValue)
            {
                notes.Add("扉「" + key + "」がセットに無い（扉を通る項目を外す）");
                return null;
            }

            // This is the signed distance along the swing direction from the pivot. A negative
            // value means standing on the side the door swings away from, which gives push; zero
            // or positive gives pull.
            double side = Vector2.Dot(pos - door.Pivot.Value, door.SwingDir.Value);
            string via = mv["via"]?.GetValue<string>();
            // An unrecognised via value is reported and ignored, so the side test decides instead.
            if (via != null && via != "push" && via != "pull")
            {
                notes.Add($"扉「{key}」の via「{via}」は push か pull（今いる側から決める）");
                via = null;
            }
            string kind = via ?? (side < 0.0 ? "push" : "pull");
            string why = via == null
                ? F($"今いる側（扉の座標 n {side:+0.00;-0.00}m）から{(kind == "push" ? "押す" : "引く")}")
                : "via " + via;

            // A push faces along the swing direction and a pull faces against it. The hand comes
            // from the sign of AlongA projected on the direction 90° from that facing.
            float yaw = YawOf(kind == "push" ? door.SwingDir.Value : -door.SwingDir.Value);
            string hand = Vector2.Dot(door.AlongA, Facing(yaw + 90f)) > 0f ? "r" : "l";
            why += hand == "r" ? "・取っ手が右なので右手" : "・取っ手が左なので左手";

            var reach = input.DoorClips?.FirstOrDefault(c => c.Kind == "reach" && c.Hand == hand);
            var pass = input.DoorClips?.FirstOrDefault(c => c.Kind == kind && c.Hand == hand);
            // Both the reach clip and the pass clip for that hand are required; without either,
            // the move is dropped.
            if (reach == null || pass == null)
            {
                notes.Add($"扉の動き door_reach_{hand}・door_{kind}_{hand} が無い（扉を通る項目を外す）");
                return null;
            }
            // Mismatched item or opening timing only adds a note; the plan still goes ahead with
            // the clip as it is.
            if (pass.ItemId.Length > 0 && door.ItemId.Length > 0 && pass.ItemId != door.ItemId)
                notes.Add($"扉の動き {pass.Motion} は品目 {pass.ItemId} の寸法で作ってある（この扉は {door.ItemId}。手が取っ手からずれる）");
            if (Math.Abs(pass.OpenS - door.OpenS) > 0.001 || Math.Abs(pass.OpenDeg - door.OpenDeg) > 0.001)
                notes.Add(F($"扉の動き {pass.Motion} は開く {pass.OpenDeg:0.#}° を {pass.OpenS:0.00} 秒で作ってある（品目は {door.OpenDeg:0.#}° を {door.OpenS:0.00} 秒。手が取っ手からずれる。make_door_motions.py で作り直す）"));

            // The pass clip's start point, given in the door's along/normal coordinates, is mapped
            // to the floor to give the standing spot in front of the door.
            var startAt = door.ToFloor(pass.StartA, pass.StartN, 0.0);
            return new DoorPlanInfo(door, reach, pass, startAt, yaw, why);
        }

        /// <summary>扉の前の立ち位置までの道。正面と斜め（±30°・±60°）から入る道を比べて短い方。</summary>
        private static (Vector2[] path, string why) DoorApproach(Vector2 pos, DoorPlanInfo dp, List<Vector2[]> all,
            Input input, Timeline tl, double t, List<string> log)
        {
            var back = -Facing(dp.Yaw);
            // A start within 0.5 m whose straight line clears every obstacle (grown by 0.224) is
            // walked directly.
            if (Vector2.Distance(pos, dp.P) <= 0.5f && !all.Any(o => SegmentHits(pos, dp.P, Inflate(o, 0.224f))))
                return (new[] { pos, dp.P }, "近いのでまっすぐ");

            Vector2[] best = null;
            double bestLen = double.MaxValue;
            string bestWhy = "";
            List<string> bestLog = null;
            foreach (int deg in new[] { 0, 30, -30, 60, -60 })
            {
                // Each candidate entry point lies ApproachLegM behind the door spot, with the
                // backward direction turned by the listed angle.
                var q = dp.P + Rotate(back, deg) * ApproachLegM;
                // A candidate is skipped if it is off the floor, inside an obstacle grown by the
                // body radius, or if its last leg to the door spot hits an obstacle.
                if (!InFloor(q, input, 0f)
                    || all.Any(o => Inside(q, Inflate(o, BodyRadiusM)))
                    || all.Any(o => SegmentHits(q, dp.P, Inflate(o, 0.224f))))
                    continue;

                var routeLog = new List<string>();
                var route = RouteFrom(pos, q, all, input, routeLog, tl, t);
                // RouteFrom reports failure only through its log text, so that prefix is what
                // marks a route as unusable.
                if (routeLog.Any(l => l.StartsWith("道が見つからない", StringComparison.Ordinal))) continue;

                // Each degree off the door's front adds 0.004 to the cost, so 60° costs 0.24 more.
                // A 30° route of 2.85 (+0.12 = 2.97) still beats a straight-on route of 3.0.
                double len = PathLength(route) + ApproachLegM + Math.Abs(deg) * 0.004;
                if (len < bestLen)
                {
                    bestLen = len;
                    best = route.Append(dp.P).ToArray();
                    bestWhy = F($"扉の正面から {deg:+0;-0}° の向きで入る");
                    bestLog = routeLog;
                }
            }

            if (best == null)
                return (new[] { pos, dp.P }, "道が見つからないので、まっすぐ（物を通り抜けるかもしれない）");
            // Only the winning route's log lines are kept; logs from rejected candidates are
            // dropped.
            log.AddRange(bestLog);
            return (best, bestWhy);
        }

        /// <summary>通ったあと手で閉める振り。無ければ扉が自分で閉まる。</summary>
        private static DoorClip HandCloseClip(DoorPlanInfo dp, Input input, List<string> notes, string id)
        {
            var close = CloseClipFor(dp.Pass, dp.Door, input);
            if (close == null)
            {
                notes.Add($"{id}：手で閉める振り（close_{dp.Pass.PassKind}・{dp.Pass.Motion} の続き）が無いので、扉が自分で閉まる");
                return null;
            }
            // Mismatches only add notes; the close clip is still returned and used.
            if (close.ItemId.Length > 0 && dp.Door.ItemId.Length > 0 && close.ItemId != dp.Door.ItemId)
                notes.Add($"{id}：閉める振り {close.Motion} は品目 {close.ItemId} の寸法で作ってある（この扉は {dp.Door.ItemId}。手が取っ手からずれる）");
            if (Math.Abs(close.OpenDeg - dp.Door.OpenDeg) > 0.001)
                notes.Add(F($"{id}：閉める振り {close.Motion} は開いた {close.OpenDeg:0.#}° から作ってある（品目は {dp.Door.OpenDeg:0.#}°。手が取っ手からずれる）"));
            return close;
        }

        /// <summary>通る振りの続きに合う閉める振り（その振り専用を先に、無ければ汎用）。</summary>
        private static DoorClip CloseClipFor(DoorClip pass, DoorInfo door, Input input)
        {
            string kind = "close_" + pass.PassKind;
            // The facing here is the reverse of the one DoorPlan uses for the same kind. Clips are
            // matched on which side of that facing the door's free edge lies. SwingDir must be
            // set, as DoorPlan has already checked.
            float yaw = YawOf(pass.PassKind == "push" ? -door.SwingDir.Value : door.SwingDir.Value);
            bool freeRight = Vector2.Dot(door.AlongA, Facing(yaw + 90f)) > 0f;
            var closes = input.DoorClips?
                .Where(c => c.Kind == kind && c.FreeEdgeRight == freeRight)
                .ToList() ?? new List<DoorClip>();
            // A close clip made to follow this exact pass motion wins; otherwise any clip with no
            // AfterPassMotion is used; otherwise null.
            return closes.FirstOrDefault(c => c.AfterPassMotion == pass.Motion)
                ?? closes.FirstOrDefault(c => c.AfterPassMotion == null);
        }

        /// <summary>歩いたまま扉を通る振り（閉める振りが揃うものだけ。止まってからの振りを先に）。</summary>
        private static List<DoorClip> FlowClips(DoorPlanInfo dp, Input input)
        {
            // Unlike DoorPlan, the opening angle must match exactly here. Only clips that have a
            // fitting close clip are kept.
            return input.DoorClips?
                .Where(c => c.IsFlow && c.PassKind == dp.Pass.PassKind && c.Hand == dp.Pass.Hand
                    && (c.ItemId.Length == 0 || dp.Door.ItemId.Length == 0 || c.ItemId == dp.Door.ItemId)
                    && Math.Abs(c.OpenDeg - dp.Door.OpenDeg) < 0.001
                    && CloseClipFor(c, dp.Door, input) != null)
                .OrderBy(c => c.FromWalk != false ? 1 : 0)
                .ThenBy(c => c.StartPhase)
                .ToList() ?? new List<DoorClip>();
        }
    }
}
