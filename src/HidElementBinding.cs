/*
 * Binds an event to one HID element of a device through a device key. It can carry that key over
 * to a replacement device or drop it. TryBind sets the device that AttachDevice needs.
 */
using System;

internal class HidElementBinding : InputEventBase {
    public int UsagePage;
    public int Usage;
    public IntPtr DeviceHandle;
    public int DataIndex;
    private HidDevice.HidDeviceKey key;
    private HidDevice device;

    public IntPtr NativeHandle {
        get {
            // An unbound binding reports IntPtr.Zero.
            if (device == null) return IntPtr.Zero;
            return device.GetNativeHandle(key);
        }
    }

    public bool TryBind(ref HidValueInfo info, HidDevice device) {
        this.UsagePage = info.UsagePage;
        this.Usage = info.Usage;
        this.DeviceHandle = info.DeviceHandle;
        this.DataIndex = info.DataIndex;
        int dataIndex = info.DataIndex;
        // The identity fields are copied even when binding fails here.
        if (dataIndex > device.MaxDataIndex) return false;
        this.device = device;
        if (!device.TryGetKey(info.ElementHandle, dataIndex, out key)) return false;
        AssignEventId();
        return true;
    }

    public bool AttachDevice(HidDevice device) {
        if (device != null && this.device != null) {
            HidDevice previous = this.device;
            this.device = device;
            IntPtr handle;
            // Recovers the element handle from the old device, then looks up a key with the same
            // data index on the new device.
            if (previous.TryGetElementHandle(key, out handle) && device.TryGetKey(handle, key.DataIndex, out key)) return true;
        }
        // Any failure, or a null device, unbinds.
        this.device = null;
        key = default(HidDevice.HidDeviceKey);
        return false;
    }

    public void DetachDevice() {
        device = null;
        key = HidDevice.HidDeviceKey.Invalid;
    }
}
