/*
 * Holds input event records filled from raw mouse and keyboard reports. Each LoadFromRawInput
 * copies the report's fields, stamps the time from Rewired.ReInput.realTime, and then takes an id
 * from a counter shared by all event types through AssignEventId.
 */
using System;

internal abstract class InputEvent {
    /// <summary>
    /// Event id, increased with each event.
    /// </summary>
    public uint EventId;
    /// <summary>
    /// Time the event was received.
    /// </summary>
    public float Timestamp;

    /// <summary>
    /// Static, so mouse and keyboard events draw ids from one sequence.
    /// </summary>
    private static uint nextEventId;

    public void AssignEventId() {
        uint id;
        // uint.MaxValue is never handed out: once the counter reaches it, the call returns 0 and
        // resets the counter to 0, so the next call also returns 0 and then counts on from 1.
        if(nextEventId != uint.MaxValue) {
            id = nextEventId;
            nextEventId = id + 1u;
        } else {
            id = 0u;
            nextEventId = id;
        }
        EventId = id;
    }

    public override string ToString() {
        string s = "";
        s += "eventId: " + EventId + "\n";
        s += "timestamp: " + Timestamp + "\n";
        return s;
    }
}

internal class MouseEvent : InputEvent {

    public ButtonFlagSet ButtonFlags;
    public uint Flags;
    public IntPtr DeviceHandle;
    public uint ExtraInformation;
    public MouseRawData Data;
    public int X; // Horizontal displacement
    public int Y; // Vertical displacement
    public int WheelDelta;

    public void LoadFromRawInput(ref MouseReport report) {
        this.ButtonFlags = report.ButtonFlags;
        this.Flags = report.Flags;
        this.DeviceHandle = report.DeviceHandle;
        this.ExtraInformation = report.ExtraInformation;
        this.Data = report.Data;
        this.X = report.X;
        this.Y = report.Y;
        this.WheelDelta = report.WheelDelta;
        // The time is taken when the report is loaded, not from the report itself.
        this.Timestamp = Rewired.ReInput.realTime;
        // Called on every load, so an event object that is reused gets a new id each time it is
        // refilled.
        AssignEventId();
    }
}

internal class KeyboardEvent : InputEvent {

    public IntPtr DeviceHandle;
    public int ExtraInformation; // Some keyboards set this differently.
    public Rewired.Libraries.SharpDX.Windows.Forms.Keys Key;
    public int MakeCode; // Device specific scancode.
    public KeyScanInfo ScanCodeFlags;
    public KeyState State;

    public void LoadFromRawInput(ref KeyboardReport report) {
        this.DeviceHandle = report.DeviceHandle;
        this.ExtraInformation = report.ExtraInformation;
        this.Key = report.Key;
        this.MakeCode = report.MakeCode;
        this.ScanCodeFlags = report.ScanCodeFlags;
        this.State = report.State;
        this.Timestamp = Rewired.ReInput.realTime;
        AssignEventId();
    }

    public override string ToString() {
        string s = "";
        s += "device: " + DeviceHandle + "\n";
        s += "extraInformation: " + ExtraInformation + "\n";
        s += "key: " + Key + "\n";
        s += "makeCode: " + MakeCode + "\n";
        s += "scanCodeFlags: " + ScanCodeFlags + "\n";
        s += "state: " + State + "\n";
        // The keyboard fields come first, followed by the eventId and timestamp lines from the
        // base class.
        return s + base.ToString();
    }
}
