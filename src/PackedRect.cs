/*
 * Four edge coordinates packed at one-byte alignment, giving exactly sixteen bytes with no
 * padding.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct PackedRect
{
	public int Left;

	public int Top;

	public int Right;

	public int Bottom;
}
