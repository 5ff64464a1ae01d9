/*
 * Combinable flags; Value48 is 16 plus 32, and Alias512 duplicates Value512.
 */
using System;

[Flags]
internal enum FeatureFlags
{
	Value1 = 1,
	Value16 = 16,
	Value32 = 32,
	Value48 = 32 | 16,
	Value256 = 256,
	Value512 = 512,
	Alias512 = 512,
	Value1024 = 1024,
	Value4096 = 4096,
	Value8192 = 8192,
	None = 0
}
