/*
 * Combinable flags over bits 1, 2, 16, 32 and 64; None is zero.
 */
using System;

[Flags]
internal enum AccessFlags
{
	Value1 = 1,
	Value2 = 2,
	Value16 = 16,
	Value32 = 32,
	Value64 = 64,
	None = 0
}
