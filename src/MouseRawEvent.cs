using System;

internal class MouseRawEvent : InputEventBase
{
    public ButtonMask Buttons;
    public uint RawButtons;
    public IntPtr DeviceHandle;
    public uint ButtonData;
    public MouseMoveFlags MoveFlags;
    public int WheelDelta;
    public int LastX;
    public int LastY;

    public void CopyFrom(ref DeviceRemovalInfo source)
    {
        Buttons = source.Buttons;
        RawButtons = source.RawButtons;
        DeviceHandle = source.DeviceHandle;
        ButtonData = source.ButtonData;
        MoveFlags = source.MoveFlags;
        WheelDelta = source.WheelDelta;
        LastX = source.LastX;
        LastY = source.LastY;
        // The timestamp is taken at capture time, not when the source event occurred.
        Timestamp = Rewired.ReInput.realTime;
        AssignNextEventId();
    }

    public MouseRawEvent()
    {
    }
}
