/*
 * Flags pairing the lowest bit with the sign bit, int.MinValue.
 */
using System;

[Flags]
internal enum Capabilities2
{
	Value1 = 1,
	HighBit = int.MinValue,
	None = 0
}
