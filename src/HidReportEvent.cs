/*
 * Input event tied to a slice of a device report and to one element of a DeviceHandle. TryBind
 * copies the report item's location and resolves an element key from the device. TryRebind carries
 * that key to another device through its native handle, and Unbind drops the binding. NativeHandle
 * reads through whichever device is bound.
 */
using System;

internal class HidReportEvent : InputEvent {
    public int ReportOffset;
    public int ReportLength;
    public nint Handle;
    public int ItemIndex;
    private DeviceHandle.ElementKey elementKey;
    private DeviceHandle device;

    public nint NativeHandle {
        get {
            // An unbound event reports a zero handle.
            if (device == null) return System.IntPtr.Zero;
            return device.GetNativeHandle(elementKey);
        }
    }

    public HidReportEvent() {
    }

    public bool TryBind(ref ReportItem item, DeviceHandle newDevice) {
        ReportOffset = item.Offset;
        ReportLength = item.Length;
        Handle = item.DeviceHandle;
        ItemIndex = item.cBceVyWLVxUsEjDhiHElJgfSfYbO;
        int num = item.cBceVyWLVxUsEjDhiHElJgfSfYbO;
        // An item index greater than the device's bound fails the bind, even though the report
        // fields are already copied.
        if (num > newDevice.wugrBiTiAkSxSnVBEOFIBlezDTH) return false;
        device = newDevice;
        if (!newDevice.TryGetElementKey(item.NativeHandle, num, out elementKey)) return false;
        // A new event id is issued only once the element key resolves.
        AssignEventId();
        return true;
    }

    public bool TryRebind(DeviceHandle newDevice) {
        if (newDevice != null && device != null) {
            // The old device has to supply the native handle for the current key before the key is
            // resolved again on the new device.
            DeviceHandle previousDevice = this.device;
            this.device = newDevice;
            IntPtr intPtr;
            if (previousDevice.TryGetNativeHandle(elementKey, out intPtr) && newDevice.TryGetElementKey(intPtr, elementKey.nMYYtiUpsnHGfQnFygiFyPhWwCU, out elementKey)) return true;
        }
        // Any failure, including a null device, leaves the event with no device and a default key.
        device = null;
        elementKey = default(DeviceHandle.ElementKey);
        return false;
    }

    public void Unbind() {
        device = null;
        elementKey = DeviceHandle.ElementKey.jrmTlWegaAGwWCmwqmSZSQMEhID;
    }
}
