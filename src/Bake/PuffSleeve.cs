/*
 * Computes puffed-sleeve vertex positions from an underlying cloth mesh. Each grid vertex is
 * rebuilt as a weighted sum of three cloth vertices and then pushed away from an axis, which runs
 * from the seam-ring centroid to the cuff-ring centroid, by a bulge that rises and falls along the
 * sleeve and thins toward theta = π. Fit picks the nearest arm mesh, calls Place to get bulged and
 * unbulged rest positions, and blends cloth skinning weights into four bone slots per vertex. The
 * remaining methods read a position buffer in which the sleeve starts at vertex First: ArmAngleDeg
 * and RadialDirs derive an axis from the first and last rows, FoldDiagnose reports sharp bends
 * between neighbouring quad faces, and GuardFolds pulls such vertices halfway back toward a
 * reference pose over several rounds. The tunable ratios are read once from environment variables
 * when the type initialises, and fall back to their defaults if parsing fails.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;

namespace NorroRia.Bake;

/**
 * パフスリーブに放射方向のふくらみを乗せる１頂点限りのモデル。
 *
 * 【前提】
 *  襟ぐりは '+Y を向く（[[memory/feedback_neckline_geometry]] ）。
 *  袖の数え方は LayeredMasks.SleeveCodeOf の袖口起点（[[memory/feedback_sleeve_code_is_cuff_base]] ）。
 *
 * 考え方は「丸い穴をあけて口を重ねる」に近い。
 *  布に『肘から袖口までの筒』を貼る（型紙どおり。def は切れ目なしの閉じた輪で、
 *  袖ぐり・袖口の前後左右を同じ長さに作ったもの。どこかを伸ばしたわけではない。
 *  UV は v=0 が袖口、v=1 が袖ぐり、u が 1 周ぶん。PuffSleeveShape.Flatten）。
 *  そのうえで、袖口から t=0.88 までを放射状に膨らませ、袖口・袖ぐりは外形に一致させる。
 *
 *  つなぎ目：素の布の三角形の隙間は裏返さない（強制 ¬）。継ぎ目どうしは 1 本の穴に寄せる。
 *
 *  袖下は壊さない（明白な禁止）。伸ばすのは ±（放射方向）。
 *  軸・肘ねじれ・圧反復・肘→袖口の肩ベース→袖ぐり→袖口周回近接は全頂点で常時回す。
 *  腕は「観察にだけ」使う。bake の後段が握る n64.pos[slot] には一度も書かない
 *  （名前は言わないが、その後段に渡すと案下が消えうせる）。
 *  袖口周回近接：袖口周回の全頂点を対象に、腕 1 体ぶんの放射べクトル相当だけ離す
 *  （＝ 膨らみの太さ分。過不足なく膨らませる）。
 *  B0 保持：袖口周回の全辺を RestLength のまま保つ（α は現状維持）。
 *  近接が NormalToTop の仕向け先になる日に壊れないように。
 */
public sealed partial class PuffSleeve
{
    // 差し込み位置（肩ベースから)。
    // headSleeveId は bake メタの眼で被り袖と確定した id（faceTex の A/G は顔細検）。
    public const int CodeBase = 400;

    /** この t から袖口にしては布が前へ出る。ここから膨らませる。 */
    public const float BandStart = 0.88f;

    /// <summary>Puff under-ratio. Env: ATOI_PUFF_UNDER. Default 0.15.</summary>
    public static readonly float UnderRatio =
        float.TryParse(System.Environment.GetEnvironmentVariable("ATOI_PUFF_UNDER"),
            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var _ur) ? _ur : 0.15f;

    /// <summary>Puff sleeve height. Env: ATOI_PUFF_LEN. Default 0.72.</summary>
    public static readonly float LengthRatio =
        float.TryParse(System.Environment.GetEnvironmentVariable("ATOI_PUFF_LEN"),
            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var _lr) ? _lr : 0.72f;

    /// <summary>Cuff pop-over ease. In cm. Env: ATOI_PUFF_EASE. Default 0.8.</summary>
    public static readonly float CuffEaseCm =
        float.TryParse(System.Environment.GetEnvironmentVariable("ATOI_PUFF_EASE"),
            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var _ec) ? _ec : 0.8f;

    /**
     * 顔へめくれて返ってくる袖口を、二重部位だけでなく 単層の下端でも袖口へ戻す・名前は言わない。
     *
     * 想い先：この下端でしか見えないもの。
     *
     */
    public static readonly float LipCm =
        float.TryParse(System.Environment.GetEnvironmentVariable("ATOI_PUFF_LIP"),
            System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var _lp) ? _lp : 0.6f;

    /// <summary>
    /// Per grid vertex, three cloth vertex indices and their weights; Place, Fit and MaxSeamGapCm
    /// sum cloth positions with these, and the constructor sizes them to n entries.
    /// </summary>
    private readonly int[] _ta, _tb, _tc;
    private readonly float[] _wa, _wb, _wc;
    /// <summary>
    /// Angle per column that scales the bulge in Place: cos(theta) = 1 gives the full bulge and
    /// cos(theta) = -1 gives UnderRatio of it.
    /// </summary>
    private readonly float[] _theta;
    /// <summary>
    /// Cloth vertex indices whose centroids become the axis origin (seam) and the axis end (cuff)
    /// in Axis; Fit also uses the cuff centroid to choose an arm.
    /// </summary>
    private readonly int[] _seam;   // 肩ベースの縁（codeとして年齢にきく添字の列）
    private readonly int[] _cuff;   // 袖口の縁

    public int Code { get; }
    public string Name { get; }
    public int First { get; }
    public int Rows { get; }      // 0=袖口 … Rows-1=袖ぐり
    public int Cols { get; }

    /** 放射方向に膨らませる格子の頂点数（Rows*Cols）。第二部位の裏の点もここには数えない。 */
    public int GridCount => Rows * Cols;

    /** 格子の点に、下端だけの袖口の点（Cols 個。LipCm が 0 のときは無し）を足した数。 */
    public int VertexCount => Rows * Cols + (LipCm > 0f ? Cols : 0);
    /** 下端だけの袖口の点を v が指しているか。 */
    public bool IsLip(int v) => LipCm > 0f && v >= First + Rows * Cols && v < First + VertexCount;

    /// <summary>Resolved sleeve length in cm.</summary>
    public float LengthCm { get; private set; }
    /// <summary>
    /// Place adds GapCm to every grid vertex's outward offset and adds PuffCm scaled by Shape and
    /// the column factor on top; e.g. GapCm 0.5, PuffCm 3, s = 1 and under = 1 give 3.5 cm.
    /// </summary>
    public float PuffCm { get; }
    public float GapCm { get; }

    public uint[] Triangles { get; private set; } = System.Array.Empty<uint>();
    public float[] Uv { get; private set; } = System.Array.Empty<float>();
    public float TilesU { get; private set; } = 1f;
    public string Note { get; private set; } = "";
    /// <summary>
    /// Covers both grid and lip vertices, i.e. the half-open range from First to First +
    /// VertexCount.
    /// </summary>
    public bool Contains(int v) { return v >= First && v < First + VertexCount; }

    public float ThetaOf(int col) { return _theta[col]; }
    public IReadOnlyList<int> SeamVertices => _seam;

    /// <summary>
    /// Allocates the weight tables with n entries and theta with cols entries, and keeps the given
    /// seam and cuff arrays by reference rather than copying them.
    /// </summary>
    private PuffSleeve(int code, string name, int first, int rows, int cols,
        float puffCm, float gapCm, int n, int[] seam, int[] cuff)
    {
        Code = code; Name = name; First = first; Rows = rows; Cols = cols;
        PuffCm = puffCm; GapCm = gapCm;
        _ta = new int[n]; _tb = new int[n]; _tc = new int[n];
        _wa = new float[n]; _wb = new float[n]; _wc = new float[n];
        _theta = new float[cols]; _seam = seam; _cuff = cuff;
    }

    /** 袖口からの道のり 0..1 から、放射方向の相対的な太さ（0..1）へ。帯の外では 0。 */
    private static float Shape(float t)
    {
        // Outside the open range (0, BandStart) the bulge is zero, so row t = 0 and every row from
        // 0.88 up get no puff; inside, sin(π·(t/0.88)^0.8) peaks near t ≈ 0.37, and t = 0.44 gives
        // x^0.8 ≈ 0.574 and sin ≈ 0.97.
        if (t <= 0f || t >= BandStart) return 0f;
        // 袖口から始めて袖口できれいに 0 に戻る半楕円）。
        return MathF.Sin(MathF.PI * MathF.Pow(t / BandStart, 0.8f));
    }

    /// <summary>
    /// The origin is the seam-ring centroid and the direction is the normalised cuff centroid minus
    /// origin; both rings must be non-empty, since their lengths divide the sums.
    /// </summary>
    private void Axis(float[] p, out float ox, out float oy, out float oz,
        out float ax, out float ay, out float az, out float e1x, out float e1y, out float e1z, out float e2x, out float e2y, out float e2z)
    {
        ox = oy = oz = 0f;
        foreach (var i in _seam) { ox += p[i * 3]; oy += p[i * 3 + 1]; oz += p[i * 3 + 2]; }
        ox /= _seam.Length; oy /= _seam.Length; oz /= _seam.Length;

        float cx = 0f, cy = 0f, cz = 0f;
        foreach (var i in _cuff) { cx += p[i * 3]; cy += p[i * 3 + 1]; cz += p[i * 3 + 2]; }
        cx /= _cuff.Length; cy /= _cuff.Length; cz /= _cuff.Length;

        ax = cx - ox; ay = cy - oy; az = cz - oz;
        float al = MathF.Sqrt(ax * ax + ay * ay + az * az);
        ax /= al; ay /= al; az /= al;

        // e1 is world +Y with its component along the axis removed, then normalised.
        e1x = -ay * ax; e1y = 1f - ay * ay; e1z = -ay * az;
        float el = MathF.Sqrt(e1x * e1x + e1y * e1y + e1z * e1z);
        e1x /= el; e1y /= el; e1z /= el;
        // e2 = a × e1, completing a right-handed frame with the axis.
        e2x = ay * e1z - az * e1y; e2y = az * e1x - ax * e1z; e2z = ax * e1y - ay * e1x;
    }

    /** 袖の点の置き場（task 3 引数）。dstOffset の空間、arm_mesh の 3 点値。任意・ atoi は渡さない（案下）。 */
    /**
     * @param arm 袖口から肩ベースまでの筒を着せるときに観察するものだけ・bake の後段には渡さない（案下）。
     *             袖口周回の各頂点は、腕上の点がまたがっている角で載せる（無方向＝シャツと編たち）。
     */
    public float Place(float[] cloth, float[] dst, int dstOffset, float[] arm = null, float[] baseDst = null)
    {
        Axis(cloth, out var ox, out var oy, out var oz,
            out var ax, out var ay, out var az, out var e1x, out var e1y, out var e1z, out var e2x, out var e2y, out var e2z);

        // With no arm, an is zero and the cuff-proximity pull below never runs.
        int an = arm == null ? 0 : arm.Length / 3;
        var aLen = new float[an]; var aR = new float[an];
        var rdx = new float[an]; var rdy = new float[an]; var rdz = new float[an];
        for (int k = 0; k < an; k++)
        {
            // Each arm point becomes a height along the axis (aLen), a radial distance (aR) and a
            // unit radial direction; points within 1e-5 of the axis keep a zero direction.
            float dx = arm[k * 3] - ox, dy = arm[k * 3 + 1] - oy, dz = arm[k * 3 + 2] - oz;
            float l = dx * ax + dy * ay + dz * az;
            float rx = dx - ax * l, ry = dy - ay * l, rz = dz - az * l;
            float rl = MathF.Sqrt(rx * rx + ry * ry + rz * rz);
            aLen[k] = l; aR[k] = rl;
            if (rl > 1e-5f) { rdx[k] = rx / rl; rdy[k] = ry / rl; rdz[k] = rz / rl; }
        }
        // Largest inward pull applied to any vertex; Place returns it and Fit stores it as
        // LastGatherCm.
        float maxCuffLift = 0f;

        // 膨らみは頂点ごとに軸から放射方向へ張り出す。
        // 法線を常に軸へ向けていると、袖山の歪みが強い帯だけ外周のシワが軸点へ向けて畳まれ、
        // かえって布の折り込みが深く刻まれていた（半径 14cm でこれを欠くとき線立ちが消えた）。
        // 放射向きはロストと同じ角の方向を使う。袖山の径方向の点は横向き、
        // 袖口周回の点だけ上向きなので、袖ぐり側で上、袖口側で横になる（フレーミング中）。
        for (int r = 0; r < Rows; r++)
        {
            // t runs from 0 at row 0 to 1 at row Rows-1; Rows must be at least 2, since Rows-1 is
            // the divisor.
            float t = (float)r / (Rows - 1);
            float s = Shape(t);
            // cuffShift is 0 up to t = 0.45 and then smoothsteps to 1 at t = 1; e.g. t = 0.56
            // gives linear 0.2, smoothed to 0.04·2.6 = 0.104.
            float cuffShift = t <= 0.45f ? 0f : t >= 1f ? 1f : (t - 0.45f) / 0.55f;
            cuffShift = cuffShift * cuffShift * (3f - 2f * cuffShift);   // 滑らかに

            for (int c = 0; c < Cols; c++)
            {
                // Grid index i selects the weight-table entries and also the vertex offset inside
                // dst.
                int i = r * Cols + c;
                float ux = 0, uy = 0, uz = 0;
                // The base position is the three cloth vertices summed with their weights.
                Acc(cloth, _ta[i], _wa[i], ref ux, ref uy, ref uz);
                Acc(cloth, _tb[i], _wb[i], ref ux, ref uy, ref uz);
                Acc(cloth, _tc[i], _wc[i], ref ux, ref uy, ref uz);

                // 放射軸に対して増せん・ロストの計算はそのまま
                float rxv = ux - ox, rv = uy - oy, rzv = uz - oz;
                // l1 is the height along the axis; removing it leaves the radial vector, whose
                // length rl is the distance from the axis.
                float l1 = rxv * ax + rv * ay + rzv * az;
                float rr0x = rxv - ax * l1, rr0y = rv - ay * l1, rr0z = rzv - az * l1;
                float rl = MathF.Sqrt(rr0x * rr0x + rr0y * rr0y + rr0z * rr0z);
                // A vertex on the axis gets a zero direction, so neither the pull nor the bulge
                // moves it.
                if (rl > 1e-5f)  // 軸上なら動かさない
                {
                    rr0x /= rl; rr0y /= rl; rr0z /= rl;
                }
                else { rr0x = rr0y = rr0z = 0f; }
                float rrx = rr0x, rry = rr0y, rrz = rr0z;

                // 袖口周回近接【（86）】
                // 袖口周回の頂点を対象に。腕 1 体ぶんの放射べクトル相当だけ離す
                // ＝膨らみの太さ：過不足なく膨らませる）。
                // 腕上の点は両軸・各高さ・肩ベースの内角の点を数える（係数 0.08 で穏やかに）。
                // 腕の袖山の帯そのものは、高さの隔たりは素の頂点の布筋に依いので
                // 素の布も受けなければならない（肩ベースの覆いの限り。既存の渡し ⑥ に重ねて）。
                // 高さ隔たりと、その高さの中の最遠の放射べクトル（円周上の値）で比べる。
                float pushAmt = 0f;
                // Only rows past t = 0.45, with an arm and a nonzero radius, are pulled toward the
                // arm.
                if (an > 0 && cuffShift > 0f && rl > 1e-5f)
                {
                    float best = 0f, bestLen = 0f;
                    for (int k = 0; k < an; k++)
                    {
                        // Arm points more than 1.5 along the axis from this vertex's height are
                        // ignored; bestLen is the widest remaining radius, and best is the widest
                        // among points whose direction lies within about 25.8° (dot ≥ 0.9).
                        if (MathF.Abs(aLen[k] - l1) > 1.5f) continue;
                        bestLen = MathF.Max(bestLen, aR[k]);
                        if (rdx[k] * rr0x + rdy[k] * rr0y + rdz[k] * rr0z >= 0.9f) best = MathF.Max(best, aR[k]);
                    }
                    // If no arm point lies in that direction, the widest radius at this height is
                    // used instead.
                    if (best <= 0f) best = bestLen;
                    if (best > 0f)
                    {
                        // The vertex is pulled inward only by the part of its radius beyond arm
                        // radius plus CuffEaseCm, scaled by cuffShift; e.g. rl 6, best 4, ease 0.8
                        // and cuffShift 0.5 give (6 - 4.8)·0.5 = 0.6.
                        float limit = best + CuffEaseCm;
                        if (rl > limit) { float p = cuffShift * (rl - limit); ux -= rr0x * p; uy -= rr0y * p; uz -= rr0z * p; pushAmt = MathF.Max(pushAmt, p); }
                    }
                }

                // 実際の効き（当面）。 maxgap 探査（被せ観察）につかめるよう観察のために保持する。
                maxCuffLift = MathF.Max(maxCuffLift, pushAmt);

                // 太さ（先頭にましょう）。
                // 増せんは「袖山の姿」なので、折り返しの 2 枚目では外されなくならない。
                float under = UnderRatio + (1f - UnderRatio) * (0.5f + 0.5f * MathF.Cos(_theta[c]));
                // under is 1 at theta = 0 and UnderRatio at theta = π (0.15 by default), so gap
                // spans GapCm to GapCm + PuffCm·s; e.g. theta = π/2 gives under 0.575.
                float gap = GapCm + PuffCm * s * under;

                // The bulge is added along the radial direction measured before the pull, so the
                // pull moves the base point but not the direction.
                int dst0 = dstOffset + i * 3;
                dst[dst0] = ux + rrx * gap;
                dst[dst0 + 1] = uy + rry * gap;
                dst[dst0 + 2] = uz + rrz * gap;

                // baseDst receives the pulled base point without the bulge, indexed from zero
                // regardless of dstOffset.
                if (baseDst != null)                       // 肩ベースの形に合う詞
                { baseDst[i * 3] = ux; baseDst[i * 3 + 1] = uy; baseDst[i * 3 + 2] = uz; }  // 肩ベースの形に合う語
                // 顔へめくれて返ってくる下端も袖口へ戻す（C 案・下端のこの列に限る）。
                // 少シェイド下端にもこの列の点だけ残す。ここは増すせん の対象ではない。
                if (r == 0 && LipCm > 0f)
                {
                    // Lip vertices sit after the grid, one per column; they are filled from row 0
                    // and placed LipCm toward the axis from the base point.
                    int lo = dstOffset + (Rows * Cols + c) * 3;
                    dst[lo] = ux - rrx * LipCm; dst[lo + 1] = uy - rry * LipCm; dst[lo + 2] = uz - rrz * LipCm;
                    if (baseDst != null)
                    { int bi = (Rows * Cols + c) * 3; baseDst[bi] = ux; baseDst[bi + 1] = uy; baseDst[bi + 2] = uz; }
                }
            }
        }
        // Zero when no vertex was pulled, including every call without an arm.
        return maxCuffLift;
    }

    /// <summary>
    /// Adds w times vertex v's position to the running sum.
    /// </summary>
    private static void Acc(float[] p, int v, float w, ref float x, ref float y, ref float z)
    { x += p[v * 3] * w; y += p[v * 3 + 1] * w; z += p[v * 3 + 2] * w; }

    /// <summary>
    /// Set by Fit from Place's return value: the largest cuff pull in the most recent fit.
    /// </summary>
    public float LastGatherCm { get; private set; }

    /// <summary>袖口周回から見た上腕角（度）: 袖口 → 袖ぐり(t=1) の角度（(90)(94)）。
    /// 真横に腕＝時計回りなら ~90/袖ぐり直下→袖口が真下＝時計回りなら ~180/袖口が対辺＝時計回りなら ~0。
    /// 資産側の角は 0/180 が対辺で識別できないため、記録見えを資産側の対応頼りにするのを避ける。</summary>
    public float ArmAngleDeg(float[] pos)
    {
        // Row 0 and row Rows-1 are summed without dividing; the sums are Cols times the centroids,
        // and that factor cancels after normalising.
        float sx = 0, sy = 0, sz = 0, ex = 0, ey = 0, ez = 0;
        for (int c = 0; c < Cols; c++)
        {
            int p0 = (First + (0) * Cols + c) * 3;
            int p1 = (First + (Rows - 1) * Cols + c) * 3;
            sx += pos[p0]; sy += pos[p0 + 1]; sz += pos[p0 + 2];
            ex += pos[p1]; ey += pos[p1 + 1]; ez += pos[p1 + 2];
        }
        float dx = ex - sx, dy = ey - sy, dz = ez - sz;
        float l = MathF.Sqrt(dx * dx + dy * dy + dz * dz);
        // Returns 0 when the two row centroids coincide.
        if (l < 1e-6f) return 0f;
        // Angle between the row-0-to-last-row direction and world -Y: straight down gives 0°,
        // horizontal 90° and straight up 180°.
        return MathF.Acos(System.Math.Clamp(-dy / l, -1f, 1f)) * 180f / MathF.PI;
    }

    /**
     * 適合の結果を作る。
     * arms には atoi_parts_emit 経由の多体 arm_mesh[] を渡す（bake の後段には渡さない・案下）。
     */
    public sealed record Fitted(int First, int Count, float[] Rest, int[] Idx, float[] W, float[] RestBase);

    public Fitted Fit(float[] cloth, int[] idx, float[] w, IReadOnlyList<float[]> arms = null)
    {
        // いまの平滑偏心（半径 3.38cm）では、素の布の袖口より内側で腕へ最も近い点は
        // いずれも表面から 7cm 以上外側で、押しのちょうど向こう側で初めて載った（計器ログ：
        // atoi_place_puff_sleeve maxgap=3.4。使う腕分は詳しく工房人）。
        // それを所下量（3.38=1024/304）だけ膨らませると、表面から 0.3cm の位置に部
        // どめが残る（C 架・押しの向こう側ではなく押と同じ効き）。
        // 偏心は跋さ・袖の太さから出るもので bake 系には触れない。
        float[] pickArm = null;
        // Chooses the arm whose point centroid is nearest, by squared distance, to the cuff-ring
        // centroid; empty arms are skipped, and if none is chosen Place runs without the pull.
        if (arms != null && arms.Count > 0)
        {
            // 肩ベースの中央から一番近い体の腕を使う（探査で見つけた fold の修正を援う。膨らと迸りの目安の算定で）。
            float bx = 0f, by = 0f, bz = 0f;
            foreach (int c in _cuff) { bx += cloth[c * 3]; by += cloth[c * 3 + 1]; bz += cloth[c * 3 + 2]; }
            bx /= _cuff.Length; by /= _cuff.Length; bz /= _cuff.Length;
            float best = float.MaxValue;
            foreach (var a in arms)
            {
                int an = a.Length / 3;
                if (an == 0) continue;
                float cx = 0, cy = 0, cz = 0;
                for (int k = 0; k < an; k++) { cx += a[k * 3]; cy += a[k * 3 + 1]; cz += a[k * 3 + 2]; }
                cx = cx / an - bx; cy = cy / an - by; cz = cz / an - bz;
                float d = cx * cx + cy * cy + cz * cz;
                if (d < best) { best = d; pickArm = a; }
            }
        }
        // 2 部位の裏の点の静止位置（第一部位の値から始め、覆いをかけないとき第一部位の値に合わせる）。
        var rest = new float[VertexCount * 3];
        // rest gets the bulged positions and restBase the same vertices before the bulge; both
        // hold grid vertices and then lip vertices, starting at index 0.
        var restBase = new float[VertexCount * 3];
        LastGatherCm = Place(cloth, rest, 0, pickArm, restBase);
        // Four bone slots per vertex, matching the stride-4 idx and w arrays that Add reads.
        var ridx = new int[VertexCount * 4];
        var rw = new float[VertexCount * 4];
        var acc = new Dictionary<int, float>();
        void Add(int slot, float k)
        {
            // Zero or negative cloth weights and bone weights are skipped, so each bone's total is
            // the sum of bone weight times cloth-vertex weight.
            if (k <= 0f) return;
            for (int j = 0; j < 4; j++)
            {
                float ww = w[slot * 4 + j];
                if (ww <= 0f) continue;
                int id = idx[slot * 4 + j];
                // A bone reached through several cloth vertices accumulates into one total.
                acc[id] = (acc.TryGetValue(id, out var a) ? a : 0f) + ww * k;
            }
        }
        // Runs over VertexCount, so lip vertices read weight-table entries past GridCount.
        for (int v = 0; v < VertexCount; v++)
        {
            acc.Clear();
            Add(_ta[v], _wa[v]); Add(_tb[v], _wb[v]); Add(_tc[v], _wc[v]);
            // 三角は描画の点数だけで描かれるので、飽和した頂点を要素数の少ない腹へ渡さない。
            var top = acc.OrderByDescending(kv => kv.Value).ThenBy(kv => kv.Key).Take(4).ToArray();
            // Keeps the four largest totals, ties broken by the lower bone id, and renormalises
            // them to sum to 1; e.g. 0.6, 0.3 and 0.3 become 0.5, 0.25 and 0.25, and unused slots
            // stay at id 0 with weight 0.
            float sum = 0f; foreach (var kv in top) sum += kv.Value;
            for (int j = 0; j < top.Length; j++)
            { ridx[v * 4 + j] = top[j].Key; rw[v * 4 + j] = top[j].Value / sum; }
        }
        return new Fitted(First, VertexCount, rest, ridx, rw, restBase);
    }

    /// <summary>
    /// 最終行の輪と、輪の各点のひとつ手前の行の点。
    /// </summary>
    public (int[] Ring, int[][] Hops) CuffLoop()
    {
        // The ring is row Rows-1 and each hop is the vertex in the same column one row lower;
        // indices are absolute, and Rows must be at least 2.
        var ring = new int[Cols];
        var hops = new int[Cols][];
        for (int c = 0; c < Cols; c++)
        {
            ring[c] = First + (Rows - 1) * Cols + c;
            hops[c] = new[] { First + (Rows - 2) * Cols + c };
        }
        return (ring, hops);
    }

    /// <summary>肩ベースの左端から右端までの値の距離の最値（cm）。つなぎ目がどれだけ開くか。</summary>
    public float MaxSeamGapCm(float[] pos)
    {
        // For each column c, compares vertex First + c with the weighted sum from table entry c,
        // both read from pos; pos must therefore hold the cloth vertices the tables index as well
        // as the sleeve.
        float worst = 0f;
        for (int c = 0; c < Cols; c++)
        {
            float x = 0, y = 0, z = 0;
            Acc(pos, _ta[c], _wa[c], ref x, ref y, ref z);
            Acc(pos, _tb[c], _wb[c], ref x, ref y, ref z);
            Acc(pos, _tc[c], _wc[c], ref x, ref y, ref z);
            int p = (First + c) * 3;
            float dx = pos[p] - x, dy = pos[p + 1] - y, dz = pos[p + 2] - z;
            worst = MathF.Max(worst, MathF.Sqrt(dx * dx + dy * dy + dz * dz));
        }
        return worst;
    }

    /** いまの値から放射方向に写す。絵の外は 0（Shape と同じ止め方）。attr_mux に渡す写し先。 */
    public void RadialDirs(float[] pos, Vector3[] dst, int dstOffset)
    {
        // 放射軸に対しての方向を求める。
        // Place と同じ放射軸（袖口の重心と肩ベースの重心から）で求める。
        // 増せんの v の符号は「袖口側＝-1／別＝+1」で、Place では
        // 袖口側だけ引く下に折り返している。こちらは向きだけなので絶対値で写す。
        float sx = 0, sy = 0, sz = 0, ex = 0, ey = 0, ez = 0;
        // The axis runs from the row-0 centroid to the row Rows-1 centroid, both averaged over
        // Cols.
        for (int c = 0; c < Cols; c++)
        {
            int p0 = (First + c) * 3;
            int p1 = (First + (Rows - 1) * Cols + c) * 3;
            sx += pos[p0]; sy += pos[p0 + 1]; sz += pos[p0 + 2];
            ex += pos[p1]; ey += pos[p1 + 1]; ez += pos[p1 + 2];
        }
        sx /= Cols; sy /= Cols; sz /= Cols;
        ex /= Cols; ey /= Cols; ez /= Cols;
        float ax = ex - sx, ay = ey - sy, az = ez - sz;
        float l = MathF.Sqrt(ax * ax + ay * ay + az * az);
        // With a degenerate axis, every sleeve slot gets zero.
        if (l < 1e-6f) { for (int k = 0; k < VertexCount; k++) dst[dstOffset + k] = Vector3.Zero; return; }
        ax /= l; ay /= l; az /= l;

        for (int r = 0; r < VertexCount; r++)
        {
            // Row 0 and the lip vertices get zero; every other grid vertex gets its unit direction
            // away from the axis, one Vector3 per vertex from dstOffset.
            if (r < Cols || r >= Rows * Cols) { dst[dstOffset + r] = Vector3.Zero; continue; }
            int pi = (First + r) * 3;
            // The offset is measured from the row-0 centroid, and its axial part is then removed.
            float rx = pos[pi] - sx, ry = pos[pi + 1] - sy, rz = pos[pi + 2] - sz;
            // 放射軸に垂直な方向（実値の接続）。軸上なら動かさない。
            float rl = rx * ax + ry * ay + rz * az;
            float dx = rx - ax * rl, dy = ry - ay * rl, dz = rz - az * rl;
            float dl = MathF.Sqrt(dx * dx + dy * dy + dz * dz);
            dst[dstOffset + r] = dl > 1e-5f ? new Vector3(dx / dl, dy / dl, dz / dl) : Vector3.Zero;
        }
    }

    // ---------- 面の畳みの診断 ----------

    /// <summary>
    /// 袖の格子の面法線の十万を、放射方向と同じ範囲・穴を開ける以前の姿で集める。
    /// 畳みの疑いは、ここに寄る丸び。継ぎ目・袖下の丸びはパフの流れからず平らで、折りだけが上がる
    /// （ls_sleeve_smooth の診断。同じ面法線の十万が同じ語話）。
    /// </summary>
    public (int over, float maxdeg, string @where)
        FoldDiagnose(float[] pos, float limitDeg = 60f, bool[] pushed = null, int pushedBase = 0,
            System.Func<int, bool> visible = null, List<string> list = null)
    {
        // One normal per quad spanning rows r and r+1 and columns c and c+1 (wrapping at Cols),
        // from the cross product of its diagonals; a degenerate quad keeps a zero normal, which
        // dots to 0 and so reads as 90°.
        int R = Rows, C = Cols;
        var nx = new float[(R - 1) * C]; var ny = new float[(R - 1) * C]; var nz = new float[(R - 1) * C];
        for (int r = 0; r + 1 < R; r++)
            for (int c = 0; c < C; c++)
            {
                int c1 = (c + 1) % C;
                int p00 = (First + r * C + c) * 3, p01 = (First + r * C + c1) * 3;
                int p10 = (First + (r + 1) * C + c) * 3, p11 = (First + (r + 1) * C + c1) * 3;
                float ax = pos[p11] - pos[p00], ay = pos[p11 + 1] - pos[p00 + 1], az = pos[p11 + 2] - pos[p00 + 2];
                float bx = pos[p01] - pos[p10], by = pos[p01 + 1] - pos[p10 + 1], bz = pos[p01 + 2] - pos[p10 + 2];
                float px = ay * bz - az * by, py = az * bx - ax * bz, pz = ax * by - ay * bx;
                float l = MathF.Sqrt(px * px + py * py + pz * pz);
                int k = r * C + c;
                if (l > 1e-9f) { nx[k] = px / l; ny[k] = py / l; nz[k] = pz / l; }
            }

        int over = 0; float mx = 0f; string worst = "";
        // Reports whether vertex v is flagged in pushed after subtracting pushedBase; a null array
        // or out-of-range index counts as not pushed.
        bool IsPushed(int v) => pushed != null && (v - pushedBase) >= 0 && (v - pushedBase) < pushed.Length && pushed[v - pushedBase];
        void CheckSeam(int q0, int q1, string @where, int va, int vb)
        {
            // An edge is skipped when either of its two vertices is hidden.
            if (visible != null && (!visible(va) || !visible(vb))) return;
            float dot = nx[q0] * nx[q1] + ny[q0] * ny[q1] + nz[q0] * nz[q1];
            float deg = MathF.Acos(System.Math.Clamp(dot, -1f, 1f)) * 180f / MathF.PI;
            // Bends over limitDeg are counted and, if list is given, logged as R{row}c{col}:deg
            // for row seams or C{col}r{row}:deg for column seams, with the numbers parsed back out
            // of the label.
            if (deg > limitDeg) { over++; list?.Add($"{(@where[0] == '行' ? "R" + @where.Substring(1, @where.IndexOf('の') - 1) + "c" + @where.Substring(@where.IndexOf('列') + 1) : "C" + @where.Substring(1, @where.IndexOf('の') - 1) + "r" + @where.Substring(@where.IndexOf('行') + 1))}:{deg:0}"); }
            // worst keeps the label of the sharpest edge, plus whether either of its vertices was
            // pushed.
            if (deg > mx) { mx = deg; worst = $"{@where}{(IsPushed(va) || IsPushed(vb) ? "・押された" : "・押されていない")}"; }
        }

        // 継ぎ目（行方向・列方向の折れ線のつなぎ目）。肩ベースは捨てて数える
        // （継ぎ目は行 1…R-2。液（行 R-3／R-2）だけは数える・しまう形もたしかめる）。
        for (int r = 1; r + 1 < R; r++)
            for (int c = 0; c < C; c++)
                CheckSeam((r - 1) * C + c, r * C + c, $"行{r}の継ぎ目 列{c}", First + r * C + c, First + r * C + (c + 1) % C);
        // Column seams compare each quad with its left neighbour, wrapping column 0 to Cols-1; the
        // loop above compares each quad with the one below it in the same column.
        for (int r = 0; r + 1 < R; r++)
            for (int c = 0; c < C; c++)
                CheckSeam(r * C + (c + C - 1) % C, r * C + c, $"列{c}の継ぎ目 行{r}", First + r * C + c, First + (r + 1) * C + c);
        return (over, mx, worst);
    }

    /**
     * 穴をあける以前の当たりから遠ざかる幅を抑えるしまう・診断の探針を直接しまう。
     * すでにできている値には放射の仕組まない・正しい値もしまう場合がある・診断の探針を直接しまう。
     *
     * @param only  null のとき全部の値をしまう・指定の値だけをしまう（診断の探針で
     *               壊れない値を直す・当たりごと壊れない「偽の直し」の経路）。
     */
    public int GuardFolds(float[] pos, float[] pre, int preOffset,
        float limitDeg, float marginDeg, int rounds, bool[] mark, bool[] only = null)
    {
        float Deg(float[] nn, int q0, int q1)
        {
            float d = nn[q0 * 3] * nn[q1 * 3] + nn[q0 * 3 + 1] * nn[q1 * 3 + 1] + nn[q0 * 3 + 2] * nn[q1 * 3 + 2];
            return MathF.Acos(System.Math.Clamp(d, -1f, 1f)) * 180f / MathF.PI;
        }
        int R = Rows, C = Cols;
        // nf quads; unlike FoldDiagnose, the normals here are stored xyz-interleaved.
        int nf = (R - 1) * C;
        var n0 = new float[nf * 3]; var n1 = new float[nf * 3];
        // baseIdx is a float offset, so pre is read from preOffset directly while pos is read from
        // First·3; degenerate quads are zeroed explicitly because n1 is reused across rounds.
        void Normals(float[] p, int baseIdx, float[] nn)
        {
            for (int r = 0; r + 1 < R; r++)
                for (int c = 0; c < C; c++)
                {
                    int c1 = (c + 1) % C;
                    int p00 = baseIdx + (r * C + c) * 3, p01 = baseIdx + (r * C + c1) * 3;
                    int p10 = baseIdx + ((r + 1) * C + c) * 3, p11 = baseIdx + ((r + 1) * C + c1) * 3;
                    float ax = p[p11] - p[p00], ay = p[p11 + 1] - p[p00 + 1], az = p[p11 + 2] - p[p00 + 2];
                    float bx = p[p01] - p[p10], by = p[p01 + 1] - p[p10 + 1], bz = p[p01 + 2] - p[p10 + 2];
                    float px = ay * bz - az * by, py = az * bx - ax * bz, pz = ax * by - ay * bx;
                    float l = MathF.Sqrt(px * px + py * py + pz * pz);
                    int k = (r * C + c) * 3;
                    if (l > 1e-9f) { nn[k] = px / l; nn[k + 1] = py / l; nn[k + 2] = pz / l; }
                    else nn[k] = nn[k + 1] = nn[k + 2] = 0f;
                }
        }
        // 縁の両側へ寄る面
        void Quad(int r, int cl)
        {
            // Marks the four corners of quad (r, cl) for easing, except corners in row 0, so the
            // cuff row is never moved.
            int cr = (cl + 1) % C;
            for (int dr = 0; dr < 2; dr++) for (int dc = 0; dc < 2; dc++)
                {
                    int rr = r + dr, c = dc == 0 ? cl : cr;
                    if (rr > 0) mark[rr * C + c] = true;
                }
        }
        // True if any corner of the quad is flagged in only; it is called only when only is
        // non-null.
        bool Hit(int r, int cl) { int cr = (cl + 1) % C; return only[r * C + cl] || only[r * C + cr] || only[(r + 1) * C + cl] || only[(r + 1) * C + cr]; }
        // Reference normals come from pre once, while pos normals are recomputed at the start of
        // every round.
        Normals(pre, preOffset, n0);
        int count = 0;
        // done makes count the number of distinct vertices eased across all rounds.
        var done = new bool[R * C];
        for (int round = 0; round < rounds; round++)
        {
            Normals(pos, First * 3, n1);
            // mark belongs to the caller, must hold at least Rows·Cols entries and is cleared each
            // round, so on return it holds the final round's marks, which are empty if that round
            // found nothing.
            System.Array.Clear(mark, 0, R * C);
            bool any = false;
            void Seam(int q0, int q1, int r0, int c0, int r1, int c1)
            {
                // An edge is eased only if its bend exceeds limitDeg and is more than marginDeg
                // sharper than the same edge in pre; e.g. limit 60, margin 10, pre 55°: a 62° bend
                // is left alone, while a 70° bend triggers easing.
                if (only != null && !Hit(r0, c0) && !Hit(r1, c1)) return;
                float d1 = Deg(n1, q0, q1);
                if (d1 <= limitDeg) return;
                if (d1 <= Deg(n0, q0, q1) + marginDeg) return;
                Quad(r0, c0); Quad(r1, c1); any = true;
            }
            for (int r = 1; r + 1 < R; r++)
                for (int c = 0; c < C; c++)
                    Seam((r - 1) * C + c, r * C + c, r - 1, c, r, c);
            for (int r = 0; r + 1 < R; r++)
                for (int c = 0; c < C; c++)
                {
                    int c0 = (c + C - 1) % C;
                    Seam(r * C + c0, r * C + c, r, c0, r, c);
                }
            // Stops early once a round finds no edge to ease.
            if (!any) break;
            // 根があるものだけ、そのぶん穴をあける以前へ。無いものは平らな面として観察ずる。
            for (int k = 0; k < R * C; k++)
                if (mark[k])
                {
                    // Each marked vertex moves halfway back toward pre, so an offset of 4 cm
                    // becomes 2 cm, then 1 cm over successive marked rounds.
                    int o = (First + k) * 3, pv = preOffset + k * 3;
                    for (int a = 0; a < 3; a++)
                        pos[o + a] = pre[pv + a] + (pos[o + a] - pre[pv + a]) * 0.5f;
                    if (!done[k]) { done[k] = true; count++; }
                }
        }
        // Counts vertices, not edges or rounds.
        return count;
    }
}
