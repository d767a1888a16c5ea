/*
 * Stand-in for the engine's model resources: the in-memory model the rbfx stand-in loads from its
 * own .mdl files, and the converters that write them (rbfx_model.c).
 */
#ifndef RBFX_MODEL_H
#define RBFX_MODEL_H

#include <stdint.h>

typedef struct
{
    uint32_t vertexCount;
    uint32_t indexCount;
    float *positions; /* xyz per vertex */
    float *uvs;       /* uv per vertex, or NULL */
    uint32_t *indices;
} RbfxGeometryData;

typedef struct
{
    uint32_t boneCount;
    char **boneNames;
    int *boneParents;
    float *boneLocal; /* per bone: position xyz, rotation wxyz, relative to the parent bone */
    uint32_t morphCount;
    char **morphNames;
    uint32_t geometryCount;
    RbfxGeometryData *geometries;
} RbfxModelData;

/* An animation clip (.ani): per bone track, keys of time, position xyz, rotation wxyz, scale xyz. */
typedef struct
{
    char name[128];
    unsigned char mask; /* 1 position, 2 rotation, 4 scale */
    uint32_t keyCount;
    float *keys; /* 11 floats per key */
} RbfxAniTrack;

typedef struct
{
    char path[1024];
    long long stamp; /* file size and change time, so a rewritten file is read again */
    float length;
    uint32_t trackCount;
    RbfxAniTrack *tracks;
} RbfxAniClip;

/* The clip at path, read once per version of the file (NULL when it is missing or not an .ani). */
const RbfxAniClip *RbfxAniLoad(const char *path);

int RbfxModelLoad(const char *path, RbfxModelData *model);
void RbfxModelFree(RbfxModelData *model);
int RbfxConvertJsonToModel(const char *inputPath, const char *outputPath);
int RbfxConvertGlbToModel(const char *inputPath, const char *outputPath);

#endif
