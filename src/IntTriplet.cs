using System.Runtime.InteropServices;

/// <summary>
/// Sequential layout keeps the three ints in declared order, twelve bytes, for native interop.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct IntTriplet
{
	public int First;
	public int Second;
	public int Third;
}

internal enum SwitchState
{
	Off = 0,
	On = 1
}

internal struct InputEventData
{
	public nint Handle;
	public uint Flags;
	public nint Context;
	public nint Extra;
	public uint Timestamp;
	public Rewired.Libraries.SharpDX.Point Position;
}
