using System;
using System.Runtime.InteropServices;


/// <summary>
/// Sequential layout of four ints gives a 16-byte record in Left, Top, Right, Bottom order.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct Bounds {
	public int Left;
	public int Top;
	public int Right;
	public int Bottom;
}
