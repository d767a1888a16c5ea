/*
 * Parses the scene JSON, which may contain comments and trailing commas, and plans the first
 * actor's blocking into a timeline, adding prop events and door swings to it. From those swings it
 * places open, close and closed door sounds, applying any door_sounds overrides. It then pins
 * queued audio items to resolved seconds and turns gaze targets into absolute point_m coordinates.
 * Notes, log lines and named time marks collect in shared lists through every stage, so later
 * stages can read marks set by earlier ones.
 */
using System.Globalization;
using System.Numerics;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorroRia.Motion;

public static partial class Blocking
{
    public static Result Plan(string json, Input input)
    {
        var notes = new List<string>();
        var log = new List<string>();
        // Marks produced during planning; they are written into the output's "markers" object and
        // also returned in the Result.
        var markers = new Dictionary<string, double>(StringComparer.Ordinal);
        var root = JsonNode.Parse(json, null, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true })!.AsObject();
        bool changed = false;

        var actors = root["actors"] as JsonArray;
        var actor = actors?.FirstOrDefault() as JsonObject;

        // 段取りは 1 人目の物
        if(actors != null)
            for(int i = 1; i < actors.Count; i++)
            {
                // Later actors are only checked and reported; their moves pass through unplanned.
                var moves = actors[i]?["moves"] as JsonArray;
                if(moves != null && moves.Any(IsBlockingMove))
                    notes.Add($"段取り（座る・立つ・速さ）は 1 人目だけ。{actors[i]?["id"]} の moves はそのまま");
            }

        // 目印
        var allMarkers = new Dictionary<string, double>(input.Markers, StringComparer.Ordinal);

        // 音
        var deferred = new List<(JsonObject item, string id, JsonNode at, double? sec)>();
        // Only items whose "at" is an object and that carry a string id are queued, with no second
        // yet; they are resolved after door swings exist, so marks made by swings can be used.
        if(root["audio"] is JsonArray audio)
            foreach(var item in audio.OfType<JsonObject>())
                if(item["at"] is JsonObject at && item["id"]?.GetValue<string>() is { } id)
                    deferred.Add((item, id, at, null));

        // 物
        var pendingEvents = new List<(string prop, JsonObject ev)>();
        var doorEvents = new List<(string key, double t, double atDeg, DoorInfo info, IReadOnlyList<double> waypoints)>();
        var provisional = new Dictionary<string, double>(StringComparer.Ordinal);
        // Recordings whose start is being resolved, so a start that refers to itself ends.
        var resolving = new HashSet<string>(StringComparer.Ordinal);
        bool doorBusy = false;
        if(root["props"] is JsonObject props)
        {
            foreach(var (key, decl) in props)
            {
                if(decl?["events"] is JsonArray evs)
                    foreach(var ev in evs.OfType<JsonObject>())
                        pendingEvents.Add((key, ev));
            }
            // The props section is consumed here: its events are gathered first, and then the
            // section is dropped from the output, which counts as a change.
            root.Remove("props");
            changed = true;
        }

        if((actor?["place"] as JsonObject) is { } pl)
        {
            // A starting place of outside or stand needs planning even without moves, so an empty
            // moves array is created to let the planning block below run.
            if(pl.ContainsKey("outside") || pl.ContainsKey("stand"))
            {
                if(actor!["moves"] == null) actor["moves"] = new JsonArray();
            }
        }

        Timeline? tl = null;
        if(actor != null && actor["moves"] is JsonArray mv)
        {
            bool hasBlocking = mv.Any(IsBlockingMove);
            if(hasBlocking || ((actor["place"] as JsonObject) is { } p && (p.ContainsKey("outside") || p.ContainsKey("stand"))))
            {
                // Marker lookup and prop-event application go in as callbacks, and door events
                // found during planning collect in doorEvents for BuildSwings.
                tl = PlanActor(actor, mv, input, ResolveMarker, allMarkers, markers, notes, log, ApplyPropEvents, doorEvents);
                changed = true;
            }
        }

        if(pendingEvents.Count > 0)
        {
            // With no planned blocking, a bare timeline still gives events something to attach to:
            // it starts from the actor's place, or the origin with yaw 0, under the id "a1" when
            // none is given.
            tl ??= new Timeline
            {
                ActorId = actor?["id"]?.GetValue<string>() ?? "a1",
                StartP = ReadPlace(actor)?.pos ?? Vector2.Zero,
                StartYaw = ReadPlace(actor)?.yaw ?? 0,
            };
            ApplyPropEvents(tl, double.MaxValue, true);
        }
        if(doorEvents.Count > 0)
        {
            tl ??= new Timeline
            {
                ActorId = actor?["id"]?.GetValue<string>() ?? "a1",
                StartP = ReadPlace(actor)?.pos ?? Vector2.Zero,
                StartYaw = ReadPlace(actor)?.yaw ?? 0,
            };
            BuildSwings(tl, doorEvents, markers, notes, log);
        }

        // 暫定の支えが解けずに残った
        foreach(var (name, sec) in provisional)
        {
            if(!markers.TryGetValue(name, out double final) || Math.Abs(final - sec) > 1e-6)
                notes.Add(F($"扉の目印「{name}」を {sec:0.00} 秒として使ったが、全部の出来事の後は {(markers.TryGetValue(name, out double f2) ? f2.ToString("0.00", CultureInfo.InvariantCulture) + " 秒" : "無い")}（後から前の時刻の扉の出来事が足された）"));
        }

        if(tl != null)
        {
            // The settle time is the later of the end of the moves and the last swing end; for
            // example, moves ending at 4.2 and a swing ending at 5.0 give 5.0. DefaultIfEmpty(0)
            // keeps Max from throwing when there are no swings.
            double settled = Math.Max(tl.MovesEnd, tl.Swings.Select(s => s.End).DefaultIfEmpty(0).Max());
            markers[$"{tl.ActorId}/settled"] = settled;
            log.Add(F($"動きと扉が止まる {settled:0.00} 秒（目印 {tl.ActorId}/settled）"));
        }

        // 扉の音
        var doorSounds = root["door_sounds"];
        var over = new Dictionary<string, (string file, double off)?>(StringComparer.Ordinal);
        bool allOff = false;
        if(doorSounds != null)
        {
            root.Remove("door_sounds");
            changed = true;
            // A bare boolean false sets allOff; true leaves every sound as it is.
            if(doorSounds is JsonValue dv && dv.TryGetValue(out bool off))
            { if(!off) allOff = true; }
            else if(doorSounds is JsonObject map)
                foreach(var (name, node) in map)
            {
                if(name != "open" && name != "close" && name != "closed")
                { notes.Add($"door_sounds の「{name}」は分からない（open・close・closed）"); continue; }
                // For each of open, close and closed, a null or false entry maps the name to null,
                // a non-empty string means that file at offset 0, and an object needs a non-empty
                // "file" plus an optional "offset_s".
                if(node is null || node is JsonValue nv && nv.TryGetValue(out bool flag) && !flag)
                { over[name] = null; continue; }
                if(node is JsonValue sv && sv.TryGetValue(out string? midFile) && midFile!.Length > 0)
                    over[name] = (midFile, 0);
                else if(node is JsonObject obj)
                {
                    string? fileName = obj["file"]?.GetValue<string>();
                    if(fileName != null && fileName.Length > 0)
                        over[name] = (fileName, obj["offset_s"] is JsonValue ov && ov.TryGetValue(out double os) ? os : 0);
                    else notes.Add($"door_sounds の {name} はファイルか {{\"file\", \"offset_s\"}}、鳴らさないなら false（外す）");
                }
                else notes.Add($"door_sounds の {name} はファイルか {{\"file\", \"offset_s\"}}、鳴らさないなら false（外す）");
            }
            else notes.Add("door_sounds は {\"open\": …} か false（外す）");
        }
        var sw = tl?.Swings ?? new List<DoorSwing>();
        // Sorting by start adds the sounds in time order.
        var list = sw.OrderBy(w => w.Start).ToList();
        var count = new Dictionary<string, int>(StringComparer.Ordinal);
        JsonArray? audioArr = null;
        foreach(var w in list)
        {
            if(!w.Closing)
            {
                if(DoorSoundFor(w.Key, "open") is { } o) AddDoorSound(w.Key, "open", o, w.Start);
            }
            else if(list.Any(o => o.Key == w.Key && o.Start > w.Start + 1e-9 && o.Start < w.End - 1e-6))
                log.Add(F($"扉 {w.Key} の {w.Start:0.00} 秒の閉まりは途中で替わるので、閉まる音を鳴らさない"));
            else { if(w.ByHand) log.Add(F($"扉 {w.Key} の {w.Start:0.00} 秒の閉まりは手で閉めるので、閉まる間の音を鳴らさない（閉まり切る音だけ）"));
            else if(DoorSoundFor(w.Key, "close") is { } c) AddDoorSound(w.Key, "close", c, w.Start);
                // The closed sound goes at the swing's end, and only when the door finishes below
                // 0.05°; a close by hand still gets it.
                if(DoorSoundFor(w.Key, "closed") is { } n && w.ToDeg < 0.05) AddDoorSound(w.Key, "closed", n, w.End); }
        }
        if(over.Count > 0 && list.Count == 0) notes.Add("door_sounds があるが、扉が回らないので音を置かない");

        for(int j = 0; j < deferred.Count; j++)
        {
            if(deferred[j].sec is null)
                ResolveMarker(deferred[j].id + "/");
            var d = deferred[j];
            // A resolved start is rounded into "at"; an unresolved one becomes 0 with a note, so
            // every queued item leaves with a numeric "at".
            if(d.sec is double s) { d.item["at"] = R(s); changed = true; }
            else { notes.Add($"録音「{d.id}」の始まりの目印が解けない（0 秒にする）"); d.item["at"] = 0; changed = true; }
        }

        // 視線（視野座標）
        var gaze = (actor as JsonObject)?["gaze"] as JsonArray;
        if(gaze != null)
            foreach(var g in gaze.OfType<JsonObject>())
        {
            // self_m holds [right, up, forward] relative to the actor's pose at the gaze time.
            // That pose comes from the timeline, else from the seat named in place.sit, else from
            // the place itself.
            if((g["target"] as JsonObject) is { } t && t["self_m"] is JsonArray sm && sm.Count == 3)
            {
                double sec = ResolveAt(g["at"], ResolveMarker, 0, notes, "視線（self_m）").GetValueOrDefault();
                (Vector2 p, float yaw) = tl is { } tlAt ? tlAt.At(sec) : (actor!["place"]?["sit"]?.GetValue<string>() is { } seat && SeatOf(seat, input, input.BodyHeightCm / 165f, notes) is { } sit ? (sit.SitP, sit.Yaw) : (ReadPlace(actor)?.pos ?? Vector2.Zero, ReadPlace(actor)?.yaw ?? 0f));
                float right = (float)sm[0]!.GetValue<double>();
                float up = (float)sm[1]!.GetValue<double>();
                float fwd = (float)sm[2]!.GetValue<double>();
                // Forward runs along Facing(yaw) and right along Facing(yaw + 90), while up is
                // kept as the height. For example, (0.5, 1.6, 2) puts the point 2 m ahead and 0.5
                // m to the right of the actor, at a height of 1.6 m.
                var world = p + Facing(yaw) * fwd + Facing(yaw + 90) * right;
                g["target"] = new JsonObject { ["point_m"] = new JsonArray(R(world.X), R(up), R(world.Y)) };
                log.Add(F($"視線 self_m ({right:0.##}, {up:0.##}, {fwd:0.##}) → {sec:0.00} 秒の立ち位置 ({p.X:0.00}, {p.Y:0.00})・向き {yaw:0.#}° から ({world.X:0.000}, {up:0.000}, {world.Y:0.000})m"));
                changed = true;
            }
            else if((g["target"] as JsonObject) is { } t2 && t2["prop"]?.GetValue<string>() is { } pk)
            {
                var shape = input.Props.FirstOrDefault(p => p.Key == pk);
                // Without an explicit anchor, ScreenAnchor is used when the prop has one,
                // otherwise "top".
                string anchor = t2["anchor"]?.GetValue<string>() ?? (shape?.Anchors.ContainsKey(ScreenAnchor) == true ? ScreenAnchor : "top");
                if(shape == null)
                { notes.Add($"視線の物「{pk}」がセットに無いのでカメラを見る"); g["target"] = "camera"; changed = true; }
                else
                {
                    Vector3 pt; if(shape.Anchors.TryGetValue(anchor, out var a)) pt = a; else
                    {
                        // As a fallback the code uses the mean of the footprint vertices at TopM;
                        // for example, the square (0,0), (2,0), (2,2), (0,2) gives the point (1,
                        // TopM, 1).
                        Vector2 c = shape.Footprint.Aggregate(Vector2.Zero, (s, v) => s + v) / shape.Footprint.Length;
                        pt = new Vector3(c.X, shape.TopM, c.Y); notes.Add($"視線の物「{pk}」に目印「{anchor}」が無いので上端の中心を見る");
                    }
                    g["target"] = new JsonObject { ["point_m"] = new JsonArray(R(pt.X), R(pt.Y), R(pt.Z)) };
                    log.Add(F($"視線 {pk}/{anchor} → ({pt.X:0.000}, {pt.Y:0.000}, {pt.Z:0.000})m"));
                    changed = true;
                }
            }
        }

        if(markers.Count > 0)
        {
            // An existing markers object is kept, and produced marks overwrite entries with the
            // same name.
            var mo = root["markers"] as JsonObject ?? new JsonObject();
            foreach(var (n, v) in markers) mo[n] = R(v);
            root["markers"] = mo;
        }
        // Relaxed escaping keeps non-ASCII text such as the Japanese notes unescaped in the
        // written JSON.
        var outText = changed ? root.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }) : json;
        return new Result(changed ? outText : json, tl, notes, log, markers);

        // A mark by name: the input's and the ones planning has added, then a queued recording's
        // start ("<id>/"), resolved on first use. A mark produced by planning is remembered as
        // provisional, since later door events may still move it.
        double? ResolveMarker(string name)
        {
            if (allMarkers.TryGetValue(name, out var known)) return known;
            if (markers.TryGetValue(name, out var made))
            {
                provisional.TryAdd(name, made);
                return made;
            }
            int slash = name.IndexOf('/');
            if (slash <= 0) return null;
            var id = name[..slash];
            int k = deferred.FindIndex(d => d.id == id);
            if (k < 0) return null;
            if (deferred[k].sec is null && resolving.Add(id))
            {
                var d = deferred[k];
                var sec = ResolveAt(d.at, ResolveMarker, 0, notes, $"録音「{id}」の始まり");
                resolving.Remove(id);
                if (sec is double sv) deferred[k] = (d.item, d.id, d.at, sv);
            }
            return name.Length == slash + 1 ? deferred[k].sec : null;
        }

        // Prop events up to a time: a fall ({"at", "fall": direction}) is planned against the
        // actor's place then, a door ({"at", "open": deg or true} / {"at", "close": true}) becomes a
        // door event for BuildSwings. On the final call an event whose time cannot be resolved is
        // reported and dropped.
        void ApplyPropEvents(Timeline t, double until, bool final)
        {
            for (int i = 0; i < pendingEvents.Count; i++)
            {
                var (prop, ev) = pendingEvents[i];
                var where = $"物「{prop}」の出来事";
                var sec = ev["at"] is { } at ? ResolveAt(at, ResolveMarker, 0, notes, where) : 0;
                if (sec is not double s)
                {
                    if (final) { notes.Add(where + "の時刻が解けない（置かない）"); pendingEvents.RemoveAt(i--); }
                    continue;
                }
                if (s > until) continue;
                pendingEvents.RemoveAt(i--);
                if (ev["fall"] is JsonValue fv && fv.TryGetValue(out string? want))
                {
                    var shape = input.Props.FirstOrDefault(p => p.Key == prop);
                    if (shape == null) { notes.Add($"{where}：倒れる物がセットに無い"); continue; }
                    var fall = PlanFall(shape, want!, s, t.At(s).P, input, log);
                    if (fall == null) { notes.Add($"{where}：形が無いので倒せない"); continue; }
                    t.Falls.Add(fall);
                    markers[$"{prop}/fall"] = s;
                    markers[$"{prop}/fallen"] = fall.End;
                }
                else if (ev.ContainsKey("open") || ev.ContainsKey("close"))
                {
                    var door = input.Doors?.FirstOrDefault(d => d.Key == prop);
                    if (door == null) { notes.Add($"{where}：扉がセットに無い"); continue; }
                    double target = ev.ContainsKey("close") ? 0
                        : ev["open"] is JsonValue ov && ov.TryGetValue(out double deg) ? Math.Clamp(deg, 0, door.OpenDeg) : door.OpenDeg;
                    doorEvents.Add((prop, s, target, door, null!));
                }
                else notes.Add($"{where}：分からない（fall・open・close）");
            }
        }

        // The sound a door plays for open, close or closed: none at all when door_sounds is false,
        // the scene's own choice when it names one (null silences it), else the door item's.
        (string file, double off)? DoorSoundFor(string key, string kind)
        {
            if (allOff) return null;
            if (over.TryGetValue(kind, out var chosen)) return chosen;
            var door = input.Doors?.FirstOrDefault(d => d.Key == key);
            return door?.Sounds != null && door.Sounds.TryGetValue(kind, out var own) && !string.IsNullOrEmpty(own.File)
                ? (own.File, own.At) : null;
        }

        // Adds a door sound to the scene's audio, numbered per door and kind.
        void AddDoorSound(string key, string kind, (string file, double off) sound, double at)
        {
            if (audioArr == null)
            {
                audioArr = root["audio"] as JsonArray ?? new JsonArray();
                root["audio"] = audioArr;
            }
            int n = count[key + "/" + kind] = count.GetValueOrDefault(key + "/" + kind) + 1;
            var id = $"door_{key}_{kind}" + (n == 1 ? "" : n.ToString(CultureInfo.InvariantCulture));
            double when = Math.Max(0, at + sound.off);
            audioArr.Add(new JsonObject { ["id"] = id, ["file"] = sound.file, ["at"] = R(when) });
            changed = true;
            log.Add(F($"扉 {key} の {kind} の音 {Path.GetFileName(sound.file)} を {when:0.00} 秒に置く（{id}）"));
        }
    }

    /// <summary>
    /// Returns "" when the base name is free, otherwise the smallest free number from 2 upward; for
    /// example, with "door" and "door2" taken it returns "3".
    /// </summary>
    static string NextMarkerSuffix(Dictionary<string, double> markers, string baseName)
    {
        if(!markers.ContainsKey(baseName)) return "";
        int k = 2; while(markers.ContainsKey(baseName+k.ToString(CultureInfo.InvariantCulture))) k++;
        return k.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A move counts as blocking when it has any of these keys.
    /// </summary>
    static bool IsBlockingMove(JsonNode m) =>
        m is JsonObject o && (o.ContainsKey("sit") || o.ContainsKey("stand") || o.ContainsKey("speed") || o.ContainsKey("face_deg") || o.ContainsKey("door") || o.ContainsKey("to") || o.ContainsKey("upright"));
}
