/* Stand-in for the user32 Raw Input functions (device list and info, registration, GetRawInputData) and
   the keyboard, cursor, focus and system-metric queries that the Raw Input source, its keyboard and its
   mouse call. Keyboards and mice are the device file's `keyboard` and `mouse` devices; HID devices are
   the `hid` devices of the HID stand-in (hid.h: same handles, paths and reports). At each new frame the
   frame clock calls StandIn_DispatchRawInput: every `key`, `move`, `button`, `wheel` and `hwheel` line
   of that frame (for a present device) becomes one raw input record, and WM_INPUT carrying its handle is
   sent (through the window stand-in's SendMessageW) to the window registered for the keyboard (usage
   1/6) or mouse (1/2); a hid device's `report` line of that frame goes to the window registered for the
   device's usage page and usage.
   Verbs and keys are listed in README.md ("Device file: Raw Input source, keyboard, mouse"). */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include "devicefile.h"
#include "hid.h"

typedef uint16_t WCHAR;

#define WM_INPUT 0x00FF
#define RIM_TYPEMOUSE 0
#define RIM_TYPEKEYBOARD 1
#define RIM_TYPEHID 2
#define RIDI_DEVICENAME 0x20000007
#define RIDI_DEVICEINFO 0x2000000b
#define RID_INPUT 0x10000003
#define RID_HEADER 0x10000005
#define RIDEV_REMOVE 0x00000001
#define RI_KEY_BREAK 1
#define RI_KEY_E0 2
#define MAX_REGS 32
#define MAX_RECORDS 256
#define HANDLE_BASE 0x5000
#define RECORD_BASE 0x7000

/* the window stand-in (notify.c) delivers messages to window procedures */
extern intptr_t SendMessageW(intptr_t hwnd, uint32_t msg, intptr_t wParam, intptr_t lParam) __attribute__((weak));

typedef struct { void *hDevice; uint32_t dwType; } RAWINPUTDEVICELIST;
typedef struct { uint16_t usUsagePage, usUsage; uint32_t dwFlags; intptr_t hwndTarget; } RAWINPUTDEVICE;
typedef struct { uint32_t dwType, dwSize; void *hDevice; uintptr_t wParam; } RAWINPUTHEADER;
typedef struct {
    uint16_t usFlags, pad; uint16_t usButtonFlags, usButtonData; uint32_t ulRawButtons;
    int32_t lLastX, lLastY; uint32_t ulExtraInformation;
} RAWMOUSE;
typedef struct { uint16_t MakeCode, Flags, Reserved, VKey; uint32_t Message, ExtraInformation; } RAWKEYBOARD;
typedef struct { RAWINPUTHEADER header; union { RAWMOUSE mouse; RAWKEYBOARD keyboard; uint8_t hid[72]; } data; } RAWINPUT;
typedef struct {
    uint32_t cbSize, dwType;
    union {
        struct { uint32_t dwId, dwNumberOfButtons, dwSampleRate; int32_t fHasHorizontalWheel; } mouse;
        struct { uint32_t dwType, dwSubType, dwKeyboardMode, dwNumberOfFunctionKeys, dwNumberOfIndicators, dwNumberOfKeysTotal; } keyboard;
        struct { uint32_t dwVendorId, dwProductId, dwVersionNumber; uint16_t usUsagePage, usUsage; } hid;
    } u;
} RID_DEVICE_INFO;
typedef struct { int32_t x, y; } POINT;
typedef struct { int32_t left, top, right, bottom; } RECT;

static RAWINPUTDEVICE regs[MAX_REGS];
static int nregs;
static RAWINPUT records[MAX_RECORDS];
static int next_record;
static int last_frame;

/* name (the DirectX wrapper's Keys names), virtual key, scan code, extended (E0) */
static const struct { const char *name; uint8_t vk, scan, e0; } keys[] = {
    {"Escape",0x1B,0x01,0},{"D1",0x31,0x02,0},{"D2",0x32,0x03,0},{"D3",0x33,0x04,0},{"D4",0x34,0x05,0},{"D5",0x35,0x06,0},
    {"D6",0x36,0x07,0},{"D7",0x37,0x08,0},{"D8",0x38,0x09,0},{"D9",0x39,0x0A,0},{"D0",0x30,0x0B,0},{"OemMinus",0xBD,0x0C,0},
    {"Oemplus",0xBB,0x0D,0},{"Back",0x08,0x0E,0},{"Tab",0x09,0x0F,0},{"Q",0x51,0x10,0},{"W",0x57,0x11,0},{"E",0x45,0x12,0},
    {"R",0x52,0x13,0},{"T",0x54,0x14,0},{"Y",0x59,0x15,0},{"U",0x55,0x16,0},{"I",0x49,0x17,0},{"O",0x4F,0x18,0},{"P",0x50,0x19,0},
    {"OemOpenBrackets",0xDB,0x1A,0},{"OemCloseBrackets",0xDD,0x1B,0},{"Return",0x0D,0x1C,0},{"LControlKey",0xA2,0x1D,0},
    {"A",0x41,0x1E,0},{"S",0x53,0x1F,0},{"D",0x44,0x20,0},{"F",0x46,0x21,0},{"G",0x47,0x22,0},{"H",0x48,0x23,0},{"J",0x4A,0x24,0},
    {"K",0x4B,0x25,0},{"L",0x4C,0x26,0},{"OemSemicolon",0xBA,0x27,0},{"Oem7",0xDE,0x28,0},{"Oemtilde",0xC0,0x29,0},
    {"LShiftKey",0xA0,0x2A,0},{"OemPipe",0xDC,0x2B,0},{"Z",0x5A,0x2C,0},{"X",0x58,0x2D,0},{"C",0x43,0x2E,0},{"V",0x56,0x2F,0},
    {"B",0x42,0x30,0},{"N",0x4E,0x31,0},{"M",0x4D,0x32,0},{"Oemcomma",0xBC,0x33,0},{"OemPeriod",0xBE,0x34,0},
    {"OemQuestion",0xBF,0x35,0},{"RShiftKey",0xA1,0x36,0},{"Multiply",0x6A,0x37,0},{"LMenu",0xA4,0x38,0},{"Space",0x20,0x39,0},
    {"Capital",0x14,0x3A,0},{"F1",0x70,0x3B,0},{"F2",0x71,0x3C,0},{"F3",0x72,0x3D,0},{"F4",0x73,0x3E,0},{"F5",0x74,0x3F,0},
    {"F6",0x75,0x40,0},{"F7",0x76,0x41,0},{"F8",0x77,0x42,0},{"F9",0x78,0x43,0},{"F10",0x79,0x44,0},{"NumLock",0x90,0x45,0},
    {"Scroll",0x91,0x46,0},{"NumPad7",0x67,0x47,0},{"NumPad8",0x68,0x48,0},{"NumPad9",0x69,0x49,0},{"Subtract",0x6D,0x4A,0},
    {"NumPad4",0x64,0x4B,0},{"NumPad5",0x65,0x4C,0},{"NumPad6",0x66,0x4D,0},{"Add",0x6B,0x4E,0},{"NumPad1",0x61,0x4F,0},
    {"NumPad2",0x62,0x50,0},{"NumPad3",0x63,0x51,0},{"NumPad0",0x60,0x52,0},{"Decimal",0x6E,0x53,0},{"OemBackslash",0xE2,0x56,0},
    {"F11",0x7A,0x57,0},{"F12",0x7B,0x58,0},{"F13",0x7C,0x64,0},{"F14",0x7D,0x65,0},{"F15",0x7E,0x66,0},{"F16",0x7F,0x67,0},
    {"RControlKey",0xA3,0x1D,1},{"RMenu",0xA5,0x38,1},{"Divide",0x6F,0x35,1},{"Home",0x24,0x47,1},{"Up",0x26,0x48,1},
    {"Prior",0x21,0x49,1},{"Left",0x25,0x4B,1},{"Right",0x27,0x4D,1},{"End",0x23,0x4F,1},{"Down",0x28,0x50,1},
    {"Next",0x22,0x51,1},{"Insert",0x2D,0x52,1},{"Delete",0x2E,0x53,1},{"LWin",0x5B,0x5B,1},{"RWin",0x5C,0x5C,1},{"Apps",0x5D,0x5D,1},
};
#define NKEYS ((int)(sizeof keys / sizeof keys[0]))

static int key_index(const char *name) {
    for (int i = 0; name && i < NKEYS; i++) if (!strcasecmp(keys[i].name, name)) return i;
    return -1;
}

/* the generic virtual key Windows reports in a raw keyboard record for a left/right modifier */
static uint8_t raw_vk(uint8_t vk) {
    if (vk == 0xA0 || vk == 0xA1) return 0x10;
    if (vk == 0xA2 || vk == 0xA3) return 0x11;
    if (vk == 0xA4 || vk == 0xA5) return 0x12;
    return vk;
}

static const char *dev_type(const df_line *dev) { return df_arg(dev, 0); }
static int is_keyboard(const df_line *d) { return d && dev_type(d) && !strcmp(dev_type(d), "keyboard"); }
static int is_mouse(const df_line *d) { return d && dev_type(d) && !strcmp(dev_type(d), "mouse"); }
static int is_hid(const df_line *d) { return d && dev_type(d) && !strcmp(dev_type(d), "hid"); }
static int is_raw_device(const df_line *d) { return is_keyboard(d) || is_mouse(d) || is_hid(d); }

/* the present raw input devices, in file order; handle = HANDLE_BASE + index of the device line */
static int present_devices(const df_line **out, intptr_t *handles, int max) {
    int n = 0;
    for (int i = 0; i < df_count() && n < max; i++) {
        const df_line *l = df_get(i);
        if (strcmp(l->verb, "device") || df_device(l->id) != l || !is_raw_device(l)) continue;
        if (out) out[n] = l;
        if (handles) handles[n] = is_hid(l) ? hid_device_handle(l->id) : HANDLE_BASE + i;
        n++;
    }
    return n;
}

static const df_line *device_of_handle(intptr_t h) {
    const df_line *hid = hid_device_for_handle(h);
    if (hid) return hid;
    if (h < HANDLE_BASE || h >= HANDLE_BASE + 0x1000) return NULL;
    const df_line *l = df_get((int)(h - HANDLE_BASE));
    return l && !strcmp(l->verb, "device") && df_device(l->id) == l && is_raw_device(l) ? l : NULL;
}

static intptr_t handle_of(const df_line *dev) {
    if (is_hid(dev)) return hid_device_handle(dev->id);
    for (int i = 0; i < df_count(); i++) if (df_get(i) == dev) return HANDLE_BASE + i;
    return 0;
}

static int rim_type(const df_line *d) { return is_mouse(d) ? RIM_TYPEMOUSE : is_keyboard(d) ? RIM_TYPEKEYBOARD : RIM_TYPEHID; }

uint32_t GetRawInputDeviceList(RAWINPUTDEVICELIST *list, uint32_t *count, uint32_t size) {
    const df_line *devs[128];
    intptr_t handles[128];
    int n = present_devices(devs, handles, 128);
    if (!count || size != sizeof(RAWINPUTDEVICELIST)) return (uint32_t)-1;
    if (!list) { *count = (uint32_t)n; return 0; }
    if (*count < (uint32_t)n) { *count = (uint32_t)n; return (uint32_t)-1; }
    for (int i = 0; i < n; i++) { list[i].hDevice = (void *)handles[i]; list[i].dwType = (uint32_t)rim_type(devs[i]); }
    return (uint32_t)n;
}

uint32_t GetRawInputDeviceInfoW(intptr_t device, uint32_t command, void *data, uint32_t *size) {
    const df_line *d = device_of_handle(device);
    if (!d || !size) return (uint32_t)-1;
    if (command == RIDI_DEVICENAME) {
        char name[512];
        hid_device_path(d, name, sizeof name);
        uint32_t need = (uint32_t)strlen(name) + 1;
        if (!data) { *size = need; return 0; }
        if (*size < need) { *size = need; return (uint32_t)-1; }
        df_wide((WCHAR *)data, (int)need, name);
        return need;
    }
    if (command == RIDI_DEVICEINFO) {
        uint32_t need = sizeof(RID_DEVICE_INFO);
        if (!data) { *size = need; return 0; }
        if (*size < need) { *size = need; return (uint32_t)-1; }
        RID_DEVICE_INFO info;
        memset(&info, 0, sizeof info);
        info.cbSize = need;
        info.dwType = (uint32_t)rim_type(d);
        if (is_mouse(d)) {
            info.u.mouse.dwId = (uint32_t)df_int(d, "id", 0);
            info.u.mouse.dwNumberOfButtons = (uint32_t)df_int(d, "buttons", 5);
            info.u.mouse.fHasHorizontalWheel = (int32_t)df_int(d, "hwheel", 0);
        } else if (is_keyboard(d)) {
            info.u.keyboard.dwType = 4;
            info.u.keyboard.dwNumberOfKeysTotal = (uint32_t)df_int(d, "keys", NKEYS);
        } else {
            info.u.hid.dwVendorId = (uint32_t)df_int(d, "vid", 0);
            info.u.hid.dwProductId = (uint32_t)df_int(d, "pid", 0);
            info.u.hid.dwVersionNumber = (uint32_t)df_int(d, "version", 0);
            info.u.hid.usUsagePage = (uint16_t)df_int(d, "page", 1);
            info.u.hid.usUsage = (uint16_t)df_int(d, "usage", 5);
        }
        memcpy(data, &info, need);
        return need;
    }
    return (uint32_t)-1;
}

int RegisterRawInputDevices(const RAWINPUTDEVICE *devices, uint32_t count, uint32_t size) {
    if (!devices || size != sizeof(RAWINPUTDEVICE)) return 0;
    for (uint32_t i = 0; i < count; i++) {
        const RAWINPUTDEVICE *r = &devices[i];
        int slot = -1;
        for (int j = 0; j < nregs; j++) if (regs[j].usUsagePage == r->usUsagePage && regs[j].usUsage == r->usUsage) slot = j;
        if (r->dwFlags & RIDEV_REMOVE) {
            if (slot >= 0) regs[slot] = regs[--nregs];
            continue;
        }
        if (slot < 0) {
            if (nregs == MAX_REGS) return 0;
            slot = nregs++;
        }
        regs[slot] = *r;
    }
    return 1;
}

uint32_t GetRawInputData(intptr_t handle, uint32_t command, void *data, uint32_t *size, uint32_t headerSize) {
    int slot = (int)(handle - RECORD_BASE);
    if (slot < 0 || slot >= MAX_RECORDS || !size || headerSize != sizeof(RAWINPUTHEADER)) return (uint32_t)-1;
    RAWINPUT *r = &records[slot];
    uint32_t need = command == RID_HEADER ? sizeof(RAWINPUTHEADER) : command == RID_INPUT ? r->header.dwSize : 0;
    if (!need) return (uint32_t)-1;
    if (!data) { *size = need; return 0; }
    if (*size < need) return (uint32_t)-1;
    memcpy(data, r, need);
    return need;
}

/* the target window of the registration for a usage, 0 if none */
static intptr_t target_of(uint16_t page, uint16_t usage) {
    for (int j = 0; j < nregs; j++) if (regs[j].usUsagePage == page && regs[j].usUsage == usage) return regs[j].hwndTarget;
    return 0;
}

static RAWINPUT *new_record(const df_line *dev, uint32_t type, uint32_t dataSize) {
    RAWINPUT *r = &records[next_record];
    memset(r, 0, sizeof *r);
    r->header.dwType = type;
    r->header.dwSize = sizeof(RAWINPUTHEADER) + dataSize;
    r->header.hDevice = (void *)handle_of(dev);
    return r;
}

static void send_record(RAWINPUT *r, intptr_t target) {
    intptr_t h = RECORD_BASE + (r - records);
    next_record = (next_record + 1) % MAX_RECORDS;
    if (target && SendMessageW) SendMessageW(target, WM_INPUT, 0, h);
}

static void key_record(const df_line *l, const df_line *dev) {
    int k = key_index(df_arg(l, 0));
    const char *state = df_arg(l, 1);
    if (k < 0 || !state || (strcasecmp(state, "down") && strcasecmp(state, "up"))) {
        fprintf(stderr, "[device file] line \"%d key %s\": needs a key name and down or up\n", l->frame, l->id);
        return;
    }
    int up = !strcasecmp(state, "up");
    int alt = keys[k].vk == 0xA4 || keys[k].vk == 0xA5;
    RAWINPUT *r = new_record(dev, RIM_TYPEKEYBOARD, sizeof(RAWKEYBOARD));
    r->data.keyboard.MakeCode = keys[k].scan;
    r->data.keyboard.Flags = (uint16_t)((up ? RI_KEY_BREAK : 0) | (keys[k].e0 ? RI_KEY_E0 : 0));
    r->data.keyboard.VKey = raw_vk(keys[k].vk);
    r->data.keyboard.Message = alt ? (up ? 0x0105 : 0x0104) : (up ? 0x0101 : 0x0100);
    send_record(r, target_of(1, 6));
}

static void mouse_record(const df_line *l, const df_line *dev) {
    RAWINPUT *r = new_record(dev, RIM_TYPEMOUSE, sizeof(RAWMOUSE));
    RAWMOUSE *m = &r->data.mouse;
    if (!strcmp(l->verb, "move")) {
        const char *x = df_arg(l, 0), *y = df_arg(l, 1);
        if (!x || !y) { fprintf(stderr, "[device file] line \"%d move %s\": needs dx dy\n", l->frame, l->id); return; }
        m->lLastX = (int32_t)strtol(x, NULL, 0);
        m->lLastY = (int32_t)strtol(y, NULL, 0);
    } else if (!strcmp(l->verb, "button")) {
        static const char *names[] = {"left", "right", "middle", "x1", "x2"};
        const char *b = df_arg(l, 0), *state = df_arg(l, 1);
        int i = 0;
        while (i < 5 && !(b && !strcasecmp(b, names[i]))) i++;
        if (i == 5 || !state || (strcasecmp(state, "down") && strcasecmp(state, "up"))) {
            fprintf(stderr, "[device file] line \"%d button %s\": needs left|right|middle|x1|x2 and down or up\n", l->frame, l->id);
            return;
        }
        m->usButtonFlags = (uint16_t)(1u << (2 * i + (strcasecmp(state, "up") ? 0 : 1)));
    } else {
        const char *d = df_arg(l, 0);
        if (!d) { fprintf(stderr, "[device file] line \"%d %s %s\": needs a delta\n", l->frame, l->verb, l->id); return; }
        m->usButtonFlags = !strcmp(l->verb, "wheel") ? 0x0400 : 0x0800;
        m->usButtonData = (uint16_t)(int16_t)strtol(d, NULL, 0);
    }
    m->ulRawButtons = m->usButtonFlags;
    send_record(r, target_of(1, 2));
}

/* RAWHID: one input report of a hid device, to the window registered for its usage page and usage */
static void hid_record(const df_line *l, const df_line *dev) {
    unsigned char report[64];
    int n = hid_input_report(dev->id, 1, report, (int)sizeof report);
    if (n <= 0) return;
    RAWINPUT *r = new_record(dev, RIM_TYPEHID, 8 + (uint32_t)n);
    uint32_t size = (uint32_t)n, count = 1;
    memcpy(r->data.hid, &size, 4);
    memcpy(r->data.hid + 4, &count, 4);
    memcpy(r->data.hid + 8, report, (size_t)n);
    send_record(r, target_of((uint16_t)df_int(dev, "page", 1), (uint16_t)df_int(dev, "usage", 5)));
}

/* called by the frame clock at each new frame: the input lines of every frame since the last one */
void StandIn_DispatchRawInput(void) {
    int now = df_frame();
    if (now < last_frame) last_frame = now - 1;
    for (int f = last_frame + 1; f <= now; f++) {
        for (int i = 0; i < df_count(); i++) {
            const df_line *l = df_get(i);
            if (l->frame != f) continue;
            const df_line *dev = df_device(l->id);
            if (!strcmp(l->verb, "key") && is_keyboard(dev)) key_record(l, dev);
            else if ((!strcmp(l->verb, "move") || !strcmp(l->verb, "button") || !strcmp(l->verb, "wheel") ||
                      !strcmp(l->verb, "hwheel")) && is_mouse(dev)) mouse_record(l, dev);
            else if (!strcmp(l->verb, "report") && is_hid(dev)) hid_record(l, dev);
        }
    }
    last_frame = now;
}

/* --- key states, keyboard layout --- */

/* whether any present keyboard holds the virtual key (left/right or generic) at the current frame */
static int key_held(int vk) {
    for (int k = 0; k < NKEYS; k++) {
        if (keys[k].vk != vk && raw_vk(keys[k].vk) != vk) continue;
        for (int i = 0; i < df_count(); i++) {
            const df_line *l = df_get(i);
            if (strcmp(l->verb, "device") || df_device(l->id) != l || !is_keyboard(l)) continue;
            const df_line *last = NULL;
            for (int j = 0; j < df_count(); j++) {
                const df_line *e = df_get(j);
                if (e->frame <= df_frame() && !strcmp(e->verb, "key") && !strcmp(e->id, l->id) && key_index(df_arg(e, 0)) == k) last = e;
            }
            if (last && df_arg(last, 1) && !strcasecmp(df_arg(last, 1), "down")) return 1;
        }
    }
    return 0;
}

int16_t GetKeyState(int vk) { return key_held(vk) ? (int16_t)0x8000 : 0; }
int16_t GetAsyncKeyState(int vk) { return key_held(vk) ? (int16_t)0x8000 : 0; }

int GetKeyboardState(uint8_t *states) {
    if (!states) return 0;
    for (int vk = 0; vk < 256; vk++) states[vk] = key_held(vk) ? 0x80 : 0;
    return 1;
}

uint32_t MapVirtualKeyW(uint32_t code, uint32_t mapType) {
    for (int k = 0; k < NKEYS; k++) {
        if (mapType == 0 && keys[k].vk == code) return keys[k].scan;                 /* MAPVK_VK_TO_VSC */
        if ((mapType == 1 || mapType == 3) && !keys[k].e0 && keys[k].scan == code)  /* MAPVK_VSC_TO_VK(_EX) */
            return mapType == 1 ? raw_vk(keys[k].vk) : keys[k].vk;
    }
    return 0;
}

/* the layout of the first present keyboard (`layout=` eight hex digits, default 00000409) */
static const char *layout_name(void) {
    for (int i = 0; i < df_count(); i++) {
        const df_line *l = df_get(i);
        if (!strcmp(l->verb, "device") && df_device(l->id) == l && is_keyboard(l) && df_value(l, "layout")) return df_value(l, "layout");
    }
    return "00000409";
}

intptr_t GetKeyboardLayout(uint32_t thread) {
    long id = strtol(layout_name(), NULL, 16);
    return (intptr_t)((id << 16) | id);
}

int GetKeyboardLayoutNameW(WCHAR *name) {
    const char *s = layout_name();
    size_t n = strlen(s);
    if (!name || n > 8) return 0;
    df_wide(name, (int)n + 1, s);
    return 1;
}

/* --- windows, cursor, system metrics: a console host has no window of its own --- */

intptr_t GetActiveWindow(void) { return 0; }
intptr_t GetForegroundWindow(void) { return 0; }
int ClientToScreen(intptr_t hwnd, POINT *p) { return 0; }
int GetClientRect(intptr_t hwnd, RECT *r) { return 0; }
int GetWindowRect(intptr_t hwnd, RECT *r) { return 0; }
intptr_t OpenInputDesktop(uint32_t flags, int inherit, uint32_t access) { return 0; }
int CloseDesktop(intptr_t desktop) { return 1; }

/* the cursor: the sum of every mouse's moves up to the current frame */
int GetCursorPos(POINT *p) {
    if (!p) return 0;
    p->x = p->y = 0;
    for (int i = 0; i < df_count(); i++) {
        const df_line *l = df_get(i);
        if (l->frame > df_frame() || strcmp(l->verb, "move") || !df_arg(l, 1)) continue;
        p->x += (int32_t)strtol(df_arg(l, 0), NULL, 0);
        p->y += (int32_t)strtol(df_arg(l, 1), NULL, 0);
    }
    return 1;
}

int GetSystemMetrics(int index) {
    const df_line *devs[128];
    int n = present_devices(devs, NULL, 128), mice = 0, swap = 0;
    for (int i = 0; i < n; i++) if (is_mouse(devs[i])) { mice++; swap |= (int)df_int(devs[i], "swap", 0); }
    switch (index) {
        case 19: return mice > 0;   /* SM_MOUSEPRESENT */
        case 23: return swap;       /* SM_SWAPBUTTON */
        default: return 0;          /* screen sizes: no display */
    }
}
