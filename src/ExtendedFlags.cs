/*
 * Thirty-two-bit flag set that mixes single bits with combined masks such as Flag3, Flag12 and
 * HighMask.
 */
using System;

[Flags]
internal enum ExtendedFlags
{
	None = 0,
	Flag1 = 1,
	Flag2 = 2,
	Flag3 = 3,
	Flag4 = 4,
	Flag8 = 8,
	Flag12 = 12,
	Flag16 = 16,
	Flag64 = 64,
	Flag128 = 128,
	/// <summary>
	/// Covers bits eight through twenty-three, the middle sixteen bits of the value.
	/// </summary>
	HighMask = 0xFFFF00,
	Flag16777216 = 0x1000000,
	Flag33554432 = 0x2000000,
	Flag268435456 = 268435456,
	Flag67108864 = 67108864,
	Flag134217728 = 134217728,
	SignBit = int.MinValue
}
