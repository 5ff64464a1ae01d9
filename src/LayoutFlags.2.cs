/*
 * Layout size flags; CombinedMask 768 equals SmallLayout|MediumLayout (256+512) and excludes
 * LargeLayout.
 */
using System;

[Flags]
internal enum LayoutFlags
{
	NoLayout = 0,
	MediumLayout = 512,
	SmallLayout = 256,
	LargeLayout = 1024,
	CombinedMask = 768
}
