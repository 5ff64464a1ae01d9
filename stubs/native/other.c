/* Stand-in for the XInput libraries (xinput1_4 ... xinput9_1_0) as far as XInputNative calls them
   through its public members: the pads are the device file's devices of type "xinput" (key slot=
   the user index 0-3). */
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

int XInputSetState(int userIndex, void *vibration) {
    if (userIndex < 0 || userIndex > 3 || !xinput_pad(userIndex)) return ERROR_DEVICE_NOT_CONNECTED;
    return ERROR_SUCCESS;
}
