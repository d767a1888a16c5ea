/*
 * Reads the triangle meshes of a binary glTF (.glb) file: one Part per triangle primitive, with its
 * positions, normals, first UV set and indices, in the mesh's own axes (node transforms are not
 * applied). WriteWithGeometry writes a copy of the file in which chosen parts take new geometry:
 * the new data is appended to the binary chunk under new accessors, and everything else in the
 * file (materials, textures, nodes) is kept as it was.
 */
using System.Numerics;
using System.Text;
using System.Text.Json.Nodes;

namespace NorroRia.Appearance;

public static class GlbMesh
{
    private const uint Magic = 0x46546C67;     // "glTF"
    private const uint ChunkJson = 0x4E4F534A; // "JSON"
    private const uint ChunkBin = 0x004E4942;  // "BIN\0"
    private const int ComponentFloat = 5126, ComponentUByte = 5121, ComponentUShort = 5123, ComponentUInt = 5125;

    /// <summary>One triangle primitive of the file.</summary>
    public sealed record Part(string Name, int Mesh, int Primitive, Vector3[] Positions,
        Vector3[]? Normals, Vector2[]? Uv, uint[] Indices)
    {
        /// <summary>
        /// Each position is one vertex, so the count equals the length of Positions.
        /// </summary>
        public int VertexCount => Positions.Length;
        /// <summary>
        /// Integer division: 7 indices give 2 triangles, and any leftover indices are dropped.
        /// </summary>
        public int TriangleCount => Indices.Length / 3;
    }

    /// <summary>New geometry for one part (same order as Document.Parts).</summary>
    public sealed record PartGeometry(Vector3[] Positions, Vector3[]? Normals, Vector2[]? Uv, uint[] Indices);

    /// <summary>The file read: its triangle parts, and the JSON and binary chunk they came from.</summary>
    public sealed class Document
    {
        /// <summary>
        /// Entry i is the part that WriteWithGeometry replaces with geometry entry i.
        /// </summary>
        public required Part[] Parts { get; init; }
        /// <summary>
        /// The parsed JSON chunk. WriteWithGeometry works on a deep clone, so this tree is left
        /// unchanged.
        /// </summary>
        public required JsonObject Json { get; init; }
        /// <summary>
        /// Holds only the first BIN chunk of the file, or an empty array when the file has none.
        /// </summary>
        public required byte[] Bin { get; init; }
    }

    /// <summary>
    /// Reads the whole file into memory and then parses it with Read.
    /// </summary>
    public static Document Load(string path) => Read(File.ReadAllBytes(path));

    public static Document Read(byte[] glb)
    {
        // Twenty bytes is the 12-byte file header plus one 8-byte chunk header. Anything shorter,
        // or not starting with the magic, is rejected.
        if (glb.Length < 20 || BitConverter.ToUInt32(glb, 0) != Magic)
            throw new InvalidDataException("glb ではない（先頭が glTF でない）");
        // The length in the header is capped at the bytes actually present. A header that claims
        // more therefore cannot send the loop past the array; a cut-off chunk is caught below.
        int total = (int)Math.Min(BitConverter.ToUInt32(glb, 8), (uint)glb.Length);
        JsonObject? json = null;
        byte[] bin = [];
        // Chunks start after the 12-byte header, and the loop walks them while a full 8-byte chunk
        // header still fits.
        for (int at = 12; at + 8 <= total;)
        {
            int len = (int)BitConverter.ToUInt32(glb, at);
            uint type = BitConverter.ToUInt32(glb, at + 4);
            if (at + 8 + len > total) throw new InvalidDataException("glb のチャンクが途中で切れている");
            // Trailing spaces and zeros used as padding are trimmed before parsing. If the file
            // holds a second JSON chunk, it replaces the first.
            if (type == ChunkJson) json = JsonNode.Parse(Encoding.UTF8.GetString(glb, at + 8, len).TrimEnd('\0', ' '))?.AsObject();
            else if (type == ChunkBin && bin.Length == 0) bin = glb.AsSpan(at + 8, len).ToArray();
            at += 8 + len;
        }
        if (json is null) throw new InvalidDataException("glb に JSON チャンクが無い");

        var parts = new List<Part>();
        // A file without meshes yields an empty Parts array rather than an error.
        var meshes = json["meshes"]?.AsArray() ?? [];
        for (int m = 0; m < meshes.Count; m++)
        {
            var prims = meshes[m]?["primitives"]?.AsArray() ?? [];
            string meshName = meshes[m]?["name"]?.GetValue<string>() ?? $"mesh{m}";
            for (int p = 0; p < prims.Count; p++)
            {
                var prim = prims[p]!;
                // mode 4 (triangles) is the default.
                if ((prim["mode"]?.GetValue<int>() ?? 4) != 4) continue;
                var attrs = prim["attributes"]?.AsObject();
                // Primitives without POSITION are skipped, so part indices count only the
                // primitives that were read.
                if (attrs?["POSITION"] is not { } posNode) continue;
                var pos = ReadVec3(json, bin, posNode.GetValue<int>());
                var nrm = attrs["NORMAL"] is { } n ? ReadVec3(json, bin, n.GetValue<int>()) : null;
                var uv = attrs["TEXCOORD_0"] is { } t ? ReadVec2(json, bin, t.GetValue<int>()) : null;
                // A primitive without indices gets the identity list: 6 positions give 0, 1, 2, 3,
                // 4, 5.
                uint[] idx = prim["indices"] is { } ix
                    ? ReadIndices(json, bin, ix.GetValue<int>())
                    : Enumerable.Range(0, pos.Length).Select(i => (uint)i).ToArray();
                // A mesh named head with one primitive gives "head"; with two it gives "head.0"
                // and "head.1".
                string name = prims.Count == 1 ? meshName : $"{meshName}.{p}";
                // The mesh and primitive indices are kept so WriteWithGeometry can find this
                // primitive again in the cloned JSON.
                parts.Add(new Part(name, m, p, pos, nrm, uv, idx));
            }
        }
        return new Document { Parts = parts.ToArray(), Json = json, Bin = bin };
    }

    /// <summary>
    /// Writes src again to path with each non-null entry of geometry replacing the part of the
    /// same index.
    /// </summary>
    public static void WriteWithGeometry(Document src, string path, IReadOnlyList<PartGeometry?> geometry)
    {
        // The old binary data is copied first, so every existing bufferView offset still points at
        // the same bytes.
        var json = src.Json.DeepClone().AsObject();
        using var bin = new MemoryStream();
        bin.Write(src.Bin);
        // The accessor and bufferView arrays are created when the file has none, because new
        // entries are appended to them.
        var accessors = json["accessors"] as JsonArray ?? (JsonArray)(json["accessors"] = new JsonArray());
        var views = json["bufferViews"] as JsonArray ?? (JsonArray)(json["bufferViews"] = new JsonArray());
        var meshes = json["meshes"]!.AsArray();
        // Entries past the last part are ignored. A shorter list leaves the remaining parts as
        // they were.
        for (int i = 0; i < geometry.Count && i < src.Parts.Length; i++)
        {
            if (geometry[i] is not { } g) continue;
            var part = src.Parts[i];
            var prim = meshes[part.Mesh]!["primitives"]![part.Primitive]!.AsObject();
            var attrs = prim["attributes"]!.AsObject();
            // Positions are always rewritten with bounds. Normals and UVs are rewritten only when
            // given, otherwise the primitive keeps its existing accessors.
            attrs["POSITION"] = AddFloats(accessors, views, bin, g.Positions.SelectMany(v => new[] { v.X, v.Y, v.Z }).ToArray(), "VEC3", 34962, true);
            if (g.Normals is { } n) attrs["NORMAL"] = AddFloats(accessors, views, bin, n.SelectMany(v => new[] { v.X, v.Y, v.Z }).ToArray(), "VEC3", 34962, false);
            if (g.Uv is { } uv) attrs["TEXCOORD_0"] = AddFloats(accessors, views, bin, uv.SelectMany(v => new[] { v.X, v.Y }).ToArray(), "VEC2", 34962, false);
            // Indices are always written as 32-bit unsigned, whatever type the source used.
            prim["indices"] = AddIndices(accessors, views, bin, g.Indices);
        }
        var buffers = json["buffers"] as JsonArray ?? (JsonArray)(json["buffers"] = new JsonArray());
        if (buffers.Count == 0) buffers.Add(new JsonObject());
        // The length is the unpadded length of the data; removing uri makes buffer 0 refer to the
        // file's own BIN chunk.
        buffers[0]!.AsObject()["byteLength"] = bin.Length;
        buffers[0]!.AsObject().Remove("uri");

        // Both chunks must be multiples of 4 bytes. JSON is padded with spaces and binary data
        // with zeros.
        var jsonBytes = Pad(Encoding.UTF8.GetBytes(json.ToJsonString()), (byte)' ');
        var binBytes = Pad(bin.ToArray(), 0);
        using var fs = File.Create(path);
        using var w = new BinaryWriter(fs);
        w.Write(Magic);
        w.Write(2u);
        // The total is the 12-byte header plus two 8-byte chunk headers plus both padded chunks. A
        // 100-byte JSON chunk and a 1000-byte binary chunk give 1128.
        w.Write((uint)(12 + 8 + jsonBytes.Length + 8 + binBytes.Length));
        w.Write((uint)jsonBytes.Length); w.Write(ChunkJson); w.Write(jsonBytes);
        w.Write((uint)binBytes.Length); w.Write(ChunkBin); w.Write(binBytes);
    }

    private static byte[] Pad(byte[] data, byte fill)
    {
        // Rounds up to a multiple of 4: 13 becomes 16, and 16 stays 16, in which case the same
        // array is returned.
        int len = (data.Length + 3) & ~3;
        if (len == data.Length) return data;
        var r = new byte[len];
        data.CopyTo(r, 0);
        for (int i = data.Length; i < len; i++) r[i] = fill;
        return r;
    }

    private static int AddView(JsonArray views, MemoryStream bin, ReadOnlySpan<byte> data, int target)
    {
        while (bin.Length % 4 != 0) bin.WriteByte(0);
        long offset = bin.Length;
        bin.Write(data);
        // The offset is absolute within buffer 0, which holds the old data followed by every
        // appended view.
        views.Add(new JsonObject { ["buffer"] = 0, ["byteOffset"] = offset, ["byteLength"] = data.Length, ["target"] = target });
        return views.Count - 1;
    }

    private static int AddFloats(JsonArray accessors, JsonArray views, MemoryStream bin, float[] values, string type, int target, bool bounds)
    {
        int comps = type == "VEC3" ? 3 : 2;
        // The values are written in the machine's native byte order, which is also the order
        // BitConverter uses when reading back.
        int view = AddView(views, bin, System.Runtime.InteropServices.MemoryMarshal.AsBytes(values.AsSpan()), target);
        // The count is in elements, not floats: 30 floats of VEC3 give 10.
        var acc = new JsonObject { ["bufferView"] = view, ["componentType"] = ComponentFloat, ["count"] = values.Length / comps, ["type"] = type };
        // POSITION needs min and max.
        if (bounds && values.Length >= comps)
        {
            var min = new JsonArray(); var max = new JsonArray();
            for (int c = 0; c < comps; c++)
            {
                // float.MinValue is the most negative float, so the first value read replaces both
                // starting values.
                float lo = float.MaxValue, hi = float.MinValue;
                // The loop steps by comps, so the first pass reads x at 0, 3, 6 and so on, and the
                // next passes read y and z.
                for (int i = c; i < values.Length; i += comps) { lo = MathF.Min(lo, values[i]); hi = MathF.Max(hi, values[i]); }
                min.Add(lo); max.Add(hi);
            }
            acc["min"] = min; acc["max"] = max;
        }
        accessors.Add(acc);
        return accessors.Count - 1;
    }

    private static int AddIndices(JsonArray accessors, JsonArray views, MemoryStream bin, uint[] indices)
    {
        int view = AddView(views, bin, System.Runtime.InteropServices.MemoryMarshal.AsBytes(indices.AsSpan()), 34963);
        accessors.Add(new JsonObject { ["bufferView"] = view, ["componentType"] = ComponentUInt, ["count"] = indices.Length, ["type"] = "SCALAR" });
        return accessors.Count - 1;
    }

    /// <summary>Where an accessor's elements lie: start, stride, count, component type, normalized.</summary>
    private static (int Start, int Stride, int Count, int Component, bool Normalized) Locate(JsonObject json, int accessor, int elementBytes)
    {
        var acc = json["accessors"]![accessor]!;
        int count = acc["count"]!.GetValue<int>();
        int component = acc["componentType"]!.GetValue<int>();
        bool normalized = acc["normalized"]?.GetValue<bool>() ?? false;
        if (acc["bufferView"] is not { } vNode)
            throw new InvalidDataException($"アクセサ {accessor} にバッファビューが無い（疎なアクセサは読まない）");
        var view = json["bufferViews"]![vNode.GetValue<int>()]!;
        // The element start is the view offset plus the accessor's own offset, and either may be
        // absent as 0.
        int start = (view["byteOffset"]?.GetValue<int>() ?? 0) + (acc["byteOffset"]?.GetValue<int>() ?? 0);
        int stride = view["byteStride"]?.GetValue<int>() ?? 0;
        // A missing or zero stride means tightly packed elements. A float VEC3 then advances 12
        // bytes per element.
        return (start, stride > 0 ? stride : elementBytes, count, component, normalized);
    }

    /// <summary>
    /// 5120 and 5122 are the signed byte and short types that Component reads. Every other type,
    /// float or 32-bit, counts as 4 bytes.
    /// </summary>
    private static int ComponentBytes(int component) => component switch
    {
        ComponentUByte or 5120 => 1,
        ComponentUShort or 5122 => 2,
        _ => 4,
    };

    /// <summary>
    /// Normalized unsigned values map to 0..1, so 255 gives 1. Signed values are clamped at -1, so
    /// -128 / 127 ≈ -1.008 becomes -1.
    /// </summary>
    private static float Component(byte[] bin, int at, int component, bool normalized) => component switch
    {
        ComponentFloat => BitConverter.ToSingle(bin, at),
        ComponentUByte => normalized ? bin[at] / 255f : bin[at],
        ComponentUShort => normalized ? BitConverter.ToUInt16(bin, at) / 65535f : BitConverter.ToUInt16(bin, at),
        5120 => normalized ? MathF.Max((sbyte)bin[at] / 127f, -1f) : (sbyte)bin[at],
        5122 => normalized ? MathF.Max(BitConverter.ToInt16(bin, at) / 32767f, -1f) : BitConverter.ToInt16(bin, at),
        _ => BitConverter.ToUInt32(bin, at),
    };

    private static Vector3[] ReadVec3(JsonObject json, byte[] bin, int accessor)
    {
        int type = ComponentBytes(json["accessors"]![accessor]!["componentType"]!.GetValue<int>());
        // A VEC3 of shorts is 3 × 2 = 6 bytes, which is used as the stride only when the view
        // gives none.
        var (start, stride, count, comp, norm) = Locate(json, accessor, 3 * type);
        var r = new Vector3[count];
        for (int i = 0; i < count; i++)
        {
            int at = start + i * stride;
            // The components sit at 0, type and 2 × type bytes from the element start.
            r[i] = new Vector3(Component(bin, at, comp, norm), Component(bin, at + type, comp, norm), Component(bin, at + 2 * type, comp, norm));
        }
        return r;
    }

    private static Vector2[] ReadVec2(JsonObject json, byte[] bin, int accessor)
    {
        int type = ComponentBytes(json["accessors"]![accessor]!["componentType"]!.GetValue<int>());
        var (start, stride, count, comp, norm) = Locate(json, accessor, 2 * type);
        var r = new Vector2[count];
        for (int i = 0; i < count; i++)
        {
            int at = start + i * stride;
            r[i] = new Vector2(Component(bin, at, comp, norm), Component(bin, at + type, comp, norm));
        }
        return r;
    }

    private static uint[] ReadIndices(JsonObject json, byte[] bin, int accessor)
    {
        int type = ComponentBytes(json["accessors"]![accessor]!["componentType"]!.GetValue<int>());
        // Indices ignore the normalized flag, because they are read as whole numbers.
        var (start, stride, count, comp, _) = Locate(json, accessor, type);
        var r = new uint[count];
        for (int i = 0; i < count; i++)
        {
            int at = start + i * stride;
            // Byte and short indices are widened to uint. Every other type is read as 32-bit.
            r[i] = comp switch
            {
                ComponentUByte => bin[at],
                ComponentUShort => BitConverter.ToUInt16(bin, at),
                _ => BitConverter.ToUInt32(bin, at),
            };
        }
        return r;
    }
}
