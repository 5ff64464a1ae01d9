/*
 * Holds a BufferHeader field followed by a pointer field, in sequential layout.
 */
using System;
using System.Runtime.InteropServices;
[StructLayout(LayoutKind.Sequential)]
internal struct NativePointerPair
{
	public BufferHeader Owner;

	public IntPtr Pointer;
}
