/*
 * Stand-in for the two INI functions of Windows' kernel32 that Neptune.Common.IniManager P/Invokes,
 * so that it runs under Mono on Linux (Mono loads libkernel32.so beside the calling assembly).
 * Built by tests/Neptune.Tests with gcc -shared -fPIC.
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

/* Trims the line in place; returns 1 for a [section] header, 2 for a key=value line (setting *name and *value), else 0. */
static int parse(char *line, char **name, char **value)
{
    char *end, *eq;
    while (isspace((unsigned char)*line)) line++;
    end = line + strlen(line);
    while (end > line && isspace((unsigned char)end[-1])) *--end = 0;
    *value = NULL;
    if (*line == '[' && (end = strchr(line, ']')) != NULL) {
        *end = 0;
        *name = line + 1;
        return 1;
    }
    if ((eq = strchr(line, '=')) == NULL) return 0;
    *value = eq + 1;
    while (isspace((unsigned char)**value)) (*value)++;
    for (end = eq; end > line && isspace((unsigned char)end[-1]); end--);
    *end = 0;
    *name = line;
    return 2;
}

static char *read_all(const char *path)
{
    FILE *f = fopen(path, "rb");
    long n;
    char *text;
    if (f == NULL) return calloc(1, 1);
    fseek(f, 0, SEEK_END);
    n = ftell(f);
    fseek(f, 0, SEEK_SET);
    text = calloc(n + 1, 1);
    if (fread(text, 1, n, f) != (size_t)n) text[0] = 0;
    fclose(f);
    return text;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def, char *buf, int size, const char *path)
{
    char *text = read_all(path), *line, *name, *value, *save = NULL;
    const char *found = def ? def : "";
    int inside = 0, kind, len;
    for (line = strtok_r(text, "\r\n", &save); line; line = strtok_r(NULL, "\r\n", &save)) {
        kind = parse(line, &name, &value);
        if (kind == 1) inside = strcasecmp(name, section) == 0;
        else if (kind == 2 && inside && strcasecmp(name, key) == 0) { found = value; break; }
    }
    len = size > 0 ? (int)strlen(found) : 0;
    if (len > size - 1) len = size - 1;
    if (size > 0) { memcpy(buf, found, len); buf[len] = 0; }
    free(text);
    return len;
}

long WritePrivateProfileString(const char *section, const char *key, const char *val, const char *path)
{
    char *text = read_all(path), *line, *next, *copy, *name, *value;
    int inside = 0, seen = 0, done = val == NULL, kind;
    FILE *f = fopen(path, "w");
    if (f == NULL) { free(text); return 0; }
    for (line = text; *line; line = next) {
        next = line + strcspn(line, "\n");
        if (*next) next++;
        copy = strndup(line, next - line);
        kind = parse(copy, &name, &value);
        if (kind == 1) {
            if (inside && !done) { fprintf(f, "%s=%s\n", key, val); done = 1; }
            inside = strcasecmp(name, section) == 0;
            seen |= inside;
        }
        if (kind == 2 && inside && strcasecmp(name, key) == 0) {
            if (val != NULL) fprintf(f, "%s=%s\n", key, val);
            done = 1;
        } else {
            fwrite(line, 1, next - line, f);
            if (next[-1] != '\n') fputc('\n', f);
        }
        free(copy);
    }
    if (!done) {
        if (!seen) fprintf(f, "[%s]\n", section);
        fprintf(f, "%s=%s\n", key, val);
    }
    fclose(f);
    free(text);
    return 1;
}
