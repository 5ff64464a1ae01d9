/*
 * Sequential native device record holding a handle, flags, base address, limit, count and kind.
 */
using System;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
internal struct NativeDeviceInfo {
	public IntPtr Handle;
	public uint Flags;
	public IntPtr BaseAddress;
	public IntPtr Limit;
	public uint Count;
	public ReservedEntry Kind;
}
