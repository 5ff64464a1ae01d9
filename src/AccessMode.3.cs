/*
 * Flag bits for access rights that combine with bitwise OR; NoAccess is zero.
 */
using System;

[Flags]
internal enum AccessMode
{
    ReadAccess = 1,
    WriteAccess = 2,
    ExecuteAccess = 4,
    DeleteAccess = 8,
    NoAccess = 0
}
