/*
 * Sequential surface record with width, height, pitch and a native handle.
 */
using System;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
internal struct SurfaceDescriptor {
	public int Width;
	public int Height;
	public int Pitch;
	public IntPtr Handle;
}
