/*
 * Fixes two 16-bit words into exactly four bytes, with no padding.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential, Size = 4, Pack = 2)]
internal struct UShortPair
{
	public ushort FirstWord;

	public ushort SecondWord;
}
