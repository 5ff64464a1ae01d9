/* Stand-in for hid.dll (HidD_*, HidP_*) and the kernel32 file calls on HID devices (CreateFileW,
   ReadFile, CloseHandle): HID devices of type "hid" in the device file, their caps, preparsed data,
   input reports (report verb) and the output reports written to them, which it records.
   Format: README "Device file: HID joysticks". */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <stdint.h>
#include <pthread.h>
#include "devicefile.h"
#include "hid.h"

typedef unsigned char BOOLEAN;
typedef uint16_t USHORT;
typedef uint32_t ULONG;
typedef int32_t LONG;

#define HIDP_STATUS_SUCCESS 0x00110000
#define HIDP_STATUS_INVALID_PREPARSED_DATA ((int)0xC0110001)
#define HIDP_STATUS_INVALID_REPORT_TYPE ((int)0xC0110002)
#define HIDP_STATUS_INVALID_REPORT_LENGTH ((int)0xC0110003)
#define HIDP_STATUS_USAGE_NOT_FOUND ((int)0xC0110004)
#define HIDP_STATUS_BUFFER_TOO_SMALL ((int)0xC0110007)
#define HIDP_STATUS_INCOMPATIBLE_REPORT_ID ((int)0xC0110010)
#define HIDP_STATUS_NOT_VALUE_ARRAY ((int)0xC011000B)

#define MAX_AXES 16
#define PERSISTENT_BASE 0x5000 /* = the raw input handle of the device (rawinput.c) */
#define OPEN_BASE 0x48450000
#define MAX_OPEN 64
#define MAX_OUT 32

/* ---- the layout of a device, from its device line ---- */
typedef struct { USHORT page, usage; int bits, min, max, count, index, offset; } hid_value;
typedef struct {
    int rid;
    USHORT page, usage;
    int nbuttons; USHORT bpage, bmin, bmax; int boffset;
    int has_hat; hid_value hat;
    int naxes; hid_value axes[MAX_AXES];
    int nindices, in_len, out_len;
} hid_layout;

static long num(const char *s) { return strtol(s, NULL, 0); }

static void layout_of(const df_line *dev, hid_layout *L) {
    memset(L, 0, sizeof *L);
    L->rid = (int)df_int(dev, "rid", 0);
    L->page = (USHORT)df_int(dev, "page", 1);
    L->usage = (USHORT)df_int(dev, "usage", 5);
    int bit = 8, index = 0;
    const char *b = df_value(dev, "buttons");
    if (b) {
        char tmp[64]; snprintf(tmp, sizeof tmp, "%s", b);
        char *p1 = strtok(tmp, ":"), *p2 = strtok(NULL, ":"), *p3 = strtok(NULL, ":");
        if (p3) { L->bpage = (USHORT)num(p1); L->bmin = (USHORT)num(p2); L->bmax = (USHORT)num(p3); }
        else { L->bpage = 9; L->bmin = 1; L->bmax = (USHORT)num(p1); }
        L->nbuttons = L->bmax - L->bmin + 1;
        L->boffset = bit; bit += L->nbuttons; index += L->nbuttons;
    }
    const char *h = df_value(dev, "hat");
    if (h) {
        char tmp[64]; snprintf(tmp, sizeof tmp, "%s", h);
        char *p1 = strtok(tmp, ":"), *p2 = strtok(NULL, ":"), *p3 = strtok(NULL, ":");
        L->has_hat = 1;
        L->hat.page = 1; L->hat.usage = 0x39; L->hat.count = 1;
        L->hat.bits = p1 ? (int)num(p1) : 4; L->hat.min = p2 ? (int)num(p2) : 0; L->hat.max = p3 ? (int)num(p3) : 7;
        L->hat.index = index++; L->hat.offset = bit; bit += L->hat.bits;
    }
    for (int i = 0; i < MAX_AXES; i++) {
        char key[16]; snprintf(key, sizeof key, "axis%d", i);
        const char *a = df_value(dev, key);
        if (!a) break;
        char tmp[96]; snprintf(tmp, sizeof tmp, "%s", a);
        hid_value *v = &L->axes[L->naxes++];
        char *f[6] = {0};
        f[0] = strtok(tmp, ":");
        for (int k = 1; k < 6; k++) f[k] = strtok(NULL, ":");
        v->page = f[0] ? (USHORT)num(f[0]) : 1; v->usage = f[1] ? (USHORT)num(f[1]) : 0x30;
        v->bits = f[2] ? (int)num(f[2]) : 8; v->min = f[3] ? (int)num(f[3]) : 0;
        v->max = f[4] ? (int)num(f[4]) : (1 << v->bits) - 1; v->count = f[5] ? (int)num(f[5]) : 1;
        v->index = index++; v->offset = bit; bit += v->bits * v->count;
    }
    L->nindices = index;
    L->in_len = 1 + (bit - 8 + 7) / 8;
    L->out_len = (int)df_int(dev, "out", 0);
}

/* ---- handles ---- */
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static struct { int used; char id[64]; int last_read_frame; } open_slots[MAX_OPEN];

static int line_index(const df_line *l) {
    for (int i = 0; i < df_count(); i++) if (df_get(i) == l) return i;
    return -1;
}

const char *hid_device_path(const df_line *dev, char *buf, int cap) {
    const char *p = df_value(dev, "path");
    if (p) snprintf(buf, cap, "%s", p);
    else snprintf(buf, cap, "\\\\?\\HID#%s#{4d1e55b2-f16f-11cf-88cb-001111000030}", dev->id);
    return buf;
}

static const df_line *hid_device(const char *id) {
    const df_line *d = df_device(id);
    return d && df_arg(d, 0) && !strcmp(df_arg(d, 0), "hid") ? d : NULL;
}

intptr_t hid_device_handle(const char *id) {
    const df_line *d = hid_device(id);
    return d ? PERSISTENT_BASE + line_index(d) : 0;
}

const df_line *hid_device_for_handle(intptr_t h) {
    if (h >= OPEN_BASE && h < OPEN_BASE + MAX_OPEN) {
        int s = (int)(h - OPEN_BASE);
        return open_slots[s].used ? hid_device(open_slots[s].id) : NULL;
    }
    if (h >= PERSISTENT_BASE && h < PERSISTENT_BASE + 0x10000) {
        const df_line *l = df_get((int)(h - PERSISTENT_BASE));
        return l && !strcmp(l->verb, "device") ? hid_device(l->id) : NULL;
    }
    return NULL;
}

static void put_bits(unsigned char *buf, int cap, int offset, int bits, unsigned long value) {
    for (int i = 0; i < bits; i++) {
        int b = offset + i;
        if ((b >> 3) < cap && ((value >> i) & 1)) buf[b >> 3] |= (unsigned char)(1 << (b & 7));
    }
}

static unsigned long get_bits(const unsigned char *buf, int offset, int bits) {
    unsigned long v = 0;
    for (int i = 0; i < bits; i++) {
        int b = offset + i;
        if ((buf[b >> 3] >> (b & 7)) & 1) v |= 1ul << i;
    }
    return v;
}

int hid_input_report(const char *id, int exact, unsigned char *buf, int cap) {
    const df_line *dev = hid_device(id);
    const df_line *r = df_latest("report", id);
    if (!dev || !r || (exact && r->frame != df_frame())) return 0;
    memset(buf, 0, cap);
    const char *bytes = df_value(r, "bytes");
    if (bytes) {
        int n = 0;
        for (const char *p = bytes; p[0] && p[1] && n < cap; p += 2) {
            char two[3] = { p[0], p[1], 0 };
            buf[n++] = (unsigned char)strtoul(two, NULL, 16);
        }
        return n;
    }
    hid_layout L; layout_of(dev, &L);
    if (cap < L.in_len) return 0;
    buf[0] = (unsigned char)L.rid;
    put_bits(buf, cap, L.boffset, L.nbuttons, (unsigned long)strtoull(df_value(r, "buttons") ? df_value(r, "buttons") : "0", NULL, 0));
    if (L.has_hat) put_bits(buf, cap, L.hat.offset, L.hat.bits, (unsigned long)df_int(r, "hat", L.hat.max + 1));
    for (int i = 0; i < L.naxes; i++) {
        hid_value *v = &L.axes[i];
        char key[16]; snprintf(key, sizeof key, "axis%d", i);
        const char *s = df_value(r, key);
        char tmp[128]; snprintf(tmp, sizeof tmp, "%s", s ? s : "");
        char *t = strtok(tmp, ",");
        for (int k = 0; k < v->count; k++) {
            long value = t ? strtol(t, NULL, 0) : (v->min + v->max + 1) / 2;
            put_bits(buf, cap, v->offset + k * v->bits, v->bits, (unsigned long)value);
            if (t) t = strtok(NULL, ",");
        }
    }
    return L.in_len;
}

/* ---- kernel32 ---- */
intptr_t CreateFileW(const uint16_t *name, ULONG access, ULONG share, void *sa, ULONG disposition, ULONG flags, void *templ) {
    char path[512]; int n = 0;
    for (; name && name[n] && n < (int)sizeof path - 1; n++) path[n] = (char)name[n];
    path[n] = 0;
    for (int i = 0; i < df_count(); i++) {
        const df_line *l = df_get(i);
        if (strcmp(l->verb, "device") || hid_device(l->id) != l) continue;
        char p[512];
        if (strcasecmp(hid_device_path(l, p, sizeof p), path)) continue;
        pthread_mutex_lock(&lock);
        for (int s = 0; s < MAX_OPEN; s++) if (!open_slots[s].used) {
            open_slots[s].used = 1;
            snprintf(open_slots[s].id, sizeof open_slots[s].id, "%s", l->id);
            open_slots[s].last_read_frame = -1;
            pthread_mutex_unlock(&lock);
            return OPEN_BASE + s;
        }
        pthread_mutex_unlock(&lock);
        break;
    }
    return -1; /* INVALID_HANDLE_VALUE: no such device */
}

int CloseHandle(intptr_t h) {
    if (h >= OPEN_BASE && h < OPEN_BASE + MAX_OPEN) {
        pthread_mutex_lock(&lock);
        int was = open_slots[h - OPEN_BASE].used;
        open_slots[h - OPEN_BASE].used = 0;
        pthread_mutex_unlock(&lock);
        return was;
    }
    return h >= PERSISTENT_BASE && h < PERSISTENT_BASE + 0x10000;
}

/* an input report of the current frame, once per handle and frame; none: FALSE (nothing to read) */
int ReadFile(intptr_t h, unsigned char *buf, ULONG len, ULONG *read, void *overlapped) {
    if (read) *read = 0;
    if (h < OPEN_BASE || h >= OPEN_BASE + MAX_OPEN) return 0;
    pthread_mutex_lock(&lock);
    int s = (int)(h - OPEN_BASE), ok = 0;
    if (open_slots[s].used && open_slots[s].last_read_frame != df_frame()) {
        unsigned char tmp[512];
        int n = hid_input_report(open_slots[s].id, 1, tmp, sizeof tmp);
        open_slots[s].last_read_frame = df_frame();
        if (n > 0) {
            if ((ULONG)n > len) n = (int)len;
            memcpy(buf, tmp, n);
            if (read) *read = (ULONG)n;
            ok = 1;
        }
    }
    pthread_mutex_unlock(&lock);
    return ok;
}

/* ---- hid.dll: device queries ---- */
typedef struct { ULONG Size; USHORT VendorID, ProductID, VersionNumber; } HIDD_ATTRIBUTES;

BOOLEAN HidD_GetAttributes(intptr_t h, HIDD_ATTRIBUTES *a) {
    const df_line *d = hid_device_for_handle(h);
    if (!d || !a) return 0;
    a->VendorID = (USHORT)df_int(d, "vid", 0);
    a->ProductID = (USHORT)df_int(d, "pid", 0);
    a->VersionNumber = (USHORT)df_int(d, "version", 0);
    return 1;
}

static BOOLEAN put_string(intptr_t h, const char *key, uint16_t *buf, ULONG len) {
    const df_line *d = hid_device_for_handle(h);
    const char *s = d ? df_value(d, key) : NULL;
    if (!s || !buf) return 0;
    df_wide(buf, (int)(len / 2), s);
    return 1;
}
BOOLEAN HidD_GetProductString(intptr_t h, uint16_t *b, ULONG len) { return put_string(h, "name", b, len); }
BOOLEAN HidD_GetManufacturerString(intptr_t h, uint16_t *b, ULONG len) { return put_string(h, "maker", b, len); }
BOOLEAN HidD_GetSerialNumberString(intptr_t h, uint16_t *b, ULONG len) { return put_string(h, "serial", b, len); }

/* the device has no feature reports */
BOOLEAN HidD_GetFeature(intptr_t h, void *b, ULONG len) { return 0; }

/* ---- output reports: written and recorded ---- */
static struct { char id[64]; int frame, len; unsigned char data[64]; } outputs[MAX_OUT];
static int noutputs;

BOOLEAN HidD_SetOutputReport(intptr_t h, const unsigned char *buf, ULONG len) {
    const df_line *d = hid_device_for_handle(h);
    if (!d || !buf) return 0;
    hid_layout L; layout_of(d, &L);
    if (L.out_len == 0 || (int)len != L.out_len) return 0;
    pthread_mutex_lock(&lock);
    int s = noutputs < MAX_OUT ? noutputs++ : MAX_OUT - 1;
    snprintf(outputs[s].id, sizeof outputs[s].id, "%s", d->id);
    outputs[s].frame = df_frame();
    outputs[s].len = (int)(len < 64 ? len : 64);
    memcpy(outputs[s].data, buf, outputs[s].len);
    pthread_mutex_unlock(&lock);
    return 1;
}

/* read back by the host stand-in: the n-th output report written, its device id and frame */
int StandIn_HidOutputCount(void) { return noutputs; }
int StandIn_HidOutput(int n, char *id, int idcap, int *frame, unsigned char *data, int cap) {
    if (n < 0 || n >= noutputs) return -1;
    snprintf(id, idcap, "%s", outputs[n].id);
    *frame = outputs[n].frame;
    int len = outputs[n].len < cap ? outputs[n].len : cap;
    memcpy(data, outputs[n].data, len);
    return len;
}
void StandIn_HidOutputClear(void) { noutputs = 0; }

/* read by the host stand-in's special-device driver, so the device line's layout is parsed here only:
   report id, button count, hat bits/min/max (0 bits: no hat), and page, usage, bits, min, max of each
   axis; returns the number of axes, -1 when the hid device is not present */
int StandIn_HidLayout(const char *id, int *info, int *axes, int max_axes) {
    const df_line *d = hid_device(id);
    if (!d) return -1;
    hid_layout L; layout_of(d, &L);
    info[0] = L.rid; info[1] = L.nbuttons;
    info[2] = L.has_hat ? L.hat.bits : 0; info[3] = L.hat.min; info[4] = L.hat.max;
    int n = L.naxes < max_axes ? L.naxes : max_axes;
    for (int i = 0; i < n; i++) {
        int *a = &axes[5 * i];
        a[0] = L.axes[i].page; a[1] = L.axes[i].usage; a[2] = L.axes[i].bits; a[3] = L.axes[i].min; a[4] = L.axes[i].max;
    }
    return n;
}

/* ---- preparsed data ---- */
typedef struct { uint32_t magic; char id[64]; } preparsed;
#define PP_MAGIC 0x50504944u

BOOLEAN HidD_GetPreparsedData(intptr_t h, preparsed **pp) {
    const df_line *d = hid_device_for_handle(h);
    if (!d || !pp) return 0;
    preparsed *p = calloc(1, sizeof *p);
    p->magic = PP_MAGIC;
    snprintf(p->id, sizeof p->id, "%s", d->id);
    *pp = p;
    return 1;
}

BOOLEAN HidD_FreePreparsedData(preparsed *p) {
    if (!p || p->magic != PP_MAGIC) return 0;
    p->magic = 0;
    free(p);
    return 1;
}

static int layout_pp(const preparsed *p, hid_layout *L) {
    const df_line *d = p && p->magic == PP_MAGIC ? hid_device(p->id) : NULL;
    if (!d) return 0;
    layout_of(d, L);
    return 1;
}

typedef struct {
    USHORT Usage, UsagePage, InputReportByteLength, OutputReportByteLength, FeatureReportByteLength;
    USHORT Reserved[17];
    USHORT NumberLinkCollectionNodes, NumberInputButtonCaps, NumberInputValueCaps, NumberInputDataIndices;
    USHORT NumberOutputButtonCaps, NumberOutputValueCaps, NumberOutputDataIndices;
    USHORT NumberFeatureButtonCaps, NumberFeatureValueCaps, NumberFeatureDataIndices;
} HIDP_CAPS;

int HidP_GetCaps(const preparsed *p, HIDP_CAPS *c) {
    hid_layout L;
    if (!layout_pp(p, &L)) return HIDP_STATUS_INVALID_PREPARSED_DATA;
    memset(c, 0, sizeof *c);
    c->Usage = L.usage; c->UsagePage = L.page;
    c->InputReportByteLength = (USHORT)L.in_len;
    c->OutputReportByteLength = (USHORT)L.out_len;
    c->NumberLinkCollectionNodes = 1;
    c->NumberInputButtonCaps = L.nbuttons > 0;
    c->NumberInputValueCaps = (USHORT)(L.has_hat + L.naxes);
    c->NumberInputDataIndices = (USHORT)L.nindices;
    return HIDP_STATUS_SUCCESS;
}

typedef struct { USHORT a, b, c, d, e, f, DataIndexOrMax, g; } caps_union; /* Range / NotRange */
typedef struct {
    USHORT UsagePage; unsigned char ReportID; BOOLEAN IsAlias;
    USHORT BitField, LinkCollection, LinkUsage, LinkUsagePage;
    BOOLEAN IsRange, IsStringRange, IsDesignatorRange, IsAbsolute, HasNull, Reserved;
    USHORT BitSize, ReportCount, Reserved2[5];
    ULONG UnitsExp, Units;
    LONG LogicalMin, LogicalMax, PhysicalMin, PhysicalMax;
    USHORT u[8];
} HIDP_VALUE_CAPS;
typedef struct {
    USHORT UsagePage; unsigned char ReportID; BOOLEAN IsAlias;
    USHORT BitField, LinkCollection, LinkUsage, LinkUsagePage;
    BOOLEAN IsRange, IsStringRange, IsDesignatorRange, IsAbsolute;
    USHORT ReportCount, Reserved2; ULONG Reserved[9];
    USHORT u[8];
} HIDP_BUTTON_CAPS;

static void value_caps(const hid_layout *L, const hid_value *v, int hasNull, HIDP_VALUE_CAPS *c) {
    memset(c, 0, sizeof *c);
    c->UsagePage = v->page; c->ReportID = (unsigned char)L->rid; c->BitField = 2;
    c->LinkUsage = L->usage; c->LinkUsagePage = L->page;
    c->IsAbsolute = 1; c->HasNull = (BOOLEAN)hasNull;
    c->BitSize = (USHORT)v->bits; c->ReportCount = (USHORT)v->count;
    c->LogicalMin = v->min; c->LogicalMax = v->max; c->PhysicalMin = v->min; c->PhysicalMax = v->max;
    c->u[0] = v->usage;          /* NotRange.Usage */
    c->u[6] = (USHORT)v->index;  /* NotRange.DataIndex */
}

int HidP_GetValueCaps(int type, HIDP_VALUE_CAPS *caps, USHORT *len, const preparsed *p) {
    hid_layout L;
    if (!layout_pp(p, &L)) return HIDP_STATUS_INVALID_PREPARSED_DATA;
    if (type != 0) { *len = 0; return HIDP_STATUS_SUCCESS; }
    int n = L.has_hat + L.naxes, k = 0;
    if (L.has_hat && k < *len) value_caps(&L, &L.hat, 1, &caps[k++]);
    for (int i = 0; i < L.naxes && k < *len; i++) value_caps(&L, &L.axes[i], 0, &caps[k++]);
    int full = k == n;
    *len = (USHORT)k;
    return full ? HIDP_STATUS_SUCCESS : HIDP_STATUS_BUFFER_TOO_SMALL;
}

int HidP_GetButtonCaps(int type, HIDP_BUTTON_CAPS *caps, USHORT *len, const preparsed *p) {
    hid_layout L;
    if (!layout_pp(p, &L)) return HIDP_STATUS_INVALID_PREPARSED_DATA;
    if (type != 0 || L.nbuttons == 0) { *len = 0; return HIDP_STATUS_SUCCESS; }
    if (*len < 1) return HIDP_STATUS_BUFFER_TOO_SMALL;
    memset(caps, 0, sizeof *caps);
    caps->UsagePage = L.bpage; caps->ReportID = (unsigned char)L.rid; caps->BitField = 2;
    caps->LinkUsage = L.usage; caps->LinkUsagePage = L.page;
    caps->IsRange = 1; caps->IsAbsolute = 1; caps->ReportCount = 1;
    caps->u[0] = L.bmin; caps->u[1] = L.bmax;           /* Range.UsageMin/Max */
    caps->u[6] = 0; caps->u[7] = (USHORT)(L.nbuttons - 1); /* Range.DataIndexMin/Max */
    *len = 1;
    return HIDP_STATUS_SUCCESS;
}

ULONG HidP_MaxDataListLength(int type, const preparsed *p) {
    hid_layout L;
    if (type != 0 || !layout_pp(p, &L)) return 0;
    return (ULONG)L.nindices;
}

/* the checks every HidP_ report call makes: report type, length, id */
static int check_report(int type, const preparsed *p, const unsigned char *report, ULONG len, hid_layout *L) {
    if (!layout_pp(p, L)) return HIDP_STATUS_INVALID_PREPARSED_DATA;
    if (type != 0) return HIDP_STATUS_INVALID_REPORT_TYPE;
    if ((int)len != L->in_len) return HIDP_STATUS_INVALID_REPORT_LENGTH;
    if (report[0] != L->rid) return HIDP_STATUS_INCOMPATIBLE_REPORT_ID;
    return HIDP_STATUS_SUCCESS;
}

typedef struct { USHORT DataIndex, Reserved; ULONG RawValue; } HIDP_DATA;

int HidP_GetData(int type, HIDP_DATA *list, ULONG *len, const preparsed *p, const unsigned char *report, ULONG rlen) {
    hid_layout L;
    int st = check_report(type, p, report, rlen, &L);
    if (st != HIDP_STATUS_SUCCESS) { *len = 0; return st; }
    HIDP_DATA tmp[256]; ULONG n = 0;
    for (int i = 0; i < L.nbuttons; i++)
        if (get_bits(report, L.boffset + i, 1)) { tmp[n].DataIndex = (USHORT)i; tmp[n].Reserved = 0; tmp[n++].RawValue = 1; }
    if (L.has_hat) { tmp[n].DataIndex = (USHORT)L.hat.index; tmp[n].Reserved = 0; tmp[n++].RawValue = (ULONG)get_bits(report, L.hat.offset, L.hat.bits); }
    for (int i = 0; i < L.naxes; i++) {
        if (L.axes[i].count > 1) continue; /* value arrays are read with HidP_GetUsageValueArray */
        tmp[n].DataIndex = (USHORT)L.axes[i].index; tmp[n].Reserved = 0; tmp[n++].RawValue = (ULONG)get_bits(report, L.axes[i].offset, L.axes[i].bits);
    }
    if (n > *len) { *len = n; return HIDP_STATUS_BUFFER_TOO_SMALL; }
    memcpy(list, tmp, n * sizeof *tmp);
    *len = n;
    return HIDP_STATUS_SUCCESS;
}

int HidP_GetUsages(int type, USHORT page, USHORT link, USHORT *usages, ULONG *len, const preparsed *p, const unsigned char *report, ULONG rlen) {
    hid_layout L;
    int st = check_report(type, p, report, rlen, &L);
    if (st != HIDP_STATUS_SUCCESS) { *len = 0; return st; }
    if (L.nbuttons == 0 || page != L.bpage) { *len = 0; return HIDP_STATUS_USAGE_NOT_FOUND; }
    ULONG n = 0, cap = *len;
    for (int i = 0; i < L.nbuttons; i++)
        if (get_bits(report, L.boffset + i, 1)) { if (n < cap) usages[n] = (USHORT)(L.bmin + i); n++; }
    *len = n;
    return n > cap ? HIDP_STATUS_BUFFER_TOO_SMALL : HIDP_STATUS_SUCCESS;
}

int HidP_GetUsageValueArray(int type, USHORT page, USHORT link, USHORT usage, unsigned char *buf, USHORT blen, const preparsed *p, const unsigned char *report, ULONG rlen) {
    hid_layout L;
    int st = check_report(type, p, report, rlen, &L);
    if (st != HIDP_STATUS_SUCCESS) return st;
    for (int i = 0; i < L.naxes; i++) {
        hid_value *v = &L.axes[i];
        if (v->page != page || v->usage != usage) continue;
        if (v->count < 2) return HIDP_STATUS_NOT_VALUE_ARRAY;
        int bits = v->bits * v->count;
        if (blen * 8 < bits) return HIDP_STATUS_BUFFER_TOO_SMALL;
        memset(buf, 0, blen);
        for (int b = 0; b < bits; b++)
            if (get_bits(report, v->offset + b, 1)) buf[b >> 3] |= (unsigned char)(1 << (b & 7));
        return HIDP_STATUS_SUCCESS;
    }
    return HIDP_STATUS_USAGE_NOT_FOUND;
}

/* ---- setupapi.dll: the device set of the HID interface class; cfgmgr calls ---- */
typedef struct { uint32_t d1; uint16_t d2, d3; unsigned char d4[8]; } GUID;
static const GUID hid_guid = { 0x4D1E55B2, 0xF16F, 0x11CF, { 0x88, 0xCB, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30 } };
#define DEVINST_BASE 0x1000
#define CR_SUCCESS 0
#define CR_NO_SUCH_DEVNODE 0x0D

typedef struct { uint32_t magic; int count; char ids[32][64]; } device_set;
#define SET_MAGIC 0x53455453u
typedef struct { ULONG cbSize; GUID ClassGuid; ULONG DevInst; uintptr_t Reserved; } SP_DEVINFO_DATA;
typedef struct { ULONG cbSize; GUID InterfaceClassGuid; ULONG Flags; uintptr_t Reserved; } SP_DEVICE_INTERFACE_DATA;

void HidD_GetHidGuid(GUID *g) { if (g) *g = hid_guid; }

intptr_t SetupDiGetClassDevsW(const GUID *g, const uint16_t *enumerator, intptr_t parent, ULONG flags) {
    device_set *s = calloc(1, sizeof *s);
    s->magic = SET_MAGIC;
    if (g && !memcmp(g, &hid_guid, sizeof *g))
        for (int i = 0; i < df_count() && s->count < 32; i++) {
            const df_line *l = df_get(i);
            if (!strcmp(l->verb, "device") && hid_device(l->id) == l) snprintf(s->ids[s->count++], 64, "%s", l->id);
        }
    return (intptr_t)s;
}

static const df_line *set_member(intptr_t set, ULONG devinst) {
    device_set *s = (device_set *)set;
    if (!s || s->magic != SET_MAGIC) return NULL;
    const df_line *l = df_get((int)devinst - DEVINST_BASE);
    for (int i = 0; l && i < s->count; i++) if (!strcmp(s->ids[i], l->id)) return hid_device(l->id);
    return NULL;
}

int SetupDiEnumDeviceInfo(intptr_t set, ULONG index, SP_DEVINFO_DATA *info) {
    device_set *s = (device_set *)set;
    if (!s || s->magic != SET_MAGIC || (int)index >= s->count || !info) return 0;
    const df_line *l = hid_device(s->ids[index]);
    if (!l) return 0;
    info->ClassGuid = hid_guid;
    info->DevInst = (ULONG)(DEVINST_BASE + line_index(l));
    info->Reserved = 0;
    return 1;
}

int SetupDiEnumDeviceInterfaces(intptr_t set, SP_DEVINFO_DATA *info, const GUID *g, ULONG index, SP_DEVICE_INTERFACE_DATA *data) {
    if (!info || !data || index != 0 || !set_member(set, info->DevInst)) return 0;
    data->InterfaceClassGuid = hid_guid;
    data->Flags = 1; /* SPINT_ACTIVE */
    data->Reserved = info->DevInst;
    return 1;
}

static int utf16_put(unsigned char *buf, int cap, const char *s) {
    int n = (int)strlen(s);
    if (!buf || cap < (n + 1) * 2) return 0;
    df_wide((uint16_t *)buf, n + 1, s);
    return 1;
}

int SetupDiGetDeviceInterfaceDetailW(intptr_t set, SP_DEVICE_INTERFACE_DATA *data, unsigned char *detail, ULONG size, ULONG *required, void *info) {
    const df_line *d = data ? set_member(set, (ULONG)data->Reserved) : NULL;
    if (!d) return 0;
    char path[512]; hid_device_path(d, path, sizeof path);
    ULONG need = 4 + (ULONG)(strlen(path) + 1) * 2;
    if (required) *required = need;
    if (!detail || size < need) return 0;
    return utf16_put(detail + 4, (int)size - 4, path);
}

static void instance_id(const df_line *d, char *buf, int cap) {
    snprintf(buf, cap, "HID\\VID_%04lX&PID_%04lX\\%s", df_int(d, "vid", 0), df_int(d, "pid", 0), d->id);
}

int SetupDiGetDeviceInstanceIdW(intptr_t set, SP_DEVINFO_DATA *info, unsigned char *buf, ULONG chars, ULONG *required) {
    const df_line *d = info ? set_member(set, info->DevInst) : NULL;
    if (!d) return 0;
    char id[256]; instance_id(d, id, sizeof id);
    if (required) *required = (ULONG)strlen(id) + 1;
    return utf16_put(buf, (int)chars * 2, id);
}

static int string_property(const char *value, ULONG *type, unsigned char *buf, ULONG size, ULONG *required) {
    if (!value) { if (required) *required = 0; return 0; }
    ULONG need = (ULONG)(strlen(value) + 1) * 2;
    if (required) *required = need;
    if (type) *type = 1; /* REG_SZ */
    return size >= need && utf16_put(buf, (int)size, value);
}

int SetupDiGetDeviceRegistryPropertyW(intptr_t set, SP_DEVINFO_DATA *info, ULONG prop, ULONG *type, unsigned char *buf, ULONG size, ULONG *required) {
    const df_line *d = info ? set_member(set, info->DevInst) : NULL;
    if (!d) { if (required) *required = 0; return 0; }
    const char *key = prop == 0 ? "desc" : prop == 11 ? "maker" : prop == 12 ? "friendly" : prop == 13 ? "location" : NULL;
    return string_property(key ? df_value(d, key) : NULL, type, buf, size, required);
}

typedef struct { GUID fmtid; ULONG pid; } DEVPROPKEY;
static const GUID bus_reported_desc = { 0x540b947e, 0x8b40, 0x45bc, { 0xa8, 0xa2, 0x6a, 0x0b, 0x89, 0x4c, 0xbd, 0xa2 } };

int SetupDiGetDevicePropertyW(intptr_t set, SP_DEVINFO_DATA *info, const DEVPROPKEY *key, uint64_t *type, unsigned char *buf, ULONG size, ULONG *required, ULONG flags) {
    const df_line *d = info ? set_member(set, info->DevInst) : NULL;
    if (!d || !key || memcmp(&key->fmtid, &bus_reported_desc, sizeof(GUID)) || key->pid != 4) { if (required) *required = 0; return 0; }
    ULONG t = 0;
    int ok = string_property(df_value(d, "name"), &t, buf, size, required);
    if (type) *type = 0x12; /* DEVPROP_TYPE_STRING */
    return ok;
}

int SetupDiDestroyDeviceInfoList(intptr_t set) {
    device_set *s = (device_set *)set;
    if (!s || s->magic != SET_MAGIC) return 0;
    s->magic = 0;
    free(s);
    return 1;
}

/* the device file has no device tree: HID devices have no child or sibling node; the only parent is
   the Bluetooth HID node (BTHENUM) of a device with bluetooth=<address, 12 hex digits> */
#define BTHENUM_BASE 0x8000
int CM_Get_Child(ULONG *out, ULONG devinst, ULONG flags) { return CR_NO_SUCH_DEVNODE; }
int CM_Get_Sibling(ULONG *out, ULONG devinst, ULONG flags) { return CR_NO_SUCH_DEVNODE; }

static const df_line *devinst_device(ULONG devinst) {
    const df_line *l = df_get((int)devinst - DEVINST_BASE);
    return l && !strcmp(l->verb, "device") ? hid_device(l->id) : NULL;
}

/* the hid device below a Bluetooth HID node */
static const df_line *bthenum_device(ULONG devinst) {
    if (devinst < BTHENUM_BASE) return NULL;
    const df_line *d = devinst_device(devinst - BTHENUM_BASE + DEVINST_BASE);
    return d && df_value(d, "bluetooth") ? d : NULL;
}

int CM_Get_Parent(ULONG *out, ULONG devinst, ULONG flags) {
    const df_line *d = devinst < BTHENUM_BASE ? devinst_device(devinst) : NULL;
    if (!d || !df_value(d, "bluetooth")) return CR_NO_SUCH_DEVNODE;
    *out = devinst - DEVINST_BASE + BTHENUM_BASE;
    return CR_SUCCESS;
}

static int node_id(ULONG devinst, char *id, int cap) {
    const df_line *d = bthenum_device(devinst);
    if (d) {
        char addr[13]; snprintf(addr, sizeof addr, "%s", df_value(d, "bluetooth"));
        for (char *c = addr; *c; c++) if (*c >= 'a' && *c <= 'z') *c -= 32;
        snprintf(id, cap, "BTHENUM\\{00001124-0000-1000-8000-00805f9b34fb}_VID&0002%04lX_PID&%04lX\\8&0&0&%s_C00000000",
                 df_int(d, "vid", 0), df_int(d, "pid", 0), addr);
        return 1;
    }
    d = devinst_device(devinst);
    if (!d) return 0;
    instance_id(d, id, cap);
    return 1;
}

int CM_Get_Device_ID_Size(ULONG *len, ULONG devinst, ULONG flags) {
    char id[256];
    if (!node_id(devinst, id, sizeof id)) return CR_NO_SUCH_DEVNODE;
    *len = (ULONG)strlen(id);
    return CR_SUCCESS;
}

int CM_Get_Device_IDW(ULONG devinst, unsigned char *buf, ULONG chars, ULONG flags) {
    char id[256];
    if (!node_id(devinst, id, sizeof id)) return CR_NO_SUCH_DEVNODE;
    return utf16_put(buf, (int)chars * 2, id) ? CR_SUCCESS : 0x1A; /* CR_BUFFER_SMALL */
}

/* HidD_GetInputReport: the newest report line of the device, when it has the device's report length */
BOOLEAN HidD_GetInputReport(intptr_t h, unsigned char *buf, ULONG len) {
    const df_line *d = hid_device_for_handle(h);
    if (!d || !buf) return 0;
    unsigned char tmp[512];
    int n = hid_input_report(d->id, 0, tmp, sizeof tmp);
    if (n <= 0 || n != (int)len) return 0;
    memcpy(buf, tmp, n);
    return 1;
}
