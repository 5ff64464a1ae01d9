/*
 * Records one raw keyboard message and stamps it with the next event id. The message can come
 * straight from a native input block through a pointer, or from an already-read RawKeyboardData
 * copy. ToString writes each field on its own line, then appends the base id and timestamp lines.
 */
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
    /// The caller must pass a valid pointer to a keyboard record. This overload does not set
    /// Timestamp, so the value from the previous capture stays.
    /// </summary>
    public unsafe void Capture(RawInputData* input) {
        Device = (*input).Header.Device;

        ExtraInformation = (*input).Data.WqLGTQfZwVDSSOFedrFXIXQHNVij.ExtraInformation;
        // The virtual-key code is cast unchanged into the Keys enum.
        Key = (Rewired.Libraries.SharpDX.Windows.Forms.Keys)(*input).Data.WqLGTQfZwVDSSOFedrFXIXQHNVij.VirtualKey;
        MakeCode = (*input).Data.WqLGTQfZwVDSSOFedrFXIXQHNVij.MakeCode;
        ScanCodeFlags = (*input).Data.WqLGTQfZwVDSSOFedrFXIXQHNVij.UKoTsybBSqDdOELpHJnqiVkyXIZ;
        State = (*input).Data.WqLGTQfZwVDSSOFedrFXIXQHNVij.Message;

        AssignNextEventId();
    }

    public void Capture(ref RawKeyboardData data) {
        Device = data.Device;

        ExtraInformation = data.ExtraInformation;
        Key = data.Key;
        MakeCode = data.MakeCode;
        ScanCodeFlags = data.ScanCodeFlags;
        State = data.State;

        // The time is taken when the copy is captured, not read from the message.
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
        return text + base.ToString();
    }

}
