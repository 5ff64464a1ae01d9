using System;
using Rewired;

class KeyboardInputEvent : RawInputEvent {

    public IntPtr Device;

    public int ExtraInformation;
    public int MakeCode;

    public Rewired.Libraries.SharpDX.Windows.Forms.Keys Key;
    public Rewired.Libraries.SharpDX.RawInput.ScanCodeFlags ScanCodeFlags;
    public Rewired.Libraries.SharpDX.RawInput.KeyState State;

    /// <summary>
    /// Like the mouse version, this pointer overload leaves Timestamp as it was and only assigns a
    /// new id.
    /// </summary>
    public unsafe void Capture(RawInputData* input) {
        Device = (*input).NoVnPUQfjfGqbgaFetPohMLLLWnQ.gNGQoGKJwQRIcqorheHjhBTLfyz;

        ExtraInformation = (*input).DOfBowWSeOgOfmPrFARZNyuJJTo.WqLGTQfZwVDSSOFedrFXIXQHNVij.NibbQhPWSJGKXFIhOgPwjIEdBIQJ;
        // The key code is cast straight to the SharpDX Keys enum. Values with no named member
        // still pass through unchanged.
        Key = (Rewired.Libraries.SharpDX.Windows.Forms.Keys)(*input).DOfBowWSeOgOfmPrFARZNyuJJTo.WqLGTQfZwVDSSOFedrFXIXQHNVij.jOAckujiNXAHlfcEJFXnGcmEFycR;
        MakeCode = (*input).DOfBowWSeOgOfmPrFARZNyuJJTo.WqLGTQfZwVDSSOFedrFXIXQHNVij.iKEKHvtYIXCqYgPJZAYmQCjyOHZ;
        ScanCodeFlags = (*input).DOfBowWSeOgOfmPrFARZNyuJJTo.WqLGTQfZwVDSSOFedrFXIXQHNVij.UKoTsybBSqDdOELpHJnqiVkyXIZ;
        State = (*input).DOfBowWSeOgOfmPrFARZNyuJJTo.WqLGTQfZwVDSSOFedrFXIXQHNVij.FkLEPVibjDpqyQHVDzlyhqRPdQEG;

        AssignNextEventId();
    }

    public void Capture(ref RawKeyboardData data) {
        Device = data.gNGQoGKJwQRIcqorheHjhBTLfyz;

        ExtraInformation = data.NibbQhPWSJGKXFIhOgPwjIEdBIQJ;
        Key = data.rmIndOSHwEiOxRSziOOfmJjUeoy;
        MakeCode = data.iKEKHvtYIXCqYgPJZAYmQCjyOHZ;
        ScanCodeFlags = data.bULeSETOUrFAnPOlugQUruaBGGM;
        State = data.xJEblsJbojzUmnbJnpQNXaevCxr;

        // The timestamp is set before the id, so both describe the same capture.
        Timestamp = ReInput.realTime;
        AssignNextEventId();
    }

    public override string ToString() {
        var text = "";
        object obj = text;
        text = obj + "device: " + Device + "\n";
        text = text + "extraInformation: " + ExtraInformation + "\n";
        object obj2 = text;
        text = obj2 + "key: " + Key + "\n";
        text = text + "makeCode: " + MakeCode + "\n";
        object obj3 = text;
        text = obj3 + "scanCodeFlags: " + ScanCodeFlags + "\n";
        text = string.Concat(new object[]
        {
            text,
            "state: ",
            State,
            "\n"
        });
        // The base fields, event id and timestamp, are appended after the keyboard fields.
        return text + base.ToString();
    }

}
