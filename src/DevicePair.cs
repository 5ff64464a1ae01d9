/*
 * Sequential struct placing a BufferDescriptor header directly before a SubHeader payload.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
internal struct DevicePair
{
	public BufferDescriptor Header;

	public SubHeader Payload;
}
