/* Stand-in for bthprops.cpl's Bluetooth device search (BluetoothFindFirstDevice, BluetoothFindNextDevice,
   BluetoothFindDeviceClose), through which the DirectInput manager counts the connected Bluetooth devices and
   the HID device scan checks a Bluetooth device's connection. The Bluetooth devices are the device lines with
   bluetooth=<address, 12 hex digits> that have arrived by the current frame: paired (remembered,
   authenticated) from their first arrival on, connected while present; their names come from name=. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include "devicefile.h"

typedef struct {
    uint32_t dwSize;
    int32_t fReturnAuthenticated, fReturnRemembered, fReturnUnknown, fReturnConnected, fIssueInquiry;
    uint8_t cTimeoutMultiplier;
    void *hRadio;
} bt_search_params;

/* BLUETOOTH_DEVICE_INFO offsets */
#define BT_INFO_SIZE 560
#define OFF_ADDRESS 8
#define OFF_CONNECTED 20
#define OFF_REMEMBERED 24
#define OFF_AUTHENTICATED 28
#define OFF_NAME 64
#define NAME_CHARS 248

typedef struct {
    int count, next;
    const df_line *found[64];
} bt_find;

static int seen_before(const df_line *l, int upto) {
    for (int i = 0; i < upto; i++) {
        const df_line *o = df_get(i);
        if (o->frame <= df_frame() && strcmp(o->verb, "device") == 0 && strcmp(o->id, l->id) == 0 && df_value(o, "bluetooth")) return 1;
    }
    return 0;
}

static int fill(const df_line *l, unsigned char *info) {
    if (!info || *(uint32_t *)info != BT_INFO_SIZE) return 0;
    memset(info + 4, 0, BT_INFO_SIZE - 4);
    *(uint64_t *)(info + OFF_ADDRESS) = strtoull(df_value(l, "bluetooth"), NULL, 16);
    *(int32_t *)(info + OFF_CONNECTED) = df_device(l->id) != NULL;
    *(int32_t *)(info + OFF_REMEMBERED) = 1;
    *(int32_t *)(info + OFF_AUTHENTICATED) = 1;
    const char *name = df_value(l, "name");
    df_wide((uint16_t *)(info + OFF_NAME), NAME_CHARS, name);
    return 1;
}

void *BluetoothFindFirstDevice(const bt_search_params *params, unsigned char *info) {
    if (!params || params->dwSize != sizeof(bt_search_params)) return NULL;
    bt_find *f = calloc(1, sizeof(bt_find));
    for (int i = 0; i < df_count() && f->count < 64; i++) {
        const df_line *l = df_get(i);
        if (l->frame > df_frame() || strcmp(l->verb, "device") != 0 || !df_value(l, "bluetooth") || seen_before(l, i)) continue;
        int connected = df_device(l->id) != NULL;
        if (params->fReturnAuthenticated || params->fReturnRemembered || (params->fReturnConnected && connected))
            f->found[f->count++] = l;
    }
    if (f->count == 0 || !fill(f->found[0], info)) { free(f); return NULL; }
    f->next = 1;
    return f;
}

int BluetoothFindNextDevice(void *find, unsigned char *info) {
    bt_find *f = find;
    if (!f || f->next >= f->count) return 0;
    return fill(f->found[f->next++], info);
}

int BluetoothFindDeviceClose(void *find) {
    free(find);
    return find != NULL;
}
