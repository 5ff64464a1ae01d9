/*
 * Copies raw mouse and keyboard input records into reusable event objects. Each Update overwrites
 * every field from the passed record, stamps the event with Rewired.ReInput.realTime and then
 * calls the base Initialize, so one object can be refilled for each new input. The keyboard event
 * also prints its fields one per line, followed by the base class text.
 */
using System;
using Rewired.Libraries.SharpDX.Windows.Forms;

internal class MouseInputEvent : InputEvent {

    public MouseEventKind Kind;
    public uint Flags;
    public IntPtr Device;
    public uint ExtraInformation;
    public MouseEventSource Source;
    public int X;
    public int Y;
    public int Wheel;

    /// <summary>
    /// The record is passed by ref, so the struct is read in place; the timestamp is taken when
    /// Update runs, not from the record.
    /// </summary>
    public void Update(ref RawMouseInput input) {
        Kind = input.Kind;
        Flags = input.Flags;
        Device = input.Device;
        ExtraInformation = input.ExtraInformation;
        Source = input.Source;
        X = input.X;
        Y = input.Y;
        Wheel = input.Wheel;
        timestamp = Rewired.ReInput.realTime;
        Initialize();
    }
}

internal class KeyboardInputEvent : InputEvent {

    public IntPtr Device;
    public int ExtraInformation;
    public Keys Key;
    public int MakeCode;
    public ScanCodeFlags ScanCodeFlags;
    public KeyEventKind State;

    public void Update(ref RawKeyboardInput input) {
        Device = input.Device;
        ExtraInformation = input.ExtraInformation;
        Key = input.Key;
        MakeCode = input.MakeCode;
        ScanCodeFlags = input.ScanCodeFlags;
        State = input.State;
        timestamp = Rewired.ReInput.realTime;
        Initialize();
    }

    public override string ToString()
    {
        return "device: " + Device + "\n" +
            "extraInformation: " + ExtraInformation + "\n" +
            "key: " + Key + "\n" +
            "makeCode: " + MakeCode + "\n" +
            "scanCodeFlags: " + ScanCodeFlags + "\n" +
            "state: " + State + "\n" +
            base.ToString();
    }
}
