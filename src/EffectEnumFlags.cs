/*
 * Bit flags for effect enumeration that can be combined; None clears every option.
 */
using System;

[Flags]
internal enum EffectEnumFlags {
    None                    = 0x00000000,
    IncludeNonStandard      = 0x00000001,
    ModidyIfNeeded          = 0x00000010
}
