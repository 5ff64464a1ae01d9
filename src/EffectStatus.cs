/*
 * Effect status bits; None is zero, and Playing and Emulated combine.
 */
using System;

[Flags]
internal enum EffectStatus
{
    Playing = 1,
    Emulated = 2,
    None = 0
}
