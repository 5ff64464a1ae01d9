/*
 * Fixes two ints into exactly eight bytes, with the fields in declared order.
 */
using System.Runtime.InteropServices;

/// <summary>
/// Pack 1 with Size 8 leaves no padding around the two 4-byte ints.
/// </summary>
[StructLayout(LayoutKind.Sequential, Size = 8, Pack = 1)]
internal struct IntPair2
{
	public int FirstInt;

	public int SecondInt;
}
