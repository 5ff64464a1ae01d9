/*
 * Extends the HID device contract with joystick data: button and axis arrays with their counts,
 * hat and POV counts, feature flags, a per-element value update, and setters for the joystick ID
 * and source handle.
 */
using System;

internal interface IJoystickInput : IDisposable, IHidUpdatable
{
    int ButtonCount { get; }
    JoystickSourceType Capabilities { get; }
    nint SourceHandle { get; }
    bool[] ButtonStates { get; }
    int[] AxisValues { get; }
    int AxisCount { get; }
    int HatCount { get; }
    int PovCount { get; }
    bool HasForceFeedback { get; }
    bool IsVirtual { get; }
    int JoystickId { get; }
    IRawJoystickState ElementInfo { get; }
    Rewired.InputSource InputSource { get; }

    void UpdateValue(nint p0, int p1, int p2, int p3, double p4);
    void SetJoystickId(int p0);
    void SetJoystickSourceHandle(nint p0);
}
