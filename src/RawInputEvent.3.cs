/*
 * Fills a reusable event from one raw input record, read either from a managed struct or through a
 * native pointer, then assigns a new event id.
 */
using System;
using Rewired;

// Structure containing the changes to process
internal class RawInputEvent : InputEventBase
{

    public RawDeviceRecord Source;

    public IntPtr DeviceHandle;
    public uint DeviceId;
    public uint Sequence;
    public InputEventKind Kind;
    public int FirstAxis;
    public int SecondAxis;
    public int ThirdAxis;

    public void Initialize(ref RawInputRecord rawInput)
    {

        Source = rawInput.Device;
        DeviceId = rawInput.DeviceId;
        DeviceHandle = rawInput.DeviceHandle;
        Sequence = rawInput.Sequence;
        Kind = rawInput.Kind;

        FirstAxis = rawInput.FirstAxis;
        SecondAxis = rawInput.SecondAxis;
        ThirdAxis = rawInput.ThirdAxis;
        // Only this overload stamps the time. The pointer overload leaves Timestamp at whatever it
        // held before.
        Timestamp = ReInput.realTime;
        AssignEventId();
    }

    /// <summary>
    /// rawInput must point to a valid native record. The device and the first axis come from the
    /// nested Info block; the other axes come straight from Payload.
    /// </summary>
    public unsafe void Initialize(RawInputRecordNative* rawInput)
    {
        Source = (RawDeviceRecord)rawInput->Data.Payload.Info.Device;
        DeviceId = rawInput->Data.Payload.DeviceIndex;
        DeviceHandle = rawInput->Header.DeviceHandle;
        Sequence = rawInput->Data.Payload.Sequence;
        Kind = (InputEventKind)rawInput->Data.Payload.EventKind;

        FirstAxis = rawInput->Data.Payload.Info.AxisX;
        SecondAxis = rawInput->Data.Payload.AxisY;
        ThirdAxis = rawInput->Data.Payload.AxisZ;
        AssignEventId();
    }
}
