using System;


/// <summary>
/// Plain values, not flags; All is zero and matches every class.
/// </summary>
internal enum DeviceFilter
{
    All = 0,
    Device = 1,
    Pointer = 2,
    Keyboard = 3,
    GameControl = 4
}
