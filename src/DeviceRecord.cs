/*
 * A byte-packed 24-byte record: a header followed by an item count and per-item stride.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Pack = 1, Size = 24)]
internal struct DeviceRecord
{
	public DeviceStateBlock2 Header;

	public int ItemCount;

	public int ItemStride;
}
