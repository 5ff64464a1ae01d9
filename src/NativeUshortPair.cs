/*
 * Pack = 2 puts both ushorts on two-byte boundaries; the total size is four bytes.
 */
using System.Runtime.InteropServices;
[StructLayout(LayoutKind.Sequential, Pack = 2)]
internal struct NativeUshortPair
{
	public ushort FirstWord;

	public ushort SecondWord;
}
