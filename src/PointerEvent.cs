/*
 * Holds one mouse input record, filled from either a managed PointerData struct or a native
 * RawInputData pointer. Both fills issue a new event id, but only the managed one stamps
 * Timestamp.
 */
using System;

internal class PointerEvent : InputEvent {
    public MouseButtons Source;
    public uint Sequence;
    public nint Handle;
    public uint ExtraInformation;
    public PointerPhase Phase;
    public int DeltaX;
    public int DeltaY;
    public int DeltaWheel;

    public void CopyFrom(ref PointerData data) {
        Source = data.ButtonFlags;
        Sequence = data.PjuUiXpbodbpyfzkUUjLriJAMuv;
        Handle = data.DeviceHandle;
        ExtraInformation = data.ExtraInformation;
        Phase = data.MoveFlags;
        DeltaX = data.DeltaX;
        DeltaY = data.oZNDHPHeJwKVVKLxGuZEcBTBdoVv;
        DeltaWheel = data.SPHASyDzCGQaGIJFInLXMOeLnHc;
        // The time comes from Rewired's real-time clock at the moment of copying.
        Timestamp = Rewired.ReInput.realTime;
        AssignEventId();
    }

    public unsafe void CopyFromNative(RawInputData* data) {
        // The native button flags and mode flags are cast straight to MouseButtons and
        // PointerPhase.
        Source = (MouseButtons)(*data).Data.Mouse.Buttons.ButtonFlags;
        Sequence = (*data).Data.Mouse.ButtonData;
        Handle = (*data).Header.DeviceHandle;
        ExtraInformation = (*data).Data.Mouse.ExtraInformation;
        Phase = (PointerPhase)(*data).Data.Mouse.Flags;
        DeltaX = (*data).Data.Mouse.Buttons.LastX;
        DeltaY = (*data).Data.Mouse.LastY;
        DeltaWheel = (*data).Data.Mouse.WheelDelta;
        // Timestamp is not set on this path, so it keeps its previous value.
        AssignEventId();
    }
}
