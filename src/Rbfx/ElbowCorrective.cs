/*
 * Elbow corrective shapes. Linear blend skinning pinches the inside of a bent elbow: vertices that
 * share the upper and lower arm bones are pulled toward the joint. For each side and each key
 * angle the corrective pushes those vertices out from the arm's axis by the sagitta of the bend
 * they share, 4·wu·wl·r·(1 − cos(θ/2)), so the elbow keeps its volume. The shapes are written as
 * morph targets beside the seed (WriteSidecar) for the converter to bake into the body model,
 * driven per frame from the bend between the two arm bones (DriveWeights), and applied on the CPU
 * to any other skinned arm, such as a garment's arm proxy (Applier).
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Nodes;
using NorroRia.Pattern;

namespace NorroRia.Rbfx;

/// <summary>
/// Computes elbow corrective offsets from a body seed's skin weights and uses them in three ways.
/// FromSkin finds, for each side, the vertices weighted to both arm bones, their weight-product
/// centre, and the rest axis from upper-arm vertices to lower-arm vertices. Delta turns a bend into
/// a radial push for one vertex. WriteSidecar bakes one morph per side and key into a JSON file
/// next to the seed, DriveWeights turns skinning matrices into key weights, and Applier pushes
/// another mesh's rest positions every frame. Built instances are cached per seed path and write
/// time, and can be stored and restored as JSON.
/// </summary>
public sealed class ElbowCorrective
{
    /// <summary>ATOI_ELBOW_FIX=0 で切る。</summary>
    public static bool Enabled => Environment.GetEnvironmentVariable("ATOI_ELBOW_FIX") != "0";

    /// <summary>形の鍵の曲げ角（度）。重みは隣り合う鍵の間で直線に移る。</summary>
    public static readonly float[] Keys = { 45f, 90f, 135f };

    /// <summary>体のモデルでのモーフの名前。</summary>
    public static string MorphName(string side, int key) => $"elbow_fix_{side}_{key}";

    /// <summary>
    /// 片腕。Upper と Lower はシードの骨の番号、Center と Axis は静止の肘の中心と腕の向き（上腕→前腕）。
    /// Vertices は両方の骨に重みの載る頂点、Wu と Wl はその重み。
    /// </summary>
    public sealed record Side(string Name, int Upper, int Lower, Vector3 Center, Vector3 Axis,
        int[] Vertices, float[] Wu, float[] Wl);

    public IReadOnlyList<Side> Sides { get; }

    private ElbowCorrective(IReadOnlyList<Side> sides) => Sides = sides;

    /// <summary>
    /// Cache keyed by seed path. An entry is reused only while the file's last write time is
    /// unchanged, and the concurrent dictionary lets several threads read and fill it.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (DateTime Stamp, ElbowCorrective Value)> s_bySeed = new();

    /// <summary>シードから作る（同じファイルは覚えておく）。腕の骨が無ければ null。</summary>
    public static ElbowCorrective? ForSeed(string seedPath, out string note)
    {
        var stamp = File.GetLastWriteTimeUtc(seedPath);
        // Any rewrite of the seed changes the stamp and forces a rebuild.
        if (s_bySeed.TryGetValue(seedPath, out var known) && known.Stamp == stamp)
        {
            note = "覚えていた形";
            return known.Value;
        }
        BodySeedSkin.Result skin;
        using (var fs = File.OpenRead(seedPath))
            skin = BodySeedSkin.Load(fs);
        var made = FromSkin(skin, out note);
        // Only successful builds are cached, so a seed without arm bones is read again on every
        // call.
        if (made != null) s_bySeed[seedPath] = (stamp, made);
        return made;
    }

    /// <summary>控えから戻した形を、そのシードの形として覚えさせる。</summary>
    public static void Prime(string seedPath, ElbowCorrective value)
        => s_bySeed[seedPath] = (File.Exists(seedPath) ? File.GetLastWriteTimeUtc(seedPath) : DateTime.MinValue, value);

    private static ElbowCorrective? FromSkin(BodySeedSkin.Result skin, out string note)
    {
        var byName = skin.BoneIndexByName();
        var sides = new List<Side>();
        foreach (var s in new[] { "L", "R" })
        {
            // A side is skipped when either of its bones is missing from the seed.
            if (!byName.TryGetValue("Upper_arm_" + s, out var upper) || !byName.TryGetValue("Lower_arm_" + s, out var lower))
                continue;
            var verts = new List<int>();
            var wus = new List<float>();
            var wls = new List<float>();
            Vector3 upperSum = Vector3.Zero, lowerSum = Vector3.Zero, center = Vector3.Zero;
            float upperN = 0, lowerN = 0, centerW = 0;
            for (int v = 0; v < skin.VertexCount; v++)
            {
                float wu = 0, wl = 0;
                // Four bone slots per vertex; weights naming the same bone in several slots add
                // up.
                for (int k = 0; k < 4; k++)
                {
                    var b = skin.BoneIndices[v * 4 + k];
                    if (b == upper) wu += skin.BoneWeights[v * 4 + k];
                    else if (b == lower) wl += skin.BoneWeights[v * 4 + k];
                }
                var p = new Vector3((float)skin.Vertices[v].X, (float)skin.Vertices[v].Y, (float)skin.Vertices[v].Z);
                // Vertices almost fully on one bone (over 0.95) give the mean positions of the
                // upper and lower arm, and their difference is the axis.
                if (wu > 0.95f) { upperSum += p; upperN++; }
                if (wl > 0.95f) { lowerSum += p; lowerN++; }
                // Vertices with more than 0.02 on both bones are the ones that pinch. The centre
                // is weighted by wu·wl, which is largest where the two are equal: 0.5·0.5 = 0.25
                // against 0.9·0.1 = 0.09.
                if (wu > 0.02f && wl > 0.02f)
                {
                    verts.Add(v); wus.Add(wu); wls.Add(wl);
                    center += p * (wu * wl);
                    centerW += wu * wl;
                }
            }
            // Shared vertices keep centerW above zero for the division below, and both pure-bone
            // groups are needed for the axis to exist.
            if (verts.Count == 0 || upperN == 0 || lowerN == 0) continue;
            var axis = Vector3.Normalize(lowerSum / lowerN - upperSum / upperN);
            sides.Add(new Side(s, upper, lower, center / centerW, axis, verts.ToArray(), wus.ToArray(), wls.ToArray()));
        }
        note = sides.Count == 0 ? "腕の骨 Upper_arm・Lower_arm が無い" : $"{string.Join("・", sides.Select(x => $"{x.Name} {x.Vertices.Length} 点"))}";
        return sides.Count == 0 ? null : new ElbowCorrective(sides);
    }

    /// <summary>静止の位置 p（重み wu, wl）に、鍵ごとの重みで掛けた押し出しの量。</summary>
    private static Vector3 Delta(Side side, Vector3 p, float wu, float wl, ReadOnlySpan<float> keyWeights)
    {
        var rel = p - side.Center;
        // Only the part of the offset that is perpendicular to the axis is pushed along.
        var radial = rel - side.Axis * Vector3.Dot(rel, side.Axis);
        var r = radial.Length();
        // A vertex on the axis has no outward direction and gets no push.
        if (r < 1e-5f) return Vector3.Zero;
        float amount = 0f;
        for (int k = 0; k < Keys.Length && k < keyWeights.Length; k++)
        {
            if (keyWeights[k] == 0f) continue;
            // half is half the key angle in radians (degrees·π/360). At 90°, 1 − cos 45° ≈ 0.293,
            // so a vertex at r 5 with wu = wl = 0.5 moves 4·0.25·5·0.293 ≈ 1.46 outward.
            var half = Keys[k] * MathF.PI / 360f;
            amount += keyWeights[k] * 4f * wu * wl * r * (1f - MathF.Cos(half));
        }
        return radial / r * amount;
    }

    /// <summary>
    /// 上腕と前腕のスキニング行列（12 個ずつ）の差から曲げ角（度）を出し、鍵の重みを weights に書く。
    /// drive は曲げ角を最後の鍵の角で割ったもの（0..1）。
    /// </summary>
    public static void DriveWeights(float[] M, int mo, Side side, float[] weights, out float angle, out float drive)
    {
        // Each bone's matrix takes 12 floats, starting at mo + bone·12.
        var u = Rotation(M, mo + side.Upper * 12);
        var l = Rotation(M, mo + side.Lower * 12);
        var rel = Quaternion.Normalize(Quaternion.Conjugate(u) * l);
        // rel is the lower arm's rotation relative to the upper arm. Using |w| takes the shorter
        // way round, so the angle stays within 0..180 degrees.
        angle = 2f * MathF.Acos(Math.Clamp(MathF.Abs(rel.W), 0f, 1f)) * 180f / MathF.PI;
        // At 90°, drive is 90/135 ≈ 0.67.
        drive = Math.Clamp(angle / Keys[^1], 0f, 1f);
        // weights is cleared so values from a previous frame do not carry over; it needs at least
        // as many entries as Keys.
        Array.Clear(weights);
        if (angle <= 0f) return;
        // Below the first key, weight ramps up on key 0 alone: 30° gives weights[0] = 30/45 ≈
        // 0.67.
        if (angle <= Keys[0]) { weights[0] = angle / Keys[0]; return; }
        for (int k = 0; k + 1 < Keys.Length; k++)
        {
            if (angle > Keys[k + 1]) continue;
            // Between two keys they share the weight linearly: 100° gives t = 10/45 ≈ 0.22, so
            // 0.78 goes to the 90° shape and 0.22 to the 135° shape.
            var t = (angle - Keys[k]) / (Keys[k + 1] - Keys[k]);
            weights[k] = 1f - t;
            weights[k + 1] = t;
            return;
        }
        // Past the last key, the last shape is held at full weight.
        weights[^1] = 1f;
    }

    /// <summary>12 個の行列（3 列＋平行移動）の回転の部分。</summary>
    private static Quaternion Rotation(float[] M, int a)
    {
        // The first nine floats fill the upper-left 3×3 block; the translation floats are not
        // read, and only the rotation is returned.
        var m = new Matrix4x4(M[a], M[a + 1], M[a + 2], 0, M[a + 3], M[a + 4], M[a + 5], 0, M[a + 6], M[a + 7], M[a + 8], 0, 0, 0, 0, 1);
        return Quaternion.CreateFromRotationMatrix(m);
    }

    /// <summary>
    /// 肘の頂点の、肘の中心からの平均の距離（cm）を、補正なし・補正ありで。3 つ目は測った頂点の数。
    /// </summary>
    public static (double Plain, double Fixed, int Count) Measure(BodySeedSkin.Result skin, Side side, float[] M, int mo, float[] weights)
    {
        var n = side.Vertices.Length;
        if (n == 0) return (double.NaN, double.NaN, 0);
        // Plain and pushed rest positions are skinned with the same bones and weights, so the two
        // averages differ only by the correction.
        var rest = new float[n * 3];
        var fixedRest = new float[n * 3];
        var idx = new int[n * 4];
        var w = new float[n * 4];
        for (int i = 0; i < n; i++)
        {
            var v = side.Vertices[i];
            var p = new Vector3((float)skin.Vertices[v].X, (float)skin.Vertices[v].Y, (float)skin.Vertices[v].Z);
            var q = p + Delta(side, p, side.Wu[i], side.Wl[i], weights);
            rest[i * 3] = p.X; rest[i * 3 + 1] = p.Y; rest[i * 3 + 2] = p.Z;
            fixedRest[i * 3] = q.X; fixedRest[i * 3 + 1] = q.Y; fixedRest[i * 3 + 2] = q.Z;
            Array.Copy(skin.BoneIndices, v * 4, idx, i * 4, 4);
            Array.Copy(skin.BoneWeights, v * 4, w, i * 4, 4);
        }
        var plain = new float[n * 3];
        var done = new float[n * 3];
        Bake.LightGarments.SkinFrame(rest, idx, w, M, mo, plain, 0, -1);
        Bake.LightGarments.SkinFrame(fixedRest, idx, w, M, mo, done, 0, -1);
        var c = new float[3];
        // The rest centre is skinned half to each arm bone, which gives the posed centre the
        // distances are measured from.
        Bake.LightGarments.SkinFrame(new[] { side.Center.X, side.Center.Y, side.Center.Z },
            new[] { side.Upper, side.Lower, 0, 0 }, new[] { 0.5f, 0.5f, 0f, 0f }, M, mo, c, 0, -1);
        double a = 0, b = 0;
        for (int i = 0; i < n; i++)
        {
            a += Dist(plain, i, c);
            b += Dist(done, i, c);
        }
        return (a / n, b / n, n);

        static double Dist(float[] p, int i, float[] c)
        {
            double dx = p[i * 3] - c[0], dy = p[i * 3 + 1] - c[1], dz = p[i * 3 + 2] - c[2];
            return Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }
    }

    // ===================================================================
    // 体のモデルへ（モーフの脇ファイル）と控え
    // ===================================================================

    /// <summary>シード（…x.rbfxseed.json）の横に置くモーフの脇ファイル（…x.body_morphs.json）。</summary>
    public static string SidecarPath(string seedJsonPath)
    {
        var dir = Path.GetDirectoryName(seedJsonPath) ?? "";
        var name = Path.GetFileName(seedJsonPath);
        // For a/b.rbfxseed.json the result is a/b.body_morphs.json; a name without these endings
        // just gets .body_morphs.json appended.
        if (name.EndsWith(".json", StringComparison.OrdinalIgnoreCase)) name = name[..^5];
        if (name.EndsWith(".rbfxseed", StringComparison.OrdinalIgnoreCase)) name = name[..^9];
        return Path.Combine(dir, name + ".body_morphs.json");
    }

    /// <summary>シードの形からモーフを作って脇ファイルに書く。報告文を返す（作らないときはその訳）。</summary>
    public static string WriteSidecar(string seedJsonPath)
    {
        var side = SidecarPath(seedJsonPath);
        if (!Enabled)
        {
            // When the correction is off, any sidecar from an earlier run is deleted so none stays
            // beside the seed.
            if (File.Exists(side)) File.Delete(side);
            return "肘の補正は切ってある（ATOI_ELBOW_FIX=0）";
        }
        using var fs = File.OpenRead(seedJsonPath);
        var skin = BodySeedSkin.Load(fs);
        var ec = FromSkin(skin, out var note);
        if (ec == null)
        {
            if (File.Exists(side)) File.Delete(side);
            return "肘の補正の形を作らない: " + note;
        }
        var morphs = new JsonArray();
        var weights = new float[Keys.Length];
        // One morph per side and key, each built with a single key weight of 1, so two sides give
        // 6 morphs; DriveWeights' weights then blend them.
        foreach (var s in ec.Sides)
            for (int k = 0; k < Keys.Length; k++)
            {
                Array.Clear(weights);
                weights[k] = 1f;
                var deltas = new JsonArray();
                var indices = new JsonArray();
                for (int i = 0; i < s.Vertices.Length; i++)
                {
                    var v = s.Vertices[i];
                    var p = new Vector3((float)skin.Vertices[v].X, (float)skin.Vertices[v].Y, (float)skin.Vertices[v].Z);
                    var d = Delta(s, p, s.Wu[i], s.Wl[i], weights);
                    // Pushes shorter than 1e-5 are left out, so each morph holds only the moved
                    // vertices: one index and three delta values for each.
                    if (d.LengthSquared() < 1e-10f) continue;
                    indices.Add(v);
                    deltas.Add(d.X); deltas.Add(d.Y); deltas.Add(d.Z);
                }
                morphs.Add(new JsonObject { ["name"] = MorphName(s.Name, k), ["indices"] = indices, ["deltas"] = deltas });
            }
        File.WriteAllText(side, new JsonObject { ["morphs"] = morphs }.ToJsonString());
        // The shape just built is cached against the seed, so a later ForSeed does not read the
        // file again.
        Prime(seedJsonPath, ec);
        return $"肘の補正の形 {morphs.Count} 個（{note}）";
    }

    /// <summary>控えに入れる文字列。</summary>
    public string ToCacheJson()
    {
        var sides = new JsonArray();
        foreach (var s in Sides)
            sides.Add(new JsonObject
            {
                ["name"] = s.Name, ["upper"] = s.Upper, ["lower"] = s.Lower,
                ["center"] = new JsonArray(s.Center.X, s.Center.Y, s.Center.Z),
                ["axis"] = new JsonArray(s.Axis.X, s.Axis.Y, s.Axis.Z),
                ["vertices"] = new JsonArray(s.Vertices.Select(v => (JsonNode)v).ToArray()),
                ["wu"] = new JsonArray(s.Wu.Select(v => (JsonNode)v).ToArray()),
                ["wl"] = new JsonArray(s.Wl.Select(v => (JsonNode)v).ToArray()),
            });
        // Keys are stored too, so FromCacheJson can reject a cache written with other key angles.
        return new JsonObject { ["keys"] = new JsonArray(Keys.Select(k => (JsonNode)k).ToArray()), ["sides"] = sides }.ToJsonString();
    }

    /// <summary>控えの文字列から戻す。形が違えば（鍵が違うときも）null。</summary>
    public static ElbowCorrective? FromCacheJson(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            var keys = root.GetProperty("keys").EnumerateArray().Select(e => e.GetSingle()).ToArray();
            // A cache written with another key set is refused.
            if (!keys.SequenceEqual(Keys)) return null;
            var sides = new List<Side>();
            foreach (var s in root.GetProperty("sides").EnumerateArray())
            {
                static Vector3 V(JsonElement e) => new(e[0].GetSingle(), e[1].GetSingle(), e[2].GetSingle());
                sides.Add(new Side(s.GetProperty("name").GetString() ?? "", s.GetProperty("upper").GetInt32(),
                    s.GetProperty("lower").GetInt32(), V(s.GetProperty("center")), V(s.GetProperty("axis")),
                    s.GetProperty("vertices").EnumerateArray().Select(e => e.GetInt32()).ToArray(),
                    s.GetProperty("wu").EnumerateArray().Select(e => e.GetSingle()).ToArray(),
                    s.GetProperty("wl").EnumerateArray().Select(e => e.GetSingle()).ToArray()));
            }
            // A missing property or a wrong value type lands in the catch and gives null; an empty
            // sides list also gives null, as in FromSkin.
            return sides.Count == 0 ? null : new ElbowCorrective(sides);
        }
        catch (Exception) { return null; }
    }

    // ===================================================================
    // ほかの腕（服の腕の代わり）へ
    // ===================================================================

    /// <summary>服の評価の腕（骨の番号と重みは体と同じ）に同じ押し出しを当てる。</summary>
    public Applier? ApplierFor(Bake.LightGarments.LivePlan plan)
        => plan.Arm is { } arm ? new Applier(this, arm.Rest, arm.Idx, arm.W) : null;

    public sealed class Applier
    {
        private readonly ElbowCorrective _owner;
        /// <summary>
        /// _out and _keys are allocated once and reused by every RestFor call.
        /// </summary>
        private readonly float[] _rest, _w, _out, _keys = new float[Keys.Length];
        private readonly int[] _idx;

        internal Applier(ElbowCorrective owner, float[] rest, int[] idx, float[] w)
        {
            _owner = owner;
            _rest = rest;
            _idx = idx;
            _w = w;
            _out = new float[rest.Length];
        }

        /// <summary>今の曲げで押し出した静止の形（毎回同じ配列を書き直して返す）。</summary>
        public float[] RestFor(float[] M, int mo)
        {
            // Every call starts again from the unpushed rest positions, so pushes do not build up
            // across frames. The same buffer is returned every time, so a caller keeping a frame
            // must copy it.
            Array.Copy(_rest, _out, _rest.Length);
            foreach (var side in _owner.Sides)
            {
                DriveWeights(M, mo, side, _keys, out var angle, out _);
                // A side with no bend adds nothing.
                if (angle <= 0f) continue;
                for (int v = 0; v < _rest.Length / 3; v++)
                {
                    float wu = 0, wl = 0;
                    for (int k = 0; k < 4; k++)
                    {
                        if (_idx[v * 4 + k] == side.Upper) wu += _w[v * 4 + k];
                        else if (_idx[v * 4 + k] == side.Lower) wl += _w[v * 4 + k];
                    }
                    // Uses the same 0.02 threshold as FromSkin, but with this mesh's own weights;
                    // the centre and axis still come from the body.
                    if (wu <= 0.02f || wl <= 0.02f) continue;
                    var d = Delta(side, new Vector3(_rest[v * 3], _rest[v * 3 + 1], _rest[v * 3 + 2]), wu, wl, _keys);
                    _out[v * 3] += d.X; _out[v * 3 + 1] += d.Y; _out[v * 3 + 2] += d.Z;
                }
            }
            return _out;
        }
    }
}
