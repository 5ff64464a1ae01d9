/*
 * Two 16-bit values packed on 2-byte alignment into 4 bytes for native layout.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Pack = 2)]
internal struct WordPair
{
	public ushort Low;

	public ushort High;
}
