/* Stand-in for the devices: reads the plain-text device file (format in README.md) and keeps the frame
   clock that the host stand-in advances. Every part's native stand-in reads its input from here. */
#ifndef DEVICEFILE_H
#define DEVICEFILE_H
#include <stdint.h>
#define DF_MAX_ARGS 48
typedef struct {
    int frame;
    char verb[32];
    char id[64];
    int nargs;
    char *key[DF_MAX_ARGS]; /* "name" of key=value, or the token itself for a positional argument */
    char *val[DF_MAX_ARGS]; /* value of key=value, or NULL for a positional argument */
} df_line;

int df_frame(void);
int df_count(void);
const df_line *df_get(int i);
const char *df_value(const df_line *l, const char *key);           /* NULL when absent */
long df_int(const df_line *l, const char *key, long fallback);      /* decimal or 0x hex */
const char *df_arg(const df_line *l, int n);                        /* n-th positional argument or NULL */
/* the device line of id, if it has arrived and not been removed by the current frame */
const df_line *df_device(const char *id);
/* the newest line of verb for id at or before the current frame */
const df_line *df_latest(const char *verb, const char *id);
/* s (NULL: empty) as UTF-16, one byte a character, in a buffer of cap characters: cut to cap - 1, terminated */
void df_wide(uint16_t *out, int cap, const char *s);
#endif
