/*
 * Four byte-packed ints filling exactly 16 bytes: X, Y, Width and Height.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Pack = 1, Size = 16)]
internal struct Int32Quad
{
	public int X;

	public int Y;

	public int Width;

	public int Height;
}
