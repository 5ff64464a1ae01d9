/* Stand-in for the user32 functions of message-only windows, window procedures, window longs, device
   notifications (RegisterDeviceNotification) and WH_CALLWNDPROC hooks. A window keeps its class's window
   procedure and every message sent to it goes through that procedure (after the WH_CALLWNDPROC hooks).
   The frame clock calls StandIn_DispatchMessages at each new frame: for every device that arrives, leaves
   or is about to leave at that frame in the device file, each window registered for the device's interface
   class gets WM_DEVICECHANGE with DBT_DEVICEARRIVAL / DBT_DEVICEREMOVECOMPLETE / DBT_DEVICEREMOVEPENDING
   and a DEV_BROADCAST_DEVICEINTERFACE_W holding the class and the device path, as Windows sends it; for
   every `focus` line at that frame, every window the stand-in holds gets WM_KILLFOCUS (`lost`) or
   WM_SETFOCUS (`gained`) with wParam 0 (the other window is none of this process's); in file order. */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>
#include <sys/syscall.h>
#include "devicefile.h"

typedef uint16_t WCHAR;
typedef intptr_t (*WNDPROC)(intptr_t hwnd, uint32_t msg, intptr_t wParam, intptr_t lParam);
typedef intptr_t (*HOOKPROC)(int code, intptr_t wParam, intptr_t lParam);

#define WM_CREATE 0x0001
#define WM_DESTROY 0x0002
#define WM_SETFOCUS 0x0007
#define WM_KILLFOCUS 0x0008
#define WM_NCCREATE 0x0081
#define WM_NCDESTROY 0x0082
#define WM_DEVICECHANGE 0x0219
#define DBT_DEVICEARRIVAL 0x8000
#define DBT_DEVICEREMOVEPENDING 0x8003
#define DBT_DEVICEREMOVECOMPLETE 0x8004
#define DBT_DEVTYP_DEVICEINTERFACE 5
#define WH_CALLWNDPROC 4
#define GWL_USERDATA (-21)
#define MAX_SLOTS 64

typedef struct {
    uint32_t style; WNDPROC lpfnWndProc; int32_t cbClsExtra, cbWndExtra;
    void *hInstance, *hIcon, *hCursor, *hbrBackground; const WCHAR *lpszMenuName, *lpszClassName;
} WNDCLASSW;

typedef struct {
    void *lpCreateParams, *hInstance, *hMenu; intptr_t hwndParent; int32_t cy, cx, y, x, style;
    const WCHAR *lpszName, *lpszClass; uint32_t dwExStyle;
} CREATESTRUCTW;

typedef struct { intptr_t lParam, wParam; uint32_t message; intptr_t hwnd; } CWPSTRUCT;

typedef struct { uint32_t dbcc_size, dbcc_devicetype, dbcc_reserved; uint8_t dbcc_classguid[16]; WCHAR dbcc_name[1]; } DEV_BROADCAST_DEVICEINTERFACE_W;

static struct { int used; uint16_t atom; WCHAR name[256]; WNDPROC proc; } classes[MAX_SLOTS];
static struct { int used, cls; intptr_t hwnd, parent, userdata; } windows[MAX_SLOTS];
static struct { int used; intptr_t handle, hwnd; uint8_t guid[16]; } notices[MAX_SLOTS];
static struct { int used; intptr_t handle; int id; long thread; HOOKPROC proc; } hooks[MAX_SLOTS];
static intptr_t next_handle = 0x10000;
static uint16_t next_atom = 0xC000;
static int last_frame;

static size_t wlen(const WCHAR *s) { size_t n = 0; while (s && s[n]) n++; return n; }
static int wequal(const WCHAR *a, const WCHAR *b) {
    size_t n = wlen(a);
    return n == wlen(b) && memcmp(a, b, n * sizeof(WCHAR)) == 0;
}

static int find_window(intptr_t hwnd) {
    for (int i = 0; i < MAX_SLOTS; i++) if (windows[i].used && windows[i].hwnd == hwnd) return i;
    return -1;
}

static int hook_index(intptr_t handle) {
    for (int i = 0; i < MAX_SLOTS; i++) if (hooks[i].used && hooks[i].handle == handle) return i;
    return -1;
}

/* the first WH_CALLWNDPROC hook after slot `after` that watches the current thread */
static int next_hook(int after) {
    long tid = syscall(SYS_gettid);
    for (int i = after + 1; i < MAX_SLOTS; i++)
        if (hooks[i].used && hooks[i].id == WH_CALLWNDPROC && (hooks[i].thread == 0 || hooks[i].thread == tid)) return i;
    return -1;
}

/* SendMessage: the WH_CALLWNDPROC hooks see the message, then the window procedure handles it */
static intptr_t send_message(intptr_t hwnd, uint32_t msg, intptr_t wParam, intptr_t lParam) {
    int w = find_window(hwnd);
    if (w < 0) return 0;
    int h = next_hook(-1);
    if (h >= 0) {
        CWPSTRUCT cwp = { lParam, wParam, msg, hwnd };
        hooks[h].proc(0, 1, (intptr_t)&cwp);
    }
    return classes[windows[w].cls].proc(hwnd, msg, wParam, lParam);
}

uint16_t RegisterClassW(const WNDCLASSW *wc) {
    int free_slot = -1;
    for (int i = 0; i < MAX_SLOTS; i++) {
        if (classes[i].used && wequal(classes[i].name, wc->lpszClassName)) return 0; /* class already exists */
        if (!classes[i].used && free_slot < 0) free_slot = i;
    }
    if (free_slot < 0 || wlen(wc->lpszClassName) >= 256) return 0;
    classes[free_slot].used = 1;
    classes[free_slot].atom = next_atom++;
    memcpy(classes[free_slot].name, wc->lpszClassName, (wlen(wc->lpszClassName) + 1) * sizeof(WCHAR));
    classes[free_slot].proc = wc->lpfnWndProc;
    return classes[free_slot].atom;
}

int UnregisterClassW(const WCHAR *name, void *hInstance) {
    for (int i = 0; i < MAX_SLOTS; i++) {
        if (!classes[i].used || !wequal(classes[i].name, name)) continue;
        for (int w = 0; w < MAX_SLOTS; w++) if (windows[w].used && windows[w].cls == i) return 0; /* windows still open */
        classes[i].used = 0;
        return 1;
    }
    return 0;
}

intptr_t CreateWindowExW(uint32_t exStyle, const WCHAR *className, const WCHAR *windowName, uint32_t style,
                         int x, int y, int width, int height, intptr_t parent, void *menu, void *hInstance, void *param) {
    int cls = -1, w = -1;
    for (int i = 0; i < MAX_SLOTS; i++) if (classes[i].used && wequal(classes[i].name, className)) cls = i;
    for (int i = 0; i < MAX_SLOTS && w < 0; i++) if (!windows[i].used) w = i;
    if (cls < 0 || w < 0) return 0;
    intptr_t hwnd = (next_handle += 2);
    windows[w].used = 1; windows[w].cls = cls; windows[w].hwnd = hwnd; windows[w].parent = parent; windows[w].userdata = 0;
    CREATESTRUCTW cs = { param, hInstance, menu, parent, height, width, y, x, (int32_t)style, windowName, className, exStyle };
    if (!send_message(hwnd, WM_NCCREATE, 0, (intptr_t)&cs) || send_message(hwnd, WM_CREATE, 0, (intptr_t)&cs) == -1) {
        windows[w].used = 0;
        return 0;
    }
    return hwnd;
}

intptr_t DefWindowProcW(intptr_t hwnd, uint32_t msg, intptr_t wParam, intptr_t lParam) {
    return msg == WM_NCCREATE ? 1 : 0;
}

int DestroyWindow(intptr_t hwnd) {
    int w = find_window(hwnd);
    if (w < 0) return 0;
    send_message(hwnd, WM_DESTROY, 0, 0);
    send_message(hwnd, WM_NCDESTROY, 0, 0);
    windows[w].used = 0;
    return 1;
}

int IsWindow(intptr_t hwnd) { return find_window(hwnd) >= 0; }

/* window longs: only the user data slot is kept */
intptr_t GetWindowLongPtrW(intptr_t hwnd, int index) {
    int w = find_window(hwnd);
    return w >= 0 && index == GWL_USERDATA ? windows[w].userdata : 0;
}
intptr_t SetWindowLongPtrW(intptr_t hwnd, int index, intptr_t value) {
    int w = find_window(hwnd);
    if (w < 0 || index != GWL_USERDATA) return 0;
    intptr_t old = windows[w].userdata;
    windows[w].userdata = value;
    return old;
}

intptr_t RegisterDeviceNotification(intptr_t recipient, const DEV_BROADCAST_DEVICEINTERFACE_W *filter, int flags) {
    if (find_window(recipient) < 0 || !filter || filter->dbcc_devicetype != DBT_DEVTYP_DEVICEINTERFACE) return 0;
    for (int i = 0; i < MAX_SLOTS; i++) {
        if (notices[i].used) continue;
        notices[i].used = 1;
        notices[i].handle = (next_handle += 2);
        notices[i].hwnd = recipient;
        memcpy(notices[i].guid, filter->dbcc_classguid, 16);
        return notices[i].handle;
    }
    return 0;
}

int UnregisterDeviceNotification(intptr_t handle) {
    for (int i = 0; i < MAX_SLOTS; i++) if (notices[i].used && notices[i].handle == handle) { notices[i].used = 0; return 1; }
    return 0;
}

/* a hook for one thread (threadId != 0) watches the thread that installs it: the callers pass their own
   thread id, and on Linux .NET gives the managed thread id, not the system one */
intptr_t SetWindowsHookEx(int id, HOOKPROC proc, void *module, uint32_t threadId) {
    for (int i = 0; i < MAX_SLOTS; i++) {
        if (hooks[i].used) continue;
        hooks[i].used = 1; hooks[i].handle = (next_handle += 2); hooks[i].id = id; hooks[i].thread = threadId ? syscall(SYS_gettid) : 0; hooks[i].proc = proc;
        return hooks[i].handle;
    }
    return 0;
}

int UnhookWindowsHookEx(intptr_t handle) {
    int i = hook_index(handle);
    if (i < 0) return 0;
    hooks[i].used = 0;
    return 1;
}

intptr_t CallNextHookEx(intptr_t handle, int code, intptr_t wParam, intptr_t lParam) {
    int next = next_hook(hook_index(handle));
    return next >= 0 ? hooks[next].proc(code, wParam, lParam) : 0;
}

/* "{4D1E55B2-F16F-11CF-88CB-001111000030}" (braces optional) -> GUID bytes as Windows lays them out */
static int parse_guid(const char *s, uint8_t out[16]) {
    unsigned int d1, d2, d3, b[8];
    if (*s == '{') s++;
    if (sscanf(s, "%8x-%4x-%4x-%2x%2x-%2x%2x%2x%2x%2x%2x", &d1, &d2, &d3, &b[0], &b[1], &b[2], &b[3], &b[4], &b[5], &b[6], &b[7]) != 11) return 0;
    memcpy(out, &d1, 4);
    out[4] = d2 & 0xff; out[5] = d2 >> 8; out[6] = d3 & 0xff; out[7] = d3 >> 8;
    for (int i = 0; i < 8; i++) out[8 + i] = (uint8_t)b[i];
    return 1;
}

/* the device line of id that was last given at or before line `before` */
static const df_line *device_line(const char *id, int before) {
    const df_line *found = NULL;
    for (int i = 0; i <= before; i++) {
        const df_line *l = df_get(i);
        if (!strcmp(l->verb, "device") && !strcmp(l->id, id)) found = l;
    }
    return found;
}

/* sends one notice for the device of line i to every window registered for the device's class */
static void notify_device(int i, int event) {
    const df_line *l = df_get(i), *dev = device_line(l->id, i);
    const char *cls = dev ? df_value(dev, "class") : NULL;
    uint8_t guid[16];
    if (!parse_guid(cls ? cls : "4D1E55B2-F16F-11CF-88CB-001111000030", guid)) return;
    char path[512];
    const char *given = dev ? df_value(dev, "path") : NULL;
    if (given) snprintf(path, sizeof path, "%s", given);
    else snprintf(path, sizeof path, "\\\\?\\HID#%s#{%02x%02x%02x%02x-%02x%02x-%02x%02x-%02x%02x-%02x%02x%02x%02x%02x%02x}", l->id,
                  guid[3], guid[2], guid[1], guid[0], guid[5], guid[4], guid[7], guid[6],
                  guid[8], guid[9], guid[10], guid[11], guid[12], guid[13], guid[14], guid[15]);
    size_t n = strlen(path);
    DEV_BROADCAST_DEVICEINTERFACE_W *b = calloc(1, sizeof *b + (n + 1) * sizeof(WCHAR));
    b->dbcc_size = (uint32_t)(sizeof *b + n * sizeof(WCHAR));
    b->dbcc_devicetype = DBT_DEVTYP_DEVICEINTERFACE;
    memcpy(b->dbcc_classguid, guid, 16);
    for (size_t c = 0; c <= n; c++) b->dbcc_name[c] = (WCHAR)(unsigned char)path[c];
    for (int r = 0; r < MAX_SLOTS; r++)
        if (notices[r].used && !memcmp(notices[r].guid, guid, 16)) send_message(notices[r].hwnd, WM_DEVICECHANGE, event, (intptr_t)b);
    free(b);
}

/* sends the focus message of a focus line (lost, gained; another word sends nothing) to every window */
static void notify_focus(const df_line *l) {
    const char *state = df_arg(l, 0);
    uint32_t msg = !state ? 0 : !strcmp(state, "lost") ? WM_KILLFOCUS : !strcmp(state, "gained") ? WM_SETFOCUS : 0;
    if (!msg) return;
    for (int w = 0; w < MAX_SLOTS; w++) if (windows[w].used) send_message(windows[w].hwnd, msg, 0, 0);
}

/* called by the frame clock (stubs/host/Devices/DeviceFile.cs) each time the frame is set: delivers the
   notices and focus messages of every frame after the last one delivered, up to the current one, in file order */
void StandIn_DispatchMessages(void) {
    int now = df_frame();
    for (int f = last_frame + 1; f <= now; f++) {
        for (int i = 0; i < df_count(); i++) {
            const df_line *l = df_get(i);
            if (l->frame != f) continue;
            if (!strcmp(l->verb, "device")) notify_device(i, DBT_DEVICEARRIVAL);
            else if (!strcmp(l->verb, "removepending")) notify_device(i, DBT_DEVICEREMOVEPENDING);
            else if (!strcmp(l->verb, "remove")) notify_device(i, DBT_DEVICEREMOVECOMPLETE);
            else if (!strcmp(l->verb, "focus")) notify_focus(l);
        }
    }
    last_frame = now;
}

/* SendMessageW: the other native stand-ins (raw input) deliver their messages through the same path */
intptr_t SendMessageW(intptr_t hwnd, uint32_t msg, intptr_t wParam, intptr_t lParam) { return send_message(hwnd, msg, wParam, lParam); }
