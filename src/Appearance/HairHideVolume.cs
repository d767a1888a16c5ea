/*
 * Uses a hat mesh's rest positions and triangle list to describe the hat's open rim and inner
 * shape, then tests and moves hair points against it. FromOpening finds edges used by only one
 * triangle and counts how many separate rim loops they form. Around the mean x and z of all the
 * hat's vertices, it stores each direction's lowest rim height and mean rim radius. It also builds
 * a grid of crown radii by direction and elevation, measured from a point 3 cm below the lowest
 * rim point. The lookup methods interpolate these tables around the circle. Push picks its rule
 * from the point's height relative to the rim in its direction.
 */
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using NorroRia.Pattern;

namespace NorroRia.Appearance;

/// <summary>
/// 髪の中に差し込んだ帽子について、帽子の中にある髪を隠す／押し込む範囲。
///
/// 帽子の開いた縁（開口）を真上から見た方角ごとに分け、方角ごとに開口の下端の高さと縁の半径を持つ。
/// 判定点は、同じ方角の開口より余白ぶん上にあるかで判定する。
/// 押し込み (mode=push) 時は、方角×仰角ごとの帽子の半径より内側へ髪を縮め入れる。開口より下では縁の半径の内側へ、下へ離れるほど弱めて縮める。
/// </summary>
public sealed class HairHideVolume
{
    /// <summary>
    /// Bin 0 faces +z, 18 faces -x, 36 faces -z and 54 faces +x, following the Atan2(dx, -dz) + π
    /// mapping that every lookup uses.
    /// </summary>
    public const int Bins = 72;        // 真上から見た方角の数
    /// <summary>
    /// Rows run from -30° (row 0) to 90° (row 24), so the top row points straight up.
    /// </summary>
    public const int ElBins = 25;      // 仰角の数（-30° から 5° 刻み）
    public const float ElMinDeg = -30f;
    public const float ElStepDeg = 5f;

    public const float LevelPushCm = 2f;
    /// <summary>
    /// Push uses this at 1.5 cm above the opening to shrink the horizontal limit by 0.6 cm.
    /// </summary>
    public const float LevelInsetPerCm = 0.4f;            // 開口からの高さ 1cm ごとに内側へ寄せる量

    /// <summary>帽子のアイテム id</summary>
    public string ItemId { get; }
    /// <summary>push なら押し込み、それ以外は隠す</summary>
    public string Mode { get; }
    /// <summary>帽子の中心 (x, z)</summary>
    public float CenterX { get; }
    public float CenterZ { get; }
    /// <summary>方角ごとの開口の下端の高さ（72 方角）</summary>
    public float[] OpeningY { get; }
    /// <summary>方角ごとの縁の半径（72 方角）</summary>
    public float[] RimRadius { get; }
    /// <summary>押し込みの中心の高さ（開口の最低点の 3cm 下）</summary>
    public float PushCenterY { get; }
    /// <summary>方角×仰角ごとの帽子の半径（押し込みの中心から）</summary>
    public float[] CrownRadius { get; }
    /// <summary>余白cm</summary>
    public float MarginCm { get; }
    /// <summary>帽子の上端</summary>
    public float TopY { get; }
    public int BoundaryLoops { get; }
    public string Note { get; private set; }

    public float FrontY => OpeningY[36];
    public float BackY => OpeningY[0];
    public float RightY => OpeningY[54];
    public float LeftY => OpeningY[18];

    /// <summary>形状を表す文字列</summary>
    public string Signature { get; }

    HairHideVolume(string itemId, string mode, float cx, float cz, float[] openingY, float[] rimRadius,
        float pushCenterY, float[] crownRadius, float margin, float topY, int loops, string note)
    {
        ItemId = itemId; Mode = mode; CenterX = cx; CenterZ = cz; OpeningY = openingY; RimRadius = rimRadius;
        PushCenterY = pushCenterY; CrownRadius = crownRadius; MarginCm = margin; TopY = topY; BoundaryLoops = loops; Note = note;
        // Opening heights are written at two decimals, and crown radii are added only in push
        // mode, so two hide-mode volumes that differ only in crown shape get equal signatures.
        var sb = new System.Text.StringBuilder($"{itemId}|{mode}|{cx:F3}|{cz:F3}|{margin:F2}|");
        foreach (var v in openingY) sb.Append(v.ToString("F2")).Append(',');
        if (mode == "push") { sb.Append('|'); foreach (var v in crownRadius) sb.Append(v.ToString("F2")).Append(','); }
        Signature = sb.ToString();
    }

    public static HairHideVolume FromOpening(string itemId, Vec3[] rest, uint[] indices, double marginCm, string mode = "under_crown")
    {
        // Corner indices pass through WeldMap before edges are keyed, and the ids it gives also
        // index rest below.
        var weld = RigidModelBuilder.WeldMap(rest);
        var edgeFace = new Dictionary<(uint, uint), int>();
        // A trailing partial triangle is ignored; each unordered edge counts the triangles that
        // use it.
        for (int t = 0; t + 2 < indices.Length; t += 3)
            for (int k = 0; k < 3; k++)
            {
                uint a = (uint)weld[indices[t + k]], b = (uint)weld[indices[t + (k + 1) % 3]];
                var key = a < b ? (a, b) : (b, a);
                edgeFace[key] = edgeFace.GetValueOrDefault(key) + 1;
            }
        // 開口の辺（面が1つだけの辺）
        var openEdges = edgeFace.Where(kv => kv.Value == 1).Select(kv => kv.Key).ToList();
        var rimVerts = new HashSet<uint>();
        foreach (var (a, b) in openEdges) { rimVerts.Add(a); rimVerts.Add(b); }
        // 開口の辺をつないで、縁の輪の数を数える。
        var parent = rimVerts.ToDictionary(v => v, v => v);
        // Union-find with path halving: joining the ends of every open edge leaves one root per
        // connected rim, so two disconnected rims count as 2.
        uint Find(uint v) { while (parent[v] != v) { parent[v] = parent[parent[v]]; v = parent[v]; } return v; }
        foreach (var (a, b) in openEdges) { var ra = Find(a); var rb = Find(b); if (ra != rb) parent[ra] = rb; }
        int loops = rimVerts.Select(Find).Distinct().Count();

        // 頂点の平均を中心にする
        double cx = 0, cz = 0; float topY = float.NegativeInfinity;
        // The centre is the mean of all rest vertices, not just the rim ones; Max(1, …) stops an
        // empty array from dividing by zero.
        foreach (var p in rest) { cx += p.X; cz += p.Z; topY = Math.Max(topY, (float)p.Y); }
        cx /= Math.Max(1, rest.Length); cz /= Math.Max(1, rest.Length);

        var open = new float[Bins]; var has = new bool[Bins];
        var rimSum = new double[Bins]; var rimN = new int[Bins];
        Array.Fill(open, float.PositiveInfinity);
        // Each rim vertex goes to its nearest direction bin; open keeps the lowest height there,
        // and rimSum/rimN average the horizontal distance.
        foreach (uint v in rimVerts)
        {
            var p = rest[v];
            int b = BinOf((float)(p.X - cx), (float)(p.Z - cz));
            open[b] = Math.Min(open[b], (float)p.Y); has[b] = true;
            rimSum[b] += Math.Sqrt((p.X - cx) * (p.X - cx) + (p.Z - cz) * (p.Z - cz)); rimN[b]++;
        }
        // This is reached when no edge has exactly one triangle, for example a closed mesh or an
        // empty index list.
        if (!has.Any(x => x)) throw new System.IO.InvalidDataException("帽子の本体に縁（開口）が無い（閉じた面）");
        // 縁の無い方角は両隣を直線で補間して輪にする。
        var rim = new float[Bins];
        for (int k = 0; k < Bins; k++) if (rimN[k] > 0) rim[k] = (float)(rimSum[k] / rimN[k]);
        for (int k = 0; k < Bins; k++)
        {
            if (has[k]) continue;
            // Walks to the nearest filled bin on each side and weights each by the other side's
            // distance: with a filled bin 1 step left and 3 steps right, the left one gets 3/4.
            // The walks stop because at least one bin is filled.
            int l = k, r = k, dl = 0, dr = 0;
            while (!has[l]) { l = (l - 1 + Bins) % Bins; dl++; }
            while (!has[r]) { r = (r + 1) % Bins; dr++; }
            open[k] = (open[l] * dr + open[r] * dl) / (dl + dr);
            rim[k] = (rim[l] * dr + rim[r] * dl) / (dl + dr);
        }

        // Every rim point is at least 3 cm above this centre, so rim directions always have
        // positive elevation from it.
        float push = open.Min() - 3f;

        // 方角×仰角ごとの半径の平均
        var crown = new float[Bins * ElBins]; var crown2 = new double[Bins * ElBins]; var cnt = new int[Bins * ElBins];
        foreach (var p in rest)
        {
            double dx = p.X - cx, dy = p.Y - push, dz = p.Z - cz;
            double r = Math.Sqrt(dx * dx + dy * dy + dz * dz); if (r < 1e-6) continue;
            // Elevation rounds to the nearest 5° row: 30° gives (30 + 30) / 5 = row 12, and
            // anything below -32.5° is dropped.
            int e = (int)Math.Round((Math.Asin(Math.Clamp(dy / r, -1, 1)) * 180 / Math.PI - ElMinDeg) / ElStepDeg);
            if (e < 0 || e >= ElBins) continue;
            int b = BinOf((float)dx, (float)dz);
            crown2[b * ElBins + e] += r; cnt[b * ElBins + e]++;
        }
        // 点の無い格子は、同じ方角の上下の仰角の半径から補間する。
        for (int b = 0; b < Bins; b++)
        {
            var validElevations = Enumerable.Range(0, ElBins).Where(e => cnt[b * ElBins + e] > 0).ToArray();
            foreach (var v in validElevations) crown[b * ElBins + v] = (float)(crown2[b * ElBins + v] / cnt[b * ElBins + v]);
            for (int e = 0; e < ElBins; e++)
            {
                if (cnt[b * ElBins + e] > 0) crown[b * ElBins + e] = (float)(crown2[b * ElBins + e] / cnt[b * ElBins + e]);
                else if (validElevations.Length > 0)
                {
                    var lower = validElevations.LastOrDefault(i => i < e, -1); var upper = validElevations.FirstOrDefault(i => i > e, -1);
                    crown[b * ElBins + e] = lower < 0 ? crown[b * ElBins + upper] : upper < 0 ? crown[b * ElBins + lower]
                        : crown[b * ElBins + lower] + (crown[b * ElBins + upper] - crown[b * ElBins + lower]) * (e - lower) / (upper - lower);
                }
            }
        }
        for (int e = 0; e < ElBins; e++)
        {
            // Rows at 80°, 85° and 90° take the mean of all positive radii in that row. Near the
            // pole all direction bins meet, and this gives them one shared value.
            if (ElMinDeg + ElStepDeg * e < 80f) continue;  // 真上に近い行
            float s = 0; int c = 0;
            for (int b = 0; b < Bins; b++) if (crown[b * ElBins + e] > 0) { s += crown[b * ElBins + e]; c++; }
            if (c > 0) for (int b = 0; b < Bins; b++) crown[b * ElBins + e] = s / c;  // 全方角の平均にそろえる
        }

        // Note is filled in afterwards because it reads FrontY and the other rim heights from the
        // built volume.
        var vol = new HairHideVolume(itemId, mode, (float)cx, (float)cz, open, rim, push, crown, (float)marginCm, topY, loops, "");
        vol.Note = $"中の髪を{(mode == "push" ? "押し込む" : "消す")}範囲：縁の輪 {loops}・縁の頂点 {rimVerts.Count}・縁の高さ 前 y{vol.FrontY:F1}・右 y{vol.RightY:F1}・後ろ y{vol.BackY:F1}・左 y{vol.LeftY:F1}（最低 y{open.Min():F1}・最高 y{open.Max():F1}）・頂 y{topY:F1}・余白 {marginCm:0.0}cm"
            + (mode == "push" ? $"・縁の半径 {rim.Min():F1}〜{rim.Max():F1}cm" : "");
        return vol;
    }

    /// <summary>押し込みの中心からの向き (dx, dy, dz) での帽子の半径（方角と仰角で補間）</summary>
    public float CrownRadiusAt(float dx, float dy, float dz)
    {
        double r = Math.Sqrt(dx * dx + dy * dy + dz * dz);
        // The fractional row is clamped just under 24 so that e0 + 1 stays a valid row; a
        // zero-length direction counts as straight up.
        double e = Math.Clamp(((r < 1e-6 ? 90 : Math.Asin(Math.Clamp(dy / r, -1, 1)) * 180 / Math.PI) - ElMinDeg) / ElStepDeg, 0, ElBins - 1 - 1e-3);
        int e0 = (int)Math.Floor(e); double wi = e - e0;
        // Bin k is centred at a = k, and A0/A1 wrap around: a = 71.6 blends bin 71 at 0.4 with bin
        // 0 at 0.6.
        double a = (Math.Atan2(dx, -dz) + Math.PI) / (Math.PI * 2) * Bins;
        int a0 = (int)Math.Floor(a); double wa = a - a0;
        int A0 = ((a0 % Bins) + Bins) % Bins, A1 = (((a0 + 1) % Bins) + Bins) % Bins;
        double c0 = CrownRadius[A0 * ElBins + e0] * (1 - wa) + CrownRadius[A1 * ElBins + e0] * wa;
        double c1 = CrownRadius[A0 * ElBins + e0 + 1] * (1 - wa) + CrownRadius[A1 * ElBins + e0 + 1] * wa;
        return (float)(c0 * (1 - wi) + c1 * wi);
    }

    /// <summary>(x, z) の方角の縁の半径（補間）</summary>
    public float RimRadiusAt(float x, float z)
    {
        double a = (Math.Atan2(x - CenterX, -(z - CenterZ)) + Math.PI) / (Math.PI * 2) * Bins;
        int a0 = (int)Math.Floor(a); double w = a - a0;
        return (float)(RimRadius[((a0 % Bins) + Bins) % Bins] * (1 - w) + RimRadius[(((a0 + 1) % Bins) + Bins) % Bins] * w);
    }

    /// <summary>点を帽子の内側へ押し込む。
    /// - 開口より上は帽子の半径より gapCm 内側へなめらかに収める。開口の近くでは横方向にも縁の内側へ寄せる。
    /// - 開口より下は縁の半径の内側へ寄せ、下へ離れるほど弱め、fadeCm より下はそのまま残す。
    /// </summary>
    public Vector3 Push(Vector3 p,
        float gapCm = 0.4f, float softCm = 0.6f, float flare = 0.45f, float collarCm = 1f, float fullCm = 3f, float fadeCm = 7f)
    {
        // Leaves s unchanged up to lim - soft, then eases it toward lim without ever passing it:
        // with lim 10 and soft 0.6, s = 10 becomes about 9.78.
        float Soft(float s, float lim, float soft) => s <= lim - soft ? s : (lim - soft) + soft * (1f - MathF.Exp(-(s - (lim - soft)) / soft));
        Vector3 Push3D(Vector3 p0)
        {
            var D = new Vector3(p0.X - CenterX, p0.Y - PushCenterY, p0.Z - CenterZ);
            float r = D.Length(); if (r < 1e-5f) return p0;
            float limit = CrownRadiusAt(D.X, D.Y, D.Z) - gapCm;
            float r2 = Soft(r, limit, softCm);
            return r2 == r ? p0 : new Vector3(CenterX, PushCenterY, CenterZ) + D * (r2 / r);
        }
        float h = HeightAboveOpening(p);
        if (h <= -fadeCm) return p;
        if (h >= 0f)
        {
            var pushed = Push3D(p);
            if (!LevelPushOn || h >= 4f) return pushed;
            var e = new Vector2(p.X - CenterX, p.Z - CenterZ); float re = e.Length();
            float widthLimit = CrownHorizontalRadiusAt(p.X, p.Y, p.Z);
            if (re < 1e-5f || float.IsNaN(widthLimit))
                return pushed;
            // Takes the tighter of the crown width at this height and the rim radius, then
            // subtracts gap and 0.4 cm per cm of height: rim 9, width 10, h = 1 gives 8.2.
            float insetLimit = Math.Min(widthLimit, RimRadiusAt(p.X, p.Z)) - gapCm - LevelInsetPerCm * h;
            float r2 = Soft(re, insetLimit, softCm);
            var levelled = Push3D(r2 == re ? p : new Vector3(CenterX + e.X * (r2 / re), p.Y, CenterZ + e.Y * (r2 / re)));
            if (h <= 2f) return levelled;
            // Between 2 and 4 cm the result moves from the levelled point to the radial one by
            // smoothstep; h = 3 gives an even mix.
            float u = (h - 2f) / 2f; u = u * u * (3f - 2f * u);
            return Vector3.Lerp(levelled, pushed, u);
        }
        float di = -h;
        // Strength stays 1 down to fullCm below the rim, then falls linearly to 0 at fadeCm and is
        // smoothstepped; di = 5 with the defaults gives 0.5.
        float a = di <= fullCm ? 1f : (1f - (di - fullCm) / (fadeCm - fullCm)); a = a * a * (3f - 2f * a);
        var off = new Vector2(p.X - CenterX, p.Z - CenterZ); float ro = off.Length();
        if (ro < 1e-5f) return p;
        // The limit widens by flare per cm beyond collarCm: di = 5 adds 0.45 × 4 = 1.8 cm.
        float limit = RimRadiusAt(p.X, p.Z) - gapCm + flare * Math.Max(0, di - collarCm);
        float r = Soft(ro, limit, softCm);
        float b = ro + a * (r - ro);
        if (b == ro) return p;
        return new Vector3(CenterX + off.X * (b / ro), p.Y, CenterZ + off.Y * (b / ro));
    }

    /// <summary>
    /// Stays on unless the variable is exactly "0", and is read again on every call.
    /// </summary>
    public static bool LevelPushOn => Environment.GetEnvironmentVariable("ATOI_HAT_PUSH_FIX") != "0";
    /// <summary>
    /// Bisects over elevation for the crown point in this direction whose height above PushCenterY
    /// matches y, and returns its horizontal distance from the centre.
    /// </summary>
    public float CrownHorizontalRadiusAt(float x, float y, float z)
    {
        float sa = (float)Math.Sin(Math.Atan2(x - CenterX, -(z - CenterZ))), ca = (float)Math.Cos(Math.Atan2(x - CenterX, -(z - CenterZ)));
        float target = y - PushCenterY;
        double lo = ElMinDeg, hi = ElMinDeg + ElStepDeg * (ElBins - 1);
        (float R, float X, float Y) Sample(double elDeg)
        {
            double rad = elDeg * Math.PI / 180; float cel = (float)Math.Cos(rad), sel = (float)Math.Sin(rad);
            float R = CrownRadiusAt(cel * sa, sel, -cel * ca);
            return (R, R * cel, R * sel);
        }
        // Returns NaN when even the 90° sample lies below the target, and the -30° width when the
        // target lies below the lowest row.
        if (Sample(hi).Y < target) return float.NaN;
        if (Sample(lo).Y > target) return Sample(lo).X;
        // Assumes sample height rises with elevation; 24 halvings of 120° leave an error under
        // 0.00001°.
        for (int i = 0; i < 24; i++) { double m = (lo + hi) / 2; if (Sample(m).Y < target) lo = m; else hi = m; }
        return Sample((lo + hi) / 2).X;
    }

    /// <summary>
    /// Adding 0.5 before Floor rounds to the nearest bin, and the double modulo sends a = 71.6 to
    /// bin 0.
    /// </summary>
    static int BinOf(float dx, float dz) => ((int)Math.Floor((Math.Atan2(dx, -dz) + Math.PI) / (Math.PI * 2) * Bins + 0.5) % Bins + Bins) % Bins;

    /// <summary>(x, z) の方角の開口の下端の高さ（補間）</summary>
    public float OpeningYAt(float x, float z)
    {
        double a = (Math.Atan2(x - CenterX, -(z - CenterZ)) + Math.PI) / (Math.PI * 2) * Bins;
        int a0 = (int)Math.Floor(a), a1 = a0 + 1;
        double w = a - a0;
        return (float)(OpeningY[((a0 % Bins) + Bins) % Bins] * (1 - w) + OpeningY[((a1 % Bins) + Bins) % Bins] * w);
    }

    /// <summary>同じ方角の開口より余白ぶん下の高さより上にあれば true
    /// </summary>
    public bool Contains(Vector3 p) => p.Y > OpeningYAt(p.X, p.Z) - MarginCm;

    /// <summary>
    /// Negative below the rim in that direction; Push uses the sign to choose its rule.
    /// </summary>
    public float HeightAboveOpening(Vector3 p) => p.Y - OpeningYAt(p.X, p.Z);
}
