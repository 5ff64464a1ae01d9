/*
 * Three flag bits that combine; no member is named for zero.
 */
using System;

[Flags]
internal enum SaveOptions
{
    Primary = 1,
    Secondary = 2,
    Tertiary = 4
}
