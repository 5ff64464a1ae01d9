/*
 * Combinable write access bits: Write is 1, Exclusive is 2 and OnlyOnce is 4, with no named zero
 * value.
 */
using System;

[Flags]
internal enum WriteAccessFlags : int {
    Write = 1,
    Exclusive = 2,
    OnlyOnce = 4,
}
