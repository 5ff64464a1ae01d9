/*
 * Layout flags, where Layout768 is Layout256 and Layout512 combined and None is zero.
 */
using System;

[Flags]
internal enum LayoutFlags
{
	None = 0,
	Layout768 = 768,
	Layout1024 = 1024,
	Layout256 = 256,
	Layout512 = 512
}
