using System;

[Flags]
internal enum MouseButtonFlags
{
    LeftButtonDown = 1,
    LeftButtonUp = 2,
    RightButtonDown = 4,
    RightButtonUp = 8,
    MiddleButtonDown = 16, // 0x00000010
    MiddleButtonUp = 32, // 0x00000020
    /// <summary>
    /// The numbered button names alias the named ones, so Button1Down and LeftButtonDown are the
    /// same bit and both can be set in one value.
    /// </summary>
    Button1Down = LeftButtonDown, // 0x00000001
    Button1Up = LeftButtonUp, // 0x00000002
    Button2Down = RightButtonDown, // 0x00000004
    Button2Up = RightButtonUp, // 0x00000008
    Button3Down = MiddleButtonDown, // 0x00000010
    Button3Up = MiddleButtonUp, // 0x00000020
    Button4Down = 64, // 0x00000040
    Button4Up = 128, // 0x00000080
    Button5Down = 256, // 0x00000100
    Button5Up = 512, // 0x00000200
    /// <summary>
    /// Wheel flag marks an event without changing any button state bits.
    /// </summary>
    MouseWheel = 1024, // 0x00000400
    None = 0
}
