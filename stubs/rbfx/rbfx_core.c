/*
 * Stand-in for the rbfx engine and its MAUI bridge: the entry points whose state the managed code
 * reads back. It keeps the lifecycle (init, external view, size, ticks), the last error text, a
 * scene of nodes (names, parents, local transforms, world transforms composed up the tree), the
 * main camera, static and animated models (model path, materials per geometry, masks, bones as
 * child nodes, morph names and weights), animation layers (time, weight, speed, advanced by
 * tick; their .ani clips pose the bone nodes on apply_pose_now and on a tick after a change),
 * lights, materials created from a path (colour, technique, cull mode, named parameters),
 * the scene's default zone, dynamic meshes, geometry readback, cloth (particle grids and triangle
 * meshes, with the body mesh they collide with) and capture buffers. Nothing is drawn: a saved
 * view is a blank PNG of the view size, as a capture is.
 */
#include "rbfx_stub.h"
#include "rbfx_model.h"

#include <math.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

/* ---------- lock ---------- */

static pthread_mutex_t lock_;
static pthread_once_t lockOnce_ = PTHREAD_ONCE_INIT;

static void InitLock(void)
{
    pthread_mutexattr_t attr;
    pthread_mutexattr_init(&attr);
    pthread_mutexattr_settype(&attr, PTHREAD_MUTEX_RECURSIVE);
    pthread_mutex_init(&lock_, &attr);
    pthread_mutexattr_destroy(&attr);
}

void *rbfx_stub_lock(void)
{
    pthread_once(&lockOnce_, InitLock);
    pthread_mutex_lock(&lock_);
    return &lock_;
}

void rbfx_stub_unlock(void *lock)
{
    pthread_mutex_unlock(*(pthread_mutex_t **)lock);
}

/* ---------- last error ---------- */

static char lastError_[1024];

int rbfx_stub_fail(int code, const char *fmt, ...)
{
    va_list ap;
    va_start(ap, fmt);
    vsnprintf(lastError_, sizeof lastError_, fmt, ap);
    va_end(ap);
    return code;
}

void rbfx_stub_clear_error(void) { lastError_[0] = 0; }

RBFX_API uint32_t rbfx_get_last_error_utf8(char *buf, uint32_t capacity)
{
    RBFX_LOCK();
    uint32_t needed = (uint32_t)strlen(lastError_) + 1;
    if (buf && capacity > 0)
    {
        uint32_t n = needed <= capacity ? needed - 1 : capacity - 1;
        memcpy(buf, lastError_, n);
        buf[n] = 0;
    }
    return needed;
}

RBFX_API uint32_t rbfx_get_last_error_utf8_ex(int32_t flags, char *buf, uint32_t capacity)
{
    RBFX_LOCK();
    (void)flags;
    return rbfx_get_last_error_utf8(buf, capacity);
}

int rbfx_stub_copy_string(const char *text, char *buf, uint32_t capacity, uint32_t *required)
{
    uint32_t needed = (uint32_t)strlen(text) + 1;
    if (required) *required = needed;
    if (!buf) return RBFX_OK;
    if (capacity < needed) return rbfx_stub_fail(RBFX_INSUFFICIENT_BUFFER, "buffer of %u bytes is too small, %u needed", capacity, needed);
    memcpy(buf, text, needed);
    return RBFX_OK;
}

/* ---------- generic handles and stored properties ---------- */

typedef struct
{
    uint64_t handle;
    char key[160];
    size_t size;
    unsigned char *data;
} Prop;

static Prop *props_;
static size_t propCount_, propCapacity_;
static uint64_t nextHandle_ = 1;

/* Handles: high byte tells the kind, so a stale handle of one kind is never taken for another. */
enum { K_GENERIC = 1, K_NODE, K_STATIC, K_ANIMATED, K_LIGHT, K_MATERIAL, K_DMESH, K_GEODATA, K_CLOTH, K_SURFACE };
#define MAKE_HANDLE(kind, index) (((uint64_t)(kind) << 48) | (uint64_t)((index) + 1))
#define HANDLE_KIND(h) ((int)((h) >> 48))
#define HANDLE_INDEX(h) ((size_t)((h) & 0xFFFFFFFFFFFFull) - 1)

uint64_t rbfx_stub_new_handle(void) { return MAKE_HANDLE(K_GENERIC, nextHandle_++); }

int rbfx_stub_handle_ok(uint64_t handle, const char *what)
{
    if (handle == 0) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "%s: handle is 0", what);
    return RBFX_OK;
}

void rbfx_stub_prop_set(uint64_t handle, const char *key, const void *data, size_t size)
{
    for (size_t i = 0; i < propCount_; i++)
    {
        if (props_[i].handle == handle && !strcmp(props_[i].key, key))
        {
            props_[i].data = (unsigned char *)realloc(props_[i].data, size + 1);
            memcpy(props_[i].data, data, size);
            props_[i].size = size;
            return;
        }
    }
    if (propCount_ == propCapacity_)
    {
        propCapacity_ = propCapacity_ ? propCapacity_ * 2 : 64;
        props_ = (Prop *)realloc(props_, propCapacity_ * sizeof(Prop));
    }
    Prop *p = &props_[propCount_++];
    p->handle = handle;
    snprintf(p->key, sizeof p->key, "%s", key);
    p->data = (unsigned char *)malloc(size + 1);
    memcpy(p->data, data, size);
    p->size = size;
}

int rbfx_stub_prop_get(uint64_t handle, const char *key, void *data, size_t size)
{
    for (size_t i = 0; i < propCount_; i++)
    {
        if (props_[i].handle == handle && !strcmp(props_[i].key, key))
        {
            memset(data, 0, size);
            memcpy(data, props_[i].data, props_[i].size < size ? props_[i].size : size);
            return 1;
        }
    }
    return 0;
}

/* ---------- math ---------- */

static RbfxVector3 V3(float x, float y, float z) { RbfxVector3 v = { x, y, z }; return v; }
static RbfxVector3 Add(RbfxVector3 a, RbfxVector3 b) { return V3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
static RbfxVector3 Sub(RbfxVector3 a, RbfxVector3 b) { return V3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
static RbfxVector3 Scale(RbfxVector3 a, float s) { return V3(a.X * s, a.Y * s, a.Z * s); }
static RbfxVector3 Mul(RbfxVector3 a, RbfxVector3 b) { return V3(a.X * b.X, a.Y * b.Y, a.Z * b.Z); }
static float Dot(RbfxVector3 a, RbfxVector3 b) { return a.X * b.X + a.Y * b.Y + a.Z * b.Z; }
static RbfxVector3 Cross(RbfxVector3 a, RbfxVector3 b) { return V3(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X); }
static float Length(RbfxVector3 a) { return sqrtf(Dot(a, a)); }
static RbfxVector3 Normalize(RbfxVector3 a) { float l = Length(a); return l > 1e-12f ? Scale(a, 1.f / l) : a; }
static const RbfxQuaternion Identity = { 1, 0, 0, 0 };

static RbfxQuaternion QMul(RbfxQuaternion a, RbfxQuaternion b)
{
    RbfxQuaternion q;
    q.W = a.W * b.W - a.X * b.X - a.Y * b.Y - a.Z * b.Z;
    q.X = a.W * b.X + a.X * b.W + a.Y * b.Z - a.Z * b.Y;
    q.Y = a.W * b.Y + a.Y * b.W + a.Z * b.X - a.X * b.Z;
    q.Z = a.W * b.Z + a.Z * b.W + a.X * b.Y - a.Y * b.X;
    return q;
}

static RbfxQuaternion QConj(RbfxQuaternion a) { RbfxQuaternion q = { a.W, -a.X, -a.Y, -a.Z }; return q; }

static RbfxVector3 QRotate(RbfxQuaternion q, RbfxVector3 v)
{
    RbfxVector3 u = V3(q.X, q.Y, q.Z);
    RbfxVector3 t = Scale(Cross(u, v), 2.f);
    return Add(Add(v, Scale(t, q.W)), Cross(u, t));
}

static RbfxVector3 Div(RbfxVector3 a, RbfxVector3 b)
{
    return V3(b.X != 0 ? a.X / b.X : 0, b.Y != 0 ? a.Y / b.Y : 0, b.Z != 0 ? a.Z / b.Z : 0);
}

/* Rotation whose +Z axis is forward and +Y up (the engine's LookAt). */
static RbfxQuaternion QFromAxes(RbfxVector3 x, RbfxVector3 y, RbfxVector3 z)
{
    RbfxQuaternion q;
    float t = x.X + y.Y + z.Z;
    if (t > 0)
    {
        float s = sqrtf(t + 1.f) * 2.f;
        q.W = 0.25f * s; q.X = (y.Z - z.Y) / s; q.Y = (z.X - x.Z) / s; q.Z = (x.Y - y.X) / s;
    }
    else if (x.X > y.Y && x.X > z.Z)
    {
        float s = sqrtf(1.f + x.X - y.Y - z.Z) * 2.f;
        q.W = (y.Z - z.Y) / s; q.X = 0.25f * s; q.Y = (y.X + x.Y) / s; q.Z = (z.X + x.Z) / s;
    }
    else if (y.Y > z.Z)
    {
        float s = sqrtf(1.f + y.Y - x.X - z.Z) * 2.f;
        q.W = (z.X - x.Z) / s; q.X = (y.X + x.Y) / s; q.Y = 0.25f * s; q.Z = (z.Y + y.Z) / s;
    }
    else
    {
        float s = sqrtf(1.f + z.Z - x.X - y.Y) * 2.f;
        q.W = (x.Y - y.X) / s; q.X = (z.X + x.Z) / s; q.Y = (z.Y + y.Z) / s; q.Z = 0.25f * s;
    }
    return q;
}

/* ---------- scene: nodes ---------- */

typedef struct
{
    int alive;
    char name[128];
    long parent; /* node index, -1 for none */
    long *children;
    size_t childCount, childCapacity;
    int enabled, visible;
    RbfxVector3 position, scale;
    RbfxQuaternion rotation;
    /* camera */
    int isCamera, orthographic;
    float fov, nearClip, farClip, zoom, orthoSize, aspect;
    uint32_t viewMask;
    uint64_t followTarget;
    int followMode;
    RbfxVector3 followOffset;
    uint64_t *components;
    size_t componentCount;
} Node;

static Node *nodes_;
static size_t nodeCount_, nodeCapacity_;

static Node *NodeAt(uint64_t h)
{
    if (HANDLE_KIND(h) != K_NODE) return NULL;
    size_t i = HANDLE_INDEX(h);
    return i < nodeCount_ && nodes_[i].alive ? &nodes_[i] : NULL;
}

static size_t NodeIndex(const Node *n) { return (size_t)(n - nodes_); }
static uint64_t NodeHandle(const Node *n) { return MAKE_HANDLE(K_NODE, NodeIndex(n)); }

static void Unlink(size_t index)
{
    long parent = nodes_[index].parent;
    if (parent < 0) return;
    Node *p = &nodes_[parent];
    for (size_t i = 0; i < p->childCount; i++)
    {
        if (p->children[i] == (long)index)
        {
            memmove(&p->children[i], &p->children[i + 1], (p->childCount - i - 1) * sizeof(long));
            p->childCount--;
            break;
        }
    }
    nodes_[index].parent = -1;
}

static void Link(size_t index, long parent)
{
    Unlink(index);
    nodes_[index].parent = parent;
    if (parent < 0) return;
    Node *p = &nodes_[parent];
    if (p->childCount == p->childCapacity)
    {
        p->childCapacity = p->childCapacity ? p->childCapacity * 2 : 4;
        p->children = (long *)realloc(p->children, p->childCapacity * sizeof(long));
    }
    p->children[p->childCount++] = (long)index;
}

static Node *NewNode(const char *name, long parent)
{
    if (nodeCount_ == nodeCapacity_)
    {
        nodeCapacity_ = nodeCapacity_ ? nodeCapacity_ * 2 : 64;
        nodes_ = (Node *)realloc(nodes_, nodeCapacity_ * sizeof(Node));
    }
    size_t index = nodeCount_++;
    Node *n = &nodes_[index];
    memset(n, 0, sizeof(*n));
    n->alive = 1;
    snprintf(n->name, sizeof n->name, "%s", name ? name : "");
    n->parent = -1;
    n->enabled = n->visible = 1;
    n->scale = V3(1, 1, 1);
    n->rotation = Identity;
    n->fov = 45.f; n->nearClip = 0.1f; n->farClip = 1000.f; n->zoom = 1.f; n->orthoSize = 20.f; n->aspect = 1.f;
    n->viewMask = 0xFFFFFFFFu;
    Link(index, parent);
    return n;
}

static int initialized_;
static long sceneRoot_ = -1;
static uint64_t mainCamera_;
static uint64_t zone_;

/* The scene's default zone, with the engine's default fog range and ambient colour; the zone
   setters and getters keep its other properties. */
static void CreateZone(void)
{
    if (zone_) return;
    zone_ = rbfx_stub_new_handle();
    float fogStart = 250.f, fogEnd = 1000.f;
    RbfxVector4 ambient = { 0.1f, 0.1f, 0.1f, 1.f }, fog = { 0, 0, 0, 1.f };
    rbfx_stub_prop_set(zone_, "zone_fog_start", &fogStart, sizeof fogStart);
    rbfx_stub_prop_set(zone_, "zone_fog_end", &fogEnd, sizeof fogEnd);
    rbfx_stub_prop_set(zone_, "zone_ambient_color", &ambient, sizeof ambient);
    rbfx_stub_prop_set(zone_, "zone_fog_color", &fog, sizeof fog);
}

static long SceneRoot(void)
{
    if (sceneRoot_ < 0) sceneRoot_ = (long)NodeIndex(NewNode("Scene", -1));
    return sceneRoot_;
}

static void WorldTransform(const Node *n, RbfxVector3 *pos, RbfxQuaternion *rot, RbfxVector3 *scale)
{
    RbfxVector3 p = n->position, s = n->scale;
    RbfxQuaternion r = n->rotation;
    for (long i = n->parent; i >= 0; i = nodes_[i].parent)
    {
        const Node *a = &nodes_[i];
        p = Add(a->position, QRotate(a->rotation, Mul(a->scale, p)));
        r = QMul(a->rotation, r);
        s = Mul(a->scale, s);
    }
    if (pos) *pos = p;
    if (rot) *rot = r;
    if (scale) *scale = s;
}

static void ParentWorld(const Node *n, RbfxVector3 *pos, RbfxQuaternion *rot, RbfxVector3 *scale)
{
    if (n->parent >= 0) WorldTransform(&nodes_[n->parent], pos, rot, scale);
    else { *pos = V3(0, 0, 0); *rot = Identity; *scale = V3(1, 1, 1); }
}

static void DestroyNodeTree(size_t index);

#define GET_NODE(var, h)                                                                   \
    Node *var = NodeAt(h);                                                                 \
    if (!var) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "%s: invalid node handle %llu", \
                                    __func__, (unsigned long long)(h))
#define CHECK_OUT(p) \
    if (!(p)) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "%s: output pointer is null", __func__)

/* ---------- lifecycle ---------- */

static uint32_t width_, height_;
static float scale_ = 1.f, clear_[4] = { 0, 0, 0, 1 };
static uint64_t surface_;
static uint64_t frames_;
static double lastTick_;

RBFX_API uint32_t rbfx_get_abi_version(void) { RBFX_LOCK(); return RBFX_ABI_VERSION; }

RBFX_API int rbfx_init(RbfxInitParams *p)
{
    RBFX_LOCK();
    if (!p) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_init: params are null");
    if ((p->AbiVersion >> 16) != (RBFX_ABI_VERSION >> 16))
        return rbfx_stub_fail(RBFX_ABI_MISMATCH, "rbfx_init: ABI 0x%08x is not 0x%08x", p->AbiVersion, RBFX_ABI_VERSION);
    if (initialized_) return RBFX_OK;
    initialized_ = 1;
    width_ = p->Width; height_ = p->Height;
    clear_[0] = p->ClearR; clear_[1] = p->ClearG; clear_[2] = p->ClearB; clear_[3] = p->ClearA;
    SceneRoot();
    CreateZone();
    rbfx_stub_clear_error();
    return RBFX_OK;
}

RBFX_API int rbfx_init_v2(RbfxInitParamsV2 *p)
{
    RBFX_LOCK();
    if (!p) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_init_v2: params are null");
    if ((p->AbiVersion >> 16) != (RBFX_ABI_VERSION >> 16))
        return rbfx_stub_fail(RBFX_ABI_MISMATCH, "rbfx_init_v2: ABI 0x%08x is not 0x%08x", p->AbiVersion, RBFX_ABI_VERSION);
    initialized_ = 1;
    width_ = p->Width; height_ = p->Height;
    clear_[0] = p->ClearR; clear_[1] = p->ClearG; clear_[2] = p->ClearB; clear_[3] = p->ClearA;
    SceneRoot();
    CreateZone();
    return RBFX_OK;
}

RBFX_API int rbfx_attach_external_view(RbfxExternalViewDesc *desc, uint64_t *surface)
{
    RBFX_LOCK();
    CHECK_OUT(surface);
    *surface = 0;
    if (!initialized_) return rbfx_stub_fail(RBFX_INVALID_STATE, "rbfx_attach_external_view: engine is not initialized");
    if (!desc || desc->PrimaryHandle == NULL) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_attach_external_view: no view handle");
    width_ = desc->Width; height_ = desc->Height;
    scale_ = desc->ScaleFactor > 0 ? desc->ScaleFactor : 1.f;
    surface_ = MAKE_HANDLE(K_SURFACE, 0);
    *surface = surface_;
    return RBFX_OK;
}

RBFX_API int rbfx_get_runtime_state(RbfxRuntimeStateSnapshot *s)
{
    RBFX_LOCK();
    CHECK_OUT(s);
    s->RuntimeState = !initialized_ ? 0 : surface_ ? 2 : 1;
    s->ActiveSurface = surface_;
    s->Width = width_; s->Height = height_;
    s->ScaleFactor = scale_;
    s->BootMode = surface_ ? 1 : 0;
    s->Flags = surface_ ? 1 : 0;
    return RBFX_OK;
}

RBFX_API int rbfx_get_diagnostics_snapshot(RbfxDiagnosticsSnapshot *s)
{
    RBFX_LOCK();
    CHECK_OUT(s);
    s->AbiVersion = RBFX_ABI_VERSION;
    s->FrameCount = frames_;
    uint32_t count = 0;
    for (size_t i = 0; i < nodeCount_; i++) count += nodes_[i].alive;
    s->NodeCount = count;
    s->ComponentCount = 0;
    for (size_t i = 0; i < nodeCount_; i++) if (nodes_[i].alive) s->ComponentCount += (uint32_t)nodes_[i].componentCount;
    s->LiveHandleCount = count + s->ComponentCount;
    s->LastErrorCode = lastError_[0] ? 1 : 0;
    s->LastTickSeconds = lastTick_;
    return RBFX_OK;
}

static int ViewRect(float w, float h, float scale)
{
    if (!surface_) return rbfx_stub_fail(RBFX_SURFACE_NOT_ATTACHED, "no external view is attached");
    if (w < 0 || h < 0) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "view size %gx%g is negative", w, h);
    if (scale > 0) scale_ = scale;
    width_ = (uint32_t)(w * scale_ + 0.5f);
    height_ = (uint32_t)(h * scale_ + 0.5f);
    return RBFX_OK;
}

RBFX_API int rbfx_set_external_view_rect(float x, float y, float w, float h, float scale)
{
    RBFX_LOCK();
    (void)x; (void)y;
    return ViewRect(w, h, scale);
}

RBFX_API int rbfx_set_external_view_rect_ex(float x, float y, float w, float h, float scale, float windowW, float windowH)
{
    RBFX_LOCK();
    (void)x; (void)y; (void)windowW; (void)windowH;
    return ViewRect(w, h, scale);
}

RBFX_API int rbfx_resize(uint32_t w, uint32_t h)
{
    RBFX_LOCK();
    if (!initialized_) return rbfx_stub_fail(RBFX_INVALID_STATE, "rbfx_resize: engine is not initialized");
    width_ = w; height_ = h;
    return RBFX_OK;
}

static void AdvanceAnimations(float dt);

RBFX_API int rbfx_tick(double dt)
{
    RBFX_LOCK();
    if (!initialized_) return rbfx_stub_fail(RBFX_INVALID_STATE, "rbfx_tick: engine is not initialized");
    frames_++;
    lastTick_ = dt;
    AdvanceAnimations((float)dt);
    return RBFX_OK;
}

static uint32_t Crc(uint32_t crc, const uint8_t *p, size_t n)
{
    crc = ~crc;
    while (n--)
    {
        crc ^= *p++;
        for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320u & (0u - (crc & 1)));
    }
    return ~crc;
}

static void PutBe(uint8_t *p, uint32_t v) { p[0] = (uint8_t)(v >> 24); p[1] = (uint8_t)(v >> 16); p[2] = (uint8_t)(v >> 8); p[3] = (uint8_t)v; }

static void PngChunk(FILE *f, const char *type, const uint8_t *data, uint32_t n)
{
    uint8_t head[8];
    PutBe(head, n);
    memcpy(head + 4, type, 4);
    uint32_t crc = Crc(Crc(0, head + 4, 4), data, n);
    uint8_t tail[4];
    PutBe(tail, crc);
    fwrite(head, 1, 8, f);
    if (n) fwrite(data, 1, n, f);
    fwrite(tail, 1, 4, f);
}

/* The view as the engine would save it: nothing is drawn, so a PNG of the view size in the clear
   colour (as a capture gives), stored (uncompressed) deflate blocks, at the path the host pages
   read back (Documents/RbfxMauiHost under the user's home). */
RBFX_API int rbfx_save_visual_proof(void)
{
    RBFX_LOCK();
    if (!initialized_) return rbfx_stub_fail(RBFX_INVALID_STATE, "rbfx_save_visual_proof: engine is not initialized");
    const char *home = getenv("HOME");
    char path[1024];
    snprintf(path, sizeof path, "%s/Documents", home ? home : ".");
    mkdir(path, 0755);
    snprintf(path, sizeof path, "%s/Documents/RbfxMauiHost", home ? home : ".");
    mkdir(path, 0755);
    snprintf(path, sizeof path, "%s/Documents/RbfxMauiHost/rbfx_visual_proof_latest.png", home ? home : ".");
    uint32_t w = width_ ? width_ : 1, h = height_ ? height_ : 1;
    size_t row = (size_t)w * 4 + 1, raw = row * h, blocks = (raw + 65534) / 65535;
    uint8_t *z = (uint8_t *)malloc(2 + raw + blocks * 5 + 4);
    size_t at = 0;
    z[at++] = 0x78; z[at++] = 0x01;
    uint32_t a = 1, b = 0;
    uint8_t px[4];
    for (int i = 0; i < 4; i++) px[i] = (uint8_t)(clear_[i] < 0 ? 0 : clear_[i] > 1 ? 255 : clear_[i] * 255.f + 0.5f);
    for (size_t done = 0; done < raw;)
    {
        size_t n = raw - done < 65535 ? raw - done : 65535;
        z[at++] = done + n == raw;
        z[at++] = (uint8_t)n; z[at++] = (uint8_t)(n >> 8);
        z[at++] = (uint8_t)~n; z[at++] = (uint8_t)(~n >> 8);
        for (size_t i = 0; i < n; i++, done++)
        {
            size_t x = done % row;
            uint8_t v = x == 0 ? 0 : px[(x - 1) % 4];
            z[at++] = v;
            a = (a + v) % 65521; b = (b + a) % 65521;
        }
    }
    PutBe(z + at, (b << 16) | a);
    at += 4;
    FILE *f = fopen(path, "wb");
    if (!f) { free(z); return rbfx_stub_fail(RBFX_RENDER_FAILED, "cannot write %s", path); }
    static const uint8_t sig[8] = { 137, 'P', 'N', 'G', 13, 10, 26, 10 };
    uint8_t ihdr[13] = { 0 };
    PutBe(ihdr, w); PutBe(ihdr + 4, h);
    ihdr[8] = 8; ihdr[9] = 6;
    fwrite(sig, 1, 8, f);
    PngChunk(f, "IHDR", ihdr, 13);
    PngChunk(f, "IDAT", z, (uint32_t)at);
    PngChunk(f, "IEND", NULL, 0);
    fclose(f);
    free(z);
    return RBFX_OK;
}

/* ---------- components ---------- */

typedef struct
{
    char name[256];
    int layer, looped, playing;
    float time, weight, speed, fade;
} AnimLayer;

typedef struct
{
    int alive, kind; /* K_STATIC or K_ANIMATED */
    uint64_t node;
    char modelPath[1024];
    RbfxModelData model;
    uint64_t materials[64];
    uint32_t viewMask;
    int castShadows, updateInvisible, occluder, occludee;
    float lodBias, animationLodBias;
    float *morphWeights;
    uint64_t *boneNodes;
    AnimLayer *anims;
    size_t animCount;
    int poseDirty; /* a layer changed since the clips last posed the bones */
    uint64_t dynamicMesh;
} Model;

typedef struct
{
    int alive;
    uint64_t node;
    int type, castShadows;
    RbfxVector3 color;
    float intensity, range, spotAngle, shadowResolution, shadowIntensity;
    float biasConstant, biasSlope, biasNormal;
    uint32_t cascades;
} Light;

static Model *models_;
static size_t modelCount_, modelCapacity_;
static Light *lights_;
static size_t lightCount_, lightCapacity_;

static Model *ModelAt(uint64_t h)
{
    int kind = HANDLE_KIND(h);
    if (kind != K_STATIC && kind != K_ANIMATED) return NULL;
    size_t i = HANDLE_INDEX(h);
    return i < modelCount_ && models_[i].alive ? &models_[i] : NULL;
}

static Light *LightAt(uint64_t h)
{
    if (HANDLE_KIND(h) != K_LIGHT) return NULL;
    size_t i = HANDLE_INDEX(h);
    return i < lightCount_ && lights_[i].alive ? &lights_[i] : NULL;
}

#define GET_MODEL(var, h)                                                                   \
    Model *var = ModelAt(h);                                                                \
    if (!var) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "%s: invalid model handle %llu", \
                                    __func__, (unsigned long long)(h))
#define GET_LIGHT(var, h)                                                                   \
    Light *var = LightAt(h);                                                                \
    if (!var) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "%s: invalid light handle %llu", \
                                    __func__, (unsigned long long)(h))

static void AddComponent(Node *n, uint64_t h)
{
    n->components = (uint64_t *)realloc(n->components, (n->componentCount + 1) * sizeof(uint64_t));
    n->components[n->componentCount++] = h;
}

static void ClearModel(Model *m)
{
    for (uint32_t i = 0; m->boneNodes && i < m->model.boneCount; i++)
    {
        Node *b = NodeAt(m->boneNodes[i]);
        if (b) DestroyNodeTree(NodeIndex(b));
    }
    free(m->boneNodes);
    free(m->morphWeights);
    m->boneNodes = NULL;
    m->morphWeights = NULL;
    RbfxModelFree(&m->model);
}

static int AttachModel(uint64_t nodeHandle, int kind, uint64_t *out)
{
    CHECK_OUT(out);
    *out = 0;
    GET_NODE(n, nodeHandle);
    if (modelCount_ == modelCapacity_)
    {
        modelCapacity_ = modelCapacity_ ? modelCapacity_ * 2 : 32;
        models_ = (Model *)realloc(models_, modelCapacity_ * sizeof(Model));
    }
    size_t index = modelCount_++;
    Model *m = &models_[index];
    memset(m, 0, sizeof(*m));
    m->alive = 1;
    m->kind = kind;
    m->node = nodeHandle;
    m->viewMask = 0xFFFFFFFFu;
    m->lodBias = m->animationLodBias = 1.f;
    m->occludee = 1;
    *out = MAKE_HANDLE(kind, index);
    AddComponent(n, *out);
    return RBFX_OK;
}

RBFX_API int rbfx_node_attach_static_model(uint64_t node, uint64_t *out) { RBFX_LOCK(); return AttachModel(node, K_STATIC, out); }
RBFX_API int rbfx_node_attach_animated_model(uint64_t node, uint64_t *out) { RBFX_LOCK(); return AttachModel(node, K_ANIMATED, out); }

RBFX_API int rbfx_node_attach_light(uint64_t nodeHandle, uint64_t *out)
{
    RBFX_LOCK();
    CHECK_OUT(out);
    *out = 0;
    GET_NODE(n, nodeHandle);
    if (lightCount_ == lightCapacity_)
    {
        lightCapacity_ = lightCapacity_ ? lightCapacity_ * 2 : 16;
        lights_ = (Light *)realloc(lights_, lightCapacity_ * sizeof(Light));
    }
    size_t index = lightCount_++;
    Light *l = &lights_[index];
    memset(l, 0, sizeof(*l));
    l->alive = 1;
    l->node = nodeHandle;
    l->color = V3(1, 1, 1);
    l->intensity = 1.f; l->range = 10.f; l->spotAngle = 30.f;
    l->shadowResolution = 1.f; l->cascades = 1;
    l->biasConstant = 0.0001f; l->biasSlope = 0.5f;
    *out = MAKE_HANDLE(K_LIGHT, index);
    AddComponent(n, *out);
    return RBFX_OK;
}

static void DestroyNodeTree(size_t index)
{
    Node *n = &nodes_[index];
    if (!n->alive) return;
    while (n->childCount > 0) DestroyNodeTree((size_t)n->children[n->childCount - 1]);
    for (size_t c = 0; c < n->componentCount; c++)
    {
        Model *m = ModelAt(n->components[c]);
        if (m) { ClearModel(m); free(m->anims); m->alive = 0; }
        Light *l = LightAt(n->components[c]);
        if (l) l->alive = 0;
    }
    free(n->components);
    n->components = NULL;
    n->componentCount = 0;
    Unlink(index);
    free(n->children);
    n->children = NULL;
    n->alive = 0;
    if (mainCamera_ == MAKE_HANDLE(K_NODE, index)) mainCamera_ = 0;
}

/* ---------- node entry points ---------- */

static int CreateNode(const char *name, long parent, int camera, uint64_t *out)
{
    CHECK_OUT(out);
    *out = 0;
    if (!initialized_) return rbfx_stub_fail(RBFX_INVALID_STATE, "engine is not initialized");
    Node *n = NewNode(name, parent);
    n->isCamera = camera;
    *out = NodeHandle(n);
    return RBFX_OK;
}

RBFX_API int rbfx_create_node(const char *name, uint64_t *out) { RBFX_LOCK(); return CreateNode(name, SceneRoot(), 0, out); }
RBFX_API int rbfx_create_camera_node(const char *name, uint64_t *out) { RBFX_LOCK(); return CreateNode(name, SceneRoot(), 1, out); }

RBFX_API int rbfx_node_create_child(uint64_t parent, const char *name, uint64_t *out)
{
    RBFX_LOCK();
    GET_NODE(p, parent);
    return CreateNode(name, (long)NodeIndex(p), 0, out);
}

RBFX_API int rbfx_destroy_node(uint64_t h)
{
    RBFX_LOCK();
    GET_NODE(n, h);
    DestroyNodeTree(NodeIndex(n));
    return RBFX_OK;
}

RBFX_API int rbfx_set_main_camera(uint64_t h)
{
    RBFX_LOCK();
    GET_NODE(n, h);
    n->isCamera = 1;
    mainCamera_ = h;
    return RBFX_OK;
}

RBFX_API int rbfx_camera_get_main_node(uint64_t *out)
{
    RBFX_LOCK();
    CHECK_OUT(out);
    *out = mainCamera_;
    if (!mainCamera_) return rbfx_stub_fail(RBFX_NOT_FOUND, "no main camera is set");
    return RBFX_OK;
}

RBFX_API int rbfx_node_set_name(uint64_t h, const char *name)
{
    RBFX_LOCK();
    GET_NODE(n, h);
    snprintf(n->name, sizeof n->name, "%s", name ? name : "");
    return RBFX_OK;
}

RBFX_API int rbfx_node_get_name(uint64_t h, char *buf, uint32_t capacity, uint32_t *required)
{
    RBFX_LOCK();
    GET_NODE(n, h);
    return rbfx_stub_copy_string(n->name, buf, capacity, required);
}

RBFX_API int rbfx_node_set_position(uint64_t h, RbfxVector3 v) { RBFX_LOCK(); GET_NODE(n, h); n->position = v; return RBFX_OK; }
RBFX_API int rbfx_node_set_rotation(uint64_t h, RbfxQuaternion q) { RBFX_LOCK(); GET_NODE(n, h); n->rotation = q; return RBFX_OK; }
RBFX_API int rbfx_node_set_scale(uint64_t h, RbfxVector3 v) { RBFX_LOCK(); GET_NODE(n, h); n->scale = v; return RBFX_OK; }
RBFX_API int rbfx_node_get_position(uint64_t h, RbfxVector3 *v) { RBFX_LOCK(); CHECK_OUT(v); GET_NODE(n, h); *v = n->position; return RBFX_OK; }
RBFX_API int rbfx_node_get_rotation(uint64_t h, RbfxQuaternion *q) { RBFX_LOCK(); CHECK_OUT(q); GET_NODE(n, h); *q = n->rotation; return RBFX_OK; }
RBFX_API int rbfx_node_get_scale(uint64_t h, RbfxVector3 *v) { RBFX_LOCK(); CHECK_OUT(v); GET_NODE(n, h); *v = n->scale; return RBFX_OK; }

RBFX_API int rbfx_node_get_world_position(uint64_t h, RbfxVector3 *v) { RBFX_LOCK(); CHECK_OUT(v); GET_NODE(n, h); WorldTransform(n, v, NULL, NULL); return RBFX_OK; }
RBFX_API int rbfx_node_get_world_rotation(uint64_t h, RbfxQuaternion *q) { RBFX_LOCK(); CHECK_OUT(q); GET_NODE(n, h); WorldTransform(n, NULL, q, NULL); return RBFX_OK; }
RBFX_API int rbfx_node_get_world_scale(uint64_t h, RbfxVector3 *v) { RBFX_LOCK(); CHECK_OUT(v); GET_NODE(n, h); WorldTransform(n, NULL, NULL, v); return RBFX_OK; }

RBFX_API int rbfx_node_get_world_transform_snapshot(uint64_t h, RbfxVector3 *p, RbfxQuaternion *r, RbfxVector3 *s)
{
    RBFX_LOCK();
    CHECK_OUT(p); CHECK_OUT(r); CHECK_OUT(s);
    GET_NODE(n, h);
    WorldTransform(n, p, r, s);
    return RBFX_OK;
}

RBFX_API int rbfx_node_set_world_position(uint64_t h, RbfxVector3 v)
{
    RBFX_LOCK();
    GET_NODE(n, h);
    RbfxVector3 pp, ps;
    RbfxQuaternion pr;
    ParentWorld(n, &pp, &pr, &ps);
    n->position = Div(QRotate(QConj(pr), Sub(v, pp)), ps);
    return RBFX_OK;
}

RBFX_API int rbfx_node_set_world_rotation(uint64_t h, RbfxQuaternion q)
{
    RBFX_LOCK();
    GET_NODE(n, h);
    RbfxVector3 pp, ps;
    RbfxQuaternion pr;
    ParentWorld(n, &pp, &pr, &ps);
    n->rotation = QMul(QConj(pr), q);
    return RBFX_OK;
}

RBFX_API int rbfx_node_set_world_scale(uint64_t h, RbfxVector3 v)
{
    RBFX_LOCK();
    GET_NODE(n, h);
    RbfxVector3 pp, ps;
    RbfxQuaternion pr;
    ParentWorld(n, &pp, &pr, &ps);
    n->scale = Div(v, ps);
    return RBFX_OK;
}

RBFX_API int rbfx_node_local_to_world_position(uint64_t h, RbfxVector3 local, RbfxVector3 *out)
{
    RBFX_LOCK();
    CHECK_OUT(out);
    GET_NODE(n, h);
    RbfxVector3 p, s;
    RbfxQuaternion r;
    WorldTransform(n, &p, &r, &s);
    *out = Add(p, QRotate(r, Mul(s, local)));
    return RBFX_OK;
}

RBFX_API int rbfx_node_world_to_local_position(uint64_t h, RbfxVector3 world, RbfxVector3 *out)
{
    RBFX_LOCK();
    CHECK_OUT(out);
    GET_NODE(n, h);
    RbfxVector3 p, s;
    RbfxQuaternion r;
    WorldTransform(n, &p, &r, &s);
    *out = Div(QRotate(QConj(r), Sub(world, p)), s);
    return RBFX_OK;
}

RBFX_API int rbfx_node_look_at(uint64_t h, RbfxVector3 target, RbfxVector3 up)
{
    RBFX_LOCK();
    GET_NODE(n, h);
    RbfxVector3 wp;
    WorldTransform(n, &wp, NULL, NULL);
    RbfxVector3 z = Sub(target, wp);
    if (Length(z) < 1e-6f) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_node_look_at: target is at the node");
    z = Normalize(z);
    if (Length(up) < 1e-6f) up = V3(0, 1, 0);
    RbfxVector3 x = Cross(Normalize(up), z);
    if (Length(x) < 1e-6f) x = Cross(V3(0, 0, 1), z);
    x = Normalize(x);
    RbfxVector3 y = Cross(z, x);
    return rbfx_node_set_world_rotation(h, QFromAxes(x, y, z));
}

RBFX_API int rbfx_node_set_parent(uint64_t child, uint64_t parent)
{
    RBFX_LOCK();
    GET_NODE(c, child);
    GET_NODE(p, parent);
    for (long i = (long)NodeIndex(p); i >= 0; i = nodes_[i].parent)
        if (i == (long)NodeIndex(c)) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_node_set_parent: a node cannot be its own ancestor");
    Link(NodeIndex(c), (long)NodeIndex(p));
    return RBFX_OK;
}

RBFX_API int rbfx_node_detach_parent(uint64_t child)
{
    RBFX_LOCK();
    GET_NODE(c, child);
    Link(NodeIndex(c), SceneRoot());
    return RBFX_OK;
}

RBFX_API int rbfx_node_get_parent(uint64_t h, uint64_t *out)
{
    RBFX_LOCK();
    CHECK_OUT(out);
    GET_NODE(n, h);
    *out = n->parent >= 0 && n->parent != sceneRoot_ ? MAKE_HANDLE(K_NODE, (size_t)n->parent) : 0;
    return RBFX_OK;
}

RBFX_API int rbfx_node_get_child_count(uint64_t h, uint32_t *out) { RBFX_LOCK(); CHECK_OUT(out); GET_NODE(n, h); *out = (uint32_t)n->childCount; return RBFX_OK; }

RBFX_API int rbfx_node_get_child_by_index(uint64_t h, uint32_t index, uint64_t *out)
{
    RBFX_LOCK();
    CHECK_OUT(out);
    *out = 0;
    GET_NODE(n, h);
    if (index >= n->childCount) return rbfx_stub_fail(RBFX_OUT_OF_RANGE, "child index %u of %zu", index, n->childCount);
    *out = MAKE_HANDLE(K_NODE, (size_t)n->children[index]);
    return RBFX_OK;
}

RBFX_API int rbfx_node_get_children_list(uint64_t h, uint64_t *buf, uint32_t *count)
{
    RBFX_LOCK();
    CHECK_OUT(count);
    GET_NODE(n, h);
    if (!buf || *count < n->childCount)
    {
        *count = (uint32_t)n->childCount;
        return rbfx_stub_fail(RBFX_INSUFFICIENT_BUFFER, "%zu children", n->childCount);
    }
    for (size_t i = 0; i < n->childCount; i++) buf[i] = MAKE_HANDLE(K_NODE, (size_t)n->children[i]);
    *count = (uint32_t)n->childCount;
    return RBFX_OK;
}

RBFX_API int rbfx_node_set_enabled(uint64_t h, int32_t on) { RBFX_LOCK(); GET_NODE(n, h); n->enabled = on != 0; return RBFX_OK; }
RBFX_API int rbfx_node_set_visible(uint64_t h, int32_t on) { RBFX_LOCK(); GET_NODE(n, h); n->visible = on != 0; return RBFX_OK; }
RBFX_API int rbfx_node_get_visible(uint64_t h, int32_t *out) { RBFX_LOCK(); CHECK_OUT(out); GET_NODE(n, h); *out = n->visible; return RBFX_OK; }
RBFX_API int rbfx_node_get_enabled(uint64_t h, int32_t *out) { RBFX_LOCK(); CHECK_OUT(out); GET_NODE(n, h); *out = n->enabled; return RBFX_OK; }

RBFX_API int rbfx_node_get_enabled_effective(uint64_t h, int32_t *out)
{
    RBFX_LOCK();
    CHECK_OUT(out);
    GET_NODE(n, h);
    int on = 1;
    for (long i = (long)NodeIndex(n); i >= 0; i = nodes_[i].parent) on &= nodes_[i].enabled;
    *out = on;
    return RBFX_OK;
}

RBFX_API int rbfx_node_get_state_snapshot(uint64_t h, RbfxNodeStateSnapshotNative *s)
{
    RBFX_LOCK();
    CHECK_OUT(s);
    GET_NODE(n, h);
    memset(s, 0, sizeof(*s));
    s->LocalPosition = n->position;
    s->LocalRotation = n->rotation;
    s->LocalScale = n->scale;
    snprintf(s->Name, sizeof s->Name, "%s", n->name);
    s->Enabled = n->enabled;
    rbfx_node_get_enabled_effective(h, &s->EnabledEffective);
    return RBFX_OK;
}

/* ---------- scene queries ---------- */

static long FindByName(long index, const char *name, uint32_t *skip)
{
    if (index != sceneRoot_ && !strcmp(nodes_[index].name, name))
    {
        if (*skip == 0) return index;
        (*skip)--;
    }
    for (size_t i = 0; i < nodes_[index].childCount; i++)
    {
        long found = FindByName(nodes_[index].children[i], name, skip);
        if (found >= 0) return found;
    }
    return -1;
}

RBFX_API int rbfx_scene_find_node_by_name_at(const char *name, uint32_t at, uint64_t *out)
{
    RBFX_LOCK();
    CHECK_OUT(out);
    *out = 0;
    if (!initialized_) return rbfx_stub_fail(RBFX_INVALID_STATE, "engine is not initialized");
    if (!name) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "node name is null");
    long found = FindByName(SceneRoot(), name, &at);
    if (found < 0) return rbfx_stub_fail(RBFX_NOT_FOUND, "node not found: %s", name);
    *out = MAKE_HANDLE(K_NODE, (size_t)found);
    return RBFX_OK;
}

RBFX_API int rbfx_scene_find_node_by_name(const char *name, uint64_t *out) { RBFX_LOCK(); return rbfx_scene_find_node_by_name_at(name, 0, out); }

RBFX_API int rbfx_scene_find_node_count_by_name(const char *name, uint32_t *out)
{
    RBFX_LOCK();
    CHECK_OUT(out);
    *out = 0;
    if (!name) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "node name is null");
    for (size_t i = 0; i < nodeCount_; i++)
        if (nodes_[i].alive && (long)i != sceneRoot_ && !strcmp(nodes_[i].name, name)) (*out)++;
    return RBFX_OK;
}

RBFX_API int rbfx_scene_get_node_count(uint32_t *out)
{
    RBFX_LOCK();
    CHECK_OUT(out);
    *out = 0;
    for (size_t i = 0; i < nodeCount_; i++) if (nodes_[i].alive && (long)i != sceneRoot_) (*out)++;
    return RBFX_OK;
}

RBFX_API int rbfx_scene_get_root_child_count(uint32_t *out) { RBFX_LOCK(); CHECK_OUT(out); *out = (uint32_t)nodes_[SceneRoot()].childCount; return RBFX_OK; }

RBFX_API int rbfx_scene_get_root_child_handle_by_index(uint32_t index, uint64_t *out)
{
    RBFX_LOCK();
    return rbfx_node_get_child_by_index(MAKE_HANDLE(K_NODE, (size_t)SceneRoot()), index, out);
}

static int ComponentIsType(uint64_t h, const char *type)
{
    int kind = HANDLE_KIND(h);
    return (!strcmp(type, "StaticModel") && kind == K_STATIC) || (!strcmp(type, "AnimatedModel") && kind == K_ANIMATED) ||
           (!strcmp(type, "Light") && kind == K_LIGHT);
}

RBFX_API int rbfx_scene_get_component_by_type_at(const char *type, uint32_t at, uint64_t *out)
{
    RBFX_LOCK();
    CHECK_OUT(out);
    *out = 0;
    if (!type) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "component type is null");
    if (!strcmp(type, "Zone") && zone_)
    {
        if (at != 0) return rbfx_stub_fail(RBFX_OUT_OF_RANGE, "no Zone component at that index");
        *out = zone_;
        return RBFX_OK;
    }
    for (size_t i = 0; i < nodeCount_; i++)
        for (size_t c = 0; nodes_[i].alive && c < nodes_[i].componentCount; c++)
            if (ComponentIsType(nodes_[i].components[c], type) && at-- == 0) { *out = nodes_[i].components[c]; return RBFX_OK; }
    return rbfx_stub_fail(RBFX_OUT_OF_RANGE, "no %s component at that index", type);
}

RBFX_API int rbfx_scene_get_component_count_by_type(const char *type, uint32_t *out)
{
    RBFX_LOCK();
    CHECK_OUT(out);
    *out = 0;
    if (!type) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "component type is null");
    if (!strcmp(type, "Zone")) { *out = zone_ ? 1 : 0; return RBFX_OK; }
    for (size_t i = 0; i < nodeCount_; i++)
        for (size_t c = 0; nodes_[i].alive && c < nodes_[i].componentCount; c++)
            *out += (uint32_t)ComponentIsType(nodes_[i].components[c], type);
    return RBFX_OK;
}

/* A prefab instance is the subtree under its node: its animated models in depth-first order. */
static void CollectAnimated(long index, uint64_t *found, uint32_t *count, uint32_t want)
{
    const Node *n = &nodes_[index];
    for (size_t c = 0; c < n->componentCount; c++)
        if (HANDLE_KIND(n->components[c]) == K_ANIMATED && ModelAt(n->components[c]))
        {
            if (*count == want && found) *found = n->components[c];
            (*count)++;
        }
    for (size_t i = 0; i < n->childCount; i++) CollectAnimated(n->children[i], found, count, want);
}

RBFX_API int rbfx_prefab_instance_get_animated_model_count(uint64_t h, uint32_t *out)
{
    RBFX_LOCK();
    CHECK_OUT(out);
    *out = 0;
    GET_NODE(n, h);
    CollectAnimated((long)NodeIndex(n), NULL, out, 0xFFFFFFFFu);
    return RBFX_OK;
}

RBFX_API int rbfx_prefab_instance_get_animated_model_handle_by_index(uint64_t h, uint32_t index, uint64_t *out)
{
    RBFX_LOCK();
    CHECK_OUT(out);
    *out = 0;
    GET_NODE(n, h);
    uint32_t count = 0;
    CollectAnimated((long)NodeIndex(n), out, &count, index);
    if (index >= count) return rbfx_stub_fail(RBFX_OUT_OF_RANGE, "animated model %u of %u", index, count);
    return RBFX_OK;
}

/* ---------- camera ---------- */

RBFX_API int rbfx_camera_set_perspective(uint64_t h, float fov, float nearClip, float farClip)
{
    RBFX_LOCK();
    GET_NODE(n, h);
    if (fov <= 0 || nearClip <= 0 || farClip <= nearClip) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "bad perspective %g %g %g", fov, nearClip, farClip);
    n->isCamera = 1;
    n->orthographic = 0;
    n->fov = fov; n->nearClip = nearClip; n->farClip = farClip;
    return RBFX_OK;
}

RBFX_API int rbfx_camera_set_fov(uint64_t h, float fov) { RBFX_LOCK(); GET_NODE(n, h); n->fov = fov; return RBFX_OK; }
RBFX_API int rbfx_camera_set_near_far(uint64_t h, float a, float b) { RBFX_LOCK(); GET_NODE(n, h); n->nearClip = a; n->farClip = b; return RBFX_OK; }
RBFX_API int rbfx_camera_set_zoom(uint64_t h, float z) { RBFX_LOCK(); GET_NODE(n, h); n->zoom = z; return RBFX_OK; }
RBFX_API int rbfx_camera_get_fov(uint64_t h, float *out) { RBFX_LOCK(); CHECK_OUT(out); GET_NODE(n, h); *out = n->fov; return RBFX_OK; }
RBFX_API int rbfx_camera_get_zoom(uint64_t h, float *out) { RBFX_LOCK(); CHECK_OUT(out); GET_NODE(n, h); *out = n->zoom; return RBFX_OK; }
RBFX_API int rbfx_camera_get_near_far(uint64_t h, float *a, float *b) { RBFX_LOCK(); CHECK_OUT(a); CHECK_OUT(b); GET_NODE(n, h); *a = n->nearClip; *b = n->farClip; return RBFX_OK; }

static float ViewAspect(void) { return width_ > 0 && height_ > 0 ? (float)width_ / (float)height_ : 1.f; }

RBFX_API int rbfx_camera_get_viewport_aspect(uint64_t h, float *out) { RBFX_LOCK(); CHECK_OUT(out); GET_NODE(n, h); (void)n; *out = ViewAspect(); return RBFX_OK; }

RBFX_API int rbfx_camera_get_state_snapshot(uint64_t h, RbfxCameraStateSnapshotNative *s)
{
    RBFX_LOCK();
    CHECK_OUT(s);
    GET_NODE(n, h);
    s->FovYDeg = n->fov; s->NearClip = n->nearClip; s->FarClip = n->farClip; s->Zoom = n->zoom;
    s->ViewMask = n->viewMask; s->IsOrthographic = n->orthographic; s->OrthoSize = n->orthoSize;
    return RBFX_OK;
}

RBFX_API int rbfx_camera_get_viewport_layout_snapshot(uint64_t h, RbfxCameraViewportLayoutSnapshotNative *s)
{
    RBFX_LOCK();
    CHECK_OUT(s);
    GET_NODE(n, h);
    s->Aspect = ViewAspect(); s->IsOrthographic = n->orthographic; s->Zoom = n->zoom; s->FovYDeg = n->fov;
    s->NearClip = n->nearClip; s->FarClip = n->farClip; s->OrthoSize = n->orthoSize; s->ViewMask = n->viewMask;
    return RBFX_OK;
}

RBFX_API int rbfx_camera_set_follow_target(uint64_t h, uint64_t target, int32_t mode, RbfxVector3 offset)
{
    RBFX_LOCK();
    GET_NODE(n, h);
    GET_NODE(t, target);
    (void)t;
    n->followTarget = target; n->followMode = mode; n->followOffset = offset;
    return RBFX_OK;
}

RBFX_API int rbfx_camera_clear_follow_target(uint64_t h) { RBFX_LOCK(); GET_NODE(n, h); n->followTarget = 0; n->followMode = 0; return RBFX_OK; }

RBFX_API int rbfx_camera_get_follow_target(uint64_t h, uint64_t *target, int32_t *mode, RbfxVector3 *offset)
{
    RBFX_LOCK();
    CHECK_OUT(target); CHECK_OUT(mode); CHECK_OUT(offset);
    GET_NODE(n, h);
    *target = n->followTarget; *mode = n->followMode; *offset = n->followOffset;
    return RBFX_OK;
}

RBFX_API int rbfx_camera_world_to_screen_point(uint64_t h, RbfxVector3 world, uint32_t w, uint32_t hgt, RbfxVector3 *out)
{
    RBFX_LOCK();
    CHECK_OUT(out);
    GET_NODE(n, h);
    RbfxVector3 p;
    RbfxQuaternion r;
    WorldTransform(n, &p, &r, NULL);
    RbfxVector3 v = QRotate(QConj(r), Sub(world, p));
    float aspect = hgt > 0 ? (float)w / (float)hgt : ViewAspect();
    float t = tanf(n->fov * 0.5f * 3.14159265f / 180.f) / (n->zoom > 0 ? n->zoom : 1.f);
    if (v.Z <= 1e-6f) { *out = V3(0, 0, v.Z); return RBFX_OK; }
    float x = v.X / (v.Z * t * aspect), y = v.Y / (v.Z * t);
    *out = V3((x * 0.5f + 0.5f) * (float)w, (0.5f - y * 0.5f) * (float)hgt, v.Z);
    return RBFX_OK;
}

/* ---------- materials ---------- */

typedef struct
{
    int alive;
    char path[1024], technique[512];
    float color[4];
    int cullMode;
} Material;

static Material *materials_;
static size_t materialCount_, materialCapacity_;

static Material *MaterialAt(uint64_t h)
{
    if (HANDLE_KIND(h) != K_MATERIAL) return NULL;
    size_t i = HANDLE_INDEX(h);
    return i < materialCount_ && materials_[i].alive ? &materials_[i] : NULL;
}

#define GET_MATERIAL(var, h)                                                                   \
    Material *var = MaterialAt(h);                                                             \
    if (!var) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "%s: invalid material handle %llu", \
                                    __func__, (unsigned long long)(h))

static uint64_t NewMaterial(const char *path)
{
    if (materialCount_ == materialCapacity_)
    {
        materialCapacity_ = materialCapacity_ ? materialCapacity_ * 2 : 32;
        materials_ = (Material *)realloc(materials_, materialCapacity_ * sizeof(Material));
    }
    size_t index = materialCount_++;
    Material *m = &materials_[index];
    memset(m, 0, sizeof(*m));
    m->alive = 1;
    snprintf(m->path, sizeof m->path, "%s", path ? path : "");
    m->color[0] = m->color[1] = m->color[2] = m->color[3] = 1.f;
    m->cullMode = 2;
    return MAKE_HANDLE(K_MATERIAL, index);
}

static int FileExists(const char *path)
{
    FILE *f = path ? fopen(path, "rb") : NULL;
    if (f) fclose(f);
    return f != NULL;
}

RBFX_API int rbfx_material_create_from_path(const char *path, uint64_t *out)
{
    RBFX_LOCK();
    CHECK_OUT(out);
    *out = 0;
    if (!path || !*path) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "material path is empty");
    // The engine's own default material is found in its CoreData by resource name.
    if (!FileExists(path) && strcmp(path, "Materials/DefaultGrey.xml") && strcmp(path, "CoreData/Materials/DefaultGrey.xml"))
        return rbfx_stub_fail(RBFX_NOT_FOUND, "material not found: %s", path);
    *out = NewMaterial(path);
    return RBFX_OK;
}

RBFX_API int rbfx_material_destroy(uint64_t h) { RBFX_LOCK(); GET_MATERIAL(m, h); m->alive = 0; return RBFX_OK; }

RBFX_API int rbfx_material_set_color_rgba(uint64_t h, float r, float g, float b, float a)
{
    RBFX_LOCK();
    GET_MATERIAL(m, h);
    m->color[0] = r; m->color[1] = g; m->color[2] = b; m->color[3] = a;
    return RBFX_OK;
}

RBFX_API int rbfx_material_set_cull_mode(uint64_t h, int32_t mode) { RBFX_LOCK(); GET_MATERIAL(m, h); m->cullMode = mode; return RBFX_OK; }
RBFX_API int rbfx_material_get_cull_mode(uint64_t h, int32_t *out) { RBFX_LOCK(); CHECK_OUT(out); GET_MATERIAL(m, h); *out = m->cullMode; return RBFX_OK; }

RBFX_API int rbfx_material_set_technique(uint64_t h, const char *technique)
{
    RBFX_LOCK();
    GET_MATERIAL(m, h);
    if (!technique || !*technique) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "technique path is empty");
    snprintf(m->technique, sizeof m->technique, "%s", technique);
    return RBFX_OK;
}

RBFX_API int rbfx_material_get_technique(uint64_t h, char *buf, int32_t capacity)
{
    RBFX_LOCK();
    GET_MATERIAL(m, h);
    return rbfx_stub_copy_string(m->technique, buf, capacity > 0 ? (uint32_t)capacity : 0, NULL);
}

static void ParamKey(char *key, size_t size, const char *kind, const char *name) { snprintf(key, size, "material.%s.%s", kind, name ? name : ""); }

RBFX_API int rbfx_material_set_float(uint64_t h, const char *name, float value)
{
    RBFX_LOCK();
    GET_MATERIAL(m, h);
    (void)m;
    if (!name) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "parameter name is null");
    char key[160];
    ParamKey(key, sizeof key, "float", name);
    rbfx_stub_prop_set(h, key, &value, sizeof value);
    return RBFX_OK;
}

RBFX_API int rbfx_material_get_float(uint64_t h, const char *name, float *out)
{
    RBFX_LOCK();
    CHECK_OUT(out);
    GET_MATERIAL(m, h);
    (void)m;
    char key[160];
    ParamKey(key, sizeof key, "float", name);
    if (!rbfx_stub_prop_get(h, key, out, sizeof *out)) return rbfx_stub_fail(RBFX_NOT_FOUND, "material parameter not set: %s", name ? name : "");
    return RBFX_OK;
}

RBFX_API int rbfx_material_set_shader_parameter_vector4(uint64_t h, const char *name, RbfxVector4 value)
{
    RBFX_LOCK();
    GET_MATERIAL(m, h);
    (void)m;
    if (!name) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "parameter name is null");
    char key[160];
    ParamKey(key, sizeof key, "vec4", name);
    rbfx_stub_prop_set(h, key, &value, sizeof value);
    return RBFX_OK;
}

RBFX_API int rbfx_material_get_shader_parameter_vector4(uint64_t h, const char *name, RbfxVector4 *out)
{
    RBFX_LOCK();
    CHECK_OUT(out);
    GET_MATERIAL(m, h);
    (void)m;
    char key[160];
    ParamKey(key, sizeof key, "vec4", name);
    if (!rbfx_stub_prop_get(h, key, out, sizeof *out)) return rbfx_stub_fail(RBFX_NOT_FOUND, "material parameter not set: %s", name ? name : "");
    return RBFX_OK;
}

/* ---------- static and animated models ---------- */

static int LoadModel(Model *m, const char *path)
{
    if (!path || !*path) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "model path is empty");
    RbfxModelData data;
    if (!RbfxModelLoad(path, &data)) return rbfx_stub_fail(RBFX_NOT_FOUND, "model not found: %s", path);
    // The bone nodes of the previous model are kept aside: a bone of the same name under the
    // same parent is reused, as the engine keeps a skeleton's nodes across a model change.
    uint64_t *oldBones = m->boneNodes;
    uint32_t oldCount = m->model.boneCount;
    m->boneNodes = NULL;
    ClearModel(m);
    m->model = data;
    snprintf(m->modelPath, sizeof m->modelPath, "%s", path);
    memset(m->materials, 0, sizeof m->materials);
    m->morphWeights = (float *)calloc(data.morphCount + 1, sizeof(float));
    if (m->kind == K_ANIMATED && data.boneCount > 0)
    {
        // Bones become child nodes of the model's node, nested as the skeleton nests them.
        Node *owner = NodeAt(m->node);
        m->boneNodes = (uint64_t *)calloc(data.boneCount, sizeof(uint64_t));
        for (uint32_t i = 0; i < data.boneCount; i++)
        {
            int parent = data.boneParents[i];
            long parentIndex = parent >= 0 && (uint32_t)parent < i && m->boneNodes[parent] ? (long)HANDLE_INDEX(m->boneNodes[parent]) : (owner ? (long)NodeIndex(owner) : SceneRoot());
            Node *b = NULL;
            for (uint32_t j = 0; j < oldCount && !b; j++)
            {
                Node *o = oldBones[j] ? NodeAt(oldBones[j]) : NULL;
                if (o && o->parent == parentIndex && strcmp(o->name, data.boneNames[i]) == 0) { b = o; oldBones[j] = 0; }
            }
            if (!b) b = NewNode(data.boneNames[i], parentIndex);
            const float *l = data.boneLocal + i * 7;
            b->position = V3(l[0], l[1], l[2]);
            b->rotation.W = l[3]; b->rotation.X = l[4]; b->rotation.Y = l[5]; b->rotation.Z = l[6];
            m->boneNodes[i] = NodeHandle(b);
            owner = NodeAt(m->node); /* NewNode may move the node array */
        }
    }
    for (uint32_t j = 0; j < oldCount; j++)
    {
        Node *o = oldBones[j] ? NodeAt(oldBones[j]) : NULL;
        if (o) DestroyNodeTree(NodeIndex(o));
    }
    free(oldBones);
    m->poseDirty = 1;
    return RBFX_OK;
}

RBFX_API int rbfx_static_model_set_model_path(uint64_t h, const char *path) { RBFX_LOCK(); GET_MODEL(m, h); return LoadModel(m, path); }
RBFX_API int rbfx_animated_model_set_model_path(uint64_t h, const char *path) { RBFX_LOCK(); GET_MODEL(m, h); return LoadModel(m, path); }

RBFX_API int rbfx_static_model_get_model_path(uint64_t h, char *buf, uint32_t cap, uint32_t *required) { RBFX_LOCK(); GET_MODEL(m, h); return rbfx_stub_copy_string(m->modelPath, buf, cap, required); }
RBFX_API int rbfx_animated_model_get_model_path(uint64_t h, char *buf, uint32_t cap, uint32_t *required) { RBFX_LOCK(); GET_MODEL(m, h); return rbfx_stub_copy_string(m->modelPath, buf, cap, required); }

static uint32_t GeometryCount(const Model *m) { return m->dynamicMesh ? 1 : m->model.geometryCount; }

static int SetMaterial(Model *m, uint32_t index, uint64_t material)
{
    if (material && !MaterialAt(material)) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "invalid material handle");
    uint32_t count = GeometryCount(m);
    if (count == 0) count = 1;
    if (index == 0xFFFFFFFFu)
    {
        for (uint32_t i = 0; i < count && i < 64; i++) m->materials[i] = material;
        return RBFX_OK;
    }
    if (index >= count || index >= 64) return rbfx_stub_fail(RBFX_OUT_OF_RANGE, "geometry index %u of %u", index, count);
    m->materials[index] = material;
    return RBFX_OK;
}

static int SetMaterialPath(Model *m, const char *path)
{
    uint64_t mat = 0;
    int rc = rbfx_material_create_from_path(path, &mat);
    return rc != RBFX_OK ? rc : SetMaterial(m, 0xFFFFFFFFu, mat);
}

RBFX_API int rbfx_static_model_set_material_handle(uint64_t h, uint64_t mat) { RBFX_LOCK(); GET_MODEL(m, h); return SetMaterial(m, 0xFFFFFFFFu, mat); }
RBFX_API int rbfx_animated_model_set_material_handle(uint64_t h, uint32_t index, uint64_t mat) { RBFX_LOCK(); GET_MODEL(m, h); return SetMaterial(m, index, mat); }
RBFX_API int rbfx_static_model_set_material_path(uint64_t h, const char *path) { RBFX_LOCK(); GET_MODEL(m, h); return SetMaterialPath(m, path); }
RBFX_API int rbfx_animated_model_set_material_path(uint64_t h, const char *path) { RBFX_LOCK(); GET_MODEL(m, h); return SetMaterialPath(m, path); }

static int GetMaterial(Model *m, uint32_t index, uint64_t *out)
{
    CHECK_OUT(out);
    *out = 0;
    if (index >= GeometryCount(m) || index >= 64) return rbfx_stub_fail(RBFX_OUT_OF_RANGE, "geometry index %u of %u", index, GeometryCount(m));
    *out = m->materials[index];
    return RBFX_OK;
}

RBFX_API int rbfx_static_model_get_material_handle(uint64_t h, uint32_t index, uint64_t *out) { RBFX_LOCK(); GET_MODEL(m, h); return GetMaterial(m, index, out); }
RBFX_API int rbfx_animated_model_get_material_handle(uint64_t h, uint32_t index, uint64_t *out) { RBFX_LOCK(); GET_MODEL(m, h); return GetMaterial(m, index, out); }

RBFX_API int rbfx_static_model_set_material_color(uint64_t h, float r, float g, float b, float a)
{
    RBFX_LOCK();
    GET_MODEL(m, h);
    if (!m->materials[0]) SetMaterial(m, 0xFFFFFFFFu, NewMaterial(""));
    return rbfx_material_set_color_rgba(m->materials[0], r, g, b, a);
}

RBFX_API int rbfx_static_model_get_geometry_count(uint64_t h, uint32_t *out) { RBFX_LOCK(); CHECK_OUT(out); GET_MODEL(m, h); *out = GeometryCount(m); return RBFX_OK; }
RBFX_API int rbfx_animated_model_get_geometry_count(uint64_t h, uint32_t *out) { RBFX_LOCK(); CHECK_OUT(out); GET_MODEL(m, h); *out = GeometryCount(m); return RBFX_OK; }
RBFX_API int rbfx_static_model_set_view_mask(uint64_t h, uint32_t v) { RBFX_LOCK(); GET_MODEL(m, h); m->viewMask = v; return RBFX_OK; }
RBFX_API int rbfx_animated_model_set_view_mask(uint64_t h, uint32_t v) { RBFX_LOCK(); GET_MODEL(m, h); m->viewMask = v; return RBFX_OK; }
RBFX_API int rbfx_static_model_get_view_mask(uint64_t h, uint32_t *out) { RBFX_LOCK(); CHECK_OUT(out); GET_MODEL(m, h); *out = m->viewMask; return RBFX_OK; }
RBFX_API int rbfx_animated_model_get_view_mask(uint64_t h, uint32_t *out) { RBFX_LOCK(); CHECK_OUT(out); GET_MODEL(m, h); *out = m->viewMask; return RBFX_OK; }
RBFX_API int rbfx_static_model_set_cast_shadows(uint64_t h, int32_t on) { RBFX_LOCK(); GET_MODEL(m, h); m->castShadows = on != 0; return RBFX_OK; }
RBFX_API int rbfx_static_model_get_cast_shadows(uint64_t h, int32_t *out) { RBFX_LOCK(); CHECK_OUT(out); GET_MODEL(m, h); *out = m->castShadows; return RBFX_OK; }
RBFX_API int rbfx_animated_model_set_update_invisible(uint64_t h, int32_t on) { RBFX_LOCK(); GET_MODEL(m, h); m->updateInvisible = on != 0; return RBFX_OK; }
RBFX_API int rbfx_animated_model_set_animation_lod_bias(uint64_t h, float v) { RBFX_LOCK(); GET_MODEL(m, h); m->animationLodBias = v; return RBFX_OK; }
RBFX_API int rbfx_animated_model_get_bone_count(uint64_t h, uint32_t *out) { RBFX_LOCK(); CHECK_OUT(out); GET_MODEL(m, h); *out = m->model.boneCount; return RBFX_OK; }
RBFX_API int rbfx_animated_model_get_morph_count(uint64_t h, uint32_t *out) { RBFX_LOCK(); CHECK_OUT(out); GET_MODEL(m, h); *out = m->model.morphCount; return RBFX_OK; }
static void ApplyAnimations(Model *m);
RBFX_API int rbfx_animated_model_apply_pose_now(uint64_t h) { RBFX_LOCK(); GET_MODEL(m, h); ApplyAnimations(m); return RBFX_OK; }

RBFX_API int rbfx_animated_model_get_bone_parent_index_by_index(uint64_t h, uint32_t index, int32_t *out)
{
    RBFX_LOCK();
    CHECK_OUT(out);
    GET_MODEL(m, h);
    if (index >= m->model.boneCount) return rbfx_stub_fail(RBFX_OUT_OF_RANGE, "bone index %u of %u", index, m->model.boneCount);
    *out = m->model.boneParents[index];
    return RBFX_OK;
}

RBFX_API int rbfx_animated_model_get_bone_name_by_index(uint64_t h, uint32_t index, char *buf, uint32_t cap)
{
    RBFX_LOCK();
    GET_MODEL(m, h);
    if (index >= m->model.boneCount) return rbfx_stub_fail(RBFX_OUT_OF_RANGE, "bone index %u of %u", index, m->model.boneCount);
    return rbfx_stub_copy_string(m->model.boneNames[index], buf, cap, NULL);
}

RBFX_API int rbfx_animated_model_get_morph_name_by_index(uint64_t h, uint32_t index, char *buf, uint32_t cap)
{
    RBFX_LOCK();
    GET_MODEL(m, h);
    if (index >= m->model.morphCount) return rbfx_stub_fail(RBFX_OUT_OF_RANGE, "morph index %u of %u", index, m->model.morphCount);
    return rbfx_stub_copy_string(m->model.morphNames[index], buf, cap, NULL);
}

RBFX_API int rbfx_animated_model_set_morph_weight(uint64_t h, uint32_t index, float w)
{
    RBFX_LOCK();
    GET_MODEL(m, h);
    if (index >= m->model.morphCount) return rbfx_stub_fail(RBFX_OUT_OF_RANGE, "morph index %u of %u", index, m->model.morphCount);
    m->morphWeights[index] = w;
    return RBFX_OK;
}

RBFX_API int rbfx_animated_model_get_morph_weight(uint64_t h, uint32_t index, float *out)
{
    RBFX_LOCK();
    CHECK_OUT(out);
    GET_MODEL(m, h);
    if (index >= m->model.morphCount) return rbfx_stub_fail(RBFX_OUT_OF_RANGE, "morph index %u of %u", index, m->model.morphCount);
    *out = m->morphWeights[index];
    return RBFX_OK;
}

RBFX_API int rbfx_animated_model_set_geometry_indices(uint64_t h, uint32_t geometry, const uint32_t *indices, uint32_t count)
{
    RBFX_LOCK();
    GET_MODEL(m, h);
    if (geometry >= m->model.geometryCount) return rbfx_stub_fail(RBFX_OUT_OF_RANGE, "geometry index %u of %u", geometry, m->model.geometryCount);
    if (!indices && count) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "indices are null");
    RbfxGeometryData *g = &m->model.geometries[geometry];
    for (uint32_t i = 0; i < count; i++)
        if (indices[i] >= g->vertexCount) return rbfx_stub_fail(RBFX_OUT_OF_RANGE, "index %u past %u vertices", indices[i], g->vertexCount);
    g->indices = (uint32_t *)realloc(g->indices, ((size_t)count + 1) * sizeof(uint32_t));
    if (count) memcpy(g->indices, indices, count * sizeof(uint32_t));
    g->indexCount = count;
    return RBFX_OK;
}

static void FillModelSnapshot(const Model *m, char *path, int32_t cap)
{
    if (path && cap > 0) snprintf(path, (size_t)cap, "%s", m->modelPath);
}

RBFX_API int rbfx_static_model_get_state_snapshot(uint64_t h, char *path, int32_t cap, RbfxStaticModelStateSnapshotNative *s)
{
    RBFX_LOCK();
    CHECK_OUT(s);
    GET_MODEL(m, h);
    FillModelSnapshot(m, path, cap);
    s->GeometryCount = GeometryCount(m); s->CastShadows = m->castShadows; s->ViewMask = m->viewMask;
    s->LodBias = m->lodBias; s->Occluder = m->occluder; s->Occludee = m->occludee;
    return RBFX_OK;
}

RBFX_API int rbfx_animated_model_get_state_snapshot(uint64_t h, char *path, int32_t cap, RbfxAnimatedModelStateSnapshotNative *s)
{
    RBFX_LOCK();
    CHECK_OUT(s);
    GET_MODEL(m, h);
    FillModelSnapshot(m, path, cap);
    s->GeometryCount = GeometryCount(m); s->BoneCount = m->model.boneCount; s->MorphCount = m->model.morphCount;
    s->CastShadows = m->castShadows; s->ViewMask = m->viewMask; s->LodBias = m->lodBias;
    s->AnimationLodBias = m->animationLodBias; s->Occluder = m->occluder; s->Occludee = m->occludee;
    return RBFX_OK;
}

/* ---------- animation layers ---------- */

static AnimLayer *FindAnim(Model *m, const char *name, int layer)
{
    for (size_t i = 0; i < m->animCount; i++)
        if (!strcmp(m->anims[i].name, name) && (layer < 0 || m->anims[i].layer == layer)) return &m->anims[i];
    return NULL;
}

static AnimLayer *AddAnim(Model *m, const char *name, int layer)
{
    AnimLayer *a = FindAnim(m, name, layer);
    if (a) return a;
    m->anims = (AnimLayer *)realloc(m->anims, (m->animCount + 1) * sizeof(AnimLayer));
    a = &m->anims[m->animCount++];
    memset(a, 0, sizeof(*a));
    snprintf(a->name, sizeof a->name, "%s", name);
    a->layer = layer;
    a->speed = 1.f;
    return a;
}

/* Key of a track at time t (seconds): position xyz, rotation wxyz, scale xyz, between the two keys
   around t (rotation by normalized lerp along the shorter arc). */
static void SampleTrack(const RbfxAniTrack *tr, float t, float *out)
{
    uint32_t k = 0;
    while (k + 1 < tr->keyCount && tr->keys[(k + 1) * 11] <= t) k++;
    const float *a = tr->keys + k * 11;
    if (k + 1 >= tr->keyCount || t <= a[0]) { memcpy(out, a + 1, 10 * sizeof(float)); return; }
    const float *b = a + 11;
    float span = b[0] - a[0], f = span > 0 ? (t - a[0]) / span : 0;
    for (int i = 0; i < 10; i++) out[i] = a[1 + i] + (b[1 + i] - a[1 + i]) * f;
    float d = a[4] * b[4] + a[5] * b[5] + a[6] * b[6] + a[7] * b[7];
    if (d < 0) for (int i = 3; i < 7; i++) out[i] = a[1 + i] - (b[1 + i] + a[1 + i]) * f;
}

static RbfxQuaternion QNlerp(RbfxQuaternion a, RbfxQuaternion b, float f)
{
    if (a.W * b.W + a.X * b.X + a.Y * b.Y + a.Z * b.Z < 0) { b.W = -b.W; b.X = -b.X; b.Y = -b.Y; b.Z = -b.Z; }
    RbfxQuaternion q = { a.W + (b.W - a.W) * f, a.X + (b.X - a.X) * f, a.Y + (b.Y - a.Y) * f, a.Z + (b.Z - a.Z) * f };
    float l = sqrtf(q.W * q.W + q.X * q.X + q.Y * q.Y + q.Z * q.Z);
    if (l > 1e-12f) { q.W /= l; q.X /= l; q.Y /= l; q.Z /= l; } else q = Identity;
    return q;
}

/* The engine's pose update: bones that a playing layer animates go back to their rest transform,
   then the layers apply in layer order, each blended over what is below it by its weight. The
   layer time is normalized (0..1 of the clip). Bones that no playing layer animates keep what the
   caller wrote to them, and so do the animated ones until a layer changes again. */
static void ApplyAnimations(Model *m)
{
    m->poseDirty = 0;
    if (m->kind != K_ANIMATED || !m->boneNodes || m->animCount == 0) return;
    for (size_t a = 0; a < m->animCount; a++)
    {
        const RbfxAniClip *c = m->anims[a].playing ? RbfxAniLoad(m->anims[a].name) : NULL;
        for (uint32_t t = 0; c && t < c->trackCount; t++)
            for (uint32_t i = 0; i < m->model.boneCount; i++)
            {
                Node *b = strcmp(m->model.boneNames[i], c->tracks[t].name) ? NULL : NodeAt(m->boneNodes[i]);
                if (!b) continue;
                const float *l = m->model.boneLocal + i * 7;
                b->position = V3(l[0], l[1], l[2]);
                b->rotation.W = l[3]; b->rotation.X = l[4]; b->rotation.Y = l[5]; b->rotation.Z = l[6];
                b->scale = V3(1, 1, 1);
            }
    }
    int lowest = INT32_MIN;
    for (;;)
    {
        /* next layer number above the ones applied */
        int layer = INT32_MAX, found = 0;
        for (size_t a = 0; a < m->animCount; a++)
            if (m->anims[a].playing && m->anims[a].layer > lowest && m->anims[a].layer <= layer) { layer = m->anims[a].layer; found = 1; }
        if (!found) break;
        lowest = layer;
        for (size_t a = 0; a < m->animCount; a++)
        {
            AnimLayer *l = &m->anims[a];
            const RbfxAniClip *c = l->playing && l->layer == layer && l->weight > 0 ? RbfxAniLoad(l->name) : NULL;
            if (!c) continue;
            float norm = l->time < 0 ? 0 : l->time > 1 ? 1 : l->time;
            float w = l->weight > 1 ? 1 : l->weight;
            for (uint32_t t = 0; t < c->trackCount; t++)
            {
                const RbfxAniTrack *tr = &c->tracks[t];
                if (tr->keyCount == 0) continue;
                for (uint32_t i = 0; i < m->model.boneCount; i++)
                {
                    Node *b = strcmp(m->model.boneNames[i], tr->name) ? NULL : NodeAt(m->boneNodes[i]);
                    if (!b) continue;
                    float k[10];
                    SampleTrack(tr, norm * c->length, k);
                    if (tr->mask & 1) b->position = Add(b->position, Scale(Sub(V3(k[0], k[1], k[2]), b->position), w));
                    if (tr->mask & 2) { RbfxQuaternion q = { k[3], k[4], k[5], k[6] }; b->rotation = QNlerp(b->rotation, q, w); }
                    if (tr->mask & 4) b->scale = Add(b->scale, Scale(Sub(V3(k[7], k[8], k[9]), b->scale), w));
                }
            }
        }
    }
}

static void AdvanceAnimations(float dt)
{
    for (size_t i = 0; i < modelCount_; i++)
    {
        Model *m = &models_[i];
        if (!m->alive) continue;
        for (size_t a = 0; a < m->animCount; a++)
        {
            AnimLayer *l = &m->anims[a];
            if (!l->playing) continue;
            /* time is normalized: a clip of length s advances by dt / s */
            const RbfxAniClip *c = l->speed != 0 ? RbfxAniLoad(l->name) : NULL;
            if (c && c->length > 0)
            {
                m->poseDirty = 1;
                l->time += l->speed * dt / c->length;
                if (l->looped) l->time -= floorf(l->time);
                else if (l->time > 1.f) l->time = 1.f;
            }
            else l->time += l->speed * dt;
            if (l->fade != 0)
            {
                m->poseDirty = 1;
                l->weight += l->fade * dt;
                if (l->weight >= 1.f) { l->weight = 1.f; l->fade = 0; }
                if (l->weight <= 0.f) { l->weight = 0.f; l->fade = 0; l->playing = 0; }
            }
        }
        if (m->poseDirty) ApplyAnimations(m);
    }
}

#define GET_ANIM_MODEL(var, h, name)                                                             \
    GET_MODEL(var, h);                                                                           \
    if (var->kind != K_ANIMATED) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "%s: not an animated model", __func__); \
    if (!(name) || !*(name)) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "%s: animation name is empty", __func__)

RBFX_API int rbfx_animation_controller_play(uint64_t h, const char *name, int32_t layer, int32_t looped)
{
    RBFX_LOCK();
    GET_ANIM_MODEL(m, h, name);
    if (!FileExists(name)) return rbfx_stub_fail(RBFX_NOT_FOUND, "animation not found: %s", name);
    AnimLayer *a = AddAnim(m, name, layer);
    a->playing = 1; a->looped = looped != 0; a->weight = 1.f; a->fade = 0;
    m->poseDirty = 1;
    return RBFX_OK;
}

RBFX_API int rbfx_animation_controller_fade_in(uint64_t h, const char *name, int32_t layer, float seconds)
{
    RBFX_LOCK();
    GET_ANIM_MODEL(m, h, name);
    if (!FileExists(name)) return rbfx_stub_fail(RBFX_NOT_FOUND, "animation not found: %s", name);
    AnimLayer *a = AddAnim(m, name, layer);
    a->playing = 1;
    if (seconds > 0) a->fade = 1.f / seconds; else { a->weight = 1.f; a->fade = 0; }
    m->poseDirty = 1;
    return RBFX_OK;
}

RBFX_API int rbfx_animation_controller_fade_out(uint64_t h, const char *name, int32_t layer, float seconds)
{
    RBFX_LOCK();
    GET_ANIM_MODEL(m, h, name);
    AnimLayer *a = FindAnim(m, name, layer);
    if (!a) return rbfx_stub_fail(RBFX_NOT_FOUND, "animation is not playing: %s", name);
    if (seconds > 0) a->fade = -1.f / seconds; else { a->weight = 0; a->playing = 0; }
    m->poseDirty = 1;
    return RBFX_OK;
}

RBFX_API int rbfx_animation_controller_stop(uint64_t h, const char *name, int32_t layer, float fadeOut)
{
    RBFX_LOCK();
    (void)fadeOut;
    GET_ANIM_MODEL(m, h, name);
    AnimLayer *a = FindAnim(m, name, layer);
    if (!a) return rbfx_stub_fail(RBFX_NOT_FOUND, "animation is not playing: %s", name);
    *a = m->anims[--m->animCount];
    m->poseDirty = 1;
    return RBFX_OK;
}

#define GET_ANIM(a, m, name, layer)                                                      \
    AnimLayer *a = FindAnim(m, name, layer);                                             \
    if (!a) return rbfx_stub_fail(RBFX_NOT_FOUND, "animation is not playing: %s", name)

RBFX_API int rbfx_animation_controller_set_time(uint64_t h, const char *name, int32_t layer, float t) { RBFX_LOCK(); GET_ANIM_MODEL(m, h, name); GET_ANIM(a, m, name, layer); a->time = t; m->poseDirty = 1; return RBFX_OK; }
RBFX_API int rbfx_animation_controller_set_speed(uint64_t h, const char *name, int32_t layer, float s) { RBFX_LOCK(); GET_ANIM_MODEL(m, h, name); GET_ANIM(a, m, name, layer); a->speed = s; return RBFX_OK; }

RBFX_API int rbfx_animation_controller_set_weight(uint64_t h, const char *name, int32_t layer, float w, float fade)
{
    RBFX_LOCK();
    GET_ANIM_MODEL(m, h, name);
    GET_ANIM(a, m, name, layer);
    if (w != a->weight) m->poseDirty = 1;
    if (fade > 0 && w != a->weight) a->fade = (w - a->weight) / fade; else { a->weight = w; a->fade = 0; }
    return RBFX_OK;
}

RBFX_API int rbfx_animation_controller_get_time(uint64_t h, const char *name, int32_t layer, float *out) { RBFX_LOCK(); CHECK_OUT(out); GET_ANIM_MODEL(m, h, name); GET_ANIM(a, m, name, layer); *out = a->time; return RBFX_OK; }
RBFX_API int rbfx_animation_controller_get_weight_current(uint64_t h, const char *name, int32_t layer, float *out) { RBFX_LOCK(); CHECK_OUT(out); GET_ANIM_MODEL(m, h, name); GET_ANIM(a, m, name, layer); *out = a->weight; return RBFX_OK; }
RBFX_API int rbfx_animation_controller_get_speed_current(uint64_t h, const char *name, int32_t layer, float *out) { RBFX_LOCK(); CHECK_OUT(out); GET_ANIM_MODEL(m, h, name); GET_ANIM(a, m, name, layer); *out = a->speed; return RBFX_OK; }

RBFX_API int rbfx_animation_controller_get_playing_animation_count(uint64_t h, uint32_t *out)
{
    RBFX_LOCK();
    CHECK_OUT(out);
    GET_MODEL(m, h);
    *out = 0;
    for (size_t i = 0; i < m->animCount; i++) *out += (uint32_t)m->anims[i].playing;
    return RBFX_OK;
}

RBFX_API int rbfx_animation_controller_get_playing_animation_name_by_index(uint64_t h, uint32_t index, char *buf, int32_t cap, int32_t *layer)
{
    RBFX_LOCK();
    CHECK_OUT(layer);
    GET_MODEL(m, h);
    for (size_t i = 0; i < m->animCount; i++)
    {
        if (!m->anims[i].playing || index-- != 0) continue;
        *layer = m->anims[i].layer;
        return rbfx_stub_copy_string(m->anims[i].name, buf, cap > 0 ? (uint32_t)cap : 0, NULL);
    }
    return rbfx_stub_fail(RBFX_OUT_OF_RANGE, "no playing animation at that index");
}

/* ---------- lights ---------- */

RBFX_API int rbfx_light_set_type(uint64_t h, int32_t t) { RBFX_LOCK(); GET_LIGHT(l, h); if (t < 0 || t > 2) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "light type %d", t); l->type = t; return RBFX_OK; }
RBFX_API int rbfx_light_set_color(uint64_t h, RbfxVector3 c) { RBFX_LOCK(); GET_LIGHT(l, h); l->color = c; return RBFX_OK; }
RBFX_API int rbfx_light_set_intensity(uint64_t h, float v) { RBFX_LOCK(); GET_LIGHT(l, h); l->intensity = v; return RBFX_OK; }
RBFX_API int rbfx_light_set_range(uint64_t h, float v) { RBFX_LOCK(); GET_LIGHT(l, h); l->range = v; return RBFX_OK; }
RBFX_API int rbfx_light_set_spot_angle(uint64_t h, float v) { RBFX_LOCK(); GET_LIGHT(l, h); l->spotAngle = v; return RBFX_OK; }
RBFX_API int rbfx_light_set_cast_shadows(uint64_t h, int32_t on) { RBFX_LOCK(); GET_LIGHT(l, h); l->castShadows = on != 0; return RBFX_OK; }
RBFX_API int rbfx_light_set_shadow_resolution(uint64_t h, float v) { RBFX_LOCK(); GET_LIGHT(l, h); l->shadowResolution = v; return RBFX_OK; }
RBFX_API int rbfx_light_set_shadow_cascade_count(uint64_t h, uint32_t v) { RBFX_LOCK(); GET_LIGHT(l, h); l->cascades = v; return RBFX_OK; }
RBFX_API int rbfx_light_set_shadow_bias(uint64_t h, float c, float s, float n) { RBFX_LOCK(); GET_LIGHT(l, h); l->biasConstant = c; l->biasSlope = s; l->biasNormal = n; return RBFX_OK; }
RBFX_API int rbfx_light_get_color(uint64_t h, RbfxVector3 *out) { RBFX_LOCK(); CHECK_OUT(out); GET_LIGHT(l, h); *out = l->color; return RBFX_OK; }
RBFX_API int rbfx_light_get_intensity(uint64_t h, float *out) { RBFX_LOCK(); CHECK_OUT(out); GET_LIGHT(l, h); *out = l->intensity; return RBFX_OK; }
RBFX_API int rbfx_light_get_shadow_resolution(uint64_t h, float *out) { RBFX_LOCK(); CHECK_OUT(out); GET_LIGHT(l, h); *out = l->shadowResolution; return RBFX_OK; }
RBFX_API int rbfx_light_get_shadow_intensity(uint64_t h, float *out) { RBFX_LOCK(); CHECK_OUT(out); GET_LIGHT(l, h); *out = l->shadowIntensity; return RBFX_OK; }
RBFX_API int rbfx_light_get_shadow_cascade_count(uint64_t h, uint32_t *out) { RBFX_LOCK(); CHECK_OUT(out); GET_LIGHT(l, h); *out = l->cascades; return RBFX_OK; }

RBFX_API int rbfx_light_get_shadow_bias(uint64_t h, float *c, float *s, float *n)
{
    RBFX_LOCK();
    CHECK_OUT(c); CHECK_OUT(s); CHECK_OUT(n);
    GET_LIGHT(l, h);
    *c = l->biasConstant; *s = l->biasSlope; *n = l->biasNormal;
    return RBFX_OK;
}

RBFX_API int rbfx_light_get_state(uint64_t h, int32_t *type, RbfxVector3 *color, float *intensity, float *range, float *spot, int32_t *shadows)
{
    RBFX_LOCK();
    CHECK_OUT(type); CHECK_OUT(color); CHECK_OUT(intensity); CHECK_OUT(range); CHECK_OUT(spot); CHECK_OUT(shadows);
    GET_LIGHT(l, h);
    *type = l->type; *color = l->color; *intensity = l->intensity; *range = l->range; *spot = l->spotAngle; *shadows = l->castShadows;
    return RBFX_OK;
}

/* ---------- dynamic meshes and geometry readback ---------- */

typedef struct
{
    int alive, lit;
    uint32_t vertexCount, indexCount;
    uint32_t *indices;
    float *uvs;
    RbfxVector3 *positions;
} DynamicMesh;

static DynamicMesh *meshes_;
static size_t meshCount_, meshCapacity_;

static DynamicMesh *MeshAt(uint64_t h)
{
    if (HANDLE_KIND(h) != K_DMESH) return NULL;
    size_t i = HANDLE_INDEX(h);
    return i < meshCount_ && meshes_[i].alive ? &meshes_[i] : NULL;
}

static int CreateMesh(uint32_t vertexCount, const uint32_t *indices, uint32_t indexCount, const float *uvs, uint32_t uvCount, int lit, uint64_t *out)
{
    CHECK_OUT(out);
    *out = 0;
    if (vertexCount == 0 || !indices || indexCount == 0 || indexCount % 3 != 0) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "dynamic mesh needs vertices and whole triangles");
    if (uvs && uvCount != vertexCount * 2) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "dynamic mesh has %u UV floats for %u vertices", uvCount, vertexCount);
    for (uint32_t i = 0; i < indexCount; i++)
        if (indices[i] >= vertexCount) return rbfx_stub_fail(RBFX_OUT_OF_RANGE, "index %u past %u vertices", indices[i], vertexCount);
    if (meshCount_ == meshCapacity_)
    {
        meshCapacity_ = meshCapacity_ ? meshCapacity_ * 2 : 16;
        meshes_ = (DynamicMesh *)realloc(meshes_, meshCapacity_ * sizeof(DynamicMesh));
    }
    size_t index = meshCount_++;
    DynamicMesh *d = &meshes_[index];
    memset(d, 0, sizeof(*d));
    d->alive = 1;
    d->lit = lit;
    d->vertexCount = vertexCount;
    d->indexCount = indexCount;
    d->indices = (uint32_t *)malloc(indexCount * sizeof(uint32_t));
    memcpy(d->indices, indices, indexCount * sizeof(uint32_t));
    d->positions = (RbfxVector3 *)calloc(vertexCount, sizeof(RbfxVector3));
    if (uvs)
    {
        d->uvs = (float *)malloc(uvCount * sizeof(float));
        memcpy(d->uvs, uvs, uvCount * sizeof(float));
    }
    *out = MAKE_HANDLE(K_DMESH, index);
    return RBFX_OK;
}

RBFX_API int rbfx_dynamic_mesh_create(uint32_t vc, const uint32_t *idx, uint32_t ic, const float *uvs, uint32_t uc, uint64_t *out) { RBFX_LOCK(); return CreateMesh(vc, idx, ic, uvs, uc, 0, out); }
RBFX_API int rbfx_dynamic_mesh_create_lit(uint32_t vc, const uint32_t *idx, uint32_t ic, const float *uvs, uint32_t uc, uint64_t *out) { RBFX_LOCK(); return CreateMesh(vc, idx, ic, uvs, uc, 1, out); }

#define GET_MESH(var, h)                                                                      \
    DynamicMesh *var = MeshAt(h);                                                             \
    if (!var) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "%s: invalid mesh handle %llu",   \
                                    __func__, (unsigned long long)(h))

RBFX_API int rbfx_dynamic_mesh_set_positions(uint64_t h, const RbfxVector3 *positions, uint32_t count)
{
    RBFX_LOCK();
    GET_MESH(d, h);
    if (!positions || count != d->vertexCount) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "%u positions for %u vertices", count, d->vertexCount);
    memcpy(d->positions, positions, count * sizeof(RbfxVector3));
    return RBFX_OK;
}

RBFX_API int rbfx_dynamic_mesh_attach_to_static_model(uint64_t h, uint64_t model)
{
    RBFX_LOCK();
    GET_MESH(d, h);
    (void)d;
    GET_MODEL(m, model);
    m->dynamicMesh = h;
    return RBFX_OK;
}

RBFX_API int rbfx_dynamic_mesh_release(uint64_t h)
{
    RBFX_LOCK();
    GET_MESH(d, h);
    for (size_t i = 0; i < modelCount_; i++) if (models_[i].dynamicMesh == h) models_[i].dynamicMesh = 0;
    free(d->indices); free(d->uvs); free(d->positions);
    d->alive = 0;
    return RBFX_OK;
}

typedef struct
{
    int alive;
    RbfxGeometryData data;
} GeometrySnapshot;

static GeometrySnapshot *geos_;
static size_t geoCount_, geoCapacity_;

static GeometrySnapshot *GeoAt(uint64_t h)
{
    if (HANDLE_KIND(h) != K_GEODATA) return NULL;
    size_t i = HANDLE_INDEX(h);
    return i < geoCount_ && geos_[i].alive ? &geos_[i] : NULL;
}

#define GET_GEO(var, h)                                                                         \
    GeometrySnapshot *var = GeoAt(h);                                                           \
    if (!var) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "%s: invalid geometry handle %llu", \
                                    __func__, (unsigned long long)(h))

static int GeometryHandle(uint64_t h, uint32_t index, uint64_t *out)
{
    CHECK_OUT(out);
    *out = 0;
    GET_MODEL(m, h);
    if (index >= GeometryCount(m)) return rbfx_stub_fail(RBFX_OUT_OF_RANGE, "geometry index %u of %u", index, GeometryCount(m));
    if (geoCount_ == geoCapacity_)
    {
        geoCapacity_ = geoCapacity_ ? geoCapacity_ * 2 : 16;
        geos_ = (GeometrySnapshot *)realloc(geos_, geoCapacity_ * sizeof(GeometrySnapshot));
    }
    size_t slot = geoCount_++;
    GeometrySnapshot *g = &geos_[slot];
    memset(g, 0, sizeof(*g));
    g->alive = 1;
    DynamicMesh *d = MeshAt(m->dynamicMesh);
    RbfxGeometryData src;
    memset(&src, 0, sizeof(src));
    if (d) { src.vertexCount = d->vertexCount; src.indexCount = d->indexCount; src.positions = (float *)d->positions; src.uvs = d->uvs; src.indices = d->indices; }
    else src = m->model.geometries[index];
    g->data.vertexCount = src.vertexCount;
    g->data.indexCount = src.indexCount;
    g->data.positions = (float *)calloc((size_t)src.vertexCount * 3 + 1, sizeof(float));
    if (src.positions) memcpy(g->data.positions, src.positions, (size_t)src.vertexCount * 3 * sizeof(float));
    if (src.uvs)
    {
        g->data.uvs = (float *)malloc((size_t)src.vertexCount * 2 * sizeof(float) + 4);
        memcpy(g->data.uvs, src.uvs, (size_t)src.vertexCount * 2 * sizeof(float));
    }
    g->data.indices = (uint32_t *)calloc((size_t)src.indexCount + 1, sizeof(uint32_t));
    if (src.indices) memcpy(g->data.indices, src.indices, (size_t)src.indexCount * sizeof(uint32_t));
    *out = MAKE_HANDLE(K_GEODATA, slot);
    return RBFX_OK;
}

RBFX_API int rbfx_static_model_get_geometry_data_handle(uint64_t h, uint32_t i, uint64_t *out) { RBFX_LOCK(); return GeometryHandle(h, i, out); }
RBFX_API int rbfx_animated_model_get_geometry_data_handle(uint64_t h, uint32_t i, uint64_t *out) { RBFX_LOCK(); return GeometryHandle(h, i, out); }

RBFX_API int rbfx_geometry_data_get_info(uint64_t h, RbfxMeshDataInfo *info)
{
    RBFX_LOCK();
    CHECK_OUT(info);
    GET_GEO(g, h);
    info->VertexCount = g->data.vertexCount;
    info->IndexCount = g->data.indexCount;
    info->UvChannelCount = g->data.uvs ? 1 : 0;
    info->IndexFormat = 1;
    return RBFX_OK;
}

RBFX_API int rbfx_geometry_data_query_vertex_positions_size(uint64_t h, uint32_t *out) { RBFX_LOCK(); CHECK_OUT(out); GET_GEO(g, h); *out = g->data.vertexCount; return RBFX_OK; }

RBFX_API int rbfx_geometry_data_query_uv_size(uint64_t h, uint32_t channel, uint32_t *out)
{
    RBFX_LOCK();
    CHECK_OUT(out);
    GET_GEO(g, h);
    if (channel != 0 || !g->data.uvs) { *out = 0; return rbfx_stub_fail(RBFX_NOT_FOUND, "no UV channel %u", channel); }
    *out = g->data.vertexCount;
    return RBFX_OK;
}

RBFX_API int rbfx_geometry_data_get_vertex_positions(uint64_t h, RbfxVector3 *buf, uint32_t cap, uint32_t *written)
{
    RBFX_LOCK();
    CHECK_OUT(written);
    GET_GEO(g, h);
    *written = 0;
    if (!buf || cap < g->data.vertexCount) return rbfx_stub_fail(RBFX_INSUFFICIENT_BUFFER, "%u positions do not fit in %u", g->data.vertexCount, cap);
    memcpy(buf, g->data.positions, (size_t)g->data.vertexCount * sizeof(RbfxVector3));
    *written = g->data.vertexCount;
    return RBFX_OK;
}

RBFX_API int rbfx_geometry_data_get_uvs(uint64_t h, uint32_t channel, RbfxVector2 *buf, uint32_t cap, uint32_t *written)
{
    RBFX_LOCK();
    CHECK_OUT(written);
    GET_GEO(g, h);
    *written = 0;
    if (channel != 0 || !g->data.uvs) return rbfx_stub_fail(RBFX_NOT_FOUND, "no UV channel %u", channel);
    if (!buf || cap < g->data.vertexCount) return rbfx_stub_fail(RBFX_INSUFFICIENT_BUFFER, "%u UVs do not fit in %u", g->data.vertexCount, cap);
    memcpy(buf, g->data.uvs, (size_t)g->data.vertexCount * sizeof(RbfxVector2));
    *written = g->data.vertexCount;
    return RBFX_OK;
}

RBFX_API int rbfx_geometry_data_get_indices(uint64_t h, uint8_t *buf, uint32_t cap, uint32_t *written)
{
    RBFX_LOCK();
    CHECK_OUT(written);
    GET_GEO(g, h);
    *written = 0;
    if (!buf || cap < g->data.indexCount) return rbfx_stub_fail(RBFX_INSUFFICIENT_BUFFER, "%u indices do not fit in %u", g->data.indexCount, cap);
    memcpy(buf, g->data.indices, (size_t)g->data.indexCount * sizeof(uint32_t));
    *written = g->data.indexCount;
    return RBFX_OK;
}

RBFX_API int rbfx_geometry_data_release(uint64_t h)
{
    RBFX_LOCK();
    GET_GEO(g, h);
    free(g->data.positions); free(g->data.uvs); free(g->data.indices);
    g->alive = 0;
    return RBFX_OK;
}

/* ---------- model conversion ---------- */

static int Convert(const char *in, const char *out, int glb)
{
    if (!in || !*in || !out || !*out) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "model conversion needs input and output paths");
    return glb ? RbfxConvertGlbToModel(in, out) : RbfxConvertJsonToModel(in, out);
}

RBFX_API int rbfx_model_convert_glb_to_mdl(const char *in, const char *out) { RBFX_LOCK(); return Convert(in, out, 1); }
RBFX_API int rbfx_model_convert_rbfxchar_to_mdl(const char *in, const char *out) { RBFX_LOCK(); return Convert(in, out, 0); }
RBFX_API int rbfx_model_convert_rbfxseed_to_mdl(const char *in, const char *out) { RBFX_LOCK(); return Convert(in, out, 0); }

RBFX_API int rbfx_resource_cache_release_unused(uint32_t *released, uint64_t *before, uint64_t *after)
{
    RBFX_LOCK();
    CHECK_OUT(released); CHECK_OUT(before); CHECK_OUT(after);
    uint64_t bytes = 0;
    uint32_t freed = 0;
    for (size_t i = 0; i < geoCount_; i++) if (geos_[i].alive) bytes += (uint64_t)geos_[i].data.vertexCount * 20 + geos_[i].data.indexCount * 4;
    for (size_t i = 0; i < meshCount_; i++) if (!meshes_[i].alive && meshes_[i].vertexCount) { freed++; meshes_[i].vertexCount = 0; }
    *released = freed;
    *before = bytes;
    *after = bytes;
    return RBFX_OK;
}

/* ---------- capture ---------- */

static uint8_t *capture_;
static int captureW_, captureH_;

RBFX_API int rbfx_capture_begin(int32_t w, int32_t h, float r, float g, float b, float a, uint32_t flags)
{
    RBFX_LOCK();
    (void)flags;
    if (!initialized_) return rbfx_stub_fail(RBFX_INVALID_STATE, "rbfx_capture_begin: engine is not initialized");
    if (w <= 0 || h <= 0) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "capture size %dx%d", w, h);
    free(capture_);
    capture_ = (uint8_t *)malloc((size_t)w * (size_t)h * 4);
    captureW_ = w; captureH_ = h;
    uint8_t px[4] = { (uint8_t)(r * 255.f + .5f), (uint8_t)(g * 255.f + .5f), (uint8_t)(b * 255.f + .5f), (uint8_t)(a * 255.f + .5f) };
    for (size_t i = 0; i < (size_t)w * (size_t)h; i++) memcpy(capture_ + i * 4, px, 4);
    return RBFX_OK;
}

RBFX_API int rbfx_capture_read_rgba(uint8_t *buf, uint32_t cap, int32_t *w, int32_t *h)
{
    RBFX_LOCK();
    CHECK_OUT(w); CHECK_OUT(h);
    *w = captureW_; *h = captureH_;
    if (!capture_) return rbfx_stub_fail(RBFX_INVALID_STATE, "no capture is in progress");
    size_t size = (size_t)captureW_ * (size_t)captureH_ * 4;
    if (!buf || cap < size) return rbfx_stub_fail(RBFX_INSUFFICIENT_BUFFER, "capture needs %zu bytes", size);
    memcpy(buf, capture_, size);
    return RBFX_OK;
}

RBFX_API int rbfx_capture_end(void)
{
    RBFX_LOCK();
    if (!capture_) return rbfx_stub_fail(RBFX_INVALID_STATE, "no capture is in progress");
    free(capture_);
    capture_ = NULL;
    return RBFX_OK;
}

/* ---------- shutdown ---------- */

RBFX_API int rbfx_shutdown(void)
{
    RBFX_LOCK();
    if (!initialized_) return RBFX_OK;
    for (size_t i = 0; i < nodeCount_; i++) if (nodes_[i].alive) { free(nodes_[i].children); free(nodes_[i].components); }
    for (size_t i = 0; i < modelCount_; i++) if (models_[i].alive) { free(models_[i].boneNodes); free(models_[i].morphWeights); free(models_[i].anims); RbfxModelFree(&models_[i].model); }
    nodeCount_ = modelCount_ = lightCount_ = materialCount_ = 0;
    sceneRoot_ = -1;
    mainCamera_ = 0;
    zone_ = 0;
    surface_ = 0;
    initialized_ = 0;
    return RBFX_OK;
}

/* ---------- cloth ---------- */

/* A hashed grid of cells of size s: items are bucketed by the cells their boxes cover. */
typedef struct { float s; uint32_t buckets, *start, *items; } Grid;
static void GridFree(Grid *g) { free(g->start); free(g->items); }
typedef struct { uint32_t a, b; float rest; } ClothLink;
typedef struct { RbfxVector3 a, b; float radius; } Capsule;
typedef struct { uint32_t particle; RbfxVector3 target; float length; } Tether;

typedef struct
{
    int alive;
    uint32_t cols, rows, count, triCount, linkCount, capsuleCount, tetherCount;
    RbfxVector3 *pos, *prev;
    int *fixed;
    uint32_t *tris;
    ClothLink *links;
    Capsule *capsules;
    Tether *tethers;
    uint32_t meshContacts;
    RbfxVector3 *body;         /* the body mesh it collides with (rbfx_cloth_set_mesh_collider) */
    RbfxVector3 *bodyLo, *bodyHi;   /* each body triangle's box */
    uint32_t *bodyTris, *bodySeen, bodyStamp;
    uint32_t bodyCount, bodyTriCount;
    int *bodyClosed;
    float bodyMargin, bodyReach, bodyOutward;
    Grid bodyGrid;
} Cloth;

static Cloth *cloths_;
static size_t clothCount_, clothCapacity_;

static Cloth *ClothAt(uint64_t h)
{
    if (HANDLE_KIND(h) != K_CLOTH) return NULL;
    size_t i = HANDLE_INDEX(h);
    return i < clothCount_ && cloths_[i].alive ? &cloths_[i] : NULL;
}

#define GET_CLOTH(var, h)                                                                    \
    Cloth *var = ClothAt(h);                                                                 \
    if (!var) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "%s: invalid cloth handle %llu", \
                                    __func__, (unsigned long long)(h))

static void AddLink(Cloth *c, uint32_t a, uint32_t b)
{
    c->links[c->linkCount].a = a;
    c->links[c->linkCount].b = b;
    c->links[c->linkCount].rest = Length(Sub(c->pos[a], c->pos[b]));
    c->linkCount++;
}

static Cloth *NewCloth(uint32_t count, size_t *index)
{
    if (clothCount_ == clothCapacity_)
    {
        clothCapacity_ = clothCapacity_ ? clothCapacity_ * 2 : 8;
        cloths_ = (Cloth *)realloc(cloths_, clothCapacity_ * sizeof(Cloth));
    }
    *index = clothCount_++;
    Cloth *c = &cloths_[*index];
    memset(c, 0, sizeof(*c));
    c->alive = 1;
    c->count = count;
    c->pos = (RbfxVector3 *)malloc(c->count * sizeof(RbfxVector3));
    c->prev = (RbfxVector3 *)malloc(c->count * sizeof(RbfxVector3));
    c->fixed = (int *)calloc(c->count, sizeof(int));
    return c;
}

RBFX_API int rbfx_cloth_create_rect(uint32_t cols, uint32_t rows, float spacing, RbfxVector3 origin, RbfxVector3 right, RbfxVector3 down, uint64_t *out)
{
    RBFX_LOCK();
    CHECK_OUT(out);
    *out = 0;
    if (cols < 2 || rows < 2 || spacing <= 0) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "cloth grid %ux%u spacing %g", cols, rows, spacing);
    size_t index;
    Cloth *c = NewCloth(cols * rows, &index);
    c->cols = cols; c->rows = rows;
    right = Normalize(right);
    down = Normalize(down);
    for (uint32_t y = 0; y < rows; y++)
        for (uint32_t x = 0; x < cols; x++)
            c->pos[y * cols + x] = Add(origin, Add(Scale(right, spacing * (float)x), Scale(down, spacing * (float)y)));
    memcpy(c->prev, c->pos, c->count * sizeof(RbfxVector3));
    c->triCount = (cols - 1) * (rows - 1) * 2;
    c->tris = (uint32_t *)malloc(c->triCount * 3 * sizeof(uint32_t));
    c->links = (ClothLink *)malloc(((size_t)cols * rows * 4) * sizeof(ClothLink));
    uint32_t t = 0;
    for (uint32_t y = 0; y < rows; y++)
    {
        for (uint32_t x = 0; x < cols; x++)
        {
            uint32_t i = y * cols + x;
            if (x + 1 < cols) AddLink(c, i, i + 1);
            if (y + 1 < rows) AddLink(c, i, i + cols);
            if (x + 1 < cols && y + 1 < rows)
            {
                AddLink(c, i, i + cols + 1);
                uint32_t tri[6] = { i, i + cols, i + 1, i + 1, i + cols, i + cols + 1 };
                memcpy(&c->tris[t], tri, sizeof tri);
                t += 6;
            }
        }
    }
    *out = MAKE_HANDLE(K_CLOTH, index);
    return RBFX_OK;
}

static int CompareEdges(const void *a, const void *b)
{
    uint64_t x = *(const uint64_t *)a, y = *(const uint64_t *)b;
    return x < y ? -1 : x > y;
}

/* A cloth of any triangle mesh: one particle per vertex and one link per distinct triangle edge. */
RBFX_API int rbfx_cloth_create_from_mesh(uint32_t vertexCount, const RbfxVector3 *vertices, uint32_t indexCount, const uint32_t *indices, uint64_t *out)
{
    RBFX_LOCK();
    CHECK_OUT(out);
    *out = 0;
    if (!vertices || vertexCount == 0 || !indices || indexCount == 0 || indexCount % 3 != 0)
        return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "cloth mesh of %u vertices and %u indices", vertexCount, indexCount);
    for (uint32_t i = 0; i < indexCount; i++)
        if (indices[i] >= vertexCount) return rbfx_stub_fail(RBFX_OUT_OF_RANGE, "cloth index %u of %u vertices", indices[i], vertexCount);
    size_t index;
    Cloth *c = NewCloth(vertexCount, &index);
    memcpy(c->pos, vertices, c->count * sizeof(RbfxVector3));
    memcpy(c->prev, c->pos, c->count * sizeof(RbfxVector3));
    c->triCount = indexCount / 3;
    c->tris = (uint32_t *)malloc(indexCount * sizeof(uint32_t));
    memcpy(c->tris, indices, indexCount * sizeof(uint32_t));
    uint64_t *edges = (uint64_t *)malloc(indexCount * sizeof(uint64_t));
    for (uint32_t i = 0; i < indexCount; i++)
    {
        uint32_t a = indices[i], b = indices[i % 3 == 2 ? i - 2 : i + 1];
        edges[i] = a < b ? ((uint64_t)a << 32) | b : ((uint64_t)b << 32) | a;
    }
    qsort(edges, indexCount, sizeof(uint64_t), CompareEdges);
    c->links = (ClothLink *)malloc(indexCount * sizeof(ClothLink));
    for (uint32_t i = 0; i < indexCount; i++)
    {
        uint32_t a = (uint32_t)(edges[i] >> 32), b = (uint32_t)edges[i];
        if ((i == 0 || edges[i] != edges[i - 1]) && a != b) AddLink(c, a, b);
    }
    free(edges);
    *out = MAKE_HANDLE(K_CLOTH, index);
    return RBFX_OK;
}

RBFX_API int rbfx_cloth_release(uint64_t h)
{
    RBFX_LOCK();
    GET_CLOTH(c, h);
    free(c->pos); free(c->prev); free(c->fixed); free(c->tris); free(c->links); free(c->capsules); free(c->tethers);
    free(c->body); free(c->bodyTris); free(c->bodyClosed); free(c->bodySeen); free(c->bodyLo); free(c->bodyHi); GridFree(&c->bodyGrid);
    c->alive = 0;
    return RBFX_OK;
}

RBFX_API int rbfx_cloth_get_counts(uint64_t h, uint32_t *particles, uint32_t *indices)
{
    RBFX_LOCK();
    CHECK_OUT(particles); CHECK_OUT(indices);
    GET_CLOTH(c, h);
    *particles = c->count; *indices = c->triCount * 3;
    return RBFX_OK;
}

RBFX_API int rbfx_cloth_get_particle_positions(uint64_t h, RbfxVector3 *buf, uint32_t cap, uint32_t *written)
{
    RBFX_LOCK();
    CHECK_OUT(written);
    GET_CLOTH(c, h);
    *written = 0;
    if (!buf || cap < c->count) return rbfx_stub_fail(RBFX_INSUFFICIENT_BUFFER, "%u particles do not fit in %u", c->count, cap);
    memcpy(buf, c->pos, c->count * sizeof(RbfxVector3));
    *written = c->count;
    return RBFX_OK;
}

RBFX_API int rbfx_cloth_set_particle_positions(uint64_t h, const RbfxVector3 *buf, uint32_t count, int32_t resetVelocity)
{
    RBFX_LOCK();
    GET_CLOTH(c, h);
    if (!buf || count != c->count) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "%u positions for %u particles", count, c->count);
    for (uint32_t i = 0; i < count; i++)
    {
        RbfxVector3 v = Sub(c->pos[i], c->prev[i]);
        c->pos[i] = buf[i];
        c->prev[i] = resetVelocity ? buf[i] : Sub(buf[i], v);
    }
    return RBFX_OK;
}

RBFX_API int rbfx_cloth_get_triangle_indices(uint64_t h, uint32_t *buf, uint32_t cap, uint32_t *written)
{
    RBFX_LOCK();
    CHECK_OUT(written);
    GET_CLOTH(c, h);
    *written = 0;
    if (!buf || cap < c->triCount * 3) return rbfx_stub_fail(RBFX_INSUFFICIENT_BUFFER, "%u indices do not fit in %u", c->triCount * 3, cap);
    memcpy(buf, c->tris, c->triCount * 3 * sizeof(uint32_t));
    *written = c->triCount * 3;
    return RBFX_OK;
}

RBFX_API int rbfx_cloth_set_row_fixed(uint64_t h, uint32_t row, int32_t on)
{
    RBFX_LOCK();
    GET_CLOTH(c, h);
    if (row >= c->rows) return rbfx_stub_fail(RBFX_OUT_OF_RANGE, "row %u of %u", row, c->rows);
    for (uint32_t x = 0; x < c->cols; x++) c->fixed[row * c->cols + x] = on != 0;
    return RBFX_OK;
}

RBFX_API int rbfx_cloth_set_particle_fixed(uint64_t h, uint32_t i, int32_t on)
{
    RBFX_LOCK();
    GET_CLOTH(c, h);
    if (i >= c->count) return rbfx_stub_fail(RBFX_OUT_OF_RANGE, "particle %u of %u", i, c->count);
    c->fixed[i] = on != 0;
    return RBFX_OK;
}

RBFX_API int rbfx_cloth_add_capsule_collider(uint64_t h, RbfxVector3 a, RbfxVector3 b, float radius, uint32_t *out)
{
    RBFX_LOCK();
    CHECK_OUT(out);
    GET_CLOTH(c, h);
    if (radius <= 0) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "capsule radius %g", radius);
    c->capsules = (Capsule *)realloc(c->capsules, (c->capsuleCount + 1) * sizeof(Capsule));
    c->capsules[c->capsuleCount].a = a;
    c->capsules[c->capsuleCount].b = b;
    c->capsules[c->capsuleCount].radius = radius;
    *out = c->capsuleCount++;
    return RBFX_OK;
}

RBFX_API int rbfx_cloth_set_capsule_transform(uint64_t h, uint32_t i, RbfxVector3 a, RbfxVector3 b)
{
    RBFX_LOCK();
    GET_CLOTH(c, h);
    if (i >= c->capsuleCount) return rbfx_stub_fail(RBFX_OUT_OF_RANGE, "capsule %u of %u", i, c->capsuleCount);
    c->capsules[i].a = a;
    c->capsules[i].b = b;
    return RBFX_OK;
}

RBFX_API int rbfx_cloth_add_tether(uint64_t h, uint32_t particle, RbfxVector3 target, float length, uint32_t *out)
{
    RBFX_LOCK();
    CHECK_OUT(out);
    GET_CLOTH(c, h);
    if (particle >= c->count) return rbfx_stub_fail(RBFX_OUT_OF_RANGE, "particle %u of %u", particle, c->count);
    c->tethers = (Tether *)realloc(c->tethers, (c->tetherCount + 1) * sizeof(Tether));
    c->tethers[c->tetherCount].particle = particle;
    c->tethers[c->tetherCount].target = target;
    c->tethers[c->tetherCount].length = length;
    *out = c->tetherCount++;
    return RBFX_OK;
}

RBFX_API int rbfx_cloth_set_tether_target(uint64_t h, uint32_t i, RbfxVector3 target)
{
    RBFX_LOCK();
    GET_CLOTH(c, h);
    if (i >= c->tetherCount) return rbfx_stub_fail(RBFX_OUT_OF_RANGE, "tether %u of %u", i, c->tetherCount);
    c->tethers[i].target = target;
    return RBFX_OK;
}

static RbfxVector3 ClosestOnSegment(RbfxVector3 p, RbfxVector3 a, RbfxVector3 b)
{
    RbfxVector3 ab = Sub(b, a);
    float len2 = Dot(ab, ab);
    float t = len2 > 0 ? Dot(Sub(p, a), ab) / len2 : 0;
    t = t < 0 ? 0 : t > 1 ? 1 : t;
    return Add(a, Scale(ab, t));
}

/* Closest point of triangle abc to p (Ericson, Real-Time Collision Detection 5.1.5). */
static RbfxVector3 ClosestOnTriangle(RbfxVector3 p, RbfxVector3 a, RbfxVector3 b, RbfxVector3 c)
{
    RbfxVector3 ab = Sub(b, a), ac = Sub(c, a), ap = Sub(p, a);
    float d1 = Dot(ab, ap), d2 = Dot(ac, ap);
    if (d1 <= 0 && d2 <= 0) return a;
    RbfxVector3 bp = Sub(p, b);
    float d3 = Dot(ab, bp), d4 = Dot(ac, bp);
    if (d3 >= 0 && d4 <= d3) return b;
    float vc = d1 * d4 - d3 * d2;
    if (vc <= 0 && d1 >= 0 && d3 <= 0) return Add(a, Scale(ab, d1 / (d1 - d3)));
    RbfxVector3 cp = Sub(p, c);
    float d5 = Dot(ab, cp), d6 = Dot(ac, cp);
    if (d6 >= 0 && d5 <= d6) return c;
    float vb = d5 * d2 - d1 * d6;
    if (vb <= 0 && d2 >= 0 && d6 <= 0) return Add(a, Scale(ac, d2 / (d2 - d6)));
    float va = d3 * d6 - d5 * d4;
    if (va <= 0 && (d4 - d3) >= 0 && (d5 - d6) >= 0) return Add(b, Scale(Sub(c, b), (d4 - d3) / ((d4 - d3) + (d5 - d6))));
    float den = 1.f / (va + vb + vc);
    return Add(a, Add(Scale(ab, vb * den), Scale(ac, vc * den)));
}

/* A hashed grid of cells of size s: items are bucketed by the cells their boxes cover. */
static uint32_t CellHash(int x, int y, int z, uint32_t n) { return ((uint32_t)x * 73856093u ^ (uint32_t)y * 19349663u ^ (uint32_t)z * 83492791u) % n; }
static int CellOf(float v, float s) { return (int)floorf(v / s); }

/* Fills the grid with n boxes (lo/hi per item); pass 0 counts, pass 1 places. */
static void GridBuild(Grid *g, float s, uint32_t n, const RbfxVector3 *lo, const RbfxVector3 *hi)
{
    g->s = s;
    uint64_t cells = 0;   /* twice as many buckets as the cells the boxes cover keeps each bucket short */
    for (uint32_t i = 0; i < n; i++)
        cells += (uint64_t)(CellOf(hi[i].X, s) - CellOf(lo[i].X, s) + 1) * (CellOf(hi[i].Y, s) - CellOf(lo[i].Y, s) + 1) * (CellOf(hi[i].Z, s) - CellOf(lo[i].Z, s) + 1);
    g->buckets = (uint32_t)(cells * 2 + 1);
    g->start = (uint32_t *)calloc(g->buckets + 1, sizeof(uint32_t));
    uint32_t *fill = (uint32_t *)calloc(g->buckets + 1, sizeof(uint32_t));
    g->items = NULL;
    for (int pass = 0; pass < 2; pass++)
    {
        for (uint32_t i = 0; i < n; i++)
            for (int x = CellOf(lo[i].X, s); x <= CellOf(hi[i].X, s); x++)
                for (int y = CellOf(lo[i].Y, s); y <= CellOf(hi[i].Y, s); y++)
                    for (int z = CellOf(lo[i].Z, s); z <= CellOf(hi[i].Z, s); z++)
                    {
                        uint32_t k = CellHash(x, y, z, g->buckets);
                        if (pass == 0) g->start[k + 1]++;
                        else g->items[g->start[k] + fill[k]++] = i;
                    }
        if (pass == 0)
        {
            for (uint32_t k = 0; k < g->buckets; k++) g->start[k + 1] += g->start[k];
            g->items = (uint32_t *)malloc((g->start[g->buckets] + 1) * sizeof(uint32_t));
        }
    }
    free(fill);
}

static void TriangleBox(const RbfxVector3 *v, const uint32_t *t, float pad, RbfxVector3 *lo, RbfxVector3 *hi)
{
    RbfxVector3 a = v[t[0]], b = v[t[1]], c = v[t[2]];
    *lo = V3(fminf(a.X, fminf(b.X, c.X)) - pad, fminf(a.Y, fminf(b.Y, c.Y)) - pad, fminf(a.Z, fminf(b.Z, c.Z)) - pad);
    *hi = V3(fmaxf(a.X, fmaxf(b.X, c.X)) + pad, fmaxf(a.Y, fmaxf(b.Y, c.Y)) + pad, fmaxf(a.Z, fmaxf(b.Z, c.Z)) + pad);
}

static float MeanEdge(const RbfxVector3 *v, const uint32_t *t, uint32_t triCount)
{
    double sum = 0;
    for (uint32_t i = 0; i < triCount * 3; i++) sum += Length(Sub(v[t[i]], v[t[i % 3 == 2 ? i - 2 : i + 1]]));
    return triCount ? (float)(sum / (triCount * 3)) : 0.f;
}

/* The body mesh the cloth collides with, in world space (cm); null arrays clear it. Kept with
   what each query needs: a grid of its triangles, the side its faces turn out to (by the mesh's
   signed volume), and which triangles lie on a closed part of it (every edge shared). */
RBFX_API int rbfx_cloth_set_mesh_collider(uint64_t h, const RbfxVector3 *vertices, uint32_t vertexCount, const uint32_t *indices, uint32_t indexCount, float margin)
{
    RBFX_LOCK();
    GET_CLOTH(c, h);
    if (indexCount % 3 != 0 || (vertexCount && !vertices) || (indexCount && !indices))
        return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "mesh collider of %u vertices and %u indices", vertexCount, indexCount);
    for (uint32_t i = 0; i < indexCount; i++)
        if (indices[i] >= vertexCount) return rbfx_stub_fail(RBFX_OUT_OF_RANGE, "collider index %u of %u vertices", indices[i], vertexCount);
    free(c->body); free(c->bodyTris); free(c->bodyClosed); free(c->bodySeen); free(c->bodyLo); free(c->bodyHi); GridFree(&c->bodyGrid);
    memset(&c->bodyGrid, 0, sizeof c->bodyGrid);
    c->bodyLo = c->bodyHi = NULL;
    c->bodyCount = vertexCount;
    c->bodyTriCount = indexCount / 3;
    c->bodyMargin = margin;
    c->body = (RbfxVector3 *)malloc((vertexCount + 1) * sizeof(RbfxVector3));
    c->bodyTris = (uint32_t *)malloc((indexCount + 1) * sizeof(uint32_t));
    c->bodyClosed = (int *)calloc(c->bodyTriCount + 1, sizeof(int));
    c->bodySeen = (uint32_t *)calloc(c->bodyTriCount + 1, sizeof(uint32_t));
    c->bodyStamp = 0;
    if (vertexCount) memcpy(c->body, vertices, vertexCount * sizeof(RbfxVector3));
    if (indexCount) memcpy(c->bodyTris, indices, indexCount * sizeof(uint32_t));
    if (!c->bodyTriCount) return RBFX_OK;
    const RbfxVector3 *v = c->body;
    const uint32_t *t = c->bodyTris;
    c->bodyReach = fminf(fmaxf(2.f * MeanEdge(v, t, c->bodyTriCount), 2.f), 10.f);
    double volume = 0;
    RbfxVector3 *lo = (RbfxVector3 *)malloc(c->bodyTriCount * sizeof(RbfxVector3)), *hi = (RbfxVector3 *)malloc(c->bodyTriCount * sizeof(RbfxVector3));
    uint64_t *edges = (uint64_t *)malloc(indexCount * sizeof(uint64_t)), *sorted = (uint64_t *)malloc(indexCount * sizeof(uint64_t));
    for (uint32_t k = 0; k < c->bodyTriCount; k++)
    {
        TriangleBox(v, t + k * 3, 0, &lo[k], &hi[k]);
        volume += Dot(v[t[k * 3]], Cross(v[t[k * 3 + 1]], v[t[k * 3 + 2]]));
    }
    for (uint32_t i = 0; i < indexCount; i++)
    {
        uint32_t x = t[i], y = t[i % 3 == 2 ? i - 2 : i + 1];
        edges[i] = x < y ? ((uint64_t)x << 32) | y : ((uint64_t)y << 32) | x;
    }
    memcpy(sorted, edges, indexCount * sizeof(uint64_t));
    qsort(sorted, indexCount, sizeof(uint64_t), CompareEdges);
    for (uint32_t k = 0; k < c->bodyTriCount; k++)
    {
        int shared = 1;
        for (int e = 0; e < 3; e++)
        {
            const uint64_t *at = (const uint64_t *)bsearch(&edges[k * 3 + e], sorted, indexCount, sizeof(uint64_t), CompareEdges);
            const uint64_t *first = at, *last = at;
            while (first > sorted && first[-1] == *at) first--;
            while (last + 1 < sorted + indexCount && last[1] == *at) last++;
            if (last == first) shared = 0;
        }
        c->bodyClosed[k] = shared;
    }
    c->bodyOutward = volume < 0 ? -1.f : 1.f;
    GridBuild(&c->bodyGrid, c->bodyReach, c->bodyTriCount, lo, hi);
    c->bodyLo = lo; c->bodyHi = hi;
    free(edges); free(sorted);
    return RBFX_OK;
}

/* The body triangle nearest to p within reach (0 when none), the point on it and its distance. p
   is inside when every face that near lies on a closed part of the body and turns its back to p. */
static int BodyNearest(Cloth *c, RbfxVector3 p, RbfxVector3 *at, RbfxVector3 *normal, float *dist, int *inside)
{
    const RbfxVector3 *v = c->body;
    const uint32_t *t = c->bodyTris;
    const Grid *g = &c->bodyGrid;
    float reach = c->bodyReach, best = reach;
    int found = 0, in = 0;
    if (!c->bodyTriCount) return 0;
    int cx = CellOf(p.X, reach), cy = CellOf(p.Y, reach), cz = CellOf(p.Z, reach);
    for (int pass = 0; pass < 2 && (pass == 0 || found); pass++)   /* the nearest distance, then the side of every face that near */
    {
        uint32_t stamp = ++c->bodyStamp;
        for (int x = cx - 1; x <= cx + 1; x++)
            for (int y = cy - 1; y <= cy + 1; y++)
                for (int z = cz - 1; z <= cz + 1; z++)
                {
                    uint32_t b = CellHash(x, y, z, g->buckets);
                    for (uint32_t e = g->start[b]; e < g->start[b + 1]; e++)
                    {
                        uint32_t k = g->items[e];
                        if (c->bodySeen[k] == stamp) continue;
                        c->bodySeen[k] = stamp;
                        RbfxVector3 lo = c->bodyLo[k], hi = c->bodyHi[k];   /* a box farther than the nearest so far holds nothing nearer */
                        RbfxVector3 out = V3(fmaxf(fmaxf(lo.X - p.X, p.X - hi.X), 0), fmaxf(fmaxf(lo.Y - p.Y, p.Y - hi.Y), 0), fmaxf(fmaxf(lo.Z - p.Z, p.Z - hi.Z), 0));
                        if (Dot(out, out) > (best + 1e-4f) * (best + 1e-4f)) continue;
                        const uint32_t *tk = t + k * 3;
                        RbfxVector3 q = ClosestOnTriangle(p, v[tk[0]], v[tk[1]], v[tk[2]]);
                        float d = Length(Sub(p, q));
                        if (pass == 0) { if (d < best) { best = d; found = 1; *at = q; } continue; }
                        if (d > best + 1e-4f) continue;
                        RbfxVector3 n = Normalize(Scale(Cross(Sub(v[tk[1]], v[tk[0]]), Sub(v[tk[2]], v[tk[0]])), c->bodyOutward));
                        int behind = c->bodyClosed[k] && Dot(Sub(p, q), n) < 0;
                        if (in == 0) { in = behind ? 1 : -1; *normal = n; }
                        else if (!behind) in = -1;
                    }
                }
    }
    if (!found) return 0;
    *dist = best;
    *inside = in == 1;
    return 1;
}

/* Verlet integration with distance links, tethers and capsule push-out; then, each substep, a
   particle found inside the body mesh is put back on its surface, the collider's margin out. */
RBFX_API int rbfx_cloth_step(uint64_t h, float dt, RbfxVector3 gravity, uint32_t substeps, uint32_t iterations)
{
    RBFX_LOCK();
    GET_CLOTH(c, h);
    if (dt < 0) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "negative time step");
    if (substeps == 0) substeps = 1;
    if (iterations == 0) iterations = 1;
    float sdt = dt / (float)substeps;
    c->meshContacts = 0;
    /* How far each particle is clear of the body; it is looked up again once it has moved that far, and
       in the last substep in any case: where closed parts overlap (an arm within the torso) one judged
       clear may lie inside. A push that lands inside another part is pushed again (up to 8 times). */
    float *clear = (float *)malloc((c->count + 1) * sizeof(float));
    RbfxVector3 *from = (RbfxVector3 *)malloc((c->count + 1) * sizeof(RbfxVector3));
    for (uint32_t i = 0; i < c->count; i++) { clear[i] = 0; from[i] = c->pos[i]; }
    for (uint32_t s = 0; s < substeps; s++)
    {
        for (uint32_t i = 0; i < c->count; i++)
        {
            if (c->fixed[i]) { c->prev[i] = c->pos[i]; continue; }
            RbfxVector3 v = Scale(Sub(c->pos[i], c->prev[i]), 0.99f);
            c->prev[i] = c->pos[i];
            c->pos[i] = Add(Add(c->pos[i], v), Scale(gravity, sdt * sdt));
        }
        for (uint32_t it = 0; it < iterations; it++)
        {
            for (uint32_t l = 0; l < c->linkCount; l++)
            {
                ClothLink *k = &c->links[l];
                RbfxVector3 d = Sub(c->pos[k->b], c->pos[k->a]);
                float len = Length(d);
                if (len < 1e-9f) continue;
                float wa = c->fixed[k->a] ? 0.f : 1.f, wb = c->fixed[k->b] ? 0.f : 1.f;
                if (wa + wb == 0) continue;
                RbfxVector3 corr = Scale(d, (len - k->rest) / (len * (wa + wb)));
                c->pos[k->a] = Add(c->pos[k->a], Scale(corr, wa));
                c->pos[k->b] = Sub(c->pos[k->b], Scale(corr, wb));
            }
            for (uint32_t t = 0; t < c->tetherCount; t++)
            {
                Tether *th = &c->tethers[t];
                RbfxVector3 d = Sub(c->pos[th->particle], th->target);
                float len = Length(d);
                if (len > th->length && !c->fixed[th->particle]) c->pos[th->particle] = Add(th->target, Scale(d, th->length / len));
            }
        }
        for (uint32_t i = 0; i < c->count; i++)
        {
            for (uint32_t k = 0; k < c->capsuleCount && !c->fixed[i]; k++)
            {
                RbfxVector3 q = ClosestOnSegment(c->pos[i], c->capsules[k].a, c->capsules[k].b);
                RbfxVector3 d = Sub(c->pos[i], q);
                float len = Length(d);
                if (len < c->capsules[k].radius)
                {
                    c->pos[i] = Add(q, Scale(len > 1e-9f ? Scale(d, 1.f / len) : V3(0, 0, 1), c->capsules[k].radius));
                    c->meshContacts++;
                }
            }
            RbfxVector3 q, n;
            float d;
            int in;
            if (c->fixed[i] || (s + 1 < substeps && Length(Sub(c->pos[i], from[i])) < clear[i])) continue;
            int found = BodyNearest(c, c->pos[i], &q, &n, &d, &in);
            for (int r = 0; r < 8 && found && in; r++) { c->pos[i] = Add(q, Scale(n, c->bodyMargin)); found = BodyNearest(c, c->pos[i], &q, &n, &d, &in); }
            from[i] = c->pos[i];
            clear[i] = !found ? c->bodyReach : in ? 0 : d;
        }
    }
    free(clear); free(from);
    return RBFX_OK;
}

RBFX_API int rbfx_cloth_get_strain_stats(
uint64_t h, float threshold, float *avg, float *max, uint32_t *count, uint32_t *over)
{
    RBFX_LOCK();
    CHECK_OUT(avg); CHECK_OUT(max); CHECK_OUT(count); CHECK_OUT(over);
    GET_CLOTH(c, h);
    float sum = 0, worst = 0;
    uint32_t n = 0;
    for (uint32_t l = 0; l < c->linkCount; l++)
    {
        ClothLink *k = &c->links[l];
        float strain = k->rest > 0 ? Length(Sub(c->pos[k->b], c->pos[k->a])) / k->rest - 1.f : 0.f;
        sum += strain;
        if (strain > worst) worst = strain;
        if (strain > threshold) n++;
    }
    *avg = c->linkCount ? sum / (float)c->linkCount : 0;
    *max = worst;
    *count = c->linkCount;
    *over = n;
    return RBFX_OK;
}

RBFX_API int rbfx_cloth_get_worst_strain_particle(uint64_t h, float *strain, uint32_t *a, uint32_t *b, RbfxVector3 *pa, RbfxVector3 *pb, float *rest)
{
    RBFX_LOCK();
    CHECK_OUT(strain); CHECK_OUT(a); CHECK_OUT(b); CHECK_OUT(pa); CHECK_OUT(pb); CHECK_OUT(rest);
    GET_CLOTH(c, h);
    *strain = 0; *a = *b = 0; *rest = 0;
    *pa = *pb = V3(0, 0, 0);
    for (uint32_t l = 0; l < c->linkCount; l++)
    {
        ClothLink *k = &c->links[l];
        float s = k->rest > 0 ? Length(Sub(c->pos[k->b], c->pos[k->a])) / k->rest - 1.f : 0.f;
        if (l == 0 || s > *strain)
        {
            *strain = s; *a = k->a; *b = k->b; *pa = c->pos[k->a]; *pb = c->pos[k->b]; *rest = k->rest;
        }
    }
    return RBFX_OK;
}

/* Each particle the step moves (not a fixed one) against the body mesh: tested when a body
   triangle is within reach, inside (and how deep) as BodyNearest tells. */
static void BodyContacts(Cloth *c, uint32_t *tested, uint32_t *none, uint32_t *inside, float *avg, float *max)
{
    *tested = *none = *inside = 0;
    *avg = *max = 0;
    double sum = 0;
    for (uint32_t i = 0; i < c->count; i++)
    {
        RbfxVector3 q, n;
        float d;
        int in;
        if (c->fixed[i]) continue;
        if (!BodyNearest(c, c->pos[i], &q, &n, &d, &in)) { (*none)++; continue; }
        (*tested)++;
        if (!in) continue;
        (*inside)++;
        sum += d;
        if (d > *max) *max = d;
    }
    *avg = *inside ? (float)(sum / *inside) : 0.f;
}

RBFX_API int rbfx_cloth_get_mesh_collision_stats(uint64_t h, uint32_t *tested, uint32_t *noCandidate, uint32_t *inside, float *avgDepth, float *maxDepth)
{
    RBFX_LOCK();
    CHECK_OUT(tested); CHECK_OUT(noCandidate); CHECK_OUT(inside); CHECK_OUT(avgDepth); CHECK_OUT(maxDepth);
    GET_CLOTH(c, h);
    BodyContacts(c, tested, noCandidate, inside, avgDepth, maxDepth);
    return RBFX_OK;
}

static int Linked(const uint64_t *keys, uint32_t n, uint32_t a, uint32_t b)
{
    uint64_t key = a < b ? ((uint64_t)a << 32) | b : ((uint64_t)b << 32) | a;
    return bsearch(&key, keys, n, sizeof(uint64_t), CompareEdges) != NULL;
}

/* Self contact within half the cloth's mean link length: pairs of particles that no link joins,
   particles near a triangle that is not theirs or a neighbour's (no corner linked to them), and of
   those the ones that passed through that triangle since the previous step (their side changed). */
static void SelfContacts(Cloth *c, uint32_t *pairs, uint32_t *triangles, uint32_t *crossed)
{
    *pairs = *triangles = *crossed = 0;
    if (!c->linkCount || !c->count) return;
    double sum = 0;
    for (uint32_t l = 0; l < c->linkCount; l++) sum += c->links[l].rest;
    float d = (float)(sum / c->linkCount) * 0.5f;
    if (d <= 0) return;
    uint64_t *keys = (uint64_t *)malloc(c->linkCount * sizeof(uint64_t));
    for (uint32_t l = 0; l < c->linkCount; l++)
    {
        uint32_t a = c->links[l].a, b = c->links[l].b;
        keys[l] = a < b ? ((uint64_t)a << 32) | b : ((uint64_t)b << 32) | a;
    }
    qsort(keys, c->linkCount, sizeof(uint64_t), CompareEdges);
    Grid g;
    GridBuild(&g, d, c->count, c->pos, c->pos);
    for (uint32_t i = 0; i < c->count; i++)
    {
        RbfxVector3 p = c->pos[i];
        int cx = CellOf(p.X, d), cy = CellOf(p.Y, d), cz = CellOf(p.Z, d);
        for (int x = cx - 1; x <= cx + 1; x++)
            for (int y = cy - 1; y <= cy + 1; y++)
                for (int z = cz - 1; z <= cz + 1; z++)
                {
                    uint32_t b = CellHash(x, y, z, g.buckets);
                    for (uint32_t e = g.start[b]; e < g.start[b + 1]; e++)
                    {
                        uint32_t j = g.items[e];
                        if (j <= i || Length(Sub(c->pos[j], p)) >= d) continue;
                        if (CellHash(CellOf(c->pos[j].X, d), CellOf(c->pos[j].Y, d), CellOf(c->pos[j].Z, d), g.buckets) == b
                            && (CellOf(c->pos[j].X, d) != x || CellOf(c->pos[j].Y, d) != y || CellOf(c->pos[j].Z, d) != z)) continue;
                        if (!Linked(keys, c->linkCount, i, j)) (*pairs)++;
                    }
                }
    }
    uint32_t *seen = (uint32_t *)calloc(c->count, sizeof(uint32_t));
    for (uint32_t k = 0; k < c->triCount; k++)
    {
        const uint32_t *tk = c->tris + k * 3;
        RbfxVector3 lo, hi;
        TriangleBox(c->pos, tk, d, &lo, &hi);
        RbfxVector3 n = Cross(Sub(c->pos[tk[1]], c->pos[tk[0]]), Sub(c->pos[tk[2]], c->pos[tk[0]]));
        RbfxVector3 n0 = Cross(Sub(c->prev[tk[1]], c->prev[tk[0]]), Sub(c->prev[tk[2]], c->prev[tk[0]]));
        for (int x = CellOf(lo.X, d); x <= CellOf(hi.X, d); x++)
            for (int y = CellOf(lo.Y, d); y <= CellOf(hi.Y, d); y++)
                for (int z = CellOf(lo.Z, d); z <= CellOf(hi.Z, d); z++)
                {
                    uint32_t b = CellHash(x, y, z, g.buckets);
                    for (uint32_t e = g.start[b]; e < g.start[b + 1]; e++)
                    {
                        uint32_t j = g.items[e];
                        if (seen[j] == k + 1 || j == tk[0] || j == tk[1] || j == tk[2]) continue;
                        seen[j] = k + 1;
                        if (Linked(keys, c->linkCount, j, tk[0]) || Linked(keys, c->linkCount, j, tk[1]) || Linked(keys, c->linkCount, j, tk[2])) continue;
                        RbfxVector3 p = c->pos[j];
                        if (Length(Sub(p, ClosestOnTriangle(p, c->pos[tk[0]], c->pos[tk[1]], c->pos[tk[2]]))) >= d) continue;
                        (*triangles)++;
                        float now = Dot(Sub(p, c->pos[tk[0]]), n), before = Dot(Sub(c->prev[j], c->prev[tk[0]]), n0);
                        if ((now < 0) != (before < 0)) (*crossed)++;
                    }
                }
    }
    free(seen); free(keys);
    GridFree(&g);
}

RBFX_API int rbfx_cloth_get_self_collision_pair_count(uint64_t h, uint32_t *out)
{
    RBFX_LOCK(); CHECK_OUT(out); GET_CLOTH(c, h);
    uint32_t tris, crossed;
    SelfContacts(c, out, &tris, &crossed);
    return RBFX_OK;
}

RBFX_API int rbfx_cloth_get_self_collision_triangle_contact_count(uint64_t h, uint32_t *out)
{
    RBFX_LOCK(); CHECK_OUT(out); GET_CLOTH(c, h);
    uint32_t pairs, crossed;
    SelfContacts(c, &pairs, out, &crossed);
    return RBFX_OK;
}

RBFX_API int rbfx_cloth_get_self_collision_crossed_contact_count(uint64_t h, uint32_t *out)
{
    RBFX_LOCK(); CHECK_OUT(out); GET_CLOTH(c, h);
    uint32_t pairs, tris;
    SelfContacts(c, &pairs, &tris, out);
    return RBFX_OK;
}

/* ---------- further reads of the state kept above ---------- */

RBFX_API int rbfx_animated_model_set_cast_shadows(uint64_t h, int32_t on) { RBFX_LOCK(); GET_MODEL(m, h); m->castShadows = on != 0; return RBFX_OK; }
RBFX_API int rbfx_animated_model_get_cast_shadows(uint64_t h, int32_t *out) { RBFX_LOCK(); CHECK_OUT(out); GET_MODEL(m, h); *out = m->castShadows; return RBFX_OK; }
RBFX_API int rbfx_animated_model_get_update_invisible(uint64_t h, int32_t *out) { RBFX_LOCK(); CHECK_OUT(out); GET_MODEL(m, h); *out = m->updateInvisible; return RBFX_OK; }
RBFX_API int rbfx_animated_model_get_animation_lod_bias(uint64_t h, float *out) { RBFX_LOCK(); CHECK_OUT(out); GET_MODEL(m, h); *out = m->animationLodBias; return RBFX_OK; }
RBFX_API int rbfx_static_model_set_lod_bias(uint64_t h, float v) { RBFX_LOCK(); GET_MODEL(m, h); m->lodBias = v; return RBFX_OK; }
RBFX_API int rbfx_animated_model_set_lod_bias(uint64_t h, float v) { RBFX_LOCK(); GET_MODEL(m, h); m->lodBias = v; return RBFX_OK; }
RBFX_API int rbfx_static_model_get_lod_bias(uint64_t h, float *out) { RBFX_LOCK(); CHECK_OUT(out); GET_MODEL(m, h); *out = m->lodBias; return RBFX_OK; }
RBFX_API int rbfx_animated_model_get_lod_bias(uint64_t h, float *out) { RBFX_LOCK(); CHECK_OUT(out); GET_MODEL(m, h); *out = m->lodBias; return RBFX_OK; }
RBFX_API int rbfx_static_model_set_occluder(uint64_t h, int32_t on) { RBFX_LOCK(); GET_MODEL(m, h); m->occluder = on != 0; return RBFX_OK; }
RBFX_API int rbfx_animated_model_set_occluder(uint64_t h, int32_t on) { RBFX_LOCK(); GET_MODEL(m, h); m->occluder = on != 0; return RBFX_OK; }
RBFX_API int rbfx_static_model_set_occludee(uint64_t h, int32_t on) { RBFX_LOCK(); GET_MODEL(m, h); m->occludee = on != 0; return RBFX_OK; }
RBFX_API int rbfx_animated_model_set_occludee(uint64_t h, int32_t on) { RBFX_LOCK(); GET_MODEL(m, h); m->occludee = on != 0; return RBFX_OK; }
RBFX_API int rbfx_static_model_get_occluder(uint64_t h, int32_t *out) { RBFX_LOCK(); CHECK_OUT(out); GET_MODEL(m, h); *out = m->occluder; return RBFX_OK; }
RBFX_API int rbfx_animated_model_get_occluder(uint64_t h, int32_t *out) { RBFX_LOCK(); CHECK_OUT(out); GET_MODEL(m, h); *out = m->occluder; return RBFX_OK; }
RBFX_API int rbfx_static_model_get_occludee(uint64_t h, int32_t *out) { RBFX_LOCK(); CHECK_OUT(out); GET_MODEL(m, h); *out = m->occludee; return RBFX_OK; }
RBFX_API int rbfx_animated_model_get_occludee(uint64_t h, int32_t *out) { RBFX_LOCK(); CHECK_OUT(out); GET_MODEL(m, h); *out = m->occludee; return RBFX_OK; }

RBFX_API int rbfx_animated_model_reset_all_morphs(uint64_t h)
{
    RBFX_LOCK();
    GET_MODEL(m, h);
    for (uint32_t i = 0; i < m->model.morphCount; i++) m->morphWeights[i] = 0;
    return RBFX_OK;
}

static int SetMaterialBatch(Model *m, const uint64_t *materials, const uint32_t *indices, uint32_t count)
{
    if (count && (!materials || !indices)) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "material batch arrays are null");
    for (uint32_t i = 0; i < count; i++)
    {
        int rc = SetMaterial(m, indices[i], materials[i]);
        if (rc != RBFX_OK) return rc;
    }
    return RBFX_OK;
}

RBFX_API int rbfx_static_model_set_material_batch(uint64_t h, const uint64_t *mats, const uint32_t *idx, uint32_t n) { RBFX_LOCK(); GET_MODEL(m, h); return SetMaterialBatch(m, mats, idx, n); }
RBFX_API int rbfx_animated_model_set_material_batch(uint64_t h, const uint64_t *mats, const uint32_t *idx, uint32_t n) { RBFX_LOCK(); GET_MODEL(m, h); return SetMaterialBatch(m, mats, idx, n); }

static int MaterialPath(Model *m, uint32_t index, char *buf, uint32_t cap, uint32_t *required)
{
    uint64_t mat = 0;
    int rc = GetMaterial(m, index, &mat);
    if (rc != RBFX_OK) return rc;
    Material *material = MaterialAt(mat);
    return rbfx_stub_copy_string(material ? material->path : "", buf, cap, required);
}

RBFX_API int rbfx_static_model_get_material_path(uint64_t h, uint32_t i, char *buf, uint32_t cap, uint32_t *req) { RBFX_LOCK(); GET_MODEL(m, h); return MaterialPath(m, i, buf, cap, req); }
RBFX_API int rbfx_animated_model_get_material_path(uint64_t h, uint32_t i, char *buf, uint32_t cap, uint32_t *req) { RBFX_LOCK(); GET_MODEL(m, h); return MaterialPath(m, i, buf, cap, req); }

RBFX_API int rbfx_light_get_type(uint64_t h, int32_t *out) { RBFX_LOCK(); CHECK_OUT(out); GET_LIGHT(l, h); *out = l->type; return RBFX_OK; }
RBFX_API int rbfx_light_get_range(uint64_t h, float *out) { RBFX_LOCK(); CHECK_OUT(out); GET_LIGHT(l, h); *out = l->range; return RBFX_OK; }
RBFX_API int rbfx_light_get_spot_angle(uint64_t h, float *out) { RBFX_LOCK(); CHECK_OUT(out); GET_LIGHT(l, h); *out = l->spotAngle; return RBFX_OK; }
RBFX_API int rbfx_light_get_cast_shadows(uint64_t h, int32_t *out) { RBFX_LOCK(); CHECK_OUT(out); GET_LIGHT(l, h); *out = l->castShadows; return RBFX_OK; }
RBFX_API int rbfx_light_set_shadow_intensity(uint64_t h, float v) { RBFX_LOCK(); GET_LIGHT(l, h); l->shadowIntensity = v; return RBFX_OK; }

RBFX_API int rbfx_light_get_state_snapshot(uint64_t h, RbfxLightStateSnapshotNative *s)
{
    RBFX_LOCK();
    CHECK_OUT(s);
    GET_LIGHT(l, h);
    memset(s, 0, sizeof(*s));
    s->LightType = l->type;
    s->Color = l->color;
    s->Range = l->range;
    s->SpotAngle = l->spotAngle;
    s->CastShadows = l->castShadows;
    return RBFX_OK;
}

RBFX_API int rbfx_camera_set_view_mask(uint64_t h, uint32_t v) { RBFX_LOCK(); GET_NODE(n, h); n->viewMask = v; return RBFX_OK; }
RBFX_API int rbfx_camera_get_view_mask(uint64_t h, uint32_t *out) { RBFX_LOCK(); CHECK_OUT(out); GET_NODE(n, h); *out = n->viewMask; return RBFX_OK; }

RBFX_API int rbfx_camera_set_orthographic(uint64_t h, float size)
{
    RBFX_LOCK();
    GET_NODE(n, h);
    if (size <= 0) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "orthographic size %g", size);
    n->orthographic = 1;
    n->orthoSize = size;
    return RBFX_OK;
}

RBFX_API int rbfx_camera_get_orthographic(uint64_t h, int32_t *on, float *size)
{
    RBFX_LOCK();
    CHECK_OUT(on); CHECK_OUT(size);
    GET_NODE(n, h);
    *on = n->orthographic;
    *size = n->orthoSize;
    return RBFX_OK;
}

RBFX_API int rbfx_camera_screen_to_world_ray(uint64_t h, float x, float y, uint32_t w, uint32_t hgt, RbfxVector3 *origin, RbfxVector3 *dir)
{
    RBFX_LOCK();
    CHECK_OUT(origin); CHECK_OUT(dir);
    GET_NODE(n, h);
    if (w == 0 || hgt == 0) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "view size %ux%u", w, hgt);
    RbfxVector3 p;
    RbfxQuaternion r;
    WorldTransform(n, &p, &r, NULL);
    float aspect = (float)w / (float)hgt;
    float t = tanf(n->fov * 0.5f * 3.14159265f / 180.f) / (n->zoom > 0 ? n->zoom : 1.f);
    float nx = x / (float)w * 2.f - 1.f, ny = 1.f - y / (float)hgt * 2.f;
    *origin = p;
    *dir = Normalize(QRotate(r, V3(nx * t * aspect, ny * t, 1.f)));
    return RBFX_OK;
}

RBFX_API int rbfx_material_get_render_state_snapshot(uint64_t h, RbfxMaterialRenderStateSnapshotNative *s)
{
    RBFX_LOCK();
    CHECK_OUT(s);
    GET_MATERIAL(m, h);
    memset(s, 0, sizeof(*s));
    s->CullMode = (uint32_t)m->cullMode;
    snprintf(s->Technique, sizeof s->Technique, "%s", m->technique);
    return RBFX_OK;
}

static uint32_t CountComponents(int kind)
{
    uint32_t count = 0;
    for (size_t i = 0; i < nodeCount_; i++)
        for (size_t c = 0; nodes_[i].alive && c < nodes_[i].componentCount; c++)
            count += HANDLE_KIND(nodes_[i].components[c]) == kind;
    return count;
}

RBFX_API int rbfx_scene_get_static_model_count(uint32_t *out) { RBFX_LOCK(); CHECK_OUT(out); *out = CountComponents(K_STATIC); return RBFX_OK; }
RBFX_API int rbfx_scene_get_animated_model_count(uint32_t *out) { RBFX_LOCK(); CHECK_OUT(out); *out = CountComponents(K_ANIMATED); return RBFX_OK; }
RBFX_API int rbfx_scene_get_light_count(uint32_t *out) { RBFX_LOCK(); CHECK_OUT(out); *out = CountComponents(K_LIGHT); return RBFX_OK; }

RBFX_API int rbfx_scene_get_camera_count(uint32_t *out)
{
    RBFX_LOCK();
    CHECK_OUT(out);
    *out = 0;
    for (size_t i = 0; i < nodeCount_; i++) *out += (uint32_t)(nodes_[i].alive && nodes_[i].isCamera);
    return RBFX_OK;
}

RBFX_API int rbfx_scene_get_component_count_total(uint32_t *out)
{
    RBFX_LOCK();
    CHECK_OUT(out);
    *out = CountComponents(K_STATIC) + CountComponents(K_ANIMATED) + CountComponents(K_LIGHT) + (zone_ ? 1 : 0);
    return RBFX_OK;
}

RBFX_API int rbfx_scene_get_stats(RbfxSceneStats *s)
{
    RBFX_LOCK();
    CHECK_OUT(s);
    rbfx_scene_get_node_count(&s->NodeCount);
    rbfx_scene_get_component_count_total(&s->ComponentCount);
    s->HasMainCamera = mainCamera_ != 0;
    s->HasViewport = mainCamera_ != 0 && surface_ != 0;
    return RBFX_OK;
}

static void CollectByPrefix(long index, const char *prefix, size_t len, uint64_t *buf, uint32_t cap, uint32_t *count)
{
    const Node *n = &nodes_[index];
    if (index != sceneRoot_ && !strncmp(n->name, prefix, len))
    {
        if (buf && *count < cap) buf[*count] = MAKE_HANDLE(K_NODE, (size_t)index);
        (*count)++;
    }
    for (size_t i = 0; i < n->childCount; i++) CollectByPrefix(n->children[i], prefix, len, buf, cap, count);
}

/* A zero root searches the whole scene. */
RBFX_API int rbfx_scene_find_nodes_by_name_prefix(uint64_t root, const char *prefix, uint64_t *buf, uint32_t *count)
{
    RBFX_LOCK();
    CHECK_OUT(count);
    if (!prefix) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "name prefix is null");
    long start = SceneRoot();
    if (root)
    {
        GET_NODE(r, root);
        start = (long)NodeIndex(r);
    }
    uint32_t cap = buf ? *count : 0, found = 0;
    CollectByPrefix(start, prefix, strlen(prefix), buf, cap, &found);
    *count = found;
    if (found > cap) return rbfx_stub_fail(RBFX_INSUFFICIENT_BUFFER, "%u nodes match", found);
    return RBFX_OK;
}
