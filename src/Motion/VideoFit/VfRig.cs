/*
 * Loads the avatar skeleton from rig.json and derives adjusted copies of it for the video fit.
 * Parse fills Bones by name and fills Points, which tie each keypoint number to a bone and a
 * position local to that bone. WithFaceDepth and WithArmScale never alter the rig they are called
 * on: each returns a new VfRig with its own dictionary and list, sharing unchanged Bone records
 * and arrays with the source, so the two can be chained.
 */
using System.Text.Json;

namespace NorroRia.Motion.VideoFit;

// rig.json の骨（レスト行列・頭・尾・長さ）と、骨に付いたキーポイント。
public sealed class VfRig
{
    /// <summary>
    /// MatrixLocal holds 16 numbers row by row, so entries 3, 7 and 11 hold the translation; Parent
    /// is "" when the JSON parent is null.
    /// </summary>
    public sealed record Bone(string Parent, double[] MatrixLocal, double[] Head, double[] Tail, double Length);
    public Dictionary<string, Bone> Bones { get; } = new();
    public List<(int Kp, string Bone, double[] Local)> Points { get; } = new();

    public static VfRig Load(string path) => Parse(File.ReadAllText(path));

    public static VfRig Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var r = new VfRig();
        foreach (var b in doc.RootElement.GetProperty("bones").EnumerateObject())
        {
            var m = new double[16];
            int r0 = 0;
            foreach (var row in b.Value.GetProperty("matrix_local").EnumerateArray())
            {
                int c = 0;
                foreach (var v in row.EnumerateArray()) m[r0 * 4 + c++] = v.GetDouble();
                r0++;
            }
            r.Bones[b.Name] = new Bone(
                b.Value.GetProperty("parent").GetString() ?? "",
                m,
                Vec(b.Value.GetProperty("head")),
                Vec(b.Value.GetProperty("tail")),
                b.Value.GetProperty("length").GetDouble());
        }
        foreach (var p in doc.RootElement.GetProperty("points").EnumerateObject())
            r.Points.Add((int.Parse(p.Name), p.Value.GetProperty("bone").GetString()!, Vec(p.Value.GetProperty("local"))));
        return r;
    }

    internal static double[] Vec(JsonElement e)
        => e.EnumerateArray().Select(v => v.GetDouble()).ToArray();

    // 顔の点（0, 2, 5, 7, 8, 9, 10）の奥行きを、カメラから点へ向かう光線が頭の
    // メッシュ（Head / Head1 / Jaw）と交わる位置に置き直す。交わらない点はそのまま。
    public VfRig WithFaceDepth(VfBodyMesh body, List<string>? report = null)
    {
        var r = new VfRig();
        foreach (var (k, v) in Bones) r.Bones[k] = v;

        var cam = new[] { 0.0, -3.2, 0.95 };

        foreach (var (kp, bone, local) in Points)
        {
            if (kp is not (0 or 2 or 5 or 7 or 8 or 9 or 10)) { r.Points.Add((kp, bone, local)); continue; }

            var mtx = Bones[bone].MatrixLocal;
            var pos = new double[3];
            // The point is given w = 1 so that the matrix's translation applies when pos is taken
            // out of the bone's frame.
            VfMath.MulPoint(mtx, new[] { local[0], local[1], local[2], 1 }, pos);
            // Because dir runs from the camera to the point, t = 1 is the point's current place,
            // and any other t moves it only along the line of sight.
            var dir = new[] { pos[0] - cam[0], pos[1] - cam[1], pos[2] - cam[2] };

            var hits = body.RayHits(cam, dir, b => b is "Head" or "Head1" or "Jaw");
            if (hits.Count == 0)
            {
                r.Points.Add((kp, bone, local));
                report?.Add($"{kp} 交わらない");
                continue;
            }
            // 7 / 8 は最初と最後の交わりの中点、ほかは最初の交わり
            double t = kp is 7 or 8
                ? (hits[0] + hits[^1]) / 2
                : hits[0];
            // Example: a first hit at t 0.98 pulls the point toward the camera by 2% of its
            // distance from the camera.
            var wpos = new[] { cam[0] + dir[0] * t, cam[1] + dir[1] * t, cam[2] + dir[2] * t, 1.0 };
            var local2 = new double[3];
            // The inverse of the same matrix takes the hit back into the bone's frame, so the
            // point stays attached to its bone.
            VfMath.MulPoint(VfMath.Inverse(mtx, 4), wpos, local2);

            r.Points.Add((kp, bone, local2));
            report?.Add($"{kp} 奥行き {pos[1] * 100:F1}→{wpos[1] * 100:F1}cm（交わり {hits.Count}）");
        }
        return r;
    }

    // 両腕を伸縮する。s は [左上腕, 左前腕, 右上腕, 右前腕] の倍率。
    // 上腕の倍率で肘から先を上腕方向へずらし、前腕の倍率で肘から中指の根までを伸ばす。
    public VfRig WithArmScale(double[] s)
    {
        var r = new VfRig();
        foreach (var (n, v) in Bones) r.Bones[n] = v;
        r.Points.AddRange(Points);

        // kids maps each parent name to its child bones and is what Subtree walks.
        var kids = Bones.GroupBy(b => b.Value.Parent)
            .ToDictionary(g => g.Key, g => g.Select(b => b.Key).ToList());
        // その骨と、その下の骨すべて
        IEnumerable<string> Subtree(string n)
            => new[] { n }.Concat(kids.TryGetValue(n, out var c) ? c.SelectMany(Subtree) : Array.Empty<string>());
        // s needs four entries, and each side's Upper_arm, Lower_arm and Middle_bone1 bones must
        // exist.
        foreach (var (t, kR, kf) in new[] { ("L", s[0], s[1]), ("R", s[2], s[3]) })
        {
            var e0 = Bones[$"Upper_arm_{t}"].Head;     // 肩
            var elbow = Bones[$"Lower_arm_{t}"].Head;  // 肘
            var mid = Bones[$"Middle_bone1_{t}"].Head; // 中指の根
            // du is the elbow's shift: a kR of 1.1 moves the elbow by a tenth of the
            // shoulder-to-elbow vector, and every bone below it moves with it.
            var du = new[] { (kR - 1) * (elbow[0] - e0[0]), (kR - 1) * (elbow[1] - e0[1]), (kR - 1) * (elbow[2] - e0[2]) };
            var fa = new[] { mid[0] - elbow[0], mid[1] - elbow[1], mid[2] - elbow[2] };
            double l2 = fa[0] * fa[0] + fa[1] * fa[1] + fa[2] * fa[2];
            var handBones = new HashSet<string>(Subtree($"Middle_bone1_{t}"));
            // The result is 0 at the elbow and 1 at Middle_bone1's head, the projection along fa
            // clamped to that range.
            double Frac(double[] p)
            {
                if (handBones.Count <= 0) return 0;
                return Math.Clamp((
                    (p[0] - elbow[0]) * fa[0] + (p[1] - elbow[1]) * fa[1] + (p[2] - elbow[2]) * fa[2]) / l2, 0, 1);
            }
            // With kf 1.2, a point at f 0.5 moves by du plus a tenth of fa.
            double[] Sh(double[] p, double f) => new[]
            {
                p[0] + du[0] + (kf - 1) * f * fa[0],
                p[1] + du[1] + (kf - 1) * f * fa[1],
                p[2] + du[2] + (kf - 1) * f * fa[2],
            };
            foreach (var n in Subtree($"Lower_arm_{t}"))
            {
                var b = Bones[n];
                // 中指から先は丸ごと、前腕上の点は肘からの割合だけずらす
                double f1 = handBones.Contains(n) ? 1 : Frac(b.Head);
                double f2 = handBones.Contains(n) || n == $"Lower_arm_{t}" ? 1 : Frac(b.Tail); // 前腕の終端は丸ごと動く
                var h0 = Sh(b.Head, f1);
                var h1 = Sh(b.Tail, f2);
                var m = (double[])b.MatrixLocal.Clone();
                // Only the translation is replaced by the new head; the rotation is kept, and len
                // is measured between the moved ends.
                m[3] = h0[0]; m[7] = h0[1]; m[11] = h0[2];
                double len = Math.Sqrt(Math.Pow(h1[0] - h0[0], 2) + Math.Pow(h1[1] - h0[1], 2) + Math.Pow(h1[2] - h0[2], 2));
                r.Bones[n] = new Bone(b.Parent, m, h0, h1, len);
            }
            // 上腕終端
            var ua = Bones[$"Upper_arm_{t}"];
            var tail = new[] { ua.Tail[0] + du[0], ua.Tail[1] + du[1], ua.Tail[2] + du[2] };
            // The head stays at the shoulder while the tail follows the elbow shift.
            r.Bones[$"Upper_arm_{t}"] = ua with { Tail = tail, Length = ua.Length * kR };
        }
        return r;
    }
}
