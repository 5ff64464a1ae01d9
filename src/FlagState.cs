/*
 * Flag bits where HighBit is the int sign bit, so that member reads as a negative number.
 */
using System;

[Flags]
internal enum FlagState {
    Enabled = 0x00000001,
    HighBit = unchecked((int) 0x80000000),
    None = 0
}
