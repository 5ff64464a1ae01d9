/*
 * Holds the latest keyboard input for one device, filled either from a managed KeyboardData struct
 * or straight from a native raw input record. Both paths copy the same six fields and call
 * MarkUpdated, and only Update also stamps Timestamp from ReInput.realTime. ToString lists each
 * field on its own line, followed by the base event's text.
 */
using System;

internal class KeyboardEvent : RawInputEvent
{
    public IntPtr DeviceHandle;
    public int ExtraInformation;
    public KeyboardKey Key;
    public int MakeCode;
    public KeyScanFlags ScanCodeFlags;
    public KeyStateFlags KeyState;

    public void Update(ref KeyboardData data)
    {
        DeviceHandle = data.DeviceHandle;
        ExtraInformation = data.ExtraInformation;
        Key = data.Key;
        MakeCode = data.MakeCode;
        ScanCodeFlags = data.ScanCodeFlags;
        KeyState = data.KeyState;
        Timestamp = Rewired.ReInput.realTime;
        MarkUpdated();
    }

    public unsafe void UpdateFromNative(RawInputNative* input)
    {
        DeviceHandle = (*input).Header.DeviceHandle;
        ExtraInformation = (*input).Data.Keyboard.ExtraInformation;
        // The virtual key code is cast straight to KeyboardKey, with no check that it names a
        // defined member.
        Key = (KeyboardKey)(*input).Data.Keyboard.VirtualKey;
        MakeCode = (*input).Data.Keyboard.MakeCode;
        ScanCodeFlags = (*input).Data.Keyboard.Flags;
        KeyState = (*input).Data.Keyboard.State;
        MarkUpdated();
    }

    public override string ToString()
    {
        string text = "";
        text = text + "device: " + DeviceHandle + "\n";
        text = text + "extraInformation: " + ExtraInformation + "\n";
        text = text + "key: " + Key + "\n";
        text = text + "makeCode: " + MakeCode + "\n";
        text = text + "scanCodeFlags: " + ScanCodeFlags + "\n";
        text = text + "state: " + KeyState + "\n";
        return text + base.ToString();
    }
}
