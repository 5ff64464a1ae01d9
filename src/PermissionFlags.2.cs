/*
 * Single permission bits from Read to Rename fill bits 0–17; the named masks combine them, and
 * Denied is the sign bit.
 */
using System;

[Flags]
internal enum PermissionFlags
{
    Read = 1,
    Write = 2,
    Execute = 4,
    Delete = 8,
    Create = 0x10,
    List = 0x20,
    Modify = 0x40,
    Admin = 0x80,
    Share = 0x100,
    Sync = 0x200,
    Audit = 0x400,
    Lock = 0x800,
    Notify = 0x1000,
    Query = 0x2000,
    Attach = 0x4000,
    Detach = 0x8000,
    Move = 0x10000,
    Rename = 0x20000,
    /// <summary>
    /// Covers bits 18–30 only, above Rename.
    /// </summary>
    Everything = 0x7FFC0000,
    Denied = int.MinValue,
    /// <summary>
    /// Alias equals Execute, ReadWrite is Read|Write, and CombinedEdit adds Delete.
    /// </summary>
    Alias = 4,
    ReadWrite = 3,
    CombinedEdit = 0xB,
    ExtendedMask = 0x107,
    LegacyMask = 0x33,
    StandardMask = 0x3B,
    FullMask = 0x3F,
    ByteMask = 0xFF,
    ModernMask = 0x60F,
    CombinedMask = 0x63F,
    NoPermission = 0
}
