/*
 * Holds one mouse event filled either from a managed data struct or from a raw input buffer
 * pointer; each Set overwrites the fields and draws the next id from the base class's shared
 * counter, which wraps to zero.
 */
using System;

/// <summary>
/// A raw mouse input event.
/// </summary>
internal class MouseEvent : InputEventBase {

    public DeviceSource Source;
    public uint Flags;
    public IntPtr Device;
    public uint ExtraInformation;
    public MouseButtonFlags Buttons;
    public int DeltaX;
    public int DeltaY;
    public int WheelDelta;

    public void Set(ref RawMouseData data) {
        Source = data.Source;
        Flags = data.Flags;
        Device = data.Device;
        ExtraInformation = data.ExtraInformation;
        Buttons = data.Buttons;
        DeltaX = data.LastX;
        DeltaY = data.LastY;
        WheelDelta = data.WheelDelta;
        Timestamp = Rewired.ReInput.realTime;
        AssignNextEventId();
    }

    public unsafe void Set(RawInputBuffer* buffer) {
        Source = (DeviceSource)buffer->Data.Mouse.Info.Source;
        Flags = buffer->Data.Mouse.Flags;
        Device = buffer->Header.Device;
        ExtraInformation = buffer->Data.Mouse.ExtraInformation;
        // The raw button flag bits are cast straight to MouseButtonFlags, so several button
        // changes reported together stay set as separate bits.
        Buttons = (MouseButtonFlags)buffer->Data.Mouse.ButtonFlags;
        DeltaX = buffer->Data.Mouse.Info.LastX;
        DeltaY = buffer->Data.Mouse.LastY;
        WheelDelta = buffer->Data.Mouse.WheelDelta;
        AssignNextEventId();
    }
}
