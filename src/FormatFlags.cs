/*
 * Six single-bit flags, Alpha through Zeta, that combine by OR into values from 0 to 63.
 */
using System;

[Flags]
internal enum FormatFlags {
	Alpha = 1,
	Beta = 2,
	Gamma = 4,
	Delta = 8,
	Epsilon = 0x10,
	Zeta = 0x20,

}
