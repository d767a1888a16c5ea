/*
 * Gives every shell vertex a chart: the trunk, or the limb bone with the largest skin weight.
 * Charts under 12 vertices are folded into their parent limb's chart, and each chart gets an axis
 * through its centroid. Each vertex becomes cylindrical coordinates about that axis: U is angle
 * times radius, and V is height along the axis. V is offset so that a limb matches its parent at
 * the joint. Triangles crossing the angle seam get duplicated vertices, and edge-ratio and extent
 * statistics are returned and appended to Note.
 */
namespace NorroRia.Appearance;

using NorroRia.Pattern;

/// <summary>体の殻を骨ごとの区画に分け、各区画を主軸まわりの円筒として開いて UV を付ける。胴の区画は Y 軸を軸にする。円筒の縫い目をまたぐ三角形の頂点は複製する。</summary>
public static class ShellUnwrapper
{
    /// <summary>
    /// Bones whose names start with any of these prefixes, compared ordinally, all fall into the
    /// single trunk chart -1.
    /// </summary>
    private static readonly string[] TrunkBonePrefixes = ["Root", "Spine", "Pelvis_bone", "Chest", "Head"];

    public static BodyShellBuilder.Shell Apply(BodyShellBuilder.Shell shell, BodySeedSkin.Result seed, IReadOnlyDictionary<string, (Vec3 Joint, Vec3 Tip)> boneAxes,
        IReadOnlyDictionary<string, Vec3> landmarks, out Stats stats)
    {
        var before = shell.VertexCount;
        var byName = seed.BoneIndexByName();
        var vertexChart = new int[before];
        for (var i = 0; i < before; i++)
        {
            // The first of the four weight slots with the highest weight wins, so ties keep the
            // lower slot.
            var best = 0;
            for (var k = 1; k < 4; k++)
                if (shell.BoneWeights[i * 4 + k] > shell.BoneWeights[i * 4 + best])
                    best = k;
            var bi = shell.BoneIndices[i * 4 + best];
            var name = seed.Bones[bi].Name;
            // A dominant bone that is trunk-named or has no entry in boneAxes sends the vertex to
            // the trunk chart.
            vertexChart[i] = IsTrunk(name) || !boneAxes.ContainsKey(name) ? -1 : bi;
        }

        // The parent chart is the parent bone's index only when that bone is known, not
        // trunk-named and has an axis; otherwise it is the trunk.
        var parentChartOf = (int chart) => chart == -1 ? -1 : seed.Bones[chart].Parent is var parent && byName.TryGetValue(parent, out var pi) && !IsTrunk(parent) && boneAxes.ContainsKey(parent) ? pi : -1;
        var changed = true;
        // Passes repeat until nothing merges. For example, a chart of 8 whose parent has 3 hands
        // its 8 to the parent. The next pass then sees the parent at 11 and folds it upward too.
        while (changed)
        {
            changed = false;
            var counts = new Dictionary<int, int>();
            foreach (var c in vertexChart) counts[c] = counts.GetValueOrDefault(c) + 1;
            foreach (var (chart, n) in counts)
            {
                if (chart == -1 || n >= 12) continue;
                var parent = parentChartOf(chart);
                for (var i = 0; i < before; i++)
                    if (vertexChart[i] == chart) vertexChart[i] = parent;
                changed = true;
            }
        }

        var chartAxis = new Dictionary<int, (Vec3, Vec3)>();
        foreach (var chart in vertexChart.Distinct())
        {
            var pts = Enumerable.Range(0, before).Where(i => vertexChart[i] == chart).Select(i => shell.BaseCm[i]).ToArray();
            var c = new Vec3(pts.Average(p => p.X), pts.Average(p => p.Y), pts.Average(p => p.Z));
            if (chart == -1)
            {
                // The trunk's axis is vertical through its centroid, so its angle wraps around Y.
                chartAxis[chart] = (new Vec3(c.X, c.Y, c.Z), new Vec3(0, 1, 0));
                continue;
            }
            // Limb charts use the direction of greatest spread of their vertices, flipped if
            // needed to point from the bone's joint toward its tip.
            var p0 = PrincipalAxis(pts, c);
            var (j, t) = boneAxes[seed.Bones[chart].Name];
            if (p0.Dot(t - j) < 0) p0 = Scale(p0, -1);
            chartAxis[chart] = (c, p0);
        }

        (double Theta, double R, double V) Cylindrical(int i, int chart)
        {
            var (c, p) = chartAxis[chart];
            var q = shell.BaseCm[i] - c;
            var x = q.Dot(p);
            var side = q - Scale(p, x);
            var refV = new Vec3(0, 0, 1);
            var right = refV - Scale(p, refV.Dot(p));
            // The projected +Z reference has length equal to the sine of its angle to the axis.
            // When that length is under 0.3, the axis lies within about 17 degrees of Z, and -Y is
            // used instead for a stable frame.
            if (right.Length() < 0.3)
            {
                refV = new Vec3(0, -1, 0);
                right = refV - Scale(p, refV.Dot(p));
            }
            right = right.Normalized();
            var front = p.Cross(right);
            var radius = side.Length();
            var theta = Math.Atan2(side.Dot(front), side.Dot(right));
            var height = HeightAt(chart, shell.BaseCm[i]);
            return (theta, radius, height);
        }

        double HeightAt(int chart, Vec3 point)
        {
            if (chart == -1) return point.Y;
            var (c, p) = chartAxis[chart];
            // Limb V starts at the chart's offset at its centroid and falls as a point moves along
            // the axis toward the tip.
            return vOffsetFor(chart) - (point - c).Dot(p);
        }

        var vOffset = new Dictionary<int, double>();
        double vOffsetFor(int chart)
        {
            if (vOffset.TryGetValue(chart, out var known)) return known;
            var name = seed.Bones[chart].Name;
            var joint = boneAxes[name].Joint;
            var (c, p) = chartAxis[chart];
            var parent = parentChartOf(chart);
            while (parent != -1 && !chartAxis.ContainsKey(parent)) parent = parentChartOf(parent);
            // Chosen so that HeightAt(chart, joint) equals HeightAt(parent, joint). The joint then
            // has the same V in the limb and in the chart it hangs from. Offsets chain recursively
            // up to the trunk and are memoized.
            var result = HeightAt(parent, joint) + (joint - c).Dot(p);
            vOffset[chart] = result;
            return result;
        }

        // Keyed by original vertex, chart and wrap flag. Triangles sharing all three share one
        // copy, while each other chart or wrapped side gets its own.
        var copies = new Dictionary<(int i, int chart, int wrap), int>();
        var positions = new List<Vec3>();
        var rest = new List<Vec3>();
        var normals = new List<Vec3>();
        var boneIdx = new List<int>();
        var boneW = new List<float>();
        var bodyV = new List<int>();
        var uvList = new List<double>();
        int AddCopy(int i, int chart, int wrap, double theta, double r, double v)
        {
            if (copies.TryGetValue((i, chart, wrap), out var known)) return known;
            var idx = positions.Count;
            positions.Add(shell.BaseCm[i]);
            rest.Add(shell.RestCm[i]);
            normals.Add(shell.Normals[i]);
            bodyV.Add(shell.BodyVertexOfShell[i]);
            for (var k = 0; k < 4; k++)
            {
                boneIdx.Add(shell.BoneIndices[i * 4 + k]);
                boneW.Add(shell.BoneWeights[i * 4 + k]);
            }
            // U is arc length at this vertex's own radius, in the same units as the positions. A
            // wrapped vertex has 2π added to its angle first.
            uvList.Add((theta + wrap * 2 * Math.PI) * r);
            uvList.Add(v);
            copies[(i, chart, wrap)] = idx;
            return idx;
        }

        var beforeTris = shell.TriangleCount;
        var newIndices = new uint[beforeTris * 3];
        for (var t = 0; t < beforeTris; t++)
        {
            var tri = new[] { (int)shell.Indices[t * 3], (int)shell.Indices[t * 3 + 1], (int)shell.Indices[t * 3 + 2] };
            // The triangle's chart is the one shared by any two of its vertices, or the first
            // vertex's when all three differ. Vertices from other charts are still mapped in this
            // chart's frame.
            var chart = vertexChart[tri[0]] == vertexChart[tri[1]] || vertexChart[tri[0]] == vertexChart[tri[2]]
                ? vertexChart[tri[0]]
                : vertexChart[tri[1]] == vertexChart[tri[2]] ? vertexChart[tri[1]] : vertexChart[tri[0]];
            var pos = tri.Select(i => Cylindrical(i, chart)).ToArray();
            var theta0 = Math.Min(pos[0].Theta, Math.Min(pos[1].Theta, pos[2].Theta));
            // A theta span over π means the triangle crosses the seam. For thetas 3.0, 2.9 and
            // -3.0, the span is 6.0, so -3.0 becomes about 3.28 and the triangle stays narrow in
            // U.
            var wrap = Math.Max(pos[0].Theta, Math.Max(pos[1].Theta, pos[2].Theta)) - theta0 > Math.PI;
            for (var k = 0; k < 3; k++)
                newIndices[t * 3 + k] = (uint)AddCopy(tri[k], chart, wrap && pos[k].Theta < 0 ? 1 : 0, pos[k].Theta, pos[k].R, pos[k].V);
        }

        // The count of vertices beyond the original count, reported as seam duplicates.
        var shellBefore = positions.Count - before;
        var uvRaw = uvList.ToArray();
        var ratios = new List<double>();
        // Each triangle's edges are measured on their own, so a shared edge counts twice.
        // Zero-length edges are skipped so the ratio never divides by zero.
        for (var t = 0; t < beforeTris; t++)
            for (var k = 0; k < 3; k++)
            {
                var a = (int)newIndices[t * 3 + k];
                var b = (int)newIndices[t * 3 + (k + 1) % 3];
                var ds = (positions[b] - positions[a]).Length();
                var du = uvRaw[b * 2] - uvRaw[a * 2];
                var dv = uvRaw[b * 2 + 1] - uvRaw[a * 2 + 1];
                if (ds > 1e-6) ratios.Add(Math.Sqrt(du * du + dv * dv) / ds);
            }

        var posArr = positions.ToArray();
        double minTheta = double.MaxValue, maxTheta = double.MinValue, minHeight = double.MaxValue, maxHeight = double.MinValue;
        for (var i = 0; i < posArr.Length; i++)
        {
            minTheta = Math.Min(minTheta, uvRaw[i * 2]);
            maxTheta = Math.Max(maxTheta, uvRaw[i * 2]);
            minHeight = Math.Min(minHeight, uvRaw[i * 2 + 1]);
            maxHeight = Math.Max(maxHeight, uvRaw[i * 2 + 1]);
        }
        ratios.Sort();
        // Percentiles are indices into the sorted ratios. With 20 ratios, the median is index 10,
        // P10 index 2, P90 index 18 and the maximum index 19. With no ratios, every value is 0.
        stats = new Stats(shellBefore, ratios.Count > 0 ? ratios[ratios.Count / 2] : 0, ratios.Count > 0 ? ratios[ratios.Count / 10] : 0,
            ratios.Count > 0 ? ratios[ratios.Count * 9 / 10] : 0, ratios.Count > 0 ? ratios[^1] : 0, maxTheta - minTheta, maxHeight - minHeight);

        var uv = uvRaw.Select(x => (float)x).ToArray();
        return shell with
        {
            RestCm = rest.ToArray(),
            BaseCm = posArr,
            Normals = normals.ToArray(),
            Indices = newIndices,
            BoneIndices = boneIdx.ToArray(),
            BoneWeights = boneW.ToArray(),
            BodyVertexOfShell = bodyV.ToArray(),
            Uv = uv,
            Note = shell.Note + "／" + stats,
        };
    }

    private static bool IsTrunk(string bone) => TrunkBonePrefixes.Any(p => bone.StartsWith(p, StringComparison.Ordinal));

    /// <summary>
    /// Builds the scatter matrix about the centroid and runs 20 power iterations from a fixed start
    /// vector. It returns the unit direction of greatest spread, whose sign is arbitrary; Apply
    /// reorients it.
    /// </summary>
    private static Vec3 PrincipalAxis(Vec3[] pts, Vec3 centroid)
    {
        double axx = 0, axy = 0, axz = 0, ayy = 0, ayz = 0, azz = 0;
        foreach (var p in pts)
        {
            var q = p - centroid;
            axx += q.X * q.X; axy += q.X * q.Y; axz += q.X * q.Z;
            ayy += q.Y * q.Y; ayz += q.Y * q.Z; azz += q.Z * q.Z;
        }
        var v = new Vec3(0.3, 1, 0.2).Normalized();
        for (var iter = 0; iter < 20; iter++)
        {
            var w = new Vec3(axx * v.X + axy * v.Y + axz * v.Z, axy * v.X + ayy * v.Y + ayz * v.Z, axz * v.X + ayz * v.Y + azz * v.Z);
            // If every point sits at the centroid, the product vanishes and the start vector is
            // returned unchanged.
            if (w.Length() < 1e-12) break;
            v = w.Normalized();
        }
        return v;
    }

    private static Vec3 Scale(Vec3 v, double s) => new(v.X * s, v.Y * s, v.Z * s);

    public sealed record Stats(int SeamVertices, double MedianRatio, double P10Ratio, double P90Ratio, double MaxRatio, double WidthCm, double HeightCm)
    {
        public override string ToString() => $"円筒の展開 縫い目（後ろの線と骨の境）で複製 {SeamVertices} 点・辺の比（UV/3D）中央 {MedianRatio:F3}・10% {P10Ratio:F3}・90% {P90Ratio:F3}・最大 {MaxRatio:F2}・UV の広さ {WidthCm:F0}×{HeightCm:F0}cm";
    }
}
