/*
 * Mouse movement bit flags; MoveRelative is zero, meaning only that MoveAbsolute is unset.
 */
using System;

[Flags]
internal enum MouseMoveFlags {
    MoveRelative = 0,
    MoveAbsolute = 1,
    VirtualDesktop = 2,
    AttributesChanged = 4,
    MoveNoCoalesce = 8
}
