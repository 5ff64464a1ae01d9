/*
 * A fixed 272-byte, byte-packed block of device state for native interop; its fixed-size buffers
 * sit inline in the struct and need unsafe code to index.
 */
using System.Runtime.InteropServices;

/// <summary>
/// The fields fill exactly 272 bytes, so Size adds no padding: 24 bytes of leading ints, 152 bytes
/// of axis and touch buffers, then 96 bytes of ints and small arrays.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1, Size = 272)]
internal unsafe struct DeviceStateBlock
{
	public int StatusFlags;

	public int DeviceIndex;

	public int ButtonCount;

	public int AxisCount;

	public int HatCount;

	public int ConnectionState;

	public fixed int PrimaryAxes[2];

	public fixed int SecondaryAxes[4];

	/// <summary>
	/// At 128 bytes this is the largest member, starting at offset 48.
	/// </summary>
	public fixed byte TouchData[128];

	public int ReportLength;

	public int ReportId;

	public int VendorId;

	public int ProductId;

	public int VersionNumber;

	public int Revision;

	public fixed int Capabilities[2];

	public int BatteryLevel;

	public int BatteryStatus;

	public int Timestamp;

	public int SequenceNumber;

	public int PacketCount;

	public int LastPacketSize;

	public fixed int Sensors[2];

	public int ThumbLeftX;

	public int ThumbLeftY;

	public int ThumbRightX;

	public int ThumbRightY;

	public int TriggerLeft;

	public int TriggerRight;

	public fixed int Buttons[2];
}
