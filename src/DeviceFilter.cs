/*
 * Device filter bits; AllDevices is zero, and the others are single bits that combine.
 */
using System;

[Flags]
internal enum DeviceFilter
{
    AllDevices = 0,
    AttachedOnly = 1,
    ForceFeedback = 256, // 0x00000100
    IncludeAliases = 65536, // 0x00010000
    IncludePhantoms = 131072, // 0x00020000
    IncludeHidden = 262144, // 0x00040000
}
