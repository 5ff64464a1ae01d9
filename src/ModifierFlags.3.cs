/*
 * Combinable modifier bit flags; the 0x8 bit is not assigned to any member.
 */
using System;

[Flags]
internal enum ModifierFlags
{
    Flag1 = 0x00000001,
    Flag2 = 0x00000002,
    Flag3 = 0x00000004,
    Flag4 = 0x00000010,
    Flag5 = 0x00000020,
    Flag6 = 0x00000040,
    Flag7 = 0x00000080,
    Flag8 = 0x00000100,
    Flag9 = 0x00000200,
    Flag10 = 0x00000400,
    Flag11 = 0x00000800,
    /// <summary>
    /// Unchecked cast is required because 0x80000000 exceeds int range; it becomes int.MinValue.
    /// </summary>
    Flag12 = unchecked((int)0x80000000)
}
