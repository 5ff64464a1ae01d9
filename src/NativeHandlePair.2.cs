/*
 * Sequential pair of a pointer-sized handle and a thirty-two-bit token.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
internal struct NativeHandlePair
{
	public nint Handle;

	public int Token;
}
