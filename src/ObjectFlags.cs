/*
 * Bit flags where None is zero and so matches no other flag.
 */
using System;

[Flags]
internal enum ObjectFlags
{
    Userpacked = 1,
    Used = 2,
    InterfacePointer = 4,
    InterfaceParameter = 8,
    None = 0,
}
