using System;

/// <summary>
/// The mouse record of one WM_INPUT message, as RawInputBridge.MouseInput hands it on: button flags,
/// button data, raw buttons, move flags, wheel delta and the x and y movement.
/// </summary>
internal struct DeviceRemovalInfo
{
    public ButtonMask Buttons;
    public uint RawButtons;
    public IntPtr DeviceHandle;
    public uint ButtonData;
    public MouseMoveFlags MoveFlags;
    public int WheelDelta;
    public int LastX;
    public int LastY;
}
