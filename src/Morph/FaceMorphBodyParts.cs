/*
 * Extends face-shape morphs whose face outline moves onto the body vertices near that outline.
 * Attach finds the body vertices within RadiusCm of any outline landmark once, then asks
 * HeadContourDeformer.ShiftAt for each morph's offset at those vertices and stores the results as
 * an index array plus a flat xyz delta array. ReadFromSeed reads such arrays back from a seed JSON
 * file as BodyPart records, and AppendSidecarMorphs writes BodyPart records out as JSON objects.
 */
using System.Globalization;
using System.Numerics;
using System.Text;
using System.Text.Json;

namespace NorroRia.Morph;

/// <summary>
/// 顎の下の体。顔の外周が動く表情について、外周の近くにある体の頂点にも
/// 同じ変形を足し、あごから首に段がつかないようにする。
/// </summary>
public static class FaceMorphBodyParts
{
    /// <summary>触れる距離（センチ）。</summary>
    public const float RadiusCm = 5f;

    /// <summary>この変化量より小さな足し分は捨てる。</summary>
    const float MinDeltaCm = 1e-5f;

    /// <summary>
    /// 外周が動く表情に、近くの体の頂点の足し分を付ける（1 表情ずつ）。
    /// </summary>
    public static List<FaceMorphBuilder.FaceMorphResult> Attach(
        IReadOnlyList<FaceMorphBuilder.FaceMorphResult> morphs,
        float[] bodyPositions,
        float[] facePositions,
        out string note)
    {
        // facePositions follows the order of FaceMeshTopology.TriangleIndices, three floats per
        // entry. Entry i is stored under landmark triIndices[i], and a landmark listed more than
        // once keeps its last position.
        var triIndices = FaceMeshTopology.TriangleIndices;
        var byLandmark = new Vector3[468];
        for (int i = 0; i < triIndices.Length; i++)
            byLandmark[triIndices[i]] = new Vector3(facePositions[i * 3], facePositions[i * 3 + 1], facePositions[i * 3 + 2]);
        var oval = FaceShapeReplacer.FaceOval.Select(i => byLandmark[i]).ToArray();
        var options = new HeadContourDeformer.Options(RadiusCm, 0.001f);

        //   顔の外周から 5cm 以内にある体の頂点だけを候補にする。
        int bodyVertices = bodyPositions.Length / 3;
        var near = new List<int>();
        for (int i = 0; i < bodyVertices; i++)
        {
            var position = new Vector3(bodyPositions[i * 3], bodyPositions[i * 3 + 1], bodyPositions[i * 3 + 2]);
            // Squared distances avoid a square root per pair, and the first outline point in range
            // is enough to keep a vertex.
            foreach (var p in oval)
                if (Vector3.DistanceSquared(position, p) <= RadiusCm * RadiusCm)
                {
                    near.Add(i);
                    break;
                }
        }

        var result = new List<FaceMorphBuilder.FaceMorphResult>(morphs.Count);
        var notes = new List<string>();
        foreach (var morph in morphs)
        {
            // A morph whose outline shifts all have a squared length under 1e-10 is passed through
            // unchanged; it gets no body data and no note.
            if (!morph.OvalShift.Any(s => s.LengthSquared() > 1e-10f))
            {
                result.Add(morph);
                continue;
            }
            var idx = new List<int>();
            var deltas = new List<float>();
            int seam = 0;
            float worst = 0f;
            foreach (var i in near)
            {
                var position = new Vector3(bodyPositions[i * 3], bodyPositions[i * 3 + 1], bodyPositions[i * 3 + 2]);
                var d = HeadContourDeformer.ShiftAt(position, oval, morph.OvalShift, options, out bool atBoundary);
                // A vertex is left out when ShiftAt gives null or a shift under MinDeltaCm, so idx
                // and deltas stay aligned with exactly three deltas per index.
                if (d is not { } v || v.Length() < MinDeltaCm) continue;
                idx.Add(i);
                // Components are rounded to five decimals; for example, 0.0123456 becomes 0.01235.
                deltas.Add(MathF.Round(v.X, 5));
                deltas.Add(MathF.Round(v.Y, 5));
                deltas.Add(MathF.Round(v.Z, 5));
                if (atBoundary) seam++;
                worst = MathF.Max(worst, v.Length());
            }
            // The record is copied with `with`, so only the body fields differ from the input
            // morph.
            result.Add(morph with { BodyIndices = idx.ToArray(), BodyDeltas = deltas.ToArray() });
            // worst is in centimetres and is multiplied by 10 for millimetres. seam counts the
            // vertices that ShiftAt flagged as being at the boundary.
            notes.Add($"{morph.MorphName} {idx.Count}点（継ぎ目 {seam}・最大 {worst * 10f:F1}mm）");
        }
        note = notes.Count == 0
            ? $"顎の下の体の帯：外周が動く表情なし"
            : $"顎の下の体の帯（半径 {RadiusCm:F0}cm）：" + string.Join("、", notes);
        return result;
    }

    /// <summary>シードの morphs から体に足された頂点を拾う。</summary>
    public static List<BodyPart> ReadFromSeed(string seedJsonPath)
    {
        var parts = new List<BodyPart>();
        var bytes = File.ReadAllBytes(seedJsonPath);
        var reader = new Utf8JsonReader(bytes, new JsonReaderOptions { CommentHandling = JsonCommentHandling.Skip });
        // A root that is not an object yields an empty list, and only depth-1 properties are
        // examined.
        if (!reader.Read() || reader.TokenType != JsonTokenType.StartObject) return parts;
        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.EndObject && reader.CurrentDepth == 0) break;
            if (reader.TokenType != JsonTokenType.PropertyName || reader.CurrentDepth != 1) continue;
            bool isMorphs = reader.ValueTextEquals("morphs");
            reader.Read();
            // After Read, the reader sits on the property's value, and anything other than a
            // morphs array is skipped whole.
            if (!isMorphs || reader.TokenType != JsonTokenType.StartArray) { reader.Skip(); continue; }
            while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
            {
                if (reader.TokenType != JsonTokenType.StartObject) { reader.Skip(); continue; }
                string? name = null;
                List<int>? indices = null;
                List<float>? deltas = null;
                // Inside each morph object only name, body_idx and body_deltas are read. Other
                // keys, and array elements that are not objects, are skipped.
                while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
                {
                    string key = reader.GetString()!;
                    reader.Read();
                    switch (key)
                    {
                        case "name": name = reader.GetString(); break;
                        case "body_idx":
                            indices = new List<int>();
                            while (reader.Read() && reader.TokenType != JsonTokenType.EndArray) indices.Add(reader.GetInt32());
                            break;
                        case "body_deltas":
                            deltas = new List<float>();
                            while (reader.Read() && reader.TokenType != JsonTokenType.EndArray) deltas.Add(reader.GetSingle());
                            break;
                        default: reader.Skip(); break;
                    }
                }
                // An entry is kept only if it has a name, at least one index, and exactly three
                // deltas per index; otherwise it is dropped without error.
                if (name != null && indices is { Count: > 0 } && deltas is { Count: var count } && count == indices.Count * 3)
                    parts.Add(new BodyPart(name, indices.ToArray(), deltas.ToArray()));
            }
            // Reading stops after the first morphs array, so later properties are never read.
            break;
        }
        return parts;
    }

    /// <summary>サイドカーの表情に足す（同じ体の変形を重ねて保つため）。</summary>
    public static void AppendSidecarMorphs(StringBuilder sb, IEnumerable<BodyPart> parts, ref bool first)
    {
        foreach (var part in parts)
        {
            // first is shared by reference so the caller can mix these objects with its own in one
            // JSON array, with commas only between entries. The enclosing brackets are left to the
            // caller.
            if (!first) sb.Append(',');
            first = false;
            // The name goes through JsonSerializer so that quotes and control characters are
            // escaped. The keys written are name, idx and deltas.
            sb.Append("{\"name\":").Append(JsonSerializer.Serialize(part.Name)).Append(",\"idx\":[")
              .Append(string.Join(",", part.Indices)).Append("],\"deltas\":[");
            for (int i = 0; i < part.Deltas.Length; i++)
            {
                if (i > 0) sb.Append(',');
                // "R" with the invariant culture writes a dot decimal separator and digits that
                // parse back to the same float.
                sb.Append(part.Deltas[i].ToString("R", CultureInfo.InvariantCulture));
            }
            sb.Append("]}");
        }
    }

    /// <summary>体に足す表情。</summary>
    public sealed record BodyPart(string Name, int[] Indices, float[] Deltas);
}

public record LandmarkDto(int Index, float X, float Y, float Z);
