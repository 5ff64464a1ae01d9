/*
 * Flags for mouse buttons, locks, holds and wheel axes; values combine with bitwise OR.
 */
using System;

[Flags]
internal enum ButtonMask
{
	LeftButtonDown = 1,
	Lock2 = 2,
	RightButtonDown = 4,
	Lock8 = 8,
	Lock16 = 0x10,
	Lock32 = 0x20,
	/// <summary>
	/// Hold1 to Hold32 share their bits with the first six members, so those pairs compare equal.
	/// </summary>
	Hold1 = 0x01,
	Hold2 = 0x02,
	Hold4 = 0x04,
	Hold8 = 0x08,
	Hold16 = 0x10,
	Hold32 = 0x20,
	Hold64 = 0x40,
	Hold128 = 0x80,
	Hold256 = 0x100,
	Hold512 = 0x200,
	VerticalWheel = 0x400,
	HorizontalWheel = 0x800,
	None = 0
}
