/*
 * A [Flags] enum with a zero None and two separate bits, 1 and 16.
 */
using System;

[Flags]
internal enum DefaultFlags
{
	None = 0,
	Enabled = 1,
	Extended = 16
}
