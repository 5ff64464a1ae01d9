/*
 * Flags enum in which Enabled is bit one and None is zero.
 */
using System;
[Flags]
enum AccessFlags : int
{
    Enabled = 1,
    None = 0
}
