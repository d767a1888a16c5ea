/*
 * Stand-in for the bridge's cloth bakes (rbfx_cloth_bake_motion, _motion2, _motion3 and
 * _settle). No cloth is simulated: a motion bake carries the garment's start shape through the
 * frames by its own skin weights (each pose is one skinning matrix per bone, twelve floats: the
 * images of the x, y and z axes, then the translation, as SkinnedPose writes them), and a
 * settle bake hands back the start shape as already at rest. Progress counts finished frames, and
 * a set cancel flag stops the bake with InvalidState.
 */
#include "rbfx_stub.h"

#include <string.h>
#include <time.h>

static double NowMs(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec * 1000.0 + ts.tv_nsec / 1e6;
}

static int SkinFrames(uint32_t clothVerts, const float *restXyz, const float *startXyz,
                      const int32_t *skinIndices, const float *skinWeights,
                      uint32_t boneCount, int32_t frames, const float *poses,
                      float *outXyz, int32_t *progress, int32_t *cancel, int32_t *framesDone)
{
    const float *shape = startXyz ? startXyz : restXyz;
    *framesDone = 0;
    for (int32_t f = 0; f < frames; f++)
    {
        if (cancel && __atomic_load_n(cancel, __ATOMIC_RELAXED) != 0)
            return rbfx_stub_fail(RBFX_INVALID_STATE, "cloth bake cancelled at frame %d", f);
        const float *pose = poses + (size_t)f * boneCount * 12;
        float *out = outXyz + (size_t)f * clothVerts * 3;
        for (uint32_t v = 0; v < clothVerts; v++)
        {
            const float *p = shape + (size_t)v * 3;
            float x = 0, y = 0, z = 0, total = 0;
            for (int k = 0; k < 4; k++)
            {
                int32_t bone = skinIndices[(size_t)v * 4 + k];
                float w = skinWeights[(size_t)v * 4 + k];
                if (w <= 0 || bone < 0 || (uint32_t)bone >= boneCount) continue;
                const float *m = pose + (size_t)bone * 12;
                x += w * (m[0] * p[0] + m[3] * p[1] + m[6] * p[2] + m[9]);
                y += w * (m[1] * p[0] + m[4] * p[1] + m[7] * p[2] + m[10]);
                z += w * (m[2] * p[0] + m[5] * p[1] + m[8] * p[2] + m[11]);
                total += w;
            }
            if (total > 0) { out[v * 3] = x / total; out[v * 3 + 1] = y / total; out[v * 3 + 2] = z / total; }
            else memcpy(out + v * 3, p, 3 * sizeof(float));
        }
        *framesDone = f + 1;
        if (progress) __atomic_store_n(progress, f + 1, __ATOMIC_RELAXED);
    }
    return RBFX_OK;
}

static int CheckMotion(const ClothBakeSettings *settings, uint32_t clothVerts, const float *restXyz, const float *startXyz,
                       const int32_t *skinIndices, const float *skinWeights, uint32_t boneCount, int32_t frames,
                       const float *poses, const float *outXyz)
{
    if (!settings || clothVerts == 0 || !restXyz || !startXyz || !skinIndices || !skinWeights || boneCount == 0 || frames <= 0 || !poses || !outXyz)
        return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "cloth bake: missing cloth, skin, pose or output data");
    return RBFX_OK;
}

static void FillStats(ClothBakeStats *stats, int32_t frames, double ms)
{
    memset(stats, 0, sizeof(*stats));
    stats->Frames = frames;
    stats->TotalMs = ms;
    stats->SkinMs = ms;
    stats->WorstInsideFrame = stats->WorstDepthFrame = stats->WorstStrainFrame = -1;
}

RBFX_API int32_t rbfx_cloth_bake_motion(ClothBakeSettings *settings, uint32_t clothVerts, const float *restXyz,
    uint32_t clothIndexCount, const uint32_t *clothIndices, const float *setupXyz, const float *startXyz,
    uint32_t pinCount, const uint32_t *pins, const float *tetherMax, uint32_t bodyVerts, const float *bodyXyz,
    uint32_t bodyIndexCount, const uint32_t *bodyIndices, const int32_t *bodySkinIndices, const float *bodySkinWeights,
    const int32_t *clothSkinIndices, const float *clothSkinWeights, uint32_t boneCount, int32_t frames, const float *poses,
    uint32_t extraCount, const ClothBakeExtraNative *extras, float *outXyz, ClothBakeStats *stats, int32_t *progress, int32_t *cancel)
{
    if (!stats) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "cloth bake: stats pointer is null");
    FillStats(stats, 0, 0);
    int rc = CheckMotion(settings, clothVerts, restXyz, startXyz, clothSkinIndices, clothSkinWeights, boneCount, frames, poses, outXyz);
    if (rc != RBFX_OK) return rc;
    double t0 = NowMs();
    int32_t done = 0;
    rc = SkinFrames(clothVerts, restXyz, startXyz, clothSkinIndices, clothSkinWeights, boneCount, frames, poses, outXyz, progress, cancel, &done);
    FillStats(stats, done, NowMs() - t0);
    return rc;
}

static int Motion2(ClothBakeSettings *settings, uint32_t clothVerts, const float *restXyz, const float *startXyz,
    const int32_t *clothSkinIndices, const float *clothSkinWeights, uint32_t boneCount, int32_t frames, const float *poses,
    float *outXyz, ClothBakeStats2 *stats, int32_t *progress, int32_t *cancel)
{
    if (!stats) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "cloth bake: stats pointer is null");
    memset(stats, 0, sizeof(*stats));
    FillStats(&stats->Base, 0, 0);
    int rc = CheckMotion(settings, clothVerts, restXyz, startXyz, clothSkinIndices, clothSkinWeights, boneCount, frames, poses, outXyz);
    if (rc != RBFX_OK) return rc;
    double t0 = NowMs();
    int32_t done = 0;
    rc = SkinFrames(clothVerts, restXyz, startXyz, clothSkinIndices, clothSkinWeights, boneCount, frames, poses, outXyz, progress, cancel, &done);
    FillStats(&stats->Base, done, NowMs() - t0);
    stats->SideCrossedWorstFrame = -1;
    return rc;
}

RBFX_API int32_t rbfx_cloth_bake_motion2(ClothBakeSettings *settings, uint32_t clothVerts, const float *restXyz,
    uint32_t clothIndexCount, const uint32_t *clothIndices, const float *setupXyz, const float *startXyz,
    uint32_t pinCount, const uint32_t *pins, const float *tetherMax, uint32_t bodyVerts, const float *bodyXyz,
    uint32_t bodyIndexCount, const uint32_t *bodyIndices, const int32_t *bodySkinIndices, const float *bodySkinWeights,
    const int32_t *clothSkinIndices, const float *clothSkinWeights, uint32_t boneCount, int32_t frames, const float *poses,
    uint32_t extraCount, const ClothBakeExtra2Native *extras, void *sides, float *outXyz, ClothBakeStats2 *stats,
    int32_t *progress, int32_t *cancel)
{
    return Motion2(settings, clothVerts, restXyz, startXyz, clothSkinIndices, clothSkinWeights, boneCount, frames, poses, outXyz, stats, progress, cancel);
}

/* The resume block lets the real engine continue an interrupted bake; skinning has no state to resume. */
RBFX_API int32_t rbfx_cloth_bake_motion3(ClothBakeSettings *settings, uint32_t clothVerts, const float *restXyz,
    uint32_t clothIndexCount, const uint32_t *clothIndices, const float *setupXyz, const float *startXyz,
    uint32_t pinCount, const uint32_t *pins, const float *tetherMax, uint32_t bodyVerts, const float *bodyXyz,
    uint32_t bodyIndexCount, const uint32_t *bodyIndices, const int32_t *bodySkinIndices, const float *bodySkinWeights,
    const int32_t *clothSkinIndices, const float *clothSkinWeights, uint32_t boneCount, int32_t frames, const float *poses,
    uint32_t extraCount, const void *extras, void *sides, float *outXyz, ClothBakeStats2 *stats,
    int32_t *progress, int32_t *cancel, void *resume)
{
    return Motion2(settings, clothVerts, restXyz, startXyz, clothSkinIndices, clothSkinWeights, boneCount, frames, poses, outXyz, stats, progress, cancel);
}

RBFX_API int32_t rbfx_cloth_bake_settle(ClothBakeSettings *settings, uint32_t clothVerts, const float *restXyz,
    uint32_t clothIndexCount, const uint32_t *clothIndices, const float *startXyz, uint32_t pinCount, const uint32_t *pins,
    uint32_t bodyVerts, const float *bodyXyz, uint32_t bodyIndexCount, const uint32_t *bodyIndices,
    int32_t maxFrames, float settleCm, float *outXyz, float *netCm, int32_t *framesUsed, int32_t *progress, int32_t *cancel)
{
    if (!netCm || !framesUsed) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "cloth settle: output pointers are null");
    *netCm = 0;
    *framesUsed = 0;
    if (!settings || clothVerts == 0 || !restXyz || !outXyz) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "cloth settle: missing cloth or output data");
    if (cancel && __atomic_load_n(cancel, __ATOMIC_RELAXED) != 0) return rbfx_stub_fail(RBFX_INVALID_STATE, "cloth settle cancelled");
    memcpy(outXyz, startXyz ? startXyz : restXyz, (size_t)clothVerts * 3 * sizeof(float));
    *framesUsed = maxFrames > 0 ? 1 : 0;
    if (progress) __atomic_store_n(progress, *framesUsed, __ATOMIC_RELAXED);
    return RBFX_OK;
}
