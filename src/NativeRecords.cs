/*
 * Declares a sequential record: three ints, then a pointer-sized handle.
 */
#pragma warning disable 1591

using System;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
internal struct InteropRecord {
	public int Width;
	public int Height;
	public int Flags;
	public IntPtr Handle;
}
