/*
 * Holds one keyboard event copied out of raw input data, either from a managed RawKeyboardData
 * struct or straight from a native packet pointer. Each capture overwrites the event's fields and
 * takes a fresh event id, so one instance can be reused for successive events.
 */
using System;

internal class RawKeyboardEvent : InputEventBase {

    public IntPtr Device;
    public int ExtraInformation;
    public Rewired.Libraries.SharpDX.Windows.Forms.Keys Key;
    public int MakeCode;
    public Rewired.Libraries.SharpDX.RawInput.ScanCodeFlags ScanCodeFlags;
    public Rewired.Libraries.SharpDX.RawInput.KeyState State;

    /// <summary>
    /// Timestamp comes from ReInput.realTime at the moment of copying, not from anything carried in
    /// the data.
    /// </summary>
    public void Capture(ref RawKeyboardData data) {
        this.Device = data.Handle;
        this.ExtraInformation = data.ExtraInformation;
        this.Key = data.Key;
        this.MakeCode = data.MakeCode;
        this.ScanCodeFlags = (Rewired.Libraries.SharpDX.RawInput.ScanCodeFlags)data.ScanCodeFlags;
        this.State = (Rewired.Libraries.SharpDX.RawInput.KeyState)data.State;
        this.Timestamp = global::Rewired.ReInput.realTime;
        AssignEventId();
    }

    /// <summary>
    /// The caller must pass a valid packet. Timestamp is not written here and keeps whatever value
    /// it held before.
    /// </summary>
    public unsafe void Capture(RawKeyboardPacket* _data) {
        this.Device = (*_data).Header.Handle;
        this.ExtraInformation = (*_data).Data.Keyboard.ExtraInformation;
        // The virtual key and message are cast directly, so their numbers must match the Keys and
        // KeyState values.
        this.Key = (Rewired.Libraries.SharpDX.Windows.Forms.Keys)((*_data).Data.Keyboard.VirtualKey);
        this.MakeCode = (*_data).Data.Keyboard.MakeCode;
        this.ScanCodeFlags = (Rewired.Libraries.SharpDX.RawInput.ScanCodeFlags)((*_data).Data.Keyboard.Flags);
        this.State = (Rewired.Libraries.SharpDX.RawInput.KeyState)((*_data).Data.Keyboard.Message);
        AssignEventId();
    }

    public override string ToString() {
        string s = "";
        s += "device: " + this.Device + "\n";
        s += "extraInformation: " + this.ExtraInformation + "\n";
        s += "key: " + this.Key + "\n";
        s += "makeCode: " + this.MakeCode + "\n";
        s += "scanCodeFlags: " + this.ScanCodeFlags + "\n";
        s += "state: " + this.State + "\n";
        return s + base.ToString();
    }
}
