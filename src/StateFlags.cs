/*
 * Combinable state bits: bits zero to three, then bits eight to eighteen.
 */
using System;

[FlagsAttribute()]
internal enum StateFlags : int
{
    Flag0 = 1,
    Flag1 = 2,
    Flag2 = 4,
    Flag3 = 8,
    /// <summary>
    /// Jumps to bit eight, so no member uses values 16 through 128.
    /// </summary>
    Flag8 = 256,
    Flag9 = 512,
    Flag10 = 1024,
    Flag11 = 2048,
    Flag12 = 4096,
    Flag13 = 8192,
    Flag14 = 16384,
    Flag15 = 32768,
    Flag16 = 65536,
    Flag17 = 131072,
    Flag18 = 262144,
}
