/*
 * Records one raw mouse message from either a native input block or a RawMouseData copy. It keeps
 * the button flags, the movement, the wheel delta and the device, then stamps the next event id.
 */
using System;
using Rewired;

class MouseInputEvent : RawInputEvent {

    public MouseButtonFlags InputType;
    public int PositionX;
    public int PositionY;
    public int Wheel;

    public uint Flags;
    public uint ExtraInformation;

    public IntPtr Device;
    public MouseButtonFlags2 ButtonFlags;

    /// <summary>
    /// The pointer overload leaves Timestamp as it was, while the RawMouseData overload sets it.
    /// </summary>
    public unsafe void Capture(RawInputData* input) {
        InputType = (MouseButtonFlags)(*input).Data.jaMWtizGZrNcQUlJGBALFmzQqBeR.nrAmZHjiUBaPVcNpzeorCGsXxgY.Buttons;

        Flags = (*input).Data.jaMWtizGZrNcQUlJGBALFmzQqBeR.Flags;
        Device = (*input).Header.Device;
        ExtraInformation = (*input).Data.jaMWtizGZrNcQUlJGBALFmzQqBeR.ExtraInformation;
        ButtonFlags = (MouseButtonFlags2)(*input).Data.jaMWtizGZrNcQUlJGBALFmzQqBeR.UKoTsybBSqDdOELpHJnqiVkyXIZ;

        PositionX = (*input).Data.jaMWtizGZrNcQUlJGBALFmzQqBeR.nrAmZHjiUBaPVcNpzeorCGsXxgY.LastX;
        PositionY = (*input).Data.jaMWtizGZrNcQUlJGBALFmzQqBeR.LastY;
        Wheel = (*input).Data.jaMWtizGZrNcQUlJGBALFmzQqBeR.WheelDelta;

        AssignNextEventId();
    }

    public void Capture(ref RawMouseData data) {
        InputType = data.Buttons;

        Flags = data.vrGVHfVxRyFgHuHqsgsafVOUqiHc;
        Device = data.Device;
        ExtraInformation = data.ExtraInformation;
        ButtonFlags = data.ButtonFlags;

        // The movement values are copied as delivered, and no relative or absolute conversion is
        // done here.
        PositionX = data.LastX;
        PositionY = data.LastY;
        Wheel = data.WheelDelta;

        Timestamp = ReInput.realTime;
        AssignNextEventId();
    }
}
