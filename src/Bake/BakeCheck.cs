/*
 * Measures how a baked multi-layer cloth simulation looks on a skinned body. On every `every`-th
 * frame after the lead-in, it skins the body with linear blend skinning and casts short rays
 * inward from watched skin vertices against all cloth. It also casts from watched inner-garment
 * vertices against the garments layered outside them. Hits deeper than MinDepthCm count as pokes,
 * but a poke whose point is still covered from outside is counted separately as between layers.
 * Results come back as Poke records, with text breakdowns left in the static SkinDetail and
 * ClothDetail properties. HiddenBody and HiddenBodySeated build per-triangle masks of skin under
 * clothes, which Measure can take so that it stops watching skin nobody can see.
 */
using System.Numerics;
using NorroRia.Pattern;
namespace NorroRia.Bake;
/// <summary>
/// 実際に焼いたデータで見栄えを測る。
/// 肌から内側へ服を探して 0.1cm 未満は数えず、外側をまだ服が覆っている点は層の間として別に数える。
/// </summary>
public static class BakeCheck
{
    /// <summary>内側へ探す距離 cm</summary>
    public const float PokeReachCm = 3f;
    /// <summary>覆っている服を外へ探す距離 cm</summary>
    public const float CoverReachCm = 25f;
    /// <summary>これより手前の交差は見ない cm</summary>
    public const float MinDepthCm = 0.1f;
    public static readonly bool PuffSeamNotEdge = false;
    public static readonly double FrillNeckMarginCm;
    private static readonly float SkirtTopFraction = 0;
    private static readonly double SeatHideMaxGapCm = 3.5;
    /// <summary>座った姿勢で腕の肌も隠すか</summary>
    private static readonly bool SeatHideArmsToo = false;
    /// <summary>座った姿勢で隠してよい肌の法線 Y の下限</summary>
    private static readonly double SeatHideMinNormalY = -0.2;
    /// <summary>
    /// Overwritten by every Measure call with the per-bone skin poke breakdown; it is shared static
    /// state, so read it right after the Measure call it belongs to.
    /// </summary>
    public static string? SkinDetail { get; private set; }
    /// <summary>
    /// Set by Measure in the same way for garment-on-garment pokes; it is an empty string when no
    /// inner garment vertex ever poked.
    /// </summary>
    public static string? ClothDetail { get; private set; }
    /// <summary>
    /// Layers are given inner to outer, because Measure treats every layer after a given one as
    /// lying outside it. NotEdge, NeckMarginCm and DropVertices are read only by HiddenBody.
    /// </summary>
    public sealed record Layer(string GarmentId, BakeData Bake, IReadOnlySet<int>? NotEdge = null,
        double? NeckMarginCm = null, IReadOnlySet<int>? DropVertices = null);
    /// <summary>
    /// Frame fields are absolute frame numbers and stay -1 when no frame set them. Total and
    /// BetweenLayers count vertex-frames, so one vertex poking in 10 checked frames adds 10.
    /// </summary>
    public sealed record Poke(int Frames, int FramesWithPoke, long Total, int WorstCount, int WorstFrame,
        float WorstDepthCm, int WorstDepthFrame, long BetweenLayers,
        string WorstWhere, string FramesByWhere = "");
    /// <summary>
    /// Watched is the number of skin vertices tested each frame; Cloth has one entry per layer
    /// except the outermost.
    /// </summary>
    public sealed record Result(int CheckedFrames, int Watched, Poke Skin, IReadOnlyList<(string Cloth, Poke Between)> Cloth);
    /// <summary>
    /// layers must not be empty, since Min over layers and layers[0] would throw, and every must be
    /// positive or f never advances. hiddenBodyTriangles is honoured only when it has exactly one
    /// entry per body triangle; progress receives each checked frame number.
    /// </summary>
    public static Result Measure(BodySeedSkin.Result seed, BodyPoses poses, IReadOnlyList<Layer> layers,
        int every = 2, Action<int>? progress = null, bool[]? hiddenBodyTriangles = null)
    {
        int nb = seed.VertexCount;
        // Rest positions of the body, narrowed from the seed's double-precision vertices to float.
        var rest = new Vector3[nb];
        for (int v = 0; v < nb; v++)
        {
            rest[v] = new Vector3((float)seed.Vertices[v].X, (float)seed.Vertices[v].Y, (float)seed.Vertices[v].Z);
        }
        var (bi, bw) = Normalize(seed.BoneIndices, seed.BoneWeights, nb);
        var skin = new string[nb];
        for (int v = 0; v < nb; v++)
        {
            // Picks the strongest of the four influences; on a tie the lower slot wins because
            // only a strictly larger weight replaces it. The bone name labels where a poke
            // happens.
            int dom = 0;
            for (int i = 1; i < 4; i++)
            {
                if (bw[v * 4 + i] > bw[v * 4 + dom])
                {
                    dom = i;
                }
            }
            skin[v] = seed.Bones[bi[v * 4 + dom]].Name;
        }
        var skinTris = seed.Indices;
        // All layers are merged into one vertex space so a single caster sees every garment, with
        // offsets[l] marking where layer l starts. If layer 0 has 100 vertices, index 5 of layer 1
        // becomes 105.
        var totalVerts = layers.Sum(l => l.Bake.Verts);
        var cloth = new List<uint>();
        var offsets = new int[layers.Count];
        int acc = 0;
        for (int l = 0; l < layers.Count; l++)
        {
            offsets[l] = acc;
            foreach (uint i in layers[l].Bake.Indices)
            {
                cloth.Add((uint)(acc + i));
            }
            acc += layers[l].Bake.Verts;
        }
        var clothArr = cloth.ToArray();
        // Only frames that every layer has are checked; lead-in and time step come from the first
        // layer, so layers are expected to share them.
        int frames = layers.Min(l => l.Bake.Frames);
        int lead = layers[0].Bake.LeadIn;
        float dt = layers[0].Bake.Dt;
        // Builds a fresh flat xyz array for frame f, with each layer copied at its offset times
        // three; every call returns a new array, so a Caster built on one is not changed by later
        // frames.
        float[] posed(int f)
        {
            float[] m = new float[totalVerts * 3];
            for (int l = 0; l < layers.Count; l++)
            {
                layers[l].Bake.Frame(f).CopyTo(m.AsSpan(offsets[l] * 3));
            }
            return m;
        }
        // Linear blend skinning for frame f. Each frame holds BoneCount blocks of 12 floats: three
        // triples give where the X, Y and Z axes map, and the last triple is the translation, so a
        // bone adds (M·rest + t)·w. Zero weights are skipped.
        Vector3[] skinned(int f)
        {
            var m = poses.Matrices.AsSpan(f * poses.BoneCount * 12, poses.BoneCount * 12);
            var sv = new Vector3[nb];
            for (int v = 0; v < nb; v++)
            {
                var r = rest[v];
                float x = 0, y = 0, z = 0;
                for (int k = 0; k < 4; k++)
                {
                    float w = bw[v * 4 + k];
                    if (w <= 0)
                    {
                        continue;
                    }
                    int at = bi[v * 4 + k] * 12;
                    x += (r.X * m[at] + r.Y * m[at + 3] + r.Z * m[at + 6] + m[at + 9]) * w;
                    y += (r.X * m[at + 1] + r.Y * m[at + 4] + r.Z * m[at + 7] + m[at + 10]) * w;
                    z += (r.X * m[at + 2] + r.Y * m[at + 5] + r.Z * m[at + 8] + m[at + 11]) * w;
                }
                sv[v] = new Vector3(x, y, z);
            }
            return sv;
        }
        // Frame 0 decides which vertices are worth watching, using the skinned body, its normals
        // and all cloth at frame 0.
        var v0 = skinned(0);
        var n0 = Normals(v0, skinTris);
        var caster = new Caster(posed(0), clothArr);
        var isSkin = new bool[nb];
        // A vertex counts as skin if it belongs to at least one triangle that is not hidden, so
        // vertices on the border of a hidden region are still watched. A mask of the wrong length
        // is ignored, and every triangle then counts as visible.
        for (int t = 0; t * 3 + 2 < skinTris.Length; t++)
        {
            if (hiddenBodyTriangles is null || hiddenBodyTriangles.Length * 3 != skinTris.Length || !hiddenBodyTriangles[t])
            {
                isSkin[skinTris[t * 3]] = isSkin[skinTris[t * 3 + 1]] = isSkin[skinTris[t * 3 + 2]] = true;
            }
        }
        var skinVertices = new List<int>();
        for (int v = 0; v < nb; v++)
        {
            // Only skin with some cloth within CoverReachCm outward at frame 0 is watched; the
            // 0.02 start skips hits at the ray origin. Skin that is bare at frame 0 is never
            // checked in later frames.
            if (isSkin[v] && !float.IsNaN(caster.Hit(v0[v], n0[v], 0.02f, CoverReachCm)))
            {
                skinVertices.Add(v);
            }
        }
        var pairs = new List<(int Upper, int[] Verts, uint[] Tris, string Cloth)>();
        var ov = posed(0);
        // For each layer but the outermost, builds a caster over all layers after it in the merged
        // vertex space, so garment u is tested against everything outside it at once.
        for (int u = 0; u + 1 < layers.Count; u++)
        {
            var tris = new List<uint>();
            for (int l = u + 1; l < layers.Count; l++)
            {
                foreach (uint i in layers[l].Bake.Indices)
                {
                    tris.Add((uint)(offsets[l] + i));
                }
            }
            var arr = tris.ToArray();
            var caster2 = new Caster(ov, arr);
            var pos0 = new Vector3[layers[u].Bake.Verts];
            var s0 = layers[u].Bake.Frame(0);
            for (int v = 0; v < pos0.Length; v++)
            {
                pos0[v] = new Vector3(s0[v * 3], s0[v * 3 + 1], s0[v * 3 + 2]);
            }
            var n02 = Normals(pos0, layers[u].Bake.Indices);
            // Watched vertices of garment u are those used by its triangles that an outer layer
            // covers within CoverReachCm at frame 0.
            var verts = layers[u].Bake.Indices.Select(i => (int)i).Distinct().Where(v => !float.IsNaN(caster2.Hit(pos0[v], n02[v], 0.02f, CoverReachCm))).ToArray();
            // The label is the inner garment id, an arrow, then the outer ids joined by plus
            // signs.
            pairs.Add((u, verts, arr, layers[u].GarmentId + "→" + string.Join("+", layers.Skip(u + 1).Select(x => x.GarmentId))));
        }
        var acc0 = new Acc();
        var clothAccs = pairs.Select(_ => new Acc()).ToArray();
        var clothSeen = pairs.Select(_ => new Dictionary<int, (int Frames, float Worst, int WorstFrame)>()).ToArray();
        // Keyed by dominant bone name, this holds the first and last frame a poke was seen there
        // and, per vertex, how many checked frames it poked in.
        var bySkinVertexWhere = new Dictionary<string, (int From, int To, SortedDictionary<int, int>)>();
        // Text for the cloth point hit the first time each skin vertex poked.
        var hitBy = new Dictionary<int, string>();
        int checkedFrames = 0;
        // Steps from the lead-in to frames minus one by every; lead 10, frames 100 and every 2
        // give 45 checks.
        for (int f = lead; f < frames; f += every)
        {
            var b = posed(f);
            var body = skinned(f);
            var n = Normals(body, skinTris);
            // The cloth caster is rebuilt each frame from that frame's positions.
            var c2 = new Caster(b, clothArr);
            int count = 0;
            float worst = 0;
            var where = new Dictionary<string, int>();
            foreach (int v in skinVertices)
            {
                // Casts into the body along the inverted normal for up to 3 cm (the PokeReachCm
                // value), ignoring hits closer than MinDepthCm. A hit means the cloth surface lies
                // inside the skin, and d is the poke depth.
                float d = c2.Hit(body[v], -n[v], MinDepthCm, 3f);
                if (float.IsNaN(d))
                {
                    continue;
                }
                // 外側をまだ服が覆っているなら層の間として別に数える
                if (!float.IsNaN(c2.Hit(body[v], n[v], 0.02f, CoverReachCm)))
                {
                    // Between counts vertex-frames and adds nothing to count, worst or where.
                    acc0.Between++;
                    continue;
                }
                count++;
                worst = Math.Max(worst, d);
                where[skin[v]] = where.GetValueOrDefault(skin[v]) + 1;
                // where counts vertices per bone for this frame only; it becomes Acc.WorstWhere if
                // this frame has the most pokes so far.
                if (!bySkinVertexWhere.TryGetValue(skin[v], out var seen))
                {
                    bySkinVertexWhere[skin[v]] = seen = (f, f, new());
                }
                // Frames only increase, so From keeps the first frame and To moves to the latest.
                // The tuple is stored again because value tuples are copied, while the inner
                // dictionary is shared and updated in place below.
                bySkinVertexWhere[skin[v]] = (Math.Min(seen.From, f), Math.Max(seen.To, f), seen.Item3);
                seen.Item3[v] = seen.Item3.GetValueOrDefault(v) + 1;
                // The inward ray is cast again because the cover check above replaced LastVertex;
                // LastVertex is the first vertex of the nearest triangle hit, in merged space.
                if (!hitBy.ContainsKey(v))
                {
                    c2.Hit(body[v], -n[v], MinDepthCm, 3f);
                    int hitVertex = c2.LastVertex;
                    int hl = 0;
                    // Walks offsets to find the layer that owns the vertex: with offsets 0, 100
                    // and 250, vertex 130 is layer 1, local vertex 30.
                    while (hl + 1 < layers.Count && hitVertex >= offsets[hl + 1])
                    {
                        hl++;
                    }
                    // どの点が、どのくらい深くめり込んでいたか
                    hitBy[v] = hitVertex < 0 ? "?" : $"{layers[hl].GarmentId}#{hitVertex - offsets[hl]} 深さ {d:F2}cm 時刻 {(f - lead) * dt:F2}秒";
                }
            }
            // Add is called for every checked frame, including frames with no pokes, so FramesWith
            // counts only frames with at least one poke.
            acc0.Add(f, count, worst, where);
            for (int p = 0; p < pairs.Count; p++)
            {
                // Applies the same two-ray test to each inner garment against the garments outside
                // it, using the inner garment's own positions and normals at frame f.
                var (upper, verts, arr, _) = pairs[p];
                var ca = new Caster(b, arr);
                var vp = new Vector3[layers[upper].Bake.Verts];
                var sp = layers[upper].Bake.Frame(f);
                for (int v = 0; v < vp.Length; v++)
                {
                    vp[v] = new Vector3(sp[v * 3], sp[v * 3 + 1], sp[v * 3 + 2]);
                }
                var np = Normals(vp, layers[upper].Bake.Indices);
                int c3 = 0;
                float w3 = 0;
                foreach (int v in verts)
                {
                    float d = ca.Hit(vp[v], -np[v], MinDepthCm, 3f);
                    if (float.IsNaN(d))
                    {
                        continue;
                    }
                    if (!float.IsNaN(ca.Hit(vp[v], np[v], 0.02f, CoverReachCm)))
                    {
                        clothAccs[p].Between++;
                        continue;
                    }
                    c3++;
                    w3 = Math.Max(w3, d);
                    var seen = clothSeen[p].GetValueOrDefault(v);
                    // The comparison uses the old worst, so WorstFrame moves only when this depth
                    // is strictly deeper; a first entry starts from a default of zero frames and
                    // depth 0.
                    clothSeen[p][v] = (seen.Frames + 1, Math.Max(seen.Worst, d), d > seen.Worst ? f : seen.WorstFrame);
                }
                // Garment pairs pass no bone map, so their WorstWhere stays null and their
                // FramesByWhere stays empty.
                clothAccs[p].Add(f, c3, w3, null);
            }
            checkedFrames++;
            progress?.Invoke(f);
        }
        // Converts a frame to seconds after the lead-in: with lead 10 and dt 0.02, frame 130 gives
        // 2.40秒.
        string TimeText(int f)
        {
            return $"{(f - lead) * dt:0.00}秒";
        }
        // The WorstWhere text is the time of the worst frame plus its four busiest bones.
        // FramesByWhere lists every bone with the number of checked frames it poked in, most
        // first.
        Poke ToPoke(Acc a)
        {
            return new Poke(checkedFrames, a.FramesWith, a.Total, a.WorstCount, a.WorstFrame, a.WorstDepth, a.WorstDepthFrame, a.Between,
                a.WorstWhere is null ? "" : TimeText(a.WorstFrame) + "：" + string.Join("・", a.WorstWhere.OrderByDescending(kv => kv.Value).Take(4).Select(kv => $"{kv.Key} {kv.Value}")),
                string.Join("・", a.FramesByWhere.OrderByDescending(kv => kv.Value).Select(kv => $"{kv.Key} {kv.Value}")));
        }
        // Bones are ordered by their most frequent vertex. Each lists its time span, its number of
        // distinct poking vertices, and its top three vertices with rest position and the first
        // cloth point hit. Every entry holds at least one vertex, since it is created in the same
        // step that counts one.
        SkinDetail = string.Join("／", bySkinVertexWhere.OrderByDescending(kv => kv.Value.Item3.Values.Max())
            .Select(kv => $"{kv.Key} {TimeText(kv.Value.From)}〜{TimeText(kv.Value.To)} 点 {kv.Value.Item3.Count} 個（"
                + string.Join("・", kv.Value.Item3.OrderByDescending(x => x.Value).Take(3)
                    .Select(x => $"#{x.Key} {x.Value}回 A姿勢 x{rest[x.Key].X:0.0} y{rest[x.Key].Y:0.0} z{rest[x.Key].Z:0.0} 当たった布 {hitBy.GetValueOrDefault(x.Key, "?")}"))
                + "）"));
        // Only pairs with at least one poking vertex appear, and the positions shown are the inner
        // garment's frame-0 coordinates.
        ClothDetail = string.Join("／", pairs.Select((p, k) => (p, k)).Where(x => clothSeen[x.k].Count > 0).Select(x =>
        {
            var f0 = layers[x.p.Upper].Bake.Frame(0).ToArray();
            return $"{x.p.Cloth} 点 {clothSeen[x.k].Count} 個（"
                + string.Join("・", clothSeen[x.k].OrderByDescending(kv => kv.Value.Frames).Take(3)
                    .Select(kv => $"#{kv.Key} {kv.Value.Frames}回 A姿勢 x{f0[kv.Key * 3]:0.0} y{f0[kv.Key * 3 + 1]:0.0} z{f0[kv.Key * 3 + 2]:0.0} 最深 {kv.Value.Worst:F2}cm（{TimeText(kv.Value.WorstFrame)}）"))
                + "）";
        }));
        return new Result(checkedFrames, skinVertices.Count, ToPoke(acc0),
            pairs.Select((p, k) => (p.Cloth, ToPoke(clothAccs[k]))).ToList());
    }
    /// <summary>
    /// 服の下の肌を三角形で判定する。
    /// </summary>
    public static (bool[] Hidden, string Note) HiddenBody(BodySeedSkin.Result seed, IReadOnlyList<Layer> layers)
    {
        // One flag per body triangle, OR-ed over all layers, so a triangle hidden by any garment
        // stays hidden.
        var hidden = new bool[seed.Indices.Length / 3];
        var notes = new List<string>();
        foreach (var layer in layers)
        {
            // Each layer's frame-0 cloth is compared against the seed's rest vertices, so frame 0
            // is expected to match that pose.
            var pos = layer.Bake.Frame(0);
            var p = new Vec3[layer.Bake.Verts];
            for (int v = 0; v < p.Length; v++)
            {
                p[v] = new Vec3(pos[v * 3], pos[v * 3 + 1], pos[v * 3 + 2]);
            }
            var tris = new int[layer.Bake.TriangleCount][];
            for (int t = 0; t < tris.Length; t++)
            {
                tris[t] = [(int)layer.Bake.Indices[t * 3], (int)layer.Bake.Indices[t * 3 + 1], (int)layer.Bake.Indices[t * 3 + 2]];
            }
            // Triangles touching any dropped vertex are removed before the search; a layer with
            // nothing left adds no flags and no note.
            if (layer.DropVertices is { Count: > 0 } undraped)
            {
                tris = tris.Where(t => !undraped.Contains(t[0]) && !undraped.Contains(t[1]) && !undraped.Contains(t[2])).ToArray();
            }
            if (tris.Length == 0)
            {
                continue;
            }
            // Runs the per-layer search with a fixed 8 cm gap and 5 cm margin, plus the layer's
            // own NotEdge set and neck margin.
            var r = BodyUnderGarment.Find(seed.Vertices, seed.Indices, p, tris, maxGapCm: 8.0, edgeMarginCm: 5.0, notEdge: layer.NotEdge, neckMarginCm: layer.NeckMarginCm);
            for (int t = 0; t < hidden.Length; t++)
            {
                hidden[t] |= r.HiddenTriangle[t];
            }
            notes.Add($"{layer.GarmentId} {r.Hidden}");
            // Debug messages are drained after each layer, so each one is tagged with the garment
            // that produced it.
            while (BodyUnderGarment.Debug.TryTake(out string? ds))
            {
                notes.Add("[" + layer.GarmentId + "] " + ds);
            }
        }
        if (SkirtTopFraction > 0)
        {
            // スカートだけでなくワンピースもその下を透かす
            foreach (var skirt in layers.Where(l => l.GarmentId == "skirt" || GarmentKinds.IsDress(l.GarmentId)))
            {
                var pose0 = skirt.Bake.Frame(0).ToArray();
                uint[] skirtTris = Enumerable.Range(0, skirt.Bake.Verts).Select(i => (uint)i).ToArray();
                if (skirtTris.Length == 0)
                {
                    continue;
                }
                float top = float.MinValue, floor = float.MaxValue;
                foreach (uint t in skirtTris)
                {
                    top = Math.Max(top, pose0[t * 3 + 1]);
                    floor = Math.Min(floor, pose0[t * 3 + 1]);
                }
                double cx = 0, cz = 0;
                foreach (uint t in skirtTris)
                {
                    cx += pose0[t * 3]; cz += pose0[t * 3 + 2];
                }
                float skirtX = (float)(cx / skirtTris.Length);
                float skirtZ = (float)(cz / skirtTris.Length);
                const int bins = 72;
                int Bin(float x, float z)
                {
                    return ((int)Math.Floor((Math.Atan2(z - skirtZ, x - skirtX) + Math.PI) / (2 * Math.PI) * bins) % bins + bins) % bins;
                }
                int pillars = (int)Math.Ceiling((top - floor) / 2f) + 1;
                var radius = new float[bins * pillars];
                foreach (var layer in layers)
                {
                    var q = layer == skirt ? pose0 : layer.Bake.Frame(0).ToArray();
                    foreach (uint t in (layer == skirt ? skirtTris : Enumerable.Range(0, layer.Bake.Verts).Select(i => (uint)i)))
                    {
                        float x = q[t * 3], y = q[t * 3 + 1], z = q[t * 3 + 2];
                        if (y > top || y < floor)
                        {
                            continue;
                        }
                        int pillar = Math.Clamp((int)((top - y) / 2f), 0, pillars - 1);
                        float rd = MathF.Sqrt((x - skirtX) * (x - skirtX) + (z - skirtZ) * (z - skirtZ));
                        int bin = Bin(x, z);
                        for (int d = -1; d <= 1; d++)
                        {
                            int b2 = ((bin + d) % bins + bins) % bins * pillars + pillar;
                            radius[b2] = Math.Max(radius[b2], rd);
                        }
                    }
                }
                float aboveTop = top;
                if (GarmentKinds.IsDress(skirt.GarmentId))
                {
                    float o0 = float.MaxValue, o1 = float.MinValue;
                    foreach (Vec3 v in seed.Vertices) { o0 = Math.Min(o0, (float)v.Y); o1 = Math.Max(o1, (float)v.Y); }
                    aboveTop = o0 + 0.615f * (o1 - o0);
                }
                float threshold = aboveTop - (aboveTop - floor) * SkirtTopFraction;
                var arms = new HashSet<int>(seed.Subtree("Upper_arm_L"));
                arms.UnionWith(seed.Subtree("Upper_arm_R"));
                var underArm = new bool[seed.VertexCount];
                for (int v = 0; v < seed.VertexCount; v++)
                {
                    int dom = -1; float w = 0;
                    for (int k = 0; k < 4; k++)
                    {
                        if (seed.BoneWeights[v * 4 + k] > w)
                        {
                            w = seed.BoneWeights[v * 4 + k]; dom = seed.BoneIndices[v * 4 + k];
                        }
                    }
                    underArm[v] = dom >= 0 && arms.Contains(dom);
                }
                var skin = new bool[seed.VertexCount];
                for (int v = 0; v < seed.VertexCount; v++)
                {
                    var (x, y, z) = ((float)seed.Vertices[v].X, (float)seed.Vertices[v].Y, (float)seed.Vertices[v].Z);
                    if (y > aboveTop || y < threshold || underArm[v])
                    {
                        continue;
                    }
                    int pillar = Math.Clamp((int)((top - y) / 2f), 0, pillars - 1);
                    float rd = MathF.Sqrt((x - skirtX) * (x - skirtX) + (z - skirtZ) * (z - skirtZ));
                    skin[v] = rd < radius[Bin(x, z) * pillars + pillar] + 3f;
                }
                int extra = 0;
                for (int t = 0; t < hidden.Length; t++)
                {
                    if (!hidden[t] && skin[seed.Indices[t * 3]] && skin[seed.Indices[t * 3 + 1]] && skin[seed.Indices[t * 3 + 2]])
                    {
                        hidden[t] = true; extra++;
                    }
                }
                notes.Add($"{skirt.GarmentId}のスカートの上 {SkirtTopFraction:0.##}（y {threshold:F1}〜{aboveTop:F1}cm）で足した {extra}");
            }
        }
        return (hidden, $"服の下の肌: 三角形 {hidden.Count(h => h)}/{hidden.Length}（{string.Join("・", notes)}）");
    }
    /// <summary>
    /// boneMatrices holds one 12-float block per bone, in the same layout Measure uses. settled
    /// gives each garment's seated positions and triangles, and only skirts and dresses among them
    /// are used.
    /// </summary>
    public static (bool[] Hidden, string Note) HiddenBodySeated(BodySeedSkin.Result seed, float[] boneMatrices,
        IReadOnlyList<(string GarmentId, float[] Pose, uint[] Triangles)> settled)
    {
        int n = seed.VertexCount;
        // Skins the seed in double precision into the seated pose, with weights normalized as in
        // Measure.
        var (bi, bw) = Normalize(seed.BoneIndices, seed.BoneWeights, n);
        var skin = new Vec3[n];
        for (int v = 0; v < n; v++)
        {
            var p = seed.Vertices[v];
            double x = 0, y = 0, z = 0;
            for (int k = 0; k < 4; k++)
            {
                float w = bw[v * 4 + k];
                if (w <= 0)
                {
                    continue;
                }
                int at = bi[v * 4 + k] * 12;
                float[] m = boneMatrices;
                x += (p.X * m[at] + p.Y * m[at + 3] + p.Z * m[at + 6] + m[at + 9]) * w;
                y += (p.X * m[at + 1] + p.Y * m[at + 4] + p.Z * m[at + 7] + m[at + 10]) * w;
                z += (p.X * m[at + 2] + p.Y * m[at + 5] + p.Z * m[at + 8] + m[at + 11]) * w;
            }
            skin[v] = new Vec3(x, y, z);
        }
        var normal = GarmentPenetrationMeter.VertexNormals(skin, seed.Indices);
        var arms = new HashSet<int>(seed.Subtree("Upper_arm_L"));
        arms.UnionWith(seed.Subtree("Upper_arm_R"));
        var underArm = new bool[n];
        for (int v = 0; v < n; v++)
        {
            int dom = 0;
            for (int k = 1; k < 4; k++)
            {
                if (bw[v * 4 + k] > bw[v * 4 + dom])
                {
                    dom = k;
                }
            }
            // A vertex is excluded when its dominant bone lies under either upper arm (unless
            // SeatHideArmsToo is set) or when its normal points down. Since && binds before ||, a
            // normal Y of -0.5 excludes the vertex even off the arms.
            underArm[v] = arms.Contains(bi[v * 4 + dom]) && !SeatHideArmsToo || normal[v].Y < SeatHideMinNormalY;
        }
        var hidden = new bool[seed.Indices.Length / 3];
        var notes = new List<string>();
        foreach (var (garment, pose, triangles) in settled)
        {
            if (garment != "skirt" && !GarmentKinds.IsDress(garment))
            {
                continue;
            }
            var vertices = new Vec3[pose.Length / 3];
            for (int v = 0; v < vertices.Length; v++)
            {
                vertices[v] = new Vec3(pose[v * 3], pose[v * 3 + 1], pose[v * 3 + 2]);
            }
            var tris = new int[triangles.Length / 3][];
            for (int t = 0; t < tris.Length; t++)
            {
                tris[t] = [(int)triangles[t * 3], (int)triangles[t * 3 + 1], (int)triangles[t * 3 + 2]];
            }
            // Uses a tighter gap than the standing 8 cm, and passes no NotEdge set or neck margin.
            var r = BodyUnderGarment.Find(skin, seed.Indices, vertices, tris, maxGapCm: SeatHideMaxGapCm, edgeMarginCm: 5.0);
            int extra = 0;
            for (int t = 0; t < hidden.Length; t++)
            {
                // A triangle is hidden only if none of its three vertices is excluded. extra
                // counts only newly set flags, so overlap between two garments is not counted
                // twice.
                if (r.HiddenTriangle[t] && !hidden[t] && !underArm[seed.Indices[t * 3]] && !underArm[seed.Indices[t * 3 + 1]] && !underArm[seed.Indices[t * 3 + 2]])
                {
                    hidden[t] = true;
                    extra++;
                }
            }
            notes.Add($"{garment} {extra}（縁から 5cm 以上内側・布まで {SeatHideMaxGapCm:0.#}cm 以内・腕と手と下向きの肌を除く）");
        }
        return (hidden, $"座った姿勢の服の下の肌: 三角形 {hidden.Count(h => h)}/{hidden.Length}（{string.Join("・", notes)}）");
    }
    /// <summary>フレームの時刻（助走の後からの秒）。まだ -1 のフレームは「-」。</summary>
    public static string WhenText(int frame, int leadIn, float dt) =>
        frame >= 0 ? $"{(frame - leadIn) * dt:0.00}秒" : "-";

    /// <summary>
    /// leadIn and dt are passed in, not stored in Result, so they must be the first layer's lead-in
    /// and time step for times to agree with Measure's text.
    /// </summary>
    public static string Describe(Result r, int leadIn, float dt)
    {
        string TimeText(int f)
        {
            // Frame fields still at -1 print as a dash.
            return f >= 0 ? $"{(f - leadIn) * dt:0.00}秒" : "-";
        }
        string PokeText(Poke p)
        {
            return $"出ている時刻 {p.FramesWithPoke}/{p.Frames}・延べ {p.Total} 点・最大 {p.WorstCount} 点（{TimeText(p.WorstFrame)}）・最深 {p.WorstDepthCm:0.00}cm（{TimeText(p.WorstDepthFrame)}）・層の間 延べ {p.BetweenLayers}";
        }
        return $"肌（見張る頂点 {r.Watched}）: {PokeText(r.Skin)}" + (r.Skin.WorstWhere.Length > 0 ? "［" + r.Skin.WorstWhere + "］" : "")
            + string.Concat(r.Cloth.Select(c => "／服どうし " + c.Cloth + ": " + PokeText(c.Between)));
    }
    /// <summary>
    /// Adds each triangle's cross product to its three vertices, so larger triangles weigh more and
    /// direction follows the winding. A vertex with no triangle or a zero sum gets +Y, and a
    /// trailing incomplete triangle is skipped.
    /// </summary>
    static Vector3[] Normals(Vector3[] p, uint[] tris)
    {
        var np = new Vector3[p.Length];
        for (int t = 0; t + 2 < tris.Length; t += 3)
        {
            int a = (int)tris[t], b = (int)tris[t + 1], c = (int)tris[t + 2];
            var n = Vector3.Cross(p[b] - p[a], p[c] - p[a]);
            np[a] += n;
            np[b] += n;
            np[c] += n;
        }
        for (int v = 0; v < np.Length; v++)
        {
            float u = np[v].Length();
            np[v] = u > 1e-12f ? np[v] / u : Vector3.UnitY;
        }
        return np;
    }
    /// <summary>
    /// Negative weights become zero and the rest are scaled to sum to one, so 0.5, 0.3, -0.1, 0
    /// gives 0.625, 0.375, 0, 0. If nothing positive remains, all weight goes to slot 0, and
    /// indices are copied unchanged.
    /// </summary>
    static (int[] Bones, float[] Weights) Normalize(int[] indices, float[] weights, int verts)
    {
        var w = new float[verts * 4];
        var i = new int[verts * 4];
        for (int v = 0; v < verts; v++)
        {
            float s = 0;
            for (int k = 0; k < 4; k++)
            {
                s += Math.Max(0, weights[v * 4 + k]);
            }
            for (int k = 0; k < 4; k++)
            {
                i[v * 4 + k] = indices[v * 4 + k];
                w[v * 4 + k] = s > 1e-9f ? Math.Max(0, weights[v * 4 + k]) / s : (k == 0 ? 1f : 0f);
            }
        }
        return (i, w);
    }
    /// <summary>
    /// Accumulates one Poke's counts across checked frames; ties on count or depth keep the earlier
    /// frame, because only strictly larger values replace the stored ones.
    /// </summary>
    private sealed class Acc
    {
        public int FramesWith;
        public int WorstCount, WorstFrame = -1;
        public long Total, Between;
        public float WorstDepth;
        public int WorstDepthFrame = -1;
        /// <summary>どの場所で何フレーム出ていたか</summary>
        public readonly Dictionary<string, int> FramesByWhere = new();
        /// <summary>頂点の番号でなく、触れている部位に直す</summary>
        public Dictionary<string, int>? WorstWhere;
        public void Add(int f, int count, float depth, Dictionary<string, int>? where)
        {
            if (count > 0)
            {
                FramesWith++;
            }
            if (where is not null)
            {
                foreach (string k in where.Keys)
                {
                    FramesByWhere[k] = FramesByWhere.GetValueOrDefault(k) + 1;
                }
            }
            Total += count;
            if (count > WorstCount)
            {
                WorstCount = count;
                WorstFrame = f;
                WorstWhere = where;
            }
            if (depth > WorstDepth)
            {
                WorstDepth = depth;
                WorstDepthFrame = f;
            }
        }
    }
    /// <summary>
    /// Casts rays against a fixed triangle set bucketed in a TriangleGrid with cell size 4, keeping
    /// a reference to the position array it was given.
    /// </summary>
    private sealed class Caster
    {
        private readonly float[] _xyz;
        private readonly uint[] _tris;
        private readonly TriangleGrid _grid;
        private readonly int[] _seen;
        private int _stamp;
        private readonly List<int> _cand = new();
        public int LastVertex { get; private set; } = -1;
        public Caster(float[] xyz, uint[] tris)
        {
            _xyz = xyz;
            _tris = tris;
            _grid = new TriangleGrid(xyz, tris, 4f);
            _seen = new int[tris.Length / 3];
        }
        private Vector3 V(uint i) => new(_xyz[i * 3], _xyz[i * 3 + 1], _xyz[i * 3 + 2]);
        /// <summary>最短の命中距離。当たらないときは NaN</summary>
        public float Hit(in Vector3 o, in Vector3 d, float tMin, float tMax)
        {
            // Only triangles the grid returns for the box around the segment from o to o + d·tMax
            // are tried. Measure passes unit normals as d, so tMin, tMax and the result are in
            // position units, centimetres here.
            var to = o + d * tMax;
            _grid.Query(Math.Min(o.X, to.X), Math.Min(o.Y, to.Y), Math.Min(o.Z, to.Z),
                       Math.Max(o.X, to.X), Math.Max(o.Y, to.Y), Math.Max(o.Z, to.Z), _cand, _seen, ++_stamp);
            float best = float.NaN;
            // LastVertex is reset on every call: it is -1 on a miss, otherwise the first vertex of
            // the nearest triangle hit within tMin to tMax.
            LastVertex = -1;
            foreach (int t in _cand)
            {
                float h = TriMath.RayHit(o, d, V(_tris[t * 3]), V(_tris[t * 3 + 1]), V(_tris[t * 3 + 2]));
                if (!float.IsNaN(h) && h >= tMin && h <= tMax && (float.IsNaN(best) || h < best))
                {
                    best = h;
                    LastVertex = (int)_tris[t * 3];
                }
            }
            return best;
        }
    }
}
