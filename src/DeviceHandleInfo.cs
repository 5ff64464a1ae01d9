/*
 * Native device handle paired with an integer kind code, in sequential layout.
 */
using System;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
internal struct DeviceHandleInfo
{
	public IntPtr Handle;
	public int Kind;
}
