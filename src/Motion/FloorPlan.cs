/*
 * The top-down plan of a stage: the floor rectangle, whether it has room walls, a cyclorama arc
 * or a photo wall, the props with their footprints and wall openings, the actors, the camera, the
 * room lamps and the walk paths. It is plain data that the plan view draws; the static helpers
 * give the selection ids of props and actors, a prop's footprint from its model bounds, and a
 * point-in-polygon test for picking.
 */
using System.Globalization;
using System.Numerics;

namespace NorroRia.Motion;

public sealed class FloorPlan
{
    /// <summary>A door or window set in a wall: the hole's two ends on the wall line, the room's
    /// inward unit, and for a door its pivot, free edge, opening angle and the sign of its swing.</summary>
    public sealed record WallSymbol(string Kind, string? Wall, Vector2 HoleA, Vector2 HoleB, Vector2 Inward,
        Vector2? Pivot, Vector2? FreeEdge, float OpenDeg, float Sign, string Hinge, string Swing,
        float SillM, float AlongM);

    public sealed record Prop(string Key, string Name, Vector2 Center, float YawDeg, Vector2[] Footprint,
        string? On, string? Locked, WallSymbol? Opening);

    public sealed record Actor(int Index, string Id, Vector2 P, float YawDeg, bool Seated, string? Locked);

    /// <summary>The camera from above: where it stands, the point it looks at and half its
    /// horizontal field of view.</summary>
    public sealed record Camera(Vector2 P, Vector2 Look, float HalfFovDeg);

    public sealed record Lamp(string Name, Vector2 P, bool Optional);

    public string SetName { get; init; } = "";
    /// <summary>The floor's min and max corners, when the set has a floor.</summary>
    public (Vector2 min, Vector2 max)? Floor { get; init; }
    public bool Walls { get; init; }
    public bool RoomResizable { get; init; }
    /// <summary>Radius and arc of a cyclorama backdrop around the origin.</summary>
    public (float r, float arc)? Cyclorama { get; init; }
    /// <summary>Depth and width of a photo wall.</summary>
    public (float y, float w)? PhotoWall { get; init; }
    public List<Prop> Props { get; init; } = new();
    public List<Actor> Actors { get; init; } = new();
    public Camera? Cam { get; init; }
    public List<Lamp> Lamps { get; init; } = new();
    public List<Vector2[]> Paths { get; init; } = new();
    public double TimeS { get; init; }

    public static string PropId(string key) => "prop:" + key;

    public static string ActorId(int index) => "actor:" + index.ToString(CultureInfo.InvariantCulture);

    /// <summary>The corners of everything drawn, widened by <paramref name="margin"/> metres.</summary>
    public (Vector2 Min, Vector2 Max) Bounds(float margin)
    {
        var pts = new List<Vector2>();
        if (Floor is { } f) { pts.Add(f.Item1); pts.Add(f.Item2); }
        if (Cyclorama is { } c) { pts.Add(new Vector2(-c.r, 0)); pts.Add(new Vector2(c.r, c.r)); }
        if (PhotoWall is { } w) { pts.Add(new Vector2(-w.w / 2, w.y)); pts.Add(new Vector2(w.w / 2, w.y)); }
        foreach (var p in Props) pts.AddRange(p.Footprint);
        foreach (var a in Actors) pts.Add(a.P);
        if (Cam is { } cam) pts.Add(cam.P);
        foreach (var l in Lamps) pts.Add(l.P);
        foreach (var path in Paths) pts.AddRange(path);
        if (pts.Count == 0) return (new Vector2(-1 - margin), new Vector2(1 + margin));
        var min = pts.Aggregate(Vector2.Min);
        var max = pts.Aggregate(Vector2.Max);
        return (min - new Vector2(margin), max + new Vector2(margin));
    }

    public string Describe() => string.Format(CultureInfo.InvariantCulture,
        "{0}：物 {1}（{2}）・人 {3}・灯り {4}・道すじ {5}{6}{7} {8:0.00} 秒",
        SetName, Props.Count, string.Join("・", Props.Select(p => p.Key)), Actors.Count, Lamps.Count, Paths.Count,
        Walls ? "・壁あり" : "", Cam is null ? "" : "・カメラ", TimeS);

    /// <summary>A prop's floor outline: the model's x/z bounds scaled to metres, turned by the
    /// placement's yaw plus the model's own front yaw and moved to where it stands (the same
    /// mapping as WallMount.GlbToFloor).</summary>
    public static Vector2[] PropFootprint(Vector2 at, float yawDeg, float frontYawDeg, float metersPerUnit, Vector3 min, Vector3 max)
    {
        float yaw = yawDeg + frontYawDeg;
        return new[]
        {
            WallMount.GlbToFloor(at, yaw, metersPerUnit, min.X, min.Z),
            WallMount.GlbToFloor(at, yaw, metersPerUnit, max.X, min.Z),
            WallMount.GlbToFloor(at, yaw, metersPerUnit, max.X, max.Z),
            WallMount.GlbToFloor(at, yaw, metersPerUnit, min.X, max.Z),
        };
    }

    /// <summary>Even-odd test of a point against a closed polygon.</summary>
    public static bool PointInPolygon(Vector2 p, Vector2[] poly)
    {
        bool inside = false;
        for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
        {
            var a = poly[i];
            var b = poly[j];
            if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X)
                inside = !inside;
        }
        return inside;
    }

    /// <summary>What a tap at p picks, within slopM: an actor, else a prop (the last drawn first),
    /// else "room" when p lies on the floor; null off the floor.</summary>
    public string? Hit(Vector2 p, float slopM)
    {
        // Actors are drawn as 0.22 m discs above the props, so they are tried first.
        for (int i = Actors.Count - 1; i >= 0; i--)
            if (Vector2.Distance(Actors[i].P, p) <= 0.22f + slopM) return ActorId(Actors[i].Index);
        for (int i = Props.Count - 1; i >= 0; i--)
        {
            var fp = Props[i].Footprint;
            if (fp.Length < 3) continue;
            if (PointInPolygon(p, fp) || DistanceToOutline(p, fp) <= slopM) return PropId(Props[i].Key);
        }
        if (Floor is { } f && p.X >= f.Item1.X - slopM && p.X <= f.Item2.X + slopM
            && p.Y >= f.Item1.Y - slopM && p.Y <= f.Item2.Y + slopM)
            return "room";
        return null;
    }

    /// <summary>The ids of the props and actors that overlap another: props on the floor whose
    /// footprints cross, standing actors inside a floor prop, and actors closer than two discs.</summary>
    public HashSet<string> Overlaps()
    {
        var ids = new HashSet<string>(StringComparer.Ordinal);
        // Props standing on another prop (On set) and wall openings are left out.
        var floor = Props.Where(p => p.On == null && p.Opening is not { Wall: not null } && p.Footprint.Length >= 3).ToList();
        for (int i = 0; i < floor.Count; i++)
            for (int j = i + 1; j < floor.Count; j++)
                if (Blocking.OverlapDepth(floor[i].Footprint, floor[j].Footprint) > 0.005f)
                {
                    ids.Add(PropId(floor[i].Key));
                    ids.Add(PropId(floor[j].Key));
                }
        for (int i = 0; i < Actors.Count; i++)
        {
            var a = Actors[i];
            for (int j = i + 1; j < Actors.Count; j++)
                if (Vector2.Distance(a.P, Actors[j].P) < 0.44f)
                {
                    ids.Add(ActorId(a.Index));
                    ids.Add(ActorId(Actors[j].Index));
                }
            // A seated actor sits on a prop, so only standing actors are checked against props.
            if (a.Seated) continue;
            foreach (var p in floor)
                if (PointInPolygon(a.P, p.Footprint))
                {
                    ids.Add(ActorId(a.Index));
                    ids.Add(PropId(p.Key));
                }
        }
        return ids;
    }

    /// <summary>p moved onto the floor rectangle (unchanged when the plan has no floor).</summary>
    public Vector2 ClampToFloor(Vector2 p)
        => Floor is { } f ? Vector2.Clamp(p, Vector2.Min(f.Item1, f.Item2), Vector2.Max(f.Item1, f.Item2)) : p;

    /// <summary>The wall nearest to p and the place along it (x on the ±z walls, z on the ±x walls,
    /// kept within the wall); null when the plan has no walls.</summary>
    public (string, float)? NearestWall(Vector2 p)
    {
        if (!Walls || Floor is not { } f) return null;
        var min = Vector2.Min(f.Item1, f.Item2);
        var max = Vector2.Max(f.Item1, f.Item2);
        var walls = new (string Wall, float Distance, float Along)[]
        {
            ("-x", MathF.Abs(p.X - min.X), Math.Clamp(p.Y, min.Y, max.Y)),
            ("+x", MathF.Abs(p.X - max.X), Math.Clamp(p.Y, min.Y, max.Y)),
            ("-z", MathF.Abs(p.Y - min.Y), Math.Clamp(p.X, min.X, max.X)),
            ("+z", MathF.Abs(p.Y - max.Y), Math.Clamp(p.X, min.X, max.X)),
        };
        var best = walls.MinBy(w => w.Distance);
        return (best.Wall, best.Along);
    }

    private static float DistanceToOutline(Vector2 p, Vector2[] poly)
    {
        float best = float.MaxValue;
        for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
        {
            var ab = poly[i] - poly[j];
            float t = ab.LengthSquared() > 0 ? Math.Clamp(Vector2.Dot(p - poly[j], ab) / ab.LengthSquared(), 0f, 1f) : 0f;
            best = MathF.Min(best, Vector2.Distance(p, poly[j] + ab * t));
        }
        return best;
    }
}
