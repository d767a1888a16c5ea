/*
 * The ribbon and pearl buttons of a tiered dress, sewn just above the hem of the outermost tier.
 * Build appends their vertices after the garment's others: a ribbon band around the skirt (code
 * 300), a bow at the front (301) and small pearls along the front half of the band (302). Every
 * ornament vertex follows two lattice vertices of the tier (a point between them plus offsets
 * along the local outward normal, row tangent and column direction), so Frame rebuilds them from
 * the cloth each frame. AvoidArms flattens ornament points that a hand presses against, and
 * Diagnose reports how far the ornaments sit from the cloth.
 */
using System.Numerics;

namespace NorroRia.Bake;

/// <summary>
/// Every per-vertex array below holds one entry per ornament vertex, indexed by vertex number minus
/// First; cloth vertices below First are only read from the positions, never written.
/// </summary>
public sealed class DressOrnaments
{
    public const int BandCode = 300, BowCode = 301, PearlCode = 302;
    /// <summary>帯の外への浮き・帯の幅（段の行の割合）・真珠の大きさ [cm]。</summary>
    const float BandLiftCm = 0.25f, BandRowShare = 0.6f, PearlCm = 0.45f, BowCm = 2.2f;

    // 飾りの頂点ごと：付いていく 2 点と、その間の位置、行の両隣、外・横・縦へのずれ。
    readonly int[] _a, _b, _left, _right;
    /// <summary>
    /// _t is the fraction of the way from A toward B, and _out, _side and _up are offsets in
    /// centimetres along the outward normal, the row tangent and the column direction.
    /// </summary>
    readonly float[] _t, _out, _side, _up, _v;
    readonly int[] _code;
    /// <summary>
    /// The lower band row of lattice vertices; their average gives the centre that FrameAt uses to
    /// turn each normal outward.
    /// </summary>
    readonly int[] _ring;
    Func<int, string>? _partName;

    public int First { get; }
    public int TotalCount { get; }
    public uint[] Triangles { get; }
    public string Note { get; }
    public (int From, int Count) Range => (First, TotalCount);

    DressOrnaments(int first, List<Anchor> anchors, List<uint> tris, int[] ring, string note)
    {
        First = first;
        // TotalCount is the length of the combined vertex list, garment and ornaments together:
        // with first 1000 and 170 anchors it is 1170.
        TotalCount = first + anchors.Count;
        _a = anchors.Select(x => x.A).ToArray();
        _b = anchors.Select(x => x.B).ToArray();
        _left = anchors.Select(x => x.Left).ToArray();
        _right = anchors.Select(x => x.Right).ToArray();
        _t = anchors.Select(x => x.T).ToArray();
        _out = anchors.Select(x => x.Out).ToArray();
        _side = anchors.Select(x => x.Side).ToArray();
        _up = anchors.Select(x => x.Up).ToArray();
        _v = anchors.Select(x => x.V).ToArray();
        _code = anchors.Select(x => x.Code).ToArray();
        _ring = ring;
        Triangles = [.. tris];
        Note = note;
    }

    readonly record struct Anchor(int A, int B, int Left, int Right, float T, float Out, float Side, float Up, float V, int Code);

    /// <summary>
    /// 一番外側の段の裾の行 hemRow の一つ上に、リボンの帯と前の蝶結びと真珠を作る。頂点は first から足し、
    /// 位置を入れた新しい配列を返す。作れなければ null と理由。
    /// </summary>
    public static (DressOrnaments, float[])? Build(GarmentSimInput input, float[] pos, int first, NorroRia.Pattern.SectorPanelMesh lattice,
        Func<int, int, int> at, int hemRow, out string why, Func<int, string>? partName = null)
    {
        int cols = lattice.Cols;
        // The band needs the two rows above the hem (hemRow − 1 and hemRow − 2) to exist, and at
        // least 8 columns.
        if (hemRow < 2 || cols < 8) { why = $"格子が小さい（行 {hemRow}・列 {cols}）"; return null; }
        int lower = hemRow - 1, upper = hemRow - 2;
        var anchors = new List<Anchor>();
        var tris = new List<uint>();
        // On a closed lattice columns wrap (with 32 columns, −1 becomes 31); on an open one they
        // clamp to the edge.
        int Col(int c) => lattice.IsClosed ? ((c % cols) + cols) % cols : Math.Clamp(c, 0, cols - 1);
        // 帯：列ごとに下と上の 2 点。
        for (int c = 0; c < cols; c++)
        {
            int a = at(lower, c), b = at(upper, c), l = at(lower, Col(c - 1)), r = at(lower, Col(c + 1));
            // Each column adds two band vertices with the same anchors: the lower edge at t 0
            // (texture v 0) and the upper edge 0.6 of the way to the row above (v 1).
            anchors.Add(new Anchor(a, b, l, r, 0f, BandLiftCm, 0f, 0f, 0f, BandCode));
            anchors.Add(new Anchor(a, b, l, r, BandRowShare, BandLiftCm, 0f, 0f, 1f, BandCode));
        }
        int segs = lattice.IsClosed ? cols : cols - 1;
        for (int c = 0; c < segs; c++)
        {
            // The band anchors were added first and in pairs, so column c's lower vertex is first
            // + 2c and its upper one first + 2c + 1; Col(c + 1) lets the last quad of a closed
            // ring join back to column 0.
            uint p0 = (uint)(first + c * 2), p1 = p0 + 1, q0 = (uint)(first + Col(c + 1) * 2), q1 = q0 + 1;
            tris.AddRange([p0, q0, q1, p0, q1, p1]);
        }
        // 前（+Z のいちばん大きい列）に蝶結び、前の半分に 3 列おきの真珠。
        int front = Enumerable.Range(0, cols).OrderByDescending(c => pos[at(lower, c) * 3 + 2]).First();
        // Returns the global vertex index of the ornament just added, for use in triangles.
        int Add(Anchor x) { anchors.Add(x); return first + anchors.Count - 1; }
        {
            int a = at(lower, front), b = at(upper, front), l = at(lower, Col(front - 1)), r = at(lower, Col(front + 1));
            float mid = BandRowShare * 0.5f, lift = BandLiftCm * 2f;
            // The bow centre sits mid-band at twice the band lift; each wing adds an upper and a
            // lower corner 2.2 cm to the side and 0.99 cm above or below, and the left wing's
            // winding is reversed so both wings face the same way.
            int centre = Add(new Anchor(a, b, l, r, mid, lift, 0f, 0f, 0.5f, BowCode));
            foreach (float s in new[] { -1f, 1f })
            {
                int up = Add(new Anchor(a, b, l, r, mid, lift, s * BowCm, BowCm * 0.45f, 0f, BowCode));
                int dn = Add(new Anchor(a, b, l, r, mid, lift, s * BowCm, -BowCm * 0.45f, 1f, BowCode));
                if (s < 0) tris.AddRange([(uint)centre, (uint)dn, (uint)up]);
                else tris.AddRange([(uint)centre, (uint)up, (uint)dn]);
            }
        }
        int pearls = 0;
        // Pearls go every third column out from the front, k up to cols / 4 (32 columns give
        // offsets of 3 to 24); columns whose hem z differs from the front's by more than 6 cm are
        // skipped.
        for (int k = 1; k <= cols / 4; k++)
            foreach (int sign in new[] { -1, 1 })
            {
                int c = Col(front + sign * k * 3);
                if (Math.Abs(pos[at(lower, c) * 3 + 2] - pos[at(lower, front) * 3 + 2]) > 6f) continue;
                int a = at(lower, c), b = at(upper, c), l = at(lower, Col(c - 1)), r = at(lower, Col(c + 1));
                float mid = BandRowShare * 0.5f, lift = BandLiftCm + PearlCm;
                // Each pearl is a four-sided pyramid: four points 0.45 cm around its centre and a
                // tip 0.45 cm further out, closed by four triangles.
                int top = Add(new Anchor(a, b, l, r, mid, lift, 0f, PearlCm, 0f, PearlCode));
                int rgt = Add(new Anchor(a, b, l, r, mid, lift, PearlCm, 0f, 0.5f, PearlCode));
                int bot = Add(new Anchor(a, b, l, r, mid, lift, 0f, -PearlCm, 1f, PearlCode));
                int lft = Add(new Anchor(a, b, l, r, mid, lift, -PearlCm, 0f, 0.5f, PearlCode));
                int tip = Add(new Anchor(a, b, l, r, mid, lift + PearlCm, 0f, 0f, 0.5f, PearlCode));
                tris.AddRange([(uint)top, (uint)rgt, (uint)tip, (uint)rgt, (uint)bot, (uint)tip,
                               (uint)bot, (uint)lft, (uint)tip, (uint)lft, (uint)top, (uint)tip]);
                pearls++;
            }
        var ring = Enumerable.Range(0, cols).Select(c => at(lower, c)).ToArray();
        var orn = new DressOrnaments(first, anchors, tris, ring,
            $"リボン（帯 {cols} 列・前に蝶結び）と真珠 {pearls} 個") { _partName = partName };
        var outPos = new float[orn.TotalCount * 3];
        // The garment's positions are copied up to first, and Frame then fills in the ornament
        // vertices from them.
        Array.Copy(pos, outPos, Math.Min(pos.Length, first * 3));
        orn.Frame(outPos);
        why = "";
        return (orn, outPos);
    }

    public int CodeOf(int v) => _code[v - First];

    /// <summary>テクスチャの縦の位置（帯の下 0・上 1、真珠と結び目は 0〜1）。</summary>
    public float V(int v) => _v[v - First];

    /// <summary>診断の文で、布の頂点の部分の名前を引く（読み込みの後につなぎ直す）。</summary>
    public void SetPartName(Func<int, string> partName) => _partName = partName;

    /// <summary>飾りの頂点 v の呼び名：飾りの種類と、付いていく布の点の名前（無ければ番号）。</summary>
    public string NameOf(int v)
    {
        int i = v - First;
        var kind = _code[i] switch { BandCode => "帯", BowCode => "蝶結び", PearlCode => "真珠", _ => "飾り" };
        return $"{kind}（{_partName?.Invoke(_a[i]) ?? $"#{_a[i]}"}）";
    }

    /// <summary>布の今の形から、飾りの頂点を置き直す。</summary>
    public void Frame(float[] pos)
    {
        var centre = Vector3.Zero;
        // The centre of the band ring only decides which way each normal points, so a rough
        // average is enough.
        foreach (int v in _ring) centre += P(pos, v);
        centre /= Math.Max(1, _ring.Length);
        for (int i = 0; i < _a.Length; i++)
        {
            var (origin, n, side, up) = FrameAt(pos, i, centre);
            // The vertex is the point between its two cloth vertices plus its fixed offsets in the
            // local frame, so ornaments follow the cloth's stretch and turn.
            var p = origin + n * _out[i] + side * _side[i] + up * _up[i];
            int o = (First + i) * 3;
            pos[o] = p.X; pos[o + 1] = p.Y; pos[o + 2] = p.Z;
        }
    }

    (Vector3 Origin, Vector3 N, Vector3 Side, Vector3 Up) FrameAt(float[] pos, int i, Vector3 centre)
    {
        var a = P(pos, _a[i]);
        var b = P(pos, _b[i]);
        // Up runs along the column from the lower to the upper cloth vertex, side along the row
        // from the left neighbour to the right, and their cross product is flipped if it points
        // toward the ring centre.
        var up = b - a;
        var side = P(pos, _right[i]) - P(pos, _left[i]);
        var n = Vector3.Cross(side, up);
        if (Vector3.Dot(n, a - centre) < 0) n = -n;
        return (Vector3.Lerp(a, b, _t[i]), Norm(n), Norm(side), Norm(up));
    }

    /// <summary>(x, y, z) から radius 以内に帯か結び目の頂点があるか。</summary>
    public bool NearAnyRibbon(float[] pos, float x, float y, float z, float radius)
    {
        var q = new Vector3(x, y, z);
        float r2 = radius * radius;
        for (int i = 0; i < _a.Length; i++)
            if (_code[i] != PearlCode && (P(pos, First + i) - q).LengthSquared() <= r2) return true;
        return false;
    }

    /// <summary>
    /// 手の点が 1cm 以内に来た飾りの頂点を、布の上の元の位置へ寄せて縮める。いちばん縮めた倍率と、その場所を返す。
    /// </summary>
    public void AvoidArms(float[] pos, IReadOnlyList<float[]> hands, out float squashK, out string squashAt)
    {
        // With no hand point within 1 cm of any ornament, squashK stays 1 and squashAt stays
        // empty.
        squashK = 1f;
        squashAt = "";
        const float Near = 1f;
        for (int i = 0; i < _a.Length; i++)
        {
            var p = P(pos, First + i);
            float nearest = float.MaxValue;
            foreach (var h in hands)
                for (int k = 0; k + 2 < h.Length; k += 3)
                    nearest = MathF.Min(nearest, (new Vector3(h[k], h[k + 1], h[k + 2]) - p).Length());
            if (nearest >= Near) continue;
            var anchor = Vector3.Lerp(P(pos, _a[i]), P(pos, _b[i]), _t[i]);
            // The offset from the anchor shrinks in proportion to the hand's distance: at 0.5 cm
            // the vertex moves halfway to its anchor, and the floor of 0.2 keeps at least a fifth
            // of the offset.
            float k2 = Math.Clamp(nearest / Near, 0.2f, 1f);
            var q = anchor + (p - anchor) * k2;
            int o = (First + i) * 3;
            pos[o] = q.X; pos[o + 1] = q.Y; pos[o + 2] = q.Z;
            if (k2 < squashK) { squashK = k2; squashAt = _partName?.Invoke(_a[i]) ?? $"#{_a[i]}"; }
        }
    }

    /// <summary>飾りが布からどれだけ浮いているか（最大）と、それがどこか。</summary>
    public string Diagnose(float[] pos)
    {
        float worst = 0f;
        int at = -1;
        for (int i = 0; i < _a.Length; i++)
        {
            // The distance includes each vertex's intended offsets, so an undisturbed bow wing
            // already reads about 2.46 cm (offsets 0.5, 2.2 and 0.99 cm).
            float d = (P(pos, First + i) - Vector3.Lerp(P(pos, _a[i]), P(pos, _b[i]), _t[i])).Length();
            if (d > worst) { worst = d; at = i; }
        }
        // Reports "飾りなし" when there are no ornament vertices or every one sits exactly on its
        // anchor.
        return at < 0 ? "飾りなし"
            : $"飾りの布からの浮き 最大 {worst:0.00}cm（{(_partName?.Invoke(_a[at]) ?? $"#{_a[at]}")}）";
    }

    static Vector3 P(float[] pos, int v) => new(pos[v * 3], pos[v * 3 + 1], pos[v * 3 + 2]);

    static Vector3 Norm(Vector3 v)
    {
        float l = v.Length();
        // A degenerate direction becomes zero, so offsets along it vanish instead of producing NaN
        // positions.
        return l > 1e-9f ? v / l : Vector3.Zero;
    }
}
