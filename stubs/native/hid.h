/* Stand-in for the HID devices of the device file (README "Device file: HID joysticks"): what other
   native stand-ins (the raw input one) need to serve the same HID devices and their reports. */
#ifndef HID_STANDIN_H
#define HID_STANDIN_H
#include <stdint.h>
#include "devicefile.h"
/* the device path of a device line (hid, and rawinput.c's keyboards and mice): path=... or \\?\HID#<id>#{hid class guid} */
const char *hid_device_path(const df_line *dev, char *buf, int cap);
/* the persistent handle of a hid device (also usable as its raw input handle), 0 if not present */
intptr_t hid_device_handle(const char *id);
/* the device line behind a handle from hid_device_handle or CreateFileW, NULL if none or removed */
const df_line *hid_device_for_handle(intptr_t handle);
/* the bytes of the report line of id at exactly the current frame (exact != 0) or the newest one at or
   before it (exact == 0); returns the report length (may differ from the device's report length when
   the line gives bytes=), 0 when there is none */
int hid_input_report(const char *id, int exact, unsigned char *buf, int cap);
#endif
