/*
 * Holds one keyboard event copied from either a managed data struct or a raw input buffer pointer,
 * so a single instance can be refilled and reused. Each Set call overwrites every key field and
 * then takes a fresh sequential id from the counter shared through the base class.
 */
using System;

/// <summary>
/// A raw keyboard input event.
/// </summary>
internal class KeyboardEvent : InputEventBase {

    public IntPtr Device;
    public int ExtraInformation;
    public Rewired.Libraries.SharpDX.Windows.Forms.Keys Key;
    public int MakeCode;
    public Rewired.Libraries.SharpDX.RawInput.ScanCodeFlags ScanCodeFlags;
    public Rewired.Libraries.SharpDX.RawInput.KeyState State;

    /// <summary>
    /// Copies the struct field by field and stamps the current realtime before assigning the id.
    /// </summary>
    public void Set(ref RawKeyboardData data) {
        Device = data.Device;
        ExtraInformation = data.ExtraInformation;
        Key = data.Key;
        MakeCode = data.MakeCode;
        ScanCodeFlags = data.ScanCodeFlags;
        State = data.State;
        Timestamp = Rewired.ReInput.realTime;
        AssignNextEventId();
    }

    public unsafe void Set(RawInputBuffer* buffer) {
        Device = buffer->Header.Device;
        ExtraInformation = buffer->Data.Keyboard.ExtraInformation;
        // The virtual-key number is reinterpreted directly as a Keys value.
        Key = (Rewired.Libraries.SharpDX.Windows.Forms.Keys)buffer->Data.Keyboard.VirtualKey;
        MakeCode = buffer->Data.Keyboard.MakeCode;
        ScanCodeFlags = buffer->Data.Keyboard.Flags;
        State = buffer->Data.Keyboard.Message;
        AssignNextEventId();
    }

    public override string ToString() {
        string s = "";
        s += "device: " + Device + "\n";
        s += "extraInformation: " + ExtraInformation + "\n";
        s += "key: " + Key + "\n";
        s += "makeCode: " + MakeCode + "\n";
        s += "scanCodeFlags: " + ScanCodeFlags + "\n";
        s += "state: " + State + "\n";
        return s + base.ToString();
    }
}
