/*
 * Stand-in for the engine's model import and .mdl conversion: the converters read an rbfxseed or
 * rbfxchar JSON file or a binary glTF (.glb) and write the stand-in's own model file, a short text
 * file with the skeleton (bone names, parents and rest transforms), the morph names and each
 * geometry's positions, UVs and indices, all mirrored on X like the engine's importer (which, for
 * the JSON sources, also gives each _L bone the _R name and each _R bone the _L name).
 * RbfxModelLoad reads such a file back for the static and animated models; any other existing
 * file loads as one empty geometry. RbfxAniLoad reads the engine's animation clips (.ani, UANI or
 * UAN2) for the animated models' bones.
 */
#include "rbfx_model.h"
#include "rbfx_json.h"
#include "rbfx_stub.h"

#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define MODEL_MAGIC "RBFXSTUB-MDL 1"

static char *ReadAll(const char *path, size_t *length)
{
    FILE *f = fopen(path, "rb");
    if (!f) return NULL;
    fseek(f, 0, SEEK_END);
    long n = ftell(f);
    fseek(f, 0, SEEK_SET);
    char *data = (char *)malloc((size_t)(n > 0 ? n : 0) + 1);
    size_t got = fread(data, 1, (size_t)(n > 0 ? n : 0), f);
    fclose(f);
    data[got] = 0;
    *length = got;
    return data;
}

/* ---------- animation clips ---------- */

static RbfxAniClip *clips_;
static size_t clipCount_;

static int ReadBytes(const char *data, size_t length, size_t *at, void *out, size_t n)
{
    if (*at + n > length) return 0;
    memcpy(out, data + *at, n);
    *at += n;
    return 1;
}

static int ReadText(const char *data, size_t length, size_t *at, char *out, size_t cap)
{
    size_t start = *at;
    while (*at < length && data[*at]) (*at)++;
    if (*at >= length) return 0;
    snprintf(out, cap, "%.*s", (int)(*at - start), data + start);
    (*at)++;
    return 1;
}

static void FreeClip(RbfxAniClip *c)
{
    for (uint32_t i = 0; i < c->trackCount; i++) free(c->tracks[i].keys);
    free(c->tracks);
}

const RbfxAniClip *RbfxAniLoad(const char *path)
{
    if (!path || !*path) return NULL;
    struct stat st;
    if (stat(path, &st) != 0) return NULL;
    long long stamp = (long long)st.st_size * 1000003LL + (long long)st.st_mtim.tv_sec * 1000000000LL + st.st_mtim.tv_nsec;
    RbfxAniClip *slot = NULL;
    for (size_t i = 0; i < clipCount_ && !slot; i++)
        if (!strcmp(clips_[i].path, path)) slot = &clips_[i];
    if (slot && slot->stamp == stamp) return slot;
    size_t length = 0, at = 4;
    char *data = ReadAll(path, &length);
    if (!data) return NULL;
    RbfxAniClip c;
    memset(&c, 0, sizeof c);
    snprintf(c.path, sizeof c.path, "%s", path);
    c.stamp = stamp;
    uint32_t version = 1, count = 0;
    char name[256];
    int ok = length >= 4 && (!memcmp(data, "UANI", 4) || !memcmp(data, "UAN2", 4));
    if (ok && !memcmp(data, "UAN2", 4)) ok = ReadBytes(data, length, &at, &version, 4);
    ok = ok && ReadText(data, length, &at, name, sizeof name) && ReadBytes(data, length, &at, &c.length, 4)
         && ReadBytes(data, length, &at, &count, 4);
    if (ok)
    {
        c.tracks = (RbfxAniTrack *)calloc(count + 1, sizeof(RbfxAniTrack));
        for (uint32_t t = 0; ok && t < count; t++)
        {
            RbfxAniTrack *tr = &c.tracks[c.trackCount++];
            float weights[3];
            ok = ReadText(data, length, &at, tr->name, sizeof tr->name) && ReadBytes(data, length, &at, &tr->mask, 1)
                 && (version < 3 || ReadBytes(data, length, &at, weights, version >= 4 ? 12 : 4))
                 && ReadBytes(data, length, &at, &tr->keyCount, 4);
            if (!ok) break;
            tr->keys = (float *)calloc((size_t)tr->keyCount * 11 + 1, sizeof(float));
            for (uint32_t k = 0; ok && k < tr->keyCount; k++)
            {
                float *key = tr->keys + k * 11;
                key[4] = 1.f; key[8] = key[9] = key[10] = 1.f;
                ok = ReadBytes(data, length, &at, key, 4)
                     && (!(tr->mask & 1) || ReadBytes(data, length, &at, key + 1, 12))
                     && (!(tr->mask & 2) || ReadBytes(data, length, &at, key + 4, 16))
                     && (!(tr->mask & 4) || ReadBytes(data, length, &at, key + 8, 12));
            }
        }
    }
    free(data);
    if (!ok)
    {
        FreeClip(&c);
        return NULL;
    }
    if (slot)
    {
        FreeClip(slot);
        *slot = c;
        return slot;
    }
    clips_ = (RbfxAniClip *)realloc(clips_, (clipCount_ + 1) * sizeof(RbfxAniClip));
    clips_[clipCount_] = c;
    return &clips_[clipCount_++];
}

void RbfxModelFree(RbfxModelData *m)
{
    for (uint32_t i = 0; i < m->boneCount; i++) free(m->boneNames[i]);
    for (uint32_t i = 0; i < m->morphCount; i++) free(m->morphNames[i]);
    for (uint32_t g = 0; g < m->geometryCount; g++)
    {
        free(m->geometries[g].positions);
        free(m->geometries[g].uvs);
        free(m->geometries[g].indices);
    }
    free(m->boneNames);
    free(m->boneParents);
    free(m->boneLocal);
    free(m->morphNames);
    free(m->geometries);
    memset(m, 0, sizeof(*m));
}

static void AddBone(RbfxModelData *m, const char *name, int parent)
{
    m->boneNames = (char **)realloc(m->boneNames, (m->boneCount + 1) * sizeof(char *));
    m->boneParents = (int *)realloc(m->boneParents, (m->boneCount + 1) * sizeof(int));
    m->boneLocal = (float *)realloc(m->boneLocal, (m->boneCount + 1) * 7 * sizeof(float));
    m->boneNames[m->boneCount] = strdup(name ? name : "");
    m->boneParents[m->boneCount] = parent;
    float identity[7] = { 0, 0, 0, 1, 0, 0, 0 };
    memcpy(m->boneLocal + m->boneCount * 7, identity, sizeof identity);
    m->boneCount++;
}

/* q = a * b, quaternions as w, x, y, z */
static void QMul(const float *a, const float *b, float *q)
{
    float r[4] = {
        a[0] * b[0] - a[1] * b[1] - a[2] * b[2] - a[3] * b[3],
        a[0] * b[1] + a[1] * b[0] + a[2] * b[3] - a[3] * b[2],
        a[0] * b[2] + a[2] * b[0] + a[3] * b[1] - a[1] * b[3],
        a[0] * b[3] + a[3] * b[0] + a[1] * b[2] - a[2] * b[1] };
    memcpy(q, r, sizeof r);
}

/* v' = q^-1 v q-conjugate rotation: rotates v by the inverse of the unit quaternion q */
static void QRotateInverse(const float *q, const float *v, float *out)
{
    float c[4] = { q[0], -q[1], -q[2], -q[3] }, p[4] = { 0, v[0], v[1], v[2] }, t[4], r[4];
    QMul(c, p, t);
    QMul(t, q, r);
    out[0] = r[1]; out[1] = r[2]; out[2] = r[3];
}

/* Bone rest transforms given in model space become local to the parent bone. */
static void LocalFromWorld(RbfxModelData *m, const float *world)
{
    for (uint32_t i = 0; i < m->boneCount; i++)
    {
        float *local = m->boneLocal + i * 7;
        const float *w = world + i * 7;
        int parent = m->boneParents[i];
        if (parent < 0 || (uint32_t)parent >= m->boneCount || parent == (int)i)
        {
            memcpy(local, w, 7 * sizeof(float));
            continue;
        }
        const float *pw = world + parent * 7;
        float d[3] = { w[0] - pw[0], w[1] - pw[1], w[2] - pw[2] };
        float conj[4] = { pw[3], -pw[4], -pw[5], -pw[6] };
        QRotateInverse(pw + 3, d, local);
        QMul(conj, w + 3, local + 3);
    }
}

static void AddMorph(RbfxModelData *m, const char *name)
{
    m->morphNames = (char **)realloc(m->morphNames, (m->morphCount + 1) * sizeof(char *));
    m->morphNames[m->morphCount++] = strdup(name ? name : "");
}

static RbfxGeometryData *AddGeometry(RbfxModelData *m)
{
    m->geometries = (RbfxGeometryData *)realloc(m->geometries, (m->geometryCount + 1) * sizeof(RbfxGeometryData));
    RbfxGeometryData *g = &m->geometries[m->geometryCount++];
    memset(g, 0, sizeof(*g));
    return g;
}

/* The importer's change of handedness: x is negated, so each triangle's winding is reversed to keep
   its front face. */
static void MirrorGeometries(RbfxModelData *m)
{
    for (uint32_t g = 0; g < m->geometryCount; g++)
    {
        RbfxGeometryData *geo = &m->geometries[g];
        for (uint32_t v = 0; v < geo->vertexCount; v++) geo->positions[v * 3] = -geo->positions[v * 3];
        for (uint32_t i = 0; i + 2 < geo->indexCount; i += 3)
        {
            uint32_t t = geo->indices[i + 1];
            geo->indices[i + 1] = geo->indices[i + 2];
            geo->indices[i + 2] = t;
        }
    }
}

static int WriteModel(RbfxModelData *m, const char *path, const char *source)
{
    MirrorGeometries(m);
    FILE *f = fopen(path, "wb");
    if (!f) return 0;
    fprintf(f, "%s\nsource %s\nbones %u\n", MODEL_MAGIC, source, m->boneCount);
    for (uint32_t i = 0; i < m->boneCount; i++)
    {
        const float *l = m->boneLocal + i * 7;
        fprintf(f, "%d %.6g %.6g %.6g %.6g %.6g %.6g %.6g %s\n", m->boneParents[i], l[0], l[1], l[2], l[3], l[4], l[5], l[6], m->boneNames[i]);
    }
    fprintf(f, "morphs %u\n", m->morphCount);
    for (uint32_t i = 0; i < m->morphCount; i++) fprintf(f, "%s\n", m->morphNames[i]);
    fprintf(f, "geometries %u\n", m->geometryCount);
    for (uint32_t g = 0; g < m->geometryCount; g++)
    {
        const RbfxGeometryData *geo = &m->geometries[g];
        fprintf(f, "geometry %u %u\n", geo->vertexCount, geo->indexCount);
        for (uint32_t v = 0; v < geo->vertexCount; v++)
        {
            float u = geo->uvs ? geo->uvs[v * 2] : 0.f, w = geo->uvs ? geo->uvs[v * 2 + 1] : 0.f;
            fprintf(f, "%.6g %.6g %.6g %.6g %.6g\n", geo->positions[v * 3], geo->positions[v * 3 + 1], geo->positions[v * 3 + 2], u, w);
        }
        for (uint32_t i = 0; i < geo->indexCount; i++) fprintf(f, i + 1 < geo->indexCount ? "%u " : "%u", geo->indices[i]);
        fprintf(f, "\n");
    }
    int ok = ferror(f) == 0;
    fclose(f);
    return ok;
}

int RbfxModelLoad(const char *path, RbfxModelData *m)
{
    memset(m, 0, sizeof(*m));
    size_t length = 0;
    char *data = ReadAll(path, &length);
    if (!data) return 0;
    if (strncmp(data, MODEL_MAGIC, strlen(MODEL_MAGIC)) != 0)
    {
        // A model the stand-in did not write: it exists, so it loads as one geometry without data.
        AddGeometry(m);
        free(data);
        return 1;
    }
    char *save = NULL;
    char *line = strtok_r(data, "\n", &save);
    unsigned count = 0;
    while ((line = strtok_r(NULL, "\n", &save)) != NULL)
    {
        if (sscanf(line, "bones %u", &count) == 1)
        {
            for (unsigned i = 0; i < count && (line = strtok_r(NULL, "\n", &save)); i++)
            {
                int parent = -1, used = 0;
                float l[7] = { 0, 0, 0, 1, 0, 0, 0 };
                sscanf(line, "%d %f %f %f %f %f %f %f %n", &parent, &l[0], &l[1], &l[2], &l[3], &l[4], &l[5], &l[6], &used);
                AddBone(m, line + used, parent);
                memcpy(m->boneLocal + (m->boneCount - 1) * 7, l, sizeof l);
            }
        }
        else if (sscanf(line, "morphs %u", &count) == 1)
        {
            for (unsigned i = 0; i < count && (line = strtok_r(NULL, "\n", &save)); i++)
                AddMorph(m, line);
        }
        else if (!strncmp(line, "geometry ", 9))
        {
            unsigned vc = 0, ic = 0;
            sscanf(line, "geometry %u %u", &vc, &ic);
            RbfxGeometryData *g = AddGeometry(m);
            g->vertexCount = vc;
            g->indexCount = ic;
            g->positions = (float *)calloc((size_t)vc * 3 + 1, sizeof(float));
            g->uvs = (float *)calloc((size_t)vc * 2 + 1, sizeof(float));
            g->indices = (uint32_t *)calloc((size_t)ic + 1, sizeof(uint32_t));
            for (unsigned v = 0; v < vc && (line = strtok_r(NULL, "\n", &save)); v++)
                sscanf(line, "%f %f %f %f %f", &g->positions[v * 3], &g->positions[v * 3 + 1], &g->positions[v * 3 + 2], &g->uvs[v * 2], &g->uvs[v * 2 + 1]);
            if (ic > 0 && (line = strtok_r(NULL, "\n", &save)))
            {
                char *p = line;
                for (unsigned i = 0; i < ic; i++) g->indices[i] = (uint32_t)strtoul(p, &p, 10);
            }
        }
    }
    free(data);
    return 1;
}

static void ReadFloats(const JsonValue *arr, float **out, uint32_t *count)
{
    *count = arr && arr->kind == JSON_ARRAY ? (uint32_t)arr->count : 0;
    *out = (float *)calloc((size_t)*count + 1, sizeof(float));
    for (uint32_t i = 0; i < *count; i++) (*out)[i] = (float)JsonNumber(arr->items[i], 0);
}

static void GeometryFromJson(RbfxModelData *m, const JsonValue *mesh)
{
    if (!mesh || mesh->kind != JSON_OBJECT) return;
    RbfxGeometryData *g = AddGeometry(m);
    uint32_t n = 0;
    ReadFloats(JsonGet(mesh, "positions"), &g->positions, &n);
    g->vertexCount = n / 3;
    const JsonValue *uv = JsonGet(mesh, "uvs");
    if (!uv) uv = JsonGet(mesh, "uv");
    if (uv)
    {
        ReadFloats(uv, &g->uvs, &n);
        if (n < g->vertexCount * 2) { g->uvs = (float *)realloc(g->uvs, (size_t)g->vertexCount * 2 * sizeof(float) + 4); memset(g->uvs + n, 0, ((size_t)g->vertexCount * 2 - n) * sizeof(float)); }
    }
    const JsonValue *idx = JsonGet(mesh, "indices");
    g->indexCount = idx && idx->kind == JSON_ARRAY ? (uint32_t)idx->count : 0;
    g->indices = (uint32_t *)calloc((size_t)g->indexCount + 1, sizeof(uint32_t));
    for (uint32_t i = 0; i < g->indexCount; i++) g->indices[i] = (uint32_t)JsonNumber(idx->items[i], 0);
}

/* With X mirrored, a side's bones stand where the other side's were: a bone named ..._L takes the
   name ..._R and the other way round, where the skeleton has both. */
static void SwapSides(RbfxModelData *m)
{
    char **swapped = (char **)calloc(m->boneCount + 1, sizeof(char *));
    for (uint32_t i = 0; i < m->boneCount; i++)
    {
        const char *name = m->boneNames[i];
        size_t n = strlen(name);
        if (n < 2 || name[n - 2] != '_' || (name[n - 1] != 'L' && name[n - 1] != 'R')) continue;
        char *other = strdup(name);
        other[n - 1] = name[n - 1] == 'L' ? 'R' : 'L';
        for (uint32_t j = 0; j < m->boneCount && !swapped[i]; j++)
            if (!strcmp(m->boneNames[j], other)) swapped[i] = other;
        if (!swapped[i]) free(other);
    }
    for (uint32_t i = 0; i < m->boneCount; i++)
        if (swapped[i]) { free(m->boneNames[i]); m->boneNames[i] = swapped[i]; }
    free(swapped);
}

int RbfxConvertJsonToModel(const char *inputPath, const char *outputPath)
{
    size_t length = 0;
    char *text = ReadAll(inputPath, &length);
    if (!text) return rbfx_stub_fail(RBFX_NOT_FOUND, "model source not found: %s", inputPath);
    JsonValue *root = JsonParse(text, length);
    free(text);
    if (!root || root->kind != JSON_OBJECT)
    {
        JsonFree(root);
        return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "model source is not a JSON object: %s", inputPath);
    }
    RbfxModelData m;
    memset(&m, 0, sizeof(m));
    const JsonValue *bones = JsonGet(JsonGet(root, "skeleton"), "bones");
    if (!bones) bones = JsonGet(root, "bones");
    for (size_t i = 0; bones && bones->kind == JSON_ARRAY && i < bones->count; i++)
        AddBone(&m, JsonText(JsonGet(bones->items[i], "name")), -1);
    // Parents are named; they become indices once every bone is known.
    for (size_t i = 0; bones && bones->kind == JSON_ARRAY && i < bones->count; i++)
    {
        const JsonValue *parent = JsonGet(bones->items[i], "parent");
        const char *pn = JsonText(parent);
        if (parent && parent->kind == JSON_NUMBER) m.boneParents[i] = (int)parent->number;
        for (uint32_t j = 0; pn && j < m.boneCount; j++)
            if (!strcmp(m.boneNames[j], pn)) m.boneParents[i] = (int)j;
    }
    if (m.boneCount > 0)
    {
        float *world = (float *)calloc((size_t)m.boneCount * 7, sizeof(float));
        for (uint32_t i = 0; i < m.boneCount; i++)
        {
            const JsonValue *bone = bones->items[i];
            const JsonValue *q = JsonGet(bone, "bind_quat");
            const JsonValue *p = JsonGet(bone, "head");
            float *w = world + i * 7;
            w[0] = -(float)JsonNumber(JsonAt(p, 0), 0);
            w[1] = (float)JsonNumber(JsonAt(p, 1), 0);
            w[2] = (float)JsonNumber(JsonAt(p, 2), 0);
            w[3] = (float)JsonNumber(JsonAt(q, 0), 1);
            w[4] = (float)JsonNumber(JsonAt(q, 1), 0);
            w[5] = -(float)JsonNumber(JsonAt(q, 2), 0);
            w[6] = -(float)JsonNumber(JsonAt(q, 3), 0);
        }
        LocalFromWorld(&m, world);
        free(world);
    }
    SwapSides(&m);
    const JsonValue *morphs = JsonGet(root, "morphs");
    for (size_t i = 0; morphs && morphs->kind == JSON_ARRAY && i < morphs->count; i++)
        AddMorph(&m, JsonText(JsonGet(morphs->items[i], "name")));
    GeometryFromJson(&m, JsonGet(root, "body_mesh"));
    GeometryFromJson(&m, JsonGet(root, "face_mesh"));
    GeometryFromJson(&m, JsonGet(root, "mesh"));
    JsonFree(root);
    if (m.geometryCount == 0)
    {
        RbfxModelFree(&m);
        return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "model source has no mesh: %s", inputPath);
    }
    int ok = WriteModel(&m, outputPath, inputPath);
    RbfxModelFree(&m);
    return ok ? RBFX_OK : rbfx_stub_fail(RBFX_UNKNOWN_ERROR, "cannot write model: %s", outputPath);
}

/* glTF accessor read as floats (or integers for indices) from the binary chunk. */
static int ReadAccessor(const JsonValue *gltf, const uint8_t *bin, size_t binLength, int accessorIndex, int wantComponents, float **outF, uint32_t **outI, uint32_t *outCount)
{
    const JsonValue *acc = JsonAt(JsonGet(gltf, "accessors"), (size_t)accessorIndex);
    if (!acc) return 0;
    const JsonValue *view = JsonAt(JsonGet(gltf, "bufferViews"), (size_t)JsonNumber(JsonGet(acc, "bufferView"), -1));
    if (!view) return 0;
    uint32_t count = (uint32_t)JsonNumber(JsonGet(acc, "count"), 0);
    int componentType = (int)JsonNumber(JsonGet(acc, "componentType"), 5126);
    size_t offset = (size_t)JsonNumber(JsonGet(view, "byteOffset"), 0) + (size_t)JsonNumber(JsonGet(acc, "byteOffset"), 0);
    size_t componentSize = componentType == 5126 || componentType == 5125 ? 4 : componentType == 5123 || componentType == 5122 ? 2 : 1;
    size_t stride = (size_t)JsonNumber(JsonGet(view, "byteStride"), 0);
    if (stride == 0) stride = componentSize * (size_t)wantComponents;
    if (count > 0 && offset + stride * (count - 1) + componentSize * (size_t)wantComponents > binLength) return 0;
    if (outF) *outF = (float *)calloc((size_t)count * wantComponents + 1, sizeof(float));
    if (outI) *outI = (uint32_t *)calloc((size_t)count + 1, sizeof(uint32_t));
    for (uint32_t i = 0; i < count; i++)
    {
        const uint8_t *p = bin + offset + stride * i;
        for (int c = 0; c < wantComponents; c++)
        {
            const uint8_t *q = p + componentSize * (size_t)c;
            double value;
            if (componentType == 5126) { float f; memcpy(&f, q, 4); value = f; }
            else if (componentType == 5125) { uint32_t u; memcpy(&u, q, 4); value = u; }
            else if (componentType == 5123) { uint16_t u; memcpy(&u, q, 2); value = u; }
            else if (componentType == 5122) { int16_t s; memcpy(&s, q, 2); value = s; }
            else value = *q;
            if (outF) (*outF)[i * wantComponents + c] = (float)value;
            if (outI) (*outI)[i] = (uint32_t)value;
        }
    }
    *outCount = count;
    return 1;
}

int RbfxConvertGlbToModel(const char *inputPath, const char *outputPath)
{
    size_t length = 0;
    char *data = ReadAll(inputPath, &length);
    if (!data) return rbfx_stub_fail(RBFX_NOT_FOUND, "glb not found: %s", inputPath);
    uint32_t header[3] = { 0, 0, 0 };
    if (length >= 12) memcpy(header, data, 12);
    if (length < 20 || header[0] != 0x46546C67u)
    {
        free(data);
        return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "not a binary glTF file: %s", inputPath);
    }
    uint32_t jsonLength = 0;
    memcpy(&jsonLength, data + 12, 4);
    if (20 + (size_t)jsonLength > length)
    {
        free(data);
        return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "truncated glTF JSON chunk: %s", inputPath);
    }
    JsonValue *gltf = JsonParse(data + 20, jsonLength);
    const uint8_t *bin = NULL;
    size_t binLength = 0;
    size_t binAt = 20 + (size_t)jsonLength;
    if (binAt + 8 <= length)
    {
        uint32_t chunkLength = 0;
        memcpy(&chunkLength, data + binAt, 4);
        bin = (const uint8_t *)data + binAt + 8;
        binLength = binAt + 8 + chunkLength <= length ? chunkLength : length - binAt - 8;
    }
    if (!gltf)
    {
        free(data);
        return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "glTF JSON chunk does not parse: %s", inputPath);
    }
    RbfxModelData m;
    memset(&m, 0, sizeof(m));
    const JsonValue *nodes = JsonGet(gltf, "nodes");
    const JsonValue *joints = JsonGet(JsonAt(JsonGet(gltf, "skins"), 0), "joints");
    for (size_t i = 0; joints && i < joints->count; i++)
        AddBone(&m, JsonText(JsonGet(JsonAt(nodes, (size_t)JsonNumber(joints->items[i], 0)), "name")), -1);
    // A joint's parent is the joint whose node lists it among its children.
    for (size_t i = 0; joints && i < joints->count; i++)
    {
        const JsonValue *children = JsonGet(JsonAt(nodes, (size_t)JsonNumber(joints->items[i], 0)), "children");
        for (size_t c = 0; children && c < children->count; c++)
            for (size_t j = 0; j < joints->count; j++)
                if (JsonNumber(joints->items[j], -1) == JsonNumber(children->items[c], -2)) m.boneParents[j] = (int)i;
    }
    for (size_t i = 0; joints && i < joints->count; i++)
    {
        const JsonValue *node = JsonAt(nodes, (size_t)JsonNumber(joints->items[i], 0));
        const JsonValue *t = JsonGet(node, "translation");
        const JsonValue *r = JsonGet(node, "rotation");
        float *l = m.boneLocal + i * 7;
        l[0] = -(float)JsonNumber(JsonAt(t, 0), 0);
        l[1] = (float)JsonNumber(JsonAt(t, 1), 0);
        l[2] = (float)JsonNumber(JsonAt(t, 2), 0);
        l[3] = (float)JsonNumber(JsonAt(r, 3), 1);
        l[4] = (float)JsonNumber(JsonAt(r, 0), 0);
        l[5] = -(float)JsonNumber(JsonAt(r, 1), 0);
        l[6] = -(float)JsonNumber(JsonAt(r, 2), 0);
    }
    const JsonValue *meshes = JsonGet(gltf, "meshes");
    for (size_t mi = 0; meshes && mi < meshes->count; mi++)
    {
        const JsonValue *mesh = meshes->items[mi];
        const JsonValue *names = JsonGet(JsonGet(mesh, "extras"), "targetNames");
        for (size_t t = 0; names && t < names->count; t++) AddMorph(&m, JsonText(names->items[t]));
        const JsonValue *prims = JsonGet(mesh, "primitives");
        for (size_t pi = 0; prims && pi < prims->count; pi++)
        {
            const JsonValue *attrs = JsonGet(prims->items[pi], "attributes");
            RbfxGeometryData *g = AddGeometry(&m);
            uint32_t n = 0;
            if (ReadAccessor(gltf, bin, binLength, (int)JsonNumber(JsonGet(attrs, "POSITION"), -1), 3, &g->positions, NULL, &n)) g->vertexCount = n;
            if (!ReadAccessor(gltf, bin, binLength, (int)JsonNumber(JsonGet(attrs, "TEXCOORD_0"), -1), 2, &g->uvs, NULL, &n)) g->uvs = NULL;
            if (!ReadAccessor(gltf, bin, binLength, (int)JsonNumber(JsonGet(prims->items[pi], "indices"), -1), 1, NULL, &g->indices, &g->indexCount))
            {
                // Without indices the vertices are taken three at a time.
                g->indexCount = g->vertexCount - g->vertexCount % 3;
                g->indices = (uint32_t *)calloc((size_t)g->indexCount + 1, sizeof(uint32_t));
                for (uint32_t i = 0; i < g->indexCount; i++) g->indices[i] = i;
            }
            if (!g->positions) g->positions = (float *)calloc(1, sizeof(float));
        }
    }
    JsonFree(gltf);
    free(data);
    if (m.geometryCount == 0)
    {
        RbfxModelFree(&m);
        return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "glTF file has no mesh: %s", inputPath);
    }
    int ok = WriteModel(&m, outputPath, inputPath);
    RbfxModelFree(&m);
    return ok ? RBFX_OK : rbfx_stub_fail(RBFX_UNKNOWN_ERROR, "cannot write model: %s", outputPath);
}
