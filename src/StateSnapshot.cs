/*
 * Six byte-packed ints filling exactly 24 bytes: a mode, four edges and a depth.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Pack = 1, Size = 24)]
internal struct StateSnapshot
{
	public int Mode;

	public int Left;

	public int Top;

	public int Right;

	public int Bottom;

	public int Depth;
}
