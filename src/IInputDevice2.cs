/*
 * Contract for a disposable input device that exposes indexed axis, button, POV and hat readings,
 * can copy state from another device, and has a Rewired UpdateLoopType setter and a Poll call.
 */
using System;
using Rewired;

internal interface IInputDevice2 : IDisposable {

    Int32 AxisCount { get; }
    bool IsConnected { get; }

    Single GetAxisValue(Int32 index);
    void SetAxisValue(Int32 index, Single value, bool raiseEvents);
    void ClearState();
    bool IsButtonHeld(Int32 index);
    Single GetAxisDelta(Int32 index);
    Int32 GetPovDirection(Int32 index);
    Int32 GetHatState(Int32 index);
    void CopyFrom(IInputDevice2 sync);
    void SetUpdateLoop(UpdateLoopType updateLoop);
    void Poll();
}
