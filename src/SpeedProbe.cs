/*
 * Times a fixed series of CPU workloads with one shared Stopwatch and returns the milliseconds in
 * a Result record, which Describe turns into one line. Each section restarts the stopwatch just
 * before its measured loop, so setup such as filling the byte array or building the polygon is
 * left out of the timing. When the table passed in has a face_oval region, Run also times lookups
 * against it.
 */
using System.Diagnostics;
using System.Numerics;

namespace NorroRia;

/// <summary>
/// 端末の速さを測っておく調書。
///
/// ここで計算にかかる時間を記録しておくと、顔の処理が遅いときに
/// 端末の速さのせいか、自分たちの処理のせいかを分けられる。
/// </summary>
public static class SpeedProbe
{
    /// <summary>
    /// 端末の速さを測る。
    /// </summary>
    public static Result Run(FaceRegionTable? table = null)
    {
        // The first section is timed from StartNew, so it needs no Restart, and plainMs is read
        // before the byte array is allocated and filled.
        var sw = Stopwatch.StartNew();
        // 素の計算。
        double sum = 0;
        for (int i = 0; i < 20000000; i++)
            sum += i * 0.5;
        long plainMs = sw.ElapsedMilliseconds;

        // 約105万バイトを20周読む。
        var bytes = new byte[1048576];
        for (int i = 0; i < bytes.Length; i++)
            bytes[i] = (byte)(i & 0xFF);
        sw.Restart();
        long sum2 = 0;
        for (int round = 0; round < 20; round++)
            for (int i = 0; i < bytes.Length; i++)
                sum2 += bytes[i];
        long arrayMs = sw.ElapsedMilliseconds;

        // 約105万のfloatを10回確保し直して埋める。
        sw.Restart();
        double sum3 = 0;
        for (int round = 0; round < 10; round++)
        {
            // A new array is allocated on every round inside the timed region, so floatMs includes
            // the cost of allocation as well as the fill.
            var arr = new float[bytes.Length];
            for (int i = 0; i < arr.Length; i++) arr[i] = i * 0.5f;
            sum3 += arr[arr.Length - 1];
        }
        long floatMs = sw.ElapsedMilliseconds;

        // 点の内外。
        var poly = new Vector2[36];
        // Builds a 36-vertex circle centred at (0.5, 0.5) with radius 0.4 in UV space.
        for (int i = 0; i < poly.Length; i++)
        {
            float a = i * MathF.PI * 2f / poly.Length;
            poly[i] = new Vector2(0.5f + 0.4f * MathF.Cos(a), 0.5f + 0.4f * MathF.Sin(a));
        }
        sw.Restart();
        int hits = 0;
        for (int i = 0; i < 1000000; i++)
        {
            // Over the loop, i visits each point of a 1000 by 1000 grid once: for i = 1234, u =
            // 0.234 and v = 0.001.
            float u = (i % 1000) / 1000f, v = ((i / 1000) % 1000) / 1000f;
            if (PointInPolygon(poly, u, v)) hits++;
        }
        long polyMs = sw.ElapsedMilliseconds;

        // Vector2 の演算。
        sw.Restart();
        Vector2 acc = Vector2.Zero;
        for (int i = 0; i < 5000000; i++)
            acc += new Vector2(i * 0.001f, i * 0.002f);
        long vecMs = sw.ElapsedMilliseconds;

        // 顔領域表の判定。
        long tableMs = 0, skinMs = 0;
        int hits2 = 0;
        if (table is not null && table.Regions.ContainsKey("face_oval"))
        {
            sw.Restart();
            for (int i = 0; i < 1000000; i++)
            {
                float u = (i % 1000) / 1000f, v = ((i / 1000) % 1000) / 1000f;
                if (table.Contains("face_oval", u, v)) hits2++;
            }
            tableMs = sw.ElapsedMilliseconds;

            sw.Restart();
            for (int i = 0; i < 1000000; i++)
            {
                float u = (i % 1000) / 1000f, v = ((i / 1000) % 1000) / 1000f;
                // A skin hit is a face_oval point that lies outside every hole region the table
                // has; hole names missing from Regions are skipped rather than queried.
                if (!table.Contains("face_oval", u, v)) continue;
                bool hole = false;
                foreach (string h in SkinHoles)
                    if (table.Regions.ContainsKey(h) && table.Contains(h, u, v)) { hole = true; break; }
                if (!hole) hits2++;
            }
            skinMs = sw.ElapsedMilliseconds;
        }

        // 囲み枠の読み。
        long boundsBoxMs = 0, boundsRingMs = 0;
        double sum5 = 0;
        if (table is not null && table.Regions.ContainsKey("face_oval"))
        {
            sw.Restart();
            for (int i = 0; i < 1000000; i++)
            {
                var (bnl, bnt, bnr, bnb) = table.BoundsUv("face_oval");
                sum5 += bnr - bnl;
            }
            boundsBoxMs = sw.ElapsedMilliseconds;
        }
        if (table is not null && table.Regions.ContainsKey("lips"))
        {
            sw.Restart();
            for (int i = 0; i < 1000000; i++)
            {
                var (bxl, bxt, bxr, bxb) = table.BoundsUv("lips");
                sum5 += bxr - bxl;
            }
            boundsRingMs = sw.ElapsedMilliseconds;
        }

        // Checksum adds up the output of every loop, so each measured loop contributes to the
        // value the caller receives.
        return new Result(plainMs, arrayMs, floatMs, polyMs, vecMs,
            sum + sum2 + sum3 + hits + acc.X + hits2 + sum5)
        { TableMs = tableMs, SkinMs = skinMs, BoundsMs = boundsBoxMs, BoundsRingMs = boundsRingMs };
    }

    // 肌の抜きで顔領域から引く口・目・眉の5つ。
    static readonly string[] SkinHoles = { "lips_outer", "eye_left", "eye_right", "brow_left", "brow_right" };

    /// <summary>
    /// Even-odd ray test: j trails i, starting from the last vertex, so the closing edge is
    /// included. Each edge that straddles y = v and crosses to the right of u flips inside, and the
    /// straddle check means the divisor is never zero.
    /// </summary>
    private static bool PointInPolygon(Vector2[] polygon, float u, float v)
    {
        bool inside = false;
        for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
        {
            if ((polygon[i].Y > v) != (polygon[j].Y > v) &&
                u < polygon[i].X + (v - polygon[i].Y) / (polygon[j].Y - polygon[i].Y) * (polygon[j].X - polygon[i].X))
                inside = !inside;
        }
        return inside;
    }

    /// <summary>この端末の速さを書いた1行。</summary>
    public static string Describe(FaceRegionTable? table = null)
    {
        // Each call runs the whole benchmark again synchronously. The table fields are appended
        // whenever a table is given, and they show 0 for any section skipped because its key is
        // missing.
        var r = Run(table);
        string line =
            $"素の計算 {r.PlainMs}ms／byte読み {r.ArrayMs}ms／float確保 {r.FloatMs}ms／" +
            $"多角形 {r.PolygonMs}ms／Vector2 {r.VectorMs}ms";
        if (table is not null)
            line += $"／**表1回 {r.TableMs}ms／表6回(肌) {r.SkinMs}ms／BoundsUv(loop) {r.BoundsMs}ms／BoundsUv(ring) {r.BoundsRingMs}ms**";
        return line;
    }

    /// <summary>
    /// The positional values come from sections that always run; each init property keeps its
    /// default of 0 unless its table section ran.
    /// </summary>
    public sealed record Result(long PlainMs, long ArrayMs, long FloatMs, long PolygonMs, long VectorMs, double Checksum)
    {
        /// <summary>顔領域表の判定100万回。</summary>
        public long TableMs { get; init; }
        /// <summary>肌の抜きの判定100万回。</summary>
        public long SkinMs { get; init; }
        /// <summary>face_oval の囲み枠読み100万回。</summary>
        public long BoundsMs { get; init; }
        /// <summary>lips の囲み枠読み100万回。</summary>
        public long BoundsRingMs { get; init; }
    }
}
