/* Stand-in: the device file reader and frame clock shared by the native stand-ins (see devicefile.h). */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include "devicefile.h"

static df_line *lines;
static int nlines, capacity, current_frame, loaded;

static char *next_token(char **p) {
    char *s = *p, *start, *out;
    while (*s == ' ' || *s == '\t') s++;
    if (!*s || *s == '#') return NULL;
    start = out = s;
    int quoted = 0;
    for (; *s; s++) {
        if (*s == '"') { quoted = !quoted; continue; }
        if (!quoted && (*s == ' ' || *s == '\t')) { s++; break; }
        *out++ = *s;
    }
    *out = 0;
    *p = s;
    return start;
}

static void parse_file(const char *path) {
    FILE *f = fopen(path, "r");
    char buf[4096];
    for (int i = 0; i < nlines; i++) for (int j = 0; j < lines[i].nargs; j++) free(lines[i].key[j]);
    nlines = 0;
    current_frame = 0;
    loaded = 1;
    if (!f) return;
    while (fgets(buf, sizeof buf, f)) {
        buf[strcspn(buf, "\r\n")] = 0;
        char *p = buf, *t = next_token(&p);
        if (!t) continue;
        df_line l;
        memset(&l, 0, sizeof l);
        char *end;
        l.frame = (int)strtol(t, &end, 10);
        if (*end) continue;
        if (!(t = next_token(&p))) continue;
        snprintf(l.verb, sizeof l.verb, "%s", t);
        if (!(t = next_token(&p))) continue;
        snprintf(l.id, sizeof l.id, "%s", t);
        while (l.nargs < DF_MAX_ARGS && (t = next_token(&p))) {
            char *copy = strdup(t), *eq = strchr(copy, '=');
            if (eq) *eq = 0;
            l.key[l.nargs] = copy;
            l.val[l.nargs++] = eq ? eq + 1 : NULL;
        }
        if (nlines == capacity) lines = realloc(lines, sizeof(df_line) * (capacity = capacity ? capacity * 2 : 64));
        lines[nlines++] = l;
    }
    fclose(f);
}

static void ensure_loaded(void) {
    if (!loaded) {
        const char *path = getenv("INPUT_DEVICE_FILE");
        if (path) parse_file(path); else loaded = 1;
    }
}

/* called by the host stand-in (C#) */
void StandIn_Load(const char *path) { parse_file(path); }
void StandIn_SetFrame(int frame) { ensure_loaded(); current_frame = frame; }

int df_frame(void) { ensure_loaded(); return current_frame; }
int df_count(void) { ensure_loaded(); return nlines; }
const df_line *df_get(int i) { ensure_loaded(); return i >= 0 && i < nlines ? &lines[i] : NULL; }

const char *df_value(const df_line *l, const char *key) {
    for (int i = 0; l && i < l->nargs; i++) if (l->val[i] && !strcasecmp(l->key[i], key)) return l->val[i];
    return NULL;
}

long df_int(const df_line *l, const char *key, long fallback) {
    const char *v = df_value(l, key);
    return v ? strtol(v, NULL, 0) : fallback;
}

const char *df_arg(const df_line *l, int n) {
    for (int i = 0; l && i < l->nargs; i++) if (!l->val[i] && n-- == 0) return l->key[i];
    return NULL;
}

const df_line *df_device(const char *id) {
    const df_line *found = NULL;
    for (int i = 0; i < df_count(); i++) {
        const df_line *l = &lines[i];
        if (l->frame > current_frame || strcmp(l->id, id)) continue;
        if (!strcmp(l->verb, "device")) found = l;
        else if (!strcmp(l->verb, "remove")) found = NULL;
    }
    return found;
}

const df_line *df_latest(const char *verb, const char *id) {
    const df_line *found = NULL;
    for (int i = 0; i < df_count(); i++)
        if (lines[i].frame <= current_frame && !strcmp(lines[i].verb, verb) && !strcmp(lines[i].id, id)) found = &lines[i];
    return found;
}

void df_wide(uint16_t *out, int cap, const char *s) {
    int i = 0;
    if (!out || cap <= 0) return;
    for (; s && s[i] && i < cap - 1; i++) out[i] = (unsigned char)s[i];
    out[i] = 0;
}
