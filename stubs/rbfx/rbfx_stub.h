/*
 * Stand-in for the rbfx engine (libUrho3D) and its MAUI bridge (librbfx_maui_bridge): shared
 * declarations of the plain C library that answers RbfxBridge's P/Invoke calls. It renders
 * nothing; it keeps the state the managed code reads back. Value types match the managed
 * RbfxVector2/3/4, RbfxQuaternion (W first) and RbfxMatrix3x4; the *Native structs are in
 * rbfx_types.h.
 */
#ifndef RBFX_STUB_H
#define RBFX_STUB_H

#include <stdint.h>
#include <stddef.h>

#if defined(_WIN32)
#define RBFX_API __declspec(dllexport)
#else
#define RBFX_API __attribute__((visibility("default")))
#endif

typedef struct { float X, Y; } RbfxVector2;
typedef struct { float X, Y, Z; } RbfxVector3;
typedef struct { float X, Y, Z, W; } RbfxVector4;
typedef struct { float W, X, Y, Z; } RbfxQuaternion;
typedef struct { float M[12]; } RbfxMatrix3x4;

#include "rbfx_types.h"

/* RbfxApiResult */
enum
{
    RBFX_OK = 0, RBFX_UNKNOWN_ERROR = 1, RBFX_INVALID_ARGUMENT = 2, RBFX_INVALID_STATE = 3,
    RBFX_ABI_MISMATCH = 4, RBFX_BACKEND_INIT_FAILED = 5, RBFX_RENDER_FAILED = 6,
    RBFX_NOT_IMPLEMENTED = 7, RBFX_SURFACE_NOT_ATTACHED = 8, RBFX_SURFACE_ATTACH_FAILED = 9,
    RBFX_SURFACE_LOST = 10, RBFX_SUSPENDED = 11, RBFX_REBIND_REQUIRED = 12,
    RBFX_INSUFFICIENT_BUFFER = 13, RBFX_OUT_OF_RANGE = 14, RBFX_NOT_FOUND = 15
};

#define RBFX_ABI_VERSION 0x00010001u

/* One lock for the whole stand-in: every export that touches the kept state holds it until it
   returns, so calls from several threads see the scene whole. */
void *rbfx_stub_lock(void);
void rbfx_stub_unlock(void *lock);
#define RBFX_LOCK() void *rbfxLock_ __attribute__((cleanup(rbfx_stub_unlock))) = rbfx_stub_lock()

/* error text (rbfx_core.c) */
int rbfx_stub_fail(int code, const char *fmt, ...);
void rbfx_stub_clear_error(void);

/* handles that are not nodes or models: properties kept by the generic exports */
uint64_t rbfx_stub_new_handle(void);
int rbfx_stub_handle_ok(uint64_t handle, const char *what);
void rbfx_stub_prop_set(uint64_t handle, const char *key, const void *data, size_t size);
int rbfx_stub_prop_get(uint64_t handle, const char *key, void *data, size_t size);
int rbfx_stub_copy_string(const char *text, char *buf, uint32_t capacity, uint32_t *required);

#endif
