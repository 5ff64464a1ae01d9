/*
 * Keyboard input event filled from a managed KeyboardData record or a raw input buffer, copying
 * device, key and scan-code fields and taking a new shared event id; ToString lists these fields,
 * then the base id and timestamp.
 */
using Rewired;
using Rewired.Libraries.SharpDX.Windows.Forms;

internal unsafe class KeyboardInputEvent : InputEvent {
    public nint DeviceHandle;
    public int ExtraInformation;
    public Keys Key;
    public int MakeCode;
    public ButtonEdge State;
    public ScanCodeFlags ScanCodeFlags;

    public void Update(ref KeyboardData e) {
        DeviceHandle = e.device;
        ExtraInformation = e.extraInformation;
        Key = e.key;
        MakeCode = e.makeCode;
        State = e.state;
        ScanCodeFlags = e.scanCodeFlags;
        Timestamp = ReInput.realTime;
        AssignNextEventId();
    }

    /// <summary>
    /// This overload does not set Timestamp, so the event keeps whatever value the object last
    /// held.
    /// </summary>
    public unsafe void Update(RawInputData* e) {
        DeviceHandle = e->header.device;
        ExtraInformation = e->data.keyboard.extraInformation;
        // The raw virtual-key code is cast directly to Keys.
        Key = (Keys)e->data.keyboard.virtualKey;
        MakeCode = e->data.keyboard.makeCode;
        State = e->data.keyboard.state;
        ScanCodeFlags = e->data.keyboard.flags;
        AssignNextEventId();
    }


    public override string ToString() {
        string s = "";
        s += "device: " + DeviceHandle + "\n";
        s += "extraInformation: " + ExtraInformation + "\n";
        s += "key: " + Key + "\n";
        s += "makeCode: " + MakeCode + "\n";
        s += "scanCodeFlags: " + ScanCodeFlags + "\n";
        s += "state: " + State + "\n";
        return s + base.ToString();
    }
}
