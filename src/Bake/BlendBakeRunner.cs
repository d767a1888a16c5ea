/*
 * The per-frame runs of the light garments over a whole pose track. SkinAcrossFrames skins a
 * garment (or any mesh given by its triangles) with its bone weights for every frame, in parallel,
 * into a bake. TuckInside keeps an inner bake inside an outer one frame by frame with the light
 * garments' fixed push settings (0.5 cm deep, reach 6 cm); only the rim reach, the movable mask and
 * the hem limit vary. ATOI_LIGHT_NOFRAMETUCK=1 returns the inner bake unchanged.
 */
namespace NorroRia.Bake;

public static class BlendBakeRunner
{
    public static BakeData SkinAcrossFrames(GarmentBaker.Garment g, float[] rest, int[] idx, float[] w, BodyPoses poses) =>
        SkinAcrossFrames(g.OrientedIndices, rest, idx, w, poses);

    /// <summary>
    /// 行列の列 m（骨 bones 本・frames コマ）で skin する形。助走と 1 コマの時間は 0 のまま（腕の網のように、
    /// 押す相手にだけ使う焼き用）。
    /// </summary>
    public static BakeData SkinAcrossFrames(GarmentBaker.Garment g, float[] rest, int[] idx, float[] w, float[] m, int bones, int frames) =>
        SkinAcrossFrames(g.OrientedIndices, rest, idx, w, new BodyPoses(m, frames, 0, bones, 0f, []));

    public static BakeData SkinAcrossFrames(uint[] indices, float[] rest, int[] idx, float[] w, BodyPoses poses)
    {
        int n3 = rest.Length;
        var pos = new float[poses.Frames * n3];
        Parallel.For(0, poses.Frames, f =>
            LightGarments.SkinFrame(rest, idx, w, poses.Matrices, f * poses.BoneCount * 12, pos, f * n3));
        return new BakeData(pos, poses.Frames, poses.LeadIn, n3 / 3, poses.Dt, indices);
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
