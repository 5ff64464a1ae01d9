using System;


/// <summary>
/// The ButtonN names reuse the same bits as Left, Right and Middle, so Button1Down equals
/// LeftButtonDown. Down and Up flags for one button can both be set in one value.
/// </summary>
[Flags]
internal enum MouseButtonFlags : int
{
    LeftButtonDown = 1,
    LeftButtonUp = 2,
    RightButtonDown = 4,
    RightButtonUp = 8,
    MiddleButtonDown = 16,
    MiddleButtonUp = 32,
    Button1Down = 1,
    Button1Up = 2,
    Button2Down = 4,
    Button2Up = 8,
    Button3Down = 16,
    Button3Up = 32,
    Button4Down = 64,
    Button4Up = 128,
    Button5Down = 256,
    Button5Up = 512,
    /// <summary>
    /// May be set together with the button flags.
    /// </summary>
    MouseWheel = 1024,
    None = 0,
}
