/*
 * Loads a face mesh, turns it into a rig of landmarks, and grows textured cards along lines of
 * those landmarks. FaceMeshSource.Load reads the corner positions, normals, bone weights and
 * expression deltas from the seed JSON. It also groups each corner under its landmark.
 * FaceCardsRig averages those corners into one rest position, normal and delta per landmark, and
 * Evaluate poses them with morph weights and bone matrices. FaceCardsBuilder sets up fixed
 * triangles and UVs once. Each Fill then rewrites the quad vertex positions from the rig's current
 * Positions and Normals, so Evaluate must run before Fill to show a new pose.
 */
using System.Net.Http.Json;
using System.Numerics;
using System.Text.Json;
using NorroRia.Pattern;

namespace NorroRia.Appearance;

/// <summary>
/// 顔のメッシュの形（シードの <c>face_mesh</c>=MediaPipe Face Landmarker v2 の 478 頂点）。
/// </summary>
/// <remarks>
/// 【角と目印】
///   角は三角形の置き場（<see cref="FaceMeshTopology"/> の三角形の角）。目印=<b>478 の点</b>で、
///   目印の「位置」は<b>その目印に属す角の平均</b>。
/// 【角の法線】
///   シードの <c>normals</c> を長さ 1 にしたもの。長さが 0 のとき（または無いとき）は <c>(0,0,0)</c>。
/// 【表情】
///   morph 名ごとに、角の差し替え（<c>face_mesh_deltas</c>）を持つ。
/// </remarks>
public sealed class FaceMeshSource {
    public const int LandmarkCount = 478;

    /// <summary>角（=三角の置き場）の位置（cm・空間）。</summary>
    public Vector3[] CornerPositions { get; }

    /// <summary>
    /// 角の法線（空間）。シードの法線を長さ 1 にしたもの（長さが 0 なら <c>(0,0,0)</c>）。</summary>
    public Vector3[] CornerNormals { get; }
    public int[] CornerBoneIndices { get; }
    public float[] CornerBoneWeights { get; }

    /// <summary>morph 名 → 角の差し替え（morph 重さ 1 のときの、顔の形への差し替え）。</summary>
    public IReadOnlyDictionary<string, float[]> MorphDeltas { get; }

    /// <summary>目印ごとの角（目印 → 角のインデックス）。目印の「位置・骨」を決める元。</summary>
    public IReadOnlyList<int>[] CornersOfLandmark { get; }

    /// <summary>
    /// The constructor is private and is called only from Load, which has already checked that the
    /// corner count equals the length of FaceMeshTopology.TriangleIndices.
    /// </summary>
    FaceMeshSource(Vector3[] positions, Vector3[] normals, int[] boneIndices,
        float[] boneWeights, Dictionary<string, float[]> morphs) {
        CornerPositions = positions;
        CornerNormals = normals;
        CornerBoneIndices = boneIndices;
        CornerBoneWeights = boneWeights;
        MorphDeltas = morphs;
        // Corner t belongs to landmark TriangleIndices[t], so this inverts the corner→landmark
        // table into landmark→corner lists. A landmark that no triangle uses keeps an empty list,
        // which the later methods treat as "no position".
        var per = new List<int>[LandmarkCount];
        for (int i = 0; i < LandmarkCount; i++) per[i] = new List<int>();
        for (int t = 0; t < FaceMeshTopology.TriangleIndices.Length; t++)
            if (t < positions.Length)
                per[FaceMeshTopology.TriangleIndices[t]].Add(t);
        CornersOfLandmark = per;
    }

    /// <summary>
    /// シードの <c>face_mesh</c> を読む。
    /// シードの頂点数は <see cref="FaceMeshTopology"/> の三角形の角の数と同じでなければならない。
    /// </summary>
    public static FaceMeshSource Load(string seedPath) {
        // The whole seed is parsed in memory and disposed at the end of Load. Every value kept is
        // copied out into arrays first.
        using var doc = JsonDocument.Parse(File.ReadAllBytes(seedPath));
        var root = doc.RootElement;
        if (!root.TryGetProperty("face_mesh", out var fm))
            throw new InvalidDataException("シードに face_mesh が無い");
        var pos = Floats(fm, "positions");
        // Positions are flat x,y,z triples. The corner count is their length divided by 3, and any
        // leftover one or two numbers are dropped.
        int n = pos.Length / 3;
        if (n != FaceMeshTopology.TriangleIndices.Length)
            throw new InvalidDataException(
                $"顔の頂点数 {n} が顔メッシュの角の数 {FaceMeshTopology.TriangleIndices.Length} と違う");
        // Missing normals become zeros, which the normalising loop below turns into (0,0,0)
        // normals.
        var nrm = fm.TryGetProperty("normals", out _) ? Floats(fm, "normals") : new float[n * 3];
        var bones = fm.TryGetProperty("bone_indices", out _) ? Floats(fm, "bone_indices") : null;
        var boneW = fm.TryGetProperty("bone_weights", out _) ? Floats(fm, "bone_weights") : null;
        var boneIndices = new int[n * 4];
        var boneWeights = new float[n * 4];
        // Bone data counts only when both arrays exist and each holds exactly four influences per
        // corner. Any other shape fails the load.
        if (bones is not null && boneW is not null
            && bones.Length == n * 4 && boneW.Length == n * 4) {
            for (int i = 0; i < n * 4; i++) {
                boneIndices[i] = (int)bones[i];
                boneWeights[i] = boneW[i];
            }
        } else {
            // 骨が無いと顔を動かせないので、読み込みで落とす。
            throw new InvalidDataException("face_mesh に bone_indices / bone_weights が無い（顔を骨で動かせない）");
        }

        // 表情（morph）ごとの角の差し替え＝ morph の face_mesh_deltas。
        var deltas = new Dictionary<string, float[]>(StringComparer.Ordinal);
        // Each morph needs a non-empty name and an array of per-corner deltas. Morphs that don't
        // match are skipped silently rather than failing the load.
        if (root.TryGetProperty("morphs", out var ds) && ds.ValueKind == JsonValueKind.Array) {
            foreach (var m in ds.EnumerateArray()) {
                string name = m.TryGetProperty("name", out var js) ? js.GetString() ?? "" : "";
                if (name.Length == 0 || !m.TryGetProperty("face_mesh_deltas", out var arr)
                    || arr.ValueKind != JsonValueKind.Array) continue;
                var d = new float[n * 3];
                int idx = 0;
                foreach (var p in arr.EnumerateArray()) {
                    // Entries beyond the corner count are ignored. Within an entry only the first
                    // three numbers are read, and missing components stay 0.
                    if (idx >= n) break;
                    int k = 0;
                    foreach (var v in p.EnumerateArray()) { if (k < 3) d[idx * 3 + k] = (float)v.GetDouble(); k++; }
                    idx++;
                }
                // A morph is kept only if it supplied a delta for every corner. With duplicate
                // names, the later one replaces the earlier.
                if (idx == n) deltas[name] = d;
            }
        }

        var positions = new Vector3[n];
        var normals = new Vector3[n];
        for (int i = 0; i < n; i++) {
            positions[i] = new Vector3(pos[i * 3], pos[i * 3 + 1], pos[i * 3 + 2]);
            var v = new Vector3(nrm[i * 3], nrm[i * 3 + 1], nrm[i * 3 + 2]);
            // The 1e-12 squared-length threshold stops Normalize from dividing by zero on zero or
            // missing normals.
            normals[i] = v.LengthSquared() > 1e-12f ? Vector3.Normalize(v) : Vector3.Zero;
        }
        return new FaceMeshSource(positions, normals, boneIndices, boneWeights, deltas);
    }

    /// <summary>
    /// Every number is read as a double and narrowed to float. A missing key or a non-array value
    /// throws, so required arrays fail with the key name.
    /// </summary>
    static float[] Floats(JsonElement obj, string key) {
        if (!obj.TryGetProperty(key, out var arr) || arr.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException($"face_mesh に {key} が無い");
        var list = new List<float>(arr.GetArrayLength());
        foreach (var e in arr.EnumerateArray()) list.Add((float)e.GetDouble());
        return list.ToArray();
    }

    /// <summary>目印の位置（cm・空間）＝属する角の中心。角が無いときは null。</summary>
    public Vector3? LandmarkPosition(int landmark) {
        // Example: corners at (0,0,0) and (2,0,0) give the landmark position (1,0,0).
        var corners = CornersOfLandmark[landmark];
        if (corners.Count == 0) return null;
        var sum = Vector3.Zero;
        foreach (int t in corners) {
            sum += CornerPositions[t];
        }
        return sum / corners.Count;
    }

    /// <summary>目印の角が中心からどれだけ散らばっているか（cm・一番遠い角までの距離）。角が 2 未満なら 0。</summary>
    public float LandmarkSpreadCm(int landmark) {
        var corners = CornersOfLandmark[landmark];
        if (corners.Count < 2) return 0f;
        // Value cannot be null here, since at least two corners were checked above.
        var center = LandmarkPosition(landmark).Value;
        float spread = 0f;
        foreach (int t in corners) {
            spread = MathF.Max(spread, Vector3.Distance(CornerPositions[t], center));
        }
        return spread;
    }
}

/// <summary>
/// 線を走るカードのための目印の列（位置・法線・骨・表情の差し替え）。
/// <para>
/// 目印の位置は属する角の中心、法線は角の法線の平均。骨と重さは最初の角のもの。
/// 今のポーズは morph 重さと骨行列から <see cref="Evaluate"/> で出す。
/// </para>
/// </summary>
public sealed class FaceCardsRig {
    /// <summary>線を構成する目印のインデックス（重複なし）。</summary>
    public int[] Landmarks { get; }
    /// <summary>目印 → Landmarks の中の位置（線でないときは -1）。</summary>
    public int[] SlotOf { get; }
    /// <summary>レスト姿勢の目印の位置（cm・空間）。</summary>
    public Vector3[] RestPositions { get; }
    /// <summary>レスト姿勢の目印の法線（角の法線の平均・長さ 1）。</summary>
    public Vector3[] RestNormals { get; }
    /// <summary>
    /// Four bone slots per landmark, copied from the landmark's first corner. The other corners'
    /// weights are not blended in.
    /// </summary>
    public int[] BoneIndices { get; }
    public float[] BoneWeights { get; }
    public IReadOnlyDictionary<string, Vector3[]> MorphDeltas { get; }

    /// <summary>今のポーズでの目印の位置（cm・空間。姿勢づけをした後）。</summary>
    public Vector3[] Positions { get; }
    /// <summary>今のポーズでの目印の法線。</summary>
    public Vector3[] Normals { get; }

    /// <summary>
    /// Duplicates are removed, keeping first-seen order. Indices outside 0..477 and landmarks with
    /// no corners are dropped silently, so callers must check SlotOf for -1.
    /// </summary>
    public FaceCardsRig(FaceMeshSource source, IEnumerable<int> landmarks) {
        Landmarks = landmarks.Distinct()
            .Where(l => l >= 0 && l < FaceMeshSource.LandmarkCount
                        && source.CornersOfLandmark[l].Count > 0)
            .ToArray();
        SlotOf = Enumerable.Repeat(-1, FaceMeshSource.LandmarkCount).ToArray();
        for (int s = 0; s < Landmarks.Length; s++) SlotOf[Landmarks[s]] = s;
        int c = Landmarks.Length;
        RestPositions = new Vector3[c];
        RestNormals = new Vector3[c];
        BoneIndices = new int[c * 4];
        BoneWeights = new float[c * 4];
        Positions = new Vector3[c];
        Normals = new Vector3[c];

        // Each morph gets one delta per slot, so MorphedRest can add it directly by slot.
        var deltaDict = new Dictionary<string, Vector3[]>(StringComparer.Ordinal);
        foreach (var name in source.MorphDeltas.Keys)
            deltaDict[name] = new Vector3[c];

        for (int s = 0; s < c; s++) {
            var corners = source.CornersOfLandmark[Landmarks[s]];
            var pos = Vector3.Zero;
            var nrm = Vector3.Zero;
            foreach (int t in corners) {
                pos += source.CornerPositions[t];
                nrm += source.CornerNormals[t];
            }
            RestPositions[s] = pos / corners.Count;
            // If the corner normals cancel out or are all zero, UnitZ is used so the card code
            // always has a unit normal.
            RestNormals[s] = nrm.LengthSquared() > 1e-12f ? Vector3.Normalize(nrm) : Vector3.UnitZ;
            // 骨と重さは最初の角のもの
            int first = corners[0];
            for (int k = 0; k < 4; k++) {
                BoneIndices[s * 4 + k] = source.CornerBoneIndices[first * 4 + k];
                BoneWeights[s * 4 + k] = source.CornerBoneWeights[first * 4 + k];
            }
            // 表情（morph）の差し替え（属する角の差し替えの平均）
            foreach (var (name, dArr) in source.MorphDeltas) {
                var dSum = Vector3.Zero;
                foreach (int t in corners)
                    dSum += new Vector3(dArr[t * 3], dArr[t * 3 + 1], dArr[t * 3 + 2]);
                deltaDict[name][s] = dSum / corners.Count;
            }
        }
        MorphDeltas = deltaDict;

        // Posed arrays start equal to the rest pose, so Fill gives the rest shape even before any
        // Evaluate call.
        Array.Copy(RestPositions, Positions, c);
        Array.Copy(RestNormals, Normals, c);
    }

    /// <summary>morph 重さでの目印のレスト姿勢（morph の角の差し替えを足したもの）。</summary>
    public Vector3 MorphedRest(int slot, IReadOnlyDictionary<string, float>? morphWeights) {
        var p = RestPositions[slot];
        if (morphWeights is null) return p;
        // Deltas add linearly: weight 0.5 on a morph whose delta is (0,1,0) moves the point up by
        // 0.5. Names not in MorphDeltas and zero weights are skipped.
        foreach (var (name, weight) in morphWeights) {
            if (weight == 0f || !MorphDeltas.TryGetValue(name, out var d)) continue;
            p += d[slot] * weight;
        }
        return p;
    }

    /// <summary>今のポーズの位置と法線を出す（骨行列と morph 重さから）。</summary>
    public void Evaluate(float[]? skinMatrices, IReadOnlyDictionary<string, float>? morphWeights) {
        for (int s = 0; s < Landmarks.Length; s++) {
            var rp = MorphedRest(s, morphWeights);
            var rn = RestNormals[s];
            // With no matrices, the morphed rest pose and rest normal are used unposed.
            if (skinMatrices is null) {
                Positions[s] = rp;
                Normals[s] = rn;
                continue;
            }
            float px = 0, py = 0, pz = 0;
            float nx = 0, ny = 0, nz = 0;
            for (int k = 0; k < 4; k++) {
                float w = BoneWeights[s * 4 + k];
                if (w <= 0f) continue;
                // Each bone takes 12 floats, read as a 3×3 matrix stored column by column (0–8)
                // plus a translation (9–11). A bone whose block would run past the array end adds
                // nothing.
                int b = BoneIndices[s * 4 + k] * 12;
                if (b + 11 >= skinMatrices.Length) continue;
                px += (rp.X * skinMatrices[b + 0] + rp.Y * skinMatrices[b + 3] + rp.Z * skinMatrices[b + 6] + skinMatrices[b + 9]) * w;
                py += (rp.X * skinMatrices[b + 1] + rp.Y * skinMatrices[b + 4] + rp.Z * skinMatrices[b + 7] + skinMatrices[b + 10]) * w;
                pz += (rp.X * skinMatrices[b + 2] + rp.Y * skinMatrices[b + 5] + rp.Z * skinMatrices[b + 8] + skinMatrices[b + 11]) * w;
                // Normals use only the 3×3 part, without translation, and are renormalized below.
                nx += (rn.X * skinMatrices[b + 0] + rn.Y * skinMatrices[b + 3] + rn.Z * skinMatrices[b + 6]) * w;
                ny += (rn.X * skinMatrices[b + 1] + rn.Y * skinMatrices[b + 4] + rn.Z * skinMatrices[b + 7]) * w;
                nz += (rn.X * skinMatrices[b + 2] + rn.Y * skinMatrices[b + 5] + rn.Z * skinMatrices[b + 8]) * w;
            }
            Positions[s] = new Vector3(px, py, pz);
            var nn = new Vector3(nx, ny, nz);
            // If the blended normal collapses, for example when every weight is zero or skipped,
            // the rest normal is kept.
            Normals[s] = nn.LengthSquared() > 1e-12f ? Vector3.Normalize(nn) : rn;
        }
    }
}

/// <summary>線を走るカードのメッシュ（UV 付き 4 角形の列）を作る。</summary>
public sealed class FaceCardsBuilder {
    /// <summary>
    /// The spec is read-only input. LengthRatioAt and the line definitions come from it.
    /// </summary>
    public CardsSpec Spec { get; }
    public FaceCardsRig Rig { get; }
    public int QuadCount { get; }
    public int VertexCount => QuadCount * 4;
    /// <summary>三角形（4 角形 1 枚に 2 つ）。UV は 4 角形ごとに (0,1)(1,1)(1,0)(0,0)。</summary>
    public uint[] Indices { get; }
    public float[] Uv { get; }
    /// <summary>頂点の位置（cm）。4 角形ごとに 4 頂点ずつ並ぶ。</summary>
    public float[] Xyz { get; }
    /// <summary>カードごとの根・向き・幅の向き・長さ・線上の位置。</summary>
    public (Vector3 Root, Vector3 Direction, Vector3 Across, float LengthCm, float Along)[] Cards { get; }

    /// <summary>
    /// Triangle indices and UVs depend only on the quad count, so they are built once here. Fill
    /// rewrites only Xyz and Cards.
    /// </summary>
    public FaceCardsBuilder(CardsSpec spec, FaceMeshSource source) {
        Spec = spec;
        // 線の目印と、内側を決める目印の両方を持つ
        Rig = new FaceCardsRig(source, spec.Lines.SelectMany(l => l.Landmarks.Concat(l.AwayFrom)));
        // Only line landmarks are required. AwayFrom landmarks that the rig dropped are simply
        // skipped in Fill.
        foreach (var l in spec.Lines)
            foreach (int lm in l.Landmarks)
                if (Rig.SlotOf[lm] < 0)
                    throw new InvalidDataException($"線「{l.Name}」の目印 {lm} が顔メッシュに無い");
        // Every line gets Count cards. Crossed doubles the quads, not the cards. Example: Count
        // 10, Crossed, 3 lines gives 60 quads, 240 vertices and 30 Cards entries.
        int layers = spec.Count * (spec.Crossed ? 2 : 1);
        QuadCount = layers * spec.Lines.Length;
        Indices = new uint[QuadCount * 6];
        Uv = new float[VertexCount * 2];
        for (int q = 0; q < QuadCount; q++) {
            uint b = (uint)(q * 4);
            // The two triangles (b,b+1,b+2) and (b,b+2,b+3) split the quad along its p0–p2
            // diagonal.
            Indices[q * 6 + 0] = b; Indices[q * 6 + 1] = b + 1; Indices[q * 6 + 2] = b + 2;
            Indices[q * 6 + 3] = b; Indices[q * 6 + 4] = b + 2; Indices[q * 6 + 5] = b + 3;
            // UV ― (0,1)(1,1)(1,0)(0,0)
            Uv[q * 4 * 2 + 0] = 0f; Uv[q * 4 * 2 + 1] = 1f;
            Uv[(q * 4 + 1) * 2 + 0] = 1f; Uv[(q * 4 + 1) * 2 + 1] = 1f;
            Uv[(q * 4 + 2) * 2 + 0] = 1f; Uv[(q * 4 + 2) * 2 + 1] = 0f;
            Uv[(q * 4 + 3) * 2 + 0] = 0f; Uv[(q * 4 + 3) * 2 + 1] = 0f;
        }
        Xyz = new float[VertexCount * 3];
        Cards = new (Vector3 Root, Vector3 Direction, Vector3 Across, float LengthCm, float Along)[spec.Count * spec.Lines.Length];
    }

    /// <summary>今のポーズの目印から、カードの 4 角形を書き込む。</summary>
    public void Fill() {
        var spec = Spec;
        var rig = Rig;
        // Angles are given in degrees and lift in millimetres. They are turned into radians and
        // centimetres, so LiftMm 2 becomes a 0.2 cm push along the normal.
        float curl = (float)(spec.CurlDeg * Math.PI / 180);
        float splay = (float)(spec.SplayDeg * Math.PI / 180);
        float lift = (float)(spec.LiftMm / 10);
        float halfW = (float)(spec.WidthCm / 2);
        int q = 0;
        int ci = 0;
        foreach (var line in spec.Lines) {
            // Each line needs at least two landmarks, because the walk below reads arclen[e+1].
            int k = line.Landmarks.Length;
            var lp = new Vector3[k];
            var ln = new Vector3[k];
            for (int s = 0; s < k; s++) {
                int slot = rig.SlotOf[line.Landmarks[s]];
                lp[s] = rig.Positions[slot];
                ln[s] = rig.Normals[slot];
            }
            // 内側を決める位置（AwayFrom の目印の平均。無ければ幅の向きを反転しない）
            var away = Vector3.Zero;
            int awayCount = 0;
            foreach (int l in line.AwayFrom) {
                int s = rig.SlotOf[l];
                if (s >= 0) { away += rig.Positions[s]; awayCount++; }
            }
            // The average of the AwayFrom landmarks is a reference point that cards are turned
            // away from.
            if (awayCount > 0) away /= awayCount;

            // 目印の列の弧長（カードの根を長さで等分に取る）
            var arclen = new float[k];
            // arclen holds the cumulative length. For points 1 cm and then 3 cm apart it is
            // [0,1,4], so total is 4.
            for (int s = 1; s < k; s++) arclen[s] = arclen[s - 1] + Vector3.Distance(lp[s - 1], lp[s]);
            float total = arclen[k - 1];

            for (int s = 0; s < spec.Count; s++) {
                // Cards sit at the centres of equal arc-length cells. Count 4 gives t = 0.125,
                // 0.375, 0.625, 0.875, which for total 4 means dist 0.5, 1.5, 2.5, 3.5.
                float t = (s + 0.5f) / spec.Count;
                float dist = t * total;
                // 目印の列を歩いて位置・法線を補間する
                int e = 0;
                while (e < k - 2 && arclen[e + 1] < dist) e++;
                float span = arclen[e + 1] - arclen[e];
                // A zero-length segment uses its start point instead of dividing by zero.
                float f = span > 1e-6f ? (dist - arclen[e]) / span : 0f;
                var root = lp[e] + (lp[e + 1] - lp[e]) * f;
                var normal = ln[e] * (1f - f) + ln[e + 1] * f;
                normal = normal.LengthSquared() > 1e-12f ? Vector3.Normalize(normal) : Vector3.UnitZ;
                // 線を走る向き = 目印を結ぶ列の向き
                var tangent = lp[e + 1] - lp[e];
                // The segment direction is projected onto the surface plane, giving a tangent that
                // is perpendicular to the normal. If it vanishes, UnitX is used.
                tangent -= normal * Vector3.Dot(tangent, normal);   // 法線に垂直にする
                var tangentIn = tangent.LengthSquared() > 1e-12f ? Vector3.Normalize(tangent) : Vector3.UnitX;
                var uAcross = Vector3.Cross(normal, tangentIn);   // 線に垂直な面内の向き
                // 内側を決める位置から離れる向きにする
                var toAway = away - root;
                // uAcross lies in the surface plane across the line. It is flipped when it points
                // toward the AwayFrom point.
                if (awayCount > 0 && Vector3.Dot(uAcross, toAway) > 0f) uAcross = -uAcross;
                // カードの向き ― 法線から uAcross の側へ curl だけ倒す
                var d = normal * MathF.Cos(curl) + uAcross * MathF.Sin(curl);
                // 線の先ほど開く（線を走る向きから離れる側へ回す）
                float splayN = splay * t;
                if (MathF.Abs(splayN) > 1e-6f) {
                    var res = Quaternion.CreateFromAxisAngle(normal, -splayN);
                    var s1 = Vector3.Transform(d, res);
                    if (Vector3.Dot(s1, tangentIn) > Vector3.Dot(d, tangentIn))
                        s1 = Vector3.Transform(d, Quaternion.CreateFromAxisAngle(normal, splayN));
                    d = s1;
                }
                d = Vector3.Normalize(d);
                // The length is the spec's base length times its ratio at this position on the
                // line.
                float len = (float)(spec.LengthCm * spec.LengthRatioAt(t));
                var hang = root + normal * lift;
                Cards[ci++] = (hang, d, tangentIn, len, t);
                WriteQuad(q++, hang, d, tangentIn, halfW, len);
                if (spec.Crossed) {
                    // The crossed quad shares the root and direction, but its width runs along d ×
                    // tangent, perpendicular to the first quad.
                    var d2 = Vector3.Normalize(Vector3.Cross(d, tangentIn));
                    WriteQuad(q++, hang, d, d2, halfW, len);
                }
            }
        }
    }

    /// <summary>カードの 4 角形 ― 根（幅の中心）から d 向きに length 分引く。</summary>
    void WriteQuad(int q, Vector3 root, Vector3 d, Vector3 across, float halfW, float length) {
        // p0 and p1 are the root edge, which gets UV v=1. p2 and p3 are the tip edge, which gets
        // v=0.
        var p0 = root - across * halfW;
        var p1 = root + across * halfW;
        var p2 = p1 + d * length;
        var p3 = p0 + d * length;
        // Each quad owns 12 consecutive floats in Xyz, matching the four vertices its indices
        // name.
        int o = q * 4 * 3;
        Put(o, p0); Put(o + 3, p1); Put(o + 6, p2); Put(o + 9, p3);
    }
    void Put(int o, Vector3 v) { Xyz[o] = v.X; Xyz[o + 1] = v.Y; Xyz[o + 2] = v.Z; }

    /// <summary>
    /// カードの根の平均（カードが無いときは原点）。
    /// </summary>
    public Vector3 Center() {
        // Roots stay at zero until Fill runs, so calling this earlier returns the origin.
        var c = Vector3.Zero;
        if (Cards.Length == 0) return c;
        foreach (var h in Cards) c += h.Root;
        return c / Cards.Length;
    }
}
