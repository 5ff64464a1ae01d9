/*
 * Records one raw keyboard event, taken either from a managed data struct or from a native raw
 * input pointer. Either path copies the device handle, extra information, virtual key, make code,
 * scan code flags and key state, then marks the event updated. ToString lists these fields,
 * followed by the base text.
 */
using System;

class RawKeyboardEvent : RawInputBase {
    public IntPtr DeviceHandle;
    public int ExtraInformation;

    public VirtualKey Key;

    public int MakeCode;
    public ScanCodeFlags ScanCodeFlags;
    public KeyState State;

    public void ReadKeyboardData(ref RawKeyboardData data) {
        this.DeviceHandle = data.DeviceHandle;

        this.ExtraInformation = data.ExtraInformation;

        this.Key = data.Key;

        this.MakeCode = data.MakeCode;
        this.ScanCodeFlags = data.ScanCodeFlags;
        this.State = data.State;

        // Only this managed path stamps the time; the native path leaves Timestamp unchanged.
        this.Timestamp = Rewired.ReInput.realTime;

        this.MarkUpdated();
    }
    /// <summary>
    /// The caller must pass a pointer to a valid native record for the duration of the call.
    /// </summary>
    public unsafe void ReadKeyboardNative(RawKeyboardNative* native) {
        this.DeviceHandle = native->Header.DeviceHandle;
        this.ExtraInformation = native->Data.Keyboard.ExtraInformation;
        // The native virtual key value is cast straight to the enum, without any mapping.
        this.Key = (VirtualKey)native->Data.Keyboard.VirtualKey;
        this.MakeCode = native->Data.Keyboard.MakeCode;
        this.ScanCodeFlags = native->Data.Keyboard.Flags;
        this.State = native->Data.Keyboard.Message;

        this.MarkUpdated();
    }

    public override string ToString() {
        // Each field goes on its own line, with the base class text at the end.
        return "device: " + this.DeviceHandle + "\n" +
            "extraInformation: " + this.ExtraInformation + "\n" +
            "key: " + this.Key + "\n" +
            "makeCode: " + this.MakeCode + "\n" +
            "scanCodeFlags: " + this.ScanCodeFlags + "\n" +
            "state: " + this.State + "\n" +
            base.ToString();
    }
}
