/*
 * Mode enumeration option bits; None is zero, and the other two combine.
 */
using System;

[Flags]
internal enum ModeEnumerationFlags
{
    None = 0,
    IncludeNonStandard = 1,
    ModidyIfNeeded = 16, // 0x00000010
}
