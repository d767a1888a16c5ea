/*
 * Jacket details and pants lines: thin raised strips that ride on a garment's evaluated surface.
 * Build finds the open edges of the jacket's drawn triangles (front opening, hem, collar, cuffs)
 * and lays a piping strip along each; BuildPantsLines lays stitch lines a little inside the open
 * edges of the pants (waist and hems). Every strip vertex is a ledger entry: the three garment
 * vertices of the triangle it sits on, its weights on them and its lift along the cloth normal.
 * Update re-places the ledger on a new garment frame into Positions; Measure and MeasureParts
 * compare the placed vertices with the cloth around them and report how far each sits from its
 * designed lift. Lengths are in cm.
 */
using System.Globalization;
using System.Text;

namespace NorroRia.Bake;

/// <summary>上着の細部（縁のパイピング）とパンツの線。服の三角の上に重みと浮きで乗る台帳。</summary>
public sealed class JacketDetails
{
    /// <summary>縁の帯の幅・浮き・色の濃さ・粗さ（null なら服と同じ）。</summary>
    public sealed record Spec(float WidthCm = 0.8f, float LiftCm = 0.15f, float Shade = 0.85f, float? Roughness = null)
    {
        /// <summary>ATOI_JACKET_DETAIL_WIDTH / ATOI_JACKET_DETAIL_LIFT（cm）で幅と浮きを変えられる。</summary>
        public static Spec FromEnvironment()
        {
            // Invariant culture makes "1.2" parse as 1.2 whatever the machine's locale.
            var inv = CultureInfo.InvariantCulture;
            var s = new Spec();
            // Width must be positive and lift may be zero. An unset or unparsable variable keeps
            // the defaults of 0.8 and 0.15.
            if (float.TryParse(Environment.GetEnvironmentVariable("ATOI_JACKET_DETAIL_WIDTH"), NumberStyles.Float, inv, out var w) && w > 0)
                s = s with { WidthCm = w };
            if (float.TryParse(Environment.GetEnvironmentVariable("ATOI_JACKET_DETAIL_LIFT"), NumberStyles.Float, inv, out var l) && l >= 0)
                s = s with { LiftCm = l };
            return s;
        }
    }

    /// <summary>1 つの部（名前・三角・色の濃さ・粗さ）。頂点は台帳全体で共有する。</summary>
    public sealed class Part
    {
        /// <summary>
        /// Name is the row label in MeasureParts.
        /// </summary>
        public required string Name;
        /// <summary>
        /// These indices point into the shared ledger vertices (Positions), not into garment
        /// vertices.
        /// </summary>
        public required uint[] Indices;
        public float Shade = 1f;
        public float? Roughness;
        /// <summary>
        /// First and Count mark this part's contiguous run of ledger vertices. They rely on the
        /// builders adding each part's strips in one block.
        /// </summary>
        internal int First;
        internal int Count;
    }

    // 台帳：頂点ごとに乗る服の 3 頂点・その重み・浮き
    private readonly int[] _a, _b, _c;
    /// <summary>
    /// _wa and _wb are the weights on _a and _b; the weight on _c is 1 - _wa - _wb.
    /// </summary>
    private readonly float[] _wa, _wb, _lift;
    /// <summary>
    /// _sign is +1 or -1 and turns the winding-order normal outward, both in Update and in
    /// VertexNormals.
    /// </summary>
    private readonly float _sign;
    /// <summary>
    /// The garment vertex count and filtered triangles are kept so Measure can rebuild vertex
    /// normals on any frame.
    /// </summary>
    private readonly int _garmentVerts;
    private readonly uint[] _garmentTris;
    private readonly List<Part> _parts;

    /// <summary>
    /// There is one ledger entry per strip vertex.
    /// </summary>
    public int VertexCount => _a.Length;
    public IReadOnlyList<Part> Parts => _parts;
    /// <summary>最後の <see cref="Update"/> で置いた位置（x,y,z の並び）。</summary>
    public float[] Positions { get; }
    public string Note { get; }

    /// <summary>
    /// Copies the ledger into parallel arrays and places it once on the build frame, so Positions
    /// is valid as soon as construction ends.
    /// </summary>
    private JacketDetails(List<(int A, int B, int C, float Wa, float Wb, float Lift)> ledger, List<Part> parts,
        float sign, int garmentVerts, uint[] garmentTris, string note, float[] frame)
    {
        int n = ledger.Count;
        _a = new int[n]; _b = new int[n]; _c = new int[n];
        _wa = new float[n]; _wb = new float[n]; _lift = new float[n];
        for (int i = 0; i < n; i++)
        {
            var e = ledger[i];
            _a[i] = e.A; _b[i] = e.B; _c[i] = e.C; _wa[i] = e.Wa; _wb[i] = e.Wb; _lift[i] = e.Lift;
        }
        _parts = parts;
        _sign = sign;
        _garmentVerts = garmentVerts;
        _garmentTris = garmentTris;
        Note = note;
        Positions = new float[n * 3];
        Update(frame);
    }

    /// <summary>上着の開いた縁（前端・裾・襟・袖口）に沿って帯を作る。作れなければ null と理由。</summary>
    public static JacketDetails? Build(LightGarments.LivePlan.GarmentPlan gp, Spec spec, out string why)
    {
        // Uses the A pose if it covers the rest shape, otherwise the rest shape.
        var frame = FrameOf(gp);
        // tris holds only the draw triangles whose indices fall inside the frame; the normals and
        // outward sign are built from it.
        var edges = OpenEdges(gp.DrawIndices, frame.Length / 3, out var tris);
        if (tris.Length == 0) { why = "三角が無い"; return null; }
        if (edges.Count == 0) { why = "開いた縁が無い"; return null; }
        var ledger = new List<(int, int, int, float, float, float)>();
        var cuff = new List<uint>();
        var rim = new List<uint>();
        int cuffFirst, rimFirst;
        var sleeve = gp.Sleeve;
        // 袖口を先に、ほかの縁を後に並べて部ごとの頂点を続きにする
        cuffFirst = ledger.Count;
        // An edge is a cuff edge only when both ends are inside the sleeve mask and flagged in it.
        foreach (var e in edges)
            if (sleeve != null && e.A < sleeve.Length && e.B < sleeve.Length && sleeve[e.A] && sleeve[e.B])
                AddStrip(ledger, cuff, frame, e, 0f, spec.WidthCm, spec.LiftCm);
        // The cuff vertex count is rimFirst - cuffFirst, and the rim takes the rest.
        rimFirst = ledger.Count;
        foreach (var e in edges)
            if (!(sleeve != null && e.A < sleeve.Length && e.B < sleeve.Length && sleeve[e.A] && sleeve[e.B]))
                AddStrip(ledger, rim, frame, e, 0f, spec.WidthCm, spec.LiftCm);
        // The parts list rim first while the ledger holds cuffs first; First and Count keep each
        // part tied to its own run.
        var parts = new List<Part>
        {
            new() { Name = "縁", Indices = rim.ToArray(), Shade = spec.Shade, Roughness = spec.Roughness, First = rimFirst, Count = ledger.Count - rimFirst },
            new() { Name = "袖口", Indices = cuff.ToArray(), Shade = spec.Shade, Roughness = spec.Roughness, First = cuffFirst, Count = rimFirst - cuffFirst },
        };
        why = "";
        var note = string.Format(CultureInfo.InvariantCulture, "縁 {0} 辺・幅 {1:0.##}cm・浮き {2:0.##}cm", edges.Count, spec.WidthCm, spec.LiftCm);
        // Piping uses an inset of 0, so each strip starts right at the open edge.
        return new JacketDetails(ledger, parts, OutwardSign(frame, tris), frame.Length / 3, tris, note, frame);
    }

    /// <summary>パンツの開いた縁（腰と裾）の少し内側に縫い目の線を作る。作れなければ null と理由。</summary>
    public static JacketDetails? BuildPantsLines(LightGarments.LivePlan.GarmentPlan gp, out string why,
        float widthMm, float liftCm, float insetCm)
    {
        var frame = FrameOf(gp);
        var edges = OpenEdges(gp.DrawIndices, frame.Length / 3, out var tris);
        if (tris.Length == 0) { why = "三角が無い"; return null; }
        if (edges.Count == 0) { why = "開いた縁が無い"; return null; }
        // 高さの中ほどより上の縁を腰、下を裾とする
        float minY = float.MaxValue, maxY = float.MinValue;
        // Starting at 1 and stepping by 3 reads each vertex's y.
        for (int i = 1; i < frame.Length; i += 3) { minY = MathF.Min(minY, frame[i]); maxY = MathF.Max(maxY, frame[i]); }
        // With y from 0 to 100 the split is 50, and an edge whose mean y is exactly 50 goes to the
        // waist (>=).
        float midY = (minY + maxY) * 0.5f;
        var ledger = new List<(int, int, int, float, float, float)>();
        var waist = new List<uint>();
        var hems = new List<uint>();
        // The width is given in mm and converted to cm: 2 mm becomes 0.2.
        float width = widthMm * 0.1f;
        int waistFirst = ledger.Count;
        foreach (var e in edges)
            if ((frame[e.A * 3 + 1] + frame[e.B * 3 + 1]) * 0.5f >= midY)
                AddStrip(ledger, waist, frame, e, insetCm, width, liftCm);
        int hemFirst = ledger.Count;
        foreach (var e in edges)
            if ((frame[e.A * 3 + 1] + frame[e.B * 3 + 1]) * 0.5f < midY)
                AddStrip(ledger, hems, frame, e, insetCm, width, liftCm);
        var parts = new List<Part>
        {
            new() { Name = "腰", Indices = waist.ToArray(), Shade = PantsLineShade, First = waistFirst, Count = hemFirst - waistFirst },
            new() { Name = "裾", Indices = hems.ToArray(), Shade = PantsLineShade, First = hemFirst, Count = ledger.Count - hemFirst },
        };
        why = "";
        var note = string.Format(CultureInfo.InvariantCulture, "縁 {0} 辺・線の幅 {1:0.##}mm・内へ {2:0.##}cm", edges.Count, widthMm, insetCm);
        return new JacketDetails(ledger, parts, OutwardSign(frame, tris), frame.Length / 3, tris, note, frame);
    }

    /// <summary>縫い目の線は布より暗く出す。</summary>
    private const float PantsLineShade = 0.6f;

    /// <summary>服の今の形（Out の 1 着ぶん）に台帳を置き直して <see cref="Positions"/> に書く。</summary>
    public void Update(float[] garment)
    {
        // garment must have the same vertex layout as the build frame. Each vertex is put at its
        // weighted point on the current triangle, then lifted along that triangle's normal.
        var p = Positions;
        for (int i = 0; i < _a.Length; i++)
        {
            int a = _a[i] * 3, b = _b[i] * 3, c = _c[i] * 3;
            float wa = _wa[i], wb = _wb[i], wc = 1f - wa - wb;
            float ax = garment[a], ay = garment[a + 1], az = garment[a + 2];
            float bx = garment[b] - ax, by = garment[b + 1] - ay, bz = garment[b + 2] - az;
            float cx = garment[c] - ax, cy = garment[c + 1] - ay, cz = garment[c + 2] - az;
            // This is the cross product (b-a)×(c-a) and is not normalised. k divides by its length
            // so the offset is exactly the lift, with _sign giving the direction.
            float nx = by * cz - bz * cy, ny = bz * cx - bx * cz, nz = bx * cy - by * cx;
            float len = MathF.Sqrt(nx * nx + ny * ny + nz * nz);
            // A degenerate triangle gives no lift, and the vertex sits on the triangle.
            float k = len > 1e-12f ? _sign * _lift[i] / len : 0f;
            // With wa 0.9, wb 0 and wc 0.1, the point lies 10% of the way from a toward c.
            p[i * 3] = wa * ax + wb * garment[b] + wc * garment[c] + nx * k;
            p[i * 3 + 1] = wa * ay + wb * garment[b + 1] + wc * garment[c + 1] + ny * k;
            p[i * 3 + 2] = wa * az + wb * garment[b + 2] + wc * garment[c + 2] + nz * k;
        }
    }

    /// <summary>置いた台帳を布と比べる：(設計の浮きより沈む最大, 浮く最大, 布より内の頂点数, ずれの中央)［cm］。
    /// 布との高さは、乗る三角の 3 頂点のうち最も近い頂点での面の向き（頂点法線）で測る。</summary>
    public (float Worst, float TypeValue, int Sinking, float GapMean) Measure(float[] garment)
    {
        // Summarises every ledger vertex at once.
        var h = Heights(garment, VertexNormals(garment));
        return Summarize(h, 0, h.Length);
    }

    /// <summary>部ごとの <see cref="Measure"/>（1 行 1 部の表）。</summary>
    public string MeasureParts(float[] garment)
    {
        // Summarises each part on its own run of heights, skipping empty parts and joining rows
        // with newlines.
        var h = Heights(garment, VertexNormals(garment));
        var sb = new StringBuilder();
        foreach (var part in _parts)
        {
            if (part.Count == 0) continue;
            var (worst, up, sink, gap) = Summarize(h, part.First, part.Count);
            if (sb.Length > 0) sb.Append('\n');
            sb.Append(string.Format(CultureInfo.InvariantCulture, "{0}: 頂点 {1}・沈む 最大 {2:F2}cm・浮く 最大 {3:F2}cm・布より内 {4}・ずれの中央 {5:F3}cm",
                part.Name, part.Count, worst, up, sink, gap));
        }
        return sb.ToString();
    }

    // 頂点ごとの布からの高さから設計の浮きを引いた値
    private float[] Heights(float[] garment, float[] normals)
    {
        // Takes the nearest of the three garment vertices and measures the signed height along
        // that vertex's normal, then subtracts the design lift. Zero means exactly at the design
        // height.
        var p = Positions;
        var d = new float[_a.Length];
        for (int i = 0; i < d.Length; i++)
        {
            float px = p[i * 3], py = p[i * 3 + 1], pz = p[i * 3 + 2];
            // best starts at _a, so it is used if all distances tie or are NaN.
            int best = _a[i];
            float bestD = float.MaxValue;
            foreach (var v in new[] { _a[i], _b[i], _c[i] })
            {
                float dx = px - garment[v * 3], dy = py - garment[v * 3 + 1], dz = pz - garment[v * 3 + 2];
                float dd = dx * dx + dy * dy + dz * dz;
                if (dd < bestD) { bestD = dd; best = v; }
            }
            float h = (px - garment[best * 3]) * normals[best * 3] + (py - garment[best * 3 + 1]) * normals[best * 3 + 1]
                      + (pz - garment[best * 3 + 2]) * normals[best * 3 + 2];
            d[i] = h - _lift[i];
        }
        return d;
    }

    /// <summary>
    /// Worst is the deepest sink below the design, up is the highest rise above it, and both are at
    /// least 0. The fourth value is the median absolute deviation. For d = [-0.1, 0.05, 0.2] this
    /// gives worst 0.1, up 0.2 and median 0.1.
    /// </summary>
    private (float Worst, float TypeValue, int Sinking, float GapMean) Summarize(float[] d, int first, int count)
    {
        if (count == 0) return (0f, 0f, 0, 0f);
        float worst = 0f, up = 0f;
        int sink = 0;
        var abs = new float[count];
        for (int i = 0; i < count; i++)
        {
            float x = d[first + i];
            worst = MathF.Max(worst, -x);
            up = MathF.Max(up, x);
            // 高さが負（設計の浮きを引く前）なら布より内
            if (x + _lift[first + i] < 0f) sink++;
            abs[i] = MathF.Abs(x);
        }
        Array.Sort(abs);
        // An even count averages the two middle values.
        float median = count % 2 == 1 ? abs[count / 2] : (abs[count / 2 - 1] + abs[count / 2]) * 0.5f;
        return (worst, up, sink, median);
    }

    // 面積で重み付けした頂点法線（外向きにそろえて単位長）
    private float[] VertexNormals(float[] garment)
    {
        // Face normals are summed without normalising. Their length is twice the triangle area, so
        // larger triangles weigh more. Vertices in no triangle keep a zero normal.
        var n = new float[_garmentVerts * 3];
        var t = _garmentTris;
        for (int k = 0; k + 2 < t.Length; k += 3)
        {
            // a, b and c are already offsets into the flat array, so they are reused directly
            // below.
            int a = (int)t[k] * 3, b = (int)t[k + 1] * 3, c = (int)t[k + 2] * 3;
            float bx = garment[b] - garment[a], by = garment[b + 1] - garment[a + 1], bz = garment[b + 2] - garment[a + 2];
            float cx = garment[c] - garment[a], cy = garment[c + 1] - garment[a + 1], cz = garment[c + 2] - garment[a + 2];
            float nx = by * cz - bz * cy, ny = bz * cx - bx * cz, nz = bx * cy - by * cx;
            foreach (var v in new[] { a, b, c }) { n[v] += nx; n[v + 1] += ny; n[v + 2] += nz; }
        }
        for (int v = 0; v < n.Length; v += 3)
        {
            float len = MathF.Sqrt(n[v] * n[v] + n[v + 1] * n[v + 1] + n[v + 2] * n[v + 2]);
            float k = len > 1e-12f ? _sign / len : 0f;
            n[v] *= k; n[v + 1] *= k; n[v + 2] *= k;
        }
        return n;
    }

    // 形の元：A ポーズがあればそれ、無ければ休みの形
    private static float[] FrameOf(LightGarments.LivePlan.GarmentPlan gp)
        => gp.APose.Length >= gp.Rest.Length && gp.APose.Length > 0 ? gp.APose : gp.Rest;

    // 1 つの三角にだけ属する辺（向きは三角の巡りのまま）と、その三角の残りの頂点
    private static List<(int A, int B, int C)> OpenEdges(uint[] draw, int verts, out uint[] tris)
    {
        // Triangles with any out-of-range index are dropped, and a trailing partial triple is
        // ignored.
        var kept = new List<uint>(draw.Length);
        for (int k = 0; k + 2 < draw.Length; k += 3)
            if (draw[k] < verts && draw[k + 1] < verts && draw[k + 2] < verts)
            { kept.Add(draw[k]); kept.Add(draw[k + 1]); kept.Add(draw[k + 2]); }
        tris = kept.ToArray();
        // The key is the undirected edge. The value keeps the use count plus the direction and
        // opposite vertex from the first triangle that used the edge.
        var count = new Dictionary<(int, int), (int N, int A, int B, int C)>();
        for (int k = 0; k < tris.Length; k += 3)
            for (int j = 0; j < 3; j++)
            {
                int a = (int)tris[k + j], b = (int)tris[k + (j + 1) % 3], c = (int)tris[k + (j + 2) % 3];
                var key = a < b ? (a, b) : (b, a);
                count[key] = count.TryGetValue(key, out var e) ? (e.N + 1, e.A, e.B, e.C) : (1, a, b, c);
            }
        var open = new List<(int, int, int)>();
        foreach (var e in count.Values)
            if (e.N == 1) open.Add((e.A, e.B, e.C));
        return open;
    }

    // 辺 a→b から三角の内へ inset 進んだ所に幅 width の帯を置く（2 枚の三角、巡りは元の三角と同じ）
    private static void AddStrip(List<(int, int, int, float, float, float)> ledger, List<uint> indices, float[] frame,
        (int A, int B, int C) e, float inset, float width, float lift)
    {
        // e runs from A to B and f from A to C. Their cross product has length twice the area,
        // which gives the height below.
        float ex = frame[e.B * 3] - frame[e.A * 3], ey = frame[e.B * 3 + 1] - frame[e.A * 3 + 1], ez = frame[e.B * 3 + 2] - frame[e.A * 3 + 2];
        float fx = frame[e.C * 3] - frame[e.A * 3], fy = frame[e.C * 3 + 1] - frame[e.A * 3 + 1], fz = frame[e.C * 3 + 2] - frame[e.A * 3 + 2];
        float cx = ey * fz - ez * fy, cy = ez * fx - ex * fz, cz = ex * fy - ey * fx;
        float edge = MathF.Sqrt(ex * ex + ey * ey + ez * ez);
        if (edge < 1e-6f) return;
        // 辺から向かいの頂点までの高さ（三角の面積×2 ÷ 辺の長さ）
        float height = MathF.Sqrt(cx * cx + cy * cy + cz * cz) / edge;
        if (height < 1e-6f) return;
        // The fractions toward C are capped at 0.9 and 0.95 so the strip stays inside the
        // triangle. With height 2, inset 0 and width 0.8 they are 0 and 0.4.
        float f0 = MathF.Min(inset / height, 0.9f);
        float f1 = MathF.Min((inset + width) / height, 0.95f);
        // A zero or negative width, or both caps reached by f0, gives no strip.
        if (f1 <= f0) return;
        uint first = (uint)ledger.Count;
        // 点 a + (c - a)·f の重みは a: 1-f, b: 0；点 b + (c - b)·f の重みは a: 0, b: 1-f
        ledger.Add((e.A, e.B, e.C, 1f - f0, 0f, lift));
        ledger.Add((e.A, e.B, e.C, 0f, 1f - f0, lift));
        ledger.Add((e.A, e.B, e.C, 0f, 1f - f1, lift));
        ledger.Add((e.A, e.B, e.C, 1f - f1, 0f, lift));
        // The two strip vertices at f0 and the two at f1 form a quad, split along first to first+2
        // into two triangles.
        indices.AddRange([first, first + 1, first + 2, first, first + 2, first + 3]);
    }

    // 三角の巡りが外向きなら +1、内向きなら -1（形の重心から見て多数の三角が向く側）
    private static float OutwardSign(float[] frame, uint[] tris)
    {
        // The centroid is taken over every frame vertex, including vertices no triangle uses.
        double mx = 0, my = 0, mz = 0;
        int n = frame.Length / 3;
        for (int i = 0; i < n; i++) { mx += frame[i * 3]; my += frame[i * 3 + 1]; mz += frame[i * 3 + 2]; }
        mx /= n; my /= n; mz /= n;
        int outward = 0, inward = 0;
        for (int k = 0; k + 2 < tris.Length; k += 3)
        {
            int a = (int)tris[k] * 3, b = (int)tris[k + 1] * 3, c = (int)tris[k + 2] * 3;
            float bx = frame[b] - frame[a], by = frame[b + 1] - frame[a + 1], bz = frame[b + 2] - frame[a + 2];
            float cx = frame[c] - frame[a], cy = frame[c + 1] - frame[a + 1], cz = frame[c + 2] - frame[a + 2];
            float nx = by * cz - bz * cy, ny = bz * cx - bx * cz, nz = bx * cy - by * cx;
            double ox = (frame[a] + frame[b] + frame[c]) / 3.0 - mx, oy = (frame[a + 1] + frame[b + 1] + frame[c + 1]) / 3.0 - my,
                   oz = (frame[a + 2] + frame[b + 2] + frame[c + 2]) / 3.0 - mz;
            // A face counts as outward when its normal points away from the centroid; a zero dot
            // product counts as outward.
            if (nx * ox + ny * oy + nz * oz >= 0) outward++; else inward++;
        }
        // A tie is treated as outward winding.
        return outward >= inward ? 1f : -1f;
    }
}
