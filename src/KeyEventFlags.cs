/*
 * Key event bit flags: KeyDown is 1, KeyUp is 2 and Repeat is 4, while None sets no bits.
 */
using System;

[Flags]
internal enum KeyEventFlags : short {
    KeyDown = 1,
    KeyUp = 2,
    Repeat = 4,
    None = 0,
}
