/*
 * Works out where a door, window or hung piece sits in a room, either on one of four walls or free
 * on the floor. Resolve is the entry point: it sizes the wall opening from the model's bounds and
 * the opening spec, and clamps the position away from the corners. For doors it also flips the
 * model so the hinge lands on the requested side, and derives the pivot, the opening direction and
 * the free edge. The other methods take its Mounted result: DoorBoxes builds the frame and leaf
 * boxes, HallFloor, HallBoxes and HallHeight build the hallway, and ToSymbol builds the floor-plan
 * mark. Vector2.X is room x and Vector2.Y is room z throughout.
 */
using System.Numerics;

namespace NorroRia.Motion;

/// <summary>
/// 品目（扉・窓・掛け物）を壁に付ける数学。座標はみな部屋の中心を原点に取る。
/// 単位はすべてメートル、角度は度。
/// </summary>
public static class WallMount
{
    /// <summary>部屋の角を避ける両端の余白。</summary>
    public const float EndMarginM = 0.05f;

    /// <summary>扉の向こうに置く廊下の奥行き。</summary>
    public const float HallDepthM = 1.2f;

    /// <summary>廊下が扉の口より左右に広がる幅。</summary>
    public const float HallSideM = 0.45f;

    /// <summary>廊下の壁の厚み。</summary>
    public const float HallWallThickM = 0.1f;

    /// <summary>四辺の符号。</summary>
    public static readonly string[] Walls = ["+z", "-z", "+x", "-x"];

    /// <summary>壁に明ける口。</summary>
    public sealed record Hole(string? Wall, float AlongMin, float AlongMax, float BottomM, float TopM);

    /// <summary>Resolve の答え。</summary>
    public sealed record Mounted(StageSet.PropPlacement Placed, Hole Hole, Vector2 Inward, Vector2 AlongAxis,
        Vector2 Center, float WidthM, float HeightM, float ThickM, Vector2? Pivot, float OpenSign, string Note,
        Vector2? FreeEdge = null);

    /// <summary>扉まわりの箱（枠・扉板・廊下）。</summary>
    public sealed record DoorBox(string Name, Vector3 Center, Vector3 Size, float YawDeg, bool Leaf);

    /// <summary>扉の向こうの廊下の床（地図の平面の最小・最大の角）。廊下が無ければ null。</summary>
    public static (Vector2, Vector2)? HallFloor(Mounted mt, PropItem item)
    {
        // Free-standing pieces have a null Hole.Wall, including those set on a wall of a
        // floor-only set, so they never get a hallway; neither does anything but a door whose
        // Beyond is "hall".
        if (mt.Hole.Wall is null || item.Opening is not { Kind: "door", Beyond: "hall" })
            return null;

        // n0 is the wall's offset along the inward normal, and the hall runs HallDepthM behind it.
        // For a +z wall in a 4 m deep room, inward is (0,-1) and n0 is -2, so the hall spans z 2
        // to 3.2.
        float n0 = Vector2.Dot(mt.Center, mt.Inward);
        Vector2 p0 = mt.AlongAxis * (mt.Hole.AlongMin - HallSideM) + mt.Inward * n0;
        Vector2 p1 = mt.AlongAxis * (mt.Hole.AlongMax + HallSideM) + mt.Inward * (n0 - HallDepthM);
        // Min and Max order the corners whatever the signs of the axis and the normal.
        return (Vector2.Min(p0, p1), Vector2.Max(p0, p1));
    }

    /// <summary>廊下の左右と突き当たりの壁の箱。</summary>
    public static List<DoorBox> HallBoxes(Mounted mt, PropItem item, float heightM)
    {
        var list = new List<DoorBox>();
        if (HallFloor(mt, item) is null) return list;

        Vector2 a = mt.AlongAxis;
        Vector2 normal = mt.Inward;
        // The yaw lines each box's local x up with the wall: axis (1,0) gives 0 and axis (0,1)
        // gives -90.
        float yaw = MathF.Atan2(-a.Y, a.X) * 180f / MathF.PI;
        float n0 = Vector2.Dot(mt.Center, normal);
        Vector3 At(float along, float yM, float n)
        {
            // A negative n lies behind the wall, outside the room.
            Vector2 q = a * along + normal * (n0 + n);
            return new(q.X, yM, q.Y);
        }

        float lo = mt.Hole.AlongMin - HallSideM;
        float hi = mt.Hole.AlongMax + HallSideM;
        float t = HallWallThickM;
        // The side walls sit just outside the floor edges, offset by half their thickness. The end
        // wall is widened by 2t so it also covers both back corners.
        list.Add(new DoorBox("hall_l", At(lo - t / 2, heightM / 2, -HallDepthM / 2),
            new Vector3(t, heightM, HallDepthM), yaw, false));
        list.Add(new DoorBox("hall_r", At(hi + t / 2, heightM / 2, -HallDepthM / 2),
            new Vector3(t, heightM, HallDepthM), yaw, false));
        list.Add(new DoorBox("hall_end", At((lo + hi) / 2, heightM / 2, -HallDepthM - t / 2),
            new Vector3(hi - lo + 2 * t, heightM, t), yaw, false));
        return list;
    }

    /// <summary>廊下の高さ。部屋の高さを超えない。</summary>
    public static float HallHeight(Mounted mt, PropItem item, float roomHeightM)
    {
        // The hall is 0.35 m taller than the top of the casing, but never taller than the room.
        return Math.Min(roomHeightM, mt.Hole.TopM + (item.Opening?.CasingM ?? 0f) + 0.35f);
    }

    /// <summary>間取り図に描く壁の記号。</summary>
    public static FloorPlan.WallSymbol ToSymbol(Mounted m, PropItem item)
    {
        // The hole's ends are projected onto the wall line at the mounted depth. The item must
        // have an Opening, as Resolve also requires.
        return new FloorPlan.WallSymbol(item.Opening!.Kind, m.Hole.Wall,
            m.AlongAxis * m.Hole.AlongMin + m.Inward * Vector2.Dot(m.Center, m.Inward),
            m.AlongAxis * m.Hole.AlongMax + m.Inward * Vector2.Dot(m.Center, m.Inward),
            m.Inward, m.Pivot, m.FreeEdge, item.Door?.OpenDeg ?? 0f, m.OpenSign,
            m.Placed.Hinge, m.Placed.Swing, m.Placed.BaseYM, m.Placed.AlongM);
    }

    /// <summary>壁から部屋の中へ向く単位ベクトル。</summary>
    public static Vector2 InwardOf(string wall)
    {
        // Any string other than the first three is treated as "-x".
        return wall switch
        {
            "+z" => new(0, -1),
            "-z" => new(0, 1),
            "+x" => new(-1, 0),
            _ => new(1, 0),
        };
    }

    /// <summary>向きのベクトルを向く yaw（度）。</summary>
    public static float YawFacing(Vector2 inward)
    {
        // This is the inverse of FrontOf: (0,1) gives 0 and (1,0) gives 90.
        return MathF.Atan2(inward.X, inward.Y) * 180f / MathF.PI;
    }

    /// <summary>
    /// Returns the unit front vector for a yaw in degrees: 0 gives (0,1), facing +z, and 90 gives
    /// (1,0).
    /// </summary>
    public static Vector2 FrontOf(float yawDeg)
    {
        float t = yawDeg * MathF.PI / 180f;
        return new(MathF.Sin(t), MathF.Cos(t));
    }

    /// <summary>壁の長さ。</summary>
    public static float WallLength(string wall, float roomX, float roomZ)
    {
        // The ±z walls run along x, so their length is the room's X size.
        return wall is "+z" or "-z" ? roomX : roomZ;
    }

    /// <summary>壁の上の点。wall は <see cref="Walls"/> の符号、along は壁に沿った座標（0 が壁の中央）。</summary>
    public static Vector2 WallPoint(string wall, float roomX, float roomZ, float along)
    {
        // Along is x on the ±z walls and z on the ±x walls; any other string lands on the -x wall.
        return wall switch
        {
            "+z" => new(along, roomZ / 2),
            "-z" => new(along, -roomZ / 2),
            "+x" => new(roomX / 2, along),
            _ => new(-roomX / 2, along),
        };
    }

    /// <summary>GLB のローカル座標（x と z）を、at に置いて yawDeg 回した床の平面の点に移す。</summary>
    public static System.Numerics.Vector2 GlbToFloor(System.Numerics.Vector2 at, float yawDeg, float unit, float gx, float gz)
    {
        // GLB x is mirrored before rotating. At yaw 0 with unit 1, gx=1 maps to at.X-1; at yaw 90
        // it maps to at.Y+1.
        float lx = -gx * unit;
        float lz = gz * unit;
        float c = MathF.Cos(yawDeg * MathF.PI / 180), s = MathF.Sin(yawDeg * MathF.PI / 180);
        return new(at.X + lx * c + lz * s, at.Y - lx * s + lz * c);
    }

    /// <summary>置き方を、据える箇所に当てて出す。</summary>
    public static Mounted? Resolve(StageSet.PropPlacement p, PropItem item,
        (float, float)? room, (float, float)? floor,
        Vector3 glbMin, Vector3 glbMax, out string error)
    {
        error = "";
        PropItem.OpeningSpec? sp = item.Opening;
        if (sp is null)
        {
            error = "品目に opening が無い";
            return null;
        }

        // m converts GLB units to meters, giving the model's width, height and thickness.
        float m = item.MetersPerUnit(p);
        float gw = (glbMax.X - glbMin.X) * m;
        float gh = (glbMax.Y - glbMin.Y) * m;
        float gt = (glbMax.Z - glbMin.Z) * m;

        bool door = sp.Kind == "door";
        // Hung pieces ignore InsetM.
        float inset = sp.Kind == "hang" ? 0 : sp.InsetM;
        // Doors always start at the floor; other pieces take the placement's sill, falling back to
        // the spec's.
        float sill = door ? 0 : p.SillM ?? sp.SillM;
        // A door's hole adds the gap and the jamb on each side of the leaf, while a window's hole
        // shrinks by the inset. For example, a leaf with gw 0.8, gap 0.01 and jamb 0.04 gives hW
        // 0.45, a hole 0.9 m wide.
        float hW = door ? gw / 2 + sp.GapM + sp.JambM : gw / 2 - inset;
        float hbL = door ? 0 : sill + inset;
        // A door's hole height stacks the gap under the leaf, the leaf, the gap above it and the
        // head jamb.
        float hbH = door ? sp.GapM + gh + sp.GapM + sp.JambM : sill + gh - inset;
        // outer includes the casing, so the casing also stays clear of the corners.
        float outer = hW + (door ? sp.CasingM : 0);

        string? wall = p.Wall;
        Vector2 center;
        Vector2 inward;
        string? fromWall;
        string note;
        if (wall is not null)
        {
            (float rx, float rz) = room ?? floor ?? default;
            if ((room ?? floor) is null)
            {
                error = "壁も床も無いセットなので壁に付けられない";
                return null;
            }

            float wl = WallLength(wall, rx, rz);
            // On a 4 m wall with outer 0.5, max is 2-0.05-0.5=1.45, so an along_m of 1.8 is
            // clamped to 1.45 and the note records the change.
            float max = wl / 2 - EndMarginM - outer;
            if (max < 0)
            {
                error = $"壁（{wl:0.00}m）が短くて入らない（要る幅 {2 * (outer + EndMarginM):0.00}m）";
                return null;
            }
            float along = Math.Clamp(p.AlongM, -max, max);
            note = MathF.Abs(along - p.AlongM) > 0.0001f
                ? $"壁の端に当たるので along_m {p.AlongM:0.00} → {along:0.00}m" : "";
            // With only a floor, the piece stands on the floor edge and fromWall stays null, so no
            // wall hole or hallway follows.
            if (room is null)
                note = (note.Length > 0 ? note + "／" : "") + "壁が無いので床に立てる";
            center = WallPoint(wall, rx, rz, along);
            inward = InwardOf(wall);
            fromWall = room is null ? null : wall;
            // The clamped along is carried into the placement and then into the floor-plan symbol.
            p = p with { AlongM = along };
        }
        else
        {
            center = new(p.XM, p.ZM);
            inward = FrontOf(p.YawDeg + item.FrontYawDeg);
            fromWall = null;
            note = "";
        }

        // The along axis matches WallPoint: z for the x walls and x for the z walls. A free piece
        // instead uses its front turned by -90°, so inward (0,1) gives the axis (1,0).
        Vector2 axis = MathF.Abs(inward.X) > 0.5f ? new(0, 1) : new(1, 0);
        if (p.Wall is null)
            axis = new Vector2(inward.Y, -inward.X);
        // The hole spans t±hW along this axis.
        float t = Vector2.Dot(center, axis);
        // Taking off FrontYawDeg makes the model's front plus that offset face inward.
        float yaw = YawFacing(inward) - item.FrontYawDeg;

        // GLB の幅の中央が据える箇所に来るように置く。
        float gcx = (glbMin.X + glbMax.X) / 2;
        // Shifting pos so the GLB's x-center, not its origin, lands on center.
        Vector2 pos = center - GlbToFloor(Vector2.Zero, yaw + item.FrontYawDeg, m, gcx, 0);
        Vector2? pivot = null;
        float openSign = 0;
        if (door && item.Door is PropItem.DoorSpec hingeDoor)
        {
            Vector2 outward = -inward;
            Vector2 side = new(-outward.Y, outward.X);
            // hingeSide is the perpendicular on which the hinge must end up.
            Vector2 hingeSide = p.Hinge == "right" ? -side : side;
            Vector2 hinge = GlbToFloor(pos, yaw + item.FrontYawDeg, m, hingeDoor.HingeX, 0);
            // 蝶番が指定の側に来ないときは裏返して置き直す。
            if (Vector2.Dot(hinge - pos, hingeSide) < 0)
            {
                // A half turn moves the hinge to the other side, so pos and the hinge are
                // recomputed.
                yaw += 180;
                pos = center - GlbToFloor(Vector2.Zero, yaw + item.FrontYawDeg, m, gcx, 0);
                hinge = GlbToFloor(pos, yaw + item.FrontYawDeg, m, hingeDoor.HingeX, 0);
            }

            float swing = p.Swing == "out" ? -1 : 1;
            // The pivot sits half a leaf thickness into the room for an inward swing, and outward
            // when Swing is "out".
            Vector2 piv = hinge + inward * (hingeDoor.ThickGlb * m / 2 * swing);
            // leaf runs from the pivot to the hinge mirrored through the leaf center, which is the
            // far edge.
            Vector2 leaf = pos - (hinge - pos) - piv;
            // openSign picks the turn direction whose initial motion pushes the leaf toward the
            // swing side.
            openSign = Vector2.Dot(new Vector2(leaf.Y, -leaf.X), inward * swing) >= 0 ? 1 : -1;
            pivot = piv;
        }

        StageSet.PropPlacement placed = p with { XM = pos.X, ZM = pos.Y, YawDeg = yaw };
        // The leaf's base is the gap above the floor for a door and the sill otherwise.
        placed.BaseYM = door ? sp.GapM : sill;
        Vector2? freeEdge = null;
        if (pivot is Vector2 pivP && item.Door is PropItem.DoorSpec edgeDoor)
        {
            Vector2 hinge = GlbToFloor(pos, yaw + item.FrontYawDeg, m, edgeDoor.HingeX, 0);
            // The free edge is the hinge mirrored through pos, shifted by the same offset that
            // moved the hinge to the pivot.
            freeEdge = 2 * pos - hinge + (pivP - hinge);
        }

        return new Mounted(placed, new Hole(fromWall, t - hW, t + hW, hbL, hbH),
            inward, axis, center, gw, gh, gt, pivot, openSign, note, freeEdge);
    }

    /// <summary>扉の枠（左・右・上）と扉板の箱。</summary>
    public static List<DoorBox> DoorBoxes(Mounted mt, PropItem item,
        Vector3 glbMin, Vector3 glbMax)
    {
        var list = new List<DoorBox>();
        PropItem.OpeningSpec? sp = item.Opening;
        // Non-door openings get no frame or leaf boxes.
        if (sp is null || sp.Kind != "door") return list;

        Vector2 a = mt.AlongAxis;
        Vector2 normal = mt.Inward;
        float yaw = MathF.Atan2(-a.Y, a.X) * 180f / MathF.PI;
        float n0 = Vector2.Dot(mt.Center, normal);
        Vector3 At(float along, float yM, float n) =>
            new(a.X * along + normal.X * (n0 + n), yM, a.Y * along + normal.Y * (n0 + n));

        void Box(string name, float alo, float ahi, float ylo, float yhi,
            bool leaf, float thick)
        {
            list.Add(new DoorBox(name,
                At((alo + ahi) / 2, (ylo + yhi) / 2, 0),
                new Vector3(ahi - alo, yhi - ylo, thick), yaw, leaf));
        }

        float alo = mt.Hole.AlongMin;
        float ahi = mt.Hole.AlongMax;
        float top = mt.Hole.TopM;
        float casing = sp.CasingM, jamb = sp.JambM, depth = sp.FrameDepthM;
        // Each jamb overlaps the hole by the jamb width and reaches past it by the casing width;
        // the head piece spans the full outer width.
        Box("frame_l", alo - casing, alo + jamb, 0, top, false, depth);
        Box("frame_r", ahi - jamb, ahi + casing, 0, top, false, depth);
        Box("frame_top", alo - casing, ahi + casing, top - jamb, top + casing, false, depth);
        PropItem.DoorSpec? ds = item.Door;
        if (ds is not null)
        {
            float m = item.MetersPerUnit(mt.Placed);
            // The leaf is centered on the mounted center along the wall, with the model's width.
            float hx = Vector2.Dot(mt.Center, a);
            // The leaf's height comes from the GLB's y bounds, lifted by BaseYM.
            float min = mt.Placed.BaseYM + glbMin.Y * m;
            float max = mt.Placed.BaseYM + glbMax.Y * m;
            Box("leaf", hx - mt.WidthM / 2, hx + mt.WidthM / 2,
                min, max, true, ds.ThickGlb * m);
        }

        return list;
    }
}
