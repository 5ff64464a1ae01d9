/*
 * Keeps the latest HID report for a device as a handle into that device's storage, not as copied
 * bytes, and resolves the data pointer through that device on demand. ReadReport copies the header
 * fields and gets a handle. TryReplaceDevice moves the handle to another device, and Reset drops
 * both the device and the handle.
 */
using System;

class HidReportReader : RawInputBase {
    public int UsagePage;
    public int Usage;
    public IntPtr DeviceHandle;
    public int ByteLength;

    HidDevice2.ValueHandle valueHandle;
    HidDevice2 currentDevice;
    
    public IntPtr ValuePointer {
        get {
            // With no device attached the pointer is IntPtr.Zero.
            if(currentDevice == null) return IntPtr.Zero;
            return currentDevice.GetValuePointer(valueHandle);
        }
    }

    public bool ReadReport(ref HidReportValue value, HidDevice2 device) {
        this.UsagePage = value.UsagePage;
        this.Usage = value.Usage;
        this.DeviceHandle = value.DeviceHandle;
        this.ByteLength = value.ByteLength;

        int reportId = value.ByteLength;
        // The header fields above are already overwritten when this check fails, but the previous
        // device stays attached.
        if(reportId > device.MaxReportByteLength) return false;

		this.currentDevice = device;

        // On failure the new device stays attached while the handle is whatever TryGetValueHandle
        // left, and MarkUpdated is skipped.
        if(!device.TryGetValueHandle(value.DataPointer, reportId, out this.valueHandle)) return false;

        this.MarkUpdated();
        return true;
    }

    public bool TryReplaceDevice(HidDevice2 device) {
        if(device != null && currentDevice != null) {
            HidDevice2 previousDevice = currentDevice;
            this.currentDevice = device;

            IntPtr pointer;
            // The pointer must be read from the old device before the new device registers it
            // under a new handle.
            if(previousDevice.TryGetValuePointer(this.valueHandle, out pointer) &&
                device.TryGetValueHandle(pointer, valueHandle.ByteLength, out this.valueHandle)) return true;
        }

		// Any failure, including a null argument, leaves the reader with no device and an empty
		// handle.
		currentDevice = null;
        this.valueHandle = default(HidDevice2.ValueHandle);
        return false;		
    }

	public void Reset() {
		this.currentDevice = null;
		this.valueHandle = HidDevice2.ValueHandle.Invalid;
	}
}
