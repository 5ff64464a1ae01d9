/*
 * Holds a snapshot of one HID value event, filled either from a managed input struct or from a raw
 * report in unmanaged memory. Each fill copies the value fields, stamps the time and takes a fresh
 * event id, so a reused instance reads as a new event.
 */
using System;

internal class RawDeviceEvent : InputEvent {

    public HidValueInfo Info;
    public uint Data;
    public IntPtr DataPointer;
    public uint Count;
    public HidDataType DataType;
    public int Minimum;
    public int Maximum;
    public int Delta;

    public void UpdateFrom(ref HidInputEvent inputEvent) {
        Info = inputEvent.Info;
        Data = inputEvent.Data;
        DataPointer = inputEvent.DataPointer;
        Count = inputEvent.Count;
        DataType = inputEvent.DataType;
        Minimum = inputEvent.Minimum;
        Maximum = inputEvent.Maximum;
        Delta = inputEvent.Delta;
        // Both overloads stamp the current time.
        Timestamp = Rewired.ReInput.realTime;
        AssignEventId();
    }

    /// <summary>
    /// The caller must pass a valid report. Info and Minimum come from the payload header, the data
    /// pointer comes from the source, and the other fields come from the payload value.
    /// </summary>
    public unsafe void UpdateFrom(HidRawReport* report) {
        Info = (HidValueInfo)report->Payload.Value.Header.Info;
        Data = report->Payload.Value.Data;
        DataPointer = report->Source.DataPointer;
        Count = report->Payload.Value.Count;
        DataType = (HidDataType)report->Payload.Value.DataType;
        Minimum = report->Payload.Value.Header.Minimum;
        Maximum = report->Payload.Value.Maximum;
        Delta = report->Payload.Value.Delta;
        Timestamp = Rewired.ReInput.realTime;
        AssignEventId();
    }

    public RawDeviceEvent() { }
}
