/*
 * Stand-in for the app's speech bridge (libatoi_speech_bridge.dylib: the OS's on-device speech
 * recogniser behind C entry points, which this machine does not have). The probe says no
 * recogniser is there, an install leaves it so, a transcription answers an error, and a line is
 * given back as written. Every string returned is malloc'd and freed by atoi_speech_free.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

static char *copy(const char *s)
{
    size_t n = strlen(s) + 1;
    char *p = malloc(n);
    if (p) memcpy(p, s, n);
    return p;
}

char *atoi_speech_probe(const char *locale)
{
    char b[256];
    snprintf(b, sizeof b, "{\"locale\":\"%.64s\",\"api\":false,\"isAvailable\":false,\"installed_exact\":false,\"supported\":[]}",
             locale ? locale : "");
    return copy(b);
}

char *atoi_speech_install(const char *locale) { return atoi_speech_probe(locale); }

double atoi_speech_install_progress(void) { return -1; }

char *atoi_speech_transcribe(const char *path, const char *locale)
{
    (void)path; (void)locale;
    return copy("{\"error\":\"no speech recogniser on this machine\"}");
}

char *atoi_speech_latin(const char *text) { return copy(text ? text : ""); }

void atoi_speech_free(char *p) { free(p); }
