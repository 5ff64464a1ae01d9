/*
 * Flag bits; ModifierMask equals ShiftFlag plus ControlFlag (0x100 | 0x200 = 0x300), while
 * ExtendedMask stands apart.
 */
using System;
[Flags]
internal enum ButtonMaskFlags
{
	None = 0,
	ModifierMask = 0x300,
	ExtendedMask = 0x400,
	ShiftFlag = 0x100,
	ControlFlag = 0x200
}
