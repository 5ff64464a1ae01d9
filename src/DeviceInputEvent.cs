/*
 * Carries one HID input report's usage, data pointer and report index, and ties it to the device
 * that produced it through a device handle. BindDevice fills the event from an incoming report and
 * issues an event id only after the handle lookup succeeds. ChangeDevice moves the binding by
 * turning the old handle back into a device pointer, and Release drops the binding.
 */
using System;

#pragma warning disable 0219

internal class DeviceInputEvent :

    InputEvent {

    public int UsagePage;
    public int Usage;
    public IntPtr DataPointer;
    public int ReportIndex;

    private HidDevice.HidDeviceHandle deviceHandle;
    private HidDevice inDevice;

    public IntPtr NativeHandle {
        get {
            // An unbound event returns IntPtr.Zero instead of querying a device.
            if (inDevice == null) return IntPtr.Zero;
            return inDevice.GetNativeHandle(deviceHandle);
        }
    }

    public DeviceInputEvent() { }

    #region When Data is Received from HALManager

    public bool BindDevice(ref HidInputData report, HidDevice inDevice) {
        UsagePage = report.UsagePage;
        Usage = report.Usage;
        DataPointer = report.DataPointer;
        ReportIndex = report.ReportIndex;

        int ri = report.ReportIndex;

        if(ri > inDevice.InputReportCount) {
            // We have got a bogus report index, cannot process this :(
            return false;
        }

        this.inDevice = inDevice;

        if(!inDevice.TryGetHandle(report.DevicePointer, ri, out deviceHandle)) return false;

        this.AssignEventId();

        return true;
    }

    #endregion

    #region Device Binding

    public bool ChangeDevice(HidDevice newDevice) {
        // The binding moves only if both devices resolve the handle. A null argument, an unbound
        // event or a failed lookup clears the binding.
        if (newDevice != null && inDevice != null) {
            HidDevice oldDevice = inDevice;
            inDevice = newDevice;
            IntPtr devicePtr;
            if (oldDevice.TryGetDevicePointer(deviceHandle, out devicePtr)
                && newDevice.TryGetHandle(devicePtr, deviceHandle.ReportIndex, out deviceHandle)) {
                return true;
            }
        }
        inDevice = null;
        deviceHandle = default(HidDevice.HidDeviceHandle);
        return false;
    }

    public void Release() {
        inDevice = null;
        deviceHandle = HidDevice.HidDeviceHandle.Invalid;
    }

    #endregion
}// end DeviceInputEvent
