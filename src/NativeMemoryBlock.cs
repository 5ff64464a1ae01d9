/*
 * Sequential interop layout that mixes ints with pointer-sized IntPtrs, so its size differs
 * between 32- and 64-bit processes.
 */
using System;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
internal struct NativeMemoryBlock
{
	internal int HeaderSize;

	public int Count;

	internal IntPtr BasePointer;

	internal int Stride;

	internal IntPtr ExtraPointer;

	internal int Alignment;
}
