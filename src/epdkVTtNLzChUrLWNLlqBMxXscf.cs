using System;
using System.Runtime.InteropServices;

internal enum Priority : int {
	Unknown = 0,
	Lowest = 1,
	Low = 2,
	Normal = 3,
	High = 4,
}

internal delegate void DataHandler(Payload data);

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

[StructLayout(LayoutKind.Sequential)]
internal struct NativeBinding {
	public RawInputRecord Handle;
	public IntPtr Value;
}

internal static class Limits {
	/// <summary>
	/// Upper bound on item count; values above 100 are outside the limit.
	/// </summary>
	public const int MaxItems = 100;
}
