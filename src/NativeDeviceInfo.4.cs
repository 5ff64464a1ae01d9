/*
 * Sequential struct mixing ints and IntPtrs, so its size and padding differ between 32- and 64-bit
 * processes.
 */
using System;
using System.Runtime.InteropServices;
[StructLayout(LayoutKind.Sequential)]
internal struct NativeDeviceInfo
{
	internal int Size;

	public int Flags;

	internal IntPtr Pointer;

	internal int Count;

	internal IntPtr Buffer;

	internal int Capacity;
}
