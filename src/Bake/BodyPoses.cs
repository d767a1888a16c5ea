/*
 * Positional record bundling a pose track's matrix array, counts, timing and bone names.
 */
namespace NorroRia.Bake;

public sealed record BodyPoses(
    float[] Matrices,
    int Frames,
    int LeadIn,
    int BoneCount,
    float Dt,
    string[] BoneNames);
