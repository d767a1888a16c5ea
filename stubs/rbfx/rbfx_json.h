/*
 * Stand-in for the engine's JSON reading: the small tree parser the rbfx stand-in's model
 * converters use (rbfx_json.c).
 */
#ifndef RBFX_JSON_H
#define RBFX_JSON_H

#include <stddef.h>

typedef enum { JSON_NULL, JSON_BOOL, JSON_NUMBER, JSON_STRING, JSON_ARRAY, JSON_OBJECT } JsonKind;

typedef struct JsonValue
{
    JsonKind kind;
    double number;
    char *text;
    struct JsonValue **items;
    char **keys;
    size_t count;
    size_t capacity;
} JsonValue;

JsonValue *JsonParse(const char *text, size_t length);
void JsonFree(JsonValue *v);
JsonValue *JsonGet(const JsonValue *v, const char *key);
JsonValue *JsonAt(const JsonValue *v, size_t index);
const char *JsonText(const JsonValue *v);
double JsonNumber(const JsonValue *v, double fallback);

#endif
