/*
 * Declares a sequential struct pairing a RawInputRecord with a pointer.
 */
using System;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
internal struct NativeBinding {
	public RawInputRecord Handle;
	public IntPtr Value;
}
