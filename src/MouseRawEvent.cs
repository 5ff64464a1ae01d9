using System;

internal class MouseRawEvent : InputEventBase
{
    public ButtonMask Buttons;
    public uint Flags;
    public IntPtr DeviceHandle;
    public uint Usage;
    public MouseMoveFlags Axes;
    public int Hat;
    public int Throttle;
    public int Rotation;

    public void CopyFrom(ref DeviceRemovalInfo source)
    {
        Buttons = source.Buttons;
        Flags = source.Flags;
        DeviceHandle = source.DeviceHandle;
        Usage = source.Usage;
        Axes = source.Axes;
        Hat = source.Hat;
        Throttle = source.Throttle;
        Rotation = source.Rotation;
        // The timestamp is taken at capture time, not when the source event occurred.
        Timestamp = Rewired.ReInput.realTime;
        AssignNextEventId();
    }

    public MouseRawEvent()
    {
    }
}
