/*
 * Captures one mouse event, with button, wheel and movement data, from either an argument struct
 * or a raw input message pointer, and assigns a new event id on each copy.
 */
using System;
using Rewired;
using Rewired.Libraries.SharpDX.RawInput;
using Rewired.Platforms.Windows;
using Rewired.Utils;

internal class RawMouseEvent : InputEventBase
{
    public MouseButtonFlags ButtonFlags;
    public uint ButtonData;
    public IntPtr ExtraInformation;
    public uint RawFlags;
    public MouseWheelFlags WheelState;
    public int DeltaX;
    public int DeltaY;
    public int DeltaZ;

    /// <summary>
    /// Sets Timestamp from ReInput.realTime as well as copying the fields.
    /// </summary>
    public void CopyFromRawReport(ref KeyboardChangeArgs args)
    {
        ButtonFlags = args.ButtonFlags;
        ButtonData = args.ButtonData;
        ExtraInformation = args.ExtraInformation;
        RawFlags = args.RawFlags;
        WheelState = args.WheelState;
        DeltaX = args.DeltaX;
        DeltaY = args.DeltaY;
        DeltaZ = args.DeltaZ;
        Timestamp = ReInput.realTime;
        AssignNextEventId();
    }

    /// <summary>
    /// Reads only the mouse fields, so the pointer must be valid and describe a mouse message;
    /// Timestamp keeps its previous value.
    /// </summary>
    public unsafe void CopyFromRawMessage(RawInputData* message)
    {
        ButtonFlags = (MouseButtonFlags)message->Data.Mouse.ButtonState.Flags;
        ButtonData = message->Data.Mouse.RawButtons;
        ExtraInformation = message->Device.Handle;
        RawFlags = message->Data.Mouse.Flags;
        WheelState = (MouseWheelFlags)message->Data.Mouse.WheelFlags;
        DeltaX = message->Data.Mouse.ButtonState.LastX;
        DeltaY = message->Data.Mouse.LastY;
        DeltaZ = message->Data.Mouse.WheelDelta;
        AssignNextEventId();
    }
}
