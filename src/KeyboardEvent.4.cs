/*
 * Fills a keyboard event from raw input, taken either from a RawKeyboardData struct or from a raw
 * packet pointer, and gives it a fresh event id. ToString lists the key fields followed by the
 * base id and timestamp.
 */
using System;
using Rewired.Libraries.SharpDX.Windows.Forms;

internal class KeyboardEvent : InputEventBase {
    public IntPtr DeviceHandle;
    public int ExtraInformation;
    public Keys Key;
    public int MakeCode;
    public ScanCodeFlags ScanCodeFlags;
    public KeyStateFlags State;

    public void LoadFrom(ref RawKeyboardData data) {
        DeviceHandle = data.DeviceHandle;
        ExtraInformation = data.ExtraInformation;
        Key = data.Key;
        MakeCode = data.MakeCode;
        ScanCodeFlags = data.ScanCodeFlags;
        State = data.State;
        // Only this loader stamps the time; the packet loader keeps the previous Timestamp.
        Timestamp = Rewired.ReInput.realTime;
        AssignEventId();
    }

    /// <summary>
    /// The caller must pass a valid packet that holds keyboard data.
    /// </summary>
    public unsafe void LoadFrom(RawInputPacket* packet) {
        DeviceHandle = packet->Header.DeviceHandle;
        ExtraInformation = packet->Data.Keyboard.ExtraInformation;
        // The virtual-key code is cast directly to Keys.
        Key = (Keys)packet->Data.Keyboard.VirtualKey;
        MakeCode = packet->Data.Keyboard.MakeCode;
        ScanCodeFlags = packet->Data.Keyboard.Flags;
        State = packet->Data.Keyboard.State;
        AssignEventId();
    }

    public override string ToString() {
        string text = "";
        text += "device: " + DeviceHandle + "\n";
        text += "extraInformation: " + ExtraInformation + "\n";
        text += "key: " + Key + "\n";
        text += "makeCode: " + MakeCode + "\n";
        text += "scanCodeFlags: " + ScanCodeFlags + "\n";
        text += "state: " + State + "\n";
        return text + base.ToString();
    }
}
