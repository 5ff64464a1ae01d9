/*
 * Copies one raw keyboard input event into a reusable object, filled either from a managed
 * NativeEventData struct or from an unmanaged NativeEventRecord pointer. Both CopyFrom overloads
 * overwrite the same six input fields and then call AssignEventId. Only the struct overload stamps
 * Timestamp from ReInput.realTime. ToString prints each field on its own line, then appends the
 * base output.
 */
#pragma warning disable 0219

using System;
using Rewired.Libraries.SharpDX.Windows.Forms;

internal class RawInputEvent : InputEventBase {
    public IntPtr DeviceHandle;
    public int ExtraInformation;
    public Keys Key;
    public int MakeCode;
    public ScanCodeFlagSet ScanCodeFlags;
    public ControllerState State;

    public void CopyFrom(ref NativeEventData data) {
        DeviceHandle = data.Device;
        ExtraInformation = data.ExtraInformation;
        Key = data.Key;
        MakeCode = data.MakeCode;
        ScanCodeFlags = data.Flags;
        State = data.State;
        Timestamp = Rewired.ReInput.realTime;
        AssignEventId();
    }

    /// <summary>
    /// The record must be a valid pointer whose data holds keyboard input, because only the
    /// Keyboard member of its data is read.
    /// </summary>
    public unsafe void CopyFrom(NativeEventRecord* record) {
        DeviceHandle = record->Header.Device;
        ExtraInformation = record->Data.Keyboard.ExtraInformation;
        // The raw virtual-key number is cast straight into the Keys enum.
        Key = (Keys)record->Data.Keyboard.VirtualKey;
        MakeCode = record->Data.Keyboard.MakeCode;
        ScanCodeFlags = record->Data.Keyboard.Flags;
        State = record->Data.Keyboard.Message;
        AssignEventId();
    }

    public override string ToString() {
        string s = "";
        s = s + "device: " + DeviceHandle + "\n";
        s = s + "extraInformation: " + ExtraInformation + "\n";
        s = s + "key: " + Key + "\n";
        s = s + "makeCode: " + MakeCode + "\n";
        s = s + "scanCodeFlags: " + ScanCodeFlags + "\n";
        s = s + "state: " + State + "\n";
        return s + base.ToString();
    }
}
