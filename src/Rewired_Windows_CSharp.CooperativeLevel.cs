using System;
using System.Runtime.InteropServices;

[Flags]
enum CooperativeLevel : int {
    /// <summary>
    /// There is no zero member, so default(CooperativeLevel) has no name.
    /// </summary>
    Shift = 1,
    Control = 2,
    Alt = 4,
    Command = 8,
    Super = 16,
}
