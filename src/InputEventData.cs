/*
 * Sequential input event record with a code, overlaid payload, timestamp, position and flags.
 */
using System;
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
internal struct InputEventData {
	public short Code;

	public ValueUnion Payload;
	public uint Timestamp;

	public int X;
	public int Y;
	public uint Flags;

	/// <summary>
	/// Overlays Int32Value with LowWord at byte 0 and HighWord at byte 2; on little-endian,
	/// 0x00020001 gives LowWord 1 and HighWord 2.
	/// </summary>
	[StructLayout(LayoutKind.Explicit)]
	internal struct ValueUnion {
		[System.Runtime.InteropServices.FieldOffset(0)]
		public int Int32Value;

		[System.Runtime.InteropServices.FieldOffset(0)]
		public short LowWord;

		[System.Runtime.InteropServices.FieldOffset(2)]
		public short HighWord;

	}
}
