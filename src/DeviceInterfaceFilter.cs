/*
 * Sequential layout keeps the fields in declared order so the struct can mirror native memory.
 */
using System;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
internal struct DeviceInterfaceFilter {
	public IntPtr Reserved;
	public int Size;
	public int DeviceType;
	public IntPtr Padding;
	public Guid ClassGuid;
	public int Index;
	public int Cookie;
}
