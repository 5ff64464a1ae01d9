/*
 * Flag bits that combine with bitwise OR; the low flags use bits 0–3, and the rest rise from
 * 0x100.
 */
using System;

[Flags]
internal enum CreationFlags
{
    Enabled = 1,
    Hidden = 2,
    SystemFile = 4,
    Archive = 8,
    /// <summary>
    /// Bits 0x10 through 0x80 are unused, so Temporary starts at 0x100.
    /// </summary>
    Temporary = 0x100,
    Compressed = 0x200,
    Encrypted = 0x400,
    Sparse = 0x800,
    Offline = 0x1000,
    ReparsePoint = 0x2000,
    NotIndexed = 0x4000,
    Device = 0x8000,
    Virtual = 0x10000,
    Pinned = 0x20000,
    Unpinned = 0x40000
}
