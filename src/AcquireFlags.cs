/*
 * Bit flags that can be combined with bitwise OR to describe an acquisition.
 */
using System;

[Flags]
internal enum AcquireFlags
{
    Write = 1,
    Exclusive = 2,
    OnlyOnce = 4,
}
