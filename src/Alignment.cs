/*
 * Alignment bit flags where zero means centered both horizontally and vertically.
 */
using System;

[Flags]
internal enum Alignment
{
    Centered = 0,
    Left = 1,
    Right = 2,
    Middle = Centered, // 0x00000000
    Top = 4,
    Bottom = 8,
}
