/*
 * Sixteen-bit flag set; SignBit is the top bit, written as a negative number because the
 * underlying type is a signed short.
 */
using System;

[Flags]
internal enum DeviceFlags : short
{
	Flag1 = 1,
	Flag2 = 2,
	Flag4 = 4,
	Flag8 = 8,
	Flag16 = 0x10,
	Flag32 = 0x20,
	Flag64 = 0x40,
	Flag128 = 0x80,
	Flag256 = 0x100,
	Flag512 = 0x200,
	Flag1024 = 0x400,
	Flag4096 = 0x1000,
	Flag8192 = 0x2000,
	Flag16384 = 0x4000,
	SignBit = -32768,
	None = 0
}
