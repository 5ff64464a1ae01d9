/*
 * Sequential event header naming a source device kind, an index and two native pointers.
 */
using System;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
internal struct EventDescriptor {
	public DeviceKind Source;
	public int Index;
	public IntPtr Handle;
	public IntPtr Context;
}
