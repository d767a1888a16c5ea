/*
 * Stands in for the VOICEVOX core library that the app bundles beside itself (libvoicevox_core,
 * reached through DllImport "voicevox_core"), with the C entry points VoicevoxCore declares:
 * - the runtime, dictionary and synthesizer handles are plain markers; the dictionary folder must
 *   exist;
 * - a voice model file (.vvm) here holds the speakers' metas JSON itself, which it hands back;
 * - the audio query gives one mora per character (its vowel, and its consonant k, m or none, taken
 *   from the character's code), a pause after 、 or a comma, and a question ending on ? or ？;
 * - synthesis reads the query's lengths and speed back and writes a 16-bit mono WAV at the query's
 *   rate (24 kHz): silence before and after, a 220 Hz tone over the moras.
 */
#include <math.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef struct { const char *filename; } VoicevoxLoadOnnxruntimeOptions;
typedef struct { int32_t acceleration_mode; uint16_t cpu_num_threads; } VoicevoxInitializeOptions;
typedef struct { int32_t on_existing; } VoicevoxLoadVoiceModelOptions;
typedef struct { uint8_t enable_interrogative_upspeak; } VoicevoxSynthesisOptions;

typedef struct { char *metas; } Model;
typedef struct { int loaded; } Synthesizer;

enum { OK = 0, NOT_LOADED_OPENJTALK_DICT = 1, MODEL_NOT_FOUND = 6, INVALID_QUERY = 10, OPEN_FILE = 17 };

static char ort_marker, jtalk_marker;

const char *voicevox_get_version(void) { return "0.16.0-stand-in"; }

const char *voicevox_error_result_to_message(int32_t code)
{
    switch (code)
    {
    case OK: return "ok";
    case NOT_LOADED_OPENJTALK_DICT: return "the dictionary folder is missing";
    case MODEL_NOT_FOUND: return "no voice model is loaded";
    case INVALID_QUERY: return "the audio query cannot be read";
    case OPEN_FILE: return "the voice model file cannot be opened";
    default: return "unknown error";
    }
}

VoicevoxLoadOnnxruntimeOptions voicevox_make_default_load_onnxruntime_options(void)
{
    VoicevoxLoadOnnxruntimeOptions o = { "libvoicevox_onnxruntime.so" };
    return o;
}

int32_t voicevox_onnxruntime_load_once(VoicevoxLoadOnnxruntimeOptions options, void **out)
{
    (void)options;
    *out = &ort_marker;
    return OK;
}

int32_t voicevox_onnxruntime_init_once(void **out)
{
    *out = &ort_marker;
    return OK;
}

int32_t voicevox_open_jtalk_rc_new(const char *dict, void **out)
{
    struct stat st;
    if (!dict || stat(dict, &st) != 0 || !S_ISDIR(st.st_mode)) return NOT_LOADED_OPENJTALK_DICT;
    *out = &jtalk_marker;
    return OK;
}

void voicevox_open_jtalk_rc_delete(void *p) { (void)p; }

VoicevoxInitializeOptions voicevox_make_default_initialize_options(void)
{
    VoicevoxInitializeOptions o = { 0, 0 };
    return o;
}

int32_t voicevox_synthesizer_new(void *ort, void *jtalk, VoicevoxInitializeOptions options, void **out)
{
    (void)ort; (void)jtalk; (void)options;
    *out = calloc(1, sizeof(Synthesizer));
    return OK;
}

void voicevox_synthesizer_delete(void *s) { free(s); }

int32_t voicevox_voice_model_file_open(const char *path, void **out)
{
    FILE *f = fopen(path, "rb");
    if (!f) return OPEN_FILE;
    fseek(f, 0, SEEK_END);
    long n = ftell(f);
    fseek(f, 0, SEEK_SET);
    Model *m = calloc(1, sizeof(Model));
    m->metas = calloc(1, (size_t)n + 1);
    if (fread(m->metas, 1, (size_t)n, f) != (size_t)n) { fclose(f); free(m->metas); free(m); return OPEN_FILE; }
    fclose(f);
    *out = m;
    return OK;
}

char *voicevox_voice_model_file_create_metas_json(void *model) { return strdup(((Model *)model)->metas); }

void voicevox_voice_model_file_delete(void *model)
{
    if (!model) return;
    free(((Model *)model)->metas);
    free(model);
}

VoicevoxLoadVoiceModelOptions voicevox_make_default_load_voice_model_options(void)
{
    VoicevoxLoadVoiceModelOptions o = { 0 };
    return o;
}

int32_t voicevox_synthesizer_load_voice_model(void *s, void *model, VoicevoxLoadVoiceModelOptions options)
{
    (void)model; (void)options;
    ((Synthesizer *)s)->loaded++;
    return OK;
}

typedef struct { char *p; size_t n, cap; } Buf;

static void put(Buf *b, const char *s)
{
    size_t k = strlen(s);
    if (b->n + k + 1 > b->cap) { b->cap = (b->n + k + 1) * 2; b->p = realloc(b->p, b->cap); }
    memcpy(b->p + b->n, s, k + 1);
    b->n += k;
}

/* Reads one UTF-8 code point and moves past it. */
static uint32_t next_cp(const unsigned char **s)
{
    const unsigned char *p = *s;
    uint32_t c = *p++;
    int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
    if (more) c &= 0x3F >> more;
    while (more-- && (*p & 0xC0) == 0x80) c = (c << 6) | (*p++ & 0x3F);
    *s = p;
    return c;
}

int32_t voicevox_synthesizer_create_audio_query(void *s, const char *text, uint32_t style, char **out)
{
    (void)style;
    if (((Synthesizer *)s)->loaded == 0) return MODEL_NOT_FOUND;
    Buf b = { 0 };
    char one[256];
    put(&b, "{\"accent_phrases\":[");
    int phrases = 0, moras = 0;
    const unsigned char *p = (const unsigned char *)text;
    while (*p)
    {
        const unsigned char *at = p;
        uint32_t c = next_cp(&p);
        int pause = c == 0x3001 || c == ',', end = c == 0x3002 || c == '.' || c == '!' || c == 0xFF01, ask = c == '?' || c == 0xFF1F;
        if (c == ' ' || c == 0x3000) continue;
        if (pause || end || ask)
        {
            if (moras == 0) continue;
            snprintf(one, sizeof one, "],\"accent\":1,\"pause_mora\":%s,\"is_interrogative\":%s}",
                pause ? "{\"text\":\"、\",\"consonant\":null,\"consonant_length\":null,\"vowel\":\"pau\",\"vowel_length\":0.2,\"pitch\":0.0}" : "null",
                ask ? "true" : "false");
            put(&b, one);
            moras = 0;
            continue;
        }
        if (moras == 0) put(&b, phrases++ ? ",{\"moras\":[" : "{\"moras\":[");
        char ch[8] = { 0 };
        memcpy(ch, at, (size_t)(p - at) < 7 ? (size_t)(p - at) : 7);
        const char *vowels[] = { "a", "i", "u", "e", "o" };
        if (c % 3)
            snprintf(one, sizeof one, "%s{\"text\":\"%s\",\"consonant\":\"%s\",\"consonant_length\":0.05,\"vowel\":\"%s\",\"vowel_length\":0.1,\"pitch\":5.5}",
                moras ? "," : "", ch, c % 3 == 1 ? "k" : "m", vowels[c % 5]);
        else
            snprintf(one, sizeof one, "%s{\"text\":\"%s\",\"consonant\":null,\"consonant_length\":null,\"vowel\":\"%s\",\"vowel_length\":0.12,\"pitch\":5.5}",
                moras ? "," : "", ch, vowels[c % 5]);
        put(&b, one);
        moras++;
    }
    if (moras) put(&b, "],\"accent\":1,\"pause_mora\":null,\"is_interrogative\":false}");
    put(&b, "],\"speedScale\":1.0,\"pitchScale\":0.0,\"intonationScale\":1.0,\"volumeScale\":1.0,"
            "\"prePhonemeLength\":0.1,\"postPhonemeLength\":0.1,\"outputSamplingRate\":24000,\"outputStereo\":false,\"kana\":\"\"}");
    *out = b.p;
    return OK;
}

VoicevoxSynthesisOptions voicevox_make_default_synthesis_options(void)
{
    VoicevoxSynthesisOptions o = { 1 };
    return o;
}

/* The number after each "key": in the query (null counts as nothing); returns the sum and the count. */
static double sum_of(const char *json, const char *key, int *count)
{
    char want[64];
    snprintf(want, sizeof want, "\"%s\":", key);
    double sum = 0;
    *count = 0;
    for (const char *p = strstr(json, want); p; p = strstr(p, want))
    {
        p += strlen(want);
        while (*p == ' ') p++;
        char *e;
        double v = strtod(p, &e);
        if (e != p) { sum += v; (*count)++; }
    }
    return sum;
}

int32_t voicevox_synthesizer_synthesis(void *s, const char *query, uint32_t style, VoicevoxSynthesisOptions options,
                                       uintptr_t *length, uint8_t **wav)
{
    (void)style; (void)options;
    if (((Synthesizer *)s)->loaded == 0) return MODEL_NOT_FOUND;
    int n, k;
    double speed = sum_of(query, "speedScale", &n);
    if (n != 1 || speed <= 0) return INVALID_QUERY;
    double rate = sum_of(query, "outputSamplingRate", &n);
    if (n != 1 || rate < 8000) return INVALID_QUERY;
    double pre = sum_of(query, "prePhonemeLength", &n) / speed;
    double post = sum_of(query, "postPhonemeLength", &k) / speed;
    double voiced = (sum_of(query, "consonant_length", &n) + sum_of(query, "vowel_length", &k)) / speed;
    size_t frames = (size_t)llround((pre + voiced + post) * rate), from = (size_t)llround(pre * rate), to = (size_t)llround((pre + voiced) * rate);
    uint32_t data = (uint32_t)(frames * 2), r = (uint32_t)rate;
    uint8_t *w = calloc(1, 44 + data);
    memcpy(w, "RIFF", 4); uint32_t riff = 36 + data; memcpy(w + 4, &riff, 4);
    memcpy(w + 8, "WAVEfmt ", 8);
    uint32_t fmt = 16, byteRate = r * 2; uint16_t pcm = 1, ch = 1, align = 2, bits = 16;
    memcpy(w + 16, &fmt, 4); memcpy(w + 20, &pcm, 2); memcpy(w + 22, &ch, 2); memcpy(w + 24, &r, 4);
    memcpy(w + 28, &byteRate, 4); memcpy(w + 32, &align, 2); memcpy(w + 34, &bits, 2);
    memcpy(w + 36, "data", 4); memcpy(w + 40, &data, 4);
    for (size_t i = from; i < to && i < frames; i++)
    {
        int16_t v = (int16_t)lrint(6000.0 * sin(2 * M_PI * 220.0 * (double)i / rate));
        memcpy(w + 44 + i * 2, &v, 2);
    }
    *length = 44 + data;
    *wav = w;
    return OK;
}

void voicevox_string_free(char *s) { free(s); }

void voicevox_bytes_free(uint8_t *b) { free(b); }
