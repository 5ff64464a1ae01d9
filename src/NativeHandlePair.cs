/*
 * A handle and flags; the explicit 16-byte Size pads past the fields' combined width.
 */
using System;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Pack = 1, Size = 16)]
internal struct NativeHandlePair
{
	public IntPtr Handle;

	public int Flags;
}
