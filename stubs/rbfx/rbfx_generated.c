/*
 * Stand-in for the rest of the rbfx bridge's entry points: every export RbfxBridge declares that
 * rbfx_core.c and rbfx_bake.c do not keep themselves. Generated from the extern declarations.
 * A setter stores its values under the handle, the property name and any name or index it takes;
 * the getter of the same name reads them back (zeros until set). A _raw export forwards to the
 * export it is the raw-address form of. Other calls check their handle and hand out new handles
 * for what they create. A zero handle fails with InvalidArgument and leaves its text for
 * GetLastError.
 */
#include "rbfx_stub.h"

#include <stdio.h>
#include <string.h>

int rbfx_animated_model_get_animation_lod_bias(uint64_t h, float *out);

RBFX_API int32_t rbfx_animated_model_get_animation_lod_bias_raw(uint64_t a0, void *a1)
{
    return rbfx_animated_model_get_animation_lod_bias(a0, (float *)a1);
}

int rbfx_animated_model_get_bone_count(uint64_t h, uint32_t *out);

RBFX_API int32_t rbfx_animated_model_get_bone_count_raw(uint64_t a0, void *a1)
{
    return rbfx_animated_model_get_bone_count(a0, (uint32_t *)a1);
}

int rbfx_animated_model_get_cast_shadows(uint64_t h, int32_t *out);

RBFX_API int32_t rbfx_animated_model_get_cast_shadows_raw(uint64_t a0, void *a1)
{
    return rbfx_animated_model_get_cast_shadows(a0, (int32_t *)a1);
}

int rbfx_animated_model_get_geometry_count(uint64_t h, uint32_t *out);

RBFX_API int32_t rbfx_animated_model_get_geometry_count_raw(uint64_t a0, void *a1)
{
    return rbfx_animated_model_get_geometry_count(a0, (uint32_t *)a1);
}

int rbfx_animated_model_get_material_handle(uint64_t h, uint32_t index, uint64_t *out);

RBFX_API int32_t rbfx_animated_model_get_material_handle_raw(uint64_t a0, uint32_t a1, void *a2)
{
    return rbfx_animated_model_get_material_handle(a0, a1, (uint64_t *)a2);
}

int rbfx_animated_model_get_morph_count(uint64_t h, uint32_t *out);

RBFX_API int32_t rbfx_animated_model_get_morph_count_raw(uint64_t a0, void *a1)
{
    return rbfx_animated_model_get_morph_count(a0, (uint32_t *)a1);
}

int rbfx_animated_model_get_morph_weight(uint64_t h, uint32_t index, float *out);

RBFX_API int32_t rbfx_animated_model_get_morph_weight_raw(uint64_t a0, uint32_t a1, void *a2)
{
    return rbfx_animated_model_get_morph_weight(a0, a1, (float *)a2);
}

int rbfx_animated_model_get_update_invisible(uint64_t h, int32_t *out);

RBFX_API int32_t rbfx_animated_model_get_update_invisible_raw(uint64_t a0, void *a1)
{
    return rbfx_animated_model_get_update_invisible(a0, (int32_t *)a1);
}

int rbfx_animated_model_get_view_mask(uint64_t h, uint32_t *out);

RBFX_API int32_t rbfx_animated_model_get_view_mask_raw(uint64_t a0, void *a1)
{
    return rbfx_animated_model_get_view_mask(a0, (uint32_t *)a1);
}

RBFX_API int32_t rbfx_animation_apply_track_profile(uint64_t a0, const char *a1, float a2, float a3, float a4, int32_t *a5, float *a6, float *a7)
{
    RBFX_LOCK();
    if (a5) memset(a5, 0, sizeof *a5);
    if (a6) memset(a6, 0, sizeof *a6);
    if (a7) memset(a7, 0, sizeof *a7);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_animation_apply_track_profile");
    if (rc != RBFX_OK) return rc;
    return RBFX_OK;
}

RBFX_API int32_t rbfx_animation_controller_apply_track_profile(uint64_t a0, const char *a1, int32_t a2, float a3, float a4, float a5, int32_t *a6, float *a7, float *a8)
{
    RBFX_LOCK();
    if (a6) memset(a6, 0, sizeof *a6);
    if (a7) memset(a7, 0, sizeof *a7);
    if (a8) memset(a8, 0, sizeof *a8);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_animation_controller_apply_track_profile");
    if (rc != RBFX_OK) return rc;
    return RBFX_OK;
}

RBFX_API int32_t rbfx_animation_controller_get_fade_in_seconds_current(uint64_t a0, const char *a1, int32_t a2, float *a3)
{
    RBFX_LOCK();
    if (a3) memset(a3, 0, sizeof *a3);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_animation_controller_get_fade_in_seconds_current");
    if (rc != RBFX_OK) return rc;
    if (!a3) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_animation_controller_get_fade_in_seconds_current: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "animation_controller_fade_in_seconds_current");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%s", a1 ? a1 : "");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%lld", (long long)a2);
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a3) memcpy(a3, blob + used, sizeof *a3);
        used += sizeof *a3;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_animation_controller_get_fade_in_seconds_requested(uint64_t a0, const char *a1, int32_t a2, float *a3)
{
    RBFX_LOCK();
    if (a3) memset(a3, 0, sizeof *a3);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_animation_controller_get_fade_in_seconds_requested");
    if (rc != RBFX_OK) return rc;
    if (!a3) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_animation_controller_get_fade_in_seconds_requested: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "animation_controller_fade_in_seconds_requested");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%s", a1 ? a1 : "");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%lld", (long long)a2);
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a3) memcpy(a3, blob + used, sizeof *a3);
        used += sizeof *a3;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_animation_controller_get_fade_out_seconds_current(uint64_t a0, const char *a1, int32_t a2, float *a3)
{
    RBFX_LOCK();
    if (a3) memset(a3, 0, sizeof *a3);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_animation_controller_get_fade_out_seconds_current");
    if (rc != RBFX_OK) return rc;
    if (!a3) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_animation_controller_get_fade_out_seconds_current: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "animation_controller_fade_out_seconds_current");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%s", a1 ? a1 : "");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%lld", (long long)a2);
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a3) memcpy(a3, blob + used, sizeof *a3);
        used += sizeof *a3;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_animation_controller_get_fade_out_seconds_requested(uint64_t a0, const char *a1, int32_t a2, float *a3)
{
    RBFX_LOCK();
    if (a3) memset(a3, 0, sizeof *a3);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_animation_controller_get_fade_out_seconds_requested");
    if (rc != RBFX_OK) return rc;
    if (!a3) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_animation_controller_get_fade_out_seconds_requested: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "animation_controller_fade_out_seconds_requested");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%s", a1 ? a1 : "");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%lld", (long long)a2);
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a3) memcpy(a3, blob + used, sizeof *a3);
        used += sizeof *a3;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_animation_controller_get_fade_policy(uint64_t a0, const char *a1, int32_t a2, int32_t *a3, float *a4)
{
    RBFX_LOCK();
    if (a3) memset(a3, 0, sizeof *a3);
    if (a4) memset(a4, 0, sizeof *a4);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_animation_controller_get_fade_policy");
    if (rc != RBFX_OK) return rc;
    if (!a3) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_animation_controller_get_fade_policy: output pointer is null");
    if (!a4) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_animation_controller_get_fade_policy: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "animation_controller_fade_policy");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%s", a1 ? a1 : "");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%lld", (long long)a2);
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a3) memcpy(a3, blob + used, sizeof *a3);
        used += sizeof *a3;
        if (a4) memcpy(a4, blob + used, sizeof *a4);
        used += sizeof *a4;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_animation_controller_get_fade_policy_current(uint64_t a0, const char *a1, int32_t a2, int32_t *a3)
{
    RBFX_LOCK();
    if (a3) memset(a3, 0, sizeof *a3);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_animation_controller_get_fade_policy_current");
    if (rc != RBFX_OK) return rc;
    if (!a3) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_animation_controller_get_fade_policy_current: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "animation_controller_fade_policy_current");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%s", a1 ? a1 : "");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%lld", (long long)a2);
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a3) memcpy(a3, blob + used, sizeof *a3);
        used += sizeof *a3;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_animation_controller_get_fade_policy_requested(uint64_t a0, const char *a1, int32_t a2, int32_t *a3)
{
    RBFX_LOCK();
    if (a3) memset(a3, 0, sizeof *a3);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_animation_controller_get_fade_policy_requested");
    if (rc != RBFX_OK) return rc;
    if (!a3) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_animation_controller_get_fade_policy_requested: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "animation_controller_fade_policy_requested");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%s", a1 ? a1 : "");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%lld", (long long)a2);
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a3) memcpy(a3, blob + used, sizeof *a3);
        used += sizeof *a3;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_animation_controller_get_fade_snapshot_current(uint64_t a0, const char *a1, int32_t a2, int32_t *a3, float *a4)
{
    RBFX_LOCK();
    if (a3) memset(a3, 0, sizeof *a3);
    if (a4) memset(a4, 0, sizeof *a4);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_animation_controller_get_fade_snapshot_current");
    if (rc != RBFX_OK) return rc;
    if (!a3) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_animation_controller_get_fade_snapshot_current: output pointer is null");
    if (!a4) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_animation_controller_get_fade_snapshot_current: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "animation_controller_fade_snapshot_current");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%s", a1 ? a1 : "");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%lld", (long long)a2);
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a3) memcpy(a3, blob + used, sizeof *a3);
        used += sizeof *a3;
        if (a4) memcpy(a4, blob + used, sizeof *a4);
        used += sizeof *a4;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_animation_controller_get_fade_snapshot_requested(uint64_t a0, const char *a1, int32_t a2, int32_t *a3, float *a4)
{
    RBFX_LOCK();
    if (a3) memset(a3, 0, sizeof *a3);
    if (a4) memset(a4, 0, sizeof *a4);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_animation_controller_get_fade_snapshot_requested");
    if (rc != RBFX_OK) return rc;
    if (!a3) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_animation_controller_get_fade_snapshot_requested: output pointer is null");
    if (!a4) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_animation_controller_get_fade_snapshot_requested: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "animation_controller_fade_snapshot_requested");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%s", a1 ? a1 : "");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%lld", (long long)a2);
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a3) memcpy(a3, blob + used, sizeof *a3);
        used += sizeof *a3;
        if (a4) memcpy(a4, blob + used, sizeof *a4);
        used += sizeof *a4;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_animation_controller_get_looped_current(uint64_t a0, const char *a1, int32_t a2, int32_t *a3)
{
    RBFX_LOCK();
    if (a3) memset(a3, 0, sizeof *a3);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_animation_controller_get_looped_current");
    if (rc != RBFX_OK) return rc;
    if (!a3) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_animation_controller_get_looped_current: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "animation_controller_looped_current");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%s", a1 ? a1 : "");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%lld", (long long)a2);
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a3) memcpy(a3, blob + used, sizeof *a3);
        used += sizeof *a3;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_animation_controller_get_looped_requested(uint64_t a0, const char *a1, int32_t a2, int32_t *a3)
{
    RBFX_LOCK();
    if (a3) memset(a3, 0, sizeof *a3);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_animation_controller_get_looped_requested");
    if (rc != RBFX_OK) return rc;
    if (!a3) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_animation_controller_get_looped_requested: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "animation_controller_looped_requested");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%s", a1 ? a1 : "");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%lld", (long long)a2);
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a3) memcpy(a3, blob + used, sizeof *a3);
        used += sizeof *a3;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_animation_controller_get_speed_requested(uint64_t a0, const char *a1, int32_t a2, float *a3)
{
    RBFX_LOCK();
    if (a3) memset(a3, 0, sizeof *a3);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_animation_controller_get_speed_requested");
    if (rc != RBFX_OK) return rc;
    if (!a3) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_animation_controller_get_speed_requested: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "animation_controller_speed_requested");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%s", a1 ? a1 : "");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%lld", (long long)a2);
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a3) memcpy(a3, blob + used, sizeof *a3);
        used += sizeof *a3;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_animation_controller_get_state(uint64_t a0, const char *a1, int32_t a2, int32_t *a3, float *a4, float *a5)
{
    RBFX_LOCK();
    if (a3) memset(a3, 0, sizeof *a3);
    if (a4) memset(a4, 0, sizeof *a4);
    if (a5) memset(a5, 0, sizeof *a5);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_animation_controller_get_state");
    if (rc != RBFX_OK) return rc;
    if (!a3) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_animation_controller_get_state: output pointer is null");
    if (!a4) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_animation_controller_get_state: output pointer is null");
    if (!a5) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_animation_controller_get_state: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "animation_controller_state");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%s", a1 ? a1 : "");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%lld", (long long)a2);
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a3) memcpy(a3, blob + used, sizeof *a3);
        used += sizeof *a3;
        if (a4) memcpy(a4, blob + used, sizeof *a4);
        used += sizeof *a4;
        if (a5) memcpy(a5, blob + used, sizeof *a5);
        used += sizeof *a5;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_animation_controller_get_stop_fade_out_seconds(uint64_t a0, const char *a1, int32_t a2, float *a3)
{
    RBFX_LOCK();
    if (a3) memset(a3, 0, sizeof *a3);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_animation_controller_get_stop_fade_out_seconds");
    if (rc != RBFX_OK) return rc;
    if (!a3) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_animation_controller_get_stop_fade_out_seconds: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "animation_controller_stop_fade_out_seconds");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%s", a1 ? a1 : "");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%lld", (long long)a2);
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a3) memcpy(a3, blob + used, sizeof *a3);
        used += sizeof *a3;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_animation_controller_get_stop_fade_out_seconds_current(uint64_t a0, const char *a1, int32_t a2, float *a3)
{
    RBFX_LOCK();
    if (a3) memset(a3, 0, sizeof *a3);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_animation_controller_get_stop_fade_out_seconds_current");
    if (rc != RBFX_OK) return rc;
    if (!a3) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_animation_controller_get_stop_fade_out_seconds_current: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "animation_controller_stop_fade_out_seconds_current");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%s", a1 ? a1 : "");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%lld", (long long)a2);
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a3) memcpy(a3, blob + used, sizeof *a3);
        used += sizeof *a3;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_animation_controller_get_stop_fade_out_seconds_requested(uint64_t a0, const char *a1, int32_t a2, float *a3)
{
    RBFX_LOCK();
    if (a3) memset(a3, 0, sizeof *a3);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_animation_controller_get_stop_fade_out_seconds_requested");
    if (rc != RBFX_OK) return rc;
    if (!a3) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_animation_controller_get_stop_fade_out_seconds_requested: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "animation_controller_stop_fade_out_seconds_requested");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%s", a1 ? a1 : "");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%lld", (long long)a2);
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a3) memcpy(a3, blob + used, sizeof *a3);
        used += sizeof *a3;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_animation_controller_get_weight_requested(uint64_t a0, const char *a1, int32_t a2, float *a3)
{
    RBFX_LOCK();
    if (a3) memset(a3, 0, sizeof *a3);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_animation_controller_get_weight_requested");
    if (rc != RBFX_OK) return rc;
    if (!a3) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_animation_controller_get_weight_requested: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "animation_controller_weight_requested");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%s", a1 ? a1 : "");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%lld", (long long)a2);
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a3) memcpy(a3, blob + used, sizeof *a3);
        used += sizeof *a3;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_animation_fade(uint64_t a0, const char *a1, float a2, float a3)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_animation_fade");
    if (rc != RBFX_OK) return rc;
    return RBFX_OK;
}

RBFX_API int32_t rbfx_animation_fade_in(uint64_t a0, const char *a1, float a2)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_animation_fade_in");
    if (rc != RBFX_OK) return rc;
    return RBFX_OK;
}

RBFX_API int32_t rbfx_animation_fade_out(uint64_t a0, const char *a1, float a2)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_animation_fade_out");
    if (rc != RBFX_OK) return rc;
    return RBFX_OK;
}

RBFX_API int32_t rbfx_animation_get_state(uint64_t a0, const char *a1, int32_t *a2, float *a3, float *a4)
{
    RBFX_LOCK();
    if (a2) memset(a2, 0, sizeof *a2);
    if (a3) memset(a3, 0, sizeof *a3);
    if (a4) memset(a4, 0, sizeof *a4);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_animation_get_state");
    if (rc != RBFX_OK) return rc;
    if (!a2) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_animation_get_state: output pointer is null");
    if (!a3) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_animation_get_state: output pointer is null");
    if (!a4) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_animation_get_state: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "animation_state");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%s", a1 ? a1 : "");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a2) memcpy(a2, blob + used, sizeof *a2);
        used += sizeof *a2;
        if (a3) memcpy(a3, blob + used, sizeof *a3);
        used += sizeof *a3;
        if (a4) memcpy(a4, blob + used, sizeof *a4);
        used += sizeof *a4;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_animation_get_time(uint64_t a0, const char *a1, float *a2)
{
    RBFX_LOCK();
    if (a2) memset(a2, 0, sizeof *a2);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_animation_get_time");
    if (rc != RBFX_OK) return rc;
    if (!a2) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_animation_get_time: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "animation_time");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%s", a1 ? a1 : "");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a2) memcpy(a2, blob + used, sizeof *a2);
        used += sizeof *a2;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_animation_play(uint64_t a0, const char *a1, uint8_t a2, int32_t a3, float a4)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_animation_play");
    if (rc != RBFX_OK) return rc;
    return RBFX_OK;
}

RBFX_API int32_t rbfx_animation_set_speed(uint64_t a0, const char *a1, float a2)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_animation_set_speed");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "animation_speed");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%s", a1 ? a1 : "");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a2, sizeof a2);
    used += sizeof a2;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_animation_set_time(uint64_t a0, const char *a1, float a2)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_animation_set_time");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "animation_time");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%s", a1 ? a1 : "");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a2, sizeof a2);
    used += sizeof a2;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_animation_stop(uint64_t a0, const char *a1, float a2)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_animation_stop");
    if (rc != RBFX_OK) return rc;
    return RBFX_OK;
}

RBFX_API int32_t rbfx_camera_get_projection_offset(uint64_t a0, float *a1, float *a2)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    if (a2) memset(a2, 0, sizeof *a2);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_camera_get_projection_offset");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_camera_get_projection_offset: output pointer is null");
    if (!a2) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_camera_get_projection_offset: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "camera_projection_offset");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
        if (a2) memcpy(a2, blob + used, sizeof *a2);
        used += sizeof *a2;
    }
    return RBFX_OK;
}

int rbfx_camera_get_viewport_layout_snapshot(uint64_t h, RbfxCameraViewportLayoutSnapshotNative *s);

RBFX_API int32_t rbfx_camera_get_viewport_layout_snapshot_raw(uint64_t a0, void *a1)
{
    return rbfx_camera_get_viewport_layout_snapshot(a0, (RbfxCameraViewportLayoutSnapshotNative *)a1);
}

RBFX_API int32_t rbfx_camera_pick_screen_point(uint64_t a0, float a1, float a2, uint32_t a3, uint32_t a4, float a5, uint64_t *a6, RbfxVector3 *a7, float *a8)
{
    RBFX_LOCK();
    if (a6) memset(a6, 0, sizeof *a6);
    if (a7) memset(a7, 0, sizeof *a7);
    if (a8) memset(a8, 0, sizeof *a8);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_camera_pick_screen_point");
    if (rc != RBFX_OK) return rc;
    if (a6) *a6 = rbfx_stub_new_handle();
    return RBFX_OK;
}

RBFX_API int32_t rbfx_camera_set_projection_offset(uint64_t a0, float a1, float a2)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_camera_set_projection_offset");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "camera_projection_offset");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    memcpy(blob + used, &a2, sizeof a2);
    used += sizeof a2;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_capture_get_camera(float *a0, float *a1)
{
    RBFX_LOCK();
    if (a0) memset(a0, 0, sizeof *a0);
    if (a1) memset(a1, 0, sizeof *a1);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_capture_set_fov(float a0)
{
    RBFX_LOCK();
    return RBFX_OK;
}

RBFX_API int32_t rbfx_capture_world_to_screen_point(RbfxVector3 a0, RbfxVector3 *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_cloth_clear_capsule_colliders(uint64_t a0)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_cloth_clear_capsule_colliders");
    if (rc != RBFX_OK) return rc;
    return RBFX_OK;
}

RBFX_API int32_t rbfx_cloth_clear_tethers(uint64_t a0)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_cloth_clear_tethers");
    if (rc != RBFX_OK) return rc;
    return RBFX_OK;
}

RBFX_API int32_t rbfx_cloth_set_bend_compliance(uint64_t a0, float a1, uint32_t *a2)
{
    RBFX_LOCK();
    if (a2) memset(a2, 0, sizeof *a2);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_cloth_set_bend_compliance");
    if (rc != RBFX_OK) return rc;
    return RBFX_OK;
}

RBFX_API int32_t rbfx_cloth_set_collision_preserves_velocity(uint64_t a0, int32_t a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_cloth_set_collision_preserves_velocity");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "cloth_collision_preserves_velocity");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_cloth_set_damping(uint64_t a0, float a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_cloth_set_damping");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "cloth_damping");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_cloth_set_self_collision_distance(uint64_t a0, float a1, uint32_t *a2)
{
    RBFX_LOCK();
    if (a2) memset(a2, 0, sizeof *a2);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_cloth_set_self_collision_distance");
    if (rc != RBFX_OK) return rc;
    return RBFX_OK;
}

RBFX_API int32_t rbfx_cloth_set_self_collision_oriented(uint64_t a0, int32_t a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_cloth_set_self_collision_oriented");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "cloth_self_collision_oriented");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_cloth_set_self_collision_triangle_test(uint64_t a0, int32_t a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_cloth_set_self_collision_triangle_test");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "cloth_self_collision_triangle_test");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_collision_shape_set_box(uint64_t a0, RbfxVector3 a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_collision_shape_set_box");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "collision_shape_box");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_component_destroy(uint64_t a0)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_component_destroy");
    if (rc != RBFX_OK) return rc;
    return RBFX_OK;
}

RBFX_API int32_t rbfx_dynamic_navigation_mesh_build(uint64_t a0)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_dynamic_navigation_mesh_build");
    if (rc != RBFX_OK) return rc;
    return RBFX_OK;
}

RBFX_API int32_t rbfx_dynamic_navigation_mesh_get_obstacle_count(uint64_t a0, int32_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_dynamic_navigation_mesh_get_obstacle_count");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_dynamic_navigation_mesh_get_obstacle_count: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "dynamic_navigation_mesh_obstacle_count");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_dynamic_navigation_mesh_get_obstacle_handle_by_index(uint64_t a0, int32_t a1, uint64_t *a2)
{
    RBFX_LOCK();
    if (a2) memset(a2, 0, sizeof *a2);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_dynamic_navigation_mesh_get_obstacle_handle_by_index");
    if (rc != RBFX_OK) return rc;
    if (!a2) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_dynamic_navigation_mesh_get_obstacle_handle_by_index: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "dynamic_navigation_mesh_obstacle_handle_by_index");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%lld", (long long)a1);
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a2) memcpy(a2, blob + used, sizeof *a2);
        used += sizeof *a2;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_dynamic_navigation_mesh_get_obstacle_snapshot_batch(uint64_t a0, RbfxObstacleSnapshotNative *a1, uint32_t a2, uint32_t *a3)
{
    RBFX_LOCK();
    if (a3) memset(a3, 0, sizeof *a3);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_dynamic_navigation_mesh_get_obstacle_snapshot_batch");
    if (rc != RBFX_OK) return rc;
    if (!a3) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_dynamic_navigation_mesh_get_obstacle_snapshot_batch: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "dynamic_navigation_mesh_obstacle_snapshot_batch");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%lld", (long long)a2);
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a3) memcpy(a3, blob + used, sizeof *a3);
        used += sizeof *a3;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_dynamic_navigation_mesh_get_obstacle_snapshot_batch(uint64_t a0, RbfxObstacleSnapshotNative *a1, uint32_t a2, uint32_t *a3);

RBFX_API int32_t rbfx_dynamic_navigation_mesh_get_obstacle_snapshot_batch_raw(uint64_t a0, RbfxObstacleSnapshotNative *a1, uint32_t a2, void *a3)
{
    return rbfx_dynamic_navigation_mesh_get_obstacle_snapshot_batch(a0, a1, a2, (uint32_t *)a3);
}

RBFX_API int32_t rbfx_dynamic_navigation_mesh_get_obstacle_snapshot_by_index(uint64_t a0, uint32_t a1, RbfxObstacleSnapshotNative *a2)
{
    RBFX_LOCK();
    if (a2) memset(a2, 0, sizeof *a2);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_dynamic_navigation_mesh_get_obstacle_snapshot_by_index");
    if (rc != RBFX_OK) return rc;
    if (!a2) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_dynamic_navigation_mesh_get_obstacle_snapshot_by_index: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "dynamic_navigation_mesh_obstacle_snapshot_by_index");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%lld", (long long)a1);
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a2) memcpy(a2, blob + used, sizeof *a2);
        used += sizeof *a2;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_dynamic_navigation_mesh_get_obstacle_snapshot_by_index(uint64_t a0, uint32_t a1, RbfxObstacleSnapshotNative *a2);

RBFX_API int32_t rbfx_dynamic_navigation_mesh_get_obstacle_snapshot_by_index_raw(uint64_t a0, uint32_t a1, void *a2)
{
    return rbfx_dynamic_navigation_mesh_get_obstacle_snapshot_by_index(a0, a1, (RbfxObstacleSnapshotNative *)a2);
}

RBFX_API int32_t rbfx_joint_create_hinge(uint64_t a0, uint64_t a1, uint64_t *a2)
{
    RBFX_LOCK();
    if (a2) memset(a2, 0, sizeof *a2);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_joint_create_hinge");
    if (rc != RBFX_OK) return rc;
    if (a2) *a2 = rbfx_stub_new_handle();
    return RBFX_OK;
}

RBFX_API int32_t rbfx_joint_destroy(uint64_t a0)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_joint_destroy");
    if (rc != RBFX_OK) return rc;
    return RBFX_OK;
}

RBFX_API int32_t rbfx_joint_get_disable_collision(uint64_t a0, int32_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_joint_get_disable_collision");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_joint_get_disable_collision: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "joint_disable_collision");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_joint_get_disable_collision(uint64_t a0, int32_t *a1);

RBFX_API int32_t rbfx_joint_get_disable_collision_raw(uint64_t a0, void *a1)
{
    return rbfx_joint_get_disable_collision(a0, (int32_t *)a1);
}

RBFX_API int32_t rbfx_joint_get_enabled(uint64_t a0, int32_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_joint_get_enabled");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_joint_get_enabled: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "joint_enabled");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_joint_get_enabled(uint64_t a0, int32_t *a1);

RBFX_API int32_t rbfx_joint_get_enabled_raw(uint64_t a0, void *a1)
{
    return rbfx_joint_get_enabled(a0, (int32_t *)a1);
}

RBFX_API int32_t rbfx_joint_get_hinge_angle(uint64_t a0, float *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_joint_get_hinge_angle");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_joint_get_hinge_angle: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "joint_hinge_angle");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_joint_get_hinge_angle(uint64_t a0, float *a1);

RBFX_API int32_t rbfx_joint_get_hinge_angle_raw(uint64_t a0, void *a1)
{
    return rbfx_joint_get_hinge_angle(a0, (float *)a1);
}

RBFX_API int32_t rbfx_joint_get_hinge_limits(uint64_t a0, RbfxJointHingeLimitsDesc *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_joint_get_hinge_limits");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_joint_get_hinge_limits: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "joint_hinge_limits");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_joint_get_hinge_limits(uint64_t a0, RbfxJointHingeLimitsDesc *a1);

RBFX_API int32_t rbfx_joint_get_hinge_limits_raw(uint64_t a0, void *a1)
{
    return rbfx_joint_get_hinge_limits(a0, (RbfxJointHingeLimitsDesc *)a1);
}

RBFX_API int32_t rbfx_joint_get_hinge_motor(uint64_t a0, RbfxJointHingeMotorDesc *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_joint_get_hinge_motor");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_joint_get_hinge_motor: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "joint_hinge_motor");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_joint_get_hinge_motor(uint64_t a0, RbfxJointHingeMotorDesc *a1);

RBFX_API int32_t rbfx_joint_get_hinge_motor_raw(uint64_t a0, void *a1)
{
    return rbfx_joint_get_hinge_motor(a0, (RbfxJointHingeMotorDesc *)a1);
}

RBFX_API int32_t rbfx_joint_set_disable_collision(uint64_t a0, int32_t a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_joint_set_disable_collision");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "joint_disable_collision");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_joint_set_enabled(uint64_t a0, int32_t a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_joint_set_enabled");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "joint_enabled");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_joint_set_hinge_limits(uint64_t a0, RbfxJointHingeLimitsDesc *a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_joint_set_hinge_limits");
    if (rc != RBFX_OK) return rc;
    return RBFX_OK;
}

RBFX_API int32_t rbfx_joint_set_hinge_motor(uint64_t a0, RbfxJointHingeMotorDesc *a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_joint_set_hinge_motor");
    if (rc != RBFX_OK) return rc;
    return RBFX_OK;
}

RBFX_API int32_t rbfx_key_event(int32_t a0, int32_t a1, int32_t a2, uint32_t a3, int32_t a4)
{
    RBFX_LOCK();
    return RBFX_OK;
}

RBFX_API int32_t rbfx_light_get_light_mask(uint64_t a0, uint32_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_light_get_light_mask");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_light_get_light_mask: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "light_light_mask");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_light_get_pcf_kernel_mode(uint64_t a0, uint32_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_light_get_pcf_kernel_mode");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_light_get_pcf_kernel_mode: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "light_pcf_kernel_mode");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_light_get_ramp_texture_path(uint64_t a0, uint8_t *a1, int32_t a2)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_light_get_ramp_texture_path");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "light_ramp_texture_path");
    (void)kn;
    char text[1024] = "";
    rbfx_stub_prop_get(a0, key, text, sizeof text - 1);
    return rbfx_stub_copy_string(text, (char *)a1, (uint32_t)a2, NULL);
}

RBFX_API int32_t rbfx_light_get_shadow_fade_distance(uint64_t a0, float *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_light_get_shadow_fade_distance");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_light_get_shadow_fade_distance: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "light_shadow_fade_distance");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_light_get_shadow_map_precision_mode(uint64_t a0, uint32_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_light_get_shadow_map_precision_mode");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_light_get_shadow_map_precision_mode: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "light_shadow_map_precision_mode");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_light_get_shape_texture_path(uint64_t a0, uint8_t *a1, int32_t a2)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_light_get_shape_texture_path");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "light_shape_texture_path");
    (void)kn;
    char text[1024] = "";
    rbfx_stub_prop_get(a0, key, text, sizeof text - 1);
    return rbfx_stub_copy_string(text, (char *)a1, (uint32_t)a2, NULL);
}

int rbfx_light_get_state_snapshot(uint64_t h, RbfxLightStateSnapshotNative *s);

RBFX_API int32_t rbfx_light_get_state_snapshot_raw(uint64_t a0, void *a1)
{
    return rbfx_light_get_state_snapshot(a0, (RbfxLightStateSnapshotNative *)a1);
}

RBFX_API int32_t rbfx_light_set_light_mask(uint64_t a0, uint32_t a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_light_set_light_mask");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "light_light_mask");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_light_set_pcf_kernel_mode(uint64_t a0, uint32_t a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_light_set_pcf_kernel_mode");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "light_pcf_kernel_mode");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_light_set_ramp_texture_path(uint64_t a0, const char *a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_light_set_ramp_texture_path");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "light_ramp_texture_path");
    (void)kn;
    if (a1) rbfx_stub_prop_set(a0, key, a1, strlen(a1) + 1);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_light_set_shadow_fade_distance(uint64_t a0, float a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_light_set_shadow_fade_distance");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "light_shadow_fade_distance");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_light_set_shadow_map_precision_mode(uint64_t a0, uint32_t a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_light_set_shadow_map_precision_mode");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "light_shadow_map_precision_mode");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_light_set_shape_texture_path(uint64_t a0, const char *a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_light_set_shape_texture_path");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "light_shape_texture_path");
    (void)kn;
    if (a1) rbfx_stub_prop_set(a0, key, a1, strlen(a1) + 1);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_material_apply_bundle(uint64_t a0, const char *a1, float a2, float a3, float a4, float a5, const char *a6, float a7, const char *a8, float a9, uint32_t a10, const char *a11)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_material_apply_bundle");
    if (rc != RBFX_OK) return rc;
    return RBFX_OK;
}

RBFX_API int32_t rbfx_material_get_diffuse_texture_path(uint64_t a0, void *a1, uint32_t a2, uint32_t *a3)
{
    RBFX_LOCK();
    if (a3) memset(a3, 0, sizeof *a3);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_material_get_diffuse_texture_path");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "material_diffuse_texture_path");
    (void)kn;
    char text[1024] = "";
    rbfx_stub_prop_get(a0, key, text, sizeof text - 1);
    return rbfx_stub_copy_string(text, (char *)a1, (uint32_t)a2, (uint32_t *)a3);
}

RBFX_API int32_t rbfx_material_get_fill_mode(uint64_t a0, int32_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_material_get_fill_mode");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_material_get_fill_mode: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "material_fill_mode");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_material_get_render_order(uint64_t a0, uint8_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_material_get_render_order");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_material_get_render_order: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "material_render_order");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

int rbfx_material_get_render_state_snapshot(uint64_t h, RbfxMaterialRenderStateSnapshotNative *s);

RBFX_API int32_t rbfx_material_get_render_state_snapshot_raw(uint64_t a0, void *a1)
{
    return rbfx_material_get_render_state_snapshot(a0, (RbfxMaterialRenderStateSnapshotNative *)a1);
}

RBFX_API int32_t rbfx_material_get_shader_parameter_bool(uint64_t a0, const char *a1, int32_t *a2)
{
    RBFX_LOCK();
    if (a2) memset(a2, 0, sizeof *a2);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_material_get_shader_parameter_bool");
    if (rc != RBFX_OK) return rc;
    if (!a2) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_material_get_shader_parameter_bool: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "material_shader_parameter_bool");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%s", a1 ? a1 : "");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a2) memcpy(a2, blob + used, sizeof *a2);
        used += sizeof *a2;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_material_get_shader_parameter_float(uint64_t a0, const char *a1, float *a2)
{
    RBFX_LOCK();
    if (a2) memset(a2, 0, sizeof *a2);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_material_get_shader_parameter_float");
    if (rc != RBFX_OK) return rc;
    if (!a2) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_material_get_shader_parameter_float: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "material_shader_parameter_float");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%s", a1 ? a1 : "");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a2) memcpy(a2, blob + used, sizeof *a2);
        used += sizeof *a2;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_material_get_shader_parameter_int(uint64_t a0, const char *a1, int32_t *a2)
{
    RBFX_LOCK();
    if (a2) memset(a2, 0, sizeof *a2);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_material_get_shader_parameter_int");
    if (rc != RBFX_OK) return rc;
    if (!a2) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_material_get_shader_parameter_int: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "material_shader_parameter_int");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%s", a1 ? a1 : "");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a2) memcpy(a2, blob + used, sizeof *a2);
        used += sizeof *a2;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_material_get_shader_parameter_matrix3x4(uint64_t a0, const char *a1, RbfxMatrix3x4 *a2)
{
    RBFX_LOCK();
    if (a2) memset(a2, 0, sizeof *a2);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_material_get_shader_parameter_matrix3x4");
    if (rc != RBFX_OK) return rc;
    if (!a2) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_material_get_shader_parameter_matrix3x4: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "material_shader_parameter_matrix3x4");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%s", a1 ? a1 : "");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a2) memcpy(a2, blob + used, sizeof *a2);
        used += sizeof *a2;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_material_get_shader_parameter_vector2(uint64_t a0, const char *a1, RbfxVector2 *a2)
{
    RBFX_LOCK();
    if (a2) memset(a2, 0, sizeof *a2);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_material_get_shader_parameter_vector2");
    if (rc != RBFX_OK) return rc;
    if (!a2) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_material_get_shader_parameter_vector2: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "material_shader_parameter_vector2");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%s", a1 ? a1 : "");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a2) memcpy(a2, blob + used, sizeof *a2);
        used += sizeof *a2;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_material_get_shader_parameter_vector3(uint64_t a0, const char *a1, RbfxVector3 *a2)
{
    RBFX_LOCK();
    if (a2) memset(a2, 0, sizeof *a2);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_material_get_shader_parameter_vector3");
    if (rc != RBFX_OK) return rc;
    if (!a2) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_material_get_shader_parameter_vector3: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "material_shader_parameter_vector3");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%s", a1 ? a1 : "");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a2) memcpy(a2, blob + used, sizeof *a2);
        used += sizeof *a2;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_material_get_state(uint64_t a0, float *a1, float *a2, float *a3, float *a4, float *a5, float *a6, int32_t *a7)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    if (a2) memset(a2, 0, sizeof *a2);
    if (a3) memset(a3, 0, sizeof *a3);
    if (a4) memset(a4, 0, sizeof *a4);
    if (a5) memset(a5, 0, sizeof *a5);
    if (a6) memset(a6, 0, sizeof *a6);
    if (a7) memset(a7, 0, sizeof *a7);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_material_get_state");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_material_get_state: output pointer is null");
    if (!a2) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_material_get_state: output pointer is null");
    if (!a3) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_material_get_state: output pointer is null");
    if (!a4) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_material_get_state: output pointer is null");
    if (!a5) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_material_get_state: output pointer is null");
    if (!a6) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_material_get_state: output pointer is null");
    if (!a7) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_material_get_state: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "material_state");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
        if (a2) memcpy(a2, blob + used, sizeof *a2);
        used += sizeof *a2;
        if (a3) memcpy(a3, blob + used, sizeof *a3);
        used += sizeof *a3;
        if (a4) memcpy(a4, blob + used, sizeof *a4);
        used += sizeof *a4;
        if (a5) memcpy(a5, blob + used, sizeof *a5);
        used += sizeof *a5;
        if (a6) memcpy(a6, blob + used, sizeof *a6);
        used += sizeof *a6;
        if (a7) memcpy(a7, blob + used, sizeof *a7);
        used += sizeof *a7;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_material_get_texture_path_by_unit(uint64_t a0, uint32_t a1, void *a2, uint32_t a3, uint32_t *a4)
{
    RBFX_LOCK();
    if (a4) memset(a4, 0, sizeof *a4);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_material_get_texture_path_by_unit");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "material_texture_path_by_unit");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%lld", (long long)a1);
    (void)kn;
    char text[1024] = "";
    rbfx_stub_prop_get(a0, key, text, sizeof text - 1);
    return rbfx_stub_copy_string(text, (char *)a2, (uint32_t)a3, (uint32_t *)a4);
}

RBFX_API int32_t rbfx_material_set_fill_mode(uint64_t a0, int32_t a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_material_set_fill_mode");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "material_fill_mode");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_material_set_render_order(uint64_t a0, uint8_t a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_material_set_render_order");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "material_render_order");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_material_set_shader_parameter_bool(uint64_t a0, const char *a1, int32_t a2)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_material_set_shader_parameter_bool");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "material_shader_parameter_bool");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%s", a1 ? a1 : "");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a2, sizeof a2);
    used += sizeof a2;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_material_set_shader_parameter_float(uint64_t a0, const char *a1, float a2)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_material_set_shader_parameter_float");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "material_shader_parameter_float");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%s", a1 ? a1 : "");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a2, sizeof a2);
    used += sizeof a2;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_material_set_shader_parameter_int(uint64_t a0, const char *a1, int32_t a2)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_material_set_shader_parameter_int");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "material_shader_parameter_int");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%s", a1 ? a1 : "");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a2, sizeof a2);
    used += sizeof a2;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_material_set_shader_parameter_matrix3x4(uint64_t a0, const char *a1, RbfxMatrix3x4 a2)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_material_set_shader_parameter_matrix3x4");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "material_shader_parameter_matrix3x4");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%s", a1 ? a1 : "");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a2, sizeof a2);
    used += sizeof a2;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_material_set_shader_parameter_vector2(uint64_t a0, const char *a1, RbfxVector2 a2)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_material_set_shader_parameter_vector2");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "material_shader_parameter_vector2");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%s", a1 ? a1 : "");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a2, sizeof a2);
    used += sizeof a2;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_material_set_shader_parameter_vector3(uint64_t a0, const char *a1, RbfxVector3 a2)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_material_set_shader_parameter_vector3");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "material_shader_parameter_vector3");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%s", a1 ? a1 : "");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a2, sizeof a2);
    used += sizeof a2;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_material_set_texture_path(uint64_t a0, const char *a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_material_set_texture_path");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "material_texture_path");
    (void)kn;
    if (a1) rbfx_stub_prop_set(a0, key, a1, strlen(a1) + 1);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_material_set_vector4(uint64_t a0, const char *a1, float a2, float a3, float a4, float a5)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_material_set_vector4");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "material_vector4");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%s", a1 ? a1 : "");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a2, sizeof a2);
    used += sizeof a2;
    memcpy(blob + used, &a3, sizeof a3);
    used += sizeof a3;
    memcpy(blob + used, &a4, sizeof a4);
    used += sizeof a4;
    memcpy(blob + used, &a5, sizeof a5);
    used += sizeof a5;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_navigation_mesh_build(uint64_t a0)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_navigation_mesh_build");
    if (rc != RBFX_OK) return rc;
    return RBFX_OK;
}

RBFX_API int32_t rbfx_navigation_mesh_find_nearest_point(uint64_t a0, RbfxVector3 a1, RbfxVector3 *a2)
{
    RBFX_LOCK();
    if (a2) memset(a2, 0, sizeof *a2);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_navigation_mesh_find_nearest_point");
    if (rc != RBFX_OK) return rc;
    return RBFX_OK;
}

RBFX_API int32_t rbfx_navigation_mesh_find_path(RbfxVector3 a0, RbfxVector3 a1, uint64_t *a2)
{
    RBFX_LOCK();
    if (a2) memset(a2, 0, sizeof *a2);
    if (a2) *a2 = rbfx_stub_new_handle();
    return RBFX_OK;
}

RBFX_API int32_t rbfx_navigation_mesh_get_agent_height(uint64_t a0, float *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_navigation_mesh_get_agent_height");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_navigation_mesh_get_agent_height: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "navigation_mesh_agent_height");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_navigation_mesh_get_agent_max_climb(uint64_t a0, float *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_navigation_mesh_get_agent_max_climb");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_navigation_mesh_get_agent_max_climb: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "navigation_mesh_agent_max_climb");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_navigation_mesh_get_agent_max_climb(uint64_t a0, float *a1);

RBFX_API int32_t rbfx_navigation_mesh_get_agent_max_climb_raw(uint64_t a0, void *a1)
{
    return rbfx_navigation_mesh_get_agent_max_climb(a0, (float *)a1);
}

RBFX_API int32_t rbfx_navigation_mesh_get_agent_max_slope(uint64_t a0, float *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_navigation_mesh_get_agent_max_slope");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_navigation_mesh_get_agent_max_slope: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "navigation_mesh_agent_max_slope");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_navigation_mesh_get_agent_max_slope(uint64_t a0, float *a1);

RBFX_API int32_t rbfx_navigation_mesh_get_agent_max_slope_raw(uint64_t a0, void *a1)
{
    return rbfx_navigation_mesh_get_agent_max_slope(a0, (float *)a1);
}

RBFX_API int32_t rbfx_navigation_mesh_get_agent_radius(uint64_t a0, float *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_navigation_mesh_get_agent_radius");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_navigation_mesh_get_agent_radius: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "navigation_mesh_agent_radius");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_navigation_mesh_get_cell_height(uint64_t a0, float *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_navigation_mesh_get_cell_height");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_navigation_mesh_get_cell_height: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "navigation_mesh_cell_height");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_navigation_mesh_get_cell_size(uint64_t a0, float *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_navigation_mesh_get_cell_size");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_navigation_mesh_get_cell_size: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "navigation_mesh_cell_size");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_navigation_mesh_get_detail_sample_distance(uint64_t a0, float *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_navigation_mesh_get_detail_sample_distance");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_navigation_mesh_get_detail_sample_distance: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "navigation_mesh_detail_sample_distance");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_navigation_mesh_get_detail_sample_max_error(uint64_t a0, float *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_navigation_mesh_get_detail_sample_max_error");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_navigation_mesh_get_detail_sample_max_error: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "navigation_mesh_detail_sample_max_error");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_navigation_mesh_get_distance_to_wall(uint64_t a0, RbfxVector3 a1, float a2, float *a3, RbfxVector3 *a4, RbfxVector3 *a5)
{
    RBFX_LOCK();
    if (a3) memset(a3, 0, sizeof *a3);
    if (a4) memset(a4, 0, sizeof *a4);
    if (a5) memset(a5, 0, sizeof *a5);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_navigation_mesh_get_distance_to_wall");
    if (rc != RBFX_OK) return rc;
    if (!a3) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_navigation_mesh_get_distance_to_wall: output pointer is null");
    if (!a4) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_navigation_mesh_get_distance_to_wall: output pointer is null");
    if (!a5) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_navigation_mesh_get_distance_to_wall: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "navigation_mesh_distance_to_wall");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%g,%g,%g", (double)a1.X, (double)a1.Y, (double)a1.Z);
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%g", (double)a2);
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a3) memcpy(a3, blob + used, sizeof *a3);
        used += sizeof *a3;
        if (a4) memcpy(a4, blob + used, sizeof *a4);
        used += sizeof *a4;
        if (a5) memcpy(a5, blob + used, sizeof *a5);
        used += sizeof *a5;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_navigation_mesh_get_edge_max_error(uint64_t a0, float *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_navigation_mesh_get_edge_max_error");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_navigation_mesh_get_edge_max_error: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "navigation_mesh_edge_max_error");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_navigation_mesh_get_edge_max_error(uint64_t a0, float *a1);

RBFX_API int32_t rbfx_navigation_mesh_get_edge_max_error_raw(uint64_t a0, void *a1)
{
    return rbfx_navigation_mesh_get_edge_max_error(a0, (float *)a1);
}

RBFX_API int32_t rbfx_navigation_mesh_get_edge_max_length(uint64_t a0, float *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_navigation_mesh_get_edge_max_length");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_navigation_mesh_get_edge_max_length: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "navigation_mesh_edge_max_length");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_navigation_mesh_get_edge_max_length(uint64_t a0, float *a1);

RBFX_API int32_t rbfx_navigation_mesh_get_edge_max_length_raw(uint64_t a0, void *a1)
{
    return rbfx_navigation_mesh_get_edge_max_length(a0, (float *)a1);
}

RBFX_API int32_t rbfx_navigation_mesh_get_partition_type(uint64_t a0, int32_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_navigation_mesh_get_partition_type");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_navigation_mesh_get_partition_type: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "navigation_mesh_partition_type");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_navigation_mesh_get_random_point(uint64_t a0, RbfxVector3 *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_navigation_mesh_get_random_point");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_navigation_mesh_get_random_point: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "navigation_mesh_random_point");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_navigation_mesh_get_random_point_in_circle(uint64_t a0, RbfxVector3 a1, float a2, RbfxVector3 *a3)
{
    RBFX_LOCK();
    if (a3) memset(a3, 0, sizeof *a3);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_navigation_mesh_get_random_point_in_circle");
    if (rc != RBFX_OK) return rc;
    if (!a3) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_navigation_mesh_get_random_point_in_circle: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "navigation_mesh_random_point_in_circle");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%g,%g,%g", (double)a1.X, (double)a1.Y, (double)a1.Z);
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%g", (double)a2);
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a3) memcpy(a3, blob + used, sizeof *a3);
        used += sizeof *a3;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_navigation_mesh_get_region_merge_size(uint64_t a0, float *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_navigation_mesh_get_region_merge_size");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_navigation_mesh_get_region_merge_size: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "navigation_mesh_region_merge_size");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_navigation_mesh_get_region_merge_size(uint64_t a0, float *a1);

RBFX_API int32_t rbfx_navigation_mesh_get_region_merge_size_raw(uint64_t a0, void *a1)
{
    return rbfx_navigation_mesh_get_region_merge_size(a0, (float *)a1);
}

RBFX_API int32_t rbfx_navigation_mesh_get_region_min_size(uint64_t a0, float *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_navigation_mesh_get_region_min_size");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_navigation_mesh_get_region_min_size: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "navigation_mesh_region_min_size");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_navigation_mesh_get_region_min_size(uint64_t a0, float *a1);

RBFX_API int32_t rbfx_navigation_mesh_get_region_min_size_raw(uint64_t a0, void *a1)
{
    return rbfx_navigation_mesh_get_region_min_size(a0, (float *)a1);
}

RBFX_API int32_t rbfx_navigation_mesh_get_tile_size(uint64_t a0, float *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_navigation_mesh_get_tile_size");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_navigation_mesh_get_tile_size: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "navigation_mesh_tile_size");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_navigation_mesh_is_initialized(uint64_t a0, uint8_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_navigation_mesh_is_initialized");
    if (rc != RBFX_OK) return rc;
    return RBFX_OK;
}

RBFX_API int32_t rbfx_navigation_mesh_move_along_surface(uint64_t a0, RbfxVector3 a1, RbfxVector3 a2, RbfxVector3 *a3)
{
    RBFX_LOCK();
    if (a3) memset(a3, 0, sizeof *a3);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_navigation_mesh_move_along_surface");
    if (rc != RBFX_OK) return rc;
    return RBFX_OK;
}

RBFX_API int32_t rbfx_navigation_mesh_raycast(uint64_t a0, RbfxVector3 a1, RbfxVector3 a2, RbfxVector3 *a3, RbfxVector3 *a4)
{
    RBFX_LOCK();
    if (a3) memset(a3, 0, sizeof *a3);
    if (a4) memset(a4, 0, sizeof *a4);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_navigation_mesh_raycast");
    if (rc != RBFX_OK) return rc;
    return RBFX_OK;
}

RBFX_API int32_t rbfx_navigation_mesh_set_agent_height(uint64_t a0, float a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_navigation_mesh_set_agent_height");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "navigation_mesh_agent_height");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_navigation_mesh_set_agent_max_climb(uint64_t a0, float a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_navigation_mesh_set_agent_max_climb");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "navigation_mesh_agent_max_climb");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_navigation_mesh_set_agent_max_slope(uint64_t a0, float a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_navigation_mesh_set_agent_max_slope");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "navigation_mesh_agent_max_slope");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_navigation_mesh_set_agent_radius(uint64_t a0, float a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_navigation_mesh_set_agent_radius");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "navigation_mesh_agent_radius");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_navigation_mesh_set_cell_height(uint64_t a0, float a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_navigation_mesh_set_cell_height");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "navigation_mesh_cell_height");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_navigation_mesh_set_cell_size(uint64_t a0, float a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_navigation_mesh_set_cell_size");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "navigation_mesh_cell_size");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_navigation_mesh_set_detail_sample_distance(uint64_t a0, float a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_navigation_mesh_set_detail_sample_distance");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "navigation_mesh_detail_sample_distance");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_navigation_mesh_set_detail_sample_max_error(uint64_t a0, float a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_navigation_mesh_set_detail_sample_max_error");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "navigation_mesh_detail_sample_max_error");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_navigation_mesh_set_edge_max_error(uint64_t a0, float a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_navigation_mesh_set_edge_max_error");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "navigation_mesh_edge_max_error");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_navigation_mesh_set_edge_max_length(uint64_t a0, float a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_navigation_mesh_set_edge_max_length");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "navigation_mesh_edge_max_length");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_navigation_mesh_set_partition_type(uint64_t a0, int32_t a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_navigation_mesh_set_partition_type");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "navigation_mesh_partition_type");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_navigation_mesh_set_region_merge_size(uint64_t a0, float a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_navigation_mesh_set_region_merge_size");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "navigation_mesh_region_merge_size");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_navigation_mesh_set_region_min_size(uint64_t a0, float a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_navigation_mesh_set_region_min_size");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "navigation_mesh_region_min_size");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_navigation_mesh_set_tile_size(uint64_t a0, float a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_navigation_mesh_set_tile_size");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "navigation_mesh_tile_size");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_node_attach_animation_controller(uint64_t a0, uint64_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_node_attach_animation_controller");
    if (rc != RBFX_OK) return rc;
    if (a1) *a1 = rbfx_stub_new_handle();
    return RBFX_OK;
}

RBFX_API int32_t rbfx_node_attach_collision_shape(uint64_t a0, uint64_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_node_attach_collision_shape");
    if (rc != RBFX_OK) return rc;
    if (a1) *a1 = rbfx_stub_new_handle();
    return RBFX_OK;
}

RBFX_API int32_t rbfx_node_attach_dynamic_navigation_mesh(uint64_t a0, uint64_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_node_attach_dynamic_navigation_mesh");
    if (rc != RBFX_OK) return rc;
    if (a1) *a1 = rbfx_stub_new_handle();
    return RBFX_OK;
}

RBFX_API int32_t rbfx_node_attach_navigation_mesh(uint64_t a0, uint64_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_node_attach_navigation_mesh");
    if (rc != RBFX_OK) return rc;
    if (a1) *a1 = rbfx_stub_new_handle();
    return RBFX_OK;
}

RBFX_API int32_t rbfx_node_attach_obstacle(uint64_t a0, uint64_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_node_attach_obstacle");
    if (rc != RBFX_OK) return rc;
    if (a1) *a1 = rbfx_stub_new_handle();
    return RBFX_OK;
}

RBFX_API int32_t rbfx_node_attach_rigid_body(uint64_t a0, uint64_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_node_attach_rigid_body");
    if (rc != RBFX_OK) return rc;
    if (a1) *a1 = rbfx_stub_new_handle();
    return RBFX_OK;
}

RBFX_API int32_t rbfx_node_attach_sound_source(uint64_t a0, uint64_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_node_attach_sound_source");
    if (rc != RBFX_OK) return rc;
    if (a1) *a1 = rbfx_stub_new_handle();
    return RBFX_OK;
}

RBFX_API int32_t rbfx_node_attach_sound_source_3d(uint64_t a0, uint64_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_node_attach_sound_source_3d");
    if (rc != RBFX_OK) return rc;
    if (a1) *a1 = rbfx_stub_new_handle();
    return RBFX_OK;
}

RBFX_API int32_t rbfx_node_attach_zone(uint64_t a0, uint64_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_node_attach_zone");
    if (rc != RBFX_OK) return rc;
    if (a1) *a1 = rbfx_stub_new_handle();
    return RBFX_OK;
}

RBFX_API int32_t rbfx_node_attach_zone(uint64_t a0, uint64_t *a1);

RBFX_API int32_t rbfx_node_attach_zone_raw(uint64_t a0, void *a1)
{
    return rbfx_node_attach_zone(a0, (uint64_t *)a1);
}

RBFX_API int32_t rbfx_node_event_poll_count(uint64_t a0, int32_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_node_event_poll_count");
    if (rc != RBFX_OK) return rc;
    return RBFX_OK;
}

RBFX_API int32_t rbfx_node_event_poll_item_by_index(uint64_t a0, int32_t a1, int32_t *a2)
{
    RBFX_LOCK();
    if (a2) memset(a2, 0, sizeof *a2);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_node_event_poll_item_by_index");
    if (rc != RBFX_OK) return rc;
    return RBFX_OK;
}

RBFX_API int32_t rbfx_node_event_subscribe(uint64_t a0, uint32_t a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_node_event_subscribe");
    if (rc != RBFX_OK) return rc;
    return RBFX_OK;
}

RBFX_API int32_t rbfx_node_event_unsubscribe(uint64_t a0)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_node_event_unsubscribe");
    if (rc != RBFX_OK) return rc;
    return RBFX_OK;
}

int rbfx_node_get_state_snapshot(uint64_t h, RbfxNodeStateSnapshotNative *s);

RBFX_API int32_t rbfx_node_get_state_snapshot_raw(uint64_t a0, void *a1)
{
    return rbfx_node_get_state_snapshot(a0, (RbfxNodeStateSnapshotNative *)a1);
}

RBFX_API int32_t rbfx_notify_surface_lifecycle(RbfxSurfaceLifecycleEvent *a0)
{
    RBFX_LOCK();
    return RBFX_OK;
}

RBFX_API int32_t rbfx_obstacle_get_height(uint64_t a0, float *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_obstacle_get_height");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_obstacle_get_height: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "obstacle_height");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_obstacle_get_node_handle(uint64_t a0, uint64_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_obstacle_get_node_handle");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_obstacle_get_node_handle: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "obstacle_node_handle");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_obstacle_get_obstacle_id(uint64_t a0, uint32_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_obstacle_get_obstacle_id");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_obstacle_get_obstacle_id: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "obstacle_obstacle_id");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_obstacle_get_radius(uint64_t a0, float *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_obstacle_get_radius");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_obstacle_get_radius: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "obstacle_radius");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_obstacle_set_height(uint64_t a0, float a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_obstacle_set_height");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "obstacle_height");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_obstacle_set_radius(uint64_t a0, float a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_obstacle_set_radius");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "obstacle_radius");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_path_destroy(uint64_t a0)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_path_destroy");
    if (rc != RBFX_OK) return rc;
    return RBFX_OK;
}

RBFX_API int32_t rbfx_path_get_point(uint64_t a0, uint32_t a1, RbfxVector3 *a2)
{
    RBFX_LOCK();
    if (a2) memset(a2, 0, sizeof *a2);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_path_get_point");
    if (rc != RBFX_OK) return rc;
    if (!a2) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_path_get_point: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "path_point");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%lld", (long long)a1);
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a2) memcpy(a2, blob + used, sizeof *a2);
        used += sizeof *a2;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_path_get_point_count(uint64_t a0, uint32_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_path_get_point_count");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_path_get_point_count: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "path_point_count");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_physics_world_contains_sleep_reason_dictionary_code(int32_t a0, int32_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_physics_world_get_active_island_count(void)
{
    RBFX_LOCK();
    return RBFX_OK;
}

RBFX_API int32_t rbfx_physics_world_get_body_count(void)
{
    RBFX_LOCK();
    return RBFX_OK;
}

RBFX_API int32_t rbfx_physics_world_get_body_count_in_island(uint64_t a0, uint32_t a1, uint32_t *a2)
{
    RBFX_LOCK();
    if (a2) memset(a2, 0, sizeof *a2);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_physics_world_get_body_count_in_island");
    if (rc != RBFX_OK) return rc;
    if (!a2) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_physics_world_get_body_count_in_island: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "physics_world_body_count_in_island");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%lld", (long long)a1);
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a2) memcpy(a2, blob + used, sizeof *a2);
        used += sizeof *a2;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_physics_world_get_body_handle_by_island_and_index(uint64_t a0, uint32_t a1, uint32_t a2, uint64_t *a3)
{
    RBFX_LOCK();
    if (a3) memset(a3, 0, sizeof *a3);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_physics_world_get_body_handle_by_island_and_index");
    if (rc != RBFX_OK) return rc;
    if (!a3) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_physics_world_get_body_handle_by_island_and_index: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "physics_world_body_handle_by_island_and_index");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%lld", (long long)a1);
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%lld", (long long)a2);
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a3) memcpy(a3, blob + used, sizeof *a3);
        used += sizeof *a3;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_physics_world_get_broadphase_type(int32_t *a0)
{
    RBFX_LOCK();
    if (a0) memset(a0, 0, sizeof *a0);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_physics_world_get_collision_callback_mode_counts(int32_t *a0, int32_t *a1, int32_t *a2)
{
    RBFX_LOCK();
    if (a0) memset(a0, 0, sizeof *a0);
    if (a1) memset(a1, 0, sizeof *a1);
    if (a2) memset(a2, 0, sizeof *a2);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_physics_world_get_collision_filter_override_counts(int32_t *a0, int32_t *a1)
{
    RBFX_LOCK();
    if (a0) memset(a0, 0, sizeof *a0);
    if (a1) memset(a1, 0, sizeof *a1);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_physics_world_get_constraint_applied_impulse_by_index(int32_t a0, float *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_physics_world_get_constraint_body_handles_by_index(int32_t a0, uint64_t *a1, uint64_t *a2)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    if (a2) memset(a2, 0, sizeof *a2);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_physics_world_get_constraint_count(void)
{
    RBFX_LOCK();
    return RBFX_OK;
}

RBFX_API int32_t rbfx_physics_world_get_constraint_count_in_island(uint64_t a0, uint32_t a1, uint32_t *a2)
{
    RBFX_LOCK();
    if (a2) memset(a2, 0, sizeof *a2);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_physics_world_get_constraint_count_in_island");
    if (rc != RBFX_OK) return rc;
    if (!a2) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_physics_world_get_constraint_count_in_island: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "physics_world_constraint_count_in_island");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%lld", (long long)a1);
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a2) memcpy(a2, blob + used, sizeof *a2);
        used += sizeof *a2;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_physics_world_get_constraint_disable_collision_by_index(int32_t a0, int32_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_physics_world_get_constraint_enabled_by_index(int32_t a0, int32_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_physics_world_get_constraint_snapshot_batch(RbfxPhysicsConstraintSnapshotNative *a0, uint32_t a1, uint32_t *a2)
{
    RBFX_LOCK();
    if (a2) memset(a2, 0, sizeof *a2);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_physics_world_get_constraint_snapshot_batch(RbfxPhysicsConstraintSnapshotNative *a0, uint32_t a1, uint32_t *a2);

RBFX_API int32_t rbfx_physics_world_get_constraint_snapshot_batch_raw(RbfxPhysicsConstraintSnapshotNative *a0, uint32_t a1, void *a2)
{
    return rbfx_physics_world_get_constraint_snapshot_batch(a0, a1, (uint32_t *)a2);
}

RBFX_API int32_t rbfx_physics_world_get_constraint_snapshot_by_index(uint32_t a0, RbfxPhysicsConstraintSnapshotNative *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_physics_world_get_constraint_snapshot_by_index(uint32_t a0, RbfxPhysicsConstraintSnapshotNative *a1);

RBFX_API int32_t rbfx_physics_world_get_constraint_snapshot_by_index_raw(uint32_t a0, void *a1)
{
    return rbfx_physics_world_get_constraint_snapshot_by_index(a0, (RbfxPhysicsConstraintSnapshotNative *)a1);
}

RBFX_API int32_t rbfx_physics_world_get_constraint_type_by_index(int32_t a0, int32_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_physics_world_get_contact_count_in_island(uint64_t a0, uint32_t a1, uint32_t *a2)
{
    RBFX_LOCK();
    if (a2) memset(a2, 0, sizeof *a2);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_physics_world_get_contact_count_in_island");
    if (rc != RBFX_OK) return rc;
    if (!a2) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_physics_world_get_contact_count_in_island: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "physics_world_contact_count_in_island");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%lld", (long long)a1);
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a2) memcpy(a2, blob + used, sizeof *a2);
        used += sizeof *a2;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_physics_world_get_contact_manifold_count(void)
{
    RBFX_LOCK();
    return RBFX_OK;
}

RBFX_API int32_t rbfx_physics_world_get_contact_manifold_diagnostics(int32_t *a0, int32_t *a1)
{
    RBFX_LOCK();
    if (a0) memset(a0, 0, sizeof *a0);
    if (a1) memset(a1, 0, sizeof *a1);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_physics_world_get_contact_pair_by_index(int32_t a0, uint64_t *a1, uint64_t *a2, int32_t *a3)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    if (a2) memset(a2, 0, sizeof *a2);
    if (a3) memset(a3, 0, sizeof *a3);
    return 1;
}

RBFX_API int32_t rbfx_physics_world_get_contact_point_diagnostics(int32_t *a0, int32_t *a1)
{
    RBFX_LOCK();
    if (a0) memset(a0, 0, sizeof *a0);
    if (a1) memset(a1, 0, sizeof *a1);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_physics_world_get_debug_draw_enabled(int32_t *a0)
{
    RBFX_LOCK();
    if (a0) memset(a0, 0, sizeof *a0);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_physics_world_get_fps(int32_t *a0)
{
    RBFX_LOCK();
    if (a0) memset(a0, 0, sizeof *a0);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_physics_world_get_gravity(RbfxVector3 *a0)
{
    RBFX_LOCK();
    if (a0) memset(a0, 0, sizeof *a0);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_physics_world_get_internal_edge(int32_t *a0)
{
    RBFX_LOCK();
    if (a0) memset(a0, 0, sizeof *a0);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_physics_world_get_interpolation(int32_t *a0)
{
    RBFX_LOCK();
    if (a0) memset(a0, 0, sizeof *a0);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_physics_world_get_is_simulating(int32_t *a0)
{
    RBFX_LOCK();
    if (a0) memset(a0, 0, sizeof *a0);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_physics_world_get_island_by_body_handle(uint64_t a0, uint64_t a1, uint32_t *a2)
{
    RBFX_LOCK();
    if (a2) memset(a2, 0, sizeof *a2);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_physics_world_get_island_by_body_handle");
    if (rc != RBFX_OK) return rc;
    if (!a2) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_physics_world_get_island_by_body_handle: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "physics_world_island_by_body_handle");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%lld", (long long)a1);
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a2) memcpy(a2, blob + used, sizeof *a2);
        used += sizeof *a2;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_physics_world_get_island_count(uint64_t a0, uint32_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_physics_world_get_island_count");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_physics_world_get_island_count: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "physics_world_island_count");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_physics_world_get_max_sub_steps(int32_t *a0)
{
    RBFX_LOCK();
    if (a0) memset(a0, 0, sizeof *a0);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_physics_world_get_num_iterations(int32_t *a0)
{
    RBFX_LOCK();
    if (a0) memset(a0, 0, sizeof *a0);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_physics_world_get_profile_target_fps(int32_t *a0)
{
    RBFX_LOCK();
    if (a0) memset(a0, 0, sizeof *a0);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_physics_world_get_profile_target_simulation_step(float *a0)
{
    RBFX_LOCK();
    if (a0) memset(a0, 0, sizeof *a0);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_physics_world_get_simulation_step(float *a0)
{
    RBFX_LOCK();
    if (a0) memset(a0, 0, sizeof *a0);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_physics_world_get_sleep_aggregate_reset_generation(int32_t *a0, int32_t *a1, int32_t *a2)
{
    RBFX_LOCK();
    if (a0) memset(a0, 0, sizeof *a0);
    if (a1) memset(a1, 0, sizeof *a1);
    if (a2) memset(a2, 0, sizeof *a2);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_physics_world_get_sleep_aggregate_reset_snapshot_counts(int32_t *a0, int32_t *a1, int32_t *a2, int32_t *a3)
{
    RBFX_LOCK();
    if (a0) memset(a0, 0, sizeof *a0);
    if (a1) memset(a1, 0, sizeof *a1);
    if (a2) memset(a2, 0, sizeof *a2);
    if (a3) memset(a3, 0, sizeof *a3);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_physics_world_get_sleep_aggregate_reset_snapshot_flags(int32_t *a0, int32_t *a1, int32_t *a2, int32_t *a3)
{
    RBFX_LOCK();
    if (a0) memset(a0, 0, sizeof *a0);
    if (a1) memset(a1, 0, sizeof *a1);
    if (a2) memset(a2, 0, sizeof *a2);
    if (a3) memset(a3, 0, sizeof *a3);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_physics_world_get_sleep_body_aggregate_diagnostics(int32_t *a0, int32_t *a1)
{
    RBFX_LOCK();
    if (a0) memset(a0, 0, sizeof *a0);
    if (a1) memset(a1, 0, sizeof *a1);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_physics_world_get_sleep_reason_dictionary_entry_code_at(int32_t a0, int32_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_physics_world_get_sleep_reason_dictionary_entry_count(int32_t *a0)
{
    RBFX_LOCK();
    if (a0) memset(a0, 0, sizeof *a0);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_physics_world_get_sleep_reason_dictionary_entry_index_by_code(int32_t a0, int32_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_physics_world_get_sleep_reason_dictionary_entry_kind_at(int32_t a0, int32_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_physics_world_get_sleep_reason_dictionary_entry_kind_by_code(int32_t a0, int32_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_physics_world_get_sleep_reason_dictionary_entry_name_at(int32_t a0, void *a1, uint32_t a2, uint32_t *a3)
{
    RBFX_LOCK();
    if (a3) memset(a3, 0, sizeof *a3);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_physics_world_get_sleep_reason_dictionary_entry_name_by_code(int32_t a0, void *a1, int32_t a2, int32_t *a3)
{
    RBFX_LOCK();
    if (a3) memset(a3, 0, sizeof *a3);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_physics_world_get_sleep_states_aggregate(int32_t *a0, int32_t *a1, int32_t *a2)
{
    RBFX_LOCK();
    if (a0) memset(a0, 0, sizeof *a0);
    if (a1) memset(a1, 0, sizeof *a1);
    if (a2) memset(a2, 0, sizeof *a2);
    return 1;
}

RBFX_API int32_t rbfx_physics_world_get_sleep_transition_aggregate_diagnostics(int32_t *a0, int32_t *a1)
{
    RBFX_LOCK();
    if (a0) memset(a0, 0, sizeof *a0);
    if (a1) memset(a1, 0, sizeof *a1);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_physics_world_get_sleeping_bodies_count(void)
{
    RBFX_LOCK();
    return RBFX_OK;
}

RBFX_API int32_t rbfx_physics_world_get_split_impulse(int32_t *a0)
{
    RBFX_LOCK();
    if (a0) memset(a0, 0, sizeof *a0);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_physics_world_get_throttle_diagnostics(int32_t *a0, int32_t *a1)
{
    RBFX_LOCK();
    if (a0) memset(a0, 0, sizeof *a0);
    if (a1) memset(a1, 0, sizeof *a1);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_physics_world_get_time_scale_diagnostics(float *a0)
{
    RBFX_LOCK();
    if (a0) memset(a0, 0, sizeof *a0);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_physics_world_get_time_step_profile(int32_t *a0)
{
    RBFX_LOCK();
    if (a0) memset(a0, 0, sizeof *a0);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_physics_world_get_update_enabled(int32_t *a0)
{
    RBFX_LOCK();
    if (a0) memset(a0, 0, sizeof *a0);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_physics_world_query_contact_points_by_shape(uint64_t a0, int32_t a1, void *a2)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_physics_world_query_contact_points_by_shape");
    if (rc != RBFX_OK) return rc;
    return RBFX_OK;
}

RBFX_API int32_t rbfx_physics_world_reset_sleep_aggregate_diagnostics(void)
{
    RBFX_LOCK();
    return RBFX_OK;
}

RBFX_API int32_t rbfx_physics_world_reset_sleep_body_aggregate_diagnostics(void)
{
    RBFX_LOCK();
    return RBFX_OK;
}

RBFX_API int32_t rbfx_physics_world_reset_sleep_diagnostics_with_snapshot(uint32_t *a0, int32_t *a1)
{
    RBFX_LOCK();
    if (a0) memset(a0, 0, sizeof *a0);
    if (a1) memset(a1, 0, sizeof *a1);
    return 1;
}

RBFX_API int32_t rbfx_physics_world_reset_sleep_transition_aggregate_diagnostics(void)
{
    RBFX_LOCK();
    return RBFX_OK;
}

RBFX_API int32_t rbfx_physics_world_set_fps(int32_t a0)
{
    RBFX_LOCK();
    return RBFX_OK;
}

RBFX_API int32_t rbfx_physics_world_set_gravity(RbfxVector3 a0)
{
    RBFX_LOCK();
    return RBFX_OK;
}

RBFX_API int32_t rbfx_physics_world_set_interpolation(int32_t a0)
{
    RBFX_LOCK();
    return RBFX_OK;
}

RBFX_API int32_t rbfx_physics_world_set_max_sub_steps(int32_t a0)
{
    RBFX_LOCK();
    return RBFX_OK;
}

RBFX_API int32_t rbfx_physics_world_set_num_iterations(int32_t a0)
{
    RBFX_LOCK();
    return RBFX_OK;
}

RBFX_API int32_t rbfx_physics_world_set_simulation_step(float a0)
{
    RBFX_LOCK();
    return RBFX_OK;
}

RBFX_API int32_t rbfx_physics_world_set_split_impulse(int32_t a0)
{
    RBFX_LOCK();
    return RBFX_OK;
}

RBFX_API int32_t rbfx_physics_world_set_time_step_profile(int32_t a0)
{
    RBFX_LOCK();
    return RBFX_OK;
}

RBFX_API int32_t rbfx_physics_world_set_update_enabled(int32_t a0)
{
    RBFX_LOCK();
    return RBFX_OK;
}

RBFX_API int32_t rbfx_pointer_event(int32_t a0, int32_t a1, int32_t a2, float a3, float a4, float a5, float a6, uint32_t a7, float a8)
{
    RBFX_LOCK();
    return RBFX_OK;
}

RBFX_API int32_t rbfx_prefab_destroy_instance(uint64_t a0, int32_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_prefab_destroy_instance");
    if (rc != RBFX_OK) return rc;
    return RBFX_OK;
}

RBFX_API int32_t rbfx_prefab_get_instance_node_handle_by_index(uint64_t a0, uint32_t a1, uint64_t *a2)
{
    RBFX_LOCK();
    if (a2) memset(a2, 0, sizeof *a2);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_prefab_get_instance_node_handle_by_index");
    if (rc != RBFX_OK) return rc;
    if (!a2) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_prefab_get_instance_node_handle_by_index: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "prefab_instance_node_handle_by_index");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%lld", (long long)a1);
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a2) memcpy(a2, blob + used, sizeof *a2);
        used += sizeof *a2;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_prefab_get_instance_node_handle_by_index(uint64_t a0, uint32_t a1, uint64_t *a2);

RBFX_API int32_t rbfx_prefab_get_instance_node_handle_by_index_raw(uint64_t a0, uint32_t a1, void *a2)
{
    return rbfx_prefab_get_instance_node_handle_by_index(a0, a1, (uint64_t *)a2);
}

RBFX_API int32_t rbfx_prefab_get_instance_root_node(uint64_t a0, uint64_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_prefab_get_instance_root_node");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_prefab_get_instance_root_node: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "prefab_instance_root_node");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_prefab_get_live_instance_count(uint64_t a0, uint32_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_prefab_get_live_instance_count");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_prefab_get_live_instance_count: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "prefab_live_instance_count");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_prefab_get_live_instance_count(uint64_t a0, uint32_t *a1);

RBFX_API int32_t rbfx_prefab_get_live_instance_count_raw(uint64_t a0, void *a1)
{
    return rbfx_prefab_get_live_instance_count(a0, (uint32_t *)a1);
}

RBFX_API int32_t rbfx_prefab_get_resource_path(uint64_t a0, uint8_t *a1, uint32_t a2)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_prefab_get_resource_path");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "prefab_resource_path");
    (void)kn;
    char text[1024] = "";
    rbfx_stub_prop_get(a0, key, text, sizeof text - 1);
    return rbfx_stub_copy_string(text, (char *)a1, (uint32_t)a2, NULL);
}

RBFX_API int32_t rbfx_prefab_instance_detach_parent(uint64_t a0)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_prefab_instance_detach_parent");
    if (rc != RBFX_OK) return rc;
    return RBFX_OK;
}

RBFX_API int32_t rbfx_prefab_instance_find_node_by_name_at(uint64_t a0, const char *a1, uint32_t a2, uint64_t *a3)
{
    RBFX_LOCK();
    if (a3) memset(a3, 0, sizeof *a3);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_prefab_instance_find_node_by_name_at");
    if (rc != RBFX_OK) return rc;
    if (a3) *a3 = rbfx_stub_new_handle();
    return RBFX_OK;
}

RBFX_API int32_t rbfx_prefab_instance_find_node_count_by_name(uint64_t a0, const char *a1, uint32_t *a2)
{
    RBFX_LOCK();
    if (a2) memset(a2, 0, sizeof *a2);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_prefab_instance_find_node_count_by_name");
    if (rc != RBFX_OK) return rc;
    return RBFX_OK;
}

RBFX_API int32_t rbfx_prefab_instance_get_animation_controller_handle_by_index(uint64_t a0, uint32_t a1, uint64_t *a2)
{
    RBFX_LOCK();
    if (a2) memset(a2, 0, sizeof *a2);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_prefab_instance_get_animation_controller_handle_by_index");
    if (rc != RBFX_OK) return rc;
    if (!a2) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_prefab_instance_get_animation_controller_handle_by_index: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "prefab_instance_animation_controller_handle_by_index");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%lld", (long long)a1);
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a2) memcpy(a2, blob + used, sizeof *a2);
        used += sizeof *a2;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_prefab_instance_get_animation_controller_handle_by_index(uint64_t a0, uint32_t a1, uint64_t *a2);

RBFX_API int32_t rbfx_prefab_instance_get_animation_controller_handle_by_index_raw(uint64_t a0, uint32_t a1, void *a2)
{
    return rbfx_prefab_instance_get_animation_controller_handle_by_index(a0, a1, (uint64_t *)a2);
}

RBFX_API int32_t rbfx_prefab_instance_get_camera_count(uint64_t a0, uint32_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_prefab_instance_get_camera_count");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_prefab_instance_get_camera_count: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "prefab_instance_camera_count");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_prefab_instance_get_camera_handle_by_index(uint64_t a0, uint32_t a1, uint64_t *a2)
{
    RBFX_LOCK();
    if (a2) memset(a2, 0, sizeof *a2);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_prefab_instance_get_camera_handle_by_index");
    if (rc != RBFX_OK) return rc;
    if (!a2) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_prefab_instance_get_camera_handle_by_index: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "prefab_instance_camera_handle_by_index");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%lld", (long long)a1);
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a2) memcpy(a2, blob + used, sizeof *a2);
        used += sizeof *a2;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_prefab_instance_get_child_count(uint64_t a0, uint32_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_prefab_instance_get_child_count");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_prefab_instance_get_child_count: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "prefab_instance_child_count");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_prefab_instance_get_child_handle_by_index(uint64_t a0, uint32_t a1, uint64_t *a2)
{
    RBFX_LOCK();
    if (a2) memset(a2, 0, sizeof *a2);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_prefab_instance_get_child_handle_by_index");
    if (rc != RBFX_OK) return rc;
    if (!a2) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_prefab_instance_get_child_handle_by_index: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "prefab_instance_child_handle_by_index");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%lld", (long long)a1);
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a2) memcpy(a2, blob + used, sizeof *a2);
        used += sizeof *a2;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_prefab_instance_get_component_by_type_at(uint64_t a0, const char *a1, uint32_t a2, uint64_t *a3)
{
    RBFX_LOCK();
    if (a3) memset(a3, 0, sizeof *a3);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_prefab_instance_get_component_by_type_at");
    if (rc != RBFX_OK) return rc;
    if (!a3) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_prefab_instance_get_component_by_type_at: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "prefab_instance_component_by_type_at");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%s", a1 ? a1 : "");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%lld", (long long)a2);
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a3) memcpy(a3, blob + used, sizeof *a3);
        used += sizeof *a3;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_prefab_instance_get_component_by_type_at(uint64_t a0, const char *a1, uint32_t a2, uint64_t *a3);

RBFX_API int32_t rbfx_prefab_instance_get_component_by_type_at_raw(uint64_t a0, const char *a1, uint32_t a2, void *a3)
{
    return rbfx_prefab_instance_get_component_by_type_at(a0, a1, a2, (uint64_t *)a3);
}

RBFX_API int32_t rbfx_prefab_instance_get_component_count_by_type(uint64_t a0, const char *a1, uint32_t *a2)
{
    RBFX_LOCK();
    if (a2) memset(a2, 0, sizeof *a2);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_prefab_instance_get_component_count_by_type");
    if (rc != RBFX_OK) return rc;
    if (!a2) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_prefab_instance_get_component_count_by_type: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "prefab_instance_component_count_by_type");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%s", a1 ? a1 : "");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a2) memcpy(a2, blob + used, sizeof *a2);
        used += sizeof *a2;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_prefab_instance_get_component_count_by_type(uint64_t a0, const char *a1, uint32_t *a2);

RBFX_API int32_t rbfx_prefab_instance_get_component_count_by_type_raw(uint64_t a0, const char *a1, void *a2)
{
    return rbfx_prefab_instance_get_component_count_by_type(a0, a1, (uint32_t *)a2);
}

RBFX_API int32_t rbfx_prefab_instance_get_component_count_total(uint64_t a0, uint32_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_prefab_instance_get_component_count_total");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_prefab_instance_get_component_count_total: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "prefab_instance_component_count_total");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_prefab_instance_get_component_count_total(uint64_t a0, uint32_t *a1);

RBFX_API int32_t rbfx_prefab_instance_get_component_count_total_raw(uint64_t a0, void *a1)
{
    return rbfx_prefab_instance_get_component_count_total(a0, (uint32_t *)a1);
}

RBFX_API int32_t rbfx_prefab_instance_get_component_handles_by_type_batch(uint64_t a0, const char *a1, uint64_t *a2, uint32_t a3, uint32_t *a4)
{
    RBFX_LOCK();
    if (a4) memset(a4, 0, sizeof *a4);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_prefab_instance_get_component_handles_by_type_batch");
    if (rc != RBFX_OK) return rc;
    if (!a4) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_prefab_instance_get_component_handles_by_type_batch: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "prefab_instance_component_handles_by_type_batch");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%s", a1 ? a1 : "");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%lld", (long long)a3);
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a4) memcpy(a4, blob + used, sizeof *a4);
        used += sizeof *a4;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_prefab_instance_get_light_count(uint64_t a0, uint32_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_prefab_instance_get_light_count");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_prefab_instance_get_light_count: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "prefab_instance_light_count");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_prefab_instance_get_light_count(uint64_t a0, uint32_t *a1);

RBFX_API int32_t rbfx_prefab_instance_get_light_count_raw(uint64_t a0, void *a1)
{
    return rbfx_prefab_instance_get_light_count(a0, (uint32_t *)a1);
}

RBFX_API int32_t rbfx_prefab_instance_get_light_handle_by_index(uint64_t a0, uint32_t a1, uint64_t *a2)
{
    RBFX_LOCK();
    if (a2) memset(a2, 0, sizeof *a2);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_prefab_instance_get_light_handle_by_index");
    if (rc != RBFX_OK) return rc;
    if (!a2) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_prefab_instance_get_light_handle_by_index: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "prefab_instance_light_handle_by_index");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%lld", (long long)a1);
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a2) memcpy(a2, blob + used, sizeof *a2);
        used += sizeof *a2;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_prefab_instance_get_navigation_mesh_count(uint64_t a0, uint32_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_prefab_instance_get_navigation_mesh_count");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_prefab_instance_get_navigation_mesh_count: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "prefab_instance_navigation_mesh_count");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_prefab_instance_get_navigation_mesh_handle_by_index(uint64_t a0, uint32_t a1, uint64_t *a2)
{
    RBFX_LOCK();
    if (a2) memset(a2, 0, sizeof *a2);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_prefab_instance_get_navigation_mesh_handle_by_index");
    if (rc != RBFX_OK) return rc;
    if (!a2) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_prefab_instance_get_navigation_mesh_handle_by_index: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "prefab_instance_navigation_mesh_handle_by_index");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%lld", (long long)a1);
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a2) memcpy(a2, blob + used, sizeof *a2);
        used += sizeof *a2;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_prefab_instance_get_navigation_mesh_handle_by_index(uint64_t a0, uint32_t a1, uint64_t *a2);

RBFX_API int32_t rbfx_prefab_instance_get_navigation_mesh_handle_by_index_raw(uint64_t a0, uint32_t a1, void *a2)
{
    return rbfx_prefab_instance_get_navigation_mesh_handle_by_index(a0, a1, (uint64_t *)a2);
}

RBFX_API int32_t rbfx_prefab_instance_get_node_count(uint64_t a0, uint32_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_prefab_instance_get_node_count");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_prefab_instance_get_node_count: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "prefab_instance_node_count");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_prefab_instance_get_node_count(uint64_t a0, uint32_t *a1);

RBFX_API int32_t rbfx_prefab_instance_get_node_count_raw(uint64_t a0, void *a1)
{
    return rbfx_prefab_instance_get_node_count(a0, (uint32_t *)a1);
}

RBFX_API int32_t rbfx_prefab_instance_get_node_handles_batch(uint64_t a0, uint64_t *a1, uint32_t a2, uint32_t *a3)
{
    RBFX_LOCK();
    if (a3) memset(a3, 0, sizeof *a3);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_prefab_instance_get_node_handles_batch");
    if (rc != RBFX_OK) return rc;
    if (!a3) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_prefab_instance_get_node_handles_batch: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "prefab_instance_node_handles_batch");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%lld", (long long)a2);
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a3) memcpy(a3, blob + used, sizeof *a3);
        used += sizeof *a3;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_prefab_instance_get_parent(uint64_t a0, uint64_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_prefab_instance_get_parent");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_prefab_instance_get_parent: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "prefab_instance_parent");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_prefab_instance_get_parent(uint64_t a0, uint64_t *a1);

RBFX_API int32_t rbfx_prefab_instance_get_parent_raw(uint64_t a0, void *a1)
{
    return rbfx_prefab_instance_get_parent(a0, (uint64_t *)a1);
}

RBFX_API int32_t rbfx_prefab_instance_get_rigidbody_count(uint64_t a0, uint32_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_prefab_instance_get_rigidbody_count");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_prefab_instance_get_rigidbody_count: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "prefab_instance_rigidbody_count");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_prefab_instance_get_rigidbody_handle_by_index(uint64_t a0, uint32_t a1, uint64_t *a2)
{
    RBFX_LOCK();
    if (a2) memset(a2, 0, sizeof *a2);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_prefab_instance_get_rigidbody_handle_by_index");
    if (rc != RBFX_OK) return rc;
    if (!a2) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_prefab_instance_get_rigidbody_handle_by_index: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "prefab_instance_rigidbody_handle_by_index");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%lld", (long long)a1);
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a2) memcpy(a2, blob + used, sizeof *a2);
        used += sizeof *a2;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_prefab_instance_get_sound_source_count(uint64_t a0, uint32_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_prefab_instance_get_sound_source_count");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_prefab_instance_get_sound_source_count: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "prefab_instance_sound_source_count");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_prefab_instance_get_sound_source_handle_by_index(uint64_t a0, uint32_t a1, uint64_t *a2)
{
    RBFX_LOCK();
    if (a2) memset(a2, 0, sizeof *a2);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_prefab_instance_get_sound_source_handle_by_index");
    if (rc != RBFX_OK) return rc;
    if (!a2) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_prefab_instance_get_sound_source_handle_by_index: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "prefab_instance_sound_source_handle_by_index");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%lld", (long long)a1);
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a2) memcpy(a2, blob + used, sizeof *a2);
        used += sizeof *a2;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_prefab_instance_get_sound_source_handle_by_index(uint64_t a0, uint32_t a1, uint64_t *a2);

RBFX_API int32_t rbfx_prefab_instance_get_sound_source_handle_by_index_raw(uint64_t a0, uint32_t a1, void *a2)
{
    return rbfx_prefab_instance_get_sound_source_handle_by_index(a0, a1, (uint64_t *)a2);
}

RBFX_API int32_t rbfx_prefab_instance_get_source_resource(uint64_t a0, uint64_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_prefab_instance_get_source_resource");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_prefab_instance_get_source_resource: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "prefab_instance_source_resource");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_prefab_instance_get_source_resource(uint64_t a0, uint64_t *a1);

RBFX_API int32_t rbfx_prefab_instance_get_source_resource_raw(uint64_t a0, void *a1)
{
    return rbfx_prefab_instance_get_source_resource(a0, (uint64_t *)a1);
}

RBFX_API int32_t rbfx_prefab_instance_get_state_snapshot(uint64_t a0, RbfxPrefabInstanceStateSnapshotNative *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_prefab_instance_get_state_snapshot");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_prefab_instance_get_state_snapshot: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "prefab_instance_state_snapshot");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_prefab_instance_get_static_model_count(uint64_t a0, uint32_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_prefab_instance_get_static_model_count");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_prefab_instance_get_static_model_count: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "prefab_instance_static_model_count");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_prefab_instance_get_static_model_count(uint64_t a0, uint32_t *a1);

RBFX_API int32_t rbfx_prefab_instance_get_static_model_count_raw(uint64_t a0, void *a1)
{
    return rbfx_prefab_instance_get_static_model_count(a0, (uint32_t *)a1);
}

RBFX_API int32_t rbfx_prefab_instance_get_static_model_handle_by_index(uint64_t a0, uint32_t a1, uint64_t *a2)
{
    RBFX_LOCK();
    if (a2) memset(a2, 0, sizeof *a2);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_prefab_instance_get_static_model_handle_by_index");
    if (rc != RBFX_OK) return rc;
    if (!a2) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_prefab_instance_get_static_model_handle_by_index: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "prefab_instance_static_model_handle_by_index");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%lld", (long long)a1);
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a2) memcpy(a2, blob + used, sizeof *a2);
        used += sizeof *a2;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_prefab_instance_get_static_model_handle_by_index(uint64_t a0, uint32_t a1, uint64_t *a2);

RBFX_API int32_t rbfx_prefab_instance_get_static_model_handle_by_index_raw(uint64_t a0, uint32_t a1, void *a2)
{
    return rbfx_prefab_instance_get_static_model_handle_by_index(a0, a1, (uint64_t *)a2);
}

RBFX_API int32_t rbfx_prefab_instance_is_alive(uint64_t a0, uint8_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_prefab_instance_is_alive");
    if (rc != RBFX_OK) return rc;
    return RBFX_OK;
}

RBFX_API int32_t rbfx_prefab_instance_set_parent(uint64_t a0, uint64_t a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_prefab_instance_set_parent");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "prefab_instance_parent");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_prefab_instantiate(uint64_t a0, uint64_t a1, void *a2, void *a3, void *a4, uint64_t *a5, int32_t *a6)
{
    RBFX_LOCK();
    if (a5) memset(a5, 0, sizeof *a5);
    if (a6) memset(a6, 0, sizeof *a6);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_prefab_instantiate");
    if (rc != RBFX_OK) return rc;
    if (a5) *a5 = rbfx_stub_new_handle();
    return RBFX_OK;
}

RBFX_API int32_t rbfx_prefab_load(const char *a0, uint64_t *a1, int32_t *a2)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    if (a2) memset(a2, 0, sizeof *a2);
    if (a1) *a1 = rbfx_stub_new_handle();
    return RBFX_OK;
}

RBFX_API int32_t rbfx_prefab_release(uint64_t a0, int32_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_prefab_release");
    if (rc != RBFX_OK) return rc;
    return RBFX_OK;
}

RBFX_API int32_t rbfx_prefab_resource_get_component_count_total(uint64_t a0, uint32_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_prefab_resource_get_component_count_total");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_prefab_resource_get_component_count_total: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "prefab_resource_component_count_total");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_prefab_resource_get_node_count(uint64_t a0, uint32_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_prefab_resource_get_node_count");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_prefab_resource_get_node_count: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "prefab_resource_node_count");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_prefab_resource_get_state_snapshot(uint64_t a0, RbfxPrefabResourceStateSnapshotNative *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_prefab_resource_get_state_snapshot");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_prefab_resource_get_state_snapshot: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "prefab_resource_state_snapshot");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rebind_external_view(uint64_t a0, RbfxExternalViewDesc *a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rebind_external_view");
    if (rc != RBFX_OK) return rc;
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigid_body_apply_impulse(uint64_t a0, RbfxVector3 a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigid_body_apply_impulse");
    if (rc != RBFX_OK) return rc;
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigid_body_get_linear_velocity(uint64_t a0, RbfxVector3 *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigid_body_get_linear_velocity");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigid_body_get_linear_velocity: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigid_body_linear_velocity");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigid_body_set_linear_velocity(uint64_t a0, RbfxVector3 a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigid_body_set_linear_velocity");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigid_body_linear_velocity");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigid_body_set_mass(uint64_t a0, float a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigid_body_set_mass");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigid_body_mass");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_activate(uint64_t a0)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_activate");
    if (rc != RBFX_OK) return rc;
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_add_shape(uint64_t a0, uint64_t a1)
{
    RBFX_LOCK();
    if (rbfx_stub_handle_ok(a0, "rbfx_rigidbody_add_shape") != RBFX_OK) return 0;
    return 1;
}

RBFX_API int32_t rbfx_rigidbody_apply_force(uint64_t a0, RbfxVector3 a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_apply_force");
    if (rc != RBFX_OK) return rc;
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_apply_impulse(uint64_t a0, RbfxVector3 a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_apply_impulse");
    if (rc != RBFX_OK) return rc;
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_apply_torque(uint64_t a0, RbfxVector3 a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_apply_torque");
    if (rc != RBFX_OK) return rc;
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_apply_torque_impulse(uint64_t a0, RbfxVector3 a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_apply_torque_impulse");
    if (rc != RBFX_OK) return rc;
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_contact_event_history_get_capacity(uint64_t a0, int32_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_contact_event_history_get_capacity");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_contact_event_history_get_capacity: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_contact_event_history_capacity");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_contact_event_history_get_count(uint64_t a0, int32_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_contact_event_history_get_count");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_contact_event_history_get_count: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_contact_event_history_count");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_contact_event_history_get_item_by_index(uint64_t a0, int32_t a1, RbfxContactEventHistoryItemNative *a2)
{
    RBFX_LOCK();
    if (a2) memset(a2, 0, sizeof *a2);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_contact_event_history_get_item_by_index");
    if (rc != RBFX_OK) return rc;
    if (!a2) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_contact_event_history_get_item_by_index: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_contact_event_history_item_by_index");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%lld", (long long)a1);
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a2) memcpy(a2, blob + used, sizeof *a2);
        used += sizeof *a2;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_contact_event_history_set_capacity(uint64_t a0, int32_t a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_contact_event_history_set_capacity");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_contact_event_history_capacity");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_contact_event_snapshot_capture(uint64_t a0)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_contact_event_snapshot_capture");
    if (rc != RBFX_OK) return rc;
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_contact_event_snapshot_get_count(uint64_t a0, int32_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_contact_event_snapshot_get_count");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_contact_event_snapshot_get_count: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_contact_event_snapshot_count");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_contact_event_snapshot_get_item_by_index(uint64_t a0, int32_t a1, int32_t *a2, uint64_t *a3, float *a4, float *a5, float *a6, float *a7, float *a8, float *a9, float *a10)
{
    RBFX_LOCK();
    if (a2) memset(a2, 0, sizeof *a2);
    if (a3) memset(a3, 0, sizeof *a3);
    if (a4) memset(a4, 0, sizeof *a4);
    if (a5) memset(a5, 0, sizeof *a5);
    if (a6) memset(a6, 0, sizeof *a6);
    if (a7) memset(a7, 0, sizeof *a7);
    if (a8) memset(a8, 0, sizeof *a8);
    if (a9) memset(a9, 0, sizeof *a9);
    if (a10) memset(a10, 0, sizeof *a10);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_contact_event_snapshot_get_item_by_index");
    if (rc != RBFX_OK) return rc;
    if (!a2) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_contact_event_snapshot_get_item_by_index: output pointer is null");
    if (!a3) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_contact_event_snapshot_get_item_by_index: output pointer is null");
    if (!a4) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_contact_event_snapshot_get_item_by_index: output pointer is null");
    if (!a5) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_contact_event_snapshot_get_item_by_index: output pointer is null");
    if (!a6) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_contact_event_snapshot_get_item_by_index: output pointer is null");
    if (!a7) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_contact_event_snapshot_get_item_by_index: output pointer is null");
    if (!a8) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_contact_event_snapshot_get_item_by_index: output pointer is null");
    if (!a9) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_contact_event_snapshot_get_item_by_index: output pointer is null");
    if (!a10) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_contact_event_snapshot_get_item_by_index: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_contact_event_snapshot_item_by_index");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%lld", (long long)a1);
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a2) memcpy(a2, blob + used, sizeof *a2);
        used += sizeof *a2;
        if (a3) memcpy(a3, blob + used, sizeof *a3);
        used += sizeof *a3;
        if (a4) memcpy(a4, blob + used, sizeof *a4);
        used += sizeof *a4;
        if (a5) memcpy(a5, blob + used, sizeof *a5);
        used += sizeof *a5;
        if (a6) memcpy(a6, blob + used, sizeof *a6);
        used += sizeof *a6;
        if (a7) memcpy(a7, blob + used, sizeof *a7);
        used += sizeof *a7;
        if (a8) memcpy(a8, blob + used, sizeof *a8);
        used += sizeof *a8;
        if (a9) memcpy(a9, blob + used, sizeof *a9);
        used += sizeof *a9;
        if (a10) memcpy(a10, blob + used, sizeof *a10);
        used += sizeof *a10;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_contact_event_stats_get_count_by_kind(uint64_t a0, int32_t a1, int32_t *a2)
{
    RBFX_LOCK();
    if (a2) memset(a2, 0, sizeof *a2);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_contact_event_stats_get_count_by_kind");
    if (rc != RBFX_OK) return rc;
    if (!a2) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_contact_event_stats_get_count_by_kind: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_contact_event_stats_count_by_kind");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%lld", (long long)a1);
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a2) memcpy(a2, blob + used, sizeof *a2);
        used += sizeof *a2;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_contact_event_stats_get_total_count(uint64_t a0, int32_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_contact_event_stats_get_total_count");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_contact_event_stats_get_total_count: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_contact_event_stats_total_count");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_contact_event_stats_reset(uint64_t a0)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_contact_event_stats_reset");
    if (rc != RBFX_OK) return rc;
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_create_box(uint64_t a0, float a1, RbfxVector3 a2, int32_t a3, uint64_t *a4)
{
    RBFX_LOCK();
    if (a4) memset(a4, 0, sizeof *a4);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_create_box");
    if (rc != RBFX_OK) return rc;
    if (a4) *a4 = rbfx_stub_new_handle();
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_destroy(uint64_t a0)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_destroy");
    if (rc != RBFX_OK) return rc;
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_get_active(uint64_t a0, int32_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_get_active");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_get_active: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_active");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_get_angular_damping(uint64_t a0, float *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_get_angular_damping");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_get_angular_damping: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_angular_damping");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_get_angular_factor(uint64_t a0, RbfxVector3 *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_get_angular_factor");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_get_angular_factor: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_angular_factor");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_get_angular_rest_threshold(uint64_t a0, float *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_get_angular_rest_threshold");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_get_angular_rest_threshold: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_angular_rest_threshold");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_get_angular_velocity(uint64_t a0, RbfxVector3 *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_get_angular_velocity");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_get_angular_velocity: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_angular_velocity");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_get_anisotropic_friction(uint64_t a0, RbfxVector3 *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_get_anisotropic_friction");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_get_anisotropic_friction: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_anisotropic_friction");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_get_ccd_enabled_mode(uint64_t a0, int32_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_get_ccd_enabled_mode");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_get_ccd_enabled_mode: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_ccd_enabled_mode");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_get_ccd_enabled_reason_code(uint64_t a0, int32_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_get_ccd_enabled_reason_code");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_get_ccd_enabled_reason_code: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_ccd_enabled_reason_code");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_get_ccd_motion_threshold(uint64_t a0, float *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_get_ccd_motion_threshold");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_get_ccd_motion_threshold: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_ccd_motion_threshold");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_get_ccd_radius(uint64_t a0, float *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_get_ccd_radius");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_get_ccd_radius: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_ccd_radius");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_get_collision_event_mode(uint64_t a0, int32_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_get_collision_event_mode");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_get_collision_event_mode: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_collision_event_mode");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_get_collision_layer(uint64_t a0, uint32_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_get_collision_layer");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_get_collision_layer: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_collision_layer");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_get_collision_mask(uint64_t a0, uint32_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_get_collision_mask");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_get_collision_mask: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_collision_mask");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_get_constraint_count(uint64_t a0, int32_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_get_constraint_count");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_get_constraint_count: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_constraint_count");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_get_constraint_enabled_by_slot(uint64_t a0, int32_t a1, int32_t *a2)
{
    RBFX_LOCK();
    if (a2) memset(a2, 0, sizeof *a2);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_get_constraint_enabled_by_slot");
    if (rc != RBFX_OK) return rc;
    if (!a2) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_get_constraint_enabled_by_slot: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_constraint_enabled_by_slot");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%lld", (long long)a1);
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a2) memcpy(a2, blob + used, sizeof *a2);
        used += sizeof *a2;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_get_constraint_index_in_world_by_slot(uint64_t a0, int32_t a1, int32_t *a2)
{
    RBFX_LOCK();
    if (a2) memset(a2, 0, sizeof *a2);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_get_constraint_index_in_world_by_slot");
    if (rc != RBFX_OK) return rc;
    if (!a2) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_get_constraint_index_in_world_by_slot: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_constraint_index_in_world_by_slot");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%lld", (long long)a1);
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a2) memcpy(a2, blob + used, sizeof *a2);
        used += sizeof *a2;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_get_constraint_other_body_handle_by_slot(uint64_t a0, int32_t a1, uint64_t *a2)
{
    RBFX_LOCK();
    if (a2) memset(a2, 0, sizeof *a2);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_get_constraint_other_body_handle_by_slot");
    if (rc != RBFX_OK) return rc;
    if (!a2) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_get_constraint_other_body_handle_by_slot: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_constraint_other_body_handle_by_slot");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%lld", (long long)a1);
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a2) memcpy(a2, blob + used, sizeof *a2);
        used += sizeof *a2;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_get_constraint_type_by_slot(uint64_t a0, int32_t a1, int32_t *a2)
{
    RBFX_LOCK();
    if (a2) memset(a2, 0, sizeof *a2);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_get_constraint_type_by_slot");
    if (rc != RBFX_OK) return rc;
    if (!a2) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_get_constraint_type_by_slot: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_constraint_type_by_slot");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%lld", (long long)a1);
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a2) memcpy(a2, blob + used, sizeof *a2);
        used += sizeof *a2;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_get_contact_count(uint64_t a0)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_get_contact_count");
    if (rc != RBFX_OK) return rc;
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_get_contact_damping(uint64_t a0, float *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_get_contact_damping");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_get_contact_damping: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_contact_damping");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_get_contact_event_mode(uint64_t a0)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_get_contact_event_mode");
    if (rc != RBFX_OK) return rc;
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_get_contact_impulse_by_index(uint64_t a0, int32_t a1, float *a2)
{
    RBFX_LOCK();
    if (a2) memset(a2, 0, sizeof *a2);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_get_contact_impulse_by_index");
    if (rc != RBFX_OK) return rc;
    if (!a2) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_get_contact_impulse_by_index: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_contact_impulse_by_index");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%lld", (long long)a1);
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a2) memcpy(a2, blob + used, sizeof *a2);
        used += sizeof *a2;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_get_contact_normal_by_index(uint64_t a0, int32_t a1, float *a2, float *a3, float *a4)
{
    RBFX_LOCK();
    if (a2) memset(a2, 0, sizeof *a2);
    if (a3) memset(a3, 0, sizeof *a3);
    if (a4) memset(a4, 0, sizeof *a4);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_get_contact_normal_by_index");
    if (rc != RBFX_OK) return rc;
    if (!a2) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_get_contact_normal_by_index: output pointer is null");
    if (!a3) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_get_contact_normal_by_index: output pointer is null");
    if (!a4) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_get_contact_normal_by_index: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_contact_normal_by_index");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%lld", (long long)a1);
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a2) memcpy(a2, blob + used, sizeof *a2);
        used += sizeof *a2;
        if (a3) memcpy(a3, blob + used, sizeof *a3);
        used += sizeof *a3;
        if (a4) memcpy(a4, blob + used, sizeof *a4);
        used += sizeof *a4;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_get_contact_point_by_index(uint64_t a0, int32_t a1, float *a2, float *a3, float *a4)
{
    RBFX_LOCK();
    if (a2) memset(a2, 0, sizeof *a2);
    if (a3) memset(a3, 0, sizeof *a3);
    if (a4) memset(a4, 0, sizeof *a4);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_get_contact_point_by_index");
    if (rc != RBFX_OK) return rc;
    if (!a2) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_get_contact_point_by_index: output pointer is null");
    if (!a3) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_get_contact_point_by_index: output pointer is null");
    if (!a4) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_get_contact_point_by_index: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_contact_point_by_index");
    kn += snprintf(key + kn, sizeof key - (size_t)kn, "|%lld", (long long)a1);
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a2) memcpy(a2, blob + used, sizeof *a2);
        used += sizeof *a2;
        if (a3) memcpy(a3, blob + used, sizeof *a3);
        used += sizeof *a3;
        if (a4) memcpy(a4, blob + used, sizeof *a4);
        used += sizeof *a4;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_get_contact_processing_threshold(uint64_t a0, float *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_get_contact_processing_threshold");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_get_contact_processing_threshold: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_contact_processing_threshold");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_get_contact_stiffness(uint64_t a0, float *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_get_contact_stiffness");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_get_contact_stiffness: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_contact_stiffness");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_get_deactivation_time(uint64_t a0, float *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_get_deactivation_time");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_get_deactivation_time: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_deactivation_time");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_get_friction(uint64_t a0, float *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_get_friction");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_get_friction: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_friction");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_get_gravity_override(uint64_t a0, RbfxVector3 *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_get_gravity_override");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_get_gravity_override: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_gravity_override");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_get_kinematic(uint64_t a0, int32_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_get_kinematic");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_get_kinematic: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_kinematic");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_get_last_contact_event_impulse(uint64_t a0, float *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_get_last_contact_event_impulse");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_get_last_contact_event_impulse: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_last_contact_event_impulse");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_get_last_contact_event_kind(uint64_t a0, int32_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_get_last_contact_event_kind");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_get_last_contact_event_kind: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_last_contact_event_kind");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_get_last_contact_event_normal(uint64_t a0, float *a1, float *a2, float *a3)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    if (a2) memset(a2, 0, sizeof *a2);
    if (a3) memset(a3, 0, sizeof *a3);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_get_last_contact_event_normal");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_get_last_contact_event_normal: output pointer is null");
    if (!a2) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_get_last_contact_event_normal: output pointer is null");
    if (!a3) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_get_last_contact_event_normal: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_last_contact_event_normal");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
        if (a2) memcpy(a2, blob + used, sizeof *a2);
        used += sizeof *a2;
        if (a3) memcpy(a3, blob + used, sizeof *a3);
        used += sizeof *a3;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_get_last_contact_event_other_body_handle(uint64_t a0, uint64_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_get_last_contact_event_other_body_handle");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_get_last_contact_event_other_body_handle: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_last_contact_event_other_body_handle");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_get_last_contact_event_point(uint64_t a0, float *a1, float *a2, float *a3)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    if (a2) memset(a2, 0, sizeof *a2);
    if (a3) memset(a3, 0, sizeof *a3);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_get_last_contact_event_point");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_get_last_contact_event_point: output pointer is null");
    if (!a2) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_get_last_contact_event_point: output pointer is null");
    if (!a3) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_get_last_contact_event_point: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_last_contact_event_point");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
        if (a2) memcpy(a2, blob + used, sizeof *a2);
        used += sizeof *a2;
        if (a3) memcpy(a3, blob + used, sizeof *a3);
        used += sizeof *a3;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_get_last_sleep_transition_reason(uint64_t a0, int32_t *a1, int32_t *a2)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    if (a2) memset(a2, 0, sizeof *a2);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_get_last_sleep_transition_reason");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_get_last_sleep_transition_reason: output pointer is null");
    if (!a2) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_get_last_sleep_transition_reason: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_last_sleep_transition_reason");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
        if (a2) memcpy(a2, blob + used, sizeof *a2);
        used += sizeof *a2;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_get_linear_damping(uint64_t a0, float *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_get_linear_damping");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_get_linear_damping: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_linear_damping");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_get_linear_factor(uint64_t a0, RbfxVector3 *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_get_linear_factor");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_get_linear_factor: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_linear_factor");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_get_linear_rest_threshold(uint64_t a0, float *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_get_linear_rest_threshold");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_get_linear_rest_threshold: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_linear_rest_threshold");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_get_linear_velocity(uint64_t a0, RbfxVector3 *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_get_linear_velocity");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_get_linear_velocity: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_linear_velocity");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_get_mass(uint64_t a0, float *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_get_mass");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_get_mass: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_mass");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_get_position(uint64_t a0, RbfxVector3 *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_get_position");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_get_position: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_position");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_get_restitution(uint64_t a0, float *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_get_restitution");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_get_restitution: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_restitution");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_get_rolling_friction(uint64_t a0, float *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_get_rolling_friction");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_get_rolling_friction: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_rolling_friction");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API RbfxQuaternion rbfx_rigidbody_get_rotation(uint64_t a0)
{
    RBFX_LOCK();
    RbfxQuaternion r;
    memset(&r, 0, sizeof r);
    rbfx_stub_prop_get(a0, "rigidbody_get_rotation", &r, sizeof r);
    return r;
}

RBFX_API int32_t rbfx_rigidbody_get_shapes(uint64_t a0, void *a1, int32_t a2)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_get_shapes");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_shapes");
    (void)kn;
    char text[1024] = "";
    rbfx_stub_prop_get(a0, key, text, sizeof text - 1);
    return rbfx_stub_copy_string(text, (char *)a1, (uint32_t)a2, NULL);
}

RBFX_API int32_t rbfx_rigidbody_get_sleep_diagnostics_reset_snapshot(uint64_t a0, int32_t *a1, int32_t *a2, int32_t *a3, int32_t *a4)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    if (a2) memset(a2, 0, sizeof *a2);
    if (a3) memset(a3, 0, sizeof *a3);
    if (a4) memset(a4, 0, sizeof *a4);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_get_sleep_diagnostics_reset_snapshot");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_get_sleep_diagnostics_reset_snapshot: output pointer is null");
    if (!a2) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_get_sleep_diagnostics_reset_snapshot: output pointer is null");
    if (!a3) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_get_sleep_diagnostics_reset_snapshot: output pointer is null");
    if (!a4) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_get_sleep_diagnostics_reset_snapshot: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_sleep_diagnostics_reset_snapshot");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
        if (a2) memcpy(a2, blob + used, sizeof *a2);
        used += sizeof *a2;
        if (a3) memcpy(a3, blob + used, sizeof *a3);
        used += sizeof *a3;
        if (a4) memcpy(a4, blob + used, sizeof *a4);
        used += sizeof *a4;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_get_sleep_diagnostics_reset_snapshot_meta(uint64_t a0, int32_t *a1, int32_t *a2, int32_t *a3, int32_t *a4)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    if (a2) memset(a2, 0, sizeof *a2);
    if (a3) memset(a3, 0, sizeof *a3);
    if (a4) memset(a4, 0, sizeof *a4);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_get_sleep_diagnostics_reset_snapshot_meta");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_get_sleep_diagnostics_reset_snapshot_meta: output pointer is null");
    if (!a2) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_get_sleep_diagnostics_reset_snapshot_meta: output pointer is null");
    if (!a3) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_get_sleep_diagnostics_reset_snapshot_meta: output pointer is null");
    if (!a4) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_get_sleep_diagnostics_reset_snapshot_meta: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_sleep_diagnostics_reset_snapshot_meta");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
        if (a2) memcpy(a2, blob + used, sizeof *a2);
        used += sizeof *a2;
        if (a3) memcpy(a3, blob + used, sizeof *a3);
        used += sizeof *a3;
        if (a4) memcpy(a4, blob + used, sizeof *a4);
        used += sizeof *a4;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_get_sleep_transition_diagnostics(uint64_t a0, int32_t *a1, int32_t *a2)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    if (a2) memset(a2, 0, sizeof *a2);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_get_sleep_transition_diagnostics");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_get_sleep_transition_diagnostics: output pointer is null");
    if (!a2) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_get_sleep_transition_diagnostics: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_sleep_transition_diagnostics");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
        if (a2) memcpy(a2, blob + used, sizeof *a2);
        used += sizeof *a2;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_get_spinning_friction(uint64_t a0, float *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_get_spinning_friction");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_get_spinning_friction: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_spinning_friction");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_get_trigger(uint64_t a0, int32_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_get_trigger");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_get_trigger: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_trigger");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_get_use_gravity(uint64_t a0, int32_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_get_use_gravity");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_rigidbody_get_use_gravity: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_use_gravity");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API RbfxVector3 rbfx_rigidbody_get_velocity_at_point(uint64_t a0, float a1, float a2, float a3)
{
    RBFX_LOCK();
    RbfxVector3 r;
    memset(&r, 0, sizeof r);
    rbfx_stub_prop_get(a0, "rigidbody_get_velocity_at_point", &r, sizeof r);
    return r;
}

RBFX_API int32_t rbfx_rigidbody_remove_shape(uint64_t a0, uint64_t a1)
{
    RBFX_LOCK();
    if (rbfx_stub_handle_ok(a0, "rbfx_rigidbody_remove_shape") != RBFX_OK) return 0;
    return 1;
}

RBFX_API int32_t rbfx_rigidbody_reset_forces(uint64_t a0)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_reset_forces");
    if (rc != RBFX_OK) return rc;
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_reset_last_sleep_transition_reason(uint64_t a0)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_reset_last_sleep_transition_reason");
    if (rc != RBFX_OK) return rc;
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_reset_sleep_transition_diagnostics(uint64_t a0)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_reset_sleep_transition_diagnostics");
    if (rc != RBFX_OK) return rc;
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_set_angular_damping(uint64_t a0, float a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_set_angular_damping");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_angular_damping");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_set_angular_factor(uint64_t a0, RbfxVector3 a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_set_angular_factor");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_angular_factor");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_set_angular_rest_threshold(uint64_t a0, float a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_set_angular_rest_threshold");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_angular_rest_threshold");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_set_angular_velocity(uint64_t a0, RbfxVector3 a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_set_angular_velocity");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_angular_velocity");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_set_anisotropic_friction(uint64_t a0, RbfxVector3 a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_set_anisotropic_friction");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_anisotropic_friction");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_set_ccd_enabled_mode(uint64_t a0, int32_t a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_set_ccd_enabled_mode");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_ccd_enabled_mode");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_set_ccd_enabled_reason_code(uint64_t a0, int32_t a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_set_ccd_enabled_reason_code");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_ccd_enabled_reason_code");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_set_ccd_motion_threshold(uint64_t a0, float a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_set_ccd_motion_threshold");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_ccd_motion_threshold");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_set_ccd_radius(uint64_t a0, float a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_set_ccd_radius");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_ccd_radius");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_set_collision_event_mode(uint64_t a0, int32_t a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_set_collision_event_mode");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_collision_event_mode");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_set_collision_layer(uint64_t a0, uint32_t a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_set_collision_layer");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_collision_layer");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_set_collision_mask(uint64_t a0, uint32_t a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_set_collision_mask");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_collision_mask");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_set_contact_damping(uint64_t a0, float a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_set_contact_damping");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_contact_damping");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_set_contact_event_mode(uint64_t a0, int32_t a1)
{
    RBFX_LOCK();
    if (rbfx_stub_handle_ok(a0, "rbfx_rigidbody_set_contact_event_mode") != RBFX_OK) return 0;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_contact_event_mode");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return 1;
}

RBFX_API int32_t rbfx_rigidbody_set_contact_processing_threshold(uint64_t a0, float a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_set_contact_processing_threshold");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_contact_processing_threshold");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_set_contact_stiffness(uint64_t a0, float a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_set_contact_stiffness");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_contact_stiffness");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_set_deactivation_time(uint64_t a0, float a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_set_deactivation_time");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_deactivation_time");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_set_friction(uint64_t a0, float a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_set_friction");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_friction");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_set_gravity_override(uint64_t a0, RbfxVector3 a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_set_gravity_override");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_gravity_override");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_set_kinematic(uint64_t a0, int32_t a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_set_kinematic");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_kinematic");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_set_linear_damping(uint64_t a0, float a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_set_linear_damping");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_linear_damping");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_set_linear_factor(uint64_t a0, RbfxVector3 a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_set_linear_factor");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_linear_factor");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_set_linear_rest_threshold(uint64_t a0, float a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_set_linear_rest_threshold");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_linear_rest_threshold");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_set_linear_velocity(uint64_t a0, RbfxVector3 a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_set_linear_velocity");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_linear_velocity");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_set_mass(uint64_t a0, float a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_set_mass");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_mass");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_set_restitution(uint64_t a0, float a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_set_restitution");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_restitution");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_set_rolling_friction(uint64_t a0, float a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_set_rolling_friction");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_rolling_friction");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_set_spinning_friction(uint64_t a0, float a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_set_spinning_friction");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_spinning_friction");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_set_trigger(uint64_t a0, int32_t a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_set_trigger");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_trigger");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_set_use_gravity(uint64_t a0, int32_t a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_rigidbody_set_use_gravity");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_use_gravity");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_rigidbody_shape_set_offset(uint64_t a0, uint64_t a1, float a2, float a3, float a4)
{
    RBFX_LOCK();
    if (rbfx_stub_handle_ok(a0, "rbfx_rigidbody_shape_set_offset") != RBFX_OK) return 0;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "rigidbody_shape_offset");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    memcpy(blob + used, &a2, sizeof a2);
    used += sizeof a2;
    memcpy(blob + used, &a3, sizeof a3);
    used += sizeof a3;
    memcpy(blob + used, &a4, sizeof a4);
    used += sizeof a4;
    rbfx_stub_prop_set(a0, key, blob, used);
    return 1;
}

RBFX_API int32_t rbfx_scene_clear_runtime(void)
{
    RBFX_LOCK();
    return RBFX_OK;
}

RBFX_API int32_t rbfx_scene_get_runtime_state_snapshot(uint64_t a0, RbfxSceneRuntimeStateSnapshotNative *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_scene_get_runtime_state_snapshot");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_scene_get_runtime_state_snapshot: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "scene_runtime_state_snapshot");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_scene_get_runtime_state_snapshot(uint64_t a0, RbfxSceneRuntimeStateSnapshotNative *a1);

RBFX_API int32_t rbfx_scene_get_runtime_state_snapshot_raw(uint64_t a0, void *a1)
{
    return rbfx_scene_get_runtime_state_snapshot(a0, (RbfxSceneRuntimeStateSnapshotNative *)a1);
}

RBFX_API int32_t rbfx_scene_get_stats_snapshot(uint64_t a0, uint32_t *a1, uint32_t *a2, uint32_t *a3, uint32_t *a4, uint32_t *a5, uint32_t *a6)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    if (a2) memset(a2, 0, sizeof *a2);
    if (a3) memset(a3, 0, sizeof *a3);
    if (a4) memset(a4, 0, sizeof *a4);
    if (a5) memset(a5, 0, sizeof *a5);
    if (a6) memset(a6, 0, sizeof *a6);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_scene_get_stats_snapshot");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_scene_get_stats_snapshot: output pointer is null");
    if (!a2) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_scene_get_stats_snapshot: output pointer is null");
    if (!a3) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_scene_get_stats_snapshot: output pointer is null");
    if (!a4) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_scene_get_stats_snapshot: output pointer is null");
    if (!a5) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_scene_get_stats_snapshot: output pointer is null");
    if (!a6) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_scene_get_stats_snapshot: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "scene_stats_snapshot");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
        if (a2) memcpy(a2, blob + used, sizeof *a2);
        used += sizeof *a2;
        if (a3) memcpy(a3, blob + used, sizeof *a3);
        used += sizeof *a3;
        if (a4) memcpy(a4, blob + used, sizeof *a4);
        used += sizeof *a4;
        if (a5) memcpy(a5, blob + used, sizeof *a5);
        used += sizeof *a5;
        if (a6) memcpy(a6, blob + used, sizeof *a6);
        used += sizeof *a6;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_scene_get_time_scale(float *a0)
{
    RBFX_LOCK();
    if (a0) memset(a0, 0, sizeof *a0);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_scene_get_update_enabled(int32_t *a0)
{
    RBFX_LOCK();
    if (a0) memset(a0, 0, sizeof *a0);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_scene_load_xml(const char *a0)
{
    RBFX_LOCK();
    return RBFX_OK;
}

RBFX_API int32_t rbfx_scene_raycast(RbfxVector3 a0, RbfxVector3 a1, float a2, uint64_t *a3, RbfxVector3 *a4, float *a5)
{
    RBFX_LOCK();
    if (a3) memset(a3, 0, sizeof *a3);
    if (a4) memset(a4, 0, sizeof *a4);
    if (a5) memset(a5, 0, sizeof *a5);
    if (a3) *a3 = rbfx_stub_new_handle();
    return RBFX_OK;
}

RBFX_API int32_t rbfx_scene_save_xml(const char *a0)
{
    RBFX_LOCK();
    return RBFX_OK;
}

RBFX_API int32_t rbfx_scene_set_time_scale(float a0)
{
    RBFX_LOCK();
    return RBFX_OK;
}

RBFX_API int32_t rbfx_scene_set_update_enabled(int32_t a0)
{
    RBFX_LOCK();
    return RBFX_OK;
}

RBFX_API int32_t rbfx_set_transparent_surface(int32_t a0, int32_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_sound_source_3d_get_attenuation(uint64_t a0, float *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_sound_source_3d_get_attenuation");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_sound_source_3d_get_attenuation: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "sound_source_3d_attenuation");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_sound_source_3d_get_far_distance(uint64_t a0, float *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_sound_source_3d_get_far_distance");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_sound_source_3d_get_far_distance: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "sound_source_3d_far_distance");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_sound_source_3d_get_inner_angle(uint64_t a0, float *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_sound_source_3d_get_inner_angle");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_sound_source_3d_get_inner_angle: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "sound_source_3d_inner_angle");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_sound_source_3d_get_near_distance(uint64_t a0, float *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_sound_source_3d_get_near_distance");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_sound_source_3d_get_near_distance: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "sound_source_3d_near_distance");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_sound_source_3d_get_outer_angle(uint64_t a0, float *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_sound_source_3d_get_outer_angle");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_sound_source_3d_get_outer_angle: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "sound_source_3d_outer_angle");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_sound_source_3d_get_rolloff_factor(uint64_t a0, float *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_sound_source_3d_get_rolloff_factor");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_sound_source_3d_get_rolloff_factor: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "sound_source_3d_rolloff_factor");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_sound_source_3d_set_far_distance(uint64_t a0, float a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_sound_source_3d_set_far_distance");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "sound_source_3d_far_distance");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_sound_source_3d_set_inner_angle(uint64_t a0, float a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_sound_source_3d_set_inner_angle");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "sound_source_3d_inner_angle");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_sound_source_3d_set_near_distance(uint64_t a0, float a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_sound_source_3d_set_near_distance");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "sound_source_3d_near_distance");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_sound_source_3d_set_outer_angle(uint64_t a0, float a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_sound_source_3d_set_outer_angle");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "sound_source_3d_outer_angle");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_sound_source_3d_set_rolloff_factor(uint64_t a0, float a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_sound_source_3d_set_rolloff_factor");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "sound_source_3d_rolloff_factor");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_sound_source_get_auto_remove_mode(uint64_t a0, int32_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_sound_source_get_auto_remove_mode");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_sound_source_get_auto_remove_mode: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "sound_source_auto_remove_mode");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_sound_source_get_frequency(uint64_t a0, float *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_sound_source_get_frequency");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_sound_source_get_frequency: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "sound_source_frequency");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_sound_source_get_gain(uint64_t a0, float *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_sound_source_get_gain");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_sound_source_get_gain: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "sound_source_gain");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_sound_source_get_panning(uint64_t a0, float *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_sound_source_get_panning");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_sound_source_get_panning: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "sound_source_panning");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_sound_source_get_playback_snapshot(uint64_t a0, RbfxSoundPlaybackSnapshotNative *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_sound_source_get_playback_snapshot");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_sound_source_get_playback_snapshot: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "sound_source_playback_snapshot");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_sound_source_get_playback_snapshot(uint64_t a0, RbfxSoundPlaybackSnapshotNative *a1);

RBFX_API int32_t rbfx_sound_source_get_playback_snapshot_raw(uint64_t a0, void *a1)
{
    return rbfx_sound_source_get_playback_snapshot(a0, (RbfxSoundPlaybackSnapshotNative *)a1);
}

RBFX_API int32_t rbfx_sound_source_get_sound_looped(uint64_t a0, int32_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_sound_source_get_sound_looped");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_sound_source_get_sound_looped: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "sound_source_sound_looped");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_sound_source_get_sound_type(uint64_t a0, uint8_t *a1, int32_t a2)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_sound_source_get_sound_type");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "sound_source_sound_type");
    (void)kn;
    char text[1024] = "";
    rbfx_stub_prop_get(a0, key, text, sizeof text - 1);
    return rbfx_stub_copy_string(text, (char *)a1, (uint32_t)a2, NULL);
}

RBFX_API int32_t rbfx_sound_source_get_time_position(uint64_t a0, float *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_sound_source_get_time_position");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_sound_source_get_time_position: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "sound_source_time_position");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_sound_source_is_playing(uint64_t a0, uint32_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_sound_source_is_playing");
    if (rc != RBFX_OK) return rc;
    return RBFX_OK;
}

RBFX_API int32_t rbfx_sound_source_play_sound(uint64_t a0, const char *a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_sound_source_play_sound");
    if (rc != RBFX_OK) return rc;
    return RBFX_OK;
}

RBFX_API int32_t rbfx_sound_source_set_auto_remove_mode(uint64_t a0, int32_t a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_sound_source_set_auto_remove_mode");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "sound_source_auto_remove_mode");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_sound_source_set_frequency(uint64_t a0, float a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_sound_source_set_frequency");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "sound_source_frequency");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_sound_source_set_gain(uint64_t a0, float a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_sound_source_set_gain");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "sound_source_gain");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_sound_source_set_panning(uint64_t a0, float a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_sound_source_set_panning");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "sound_source_panning");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_sound_source_set_sound_looped(uint64_t a0, int32_t a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_sound_source_set_sound_looped");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "sound_source_sound_looped");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_sound_source_set_sound_type(uint64_t a0, const char *a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_sound_source_set_sound_type");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "sound_source_sound_type");
    (void)kn;
    if (a1) rbfx_stub_prop_set(a0, key, a1, strlen(a1) + 1);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_sound_source_stop(uint64_t a0)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_sound_source_stop");
    if (rc != RBFX_OK) return rc;
    return RBFX_OK;
}

int rbfx_static_model_get_cast_shadows(uint64_t h, int32_t *out);

RBFX_API int32_t rbfx_static_model_get_cast_shadows_raw(uint64_t a0, void *a1)
{
    return rbfx_static_model_get_cast_shadows(a0, (int32_t *)a1);
}

int rbfx_static_model_get_geometry_count(uint64_t h, uint32_t *out);

RBFX_API int32_t rbfx_static_model_get_geometry_count_raw(uint64_t a0, void *a1)
{
    return rbfx_static_model_get_geometry_count(a0, (uint32_t *)a1);
}

int rbfx_static_model_get_material_handle(uint64_t h, uint32_t index, uint64_t *out);

RBFX_API int32_t rbfx_static_model_get_material_handle_raw(uint64_t a0, uint32_t a1, void *a2)
{
    return rbfx_static_model_get_material_handle(a0, a1, (uint64_t *)a2);
}

int rbfx_static_model_get_view_mask(uint64_t h, uint32_t *out);

RBFX_API int32_t rbfx_static_model_get_view_mask_raw(uint64_t a0, void *a1)
{
    return rbfx_static_model_get_view_mask(a0, (uint32_t *)a1);
}

RBFX_API int32_t rbfx_zone_get_ambient_color(uint64_t a0, RbfxVector4 *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_zone_get_ambient_color");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_zone_get_ambient_color: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "zone_ambient_color");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_zone_get_ambient_color(uint64_t a0, RbfxVector4 *a1);

RBFX_API int32_t rbfx_zone_get_ambient_color_raw(uint64_t a0, void *a1)
{
    return rbfx_zone_get_ambient_color(a0, (RbfxVector4 *)a1);
}

RBFX_API int32_t rbfx_zone_get_ambient_gradient(uint64_t a0, int32_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_zone_get_ambient_gradient");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_zone_get_ambient_gradient: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "zone_ambient_gradient");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_zone_get_ambient_gradient(uint64_t a0, int32_t *a1);

RBFX_API int32_t rbfx_zone_get_ambient_gradient_raw(uint64_t a0, void *a1)
{
    return rbfx_zone_get_ambient_gradient(a0, (int32_t *)a1);
}

RBFX_API int32_t rbfx_zone_get_fog_color(uint64_t a0, RbfxVector4 *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_zone_get_fog_color");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_zone_get_fog_color: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "zone_fog_color");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_zone_get_fog_color(uint64_t a0, RbfxVector4 *a1);

RBFX_API int32_t rbfx_zone_get_fog_color_raw(uint64_t a0, void *a1)
{
    return rbfx_zone_get_fog_color(a0, (RbfxVector4 *)a1);
}

RBFX_API int32_t rbfx_zone_get_fog_end(uint64_t a0, float *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_zone_get_fog_end");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_zone_get_fog_end: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "zone_fog_end");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_zone_get_fog_end(uint64_t a0, float *a1);

RBFX_API int32_t rbfx_zone_get_fog_end_raw(uint64_t a0, void *a1)
{
    return rbfx_zone_get_fog_end(a0, (float *)a1);
}

RBFX_API int32_t rbfx_zone_get_fog_height(uint64_t a0, float *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_zone_get_fog_height");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_zone_get_fog_height: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "zone_fog_height");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_zone_get_fog_height(uint64_t a0, float *a1);

RBFX_API int32_t rbfx_zone_get_fog_height_raw(uint64_t a0, void *a1)
{
    return rbfx_zone_get_fog_height(a0, (float *)a1);
}

RBFX_API int32_t rbfx_zone_get_fog_height_scale(uint64_t a0, float *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_zone_get_fog_height_scale");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_zone_get_fog_height_scale: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "zone_fog_height_scale");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_zone_get_fog_height_scale(uint64_t a0, float *a1);

RBFX_API int32_t rbfx_zone_get_fog_height_scale_raw(uint64_t a0, void *a1)
{
    return rbfx_zone_get_fog_height_scale(a0, (float *)a1);
}

RBFX_API int32_t rbfx_zone_get_fog_start(uint64_t a0, float *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_zone_get_fog_start");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_zone_get_fog_start: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "zone_fog_start");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_zone_get_fog_start(uint64_t a0, float *a1);

RBFX_API int32_t rbfx_zone_get_fog_start_raw(uint64_t a0, void *a1)
{
    return rbfx_zone_get_fog_start(a0, (float *)a1);
}

RBFX_API int32_t rbfx_zone_get_override_enabled(uint64_t a0, int32_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_zone_get_override_enabled");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_zone_get_override_enabled: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "zone_override_enabled");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_zone_get_override_source_zone_handle(uint64_t a0, uint64_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_zone_get_override_source_zone_handle");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_zone_get_override_source_zone_handle: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "zone_override_source_zone_handle");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_zone_get_priority(uint64_t a0, int32_t *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_zone_get_priority");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_zone_get_priority: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "zone_priority");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_zone_get_priority(uint64_t a0, int32_t *a1);

RBFX_API int32_t rbfx_zone_get_priority_raw(uint64_t a0, void *a1)
{
    return rbfx_zone_get_priority(a0, (int32_t *)a1);
}

RBFX_API int32_t rbfx_zone_get_state_snapshot(uint64_t a0, RbfxZoneStateSnapshotNative *a1)
{
    RBFX_LOCK();
    if (a1) memset(a1, 0, sizeof *a1);
    int rc = rbfx_stub_handle_ok(a0, "rbfx_zone_get_state_snapshot");
    if (rc != RBFX_OK) return rc;
    if (!a1) return rbfx_stub_fail(RBFX_INVALID_ARGUMENT, "rbfx_zone_get_state_snapshot: output pointer is null");
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "zone_state_snapshot");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    if (rbfx_stub_prop_get(a0, key, blob, sizeof blob))
    {
        if (a1) memcpy(a1, blob + used, sizeof *a1);
        used += sizeof *a1;
    }
    return RBFX_OK;
}

RBFX_API int32_t rbfx_zone_get_state_snapshot(uint64_t a0, RbfxZoneStateSnapshotNative *a1);

RBFX_API int32_t rbfx_zone_get_state_snapshot_raw(uint64_t a0, void *a1)
{
    return rbfx_zone_get_state_snapshot(a0, (RbfxZoneStateSnapshotNative *)a1);
}

RBFX_API int32_t rbfx_zone_get_zone_texture_path(uint64_t a0, uint8_t *a1, int32_t a2)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_zone_get_zone_texture_path");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "zone_zone_texture_path");
    (void)kn;
    char text[1024] = "";
    rbfx_stub_prop_get(a0, key, text, sizeof text - 1);
    return rbfx_stub_copy_string(text, (char *)a1, (uint32_t)a2, NULL);
}

RBFX_API int32_t rbfx_zone_get_zone_texture_path(uint64_t a0, uint8_t *a1, int32_t a2);

RBFX_API int32_t rbfx_zone_get_zone_texture_path_raw(uint64_t a0, void *a1, int32_t a2)
{
    return rbfx_zone_get_zone_texture_path(a0, (uint8_t *)a1, a2);
}

RBFX_API int32_t rbfx_zone_set_ambient_color(uint64_t a0, RbfxVector4 a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_zone_set_ambient_color");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "zone_ambient_color");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_zone_set_ambient_gradient(uint64_t a0, int32_t a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_zone_set_ambient_gradient");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "zone_ambient_gradient");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_zone_set_bounding_box(uint64_t a0, RbfxVector3 a1, RbfxVector3 a2)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_zone_set_bounding_box");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "zone_bounding_box");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    memcpy(blob + used, &a2, sizeof a2);
    used += sizeof a2;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_zone_set_fog_color(uint64_t a0, RbfxVector4 a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_zone_set_fog_color");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "zone_fog_color");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_zone_set_fog_end(uint64_t a0, float a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_zone_set_fog_end");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "zone_fog_end");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_zone_set_fog_height(uint64_t a0, float a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_zone_set_fog_height");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "zone_fog_height");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_zone_set_fog_height_scale(uint64_t a0, float a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_zone_set_fog_height_scale");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "zone_fog_height_scale");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_zone_set_fog_start(uint64_t a0, float a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_zone_set_fog_start");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "zone_fog_start");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_zone_set_override_enabled(uint64_t a0, int32_t a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_zone_set_override_enabled");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "zone_override_enabled");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_zone_set_override_source_zone_handle(uint64_t a0, uint64_t a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_zone_set_override_source_zone_handle");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "zone_override_source_zone_handle");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_zone_set_priority(uint64_t a0, int32_t a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_zone_set_priority");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "zone_priority");
    (void)kn;
    unsigned char blob[2048];
    size_t used = 0;
    memcpy(blob + used, &a1, sizeof a1);
    used += sizeof a1;
    rbfx_stub_prop_set(a0, key, blob, used);
    return RBFX_OK;
}

RBFX_API int32_t rbfx_zone_set_zone_texture_path(uint64_t a0, const char *a1)
{
    RBFX_LOCK();
    int rc = rbfx_stub_handle_ok(a0, "rbfx_zone_set_zone_texture_path");
    if (rc != RBFX_OK) return rc;
    char key[160];
    int kn = snprintf(key, sizeof key, "%s", "zone_zone_texture_path");
    (void)kn;
    if (a1) rbfx_stub_prop_set(a0, key, a1, strlen(a1) + 1);
    return RBFX_OK;
}
