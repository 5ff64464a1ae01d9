/*
 * Holds the latest mouse input for one device, filled either from a managed MouseData struct or
 * from a native raw input record pointer. Each path copies the button, movement and wheel fields
 * and then calls MarkUpdated, and only the managed path stamps Timestamp from ReInput.realTime.
 */
using System;

internal class MouseEvent : RawInputEvent
{
    public MouseButtonFlags ButtonFlags;
    public uint ButtonData;
    public IntPtr DeviceHandle;
    public uint ExtraInformation;
    public ScrollPhase MoveFlags;
    public int DeltaX;
    public int DeltaY;
    public int WheelDelta;

    public void Update(ref MouseData data)
    {
        ButtonFlags = data.ButtonFlags;
        ButtonData = data.ButtonData;
        DeviceHandle = data.DeviceHandle;
        ExtraInformation = data.ExtraInformation;
        MoveFlags = data.MoveFlags;
        DeltaX = data.DeltaX;
        DeltaY = data.DeltaY;
        WheelDelta = data.WheelDelta;
        Timestamp = Rewired.ReInput.realTime;
        MarkUpdated();
    }

    public unsafe void UpdateFromNative(RawInputNative* input)
    {
        // The native button flags are cast straight to MouseButtonFlags and the native mouse flags
        // to ScrollPhase, keeping their bit patterns.
        ButtonFlags = (MouseButtonFlags)(*input).Data.Mouse.Buttons.ButtonFlags;
        ButtonData = (*input).Data.Mouse.ButtonData;
        DeviceHandle = (*input).Header.DeviceHandle;
        ExtraInformation = (*input).Data.Mouse.ExtraInformation;
        MoveFlags = (ScrollPhase)(*input).Data.Mouse.Flags;
        DeltaX = (*input).Data.Mouse.Buttons.LastX;
        DeltaY = (*input).Data.Mouse.LastY;
        WheelDelta = (*input).Data.Mouse.WheelDelta;
        MarkUpdated();
    }
}
