using System.Runtime.InteropServices;


internal struct InputEventData
{
	public nint Handle;
	public uint Flags;
	public nint Context;
	public nint Extra;
	public uint Timestamp;
	public Rewired.Libraries.SharpDX.Point Position;
}
