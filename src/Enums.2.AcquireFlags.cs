using System;


[Flags]
internal enum AcquireFlags : int
{
    /// <summary>
    /// Exclusive and NonExclusive, and Foreground and Background, are separate bits, so a caller
    /// has to set exactly one of each pair.
    /// </summary>
    Exclusive = 1,
    NonExclusive = 2,
    Foreground = 4,
    Background = 8,
    NoWinKey = 16,
}
