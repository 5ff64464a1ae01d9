/*
 * Raw input header followed by integer X and Y offsets, in sequential layout.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
internal struct Placement
{
	public RawInputHeader Origin;
	public int OffsetX;
	public int OffsetY;
}
