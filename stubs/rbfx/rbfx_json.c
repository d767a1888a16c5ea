/*
 * Stand-in for the engine's JSON reading, used by the model converters of the rbfx stand-in: a
 * small parser that builds a tree of values from UTF-8 text, with look-ups by key and index.
 * Numbers are kept as doubles; strings are unescaped for the common escapes and \uXXXX.
 */
#include "rbfx_json.h"

#include <stdlib.h>
#include <string.h>
#include <ctype.h>

typedef struct
{
    const char *p;
    const char *end;
} JsonReader;

static void SkipSpace(JsonReader *r)
{
    while (r->p < r->end && isspace((unsigned char)*r->p))
        r->p++;
}

static JsonValue *NewValue(JsonKind kind)
{
    JsonValue *v = (JsonValue *)calloc(1, sizeof(JsonValue));
    v->kind = kind;
    return v;
}

static void AddItem(JsonValue *parent, char *key, JsonValue *item)
{
    if (parent->count == parent->capacity)
    {
        parent->capacity = parent->capacity ? parent->capacity * 2 : 8;
        parent->items = (JsonValue **)realloc(parent->items, parent->capacity * sizeof(JsonValue *));
        parent->keys = (char **)realloc(parent->keys, parent->capacity * sizeof(char *));
    }
    parent->items[parent->count] = item;
    parent->keys[parent->count] = key;
    parent->count++;
}

static void PutUtf8(char **out, unsigned cp)
{
    char *o = *out;
    if (cp < 0x80) *o++ = (char)cp;
    else if (cp < 0x800) { *o++ = (char)(0xC0 | (cp >> 6)); *o++ = (char)(0x80 | (cp & 0x3F)); }
    else { *o++ = (char)(0xE0 | (cp >> 12)); *o++ = (char)(0x80 | ((cp >> 6) & 0x3F)); *o++ = (char)(0x80 | (cp & 0x3F)); }
    *out = o;
}

static char *ParseString(JsonReader *r)
{
    if (r->p >= r->end || *r->p != '"') return NULL;
    r->p++;
    const char *start = r->p;
    while (r->p < r->end && *r->p != '"')
    {
        if (*r->p == '\\') r->p++;
        r->p++;
    }
    if (r->p >= r->end) return NULL;
    char *text = (char *)malloc((size_t)(r->p - start) + 1);
    char *o = text;
    for (const char *s = start; s < r->p; s++)
    {
        if (*s != '\\') { *o++ = *s; continue; }
        s++;
        switch (*s)
        {
            case 'n': *o++ = '\n'; break;
            case 't': *o++ = '\t'; break;
            case 'r': *o++ = '\r'; break;
            case 'b': *o++ = '\b'; break;
            case 'f': *o++ = '\f'; break;
            case 'u':
            {
                unsigned cp = 0;
                for (int i = 1; i <= 4 && s + i < r->p; i++)
                {
                    char c = s[i];
                    cp = cp * 16 + (unsigned)(isdigit((unsigned char)c) ? c - '0' : (tolower((unsigned char)c) - 'a' + 10));
                }
                s += 4;
                PutUtf8(&o, cp);
                break;
            }
            default: *o++ = *s; break;
        }
    }
    *o = 0;
    r->p++;
    return text;
}

static JsonValue *ParseValue(JsonReader *r, int depth)
{
    SkipSpace(r);
    if (r->p >= r->end || depth > 200) return NULL;
    char c = *r->p;
    if (c == '{' || c == '[')
    {
        JsonValue *v = NewValue(c == '{' ? JSON_OBJECT : JSON_ARRAY);
        char close = c == '{' ? '}' : ']';
        r->p++;
        SkipSpace(r);
        if (r->p < r->end && *r->p == close) { r->p++; return v; }
        for (;;)
        {
            char *key = NULL;
            if (v->kind == JSON_OBJECT)
            {
                SkipSpace(r);
                key = ParseString(r);
                SkipSpace(r);
                if (!key || r->p >= r->end || *r->p != ':') { free(key); JsonFree(v); return NULL; }
                r->p++;
            }
            JsonValue *item = ParseValue(r, depth + 1);
            if (!item) { free(key); JsonFree(v); return NULL; }
            AddItem(v, key, item);
            SkipSpace(r);
            if (r->p < r->end && *r->p == ',') { r->p++; continue; }
            if (r->p < r->end && *r->p == close) { r->p++; return v; }
            JsonFree(v);
            return NULL;
        }
    }
    if (c == '"')
    {
        char *s = ParseString(r);
        if (!s) return NULL;
        JsonValue *v = NewValue(JSON_STRING);
        v->text = s;
        return v;
    }
    if (!strncmp(r->p, "true", 4)) { r->p += 4; JsonValue *v = NewValue(JSON_BOOL); v->number = 1; return v; }
    if (!strncmp(r->p, "false", 5)) { r->p += 5; return NewValue(JSON_BOOL); }
    if (!strncmp(r->p, "null", 4)) { r->p += 4; return NewValue(JSON_NULL); }
    char *endp = NULL;
    double d = strtod(r->p, &endp);
    if (endp == r->p) return NULL;
    r->p = endp;
    JsonValue *v = NewValue(JSON_NUMBER);
    v->number = d;
    return v;
}

JsonValue *JsonParse(const char *text, size_t length)
{
    JsonReader r = { text, text + length };
    return ParseValue(&r, 0);
}

void JsonFree(JsonValue *v)
{
    if (!v) return;
    for (size_t i = 0; i < v->count; i++)
    {
        JsonFree(v->items[i]);
        if (v->keys) free(v->keys[i]);
    }
    free(v->items);
    free(v->keys);
    free(v->text);
    free(v);
}

JsonValue *JsonGet(const JsonValue *v, const char *key)
{
    if (!v || v->kind != JSON_OBJECT) return NULL;
    for (size_t i = 0; i < v->count; i++)
        if (v->keys[i] && !strcmp(v->keys[i], key)) return v->items[i];
    return NULL;
}

JsonValue *JsonAt(const JsonValue *v, size_t index)
{
    if (!v || (v->kind != JSON_ARRAY && v->kind != JSON_OBJECT) || index >= v->count) return NULL;
    return v->items[index];
}

const char *JsonText(const JsonValue *v)
{
    return v && v->kind == JSON_STRING ? v->text : NULL;
}

double JsonNumber(const JsonValue *v, double fallback)
{
    return v && (v->kind == JSON_NUMBER || v->kind == JSON_BOOL) ? v->number : fallback;
}
