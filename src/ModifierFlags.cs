/*
 * Modifier bits combine with bitwise OR; Shift and Control use the low two bits, while Alt,
 * Windows and Menu start at 0x10.
 */
using System;

[Flags]
internal enum ModifierFlags {
    Shift = 0x00000001,
    Control = 0x00000002,
    Alt = 0x00000010,
    Windows = 0x00000020,
    Menu = 0x00000040,
    None = 0
}
