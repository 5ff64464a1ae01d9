/*
 * Short-backed flags holding a single bit, value four, besides None.
 */
using System;

[Flags]
internal enum TouchMode : short
{
	Flag4 = 4,
	None = 0
}
