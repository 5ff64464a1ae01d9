/*
 * Holds one HID value report: its usage, its device and its report bytes. The bytes are copied
 * into storage owned by a HidDevice and reached through an element handle. Capture fills the
 * event, TryRebind moves the bytes into another device's storage, and Detach drops the reference.
 * ReportHandle resolves the handle to a pointer, or gives zero when no device holds the bytes.
 */
using System;

class HidValueEvent : RawInputEvent {

    public int UsagePage;
    public int Usage;
    public IntPtr Device;
    public int DataLength;
    HidDevice.ElementHandle handle;
    HidDevice source;

    public IntPtr ReportHandle {
        get {
            return source == null ? IntPtr.Zero : source.GetPointer(handle);
        }
    }

    public bool Capture(ref RawValueData data, HidDevice device) {
        UsagePage = data.UsagePage;
        Usage = data.Usage;
        Device = data.Device;
        DataLength = data.DataLength;
        int byteCount = data.DataLength;
        // An oversized report is rejected before any copy, but the header fields set above stay.
        if (byteCount > device.Capacity) {
            return false;
        }
        source = device;
        if (!device.TryCopy(data.Data, byteCount, out handle)) {
            return false;
        }
        // Only a capture whose copy succeeded gets a new event id.
        AssignNextEventId();
        return true;
    }

    public bool TryRebind(HidDevice device) {
        if (device != null && source != null) {
            HidDevice tmpSrc = source;
            source = device;
            IntPtr tmpBuff;
            // The old device is read through the saved reference, because source already points at
            // the new one.
            if (tmpSrc.TryGetPointer(handle, out tmpBuff) &&
                device.TryCopy(tmpBuff, handle.Length, out handle)) {
                return true;
            }
        }
        // After any failure, including a null device, the event is left with no source and an
        // empty handle.
        source = null;
        handle = new HidDevice.ElementHandle();
        return false;
    }

    public void Detach() {
        source = null;
        handle = HidDevice.ElementHandle.None;
    }
}
