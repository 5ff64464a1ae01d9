using System;

/// <summary>
/// The mouse record of one WM_INPUT message, as RawInputBridge.DeviceRemoved hands it on: button flags,
/// button data (Usage), raw buttons (Flags), move flags (Axes), wheel delta (Hat) and the x and y
/// movement (Throttle, Rotation).
/// </summary>
internal struct DeviceRemovalInfo
{
    public ButtonMask Buttons;
    public uint Flags;
    public IntPtr DeviceHandle;
    public uint Usage;
    public MouseMoveFlags Axes;
    public int Hat;
    public int Throttle;
    public int Rotation;
}
