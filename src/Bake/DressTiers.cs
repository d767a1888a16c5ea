/*
 * Adds up to two skirt tiers to a garment that carries a skirt lattice, and keeps them in place by
 * deriving them from the lower skirt instead of simulating them freely. Extend lays each tier out
 * as copies of lattice rows. It picks the normal sign and the triangle winding by majority vote on
 * the settled pose, then appends hem frills, cuff frills, ornaments and puff sleeves, each in the
 * next free block of vertex indices. Each frame, Frame rebuilds smoothed row normals and sets
 * every tier vertex to its source vertex plus normal times a fixed offset. It then smooths the
 * tiers along their rows and lets frills and ornaments follow. Diagnose and the profiling counters
 * turn the same state into stretch, orientation and timing text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorroRia.Pattern;

namespace NorroRia.Bake;

/// <summary>
/// 重ねスカートの段（ドレスの段）。
///
/// スカートの格子（SectorPanelMesh）の行を使い、段ごとに裾の行を上げた布の追加パネルを作る。
/// 段の格子点は下の段の同じ格子点から行面法線の向きにずらして置き、1 つの布のシミュレーションに
/// 載せる。裾・袖口の縁飾り、リボンと真珠のボタン、パフスリーブもここで足す。
/// </summary>
public sealed class DressTiers
{
    /// <summary>
    /// _maxRow is the last row that tiers or the orientation vote need (hemRow[1] + 1, capped at
    /// the last lattice row); normals are built only down to two rows below it.
    /// </summary>
    private readonly int _rows, _cols, _maxRow;
    private readonly int[] _phys;              // スカートの格子（SectorPanelMesh）の頂点インデックス表
    /// <summary>
    /// Per tier vertex: _src is the physical vertex it follows and _cell is its lattice cell (row *
    /// cols + col). _ea/_eb are the unique tier edges as ordered index pairs.
    /// </summary>
    private readonly int[] _src, _cell, _ea, _eb;
    /// <summary>
    /// _off is the fixed outward distance of each tier vertex along the row normal, and _restLen is
    /// each tier edge's length in the first placed pose.
    /// </summary>
    private readonly float[] _off, _restLen;
    /// <summary>
    /// Either +1 or -1, multiplied into every grid normal so that the majority of row-1 normals
    /// point away from the skirt axis.
    /// </summary>
    private readonly float _sign;
    /// <summary>
    /// A copy of the pose right after Extend placed the tiers; only the per-row diagnostics compare
    /// against it.
    /// </summary>
    private float[] _aposeRef;
    /// <summary>
    /// Cached adjacency of tier vertices in local indices (0-based from BaseCount), built on first
    /// use by Neighbors.
    /// </summary>
    private int[][] _nb;

    /// <summary>段より前の頂点の数（元の衣服の頂点数）。</summary>
    public int BaseCount { get; }

    /// <summary>段の数。</summary>
    public int Layers { get; }

    /// <summary>段の頂点の数と段の三角形。</summary>
    public int TierVertexCount => _src.Length;
    /// <summary>
    /// Tier triangles in absolute vertex indices, already flipped if the winding vote said so;
    /// three entries per triangle, in step with TriangleLayer.
    /// </summary>
    public uint[] Triangles { get; }

    /// <summary>どの段の三角形か（1 始まり）。</summary>
    public int[] TriangleLayer { get; }

    /// <summary>段の頂点の段番号と行・列。</summary>
    public int[] VertexLayer { get; }
    public int[] VertexRow { get; }
    public int[] VertexCol { get; }

    /// <summary>スカートの格子と丈（cm）。</summary>
    public SectorPanelMesh Grid { get; }
    public double LengthCm { get; }

    /// <summary>段ごとの裾の行（HemRow[d]＝d 枚目の段の最後の行）。</summary>
    public int[] HemRow { get; }

    /// <summary>
    /// Human-readable summary of the tier layout built in Extend; empty on the provisional instance
    /// used only for the winding test.
    /// </summary>
    public string Note { get; }

    /// <summary>縁飾り（裾・袖口）。何もないときは空。</summary>
    public HemTrim[] Trims { get; private set; } = Array.Empty<HemTrim>();

    /// <summary>段・縁飾り・飾り・パフスリーブの三角形（元の衣服の面を含まない）。</summary>
    public uint[] ExtraTriangles { get; private set; } = Array.Empty<uint>();

    /// <summary>スカートのリボン＋真珠のボタン。作れなかったら <c>null</c>。</summary>
    public DressOrnaments Ornaments { get; private set; }

    /// <summary>縁飾りのはじまり（＝元の頂点の数＋段の頂点の数）。</summary>
    public int TrimStart => BaseCount + TierVertexCount;

    /// <summary>段・縁飾り・飾りを足した後の頂点の数。</summary>
    public int TotalCount { get; private set; }

    /// <summary>
    /// Summary of frills, ornaments and puffs, with the reason text appended when ornaments or
    /// puffs could not be built.
    /// </summary>
    public string TrimNote { get; private set; } = "";

    /// <summary>
    /// Horizontal and vertical edges of the lower skirt down to the first tier's hem, with their
    /// lengths in the first placed pose; Diagnose reports their stretch.
    /// </summary>
    private int[] _baseA = Array.Empty<int>();
    private int[] _baseB = Array.Empty<int>();
    private float[] _baseRest = Array.Empty<float>();

    /// <summary>頂点がどの部分に入るか（段番号・縁飾りや袖・飾りの番号。どれでもなければ -1）。</summary>
    public int PartOf(int v)
    {
        // Checks run in vertex-layout order: tier range first, then frills, then puff sleeves,
        // then ornaments. Tier vertices return their layer number (1 or 2), frills and puffs
        // return their own Code, and anything outside all ranges returns -1.
        if (v < TrimStart) return v < BaseCount ? -1 : VertexLayer[v - BaseCount];
        if (TrimOf(v) is { } t) return t.Code;
        foreach (var p in Puffs) if (p.Contains(v)) return p.Code;
        return Ornaments is { } o && v >= o.First && v < o.TotalCount ? o.CodeOf(v) : -1;
    }

    /// <summary>裾の縁飾り（番号 100〜199）の頂点の範囲。なければ (0, 0)。</summary>
    public (int Lo, int Hi) LegReachRange
    {
        // Hem frills are created back to back in Extend, so the span from the smallest First to
        // the largest end covers all of them. Cuff frills (codes 200 and up) are left out.
        get
        {
            var hems = Trims.Where(t => t.Code is >= 100 and < 200).ToArray();
            return hems.Length == 0 ? default : (hems.Min(t => t.First), hems.Max(t => t.First + t.VertexCount));
        }
    }

    /// <summary>頂点が属している縁飾り（縁飾りの頂点でなければ <c>null</c>）</summary>
    public HemTrim TrimOf(int v)
    {
        // Linear scan; frills do not overlap, so the first match is the only one.
        foreach (var t in Trims)
            if (v >= t.First && v < t.First + t.VertexCount) return t;
        return null;
    }

    /// <summary>パフスリーブの袖（何もないときは空）。</summary>
    public PuffSleeve[] Puffs { get; private set; } = Array.Empty<PuffSleeve>();
    /// <summary>
    /// Text from each puff sleeve and its cuff frills, also appended to TrimNote.
    /// </summary>
    public string PuffNote { get; private set; } = "";

    /// <summary>段を <paramref name="input"/> に重ねる。指定がないか、スカートの格子がないとき・
    /// 小さすぎるときは <c>null</c>（理由は <paramref name="why"/>）。</summary>
    public static (GarmentSimInput Input, float[] Pose, DressTiers Tiers)? Extend(
        GarmentSimInput input, float[] settled, out string why)
    {
        // Three cases return null with a reason: no tier spec, no lattice or no bodice vertices,
        // and a lattice with fewer than six rows below row 0 or an index table that does not match
        // rows × cols.
        why = "";
        if (input.Tiers is not { Count: > 0 } spec) { why = "段の指定なし"; return null; }
        if (input.SkirtGrid is not { } lattice || input.BodiceVertexCount <= 0)
        { why = "スカートの格子が無い（ワンピースの段2 でない）"; return null; }
        // Row 0 is never copied into a tier; nr is the number of usable rows 1..rows-1, and the
        // last lattice row nr is the lower skirt's hem.
        int rows = lattice.Rows, cols = lattice.Cols, nr = rows - 1;
        int n0 = input.VertexCount;
        if (nr < 6 || lattice.PhysicsIndices.Length != rows * cols)
        { why = $"格子が小さい（{rows}×{cols}）"; return null; }

        // At most two tiers are built whatever the spec count; hemRow[0] stays unused and index d
        // holds tier d.
        int k = Math.Clamp(spec.Count, 0, 2);
        var hemRow = new int[k + 1];
        {
            int above = nr;
            for (int d = 1; d <= k; d++)
            {
                // Each tier's hem row is its ratio of nr, rounded half away from zero, kept at row
                // 3 or below and at least two rows above the hem below it. Example with nr = 20:
                // Ratio1 0.8 gives 16; Ratio2 0.9 gives 18, clamped to 14 so tier 2 ends higher
                // than tier 1.
                var h = (int)Math.Round((d == 1 ? spec.Ratio1 : spec.Ratio2) * nr, MidpointRounding.AwayFromZero);
                h = Math.Clamp(h, 3, above - 2);    // 上の段ほど裾の行が上になる
                hemRow[d] = h;
                above = h;
            }
        }

        // Without a given length, each row is taken as 1.6 cm.
        double L = input.SkirtLengthCm > 0 ? input.SkirtLengthCm : nr * 1.6;

        // The parallel lists below each get one entry per tier vertex, in order layer, row,
        // column. Bridge relies on each row being one contiguous block of cols entries.
        var src = new List<int>();       // 段の頂点 → 物理の頂点
        var cell = new List<int>();      // 段の頂点 → 格子の頂点
        var off = new List<float>();     // 段の頂点 → 行面法線の向きのずれ
        var vLayer = new List<int>();
        var vRow = new List<int>();      // 段の頂点の行
        var vCol = new List<int>();      // 段の頂点の列
        var grid = new Dictionary<(int Layer, int Row, int Col), int>();   // 格子点 → 頂点インデックス
        double rowCm = L / nr;
        for (int d = 1; d <= k; d++)
        {
            for (int r = 1; r <= hemRow[d]; r++)
            {
                // sCm is the distance down the skirt to row r. expand starts at 0.25 at row 1 and
                // rises by 1/3 per cm until it reaches 1. Example: L = 32, nr = 20 (1.6 cm rows),
                // GapCm 1, FlarePerCm 0.05: row 1 gives o = 0.25 + 0.08 = 0.33 cm, and row 10
                // gives 1 + 0.8 = 1.8 cm. Tier 2 doubles both, so it always sits outside tier 1.
                double sCm = r / (double)nr * L;
                double expand = Math.Clamp(0.25 + (sCm - rowCm) / 3, 0.25, 1);   // 裾に行くほど広げる
                float o = (float)(d * (spec.GapCm * expand + spec.FlarePerCm * sCm));
                for (int c = 0; c < cols; c++)
                {
                    // The key maps a lattice point of a tier to its absolute vertex index; new
                    // indices begin right after the original n0 vertices.
                    grid[(d, r, c)] = n0 + src.Count;
                    src.Add(lattice.PhysicsIndices[r * cols + c]);
                    cell.Add(r * cols + c);
                    off.Add(o);
                    vLayer.Add(d);
                    vRow.Add(r);
                    vCol.Add(c);
                }
            }
        }

        int nTier = src.Count;
        int n = n0 + nTier;
        // Tier slots after the settled vertices stay zero until Frame places them.
        var pos = new float[n * 3];
        Array.Copy(settled, pos, settled.Length);

        // 法線の向き：1 行目の重心から見て外向きになる格子点の多い方に決める。
        int row1 = Math.Min(nr, hemRow[1] + 1);
        // Only x and z are averaged, so the outward test below is a horizontal radial one around
        // the centroid of lattice row 1.
        float ox = 0, oz = 0;
        int oc = 0;
        for (int c = 0; c < cols; c++)
        {
            int p = lattice.PhysicsIndices[cols + c];
            ox += settled[p * 3]; oz += settled[p * 3 + 2]; oc++;
        }
        ox /= oc; oz /= oc;
        var tn = new float[rows * cols * 3];
        // Normals are computed with sign +1 first so the vote can decide which sign to keep.
        GridNormals(settled, lattice.PhysicsIndices, rows, cols, row1, 1, tn, new float[tn.Length]);
        int posN = 0, negN = 0;
        for (int r = 1; r <= row1; r++)
            for (int c = 0; c < cols; c++)
            {
                int p = lattice.PhysicsIndices[r * cols + c];
                int t = (r * cols + c) * 3;
                float dx = settled[p * 3] - ox, dz = settled[p * 3 + 2] - oz;
                // A point votes outward when its normal has a non-negative dot product with its
                // horizontal offset from the centroid; ties go to +1.
                if (tn[t] * dx + tn[t + 2] * dz >= 0) posN++; else negN++;
            }
        float sign = posN >= negN ? 1 : -1;

        // 段の面
        var rawTris = new List<uint>();
        var rawLayer = new List<int>();
        for (int d = 1; d <= k; d++)
            for (int r = 1; r < hemRow[d]; r++)
                for (int c = 0; c < cols; c++)
                {
                    // Each quad between rows r and r+1 becomes two triangles, and the last column
                    // wraps to column 0, closing the tier into a ring.
                    int c1 = (c + 1) % cols;
                    int a = grid[(d, r, c)], b = grid[(d, r, c1)];                 // 上の行（格子の行 r）
                    int cdn = grid[(d, r + 1, c)], dn = grid[(d, r + 1, c1)];      // 下の行
                    rawTris.Add((uint)a); rawTris.Add((uint)b); rawTris.Add((uint)dn); rawLayer.Add(d);
                    rawTris.Add((uint)a); rawTris.Add((uint)dn); rawTris.Add((uint)cdn); rawLayer.Add(d);
                }

        // Throwaway instance with no edges or note, used only so Frame can place the tier vertices
        // for the winding test.
        var pose = new DressTiers(n0, k, rawTris.ToArray(), rawLayer.ToArray(), vLayer.ToArray(),
            vRow.ToArray(), vCol.ToArray(), hemRow, lattice, L, row1, src.ToArray(), cell.ToArray(), off.ToArray(), sign, "",
            Array.Empty<int>(), Array.Empty<int>(), Array.Empty<float>());
        // With no frills or ornaments yet, Frame only sets the tier positions in pos and runs
        // Bridge.
        pose.Frame(pos);   // 巻きを決めるために段を一度置く

        int posTri = 0, negTri = 0;
        for (int q = 0; q < rawLayer.Count; q++)
        {
            // The triangle normal is compared with the signed grid normal at the cell of its first
            // vertex. The vote counts how many tier triangles face the same way as the lower
            // skirt.
            var a = TriNormal(pos, rawTris[q * 3], rawTris[q * 3 + 1], rawTris[q * 3 + 2]);
            int t = cell[(int)rawTris[q * 3] - n0] * 3;
            if (a.X * tn[t] * sign + a.Y * tn[t + 1] * sign + a.Z * tn[t + 2] * sign >= 0) posTri++; else negTri++;
        }
        // When most triangles face inward, every triangle's second and third index are swapped,
        // which reverses all windings together.
        bool flip = negTri > posTri;
        var tris = rawTris.ToArray();
        if (flip)
            for (int q = 0; q < tris.Length; q += 3)
                (tris[q + 1], tris[q + 2]) = (tris[q + 2], tris[q + 1]);

        // 段の辺と元の長さ（Diagnose 用）
        var edges = new HashSet<(int A, int B)>();
        // Edges are stored once, as (smaller, larger) pairs, so an edge shared by two triangles is
        // not counted twice.
        for (int t = 0; t < tris.Length; t += 3)
            for (int i = 0; i < 3; i++)
            {
                int a = (int)tris[t + i], b = (int)tris[t + (i + 1) % 3];
                edges.Add(a < b ? (a, b) : (b, a));
            }
        var ea = edges.Select(x => x.Item1).ToArray();
        var eb = edges.Select(x => x.Item2).ToArray();
        var restLen = new float[ea.Length];
        // Rest lengths come from the freshly placed pose, so Diagnose measures stretch relative to
        // the first frame.
        for (int e = 0; e < ea.Length; e++) restLen[e] = Dist(pos, ea[e], eb[e]);

        // Final instance built from the flipped triangles, with the summary note and tier edges;
        // the triangle-layer array is unchanged because flipping keeps triangle order.
        var tiers = new DressTiers(n0, k, tris, rawLayer.ToArray(), vLayer.ToArray(),
            vRow.ToArray(), vCol.ToArray(), hemRow, lattice, L, row1, src.ToArray(), cell.ToArray(), off.ToArray(), sign,
            FormattableString.Invariant($"段重ね {k} 枚（下の段 {nr} 行×{cols} 列・丈 {L:0.#}cm）：") +
            string.Join("・", Enumerable.Range(1, k).Select(d => FormattableString.Invariant(
                $"{d} 枚目 行 1〜{hemRow[d]}（丈 {hemRow[d] / (double)nr * L:0.#}cm・裾のずれ {d * (spec.GapCm + spec.FlarePerCm * hemRow[d] / nr * L):0.00}cm）"))) +
            FormattableString.Invariant($"・頂点 {nTier}・三角形 {tris.Length / 3}・巻き {(flip ? "逆にした" : "そのまま")}（外向き {(flip ? negTri : posTri)}/{posTri + negTri}）・法線の符号 {(sign > 0 ? "+" : "−")}"),
            ea, eb, restLen)
        {
            // Cloned because pos is replaced and further filled in by the steps below.
            _aposeRef = (float[])pos.Clone(),
        };

        // 下の段の辺と元の長さ（Diagnose 用）
        {
            // Each lower-skirt vertex in rows 1..hemRow[1] adds its edge to the next column
            // (wrapping), plus its edge to the row below unless it is on that hem row.
            var ba = new List<int>();
            var bb = new List<int>();
            for (int r = 1; r <= hemRow[1]; r++)
                for (int c = 0; c < cols; c++)
                {
                    int a = lattice.PhysicsIndices[r * cols + c];
                    ba.Add(a); bb.Add(lattice.PhysicsIndices[r * cols + (c + 1) % cols]);
                    if (r < hemRow[1]) { ba.Add(a); bb.Add(lattice.PhysicsIndices[(r + 1) * cols + c]); }
                }
            tiers._baseA = ba.ToArray();
            tiers._baseB = bb.ToArray();
            // Rest lengths are taken from the same placed pose as the tier edges.
            tiers._baseRest = bb.Select((b, i) => Dist(pos, ba[i], b)).ToArray();
        }

        // 縁飾り（下の段と各段の裾）
        var trims = new List<HemTrim>();
        // vNow is the next free vertex index; every frill takes the block starting there and moves
        // it forward.
        int vNow = n;
        if (spec.FrillWidthCm > 0)
        {
            for (int t = 0; t <= k; t++)
            {
                // t = 0 trims the lower skirt's own hem row nr, and t ≥ 1 trims tier t's hem. Each
                // frill root vertex gets one reference vertex, the one directly above it.
                int hr = t == 0 ? nr : hemRow[t];
                int n1 = cols;
                var a = new int[n1];
                var b = new int[n1][];
                for (int c = 0; c < n1; c++)
                {
                    a[c] = t == 0 ? lattice.PhysicsIndices[hr * cols + c] : grid[(t, hr, c)];
                    b[c] = new[] { t == 0 ? lattice.PhysicsIndices[(hr - 1) * cols + c] : grid[(t, hr - 1, c)] };
                }
                // Frill codes are 100 + t, which is the range LegReachRange looks for.
                var tr = HemTrim.Create(100 + t, t == 0 ? "下の段の裾" : $"{t} 枚目の裾", vNow, a, b, pos,
                    new HemTrim.Spec((float)spec.FrillWidthCm, 2.5f, 0.55f, 30f, 4f, 0.5f, 4, 0.5f, 0.15f));
                trims.Add(tr);
                vNow += tr.VertexCount;
            }
        }
        // Cloth-sleeve cuff frills are built only when no puff sleeves are requested; puffs get
        // their own cuff frills further down.
        if (spec.CuffFrillWidthCm > 0 && spec.PuffCm <= 0)
        {
            // 袖口の縁飾り（身頃のうち袖の頂点だけを使う）
            var bodiceFace = new bool[n0];
            // Sleeve-only vertices are those marked torso-or-sleeve but not torso, within the
            // bodice range.
            for (int v = 0; v < input.BodiceVertexCount; v++)
                bodiceFace[v] = input.TorsoOrSleeveVertex[v] && !input.TorsoVertex[v];
            int sl = 0;
            // Only the first two cuff loops get frills, with codes 200 and 201.
            foreach (var (ca, cb) in HemTrim.SleeveCuffLoops(input.SimIndices, input.SimIndices.Length / 3, n0, bodiceFace).Take(2))
            {
                var tr = HemTrim.Create(200 + sl, $"袖口 {sl + 1}", vNow, ca, cb, pos,
                    new HemTrim.Spec((float)spec.CuffFrillWidthCm, 2f, 0.4f, 35f, 4f, 0.5f, 4, 0.5f, 0.15f));
                trims.Add(tr);
                vNow += tr.VertexCount;
                sl++;
            }
        }
        int n2 = vNow;
        // pos grows to hold the frill blocks only when some were added; Finish then writes their
        // positions into the enlarged array.
        if (n2 > n)
        {
            var grown = new float[n2 * 3];
            Array.Copy(pos, grown, n * 3);
            pos = grown;
            foreach (var tr in trims) tr.Finish(pos);
        }
        tiers.Trims = trims.ToArray();
        tiers.TotalCount = n2;
        // Extra triangles start with the tier triangles, followed by every frill's triangles in
        // creation order.
        tiers.ExtraTriangles = tris.Concat(trims.SelectMany(t => t.Triangles)).ToArray();
        tiers.TrimNote = trims.Count == 0 ? "縁飾りなし"
            : "縁飾り " + string.Join("／", trims.Select(t => t.Note));

        // ドレスのリボン＋真珠のボタン（一番外側の段の裾に付ける）
        if (spec.Ornaments)
        {
            // k is at least 1 here, so outer always names a tier; the lower-skirt fallback in the
            // lambdas applies only when outer is 0.
            int outer = k;                                 // 一番外側の段（k=0 なら下の段）
            int bodiceN = input.BodiceVertexCount;
            int trimFirst = n;
            // The first lambda maps a lattice (row, column) of the outer layer to a vertex index,
            // and the second names the part a vertex belongs to, for ornament messages.
            // RelinkAfterLoad rebuilds the same naming.
            var orn = DressOrnaments.Build(input, pos, n2, lattice, (r, c) =>
                outer >= 1 ? grid[(outer, r, c)] : lattice.PhysicsIndices[r * cols + c],
                outer >= 1 ? hemRow[outer] : nr, out var whyOrn, v => v < bodiceN ? "身頃" : v < n0 ? "下の段" : v >= trimFirst ? (trims.FirstOrDefault(t => v >= t.First && v < t.First + t.VertexCount)?.Name ?? "?") + "の縁飾り" : $"{vLayer[v - n0]} 枚目の段");
            if (orn is { } o)
            {
                // Ornament vertices start at n2, so the returned pose and total count replace the
                // current ones.
                tiers.Ornaments = o.Item1;
                pos = o.Item2;
                n2 = o.Item1.TotalCount;
                tiers.TotalCount = n2;
                tiers.ExtraTriangles = tiers.ExtraTriangles.Concat(o.Item1.Triangles).ToArray();
                tiers.TrimNote += "／" + o.Item1.Note;
            }
            else tiers.TrimNote += $"／リボン・パールを作れなかった（{whyOrn}）";
        }

        // パフスリーブと、その袖口の縁飾り
        if (spec.PuffCm > 0)
        {
            var (puffs, posP) = PuffSleeve.Build(input, pos, n2, (float)spec.PuffCm, (float)spec.PuffGapCm, out var whyP);
            // Puff sleeves are kept only when both are built; otherwise the reason is recorded and
            // the sleeves stay as they are.
            if (puffs.Length == 2)
            {
                pos = posP;
                // Puff vertices start at the current n2, and the new end is taken from the last
                // puff's block.
                n2 = puffs[^1].First + puffs[^1].VertexCount;
                var trimsP = new List<HemTrim>();
                if (spec.CuffFrillWidthCm > 0)
                    for (int p = 0; p < puffs.Length; p++)
                    {
                        var (ca, cb) = puffs[p].CuffLoop();
                        // Puff cuff frills reuse codes 200 + p, the same codes as cloth-sleeve
                        // cuffs; both kinds never exist together.
                        var tr = HemTrim.Create(200 + p, $"袖口 {p + 1}", n2, ca, cb, pos,
                            new HemTrim.Spec((float)spec.CuffFrillWidthCm, 2f, 0.4f, 35f, 4f, 0.5f, 4, 0.5f, 0.15f));
                        trimsP.Add(tr);
                        n2 += tr.VertexCount;
                    }
                if (trimsP.Count > 0)
                {
                    // Copies all of pos, so the puff positions returned by PuffSleeve.Build are
                    // kept before the cuff frills are finished.
                    var no = new float[n2 * 3];
                    Array.Copy(pos, no, pos.Length);
                    pos = no;
                    foreach (var tr in trimsP) tr.Finish(pos);
                }
                tiers.Puffs = puffs;
                tiers.Trims = tiers.Trims.Concat(trimsP).ToArray();
                tiers.TotalCount = n2;
                tiers.ExtraTriangles = tiers.ExtraTriangles.Concat(puffs.SelectMany(p => p.Triangles)).Concat(trimsP.SelectMany(t => t.Triangles)).ToArray();
                tiers.PuffNote = string.Join("／", puffs.Select(p => p.Note)) + (trimsP.Count > 0 ? "／" + string.Join("／", trimsP.Select(t => t.Note)) : "");
                tiers.TrimNote += "／" + tiers.PuffNote;
            }
            else tiers.TrimNote += $"／パフスリーブを作れなかった（{whyP}。"
                + "布の袖のまま、袖口の縁飾りなし）";
        }

        // 渡す姿勢と開始の姿勢（元の頂点は入力のまま＋足した頂点）
        var outPose = new float[n2 * 3];
        Array.Copy(input.RestXyz, outPose, n0 * 3);
        Array.Copy(pos, n0 * 3, outPose, n0 * 3, (n2 - n0) * 3);
        var outStart = new float[n2 * 3];
        Array.Copy(input.StartXyz, outStart, n0 * 3);
        Array.Copy(pos, n0 * 3, outStart, n0 * 3, (n2 - n0) * 3);
        // Added vertices are marked neither torso nor sleeve, because new bool arrays start false.
        var torso = new bool[n2];
        Array.Copy(input.TorsoVertex, torso, n0);
        var torsoOrSleeve = new bool[n2];
        Array.Copy(input.TorsoOrSleeveVertex, torsoOrSleeve, n0);

        // A copy of the input with the widened pose and flag arrays and the added triangles; every
        // other field is passed through unchanged.
        var widenedInput = new GarmentSimInput
        {
            BodyId = input.BodyId, GarmentId = input.GarmentId,
            RestXyz = outPose, StartXyz = outStart,
            SimIndices = input.SimIndices.Concat(tiers.ExtraTriangles).ToArray(),
            Pins = input.Pins, Settings = input.Settings, HangsFree = input.HangsFree,
            TorsoVertex = torso,
            Diagnostics = input.Diagnostics, HasSleeves = input.HasSleeves,
            TorsoOrSleeveVertex = torsoOrSleeve,
            BodiceVertexCount = input.BodiceVertexCount,
            MotionPins = input.MotionPins,
            LapTriangles = input.LapTriangles, LapPanels = input.LapPanels, LapPairs = input.LapPairs,
            ButtonVertices = input.ButtonVertices, LapClearanceCm = input.LapClearanceCm,
            SkirtGrid = input.SkirtGrid, SkirtLengthCm = input.SkirtLengthCm, Tiers = input.Tiers,
        };
        return (widenedInput, pos, tiers);
    }

    /// <summary>
    /// Arrays are stored as given, not copied; _phys is the lattice's own index table.
    /// </summary>
    private DressTiers(int baseCount, int layers, uint[] tris, int[] triLayer, int[] vLayer,
        int[] vRow, int[] vCol, int[] hemRow, SectorPanelMesh grid, double lengthCm,
        int maxRow, int[] src, int[] cell, float[] off, float sign, string note,
        int[] ea, int[] eb, float[] restLen)
    {
        BaseCount = baseCount; Layers = layers; Triangles = tris; TriangleLayer = triLayer;
        VertexLayer = vLayer; VertexRow = vRow; VertexCol = vCol; HemRow = hemRow; Grid = grid; LengthCm = lengthCm;
        _rows = grid.Rows; _cols = grid.Cols; _phys = grid.PhysicsIndices; _maxRow = maxRow;
        _src = src; _cell = cell; _off = off; _sign = sign; Note = note;
        _ea = ea; _eb = eb; _restLen = restLen;
    }

    /// <summary>読み込みの後に、飾りの部分名の引き方をつなぎ直す。</summary>
    public void RelinkAfterLoad(int bodiceVertexCount)
    {
        // Must run after Trims and Ornaments are restored, because the naming closure captures the
        // current trim list and the tier start. The bodice count is passed in because the instance
        // does not keep it.
        int n0 = BaseCount;
        int trimFirst = TrimStart;
        var trims = Trims;
        Ornaments?.SetPartName(v => v < bodiceVertexCount ? "身頃" : v < n0 ? "下の段" : v >= trimFirst
            ? (trims.FirstOrDefault(t => v >= t.First && v < t.First + t.VertexCount)?.Name ?? "?") + "の縁飾り"
            : $"{VertexLayer[v - n0]} 枚目の段");
    }

    /// <summary>段の頂点ごとの元の頂点。</summary>
    public int[] Sources => _src;

    private int[][] Neighbors()
    {
        // Built from Triangles, so Distinct removes neighbours that appear twice through shared
        // edges. Pairs outside the tier range are ignored.
        if (_nb is not null) return _nb;
        int tn = _src.Length;
        var nb = new List<int>[tn];
        for (int i = 0; i < tn; i++) nb[i] = new List<int>();
        for (int t = 0; t + 2 < Triangles.Length; t += 3)
            for (int i = 0; i < 3; i++)
            {
                int a = (int)Triangles[t + i] - BaseCount, b = (int)Triangles[t + (i + 1) % 3] - BaseCount;
                if (a >= 0 && b >= 0 && a < tn && b < tn) { nb[a].Add(b); nb[b].Add(a); }
            }
        return _nb = nb.Select(l => l.Distinct().ToArray()).ToArray();
    }

    /// <summary>
    /// Per-thread scratch buffers: they only grow and are reused across calls, so concurrent
    /// callers on different threads do not share them.
    /// </summary>
    [ThreadStatic]
    private static float[] _tsD;

    [ThreadStatic]
    private static float[] _tsE;

    /// <summary>
    /// disp and moved are indexed by local tier vertex. Each round, moved vertices hold their
    /// displacement, and every other vertex takes half the average of its neighbours' current
    /// values. Example: four neighbours, one moved by 2 cm, gives 0.5 / 4 × 2 = 0.25 cm after one
    /// round. Only unmoved vertices are shifted in pos at the end.
    /// </summary>
    public void SpreadHandPush(float[] pos, float[] disp, bool[] moved, int rounds = 3)
    {
        int tn = _src.Length;
        var nb = Neighbors();
        var cur = _tsD; if (cur == null || cur.Length < tn * 3) cur = _tsD = new float[tn * 3];
        var nxt = _tsE; if (nxt == null || nxt.Length < tn * 3) nxt = _tsE = new float[tn * 3];
        System.Array.Copy(disp, cur, tn * 3);
        bool any = false;
        for (int v = 0; v < tn; v++) if (moved[v]) { any = true; break; }
        // When nothing moved, the method returns before changing pos.
        if (!any) return;
        for (int r = 0; r < rounds; r++)
        {
            for (int v = 0; v < tn; v++)
            {
                if (moved[v]) { nxt[v * 3] = disp[v * 3]; nxt[v * 3 + 1] = disp[v * 3 + 1]; nxt[v * 3 + 2] = disp[v * 3 + 2]; continue; }
                float sx = 0, sy = 0, sz = 0;
                var ns = nb[v];
                foreach (int u in ns) { sx += cur[u * 3]; sy += cur[u * 3 + 1]; sz += cur[u * 3 + 2]; }
                float w = ns.Length > 0 ? 0.5f / ns.Length : 0;
                nxt[v * 3] = sx * w; nxt[v * 3 + 1] = sy * w; nxt[v * 3 + 2] = sz * w;
            }
            (cur, nxt) = (nxt, cur);
        }
        for (int v = 0; v < tn; v++)
        {
            if (moved[v]) continue;
            int tv = (BaseCount + v) * 3;
            pos[tv] += cur[v * 3]; pos[tv + 1] += cur[v * 3 + 1]; pos[tv + 2] += cur[v * 3 + 2];
        }
    }

    [ThreadStatic]
    private static float[] _tsC;
    [ThreadStatic]
    private static float[] _tsA;
    [ThreadStatic]
    private static float[] _tsB;
    /// <summary>
    /// The number of Bridge rounds comes once from an environment variable, defaulting to 3 when it
    /// is unset or not an integer; zero or less turns Bridge off.
    /// </summary>
    public static readonly int BridgeRounds = int.TryParse(Environment.GetEnvironmentVariable("EVSALIA_TIER_BRIDGE"), out var _br) ? _br : 3;

    /// <summary>段の頂点を下の段の格子点から行面法線の向きにずらして置き、橋渡しのあと
    /// <paramref name="afterTiers"/>・縁飾り・飾りを動かす。</summary>
    public void Frame(float[] pos, Action<float[]> afterTiers = null)
    {
        // Order matters. Tier positions depend on fresh lattice normals. The caller's hook sees
        // the tiers after Bridge. Frills and ornaments run last because they hang from tier and
        // hem vertices placed in the earlier steps.
        long t = System.Diagnostics.Stopwatch.GetTimestamp();
        // 格子の行面法線
        int gn = _rows * _cols * 3;
        var nrm = _tsA; if (nrm == null || nrm.Length < gn) nrm = _tsA = new float[gn];
        var tmpN = _tsB; if (tmpN == null || tmpN.Length < gn) tmpN = _tsB = new float[gn];
        GridNormals(pos, _phys, _rows, _cols, _maxRow, _sign, nrm, tmpN);
        long t2 = System.Diagnostics.Stopwatch.GetTimestamp();

        // Every tier vertex is rebuilt from scratch from its source vertex, so tier positions
        // carry no state between frames other than through the lower skirt.
        for (int i = 0; i < _src.Length; i++)
        {
            int s = _src[i] * 3, c = _cell[i] * 3, v = (BaseCount + i) * 3;
            float of = _off[i];
            pos[v] = pos[s] + nrm[c] * of;
            pos[v + 1] = pos[s + 1] + nrm[c + 1] * of;
            pos[v + 2] = pos[s + 2] + nrm[c + 2] * of;
        }
        Bridge(pos, nrm);
        long t4 = System.Diagnostics.Stopwatch.GetTimestamp();
        afterTiers?.Invoke(pos);
        long t5 = System.Diagnostics.Stopwatch.GetTimestamp();
        foreach (var tr in Trims) tr.Frame(pos);
        long t7 = System.Diagnostics.Stopwatch.GetTimestamp();
        Ornaments?.Frame(pos);
        // Stage times in Stopwatch ticks are added atomically into FrameProf slots 0–4, and slot 5
        // counts the calls.
        if (LightGarments.StageProfOn)
        {
            long t8 = System.Diagnostics.Stopwatch.GetTimestamp();
            System.Threading.Interlocked.Add(ref FrameProf[0], t2 - t);
            System.Threading.Interlocked.Add(ref FrameProf[1], t4 - t2);
            System.Threading.Interlocked.Add(ref FrameProf[2], t5 - t4);
            System.Threading.Interlocked.Add(ref FrameProf[3], t7 - t5);
            System.Threading.Interlocked.Add(ref FrameProf[4], t8 - t7);
            System.Threading.Interlocked.Increment(ref FrameProf[5]);
        }
    }

    public static readonly long[] FrameProf = new long[6];

    public static string FrameProfText()
    {
        // Ticks are turned into milliseconds per call by dividing by Frequency/1000 and by the
        // call count, which is at least 1 so an unused counter does not divide by zero.
        double tt = System.Diagnostics.Stopwatch.Frequency / 1000.0, n = Math.Max(1, FrameProf[5]);
        return FormattableString.Invariant($"段の中（1 回あたり {FrameProf[5]} 回）：")
            + FormattableString.Invariant($"格子の法線 {FrameProf[0] / tt / n:0.000}・段を置いて橋渡し {FrameProf[1] / tt / n:0.000}・")
            + FormattableString.Invariant($"手の外へ {FrameProf[2] / tt / n:0.000}・縁飾り {FrameProf[3] / tt / n:0.000}・飾り {FrameProf[4] / tt / n:0.000}ms");
    }

    /// <summary>段の頂点を同じ行の左右とならし、元の頂点からの法線方向のずれが目標の半分を割ったら
    /// 外へ押し出す（<see cref="BridgeRounds"/> 回）。</summary>
    private void Bridge(float[] pos, float[] nrm)
    {
        // Each round is one Jacobi pass: the tier positions are first copied into buf, so every
        // vertex averages values from the previous round.
        if (BridgeRounds <= 0) return;
        int tn = _src.Length;
        var buf = _tsC; if (buf == null || buf.Length < tn * 3) buf = _tsC = new float[tn * 3];
        for (int round = 0; round < BridgeRounds; round++)
        {
            System.Array.Copy(pos, BaseCount * 3, buf, 0, tn * 3);
            for (int i = 0; i < tn; i++)
            {
                int c = VertexCol[i];
                // Row neighbours come from the contiguous row layout: column 0's left neighbour is
                // i + cols - 1, and the last column's right neighbour is i - cols + 1.
                int im = c == 0 ? i + _cols - 1 : i - 1;
                int ip = c == _cols - 1 ? i - _cols + 1 : i + 1;
                int vi = (BaseCount + i) * 3, sv = _src[i] * 3, ci = _cell[i] * 3;
                for (int m = 0; m < 3; m++)
                    pos[vi + m] = 0.5f * buf[i * 3 + m] + 0.25f * (buf[im * 3 + m] + buf[ip * 3 + m]);
                // 法線方向のずれが目標の半分より小さければ押し出す
                float dotNow = (pos[vi] - pos[sv]) * nrm[ci]
                             + (pos[vi + 1] - pos[sv + 1]) * nrm[ci + 1]
                             + (pos[vi + 2] - pos[sv + 2]) * nrm[ci + 2];
                // The outward distance is measured along the normal from the source vertex.
                // Example: off 2 cm and a current distance of 0.6 cm give lift 1 and push 0.4, so
                // the vertex ends exactly 1 cm out; vertices already beyond half the offset are
                // not pushed.
                float lift = 0.5f * _off[i];
                if (dotNow < lift)
                {
                    float push = lift - dotNow;
                    pos[vi] += nrm[ci] * push;
                    pos[vi + 1] += nrm[ci + 1] * push;
                    pos[vi + 2] += nrm[ci + 2] * push;
                }
            }
        }
    }

    /// <summary>格子の行面法線（行の方向と列の方向の差の外積）を 1 行目から <paramref name="maxRow"/>＋2 行目まで
    /// 求め、隣とで 2 回ならす。</summary>
    private static void GridNormals(float[] pos, int[] phys, int rows, int cols, int maxRow, float sign, float[] nrm, float[] tmp)
    {
        // When LiveOptSwitch.On is false, the Vector3 version below computes the same result.
        if (!LiveOptSwitch.On) { GridNormalsV(pos, phys, rows, cols, maxRow, sign, nrm, tmp); return; }
        int last = rows - 1;
        // Row 0 is never written, and rows below hi keep whatever the buffer held before; only
        // rows 1..hi are read afterwards.
        int hi = Math.Min(last, maxRow + 2);
        for (int row = 1; row <= hi; row++)
        {
            // Neighbours in the column direction are clamped to rows 1..last, so rows 1 and last
            // use one-sided differences.
            int rn = Math.Min(row + 1, last) * cols;
            int rp = Math.Max(row - 1, 1) * cols;
            int r0 = row * cols;
            for (int c = 0; c < cols; c++)
            {
                int cp = c + 1 == cols ? 0 : c + 1;
                int cm = c == 0 ? cols - 1 : c - 1;
                int ip = phys[r0 + cp] * 3, im = phys[r0 + cm] * 3;
                int un = phys[rn + c] * 3, up = phys[rp + c] * 3;
                float dx = pos[ip] - pos[im], dy = pos[ip + 1] - pos[im + 1], dz = pos[ip + 2] - pos[im + 2];
                float ux = pos[un] - pos[up], uy = pos[un + 1] - pos[up + 1], uz = pos[un + 2] - pos[up + 2];
                // This expands Cross(u, d) times sign. u runs down the column and d runs along the
                // row, so a flat degenerate cell gives a zero vector, which is stored as zero.
                float nx = (uy * dz - uz * dy) * sign, ny = (uz * dx - ux * dz) * sign, nz = (ux * dy - uy * dx) * sign;
                float l = MathF.Sqrt(nx * nx + ny * ny + nz * nz);
                int q = (r0 + c) * 3;
                if (l > 1e-6f) { nrm[q] = nx / l; nrm[q + 1] = ny / l; nrm[q + 2] = nz / l; }
                else { nrm[q] = 0; nrm[q + 1] = 0; nrm[q + 2] = 0; }
            }
        }

        // Two smoothing passes: each point becomes itself plus half the sum of its four
        // neighbours, then is renormalised. The up and down neighbours are clamped to 1..hi, and a
        // near-zero sum leaves the previous value.
        for (int it = 0; it < 2; it++)
        {
            Array.Copy(nrm, tmp, rows * cols * 3);
            for (int row = 1; row <= hi; row++)
                for (int c = 0; c < cols; c++)
                {
                    int q = (row * cols + c) * 3;
                    int l = (row * cols + (c == 0 ? cols - 1 : c - 1)) * 3;
                    int r = (row * cols + (c + 1 == cols ? 0 : c + 1)) * 3;
                    int u = (Math.Max(row - 1, 1) * cols + c) * 3;
                    int d = (Math.Min(row + 1, hi) * cols + c) * 3;
                    float vx = tmp[q] + 0.5f * (tmp[l] + tmp[r] + tmp[u] + tmp[d]);
                    float vy = tmp[q + 1] + 0.5f * (tmp[l + 1] + tmp[r + 1] + tmp[u + 1] + tmp[d + 1]);
                    float vz = tmp[q + 2] + 0.5f * (tmp[l + 2] + tmp[r + 2] + tmp[u + 2] + tmp[d + 2]);
                    float s = MathF.Sqrt(vx * vx + vy * vy + vz * vz);
                    if (s > 1e-6f) { nrm[q] = vx / s; nrm[q + 1] = vy / s; nrm[q + 2] = vz / s; }
                }
        }
    }

    /// <summary>Vector3 版</summary>
    private static void GridNormalsV(float[] pos, int[] phys, int rows, int cols, int maxRow, float sign, float[] nrm, float[] tmp)
    {
        System.Numerics.Vector3 P(int r, int c)
        {
            // The double modulo makes column -1 wrap to cols - 1 and column cols wrap to 0.
            int v = phys[r * cols + ((c % cols) + cols) % cols] * 3;
            return new System.Numerics.Vector3(pos[v], pos[v + 1], pos[v + 2]);
        }
        int last = rows - 1;
        int hi = Math.Min(last, maxRow + 2);
        for (int row = 1; row <= hi; row++)
        {
            int rn = Math.Min(row + 1, last), rp = Math.Max(row - 1, 1);
            for (int c = 0; c < cols; c++)
            {
                var d = P(row, c + 1) - P(row, c - 1);
                var u = P(rn, c) - P(rp, c);
                var n = System.Numerics.Vector3.Cross(u, d) * sign;
                float l = n.Length();
                int q = (row * cols + c) * 3;
                n = l > 1e-6f ? n / l : System.Numerics.Vector3.Zero;
                nrm[q] = n.X; nrm[q + 1] = n.Y; nrm[q + 2] = n.Z;
            }
        }
        for (int it = 0; it < 2; it++)
        {
            Array.Copy(nrm, tmp, rows * cols * 3);
            for (int row = 1; row <= hi; row++)
                for (int c = 0; c < cols; c++)
                {
                    int q = (row * cols + c) * 3;
                    int l = (row * cols + (c == 0 ? cols - 1 : c - 1)) * 3;
                    int r = (row * cols + (c + 1 == cols ? 0 : c + 1)) * 3;
                    int u = (Math.Max(row - 1, 1) * cols + c) * 3;
                    int d = (Math.Min(row + 1, hi) * cols + c) * 3;
                    float vx = tmp[q] + 0.5f * (tmp[l] + tmp[r] + tmp[u] + tmp[d]);
                    float vy = tmp[q + 1] + 0.5f * (tmp[l + 1] + tmp[r + 1] + tmp[u + 1] + tmp[d + 1]);
                    float vz = tmp[q + 2] + 0.5f * (tmp[l + 2] + tmp[r + 2] + tmp[u + 2] + tmp[d + 2]);
                    float s = MathF.Sqrt(vx * vx + vy * vy + vz * vz);
                    if (s > 1e-6f) { nrm[q] = vx / s; nrm[q + 1] = vy / s; nrm[q + 2] = vz / s; }
                }
        }
    }

    /// <summary>
    /// 段の辺の伸び・下の段の辺の伸び・下の段と逆向きの段の三角形の数・行の周長・縁飾りの付け根の
    /// 隙間を、読める文字列にする。</summary>
    public string Diagnose(float[] pos)
    {
        // Percentile picks the element at floor(length × q) of a sorted array, clamped to range,
        // and returns NaN for an empty array. Example: 200 edges and q 0.99 give index 198.
        static float P(float[] a, double q) => a.Length == 0 ? float.NaN : a[Math.Clamp((int)(a.Length * q), 0, a.Length - 1)];
        float sMin = float.MaxValue, sMax = 0; int sOutside = 0;
        var eLen = new float[_ea.Length];
        for (int e = 0; e < _ea.Length; e++)
        {
            // The ratio is current over rest length; a rest length below 1e-4 is raised to that
            // floor. Ratios below 0.8 or above 1.25 count as outside.
            float r = Dist(pos, _ea[e], _eb[e]) / Math.Max(1e-4f, _restLen[e]);
            eLen[e] = r;
            sMin = Math.Min(sMin, r); sMax = Math.Max(sMax, r);
            if (r < 0.8f || r > 1.25f) sOutside++;
        }
        Array.Sort(eLen);
        // 下の段の法線と逆向きの段の三角形を数える
        var nrm = new float[_rows * _cols * 3];
        // Normals here already include the stored sign, so a negative dot product with a tier
        // triangle's normal counts it as facing against the lower skirt.
        GridNormals(pos, _phys, _rows, _cols, _maxRow, _sign, nrm, new float[nrm.Length]);
        int outFace = 0;
        for (int t = 0; t < TriangleLayer.Length; t++)
        {
            var n = TriNormal(pos, Triangles[t * 3], Triangles[t * 3 + 1], Triangles[t * 3 + 2]);
            int g = _cell[(int)Triangles[t * 3] - BaseCount] * 3;
            if (n.X * nrm[g] + n.Y * nrm[g + 1] + n.Z * nrm[g + 2] < 0) outFace++;
        }
        float bMin = float.MaxValue, bMax = 0; int bOutside = 0;
        var bs = new float[_baseA.Length];
        for (int e = 0; e < _baseA.Length; e++)
        {
            float r = Dist(pos, _baseA[e], _baseB[e]) / Math.Max(1e-4f, _baseRest[e]);
            bs[e] = r;
            bMin = Math.Min(bMin, r); bMax = Math.Max(bMax, r);
            if (r < 0.8f || r > 1.25f) bOutside++;
        }
        Array.Sort(bs);
        string extra = "";
        // Opt-in per-row report, switched on by an environment variable set to "1". It compares
        // each lower-skirt edge with its length in the pose saved at the end of Extend.
        if (Environment.GetEnvironmentVariable("EVSALIA_TIER_ROWDIAG") == "1")
        {
            // 行ごとに、開始の姿勢から 0.8〜1.25 の外へ伸び縮みした下の段の辺を数える
            var cntH = new int[_rows]; var cntV = new int[_rows];
            for (int r = 1; r < _rows; r++) for (int c = 0; c < _cols; c++)
            {
                int a = _phys[r * _cols + c], b = _phys[r * _cols + (c + 1) % _cols];
                float s = Dist(pos, a, b) / Math.Max(1e-4f, Dist(_aposeRef, a, b));
                if (s < 0.8f || s > 1.25f) cntH[r]++;
                if (r + 1 < _rows) { int v = _phys[(r + 1) * _cols + c]; s = Dist(pos, a, v) / Math.Max(1e-4f, Dist(_aposeRef, a, v)); if (s < 0.8f || s > 1.25f) cntV[r]++; }
            }
            extra = "・外れた下の段の辺（行:横/縦）" + string.Join(" ", Enumerable.Range(1, _rows - 1).Where(r => cntH[r] + cntV[r] > 0).Select(r => $"{r}:{cntH[r]}/{cntV[r]}"));
        }
        var circ = new System.Text.StringBuilder("・行の周長");
        // Rows 1, the middle row and the last row are measured as closed loops in 3D and compared
        // with the same run in the pattern.
        foreach (int r in new[] { 1, _rows / 2, _rows - 1 })
        {
            double L3 = 0, L2 = 0;
            for (int c = 0; c < _cols; c++)
            {
                L3 += Dist(pos, _phys[r * _cols + c], _phys[r * _cols + (c + 1) % _cols]);
                // Pattern coordinates use a stride of cols + 1, so the closing edge of each row is
                // the step from column cols - 1 to cols. The pattern length is multiplied by 100
                // for the cm figure.
                int a = r * (_cols + 1) + c;
                double du = Grid.PatternU[a + 1] - Grid.PatternU[a], dv = Grid.PatternV[a + 1] - Grid.PatternV[a];
                L2 += Math.Sqrt(du * du + dv * dv) * 100;
            }
            circ.Append(FormattableString.Invariant($" 行{r} {L3:0.0}cm（型紙 {L2:0.0}）"));
        }
        if (Trims.Length > 0)
            circ.Append("・縁飾りの付け根の隙間 最大 ")
                .Append(string.Join("／", Trims.Select(t => FormattableString.Invariant($"{t.Name} {t.MaxRootGapCm(pos):0.00}cm"))));
        // Text order: circumferences and frill gaps, tier edge stretch, lower-skirt edge stretch,
        // inverted triangle count, then the optional row report and the ornament diagnostics.
        return circ + FormattableString.Invariant(
            $"・段の辺の伸び {sMin:0.000}〜{sMax:0.000}（1%点 {P(eLen, 0.01):0.000}・99%点 {P(eLen, 0.99):0.000}、0.8〜1.25 の外 {sOutside}/{_ea.Length} 本）・")
            + FormattableString.Invariant($"同じ行の下の段 {bMin:0.000}〜{bMax:0.000}（1%点 {P(bs, 0.01):0.000}・99%点 {P(bs, 0.99):0.000}、外 {bOutside}/{_baseA.Length} 本）・下の段と逆向きの段の三角形 {outFace}/{TriangleLayer.Length}")
               + extra
               + Ornaments?.Diagnose(pos);
    }

    private static float Dist(float[] p, int a, int b)
    {
        float x = p[a * 3] - p[b * 3], y = p[a * 3 + 1] - p[b * 3 + 1], z = p[a * 3 + 2] - p[b * 3 + 2];
        return MathF.Sqrt(x * x + y * y + z * z);
    }

    /// <summary>
    /// Unnormalised, with length twice the triangle's area; callers use only the sign of its dot
    /// product with a normal.
    /// </summary>
    private static System.Numerics.Vector3 TriNormal(float[] p, uint a, uint b, uint c)
    {
        var A = new System.Numerics.Vector3(p[(int)a * 3], p[(int)a * 3 + 1], p[(int)a * 3 + 2]);
        var B = new System.Numerics.Vector3(p[(int)b * 3], p[(int)b * 3 + 1], p[(int)b * 3 + 2]);
        var C = new System.Numerics.Vector3(p[(int)c * 3], p[(int)c * 3 + 1], p[(int)c * 3 + 2]);
        return System.Numerics.Vector3.Cross(B - A, C - A);
    }
}
