/*
 * Builds a plain-text report on how bone weights transferred from a body model onto garment
 * points. It classifies each body bone into a body part and a side, then measures distances to the
 * body, bone counts per point and weight per panel. It also counts points whose weight comes from
 * the wrong part or the opposite side. The underarm height found here splits the torso panels into
 * upper and lower sets. The body's own torso weights below that height serve as a control row for
 * comparison.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace NorroRia.Pattern;

/// <summary>
/// 布へ転送した骨の重みを点検し、文字の報告にまとめる。
/// </summary>
public static class GarmentSkinReport
{
    /// <summary>骨が属する体の部分（PartLabel と同じ順）。</summary>
    private enum Part { Torso, Shoulder, Arm, Head, Pelvis, Leg, Other }

    /// <summary>
    /// Weight cutoffs used as the columns of every threshold row; each column counts points whose
    /// weight is at least that value.
    /// </summary>
    private static readonly double[] Thresholds = { 0.05, 0.1, 0.2, 0.3, 0.5 };
    /// <summary>
    /// Indexed by (int)Part, so it must stay in the same order as the Part enum.
    /// </summary>
    private static readonly string[] PartLabel = { "胴", "肩", "腕", "首と頭", "骨盤", "脚", "その他" };

    /// <summary>ウェイト転送の結果を、人体までの距離・骨の数・パネルごとの行き先・拾い違いの点から報告する。</summary>
    public static string Measure(BodySeedSkin.Result body, IReadOnlyList<Vec3> garment, int[][] triangles,
        PanelId[] trianglePanels, BoneWeightTransfer.Result transfer, string title)
    {
        int n = garment.Count;
        var sb = new StringBuilder();
        sb.AppendLine($"[ウェイト転送] {title}：布 {n}点／人体 {body.VertexCount}点・{body.Indices.Length / 3}三角形／骨 {body.Bones.Length}本");

        // 骨がどの部分に属するか（実測）と、骨の左右
        var (part, side) = Classify(body, sb);

        // 人体の面までの距離（cm）
        var sorted = transfer.DistanceCm.OrderBy(d => d).ToArray();
        // Counts points more than 3 cm from the body surface. The height range is computed only
        // when at least one such point exists, because Min and Max throw on an empty sequence.
        int far = transfer.DistanceCm.Count(d => d > 3);
        sb.AppendLine($"  人体の面までの距離: 中央値 {Pct(sorted, 0.5):F2}cm／95% {Pct(sorted, 0.95):F2}／最大 {sorted[^1]:F2}（3cm超 {far}点＝{100.0 * far / n:F1}%）"
            + (far > 0 ? $"／遠い点の高さ {Enumerable.Range(0, n).Where(v => transfer.DistanceCm[v] > 3).Min(v => garment[v].Y):F1}〜{Enumerable.Range(0, n).Where(v => transfer.DistanceCm[v] > 3).Max(v => garment[v].Y):F1}cm" : ""));

        // 頂点あたりの骨の数と、切り落として消えた重さ（骨は最大 4）
        int total = 0, truncPts = 0;
        float truncMax = 0;
        for (int v = 0; v < n; v++)
        {
            // At(v) yields (bone index, weight) pairs, so summing their counts over all points and
            // dividing by n gives the average bones per point.
            total += transfer.At(v).Count();
            // TruncatedMass above 0.01 means more than 1% of the weight was lost when trimming to
            // four bones.
            if (transfer.TruncatedMass[v] > 0.01f) truncPts++;
            truncMax = Math.Max(truncMax, transfer.TruncatedMass[v]);
        }
        sb.AppendLine($"  1頂点あたりの骨: 平均 {(double)total / n:F2}本（上限4）／4本に切り詰めて落ちた重み: 最大 {truncMax * 100:F1}%・1%超 {truncPts}点");

        // どの骨が布を伸ばしているか（重みの合計）
        var massByBone = new double[body.Bones.Length];
        // Sums each bone's weight over all garment points, skipping bone indices outside the
        // skeleton. The top ten are then shown as shares of the grand total.
        for (int v = 0; v < n; v++)
            foreach (var (bi, w) in transfer.At(v))
                if (bi >= 0 && bi < massByBone.Length) massByBone[bi] += w;
        var totalMass = massByBone.Sum();
        int bonesUsed = massByBone.Count(m => m > 0);
        sb.AppendLine($"  影響する骨: {bonesUsed}本／上位: " +
            string.Join("・", Enumerable.Range(0, body.Bones.Length).Where(b => massByBone[b] > 0)
                .OrderByDescending(b => massByBone[b]).Take(10)
                .Select(b => $"{body.Bones[b].Name} {100.0 * massByBone[b] / totalMass:F1}%")));

        // 脇（Underarm）の点。その高さで胴パネルを上下に分ける
        var underarms = new List<Vec3>();
        // EmptyInAppSpace gives a nullable point, and only the underarm points that are present
        // are added.
        foreach (var name in new[] { "Underarm_L", "Underarm_R" })
            if (body.EmptyInAppSpace(name) is Vec3 p) underarms.Add(p);
        // 片側しか無ければ X を反転して補う
        if (underarms.Count == 1) underarms.Add(new Vec3(-underarms[0].X, underarms[0].Y, underarms[0].Z));
        // With no underarm point this is NaN. Every comparison with NaN is false, so bodyBelow and
        // shoulderBand stay empty and the control loop keeps all body vertices.
        double underarmY = underarms.Count > 0
            ? underarms.Average(u => u.Y) : double.NaN;

        // For each threshold, formats the count of points in the set whose value is at least t,
        // followed by its percentage. For example, 30 of 200 points gives "   30(15.0%)". An empty
        // set shows 0.0%.
        string Row(int[] set, double[] values) => string.Concat(Thresholds.Select(t =>
        {
            int m = set.Count(v => values[v] >= t);
            return $"{m,5}({(set.Length > 0 ? 100.0 * m / set.Length : 0.0),4:F1}%)";
        }));

        sb.AppendLine(underarms.Count > 0
            ? $"  脇の点（base_empties の Underarm、アプリ空間）: {string.Join("／", underarms.Select(u => $"({u.X:F1}, {u.Y:F1}, {u.Z:F1})"))} → 判定の境目は高さ {underarmY:F1}cm"
            : "  **脇の点が無い**（base_empties に Underarm が無い）ので、高さで分ける判定はできない");

        // パネルごとの重みの行き先
        var panelsOf = PanelsPerVertex(n, triangles, trianglePanels);
        sb.AppendLine("  パネルごとの重みの行き先（%。縫い目の頂点は両方のパネルに数える）:");
        // Each group uses a panel predicate, so a seam vertex joins every group whose panel it
        // touches.
        foreach (var (label, match) in new (string, Func<PanelId, bool>)[]
        {
            ("身頃(前)", PanelIds.IsFront), ("身頃(後)", id => id == PanelId.Back),
            ("袖(左)", id => id == PanelId.LeftSleeve), ("袖(右)", id => id == PanelId.RightSleeve),
        })
        {
            var group = Enumerable.Range(0, n)
                .Where(v => panelsOf[v].Any(match)).ToArray();
            // Groups with no points, or with no weight on classified bones, print no row.
            if (group.Length == 0) continue;
            var mass = new double[PartLabel.Length];
            foreach (int v in group)
                foreach (var (bi, w) in transfer.At(v))
                    if (bi >= 0 && bi < part.Length) mass[(int)part[bi]] += w;
            double total2 = mass.Sum();
            if (total2 <= 0) continue;
            // The range stops one short of PartLabel.Length, so the Other share is left out and a
            // row may sum to less than 100.
            sb.AppendLine($"    {label,-8} {group.Length,5}点: " + string.Join("／",
                Enumerable.Range(0, PartLabel.Length - 1)
                    .Select(i => $"{PartLabel[i]} {100.0 * mass[i] / total2:F1}")));
        }

        // 拾い違い：脇より下の胴が腕の骨に、袖が胴の骨に重みを取られていないか（閾値ごとの点の数）
        var armMass = PartMass(n, transfer, part, Part.Arm);
        var torsoMass = PartMass(n, transfer, part, Part.Torso);
        // Takes body-panel points that touch no sleeve and lie below the underarm height. Seam
        // points are kept out of both torso sets.
        var bodyBelow = Enumerable.Range(0, n)
            .Where(v => panelsOf[v].Any(PanelIds.IsBody) && !panelsOf[v].Any(IsSleeve) && garment[v].Y < underarmY).ToArray();
        var shoulderBand = Enumerable.Range(0, n)
            .Where(v => panelsOf[v].Any(PanelIds.IsBody) && !panelsOf[v].Any(IsSleeve) && garment[v].Y >= underarmY).ToArray();
        var sleeveOnly = Enumerable.Range(0, n).Where(v => panelsOf[v].Any(IsSleeve) && !panelsOf[v].Any(PanelIds.IsBody)).ToArray();
        var seam = Enumerable.Range(0, n).Where(v => panelsOf[v].Any(IsSleeve) && panelsOf[v].Any(PanelIds.IsBody)).ToArray();
        sb.AppendLine($"  [拾い違い] 胴パネル: 脇より下 {bodyBelow.Length}点・肩の帯（脇以上）{shoulderBand.Length}点／"
            + $"袖パネル {sleeveOnly.Length}点／縫い目（両方にまたがる）{seam.Length}点");
        sb.AppendLine("    閾値 T                          " + string.Concat(Thresholds.Select(t => $"{t,11:F2}")));
        sb.AppendLine("    **脇より下の胴→腕**         " + Row(bodyBelow, armMass));
        sb.AppendLine("    **袖→胴**                   " + Row(sleeveOnly, torsoMass));
        sb.AppendLine("    （参考）肩の帯の胴→腕       " + Row(shoulderBand, armMass) + "  ←欠陥ではない（三角筋の上は人体でも腕で動く）");

        // 対照：人体そのものの胴（脇より下）で、腕の骨が伸ばしている重さ
        var control = new List<double>();
        // For each body vertex, finds its dominant bone from its four weight slots. The strict >
        // keeps the first slot on ties, and a vertex whose weights are all zero gets bi = -1 and
        // is skipped.
        for (int v = 0; v < body.VertexCount; v++)
        {
            if (body.Vertices[v].Y >= underarmY) continue; // 脇より上は除外。
            int bi = -1; float bw = 0;
            for (int j = 0; j < 4; j++)
            {
                float w = body.BoneWeights[v * 4 + j];
                if (w > bw) { bw = w; bi = body.BoneIndices[v * 4 + j]; }
            }
            if (bi < 0 || bi >= part.Length) continue;
            var pt = part[bi];
            if (pt != Part.Torso && pt != Part.Shoulder && pt != Part.Pelvis) continue; // 主になっている骨が胴・肩・骨盤の点だけ
            double arm = 0; // 腕の骨が、この点に伸ばしている重さ。
            for (int j = 0; j < 4; j++)
            {
                int bj = body.BoneIndices[v * 4 + j];
                if (bj >= 0 && bj < part.Length && part[bj] == Part.Arm)
                    arm += body.BoneWeights[v * 4 + j];
            }
            control.Add(arm);
        }
        sb.AppendLine("    〔対照〕人体の胴の面・脇より下 " + string.Concat(Thresholds.Select(t =>
        {
            int m = control.Count(x => x >= t);
            return $"{m,5}({(control.Count > 0 ? 100.0 * m / control.Count : 0.0),4:F1}%)";
        })) + $"  ←{control.Count}点が母数。**人体の側でも出るなら転送の欠陥ではない**");
        // For each threshold, subtracts the body's percentage from the garment's below-underarm
        // percentage. For example, 12.5% minus 4.0% prints "+8.5%". The format string forces a
        // sign and prints an exact zero as 0.0.
        sb.AppendLine("    　→ 超過（布の率−人体の率）    " + string.Concat(Thresholds.Select(t =>
        {
            double garmentPct = bodyBelow.Length > 0 ? 100.0 * bodyBelow.Count(v => armMass[v] >= t) / bodyBelow.Length : 0;
            double bodyPct = control.Count > 0 ? 100.0 * control.Count(x => x >= t) / control.Count : 0;
            return $"{garmentPct - bodyPct,10:+0.0;-0.0;0.0}%";
        })));
        // |X|>2cm の布の点について、反対側の腕・脚の骨から受けている重さ
        var oppositeMass = new double[n];
        for (int v = 0; v < n; v++)
        {
            // Sets the point's side to -1 or +1 when it lies more than 2 cm from X = 0. Points
            // inside that band are skipped and keep zero opposite mass.
            int futar = garment[v].X < -2 ? -1 : garment[v].X > 2 ? 1 : 0;
            if (futar == 0) continue;
            foreach (var (bi, w) in transfer.At(v))
            {
                // Skips bones whose measured side is central (0) or matches the point's side, so
                // only weight from the other side counts.
                if (bi < 0 || bi >= side.Length || side[bi] == 0 || side[bi] == futar) continue;
                if (part[bi] == Part.Arm || part[bi] == Part.Leg) // 腕・脚の骨が伸ばしている反対側の重さ
                    oppositeMass[v] += w;
            }
        }
        // This is the number of points eligible for the opposite-side check, printed as the
        // reference count beside the row.
        int bigX = Enumerable.Range(0, n).Count(v => Math.Abs(garment[v].X) > 2);
        sb.AppendLine("    **反対側の腕・脚の骨**    " + string.Concat(Thresholds.Select(t =>
            $"{Enumerable.Range(0, n).Count(v => oppositeMass[v] >= t),8}")) + $"   （|X|>2cm の {bigX}点が対象）");
        // The location breakdown needs underarm points because it measures each flagged point's
        // distance to the nearest one.
        if (underarms.Count > 0)
        {
            // The opposite-side case scans every point. Points within 2 cm of X = 0 have zero mass
            // there and can never reach a threshold.
            var one = new[] { ("脇より下の胴→腕", bodyBelow, armMass), ("袖→胴", sleeveOnly, torsoMass), ("反対側の腕・脚", Enumerable.Range(0, n).ToArray(), oppositeMass) };
            foreach (var (name, subset, mass) in one)
            {
                foreach (var t in new[] { 0.1, 0.5 })
                {
                    var xs = subset.Where(v => mass[v] >= t).ToArray();
                    if (xs.Length == 0) { sb.AppendLine($"    {name}（T={t:F2}）の場所: 0点"); continue; }
                    var d = xs.Select(v => underarms.Min(u => (garment[v] - u).Length())).ToArray();
                    sb.AppendLine($"    {name}（T={t:F2}）の場所: {xs.Length}点／脇からの距離 中央値 {Pct(d.OrderBy(x => x).ToArray(), 0.5):F1}cm・最大 {d.Max():F1}cm／8cm以内 {d.Count(x => x <= 8.0)}点／高さ {xs.Min(v => garment[v].Y):F1}〜{xs.Max(v => garment[v].Y):F1}cm／X {xs.Min(v => garment[v].X):F1}〜{xs.Max(v => garment[v].X):F1}cm");
                }
            }
        }
        // TrimEnd removes the newline left by the last AppendLine.
        return sb.ToString().TrimEnd();
    }

    /******** レポートのために持つ判定（骨の属する体の部分） ********/

    /// <summary>骨の部分（骨の木から）と左右（その骨が主になっている人体の頂点の X の平均から）を決める。</summary>
    private static (Part[] part, int[] side) Classify(BodySeedSkin.Result body, StringBuilder sb)
    {
        // Assigns parts from the bone tree first: arm subtrees win over head, head over leg, and
        // everything else becomes Other. Named chest, spine and pelvis bones are then overwritten.
        // Torso is assigned only through these names, and names missing from the skeleton are
        // ignored.
        var part = new Part[body.Bones.Length];
        var arm = new HashSet<int>(body.Subtree("Upper_arm_L"));
        arm.UnionWith(body.Subtree("Upper_arm_R"));
        var head = body.Subtree("Head1");
        var leg = new HashSet<int>(body.Subtree("Thigh_L"));
        leg.UnionWith(body.Subtree("Thigh_R"));
        var byName = body.BoneIndexByName();
        for (int i = 0; i < part.Length; i++)
            part[i] = arm.Contains(i) ? Part.Arm : head.Contains(i) ? Part.Head : leg.Contains(i) ? Part.Leg : Part.Other;
        foreach (var name in new[] { "Chest1_L", "Chest2_L", "Chest1_R", "Chest2_R" })
            if (byName.TryGetValue(name, out int bi)) part[bi] = Part.Shoulder;
        foreach (var name in new[] { "Root", "Spine", "Spine1", "Spine2" })
            if (byName.TryGetValue(name, out int bi)) part[bi] = Part.Torso;
        foreach (var name in new[] { "Pelvis_bone_L", "Pelvis_bone_R" })
            if (byName.TryGetValue(name, out int bi)) part[bi] = Part.Pelvis;

        // A bone's side comes from the mean X of body vertices where it is the dominant bone,
        // picked with the same strict-maximum rule as the control loop.
        var sumX = new double[body.Bones.Length];
        var count = new int[body.Bones.Length];
        for (int v = 0; v < body.VertexCount; v++)
        {
            int bi = -1; float bw = 0;
            for (int j = 0; j < 4; j++)
            {
                float w = body.BoneWeights[v * 4 + j];
                if (w > bw) { bw = w; bi = body.BoneIndices[v * 4 + j]; }
            }
            if (bi >= 0 && bi < body.Bones.Length)
            {
                sumX[bi] += body.Vertices[v].X;
                count[bi]++;
            }
        }
        var side = new int[body.Bones.Length];
        for (int b = 0; b < side.Length; b++)
        {
            // Bones dominating fewer than 16 vertices, or with a mean within 4 cm of X = 0, count
            // as central. For example, a mean of -10 cm gives -1.
            if (count[b] < 16) { side[b] = 0; continue; }
            double x = sumX[b] / count[b];
            side[b] = Math.Abs(x) < 4 ? 0 : x < 0 ? -1 : 1;
        }
        sb.Append("  骨の側（実測。名前ではなく、その骨が主になっている人体の頂点の X の平均で決めた）: ");
        // Prints the measured mean X and side for these four bones only when they exist and
        // dominate at least one vertex.
        foreach (var name in new[] { "Upper_arm_L", "Upper_arm_R", "Chest2_L", "Chest2_R" })
            if (byName.TryGetValue(name, out int bi) && count[bi] > 0)
                sb.Append($"{name} X平均{sumX[bi] / count[bi]:F1}cm→{SideText(side[bi])} ");
        sb.AppendLine();
        return (part, side);
    }

    private static bool IsSleeve(PanelId id) => id is PanelId.LeftSleeve or PanelId.RightSleeve;

    /// <summary>
    /// Maps -1, +1 and 0 to the wording used in the report's side line.
    /// </summary>
    private static string SideText(int side) => side < 0 ? "本人の左" : side > 0 ? "本人の右" : "中央";

    /// <summary>各頂点について、指定の部分の骨から受けている重さの合計。</summary>
    private static double[] PartMass(int n, BoneWeightTransfer.Result transfer, Part[] part, Part want)
    {
        // Returns one total per garment point: the weight that bones of the wanted part
        // contribute. Unclassified bone indices are skipped.
        var mass = new double[n];
        for (int v = 0; v < n; v++)
            foreach (var (bi, w) in transfer.At(v))
                if (bi >= 0 && bi < part.Length && part[bi] == want) mass[v] += w;
        return mass;
    }

    /// <summary>各頂点が属するパネルの集合（縫い目の頂点は複数）。</summary>
    private static HashSet<PanelId>[] PanelsPerVertex(int n, int[][] triangles, PanelId[] trianglePanels)
    {
        // Every point starts with an empty set, so points on no triangle belong to no panel. The
        // loop stops at the shorter of the two arrays, and out-of-range vertex indices are
        // skipped.
        var sets = new HashSet<PanelId>[n];
        for (int v = 0; v < n; v++) sets[v] = new HashSet<PanelId>();
        for (int t = 0; t < triangles.Length && t < trianglePanels.Length; t++)
            foreach (int v in triangles[t])
                if (v >= 0 && v < n) sets[v].Add(trianglePanels[t]);
        return sets;
    }

    /// <summary>
    /// A nearest-rank quantile by truncation with no interpolation. For example, 10 values at q =
    /// 0.95 give index (int)8.55 = 8. An empty array gives 0.
    /// </summary>
    private static double Pct(double[] sorted, double q)
    {
        if (sorted.Length == 0) return 0;
        return sorted[Math.Clamp((int)(q * (sorted.Length - 1)), 0, sorted.Length - 1)];
    }
}
