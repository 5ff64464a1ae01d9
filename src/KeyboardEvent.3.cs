/*
 * Holds one keyboard input record, filled from either a managed KeyboardData struct or a native
 * RawInputData pointer. Each fill issues a new event id. Only the managed path stamps Timestamp.
 * ToString lists every field, then appends the base id and timestamp.
 */
using System;

internal class KeyboardEvent : InputEvent {
    public nint Handle;
    public int ExtraInformation;
    public KeyCode2 Key;
    public int MakeCode;
    public ScanFlags ScanCodeFlags;
    public KeyPhase State;

    public void CopyFrom(ref KeyboardData data) {
        Handle = data.DeviceHandle;
        ExtraInformation = data.ExtraInformation;
        Key = data.Key;
        MakeCode = data.MakeCode;
        ScanCodeFlags = data.ScanCodeFlags;
        State = data.State;
        // The time comes from Rewired's real-time clock at the moment of copying.
        Timestamp = Rewired.ReInput.realTime;
        AssignEventId();
    }

    /// <summary>
    /// The caller must pass a valid pointer, and Timestamp keeps whatever value it had before.
    /// </summary>
    public unsafe void CopyFromNative(RawInputData* data) {
        Handle = (*data).Header.DeviceHandle;
        ExtraInformation = (*data).Data.Keyboard.ExtraInformation;
        // The virtual-key code is cast directly to KeyCode2.
        Key = (KeyCode2)(*data).Data.Keyboard.VKey;
        MakeCode = (*data).Data.Keyboard.MakeCode;
        ScanCodeFlags = (*data).Data.Keyboard.Flags;
        State = (*data).Data.Keyboard.Message;
        AssignEventId();
    }

    public override string ToString() {
        string text = "";
        text = text + "device: " + Handle + "\n";
        text = text + "extraInformation: " + ExtraInformation + "\n";
        text = text + "key: " + Key + "\n";
        string text2 = text;
        // The base text comes last, so the event id and timestamp close the output.
        return text2 + "makeCode: " + MakeCode + "\n" + "scanCodeFlags: " + ScanCodeFlags + "\n" + "state: " + State + "\n" + base.ToString();
    }
}
