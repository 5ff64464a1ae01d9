/* Stand-in for the Windows Gaming Input native plug-in (its DllImport name in NativeGamingInput.cs, StdCall):
   the functions NativeGamingInput.cs calls on the running paths. Every answer comes from the device file:
   - `device <id> wgi-gamepad ...` a gamepad (Windows.Gaming.Input.Gamepad; it is also a raw game controller,
     as in Windows); `device <id> wgi-raw ...` a raw game controller only. Values: vid, pid, name, nrid,
     buttons, switches, axes, switchkind, wireless, motors, haptics, user, userid, battery, headset.
   - `wgipad <id> buttons=A+B lx= ly= rx= ry= lt= rt=` a gamepad's reading from that frame on;
     `wgiraw <id> buttons=0,3 switches=1,0 axes=0.5,-1` a raw controller's reading from that frame on.
   - `corekey <key> down|up|char vk= scan= [extended=1] [menu=1] [repeat=] [wasdown=1] [handled=1]` a key
     event of the core window: the dispatcher's AcceleratorKeyActivated, then (down/up) KeyDown/KeyUp.
   The host frame clock calls StandIn_Wgi_FrameStarted at each frame (stubs/host/Devices/DeviceFile.cs):
   the added/removed listeners the code set are called for each WGI device that arrives or leaves at the
   frames passed, and the key listeners for each corekey line. Objects are counted references like COM
   objects; a device's gamepad and raw controller objects live as long as the library, so the same
   device always gives the same pointer. The vibration the code sets is recorded on the gamepad. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include "devicefile.h"

#define STDCALL /* x86-64: one calling convention */
typedef uint16_t WCHAR;

enum kind { K_GAMEPAD = 1, K_RAW, K_LIST, K_USER, K_WINDOW, K_DISPATCHER, K_KEYARGS, K_ACCELARGS, K_COUNTED };

typedef struct { double left_motor, left_trigger, right_motor, right_trigger; } wgi_vibration; /* GamepadVibration */
typedef struct { uint32_t buttons; double lx, ly, lt, rx, ry, rt; uint64_t timestamp; } wgi_reading; /* GamepadState */

typedef struct obj {
    int kind;
    long refs;
    char id[64];             /* device id (gamepad, raw, user) */
    wgi_vibration vibration; /* gamepad: the vibration last set */
    int count;               /* list: number of items; counted: the count */
    struct obj **items;      /* list items */
    const df_line *line;     /* key / accelerator event: its corekey line */
    WCHAR wbuf[256];         /* strings handed out (display name, ids) */
} obj;

#define MAX_OBJS 128
static obj *persistent[MAX_OBJS]; /* gamepad, raw and user objects, one per device id and kind */
static int npersistent;
static obj *core_window, *core_dispatcher;

static obj *new_obj(int kind) { obj *o = calloc(1, sizeof(obj)); o->kind = kind; o->refs = 1; return o; }

static obj *device_obj(int kind, const char *id) {
    for (int i = 0; i < npersistent; i++)
        if (persistent[i]->kind == kind && !strcmp(persistent[i]->id, id)) return persistent[i];
    if (npersistent == MAX_OBJS) return NULL;
    obj *o = new_obj(kind);
    snprintf(o->id, sizeof o->id, "%s", id);
    return persistent[npersistent++] = o;
}

static int is_persistent(obj *o) {
    if (o == core_window || o == core_dispatcher) return 1;
    for (int i = 0; i < npersistent; i++) if (persistent[i] == o) return 1;
    return 0;
}

static const WCHAR *wide(obj *o, const char *s) {
    if (!s) return NULL;
    df_wide(o->wbuf, 256, s);
    return o->wbuf;
}

static const char *type_of(const df_line *dev) { return dev ? df_arg(dev, 0) : NULL; }
static int is_type(const df_line *dev, const char *type) { const char *t = type_of(dev); return t && !strcmp(t, type); }

/* the present device line of an object's device, if it is still there */
static const df_line *present(obj *o) { return o ? df_device(o->id) : NULL; }

/* the present WGI devices, in file order: gamepads only, or every raw game controller (gamepads too) */
static obj *list_devices(int gamepads_only) {
    obj *list = new_obj(K_LIST);
    list->items = calloc(df_count() + 1, sizeof(obj *));
    for (int i = 0; i < df_count(); i++) {
        const df_line *l = df_get(i);
        if (strcmp(l->verb, "device") || df_device(l->id) != l) continue;
        int pad = is_type(l, "wgi-gamepad");
        if (!pad && (gamepads_only || !is_type(l, "wgi-raw"))) continue;
        list->items[list->count++] = device_obj(gamepads_only ? K_GAMEPAD : K_RAW, l->id);
    }
    return list;
}

static obj *list_item(obj *list, uint32_t index) {
    if (!list || list->kind != K_LIST || index >= (uint32_t)list->count) return NULL;
    list->items[index]->refs++;
    return list->items[index];
}

/* ---- IUnknown ---- */
STDCALL uint64_t IUnknown_AddRef(obj *o) { return o ? ++o->refs : 0; }
STDCALL uint64_t IUnknown_Release(obj *o) {
    if (!o) return 0;
    long r = --o->refs;
    if (r <= 0 && !is_persistent(o)) { free(o->items); free(o); return 0; }
    return r < 0 ? 0 : r;
}

/* ---- Gamepad ---- */
typedef void (STDCALL *device_handler)(obj *device);
static device_handler gamepad_added, gamepad_removed, raw_added, raw_removed;
static int gamepad_listening, raw_listening;

STDCALL obj *Gamepad_GetGamepads(void) { return list_devices(1); }
STDCALL uint32_t Gamepad_GetGamepadCount(obj *list) { return list && list->kind == K_LIST ? list->count : 0; }
STDCALL obj *Gamepad_GetGamepad(obj *list, uint32_t index) { return list_item(list, index); }

static uint32_t button_bit(const char *name) {
    static const char *names[] = { "Menu", "View", "A", "B", "X", "Y", "DPadUp", "DPadDown", "DPadLeft", "DPadRight",
        "LeftShoulder", "RightShoulder", "LeftThumbstick", "RightThumbstick", "Paddle1", "Paddle2", "Paddle3", "Paddle4" };
    for (unsigned i = 0; i < sizeof names / sizeof *names; i++) if (!strcasecmp(names[i], name)) return 1u << i;
    return (uint32_t)strtoul(name, NULL, 0);
}

static uint32_t parse_buttons(const char *v) {
    uint32_t bits = 0;
    char buf[512], *save = NULL;
    if (!v) return 0;
    snprintf(buf, sizeof buf, "%s", v);
    for (char *t = strtok_r(buf, "+|,", &save); t; t = strtok_r(NULL, "+|,", &save)) bits |= button_bit(t);
    return bits;
}

static double dval(const df_line *l, const char *key) { const char *v = df_value(l, key); return v ? strtod(v, NULL) : 0.0; }

STDCALL int Gamepad_GetCurrentReading(obj *pad, wgi_reading *r) {
    if (!pad || pad->kind != K_GAMEPAD || !is_type(present(pad), "wgi-gamepad")) return 0;
    const df_line *l = df_latest("wgipad", pad->id);
    memset(r, 0, sizeof *r);
    r->timestamp = (uint64_t)df_frame() * 166667; /* 100 ns units at 60 frames a second */
    if (!l) return 1;
    r->buttons = parse_buttons(df_value(l, "buttons"));
    r->lx = dval(l, "lx"); r->ly = dval(l, "ly"); r->lt = dval(l, "lt");
    r->rx = dval(l, "rx"); r->ry = dval(l, "ry"); r->rt = dval(l, "rt");
    return 1;
}

STDCALL int Gamepad_GetVibration(obj *pad, wgi_vibration *v) {
    if (!pad || pad->kind != K_GAMEPAD) return 0;
    *v = pad->vibration;
    return 1;
}

STDCALL void Gamepad_SetVibration(obj *pad, wgi_vibration v) {
    if (!pad || pad->kind != K_GAMEPAD || !present(pad)) return;
    pad->vibration = v;
}

static obj *user_of(obj *device) {
    const df_line *dev = present(device);
    if (!dev || !df_value(dev, "user")) return NULL;
    obj *u = device_obj(K_USER, device->id);
    if (u) u->refs++;
    return u;
}

STDCALL obj *Gamepad_GetUser(obj *pad) { return pad && pad->kind == K_GAMEPAD ? user_of(pad) : NULL; }

/* the gamepad of a game controller: a gamepad itself, or the gamepad of a raw controller's device */
STDCALL obj *Gamepad_FromGameController(obj *o) {
    if (!o || (o->kind != K_GAMEPAD && o->kind != K_RAW) || !is_type(present(o), "wgi-gamepad")) return NULL;
    obj *pad = device_obj(K_GAMEPAD, o->id);
    pad->refs++;
    return pad;
}

STDCALL void Gamepad_ListenForEvents(void) { gamepad_listening = 1; }
STDCALL void Gamepad_StopListeningForEvents(void) { gamepad_listening = 0; }
STDCALL void Gamepad_SetEventListener_GamepadAdded(device_handler h) { gamepad_added = h; }
STDCALL void Gamepad_SetEventListener_GamepadRemoved(device_handler h) { gamepad_removed = h; }

/* ---- RawGameController ---- */
STDCALL obj *RawGameController_GetRawGameControllers(void) { return list_devices(0); }
STDCALL uint32_t RawGameController_GetRawGameControllerCount(obj *list) { return Gamepad_GetGamepadCount(list); }
STDCALL obj *RawGameController_GetRawGameController(obj *list, uint32_t index) { return list_item(list, index); }

/* the device line of a raw controller's device, present or gone (a controller object keeps its properties) */
static const df_line *raw_device(obj *o) { return o && o->kind == K_RAW ? df_latest("device", o->id) : NULL; }

/* the n-th number of a comma list, or fallback */
static double list_value(const char *v, int n, double fallback) {
    while (v && n-- > 0) { v = strchr(v, ','); if (v) v++; }
    return v && *v && *v != ',' ? strtod(v, NULL) : fallback;
}

/* buttons: the indexes pressed; switches: one position (0 centre .. 8 up-left) each; axes: one value each */
STDCALL uint64_t RawGameController_GetCurrentReading(obj *o, int32_t *buttons, uint32_t nbuttons,
        int32_t *switches, uint32_t nswitches, double *axes, uint32_t naxes) {
    if (!o || o->kind != K_RAW || !present(o)) return 0;
    const df_line *l = df_latest("wgiraw", o->id);
    for (uint32_t i = 0; i < nbuttons; i++) buttons[i] = 0;
    for (uint32_t i = 0; i < nswitches; i++) switches[i] = 0;
    for (uint32_t i = 0; i < naxes; i++) axes[i] = 0;
    const char *b = l ? df_value(l, "buttons") : NULL;
    for (int i = 0; b && *b; i++) {
        long index = (long)list_value(b, i, -1);
        if (index < 0) break;
        if (index < (long)nbuttons) buttons[index] = 1;
    }
    for (uint32_t i = 0; l && i < nswitches; i++) switches[i] = (int32_t)list_value(df_value(l, "switches"), i, 0);
    for (uint32_t i = 0; l && i < naxes; i++) axes[i] = list_value(df_value(l, "axes"), i, 0);
    return (uint64_t)df_frame() * 166667;
}

STDCALL int32_t RawGameController_GetButtonCount(obj *o) { return (int32_t)df_int(raw_device(o), "buttons", 0); }
STDCALL int32_t RawGameController_GetSwitchCount(obj *o) { return (int32_t)df_int(raw_device(o), "switches", 0); }
STDCALL int32_t RawGameController_GetAxisCount(obj *o) { return (int32_t)df_int(raw_device(o), "axes", 0); }
STDCALL int32_t RawGameController_GetSwitchKind(obj *o, int32_t index) { return (int32_t)df_int(raw_device(o), "switchkind", 2); }
STDCALL int RawGameController_GetIsWireless(obj *o) { return df_int(raw_device(o), "wireless", 0) != 0; }
STDCALL uint16_t RawGameController_GetHardwareVendorId(obj *o) { return (uint16_t)df_int(raw_device(o), "vid", 0); }
STDCALL uint16_t RawGameController_GetHardwareProductId(obj *o) { return (uint16_t)df_int(raw_device(o), "pid", 0); }
STDCALL const WCHAR *RawGameController_GetDisplayName(obj *o) { const df_line *d = raw_device(o); return d ? wide(o, df_value(d, "name")) : NULL; }
STDCALL const WCHAR *RawGameController_GetNonRoamableId(obj *o) { const df_line *d = raw_device(o); return d ? wide(o, df_value(d, "nrid")) : NULL; }
STDCALL obj *RawGameController_GetUser(obj *o) { return o && o->kind == K_RAW ? user_of(o) : NULL; }

static obj *counted(const df_line *dev, const char *key) {
    if (!dev || !df_value(dev, key)) return NULL;
    obj *c = new_obj(K_COUNTED);
    c->count = (int)df_int(dev, key, 0);
    return c;
}
STDCALL obj *RawGameController_GetForceFeedbackMotors(obj *o) { return counted(raw_device(o), "motors"); }
STDCALL uint32_t RawGameController_GetForceFeedbackMotorCount(obj *c) { return c && c->kind == K_COUNTED ? c->count : 0; }
STDCALL obj *RawGameController_GetSimpleHapticsControllers(obj *o) { return counted(raw_device(o), "haptics"); }
STDCALL uint32_t RawGameController_GetSimpleHapticsControllerCount(obj *c) { return RawGameController_GetForceFeedbackMotorCount(c); }
STDCALL obj *RawGameController_TryGetBatteryReport(obj *o) { return df_int(raw_device(o), "battery", 0) ? new_obj(K_COUNTED) : NULL; }
STDCALL obj *RawGameController_GetHeadset(obj *o) { return df_int(raw_device(o), "headset", 0) ? new_obj(K_COUNTED) : NULL; }

/* the raw controller of a game controller's device (every WGI device is one) */
STDCALL obj *RawGameController_FromGameController(obj *o) {
    if (!o || (o->kind != K_GAMEPAD && o->kind != K_RAW) || !present(o)) return NULL;
    obj *raw = device_obj(K_RAW, o->id);
    raw->refs++;
    return raw;
}

STDCALL void RawGameController_ListenForEvents(void) { raw_listening = 1; }
STDCALL void RawGameController_StopListeningForEvents(void) { raw_listening = 0; }
STDCALL void RawGameController_SetEventListener_RawGameControllerAdded(device_handler h) { raw_added = h; }
STDCALL void RawGameController_SetEventListener_RawGameControllerRemoved(device_handler h) { raw_removed = h; }

/* ---- User ---- */
STDCALL int User_GetType(obj *u) { return u && u->kind == K_USER ? (int)df_int(df_device(u->id), "user", 0) : 0; }
STDCALL const WCHAR *User_GetNonRoamableId(obj *u) { return u && u->kind == K_USER ? wide(u, df_value(df_device(u->id), "userid")) : NULL; }

/* ---- CoreWindow and CoreDispatcher key events ---- */
typedef void (STDCALL *key_handler)(obj *sender, obj *args);
static key_handler keyup_handler, keydown_handler, accel_handler;
static intptr_t keyup_token, keydown_token, accel_token, next_token = 1;

STDCALL obj *CoreWindow_GetMainCoreWindow(void) {
    if (!core_window) core_window = new_obj(K_WINDOW);
    core_window->refs++;
    return core_window;
}
STDCALL intptr_t CoreWindow_AddEventListener_KeyUp(obj *w) { return w == core_window ? (keyup_token = next_token++) : 0; }
STDCALL intptr_t CoreWindow_AddEventListener_KeyDown(obj *w) { return w == core_window ? (keydown_token = next_token++) : 0; }
STDCALL void CoreWindow_RemoveEventListener_KeyUp(obj *w, intptr_t token) { if (token == keyup_token) keyup_token = 0; }
STDCALL void CoreWindow_RemoveEventListener_KeyDown(obj *w, intptr_t token) { if (token == keydown_token) keydown_token = 0; }
STDCALL void CoreWindow_SetUniversalEventListener_KeyUp(key_handler h) { keyup_handler = h; }
STDCALL void CoreWindow_ClearUniversalEventListener_KeyUp(void) { keyup_handler = NULL; }
STDCALL void CoreWindow_SetUniversalEventListener_KeyDown(key_handler h) { keydown_handler = h; }
STDCALL void CoreWindow_ClearUniversalEventListener_KeyDown(void) { keydown_handler = NULL; }

STDCALL obj *CoreDispatcher_GetMainCoreDispatcher(void) {
    if (!core_dispatcher) core_dispatcher = new_obj(K_DISPATCHER);
    core_dispatcher->refs++;
    return core_dispatcher;
}
STDCALL intptr_t CoreDispatcher_AddEventListener_AcceleratorKeyActivated(obj *d) { return d == core_dispatcher ? (accel_token = next_token++) : 0; }
STDCALL void CoreDispatcher_RemoveEventListener_AcceleratorKeyActivated(obj *d, intptr_t token) { if (token == accel_token) accel_token = 0; }
STDCALL void CoreDispatcher_SetUniversalEventListener_AcceleratorKeyActivated(key_handler h) { accel_handler = h; }
STDCALL void CoreDispatcher_ClearUniversalEventListener_AcceleratorKeyActivated(void) { accel_handler = NULL; }

static const df_line *key_line(obj *args, int kind) { return args && args->kind == kind ? args->line : NULL; }

/* CorePhysicalKeyStatus as NativeGamingInput.ReadKeyStatus reads it: flags at bytes 0, 1, 2, repeat count
   at 4, scan code at 8, was-key-down at 12 */
static void *key_status(const df_line *l) {
    if (!l) return NULL;
    unsigned char *p = calloc(1, 16);
    const char *what = df_arg(l, 0);
    p[0] = df_int(l, "extended", 0) != 0;
    p[1] = df_int(l, "menu", 0) != 0;
    p[2] = what && !strcmp(what, "up");
    *(uint32_t *)(p + 4) = (uint32_t)df_int(l, "repeat", 1);
    *(uint32_t *)(p + 8) = (uint32_t)df_int(l, "scan", 0);
    p[12] = df_int(l, "wasdown", what && !strcmp(what, "up")) != 0;
    return p;
}

STDCALL int KeyEventArgs_GetHandled(obj *a) { return df_int(key_line(a, K_KEYARGS), "handled", 0) != 0; }
STDCALL int32_t KeyEventArgs_GetVirtualKey(obj *a) { return (int32_t)df_int(key_line(a, K_KEYARGS), "vk", 0); }
STDCALL void *KeyEventArgs_GetKeyStatus(obj *a) { return key_status(key_line(a, K_KEYARGS)); }
STDCALL void *SCorePhysicalKeyStatus_Free(void *p) { free(p); return NULL; }

/* CoreAcceleratorKeyEventType: KeyDown 0, KeyUp 1, Character 2; the system kinds (menu key down) add 4 */
STDCALL int32_t AcceleratorKeyEventArgs_GetEventType(obj *a) {
    const df_line *l = key_line(a, K_ACCELARGS);
    if (!l) return 0;
    const char *what = df_arg(l, 0);
    int type = what && !strcmp(what, "up") ? 1 : what && !strcmp(what, "char") ? 2 : 0;
    return df_int(l, "menu", 0) ? type + 4 : type;
}
STDCALL int AcceleratorKeyEventArgs_GetHandled(obj *a) { return df_int(key_line(a, K_ACCELARGS), "handled", 0) != 0; }
STDCALL int32_t AcceleratorKeyEventArgs_GetVirtualKey(obj *a) { return (int32_t)df_int(key_line(a, K_ACCELARGS), "vk", 0); }
STDCALL void *AcceleratorKeyEventArgs_GetKeyStatus(obj *a) { return key_status(key_line(a, K_ACCELARGS)); }

/* the sender and the arguments each carry one reference for the handler, which releases both */
static void raise_key(key_handler h, obj *sender, int kind, const df_line *l) {
    if (!h || !sender) return;
    obj *args = new_obj(kind);
    args->line = l;
    sender->refs++;
    h(sender, args);
}

/* ---- the frame clock ---- */
static int events_frame;

static void device_event(const df_line *l, int arrived) {
    const df_line *dev = l;
    if (!arrived) { /* the device line this removal ends */
        dev = NULL;
        for (int i = 0; i < df_count(); i++) {
            const df_line *d = df_get(i);
            if (d == l) break;
            if (!strcmp(d->id, l->id) && !strcmp(d->verb, "device")) dev = d;
            if (!strcmp(d->id, l->id) && !strcmp(d->verb, "remove")) dev = NULL;
        }
    }
    int pad = is_type(dev, "wgi-gamepad");
    if (!pad && !is_type(dev, "wgi-raw")) return;
    device_handler gh = arrived ? gamepad_added : gamepad_removed, rh = arrived ? raw_added : raw_removed;
    if (pad && gamepad_listening && gh) gh(device_obj(K_GAMEPAD, l->id));
    if (raw_listening && rh) rh(device_obj(K_RAW, l->id));
}

/* called by the host frame clock at each new frame: the events of the frames since the last call */
void StandIn_Wgi_FrameStarted(int frame) {
    if (frame < events_frame) events_frame = frame; /* a new device file starts again at frame 0 */
    for (int i = 0; i < df_count(); i++) {
        const df_line *l = df_get(i);
        if (l->frame <= events_frame || l->frame > frame) continue;
        if (!strcmp(l->verb, "device")) device_event(l, 1);
        else if (!strcmp(l->verb, "remove")) device_event(l, 0);
        else if (!strcmp(l->verb, "corekey")) {
            const char *what = df_arg(l, 0);
            if (accel_token) raise_key(accel_handler, core_dispatcher, K_ACCELARGS, l);
            if (what && !strcmp(what, "down") && keydown_token) raise_key(keydown_handler, core_window, K_KEYARGS, l);
            if (what && !strcmp(what, "up") && keyup_token) raise_key(keyup_handler, core_window, K_KEYARGS, l);
        }
    }
    events_frame = frame;
}
