using System;

/// <summary>
/// None is zero, so HasFlag(None) is always true; test None by equality.
/// </summary>
[System.Flags]
internal enum KeyStateFlags : short {
    KeyDown = 1, // 0x1
    KeyUp = 2, // 0x2
    Repeat = 4, // 0x4
    None = 0,
}
