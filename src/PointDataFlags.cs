/*
 * Flags that select point data parts: bits 1 and 2 for object data, bits 16 to 64 for coordinate
 * forms, and None as zero.
 */
using System;

[Flags]
internal enum PointDataFlags
{
	ObjectIds = 1,
	ObjectOffsets = 2,
	Cartesian = 16,
	Polar = 32,
	Spherical = 64,
	None = 0
}
