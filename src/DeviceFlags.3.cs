/*
 * Device option bits; the value 8 has no member, so Bit3 is absent.
 */
using System;

[Flags]
internal enum DeviceFlags {
	Bit0 = 1,
	Bit1 = 2,
	Bit2 = 4,
	Bit4 = 0x10,
	Bit5 = 0x20,
	Bit6 = 0x40,
	Bit7 = 0x80,
	Bit8 = 0x100,
	Bit9 = 0x200,
	Bit10 = 0x400,
	Bit11 = 0x800,
	/// <summary>
	/// int.MinValue sets bit 31, so any combination that includes it reads as a negative int.
	/// </summary>
	SignBit = int.MinValue,
}
