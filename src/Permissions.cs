/*
 * Five single-bit flags from 1 to 16, combinable with bitwise OR.
 */
using System;

[Flags]
internal enum Permissions
{
	Value1 = 1,
	Value2 = 2,
	Value4 = 4,
	Value8 = 8,
	Value16 = 16
}
