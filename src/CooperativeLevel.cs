/*
 * Combinable cooperative-level bits, each member a distinct power of two.
 */
using System;

[Flags]
internal enum CooperativeLevel
{
    Exclusive = 1,
    NonExclusive = 2,
    Foreground = 4,
    Background = 8,
    NoWinKey = 16
}
