/*
 * Diagnostic and measurement side of the scene assembler. Two software rasterizers render the
 * posed body, the live garments and the outer shells from a given camera into per-pixel depth and
 * id buffers, then compare those buffers. The other methods evaluate the current body and garment
 * poses and pass them to the winding, signed-distance and push-out routines or to the elbow
 * corrective. Every query starts from BodyPose or BodyPoseWorld and returns null or NaNs when no
 * body is posed, so the body must be posed first. The reversed triangle list built by
 * OutwardIndices is shared by the winding, push-out and signed-distance paths, and ProbeElbow may
 * open a binary dump that stays open until ProbeElbowEnd closes it.
 */
using System.Numerics;
using NorroRia.Motion;
using NorroRia.Pattern;
using NorroRia.Services;
using RbfxBridge = RbfxMauiHost.Native.RbfxBridge;
using RbfxQuaternion = RbfxMauiHost.Native.RbfxQuaternion;
using RbfxVector3 = RbfxMauiHost.Native.RbfxVector3;

namespace NorroRia.Rbfx;

public sealed partial class SceneAssembler
{
    /// <summary>The player's commanded gaze; null leaves the gaze inert.</summary>
    public ScenePlayer.GazeState? GazeNow { get; set; }

    /// <summary>Resolves a gaze target to a point in the scene; installed by the player.</summary>
    public Func<ScenePlayer.GazeTarget, D3?>? GazeResolve { get; set; }


    /// <summary>True while a gaze is commanded or earlier gaze writes are still in place,
    /// so the player can send a disabled (null) frame and have them come down.</summary>
    public bool HasGaze => GazeNow != null || _gazeWritten.Count > 0;

    /// <summary>The head-end local position and rotation written last frame.</summary>
    public (D3 LocalPos, double QW, double QX, double QY, double QZ)? GazeLast { get; private set; }

    /// <summary>
    /// Forgets the resolved gaze rig and clears the flag that records a lookup was tried, so the
    /// next gaze frame looks the rig up again. Emptying the written list also makes HasGaze false
    /// unless a gaze is still commanded.
    /// </summary>
    private void ResetGaze()
    {
        _gazeRig = null;
        _gazeRigTried = false;
        _gazeWritten.Clear();
        GazeLast = null;
    }

    /// <summary>Rasterizes the posed body, the garments and the outer shells from the camera and
    /// reports, per body triangle and per bone, where a garment lies within the threshold behind
    /// the skin or shows up just below the visible body. Null when no body is posed.</summary>
    public (int Hit, int OnSkin, int Wall, List<ValueTuple<int, int, string, string, float>> Walls,
        Dictionary<string, (int Hit, int On)> ByBone, ValueTuple<int, int, int, int> Bounds)?
        SkirtGapDiag(Vector3 cameraPosition, Quaternion cameraRotation, float fovYDeg,
            float aspect, int width, int height, Func<string, bool> boneFilter,
            float thresholdCm = 2f)
    {
        if (BodySkin is null) return null;
        Vector3[]? bodyPose = BodyPoseWorld();
        if (bodyPose is null) return null;
        Quaternion inv = Quaternion.Inverse(cameraRotation);
        // Tangent of half the vertical field of view: fovYDeg 60 gives 60·π/360 = π/6, so tan ≈
        // 0.577. The horizontal half-extent scales that by aspect.
        float tanY = MathF.Tan(fovYDeg * MathF.PI / 360f);
        float tanX = tanY * aspect;
        var cam = new CameraProjection { cameraPosition = cameraPosition, inv = inv, tanX = tanX, tanY = tanY, width = width, height = height };
        var grid = new DepthGrid { width = width, height = height, idx = BodySkin.Indices, owner = this };
        // Projects a world point to pixel X, Y and view depth Z.
        Vector3 ToCameraAxes(Vector3 p) => cam.Project(p);
        void Raster(Vector3 p0, Vector3 p1, Vector3 p2, Action<int, float, float> plot) => grid.RasterizeTriangle(p0, p1, p2, plot);
        string WeightedBone(int triangle) => grid.DominantBone(triangle);
        int pixelCount = width * height;
        // Three depth layers per pixel, all starting at +infinity so any rasterized surface wins:
        // body, garments, and shells that compete with garments. bodyTri and clothId record which
        // body triangle or packed garment vertex won each pixel.
        float[] bodyDepth = new float[pixelCount], clothDepth = new float[pixelCount],
            otherDepth = new float[pixelCount];
        int[] bodyTri = new int[pixelCount], clothId = new int[pixelCount];
        sbyte[] clothSign = new sbyte[pixelCount];
        Array.Fill(bodyDepth, float.PositiveInfinity);
        Array.Fill(clothDepth, float.PositiveInfinity);
        Array.Fill(otherDepth, float.PositiveInfinity);
        Vector3[] buffer = new Vector3[bodyPose.Length];
        // Body vertices are moved into camera axes once, so each is transformed a single time
        // however many triangles share it.
        for (int i = 0; i < bodyPose.Length; i++) buffer[i] = ToCameraAxes(bodyPose[i]);
        ReadOnlySpan<uint> tri = BodySkin.Indices;
        bool[]? hidden = HiddenBodyTriangles;
        for (int t = 0; t < tri.Length / 3; t++)
        {
            // The hidden mask is honoured only when it has exactly one entry per triangle; a mask
            // of any other length is ignored and every triangle is drawn.
            if (hidden is not null && hidden.Length * 3 == tri.Length && hidden[t]) continue;
            // Copy of t so the callback, which runs for each covered pixel, records this
            // triangle's index.
            int tt = t;
            Raster(buffer[(int)tri[t * 3]], buffer[(int)tri[t * 3 + 1]], buffer[(int)tri[t * 3 + 2]], (id, depth, orientWorld) =>
            {
                // The rasterizer passes the row-major pixel index. A nearer depth replaces the
                // stored one, giving an ordinary z-buffer.
                int pixel = id;
                if (depth >= bodyDepth[pixel]) return;
                bodyDepth[pixel] = depth;
                bodyTri[pixel] = tt;
            });
        }

        // The garments only, each following its own node's world transform.
        var labels = new List<string>();
        foreach (LiveGarment live in _liveGarments)
        {
            // A garment with no triangles, or whose node transform cannot be read, is not drawn,
            // but its label is still added.
            if (live.Indices.Length == 0
                || RbfxBridge.NodeGetWorldPosition(live.Node, out RbfxVector3 wp) != 0
                || RbfxBridge.NodeGetWorldRotation(live.Node, out RbfxQuaternion gq) != 0
                || RbfxBridge.NodeGetWorldScale(live.Node, out RbfxVector3 gs) != 0)
            {
                labels.Add(live.Label);
                continue;
            }
            var origin = new Vector3(wp.X, wp.Y, wp.Z);
            var rot = new Quaternion(gq.X, gq.Y, gq.Z, gq.W);
            var scale = new Vector3(gs.X, gs.Y, gs.Z);
            var now = new Vector3[live.Buffer.Length];
            // Each buffer vertex has its X negated, is scaled by the node's world scale, rotated
            // by its world rotation and offset by its world position, then brought into camera
            // axes.
            for (int i = 0; i < now.Length; i++)
                now[i] = ToCameraAxes(origin + Vector3.Transform(
                    new Vector3(-live.Buffer[i].X, live.Buffer[i].Y, live.Buffer[i].Z) * scale, rot));

            int labelIndex = labels.Count;
            labels.Add(live.Label);
            for (int t = 0; t < live.Indices.Length / 3; t++)
            {
                int id0 = (int)live.Indices[t * 3];
                int id1 = (int)live.Indices[t * 3 + 1];
                int id2 = (int)live.Indices[t * 3 + 2];
                // With a Map, the first corner's index is translated through it; otherwise it is
                // used as is. Only the first corner identifies the triangle.
                int bvertex = live.Map is { } m ? m[id0] : id0;
                // Packs garment and vertex into one int: label 2 and vertex 345 give 2_000_345. It
                // is decoded later by dividing by 1_000_000 and taking the remainder, which holds
                // while vertex indices stay below a million.
                int meshId = labelIndex * 1_000_000 + bvertex;
                Raster(now[id0], now[id1], now[id2], (id, depth, orient) =>
                {
                    int pixel = id;
                    if (depth >= clothDepth[pixel]) return;
                    clothDepth[pixel] = depth;
                    clothId[pixel] = meshId;
                    // The sign of the orientation the rasterizer reports is kept per pixel, so the
                    // garment side facing the camera can be compared with the side facing the
                    // skin.
                    clothSign[pixel] = (sbyte)(orient > 0 ? 1 : -1);
                });
            }
        }

        // The outer shells fill the competing depth layer.
        foreach (ShellOnBody s in _shells)
        {
            if (s.Tri.Length == 0
                || RbfxBridge.NodeGetWorldPosition(s.Node, out RbfxVector3 wp) != 0
                || RbfxBridge.NodeGetWorldRotation(s.Node, out RbfxQuaternion gq) != 0
                || RbfxBridge.NodeGetWorldScale(s.Node, out RbfxVector3 gs) != 0)
                continue;
            var origin = new Vector3(wp.X, wp.Y, wp.Z);
            var rot = new Quaternion(gq.X, gq.Y, gq.Z, gq.W);
            var scale = new Vector3(gs.X, gs.Y, gs.Z);
            var now = new Vector3[s.Buffer.Length];
            for (int i = 0; i < now.Length; i++)
            {
                // Shell positions are read from Scratch as flat x, y, z triples, with the same X
                // negation and node transform as the garments.
                var cm = new Vector3(-s.Scratch[i * 3], s.Scratch[i * 3 + 1], s.Scratch[i * 3 + 2]);
                now[i] = ToCameraAxes(origin + Vector3.Transform(cm * scale, rot));
            }
            for (int t = 0; t + 2 < s.Tri.Length; t += 3)
                Raster(now[(int)s.Tri[t]], now[(int)s.Tri[t + 1]], now[(int)s.Tri[t + 2]], (id, d, _) =>
                {
                    // A nearer shell pixel takes the competing depth and marks clothId as -1.
                    if (d >= otherDepth[id]) return; otherDepth[id] = d; clothId[id] = -1;
                });
        }

        // The garment orientation that faces the skin: the majority among visible garment pixels.
        int towardSkin = 0, awayFromSkin = 0;
        // Counted only where a garment is the nearest of the three layers.
        for (int p = 0; p < pixelCount; p++)
            if (float.IsFinite(clothDepth[p]) && clothDepth[p] < bodyDepth[p] && clothDepth[p] < otherDepth[p])
                { if (clothSign[p] > 0) towardSkin++; else awayFromSkin++; }
        // On a tie, the positive orientation is taken as the one facing the skin.
        sbyte skinSign = (sbyte)(towardSkin >= awayFromSkin ? 1 : -1);

        // WeightedBone is called once per body triangle and cached, since many pixels share a
        // triangle.
        var boneCache = new Dictionary<int, string>();
        var byBone = new Dictionary<string, (int Hit, int On)>();
        var walls = new Dictionary<int, (int Hit, int On, float Worst)>();
        int pixelsHit = 0, pixelsOn = 0, pixelsWall = 0;
        // Bounds start inverted, with min at width/height and max at -1, so an empty result shows
        // as min greater than max.
        int boundMinX = width, boundMinY = height, boundMaxX = -1, boundMaxY = -1;
        for (int pixel = 0; pixel < pixelCount; pixel++)
        {
            float depth = bodyDepth[pixel];
            // Only pixels where the body is the nearest visible surface are examined.
            if (!float.IsFinite(depth) || depth >= clothDepth[pixel] || depth >= otherDepth[pixel]) continue;
            int triangle = bodyTri[pixel];
            if (!boneCache.TryGetValue(triangle, out string? name)) boneCache[triangle] = name = WeightedBone(triangle);
            if (!boneFilter(name)) continue;
            // A hit is a garment behind the skin by less than thresholdCm. With the default 2, a
            // body at 50 and a garment at 51.5 is a hit; a garment at 53 is not.
            bool hit = float.IsFinite(clothDepth[pixel]) && clothDepth[pixel] - depth < thresholdCm;

            // Walk down the column past the visible body: the first garment seen there is the
            // one this sample runs into, and its orientation tells whether it faces the skin.
            int col = pixel % width;
            int row = pixel / width;
            int below = -1;
            bool belowSkinSide = false;
            for (int y = row + 1; y < height; y++)
            {
                int c = y * width + col;
                // Rows where the body is still the nearest surface are skipped. The first row
                // where it is not decides, and the walk stops there even when a shell rather than
                // a garment is nearest.
                if (float.IsFinite(bodyDepth[c]) && bodyDepth[c] < clothDepth[c] && bodyDepth[c] < otherDepth[c])
                    continue;
                if (float.IsFinite(clothDepth[c]) && clothDepth[c] < otherDepth[c])
                {
                    below = clothId[c];
                    belowSkinSide = clothSign[c] == skinSign;
                }
                break;
            }
            // A wall is a visible body pixel with no garment close behind it but a garment just
            // past its silhouette in the column. It counts as on the skin when that garment shows
            // its skin-facing side.
            bool wall = !hit && below >= 0;
            bool onSkin = wall && belowSkinSide;
            if (hit || wall)
            {
                if (hit) pixelsHit++;
                if (onSkin) pixelsOn++;
                if (wall) pixelsWall++;
                // A wall whose garment faces away still creates the bone's entry, with zero added
                // to both counts.
                var seen = byBone.GetValueOrDefault(name);
                byBone[name] = (seen.Hit + (hit ? 1 : 0), seen.On + (onSkin ? 1 : 0));
                if (onSkin || hit)
                {
                    // The gap between garment and body at this pixel, or infinity when no garment
                    // lies behind it, as for an on-skin wall.
                    float worst = float.IsFinite(clothDepth[pixel]) ? clothDepth[pixel] - depth : float.PositiveInfinity;
                    (int Hit, int On, float Worst) s = walls.TryGetValue(triangle, out var w) ? w
                        : (0, hit ? clothId[pixel] : below, worst);
                    // The first counted pixel of a triangle fixes its garment id: the garment
                    // behind it on a hit, otherwise the one below. A negative id is replaced by a
                    // later below id, and Worst keeps the smallest gap.
                    walls[triangle] = (s.Hit + 1, s.On < 0 ? below : s.On,
                        MathF.Min(s.Worst, worst));
                    // Bounds cover only hit and on-skin pixels.
                    boundMinX = Math.Min(boundMinX, col);
                    boundMinY = Math.Min(boundMinY, row);
                    boundMaxX = Math.Max(boundMaxX, col);
                    boundMaxY = Math.Max(boundMaxY, row);
                }
            }
        }
        // Rows are sorted by pixel count, most first: body triangle, count, garment label decoded
        // from the packed id, "r" plus the garment vertex, and the smallest gap.
        var rows = walls.OrderByDescending(kv => kv.Value.Hit)
                     .Select(kv => (kv.Key, kv.Value.Hit, labels[kv.Value.On / 1_000_000],
                         "r" + (kv.Value.On % 1_000_000), kv.Value.Worst)).ToList();
        return (pixelsHit, pixelsOn, pixelsWall, rows, byBone,
            (boundMinX, boundMinY, boundMaxX, boundMaxY));
    }

    /// <summary>Counts the pixels where the posed body shows in front of a garment that lies
    /// less than the threshold behind it, per body triangle, with the extent they cover in
    /// view coordinates. Null when no body is posed.</summary>
    public (int Pixels, List<ValueTuple<int, int, string, float>> Hit,
        (float U0, float V0, float U1, float V1) Extent)?
        SkinShowDiag(Vector3 cameraPosition, Quaternion cameraRotation, float fovYDeg,
            float aspect, int width, int height, float thresholdCm = 2f)
    {
        if (BodySkin is null) return null;
        Vector3[]? bodyPose = BodyPoseWorld();
        if (bodyPose is null) return null;
        Quaternion inv = Quaternion.Inverse(cameraRotation);
        float tanY = MathF.Tan(fovYDeg * MathF.PI / 360f);
        float tanX = tanY * aspect;
        var cam = new CameraProjection { cameraPosition = cameraPosition, inv = inv, tanX = tanX, tanY = tanY, width = width, height = height };
        Vector3 ToCameraAxes(Vector3 p) => cam.Project(p);
        void Raster(Vector3 p0, Vector3 p1, Vector3 p2, int id, float[] depth, int[] ids) => cam.RasterizeIds(p0, p1, p2, id, depth, ids);
        int pixelCount = width * height;
        var bodyDepth = new float[pixelCount];
        var clothDepth = new float[pixelCount];
        var bodyTri = new int[pixelCount];
        var clothId = new int[pixelCount];
        Array.Fill(bodyDepth, float.PositiveInfinity);
        Array.Fill(clothDepth, float.PositiveInfinity);
        var buffer = new Vector3[bodyPose.Length];
        for (int i = 0; i < bodyPose.Length; i++) buffer[i] = ToCameraAxes(bodyPose[i]);
        ReadOnlySpan<uint> tri = BodySkin.Indices;
        bool[]? hidden = HiddenBodyTriangles;
        for (int t = 0; t < tri.Length / 3; t++)
        {
            if (hidden is not null && hidden.Length * 3 == tri.Length && hidden[t]) continue;
            // This overload takes the id and the target depth and id arrays directly instead of a
            // callback.
            Raster(buffer[(int)tri[t * 3]], buffer[(int)tri[t * 3 + 1]], buffer[(int)tri[t * 3 + 2]],
                t, bodyDepth, bodyTri);
        }
        // Garments only: the body shell itself is not rasterized here.
        var labels = new List<string>();
        foreach (LiveGarment live in _liveGarments)
        {
            // Unlike the skirt diagnostic, a skipped garment adds no label. Labels stay aligned
            // because labelIndex is read from labels.Count when a garment is drawn.
            if (live.Indices.Length == 0
                || RbfxBridge.NodeGetWorldPosition(live.Node, out RbfxVector3 wp) != 0
                || RbfxBridge.NodeGetWorldRotation(live.Node, out RbfxQuaternion gq) != 0
                || RbfxBridge.NodeGetWorldScale(live.Node, out RbfxVector3 gs) != 0)
                continue;
            var origin = new Vector3(wp.X, wp.Y, wp.Z);
            var rot = new Quaternion(gq.X, gq.Y, gq.Z, gq.W);
            var scale = new Vector3(gs.X, gs.Y, gs.Z);
            var now = new Vector3[live.Buffer.Length];
            for (int i = 0; i < now.Length; i++)
                now[i] = ToCameraAxes(origin + Vector3.Transform(
                    new Vector3(-live.Buffer[i].X, live.Buffer[i].Y, live.Buffer[i].Z) * scale, rot));
            int labelIndex = labels.Count; labels.Add(live.Label);
            for (int t = 0; t < live.Indices.Length / 3; t++)
            {
                int id0 = (int)live.Indices[t * 3];
                int id1 = (int)live.Indices[t * 3 + 1];
                int id2 = (int)live.Indices[t * 3 + 2];
                int bvertex = live.Map is { } m ? m[id0] : id0;
                Raster(now[id0], now[id1], now[id2], labelIndex * 1_000_000 + bvertex,
                       clothDepth, clothId);
            }
        }
        // Per body triangle: pixel count, the garment id seen first, and Near, which keeps the
        // largest gap seen across the triangle's pixels.
        var body2 = new Dictionary<int, (int Px, int L, float Near)>();
        // The extent starts inverted at (1,1,0,0), so it stays inverted when no pixel qualifies.
        int px = 0; float u0 = 1f, v0 = 1f, u1 = 0f, v1 = 0f;
        for (int pixel = 0; pixel < pixelCount; pixel++)
        {
            float ck = clothDepth[pixel]; float bk = bodyDepth[pixel];
            // Kept only where both layers are drawn, the body is in front, and the garment is less
            // than thresholdCm behind it.
            if (!float.IsFinite(bk) || !float.IsFinite(ck) || bk >= ck || ck - bk >= thresholdCm)
                continue;
            px++;
            body2[bodyTri[pixel]] = body2.TryGetValue(bodyTri[pixel], out var e)
                ? (e.Px + 1, e.L, MathF.Max(e.Near, ck - bk))
                : (1, clothId[pixel], ck - bk);
            // View coordinates run from 0 to 1. With width 200, pixel 450 lies in column 50, so u
            // = 0.25, and in row 2, so v = 2/height.
            float u = (pixel % width) / (float)width, v = (pixel / width) / (float)height;
            u0 = MathF.Min(u0, u); v0 = MathF.Min(v0, v);
            u1 = MathF.Max(u1, u); v1 = MathF.Max(v1, v);
        }
        // Rows are sorted by pixel count, most first, with the garment label decoded from the
        // packed id.
        var rows = body2.OrderByDescending(kv => kv.Value.Px)
            .Select(kv => (kv.Key, kv.Value.Px, labels[kv.Value.L / 1_000_000], kv.Value.Near)).ToList();
        return (px, rows, (u0, v0, u1, v1));
    }

    /// <summary>The winding number of the posed body surface around each point, summed from
    /// the solid angles of its outward-facing triangles. Null when no body is posed.</summary>
    public double[]? MeasureWinding(IReadOnlyList<Vector3> pts)
    {
        if (BodyPose is null || BodySkin is null) return null;
        Vector3[] body = BodyPose.Evaluate();
        uint[] tri = OutwardIndices();
        var winding = new double[pts.Count];
        for (int p = 0; p < pts.Count; p++)
        {
            double px = pts[p].X;
            double py = pts[p].Y;
            double pz = pts[p].Z;
            double solid = 0d;
            // Every point is tested against every triangle, so the cost grows with points times
            // triangles.
            for (int t = 0; t + 2 < tri.Length; t += 3)
            {
                Vector3 a = body[(int)tri[t]];
                Vector3 b = body[(int)tri[t + 1]];
                Vector3 c = body[(int)tri[t + 2]];
                double ax = a.X - px, ay = a.Y - py, az = a.Z - pz;
                double bx = b.X - px, by = b.Y - py, bz = b.Z - pz;
                double cx = c.X - px, cy = c.Y - py, cz = c.Z - pz;
                double la = Math.Sqrt(ax * ax + ay * ay + az * az);
                double lb = Math.Sqrt(bx * bx + by * by + bz * bz);
                double lc = Math.Sqrt(cx * cx + cy * cy + cz * cz);
                // det is the scalar triple product a·(b×c) and den the matching denominator of the
                // tetrahedron solid-angle formula. 2·atan2(det, den) is the signed solid angle the
                // triangle subtends at the point, kept in the right quadrant by atan2.
                double det = ax * (by * cz - bz * cy) - ay * (bx * cz - bz * cx) + az * (bx * cy - by * cx);
                double den = la * lb * lc + (ax * bx + ay * by + az * bz) * lc
                    + (ax * cx + ay * cy + az * cz) * lb + (bx * cx + by * cy + bz * cz) * la;
                solid += 2d * Math.Atan2(det, den);
            }
            // Dividing the total solid angle by 4π gives the winding number. For a closed surface
            // wound outward, a point inside sums to about 1 and a point outside to about 0, with
            // the sign following the winding.
            winding[p] = solid / (4d * Math.PI);
        }
        return winding;
    }

    /// <summary>The posed garment pushed out of the posed body by the given margin: new
    /// positions, how many vertices moved and the largest push. Null when either is missing.</summary>
    public (Vector3[] Positions, int Pushed, double MaxPushCm)? EvaluatePushedGarment(double marginCm = 0.5, int rings = 2)
    {
        if (GarmentPose is null || BodyPose is null || BodySkin is null || Garment is null) return null;
        // Float poses are copied into Vec3 for the push-out routine, and its positions are
        // converted back to float Vector3.
        Vec3[] body = BodyPose.Evaluate().Select(v => new Vec3(v.X, v.Y, v.Z)).ToArray();
        Vec3[] garment = GarmentPose.Evaluate().Select(v => new Vec3(v.X, v.Y, v.Z)).ToArray();
        // The reversed body triangles and the garment's own triangles go in with the margin and
        // ring count as given.
        GarmentPushOut.Result result = GarmentPushOut.Apply(body, OutwardIndices(), garment, Garment.Triangles, marginCm, rings);
        return (result.Positions.Select(v => new Vector3((float)v.X, (float)v.Y, (float)v.Z)).ToArray(),
            result.Pushed, result.MaxPushCm);
    }

    /// <summary>The body's triangle list with every triangle's winding reversed, cached
    /// until the body skin's index count changes.</summary>
    private uint[] OutwardIndices()
    {
        uint[]? cached = _outwardIndices;
        // The cache is keyed on the index count alone, so a skin with the same count but different
        // triangles reuses the old list.
        if (cached is not null && cached.Length == BodySkin?.Indices.Length) return cached;
        // Callers check BodySkin first; reaching here without one would throw on this access.
        ReadOnlySpan<uint> tri = BodySkin!.Indices;
        var winding = new uint[tri.Length];
        for (int t = 0; t + 2 < winding.Length; t += 3)
        {
            // Swapping the second and third corner reverses each triangle, so (0,1,2) becomes
            // (0,2,1). Indices past the last whole triangle stay 0.
            winding[t] = tri[t]; winding[t + 1] = tri[t + 2]; winding[t + 2] = tri[t + 1];
        }
        return _outwardIndices = winding;
    }

    /// <summary>Signed distance of each given garment point to the posed body surface.</summary>
    public double[]? MeasureSigned(IReadOnlyList<Vector3> garmentNow)
    {
        if (BodyPose is null || BodySkin is null) return null;
        // Body positions and the caller's points are copied to Vec3 and measured against the
        // cached reversed triangles.
        return GarmentPenetrationMeter.SignedDistanceCm(
            BodyPose.Evaluate().Select(v => new Vec3(v.X, v.Y, v.Z)).ToArray(),
            OutwardIndices(),
            garmentNow.Select(v => new Vec3(v.X, v.Y, v.Z)).ToArray());
    }

    /// <summary>Signed distance of each posed garment vertex to the posed body surface.</summary>
    public double[]? MeasureSigned()
    {
        if (GarmentPose is null || BodyPose is null || BodySkin is null) return null;
        Vector3[] bodyNow = BodyPose.Evaluate();
        Vector3[] garmentNow = GarmentPose.Evaluate();
        Vec3[] body = bodyNow.Select(v => new Vec3(v.X, v.Y, v.Z)).ToArray();
        Vec3[] garment = garmentNow.Select(v => new Vec3(v.X, v.Y, v.Z)).ToArray();
        // Builds the same reversed triangle list as OutwardIndices afresh rather than reading the
        // cache.
        var outward = new uint[BodySkin.Indices.Length];
        for (int t = 0; t + 2 < outward.Length; t += 3)
        {
            outward[t] = BodySkin.Indices[t];
            outward[t + 1] = BodySkin.Indices[t + 2];
            outward[t + 2] = BodySkin.Indices[t + 1];
        }
        return GarmentPenetrationMeter.SignedDistanceCm(body, outward, garment);
    }

    /// <summary>Measures the elbow corrective on both sides for the current skin matrices
    /// (left then right: two measures and the drive each), optionally appending the matrices
    /// to a dump file. All NaN when nothing is posed or no corrective is set up.</summary>
    public (double, double, double, double, double, double) ProbeElbow(string dumpPath, int frame, double t)
    {
        // Returned when the body is unposed or has no skin, and when no corrective is set up.
        var none = (double.NaN, double.NaN, double.NaN, double.NaN, double.NaN, double.NaN);
        if (BodyPose is null || BodySkin is not { } skin) return none;
        float[] skinMatrices = BodyPose.SkinMatricesAppSpace();
        // The dump comes before the corrective check, so matrices are recorded even without a
        // corrective.
        if (ElbowDumpOn)
        {
            if (_elbowDump is null)
            {
                // Opened on the first dumped frame and kept until ProbeElbowEnd. File.Create
                // truncates any file already at the path, and the seed path is written alongside,
                // empty when none is loaded.
                _elbowDump = new BinaryWriter(File.Create(dumpPath));
                File.WriteAllText(dumpPath + ".seed.txt", LoadedSeedPath ?? "");
            }
            // Each record holds the frame as an int, the time as a double, the matrix float count
            // as an int, then the floats.
            _elbowDump.Write(frame);
            _elbowDump.Write(t);
            _elbowDump.Write(skinMatrices.Length);
            foreach (float m in skinMatrices) _elbowDump.Write(m);
        }
        if (_elbow is null) return none;
        double leftA = double.NaN, leftB = double.NaN, leftDrive = double.NaN;
        double rightA = double.NaN, rightB = double.NaN, rightDrive = double.NaN;
        // One weight buffer, sized to the corrective's keys, is reused for both sides;
        // DriveWeights fills it before Measure reads it.
        var weights = new float[ElbowCorrective.Keys.Length];
        foreach (ElbowCorrective.Side side in _elbow.Sides)
        {
            ElbowCorrective.DriveWeights(skinMatrices, 0, side, weights, out float drive, out _);
            var (a, b, _) = ElbowCorrective.Measure(skin, side, skinMatrices, 0, weights);
            // Only a side named "L" fills the left values; any other name fills the right, and an
            // absent side leaves its values NaN.
            if (side.Name == "L")
            {
                leftA = a;
                leftB = b;
                leftDrive = drive;
            }
            else
            {
                rightA = a;
                rightB = b;
                rightDrive = drive;
            }
        }
        return (leftA, leftB, leftDrive, rightA, rightB, rightDrive);
    }

    /// <summary>Closes the elbow dump, if one is open.</summary>
    public void ProbeElbowEnd()
    {
        // After closing, the next dumped probe creates the file again from empty.
        _elbowDump?.Dispose();
        _elbowDump = null;
    }
}
