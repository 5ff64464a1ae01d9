/* Stand-in for the XInput libraries (xinput1_4 ... xinput9_1_0) as far as XInputNative calls them
   through its public members: the pads are the device file's devices of type "xinput" (key slot=
   the user index 0-3). XInputSetState keeps the motor speeds asked for each slot's pad and sends them to
   the pad unless XInput is disabled; XInputEnable(FALSE) stops every present pad (it receives 0 and 0),
   XInputEnable(TRUE) sends each present pad the last speeds asked for its slot. The host reads back the
   speeds that each pad last received (StandIn_XInputVibration). */
#include <string.h>
#include <stdlib.h>
#include "devicefile.h"

#define ERROR_SUCCESS 0
#define ERROR_DEVICE_NOT_CONNECTED 1167

/* the id of the xinput pad at this user index, if present at the current frame */
static const df_line *xinput_pad(int userIndex) {
    for (int i = 0; i < df_count(); i++) {
        const df_line *l = df_get(i);
        if (strcmp(l->verb, "device") != 0) continue;
        const char *type = df_arg(l, 0);
        if (!type || strcmp(type, "xinput") != 0) continue;
        if (df_int(l, "slot", -1) != userIndex) continue;
        if (df_device(l->id) == l) return l;
    }
    return NULL;
}

typedef struct { unsigned short wLeftMotorSpeed, wRightMotorSpeed; } XINPUT_VIBRATION;
static XINPUT_VIBRATION asked[4], received[4];
static int has_received[4];
static int enabled = 1;

int XInputSetState(int userIndex, XINPUT_VIBRATION *vibration) {
    if (userIndex < 0 || userIndex > 3 || !xinput_pad(userIndex)) return ERROR_DEVICE_NOT_CONNECTED;
    asked[userIndex] = *vibration;
    if (enabled) {
        received[userIndex] = *vibration;
        has_received[userIndex] = 1;
    }
    return ERROR_SUCCESS;
}

/* enable is a BOOL (RawInputRegistration: four bytes, nonzero is true) */
void XInputEnable(int enable) {
    static const XINPUT_VIBRATION stopped;
    enabled = enable != 0;
    for (int i = 0; i < 4; i++) {
        if (!xinput_pad(i)) continue;
        received[i] = enabled ? asked[i] : stopped;
        has_received[i] = 1;
    }
}

/* read back by the host stand-in: whether the pad in this slot received any vibration, and the last speeds */
int StandIn_XInputVibration(int userIndex, int *left, int *right) {
    if (userIndex < 0 || userIndex > 3) return 0;
    *left = received[userIndex].wLeftMotorSpeed;
    *right = received[userIndex].wRightMotorSpeed;
    return has_received[userIndex];
}
