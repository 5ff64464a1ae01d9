/*
 * Flags where None is zero and Value1 and Value16 combine freely.
 */
using System;

[Flags]
internal enum ModeFlags
{
	None = 0,
	Value1 = 1,
	Value16 = 16
}
