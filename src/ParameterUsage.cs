/*
 * Flags for parameter usage; the distinct bits combine, and None is zero.
 */
using System;

[Flags]
internal enum ParameterUsage
{
    Userpacked = 1,
    Used = 2,
    InterfacePointer = 4,
    InterfaceParameter = 8,
    None = 0,
}
