/*
 * Six ints in sequential layout: 24 bytes, with no padding needed.
 */
using System.Runtime.InteropServices;
[StructLayout(LayoutKind.Sequential)]
internal struct NativeRectangle
{
	public int X;

	public int Y;

	public int Width;

	public int Height;

	public int Stride;

	public int Offset;
}
