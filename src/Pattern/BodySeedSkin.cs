/*
 * Reads a seed JSON stream once and builds an immutable skin-and-skeleton result. Load parses the
 * mesh arrays, checks that skinning data and bones are present and sized to the vertex count, then
 * gathers the optional setup-pose positions and height. The Result record then answers bone-name
 * lookups, subtree queries and app-space conversions without reparsing the file. Anything
 * malformed in a required part aborts with InvalidDataException. Absent optional parts fall back
 * to empty or zero.
 */
using System.Text.Json;

namespace NorroRia.Pattern;

/// <summary>
/// rbfxseed-3 JSON から「身体スキン」＋ <b>スケルトン</b> を取り出す純粋リーダー。
///
/// body_mesh の positions / indices / bone_indices / bone_weights、skeleton.bones、
/// base_empties（セットアップポーズの空き位置）、metadata.height_cm を読む。
///
/// 単位は rbfxseed-3 のメートル法のまま返す（<see cref="Result.EmptyInAppSpace"/> を除く）。
/// </summary>
public static class BodySeedSkin
{
    /// <summary>
    /// Parent holds the parent's name, not its index, so hierarchy queries resolve it through
    /// BoneIndexByName.
    /// </summary>
    public sealed record Bone(string Name, string Parent);

    public sealed record Result(
        Vec3[] Vertices,
        uint[] Indices,
        /// <summary>頂点ごと 4 影響の骨番号（頂点数×4）。</summary>
        int[] BoneIndices,
        /// <summary>頂点ごと 4 重み（頂点数×4）。</summary>
        float[] BoneWeights,
        Bone[] Bones,
        Dictionary<string, double[]> BaseEmpties,
        double NativeHeightCm)
    {
        public int VertexCount => Vertices.Length;

        /// <summary>骨名 → インデックス（親子判定や部分木のスライス用）。</summary>
        public Dictionary<string, int> BoneIndexByName()
        {
            // If two bones share a name, the later index overwrites the earlier, so lookups see
            // the last one.
            var m = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int i = 0; i < Bones.Length; i++)
                m[Bones[i].Name] = i;
            return m;
        }

        /// <summary>
        /// <paramref name="rootName"/> 骨とその全子孫の骨インデックス（根が無ければ空）。
        /// </summary>
        public HashSet<int> Subtree(string rootName)
        {
            var idx = BoneIndexByName();
            var set = new HashSet<int>();
            if (!idx.TryGetValue(rootName, out int r))
                return set;
            set.Add(r);
            // Full passes repeat until one adds nothing, so children listed before their parent
            // are still found. With bones [hand→arm, arm→root, root], Subtree("root") adds arm in
            // pass one and hand in pass two, and pass three stops. Each call also rebuilds the
            // name map.
            bool grew = true;
            while (grew)
            {
                grew = false;
                for (int i = 0; i < Bones.Length; i++)
                {
                    if (set.Contains(i)) continue;
                    if (idx.TryGetValue(Bones[i].Parent, out int p) && set.Contains(p))
                    {
                        set.Add(i);
                        grew = true;
                    }
                }
            }
            return set;
        }

        /// <summary>base_empties の位置を <b>アプリ空間</b>（x 反転・Y/Z 入替・×100）に直して返す（無ければ <c>null</c>）。</summary>
        public Vec3? EmptyInAppSpace(string name)
        {
            if (!BaseEmpties.TryGetValue(name, out var p) || p.Length < 3)
                return null;
            // Example: a stored position (0.1, 0.2, 1.5) becomes (-10, 150, 20).
            return new Vec3(-p[0] * 100.0, p[2] * 100.0, p[1] * 100.0);
        }
    }

    /// <summary>
    /// rbfxseed-3 JSON（ストリーム）から身体スキンを取り出す。
    /// body_mesh 無しのシードは拒否する。bone_indices / bone_weights と
    /// skeleton.bones を**必須**とする — 無いシードは身体として使えない。
    /// </summary>
    public static Result Load(Stream seedJson)
    {
        using var doc = JsonDocument.Parse(seedJson);
        var root = doc.RootElement;

        if (!root.TryGetProperty("body_mesh", out var body))
            throw new InvalidDataException("rbfxseed に body_mesh がありません。");

        var positions = ReadDoubles(body, "positions");
        // Integer division drops a trailing partial triple: 10 values give 3 vertices, and the
        // last value is ignored.
        var vertices = new Vec3[positions.Length / 3];
        for (int i = 0; i < vertices.Length; i++)
            vertices[i] = new Vec3(positions[i * 3], positions[i * 3 + 1], positions[i * 3 + 2]);

        var rawIdx = ReadDoubles(body, "indices");
        var indices = new uint[rawIdx.Length];
        for (int i = 0; i < rawIdx.Length; i++)
            indices[i] = (uint)rawIdx[i];

        // Checking first gives a seed without skinning this specific message rather than the
        // generic missing-field one from ReadDoubles.
        if (!body.TryGetProperty("bone_indices", out _) || !body.TryGetProperty("bone_weights", out _))
            throw new InvalidDataException(
                "rbfxseed の body_mesh に bone_indices / bone_weights がありません（rbfxseed-3 でないシード）。");
        var rawBi = ReadDoubles(body, "bone_indices");
        var rawBw = ReadDoubles(body, "bone_weights");
        // Four slots per vertex: 3 vertices need exactly 12 bone indices and 12 weights, otherwise
        // loading fails.
        if (rawBi.Length != vertices.Length * 4 || rawBw.Length != vertices.Length * 4)
            throw new InvalidDataException(
                $"ウェイトの本数が頂点数×4と合いません（頂点{vertices.Length} 骨番号{rawBi.Length} 重み{rawBw.Length}）。");
        var biArr = new int[rawBi.Length];
        var bwArr = new float[rawBw.Length];
        for (int i = 0; i < biArr.Length; i++)
        {
            biArr[i] = (int)rawBi[i];
            bwArr[i] = (float)rawBw[i];
        }

        // skeleton.bones
        var bones = new List<Bone>();
        if (root.TryGetProperty("skeleton", out var skel)
            && skel.TryGetProperty("bones", out var bonesEl)
            && bonesEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var b in bonesEl.EnumerateArray())
            {
                // A missing or null name or parent becomes "", so a root bone's parent normally
                // matches no bone in Subtree.
                string name = b.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
                string parent = b.TryGetProperty("parent", out var p) ? p.GetString() ?? "" : "";
                bones.Add(new Bone(name, parent));
            }
        }
        if (bones.Count == 0)
            throw new InvalidDataException("rbfxseed に skeleton.bones がありません。");

        var baseEmpties = new Dictionary<string, double[]>(StringComparer.Ordinal);
        if (root.TryGetProperty("base_empties", out var be) && be.ValueKind == JsonValueKind.Object)
        {
            foreach (var prop in be.EnumerateObject())
            {
                // Non-array entries are skipped and non-number elements filtered out, so a stored
                // array may hold fewer than three values, which EmptyInAppSpace then treats as
                // absent.
                if (prop.Value.ValueKind == JsonValueKind.Array)
                    baseEmpties[prop.Name] = prop.Value.EnumerateArray()
                        .Where(e => e.ValueKind == JsonValueKind.Number)
                        .Select(e => e.GetDouble()).ToArray();
            }
        }

        // Height stays 0 when metadata or height_cm is missing or not a number.
        double height = 0;
        if (root.TryGetProperty("metadata", out var meta)
            && meta.TryGetProperty("height_cm", out var hEl)
            && hEl.ValueKind == JsonValueKind.Number)
            height = hEl.GetDouble();

        return new Result(vertices, indices, biArr, bwArr, bones.ToArray(), baseEmpties, height);
    }

    static double[] ReadDoubles(JsonElement parent, string name)
    {
        if (!parent.TryGetProperty(name, out var el) || el.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException($"rbfxseed の body_mesh.{name} がありません。");
        var arr = new double[el.GetArrayLength()];
        int i = 0;
        // A non-number element makes GetDouble throw instead of being skipped, so one bad entry
        // rejects the whole array.
        foreach (var v in el.EnumerateArray())
            arr[i++] = v.GetDouble();
        return arr;
    }
}
