/*
 * Pairs an integer index with vibration state in sequential layout.
 */
using System;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
internal struct IndexedHandle
{
	public int Index;
	public VibrationState Vibration;
}
