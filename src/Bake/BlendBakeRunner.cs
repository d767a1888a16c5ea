/*
 * The per-frame runs of the light garments over a whole pose track. SkinAcrossFrames skins a
 * garment (or a body part made into one) with its bone weights for every frame, in parallel, into
 * a bake. TuckInside keeps an inner bake inside an outer one frame by frame with the light
 * garments' fixed push settings (0.5 cm deep, reach 6 cm); only the rim reach, the movable mask and
 * the hem limit vary. ATOI_LIGHT_NOFRAMETUCK=1 returns the inner bake unchanged.
 */
namespace NorroRia.Bake;

public static class BlendBakeRunner
{
    /// <summary>
    /// 行列の列 m（骨 bones 本・frames コマ）で skin する。助走と 1 コマの時間は 0 のまま（焼きに要るなら呼ぶ側が後から入れる。
    /// 腕の網のように押す相手にだけ使う焼きには要らない）。
    /// </summary>
    public static BakeData SkinAcrossFrames(GarmentBaker.Garment g, float[] rest, int[] idx, float[] w, float[] m, int bones, int frames)
    {
        int n3 = rest.Length;
        var pos = new float[frames * n3];
        Parallel.For(0, frames, f => LightGarments.SkinFrame(rest, idx, w, m, f * bones * 12, pos, f * n3));
        return new BakeData(pos, frames, 0, n3 / 3, 0f, g.OrientedIndices);
    }

    public static async Task<BakeData> TuckInside(BakeData inner, BakeData outer, bool[] outerFace, float outFraction,
        bool[]? movable = null, float hemBelowCm = float.PositiveInfinity)
    {
        if (Environment.GetEnvironmentVariable("ATOI_LIGHT_NOFRAMETUCK") == "1") return inner;
        var r = await Task.Run(() => NorroRia.Bake.TuckInside.Apply(inner, outer, outerFace,
            0.5f, 3, 6f, outFraction, null, movable, 12, 0, null, hemBelowCm, 0, null, false, false));
        return r.Bake;
    }
}
