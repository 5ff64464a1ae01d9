/*
 * Each Alt member repeats a lower bit, so Alt4 equals Value4; bits reach 1024.
 */
using System;

[Flags]
internal enum OptionFlags
{
	Value1 = 1,
	Value2 = 2,
	Value4 = 4,
	Value8 = 8,
	Value16 = 16,
	Value32 = 32,
	Alt1 = 1,
	Alt2 = 2,
	Alt4 = 4,
	Alt8 = 8,
	Alt16 = 16,
	Alt32 = 32,
	Value64 = 64,
	Value128 = 128,
	Value256 = 256,
	Value512 = 512,
	Value1024 = 1024,
	None = 0
}
