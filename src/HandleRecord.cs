/*
 * Sequential record holding an origin phase kind, a count, and start and end pointers.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;
using System.Runtime.CompilerServices;

[StructLayout(LayoutKind.Sequential)]
internal struct HandleRecord
{
	public PhaseKind Origin;
	public int Count;
	public IntPtr Start;
	public IntPtr End;
}
