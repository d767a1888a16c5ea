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

int RbfxModelLoad(const char *path, RbfxModelData *model);
void RbfxModelFree(RbfxModelData *model);
int RbfxConvertJsonToModel(const char *inputPath, const char *outputPath);
int RbfxConvertGlbToModel(const char *inputPath, const char *outputPath);

#endif
