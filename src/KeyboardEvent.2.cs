/*
 * Keyboard input event filled from raw keyboard data, given either as a managed struct by
 * reference or as a native record through a pointer. Each Load copies the fields and then takes a
 * fresh event ID.
 */
using System;

internal class KeyboardEvent : InputEvent {
    public IntPtr DeviceHandle;
    public int ExtraInformation;
    public KeyCodeType Key;
    public int MakeCode;
    public ScanCodeFlagsType ScanCodeFlags;
    public KeyEventKind State;

    public void Load(ref RawKeyboardData data) {
        DeviceHandle = data.DeviceHandle;
        ExtraInformation = data.ExtraInformation;
        Key = data.Key;
        MakeCode = data.MakeCode;
        ScanCodeFlags = data.ScanCodeFlags;
        State = data.State;
        // Timestamp comes from Rewired's real-time clock at load time, not from the raw data.
        Timestamp = Rewired.ReInput.realTime;
        AssignEventId();
    }

    /// <summary>
    /// This overload does not set Timestamp, so the event keeps whatever value it already held. The
    /// virtual-key code is cast straight to KeyCodeType.
    /// </summary>
    public unsafe void Load(RawKeyboardNative* data) {
        DeviceHandle = data->Header.DeviceHandle;
        ExtraInformation = data->Data.Keyboard.ExtraInformation;
        Key = (KeyCodeType)data->Data.Keyboard.VKey;
        MakeCode = data->Data.Keyboard.MakeCode;
        ScanCodeFlags = data->Data.Keyboard.Flags;
        State = data->Data.Keyboard.Message;
        AssignEventId();
    }

    public override string ToString() {
        return "device: " + DeviceHandle + "\n" +
               "extraInformation: " + ExtraInformation + "\n" +
               "key: " + Key + "\n" +
               "makeCode: " + MakeCode + "\n" +
               "scanCodeFlags: " + ScanCodeFlags + "\n" +
               "state: " + State + "\n" +
               base.ToString();
    }
}
