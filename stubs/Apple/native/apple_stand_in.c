/*
 * Stands in for the native Apple libraries the app calls directly through P/Invoke:
 * - the Objective-C runtime (libobjc): no class exists here, so every message goes to nil and
 *   answers 0, as messaging nil does;
 * - CoreMedia's CMAudioFormatDescriptionCreate: the description is a copy of the stream
 *   description it was made from.
 * The host maps those library names to this file (see AppleNative.cs).
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

void *objc_getClass(const char *name)
{
    (void)name;
    return 0;
}

/* Selectors are the names' hashes: the same name always gives the same non-zero value. */
void *sel_registerName(const char *name)
{
    uintptr_t h = 5381;
    for (const unsigned char *p = (const unsigned char *)name; p && *p; p++)
        h = h * 33 + *p;
    return (void *)(h | 1);
}

void *objc_msgSend(void *self, void *op, ...)
{
    (void)self;
    (void)op;
    return 0;
}

/* AudioStreamBasicDescription: a double and eight 32-bit fields. */
enum { AsbdSize = 40 };

int32_t CMAudioFormatDescriptionCreate(void *allocator, const void *asbd, size_t layoutSize, const void *layout,
    size_t magicCookieSize, const void *magicCookie, void *extensions, void **formatDescriptionOut)
{
    (void)allocator; (void)layoutSize; (void)layout; (void)magicCookieSize; (void)magicCookie; (void)extensions;
    if (asbd == 0 || formatDescriptionOut == 0)
        return -12710; /* kCMFormatDescriptionError_InvalidParameter */
    void *copy = malloc(AsbdSize);
    if (copy == 0)
        return -12711; /* kCMFormatDescriptionError_AllocationFailed */
    memcpy(copy, asbd, AsbdSize);
    *formatDescriptionOut = copy;
    return 0;
}
