/*
 * Moves baked cloth vertices straight out from the seat's vertical centre line whenever they sit
 * inside a rounded-rectangle outline built from the seat's X and Z half extents, below the seat
 * top or within UpCm above it. Apply copies the positions, then works frames LeadIn to Frames-1 in
 * parallel. Each frame touches only its own slice of the array, so only the shared counters need a
 * lock. On decides whether the step runs at all.
 */
using System.Numerics;

namespace NorroRia.Bake;

/// <summary>
/// Lifts baked cloth outward around a seat so it drapes over it instead of
/// sinking in. On by default; <c>EVSALIA_SEAT_DRAPE=0</c> turns it off.
///
/// Shape: for every vertex below the seat top (plus a fade band above it) the
/// horizontal distance to the seat's centre line is compared against a
/// rounded-rectangle outline built from the seat's half extents. Vertices
/// inside that outline are moved radially outward; the amount fades out with
/// height above the seat top and near the seat's centre.
/// </summary>
public static class SeatDrape
{
    public const string Tag = "|seatdrape2";

    private const float ClearCm = -0.3f;
    private const float UpCm = 8f;
    private const float Keep = 0.03f;
    private const float Out = 0.01f;
    private const float CoreIn = 0.1f, CoreOut = 0.25f;

    /// <summary>
    /// Moved counts vertex-frame pairs that were moved, summed over all frames; WorstCm is the
    /// largest single lift.
    /// </summary>
    public sealed record Result(BakeData Bake, long Moved, float WorstCm);

    /// <param name="min">world min point of the seat-fabric sweep</param>
    /// <param name="max">world max point of the seat-fabric sweep</param>
    public static Result Apply(BakeData cloth, Vector3 min, Vector3 max,
        int threads)
    {
        // The clone leaves the input BakeData untouched. Positions are frame-major, with n
        // vertices of three floats per frame.
        float[] pos = (float[])cloth.Positions.Clone();
        int n = cloth.Verts;
        float cx = (min.X + max.X) * 0.5f, cz = (min.Z + max.Z) * 0.5f;
        float hx = (max.X - min.X) * 0.5f, hz = (max.Z - min.Z) * 0.5f;
        float top = max.Y;
        long moved = 0; float worst = 0;
        object gate = new();
        // Frames before LeadIn are never changed. No lock is taken on pos because each frame index
        // writes only its own slice.
        Parallel.For(cloth.LeadIn, cloth.Frames,
            new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, threads) },
            f =>
            {
                int local = 0; float localWorst = 0;
                for (int v = 0; v < n; v++)
                {
                    int i = (f * n + v) * 3;
                    float y = pos[i + 1];
                    if (y >= top + UpCm) continue;
                    float dx = pos[i] - cx, dz = pos[i + 2] - cz;
                    float r = MathF.Sqrt(dx * dx + dz * dz);
                    // Vertices on the centre line are skipped because the outward direction would
                    // divide by r.
                    if (r < 1e-3f) continue;
                    // rounded-rectangle blend g(ρ): bulges toward the corners
                    float ax = MathF.Abs(dx) / r / hx, az = MathF.Abs(dz) / r / hz;
                    ax *= ax; ax *= ax; ax *= ax; ax *= ax;   // ^16
                    az *= az; az *= az; az *= az; az *= az;
                    // d is (ax+az)^(-1/16) plus ClearCm, the outline radius in this vertex's
                    // direction. For example, along X (dz=0) with hx=20, az is 0 and d = 20 - 0.3
                    // = 19.7.
                    float d = 1 / MathF.Sqrt(MathF.Sqrt(MathF.Sqrt(MathF.Sqrt(ax + az)))) + ClearCm;
                    // pivot sits slightly outside d and shrinks as r falls. With d=19.7 and r=10
                    // it is 19.897 - 0.291 = 19.606, so the raw lift is about 9.6.
                    float pivot = d * (1f + Out) - Keep * (d - r);
                    if (r >= pivot) continue;
                    // The height factor is 1 at or below the seat top and falls linearly to 0 at
                    // top+UpCm. The next line smooths it with smoothstep.
                    float vf = y <= top ? 1 : 1 - (y - top) / UpCm;
                    vf = vf * vf * (3 - 2 * vf);
                    // The core factor is 0 for r/d ≤ 0.1 and 1 for r/d ≥ 0.25, with smoothstep
                    // between, so vertices near the centre barely move.
                    float core = Math.Clamp((r / d - CoreIn) / (CoreOut - CoreIn), 0f, 1f);
                    vf *= core * core * (3 - 2 * core);
                    float lift = (pivot - r) * vf;
                    // Lifts of 0.005 or less are neither applied nor counted.
                    if (lift <= 0.005f) continue;
                    // Scaling dx and dz by m keeps the direction and sets the new radius to
                    // r+lift.
                    float m = (r + lift) / r;
                    pos[i] = cx + dx * m;
                    pos[i + 2] = cz + dz * m;
                    local++;
                    if (lift > localWorst) localWorst = lift;
                }
                // Totals are merged once per frame rather than once per vertex.
                if (local > 0) lock (gate) { moved += local; worst = Math.Max(worst, localWorst); }
            });
        return new Result(cloth with { Positions = pos }, moved, worst);
    }

    /// <summary>
    /// Read once. Any value other than "0", unset included, leaves the step on.
    /// </summary>
    public static readonly bool On =
        Environment.GetEnvironmentVariable("EVSALIA_SEAT_DRAPE") != "0";
}
