/*
 * Defines input events that carry an id and a timestamp, and a HID report event that copies report
 * fields from joystick input data and binds itself to a report item on a HidDevice. TryBind fills
 * the event and assigns an id only when every check passes. ChangeDevice moves the binding to
 * another device, and Detach clears it. DeviceHandle resolves through the bound device and report
 * item, so it gives IntPtr.Zero once no device is bound.
 */
using System;

internal abstract class InputEvent {
    public uint EventId;
    public double Timestamp;

    private static uint nextEventId;

    /// <summary>
    /// Ids come from one static counter shared by every InputEvent. When the counter reaches
    /// uint.MaxValue, this event gets 0 and the counter restarts at 0, so ids repeat after
    /// wrapping.
    /// </summary>
    public void AssignEventId() {
        uint num;
        if (nextEventId != uint.MaxValue) {
            num = nextEventId;
            nextEventId = num + 1u;
        } else {
            num = 0u;
            nextEventId = 0u;
        }
        EventId = num;
    }

    public override string ToString() {
        string text = "";
        text += text + "eventId: " + EventId + "\n";
        return text + "timestamp: " + Timestamp + "\n";
    }

    protected InputEvent() {}
}

internal class HidReportEvent : InputEvent {
    public int ReportId;
    public int ElementIndex;
    public IntPtr reportHandle;
    public int DataLength;

    private HidDevice.ReportItemKind reportItem;
    private HidDevice device;

    public IntPtr DeviceHandle {
        get {
            if (device == null) {
                return IntPtr.Zero;
            }
            return device.GetNativeHandle(reportItem);
        }
    }

    public bool TryBind(ref HidJoystickInputData inputData, HidDevice hidDevice) {
        ReportId = inputData.oBRBiMsziNdLRUobCeybeMrsSSzj;
        ElementIndex = inputData.HMPCUJZbSDAnJZjYGOEyudVxlcQ;
        reportHandle = inputData.DeviceHandle;
        DataLength = inputData.FbauKNtaeVDVnIRDMjrmNyHTOoj;
        int dataLength = inputData.FbauKNtaeVDVnIRDMjrmNyHTOoj;
        // The public fields above are already overwritten when this returns false, and no id is
        // assigned in that case.
        if (dataLength > hidDevice.HskKcNwDxESQbGnbkDuNmREmIjP) {
            return false;
        }
        device = hidDevice;
        if (!hidDevice.TryGetReportItem(inputData.NativeHandle, dataLength, out reportItem)) {
            return false;
        }
        AssignEventId();
        return true;
    }

    public bool ChangeDevice(HidDevice newDevice) {
        IntPtr data = IntPtr.Zero;
        if (newDevice != null && device != null) {
            HidDevice previousDevice = device;
            device = newDevice;
            // The old device's native handle is the key for finding the matching report item on
            // the new device. On any failure the event ends up with no device and a default report
            // item.
            if (previousDevice.TryGetNativeHandle(reportItem, out data)) {
                if (newDevice.TryGetReportItem(data, reportItem.EMIthOrkKFonnzNHCJFCVWjNOlG, out reportItem)) {
                    return true;
                }
            }
        }
        device = null;
        reportItem = default(HidDevice.ReportItemKind);
        return false;
    }

    public void Detach() {
        device = null;
        reportItem = HidDevice.ReportItemKind.None;
    }
}
