/*
 * Verbose and Quiet are separate bits, so both can be set at the same time.
 */
using System;

[Flags]
internal enum OptionFlags {
    Verbose = 0x00000001,
    Quiet = 0x00000002,
    None = 0
}
