/*
 * Captures one raw keyboard input, taken either from a parsed report or from an unsafe packet
 * pointer, into fields that ToString prints one per line.
 */
using Rewired.Libraries.SharpDX.RawInput;
using Rewired.Libraries.SharpDX.Windows.Forms;

internal class RawKeyboardEvent : InputEventBase {

    public nint DeviceHandle;
    public int ExtraInformation;
    public Keys Key;
    public int MakeCode;
    public ScanCodeFlags ScanCodeFlags;
    public KeyState State;

    public void Load(ref RawKeyboardReport report) {
        DeviceHandle = report.DeviceHandle;
        ExtraInformation = report.ExtraInformation;
        Key = report.Key;
        MakeCode = report.MakeCode;
        ScanCodeFlags = report.ScanCodeFlags;
        State = report.State;
        // Only this overload stamps Time, using the library's real-time clock.
        Time = Rewired.ReInput.realTime;
        OnUpdated();
    }

    /// <summary>
    /// Reads through the packet pointer, casting VirtualKey to Keys and taking Message as State.
    /// </summary>
    public unsafe void Load(RawKeyboardPacket* packet) {
        DeviceHandle = packet->Header.DeviceHandle;
        ExtraInformation = packet->Data.Keyboard.ExtraInformation;
        Key = (Keys)packet->Data.Keyboard.VirtualKey;
        MakeCode = packet->Data.Keyboard.MakeCode;
        ScanCodeFlags = packet->Data.Keyboard.Flags;
        State = packet->Data.Keyboard.Message;
        OnUpdated();
    }

    /// <summary>
    /// Each field goes on its own line, followed by the base class's text.
    /// </summary>
    public override string ToString() {
        string msg = "";
        msg += "device: " + DeviceHandle + "\n";
        msg += "extraInformation: " + ExtraInformation + "\n";
        msg += "key: " + Key + "\n";
        msg += "makeCode: " + MakeCode + "\n";
        msg += "scanCodeFlags: " + ScanCodeFlags + "\n";
        msg += "state: " + State + "\n";
        return msg + base.ToString();
    }
}
