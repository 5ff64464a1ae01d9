/*
 * Two shorts, an int and a pointer, laid out sequentially for native interop.
 */
using System;
using System.Runtime.InteropServices;
[StructLayout(LayoutKind.Sequential)]
internal struct NativeInputEvent
{
	public short Kind;

	public short Options;

	public int Length;

	public IntPtr Handle;
}
