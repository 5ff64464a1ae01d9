/*
 * Native rectangle of four 32-bit edges, laid out in declaration order.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
internal struct ScreenRect
{
	public int Left;

	public int Top;

	public int Right;

	public int Bottom;
}
