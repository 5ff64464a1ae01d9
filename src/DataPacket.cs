/*
 * Sequential header with a short kind, an overlaid payload, then timestamp, offset, length and
 * checksum fields.
 */
using System.Runtime.InteropServices;
using System.Security;
using System.Runtime.CompilerServices;

[StructLayout(LayoutKind.Sequential)]
internal struct DataPacket
{
	/// <summary>
	/// Low and High share Combined's four bytes; little-endian order puts Low in its lower half.
	/// </summary>
	[StructLayout(LayoutKind.Explicit)]
	internal struct PacketPayload
	{
		[FieldOffset(0)]
		public int Combined;

		[FieldOffset(0)]
		public short Low;

		[FieldOffset(2)]
		public short High;
	}

	public short Kind;
	public PacketPayload Payload;
	public uint Timestamp;
	public int Offset;
	public int Length;
	public uint Checksum;
}
