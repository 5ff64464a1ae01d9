/*
 * Bit-flag set of three single-bit values that can be combined with bitwise OR.
 */
using System;

[Flags]
internal enum HidFlags
{
    Flag1 = 0x00000001,
    Flag2 = 0x00000002,
    Flag3 = 0x00000004
}
