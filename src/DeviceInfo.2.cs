/*
 * Sequential record of two handles, width and height, an interface GUID and two integers.
 */
using System;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
internal struct DeviceInfo
{
	public IntPtr Handle;
	public int Width;
	public int Height;
	public IntPtr Context;
	public Guid InterfaceGuid;
	public int Attributes;
	public int Revision;
}
