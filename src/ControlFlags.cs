/*
 * Bit flags for control input state, including the left and right mouse buttons and the vertical
 * wheel.
 */
using System;

[Flags]
internal enum ControlFlags
{
	LeftButtonDown = 1,
	Bit2 = 2,
	RightButtonDown = 4,
	Bit8 = 8,
	Bit16 = 16,
	Bit32 = 32,
	/// <summary>
	/// These names alias bits 1 through 32 declared above.
	/// </summary>
	AltBit1 = 1,
	AltBit2 = 2,
	AltBit4 = 4,
	AltBit8 = 8,
	AltBit16 = 16,
	AltBit32 = 32,
	Bit64 = 64,
	Bit128 = 128,
	Bit256 = 256,
	Bit512 = 512,
	VerticalWheel = 1024,
	None = 0
}
