/*
 * Holds one keyboard event as a record derived from InputEventBase that can be refilled in place.
 * Each Update overload overwrites every field, from either a managed KeyboardInputData struct or a
 * native raw input record, and then calls AssignEventId. ToString lists the fields one per line,
 * followed by the base class text.
 */
#pragma warning disable 1591
using System;

internal class KeyboardReport : InputEventBase
{
    public IntPtr Device;

    public int ExtraInformation;

    public Rewired.Libraries.SharpDX.Windows.Forms.Keys Key;

    public int MakeCode;

    public Rewired.Libraries.SharpDX.RawInput.ScanCodeFlags ScanFlags;

    public Rewired.Libraries.SharpDX.RawInput.KeyState State;

    #region Per-class Members

    public void Update(ref KeyboardInputData data) {
        Device = data.Device;
        ExtraInformation = data.ExtraInformation;
        Key = data.Key;
        MakeCode = data.MakeCode;
        ScanFlags = data.ScanFlags;
        State = data.State;
        // The timestamp is read from Rewired's real-time clock when the copy is made.
        Timestamp = Rewired.ReInput.realTime;
        AssignEventId();
    }

    public unsafe void Update(NativeRawInput* rawInput) {
        Device = (*rawInput).Header.Device;
        ExtraInformation = (*rawInput).Data.kImRoxswRhISAkbMtBrwKahzbJLj.ExtraInformation;
        // The native virtual-key number is cast straight to Keys without a range check, so the two
        // must share numbering; the flag and message casts below work the same way.
        Key = (Rewired.Libraries.SharpDX.Windows.Forms.Keys)(*rawInput).Data.kImRoxswRhISAkbMtBrwKahzbJLj.VirtualKey;
        MakeCode = (*rawInput).Data.kImRoxswRhISAkbMtBrwKahzbJLj.MakeCode;
        ScanFlags = (Rewired.Libraries.SharpDX.RawInput.ScanCodeFlags)(*rawInput).Data.kImRoxswRhISAkbMtBrwKahzbJLj.kGPhBZOKnQdtEoXTZQDVviTMiEw;
        State = (Rewired.Libraries.SharpDX.RawInput.KeyState)(*rawInput).Data.kImRoxswRhISAkbMtBrwKahzbJLj.Message;
        AssignEventId();
    }


    public override string ToString() {
        string s = "";
        s += "device: " + Device + "\n";
        s += "extraInformation: " + ExtraInformation + "\n";
        s += "key: " + Key + "\n";
        s += "makeCode: " + MakeCode + "\n";
        s += "scanCodeFlags: " + ScanFlags + "\n";
        s += "state: " + State + "\n";
        // The base class text follows the newline that ends the state line.
        return s + base.ToString();
    }
    #endregion
}
