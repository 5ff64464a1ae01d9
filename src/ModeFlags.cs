/*
 * Five single-bit modes with no zero member, so default(ModeFlags) prints as "0".
 */
using System;

[Flags]
internal enum ModeFlags
{
	Alpha = 1,
	Beta = 2,
	Gamma = 4,
	Delta = 8,
	Epsilon = 16
}
