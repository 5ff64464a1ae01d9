/*
 * Two consecutive ints with Pack set to one, eight bytes without padding.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct PackedPoint
{
	public int X;
	public int Y;
}
