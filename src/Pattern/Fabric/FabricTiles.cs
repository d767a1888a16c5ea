/*
 * Turns a fabric description into pixels. PatternAt defines each print as two colour-coverage
 * alphas over one unit period, TileOf rasterises and caches those alphas as a PatternTile, and
 * WeaveAt adds thread shading and whitening measured in millimetres. RenderPiece combines the
 * palette, the tile or an uploaded image, the weave and an optional one-point logo into RGBA for a
 * pattern piece, and the thumbnail helpers reuse it on a 96 px square. The scene and item helpers
 * instead bake seamless PNGs, rounding the thread count so the weave repeats inside the tile. Disk
 * results are named with Version, checked before and again inside a lock, and written through a
 * temporary file and a commit.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.IO;
using System.Threading.Tasks;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Image = SixLabors.ImageSharp.Image;

namespace NorroRia.Pattern.Fabric;

/// <summary>
/// All state is static caches and locks, and the drawing loops run on Parallel.For, so every member
/// may be entered from several threads at once.
/// </summary>
public static class FabricTiles
{
    /// <summary>描画系（生成テクスチャ・サムネイル）のバージョン。変えたら古いキャッシュに当たらない。</summary>
    public const string Version = "fab-2026-11-24a";

    /// <summary>1枚置きの柄画像の周りに付ける縁（px）</summary>
    private const int SinglePad = 4;

    // タイル上の花の配置（tile座標 0..1）
    private static readonly (float x, float y)[] SmallFlowers =
        { (0.15f, 0.2f), (0.62f, 0.12f), (0.42f, 0.55f), (0.86f, 0.62f), (0.2f, 0.86f) };
    /// <summary>
    /// The third value of each entry is a rotation in radians, added to both the leaf angles and
    /// the petal angles of that flower.
    /// </summary>
    private static readonly (float x, float y, float a)[] LargeFlowers =
        { (0.28f, 0.30f, 0.30f), (0.76f, 0.74f, 1.10f) };

    // ------------------------------------------------------------------
    // 1パターンタイルを N×N のアルファ2枚で保持（0..1）
    public sealed record PatternTile(int N, float[] A1, float[] A2);

    /// <summary>
    /// Keyed by "id@n", so one pattern held at two resolutions takes two entries. Nothing in this
    /// class removes entries.
    /// </summary>
    private static readonly ConcurrentDictionary<string, PatternTile> TileCache = new(StringComparer.Ordinal);

    /// <summary>
    /// Serialises the drawing of scene tiles and item textures across all keys, so only one of them
    /// is generated at a time.
    /// </summary>
    private static readonly object DrawLock = new();
    /// <summary>
    /// Holds one lock object per thumbnail path, so different thumbnails can be drawn in parallel.
    /// Paths that differ only in letter case share a gate.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> ThumbGates = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>点 (x,y) ∈ [0,1)² におけるアルファ（柄色1・柄色2）。1周期 = 0..1</summary>
    private static void PatternAt(string id, float x, float y, out float a1, out float a2)
    {
        // Both alphas start at zero, so an id with no case here, such as "solid", gives plain
        // ground colour.
        a1 = 0; a2 = 0;
        switch (id)
        {
            case "stripe_wide": a1 = x >= 0.5f ? 1 : 0; break;
            case "stripe_narrow": a1 = x < 0.22f ? 1 : 0; break;
            case "border": a1 = y >= 0.5f ? 1 : 0; break;
            // Each quadrant counts how many of the two "first half" bands cover it. Top-left has
            // both, so 1 − (1+1)/2 = 0. The two mixed quadrants give 0.5, and bottom-right gives
            // 1.
            case "gingham":
            {
                float u = x < 0.5f ? 1 : 0, v = y < 0.5f ? 1 : 0;
                a1 = 1 - (u + v) * 0.5f;
                break;
            }
            case "tartan":
            {
                // The same band layout is applied on both axes. Where two bands of colour 1 cross,
                // a1 = (1+1)/2 = 1. Where only one crosses the ground, a1 = 0.5. Colour 2 works
                // the same way through a2.
                int tu = TartanThread(x), tv = TartanThread(y);
                a1 = ((tu == 1 ? 1f : 0f) + (tv == 1 ? 1f : 0f)) * 0.5f;
                a2 = ((tu == 2 ? 1f : 0f) + (tv == 2 ? 1f : 0f)) * 0.5f;
                break;
            }
            case "dot":
            {
                // Two dots per period, on the diagonal, make a staggered lattice. The squared
                // distance is compared with the squared radius, which avoids a square root.
                float d = MathF.Min(WrapDist2(x, y, 0.25f, 0.25f), WrapDist2(x, y, 0.75f, 0.75f));
                a1 = d < 0.0196f ? 1 : 0; // 半径0.14
                break;
            }
            case "houndstooth":
            {
                // 8×8 のマスを斜めにずらした市松
                int bi = (int)(x * 8) & 7, bj = (int)(y * 8) & 7;
                // bl is true when (bi+bj) mod 4 is 0 or 1. Those cells take their colour from the
                // column half, and the others take it from the row half. For example, bi=5, bj=2
                // gives 7&3 = 3, so bl is false, and since bj<4 the cell gets a1 = 1.
                bool bl = ((bi + bj) & 3) < 2;
                a1 = (bl ? (bi < 4) : (bj < 4)) ? 1 : 0;
                break;
            }
            case "herringbone":
            {
                // 16×16 周期のジグザグ（隣のタイルへ続く）
                int hu = (int)(x * 16) & 15, hv = (int)(y * 16) & 15;
                // The diagonal direction flips at the middle column, which produces the V of the
                // herringbone.
                int dir = hu < 8 ? 1 : -1;
                // C# % keeps the sign of the dividend, so the extra +4 and %4 bring negative sums
                // back into 0..3. For example, hu=9, hv=0 gives −9 % 4 = −1, then (−1+4) % 4 = 3,
                // so a1 = 0.
                int s = ((hu * dir + hv) % 4 + 4) % 4;
                a1 = s < 2 ? 1 : 0;
                break;
            }
            case "floral_small":
            {
                // Flowers are tested in order, and the first one that covers the point decides its
                // colour. A centre hit sets colour 2 and stops the loop. A petal hit sets colour 1
                // and stops after that flower.
                foreach (var (cx, cy) in SmallFlowers)
                {
                    float dd = WrapDist2(x, y, cx, cy);
                    if (dd < 0.0009f) { a2 = 1; a1 = 0; break; } // 花芯
                    for (int p = 0; p < 5; p++)
                    {
                        // Adding cx·3 to the angle turns each flower by a different amount, so the
                        // five flowers do not look stamped.
                        float ang = p * (MathF.PI * 2f / 5f) + cx * 3f;
                        float px = cx + MathF.Cos(ang) * 0.055f;
                        float py = cy + MathF.Sin(ang) * 0.055f; // 花びら
                        if (WrapDist2(x, y, px, py) < 0.042f * 0.042f) a1 = 1;
                    }
                    // A petal hit leaves the foreach, so later flowers cannot overwrite this
                    // point.
                    if (a1 > 0) break;
                }
                break;
            }
            case "floral_large":
            {
                foreach (var (cx, cy, r) in LargeFlowers)
                {
                    // Leaves are tested first and only set a2, so the centre and petal tests below
                    // overwrite them where they overlap. A point covered only by a leaf does not
                    // stop the loop, so a later flower may still paint it.
                    for (int p = 0; p < 2; p++)
                    {
                        // 花から外へ伸びる葉
                        float ang = r + (p == 0 ? 0.6f : 3.6f);
                        float px = cx + MathF.Cos(ang) * 0.16f, py = cy + MathF.Sin(ang) * 0.16f;
                        // 長軸 0.095、短軸 0.036 の楕円として
                        float dx = WrapD(x - px), dy = WrapD(y - py);
                        float cs = MathF.Cos(ang), sn = MathF.Sin(ang);
                        // This rotates the wrapped offset into the leaf's own frame, with lx along
                        // the leaf axis and ly across it, so one axis-aligned ellipse test fits
                        // any leaf angle.
                        float lx = dx * cs + dy * sn, ly = -dx * sn + dy * cs;
                        float ex = lx / 0.095f, ey = ly / 0.036f;
                        if (ex * ex + ey * ey < 1f) a2 = 1;
                    }
                    // The centre gets a1 = 0.5 with a2 cleared, so it renders as an even mix of
                    // the ground colour and colour 1.
                    if (WrapDist2(x, y, cx, cy) < 0.035f * 0.035f) { a1 = 0.5f; a2 = 0; break; } // 芯
                    for (int p = 0; p < 6; p++)
                    {
                        float ang = r + p * (MathF.PI / 3f);
                        float px = cx + MathF.Cos(ang) * 0.085f, py = cy + MathF.Sin(ang) * 0.085f;
                        if (WrapDist2(x, y, px, py) < 0.065f * 0.065f) { a1 = 1; a2 = 0; break; } // 花びら
                    }
                    if (a1 > 0) break;
                }
                break;
            }
            case "camo":
            {
                // The octave frequencies (4 and 9) equal their noise periods, so both repeat
                // exactly once across the tile. For the second octave, x=1 lands on 12.1 and x=0
                // on 3.1, exactly 9 apart, so the non-integer offsets keep the tile seamless.
                float n = 0.65f * ValueNoise(x * 4, y * 4, 4) + 0.35f * ValueNoise(x * 9 + 3.1f, y * 9 + 1.7f, 9);
                // The noise is thresholded into three flat areas: above 0.6 is colour 2, 0.44–0.6
                // is colour 1, and the rest is ground.
                if (n > 0.6f) a2 = 1; else if (n > 0.44f) a1 = 1;
                break;
            }
        }
    }

    /// <summary>
    /// Expects t in [0,1). The boundaries must stay ascending, because the first matching range
    /// wins.
    /// </summary>
    private static int TartanThread(float t)
    {
        if (t < 0.28f) return 0;      // 地
        if (t < 0.48f) return 1;      // 太い／暗い
        if (t < 0.515f) return 0;     // 地
        if (t < 0.54f) return 2;      // 細い／明るい
        if (t < 0.575f) return 0;
        if (t < 0.775f) return 1;
        if (t < 0.88f) return 0;
        if (t < 0.9f) return 2;
        return 0;
    }

    /// <summary>
    /// Maps a coordinate difference into [−0.5, 0.5), so distances are measured the short way
    /// across the tile edge. For example, 0.95 − 0.05 = 0.9 becomes 0.9 − floor(1.4) = −0.1.
    /// </summary>
    private static float WrapD(float d) { d -= MathF.Floor(d + 0.5f); return d; }
    private static float WrapDist2(float x, float y, float cx, float cy)
    {
        float dx = WrapD(x - cx), dy = WrapD(y - cy);
        return dx * dx + dy * dy;
    }
    // 格子点のハッシュ（0..1）
    private static float Hash(int i, int j)
    {
        // The multiplications are allowed to wrap on overflow, and >>> shifts without sign
        // extension. The low 24 bits are then divided by 2^24−1, which gives a value in [0,1] that
        // is the same for the same (i, j) every time.
        unchecked
        {
            int h = i * 374761393 + j * 668265263;
            h = (h ^ (h >>> 13)) * 1274126177;
            return ((h ^ (h >>> 16)) & 0xFFFFFF) / 16777215f;
        }
    }

    // 周期 period のバリューノイズ（0..1）。周期で折り返すのでタイルがつなぎ目無く続く
    private static float ValueNoise(float x, float y, int period, int periodV = -1)
    {
        // When period > 0, lattice indices wrap into [0, period), so the noise repeats every
        // period units. A period of 0 leaves them unwrapped, which is how RenderPiece gets
        // non-repeating grain.
        int W(int k) { return period > 0 ? ((k % period) + period) % period : k; }
        if (periodV < 0) periodV = period;
        int Wv(int k) { return periodV > 0 ? ((k % periodV) + periodV) % periodV : k; }
        int i0 = (int)MathF.Floor(x), j0 = (int)MathF.Floor(y);
        float fx = x - i0, fy = y - j0;
        // The smoothstep fade 3t² − 2t³ has zero slope at the lattice points, which hides the grid
        // in the blend.
        fx = fx * fx * (3 - 2 * fx);
        fy = fy * fy * (3 - 2 * fy);
        float a = Hash(W(i0), Wv(j0)), b = Hash(W(i0 + 1), Wv(j0));
        float c = Hash(W(i0), Wv(j0 + 1)), d = Hash(W(i0 + 1), Wv(j0 + 1));
        float ab = a + (b - a) * fx, cd = c + (d - c) * fx;
        return ab + (cd - ab) * fy;
    }

    // ------------------------------------------------------------------
    // 布目（織り・編みの陰影）を場所ごとに求める。shade は陰の明るさ、white は白っぽさ
    // t: 1本の糸の間隔 mm
    // wrap: >0 ならこの糸数で折り返す（タイル）
    private static void WeaveAt(FabricMaterial m, float xMm, float yMm, float t, int wrap,
        out float shade, out float white, int wrapV = -1)
    {
        // Strength is the depth of the shading: at s = 0 every weave comes out flat.
        float s = m.Strength;
        float u = xMm / t, v = yMm / t;
        int iu = (int)MathF.Floor(u), iv = (int)MathF.Floor(v);
        float fu = u - iu, fv = v - iv;
        // The thread indices wrap only for tiled output, so the per-thread hashes repeat with the
        // tile. Without wrapping, a tile edge would join two different threads.
        if (wrapV < 0) wrapV = wrap;
        if (wrap > 0) { iu = ((iu % wrap) + wrap) % wrap; iv = ((iv % wrapV) + wrapV) % wrapV; }
        // Gives a bump across one thread: f = 0.5 gives 1, and f = 0 or f = 1 gives 0. For
        // example, f = 0.25 gives 0.75.
        float bu = 4 * fu * (1 - fu), bv = 4 * fv * (1 - fv); // 糸の山で1・谷で0（中央に山）
        shade = 1; white = m.Lighten;

        switch (m.Weave)
        {
            case WeaveKind.Plain: // 平織：たて糸 1本上 1本下の市松
                // The checkerboard chooses which direction's bump shapes each cell. The crest of a
                // thread stays at 1, and its edges darken to 1 − s.
                shade = 1 - s * (((iu + iv) & 1) == 0 ? 1 - bu : 1 - bv);
                break;
            case WeaveKind.Twill: // 綾織：斜めの畝。デニム
                // (iu+iv)&3 runs along diagonals, so three of every four cells per diagonal show
                // the warp thread, forming the twill ribs. On negative indices, & still gives
                // 0..3, so unwrapped coordinates keep the same period.
                if (((iu + iv) & 3) < 3) shade = 1 - s * 0.6f * (1 - bu); // たて糸が浮く畝
                else { shade = 1 - s * 0.6f * (1 - bv); white = 0.42f; } // よこ糸が浮く畝は白っぽい
                // The per-column hash darkens whole warp threads by up to 12 % of the strength,
                // which gives streaks along the threads.
                shade -= s * 0.12f * Hash(iu, 7);
                break;
            case WeaveKind.Knit: // 天竺編：ループが斜めにくぼむ
            {
                // Measures the distance from a V-shaped line whose half-width shrinks down the
                // cell. Multiplying by 2.2 and capping at 1 keeps the point of each loop light and
                // darkens its sides.
                float side = MathF.Abs(MathF.Abs(fu - 0.5f) * 2 - (1 - fv) * 0.85f - 0.1f);
                shade = 1 - s * MathF.Min(1f, side * 2.2f);
                break;
            }
            case WeaveKind.Smooth: // 平滑・サテン：陰を付けない
                shade = 1;
                break;
            case WeaveKind.Silk: // 絹：よこ糸ごとに明るさがばらつく
                // Hash(3, iv) varies per weft row only. The factor 0.5 + 0.5·(2h − 1) equals h, in
                // [0,1], and the bump then weights it between 0.6 and 1.
                shade = 1 - s * (0.5f + 0.5f * (2 * Hash(3, iv) - 1)) * (0.6f + 0.4f * bv);
                break;
            case WeaveKind.Linen: // 麻：糸ごとに太さがばらつき、節ができる
            {
                // th lies in [0.55, 1.45]. Warp cells take it from the column hash and weft cells
                // from the row hash, so a thread stays equally thick along its whole length.
                float th = 0.55f + 0.9f * (((iu + iv) & 1) == 0 ? Hash(iu, 11) : Hash(17, iv));
                shade = 1 - s * th * (((iu + iv) & 1) == 0 ? 1 - bu : 1 - bv);
                break;
            }
            case WeaveKind.Grain: // 革：しぼのかたまり（折り返すノイズ）
            {
                float g2 = wrap > 0 ? MathF.Round(wrap * 2.3f) / wrap : 2.3f, g2v = wrapV > 0 ? MathF.Round(wrapV * 2.3f) / wrapV : 2.3f;
                float gv = ValueNoise(u, v, wrap, wrapV) * 0.7f + ValueNoise(u * g2, v * g2v, wrap > 0 ? (int)MathF.Round(wrap * 2.3f) : 0, wrapV > 0 ? (int)MathF.Round(wrapV * 2.3f) : 0) * 0.3f;
                // Noise above 0.55 darkens with full strength, and anything below darkens at most
                // 0.33·s. The jump between the two forms the separate grain clumps.
                shade = 1 - s * (gv > 0.55f ? 1f : gv * 0.6f);
                break;
            }
            case WeaveKind.Pile: // 毛並み：ふわっとしたむら
                // When wrap is 0, the second octave's period is also 0, so both octaves stay
                // non-repeating.
                shade = 1 - s * (ValueNoise(u, v, wrap, wrapV) * 0.7f + 0.3f * ValueNoise(u * 3, v * 3, wrap * 3, wrapV * 3));
                break;
        }
        // Shading never darkens below half brightness, whatever the strength or the twill hash
        // subtraction.
        shade = Math.Clamp(shade, 0.5f, 1f);
    }

    /// <summary>
    /// Carries the cell count into WrapCell by reference.
    /// </summary>
    private struct CellGrid { public int cells; }
    /// <summary>
    /// Works like Hash, but takes a seed s and keeps only 16 bits, giving values from 0 to 1 in
    /// steps of 1/65535.
    /// </summary>
    internal static float CellHash(int x, int y, int s)
    {
        unchecked
        {
            int h = x * 374761393 + y * 668265263 + s * int.MaxValue;
            h = (h ^ (h >>> 13)) * 1274126177;
            return ((h ^ (h >>> 16)) & 0xFFFF) / 65535f;
        }
    }
    /// <summary>
    /// Value noise with `cells` lattice cells per unit, wrapped on those cells, so inputs in [0,1)
    /// tile seamlessly. A cells value of 0 would make WrapCell divide by zero.
    /// </summary>
    internal static float CellNoise(float x, float y, int cells, int s)
    {
        var grid = new CellGrid { cells = cells };
        float fx = x * grid.cells, fy = y * grid.cells;
        int ix = (int)MathF.Floor(fx), iy = (int)MathF.Floor(fy);
        float tx = fx - ix, ty = fy - iy;
        tx = tx * tx * (3 - 2 * tx); ty = ty * ty * (3 - 2 * ty);
        float v00 = CellHash(WrapCell(ix, ref grid), WrapCell(iy, ref grid), s);
        float v10 = CellHash(WrapCell(ix + 1, ref grid), WrapCell(iy, ref grid), s);
        float v01 = CellHash(WrapCell(ix, ref grid), WrapCell(iy + 1, ref grid), s);
        float v11 = CellHash(WrapCell(ix + 1, ref grid), WrapCell(iy + 1, ref grid), s);
        return (v00 * (1 - tx) + v10 * tx) * (1 - ty) + (v01 * (1 - tx) + v11 * tx) * ty;
    }
    private static int WrapCell(int v, ref CellGrid grid) => ((v % grid.cells) + grid.cells) % grid.cells;

    /// <summary>柄の配置タイルを用意する（柄と解像度ごとにキャッシュ）</summary>
    public static PatternTile TileOf(string patternId, int n)
    {
        // ConcurrentDictionary.GetOrAdd may run this factory more than once when two threads
        // request the same key, but only one result is stored and returned.
        return TileCache.GetOrAdd($"{patternId}@{n}", _ =>
        {
            var a1 = new float[n * n]; var a2 = new float[n * n];
            // For n ≤ 256, each pixel averages four samples. For n = 128, inv = 1/256, so pixel 0
            // samples at 0.5/256 and 1.5/256 on each axis.
            int ss = n <= 256 ? 2 : 1; // 小さいタイルは 2×2 のスーパーサンプリング
            float inv = 1f / (n * ss);
            Parallel.For(0, n, py =>
            {
                for (int px = 0; px < n; px++)
                {
                    float s1 = 0, s2 = 0;
                    for (int sy = 0; sy < ss; sy++)
                        for (int sx = 0; sx < ss; sx++)
                        {
                            PatternAt(patternId, (px * ss + sx + 0.5f) * inv, (py * ss + sy + 0.5f) * inv, out float p1, out float p2);
                            s1 += p1; s2 += p2;
                        }
                    // Averaging turns hard pattern edges into fractional alpha. Patterns that
                    // never set a1 and a2 at the same sample keep their sum at 1 or below.
                    a1[py * n + px] = s1 / (ss * ss);
                    a2[py * n + px] = s2 / (ss * ss);
                }
            });
            return new PatternTile(n, a1, a2);
        });
    }

    /// <summary>タイル上でのバイリニア参照。周期で折り返す</summary>
    private static void SampleTile(PatternTile t, float x, float y, out float a1, out float a2)
    {
        int N = t.N;
        // The 0.5 offset lines positions up with texel centres. For N = 64 and x = 1.25, the
        // fraction 0.25 becomes 15.5, so i0 = 15 and wx = 0.5, halfway between texels 15 and 16.
        float fx = (x - MathF.Floor(x)) * N - 0.5f; // 画素中心に合わせた連続位置
        float fy = (y - MathF.Floor(y)) * N - 0.5f;
        int i0 = (int)MathF.Floor(fx), j0 = (int)MathF.Floor(fy);
        float wx = fx - i0, wy = fy - j0;
        // Neighbour indices wrap, so a point just below 1 blends the last texel with the first one
        // and no seam appears.
        int ax = ((i0 % N) + N) % N, bx = (ax + 1) % N;
        int ay = ((j0 % N) + N) % N, by = (ay + 1) % N;
        float S(float[] p) =>
            (p[ay * N + ax] * (1 - wx) + p[ay * N + bx] * wx) * (1 - wy) +
            (p[by * N + ax] * (1 - wx) + p[by * N + bx] * wx) * wy;
        a1 = S(t.A1); a2 = S(t.A2);
    }

    // ------------------------------------------------------------------
    // 柄画像（PNG など）を読み込んでキャッシュする（UserPattern）
    public sealed record LoadedImage(int W, int H, Rgba32[] Px);
    /// <summary>
    /// Keyed by the resolved file path, not the name the caller gave.
    /// </summary>
    private static readonly ConcurrentDictionary<string, LoadedImage> ImageCache = new(StringComparer.Ordinal);
    private static readonly ConcurrentDictionary<string, byte> MissingLogged = new(StringComparer.Ordinal);
    /// <summary>画像指定で読めない名前を初回だけ知らせる（再試行ごとに出さない）。</summary>
    private static void MissingOnce(string name)
    {
        // TryAdd succeeds only the first time for a name, so each missing name is written to the
        // console once.
        if (MissingLogged.TryAdd(name, 0))
            Console.WriteLine($"[UserPattern] 画像が見つからない「{name}」→ 柄を無地にする");
    }
    /// <summary>名前またはパスを解決してから画像を読む。読めなければ null。</summary>
    public static LoadedImage? ImageOf(string nameOrPath)
    {
        // An unresolved name produces no image. An empty name is returned as null without being
        // logged.
        string? p = NorroRia.Storage.UserPatternStore.PathOf(nameOrPath);
        if (p == null)
        {
            if (!string.IsNullOrEmpty(nameOrPath)) MissingOnce(nameOrPath);
            return null;
        }
        // The factory copies the pixels into an array so the ImageSharp image can be disposed at
        // once. If loading throws, GetOrAdd stores nothing and null is returned, so the next call
        // tries the file again.
        try { return ImageCache.GetOrAdd(p, path => { using var img = Image.Load<Rgba32>(path); var px = new Rgba32[img.Width * img.Height]; img.CopyPixelDataTo(px); return new LoadedImage(img.Width, img.Height, px); }); }
        catch { return null; }
    }
    /// <summary>上げ直した柄を次に使うとき読み直させる</summary>
    public static void ForgetImage(string path) { ImageCache.TryRemove(path, out _); MissingLogged.Clear(); }

    // 画像を 0..1 の座標で引く。wrap なら折り返し、そうでなければ範囲外は透明で返す
    private static Rgba32 SampleImage(LoadedImage im, float x, float y, bool wrap)
    {
        // 反復しない柄は範囲外を透明に返す
        if (!wrap && (x < 0 || x >= 1 || y < 0 || y >= 1)) return default;
        // With wrap on, the coordinates fold into [0,1). With wrap off, the earlier bounds check
        // has already ensured that.
        x -= MathF.Floor(x); y -= MathF.Floor(y);
        // Clamping covers float rounding that would otherwise give x·W = W. Lookup is
        // nearest-pixel over a row-major array that starts at the top row.
        int i = Math.Clamp((int)(x * im.W), 0, im.W - 1);
        int j = Math.Clamp((int)(y * im.H), 0, im.H - 1);
        return im.Px[j * im.W + i];
    }

    /// <summary>柄の3色を得る。指定色があればそれ、なければ柄の既定（固定色か1色目に対する比）。</summary>
    public static (float r, float g, float b)[] PaletteOf(FabricLook look, (float, float, float)? first = null)
    {
        var def = FabricCatalog.PatternOf(look.Pattern);
        // The ground colour comes from the caller's override first, then Colors[0], then a fixed
        // light default.
        var c0 = first ?? FabricCatalog.Hex(look.Colors.ElementAtOrDefault(0) ?? "#F2F2EE");
        var p = new (float, float, float)[3];
        p[0] = c0;
        for (int i = 1; i < 3; i++)
        {
            var ov = look.Colors.ElementAtOrDefault(i);
            // An explicit colour at slot i always beats the pattern's default for that slot.
            if (ov != null) p[i] = FabricCatalog.Hex(ov);
            else
            {
                // Without a known pattern definition, the slots fall back to the same light
                // default colour.
                var dc = def != null ? def.Defaults.ElementAtOrDefault(i - 1) : PaletteColor.Of("#F2F2EE");
                // A default with no hex scales the ground colour. For example, ground (0.6, 0.4,
                // 0.2) with ratio 0.5 gives (0.3, 0.2, 0.1).
                p[i] = dc.Hex != null ? FabricCatalog.Hex(dc.Hex) : (c0.Item1 * dc.RelativeToFirst, c0.Item2 * dc.RelativeToFirst, c0.Item3 * dc.RelativeToFirst);
            }
        }
        return p;
    }

    /// <summary>
    /// Converts 0..1 to a byte with rounding and clamping. For example, 1.2 → 306 → 255, and −0.1 →
    /// 0.
    /// </summary>
    private static byte B(float x) => (byte)Math.Clamp((int)MathF.Round(x * 255), 0, 255);

    /// <summary>ピースの描画範囲と柄の原点。MirrorSign が -1 なら柄を左右反転して引く</summary>
    public sealed record PieceFrame(int Width, int Height, double UMin, double VMax, double PixelsPerMeter,
        double AnchorU, double AnchorV, float MirrorSign);

    /// <summary>パターンピース1枚を生地の見た目で描く</summary>
    /// <param name="f">描く画素範囲（幅・高さ・左上の座標・1m あたりの画素数）と柄の原点・左右反転</param>
    public static Rgba32[] RenderPiece(FabricLook look, PieceFrame f, byte[] alpha)
    {
        // alpha must hold Width×Height entries in row-major order. It sets the coverage of each
        // output pixel and skips fully transparent ones.
        var mat = FabricCatalog.MaterialOf(look.Material);
        var pal = PaletteOf(look);
        bool isImage = look.Pattern == "image";
        var img = isImage ? ImageOf(look.Image) : null;
        var def = FabricCatalog.PatternOf(look.Pattern);
        // No tile is built for images, unknown patterns or "solid", so those get the image or the
        // plain ground colour.
        var tile = isImage || def == null || look.Pattern == "solid" ? null : TileOf(look.Pattern, def.TilePx);
        float scaleCm = (float)look.EffectiveScaleCm;
        // v is divided by H/W before sampling, so a repeat keeps the image's proportions: scaleCm
        // sets the width, and the height follows from the aspect ratio.
        float imgAspect = img == null ? 1f : (float)img.H / img.W;
        bool single = img != null && look.ImageSingle;
        // This is the cm height of the frame's vertical centre above the anchor. With VMax 0.5 m,
        // Height 100 px, 200 px/m and AnchorV 0, it is (0.5 − 0.25)·100 = 25 cm. Subtracting it
        // centres a single image vertically on the piece.
        float singleCy = (float)((f.VMax - f.Height / 2.0 / f.PixelsPerMeter - f.AnchorV) * 100); // 1枚置きはピースの縦中央へ
        // 柄の回転
        float ang = (float)(look.AngleDeg * Math.PI / 180.0);
        float ca = MathF.Cos(ang), sa = MathF.Sin(ang);
        // 2500/ppm is the width of 2.5 px in millimetres. At 500 px/m, threads are drawn at least
        // 5 mm apart, which is 2.5 px.
        float threadMm = MathF.Max(mat.ThreadMm, 2500f / (float)f.PixelsPerMeter); // 糸目を 2.5px より細かくしない
        var op = look.OnePoint; // 1点だけ置く画像（ワンポイント）
        var opImg = op == null ? null : ImageOf(op.Image);
        float oAng = op == null ? 0f : (float)(op.AngleDeg * Math.PI / 180.0);
        float oca = MathF.Cos(oAng), osa = MathF.Sin(oAng);
        // The logo is at least 0.5 cm wide, and its height follows its image aspect.
        float opW = op == null ? 1f : (float)Math.Max(0.5, op.SizeCm);
        float opH = opImg == null ? opW : opW * opImg.H / opImg.W;
        var outPx = new Rgba32[f.Width * f.Height];
        Parallel.For(0, f.Height, py =>
        {
            // Rows count down from VMax, and the +0.5 samples the pixel centre. The metre offset
            // from the anchor is converted to cm.
            float ym = (float)((f.VMax - (py + 0.5) / f.PixelsPerMeter - f.AnchorV) * 100); // 原点からの cm
            for (int px = 0; px < f.Width; px++)
            {
                int pi = py * f.Width + px;
                byte a = alpha[pi];
                if (a == 0) continue;
                float xRaw = (float)((f.UMin + (px + 0.5) / f.PixelsPerMeter - f.AnchorU) * 100);
                // 左右反転したピースでは、柄と布目を反転した横位置で引く
                float xm = xRaw * f.MirrorSign;
                // 点 (xm,ym) を柄の角度で回す
                float dx = xm - (float)look.OffsetXCm;
                float dy = ym - (float)look.OffsetYCm - (single ? singleCy : 0f);
                // Rotating by the pattern angle and dividing by the scale makes one unit of u or v
                // equal one pattern repeat.
                float u = (dx * ca + dy * sa) / scaleCm;
                float v = (-dx * sa + dy * ca) / scaleCm;
                float s, w;
                // The position is converted from cm to mm. A wrap of 0 keeps the weave
                // non-repeating, so piece borders show no tile period.
                WeaveAt(mat, xm * 10, ym * 10, threadMm, 0, out s, out w); // 布目は実寸で引く（ppm と向きに依らない）

                (float, float, float) Pat()
                {
                    if (img != null)
                    {
                        Rgba32 rp;
                        // 繰り返しは折り返して、1枚置きは範囲外を透明で引く
                        if (!single)
                            rp = SampleImage(img, -u, -v / imgAspect, true);
                        else
                            rp = SampleImage(img, 0.5f - u, 0.5f - v / imgAspect, false);
                        // 透明な部分は地の色（1色目）を見せる
                        float ai = rp.A / 255f;
                        // The image colour is alpha-composited over the ground colour, so
                        // transparent parts of the print show colour 1.
                        return (rp.R / 255f * ai + pal[0].r * (1 - ai), rp.G / 255f * ai + pal[0].g * (1 - ai), rp.B / 255f * ai + pal[0].b * (1 - ai));
                    }
                    float t1 = 0, t2 = 0;
                    // v is negated before sampling, so the tile's row order runs opposite to v.
                    if (tile != null) SampleTile(tile, u, -v, out t1, out t2);
                    // The remaining share goes to the ground colour. Since a1 + a2 ≤ 1 in the
                    // cached tiles, the weights sum to 1.
                    float b = 1 - t1 - t2;
                    return (b * pal[0].r + t1 * pal[1].r + t2 * pal[2].r,
                            b * pal[0].g + t1 * pal[1].g + t2 * pal[2].g,
                            b * pal[0].b + t1 * pal[1].b + t2 * pal[2].b);
                }
                var pp = Pat();

                // 布目の陰と白っぽさをかける
                float r = s * (pp.Item1 + (1 - pp.Item1) * w);
                float g = s * (pp.Item2 + (1 - pp.Item2) * w);
                float b2 = s * (pp.Item3 + (1 - pp.Item3) * w);

                // ワンポイントは反転させずに上から重ねる
                if (opImg != null)
                {
                    // Uses xRaw, not the mirrored xm, so the logo keeps its orientation on
                    // mirrored pieces.
                    float odx = xRaw - (float)op.XCm, ody = ym - (float)op.YCm;
                    float opU = (odx * oca + ody * osa) / opW, opV = (-odx * osa + ody * oca) / opH;
                    // 0.5 − u puts the image centre on the logo point, and SampleImage returns
                    // transparent outside the logo rectangle.
                    var rp = SampleImage(opImg, 0.5f - opU, 0.5f - opV, false);
                    if (rp.A > 0)
                    {
                        float ai = rp.A / 255f;
                        // Standard "over" blending: each channel moves toward the logo colour in
                        // proportion to the logo alpha.
                        r += (rp.R / 255f - r) * ai; g += (rp.G / 255f - g) * ai; b2 += (rp.B / 255f - b2) * ai;
                    }
                }

                // Output alpha always copies the mask, so pattern transparency never cuts holes in
                // the piece.
                outPx[pi] = new Rgba32(B(r), B(g), B(b2), a);
            }
        });
        return outPx;
    }

    // ------------------------------------------------------------------
    /// <summary>シーンで敷くテクスチャ（色と染め重みの2枚）と、その繰り返し寸法</summary>
    public sealed record SceneTile(string Base, string Weight, float RepeatCm, float RepeatVCm,
        float Roughness, bool Single = false, float PadU = 0f, float PadV = 0f, string Note = "");

    /// <summary>シーン用のテクスチャ（色と染め重みの2枚）を用意する。</summary>
    public static SceneTile EnsureSceneTile(string cacheDir, FabricChoice choice)
    {
        if (choice.IsImage)
        {
            // An image that cannot be read is not an error here. The choice is turned into a solid
            // one, and the weave-only path below runs.
            var im = ImageOf(choice.Image);
            if (im != null) return EnsureImageSceneTile(cacheDir, choice, im);
            // 読めないときは無地として進める
            choice = choice with { Pattern = "solid", Image = null };
        }

        var mat = FabricCatalog.MaterialOf(choice.Material);
        // 柄の繰り返し寸法（cm）
        var def = FabricCatalog.PatternOf(choice.Pattern) ?? FabricCatalog.Patterns[0];
        int dim = def.TilePx;
        float cm = (float)def.ScaleCm;

        string fabDir = Path.Combine(cacheDir, "fabric_tex");
        Directory.CreateDirectory(fabDir);
        // The key leaves out all colours, because the first colour is applied later through the
        // weight image. One file therefore serves every colour of a material and pattern.
        string key = $"{Version}_{mat.Id}_{def.Id}_{dim}";
        string baseP = Path.Combine(fabDir, key + ".png");
        string weightP = Path.Combine(fabDir, key + "_w.png");

        foreach (var p in new[] { baseP, weightP })
        {
            // The sidecar XML is written only if absent and sets wrap addressing, so the renderer
            // repeats the texture.
            var xml = Path.ChangeExtension(p, ".xml");
            lock (DrawLock) if (!File.Exists(xml))
                File.WriteAllText(xml, "<texture>\n    <address coord=\"u\" mode=\"wrap\" />\n    <address coord=\"v\" mode=\"wrap\" />\n    <filter mode=\"anisotropic\" anisotropy=\"8\" />\n    <mipmap enable=\"true\" />\n</texture>\n");
        }
        // The fast path checks for both files without locking. The check is repeated inside the
        // lock, so two callers that miss together draw the tile only once.
        if (File.Exists(baseP) && File.Exists(weightP))
            return new SceneTile(baseP, weightP, cm, cm, mat.Roughness);

        lock (DrawLock)
        {
        if (File.Exists(baseP) && File.Exists(weightP)) return new SceneTile(baseP, weightP, cm, cm, mat.Roughness);

        var tile = def.Id == "solid" ? null : TileOf(def.Id, dim);
        // For slots 1 and 2, a fixed hex goes into fixedC and leaves rel at 0, while a relative
        // default leaves fixedC black and puts its ratio into rel. A slot therefore goes either
        // into the colour image or into the weight, never both.
        var fixedC = new (float, float, float)[3];
        var rel = new float[3];
        rel[0] = 1f;
        for (int i = 1; i < 3; i++)
        {
            var d = def.Defaults.ElementAtOrDefault(i - 1);
            if (d.Hex != null) fixedC[i] = FabricCatalog.Hex(d.Hex);
            else rel[i] = d.RelativeToFirst;
        }
        // Threads per tile are rounded to a multiple of 4, at least 4, so that the Twill rule
        // (iu+iv)&3 also repeats. For a 50 mm tile with 0.6 mm thread, 50/0.6/4 ≈ 20.8 rounds to
        // 21, giving 84 threads of about 0.595 mm.
        float tileMm = cm * 10f;
        // タイルの端で布目が途切れないよう、タイル1枚に糸を整数本（4の倍数）入れる
        int threads = Math.Max(4, (int)MathF.Round(tileMm / mat.ThreadMm / 4f) * 4);
        float te = tileMm / threads; // 糸1本あたりの mm

        var px = new Rgba32[dim * dim];
        var wt = new Rgba32[dim * dim];
        Parallel.For(0, dim, py =>
        {
            for (int x = 0; x < dim; x++)
            {
                int pi = py * dim + x;
                float a1 = 0, a2 = 0;
                if (tile != null) { a1 = tile.A1[pi]; a2 = tile.A2[pi]; }
                float bg = 1 - a1 - a2;
                WeaveAt(mat, (x + 0.5f) / dim * tileMm, (py + 0.5f) / dim * tileMm, te, threads,
                    out float shade, out float white);
                // 地の色で染まる割合
                float wBase = bg * rel[0] + a1 * rel[1] + a2 * rel[2];
                // wBase is the share dyed by the first colour: the ground plus any relative slots.
                // The weight is that share after shading and whitening, while the colour image
                // below keeps only fixed colours and white.
                float r = shade * (1 - white) * wBase;
                float g = shade * ((1 - white) * (a1 * fixedC[1].Item1 + a2 * fixedC[2].Item1) + white);
                float b = shade * ((1 - white) * (a1 * fixedC[1].Item2 + a2 * fixedC[2].Item2) + white);
                float w2 = shade * ((1 - white) * (a1 * fixedC[1].Item3 + a2 * fixedC[2].Item3) + white);
                // 色の画像には固定色と白だけを入れ、地の色はシーン側で重みに従って染める
                px[pi] = new Rgba32(B(g), B(b), B(w2), 255);
                wt[pi] = new Rgba32(B(r), 0, 0, 255); // 重み：染まる割合（赤チャンネル）
            }
        });
        // The weight is saved before the base, and the fast path needs both. A base file on disk
        // therefore always means its weight file was already written.
        SaveTile(weightP, wt, dim, dim);
        SaveTile(baseP, px, dim, dim);
        }
        return new SceneTile(baseP, weightP, cm, cm, mat.Roughness);
    }

    private static void SaveTile(string p, Rgba32[] data, int w, int h)
    {
        // The pixel array is read as row-major w×h. Writing to a temporary file and committing
        // stops readers from seeing a half-written PNG.
        using var img = Image.LoadPixelData<Rgba32>(data, w, h);
        // 一時ファイルに書いてから置き換える（書きかけを読まれない）
        string tmp = Utilities.AtomicFile.TempPath(p, ".tmp");
        img.SaveAsPng(tmp); Utilities.AtomicFile.Commit(tmp, p);
    }

    /// <summary>
    /// 柄画像をシーン用のテクスチャ（色と染め重み）に起こす。
    /// 透明な部分は地の色で染まるよう重みに回す。
    /// Single（1枚置き）は縁を付けて clamp、それ以外は繰り返し（wrap）で敷く。
    /// </summary>
    private static SceneTile EnsureImageSceneTile(string cacheDir, FabricChoice choice, LoadedImage im)
    {
        var mat = FabricCatalog.MaterialOf(choice.Material);
        float repU = (float)choice.EffectiveScaleCm;
        // The vertical repeat follows the image aspect. For example, repU 20 cm with a 400×200
        // image gives repV = 10 cm.
        float repV = repU * im.H / im.W;              // 実寸で1回（たて横比を変えない）
        bool single = choice.Single;

        int pad = single ? SinglePad : 0;              // 1枚置きの縁（clamp で伸びる端を地の色にする）
        int w = im.W + pad * 2, h = im.H + pad * 2;

        string fabDir = Path.Combine(cacheDir, "fabric_tex");
        Directory.CreateDirectory(fabDir);
        // Formatting uses the invariant culture, so the decimal separator does not depend on the
        // machine. With "0.##", 12.345 becomes 12.35, so scales that differ only after two
        // decimals share one file.
        string key = string.Create(CultureInfo.InvariantCulture, $"{Version}_{mat.Id}_img_{choice.Image}_{(single ? "s" : "t")}_{repU:0.##}");
        string baseP = Path.Combine(fabDir, key + ".png");
        string weightP = Path.Combine(fabDir, key + "_w.png");

        // A single image uses clamp, so the texture stretches its padded border instead of
        // repeating.
        string mode = single ? "clamp" : "wrap";
        string sidecar = $"<texture>\n    <address coord=\"u\" mode=\"{mode}\" />\n    <address coord=\"v\" mode=\"{mode}\" />\n" +
                         "    <filter mode=\"anisotropic\" anisotropy=\"8\" />\n    <mipmap enable=\"true\" />\n</texture>\n";
        foreach (var p in new[] { baseP, weightP })
        {
            string xml = Path.ChangeExtension(p, ".xml");
            lock (DrawLock) if (!File.Exists(xml)) File.WriteAllText(xml, sidecar);
        }

        // 縁の分を PadU/PadV で知らせる
        var stMeta = new SceneTile(baseP, weightP, repU, repV, mat.Roughness, single,
            pad / (float)im.W, pad / (float)im.H, $"画像 {im.W}×{im.H}");
        // PadU and PadV give the border as a fraction of the image. For example, a pad of 4 on a
        // 200 px wide image gives 0.02.
        if (File.Exists(baseP) && File.Exists(weightP)) return stMeta;

        lock (DrawLock)
        {
        if (File.Exists(baseP) && File.Exists(weightP)) return stMeta;

        float tileMm = repU * 10f, tileVMm = repV * 10f;
        int threads = Math.Max(4, (int)MathF.Round(tileMm / mat.ThreadMm / 4f) * 4);
        float te = tileMm / threads;
        int threadsV = Math.Max(4, (int)MathF.Round(tileVMm / mat.ThreadMm / 4f) * 4);
        float tileVw = single ? tileVMm : threadsV * te;
        // Only repeating images wrap the weave, with threads rounded as in EnsureSceneTile, so the
        // weave is seamless at the tile edge.
        int wrap = single ? 0 : threads; // 繰り返しのときだけ布目を折り返す

        var px = new Rgba32[w * h];
        var wt = new Rgba32[w * h];
        Parallel.For(0, h, py =>
        {
            for (int x = 0; x < w; x++)
            {
                int pi = py * w + x;
                int ix = x - pad, iy = py - pad;
                if (ix < 0 || iy < 0 || ix >= im.W || iy >= im.H)
                {
                    // Border pixels carry no print colour and full weight, so a clamped edge shows
                    // the first colour on every side.
                    px[pi] = new Rgba32(0, 0, 0, 255); wt[pi] = new Rgba32(255, 0, 0, 255); // 縁は柄なし／全部地の色で染まる
                    continue;
                }

                var rp = im.Px[iy * im.W + ix];
                WeaveAt(mat, (ix + 0.5f) / im.W * tileMm, (iy + 0.5f) / im.H * tileVw, te, wrap,
                    out float shade, out float white, single ? 0 : threadsV);
                float a = rp.A / 255f;
                // The image colour is scaled by its alpha before the white lift, so a transparent
                // pixel leaves only the white term in the colour image.
                float cr = shade * ((1 - white) * a * rp.R / 255f + white);
                float cg = shade * ((1 - white) * a * rp.G / 255f + white);
                float cb = shade * ((1 - white) * a * rp.B / 255f + white);
                // The weight gets the transparent share (1 − a), scaled like the fixed slots in
                // EnsureSceneTile. For example, a = 0.25 with shade 1 and white 0 gives a weight
                // of 0.75.
                px[pi] = new Rgba32(B(cr), B(cg), B(cb), 255);
                // 透明な部分だけ地の色で染まる
                wt[pi] = new Rgba32(B(shade * (1 - white) * (1 - a)), 0, 0, 255);
            }
        });
        // As in EnsureSceneTile, the weight is saved before the base.
        SaveTile(weightP, wt, w, h);
        SaveTile(baseP, px, w, h);
        }

        return stMeta;
    }

    /// <summary>「画像を追加」ボタン用のサムネイル</summary>
    public static string EnsureAddImageThumb(string cacheDir)
    {
        string dir = Path.Combine(cacheDir, "fabric_thumbs");
        Directory.CreateDirectory(dir);
        string p = Path.Combine(dir, Version + "_add_image.png");
        if (File.Exists(p)) return p;
        // The icon is drawn once per Version and then reused from disk.
        const int S = 96;
        var px = new Rgba32[S * S];
        for (int y = 0; y < S; y++)
            for (int x = 0; x < S; x++)
            {
                // 枠の中に「＋」。外側は明るい灰色
                bool frame = (x >= 18 && x < 78) && ((y >= 22 && y < 25) || (y >= 71 && y < 74) || (y >= 22 && y < 74 && (x < 21 || x >= 75)));
                // Draw priority is plus, then frame, then dot, then background. The frame is two 3
                // px horizontal bars at y 22 and 71, plus 3 px side bars, within x 18..77. The
                // plus has 4 px arms, 28 px long, centred near (48, 48). The dot has radius 5,
                // since r² < 25.
                bool plus = (x >= 46 && x < 50 && y >= 34 && y < 62) || (y >= 46 && y < 50 && x >= 34 && x < 62);
                bool dot = (x - 32) * (x - 32) + (y - 34) * (y - 34) < 25; // 金の点
                px[y * S + x] = plus ? new Rgba32(40, 110, 220, 255) : frame ? new Rgba32(110, 116, 126, 255) : dot ? new Rgba32(242, 193, 78, 255) : new Rgba32(232, 234, 238, 255);
            }
        SaveTile(p, px, S, S);
        return p;
    }

    // ------------------------------------------------------------------
    // 「gen:」で始まる名前の生成テクスチャ（gen:tortoise、gen:fabric/素材/柄/色）
    /// <summary>生成テクスチャを用意してパスを返す。gen: でなければ null</summary>
    public static string? EnsureItemTexture(string cacheDir, string name)
    {
        if (!name.StartsWith("gen:", StringComparison.Ordinal)) return null;
        string dir = Path.Combine(cacheDir, "item_tex");
        Directory.CreateDirectory(dir);
        // Every character that is not a letter or digit becomes '_'. For example,
        // "gen:fabric/cotton/dot/#FF0000" becomes "<Version>_fabric_cotton_dot__FF0000.png".
        string p = Path.Combine(dir, $"{Version}_" + new string(name[4..].Select(ch => char.IsLetterOrDigit(ch) ? ch : '_').ToArray()) + ".png");
        // テクスチャ設定（XML）は一度だけ書く
        string xmlPath = Path.ChangeExtension(p, ".xml");
        lock (DrawLock) if (!File.Exists(xmlPath))
            File.WriteAllText(xmlPath, "<texture>\n    <address coord=\"u\" mode=\"wrap\" />\n    <address coord=\"v\" mode=\"wrap\" />\n    <filter mode=\"anisotropic\" anisotropy=\"8\" />\n    <mipmap enable=\"true\" />\n</texture>\n");
        if (File.Exists(p)) return p;

        // 同じ画像を同時に描かないよう排他する
        lock (DrawLock)
        {
            if (File.Exists(p)) return p;
            Rgba32[]? data = null;
            // 256 is the size used for tortoise. DrawItemFabric replaces it with the pattern's
            // tile size through its out parameter.
            int n = 256;
            // A fabric name needs at least four segments: "fabric", then material, pattern and hex
            // colour.
            var path = name[4..].Split('/');
            if (path[0] == "tortoise") data = DrawTortoise(n);
            else if (path[0] == "fabric" && path.Length >= 4) // 生地（素材・柄・色）を平面に焼き込む
                data = DrawItemFabric(path[1], path[2], path[3], out n);
            // For an unrecognised generator name no PNG is written, but the sidecar XML above
            // remains.
            if (data == null) return null;
            using var img = Image.LoadPixelData<Rgba32>(data, n, n);
            string tmp = Utilities.AtomicFile.TempPath(p, ".tmp");
            img.SaveAsPng(tmp); Utilities.AtomicFile.Commit(tmp, p);
        }
        return p;
    }

    /// <summary>生地（素材・柄・色）を平面のテクスチャに焼き込む</summary>
    private static Rgba32[] DrawItemFabric(string materialId, string patternId, string hex, out int n)
    {
        var mat = FabricCatalog.MaterialOf(materialId);
        var def = FabricCatalog.PatternOf(patternId) ?? FabricCatalog.Patterns[0];
        // The texture size comes from the pattern's own TilePx, so the cached PatternTile can be
        // indexed pixel for pixel.
        n = def.TilePx;
        var (r, g, b) = FabricCatalog.Hex(hex);
        var cols = new (float, float, float)[3];
        cols[0] = (r, g, b);
        for (int i = 1; i < 3; i++)
        {
            var d = def.Defaults.ElementAtOrDefault(i - 1);
            // The two secondary colours follow the same default rule as PaletteOf, based on the
            // hex in the name.
            cols[i] = d.Hex != null ? FabricCatalog.Hex(d.Hex) : (r * d.RelativeToFirst, g * d.RelativeToFirst, b * d.RelativeToFirst);
        }
        var tile = def.Id == "solid" ? null : TileOf(def.Id, n);
        float tileMm = (float)def.ScaleCm * 10f;
        // The thread count is rounded as in EnsureSceneTile, so this baked texture also repeats
        // seamlessly.
        int threads = Math.Max(4, (int)MathF.Round(tileMm / mat.ThreadMm / 4f) * 4);
        float te = tileMm / threads;
        // The lambda below cannot capture the out parameter n, so it uses the copy nn.
        int nn = n;
        var px = new Rgba32[n * n];
        Parallel.For(0, n, py =>
        {
            for (int x = 0; x < nn; x++)
            {
                int pi = py * nn + x;
                float a1 = 0, a2 = 0;
                if (tile != null) { a1 = tile.A1[pi]; a2 = tile.A2[pi]; }
                float bg = 1 - a1 - a2;
                WeaveAt(mat, (x + 0.5f) / nn * tileMm, (py + 0.5f) / nn * tileMm, te, threads, out float shade, out float white);
                // 柄の3色に布目の陰と白っぽさをかける
                float rr = shade * ((1 - white) * (bg * cols[0].Item1 + a1 * cols[1].Item1 + a2 * cols[2].Item1) + white);
                // The three pattern colours are mixed by coverage, lifted toward white, then
                // shaded — the same order RenderPiece uses, here with a wrapped weave.
                float rg = shade * ((1 - white) * (bg * cols[0].Item2 + a1 * cols[1].Item2 + a2 * cols[2].Item2) + white);
                float rb = shade * ((1 - white) * (bg * cols[0].Item3 + a1 * cols[1].Item3 + a2 * cols[2].Item3) + white);
                px[pi] = new Rgba32(B(rr), B(rg), B(rb), 255);
            }
        });
        return px;
    }

    private static Rgba32[] DrawTortoise(int n)
    {
        var px = new Rgba32[n * n];
        Parallel.For(0, n, py =>
        {
            for (int x = 0; x < n; x++)
            {
                float u = (x + 0.5f) / n, v = (py + 0.5f) / n;
                // Three octaves with 4, 9 and 19 cells and separate seeds are summed. The sum is
                // then mapped so that 0.42 or less gives 0 and 0.58 or more gives 1, producing the
                // dark patches.
                float sh = Math.Clamp((0.55f * CellNoise(u, v, 4, 1129) + 0.3f * CellNoise(u, v, 9, 1130) + 0.15f * CellNoise(u, v, 19, 1131) - 0.42f) / 0.16f, 0, 1);
                // The 13-cell octave adds streaks only where it exceeds 0.7, fully at 0.8.
                // Multiplying by (1 − sh) keeps them out of the dark patches.
                float line = Math.Clamp((CellNoise(u, v, 13, 1132) - 0.7f) / 0.1f, 0, 1) * (1 - sh);
                // Each channel blends a light colour and a dark colour by sh, and the streaks
                // lighten red and green only.
                float r = 0.72f * (1 - sh) + 0.16f * sh + 0.12f * line;
                float g = 0.42f * (1 - sh) + 0.08f * sh + 0.12f * line;
                float b = 0.14f * (1 - sh) + 0.04f * sh;
                px[py * n + x] = new Rgba32(B(r), B(g), B(b), 255);
            }
        });
        return px;
    }

    /// <summary>
    /// 柄のサムネイル（綿・指定色で、柄の繰り返し2回分を描く）
    /// </summary>
    public static string? EnsurePatternThumb(string cacheDir, string patternId, string firstHex, string[]? colors = null)
    {
        // The thumbnail is always cotton. A null first colour becomes a light blue, and missing
        // second and third colours fall back to the pattern defaults in PaletteOf.
        var look = new FabricLook { Material = "cotton", Pattern = patternId, Colors = new[] { firstHex ?? "#9FCBF0", colors?.ElementAtOrDefault(1), colors?.ElementAtOrDefault(2) } };
        // The span is two repeats of the look's effective scale, so the square shows the pattern
        // repeating.
        return EnsureThumb(cacheDir, "p_" + look.Key, look, (float)look.EffectiveScaleCm * 2f);
    }

    /// <summary>素材のサムネイル（指定色の無地で布目を見せる）</summary>
    public static string? EnsureMaterialThumb(string cacheDir, string materialId, string colorHex)
    {
        var look = new FabricLook { Material = materialId, Pattern = "solid", Colors = new[] { colorHex ?? "#9FCBF0", null, null } };
        var mat = FabricCatalog.MaterialOf(materialId);
        // The span is the material's ThreadMm times 1.4, passed as the cm width. Materials with
        // wider threads therefore get a wider square.
        return EnsureThumb(cacheDir, "m_" + look.Key, look, mat.ThreadMm * 1.4f);
    }

    /// <summary>サムネイルを RenderPiece と同じ描き方で描く（cm 四方を 96px に収める）</summary>
    private static string? EnsureThumb(string cacheDir, string key, FabricLook look, float cm)
    {
        string dir = Path.Combine(cacheDir, "fabric_thumbs");
        Directory.CreateDirectory(dir);
        // Every character that is not a letter or digit becomes '_', matching the rule used for
        // item textures.
        string raw = Version + "_" + new string(key.Select(ch => char.IsLetterOrDigit(ch) ? ch : '_').ToArray());
        // パス長の上限に備え、長い名前は先頭とハッシュで縮める
        if (raw.Length > 120)
            raw = raw[..80] + "_" + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(key)))[..8];
        // Names longer than 120 characters are cut to 80, then given the first 8 hex digits of the
        // SHA-256 of the original key, so long keys still map to separate files.
        string p = Path.Combine(dir, raw + ".png");
        if (File.Exists(p)) return p;
        // 同じサムネイルはキーごとに1回だけ描く（別のキーは並列に描ける）
        var gate = ThumbGates.GetOrAdd(p, _ => new object());
        lock (gate)
        {
        // Repeated under the gate, because another thread may have written the file while this one
        // waited.
        if (File.Exists(p)) return p;

        // The frame spans cm on both sides: VMax = cm/100 m and ppm = 96/(cm/100). With cm = 10,
        // that is 0.1 m at 960 px/m. It has no anchor offset, no mirroring and a fully opaque
        // mask.
        var framed = RenderPiece(look, new PieceFrame(96, 96, 0, cm / 100d, 96d / (cm / 100d), 0, 0, 1f), Enumerable.Repeat((byte)255, 96 * 96).ToArray());
        using var img = Image.LoadPixelData<Rgba32>(framed, 96, 96);
        string tmp = Utilities.AtomicFile.TempPath(p, ".tmp");
        img.SaveAsPng(tmp); Utilities.AtomicFile.CommitOrKeep(tmp, p);
        }
        return p;
    }
}
