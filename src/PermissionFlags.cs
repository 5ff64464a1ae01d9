/*
 * Sixteen-bit permission flags that combine with bitwise OR; the 0x0800 bit is skipped.
 */
using System;

[Flags]
internal enum PermissionFlags : short {
    Read = 0x0001,
    Write = 0x0002,
    Execute = 0x0004,
    Delete = 0x0008,
    Create = 0x0010,
    Append = 0x0020,

    Admin = 0x0040,
    Hidden = 0x0080,
    Locked = 0x0100,
    Archived = 0x0200,

    Shared = 0x0400,
    Temporary = 0x1000,
    Sparse = 0x2000,

    Compressed = 0x4000,
    /// <summary>
    /// 0x8000 is above the short maximum of 32767, so unchecked lets it wrap to -32768, the sign
    /// bit.
    /// </summary>
    Signed = unchecked((short) 0x8000),

    None = 0
}
